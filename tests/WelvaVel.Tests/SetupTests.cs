/*
 * Builds a fresh dump folder with the stubs/dump.py script and drives the Game page's Set up over
 * it. The tests then check what the conversion writes under the launcher root: app0,
 * user/sys_modules, user/fonts, the prepared GT7.exe, logs/setup.log and the game's ini. Dump.Make
 * must run before any other Dump member, because it deletes and rebuilds the folder that Spoil,
 * SetUp and the path properties point into. Set up is also run through Main with --setup, with the
 * console redirected. The last tests damage the dump's libc.prx field by field and check
 * Self.ToElf's error messages and the segment layout it produces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>The small dump of stubs/dump.py (game, update, modules, fonts), made afresh, and
    /// Set up run on it from the Game page.</summary>
    static class Dump
    {
        /// <summary>Beside the test root, so test runs from other copies of the tree keep their own.</summary>
        public static readonly string Folder = Path.Combine(Path.GetDirectoryName(Launcher.Root), "dump");
        public static string Game { get { return Path.Combine(Folder, "game"); } }
        public static string Modules { get { return Path.Combine(Folder, "modules"); } }

        static void Script(params string[] args)
        {
            string dir = Launcher.Root;
            while (!File.Exists(Path.Combine(dir, "stubs", "dump.py"))) dir = Path.GetDirectoryName(dir);
            // Each argument is wrapped in double quotes so paths with spaces reach the script
            // whole; the exit code must be 0.
            var start = new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "dump.py") + " " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            using (var script = Process.Start(start)) { script.WaitForExit(); Assert.Equal(0, script.ExitCode); }
        }

        public static void Make()
        {
            // Deleting first means no file from an earlier run or an earlier Spoil survives into
            // the new dump.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Script(Folder);
        }

        /// <summary>
        /// Damages one file of the dump in the way kind names, such as not-self, truncated or
        /// encrypted.
        /// </summary>
        public static void Spoil(string kind, string file) { Script("--spoil", kind, file); }

        /// <summary>Types the dump's folders into the Game page and presses Set up; the log box's text.</summary>
        public static string SetUp(Launcher l)
        {
            l.Get<TextBox>("game").Text = Game;
            l.Get<TextBox>("update").Text = Path.Combine(Folder, "update");
            l.Get<TextBox>("modules").Text = Modules;
            l.Get<TextBox>("fonts").Text = Path.Combine(Folder, "fonts");
            // Set up runs in the background, so the test waits until busy clears and pumps the
            // message loop so the log box holds the final text.
            l.Click("Set up", "Game");
            Assert.True(Launcher.WaitFor(() => !l.Get<bool>("busy")));
            Launcher.Pump();
            return l.Get<TextBox>("log").Text;
        }

        public static string Converted(string relative) { return Path.Combine(Launcher.Root, "app0", relative); }
    }

    /// <summary>Set up: converting the game, in the window and with --setup (issue 3).</summary>
    public class SetupTests
    {
        static string Exe { get { return Path.Combine(Launcher.Root, "GT7.exe"); } }

        [Fact]
        public void SetUpConvertsTheGameAndPreparesGT7()
        {
            Dump.Make();
            // Removing GT7.exe.res is what makes IsPrepared false here, so the run below has GT7
            // to prepare.
            File.Delete(Exe + ".res");
            Assert.False(GameExe.IsPrepared(Exe));
            using (var l = new Launcher())
            {
                Assert.StartsWith("Set up is needed", l.Get<Label>("status").Text);
                string log = Dump.SetUp(l);
                Assert.Contains("Converting " + Path.Combine("app0", "eboot.bin"), log);
                Assert.Contains("Converting " + Path.Combine("user", "sys_modules", "libSceJpegDec.sprx"), log);
                Assert.Contains("Set up is done. Press Play.", log);
                string saved = File.ReadAllText(Path.Combine(Launcher.Root, "logs", "setup.log"));
                // Every non-empty line shown in the log box must also be in logs/setup.log.
                foreach (string line in log.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)) Assert.Contains(line, saved);
                Assert.Equal("Ready. Press Play.", l.Get<Label>("status").Text);
                Assert.True(l.Get<GlowButton>("play").Enabled);
                Assert.Empty(l.Messages);
            }
            byte[] eboot = File.ReadAllBytes(Dump.Converted("eboot.bin"));
            Assert.True(Self.IsElf(eboot));
            // The converted eboot.bin carries the update's text, so the update's file takes the
            // place of the game's own.
            Assert.Contains("eboot.bin of the update", Encoding.ASCII.GetString(eboot));
            Assert.True(File.Exists(Dump.Converted(Path.Combine("cpk", "DataPS4PRO.cpk"))));
            Assert.True(File.Exists(Dump.Converted(Path.Combine("sce_sys", "icon0.png"))));
            Assert.True(File.Exists(Path.Combine(Launcher.Root, "user", "fonts", "SST-Roman.otf")));
            Assert.True(GameExe.IsPrepared(Exe));
            Assert.Contains("game=" + Dump.Game, File.ReadAllLines(Path.Combine(Launcher.Root, "WelvaVel.ini")));
        }

        [Fact]
        public void SetUpAgainKeepsWhatIsThereAndAddsWhatIsMissing()
        {
            Dump.Make();
            using (var l = new Launcher())
            {
                Dump.SetUp(l);
                string again = Dump.SetUp(l);
                // On the second run nothing is converted or copied, and all 13 files count as
                // kept.
                Assert.Contains("Converted 0 and copied 0 file(s); kept 13 already there.", again);
                Assert.Contains("Set up is done. Press Play.", again);
                Assert.Empty(l.Messages);
                // Data.cpk is overwritten with other content and DataPS4PRO.cpk is removed. The
                // next run copies only the missing one (copied 1, kept 12) and leaves the changed
                // Data.cpk as it is.
                File.WriteAllText(Dump.Converted(Path.Combine("cpk", "Data.cpk")), "kept");
                File.Delete(Dump.Converted(Path.Combine("cpk", "DataPS4PRO.cpk")));
                string log = Dump.SetUp(l);
                Assert.Contains("Converted 0 and copied 1 file(s); kept 12 already there.", log);
            }
            Assert.Equal("kept", File.ReadAllText(Dump.Converted(Path.Combine("cpk", "Data.cpk"))));
            Assert.True(File.Exists(Dump.Converted(Path.Combine("cpk", "DataPS4PRO.cpk"))));
        }

        /// <summary>A bad input stops Set up with its message and adds nothing to the earlier conversion.</summary>
        [Theory]
        [InlineData("missing", "libSceNgs2.sprx is missing from the system modules folder")]
        [InlineData("not-self", "libc.prx is neither a SELF nor an ELF file.")]
        [InlineData("truncated", "libc.prx is truncated.")]
        [InlineData("encrypted", "libc.prx has encrypted or compressed segments. The dump must be decrypted.")]
        public void BadDumpStopsSetUpAndKeepsTheEarlierConversion(string kind, string message)
        {
            Dump.Make();
            using (var l = new Launcher())
            {
                Dump.SetUp(l);
                // Either a required module is removed from the firmware folder, or libc.prx in the
                // game is spoiled in the way kind names.
                if (kind == "missing") File.Delete(Path.Combine(Dump.Modules, "libSceNgs2.sprx"));
                else Dump.Spoil(kind, Path.Combine(Dump.Game, "sce_module", "libc.prx"));
                // These converted files are removed so the checks below can show that the failed
                // run restored neither of them.
                File.Delete(Dump.Converted(Path.Combine("sce_module", "libc.prx")));
                File.Delete(Dump.Converted(Path.Combine("cpk", "DataPS4PRO.cpk")));
                string log = Dump.SetUp(l);
                Assert.Contains(message, log);
                Assert.Contains(message, l.Get<Label>("status").Text);
                // The same message reaches the log, the status label, exactly one message box and
                // setup.log.
                Assert.Contains(message, Assert.Single(l.Messages));
                Assert.Contains(message, File.ReadAllText(Path.Combine(Launcher.Root, "logs", "setup.log")));
            }
            Assert.False(File.Exists(Dump.Converted(Path.Combine("cpk", "DataPS4PRO.cpk"))));
            Assert.True(File.Exists(Dump.Converted("eboot.bin")));
            // eboot.bin from the first run is still there, and no setup.partial folder is left
            // behind.
            Assert.False(Directory.Exists(Path.Combine(Launcher.Root, "setup.partial")));
        }

        [Theory]
        [InlineData(false, 0, "Set up is done. Press Play.")]
        [InlineData(true, 1, "libSceNgs2.sprx is missing")]
        public void SetupSwitchConvertsWithoutTheWindow(bool missing, int code, string message)
        {
            Dump.Make();
            // The ini gives only the game and modules folders. Main reads them from there, because
            // no window is shown.
            Launcher.Clean();
            if (missing) File.Delete(Path.Combine(Dump.Modules, "libSceNgs2.sprx"));
            File.WriteAllLines(Path.Combine(Launcher.Root, "WelvaVel7.ini"), new[] { "game=" + Dump.Game, "modules=" + Dump.Modules });
            var output = new StringWriter();
            var errors = new StringWriter();
            // The console writers are saved and put back in finally, so a failing Main cannot
            // leave later tests writing into these StringWriters.
            TextWriter stdout = Console.Out, stderr = Console.Error;
            Console.SetOut(output);
            Console.SetError(errors);
            try
            {
                // Main is not public, so it is called through reflection. It returns 0 after a
                // good run and 1 when a module is missing.
                Assert.Equal(code, typeof(LoaderForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--setup" } }));
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            Assert.Contains("Setting up from " + Dump.Game + ".", output.ToString());
            // The missing-module message goes to standard error, while the done message goes to
            // standard output.
            Assert.Contains(message, missing ? errors.ToString() : output.ToString());
            Assert.Equal(!missing, File.Exists(Dump.Converted("eboot.bin")));
        }

        /// <summary>The firmware's modules: every required one must be there; an optional one is taken when present.</summary>
        [Theory]
        [InlineData("libSceFont", true)]
        [InlineData("libSceJpegDec", false)]
        public void ModuleChecks(string module, bool required)
        {
            Dump.Make();
            File.Delete(Path.Combine(Dump.Modules, module + ".sprx"));
            using (var l = new Launcher())
            {
                string log = Dump.SetUp(l);
                // libSceFont is required, so its absence is reported and nothing is converted.
                // libSceJpegDec is optional, so its absence is silent and eboot.bin is still
                // converted.
                Assert.Equal(required, log.Contains(module + ".sprx is missing from the system modules folder (" + Dump.Modules + ")."));
                Assert.Equal(!required, File.Exists(Dump.Converted("eboot.bin")));
            }
            Assert.False(File.Exists(Path.Combine(Launcher.Root, "user", "sys_modules", module + ".sprx")));
            // libSceNgs2.sprx is copied into user/sys_modules only when the run went through, that
            // is, for the optional case.
            Assert.Equal(!required, File.Exists(Path.Combine(Launcher.Root, "user", "sys_modules", "libSceNgs2.sprx")));
        }
    
        static byte[] Module() { return File.ReadAllBytes(Path.Combine(Dump.Game, "sce_module", "libc.prx")); }

        /// <summary>
        /// Reads 8 bytes at offset as an Int64 in the machine's byte order, ORs in bits and writes
        /// the 8 bytes back in place.
        /// </summary>
        static void Or(byte[] d, int offset, long bits) { BitConverter.GetBytes(BitConverter.ToInt64(d, offset) | bits).CopyTo(d, offset); }

        /// <summary>Self.ToElf's error paths, on the dump's libc.prx (SELF header, 2 entries at 32,
        /// the ELF header at 96, its program headers at 160): the file cut to a length, or a field
        /// ORed with bits.</summary>
        [Theory]
        [InlineData(100, 0, 0L, " is truncated.")]
        [InlineData(200, 0, 0L, " is truncated.")]
        [InlineData(0, 0, 0x10L, " is neither a SELF nor an ELF file.")]
        [InlineData(0, 32, 2L, " has encrypted or compressed segments.")]
        [InlineData(0, 32, 8L, " has encrypted or compressed segments.")]
        [InlineData(0, 128, 0x10L, ": unexpected ELF header layout.")]
        [InlineData(0, 192, 0x7FFF000000000000L, " has a segment with an invalid offset or size.")]
        [InlineData(0, 40, 0x10000L, " has a segment outside the file.")]
        public void ToElfRefusesABadSelf(int length, int offset, long bits, string message)
        {
            Dump.Make();
            byte[] d = Module();
            // A length of 100 cuts the file inside the ELF header at 96, and 200 cuts it inside
            // the program headers at 160. In both cases the file is reported as truncated.
            if (length > 0) Array.Resize(ref d, length);
            Or(d, offset, bits);
            // ThrowsAny accepts any exception type. The last assert then shows that only the
            // header-layout message is not a DumpFileException.
            Exception e = Assert.ThrowsAny<Exception>(() => Self.ToElf(d, "libc.prx"));
            Assert.StartsWith("libc.prx" + message, e.Message);
            Assert.Equal(message != ": unexpected ELF header layout.", e is DumpFileException);
        }

        /// <summary>The RELRO segment comes from its SELF entry; without one, a version segment
        /// comes from the header's offset and any other stays zeros. RelroToLoad makes RELRO a
        /// read-write PT_LOAD.</summary>
        [Theory]
        [InlineData(true, 0x61000010u, "relro of libc.prx")]
        [InlineData(false, 0x6FFFFF01u, "relro of libc.prx")]
        [InlineData(false, 0x61000010u, "")]
        public void ToElfLaysOutTheSegments(bool entry, uint type, string found)
        {
            Dump.Make();
            byte[] d = Module();
            // Without this bit the second entry does not supply a segment, so ToElf has to take it
            // from the header's offset or leave zeros.
            if (!entry) d[65] &= 0xF7; // the second entry's 0x800
            // 216 is 160 plus 56, the type field of the second ELF64 program header.
            BitConverter.GetBytes(type).CopyTo(d, 216);
            // The 8 bytes at 72 in the second entry are copied to 16 in the SELF header, so the
            // header's offset points where the entry did.
            BitConverter.GetBytes(BitConverter.ToInt64(d, 72)).CopyTo(d, 16);
            byte[] elf = Self.ToElf(d, "libc.prx");
            // An input that is already an ELF comes back as the same array, not a copy.
            Assert.Same(elf, Self.ToElf(elf, "libc.prx"));
            Assert.StartsWith("code of libc.prx", Encoding.ASCII.GetString(elf, 0x100, 48));
            // 128 is the offset field of the output's second program header: 64 for the ELF
            // header, plus 56, plus 8. An empty string means the segment stayed zeros.
            Assert.Equal(found, Encoding.ASCII.GetString(elf, (int)BitConverter.ToInt64(elf, 128), 32).TrimEnd('\0'));
            Self.RelroToLoad(elf);
            // Only type 0x61000010 is turned into 1 by RelroToLoad, and 0x6FFFFF01 is left
            // unchanged.
            Assert.Equal(type == 0x61000010u ? 1u : type, BitConverter.ToUInt32(elf, 120));
            // Assert.Throws checks for the exact type Exception. 63 bytes is shorter than the
            // 64-byte ELF64 header.
            Assert.Throws<Exception>(() => Self.RelroToLoad(new byte[63]));
            // 32 holds e_phoff in ELF64. ORing in 0x10000 moves the program headers past the end
            // of the file, so RelroToLoad must throw.
            Or(elf, 32, 0x10000L);
            Assert.Throws<Exception>(() => Self.RelroToLoad(elf));
        }
    }
}
