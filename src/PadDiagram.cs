/*
 * Lays out a DualShock 4 from shoulder buttons, D-pad, face buttons, touch pad, options and the
 * two sticks on the shared diagram. Labels and live levels come from the Label and Live delegates
 * the owner assigns. The body outline is built once in the constructor from a rounded rectangle
 * and two mirrored grips. At paint time the sticks are shifted by LeftStick and RightStick and
 * ringed, and each button gets its glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelvaVel
{
	/// The DualShock 4: concave grips, D-pad cross, face cluster, touch pad,
	/// and the two sticks as wells showing how far they are out.
	internal class PadDiagram : Diagram
	{
		/// <summary>
		/// Components are expected in -1..1, and PaintPart turns them into a shift of up to 10
		/// design units.
		/// </summary>
		public PointF LeftStick, RightStick;     // -1..1, drawn with their wells
		/// <summary>
		/// With the defaults, every label is null, so no chips are drawn, and no part is live.
		/// </summary>
		public Func<string, string> Label = t => null;
		public Func<string, float> Live = t => 0f;

		private readonly GraphicsPath body;

		public PadDiagram()
		{
			Add("l2", Rect(150f, 30f, 112f, 28f, 9f)).Chip = new PointF(80f, 44f);
			Add("l1", Rect(144f, 62f, 124f, 24f, 8f)).Chip = new PointF(80f, 74f);
			Add("r2", Rect(438f, 30f, 112f, 28f, 9f)).Chip = new PointF(620f, 44f);
			Add("r1", Rect(432f, 62f, 124f, 24f, 8f)).Chip = new PointF(620f, 74f);
			// leader ends just off the shoulder it belongs to
			foreach (Part p in parts)
				p.Anchor = new PointF(p.Chip.X < 350f ? p.Shape.GetBounds().Left : p.Shape.GetBounds().Right, p.Chip.Y);

			// a DualShock 4 outline: a rounded body and a grip on each side
			body = new GraphicsPath(FillMode.Winding);   // overlaps filled, not cut out
			body.AddPath(Rect(112f, 92f, 476f, 276f, 86f), false);
			foreach (bool right in new[] { false, true })
			{
				// Mirrors x across the design width so the right grip reuses the left grip's
				// coordinates.
				Func<float, float> x = v => right ? DW - v : v;
				GraphicsPath grip = new GraphicsPath();
				grip.AddBezier(x(130f), 200f, x(104f), 300f, x(112f), 420f, x(170f), 446f);
				grip.AddBezier(x(170f), 446f, x(220f), 462f, x(258f), 400f, x(282f), 340f);
				grip.AddLine(x(282f), 340f, x(250f), 200f);   // the cleft between the grips
				grip.CloseFigure();
				if (!right) grip.Reverse(); body.AddPath(grip, false);   // turning the body's way, so Winding fills it
			}

			// The remaining parts take hand-placed chips and anchors, with each anchor on the
			// part's edge toward its chip.
			Part up = Add("pad_up", Rect(216f, 161f, 28f, 36f, 5f)); up.Chip = new PointF(230f, 116f); up.Anchor = new PointF(230f, 161f);
			Part down = Add("pad_down", Rect(216f, 213f, 28f, 36f, 5f)); down.Chip = new PointF(230f, 294f); down.Anchor = new PointF(230f, 249f);
			Part left = Add("pad_left", Rect(186f, 191f, 36f, 28f, 5f)); left.Chip = new PointF(128f, 205f); left.Anchor = new PointF(186f, 205f);
			Part padRight = Add("pad_right", Rect(238f, 191f, 36f, 28f, 5f)); padRight.Chip = new PointF(322f, 205f); padRight.Anchor = new PointF(274f, 205f);

			Part tri = Add("triangle", Circle(470f, 160f, 19f)); tri.Chip = new PointF(526f, 146f); tri.Anchor = new PointF(487f, 152f);
			Part circ = Add("circle", Circle(515f, 205f, 19f)); circ.Chip = new PointF(574f, 205f); circ.Anchor = new PointF(534f, 205f);
			Part cross = Add("cross", Circle(470f, 250f, 19f)); cross.Chip = new PointF(470f, 294f); cross.Anchor = new PointF(470f, 269f);
			Part square = Add("square", Circle(425f, 205f, 19f)); square.Chip = new PointF(378f, 205f); square.Anchor = new PointF(406f, 205f);

			// The anchor equals the chip centre, so the leader has zero length and the chip covers
			// the pad.
			Part touchpad = Add("touchpad_center", Rect(300f, 110f, 100f, 64f, 12f)); touchpad.Chip = new PointF(350f, 142f); touchpad.Anchor = new PointF(350f, 142f);
			Part options = Add("options", Rect(414f, 116f, 12f, 28f, 6f)); options.Chip = new PointF(452f, 104f); options.Anchor = new PointF(426f, 116f);
			Part ls = Add("stick_left", Circle(300f, 315f, 30f)); ls.Chip = new PointF(300f, 398f); ls.Anchor = new PointF(300f, 357f);
			Part rs = Add("stick_right", Circle(400f, 315f, 30f)); rs.Chip = new PointF(400f, 398f); rs.Anchor = new PointF(400f, 357f);
		}

		protected override string LabelOf(string target) { return Label(target); }
		protected override float LiveOf(string target) { return Live(target); }

		/// <summary>
		/// The body is filled with a vertical gradient and outlined. Wells of radius 70 go behind
		/// the D-pad and face clusters, and wells of radius 42 behind the sticks.
		/// </summary>
		protected override void PaintBody(Graphics g)
		{
			using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(100f, 90f, 500f, 380f),
				Color.FromArgb(58, 61, 69), Color.FromArgb(30, 32, 38), 90f)) g.FillPath(b, body);
			using (Pen p = new Pen(Color.FromArgb(40, 255, 255, 255), 1.2f)) g.DrawPath(p, body);
			foreach (PointF cluster in new[] { new PointF(230f, 205f), new PointF(470f, 205f) })
				Well(g, cluster, 70f);
			foreach (PointF stick in new[] { new PointF(300f, 315f), new PointF(400f, 315f) })
				Well(g, stick, 42f);

			// cavities the buttons sit in, drawn on top of the body
			Dark.FillRounded(g, Color.FromArgb(44, 46, 54), new RectangleF(216f, 191f, 28f, 28f), 3f);
			Dark.FillRounded(g, Color.FromArgb(40, 42, 49), new RectangleF(274f, 116f, 12f, 28f), 6f);     // share nub
			using (SolidBrush b = new SolidBrush(Color.FromArgb(36, 38, 44)))
				g.FillEllipse(b, 341, 252, 18, 18);                            // PS face well
		}

		/// <summary>
		/// Draws a recessed circle darker at the rim, with a dark ring around it.
		/// </summary>
		protected static void Well(Graphics g, PointF c, float r)
		{
			using (GraphicsPath p = Circle(c.X, c.Y, r))
			using (PathGradientBrush b = new PathGradientBrush(p))
			{
				b.CenterColor = Color.FromArgb(34, 36, 42);
				b.SurroundColors = new[] { Color.FromArgb(22, 23, 28) };
				g.FillPath(b, p);
			}
			using (Pen ring = new Pen(Color.FromArgb(18, 19, 23), 2f))
				g.DrawEllipse(ring, c.X - r, c.Y - r, r * 2f, r * 2f);
		}

		/// <summary>
		/// The sticks are drawn shifted by their deflection, with rings at radii 10, 16 and 22
		/// around the cap. The transform is saved and restored so the shift does not carry over to
		/// later parts.
		/// </summary>
		protected override void PaintPart(Graphics g, Part part)
		{
			if (part.Target == "stick_left" || part.Target == "stick_right")
			{
				PointF o = part.Target == "stick_left" ? LeftStick : RightStick;
				GraphicsState save = g.Save();
				// For example, LeftStick (0.5, -1) draws the cap 5 units right and 10 units up.
				g.TranslateTransform(o.X * 10f, o.Y * 10f);
				base.PaintPart(g, part);
				RectangleF bounds = part.Shape.GetBounds();
				using (Pen p = new Pen(Color.FromArgb(30, 32, 37), 1.5f))
					for (float r = 10f; r <= 22f; r += 6f)
						g.DrawEllipse(p, bounds.X + bounds.Width / 2f - r,
							bounds.Y + bounds.Height / 2f - r, r * 2f, r * 2f);
				g.Restore(save);
				return;
			}
			base.PaintPart(g, part);
		}

		/// <summary>
		/// Draws each part's glyph at the centre of its bounds. Face buttons get a coloured outline
		/// shape, the D-pad gets arrows, the shoulders get their upper-cased target as text, and
		/// the sticks get L3 or R3.
		/// </summary>
		protected override void PaintSymbol(Graphics g, Part part, bool dim)
		{
			RectangleF r = part.Shape.GetBounds();
			float x = r.X + r.Width / 2f, y = r.Y + r.Height / 2f;
			Color ink = part.Target == "triangle" ? Color.FromArgb(64, 200, 170)
				: part.Target == "circle" ? Color.FromArgb(236, 96, 116)
				: part.Target == "cross" ? Color.FromArgb(120, 160, 245)
				: part.Target == "square" ? Color.FromArgb(222, 128, 206) : Color.FromArgb(200, 204, 212);
			using (Pen p = new Pen(ink, 2.2f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
			using (SolidBrush b = new SolidBrush(Color.FromArgb(220, 224, 230)))
			using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
				switch (part.Target)
				{
					case "triangle": g.DrawPolygon(p, new[] { new PointF(x, y - 8f), new PointF(x + 8f, y + 6f), new PointF(x - 8f, y + 6f) }); break;
					case "circle": g.DrawEllipse(p, x - 8f, y - 8f, 16f, 16f); break;
					case "cross": g.DrawLine(p, x - 7f, y - 7f, x + 7f, y + 7f); g.DrawLine(p, x + 7f, y - 7f, x - 7f, y + 7f); break;
					case "square": g.DrawRectangle(p, x - 7f, y - 7f, 14f, 14f); break;
					case "pad_up": Arrow(g, x, y, 0f); break;
					case "pad_right": Arrow(g, x, y, 90f); break;
					case "pad_down": Arrow(g, x, y, 180f); break;
					case "pad_left": Arrow(g, x, y, 270f); break;
					case "l1": case "l2": case "r1": case "r2":
						g.DrawString(part.Target.ToUpperInvariant(), ChipFont, b,
							new RectangleF(r.X, r.Y + 1f, r.Width, r.Height), sf); break;
					case "stick_left": case "stick_right":
						g.DrawString(part.Target == "stick_left" ? "L3" : "R3", SmallFont, b,
							new RectangleF(r.X, r.Y + 1f, r.Width, r.Height), sf); break;
				}
		}

		/// <summary>
		/// Draws a small triangle pointing up at 0 degrees, rotated about the centre. Rotation runs
		/// clockwise on screen, so 90 points right and 270 points left.
		/// </summary>
		private static void Arrow(Graphics g, float cx, float cy, float degrees)
		{
			GraphicsState save = g.Save();
			g.TranslateTransform(cx, cy);
			g.RotateTransform(degrees);
			using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 156, 168)))
				g.FillPolygon(b, new[] { new PointF(0f, -6f), new PointF(5f, 2f), new PointF(-5f, 2f) });
			g.Restore(save);
		}
	}
}
