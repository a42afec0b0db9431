/*
 * Gives the controller setup form a HOTAS schematic built from two synthetic devices, and a set of
 * command-line entry points that run the form off-screen. HotasDemo fills hotasProfile with
 * devices and bindings and routes every input read through demoValues, keyed by device position,
 * kind and index, then hands over to UseHotasSession. Each CLI method finds its flag with
 * Array.IndexOf and returns 1 when too few arguments follow it. It then writes a text report or a
 * PNG to the path named after the flag. HotasUiTest and HotasFlowTest call the same form methods a
 * user's actions reach, in a fixed order, and check the profile and the files on disk after each
 * step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using static FlightDevices;

internal partial class ControllerSetup : Form {
    // Schematic only: HOTAS work needs nothing installed, so a prepared game is not required.
    internal void HotasDemo(bool keepPrefs = false) {
        // HotasUiTest checks at its end that the HOTAS tab is only available with Advanced
        // checked, so the schematic switches Advanced on first.
        advancedMode.Checked = true;
        // Inputs are added as all axes, then all buttons, each kind numbered from 0. Index counts
        // within its kind, not across the list. For example, make(..., 4, 10) gives Axis0–Axis3
        // followed by Button0–Button9: 14 inputs, where Button0 is the fifth entry.
        Func<string, string, int, int, HardwareDevice> make = delegate (string name, string guid, int axes, int buttons) {
            var d = new HardwareDevice { Name = name, Guid = guid, Inputs = new List<HardwareInput>() };
            for (int i = 0; i < axes; i++) d.Inputs.Add(new HardwareInput { Kind = "Axis", Index = i });
            for (int i = 0; i < buttons; i++) d.Inputs.Add(new HardwareInput { Kind = "Button", Index = i });
            return d;
        };
        // GUIDs made of one repeated letter are easy to spot in output files; HotasFlowTest looks
        // for "AAAA" in the Joystick entry to recognise this device.
        HardwareDevice stick = make("Logitech Freedom 2.4", new string('A', 32), 4, 10);
        // The hat is appended after make, so the stick ends with 15 inputs and a single hat at
        // index 0.
        stick.Inputs.Add(new HardwareInput { Kind = "Hat", Index = 0 });
        HardwareDevice pedals = make("PXN Pedals", new string('B', 32), 3, 1);
        // The key prefix is the device's position: 0 is the stick and 1 is the pedals, matching
        // the order of the session list and of profile.Devices below. Axis1 is the stick axis
        // bound to Pitch.
        demoValues["0:Axis0"] = 12000; demoValues["0:Axis1"] = -24000; demoValues["0:Axis3"] = 7232;
        // Hat value 1 and Button0 match the Afterburner (hat direction 1) and Fire primary (button
        // 0) bindings, so those two bindings appear active on the schematic.
        demoValues["0:Hat0"] = 1;
        demoValues["0:Button0"] = 1; demoValues["0:Button5"] = 1;
        demoValues["1:Axis0"] = -9000; demoValues["1:Axis1"] = 30000;
        // Each Source closure fixes its device number, so a read on the pedals goes to the "1:"
        // keys. Reordering this list without reordering Devices would mismatch them.
        hotasSession = new HardwareSession(new List<HardwareSession.Device> {
            new HotasDemoDevice {
            Inventory = stick, Source = delegate (HardwareInput i) { return DemoValue(0, i); } },
            new HotasDemoDevice {
            Inventory = pedals, Source = delegate (HardwareInput i) { return DemoValue(1, i); } } });
        // Several rows are left unbound on purpose, and HotasUiTest assigns them: Cycle primary
        // weapon, Relative throttle, Cycle primary backward and Left trigger. Fire secondary sits
        // on button 1 so the test can move it onto Fire primary's button 0 and provoke a conflict.
        hotasProfile = new HardwareProfile {
            SchemaVersion = HardwareInspector.CurrentSchema, Backend = "SDL3", Devices = new List<HardwareDevice> { stick, pedals },
            FlightAxes = new Dictionary<string, FlightAxisBinding> { { "Pitch", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 1, Invert = true } }, { "Roll", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0 } }, { "Yaw", new FlightAxisBinding { DeviceIndex = 1, InputIndex = 0 } }, { "Absolute throttle", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 3 } } },
            FlightButtons = new Dictionary<string, FlightAxisBinding> { { "Fire primary", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Button" } }, { "Fire secondary", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 1, Kind = "Button" } }, { "Target next ship", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 2, Kind = "Button" } }, { "Afterburner", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Hat", Direction = 1 } } },
            Virtual = new Dictionary<string, FlightAxisBinding> { { "A", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 4, Kind = "Button" } }, { "Dpad right", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Hat", Direction = 2 } }, { "Right trigger", new FlightAxisBinding { DeviceIndex = 1, InputIndex = 1, Kind = "Axis" } }, { "Wheel select", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 6, Kind = "Button" } }, { "Wheel cancel", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 7, Kind = "Button" } }, { "Wheel step clockwise", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 8, Kind = "Button" } }, { "Wheel step counter-clockwise", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 9, Kind = "Button" } } } };
        // HotasFlowTest passes true because it has already loaded a pilot whose prefs the apply
        // steps need.
        if (!keepPrefs) prefs = null;
        // Loading and notice state are cleared before UseHotasSession builds the page from the new
        // session and profile.
        hotasLoading = false; hotasNotice = null;
        UseHotasSession();
    }

    // --hotas-scan <source> <output file>: writes the devices found and their inputs.
    private static int HotasScanCli(string[] args) {
        // Needs two values after the flag: the source handed to HardwareSession and the output
        // file.
        int at = Array.IndexOf(args, "--hotas-scan");
        if (at < 0 || at + 2 >= args.Length) return 1;
        var results = new System.Text.StringBuilder();
        try {
            // The session is polled once before Devices is read, and the using block disposes it
            // before the report is written.
            using (var session = new HardwareSession(args[at + 1])) {
                session.Poll();
                results.AppendLine("Devices: " + session.Devices.Count);
                foreach (var device in session.Devices) {
                    var d = device.Inventory;
                    // A null Serial prints as "-". Inputs are counted per Kind, so a device with 4
                    // axes, 10 buttons and 1 hat reports "axes 4 buttons 10 hats 1".
                    results.AppendLine(d.Name + " | guid " + d.Guid + " | serial " + (d.Serial ?? "-")
                        + " | axes " + d.Inputs.Count(x => x.Kind == "Axis")
                        + " buttons " + d.Inputs.Count(x => x.Kind == "Button")
                        + " hats " + d.Inputs.Count(x => x.Kind == "Hat"));
                }
            }
        } catch (Exception ex) { results.AppendLine("ERROR: " + ex.Message); }
        // The file is written even after an exception, with an ERROR line, and the exit code is
        // still 0. Only missing arguments return 1.
        File.WriteAllText(args[at + 2], results.ToString());
        return 0;
    }

    // --hotas-uitest <out> drives the widgets from a real window with the hardware
    // replaced by demoValues, so the behaviour that cannot be screenshotted is exercised.
    private static int HotasUiTestCli(string[] args) {
        int at = Array.IndexOf(args, "--hotas-uitest");
        if (at < 0 || at + 1 >= args.Length) return 1;
        string report;
        // An exception becomes a FAIL report, so the output file is always written and the exit
        // code is 2.
        try { report = HotasUiTest(); } catch (Exception ex) { report = "FAIL: exception " + ex; }
        File.WriteAllText(args[at + 1], report);
        return report.StartsWith("PASS") ? 0 : 2;
    }

    private static string HotasUiTest() {
        // The form is shown so its controls and handles exist, but it is placed at -2000,-2000 and
        // kept out of the taskbar so nothing appears on screen.
        using (var form = new ControllerSetup()) {
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-2000, -2000);
            form.ShowInTaskbar = false; form.Show();
            form.HotasDemo();
            form.ShowPage(false, false, false, true);
            // With the timer stopped, the state only moves when the test calls HotasTick.
            // settle(n) therefore runs exactly n ticks, which keeps each step repeatable.
            form.hotasTimer.Stop();
            // select marks the list item whose HotasRow is named name. A false result becomes a
            // "row missing" failure.
            Func<string, bool> select = delegate (string name) {
                foreach (ListViewItem i in form.hotasList.Items) {
                    var r = i.Tag as HotasRow;
                    if (r != null && r.Name == name) { i.Selected = true; return true; }
                }
                return false;
            };
            Action<int> settle = delegate (int n) {
                for (int i = 0; i < n; i++) form.HotasTick();
            };
            // This is the same object the form edits, so each check reads the bindings the
            // preceding clicks produced.
            var profile = form.hotasProfile;

            // Button assignment.
            if (!select("Cycle primary weapon")) return "FAIL: row missing";
            // Twelve idle ticks first, then button 7 is held for fourteen ticks. Passing requires
            // listening to have ended and device 0, input 7, kind Button to be recorded.
            form.ToggleListening(); settle(12);
            form.demoValues["0:Button7"] = 1; settle(14);
            FlightAxisBinding buttonBinding;
            if (form.hotasListening != null
                || !profile.FlightButtons.TryGetValue("Cycle primary weapon", out buttonBinding)
                || buttonBinding.DeviceIndex != 0 || buttonBinding.InputIndex != 7 || buttonBinding.Kind != "Button")
                return "FAIL: button not assigned (" + form.hotasGuide.Text + ")";
            // Each input is released after its step, so the next listen starts from rest.
            form.demoValues["0:Button7"] = 0;

            // Axis assignment: hold, return to centre, then move.
            if (!select("Relative throttle")) return "FAIL: axis row missing";
            form.ToggleListening(); settle(12);
            // The pedals' axis 2 is unbound in the schematic. It is pushed to 26000 and held for
            // 30 ticks, longer than the button step, before the binding is checked.
            form.demoValues["1:Axis2"] = 26000; settle(30);
            FlightAxisBinding axisBinding;
            if (!profile.FlightAxes.TryGetValue("Relative throttle", out axisBinding) || axisBinding.DeviceIndex != 1 || axisBinding.InputIndex != 2)
                return "FAIL: axis not assigned (" + form.hotasGuide.Text + ")";
            form.demoValues["1:Axis2"] = 0;

            // Hat neutral is 0; a diagonal is refused with its number, then an arrow is taken.
            if (!select("Cycle primary backward")) return "FAIL: hat row missing";
            // The hat is set to neutral 0 before listening starts. Value 3 must then leave the row
            // unbound, keep listening active and put "first hat" in the guide text.
            form.demoValues["0:Hat0"] = 0; form.ToggleListening(); settle(12);
            form.demoValues["0:Hat0"] = 3; settle(14);
            if (profile.FlightButtons.ContainsKey("Cycle primary backward") || form.hotasListening == null || !form.hotasGuide.Text.Contains("first hat"))
                return "FAIL: diagonal hat not refused (" + form.hotasGuide.Text + ")";
            // Going back to neutral for twelve ticks comes before offering 4, which must be stored
            // as Kind Hat with Direction 4.
            form.demoValues["0:Hat0"] = 0; settle(12);
            form.demoValues["0:Hat0"] = 4; settle(14);
            FlightAxisBinding hatBinding;
            if (!profile.FlightButtons.TryGetValue("Cycle primary backward", out hatBinding) || hatBinding.Kind != "Hat" || hatBinding.Direction != 4)
                return "FAIL: hat not assigned (" + form.hotasGuide.Text + ")";
            form.demoValues["0:Hat0"] = 0;

            // The virtual control is a slot too.
            if (!select("Left trigger")) return "FAIL: virtual row missing";
            // Virtual rows take assignments the same way as flight rows. Here button 8 must land
            // in profile.Virtual.
            form.ToggleListening(); settle(12);
            form.demoValues["0:Button8"] = 1; settle(14);
            FlightAxisBinding virtualBinding;
            if (!profile.Virtual.TryGetValue("Left trigger", out virtualBinding) || virtualBinding.Kind != "Button" || virtualBinding.InputIndex != 8)
                return "FAIL: virtual not assigned (" + form.hotasGuide.Text + ")";
            form.demoValues["0:Button8"] = 0;

            // Conflict is reported and named, and clearing removes the binding.
            if (!select("Fire secondary")) return "FAIL: fire secondary row missing";
            // With Fire secondary selected, clicking device 0's button 0 on the canvas gives it
            // the input Fire primary already holds. Conflicts must then return at least one entry
            // and hotasIssues must name it.
            form.HotasCanvasClicked("Button", 0, 0);       // device 0 button 0 = Fire primary
            if (HotasModel.Conflicts(profile).Count < 1 || !form.hotasIssues.Text.Contains("Conflict"))
                return "FAIL: conflict not reported (" + form.hotasIssues.Text + ")";
            // Fire secondary is selected again so ClearSelected acts on that row.
            if (!select("Fire secondary")) return "FAIL: row missing again";
            form.ClearSelected();
            if (profile.FlightButtons.ContainsKey("Fire secondary")) return "FAIL: clear did nothing";

            // Its return value is not used, so it can only fail the test by throwing.
            // HotasUiTestCli turns that into a FAIL report.
            HardwareInspector.Validate(profile);

            // Reset clears the SAVED arrangement, not just what is on screen.
            var userLayout = form.hotasCanvas.Arrangement;
            // userLayout is taken before the reset. An empty Widgets afterwards shows that the
            // stored arrangement object itself was emptied.
            form.hotasCanvas.ResetLayout();
            if (userLayout.Widgets.Count != 0) return "FAIL: reset left saved positions";
            // One tick runs after the reset, with no check on its result.
            form.HotasTick();

            // A different device in a slot that names a physical one stays marked missing.
            // Same shape as theirs, so only the physical record keeps them apart.
            var live = form.hotasSession.Devices[1];
            // The stranger copies the live pedals' kinds and indices but has its own name and a
            // 'C' GUID. Only the identity fields differ.
            var stranger = new HardwareDevice {
                Name = "Someone else's pedals", Guid = new string('C', 32), Inputs = new List<HardwareInput>() };
            foreach (var input in live.Inventory.Inputs) stranger.Inputs.Add(
                new HardwareInput { Kind = input.Kind, Index = input.Index });
            // Slot 1 now names a device that is not connected.
            profile.Devices[1] = stranger;
            form.UseHotasSession();
            // Three devices are expected: the unmatched connected pedals are listed as an extra
            // entry, while slot 1 stays without a match.
            if (profile.Devices.Count != 3 || form.hotasMatches[1] != null)
                return "FAIL: the unfamiliar device was not treated as missing";

            // Remapping hands the connected device to that slot and carries
            // its axis and virtual bindings across.
            int before = profile.FlightAxes.Count(x => x.Value.DeviceIndex == 1)
                + profile.Virtual.Count(x => x.Value.DeviceIndex == 1);
            // Before remapping, Yaw, Relative throttle (assigned above) and the Right trigger
            // virtual all sit on device 1, so before is 3. after must also be 3, and requiring
            // before to be non-zero keeps the comparison from passing on nothing.
            form.RemapHotasDevice(1, live);
            // After remapping, the extra entry is gone, slot 1 has a match, and its GUID is the
            // live pedals' GUID.
            if (profile.Devices.Count != 2 || form.hotasMatches[1] == null
                || profile.Devices[1].Guid != live.Inventory.Guid)
                return "FAIL: remapping did not take over the connected pedals";
            int after = profile.FlightAxes.Count(x => x.Value.DeviceIndex == 1)
                + profile.Virtual.Count(x => x.Value.DeviceIndex == 1);
            if (before == 0 || before != after) return "FAIL: remapping disturbed the bindings";
            HardwareInspector.Validate(profile);

            // SelfCheck returns null when it passes, or a failure text that becomes the report.
            string axisFailure = AxisDialog.SelfCheck(form);
            if (axisFailure != null) return axisFailure;
            // Simple puts the HOTAS tab away entirely; Advanced brings it back.
            form.modeSimple.PerformClick();
            // Simple must disable the tab, hide the page and uncheck Advanced. Advanced must then
            // re-enable the tab.
            if (form.hotasTab.Enabled || form.hotasPage.Visible || form.advancedMode.Checked)
                return "FAIL: the HOTAS tab should be unavailable in Simple";
            form.modeAdvanced.PerformClick();
            if (!form.hotasTab.Enabled || !form.advancedMode.Checked)
                return "FAIL: the HOTAS tab should come back with Advanced";
            form.Close();
        }
        return "PASS";
    }

    // --render-hotas <out.png> [live <probe.hardware.json>] [listen] [select:<text>]
    private static int RenderHotasCli(string[] args) {
        // An exception is written next to the image path with ".err" added, and the exit code is
        // 2.
        int at = Array.IndexOf(args, "--render-hotas");
        if (at < 0 || at + 1 >= args.Length) return 1;
        try { return RenderHotas(args, at); }
        catch (Exception ex) { File.WriteAllText(args[at + 1] + ".err", ex.ToString()); return 2; }
    }

    private static int RenderHotas(string[] args, int at) {
        using (var form = new ControllerSetup()) {
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-2000, -2000);
            form.ShowInTaskbar = false; form.Show();
            // rest holds every argument after the output path, which is read as a list of steps.
            var rest = new List<string>(args).GetRange(at + 2, args.Length - at - 2);
            // "live" only counts when a probe path follows it. Otherwise the schematic is used.
            bool live = rest.Count > 1 && rest[0] == "live";
            if (live) {
                // A real probe file goes in with no pilot behind it.
                form.root.Text = rest[1];
                form.prefs = null; rest.RemoveRange(0, 2);
            } else form.HotasDemo();
            form.ShowPage(false, false, false, true);
            form.hotasShowSetup = false;
            form.ShowHotasSetup();
            Func<string, bool> select = delegate (string name) {
                foreach (ListViewItem i in form.hotasList.Items) {
                    var r = i.Tag as HotasRow;
                    if (r != null && r.Name == name) { i.Selected = true; i.EnsureVisible(); return true; }
                }
                return false;
            };
            // Five rounds of message pumping with 60 ms pauses let layout and painting finish
            // before the steps run.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(60); }
            foreach (string step in rest) {
                // "listen" only acts when a Pitch row exists, and then starts listening on that
                // row.
                if (step == "listen" && select("Pitch"))
                    form.StartListening((HotasRow)form.hotasList.SelectedItems[0].Tag);
                else if (step.StartsWith("select:")) {
                    // Seven is the length of "select:". The chosen row is also scrolled to the top
                    // of the list.
                    if (select(step.Substring(7)))
                        form.hotasList.TopItem = form.hotasList.SelectedItems[0];
                } else if (step.StartsWith("device:")) {
                    // A non-numeric "device:" value makes int.Parse throw, which ends in an .err
                    // file and exit code 2.
                    form.hotasView = int.Parse(step.Substring(7));
                    form.BuildHotasDeviceBar();
                    form.ShowHotasDevice();
                } else if (step == "simple") {
                    form.advancedMode.Checked = false;
                } else if (step == "arrange") {
                    form.hotasCanvas.Arrange = true;
                    form.hotasArrange.Text = "Done arranging";
                    form.TabLook(form.hotasArrange, true);
                }
            }
            // Pumping again lets the effects of the steps paint before capture.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(60); }
            // Only the client area is captured: the form draws with its frame, which is cut off.
            using (var whole = new Bitmap(form.Width, form.Height))
            using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                // whole includes the window frame. client is the screen position of the client
                // area's top-left corner. Drawing whole at (Left - client.X, Top - client.Y)
                // shifts it up and left by the frame size. For example, with Left = -2000 and
                // client.X = -1992, the offset is -8, so the 8-pixel border falls outside bmp.
                form.DrawToBitmap(whole, new Rectangle(0, 0, whole.Width, whole.Height));
                Point client = form.PointToScreen(Point.Empty);
                using (Graphics g = Graphics.FromImage(bmp)) g.DrawImageUnscaled(whole, form.Left - client.X, form.Top - client.Y);
                bmp.Save(args[at + 1], System.Drawing.Imaging.ImageFormat.Png);
            }
            form.Close();
        }
        return 0;
    }

    // --render-axes <out.png> [game|lever]: the axis hold window with a curve in it.
    private static int RenderAxesCli(string[] args) {
        // The flag needs an output path. An optional third argument of "game" or "lever" picks the
        // axis mode or the axis shown.
        int at = Array.IndexOf(args, "--render-axes");
        if (at < 0 || at + 1 >= args.Length) return 1;
        using (var form = new ControllerSetup()) {
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-2000, -2000);
            form.ShowInTaskbar = false; form.Show();
            form.HotasDemo();
            form.hotasTimer.Stop();
            // With neither word given, the Pitch axis is shown in Precision mode.
            bool game = args.Length > at + 2 && args[at + 2] == "game";
            bool lever = args.Length > at + 2 && args[at + 2] == "lever";
            form.hotasProfile.AxisMode = game ? "Game" : "Precision";
            // Deflect pitch and give it a worked curve and a bit of noise, so the trace,
            // the curve and the resting blips all show (they would be invisible otherwise).
            form.hotasProfile.FlightAxes["Pitch"].Shape = new HotasAxisSettings {
                Deadzone = 0.12, Saturation = 0.9, Curve = 0.3, CalMin = -30000, CalCenter = 500, CalMax = 31000, Noise = 420 };
            form.hotasProfile.FlightAxes["Pitch"].Invert = true;
            // The throttle gets a calibration of its own.
            form.hotasProfile.FlightAxes["Absolute throttle"].Shape = new HotasAxisSettings {
                Deadzone = 0.02, Curve = 0, CalMin = -30000, CalCenter = 0, CalMax = 29000 };
            // Pitch is inverted, and its raw value of -14000 sits away from centre so the trace
            // has somewhere to be.
            form.demoValues["0:Axis1"] = -14000;
            form.demoValues["0:Axis3"] = -9000;
            using (var dlg = new AxisDialog(form)) {
                dlg.StartPosition = FormStartPosition.Manual; dlg.Location = new Point(-2000, -2000);
                dlg.Show();
                // The combo holds axis names, so selecting by string picks the throttle or Pitch.
                dlg.axes.SelectedItem = lever ? "Absolute throttle" : "Pitch";
                // Six dialog ticks with short pauses let the trace build up before the capture.
                for (int i = 0; i < 6; i++) { dlg.Tick(); Application.DoEvents(); System.Threading.Thread.Sleep(30); }
                using (var bmp = new Bitmap(dlg.ClientSize.Width, dlg.ClientSize.Height))
                { dlg.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(args[at + 1], System.Drawing.Imaging.ImageFormat.Png); }
                dlg.Close();
            }
            form.Close();
        }
        return 0;
    }

    internal void ShowAxisSettings() {
        // Refuses when there is no profile or no flight axis bound, because the dialog has nothing
        // to show.
        if (hotasProfile == null || hotasProfile.FlightAxes == null || hotasProfile.FlightAxes.Count == 0)
            throw new InvalidOperationException("Assign at least one flight axis (Pitch, Yaw, Roll or a throttle) first.");
        // The dialog is modal, owned by this form, and disposed when it closes.
        using (var dlg = new AxisDialog(this)) dlg.ShowDialog(this);
    }

    // --hotas-flowtest <real-game-root> <out>. Everything the HOTAS path would do to a
    // prepared game, against a scratch copy seeded from the real install: the pilot must
    // switch to the default preset, the joysticks must follow the HOTAS devices, and
    // switching back must return the files byte for byte.
    private static int HotasFlowTestCli(string[] args) {
        int at = Array.IndexOf(args, "--hotas-flowtest");
        if (at < 0 || at + 2 >= args.Length) return 1;
        string report;
        // A unique temp folder per run keeps separate runs from sharing files.
        string scratch = Path.Combine(Path.GetTempPath(), "FotGHotasFlow-" + Guid.NewGuid().ToString("N"));
        try { report = HotasFlowTest(args[at + 1], scratch); }
        catch (Exception ex) { report = "FAIL: exception " + ex; }
        finally {
            // AutoConfirm is reset and the scratch folder deleted whatever the outcome. A failed
            // delete is ignored so it cannot replace the report.
            AutoConfirm = null;
            try { Directory.Delete(scratch, true); } catch (Exception) {}
        }
        // The report is written after the cleanup. Exit code 0 means PASS and 2 means any failure.
        File.WriteAllText(args[at + 2], report);
        return report.StartsWith("PASS") ? 0 : 2;
    }

    private static string HotasFlowTest(string realGame, string temp) {
        // A known-good table so the splice can be proven identical afterwards.
        string gameFile = ControlTablePath(GameInstall.MyModCore(realGame));
        string original = RemoveHotasBlock(File.ReadAllText(gameFile));
        // If the gamepad preset is missing, a minimal override section is appended and the lookup
        // is checked again. If it still fails, the test stops.
        if (PresetSection(original, "FotG Classic Native") == null) {
            original = original.TrimEnd() + "\r\n\r\n#ControlConfigOverride\r\n$Name: FotG Classic Native\r\n#End\r\n";
            if (PresetSection(original, "FotG Classic Native") == null) return "FAIL: could not set up the gamepad preset for the test";
        }

        // The scratch folder gets the same layout as an install: the control table under the mod
        // core, a portable data folder with players and the ini.
        string fresh = GameInstall.MyModCore(temp);
        string table = ControlTablePath(fresh);
        string portable = Path.Combine(temp, "kn_portable", "HardLightProductions", "FreeSpaceOpen");
        string players = Path.Combine(portable, "data", "players");
        string ini = Path.Combine(portable, "data", "FotG_2_settings.ini");
        string pilotPath = Path.Combine(players, "Tester.json");
        Directory.CreateDirectory(Path.GetDirectoryName(table)); Directory.CreateDirectory(players);
        // mod.json is written one folder above the mod core.
        File.WriteAllText(Path.Combine(fresh, "..", "mod.json"), "{}");
        File.WriteAllText(table, original);

        // A pedals entry, so restoring can be told apart from "unset".
        const string pedals = "{\"guid\":\"0300FA67EF170000EB61000000017801\",\"id\":0}";
        // Joystick is set and Joystick1 is absent, so a restore can be checked against both a real
        // value and "unset".
        File.WriteAllText(ini, "[Input]\r\nJoystick=" + pedals + "\r\nJoystickSensitivity=5\r\n[FlightControl]\r\nXInputSlot=0\r\n");

        var serializer = new JavaScriptSerializer();
        // A real pilot file supplies a realistic structure. Only its controls preset is changed
        // before it is saved as the test pilot.
        string sample = Path.Combine(realGame, "kn_portable", "HardLightProductions", "FreeSpaceOpen", "data", "players", "Wingman.json");
        var profile = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(sample));
        ((Dictionary<string, object>)((Dictionary<string, object>)profile["sections"])["controls"])["preset"] = "FotG Classic Native";
        File.WriteAllText(pilotPath, serializer.Serialize(profile));
        // controls reads the preset back from disk each time, so checks see what was written, not
        // form state.
        Func<string> controls = delegate {
            var p = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(pilotPath));
            return Convert.ToString(((Dictionary<string, object>)((Dictionary<string, object>)p["sections"])["controls"])["preset"]);
        };

        // AutoConfirm stays true for the whole run and is reset in HotasFlowTestCli's finally
        // block.
        AutoConfirm = true;
        using (var form = new ControllerSetup()) {
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-2000, -2000);
            form.ShowInTaskbar = false; form.Show();
            form.root.Text = temp;
            form.LoadPilots();
            // LoadPilots must find Tester.json and fill prefs before the schematic is loaded with
            // keepPrefs set.
            if (form.pilots.SelectedItem == null || form.prefs == null) return "FAIL: the test pilot was not found";
            form.HotasDemo(true);
            // These are the two schematic devices' GUIDs, stick first, in slot order.
            string[] guids = new string[] { new string('A', 32), new string('B', 32) };
            string map = Path.Combine(players, HotasMapFile.FileName);
            string state = form.HotasStatePath();
            Func<string, string> joystick = delegate (string key) {
                return GetIni(File.ReadAllText(ini), "Input", key);
            };

            // 1. Apply.
            form.ApplyHotas(form.hotasProfile, guids);
            // An apply must leave three things: the HOTAS block in the table, the map file and the
            // state file.
            if (!File.ReadAllText(table).Contains(HotasStart) || !File.Exists(map) || !File.Exists(state))
                return "FAIL: apply did not write the table, map and state";
            // Applying switches the pilot to "default", points Joystick at the stick and fills
            // Joystick1 for the pedals.
            if (controls() != "default" || joystick("Joystick") == null
                || !joystick("Joystick").Contains("AAAA") || joystick("Joystick1") == null)
                return "FAIL: apply left the pilot or joysticks wrong";
            // The state must record the gamepad setup as it was before applying, including
            // Joystick1 as null, and two applied slots.
            var started = form.LoadHotasState();
            if (started == null || started.PreviousPreset != "FotG Classic Native" || started.PreviousJoystick["Joystick"] != pedals
                || started.PreviousJoystick["Joystick1"] != null || started.AppliedSlots.Count != 2)
                return "FAIL: the previous gamepad setup was not recorded";
            // A null note means the ini still matches the applied slots.
            if (form.HotasSlotNote() != null) return "FAIL: a fresh apply was reported as out of sync";

            // Re-applying must not capture the HOTAS setup as the gamepad to go back to.
            form.ApplyHotas(form.hotasProfile, guids);
            // After a second apply, the recorded previous preset and joystick must still be the
            // gamepad ones, not the HOTAS values.
            started = form.LoadHotasState();
            if (started.PreviousPreset != "FotG Classic Native" || started.PreviousJoystick["Joystick"] != pedals)
                return "FAIL: re-applying overwrote the recorded gamepad setup";

            // 2. A changed slot is noticed, and applying again re-syncs.
            File.WriteAllText(ini, SetIni(File.ReadAllText(ini), "Input", "Joystick", pedals));
            // Editing the ini behind the form's back must produce a note, and re-applying must
            // clear it.
            if (form.HotasSlotNote() == null) return "FAIL: a changed joystick slot was not noticed";
            form.ApplyHotas(form.hotasProfile, guids);
            if (form.HotasSlotNote() != null) return "FAIL: re-applying did not re-sync the slots";

            // 3. Switching back returns the exact original table and the pilot.
            form.ReturnToGamepad();
            // Compared as whole text, so any leftover of the HOTAS block fails the step.
            if (File.ReadAllText(table) != original) return "FAIL: the table is not back to the gamepad version";
            if (controls() != "FotG Classic Native" || joystick("Joystick") != pedals || joystick("Joystick1") != null)
                return "FAIL: the pilot or joystick selection was not restored";
            // The map and state files must be removed, but the profile in memory is kept for a
            // later apply.
            if (File.Exists(map) || File.Exists(state)) return "FAIL: the map or state file was left behind";
            if (form.hotasProfile.FlightButtons.Count == 0) return "FAIL: the HOTAS profile was lost";

            // It is re-appliable: the profile stays in memory, so HOTAS can be turned
            // straight back on once the controller is sorted out.
            bool refused = false;
            // With nothing applied, a second switch back must throw InvalidOperationException.
            try { form.ReturnToGamepad(); } catch (InvalidOperationException) { refused = true; }
            if (!refused) return "FAIL: switching back twice should be refused";
            // After re-applying, the state must again record the gamepad preset, showing the
            // earlier restore left no HOTAS values behind.
            form.ApplyHotas(form.hotasProfile, guids);
            if (!File.ReadAllText(table).Contains(HotasStart) || form.LoadHotasState().PreviousPreset != "FotG Classic Native")
                return "FAIL: HOTAS did not come back cleanly";
            form.ReturnToGamepad();

            // An actions-only profile writes the map but must not touch the pilot or joystick.
            var actionsOnly = new HardwareProfile {
                SchemaVersion = HardwareInspector.CurrentSchema, Backend = "SDL3", Devices = form.hotasProfile.Devices,
                Virtual = new Dictionary<string, FlightAxisBinding> {
                    { "A", new FlightAxisBinding { DeviceIndex = 0, InputIndex = 4, Kind = "Button" } } } };
            // A profile with only a virtual binding still writes the map, but the preset and
            // joystick must stay as they were.
            form.ApplyHotas(actionsOnly, guids);
            if (controls() != "FotG Classic Native" || joystick("Joystick") != pedals)
                return "FAIL: Flight Control actions changed the gamepad setup";
            if (!File.Exists(map)) return "FAIL: the Flight Control map was not written";

            // Restore puts the last apply back.
            form.ReturnToGamepad();
            // RestoreHotas must leave the same end state as switching back: the original table and
            // preset, and no map or state file.
            form.ApplyHotas(form.hotasProfile, guids);
            form.RestoreHotas();
            if (File.ReadAllText(table) != original || controls() != "FotG Classic Native" || File.Exists(map) || File.Exists(state))
                return "FAIL: restore did not undo the last apply";

            // Precision/Game: Precision clears the game's own axis bindings so HOTAS is the
            // only thing driving them; Game restores them. It is only an export difference.
            form.hotasProfile.AxisMode = "Precision";
            // The mode is read from the profile at apply time, so changing AxisMode needs a new
            // apply.
            form.ApplyHotas(form.hotasProfile, guids);
            // Returns the text from the start marker up to, but not including, the end marker, or
            // "" when either marker is missing or out of order.
            Func<string> blockAxisBinds = delegate {
                string t = File.ReadAllText(table);
                int s = t.IndexOf(HotasStart), e = t.IndexOf(HotasEnd);
                return (s >= 0 && e >= s) ? t.Substring(s, e - s) : "";
            };
            string block = blockAxisBinds();
            // The game's own pitch axis must be CLEARED, not left pointing at the joystick.
            if (!Regex.IsMatch(block, "\\$Bind: JOY_PITCH_AXIS\\s+\\$Primary:\\s+\\$Controller: CID_NONE"))
                return "FAIL: precision did not clear the game's pitch axis";
            // The native axis' PROPERTIES must go too, or the game still treats the (now
            // empty) slot as an axis.
            if (Regex.IsMatch(block, "^\\s*\\$Flags: AXIS\\s*(,|$)", RegexOptions.Multiline))
                return "FAIL: precision left a native axis binding";
            // Precision routes the flight axes through the map.
            var mapped = serializer.Deserialize<HotasMapFile>(File.ReadAllText(map));
            // In Precision, the map must carry Pitch and Roll under Flight and pass
            // HotasMapFile.Check.
            if (mapped.Flight == null || !mapped.Flight.ContainsKey("Pitch") || !mapped.Flight.ContainsKey("Roll") || !HotasMapFile.Check(mapped))
                return "FAIL: the map lacks the flight axes";
            if (controls() != "default") return "FAIL: precision needs the default preset";
            // In Game mode, the map must have no Flight section, and the block must bring back the
            // relative axis flags.
            form.hotasProfile.AxisMode = "Game";
            form.ApplyHotas(form.hotasProfile, guids);
            var gameMap = serializer.Deserialize<HotasMapFile>(File.ReadAllText(map));
            if (gameMap.Flight != null) return "FAIL: Game mode still sends flight axes";
            block = blockAxisBinds();
            if (!block.Contains("$Flags: AXIS, RELATIVE")) return "FAIL: Game mode did not restore the native axes";
            form.ReturnToGamepad();
            // Switching back after the mode changes must still give the original table and remove
            // the map.
            if (File.ReadAllText(table) != original || File.Exists(map)) return "FAIL: switching back after precision left something behind";

            form.Close();
        }
        // Reached only when every check above has passed.
        return "PASS";
    }
}
