using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace WelvaVel.Tests
{
    /// <summary>Online play: the account, hosting, joining, finding servers, the firewall (issue 5).</summary>
    public class OnlineTests
    {
        /// <summary>
        /// "p" plus 9 hex digits makes a 10-character ID, inside the 3-16 rule and new on each run,
        /// so accounts on the server never collide.
        /// </summary>
        static string NewId() { return "p" + Guid.NewGuid().ToString("N").Substring(0, 9); }

        static Dictionary<string, string> Ini { get { return OnlinePlay.ReadIni(Launcher.Root); } }

        /// <summary>The window of a player signed in as id (as the sign-in dialog leaves the ini).</summary>
        static Launcher SignedIn(string id)
        {
            Launcher.Clean();
            // The ini is written the way sign-in leaves it, with the key derived from the ID and
            // password1.
            OnlinePlay.WriteIni(Launcher.Root, new Dictionary<string, string> { { "online_id", id }, { "account_key", OnlinePlay.AccountKey(id, "password1") }, { "account_pass", "5ea7" } });
            return new Launcher(false);
        }

        /// <summary>The other PC of stubs/run's pretend home network (the namespace WELVAVEL_HOME_PC).</summary>
        const string OtherPc = "10.219.7.2";

        /// <summary>A friend's server (the stand-in) on this PC or on the other PC, answering on port 7890.</summary>
        static Process Friend(string token, string list = null, bool otherPc = false)
        {
            string data = Path.Combine(Path.GetTempPath(), "friend-" + token), exe = Path.Combine(Launcher.Root, "server", "WelvaVelServer.exe");
            // --list makes the server appear in the public list under that name.
            string args = "--data \"" + data + "\" --invite " + token + " --require-pass" + (list != null ? " --list " + list : "");
            // The other PC is a network namespace named by WELVAVEL_HOME_PC, entered with "ip
            // netns exec".
            var server = Process.Start(otherPc ? new ProcessStartInfo("ip", "netns exec " + Environment.GetEnvironmentVariable("WELVAVEL_HOME_PC") + " \"" + exe + "\" " + args) { UseShellExecute = false }
                                               : new ProcessStartInfo(exe, args) { UseShellExecute = false });
            // A remote port is polled with WaitFor for up to 10 s. A local one uses WaitForPort
            // with 10.
            Assert.True(otherPc ? Launcher.WaitFor(() => OnlinePlay.PortOpen(OtherPc, 7890)) : OnlinePlay.WaitForPort(7890, 10));
            return server;
        }

        /// <summary>
        /// The test waits for exit so port 7890 is free for the next server.
        /// </summary>
        static void Stop(Process server) { server.Kill(); server.WaitForExit(); }

        static string Status(Launcher l) { return l.Get<Label>("status").Text; }

        static void Type(Launcher l, string field, string text) { l.Get<TextBox>(field).Text = text; }

        [Fact]
        public void CreateAccountSignOutAndSignIn()
        {
            string id = NewId();
            var said = new List<string>();
            using (var l = new Launcher())
            {
                // Fills the dialog in (ID, password, email) and presses the button; the dialog's line says what happened.
                Func<Form, string, string, string, string, string> press = (f, wanted, password, email, button) =>
                {
                    // The boxes are, in order, online ID, password and email.
                    var boxes = l.All(f).OfType<TextBox>().ToList();
                    boxes[0].Text = wanted; boxes[1].Text = password; boxes[2].Text = email;
                    l.All(f).OfType<Button>().First(b => b.Text == button).PerformClick();
                    // The dialog's last label is its status line, which says what happened.
                    return l.All(f).OfType<Label>().Last().Text;
                };
                l.Dialog = f =>
                {
                    if (f.Text != "Your jaldaRia account") return false;
                    // The first three attempts each break one rule: ID too short, password under
                    // 8, no email. Only the fourth is accepted, and returning true leaves the
                    // dialog to close itself.
                    said.Add(press(f, "ab", "password1", "me@home.example", "Create account"));
                    said.Add(press(f, id, "short", "me@home.example", "Create account"));
                    said.Add(press(f, id, "password1", "", "Create account"));
                    press(f, id, "password1", "me@home.example", "Create account");
                    return true;
                };
                l.Click("Sign in or create account", "Account");
                Assert.Equal(new[] { "An online ID is 3-16 letters, digits, - or _.", "A password is at least 8 characters.", "New accounts need an email." }, said);
                Assert.True(OnlinePlay.SignedIn(Launcher.Root));
                Assert.StartsWith("Signed in as " + id, l.Get<Label>("accountState").Text);
                // Only the derived key is stored, never the password itself.
                Assert.NotEqual("password1", OnlinePlay.Get(Ini, "account_key"));

                l.Click("Sign out", "Account");
                Assert.False(OnlinePlay.SignedIn(Launcher.Root));
                Assert.Equal("Not signed in. You can play offline without an account.", l.Get<Label>("accountState").Text);

                said.Clear();
                l.Dialog = f =>
                {
                    if (f.Text != "Your jaldaRia account") return false;
                    said.Add(press(f, id, "password2", "", "Sign in"));
                    // The upper-case ID still signs in, yet the ini keeps the ID as created, as
                    // checked just after.
                    press(f, id.ToUpperInvariant(), "password1", "", "Sign in");
                    return true;
                };
                l.Click("Sign in or create account", "Account");
                Assert.Equal(new[] { "Wrong online ID or password." }, said);
                Assert.Equal(id, OnlinePlay.Get(Ini, "online_id"));
                Assert.True(OnlinePlay.SignedIn(Launcher.Root));
            }
        }

        [Fact]
        public void HostInviteNewCodeRestartListAndStop()
        {
            string id = NewId();
            using (var l = SignedIn(id))
            {
                try
                {
                    l.Click("Start hosting", "Online");
                    // Starting the host may take up to 30 s. The state text is the failure
                    // message.
                    Assert.True(Launcher.WaitFor(() => l.Get<Label>("hostState").Text.StartsWith("Hosting:"), 30000), l.Get<Label>("hostState").Text);
                    Assert.Equal("127.0.0.1:7890", OnlinePlay.Get(Ini, "online_server"));
                    Assert.NotNull(OnlinePlay.StoredPassword(Launcher.Root, id));
                    Assert.Contains("players: " + id, new WebClient().DownloadString("http://127.0.0.1:7890/"));
                    string code = l.Get<Label>("inviteCode").Text;
                    string host, oldToken; int port;
                    Assert.True(OnlinePlay.ReadCode(code, out host, out port, out oldToken));
                    l.Click("Copy", "Online");
                    Assert.Equal("Invite code copied.", Status(l));

                    // Public listing is turned on before New code, so the listed code must carry
                    // the new token.
                    l.Get<CheckBox>("listPublicly").Checked = true;
                    l.Click("New code", "Online");
                    Assert.True(Launcher.WaitFor(() => Status(l).StartsWith("Hosting.") && l.Get<Button>("startHosting").Enabled, 30000), Status(l));
                    Assert.NotEqual(code, l.Get<Label>("inviteCode").Text);
                    // After a new code, the old token must be refused by the server.
                    var refused = OnlinePlay.Get("http://127.0.0.1:7890/welvavel/invite/join?token=" + oldToken + "&online=x&secret=y&pass=z", 5000);
                    Assert.Equal("False", OnlinePlay.Text(refused, "result"));
                    string newToken;
                    Assert.True(OnlinePlay.ReadCode(l.Get<Label>("inviteCode").Text, out host, out port, out newToken));
                    // PublicServers maps each code to its shown name. oldToken is only reused here
                    // as an out variable.
                    Assert.Contains(OnlinePlay.PublicServers(), s => s.Value == id + " (public)" && OnlinePlay.ReadCode(s.Key, out host, out port, out oldToken) && oldToken == newToken);

                    l.Click("Restart hosting", "Online");
                    Assert.True(Launcher.WaitFor(() => l.Get<Button>("startHosting").Enabled, 30000));
                    Assert.StartsWith("Hosting:", l.Get<Label>("hostState").Text);
                }
                finally
                {
                    l.Click("Stop hosting", "Online");
                }
                Assert.Equal("Not hosting.", l.Get<Label>("hostState").Text);
                // Stopping must close port 7890 as well as reset the label.
                Assert.False(OnlinePlay.PortOpen("127.0.0.1", 7890));
            }
        }

        [Fact]
        public void JoinAFriend()
        {
            string id = NewId();
            Process friend = Friend("123456789012");
            try
            {
                using (var l = SignedIn(id))
                {
                    l.Form.ShowSettings("Account", false);
                    Type(l, "joinCode", "WELVAVEL-12345");
                    l.Click("Join friend", "Account");
                    // A malformed code is refused in a message box before any network call.
                    Assert.Equal("That is not an invite code. It looks like WELVAVEL-XXXXX-XXXXX-XXXXX-XXXXX.", l.Messages.Last());

                    // Nothing listens on 7899, so the join must report that it could not reach the
                    // server.
                    Type(l, "joinCode", OnlinePlay.MakeCode(IPAddress.Loopback, 7899, "123456789012"));
                    l.Click("Join friend", "Account");
                    Assert.True(Launcher.WaitFor(() => l.Get<Label>("joinState").Text.StartsWith("Could not reach 127.0.0.1:7899")), l.Get<Label>("joinState").Text);

                    Type(l, "joinCode", OnlinePlay.MakeCode(IPAddress.Loopback, 7890, "123456789012"));
                    l.Click("Join friend", "Account");
                    Assert.True(Launcher.WaitFor(() => l.Get<Label>("joinState").Text.StartsWith("Joined")), l.Get<Label>("joinState").Text);
                    Assert.Equal("1", OnlinePlay.Get(Ini, "online"));
                    Assert.Equal("127.0.0.1:7890", OnlinePlay.Get(Ini, "online_server"));
                    Assert.NotNull(OnlinePlay.StoredPassword(Launcher.Root, id));
                    // Joining points the game config at the server's port 31313.
                    Assert.Contains("\"shadnet_server\":\"127.0.0.1:31313\"", File.ReadAllText(Path.Combine(Launcher.Root, "user", "custom_configs", "CUSA03220.json")));
                }
            }
            finally { Stop(friend); }
        }

        [Fact]
        public void FindServersByAddressOnThisNetworkAndPublicly()
        {
            string id = NewId(), friendName = NewId(), neighbour = NewId();
            // With no server anywhere nothing is found, and the whole home network is asked at once.
            var watch = Stopwatch.StartNew();
            // With no servers, the scan of the whole home network must finish within 8 s, which it
            // can only do by asking all hosts at once.
            Assert.Empty(OnlinePlay.FindServers(null));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 8000);
            Process friend = Friend("210987654321", friendName), other = Friend("321098765432", neighbour, true);
            try
            {
                using (var l = SignedIn(id))
                {
                    // The rows are read again on each call because the list is rebuilt as answers
                    // arrive.
                    Func<IEnumerable<string>> rows = () => l.All(l.Get<FlowLayoutPanel>("serverList")).OfType<Label>().Select(c => c.Text).ToList();
                    Type(l, "serverAddress", "127.0.0.1");
                    l.Click("Find servers", "Online");
                    Assert.True(Launcher.WaitFor(() => rows().Any(t => t.EndsWith(" ms"))), string.Join("|", rows()));
                    Assert.Contains(friendName + " at 127.0.0.1", rows());
                    // The same server appears twice, once found by address and once in the public
                    // list.
                    Assert.Contains(friendName + " (public)", rows());

                    Type(l, "serverAddress", "");
                    l.Click("Find servers", "Online");
                    // An empty address scans the home network and must find both the local friend
                    // and the other PC.
                    Assert.True(Launcher.WaitFor(() => rows().Any(t => t.StartsWith(friendName + " at ")) && rows().Contains(neighbour + " at " + OtherPc)), string.Join("|", rows()));
                    // Name, ping and Join on one line inside the row.
                    Control row = l.All(l.Get<FlowLayoutPanel>("serverList")).First(c => c.Text == neighbour + " at " + OtherPc).Parent;
                    Button join = row.Controls.OfType<Button>().Single();
                    // Every part must lie inside its row and share Join's vertical centre. Integer
                    // halves are used, so the heights must have matching parity.
                    foreach (Control part in row.Controls) Assert.True(row.ClientRectangle.Contains(part.Bounds) && part.Top + part.Height / 2 == join.Top + join.Height / 2, part.Text + " " + part.Bounds);
                    join.PerformClick();
                    Assert.True(Launcher.WaitFor(() => l.Get<Label>("joinState").Text.StartsWith("Joined " + OtherPc)), l.Get<Label>("joinState").Text);
                }
            }
            finally { Stop(friend); Stop(other); }
        }

        [Fact]
        public void StartPingsAJoinedServerOnAnotherPc()
        {
            // The ping starts while the window is built (issue 14): it must not end the start, refused or answered.
            foreach (bool answering in new[] { false, true })
            {
                Launcher.Clean();
                // The ini is written before the window is built, and Launcher(false) keeps it.
                OnlinePlay.WriteIni(Launcher.Root, new Dictionary<string, string> { { "online", "1" }, { "online_id", "racer7" }, { "online_server", OtherPc + ":7890" } });
                Process other = answering ? Friend("432109876543", null, true) : null;
                try
                {
                    using (var l = new Launcher(false))
                    {
                        Label state = l.Get<Label>("onlineState");
                        Assert.True(Launcher.WaitFor(() => state.Text.Contains(" Ping: ")), state.Text);
                        Assert.Matches("^Online as racer7 on the server at " + OtherPc + ":7890\\. Ping: " + (answering ? "[0-9]+ ms" : "no answer") + "\\.$", state.Text);
                    }
                }
                finally { if (other != null) Stop(other); }
            }
        }

        [Fact]
        public void FindMyInternetAddress()
        {
            using (var l = new Launcher())
            {
                l.Click("Find my internet address", "Online");
                Assert.True(Launcher.WaitFor(() => Status(l).StartsWith("This PC's internet address is 127.0.0.1.")), Status(l));
                var box = l.Get<DarkComboBox>("hostAddress");
                Assert.Equal("127.0.0.1   (internet, ports forwarded)", box.Items[0]);
                Assert.Equal(0, box.SelectedIndex);
            }
        }

        static Process[] Games()
        {
            // Only games started from this root count, so other GT7 processes are ignored.
            return Process.GetProcessesByName("GT7").Where(p => p.MainModule.FileName.StartsWith(Launcher.Root)).ToArray();
        }

        static bool Played(Launcher l)
        {
            l.Form.ShowHome(false);
            Assert.True(Launcher.WaitFor(() => l.Get<GlowButton>("play").Enabled));
            l.Click("Play");
            bool started = Launcher.WaitFor(() => Games().Length > 0, 20000);
            // Every started game is killed, so none is left running for the next step.
            foreach (Process game in Games()) using (game) { game.Kill(); game.WaitForExit(3000); }
            return started;
        }

        static string Config() { return File.ReadAllText(Path.Combine(Launcher.Root, "user", "custom_configs", "CUSA03220.json")); }

        [Fact]
        public void OnlineSwitchStartsYourServerOrChecksAFriendsBeforePlaying()
        {
            Dump.Make();
            using (var l = SignedIn(NewId()))
            {
                Dump.SetUp(l);
                try
                {
                    // WriteIni merges into the existing ini. With the server at this PC's own
                    // address, Play must start the local server on 7890 and 31313.
                    OnlinePlay.WriteIni(Launcher.Root, new Dictionary<string, string> { { "online", "1" }, { "online_server", "127.0.0.1:7890" } });
                    Assert.True(Played(l));
                    Assert.True(OnlinePlay.PortOpen("127.0.0.1", 7890) && OnlinePlay.PortOpen("127.0.0.1", 31313));
                    Assert.Contains("\"shadnet_server\":\"127.0.0.1:31313\"", Config());
                }
                finally { l.Click("Stop hosting", "Online"); }

                l.Answer = DialogResult.No;
                OnlinePlay.WriteIni(Launcher.Root, new Dictionary<string, string> { { "online_server", "127.0.0.2:7899" } });
                Assert.False(Played(l));
                Assert.Equal("The server at 127.0.0.2:7899 is not answering, so GT7 will take a long time to load. Play anyway?", l.Messages.Last());

                // With the switch off, Play skips the server check and turns the game's network
                // off.
                l.Get<ToggleRow>("onlineSwitch").Checked = false;
                Assert.True(Played(l));
                Assert.Equal("0", OnlinePlay.Get(Ini, "online"));
                Assert.Contains("\"shad_net_enabled\":false", Config());
            }
        }

        [Theory]
        [InlineData(null, 0)]
        [InlineData("1", 1)]
        public void AllowThroughFirewallRunsNetsh(string fail, int exit)
        {
            string log = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N") + ".log");
            // The netsh run logs each rule to this file. Setting WELVAVEL_NETSH_FAIL makes it
            // fail, after which only one rule line is written instead of 3.
            Environment.SetEnvironmentVariable("WELVAVEL_STUB_LOG", log);
            Environment.SetEnvironmentVariable("WELVAVEL_NETSH_FAIL", fail);
            try
            {
                // As the Online page's button starts it (the test host is not the launcher).
                string game = Path.Combine(Launcher.Root, "GT7.exe");
                // Verb "runas" needs UseShellExecute true.
                var info = new ProcessStartInfo(Path.Combine(Launcher.Root, "WelvaVel.exe"), "--allow-firewall \"" + game + "\"") { Verb = "runas", UseShellExecute = true };
                using (var elevated = Process.Start(info)) { Assert.True(elevated.WaitForExit(30000)); Assert.Equal(exit, elevated.ExitCode); }
                string rules = File.ReadAllText(log);
                // The log escapes spaces in the program path with a backslash.
                Assert.Contains("name=jaldaRia\\ online dir=in action=allow profile=any program=" + game.Replace(" ", "\\ "), rules);
                Assert.Equal(fail == null ? 3 : 1, rules.Split('\n').Count(line => line.Contains("jaldaRia")));
            }
            finally
            {
                // Both variables are cleared so later processes started by other tests do not
                // inherit them.
                Environment.SetEnvironmentVariable("WELVAVEL_STUB_LOG", null);
                Environment.SetEnvironmentVariable("WELVAVEL_NETSH_FAIL", null);
            }
        }

        [Fact]
        public void InviteCodeCarriesAddressPortAndTokenAndRefusesOthers()
        {
            string code = OnlinePlay.MakeCode(IPAddress.Parse("192.168.1.20"), 7890, "000123456789");
            // The code is WELVAVEL followed by four dash-separated groups of five characters from
            // A-Z and 2-9.
            Assert.Matches("^WELVAVEL(-[A-Z2-9]{5}){4}$", code);
            string host, token; int port;
            // Reading trims surrounding spaces and ignores case.
            Assert.True(OnlinePlay.ReadCode(" " + code.ToLowerInvariant() + " ", out host, out port, out token));
            Assert.Equal(new object[] { "192.168.1.20", 7890, "000123456789" }, new object[] { host, port, token });
            char[] typo = code.ToCharArray();
            // Index 12 falls in the first group, since "WELVAVEL-" takes indices 0-8. One changed
            // character there must make the code unreadable.
            typo[12] = typo[12] == 'A' ? 'B' : 'A';
            // It refuses a typo, one character short, one extra, spaces instead of dashes, a wrong
            // prefix, and an empty string.
            foreach (string other in new[] { new string(typo), code.Substring(0, code.Length - 1), code + "A", code.Replace('-', ' '), code.Replace("WELVAVEL", "WELVAVEX"), "" })
                Assert.False(OnlinePlay.ReadCode(other, out host, out port, out token), other);
        }

        [Fact]
        public void IniMergesAndNullRemovesAKey()
        {
            Launcher.Clean();
            OnlinePlay.WriteIni(Launcher.Root, new Dictionary<string, string> { { "online_id", "racer" }, { "account_key", "k" }, { "online", "1" } });
            // A null value removes that key. Keys not named are kept.
            OnlinePlay.WriteIni(Launcher.Root, new Dictionary<string, string> { { "account_key", null }, { "online", "0" } });
            Assert.Equal(new Dictionary<string, string> { { "online_id", "racer" }, { "online", "0" } }, Ini);
            // Get gives an empty string for a missing key.
            Assert.Equal("", OnlinePlay.Get(Ini, "account_key"));
            Assert.False(OnlinePlay.SignedIn(Launcher.Root));
            Assert.False(OnlinePlay.Enabled(Launcher.Root));
        }

        [Fact]
        public void AccountKeyHidesThePasswordAndFollowsIdAndPassword()
        {
            string key = OnlinePlay.AccountKey("Racer", "password1");
            Assert.DoesNotContain("password1", key);
            // The key ignores the case of the online ID but changes with any other ID or password.
            Assert.Equal(key, OnlinePlay.AccountKey("racer", "password1"));
            Assert.NotEqual(key, OnlinePlay.AccountKey("racer2", "password1"));
            Assert.NotEqual(key, OnlinePlay.AccountKey("racer", "password2"));
        }
    }
}
