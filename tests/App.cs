using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real MainForm on a UI thread of its own, in a home of the tests' own, with the
/// stand-ins of stubs/: the site / Cfx API stand-in, RedM.exe and explorer.exe / xdg-open.
/// </summary>
sealed class App : IDisposable
{
    public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    public static readonly string Root = FindRoot();
    public static readonly string Site;
    static readonly Control ui;
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public MainForm Form;
    public string Top { get { return Path.Combine(Home, ".local/share/RedM"); } }
    public string AppDir { get { return Path.Combine(Top, "RedM.app"); } }
    public string Data { get { return Path.Combine(AppDir, "data"); } }
    public static string Opened { get { return Path.Combine(Home, "opened.log"); } }
    public string RedMArgs { get { return Path.Combine(Top, "redm-args.log"); } }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
        return d;
    }

    static App()
    {
        if (Home != "/tmp/redmclean-tests/home") throw new InvalidOperationException("the tests run in a home of their own: dotnet test uses tests/test.runsettings");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("STUB_LOG", Home);
        int port = FreePort();
        Site = "http://127.0.0.1:" + port + "/";
        Directory.CreateDirectory(SiteDir);
        Process site = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs/site.py") + "\" --port " + port + " --root /tmp/redmclean-tests/site") { UseShellExecute = false });
        // xunit runs the tests in an AppDomain of their own, which is unloaded when they end.
        AppDomain.CurrentDomain.DomainUnload += delegate { try { site.Kill(); } catch { } KillRedM(); };
        WaitFor(() => { try { new WebClient().DownloadString(Site + "_set?key=none&off=1"); return true; } catch { return false; } });
        Program.ShowEvt = new EventWaitHandle(false, EventResetMode.AutoReset);
        ManualResetEvent ready = new ManualResetEvent(false);
        Control c = null;
        Thread t = new Thread(() => { c = new Control(); c.CreateControl(); IntPtr h = c.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.WaitOne();
        ui = c;
    }

    public static string SiteDir { get { return "/tmp/redmclean-tests/site"; } }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A game server of the stand-in on a port of its own, with this many players.</summary>
    public static string GameServer(int clients, int max)
    {
        int port = FreePort();
        Players(port.ToString(), "clients=" + clients + "&max=" + max);
        return "127.0.0.1:" + port;
    }

    /// <summary>A fresh home with a stand-in RedM install, then the window as the program opens it.</summary>
    public App(Action<App> before = null)
    {
        KillRedM();
        foreach (string d in Directory.GetDirectories(Home)) if (Path.GetFileName(d) != ".mono") Directory.Delete(d, true);
        foreach (string f in Directory.GetFiles(Home)) File.Delete(f);
        typeof(Program).GetField("store", Any).SetValue(null, null);
        Program.SiteUrl = Site;
        Program.CfxApi = Site + "api/servers/single/";
        Program.DiscordUrl = Site + "discord";
        L.Fr = true;
        Program.SeasonalDecor = false;
        foreach (string d in new[] { "cache", "server-cache", "nui-storage", "game-storage" }) Write(Path.Combine(Data, d, "f.bin"), 1000);
        Write(Path.Combine(AppDir, "logs", "client.log"), 10);
        Directory.CreateDirectory(Path.Combine(AppDir, "crashes"));
        File.Copy(Path.Combine(Root, "stubs/RedM.exe"), Path.Combine(Top, "RedM.exe"));
        if (before != null) before(this);
        Open();
    }

    void Open()
    {
        Form = Ui(() => { MainForm f = new MainForm(); f.Show(); return f; });
        WaitFor(() => Ui(() => Get<FolderList>("list").Items.All(x => x.SizeKnown)));
    }

    void Close()
    {
        // The form's timers would go on ticking after it is gone, and act on the next test's files.
        foreach (string t in new[] { "watchTimer", "netTimer", "animTimer" }) Ui(() => { System.Windows.Forms.Timer timer = Get<System.Windows.Forms.Timer>(t); if (timer != null) timer.Stop(); return 0; });
        Ui(() => { Set("quitting", true); Form.Close(); Form.Dispose(); return 0; });
        foreach (Form f in Ui(() => Application.OpenForms.Cast<Form>().ToList())) Ui(() => { f.Dispose(); return 0; });
    }

    /// <summary>Quits and starts the program again on the same home.</summary>
    public void Restart() { Close(); Open(); }

    public void Dispose()
    {
        Close();
        KillRedM();
    }

    public static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, new byte[bytes]);
    }

    public static T Ui<T>(Func<T> f) { return (T)ui.Invoke(f); }
    public static void Post(Action a) { ui.BeginInvoke(a); }

    static MemberInfo Member(Type t, string name) { return t.GetMember(name, Any).First(); }

    /// <summary>A field or property of the form, read on the UI thread.</summary>
    public T Get<T>(string name)
    {
        return Ui(() =>
        {
            MemberInfo m = Member(typeof(MainForm), name);
            return (T)(m is FieldInfo ? ((FieldInfo)m).GetValue(Form) : ((PropertyInfo)m).GetValue(Form));
        });
    }

    public void Set(string name, object value) { Ui(() => { ((FieldInfo)Member(typeof(MainForm), name)).SetValue(Form, value); return 0; }); }

    /// <summary>Calls a method of the form on the UI thread and waits for it.</summary>
    public object Call(string name, params object[] args) { return Ui(() => ((MethodInfo)Member(typeof(MainForm), name)).Invoke(Form, args)); }

    /// <summary>Starts a method of the form on the UI thread without waiting: for what opens a dialog.</summary>
    public void Start(string name, params object[] args) { Post(() => ((MethodInfo)Member(typeof(MainForm), name)).Invoke(Form, args)); }

    /// <summary>Clicks a button of the form as a person would: it must be shown and enabled.</summary>
    public void Click(string button) { ClickButton(Get<Control>(button)); }

    public void ClickButton(Control b)
    {
        Assert.True(Ui(() => b.Visible && b.Enabled), b.Text + " is hidden or disabled");
        Post(() => typeof(Control).GetMethod("OnClick", Any).Invoke(b, new object[] { EventArgs.Empty }));
    }

    /// <summary>A left click at a point of the window's drawing.</summary>
    public void ClickAt(int x, int y)
    {
        Post(() => typeof(MainForm).GetMethod("OnMouseDown", Any).Invoke(Form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }));
        Ui(() => 0);
    }

    public void Page(int p) { ClickAt(60, 126 + p * 52); Assert.Equal(p, Get<int>("page")); }

    /// <summary>The dialog (message box or form) open with this caption.</summary>
    public Form Dialog(string caption)
    {
        Form d = null;
        WaitFor(() => (d = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && f.Text == caption))) != null,
            what: () => "no " + caption + " among " + string.Join(", ", Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToArray())));
        return d;
    }

    /// <summary>The text of an open message box.</summary>
    public string Message(string caption)
    {
        Form d = Dialog(caption);
        return Ui(() => (string)d.GetType().GetFields(Any).First(f => f.FieldType == typeof(string) && f.Name.Contains("text")).GetValue(d));
    }

    /// <summary>Answers the dialog with this caption by clicking one of its buttons.</summary>
    public void Answer(string caption, string button)
    {
        Form d = Dialog(caption);
        // The click is repeated until the dialog is gone: one made while it is still opening is lost.
        WaitFor(() => Ui(() =>
        {
            if (!d.Visible) return true;
            d.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            return false;
        }));
    }

    public string Status { get { return Get<string>("statusText"); } }

    public static void WaitFor(Func<bool> cond, int ms = 20000, Func<string> what = null)
    {
        Stopwatch w = Stopwatch.StartNew();
        while (!cond())
        {
            Assert.True(w.ElapsedMilliseconds < ms, "timed out" + (what != null ? ": " + what() : ""));
            Thread.Sleep(100);
        }
    }

    static Process[] RedMProcesses()
    {
        return Process.GetProcesses().Where(p => { try { return p.ProcessName.StartsWith("RedM", StringComparison.OrdinalIgnoreCase) && !p.ProcessName.StartsWith("RedMClean", StringComparison.OrdinalIgnoreCase); } catch { return false; } }).ToArray();
    }

    public static bool RedMRunning { get { return RedMProcesses().Any(); } }

    public void StartRedM() { Process.Start(Path.Combine(Top, "RedM.exe")); WaitFor(() => RedMRunning); }

    /// <summary>Kills every RedM stand-in, those still being started included.</summary>
    public static void KillRedM()
    {
        Thread.Sleep(300);
        WaitFor(() =>
        {
            foreach (Process p in RedMProcesses()) { try { p.Kill(); p.WaitForExit(); } catch { } }
            return !RedMRunning;
        }, what: () => string.Join(",", Native.ProcessNames().Where(n => n.StartsWith("redm"))));
    }

    /// <summary>Tells the site stand-in a server's player count (key: port or join code).</summary>
    public static void Players(string key, string query) { new WebClient().DownloadString(Site + "_set?key=" + key + "&" + query); }
}
