/*
 * Draws a controller in a fixed 700 by 470 design space, scaled to fit the control, and maps mouse
 * positions back into that space to hover and pick parts. Subclasses register parts through Add
 * and supply the body, labels and live levels. OnPaint draws the halo and the body, then the parts
 * rotated by Angle about Pivot, then the unrotated parts, and finally the chips with their leader
 * lines. PaintChip records each chip's rectangle as it draws it, and TargetAt tests those
 * rectangles before the part shapes. Selected and hover decide the highlight, and Picked is raised
 * on a left click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WelvaVel
{
	/// A top-down controller drawing whose parts can be hovered and picked, with
	/// leader lines taking each part to a control-name chip beside it.
	internal abstract class Diagram : Control
	{
		/// <summary>
		/// Design-space width and height. All shapes, chips and anchors are given in these units,
		/// and View scales them uniformly to the control.
		/// </summary>
		protected const float DW = 700f;
		protected const float DH = 470f;
		protected static readonly Color SelectColor = Color.FromArgb(58, 120, 255);
		protected static readonly Font ChipFont = new Font(Dark.Caps(9f).FontFamily, 11f, FontStyle.Regular, GraphicsUnit.Pixel);
		protected static readonly Font SmallFont = new Font(Dark.Caps(9f).FontFamily, 9f, FontStyle.Regular, GraphicsUnit.Pixel);

		/// <summary>
		/// One clickable element. Target is the key passed to LabelOf, LiveOf, Dim, Picked and
		/// Selected, and Shape is in design units.
		/// </summary>
		protected class Part
		{
			public string Target;
			public GraphicsPath Shape;
			/// <summary>
			/// When true, the part is drawn and hit-tested rotated by Angle about Pivot.
			/// </summary>
			public bool Group;
			/// <summary>
			/// Centre of the name chip. A chip at (0,0) counts as empty, so no chip or leader is
			/// drawn for that part.
			/// </summary>
			public PointF Chip;
			/// <summary>
			/// Leader-line end on the part. The line starts at the chip edge nearest to this point.
			/// </summary>
			public PointF Anchor;
			/// <summary>
			/// Rectangle of the chip from the last paint, in design units. It is empty when no chip
			/// was drawn, and TargetAt uses it for hit-testing.
			/// </summary>
			public RectangleF ChipRect;
			public string Label;
		}

		protected readonly System.Collections.Generic.List<Part> parts = new System.Collections.Generic.List<Part>();
		protected string hover;
		public string Selected;
		public event Action<string> Picked;

		protected float Angle;          // rotation of the group parts about Pivot
		protected PointF Pivot;

		protected Diagram()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
				| ControlStyles.OptimizedDoubleBuffer, true);
			TabStop = true;
		}

		protected abstract string LabelOf(string target);
		protected abstract float LiveOf(string target);
		protected abstract void PaintBody(Graphics g);

		/// <summary>
		/// Appends the part and returns it so the caller can set Chip and Anchor. Parts added later
		/// are drawn later and win hit tests over earlier ones.
		/// </summary>
		protected Part Add(string target, GraphicsPath shape, bool group = false)
		{
			parts.Add(new Part { Target = target, Shape = shape, Group = group });
			return parts[parts.Count - 1];
		}

		protected static GraphicsPath Rect(float x, float y, float w, float h, float radius)
		{
			return Dark.RoundedRect(new RectangleF(x, y, w, h), radius);
		}

		protected static GraphicsPath Circle(float cx, float cy, float r)
		{
			GraphicsPath p = new GraphicsPath();
			p.AddEllipse(cx - r, cy - r, r * 2f, r * 2f);
			return p;
		}

		private float scale, ox, oy;

		/// <summary>
		/// Recomputes scale and offsets from the current size and caches them for ToDesign. For
		/// example, a 1400 by 470 control gives scale = min(2, 1) = 1, ox = 350 and oy = 0, so the
		/// drawing is centred horizontally.
		/// </summary>
		private Matrix View()
		{
			scale = Math.Min(Width / DW, Height / DH);
			ox = (Width - DW * scale) / 2f;
			oy = (Height - DH * scale) / 2f;
			Matrix m = new Matrix();
			m.Translate(ox, oy);
			m.Scale(scale, scale);
			return m;
		}

		private PointF ToDesign(Point p)
		{
			// The matrix itself is discarded; calling View refreshes scale, ox and oy for the
			// current size before the inverse mapping below.
			using (Matrix m = View()) { }
			return new PointF((p.X - ox) / scale, (p.Y - oy) / scale);
		}

		/// <summary>
		/// Rotates p about centre by the given degrees. For example, (10,0) about the origin by 90
		/// gives (0,10), which is clockwise on screen because y runs downward.
		/// </summary>
		private static PointF Turn(PointF p, PointF centre, float degrees)
		{
			double a = degrees * Math.PI / 180.0;
			double cos = Math.Cos(a), sin = Math.Sin(a);
			float dx = p.X - centre.X, dy = p.Y - centre.Y;
			return new PointF(centre.X + (float)(dx * cos - dy * sin),
			                  centre.Y + (float)(dx * sin + dy * cos));
		}

		/// <summary>
		/// Returns the target under a control-space point, or null. Chips are checked first so a
		/// label wins over a shape it overlaps, and shapes are checked from last-added to first so
		/// the topmost drawn part wins.
		/// </summary>
		private string TargetAt(Point point)
		{
			PointF p = ToDesign(point);
			foreach (Part c in parts)
				if (!c.ChipRect.IsEmpty && c.ChipRect.Contains(p)) return c.Target;
			// the group moves as one, so hit it counter-rotated
			for (int i = parts.Count - 1; i >= 0; i--)
			{
				Part c = parts[i];
				// Turning the mouse point by -Angle puts it into the unrotated frame the group
				// shapes are defined in.
				PointF q = c.Group ? Turn(p, Pivot, -Angle) : p;
				if (c.Shape.IsVisible(q)) return c.Target;
			}
			return null;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			string t = TargetAt(e.Location);
			Cursor = t != null ? Cursors.Hand : Cursors.Default;
			// Repaints only when the hovered target changes, not on every mouse move.
			if (t != this.hover) { this.hover = t; Invalidate(); }
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			this.hover = null;
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// Takes focus on any click so the control can receive keys, while Picked fires only
			// for a left click on a part or chip.
			Focus();
			string t = TargetAt(e.Location);
			if (null != t && MouseButtons.Left == e.Button && Picked != null) Picked(t);
		}

		protected virtual void PaintOver(Graphics g) { }
		protected virtual void PaintGroupUnder(Graphics g) { }
		protected virtual void PaintGroupOver(Graphics g) { }

		/// <summary>
		/// Subclasses can grey out a target. In PaintPart, dimming overrides the hover and live
		/// colours.
		/// </summary>
		protected virtual bool Dim(string target) { return false; }

		/// <summary>
		/// Paints in layers from back to front: halo, body, rotated group, plain parts, PaintOver,
		/// then every chip last so that chips and leader lines sit above all parts.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Dark.PaintUnder(this, g);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
			using (Matrix m = View()) g.MultiplyTransform(m);   // onto the offset a parent drawing this one into a bitmap gave

			// a quiet light pool behind the body, like a drop of light on black
			using (GraphicsPath halo = new GraphicsPath())
			{
				halo.AddEllipse(20f, 25f, DW - 40f, DH - 70f);
				using (PathGradientBrush b = new PathGradientBrush(halo))
				{
					b.CenterColor = Color.FromArgb(46, 40, 70, 160);
					b.SurroundColors = new[] { Color.FromArgb(0, 40, 70, 160) };
					g.FillPath(b, halo);
				}
			}

			PaintBody(g);

			// Graphics.Transform returns a copy, so this keeps the scaled view to restore after
			// the rotated pass and is disposed at the end.
			Matrix basic = g.Transform;
			using (Matrix spin = basic.Clone())
			{
				spin.RotateAt(Angle, Pivot);
				g.Transform = spin;
				PaintGroupUnder(g);
				foreach (Part part in parts.Where(p => p.Group)) PaintPart(g, part);
				PaintGroupOver(g);
				g.Transform = basic;
				foreach (Part part in parts.Where(p => !p.Group)) PaintPart(g, part);
				PaintOver(g);
				foreach (Part part in parts) PaintChip(g, part);
			}
			basic.Dispose();
		}

		/// <summary>
		/// Fills the part with a vertical gradient. Hover lightens it, live blends toward a pale
		/// grey by the live fraction, and dim replaces both. The symbol and the selection outline
		/// are then drawn over the fill.
		/// </summary>
		protected virtual void PaintPart(Graphics g, Part part)
		{
			RectangleF bounds = part.Shape.GetBounds();
			float live = LiveOf(part.Target);
			bool dim = Dim(part.Target);

			Color top = Color.FromArgb(62, 65, 74), bottom = Color.FromArgb(40, 42, 49);
			if (part.Target == hover) { top = Color.FromArgb(76, 80, 90); bottom = Color.FromArgb(52, 55, 63); }
			// For example, live = 0.5 moves the top colour halfway from (62,65,74) toward
			// (170,176,190).
			if (live > 0f)
			{
				top = Anim.Mix(top, Color.FromArgb(170, 176, 190), live);
				bottom = Anim.Mix(bottom, Color.FromArgb(130, 136, 150), live);
			}
			if (dim) { top = Color.FromArgb(40, 42, 48); bottom = Color.FromArgb(32, 34, 39); }

			// The gradient rectangle is one unit taller at both ends.
			using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(bounds.X, bounds.Y - 1f, bounds.Width, bounds.Height + 2f),
				top, bottom, 90f)) g.FillPath(b, part.Shape);
			using (Pen p = new Pen(dim ? Color.FromArgb(54, 57, 64) : Color.FromArgb(84, 88, 100), 1f))
				g.DrawPath(p, part.Shape);

			PaintSymbol(g, part, dim);

			if (part.Target == Selected)
			{
				using (Pen glow = new Pen(Color.FromArgb(70, SelectColor), 7f) { LineJoin = LineJoin.Round })
					g.DrawPath(glow, part.Shape);
				using (Pen edge = new Pen(SelectColor, 2.2f) { LineJoin = LineJoin.Round })
					g.DrawPath(edge, part.Shape);
			}
		}

		protected virtual void PaintSymbol(Graphics g, Part part, bool dim) { }

		/// <summary>
		/// Draws the chip and its leader and records ChipRect. The rectangle is cleared first so
		/// that a part whose label turns null stops being hit-tested.
		/// </summary>
		private void PaintChip(Graphics g, Part part)
		{
			part.ChipRect = RectangleF.Empty;
			if (part.Chip.IsEmpty) return;
			string label = LabelOf(part.Target);
			if (label == null) return;
			part.Label = label;

			SizeF s = g.MeasureString(label, ChipFont);
			// The chip is the text width plus 14, at least 26 wide and 22 high, and centred on
			// Chip.
			float w = Math.Max(26f, s.Width + 14f), h = 22f;
			RectangleF r = new RectangleF(part.Chip.X - w / 2f, part.Chip.Y - h / 2f, w, h);
			bool selected = part.Target == Selected;
			bool hovered = part.Target == hover;

			// Clamps the anchor into the chip rectangle so the leader starts at the chip edge
			// facing the part. For example, chip x from 60 to 100 with anchor x 150 gives a start
			// at x 100.
			PointF near = new PointF(
				Math.Max(r.Left, Math.Min(r.Right, part.Anchor.X)),
				Math.Max(r.Top, Math.Min(r.Bottom, part.Anchor.Y)));
			using (Pen line = new Pen(selected ? SelectColor : Color.FromArgb(78, 84, 96), 1f))
				g.DrawLine(line, near, part.Anchor);

			Color fill = selected ? Color.FromArgb(34, 84, 214)
				: hovered ? Color.FromArgb(34, 37, 44) : Color.FromArgb(20, 22, 27);
			Color edge = selected ? Color.FromArgb(120, 168, 255) : Color.FromArgb(104, 110, 124);
			Dark.FillRounded(g, fill, r, 6f);
			using (GraphicsPath path = Dark.RoundedRect(r, 6f))
				using (Pen p = new Pen(edge, 1.2f)) g.DrawPath(p, path);
			// A label of "-" is drawn in the dim text colour instead of white.
			using (SolidBrush b = new SolidBrush(label == "-" ? Dark.DimText : Color.White))
				using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
					g.DrawString(label, ChipFont, b, new RectangleF(r.X, r.Y + 1f, r.Width, r.Height), sf);
			part.ChipRect = r;
		}

		/// <summary>
		/// Draws the named part's shape alone, filled in the selection colour and fitted into r. It
		/// does nothing if no part has that target.
		/// </summary>
		public void PaintIcon(Graphics g, RectangleF r, string target)
		{
			Part part = parts.FirstOrDefault(p => p.Target == target);
			if (part == null) return;
			RectangleF b = part.Shape.GetBounds();
			// Scales the shape to 72% of r on its tighter axis. Max(1) keeps a zero-size bound
			// from dividing by zero. For example, a 40 by 40 r and 28 by 36 bounds give s =
			// min(28.8/28, 28.8/36) = 0.8.
			float s = Math.Min(r.Width * 0.72f / Math.Max(1f, b.Width), r.Height * 0.72f / Math.Max(1f, b.Height));
			Matrix save = g.Transform;
			using (Matrix m = new Matrix())
			{
				m.Translate(r.X + r.Width / 2f, r.Y + r.Height / 2f);
				m.Scale(s, s);
				// Moves the shape's centre to the origin, scales it, then places it at r's centre,
				// since the matrix operations apply in reverse order.
				m.Translate(-(b.X + b.Width / 2f), -(b.Y + b.Height / 2f));
				g.MultiplyTransform(m);
				using (SolidBrush br = new SolidBrush(SelectColor)) g.FillPath(br, part.Shape);
				// Dividing by s keeps the outline about 1.5 units wide after scaling.
				using (Pen p = new Pen(Color.FromArgb(150, 190, 255), 1.5f / s)) g.DrawPath(p, part.Shape);
			}
			g.Transform = save;
			save.Dispose();
		}
	}
}
