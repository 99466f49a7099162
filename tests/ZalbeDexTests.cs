using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// One class, so the tests run one after another: they share the ports 8765 and 54345.
public class ZalbeDexTests
{
    private static readonly Type Program = Type.GetType("ZalbeDex, ZalbeDex", true);
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "zalbedex-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly string Runtime = Path.Combine(Temp, "ThreadsControlCenter", "runtime");
    // The program's output folder, where the build puts the stand-ins beside ZalbeDex.exe.
    private static readonly string AppDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../src/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

    static ZalbeDexTests()
    {
        // Set before the program's paths are read, so its token and runtime folder stay in Temp.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp);
    }

    private static object Call(string name, params object[] args)
    {
        try { return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static FieldInfo Field(string name)
    {
        return Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
    }

    private static string Token()
    {
        // The first call writes the token, then its Windows-only ACL step throws under Mono.
        try { return (string)Call("LoadOrCreateToken"); }
        catch (NotImplementedException) { return (string)Call("LoadOrCreateToken"); }
    }

    private static bool WaitFor(Func<bool> done, int seconds)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200)) { if (done()) { return true; } }
        return done();
    }

    // Ids of the processes whose parent is the given one and whose command line holds the marker.
    private static List<int> Children(int parent, string marker)
    {
        List<int> found = new List<int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) { continue; }
            try
            {
                string stat = File.ReadAllText(dir + "/stat");
                if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == parent.ToString() && File.ReadAllText(dir + "/cmdline").Contains(marker)) { found.Add(pid); }
            }
            catch (IOException) { }
        }
        return found;
    }

    private static void End(IEnumerable<int> ids)
    {
        foreach (int id in ids.ToList()) { try { using (Process p = Process.GetProcessById(id)) { p.Kill(); p.WaitForExit(5000); } } catch (ArgumentException) { } }
    }

    private static Process Start(string exe, string arguments, Action<ProcessStartInfo> setup = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDir, exe), arguments) { UseShellExecute = false, WorkingDirectory = AppDir };
        if (setup != null) { setup(info); }
        return Process.Start(info);
    }

    private static Process StartBackend()
    {
        string token = Token();
        Process backend = Start("backend/threads_backend.exe", "--host 127.0.0.1 --port 8765 --runtime-root \"" + Runtime + "\"",
            info => info.EnvironmentVariables["THREADS_LOCAL_API_TOKEN"] = token);
        Assert.True(WaitFor(() => (bool)Call("Healthy"), 20));
        return backend;
    }

    [Fact]
    public void TicketComesFromTicketArgumentOrFromLink()
    {
        Assert.Equal("T1", Call("ExecutorTicket", (object)new[] { "dramedex://login?ticket=L", "--ticket", "T1" }));
        Assert.Equal("a b&c", Call("ExecutorTicket", (object)new[] { "dramedex://login?x=1&ticket=a%20b%26c" }));
        Assert.Null(Call("ExecutorTicket", (object)new[] { "--ticket" }));
        Assert.Null(Call("ExecutorTicket", (object)new[] { "https://login?ticket=L" }));
        Assert.Null(Call("ExecutorTicket", (object)new[] { "dramedex://login?other=L" }));
    }

    [Fact]
    public void ExitWithNoRunningInstanceEndsAtOnceWithZero()
    {
        using (Process exit = Start("ZalbeDex.exe", "--exit"))
        {
            Assert.True(exit.WaitForExit(5000));
            Assert.Equal(0, exit.ExitCode);
        }
    }

    [Fact]
    public void StartRegistersLinkStartsBackendHandsTicketAndRestartsBackend()
    {
        string ticket = "a\"b\\c";
        using (Process app = Start("ZalbeDex.exe", "--ticket '" + ticket + "'", info => info.EnvironmentVariables["HOME"] = Temp))
        {
            try
            {
                string kept = Path.Combine(Runtime, "web-ticket");
                Assert.True(WaitFor(() => File.Exists(kept), 40));
                Assert.Equal(ticket, File.ReadAllText(kept));
                string command = Path.Combine(Temp, ".mono/registry/CurrentUser/software/classes/dramedex/shell/open/command/values.xml");
                Assert.Equal("\"" + Path.Combine(AppDir, "ZalbeDex.exe") + "\" \"%1\"", XDocument.Load(command).Root.Element("value").Value);
                // The health watch starts the backend again once it has stopped.
                List<int> first = Children(app.Id, "threads_backend");
                End(first);
                Assert.True(WaitFor(() => Children(app.Id, "threads_backend").Except(first).Any() && (bool)Call("Healthy"), 20));
            }
            finally
            {
                End(Children(app.Id, ".exe"));
                End(new[] { app.Id });
            }
        }
    }

    [Fact]
    public void DeviceIdComesFromBackendOrIsEmpty()
    {
        using (Process backend = StartBackend())
        {
            try
            {
                string deviceId = (string)Call("LocalDeviceId");
                Assert.Equal(File.ReadAllText(Path.Combine(Runtime, "device_id")), deviceId);
                Assert.Matches("^[0-9a-f]{64}$", deviceId);
            }
            finally { End(new[] { backend.Id }); }
        }
        Assert.Equal("", Call("LocalDeviceId"));
    }

    [Fact]
    public void ForcedLaunchStartsBitBrowser()
    {
        string before = Environment.CurrentDirectory;
        Environment.CurrentDirectory = AppDir;
        try
        {
            Assert.False((bool)Call("BitBrowserReady"));
            Assert.True((bool)Call("EnsureBitBrowser", true));
            Assert.True(WaitFor(() => (bool)Call("BitBrowserReady"), 20));
        }
        finally
        {
            Environment.CurrentDirectory = before;
            End(Children(Process.GetCurrentProcess().Id, "BitBrowser"));
        }
    }

    [Fact]
    public void TrayReportsStatusAndExitStopsOwnedBackend()
    {
        Process backend = StartBackend();
        Field("backend").SetValue(null, backend);
        try
        {
            Call("CreateTray");
            Call("UpdateHealth", true);
            NotifyIcon tray = (NotifyIcon)Field("tray").GetValue(null);
            Assert.Equal("DRAMEDEX 执行器 - 等待 BitBrowser", tray.Text);
        }
        finally { Call("StopOwnedBackend"); }
        Assert.Null(Field("tray").GetValue(null));
        Assert.True(WaitFor(() => !(bool)Call("Healthy"), 10));
    }
}
