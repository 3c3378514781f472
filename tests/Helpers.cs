// Helpers for the launcher's tests: reach private members by reflection, pump the UI thread until
// a background load lands, answer the message boxes the launcher asks, and start from a clean
// registry. The tests expect the stand-ins of stubs/start and run one at a time.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Help
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    // Calls a method of an object, or a static one when o is a Type; an exception comes out unwrapped.
    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        try { return t.GetMethod(name, Any).Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Get<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, Any).GetValue(o);
    }

    public static void Set(object o, string name, object value)
    {
        o.GetType().GetField(name, Any).SetValue(o, value);
    }

    // A launcher window as the program makes it, with a handle so that background loads land, never shown.
    public static LauncherForm Form(params string[] args)
    {
        LauncherForm f = new LauncherForm("/nowhere/ZallaRio.exe", args);
        Assert.NotEqual(IntPtr.Zero, f.Handle);
        return f;
    }

    public static void Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done());
    }

    // Runs action, closes the message box it shows with the given answer, and returns its text.
    public static string Answer(DialogResult answer, Action action)
    {
        string text = null;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            Form[] forms = new Form[Application.OpenForms.Count];
            ((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
            foreach (Form f in forms)
                if (f.GetType().Name == "MessageBoxForm")
                {
                    text = (string)f.GetType().GetField("msgbox_text", Any).GetValue(f);
                    f.DialogResult = answer;
                    timer.Stop();
                }
        };
        timer.Start();
        action();
        timer.Stop();
        Assert.NotNull(text);
        return text;
    }

    public static void CleanRegistry()
    {
        Registry.CurrentUser.DeleteSubKeyTree("Software\\DraraLio", false);
    }

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "draralio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Installs a server into a new folder the way INSTALL does, through the launcher's own update run.
    public static string Install(Game g)
    {
        string dir = Installer.ResolveTarget(g, TempDir());
        Installer.InstallGame(g, dir);
        Call(new LauncherForm("/nowhere/ZallaRio.exe", new string[0]), "Run", g, false, true);
        Assert.True(File.Exists(Path.Combine(dir, g.GameExe)));
        return dir;
    }

    // What the browser stand-in was asked to open since the call to Opened.
    public static Func<string> Opened()
    {
        string log = Path.Combine(Stubs, "browser.log");
        long from = File.Exists(log) ? new FileInfo(log).Length : 0;
        return delegate
        {
            if (!File.Exists(log)) return "";
            using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(from, SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd();
            }
        };
    }
}
