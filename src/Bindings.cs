using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WelvaVel {
    /// <summary>
    /// The controller and keyboard bindings of ryty-input.ini: `output = input` lines, one a pad
    /// input or a key (a second key is a second line), and `analog_deadzone = name, inner, 127`.
    /// The wheel's lines (joystick sources, Wheel.cs) and any other line are kept as they are.
    /// </summary>
    class Bindings {
        public class Row {
            public string Label;
            public bool Axis, KeyboardOnly, ControllerOnly;
        }

        // output, label, the controller's input, the first and second key
        static readonly string[][] Table = {
            new[] { "cross", "Cross", "cross", "kp2", "enter" },
            new[] { "circle", "Circle", "circle", "kp6", "backspace" },
            new[] { "square", "Square", "square", "kp4", null },
            new[] { "triangle", "Triangle", "triangle", "kp8", null },
            new[] { "l1", "L1", "l1", "q", null },
            new[] { "r1", "R1", "r1", "e", null },
            new[] { "l2", "L2", "l2", "lshift", null },
            new[] { "r2", "R2", "r2", "space", null },
            new[] { "l3", "L3", "l3", "c", null },
            new[] { "r3", "R3", "r3", "n", null },
            new[] { "options", "Options", "options", "tab", null },
            new[] { "touchpad_center", "Touchpad", "back", "t", null },
            new[] { "pad_up", "D-pad up", "pad_up", "up", null },
            new[] { "pad_down", "D-pad down", "pad_down", "down", null },
            new[] { "pad_left", "D-pad left", "pad_left", "left", null },
            new[] { "pad_right", "D-pad right", "pad_right", "right", null },
            new[] { "axis_left_x", "Left stick left/right", "axis_left_x", null, null },
            new[] { "axis_left_y", "Left stick up/down", "axis_left_y", null, null },
            new[] { "axis_right_x", "Right stick left/right", "axis_right_x", null, null },
            new[] { "axis_right_y", "Right stick up/down", "axis_right_y", null, null },
            new[] { "axis_left_x_minus", "Left stick left", null, "a", null },
            new[] { "axis_left_x_plus", "Left stick right", null, "d", null },
            new[] { "axis_left_y_minus", "Left stick up", null, "w", null },
            new[] { "axis_left_y_plus", "Left stick down", null, "s", null },
            new[] { "axis_right_x_minus", "Right stick left", null, "j", null },
            new[] { "axis_right_x_plus", "Right stick right", null, "l", null },
            new[] { "axis_right_y_minus", "Right stick up", null, "i", null },
            new[] { "axis_right_y_plus", "Right stick down", null, "k", null },
        };

        public static readonly string[] PadAxes = { "axis_left_x", "axis_left_y", "axis_right_x", "axis_right_y" };
        public static readonly string[] PadButtons = {
            "cross", "circle", "square", "triangle", "l1", "r1", "l2", "r2", "l3", "r3", "options", "back", "qam",
            "pad_up", "pad_down", "pad_left", "pad_right", "lpaddle_high", "rpaddle_high", "lpaddle_low", "rpaddle_low",
        };
        // Every key InputNames.FromKeys can name, so each one that can be pressed can be picked.
        public static readonly string[] Keys = Enumerable.Range('a', 26).Concat(Enumerable.Range('0', 10)).Select(c => ((char)c).ToString())
            .Concat(Enumerable.Range(0, 10).Select(n => "kp" + n)).Concat(Enumerable.Range(1, 12).Select(n => "f" + n))
            .Concat(("space enter backspace tab capslock lshift rshift lctrl rctrl lalt ralt up down left right insert delete home end pgup pgdown "
                + "grave minus equals lbracket rbracket backslash semicolon apostrophe comma period slash kpperiod kpslash").Split(' '))
            .ToArray();

        // The deadzone lines' names, in the order of the four properties.
        static readonly string[] Deadzones = { "leftjoystick", "rightjoystick", "l2", "r2" };
        const string Marker = "# Controller and keyboard (written by the WelvaVel launcher)";

        public int LeftDeadzone = 13, RightDeadzone = 13, L2Deadzone = 1, R2Deadzone = 1;

        readonly string path;
        readonly Dictionary<string, string> pad = new Dictionary<string, string>();
        readonly Dictionary<string, string[]> keys = new Dictionary<string, string[]>();

        public Bindings(string root) {
            path = Path.Combine(root, "ryty-input.ini");
            RestoreDefaults();
            if (!File.Exists(path)) return;
            // A file the launcher has written holds every binding: what it leaves out is unbound.
            bool cleared = false;
            foreach (string line in File.ReadAllLines(path)) {
                string output, input;
                if (!Parse(line, out output, out input)) continue;
                if (!cleared) {
                    cleared = true;
                    pad.Clear();
                    foreach (string[] two in keys.Values) two[0] = two[1] = null;
                }
                Row row = RowOf(output);
                if (output == "analog_deadzone") {
                    string[] values = input.Split(',');
                    int which = Array.IndexOf(Deadzones, values[0].Trim()), inner;
                    if (which >= 0 && values.Length > 1 && int.TryParse(values[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out inner))
                        SetDeadzone(which, Math.Max(1, Math.Min(127, inner)));
                } else if (row == null) {
                    continue;   // the marker and the keyboard's player
                } else if (Keys.Contains(input)) {
                    string[] two = keys[output];
                    if (!row.ControllerOnly && two[1] == null && two[0] != input) two[two[0] == null ? 0 : 1] = input;
                } else if (!row.KeyboardOnly && (row.Axis ? PadAxes : PadButtons).Contains(input)) {
                    pad[output] = input;
                }
            }
        }

        /// <summary>
        /// A line of this file the bindings own: a known output with a pad input or a key, a
        /// deadzone, the keyboard's player or the marker. The wheel's joystick lines are not.
        /// </summary>
        static bool Parse(string line, out string output, out string input) {
            output = Wheel.ActionOf(line, out input);
            if (output == null) return line.Trim() == Marker;
            output = output.ToLowerInvariant();
            input = input.ToLowerInvariant();
            if (output == "analog_deadzone" || output == "keyboard_player") return true;
            return RowOf(output) != null && (Keys.Contains(input) || PadAxes.Contains(input) || PadButtons.Contains(input));
        }

        void SetDeadzone(int which, int value) {
            if (which == 0) LeftDeadzone = value;
            else if (which == 1) RightDeadzone = value;
            else if (which == 2) L2Deadzone = value;
            else R2Deadzone = value;
        }

        static string[] Defaults(string output) {
            return Table.First(t => t[0] == output);
        }

        public static Row RowOf(string output) {
            string[] t = Table.FirstOrDefault(r => r[0] == output);
            if (t == null) return null;
            return new Row { Label = t[1], Axis = PadAxes.Contains(output), KeyboardOnly = t[2] == null, ControllerOnly = t[3] == null };
        }

        public string PadOf(string output) {
            string input;
            return output != null && pad.TryGetValue(output, out input) ? input : null;
        }

        public string KeyOf(string output, int slot) {
            string[] two;
            return output != null && keys.TryGetValue(output, out two) ? two[slot] : null;
        }

        public void SetPad(string output, string input) {
            if (input == null) pad.Remove(output);
            else pad[output] = input;
        }

        // A cleared first key takes the second one's place.
        public void SetKey(string output, int slot, string key) {
            string[] two = keys[output];
            two[slot] = key;
            if (two[0] == null) { two[0] = two[1]; two[1] = null; }
            if (two[1] == two[0]) two[1] = null;
        }

        public bool IsDefault(string output) {
            string[] t = Defaults(output);
            return PadOf(output) == t[2] && KeyOf(output, 0) == t[3] && KeyOf(output, 1) == t[4];
        }

        public void Reset(string output) {
            string[] t = Defaults(output);
            SetPad(output, t[2]);
            keys[output] = new[] { t[3], t[4] };
        }

        public void RestoreDefaults() {
            foreach (string[] t in Table) Reset(t[0]);
        }

        /// <summary>Rewrites the bindings' lines at the top of ryty-input.ini, keeping the others below.</summary>
        public void Save(int keyboardPlayer) {
            List<string> lines = new List<string> {
                Marker,
                "keyboard_player = " + keyboardPlayer.ToString(CultureInfo.InvariantCulture),
            };
            int[] deadzones = { LeftDeadzone, RightDeadzone, L2Deadzone, R2Deadzone };
            for (int i = 0; i < Deadzones.Length; i++)
                lines.Add(string.Format(CultureInfo.InvariantCulture, "analog_deadzone = {0}, {1}, 127", Deadzones[i], deadzones[i]));
            foreach (string[] t in Table) {
                if (PadOf(t[0]) != null) lines.Add(t[0] + " = " + PadOf(t[0]));
                for (int slot = 0; slot < 2; slot++)
                    if (KeyOf(t[0], slot) != null) lines.Add(t[0] + " = " + KeyOf(t[0], slot));
            }
            List<string> keep = new List<string>();
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path)) {
                    string output, input;
                    if (!Parse(line, out output, out input) && (keep.Count > 0 || line.Trim().Length > 0)) keep.Add(line);
                }
            if (keep.Count > 0) lines.Add("");
            lines.AddRange(keep);
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }
    }
}
