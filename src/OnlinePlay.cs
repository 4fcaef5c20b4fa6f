using System;
using System.Collections.Generic;
using System.Net;

namespace WelvaVel {
    static class OnlinePlay {
        static Exception Todo() { return new NotImplementedException("issue 5"); }
        public static Dictionary<string, string> ReadIni(string root) { throw Todo(); }
        public static void WriteIni(string root, Dictionary<string, string> values) { throw Todo(); }
        public static string Get(Dictionary<string, string> ini, string key) { throw Todo(); }
        public static bool Enabled(string root) { throw Todo(); }
        public static bool SignedIn(string root) { throw Todo(); }
        public static List<KeyValuePair<string, string>> LocalAddresses() { throw Todo(); }
        public static string MakeCode(IPAddress ip, int port, string token) { throw Todo(); }
        public static bool ReadCode(string code, out string host, out int port, out string token) { throw Todo(); }
        public static string NewToken() { throw Todo(); }
        public static string PublicAddress() { throw Todo(); }
        public static int Ping(string host, int port) { throw Todo(); }
        public static bool PortOpen(string host, int port) { throw Todo(); }
        public static bool WaitForPort(int port, int seconds) { throw Todo(); }
        public static List<KeyValuePair<string, string>> FindServers(string address) { throw Todo(); }
        public static List<KeyValuePair<string, string>> PublicServers() { throw Todo(); }
        public static Dictionary<string, object> Get(string url, int timeout) { throw Todo(); }
        public static Dictionary<string, object> Post(string url, Dictionary<string, object> fields, int timeout) { throw Todo(); }
        public static string Text(Dictionary<string, object> reply, string key) { throw Todo(); }
        public static void SetAccount(string root, string id, string password) { throw Todo(); }
        public static string StoredPassword(string root, string id) { throw Todo(); }
        public static string Secret(string root) { throw Todo(); }
        public static string FreshPass(string root) { throw Todo(); }
        public static string AccountKey(string id, string password) { throw Todo(); }
        public static int AddFirewallRules(string exe) { throw Todo(); }
    }
}
