using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    // Copies the Launcher into a fresh game folder under the given name, with a target that
    // records the arguments it was started with, and runs it as the player would.
    static string Run(string name, string target)
    {
        string game = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"), "Game Folder");
        string tool = Path.Combine(game, "GamepadMods", "FotG_Gamepad_Wheel", target);
        Directory.CreateDirectory(Path.GetDirectoryName(tool));
        File.WriteAllText(tool, "#!/bin/sh\necho \"$@\" > \"" + game + "/started.txt\"\n");
        Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
        File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(game, name));
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(game, name) + "\"") { UseShellExecute = false });
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        string started = Path.Combine(game, "started.txt");
        for (int i = 0; i < 100 && !File.Exists(started); i++) System.Threading.Thread.Sleep(100);
        return File.ReadAllText(started).Trim();
    }

    [Fact]
    public void VrLauncherStartsTheBridgeForItsGameFolder()
    {
        string args = Run("Play with Gamepad Wheel VR.exe", "WheelBridge.exe");
        Assert.Matches("^--game /.*/Game Folder --vr$", args);
    }

    [Fact]
    public void ConfigureLauncherStartsControllerSetup()
    {
        Assert.Equal("", Run("Configure Gamepad Wheel.exe", Path.Combine("ControllerSetup", "ControllerSetup.exe")));
    }

    [Fact]
    public void MissingTargetShowsTheErrorDialog()
    {
        // In this process the Launcher sits beside the test host, where no bridge is installed.
        string caption = null;
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault();
            if (dialog == null) return;
            caption = dialog.Text;
            dialog.Close();
        };
        timer.Start();
        var main = typeof(Launcher).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        Assert.Equal(1, main.Invoke(null, null));
        timer.Stop();
        Assert.Equal("Flight Control", caption);
    }
}
