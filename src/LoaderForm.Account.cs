/*
 * Runs the launcher's online account flow and part of its settings page. A modal sign-in dialog
 * posts a key built from the password to the account service and stores the returned ID, key and
 * pass in the ini. Invite codes, typed in or found by a background server search, are sent to the
 * host over HTTP, and the answer configures the game's server. The Play switch then hosts, checks
 * the server's port or plays offline, with preparingServer blocking a second start meanwhile.
 * Worker threads hand UI updates back through BeginInvoke, and the nested Widgets class holds the
 * graphics-page controls and their HDR, DLSS and PS4 Pro handlers.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace WelvaVel
{
    partial class LoaderForm : Form, IBackdrop
    {
        static readonly string[] FirmwareModules = { "libSceFont", "libSceFontFt", "libSceFreeTypeOt", "libSceJson2", "libSceNgs2" };
        static readonly string[] OptionalFirmwareModules = { "libSceJpegDec", "libScePngEnc" };
        /// <summary>
        /// Reverses the natural order by comparing b to a, so sorting 1, 3, 2 with it gives 3, 2,
        /// 1.
        /// </summary>
        sealed class Descending<T> : IComparer<T> where T : IComparable<T> { public int Compare(T a, T b) { return b.CompareTo(a); } }

        /// <summary>
        /// Builds one server line of name, ping and Join. A successful join then goes straight on
        /// to PlayWithServer.
        /// </summary>
        Control ServerRow(string code, string name)
        {
            Card card = new Card(Dark.Field) { AutoSize = false, Size = new Size(520, 52), Radius = 3, Edge = Color.Empty,
                                   Padding = new Padding(14, 8, 8, 8), Margin = new Padding(0, 0, 0, 6) };
            Label n = new Label { Text = name, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                                  Font = new System.Drawing.Font("Segoe UI Semibold", 10.0f) };
            Button join = new Button { Text = "Join", Tag = "accent", Dock = DockStyle.Right, Width = 96 };
            Label ping = new Label { Text = "...", Dock = DockStyle.Right, Width = 90, TextAlign = ContentAlignment.MiddleRight, ForeColor = Dark.DimText };
            { string h; int p; string token; if (OnlinePlay.ReadCode(code, out h, out p, out token)) {
                // The ping runs on a background thread so a slow or silent host does not freeze
                // the window.
                new System.Threading.Thread(delegate() {
                    int ms = OnlinePlay.Ping(h, p);
                    // BeginInvoke needs a window handle, so the result is dropped if the form has
                    // none yet. A negative ping means no reply.
                    if (IsHandleCreated) BeginInvoke(new Action(delegate() { ping.Text = ms < 0 ? "no answer" : ms + " ms"; }));
                }) { IsBackground = true }.Start(); } }
            // Copying the code into joinCode first matters because Join reads the code from that
            // box, not from this row.
            join.Click += delegate { joinCode.Text = code; Join(new Action(PlayWithServer)); };
            // The name label fills the space left over, while ping and Join are docked right.
            card.ColumnCount = 3; // name, ping and Join on one line
            card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            card.Controls.Add(n); card.Controls.Add(ping); card.Controls.Add(join);
            return card;
        }

        /// <summary>
        /// With then null this is browsing: it lists local results plus the public directory and
        /// joins nothing. With then set, it joins the first server found and passes then on to
        /// Join.
        /// </summary>
        void FindServers(Action then)
        {
            string typed = serverAddress.Text.Trim();
            System.Net.IPAddress ip;
            string address = System.Net.IPAddress.TryParse(typed, out ip) ? typed : null;
            if (typed.Length > 0 && address == null) { MessageBox.Show(this, "A server address looks like 192.168.1.20."); return; }
            SetStatus("Looking for servers...");
            new System.Threading.Thread(delegate() {
                var found = OnlinePlay.FindServers(address);
                if (then == null) found.AddRange(OnlinePlay.PublicServers()); // the directory only when browsing (LAN + own address stay as they are)
                // The search result is applied on the UI thread, because the list's controls
                // belong to it.
                this.BeginInvoke(new Action(delegate() {
                    serverList.Controls.Clear();
                    foreach (var kv in found) serverList.Controls.Add(ServerRow(kv.Key, kv.Value));
                    Dark.Apply(serverList);
                    SetStatus(found.Count == 0 ? "No servers found on your network."
                                               : found.Count + " server(s) found.");
                    if (then != null) {
                        if (found.Count == 0) { MessageBox.Show(this, "No servers found. Is the host's server running, on the same network, and allowed through their firewall?"); return; }
                        // found[0].Key is the first server's invite code, put where Join expects
                        // it.
                        joinCode.Text = found[0].Key;                       // first server found: join it, then do what was asked
                        Join(then);
                    }
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Checks run in order: signed in, then a valid online ID, then a parseable invite code. A
        /// missing sign-in opens the dialog and, on success, refreshes and calls Join again with
        /// the same done.
        /// </summary>
        void Join(Action done = null)
        {
            if (!OnlinePlay.SignedIn(root)) { AskForSignIn(new Action(delegate() { RefreshOnline(); Join(done); })); return; }
            string myId = accountId.Text.Trim();
            if (!ValidOnlineId(myId)) { AskForOnlineId(); return; }
            string host;
            string token;
            int port;
            if (!OnlinePlay.ReadCode(joinCode.Text, out host, out port, out token))
            { MessageBox.Show(this, "That is not an invite code. It looks like WELVAVEL-XXXXX-XXXXX-XXXXX-XXXXX."); return; }
            string vpnAddress = null;
            foreach (var a in OnlinePlay.LocalAddresses()) if (vpnAddress == null && Array.IndexOf(new[] { "Radmin VPN", "Tailscale", "ZeroTier", "Hamachi" }, a.Value) >= 0 && a.Key.Split('.')[0] == host.Split('.')[0]) vpnAddress = a.Key;
            joinState.Text = "Contacting " + host + "...";
            new System.Threading.Thread(delegate() {
                string result;
                bool joined = false;
                try {
                    // Sends the invite token, the escaped online ID, this install's secret and a
                    // fresh pass, with a 15000 ms timeout.
                    var r = OnlinePlay.Get("http://" + host + ":" + port + "/welvavel/invite/join?token=" + token +
                                           "&online=" + Uri.EscapeDataString(myId) + "&secret=" + OnlinePlay.Secret(root) + "&pass=" + OnlinePlay.FreshPass(root), 15000);
                    // Any result other than the text "True" is turned into an exception carrying
                    // the host's message, so it ends in the general catch.
                    if (OnlinePlay.Text(r, "result") != "True") throw new InvalidOperationException(OnlinePlay.Text(r, "message"));
                    // The password the host returns is stored for this ID before the server
                    // settings are switched over.
                    OnlinePlay.SetAccount(root, myId, OnlinePlay.Text(r, "password"));
                    UseShadNet(host);
                    UseServer(myId, host + ":" + port, vpnAddress);
                    result = "Joined " + host + " as " + myId + ". Press Play online.";
                    joined = true;
                } catch (System.Net.WebException e) {
                    result = "Could not reach " + host + ":" + port + " (" + e.Message + "). Is your friend hosting, with the ports forwarded or on the same VPN as you?";
                } catch (Exception e) { result = "Could not join: " + e.Message; }
                // done runs only after a successful join. On failure a message box appears, but
                // only when a done action was given.
                this.BeginInvoke(new Action(delegate() { joinState.Text = result; RefreshOnline(); SetStatus(result);
                    if (done != null) { if (joined) done(); else MessageBox.Show(this, result); } }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Marks online as "0" in the ini and turns off both network settings, so Play starts
        /// offline.
        /// </summary>
        void GoOffline()
        {
            OnlinePlay.WriteIni(root, new Dictionary<string, string> { { "online", "0" } });
            WriteSetting("General", "shad_net_enabled", false);
            WriteSetting("General", "connected_to_network", false);
            RefreshOnline();
        }

        // True when online play is on but there is no account to play with.
        bool NeedsAccount
        {
            get {
                // Any ini value other than "0" counts as online play being on.
                return OnlinePlay.Get(OnlinePlay.ReadIni(root), "online") != "0" && !HasAccount;
            }
        }

        bool HasAccount
        {
            get {
                var ini = OnlinePlay.ReadIni(root);
                string id = OnlinePlay.Get(ini, "online_id");
                // All three are needed: signed in, a server set, and a stored password for the
                // saved online ID.
                return OnlinePlay.SignedIn(root) && OnlinePlay.Get(ini, "online_server").Length > 0 && OnlinePlay.StoredPassword(root, id) != null;
            }
        }

        // Offered whenever online play needs an account, so existing accounts can "log in".
        void AskForSignIn(Action done)
        {
            // done runs only when the dialog closes with OK, which only a successful account call
            // sets; Cancel or closing the window skips it.
            using (Form f = new Form { Text = "Your jaldaRia account", FormBorderStyle = FormBorderStyle.FixedDialog,
                                       MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                                       ClientSize = new Size(470, 400), BackColor = Dark.Panel }) {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16), BackColor = Color.Transparent };
                panel.Controls.Add(Hint("One account for every jaldaRia server. New here? Fill in everything and press Create account."));
                TextBox id = OnlineField(panel, "Online ID", OnlinePlay.Get(OnlinePlay.ReadIni(root), "online_id"));
                TextBox password = OnlineField(panel, "Password (at least 8 characters)", ""); password.UseSystemPasswordChar = true;
                TextBox email = OnlineField(panel, "Email (new accounts only)", "");
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0), BackColor = Color.Transparent };
                Button signIn = new Button { Text = "Sign in", AutoSize = true, Tag = "accent", Margin = new Padding(0, 0, 10, 0) };
                Button make = new Button { Text = "Create account", AutoSize = true, Margin = new Padding(0, 0, 10, 0) };
                Button cancel = new Button { Text = "Cancel", AutoSize = true, Margin = new Padding(0), DialogResult = DialogResult.Cancel };
                buttons.Controls.AddRange(new Control[] { signIn, make, cancel });
                panel.Controls.Add(buttons);
                Label state = Hint(""); panel.Controls.Add(state);
                f.Controls.Add(panel); f.CancelButton = cancel;
                // Shared by both buttons; making picks the register endpoint and requires an
                // email, otherwise the account is only checked.
                Action<bool> send = delegate(bool making) {
                    string wanted = id.Text.Trim(), mail = email.Text.Trim();
                    if (!ValidOnlineId(wanted)) { state.Text = "An online ID is 3-16 letters, digits, - or _."; return; }
                    if (password.Text.Length < 8) { state.Text = "A password is at least 8 characters."; return; }
                    // IndexOf('@') <= 0 rejects both a missing @ and one at the start: "@x" fails,
                    // "a@x" passes.
                    if (making && mail.IndexOf('@') <= 0) { state.Text = "New accounts need an email."; return; }
                    // The call below blocks the UI thread, so f.Update paints the status text
                    // before it starts.
                    state.Text = "Contacting the account service..."; f.Update(); f.UseWaitCursor = true;
                    try {
                        // The account is not the password itself: it is a key built from it.
                        string key = OnlinePlay.AccountKey(wanted, password.Text);
                        var fields = new Dictionary<string, object>();
                        fields["online"] = wanted; fields["password"] = key;
                        if (making) fields["email"] = mail;
                        var r = OnlinePlay.Post("https://accounts.example/account/" + (making ? "register" : "check"), fields, 15000);
                        if (OnlinePlay.Text(r, "result") != "True") { state.Text = OnlinePlay.Text(r, "message"); return; }
                        // The online ID is stored as the service returns it, together with the key
                        // and the service's pass.
                        OnlinePlay.WriteIni(root, new Dictionary<string, string> { { "online_id", OnlinePlay.Text(r, "online") }, { "account_key", key }, { "account_pass", OnlinePlay.Text(r, "pass") } });
                        f.DialogResult = DialogResult.OK;
                    } catch (Exception e) { state.Text = e is System.Net.WebException ? "Could not reach the account service. Check your internet." : e.Message; }
                    finally { f.UseWaitCursor = false; }
                };
                signIn.Click += delegate { send(false); };
                make.Click += delegate { send(true); };
                Dark.Apply(f);
                if (f.ShowDialog(this) == DialogResult.OK) done();
            }
        }

        // An invite code kept in community.txt, if the file holds one.
        string CommunityCode
        {
            get {
                // Returns null when the file is missing or its trimmed text is not a valid invite
                // code.
                string file = Path.Combine(root, "community.txt");
                if (!File.Exists(file)) return null;
                string code = File.ReadAllText(file).Trim(); string h; int p; string k;
                return OnlinePlay.ReadCode(code, out h, out p, out k) ? code : null;
            }
        }

        void AskForOnlineId()
        {
            MessageBox.Show(this, "Set your online ID in Settings > Account first (3-16 letters, digits, - or _).", "jaldaRia");
            // Opens settings on the Account page and puts the focus on the ID box.
            this.ShowSettings("Account", true); accountId.Focus();
        }

        /// <summary>
        /// Creates accountState, signOut, accountId, joinCode and joinState, which Join and the
        /// status code read. It therefore has to run before any of them is used.
        /// </summary>
        void BuildAccountPage()
        {
            var p = NewPage("Account", "Account", "Your online account for playing with friends. Offline play needs no account.");
            var state = Section(p, "Status");
            accountState = Hint(""); state.Controls.Add(accountState);
            signOut = new Button { Text = "Sign out", AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            signOut.Click += delegate {
                if (MessageBox.Show(this, "Sign out? Play then starts GT7 offline. Your account stays yours; sign in again to use it.", "Sign out", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                // Clears online_server to empty and passes null for the stored key and pass, then
                // GoOffline sets online to "0".
                OnlinePlay.WriteIni(root, new Dictionary<string, string> { { "online_server", "" }, { "account_key", null }, { "account_pass", null } }); GoOffline();
            };
            var signInButton = new Button { Text = "Sign in or create account", AutoSize = true, Tag = "accent", Margin = new Padding(0, 10, 10, 0) };
            signInButton.Click += delegate { AskForSignIn(new Action(RefreshOnline)); };
            FlowLayoutPanel accountRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), BackColor = Color.Transparent };
            accountRow.Controls.AddRange(new Control[] { signInButton, signOut });
            state.Controls.Add(accountRow);
            var join = Section(p, "Join or host");
            join.Controls.Add(Hint("Your account works on every server. Join a friend with their invite code, or host your own server."));
            // Read-only, so the ID shown here comes from the ini and changes only through the
            // sign-in dialog.
            accountId = OnlineField(join, "Your online ID", OnlinePlay.Get(OnlinePlay.ReadIni(root), "online_id")); accountId.ReadOnly = true;
            join.Controls.Add(Hint("Enter the invite code your friend's jaldaRia shows. It points GT7 at their server."));
            // Prefilled from community.txt when it holds a valid code, else empty.
            joinCode = OnlineField(join, "Invite code (to join a friend)", CommunityCode ?? "");
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0), BackColor = Color.Transparent };
            Button joinButton = new Button { Text = "Join friend", AutoSize = true, Tag = "accent", Margin = new Padding(0, 0, 10, 0) };
            Button host = new Button { Text = "Host my own server", AutoSize = true, Margin = new Padding(0) };
            joinButton.Click += delegate { Join(new Action(RefreshOnline)); };
            host.Click += delegate { StartHosting(new Action(RefreshOnline)); };
            buttons.Controls.AddRange(new Control[] { joinButton, host });
            join.Controls.Add(buttons);
            joinState = Hint("");
            join.Controls.Add(joinState);
            join.Controls.Add(Hint("Hosting, invite codes and the firewall are on the Online page."));
            RefreshOnline();
        }

        // Online switch: with an account it plays with the server (starting yours first if you host it); otherwise offline.
        void PlayFromSwitch()
        {
            // Ignored while a server is being started or checked, so repeated clicks start nothing
            // twice.
            if (preparingServer) return;
            if (OnlinePlay.Enabled(root)) PlayWithServer();
            else { GoOffline(); Play(); }
        }

        // The account Play path: host or check the server, then GT7. A friend's server is checked for an answer first.
        void PlayWithServer()
        {
            if (preparingServer) return;
            // Signed in with a local server but no full account: host first, and Play runs once
            // hosting is done.
            if (NeedsAccount && OnlinePlay.SignedIn(root) && OnlinePlay.Get(OnlinePlay.ReadIni(root), "online_server").StartsWith("127.0.0.1"))
            { preparingServer = true; SetStatus("Starting your server..."); StartHosting(new Action(Play)); return; }
            if (NeedsAccount) { MessageBox.Show(this, OnlinePlay.SignedIn(root) ? "You're signed in. Join a friend or host your own server in Settings > Account, or turn Online play off in Settings > Online." : "Online play needs an account. Sign in or make one in Settings > Account, or turn Online play off in Settings > Online.", "jaldaRia"); this.ShowSettings("Account", true); return; }
            string server = OnlinePlay.Get(OnlinePlay.ReadIni(root), "online_server");
            if (!OnlinePlay.Enabled(root)) { Play(); return; }
            UseShadNet(server.Substring(0, Math.Max(0, server.LastIndexOf(':'))));
            if (server.StartsWith("127.0.0.1"))
            {
                // The own server is already running, so play at once.
                if (Hosting) { Play(); return; }               // already running
                preparingServer = true; SetStatus("Starting your server...");
                StartHosting(new Action(Play));
                return;
            }
            preparingServer = true;
            SetStatus("Checking the server at " + server + "...");
            new System.Threading.Thread(delegate() {
                int colon = server.LastIndexOf(':');
                int port;
                bool open = colon > 0 && int.TryParse(server.Substring(colon + 1), out port) && OnlinePlay.PortOpen(server.Substring(0, colon), port);
                this.BeginInvoke(new Action(delegate() {
                    // The flag is cleared before Play or the question, so the switch works again
                    // whatever the answer.
                    preparingServer = false;
                    if (open || MessageBox.Show(this, "The server at " + server + " is not answering, so GT7 will take a long time to load. Play anyway?", "jaldaRia", MessageBoxButtons.YesNo) == DialogResult.Yes) Play();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts this program again elevated with --allow-firewall and the game path. It waits up
        /// to 30 seconds and treats a nonzero exit code as failure.
        /// </summary>
        void AllowThroughFirewall()
        {
            try {
                // The runas verb only works through the shell, hence UseShellExecute.
                var info = new ProcessStartInfo(Application.ExecutablePath, "--allow-firewall \"" + Exe + "\"") { Verb = "runas", UseShellExecute = true };
                using (var elevated = Process.Start(info)) {
                    // When the wait runs out, the elevated process is left running; only the
                    // status reports it.
                    if (!elevated.WaitForExit(30000)) { SetStatus("Firewall not changed: netsh did not finish."); return; }
                    if (elevated.ExitCode != 0) { SetStatus("Firewall not changed: netsh reported an error."); return; }
                }
                SetStatus("Windows Firewall now lets jaldaRia online play in (rules named \"jaldaRia online\").");
            }
            catch (Exception e) { SetStatus("Firewall not changed: " + e.Message); }
        }

        void LoaderForm_Shown(object sender, EventArgs e) { Dark.TitleBar(this); }
        void play_Click(object sender, EventArgs e) { PlayFromSwitch(); }
        void gear_Click(object sender, EventArgs e) { this.ShowSettings(lastPage, true); }
        void update_Click(object sender, EventArgs e) { InstallUpdate(); }
        void home_StateChanged(object sender, EventArgs e) { home.Status = status.Text; home.Invalidate(false); }
        /// <summary>
        /// Skips the refresh while busy is set, so a timer tick does not change state during other
        /// work.
        /// </summary>
        void Watcher_Tick(object sender, EventArgs e)
        {
            if (!busy) RefreshState();
        }

        void back_Click(object sender, EventArgs e) { this.ShowHome(true); }
        void setup_Click(object sender, EventArgs e) { StartSetup(); }
        void folderButton_Click(object sender, EventArgs e) { OpenFolder(); }

        // A label, then a dropdown, on one line.
        static FlowLayoutPanel Row(string text, DarkComboBox combo, Label note)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 0), WrapContents = false };
            // A fixed width keeps the dropdowns in one column however many rows follow.
            row.Controls.Add(new Label { Text = text, AutoSize = false, Width = 110, Height = 20,
                                         BackColor = Color.Transparent, Margin = new Padding(0, 6, 8, 0) });
            row.Controls.Add(combo);
            return row;
        }

        // A muted heading.
        static Label ToggleHeading()
        {
            // MaximumSize with height 0 wraps the text at 860 px with no height limit.
            return new Label { AutoSize = true, MaximumSize = new Size(860, 0), BackColor = Color.Transparent, ForeColor = Dark.DimText,
                               Tag = "heading", Margin = new Padding(2, 2, 0, 4) };
        }

        void OpenLogs() { OpenSubfolder("logs"); }
        void OpenShaders() { OpenSubfolder("shaders"); }
        void OpenPhotos() { OpenSubfolder("Photos"); }

        // Saved straight away, as a tick box does; a failure to write the file is shown.
        void SaveEnv(List<EnvVar> chosen)
        {
            // The in-memory list changes even when saving fails, so the UI keeps the choice until
            // the next load.
            settings.Env = chosen;
            try { settings.Save(); } catch (Exception e) { MessageBox.Show(this, "Could not save the switches: " + e.Message); }
        }

        sealed partial class Widgets
        {
            public GlowButton gear;
            public Panel sidebar;
            public Label back;
            public Label sideVersion;
            public Label gameStatus;
            public bool fsr3Installed;
            public string dlssDir;
            public DarkComboBox method;
            public Label methodNote;
            public Label methodProWarning;
            public string[] qualityKeys;
            public double[] qualityScales;
            public DarkComboBox quality;
            public Label qualityNote;
            public CheckBox rcas;
            public string[] detailKeys;
            public DarkComboBox detail;
            public Label detailNote;
            public FlowLayoutPanel detailRow;
            public bool detailKnown;
            public Label dlssStatus;
            public DarkComboBox fg;
            public Label fgNote;
            public Label fgAdvice;
            public DarkComboBox mult;
            public FlowLayoutPanel multRow;
            public CheckBox hdrOutput;
            public NumericUpDown hdrPeak;
            public NumericUpDown hdrWhite;
            /// <summary>
            /// The last peak value written to the settings, used to tell a step down from 300 and
            /// to skip rewriting the same value.
            /// </summary>
            public int hdrPeakShown;
            public string[] proKeys;
            public DarkComboBox proMode;
            public Label proNote;
            public Label proDlssWarning;
            public int lastPro;
            public bool proReverting;
            public CheckBox[] proBoxes;
            /// <summary>
            /// True only while ApplyPro ticks the boxes in its loop.
            /// </summary>
            public bool proApplying;
            public Action proDropUnshownDlss;
            public Action proDlssRefresh;
            public Action proRefresh;
            public Action proApply;
            public Func<int> proModeOfBoxes;
            public bool loading;
            public Func<string, bool> has;
            public Func<bool> dlssReady;
            public Func<bool> dlssgReady;
            public Action save;
            public Action refresh;
            public Action load;
            public Action refreshDlss;
            public int lastMethod;
            public int lastFg;
            public DarkComboBox fpsLock;
            public string[] sharpnessValues;
            public DarkComboBox sharpness;
            public Label sharpnessHint;
            public NumericUpDown cacheSize;
            public DarkCheckBox cacheUnlimited;
            public DarkComboBox mode;
            public DarkComboBox batch;
            public int[] batchValues;
            public DarkComboBox logLevel;
            public ToggleRow advancedShown;
            public Panel advancedPanel;
            public Action<bool> showAdvanced;
            public System.Windows.Forms.Timer stateTimer;
            public LoaderForm form;
            /// <summary>
            /// Static, so one formatter is shared by every Widgets instance.
            /// </summary>
            static Func<double, string> scaleText;

            public void BackEnter(object sender, EventArgs e) { back.ForeColor = Dark.Text; }
            public void BackLeave(object sender, EventArgs e) { back.ForeColor = Dark.DimText; }

            public void SidebarLayout(object sender, LayoutEventArgs e)
            {
                // Keeps the version label 28 px from the left and 24 px above the sidebar's bottom
                // at each layout.
                sideVersion.Location = new Point(28, sidebar.ClientSize.Height - sideVersion.Height - 24);
            }

            public void StatusChanged(object sender, EventArgs e) { gameStatus.Text = form.status.Text; }

            public void PaperWhiteChanged(object sender, EventArgs e)
            {
                // The NumericUpDown value is a decimal and is truncated to whole nits for the
                // setting.
                try { form.WriteSetting("GPU", "hdr_paper_white_nits", (int)hdrWhite.Value); }
                catch (Exception x) { MessageBox.Show(form, "Could not save the setting: " + x.Message); }
            }

            /// <summary>
            /// Both nit fields take input only while HDR output is ticked.
            /// </summary>
            public void HdrOutputChanged(object sender, EventArgs e) { hdrPeak.Enabled = hdrWhite.Enabled = hdrOutput.Checked; }

            public void PeakChanged(object sender, EventArgs e)
            {
                int nits = (int)hdrPeak.Value;
                // Between off and 300 nits: stepping down from 300 goes to off, anything else snaps up to 300.
                if (nits > 0 && nits < 300) { hdrPeak.Value = hdrPeakShown == 300 && nits == 300 - (int)hdrPeak.Increment ? 0 : 300; return; }
                // An unchanged value is not written again.
                if (nits == hdrPeakShown) return;
                // hdrPeakShown moves only after a successful write, so a failed save is tried
                // again on the next change.
                try { form.WriteSetting("GPU", "hdr_display_peak_nits", nits); hdrPeakShown = nits; }
                catch (Exception x) { MessageBox.Show(form, "Could not save the setting: " + x.Message); }
            }

            public void DropUnshownDlss()
            {
                // Writes dlss_enabled false only when the method dropdown is not at index 3 and
                // the setting is currently on.
                if (method.SelectedIndex == 3 || !form.ReadSetting("GPU", "dlss_enabled", false)) return;
                try { form.WriteSetting("GPU", "dlss_enabled", false); }
                catch (Exception x) { MessageBox.Show(form, "Could not save the setting: " + x.Message); }
            }

            public void ShowProDlssWarning()
            {
                // A clash is the first pro box ticked while the method dropdown is at index 3;
                // both warnings show or hide together.
                bool clash = proBoxes[0].Checked && method.SelectedIndex == 3;
                methodProWarning.Visible = clash;
                proDlssWarning.Visible = clash;
            }

            public void RefreshPro()
            {
                // The DLSS refresh runs first, then the note is picked from the mode index, with
                // any index outside 0 to 3 treated as a custom choice.
                proDlssRefresh();
                switch (proMode.SelectedIndex)
                {
                    case 0: proNote.Text = "As a PS4: native 1920 x 1080, no box ticked."; break;
                    case 1: proNote.Text = "As a PS4 Pro on a 4K TV: the checkerboard picture, the other settings off."; break;
                    case 2: proNote.Text = "As a PS4 Pro on a 1080p TV (PS4 Pro mode on): native 1920 x 1080, the five other settings on."; break;
                    case 3: proNote.Text = "Everything on: the 4K TV picture with the 1080p TV's settings. The heaviest."; break;
                    default:
                        // For a custom choice the note follows the first box, which this code
                        // treats as the checkerboard mode.
                        proNote.Text = proBoxes[0].Checked ? "Your own choice of the boxes below, in the game's PS4 Pro mode (checkerboard)."
                                                           : "Your own choice of the boxes below, in the PS4 mode (no checkerboard).";
                        break;
                }
            }

            public void ApplyPro()
            {
                int chosen = proMode.SelectedIndex;
                // Index 4 is the custom choice, so the boxes keep what the user ticked.
                if (chosen == 4) return;
                proApplying = true;
                for (int i = 0; i < proBoxes.Length; i++)
                    proBoxes[i].Checked = chosen == 3 || (chosen == 1 && i == 0) || (chosen == 2 && i != 0);
                proApplying = false;
            }
        }
    }
}
