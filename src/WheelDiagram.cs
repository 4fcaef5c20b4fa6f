/*
 * Draws a racing-wheel controller diagram on top of the Diagram base. The constructor registers
 * every control as a named part with its shape, and the overrides paint the wheel body, the rim,
 * the pedals and each control's symbol. All wheel geometry is offset from C, which is also given
 * to the base as Pivot, while the pedals sit at fixed coordinates to the right. Labels, press
 * amounts and mapping come from three replaceable delegates, and setting WheelAngle stores the
 * inherited Angle and repaints. The pedals and the steering rim skip the base's live display and
 * paint their own state here.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelvaVel {
    // A racing wheel drawn around its pivot: the rim, the face buttons, the d-pad,
    // the shoulder and centre buttons, and the three pedals beside it.
    internal class WheelDiagram : Diagram {
        private static readonly PointF C = new PointF(270, 228); // wheel pivot
        /// <summary>
        /// Each entry is a pedal's centre x, matched by index to Pedals; every pedal is 40 wide
        /// from centre minus 20, so Clutch spans 525 to 565.
        /// </summary>
        private static readonly float[] PedalX = { 545, 600, 655 };
        private static readonly string[] Pedals = { "Clutch", "Brake", "Throttle" };

        public WheelDiagram() {
            Pivot = C;

            // Only L1, R1 and Steering get explicit Chip and Anchor points in this constructor;
            // the bumpers are 124-tall bars either side of the rim, centred vertically on the
            // pivot.
            Part p = Add("L1", Rect(C.X - 188, C.Y - 62, 34, 124, 14), true);
            p.Chip = new PointF(56, 112);
            p.Anchor = new PointF(C.X - 176, C.Y - 62);
            p = Add("R1", Rect(C.X + 154, C.Y - 62, 34, 124, 14), true);
            p.Chip = new PointF(484, 112);
            p.Anchor = new PointF(C.X + 176, C.Y - 62);

            { GraphicsPath ring = new GraphicsPath();   // the part keeps it: not disposed here
                ring.AddEllipse(C.X - 160, C.Y - 160, 320, 320);
                // Under GraphicsPath's default alternate fill mode, the inner ellipse punches out
                // the middle, so the shape covers only the band from radius 134 to 160.
                ring.AddEllipse(C.X - 134, C.Y - 134, 268, 268);    // the hole
                p = Add("Steering", ring, true);
                p.Chip = new PointF(C.X, 30);
                p.Anchor = new PointF(C.X, C.Y - 160);  // the top of the rim
            }
            // The face buttons form a diamond 22 pixels around (C.X+100, C.Y): Triangle above,
            // Circle right, Cross below, Square left.
            Add("Triangle", Circle(C.X + 100, C.Y - 22, 10), true);
            Add("Circle", Circle(C.X + 122, C.Y, 10), true);
            Add("Cross", Circle(C.X + 100, C.Y + 22, 10), true);
            Add("Square", Circle(C.X + 78, C.Y, 10), true);

            // The d-pad mirrors that layout around (C.X-100, C.Y); Up and Down are 14x20 and Left
            // and Right 20x14, each centred on its axis.
            Add("Up", Rect(C.X - 107, C.Y - 30, 14, 20, 3), true);
            Add("Down", Rect(C.X - 107, C.Y + 10, 14, 20, 3), true);
            Add("Left", Rect(C.X - 130, C.Y - 7, 20, 14, 3), true);
            Add("Right", Rect(C.X - 90, C.Y - 7, 20, 14, 3), true);

            // Three 30-wide buttons sit 7 apart above the pivot, and L3, R3 and the touch button
            // sit below the round display.
            Add("L2", Rect(C.X - 52, C.Y - 36, 30, 16, 6), true);
            Add("Options", Rect(C.X - 15, C.Y - 36, 30, 16, 6), true);
            Add("R2", Rect(C.X + 22, C.Y - 36, 30, 16, 6), true);
            Add("L3", Circle(C.X - 15, C.Y + 66, 8), true);
            Add("R3", Circle(C.X + 15, C.Y + 66, 8), true);
            Add("TouchLeft", Rect(C.X - 17, C.Y + 86, 34, 16, 6), true);

            // The pedals are the only parts added with false as the last argument.
            for (int q = 0; q < 3; q++)
                Add(Pedals[q], Rect(PedalX[q] - 20, 232, 40, 120, 9), false);
        }

        // The wheel's rotation; small changes are ignored.
        public float WheelAngle {
            get { return Angle; }
            set {
                // A change of 0.05 or less returns without storing or repainting. Because Angle
                // stays put, slow drift still adds up: from 10, setting 10.03 is ignored, but a
                // later 10.06 repaints.
                if (Math.Abs(value - Angle) <= 0.05f) return;
                Angle = value;
                Invalidate();
            }
        }

        // The label shown for each control.
        public Func<string, string> Label = t => null;
        // How far a control is pressed, while it is.
        public Func<string, float> Live = t => 0;
        // Whether a control is mapped.
        public Func<string, bool> Mapped = t => true;

        protected override string LabelOf(string target) { return Label(target); }
        protected override float LiveOf(string target) {
            // Pedals and the rim report no press to the base; pedal travel is instead painted in
            // PaintPart from Live directly.
            return Array.IndexOf(Pedals, target) >= 0 || target == "Steering"
                ? 0 : Live(target);
        }
        protected override bool Dim(string target) { return !Mapped(target); }

        // The panel behind the pedals.
        protected override void PaintBody(Graphics g) {
            // The gradient rectangle is slightly larger than the 176x160 panel so the panel lies
            // inside its span; the panel (y 214 to 374) encloses the pedals at y 232 to 352.
            using (LinearGradientBrush body = new LinearGradientBrush(
                       new RectangleF(510, 210, 180, 190),
                       Color.FromArgb(44, 46, 53), Color.FromArgb(26, 28, 33), 90f))
            using (GraphicsPath outer = Rect(512, 214, 176, 160, 14))
                g.FillPath(body, outer);
        }

        // The wheel body under the controls: crossbar, spoke, hub and the round display.
        protected override void PaintGroupUnder(Graphics g) {
            // One vertical gradient is shared by crossbar, spoke and hub; the hub is filled last
            // so it covers where the other two meet.
            using (LinearGradientBrush ribbed = new LinearGradientBrush(new RectangleF(
                       C.X - 140, C.Y - 60, 280, 200),
                       Color.FromArgb(52, 55, 63), Color.FromArgb(32, 34, 40), 90f)) {
                using (GraphicsPath rim = Rect(C.X - 142, C.Y - 22, 284, 44, 16))
                    g.FillPath(ribbed, rim);
                using (GraphicsPath spoke = Rect(C.X - 30, C.Y + 30, 60, 112, 18))
                    g.FillPath(ribbed, spoke);
                using (GraphicsPath hub = Rect(C.X - 66, C.Y - 48, 132, 100, 26))
                    g.FillPath(ribbed, hub);
            }
            using (Pen rib = new Pen(Color.FromArgb(70, 74, 85))) {
                using (GraphicsPath hub = Rect(C.X - 66, C.Y - 48, 132, 100, 26))
                    g.DrawPath(rib, hub);
            }
            // the round display
            using (SolidBrush screen = new SolidBrush(Color.FromArgb(30, 32, 38)))
                g.FillEllipse(screen, C.X - 18, C.Y - 6, 36, 36);
        }

        // The rim and the pedals are painted here; the rest is left to the base.
        protected override void PaintPart(Graphics g, Part part) {
            if (part.Target == "Steering") {
                // A 26-wide pen at radius 147 covers exactly radius 134 to 160, the same band as
                // the ring part's shape.
                using (Pen faceted = new Pen(Color.FromArgb(40, 42, 48), 26))
                    g.DrawEllipse(faceted, C.X - 147, C.Y - 147, 294, 294);
                using (Pen rim = new Pen(Color.FromArgb(62, 66, 76), 2))
                using (Pen inner = new Pen(Color.FromArgb(24, 25, 30), 2)) {
                    g.DrawEllipse(rim, C.X - 158, C.Y - 158, 316, 316);
                    g.DrawEllipse(inner, C.X - 135, C.Y - 135, 270, 270);
                    // The hover tint repeats that stroke with a faint white, so it lightens only
                    // the rim band.
                    if (part.Target == hover)
                        using (Pen tint = new Pen(Color.FromArgb(24, 255, 255, 255), 26))
                            g.DrawEllipse(tint, C.X - 147, C.Y - 147, 294, 294);
                }
                // The notch runs from C.Y-160 to C.Y-134, the full rim width, marking 12 o'clock.
                Dark.FillRounded(g, Color.FromArgb(236, 238, 242),
                    new RectangleF(C.X - 5, C.Y - 160, 10, 26), 3);  // the notch, 12:00
                // Selection is drawn here on the ring path because this branch returns before
                // base.PaintPart is reached.
                if (part.Target == Selected)                         // and the selection
                    using (Pen glow = new Pen(Color.FromArgb(70, SelectColor), 7))
                    using (Pen thin = new Pen(SelectColor, 2.2f)) {
                        g.DrawPath(glow, part.Shape);
                        g.DrawPath(thin, part.Shape);
                    }
                return;
            }
            int pedal = Array.IndexOf(Pedals, part.Target);
            if (pedal >= 0) {
                base.PaintPart(g, part);
                // the travel, filled from the bottom as the pedal is pressed
                RectangleF r = part.Shape.GetBounds();
                // Live is read directly because LiveOf returns 0 for pedals; with bounds 120 tall
                // and t = 0.25, a 30-high strip is filled up from the bottom.
                float t = Live(part.Target);
                if (t > 0) {
                    GraphicsState saved = g.Save();
                    // Intersecting the clip with the pedal shape keeps the fill inside the rounded
                    // outline, even if t exceeds 1; Save and Restore return the clip for later
                    // painting.
                    g.SetClip(part.Shape, CombineMode.Intersect);
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(200, SelectColor)))
                        g.FillRectangle(fill, r.X, r.Bottom - r.Height * t, r.Width, r.Height * t);
                    g.Restore(saved);
                }
                // For bounds at y 232 with height 120, grooves fall at 248, 260 and so on up to
                // 332: eight lines.
                using (Pen groove = new Pen(Color.FromArgb(30, 32, 37), 2))
                    for (float y = r.Y + 16; y < r.Bottom - 10; y += 12)
                        g.DrawLine(groove, r.X + 9, y, r.Right - 9, y);
                using (SolidBrush h = new SolidBrush(Dark.Heading))
                using (SolidBrush c = new SolidBrush(Mapped(part.Target)
                           ? Color.White : Dark.DimText))
                using (StringFormat center = new StringFormat {
                           Alignment = StringAlignment.Center }) {
                    g.DrawString(part.Target.ToUpperInvariant(), SmallFont, h,
                        r.X + r.Width / 2, r.Bottom + 8, center);
                    // A null label shows as "-", in white when mapped and dim text otherwise.
                    g.DrawString(Label(part.Target) ?? "-", ChipFont, c,
                        r.X + r.Width / 2, r.Bottom + 22, center);
                }
                return;
            }
            base.PaintPart(g, part);
        }
        protected override void PaintSymbol(Graphics g, Part part, bool dim) {
            RectangleF r = part.Shape.GetBounds();
            // Symbols are centred on the shape's bounds, so each glyph sits 4 to 4.5 pixels around
            // the button centre.
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            Color hue;
            switch (part.Target) {
            case "Triangle": hue = Color.FromArgb(64, 200, 170); break;
            case "Circle": hue = Color.FromArgb(236, 96, 116); break;
            case "Cross": hue = Color.FromArgb(120, 160, 245); break;
            case "Square": hue = Color.FromArgb(222, 128, 206); break;
            default: hue = Color.FromArgb(200, 204, 212); break;
            }
            // Dimming keeps the button's hue but drops its alpha to 90.
            if (dim) hue = Color.FromArgb(90, hue);
            using (Pen ink = new Pen(hue, 1.6f) { LineJoin = LineJoin.Round })
            using (SolidBrush label = new SolidBrush(dim ? Color.FromArgb(110, 114, 124)
                                                         : Color.FromArgb(220, 224, 230)))
            using (StringFormat center = new StringFormat {
                       Alignment = StringAlignment.Center,
                       LineAlignment = StringAlignment.Center }) {
                // D-pad targets match no case here, so they get no symbol.
                switch (part.Target) {
                case "Triangle":
                    g.DrawPolygon(ink, new[] { new PointF(cx, cy - 4.5f),
                        new PointF(cx + 4.5f, cy + 3.5f), new PointF(cx - 4.5f, cy + 3.5f) });
                    break;
                case "Circle":
                    g.DrawEllipse(ink, cx - 4.5f, cy - 4.5f, 9, 9);
                    break;
                case "Cross":
                    g.DrawLine(ink, cx - 4, cy - 4, cx + 4, cy + 4);
                    g.DrawLine(ink, cx + 4, cy - 4, cx - 4, cy + 4);
                    break;
                case "Square":
                    g.DrawRectangle(ink, cx - 4, cy - 4, 8, 8);
                    break;
                case "L1": case "R1":
                    g.DrawString(part.Target, SmallFont, label, r, center);
                    break;
                case "L2": case "R2": case "L3": case "R3":
                    // The text box is widened 4 pixels each side so the names are less likely to
                    // wrap or be cut inside the 30-wide buttons or the 16-wide stick circles.
                    g.DrawString(part.Target, SmallFont, label,
                        new RectangleF(r.X - 4, r.Y, r.Width + 8, r.Height), center);
                    break;
                case "Options":
                    g.DrawString("OPT", SmallFont, label,
                        new RectangleF(r.X - 4, r.Y, r.Width + 8, r.Height), center);
                    break;
                case "TouchLeft":
                    // TOUCH is the longest label, so its box gets 6 extra pixels on each side.
                    g.DrawString("TOUCH", SmallFont, label,
                        new RectangleF(r.X - 6, r.Y, r.Width + 12, r.Height), center);
                    break;
                }
            }
        }
    }
}
