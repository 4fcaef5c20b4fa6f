/*
 * A dialog where two players each pick a controller and a name. The chosen array holds one device
 * key per player, with "" meaning automatic. Fill rebuilds both drop-downs from the devices list
 * and chosen, and OnPick writes a pick back into chosen before refilling. Assignment turns chosen
 * into the devices each player will actually get. A 33 ms timer runs Tick, which rescans devices
 * and drives the live preview for shownPlayer. Save checks the names, then hands the comma-joined
 * keys and trimmed names to the save callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WelvaVel {
    class PortsForm : Form {
        public const int Players = 2;
        public const int MaxNameBytes = 16;
        readonly ComboBox[] ports = new ComboBox[Players];
        readonly TextBox[] names = new TextBox[Players];
        readonly Label[] status = new Label[Players];
        readonly ControllerPreview preview;
        readonly Timer timer;
        readonly Action<string, string[]> save;
        List<Joysticks.Device> devices = new List<Joysticks.Device>();
        /// <summary>
        /// A key may belong to a device that is no longer connected; Fill then shows it as a "Not
        /// connected" item.
        /// </summary>
        readonly string[] chosen = new string[Players];
        /// <summary>
        /// This is the player whose controller the preview shows. Focusing that player's name or
        /// port box changes it, and so does opening the drop-down or picking.
        /// </summary>
        int shownPlayer;
        int rescanTicks;
        /// <summary>
        /// This is true while Fill sets SelectedIndex, so OnPick ignores those changes instead of
        /// calling Fill again.
        /// </summary>
        bool filling;

        public PortsForm(string current, string[] currentNames, Action<string, string[]> save) {
            this.save = save;
            // Missing entries become "": null gives "" for both players, and "A" gives "A" and "".
            var cur = (current ?? "").Split(',');
            for (int i = 0; i < Players; i++) chosen[i] = i < cur.Length ? cur[i].Trim() : "";

            Text = "welvaVel - Controller ports";
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 540);
            MinimumSize = new Size(760, 420);
            MinimizeBox = false;
            // If the icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4,
                Padding = new Padding(18, 14, 18, 14),
            };
            // The left column stays 400 wide, and the third row takes all spare height.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 400));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var title = new Label {
                Text = "Controller ports", AutoSize = true, Font = new Font("Segoe UI Semibold", 16f),
                Margin = new Padding(0, 0, 0, 4),
            };
            root.Controls.Add(title, 0, 0);
            root.SetColumnSpan(title, 2);
            var help = new Label {
                AutoSize = true, MaximumSize = new Size(840, 0), Margin = new Padding(0, 0, 0, 12),
                ForeColor = Dark.DimText, Tag = "heading",
                Text = "Pick your player name and controller. Names apply to new saves. In game, F3 or holding Share + Options (View + Menu) changes controllers. \"Next connected\" takes the controllers nobody picked, in the order Windows lists them. "
                    + "Press buttons to see them light up in the preview; click a player to preview their controller.",
            };
            root.Controls.Add(help, 0, 1);
            root.SetColumnSpan(help, 2);

            var list = new TableLayoutPanel {
                ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0),
            };
            list.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each player uses three rows of list: the name row at i*3, the port box at i*3+1 and
            // the status at i*3+2.
            for (int i = 0; i < Players; i++) {
                // A for loop shares one i across iterations, so the handlers capture this copy;
                // without it every handler would see Players.
                var player = i;
                list.Controls.Add(new Label {
                    Text = "Player " + (i + 1), AutoSize = true, Margin = new Padding(0, 9, 10, 0),
                    Font = new Font("Segoe UI Semibold", 9.5f),
                }, 0, i * 3);
                var right = new FlowLayoutPanel {
                    AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0),
                };
                right.Controls.Add(new Label {
                    Text = "Name", AutoSize = true, Margin = new Padding(0, 4, 8, 0),
                });
                // MaxLength counts characters, not UTF-8 bytes; the Save handler checks the byte
                // count.
                names[i] = new TextBox {
                    Width = 130, BorderStyle = BorderStyle.FixedSingle, MaxLength = MaxNameBytes,
                    Text = currentNames != null && i < currentNames.Length ? currentNames[i] ?? "" : "",
                };
                names[i].Enter += (_, __) => { shownPlayer = player; };
                right.Controls.Add(names[i]);
                right.Controls.Add(new Label {
                    Text = i == 0 ? "empty: Player" : "empty: Player " + (i + 1), AutoSize = true,
                    Margin = new Padding(6, 4, 0, 0), ForeColor = Dark.DimText, Tag = "heading",
                });
                list.Controls.Add(right, 1, i * 3);
                ports[i] = new DarkComboBox {
                    DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
                    Margin = new Padding(0, 4, 0, 0),
                };
                ports[i].SelectedIndexChanged += (_, __) => OnPick(player);
                ports[i].Enter += (_, __) => { shownPlayer = player; };
                ports[i].DropDown += (_, __) => { shownPlayer = player; };
                list.Controls.Add(ports[i], 1, i * 3 + 1);
                status[i] = new Label {
                    AutoSize = true, ForeColor = Dark.DimText, Tag = "heading",
                    Margin = new Padding(0, 2, 0, 10),
                };
                list.Controls.Add(status[i], 1, i * 3 + 2);
            }

            var left = new Card(Dark.Panel) {
                Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 10), Margin = new Padding(0),
            };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Controls.Add(list);
            root.Controls.Add(left, 0, 2);

            preview = new ControllerPreview {
                Dock = DockStyle.Fill, Margin = new Padding(0), MinimumSize = new Size(300, 220),
            };
            var side = new Card(Dark.Panel) {
                Dock = DockStyle.Fill, Padding = new Padding(12, 16, 12, 8), Margin = new Padding(14, 0, 0, 0),
            };
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            side.Controls.Add(preview);
            root.Controls.Add(side, 1, 2);

            var buttons = new FlowLayoutPanel {
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0),
            };
            var ok = new Button { Text = "Save", AutoSize = true, Tag = "accent" };
            // Names are trimmed and measured in UTF-8 bytes. Sixteen plain letters pass, but nine
            // letters that take two bytes each make 18 bytes and fail. That name's box gets focus
            // back, and nothing is saved.
            ok.Click += (_, __) => {
                var trimmed = new string[Players];
                for (int i = 0; i < Players; i++) {
                    trimmed[i] = names[i].Text.Trim();
                    if (Encoding.UTF8.GetByteCount(trimmed[i]) > MaxNameBytes) {
                        MessageBox.Show(this, "Player " + (i + 1) + "'s name is too long: up to " + MaxNameBytes
                            + " letters (fewer with accents or symbols).");
                        names[i].Focus();
                        return;
                    }
                }
                try {
                    // If save throws, the message is shown and the dialog stays open with its
                    // choices.
                    save(string.Join(",", chosen), trimmed);
                    DialogResult = DialogResult.OK;
                    Close();
                } catch (Exception ex) {
                    MessageBox.Show(this, "Could not save the ports: " + ex.Message);
                }
            };
            var auto = new Button { Text = "All automatic", AutoSize = true };
            auto.Click += (_, __) => {
                // Every player goes back to "Next connected", and Fill reselects item 0 in each
                // box.
                for (int i = 0; i < Players; i++) chosen[i] = "";
                Fill();
            };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(auto);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 3);
            root.SetColumnSpan(buttons, 2);
            CancelButton = cancel;

            Dark.Apply(this);
            preview.BackColor = Dark.Panel;
            HandleCreated += (_, __) => Dark.TitleBar(this);
            // The scan runs before Fill so the boxes can list devices at once.
            devices = Joysticks.Connected();
            Fill();
            // 33 ms is about 30 updates per second.
            timer = new Timer { Interval = 33 };
            timer.Tick += (_, __) => Tick();
            timer.Start();
            FormClosed += (_, __) => { timer.Stop(); timer.Dispose(); };
        }

        /// <summary>
        /// Item 0 is automatic, and items 1 to devices.Count follow the order of devices, so a box
        /// index is a device index plus one. A picked key not found among devices gets one extra
        /// item at the end, so the pick stays visible.
        /// </summary>
        void Fill() {
            filling = true;
            for (int i = 0; i < Players; i++) {
                var box = ports[i];
                box.Items.Clear();
                box.Items.Add("Next connected (automatic)");
                foreach (var d in devices) box.Items.Add(DeviceLabel(d));
                int index = 0;
                if (!string.IsNullOrEmpty(chosen[i])) {
                    int at = devices.FindIndex(d => d.Key == chosen[i]);
                    if (at >= 0) {
                        index = at + 1;
                    } else {
                        box.Items.Add("Not connected: " + chosen[i]);
                        index = box.Items.Count - 1;
                    }
                }
                // This fires SelectedIndexChanged; filling keeps OnPick out of it.
                box.SelectedIndex = index;
            }
            filling = false;
            UpdateStatus();
        }

        string DeviceLabel(Joysticks.Device d) {
            // Numbers are added only when two or more devices share vendor and product. Two
            // identical pads show as "Name (1)" and "Name (2)", from Nth + 1.
            int same = devices.Count(x => x.Vendor == d.Vendor && x.Product == d.Product);
            return same > 1 ? string.Format("{0} ({1})", d.Name, d.Nth + 1) : d.Name;
        }

        void OnPick(int player) {
            if (filling) return;
            shownPlayer = player;
            int index = ports[player].SelectedIndex;
            // Index 0 means automatic. Indexes past devices.Count are the "Not connected" item,
            // which leaves chosen unchanged.
            if (index <= 0) {
                chosen[player] = "";
            } else if (index <= devices.Count) {
                string key = devices[index - 1].Key;
                // A device has one owner. If player 1 holds key K and player 2 picks K, player 1
                // falls back to automatic.
                for (int i = 0; i < Players; i++) {
                    if (i != player && chosen[i] == key) chosen[i] = "";
                }
                chosen[player] = key;
            }
            // Both boxes are rebuilt so the other player's box shows a lost pick.
            Fill();
        }

        // Which device ends up in each slot: picked devices first, then the rest in order.
        Joysticks.Device[] Assignment() {
            var result = new Joysticks.Device[Players];
            var used = new HashSet<string>();
            for (int i = 0; i < Players; i++) {
                var d = devices.FirstOrDefault(x => x.Key == chosen[i]);
                if (d != null) {
                    result[i] = d;
                    used.Add(d.Key);
                }
            }
            // The devices left over keep their order in devices. Take devices A, B and C, with
            // player 1 on "" and player 2 on C: player 2 gets C, and player 1 gets A.
            var rest = devices.Where(d => !used.Contains(d.Key)).ToList();
            for (int i = 0; i < Players && rest.Count > 0; i++) {
                if (result[i] == null) {
                    result[i] = rest[0];
                    rest.RemoveAt(0);
                }
            }
            return result;
        }

        void UpdateStatus() {
            var assigned = Assignment();
            for (int i = 0; i < Players; i++) {
                // A player 1 without a device falls back to the keyboard; player 2 without one
                // sits out.
                status[i].Text = assigned[i] != null
                    ? "Plays with: " + DeviceLabel(assigned[i])
                    : i == 0 ? "Plays with: the keyboard (no controller)" : "No controller: this player stays out";
            }
        }

        void Tick() {
            // Every 60 ticks, about two seconds, the device list is read again. The boxes are
            // rebuilt only when the sequence of Key plus Id has changed.
            if (++rescanTicks >= 60) {
                rescanTicks = 0;
                var scan = Joysticks.Connected();
                if (!scan.Select(d => d.Key + d.Id).SequenceEqual(devices.Select(d => d.Key + d.Id))) {
                    devices = scan;
                    Fill();
                }
            }
            var assigned = Assignment();
            var device = assigned[shownPlayer];
            // With no device, the preview draws the Dual layout.
            preview.Kind = device != null ? ControllerPreview.KindOf(device.Vendor, device.Product) : PadKind.Dual;
            Joysticks.JoyInfoEx info;
            // Apply always returns true, so Read alone decides Connected. When it fails, or there
            // is no device, Clear turns every button off and every axis to 0.
            preview.Connected = device != null && Joysticks.Read(device.Id, out info) && Apply(preview, device, info);
            if (!preview.Connected) Clear();
            preview.Caption = "Player " + (shownPlayer + 1) + ": " + (device != null ? DeviceLabel(device) : "no controller");
            preview.Invalidate();
        }

        void Clear() {
            preview.Cross = preview.Circle = preview.Square = preview.Triangle = preview.L1 = preview.R1 = false;
            preview.L3 = preview.R3 = preview.Share = preview.Options = preview.Ps = preview.Touchpad = false;
            preview.PadUp = preview.PadDown = preview.PadLeft = preview.PadRight = false;
            preview.LX = preview.LY = preview.RX = preview.RY = preview.L2 = preview.R2 = 0;
        }

        /// <summary>
        /// This maps a 0–65535 reading onto about -1 to +1: 0 gives -1, 65535 gives +1, and 32767
        /// gives almost 0.
        /// </summary>
        static float Axis(uint value) { return (value - 32767.5f) / 32767.5f; }

        // Button positions differ by brand: DualSense/DualShock put Square and Cross in the first
        // four slots and Share/Options at 8/9, while Xbox-style pads follow
        // the standard order and have no PS or touchpad button.
        public static bool Apply(ControllerPreview preview, Joysticks.Device device, Joysticks.JoyInfoEx info) {
            // Button n is bit n of the button mask.
            Func<int, bool> button = n => (info.Buttons & (1u << n)) != 0;
            uint pov = info.Pov;
            // The hat reports hundredths of a degree, with 65535 meaning centred, so "held" is true
            // only when a direction is held.
            bool held = pov != 65535u && pov <= 36000;
            // The ranges share their edges, so a diagonal lights two arrows: 4500 lights Up and
            // Right, and 13500 lights Right and Down.
            preview.PadUp = held && (pov >= 31500 || pov <= 4500);
            preview.PadRight = held && pov >= 4500 && pov <= 13500;
            preview.PadDown = held && pov >= 13500 && pov <= 22500;
            preview.PadLeft = held && pov >= 22500 && pov <= 31500;
            preview.LX = Axis(info.X);
            preview.LY = Axis(info.Y);

            if (device.Xbox) {
                preview.Cross = button(0);
                preview.Circle = button(1);
                preview.Square = button(2);
                preview.Triangle = button(3);
                preview.L1 = button(4);
                preview.R1 = button(5);
                preview.Share = button(6);
                preview.Options = button(7);
                preview.L3 = button(8);
                preview.R3 = button(9);
                preview.Ps = false;
                preview.Touchpad = false;
                // Triggers share one axis on Xbox pads: positive pushes LT, negative RT.
                float t = Axis(info.Z);
                // With Z at 65535, t is 1, so L2 is 1 and R2 is 0; with Z at 0, t is -1, so R2 is
                // 1.
                preview.L2 = Math.Max(0f, t);
                preview.R2 = Math.Max(0f, -t);
                preview.RX = Axis(info.U);
                preview.RY = Axis(info.R);
            } else {
                preview.Square = button(0);
                preview.Cross = button(1);
                preview.Circle = button(2);
                preview.Triangle = button(3);
                preview.L1 = button(4);
                preview.R1 = button(5);
                preview.Share = button(8);
                preview.Options = button(9);
                preview.L3 = button(10);
                preview.R3 = button(11);
                preview.Ps = button(12);
                preview.Touchpad = button(13);
                preview.RX = Axis(info.Z);
                preview.RY = Axis(info.R);
                // L2/R2 may come as buttons 6/7 or as half-axes; the stronger of both counts.
                preview.L2 = Math.Max(button(6) ? 1f : 0f, (Axis(info.U) + 1) / 2f);
                preview.R2 = Math.Max(button(7) ? 1f : 0f, (Axis(info.V) + 1) / 2f);
                // For pads that are neither Xbox nor PlayStation and report U and V both as 0,
                // only buttons 6 and 7 set L2 and R2.
                if (!device.PlayStation && info.U == 0 && info.V == 0) {
                    preview.L2 = button(6) ? 1 : 0;
                    preview.R2 = button(7) ? 1 : 0;
                }
            }
            return true;
        }
    }
}
