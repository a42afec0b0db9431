/*
 * Runs a capability test and lays out the cockpit view to fit its width. HotasCapTest reads JSON
 * capability profiles and builds devices from their input counts. It then drives a hidden
 * ControllerSetup form through profile creation, a standard set of assignments, a save and reload
 * through a temporary file, an optional apply, and one screenshot per device view, writing each
 * result to the report. FitCockpit chooses a column layout from the viewport width and the display
 * scale, then calls the Reflow helpers and sizes the scrolling shell. The helpers rebuild a
 * TableLayoutPanel only when its mode changes, and they use fields to remember the current mode.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Media;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static FlightDevices;

partial class ControllerSetup : Form
    {
        /// <summary>
        /// Each file adds a heading and its results to the report, and pictures are saved next to
        /// reportPath as reportPath.N.png. The picture counter is shared across all files, so a
        /// second file continues the numbering from the first.
        /// </summary>
        static void HotasCapTest(string reportPath, string[] files, StringBuilder report)
         {
             var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
             int picture = 0;
             foreach (var file in files)
             {
                 report.AppendLine("##### " + Path.GetFileName(file));
                 var root = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                 // A file whose kind differs is noted and skipped. A root with no kind key throws
                 // KeyNotFoundException instead.
                 if (Convert.ToString(root["kind"]) != "hotas_hardware_capability_profile") { report.AppendLine("not a capability profile"); continue; }
                 var devices = new List<HardwareDevice>();
                 // Every element of devices must deserialize as a dictionary with the axes,
                 // buttons, hats, product_name, usb_vid and usb_pid keys, or the cast or the key
                 // lookup throws.
                 foreach (Dictionary<string, object> capDevice in (System.Collections.IEnumerable)root["devices"])
                 {
                     int axes = CapCount(capDevice["axes"]);
                     int buttonCount = CapCount(capDevice["buttons"]);
                     int hats = CapCount(capDevice["hats"]);
                     string name = Convert.ToString(capDevice["product_name"]);
                     var device = new HardwareDevice { Name = name, Guid = CapGuid(Convert.ToString(capDevice["usb_vid"]), Convert.ToString(capDevice["usb_pid"])), Inputs = new List<HardwareInput>() };
                     // Inputs are laid out as all axes, then all buttons, then all hats, and each
                     // kind is numbered from 0. The binding indices assigned later count within
                     // one kind.
                     for (int i = 0; i < axes; i++) device.Inputs.Add(new HardwareInput { Kind = "Axis", Index = i });
                     for (int i = 0; i < buttonCount; i++) device.Inputs.Add(new HardwareInput { Kind = "Button", Index = i });
                     for (int i = 0; i < hats; i++) device.Inputs.Add(new HardwareInput { Kind = "Hat", Index = i });
                     devices.Add(device);
                     report.AppendLine("device: " + name + " [" + capDevice["usb_vid"] + ":" + capDevice["usb_pid"] + "] guid " + device.Guid + ": " + axes + " axes, " + buttonCount + " buttons, " + hats + " hat(s)");
                 }
                 // Names are grouped without regard to case, and any name seen more than once is
                 // reported. This list also decides whether the apply step below runs.
                 var sameIdentity = devices.GroupBy(d => d.Name.ToLowerInvariant()).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                 if (sameIdentity.Count > 0) report.AppendLine("identical devices without serials: " + string.Join(", ", sameIdentity));
                 using (var setup = new ControllerSetup())
                 {
                     setup.StartPosition = FormStartPosition.Manual;
                     // The window sits far off screen and is left out of the taskbar. Show still
                     // creates its controls, which DrawToBitmap later needs.
                     setup.Location = new Point(-2000, -2000);
                     setup.ShowInTaskbar = false;
                     setup.Show();
                     setup.hotasTimer.Stop();
                    // Each parsed device goes through CreateCopiedDemoDevice before the session is
                    // built, and the previous profile is cleared so that UseHotasSession starts
                    // from no saved profile.
                    setup.hotasSession = new HardwareSession(devices.Select(CreateCopiedDemoDevice).ToList());
                    setup.prefs = null;
                     var watch = System.Diagnostics.Stopwatch.StartNew();
                     setup.hotasProfile = null;
                     setup.UseHotasSession();
                     report.AppendLine("first scan: " + setup.hotasProfile.Devices.Count + " device(s) in the profile, " + setup.hotasMatches.Count(m => m != null) + " matched, " + watch.ElapsedMilliseconds + " ms");
                     HardwareInspector.Validate(setup.hotasProfile);
                     var matched = new HashSet<object>(setup.hotasMatches.Cast<object>());
                     // A problem is reported when fewer entries are non-null than there are
                     // devices. It is also reported when the set of distinct matches has a
                     // different size, for example when two devices resolve to the same connected
                     // device.
                     if (setup.hotasMatches.Count(m => m != null) != devices.Count || matched.Count != devices.Count) report.AppendLine("PROBLEM: not every device was matched to its own connected device");
                     // A standard flight assignment on the first device.
                     var profile = setup.hotasProfile;
                     profile.FlightAxes = new Dictionary<string, FlightAxisBinding>();
                     profile.FlightButtons = new Dictionary<string, FlightAxisBinding>();
                     profile.Virtual = new Dictionary<string, FlightAxisBinding>();
                     var device0 = profile.Devices[0];
                     int axisCount = device0.Inputs.Count(i => i.Kind == "Axis");
                     string[] roles = { "Roll", "Pitch", "Yaw", "Absolute throttle" };
                     // Roles go to the first axes in order, up to the number of axes. With 3 axes,
                     // Roll, Pitch and Yaw are bound to axes 0 to 2 and Absolute throttle is left
                     // out.
                     for (int i = 0; i < Math.Min(roles.Length, axisCount); i++) profile.FlightAxes[roles[i]] = new FlightAxisBinding { DeviceIndex = 0, InputIndex = i };
                     string[] actions = { "Fire primary", "Fire secondary", "Target next ship", "Target closest hostile", "Afterburner", "Launch countermeasure", "Match target speed", "Cycle primary weapon" };
                     int buttonOnFirst = device0.Inputs.Count(i => i.Kind == "Button");
                     for (int i = 0; i < actions.Length && i < buttonOnFirst; i++) profile.FlightButtons[actions[i]] = new FlightAxisBinding { DeviceIndex = 0, InputIndex = i, Kind = "Button" };
                     string[] wheel = { "Wheel select", "Wheel cancel", "Wheel step clockwise", "Wheel step counter-clockwise" };
                     // Wheel actions go on the second device when there is one, and otherwise on
                     // the first.
                     int vdev = profile.Devices.Count > 1 ? 1 : 0;
                     int vbuttons = profile.Devices[vdev].Inputs.Count(i => i.Kind == "Button");
                     // Buttons from index 10 are used where they exist, and otherwise the low
                     // index. With 12 buttons, i=0 maps to 10 and i=1 to 11, while i=2 (12 is not
                     // below 12) maps to 2 and i=3 to 3.
                     for (int i = 0; i < wheel.Length && i < vbuttons; i++) profile.Virtual[wheel[i]] = new FlightAxisBinding { DeviceIndex = vdev, InputIndex = (10 + i) < vbuttons ? 10 + i : i, Kind = "Button" };
                     // All four Dpad directions bind to hat 0 of the first device and differ only
                     // in Direction.
                     if (device0.Inputs.Any(i => i.Kind == "Hat"))
                     {
                         profile.Virtual["Dpad up"] = new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Hat", Direction = HotasModel.HatUp };
                         profile.Virtual["Dpad down"] = new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Hat", Direction = HotasModel.HatDown };
                         profile.Virtual["Dpad left"] = new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Hat", Direction = HotasModel.HatLeft };
                         profile.Virtual["Dpad right"] = new FlightAxisBinding { DeviceIndex = 0, InputIndex = 0, Kind = "Hat", Direction = HotasModel.HatRight };
                     }
                     HardwareInspector.Validate(profile);
                     report.AppendLine("assigned " + (profile.FlightAxes.Count + profile.FlightButtons.Count + profile.Virtual.Count) + " actions; conflicts=" + HotasModel.Conflicts(profile).Count + " overlaps=" + HotasModel.Overlaps(profile).Count);
                     // Write the profile for these devices and read it back.
                     setup.UseHotasSession();
                     // A unique name keeps separate runs from sharing a file. The finally block
                     // removes the file even if writing or reading fails, and it ignores errors
                     // from the delete.
                     string shared = Path.Combine(Path.GetTempPath(), "captest-" + Guid.NewGuid().ToString("N") + ".fchotas");
                     try
                     {
                         setup.WriteHotasProfile(shared);
                         var reloaded = setup.ReadHotasProfile(shared);
                         report.AppendLine("shared file: " + (new FileInfo(shared).Length / 1024.0).ToString("F1") + " KB, reloads with " + reloaded.Devices.Count + " device(s) and " + (reloaded.FlightAxes.Count + reloaded.FlightButtons.Count + reloaded.Virtual.Count) + " assignments");
                     }
                     finally { try { File.Delete(shared); } catch { } }
                     // An exception message becomes the outcome, so outcome is never null when it
                     // is reported. Line breaks are replaced so the message stays on one report
                     // line.
                     if (sameIdentity.Count > 0) // applying with real bindings: only against identical devices
                     {
                         string outcome = null;
                         try { setup.ApplyHotasProfile(); outcome = "accepted"; }
                         catch (Exception ex) { outcome = ex.Message; }
                         report.AppendLine("apply with game bindings on identical devices: " + outcome.Replace("\r\n", " "));
                     }
                     // Page through every view, as the user does, and keep a picture of it.
                     for (int view = 0; view < profile.Devices.Count; view++)
                     {
                         // Each device index is selected in turn, and the device bar, device page
                         // and setup panel are rebuilt just as a user click would rebuild them.
                         setup.hotasView = view;
                         setup.BuildHotasDeviceBar();
                         setup.ShowHotasDevice();
                         setup.ShowPage(false, false, false, true);
                         setup.hotasShowSetup = false;
                         setup.ShowHotasSetup();
                         // Four rounds of DoEvents with a 40 ms sleep (about 160 ms) let queued
                         // layout and paint messages run before the capture.
                         for (int spin = 0; spin < 4; spin++) { Application.DoEvents(); System.Threading.Thread.Sleep(40); }
                         using (var shot = new Bitmap(setup.ClientSize.Width, setup.ClientSize.Height))
                         {
                             // The capture covers only the client area at its current size.
                             setup.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                             string path = reportPath + "." + (++picture) + ".png";
                             shot.Save(path, ImageFormat.Png);
                             report.AppendLine("picture: " + Path.GetFileName(path) + " (" + profile.Devices[view].Name + ")");
                         }
                     }
                     setup.Close();
                 }
             }
         }
        void FitCockpit()
        {
            // The flag stops a call that arrives while a fit is in progress from running. The
            // finally block clears it even if a reflow throws.
            if (cockpitViewport == null || cockpitShell == null || fittingCockpit) return;
            fittingCockpit = true;
            try
            {
                float scale = DeviceScale();
                // Outside embedded mode the shell is at least 1020 wide, so only the embedded case
                // can switch to one column. The 1000 limit is compared with unscaled width, but
                // the macro limit is scaled. At scale 1.25 and an embedded width of 950, the
                // result is one column and one macro column, since 950 < 1125.
                int requiredWidth = embeddedCockpit ? cockpitViewport.ClientSize.Width : Math.Max(cockpitViewport.ClientSize.Width, 1020);
                bool singleColumn = embeddedCockpit && requiredWidth < 1000;
                int macroColumns = requiredWidth < (int)(900 * scale) ? 1 : 2;
                ReflowFlightBody(singleColumn);
                ReflowMacroCards(macroColumns);
                ReflowMacroSettings(singleColumn, scale);
                ReflowMacroFooter(singleColumn, scale);
                ReflowNativeFooter(singleColumn, scale);
                if (macroHeading != null) macroHeading.Text = singleColumn ? "04 / COMMAND WHEEL  ·  MACROS + MISSION" : "04 / COMMAND WHEEL  ·  MACROS ON CARDINALS / MISSION ON DIAGONALS";
                // Heights are logical units before scaling. In one column with the macro page
                // visible they are 1780 for one macro column or 1420 for two. The two-column
                // layout uses 1080 with macros visible and 860 without. A visible HOTAS page
                // replaces the value with its own heights, which depend on hotasShowSetup.
                int logicalHeight = singleColumn ? (macroPage != null && macroPage.Visible ? (macroColumns == 1 ? 1780 : 1420) : 1420) : macroPage != null && macroPage.Visible ? 1080 : 860;
                if (hotasPage != null && hotasPage.Visible) logicalHeight = singleColumn ? (hotasShowSetup ? 1250 : 1080) : (hotasShowSetup ? 900 : 700);
                // The shell never gets shorter than the viewport. Otherwise the scaled height is
                // rounded up, so 860 at scale 1.5 gives 1290.
                cockpitShell.Size = new Size(requiredWidth, Math.Max(cockpitViewport.ClientSize.Height, (int)Math.Ceiling(logicalHeight * scale)));
                cockpitViewport.AutoScrollMinSize = new Size(0, cockpitShell.Height);
                cockpitViewport.PerformLayout();
            }
            finally { fittingCockpit = false; }
        }
        void ReflowFlightBody(bool stack)
        {
            // Nothing is rebuilt when the requested mode matches stackedFlight, so repeated fits
            // do no layout work.
            if (flightBody == null || stackedFlight == stack) return;
            stackedFlight = stack;
            flightBody.SuspendLayout();
            flightBody.Controls.Remove(flightVisual);
            flightBody.Controls.Remove(flightTune);
            flightBody.ColumnStyles.Clear();
            flightBody.RowStyles.Clear();
            flightBody.ColumnCount = stack ? 1 : 2;
            flightBody.RowCount = stack ? 2 : 1;
            // Stacked mode places the visual above the tuning panel in rows of 55% and 45%.
            // Side-by-side mode places them in columns of 62% and 38%, and the gap margin moves
            // from bottom to right to match.
            if (stack)
            {
                flightBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                flightBody.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                flightBody.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                flightVisual.Margin = new Padding(0, 0, 0, 12);
                flightTune.Margin = Padding.Empty;
                flightBody.Controls.Add(flightVisual, 0, 0);
                flightBody.Controls.Add(flightTune, 0, 1);
            }
            else
            {
                flightBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
                flightBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
                flightVisual.Margin = new Padding(0, 0, 14, 0);
                flightTune.Margin = Padding.Empty;
                flightBody.Controls.Add(flightVisual, 0, 0);
                flightBody.Controls.Add(flightTune, 1, 0);
            }
            flightBody.ResumeLayout(true);
        }
        void ReflowMacroCards(int columns)
        {
            // The panel's own ColumnCount records the current mode. FitCockpit only passes 1 or 2,
            // which keeps 4 / columns whole.
            if (macroCards == null || macroCards.ColumnCount == columns) return;
            macroCards.SuspendLayout();
            macroCards.Controls.Clear();
            macroCards.ColumnStyles.Clear();
            macroCards.RowStyles.Clear();
            macroCards.ColumnCount = columns;
            macroCards.RowCount = 4 / columns;
            for (int i = 0; i < macroCards.ColumnCount; i++) macroCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / macroCards.ColumnCount));
            for (int i = 0; i < macroCards.RowCount; i++) macroCards.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / macroCards.RowCount));
            // Cards fill rows left to right. With 2 columns, cards 0 and 1 go in row 0 and cards 2
            // and 3 in row 1. With 1 column, each card gets its own row. macroCardControls must
            // hold at least four controls.
            for (int i = 0; i < 4; i++) macroCards.Controls.Add(macroCardControls[i], i % columns, i / columns);
            macroCards.ResumeLayout(true);
        }
        void ReflowNativeFooter(bool compact, float scale)
        {
            if (nativeFooter == null || compactNativeFooter == compact) return;
            compactNativeFooter = compact;
            nativeFooter.SuspendLayout();
            nativeFooter.Controls.Clear();
            nativeFooter.ColumnStyles.Clear();
            nativeFooter.RowStyles.Clear();
            nativeFooter.ColumnCount = compact ? 2 : 3;
            nativeFooter.RowCount = compact ? 2 : 1;
            // Compact mode puts the label across the top row, over two columns, with the two
            // buttons below it. Wide mode keeps everything on one row, with the label taking the
            // leftover width and each button getting a fixed 200 px column.
            if (compact)
            {
                nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                nativeFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
                nativeFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
                nativeFooter.Controls.Add(nativeFooterLabel, 0, 0);
                nativeFooter.SetColumnSpan(nativeFooterLabel, 2);
                nativeFooter.Controls.Add(nativeRestore, 0, 1);
                nativeFooter.Controls.Add(nativeApply, 1, 1);
            }
            else
            {
                nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
                nativeFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
                nativeFooter.Controls.Add(nativeFooterLabel, 0, 0);
                // The span must be reset to 1 because a label coming from compact mode still spans
                // two columns.
                nativeFooter.SetColumnSpan(nativeFooterLabel, 1);
                nativeFooter.Controls.Add(nativeRestore, 1, 0);
                nativeFooter.Controls.Add(nativeApply, 2, 0);
            }
            // Row 4 of the shell holds this footer, and its height is set at 124 or 72 logical
            // units times scale, rounded up. This runs only when the mode changes, so a scale
            // change alone does not resize the row.
            cockpitShell.RowStyles[4] = new RowStyle(SizeType.Absolute, (float)Math.Ceiling((compact ? 124 : 72) * scale));
            nativeFooter.ResumeLayout(true);
        }
    }
