using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        /// <summary>The Graphics page's widgets and handlers (the constructor fills it).</summary>
        private Widgets graphics;
        /// <summary>The newer version the update service offers, and its package; null until a
        /// check finds one.</summary>
        private string updateVersion, updatePackage;

        private void AddDlss() { graphics.AddDlssClick(addDlss, EventArgs.Empty); }

        private void DownloadDlss() { graphics.DownloadDlssClick(downloadDlss, EventArgs.Empty); }

        /// <summary>Copies NVIDIA's DLSS library into dir (the dlss folder) and beside the
        /// renderer, which loads it from root\libs.</summary>
        internal static void InstallDlssLibrary(string source, string dir) {
            string renderer = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dir)), "libs");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(renderer);
            File.Copy(source, Path.Combine(dir, "nvngx_dlss.dll"), true);
            File.Copy(source, Path.Combine(renderer, "nvngx_dlss.dll"), true);
        }

        /// <summary>The Update button: installs the offered package on a worker thread.</summary>
        private void InstallUpdate() {
            if (busy || updatePackage == null) return;
            busy = true;
            RefreshState();
            updateButton.Enabled = false;
            string version = updateVersion, package = updatePackage;
            new Thread(delegate() {
                string message;
                bool done = false;
                try {
                    Updater.Install(root, version, package, SetStatus);
                    message = "welvaVel7 " + version + " is installed. Close the launcher and start it again to use it.";
                    done = true;
                }
                catch (Exception ex) { message = "Could not install the update: " + ex.Message + " The installed files were kept."; }
                BeginInvoke(new Action(delegate {
                    busy = false;
                    updateButton.Enabled = true;
                    if (done) {
                        updatePackage = null;
                        updateButton.Visible = false;
                        ShowNotice(message);
                    }
                    RefreshState();
                    SetStatus(message);
                    MessageBox.Show(this, message, "Update");
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>Asks the update service for the newest version in the background. A newer one
        /// shows the notice and the Update button; the manual check (Check now) also says when
        /// there is none and when the check failed. The check at start runs only with
        /// Launcher.check_updates on.</summary>
        internal void CheckForUpdate(bool manual) {
            if (!manual && !ReadSetting("Launcher", "check_updates", true)) return;
            new Thread(delegate() {
                string version = null, package = null, problem = null;
                try { version = Updater.Latest(out package); }
                catch (Exception ex) { problem = ex.Message; }
                // The window may have closed meanwhile (a snapshot closes at once): then nobody waits.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(delegate {
                    string installed = Updater.InstalledVersion(root);
                    if (problem != null) {
                        if (manual) MessageBox.Show(this, "Could not check for updates: " + problem, "Updates");
                        return;
                    }
                    if (Updater.Compare(version, installed) > 0) {
                        updateVersion = version;
                        updatePackage = package;
                        ShowNotice("welvaVel7 " + version + " is available" + (installed != null ? " (you have " + installed + ")" : "") + ". Press Update to install it.");
                        updateButton.Visible = true;
                        if (manual) MessageBox.Show(this, home.Notice, "Updates");
                    }
                    else if (manual) MessageBox.Show(this, "welvaVel7 is up to date" + (installed != null ? " (" + installed + ")." : "."), "Updates");
                }));
            }) { IsBackground = true }.Start();
        }

        private void ShowNotice(string text) {
            home.Notice = text;
            home.PerformLayout();
            home.Invalidate(true);
        }
    }
}
