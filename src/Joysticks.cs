using System;
using System.Collections.Generic;

namespace WelvaVel {
    static class Joysticks {
        public class Device {
            public int Id, Vendor, Product, Nth;
            public string Key = "", Name = "";
            public bool Xbox, PlayStation;
        }

        public struct JoyInfoEx {
            public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
        }

        public static List<Device> Connected() { return new List<Device>(); }

        public static bool Read(int id, out JoyInfoEx info) { info = new JoyInfoEx(); return false; }
    }
}
