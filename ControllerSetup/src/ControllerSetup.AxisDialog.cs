/*
 * Shapes how each bound flight axis turns controller movement into a command, with a live plot and
 * a timed calibration. The constructor builds every control and wires it to a few handlers.
 * Picking an axis runs LoadAxis, which fills the sliders under a loading flag. Each slider or the
 * invert box runs Changed, which writes into the axis binding, saves the working profile and
 * redraws through UpdateLabels. A 40 ms timer drives Tick, which polls the hardware, feeds the
 * plot and steps calibration through a rest phase and a sweep phase. The mode and reset buttons
 * save the profile and reload the current axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Per-axis control shaping: stick to spacecraft response.
///
/// Raw controller -> dead zone (deflection below it moves nothing) -> response
/// curve -> full deflection -> invert.
///
/// Two ways to use it:
///
/// * GAME mode: the game handles the axes, and it has exactly one dead zone for
///   all of them (the Flight response tab). That is what the plot shows, and the
///   per-axis controls here are Precision only.
///
/// * PRECISION mode: each axis gets its own dead zone, curve and calibration.
/// </summary>
internal partial class ControllerSetup : Form
{
    private sealed partial class AxisDialog : Form
    {
        /// <summary>
        /// Builds every control before wiring any handler, and selects the first axis last, so that
        /// the selection fires LoadAxis with sliders, labels and plot already in place.
        /// </summary>
        public AxisDialog(ControllerSetup host)
        {
            this.host = host;
            Text = "Flight Control | Flight axes";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(940, 724);
            BackColor = Color.Black;
            ForeColor = Color.FromArgb(247, 220, 82);
            Font = new Font("Segoe UI", 10f);

            axes = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                ForeColor = Color.FromArgb(247, 220, 82),
                Font = new Font("Segoe UI", 10.5f),
                BorderStyle = BorderStyle.FixedSingle
            };
            plot = new AxisPlot { Dock = DockStyle.Fill };
            // Slider values are whole percents: dead zone 0..40, full deflection 50..100, curve
            // -100..+100. The profile stores them as fractions, so a slider at 5 is 0.05.
            deadzone = new TrackBar { Minimum = 0, Maximum = 40, TickFrequency = 5, Dock = DockStyle.Fill, BackColor = Color.Black };
            saturation = new TrackBar { Minimum = 50, Maximum = 100, TickFrequency = 10, Dock = DockStyle.Fill, BackColor = Color.Black };
            curve = new TrackBar { Minimum = -100, Maximum = 100, TickFrequency = 25, Dock = DockStyle.Fill, BackColor = Color.Black };
            invert = new CheckBox { Text = "Invert this axis", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(247, 220, 82), Font = new Font("Segoe UI", 10.5f) };
            // At 40 ms a tick there are 25 ticks a second, and calibration lengths are counted in
            // these ticks, so 60 ticks is 2.4 s.
            timer = new Timer { Interval = 40 };

            // Holds the three slider rows so that ShowMode can hide them together in Game mode.
            sliderRows = new List<Control>();

            TableLayoutPanel root = Grid(1, 6);
            root.Padding = new Padding(16);
            Rows(root, 30, 44, 56, -1, 0, 44);
            root.Controls.Add(LabelText("FLIGHT AXES", 11f, Color.FromArgb(249, 223, 54)), 0, 0);

            TableLayoutPanel mode = Grid(2, 1);
            mode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            mode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            gameMode = host.ActionButton("Game (the engine handles the axes)", delegate { SetMode("Game"); });
            precisionMode = host.ActionButton("Precision (experimental)", delegate { SetMode("Precision"); });
            mode.Controls.Add(gameMode, 0, 0);
            mode.Controls.Add(precisionMode, 1, 0);
            root.Controls.Add(mode, 0, 1);
            modeNote = LabelText("", 9.5f, System.Drawing.Color.FromArgb(179, 157, 77));
            modeNote.AutoEllipsis = false;
            root.Controls.Add(modeNote, 0, 2);

            TableLayoutPanel body = Grid(2, 1);
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            TableLayoutPanel left = Grid(1, 2);
            Rows(left, 26, -1);
            left.Margin = new Padding(0, 0, 12, 0);
            left.Controls.Add(LabelText("AXIS", 9.5f, Color.FromArgb(249, 223, 54)), 0, 0);
            left.Controls.Add(axes, 0, 1);
            body.Controls.Add(left, 0, 0);

            TableLayoutPanel right = Grid(1, 8);
            Rows(right, 24, 220, 40, 40, 40, 40, 30, 44);
            status = LabelText("", 9.5f, Color.FromArgb(105, 224, 91));
            status.AutoEllipsis = false;
            right.Controls.Add(status, 0, 0);
            right.Controls.Add(plot, 0, 1);
            calNote = LabelText("", 9.5f, System.Drawing.Color.FromArgb(239, 101, 66));
            calNote.AutoEllipsis = false;
            right.Controls.Add(calNote, 0, 2);

            deadzoneValue = new Label();
            saturationValue = new Label();
            curveValue = new Label();
            sliderRows.Add(SliderRow("Dead zone", deadzone, deadzoneValue));
            sliderRows.Add(SliderRow("Full deflection at", saturation, saturationValue));
            sliderRows.Add(SliderRow("Curve", curve, curveValue));
            // The slider rows fill rows 3 to 5 of the right column, in the order they were added.
            for (int i = 0; i < 3; i++) right.Controls.Add(sliderRows[i], 0, 3 + i);
            right.Controls.Add(invert, 0, 6);

            TableLayoutPanel calibration = Grid(4, 1);
            for (int i = 0; i < 4; i++) calibration.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            calibrate = host.ActionButton("Calibrate…", delegate { BeginCalibration(); });
            resetCalibration = host.ActionButton("Reset calibration", delegate { ResetCalibration(); });
            useRecommended = host.ActionButton("Use recommended dead zone", delegate { UseRecommended(); });
            resetAxis = host.ActionButton("Reset this axis", delegate { ResetAxis(); });
            calibration.Controls.Add(calibrate, 0, 0);
            calibration.Controls.Add(resetCalibration, 1, 0);
            calibration.Controls.Add(useRecommended, 2, 0);
            calibration.Controls.Add(resetAxis, 3, 0);
            right.Controls.Add(calibration, 0, 7);

            body.Controls.Add(right, 1, 0);
            root.Controls.Add(body, 0, 3);

            Button close = host.ActionButton("Close", delegate { Close(); });
            TableLayoutPanel footer = Grid(2, 1);
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            footer.Controls.Add(LabelText("Changes save automatically. Apply to pilot, with the game closed, to use them.", 9f, System.Drawing.Color.FromArgb(179, 157, 77)), 0, 0);
            footer.Controls.Add(close, 1, 0);
            root.Controls.Add(footer, 0, 5);

            Controls.Add(root);

            // Lists only the axes the profile has bound, in AxisPlotOrder order rather than the
            // profile's own order.
            foreach (string axis in AxisPlotOrder)
            {
                if (host.hotasProfile.FlightAxes.ContainsKey(axis)) axes.Items.Add(axis);
            }
            // Another axis cancels a running calibration and drops the last result, so neither
            // carries over to it.
            axes.SelectedIndexChanged += delegate { if (calibrating != null) BeginCalibration(); lastResult = null; LoadAxis(); };
            // These handlers also fire while LoadAxis sets values; the loading flag checked in
            // Changed stops those from being written back and saved.
            deadzone.ValueChanged += delegate { Changed(); };
            saturation.ValueChanged += delegate { Changed(); };
            curve.ValueChanged += delegate { Changed(); };
            invert.CheckedChanged += delegate { Changed(); };
            timer.Tick += delegate { Tick(); };
            // The timer runs only while the dialog is shown and is disposed on close; SelfCheck
            // never shows the dialog and calls Tick by hand.
            Shown += delegate { timer.Start(); };
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };

            // Selecting index 0 fires the SelectedIndexChanged handler, which loads that axis.
            // With no bound axes nothing is selected and the sliders keep their construction
            // values.
            ShowMode();
            if (axes.Items.Count > 0) axes.SelectedIndex = 0;
        }

        /// <summary>
        /// One slider row has a fixed 150 px title, a bar that fills the middle, and an 80 px
        /// readout that UpdateLabels fills.
        /// </summary>
        private Control SliderRow(string title, TrackBar bar, Label value)
        {
            TableLayoutPanel row = Grid(3, 1);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
            row.Controls.Add(LabelText(title, 10f, Color.FromArgb(247, 220, 82)), 0, 0);
            row.Controls.Add(bar, 1, 0);
            value.Dock = DockStyle.Fill;
            value.TextAlign = ContentAlignment.MiddleLeft;
            value.Font = new Font("Consolas", 10.5f, FontStyle.Bold);
            value.ForeColor = Color.FromArgb(105, 224, 91);
            row.Controls.Add(value, 2, 0);
            return row;
        }

        /// <summary>
        /// Reads the profile on each use, so any write to AxisMode takes effect without cached
        /// state.
        /// </summary>
        private bool Precision { get { return host.hotasProfile.AxisMode == "Precision"; } }
        private string Current { get { return axes.SelectedItem as string; } }
        /// <summary>
        /// Only the axis named Absolute throttle counts as a lever: a 2% default dead zone instead
        /// of 5%, no rest phase in calibration, no recommended dead zone in the result text, and a
        /// disabled full deflection slider.
        /// </summary>
        private bool IsLever { get { return Current == "Absolute throttle"; } }

        /// <summary>
        /// Null when no axis is selected. Otherwise the name is a key of FlightAxes, because the
        /// list is filled only from those keys.
        /// </summary>
        private FlightAxisBinding Binding
        {
            get { return Current == null ? null : host.hotasProfile.FlightAxes[Current]; }
        }

        /// <summary>The shaping for the current axis, created on first use.</summary>
        private HotasAxisSettings Shape(bool create)
        {
            FlightAxisBinding binding = Binding;
            if (binding == null) return null;
            // Only callers that write to the result pass create, so a plain read never adds a
            // Shape to the profile.
            if (binding.Shape == null && create)
            {
                binding.Shape = new HotasAxisSettings { Deadzone = IsLever ? 0.02 : 0.05 };
            }
            // With create false and nothing stored, this is a fresh default object not attached to
            // the binding, so edits to it are lost.
            return binding.Shape ?? new HotasAxisSettings { Deadzone = IsLever ? 0.02 : 0.05 };
        }

        /// <summary>
        /// Persists the mode at once, then reloads the axis so the plot switches between the
        /// per-axis shape and the game's single dead zone.
        /// </summary>
        private void SetMode(string mode)
        {
            host.hotasProfile.AxisMode = mode;
            host.SaveHotasWorkingProfile();
            ShowMode();
            LoadAxis();
        }

        /// <summary>
        /// Game mode hides the shaping sliders and invert box and disables Reset this axis.
        /// Calibration stays, and the recommend button is relabelled because it then writes the
        /// host's shared dead zone.
        /// </summary>
        private void ShowMode()
        {
            host.TabLook(gameMode, !Precision);
            host.TabLook(precisionMode, Precision);
            modeNote.Text = Precision
                ? "Flight Control reads these axes itself and steers the ship, so each axis gets its own dead zone, curve and calibration. The game's own axis bindings are cleared on Apply. Experimental: it needs the Flight Control launcher, and if its data stops the game goes back to its own handling."
                : "The game handles these axes, with one dead zone and one sensitivity for all of them (the Flight response tab). Axis settings below show what each axis does and can be measured, but only Precision applies them per axis.";
            bool live = Precision;
            foreach (Control row in sliderRows) row.Visible = live;
            invert.Visible = live;
            resetAxis.Enabled = live;
            useRecommended.Text = live ? "Use recommended dead zone" : "Use as the game's dead zone";
        }

        private void LoadAxis()
        {
            // Set before any slider value, so the ValueChanged events raised below return early in
            // Changed instead of saving half-loaded values.
            loading = true;
            HotasAxisSettings s = Shape(false);
            if (s == null) { loading = false; return; }
            FlightAxisBinding binding = Binding;
            plot.Lever = IsLever;
            // Clamped because a TrackBar throws when set outside its range. A stored 0.55 shows as
            // 40, and the profile keeps 0.55 until any slider moves and Changed writes 0.40.
            deadzone.Value = Math.Max(0, Math.Min(40, (int)Math.Round(s.Deadzone * 100)));
            saturation.Value = Math.Max(50, Math.Min(100, (int)Math.Round(s.Saturation * 100)));
            curve.Value = Math.Max(-100, Math.Min(100, (int)Math.Round(s.Curve * 100)));
            // Invert lives on the binding, not on the shape, so ResetAxis clears it separately.
            invert.Checked = binding.Invert;
            saturation.Enabled = Precision && !IsLever;
            loading = false;
            UpdateLabels();
        }

        private void UpdateLabels()
        {
            // Shape(false) again, so a refresh never creates a stored shape.
            HotasAxisSettings s = Shape(false);
            if (s == null) return;
            deadzoneValue.Text = deadzone.Value + "%";
            saturationValue.Text = saturation.Value + "%";
            curveValue.Text = (curve.Value > 0 ? "+" : "") + curve.Value;
            FlightAxisBinding binding = Binding;
            // Shows ? when the binding points past the profile's device list.
            string device = binding.DeviceIndex < host.hotasProfile.Devices.Count
                ? HotasModel.ShortName(host.hotasProfile.Devices[binding.DeviceIndex].Name) + HotasModel.TwinSuffix(host.hotasProfile, binding.DeviceIndex)
                : "?";
            // The axis number is 1-based: InputIndex 0 reads as axis 1.
            status.Text = Current + "  |  " + device + " / axis " + (binding.InputIndex + 1)
                + "  |  " + (s.Calibrated ? "calibrated " + s.CalMin + " / " + s.CalCenter + " / " + s.CalMax : "not calibrated")
                + (s.Noise > 0 ? "  |  noise " + s.Noise : "");

            if (Precision)
            {
                // The plot takes Copy() of the shape with the binding's invert added, because
                // invert is kept on the binding.
                plot.Settings = s.Copy();
                plot.Settings.Invert = binding.Invert;
                plot.Caption = null;
            }
            else
            {
                // The real game handling: one dead zone for every axis.
                plot.Settings = new HotasAxisSettings { Deadzone = (double)host.deadzone.Value / 100.0, Saturation = 1.0, Curve = 0.0, Invert = binding.Invert };
                plot.Caption = "The game's own handling: one dead zone (" + host.deadzone.Value + "%) for every axis";
            }
            plot.Invalidate();
        }

        private void Changed()
        {
            // Ignores events raised while LoadAxis fills the controls, and events with no axis
            // selected.
            if (loading || Binding == null) return;
            // Writes all three sliders and the invert box on every event and saves, so a single
            // drag saves the profile at each value step.
            HotasAxisSettings s = Shape(true);
            s.Deadzone = deadzone.Value / 100.0;
            s.Saturation = saturation.Value / 100.0;
            s.Curve = curve.Value / 100.0;
            Binding.Invert = invert.Checked;
            host.SaveHotasWorkingProfile();
            UpdateLabels();
        }

        /// <summary>The raw reading for the current axis, or 0 when unavailable.</summary>
        private int ReadRaw(out bool online)
        {
            // Every early return leaves online false; Tick turns that into a stopped calibration
            // and BeginCalibration into a refusal.
            online = false;
            FlightAxisBinding binding = Binding;
            // DeviceIndex is checked against hotasMatches, the matched live devices, not against
            // the profile's device list that UpdateLabels names.
            if (binding == null || binding.DeviceIndex >= host.hotasMatches.Count) return 0;
            FlightDevices.HardwareSession.Device device = host.hotasMatches[binding.DeviceIndex];
            if (device == null || !device.Connected) return 0;
            // Finds the input by kind and index; a device without that axis counts as offline.
            HardwareInput input = device.Inventory.Inputs.Find(delegate(HardwareInput i) { return i.Kind == "Axis" && i.Index == binding.InputIndex; });
            if (input == null) return 0;
            online = true;
            return device.ReadRaw(input);
        }

        internal void Tick()
        {
            // Polls first so that ReadRaw sees this tick's values.
            if (host.hotasSession != null) host.hotasSession.Poll();
            bool online;
            int raw = ReadRaw(out online);
            plot.Raw = raw;
            plot.Online = online;
            plot.Invalidate();

            // Outside calibration a tick only redraws the plot.
            if (calibrating == null) return;
            // A lost device ends calibration without a result; lastResult and the stored
            // calibration stay as they were.
            if (!online)
            {
                calibrating = null;
                calNote.Text = "The controller was disconnected. Calibration stopped.";
                calibrate.Text = "Calibrate…";
                return;
            }
            // Counted before feeding, so the first rest tick shows (60-1)*0.04 = 2.36, printed 2.4
            // s, and the 60th tick moves on to the sweep. The rest phase lasts 2.4 s and the sweep
            // 6 s.
            calibrationTicks++;
            // calibrating is null when idle, "rest" while readings are fed to FeedRest, then
            // "sweep".
            if (calibrating == "rest")
            {
                calibrator.FeedRest(raw);
                calNote.Text = "Step 1 of 2: leave the control alone, resting where it rests. " + Math.Max(0, (60 - calibrationTicks) * 0.04).ToString("F1") + " s";
                // Resets the counter so that the sweep gets its full 150 ticks.
                if (calibrationTicks >= 60) { calibrating = "sweep"; calibrationTicks = 0; }
            }
            else
            {
                calibrator.FeedSweep(raw);
                calNote.Text = "Step " + (IsLever ? "1 of 1" : "2 of 2") + ": move it through its whole range, to every end, a few times. "
                    + Math.Max(0, (150 - calibrationTicks) * 0.04).ToString("F1") + " s";
                if (calibrationTicks >= 150) FinishCalibration();
            }
        }

        /// <summary>
        /// Doubles as Cancel: a second press while running stops calibration and keeps no result.
        /// </summary>
        private void BeginCalibration()
        {
            if (calibrating != null) { calibrating = null; calNote.Text = "Calibration cancelled."; calibrate.Text = "Calibrate…"; return; }
            bool online;
            ReadRaw(out online);
            // Refuses to start on an offline axis by throwing, so calibration never begins without
            // readings.
            if (!online) throw new InvalidOperationException("This axis's controller is not connected. Plug it in and press Scan controllers.");
            // Creates a new calibrator on each run, so earlier samples never mix in; a lever skips
            // the rest phase.
            calibrator = new AxisCalibrator(IsLever);
            calibrating = IsLever ? "sweep" : "rest";
            calibrationTicks = 0;
            calibrate.Text = "Cancel";
        }

        private void FinishCalibration()
        {
            // Clears the state first, so the button and Tick return to idle even when the result
            // is refused.
            calibrating = null;
            calibrate.Text = "Calibrate…";
            CalibrationResult result = calibrator.Result();
            // Kept even when unusable; UseRecommended checks Usable before using it.
            lastResult = result;
            // An unusable result leaves the profile untouched and shows only the calibrator's
            // notes.
            if (!result.Usable)
            {
                calNote.Text = string.Join(" ", result.Notes.ToArray());
                return;
            }
            HotasAxisSettings s = Shape(true);
            s.CalMin = result.Min;
            s.CalCenter = result.Center;
            s.CalMax = result.Max;
            s.Noise = result.Noise;
            // The points were written before Valid() was checked, so a rejected range is zeroed
            // back and the profile is not saved.
            if (!s.Valid()) { s.CalMin = s.CalCenter = s.CalMax = 0; calNote.Text = "That calibration was not usable. Try again with a wider sweep."; return; }
            host.SaveHotasWorkingProfile();
            // The reload refreshes the status line with the new points before the note is written.
            LoadAxis();
            // For example, a RecommendedDeadzone of 0.068 shows as 7%.
            calNote.Text = "Calibrated. " + (IsLever ? "" : "Recommended dead zone: " + (int)Math.Round(result.RecommendedDeadzone * 100) + "%. ") + string.Join(" ", result.Notes.ToArray());
        }

        private void ResetCalibration()
        {
            // Uses Shape(true), so resetting an axis that has no shape stores a default one. All
            // three points at zero reads as not calibrated, as SelfCheck expects.
            HotasAxisSettings s = Shape(true);
            s.CalMin = s.CalCenter = s.CalMax = 0;
            s.Noise = 0;
            host.SaveHotasWorkingProfile();
            // Drops lastResult too, so UseRecommended cannot reuse a cleared measurement.
            lastResult = null;
            LoadAxis();
            calNote.Text = "Calibration cleared: the full range is used.";
        }

        private void UseRecommended()
        {
            HotasAxisSettings s = Shape(false);
            // Prefers this session's usable result. Otherwise it derives a value from the stored
            // calibration: (Noise/2*1.5 + 200) divided by the smaller half range, rounded to a
            // whole percent and held to 2..25%. E.g. Noise 2000, CalMin -10000, CalCenter 0,
            // CalMax 12000 gives (1500+200)/10000 = 0.17. Math.Max(1, …) keeps a zero half range
            // from dividing by zero. No noise or no calibration gives 0.
            double recommended = lastResult != null && lastResult.Usable
                ? lastResult.RecommendedDeadzone
                : (s.Noise > 0 && s.Calibrated ? Math.Max(0.02, Math.Min(0.25, Math.Round(((s.Noise / 2.0) * 1.5 + 200) / Math.Max(1, Math.Min(s.CalCenter - s.CalMin, s.CalMax - s.CalCenter)) * 100) / 100)) : 0);
            // Zero means nothing was measured, so the method throws and changes nothing.
            if (recommended <= 0) throw new InvalidOperationException("Calibrate this axis first: that measures how much it wobbles at rest.");
            if (Precision)
            {
                // Setting the slider fires Changed, which stores and saves the new dead zone.
                deadzone.Value = Math.Max(0, Math.Min(40, (int)Math.Round(recommended * 100)));
                calNote.Text = "Dead zone set to " + deadzone.Value + "%.";
            }
            else
            {
                // The game has one dead zone for everything; it is only ever raised here.
                int safe = Math.Min((int)host.deadzone.Maximum, (int)Math.Round(recommended * 100));
                // E.g. with the game's dead zone at 8%, a 5% recommendation leaves it at 8%. A 12%
                // recommendation raises it to 12%, or to the slider's Maximum if that is lower.
                host.deadzone.Value = Math.Max(host.deadzone.Value, safe);
                calNote.Text = "The game's dead zone is now " + host.deadzone.Value + "% (Flight response tab). Apply it there with APPLY WITH BACKUP.";
            }
        }

        /// <summary>
        /// Runs the dialog without showing it and drives Tick by hand. It returns null on success
        /// or a FAIL message naming the first broken step. It changes the host's profile, its dead
        /// zone slider and demoValues, and leaves AxisMode null at the end.
        /// </summary>
        internal static string SelfCheck(ControllerSetup host)
        {
            using (AxisDialog dialog = new AxisDialog(host))
            {
                if (dialog.axes.Items.Count == 0) return "FAIL: the axes dialog lists no axes";
                // Needs a Pitch binding; the FlightAxes["Pitch"] lookup below throws otherwise.
                dialog.axes.SelectedItem = "Pitch";
                dialog.SetMode("Precision");
                if (host.hotasProfile.AxisMode != "Precision") return "FAIL: precision mode was not stored";
                // Each assignment fires Changed, so the profile already holds 0.20, 0.40 and 0.80
                // when checked.
                dialog.deadzone.Value = 20;
                dialog.curve.Value = 40;
                dialog.saturation.Value = 80;
                dialog.invert.Checked = true;
                FlightAxisBinding pitch = host.hotasProfile.FlightAxes["Pitch"];
                if (pitch.Shape == null || Math.Abs(pitch.Shape.Deadzone - 0.20) > 1e-9 || Math.Abs(pitch.Shape.Curve - 0.40) > 1e-9 || Math.Abs(pitch.Shape.Saturation - 0.80) > 1e-9 || !pitch.Invert)
                    return "FAIL: the sliders did not reach the profile";
                HardwareInspector.Validate(host.hotasProfile);

                // Calibration: rest with a small wobble, then sweep.
                host.demoValues["0:Axis1"] = 140;
                dialog.BeginCalibration();
                // Rest feed: (i % 5 - 2) cycles through -2..2, so readings swing from 80 to 200
                // around 140 for exactly the 60 rest ticks.
                for (int i = 0; i < 60; i++) { host.demoValues["0:Axis1"] = 140 + (i % 5 - 2) * 30; dialog.Tick(); }
                if (dialog.calibrating != "sweep") return "FAIL: calibration did not move on to the sweep";
                // Sweep: i/12 reaches about 12.4 radians, nearly two sine cycles, so readings come
                // within a few counts of ±30000 inside the 150 sweep ticks.
                for (int i = 0; i < 150; i++) { host.demoValues["0:Axis1"] = (int)(Math.Sin(i / 12.0) * 30000); dialog.Tick(); }
                if (dialog.calibrating != null) return "FAIL: calibration did not finish";
                // Expects sweep ends within 1000 of ±30000, a centre within 100 of 140, and a
                // noise figure of at least 100 from the wobble.
                if (!pitch.Shape.Calibrated || pitch.Shape.CalMin > -29000 || pitch.Shape.CalMax < 29000 || Math.Abs(pitch.Shape.CalCenter - 140) > 100 || pitch.Shape.Noise < 100)
                    return "FAIL: calibration values are wrong (" + pitch.Shape.CalMin + "/" + pitch.Shape.CalCenter + "/" + pitch.Shape.CalMax + ")";
                HardwareInspector.Validate(host.hotasProfile);
                dialog.deadzone.Value = 0;
                // With this run's lastResult usable, the recommendation must lift the dead zone
                // from 0 to at least 2%.
                dialog.UseRecommended();
                if (dialog.deadzone.Value < 2) return "FAIL: the recommended dead zone was not used";
                dialog.ResetCalibration();
                if (pitch.Shape.Calibrated) return "FAIL: reset did not clear the calibration";
                // Shape must be null afterwards, which shows that ResetAxis drops the stored shape
                // rather than writing defaults into it.
                dialog.ResetAxis();
                if (pitch.Shape != null || pitch.Invert) return "FAIL: reset axis did not restore the defaults";
                // Game mode: one dead zone for every axis, recommended from a new calibration.
                dialog.SetMode("Game");
                // ResetCalibration cleared lastResult and ResetAxis cleared the shape, so no
                // measurement is left and UseRecommended must throw.
                bool refused = false;
                try { dialog.UseRecommended(); } catch (InvalidOperationException) { refused = true; }
                if (!refused) return "FAIL: a recommendation without a measurement should be refused";
                host.deadzone.Value = 0;
                dialog.BeginCalibration();
                // A wider wobble, 60..220, for the second calibration.
                for (int i = 0; i < 60; i++) { host.demoValues["0:Axis1"] = 140 + (i % 5 - 2) * 40; dialog.Tick(); }
                for (int i = 0; i < 150; i++) { host.demoValues["0:Axis1"] = (int)(Math.Sin(i / 12.0) * 30000); dialog.Tick(); }
                // In Game mode the result raises the host's shared dead zone from 0.
                dialog.UseRecommended();
                if (host.deadzone.Value < 2) return "FAIL: the game's dead zone was not set";
                host.demoValues["0:Axis1"] = -24000;
                dialog.SetMode("Precision");
                // Cleared directly rather than through SetMode, so no save or redraw follows.
                host.hotasProfile.AxisMode = null;
                return null;
            }
        }

        /// <summary>
        /// Clears shape and invert on the binding, so the next Shape(false) returns the 2% or 5%
        /// default. lastResult stays, so UseRecommended can still use this session's calibration.
        /// </summary>
        private void ResetAxis()
        {
            FlightAxisBinding binding = Binding;
            binding.Shape = null;
            binding.Invert = false;
            host.SaveHotasWorkingProfile();
            LoadAxis();
            calNote.Text = "This axis is back to its defaults.";
        }
    }
}
