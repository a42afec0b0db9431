/*
 * Paints a fixed, non-interactive grid graphic scaled to the panel's current size: a bordered 8 by
 * 4 grid, a centre crosshair, edge ticks, two rings with arcs, side brackets and text labels.
 * Every coordinate is recomputed from Width and Height on each paint, and nothing is kept between
 * paints.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Decorative tactical flight grid rendered as a single vector surface, drawn with double buffering
/// and anti-aliasing.
/// </summary>
internal sealed class TacticalPanel : Panel
{
    public TacticalPanel()
    {
        DoubleBuffered = true;
        // Every coordinate depends on the size, so a resize must repaint the whole surface rather
        // than only the newly exposed strip.
        ResizeRedraw = true;
        // Decorative background: keep it out of the keyboard focus order entirely.
        SetStyle(ControlStyles.Selectable, false);
        AccessibleName = "Decorative tactical flight grid";
        // Screen readers report the panel as a graphic with this name, not as a container.
        AccessibleRole = AccessibleRole.Graphic;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = Width;
        int h = Height;
        // Integer halves, so a 600 by 300 panel gives a centre of (300, 150).
        int cx = w / 2;
        int cy = h / 2;

        using (var outer = new Pen(Color.FromArgb(232, 240, 244), 2.5f))
        using (var minor = new Pen(Color.FromArgb(150, 176, 188), 1.2f))
        using (var thin = new Pen(Color.FromArgb(40, 70, 84), 1f))
        using (var heat = new Pen(Color.FromArgb(246, 201, 69), 2.5f))
        {
            // Perimeter: border with a graph-paper grid inside.
            g.DrawRectangle(outer, 10, 8, w - 20, h - 16);
            for (int i = 1; i < 8; i++)
            {
                // Splits the inner width into eighths; i runs 1 to 7, giving seven interior
                // columns. Multiplying before dividing rounds each line on its own: for w = 600, i
                // = 1 gives 10 + 580/8 = 82 and i = 2 gives 10 + 1160/8 = 155.
                int px = 10 + i * (w - 20) / 8;
                g.DrawLine(thin, px, 8, px, h - 8);
            }
            for (int j = 1; j < 4; j++)
            {
                // Three interior rows split the inner height into quarters, so h = 300 puts the
                // first row at 8 + 284/4 = 79.
                int py = 8 + j * (h - 16) / 4;
                g.DrawLine(thin, 10, py, w - 10, py);
            }

            // Crosshair through the centre, behind the gimbal.
            g.DrawLine(minor, 10, cy, w - 10, cy);
            g.DrawLine(minor, cx, 8, cx, h - 8);
            // Scale ticks along the top and bottom edges.
            for (int i = 1; i < 8; i++)
            {
                int px = 10 + i * (w - 20) / 8;
                g.DrawLine(outer, px, 8, px, 18);
                g.DrawLine(outer, px, h - 18, px, h - 8);
            }

            // Gimbal outline: two range rings plus heading marks.
            g.DrawEllipse(minor, cx - 70, cy - 70, 140, 140);
            g.DrawEllipse(heat, cx - 46, cy - 46, 92, 92);
            // The two arcs start 180 degrees apart, at 205 and 25, and each sweeps 56 degrees, so
            // they sit on opposite sides of the ring.
            g.DrawArc(outer, cx - 66, cy - 66, 132, 132, 205, 56);
            g.DrawArc(outer, cx - 66, cy - 66, 132, 132, 25, 56);

            g.DrawLine(outer, cx - 12, cy, cx + 12, cy);
            g.DrawLine(outer, cx, cy - 12, cx, cy + 12);

            // The bracket and marker offsets are fixed pixels from the centre and do not scale;
            // they reach 132 px either side.
            g.DrawLine(outer, cx - 96, cy + 26, cx - 30, cy + 4);
            g.DrawLine(outer, cx + 96, cy + 26, cx + 30, cy + 4);
            g.DrawLine(outer, cx - 96, cy + 14, cx - 96, cy + 38);
            g.DrawLine(outer, cx + 96, cy + 14, cx + 96, cy + 38);
            g.DrawLine(heat, cx - 132, cy - 52, cx - 96, cy - 52);
            g.DrawLine(heat, cx + 96, cy - 52, cx + 132, cy - 52);

            using (var mono = new Font("Consolas", 10f, FontStyle.Bold))
            using (var ink = new SolidBrush(Color.FromArgb(232, 240, 244)))
            using (var hot = new SolidBrush(Color.FromArgb(246, 201, 69)))
            {
                // Below 560 px wide the title is dropped, while the bottom labels are always drawn
                // relative to the bottom edge.
                if (w >= 560)
                {
                    g.DrawString("TACTICAL FLIGHT GRID", mono, ink, 24, 16);
                }
                g.DrawString("VECTOR 01", mono, ink, w - 110, h - 30);
                g.DrawString("LOCK READY", mono, hot, 24, h - 30);
            }
        }
    }
}
