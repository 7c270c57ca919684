/*
 * Installs and updates a game client from a list of mirror servers, then starts it, through one
 * Windows Forms window. When the window is first shown, it checks that three remote config files
 * can be fetched, settles on an install directory and calls BeginUpdate. Without a marker file,
 * BeginUpdate downloads numbered part files in parallel, joins and MD5-checks them and extracts
 * the result; with the marker, it compares a stored MD5 with the remote patch MD5 and applies one
 * patch zip. A one-second timer reads byte counters shared with the download workers to draw
 * progress, speed and remaining time. The start button stays disabled until one of these update
 * paths finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http.Headers;

namespace LegendLauncher
{
    /// <summary>
    /// The launcher window: it holds the install path, the update URLs and the download counters
    /// that the worker tasks and the UI timer share.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The base address can be replaced by setting the LEGEND_UPDATE_BASE environment variable;
        /// every remote file below is read relative to it, so the value needs a trailing slash.
        /// </summary>
        private static string updateBaseUrl = Environment.GetEnvironmentVariable("LEGEND_UPDATE_BASE") ?? "https://updates.example/Client/";
        /// <summary>
        /// Lists the mirror prefixes, the part count and the MD5 of the joined full package;
        /// GetPrefixCountMd5 parses it.
        /// </summary>
        private string urlTxtUrl = updateBaseUrl + "url.txt";
        /// <summary>
        /// Lists each part's name, MD5 and optional size; GetPartsMd5ListFromFile parses it.
        /// </summary>
        private string partsMd5Url = updateBaseUrl + "parts_md5.txt";
        /// <summary>
        /// Holds the patch base URL on its first non-blank line and the patch MD5 on its second.
        /// </summary>
        private string patchUrlTxtUrl = updateBaseUrl + "patch_url.txt";
        /// <summary>
        /// DownloadAllParts sets this back to 4 at the start of each run, so it is both the worker
        /// count and the semaphore size.
        /// </summary>
        private int maxThreads = 4;
        /// <summary>
        /// Static so that MD5 checks of already present parts run one at a time across all workers.
        /// </summary>
        private static readonly object partsFileLock = new object();
        private string installPath = "";
        /// <summary>
        /// Marker written into the install directory after a successful full install; once it
        /// exists, BeginUpdate takes the patch path instead.
        /// </summary>
        private string fullFlagFile = "full_installed.flag";
        /// <summary>
        /// Holds the MD5 of the installed version as Base64 text (see SaveMd5 and LoadMd5).
        /// </summary>
        private string localMd5File = "last_update_md5.bin";

        // 速度与剩余时间平滑相关
        private long totalDownloadedBytes = 0;
        /// <summary>
        /// Sum of the listed part sizes. Timer_Tick shows progress only while this is above zero,
        /// so it stays empty until a full install starts.
        /// </summary>
        private long totalFileBytes = 0;
        /// <summary>
        /// lastSpeedCheck and lastDownloadedBytes are the previous sample that Timer_Tick measures
        /// speed against.
        /// </summary>
        private DateTime lastSpeedCheck = DateTime.Now;
        private long lastDownloadedBytes = 0;
        private double downloadSpeed = 0; // 字节/秒
        private Timer timer;
        /// <summary>
        /// Text that DownloadAllParts sets and Timer_Tick extends with the speed; isDownloading
        /// decides which of the two writes the label.
        /// </summary>
        private string statusPrefix = "";
        private bool isDownloading = false;
        /// <summary>
        /// Passed to SetWindowPos so that the game window keeps its size while it is moved and
        /// raised.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        private System.ComponentModel.IContainer components = null;
        private PictureBox pictureBoxMainBg;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Button btnStart;
        private Label lblTimer;

        /// <summary>
        /// Win32 calls used in btnStart_Click to bring the started game window to the front.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// Path of the saved install-path file. While installPath is still empty, as it is when
        /// GetOrAskInstallPath first reads it, this resolves to the launcher's own directory;
        /// SaveInstallPath writes into the install directory, so only a launcher running from there
        /// finds the saved value.
        /// </summary>
        private string InstallPathCfg
        {
            get
            {
                // 安装目录优先
                if (!string.IsNullOrEmpty(installPath))
                    return Path.Combine(installPath, "install_path.txt");
                else
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install_path.txt");
            }
        }

        // 检测真实路径、写出合法格式
        private void GetOrAskInstallPath()
        {
            // Chooses installPath in this order: a saved path that still exists, the launcher's
            // own directory if the game executable sits beside it, or the user's choice between a
            // default folder and one picked in a dialog.
            string localPath = "";
            if (File.Exists(InstallPathCfg))
            {
                localPath = File.ReadAllText(InstallPathCfg, Encoding.UTF8).Trim();
                // A saved path whose directory has gone is ignored, and detection goes on below as
                // if no file existed.
                if (!string.IsNullOrEmpty(localPath) && Directory.Exists(localPath))
                {
                    installPath = localPath;
                    return;
                }
            }

            string current = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Path.Combine(current, "Mir3Game.exe")))
            {
                // Trailing separators are removed so that the saved value and later Path.Combine
                // calls see one form of the path.
                installPath = current.TrimEnd('\\', '/');
                SaveInstallPath();
                return;
            }

            // 优先判断D盘/C盘 Games\Legend3
            string preferDrive = Directory.Exists("D:\\") ? "D:\\" : "C:\\";
            // Example: when a D drive exists, the suggested directory is D:\Games\Legend3;
            // otherwise it is C:\Games\Legend3.
            string preferPath = Path.Combine(preferDrive, "Games");
            string legendPath = Path.Combine(preferPath, "Legend3");

            var ret = MessageBox.Show($"检测到您尚未设置客户端目录，是否直接安装到【{legendPath}】？\n\n点“是”自动安装到该目录，点“否”可自选目录。", "请选择客户端安装目录", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ret == DialogResult.Yes)
            {
                installPath = legendPath;
                if (!Directory.Exists(installPath))
                    Directory.CreateDirectory(installPath);
            }
            else
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "请选择传奇3客户端安装目录（建议空文件夹，或自行新建文件夹）";
                    // The dialog opens on the Games folder and not on Legend3, because a Legend3
                    // subfolder is appended to whatever the user picks.
                    dlg.SelectedPath = preferPath;
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        string baseDir = dlg.SelectedPath.TrimEnd('\\', '/');
                        // Example: picking E:\MyGames gives E:\MyGames\Legend3 as the install
                        // directory.
                        installPath = Path.Combine(baseDir, "Legend3");
                        if (!Directory.Exists(installPath))
                            Directory.CreateDirectory(installPath);
                    }
                    else
                    {
                        MessageBox.Show("必须选择安装目录，启动器即将退出。", "提示");
                        // Application.Exit posts the shutdown and returns, so the method returns
                        // here with installPath unchanged.
                        Application.Exit();
                        return;
                    }
                }
            }
            SaveInstallPath();
        }

        /// <summary>
        /// Writes the path into install_path.txt inside the install directory itself; an empty path
        /// writes nothing, and a write error only shows a message.
        /// </summary>
        private void SaveInstallPath()
        {
            if (!string.IsNullOrEmpty(installPath))
            {
                try
                {
                    File.WriteAllText(Path.Combine(installPath, "install_path.txt"), installPath, Encoding.UTF8);
                }
                catch
                {
                    MessageBox.Show("写入安装路径失败！请关闭杀毒或将该目录加入白名单再重试。", "错误");
                }
            }
        }

        /// <summary>
        /// Reads parts_md5.txt one trimmed, non-blank line at a time. A line such as "data.001.zip
        /// &lt;md5&gt; &lt;size&gt;" fills both maps; with only two tokens it sets the MD5 alone,
        /// and a size that isn't a number is skipped. A line beginning with ClientAll.zip gives the
        /// package MD5 from its second token. When a name appears twice, the later line wins.
        /// </summary>
        private (Dictionary<string, string> partsMd5, Dictionary<string, long> partsSize, string clientAllMd5) GetPartsMd5ListFromFile(string filePath)
        {
            var partsMd5 = new Dictionary<string, string>();
            var partsSize = new Dictionary<string, long>();
            string clientAllMd5 = "";
            var lines = File.ReadAllText(filePath, Encoding.UTF8)
                .Replace("\r", "")
                .Split('\n')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            foreach (var line in lines)
            {
                if (line.StartsWith("data."))
                {
                    var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 3)
                    {
                        partsMd5[tokens[0]] = tokens[1];
                        if (long.TryParse(tokens[2], out long size)) partsSize[tokens[0]] = size;
                    }
                    else if (tokens.Length >= 2)
                    {
                        partsMd5[tokens[0]] = tokens[1];
                    }
                }
                else if (line.StartsWith("ClientAll.zip"))
                {
                    var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2) clientAllMd5 = tokens[1];
                }
            }
            return (partsMd5, partsSize, clientAllMd5);
        }

        /// <summary>
        /// Downloads the parts named partPrefix.001.zip up to partPrefix.NNN.zip into partsDir with
        /// maxThreads workers that take names from one shared queue. A part already on disk with a
        /// matching MD5 is kept and its size is added to totalDownloadedBytes, so progress counts
        /// it as done. Otherwise mirrors are tried in a per-part rotated order until one gives a
        /// matching file. Each finished part updates statusPrefix on the UI thread. The method
        /// returns once the queue is empty and every worker has finished its current part.
        /// </summary>
        private async Task DownloadAllParts(List<string> cdnPrefixList, Dictionary<string, string> partsMd5, Dictionary<string, long> partsSize, int partCount, string partPrefix, string partsDirName, string labelPrefix)
        {
            string partsDir = Path.Combine(installPath, partsDirName);
            if (!Directory.Exists(partsDir)) Directory.CreateDirectory(partsDir);

            int total = partCount;
            int completed = 0;
            object lockObj = new object();
            maxThreads = 4;

            Queue<string> partNames = new Queue<string>();
            // The D3 format pads to at least three digits: part 7 becomes data.007.zip, and part
            // 1000 becomes data.1000.zip.
            for (int i = 1; i <= partCount; i++) partNames.Enqueue($"{partPrefix}.{i:D3}.zip");

            System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(maxThreads);

            try
            {
                var workers = new List<Task>();
                for (int i = 0; i < maxThreads; i++)
                {
                    workers.Add(Task.Run(async () =>
                    {
                        while (true)
                        {
                            string partName;
                            // The queue is locked for each take, so every name goes to exactly one
                            // worker; a worker ends when it finds the queue empty.
                            lock (partNames) { if (partNames.Count > 0) partName = partNames.Dequeue(); else break; }

                            await semaphore.WaitAsync();
                            try
                            {
                                var savePath = Path.Combine(partsDir, partName);
                                string expectMd5 = partsMd5.ContainsKey(partName) ? partsMd5[partName] : null;

                                bool needDownload = true;
                                lock (partsFileLock)
                                {
                                    if (File.Exists(savePath) && !string.IsNullOrEmpty(expectMd5))
                                    {
                                        // A part without a listed MD5 is downloaded again even
                                        // when a file exists, because it can't be checked here.
                                        var localMd5 = CalcFileMD5(savePath);
                                        if (localMd5.Equals(expectMd5, StringComparison.OrdinalIgnoreCase))
                                        {
                                            needDownload = false;
                                            if (partsSize.ContainsKey(partName)) System.Threading.Interlocked.Add(ref totalDownloadedBytes, partsSize[partName]);
                                            else System.Threading.Interlocked.Add(ref totalDownloadedBytes, new FileInfo(savePath).Length);
                                        }
                                    }
                                }

                                if (needDownload)
                                {
                                    bool success = false;
                                    int cdnCount = cdnPrefixList.Count;
                                    List<string> cdnTryOrder = new List<string>();
                                    // The number between the first two dots picks the first
                                    // mirror. Example with three mirrors and data.005.zip:
                                    // (5+0-1)%3=1, (5+1-1)%3=2 and (5+2-1)%3=0, so mirrors 1, 2
                                    // and 0 are tried in that order, which spreads neighbouring
                                    // parts over different mirrors.
                                    int idx = int.Parse(partName.Split('.')[1]);
                                    for (int k = 0; k < cdnCount; k++)
                                        cdnTryOrder.Add(cdnPrefixList[((idx + k - 1) % cdnCount)]);

                                    // A part counts as done when its MD5 matches the listed one, or
                                    // once downloaded when none is listed (the joined package's MD5
                                    // still checks it). Every mirror is tried per round, and rounds
                                    // repeat with a 1.2 s pause until one succeeds.
                                    while (!success)
                                    {
                                        foreach (var cdnPrefix in cdnTryOrder)
                                        {
                                            var url = cdnPrefix + partName;
                                            try
                                            {
                                                using (HttpClient hc = new HttpClient())
                                                using (var resp = await hc.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                                                {
                                                    resp.EnsureSuccessStatusCode();
                                                    // FileMode.Create truncates what an earlier attempt
                                                    // left, so each try writes the part from its start.
                                                    using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                                    using (var stream = await resp.Content.ReadAsStreamAsync())
                                                    {
                                                        byte[] buffer = new byte[81920];
                                                        int len;
                                                        while ((len = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                                        {
                                                            fs.Write(buffer, 0, len);
                                                            // Added per chunk with Interlocked because all
                                                            // workers add to this one counter while the UI timer
                                                            // reads it.
                                                            System.Threading.Interlocked.Add(ref totalDownloadedBytes, len);
                                                        }
                                                    }
                                                }
                                                // The MD5 is checked after the streams are closed,
                                                // so the whole file is on disk when it is hashed.
                                                if (string.IsNullOrEmpty(expectMd5) || CalcFileMD5(savePath).Equals(expectMd5, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    success = true;
                                                    break;
                                                }
                                            }
                                            catch { }
                                        }
                                        if (!success)
                                            await Task.Delay(1200);
                                    }
                                }

                                // completed is counted under lockObj so that two workers finishing
                                // together can't report the same number.
                                lock (lockObj)
                                {
                                    completed++;
                                    int percent = (int)(completed * 100.0 / total);
                                    // Invoke runs the label update on the UI thread; while
                                    // isDownloading is set, Timer_Tick writes the label instead
                                    // and adds the speed.
                                    this.Invoke(new Action(() =>
                                    {
                                        statusPrefix = labelPrefix + $"分卷: {completed}/{total} ({percent}%)";
                                        if (!isDownloading)
                                            lblStatus.Text = statusPrefix; // 完成分卷时也暂时不带速度
                                    }));
                                }
                            }
                            finally
                            {
                                semaphore.Release();
                            }
                        }
                    }));
                }
                await Task.WhenAll(workers);
            }
            finally
            {
                semaphore.Dispose();
            }
        }

        /// <summary>
        /// Joins the parts by copying their raw bytes one after another in number order into
        /// finalZipName, so the parts are plain slices of a single zip. The joined file must match
        /// totalMd5 before anything is extracted. It runs through Task.Run, off the UI thread.
        /// </summary>
        private bool ExtractAllParts(string partPrefix, int partCount, string partsDirName, string finalZipName, string totalMd5)
        {
            string parts_dir = Path.Combine(installPath, partsDirName);
            string merged = Path.Combine(parts_dir, finalZipName);
            // An older joined file is removed first so that leftovers can't change the hash.
            if (File.Exists(merged)) File.Delete(merged);
            using (FileStream outStream = new FileStream(merged, FileMode.Create, FileAccess.Write))
            {
                for (int i = 1; i <= partCount; i++)
                {
                    var partZip = Path.Combine(parts_dir, $"{partPrefix}.{i:D3}.zip");
                    using (FileStream inStream = new FileStream(partZip, FileMode.Open, FileAccess.Read))
                        inStream.CopyTo(outStream);
                }
            }
            var md5 = CalcFileMD5(merged);
            if (!md5.Equals(totalMd5, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("分卷包合并后MD5校验失败，请重试或重新下载。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On a mismatch the parts and the joined file stay in place; a later run keeps
                // each part whose MD5 still matches and downloads only the others.
                return false;
            }

            // 解压合并的大包到installPath，合并后的大包不做缓存，直接删除分卷包重建
            try
            {
                using (var archive = ZipFile.OpenRead(merged))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // GetExtractTargetPath throws for an entry that would land outside
                        // installPath, which sends the run to the catch below.
                        var targetPath = GetExtractTargetPath(entry.FullName);
                        var targetDir = Path.GetDirectoryName(targetPath);
                        if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                        // Entries with an empty Name are directory entries, and creating their
                        // directory above is all they need.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            if (File.Exists(targetPath)) File.Delete(targetPath);
                            entry.ExtractToFile(targetPath, true);
                        }
                    }
                }
                // 清理所有分卷包
                try
                {
                    if (Directory.Exists(parts_dir))
                    {
                        // The joined zip sits in the parts directory, so deleting the directory
                        // removes it together with all parts.
                        Directory.Delete(parts_dir, true);
                        Directory.CreateDirectory(parts_dir); // 保留为空目录，便于补丁时差错重建
                    }
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("解压失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns true when no game process runs or the user agrees to close it; Cancel starts
        /// shutting down the launcher and returns false.
        /// </summary>
        private bool TryCloseMir3Game()
        {
            var procs = Process.GetProcessesByName("Mir3Game");
            if (procs.Length > 0)
            {
                if (MessageBox.Show("检测到 Mir3Game.exe 正在运行，需要关闭游戏后才能更新。\n\n点击“确定”将自动关闭游戏，点击“取消”退出启动器。", "关闭游戏提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                {
                    Application.Exit();
                    return false;
                }
                foreach (var p in procs) { try { p.Kill(); } catch { } }
                // Gives the killed processes a second to end before update files are written.
                System.Threading.Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// The start button stays disabled until BeginUpdate enables it. Load fires before Shown,
        /// so the timer is running before the update begins.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            btnStart.Enabled = false;
            this.Shown += Form1_Shown;
            this.Load += Form1_Load;
        }

        /// <summary>
        /// Fetches the three config files at the same time only to prove they can be reached; if
        /// any one fails, Task.WhenAll throws and the launcher reports the error and exits.
        /// Otherwise it resolves the install path and starts the update without awaiting it.
        /// </summary>
        private async void Form1_Shown(object sender, EventArgs e)
        {
            lblStatus.Text = "正在加载配置文件...";
            progressBar.Value = 0;
            try
            {
                await Task.WhenAll(
                    CheckUrlFile(urlTxtUrl),
                    CheckUrlFile(partsMd5Url),
                    CheckUrlFile(patchUrlTxtUrl)
                );
                lblStatus.Text = "配置文件加载成功，请选择安装目录...";
                GetOrAskInstallPath();
                BeginUpdate();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "配置文件读取失败：" + ex.Message;
                MessageBox.Show("无法读取配置文件，请检查网络连接或稍后重试。\n\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        /// <summary>
        /// The downloaded text is discarded; only the success or the exception of the download
        /// matters.
        /// </summary>
        private async Task CheckUrlFile(string url)
        {
            using (var wc = new WebClient())
            {
                await wc.DownloadStringTaskAsync(url);
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // 每秒刷新速度-剩余时间
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        /// <summary>
        /// Runs on the UI thread every second. Example: with totalFileBytes at 1,000 MB and 250 MB
        /// counted, the bar shows 25; the value is clamped to 0..100.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // 刷新进度条
            if (totalFileBytes > 0)
            {
                int percent = (int)(100.0 * totalDownloadedBytes / totalFileBytes);
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100; // 不高于100
                progressBar.Value = percent;
            }

            // 计算速度和剩余时间
            if (totalFileBytes > 0 && totalDownloadedBytes > 0)
            {
                long now = totalDownloadedBytes;
                var interval = (DateTime.Now - lastSpeedCheck).TotalSeconds;
                // Speed is measured again only when more than half a second has passed since the
                // last sample, so it is the average since that sample.
                if (interval > 0.5)
                {
                    downloadSpeed = (now - lastDownloadedBytes) / interval;
                    lastDownloadedBytes = now;
                    lastSpeedCheck = DateTime.Now;
                }
                long leftBytes = totalFileBytes - totalDownloadedBytes;
                if (downloadSpeed > 0 && leftBytes > 0)
                {
                    // Example: 600 MB left at 2 MB/s gives 300 seconds, shown as 05:00; minutes
                    // aren't capped at 59.
                    int leftSecs = (int)(leftBytes / downloadSpeed);
                    int mm = leftSecs / 60;
                    int ss = leftSecs % 60;
                    lblTimer.Text = $"预计剩余 {mm:D2}:{ss:D2}";
                }
                else if (leftBytes <= 0)
                {
                    lblTimer.Text = "下载完成";
                }
                else
                {
                    lblTimer.Text = "预计剩余 --:--";
                }
            }
            else
            {
                lblTimer.Text = "";
            }

            // 更新状态和速度
            if (isDownloading)
            {
                string speedInfo = "";
                if (downloadSpeed > 0)
                {
                    double speedMB = downloadSpeed / 1024 / 1024;
                    speedInfo = $"  速度: {speedMB:F2} MB/s";
                }
                else
                {
                    speedInfo = "  速度: 0.00 MB/s";
                }
                lblStatus.Text = statusPrefix + speedInfo;
            }
        }

        // 智能CDN测速排序
        private async Task<List<string>> TestAndSortCDNSpeed(List<string> cdnPrefixList)
        {
            var testFile = "data.001.zip";
            int testBytes = 256 * 1024; // 测试256KB
            int timeoutMs = 2000; // 2秒超时
            var result = new List<(string prefix, double speedMBs)>();

            foreach (var cdn in cdnPrefixList)
            {
                var testUrl = cdn + testFile;
                double speedMBs = 0;
                try
                {
                    using (HttpClient hc = new HttpClient())
                    {
                        // The client timeout is 2.8 s, the 2 s budget plus a margin, and it ends a
                        // slow mirror's test with an exception.
                        hc.Timeout = TimeSpan.FromMilliseconds(timeoutMs + 800);
                        var reqMsg = new HttpRequestMessage(HttpMethod.Get, testUrl);
                        reqMsg.Headers.Range = new RangeHeaderValue(0, testBytes - 1);
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var resp = await hc.SendAsync(reqMsg, HttpCompletionOption.ResponseHeadersRead);
                        resp.EnsureSuccessStatusCode();
                        using (var stream = await resp.Content.ReadAsStreamAsync())
                        {
                            var bytes = new byte[testBytes];
                            int read, pos = 0;
                            // Reads until 256 KB arrive or the stream ends, so a short or ignored
                            // range still produces a rate from the bytes that came.
                            while (pos < testBytes && (read = await stream.ReadAsync(bytes, pos, testBytes - pos)) > 0)
                                pos += read;
                            sw.Stop();
                            if (pos > 0)
                                speedMBs = pos / 1024.0 / 1024 / Math.Max(sw.Elapsed.TotalSeconds, 0.1);
                        }
                    }
                }
                catch
                {
                    speedMBs = 0.01;
                }
                result.Add((cdn, speedMBs));
            }
            return result.OrderByDescending(x => x.speedMBs).Select(x => x.prefix).ToList();
        }

        /// <summary>
        /// Returns the second non-blank line of patch_url.txt, or an empty string when the file has
        /// fewer than two such lines; the empty result makes BeginUpdate report no update.
        /// </summary>
        private async Task<string> GetPatchMd5()
        {
            using (var wc = new WebClient())
            {
                var text = await wc.DownloadStringTaskAsync(patchUrlTxtUrl);
                var lines = text.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                if (lines.Count < 2) return "";
                return lines[1];
            }
        }

        /// <summary>
        /// Picks between a full install and a patch. Mirrors are ranked by speed before that
        /// choice, so the tests run on both paths. A full install downloads and verifies the parts,
        /// joins and extracts them, and then stores the MD5 and the marker file. The patch path
        /// runs only when the remote patch MD5 is non-empty and differs from the stored one. Every
        /// exception that reaches the outer catch leaves the start button disabled.
        /// </summary>
        private async void BeginUpdate()
        {
            lblStatus.Text = "正在检查更新...";
            progressBar.Value = 0;
            try
            {
                string fullFlagPath = Path.Combine(installPath, fullFlagFile);
                var (fullCdnPrefixList, fullPartCount, fullTotalMd5) = await GetPrefixCountMd5(urlTxtUrl);
                fullCdnPrefixList = await TestAndSortCDNSpeed(fullCdnPrefixList); // CDN智能测速

                string md5Path = Path.Combine(installPath, localMd5File);
                // LoadMd5 returns an empty string when nothing is stored, so any non-empty patch
                // MD5 counts as new.
                string localMd5 = LoadMd5(md5Path);

                if (!File.Exists(fullFlagPath))
                {
                    // 全新安装：先下parts_md5.txt自校验并输出全量包
                    string partsMd5LocalPath = Path.Combine(installPath, "Parts", "parts_md5.txt");
                    if (!Directory.Exists(Path.Combine(installPath, "Parts"))) Directory.CreateDirectory(Path.Combine(installPath, "Parts"));

                    string remoteParts = "";
                    using (var wcPart = new WebClient())
                    {
                        remoteParts = await wcPart.DownloadStringTaskAsync(partsMd5Url);
                        // The list is fetched twice, once as text and once to disk, and the two
                        // copies are compared after trimming lines, dropping blank ones and
                        // ignoring case, to check that the saved file matches what was served.
                        wcPart.DownloadFile(partsMd5Url, partsMd5LocalPath);
                    }
                    string md5DiskString = File.ReadAllText(partsMd5LocalPath, Encoding.UTF8);
                    string md5DiskNorm = String.Join("\n", md5DiskString.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)));
                    string remoteNorm = String.Join("\n", remoteParts.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!md5DiskNorm.Equals(remoteNorm, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("下载的parts_md5.txt内容与实际保存不一致，请重试或检查网络。", "校验失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        lblStatus.Text = "parts_md5.txt内容校验失败，启动器即将关闭。";
                        Application.Exit();
                        return;
                    }
                    var parts = GetPartsMd5ListFromFile(partsMd5LocalPath);

                    // Parts without a listed size add nothing here, so progress can reach 100
                    // before all parts are done; Timer_Tick clamps it.
                    totalFileBytes = parts.partsSize.Values.Sum();
                    totalDownloadedBytes = 0;
                    lastDownloadedBytes = 0;

                    statusPrefix = "正在多线程下载分卷包...";
                    isDownloading = true;
                    lblStatus.Text = statusPrefix + "  速度: 0.00 MB/s";
                    await DownloadAllParts(fullCdnPrefixList, parts.partsMd5, parts.partsSize, fullPartCount, "data", "Parts", "全量");
                    isDownloading = false;
                    lblStatus.Text = "正在合并分卷和解压...";
                    // Joining and extraction run on a thread-pool thread to keep the window
                    // responsive during the large file work.
                    bool ok = await Task.Run(() => ExtractAllParts("data", fullPartCount, "Parts", "ClientAll.zip", fullTotalMd5));
                    if (ok)
                    {
                        lblStatus.Text = "完整客户端更新完成！";
                        SaveMd5(md5Path, fullTotalMd5);
                        // The marker file is written only after a successful extraction, so an
                        // interrupted install runs the full path again on the next start.
                        File.WriteAllText(fullFlagPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        // 自动复制自身到安装目录
                        try
                        {
                            string selfPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            string exeName = Path.GetFileName(selfPath);
                            string newPath = Path.Combine(installPath, exeName);
                            // The copy step is skipped when the launcher already runs from the
                            // install directory, which is the case for the copy placed there by an
                            // earlier install.
                            if (!selfPath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
                            {
                                File.Copy(selfPath, newPath, true);
                                CreateShortcutOnDesktop(newPath);
                                MessageBox.Show("安装已完成！已为您在桌面创建了启动快捷方式。\n\n本文件将自动删除。", "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                if (timer != null) timer.Stop();
                                // The hidden cmd waits two seconds before deleting the launcher
                                // file this instance runs from, so the process has time to exit
                                // first.
                                string args = $"/C timeout 2 && del \"{selfPath}\"";
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "cmd.exe",
                                    Arguments = args,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    CreateNoWindow = true
                                });
                                Application.Exit();
                                return;
                            }
                        }
                        catch { }
                        lblStatus.Text = "完整客户端更新完成，可以开始游戏了！";
                        btnStart.Enabled = true;
                        return;
                    }
                    else
                    {
                        lblStatus.Text = "全量更新失败，校验或解压出错。";
                        btnStart.Enabled = false;
                        return;
                    }
                }
                else
                {
                    // 检查是否有补丁
                    string patchMd5 = await GetPatchMd5();
                    if (!string.IsNullOrEmpty(patchMd5) && !localMd5.Equals(patchMd5, StringComparison.OrdinalIgnoreCase))
                    {
                        bool ok = await PatchUpdate(patchMd5);
                        if (!ok) return;
                        SaveMd5(md5Path, patchMd5);
                        lblStatus.Text = "补丁更新完成，可以开始游戏了！";
                        btnStart.Enabled = true;
                        return;
                    }
                    else
                    {
                        lblStatus.Text = "已经是最新版，无需更新。";
                        btnStart.Enabled = true;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "更新失败：" + ex.Message;
                btnStart.Enabled = false;
            }
        }

        private async Task<(List<string> cdnPrefixList, int partCount, string totalMd5)> GetPrefixCountMd5(string urlTxtAddr)
        {
            using (var wc = new WebClient())
            {
                var text = await wc.DownloadStringTaskAsync(urlTxtAddr);
                var lines = text.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                int cdnCount = int.Parse(lines[0]);
                var cdnPrefixList = lines.Skip(1).Take(cdnCount).ToList();
                int partCount = int.Parse(lines[cdnCount + 1]);
                string totalMd5 = lines[cdnCount + 2];
                return (cdnPrefixList, partCount, totalMd5);
            }
        }

        /// <summary>
        /// Reads patch_url.txt again, builds the download address from its base URL and MD5, asks
        /// the user, closes the game if needed, downloads with progress, checks the MD5 and
        /// extracts over the install directory. It returns true only after a clean extraction; the
        /// caller then stores the MD5 passed in.
        /// </summary>
        private async Task<bool> PatchUpdate(string patchMd5)
        {
            try
            {
                lblStatus.Text = "检测到有补丁可用，正在处理...";
                string text;
                using (var wc = new WebClient())
                {
                    text = await wc.DownloadStringTaskAsync(patchUrlTxtUrl);
                }
                text = text.Replace("\r", "");
                var lines = text.Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                if (lines.Count < 2)
                {
                    lblStatus.Text = "补丁配置文件格式错误。";
                    return false;
                }
                string patchUrl = lines[0];
                string patchMd5FromTxt = lines[1];
                string patchLocalPath = Path.Combine(installPath, "patch_tmp.zip");

                // Example: a base of .../patch and an MD5 of abc give .../patch/abc.zip; a base
                // that ends in a slash gets no second slash.
                string patchDownloadUrl = patchUrl.EndsWith("/") ? patchUrl + patchMd5FromTxt + ".zip" : patchUrl + "/" + patchMd5FromTxt + ".zip";

                if (MessageBox.Show("检测到有补丁包，是否立即下载补丁？\n\n点击“取消”将关闭启动器。", "发现补丁", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                {
                    Application.Exit();
                    return false;
                }

                if (!TryCloseMir3Game()) return false;

                lblStatus.Text = "正在下载补丁...";
                progressBar.Value = 0;
                using (var client = new HttpClient())
                using (var resp = await client.GetAsync(patchDownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length header total is 0, so the bar and the speed text
                    // stay still until the bar is set to 100 at the end.
                    var total = resp.Content.Headers.ContentLength ?? 0;
                    long received = 0;
                    var buffer = new byte[81920];
                    using (var fs = new FileStream(patchLocalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var stream = await resp.Content.ReadAsStreamAsync())
                    {
                        var last = DateTime.Now;
                        long lastReceived = 0;
                        int len;
                        while ((len = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, len);
                            received += len;
                            if (total > 0)
                            {
                                int percent = (int)(received * 100.0 / total);
                                if (percent < 0) percent = 0;
                                if (percent > 100) percent = 100;
                                progressBar.Value = percent;

                                var now = DateTime.Now;
                                // The label shows a new speed at most twice a second, averaged
                                // over the time since its last update.
                                if ((now - last).TotalMilliseconds > 500)
                                {
                                    double speedMB = (received - lastReceived) / (now - last).TotalSeconds / 1024 / 1024;
                                    lblStatus.Text = $"正在下载补丁... {percent}%  速度: {speedMB:F2} MB/s";
                                    lastReceived = received;
                                    last = now;
                                }
                            }
                        }
                        progressBar.Value = 100;
                    }
                }

                // The file is checked against the MD5 read in this method, not against the
                // patchMd5 parameter.
                if (!CalcFileMD5(patchLocalPath).Equals(patchMd5FromTxt, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("补丁包MD5校验失败，请重试或稍后再试。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.Delete(patchLocalPath);
                    return false;
                }
                try
                {
                    using (var archive = ZipFile.OpenRead(patchLocalPath))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            var targetPath = GetExtractTargetPath(entry.FullName);
                            var targetDir = Path.GetDirectoryName(targetPath);
                            if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                            if (!string.IsNullOrEmpty(entry.Name))
                            {
                                if (File.Exists(targetPath)) File.Delete(targetPath);
                                entry.ExtractToFile(targetPath, true);
                            }
                        }
                    }
                    File.Delete(patchLocalPath);
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("补丁解压失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "补丁更新异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolves a zip entry name to a full path under installPath and throws IOException when
        /// it resolves elsewhere. The base always ends with a separator, so a sibling folder such
        /// as Legend3x can't pass the prefix test for Legend3, and a name holding .. that climbs
        /// out of the directory is refused.
        /// </summary>
        private string GetExtractTargetPath(string entryName)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(installPath) ? "." : installPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
            if (!targetPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new IOException("压缩包条目路径无效：" + entryName);
            return targetPath;
        }

        /// <summary>
        /// Returns the 32-character lower-case hex MD5 of the file's contents; the callers still
        /// compare with OrdinalIgnoreCase.
        /// </summary>
        private string CalcFileMD5(string fileName)
        {
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(fileName))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Stores the MD5 as Base64 of its UTF-8 bytes; a write failure is ignored, so the next run
        /// finds the old value or none.
        /// </summary>
        private void SaveMd5(string file, string md5)
        {
            try
            {
                string enc = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(md5));
                File.WriteAllText(file, enc);
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string for a missing file, unreadable text or invalid Base64, so a
        /// broken file counts as no stored version.
        /// </summary>
        private string LoadMd5(string file)
        {
            try
            {
                if (!File.Exists(file)) return "";
                string enc = File.ReadAllText(file);
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(enc));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Starts the game and polls for up to 50 times 100 ms, about five seconds, for a valid
        /// main window handle. If one turns up, SetWindowPos moves it to the screen's top-left
        /// corner, keeps its size and raises it to the top of the Z order. The launcher closes even
        /// when no window was found.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            if (timer != null) timer.Stop();
            lblStatus.Text = "正在启动游戏...";
            try
            {
                var proc = Process.Start(Path.Combine(installPath, "Mir3Game.exe"));
                IntPtr hwnd = IntPtr.Zero;
                for (int i = 0; (hwnd == IntPtr.Zero || !IsWindow(hwnd)) && i < 50; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    proc.Refresh();
                    if (proc.MainWindowHandle != IntPtr.Zero)
                        hwnd = proc.MainWindowHandle;
                }
                if (hwnd != IntPtr.Zero && IsWindow(hwnd))
                {
                    SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE);
                }
                this.Close();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "启动失败：" + ex.Message;
            }
        }

        // 创建快捷方式
        private void CreateShortcutOnDesktop(string exePath)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutName = Path.GetFileNameWithoutExtension(exePath);
                string shortcutPath = Path.Combine(desktop, shortcutName + ".lnk");
                // The shortcut is made through the WScript.Shell COM object by late binding; any
                // failure, including a missing ProgID, is swallowed and leaves no shortcut.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                shortcut.WindowStyle = 1;
                shortcut.Save();
            }
            catch { }
        }

        /// <summary>
        /// Disposes the designer container when it exists, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-size window: a stretched background image from an embedded resource,
        /// the progress bar, the status and timer labels, and the disabled start button. A missing
        /// or unreadable image resource leaves the picture box empty and doesn't stop the window
        /// from opening.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBoxMainBg = new PictureBox();
            this.progressBar = new ProgressBar();
            this.lblStatus = new Label();
            this.btnStart = new Button();
            this.lblTimer = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxMainBg)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxMainBg
            // 
            this.pictureBoxMainBg.Location = new Point(14, 0);
            this.pictureBoxMainBg.Name = "pictureBoxMainBg";
            this.pictureBoxMainBg.Size = new Size(873, 407);
            this.pictureBoxMainBg.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBoxMainBg.TabIndex = 0;
            this.pictureBoxMainBg.TabStop = false;
            try
            {
                using (Stream bgStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LegendLauncher.background.jpg"))
                {
                    // The image is copied, as one read from a stream needs that stream for its
                    // whole life.
                    if (bgStream != null)
                        using (Image bgImage = Image.FromStream(bgStream))
                            this.pictureBoxMainBg.Image = new Bitmap(bgImage);
                }
            }
            catch { }
            // 
            // progressBar
            // 
            this.progressBar.Location = new Point(40, 440);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(600, 18);
            this.progressBar.TabIndex = 1;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new Point(40, 470);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(480, 18);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "正在检查更新...";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            this.lblStatus.Font = new Font("微软雅黑", 9F);
            // 
            // lblTimer
            // 
            this.lblTimer.Location = new Point(490, 470);
            this.lblTimer.Name = "lblTimer";
            this.lblTimer.Size = new Size(160, 18);
            this.lblTimer.TabIndex = 5;
            this.lblTimer.Text = "";
            this.lblTimer.TextAlign = ContentAlignment.MiddleRight;
            this.lblTimer.Font = new Font("微软雅黑", 9F);
            // 
            // btnStart
            // 
            this.btnStart.Location = new Point(740, 440);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new Size(120, 32);
            this.btnStart.TabIndex = 3;
            this.btnStart.Text = "开始游戏";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Enabled = false;
            this.btnStart.Click += new EventHandler(this.btnStart_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new SizeF(8F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(901, 520);
            this.Controls.Add(this.lblTimer);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.pictureBoxMainBg);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "传奇3启动器";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxMainBg)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
