using System;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        private void StartHosting(Action done) { throw new NotImplementedException("issue 5"); }
    }
}
