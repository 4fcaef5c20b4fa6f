/*
 * Checks what Play does: the game process it starts, the variables and working directory that
 * process reports, log rotation, the running status and the refusals. It also covers the --prepare
 * switch and the mapping from GPU settings to launcher switches. The started game writes
 * stdout.log in the logs folder; SetUpAndPlay waits until that report ends with "running", and Env
 * reads its "env " lines. Games lists only processes named GT7 whose executable lies under the
 * test root, and Dispose kills them after every test so that a running game does not leak into the
 * next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>Play: the stand-in game started with its switches and logs; --prepare (issue 4).</summary>
    public class PlayTests : IDisposable
    {
        static string Logs { get { return Path.Combine(Launcher.Root, "logs"); } }
        static string Report { get { return Path.Combine(Logs, "stdout.log"); } }

        static Process[] Games()
        {
            // Filtering by executable path keeps same-named processes from elsewhere out of the
            // count.
            return Process.GetProcessesByName("GT7").Where(p => p.MainModule.FileName.StartsWith(Launcher.Root)).ToArray();
        }

        /// <summary>Ends the stand-in game the test started.</summary>
        public void Dispose()
        {
            foreach (Process game in Games()) using (game) { game.Kill(); game.WaitForExit(3000); }
        }

        /// <summary>Sets up, clicks Play on the home screen and waits for the game's report.</summary>
        static Launcher SetUpAndPlay(Action<Launcher> before = null)
        {
            // Dump.Make runs before the Launcher, whose construction cleans the root; Dump.SetUp
            // then runs against the new window.
            Dump.Make();
            var l = new Launcher();
            Dump.SetUp(l);
            if (before != null) before(l);
            l.Form.ShowHome(false);
            l.Click("Play");
            // The report is complete only once it ends with "running\n"; reading it earlier could
            // miss env lines.
            Assert.True(Launcher.WaitFor(() => File.Exists(Report) && File.ReadAllText(Report).EndsWith("running\n")));
            return l;
        }

        /// <summary>
        /// Strips the "env " prefix, e.g. "env SHADGT_FPS_LOCK=60" gives "SHADGT_FPS_LOCK=60".
        /// </summary>
        static string[] Env() { return File.ReadAllLines(Report).Where(line => line.StartsWith("env ")).Select(line => line.Substring(4)).ToArray(); }

        [Fact]
        public void PlayStartsTheGameWithTheSwitchesAndFreshLogs()
        {
            using (var l = SetUpAndPlay(delegate(Launcher before)
            {
                before.Call("WriteSetting", "GPU", "race_fps_lock", 60);
                Directory.CreateDirectory(Logs);
                // This old report must be moved aside to a stdout.log.* file, checked below,
                // before the new one is written.
                File.WriteAllText(Report, "the last game's log");
            }))
            {
                Assert.Contains("cwd " + Launcher.Root, File.ReadAllLines(Report));
                Assert.Contains("SHADGT_FPS_LOCK=60", Env());
                Assert.Contains("WELVAVEL_LOG_DIRECTORY=" + Logs, Env());
                Assert.Contains(Directory.GetFiles(Logs, "stdout.log.*"), f => File.ReadAllText(f) == "the last game's log");
                Assert.True(File.Exists(Path.Combine(Logs, "stderr.log")));
                Assert.True(Launcher.WaitFor(() => l.Get<Label>("status").Text == "GT7 is running.", 3000));
                Assert.Single(Games());
            }
        }

        [Fact]
        public void PlayBeforeSetUpSaysWhatToDo()
        {
            using (var l = new Launcher())
            {
                l.Click("Play");
                Assert.Contains("Set up the game first", Assert.Single(l.Messages));
                Assert.True(l.Get<Dictionary<string, Panel>>("pages")["Game"].Visible);
                Assert.Empty(Games());
            }
        }

        /// <summary>The Advanced page's variables go on over the launcher's own: an empty value
        /// removes an inherited one, a disabled one changes nothing.</summary>
        [Fact]
        public void AdvancedVariablesReachTheGame()
        {
            // Set in the test process so that the launcher and then the game inherit them; the
            // finally block clears them for later tests.
            Environment.SetEnvironmentVariable("WELVAVEL_TRY_INHERITED", "inherited");
            Environment.SetEnvironmentVariable("WELVAVEL_TRY_KEPT", "inherited");
            try
            {
                using (SetUpAndPlay(delegate(Launcher before)
                {
                    before.Call("WriteSetting", "GPU", "race_fps_lock", 30);
                    before.Get<Settings>("settings").Env = new List<EnvVar> {
                        new EnvVar { Name = "WELVAVEL_TRY_ADDED", Value = "added" },
                        new EnvVar { Name = "SHADGT_FPS_LOCK", Value = "120" },
                        new EnvVar { Name = "WELVAVEL_TRY_INHERITED", Value = "" },
                        new EnvVar { Name = "WELVAVEL_TRY_KEPT", Value = "changed", Enabled = false } };
                }))
                {
                    Assert.Contains("WELVAVEL_TRY_ADDED=added", Env());
                    // The Advanced entry's 120 wins over the 30 that race_fps_lock gives.
                    Assert.Contains("SHADGT_FPS_LOCK=120", Env());
                    // An empty value removes the inherited variable entirely rather than setting
                    // it to empty.
                    Assert.DoesNotContain(Env(), v => v.StartsWith("WELVAVEL_TRY_INHERITED="));
                    // The disabled entry leaves the inherited value as it was.
                    Assert.Contains("WELVAVEL_TRY_KEPT=inherited", Env());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WELVAVEL_TRY_INHERITED", null);
                Environment.SetEnvironmentVariable("WELVAVEL_TRY_KEPT", null);
            }
        }

        [Fact]
        public void SecondPlayWhileTheGameRunsStartsNoOther()
        {
            using (var l = SetUpAndPlay())
            {
                Launcher.WaitFor(() => !l.Get<GlowButton>("play").Enabled, 3000);
                Assert.False(l.Get<GlowButton>("play").Enabled);
                // Play is called directly because the disabled button takes no click.
                l.Call("Play");
                Launcher.Pump(500);
                Assert.Single(Games());
                Assert.Equal("GT7 is already running.", l.Get<Label>("status").Text);
                // Disposing the test class kills the running game, after which the launcher must
                // enable Play again and reset the status.
                Dispose();
                Assert.True(Launcher.WaitFor(() => l.Get<GlowButton>("play").Enabled, 5000));
                Assert.Equal("Ready. Press Play.", l.Get<Label>("status").Text);
            }
        }

        /// <summary>--prepare on a copy of a PE file with the console subsystem (this test
        /// library's), with and without the game's icon beside it.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PrepareSwitchMakesTheExeGuiWithTheIcon(bool icon)
        {
            Dump.Make();
            string folder = Path.Combine(Dump.Folder, "prepare");
            string exe = Path.Combine(folder, "Game.exe");
            Directory.CreateDirectory(Path.Combine(folder, "app0", "sce_sys"));
            File.Copy(typeof(PlayTests).Assembly.Location, exe);
            if (icon) File.Copy(Path.Combine(Dump.Game, "sce_sys", "icon0.png"), Path.Combine(folder, "app0", "sce_sys", "icon0.png"));
            Func<int> subsystem = delegate
            {
                byte[] d = File.ReadAllBytes(exe);
                // Reads the PE Subsystem field: e_lfanew sits at 0x3c, then 4 bytes for the
                // signature, 20 for the file header and 68 into the optional header. Here 3 is
                // console and 2 is GUI.
                return BitConverter.ToUInt16(d, BitConverter.ToInt32(d, 0x3c) + 4 + 20 + 68);
            };
            Assert.Equal(3, subsystem());
            // Main with --prepare runs without opening the window and returns 0.
            Assert.Equal(0, typeof(LoaderForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--prepare", exe } }));
            Assert.Equal(2, subsystem());
            // A .res file with this text appears only when the icon was present beside the exe.
            Assert.Equal(icon, File.Exists(exe + ".res") && File.ReadAllText(exe + ".res").Contains("14 1 0 "));
            Assert.Equal(icon, GameExe.IsPrepared(exe));
        }

        /// <summary>The launcher-managed switches each setting gives; a switch no setting gives stays unset.</summary>
        [Theory]
        [InlineData("race_fps_lock", 60, "SHADGT_FPS_LOCK", "60")]
        [InlineData("amd_graphics_fix", true, "WELVAVEL_AMD_SINGLE_SAMPLE_BARYCENTRIC", "1")]
        [InlineData("upscale_quality", "quality", "WELVAVEL_UPSCALE_QUALITY", "quality")]
        [InlineData("upscale_quality", "auto", "WELVAVEL_UPSCALE_QUALITY", null)]
        [InlineData("driver_cache_gb", 2, "WELVAVEL_DRIVER_CACHE_MAX_MB", "2048")]
        [InlineData("driver_cache_unlimited", true, "WELVAVEL_DRIVER_CACHE_MAX_MB", "2147483647")]
        [InlineData("dlss_temporal_mip_extra_disabled", true, "WELVAVEL_DLSS_TEMPORAL_MIP_BIAS", "0")]
        [InlineData("dlss_temporal_mip_extra_disabled", false, "WELVAVEL_DLSS_TEMPORAL_MIP_BIAS", null)]
        [InlineData("ps4_pro_mode", "off", "WELVAVEL_NEO", "0")]
        [InlineData("ps4_pro_mode", "4k", "WELVAVEL_NEO_TV", "1")]
        [InlineData("ps4_pro_mode", "1080p", "WELVAVEL_NEO_TV", "0")]
        [InlineData("ps4_pro_mode", "1080p", "WELVAVEL_NEO_EXTRAS", "1")]
        [InlineData("dlssg_frames", 1, "WELVAVEL_NATIVE_INPLACE_FROM", null)]
        public void SwitchMapping(string key, object value, string name, string expected)
        {
            using (var l = new Launcher())
            {
                // For the non-off Pro modes, the checkerboard setting and either replays60 (4k) or
                // blur (1080p) are written first, so the row's own mode is the last setting
                // written.
                if (key == "ps4_pro_mode" && (string)value != "off")
                {
                    l.Call("WriteSetting", "GPU", "ps4_pro_checkerboard", true);
                    l.Call("WriteSetting", "GPU", (string)value == "4k" ? "ps4_pro_replays60" : "ps4_pro_blur", true);
                }
                // Worked example: driver_cache_gb 2 gives 2048, that is 2 times 1024, and
                // driver_cache_unlimited gives 2147483647, int.MaxValue.
                l.Call("WriteSetting", "GPU", key, value);
                var switches = (Dictionary<string, string>)l.Call("LauncherSwitches");
                string found;
                // A null expectation means the switch must be absent from the dictionary, not
                // present with an empty value.
                Assert.Equal(expected, switches.TryGetValue(name, out found) ? found : null);
                // Every switch returned must start with WELVAVEL_ or SHADGT_.
                Assert.Equal(switches.Count, switches.Keys.Count(k => k.StartsWith("WELVAVEL_") || k.StartsWith("SHADGT_")));
            }
        }
    }
}
