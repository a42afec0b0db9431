/*
 * Two WinForms drawing pieces. TargetingTitle is a custom-painted black header bar with a logo,
 * title text and a reticle box. TargetingFrame adds a Paint handler that outlines any control with
 * gold corner accents. The logo is loaded once in the constructor and disposed with the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

internal sealed class TargetingTitle : Control
{
    private static readonly Color Gold = Color.FromArgb(247, 219, 49);
    private static readonly Color Red = Color.FromArgb(239, 73, 48);
    private static readonly Color Green = Color.FromArgb(111, 224, 91);
    private readonly Image logo;

    public TargetingTitle()
    {
        // Layout depends on Width and Height, so ResizeRedraw repaints on every resize. Double
        // buffering avoids flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Black;
        string path = ConsoleAsset.File(Path.Combine("Assets", "FlightControl.png"));
        if (File.Exists(path))
        {
            // GDI+ needs the source stream for the image's lifetime. Copying into a new Bitmap
            // lets both be disposed and leaves the file unlocked.
            using (MemoryStream memory = new MemoryStream(File.ReadAllBytes(path)))
            using (Image original = Image.FromStream(memory))
                logo = new Bitmap(original);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && logo != null) { logo.Dispose(); }
        base.Dispose(disposing);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.Clear(Color.Black);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Composition is drawn for an 86 px high bar and scaled uniformly to the control's height.
        float scale = Math.Max(0.5f, Height / 86f);
        g.ScaleTransform(scale, scale);
        float width = Width / scale;
        using (Pen grid = new Pen(Color.FromArgb(103, 87, 20))) using (Pen gold = new Pen(Gold, 1.6f))
        using (Pen red = new Pen(Red, 1.5f)) using (SolidBrush green = new SolidBrush(Green))
        using (SolidBrush goldBrush = new SolidBrush(Gold)) using (Font title = new Font("Consolas", 16f * 1.5f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Font small = new Font("Consolas", 10f, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            if (logo != null)
            {
                // Crops 8% from each edge of the logo into a 78-unit square.
                float inset = logo.Width * 0.08f;
                g.DrawImage(logo, new RectangleF(0, 1, 78, 78), new RectangleF(inset, inset, logo.Width - 2 * inset, logo.Height - 2 * inset), GraphicsUnit.Pixel);
            }
            g.DrawString("FLIGHT CONTROL", title, goldBrush, 84f, 13f);
            g.DrawString("TARGETING COMPUTER  /  HANDHELD CONFIGURATION", small, green, 86f, 48f);

            // The box ends 11 units from the right edge and is at most 195 wide. Its left edge
            // never goes below 395, so it stays clear of the text. It is drawn only for widths
            // above 536 units: at width 1000, right is 989 and left is 794.
            float right = width - 11f, left = Math.Max(395f, right - 195f);
            if (right - left > 130f)
            {
                g.DrawRectangle(gold, left, 8f, right - left, 54f);
                g.DrawRectangle(grid, left + 56f, 21f, right - left - 112f, 27f);
                g.DrawLine(gold, left, 8f, left + 56f, 21f);
                g.DrawLine(gold, right, 8f, right - 56f, 21f);
                g.DrawLine(gold, left, 62f, left + 56f, 48f);
                g.DrawLine(gold, right, 62f, right - 56f, 48f);
                g.DrawLine(grid, left, 35f, right, 35f);
                // A red ring and a vertical line mark the centre of the box.
                float cx = (left + right) / 2f;
                g.DrawEllipse(red, cx - 9f, 26f, 18f, 18f);
                g.DrawLine(red, cx, 19f, cx, 51f);
                g.DrawString("S H I E L D   5", small, green, left + 36f, 68f);
            }
        }
    }
}

internal static class TargetingFrame
{
    public static void Apply(Control control)
    {
        // Each call adds another handler, so the frame draws once per call.
        control.Paint += delegate(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle bounds = control.ClientRectangle;
            bounds.Inflate(-1, -1);
            // Inflate shrinks the rectangle by 1 px per side, and frames under 8 px are skipped.
            if (bounds.Width < 8 || bounds.Height < 8) return;
            using (Pen pen = new Pen(Color.FromArgb(125, 105, 24), 1f))
            using (Pen accent = new Pen(Color.FromArgb(246, 211, 49), 2f))
            {
                g.DrawRectangle(pen, bounds);
                // Each accent is an eighth of the shorter side, capped at 17. Bounds of 100×60
                // give min(17, 7) = 7, drawn at the top-left and bottom-right corners only.
                int c = Math.Min(17, Math.Min(bounds.Width, bounds.Height) / 8);
                g.DrawLine(accent, bounds.Left, bounds.Top, bounds.Left + c, bounds.Top);
                g.DrawLine(accent, bounds.Left, bounds.Top, bounds.Left, bounds.Top + c);
                g.DrawLine(accent, bounds.Right, bounds.Bottom, bounds.Right - c, bounds.Bottom);
                g.DrawLine(accent, bounds.Right, bounds.Bottom, bounds.Right, bounds.Bottom - c);
            }
        };
    }
}
