using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        private readonly string root;
        private readonly Settings settings;
        private readonly Dictionary<string, Panel> pages;
        private readonly Dictionary<string, SidebarItem> pageItems;
        private string lastPage;
        private readonly object logLock;
        private List<KeyValuePair<string, string>> addresses;
        private readonly List<Image> pictures;
        private readonly Panel settingsView, pagesHost;
        private readonly GlowButton play, updateButton;
        private readonly HomeView home;
        private readonly Curtain curtain;
        private readonly Label status;
        private readonly TextBox game, update, modules, fonts, log;
        private readonly Button setup, downloadDlss, addDlss;
        private readonly ControlsPage controls;
        private bool busy, fading, proFilesWarned, refreshingOnline, preparingServer;
        /// <summary>The outside process Set up waits on; killed when the window closes.</summary>
        private Process toolProcess;
        /// <summary>Disposed when the window closes: the open Set up log.</summary>
        private Stream setupLog;
        private DarkComboBox hostAddress;
        private Button startHosting, stopHosting, signOut;
        private CheckBox listPublicly;
        private Label hostState, inviteCode, onlineState, accountState, joinState;
        private FlowLayoutPanel serverList;
        private TextBox serverAddress, accountId, joinCode;
        private ToggleRow onlineSwitch;

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode mode);

        /// <summary>A choice of the Graphics page (as methodKeys/fgKeys list them, in the same
        /// order) and the library file it needs beside the renderer (null when it needs none).</summary>
        private sealed class Pair {
            public string RendererRelative;
        }

        private static readonly string[] methodKeys = { "off", "fsr1", "fsr3", "dlss" };
        private static readonly string[] methodLabels = { "Off", "AMD FSR 1", "AMD FSR 3.1", "NVIDIA DLSS" };
        private static readonly string[] fgKeys = { "off", "fsr3", "dlssg" };
        private static readonly string[] fgLabels = { "Off", "AMD FSR 3.1 (any GPU)", "NVIDIA DLSS (RTX 40+)" };
        private static readonly Pair[] methodPairs = {
            new Pair(), new Pair(),
            new Pair { RendererRelative = "amd_fidelityfx_vk.dll" },
            new Pair { RendererRelative = "nvngx_dlss.dll" },
        };
        private static readonly Pair[] fgPairs = {
            new Pair(),
            new Pair { RendererRelative = "amd_fidelityfx_vk.dll" },
            new Pair { RendererRelative = "nvngx_dlssg.dll" },
        };

        // Pins NVIDIA's nvngx_dlss.dll 310.9.16 (Hash1K). Its value is not known on this machine,
        // so it stays empty and no file matches: DLSS stays unavailable.
        private const string DlssLibraryHash = "";
        // Pins NVIDIA's nvngx_dlssg.dll 310.9.16 (Hash1K). Its value is not known on this
        // machine, so it stays empty and no file matches.
        private const string DlssgLibraryHash = "";

        /// <summary>The game's config; empty when there is none yet.</summary>
        private Dictionary<string, object> LoadConfig() { return LoadConfig(ConfigPath); }

        private static Dictionary<string, object> LoadConfig(string path) {
            if (!File.Exists(path)) return new Dictionary<string, object>();
            return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>
                ?? new Dictionary<string, object>();
        }

        /// <summary>The raw GPU value of the config under root, or null.</summary>
        private static object GpuSetting(string root, string key) {
            try {
                object section, value;
                var gpu = LoadConfig(Path.Combine(root, "user", "custom_configs", "CUSA03220.json")).TryGetValue("GPU", out section) ? section as Dictionary<string, object> : null;
                return gpu != null && gpu.TryGetValue(key, out value) ? value : null;
            } catch { return null; }
        }

        /// <summary>Writes the config's sections when the config is missing, so the game finds
        /// one. A failure is left for the next start.</summary>
        private void EnsureGT7Defaults() {
            if (File.Exists(ConfigPath)) return;
            var config = new Dictionary<string, object>();
            foreach (string section in new[] { "General", "GPU", "Vulkan", "Input", "Launcher" }) config[section] = new Dictionary<string, object>();
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>The game's own file: from the update first, then the base game; null when
        /// neither has it.</summary>
        private string GameFile(string relative) {
            foreach (string folder in new[] { settings.Update, settings.Game }) {
                if (folder.Length == 0) continue;
                string path = Path.Combine(folder, relative);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>A file of the converted game (root\app0).</summary>
        private bool PackPresent(string relative) {
            return File.Exists(Path.Combine(root, "app0", relative));
        }

        /// <summary>True when the renderer file holds the switch name.</summary>
        private bool RendererReads(string name) {
            try {
                string path = Path.Combine(root, SwitchWalker.RendererFile);
                return File.Exists(path) && Encoding.ASCII.GetString(File.ReadAllBytes(path)).Contains(name + "\0");
            } catch { return false; }
        }

        private bool HdrAllowed() { return ReadSetting("GPU", "hdr_allowed", false); }

        /// <summary>FSR 1 and FSR frame generation are drawn by the renderer itself.</summary>
        private bool FsrInstalled() { return File.Exists(Path.Combine(root, SwitchWalker.RendererFile)); }

        /// <summary>Where the renderer loads the DLSS library from.</summary>
        private string DlssRendererDir() { return Path.Combine(root, "libs"); }

        private bool DlssReady() {
            return Hash1K(Path.Combine(DlssRendererDir(), methodPairs[3].RendererRelative)) == DlssLibraryHash
                && Hash1K(Path.Combine(root, "dlss", methodPairs[3].RendererRelative)) == DlssLibraryHash;
        }

        private bool DlssgReady() {
            return Hash1K(Path.Combine(root, "dlss", fgPairs[2].RendererRelative)) == DlssgLibraryHash;
        }

        /// <summary>SHA-256 of the file's first kilobyte, in lower-case hex; null for a missing or
        /// unreadable file.</summary>
        private static string Hash1K(string path) {
            try {
                byte[] head = new byte[1024];
                int read;
                using (var stream = File.OpenRead(path)) read = stream.Read(head, 0, head.Length);
                return DlssDownload.Sha256(head, read);
            } catch { return null; }
        }

        private static string FileVersion(string path) {
            string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            return string.IsNullOrEmpty(version) ? "(version unknown)" : version.Replace(", ", ".");
        }

        private void SetStatus(string text) {
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), text); return; }
            status.Text = text;
        }

        /// <summary>Draws the control and its visible children over it, for the snapshots: Mono's
        /// DrawToBitmap draws the control alone, where Windows' draws its children too.</summary>
        private static void DrawWhole(Control control, Bitmap bitmap, Rectangle bounds) {
            control.DrawToBitmap(bitmap, bounds);
            if (Type.GetType("Mono.Runtime") == null) return;
            for (int i = control.Controls.Count - 1; i >= 0; i--) {
                Control child = control.Controls[i];
                if (child.Visible) DrawWhole(child, bitmap, new Rectangle(bounds.X + child.Left, bounds.Y + child.Top, child.Width, child.Height));
            }
        }

        /// <summary>Paints the window once it is shown, before the first timer tick.</summary>
        private void PaintStatic() { Refresh(); }

        /// <summary>Lays out the home view's buttons once the window has its size.</summary>
        private void BuildPetals() { home.PerformLayout(); }

        /// <summary>A toggle row bound to one key of the config, saved as it changes.</summary>
        private CheckBox AddOption(TableLayoutPanel panel, string text, string section, string key, bool fallback) {
            var row = new ToggleRow { Text = text, Checked = ReadSetting(section, key, fallback) };
            row.CheckedChanged += delegate {
                try { WriteSetting(section, key, row.Checked); }
                catch (Exception ex) { MessageBox.Show(this, "Could not save the setting: " + ex.Message); }
            };
            panel.Controls.Add(row);
            return row;
        }

        private void AddVideoMemorySetting(TableLayoutPanel panel) {
            var memoryRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 2), WrapContents = false };
            var label = new Label { Text = "Video memory (VRAM)", AutoSize = false, Width = 196, Height = 20, BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) };
            var vram = new DarkComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, FlatStyle = FlatStyle.Flat };
            vram.Items.AddRange(new object[] { "8 GB (minimum)", "12 GB+ (recommended)" });
            int configured = ReadIntSetting("GPU", "vram_gb", 0);
            int effective = configured > 0 ? configured : InstalledVramGb();
            vram.SelectedIndex = effective >= 12 ? 1 : 0;
            Action apply = delegate { WriteSetting("GPU", "vram_gb", vram.SelectedIndex == 1 ? 12 : 8); };
            if (configured == 0) { try { apply(); } catch { } }
            vram.SelectedIndexChanged += delegate { try { apply(); } catch (Exception ex) { MessageBox.Show(this, "Could not save the setting: " + ex.Message); } };
            memoryRow.Controls.Add(label);
            memoryRow.Controls.Add(vram);
            panel.Controls.Add(memoryRow);
        }

        /// <summary>Launcher.check_updates, and a button that checks now.</summary>
        private void AddUpdateSettings(TableLayoutPanel panel) {
            AddOption(panel, "Check for updates when the launcher starts", "Launcher", "check_updates", true);
            var check = new Button { Text = "Check now", AutoSize = true };
            check.Click += delegate { CheckForUpdate(true); };
            panel.Controls.Add(new SettingRow("Updates", check));
        }
    }
}
