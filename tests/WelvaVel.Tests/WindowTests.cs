/*
 * Tests the launcher window: moving from home to each settings page and back, the --snapshot
 * image, and the settings each page keeps. Settings are saved to WelvaVel7.ini, WelvaVel.ini and
 * the GPU section of the JSON config. Several tests change controls, dispose the Launcher and then
 * read the files, before opening a second Launcher to check that the values come back. Press, Gpu,
 * Ini and Combo are the helpers that click controls, read saved values and find a combo on a page
 * by its leading items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>The window, its pages and the settings they keep (issue 2).</summary>
    public class WindowTests
    {
        static string Config { get { return Path.Combine(Launcher.Root, "user", "custom_configs", "CUSA03220.json"); } }

        static void Press(Control control)
        {
            // OnClick is protected, so reflection raises Click on controls such as SidebarItem and
            // Label, which have no PerformClick. Pump then lets the UI handle it.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
            Launcher.Pump();
        }

        static object Gpu(string key)
        {
            // JavaScriptSerializer gives a Dictionary for each object and int or bool for the
            // values compared below. A missing key gives null.
            var config = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Config));
            object value;
            return ((Dictionary<string, object>)config["GPU"]).TryGetValue(key, out value) ? value : null;
        }

        static string Ini(string name) { return File.ReadAllText(Path.Combine(Launcher.Root, name)); }

        [Fact]
        public void HomeOpensSettingsAndEveryPageAndBackReturns()
        {
            using (var l = new Launcher())
            {
                var home = l.Get<HomeView>("home");
                Assert.True(home.Visible);
                Assert.Contains(home.Controls.OfType<GlowButton>(), b => b.Text == "Play");
                Assert.StartsWith("welvaVel7 ", home.Version);
                // The glyph button is the one that opens the settings view. The 600 ms pump gives
                // it time to appear.
                home.Controls.OfType<GlowButton>().First(b => b.Glyph).PerformClick();
                Launcher.Pump(600);
                Assert.True(l.Get<Panel>("settingsView").Visible);
                var pages = l.Get<Dictionary<string, Panel>>("pages");
                foreach (var item in l.Get<Dictionary<string, SidebarItem>>("pageItems"))
                {
                    Press(item.Value);
                    // Each sidebar item, once pressed, must show its own page and become the
                    // active item.
                    Assert.True(pages[item.Key].Visible, item.Key);
                    Assert.True(item.Value.Active);
                }
                // The back link is the label whose text ends with the spaced form of BACK, which
                // Dark.Spaced builds.
                Press(l.All().OfType<Label>().First(c => c.Text.EndsWith(Dark.Spaced("BACK"))));
                Launcher.WaitFor(() => home.Visible, 2000);
                Assert.True(home.Visible);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("graphics")]
        [InlineData("keyboard")]
        public void SnapshotDrawsTheViewDark(string page)
        {
            Launcher.Clean();
            string png = Path.Combine(Path.GetTempPath(), "welvavel-snapshot.png");
            File.Delete(png);
            var args = page == null ? new[] { "--snapshot", png } : new[] { "--snapshot", png, page };
            // Main is reached through reflection, with the page name added only when one is given.
            // A return of 0 means the image was written.
            Assert.Equal(0, typeof(LoaderForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
            using (var picture = new Bitmap(png))
            {
                var colours = new HashSet<int>();
                long light = 0, total = 0;
                // Every 7th pixel in both directions is sampled. For a 700 by 500 image that is
                // 100 by 72, so 7200 samples.
                for (int y = 0; y < picture.Height; y += 7)
                    for (int x = 0; x < picture.Width; x += 7)
                    {
                        Color c = picture.GetPixel(x, y);
                        colours.Add(c.ToArgb());
                        total++;
                        if (c.GetBrightness() > 0.6f) light++;
                    }
                Assert.True(colours.Count > 20, "controls and texts are drawn");
                // Fewer than one sample in five may be brighter than 0.6. With 7200 samples, at
                // most 1439 may be light.
                Assert.True(light * 5 < total, "the view is dark");
            }
        }

        [Fact]
        public void GameFoldersAreSaved()
        {
            using (var l = new Launcher())
            {
                l.Get<TextBox>("game").Text = "/games/base";
                l.Get<TextBox>("update").Text = "/games/patch";
                l.Get<TextBox>("modules").Text = "/fw/modules";
                l.Get<TextBox>("fonts").Text = "/fw/fonts";
            }
            // Only setting the text and closing the launcher saves the folders. The launcher's own
            // ini gets game, modules and fonts, and the game's ini gets game and update.
            string own = Ini("WelvaVel7.ini"), game = Ini("WelvaVel.ini");
            Assert.Contains("game=/games/base", own);
            Assert.Contains("modules=/fw/modules", own);
            Assert.Contains("fonts=/fw/fonts", own);
            Assert.Contains("game=/games/base", game);
            Assert.Contains("update=/games/patch", game);
            using (var l = new Launcher(false)) Assert.Equal("/fw/fonts", l.Get<TextBox>("fonts").Text);
        }

        [Fact]
        public void PagesSaveTheirSettingsAndShowThemAfterARestart()
        {
            using (var l = new Launcher())
            {
                l.Form.ShowSettings("Display", false);
                // Index 2 of the combo starting with Windowed is saved as full_screen true with
                // mode Fullscreen.
                Combo(l, "Display", "Windowed").SelectedIndex = 2;
                // RAM index 0 is saved as 16 and VRAM index 1 as 12, as the Gpu checks below show.
                Combo(l, "Display", "16 GB (minimum)", "32 GB+ (recommended)").SelectedIndex = 0;
                Combo(l, "Display", "8 GB (minimum)", "12 GB+ (recommended)").SelectedIndex = 1;
                l.Find<ToggleRow>("Check for updates when the launcher starts", "Display").Checked = false;
                Combo(l, "Graphics", "30 fps (steady)").SelectedIndex = 1;
                Combo(l, "Shaders", "Pause the game").SelectedIndex = 0;
                // Index 1 of the combo starting with Trace is written to the ini as
                // stdout_level=Debug.
                Combo(l, "About", "Trace").SelectedIndex = 1;
            }
            Assert.Equal(true, Gpu("full_screen"));
            Assert.Equal("Fullscreen", Gpu("full_screen_mode"));
            Assert.Equal(16, Gpu("system_ram_gb"));
            Assert.Equal(12, Gpu("vram_gb"));
            // Frame rate index 1 is saved as race_fps_lock 60, and Shaders index 0 as compile_mode
            // 0.
            Assert.Equal(60, Gpu("race_fps_lock"));
            Assert.Equal(0, Gpu("compile_mode"));
            Assert.Contains("stdout_level=Debug", Ini("WelvaVel7.ini"));
            using (var l = new Launcher(false))
            {
                Assert.Equal(2, Combo(l, "Display", "Windowed").SelectedIndex);
                Assert.Equal(0, Combo(l, "Display", "16 GB (minimum)", "32 GB+ (recommended)").SelectedIndex);
                Assert.Equal(1, Combo(l, "Display", "8 GB (minimum)", "12 GB+ (recommended)").SelectedIndex);
                Assert.False(l.Find<ToggleRow>("Check for updates when the launcher starts", "Display").Checked);
                Assert.Equal(1, Combo(l, "Graphics", "30 fps (steady)").SelectedIndex);
                Assert.Equal(0, Combo(l, "Shaders", "Pause the game").SelectedIndex);
                Assert.Equal(1, Combo(l, "About", "Trace").SelectedIndex);
            }
        }

        /// <summary>The combo on the page whose first items are these.</summary>
        static ComboBox Combo(Launcher l, string page, params string[] items)
        {
            // The page is shown first, and the first combo whose leading items equal the given
            // texts in order is returned.
            l.Form.ShowSettings(page, false);
            return l.All(l.Get<Dictionary<string, Panel>>("pages")[page]).OfType<ComboBox>()
                .First(c => c.Items.Count >= items.Length && items.Select((t, i) => c.Items[i].ToString() == t).All(x => x));
        }

        [Fact]
        public void AdvancedSwitchesAreSavedAndKeptWhenThePageIsHidden()
        {
            using (var l = new Launcher())
            {
                var grid = l.All(l.Get<Dictionary<string, Panel>>("pages")["Advanced"]).OfType<SwitchGrid>().First();
                var names = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value as string).ToList();
                Assert.Contains("WELVAVEL_PIPELINE_CACHE", names);
                Assert.DoesNotContain("SHADGT_FPS_LOCK", names);
                // Editing the value cell writes the env line to the ini at once, with the flag 1.
                grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "WELVAVEL_PIPELINE_CACHE").Cells[1].Value = "0";
                Assert.Contains("env=1|WELVAVEL_PIPELINE_CACHE=0", Ini("WelvaVel7.ini"));
                // Turning this toggle off hides the Advanced sidebar item, yet the env line saved
                // for its switches stays in the ini.
                l.Find<ToggleRow>("Show the Advanced page (experimental renderer switches)", "About").Checked = false;
                Assert.False(l.Get<Dictionary<string, SidebarItem>>("pageItems")["Advanced"].Visible);
            }
            string ini = Ini("WelvaVel7.ini");
            Assert.Contains("show_advanced=0", ini);
            Assert.Contains("env=1|WELVAVEL_PIPELINE_CACHE=0", ini);
        }

        [Fact]
        public void OpenFolderButtonsReachExplorer()
        {
            string record = Path.Combine(Path.GetTempPath(), "welvavel-explorer.log");
            File.Delete(record);
            // The file is named by WELVAVEL_STUB_LOG, and the variable is cleared in finally so
            // other tests do not see it.
            Environment.SetEnvironmentVariable("WELVAVEL_STUB_LOG", record);
            try
            {
                using (var l = new Launcher())
                {
                    l.Click("Open log folder", "About");
                    Assert.True(Launcher.WaitFor(() => File.Exists(record)));
                }
            }
            finally { Environment.SetEnvironmentVariable("WELVAVEL_STUB_LOG", null); }
            // The recorded text names the logs folder under the root, and that folder exists after
            // the click.
            Assert.Contains(Path.Combine(Launcher.Root, "logs"), File.ReadAllText(record));
            Assert.True(Directory.Exists(Path.Combine(Launcher.Root, "logs")));
        }
    }
}
