using System;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        private void AddDlss() { throw new NotImplementedException("issue 7"); }

        private void DownloadDlss() { throw new NotImplementedException("issue 7"); }

        private static void InstallDlssLibrary(string source, string dir) { throw new NotImplementedException("issue 7"); }

        private void InstallUpdate() { throw new NotImplementedException("issue 8"); }

        private void CheckForUpdate(bool manual) { throw new NotImplementedException("issue 8"); }
    }
}
