/*
 * Drives the ControllerSetup window on a fresh game copy per test, reaching its private fields,
 * methods and buttons by name through the Ui helpers. The controllers the window sees come from a
 * device file named by STUB_DEVICES, written before the window opens so its first polls read it.
 * The tests cover the opening page, the live monitor and drift sampling, apply and restore with
 * backups, the refusal without a pad, tab and mode switching, profile export and import, the help
 * and about buttons, and the update flow. For updates, a zip and manifest are built on disk and
 * given to the window through file URLs.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;
using static Ui;

// The ControllerSetup window on a fresh copy of the stand-in FotG_R game, under Xvfb with the
// stand-in libraries (see the README's test command).
public class CockpitTests
{
    /// <summary>
    /// One pressed button and a left stick held off centre; the live monitor test reads them as
    /// button A and a drift of 10.0%, since 3277 of the stick's 32767 range is 10.0%.
    /// </summary>
    const string Pad = "pad 0 buttons=0x1000 lt=0 rt=0 lx=-3277 ly=0 rx=0 ry=0\n";
    /// <summary>
    /// A joystick with player 0; Apply writes its guid and id into the settings file.
    /// </summary>
    const string Joy = "joy guid=030000005e0400008e02000000007801 serial=- player=0 axes=0,0,0,0,0,0 buttons=0,0,0,0 hats=0 name=Stand-in Pad\n";

    static ControllerSetup Open(string game, string devices)
    {
        // Each call writes its own temp file, so tests never share device state.
        string file = Path.Combine(Temp(), "devices.txt"); File.WriteAllText(file, devices);
        Environment.SetEnvironmentVariable("STUB_DEVICES", file);
        var form = Ui.Open(game); Pump(4);
        return form;
    }

    [Fact]
    public void OpensOnTheFlightPageWithThePilotsOfTheGame()
    {
        string game = Game("FotG_R");
        using (var form = Open(game, Pad))
        {
            Assert.True(F<Control>(form, "flightPage").Visible);
            // Only the flight page is visible at start; the command wheel, buttons and HOTAS pages
            // stay hidden.
            Assert.False(F<Control>(form, "macroPage").Visible || F<Control>(form, "buttonsPage").Visible || F<Control>(form, "hotasPage").Visible);
            Assert.Equal(game, F<TextBox>(form, "root").Text);
            // The game copy holds a single pilot, so the list has exactly one item.
            Assert.Equal(new object[] { "Rookie" }, F<ComboBox>(form, "pilots").Items.Cast<object>().ToArray());
            Assert.Equal(9, F<NumericUpDown>(form, "sensitivity").Value);
        }
    }

    [Fact]
    public void LiveMonitorShowsThePadAndSamplesCentreDrift()
    {
        using (var form = Open(Game("FotG_R"), Pad))
        {
            // Sampling starts before the pumps, so drift rises from 0 while the off-centre stick
            // is read.
            Click(form, "Sample centre drift");
            Pump(4);
            Assert.Equal("CONTROLLER ONLINE / SLOT 0", F<Label>(form, "status").Text);
            Assert.StartsWith("A  /  ", F<Label>(form, "selected").Text);
            // The two lines of the monitor are joined with "\r\n".
            Assert.Equal("SAMPLING / KEEP STICKS CENTERED\r\nCENTER DRIFT  10.0%", F<TextBox>(form, "live").Text);
        }
    }

    [Fact]
    public void ApplyWritesPilotAndSettingsWithABackupAndRestoreBringsItBack()
    {
        string game = Game("FotG_R"), data = Prefs(game), pilot = Path.Combine(data, "players", "Rookie.json"), ini = Path.Combine(data, "FotG_R_settings.ini");
        string before = File.ReadAllText(pilot);
        // Pad and joystick together: apply needs a connected pad, and the settings file gets the
        // joystick's guid.
        using (var form = Open(game, Pad + Joy))
        {
            F<NumericUpDown>(form, "sensitivity").Value = 4; F<NumericUpDown>(form, "deadzone").Value = 20; F<CheckBox>(form, "useMouse").Checked = true; F<ComboBox>(form, "slot").SelectedIndex = 0;
            // A successful apply shows exactly one box, titled with the window text.
            Assert.Equal(new[] { "Flight Control" }, Dialogs(() => Click(form, "APPLY WITH BACKUP")).Select(d => d.Text));
            Assert.Contains("\"joy_sensitivity\":4,\"joy_dead_zone_size\":20,\"use_mouse_to_fly\":1", File.ReadAllText(pilot));
            string settings = File.ReadAllText(ini);
            Assert.Contains("JoystickSensitivity=4", settings); Assert.Contains("JoystickDeadZone=20", settings); Assert.Contains("UseMouse=true", settings);
            Assert.Contains("Joystick={\"guid\":\"030000005e0400008e02000000007801\",\"id\":0}", settings);
            Assert.Contains("[FlightControl]\r\nXInputSlot=0", settings);
            // Exactly one backup folder exists after one apply, beside the data folder, and it
            // holds the pilot file as it was before.
            string backup = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(data), "ControllerSetupBackups")).Single();
            Assert.Equal(before, File.ReadAllText(Path.Combine(backup, "Rookie.json")));

            Dialogs(() => Click(form, "RESTORE BACKUP"));
            Assert.Equal(before, File.ReadAllText(pilot));
            // Restore also reloads the pilot into the form, bringing the sensitivity back to 9.
            Assert.Equal(9, F<NumericUpDown>(form, "sensitivity").Value);
            // Restored again, it takes the same backup, not the snapshot the first restore made.
            Dialogs(() => Click(form, "RESTORE BACKUP"));
            Assert.Equal(before, File.ReadAllText(pilot));
        }
    }

    [Fact]
    public void ApplyRefusesWithoutAConnectedPad()
    {
        string game = Game("FotG_R"), pilot = Path.Combine(Players(game), "Rookie.json"), before = File.ReadAllText(pilot);
        // Only the joystick is in the device file, so no pad is online.
        using (var form = Open(game, Joy))
        {
            Assert.Equal("CONTROLLER OFFLINE", F<Label>(form, "status").Text);
            // Called directly, Apply's exception reaches the test instead of ActionButton's
            // message box.
            var e = Assert.Throws<Exception>(() => Call(form, "Apply"));
            Assert.Equal("Select a connected XInput controller before applying settings.", e.Message);
            Assert.Equal(before, File.ReadAllText(pilot));
        }
    }

    [Fact]
    public void TabsAndModesSwitchPages()
    {
        using (var form = Open(Game("FotG_R"), Pad))
        {
            // The command wheel sub-page replaces the flight page; the buttons tab then hides the
            // whole profile page.
            Click(form, "COMMAND WHEEL"); Assert.True(F<Control>(form, "macroPage").Visible && !F<Control>(form, "flightPage").Visible);
            Click(form, "BUTTONS"); Assert.True(F<Control>(form, "buttonsPage").Visible && !F<Control>(form, "profilePage").Visible);
            // HOTAS stays disabled until ADVANCED is chosen.
            Assert.False(F<Control>(form, "hotasTab").Enabled);
            Click(form, "ADVANCED"); Click(form, "HOTAS");
            // On the HOTAS page the native footer is detached from the shell, not just hidden.
            Assert.True(F<Control>(form, "hotasPage").Visible && F<Control>(form, "hotasFooter").Visible && F<Control>(form, "nativeFooter").Parent == null);
            Click(form, "SIMPLE");
            // Going back to simple mode leaves HOTAS, returns to the flight page and restores the
            // native footer.
            Assert.True(F<Control>(form, "flightPage").Visible && !F<Control>(form, "hotasPage").Visible && !F<Control>(form, "hotasTab").Enabled && F<Control>(form, "nativeFooter").Visible);
            // Embedded, narrowed to the compact footer and widened again: its label keeps to one column.
            form.SetEmbedded(); form.Width = 700; Assert.Equal(2, F<TableLayoutPanel>(form, "nativeFooter").ColumnCount);
            form.Width = 1400; Assert.Equal(1, F<TableLayoutPanel>(form, "nativeFooter").GetColumnSpan(F<Control>(form, "nativeFooterLabel")));
        }
    }

    [Fact]
    public void ExportAndImportRoundTripTheProfile()
    {
        string file = Path.Combine(Temp(), "profile.json");
        using (var form = Open(Game("FotG_R"), Pad))
        {
            // The export captures a changed sensitivity, a wheel label and advanced mode; all
            // three are then altered before the import.
            F<NumericUpDown>(form, "sensitivity").Value = 3; F<TextBox[]>(form, "macroLabels")[0].Text = "ROUND TRIP"; Click(form, "ADVANCED");
            Dialogs(() => Click(form, "Export profile"), FileName(file));
            F<NumericUpDown>(form, "sensitivity").Value = 7; F<TextBox[]>(form, "macroLabels")[0].Text = "OTHER"; Click(form, "SIMPLE");
            Dialogs(() => Click(form, "Import profile"), FileName(file));
            // The import restores all three, including turning advanced mode back on.
            Assert.Equal(3, F<NumericUpDown>(form, "sensitivity").Value); Assert.Equal("ROUND TRIP", F<TextBox[]>(form, "macroLabels")[0].Text); Assert.True(F<CheckBox>(form, "advancedMode").Checked);
        }
    }

    [Fact]
    public void HelpAndAboutOpen()
    {
        string log = Path.Combine(Temp(), "shell.log");
        Environment.SetEnvironmentVariable("STUB_SHELL_LOG", log);
        using (var form = Open(Game("FotG_R"), Pad))
        {
            // The help and about buttons show only "?" and "i", so they are found by
            // AccessibleName.
            foreach (string name in new[] { "Help", "About" }) All(form).OfType<Button>().Single(b => b.AccessibleName == name).PerformClick();
            // Waits up to 50 pumps for both launches to be logged.
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) Pump(1);
            string[] lines = File.ReadAllLines(log);
            // The two stand-in processes may log in either order.
            Assert.Contains(lines, l => l.EndsWith("/Help.html")); Assert.Contains(lines, l => l.EndsWith("/About.html"));
        }
    }

    // A manifest of 9.9.9 whose zip holds a Setup.exe; sha is its hash unless given.
    static string Manifest(string sha = null)
    {
        // The zip holds one entry under a release folder.
        string dir = Temp(), zip = Path.Combine(dir, "FotG-Flight-Control-9.9.9.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(archive.CreateEntry("release/Setup.exe").Open())) w.Write("setup");
        byte[] bytes = File.ReadAllBytes(zip);
        // BitConverter gives upper-case hex pairs joined by dashes; removing the dashes leaves the
        // 64-character digest.
        using (var hash = SHA256.Create()) sha = sha ?? BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
        string manifest = Path.Combine(dir, "update.json");
        // The manifest carries a file URL to the zip, its hash and its size in bytes.
        File.WriteAllText(manifest, "{\"schema\":1,\"latest\":{\"version\":\"9.9.9\",\"url\":\"" + new Uri(zip).AbsoluteUri + "\",\"sha256\":\"" + sha + "\",\"size\":" + bytes.Length + "}}");
        return new Uri(manifest).AbsoluteUri;
    }
    static string[] Update(string manifest, string log)
    {
        Environment.SetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL", manifest);
        Environment.SetEnvironmentVariable("STUB_SHELL_LOG", log);
        // The update's Application.Exit first asks every open form; this one says no, so the test
        // host keeps its message loop.
        using (var guard = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(-2000, -2000), ShowInTaskbar = false })
        {
            // Only closes caused by Application.Exit are cancelled; disposing the guard still
            // works.
            guard.FormClosing += (s, e) => e.Cancel = e.CloseReason == CloseReason.ApplicationExitCall;
            guard.Show();
            try
            {
                ControllerSetup form = null;
                // Each window dialog is answered with "Yes". The first loop waits until the window
                // is disposed, the log appears or the window is disabled; the second waits, up to
                // 100 pumps each, for it to be enabled again or disposed.
                return Dialogs(() => { form = Open(Game("FotG_R"), Pad); for (int i = 0; i < 100 && !form.IsDisposed && !File.Exists(log) && form.Enabled; i++) Pump(1); for (int i = 0; i < 100 && !form.IsDisposed && !form.Enabled; i++) Pump(1); }, d => Click(d, "Yes")).Select(d => d.Text).ToArray();
            }
            finally { Environment.SetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL", null); }
        }
    }

    [Fact]
    public void UpdateOfferDownloadsChecksAndShowsTheSetup()
    {
        string log = Path.Combine(Temp(), "shell.log");
        // A good hash leads to one offer box and no error box.
        Assert.Equal(new[] { "Update Flight Control" }, Update(Manifest(), log));
        for (int i = 0; i < 50 && !File.Exists(log); i++) Pump(1);
        // The setup is revealed through explorer's /select, with or without quotes around the
        // path.
        Assert.Matches("^explorer.exe /select,\"?/.*/Updates/9.9.9/release/release/Setup.exe\"?$", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void UpdateWithABadHashIsRefused()
    {
        string log = Path.Combine(Temp(), "shell.log");
        // With the hash changed the offer is followed by one error box, and the log never appears
        // because no setup is shown.
        Assert.Equal(new[] { "Update Flight Control", "Flight Control" }, Update(Manifest(new string('0', 64)), log));
        Assert.False(File.Exists(log));
        // A trusted prefix followed by ".." leaves the download path once resolved.
        string manifest = Path.Combine(Temp(), "update.json");
        File.WriteAllText(manifest, "{\"schema\":1,\"latest\":{\"version\":\"9.9.9\",\"url\":\"https://valtator.dev/games/FotGFlightControl/download/../hotas/x.zip\",\"sha256\":\"" + new string('0', 64) + "\",\"size\":1}}");
        Environment.SetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL", new Uri(manifest).AbsoluteUri);
        // The variable is cleared in finally so later tests do not read this manifest.
        try { Assert.Throws<InvalidDataException>(() => Updater.Check(1000)); }
        finally { Environment.SetEnvironmentVariable("FLIGHTCONTROL_UPDATE_URL", null); }
    }
}
