/*
 * Paints a hover-animated action button, a home screen with a rotating, drifting picture backdrop,
 * and a darkened cover sheet. HomeView keeps one composited backdrop bitmap, rebuilt on each tick
 * of a 33 ms timer, and hands slices of it to any control that asks through DrawBackdrop, so
 * buttons can show the artwork behind their translucent bodies. GlowButton eases a shared hot
 * value that HomeView reads when painting a halo around each hot, enabled button, which is why the
 * button also invalidates a margin of its parent. Curtain draws one held bitmap under a black wash
 * of a set strength.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelvaVel
{
    /// <summary>
    /// The dark, flat action button. Hover eases it from a dark translucent body
    /// to a light one, with a glint sweeping across it while idle.
    /// </summary>
    class GlowButton : Button
    {
        // static: every button shares one clock, so the glints sweep in step.
        static readonly int sweepStart = Environment.TickCount;

        /// <summary>
        /// Every frame of the fill, edge, ink and halo derives from this single value, and a
        /// disabled button paints as if it were 0.
        /// </summary>
        float hot;                       // 0 idle .. 1 hot, eased by Animate
        /// <summary>
        /// Each Animate call takes a new number, and a running callback that sees a newer number
        /// stops, so at most one easing drives hot at a time.
        /// </summary>
        int version;                     // bumped each new animation
        bool over, pressing;
        /// <summary>
        /// When set, Text is drawn exactly as given; otherwise it is upper-cased and passed through
        /// Dark.Spaced before drawing.
        /// </summary>
        public bool Glyph;

        public GlowButton()
        {
            // SupportsTransparentBackColor lets the transparent BackColor below be accepted; the
            // body is painted entirely in OnPaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
        }

        // read by the page when it repaints the hover glow onto its backdrop
        public float Hot { get { return hot; } }

        void Animate()
        {
            // Capturing the number here lets the callback detect that a later enter, leave or
            // focus change has taken over.
            int mine = ++version;
            // Starting from the current hot rather than 0 or 1 means reversing mid-ease continues
            // from where the glow is, with no jump.
            float from = hot;
            // Target is 1 while hovered, or focused with focus cues shown, and only if enabled;
            // anything else eases back to 0.
            float to = (over || (Focused && ShowFocusCues)) && Enabled ? 1 : 0;
            int start = Environment.TickCount;
            Anim.Run(delegate
            {
                // Returns false once superseded or disposed, and otherwise true until the 170 ms
                // ease has finished.
                if (mine != version || IsDisposed) return false;
                // For example 85 ms after the start t is 0.5; past 170 ms it is clamped to 1 so
                // hot lands exactly on the target.
                float t = Math.Min(1, (Environment.TickCount - start) / 170f);
                hot = from + (to - from) * Anim.Ease(t);
                Invalidate();
                // the glow spills past the bounds into the page behind
                if (Parent != null) Parent.Invalidate(Rectangle.Inflate(Bounds, 16, 16), false);
                return t < 1;
            });
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); over = true; Animate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); over = false; pressing = false; Animate(); }
        /// <summary>
        /// Pressing only swaps the light fill for a greyer one while hot; it is not eased, so a
        /// plain repaint is enough.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressing = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressing = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Animate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Animate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Animate(); }

        // the action buttons sit on the artwork: let the page paint its backdrop
        // behind the button instead of a solid block
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Dark.PaintUnder(this, g);   // blur the artwork we sit on
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // A disabled button ignores any leftover hot value, so a button disabled mid-hover
            // paints idle.
            float t = Enabled ? hot : 0;

            // Idle buttons stay dark and translucent; hover eases them to a light
            // body with dark text.
            Color fill = !Enabled ? Color.FromArgb(90, 40, 43, 50)
                             : Anim.Mix(Color.FromArgb(120, 10, 11, 14), pressing ? Color.FromArgb(214, 217, 224) : Color.White, t);
            // The edge runs from a light grey to white, so even the idle dark body keeps a visible
            // frame.
            Color edge = !Enabled ? Color.FromArgb(52, 55, 62)
                             : Anim.Mix(Color.FromArgb(214, 218, 226), Color.White, t);
            // Text fades from white on the dark body to the page's dark colour on the light one as
            // t rises.
            Color ink = !Enabled ? Dark.Disabled : Anim.Mix(Color.White, Dark.Back, t);

            using (System.Drawing.Drawing2D.GraphicsPath p = Dark.RoundedRect(r, 3))
            {
                using (SolidBrush b = new SolidBrush(fill))
                    g.FillPath(b, p);

                // One highlight drifting along the frame, every three and a half seconds.
                double u = ((Environment.TickCount - sweepStart) % 3500) / 1100.0;
                // u runs from 0 to about 3.18 over each 3500 ms; only its first 1100 ms (u below
                // 1) show the glint, and a fully hot button shows none.
                if (Enabled && t < 0.99f && u < 1)
                {
                    float band = 70f;
                    // The 70-pixel band starts wholly left of the button at u = 0 and ends wholly
                    // past the right edge as u nears 1.
                    float left = r.X - band + (float)u * (r.Width + band);
                    RectangleF sweep = new RectangleF(left, r.Y, band, r.Height);
                    using (System.Drawing.Drawing2D.LinearGradientBrush glint =
                           new System.Drawing.Drawing2D.LinearGradientBrush(
                               sweep, Color.Transparent, Color.Transparent, 0f))
                    {
                        // Transparent at both ends and brightest at the middle; the peak alpha
                        // shrinks with t, from 70 when idle to 0 when hot.
                        glint.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                        {
                            Colors = new Color[] { Color.FromArgb(0, 255, 255, 255),
                                                   Color.FromArgb((int)(70 * (1 - t)), 255, 255, 255),
                                                   Color.FromArgb(0, 255, 255, 255) },
                            Positions = new float[] { 0f, 0.5f, 1f }
                        };
                        // The glint is clipped to the rounded body, so the previous clip is saved
                        // here and restored after the fill.
                        Region prior = g.Clip;
                        g.SetClip(p, System.Drawing.Drawing2D.CombineMode.Intersect);
                        g.FillRectangle(glint, sweep);
                        g.Clip = prior;
                        prior.Dispose();
                    }
                }

                // The edge is stroked last so the glint never paints over the frame.
                using (Pen pen = new Pen(edge))
                    g.DrawPath(pen, p);
            }
            string shown = Glyph ? Text : Dark.Spaced(Text.ToUpperInvariant());
            // NoPrefix keeps an ampersand in the label from becoming a mnemonic underline.
            TextRenderer.DrawText(g, shown, Font, ClientRectangle, ink,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Brand artwork behind the presets, with a plain panel on top carrying the logo,
    /// the actions and their notes. Anything without artwork still gets a dark ground.
    /// </summary>
    class HomeView : Control, IBackdrop
    {
        #region Artwork

        /// <summary>
        /// A picture is held for 10 seconds before the next one fades in over 1.4 seconds.
        /// </summary>
        const int ShowMs = 10000, FadeMs = 1400;
        const int Gap = 10, NoticeWidth = 420;

        readonly List<Image> pictures;
        /// <summary>
        /// Scaled copies of the pictures keyed by their index in pictures, valid only for the size
        /// in scaledFor.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, Bitmap> scaled
            = new System.Collections.Generic.Dictionary<int, Bitmap>();
        Size scaledFor;
        Bitmap overlay;             // darkening, built for the current size
        Bitmap frame;               // the whole backdrop, composited once a tick
        /// <summary>
        /// next is -1 when no fade is running; fadeFrom is when the running fade began and
        /// shownSince when the current picture took over.
        /// </summary>
        int current, next = -1, fadeFrom, shownSince;

        /// <summary>Composites the current picture, any incoming one and the overlay
        /// into the frame that the page and its children draw from.</summary>
        void Compose()
        {
            // A zero-sized view cannot hold a bitmap, so nothing is composed and frame stays null.
            if (Width <= 0 || Height <= 0)
                return;
            // A resize throws away every cached bitmap, because the scaled pictures, the overlay
            // and the frame are all built for one size.
            if (scaledFor != Size)
            {
                foreach (Bitmap b in scaled.Values)
                    b.Dispose();
                scaled.Clear();
                if (overlay != null) { overlay.Dispose(); overlay = null; }
                if (frame != null) { frame.Dispose(); frame = null; }
                scaledFor = Size;
            }
            if (frame == null)
                frame = new Bitmap(Width, Height);
            using (Graphics fg = Graphics.FromImage(frame))
            {
                // With no artwork the frame is a left-to-right gradient from the page's dark
                // colour into a deep red, with no overlay.
                if (pictures.Count == 0)
                {
                    using (System.Drawing.Drawing2D.LinearGradientBrush lg =
                        new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,
                            Dark.Back, Color.FromArgb(52, 14, 20), 0f))
                        fg.FillRectangle(lg, ClientRectangle);
                    return;
                }
                // a raised cosine over a 48-second cycle: the drift eases back and
                // forth, so nothing steps from one edge to the other when the time wraps.
                float drift = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * ((Environment.TickCount - started) / 48000.0)));
                // drift runs 0 at start, 1 at 24 seconds and back to 0 at 48 seconds, sliding the
                // picture across its spare width.
                DrawPicture(fg, current, 1, drift);
                if (next >= 0)
                {
                    // The incoming picture is drawn over the current one with alpha rising from 0
                    // to 1 across FadeMs.
                    float blend = (Environment.TickCount - fadeFrom) / (float)FadeMs;
                    DrawPicture(fg, next, Math.Min(1, blend), drift);
                    // Once the fade has fully covered the old picture the swap is made and the
                    // hold timer restarts, which Tick checks before starting another fade.
                    if (blend >= 1)
                    {
                        current = next;
                        next = -1;
                        shownSince = Environment.TickCount;
                    }
                }
                // The scrim goes on last so both pictures in a fade are darkened alike.
                fg.DrawImageUnscaled(Overlay(), 0, 0);
            }
        }

        public bool DrawBackdrop(Control control, Graphics g, bool raw)
        {
            // Draws the part of the frame that lies behind the given control.
            if (frame == null || frame.Size != Size)
                Compose();
            // Still null after composing means the view has no area; the caller learns nothing was
            // drawn.
            if (frame == null)
                return false;
            // The frame is in this view's coordinates: the view itself uses no offset, a direct
            // child its Location, and deeper controls a mapping through screen coordinates.
            Point offset = ReferenceEquals(control, this) ? Point.Empty
                : ReferenceEquals(control.Parent, this) ? control.Location
                : PointToClient(control.PointToScreen(Point.Empty));
            // Drawing at the negative offset puts the frame pixel behind the control's top-left
            // corner at the control's origin.
            g.DrawImageUnscaled(frame, -offset.X, -offset.Y);
            return true;
        }

        Bitmap Scaled(int index)
        {
            Bitmap b;
            if (scaled.TryGetValue(index, out b))
                return b;
            Image source = pictures[index];
            // fill the view, with a little slack for the drift
            float f = 1.06f * Math.Max(Width / (float)source.Width, Height / (float)source.Height);
            int sw = (int)Math.Ceiling(source.Width * f), sh = (int)Math.Ceiling(source.Height * f);
            b = new Bitmap(sw, sh);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, sw, sh);
            }
            // Cached until the next resize, when Compose disposes every entry.
            scaled[index] = b;
            return b;
        }

        // Scrim: a light dim over everything, darker towards the left and the bottom.
        Bitmap Overlay()
        {
            if (overlay != null)
                return overlay;
            // Built once per size; Compose clears it on resize so the next call rebuilds it.
            overlay = new Bitmap(Width, Height);
            Rectangle r = new Rectangle(0, 0, Width, Height);
            using (Graphics g = Graphics.FromImage(overlay))
            {
                // A light even dim of alpha 40 first, then two gradients over it.
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(40, 6, 7, 9)))
                    g.FillRectangle(dim, r);
                using (System.Drawing.Drawing2D.LinearGradientBrush lg =
                    new System.Drawing.Drawing2D.LinearGradientBrush(r,
                        Color.FromArgb(215, 8, 9, 12), Color.FromArgb(0, 8, 9, 12), 0f))
                {
                    // Left-to-right: full darkness up to the left edge, easing to 35 percent of
                    // the ramp at 30 percent of the width and fully clear from 65 percent on,
                    // leaving the left side dark behind the text.
                    lg.Blend = new System.Drawing.Drawing2D.Blend
                    {
                        Factors = new float[] { 0, 0.35f, 1, 1 },
                        Positions = new float[] { 0, 0.30f, 0.65f, 1 }
                    };
                    g.FillRectangle(lg, r);
                }
                using (System.Drawing.Drawing2D.LinearGradientBrush lg =
                    new System.Drawing.Drawing2D.LinearGradientBrush(r,
                        Color.FromArgb(0, 8, 9, 12), Color.FromArgb(225, 8, 9, 12), 90f))
                {
                    // Top-to-bottom: clear down to 45 percent of the height, then ramping to alpha
                    // 225 at the bottom, under the buttons and status line.
                    lg.Blend = new System.Drawing.Drawing2D.Blend
                    {
                        Factors = new float[] { 0, 0f, 1 },
                        Positions = new float[] { 0, 0.45f, 1 }
                    };
                    g.FillRectangle(lg, r);
                }
            }
            return overlay;
        }

        // one drift offset applies to both pictures, so the cross-fade slides
        // rather than sliding only the incoming one
        void DrawPicture(Graphics g, int index, float alpha, float drift)
        {
            Bitmap b = Scaled(index);
            // With a 1060-wide copy in a 1000-wide view x runs from 0 to -60 as drift goes 0 to 1;
            // y for a 530-high copy in a 500-high view is -30 / 12 = -2, so most vertical slack is
            // cut from the bottom.
            int x = -(int)Math.Round((b.Width - Width) * drift), y = (Height - b.Height) / 12;
            // Fully opaque pictures skip the colour matrix and take the cheaper unscaled draw.
            if (alpha >= 1)
            {
                g.DrawImageUnscaled(b, x, y);
                return;
            }
            using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
            {
                // The default ColorMatrix is the identity, so setting Matrix33 only scales the
                // alpha channel by the fade amount.
                ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = alpha });
                g.DrawImage(b, new Rectangle(x, y, b.Width, b.Height),
                    0, 0, b.Width, b.Height, GraphicsUnit.Pixel, ia);
            }
        }

        #endregion

        public Image Logo;
        public string Title = "", Accent = "", Caption = "", Status = "", Version = "", Notice = "";
        public GlowButton UpdateButton;
        public string Player = "";
        public Image PlayerLogo;
        readonly GlowButton[] buttons;
        readonly System.Windows.Forms.Timer ticker;
        /// <summary>
        /// The reference time for the drift cycle, so every view's drift starts at 0.
        /// </summary>
        readonly int started = Environment.TickCount;

        public HomeView(List<Image> pictures, params GlowButton[] buttons)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            this.pictures = pictures;
            this.buttons = buttons;
            BackColor = Dark.Back;
            // The buttons become children so they lie over the backdrop and can take their slice
            // of it.
            foreach (GlowButton b in buttons)
                Controls.Add(b);
            shownSince = Environment.TickCount;

            ticker = new System.Windows.Forms.Timer { Interval = 33 };
            ticker.Tick += delegate { Tick(); };
            // The timer runs only while the view is visible, stopping all composing when it is
            // hidden.
            VisibleChanged += delegate { if (Visible) ticker.Start(); else ticker.Stop(); };
            ticker.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed first so no tick composes into bitmaps being released.
                ticker.Dispose();
                foreach (Bitmap b in scaled.Values)
                    b.Dispose();
                if (overlay != null) overlay.Dispose();
                if (frame != null) frame.Dispose();
            }
            base.Dispose(disposing);
        }

        void Tick()
        {
            Form form = FindForm();
            // Minimized or hidden views skip the work; the next tick after restore composes
            // afresh.
            if (!Visible || form == null || form.WindowState == FormWindowState.Minimized)
                return;
            // A fade only starts with two or more pictures, none already fading, and the hold time
            // passed; the index wraps to 0 after the last picture.
            if (pictures.Count > 1 && next < 0 && Environment.TickCount - shownSince > ShowMs)
            {
                next = (current + 1) % pictures.Count;
                fadeFrom = Environment.TickCount;
            }
            Compose();
            // Invalidating children too makes every button repaint against the new frame.
            Invalidate(true);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Buttons are laid out left to right from the left margin, 10 pixels apart, all on one
            // top line.
            int x = Left_;
            foreach (GlowButton b in buttons)
            {
                b.Location = new Point(x, ButtonsTop);
                x += b.Width + Gap;
            }
            if (UpdateButton != null)
                UpdateButton.Location = new Point(Width - UpdateButton.Width - 30, NoticeTop + NoticeHeight + 14);
        }

        /// <summary>
        /// With a player chip (drawn from y 24 to 76) the notice drops to 92 to clear it; otherwise
        /// it sits at 30.
        /// </summary>
        int NoticeTop { get { return Player.Length > 0 ? 92 : 30; } }
        /// <summary>
        /// Reads buttons[0], so the view needs at least one button; the row ends 46 + 30 pixels
        /// above the bottom.
        /// </summary>
        int ButtonsTop { get { return Height - Bottom_ - 30 - buttons[0].Height; } }
        int NoticeHeight
        {
            get
            {
                // Height of the notice when wrapped to 420 pixels, the same box OnPaint draws it
                // into.
                return Notice.Length == 0 ? 0 : TextRenderer.MeasureText(Notice, Font,
                    new Size(NoticeWidth, 400), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            }
        }
        const int Left_ = 56, Bottom_ = 46;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            DrawBackdrop(this, g, false);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            foreach (GlowButton b in buttons)
            {
                // Cold or disabled buttons get no halo; 0.01 skips the last invisible steps of an
                // ease-out.
                if (b.Hot <= 0.01f || !b.Enabled)
                    continue;
                // a soft halo behind the sheet, eased in with the button's hot state
                RectangleF r = new RectangleF(b.Left, b.Top, b.Width, b.Height);
                // Fourteen rings from the outermost inwards; at hot 1 ring 1 has alpha 34 ×
                // (14/15)² ≈ 29 and ring 14 rounds to 0, so the halo fades outward.
                for (int i = 14; i >= 1; i--)
                {
                    int alpha = (int)(b.Hot * 34 * Math.Pow(1 - i / 15.0, 2));
                    using (System.Drawing.Drawing2D.GraphicsPath p = Dark.RoundedRect(RectangleF.Inflate(r, i, i), 3 + i))
                    using (Pen pen = new Pen(Color.FromArgb(alpha, 255, 255, 255), 2))
                        g.DrawPath(pen, p);
                }
            }

            // Caption sits just above the buttons, the heading above it.
            int top = ButtonsTop;
            Font small = Dark.Caps(8.5f);
            {
                // The caption's top is its own height plus 22 pixels above the button row.
                int caption = top - 22 - TextRenderer.MeasureText(Caption, small).Height;
                TextRenderer.DrawText(g, Caption, small, new Point(Left_ + 3, caption),
                    Color.FromArgb(190, 194, 204), TextFormatFlags.NoPrefix);

                // one heading, title then accent in two colours; where the artwork
                // carries its lettering, the logo stands in for the pair.
                if (Logo != null)
                {
                    // Width is fixed at 330 and height follows the logo's aspect, e.g. a 660×200
                    // logo is drawn 330×100, ending 12 pixels above the caption.
                    int logoWidth = 330, logoHeight = logoWidth * Logo.Height / Logo.Width;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Logo, new Rectangle(Left_, caption - 12 - logoHeight, logoWidth, logoHeight));
                }
                else
                {
                    Font head = Dark.Caps(34);
                    Size title = TextRenderer.MeasureText(Title + " ", head);
                    int y = caption - title.Height;
                    // Title and accent share one face; colour alone separates
                    // them, which keeps the pair on one baseline.
                    TextRenderer.DrawText(g, Title + " ", head, new Point(Left_, y),
                        Color.White, TextFormatFlags.NoPrefix);
                    // The accent starts where the measured title-plus-space ends, pulled back 8
                    // pixels to take up the padding TextRenderer adds to its measurement.
                    TextRenderer.DrawText(g, Accent, head, new Point(Left_ + title.Width - 8, y),
                        Dark.AccentText, TextFormatFlags.NoPrefix);
                }
                // the status line under the buttons
                TextRenderer.DrawText(g, Status, Font,
                    new Rectangle(Left_ + 2, top + buttons[0].Height + 12, Math.Max(100, Width - Left_ - 260), 40),
                    Color.FromArgb(200, 204, 212), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

                // The player's name and logo sit in a chip at the top right.
                if (Player.Length > 0)
                {
                    // Chip width is the text width plus the 36-pixel logo and 24 of padding,
                    // placed 30 from the right edge.
                    Font player = Dark.Caps(10f);
                    {
                        Size sz = TextRenderer.MeasureText(Player, player, Size.Empty,
                            TextFormatFlags.NoPrefix);
                        const int logoSize = 36;
                        int pad = 8 * 2;
                        int chipW = sz.Width + logoSize + 24;
                        int left = Width - chipW - 30;
                        using (System.Drawing.Drawing2D.GraphicsPath p =
                            Dark.RoundedRect(new RectangleF(left, 24, chipW, 52), 4))
                        using (SolidBrush chip = new SolidBrush(Color.FromArgb(150, 10, 11, 14)))
                            g.FillPath(chip, p);
                        // Text starts 8 pixels in and is centred vertically on the 36-pixel logo
                        // row that begins at y 32.
                        TextRenderer.DrawText(g, Player, player,
                            new Point(left + pad / 2, 32 + (logoSize - sz.Height) / 2),
                            Color.White, TextFormatFlags.NoPrefix);
                        if (PlayerLogo != null)
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // The logo is right-aligned in the chip, 8 pixels from its edge,
                            // whether or not it is set.
                            g.DrawImage(PlayerLogo,
                                new Rectangle(left + chipW - pad / 2 - logoSize, 32, logoSize, logoSize));
                        }
                    }
                }

                // the update notice sits top right, with the update button below it,
                // well clear of the actions on the left
                if (Notice.Length > 0)
                {
                    // The notice box shares its width with NoticeHeight so the measured and drawn
                    // wrapping agree; the dark backing extends 12 and 10 pixels past it.
                    Rectangle noticeRect = new Rectangle(Width - NoticeWidth - 30, NoticeTop, NoticeWidth, NoticeHeight);
                    using (SolidBrush chip = new SolidBrush(Color.FromArgb(150, 10, 11, 14)))
                        g.FillRectangle(chip, Rectangle.Inflate(noticeRect, 12, 10));
                    TextRenderer.DrawText(g, Notice, Font, noticeRect,
                        Color.FromArgb(226, 230, 238), TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.WordBreak);
                }

                Font versionFont = Dark.Caps(9);
                {
                    Size size = TextRenderer.MeasureText(Version, versionFont);
                    // Version text is anchored 30 pixels from the right and 24 from the bottom.
                    TextRenderer.DrawText(g, Version, versionFont,
                        new Point(Width - size.Width - 30, Height - size.Height - 24),
                        Color.FromArgb(200, 204, 212), TextFormatFlags.NoPrefix);
                }
            }
        }
    }

    /// <summary>
    /// A black sheet with a picture held over it and darkened by a set amount;
    /// without a picture it shows the dark ground.
    /// </summary>
    class Curtain : Control
    {
        Bitmap picture;
        float dark;

        public Curtain()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Black;
        }

        public void Show(Bitmap image, float darkness)
        {
            // The given bitmap is held and drawn as is; nothing is scaled or copied here.
            picture = image;
            dark = darkness;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (picture != null)
                g.DrawImageUnscaled(picture, 0, 0);
            else
                g.Clear(Dark.Back);
            // darkness is clamped to 0..1 and mapped to alpha, e.g. 0.5 gives 127; the wash covers
            // the picture or the plain dark ground alike.
            using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(255 * Math.Max(0f, Math.Min(1f, dark))), 6, 7, 9)))
                g.FillRectangle(b, ClientRectangle);
        }
    }
}
