/*
 * Builds and drives the launcher window's pages: it switches between the home view and a settings
 * view with a cross-fade, builds settings pages, sections and rows, and reads and writes settings
 * in a JSON config file. The page builders register each page in the pages dictionary so that
 * ShowSettings can switch them by name, and Rowify can later turn plain label-plus-list rows into
 * SettingRow controls. Each setting read reloads the config through LoadConfig and returns a
 * fallback on any failure. Each WriteSetting call reloads the config, changes one key and rewrites
 * the whole file. The display and memory builders ask Windows for display modes, installed RAM and
 * adapter memory to pick defaults, and their change handlers save at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        public void ShowHome(bool animate = true) {
            // Returning early keeps a second request from starting another fade of a view that is
            // already showing.
            if (home.Visible) return;
            Fade(settingsView, delegate { settingsView.Visible = false; home.Visible = true; }, home, animate);
        }

        public void ShowSettings(string page, bool animate = true) {
            // An unknown page name falls back to "Game", so a bad name still shows a page.
            if (!pages.ContainsKey(page)) page = "Game";
            lastPage = page;
            // Page visibility and nav highlighting are updated even when the settings view is
            // already showing, so this also switches pages inside settings.
            foreach (var entry in pages) entry.Value.Visible = entry.Key == page;
            foreach (var entry in pageItems) entry.Value.Active = entry.Key == page;
            // A fade is needed only when coming from home; otherwise the page swap above is all
            // that is needed.
            if (settingsView.Visible) return;
            Fade(home, delegate { home.Visible = false; settingsView.Visible = true; }, settingsView, animate);
        }

        public void ShowControlsTab(int index) { controls.ShowTab(index); }

        /// <summary>
        /// Index 0 shows home, 2 shows Controls and any other value shows Display, all without
        /// animation.
        /// </summary>
        public void ShowPage(int index) {
            if (index == 0) ShowHome(false);
            else ShowSettings(index == 2 ? "Controls" : "Display", false);
        }

        private void Fade(Control from, Action change, Control to, bool animate) {
            // The change is applied directly, with no animation, when animation is off, a fade is
            // already running, or the form or source view can't be drawn to a bitmap; this also
            // keeps fades from overlapping.
            if (!animate || fading || !IsHandleCreated || !Visible || !from.Visible
                || ClientSize.Width <= 0 || ClientSize.Height <= 0) { change(); return; }
            fading = true;
            // Snapshot of the outgoing view, put on the curtain on top of everything before the
            // real views are swapped, so the swap itself is hidden.
            var before = new Bitmap(ClientSize.Width, ClientSize.Height);
            from.DrawToBitmap(before, new Rectangle(Point.Empty, from.Size));
            curtain.Show(before, 0);
            curtain.Visible = true;
            curtain.BringToFront();
            change();
            Bitmap after = null;
            int start = Environment.TickCount;
            // The callback returns true while it wants more frames and false after cleanup. For
            // the first 120 ms the second argument to Show rises from 0 toward 1 over the old
            // image. After that it falls from 1 to 0 over the new image along Anim.Ease over 220
            // ms. At t = 230 ms the progress is (230 - 120) / 220 = 0.5 before easing.
            Anim.Run(delegate () {
                int t = Environment.TickCount - start;
                if (t < 120) {
                    curtain.Show(before, t / 120f);
                    return true;
                }
                // The incoming view is captured only once, on the first frame past 120 ms, when it
                // has had time to lay out after the change.
                if (after == null) {
                    after = new Bitmap(ClientSize.Width, ClientSize.Height);
                    to.DrawToBitmap(after, new Rectangle(Point.Empty, to.Size));
                }
                float e = Anim.Ease((t - 120) / 220f);
                curtain.Show(after, 1f - e);
                if (e < 1f) return true;
                // Cleanup runs only after easing reaches 1. It hides the curtain, releases its
                // image, frees both bitmaps and clears the fading flag so later fades can animate
                // again.
                curtain.Visible = false;
                curtain.Show(null, 0);
                before.Dispose();
                after.Dispose();
                fading = false;
                return false;
            });
        }

        /// <summary>
        /// Creates a hidden, scrollable page with a title and subtitle and registers it in pages
        /// under name, replacing any page that already has that name. The returned one-column table
        /// is where callers add sections.
        /// </summary>
        private TableLayoutPanel NewPage(string name, string title, string subtitle) {
            var page = new Panel {
                Dock = DockStyle.Fill, AutoScroll = true, BackColor = Dark.Panel, Visible = false,
                Padding = new Padding(46, 34, 46, 30),
            };
            var flow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = new Padding(0) };
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            flow.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI Light", 22), Margin = new Padding(0, 0, 0, 2) });
            flow.Controls.Add(new Label { Text = subtitle, AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(2, 0, 0, 10) });
            page.Controls.Add(flow);
            pagesHost.Controls.Add(page);
            pages[name] = page;
            return flow;
        }

        /// <summary>
        /// Adds a full-width block to parent headed by a spaced upper-case caption. It returns the
        /// block so callers can add rows under the heading.
        /// </summary>
        private TableLayoutPanel Section(TableLayoutPanel parent, string heading) {
            var holder = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 22, 0, 0) };
            holder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var head = new Label {
                Text = Dark.Spaced(heading.ToUpperInvariant()), AutoSize = false, Dock = DockStyle.Fill, Height = 26,
                Font = Dark.Caps(8.5f), ForeColor = Dark.Heading, Tag = "heading", Margin = new Padding(0),
                TextAlign = ContentAlignment.TopLeft,
            };
            // Draws a one-pixel rule along the bottom row of the heading label, recomputed from
            // its current size on each paint.
            head.Paint += delegate (object sender, PaintEventArgs e) {
                using (var pen = new Pen(Dark.Line)) e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            holder.Controls.Add(head);
            parent.Controls.Add(holder);
            return holder;
        }

        private static Label Hint(string text) {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(860, 0), ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(0, 8, 0, 0) };
        }

        /// <summary>
        /// Wraps an action in a button, labelled "Open" unless told otherwise, placed in a
        /// SettingRow next to text.
        /// </summary>
        private static SettingRow OpenRow(string text, Action action, string button = "Open") {
            var btn = new Button { Text = button, AutoSize = true };
            btn.Click += delegate { action(); };
            return new SettingRow(text, btn);
        }

        /// <summary>
        /// Walks the control tree and replaces each FlowLayoutPanel holding exactly a Label then a
        /// ListControl with a SettingRow at the same child index. Any other child is searched
        /// recursively; converted rows are not.
        /// </summary>
        private static void Rowify(Control root) {
            // The child list is copied first because rows are removed and added during the loop.
            foreach (Control child in root.Controls.Cast<Control>().ToList()) {
                var row = child as FlowLayoutPanel;
                if (row != null && row.Controls.Count == 2 && row.Controls[0] is Label && row.Controls[1] is ListControl) {
                    var labelText = row.Controls[0].Text;
                    var combo = row.Controls[1];
                    // The list control is widened to at least 230 pixels; a wider one keeps its
                    // width.
                    combo.Width = Math.Max(combo.Width, 230);
                    int at = root.Controls.GetChildIndex(row);
                    // Clearing the old row detaches the list control so it can be reparented into
                    // the new SettingRow; the old label is dropped and its text reused.
                    row.Controls.Clear();
                    root.Controls.Remove(row);
                    var fixedRow = new SettingRow(labelText, combo);
                    root.Controls.Add(fixedRow);
                    root.Controls.SetChildIndex(fixedRow, at);
                } else Rowify(child);
            }
        }

        private Image LoadLogo() {
            string path = Path.Combine(root, "launcher", "logo.png");
            try {
                // Reading the bytes first means no file handle stays open on the logo. A missing
                // or unreadable file gives null.
                return File.Exists(path) ? Image.FromStream(new MemoryStream(File.ReadAllBytes(path))) : null;
            } catch { return null; }
        }

        private void OpenSubfolder(string name) {
            string path = Path.Combine(root, name);
            // Folder creation errors are ignored and Explorer is opened on the path either way;
            // quoting keeps paths with spaces whole.
            try { Directory.CreateDirectory(path); } catch { }
            Process.Start("explorer.exe", "\"" + path + "\"");
        }

        private void OpenPorts() {
            string ports = ReadStringSetting("Input", "controller_ports", "");
            // Player names are stored as one comma-joined string.
            string[] names = ReadStringSetting("General", "player_names", "").Split(',');
            Action<string, string[]> apply = delegate (string portList, string[] portNames) {
                WriteSetting("Input", "controller_ports", portList);
                // Commas are removed from each name before joining, so the stored list splits back
                // into the same number of names.
                WriteSetting("General", "player_names", string.Join(",", portNames.Select(n => n.Replace(",", ""))));
            };
            // The dialog gets the current values and calls apply itself to save changes.
            using (var dialog = new PortsForm(ports, names, apply)) dialog.ShowDialog(this);
        }

        private void OpenFolder() { Process.Start("explorer.exe", "\"" + root + "\""); }

        // launcher\background*.png|jpg, alphabetical, skipping backup copies.
        private List<Image> LoadBackgrounds() {
            var images = new List<Image>();
            string dir = Path.Combine(root, "launcher");
            try {
                if (Directory.Exists(dir)) {
                    // Only .png and .jpg files are kept. Any file whose name contains "bak"
                    // anywhere is dropped, which also covers names ending in ".bak". The rest are
                    // sorted by name, case-insensitively.
                    var files = Directory.GetFiles(dir, "background*.*")
                        .Where(p => p.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                        .Where(p => !Path.GetFileNameWithoutExtension(p).EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                            && Path.GetFileName(p).IndexOf("bak", StringComparison.OrdinalIgnoreCase) < 0)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
                    foreach (var file in files) {
                        // An image that fails to load is skipped, so one bad file doesn't stop the
                        // rest.
                        try { images.Add(Image.FromStream(new MemoryStream(File.ReadAllBytes(file)))); } catch { }
                    }
                }
            } catch { }
            if (images.Count == 0) {
                // Fall back to the game's own pic1.
                foreach (var candidate in new[] { GameFile("sce_sys\\pic1.png") ?? "" }) {
                    try {
                        if (File.Exists(candidate)) { images.Add(Image.FromStream(new MemoryStream(File.ReadAllBytes(candidate)))); break; }
                    } catch { }
                }
            }
            return images;
        }

        /// <summary>
        /// Draws the home view's backdrop only while home is showing; otherwise it reports false
        /// without drawing.
        /// </summary>
        public bool DrawBackdrop(Control control, Graphics g, bool raw) {
            return home.Visible && home.DrawBackdrop(control, g, raw);
        }

        /// <summary>
        /// Adds a labelled row with a 520-pixel text field and a Browse button. The folder dialog
        /// starts at whatever the field holds and writes back only on OK. The box is returned so
        /// the caller can read the edited path later.
        /// </summary>
        private TextBox AddRow(TableLayoutPanel section, string label, string value) {
            var holder = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
            holder.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            holder.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var field = new Card(Dark.Field) { AutoSize = false, Size = new Size(520, 30), Radius = 3, Edge = Color.Empty,
                Padding = new Padding(10, 7, 10, 4), Margin = new Padding(0, 0, 8, 0) };
            var box = new TextBox { Text = value, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Margin = new Padding(0) };
            field.Controls.Add(box);
            holder.Controls.Add(field, 0, 0);
            var browse = new Button { Text = "Browse", AutoSize = true, Margin = new Padding(0) };
            browse.Click += delegate {
                using (var dialog = new FolderBrowserDialog { Description = label, SelectedPath = box.Text }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
                }
            };
            holder.Controls.Add(browse, 1, 0);
            section.Controls.Add(new SettingRow(label, holder));
            return box;
        }

        private string Exe { get { return Path.Combine(root, "GT7.exe"); } }
        private string ConfigPath { get { return Path.Combine(root, "user", "custom_configs", "CUSA03220.json"); } }

        /// <summary>
        /// Any load or lookup failure, a missing section or key, or a value that isn't a bool
        /// returns fallback.
        /// </summary>
        private bool ReadSetting(string sectionName, string key, bool fallback) {
            try {
                var config = LoadConfig();
                object section;
                var typed = config.TryGetValue(sectionName, out section) ? section as Dictionary<string, object> : null;
                object value;
                if (typed != null && typed.TryGetValue(key, out value) && value is bool) return (bool)value;
            } catch { }
            return fallback;
        }

        /// <summary>
        /// Only a boxed int counts. A value deserialized as any other numeric type, or a string,
        /// returns fallback.
        /// </summary>
        private int ReadIntSetting(string sectionName, string key, int fallback) {
            try {
                var config = LoadConfig();
                object section;
                var typed = config.TryGetValue(sectionName, out section) ? section as Dictionary<string, object> : null;
                object value;
                if (typed != null && typed.TryGetValue(key, out value) && value is int) return (int)value;
            } catch { }
            return fallback;
        }

        /// <summary>
        /// Each call does its own load, change and full rewrite, so several calls in a row are
        /// separate file writes. A section that is missing or not an object is replaced with an
        /// empty one. Failures are thrown to the caller.
        /// </summary>
        private void WriteSetting(string sectionName, string key, object value) {
            var config = LoadConfig();
            object section;
            var typed = config.TryGetValue(sectionName, out section) ? section as Dictionary<string, object> : null;
            if (typed == null) config[sectionName] = typed = new Dictionary<string, object>();
            typed[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The config is written as UTF-8 without a byte order mark.
            File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
        }

        private static int InstalledRamGb() {
            // GlobalMemoryStatusEx requires the structure size in Length before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            // If the query fails, 32 is reported.
            if (!GlobalMemoryStatusEx(ref status)) return 32;
            // Bytes are rounded to whole gigabytes, so 34,359,738,368 bytes gives 32.
            return (int)Math.Round(status.TotalPhys / (1024.0 * 1024 * 1024));
        }

        // width x height -> refresh rates the display supports; modes under 24 bits or below 1280 x 720 are skipped.
        private static SortedDictionary<long, SortedSet<int>> DisplayModes(out int currentWidth, out int currentHeight, out int currentHz) {
            // Both the resolutions and their rate sets use a descending comparer, so the largest
            // come first.
            var modes = new SortedDictionary<long, SortedSet<int>>(new Descending<long>());
            var mode = new DevMode { Size = (ushort)Marshal.SizeOf(typeof(DevMode)) };
            // The same DevMode is reused for each index, and the loop ends at the first index the
            // call rejects.
            for (int i = 0; EnumDisplaySettings(null, i, ref mode); i++) {
                if (mode.BitsPerPel < 24 || mode.PelsWidth < 1280 || mode.PelsHeight < 720) continue;
                // Width goes in the high 32 bits and height in the low 32, so sorting by key
                // orders modes by width, then by height.
                long key = ((long)mode.PelsWidth << 32) | mode.PelsHeight;
                SortedSet<int> rates;
                if (!modes.TryGetValue(key, out rates)) modes[key] = rates = new SortedSet<int>(new Descending<int>());
                // A resolution keeps its key even if none of its frequencies is above 1, so it can
                // have an empty rate set.
                if (mode.DisplayFrequency > 1) rates.Add((int)mode.DisplayFrequency);
            }
            currentWidth = currentHeight = currentHz = 0;
            // Index -1 asks for the current desktop mode. If that fails, all three outputs stay 0.
            if (EnumDisplaySettings(null, -1, ref mode)) {
                currentWidth = (int)mode.PelsWidth; currentHeight = (int)mode.PelsHeight; currentHz = (int)mode.DisplayFrequency;
            }
            return modes;
        }

        private string ReadStringSetting(string sectionName, string key, string fallback) {
            try {
                var config = LoadConfig();
                object section;
                var typed = config.TryGetValue(sectionName, out section) ? section as Dictionary<string, object> : null;
                object value;
                if (typed != null && typed.TryGetValue(key, out value) && value is string) return (string)value;
            } catch { }
            return fallback;
        }

        /// <summary>
        /// Reverses the packing from DisplayModes; a key built from 1920 and 1080 gives "1920 x
        /// 1080".
        /// </summary>
        private static string ModeText(long key) { return (key >> 32) + " x " + (key & 0xFFFFFFFFL); }

        private void AddScreenSettings(TableLayoutPanel panel) {
            int nativeWidth, nativeHeight, desktopHz;
            var modes = DisplayModes(out nativeWidth, out nativeHeight, out desktopHz);

            var screenRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2), WrapContents = false };
            var screen = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            screen.Items.AddRange(new object[] { "Windowed", "Borderless fullscreen", "Exclusive fullscreen" });
            bool full = ReadSetting("GPU", "full_screen", false);
            string mode = ReadStringSetting("GPU", "full_screen_mode", "Windowed");
            // Not fullscreen maps to 0 (Windowed). Fullscreen with mode "Fullscreen" maps to 2
            // (Exclusive), and any other mode maps to 1 (Borderless).
            screen.SelectedIndex = !full ? 0 : (mode == "Fullscreen" ? 2 : 1);
            screenRow.Controls.Add(new Label { Text = "Screen", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            screenRow.Controls.Add(screen);
            panel.Controls.Add(screenRow);

            var resolutionRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2), WrapContents = false };
            var resolution = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            // keys is kept in step with the resolution list items, so an item index is also an
            // index into keys.
            var keys = modes.Keys.ToList();
            int w = ReadIntSetting("GPU", "window_width", 0), h = ReadIntSetting("GPU", "window_height", 0);
            // A saved size below 640 x 360 is replaced by the native size capped at 1920 x 1080.
            // For example, a 1366 x 768 desktop gives 1366 x 768, and an unknown native size gives
            // 1920 x 1080.
            if (w < 640 || h < 360) { w = nativeWidth > 0 ? Math.Min(1920, nativeWidth) : 1920; h = nativeHeight > 0 ? Math.Min(1080, nativeHeight) : 1080; }
            long want = ((long)w << 32) | (uint)h;
            // A size the display doesn't list is added at the end, outside the sorted order, so it
            // can still be selected.
            if (!keys.Contains(want)) keys.Add(want);
            foreach (long key in keys) resolution.Items.Add(ModeText(key));
            resolution.SelectedIndex = keys.IndexOf(want);
            resolutionRow.Controls.Add(new Label { Text = "Resolution", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            resolutionRow.Controls.Add(resolution);
            panel.Controls.Add(resolutionRow);

            var refreshRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2), WrapContents = false };
            var refresh = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            refreshRow.Controls.Add(new Label { Text = "Refresh rate", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            refreshRow.Controls.Add(refresh);
            panel.Controls.Add(refreshRow);

            // While loading is true, save and the ultrawide handler do nothing, so setting up the
            // initial selections writes nothing.
            bool loading = true;
            // Item 0 is always the desktop rate. The wanted rate is selected only if the current
            // resolution lists it; otherwise Desktop is chosen.
            Action<int> fillRates = delegate (int wantedHz) {
                refresh.Items.Clear();
                refresh.Items.Add(desktopHz > 0 ? "Desktop (" + desktopHz + " Hz)" : "Desktop");
                SortedSet<int> rates;
                if (modes.TryGetValue(keys[resolution.SelectedIndex], out rates)) foreach (int hz in rates) refresh.Items.Add(hz + " Hz");
                int at = refresh.Items.IndexOf(wantedHz + " Hz");
                refresh.SelectedIndex = wantedHz > 0 && at > 0 ? at : 0;
            };
            Action save = delegate {
                if (loading) return;
                try {
                    WriteSetting("GPU", "full_screen", screen.SelectedIndex != 0);
                    // Windowed also stores "Borderless" as the mode, with full_screen set to
                    // false.
                    WriteSetting("GPU", "full_screen_mode", screen.SelectedIndex == 2 ? "Fullscreen" : "Borderless");
                    long pick = keys[resolution.SelectedIndex];
                    WriteSetting("GPU", "window_width", (int)(pick >> 32));
                    WriteSetting("GPU", "window_height", (int)(pick & 0xFFFFFFFFL));
                    // Index 0 (Desktop) is stored as refresh rate 0; other rates are parsed back
                    // from their " Hz" text.
                    WriteSetting("GPU", "fullscreen_refresh_rate", refresh.SelectedIndex > 0 ? int.Parse(((string)refresh.SelectedItem).Replace(" Hz", "")) : 0);
                } catch (Exception ex) { MessageBox.Show(this, "Could not save the setting: " + ex.Message); }
            };
            Action enable = delegate {
                // Borderless disables the resolution choice, and the refresh rate can be changed
                // only in Exclusive fullscreen.
                resolution.Enabled = screen.SelectedIndex != 1;
                refresh.Enabled = screen.SelectedIndex == 2;
            };
            var ultraRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2), WrapContents = false };
            var ultra = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            var aspects = new List<string> { "16:9", "auto", "2560:1080", "3440:1440", "3840:1600", "5120:1440" };
            // sizes is kept in step with aspects and the ultra items. Zero means the resolution is
            // left alone; nonzero entries are used as packed resolution keys.
            var sizes = new List<long> { 0, 0, 10995116278840L, 14774687499680L, 16492674418240L, 21990232556960L };
            ultra.Items.AddRange(new object[] { "Off (16:9)", "Auto (screen shape)", "21:9 - 2560 x 1080", "21:9 - 3440 x 1440", "24:10 - 3840 x 1600", "32:9 - 5120 x 1440" });
            string aspect = ReadStringSetting("GPU", "aspect_ratio", "16:9");
            int aspectIndex = aspects.IndexOf(aspect);
            // An unknown saved ratio is kept as a Custom entry with size 0, so it round-trips
            // without changing the resolution.
            if (aspectIndex < 0) { aspects.Add(aspect); sizes.Add(0); ultra.Items.Add("Custom (" + aspect + ")"); aspectIndex = aspects.Count - 1; }
            ultra.SelectedIndex = aspectIndex;
            ultraRow.Controls.Add(new Label { Text = "Ultrawide", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            ultraRow.Controls.Add(ultra);
            panel.Controls.Add(ultraRow);
            ultra.SelectedIndexChanged += delegate {
                if (loading) return;
                try {
                    WriteSetting("GPU", "aspect_ratio", aspects[ultra.SelectedIndex]);
                    long picked = sizes[ultra.SelectedIndex];
                    if (picked != 0) {
                        // A preset size the display doesn't list is appended to both keys and the
                        // resolution list. Changing the selection then fires the resolution
                        // handler, which refills the rates and saves.
                        if (!keys.Contains(picked)) { keys.Add(picked); resolution.Items.Add(ModeText(picked)); }
                        resolution.SelectedIndex = keys.IndexOf(picked);
                    }
                } catch (Exception ex) { MessageBox.Show(this, "Could not save the setting: " + ex.Message); }
            };

            // Handlers are attached only after the initial rate fill and enable, and loading is
            // cleared last, so setup fires no saves.
            fillRates(ReadIntSetting("GPU", "fullscreen_refresh_rate", 0));
            enable();
            screen.SelectedIndexChanged += delegate { enable(); save(); };
            resolution.SelectedIndexChanged += delegate {
                if (loading) return;
                // loading is set while the rates are refilled so the refresh list's own change
                // events don't save a half-built state. One save then follows.
                loading = true;
                // The old rate is carried over and kept if the new resolution also offers it.
                int wasRate = refresh.SelectedIndex > 0 ? int.Parse(((string)refresh.SelectedItem).Replace(" Hz", "")) : 0;
                fillRates(wasRate);
                loading = false;
                save();
            };
            refresh.SelectedIndexChanged += delegate { save(); };
            loading = false;
        }

        private void AddMemorySetting(TableLayoutPanel panel) {
            var memoryRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 2), WrapContents = false };
            var label = new Label { Text = "System memory (RAM)", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) };
            var ram = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            ram.Items.AddRange(new object[] { "16 GB (minimum)", "32 GB+ (recommended)" });
            int configured = ReadIntSetting("GPU", "system_ram_gb", 0);
            // With nothing configured, the tier comes from detected RAM. At 24 GB or more the 32
            // GB+ choice is selected, so 16 picks the first item and 32 the second.
            int effective = configured > 0 ? configured : InstalledRamGb();
            ram.SelectedIndex = effective >= 24 ? 1 : 0;
            Action apply = delegate {
                // Each tier writes three settings together, and each one is a separate config
                // rewrite.
                bool big = ram.SelectedIndex == 1;
                WriteSetting("GPU", "system_ram_gb", big ? 32 : 16);
                WriteSetting("Vulkan", "pipeline_cache_enabled", big);
                WriteSetting("GPU", "image_recycle_mb", big ? 512 : 128);
            };
            // Writes the detected tier once when none is configured yet.
            if (configured == 0) { try { apply(); } catch { } }
            // After setup, a failed save is reported in a message box rather than ignored.
            ram.SelectedIndexChanged += delegate { try { apply(); } catch (Exception ex) { MessageBox.Show(this, "Could not save the setting: " + ex.Message); } };
            memoryRow.Controls.Add(label);
            memoryRow.Controls.Add(ram);
            panel.Controls.Add(memoryRow);
        }

        private static int InstalledVramGb() {
            // Largest adapter memory the driver reports, in gigabytes.
            long best = 0;
            try {
                // Each subkey under this class key is treated as an adapter entry.
                using (var classes = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
                    if (classes == null) return 0;
                    foreach (string child in classes.GetSubKeyNames()) {
                        try {
                            using (var adapter = classes.OpenSubKey(child)) {
                                // Only a value read back as a long is used; subkeys that can't be
                                // opened, or that lack this value, are skipped.
                                object size = adapter == null ? null : adapter.GetValue("HardwareInformation.qwMemorySize");
                                if (size is long) best = Math.Max(best, (long)size);
                            }
                        } catch { }
                    }
                }
            } catch { }
            // The result is rounded to whole gigabytes, so 8,589,934,592 bytes gives 8, and
            // nothing found gives 0.
            return (int)Math.Round(best / (1024.0 * 1024 * 1024));
        }
    }
}
