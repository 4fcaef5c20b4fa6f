/*
 * Provides custom-painted WinForms controls for a dark look: a checkbox, a combo box, an animated
 * on/off toggle row, a label-plus-control settings row, a slider and a sidebar entry, plus a
 * shared animation timer. All but the combo box turn on UserPaint with double buffering and draw
 * everything in OnPaint, handing the backdrop to Dark.PaintUnder and rounded shapes to other Dark
 * helpers. The combo box lets native painting run first and then draws its own frame and arrow
 * over the result after WM_PAINT. Hover, focus, value and enabled changes invalidate the control
 * so the next paint picks them up. ToggleRow hands step functions to Anim.Run, whose single timer
 * calls each one on every tick and drops it once it returns false or throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaVel
{
    // Custom-painted checkbox — the default one never honors the dark theme
    // (it draws an inset sunken box on white whatever ForeColor says).
    class DarkCheckBox : CheckBox
    {
        public DarkCheckBox()
        {
            // SupportsTransparentBackColor has to be set before the Transparent assignment below,
            // because WinForms rejects a transparent BackColor on a control that lacks this style.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text = TextRenderer.MeasureText(Text, Font);
            // Reserves 26px beyond the text for the 16px box, its 8px gap and a little slack, and
            // keeps the height at least 22; for example, text measuring 60x15 gives 86x22.
            return new Size(text.Width + 26, Math.Max(text.Height, 18) + 4);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { Dark.PaintUnder(this, e.Graphics); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            OnPaintBackground(e);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int box = 16;
            // The half-pixel offsets put 1px strokes on pixel centres under antialiasing. With
            // Height 22, the integer division gives y = 3 + 0.5 = 3.5 and the box is 15x15.
            RectangleF rect = new RectangleF(1.5f, (Height - box) / 2 + 0.5f, box - 1, box - 1);
            // Hover is read from the live cursor position, so it is only as current as the last
            // repaint, which the enter and leave handlers below request.
            bool hover = ClientRectangle.Contains(PointToClient(Cursor.Position));

            // Disabled wins over every other state, a checked box takes the accent (or its hover
            // shade), and an unchecked box uses the field colour.
            Dark.FillRounded(g, !Enabled ? Color.FromArgb(36, 36, 36) : Checked ? (hover ? Dark.AccentHover : Dark.Accent) : Dark.Field, rect, 4);
            // An unchecked box gets an outline whose brightness reflects hover and enabled state.
            // A checked box gets a check mark and no outline.
            if (!Checked)
            {
                using (GraphicsPath path = Dark.RoundedRect(rect, 4))
                using (Pen pen = new Pen(!Enabled ? Color.FromArgb(58, 58, 58) : hover ? Color.FromArgb(140, 140, 140) : Color.FromArgb(88, 88, 88)))
                    g.DrawPath(pen, path);
            }
            else
            {
                // The mark is three points placed relative to the box's top-left corner and drawn
                // with a 2px pen, greyed when the control is disabled.
                using (Pen pen = new Pen(Enabled ? Color.White : Color.FromArgb(140, 140, 140), 2f))
                    g.DrawLines(pen, new PointF[] { new PointF(rect.Left + 3.5f, rect.Top + 8), new PointF(rect.Left + 6.5f, rect.Top + 11), new PointF(rect.Left + 11.5f, rect.Top + 4.5f) });
            }
            // Text starts 8px right of the 16px box and is centred vertically on its measured
            // height. NoPrefix keeps an ampersand literal instead of turning it into a mnemonic.
            TextRenderer.DrawText(g, Text, Font, new Point(box + 8, (Height - TextRenderer.MeasureText(Text, Font).Height) / 2),
                Enabled ? ForeColor : Color.FromArgb(112, 112, 112), TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
    }

    // Combo box whose frame and drop arrow are repainted in the app's own colours, since the native
    // frame ignores the dark theme.
    class DarkComboBox : ComboBox
    {
        /// <summary>
        /// Set by the mouse enter and leave handlers and read when the frame colour is chosen.
        /// </summary>
        bool hover;

        /// <summary>
        /// Each handler in this group covers a state that changes the frame colour or the shown
        /// text, and the invalidation makes the overlay get drawn again.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); Invalidate(); }
        protected override void OnDropDownClosed(EventArgs e) { base.OnDropDownClosed(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        // The combo box paints its own frame during WM_PAINT — so once the native painting is done, the
        // frame and arrow are drawn over it.
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // 0xF is WM_PAINT. The overlay runs only after the native paint has finished, and only
            // once a window handle exists for Graphics.FromHwnd.
            if (m.Msg != 0xF || !IsHandleCreated) return;

            using (Graphics g = Graphics.FromHwnd(Handle))
            {
                // Inset by half a pixel so the 1px frame stroke lands on whole pixels.
                RectangleF outer = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
                using (Region ring = new Region(ClientRectangle))
                using (GraphicsPath frame = Dark.RoundedRect(outer, 6))
                {
                    // Removing the rounded frame from the client rectangle leaves just the four
                    // corners outside it. Those are repainted with the backdrop so the native
                    // square corners vanish.
                    ring.Exclude(frame);
                    g.SetClip(ring, CombineMode.Replace);
                    Dark.PaintUnder(this, g);
                    g.ResetClip();

                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // A field-coloured rectangle 1px inside the edge paints over the native border
                    // pixels that sit just inside the rounded frame.
                    using (Pen fill = new Pen(Dark.Field)) g.DrawRectangle(fill, 1, 1, Width - 3, Height - 3);

                    // Covers the native drop button (the right 22px, inset 2px top and bottom)
                    // with the field colour before the arrow is drawn on it.
                    RectangleF button = new RectangleF(Width - 22, 2, 20, Height - 4);
                    using (SolidBrush brush = new SolidBrush(Dark.Field)) g.FillRectangle(brush, button);
                    // The frame colour goes by priority: disabled first, then focused or dropped
                    // down, then hover, then idle.
                    using (Pen pen = new Pen(!Enabled ? Color.FromArgb(52, 52, 52) : Focused || DroppedDown ? Color.FromArgb(120, 120, 120) : hover ? Color.FromArgb(96, 96, 96) : Color.FromArgb(62, 62, 62)))
                        g.DrawPath(pen, frame);

                    // The chevron centre sits 1px left of the button's centre. With Width 200,
                    // button.X is 178, so cx = 178 + 10 - 1 = 187, and the arrow spans 8px across
                    // and 4px down.
                    float cx = button.X + button.Width / 2f - 1, cy = Height / 2f;
                    using (Pen pen = new Pen(Enabled ? Color.FromArgb(200, 200, 200) : Color.FromArgb(100, 100, 100), 1.5f))
                        g.DrawLines(pen, new PointF[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });
                }
            }
        }
    }

    // A label plus rounded On/Off switch used by toggle rows — painted directly so it honors the
    // dark theme, with the knob gliding across over 140ms when the value changes.
    class ToggleRow : CheckBox
    {
        bool hover;
        /// <summary>
        /// Bumped by every animated change; a running step that sees a newer number stops itself.
        /// </summary>
        int version;
        /// <summary>
        /// While animating this holds the knob position from 0 (off) to 1 (on). Outside an
        /// animation, painting falls back to Checked.
        /// </summary>
        float knob = -1f;   // -1 = not animating

        public ToggleRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            // The row is fixed at 40px high and fills its layout cell.
            AutoSize = false;
            Dock = DockStyle.Fill;
            Height = 40;
            Margin = new Padding(0);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Adds 70px beyond the label text to make room for the switch area.
            return new Size(TextRenderer.MeasureText(Text, Font).Width + 70, 40);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { Dark.PaintUnder(this, e.Graphics); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            OnPaintBackground(e);
            // The hover wash is white at alpha 8, which only faintly lightens the backdrop.
            if (hover && Enabled)
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(8, 255, 255, 255))) g.FillRectangle(wash, ClientRectangle);

            // The label stops 56px short of the right edge so it ends in an ellipsis before
            // reaching the switch. Height - 1 leaves the divider row out of the vertical centring.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width - 56, Height - 1),
                Enabled ? Dark.Text : Dark.Disabled,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 36x18 track sits 4px from the right edge. With Height 40, y = (39 - 18) / 2 =
            // 10.5.
            RectangleF track = new RectangleF(Width - 40, (Height - 1 - 18) / 2f, 36, 18);
            float on = knob < 0f ? (Checked ? 1 : 0) : knob;
            Color trackColor = !Enabled ? Color.FromArgb(36, 39, 46) : Anim.Mix(Color.FromArgb(52, 56, 64), Color.FromArgb(232, 234, 238), on);
            Dark.FillRounded(g, trackColor, track, 9);
            // The 12px knob travels 36 - 12 - 6 = 18px, from track.X + 3 at off to track.X + 21 at
            // on, which keeps a 3px inset at both ends.
            float dot = track.X + 3 + (track.Width - 12 - 6) * on;
            // The knob fades from grey to the background colour as the track brightens, so it
            // stays visible against the light track when on.
            Color knobColor = !Enabled ? Color.FromArgb(70, 74, 84) : Anim.Mix(Color.FromArgb(150, 155, 166), Dark.Back, on);
            using (SolidBrush brush = new SolidBrush(knobColor)) g.FillEllipse(brush, dot, track.Y + 3, 12, 12);

            using (Pen pen = new Pen(Dark.Line)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            // A hidden row or one with no handle skips the animation. Resetting knob makes the
            // next paint draw straight from Checked.
            if (!Visible || !IsHandleCreated) { knob = -1f; return; }

            // Capturing the version here means a later toggle makes this step return false on its
            // next tick, so only the newest animation moves the knob.
            int mine = ++version;
            // An idle switch starts from the opposite end. A switch caught mid-glide continues
            // from its current position, so a quick second toggle reverses smoothly instead of
            // jumping.
            float from = knob < 0f ? (Checked ? 0 : 1) : knob, to = Checked ? 1 : 0;
            int started = Environment.TickCount;
            Anim.Run(delegate()
            {
                if (mine != version || IsDisposed) return false;
                // Example: 70ms after the change, t = 0.5 and Ease gives 0.875, so a 0-to-1 glide
                // sits at 0.875.
                float t = Math.Min(1f, (Environment.TickCount - started) / 140f);
                knob = from + (to - from) * Anim.Ease(t);
                Invalidate();
                // Invalidate only queues a paint, so resetting knob to -1 on the last step means
                // that final paint draws from Checked, which matches the target.
                if (t >= 1f) knob = -1f;
                return t < 1f;
            });
        }
    }

    // One row of a settings card — the label on the left, the control parked right at its own width, and the
    // whole row's bottom edge painted as the divider, so a card reads as one surface broken into rows instead
    // of boxes floating on it.
    class SettingRow : TableLayoutPanel
    {
        readonly Label label;
        readonly Control control;
        /// <summary>
        /// Turns off the bottom divider. It is read only when the background is painted.
        /// </summary>
        public bool NoLine;

        public SettingRow(string text, Control control)
        {
            this.control = control;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            // Column 0 takes the remaining width and column 1 auto-sizes to the control, all
            // within one full-height row.
            ColumnCount = 2;
            RowCount = 1;
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            // The 1px bottom padding keeps the children clear of the divider row painted in
            // OnPaintBackground.
            Padding = new Padding(0, 0, 0, 1);
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            label = new Label
            {
                Text = text, AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0),
                BackColor = Color.Transparent,
                Tag = "heading"
            };
            Controls.Add(label, 0, 0);

            // Right anchoring parks the control at the right edge of its auto-sized column, and
            // the 12px left margin separates it from the label.
            control.Anchor = AnchorStyles.Right;
            control.Margin = new Padding(12, 0, 0, 0);
            Controls.Add(control, 1, 0);
            // The label greys out whenever the control is disabled, and the call below applies the
            // starting state.
            control.EnabledChanged += delegate { ShowEnabled(); };
            ShowEnabled();
            Height = GetPreferredSize(Size.Empty).Height;
            // The row height is recomputed whenever the control resizes, so a taller control grows
            // the row.
            control.SizeChanged += delegate { Height = GetPreferredSize(Size.Empty).Height; };
        }

        void ShowEnabled()
        {
            label.ForeColor = control.Enabled ? Dark.Text : Dark.Disabled;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text = label.GetPreferredSize(Size.Empty);
            // An auto-sizing control reports its preferred size; otherwise its current Size is
            // used.
            Size ctl = control.AutoSize ? control.GetPreferredSize(Size.Empty) : control.Size;
            // Example: a 80x15 label, 12px of horizontal margin and a 120x23 control give 212 wide
            // and max(40, 23 + 12) = 40 high.
            return new Size(text.Width + control.Margin.Horizontal + ctl.Width, Math.Max(40, Math.Max(text.Height, ctl.Height) + 12));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Dark.PaintUnder(this, e.Graphics);
            if (!NoLine)
                using (Pen pen = new Pen(Dark.Line)) e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }

    // A custom-painted slider in the app's own language — a thin track with an accent fill and a round thumb —
    // instead of Windows' stock gutter, whose thumb and fill colours could not be changed at all.
    class Slider : Control
    {
        int minimum;
        int maximum = 100;
        int value;
        bool dragging;

        public int TickFrequency = 10;
        public int SmallChange = 1;
        public int LargeChange = 10;
        public string Suffix = "";

        public Slider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(280, 28);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        public int Minimum
        {
            get { return minimum; }
            // Assigning the current value back through Value clamps it into the new range and
            // raises ValueChanged if it moves. The explicit Invalidate covers the case where the
            // value does not move, because the setter then returns early without repainting.
            set { minimum = value; Value = this.value; Invalidate(); }
        }

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; Value = this.value; Invalidate(); }
        }

        public int Value
        {
            get { return value; }
            set
            {
                // The clamp keeps the value within minimum and maximum. When the clamped value
                // equals the current one, nothing is repainted and no event is raised.
                int clamped = Math.Max(minimum, Math.Min(maximum, value));
                if (clamped == this.value) return;
                this.value = clamped;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ValueChanged;

        Rectangle Track
        {
            // The track starts at x 8 and leaves 64px on the right for the value text, with a
            // width of at least 10. With Width 280, it runs 208px from 8 to 216.
            get { return new Rectangle(8, Height / 2 - 1, Math.Max(10, Width - 8 - 64), 2); }
        }

        void SetFromX(int x)
        {
            Rectangle track = Track;
            // Maps the pointer onto the track, clamped to 0..1. With Width 280 and x = 112, t =
            // 104 / 208 = 0.5, which gives 50 on the default 0 to 100 range.
            float t = Math.Max(0f, Math.Min(1f, (float)(x - track.X) / track.Width));
            Value = minimum + (int)Math.Round(t * (maximum - minimum));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focusing the control lets the arrow keys work after a click. Capturing the mouse
            // keeps move and up events arriving when the pointer leaves the control mid-drag.
            Focus();
            dragging = true;
            Capture = true;
            SetFromX(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging) SetFromX(e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        // Capture lost without a mouse-up (another window or a dialog took it) ends the drag too.
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture) dragging = false;
        }

        // The arrow keys are claimed as input so they change the value instead of moving focus.
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Every key goes through Value, so each step is clamped and raises ValueChanged. Up
            // and Right increase the value, matching the direction the track fills.
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value -= SmallChange;
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value += SmallChange;
            else if (e.KeyCode == Keys.PageDown) Value -= LargeChange;
            else if (e.KeyCode == Keys.PageUp) Value += LargeChange;
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle track = Track;
            // When the range is empty, the fill fraction is 0, which avoids dividing by zero.
            float fraction = maximum > minimum ? (float)(value - minimum) / (maximum - minimum) : 0f;
            float thumb = track.X + track.Width * fraction;

            using (SolidBrush rail = new SolidBrush(Color.FromArgb(62, 66, 76)))
                g.FillRectangle(rail, track);
            using (SolidBrush fill = new SolidBrush(Enabled ? Color.FromArgb(220, 223, 230) : Dark.Disabled))
                g.FillRectangle(fill, track.X, track.Y, thumb - track.X, track.Height);

            // The thumb grows from 12px to 14px when focused, which is the only focus cue this
            // control draws.
            float size = Focused ? 14 : 12;
            using (SolidBrush brush = new SolidBrush(Enabled ? Color.White : Dark.Disabled))
                g.FillEllipse(brush, thumb - size / 2f, track.Y + 1 - size / 2f, size, size);

            // The value and suffix are right-aligned in the strip to the right of the track.
            TextRenderer.DrawText(g, value + Suffix, Dark.Caps(9),
                new Rectangle(track.Right + 8, 0, Width - track.Right - 8, Height), Enabled ? Dark.Text : Dark.Disabled,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    // A category entry in the sidebar — an accent bar marks the active one, and the text brightens on hover.
    class SidebarItem : Control
    {
        bool active;
        bool hover;

        public SidebarItem(string text)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text;
            Height = 38;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10.5f);
            TabStop = true;
        }

        public bool Active
        {
            get { return active; }
            // The setter always repaints, even when the value has not changed.
            set { active = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter and Space call OnClick, which raises Click just as a mouse click would, so the
            // entry can be activated from the keyboard.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The item fills its whole area with the sidebar colour rather than painting a
            // transparent backdrop.
            using (SolidBrush brush = new SolidBrush(Dark.Sidebar)) g.FillRectangle(brush, ClientRectangle);
            if (active)
                using (SolidBrush brush = new SolidBrush(Dark.Accent))
                    g.FillRectangle(brush, 16, 6, 3, Height - 12);

            Color color = active ? Color.White : hover ? Color.FromArgb(206, 210, 218) : Dark.DimText;
            // Text begins at x 30, clear of the marker bar.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(30, 0, Width - 34, Height), color,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // A shared frame timer for the app's small animations — such as a switch's knob sliding — so each is
    // just a step function and stops the moment it is done, leaving an idle app idle.
    static class Anim
    {
        /// <summary>
        /// Holds the step functions shared by every caller. The Timer is the WinForms one, so each
        /// step runs on the UI thread and can touch controls.
        /// </summary>
        static readonly List<Func<bool>> running = new List<Func<bool>>();
        static Timer timer;

        public static void Run(Func<bool> step)
        {
            running.Add(step);
            // The timer and its Tick handler are created once and then reused for every later run.
            if (timer == null)
            {
                timer = new Timer { Interval = 15 };
                timer.Tick += delegate
                {
                    // Walking the list backwards lets RemoveAt drop an entry without skipping the
                    // next one.
                    for (int i = running.Count - 1; i >= 0; i--)
                    {
                        bool keep;
                        // A step that throws is dropped rather than letting the exception escape
                        // the tick.
                        try { keep = running[i](); }
                        catch { keep = false; }
                        if (!keep) running.RemoveAt(i);
                    }
                    if (running.Count == 0) timer.Stop();
                };
            }
            if (!timer.Enabled) timer.Start();
        }

        public static float Ease(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            // This is a cubic ease-out, 1 - (1 - t)^3. For example, t = 0.5 gives 1 - 0.125 =
            // 0.875, so motion starts fast and settles at the end.
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }

        public static Color Mix(Color a, Color b, float t)
        {
            // Each channel, alpha included, is blended linearly and the int cast truncates. For
            // example, R from 52 to 232 at t = 0.5 gives 52 + 90 = 142.
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
    }
}
