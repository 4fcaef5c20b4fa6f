/*
 * Tests the launcher's update flow: the check when it starts, the Check now button, installing a
 * package and the version comparison. Start resets the root, writes version.txt and can switch the
 * start check off or point WELVAVEL_SERVICES at an unreachable address. Dispose puts the variable
 * back and removes version.txt and the temp folder after each test. An install moves the replaced
 * files aside as .old files, and the next start removes them. A failed install must leave the
 * version, the renderer and the button as they were.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>Updates: the check, the notice and the install (issue 8). The update service's
    /// stand-in offers 1.1.0, whose package holds the stand-in renderer and the launcher.</summary>
    public class UpdateTests : IDisposable
    {
        const string Offered = "1.1.0";
        static readonly string VersionFile = Path.Combine(Launcher.Root, "version.txt");
        static readonly string Renderer = Path.Combine(Launcher.Root, "libs", "libSceVideoOut.prx");
        /// <summary>
        /// Read when each test instance is created, so Dispose can restore the variable that Start
        /// may have changed.
        /// </summary>
        readonly string services = Environment.GetEnvironmentVariable("WELVAVEL_SERVICES");
        readonly string temp = Path.Combine(Path.GetTempPath(), "welvavel-update-test");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WELVAVEL_SERVICES", services);
            File.Delete(VersionFile);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }

        /// <summary>Opens the launcher with that version installed; checks at start unless the
        /// setting is off; with the services unreachable when offline.</summary>
        static Launcher Start(string installed, bool checkAtStart = true, bool offline = false)
        {
            Launcher.Clean();
            File.WriteAllText(VersionFile, installed);
            if (!checkAtStart)
            {
                Directory.CreateDirectory(Path.Combine(Launcher.Root, "user", "custom_configs"));
                // Writing check_updates false in the Launcher section of the config turns off the
                // check at start.
                File.WriteAllText(Path.Combine(Launcher.Root, "user", "custom_configs", "CUSA03220.json"), "{\"Launcher\":{\"check_updates\":false}}");
            }
            if (offline) Environment.SetEnvironmentVariable("WELVAVEL_SERVICES", "http://127.0.0.1:9");
            return new Launcher(false);
        }

        static string[] SetAside() { return Directory.GetFiles(Launcher.Root, "*.old", SearchOption.AllDirectories); }

        [Theory]
        [InlineData("1.0.0", true, false, true)]
        [InlineData(Offered, true, false, false)]
        [InlineData("1.0.0", false, false, false)]
        [InlineData("1.0.0", true, true, false)]
        public void AtStartANewerVersionShowsTheNoticeAndTheUpdateButton(string installed, bool checkAtStart, bool offline, bool shown)
        {
            using (var l = Start(installed, checkAtStart, offline))
            {
                var home = l.Get<HomeView>("home");
                // The wait result is not asserted. Cases that expect no notice just wait 1500 ms
                // and then check that none appeared.
                Launcher.WaitFor(() => home.Notice.Length > 0, shown ? 10000 : 1500);
                // With 1.1.0 installed, or with the check off or offline, no notice starts with
                // this text and the Update button stays hidden.
                Assert.Equal(shown, home.Notice.StartsWith("welvaVel7 " + Offered + " is available (you have 1.0.0)."));
                Assert.Equal(shown, l.Get<GlowButton>("updateButton").Visible);
                Assert.Empty(l.Messages);
            }
        }

        [Theory]
        [InlineData(Offered, false, "welvaVel7 is up to date (" + Offered + ").")]
        [InlineData("1.0.0", false, "welvaVel7 " + Offered + " is available (you have 1.0.0). Press Update to install it.")]
        [InlineData("1.0.0", true, "Could not check for updates: ")]
        public void CheckNowSaysUpToDateOrShowsTheNotice(string installed, bool offline, string said)
        {
            using (var l = Start(installed, false, offline))
            {
                // Check at start is off, so only this click on the Display page's Check now asks
                // the service.
                l.Click("Check now", "Display");
                Assert.True(Launcher.WaitFor(() => l.Messages.Count > 0));
                Assert.StartsWith(said, l.Messages[0]);
                // The home notice equals the message only when an update is available. Up-to-date
                // and failed checks leave it different.
                Assert.Equal(said.Contains("available"), l.Get<HomeView>("home").Notice == said);
            }
        }

        [Fact]
        public void UpdateReplacesTheFilesAndRecordsTheVersionAndTheNextStartCleansUp()
        {
            using (var l = Start("1.0.0"))
            {
                var update = l.Get<GlowButton>("updateButton");
                Assert.True(Launcher.WaitFor(() => update.Visible));
                update.PerformClick();
                Assert.True(Launcher.WaitFor(() => l.Messages.Count > 0));
                Assert.Equal("welvaVel7 " + Offered + " is installed. Close the launcher and start it again to use it.", l.Messages[0]);
                Assert.Equal(Offered, File.ReadAllText(VersionFile));
                // The install sets aside exactly two files, the renderer and WelvaVel.exe, each
                // with .old added.
                Assert.Equal(new[] { Renderer + ".old", Path.Combine(Launcher.Root, "WelvaVel.exe.old") }.OrderBy(f => f), SetAside().OrderBy(f => f));
                Assert.True(File.Exists(Renderer));
                Assert.False(update.Visible);
            }
            // A new launcher started without cleaning shows 1.1.0 and has removed the .old files.
            using (var l = new Launcher(false))
            {
                Assert.StartsWith("welvaVel7 " + Offered + " ", l.Get<HomeView>("home").Version);
                Assert.Empty(SetAside());
            }
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("not a zip")]
        [InlineData("a broken file")]
        public void ABrokenOrMissingPackageIsReportedAndChangesNothing(string package)
        {
            Directory.CreateDirectory(temp);
            // This URL names a package that the service does not offer.
            string url = services + "/updates.example/welvavel7/missing.zip";
            string file = Path.Combine(temp, "package.zip");
            if (package == "not a zip")
            {
                File.WriteAllText(file, "not a zip");
                // A file URI makes the install read the local file instead of downloading.
                url = new Uri(file).AbsoluteUri;
            }
            else if (package == "a broken file")
            {
                // The offered package with the launcher's data damaged: the renderer before it has
                // been moved aside and written when the install fails.
                byte[] data = new System.Net.WebClient().DownloadData(services + "/updates.example/welvavel7/welvavel7-" + Offered + ".zip");
                // 64 bytes after the first WelvaVel.exe name in the package are overwritten with
                // 0xff.
                int at = Encoding.ASCII.GetString(data).IndexOf("WelvaVel.exe") + "WelvaVel.exe".Length;
                for (int i = 0; i < 64; i++) data[at + i] = 0xff;
                File.WriteAllBytes(file, data);
                url = new Uri(file).AbsoluteUri;
            }
            byte[] renderer = File.ReadAllBytes(Renderer);
            using (var l = Start("1.0.0"))
            {
                var update = l.Get<GlowButton>("updateButton");
                Assert.True(Launcher.WaitFor(() => update.Visible));
                // updatePackage is a private field of LoaderForm. It is set only after the button
                // is visible, so the check has already run and the next click installs from this
                // URL.
                typeof(LoaderForm).GetField("updatePackage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(l.Form, url);
                update.PerformClick();
                Assert.True(Launcher.WaitFor(() => l.Messages.Count > 0));
                Assert.StartsWith("Could not install the update: ", l.Messages[0]);
                Assert.EndsWith(" The installed files were kept.", l.Messages[0]);
                Assert.Equal("1.0.0", File.ReadAllText(VersionFile));
                // The renderer keeps its earlier bytes, and no .old file stays behind.
                Assert.Equal(renderer, File.ReadAllBytes(Renderer));
                Assert.Empty(SetAside());
                Assert.True(update.Visible);
            }
        }

        [Theory]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("2.0.1", "2.0", 1)]
        [InlineData("9", "10", -1)]
        [InlineData("1.1.0", null, 1)]
        [InlineData("1.2.0-beta", "1.2.0", 0)]
        public void VersionsCompareByTheirNumericParts(string a, string b, int sign)
        {
            // Each case is also checked the other way round: Compare must give the opposite sign.
            // Worked: 1.10 beats 1.9 by number, not by text. 1.2 equals 1.2.0, 9 is below 10, null
            // is below 1.1.0, and the -beta suffix does not count.
            Assert.Equal(sign, Math.Sign(Updater.Compare(a, b)));
            Assert.Equal(-sign, Math.Sign(Updater.Compare(b, a)));
        }
    }
}
