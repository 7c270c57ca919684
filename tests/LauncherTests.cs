/*
 * Runs the launcher form end to end under xUnit. Each test writes a saved install folder, may
 * start a Python update server whose printed URL goes into the form's static base address, then
 * shows the form and pumps its message loop until a condition holds. Message boxes are answered
 * automatically and their titles recorded, so tests can check which dialogs appeared and in what
 * order. Private fields and methods of the form are read and invoked through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LegendLauncher.Tests
{
    // Drives the real Form1 as Program does, against stubs/update_server.py on a free 127.0.0.1 port.
    [Collection("Form1")]
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Includes Static so the same flags reach the static updateBaseUrl field and the instance
        /// fields and methods.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Walks up from the test binaries to the folder that holds stubs/update_server.py.
        /// </summary>
        private static readonly string repoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
        private readonly string temp = Path.Combine(Path.GetTempPath(), "legend-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string installDir;
        /// <summary>
        /// Shared by every test because it sits beside the test binaries; the constructor fills it
        /// and Dispose deletes it.
        /// </summary>
        private readonly string savedPathFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install_path.txt");
        /// <summary>
        /// Titles of the message boxes Run answered, in the order they appeared.
        /// </summary>
        private readonly List<string> dialogs = new List<string>();
        /// <summary>
        /// Every form a test created, so Dispose can stop and dispose each one.
        /// </summary>
        private readonly List<Form1> forms = new List<Form1>();
        private Process server;
        /// <summary>
        /// The Client folder under the server's output, where tests read url.txt and patch_url.txt
        /// and change published files.
        /// </summary>
        private string published;

        public LauncherTests()
        {
            installDir = Path.Combine(temp, "Legend3");
            Directory.CreateDirectory(installDir);
            // Pointing the saved path at a fresh folder lets the form use it without asking for an
            // install location.
            File.WriteAllText(savedPathFile, installDir, Encoding.UTF8);
        }

        public void Dispose()
        {
            foreach (var form in forms)
            {
                ((System.Windows.Forms.Timer)Field(form, "timer"))?.Stop();
                form.Dispose();
            }
            if (server != null && !server.HasExited) server.Kill();
            File.Delete(savedPathFile);
            Directory.Delete(temp, true);
        }

        [Fact]
        public void UnreachableConfigFiles_ShowErrorAndKeepStartDisabled()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 yields a free port; stopping the listener right away leaves
            // nothing listening, so every request to it is refused.
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            SetUpdateBase($"http://127.0.0.1:{closedPort}/Client/");

            var form = Run(f => dialogs.Count > 0);

            Assert.Equal(new[] { "错误" }, dialogs);
            Assert.StartsWith("配置文件读取失败：", Status(form));
            Assert.False(StartButton(form).Enabled);
        }

        [Fact]
        public void SavedInstallFolder_IsUsedWithoutAsking_AndUpToDateDownloadsNothing()
        {
            StartServer(Folder("client", ("Mir3Game.exe", "game")), Folder("patch", ("map.txt", "new")));
            MarkInstalled(PatchMd5());

            var form = Run(f => StartButton(f).Enabled);

            Assert.Empty(dialogs);
            Assert.Equal(installDir, Field(form, "installPath"));
            Assert.Equal("已经是最新版，无需更新。", Status(form));
            // Only the two marker files may exist, which shows nothing was downloaded or
            // extracted.
            Assert.Equal(new[] { "full_installed.flag", "last_update_md5.bin" },
                Directory.GetFileSystemEntries(installDir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void FullInstall_FetchesEveryPartFromTheMirrorThatHasIt_JoinsChecksAndExtracts()
        {
            StartServer(Folder("client", ("Mir3Game.exe", "game"), ("data/map.txt", new string('m', 5000))));
            // Part 1 starts on the first mirror of the speed order and part 2 on the second: one of them on mirror1.
            File.Delete(Path.Combine(published, "mirror1", "data.001.zip"));
            File.Delete(Path.Combine(published, "mirror1", "data.002.zip"));

            var form = Run(f => StartButton(f).Enabled);

            Assert.Equal("完整客户端更新完成，可以开始游戏了！", Status(form));
            Assert.Equal(new string('m', 5000), File.ReadAllText(Path.Combine(installDir, "data", "map.txt")));
            Assert.Equal("game", File.ReadAllText(Path.Combine(installDir, "Mir3Game.exe")));
            Assert.True(File.Exists(Path.Combine(installDir, "full_installed.flag")));
            // The last line of url.txt is the joined package's MD5, which the launcher is expected
            // to save after a full install.
            Assert.Equal(File.ReadAllLines(Path.Combine(published, "url.txt")).Last(), SavedMd5());
            // The Parts folder must remain but be left empty once the parts are joined and
            // extracted.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(installDir, "Parts")));
        }

        [Fact]
        public void PatchUpdate_ClosesTheGame_ExtractsThePatchAndSavesItsMd5()
        {
            StartServer(Folder("client", ("Mir3Game.exe", "game")), Folder("patch", ("data/map.txt", "new")));
            MarkInstalled("old");
            Directory.CreateDirectory(Path.Combine(installDir, "data"));
            File.WriteAllText(Path.Combine(installDir, "data", "map.txt"), "old");
            string nativeGame = Path.Combine(temp, "Mir3Game.exe");
            // Copying /bin/sleep under the game's file name gives a running process with that name
            // for 60 seconds, which the patch flow should close.
            File.Copy("/bin/sleep", nativeGame);
            var game = Process.Start(nativeGame, "60");

            var form = Run(f => StartButton(f).Enabled);

            Assert.Equal(new[] { "发现补丁", "关闭游戏提示" }, dialogs);
            // Exiting within five seconds rules out sleep simply finishing its 60 seconds.
            Assert.True(game.WaitForExit(5000));
            Assert.Equal("new", File.ReadAllText(Path.Combine(installDir, "data", "map.txt")));
            Assert.Equal(PatchMd5(), SavedMd5());
            Assert.Equal("补丁更新完成，可以开始游戏了！", Status(form));
        }

        [Fact]
        public void StartGame_StartsMir3GameInTheInstallFolderAndClosesTheLauncher()
        {
            StartServer(Folder("client", ("Mir3Game.exe", "game")));
            MarkInstalled("");
            string gameExe = Path.Combine(installDir, "Mir3Game.exe");
            File.Copy(Path.Combine(repoRoot, "stubs", "Mir3Game", "bin", "Debug", "net48", "Mir3Game.exe"), gameExe);
            var form = Run(f => StartButton(f).Enabled);

            StartButton(form).PerformClick();

            // Scans /proc for any process whose command line contains the copied game path; all
            // matches are killed before the assertions so a failure leaves no game running.
            var games = Directory.GetDirectories("/proc").Where(d => IsCommandLineOf(d, gameExe)).ToList();
            foreach (var dir in games) Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            Assert.Single(games);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void JoinedPackageWithAnotherMd5_FailsWithErrorAndWritesNoFlag()
        {
            StartServer(Folder("client", ("Mir3Game.exe", "game")));
            string urlTxt = Path.Combine(published, "url.txt");
            // Keeps the first four lines and replaces the checksum line with a fixed 32-character
            // value that the joined package does not match.
            File.WriteAllLines(urlTxt, File.ReadAllLines(urlTxt).Take(4).Concat(new[] { new string('0', 32) }));

            var form = Run(f => Status(f) == "全量更新失败，校验或解压出错。");

            Assert.Equal(new[] { "错误" }, dialogs);
            Assert.False(File.Exists(Path.Combine(installDir, "full_installed.flag")));
            Assert.False(StartButton(form).Enabled);
        }

        [Fact]
        public void PatchWithAnotherMd5_IsDeletedAndItsMd5NotSaved()
        {
            StartServer(Folder("client", ("Mir3Game.exe", "game")), Folder("patch", ("map.txt", "new")));
            MarkInstalled("old");
            // Overwriting the published patch with plain text makes the downloaded file fail its
            // checksum.
            File.WriteAllText(Path.Combine(published, "patch", PatchMd5() + ".zip"), "not the patch");

            var form = Run(f => dialogs.Contains("错误"));

            Assert.Equal(new[] { "发现补丁", "错误" }, dialogs);
            Assert.False(File.Exists(Path.Combine(installDir, "patch_tmp.zip")));
            // The saved value must stay the one MarkInstalled wrote.
            Assert.Equal("old", SavedMd5());
            Assert.False(StartButton(form).Enabled);
        }

        [Fact]
        public void PartsMd5Lines_TakeSpacesOrTabs_AnOptionalSize_TheClientAllLine_AndTheLastOfARepeatedName()
        {
            string file = Path.Combine(temp, "parts_md5.txt");
            // Mixes CRLF and LF, tabs and spaces, a blank line, a non-numeric size ("big"), a line
            // with no size, the ClientAll line and data.001.zip twice; the expected result keeps
            // ddd and 20 from the second data.001.zip line, and only that line's size.
            File.WriteAllText(file, "data.001.zip aaa 10\r\n\tdata.002.zip\tbbb\tbig\n\ndata.003.zip ccc\nClientAll.zip zzz\ndata.001.zip ddd 20\n");

            var (md5s, sizes, clientAllMd5) = ((Dictionary<string, string>, Dictionary<string, long>, string))Call(NewForm(), "GetPartsMd5ListFromFile", file);

            Assert.Equal(new Dictionary<string, string> { ["data.001.zip"] = "ddd", ["data.002.zip"] = "bbb", ["data.003.zip"] = "ccc" }, md5s);
            Assert.Equal(new Dictionary<string, long> { ["data.001.zip"] = 20 }, sizes);
            Assert.Equal("zzz", clientAllMd5);
        }

        [Fact]
        public void ArchiveEntriesThatLeaveTheInstallFolder_AreRefused()
        {
            var form = NewForm();
            typeof(Form1).GetField("installPath", Private).SetValue(form, installDir);

            Assert.Equal(Path.Combine(installDir, "data", "a.txt"), Call(form, "GetExtractTargetPath", "data/a.txt"));
            // "../Legend3x/a" lands in a sibling folder whose path begins with the same text as
            // the install folder, so a plain prefix test would wrongly accept it.
            foreach (var entry in new[] { "../x", "../Legend3x/a" })
                Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => Call(form, "GetExtractTargetPath", entry)).InnerException);
        }

        [Fact]
        public void SavedMd5File_MissingOrNotBase64_ReadsAsEmpty()
        {
            var form = NewForm();
            string file = Path.Combine(temp, "last_update_md5.bin");

            Assert.Equal("", Call(form, "LoadMd5", file));
            File.WriteAllText(file, "not base64!");
            // Text that is not valid Base64 must also read as empty rather than throw.
            Assert.Equal("", Call(form, "LoadMd5", file));
        }

        private Form1 NewForm()
        {
            var form = new Form1();
            forms.Add(form);
            return form;
        }

        // Shows the form, answers every message box with OK and pumps until done or a minute passes.
        private Form1 Run(Func<Form1, bool> done)
        {
            // With this context installed, work the form posts back to its UI context is queued to
            // this thread and run by the DoEvents loop below.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = NewForm();
            var answerer = new System.Windows.Forms.Timer { Interval = 100 };
            // Runs on this thread's message loop, so it also ticks while a modal box is pumping
            // its own loop.
            answerer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Skipping boxes that already have a result records each box once even if it
                    // stays open across ticks.
                    if (box.GetType().Name != "MessageBoxForm" || box.DialogResult != DialogResult.None) continue;
                    dialogs.Add(box.Text);
                    // Setting DialogResult on a modal form closes it, which acts as pressing OK.
                    box.DialogResult = DialogResult.OK;
                }
            };
            answerer.Start();
            form.Show();
            // Returns after one minute even if the condition never held, leaving the test's
            // assertions to fail.
            for (var deadline = DateTime.Now.AddMinutes(1); !done(form) && DateTime.Now < deadline; Thread.Sleep(20))
                Application.DoEvents();
            answerer.Stop();
            return form;
        }

        private void StartServer(string client, string patch = null)
        {
            string output = Path.Combine(temp, "server");
            // Port 0 lets the server choose a free port; it prints its base URL as the first line
            // of standard output.
            var start = new ProcessStartInfo("python3", $"\"{Path.Combine(repoRoot, "stubs", "update_server.py")}\" --client \"{client}\" --port 0 --out \"{output}\"" + (patch == null ? "" : $" --patch \"{patch}\""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            server = Process.Start(start);
            // Draining standard error asynchronously keeps a full pipe from blocking the server.
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            SetUpdateBase(server.StandardOutput.ReadLine());
            published = Path.Combine(output, "Client");
        }

        /// <summary>
        /// Must run before the form is created so that form picks up the new address.
        /// </summary>
        private static void SetUpdateBase(string url) => typeof(Form1).GetField("updateBaseUrl", Private).SetValue(null, url);

        private string Folder(string name, params (string path, string text)[] files)
        {
            string folder = Path.Combine(temp, name);
            foreach (var (path, text) in files)
            {
                // Creates intermediate folders for nested entries such as data/map.txt.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
                File.WriteAllText(Path.Combine(folder, path), text);
            }
            return folder;
        }

        private void MarkInstalled(string md5)
        {
            File.WriteAllText(Path.Combine(installDir, "full_installed.flag"), "");
            // Same encoding SavedMd5 decodes: Base64 of the UTF-8 bytes.
            File.WriteAllText(Path.Combine(installDir, "last_update_md5.bin"), Convert.ToBase64String(Encoding.UTF8.GetBytes(md5)));
        }

        private string SavedMd5() => Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Path.Combine(installDir, "last_update_md5.bin"))));

        /// <summary>
        /// The patch's MD5 is the second line of patch_url.txt.
        /// </summary>
        private string PatchMd5() => File.ReadAllLines(Path.Combine(published, "patch_url.txt"))[1];

        private static bool IsCommandLineOf(string procDir, string exe)
        {
            // cmdline holds the arguments separated by NUL characters; a process that exits
            // mid-read or an unreadable entry counts as no match.
            try { return File.ReadAllText(Path.Combine(procDir, "cmdline")).Split('\0').Contains(exe); }
            catch (Exception) { return false; }
        }

        private static object Field(Form1 form, string name) => typeof(Form1).GetField(name, Private).GetValue(form);

        private static object Call(Form1 form, string name, params object[] args) => typeof(Form1).GetMethod(name, Private).Invoke(form, args);

        private static string Status(Form1 form) => ((Label)Field(form, "lblStatus")).Text;

        private static Button StartButton(Form1 form) => (Button)Field(form, "btnStart");

        private static string FindRepoRoot(string dir) =>
            File.Exists(Path.Combine(dir, "stubs", "update_server.py")) ? dir : FindRepoRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }
}
