/*
 * Names log levels and archives old log files. LevelIndex maps a level name to its position in
 * Levels. Prepare creates the logs folder and moves any earlier file of the given name aside under
 * a timestamped name. PrepareRuntimeLogs then recreates stdout.log and stderr.log empty there.
 */
using System;
using System.Globalization;
using System.IO;

namespace WelvaVel {
    static class LogFiles {
        internal static readonly string[] Levels = { "Trace", "Debug", "Info", "Warning", "Error" };

        /// <summary>
        /// Matching ignores case, and "Critical" counts as Error (4). Anything else, including
        /// null, becomes 3 (Warning): "debug" gives 1, "verbose" gives 3.
        /// </summary>
        internal static int LevelIndex(string value) {
            for (int i = 0; i < Levels.Length; i++)
                if (string.Equals(value, Levels[i], StringComparison.OrdinalIgnoreCase)) return i;
            if (string.Equals(value, "Critical", StringComparison.OrdinalIgnoreCase)) return 4;
            return 3;
        }

        /// <summary>
        /// With name stdout.log and stamp S, this tries logs/stdout.log.S, then stdout.log.S.1,
        /// stdout.log.S.2 and so on, until a name is free.
        /// </summary>
        internal static string ArchiveName(string directory, string name, string stamp) {
            var candidate = Path.Combine(directory, name + "." + stamp);
            int suffix = 1;
            while (File.Exists(candidate)) {
                candidate = Path.Combine(directory, name + "." + stamp + "." + suffix);
                suffix++;
            }
            return candidate;
        }

        internal static string PrepareRuntimeLogs(string root) {
            foreach (var name in new[] { "stdout.log", "stderr.log" })
                using (new FileStream(Prepare(root, name), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { }
            return Path.Combine(root, "logs");
        }

        internal static string Prepare(string root, string name) {
            var logRoot = Path.Combine(root, "logs");
            Directory.CreateDirectory(logRoot);
            // The UTC stamp is written with the invariant culture, so it does not vary by locale
            // and sorts by time as text.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
            var legacy = Path.Combine(root, name);
            // A file left at the root itself is moved into logs and marked ".legacy".
            if (File.Exists(legacy)) File.Move(legacy, ArchiveName(logRoot, name, stamp + ".legacy"));
            var current = Path.Combine(logRoot, name);
            if (File.Exists(current)) File.Move(current, ArchiveName(logRoot, name, stamp));
            return current;
        }
    }
}
