using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;

// Flight presets built from the installed engine's control defaults table.
// Each generated table holds the stock default section followed by a
// classic and an inverted flight preset.

internal static class Presets
{
    // Default stick map, used when the axes could not be detected.
    public const string Sdl3Axes = "X_AXIS,Y_AXIS,Z_AXIS,RX_AXIS";

    // One $Bind block from its header to the next $Bind (or the table end).
    static string Bind(string action)
    {
        // A lazy match across lines that stops before the next line-start $Bind or #End, so the
        // last block of a section ends at its #End. The \b keeps a name from matching a longer one
        // that continues with an underscore.
        return @"(?ms)^\s*\$Bind:\s*" + action + @"\b.*?(?=^\s*\$Bind:|^#End)";
    }

    // The installed engine's control defaults table; the FG_Core copy is
    // preferred, and its path is returned when neither exists.
    public static string TablePath(string root, string version)
    {
        string dir = Path.Combine(GameLayout.Library(root), "FotG_R", "FotG_R-" + version);
        string[] candidates =
        {
            Path.Combine(dir, @"FG_Core\data\tables\Controlconfigdefaults.tbl"),
            Path.Combine(dir, @"data\tables\Controlconfigdefaults.tbl"),
        };
        foreach (string path in candidates)
        {
            if (File.Exists(path)) return path;
        }
        // When neither file exists the preferred path is returned, so callers must check that it
        // exists, as Build does.
        return candidates[0];
    }

    public static string Build(string root, string version, string axisMap)
    {
        string table = TablePath(root, version);
        if (!File.Exists(table))
            throw new InvalidDataException("FotG " + version + " control defaults were not found.");
        return FromTable(File.ReadAllText(table), axisMap);
    }

    // Moves the last section named default to the end of the table, after
    // the other presets. A table where it is already last, or that has
    // none, comes back unchanged.
    public static string DefaultSectionLast(string table)
    {
        Match def = null;
        // Each match overwrites the previous one, so the last section named default is the one
        // moved.
        foreach (Match m in Regex.Matches(table, @"(?ms)^#ControlConfigOverride\b.*?^#End\b"))
            if (Regex.IsMatch(m.Value, @"(?m)^\$Name:[ \t]*default\b")) def = m;
        // "Already last" means only whitespace follows it, so a second call returns its input.
        if (def == null || def.Index + def.Length >= table.TrimEnd().Length)
            return table;
        string nl = table.Contains("\r\n") ? "\r\n" : "\n";
        string rest = table.Remove(def.Index, def.Length);
        // Removing the section leaves a run of line breaks. Three or more collapse to two, leaving
        // one blank line between sections.
        rest = Regex.Replace(rest, @"(\r?\n){3,}", nl + nl).TrimEnd();
        return rest + nl + nl + def.Value + nl;
    }

    /// <summary>
    /// The stock table must hold a single section named default. With myMod true, missing or
    /// unchanged button bindings are skipped instead of raising an error.
    /// </summary>
    public static string FromTable(string stock, string axisMap, bool myMod = false)
    {
        // The keyboard view bindings get an explicit empty secondary.
        string[] viewKeys = { "PADLOCK_UP", "PADLOCK_DOWN", "PADLOCK_LEFT", "PADLOCK_RIGHT" };
        foreach (string action in viewKeys)
        {
            Match vb = Regex.Match(stock, Bind(action));
            if (!vb.Success || !Regex.IsMatch(vb.Value, @"\$Input:\s*KEY_(UP|DOWN|LEFT|RIGHT)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Expected keyboard view binding was not found: " + action);
            string alias = vb.Value.TrimEnd() +
                "\r\n        $Secondary:\r\n            $Controller: CID_NONE\r\n";
            // The secondary is added to stock itself, so the stock default section in the output
            // carries it as well as both presets.
            stock = stock.Remove(vb.Index, vb.Length).Insert(vb.Index, alias);
        }
        Match def = Regex.Match(stock, @"(?ms)^#ControlConfigOverride\s*.*?^#End");
        // There must be exactly one $Name line in the whole table, so the first section is the
        // default one.
        if (!def.Success || Regex.Matches(stock, @"(?m)^\s*\$Name:").Count != 1)
            throw new InvalidDataException("Unexpected control defaults layout; no flight preset generated.");
        string table = Regex.Replace(def.Value, @"(?m)^\$Name:\s*default\b[^\r\n]*",
            "$Name: FotG Classic Native", RegexOptions.IgnoreCase);
        if (table == def.Value) throw new InvalidDataException("Default control preset header was not found.");

        // Primary fire loses its pad button 0 row.
        Match fire = Regex.Match(table, Bind("FIRE_PRIMARY"));
        if (!fire.Success) throw new InvalidDataException("Primary fire binding was not found.");
        // The $Primary header is kept through $1, and only its pad button 0 row becomes CID_NONE.
        string withoutFire = Regex.Replace(fire.Value,
            @"(?ms)(\$Primary:\s*\r?\n)\s*\$Controller:\s*CID_JOY0\s*\r?\n\s*\$Flags:[^\r\n]*\r?\n\s*\$Input:\s*0\s*\r?\n",
            "$1            $Controller: CID_NONE\r\n", RegexOptions.IgnoreCase);
        if (withoutFire == fire.Value) throw new InvalidDataException("Expected A-button primary fire binding was not found.");
        // Edits from here on go to the preset copy only; the stock default section keeps its fire
        // and button rows.
        table = table.Remove(fire.Index, fire.Length).Insert(fire.Index, withoutFire);

        // These actions lose their secondary pad button rows.
        Tuple<string, int>[] buttonActions =
        {
            Tuple.Create("CYCLE_PRIMARY_WEAPON_SEQUENCE", 4),
            Tuple.Create("CUSTOM_CONTROL_5", 5), Tuple.Create("SHIELD_EQUALIZE", 7),
            Tuple.Create("TARGET_SHIP_IN_RETICLE", 1), Tuple.Create("TARGET_CLOSEST_SHIP_ATTACKING_SELF", 2),
            Tuple.Create("TARGET_NEXT_CLOSEST_HOSTILE", 3)
        };
        foreach (Tuple<string, int> binding in buttonActions)
        {
            Match b = Regex.Match(table, Bind(Regex.Escape(binding.Item1)));
            if (!b.Success && !myMod)
                throw new InvalidDataException("Expected control binding was not found: " + binding.Item1);
            if (!b.Success) continue;
            // Only a secondary with $Flags: NONE and the listed button number matches. For
            // example, SHIELD_EQUALIZE loses its button 7 row only.
            string mod = Regex.Replace(b.Value,
                @"(?ms)(\$Secondary:\s*\r?\n)\s*\$Controller:\s*CID_JOY0\s*\r?\n\s*\$Flags:\s*NONE\s*\r?\n\s*\$Input:\s*" + binding.Item2 + @"\s*\r?\n",
                "$1            $Controller: CID_NONE\r\n", RegexOptions.IgnoreCase);
            if (mod == b.Value && !myMod)
                throw new InvalidDataException("Expected joystick binding was not changed: " + binding.Item1);
            table = table.Remove(b.Index, b.Length).Insert(b.Index, mod);
        }

        // Heading and pitch on the right stick, bank and throttle on the
        // left; the absolute throttle stays unbound.
        string active = @"    $Bind: JOY_HEADING_AXIS
        $Primary:
            $Controller: CID_JOY0
            $Flags: AXIS, RELATIVE
            $Input: __RIGHT_X__
        $Secondary:
            $Controller: CID_NONE
    $Bind: JOY_PITCH_AXIS
        $Primary:
            $Controller: CID_JOY0
            $Flags: AXIS, RELATIVE
            $Input: __RIGHT_Y__
        $Secondary:
            $Controller: CID_NONE
    $Bind: JOY_BANK_AXIS
        $Primary:
            $Controller: CID_JOY0
            $Flags: AXIS, RELATIVE
            $Input: __LEFT_X__
        $Secondary:
            $Controller: CID_NONE
    $Bind: JOY_REL_THROTTLE_AXIS
        $Primary:
            $Controller: CID_JOY0
            $Flags: AXIS, RELATIVE, INVERTED
            $Input: __LEFT_Y__
        $Secondary:
            $Controller: CID_NONE
    $Bind: JOY_ABS_THROTTLE_AXIS
        $Primary:
            $Controller: CID_NONE
        $Secondary:
            $Controller: CID_NONE";
        // Remove the stock axis bindings before the new ones are added.
        foreach (string axis in new[] { "JOY_HEADING_AXIS", "JOY_PITCH_AXIS", "JOY_BANK_AXIS",
                "JOY_REL_THROTTLE_AXIS", "JOY_ABS_THROTTLE_AXIS" })
        {
            // The stock axis blocks are removed, with their indentation, so each axis is bound
            // once, by the block added below.
            table = Regex.Replace(table, @"(?ms)^[ \t]*\$Bind:\s*" + axis + @"\b.*?(?=^\s*\$Bind:|^#End)", "");
        }
        // The order is left X, left Y, right X, right Y. With Sdl3Axes, bank is X_AXIS, throttle
        // Y_AXIS, heading Z_AXIS and pitch RX_AXIS. A null map fails the check below.
        string[] axes = (axisMap ?? "").Split(',');
        string[] cfg = axes.Select(s => s.Trim()).ToArray();
        string[] valid = { "X_AXIS", "Y_AXIS", "Z_AXIS", "RX_AXIS", "RY_AXIS", "RZ_AXIS" };
        if (cfg.Length != 4 || cfg.Any(s => !valid.Contains(s)) || cfg.Distinct().Count() != 4)
            throw new InvalidDataException("The stick map must name four different FSO axes (left X, left Y, right X, right Y): " + axisMap);
        active = active.Replace("__LEFT_X__", cfg[0]).Replace("__LEFT_Y__", cfg[1])
            .Replace("__RIGHT_X__", cfg[2]).Replace("__RIGHT_Y__", cfg[3]);
        // Each $ is doubled so the block is written literally rather than read as a substitution.
        // The table holds one section, so a single #End receives it.
        table = Regex.Replace(table, @"(?m)^#End\b", (active + "\r\n#End").Replace("$", "$$"), RegexOptions.IgnoreCase);

        // The inverted preset is copied after the axes are added, so it differs only in its name
        // and its pitch flags.
        string inverted = table.Replace("$Name: FotG Classic Native", "$Name: FotG Classic Inverted");
        Match pitch = Regex.Match(inverted, Bind("JOY_PITCH_AXIS"));
        if (!pitch.Success) throw new InvalidDataException("Classic pitch binding was not found.");
        // "$Flags: AXIS, RELATIVE" becomes "$Flags: AXIS, INVERTED, RELATIVE".
        inverted = inverted.Remove(pitch.Index, pitch.Length).Insert(pitch.Index,
            pitch.Value.Replace("$Flags: AXIS", "$Flags: AXIS, INVERTED"));

        // The output order is stock, classic, then inverted, with one blank line between them.
        string result = stock.TrimEnd() + "\r\n\r\n" + table + "\r\n\r\n" + inverted + "\r\n";
        // Line endings are written as CRLF throughout.
        return Regex.Replace(result, @"\r?\n", "\r\n");
    }
}
