using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace WelvaVel {
    enum PadKind { Dual, DualSense, Xbox, Generic }

    /// <summary>
    /// A live picture of one controller: the pad diagram's drawing without its chips, shaped as
    /// the controller's kind, with what is pressed lit, the sticks where they are and the
    /// triggers filled as far as they are pulled.
    /// </summary>
    class ControllerPreview : PadDiagram {
        public const int Sony = 0x054C, Microsoft = 0x045E;
        static readonly int[] DualSenseProducts = { 0x0CE6, 0x0DF2 };   // DualSense, DualSense Edge

        public bool Connected;
        public string Caption = "";
        // Circle hides the diagram's Circle(x, y, r), which calls still reach.
        public new bool Circle;
        public bool Cross, Square, Triangle, L1, R1, L3, R3, Share, Options, Ps, Touchpad, PadUp, PadDown, PadLeft, PadRight;
        public float LX, LY, RX, RY, L2, R2;

        PadKind kind;
        GraphicsPath shell;
        readonly Dictionary<string, GraphicsPath> dual;

        public ControllerPreview() {
            TabStop = false;
            Add("share", Rect(274f, 116f, 12f, 28f, 6f));
            Add("ps", Circle(350f, 261f, 9f));
            dual = parts.ToDictionary(p => p.Target, p => (GraphicsPath)p.Shape.Clone());
        }

        public PadKind Kind {
            get { return kind; }
            set {
                if (value == kind) return;
                kind = value;
                foreach (Part part in parts) part.Shape = (GraphicsPath)dual[part.Target].Clone();
                shell = null;
                if (kind == PadKind.Xbox) {
                    // The left stick and the D-pad change places; View, Menu and the guide button.
                    foreach (Part part in parts.Where(p => p.Target.StartsWith("pad_"))) Shift(part, 70f, 110f);
                    Shift(parts.First(p => p.Target == "stick_left"), -70f, -110f);
                    Shape("share", Circle(305f, 172f, 9f));
                    Shape("options", Circle(395f, 172f, 9f));
                    Shape("ps", Circle(350f, 126f, 17f));
                    shell = Shell(new RectangleF(118f, 92f, 464f, 250f), 112f, 140f, 236f, 108f, 330f, 124f, 432f, 186f, 450f, 238f, 464f, 272f, 412f, 302f, 356f, 262f, 236f);
                } else if (kind == PadKind.DualSense) {
                    Shape("touchpad_center", Rect(292f, 100f, 116f, 76f, 14f));
                    shell = Shell(new RectangleF(106f, 86f, 488f, 282f), 96f, 124f, 196f, 94f, 306f, 100f, 428f, 166f, 452f, 224f, 472f, 262f, 404f, 288f, 340f, 250f, 196f);
                } else if (kind == PadKind.Generic) {
                    shell = Shell(new RectangleF(124f, 100f, 452f, 224f), 80f, 150f, 250f, 120f, 330f, 140f, 430f, 196f, 440f, 246f, 450f, 270f, 400f, 290f, 320f, 250f, 250f);
                }
            }
        }

        public static PadKind KindOf(int vendor, int product) {
            if (vendor == Sony) return DualSenseProducts.Contains(product) ? PadKind.DualSense : PadKind.Dual;
            return vendor == Microsoft ? PadKind.Xbox : PadKind.Generic;
        }

        static void Shift(Part part, float dx, float dy) {
            using (Matrix m = new Matrix()) {
                m.Translate(dx, dy);
                part.Shape.Transform(m);
            }
        }

        void Shape(string target, GraphicsPath shape) { parts.First(p => p.Target == target).Shape = shape; }

        // A rounded body and two grips, the right one the left one mirrored: two curves and the
        // line back up the cleft, as the pad diagram draws its own.
        static GraphicsPath Shell(RectangleF top, float radius, params float[] points) {
            GraphicsPath path = new GraphicsPath(FillMode.Winding);
            path.AddPath(Dark.RoundedRect(top, radius), false);
            foreach (bool right in new[] { false, true }) {
                Func<int, float> x = i => right ? DW - points[i] : points[i];
                GraphicsPath grip = new GraphicsPath();
                grip.AddBezier(x(0), points[1], x(2), points[3], x(4), points[5], x(6), points[7]);
                grip.AddBezier(x(6), points[7], x(8), points[9], x(10), points[11], x(12), points[13]);
                grip.AddLine(x(12), points[13], x(14), points[15]);
                grip.CloseFigure();
                if (!right) grip.Reverse();
                path.AddPath(grip, false);
            }
            return path;
        }

        bool Hidden(string target) {
            return target == "touchpad_center" && (kind == PadKind.Xbox || kind == PadKind.Generic);
        }

        protected override float LiveOf(string target) {
            switch (target) {
                case "l2": return L2;
                case "r2": return R2;
            }
            bool[] on = { Cross, Circle, Square, Triangle, L1, R1, L3, R3, Share, Options, Ps, Touchpad, PadUp, PadDown, PadLeft, PadRight };
            int i = Array.IndexOf(new[] { "cross", "circle", "square", "triangle", "l1", "r1", "stick_left", "stick_right",
                "share", "options", "ps", "touchpad_center", "pad_up", "pad_down", "pad_left", "pad_right" }, target);
            return i >= 0 && on[i] ? 1f : 0f;
        }

        protected override bool Dim(string target) { return !Connected; }

        // Only a picture: no hover, no pick, no focus.
        protected override void OnMouseMove(MouseEventArgs e) { }
        protected override void OnMouseDown(MouseEventArgs e) { }

        protected override void PaintBody(Graphics g) {
            if (shell == null) { base.PaintBody(g); return; }
            bool light = kind == PadKind.DualSense;
            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(100f, 86f, 500f, 390f),
                light ? Color.FromArgb(214, 217, 224) : Color.FromArgb(56, 59, 67), light ? Color.FromArgb(150, 154, 164) : Color.FromArgb(28, 30, 35), 90f))
                g.FillPath(b, shell);
            using (Pen p = new Pen(Color.FromArgb(40, 255, 255, 255), 1.2f)) g.DrawPath(p, shell);
            // the DualSense's black centre, where the sticks sit
            if (light) Dark.FillRounded(g, Color.FromArgb(30, 32, 38), new RectangleF(262f, 180f, 176f, 190f), 56f);
            bool xbox = kind == PadKind.Xbox;
            Well(g, new PointF(xbox ? 300f : 230f, xbox ? 315f : 205f), xbox ? 52f : 70f);
            Well(g, new PointF(470f, 205f), 70f);
            foreach (PointF stick in new[] { new PointF(xbox ? 230f : 300f, xbox ? 205f : 315f), new PointF(400f, 315f) })
                Well(g, stick, 42f);
        }

        protected override void PaintPart(Graphics g, Part part) {
            if (Hidden(part.Target)) return;
            base.PaintPart(g, part);
            float pulled = part.Target == "l2" ? L2 : part.Target == "r2" ? R2 : 0f;
            if (pulled <= 0f || !Connected) return;
            RectangleF r = part.Shape.GetBounds();
            using (Region clip = g.Clip) {
                g.SetClip(part.Shape, CombineMode.Intersect);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(150, SelectColor)))
                    g.FillRectangle(b, r.X, r.Bottom - r.Height * Math.Min(1f, pulled), r.Width, r.Height * Math.Min(1f, pulled));
                g.Clip = clip;
            }
        }

        protected override void PaintSymbol(Graphics g, Part part, bool dim) {
            int face = Array.IndexOf(new[] { "square", "cross", "circle", "triangle" }, part.Target);
            string text = null;
            Color ink = Color.FromArgb(220, 224, 230);
            if (kind == PadKind.Xbox && (face >= 0 || Array.IndexOf(new[] { "l1", "r1", "l2", "r2" }, part.Target) >= 0 || part.Target.StartsWith("stick_"))) {
                text = InputNames.PadShort(part.Target == "stick_left" ? "l3" : part.Target == "stick_right" ? "r3" : part.Target, true);
                // X blue, A green, B red, Y yellow
                if (face >= 0) ink = new[] { Color.FromArgb(90, 150, 245), Color.FromArgb(100, 200, 100), Color.FromArgb(236, 90, 90), Color.FromArgb(236, 200, 80) }[face];
            } else if (kind == PadKind.Generic && face >= 0) {
                // the buttons' own numbers: a plain pad reports Square, Cross, Circle, Triangle as 1 to 4
                text = (face + 1).ToString();
            }
            if (text == null) { base.PaintSymbol(g, part, dim); return; }
            RectangleF r = part.Shape.GetBounds();
            using (SolidBrush b = new SolidBrush(ink))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, part.Target.StartsWith("stick_") ? SmallFont : ChipFont, b, new RectangleF(r.X, r.Y + 1f, r.Width, r.Height), sf);
        }

        protected override void OnPaint(PaintEventArgs e) {
            LeftStick = new PointF(LX, LY);
            RightStick = new PointF(RX, RY);
            Graphics g = e.Graphics;
            Matrix under = g.Transform;
            if (!under.IsIdentity) {
                // Drawn into a parent's bitmap at an offset, where gradients go astray under Mono:
                // painted at the origin in a bitmap of its own, then copied.
                under.Dispose();
                using (Bitmap own = new Bitmap(Width, Height)) {
                    DrawToBitmap(own, ClientRectangle);
                    g.DrawImage(own, 0, 0);
                }
                return;
            }
            base.OnPaint(e);
            g.ResetTransform();
            under.Dispose();
            if (!Connected) {
                using (SolidBrush veil = new SolidBrush(Color.FromArgb(150, Dark.Panel))) g.FillRectangle(veil, ClientRectangle);
                TextRenderer.DrawText(g, Dark.Spaced("NOT CONNECTED"), Dark.Caps(9f), ClientRectangle, Dark.Heading,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            TextRenderer.DrawText(g, Caption, Font, new Rectangle(0, 2, Width, 20), Connected ? Dark.Text : Dark.DimText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
