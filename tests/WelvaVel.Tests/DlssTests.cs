/*
 * Drives the launcher's Graphics page through the Launcher harness and checks the DLSS controls,
 * the status line, folder import, download and install checks. Private widgets are reached by
 * reflection: Part reads public fields of the object held in the form's "graphics" field, and
 * Notes walks a combo box to collect each choice's note. Tests that need a saved config open
 * through OpenWith, which cleans the root, writes the config, then opens without cleaning so the
 * file survives. Dispose removes the renderer copy under libs and the temporary pick folder after
 * every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>The Graphics page's notes and the NVIDIA DLSS files (issue 7).</summary>
    public class DlssTests : IDisposable
    {
        static readonly string Dlss = Path.Combine(Launcher.Root, "dlss");
        static readonly string RendererCopy = Path.Combine(Launcher.Root, "libs", "nvngx_dlss.dll");
        static readonly string Config = Path.Combine(Launcher.Root, "user", "custom_configs", "CUSA03220.json");
        /// <summary>
        /// Source folder for folder imports and for the Hash1K files; Dispose deletes it
        /// recursively.
        /// </summary>
        readonly string picked = Path.Combine(Path.GetTempPath(), "welvavel-dlss-pick");

        public void Dispose()
        {
            File.Delete(RendererCopy);
            if (Directory.Exists(picked)) Directory.Delete(picked, true);
        }

        /// <summary>A widget of the Graphics page (the form's closure object holds them).</summary>
        static T Part<T>(Launcher l, string name)
        {
            // A widget name that does not match a public field makes GetField return null, and the
            // next line then throws.
            object graphics = l.Get<object>("graphics");
            return (T)graphics.GetType().GetField(name).GetValue(graphics);
        }

        /// <summary>Picks the folder in the next folder dialog.</summary>
        static void PickFolder(Launcher l, string folder)
        {
            l.Dialog = dialog =>
            {
                // Only a folder dialog's wrapper carries a private owner field holding a
                // FolderBrowserDialog; message boxes give null here and fall through to the
                // harness, which records their text.
                var owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as FolderBrowserDialog;
                if (owner == null) return false;
                owner.SelectedPath = folder;
                // Setting DialogResult ends the modal loop as if OK were pressed, so the launcher
                // then reads SelectedPath.
                dialog.DialogResult = DialogResult.OK;
                return true;
            };
        }

        /// <summary>Each choice's note, in order of the choices.</summary>
        static List<string> Notes(Launcher l, string list, string note)
        {
            var combo = Part<ComboBox>(l, list);
            var notes = new List<string>();
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Selecting an index raises the combo's change handler, and the short pump lets
                // the note label update before its text is read. The combo is left on its last
                // choice.
                combo.SelectedIndex = i;
                Launcher.Pump(20);
                notes.Add(Part<Label>(l, note).Text);
            }
            return notes;
        }

        [Fact]
        public void EachChoiceShowsItsNoteAndWithoutFilesTheStatusSaysNotInstalled()
        {
            using (var l = new Launcher())
            {
                l.Form.ShowSettings("Graphics", false);
                Assert.StartsWith("NVIDIA DLSS files: not installed.", Part<Label>(l, "dlssStatus").Text);
                List<string> method = Notes(l, "method", "methodNote");
                // Four distinct notes means no two method choices share a note; index 3 is the
                // download choice.
                Assert.Equal(4, method.Distinct().Count());
                Assert.Contains("Download the NVIDIA files", method[3]);
                Assert.Equal(6, Notes(l, "quality", "qualityNote").Distinct().Count());
                Assert.Equal(3, Notes(l, "fg", "fgNote").Distinct().Count());
                // Notes left frame generation on its last choice; resetting it keeps that choice
                // out of the texture detail checks below.
                Part<ComboBox>(l, "fg").SelectedIndex = 0;
                // Texture detail shows with DLSS and Streamline's sl.dlss.dll.
                Directory.CreateDirectory(Dlss);
                // Puts sl.dlss.dll in the dlss folder so texture detail can appear once method 3
                // and quality 2 are chosen.
                File.WriteAllText(Path.Combine(Dlss, "sl.dlss.dll"), "stand-in");
                Part<ComboBox>(l, "method").SelectedIndex = 3;
                Part<ComboBox>(l, "quality").SelectedIndex = 2;
                Assert.Equal(3, Notes(l, "detail", "detailNote").Distinct().Count());
                Assert.True(Part<Label>(l, "detailNote").Visible);
            }
        }

        /// <summary>Opens the window on this config's GPU section.</summary>
        static Launcher OpenWith(string gpu)
        {
            // Clean runs here because the Launcher below opens with clean false, which keeps the
            // config written next.
            Launcher.Clean();
            Directory.CreateDirectory(Path.GetDirectoryName(Config));
            // The fragment becomes the GPU object's body, e.g. "\"hdr_allowed\":true" gives
            // {"GPU":{"hdr_allowed":true}}.
            File.WriteAllText(Config, "{\"GPU\":{" + gpu + "}}");
            var l = new Launcher(false);
            l.Form.ShowSettings("Graphics", false);
            return l;
        }

        [Fact]
        public void SavedDlssFrameGenerationComesBackWithoutDlssUpscaling()
        {
            // as save writes DLSS frame generation with no upscaling, NVIDIA's files in place
            using (var l = OpenWith("\"dlss_upscaling\":true,\"register_render_scaling\":true,\"fsr3_interpolation\":false,\"dlssg_enabled\":true"))
            {
                // dlss_upscaling is true in the saved config, yet together with dlssg_enabled it
                // must read back as no upscaling plus DLSS frame generation.
                Assert.Equal("Off", Part<ComboBox>(l, "method").Text);
                Assert.Equal("NVIDIA DLSS (RTX 40+)", Part<ComboBox>(l, "fg").Text);
            }
        }

        [Fact]
        public void ProModeRefusedKeepsHdrAndTheCheckerboardBesideDlssWarnsInItsSection()
        {
            using (var l = OpenWith("\"hdr_allowed\":true"))
            {
                // the 1080p TV preset before Set up made the PS4 Pro files
                l.All(l.Get<Dictionary<string, Panel>>("pages")["Graphics"]).OfType<ComboBox>().First(c => c.Items.Contains("PS4 Pro, 1080p TV")).SelectedIndex = 2;
                Assert.Contains("run Set up first", Assert.Single(l.Messages));
                Assert.True(l.Find<ToggleRow>("HDR output", "Graphics").Checked);
                Assert.True((bool)l.Call("ReadSetting", "GPU", "hdr_allowed", false));

                Part<ComboBox>(l, "method").SelectedIndex = 3;
                l.Find<ToggleRow>("3200 x 1800 with the game's own checkerboard and its 4K interface", "Graphics").Checked = true;
                // With DLSS as the method and the checkerboard toggle on, the label starting with
                // this text must become visible.
                Assert.True(l.All().OfType<Label>().First(t => t.Text.StartsWith("The 3200 x 1800 picture and NVIDIA DLSS")).Visible);
            }
        }

        [Fact]
        public void AddFromAFolderCopiesTheNamedFilesFromNestedFolders()
        {
            // A versioned file stands in for NVIDIA's, so the status shows a version.
            string versioned = typeof(DlssTests).Assembly.Location;
            string version = FileVersionInfo.GetVersionInfo(versioned).FileVersion;
            Directory.CreateDirectory(Path.Combine(picked, "sdk", "lib", "rel"));
            Directory.CreateDirectory(Path.Combine(picked, "streamline", "bin"));
            File.Copy(versioned, Path.Combine(picked, "sdk", "lib", "rel", "nvngx_dlss.dll"));
            File.Copy(versioned, Path.Combine(picked, "streamline", "bin", "sl.interposer.dll"));
            File.WriteAllText(Path.Combine(picked, "streamline", "bin", "sl.common.dll"), "stand-in");
            // readme.txt is not one of the named files, so it is not copied; the count of 3 below
            // excludes it.
            File.WriteAllText(Path.Combine(picked, "streamline", "readme.txt"), "not named");
            using (var l = new Launcher())
            {
                PickFolder(l, picked);
                l.Click("Add from a folder...", "Graphics");
                Assert.Equal(new[] { "Copied 3 DLSS file(s) into the dlss folder." }, l.Messages);
                // The files are found in nested folders but land flat in the dlss folder. Sorting
                // makes the comparison independent of enumeration order.
                Assert.Equal(new[] { "nvngx_dlss.dll", "sl.common.dll", "sl.interposer.dll" }, Directory.GetFiles(Dlss).Select(Path.GetFileName).OrderBy(n => n));
                Assert.True(File.Exists(RendererCopy));
                // Both versions come from the two versioned copies. sl.common.dll, written as
                // text, adds no version, and the three names not supplied are listed as missing.
                Assert.Equal("NVIDIA DLSS files: DLSS " + version + ", Streamline " + version + ". Missing: sl.dlss.dll, sl.dlss_g.dll, nvngx_dlssg.dll.",
                    Part<Label>(l, "dlssStatus").Text);

                PickFolder(l, picked);
                // Deleting both subfolders leaves the picked folder empty, readme included, so the
                // second import finds nothing.
                Directory.Delete(Path.Combine(picked, "sdk"), true);
                Directory.Delete(Path.Combine(picked, "streamline"), true);
                l.Click("Add from a folder...", "Graphics");
                Assert.Equal("No DLSS files were found in that folder.", l.Messages.Last());
            }
        }

        [Fact]
        public void DownloadChecksEachFileAndInstallsNothingThatDoesNotMatch()
        {
            using (var l = new Launcher())
            {
                l.Click("Download NVIDIA DLSS 310.9.16", "Graphics");
                // The first message is the confirmation, answered with the harness default OK,
                // which starts the download.
                Assert.StartsWith("Download NVIDIA DLSS 310.9.16 and Streamline 2.14.16", l.Messages[0]);
                // The download's outcome arrives after the click returns, so the test pumps until
                // the second message appears, for up to ten seconds.
                Assert.True(Launcher.WaitFor(() => l.Messages.Count == 2));
                // The reported hash is that of the bytes StandIn builds for nvngx_dlss.dll, which
                // differ from the pinned value.
                Assert.Equal("Could not download the DLSS files: nvngx_dlss.dll does not match its pinned SHA-256 (it has "
                    + Sha256(StandIn("nvngx_dlss.dll")) + "). Nothing was installed.", l.Messages[1]);
                // The dlss folder may exist but must hold no file after a refused download.
                Assert.False(Directory.Exists(Dlss) && Directory.GetFiles(Dlss).Length > 0);
                Assert.False(File.Exists(RendererCopy));
                Assert.False(l.Get<bool>("busy"));
            }
        }

        [Theory]
        [InlineData("Add from a folder...", "Close GT7 before adding or replacing the DLSS files.")]
        [InlineData("Download NVIDIA DLSS 310.9.16", "Close GT7 before downloading the DLSS files.")]
        public void RefusedWhileTheGameRuns(string button, string said)
        {
            using (var l = new Launcher())
            using (var game = Process.Start(Path.Combine(Launcher.Root, "GT7.exe")))
            {
                try
                {
                    // The process may not yet be listed by name when Process.Start returns, so the
                    // click waits until it is.
                    Assert.True(Launcher.WaitFor(() => Process.GetProcessesByName("GT7").Length > 0));
                    l.Click(button, "Graphics");
                    Assert.Equal(new[] { said }, l.Messages);
                    // The refusal comes before any file work, so the dlss folder is never created.
                    Assert.False(Directory.Exists(Dlss));
                }
                finally { game.Kill(); game.WaitForExit(3000); }
            }
        }

        [Fact]
        public void Hash1KHashesTheFirstKilobyteAndNothingForAMissingOrUnreadableFile()
        {
            var hash1K = typeof(LoaderForm).GetMethod("Hash1K", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string> hash = path => (string)hash1K.Invoke(null, new object[] { path });
            Directory.CreateDirectory(picked);
            // 3000 bytes cycling 0 to 255 through the byte cast, well past the 1024 that get
            // hashed.
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            string a = Path.Combine(picked, "a.dll"), b = Path.Combine(picked, "b.dll");
            File.WriteAllBytes(a, data);
            // Flips one bit at offset 2000, past the first kilobyte, so b differs from a only
            // where Hash1K does not look and both hashes match.
            data[2000] ^= 1;
            File.WriteAllBytes(b, data);
            Assert.Equal(Sha256(data.Take(1024).ToArray()), hash(a));
            Assert.Equal(hash(a), hash(b));
            Assert.Null(hash(Path.Combine(picked, "missing.dll")));
            // A directory cannot be read as a file, so it gets null just like a missing path.
            Assert.Null(hash(picked));
        }

        [Fact]
        public void FilesAlreadyThereCountOnlyWhenTheyMatchTheirPins()
        {
            // The stand-in archives' own files, already in place: not NVIDIA's, so not taken as
            // installed, fetched again and refused.
            Launcher.Clean();
            Directory.CreateDirectory(Dlss);
            // Nine files, each holding the bytes StandIn makes for its name, none of which match
            // the pins.
            foreach (string name in new[] { "nvngx_dlss.dll", "nvngx_dlssg.dll", "sl.interposer.dll", "sl.common.dll", "sl.dlss.dll",
                                             "sl.dlss_g.dll", "sl.reflex.dll", "sl.pcl.dll", "NvLowLatencyVk.dll" })
                File.WriteAllBytes(Path.Combine(Dlss, name), StandIn(name));
            var progress = new List<string>();
            // Install checks the files already present against their pins, reports "Checking ..."
            // progress, and throws when one does not match.
            var refused = Assert.Throws<InvalidDataException>(() => DlssDownload.Install(Dlss, progress.Add));
            Assert.Contains("does not match its pinned SHA-256", refused.Message);
            Assert.Contains("Checking nvngx_dlss.dll...", progress);
            Assert.False(File.Exists(Path.Combine(Dlss, "NVIDIA-NOTICE.txt")));
            // Opened without cleaning so the dlss folder written above is still there for the
            // readiness checks.
            using (var l = new Launcher(false))
            {
                Assert.False((bool)l.Call("DlssReady"));
                Assert.False((bool)l.Call("DlssgReady"));
            }
        }

        /// <summary>A stand-in archive's file, as the web stand-in makes it.</summary>
        static byte[] StandIn(string name) { return System.Text.Encoding.ASCII.GetBytes("stand-in for NVIDIA's " + name + ", not NVIDIA's file\n"); }

        static string Sha256(byte[] data)
        {
            // Lowercase hex with no separators, e.g. bytes 0xAB 0x01 give "ab01", the form used by
            // Hash1K and by the launcher's message.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
