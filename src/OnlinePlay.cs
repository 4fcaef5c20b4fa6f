using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelvaVel {
    // Online play: the online ini, the account, invite codes and the network.
    static class OnlinePlay {
        public static readonly string[] Vpns = { "Radmin VPN", "Tailscale", "ZeroTier", "Hamachi" };
        // The outside services: the account service and public directory, the internet-address
        // service, the update service, NVIDIA's downloads.
        static readonly string[] Services = { "accounts.example", "api.ipify.org", "updates.example", "github.com" };
        const string DirectoryUrl = "https://accounts.example/servers";
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        static string IniPath(string root) { return Path.Combine(root, "online.ini"); }

        // key=value lines.
        public static Dictionary<string, string> ReadIni(string root) {
            var ini = new Dictionary<string, string>();
            if (!File.Exists(IniPath(root))) return ini;
            foreach (string line in File.ReadAllLines(IniPath(root))) {
                int eq = line.IndexOf('=');
                if (eq > 0) ini[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return ini;
        }

        // Merges the values into the ini; a null value removes its key.
        public static void WriteIni(string root, Dictionary<string, string> values) {
            var ini = ReadIni(root);
            foreach (var kv in values) {
                if (kv.Value == null) ini.Remove(kv.Key);
                else ini[kv.Key] = kv.Value;
            }
            File.WriteAllLines(IniPath(root), ini.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }

        public static string Get(Dictionary<string, string> ini, string key) {
            string value;
            return ini.TryGetValue(key, out value) ? value : "";
        }

        public static bool Enabled(string root) { return Get(ReadIni(root), "online") == "1"; }

        public static bool SignedIn(string root) {
            var ini = ReadIni(root);
            return Get(ini, "online_id").Length > 0 && Get(ini, "account_key").Length > 0;
        }

        // This PC's IPv4 addresses with their adapter's name (a VPN's adapter by the VPN's name).
        public static List<KeyValuePair<string, string>> LocalAddresses() {
            var found = new List<KeyValuePair<string, string>>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.OperationalStatus == OperationalStatus.Down) continue;
                string name = Vpns.FirstOrDefault(v => (n.Name + " " + n.Description).IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) ?? n.Name;
                foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork) found.Add(new KeyValuePair<string, string>(a.Address.ToString(), name));
            }
            return found;
        }

        // An invite code is 100 bits in 20 characters: the IPv4 address (32), the port (16), the
        // token (12 digits, 40) and a check (12) that keeps a mistyped code from reading.
        public static string MakeCode(IPAddress ip, int port, string token) {
            ulong number;
            if (token.Length != 12 || !token.All(char.IsDigit) || !ulong.TryParse(token, out number)) throw new ArgumentException("An invite token is 12 digits.");
            byte[] a = ip.GetAddressBytes();
            ulong high = (ulong)a[0] << 40 | (ulong)a[1] << 32 | (ulong)a[2] << 24 | (ulong)a[3] << 16 | (ulong)(ushort)port;
            ulong low = number << 12 | Check(high, number);
            var code = new StringBuilder("WELVAVEL");
            for (int c = 0; c < 20; c++) {
                if (c % 5 == 0) code.Append('-');
                int value = 0;
                for (int bit = c * 5; bit < c * 5 + 5; bit++)
                    value = value << 1 | (int)((bit < 48 ? high >> (47 - bit) : low >> (99 - bit)) & 1);
                code.Append(Alphabet[value]);
            }
            return code.ToString();
        }

        static ulong Check(ulong high, ulong number) {
            using (var sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(BitConverter.GetBytes(high).Concat(BitConverter.GetBytes(number)).ToArray());
                return (ulong)(hash[0] << 4 | hash[1] >> 4);
            }
        }

        // Reads only what MakeCode made: the same code must come out of what it carries.
        public static bool ReadCode(string code, out string host, out int port, out string token) {
            host = null; port = 0; token = null;
            string text = code.Trim().ToUpperInvariant();
            string bits = string.Concat(text.Replace("WELVAVEL", "").Replace("-", "").Select(c => Convert.ToString(Math.Max(0, Alphabet.IndexOf(c)), 2).PadLeft(5, '0')));
            if (bits.Length != 100) return false;
            ulong high = Convert.ToUInt64(bits.Substring(0, 48), 2), number = Convert.ToUInt64(bits.Substring(48, 40), 2);
            if (number >= 1000000000000UL) return false;
            var ip = new IPAddress(new[] { (byte)(high >> 40), (byte)(high >> 32), (byte)(high >> 24), (byte)(high >> 16) });
            if (MakeCode(ip, (int)(high & 0xffff), number.ToString("D12")) != text) return false;
            host = ip.ToString(); port = (int)(high & 0xffff); token = number.ToString("D12");
            return true;
        }

        public static string NewToken() {
            return string.Concat(Random(12).Select(b => (char)('0' + b % 10)));
        }

        static byte[] Random(int count) {
            byte[] bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }
        // A key built from the online ID and the password; the password itself is never sent or kept.
        public static string AccountKey(string id, string password) {
            using (var kdf = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("jaldaRia account " + id.ToLowerInvariant()), 10000))
                return Hex(kdf.GetBytes(32));
        }

        // The password a server gave for each online ID: "id:password" pairs, escaped.
        static Dictionary<string, string> Passwords(string root) {
            var passwords = new Dictionary<string, string>();
            foreach (string pair in Get(ReadIni(root), "passwords").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                int colon = pair.IndexOf(':');
                if (colon > 0) passwords[Uri.UnescapeDataString(pair.Substring(0, colon))] = Uri.UnescapeDataString(pair.Substring(colon + 1));
            }
            return passwords;
        }

        public static void SetAccount(string root, string id, string password) {
            var passwords = Passwords(root);
            passwords[id] = password;
            WriteIni(root, new Dictionary<string, string> { { "passwords", string.Join(" ", passwords.Select(kv => Uri.EscapeDataString(kv.Key) + ":" + Uri.EscapeDataString(kv.Value))) } });
        }

        public static string StoredPassword(string root, string id) {
            string password;
            return Passwords(root).TryGetValue(id, out password) ? password : null;
        }

        // This install's own secret: a server keeps an online ID for the install that took it.
        public static string Secret(string root) {
            string secret = Get(ReadIni(root), "secret");
            if (secret.Length == 0) {
                secret = Hex(Random(16));
                WriteIni(root, new Dictionary<string, string> { { "secret", secret } });
            }
            return secret;
        }

        // The pass the account service gave at this sign-in (a server started with --require-pass wants one).
        public static string FreshPass(string root) { return Get(ReadIni(root), "account_pass"); }

        static string Hex(byte[] bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }

        // An outside service's https address is asked for at $WELVAVEL_SERVICES/host/path when
        // that is set; any other address (a game server's) as it is.
        internal static string Redirect(string url) {
            var uri = new Uri(url);
            string services = Environment.GetEnvironmentVariable("WELVAVEL_SERVICES");
            if (string.IsNullOrEmpty(services) || uri.Scheme != "https" || Array.IndexOf(Services, uri.Host) < 0) return url;
            return services.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }

        public static Dictionary<string, object> Get(string url, int timeout) { return Ask(url, null, timeout); }

        public static Dictionary<string, object> Post(string url, Dictionary<string, object> fields, int timeout) {
            return Ask(url, new JavaScriptSerializer().Serialize(fields), timeout);
        }

        // Sends the request (a POST with a JSON body when there is one) and reads the JSON reply.
        static Dictionary<string, object> Ask(string url, string body, int timeout) {
            var request = (HttpWebRequest)WebRequest.Create(Redirect(url));
            request.Timeout = request.ReadWriteTimeout = timeout;
            if (body != null) {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.Method = "POST";
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }

        // A field of a reply as text ("" when missing): a JSON true reads "True".
        public static string Text(Dictionary<string, object> reply, string key) {
            object value;
            return reply != null && reply.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        // This PC's internet address as the internet-address service sees it; null when unknown.
        public static string PublicAddress() {
            try {
                string found = Text(Get("https://api.ipify.org/?format=json", 10000), "ip");
                IPAddress ip;
                return IPAddress.TryParse(found, out ip) && ip.AddressFamily == AddressFamily.InterNetwork ? found : null;
            } catch (Exception) { return null; }
        }

        // The milliseconds a TCP connection takes; -1 for no answer.
        public static int Ping(string host, int port) {
            var watch = Stopwatch.StartNew();
            try {
                using (var client = new TcpClient())
                    return client.ConnectAsync(host, port).Wait(3000) ? (int)watch.ElapsedMilliseconds : -1;
            } catch (Exception) { return -1; }
        }

        public static bool PortOpen(string host, int port) { return Ping(host, port) >= 0; }

        // Waits for a server on this PC to answer on the port.
        public static bool WaitForPort(int port, int seconds) {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!PortOpen("127.0.0.1", port)) {
                if (DateTime.Now > until) return false;
                Thread.Sleep(250);
            }
            return true;
        }

        // The server at the typed address, or else the servers on this PC's own addresses, on
        // 127.0.0.1 and on every other host of each local network (its /24: x.y.z.1 to 254), all
        // asked at once (each only once its port answers): each as an invite code and a name, one
        // per token.
        public static List<KeyValuePair<string, string>> FindServers(string address) {
            var found = new List<KeyValuePair<string, string>>();
            var tokens = new HashSet<string>();
            var own = address != null ? new List<string>() : LocalAddresses().Select(a => a.Key).ToList();
            var places = address != null ? new List<string> { address } : own.Concat(new[] { "127.0.0.1" }).ToList();
            foreach (string mine in own)
                for (int host = 1; host < 255; host++) {
                    string other = mine.Substring(0, mine.LastIndexOf('.') + 1) + host;
                    if (!places.Contains(other)) places.Add(other);
                }
            var infos = new Dictionary<string, object>[places.Count];
            var asks = places.Select((place, i) => new Thread(delegate() {
                try { if (PortOpen(place, 7890)) infos[i] = Get("http://" + place + ":7890/welvavel/info", 3000); } catch (Exception) { }
            }) { IsBackground = true }).ToList();
            asks.ForEach(t => t.Start());
            asks.ForEach(t => t.Join());
            for (int i = 0; i < places.Count; i++)
                if (infos[i] != null && tokens.Add(Text(infos[i], "token")))
                    found.Add(new KeyValuePair<string, string>(MakeCode(IPAddress.Parse(places[i]), 7890, Text(infos[i], "token")), Text(infos[i], "name") + " at " + places[i]));
            return found;
        }

        // The servers listed in the public directory; none when it cannot be reached.
        public static List<KeyValuePair<string, string>> PublicServers() {
            var found = new List<KeyValuePair<string, string>>();
            try {
                foreach (Dictionary<string, object> server in (IEnumerable)Get(DirectoryUrl, 10000)["servers"])
                    found.Add(new KeyValuePair<string, string>(MakeCode(IPAddress.Parse(Text(server, "address")), int.Parse(Text(server, "port")), Text(server, "token")),
                                                               Text(server, "name") + " (public)"));
            } catch (Exception) { }
            return found;
        }

        // Rules named "jaldaRia online" letting in the game and the ports the Online page lists;
        // netsh's exit code (the first that is not 0).
        public static int AddFirewallRules(string exe) {
            string rule = "advfirewall firewall add rule name=\"jaldaRia online\" dir=in action=allow profile=any ";
            foreach (string what in new[] { "program=\"" + exe + "\"", "protocol=TCP localport=7890,31313,31315,3658", "protocol=UDP localport=7890,3658" }) {
                using (Process netsh = Process.Start(new ProcessStartInfo("netsh", rule + what) { UseShellExecute = false, CreateNoWindow = true })) {
                    netsh.WaitForExit();
                    if (netsh.ExitCode != 0) return netsh.ExitCode;
                }
            }
            return 0;
        }
    }
}
