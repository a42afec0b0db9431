/*
 * Turns raw signed 16-bit axis readings into a calibration result, and draws two WinForms
 * controls: a strip-and-curve plot for one axis and a clickable gamepad diagram. AxisCalibrator
 * collects rest samples and sweep extremes separately, and Result() derives the range, centre,
 * usability and a dead zone from them. SelfTest checks that logic against seeded synthetic data.
 * AxisPlot and GamepadView read their public fields only while painting, so setting a field does
 * not redraw by itself. GamepadView stores the scale and offset in OnPaint, and OnMouseDown reuses
 * them to map clicks back into its 600×350 design space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Collects data for one axis in two phases: readings while the control is held still, and readings
/// while it is swept end to end. The two phases can be fed in any order before Result is called.
/// </summary>
internal sealed class AxisCalibrator
{
    /// <summary>
    /// When true, the axis is treated as one-directional: Result uses only the sweep extremes and
    /// ignores rest samples.
    /// </summary>
    private readonly bool lever;
    /// <summary>
    /// Every rest reading is kept, because Result needs the median and the full spread.
    /// </summary>
    private readonly List<int> rest = new List<int>();
    /// <summary>
    /// Sentinels: sweepMax stays below sweepMin until the first FeedSweep call, and Result uses
    /// that to detect that nothing moved.
    /// </summary>
    private int sweepMin = int.MaxValue, sweepMax = int.MinValue;

    public AxisCalibrator(bool lever) { this.lever = lever; }
    public int RestSamples { get { return rest.Count; } }
    public void FeedRest(int raw) { rest.Add(raw); }

    /// <summary>
    /// Keeps only the extremes, so the order and number of sweep samples do not matter. A single
    /// sample gives min equal to max.
    /// </summary>
    public void FeedSweep(int raw)
    {
        if (raw < sweepMin) sweepMin = raw;
        if (raw > sweepMax) sweepMax = raw;
    }

    public CalibrationResult Result()
    {
        var r = new CalibrationResult();
        if (sweepMax < sweepMin) { r.Notes.Add("No movement was recorded."); return r; }
        int lo = sweepMin, hi = sweepMax;
        // Lever path: the centre is the midpoint, so -12000..20000 gives 4000. It is usable only
        // if the sweep spans at least 8192 raw units.
        if (lever)
        {
            r.Min = lo; r.Max = hi; r.Center = (lo + hi) / 2;
            r.Usable = hi - lo >= 8192;
            if (!r.Usable) r.Notes.Add("The lever barely moved. Move it from one end to the other.");
            r.RecommendedDeadzone = 0.02;
            return r;
        }
        // A stick-style axis needs at least five rest samples. This is checked before the sweep is
        // judged, so a wide sweep alone is not enough.
        if (rest.Count < 5) { r.Notes.Add("The control was not held still long enough."); return r; }
        var sorted = rest.OrderBy(v => v).ToList();
        // The median rest reading becomes the centre. With an even count the upper middle is
        // taken, so 60 samples use index 30.
        r.Center = sorted[sorted.Count / 2];
        // Noise is the total spread (max minus min) of the rest readings, not a deviation.
        r.Noise = sorted[sorted.Count - 1] - sorted[0];
        // Rest extremes widen the range, so a rest reading beyond the sweep still counts toward
        // Min and Max.
        lo = Math.Min(lo, sorted[0]); hi = Math.Max(hi, sorted[sorted.Count - 1]);
        r.Min = lo; r.Max = hi;
        // Each side is measured from the rest centre and must reach 4096. For example, centre 0
        // with a sweep of -3000..30000 fails because the negative side is only 3000.
        int neg = r.Center - lo, pos = hi - r.Center;
        r.Usable = neg >= 4096 && pos >= 4096 && hi - lo >= 8192;
        if (!r.Usable)
        {
            r.Notes.Add("The control did not travel far enough on both sides of its rest position. Sweep it fully in every direction.");
            return r;
        }
        // The dead zone is half the noise times 1.5 plus 200, taken as a fraction of the shorter
        // side, clamped to 0.02..0.25 and rounded to hundredths. With noise 3000 and a shorter
        // side of 23000: 2450/23000 ≈ 0.1065, which rounds to 0.11.
        int limit = Math.Min(neg, pos);
        r.RecommendedDeadzone = Math.Max(0.02, Math.Min(0.25, (r.Noise / 2.0 * 1.5 + 200.0) / limit));
        r.RecommendedDeadzone = Math.Round(r.RecommendedDeadzone * 100.0) / 100.0;
        // 19660 is about 60% of a 32768 half range. A shorter side of 16384 reports "50%".
        if (Math.Min(neg, pos) < 19660)
            r.Notes.Add("One side only reaches " + (int)Math.Round(Math.Min(neg, pos) * 100.0 / 32768.0) + "% of the normal range. Calibration will stretch it to full.");
        // The centre is compared with raw 0, not with the midpoint of Min and Max.
        if (Math.Abs(r.Center) > 6000)
            r.Notes.Add("This axis rests well away from the middle. Calibration will recentre it.");
        // Noise is reported as a share of the full 65535 span, so a noise of 3000 shows as 5%.
        if (r.Noise > 1500)
            r.Notes.Add("The reading wobbles by " + (int)Math.Round(r.Noise * 100.0 / 65535.0) + "% at rest. A larger dead zone is recommended.");
        return r;
    }

    /// <summary>
    /// Runs six calibrators through synthetic cases and returns false at the first failed check.
    /// Random is seeded with 7, so every run sees the same sample sequence.
    /// </summary>
    internal static bool SelfTest()
    {
        var c = new AxisCalibrator(false);
        var rnd = new Random(7);
        // Next's upper bound is exclusive, so these rest readings spread by less than 300.
        for (int i = 0; i < 60; i++) c.FeedRest(200 + rnd.Next(-150, 150));
        for (int v = -32768; v <= 32767; v += 1000) c.FeedSweep(v);
        var r = c.Result();
        if (!(r.Usable && Math.Abs(r.Center - 200) <= 200
            && r.Min <= -32000 && r.Max >= 32000 && r.Noise <= 300
            && r.RecommendedDeadzone >= 0.02 && r.RecommendedDeadzone <= 0.04)) return false;

        c = new AxisCalibrator(false);
        // The same Random keeps advancing. Here the rest spread can reach about 3000, above the
        // 1500 noise threshold, so at least one note is expected.
        for (int i = 0; i < 60; i++) c.FeedRest(3000 + rnd.Next(-1500, 1500));
        for (int v = -20000; v <= 28000; v += 500) c.FeedSweep(v);
        r = c.Result();
        if (!(r.Usable && Math.Abs(r.Center - 3000) <= 1500
            && r.Min <= -19500 && r.Max >= 27500 && r.RecommendedDeadzone >= 0.08
            && r.Notes.Count >= 1)) return false;

        // No sweep at all must give a note. Adding a ±100 sweep must still fail the per-side and
        // span checks.
        c = new AxisCalibrator(false);
        for (int i = 0; i < 60; i++) c.FeedRest(0);
        var weak = c.Result();
        if (weak.Usable || weak.Notes.Count == 0) return false;
        c.FeedSweep(100); c.FeedSweep(-100);
        if (c.Result().Usable) return false;

        // Only one rest sample, which is below the minimum of five, so even a ±30000 sweep must be
        // rejected.
        c = new AxisCalibrator(false);
        c.FeedRest(0);
        for (int v = -30000; v <= 30000; v += 1000) c.FeedSweep(v);
        if (c.Result().Usable) return false;

        // Lever case: the expected centre is (-12000 + 20000) / 2 = 4000.
        c = new AxisCalibrator(true);
        for (int v = -12000; v <= 20000; v += 500) c.FeedSweep(v);
        r = c.Result();
        if (!(r.Usable && r.Min == -12000 && r.Max == 20000 && r.Center >= 3900 && r.Center <= 4100)) return false;

        c = new AxisCalibrator(true);
        // A span of 30 is far below 8192.
        c.FeedSweep(10); c.FeedSweep(40);
        return !c.Result().Usable;
    }
}

// Draws an axis strip and its transfer curve.
internal sealed class AxisPlot : Control
{
    private static readonly Color Ink = Color.FromArgb(247, 220, 82);
    private static readonly Color Dim = Color.FromArgb(150, 134, 60);
    private static readonly Color Frame = Color.FromArgb(149, 125, 19);
    private static readonly Color Green = Color.FromArgb(102, 231, 82);

    /// <summary>
    /// Read only during painting. After changing any of these, Invalidate must be called to see the
    /// change.
    /// </summary>
    public bool Lever;
    public string Caption;
    public int Raw;
    public bool Online;
    /// <summary>
    /// Starts with a default instance, so painting and Output can read Settings before a caller
    /// assigns one.
    /// </summary>
    public HotasAxisSettings Settings = new HotasAxisSettings();

    public AxisPlot()
    {
        // Everything drawn scales with Width and Height. ResizeRedraw repaints on resize, and
        // double buffering avoids flicker during live updates.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(8, 10, 7);
    }

    /// <summary>
    /// The live dot's height comes from Throttle or Bipolar on the real Settings. The plotted curve
    /// below uses Unipolar or Bipolar on an adjusted copy.
    /// </summary>
    private double Output(int raw)
    {
        return Lever ? HotasAxisMath.Throttle(raw, Settings) : HotasAxisMath.Bipolar(raw, Settings);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var frame = new Pen(Frame, 1.3f)) g.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
        using (var small = new Font("Consolas", 8.5f, System.Drawing.FontStyle.Bold))
        using (var ink = new SolidBrush(Ink))
        using (var dim = new SolidBrush(Dim))
        {
            int pad = 14;
            float barY = 26, barH = 22;
            float stripW = Width - pad * 2;
            // Uncalibrated axes fall back to the full 16-bit range. For a lever, the centre is
            // then (-32768 + 32767) / 2, which integer division makes 0.
            int calMin = Settings.Calibrated ? Settings.CalMin : -32768;
            int calMax = Settings.Calibrated ? Settings.CalMax : 32767;
            int calCenter = Settings.Calibrated ? Settings.CalCenter : (Lever ? (calMin + calMax) / 2 : 0);
            // Maps raw values linearly across the strip: -32768 lands at pad, 32767 at pad +
            // stripW.
            Func<int, float> xOf = raw => pad + stripW * ((raw + 32768) / 65535f);

            g.DrawString(Caption ?? (Settings.Calibrated ? "Reading against the calibrated range" : "Reading against the full range (not calibrated)"), small, dim, pad, 6);
            using (var back = new SolidBrush(Color.FromArgb(14, 14, 5)))
                g.FillRectangle(back, pad, barY, stripW, barH);
            float leftX = xOf(calMin), rightX = xOf(calMax);
            using (var span = new SolidBrush(Color.FromArgb(50, Frame)))
                g.FillRectangle(span, leftX, barY, rightX - leftX, barH);
            // The dead-zone band is a fraction of each side's distance from the centre. With
            // centre 0, full range and a dead zone of 0.1, it covers about -3276..3276.
            if (!Lever)
            {
                float dz = (float)Settings.Deadzone;
                float dzL = xOf(calCenter - (int)((calCenter - calMin) * dz));
                float dzR = xOf(calCenter + (int)((calMax - calCenter) * dz));
                using (var dzBrush = new SolidBrush(Color.FromArgb(90, 226, 72, 45)))
                    g.FillRectangle(dzBrush, dzL, barY, dzR - dzL, barH);
            }
            using (var centerPen = new Pen(Dim)) g.DrawLine(centerPen, xOf(calCenter), barY - 3, xOf(calCenter), barY + barH + 3);
            using (var markPen = new Pen(Ink, 2)) { g.DrawLine(markPen, leftX, barY - 3, leftX, barY + barH + 3); g.DrawLine(markPen, rightX, barY - 3, rightX, barY + barH + 3); }
            if (Online)
            {
                using (var live = new SolidBrush(Green))
                    g.FillRectangle(live, xOf(Math.Max(-32768, Math.Min(32767, Raw))) - 2, barY - 5, 4, barH + 10);
            }
            g.DrawString("-32768", small, dim, pad, barY + barH + 6);
            g.DrawString("32767", small, dim, pad + stripW - 44, barY + barH + 6);
            if (Online) g.DrawString("raw " + Raw, small, ink, pad + stripW / 2 - 30, barY + barH + 6);

            // Transfer curve: input along the bottom axis, output up the side.
            float chartTop = barY + barH + 34;
            // The chart takes the height left below the strip and its labels. Its width is capped
            // at 1.6× its height and centred, and the chart is skipped when 40 pixels or less
            // remain.
            float chartH = Height - chartTop - 26;
            float chartW = Math.Min(stripW, chartH * 1.6f);
            float chartX = pad + (stripW - chartW) / 2;
            if (chartH > 40)
            {
                using (var grid = new Pen(Color.FromArgb(60, Frame)))
                {
                    g.DrawRectangle(grid, chartX, chartTop, chartW, chartH);
                    if (!Lever) g.DrawLine(grid, chartX + chartW / 2, chartTop, chartX + chartW / 2, chartTop + chartH);
                    g.DrawLine(grid, chartX, Lever ? chartTop + chartH : chartTop + chartH / 2, chartX + chartW, Lever ? chartTop + chartH : chartTop + chartH / 2);
                }
                // The curve is computed from the object Copy returns, with its calibration fields
                // zeroed and Invert cleared. It therefore plots the response shape rather than
                // this axis's calibration.
                var shape = Settings.Copy();
                shape.CalMin = shape.CalCenter = shape.CalMax = 0; shape.Invert = false;
                var pts = new List<PointF>();
                for (int i = 0; i <= 120; i++)
                {
                    // There are 121 samples of travel from -1 to 1. Levers map travel onto the raw
                    // range -32768..32767, and other axes map it to travel × 32767.
                    double travel = -1 + 2.0 * i / 120;
                    double value = Lever ? HotasAxisMath.Unipolar((int)Math.Round((travel + 1) / 2 * 65535 - 32768), shape) : HotasAxisMath.Bipolar((int)Math.Round(travel * 32767), shape);
                    float px = chartX + (float)((travel + 1) / 2 * chartW);
                    // Lever output 0..1 rises from the bottom edge. Bipolar output -1..1 is
                    // plotted around the middle line.
                    float py = Lever ? chartTop + chartH - (float)(value * chartH) : chartTop + chartH / 2 - (float)(value * chartH / 2);
                    pts.Add(new PointF(px, py));
                }
                using (var curve = new Pen(Ink, 2f)) g.DrawLines(curve, pts.ToArray());
                g.DrawString(Lever ? "in: lever position (low to high)   out: 0 to 100%" : "in: stick travel (-1 to 1)   out: result", small, dim, chartX, chartTop + chartH + 4);

                if (Online)
                {
                    // The same fallback range as the strip, except the centre is always 0 when
                    // uncalibrated.
                    int min = Settings.Calibrated ? Settings.CalMin : -32768, max = Settings.Calibrated ? Settings.CalMax : 32767, center = Settings.Calibrated ? Settings.CalCenter : 0;
                    double travel;
                    if (Lever)
                    {
                        // Position within min..max is clamped to 0..1, and a zero-width range
                        // gives 0 rather than dividing by zero. It is then mapped to -1..1,
                        // reversed unless Invert is set.
                        double t = max == min ? 0 : Math.Max(0, Math.Min(1, (double)(Raw - min) / (max - min)));
                        bool up = !Settings.Invert;
                        travel = (up ? 1 - t : t) * 2 - 1;
                    }
                    else
                    {
                        // Each side of the centre is scaled separately, so an uneven range still
                        // reaches ±1. For example, centre 3000 and max 28000 put raw 15500 at
                        // travel 0.5.
                        travel = Raw >= center ? (max == center ? 0 : (double)(Raw - center) / (max - center)) : (min == center ? 0 : (double)(Raw - center) / (center - min));
                        travel = Math.Max(-1, Math.Min(1, travel));
                        if (Settings.Invert) travel = -travel;
                    }
                    double result = Output(Raw);
                    float px = chartX + (float)((travel + 1) / 2 * chartW);
                    float py = Lever ? chartTop + chartH - (float)(result * chartH) : chartTop + chartH / 2 - (float)(result * chartH / 2);
                    using (var mark = new SolidBrush(Green))
                        g.FillEllipse(mark, px - 5, py - 5, 10, 10);
                    // Bipolar results carry a sign, so 0.5 reads "+50%" and -0.42 reads "-42%".
                    // Lever results read as a plain percentage.
                    g.DrawString("out " + (Lever ? ((int)Math.Round(result * 100)) + "%" : (result >= 0 ? "+" : "") + (int)Math.Round(result * 100) + "%"), small, ink, chartX + chartW - 70, chartTop + 4);
                }
            }
        }
    }
}

internal class GamepadView : Control
{
    /// <summary>
    /// Rect is in the 600×350 design space, Mask is the bit tested in the pad's buttons, and Round
    /// picks an ellipse over a rectangle.
    /// </summary>
    private class Hit { public string Name; public RectangleF Rect; public int Mask; public bool Round;
        public Hit(string n, float x, float y, float w, float h, int m, bool r) { Name = n; Rect = new RectangleF(x, y, w, h); Mask = m; Round = r; } }
    /// <summary>
    /// List order sets the arrow-key cycle and the priority when several buttons go down at once.
    /// The triggers have mask 0, so UpdatePad never selects them, and their held state comes from
    /// lt and rt instead.
    /// </summary>
    private List<Hit> hits = new List<Hit>
    {
        new Hit("LT", 85f, 15f, 95f, 30f, 0x0000, false), new Hit("RT", 420f, 15f, 95f, 30f, 0x0000, false),
        new Hit("LB", 70f, 57f, 125f, 30f, 0x0100, false), new Hit("RB", 405f, 57f, 125f, 30f, 0x0200, false),
        new Hit("Left stick", 105f, 113f, 76f, 76f, 0x0040, true), new Hit("Right stick", 348f, 214f, 76f, 76f, 0x0080, true),
        new Hit("D-pad up", 218f, 212f, 32f, 30f, 0x0001, false), new Hit("D-pad down", 218f, 268f, 32f, 30f, 0x0002, false),
        new Hit("D-pad left", 190f, 240f, 30f, 30f, 0x0004, false), new Hit("D-pad right", 248f, 240f, 30f, 30f, 0x0008, false),
        new Hit("Y", 445f, 103f, 38f, 38f, 0x8000, true), new Hit("X", 407f, 141f, 38f, 38f, 0x4000, true),
        new Hit("B", 483f, 141f, 38f, 38f, 0x2000, true), new Hit("A", 445f, 179f, 38f, 38f, 0x1000, true),
        new Hit("Back", 242f, 149f, 52f, 25f, 0x0020, false), new Hit("Start", 306f, 149f, 52f, 25f, 0x0010, false)
    };
    public bool Connected;
    public event Action<string> Selected;
    private string selection = "";
    private Pad pad;
    /// <summary>
    /// OnPaint writes scale, ox and oy, and OnMouseDown reads them. Before the first paint they are
    /// 1, 0 and 0.
    /// </summary>
    private float scale = 1;
    private float ox, oy;
    /// <summary>
    /// Used as a fraction of the stick drawing: the ring's diameter is Deadzone × 64 design units.
    /// </summary>
    public float Deadzone;

    public GamepadView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleName = "Live gamepad preview";
    }
    public void UpdatePad(Pad value)
    {
        // Only bits set now but not in the previous state count. For example, 0x1000 followed by
        // 0x1001 gives 0x0001 (D-pad up), and holding a button does not reselect it.
        ushort newly = (ushort)(value.buttons & ~pad.buttons);
        pad = value;
        // Only the first newly pressed button in list order is selected.
        foreach (var hit in hits) if (hit.Mask != 0 && (newly & hit.Mask) != 0) { Choose(hit.Name); break; }
        Invalidate();
    }
    /// <summary>
    /// All selection paths (pad presses, clicks and arrow keys) go through here, so Selected fires
    /// for each of them.
    /// </summary>
    private void Choose(string n) { selection = n; if (Selected != null) Selected(n); Invalidate(); }
    /// <summary>
    /// Names without a case, including the face buttons, bumpers and D-pad, fall through to the
    /// default text.
    /// </summary>
    public static string Description(string name)
    {
        switch (name)
        {
            case "Left stick": return "Analog X / Y travel. Click stick: L3.";
            case "Right stick": return "Analog X / Y travel. Click stick: R3.";
            case "LT": case "RT": return "Analog trigger: 0 - 255. Squeeze to check its full range.";
            case "Back": return "View / Select button. Identified here; no binding changes applied.";
            case "Start": return "Menu / Start button. Tap pauses; hold cycles camera when enabled.";
            default: return "Digital input. Press to test; green confirms input is received.";
        }
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Reverses the paint transform, subtracting the offset and dividing by the scale, so
        // clicks are tested against the design-space rectangles.
        var point = new PointF((e.X - ox) / scale, (e.Y - oy) / scale);
        foreach (var hit in hits) if (hit.Rect.Contains(point)) { Choose(hit.Name); break; }
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left)
        {
            int current = hits.FindIndex(h => h.Name == selection);
            // Adding Count - 1 steps back one place with wraparound. With no selection, current is
            // -1: Right gives index 0, and Left gives (-1 + 15 + 16) % 16 = 14, which is Back.
            int next = (current + (e.KeyCode == Keys.Right ? 1 : hits.Count - 1) + hits.Count) % hits.Count;
            Choose(hits[next].Name); e.Handled = true;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Fits the 600×350 design uniformly and centres it. A zero-sized control gives a scale of
        // 0, so nothing is drawn.
        scale = Math.Min(Width / 600f, Height / 350f);
        if (scale <= 0) return;
        ox = (Width - 600 * scale) / 2; oy = (Height - 350 * scale) / 2;
        g.TranslateTransform(ox, oy); g.ScaleTransform(scale, scale);
        using (var gridPen = new Pen(Color.FromArgb(41, 35, 6)))
        {
            for (int x = 0; x < 600; x += 30) g.DrawLine(gridPen, x, 0, x, 350);
            for (int y = 0; y < 350; y += 30) g.DrawLine(gridPen, 0, y, 600, y);
        }
        using (var outline = new Pen(Color.FromArgb(149, 125, 19), 1.3f))
        using (var grip = new Pen(Color.FromArgb(78, 66, 11), 1))
        {
            g.DrawRectangle(outline, 12, 8, 576, 332);
            g.DrawRectangle(grip, 208, 104, 184, 141);
            g.DrawLine(grip, 12, 8, 208, 104); g.DrawLine(grip, 588, 8, 392, 104);
            g.DrawLine(grip, 12, 340, 208, 245); g.DrawLine(grip, 588, 340, 392, 245);
            g.DrawLine(grip, 300, 8, 300, 104); g.DrawLine(grip, 300, 245, 300, 340);
        }
        var body = new[] { new PointF(103, 94), new PointF(202, 84), new PointF(247, 104), new PointF(353, 104), new PointF(398, 84), new PointF(497, 94), new PointF(537, 149), new PointF(564, 304), new PointF(531, 328), new PointF(485, 310), new PointF(428, 269), new PointF(172, 269), new PointF(115, 310), new PointF(69, 328), new PointF(36, 304), new PointF(63, 149) };
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            path.AddClosedCurve(body, 0.16f);
            using (var fill = new SolidBrush(Color.FromArgb(12, 12, 3))) g.FillPath(fill, path);
            using (var edge = new Pen(Color.FromArgb(236, 204, 38), 2)) g.DrawPath(edge, path);
        }
        using (var small = new Font("Segoe UI", 13f, FontStyle.Bold))
        using (var tiny = new Font("Consolas", 11f, FontStyle.Bold))
        using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            foreach (var hit in hits)
            {
                // A button lights only while connected: for its mask bit, or for a trigger value
                // above 30 out of 255.
                bool held = Connected && ((hit.Mask != 0 && (pad.buttons & hit.Mask) != 0) || (hit.Name == "LT" && pad.lt > 30) || (hit.Name == "RT" && pad.rt > 30));
                // Colour priority is held (green), then selected (red), then idle.
                Color ink = held ? Color.FromArgb(102, 231, 82) : selection == hit.Name ? Color.FromArgb(243, 75, 48) : Color.FromArgb(214, 184, 37);
                using (var fill = new SolidBrush(held ? Color.FromArgb(16, 62, 13) : Color.FromArgb(7, 8, 2)))
                using (var pen = new Pen(ink, selection == hit.Name ? 3 : 1.5f))
                {
                    if (hit.Round) { g.FillEllipse(fill, hit.Rect); g.DrawEllipse(pen, hit.Rect); }
                    else { g.FillRectangle(fill, hit.Rect); g.DrawRectangle(pen, hit.Rect.X, hit.Rect.Y, hit.Rect.Width, hit.Rect.Height); }
                }
                if (hit.Name.Contains("stick"))
                {
                    bool left = hit.Name == "Left stick";
                    // Axis values are divided by 32768 to reach about -1..1. Y is subtracted below
                    // because screen Y grows downward, and the thumb moves up to 24 units from the
                    // centre of the 76-unit box.
                    float nx = (left ? pad.lx : pad.rx) / 32768f, ny = (left ? pad.ly : pad.ry) / 32768f;
                    float centerX = hit.Rect.X + 38, centerY = hit.Rect.Y + 38;
                    using (var deadPen = new Pen(Color.FromArgb(132, 69, 24), 1))
                        g.DrawEllipse(deadPen, centerX - Deadzone * 32, centerY - Deadzone * 32, Deadzone * 64, Deadzone * 64);
                    using (var thumb = new SolidBrush(ink)) g.FillEllipse(thumb, centerX + nx * 24 - 12, centerY - ny * 24 - 12, 24, 24);
                    using (var grey = new SolidBrush(Color.FromArgb(235, 208, 80))) g.DrawString(left ? "L3" : "R3", tiny, grey, new RectangleF(hit.Rect.X, hit.Rect.Bottom + 3, 76, 20), center);
                    continue;
                }
                var label = hit.Name.Replace("D-pad ", "");
                // Back and Start show as VIEW and MENU, and D-pad names become arrows after their
                // prefix is removed.
                if (label == "Back") label = "VIEW"; if (label == "Start") label = "MENU";
                if (label == "up") label = "↑"; if (label == "down") label = "↓"; if (label == "left") label = "←"; if (label == "right") label = "→";
                using (var text = new SolidBrush(ink)) g.DrawString(label, (hit.Name == "Back" || hit.Name == "Start") ? tiny : small, text, hit.Rect, center);
                if (hit.Name == "LT" || hit.Name == "RT")
                {
                    // The meter width is proportional to the trigger value out of 255.
                    float value = (hit.Name == "LT" ? pad.lt : pad.rt) / 255f;
                    using (var meterFill = new SolidBrush(Color.FromArgb(102, 231, 82)))
                        g.FillRectangle(meterFill, hit.Rect.X, hit.Rect.Bottom + 3, hit.Rect.Width * value, 4);
                }
            }
            // The central emblem is not in hits, so clicking it selects nothing.
            using (var profilePen = new Pen(Color.FromArgb(226, 72, 45), 1.5f))
            using (var profileDot = new SolidBrush(Color.FromArgb(102, 231, 82)))
            {
                g.DrawEllipse(profilePen, 286, 192, 28, 28); g.DrawLine(profilePen, 300, 185, 300, 227);
                g.DrawLine(profilePen, 279, 206, 321, 206);
                g.DrawString("FOTG", tiny, profileDot, new RectangleF(264, 225, 72, 18), center);
            }
        }
    }
}
