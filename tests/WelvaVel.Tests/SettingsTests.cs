/*
 * Tests how the launcher reads and writes its saved settings. One test covers the JSON config
 * under user/custom_configs: missing keys, values of the wrong kind and text that is not JSON.
 * Another covers how the Graphics page shows the stored HDR peak, and another the WelvaVel7.ini
 * file and the WelvaVel.ini file it merges into. The last covers the switch list read from the
 * renderer module. Most tests open a Launcher and reach its parts through Call and Get, while the
 * ini and switch tests use Settings and SwitchWalker directly.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>The rules the pages' settings rest on: the config, the ini files, the variables
    /// and the renderer's switches.</summary>
    public class SettingsTests
    {
        static string Config { get { return Path.Combine(Launcher.Root, "user", "custom_configs", "CUSA03220.json"); } }

        [Fact]
        public void ConfigReadsFallBackOnMissingOrMistypedValues()
        {
            using (var l = new Launcher())
            {
                // No config has this key yet, so ReadIntSetting returns the default passed in, 7.
                Assert.Equal(7, l.Call("ReadIntSetting", "GPU", "nothing_here", 7));
                // Each GPU value has the wrong kind for the read below it: flag is a string, count
                // is not whole and big is beyond the int range. Input is a number rather than a
                // section.
                File.WriteAllText(Config, "{\"GPU\":{\"flag\":\"yes\",\"count\":2.5,\"big\":99999999999,\"name\":\"x\"},\"Input\":3}");
                Assert.Equal(true, l.Call("ReadSetting", "GPU", "flag", true));
                Assert.Equal(4, l.Call("ReadIntSetting", "GPU", "count", 4));
                // 99999999999 does not fit an int, so the default 4 comes back and the value is
                // not truncated.
                Assert.Equal(4, l.Call("ReadIntSetting", "GPU", "big", 4));
                Assert.Equal("x", l.Call("ReadStringSetting", "GPU", "name", "y"));
                // Input holds 3, not an object, yet this write is read back as "a". The GPU write
                // that follows keeps name beside flag.
                l.Call("WriteSetting", "Input", "controller_ports", "a");
                l.Call("WriteSetting", "GPU", "flag", false);
                Assert.Equal("a", l.Call("ReadStringSetting", "Input", "controller_ports", ""));
                Assert.Equal(false, l.Call("ReadSetting", "GPU", "flag", true));
                Assert.Equal("x", l.Call("ReadStringSetting", "GPU", "name", "y"));
                // When the whole file is not JSON, each read gives its default.
                File.WriteAllText(Config, "not json");
                Assert.Equal(true, l.Call("ReadSetting", "GPU", "flag", true));
            }
        }

        /// <summary>
        /// Worked cases: 0 stays 0, 250 is shown as 300 and 12000.4 is capped at 10000. The quoted
        /// "650.6,1" is shown as 651, and both 80 and true are shown as 1000.
        /// </summary>
        [Theory]
        [InlineData("0", 0)]
        [InlineData("80", 1000)]
        [InlineData("250", 300)]
        [InlineData("12000.4", 10000)]
        [InlineData("\"650.6,1\"", 651)]
        [InlineData("true", 1000)]
        public void HdrPeakIsReadWithinItsRange(string stored, int shown)
        {
            Launcher.Clean();
            Directory.CreateDirectory(Path.GetDirectoryName(Config));
            File.WriteAllText(Config, "{\"GPU\":{\"hdr_display_peak_nits\":" + stored + "}}");
            using (var l = new Launcher(false))
            {
                // The peak box is the only one the test can pick out by value: the Graphics page's
                // first NumericUpDown whose Maximum is 10000.
                var peak = l.All(l.Get<System.Collections.Generic.Dictionary<string, Panel>>("pages")["Graphics"]).OfType<NumericUpDown>().First(n => n.Maximum == 10000);
                Assert.Equal(shown, (int)peak.Value);
            }
        }

        [Fact]
        public void IniKeepsItsKeysAndMergesTheGamesFile()
        {
            Launcher.Clean();
            string ini = Path.Combine(Launcher.Root, "WelvaVel7.ini"), game = Path.Combine(Launcher.Root, "WelvaVel.ini");
            // critical is read back as Error. Of the env lines, the one with a space in its name
            // and the one with no bar are dropped, and the other two are kept as written.
            File.WriteAllLines(ini, new[] { "game=/g", "stdout_level=critical", "show_advanced=true", "env=1|A=1", "env=0|B=", "env=1|bad name=2", "env=x" });
            File.WriteAllLines(game, new[] { "game=/old", "other=kept" });
            var settings = new Settings(ini);
            Assert.Equal("Error", settings.StdoutLevel);
            Assert.True(settings.ShowAdvanced);
            Assert.Equal(new[] { "1|A=1", "0|B=" }, settings.Env.Select(CustomEnvironment.Format));
            settings.StdoutLevel = "Trace";
            settings.Save();
            // Saving rewrites the game's file: its other line stays first, its old game line is
            // replaced by /g, and an empty update line is added.
            Assert.Equal(new[] { "other=kept", "stdout_level=Trace", "game=/g", "update=" }, File.ReadAllLines(game));
            // With no ini file at all, StdoutLevel is Warning.
            Assert.Equal("Warning", new Settings(Path.Combine(Launcher.Root, "missing.ini")).StdoutLevel);
        }

        [Fact]
        public void RendererSwitchesAreReadWithTheirRecords()
        {
            var switches = SwitchWalker.Walk(Path.Combine(Launcher.Root, "libs", "libSceVideoOut.prx"));
            // Single also proves that WELVAVEL_PIPELINE_CACHE appears only once in the list.
            var cache = switches.Single(s => s.Name == "WELVAVEL_PIPELINE_CACHE");
            Assert.Equal("Shader objects & caches", cache.Group);
            Assert.True(cache.IsFlag);
            Assert.Contains(switches, s => s.Name.StartsWith("SHADGT_"));
            Assert.DoesNotContain(switches, s => s.Name == "WELVAVEL_NEO" || s.Name == "SHADGT_FPS_LOCK");
            // The walk ends with the switches of the undescribed group.
            Assert.Equal(SwitchWalker.UndescribedGroup, switches.Last().Group);
        }
    }
}
