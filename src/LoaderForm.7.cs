using System;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        private void StartSetup() { throw new NotImplementedException("issue 3"); }

        private int SetupWithoutWindow() { throw new NotImplementedException("issue 3"); }

        private void Play() { throw new NotImplementedException("issue 4"); }

        /// <summary>The play and set-up state, shown every second.</summary>
        private void RefreshState() {
            setup.Enabled = play.Enabled = !busy;
        }
    }
}
