/*
 * Draws an owner-painted button whose look comes from Kind, Selected, hover, press, focus and
 * Enabled. The mouse and focus overrides only update two private flags and call Invalidate.
 * OnPaint then picks colours in a fixed order, with each later state overriding the earlier ones:
 * the Kind base, then Selected, then hover, then the press brightening, then disabled. It paints
 * the fill, the outline, the corner brackets or the selection bar, the chevron, the text and the
 * focus ring, in that order.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Dark vector-style button with amber bracket corners and a subtitle. Uses single-pass painting
/// (UserPaint) and double buffering so hover/focus redraws never flash.
/// </summary>
internal sealed class VectorButton : Button
{
    /// <summary>
    /// True while the pointer is over the button; leaving clears it.
    /// </summary>
    private bool hot;
    /// <summary>
    /// Set on mouse down and cleared on mouse up or on leave, so dragging off the button drops the
    /// pressed look.
    /// </summary>
    private bool down;
    /// <summary>
    /// Created on the first paint that has a subtitle, and released in Dispose.
    /// </summary>
    private Font subFont;

    /// <summary>
    /// These are plain fields, so assigning them does not repaint; set them before the button is
    /// shown or call Invalidate afterwards.
    /// </summary>
    public ButtonKind Kind;
    public bool Selected;
    public string Subtitle;

    public VectorButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        DoubleBuffered = true;
        Margin = new Padding(3);
        // UserPaint with AllPaintingInWmPaint means OnPaint draws the entire surface, background
        // included, into one buffer.
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
            true
        );
        TabStop = true;
    }

    protected override void Dispose(bool disposing)
    {
        // The font is released only on explicit disposal, not from the finalizer path.
        if (disposing && subFont != null)
        {
            subFont.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hot = false;
        down = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        down = true;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        down = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        // The dashed ring depends on Focused, so gaining or losing focus must repaint.
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override bool ShowFocusCues
    {
        get { return true; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color accent = Color.FromArgb(246, 201, 69);
        Color white = Color.FromArgb(240, 246, 248);
        Color baseline = Color.FromArgb(120, 200, 216);
        Color danger = Color.FromArgb(226, 88, 66);
        Color fill = Color.FromArgb(10, 26, 36);
        Color border = baseline;
        Color text = ForeColor;
        Color sub = Color.FromArgb(170, 196, 206);
        int thick = 1;

        if (Kind == ButtonKind.Primary)
        {
            fill = Color.FromArgb(64, 48, 8);
            border = accent;
            thick = 2;
            text = white;
        }
        else if (Kind == ButtonKind.Danger)
        {
            fill = Color.FromArgb(28, 14, 14);
            border = Color.FromArgb(170, 70, 56);
            text = Color.FromArgb(255, 160, 140);
            sub = Color.FromArgb(214, 150, 138);
        }
        else if (Kind == ButtonKind.Nav)
        {
            fill = Color.FromArgb(6, 16, 24);
            border = Color.FromArgb(62, 92, 106);
        }
        // Selected replaces the Kind colours but is itself overridden by hover.
        if (Selected)
        {
            fill = Kind == ButtonKind.Nav ? Color.FromArgb(40, 34, 12) : Color.FromArgb(46, 40, 16);
            border = accent;
            thick = 2;
            text = white;
        }
        if (hot && Enabled)
        {
            fill = Kind == ButtonKind.Danger ? Color.FromArgb(70, 24, 20)
                : Kind == ButtonKind.Primary ? Color.FromArgb(94, 72, 12) : Color.FromArgb(24, 56, 70);
            border = Kind == ButtonKind.Danger ? danger : white;
            thick = 2;
            text = white;
        }
        // Brightens whatever fill was chosen above by 22 per channel, capped at 255; for example,
        // a hovered Primary fill of (94, 72, 12) becomes (116, 94, 34).
        if (down && Enabled)
        {
            fill = Color.FromArgb(
                Math.Min(255, fill.R + 22),
                Math.Min(255, fill.G + 22),
                Math.Min(255, fill.B + 22)
            );
        }
        // Disabled comes last and overrides every earlier choice, and the hot and down branches
        // above also check Enabled.
        if (!Enabled)
        {
            fill = Color.FromArgb(9, 16, 22);
            border = Color.FromArgb(48, 66, 76);
            text = Color.FromArgb(104, 124, 132);
            sub = text;
            thick = 1;
        }

        using (var back = new SolidBrush(fill))
        {
            g.FillRectangle(back, ClientRectangle);
        }
        using (var outline = new Pen(border, thick))
        {
            // Insets by half the pen width so the stroke stays inside the control: at thickness 2
            // the inset is 1, with a rectangle of Width - 3 by Height - 3.
            int inset = thick / 2;
            g.DrawRectangle(outline, inset, inset, Width - 1 - thick, Height - 1 - thick);
            if (Kind != ButtonKind.Nav)
            {
                // Corner brackets sit at the top-left and bottom-right, amber when enabled and in
                // the border colour when disabled.
                using (var corner = new Pen(Enabled ? accent : border, 3f))
                {
                    g.DrawLine(corner, 1, 1, 22, 1);
                    g.DrawLine(corner, 1, 1, 1, 20);
                    g.DrawLine(corner, Width - 23, Height - 2, Width - 2, Height - 2);
                    g.DrawLine(corner, Width - 2, Height - 22, Width - 2, Height - 2);
                }
            }
        }
        if (Kind == ButtonKind.Nav && Selected)
        {
            using (var bar = new SolidBrush(accent))
            {
                // A selected Nav row shows a 6 px accent bar on its left edge in place of corner
                // brackets.
                g.FillRectangle(bar, 0, 0, 6, Height);
            }
        }
        // Trailing chevron shows these rows advance into another step.
        if (Kind != ButtonKind.Nav)
        {
            using (var chev = new Pen(Enabled ? text : border, 2f))
            {
                // The chevron centre sits 24 px from the right edge, inside the 40 px that non-Nav
                // text leaves free.
                int cx = Width - 24;
                int cy = Height / 2;
                g.DrawLines(
                    chev,
                    new[]
                    {
                        new Point(cx - 5, cy - 6),
                        new Point(cx + 1, cy),
                        new Point(cx - 5, cy + 6),
                    }
                );
            }
        }

        // Non-Nav text reserves 40 px on the right so it is ellipsized before it reaches the
        // chevron.
        int left = Kind == ButtonKind.Nav ? 18 : 16;
        int rightReserve = Kind == ButtonKind.Nav ? 8 : 40;
        if (string.IsNullOrEmpty(Subtitle))
        {
            TextRenderer.DrawText(
                g,
                Text,
                Font,
                new Rectangle(left, 0, Width - left - rightReserve, Height),
                text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
            );
        }
        else
        {
            if (subFont == null)
            {
                subFont = new Font("Consolas", 9.5f);
            }
            int titleH = TextRenderer.MeasureText(g, Text, Font).Height;
            int subH = TextRenderer.MeasureText(g, Subtitle, subFont).Height;
            // Centres the title, a 2 px gap and the subtitle as one block: with Height 56, titleH
            // 20 and subH 17, top = (56 - 39) / 2 = 8, and the subtitle starts at 30.
            int top = (Height - (titleH + subH + 2)) / 2;
            TextRenderer.DrawText(
                g,
                Text,
                Font,
                new Rectangle(left, top, Width - left - rightReserve, titleH),
                text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding
            );
            TextRenderer.DrawText(
                g,
                Subtitle,
                subFont,
                new Rectangle(left, top + titleH + 2, Width - left - rightReserve, subH),
                sub,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding
            );
        }

        // The ring is drawn whenever the button has focus, 5 px inside each edge.
        if (Focused)
        {
            using (
                var ring = new Pen(white, 2f)
                {
                    DashStyle = DashStyle.Dash,
                }
            )
            {
                g.DrawRectangle(ring, 5, 5, Width - 11, Height - 11);
            }
        }
    }
}
