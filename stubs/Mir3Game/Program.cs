// Stand-in for the game client Mir3Game.exe: an empty window titled Mir3Game, nothing else.
using System;
using System.Windows.Forms;

namespace Mir3Game
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "Mir3Game" });
        }
    }
}
