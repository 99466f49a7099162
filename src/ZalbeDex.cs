using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class ZalbeDex
{
    private const string WebUrl = "https://api.dramedex.com/web/#/main";
    /// <summary>
    /// UserRoot holds the token file. RuntimeRoot, beneath it, is both the backend's working
    /// directory and its --runtime-root argument.
    /// </summary>
    private static readonly string UserRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsControlCenter");
    private static readonly string RuntimeRoot = Path.Combine(UserRoot, "runtime");

    private static NotifyIcon tray;
    private static ContextMenuStrip trayMenu;
    private static Icon trayIcon;
    private static Process backend;
    private static System.Windows.Forms.Timer healthTimer;
    /// <summary>
    /// Starting at MinValue lets the first unforced launch through the 30-second throttle in
    /// EnsureBitBrowser.
    /// </summary>
    private static DateTime lastBitBrowserLaunch = DateTime.MinValue;
    /// <summary>
    /// Auto-reset named event set by an --exit invocation. It is polled from the timer tick because
    /// the UI thread is parked in Application.Run.
    /// </summary>
    private static EventWaitHandle exitSignal;

    [STAThread]
    private static void Main(string[] args)
    {
        if (args != null && Array.IndexOf(args, "--exit") >= 0)
        {
            bool signalled = false;
            try
            {
                using (EventWaitHandle signal = EventWaitHandle.OpenExisting("Local\\DRAMEDEXLightExecutorExit"))
                {
                    signal.Set();
                    signalled = true;
                }
            }
            catch { }
            // After signalling, this waits up to 100 × 100 ms ≈ 10 s. Acquiring the mutex with
            // ownsExit true means the owner has released it and gone; otherwise the exit code is
            // 2. If no owner existed, OpenExisting throws, signalled stays false and the process
            // exits with code 0.
            if (signalled)
            {
                for (int i = 0; i < 100; i++)
                {
                    bool ownsExit;
                    using (Mutex probe = new Mutex(true, "Local\\DRAMEDEXLightExecutor", out ownsExit))
                    {
                        if (ownsExit) { probe.ReleaseMutex(); return; }
                    }
                    Thread.Sleep(100);
                }
                Environment.ExitCode = 2;
            }
            return;
        }
        string ticket = ExecutorTicket(args);
        bool created;
        // When created is false another instance already owns the session. The ticket is then
        // posted to the shared backend rather than passed to that process, and this launch exits.
        using (Mutex single = new Mutex(true, "Local\\DRAMEDEXLightExecutor", out created))
        {
            if (!created)
            {
                if (ticket != null) { SubmitExecutorTicketWhenReady(ticket); }
                return;
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The exit event is created before the loop starts so an --exit launch can open it
                // by name.
                exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DRAMEDEXLightExecutorExit");
                Directory.CreateDirectory(RuntimeRoot);
                RegisterProtocol();
                EnsureBitBrowser();
                // The backend must be started before the ticket is submitted. The submission wait
                // blocks this thread, so the tray icon can appear up to about 15 s later.
                EnsureBackend();
                if (ticket != null) { SubmitExecutorTicketWhenReady(ticket); }
                CreateTray();
                Application.ApplicationExit += delegate { CleanupTray(); };
                Application.Run();
            }
            finally
            {
                // Runs even when startup throws, for example on a missing backend file. It only
                // stops a backend this instance started; one that was already healthy at startup
                // is left running.
                StopOwnedBackend();
            }
        }
    }
    /// <summary>
    /// Makes 75 tries 200 ms apart, about 15 s, but each health check can take up to 900 ms and
    /// each post up to 15 s, so the worst case is longer. Callers ignore the result.
    /// </summary>
    private static bool SubmitExecutorTicketWhenReady(string ticket)
    {
        for (int i = 0; i < 75; i++)
        {
            if (Healthy() && SubmitExecutorTicket(ticket)) { return true; }
            Thread.Sleep(200);
        }
        return false;
    }

    private static string ExecutorTicket(string[] args)
    {
        if (args == null || args.Length == 0) { return null; }
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--ticket") { return args[i + 1]; }
        }
        Uri uri;
        if (!Uri.TryCreate(args[0], UriKind.Absolute, out uri) || uri.Scheme != "dramedex") { return null; }
        string[] pairs = uri.Query.TrimStart('?').Split('&');
        foreach (string pair in pairs)
        {
            string[] kv = pair.Split(new[] { '=' }, 2);
            if (kv.Length == 2 && kv[0] == "ticket") { return Uri.UnescapeDataString(kv[1]); }
        }
        return null;
    }

    /// <summary>
    /// Written under HKCU on every start, so the handler follows the current executable path
    /// without needing admin rights.
    /// </summary>
    private static void RegisterProtocol()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\dramedex"))
        {
            key.SetValue("", "URL:DRAMEDEX Protocol");
            key.SetValue("URL Protocol", "");
            using (RegistryKey command = key.CreateSubKey("shell\\open\\command"))
            {
                command.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
            }
        }
    }

    /// <summary>
    /// Only a 200 counts as success. GetResponse throws on error statuses, and that lands in the
    /// catch as false. The JSON body is built by hand, escaping backslashes and quotes in the
    /// ticket.
    /// </summary>
    private static bool SubmitExecutorTicket(string ticket)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8765/api/customer-auth/web-ticket");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.Headers["X-Threads-Local-Token"] = LoadOrCreateToken();
            byte[] raw = Encoding.UTF8.GetBytes("{\"ticket\":\"" + ticket.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
            req.ContentLength = raw.Length;
            using (Stream body = req.GetRequestStream()) { body.Write(raw, 0, raw.Length); }
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) { return res.StatusCode == HttpStatusCode.OK; }
        }
        catch { return false; }
    }

    private static void CreateTray()
    {
        trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("打开网页版中控", null, delegate { OpenWeb(); });
        trayMenu.Items.Add("打开 BitBrowser", null, delegate { EnsureBitBrowser(true); });
        trayMenu.Items.Add("检查执行器状态", null, delegate { UpdateHealth(true); });
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("退出执行器", null, delegate { Application.Exit(); });
        // Uses an icon file beside the executable when present, otherwise the executable's own
        // icon.
        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ak_logo.ico");
        trayIcon = File.Exists(iconPath) ? new Icon(iconPath) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray = new NotifyIcon();
        tray.Icon = trayIcon;
        tray.Text = "DRAMEDEX 执行器 - 正在连接";
        tray.ContextMenuStrip = trayMenu;
        tray.Visible = true;
        tray.DoubleClick += delegate { OpenWeb(); };
        // A Forms timer ticks on the UI thread, so each tick's checks (up to about 1.4 s of
        // blocking calls) run there. WaitOne(0) tests the exit event without waiting.
        healthTimer = new System.Windows.Forms.Timer();
        healthTimer.Interval = 5000;
        healthTimer.Tick += delegate {
            if (exitSignal != null && exitSignal.WaitOne(0)) { Application.Exit(); return; }
            UpdateHealth(false);
        };
        healthTimer.Start();
        UpdateHealth(false);
    }

    /// <summary>
    /// Skips the launch when anything already answers health on port 8765, leaving backend null. A
    /// missing executable throws.
    /// </summary>
    private static void EnsureBackend()
    {
        if (Healthy()) { return; }
        string backendPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend", "threads_backend.exe");
        if (!File.Exists(backendPath)) { throw new FileNotFoundException("执行器内核缺失", backendPath); }
        string token = LoadOrCreateToken();
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = backendPath;
        info.Arguments = "--host 127.0.0.1 --port 8765 --runtime-root \"" + RuntimeRoot + "\"";
        info.WorkingDirectory = RuntimeRoot;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;
        // The backend receives the same token the agent sends in X-Threads-Local-Token headers,
        // plus a fresh 64-character nonce on each launch.
        info.EnvironmentVariables["THREADS_LOCAL_API_TOKEN"] = token;
        info.EnvironmentVariables["THREADS_BACKEND_INSTANCE_NONCE"] = RandomHex(32);
        info.EnvironmentVariables["DRAMEDEX_BUILD_REVISION"] = "2026-09-05.387";
        backend = Process.Start(info);
    }

    /// <summary>
    /// Reuses the stored value only when it is exactly 64 characters after trimming, the length
    /// RandomHex(32) produces; anything else is replaced. The new file's ACL drops inherited rules
    /// and grants full control to the current user alone. Every request calls this, so the file is
    /// reread each time.
    /// </summary>
    private static string LoadOrCreateToken()
    {
        Directory.CreateDirectory(UserRoot);
        string path = Path.Combine(UserRoot, "local-api-token");
        if (File.Exists(path))
        {
            string value = File.ReadAllText(path).Trim();
            if (value.Length == 64) { return value; }
        }
        string created = RandomHex(32);
        File.WriteAllText(path, created);
        FileSecurity security = new FileSecurity();
        security.SetOwner(WindowsIdentity.GetCurrent().User);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
        File.SetAccessControl(path, security);
        return created;
    }

    private static string RandomHex(int bytes)
    {
        byte[] data = new byte[bytes];
        using (var random = RandomNumberGenerator.Create()) { random.GetBytes(data); }
        // BitConverter yields "AB-CD-…". Stripping dashes and lowercasing turns 32 bytes into 64
        // hex characters.
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    private static bool Healthy()
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8765/api/health");
            req.Timeout = 900;
            req.ReadWriteTimeout = 900;
            req.Headers["X-Threads-Local-Token"] = LoadOrCreateToken();
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            {
                return res.StatusCode == HttpStatusCode.OK;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts as ready only if a TCP connect to loopback port 54345 completes within 500 ms. The
    /// wait handle is closed explicitly in the finally.
    /// </summary>
    private static bool BitBrowserReady()
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult pending = client.BeginConnect(IPAddress.Loopback, 54345, null, null);
                try { return pending.AsyncWaitHandle.WaitOne(500) && client.Connected; }
                finally { pending.AsyncWaitHandle.Close(); }
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Unforced launches happen at most once per 30 s, at most every sixth 5-second tick; the tray
    /// menu passes force to bypass this. Returns true when a launch was started, not when the
    /// browser is ready.
    /// </summary>
    private static bool EnsureBitBrowser(bool force = false)
    {
        if (BitBrowserReady()) { return true; }
        if (!force && DateTime.UtcNow - lastBitBrowserLaunch < TimeSpan.FromSeconds(30)) { return false; }
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BitBrowser", "比特浏览器.exe");
        if (!File.Exists(path)) { return false; }
        try { lastBitBrowserLaunch = DateTime.UtcNow; Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Both probes run before the tray check; tray is null only after cleanup. The tooltip shows
    /// offline, online, or waiting for the browser. The backend is relaunched only when health
    /// fails and no owned process is alive, and EnsureBackend checks health once more first.
    /// </summary>
    private static void UpdateHealth(bool notify)
    {
        bool ok = Healthy();
        bool bitbrowser = BitBrowserReady();
        if (tray == null) { return; }
        if (!bitbrowser) { EnsureBitBrowser(); }
        tray.Text = !ok ? "DRAMEDEX 执行器 - 离线" : (bitbrowser ? "DRAMEDEX 执行器 - 在线" : "DRAMEDEX 执行器 - 等待 BitBrowser");
        if (!ok && (backend == null || backend.HasExited))
        {
            EnsureBackend();
        }
        if (notify)
        {
            string message = !ok ? "正在重新连接执行器内核" : (bitbrowser ? "执行器与 BitBrowser 均在线" : "已启动 BitBrowser，请完成登录");
            tray.ShowBalloonTip(1500, "DRAMEDEX 执行器", message, ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// The device id comes from the backend and is left out when empty. The parameters are appended
    /// after the "#" in WebUrl, so they end up inside the fragment.
    /// </summary>
    private static void OpenWeb()
    {
        string deviceId = LocalDeviceId();
        string url = WebUrl + "?executor=connect";
        if (!string.IsNullOrEmpty(deviceId)) { url = url + "&device_id=" + Uri.EscapeDataString(deviceId); }
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static string LocalDeviceId()
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8765/api/customer-auth/status");
            req.Timeout = 1500;
            req.ReadWriteTimeout = 1500;
            req.Headers["X-Threads-Local-Token"] = LoadOrCreateToken();
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                // Accepts only a 64-hex-digit device_id value; any other response shape yields an
                // empty string.
                Match m = Regex.Match(reader.ReadToEnd(), "\\\"device_id\\\"\\s*:\\s*\\\"([a-fA-F0-9]{64})\\\"");
                return m.Success ? m.Groups[1].Value : "";
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// Each field is nulled after disposal, so the second call, from StopOwnedBackend after
    /// ApplicationExit, does nothing. The icon is hidden and messages pumped before Dispose so it
    /// leaves the notification area.
    /// </summary>
    private static void CleanupTray()
    {
        if (healthTimer != null) { healthTimer.Stop(); healthTimer.Dispose(); healthTimer = null; }
        if (tray != null) { tray.ContextMenuStrip = null; tray.Visible = false; Application.DoEvents(); tray.Dispose(); tray = null; }
        if (trayMenu != null) { trayMenu.Dispose(); trayMenu = null; }
        if (trayIcon != null) { trayIcon.Dispose(); trayIcon = null; }
    }

    /// <summary>
    /// The tray and event go first, then the owned backend is killed; a Kill race with a process
    /// that is exiting is swallowed.
    /// </summary>
    private static void StopOwnedBackend()
    {
        CleanupTray();
        if (exitSignal != null) { exitSignal.Dispose(); exitSignal = null; }
        try { if (backend != null && !backend.HasExited) { backend.Kill(); } }
        catch { }
        if (backend != null) { backend.Dispose(); backend = null; }
    }
}
