/*
 * Settings page for viewing and rebinding controller buttons, keyboard keys and wheel inputs, with
 * three tabs that share one diagram area and one side card. The selected target (padTarget on the
 * controller and keyboard tabs, wheelTarget on the wheel tab) drives Fill, which rebuilds the
 * card's slot rows from Bindings or Wheel. Every edit writes back at once through SaveBindings or
 * SaveWheel. A 33 ms timer, running only while the page is shown, polls joysticks or the wheel
 * probe, feeds live values to the diagrams and meters, and advances any pending rebind. Controller
 * rebinds compare readings against a snapshot taken at start; keyboard rebinds take keys in
 * ProcessCmdKey from a queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelvaVel {
	/// <summary>
	/// Built with callbacks for reading and writing integer settings and for opening the ports
	/// window; bindings and wheel settings are loaded from the root folder passed in.
	/// </summary>
	internal class ControlsPage : Control {
		readonly Bindings bindings;
		readonly Wheel wheel;
		/// <summary>
		/// Called as readInt(section, key, default); write(section, key, value) stores a setting,
		/// and its failures are caught by Try.
		/// </summary>
		readonly Func<string, string, int, int> readInt;
		readonly Action<string, string, object> write;
		readonly Action openPorts;

		readonly Label title, subtitle, hint;
		readonly Segmented tabs;
		readonly DevicePill pill;
		readonly PadDiagram pad;
		readonly WheelDiagram wheelView;
		readonly Panel side;
		readonly Control header;
		/// <summary>
		/// Five rows cover the largest case, a stick on the keyboard tab: four direction keys plus
		/// the press.
		/// </summary>
		readonly SlotRow[] slots = new SlotRow[5];
		readonly Button rebind, reset;
		readonly Label cardHint;
		readonly ToggleRow invert;
		readonly TableLayoutPanel padExtras, keyExtras, wheelExtras;
		readonly TriggerMeter l2Meter, r2Meter;
		readonly Label rawInput;

		readonly DarkComboBox keyboardPlayer;

		readonly Timer timer;
		/// <summary>
		/// Shared by the controller and keyboard tabs, so switching between them keeps the same
		/// selection.
		/// </summary>
		string padTarget = "cross";
		string wheelTarget = "Steering";
		/// <summary>
		/// True while Fill sets combo boxes and toggles, so their change handlers do not write the
		/// values straight back.
		/// </summary>
		bool filling;
		/// <summary>
		/// Last save failure; ShowHint shows it in place of every other hint until a later Try
		/// succeeds or StartRebind clears it.
		/// </summary>
		string error;
		List<Joysticks.Device> controllers = new List<Joysticks.Device>();
		Joysticks.Device active;
		/// <summary>
		/// One instance reused by every Read call; Read copies what it needs into a fresh
		/// dictionary.
		/// </summary>
		readonly ControllerPreview state = new ControllerPreview();
		/// <summary>
		/// Latest readings of the active controller, keyed by pad input name, refreshed each tick.
		/// </summary>
		Dictionary<string, float> inputs = new Dictionary<string, float>();
		/// <summary>
		/// Per device id, the readings taken when a controller rebind starts, so an input already
		/// held at that moment is not taken as the new binding.
		/// </summary>
		Dictionary<int, Dictionary<string, float>> listenBase;
		/// <summary>
		/// Ticks left before the next device scan; it starts at zero, so the first tick scans.
		/// </summary>
		int rescan;

		enum Listen { None, Pad, Keys }
		Listen listening = Listen.None;
		DateTime listenUntil;
		/// <summary>
		/// Outputs still waiting for a key during a keyboard rebind, taken from the front one key
		/// at a time.
		/// </summary>
		readonly List<string> keyQueue = new List<string>();

		/// <summary>
		/// Index-matched with StickKeyNames: "_x_minus" is Left, "_x_plus" Right, "_y_minus" Up,
		/// "_y_plus" Down.
		/// </summary>
		static readonly string[] StickKeys = { "_x_minus", "_x_plus", "_y_minus", "_y_plus" };
		static readonly string[] StickKeyNames = { "Left", "Right", "Up", "Down" };
		/// <summary>
		/// Per slot row, the binding output it edits and whether it holds a pad input or keys; set
		/// by PadSlot and KeySlot, read by OnSlotChanged.
		/// </summary>
		readonly string[] slotOutput = new string[5];
		readonly bool[] slotPad = new bool[5];

		public ControlsPage(string root, Func<string, string, int, int> readInt, Action<string, string, object> write, Action openPorts) {
			this.readInt = readInt;
			this.write = write;
			this.openPorts = openPorts;
			bindings = new Bindings(root);
			wheel = new Wheel(root);
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Dark.Panel;

			title = new Label {
				Text = "Controls", AutoSize = true,
				Font = new Font("Segoe UI Light", 22f), BackColor = Color.Transparent,
			};
			subtitle = new Label {
				Text = "Changes save at once.", AutoSize = true, ForeColor = Dark.DimText,
				Tag = "heading", BackColor = Color.Transparent,
			};
			tabs = new Segmented(new[] { "CONTROLLER", "KEYBOARD", "WHEEL" });
			pill = new DevicePill();
			pad = new PadDiagram { BackColor = Dark.Panel };
			wheelView = new WheelDiagram { BackColor = Dark.Panel, Visible = false };
			hint = new Label {
				AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
				ForeColor = Dark.DimText, Tag = "heading", BackColor = Color.Transparent,
			};
			Controls.AddRange(new Control[] { title, subtitle, tabs, pill, pad, wheelView, hint });

			// Scrolled as a whole when it does not fit, rather than spilling outside the page.
			side = new Panel { AutoScroll = true, BackColor = Dark.Panel };
			TableLayoutPanel column = new TableLayoutPanel {
				Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
				ColumnCount = 1, Margin = new Padding(0), Padding = new Padding(0, 0, 10, 0),
			};
			column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			side.Controls.Add(column);
			Controls.Add(side);

			Card card = new Card(Dark.Card) {
				Dock = DockStyle.Fill, AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Padding = new Padding(16, 12, 16, 14), Margin = new Padding(0), Radius = 8f,
			};

			// Painted entirely by PaintHeader: target icon, name and Default/Custom or Mapped
			// status.
			header = new Canvas {
				Dock = DockStyle.Fill, Height = 74, Margin = new Padding(0), BackColor = Dark.Card,
			};
			header.Paint += (sender, e) => PaintHeader(e.Graphics);
			card.Controls.Add(header);

			for (int i = 0; i < slots.Length; i++) {
				SlotRow row = slots[i] = new SlotRow();
				// A for-loop variable is shared by every iteration, so each handler captures its
				// own copy of the index.
				int index = i;
				row.First.SelectedIndexChanged += delegate { OnSlotChanged(index, 0); };
				row.Second.SelectedIndexChanged += delegate { OnSlotChanged(index, 1); };
				card.Controls.Add(row);
			}

			invert = new ToggleRow { Text = "Invert", BackColor = Color.Transparent };
			// Applies only to the wheel tab, where Fill shows this toggle for analog rows.
			invert.CheckedChanged += delegate {
				if (filling) return;
				Wheel.Row row = wheel.RowOf(wheelTarget);
				if (row != null) { row.Invert = invert.Checked; SaveWheel(); }
			};
			card.Controls.Add(invert);

			Panel buttons = new Panel { Dock = DockStyle.Fill, Height = 58, Margin = new Padding(0), BackColor = Dark.Card };
			rebind = new Button { Text = "Rebind", Tag = "accent" };
			reset = new Button { Text = "Reset" };
			rebind.Click += delegate { StartRebind(); };
			reset.Click += delegate { ResetTarget(); };
			buttons.Controls.Add(rebind);
			buttons.Controls.Add(reset);
			// Splits the width into two buttons with a 12 px gap; at 280 px wide, Rebind gets 134
			// px and Reset starts at 146 with 134 px.
			buttons.Layout += delegate {
				int half = (buttons.Width - 12) / 2;
				rebind.SetBounds(0, 14, half, 44);
				reset.SetBounds(half + 12, 14, buttons.Width - half - 12, 44);
			};
			card.Controls.Add(buttons);

			cardHint = new Label {
				AutoSize = true, MaximumSize = new Size(250, 0),
				ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(0, 10, 0, 0),
				BackColor = Color.Transparent,
			};
			card.Controls.Add(cardHint);
			column.Controls.Add(card);

			padExtras = Column(column);
			padExtras.Controls.Add(new Heading("Sticks"));
			padExtras.Controls.Add(new SettingRow("Left deadzone", DeadzoneSlider(
				() => bindings.LeftDeadzone, v => bindings.LeftDeadzone = v)));
			padExtras.Controls.Add(new SettingRow("Right deadzone", DeadzoneSlider(
				() => bindings.RightDeadzone, v => bindings.RightDeadzone = v)));
			padExtras.Controls.Add(new Heading("Triggers", "Game reads"));
			padExtras.Controls.Add(l2Meter = new TriggerMeter("L2"));
			padExtras.Controls.Add(new SettingRow("L2 deadzone", DeadzoneSlider(
				() => bindings.L2Deadzone, v => bindings.L2Deadzone = v)));
			padExtras.Controls.Add(r2Meter = new TriggerMeter("R2"));
			padExtras.Controls.Add(new SettingRow("R2 deadzone", DeadzoneSlider(
				() => bindings.R2Deadzone, v => bindings.R2Deadzone = v)));

			Slider strength = new Slider {
				Minimum = 0, Maximum = 200, SmallChange = 5, LargeChange = 25,
				Size = new Size(150, 28), Suffix = "%", AccessibleName = "Trigger feedback strength",
			};
			// Stored values outside the slider's 0 to 200 range are clamped before display.
			strength.Value = Math.Max(0, Math.Min(200, readInt("Input", "trigger_strength", 100)));
			strength.ValueChanged += delegate { Try(() => write("Input", "trigger_strength", strength.Value)); };
			padExtras.Controls.Add(new SettingRow("Feedback", strength));
			padExtras.Controls.Add(Note("Adaptive trigger feedback: 0% off, 100% standard, 200% boosted. Updates while playing."));

			padExtras.Controls.Add(new Heading("Players"));
			padExtras.Controls.Add(ActionRow("Controller ports", "Open", openPorts));
			padExtras.Controls.Add(ActionRow("Every button", "Reset all", ResetAll));

			keyExtras = Column(column);
			keyExtras.Controls.Add(new Heading("Keyboard"));
			keyboardPlayer = new DarkComboBox {
				DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Width = 120,
			};
			keyboardPlayer.Items.AddRange(new object[] { "Player 1", "Player 2" });
			// The setting is 1-based and the list 0-based; a stored 2 selects index 1, and
			// anything out of range is clamped to 0 or 1.
			keyboardPlayer.SelectedIndex = Math.Max(0, Math.Min(1, readInt("Input", "keyboard_player", 1) - 1));
			// bindings.Save receives the player number, so the bindings are saved again under the
			// new player.
			keyboardPlayer.SelectedIndexChanged += delegate {
				Try(() => write("Input", "keyboard_player", keyboardPlayer.SelectedIndex + 1));
				SaveBindings();
			};
			keyExtras.Controls.Add(new SettingRow("Plays as", keyboardPlayer));
			keyExtras.Controls.Add(Note("Player 2 on the keyboard: no second controller needed. Every key can have a second one: pick it next to the first."));
			keyExtras.Controls.Add(new Heading("Reset"));
			keyExtras.Controls.Add(ActionRow("Every key", "Reset all", ResetAll));

			wheelExtras = Column(column);
			wheelExtras.Controls.Add(new Heading("Wheel"));
			wheelExtras.Controls.Add(new SettingRow("Rotation", WheelSlider(90, 2880, 10,
				"°", () => wheel.Rotation, v => wheel.Rotation = v)));
			wheelExtras.Controls.Add(Note("Degrees, as set in your wheel's software."));
			wheelExtras.Controls.Add(new Heading("Force feedback"));
			wheelExtras.Controls.Add(new SettingRow("Strength", WheelSlider(0, 200, 5,
				"%", () => wheel.Gain, v => wheel.Gain = v)));
			wheelExtras.Controls.Add(new SettingRow("Damping", WheelSlider(0, 100, 5,
				"%", () => wheel.Damping, v => wheel.Damping = v)));
			wheelExtras.Controls.Add(new SettingRow("Road detail", WheelSlider(0, 200, 5,
				"%", () => wheel.Detail, v => wheel.Detail = v)));
			ToggleRow reverse = new ToggleRow {
				Text = "Reverse the force direction", Checked = wheel.InvertForces,
			};
			reverse.CheckedChanged += delegate { wheel.InvertForces = reverse.Checked; SaveWheel(); };
			wheelExtras.Controls.Add(reverse);
			// Which wheel the game is told it has; the game uses that model's force feedback.
			DarkComboBox present = new DarkComboBox {
				DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Width = 150,
			};
			present.Items.AddRange(Wheel.PresentNames);
			// Clamps a stored model index that falls outside the list.
			present.SelectedIndex = Math.Max(0, Math.Min(Wheel.PresentNames.Length - 1, wheel.Present));
			present.SelectedIndexChanged += delegate { wheel.Present = present.SelectedIndex; SaveWheel(); };
			wheelExtras.Controls.Add(new SettingRow("Game sees", present));
			wheelExtras.Controls.Add(Note("The wheel model the game is told it has; it uses that model's force feedback."));
			ToggleRow padIsWheel = new ToggleRow {
				Text = "Pad reports as the wheel (experimental)", Checked = wheel.PadIsWheel,
			};
			padIsWheel.CheckedChanged += delegate { wheel.PadIsWheel = padIsWheel.Checked; SaveWheel(); };
			wheelExtras.Controls.Add(padIsWheel);
			wheelExtras.Controls.Add(Note("Leave off: the game then ignores the wheel's forces and input."));
			wheelExtras.Controls.Add(new Heading("Live input"));
			rawInput = new Label { AutoSize = true, MaximumSize = new Size(260, 0), ForeColor = Dark.DimText, Tag = "heading",
				Font = new Font("Consolas", 8f), Margin = new Padding(0, 8, 0, 0) };
			wheelExtras.Controls.Add(rawInput);

			tabs.SelectedIndexChanged += delegate { OnTab(); };
			// The diagrams pull labels, live values and mapped state through these delegates when
			// they repaint.
			pad.Label = PadLabel;
			pad.Live = PadLive;
			pad.Picked += delegate(string target) { Pick(target); };
			wheelView.Label = delegate(string target) {
				Wheel.Row row = wheel.RowOf(target);
				return row == null ? null : Wheel.Short(row);
			};
			wheelView.Mapped = delegate(string target) {
				Wheel.Row row = wheel.RowOf(target);
				return row != null && row.Source != null;
			};
			wheelView.Live = WheelLive;
			wheelView.Picked += delegate(string target) { Pick(target); };

			// About 30 updates a second; OnShown starts and stops it with the page's visibility.
			timer = new Timer { Interval = 33 };
			timer.Tick += delegate { Tick(); };
			VisibleChanged += delegate { OnShown(); };
			// Applies the initial tab: panel visibility, hint text, slot rows and timer state.
			OnTab();
		}

		/// <summary>
		/// Adds one stacked single-column panel to the side column; one is made per tab, and OnTab
		/// shows only the current one.
		/// </summary>
		static TableLayoutPanel Column(TableLayoutPanel parent) {
			TableLayoutPanel column = new TableLayoutPanel {
				Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
				ColumnCount = 1, Margin = new Padding(0, 8, 0, 0),
			};
			column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			parent.Controls.Add(column);
			return column;
		}

		static Label Note(string text) {
			return new Label {
				Text = text, AutoSize = true, MaximumSize = new Size(260, 0),
				ForeColor = Dark.DimText, Tag = "heading", Margin = new Padding(0, 6, 0, 4),
			};
		}

		static SettingRow ActionRow(string text, string button, Action action) {
			Button control = new Button { Text = button, AutoSize = true };
			control.Click += delegate { action(); };
			return new SettingRow(text, control);
		}

		/// <summary>
		/// Deadzones are stored in stick units, 0 to 127, and shown as percent: a stored 13 shows
		/// 10%, and choosing 10% stores round(12.7) = 13; 0% stores 1.
		/// </summary>
		Slider DeadzoneSlider(Func<int> get, Action<int> set) {
			Slider slider = new Slider {
				Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10,
				Size = new Size(150, 28), Suffix = "%",
			};
			slider.Value = (int)Math.Round(get() * 100 / 127.0);
			// Stored in the stick's own units, 0 to 127, and never below 1.
			slider.ValueChanged += delegate { set(Math.Max(1, (int)Math.Round(slider.Value * 127 / 100.0))); SaveBindings(); };
			return slider;
		}

		/// <summary>
		/// Values are kept on multiples of step: with step 10 a value of 437 is set to 440 and the
		/// handler returns without saving; only a value already on a step is stored and saved.
		/// </summary>
		Slider WheelSlider(int min, int max, int step, string suffix, Func<int> get, Action<int> set) {
			Slider slider = new Slider {
				Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 5,
				Size = new Size(150, 28), Suffix = suffix,
			};
			slider.Value = get();
			slider.ValueChanged += delegate {
				int snapped = (int)Math.Round(slider.Value / (double)step) * step;
				if (snapped != slider.Value) { slider.Value = snapped; return; }
				set(snapped);
				SaveWheel();
			};
			return slider;
		}

		/// <summary>
		/// Success clears any earlier error and failure records the message; either way the hint is
		/// refreshed so the result shows.
		/// </summary>
		void Try(Action action) {
			try { action(); error = null; }
			catch (Exception e) { error = "Could not save: " + e.Message; }
			ShowHint();
		}

		/// <summary>
		/// The player number passed to Save is 1-based, taken from the keyboard player list.
		/// </summary>
		void SaveBindings() {
			Try(delegate { bindings.Save(keyboardPlayer.SelectedIndex + 1); });
			pad.Invalidate();
			header.Invalidate();
		}

		void SaveWheel() {
			Try(delegate { wheel.Save(); });
			wheelView.Invalidate();
			header.Invalidate();
		}

		/// <summary>
		/// 0 is the controller tab, 1 the keyboard tab, 2 the wheel tab, in the order the tab
		/// labels are given.
		/// </summary>
		int Tab { get { return tabs.SelectedIndex; } }
		/// <summary>
		/// Chooses Xbox or PlayStation names for pad inputs; false while no controller is active.
		/// </summary>
		bool Xbox { get { return active != null && active.Xbox; } }

		public void ShowTab(int index) { tabs.SelectedIndex = index; }

		/// <summary>
		/// Cancels any pending rebind or wheel detection first, so it cannot complete on a
		/// different tab. The controller and keyboard tabs share the pad diagram.
		/// </summary>
		void OnTab() {
			StopListening();
			pad.Visible = Tab != 2;
			wheelView.Visible = Tab == 2;
			padExtras.Visible = Tab == 0;
			keyExtras.Visible = Tab == 1;
			wheelExtras.Visible = Tab == 2;
			hint.Text = Tab == 2
				? "Click a part of the wheel or a pedal, then Detect and use it on your wheel."
				: "Click a control to see it on your " + (Tab == 0 ? "controller" : "keyboard") + ". Click it again to rebind it.";
			OnShown();
			Fill();
			PerformLayout();
		}

		/// <summary>
		/// Visible can be true before the window handle exists, so OnHandleCreated calls this
		/// again. The wheel probe runs only while the wheel tab is on screen.
		/// </summary>
		void OnShown() {
			bool visible = Visible && IsHandleCreated;
			if (visible) timer.Start(); else timer.Stop();
			if (visible && Tab == 2) { wheel.StartProbe(); }
			else if (wheel.Probing) { wheel.StopProbe(); }
		}

		protected override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated(e);
			OnShown();
		}

		/// <summary>
		/// The wheel probe is stopped here as well as when the page is hidden.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) { timer.Dispose(); wheel.StopProbe(); }
			base.Dispose(disposing);
		}

		protected override void OnLayout(LayoutEventArgs e) {
			base.OnLayout(e);
			// Layout runs while the constructor is still adding controls, before side is assigned.
			if (side == null) return;
			title.Location = new Point(-4, -6);
			subtitle.Location = new Point(0, title.Bottom);
			pill.SetBounds(Width - pill.Width, 4, pill.Width, pill.Height);

			tabs.SetBounds(pill.Left - 14 - tabs.Width, 4, tabs.Width, tabs.Height);
			// The side column is a fixed 312 px at the right; the diagram fills the rest with a 20
			// px gap, and the hint sits in a 30 px strip under it. At 1000×600 the side starts at
			// x 688 and the diagram is 668×478.
			side.SetBounds(Width - 312, 92, 312, Math.Max(100, Height - 92));

			Rectangle diagram = new Rectangle(0, 92, Math.Max(100, Width - 312 - 20), Math.Max(100, Height - 92 - 30));
			pad.Bounds = diagram;
			wheelView.Bounds = diagram;
			hint.SetBounds(0, diagram.Bottom, diagram.Width, 30);
		}

		protected override void OnPaint(PaintEventArgs e) {
			using (SolidBrush back = new SolidBrush(BackColor)) {
				e.Graphics.FillRectangle(back, ClientRectangle);
			}
		}

		// -------- selection and reading --------

		void Pick(string target) {
			if (Tab == 2) {
				if (target == wheelTarget && wheel.Detecting == null) {
					StartRebind();
					return;
				}
				wheelTarget = target;
			} else if (target == padTarget && listening == Listen.None) {
				StartRebind();
				return;
			} else padTarget = target;
			StopListening();
			Fill();
		}

		string Target { get { return Tab == 2 ? wheelTarget : padTarget; } }
		static string StickSide(string target) {
			return target == "stick_left" ? "left" : target == "stick_right" ? "right" : null;
		}

		/// <summary>
		/// Lists the binding outputs behind a target. On the controller tab a left stick gives
		/// axis_left_x, axis_left_y and l3; on the keyboard tab it gives the four direction outputs
		/// and l3.
		/// </summary>
		IEnumerable<string> Outputs(string target) {
			string stick = StickSide(target);
			if (stick == null) return new[] { target };
			string press = stick == "left" ? "l3" : "r3";
			if (Tab == 0) return new[] { "axis_" + stick + "_x", "axis_" + stick + "_y", press };
			return StickKeys.Select(k => "axis_" + stick + k).Concat(new[] { press });
		}

		/// <summary>
		/// A few targets get fixed names here; others use the wheel or bindings row label, falling
		/// back to the raw target.
		/// </summary>
		string TargetName(string target) {
			if (Tab == 2) {
				Wheel.Row wheelRow = wheel.RowOf(target);
				return wheelRow == null ? target : wheelRow.Label;
			}
			switch (target) {
				case "stick_left": return "Left stick";
				case "stick_right": return "Right stick";
				case "touchpad_center": return "Touchpad";
				case "l2": return "L2 (brake)";
				case "r2": return "R2 (accelerate)";
			}
			Bindings.Row row = Bindings.RowOf(target);
			return row == null ? target : row.Label;
		}

		void PaintHeader(Graphics g) {
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using (SolidBrush back = new SolidBrush(Dark.Card)) {
				g.FillRectangle(back, header.ClientRectangle);
			}
			RectangleF icon = new RectangleF(0f, 6f, 56f, 56f);
			Dark.FillRounded(g, Color.FromArgb(20, 22, 27), icon, 8f);
			using (Pen border = new Pen(Dark.Border))
			using (GraphicsPath path = Dark.RoundedRect(icon, 8f)) {
				g.DrawPath(border, path);
			}
			if (Tab == 2) wheelView.PaintIcon(g, icon, wheelTarget);
			else pad.PaintIcon(g, icon, padTarget);

			using (Font font = new Font("Segoe UI", 15f)) {
				TextRenderer.DrawText(g, TargetName(Target), font, new Rectangle(70, 8, header.Width - 70, 30),
					Dark.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
			}

			string status;
			if (Tab == 2) {
				Wheel.Row row = wheel.RowOf(wheelTarget);
				status = row != null && row.Source != null ? "Mapped" : "Not mapped";
			} else {
				// A stick shows Custom as soon as any of its outputs, including the press, differs
				// from its default.
				status = Outputs(padTarget).All(o => bindings.IsDefault(o)) ? "Default" : "Custom";
			}
			TextRenderer.DrawText(g, Dark.Spaced(status.ToUpperInvariant()), Dark.Caps(8f),
				new Rectangle(71, 40, header.Width - 70, 18), Dark.Heading, TextFormatFlags.NoPrefix);
			using (Pen line = new Pen(Dark.Line)) {
				g.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
			}
		}

		/// <summary>
		/// "None" comes first with a null value, so a binding can be cleared.
		/// </summary>
		static List<Choice> PadChoices(bool axes, bool xbox) {
			List<Choice> choices = new List<Choice> { new Choice { Value = null, Text = "None" } };
			choices.AddRange((axes ? Bindings.PadAxes : Bindings.PadButtons)
				.Select(v => new Choice { Value = v, Text = InputNames.Pad(v, xbox) }));
			return choices;
		}

		static List<Choice> KeyChoices() {
			List<Choice> choices = new List<Choice> { new Choice { Value = null, Text = "None" } };
			choices.AddRange(Bindings.Keys.Select(v => new Choice { Value = v, Text = InputNames.Key(v) }));
			return choices;
		}

		/// <summary>
		/// A value not found among the choices selects index 0, "None". Setting SelectedIndex
		/// raises the change event, which is why Fill holds filling while calling this.
		/// </summary>
		static void Set(ComboBox box, List<Choice> choices, string value) {
			box.BeginUpdate();
			box.Items.Clear();
			box.Items.AddRange(choices.Cast<object>().ToArray());
			int index = choices.FindIndex(c => c.Value == value);
			box.SelectedIndex = index >= 0 ? index : 0;
			box.EndUpdate();
		}

		/// <summary>
		/// Every slot is hidden, then rows are shown from index 0 for what the target needs; n
		/// counts the rows used. The wheel tab uses row 0 only, as a live meter with the mapping
		/// text.
		/// </summary>
		void Fill() {
			filling = true;
			foreach (SlotRow slot in slots) slot.Visible = false;
			invert.Visible = false;
			if (Tab == 2) {
				Wheel.Row row = wheel.RowOf(wheelTarget);
				SlotRow first = slots[0];
				first.Name_.Text = "Mapped to";
				first.Meter = true;
				first.Value.Text = row != null ? Wheel.Describe(row) : "";
				first.Visible = true;
				first.PerformLayout();
				invert.Visible = row != null && row.Analog;
				invert.Checked = row != null && row.Invert;
				rebind.Text = "Detect";
				reset.Text = "Clear";
			} else {
				rebind.Text = "Rebind";
				reset.Text = "Reset";
				int n = 0;
				string stick = StickSide(padTarget);
				if (stick == null) {
					Bindings.Row row = Bindings.RowOf(padTarget);
					// Ordinary rows get a controller slot and a keyboard slot unless the row is
					// marked keyboard-only or controller-only; an unknown target shows no slots.
					if (row != null && !row.KeyboardOnly) PadSlot(n++, "Controller", padTarget, row.Axis);
					if (row != null && !row.ControllerOnly) KeySlot(n++, "Keyboard", padTarget);
				} else if (Tab == 0) {
					PadSlot(n++, "Left/right", "axis_" + stick + "_x", true);
					PadSlot(n++, "Up/down", "axis_" + stick + "_y", true);
					PadSlot(n++, "Press", stick == "left" ? "l3" : "r3", false);
				} else {
					for (int i = 0; i < 4; i++) KeySlot(n++, StickKeyNames[i], "axis_" + stick + StickKeys[i]);
					KeySlot(n++, "Press", stick == "left" ? "l3" : "r3");
				}
			}
			filling = false;
			header.Invalidate();
			pad.Selected = padTarget;
			wheelView.Selected = wheelTarget;
			pad.Invalidate();
			wheelView.Invalidate();
			ShowHint();
		}

		void PadSlot(int n, string name, string output, bool axis) {
			SlotRow row = slots[n];
			row.Name_.Text = name;
			row.Meter = false;
			row.Two = false;
			Set(row.First, PadChoices(axis, Xbox), bindings.PadOf(output));
			slotOutput[n] = output;
			slotPad[n] = true;
			row.Visible = true;
			row.PerformLayout();
		}

		void KeySlot(int n, string name, string output) {
			SlotRow row = slots[n];
			row.Name_.Text = name;
			row.Meter = false;
			row.Two = true;
			List<Choice> choices = KeyChoices();
			Set(row.First, choices, bindings.KeyOf(output, 0));
			Set(row.Second, choices, bindings.KeyOf(output, 1));
			slotOutput[n] = output;
			slotPad[n] = false;
			row.Visible = true;
			row.PerformLayout();
		}

		/// <summary>
		/// Ignored during Fill and on the wheel tab. Any manual pick cancels a pending rebind; a
		/// keyboard edit also refills the rows from what bindings now holds.
		/// </summary>
		void OnSlotChanged(int n, int which) {
			if (filling || Tab == 2) return;
			DarkComboBox box = which == 0 ? slots[n].First : slots[n].Second;
			Choice choice = box.SelectedItem as Choice;
			string value = choice != null ? choice.Value : null;
			if (slotPad[n]) bindings.SetPad(slotOutput[n], value);
			else bindings.SetKey(slotOutput[n], which, value);
			StopListening();
			SaveBindings();
			if (!slotPad[n]) Fill();
		}

		/// <summary>
		/// Priority is error, then wheel status, then the controller countdown, then the key
		/// prompt, then the idle hint. A countdown with 4.2 s left shows 5. For a keyboard stick, 4
		/// - keyQueue.Count names the next direction: a full queue of 4 asks for left, 3 left asks
		/// for right.
		/// </summary>
		void ShowHint() {
			string text;
			if (error != null) {
				text = error;
			} else if (Tab == 2) {
				text = wheel.Detecting != null
					? wheel.Status + " (" + wheel.SecondsLeft + ")"
					: wheel.Status.Length > 0 && wheel.Status != "Looking for wheels..."
						? wheel.Status
						: "Click or tap the part again to detect it.";
			} else if (listening == Listen.Pad) {
				text = (StickSide(padTarget) != null ? "Move the stick or press a button on your controller" : "Press a button on your controller")
					+ " (" + Math.Max(0, (int)Math.Ceiling((listenUntil - DateTime.Now).TotalSeconds)) + "). Esc cancels.";
			} else if (listening == Listen.Keys) {
				text = "Press the key for " + (StickSide(padTarget) != null
					? StickKeyNames[4 - keyQueue.Count].ToLowerInvariant()
					: TargetName(padTarget)) + ". Esc cancels.";
			} else {
				text = "Click or tap the button again to rebind it.";
			}
			// Assigned only when the text differs, since this runs on every tick.
			if (cardHint.Text != text) cardHint.Text = text;
			rebind.Text = Tab == 2
				? (wheel.Detecting != null ? "Waiting" : "Detect")
				: (listening != Listen.None ? "Waiting" : "Rebind");
		}

		/// <summary>
		/// On the controller tab, every connected controller is read as a baseline and a 6 second
		/// deadline is set; on the keyboard tab the outputs are queued and the page takes focus so
		/// keys reach ProcessCmdKey.
		/// </summary>
		void StartRebind() {
			error = null;
			if (Tab == 2) {
				Wheel.Row row = wheel.RowOf(wheelTarget);
				if (row != null) wheel.StartDetect(row);
			} else if (Tab == 0) {
				listening = Listen.Pad;
				listenUntil = DateTime.Now.AddSeconds(6);
				listenBase = new Dictionary<int, Dictionary<string, float>>();
				foreach (Joysticks.Device device in controllers) listenBase[device.Id] = Read(device);
			} else {
				listening = Listen.Keys;
				keyQueue.Clear();
				string stick = StickSide(padTarget);
				if (stick != null) keyQueue.AddRange(StickKeys.Select(k => "axis_" + stick + k));
				else keyQueue.Add(padTarget);
				Focus();
			}
			ShowHint();
		}

		/// <summary>
		/// Also cancels wheel detection, so callers need not check which tab they are on.
		/// </summary>
		void StopListening() {
			listening = Listen.None;
			keyQueue.Clear();
			wheel.CancelDetect();
		}

		/// <summary>
		/// On the wheel tab, the row's source, device name and invert are cleared; otherwise every
		/// output behind the target is reset, including a stick's press.
		/// </summary>
		void ResetTarget() {
			StopListening();
			if (Tab == 2) {
				Wheel.Row row = wheel.RowOf(wheelTarget);
				if (row != null) {
					row.Source = null;
					row.DeviceName = null;
					row.Invert = false;
				}
				SaveWheel();
			} else {
				foreach (string output in Outputs(padTarget)) bindings.Reset(output);
				SaveBindings();
			}
			Fill();
		}

		/// <summary>
		/// Runs only after the user confirms with OK.
		/// </summary>
		void ResetAll() {
			if (MessageBox.Show(FindForm(), "Put every button and key back to the defaults?", "jaldaRia", MessageBoxButtons.OKCancel) != DialogResult.OK)
				return;
			StopListening();
			bindings.RestoreDefaults();
			SaveBindings();
			Fill();
		}

		/// <summary>
		/// Keys pass through unless a rebind or wheel detection is pending. Esc cancels either one.
		/// During a keyboard rebind every other key is swallowed; a key that InputNames cannot name
		/// is ignored. The new key replaces the first key, and a second key equal to it is cleared
		/// so one key is not bound twice.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			if (listening == Listen.None && (Tab != 2 || wheel.Detecting == null))
				return base.ProcessCmdKey(ref msg, keyData);
			if ((keyData & Keys.KeyCode) == Keys.Escape) {
				StopListening();
				ShowHint();
				return true;
			}
			if (listening != Listen.Keys) return base.ProcessCmdKey(ref msg, keyData);

			string key = InputNames.FromKeys(keyData, msg.LParam);
			if (key == null) return true;
			string output = keyQueue[0];
			keyQueue.RemoveAt(0);
			string second = bindings.KeyOf(output, 1);
			bindings.SetKey(output, 0, key);
			if (second == key) bindings.SetKey(output, 1, null);
			if (keyQueue.Count == 0) listening = Listen.None;
			SaveBindings();
			Fill();
			return true;
		}

		/// <summary>
		/// Converts one device's state into named inputs: buttons as 0 or 1, triggers and axes as
		/// read. A failed read or apply gives an empty dictionary. Share and touchpad both count as
		/// "back".
		/// </summary>
		Dictionary<string, float> Read(Joysticks.Device device) {
			Dictionary<string, float> result = new Dictionary<string, float>();
			Joysticks.JoyInfoEx info;
			if (!Joysticks.Read(device.Id, out info) || !PortsForm.Apply(state, device, info)) return result;
			ControllerPreview s = state;
			Action<string, bool> set = (name, on) => result[name] = on ? 1f : 0f;
			set("cross", s.Cross);
			set("circle", s.Circle);
			set("square", s.Square);
			set("triangle", s.Triangle);
			set("l1", s.L1);
			set("r1", s.R1);
			set("l3", s.L3);
			set("r3", s.R3);
			set("back", s.Share || s.Touchpad);
			set("options", s.Options);
			set("pad_up", s.PadUp);
			set("pad_down", s.PadDown);
			set("pad_left", s.PadLeft);
			set("pad_right", s.PadRight);
			result["l2"] = s.L2;
			result["r2"] = s.R2;
			// Devices that are neither PlayStation nor Xbox get L2 and R2 as on/off from button
			// bits 64 and 128, in place of the analog values.
			if (!device.PlayStation && !device.Xbox) {
				result["l2"] = (info.Buttons & 64) != 0 ? 1f : 0f;
				result["r2"] = (info.Buttons & 128) != 0 ? 1f : 0f;
			}
			result["axis_left_x"] = s.LX;
			result["axis_left_y"] = s.LY;
			result["axis_right_x"] = s.RX;
			result["axis_right_y"] = s.RY;
			return result;
		}

		/// <summary>
		/// A null or unknown name reads as 0, so unbound outputs show no activity.
		/// </summary>
		float Input(string name) {
			float value;
			if (name == null || !inputs.TryGetValue(name, out value)) return 0f;
			return value;
		}

		/// <summary>
		/// On the controller tab a stick is labelled by its press button. On the keyboard tab a
		/// stick shows its keys in up, left, down, right order, so bindings w, a, s, d give "W A S
		/// D"; short names are used if any key is longer than one character or unbound.
		/// </summary>
		string PadLabel(string target) {
			string stick = StickSide(target);
			if (Tab == 0)
				return InputNames.PadShort(bindings.PadOf(stick != null ? (stick == "left" ? "l3" : "r3") : target), Xbox);
			if (stick == null) return InputNames.KeyShort(bindings.KeyOf(target, 0));
			string[] keys = new[] { "_y_minus", "_x_minus", "_y_plus", "_x_plus" }
				.Select(k => bindings.KeyOf("axis_" + stick + k, 0)).ToArray();
			if (keys.All(k => k != null && k.Length == 1))
				return string.Join(" ", keys.Select(k => k.ToUpperInvariant()).ToArray());
			return string.Join(" ", keys.Select(k => InputNames.KeyShort(k)).ToArray());
		}

		/// <summary>
		/// Live highlight only on the controller tab, capped at 1; a stick lights up from its press
		/// button.
		/// </summary>
		float PadLive(string target) {
			if (Tab != 0) return 0f;
			string stick = StickSide(target);
			string source = bindings.PadOf(stick != null ? (stick == "left" ? "l3" : "r3") : target);
			return Math.Min(1f, Input(source));
		}

		/// <summary>
		/// Read under the wheel's lock and divided by 1000, so a live value of 500 gives 0.5.
		/// </summary>
		float WheelLive(string target) {
			Wheel.Row row = wheel.RowOf(target);
			if (row == null || row.Source == null) return 0f;
			lock (wheel.Gate) {
				return wheel.Live(row) / 1000f;
			}
		}

		/// <summary>
		/// Scales 0..1 to stick units and rescales what lies beyond the deadzone to 0..1: raw 0.5
		/// with deadzone 13 gives 63.5, and (63.5 - 13) / 114 ≈ 0.44.
		/// </summary>
		static float AfterDeadzone(float raw, int deadzone) {
			float value = raw * 127f;
			if (value <= deadzone) return 0f;
			return Math.Min(1f, (value - deadzone) / (127 - deadzone));
		}

		void Tick() {
			if (Tab == 2) {
				TickWheel();
				return;
			}
			// Devices are rescanned every 60 ticks, about two seconds. If the active controller
			// disappears, the first one found takes over.
			if (--rescan <= 0) {
				rescan = 60;
				controllers = Joysticks.Connected();
				if (active == null || !controllers.Any(d => d.Key == active.Key)) {
					bool wasXbox = Xbox;
					active = controllers.FirstOrDefault();
					// Xbox and PlayStation use different names, so the rows are refilled when that
					// changes.
					if (Xbox != wasXbox) Fill();
				}
			}

			Dictionary<int, Dictionary<string, float>> now = new Dictionary<int, Dictionary<string, float>>();
			foreach (Joysticks.Device device in controllers) {
				now[device.Id] = Read(device);
				// Pressing any button above half on another controller makes it the active one;
				// axes are skipped.
				if (device != active && now[device.Id].Any(p => !p.Key.StartsWith("axis") && p.Value > 0.5f)) {
					bool wasXbox = Xbox;
					active = device;
					if (Xbox != wasXbox) Fill();
				}
			}
			inputs = active != null && now.ContainsKey(active.Id) ? now[active.Id] : new Dictionary<string, float>();

			if (Tab == 0)
				pill.Show(active != null, active != null ? active.Name : "No controller", active != null ? "Connected" : "Plug one in");
			else
				pill.Show(true, "Keyboard", "Plays as player " + (keyboardPlayer.SelectedIndex + 1));

			pad.LeftStick = new PointF(Input(bindings.PadOf("axis_left_x")), Input(bindings.PadOf("axis_left_y")));
			pad.RightStick = new PointF(Input(bindings.PadOf("axis_right_x")), Input(bindings.PadOf("axis_right_y")));
			// The keyboard tab shows the diagram without live stick positions.
			if (Tab == 1) pad.LeftStick = pad.RightStick = PointF.Empty;
			pad.Invalidate();
			l2Meter.Value = AfterDeadzone(Input(bindings.PadOf("l2")), bindings.L2Deadzone);
			r2Meter.Value = AfterDeadzone(Input(bindings.PadOf("r2")), bindings.R2Deadzone);
			if (listening == Listen.Pad) StepListen(now);
		}

		/// <summary>
		/// On timeout the text is set directly and nothing is bound. A change counts only against
		/// the baseline: an axis must pass 0.7 having been under 0.4, a button pass 0.6 having been
		/// under 0.3. Controllers missing from the baseline are skipped.
		/// </summary>
		void StepListen(Dictionary<int, Dictionary<string, float>> now) {
			if (DateTime.Now > listenUntil) {
				listening = Listen.None;
				error = null;
				cardHint.Text = "Nothing pressed.";
				rebind.Text = "Rebind";
				return;
			}
			string stick = StickSide(padTarget);
			foreach (KeyValuePair<int, Dictionary<string, float>> pair in now) {
				Dictionary<string, float> before;
				if (!listenBase.TryGetValue(pair.Key, out before)) continue;
				foreach (KeyValuePair<string, float> input in pair.Value) {
					float was;
					before.TryGetValue(input.Key, out was);
					bool axis = input.Key.StartsWith("axis_");
					bool moved = axis
						? Math.Abs(input.Value) > 0.7f && Math.Abs(was) < 0.4f
						: input.Value > 0.6f && was < 0.3f;
					// A non-stick target accepts only buttons and triggers; stick axes are
					// skipped.
					if (!moved || (axis && stick == null)) continue;

					if (stick == null) bindings.SetPad(padTarget, input.Key);
					else if (axis) bindings.SetPad("axis_" + stick + (input.Key.EndsWith("_x") ? "_x" : "_y"), input.Key);
					else bindings.SetPad(stick == "left" ? "l3" : "r3", input.Key);
					listening = Listen.None;
					int id = pair.Key;
					// The first input that qualifies is taken, and its controller becomes the
					// active one.
					active = controllers.FirstOrDefault(d => d.Id == id) ?? active;
					SaveBindings();
					Fill();
					return;
				}
			}
			ShowHint();
		}

		/// <summary>
		/// All wheel state is read under its lock and the controls are updated after the lock is
		/// released.
		/// </summary>
		void TickWheel() {
			Wheel.Device primary;
			bool detected;
			string raw;
			float steer = 0f;
			lock (wheel.Gate) {
				_ = wheel.Devices;
				primary = wheel.Primary();
				detected = wheel.StepDetect();
				raw = wheel.RawInput();
				Wheel.Row steering = wheel.RowOf("Steering");
				// The live value is centred: 750 gives 0.25, and with a rotation of 900 the drawn
				// angle is 225 degrees.
				if (steering.Source != null) steer = wheel.Live(steering) / 1000f - 0.5f;
			}
			pill.Show(primary != null, primary != null ? primary.Name : "No wheel found",
				primary != null ? (primary.IsWheel ? "Wheel connected" : "Joystick connected")
					: wheel.Probing ? "Plug it in and start its software" : "Probe not running");
			if (rawInput.Text != raw) rawInput.Text = raw.Length > 0 ? raw : "Nothing yet.";
			wheelView.WheelAngle = steer * wheel.Rotation;
			wheelView.Invalidate();
			// Scales the 0..1 live value back to the 0..1000 range for the meter bar.
			if (slots[0].Visible && slots[0].Meter) slots[0].Bar.Value = (int)(WheelLive(wheelTarget) * 1000f);
			// A finished detection is saved and the rows refilled to show the new mapping.
			if (detected) {
				SaveWheel();
				Fill();
				return;
			}
			ShowHint();
		}
	}
}
