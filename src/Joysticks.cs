/*
 * Lists the game controllers winmm reports. Connected asks joyGetNumDevs how many slots there are
 * and, for each slot, reads its capabilities and, through Read, its position. A slot that fails
 * either call is skipped. Each kept controller gets its vendor and product ids, its place among
 * same-model pads (Nth), a Key made from those three, and Xbox/PlayStation flags from
 * ControllerPreview. Read is also public, so a caller can poll a Device by its Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace WelvaVel {
    /// <summary>The game controllers Windows lists, through winmm's joystick calls.</summary>
    static class Joysticks {
        /// <summary>
        /// Id is the winmm slot that Read takes. Nth and Key are filled by Connected, not by winmm.
        /// </summary>
        public class Device {
            public int Id, Vendor, Product, Nth;
            public string Key = "", Name = "";
            public bool Xbox, PlayStation;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct JoyInfoEx {
            public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JoyCaps {
            public ushort Mid, Pid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint XMin, XMax, YMin, YMax, ZMin, ZMax, NumButtons, PeriodMin, PeriodMax;
            public uint RMin, RMax, UMin, UMax, VMin, VMax, Caps, MaxAxes, NumAxes, MaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string RegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string OemVxD;
        }

        /// <summary>
        /// Asks joyGetPosEx to fill every field of JoyInfoEx.
        /// </summary>
        const uint JoyReturnAll = 0xFF;

        [DllImport("winmm.dll")]
        static extern uint joyGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern uint joyGetDevCapsW(UIntPtr id, ref JoyCaps caps, uint size);

        [DllImport("winmm.dll")]
        static extern uint joyGetPosEx(uint id, ref JoyInfoEx info);

        /// <summary>
        /// The controllers plugged in now, in winmm's order. A Key names the model and which of
        /// its kind it is ("054c:09cc:0"), so it stays the same across rescans.
        /// </summary>
        public static List<Device> Connected() {
            List<Device> devices = new List<Device>();
            uint count = joyGetNumDevs();
            for (uint id = 0; id < count; id++) {
                JoyCaps caps = new JoyCaps();
                JoyInfoEx info;
                // Either call returns nonzero for an empty slot, so Id values can have gaps. For
                // example, Ids 0 and 2 are kept when slot 1 fails.
                if (joyGetDevCapsW((UIntPtr)id, ref caps, (uint)Marshal.SizeOf(typeof(JoyCaps))) != 0 || !Read((int)id, out info)) continue;
                Device d = new Device { Id = (int)id, Vendor = caps.Mid, Product = caps.Pid, Name = caps.Name ?? "" };
                // Nth counts only controllers kept earlier with the same vendor and product. Two
                // 054c:09cc pads get Keys "054c:09cc:0" and "054c:09cc:1".
                d.Nth = devices.Count(x => x.Vendor == d.Vendor && x.Product == d.Product);
                d.Key = string.Format(CultureInfo.InvariantCulture, "{0:x4}:{1:x4}:{2}", d.Vendor, d.Product, d.Nth);
                d.Xbox = ControllerPreview.KindOf(d.Vendor, d.Product) == PadKind.Xbox;
                d.PlayStation = d.Vendor == ControllerPreview.Sony;
                devices.Add(d);
            }
            return devices;
        }

        public static bool Read(int id, out JoyInfoEx info) {
            // Size must be set before the call. A zero return from joyGetPosEx is success.
            info = new JoyInfoEx { Size = (uint)Marshal.SizeOf(typeof(JoyInfoEx)), Flags = JoyReturnAll };
            return joyGetPosEx((uint)id, ref info) == 0;
        }
    }
}
