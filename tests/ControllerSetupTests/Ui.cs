using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Windows Forms runs on one thread here: the test classes of this assembly take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What the test classes share: the repository and fresh copies of its stand-in games, the window
// with its private members, its buttons and the modal windows it opens.
static class Ui
{
    public static readonly string Repo = FindRepo();
    static string FindRepo()
    {
        for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            if (Directory.Exists(Path.Combine(d, "stubs", "games"))) return d;
        throw new DirectoryNotFoundException("stubs/games");
    }
    public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    // A fresh copy of the stand-in game stubs/games/<name>.
    public static string Game(string name)
    {
        string game = Path.Combine(Temp(), "game");
        Process.Start("cp", "-r \"" + Path.Combine(Repo, "stubs", "games", name) + "\" \"" + game + "\"").WaitForExit();
        return game;
    }
    public static string Prefs(string game) { return Path.Combine(game, "kn_portable", "HardLightProductions", "FreeSpaceOpen", "data"); }
    public static string Players(string game) { return Path.Combine(Prefs(game), "players"); }

    // The window on the game, out of sight.
    public static ControllerSetup Open(string game)
    {
        ControllerSetup.StartGame = game;
        var form = new ControllerSetup { StartPosition = FormStartPosition.Manual, Location = new Point(-2000, -2000), ShowInTaskbar = false };
        form.Show();
        return form;
    }
    public static void Pump(int n) { for (int i = 0; i < n; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); } }

    // A field of o.
    public static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
    // A method of o, or a static one of ControllerSetup when o is null.
    public static object Call(object o, string name, params object[] args)
    {
        try { return (o == null ? typeof(ControllerSetup) : o.GetType()).GetMethod(name, Any).Invoke(o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
    public static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }
    public static void Click(Control c, string text) { All(c).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick(); }

    // Runs act while a timer hands the first modal window it opens to answer and closes any other
    // (an error box), so a failure cannot hang the run; returns the windows seen.
    public static List<Form> Dialogs(Action act, Action<Form> answer = null)
    {
        var seen = new List<Form>();
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            Form d = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (d == null) return;
            seen.Add(d);
            timer.Stop();
            try { if (answer != null && seen.Count == 1) answer(d); else d.Close(); }
            finally { timer.Start(); }
        };
        timer.Start();
        try { act(); } finally { timer.Dispose(); }
        return seen;
    }
    // The answer of a file dialog: the path in its file name box.
    public static Action<Form> FileName(string path)
    {
        return d => { All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; ((Button)d.AcceptButton).PerformClick(); };
    }
}
