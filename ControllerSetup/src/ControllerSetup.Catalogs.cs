internal partial class ControllerSetup : System.Windows.Forms.Form {
    /// <summary>
    /// Delegate caches for the static methods below. Each is created on first use by the factory
    /// methods and then reused, so repeated calls share one delegate instance.
    /// </summary>
    static System.Func<HardwareInput, int> cachedDemoInputValue, cachedAlternateDemoInputValue;
    /// <summary>
    /// Lazily filled by CreateCopiedDemoDevice and reused for every later copy.
    /// </summary>
    static System.Func<HardwareInput, HardwareInput> cachedCopyInput;
    private static int InputCount(HardwareDevice d) {
        // Throws if the device's Inputs list has not been set, because nothing here checks for
        // null.
        return d.Inputs.Count;
    }
    private static bool IsButton(HardwareInput x) {
        // Uses exact, case-sensitive string equality, so "button" or a null Kind gives false.
        // IsButtonInput and IsButtonKind below apply the same test.
        return x.Kind == "Button";
    }
    private static FlightDevices.HardwareSession.Device CreateDemoDevice(HardwareDevice inv) {
        // Builds a demo device around the caller's inventory object as given, without building a
        // new HardwareDevice the way CreateCopiedDemoDevice does. Its readings come from
        // DemoInputValue.
        HotasDemoDevice device = new HotasDemoDevice();
        device.Inventory = inv;
        // The delegate is created once and stored in the static cache, so every demo device made
        // here shares the same Source instance.
        if (cachedDemoInputValue == null) {
            cachedDemoInputValue = new System.Func<HardwareInput, int>(DemoInputValue);
        }
        device.Source = cachedDemoInputValue;
        return device;
    }
    private static bool IsDevicePresent(FlightDevices.HardwareSession.Device m) {
        // A plain null check. IsDeviceMapped and IsDeviceAvailable below do exactly the same test.
        return m != null;
    }
    private static int DeviceIndexOf(FlightAxisBinding b) {
        return b.DeviceIndex;
    }
    private static int Identity(int i) {
        return i;
    }
    private static HardwareDevice SmallStressDevice(int i) {
        // Builds a minimal device named "D" plus the index, with one axis and one button. Hats are
        // not set, so they keep the StressDevice default. The index is also passed on to
        // StressInventory.
        return StressInventory(new ControllerSetup.StressDevice(){Name = "D" + i, Axes = 1, Buttons = 1}, i);
    }
    private static HardwareDevice LargeStressDevice(int i) {
        // Builds a heavy device named "Device " plus the index, with 8 axes, 1000 buttons and 15
        // hats, and passes the index to StressInventory as well.
        return StressInventory(new ControllerSetup.StressDevice(){Name = "Device " + i, Axes = 8, Buttons = 1000, Hats = 15}, i);
    }
    /// <summary>
    /// Gives a fixed, repeatable reading for each input, based only on its Kind and Index, so demo
    /// devices show varied but stable values.
    /// </summary>
    private static int DemoInputValue(HardwareInput i) {
        if (i.Kind == "Axis") {
            // For a non-negative index the product modulo 60000 falls in 0..56000 in steps of
            // 4000, so the result lies in -30000..26000. Example: index 3 gives 12000 - 30000 =
            // -18000, and index 15 gives 60000 % 60000 - 30000 = -30000.
            return i.Index * 4000 % 60000 - 30000;
        }
        if (i.Kind == "Button") {
            // Only indices divisible by 7 read as pressed: 0, 7, 14 and so on give 1, and all
            // others give 0.
            return i.Index % 7 == 0 ? 1 : 0;
        }
        // Any other kind, including hats or a null Kind, reads as 0.
        return 0;
    }
    private static string GuidOf(HardwareDevice x) {
        return x.Guid;
    }
    private static bool HasDuplicates(System.Linq.IGrouping<string, HardwareDevice> g) {
        // A group counts as duplicated only when more than one device shares its key. A single
        // device gives false.
        return System.Linq.Enumerable.Count(g) > 1;
    }
    private static string DescribeDuplicates(System.Linq.IGrouping<string, HardwareDevice> g) {
        // Produces the key followed by " x" and the group size. Three devices under key "G" give
        // "G x3". A null key contributes an empty string, giving " x3".
        return g.Key + " x" + System.Linq.Enumerable.Count(g);
    }
    private static FlightDevices.HardwareSession.Device CreateCopiedDemoDevice(HardwareDevice inv) {
        // Unlike CreateDemoDevice, builds a separate HardwareDevice so the demo device does not
        // hold the caller's inventory object or its Inputs list.
        HotasDemoDevice device = new HotasDemoDevice();
        // Only Name, Guid and Inputs are filled in. Any other member of HardwareDevice keeps its
        // default.
        HardwareDevice copy = new HardwareDevice();
        copy.Name = inv.Name;
        copy.Guid = inv.Guid;
        if (cachedCopyInput == null) {
            cachedCopyInput = new System.Func<HardwareInput, HardwareInput>(CopyInput);
        }
        // Each input is rebuilt through CopyInput and materialized with ToList, so adding to or
        // removing from inv.Inputs afterwards does not change this device's list.
        copy.Inputs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(inv.Inputs, cachedCopyInput));
        device.Inventory = copy;
        // Uses the alternate reading function, so a copied device reports different values from
        // one made by CreateDemoDevice over the same inventory.
        if (cachedAlternateDemoInputValue == null) {
            cachedAlternateDemoInputValue = new System.Func<HardwareInput, int>(AlternateDemoInputValue);
        }
        device.Source = cachedAlternateDemoInputValue;
        return device;
    }
    private static bool IsDeviceMapped(FlightDevices.HardwareSession.Device m) {
        return m != null;
    }
    private static bool IsDeviceAvailable(FlightDevices.HardwareSession.Device m) {
        return m != null;
    }
    private static bool IsAxis(HardwareInput x) {
        return x.Kind == "Axis";
    }
    private static bool IsButtonInput(HardwareInput x) {
        return x.Kind == "Button";
    }
    private static bool IsButtonKind(HardwareInput x) {
        return x.Kind == "Button";
    }
    private static bool IsHat(HardwareInput x) {
        return x.Kind == "Hat";
    }
    private static HardwareInput CopyInput(HardwareInput i) {
        // Carries only Kind and Index into the new input. Any other member of HardwareInput takes
        // its default.
        return new HardwareInput(){Kind = i.Kind, Index = i.Index};
    }
    private static int AlternateDemoInputValue(HardwareInput i) {
        if (i.Kind == "Axis") {
            // For a non-negative index the value is the product modulo 50000 minus 25000, giving
            // -25000..24000. Example: index 3 gives 27000 - 25000 = 2000, and index 6 gives 54000
            // % 50000 - 25000 = -21000.
            return i.Index * 9000 % 50000 - 25000;
        }
        if (i.Kind == "Button") {
            // A button is pressed only when its index leaves remainder 2 modulo 9, that is indices
            // 2, 11, 20 and so on.
            return i.Index % 9 == 2 ? 1 : 0;
        }
        // Every kind other than axis or button, including hats, reads 1 at index 0 and 0
        // elsewhere.
        return i.Index == 0 ? 1 : 0;
    }
    /// <summary>
    /// Runs once before any static member of ControllerSetup is first used. An exception here makes
    /// the whole type unusable, so every table below must build without error.
    /// </summary>
    static ControllerSetup() {
        // The six category names appear in the same order as the Category column of HotasCatalog
        // below.
        HotasCategories = new string[]{"Weapons", "Targeting", "Throttle and thrust", "Energy and shields", "Views", "Squad and mission"};
        // Each row holds three strings: the category, the display label, and the action code.
        HotasCatalog = new string[][]{
            new string[]{"Weapons", "Fire primary", "FIRE_PRIMARY"},
            new string[]{"Weapons", "Fire secondary", "FIRE_SECONDARY"},
            new string[]{"Weapons", "Cycle primary weapon", "CYCLE_NEXT_PRIMARY"},
            new string[]{"Weapons", "Cycle primary backward", "CYCLE_PREV_PRIMARY"},
            new string[]{"Weapons", "Cycle secondary weapon", "CYCLE_SECONDARY"},
            new string[]{"Weapons", "Cycle primary firing rate", "CYCLE_PRIMARY_WEAPON_SEQUENCE"},
            new string[]{"Weapons", "Cycle secondary firing rate", "CYCLE_NUM_MISSLES"},
            new string[]{"Weapons", "Launch countermeasure", "LAUNCH_COUNTERMEASURE"},
            new string[]{"Targeting", "Target next ship", "TARGET_NEXT"},
            new string[]{"Targeting", "Target previous ship", "TARGET_PREV"},
            new string[]{"Targeting", "Target closest hostile", "TARGET_NEXT_CLOSEST_HOSTILE"},
            new string[]{"Targeting", "Target previous hostile", "TARGET_PREV_CLOSEST_HOSTILE"},
            new string[]{"Targeting", "Target closest friendly", "TARGET_NEXT_CLOSEST_FRIENDLY"},
            new string[]{"Targeting", "Target ship in reticle", "TARGET_SHIP_IN_RETICLE"},
            new string[]{"Targeting", "Target closest attacker", "TARGET_CLOSEST_SHIP_ATTACKING_SELF"},
            new string[]{"Targeting", "Target next subsystem", "TARGET_NEXT_SUBOBJECT"},
            new string[]{"Targeting", "Target previous subsystem", "TARGET_PREV_SUBOBJECT"},
            new string[]{"Targeting", "Target subsystem in reticle", "TARGET_SUBOBJECT_IN_RETICLE"},
            new string[]{"Targeting", "Target next escort ship", "TARGET_NEXT_ESCORT_SHIP"},
            new string[]{"Targeting", "Turn off targeting", "STOP_TARGETING_SHIP"},
            new string[]{"Targeting", "Match target speed", "MATCH_TARGET_SPEED"},
            new string[]{"Targeting", "Toggle auto speed matching", "TOGGLE_AUTO_MATCH_TARGET_SPEED"},
            new string[]{"Throttle and thrust", "Afterburner", "AFTERBURNER"},
            new string[]{"Throttle and thrust", "Zero throttle", "ZERO_THROTTLE"},
            new string[]{"Throttle and thrust", "Full throttle", "MAX_THROTTLE"},
            new string[]{"Throttle and thrust", "One-third throttle", "ONE_THIRD_THROTTLE"},
            new string[]{"Throttle and thrust", "Two-thirds throttle", "TWO_THIRDS_THROTTLE"},
            new string[]{"Throttle and thrust", "Throttle +5%", "PLUS_5_PERCENT_THROTTLE"},
            new string[]{"Throttle and thrust", "Throttle -5%", "MINUS_5_PERCENT_THROTTLE"},
            new string[]{"Throttle and thrust", "Forward thrust", "FORWARD_THRUST"},
            new string[]{"Throttle and thrust", "Reverse thrust", "REVERSE_THRUST"},
            new string[]{"Throttle and thrust", "Slide up", "UP_SLIDE_THRUST"},
            new string[]{"Throttle and thrust", "Slide down", "DOWN_SLIDE_THRUST"},
            new string[]{"Throttle and thrust", "Slide left", "LEFT_SLIDE_THRUST"},
            new string[]{"Throttle and thrust", "Slide right", "RIGHT_SLIDE_THRUST"},
            new string[]{"Throttle and thrust", "Toggle gliding", "TOGGLE_GLIDING"},
            new string[]{"Energy and shields", "Equalize energy", "ETS_EQUALIZE"},
            new string[]{"Energy and shields", "Weapon energy up", "INCREASE_WEAPON"},
            new string[]{"Energy and shields", "Weapon energy down", "DECREASE_WEAPON"},
            new string[]{"Energy and shields", "Shield energy up", "INCREASE_SHIELD"},
            new string[]{"Energy and shields", "Shield energy down", "DECREASE_SHIELD"},
            new string[]{"Energy and shields", "Engine energy up", "INCREASE_ENGINE"},
            new string[]{"Energy and shields", "Engine energy down", "DECREASE_ENGINE"},
            new string[]{"Energy and shields", "Equalize shields", "SHIELD_EQUALIZE"},
            new string[]{"Energy and shields", "Augment shield forward", "SHIELD_XFER_TOP"},
            new string[]{"Energy and shields", "Augment shield rear", "SHIELD_XFER_BOTTOM"},
            new string[]{"Energy and shields", "Augment shield left", "SHIELD_XFER_LEFT"},
            new string[]{"Energy and shields", "Augment shield right", "SHIELD_XFER_RIGHT"},
            new string[]{"Views", "Chase view", "VIEW_CHASE"},
            new string[]{"Views", "External view", "VIEW_EXTERNAL"},
            new string[]{"Views", "Target view", "VIEW_OTHER_SHIP"},
            new string[]{"Views", "Center view", "VIEW_CENTER"},
            new string[]{"Views", "Free-look (hold)", "VIEW_SLEW"},
            new string[]{"Views", "Look up", "PADLOCK_UP"},
            new string[]{"Views", "Look rear", "PADLOCK_DOWN"},
            new string[]{"Views", "Look left", "PADLOCK_LEFT"},
            new string[]{"Views", "Look right", "PADLOCK_RIGHT"},
            new string[]{"Views", "Target padlock view", "VIEW_TRACK_TARGET"},
            new string[]{"Squad and mission", "Communications menu", "SQUADMSG_MENU"},
            new string[]{"Squad and mission", "Squad: attack my target", "ATTACK_MESSAGE"},
            new string[]{"Squad and mission", "Squad: engage enemy", "ENGAGE_MESSAGE"},
            new string[]{"Squad and mission", "Squad: form on my wing", "FORM_MESSAGE"},
            new string[]{"Squad and mission", "Squad: protect my target", "PROTECT_MESSAGE"},
            new string[]{"Squad and mission", "Squad: cover me", "COVER_MESSAGE"},
            new string[]{"Squad and mission", "Squad: return to base", "WARP_MESSAGE"},
            new string[]{"Squad and mission", "Squad: rearm me", "REARM_MESSAGE"},
            new string[]{"Squad and mission", "Show objectives", "SHOW_GOALS"},
            new string[]{"Squad and mission", "Cycle radar range", "RADAR_RANGE_CYCLE"},
            new string[]{"Squad and mission", "Show nav map", "SHOW_NAVMAP"},
            new string[]{"Squad and mission", "Toggle autopilot", "AUTO_PILOT_TOGGLE"},
            new string[]{"Squad and mission", "Cycle nav points", "NAV_CYCLE"},
            new string[]{"Squad and mission", "Enter subspace", "END_MISSION"},
            new string[]{"Squad and mission", "Toggle HUD", "TOGGLE_HUD"}
        };
        // Keys are the display labels (column 1) and values the action codes (column 2).
        // ToDictionary throws on a repeated key, so every label in HotasCatalog must stay unique
        // or type initialization fails.
        HotasButtonActions = System.Linq.Enumerable.ToDictionary(HotasCatalog, (string[] row) => row[1], (string[] row) => row[2]);
        // Maps the five axis display names to their axis action codes.
        HotasAxisActions = new System.Collections.Generic.Dictionary<string, string>(){{ "Pitch", "JOY_PITCH_AXIS" }, { "Yaw", "JOY_HEADING_AXIS" }, { "Roll", "JOY_BANK_AXIS" }, { "Absolute throttle", "JOY_ABS_THROTTLE_AXIS" }, { "Relative throttle", "JOY_REL_THROTTLE_AXIS" }};
        // Lists the same five names as the HotasAxisActions keys, in the same order. AxisPlotOrder
        // below repeats it as a separate array.
        HotasAxisNames = new string[]{"Pitch", "Yaw", "Roll", "Absolute throttle", "Relative throttle"};
        JoystickKeys = new string[]{"Joystick", "Joystick1", "Joystick2", "Joystick3"};
        // Keys are short control names and values are the labels shown for them. The wheel and
        // D-pad entries carry a "Wheel:" prefix.
        VirtualLabels = new System.Collections.Generic.Dictionary<string, string>(){{ "Wheel step clockwise", "Wheel: step clockwise" }, { "Wheel step counter-clockwise", "Wheel: step anticlockwise" }, { "Wheel select", "Wheel: select" }, { "Wheel cancel", "Wheel: cancel" }, { "Dpad up", "Wheel: D-pad up" }, { "Dpad down", "Wheel: D-pad down (squad)" }, { "Dpad left", "Wheel: D-pad left" }, { "Dpad right", "Wheel: D-pad right (macros)" }, { "A", "Select / confirm (A)" }, { "B", "Cancel / back (B)" }, { "X", "X button action" }, { "Y", "Y button action" }, { "LB", "Left bumper action" }, { "RB", "Right bumper action" }, { "L3", "Left stick click (L3)" }, { "R3", "Right stick click (R3)" }, { "Start", "Menu / pause (Start)" }, { "Back", "View (Back)" }, { "Left trigger", "Left trigger (secondary fire)" }, { "Right trigger", "Right trigger (primary fire)" }, { "Left stick X", "Left stick X (roll)" }, { "Left stick Y", "Left stick Y (throttle)" }, { "Right stick X", "Right stick X (yaw / wheel aim)" }, { "Right stick Y", "Right stick Y (pitch / wheel aim)" }};
        AxisPlotOrder = new string[]{"Pitch", "Yaw", "Roll", "Absolute throttle", "Relative throttle"};
        // Four colors: black for Night, a near-black Surface, and two close yellows for Ink and
        // Accent.
        Night = System.Drawing.Color.Black;
        Surface = System.Drawing.Color.FromArgb(8, 10, 7);
        Ink = System.Drawing.Color.FromArgb(247, 220, 82);
        Accent = System.Drawing.Color.FromArgb(249, 223, 54);
        // Seven buttons. Y, Start and Back are not included, unlike TapButtons below, which does
        // include Y.
        HoldButtons = new string[]{"A", "B", "X", "LB", "RB", "L3", "R3"};
        // Each MacroAction pairs an identifier with a caption. The identifiers used by
        // DefaultMacros all appear here.
        AvailableActions = new ControllerSetup.MacroAction[]{new ControllerSetup.MacroAction("shields_max", "Maximum shield energy"), new ControllerSetup.MacroAction("target_nearest_enemy", "Target nearest enemy"), new ControllerSetup.MacroAction("target_enemy_subsystem", "Target enemy subsystem"), new ControllerSetup.MacroAction("match_speed", "Match target speed"), new ControllerSetup.MacroAction("balance_energy", "Balance energy"), new ControllerSetup.MacroAction("boarding_task", "Cycle boarding party task")};
        // "engines", the argument of the ENEMY ENGINES default macro, is one of these names.
        SubsystemAliases = new string[]{"engines", "weapons", "shields", "navigation", "turrets", "sensors"};
        // Each MacroSpec holds a name, an action identifier from AvailableActions, and an
        // argument. Only target_enemy_subsystem gets a non-empty argument.
        DefaultMacros = new ControllerSetup.MacroSpec[]{new ControllerSetup.MacroSpec("SHIELDS MAX", "shields_max", ""), new ControllerSetup.MacroSpec("NEAREST ENEMY", "target_nearest_enemy", ""), new ControllerSetup.MacroSpec("ENEMY ENGINES", "target_enemy_subsystem", "engines"), new ControllerSetup.MacroSpec("MATCH SPEED", "match_speed", "")};
        // Index-aligned with the rows of LayoutCaptions: systems, targeting, macros, commands.
        LayoutNames = new string[]{"systems", "targeting", "macros", "commands"};
        // The four rows hold 8, 7, 4 and 6 captions. The macros row has four entries, the same
        // count as DefaultMacros.
        LayoutCaptions = new string[][]{
            new string[]{"All energy: shields", "All energy: weapons", "All energy: engines", "Balance energy", "Equalize shields", "Match target speed", "Transfer to shields", "Transfer to lasers"},
            new string[]{"All ships", "Target subsystem / hull", "Enemies", "Next live turret", "Clear target", "Targeting computer", "Friendlies"},
            new string[]{"Macro 1", "Macro 2", "Macro 3", "Macro 4"},
            new string[]{"Squad choice 1", "Squad choice 2", "Squad choice 3", "Squad choice 4", "Squad choice 5", "Squad choice 6"}
        };
        // Each entry holds an identifier, a caption and a flag. The flag is true only for
        // third_gun and afterburner, the two whose captions say "while held". The "none" entry
        // comes first.
        ButtonActions = new ControllerSetup.ButtonAction[]{new ControllerSetup.ButtonAction("none", "Nothing", false), new ControllerSetup.ButtonAction("target_reticle", "Target ship in reticle", false), new ControllerSetup.ButtonAction("target_attacker", "Target closest attacker", false), new ControllerSetup.ButtonAction("target_next", "Next target in selected class", false), new ControllerSetup.ButtonAction("target_nearest_enemy", "Nearest enemy", false), new ControllerSetup.ButtonAction("target_nearest_friendly", "Nearest friendly", false), new ControllerSetup.ButtonAction("target_targets_target", "Target's target", false), new ControllerSetup.ButtonAction("target_newest", "Newest ship", false), new ControllerSetup.ButtonAction("target_next_bomb", "Next bomb", false), new ControllerSetup.ButtonAction("target_clear", "Clear target", false), new ControllerSetup.ButtonAction("target_subsystem_toggle", "Subsystem / hull", false), new ControllerSetup.ButtonAction("target_subsystem_reticle", "Subsystem in sight", false), new ControllerSetup.ButtonAction("toggle_targeting_computer", "Toggle targeting computer (Z)", false), new ControllerSetup.ButtonAction("target_next_subsystem", "Next subsystem", false), new ControllerSetup.ButtonAction("toggle_mouse_mode", "Toggle mouse movement (N)", false), new ControllerSetup.ButtonAction("link_guns", "Link guns / primary firing sequence (E)", false), new ControllerSetup.ButtonAction("link_torpedoes", "Link torpedo banks / missile salvo count (Q)", false), new ControllerSetup.ButtonAction("target_live_turret", "Next live turret", false), new ControllerSetup.ButtonAction("match_speed", "Match target speed", false), new ControllerSetup.ButtonAction("cycle_secondary", "Cycle secondary bank", false), new ControllerSetup.ButtonAction("cycle_primary", "Cycle primary weapon", false), new ControllerSetup.ButtonAction("cycle_ship_mode", "Ship mode (gun control, burst, S-foils, targeting)", false), new ControllerSetup.ButtonAction("third_gun", "Third gun, B-wing / T-Blade (while held)", true), new ControllerSetup.ButtonAction("afterburner", "Afterburner (while held)", true), new ControllerSetup.ButtonAction("countermeasure", "Launch countermeasure", false), new ControllerSetup.ButtonAction("shields_max", "Maximum shields", false), new ControllerSetup.ButtonAction("weapons_max", "Maximum weapons", false), new ControllerSetup.ButtonAction("engines_max", "Maximum engines", false), new ControllerSetup.ButtonAction("balance_energy", "Balance energy", false), new ControllerSetup.ButtonAction("shield_equalize", "Equalize shields", false), new ControllerSetup.ButtonAction("transfer_shields", "Transfer energy to shields", false), new ControllerSetup.ButtonAction("transfer_weapons", "Transfer energy to lasers", false), new ControllerSetup.ButtonAction("increase_weapons", "Weapon energy +", false), new ControllerSetup.ButtonAction("decrease_weapons", "Weapon energy -", false), new ControllerSetup.ButtonAction("increase_shields", "Shield energy +", false), new ControllerSetup.ButtonAction("decrease_shields", "Shield energy -", false), new ControllerSetup.ButtonAction("increase_engines", "Engine energy +", false), new ControllerSetup.ButtonAction("decrease_engines", "Engine energy -", false), new ControllerSetup.ButtonAction("max_throttle", "Full throttle", false), new ControllerSetup.ButtonAction("zero_throttle", "Zero throttle", false), new ControllerSetup.ButtonAction("view_chase", "Chase view", false), new ControllerSetup.ButtonAction("view_external", "External view", false), new ControllerSetup.ButtonAction("toggle_hud", "Toggle HUD", false), new ControllerSetup.ButtonAction("radar_range", "Cycle radar range", false), new ControllerSetup.ButtonAction("nav_cycle", "Cycle nav point", false), new ControllerSetup.ButtonAction("auto_pilot", "Toggle autopilot", false), new ControllerSetup.ButtonAction("boarding_task", "Cycle boarding party task", false)};
        // Index-aligned with DefaultTapActions, with both arrays holding eight entries.
        TapButtons = new string[]{"A", "B", "X", "Y", "LB", "RB", "L3", "R3"};
        // Pairs by position with TapButtons: A gets target_reticle, Y gets third_gun, and R3 gets
        // target_next_subsystem. Every identifier here also exists in ButtonActions.
        DefaultTapActions = new string[]{"target_reticle", "target_attacker", "target_next", "third_gun", "cycle_secondary", "cycle_primary", "match_speed", "target_next_subsystem"};
        // Index-aligned with AxisFunctionCaptions, FsoAxisActions and DefaultCustomAxes: yaw,
        // pitch, roll, throttle.
        AxisFunctions = new string[]{"yaw", "pitch", "roll", "throttle"};
        AxisFunctionCaptions = new string[]{"Yaw (turn)", "Pitch (nose up/down)", "Roll", "Throttle (relative)"};
        // Index-aligned with AxisSourceCaptions. The fifth entry, "none", pairs with "Not used".
        AxisSources = new string[]{"left_x", "left_y", "right_x", "right_y", "none"};
        AxisSourceCaptions = new string[]{"Left stick, left/right", "Left stick, up/down", "Right stick, left/right", "Right stick, up/down", "Not used"};
        // Covers only the four stick sources. "none" has no entry, so looking it up with the
        // indexer would throw KeyNotFoundException.
        Sdl3Axes = new System.Collections.Generic.Dictionary<string, string>(){{ "left_x", "X_AXIS" }, { "left_y", "Y_AXIS" }, { "right_x", "Z_AXIS" }, { "right_y", "RX_AXIS" }};
        // By position these match AxisFunctions: yaw to the heading axis, pitch to pitch, roll to
        // bank, and throttle to the relative throttle axis.
        FsoAxisActions = new string[]{"JOY_HEADING_AXIS", "JOY_PITCH_AXIS", "JOY_BANK_AXIS", "JOY_REL_THROTTLE_AXIS"};
        // By position this gives the default custom source for each axis function: yaw from
        // right_x, pitch from right_y, roll from left_x, throttle from left_y.
        DefaultCustomAxes = new string[]{"right_x", "right_y", "left_x", "left_y"};
        // The four FsoAxisActions codes plus the absolute throttle axis.
        AllAxisActions = new string[]{"JOY_HEADING_AXIS", "JOY_PITCH_AXIS", "JOY_BANK_AXIS", "JOY_REL_THROTTLE_AXIS", "JOY_ABS_THROTTLE_AXIS"};
        AxesModes = new string[]{"classic", "classic_inverted", "official", "custom"};
    }
    /// <summary>
    /// A mutable holder whose four properties start as false and null. Readers must handle null
    /// until each collection or string is assigned.
    /// </summary>
    private sealed class HotasState {
        public bool Active {
            get;
            set;
        }
        public string PreviousPreset {
            get;
            set;
        }
        public System.Collections.Generic.Dictionary<string, string> PreviousJoystick {
            get;
            set;
        }
        public System.Collections.Generic.List<string> AppliedSlots {
            get;
            set;
        }
    }
    /// <summary>
    /// Plain field holder. All three fields start as null until set.
    /// </summary>
    private sealed class HotasRow {
        public HotasModel.Group Group;
        public string Name;
        public string Label;
    }
    private sealed partial class AxisDialog : System.Windows.Forms.Form {
        private readonly ControllerSetup host;
        /// <summary>
        /// Internal rather than private, so code in ControllerSetup can reach this list directly.
        /// </summary>
        internal readonly System.Windows.Forms.ListBox axes;
        private readonly AxisPlot plot;
        private readonly System.Windows.Forms.TrackBar deadzone;
        private readonly System.Windows.Forms.TrackBar saturation;
        private readonly System.Windows.Forms.TrackBar curve;
        private readonly System.Windows.Forms.Label deadzoneValue;
        private readonly System.Windows.Forms.Label saturationValue;
        private readonly System.Windows.Forms.Label curveValue;
        private readonly System.Windows.Forms.Label status;
        private readonly System.Windows.Forms.Label modeNote;
        private readonly System.Windows.Forms.Label calNote;
        private readonly System.Windows.Forms.CheckBox invert;
        private readonly System.Windows.Forms.Button gameMode;
        private readonly System.Windows.Forms.Button precisionMode;
        private readonly System.Windows.Forms.Button calibrate;
        private readonly System.Windows.Forms.Button resetCalibration;
        private readonly System.Windows.Forms.Button useRecommended;
        private readonly System.Windows.Forms.Button resetAxis;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Not readonly, so it can change while the dialog is open, unlike the control fields
        /// above.
        /// </summary>
        private bool loading;
        private readonly System.Collections.Generic.List<System.Windows.Forms.Control> sliderRows;
        /// <summary>
        /// These calibration fields are not readonly and can be replaced after construction.
        /// lastResult and calibrating start at their default values.
        /// </summary>
        private AxisCalibrator calibrator;
        private string calibrating;
        private int calibrationTicks;
        private CalibrationResult lastResult;
    }
}
