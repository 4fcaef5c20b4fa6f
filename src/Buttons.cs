/*
 * Converts input tokens into display text, and WinForms key events into tokens. Pad names
 * controller ids in PlayStation or Xbox terms according to its xbox flag. PadShort gives compact
 * forms for some ids and passes the rest to Pad. Key turns lowercase keyboard tokens into labels,
 * and KeyShort abbreviates a few before falling back to Key. FromKeys builds tokens from a key
 * event that Key and KeyShort can then format. Canvas is a Control with user painting and double
 * buffering switched on.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaVel
{
    internal static class InputNames
    {
        // Readable names for every controller button id; falls back to the id.
        public static string Pad(string input, bool xbox)
        {
            // A missing binding reads "None". Any id not matched below is returned unchanged, so
            // an unknown id still shows as its raw token.
            if (input == null) return "None";
            switch (input)
            {
                // Face, shoulder, trigger, stick-click and menu buttons have two names chosen by
                // xbox, while the D-pad, paddles and axes share one name in both layouts.
                case "cross":
                    return xbox ? "A" : "Cross";
                case "circle":
                    return xbox ? "B" : "Circle";
                case "square":
                    return xbox ? "X" : "Square";
                case "triangle":
                    return xbox ? "Y" : "Triangle";
                case "l1":
                    return xbox ? "LB" : "L1";
                case "r1":
                    return xbox ? "RB" : "R1";
                case "l2":
                    return xbox ? "LT" : "L2";
                case "r2":
                    return xbox ? "RT" : "R2";
                case "l3":
                    return xbox ? "LS click" : "L3";
                case "r3":
                    return xbox ? "RS click" : "R3";
                case "options":
                    return xbox ? "Menu" : "Options";
                case "back":
                    return xbox ? "View" : "Share";
                case "pad_up":
                    return "D-pad up";
                case "pad_down":
                    return "D-pad down";
                case "pad_left":
                    return "D-pad left";
                case "pad_right":
                    return "D-pad right";
                case "lpaddle_high":
                    return "Paddle 1";
                case "rpaddle_high":
                    return "Paddle 2";
                case "lpaddle_low":
                    return "Paddle 3";
                case "rpaddle_low":
                    return "Paddle 4";
                case "qam":
                    return xbox ? "Guide" : "PS button";
                // Axis ids append an arrow glyph, '↔' for X and '↕' for Y; adding a char to a
                // string concatenates the character.
                case "axis_left_x":
                    return "Left stick " + '↔';
                case "axis_left_y":
                    return "Left stick " + '↕';
                case "axis_right_x":
                    return "Right stick " + '↔';
                case "axis_right_y":
                    return "Right stick " + '↕';
                default:
                    return input;
            }
        }

        // Compact name for a button id; falls back to the full name.
        public static string PadShort(string input, bool xbox)
        {
            // A missing binding reads "-". Ids not listed here, such as "cross" or "r2", go
            // through Pad, so "r2" gives "RT" or "R2".
            if (input == null) return "-";
            switch (input)
            {
                case "l3":
                    return xbox ? "LS" : "L3";
                case "r3":
                    return xbox ? "RS" : "R3";
                case "pad_up":
                    return '↑'.ToString();
                case "pad_down":
                    return '↓'.ToString();
                case "pad_left":
                    return '←'.ToString();
                case "pad_right":
                    return '→'.ToString();
                case "lpaddle_high":
                    return "P1";
                case "rpaddle_high":
                    return "P2";
                case "lpaddle_low":
                    return "P3";
                case "rpaddle_low":
                    return "P4";
                case "qam":
                    return xbox ? "Guide" : "PS";
                case "axis_left_x":
                    return "LS " + '↔';
                case "axis_left_y":
                    return "LS " + '↕';
                case "axis_right_x":
                    return "RS " + '↔';
                case "axis_right_y":
                    return "RS " + '↕';
                default:
                    return Pad(input, xbox);
            }
        }

        // Readable key name, DirectInput token style ("f5", "lshift", "kp4").
        public static string Key(string key)
        {
            // Checks run in order. A single character is upper-cased ("q" to "Q"), a three-letter
            // "kp" token becomes a keypad name ("kp4" to "Num 4"), and an 'f' followed by a digit
            // is upper-cased ("f11" to "F11"). Longer keypad tokens such as "kpperiod" fail the
            // length test and reach the switch.
            if (key == null) return "None";
            if (key.Length == 1) return key.ToUpperInvariant();
            if (key.StartsWith("kp") && key.Length == 3) return "Num " + key[2];
            if (key.Length >= 2 && key[0] == 'f' && char.IsDigit(key[1])) return key.ToUpperInvariant();
            switch (key)
            {
                case "kpperiod": return "Num .";
                case "kpslash": return "Num /";
                case "space": return "Space";
                case "enter": return "Enter";
                case "escape": return "Esc";
                case "backspace": return "Backspace";
                case "tab": return "Tab";
                case "capslock": return "Caps Lock";
                case "lshift": return "Left Shift";
                case "rshift": return "Right Shift";
                case "lctrl": return "Left Ctrl";
                case "rctrl": return "Right Ctrl";
                case "lalt": return "Left Alt";
                case "ralt": return "Right Alt";
                case "up": return '↑'.ToString();
                case "down": return '↓'.ToString();
                case "left": return '←'.ToString();
                case "right": return '→'.ToString();
                case "pgup": return "Page Up";
                case "pgdown": return "Page Down";
                case "grave": return "`";
                case "minus": return "-";
                case "equals": return "=";
                case "lbracket": return "[";
                case "rbracket": return "]";
                case "backslash": return "\\";
                case "semicolon": return ";";
                case "apostrophe": return "'";
                case "comma": return ",";
                case "period": return ".";
                case "slash": return "/";
                // An unlisted token gets its first letter capitalised, so "home" gives "Home".
                // This reads key[0], so non-null input needs at least one character.
                default: return char.ToUpperInvariant(key[0]) + key.Substring(1);
            }
        }

        public static string KeyShort(string key)
        {
            // Null reads "-". Anything not abbreviated here takes its full name from Key, so "f5"
            // still gives "F5".
            if (key == null) return "-";
            switch (key)
            {
                case "lshift": return "L Shift";
                case "rshift": return "R Shift";
                case "lctrl": return "L Ctrl";
                case "rctrl": return "R Ctrl";
                case "lalt": return "L Alt";
                case "ralt": return "R Alt";
                case "capslock": return "Caps";
                case "backspace": return "Bksp";
                case "pgup": return "PgUp";
                case "pgdown": return "PgDn";
                case "insert": return "Ins";
                case "delete": return "Del";
                default: return Key(key);
            }
        }

        // Name for a pressed WinForms key, null for modifiers and anything we
        // can't address. lParam tells the left and right halves of a modifier.
        public static string FromKeys(Keys keys, IntPtr lParam)
        {
            // lParam is the key message's packed word. Bit 24 is the extended-key flag, which is
            // set for right Ctrl and right Alt. Bits 16 to 23 hold the scan code, which is
            // compared with 0x36 to pick right Shift.
            long raw = lParam.ToInt64();
            bool extended = (raw & 0x01000000L) != 0;
            bool rShift = ((raw >> 16) & 0xFF) == 0x36;
            // Masking with KeyCode strips the modifier flags, so Keys.C | Keys.Control yields "c".
            Keys k = keys & Keys.KeyCode;
            // Letters, digits and keypad digits are computed from their offset in the enum.
            // Keys.D7 gives '0' + 7, which is "7". Keys.NumPad3 gives "kp3", which Key shows as
            // "Num 3".
            if (k >= Keys.A && k <= Keys.Z) return ((char)('a' + (k - Keys.A))).ToString();
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "kp" + (char)('0' + (k - Keys.NumPad0));
            // F1 to F12 get a token. F13 and above fall through to the switch and return null.
            if (k >= Keys.F1 && k <= Keys.F12) return "f" + (1 + (k - Keys.F1));
            switch (k)
            {
                case Keys.Space: return "space";
                case Keys.Enter: return "enter";
                case Keys.Back: return "backspace";
                case Keys.Tab: return "tab";
                case Keys.CapsLock: return "capslock";
                // The generic ShiftKey, ControlKey and Menu codes are split by lParam. With a zero
                // lParam, all three come out as the left-hand token.
                case Keys.ShiftKey: return rShift ? "rshift" : "lshift";
                case Keys.ControlKey: return extended ? "rctrl" : "lctrl";
                case Keys.Menu: return extended ? "ralt" : "lalt";
                case Keys.Up: return "up";
                case Keys.Down: return "down";
                case Keys.Left: return "left";
                case Keys.Right: return "right";
                // Insert, Delete, Home and End have no case in Key, so they show through its
                // capitalising default, for example "Insert". KeyShort shortens insert and delete
                // to "Ins" and "Del".
                case Keys.Insert: return "insert";
                case Keys.Delete: return "delete";
                case Keys.Home: return "home";
                case Keys.End: return "end";
                case Keys.PageUp: return "pgup";
                case Keys.PageDown: return "pgdown";
                case Keys.Oemtilde: return "grave";
                case Keys.OemMinus: return "minus";
                case Keys.Oemplus: return "equals";
                case Keys.OemOpenBrackets: return "lbracket";
                case Keys.OemCloseBrackets: return "rbracket";
                case Keys.OemPipe: return "backslash";
                case Keys.OemSemicolon: return "semicolon";
                case Keys.OemQuotes: return "apostrophe";
                case Keys.Oemcomma: return "comma";
                case Keys.OemPeriod: return "period";
                case Keys.OemQuestion: return "slash";
                case Keys.Decimal: return "kpperiod";
                case Keys.Divide: return "kpslash";
                default: return null;
            }
        }
    }

    // A double-buffered surface that paints itself.
    internal class Canvas : Control
    {
        public Canvas()
        {
            // ResizeRedraw repaints the whole control on resize. AllPaintingInWmPaint together
            // with OptimizedDoubleBuffer paints into a back buffer during WM_PAINT and skips the
            // separate background erase.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
