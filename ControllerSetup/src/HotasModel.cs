/*
 * Checks and labels the controller bindings in a hardware profile, which are kept in three groups:
 * native game axes, native game actions and virtual controls. KindOf settles each binding's kind,
 * and Allowed and InventoryKind match it against its group and the device's listed inputs.
 * ValidateBindings throws InvalidDataException at the first bad entry. Signal reduces a binding to
 * a device, input and direction key, which Conflicts uses to find native rows sharing an input and
 * Overlaps uses to find virtual rows reusing a native input. Describe and its helpers build the
 * readable labels those messages quote.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HotasModel
{
    internal const string Button = "Button";
    internal const string Axis = "Axis";
    internal const string Hat = "Hat";
    internal const string AxisButton = "AxisButton";
    /// <summary>
    /// Hat directions are bit flags that combine, so up-right is 1 | 2 = 3 and all four together
    /// make 15.
    /// </summary>
    internal const int HatUp = 1, HatRight = 2, HatDown = 4, HatLeft = 8;
    internal enum Group { NativeAxis, NativeAction, Virtual }
    /// <summary>
    /// An explicit Kind wins, and an empty string counts as unset; otherwise native axis rows
    /// default to Axis and every other group defaults to Button.
    /// </summary>
    internal static string KindOf(Group group, FlightAxisBinding binding)
    {
        if (!String.IsNullOrEmpty(binding.Kind))
            return binding.Kind;
        return group == Group.NativeAxis ? Axis : Button;
    }
    internal static bool Allowed(Group group, string kind)
    {
        switch (group)
        {
            case Group.NativeAxis: return kind == Axis;
            case Group.NativeAction: return kind == Button || kind == Hat || kind == AxisButton;
            default: return kind == Button || kind == Hat || kind == Axis;
        }
    }
    /// <summary>
    /// An AxisButton reads a physical axis, so any kind other than Hat or Button is looked up as an
    /// Axis in the device inventory.
    /// </summary>
    internal static string InventoryKind(string bindingKind)
    {
        if (bindingKind == Hat) return Hat;
        return bindingKind == Button ? Button : Axis;
    }
    // The game binds each hat direction on its own, so a native hat binding takes exactly one direction.
    private static bool IsSingleDirection(int direction)
    {
        return direction == HatUp || direction == HatRight || direction == HatDown || direction == HatLeft;
    }
    private static bool KnownAction(Group group, string action)
    {
        switch (group)
        {
            case Group.NativeAxis: return ControllerSetup.HotasAxisNames.Contains(action);
            case Group.NativeAction: return ControllerSetup.HotasButtonActions.ContainsKey(action);
            default: return HotasPad.IsVirtualControl(action);
        }
    }
    // Every assignment needs a known device index and a known action, and a hat or an axis
    // button needs a direction. Checked per group.
    internal static void ValidateBindings(HardwareProfile value)
    {
        foreach (var group in Groups(value))
        {
            if (group.Value == null)
                continue;
            foreach (var entry in group.Value)
            {
                FlightAxisBinding b = entry.Value;
                // The device index is range-checked here because the checks below index
                // value.Devices with it directly.
                if (b == null || !KnownAction(group.Key, entry.Key) || b.DeviceIndex < 0 || b.DeviceIndex >= value.Devices.Count)
                    throw new System.IO.InvalidDataException("The profile contains an invalid assignment for " + entry.Key + ".");
                // Axis settings that are out of range are rejected.
                if (b.Shape != null && !b.Shape.Valid())
                    throw new System.IO.InvalidDataException("The axis settings for " + entry.Key + " are out of range.");
                string kind = KindOf(group.Key, b);
                // Beyond being allowed for its group, the kind must match an input the device
                // actually lists with the same inventory kind and input index.
                if (!Allowed(group.Key, kind) || !value.Devices[b.DeviceIndex].Inputs.Any(i => i.Kind == InventoryKind(kind) && i.Index == b.InputIndex))
                    throw new System.IO.InvalidDataException("The profile contains an invalid " + kind.ToLowerInvariant() + " assignment for " + entry.Key + ".");
                // Only hat index 0 with exactly one direction bit passes for game actions, so a
                // diagonal like 3 (up-right) is rejected.
                if (kind == Hat && group.Key == Group.NativeAction && (b.InputIndex != 0 || !IsSingleDirection(b.Direction)))
                    throw new System.IO.InvalidDataException("FotG binds only the first hat's four directions natively (" + entry.Key + ").");
                // Virtual hats accept any combination from 1 to 15, which includes diagonals; 0
                // (centred) is rejected.
                if (kind == Hat && group.Key == Group.Virtual && (b.Direction < HatUp || b.Direction > (HatUp | HatRight | HatDown | HatLeft)))
                    throw new System.IO.InvalidDataException("Choose a hat direction for " + entry.Key + ".");
                // An AxisButton always needs a side of +1 or -1. A virtual Axis needs one too
                // unless HotasPad.IsAnalog reports the control as analog; a direction of 0 fails
                // either way.
                if ((kind == AxisButton || (kind == Axis && group.Key == Group.Virtual && !HotasPad.IsAnalog(entry.Key))) && b.Direction != 1 && b.Direction != -1)
                    throw new System.IO.InvalidDataException("Choose which side of the axis triggers " + entry.Key + ".");
            }
        }
    }
    private static string Signal(Group group, FlightAxisBinding b)
    {
        string kind = KindOf(group, b);
        // Examples: a button gives "1:Button4:"; a whole axis gives "0:Axis2:"; an axis button on
        // the low side gives "0:Axis2:-1". Folding AxisButton into Axis lets a virtual axis side
        // meet it in Overlaps.
        return b.DeviceIndex + ":" + (kind == AxisButton ? Axis : kind) + b.InputIndex + ":" + (kind == Hat || kind == AxisButton ? b.Direction.ToString() : "");
    }
    internal static List<string> Conflicts(HardwareProfile value)
    {
        var conflicts = new List<string>();
        foreach (var group in new[] { Group.NativeAxis, Group.NativeAction })
        {
            var map = group == Group.NativeAxis ? value.FlightAxes : value.FlightButtons;
            if (map == null) continue;
            // Duplicates are searched within each native group separately, never across groups.
            // The row names are sorted for a stable message, and the first binding supplies the
            // shared input's label.
            foreach (var duplicate in map.GroupBy(e => Signal(group, e.Value)).Where(g => g.Count() > 1))
            {
                FlightAxisBinding b = duplicate.First().Value;
                conflicts.Add(String.Join(" and ", duplicate.Select(e => e.Key).OrderBy(k => k).ToArray()) + " share " + Describe(value, b, group));
            }
        }
        return conflicts;
    }
    // A signal bound both to a game row and to a virtual one.
    internal static List<string> Overlaps(HardwareProfile value)
    {
        var overlaps = new List<string>();
        var native = new Dictionary<string, string>();
        foreach (var group in new[] { Group.NativeAxis, Group.NativeAction })
        {
            var map = group == Group.NativeAxis ? value.FlightAxes : value.FlightButtons;
            if (map == null) continue;
            foreach (var entry in map)
                native[Signal(group, entry.Value)] = entry.Key;
        }
        if (value.Virtual != null)
            foreach (var entry in value.Virtual)
            {
                // The signal is first tried as-is; for an axis, the side is then appended, e.g.
                // "0:Axis2:" with -1 becomes "0:Axis2:-1".
                string nativeName, signal = Signal(Group.Virtual, entry.Value);
                // A virtual axis is keyed as a whole axis; its side also meets a native axis side.
                if (native.TryGetValue(signal, out nativeName) || (KindOf(Group.Virtual, entry.Value) == Axis && native.TryGetValue(signal + entry.Value.Direction, out nativeName)))
                    overlaps.Add(Describe(value, entry.Value, Group.Virtual) + " drives both " + nativeName +
                        " in the game and " + entry.Key + " in Flight Control. The game does not pause its own bindings while a wheel is open. " +
                        "For one button that acts in flight and in wheels, use Right trigger (fire) or a Flight Control button with a quick-press action instead of the game action");
            }
        return overlaps;
    }
    /// <summary>
    /// Set bits are joined in up, right, down, left order: 3 gives "up-right", 12 gives
    /// "down-left", and 0 gives an empty string.
    /// </summary>
    internal static string DirectionName(int direction)
    {
        var parts = new List<string>();
        if ((direction & HatUp) != 0) parts.Add("up");
        if ((direction & HatRight) != 0) parts.Add("right");
        if ((direction & HatDown) != 0) parts.Add("down");
        if ((direction & HatLeft) != 0) parts.Add("left");
        return String.Join("-", parts.ToArray());
    }
    /// <summary>
    /// Devices [Stick, Throttle, Stick] with index 2 count one earlier Stick, so the result is "
    /// #2". A unique name or an out-of-range index gives "".
    /// </summary>
    internal static string TwinSuffix(HardwareProfile profile, int index)
    {
        if (profile == null || index < 0 || index >= profile.Devices.Count)
            return "";
        string name = profile.Devices[index].Name;
        if (profile.Devices.Count(d => d.Name == name) < 2)
            return "";
        int ordinal = 0;
        for (int i = 0; i < index; i++)
            if (profile.Devices[i].Name == name)
                ordinal++;
        return " #" + (ordinal + 1);
    }
    internal static string ShortName(string name)
    {
        // Names over 14 characters are cut to 13 plus an ellipsis, so a label never exceeds 14
        // characters.
        return name.Length > 14 ? name.Substring(0, 13) + "…" : name;
    }
    internal static string Describe(HardwareProfile profile, FlightAxisBinding b, Group group)
    {
        // An out-of-range device index shows as "?" so the label still builds.
        string device = b.DeviceIndex >= 0 && b.DeviceIndex < profile.Devices.Count ? profile.Devices[b.DeviceIndex].Name : "?";
        string kind = KindOf(group, b);
        // Input indexes are shown 1-based, so InputIndex 0 reads "Axis 1". An axis with no side
        // adds no side text.
        string input = kind == Hat ? "Hat " + (b.InputIndex + 1) + " " + DirectionName(b.Direction)
            : kind == AxisButton ? "Axis " + (b.InputIndex + 1) + (b.Direction < 0 ? " low side" : " high side")
            : kind == Axis ? "Axis " + (b.InputIndex + 1) + (b.Direction > 0 ? " high side" : b.Direction < 0 ? " low side" : "") + (b.Invert ? " (inverted)" : "")
            : "Button " + (b.InputIndex + 1);
        return ShortName(device) + TwinSuffix(profile, b.DeviceIndex) + " / " + input;
    }
    /// <summary>
    /// The yielded maps may be null; ValidateBindings skips those groups.
    /// </summary>
    internal static IEnumerable<KeyValuePair<Group, Dictionary<string, FlightAxisBinding>>> Groups(HardwareProfile profile)
    {
        yield return new KeyValuePair<Group, Dictionary<string, FlightAxisBinding>>(Group.NativeAxis, profile.FlightAxes);
        yield return new KeyValuePair<Group, Dictionary<string, FlightAxisBinding>>(Group.NativeAction, profile.FlightButtons);
        yield return new KeyValuePair<Group, Dictionary<string, FlightAxisBinding>>(Group.Virtual, profile.Virtual);
    }
}
