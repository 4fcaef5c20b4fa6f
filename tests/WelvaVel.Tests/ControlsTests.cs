/*
 * These tests drive the launcher's Controls page through reflection: they open a tab, click its
 * buttons, set the controller's state by writing the file that WELVAVEL_JOYSTICK names, then check
 * both the in-memory Bindings and the lines saved to ryty-input.ini and ryty-wheel.ini. Other
 * tests build Bindings and Wheel directly on a fresh temporary directory, check deadzone limits
 * and controller kinds, and check which buttons PortsForm.Apply lights on a preview. Each test
 * that writes the controller file clears it in a finally block, so a failed assert cannot leave a
 * button held for the next test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>Controls: bindings, controller ports, previews, the racing wheel (issue 6).</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Lets F and Invoke reach private and static members as well as public instance ones,
        /// since the tests read fields such as "slots" and call methods such as "Pick" and
        /// "ResetAll".
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static string InputIni { get { return Path.Combine(Launcher.Root, "ryty-input.ini"); } }

        /// <summary>
        /// Looks the field up by name on the object's runtime type; a misspelled name makes
        /// GetField return null, so GetValue then throws NullReferenceException.
        /// </summary>
        static T F<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        static object Invoke(object o, string method, params object[] args)
        {
            // Rethrows the inner exception so a failure inside the called method shows up as that
            // exception rather than as a TargetInvocationException; its original stack trace is
            // lost.
            try { return o.GetType().GetMethod(method, Any).Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Sets the stand-in controller (the file WELVAVEL_JOYSTICK names); "" puts it at rest.</summary>
        static void Pad(string state) { File.WriteAllText(Environment.GetEnvironmentVariable("WELVAVEL_JOYSTICK"), state.Replace(";", "\n")); }

        /// <summary>
        /// Shows page 2, then the tab (0 controller, 1 keyboard and 2 wheel, as these tests use
        /// them), and pumps messages so the switch has taken effect before the page is fetched.
        /// </summary>
        static ControlsPage Page(Launcher l, int tab)
        {
            l.Form.ShowPage(2);
            l.Form.ShowControlsTab(tab);
            Launcher.Pump();
            return l.Get<ControlsPage>("controls");
        }

        /// <summary>
        /// Pumping after the click lets the page enter its waiting-for-input state before the test
        /// presses anything.
        /// </summary>
        static void Rebind(ControlsPage page) { F<Button>(page, "rebind").PerformClick(); Launcher.Pump(); }

        static void Key(ControlsPage page, Keys key)
        {
            // Builds a WM_KEYDOWN (0x100) message for the page and calls ProcessCmdKey directly,
            // so no focus is needed; the args array is used because ProcessCmdKey takes the
            // message by ref.
            object[] args = { Message.Create(page.Handle, 0x100, (IntPtr)key, IntPtr.Zero), key };
            Invoke(page, "ProcessCmdKey", args);
        }

        /// <summary>
        /// Row n of the page's private slots array, counting from 0.
        /// </summary>
        static SlotRow Slot(ControlsPage page, int n) { return F<SlotRow[]>(page, "slots")[n]; }

        [Fact]
        public void ControllerTabBindsWhatIsPressedAndResets()
        {
            using (var l = new Launcher())
                try
                {
                    var page = Page(l, 0);
                    var bindings = F<Bindings>(page, "bindings");
                    Rebind(page);
                    // buttons is a bit mask: 4 is 1 << 2, so only button 2 is held.
                    Pad("buttons = 4");   // Circle: button 2 of a PlayStation pad
                    // The pad is read on the launcher's own schedule, so the binding is polled
                    // for, and the next line shows it has already reached the ini.
                    Assert.True(Launcher.WaitFor(() => bindings.PadOf("cross") == "circle"));
                    Assert.Contains("cross = circle", File.ReadAllLines(InputIni));
                    Assert.False(bindings.IsDefault("cross"));

                    // Releasing the pad first means the next rebind does not begin with Circle
                    // still held.
                    Pad("");
                    // Picking stick_left makes the rebind apply to the stick's x axis, which z = 0
                    // then moves to axis_right_x.
                    Invoke(page, "Pick", "stick_left");
                    Rebind(page);
                    Pad("z = 0");   // the right stick pushed left
                    Assert.True(Launcher.WaitFor(() => bindings.PadOf("axis_left_x") == "axis_right_x"));
                    // 65535 is the top of the axis range, so the R2 meter should reach about 1.
                    Pad("v = 65535");   // R2 all the way
                    Assert.True(Launcher.WaitFor(() => F<TriggerMeter>(page, "r2Meter").Value > 0.99f));

                    // The reset button acts only on the picked stick row, so cross keeps circle
                    // until ResetAll runs.
                    F<Button>(page, "reset").PerformClick();
                    Assert.Equal("axis_left_x", bindings.PadOf("axis_left_x"));
                    Assert.Equal("circle", bindings.PadOf("cross"));
                    Invoke(page, "ResetAll");
                    Assert.True(bindings.IsDefault("cross"));
                }
                finally { Pad(""); }
        }

        [Fact]
        public void KeyboardTabTakesKeysInTurnASecondKeyAndThePlayer()
        {
            using (var l = new Launcher())
            {
                var page = Page(l, 1);
                var bindings = F<Bindings>(page, "bindings");
                Invoke(page, "Pick", "stick_left");
                Rebind(page);
                // A stick takes four keys in turn: left, right, up and down fill x_minus, x_plus,
                // y_minus and y_plus.
                foreach (Keys key in new[] { Keys.H, Keys.U, Keys.Y, Keys.N }) Key(page, key);   // left, right, up, down
                Assert.Equal(new[] { "h", "u", "y", "n" }, new[] { "_x_minus", "_x_plus", "_y_minus", "_y_plus" }.Select(s => bindings.KeyOf("axis_left" + s, 0)));

                Invoke(page, "Pick", "cross");
                Rebind(page);
                // Escape cancels the rebind, so the Z that follows binds nothing and cross keeps
                // its default key, kp2.
                Key(page, Keys.Escape);
                Key(page, Keys.Z);
                Assert.Equal("kp2", bindings.KeyOf("cross", 0));
                Rebind(page);
                Key(page, Keys.F10);
                // A fresh Bindings read from Launcher.Root shows that F10 was saved to disk
                // straight away.
                Assert.Equal("f10", new Bindings(Launcher.Root).KeyOf("cross", 0));
                // Item 0 in the combo comes before the entries of Bindings.Keys, so 1 plus the
                // key's index selects "x".
                Slot(page, 1).Second.SelectedIndex = 1 + Array.IndexOf(Bindings.Keys, "x");
                Assert.Equal("x", bindings.KeyOf("cross", 1));

                // Index 1 is player 2, and the setting is written as keyboard_player = 2, which
                // ReadIntSetting then reads back with its default of 1 overridden.
                F<ComboBox>(page, "keyboardPlayer").SelectedIndex = 1;
                Assert.Contains("keyboard_player = 2", File.ReadAllLines(InputIni));
                Assert.Equal(2, l.Call("ReadIntSetting", "Input", "keyboard_player", 1));
            }
        }

        [Fact]
        public void BindingsComeBackAfterARestartBesideTheWheelsLines()
        {
            // Starts from a clean root that holds only a wheel line with an INVERT suffix, so the
            // test can show that saving the bindings keeps that line.
            Launcher.Clean();
            File.WriteAllText(InputIni, "Steering = JOYAXIS:0:INVERT\n");
            using (var l = new Launcher(false))
                Slot(Page(l, 0), 0).First.SelectedIndex = 1 + Array.IndexOf(Bindings.PadButtons, "square");
            using (var l = new Launcher(false))
            {
                var page = Page(l, 0);
                Assert.Equal("square", F<Bindings>(page, "bindings").PadOf("cross"));
                Assert.Equal("Square", Slot(page, 0).First.Text);
                Wheel.Row steering = F<Wheel>(page, "wheel").RowOf("Steering");
                // The ":INVERT" suffix is split off into the Invert flag, so Source holds only
                // "JOYAXIS:0".
                Assert.Equal("JOYAXIS:0", steering.Source);
                Assert.True(steering.Invert);
            }
        }

        [Fact]
        public void PortsListTheControllerRefuseLongNamesAndSave()
        {
            using (var l = new Launcher())
                try
                {
                    int step = 0;
                    bool lit = false;
                    // The callback runs again and again while a dialog is open; it returns false
                    // for any form other than PortsForm, and step moves forward only when that
                    // step's condition holds.
                    l.Dialog = form =>
                    {
                        var ports = form as PortsForm;
                        if (ports == null) return false;
                        var preview = F<ControllerPreview>(ports, "preview");
                        var names = F<TextBox[]>(ports, "names");
                        // The Save button is found by its text among the buttons in the flow
                        // panels of the form's first control.
                        var save = ports.Controls[0].Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == "Save");
                        if (step == 0)
                        {
                            F<ComboBox[]>(ports, "ports")[1].SelectedIndex = 1;
                            // Nine letters, but 18 bytes in UTF-8, which the first Save must
                            // refuse as too long.
                            names[1].Text = new string('é', 9);   // 9 letters, 18 bytes
                            Pad("buttons = 2");   // Cross
                            step = 1;
                        }
                        else if (step == 1 && preview.Cross)
                        {
                            lit = preview.Connected && preview.Caption == "Player 2: Wireless Controller";
                            step = 2;
                            // BeginInvoke makes the click run after the callback returns, not
                            // inside it.
                            ports.BeginInvoke((Action)save.PerformClick);
                        }
                        else if (step == 2 && l.Messages.Count > 0)
                        {
                            names[0].Text = "Ann";
                            names[1].Text = "Bo";
                            step = 3;
                            ports.BeginInvoke((Action)save.PerformClick);
                        }
                        return true;
                    };
                    l.Call("OpenPorts");
                    Assert.True(lit);
                    Assert.Contains("too long", Assert.Single(l.Messages));
                    // Port 1 stays empty and port 2 holds the pad's vendor:product pair, which
                    // KindOf classes below as "Dual".
                    Assert.Equal(",054c:09cc:0", l.Call("ReadStringSetting", "Input", "controller_ports", ""));
                    Assert.Equal("Ann,Bo", l.Call("ReadStringSetting", "General", "player_names", ""));
                }
                finally { Pad(""); }
        }

        [Fact]
        public void SnapshotsDrawThePreviewsAndThePortsWindow()
        {
            string previews = Path.Combine(Path.GetTempPath(), "welvavel-previews.png"), ports = Path.Combine(Path.GetTempPath(), "welvavel-ports.png");
            MethodInfo main = typeof(LoaderForm).GetMethod("Main", Any);
            // Main returns 0 for each snapshot option and writes a PNG to the given path.
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--snapshot-previews", previews } }));
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--snapshot-ports", ports } }));
            using (var sheet = new Bitmap(previews))
            {
                // Four previews 420 pixels wide side by side give 1680; 420 * 3 + 289 is the same
                // point as (289, 154) in the fourth preview.
                Assert.Equal(new Size(1680, 290), sheet.Size);
                Assert.True(sheet.GetPixel(289, 154).R > 110);   // the first one's Cross, pressed
                Assert.True(sheet.GetPixel(420 * 3 + 289, 154).R < 80);   // the fourth, not connected
            }
            using (var window = new Bitmap(ports))
            {
                Assert.Equal(new Size(900, 540), window.Size);
                Assert.True(window.GetPixel(530, 320).R > 35);   // the preview's left grip on the dark card
            }
        }

        [Fact]
        public void WheelTabFindsTheProbesWheelDetectsAndSaves()
        {
            string probe = Path.Combine(Launcher.Root, "tools", "ryty-wheel-probe.exe"), state = Path.ChangeExtension(probe, ".txt");
            using (var l = new Launcher())
                try
                {
                    var page = Page(l, 2);
                    var wheel = F<Wheel>(page, "wheel");
                    // The wheel list is filled away from the test's thread, so Primary is read
                    // under wheel.Gate.
                    Assert.True(Launcher.WaitFor(() => { lock (wheel.Gate) return wheel.Primary() != null; }));
                    Rebind(page);   // Detect the steering
                    // The first axis moves to 30000 while the other three stay at -32768, so
                    // steering is detected as JOYAXIS:0.
                    File.WriteAllText(state, "axes = 30000,-32768,-32768,-32768\n");
                    Assert.True(Launcher.WaitFor(() => wheel.RowOf("Steering").Source == "JOYAXIS:0"));
                    F<ToggleRow>(page, "invert").Checked = true;
                    Invoke(page, "Pick", "Cross");
                    Rebind(page);
                    // In the probe's state file, buttons = 3 is read back as JOYBUTTON:3.
                    File.WriteAllText(state, "axes = 30000,-32768,-32768,-32768\nbuttons = 3\n");
                    Assert.True(Launcher.WaitFor(() => wheel.RowOf("Cross").Source == "JOYBUTTON:3"));
                    l.All(page).OfType<Slider>().First(s => s.Suffix == "°").Value = 540;
                    l.All(page).OfType<ToggleRow>().First(t => t.Text.StartsWith("Pad reports")).Checked = true;
                    // Index 1 of the combo is saved as "Present = 046d:c24f".
                    l.All(page).OfType<DarkComboBox>().First(c => c.Items.Contains(Wheel.PresentNames[0])).SelectedIndex = 1;

                    string[] input = File.ReadAllLines(InputIni), settings = File.ReadAllLines(Path.Combine(Launcher.Root, "ryty-wheel.ini"));
                    Assert.Contains("Steering = JOYAXIS:0:INVERT", input);
                    Assert.Contains("Cross = JOYBUTTON:3", input);
                    foreach (string line in new[] { "Rotation = 540", "PadIsWheel = 1", "Present = 046d:c24f" }) Assert.Contains(line, settings);

                    l.Form.ShowControlsTab(0);
                    // Moving the probe away and reopening the wheel tab makes the page look for it
                    // again and show the missing-file hint.
                    File.Move(probe, probe + ".away");
                    l.Form.ShowControlsTab(2);
                    Launcher.Pump();
                    Assert.Contains("ryty-wheel-probe.exe is missing", F<Label>(page, "cardHint").Text);
                }
                finally
                {
                    // Leaving the wheel tab before putting the probe back undoes what the test
                    // changed, even after a failed assert.
                    l.Form.ShowControlsTab(0);
                    if (File.Exists(probe + ".away")) File.Move(probe + ".away", probe);
                    File.Delete(state);
                }
        }

        [Fact]
        public void BindingsFileRoundTripsWithDefaultsAndKeepsOtherLines()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-bindings-" + Guid.NewGuid().ToString("N"))).FullName;
            string ini = Path.Combine(dir, "ryty-input.ini");
            File.WriteAllText(ini, "# my notes\nSteering = JOYAXIS:0 @ My Wheel\n");
            var b = new Bindings(dir);
            // A fresh file with no binding lines gives defaults everywhere; the half-axis row
            // axis_left_x_minus has no pad binding (null) and is keyboard only.
            Assert.True(new[] { "cross", "touchpad_center", "axis_left_x", "axis_left_x_minus" }.All(b.IsDefault));
            Assert.Equal(new[] { "cross", "back", "kp2", "a", null }, new[] { b.PadOf("cross"), b.PadOf("touchpad_center"), b.KeyOf("cross", 0), b.KeyOf("axis_left_x_minus", 0), b.PadOf("axis_left_x_minus") });
            Assert.True(Bindings.RowOf("axis_left_x").Axis && Bindings.RowOf("axis_left_x").ControllerOnly && Bindings.RowOf("axis_left_x_minus").KeyboardOnly);

            b.SetPad("cross", null);
            b.SetPad("axis_left_x", "axis_right_x");
            // Clearing circle's first key moves its second key, backspace, up into slot 0.
            b.SetKey("circle", 0, null);   // the second key moves up
            // A second key equal to the first is dropped, leaving l1 with "q" and nothing in slot
            // 1.
            b.SetKey("l1", 1, "q");        // the same as the first: dropped
            b.L2Deadzone = 40;
            b.Save(2);
            // Saving twice must not repeat lines: the Single asserts below check the notes, the
            // wheel line and keyboard_player each occur once.
            b.Save(2);
            new Wheel(dir).Save();

            var again = new Bindings(dir);
            Assert.Equal(new[] { null, "axis_right_x", "backspace", null, "q", null }, new[] { again.PadOf("cross"), again.PadOf("axis_left_x"), again.KeyOf("circle", 0), again.KeyOf("circle", 1), again.KeyOf("l1", 0), again.KeyOf("l1", 1) });
            Assert.Equal(40, again.L2Deadzone);
            Assert.True(again.IsDefault("square"));
            Assert.False(again.IsDefault("cross"));
            again.Reset("cross");
            Assert.Equal("cross", again.PadOf("cross"));
            string[] lines = File.ReadAllLines(ini);
            Assert.Single(lines, "# my notes");
            Assert.Single(lines, "Steering = JOYAXIS:0 @ My Wheel");
            Assert.Single(lines, "keyboard_player = 2");
            // The wheel's "@ My Wheel" suffix is read back as DeviceName after Wheel.Save.
            Assert.Equal("My Wheel", new Wheel(dir).RowOf("Steering").DeviceName);
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("l2, 0, 127", 1)]
        [InlineData("l2, 300, 127", 127)]
        [InlineData("l2, 64, 127", 64)]
        [InlineData("nothing, 64, 127", 1)]
        public void DeadzonesReadBackWithinTheirRange(string line, int expected)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-dz-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, "ryty-input.ini"), "analog_deadzone = " + line + "\n");
            // The l2 deadzone is kept between 1 and 127: 0 reads 1, 300 reads 127, 64 stays 64,
            // and a line without l2 also gives 1.
            Assert.Equal(expected, new Bindings(dir).L2Deadzone);
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(0x054C, 0x0CE6, "DualSense")]
        [InlineData(0x054C, 0x0DF2, "DualSense")]
        [InlineData(0x054C, 0x09CC, "Dual")]
        [InlineData(0x045E, 0x02FD, "Xbox")]
        [InlineData(0x046D, 0xC216, "Generic")]
        public void KindOfTellsTheControllerFromItsIds(int vendor, int product, string kind)
        {
            // The kind is chosen from the vendor and product IDs: 0x054C with 0x0CE6 or 0x0DF2
            // gives DualSense and with 0x09CC gives Dual, 0x045E gives Xbox, and 0x046D gives
            // Generic.
            Assert.Equal(kind, ControllerPreview.KindOf(vendor, product).ToString());
        }

        [Theory]
        [InlineData("ps", 2u, 9000u, 0u, 0u, "Cross PadRight", 0f)]
        [InlineData("ps", (1u << 8) | (1u << 13), 4500u, 0u, 65535u, "PadRight PadUp Share Touchpad", 1f)]
        [InlineData("xbox", 1u | (1u << 7), 65535u, 65535u, 0u, "Cross Options", 1f)]
        [InlineData("generic", (1u << 6) | 1u, 65535u, 32767u, 0u, "Square", 1f)]
        public void ApplyLightsWhatEachKindOfPadReports(string kind, uint buttons, uint pov, uint z, uint u, string lit, float l2)
        {
            var preview = new ControllerPreview();
            // Only the kind flags are set; X, Y and R sit at 32767, and the cases change only Z,
            // U, the button bits and the POV.
            var device = new Joysticks.Device { PlayStation = kind == "ps", Xbox = kind == "xbox" };
            var info = new Joysticks.JoyInfoEx { X = 32767, Y = 32767, Z = z, R = 32767, U = u, Buttons = buttons, Pov = pov };
            Assert.True(PortsForm.Apply(preview, device, info));
            // Lists the name of every public bool field except Connected that is true, sorted
            // ordinally so the string does not depend on field order; POV 9000 lights PadRight,
            // 4500 lights PadRight and PadUp, and 65535 lights neither.
            var on = typeof(ControllerPreview).GetFields().Where(f => f.FieldType == typeof(bool) && f.Name != "Connected" && (bool)f.GetValue(preview)).Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(lit, string.Join(" ", on));
            Assert.Equal(l2, preview.L2, 2);
        }
    }
}
