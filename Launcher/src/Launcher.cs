/*
 * Picks one of two executables in a fixed subfolder beside this program and starts it without
 * waiting. The choice depends on whether this program's own file name starts with "Configure".
 * Only the non-Configure target gets the game folder and an optional VR flag as arguments. Any
 * failure, including a missing target, is shown in an error box and returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

// launcher: starts the bridge or its config tool from the game folder
static class Launcher {
    [STAThread]
    static int Main() {
        try {
            string game = Path.GetDirectoryName(Application.ExecutablePath);
            string dir = Path.Combine(game, @"GamepadMods\FotG_Gamepad_Wheel");
            // Both flags come only from this executable's file name. For example, "Configure
            // Flight Control VR" sets both, but the VR flag is then ignored because arguments are
            // built only when config is false.
            bool config = Path.GetFileNameWithoutExtension(Application.ExecutablePath).StartsWith("Configure", StringComparison.OrdinalIgnoreCase);
            bool vr = Path.GetFileNameWithoutExtension(Application.ExecutablePath).EndsWith(" VR", StringComparison.OrdinalIgnoreCase);
            string target = config ? Path.Combine(dir, @"ControllerSetup\ControllerSetup.exe") : Path.Combine(dir, "WheelBridge.exe");
            if (!File.Exists(target)) throw new FileNotFoundException("Gamepad Wheel is missing. Run Setup.exe to install or repair it.");
            ProcessStartInfo info = new ProcessStartInfo(target);
            info.WorkingDirectory = game;
            info.UseShellExecute = false;
            // TrimEnd drops a trailing backslash, as in a root path like "C:\". Left in place, it
            // would escape the closing quote under standard Windows argument parsing.
            if (!config) info.Arguments = "--game \"" + game.TrimEnd('\\') + "\"" + (vr ? " --vr" : "");
            Process.Start(info);
            return 0;
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Flight Control", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
