/*
 * Custom-drawn WinForms controls. Segmented keeps a selected index and a fractional position, at,
 * that slides toward it over time. Mouse moves set a hover slot, clicks set the index, and
 * painting places the pill and tints the labels from at. DevicePill and TriggerMeter repaint only
 * when their state changes, and SlotRow places its child controls from its Two and Meter flags
 * during layout. The transparent controls call Dark.PaintUnder before drawing their own shapes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaVel
{
    /// <summary>
    /// Combo boxes display an item through ToString, so a Choice shows its Text while its Value is
    /// kept alongside.
    /// </summary>
    internal class Choice
    {
        public string Value;
        public string Text;
        public override string ToString() { return Text; }
    }

    // A segmented control: a track with a sliding pill, values 0..n.
    internal class Segmented : Control
    {
        private readonly string[] items;
        /// <summary>
        /// hover is -1 while the pointer is outside; otherwise it is the slot under the pointer.
        /// </summary>
        private int selected = 0, hover = -1;
        /// <summary>
        /// Bumped on each selection change. An animation callback captures the value it started
        /// with and stops once that no longer matches.
        /// </summary>
        private int version;
        /// <summary>
        /// Pill position in slot units, from 0 to items.Length - 1, with fractional values during a
        /// slide.
        /// </summary>
        private float at;

        public event EventHandler SelectedIndexChanged;

        public Segmented(params string[] items)
        {
            this.items = items;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            // Gives 110 pixels per slot plus 4 on each side, the same inset that Slot and IndexAt
            // use. Three items give a size of 338 by 46.
            Size = new Size(110 * items.Length + 8, 46);
        }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                if (value == selected) return;
                // from is read before selected changes, so the slide starts wherever the pill sits
                // now, even part way through an earlier slide.
                float from = at;
                selected = value;
                int mine = ++version;
                int start = Environment.TickCount;
                // Without a handle, or while hidden, the pill jumps straight to the new slot.
                if (!IsHandleCreated || !Visible) { at = value; }
                else Anim.Run(delegate
                {
                    if (mine != version || IsDisposed) return false;
                    // k runs from 0 to 1 over 180 ms, so 90 ms in it is 0.5. The callback returns
                    // true until k reaches 1, and false once a newer selection or disposal has
                    // taken over.
                    float k = Math.Min(1f, (Environment.TickCount - start) / 180.0f);
                    at = from + (selected - from) * Anim.Ease(k);
                    Invalidate();
                    return k < 1f;
                });
                Invalidate();
                // The event fires at once, before any slide finishes. The setter stores value as
                // given, while clicks arrive already clamped by IndexAt.
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        private float Slot { get { return (Width - 8) / (float)items.Length; } }

        /// <summary>
        /// Maps a pixel to a slot and clamps it. With 110-pixel slots, x = 200 gives 196 / 110 =
        /// 1.78, truncated to slot 1. Points inside the insets map to the first or last slot.
        /// </summary>
        private int IndexAt(int x) { return Math.Max(0, Math.Min(items.Length - 1, (int)((x - 4) / Slot))); }

        /// <summary>
        /// Repaints only when the hovered slot changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int h = IndexAt(e.X); if (h != hover) { hover = h; Invalidate(); } }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) SelectedIndex = IndexAt(e.X); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset keeps the one-pixel border on pixel centres inside the bounds.
            // A radius of half the height rounds the ends fully.
            RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Dark.FillRounded(g, Dark.Back, track, track.Height / 2);
            using (GraphicsPath p = Dark.RoundedRect(track, track.Height / 2))
                using (Pen pen = new Pen(Dark.Border)) g.DrawPath(pen, p);

            float slot = Slot;
            // Because at is fractional, the pill slides smoothly. For example, at = 1.5 with
            // 110-pixel slots puts its left edge at x = 169.
            RectangleF pill = new RectangleF(4 + at * slot, 4, slot, Height - 8);
            Dark.FillRounded(g, Color.White, pill, pill.Height / 2);

            for (int i = 0; i < items.Length; i++)
            {
                Rectangle r = new Rectangle((int)(4 + i * slot), 0, (int)slot, Height);
                // blend is 1 for the slot exactly under the pill and falls linearly to 0 one slot
                // away, so at = 0.5 gives 0.5 to slots 0 and 1. It weights the mix between the
                // label colour and Dark.Back.
                float blend = Math.Max(0, 1 - Math.Abs(at - i));
                Color fore = Anim.Mix(i == hover ? Color.FromArgb(214, 218, 226) : Dark.DimText, Dark.Back, blend);
                TextRenderer.DrawText(g, Dark.Spaced(items[i]), Dark.Caps(9), r, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }

    // A status pill: a dot, a title and a detail line.
    internal class DevicePill : Control
    {
        public bool On;
        public string Title = ""; public string Detail = "";

        public DevicePill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(220, 46);
        }

        public void Show(bool on, string title, string detail)
        {
            // Calling this repeatedly with the same state causes no invalidation.
            if (on == On && title == Title && detail == Detail) return;
            On = on; Title = title; Detail = detail;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Dark.FillRounded(g, Dark.Back, track, track.Height / 2);
            using (GraphicsPath p = Dark.RoundedRect(track, track.Height / 2))
                using (Pen pen = new Pen(Dark.Border)) g.DrawPath(pen, p);

            Color dot = On ? Color.FromArgb(0x34, 0xc7, 0x59) : Color.FromArgb(96, 101, 112);
            // When on, a translucent 16-pixel disc is drawn behind the 8-pixel dot, and both are
            // centred at x = 21 and half the height.
            if (On) using (SolidBrush ring = new SolidBrush(Color.FromArgb(50, dot)))
                    g.FillEllipse(ring, 13f, Height / 2f - 8, 16f, 16f);
            using (SolidBrush b = new SolidBrush(dot))
                g.FillEllipse(b, 17f, Height / 2f - 4, 8f, 8f);
            // The title font is created and disposed on every paint. The title row (y 5 to 25) and
            // the detail row (y 23 to 41) both leave 10 pixels free on the right and end with an
            // ellipsis when too long.
            using (Font f = new Font("Segoe UI Semibold", 9.5f))
                TextRenderer.DrawText(g, Title, f, new Rectangle(36, 5, Width - 46, 20), Dark.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, Detail, Font, new Rectangle(36, 23, Width - 46, 18), Dark.DimText,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    // Section heading in spaced capitals with an optional note on the right;
    // it draws its own divider at the bottom.
    internal class Heading : Control
    {
        private readonly string right;

        public Heading(string text, string right = null)
        {
            this.right = right;
            Text = text;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Dock = DockStyle.Fill;
            Height = 44;
            Margin = new Padding(0);
            Tag = "heading";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);
            // The heading and the optional right-aligned note share an 18-pixel band that ends 6
            // pixels above the bottom. The divider goes on the last pixel row.
            Rectangle r = new Rectangle(0, Height - 24, Width, 18);
            TextRenderer.DrawText(g, Dark.Spaced(Text.ToUpperInvariant()), Dark.Caps(8.5f), r, Dark.Heading, TextFormatFlags.NoPrefix);
            if (right != null)
                TextRenderer.DrawText(g, Dark.Spaced(right.ToUpperInvariant()), Dark.Caps(7.5f), r, Color.FromArgb(96, 101, 112), TextFormatFlags.NoPrefix | TextFormatFlags.Right);
            using (Pen p = new Pen(Dark.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }

    // A trigger's analogue value as a drawn bar with a percentage.
    internal class TriggerMeter : Control
    {
        private float value;

        public TriggerMeter(string text)
        {
            Text = text;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Dock = DockStyle.Fill;
            Height = 34;
            Margin = new Padding(0);
        }

        public float Value
        {
            get { return value; }
            // Changes of 0.001 or less are ignored, so small jitter causes no repaint. Other
            // values are stored as given.
            set { if (Math.Abs(value - this.value) > 0.001f) { this.value = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextRenderer.DrawText(g, Text, Dark.Caps(10), new Rectangle(0, 0, 40, Height),
                Dark.Text, TextFormatFlags.VerticalCenter);
            // The track starts after the 40-pixel label and an 8-pixel gap, leaves 52 pixels for
            // the percentage, and is never narrower than 10.
            RectangleF track = new RectangleF(48, Height / 2f - 3, Math.Max(10, Width - 48 - 52), 6);
            Dark.FillRounded(g, Dark.Field, track, 3);
            // A zero or negative value shows a 24-pixel hatched stub. A positive value draws a
            // white bar at least 6 pixels wide, so a 200-pixel track at 0.02 shows 6 pixels rather
            // than 4.
            if (value <= 0)
            {
                using (HatchBrush calm = new HatchBrush(HatchStyle.WideUpwardDiagonal,
                    Color.FromArgb(70, 74, 84), Dark.Field))
                    g.FillRectangle(calm, track.X, track.Y, 24, track.Height);
            }
            else Dark.FillRounded(g, Color.White, new RectangleF(track.X, track.Y, Math.Max(6, track.Width * value), track.Height), 3);
            // Math.Round rounds halves to even by default, so 0.125 shows "12%".
            TextRenderer.DrawText(g, (int)Math.Round(value * 100) + "%", Dark.Caps(9),
                new Rectangle(Width - 50, 0, 50, Height), Dark.Text,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    // One binding row: a name label, then one or two drop-downs, or in meter
    // mode a value label above a bar.
    internal class SlotRow : Control
    {
        public readonly Label Name_;
        public readonly DarkComboBox First;
        public readonly DarkComboBox Second;
        public readonly Label Value;
        public readonly DarkBar Bar;
        /// <summary>
        /// Two and Meter are plain fields, so changing them moves nothing until the next layout
        /// pass.
        /// </summary>
        public bool Two, Meter;

        public SlotRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Dark.Card;
            Dock = DockStyle.Fill;
            Height = 44;
            Margin = new Padding(0);
            Name_ = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Tag = "heading", ForeColor = Dark.DimText, BackColor = Color.Transparent };
            First = new DarkComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, FlatStyle = System.Windows.Forms.FlatStyle.Flat, MaxDropDownItems = 14 };
            Second = new DarkComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, FlatStyle = System.Windows.Forms.FlatStyle.Flat, MaxDropDownItems = 14 };
            Value = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent, AutoEllipsis = true };
            Bar = new DarkBar { Minimum = 0, Maximum = 1000, Height = 8 };
            Controls.AddRange(new Control[] { Name_, First, Second, Value, Bar });
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Setting Height and Dock in the constructor can reach OnLayout before Bar is
            // assigned; this check skips those passes.
            if (Bar == null) return;
            // The name label takes an 86-pixel column and stops at Height - 1, which keeps the
            // bottom divider clear.
            Name_.SetBounds(0, 0, 86, Height - 1);
            int x = 86;
            int w = Width - 86;
            First.Visible = !Meter; Second.Visible = !Meter && Two;
            Value.Visible = Meter; Bar.Visible = Meter;
            // In meter mode, the value label sits on top and the bar sits below it, indented 30
            // pixels.
            if (Meter) { Value.SetBounds(x, 4, w, 20); Bar.SetBounds(x + 30, 28, w - 30, 8); return; }
            int boxTop = (Height - 1 - First.Height) / 2;
            if (Two)
            {
                // The two boxes split the width after a 6-pixel gap, 55 to 45. With w = 300, the
                // first box is 294 * 55 / 100 = 161 wide, and the second is 133 wide, starting 167
                // pixels after x.
                int firstWidth = (w - 6) * 55 / 100;
                First.SetBounds(x, boxTop, firstWidth, First.Height);
                Second.SetBounds(x + firstWidth + 6, boxTop, w - firstWidth - 6, Second.Height);
            }
            else First.SetBounds(x, boxTop, w, First.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The row is opaque, so it fills its own BackColor rather than painting what lies
            // beneath. It then draws the divider on the last pixel row.
            using (SolidBrush fill = new SolidBrush(BackColor)) e.Graphics.FillRectangle(fill, ClientRectangle);
            using (Pen line = new Pen(Dark.Line)) e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
    }
}
