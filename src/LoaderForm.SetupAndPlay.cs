using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelvaVel {
    internal partial class LoaderForm : Form, IBackdrop {
        /// <summary>The state RefreshState showed last, so it sets the status only when the state
        /// changes and leaves other messages standing meanwhile.</summary>
        private string shownState;

        /// <summary>The Set up button: converts the Game page's folders (settings keeps them as
        /// they are typed) on a worker thread; its lines go to the log box and the status.</summary>
        private void StartSetup() {
            busy = true;
            RefreshState();
            log.Clear();
            Action<string> show = delegate(string line) {
                BeginInvoke(new Action(delegate { log.AppendText(line + Environment.NewLine); }));
                SetStatus(line);
            };
            new Thread(delegate() {
                string reason = Setup(show);
                if (reason != null) show(reason);
                BeginInvoke(new Action(delegate {
                    busy = false;
                    RefreshState();
                    if (reason != null) MessageBox.Show(this, reason, "Set up");
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>--setup: the same work with the saved folders; progress on standard output,
        /// the reason of a failure on standard error.</summary>
        private int SetupWithoutWindow() {
            string reason = Setup(Console.WriteLine);
            if (reason == null) return 0;
            Console.Error.WriteLine(reason);
            return 1;
        }

        /// <summary>Converts the game, prepares GT7.exe and saves the settings. Every line goes to
        /// logs\setup.log (the open setupLog) and, but for a failure's reason, to show. Returns null
        /// when it succeeded, else the reason it stopped.</summary>
        private string Setup(Action<string> show) {
            Action<string> write = delegate(string line) {
                lock (logLock) {
                    byte[] bytes = Encoding.UTF8.GetBytes(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + line + Environment.NewLine);
                    setupLog.Write(bytes, 0, bytes.Length);
                    setupLog.Flush();
                }
            };
            Action<string> say = delegate(string line) { write(line); show(line); };
            lock (logLock) setupLog = new FileStream(LogFiles.Prepare(root, "setup.log"), FileMode.Create, FileAccess.Write, FileShare.Read);
            try {
                say("Setting up from " + settings.Game + (settings.Update.Length > 0 ? " and " + settings.Update : "") + ".");
                ConvertGame(say);
                say("Preparing GT7.exe...");
                GameExe.Prepare(Exe, GameFile(Path.Combine("sce_sys", "icon0.png")));
                EnsureGT7Defaults();
                settings.Save();
                say("Set up is done. Press Play.");
                return null;
            } catch (Exception e) {
                string reason = e is DumpFileException ? e.Message : "Set up stopped: " + e.Message;
                write(reason);
                return reason;
            } finally {
                lock (logLock) { setupLog.Dispose(); setupLog = null; }
            }
        }

        /// <summary>Makes the converted game under root: the game's files (the update's over the
        /// base game's) in app0, the firmware's modules in user\sys_modules and its fonts in
        /// user\fonts. SELF executables and modules become ELF files. Files already there are kept;
        /// the missing ones are made in a staging folder first and moved in only when all of them
        /// converted, so a bad dump leaves the earlier conversion as it was.</summary>
        private void ConvertGame(Action<string> say) {
            if (settings.Game.Length == 0) throw new Exception("Choose your base game folder (CUSA24769) on the Game page first.");
            foreach (string folder in new[] { settings.Game, settings.Update, settings.Fonts })
                if (folder.Length > 0 && !Directory.Exists(folder)) throw new Exception("There is no folder " + folder + ".");
            if (GameFile("eboot.bin") == null) throw new Exception("There is no eboot.bin in " + settings.Game + ": choose the folder of the decrypted base game.");
            foreach (string module in FirmwareModules)
                if (!File.Exists(Path.Combine(settings.Modules, module + ".sprx")))
                    throw new Exception(module + ".sprx is missing from the system modules folder (" + settings.Modules + ").");

            // where under root -> the file it comes from; later entries replace earlier ones
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Action<string, string> add = delegate(string folder, string under) {
                if (folder.Length == 0) return;
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    files[Path.Combine(under, file.Substring(folder.Length).TrimStart('\\', '/'))] = file;
            };
            add(settings.Game, "app0");
            add(settings.Update, "app0");
            add(settings.Fonts, Path.Combine("user", "fonts"));
            foreach (string module in FirmwareModules.Concat(OptionalFirmwareModules)) {
                string file = Path.Combine(settings.Modules, module + ".sprx");
                if (File.Exists(file)) files[Path.Combine("user", "sys_modules", module + ".sprx")] = file;
            }

            string staging = Path.Combine(root, "setup.partial");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            try {
                Directory.CreateDirectory(staging);
                int converted = 0, copied = 0;
                foreach (var pair in files) {
                    if (File.Exists(Path.Combine(root, pair.Key))) continue;
                    string target = Path.Combine(staging, pair.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string extension = Path.GetExtension(pair.Key).ToLowerInvariant();
                    bool module = extension == ".prx" || extension == ".sprx";
                    if (module || Path.GetFileName(pair.Key).Equals("eboot.bin", StringComparison.OrdinalIgnoreCase)) {
                        say("Converting " + pair.Key + "...");
                        byte[] elf = Self.ToElf(File.ReadAllBytes(pair.Value), pair.Value);
                        // The game's module loader maps only loadable segments, so a module's
                        // RELRO segment becomes one.
                        File.WriteAllBytes(target, module ? Self.RelroToLoad(elf) : elf);
                        converted++;
                    } else {
                        File.Copy(pair.Value, target);
                        copied++;
                    }
                }
                foreach (string file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories)) {
                    string target = Path.Combine(root, file.Substring(staging.Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Move(file, target);
                }
                say("Converted " + converted + " and copied " + copied + " file(s); kept " + (files.Count - converted - copied) + " already there.");
            } finally {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }

        /// <summary>Starts GT7.exe from root once Set up is done, with the log folder, the
        /// launcher's own switches and the Advanced page's variables.</summary>
        private void Play() {
            if (!PackPresent("eboot.bin")) {
                MessageBox.Show(this, "Set up the game first: choose your game's folders on the Game page and press Set up.", "Play");
                ShowSettings("Game", true);
                return;
            }
            if (GameRunning()) { SetStatus("GT7 is already running."); return; }
            try {
                if (!GameExe.IsPrepared(Exe)) GameExe.Prepare(Exe, GameFile(Path.Combine("sce_sys", "icon0.png")));
                settings.Save();
                var start = new ProcessStartInfo(Exe) { UseShellExecute = false, WorkingDirectory = root };
                start.EnvironmentVariables["WELVAVEL_LOG_DIRECTORY"] = LogFiles.PrepareRuntimeLogs(root);
                foreach (var pair in LauncherSwitches()) start.EnvironmentVariables[pair.Key] = pair.Value;
                CustomEnvironment.Apply(start, settings.Env);
                Process.Start(start).Dispose();
                SetStatus("Starting GT7...");
            } catch (Exception e) {
                SetStatus("Could not start GT7: " + e.Message);
                MessageBox.Show(this, "Could not start GT7: " + e.Message, "Play");
            }
            RefreshState();
        }

        /// <summary>The switches of SwitchWalker.LauncherManaged that the pages' settings give
        /// (the log folder aside); a switch whose setting is not in the config is left out.</summary>
        private Dictionary<string, string> LauncherSwitches() {
            object section;
            var gpu = LoadConfig().TryGetValue("GPU", out section) ? section as Dictionary<string, object> : null;
            var switches = new Dictionary<string, string>();
            if (gpu == null) return switches;
            Func<string, object> value = delegate(string key) { object v; return gpu.TryGetValue(key, out v) ? v : null; };
            Func<object, string> text = delegate(object v) {
                return v is bool ? ((bool)v ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture);
            };
            Action<string, string> from = delegate(string name, string key) { if (value(key) != null) switches[name] = text(value(key)); };
            from("SHADGT_FPS_LOCK", "race_fps_lock");
            from("WELVAVEL_AMD_SINGLE_SAMPLE_BARYCENTRIC", "amd_graphics_fix");
            from("WELVAVEL_DLSSG_FRAMES", "dlssg_frames");
            from("WELVAVEL_TEXTURE_LOD_BIAS", "texture_lod_bias");
            from("WELVAVEL_DLSS_TEMPORAL_MIP_EXTRA", "dlss_temporal_mip_extra");
            // Texture detail "Off" turns the temporal mip bias off; otherwise the renderer decides.
            if (true.Equals(value("dlss_temporal_mip_extra_disabled"))) switches["WELVAVEL_DLSS_TEMPORAL_MIP_BIAS"] = "0";
            // "auto" leaves the quality to the renderer (by the window's size).
            if (value("upscale_quality") != null && text(value("upscale_quality")) != "auto") from("WELVAVEL_UPSCALE_QUALITY", "upscale_quality");
            // The cache size is in GB on the page (0 = off); unlimited has no cap at all.
            if (true.Equals(value("driver_cache_unlimited"))) switches["WELVAVEL_DRIVER_CACHE_MAX_MB"] = int.MaxValue.ToString(CultureInfo.InvariantCulture);
            else if (value("driver_cache_gb") is int) switches["WELVAVEL_DRIVER_CACHE_MAX_MB"] = ((int)value("driver_cache_gb") * 1024).ToString(CultureInfo.InvariantCulture);
            // The PS4 Pro mode: any mode but "off" ticks the checkerboard box and makes the game
            // see the Pro; its 4K TV unless the mode is "PS4 Pro, 1080p TV"; the extras when any
            // other box is ticked.
            if (value("ps4_pro_mode") != null) {
                bool neo = true.Equals(value("ps4_pro_checkerboard"));
                bool extras = new[] { "ps4_pro_blur", "ps4_pro_replays60", "ps4_pro_replay_blur", "ps4_pro_garage60", "ps4_pro_lod" }.Any(key => true.Equals(value(key)));
                switches["WELVAVEL_NEO"] = text(neo);
                switches["WELVAVEL_NEO_TV"] = text(neo && text(value("ps4_pro_mode")) != "1080p");
                switches["WELVAVEL_NEO_EXTRAS"] = text(neo && extras);
            }
            return switches;
        }

        /// <summary>True while GT7.exe runs from root.</summary>
        private bool GameRunning() {
            Process[] running = Running("GT7", root);
            foreach (Process p in running) p.Dispose();
            return running.Length > 0;
        }

        /// <summary>The play and set-up state, shown every second.</summary>
        private void RefreshState() {
            setup.Enabled = !busy;
            if (busy) { play.Enabled = false; return; }
            bool running = GameRunning();
            play.Enabled = !running;
            string state = running ? "GT7 is running."
                : PackPresent("eboot.bin") ? "Ready. Press Play."
                : "Set up is needed: choose your game's folders on the Game page and press Set up.";
            if (state != shownState) SetStatus(state);
            shownState = state;
        }
    }
}
