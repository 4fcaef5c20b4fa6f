using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace WelvaVel {
    /// <summary>welvaVel7's own updates: the installed version (root\version.txt), the update
    /// service's newest version and its package (a zip of files under root).</summary>
    static class Updater {
        /// <summary>The update service: {"version": "1.2.3", "package": "https://..."}.</summary>
        const string LatestUrl = "https://updates.example/welvavel7/latest.json";
        /// <summary>What an update moves aside; CleanUp removes it at the next start.</summary>
        const string Aside = ".old";

        static string VersionFile(string root) { return Path.Combine(root, "version.txt"); }
        /// <summary>The files the last update moved aside, one a line.</summary>
        static string AsideList(string root) { return Path.Combine(root, "update" + Aside + ".txt"); }

        /// <summary>The installed version, or null when none is recorded.</summary>
        public static string InstalledVersion(string root) {
            try {
                string version = File.ReadAllText(VersionFile(root)).Trim();
                return version.Length > 0 ? version : null;
            }
            catch { return null; }
        }

        /// <summary>Removes the files an earlier update moved aside (one still in use stays for
        /// the next start).</summary>
        public static void CleanUp(string root) {
            if (!File.Exists(AsideList(root))) return;
            var left = new List<string>();
            foreach (string file in File.ReadAllLines(AsideList(root))) {
                try { File.Delete(file + Aside); } catch { left.Add(file); }
            }
            try {
                if (left.Count == 0) File.Delete(AsideList(root));
                else File.WriteAllLines(AsideList(root), left);
            }
            catch { }
        }

        /// <summary>The check at start, in the background (Launcher.check_updates decides).</summary>
        public static void MaybeCheck(LoaderForm form) { form.CheckForUpdate(false); }

        /// <summary>The newest version the update service offers, and its package's address.</summary>
        public static string Latest(out string package) {
            Dictionary<string, object> reply = OnlinePlay.Get(LatestUrl, 15000);
            string version = OnlinePlay.Text(reply, "version");
            package = OnlinePlay.Text(reply, "package");
            if (version.Length == 0 || package.Length == 0) throw new InvalidDataException("The update service named no version.");
            return version;
        }

        /// <summary>Compares two versions by their numeric parts: 1.10 is newer than 1.9, 1.2 is
        /// 1.2.0. A missing version is older than any.</summary>
        public static int Compare(string a, string b) {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int difference = Part(x, i).CompareTo(Part(y, i));
                if (difference != 0) return difference;
            }
            return 0;
        }

        /// <summary>The number a part starts with; 0 when it has none.</summary>
        static long Part(string[] parts, int i) {
            long value;
            return i < parts.Length && long.TryParse(new string(parts[i].Trim().TakeWhile(char.IsDigit).ToArray()), out value) ? value : 0;
        }

        /// <summary>Downloads the package and puts its files in place under root, moving each file
        /// it replaces aside first (a file in use, such as the launcher, cannot be overwritten),
        /// then records the version. On a failure everything is put back as it was.</summary>
        public static void Install(string root, string version, string package, Action<string> progress) {
            progress("Downloading welvaVel7 " + version + "...");
            byte[] data;
            using (var web = new WebClient()) data = web.DownloadData(OnlinePlay.Redirect(package));
            progress("Installing welvaVel7 " + version + "...");
            var written = new List<string>();
            var moved = new List<string>();
            try {
                using (var zip = new ZipArchive(new MemoryStream(data))) {
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        if (entry.Name.Length == 0) continue;
                        string target = Path.Combine(root, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (File.Exists(target)) {
                            File.Delete(target + Aside);
                            File.Move(target, target + Aside);
                            moved.Add(target);
                        }
                        written.Add(target);
                        entry.ExtractToFile(target);
                    }
                }
                File.AppendAllLines(AsideList(root), moved);
                File.WriteAllText(VersionFile(root), version);
            }
            catch {
                foreach (string file in written) {
                    try { File.Delete(file); } catch { }
                }
                foreach (string file in moved) {
                    try { File.Move(file + Aside, file); } catch { }
                }
                throw;
            }
        }
    }
}
