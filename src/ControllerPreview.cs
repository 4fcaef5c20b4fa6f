using System;
using System.Windows.Forms;

namespace WelvaVel {
    enum PadKind { Dual, DualSense, Xbox, Generic }

    class ControllerPreview : Control {
        public PadKind Kind;
        public bool Connected;
        public string Caption = "";
        public bool Cross, Circle, Square, Triangle, L1, R1, L3, R3, Share, Options, Ps, Touchpad, PadUp, PadDown, PadLeft, PadRight;
        public float LX, LY, RX, RY, L2, R2;

        public static PadKind KindOf(int vendor, int product) { return PadKind.Dual; }
    }
}
