/*
 * Draws a device's axes, hats and buttons as widgets on a Windows Forms control, painting each
 * with the live value from Read and the names in Labels. A click reports the control through
 * InputClicked, or drags it when Arrange is set. Rebuild turns Device.Inputs into widgets, taking
 * each position from Arrangement.Widgets when one is stored and otherwise from AutoLayout, which
 * works from the current client size. Positions are kept as canvas fractions, and Pixels converts
 * them for painting and hit-testing. When a drag ends, OnMouseUp writes the layout into
 * Arrangement and raises LayoutChanged. HotasDemoDevice feeds readings from a delegate, and
 * CalibrationResult holds an axis measurement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// A live picture of a device's controls. Widgets are kept as fractions of the
// canvas so the layout survives resizing.
internal sealed class HotasCanvas : Control
{
	static readonly Color Ink    = Color.FromArgb(247, 220, 82);
	static readonly Color Dim    = Color.FromArgb(179, 157, 77);   // secondary text
	static readonly Color Green  = Color.FromArgb(102, 231, 82);   // pressed or assigned
	static readonly Color Frame  = Color.FromArgb(149, 125, 19);   // bezel

	// Raised with (kind, index, direction): direction is 0 except on a hat, where
	// it is the POV bit of the side that was clicked.
	public event Action<string, int, int> InputClicked;
	// Raised once when a drag finishes, so the caller can store the layout.
	public event Action LayoutChanged;

	/// <summary>
	/// When null, Rebuild leaves no widgets and OnPaint shows only the prompt to plug controllers
	/// in.
	/// </summary>
	public HardwareDevice Device;
	public DeviceLayout Arrangement;
	/// <summary>
	/// Switches mouse-down from raising InputClicked to starting a drag.
	/// </summary>
	public bool Arrange;                  // drag to rearrange rather than click
	/// <summary>
	/// When false, Read is never called and every widget paints as raw 0. That puts an axis bar at
	/// its centre mark in the dim colour.
	/// </summary>
	public bool Online;

	public HotasCanvas()
	{
		// Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw repaints
		// on every size change.
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
			| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		BackColor = Color.FromArgb(8, 10, 7);
		MinimumSize = new Size(200, 140);
	}

	// Live value of an input by (kind, index); the canvas paints whatever it returns.
	public Func<string, int, int> Read = delegate { return 0; };
	/// <summary>
	/// A widget is highlighted when this equals its key. For a hat, any "Hat:Index:Bit" key also
	/// highlights the ring, while only the matching arrow turns white.
	/// </summary>
	public string HighlightKey;

	// Assigned names by key ("Kind:Index", hats "Hat:Index:Bit"), shown beside
	// each control.
	public Dictionary<string, string> Labels = new Dictionary<string, string>();

	/// <summary>
	/// Paint order is list order, and HitTest scans from the end, so the widget drawn last wins
	/// where two overlap.
	/// </summary>
	List<Widget> widgets = new List<Widget>();

	internal sealed class Widget
	{
		public string Kind;
		public int Index;
		public RectangleF Rect;   // fractions 0..1 of the canvas
	}

	// Builds the widgets from the device's inputs. A stored position wins over
	// the automatic layout, widget by widget.
	public void Rebuild()
	{
		widgets.Clear();
		if (Device == null) { Invalidate(); return; }

		LoadBackground();

		// Stored entries are keyed like automatic ones. A duplicate Kind and Index keeps the later
		// entry.
		var stored = new Dictionary<string, LayoutWidget>();
		if (Arrangement != null && Arrangement.Widgets != null)
			foreach (var w in Arrangement.Widgets)
				stored[w.Kind + ":" + w.Index] = w;

		var automatic = AutoLayout();
		foreach (var i in Device.Inputs)
		{
			string key = i.Kind + ":" + i.Index;
			RectangleF rect;
			LayoutWidget saved;
			if (stored.TryGetValue(key, out saved))
				rect = new RectangleF((float)saved.X, (float)saved.Y, (float)saved.Width, (float)saved.Height);
			else if (automatic.TryGetValue(key, out rect)) { /* automatic */ }
			else continue;
			widgets.Add(new Widget { Kind = i.Kind, Index = i.Index, Rect = rect });
		}
		Invalidate();
	}

	// Optional picture drawn faintly behind the controls.
	string backgroundPath;
	Image background;
	void LoadBackground()
	{
		string wanted = Arrangement == null ? null : Arrangement.BackgroundImage;
		// Returns early when the path is unchanged, including both null, so Rebuild does not
		// reread the file. A failed load is not retried until the path changes.
		if (wanted == backgroundPath) return;
		backgroundPath = wanted;
		if (background != null) { background.Dispose(); background = null; }
		try
		{
			if (!string.IsNullOrEmpty(wanted) && File.Exists(wanted))
			{
				// Copying into a new Bitmap lets the source be disposed, which releases the file
				// that Image.FromFile keeps open.
				using (Image source = Image.FromFile(wanted)) background = new Bitmap(source);
			}
		}
		catch (Exception)
		{
			background = null;
		}
	}

	Dictionary<string, RectangleF> AutoLayout()
	{
		var place = new Dictionary<string, RectangleF>();
		// Floors of 1 avoid division by zero before the control has a size.
		float W = Math.Max(1, ClientSize.Width), H = Math.Max(1, ClientSize.Height);
		var axes  = Device.Inputs.Where(i => i.Kind == "Axis").ToList();
		var hats  = Device.Inputs.Where(i => i.Kind == "Hat").ToList();
		var btns  = Device.Inputs.Where(i => i.Kind == "Button").ToList();

		// Axes: bars stacked down the left edge
		float barW = Math.Min(0.115f, 0.86f / Math.Max(axes.Count, 1));
		float barH = barW * 0.6f;
		for (int i = 0; i < axes.Count; i++)
			place["Axis:" + axes[i].Index] = new RectangleF(0.03f, 0.06f + i * barW, 0.27f, barH);

		// Hats: a row along the top
		float hatSize = Math.Min(0.19f * W, 0.30f * H);
		for (int i = 0; i < hats.Count; i++)
			place["Hat:" + hats[i].Index] = new RectangleF(0.36f + i * (hatSize / W + 0.025f), 0.06f, hatSize / W, hatSize / H);

		// Buttons: a grid filling the remaining area, in the order they are numbered
		int nb = btns.Count;
		if (nb > 0)
		{
			bool hasAxes = axes.Count > 0;
			float left = hasAxes ? 0.36f : 0.03f;
			float top  = hats.Count > 0 ? 0.06f + hatSize / H + 0.06f : 0.07f;
			float right = hasAxes ? 0.61f : 0.94f;
			// This is the height of the button area, not its lower edge, just as right is used as
			// its width.
			float bottom = 0.93f - top;
			// Picks columns so the grid matches the area's shape. At 800x600 with axes and a hat,
			// the area is 488x334 px, and 12 buttons give ceil(sqrt(12*488/334)) = ceil(4.19) = 5
			// columns and 3 rows.
			int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(nb * (right * W) / (bottom * H))));
			int rows = (int)Math.Ceiling((double)nb / cols);
			// In that example the cell is min(97.6, 111.3, 120) = 97.6 px, and each button takes
			// 0.86 of it, leaving a gap.
			float cell = Math.Min(Math.Min(right * W / cols, bottom * H / rows), 0.20f * Math.Min(W, H));
			for (int i = 0; i < nb; i++)
			{
				int col = i % cols, row = i / cols;
				place["Button:" + btns[i].Index] = new RectangleF(
					left + col * cell / W, top + row * cell / H,
					cell * 0.86f / W, cell * 0.86f / H);
			}
		}
		return place;
	}

	RectangleF Pixels(Widget w)
	{
		return new RectangleF(w.Rect.X * ClientSize.Width, w.Rect.Y * ClientSize.Height,
			w.Rect.Width * ClientSize.Width, w.Rect.Height * ClientSize.Height);
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		// Re-run the automatic layout only while no positions are stored
		if (Arrangement == null || Arrangement.Widgets == null || Arrangement.Widgets.Count == 0) Rebuild();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		Graphics g = e.Graphics;
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

		if (background != null)
		{
			var attributes = new System.Drawing.Imaging.ImageAttributes();
			// Halves the image's alpha so the controls stay readable over it.
			attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.50f });
			// Fits the image inside the canvas at its own aspect ratio and centres it.
			float scale = Math.Min(ClientSize.Width / (float)background.Width, ClientSize.Height / (float)background.Height);
			int w = (int)(background.Width * scale), h = (int)(background.Height * scale);
			g.DrawImage(background, new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h),
				0, 0, background.Width, background.Height, GraphicsUnit.Pixel, attributes);
			attributes.Dispose();
		}

		using (var bezel = new Pen(Frame, 1.3f)) g.DrawRectangle(bezel, 0, 0, Width - 1, Height - 1);

		if (Device == null)
		{
			using (var f = new Font("Consolas", 11f))
			using (var b = new SolidBrush(Dim))
				g.DrawString("Your controllers appear here once they are found." + Environment.NewLine
					+ "Plug them in, then press Scan controllers.", f, b, 14, 14);
			return;
		}

		using (var font = new Font("Consolas", 8.5f, FontStyle.Bold))
		using (var small = new Font("Consolas", 7.5f))
		{
			foreach (var w in widgets)
			{
				RectangleF r = Pixels(w);
				int raw = Online ? Read(w.Kind, w.Index) : 0;
				string key = w.Kind + ":" + w.Index;
				string label;
				bool assigned = Labels.TryGetValue(key, out label);
				if (w.Kind == "Hat")
				{
					// A hat counts as assigned only through its per-direction keys, so a plain
					// "Hat:Index" entry is ignored.
					assigned = false;
					var names = new List<string>();
					foreach (int trigger in new int[] { HotasModel.HatUp, HotasModel.HatRight, HotasModel.HatDown, HotasModel.HatLeft })
					{
						string bound;
						if (Labels.TryGetValue(key + ":" + trigger, out bound)) { assigned = true; names.Add(bound); }
					}
					label = string.Join(", ", names);
				}
				bool highlight = HighlightKey == key
					|| (w.Kind == "Hat" && HighlightKey != null && HighlightKey.StartsWith(key + ":"));

				if (w.Kind == "Axis")
					PaintAxis(g, r, w.Index, raw, assigned, highlight, label, font, small);
				else if (w.Kind == "Hat")
					PaintHat(g, r, w.Index, raw, assigned, highlight, key, font, small);
				else
					PaintButton(g, r, w.Index, raw != 0, assigned, highlight, label, font, small);
			}

			if (Arrange)
				using (var f = new Font("Consolas", 8.5f, FontStyle.Bold))
				using (var b = new SolidBrush(Color.FromArgb(220, 236, 120)))
					g.DrawString("ARRANGE: drag controls into place", f, b, Width - 244, Height - 20);
		}
	}

	static string Short(string text, int max)
	{
		// Example: "Throttle up" with max 6 becomes "Throt…". When max is 1 or less, one character
		// is still kept before the ellipsis.
		return text.Length <= max ? text : text.Substring(0, Math.Max(1, max - 1)) + "…";
	}

	/// <summary>
	/// The caller's bold font arrives as small and its small font as tiny. PaintButton and PaintHat
	/// follow the same order.
	/// </summary>
	void PaintAxis(Graphics g, RectangleF r, int index, int raw, bool assigned, bool highlight, string label, Font small, Font tiny)
	{
		using (var well = new SolidBrush(Color.FromArgb(14, 14, 5))) g.FillRectangle(well, r);
		// Maps raw -32768..32767 onto 0..1, and values outside that range clamp. Raw 0 gives
		// 32768/65535 ≈ 0.5, the centre mark.
		float fill = (float)Math.Max(0, Math.Min(1, (raw + 32768) / 65535.0));
		using (var bar = new SolidBrush(Online ? Color.FromArgb(200, 236, 196, 32) : Color.FromArgb(60, Dim)))
			g.FillRectangle(bar, r.X, r.Y, r.Width * fill, r.Height);
		// centre mark
		using (var mark = new Pen(Color.FromArgb(90, Frame))) g.DrawLine(mark, r.X + r.Width / 2, r.Y, r.X + r.Width / 2, r.Bottom);
		using (var edge = new Pen(highlight ? Color.White : (assigned ? Green : Frame), highlight || assigned ? 2f : 1f))
			g.DrawRectangle(edge, r.X, r.Y, r.Width, r.Height);
		using (var text = new SolidBrush(Color.White))
			g.DrawString("AXIS " + (index + 1), small, text, r.X + 4, r.Y + Math.Max(0, (r.Height - small.Height) / 2));
		if (assigned)
			using (var text = new SolidBrush(Green))
				g.DrawString(Short(label, Math.Max(6, (int)(r.Width / 7.5f))), tiny, text, r.X, r.Bottom + 1);
	}

	void PaintButton(Graphics g, RectangleF r, int index, bool down, bool assigned, bool highlight, string label, Font small, Font tiny)
	{
		float side = Math.Min(r.Width, r.Height);
		RectangleF circle = new RectangleF(r.X + (r.Width - side) / 2, r.Y + (r.Height - side) / 2, side, side);
		using (var fill = new SolidBrush(down ? Green : Color.FromArgb(110, 24, 12)))
			g.FillEllipse(fill, circle);
		using (var rim = new Pen(highlight ? Color.White : (assigned ? Color.FromArgb(120, 255, 240) : Color.FromArgb(226, 72, 45)),
			highlight || assigned ? 2.4f : 1.4f))
			g.DrawEllipse(rim, circle);

		var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
		string number = (index + 1).ToString();
		// The number is drawn only where it fits, in a font shrunk to its length.
		if (side >= 8 + 5 * number.Length)
			using (var text = new SolidBrush(down ? Color.Black : Color.White))
			using (var f = new Font("Consolas", Math.Max(5f, Math.Min(side >= 22 && number.Length < 3 ? 8.5f : 7.5f, (side - 2f) / number.Length / 0.62f * 0.75f)), FontStyle.Bold))
				g.DrawString(number, f, text, new RectangleF(circle.X - 6, circle.Y, circle.Width + 12, circle.Height), centre);
		// Labels appear only under buttons of at least 22 px, where there is room.
		if (assigned && side >= 22)
			using (var text = new SolidBrush(Color.FromArgb(120, 255, 240)))
				g.DrawString(Short(label, Math.Max(4, (int)(r.Width / 6.5f))), tiny, text, new RectangleF(r.X - 6, circle.Bottom, r.Width + 12, 14),
					new StringFormat { Alignment = StringAlignment.Center });
	}

	void PaintHat(Graphics g, RectangleF r, int index, int raw, bool assigned, bool highlight, string key, Font small, Font tiny)
	{
		float side = Math.Min(r.Width, r.Height);
		RectangleF ring = new RectangleF(r.X + (r.Width - side) / 2, r.Y + (r.Height - side) / 2, side, side);
		using (var edge = new Pen(highlight ? Color.White : (assigned ? Green : Color.FromArgb(226, 72, 45)), 1.8f))
			g.DrawEllipse(edge, ring);
		float cx = ring.X + side / 2, cy = ring.Y + side / 2;
		float reach = side * 0.34f;
		// The four directions of the hat, each lit when something is bound to it.
		// (bit, dx, dy, arrow)
		var spokes = new[] { new { Bit = HotasModel.HatUp, X = 0f, Y = -1f, T = "↑" }, new { Bit = HotasModel.HatRight, X = 1f, Y = 0f, T = "→" },
		                     new { Bit = HotasModel.HatDown, X = 0f, Y = 1f, T = "↓" }, new { Bit = HotasModel.HatLeft, X = -1f, Y = 0f, T = "←" } };
		foreach (var spoke in spokes)
		{
			string bound;
			bool has = Labels.TryGetValue(key + ":" + spoke.Bit, out bound);
			// An arrow is lit only by its exact direction key, not by the hat's own key.
			bool lit = HighlightKey == key + ":" + spoke.Bit;
			using (var brush = new SolidBrush(lit ? Color.White : (has ? Green : Color.FromArgb(120, Dim))))
				g.DrawString(spoke.T, small, brush,
					new RectangleF(cx + spoke.X * reach - 9, cy + spoke.Y * reach - 9, 18, 18),
					new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
		}
		// the cap, turned to the way it is being pushed
		float dx = 0, dy = 0;
		// Bits add up, so up with right moves the cap 0.17 of the side toward the upper right, and
		// opposite bits cancel out.
		if ((raw & HotasModel.HatUp) != 0) dy -= 1;
		if ((raw & HotasModel.HatDown) != 0) dy += 1;
		if ((raw & HotasModel.HatRight) != 0) dx += 1;
		if ((raw & HotasModel.HatLeft) != 0) dx -= 1;
		using (var cap = new SolidBrush(raw != 0 ? Green : Color.FromArgb(150, Dim)))
			g.FillEllipse(cap, cx + dx * side * 0.17f - 5, cy + dy * side * 0.17f - 5, 10, 10);
		using (var text = new SolidBrush(Color.White))
			g.DrawString("HAT " + (index + 1), tiny, text, ring.X, ring.Bottom + 1);
	}

	// ---- placement ---------------------------------------------------------------------

	Widget dragging;
	string hoverText;
	PointF grabOffset;

	Widget HitTest(Point p)
	{
		// Scans from the end so the topmost painted widget is the one found.
		for (int i = widgets.Count - 1; i >= 0; i--)
			if (Pixels(widgets[i]).Contains(p)) return widgets[i];
		return null;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		// Taking focus on any click, even outside a widget.
		Focus();
		Widget hit = HitTest(e.Location);
		if (hit == null) return;
		RectangleF rect = Pixels(hit);
		if (Arrange)
		{
			dragging = hit;
			// Keeps the grabbed point under the cursor during the drag instead of snapping the
			// corner to it.
			grabOffset = new PointF(e.X - rect.X, e.Y - rect.Y);
			Cursor = Cursors.SizeAll;
			return;
		}
		int direction = 0;
		if (hit.Kind == "Hat")
		{
			float dx = e.X - (rect.X + rect.Width / 2), dy = e.Y - (rect.Y + rect.Height / 2);
			// The side is picked by the larger offset from the widget's centre, and ties go to up
			// or down. A click 10 px right and 4 px up gives HatRight.
			direction = Math.Abs(dx) > Math.Abs(dy) ? (dx > 0 ? HotasModel.HatRight : HotasModel.HatLeft) : (dy > 0 ? HotasModel.HatDown : HotasModel.HatUp);
		}
		if (InputClicked != null) InputClicked(hit.Kind, hit.Index, direction);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (dragging == null)
		{
			Widget hit = HitTest(e.Location);
			Cursor = Arrange && hit != null ? Cursors.SizeAll : (!Arrange && hit != null ? Cursors.Hand : Cursors.Default);
			// Tooltip naming the control and what is assigned to it.
			string text = null;
			if (hit != null)
			{
				string name = hit.Kind + " " + (hit.Index + 1);
				string assigned;
				if (hit.Kind == "Hat")
				{
					// A hat lists what each of its directions is assigned to.
					var names = new List<string>();
					foreach (int bit in new int[] { HotasModel.HatUp, HotasModel.HatRight, HotasModel.HatDown, HotasModel.HatLeft })
					{
						string bound;
						if (Labels.TryGetValue("Hat:" + hit.Index + ":" + bit, out bound)) names.Add(bound);
					}
					assigned = string.Join(", ", names);
				}
				else
					assigned = Labels.TryGetValue(hit.Kind + ":" + hit.Index, out assigned) ? assigned : "";
				text = name + (string.IsNullOrEmpty(assigned) ? "" : " - " + assigned);
			}
			// The tooltip is reset only when its text changes, not on every mouse move.
			if (text != hoverText)
			{
				hoverText = text;
				hover.SetToolTip(this, text);
			}
			return;
		}
		float width = dragging.Rect.Width, height = dragging.Rect.Height;
		float x = (e.X - grabOffset.X) / ClientSize.Width, y = (e.Y - grabOffset.Y) / ClientSize.Height;
		// Clamping to 0..1-size keeps the whole widget on the canvas. A widget wider than the
		// canvas is pinned at 0.
		dragging.Rect = new RectangleF(Math.Max(0, Math.Min(1 - width, x)), Math.Max(0, Math.Min(1 - height, y)), width, height);
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		// Clicks were already reported at mouse-down, so a release with no drag does nothing.
		if (dragging == null) return;
		Widget moved = dragging;
		dragging = null;
		Cursor = Cursors.Default;
		Store(moved);
		if (LayoutChanged != null) LayoutChanged();
	}

	static double Clamp(double v) { return Math.Max(0, Math.Min(1, v)); }

	void Store(Widget w)
	{
		// Without an Arrangement to hold them, a drag moves the widget only until the next
		// Rebuild, though LayoutChanged is still raised.
		if (Arrangement == null || Arrangement.Widgets == null) return;
		var found = Arrangement.Widgets.Find(x => x.Kind == w.Kind && x.Index == w.Index);
		// No entry for this widget means the layout was not yet fully stored. Every missing widget
		// is added at its current place, which includes the moved one, so later resizes stop
		// re-running the automatic layout.
		if (found == null)
		{
			// First drag: store the whole current layout, the moved widget included
			foreach (var other in widgets)
				if (!Arrangement.Widgets.Any(x => x.Kind == other.Kind && x.Index == other.Index))
					Arrangement.Widgets.Add(new LayoutWidget
					{
						Kind = other.Kind, Index = other.Index,
						X = Clamp(other.Rect.X), Y = Clamp(other.Rect.Y),
						Width = Math.Max(.01, Clamp(other.Rect.Width)), Height = Math.Max(.01, Clamp(other.Rect.Height))
					});
			return;
		}
		found.X = Clamp(w.Rect.X);
		found.Y = Clamp(w.Rect.Y);
		found.Width = Math.Max(.01, Clamp(w.Rect.Width));
		found.Height = Math.Max(.01, Clamp(w.Rect.Height));
	}

	// Throw away the stored placement and go back to the automatic layout
	public void ResetLayout()
	{
		// Emptying the stored list also makes OnResize resume the automatic layout.
		if (Arrangement != null && Arrangement.Widgets != null) Arrangement.Widgets.Clear();
		Rebuild();
	}

	/// <summary>
	/// Delays are in milliseconds: 250 before first showing, 100 between controls, and 8000 before
	/// hiding.
	/// </summary>
	readonly ToolTip hover = new ToolTip { InitialDelay = 250, ReshowDelay = 100, AutoPopDelay = 8000 };

	protected override void Dispose(bool disposing)
	{
		// Both resources are owned by the canvas, since the background is a private copy of the
		// file's image.
		if (disposing) { if (background != null) background.Dispose(); hover.Dispose(); }
		base.Dispose(disposing);
	}
}

// A device whose readings come from a delegate instead of hardware.
internal sealed class HotasDemoDevice : FlightDevices.HardwareSession.Device
{
	/// <summary>
	/// Called for every reading, and its return value is passed straight through as the raw value.
	/// </summary>
	public Func<HardwareInput, int> Source;
	/// <summary>
	/// Reports connected at all times, since there is no hardware to lose.
	/// </summary>
	internal override bool Connected { get { return true; } }
	internal override int ReadRaw(HardwareInput input) { return Source(input); }
}

// Result of measuring an axis at rest: where it centres, how far it wandered
// and the deadzone that suggests.
internal sealed class CalibrationResult
{
	public int Center;
	public int Min;
	public int Max;
	public int Noise;
	public double RecommendedDeadzone;
	public bool Usable;
	public List<string> Notes = new List<string>();
}
