/*
 * Runs the controller-assignment tab: a filterable list of actions, a bar of device chips, and a
 * canvas diagram of the controller being viewed. Each call to HotasTick polls the hardware session
 * and feeds every input of every connected matched device into an InputCapture. Once the same
 * unambiguous candidate holds for enough ticks, it is either reported (probe mode) or stored
 * through AcceptCandidate. Stored edits go through AfterHotasChange, which saves the working
 * profile and redraws the list, canvas labels and status. hotasView indexes both
 * hotasProfile.Devices and hotasMatches, and ApplyHotasProfile checks conflicts, connections and
 * GUID uniqueness before writing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static FlightDevices;

internal partial class ControllerSetup : Form {
    /// <summary>
    /// Refills the action list from HotasRows. A row is kept if the filter text appears,
    /// case-insensitively, in either its title or its binding description. Group banners are added
    /// lazily, so a group whose rows are all filtered out leaves no banner behind.
    /// </summary>
    void RebuildHotasList()
    {
        if (hotasList == null) return;                     // nothing set up yet
        // A null selection gives a key that no row matches, unless HotasRowKey maps null to a real
        // row key; otherwise the row with the same key is selected again after the rebuild.
        string selected = HotasRowKey(SelectedHotasRow()); // keep the pilot's place
        string filter = (hotasFilter.Text ?? "").Trim();   // what they are hunting for
        hotasList.BeginUpdate();
        hotasList.Items.Clear();
        string label = null; ListViewItem banner = null;   // banner goes in above the
        foreach (HotasRow row in HotasRows()) {            // first item of its group
            string name = HotasRowTitle(row);
            FlightAxisBinding bound = HotasBinding(row);
            string described = bound == null ? "—" : HotasModel.Describe(hotasProfile, bound, row.Group);
            // An empty filter skips this test, so every row is listed.
            if (filter.Length > 0 && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                && described.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // The banner is created here but only added in front of the first item that passes the
            // filter, so it always sits directly above its group.
            if (row.Label != label) {
                label = row.Label; banner = new ListViewItem(new[] { "— " + row.Label.ToUpperInvariant() + " —", "" });
                banner.ForeColor = Color.FromArgb(150, 134, 60); banner.BackColor = Color.FromArgb(18, 18, 8);
            }
            if (banner != null) { hotasList.Items.Add(banner); banner = null; }
            ListViewItem item = new ListViewItem(new[] { name, described });
            item.Tag = row;
            // Bound rows are drawn green and unbound rows in the default ink, so gaps in the list
            // stand out.
            item.ForeColor = bound == null ? Ink : Color.FromArgb(102, 231, 82);
            hotasList.Items.Add(item);
            // Setting Selected here, inside BeginUpdate, restores the earlier choice;
            // ShowHotasSelection then reads it at the end.
            if (HotasRowKey(row) == selected) item.Selected = true;
        }
        hotasList.EndUpdate();
        FitHotasColumns();
        ShowHotasSelection();
    }

    /// <summary>
    /// The banner items have no HotasRow tag, so selecting a banner yields null, just as no
    /// selection does.
    /// </summary>
    HotasRow SelectedHotasRow()
    {
        return hotasList == null || hotasList.SelectedItems.Count == 0
            ? null : hotasList.SelectedItems[0].Tag as HotasRow;
    }

    /// <summary>
    /// Shows the chosen action's details, enables Invert only for axis bindings, and highlights the
    /// bound control on the canvas.
    /// </summary>
    void ShowHotasSelection()
    {
        HotasRow row = SelectedHotasRow();
        FlightAxisBinding binding = row == null ? null : HotasBinding(row);
        if (row == null) {
            hotasDetail.Text = "Choose an action on the list.";
        } else {
            hotasDetail.Text = HotasRowTitle(row) + "\n"
                + (binding == null ? "Not assigned yet." : HotasModel.Describe(hotasProfile, binding, row.Group))
                + FlightMeaning(row);
        }

        // Invert only has meaning when the model classes this binding as an axis; for buttons and
        // hats it is disabled and shown unchecked.
        bool axis = binding != null && HotasModel.KindOf(row.Group, binding) == "Axis";
        // hotasLoading is raised around the checkbox change so that ToggleInvert, which returns
        // early while it is set, does not write this programmatic change back into the binding.
        hotasLoading = true; hotasInvert.Enabled = axis; hotasInvert.Checked = axis && binding.Invert; hotasLoading = false;
        hotasCanvas.HighlightKey = binding == null ? null : CanvasKey(binding, row.Group);
        hotasCanvas.Invalidate();

        // follow the selected control to its controller
        if (binding != null && binding.DeviceIndex != hotasView
            && hotasProfile != null && binding.DeviceIndex < hotasProfile.Devices.Count
            && hotasListening == null && !hotasProbing) {
            // The view only jumps to another device when it is not listening or probing; during
            // capture, HotasTick moves the view itself to wherever input arrives.
            hotasView = binding.DeviceIndex;
            BuildHotasDeviceBar();
            ShowHotasDevice();
        }
    }

    /// <summary>
    /// Builds the extra line for Virtual rows that explains what the control does in flight.
    /// TapButtons/tapActions and HoldButtons/holdActions are treated as parallel arrays matched by
    /// position.
    /// </summary>
    string FlightMeaning(HotasRow row)
    {
        if (row.Group != HotasModel.Group.Virtual) return "";
        if (row.Name == "Wheel select" || row.Name == "Wheel cancel")
            return Environment.NewLine + "pair with Right/Left trigger to fire";
        if (row.Name == "Wheel step clockwise" || row.Name == "Wheel step counter-clockwise")
            return Environment.NewLine + "encoder: one button per direction";
        int i = Array.IndexOf(TapButtons, row.Name);
        if (i < 0) return "";
        // If no ButtonAction has the stored id, the raw id is shown instead of a caption.
        ButtonAction tap = Array.Find(ButtonActions, a => a.Id == tapActions[i]);
        int h = Array.IndexOf(HoldButtons, row.Name);
        ButtonAction hold = h < 0 ? null : Array.Find(ButtonActions, a => a.Id == holdActions[h]);
        // A hold action whose id is "none" is left out, so only a real hold job is mentioned.
        return Environment.NewLine + "In flight: " + (tap == null ? tapActions[i] : tap.Caption)
            + (hold != null && hold.Id != "none" ? ", hold: " + hold.Caption : "");
    }

    /// <summary>
    /// Builds the key the canvas uses to find a control, for example "Hat:0:&lt;direction&gt;" for
    /// a hat or "Button:3" for button 3. Any kind other than Hat or Button is keyed as
    /// "Axis:&lt;index&gt;".
    /// </summary>
    static string CanvasKey(FlightAxisBinding binding, HotasModel.Group group)
    {
        string kind = HotasModel.KindOf(group, binding);
        if (kind == "Hat") return "Hat:" + binding.InputIndex + ":" + binding.Direction;
        return (kind == "Button" ? "Button" : "Axis") + ":" + binding.InputIndex;
    }

    /// <summary>
    /// Wired to the Invert checkbox; it changes the selected binding in place and then saves and
    /// redraws.
    /// </summary>
    void ToggleInvert()
    {
        if (hotasLoading) return;
        HotasRow row = SelectedHotasRow(); FlightAxisBinding binding = row == null ? null : HotasBinding(row);
        if (binding == null) return;
        binding.Invert = hotasInvert.Checked;              // saved straight away
        AfterHotasChange();
    }

    /// <summary>
    /// Calls HotasSet with false, and only saves and redraws when an entry was actually removed; a
    /// null section or an unbound row does nothing.
    /// </summary>
    void ClearSelected()
    {
        HotasRow row = SelectedHotasRow();
        if (row == null) return;
        Dictionary<string, FlightAxisBinding> section = HotasSet(row.Group, false);
        if (section != null && section.Remove(row.Name)) AfterHotasChange();
    }

    /// <summary>
    /// Saving runs first, so the list, canvas and status that follow always reflect data that is
    /// already stored.
    /// </summary>
    void AfterHotasChange()
    {
        SaveHotasWorkingProfile();
        RebuildHotasList();
        RefreshHotasCanvasLabels();
        RefreshHotasStatus();
    }

    /// <summary>
    /// Rebuilds one chip per profile device. It is called again whenever hotasView changes, so
    /// TabLook can mark the current chip.
    /// </summary>
    void BuildHotasDeviceBar()
    {
        hotasDeviceBar.SuspendLayout();
        // The old chips and their fonts are released, not only removed.
        foreach (Control old in hotasDeviceBar.Controls.Cast<Control>().ToList()) using (old.Font) old.Dispose();
        int count = hotasProfile == null ? 0 : hotasProfile.Devices.Count;
        // Wrap into rows rather than shrinking or scrolling.
        int areaWidth = hotasDeviceBar.ClientSize.Width > 50 ? hotasDeviceBar.ClientSize.Width : 560;
        // The chip width is clamped to between 130 and 250 px. For example, 3 devices in the 560
        // px fallback width give (560 − 24) / 3 = 178. With no devices the divisor is 1, so the
        // width clamps to 250.
        chipWidth = Math.Max(130, Math.Min(250, (areaWidth - 8 * count) / Math.Max(count, 1)));
        if (hotasProfile != null) for (int i = 0; i < hotasProfile.Devices.Count; i++) {
            // The loop index is copied into index so that each click and menu handler keeps its
            // own device number instead of sharing the loop variable.
            int index = i;
            Button chip = ActionButton(DeviceChipText(i), () => {
                hotasView = index; BuildHotasDeviceBar(); ShowHotasDevice();
            });
            chip.AutoSize = false; chip.Width = chipWidth; chip.Height = 32;
            chip.Dock = DockStyle.None; chip.Tag = i;
            chip.Font = new Font("Consolas", 9f, FontStyle.Bold);
            TabLook(chip, i == hotasView);
            // A right-click offers every device in the live session as the controller for this
            // profile slot. An exception from RemapHotasDevice is shown as a notice rather than
            // thrown.
            chip.MouseUp += (sender, e) => {
                if (e.Button != MouseButtons.Right || hotasSession == null) return;
                ContextMenuStrip menu = new ContextMenuStrip();
                // Released once closed, after the chosen item has run.
                menu.Closed += delegate { BeginInvoke((Action)menu.Dispose); };
                foreach (HardwareSession.Device other in hotasSession.Devices) {
                    HardwareSession.Device chosen = other;
                    menu.Items.Add("Use " + chosen.Inventory.Name + " here", null, (s, a) => {
                        try { RemapHotasDevice(index, chosen); } catch (Exception ex) { hotasNotice = ex.Message; RefreshHotasStatus(); }
                    });
                }
                // With no session devices, a single disabled item explains why the menu is empty.
                if (menu.Items.Count == 0) menu.Items.Add("No controller connected").Enabled = false;
                menu.Show(chip, e.Location);
            };
            hotasDeviceBar.Controls.Add(chip);
        }
        hotasDeviceBar.ResumeLayout();
    }

    /// <summary>
    /// Builds a chip caption: a filled dot when the matched device is connected and a hollow dot
    /// otherwise, then the name, trimmed to fit the chip, plus any twin suffix.
    /// </summary>
    string DeviceChipText(int i)
    {
        HardwareDevice device = hotasProfile.Devices[i];
        bool online = i < hotasMatches.Count && hotasMatches[i] != null && hotasMatches[i].Connected;
        // about 7px per character at 9pt bold, minus the chip's own padding
        int room = Math.Max(10, (chipWidth - 34) / 7);
        string twin = HotasModel.TwinSuffix(hotasProfile, i);
        room = Math.Max(8, room - twin.Length);
        string title = device.Name.Length > room ? device.Name.Substring(0, room - 1) + "…" : device.Name;
        return (online ? "● " : "○ ") + title + twin;
    }

    /// <summary>
    /// Points the canvas at the viewed device. It creates that device's DeviceLayout on first view,
    /// so the canvas always edits a layout that is stored in the profile.
    /// </summary>
    void ShowHotasDevice()
    {
        // An out-of-range hotasView leaves the canvas with no device and no arrangement instead of
        // throwing.
        HardwareDevice device = hotasProfile != null && hotasView < hotasProfile.Devices.Count
            ? hotasProfile.Devices[hotasView] : null;
        hotasCanvas.Device = device;
        if (device != null) {
            if (hotasProfile.Layouts == null) hotasProfile.Layouts = new List<DeviceLayout>();
            DeviceLayout found = hotasProfile.Layouts.Find(l => l.DeviceIndex == hotasView);
            if (found == null) { found = new DeviceLayout { DeviceIndex = hotasView, Widgets = new List<LayoutWidget>() }; hotasProfile.Layouts.Add(found); }
            hotasCanvas.Arrangement = found;
        } else hotasCanvas.Arrangement = null;
        hotasCanvas.Online = device != null && hotasView < hotasMatches.Count
            && hotasMatches[hotasView] != null && hotasMatches[hotasView].Connected;
        hotasCanvas.Rebuild();
        RefreshHotasCanvasLabels();
    }

    /// <summary>
    /// Reads one input of the viewed device for the canvas. It returns 0 when the device is
    /// unmatched, disconnected or lacks that input. A raw 0 with a recent pulse becomes 1, so a
    /// short press still shows.
    /// </summary>
    int ReadHotasInput(string kind, int index)
    {
        if (hotasView >= hotasMatches.Count || hotasMatches[hotasView] == null) return 0;
        HardwareSession.Device picked = hotasMatches[hotasView];
        HardwareInput input = picked.Inventory.Inputs.Find(i => i.Kind == kind && i.Index == index);
        if (input == null || !picked.Connected) return 0;
        int value = picked.ReadRaw(input);
        return value == 0 && picked.RecentPulse(input) ? 1 : value;
    }

    /// <summary>
    /// Collects, for the viewed device only, the action names bound to each canvas key. When
    /// several actions share one physical control, their names are joined with ", ", for example
    /// "Gear, Flaps".
    /// </summary>
    void RefreshHotasCanvasLabels()
    {
        Dictionary<string, string> labels = new Dictionary<string, string>();
        if (hotasProfile != null) foreach (KeyValuePair<HotasModel.Group, Dictionary<string, FlightAxisBinding>> section in HotasModel.Groups(hotasProfile))
            if (section.Value != null) foreach (KeyValuePair<string, FlightAxisBinding> entry in section.Value) {
                FlightAxisBinding b = entry.Value;
                if (b.DeviceIndex != hotasView) continue;
                string key = CanvasKey(b, section.Key);
                // Virtual entries are stored under internal names, so they are passed through
                // HotasRowTitle to get the same title the list shows.
                string name = section.Key == HotasModel.Group.Virtual
                    ? HotasRowTitle(new HotasRow { Group = section.Key, Name = entry.Key }) : entry.Key;
                string existing;
                labels[key] = labels.TryGetValue(key, out existing) ? existing + ", " + name : name;
            }
        hotasCanvas.Labels = labels;
        hotasCanvas.Invalidate();
    }

    /// <summary>
    /// Saves the chosen picture's file path in the layout, not the image itself, then rebuilds the
    /// canvas and saves.
    /// </summary>
    void ChooseHotasBackground()
    {
        if (hotasCanvas.Arrangement == null) throw new InvalidOperationException("Scan your controllers first.");
        OpenFileDialog dialog = new OpenFileDialog {
            Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Choose a picture of this controller"
        };
        using (dialog) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            hotasCanvas.Arrangement.BackgroundImage = dialog.FileName;
            hotasCanvas.Rebuild();
            SaveHotasWorkingProfile();
        }
    }

    /// <summary>
    /// Clears the picture, asks the canvas to reset its widget layout, and saves the result.
    /// </summary>
    void ResetHotasLayout()
    {
        if (hotasCanvas.Arrangement == null) return;
        hotasCanvas.Arrangement.BackgroundImage = null;
        hotasCanvas.ResetLayout();
        SaveHotasWorkingProfile();
    }

    /// <summary>
    /// Acts as a toggle: while listening or probing it cancels. Otherwise it requires a selected
    /// row and at least one connected matched device before listening starts.
    /// </summary>
    void ToggleListening()
    {
        if (hotasListening != null || hotasProbing) { StopListening(); RefreshHotasStatus(); return; }
        HotasRow row = SelectedHotasRow();
        if (row == null) throw new InvalidOperationException("Choose an action on the list first.");
        if (hotasSession == null || hotasMatches.All(m => m == null || !m.Connected))
            throw new InvalidOperationException("No controller is connected. Plug it in and press Scan controllers.");
        StartListening(row);
    }

    /// <summary>
    /// Native axes accept only axis motion, and analog virtual actions accept any input. Everything
    /// else listens for digital presses only.
    /// </summary>
    InputCapture.Mode CaptureMode(HotasRow row)
    {
        if (row.Group == HotasModel.Group.NativeAxis) return InputCapture.Mode.Axis;
        if (row.Group == HotasModel.Group.Virtual && HotasPad.IsAnalog(row.Name))
            return InputCapture.Mode.Any;
        return InputCapture.Mode.Digital;
    }

    /// <summary>
    /// Resets the stability counters and the tick count so that an earlier capture cannot carry
    /// over into this one. It also clears hotasNotice, which AcceptCandidate relies on restoring.
    /// </summary>
    void StartListening(HotasRow row)
    {
        hotasListening = row; hotasProbing = false;
        hotasCapture = new InputCapture(CaptureMode(row), row.Group != HotasModel.Group.NativeAxis);
        hotasStableKey = null; hotasStable = 0; hotasListenTicks = 0; hotasNotice = null;
        hotasAssign.Text = "Cancel";
        RefreshHotasStatus();
    }

    /// <summary>
    /// Probing captures any input only to report it, without storing a binding; StopListening first
    /// drops any listen that is in progress.
    /// </summary>
    void StartProbe()
    {
        if (hotasSession == null || hotasMatches.All(m => m == null || !m.Connected))
            throw new InvalidOperationException("No controller is connected. Plug it in and press Scan controllers.");
        StopListening();
        hotasProbing = true; hotasCapture = new InputCapture(InputCapture.Mode.Any, true);
        hotasStableKey = null; hotasStable = 0; hotasListenTicks = 0;
        hotasAssign.Text = "Cancel";
        RefreshHotasStatus();
    }

    /// <summary>
    /// Clears every capture mode at once; HotasTick does nothing further while hotasCapture is
    /// null.
    /// </summary>
    void StopListening()
    {
        hotasListening = null; hotasProbing = false; hotasCapture = null;
        if (hotasAssign != null) hotasAssign.Text = "Assign: press a control";
    }

    /// <summary>
    /// Called repeatedly: it polls hardware, refreshes the chip captions and canvas, and drives the
    /// active capture.
    /// </summary>
    void HotasTick()
    {
        if (hotasSession != null) hotasSession.Poll();
        // keep the device chips honest in place
        if (hotasDeviceBar != null) foreach (Control chip in hotasDeviceBar.Controls) {
            // Chip captions are only reassigned when they differ, which avoids needless repaints
            // on every tick.
            int i = (int)chip.Tag; string want = DeviceChipText(i);
            if (chip.Text != want) chip.Text = want;
        }

        // Assumes hotasView is not negative; an index past the end of hotasMatches shows the
        // canvas as offline.
        HardwareSession.Device viewed = hotasView < hotasMatches.Count ? hotasMatches[hotasView] : null;
        bool viewedOnline = viewed != null && viewed.Connected;
        if (hotasCanvas.Online != viewedOnline) hotasCanvas.Online = viewedOnline;
        hotasCanvas.Invalidate();                         // the diagram lives all the time
        if (hotasCapture == null) return;

        hotasListenTicks++;
        // NextTick, Feed for every input, then Settle and Best form one sampling round; Best is
        // only read after the whole round has been fed.
        hotasCapture.NextTick();
        for (int d = 0; d < hotasMatches.Count; d++) {
            HardwareSession.Device picked = hotasMatches[d];
            if (picked == null || !picked.Connected) continue;
            foreach (HardwareInput input in picked.Inventory.Inputs) {
                int value = picked.ReadRaw(input);
                if (value == 0 && picked.RecentPulse(input)) value = 1;   // brief key not caught between ticks
                hotasCapture.Feed(d, input.Kind, input.Index, value);
            }
        }
        hotasCapture.Settle();
        CaptureCandidate best = hotasCapture.Best();
        // The key joins device, kind, index and direction, so the streak only grows while the very
        // same control and direction stay on top, for example "0:Axis2:1".
        string key = best == null ? null : best.Device + ":" + best.Kind + best.Index + ":" + best.Direction + (best.Ambiguous ? "?" : "");
        // Any tick with no candidate, or an ambiguous one, resets the streak to zero.
        if (best == null || best.Ambiguous) { hotasStableKey = null; hotasStable = 0; }
        else if (key == hotasStableKey) hotasStable++;
        else { hotasStableKey = key; hotasStable = 1; }

        // show the pilot what is pressed, wherever it is
        if (best != null) hotasCanvas.HighlightKey = best.Kind == "Hat" ? "Hat:" + best.Index + ":" + best.Direction : best.Kind + ":" + best.Index;
        // When input comes from another device, the view switches to it and the highlight is set
        // again after the rebuild.
        if (best != null && best.Device != hotasView) { hotasView = best.Device; BuildHotasDeviceBar(); ShowHotasDevice(); hotasCanvas.HighlightKey = best.Kind == "Hat" ? "Hat:" + best.Index + ":" + best.Direction : best.Kind + ":" + best.Index; }
        // Axes need 18 steady ticks and buttons or hats need 8, so a passing sweep of a knob is
        // not taken for the choice.
        int need = best != null && best.Kind == "Axis" ? 18 : 8;   // a hand stops on a knob

        // In probe mode a steady candidate is reported with a 1-based number, such as "Button 5"
        // for index 4, and nothing is stored.
        if (hotasProbing && best != null && !best.Ambiguous && hotasStable >= need) {
            string deviceName = hotasProfile.Devices[best.Device].Name;
            StopListening();
            hotasNotice = deviceName + " reports " + (best.Kind == "Hat" ? "Hat " + (best.Index + 1) + " " + HotasModel.DirectionName(best.Direction) : best.Kind + " " + (best.Index + 1))
                + ". It is listed and ready to assign.";
            RefreshHotasStatus();
            return;
        }
        // Probing gives up after 150 ticks with no steady candidate.
        if (hotasProbing && hotasListenTicks >= 150) {     // nothing arrived
            StopListening();
            hotasNotice = "Nothing changed. If the control does nothing here, the game cannot see it either. "
                + "Try another mode on the device, or bind it to a button in the manufacturer's software, then scan again.";
            RefreshHotasStatus();
            return;
        }

        // Steady input during listening is stored; AcceptCandidate may instead refuse it and
        // restart listening.
        if (hotasListening != null && best != null && !best.Ambiguous && hotasStable >= need) {
            AcceptCandidate(hotasListening, best);
            return;
        }
        // ListenLimit bounds an ordinary listen the same way that 150 ticks bound a probe.
        if (hotasListenTicks >= ListenLimit) {
            StopListening();
            hotasNotice = "No control was detected. Select the action and try again.";
        }
        RefreshHotasStatus();
    }

    /// <summary>
    /// Turns a captured or clicked control into a FlightAxisBinding for the row's group. Native
    /// actions accept buttons, axes used as buttons in one direction, and only the four main
    /// directions of the first hat. Native axes keep the default Kind and Direction.
    /// </summary>
    void AcceptCandidate(HotasRow row, CaptureCandidate candidate)
    {
        FlightAxisBinding binding = new FlightAxisBinding { DeviceIndex = candidate.Device, InputIndex = candidate.Index };
        FlightAxisBinding previous = HotasBinding(row);
        string refused = null;
        switch (row.Group) {
            case HotasModel.Group.NativeAction:
                // FotG refuses anything but the first hat, and only up/right/down/left
                // of it to actions.
                if (candidate.Kind == "Button") binding.Kind = "Button";
                else if (candidate.Kind == "Axis") { binding.Kind = "AxisButton"; binding.Direction = candidate.Direction < 0 ? -1 : 1; }
                else {
                    binding.Kind = "Hat"; binding.Direction = candidate.Direction;
                    if (candidate.Index != 0 || (candidate.Direction != HotasModel.HatUp && candidate.Direction != HotasModel.HatRight
                        && candidate.Direction != HotasModel.HatDown && candidate.Direction != HotasModel.HatLeft))
                        refused = "FotG binds only the first hat's four directions to game actions. "
                            + "Use another control, or give this hat a Flight Control job.";
                }
                break;
            case HotasModel.Group.NativeAxis:
                break;
            default:
                if (candidate.Kind == "Button") { binding.Kind = "Button"; binding.Direction = 0; }
                else if (candidate.Kind == "Hat") { binding.Kind = "Hat"; binding.Direction = candidate.Direction; }
                else { binding.Kind = "Axis"; binding.Direction = HotasPad.IsAnalog(row.Name) ? 0 : candidate.Direction < 0 ? -1 : 1; }
                break;
        }
        if (refused != null) {
            // keep listening, and keep the reason on screen
            hotasNotice = refused;
            StartListening(row);      // fresh settle, nothing was stored
            hotasNotice = refused;    // ...and StartListening cleared the note
            return;
        }
        // A new axis binding on a row that was inverted stays inverted, so rebinding does not
        // silently flip the control.
        if (previous != null && previous.Invert && (binding.Kind == "Axis" || binding.Kind == null)) binding.Invert = true;
        HotasSet(row.Group, true)[row.Name] = binding;
        StopListening();
        hotasNotice = "Assigned " + HotasRowTitle(row) + " to " + HotasModel.Describe(hotasProfile, binding, row.Group) + ".";
        // The view moves to the device that was just bound before saving, so the rebuilt canvas
        // shows the new label.
        hotasView = candidate.Device;
        BuildHotasDeviceBar();
        ShowHotasDevice();
        AfterHotasChange();
        // Reselects the row because the list is rebuilt inside AfterHotasChange.
        ReselectRow(row);
    }

    /// <summary>
    /// Matches by row key rather than by object, since rebuilt items still hold the same HotasRow
    /// objects but may be at new positions.
    /// </summary>
    void ReselectRow(HotasRow row)
    {
        foreach (ListViewItem item in hotasList.Items)
            if (item.Tag is HotasRow && HotasRowKey((HotasRow)item.Tag) == HotasRowKey(row)) {
                item.Selected = true; item.EnsureVisible(); break;
            }
    }

    /// <summary>
    /// Lets a canvas click stand in for pressing the control. Non-hat clicks use direction 1,
    /// analog virtual actions use 0, and native axes reject buttons and hats.
    /// </summary>
    void HotasCanvasClicked(string kind, int index, int direction)
    {
        HotasRow row = SelectedHotasRow();
        if (row == null) { hotasNotice = "Choose an action on the list, then click a control here."; RefreshHotasStatus(); return; }
        // clicking a control on screen is a quick way to say which one means what
        if (hotasProfile == null || hotasView >= hotasProfile.Devices.Count) return;
        CaptureCandidate picked = new CaptureCandidate { Device = hotasView, Kind = kind, Index = index, Direction = kind == "Hat" ? direction : 1 };
        if (row.Group == HotasModel.Group.NativeAxis && kind != "Axis") {
            hotasNotice = HotasRowTitle(row) + " needs an axis (a bar), not a button or hat."; RefreshHotasStatus(); return;
        }
        if (row.Group == HotasModel.Group.Virtual && HotasPad.IsAnalog(row.Name) && kind == "Axis") picked.Direction = 0;
        AcceptCandidate(row, picked);
    }

    /// <summary>
    /// Picks one main message by priority: probing, listening, no session, no devices, nothing
    /// assigned, then assigned. A notice replaces it while idle and is appended during listening.
    /// </summary>
    void RefreshHotasStatus()
    {
        if (hotasGuide == null) return;
        int online = hotasMatches.Count(m => m != null && m.Connected);
        // assigned counts every binding across all groups; null groups count as zero.
        int assigned = hotasProfile == null ? 0 : HotasModel.Groups(hotasProfile).Sum(p => p.Value == null ? 0 : p.Value.Count);
        string main;
        if (hotasProbing) main = "Press or move the control now. If the game can see it, it will light up here.";
        else if (hotasListening != null) main = "Now press the button, move the axis or push the hat for  \"" + HotasRowTitle(hotasListening) + "\".  Cancel to stop.";
        else if (hotasSession == null) main = hotasNotice ?? "Press Scan controllers to find your sticks, throttles and pedals.";
        else if (hotasProfile == null || hotasProfile.Devices.Count == 0) main = "No controller found. Plug in your stick, throttle or pedals, then press Scan controllers.";
        else if (assigned == 0) main = online + " controller" + (online == 1 ? "" : "s") + " found. Move a control to see it light up, pick an action on the left, then press that control.";
        else main = assigned + " assignment" + (assigned == 1 ? "" : "s") + " saved. Close the game, then Apply to pilot when you are happy.";
        if (hotasNotice != null && hotasSession != null && !hotasProbing && hotasListening == null) main = hotasNotice;
        else if (hotasNotice != null && hotasListening != null) main = main + "\n" + hotasNotice;
        hotasGuide.Text = main;
        List<string> notes = new List<string>();
        if (hotasProfile != null) { notes.AddRange(HotasModel.Conflicts(hotasProfile).Select(c => "Conflict: " + c));
            notes.AddRange(HotasModel.Overlaps(hotasProfile).Select(c => "Note: " + c));
            // The break stops after the first missing device in each group, so each group adds at
            // most one "Not connected" note before Distinct removes repeats.
            foreach (KeyValuePair<HotasModel.Group, Dictionary<string, FlightAxisBinding>> section in HotasModel.Groups(hotasProfile))
                if (section.Value != null) foreach (KeyValuePair<string, FlightAxisBinding> entry in section.Value)
                    if (entry.Value.DeviceIndex < hotasMatches.Count && hotasMatches[entry.Value.DeviceIndex] == null) {
                        notes.Add("Not connected: " + hotasProfile.Devices[entry.Value.DeviceIndex].Name); break; } }
        if (hotasSlotNote != null) notes.Insert(0, hotasSlotNote);
        // The slot note is inserted first, so it survives the limit of three notes.
        hotasIssues.Text = string.Join("\n", notes.Distinct().Take(3));
    }

    /// <summary>
    /// Before writing, it checks the profile, rejects conflicts, and requires every bound device to
    /// be connected. It also requires a unique GUID for each device that native bindings use.
    /// </summary>
    void ApplyHotasProfile()
    {
        if (hotasProfile == null) throw new InvalidOperationException("Scan your controllers and assign at least one control first.");
        StopListening();      // nothing half-assigned slips into the file
        HardwareInspector.Validate(hotasProfile);
        List<string> conflicts = HotasModel.Conflicts(hotasProfile);
        if (conflicts.Count > 0) throw new InvalidOperationException(
            "Give each physical input one action before applying:\r\n" + string.Join("\r\n", conflicts));
        // A unique link per physical controller: same-model twins carry the same
        // GUID, so only a controller that is the one connected with its GUID gets it.
        string[] hardwareGuids = hotasProfile.Devices.Select((d, i) => {
            HardwareSession.Device live = i < hotasMatches.Count ? hotasMatches[i] : null;
            if (live == null || !live.Connected) return null;
            // If two connected devices share this GUID, for example two identical throttles, both
            // get null, because the GUID cannot tell them apart.
            if (hotasSession.Devices.Count(o => o.Connected
                && string.Equals(o.Inventory.Guid, live.Inventory.Guid, StringComparison.OrdinalIgnoreCase)) != 1) return null;
            return live.Inventory.Guid;
        }).ToArray();
        // never write the game's file from half-refreshed data
        foreach (KeyValuePair<HotasModel.Group, Dictionary<string, FlightAxisBinding>> section in HotasModel.Groups(hotasProfile))
            if (section.Value != null) {
                // Virtual bindings can use twins without a GUID, so only native groups need
                // hardwareGuids to be set.
                bool nativeSection = section.Key != HotasModel.Group.Virtual;
                foreach (KeyValuePair<string, FlightAxisBinding> entry in section.Value) {
                    int index = entry.Value.DeviceIndex;
                    HardwareSession.Device live = index < hotasMatches.Count ? hotasMatches[index] : null;
                    if (live == null || !live.Connected)
                        throw new InvalidOperationException("Connect " + hotasProfile.Devices[index].Name + " for " + entry.Key + ", then press Scan controllers.");
                    if (nativeSection && hardwareGuids[index] == null)
                        throw new InvalidOperationException(
                            hotasProfile.Devices[index].Name + " looks identical to another connected device, and FotG needs a unique GUID for its own bindings. "
                            + "Give " + entry.Key + " a Flight Control job instead, or unplug the twin.");
                }
            }
        SaveHotasWorkingProfile();          // the pilot's work survives any failure below
        ApplyHotas(hotasProfile, hardwareGuids);
        hotasSlotNote = HotasSlotNote();
        RefreshHotasStatus();
    }

    /// <summary>
    /// Looks up a stored demo reading under the key "device:KindIndex", for example "1:Axis2", and
    /// returns 0 when none is stored.
    /// </summary>
    int DemoValue(int device, HardwareInput input)
    {
        int value;
        return demoValues.TryGetValue(device + ":" + input.Kind + input.Index, out value) ? value : 0;
    }
}
