using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using static FlightDevices;

internal partial class ControllerSetup : Form
{
    // Test hook: --hotas-sharetest
    // Writes a player's HOTAS profile out as a shared file, reads it back on a second
    // profile, and proves everything that should survive a trip through the post made
    // it, and that nothing about the sharing player - serials, picture paths - came along.
    private static int HotasShareTestCli(string[] args)
    {
        int i = Array.IndexOf(args, "--hotas-sharetest");
        if (i < 0 || i + 1 >= args.Length) { return 1; }
        // A GUID in "N" format gives a new folder each run, so earlier leftovers can't interfere.
        string temp = Path.Combine(Path.GetTempPath(), "FotGHotasShare-" + Guid.NewGuid().ToString("N"));
        string result;
        try { result = HotasShareTest(temp); }
        catch (Exception e) { result = "FAIL: exception " + e; }
        finally
        {
            // Reset in finally so a failed or throwing run never leaves later prompts answered
            // automatically.
            AutoConfirm = null;
            try { Directory.Delete(temp, true); } catch (Exception) { }
        }
        File.WriteAllText(args[i + 1], result);
        // Exit codes: 1 for a missing output path, 0 for PASS, 2 for any failure, including an
        // exception caught above.
        return result.StartsWith("PASS") ? 0 : 2;
    }
    // A second, silent copy of the setup screen over its own profile folder, with the demo
    // controllers standing in for real ones.
    private static ControllerSetup HotasShareForm(string prefsFolder)
    {
        Directory.CreateDirectory(Path.Combine(prefsFolder, "data", "players"));
        var f = new ControllerSetup();
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new Point(-2000, -2000);   // never seen; never taskbar-visible
        f.ShowInTaskbar = false;
        f.Show();
        f.prefs = prefsFolder;
        f.HotasDemo(true);
        f.hotasTimer.Stop();
        return f;
    }
    private static string HotasShareTest(string temp)
    {
        var json = new JavaScriptSerializer();
        string shareDir = Path.Combine(temp, "shared");
        string shared = Path.Combine(shareDir, "my-hotas.json");
        Directory.CreateDirectory(shareDir);
        AutoConfirm = true;
        using (var a = HotasShareForm(Path.Combine(temp, "playerA")))
        {
            // Write the real thing to disk first.
            HardwareProfile mine = a.hotasProfile;
            mine.Devices[0].Serial = "SN-A-0042";
            mine.Layouts = new List<DeviceLayout>
                { new DeviceLayout { DeviceIndex = 0, BackgroundImage = @"C:\Users\someone\Pictures\my-stick.png",
                      Widgets = new List<LayoutWidget> { new LayoutWidget { Kind = "Button", Index = 0, X = 0.2, Y = 0.3, Width = 0.1, Height = 0.1 } } } };
            a.WriteHotasProfile(shared);
            string raw = File.ReadAllText(shared);

            // The lists of things that must NOT be there.
            if (raw.Contains("SN-A-0042"))
                return "FAIL: the shared file carries personal details";
            // "C:\\\\" in C# is the text C:\\, which is how JSON writes a drive path's backslash,
            // so this looks for an escaped drive letter.
            if (raw.Contains("someone") || raw.Contains("Pictures") || raw.Contains("C:\\\\"))
                return "FAIL: the shared file carries personal details";
            // The things that MUST be there.
            if (!raw.Contains("Fire primary") || !raw.Contains("Logitech Freedom 2.4") || !raw.Contains("\"SchemaVersion\":2"))
                return "FAIL: the shared file is missing the setup itself";
            if (!raw.Contains("\"Format\":\"FlightControlHotas\""))
                return "FAIL: the shared file carries no format marker";
            // A ceiling of 20000 characters for a one-profile share.
            if (raw.Length > 20000)
                return "FAIL: the shared file is unexpectedly large (" + raw.Length + ")";
            // And what we wrote the shared file from is still, and in memory, in full.
            if (mine.Devices[0].Serial != "SN-A-0042" || mine.Layouts[0].BackgroundImage == null)
                return "FAIL: saving changed the player's own profile";
            a.Close();
        }

        // --- player B takes it ---
        string bdir = Path.Combine(temp, "playerB");
        using (var b = HotasShareForm(bdir))
        {
            // B has a completely different pair of controllers plugged in.
            foreach (HardwareSession.Device d in b.hotasSession.Devices)
                d.Inventory.Serial = "SN-B-" + d.Inventory.Name.Length;
            // Dropping one binding makes B's own profile tell-apart from A's, and the backup check
            // below relies on that.
            b.hotasProfile.FlightButtons.Remove("Fire secondary");   // B has a different setup before taking it
            b.SaveHotasWorkingProfile();
            string ownBefore = File.ReadAllText(b.HotasProfilePath());
            // Everything that must NOT get through: a refused file changes nothing at all.
            var ownProfile = b.hotasProfile;
            string refusedWhy = null;
            Func<string, string, bool> refuses = delegate(string name, string content)
            {
                string f = Path.Combine(temp, "shared", name);
                File.WriteAllText(f, content);
                try { b.LoadSharedHotasProfile(f); }
                catch (Exception) { return ReferenceEquals(b.hotasProfile, ownProfile) && File.ReadAllText(b.HotasProfilePath()) == ownBefore; }
                refusedWhy = name;   // accepted => the wrong way round; name the culprit
                return false;
            };
            string valid = File.ReadAllText(shared);
            var badFiles = new Dictionary<string, string>
            {
                { "not-json.json", "this is not json {{{" },
                { "other-format.json", valid.Replace("\"FlightControlHotas\"", "\"SomethingElse\"") },
                { "wrong-backend.json", valid.Replace("\"SDL3\"", "\"DirectInput\"") },
                { "bad-action.json", valid.Replace("\"Fire primary\"", "\"Format C:\"") },
                { "bad-index.json", valid.Replace("\"InputIndex\":0", "\"InputIndex\":99") },
                { "control-char.json", valid.Replace("Logitech Freedom 2.4", "Evil\\u0007Name") },
                { "no-devices.json", "{\"SchemaVersion\":2,\"Backend\":\"SDL3\",\"Devices\":[]}" },
                { "too-many.json", json.Serialize(new HardwareProfile { SchemaVersion = 2, Backend = "SDL3",
                        Devices = Enumerable.Range(0, 20).Select(i => new HardwareDevice { Name = "D" + i, Guid = new string('A', 32), Inputs = new List<HardwareInput>() }).ToList() }) }
            };
            foreach (var kv in badFiles)
                if (!refuses(kv.Key, kv.Value))
                    return "FAIL: a bad profile was accepted or changed things (" + kv.Key + ")";
            // - too large
            string huge = Path.Combine(temp, "shared", "huge.json");
            // 3 * 1024 * 1024 = 3,145,728 ASCII spaces, so the file is exactly that many bytes.
            File.WriteAllText(huge, new string(' ', 3 * 1024 * 1024));
            bool refuse = false;
            // Only InvalidDataException counts as a refusal; any other exception reaches the outer
            // catch and fails the run.
            try { b.LoadSharedHotasProfile(huge); } catch (InvalidDataException) { refuse = true; }
            if (!refuse || !ReferenceEquals(b.hotasProfile, ownProfile)) return "FAIL: an oversized file was not refused";
            // - dangerous: a hand-edited picture path
            string withPath = valid.Replace("\"Layouts\":[{\"DeviceIndex\":0,\"BackgroundImage\":null",
                                            "\"Layouts\":[{\"DeviceIndex\":0,\"BackgroundImage\":\"\\\\\\\\evil\\\\share\\\\a.png\"");
            // If the Replace found nothing, the check below would pass without testing anything.
            // The planted JSON value decodes to the UNC path \\evil\share\a.png.
            if (withPath == valid || !withPath.Contains("evil")) return "FAIL: test setup could not plant a picture path";
            File.WriteAllText(Path.Combine(temp, "shared", "path.json"), withPath);
            // This reads without adopting, so it shows that reading alone clears picture paths.
            var stripped = b.ReadHotasProfile(Path.Combine(temp, "shared", "path.json"));
            if (stripped.Layouts != null) foreach (DeviceLayout l in stripped.Layouts) if (l.BackgroundImage != null) return "FAIL: a picture path survived loading";
            // - the good one does take
            b.LoadSharedHotasProfile(shared);
            var sharedProfile = b.hotasProfile;
            if (ReferenceEquals(sharedProfile, ownProfile)) return "FAIL: the shared profile was not loaded";
            if (!sharedProfile.FlightButtons.ContainsKey("Fire secondary") || !sharedProfile.FlightAxes.ContainsKey("Pitch") || !sharedProfile.Virtual.ContainsKey("Right trigger"))
                return "FAIL: bindings did not arrive";
            // The serials differ from A's, so both devices must have matched by model alone.
            if (b.hotasMatches.Count != 2 || b.hotasMatches.Any(m => m == null))
                return "FAIL: the loaded profile did not match B's controllers by model";
            // No serial of A's or B's came along.
            if (sharedProfile.Devices.Any(d => d.Serial != null)) return "FAIL: a serial came along";
            // B's own setup is kept as a backup.
            string bProfileDir = Path.GetDirectoryName(b.HotasProfilePath());
            if (Directory.GetFiles(bProfileDir, "fotg-hotas-profile.hotas.bak-*").Length < 1) return "FAIL: B's own profile was not kept as a backup";
            // The temp folder is fresh, so the first backup found is B's.
            var restored = json.Deserialize<HardwareProfile>(File.ReadAllText(Directory.GetFiles(bProfileDir, "fotg-hotas-profile.hotas.bak-*")[0]));
            if (restored.FlightButtons.ContainsKey("Fire secondary")) return "FAIL: the backup is not B's own profile";
            HardwareInspector.Validate(sharedProfile);
            b.Close();
        }
        // The loaded profile is B's working profile now, and a new form over B's folder
        // finds it there.
        using (var c = HotasShareForm(bdir))
        {
            // Clearing the in-memory profile forces the load to come from disk.
            c.hotasProfile = null;   // fall through to the load below
            c.LoadHotasWorkingProfile();
            var loaded = c.hotasProfile;
            if (loaded == null || !loaded.FlightButtons.ContainsKey("Fire secondary")) return "FAIL: the loaded profile did not survive a restart";
            c.Close();
        }
        return "PASS";
    }
    // Test hook: --hotas-stresstest
    // Runs the stress test and writes its report to the given file.
    private static int HotasStressTestCli(string[] args)
    {
        int i = Array.IndexOf(args, "--hotas-stresstest");
        if (i < 0 || i + 1 >= args.Length) { return 1; }
        var sb = new StringBuilder();
        // The report path also serves as StressShots.
        StressShots = args[i + 1];
        try { HotasStressTest(sb); }
        catch (Exception e) { sb.AppendLine("EXCEPTION: " + e); }
        File.WriteAllText(args[i + 1], sb.ToString());
        // Always 0; the outcome is in the report, not the exit code.
        return 0;
    }
    // The fixture's idea of 'the inventory' for a stress controller: every axis, button
    // and hat the controller claims to have, and a deterministic key per unit.
    private static HardwareDevice StressInventory(StressDevice d, int index)
    {
        // X2 gives at least two hex digits, so PadLeft never adds anything. Index 5 becomes "05"
        // followed by 30 'A's, the same on every run.
        var inv = new HardwareDevice { Name = d.Name, Guid = index.ToString("X2").PadLeft(2, '0').PadRight(32, 'A'),
                                       Inputs = new List<HardwareInput>() };
        // Inputs go in axes, buttons, hats order, each numbered from 0.
        for (int a = 0; a < d.Axes; a++) inv.Inputs.Add(new HardwareInput { Kind = "Axis", Index = a });
        for (int b = 0; b < d.Buttons; b++) inv.Inputs.Add(new HardwareInput { Kind = "Button", Index = b });
        for (int h = 0; h < d.Hats; h++) inv.Inputs.Add(new HardwareInput { Kind = "Hat", Index = h });
        return inv;
    }
}
