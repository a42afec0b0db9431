using System;
using System.IO;

/// <summary>
/// Resolves console support files next to the executable, in the built rig's Flight Control Console/
/// folder, or in the repo ControllerSetup/ layout, so previews run from a checkout without a copy step.
/// </summary>
internal static class ConsoleAsset
{
    public static string File(string name)
    {
        // BaseDirectory is the executable's folder, independent of the current working directory.
        string direct = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        if (System.IO.File.Exists(direct))
        {
            return direct;
        }
        string nested = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Flight Control Console", name);
        if (System.IO.File.Exists(nested))
        {
            return nested;
        }
        // The last candidate is returned without an existence check, so callers can receive a path
        // that does not exist.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GamepadMods", "FotG_Gamepad_Wheel", "ControllerSetup", name);
    }
}
