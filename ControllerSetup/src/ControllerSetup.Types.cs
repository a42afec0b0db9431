/*
 * Declares nested helper types of the ControllerSetup form: plain property bags for profiles
 * (WheelProfile, ProfileMacro), the ButtonAction list item, and small holder classes whose methods
 * act as event handlers, predicates or worker callbacks for the tap/hold editor, the axis dialog,
 * profile stress checks and the updater. HoldEditor moves state both ways between its controls and
 * the form's tapActions, holdActions and hold flags. LoadFromForm pushes form state into the
 * controls with the loading flag raised, so Capture ignores the change events this causes. Capture
 * copies the controls back. UpdateJob runs off the UI thread and sends every UI change through
 * BeginInvoke. FlightDevice, outside the form, formats a joystick for display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

partial class ControllerSetup : Form {
    public sealed partial class ProfileMacro {
        public string action { get; set; }
        public string argument { get; set; }
    }

    /// <summary>
    /// Flat settings record with no logic; unset ints read as zero, unset bools as false, and unset
    /// arrays and strings as null.
    /// </summary>
    public sealed class WheelProfile {
        public int version { get; set; }
        public string game { get; set; }
        public int[][] layouts { get; set; }
        public ProfileMacro[] macros { get; set; }
        public string fontSize { get; set; }
        public bool fontBold { get; set; }
        public string flightAxes { get; set; }
        public int lookHoldMs { get; set; }
        public bool lookEnabled { get; set; }
        public bool cameraEnabled { get; set; }
        public bool holdEnabled { get; set; }
        public int holdMs { get; set; }
        public bool r3MouseHoldEnabled { get; set; }
        public bool rbModeHoldEnabled { get; set; }
        public bool l3GunHoldEnabled { get; set; }
        public bool lbTorpedoHoldEnabled { get; set; }
        public string[] holdBindings { get; set; }
        public string[] tapBindings { get; set; }
        public string[] customAxes { get; set; }
        public bool[] customInvert { get; set; }
        public string mode { get; set; }
        public int sensitivity { get; set; }
        public int deadzone { get; set; }
        public bool mouseFlight { get; set; }
        public int controllerSlot { get; set; }
    }

    /// <summary>
    /// Immutable combo box item; ToString returns Caption, so the combo shows the caption. Held
    /// marks an action that fills the hold layer itself: RefreshHolds disables the matching hold
    /// combo and Capture stores "none" for it.
    /// </summary>
    private sealed class ButtonAction {
        public readonly string Id, Caption; public readonly bool Held;
        public ButtonAction(string id, string caption, bool held = false) { Id = id; Caption = caption; Held = held; }
        public override string ToString() { return Caption; }
    }

    /// <summary>Every row the HOTAS inventory can be mapped to: the native axes, every
    /// bindable button in every category, then the virtual controls, once each.</summary>
    private IEnumerable<HotasRow> HotasRows() {
        foreach (string name in HotasAxisNames)
            yield return new HotasRow { Group = HotasModel.Group.NativeAxis, Name = name, Label = "GAME  /  Flight axes" };
        // Categories come out in HotasCategories order, and each action is yielded under its own
        // category; an action whose category is not in HotasCategories is never yielded.
        foreach (string category in HotasCategories)
            foreach (var action in HotasButtonActions.Where(p => HotasCategory(p.Key) == category))
                yield return new HotasRow { Group = HotasModel.Group.NativeAction, Name = action.Key, Label = "GAME  /  " + category };
        foreach (string control in HotasPad.WheelOnlyControls.Concat(HotasPad.ButtonBits.Keys))
            yield return new HotasRow { Group = HotasModel.Group.Virtual, Name = control, Label = "FLIGHT CONTROL  /  Wheels, menus and buttons" };
        foreach (string control in HotasPad.AnalogControls)
            yield return new HotasRow { Group = HotasModel.Group.Virtual, Name = control, Label = "FLIGHT CONTROL  /  Triggers and sticks" };
    }

    /// <summary>
    /// serializer must be assigned before Check is called.
    /// </summary>
    private sealed class ProfileProbe
    {
        public System.Web.Script.Serialization.JavaScriptSerializer serializer;

        public string Check(string label, HardwareProfile p)
        {
            // A GUID in the file name gives each check its own temp file.
            string path = Path.Combine(Path.GetTempPath(), "stress-" + Guid.NewGuid().ToString("N") + ".fchotas");
            File.WriteAllText(path, serializer.Serialize(p));
            try
            {
                using (ControllerSetup f = new ControllerSetup())
                {
                    f.StartPosition = FormStartPosition.Manual;
                    // Showing the form far off screen and out of the taskbar keeps it from
                    // appearing while it runs its normal startup.
                    f.Location = new System.Drawing.Point(-2000, -2000);
                    f.ShowInTaskbar = false;
                    f.Show();
                    // Stopped after Show so the HOTAS timer does not tick while the profile is
                    // being read.
                    f.hotasTimer.Stop();
                    // Any exception from ReadHotasProfile counts as a refusal, and its message is
                    // added to the label; the using block disposes the form in both cases.
                    try { f.ReadHotasProfile(path); return label + ": accepted"; }
                    catch (Exception e) { f.Close(); return label + ": refused (" + e.Message + ")"; }
                }
            }
            finally { try { File.Delete(path); } catch { } }
        }

    }

    private sealed class StressBindings
    {
        /// <summary>
        /// cursor is shared across all devices and advances on every NextButton call.
        /// </summary>
        public ControllerSetup.ProfileProbe probe;
        public StressDevice[] list;
        public List<HardwareDevice> inventories;
        public HardwareProfile profile;
        public int cursor;
        public int axisDev;

        /// <summary>One inventory button, preferring to hand it out in report order, every button of a
        /// device before repeating any of them.</summary>
        public FlightAxisBinding NextButton(int device)
        {
            HardwareDevice inv = inventories[device];
            // With list[device].Buttons = 3, cursor values 0,1,2,3 pick button positions 0,1,2,0.
            // Math.Max(1, …) prevents a modulo by zero when Buttons is 0. If the inventory has
            // fewer buttons than that count, ElementAtOrDefault returns null and so does the
            // method.
            HardwareInput button = inv.Inputs.Where(x => x.Kind == "Button")
                .ElementAtOrDefault(cursor++ % Math.Max(1, list[device].Buttons));
            return button == null ? null : new FlightAxisBinding { DeviceIndex = device, InputIndex = button.Index, Kind = "Button" };
        }

        public bool IsFreeAxis(HardwareInput x)
        {
            // The device checked is axisDev modulo min(list.Length, 4); for example, axisDev 5
            // with 3 devices checks device 2. list must not be empty, or the modulo divides by
            // zero.
            return x.Kind == "Axis" && !profile.FlightAxes.Values.Any(y =>
                y.DeviceIndex == axisDev % Math.Min(list.Length, 4) && y.InputIndex == x.Index);
        }
    }
    private sealed class BindingMatch
    {
        public ProfileProbe probe;
        public StressBindings stress;
        public FlightAxisBinding binding;
        /// <summary>
        /// Compares device and input index only; Kind is ignored.
        /// </summary>
        public bool Matches(FlightAxisBinding x)
        {
            return x.DeviceIndex == binding.DeviceIndex && x.InputIndex == binding.InputIndex;
        }
    }
    /// <summary>
    /// holds[i] is null for tap buttons that have no hold slot. The On… handlers only forward to
    /// the refresh, refreshDuration and capture delegates, which must be assigned before any event
    /// fires.
    /// </summary>
    private sealed class HoldEditor
    {
        public ControllerSetup form;
        public ComboBox[] taps, holds;
        public CheckBox useHolds, r3Default, rbDefault, l3Default, lbDefault;
        public NumericUpDown duration;
        public Action refresh, refreshDuration, capture;
        public bool loading;

        public void RefreshHolds()
        {
            for (int i = 0; i < TapButtons.Length; i++)
                if (holds[i] != null) { ButtonAction a = taps[i].SelectedItem as ButtonAction; holds[i].Enabled = useHolds.Checked && a != null && !a.Held; }
        }

        public void OnTapChanged(object sender, EventArgs e)
        {
            refresh();
        }

        public void OnUseHoldsChanged(object sender, EventArgs e)
        {
            refresh();
        }

        public void RefreshDuration()
        {
            // The duration applies to the custom hold layer and to each default hold, so it stays
            // editable while any one of them is on.
            duration.Enabled = useHolds.Checked || r3Default.Checked || rbDefault.Checked || l3Default.Checked || lbDefault.Checked;
        }
        public void OnHoldsToggled(object sender, EventArgs e)
        {
            refreshDuration();
        }

        public void OnR3Toggled(object sender, EventArgs e)
        {
            refreshDuration();
        }

        public void OnRbToggled(object sender, EventArgs e)
        {
            refreshDuration();
        }

        public void OnL3Toggled(object sender, EventArgs e)
        {
            refreshDuration();
        }

        public void OnLbToggled(object sender, EventArgs e)
        {
            refreshDuration();
        }

        public void ResetDefaults()
        {
            for (int i = 0; i < TapButtons.Length; i++)
            {
                // If a default id is missing from ButtonActions, FindIndex returns -1, which
                // clears the selection.
                taps[i].SelectedIndex = Array.FindIndex(ButtonActions, a => a.Id == DefaultTapActions[i]);
                if (holds[i] != null) holds[i].SelectedIndex = 0;
            }
            useHolds.Checked = false;
            r3Default.Checked = rbDefault.Checked = l3Default.Checked = lbDefault.Checked = true;
            // Setting a NumericUpDown value outside its Minimum..Maximum throws.
            duration.Value = 450;
        }
        public void Capture()
        {
            // Skips writes caused by LoadFromForm filling the controls.
            if (loading) return;
            for (int i = 0; i < TapButtons.Length; i++)
            {
                // Every tap combo must have a selection here, because a.Id is read without a null
                // check.
                ButtonAction a = (ButtonAction)taps[i].SelectedItem;
                form.tapActions[i] = a.Id;
                // The hold slot is the tap button's position in HoldButtons; for example, a tap
                // button at HoldButtons index 2 writes holdActions[2], and a tap button absent
                // from HoldButtons writes no hold action.
                int h = Array.IndexOf(HoldButtons, TapButtons[i]);
                if (h >= 0) form.holdActions[h] = a.Held ? "none" : ((ButtonAction)holds[i].SelectedItem).Id;
            }
            form.holdEnabled = useHolds.Checked;
            form.r3MouseHoldEnabled = r3Default.Checked;
            form.rbModeHoldEnabled = rbDefault.Checked;
            form.l3GunHoldEnabled = l3Default.Checked;
            form.lbTorpedoHoldEnabled = lbDefault.Checked;
            // The decimal value is truncated to whole milliseconds.
            form.holdLayerMs = (int)duration.Value;
        }
        public void OnTapSelected(object sender, EventArgs e)
        {
            capture();
        }

        public void OnHoldSelected(object sender, EventArgs e)
        {
            capture();
        }

        public void OnDurationChanged(object sender, EventArgs e)
        {
            capture();
        }
        public void LoadFromForm()
        {
            loading = true;
            try
            {
                for (int i = 0; i < TapButtons.Length; i++)
                {
                    taps[i].SelectedIndex = Array.FindIndex(ButtonActions, a => a.Id == form.tapActions[i]);
                    if (holds[i] != null)
                    {
                        int h = Array.IndexOf(HoldButtons, TapButtons[i]);
                        // Math.Max(0, …) falls back to the first hold item when the stored id is
                        // not in that combo.
                        holds[i].SelectedIndex = Math.Max(0, holds[i].Items.Cast<ButtonAction>().ToList().FindIndex(a => a.Id == form.holdActions[h]));
                    }
                }
                useHolds.Checked = form.holdEnabled;
                r3Default.Checked = form.r3MouseHoldEnabled;
                rbDefault.Checked = form.rbModeHoldEnabled;
                l3Default.Checked = form.l3GunHoldEnabled;
                lbDefault.Checked = form.lbTorpedoHoldEnabled;
                duration.Value = form.holdLayerMs;
                // Called once after every value is set, so the enabled states match the loaded
                // data.
                refresh(); refreshDuration();
            }
            finally { loading = false; }
        }

    }

    private sealed class TapMatch
    {
        public ControllerSetup.HoldEditor editor;
        public int i;

        /// <summary>
        /// Predicates bound to tap index i, used to find the combo item for the current or the
        /// default action.
        /// </summary>
        public bool MatchesCurrent(ControllerSetup.ButtonAction a)
        {
            return a.Id == editor.form.tapActions[i];
        }

        public bool MatchesDefault(ControllerSetup.ButtonAction a)
        {
            return a.Id == ControllerSetup.DefaultTapActions[i];
        }

    }

    private sealed class HoldMatch
    {
        public ControllerSetup.TapMatch tap;
        public ControllerSetup.HoldEditor editor;
        public int hi;

        /// <summary>
        /// Bound to hold slot hi in the form's holdActions.
        /// </summary>
        public bool MatchesCurrent(ControllerSetup.ButtonAction a)
        {
            return a.Id == editor.form.holdActions[hi];
        }

    }

    private sealed class DialogHost
    {
        public Form dialog;

        public void Cancel()
        {
            // Setting DialogResult on a modal form closes it.
            dialog.DialogResult = DialogResult.Cancel;
        }
    }

    private sealed class AxisEditor
    {
        public ControllerSetup.DialogHost host;
        public ComboBox[] sources;
        public CheckBox[] inverts;

        public void ResetDefaults()
        {
            for (int i = 0; i < 4; i++)
            {
                // Only the first four sources and inverts are reset. A default missing from
                // AxisSources gives -1 and clears the selection.
                sources[i].SelectedIndex = Array.IndexOf(ControllerSetup.AxisSources, ControllerSetup.DefaultCustomAxes[i]);
                inverts[i].Checked = false;
            }
        }
        public void Accept()
        {
            // Each source combo needs a selection; an index of -1 would fail the array lookup.
            string[] axes = sources.Select(s => ControllerSetup.AxisSources[s.SelectedIndex]).ToArray();
            bool[] inv = inverts.Select(c => c.Checked).ToArray();
            // On a validation error the message is shown and DialogResult is left unset, so the
            // dialog stays open for correction.
            try { ControllerSetup.ValidateAxes(axes, inv); }
            catch (Exception ex) { MessageBox.Show(host.dialog, ex.Message, host.dialog.Text); return; }
            host.dialog.DialogResult = DialogResult.OK;
        }
    }

    private sealed class UpdateJob
    {
        public UpdateInfo info;
        public string title;
        public ControllerSetup form;

        /// <summary>
        /// The signature fits a WaitCallback; state is not read.
        /// </summary>
        public void Run(object state)
        {
            string setup = null, error = null;
            // Each progress step is shown in the window title through BeginInvoke, since this code
            // is not on the UI thread.
            try { setup = Updater.DownloadAndExtract(info, step => form.BeginInvoke((Action)(() => form.Text = step))); }
            catch (Exception ex) { error = ex.Message; }
            form.BeginInvoke((Action)(() =>
            {
                // The form is re-enabled and its title restored whether or not the update
                // succeeded.
                form.Enabled = true; form.Text = title;
                // After a failure the form stays open; only the success path continues to Explorer
                // and closes it.
                if (error != null) { MessageBox.Show(form, "The update was not installed.\r\n\r\n" + error, "Update Flight Control"); return; }
                Updater.ShowInExplorer(setup);
                MessageBox.Show(form, "Flight Control " + info.Version + " was downloaded and matches its published SHA-256.\r\n\r\nFile Explorer shows its Setup.exe. This window closes now; run that Setup.exe and choose Install / Repair.",
                    "Update Flight Control");
                form.Close();
            }));
        }
    }
}
internal sealed class FlightDevice {
    public int Id, PlayerIndex;
    public string Guid, Name;
    /// <summary>
    /// Id 3 with PlayerIndex -1 gives "Name  /  SDL 3"; PlayerIndex 0 appends "  /  XInput 0". A
    /// null Name shows as "Unknown joystick".
    /// </summary>
    public override string ToString() { return (Name ?? "Unknown joystick") + "  /  SDL " + Id + (PlayerIndex >= 0 ? "  /  XInput " + PlayerIndex : ""); }
}
