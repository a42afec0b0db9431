/*
 * Small data holders for controller setup: a virtual controller's axis, button and hat counts, a
 * macro action's id with its caption, and a macro's label, action and argument.
 */
using System;
using System.Windows.Forms;

internal partial class ControllerSetup : Form
{
    /// <summary>
    /// One virtual controller: how many axes, buttons and hats it has.
    /// </summary>
    private sealed class StressDevice { public string Name; public int Axes; public int Buttons; public int Hats; }

    private sealed class MacroAction
    {
        public readonly string Id;
        public readonly string Caption;
        public MacroAction(string id, string caption) { Id = id; Caption = caption; }
        /// <summary>
        /// List and combo boxes show an item through ToString, so this item displays its Caption
        /// rather than its Id.
        /// </summary>
        public override string ToString() { return Caption; }
    }

    private sealed class MacroSpec
    {
        public string Label;
        public string Action;
        public string Argument;
        public MacroSpec(string label, string action, string argument) { Label = label; Action = action; Argument = argument; }
    }

    public sealed partial class ProfileMacro
    {
        public string label { get; set; }
    }
}
