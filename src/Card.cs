using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaVel
{
    /// <summary>
    /// The task card: a framed layout panel with rounded corners.
    /// Lays out its children like a table; everything else is painting.
    /// </summary>
    class Card : TableLayoutPanel
    {
        public readonly Color Fill;
        public float Radius = 4;
        public Color Edge = Dark.Border;

        public Card(Color fill)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Fill = fill;
            // opaque tints paint their own body; the artwork card keeps the
            // parent's backdrop behind its translucent body
            BackColor = fill.A == 255 ? fill : Color.Transparent;
            // One full-width column, so children stack vertically.
            ColumnCount = 1;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Transparent cards show the blurred backdrop through their translucent fill.
            Dark.PaintUnder(this, g);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            using (GraphicsPath p = Dark.RoundedRect(r, Radius))
            {
                using (SolidBrush b = new SolidBrush(Fill))
                    g.FillPath(b, p);
                // An empty Edge colour means no border.
                if (!Edge.IsEmpty)
                    using (Pen pen = new Pen(Edge))
                        g.DrawPath(pen, p);
            }
        }
    }

    /// <summary>
    /// The dark progress strip: a dim track with a brand fill. WinForms' native bar
    /// is a green or grey system rectangle, neither of which belongs in the scheme.
    /// </summary>
    class DarkBar : Control
    {
        int minimum, value, maximum = 100;

        public DarkBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; Invalidate(); }
        }

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; Invalidate(); }
        }

        public int Value
        {
            get { return value; }
            set
            {
                // Setting the same value again causes no repaint.
                if (value == this.value) return;
                this.value = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF track = new RectangleF(0, 0, Width - 0.5f, Height - 0.5f);
            Dark.FillRounded(g, Dark.Field, track, Height / 2f);
            int span = maximum - minimum;
            // The setters accept any numbers; painting clamps the fraction to 0..1 and draws an
            // empty track when maximum is not above minimum. Value 25 of 0..100 on a 200 px bar
            // fills about 50 px.
            float fraction = span > 0 ? Math.Max(0, Math.Min(1, (value - minimum) / (float)span)) : 0;
            if (fraction > 0)
                Dark.FillRounded(g, Dark.Accent,
                    new RectangleF(0, 0, Math.Max(Height, (Width - 0.5f) * fraction), Height - 0.5f), Height / 2f);
        }
    }
}
