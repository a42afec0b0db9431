/*
 * Benchmarks the HOTAS setup pipeline against synthetic device sets and writes one timing section
 * per case into a report. Each case builds inventories and fills a profile with button, axis and
 * virtual bindings. The profile is serialized to a temp file and loaded into an off-screen form,
 * which is then timed for device matching, preview layout and paint, listening and idle ticks,
 * list rebuild, conflict checks and building the apply output. Oversized profiles then go to a
 * probe, and a fully labelled profile's JSON size is compared with 2 MB. Small helpers serve a
 * command-line capture test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using static FlightDevices;

partial class ControllerSetup : System.Windows.Forms.Form
{
    /// <summary>
    /// Every case runs inside try/finally, so a refused load's continue still disposes the form and
    /// deletes the temp file before the next case starts.
    /// </summary>
    private static void HotasStressTest(StringBuilder report)
    {
        // Each entry pairs a report label with device shapes. The last case builds sixteen devices
        // named D0 to D15, each with 1000 buttons and no axes or hats.
        var cases = new List<KeyValuePair<string, StressDevice[]>>
        {
            new KeyValuePair<string, StressDevice[]>(
                "Freedom 2.4 (1 device)",
                new[] { new StressDevice { Name = "Stick", Axes = 4, Buttons = 10, Hats = 1 } }),
            new KeyValuePair<string, StressDevice[]>(
                "Stick and throttle, ~50 inputs each",
                new[] {
                    new StressDevice { Name = "Stick", Axes = 3, Buttons = 19, Hats = 1 },
                    new StressDevice { Name = "Throttle", Axes = 6, Buttons = 32, Hats = 2 } }),
            new KeyValuePair<string, StressDevice[]>(
                "Button box, 128 buttons",
                new[] { new StressDevice { Name = "Button box", Axes = 0, Buttons = 128, Hats = 0 } }),
            new KeyValuePair<string, StressDevice[]>(
                "Big rig: 6 devices, 450 inputs",
                new[] {
                    new StressDevice { Name = "Stick", Axes = 8, Buttons = 32, Hats = 4 },
                    new StressDevice { Name = "Throttle", Axes = 8, Buttons = 64, Hats = 4 },
                    new StressDevice { Name = "Pedals", Axes = 3, Buttons = 2, Hats = 0 },
                    new StressDevice { Name = "Box 1", Axes = 0, Buttons = 128, Hats = 0 },
                    new StressDevice { Name = "Box 2", Axes = 0, Buttons = 128, Hats = 0 },
                    new StressDevice { Name = "Panel", Axes = 4, Buttons = 64, Hats = 0 } }),
            new KeyValuePair<string, StressDevice[]>(
                "Limit: 16 devices, 1000 buttons each",
                Enumerable.Range(0, 16).Select(i => new StressDevice
                    { Name = "D" + i, Buttons = 1000 }).ToArray()),
        };
        // Raising MaxJsonLength to int.MaxValue stops the serializer's default length cap from
        // throwing on the dense cases, so their full size gets measured.
        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        foreach (var sc in cases)
        {
            report.AppendLine("== " + sc.Key);
            var list = sc.Value;
            // Select passes each element's position as StressInventory's second argument, so each
            // inventory is numbered by its place in the list.
            var inventories = list.Select(StressInventory).ToList();
            // The total input count across all devices caps how many buttons take may hand out.
            int inputs = inventories.Sum(d => d.Inputs.Count);
            var profile = new HardwareProfile
            {
                SchemaVersion = 2, Backend = "SDL3",
                Devices = inventories,
                FlightAxes = new Dictionary<string, FlightAxisBinding>(),
                FlightButtons = new Dictionary<string, FlightAxisBinding>(),
                Virtual = new Dictionary<string, FlightAxisBinding>(),
                Layouts = new List<DeviceLayout>(),
            };

            // Data loading grows with devices and assignments, never with
            // inputs: a profile carries bindings, not the inventory.
            var stress = new StressBindings { list = list, inventories = inventories };
            // take returns null once the shared cursor reaches the input total, which ends button
            // assignment; otherwise it delegates to NextButton.
            Func<int, FlightAxisBinding> take = count =>
            {
                return stress.cursor >= inputs ? null : stress.NextButton(count);
            };
            int spread = 0;
            foreach (string action in HotasButtonActions.Keys)
            {
                // The argument cycles over at most the first four device positions. With six
                // devices it runs 0,1,2,3,0,… and advances only when a binding is accepted.
                var b = take(spread % Math.Min(list.Length, 4));
                if (b == null) break;
                // A button already bound to another action is skipped without advancing spread, so
                // no two actions share a device/input pair.
                if (profile.FlightButtons.Values.Any(other =>
                    other.DeviceIndex == b.DeviceIndex && other.InputIndex == b.InputIndex)) continue;
                profile.FlightButtons[action] = b;
                spread++;
            }
            int axisDev = 0;
            foreach (string wheel in new[] { "Pitch", "Yaw", "Roll", "Absolute throttle" })
            {
                // Axes go round up to four devices. With two devices Pitch, Yaw, Roll and Absolute
                // throttle land on 0,1,0,1. A device with no axis, such as the button box, leaves
                // that axis unbound.
                int di = axisDev % Math.Min(list.Length, 4);
                var axis = inventories[di].Inputs.FirstOrDefault(IsAxis);
                if (axis != null)
                    profile.FlightAxes[wheel] = new FlightAxisBinding { DeviceIndex = di, InputIndex = axis.Index };
                axisDev++;
            }
            int buttons = 0;
            foreach (string control in HotasPad.WheelOnlyControls.Concat(HotasPad.ButtonBits.Keys))
            {
                // Virtual controls go round every device and pick the button at (n*7+3) mod the
                // device's button count. For control 2 on a 10-button device that is (14+3)%10 =
                // 7, the eighth button. Math.Max keeps buttonless devices from dividing by zero;
                // ElementAtOrDefault then yields null and the control is left unbound.
                int dev = buttons % list.Length;
                var button = inventories[dev].Inputs.Where(IsButton)
                    .ElementAtOrDefault((buttons * 7 + 3) % Math.Max(1, list[dev].Buttons));
                if (button != null)
                    profile.Virtual[control] = new FlightAxisBinding { DeviceIndex = dev, InputIndex = button.Index, Kind = "Button" };
                buttons++;
            }

            int assigned = profile.FlightAxes.Count + profile.FlightButtons.Count + profile.Virtual.Count;

            var sw = Stopwatch.StartNew();
            string json = serializer.Serialize(profile);
            // save holds the serialize time alone. The restart keeps the file write out of the
            // next measurement.
            long save = sw.ElapsedMilliseconds; sw.Restart();
            report.AppendLine("inputs=" + inputs + " devices=" + list.Length + " assigned=" + assigned
                + " file=" + (json.Length / 1024) + " KB serialize=" + save + " ms");

            // A fresh GUID in the name keeps repeated or concurrent runs from overwriting each
            // other's files.
            string file = Path.Combine(Path.GetTempPath(), "stress-" + Guid.NewGuid().ToString("N") + ".fchotas");
            File.WriteAllText(file, json);
            try
            {
                var form = new ControllerSetup();
                try
                {
                    // The form is shown far off-screen and kept out of the taskbar, so its
                    // controls are created and sized without a visible window.
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-2000, -2000);
                    form.ShowInTaskbar = false;
                    form.Show();
                    // With the timer stopped, only the explicit HotasTick calls below drive
                    // updates while they are timed.
                    form.hotasTimer.Stop();
                    // What ListHotas hands the session: connected inventories only.
                    form.hotasSession = new HardwareSession(inventories.Select(CreateDemoDevice).ToList());
                    form.prefs = null;

                    sw.Restart();
                    HardwareProfile loaded;
                    // A refused file is reported with its message, and the loop moves to the next
                    // case.
                    try { loaded = form.ReadHotasProfile(file); }
                    catch (Exception ex) { report.AppendLine("load refused: " + ex.Message); continue; }
                    report.AppendLine("load (parse, validate, strip) = " + sw.ElapsedMilliseconds + " ms");

                    sw.Restart();
                    form.hotasProfile = loaded;
                    // The loaded profile must be assigned before UseHotasSession runs. The match
                    // ratio then counts the non-null entries of hotasMatches.
                    form.UseHotasSession();
                    report.AppendLine("match devices, build chips and list = " + sw.ElapsedMilliseconds
                        + " ms (matched " + form.hotasMatches.Count(d => d != null) + "/" + form.hotasMatches.Count + ")");

                    long worstPaint = 0, worstLayout = 0; int worstAt = 0;
                    // Each device view, up to sixteen, is timed twice: layout through
                    // ShowHotasDevice, then paint by rendering the canvas into a throwaway bitmap.
                    // The device with the slowest paint is remembered for the report line.
                    for (int view = 0; view < loaded.Devices.Count && view < 16; view++)
                    {
                        form.hotasView = view;
                        sw.Restart();
                        form.ShowHotasDevice();
                        long layout = sw.ElapsedMilliseconds; sw.Restart();
                        using (var bmp = new Bitmap(form.hotasCanvas.Width, form.hotasCanvas.Height))
                            form.hotasCanvas.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                        long paint = sw.ElapsedMilliseconds;
                        if (paint > worstPaint) { worstPaint = paint; worstAt = view; }
                        if (layout > worstLayout) worstLayout = layout;
                    }
                    // A reviewable preview of the dense case.
                    string shots = StressShots;
                    // PNG previews are saved only when StressShots is set, and only for the Button
                    // box and Limit cases. Files are named with the prefix plus -box.png or
                    // -limit.png.
                    if (shots != null
                        && (sc.Key.StartsWith("Button box") || sc.Key.StartsWith("Limit")))
                    {
                        form.hotasView = sc.Key.StartsWith("Limit") ? 11 : 0;
                        form.ShowHotasDevice();
                        using (var bmp = new Bitmap(form.hotasCanvas.Width, form.hotasCanvas.Height))
                        {
                            form.hotasCanvas.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(shots + "-" + (sc.Key.StartsWith("Limit") ? "limit" : "box") + ".png",
                                System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    report.AppendLine("preview: worst layout=" + worstLayout + " ms, worst paint=" + worstPaint
                        + " ms (device " + worstAt + ", " + loaded.Devices[worstAt].Inputs.Count + " inputs)");

                    form.hotasView = 0;
                    // Listening on a native action row makes each tick scan inputs. The same 20
                    // ticks after StopListening give an idle baseline, and both are reported as
                    // per-tick averages with one decimal.
                    form.StartListening(new HotasRow { Group = HotasModel.Group.NativeAction, Name = "Fire primary", Label = "x" });
                    sw.Restart();
                    const int ticks = 20;
                    for (int i = 0; i < ticks; i++) form.HotasTick();
                    report.AppendLine("listening tick (all inputs, all devices) = "
                        + (sw.ElapsedMilliseconds / (double)ticks).ToString("F1") + " ms each");
                    form.StopListening();
                    sw.Restart();
                    for (int i = 0; i < ticks; i++) form.HotasTick();
                    report.AppendLine("idle tick = " + (sw.ElapsedMilliseconds / (double)ticks).ToString("F1") + " ms each");

                    sw.Restart();
                    form.RefreshHotasStatus();
                    form.RebuildHotasList();
                    report.AppendLine("status + list rebuild = " + sw.ElapsedMilliseconds + " ms");

                    sw.Restart();
                    var clashesCase = HotasModel.Conflicts(loaded);
                    var overlapsCase = HotasModel.Overlaps(loaded);
                    report.AppendLine("conflicts/overlaps = " + sw.ElapsedMilliseconds + " ms (" + clashesCase.Count
                        + "/" + overlapsCase.Count + ")");

                    sw.Restart();
                    // Distinct device indices used by flight axes and buttons, with virtual
                    // bindings left out, are sorted and given slot numbers in order. For example
                    // devices {0,2,3} map to slots 0,1,2.
                    var nativeOrder = loaded.FlightAxes.Values.Concat(loaded.FlightButtons.Values)
                        .Select(b => b.DeviceIndex).Distinct().OrderBy(i => i).ToArray();
                    var caseOrder = new Dictionary<int, int>();
                    for (int i = 0; i < nativeOrder.Length; i++) caseOrder[nativeOrder[i]] = i;
                    string minimalTable = "#ControlConfigOverride\r\n$Name: default\r\n#End\r\n";
                    // When more than four devices are needed, the table is not built and the
                    // report states the slot count instead.
                    bool overCase = nativeOrder.Length > 4;
                    string builtCase = overCase ? "needs " + nativeOrder.Length + " native slots (limit "
                        + 4 + ": Apply refuses with a clear message)"
                        : HotasTable(minimalTable, loaded, caseOrder).Length + " chars";
                    // A null map is reported as 0 KB.
                    string mapCase = HotasMapJson(loaded);
                    report.AppendLine("apply build = " + sw.ElapsedMilliseconds + " ms; control table " + builtCase
                        + "; map " + (mapCase == null ? 0 : mapCase.Length / 1024) + " KB");
                    form.Close();
                }
                finally { form.Dispose(); }
            }
            finally
            {
                // Failures to delete are swallowed so that one locked temp file does not stop the
                // remaining cases.
                try { File.Delete(file); } catch (Exception) { }
            }
        }

        report.AppendLine("== Over the limits");
        // These profiles carry no binding dictionaries. Check returns the text of the line that
        // gets reported for each one.
        Func<string, HardwareProfile, string> Over = new ProfileProbe { serializer = serializer }.Check;
        report.AppendLine(Over("17 devices", new HardwareProfile
        {
            SchemaVersion = 2, Backend = "SDL3",
            Devices = Enumerable.Range(0, 17)
                .Select(i => StressInventory(new StressDevice { Name = "D" + i, Buttons = 2 }, i)).ToList(),
        }));
        report.AppendLine(Over("1 device with 1025 inputs", new HardwareProfile
        {
            SchemaVersion = 2, Backend = "SDL3",
            Devices = new List<HardwareDevice> { StressInventory(new StressDevice { Name = "Huge", Buttons = 1025 }, 0) },
        }));
        var many = new HardwareProfile
        {
            SchemaVersion = 2, Backend = "SDL3",
            Devices = Enumerable.Range(0, 16)
                .Select(i => StressInventory(new StressDevice { Name = "Slot " + i, Axes = 4, Buttons = 110, Hats = 2 }, i))
                .ToList(),
        };
        // Long labels inflate the JSON. The size in characters is then compared with 2*1024*1024.
        foreach (var device in many.Devices)
            foreach (var input in device.Inputs)
                input.Label = "a long label for this input number " + input.Index + " " + new string('x', 20);
        string manyJson = serializer.Serialize(many);
        report.AppendLine("16 devices fully labelled = " + (manyJson.Length / 1024) + " KB -> "
            + (manyJson.Length > 2 * 1024 * 1024 ? "over the 2 MB file limit, refused" : "within the 2 MB limit"));
    }

    /// <summary>
    /// Expects "--hotas-captest" followed by an output path and at least one further argument, and
    /// returns 1 otherwise. Any exception is written into the report, the file is always written,
    /// and the return value is then 0.
    /// </summary>
    private static int HotasCapTestCli(string[] args)
    {
        int at = Array.IndexOf(args, "--hotas-captest");
        if (at < 0 || at + 2 >= args.Length) return 1;
        var sb = new StringBuilder();
        try { HotasCapTest(args[at + 1], args.Skip(at + 2).ToArray(), sb); }
        catch (Exception ex) { sb.AppendLine("EXCEPTION: " + ex); }
        File.WriteAllText(args[at + 1], sb.ToString());
        return 0;
    }

    /// <summary>
    /// Each hex id is written low byte first, so 0x1234 becomes "3412". For vid 0x1234 and pid
    /// 0xabcd the result is "0300000034120000CDAB000000000000", 32 hex digits in all. Only the low
    /// 16 bits of each id are kept, and text that is not hex makes Convert.ToInt32 throw.
    /// </summary>
    private static string CapGuid(string vid, string pid)
    {
        Func<string, string> group = hex =>
        {
            int value = Convert.ToInt32(hex.Replace("0x", ""), 16);
            return (value & 0xff).ToString("x2") + ((value >> 8) & 0xff).ToString("x2");
        };
        return ("03000000" + group(vid) + "0000" + group(pid) + "000000000000").ToUpperInvariant();
    }

    /// <summary>
    /// Counts the items of any non-generic enumerable; null or anything that is not enumerable
    /// gives 0. A string counts as enumerable, so its characters are counted.
    /// </summary>
    private static int CapCount(object value)
    {
        var seq = value as System.Collections.IEnumerable;
        int n = 0;
        if (seq != null) foreach (var row in seq) n++;
        return n;
    }
}
