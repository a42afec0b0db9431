using System;
using System.Drawing;
using System.Windows.Forms;

// Setup.exe: installs or repairs Flight Control in a game folder from the package it sits in.
// Not named ControllerSetup: the Installer refuses while a ControllerSetup process runs.
internal sealed class Setup : Form
{
    internal TextBox game = new TextBox(), version = new TextBox(), log = new TextBox();
    internal CheckBox overrideVersion = new CheckBox(), skipPilots = new CheckBox(), keepHangarBay = new CheckBox();
    // The install package is the folder Setup.exe sits in.
    internal string package = AppDomain.CurrentDomain.BaseDirectory;

    [STAThread]
    static void Main(string[] args)
    {
        // The value after --game is trimmed of spaces and quotes, as ControllerSetup does.
        int gameAt = Array.IndexOf(args, "--game");
        string start = gameAt >= 0 && gameAt + 1 < args.Length ? args[gameAt + 1].Trim().Trim('"') : GameLayout.KnossosLibrary();
        Application.EnableVisualStyles(); Application.Run(new Setup(start));
    }

    public Setup(string gameRoot)
    {
        Text = "Flight Control Setup"; ClientSize = new Size(640, 420);
        game.Text = gameRoot;
        overrideVersion.Text = "Override the version check"; skipPilots.Text = "Skip pilot reservation"; keepHangarBay.Text = "Keep Hangar Bay";
        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
        var install = new Button { Text = "Install / Repair" }; install.Click += delegate { Install(); };
        Add(new Label { Text = "Game folder" }, 10, 13, 120, 20); Add(game, 130, 10, 500, 24);
        Add(new Label { Text = "Version (optional)" }, 10, 43, 120, 20); Add(version, 130, 40, 100, 24);
        Add(overrideVersion, 10, 72, 200, 24); Add(skipPilots, 220, 72, 180, 24); Add(keepHangarBay, 410, 72, 220, 24);
        Add(install, 490, 102, 140, 30); Add(log, 10, 140, 620, 270);
    }

    private void Add(Control c, int x, int y, int width, int height) { c.SetBounds(x, y, width, height); Controls.Add(c); }

    private void Log(string line) { log.AppendText(line + Environment.NewLine); }

    internal void Install()
    {
        log.Clear();
        try
        {
            Installer.Run(new InstallOptions
            {
                GameRoot = game.Text.Trim(), GameVersion = version.Text.Trim(), PackageRoot = package,
                OverrideVersionCheck = overrideVersion.Checked, SkipPilotReservation = skipPilots.Checked, KeepHangarBay = keepHangarBay.Checked
            }, Log, w => Log("WARNING: " + w));
        }
        // The Installer's refusals are messages for the player.
        catch (InstallException e) { Log(e.Message); }
    }
}
