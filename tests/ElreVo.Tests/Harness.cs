using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElreVo;
using Microsoft.Win32;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Base of every test: one station stand-in for the run; the registry key and the two list files
// are set aside before each test and put back after it; the forms a test made are stopped and closed.
public abstract class Harness : IDisposable
{
    public static readonly string Dir = Application.StartupPath, Served = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "served");
    static Station station;
    readonly Dictionary<string, object> savedKey;
    readonly string[] files = { "lanvonix_wc_config.txt", "lanvonix_as_config.txt" };
    readonly Dictionary<string, byte[]> savedFiles = new Dictionary<string, byte[]>();
    readonly List<MainForm> forms = new List<MainForm>();
    readonly List<string> programs = new List<string>();

    protected Harness()
    {
        if (station == null)
        {
            // The form takes the station's addresses from the config before a database client is loaded, as in the program.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(MainForm).TypeHandle);
            station = new Station(18081, MainForm.CurrentVersion, Served, new Dictionary<string, string> { { "1001", "tok-1001" }, { "1002", "tok-1002" } });
            station.Start();
        }
        using (var rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ElreVo"))
            savedKey = rk?.GetValueNames().ToDictionary(n => n, n => rk.GetValue(n));
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ElreVo", false);
        foreach (var f in files.Select(f => Path.Combine(Dir, f)).Where(File.Exists)) { savedFiles[f] = File.ReadAllBytes(f); File.Delete(f); }
    }

    public void Dispose()
    {
        foreach (var f in forms)
        {
            foreach (var t in typeof(MainForm).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.FieldType == typeof(System.Windows.Forms.Timer)))
                ((System.Windows.Forms.Timer)t.GetValue(f))?.Stop();
            Get<NotifyIcon>(f, "trayIcon").Dispose();
            f.Dispose();
        }
        foreach (var p in programs.SelectMany(Process.GetProcessesByName)) try { p.Kill(); } catch { }
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ElreVo", false);
        if (savedKey != null)
            using (var rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ElreVo"))
                foreach (var v in savedKey) rk.SetValue(v.Key, v.Value);
        foreach (var f in files.Select(f => Path.Combine(Dir, f))) { File.Delete(f); if (savedFiles.ContainsKey(f)) File.WriteAllBytes(f, savedFiles[f]); }
    }

    protected MainForm NewForm(bool autorun = false)
    {
        var f = new MainForm(autorun);
        forms.Add(f);
        f.Handle.ToInt64();
        return f;
    }

    public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
    public static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, args);
    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);
    public static string Reports(MainForm f) => Get<RichTextBox>(f, "rtbReports").Text;

    // Lines the station printed since the test began that start with the given words.
    protected static List<string> Seen(string prefix)
    {
        lock (station.Seen) return station.Seen.Where(l => l.StartsWith(prefix)).ToList();
    }
    protected static void Forget() { lock (station.Seen) station.Seen.Clear(); }

    // Pumps the form's messages until the condition holds or the time runs out.
    protected static bool WaitFor(Func<bool> condition, int ms = 8000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!condition()) { if (DateTime.Now > until) return false; Application.DoEvents(); Thread.Sleep(20); }
        return true;
    }

    // One database poll, which runs off the window's thread: waits until none is running, starts it and waits until it has ended.
    protected static void Poll(MainForm f)
    {
        var timer = Get<System.Windows.Forms.Timer>(f, "pollTimer");
        Assert.True(WaitFor(() => timer.Enabled, 15000));
        Call(f, "PollDatabase", null, null);
        Assert.True(WaitFor(() => timer.Enabled, 15000));
    }

    // The monitoring station's address as the form sends to it; the old one is given back.
    protected static string SetStation(string host)
    {
        var field = typeof(MainForm).GetField("NxpHost", BindingFlags.NonPublic | BindingFlags.Static);
        string old = (string)field.GetValue(null);
        field.SetValue(null, host);
        return old;
    }

    // Agent tab: the system (1 FireSec, 2 Strelets), its database and the object rows (contact id, token, sections).
    protected static void SetAgent(MainForm f, int system, string password, params string[][] rows)
    {
        Get<ComboBox>(f, "comboSystem").SelectedIndex = system;
        Get<TextBox>(f, "txtDbServer").Text = "127.0.0.1";
        Get<TextBox>(f, "txtDbPort").Text = system == 1 ? "5432" : "3050";
        Get<TextBox>(f, "txtDbName").Text = system == 1 ? "firesec" : "/var/lib/firebird/3.0/data/strelets.fdb";
        Get<TextBox>(f, "txtDbUser").Text = system == 1 ? "elrevo" : "ELREVO";
        Get<TextBox>(f, "txtDbPass").Text = password;
        foreach (var r in rows) Get<DataGridView>(f, "gridAgentObjects").Rows.Add(r);
    }

    // A program named name that runs for a minute: a script that leaves a copy of sleep of that name running
    // (Mono names a process that it started itself by its full path, so the copy must not be its child).
    protected string Program(string name)
    {
        programs.Add(name);
        string dir = Path.Combine(Path.GetTempPath(), "elrevo-" + name);
        Directory.CreateDirectory(dir);
        File.Copy("/bin/sleep", Path.Combine(dir, name), true);
        string script = Path.Combine(dir, name + ".sh");
        File.WriteAllText(script, "#!/bin/sh\n\"$(dirname \"$0\")/" + name + "\" 60 &\n");
        Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        return script;
    }
}
