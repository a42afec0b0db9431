using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;

internal static class ConfigMigration
{
    static readonly string[] NewHoldKeys = new[]
    {
        "r3_mouse_hold_enabled", "rb_mode_hold_enabled",
        "l3_gun_hold_enabled", "lb_torpedo_hold_enabled"
    };

    // Tap layout for configs saved without tap_bindings.
    const string OldTapBindings =
        "A=\"target_reticle\", B=\"target_attacker\", X=\"target_next\", " +
        "Y=\"third_gun\", LB=\"cycle_secondary\", RB=\"cycle_ship_mode\", " +
        "L3=\"match_speed\", R3=\"target_next_subsystem\"";

    // The default Targeting wheel order.
    const string DefaultTargeting = "targeting = { 1, 2, 3, 4, 5, 6, 7 }";

    // Bring older installed configs up to date without losing anything the
    // pilot changed. New hold keys are added switched off, so the controls
    // keep working as before; the config is then marked with its version.
    public static string Migrate(string config, List<string> notes)
    {
        // A config that already has config_version is returned unchanged. This is what makes a
        // second run change nothing and add no notes.
        if (Regex.IsMatch(config, @"\bconfig_version\s*=")) return config;
        // Text without the FotGWheelConfig header is not a config and is returned untouched. The
        // insert at the end relies on this header being found.
        if (!Regex.IsMatch(config, @"FotGWheelConfig\s*=\s*\{")) return config;
        // Added lines follow the file's own line endings: any CRLF in it means CRLF is used.
        string nl = config.Contains("\r\n") ? "\r\n" : "\n";
        var added = new List<string>();

        foreach (string key in NewHoldKeys)
        {
            // Only missing keys are added, so a hold the pilot already set, even to true, keeps
            // its value.
            if (!Regex.IsMatch(config, @"\b" + key + @"\s*=")) added.Add("  " + key + " = false,");
        }
        // The hold note is given only when at least one key was added.
        if (added.Count > 0) notes.Add(
            "The new button holds (R3, RB, L3 and LB) are switched off on this install, so your controls keep working as before. Turn them on in Hangar Bay > Console > Buttons.");

        // RB keeps cycling the ship mode on a tap.
        var tap = Regex.Match(config, @"\btap_bindings\s*=\s*\{(?<body>[^}]*)\}");
        if (!tap.Success)
        {
            added.Add("  tap_bindings = { " + OldTapBindings + " },");
            notes.Add("RB still cycles ship mode when you tap it.");
        }
        else if (!Regex.IsMatch(tap.Groups["body"].Value, @"\bRB\s*="))
        {
            // Group indexes are positions in the whole config, so the RB entry goes in just after
            // the opening brace. An RB the pilot bound to anything else is never replaced.
            int at = tap.Groups["body"].Index;
            config = config.Substring(0, at) + " RB=\"cycle_ship_mode\"," + config.Substring(at);
            notes.Add("RB still cycles ship mode when you tap it.");
        }

        // A Targeting wheel order other than the default is set back to it.
        var layouts = Regex.Match(config, @"\blayouts\s*=\s*\{(?<body>(?:[^{}]|\{[^{}]*\})*)\}");
        // The body allows one level of nested braces, which is what the inner orders use. Deeper
        // nesting does not match and leaves the layouts alone.
        if (layouts.Success)
        {
            var order = Regex.Match(layouts.Groups["body"].Value,
                @"\btargeting\s*=\s*\{(?<order>[^}]*)\}");
            if (order.Success)
            {
                // Only the digits are compared, so "{1,2,3,4,5,6,7}" with other spacing counts as
                // the default and is not rewritten.
                string ids = string.Join(",", Regex.Matches(order.Groups["order"].Value, @"\d+")
                    .Cast<Match>().Select(m => m.Value).ToArray());
                if (ids != "1,2,3,4,5,6,7")
                {
                    // order.Index is relative to the layouts body, so the body's offset is added
                    // to get the position in config.
                    int at = layouts.Groups["body"].Index + order.Index;
                    config = config.Substring(0, at) + DefaultTargeting
                        + config.Substring(at + order.Length);
                    notes.Add("The Targeting wheel order was set back to the default, because its slot 6 changed (Subsystem in sight became Targeting computer). Your Systems, Macros and Squad orders were kept.");
                }
            }
        }

        // The header is found again because the edits above shift every later position.
        var header = Regex.Match(config, @"FotGWheelConfig\s*=\s*\{");
        // config_version goes first, right after the opening brace, followed by each added key on
        // its own line.
        string insert = nl + "  config_version = " + 1 + "," +
            string.Join("", added.Select(a => nl + a).ToArray());
        return config.Insert(header.Index + header.Length, insert);
    }

    /// <summary>
    /// Returns false at the first check that fails.
    /// </summary>
    public static bool SelfTest()
    {
        string old = String.Join("\n", new[]
        {
            "-- Generated by the Hangar Bay Console. Edit through the Macro Deck tab.",
            "FotGWheelConfig = {",
            "  flight_axes = \"classic\",",
            "  tap_bindings = { A=\"countermeasure\", B=\"none\", X=\"target_next\", Y=\"third_gun\", LB=\"cycle_secondary\", RB=\"cycle_ship_mode\", L3=\"match_speed\", R3=\"target_next_subsystem\" },",
            "  hold_enabled = true,",
            "  hold_bindings = { A=\"none\", B=\"none\", X=\"none\", LB=\"afterburner\", RB=\"none\", L3=\"none\", R3=\"none\" },",
            "  layouts = {",
            "    systems = { 2, 1, 3, 4, 5, 6, 7, 8 },",
            "    targeting = { 7, 2, 3, 4, 5, 6, 1 },",
            "    macros = { 4, 2, 3, 1 },",
            "    commands = { 1, 2, 3, 4, 5, 6 },",
            "  },",
            "  macros = {",
            "    { label = \"Shields maximum\", action = \"shields_max\", argument = \"\" },",
            "  }",
            "}",
            "",
        });
        var notes = new List<string>();
        var config = Migrate(old, notes);
        if (!config.Contains("config_version = " + 1 + ",")) return false;
        foreach (string key in NewHoldKeys)
            if (!config.Contains(key + " = false,")) return false;
        // RB and the pilot's own A tap are kept.
        if (!config.Contains("RB=\"cycle_ship_mode\"") ||
            !config.Contains("A=\"countermeasure\"")) return false;
        // The Targeting order is back to the default.
        if (!config.Contains(DefaultTargeting) ||
            config.Contains("7, 2, 3, 4, 5, 6, 1")) return false;
        // Hand-reordered other orders are never touched.
        if (!config.Contains("systems = { 2, 1, 3, 4, 5, 6, 7, 8 }") ||
            !config.Contains("macros = { 4, 2, 3, 1 }")) return false;
        // A pilot's own hold_enabled and hold_bindings are untouched.
        if (!config.Contains("hold_enabled = true,") ||
            !config.Contains("LB=\"afterburner\"")) return false;
        // The expected notes here are the hold note and the Targeting note. RB is already bound,
        // so there is no RB note.
        if (notes.Count != 2) return false;
        // A second run changes nothing.
        var secondRunNotes = new List<string>();
        if (Migrate(config, secondRunNotes) != config || secondRunNotes.Count != 0) return false;

        // A config with no tap_bindings line at all gets the old tap layout.
        notes = new List<string>();
        // CRLF input with no tap_bindings, so the two notes are the hold note and the RB note.
        var edited = Migrate("FotGWheelConfig = {\r\n  hold_enabled = false,\r\n  layouts = {\r\n    targeting = { 1, 2, 3, 4, 5, 6, 7 },\r\n  },\r\n}\r\n", notes);
        if (!edited.Contains("tap_bindings = { " + OldTapBindings + " },") ||
            !edited.Contains("\n  config_version") ||
            notes.Count != 2) return false;
        // An already-default Targeting order gives no note.
        if (notes.Any(n => n.StartsWith("The Targeting"))) return false;

        // An install that customised tap_bindings RB (cycle_primary) is left.
        var kept = Migrate("FotGWheelConfig = {\n  r3_mouse_hold_enabled = true,\n  tap_bindings = { A=\"x\", RB=\"cycle_primary\" },\n}\n", new List<string>());
        // Only the three missing holds are added, and the pilot's own r3 value stays true.
        if (!kept.Contains("r3_mouse_hold_enabled = true,") ||
            !kept.Contains("RB=\"cycle_primary\"") ||
            kept.Contains("r3_mouse_hold_enabled = false")) return false;

        // The default section moves last; the others keep their order.
        string stock =
            "#ControlConfigOverride\r\n$Name: default\r\n  $Bind: A\r\n#End\r\n\r\n" +
            "#ControlConfigOverride\r\n$Name: FotG Classic Native\r\n  $Bind: A\r\n#End\r\n\r\n" +
            "#ControlConfigOverride\r\n$Name: FotG Classic Inverted\r\n  $Bind: B\r\n#End\r\n";
        var last = Presets.DefaultSectionLast(stock);
        if (last == stock) return false;
        // A table whose default section is already last comes back unchanged.
        if (Presets.DefaultSectionLast(last) != last) return false;      // idempotent
        if (last.IndexOf("FotG Classic Native") >= last.IndexOf("FotG Classic Inverted") ||
            last.IndexOf("FotG Classic Inverted") >= last.IndexOf("$Name: default")) return false;
        if (Regex.Matches(last, "#ControlConfigOverride").Count != 3 ||
            Regex.Matches(last, "#End").Count != 3 ||
            !last.TrimEnd().EndsWith("#End")) return false;              // nothing lost
        // Tables without a default section are left exactly as found.
        string tail = "#ControlConfigOverride\r\n$Name: FotG Classic Native\r\n#End\r\n";
        if (Presets.DefaultSectionLast(tail) != tail) return false;

        // Configs already versioned, and text that is no config, are left as they are.
        string versioned = "FotGWheelConfig = {\n  config_version = 1,\n}\n";
        if (Migrate(versioned, new List<string>()) != versioned ||
            Migrate("not a config", new List<string>()) != "not a config") return false;
        return true;
    }
}
