/*
 * Builds the launcher's main window, which holds a home view with Play, settings and update
 * buttons and a settings view with a sidebar of pages. Most settings controls are created inside
 * the constructor and wired by anonymous delegates that share its locals. The chief shared locals
 * are the loading flag and the save delegate. The loading flag stops handlers from writing while
 * controls are filled in code. The save delegate writes every graphics and shader setting from the
 * controls' current state and then saves the ini file. The constructor reads each control's first
 * value from the settings before attaching its handler, and load then fills the upscaling and
 * frame generation lists and clears loading; refresh runs once all pages exist. The ps4_pro_mode
 * presets and the DLSS choices depend on each other: the checkerboard box can remove DLSS frame
 * generation from its list and raise warnings, and save writes Off for a method whose files are
 * missing.
 */
using System.Globalization;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System;

namespace WelvaVel
{
    internal partial class LoaderForm : Form, IBackdrop
    {
        /// <summary>
        /// Every settings control is a local of this constructor, and its handlers capture those
        /// locals, so they all see the same loading flag, save delegate and controls; the order of
        /// the steps below matters because save reads controls that are only created further down.
        /// </summary>
        public LoaderForm()
        {
            // Application folder without a trailing backslash; the ini file, the FSR 3.1 library,
            // the dlss folder and the files checked by has are all combined from it.
            root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // pages maps a page name to its panel and pageItems to its sidebar entry; both use the
            // names in pageNames, and the Advanced toggle looks up pageItems["Advanced"].
            pages = new Dictionary<string, Panel>();
            pageItems = new Dictionary<string, SidebarItem>();
            // Page the gear button opens; it starts on Game.
            lastPage = "Game";
            logLock = new object();
            addresses = new List<KeyValuePair<string, string>>();

            // True while controls are filled in code; handlers that would save or refresh test it,
            // so filling a control does not write back the value it was filled from. It is raised
            // before save is built and cleared at the end of load.
            bool loading = false;
            // Null until it is assigned once the graphics controls exist; the folder boxes and the
            // ps4_pro boxes can fire before then, so their handlers test it for null.
            Action save = null;
            // Indexes of method and fg at the last save, −1 before load; the method handler
            // compares lastMethod with 3 to notice a move away from DLSS.
            int lastMethod = -1, lastFg = -1;
            // Declared here and filled further down: save is built before these controls exist and
            // captures the variables, so it reads whatever they hold when it runs, and nothing may
            // call it before all of them are assigned.
            DarkComboBox fpsLock = null, sharpness = null, mode = null, batch = null, logLevel = null;
            string[] sharpnessValues = null;
            int[] batchValues = null;
            NumericUpDown cacheSize = null;
            DarkCheckBox cacheUnlimited = null;
            ToggleRow advancedShown = null;

            // Settings kept in WelvaVel7.ini beside the executable; the controls below take their
            // first values from it.
            settings = new Settings(Path.Combine(root, "WelvaVel7.ini"));
            EnsureGT7Defaults();
            Text = "welvaVel7 - Gran Turismo 7";
            // A failed extraction keeps the default icon; the game's PNG below, when found,
            // replaces it.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            try
            {
                // GameFile returning null keeps the executable's icon.
                string png = GameFile(@"sce_sys\icon0.png");
                if (png != null)
                {
                    using (Bitmap bmp = new Bitmap(png))
                    {
                        // GetHicon makes a separate icon handle, so the icon stays usable after
                        // the bitmap is disposed at the end of the using block.
                        Icon = Icon.FromHandle(bmp.GetHicon());
                    }
                }
            }
            catch { }

            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(1280, 760);
            MinimumSize = new Size(1040, 640);
            StartPosition = FormStartPosition.CenterScreen;

            // Double buffering with ResizeRedraw repaints the whole form on each resize without
            // flicker.
            DoubleBuffered = true;
            BackColor = Dark.Back;
            pictures = LoadBackgrounds();
            ResizeRedraw = true;

            // Sized as the window from the start: while hidden it is not laid out, and at a panel's
            // default size its pages would open with no width.
            settingsView = new Panel { Dock = DockStyle.Fill, BackColor = Dark.Panel, Visible = false, Size = ClientSize };
            // Play goes through PlayFromSwitch; the gear opens the settings view at lastPage.
            play = new GlowButton { Text = "Play", Size = new Size(236, 46), Font = Dark.Caps(11) };
            play.Click += delegate { PlayFromSwitch(); };
            GlowButton gear = new GlowButton { Text = "\uE713", Glyph = true, Size = new Size(46, 46), Font = new Font("Segoe MDL2 Assets", 13f) };
            gear.Click += delegate { ShowSettings(lastPage, true); };

            Image logoImage = LoadLogo();
            // The home view is given the backgrounds loaded above and both the Play and gear
            // buttons.
            home = new HomeView(pictures, new GlowButton[] { play, gear });
            home.Dock = DockStyle.Fill;
            home.Logo = logoImage;
            home.Title = "GRAN TURISMO";
            home.Accent = "7";
            home.Caption = Dark.Spaced("CUSA24769   ·   PS4   ·   WELVAVEL7 FOR WINDOWS");
            // InstalledVersion may return null, which leaves only the launcher and game parts of
            // the text.
            home.Version = "welvaVel7 " + (Updater.InstalledVersion(root) ?? "")
                + "  ·  launcher 0.1.7"
                + "  ·  GT7 · CUSA24769";
            Updater.CleanUp(root);
            // Hidden at start; it is both handed to the home view and added to the home view's
            // controls.
            updateButton = new GlowButton { Text = "Update", Size = new Size(230, 40), Font = Dark.Caps(10), Visible = false };
            updateButton.Click += delegate { InstallUpdate(); };
            home.UpdateButton = updateButton;
            try { home.PlayerLogo = Icon.ToBitmap(); } catch { }
            home.Controls.Add(updateButton);
            // Added first, so it sits at the front of the z-order; when made visible it covers the
            // settings view and the home view, which fill the same area.
            curtain = new Curtain { Dock = DockStyle.Fill, Visible = false };
            Controls.Add(curtain);
            Controls.Add(settingsView);
            Controls.Add(home);
            // Never placed on the form: it only carries the status text, and each TextChanged
            // relays the new text to the home view and, further down, to the Game page's label.
            status = new Label { AutoSize = true };
            status.TextChanged += delegate { home.Status = status.Text; home.Invalidate(false); };

            // pagesHost is added before the sidebar, so the sidebar is docked first and takes its
            // 224 pixels at the left before pagesHost fills the rest.
            Panel sidebar = new Panel { Dock = DockStyle.Left, Width = 224, BackColor = Dark.Sidebar };
            pagesHost = new Panel { Dock = DockStyle.Fill, BackColor = Dark.Panel };
            settingsView.Controls.Add(pagesHost);
            settingsView.Controls.Add(sidebar);

            Label back = new Label
            {
                Text = "‹   " + Dark.Spaced("BACK"), AutoSize = true,
                Font = Dark.Caps(9), ForeColor = Dark.DimText, Tag = "heading",
                Cursor = Cursors.Hand, Location = new Point(28, 30)
            };
            // Back returns to the home view; hovering lightens the label and leaving dims it
            // again.
            back.Click += delegate { ShowHome(true); };
            back.MouseEnter += delegate { back.ForeColor = Dark.Text; };
            back.MouseLeave += delegate { back.ForeColor = Dark.DimText; };
            sidebar.Controls.Add(back);

            if (logoImage != null)
            {
                // The logo is kept 150 pixels wide with its aspect ratio: a 600 x 300 image gets a
                // height of 150 * 300 / 600 = 75.
                sidebar.Controls.Add(new PictureBox
                {
                    Image = logoImage, SizeMode = PictureBoxSizeMode.Zoom,
                    Location = new Point(26, 70), Size = new Size(150, 150 * logoImage.Height / logoImage.Width)
                });
            }
            else
            {
                // Without a logo, the window icon at 48 x 48 and the title text take its place; a
                // failed icon conversion leaves the picture box empty.
                PictureBox brand = new PictureBox { Size = new Size(34, 34), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(28, 78) };
                try { brand.Image = new Icon(Icon, 48, 48).ToBitmap(); } catch { }
                sidebar.Controls.Add(brand);
                sidebar.Controls.Add(new Label { Text = "GRAN TURISMO", AutoSize = true, Font = Dark.Caps(12), Location = new Point(70, 76) });
                sidebar.Controls.Add(new Label { Text = "7", AutoSize = true, Font = Dark.Caps(12), ForeColor = Dark.AccentText, Tag = "heading", Location = new Point(70, 95) });
            }
            Label sideVersion = new Label { Text = "welvaVel7 for Windows", AutoSize = true, ForeColor = Color.FromArgb(96, 102, 114), Tag = "heading" };
            sidebar.Controls.Add(sideVersion);
            // Re-pinned on every layout so the label stays 30 pixels above the sidebar's bottom
            // edge as the window is resized.
            sidebar.Layout += delegate { sideVersion.Location = new Point(28, sidebar.ClientSize.Height - 30); };

            // The names are also the keys of pages and pageItems and the page argument of
            // ShowSettings; Advanced is last, so hiding its entry leaves no gap between the
            // others.
            string[] pageNames = new string[] { "Game", "Display", "Graphics", "Shaders", "Controls", "Account", "Online", "About", "Advanced" };
            for (int i = 0; i < pageNames.Length; i++)
            {
                // Copied into a local declared inside the loop body so each Click delegate
                // captures its own page name, not the shared loop counter.
                string page = pageNames[i];
                // Entries are stacked 40 pixels apart from y = 150; the ninth, Advanced, sits at
                // 150 + 8 * 40 = 470.
                SidebarItem item = new SidebarItem(page) { Location = new Point(0, 150 + i * 40), Width = 224 };
                item.Click += delegate { ShowSettings(page, true); };
                sidebar.Controls.Add(item);
                pageItems[page] = item;
            }

            TableLayoutPanel gamePage = NewPage("Game", "Game",
                "Your own decrypted Gran Turismo 7 base game (CUSA24769), its update "
                + "if it is separate, and your PS4 firmware's system modules and fonts. "
                + "Set up converts the game once; Play starts it.");

            TableLayoutPanel files = Section(gamePage, "Files");
            // AddRow returns each folder's text box filled from the settings; save trims the text
            // and writes it back.
            game = AddRow(files, "Base game (CUSA24769)", settings.Game);
            update = AddRow(files, "Update (optional, if separate)", settings.Update);
            modules = AddRow(files, "System modules", settings.Modules);
            fonts = AddRow(files, "Fonts", settings.Fonts);
            // Each edit of a folder path saves at once, unless loading is set or save is not built
            // yet.
            foreach (TextBox folder in new[] { game, update, modules, fonts }) folder.TextChanged += delegate { if (!loading && save != null) save(); };

            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 16, 0, 0) };
            setup = new Button { Text = "Set up", AutoSize = true, Tag = "accent", Margin = new Padding(0, 0, 10, 0) };
            setup.Click += delegate { StartSetup(); };
            Button folderButton = new Button { Text = "Open folder", AutoSize = true, Margin = new Padding(0) };
            folderButton.Click += delegate { OpenFolder(); };
            buttons.Controls.Add(setup);
            buttons.Controls.Add(folderButton);
            gamePage.Controls.Add(buttons);

            Label gameStatus = new Label { AutoSize = true, MaximumSize = new Size(860, 0), ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(1, 12, 0, 0) };
            gamePage.Controls.Add(gameStatus);
            // A second listener on the hidden status label, so the Game page repeats the text the
            // home view shows.
            status.TextChanged += delegate { gameStatus.Text = status.Text; };

            TableLayoutPanel logSection = Section(gamePage, "Set up log");
            // A single 100 percent row lets the docked log box fill the card inside its padding.
            Card card = new Card(Dark.Field) { Dock = DockStyle.Fill, Height = 190, Radius = 3, Edge = Color.Empty, Padding = new Padding(10, 8, 4, 8), Margin = new Padding(0, 6, 0, 0) };
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            log = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 8.5f),
                Margin = new Padding(0)
            };
            card.Controls.Add(log);
            logSection.Controls.Add(card);

            TableLayoutPanel displayPage = NewPage("Display", "Display", "How the game's window looks. Changes apply the next time you play.");
            TableLayoutPanel look = Section(displayPage, "Screen");
            AddScreenSettings(look);
            // AddOption takes the ini section, key and default and returns the check box; the
            // boxes kept in variables further down are read by save or by other handlers.
            AddOption(look, "Show an FPS counter", "General", "show_fps_counter", false);
            AddOption(look, "Show the splash screen while the game starts", "General", "show_splash", false);
            AddOption(look, "Show the game on Discord (Rich Presence)", "General", "discord_rpc_enabled", true);
            AddMemorySetting(look);
            AddVideoMemorySetting(look);
            AddUpdateSettings(look);

            TableLayoutPanel graphicsPage = NewPage("Graphics", "Graphics", "The renderer, upscaling and frame generation. Changes apply the next time you play.");
            TableLayoutPanel whole = Section(graphicsPage, "Rendering");
            // A stored false for particle_effects is written back as true each time the window is
            // built; a failed write is ignored and the page builds anyway.
            if (!ReadSetting("GPU", "particle_effects", true))
            {
                try { WriteSetting("GPU", "particle_effects", true); } catch { }
            }
            TableLayoutPanel upscale = Section(graphicsPage, "Upscaling");
            // Checked once, at construction: a library added while the window is open is not seen
            // until the next start.
            bool fsr3Installed = System.IO.File.Exists(System.IO.Path.Combine(root, "amd_fidelityfx_vk.dll"));
            string dlssDir = System.IO.Path.Combine(root, "dlss");
            // Builds a row from a 110-pixel label and the combo box; callers add the note label to
            // the section separately.
            Func<string, DarkComboBox, Label, FlowLayoutPanel> settingRow = delegate(string text, DarkComboBox combo, Label note)
            {
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 0), WrapContents = false };
                row.Controls.Add(new Label { Text = text, AutoSize = false, Width = 110, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
                row.Controls.Add(combo);
                return row;
            };
            // Makes an empty grey hint that wraps at 860 pixels; the graphics helper and
            // proDlssRefresh fill or show these later.
            Func<Label> hintLabel = delegate
            {
                return new Label { AutoSize = true, MaximumSize = new Size(860, 0), BackColor = Color.Transparent, ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(2, 2, 0, 4) };
            };

            // Positions matter: save and load treat index 0 as off, 1 as FSR 1, 2 as FSR 3.1 and 3
            // as DLSS.
            DarkComboBox method = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, FlatStyle = FlatStyle.Flat };
            method.Items.AddRange(new object[] { "Off", "AMD FSR 1", "AMD FSR 3.1", "NVIDIA DLSS" });
            Label methodNote = hintLabel();
            upscale.Controls.Add(settingRow("Method", method, methodNote));
            upscale.Controls.Add(methodNote);
            // Shown by proDlssRefresh only while the 3200 x 1800 box is ticked and DLSS is the
            // chosen method, together with proDlssWarning in the section further down.
            Label methodProWarning = hintLabel();
            methodProWarning.ForeColor = Dark.AccentText;
            methodProWarning.Text = "NVIDIA DLSS and the PS4 Pro 3200 x 1800 picture are both on, and they do "
                + "not go together. Pick another method here, or in PS4 Pro mode below "
                + "pick \"PS4 (no Pro mode)\" or \"PS4 Pro, 1080p TV\", or untick the 3200 x 1800 box.";
            methodProWarning.Visible = false;
            upscale.Controls.Add(methodProWarning);
            // qualityKeys follows the order of the quality entries, and qualityScales holds one
            // number for each; the scales are handed to the graphics helper.
            string[] qualityKeys = new string[] { "auto", "native", "quality", "balanced", "performance", "ultra_performance" };
            double[] qualityScales = new double[] { 0.0, 1.0, 1.5, 2.0 / 1.16, 2.0, 3.0 };
            DarkComboBox quality = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, FlatStyle = FlatStyle.Flat };
            quality.Items.AddRange(new object[] { "Auto (window size)", "Native (anti-aliasing only)", "Quality", "Balanced", "Performance", "Ultra Performance" });
            // A stored key that is not in the list gives IndexOf −1, which Math.Max turns into
            // Auto; "performance" gives index 4.
            quality.SelectedIndex = Math.Max(0, Array.IndexOf(qualityKeys, ReadStringSetting("GPU", "upscale_quality", "auto")));
            Label qualityNote = hintLabel();
            upscale.Controls.Add(settingRow("Quality", quality, qualityNote));
            upscale.Controls.Add(qualityNote);
            CheckBox rcas = AddOption(upscale, "Sharpening (FSR)", "GPU", "rcas_enabled", true);
            // save turns the chosen entry into two settings: Reduced writes
            // dlss_temporal_mip_extra = −1, Off writes dlss_temporal_mip_extra_disabled = true,
            // and Full writes 0 and false.
            string[] detailKeys = new string[] { "full", "reduced", "off" };
            DarkComboBox detail = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, FlatStyle = FlatStyle.Flat };
            detail.Items.AddRange(new object[] { "Full (recommended)", "Reduced", "Off" });
            // The starting value comes from dlss_texture_detail, which the method handler reads
            // again when it resets this combo.
            detail.SelectedIndex = Math.Max(0, Array.IndexOf(detailKeys, ReadStringSetting("GPU", "dlss_texture_detail", "full")));
            Label detailNote = hintLabel();
            FlowLayoutPanel detailRow = settingRow("Texture detail", detail, detailNote);
            upscale.Controls.Add(detailRow);
            upscale.Controls.Add(detailNote);
            bool detailKnown = RendererReads("WELVAVEL_DLSS_TEMPORAL_MIP_EXTRA");
            Label dlssStatus = hintLabel();
            dlssStatus.Margin = new Padding(0, 2, 0, 2);
            FlowLayoutPanel dlssButtons = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 0), WrapContents = false };
            // Their clicks are wired after load, to DownloadDlss and AddDlss.
            downloadDlss = new Button { Text = "Download NVIDIA DLSS 310.9.16", AutoSize = true, Margin = new Padding(0, 0, 6, 0) };
            addDlss = new Button { Text = "Add from a folder...", AutoSize = true, Margin = new Padding(0) };
            dlssButtons.Controls.Add(downloadDlss);
            dlssButtons.Controls.Add(addDlss);
            upscale.Controls.Add(dlssButtons);
            upscale.Controls.Add(dlssStatus);

            TableLayoutPanel gen = Section(graphicsPage, "Frame generation");
            DarkComboBox fg = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, FlatStyle = FlatStyle.Flat };
            // Positions matter here too: save treats 1 as FSR 3.1 frame generation and 2 as DLSS
            // frame generation, although proDlssRefresh may take the DLSS entry out of the list.
            fg.Items.AddRange(new object[] { "Off", "AMD FSR 3.1 (any GPU)", "NVIDIA DLSS (RTX 40+)" });
            Label fgNote = hintLabel();
            gen.Controls.Add(settingRow("Method", fg, fgNote));
            Label fgAdvice = hintLabel();
            fgAdvice.ForeColor = Dark.AccentText;
            fgAdvice.Text = "Not recommended for now: in our tests the game ran smoother without NVIDIA DLSS frame generation.";
            fgAdvice.Visible = false;
            gen.Controls.Add(fgAdvice);
            DarkComboBox mult = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, FlatStyle = FlatStyle.Flat };
            mult.Items.AddRange(new object[] { "2x", "3x (RTX 50)", "4x (RTX 50)", "5x (RTX 50)", "6x (RTX 50)" });
            // dlssg_frames is clamped to 1..5 and shifted to a 0-based index. A stored 3 selects
            // index 2 ("4x"), 0 or below selects "2x", and 9 selects "6x". save writes the index
            // plus one back.
            mult.SelectedIndex = Math.Max(1, Math.Min(5, ReadIntSetting("GPU", "dlssg_frames", 1))) - 1;
            // Shown by refresh only while fg's index is 2.
            FlowLayoutPanel multRow = settingRow("Multiplier", mult, null);
            gen.Controls.Add(multRow);
            gen.Controls.Add(fgNote);

            TableLayoutPanel hdrSection = Section(graphicsPage, "HDR");
            // The peak and interface spin boxes below follow this box's state through its
            // CheckedChanged handler.
            CheckBox hdrOutput = AddOption(hdrSection, "HDR output", "GPU", "hdr_allowed", false);
            int peak = 1000;
            // A missing or bool value is ignored; otherwise only the text before the first comma
            // is parsed, with the invariant culture.
            object peakValue = GpuSetting(root, "hdr_display_peak_nits");
            string peakNits = peakValue != null && !(peakValue is bool)
                ? Convert.ToString(peakValue, CultureInfo.InvariantCulture).Split(',')[0]
                : null;
            double p;
            // Worked cases: 0 stays 0, meaning the peak comes from Windows; 80 or a negative value
            // becomes 1000; 1234.6 rounds to 1235; 20000 is capped at 10000. Text that does not
            // parse, NaN and infinity keep the 1000 default.
            if (peakNits != null && double.TryParse(peakNits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p) && !double.IsNaN(p) && !double.IsInfinity(p))
            {
                peak = p == 0.0 ? 0 : p < 100.0 ? 1000 : (int)Math.Min(10000.0, Math.Round(p));
            }
            // Values from 1 to 299 are raised to 300, so the box opens at 0 or somewhere in
            // 300..10000.
            if (peak > 0 && peak < 300) peak = 300;
            NumericUpDown hdrPeak = new NumericUpDown
            {
                Minimum = 0, Maximum = 10000, DecimalPlaces = 0, Increment = 50,
                Width = 90, TextAlign = HorizontalAlignment.Right, Value = peak,
                Enabled = hdrOutput.Checked
            };
            hdrSection.Controls.Add(new SettingRow("Display peak brightness (nits, 0 = from Windows)", hdrPeak));
            hdrSection.Controls.Add(Hint("Turn on HDR in Windows first; these settings apply at the next game start. 1000 suits most HDR displays: set your display's real peak if bright areas lose their detail or look dull. 0 takes the peak Windows reports for the display."));
            // The stored value is clamped into the box's 50..1000 range, since a NumericUpDown
            // throws when Value is set outside its range.
            NumericUpDown hdrWhite = new NumericUpDown
            {
                Minimum = 50, Maximum = 1000, DecimalPlaces = 0, Increment = 10,
                Width = 90, TextAlign = HorizontalAlignment.Right,
                Value = Math.Max(50, Math.Min(1000, ReadIntSetting("GPU", "hdr_paper_white_nits", 250))),
                Enabled = hdrOutput.Checked
            };
            hdrSection.Controls.Add(new SettingRow("Interface brightness (nits)", hdrWhite));
            hdrSection.Controls.Add(Hint("The white of the game's menus and race HUD on an HDR display. 250 is the game's own; lower it if they glare beside the scenery. Applies at the next game start."));
            // Saves each change of interface brightness unless values are being filled in code.
            hdrWhite.ValueChanged += delegate
            {
                if (!loading) save();
            };
            hdrOutput.CheckedChanged += delegate { hdrPeak.Enabled = hdrWhite.Enabled = hdrOutput.Checked; };
            // The last value the peak box accepted; save writes this rather than reading the box.
            int hdrPeakShown = peak;
            hdrPeak.ValueChanged += delegate
            {
                if (loading) return;
                // The 1..299 band is skipped in both directions: stepping down by 50 from 300
                // gives 250 and jumps to 0, and stepping up from 0 gives 50 and jumps to 300.
                // Setting Value here runs this handler again with 0 or 300, and that second run
                // records and saves the value.
                if (hdrPeak.Value > 0m && hdrPeak.Value < 300m)
                {
                    hdrPeak.Value = hdrPeakShown >= 300 ? 0 : 300;
                    return;
                }
                hdrPeakShown = (int)hdrPeak.Value;
                save();
            };

            TableLayoutPanel proSection = Section(graphicsPage, "PS4 Pro mode");
            // proKeys follows the order of the mode entries; custom is last, and proModeOfBoxes
            // falls back to it.
            string[] proKeys = new string[] { "off", "4k", "1080p", "full", "custom" };
            DarkComboBox proMode = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, FlatStyle = FlatStyle.Flat };
            proMode.Items.AddRange(new object[] { "PS4 (no Pro mode)", "PS4 Pro, 4K TV", "PS4 Pro, 1080p TV", "Full (everything on)", "Custom" });
            // A stored mode that is not in the list shows as no Pro mode.
            proMode.SelectedIndex = Math.Max(0, Array.IndexOf(proKeys, ReadStringSetting("GPU", "ps4_pro_mode", "off")));
            Label proNote = hintLabel();
            proSection.Controls.Add(settingRow("Mode", proMode, proNote));
            proSection.Controls.Add(proNote);
            Label proDlssWarning = hintLabel();
            proDlssWarning.ForeColor = Dark.AccentText;
            proDlssWarning.Text = "The 3200 x 1800 picture and NVIDIA DLSS are both on, and they do not go together. Untick the 3200 x 1800 box, or pick another upscaling method above.";
            proDlssWarning.Visible = false;
            proSection.Controls.Add(proDlssWarning);
            // The mode to return to when a 4k or 1080p pick is refused; it changes only once a
            // pick has been accepted.
            int lastPro = proMode.SelectedIndex;
            bool proReverting = false;
            // proNames and proLabels run in parallel; box 0, the checkerboard, is the one the DLSS
            // checks and the untick-all rule look at.
            string[] proNames = new string[] { "ps4_pro_checkerboard", "ps4_pro_blur", "ps4_pro_replays60", "ps4_pro_replay_blur", "ps4_pro_garage60", "ps4_pro_lod" };
            string[] proLabels = new string[] {
                "3200 x 1800 with the game's own checkerboard and its 4K interface",
                "Motion blur in races",
                "Replays and photo mode at 60 fps instead of 30",
                "Extra blur in replays and photo mode",
                "High-quality garage scenes at 60 fps instead of 30",
                "Level of detail kept 1.3 times farther (buildings, car geometry and decals)" };
            CheckBox[] proBoxes = new CheckBox[proNames.Length];
            for (int i = 0; i < proNames.Length; i++)
            {
                // Each box reads its own key from the GPU section; for any mode but custom, the
                // proApply call further down overwrites what was read.
                proBoxes[i] = AddOption(proSection, proLabels[i], "GPU", proNames[i], false);
            }
            proSection.Controls.Add(Hint("The game's own PS4 Pro settings. A mode ticks the boxes as that console has them; change a box to make your own (Custom). Every box costs GPU time, the checkerboard most. Applies at the next game start."));
            // True while a preset ticks the boxes, so the box handlers do not work out the mode
            // from a half-applied set.
            bool proApplying = false;
            Action proDropUnshownDlss = delegate
            {
                // Puts the DLSS frame generation entry back at its place in fgLabels (after FSR 3.1,
                // or at the end if the list is shorter) when proDlssRefresh had removed it, so the
                // indexes save reads stay the same.
                if (!fg.Items.Contains("NVIDIA DLSS (RTX 40+)"))
                {
                    // Inserted at its index in fgKeys, but no further than the current end of the
                    // list.
                    int index = Array.IndexOf(fgKeys, "dlssg");
                    if (index >= 0) fg.Items.Insert(Math.Min(index, fg.Items.Count), fgLabels[index]);
                }
                if (!method.Items.Contains("NVIDIA DLSS"))
                {
                    int index = Array.IndexOf(methodKeys, "dlss");
                    if (index >= 0)
                    {
                        // slot counts the labels before DLSS in methodLabels that are still
                        // listed, so DLSS goes back right after them: if DLSS is at index 3 and
                        // one of the three entries before it is missing, slot ends at 2.
                        int slot = 0;
                        for (int i = 0; i < index; i++)
                        {
                            if (method.Items.Contains(methodLabels[i])) slot++;
                        }
                        method.Items.Insert(slot, methodLabels[index]);
                    }
                }
            };
            Action proDlssRefresh = delegate
            {
                // Everything in this refresh depends on the checkerboard box.
                bool pro = proBoxes[0].Checked;
                // With the box ticked, the DLSS frame generation entry is removed only when
                // DlssgReady is true; with it unticked, proDropUnshownDlss puts the entry back.
                if (pro && fg.Items.Contains("NVIDIA DLSS (RTX 40+)") && DlssgReady())
                {
                    fg.Items.Remove("NVIDIA DLSS (RTX 40+)");
                }
                else if (!pro && !fg.Items.Contains("NVIDIA DLSS (RTX 40+)"))
                {
                    proDropUnshownDlss();
                }
                // Removing the selected entry leaves no selection, so the list falls back to Off.
                if (fg.SelectedIndex < 0) fg.SelectedIndex = 0;
                methodProWarning.Visible = proDlssWarning.Visible = pro && method.Text == "NVIDIA DLSS";
                fgAdvice.Visible = fg.Text == "NVIDIA DLSS (RTX 40+)";
            };
            // Ticks the boxes for the chosen preset and then refreshes the DLSS state; custom
            // leaves the boxes alone.
            Action proRefresh = delegate
            {
                int index = proMode.SelectedIndex;
                if (index < 0 || index >= proKeys.Length || proKeys[index] == "custom") return;
                proApplying = true;
                bool full = proKeys[index] == "full";
                bool p4k = proKeys[index] == "4k";
                bool p1080 = proKeys[index] == "1080p";
                // The preset table: off ticks nothing; 4k ticks the checkerboard and 60 fps
                // replays; 1080p ticks the checkerboard and race motion blur; full ticks all six.
                proBoxes[0].Checked = proKeys[index] != "off";
                proBoxes[1].Checked = full || p1080;
                proBoxes[2].Checked = full || p4k;
                proBoxes[3].Checked = full;
                proBoxes[4].Checked = full;
                proBoxes[5].Checked = full;
                proApplying = false;
                proDlssRefresh();
            };
            // The same preset table without the DLSS refresh; the mode handler calls
            // proDlssRefresh itself afterwards.
            Action proApply = delegate
            {
                int index = proMode.SelectedIndex;
                if (index < 0 || index >= proKeys.Length || proKeys[index] == "custom") return;
                proApplying = true;
                bool full = proKeys[index] == "full";
                bool p4k = proKeys[index] == "4k";
                bool p1080 = proKeys[index] == "1080p";
                proBoxes[0].Checked = proKeys[index] != "off";
                proBoxes[1].Checked = full || p1080;
                proBoxes[2].Checked = full || p4k;
                proBoxes[3].Checked = full;
                proBoxes[4].Checked = full;
                proBoxes[5].Checked = full;
                proApplying = false;
            };
            // Returns the first of the four fixed presets whose six flags match the boxes, or else
            // custom. Example: with only the checkerboard and 60 fps replays ticked it returns 1
            // (4k); ticking the garage box as well matches none and it returns 4.
            Func<int> proModeOfBoxes = delegate
            {
                // Stops before the last key, custom, which has no fixed set of boxes.
                for (int m = 0; m < proKeys.Length - 1; m++)
                {
                    bool full = proKeys[m] == "full";
                    bool p4k = proKeys[m] == "4k";
                    bool p1080 = proKeys[m] == "1080p";
                    bool[] wanted = new bool[] { proKeys[m] != "off", full || p1080, full || p4k, full, full, full };
                    bool same = true;
                    for (int k = 0; k < proBoxes.Length; k++) if (proBoxes[k].Checked != wanted[k]) same = false;
                    if (same) return m;
                }
                return Array.IndexOf(proKeys, "custom");
            };
            foreach (CheckBox box in proBoxes)
            {
                // Local copy so each handler knows which box fired.
                CheckBox changed = box;
                box.CheckedChanged += delegate
                {
                    if (!proApplying)
                    {
                        // Setting the mode runs the mode handler, so a set of boxes that matches
                        // 4k or 1080p goes through the same file check and question as picking
                        // that mode from the list.
                        proMode.SelectedIndex = proModeOfBoxes();
                        // Unticking the checkerboard clears every other box; each of those changes
                        // comes back through this handler, and the last one leaves the mode at
                        // off.
                        if (changed == proBoxes[0] && !changed.Checked)
                        {
                            foreach (CheckBox rest in proBoxes) if (rest != changed) rest.Checked = false;
                        }
                    }
                    // Runs for preset changes as well, and saves once for each box that changed.
                    proDlssRefresh();
                    if (!loading && save != null) save();
                };
            }
            proMode.SelectedIndexChanged += delegate
            {
                int index = proMode.SelectedIndex;
                // Custom keeps the boxes as they are and writes nothing here; the box handler that
                // led to custom does the save.
                if (index < 0 || index >= proKeys.Length || proKeys[index] == "custom") return;
                if (proKeys[index] == "1080p" || proKeys[index] == "4k")
                {
                    // Without cpk\\DataPS4PRO.cpk the pick is undone under the loading flag, which
                    // stops the nested run of this handler from saving, and Set up is asked for
                    // instead.
                    if (!PackPresent("cpk\\DataPS4PRO.cpk"))
                    {
                        loading = true;
                        proMode.SelectedIndex = lastPro;
                        loading = false;
                        MessageBox.Show(this, "Converting the game creates the PS4 Pro files, so run Set up first. The picture will not change until then.");
                        return;
                    }
                    // Asked only once: after a Yes, proFilesWarned is set and later picks go
                    // straight through; a No restores the previous mode the same way as a missing
                    // file.
                    if (!proFilesWarned)
                    {
                        DialogResult answer = MessageBox.Show(this,
                            "The 3200 x 1800 picture replaces part of the game's shipped files "
                            + "with the PlayStation 4 Pro version (roughly a gigabyte more of new game files). "
                            + "They back up the versions they replace first, and the 3200 x 1800 tick returns "
                            + "them. Run Set up again to keep your existing conversion and just add these files?",
                            "PS4 Pro mode", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (answer != DialogResult.Yes)
                        {
                            loading = true;
                            proMode.SelectedIndex = lastPro;
                            loading = false;
                            return;
                        }
                        proFilesWarned = true;
                    }
                }
                // The 1080p preset, once accepted, turns HDR output off. The loading flag keeps the
                // handlers here from saving during the change; the save at the end of this handler
                // writes the new state.
                if (proKeys[index] == "1080p" && HdrAllowed())
                {
                    loading = true;
                    hdrOutput.Checked = false;
                    loading = false;
                }
                // Only an accepted preset becomes the mode to return to.
                lastPro = index;
                proApply();
                proDlssRefresh();
                if (!loading && save != null) save();
            };
            // Applies the stored mode to the boxes, then again with the DLSS refresh; save is
            // still null at this point, so the box handlers write nothing.
            proApply();
            proRefresh();

            // From here until load ends, handlers that test loading neither save nor refresh.
            loading = true;
            // True when the named file exists under the application folder; forward slashes in the
            // key are turned into backslashes first.
            Func<string, bool> has = delegate(string key) { return System.IO.File.Exists(System.IO.Path.Combine(root, key.Replace("/", "\\"))); };
            // DLSS counts as ready only when the renderer-side library and the copy in the dlss
            // folder both give a Hash1K equal to DlssLibraryHash; frame generation is checked
            // against its own file and DlssgLibraryHash.
            Func<bool> dlssReady = delegate
            {
                return Hash1K(DlssRendererDir()) == DlssLibraryHash
                    && Hash1K(System.IO.Path.Combine(dlssDir, methodPairs[3].RendererRelative)) == DlssLibraryHash;
            };
            Func<bool> dlssgReady = delegate { return Hash1K(System.IO.Path.Combine(dlssDir, fgPairs[2].RendererRelative)) == DlssgLibraryHash; };
            // Hands the graphics controls, their notes and these checks to the helper whose
            // RefreshNotes is called from refresh.
            graphics = new Widgets { form = this, fsr3Installed = fsr3Installed, dlssDir = dlssDir, method = method, methodNote = methodNote, quality = quality, qualityNote = qualityNote, qualityScales = qualityScales, rcas = rcas, detail = detail, detailNote = detailNote, detailRow = detailRow, detailKnown = detailKnown, dlssStatus = dlssStatus, fg = fg, fgNote = fgNote, fgAdvice = fgAdvice, mult = mult, multRow = multRow, proDlssRefresh = proDlssRefresh, dlssReady = dlssReady, dlssgReady = dlssgReady };
            // Writes every graphics and shader setting, the folder paths, the log level and the
            // Advanced toggle from the controls' current state, then saves the file once.
            save = delegate
            {
                int methodIndex = method.SelectedIndex;
                bool fsr3 = methodIndex == 2;
                // A method whose files are missing is written as off while the list still shows
                // it: picking DLSS when DlssReady is false writes dlss_upscaling false and
                // register_render_scaling true.
                if (methodIndex < 0 || (methodIndex == 1 && !FsrInstalled()) || (fsr3 && !fsr3Installed) || (methodIndex == 3 && !DlssReady()))
                {
                    methodIndex = 0;
                    fsr3 = false;
                }
                int generationIndex = fg.SelectedIndex;
                // Frame generation falls back to off when its files are missing, or when the DLSS
                // entry is selected while the checkerboard box is ticked; once that entry is
                // removed, IndexOf returns −1, which never equals a checked selection.
                if (generationIndex < 0 || (generationIndex == 1 && !FsrInstalled()) || (generationIndex == 2 && !DlssgReady()) || (generationIndex == fg.Items.IndexOf("NVIDIA DLSS (RTX 40+)") && proBoxes[0].Checked))
                {
                    generationIndex = 0;
                }
                // Example: FSR 3.1 upscaling with FSR frame generation writes fsr3_upscaling and
                // fsr3_interpolation true, dlss_upscaling false, register_render_scaling true and
                // scale_factor 1.3.
                bool dlss = methodIndex == 3;
                bool dlssg = generationIndex == 2;
                WriteSetting("GPU", "hdr_allowed", hdrOutput.Checked);
                // 0 keeps its meaning of taking the peak from Windows; any other value is written
                // as at least 300 nits.
                WriteSetting("GPU", "hdr_display_peak_nits", hdrPeakShown == 0 ? 0.0 : Math.Max(300, hdrPeakShown));
                WriteSetting("GPU", "hdr_paper_white_nits", (int)hdrWhite.Value);
                WriteSetting("GPU", "fsr3_interpolation", generationIndex == 1);
                WriteSetting("GPU", "dlssg_enabled", dlssg);
                WriteSetting("GPU", "dlssg_frames", mult.SelectedIndex + 1);
                WriteSetting("GPU", "fsr3_upscaling", fsr3);
                // Set for DLSS frame generation as well as for DLSS upscaling.
                WriteSetting("GPU", "dlss_upscaling", dlss || dlssg);
                WriteSetting("GPU", "dlss_temporal_mip_extra", detailKeys[Math.Max(0, detail.SelectedIndex)] == "reduced" ? -1 : 0);
                WriteSetting("GPU", "dlss_temporal_mip_extra_disabled", detailKeys[Math.Max(0, detail.SelectedIndex)] == "off");
                WriteSetting("GPU", "fsr1_upscaling", methodIndex == 1);
                WriteSetting("GPU", "register_render_scaling", methodIndex != 3);
                WriteSetting("GPU", "scale_factor", fsr3 ? 1.3 : 1.0);
                WriteSetting("GPU", "upscale_quality", qualityKeys[Math.Max(0, quality.SelectedIndex)]);
                WriteSetting("GPU", "ps4_pro_mode", proKeys[Math.Max(0, proMode.SelectedIndex)]);
                for (int proIndex = 0; proIndex < proBoxes.Length; proIndex++)
                {
                    WriteSetting("GPU", proNames[proIndex], proBoxes[proIndex].Checked);
                }
                WriteSetting("GPU", "rcas_enabled", rcas.Checked);
                WriteSetting("GPU", "texture_lod_bias", sharpnessValues[Math.Max(0, sharpness.SelectedIndex)]);
                WriteSetting("GPU", "driver_cache_gb", (int)cacheSize.Value);
                WriteSetting("GPU", "driver_cache_unlimited", cacheUnlimited.Checked);
                // Stores the frame rate itself, not the list index.
                WriteSetting("GPU", "race_fps_lock", fpsLock.SelectedIndex == 1 ? 60 : 30);
                WriteSetting("GPU", "compile_mode", mode.SelectedIndex);
                WriteSetting("GPU", "compile_batch_ms", batchValues[Math.Max(0, batch.SelectedIndex)]);
                settings.Game = game.Text.Trim();
                settings.Update = update.Text.Trim();
                settings.Modules = modules.Text.Trim();
                settings.Fonts = fonts.Text.Trim();
                // The log level is stored by its name in LogFiles.Levels, looked up by the combo's
                // position.
                settings.StdoutLevel = LogFiles.Levels[Math.Max(0, logLevel.SelectedIndex)];
                settings.ShowAdvanced = advancedShown.Checked;
                settings.Save();
                // Records the indexes the lists show, not the fallbacks written above, for the
                // method handler's next comparison.
                lastMethod = method.SelectedIndex;
                lastFg = fg.SelectedIndex;
            };
            // Brings the multiplier row, the DLSS lists and warnings, and the graphics helper's
            // notes in line with the current choices.
            Action refresh = delegate
            {
                multRow.Visible = fg.SelectedIndex == 2;
                proDlssRefresh();
                graphics.RefreshNotes();
            };
            Action load = delegate
            {
                bool fsr1 = ReadSetting("GPU", "fsr1_upscaling", false);
                bool fsr3 = ReadSetting("GPU", "fsr3_upscaling", false);
                bool dlss = ReadSetting("GPU", "dlss_upscaling", false);
                // If several flags are true, FSR 3.1 wins over FSR 1, and FSR 1 wins over DLSS.
                // DLSS frame generation also sets dlss_upscaling, so DLSS is the method only where
                // save turned register_render_scaling off.
                method.SelectedIndex = fsr3 ? 2 : fsr1 ? 1 : dlss && !ReadSetting("GPU", "register_render_scaling", true) ? 3 : 0;
                // FSR 3.1 frame generation wins if both frame generation flags are set.
                fg.SelectedIndex = ReadSetting("GPU", "fsr3_interpolation", false) ? 1 : ReadSetting("GPU", "dlssg_enabled", false) ? 2 : 0;
                // The folder boxes are filled while loading is still true, so their TextChanged
                // handlers do not save.
                game.Text = settings.Game;
                update.Text = settings.Update;
                modules.Text = settings.Modules;
                fonts.Text = settings.Fonts;
                // Ends the loading stretch that began before save was built.
                loading = false;
            };
            Action refreshDlss = delegate { refresh(); };
            graphics.has = graphics.HasDlssFile;
            graphics.refreshDlss = refreshDlss;
            lastMethod = -1;
            lastFg = -1;
            method.SelectedIndexChanged += delegate
            {
                if (!loading)
                {
                    // Leaving DLSS puts the texture detail combo back to its stored key; loading
                    // is raised around the change so the detail handler does not save first.
                    if (lastMethod == 3 && method.SelectedIndex != 3)
                    {
                        loading = true;
                        detail.SelectedIndex = Math.Max(0, Array.IndexOf(detailKeys, ReadStringSetting("GPU", "dlss_texture_detail", "full")));
                        loading = false;
                    }
                    save();
                }
            };
            quality.SelectedIndexChanged += delegate
            {
                if (!loading) save();
            };
            detail.SelectedIndexChanged += delegate
            {
                if (!loading) save();
            };
            // A frame generation change refreshes before it saves, since proDlssRefresh can change
            // fg's entries and its selection.
            fg.SelectedIndexChanged += delegate
            {
                if (!loading)
                {
                    refreshDlss();
                    save();
                }
            };
            mult.SelectedIndexChanged += delegate { if (!loading) save(); };
            // Attached after the saving handlers, so on changes to method, quality and detail the
            // save runs before the refresh.
            foreach (DarkComboBox list in new[] { method, quality, detail }) list.SelectedIndexChanged += delegate { if (!loading) refresh(); };
            // Fills method and fg from the flags that save writes, and clears loading.
            load();
            // Starts the method handler's comparison from the loaded choices.
            lastMethod = method.SelectedIndex;
            lastFg = fg.SelectedIndex;
            addDlss.Click += delegate { AddDlss(); };
            downloadDlss.Click += delegate { DownloadDlss(); };

            FlowLayoutPanel fpsRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 2), WrapContents = false };
            fpsLock = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, FlatStyle = FlatStyle.Flat };
            fpsLock.Items.AddRange(new object[] { "30 fps (steady)", "60 fps" });
            fpsRow.Controls.Add(new Label { Text = "Race frame rate", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            fpsRow.Controls.Add(fpsLock);
            whole.Controls.Add(fpsRow);
            // Set before the handler below is attached, so filling it writes nothing.
            fpsLock.SelectedIndex = ReadIntSetting("GPU", "race_fps_lock", 30) == 60 ? 1 : 0;

            // Text values for texture_lod_bias, in the order of the sharpness entries; a stored
            // value that is not in the list shows as Game default.
            sharpnessValues = new string[] { "0", "-0.5", "-1" };
            sharpness = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, FlatStyle = FlatStyle.Flat };
            sharpness.Items.AddRange(new object[] { "Game default", "Sharper (half a level)", "Sharpest (one level)" });
            whole.Controls.Add(new SettingRow("Texture sharpness", sharpness) { NoLine = true });
            Label sharpnessHint = Hint("Sharper textures cost some GPU time and can shimmer in the distance.");
            sharpnessHint.AutoSize = false;
            sharpnessHint.MaximumSize = Size.Empty;
            sharpnessHint.Dock = DockStyle.Fill;
            sharpnessHint.Height = 28;
            sharpnessHint.Margin = new Padding(0);
            // Draws a separator along the hint's bottom edge, starting at the inset Dark.Frame
            // returns; the pen is disposed even if drawing throws, and paint errors are swallowed.
            sharpnessHint.Paint += delegate(object sender, PaintEventArgs e)
            {
                Pen pen = new System.Drawing.Pen(Dark.Line);
                try
                {
                    int inset = Dark.Frame(sharpnessHint);
                    e.Graphics.DrawLine(pen, inset, sharpnessHint.Height - 1, sharpnessHint.Width, sharpnessHint.Height - 1);
                }
                catch { }
                finally { pen.Dispose(); }
            };
            whole.Controls.Add(sharpnessHint);
            sharpness.SelectedIndex = Math.Max(0, Array.IndexOf(sharpnessValues, ReadStringSetting("GPU", "texture_lod_bias", "0")));
            sharpness.SelectedIndexChanged += delegate { if (!loading) save(); };

            FlowLayoutPanel sizeRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 2), WrapContents = false };
            sizeRow.Controls.Add(new Label { Text = "Shader cache size (GB, 0 = off)", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            // Clamped to 0..100 before assignment, since a NumericUpDown rejects a Value outside
            // its range; the default is 2.
            cacheSize = new NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 0, Increment = 1, Width = 70, Value = Math.Max(0, Math.Min(100, ReadIntSetting("GPU", "driver_cache_gb", 2))) };
            cacheUnlimited = new DarkCheckBox { Text = "Unlimited", AutoSize = true, Checked = ReadSetting("GPU", "driver_cache_unlimited", false), Margin = new Padding(10, 4, 0, 0) };
            // Unlimited disables the size box, both here and on each change below.
            cacheSize.Enabled = !cacheUnlimited.Checked;
            sizeRow.Controls.Add(cacheSize);
            sizeRow.Controls.Add(cacheUnlimited);
            whole.Controls.Add(sizeRow);
            cacheSize.ValueChanged += delegate { if (!loading) save(); };
            cacheUnlimited.CheckedChanged += delegate { cacheSize.Enabled = !cacheUnlimited.Checked; if (!loading) save(); };

            AddOption(whole, "AMD graphics fix (AMD GPUs only; slower shader loading)", "GPU", "amd_graphics_fix", false);
            whole.Controls.Add(Hint("Can crash RX 6000 series GPUs when loading into a race. If the game crashes when a race loads, turn this off."));
            AddOption(whole, "Rebuild translated shaders in the background after a renderer update (about 30 MB a track)", "GPU", "shader_pretranslate", false);
            AddOption(whole, "Compile the shaders already seen on this PC at start, after a driver update (background, pauses in races)", "GPU", "compile_pack", false);

            // Writes race_fps_lock and saves the file directly, only when the stored value
            // differs, and ignores errors; save also writes this key from the same combo.
            fpsLock.SelectedIndexChanged += delegate
            {
                if (loading) return;
                int chosen = fpsLock.SelectedIndex == 1 ? 60 : 30;
                if (ReadIntSetting("GPU", "race_fps_lock", 30) != chosen)
                {
                    try { WriteSetting("GPU", "race_fps_lock", chosen); settings.Save(); }
                    catch { }
                }
            };

            TableLayoutPanel shaderPage = NewPage("Shaders", "Shaders", "Shaders are built once per car and track; these settings decide when that happens.");
            TableLayoutPanel shaders = Section(shaderPage, "Compiling");
            FlowLayoutPanel modeRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 2), WrapContents = false };
            Label modeLabel = new Label { Text = "When new shaders compile", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) };
            mode = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            mode.Items.AddRange(new object[] { "Pause the game", "Slow motion", "Keep going (objects pop in)" });
            // compile_mode is clamped to 0..2 and defaults to 2, keep going; save stores the index
            // itself.
            mode.SelectedIndex = Math.Max(0, Math.Min(2, ReadIntSetting("GPU", "compile_mode", 2)));
            modeRow.Controls.Add(modeLabel);
            modeRow.Controls.Add(mode);
            shaders.Controls.Add(modeRow);
            FlowLayoutPanel batchRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 2), WrapContents = false };
            Label batchLabel = new Label { Text = "Compile batching (when pausing)", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) };
            batch = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            // Milliseconds for each entry, in the order of the batch entries; save writes the
            // chosen one to compile_batch_ms.
            batchValues = new int[] { 0, 100, 300, 1000 };
            batch.Items.AddRange(new object[] { "Off (only what is needed)", "Short (up to 0.1 s)", "Medium (up to 0.3 s)", "Long (up to 1 s)" });
            int batchMs = ReadIntSetting("GPU", "compile_batch_ms", 0);
            int batchIndex = Array.IndexOf(batchValues, batchMs);
            // A stored value that is not one of these four shows as Off.
            batch.SelectedIndex = batchIndex >= 0 ? batchIndex : 0;
            batch.SelectedIndexChanged += delegate { if (!loading) save(); };
            batchRow.Controls.Add(batchLabel);
            batchRow.Controls.Add(batch);
            shaders.Controls.Add(batchRow);
            // The batch combo is enabled only while Pause the game, index 0, is selected, here and
            // on each mode change.
            batch.Enabled = mode.SelectedIndex == 0;
            mode.SelectedIndexChanged += delegate { batch.Enabled = mode.SelectedIndex == 0; if (!loading) save(); };
            // The controls page gets the application folder, the ini read and write methods and
            // OpenPorts as delegates, not the form itself.
            controls = new ControlsPage(root, new Func<string, string, int, int>(ReadIntSetting), new Action<string, string, object>(WriteSetting), new Action(OpenPorts));
            controls.Dock = DockStyle.Fill;
            // Registered under the sidebar name Controls and hidden at start, like the other page
            // panels.
            Panel controlsPage = new Panel { Dock = DockStyle.Fill, BackColor = Dark.Panel, Visible = false, Padding = new Padding(46, 34, 46, 24) };
            controlsPage.Controls.Add(controls);
            pagesHost.Controls.Add(controlsPage);
            pages["Controls"] = controlsPage;
            BuildOnlinePage();
            BuildAccountPage();

            TableLayoutPanel aboutPage = NewPage("About", "About", "welvaVel7 for Windows " + "·" + " Gran Turismo 7 (CUSA24769)");
            aboutPage.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(860, 0), ForeColor = Dark.DimText,
                Tag = "heading", Margin = new Padding(1, 0, 0, 6),
                Text = "welvaVel7 converts your own copy of Gran Turismo 7 to run on Windows. "
                     + "It is a fan project, not affiliated with Sony Interactive Entertainment or "
                     + "Polyphony Digital; Gran Turismo is their trademark. You need your own copy of the game." + Environment.NewLine + "This software uses NVIDIA DLSS. NVIDIA, the NVIDIA logo and DLSS are trademarks and/or registered trademarks of NVIDIA Corporation in the U.S. and other countries."
            });
            TableLayoutPanel folders = Section(aboutPage, "Folders");
            folders.Controls.Add(OpenRow("The welvaVel7 folder", delegate { OpenFolder(); }, "Open folder"));
            folders.Controls.Add(OpenRow("Logs (stdout.log, stderr.log, setup.log)", delegate { OpenSubfolder("logs"); }, "Open log folder"));
            folders.Controls.Add(OpenRow("Shaders", delegate { OpenSubfolder("shaders"); }, "Open folder"));
            folders.Controls.Add(OpenRow("Photos (exported from the game's gallery)", delegate { OpenSubfolder("Photos"); }, "Open folder"));
            TableLayoutPanel logging = Section(aboutPage, "Logging");
            logLevel = new DarkComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            logLevel.Items.AddRange(LogFiles.Levels);
            // LevelIndex maps the stored level name to its position in the list.
            logLevel.SelectedIndex = LogFiles.LevelIndex(settings.StdoutLevel);
            logLevel.SelectedIndexChanged += delegate { if (!loading) save(); };
            logging.Controls.Add(new SettingRow("stdout.log minimum level", logLevel));
            logging.Controls.Add(Hint("The selected level and below, from the next launch. Previous logs are kept with a timestamp."));
            advancedShown = new ToggleRow { Text = "Show the Advanced page (experimental renderer switches)", Checked = settings.ShowAdvanced };
            logging.Controls.Add(advancedShown);
            logging.Controls.Add(Hint("Hiding it keeps the switches already set there; they still apply when the game starts."));

            // Registered under Advanced like the other pages; it stays in pages even while its
            // sidebar entry is hidden.
            Panel advancedPanel = new Panel { Dock = DockStyle.Fill, BackColor = Dark.Panel, Visible = false, Padding = new Padding(46, 34, 46, 30) };
            TableLayoutPanel advanced = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            advancedPanel.Controls.Add(advanced);
            pagesHost.Controls.Add(advancedPanel);
            pages["Advanced"] = advancedPanel;
            FlowLayoutPanel intro = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
            intro.Controls.Add(new Label { Text = "Advanced", AutoSize = true, Font = new Font("Segoe UI Light", 22f), Margin = new Padding(0, 0, 0, 2) });
            intro.Controls.Add(new Label
            {
                Text = "Experimental renderer switches for testing and diagnosis. They can break rendering, slow the game or write large logs; hover a switch for what it does. Saved as you change them; used the next time the game starts.",
                AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(2, 0, 0, 0)
            });
            // The callback stores the switch list and saves at once, apart from save; a failed
            // save is reported in a message box.
            AdvancedPage.Build(advanced, intro, Dark.Card, root, settings.Env, delegate(List<EnvVar> list)
            {
                settings.Env = list;
                try { settings.Save(); }
                catch (Exception failure) { MessageBox.Show(this, "Could not save the switches: " + failure.Message); }
            });
            // Hides or shows only the sidebar entry, leaving the page and settings.Env as they
            // are.
            Action<bool> showAdvanced = delegate(bool shown) { pageItems["Advanced"].Visible = shown; };
            advancedShown.CheckedChanged += delegate { showAdvanced(advancedShown.Checked); if (!loading) save(); };
            showAdvanced(settings.ShowAdvanced);

            Rowify(pagesHost);
            // The first full refresh, now that every control save and refresh read exists and
            // loading is false.
            refresh();
            Dark.Apply(this);
            Dark.SeeThrough(home);
            log.BackColor = Dark.Field;
            log.ForeColor = Color.FromArgb(180, 186, 196);
            HandleCreated += delegate { Dark.TitleBar(this); };
            // Once the window is on screen, in this order: ShowHome(false), PaintStatic,
            // BuildPetals, RefreshState and Updater.MaybeCheck.
            Shown += delegate { ShowHome(false); PaintStatic(); BuildPetals(); RefreshState(); Updater.MaybeCheck(this); };
            RefreshState();
            // Polls the state once a second, skipping ticks while busy is set.
            Timer stateTimer = new Timer { Interval = 1000 };
            stateTimer.Tick += delegate { if (!busy) RefreshState(); };
            stateTimer.Start();
            // On close the timer stops, the setup log is disposed and a tool process that is still
            // running is killed; errors while killing are ignored.
            FormClosed += delegate
            {
                stateTimer.Stop();
                if (setupLog != null) setupLog.Dispose();
                if (toolProcess != null)
                {
                    try { if (!toolProcess.HasExited) toolProcess.Kill(); } catch { }
                }
            };
        }
    }
}
