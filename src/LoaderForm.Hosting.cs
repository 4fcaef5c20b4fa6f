using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        // Starts (or restarts) this PC's server for the signed-in account: HostingWorker.Run on a
        // worker thread, the Start button disabled meanwhile. done runs once it hosts.
        private void StartHosting(Action done) {
            var worker = new HostingWorker {
                id = accountId.Text.Trim(),
                shadnetExe = Path.Combine(ShadNetFolder, "shadnet.exe"),
                serverExe = Path.Combine(ServerFolder, "WelvaVelServer.exe"),
                address = SelectedAddress,
                vpn = hostAddress.SelectedIndex >= 0 && Array.IndexOf(OnlinePlay.Vpns, addresses[hostAddress.SelectedIndex].Value) >= 0,
                form = this,
                done = done
            };
            // Whatever stops the start here leaves Play free again.
            if (!OnlinePlay.SignedIn(root)) { preparingServer = false; AskForSignIn(new Action(worker.StartAgain)); return; }
            if (!ValidOnlineId(worker.id)) { preparingServer = false; AskForOnlineId(); return; }
            foreach (string exe in new[] { worker.serverExe, worker.shadnetExe }) {
                if (File.Exists(exe)) continue;
                preparingServer = false;
                hostState.Text = "Could not start hosting: " + exe + " is missing.";
                if (done != null) MessageBox.Show(this, hostState.Text);
                return;
            }
            startHosting.Enabled = false;
            hostState.Text = "Starting WelvaVelServer and shadNet...";
            new Thread(worker.Run) { IsBackground = true }.Start();
        }
    }
}
