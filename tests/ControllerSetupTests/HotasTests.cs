/*
 * Tests the HOTAS page on a game copy whose pilot starts on the native gamepad preset, with a
 * stick and a throttle described by a device file that Joys rewrites before each read. Page opens
 * the window in advanced mode on the HOTAS page and stops its timer, so tests advance capture by
 * calling HotasTick a set number of times. Bindings are made by capture (Listen, then a moved
 * control) or directly through HotasCanvasClicked, and the results are read from the hardware
 * profile and the files written to the game. The last theory runs the built program under mono in
 * each command-line mode and checks its report or picture.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Ui;

// The HOTAS page and its command-line modes on a fresh copy of the stand-in FotG 2 game, with
// the stand-in stick and throttle of the device file (see the README's test command).
public class HotasTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own folder and device file.
    /// </summary>
    readonly string temp = Temp();

    public HotasTests()
    {
        Environment.SetEnvironmentVariable("STUB_DEVICES", Path.Combine(temp, "devices.txt"));
        Joys();
        // Set for each test and reset to null in Dispose, so other test classes see the default.
        ControllerSetup.AutoConfirm = true;
    }
    public void Dispose() { ControllerSetup.AutoConfirm = null; }

    // The stand-in stick (4 axes, 12 buttons, a hat) and throttle, as the next poll reads them.
    static void Joys(string stickAxes = "0,0,0,0", int button = -1, int hat = 0)
    {
        // Twelve comma-separated flags with only the given index set: button 7 makes the eighth
        // flag "1", and -1 leaves all at "0".
        string buttons = string.Join(",", Enumerable.Range(0, 12).Select(i => i == button ? "1" : "0"));
        // The stick comes first and the throttle second, so the stick is device 0 and the throttle
        // device 1.
        File.WriteAllText(Environment.GetEnvironmentVariable("STUB_DEVICES"),
            "joy guid=03000000a30600000b07000000000000 serial=STK0042 player=-1 axes=" + stickAxes + " buttons=" + buttons + " hats=" + hat + " name=Stand-in Flight Stick\n" +
            "joy guid=03000000a30600000c07000000000000 serial=THR0017 player=-1 axes=-32768,0,0 buttons=0,0,0,0,0,0,0,0 hats=0 name=Stand-in Throttle\n");
    }
    string Game()
    {
        string game = Ui.Game("FotG2");
        // The pilot flies the gamepad preset, as Setup leaves it.
        string pilot = Path.Combine(Players(game), "Wingman.json");
        // Apply is expected to switch this preset to "default" and the undo paths to bring it
        // back.
        File.WriteAllText(pilot, File.ReadAllText(pilot).Replace("\"preset\": \"default\"", "\"preset\": \"FotG Classic Native\""));
        return game;
    }
    static string Table(string game) { return Path.Combine(game, "kn_portable", "Library", "FotG_2", "MyMod-1.0.0", "core", "data", "tables", "Controlconfigdefaults.tbl"); }

    // The window on the game, advanced mode, HOTAS page: entering it scans the controllers.
    static ControllerSetup Page(string game)
    {
        var form = Open(game);
        Click(form, "ADVANCED"); Click(form, "HOTAS");
        // With the timer stopped, only explicit HotasTick calls advance a capture, so tick counts
        // decide the outcome.
        F<Timer>(form, "hotasTimer").Stop();
        return form;
    }
    /// <summary>
    /// Each call is one poll of the device file as it is at that moment.
    /// </summary>
    static void Tick(ControllerSetup form, int n) { for (int i = 0; i < n; i++) Call(form, "HotasTick"); }
    static HardwareProfile Profile(ControllerSetup form) { return F<HardwareProfile>(form, "hotasProfile"); }
    static void Select(ControllerSetup form, string row) { F<ListView>(form, "hotasList").Items.Cast<ListViewItem>().First(i => i.Text == row).Selected = true; }
    // Assign on a row, with the controls at rest until the capture has settled.
    static void Listen(ControllerSetup form, string row) { Select(form, row); Click(form, "Assign: press a control"); Joys(); Tick(form, 12); }

    [Fact]
    public void PageScansAndListsBothJoysticksAndTheirControls()
    {
        using (var form = Page(Game()))
        {
            // Scanning reads both devices in file order.
            Assert.Equal(new[] { "Stand-in Flight Stick", "Stand-in Throttle" }, Profile(form).Devices.Select(d => d.Name));
            var chips = F<FlowLayoutPanel>(form, "hotasDeviceBar").Controls.Cast<Button>().ToList();
            Assert.All(chips, chip => Assert.StartsWith("● Stand-in", chip.Text));
            Assert.StartsWith("2 controllers found.", F<Label>(form, "hotasGuide").Text);
            // The stick shows 4 axes + 12 buttons + 1 hat = 17 inputs; the throttle chip switches
            // to 3 + 8 + 1 = 12.
            Assert.Equal(17, F<HotasCanvas>(form, "hotasCanvas").Device.Inputs.Count);
            chips[1].PerformClick();
            Assert.Equal(12, F<HotasCanvas>(form, "hotasCanvas").Device.Inputs.Count);
            var rows = F<ListView>(form, "hotasList").Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
            Assert.Contains("Pitch", rows); Assert.Contains("Fire primary", rows); Assert.Contains("Wheel: select", rows); Assert.Contains("Right trigger (primary fire)", rows);
        }
    }

    [Fact]
    public void AssignBindsAPressedButtonAMovedAxisAndAHatDirection()
    {
        using (var form = Page(Game()))
        {
            // A button or hat settles in 14 ticks; the axis move gets 30.
            Listen(form, "Cycle primary weapon"); Joys(button: 7); Tick(form, 14);
            Listen(form, "Pitch"); Joys(stickAxes: "0,26000,0,0"); Tick(form, 30);
            Listen(form, "Wheel: D-pad up"); Joys(hat: 1); Tick(form, 14);
            var p = Profile(form);
            // Device 0 is the stick, so button 7 on it is bound with input index 7.
            Assert.Equal(new object[] { 0, 7, "Button" }, new object[] { p.FlightButtons["Cycle primary weapon"].DeviceIndex, p.FlightButtons["Cycle primary weapon"].InputIndex, p.FlightButtons["Cycle primary weapon"].Kind });
            Assert.Equal(new object[] { 0, 1 }, new object[] { p.FlightAxes["Pitch"].DeviceIndex, p.FlightAxes["Pitch"].InputIndex });
            // The "Wheel: D-pad up" row is stored under Virtual as "Dpad up", with the hat's
            // direction 1.
            Assert.Equal(new object[] { "Hat", 1 }, new object[] { p.Virtual["Dpad up"].Kind, p.Virtual["Dpad up"].Direction });
            // The device name is shortened with "…" in the guide text.
            Assert.Equal("Assigned Wheel: D-pad up to Stand-in Flig… / Hat 1 up.", F<Label>(form, "hotasGuide").Text);
        }
    }

    [Fact]
    public void ClearAndInvertChangeTheSavedProfile()
    {
        string game = Game();
        using (var form = Page(game))
        {
            // Binds Pitch to the stick's axis index 1 without a capture.
            Select(form, "Pitch"); Call(form, "HotasCanvasClicked", "Axis", 1, 0);
            F<CheckBox>(form, "hotasInvert").Checked = true;
            // The profile is written to this file after each change, so the invert shows in it at
            // once.
            string saved = Path.Combine(Players(game), "fotg-hotas-profile.hotas");
            Assert.True(Profile(form).FlightAxes["Pitch"].Invert);
            Assert.Contains("\"Pitch\":{\"DeviceIndex\":0,\"InputIndex\":1,\"Kind\":null,\"Direction\":0,\"Invert\":true", File.ReadAllText(saved));
            // Clear acts on the selected row, Pitch, and removes it from both the profile and the
            // saved file.
            Click(form, "Clear");
            Assert.Empty(Profile(form).FlightAxes);
            Assert.DoesNotContain("Pitch", File.ReadAllText(saved));
        }
    }

    [Fact]
    public void AxesDialogSetsTheModeShapesAndCalibratesFromTheStick()
    {
        using (var form = Page(Game()))
        {
            Select(form, "Pitch"); Call(form, "HotasCanvasClicked", "Axis", 1, 0);
            Select(form, "Roll"); Call(form, "HotasCanvasClicked", "Axis", 0, 0);
            // Skip(1) leaves out the first captured dialog; nothing else may be captured.
            Assert.Empty(Dialogs(() => Click(form, "Axes…"), dialog =>
            {
                Click(dialog, "Precision (experimental)");
                F<TrackBar>(dialog, "deadzone").Value = 20; F<TrackBar>(dialog, "curve").Value = 40;
                Click(dialog, "Calibrate…");
                // At rest with a small wobble, then swept end to end.
                for (int i = 0; i < 210; i++) { Joys(stickAxes: "0," + (i < 60 ? 140 + (i % 5 - 2) * 30 : (int)(Math.Sin(i / 12.0) * 30000)) + ",0,0"); Call(dialog, "Tick"); }
                Assert.StartsWith("Calibrated. Recommended dead zone:", F<Label>(dialog, "calNote").Text);
                // Another axis takes neither a running calibration nor the last recommendation.
                Click(dialog, "Calibrate…"); Call(dialog, "Tick");
                F<ListBox>(dialog, "axes").SelectedItem = "Roll";
                for (int i = 0; i < 210; i++) { string v = "" + (int)(Math.Sin(i / 12.0) * 30000); Joys(stickAxes: v + "," + v + ",0,0"); Call(dialog, "Tick"); }
                // The button produces one box and leaves Roll without a shape, as checked after
                // the dialog closes.
                Assert.Single(Dialogs(() => Click(dialog, "Use recommended dead zone")));
                dialog.Close();
            }).Skip(1));
            Assert.Null(Profile(form).FlightAxes["Roll"].Shape);
            var pitch = Profile(form).FlightAxes["Pitch"];
            Assert.Equal("Precision", Profile(form).AxisMode);
            // Trackbar values 20 and 40 become 0.2 and 0.4.
            Assert.Equal(new[] { 0.2, 0.4 }, new[] { pitch.Shape.Deadzone, pitch.Shape.Curve });
            // The sweep sets the ends beyond ±29000, the rest samples put the centre within 100 of
            // 140, and the wobble gives noise above zero.
            Assert.True(pitch.Shape.CalMin < -29000 && pitch.Shape.CalMax > 29000 && Math.Abs(pitch.Shape.CalCenter - 140) < 100 && pitch.Shape.Noise > 0);
        }
    }

    [Fact]
    public void ArrangeBackgroundImageAndResetLayout()
    {
        using (var form = Page(Game()))
        {
            var canvas = F<HotasCanvas>(form, "hotasCanvas");
            Click(form, "Arrange preview");
            // Drag the first button 40 pixels right.
            var first = F<System.Collections.IList>(canvas, "widgets").Cast<HotasCanvas.Widget>().First(w => w.Kind == "Button");
            float x = first.Rect.X;
            // Widget rectangles are fractions of the canvas, so the centre is scaled by the client
            // size to get pixels.
            var at = new Point((int)((first.Rect.X + first.Rect.Width / 2) * canvas.ClientSize.Width), (int)((first.Rect.Y + first.Rect.Height / 2) * canvas.ClientSize.Height));
            Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, at.X + 40, at.Y, 0));
            Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, at.X + 40, at.Y, 0));
            Click(form, "Done arranging");
            var moved = canvas.Arrangement.Widgets.Single(w => w.Kind == "Button" && w.Index == first.Index);
            // A 40-pixel drag moves X by 40 / width, for example 0.05 on an 800-pixel canvas,
            // compared to 3 decimals.
            Assert.Equal(x + 40.0 / canvas.ClientSize.Width, moved.X, 3);
            // The arrangement keeps all 17 stick widgets, not only the moved one.
            Assert.Equal(17, canvas.Arrangement.Widgets.Count);

            string picture = Path.Combine(temp, "stick.png");
            using (var bmp = new Bitmap(40, 30)) bmp.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
            Dialogs(() => Click(form, "Background image…"), FileName(picture));
            Assert.Equal(picture, canvas.Arrangement.BackgroundImage);
            Assert.NotNull(F<Image>(canvas, "background"));

            Click(form, "Reset layout");
            // Reset clears both the widget positions and the picture.
            Assert.Empty(canvas.Arrangement.Widgets);
            Assert.Null(canvas.Arrangement.BackgroundImage);
        }
    }

    [Fact]
    public void SavedProfileSharesWithoutSerialsOrPicturesAndOpensOnAnotherPilot()
    {
        string shared = Path.Combine(temp, "my-hotas.fchotas");
        using (var form = Page(Game()))
        {
            Select(form, "Fire primary"); Call(form, "HotasCanvasClicked", "Button", 2, 0);
            // A picture path is set so the shared file can be checked for its absence.
            F<HotasCanvas>(form, "hotasCanvas").Arrangement.BackgroundImage = "/home/someone/Pictures/stick.png";
            Dialogs(() => Click(form, "Save profile"), FileName(shared));
        }
        string text = File.ReadAllText(shared);
        Assert.Contains("\"Format\":\"FlightControlHotas\"", text); Assert.Contains("Stand-in Flight Stick", text);
        // Neither the stick's serial nor the picture path is written to the shared file.
        Assert.DoesNotContain("STK0042", text); Assert.DoesNotContain("Pictures", text);
        using (var other = Page(Game()))
        {
            Dialogs(() => Click(other, "Open profile"), FileName(shared));
            Assert.Equal(2, Profile(other).FlightButtons["Fire primary"].InputIndex);
            // The second window opens a different game copy and finds every device of the file
            // connected.
            Assert.StartsWith("Loaded my-hotas.fchotas. All its controllers are connected.", F<Label>(other, "hotasGuide").Text);
        }
    }

    // Fire primary on stick button 1, Pitch on its axis 2, A (Flight Control) on its button 4.
    static void Bind(ControllerSetup form)
    {
        // Input indices start at 0 and are shown starting at 1: index 0 is "Button 1", axis index
        // 2 is "Axis 3".
        Select(form, "Fire primary"); Call(form, "HotasCanvasClicked", "Button", 0, 0);
        Select(form, "Pitch"); Call(form, "HotasCanvasClicked", "Axis", 1, 0);
        Select(form, "Select / confirm (A)"); Call(form, "HotasCanvasClicked", "Button", 3, 0);
    }

    [Fact]
    public void ApplyWritesTableIniPilotAndMapWithABackupAndRefusesAConflict()
    {
        string game = Game(), before = File.ReadAllText(Table(game));
        using (var form = Page(game))
        {
            Bind(form);
            // Fire secondary takes the same stick button as Fire primary, which makes a conflict.
            Select(form, "Fire secondary"); Call(form, "HotasCanvasClicked", "Button", 0, 0);
            var refused = Dialogs(() => Click(form, "APPLY TO PILOT"));
            // The refusal lists the conflicting pair; the table is left unchanged.
            Assert.StartsWith("Give each physical input one action before applying:\r\nFire primary and Fire secondary share Stand-in Flig… / Button 1", F<string>(Assert.Single(refused), "msgbox_text"));
            Assert.Equal(before, File.ReadAllText(Table(game)));
            // Clear removes the selected Fire secondary, leaving no conflict, so the next apply
            // shows no box.
            Click(form, "Clear");
            Assert.Empty(Dialogs(() => Click(form, "APPLY TO PILOT")));
            // One axis side for a game action and a Flight Control button is noted.
            Select(form, "Afterburner"); Call(form, "HotasCanvasClicked", "Axis", 2, 0);
            Select(form, "Select / confirm (A)"); Call(form, "HotasCanvasClicked", "Axis", 2, 0);
            Assert.Contains("Stand-in Flig… / Axis 3 high side drives both Afterburner", F<Label>(form, "hotasIssues").Text);
        }
        string table = File.ReadAllText(Table(game)), prefs = Path.GetDirectoryName(Path.GetDirectoryName(Players(game)));
        Assert.Contains(";; Flight Control HOTAS BEGIN", table); Assert.Contains("JOY_PITCH_AXIS", table);
        // The settings file holds the stick's guid in upper case with id -1.
        Assert.Contains("Joystick={\"guid\":\"03000000A30600000B07000000000000\",\"id\":-1}", File.ReadAllText(Path.Combine(prefs, "data", "FotG_2_settings.ini")));
        // Apply switches the pilot to the default preset and writes the map that binds A to stick
        // button index 3.
        Assert.Contains("\"preset\":\"default\"", File.ReadAllText(Path.Combine(Players(game), "Wingman.json")));
        Assert.Contains("\"A\":{\"DeviceIndex\":0,\"Kind\":\"Button\",\"Index\":3", File.ReadAllText(Path.Combine(Players(game), "fotg-hotas-virtual.map")));
        // A HOTAS backup folder ends in "-hotas" and holds the table as it was before.
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(prefs, "ControllerSetupBackups"), "*-hotas"));
        Assert.Equal(before, File.ReadAllText(Path.Combine(backup, "Controlconfigdefaults.tbl")));
    }

    [Fact]
    public void RestoreBackupAndGamepadModeUndoTheApply()
    {
        string game = Game(), table = File.ReadAllText(Table(game));
        string map = Path.Combine(Players(game), "fotg-hotas-virtual.map");
        using (var form = Page(game))
        {
            Bind(form);
            // Each undo path gets its own apply first.
            foreach (string undo in new[] { "Restore backup", "Gamepad mode" })
            {
                Click(form, "APPLY TO PILOT");
                Assert.True(File.Exists(map));
                Assert.Empty(Dialogs(() => Click(form, undo)));
                Assert.Equal(table, File.ReadAllText(Table(game)));
                Assert.False(File.Exists(map));
                // The preset is matched with or without a space after the colon.
                Assert.Matches("\"preset\": ?\"FotG Classic Native\"", File.ReadAllText(Path.Combine(Players(game), "Wingman.json")));
            }
        }
    }

    [Fact]
    public void WheelBridgeStartedAfterwardsReadsTheMap()
    {
        string game = Game(), report = Path.Combine(temp, "probe.txt");
        // The form is disposed before the probe starts, so only the files on disk carry the map.
        using (var form = Page(game)) { Bind(form); Click(form, "APPLY TO PILOT"); }
        // Button index 3, bound to A, is pressed for the probe.
        Joys(button: 3);
        var bridge = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Repo, "WheelBridge", "bin", "Debug", "WheelBridge.exe"), "--hotas-probe", game, Path.Combine(Players(game), "fotg-hotas-virtual.map"), report }.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
        Assert.True(bridge.WaitForExit(60000));
        Assert.Equal(0, bridge.ExitCode);
        // The probe reports the mapped pad as connected with a pressed button.
        Assert.Contains("connected=True buttons=4096", File.ReadAllText(report));
    }

    [Theory]
    [InlineData("--hotas-scan GAME OUT", "Stand-in Throttle | guid 03000000a30600000c07000000000000 | serial THR0017 | axes 3 buttons 8 hats 1")]
    [InlineData("--hotas-dryrun GAME PROFILE OUT", "validated; conflicts=0")]
    [InlineData("--hotas-uitest OUT", "PASS")]
    [InlineData("--hotas-sharetest OUT", "PASS")]
    [InlineData("--hotas-stresstest OUT", "1 device with 1025 inputs: refused")]
    [InlineData("--hotas-captest OUT CAPS", "picture: OUT.2.png (Stand-in Throttle)")]
    [InlineData("--hotas-flowtest GAME OUT", "PASS")]
    [InlineData("--render-hotas OUT", null)]
    [InlineData("--render-hotas OUT live GAME listen", null)]
    [InlineData("--render-axes OUT lever", null)]
    public void CommandLineModeWritesItsReportAndExitsZero(string line, string expected)
    {
        string game = Game(), output = Path.Combine(temp, "out"), profile = Path.Combine(temp, "profile.json"), caps = Path.Combine(temp, "caps.json");
        File.WriteAllText(profile, "{\"SchemaVersion\":2,\"Backend\":\"SDL3\",\"Devices\":[{\"Name\":\"Stand-in Flight Stick\",\"Guid\":\"03000000a30600000b07000000000000\",\"Inputs\":[{\"Kind\":\"Axis\",\"Index\":1},{\"Kind\":\"Button\",\"Index\":0}]}],"
            + "\"FlightAxes\":{\"Pitch\":{\"DeviceIndex\":0,\"InputIndex\":1}},\"FlightButtons\":{\"Fire primary\":{\"DeviceIndex\":0,\"InputIndex\":0,\"Kind\":\"Button\"}}}");
        File.WriteAllText(caps, "{\"kind\":\"hotas_hardware_capability_profile\",\"devices\":["
            + "{\"product_name\":\"Stand-in Flight Stick\",\"usb_vid\":\"0x06a3\",\"usb_pid\":\"0x070b\",\"axes\":[1,2,3,4],\"buttons\":[1,2,3,4,5,6,7,8,9,10,11,12],\"hats\":[1]},"
            + "{\"product_name\":\"Stand-in Throttle\",\"usb_vid\":\"0x06a3\",\"usb_pid\":\"0x070c\",\"axes\":[1,2,3],\"buttons\":[1,2,3,4,5,6,7,8],\"hats\":[1]}]}");
        // Placeholders are replaced in each token and every token is quoted; "OUT" in the expected
        // text is lower-cased because the output file is named "out".
        string args = string.Join(" ", line.Split(' ').Select(a => "\"" + a.Replace("GAME", game).Replace("OUT", output).Replace("PROFILE", profile).Replace("CAPS", caps) + "\""));
        var run = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(ControllerSetup).Assembly.Location + "\" " + args) { UseShellExecute = false });
        // Up to 180 seconds per run; a mode must exit with code 0.
        Assert.True(run.WaitForExit(180000));
        Assert.Equal(0, run.ExitCode);
        // Rendering modes have no expected text and are checked as a picture wider than 600
        // pixels.
        if (expected == null) using (var picture = Image.FromFile(output)) Assert.True(picture.Width > 600);
        else Assert.Contains(expected.Replace("OUT", "out"), File.ReadAllText(output));
    }
}
