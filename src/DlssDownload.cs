using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace WelvaVel {
    /// <summary>Downloads NVIDIA DLSS 310.9.16 and Streamline 2.14.16 from NVIDIA's GitHub
    /// releases and installs the files the Graphics page names, each only when it matches the
    /// SHA-256 pinned for NVIDIA's own file.</summary>
    static class DlssDownload {
        const string DlssArchive = "https://github.com/NVIDIA/DLSS/archive/refs/tags/v310.9.16.zip";
        const string StreamlineArchive = "https://github.com/NVIDIA-RTX/Streamline/releases/download/v2.14.16/streamline-sdk-v2.14.16.zip";

        // Each value pins the SHA-256 of NVIDIA's own file in these releases. The values are not
        // known on this machine, so they stay empty and no file matches: nothing is installed.
        static readonly Dictionary<string, string> Pinned = new Dictionary<string, string> {
            { "nvngx_dlss.dll", "" },
            { "nvngx_dlssg.dll", "" },
            { "sl.interposer.dll", "" },
            { "sl.common.dll", "" },
            { "sl.dlss.dll", "" },
            { "sl.dlss_g.dll", "" },
            { "sl.reflex.dll", "" },
            { "sl.pcl.dll", "" },
            { "NvLowLatencyVk.dll", "" },
        };

        static string Archive(string name) { return name.StartsWith("nvngx_") ? DlssArchive : StreamlineArchive; }

        /// <summary>SHA-256 of the first count bytes (all of them by default), in lower-case hex.</summary>
        internal static string Sha256(byte[] data, int count = -1) {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data, 0, count < 0 ? data.Length : count)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Installs the files into dir (the dlss folder; nvngx_dlss.dll also beside the
        /// renderer) and writes dir\NVIDIA-NOTICE.txt. Returns how many files it copied: 0 when
        /// all were already there. Throws, with nothing installed, when a file is missing from its
        /// archive or does not match its pinned hash.</summary>
        public static int Install(string dir, Action<string> progress) {
            var wanted = Pinned.Keys.Where(name => !File.Exists(Path.Combine(dir, name))
                || Sha256(File.ReadAllBytes(Path.Combine(dir, name))) != Pinned[name]).ToList();
            if (wanted.Count == 0) return 0;
            var checkedFiles = new Dictionary<string, byte[]>();
            foreach (var archive in wanted.GroupBy(Archive)) {
                progress("Downloading " + archive.Key + "...");
                byte[] data;
                using (var web = new WebClient()) data = web.DownloadData(OnlinePlay.Redirect(archive.Key));
                using (var zip = new ZipArchive(new MemoryStream(data))) {
                    foreach (string name in archive) {
                        progress("Checking " + name + "...");
                        string seen = null;
                        // An archive may hold a file under several folders: the one that matches is used.
                        foreach (ZipArchiveEntry entry in zip.Entries.Where(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))) {
                            var copy = new MemoryStream();
                            using (Stream stream = entry.Open()) stream.CopyTo(copy);
                            seen = Sha256(copy.ToArray());
                            if (seen == Pinned[name]) { checkedFiles[name] = copy.ToArray(); break; }
                        }
                        if (seen == null) throw new InvalidDataException(name + " is not in " + archive.Key + ". Nothing was installed.");
                        if (!checkedFiles.ContainsKey(name))
                            throw new InvalidDataException(name + " does not match its pinned SHA-256 (it has " + seen + "). Nothing was installed.");
                    }
                }
            }
            Directory.CreateDirectory(dir);
            foreach (var file in checkedFiles) {
                if (file.Key != "nvngx_dlss.dll") { File.WriteAllBytes(Path.Combine(dir, file.Key), file.Value); continue; }
                string temp = Path.GetTempFileName();
                File.WriteAllBytes(temp, file.Value);
                LoaderForm.InstallDlssLibrary(temp, dir);
                File.Delete(temp);
            }
            File.WriteAllText(Path.Combine(dir, "NVIDIA-NOTICE.txt"),
                "The files in this folder are NVIDIA's: NVIDIA DLSS 310.9.16 (" + DlssArchive + ") and NVIDIA Streamline 2.14.16 ("
                + StreamlineArchive + "), under NVIDIA's licenses published with them. welvaVel7 does not include them.\r\n"
                + "NVIDIA, the NVIDIA logo and DLSS are trademarks and/or registered trademarks of NVIDIA Corporation in the U.S. and other countries.\r\n");
            return checkedFiles.Count;
        }
    }
}
