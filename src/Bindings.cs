using System;
using System.Collections.Generic;

namespace WelvaVel {
    class Bindings {
        public class Row {
            public string Label;
            public bool Axis, KeyboardOnly, ControllerOnly;
        }

        public static readonly string[] PadAxes = new string[0], PadButtons = new string[0], Keys = new string[0];
        public int LeftDeadzone = 1, RightDeadzone = 1, L2Deadzone = 1, R2Deadzone = 1;

        public Bindings(string root) { }
        public static Row RowOf(string output) { return null; }
        public string PadOf(string output) { return null; }
        public string KeyOf(string output, int slot) { return null; }
        public void SetPad(string output, string input) { }
        public void SetKey(string output, int slot, string key) { }
        public bool IsDefault(string output) { return true; }
        public void Reset(string output) { }
        public void RestoreDefaults() { }
        public void Save(int keyboardPlayer) { }
    }
}
