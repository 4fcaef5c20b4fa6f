/*
 * Handles the loader window's graphics and hosting settings. The nested Widgets class reacts to
 * control changes by writing GPU settings through form.WriteSetting, and it turns back picks that
 * cannot work together or lack files, showing a message when it does. It also rewrites the note
 * labels and fills the dlss folder, either by copying files from a chosen folder or by downloading
 * them on a background thread. Flags such as loading, proReverting and proApplying stop handlers
 * from acting again when code sets a control itself. Background work returns to the UI thread
 * through BeginInvoke before it touches any control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WelvaVel
{
    internal partial class LoaderForm : Form, IBackdrop
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the struct matches the native
        /// Win32 MEMORYSTATUSEX for marshaling. By that API's convention, Length must hold the
        /// struct size before the native call fills the rest.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length, MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        /// <summary>
        /// Mirrors the native Win32 DEVMODEW layout. Unicode CharSet makes each ByValTStr field an
        /// inline array of 32 UTF-16 characters, so field order and sizes must not change.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct DevMode
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public ushort SpecVersion, DriverVersion, Size, DriverExtra;
            public uint Fields;
            /// <summary>
            /// In the native struct these position and display fields sit in the display branch of
            /// a union that printers use differently.
            /// </summary>
            public int PositionX, PositionY;
            public uint DisplayOrientation, DisplayFixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public ushort LogPixels;
            public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2;
            public uint PanningWidth, PanningHeight;
        }

        private sealed partial class Widgets
        {
            /// <summary>
            /// Maps the check boxes to a mode index. 0 means none ticked, 1 means only the first, 2
            /// means every box but the first, 3 means all, and 4 means any other mix. With three
            /// boxes, ticking the first and one other gives many = 1 and first = true, which
            /// matches no rule and returns 4. With a single box, many is always 0, so only 0 or 1
            /// can come back.
            /// </summary>
            public int ModeOfProBoxes()
            {
                int many = 0;
                for (int i = 1; i < proBoxes.Length; i++)
                    if (proBoxes[i].Checked) many++;
                bool first = proBoxes[0].Checked;
                if (!first && many == 0) return 0;
                if (first && many == 0) return 1;
                if (!first && many == proBoxes.Length - 1) return 2;
                if (first && many == proBoxes.Length - 1) return 3;
                return 4; // a mixed set
            }

            public void ProModeChanged(object sender, EventArgs e)
            {
                int index = proMode.SelectedIndex;
                // Modes 1 and 3 are the ones that tick proBoxes[0], so they are refused while
                // method is on index 3 and that box is still unticked. proReverting makes the
                // nested handler call, raised by restoring lastPro, skip this check. That inner
                // call records the restored mode and saves it again.
                if (!proReverting && (index == 1 || index == 3) && method.SelectedIndex == 3
                    && !proBoxes[0].Checked)
                {
                    MessageBox.Show(form,
                        "This mode draws the 3200 x 1800 picture, which cannot be used with NVIDIA DLSS: the game already rebuilds that picture itself. Pick another upscaling method first.");
                    proReverting = true;
                    proMode.SelectedIndex = lastPro;
                    proReverting = false;
                    return;
                }
                lastPro = index;
                if (index == 1 || index == 3)
                    proDropUnshownDlss();
                // Math.Max turns a SelectedIndex of -1 (no selection) into key 0, so the array
                // index never goes negative.
                try { form.WriteSetting("GPU", "ps4_pro_mode", proKeys[Math.Max(0, proMode.SelectedIndex)]); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
                proApply();
                proRefresh();
            }

            public bool HasDlssFile(string name)
            {
                return File.Exists(Path.Combine(dlssDir, name));
            }

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so the check reads nvngx_dlss.dll AND ((interposer
            /// AND common AND dlss) OR welvaVel_dlss.dll).
            /// </summary>
            public bool DlssFilesPresent()
            {
                // Upscaling needs nvngx_dlss.dll plus either the full Streamline set (interposer,
                // common, dlss) or welvaVel_dlss.dll on its own.
                return has("nvngx_dlss.dll")
                    && (has("sl.interposer.dll") && has("sl.common.dll") && has("sl.dlss.dll") || has("welvaVel_dlss.dll"));
            }

            public bool DlssgFilesPresent()
            {
                return has("sl.interposer.dll") && has("sl.common.dll")
                    && has("sl.dlss_g.dll") && has("nvngx_dlssg.dll");
            }

            public void SaveUpscaling()
            {
                // While LoadUpscaling sets the controls, any save call is dropped, so reading
                // settings never writes them straight back.
                if (loading) return;
                try
                {
                    int index = method.SelectedIndex;
                    form.WriteSetting("GPU", "fsr_enabled", index == 1 || index == 2);
                    // fsr3_enabled is written only when an FSR method is picked, so switching to
                    // index 0 or 3 keeps the earlier FSR choice for later.
                    if (index == 1 || index == 2) form.WriteSetting("GPU", "fsr3_enabled", index == 2);
                    form.WriteSetting("GPU", "dlss_enabled", index == 3);
                    form.WriteSetting("GPU", "upscale_quality", qualityKeys[Math.Max(0, quality.SelectedIndex)]);
                    form.WriteSetting("GPU", "framegen_enabled", fg.SelectedIndex == 1);
                    form.WriteSetting("GPU", "dlssg_enabled", fg.SelectedIndex == 2);
                    // dlssg_frames is the multiplier index plus one, so index 0 stores 1 and index
                    // 2 stores 3.
                    if (fg.SelectedIndex == 2) form.WriteSetting("GPU", "dlssg_frames", mult.SelectedIndex + 1);
                }
                catch (Exception exception)
                {
                    // Without this the write would die unseen in the event handler.
                    MessageBox.Show(form, "Could not save the setting: " + exception.Message);
                }
            }

            public void RefreshNotes()
            {
                bool dlss = dlssReady();
                bool dlssg = dlssgReady();
                int index = method.SelectedIndex;
                methodNote.Text = index == 2 ? (fsr3Installed ? "Any GPU. Sharper than FSR 1."
                        : "Needs amd_fidelityfx_vk.dll next to GT7.exe.")
                    : index == 1 ? "Any GPU. Light and simple."
                    : index == 0 ? "The picture is stretched to the window as it is."
                    : dlss ? "RTX cards only. The best image."
                    : "RTX cards only. Download the NVIDIA files below first.";
                // Only indexes 2 and 3 take a quality choice. For other methods the quality box is
                // disabled but keeps its index.
                bool scalable = index == 2 || index == 3;
                quality.Enabled = scalable;
                int choice = Math.Max(0, quality.SelectedIndex);
                if (!scalable)
                    qualityNote.Text = index == 1 ? "FSR 1 always scales to the window size." : "Pick FSR 3.1 or DLSS to choose a quality.";
                else if (choice == 0)
                    qualityNote.Text = "1920 x 1080, scaled to the window size (only when the window is bigger).";
                else
                {
                    // Each side of 1920 x 1080 is scaled by the quality factor and rounded. A
                    // factor of 1.5, for example, gives 2880 x 1620.
                    int w = (int)Math.Round(1920 * qualityScales[choice]), h = (int)Math.Round(1080 * qualityScales[choice]);
                    qualityNote.Text = choice == 1 ? "1920 x 1080 at its own size, anti-aliased, then fitted to the window."
                        : "1920 x 1080 -> " + w + " x " + h + ", then fitted to the window. Higher is sharper and costs more GPU.";
                }
                rcas.Visible = index == 1 || index == 2;

                // Texture detail only applies to DLSS upscaling without frame generation.
                bool show = method.SelectedIndex == 3 && detailKnown && fg.SelectedIndex == 0
                    && has("sl.dlss.dll");
                (detail.Parent ?? detailRow).Visible = show;
                detailNote.Visible = show;
                int d = Math.Max(0, detail.SelectedIndex);
                // Formats with at most one decimal using the invariant culture. 1.0 becomes "1
                // level" and 1.585 becomes "1.6 levels".
                Func<double, string> level = value =>
                {
                    string s = value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                    return s + (s == "1" ? " level" : " levels");
                };
                // The log base 2 of the scale counts the doublings of the picture. A scale of 2
                // gives 1, and the Full text adds one more to make "2 levels". Choices 0 and 1
                // count as 0.
                double mapped = choice >= 2 ? Math.Log(qualityScales[choice], 2) : 0;
                if (d == 2)
                    detailNote.Text = "Textures as the game reads them at 1920 x 1080: the softest, nothing added.";
                else if (choice == 1)
                    detailNote.Text = "No effect at the Native quality: DLSS does not enlarge the picture there.";
                else if (d == 0)
                    detailNote.Text = "Textures are read finer, one level for each doubling of the picture by DLSS plus one more, as NVIDIA advises: "
                        + (choice == 0 ? "about 1.4 levels in a 2560 x 1440 window, 2 in a 3840 x 2160 one, none at 1920 x 1080. "
                           : level(mapped + 1) + " at this quality. ")
                        + "The sharpest; fine textures can shimmer in motion. It comes on top of Texture sharpness: with Full, leave that on Game default.";
                else
                    detailNote.Text = "One level less than Full: "
                        + (choice == 0 ? "about 0.4 levels in a 2560 x 1440 window, 1 in a 3840 x 2160 one, none at 1920 x 1080. "
                           : level(mapped) + " at this quality. ")
                        + "A little softer, less shimmer. It comes on top of Texture sharpness.";

                fgNote.Text = fg.SelectedIndex == 0 ? "Off: the game's own frame rate."
                    : fg.SelectedIndex == 1 ? (fsr3Installed ? "About 2x the frames on any GPU." : "Needs amd_fidelityfx_vk.dll next to GT7.exe.")
                    : dlssg ? "Generated frames between game frames. RTX 40 or newer."
                    : "RTX 40 or newer. Download the NVIDIA files above first.";
                (mult.Parent ?? multRow).Visible = fg.SelectedIndex == 2;
                fgAdvice.Visible = fg.SelectedIndex == 2;

                var missing = new System.Collections.Generic.List<string>();
                if (!has("nvngx_dlss.dll")) missing.Add("nvngx_dlss.dll");
                // A missing interposer or common file is listed once as "Streamline". Only when
                // both are there is the upscaling module checked, and either sl.dlss.dll or
                // welvaVel_dlss.dll is enough.
                if (!has("sl.interposer.dll") || !has("sl.common.dll")) missing.Add("Streamline");
                else if (!has("sl.dlss.dll") && !has("welvaVel_dlss.dll")) missing.Add("sl.dlss.dll");
                // sl.dlss_g.dll is listed only when the interposer exists, so a missing Streamline
                // is not reported twice.
                if (!has("sl.dlss_g.dll") && has("sl.interposer.dll")) missing.Add("sl.dlss_g.dll");
                if (!has("nvngx_dlssg.dll")) missing.Add("nvngx_dlssg.dll");
                // Counts as fresh only when none of the three main files exists. In that case the
                // version line is replaced by the not-installed text.
                bool fresh = !has("nvngx_dlss.dll") && !has("sl.interposer.dll") && !has("nvngx_dlssg.dll");
                dlssStatus.Text = fresh
                    ? "NVIDIA DLSS files: not installed. JaldaRia does not include them; the button downloads NVIDIA's own signed files from NVIDIA's GitHub."
                    : "NVIDIA DLSS files: "
                      + (has("nvngx_dlss.dll") ? "DLSS " + FileVersion(Path.Combine(dlssDir, "nvngx_dlss.dll")) : "no DLSS")
                      + ", " + (has("sl.interposer.dll") ? "Streamline " + FileVersion(Path.Combine(dlssDir, "sl.interposer.dll")) : "no Streamline")
                      + (missing.Count == 0 ? ". Ready." : ". Missing: " + string.Join(", ", missing) + ".");
                proDlssRefresh();
            }

            public void LoadUpscaling()
            {
                // Any change handler raised by the SelectedIndex assignments below sees loading
                // set. It therefore skips the refusal dialogs, and save does nothing.
                loading = true;
                bool chosenDlss = form.ReadSetting("GPU", "dlss_enabled", false) && dlssReady();
                bool chosenFsr = form.ReadSetting("GPU", "fsr_enabled", false);
                // A stored DLSS or FSR 3 choice whose files are now missing falls back at load
                // time. For example, fsr_enabled true with FSR 3 stored but no library gives index
                // 1, and DLSS stored without ready files gives 0 unless FSR is also stored.
                method.SelectedIndex = chosenDlss ? 3
                    : !chosenFsr ? 0
                    : form.ReadSetting("GPU", "fsr3_enabled", true) && fsr3Installed ? 2 : 1;
                bool chosenDlssg = form.ReadSetting("GPU", "dlssg_enabled", false) && dlssgReady();
                fg.SelectedIndex = chosenDlssg ? 2
                    : form.ReadSetting("GPU", "framegen_enabled", false) && fsr3Installed ? 1 : 0;
                loading = false;
                refresh();
            }

            public void Load()
            {
                load();
            }

            public void MethodChanged(object sender, EventArgs e)
            {
                // Picks whose files are absent are refused and the last accepted index is
                // restored. Setting SelectedIndex runs this handler again with that older index.
                if (!loading && ((method.SelectedIndex == 3 && !dlssReady()) || (method.SelectedIndex == 2 && !fsr3Installed)))
                {
                    MessageBox.Show(form, method.SelectedIndex == 3
                        ? "DLSS needs NVIDIA's files. Use \"Download NVIDIA DLSS\" first (RTX cards only)."
                        : "FSR 3.1 needs amd_fidelityfx_vk.dll next to GT7.exe.");
                    method.SelectedIndex = Math.Max(0, lastMethod);
                    return;
                }
                // The clash with the ticked 3200 x 1800 box is checked only when moving into index
                // 3 from another method. A method already on 3 is not refused again.
                if (!loading && method.SelectedIndex == 3 && lastMethod != 3 && proBoxes[0].Checked)
                {
                    MessageBox.Show(form,
                        "NVIDIA DLSS cannot be used with the PS4 Pro 3200 x 1800 picture: the game already rebuilds that picture itself. In PS4 Pro mode, pick \"PS4 (no Pro mode)\" or \"PS4 Pro, 1080p TV\" first, or untick the 3200 x 1800 box.");
                    method.SelectedIndex = Math.Max(0, lastMethod);
                    return;
                }
                lastMethod = method.SelectedIndex;
                save();
                refresh();
            }

            public void QualityChanged(object sender, EventArgs e)
            {
                save();
                refresh();
            }

            public void DetailChanged(object sender, EventArgs e)
            {
                // Saves the texture detail key and then refreshes the notes. No loading check is
                // made here.
                try { form.WriteSetting("GPU", "dlss_texture_detail", detailKeys[Math.Max(0, detail.SelectedIndex)]); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
                refresh();
            }

            public void FrameGenerationChanged(object sender, EventArgs e)
            {
                // Works the same way as MethodChanged: a missing-file pick is turned back to
                // lastFg, and the nested handler call that this raises records it.
                if (!loading && ((fg.SelectedIndex == 2 && !dlssgReady()) || (fg.SelectedIndex == 1 && !fsr3Installed)))
                {
                    MessageBox.Show(form, fg.SelectedIndex == 2
                        ? "DLSS frame generation needs NVIDIA's files. Use \"Download NVIDIA DLSS\" first (RTX 40 or newer)."
                        : "FSR frame generation needs amd_fidelityfx_vk.dll next to GT7.exe.");
                    fg.SelectedIndex = Math.Max(0, lastFg);
                    return;
                }
                lastFg = fg.SelectedIndex;
                save();
                refresh();
            }

            public void MultiplierChanged(object sender, EventArgs e)
            {
                save();
            }

            public void AddDlssClick(object sender, EventArgs e)
            {
                // The process handles are disposed straight away because only their count is
                // needed. The files are not changed while the game runs.
                Process[] running = Process.GetProcessesByName("GT7");
                bool gameRunning = running.Length > 0;
                foreach (Process p in running) p.Dispose();
                if (gameRunning) { MessageBox.Show(form, "Close GT7 before adding or replacing the DLSS files."); return; }
                using (var picker = new FolderBrowserDialog
                {
                    Description = "Pick the folder with your NVIDIA DLSS files: nvngx_dlss.dll and Streamline's sl.*.dll "
                        + "for upscaling; for frame generation also nvngx_dlssg.dll and NvLowLatencyVk.dll (from NVIDIA's DLSS and Streamline SDKs)."
                })
                {
                    if (picker.ShowDialog(form) != System.Windows.Forms.DialogResult.OK) return;
                    string[] names = { "nvngx_dlss.dll", "nvngx_dlssg.dll", "sl.interposer.dll", "sl.common.dll",
                        "sl.dlss.dll", "sl.dlss_g.dll", "sl.reflex.dll", "sl.pcl.dll", "NvLowLatencyVk.dll" };
                    int copied = 0;
                    try
                    {
                        Directory.CreateDirectory(dlssDir);
                        foreach (string name in names)
                        {
                            // Searches the picked folder and all its subfolders and takes the
                            // first match for each name. A name with no match is skipped, not
                            // treated as an error.
                            string[] found = Directory.GetFiles(picker.SelectedPath, name, SearchOption.AllDirectories);
                            if (found.Length == 0) continue;
                            if (name == "nvngx_dlss.dll") InstallDlssLibrary(found[0], dlssDir);
                            else File.Copy(found[0], Path.Combine(dlssDir, name), true);
                            // copied counts names installed. After an exception the loop stops, so
                            // the summary below reports only the files copied before the failure.
                            copied++;
                        }
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(form, "Could not copy the DLSS files: " + exception.Message);
                    }
                    refreshDlss();
                    MessageBox.Show(form, copied == 0 ? "No DLSS files were found in that folder."
                        : "Copied " + copied + " DLSS file(s) into the dlss folder.");
                }
            }

            public void DownloadDlssClick(object sender, EventArgs e)
            {
                Process[] running = Process.GetProcessesByName("GT7");
                bool gameRunning = running.Length > 0;
                foreach (Process p in running) p.Dispose();
                if (gameRunning) { MessageBox.Show(form, "Close GT7 before downloading the DLSS files."); return; }
                if (MessageBox.Show(form,
                        "Download NVIDIA DLSS 310.9.16 and Streamline 2.14.16 (about 70 MB) into the dlss folder?\n\nFrom: NVIDIA's own GitHub repositories (github.com/NVIDIA/DLSS and github.com/NVIDIA-RTX/Streamline). JaldaRia does not ship these files.\n\nChecks: each file must match a pinned SHA-256 hash and carry NVIDIA Corporation's digital signature, or it is not used.\n\nNeeds an NVIDIA RTX card (frame generation: RTX 40 or newer). The files are NVIDIA's, under NVIDIA's licenses (see dlss\\NVIDIA-NOTICE.txt).",
                        "Download NVIDIA DLSS", MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK) return;
                // busy is set before the thread starts, and cleared only on the UI thread in
                // DownloadDlssFiles, so the form's state stays locked for the whole download.
                form.busy = true;
                form.RefreshState();
                form.status.Text = "Downloading the NVIDIA DLSS files...";
                // A background thread does not keep the process alive if the window closes during
                // the download.
                new System.Threading.Thread(DownloadDlssFiles) { IsBackground = true }.Start();
            }

            public void SharpnessHintPaint(object sender, PaintEventArgs e)
            {
                // Height - 1 is the last visible pixel row, so the separator line sits on the
                // label's bottom edge.
                using (var pen = new Pen(Dark.Line)) e.Graphics.DrawLine(pen, 0, sharpnessHint.Height - 1, sharpnessHint.Width, sharpnessHint.Height - 1);
            }

            public void SharpnessChanged(object sender, EventArgs e)
            {
                // Stores the value at the selected index, not the index itself. An out-of-range
                // index throws inside the try and appears in the message box.
                try { form.WriteSetting("GPU", "texture_lod_bias", sharpnessValues[sharpness.SelectedIndex]); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void CacheSizeChanged(object sender, EventArgs e)
            {
                // NumericUpDown.Value is a decimal, and the cast to int drops any fraction.
                try { form.WriteSetting("GPU", "driver_cache_gb", (int)cacheSize.Value); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void CacheUnlimitedChanged(object sender, EventArgs e)
            {
                cacheSize.Enabled = !cacheUnlimited.Checked;
                try { form.WriteSetting("GPU", "driver_cache_unlimited", cacheUnlimited.Checked); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void FpsLockChanged(object sender, EventArgs e)
            {
                // Index 1 stores 60. Every other index, including -1, stores 30.
                try { form.WriteSetting("GPU", "race_fps_lock", fpsLock.SelectedIndex == 1 ? 60 : 30); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void BatchChanged(object sender, EventArgs e)
            {
                try { form.WriteSetting("GPU", "compile_batch_ms", batchValues[batch.SelectedIndex]); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void CompileModeChanged(object sender, EventArgs e)
            {
                // The batch time is editable only in compile mode 0, but its stored value is kept
                // in the other modes.
                batch.Enabled = mode.SelectedIndex == 0;
                try { form.WriteSetting("GPU", "compile_mode", mode.SelectedIndex); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void LogLevelChanged(object sender, EventArgs e)
            {
                // -1 would index before the start of LogFiles.Levels, so a cleared selection
                // changes nothing.
                if (logLevel.SelectedIndex < 0) return;
                form.settings.StdoutLevel = LogFiles.Levels[logLevel.SelectedIndex];
                try { form.settings.Save(); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the logging level: " + exception.Message); }
            }

            // Hiding Advanced hides the whole Advanced page, and a page open when it
            // disappears gives way to About.
            public void ShowAdvancedPage(bool on)
            {
                form.pageItems["Advanced"].Visible = on;
                if (!on && advancedPanel.Visible) form.ShowSettings("About", false);
            }

            public void AdvancedShownChanged(object sender, EventArgs e)
            {
                // The choice is stored in settings before the page is shown or hidden, and it is
                // saved even if changing the page fails.
                form.settings.ShowAdvanced = advancedShown.Checked;
                showAdvanced(advancedShown.Checked);
                try { form.settings.Save(); }
                catch (Exception exception) { MessageBox.Show(form, "Could not save the setting: " + exception.Message); }
            }

            public void WindowShown(object sender, EventArgs e)
            {
                // Focus goes to the play button when it is enabled, otherwise to gear. The update
                // check runs unless check_updates is set to false.
                form.ActiveControl = form.play.Enabled ? form.play : gear;
                if (form.ReadSetting("Launcher", "check_updates", true)) form.CheckForUpdate(false);
            }

            public void WindowClosed(object sender, FormClosedEventArgs e)
            {
                // Disposing stateTimer stops its ticks from reaching a window that has closed.
                stateTimer.Dispose();
            }

            /// <summary>
            /// Runs on the worker thread started by DownloadDlssClick. Progress text and the final
            /// steps go back to the UI thread through BeginInvoke, which returns at once, so this
            /// thread never waits for the UI.
            /// </summary>
            public void DownloadDlssFiles()
            {
                string message;
                int copied;
                try
                {
                    // Each progress text from Install is posted to the UI thread to update
                    // dlssStatus. Install returns how many files it wrote, and 0 is reported as
                    // already up to date.
                    copied = DlssDownload.Install(dlssDir, text =>
                        form.BeginInvoke((Action)(() => dlssStatus.Text = text)));
                    message = copied == 0 ? "The NVIDIA DLSS files were already up to date."
                        : "Downloaded and checked " + copied + " NVIDIA DLSS file(s).";
                }
                catch (Exception exception) { message = "Could not download the DLSS files: " + exception.Message; }
                // This runs after success and after failure alike, so busy is always cleared and
                // the form's controls unlock.
                form.BeginInvoke((Action)(() =>
                {
                    form.busy = false;
                    form.RefreshState();
                    refreshDlss();
                    MessageBox.Show(form, message);
                }));
            }

            /// <summary>
            /// Carries the same end-of-download steps as DownloadDlssFiles as separate members,
            /// with message set before Finish is called.
            /// </summary>
            internal sealed class DownloadProgress
            {
                public LoaderForm.Widgets widgets;
                public string message;

                public void ShowProgress(string text)
                {
                    widgets.form.BeginInvoke((Action)(() => widgets.dlssStatus.Text = text));
                }

                /// <summary>
                /// Touches controls and clears busy, so it has to run on the UI thread.
                /// </summary>
                public void Finish()
                {
                    widgets.form.busy = false;
                    widgets.form.RefreshState();
                    widgets.refreshDlss();
                    MessageBox.Show(widgets.form, message);
                }

                /// <summary>
                /// Holds one progress text. Show writes it to dlssStatus directly, so it must be
                /// called on the UI thread.
                /// </summary>
                internal sealed class ProgressText
                {
                    public LoaderForm.Widgets.DownloadProgress download;
                    public LoaderForm.Widgets widgets;
                    public string text;

                    public void Show()
                    {
                        widgets.dlssStatus.Text = text;
                    }
                }
            }
        }

        private sealed class PageLink
        {
            public LoaderForm.Widgets widgets;
            public string page;

            /// <summary>
            /// Opens the settings page named in page, with true as the second argument.
            /// </summary>
            public void Open(object sender, EventArgs e)
            {
                widgets.form.ShowSettings(page, true);
            }
        }

        private sealed class ProBox
        {
            public LoaderForm.Widgets widgets;
            public CheckBox changed;

            /// <summary>
            /// Returns at once while proApplying is set, so a box changed by code does not start
            /// this logic again.
            /// </summary>
            public void CheckedChanged(object sender, EventArgs e)
            {
                if (widgets.proApplying)
                    return;
                if (ReferenceEquals(changed, widgets.proBoxes[0]) && changed.Checked && widgets.method.SelectedIndex == 3)
                {
                    // The 3200 x 1800 picture cannot be combined with NVIDIA DLSS.
                    widgets.proApplying = true;
                    // Unticking here raises this handler again. The proApplying flag set just
                    // above makes that nested call return early.
                    changed.Checked = false;
                    widgets.proApplying = false;
                    MessageBox.Show(widgets.form,
                        "The 3200 x 1800 picture cannot be used with NVIDIA DLSS: the game already rebuilds that picture itself. Pick another upscaling method first.");
                    return;
                }
                if (ReferenceEquals(changed, widgets.proBoxes[0]) && changed.Checked)
                    widgets.proDropUnshownDlss();
                // Changing the mode index raises ProModeChanged, which saves and refreshes. When
                // the mode is unchanged, only a refresh runs. For example, with three boxes,
                // ticking the first while both others are ticked moves mode 2 to 3.
                int found = widgets.proModeOfBoxes();
                if (found != widgets.proMode.SelectedIndex)
                    widgets.proMode.SelectedIndex = found;
                else
                    widgets.proRefresh();
            }
        }

        // Starts shadNet and this computer's own server when nothing is running
        // yet, then points the game at both. Runs off the UI thread; finishes on it.
        private sealed class HostingWorker
        {
            public string id;
            public string shadnetExe;
            public string serverExe;
            public string address;
            /// <summary>
            /// When true, address is passed to UseServer. Otherwise null is passed.
            /// </summary>
            public bool vpn;
            public LoaderForm form;
            public Action done;

            /// <summary>
            /// Refreshes the online state and then starts hosting again with the same done
            /// callback.
            /// </summary>
            public void StartAgain()
            {
                form.RefreshOnline();
                form.StartHosting(done);
            }

            public void Run()
            {
                string problem = null;
                try
                {
                    // Only the number of matching processes is needed, so the handles are disposed
                    // right away.
                    Process[] shadnet = Running("shadnet", form.ShadNetFolder);
                    foreach (Process p in shadnet) p.Dispose();
                    if (shadnet.Length == 0)
                    {
                        form.EnsureShadNetKeys();
                        string leftover = Path.Combine(form.ShadNetFolder, "worlds.cfg.running");
                        // This leftover file is removed only when no shadnet process is running,
                        // before a new one is started.
                        if (File.Exists(leftover)) File.Delete(leftover);
                        Process.Start(new ProcessStartInfo(shadnetExe)
                        {
                            WorkingDirectory = form.ShadNetFolder,
                            WindowStyle = ProcessWindowStyle.Minimized
                        }).Dispose();
                    }
                    // The next steps depend on port 31313 answering. If the wait fails, the error
                    // goes into problem.
                    if (!OnlinePlay.WaitForPort(31313, 20))
                        throw new InvalidOperationException("shadNet did not start (see its window).");
                    foreach (Process old in Running("WelvaVelServer", form.ServerFolder))
                    {
                        // A server that is already exiting or cannot be killed is ignored. The
                        // wait lasts at most 3000 ms before the new server starts.
                        try { old.Kill(); old.WaitForExit(3000); } catch (Exception) { }
                        old.Dispose();
                    }
                    string eboot = form.GameFile("eboot.bin");
                    // --list is added only when public listing is ticked, with each double quote
                    // in id escaped by a backslash. --gt7-eboot is added only when GameFile finds
                    // eboot.bin.
                    ProcessStartInfo serverInfo = new ProcessStartInfo(serverExe,
                            "--data \"" + form.ServerData + "\" --invite " + form.InviteToken()
                            + " --shadnet \"" + form.ShadNetFolder + "\" --require-pass"
                            + (form.listPublicly.Checked ? " --list \"" + id.Replace("\"", "\\\"") + "\"" : "")
                            + (eboot != null ? " --gt7-eboot \"" + eboot + "\"" : ""));
                    serverInfo.WorkingDirectory = form.ServerFolder;
                    serverInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    Process.Start(serverInfo).Dispose();
                    if (!OnlinePlay.WaitForPort(7890, 15))
                        throw new InvalidOperationException("WelvaVelServer did not start (see its window).");
                    // The account's own password is saved, so a returning player keeps
                    // the same identity.
                    string savedPassword = OnlinePlay.StoredPassword(form.root, id);
                    // Sends a join request to the local server. The stored password is added only
                    // when one exists, and it is URL-escaped like the id.
                    Dictionary<string, object> reply = OnlinePlay.Get("http://127.0.0.1:" + 7890 + "/welvavel/invite/join?token=" + form.InviteToken()
                            + "&online=" + Uri.EscapeDataString(id) + "&secret=" + OnlinePlay.Secret(form.root)
                            + "&pass=" + OnlinePlay.FreshPass(form.root)
                            + (savedPassword != null ? "&password=" + Uri.EscapeDataString(savedPassword) : ""), 15000);
                    // The result field is compared as the exact text "True". Anything else throws
                    // with the server's own message.
                    if (OnlinePlay.Text(reply, "result") != "True")
                        throw new InvalidOperationException(OnlinePlay.Text(reply, "message"));
                    // The password the server returns is stored against the account before the
                    // game is pointed at both local servers.
                    OnlinePlay.SetAccount(form.root, id, OnlinePlay.Text(reply, "password"));
                    form.UseShadNet("127.0.0.1");
                    form.UseServer(id, "127.0.0.1:" + 7890, vpn ? address : null);
                }
                catch (Exception exception) { problem = exception.Message; }
                // Runs on the UI thread after success and after failure. It re-enables the start
                // button and clears preparingServer, shows a dialog only when a done callback was
                // given, and calls done only on success.
                form.BeginInvoke((Action)(() =>
                {
                    form.startHosting.Enabled = true;
                    form.RefreshOnline();
                    form.ShowInviteCode();
                    form.preparingServer = false;
                    if (problem != null)
                    {
                        form.hostState.Text = "Could not start hosting: " + problem;
                        if (done != null) MessageBox.Show(form, form.hostState.Text);
                        return;
                    }
                    form.SetStatus("Hosting. Send friends the invite code, then press Play online.");
                    if (done != null) done();
                }));
            }

            /// <summary>
            /// Performs the same closing steps as Run's final UI-thread block, with the error held
            /// in problem. Like that block, it must run on the UI thread.
            /// </summary>
            internal sealed class HostingOutcome
            {
                public LoaderForm.HostingWorker worker;
                public string problem;

                public void Show()
                {
                    worker.form.startHosting.Enabled = true;
                    worker.form.RefreshOnline();
                    worker.form.ShowInviteCode();
                    worker.form.preparingServer = false;
                    if (problem != null)
                    {
                        worker.form.hostState.Text = "Could not start hosting: " + problem;
                        if (worker.done != null) MessageBox.Show(worker.form, worker.form.hostState.Text);
                        return;
                    }
                    worker.form.SetStatus("Hosting. Send friends the invite code, then press Play online.");
                    if (worker.done != null) worker.done();
                }
            }
        }
    }
}
