/*
 * The program's entry point and the loader window's Online page. Main points TMP and TEMP at a
 * folder beside the executable. It then checks the arguments in a fixed order: firewall rules,
 * setup without a window, preparing a game executable, and three off-screen picture modes. When
 * none of these match, it runs the window. The Online page's handlers read and write the settings
 * ini through OnlinePlay, keep an invite token in the server data folder, and start or stop the
 * server processes. RefreshOnline redraws everything from the ini and the running processes. The
 * refreshingOnline flag keeps its own update of the switch from running the switch handler again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace WelvaVel
{
    internal partial class LoaderForm : Form, IBackdrop
    {
        /// <summary>Starts the window, or handles one of the command line jobs: opening the
        /// firewall, setting up without a window, preparing a game executable, or saving a
        /// picture of a page, of the controller previews or of the ports window.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // These two calls must run before any form is created, which is why they come ahead of
            // every mode, including the snapshot modes that build windows.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Child processes started later by this process inherit TMP and TEMP. If the
                // folder cannot be made, the error is swallowed and startup goes on with the
                // inherited temp settings.
                string temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
                Directory.CreateDirectory(temp);
                Environment.SetEnvironmentVariable("TMP", temp);
                Environment.SetEnvironmentVariable("TEMP", temp);
            }
            catch
            {
            }

            // Modes are matched on exact argument count and position, and the first match wins.
            // For example, "--allow-firewall --setup" runs the firewall mode and never reaches the
            // --setup check.
            if (args.Length == 2 && args[0] == "--allow-firewall")
            {
                try
                {
                    // The returned value becomes the process exit code, and any exception becomes
                    // exit code 1.
                    return OnlinePlay.AddFirewallRules(args[1]);
                }
                catch
                {
                    return 1;
                }
            }

            // Unlike the other modes, --setup is found at any position and with any number of
            // arguments. A three-argument "--prepare x --setup" therefore runs setup, because the
            // --prepare check needs exactly two arguments.
            if (args.Contains("--setup"))
            {
                return new LoaderForm().SetupWithoutWindow();
            }

            if (args.Length == 2 && args[0] == "--prepare")
            {
                try
                {
                    // The path is resolved against the current directory before use. On failure
                    // only the message goes to standard error and the exit code is 1.
                    GameExe.Prepare(Path.GetFullPath(args[1]), null);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            // The form is shown far off screen and kept off the taskbar, so it gets a handle and
            // lays out without being seen.
            if ((args.Length == 2 || args.Length == 3) && args[0] == "--snapshot")
            {
                using (LoaderForm form = new LoaderForm())
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-4000, -4000);
                    form.ShowInTaskbar = false;
                    form.Show();
                    if (args.Length == 3)
                    {
                        // The third argument is looked up as a page name first, then as a controls
                        // tab. "settings" gives page 1, and "wheel" opens page 2 with tab 2. Any
                        // other word goes to ShowSettings with its first letter upper-cased, so
                        // "audio" becomes "Audio".
                        int page = Array.IndexOf(new[] {"home", "settings", "controls"}, args[2]);
                        int tab = Array.IndexOf(new[] {"keyboard", "wheel"}, args[2]);
                        if (page >= 0)
                        {
                            form.ShowPage(page);
                        }
                        else if (tab >= 0)
                        {
                            form.ShowPage(2);
                            form.ShowControlsTab(tab + 1);
                        }
                        else
                        {
                            form.ShowSettings(char.ToUpperInvariant(args[2][0]) + args[2].Substring(1), false);
                        }
                    }
                    // Pending layout and paint messages run here, after the page switch and before
                    // the capture.
                    Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            // The backdrop is painted first, then every visible child control is
                            // painted over it.
                            g.Clear(Dark.Back);
                            form.DrawBackdrop(form, g, false);
                        }
                        // In Windows Forms, index 0 is the top of the z-order. Walking from the
                        // last index to the first paints the bottom control first, so upper
                        // controls cover lower ones as they do on screen.
                        for (int i = form.Controls.Count - 1; i >= 0; i--)
                        {
                            Control control = form.Controls[i];
                            if (control.Visible)
                            {
                                DrawWhole(control, bitmap, control.Bounds);
                            }
                        }
                        bitmap.Save(args[1], ImageFormat.Png);
                    }
                    form.Close();
                }
                return 0;
            }

            if (args.Length == 2 && args[0] == "--snapshot-previews")
            {
                // Four previews are placed side by side on a sheet 1680 by 290 pixels. The first
                // uses the enum's default value, and only index 3 (Generic) is drawn disconnected.
                const int PreviewWidth = 420, PreviewHeight = 290;
                PadKind[] kinds = {default(PadKind), PadKind.DualSense, PadKind.Xbox, PadKind.Generic};
                using (Bitmap sheet = new Bitmap(PreviewWidth * kinds.Length, PreviewHeight))
                {
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        // Fixed inputs (a pressed button, shoulder and d-pad, tilted sticks, half
                        // and full triggers) make each preview show pressed and moved states.
                        using (ControllerPreview preview = new ControllerPreview
                        {
                            Kind = kinds[i],
                            Connected = i != 3,
                            Caption = kinds[i].ToString(),
                            Size = new Size(PreviewWidth, PreviewHeight),
                            Cross = true,
                            R1 = true,
                            PadLeft = true,
                            LX = -0.8f,
                            RY = 0.6f,
                            L2 = 0.5f,
                            R2 = 1f
                        })
                        using (Bitmap single = new Bitmap(PreviewWidth, PreviewHeight))
                        {
                            preview.DrawToBitmap(single, new Rectangle(0, 0, PreviewWidth, PreviewHeight));
                            // Each preview is copied into the shared sheet at x = 420 × i, so the
                            // Xbox preview (i = 2) starts at x = 840.
                            using (Graphics g = Graphics.FromImage(sheet))
                            {
                                g.DrawImage(single, PreviewWidth * i, 0);
                            }
                        }
                    }
                    sheet.Save(args[1], ImageFormat.Png);
                }
                return 0;
            }

            if (args.Length == 2 && args[0] == "--snapshot-ports")
            {
                // The ports window gets an empty first argument, null and a callback that ignores
                // its arguments.
                using (Form ports = new PortsForm("", null, (string chosen, string[] names) => { }))
                {
                    ports.StartPosition = FormStartPosition.Manual;
                    ports.Location = new Point(-4000, -4000);
                    ports.ShowInTaskbar = false;
                    ports.Show();
                    Application.DoEvents();
                    // Unlike the page snapshot, messages are pumped for about 200 ms in 20 ms
                    // steps before the capture.
                    DateTime until = DateTime.Now.AddMilliseconds(200);
                    while (DateTime.Now < until)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    using (Bitmap bitmap = new Bitmap(ports.ClientSize.Width, ports.ClientSize.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.Clear(Dark.Back);
                        }
                        // Every control is painted here, hidden ones included, bottom of the
                        // z-order first.
                        for (int i = ports.Controls.Count - 1; i >= 0; i--)
                        {
                            Control control = ports.Controls[i];
                            DrawWhole(control, bitmap, control.Bounds);
                        }
                        bitmap.Save(args[1], ImageFormat.Png);
                    }
                    ports.Close();
                }
                return 0;
            }

            // Without a recognised mode, the normal window runs and the exit code is always 0.
            Application.Run(new LoaderForm());
            return 0;
        }

        /// <summary>
        /// The folders nest as root/server, then server/shadnet and server/server-data. The invite
        /// token file sits in server-data.
        /// </summary>
        private string ServerFolder
        {
            get { return Path.Combine(root, "server"); }
        }

        private string ShadNetFolder
        {
            get { return Path.Combine(ServerFolder, "shadnet"); }
        }

        private string ServerData
        {
            get { return Path.Combine(ServerFolder, "server-data"); }
        }

        private string TokenPath
        {
            get { return Path.Combine(ServerData, "invite.token"); }
        }

        /// <summary>The Online page: hosting with an invite code, finding servers, and the
        /// switch that decides whether Play starts the game online.</summary>
        private void BuildOnlinePage()
        {
            TableLayoutPanel page = NewPage("Online", "Online", "Host GT7's online service on this PC and invite friends with a code (joining a friend is in Settings > Account). Room races are peer to peer, so every player needs to reach the others: the same network, a VPN (Radmin VPN, Tailscale), or the internet with port 3658 forwarded on every player's router.");
            // The ini is read once here for the initial address, public-listing and switch values.
            // Later changes are written straight to the ini by the handlers.
            Dictionary<string, string> ini = OnlinePlay.ReadIni(root);

            TableLayoutPanel host = Section(page, "Host");
            host.Controls.Add(Hint("Runs GT7's online service here (WelvaVelServer and shadNet, in the server folder). Friends join with the invite code below; you play too, with the online ID from Settings > Account."));
            host.Controls.Add(FieldLabel("Friends reach this PC at"));
            FlowLayoutPanel addressRow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
            hostAddress = new DarkComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Width = 420,
                Margin = new Padding(0, 0, 8, 0)
            };
            // The addresses list and the combo's items are parallel: item i shows addresses[i].
            // SelectedAddress depends on this, so every insert must go into both at the same
            // index.
            addresses = OnlinePlay.LocalAddresses();
            string savedAddress = OnlinePlay.Get(ini, "invite_address");
            // A saved address that is not one of this PC's local addresses is put first and
            // labelled as an internet address.
            if (savedAddress.Length > 0 && !addresses.Any(a => a.Key == savedAddress))
            {
                addresses.Insert(0, new KeyValuePair<string, string>(savedAddress, "internet, ports forwarded"));
            }
            foreach (KeyValuePair<string, string> address in addresses)
            {
                hostAddress.Items.Add(address.Key + "   (" + address.Value + ")");
            }
            if (hostAddress.Items.Count > 0)
            {
                // FindIndex gives -1 when the saved address is empty or not found, and Math.Max
                // turns that into 0, so the first address is chosen.
                hostAddress.SelectedIndex = Math.Max(0, addresses.FindIndex(a => a.Key == savedAddress));
            }
            // Both picking and typing rebuild the invite code. Text that is not an IPv4 address
            // shows "-".
            hostAddress.SelectedIndexChanged += (sender, e) => ShowInviteCode();
            hostAddress.TextChanged += (sender, e) => ShowInviteCode();
            Button findAddress = new Button
            {
                Text = "Find my internet address",
                AutoSize = true,
                Margin = new Padding(0)
            };
            findAddress.Click += (sender, e) => FindPublicAddress();
            addressRow.Controls.Add(hostAddress);
            addressRow.Controls.Add(findAddress);
            host.Controls.Add(addressRow);
            host.Controls.Add(Hint("For friends over the internet, forward these ports on your router to this PC: TCP and UDP " + 7890 + " (WelvaVelServer and its relay for players who cannot reach each other), TCP " + 31313 + " and " + 31315 + " (shadNet) and TCP and UDP " + 3658 + " (the game), then use your internet address."));

            FlowLayoutPanel hostButtons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0),
                BackColor = Color.Transparent
            };
            startHosting = new Button
            {
                Text = "Start hosting",
                AutoSize = true,
                Tag = "accent",
                Margin = new Padding(0, 0, 10, 0)
            };
            stopHosting = new Button
            {
                Text = "Stop hosting",
                AutoSize = true,
                Margin = new Padding(0, 0, 10, 0)
            };
            Button serverStatus = new Button
            {
                Text = "Server status",
                AutoSize = true,
                Margin = new Padding(0)
            };
            // The Start hosting button passes null to StartHosting.
            startHosting.Click += (sender, e) => StartHosting(null);
            stopHosting.Click += (sender, e) => StopHosting();
            serverStatus.Click += (sender, e) =>
            {
                try
                {
                    // This opens the local status page on port 7890 in the default browser, and
                    // any failure to launch is ignored.
                    Process.Start("http://127.0.0.1:" + 7890 + "/");
                }
                catch (Exception)
                {
                }
            };
            hostButtons.Controls.AddRange(new Control[] {startHosting, stopHosting, serverStatus});
            host.Controls.Add(hostButtons);

            listPublicly = new CheckBox
            {
                Text = "List my server publicly (anyone can join, and everyone can see this PC's internet address)",
                AutoSize = true,
                Checked = OnlinePlay.Get(ini, "public_server") == "1",
                Margin = new Padding(0, 8, 0, 0)
            };
            // Each toggle writes only the public_server key, as "1" or "0".
            listPublicly.CheckedChanged += (sender, e) =>
                OnlinePlay.WriteIni(root, new Dictionary<string, string> {{"public_server", listPublicly.Checked ? "1" : "0"}});
            host.Controls.Add(listPublicly);
            hostState = Hint("");
            host.Controls.Add(hostState);

            host.Controls.Add(FieldLabel("Invite code"));
            inviteCode = new Label
            {
                Text = "-",
                AutoSize = true,
                Font = new Font("Consolas", 13f, FontStyle.Bold),
                Margin = new Padding(0, 2, 0, 4)
            };
            host.Controls.Add(inviteCode);
            FlowLayoutPanel codeButtons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
            Button copy = new Button
            {
                Text = "Copy",
                AutoSize = true,
                Margin = new Padding(0, 0, 10, 0)
            };
            Button newCode = new Button
            {
                Text = "New code",
                AutoSize = true,
                Margin = new Padding(0)
            };
            copy.Click += (sender, e) =>
            {
                // Only a real code is copied. The "-" placeholder does not start with "WELVAVEL",
                // so nothing happens for it.
                if (inviteCode.Text.StartsWith("WELVAVEL"))
                {
                    Clipboard.SetText(inviteCode.Text);
                    SetStatus("Invite code copied.");
                }
            };
            newCode.Click += (sender, e) => NewInviteCode();
            codeButtons.Controls.AddRange(new Control[] {copy, newCode});
            host.Controls.Add(codeButtons);
            host.Controls.Add(Hint("A new code stops older ones working for friends who have not joined yet."));

            TableLayoutPanel servers = Section(page, "Servers");
            servers.Controls.Add(Hint("Finds public servers and servers on your home network, or type a local address. No code needed."));
            serverList = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 0),
                BackColor = Color.Transparent
            };
            servers.Controls.Add(serverList);
            serverAddress = OnlineField(servers, "Server address (optional)", "");
            FlowLayoutPanel serverButtons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0),
                BackColor = Color.Transparent
            };
            Button findServers = new Button
            {
                Text = "Find servers",
                AutoSize = true,
                Margin = new Padding(0, 0, 10, 0)
            };
            findServers.Click += (sender, e) => FindServers(null);
            serverButtons.Controls.AddRange(new Control[] {findServers});
            servers.Controls.Add(serverButtons);

            TableLayoutPanel play = Section(page, "Play");
            onlineSwitch = new ToggleRow
            {
                Text = "Online play",
                Checked = OnlinePlay.Enabled(root)
            };
            // RefreshOnline sets Checked itself, which raises this event. The refreshingOnline
            // flag makes that call return early, so it does not write the ini, go offline or
            // recurse into RefreshOnline.
            onlineSwitch.CheckedChanged += (sender, e) =>
            {
                if (refreshingOnline)
                {
                    return;
                }
                // Turning the switch on only writes online=1, while turning it off goes through
                // GoOffline. Either way the page is then refreshed.
                if (onlineSwitch.Checked)
                {
                    OnlinePlay.WriteIni(root, new Dictionary<string, string> {{"online", "1"}});
                }
                else
                {
                    GoOffline();
                }
                RefreshOnline();
            };
            play.Controls.Add(onlineSwitch);
            play.Controls.Add(Hint("When on, Play starts GT7 connected to your online server (the one you host or joined in Settings > Account), so you can race with friends. When off, GT7 starts offline and stays off the network."));
            onlineState = Hint("");
            play.Controls.Add(onlineState);
            Button firewall = new Button
            {
                Text = "Allow through firewall",
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 6)
            };
            firewall.Click += (sender, e) => AllowThroughFirewall();
            play.Controls.Add(firewall);
            play.Controls.Add(Hint("Allow through firewall lets the other players' games in (GT7.exe, and the host's server ports) on every network type. Windows asks for administrator rights."));

            // These calls come last because they need inviteCode, hostState, the buttons and
            // onlineSwitch to exist.
            ShowInviteCode();
            RefreshOnline();
        }

        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Dark.DimText,
                Tag = "heading",
                Margin = new Padding(0, 10, 0, 3)
            };
        }

        /// <summary>A labelled text box in a rounded field card.</summary>
        private TextBox OnlineField(TableLayoutPanel parent, string label, string value)
        {
            parent.Controls.Add(FieldLabel(label));
            Card card = new Card(Dark.Field)
            {
                AutoSize = false,
                Size = new Size(420, 32),
                Radius = 3f,
                Edge = Color.Empty,
                Padding = new Padding(10, 7, 10, 6),
                Margin = new Padding(0, 0, 0, 2)
            };
            TextBox box = new TextBox
            {
                Text = value,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Margin = new Padding(0)
            };
            card.Controls.Add(box);
            parent.Controls.Add(card);
            return box;
        }

        /// <summary>3 to 16 characters: ASCII letters and digits, '-' and '_'.</summary>
        private static bool ValidOnlineId(string id)
        {
            // For example, "Ab_9" passes and "ab" is too short. "é" fails: it is a letter, but its
            // code is at least 128.
            return id.Length >= 3 && id.Length <= 16 &&
                   id.All(c => (char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_');
        }

        /// <summary>The processes with this name that run from the folder (a process whose
        /// path cannot be read counts as running from it).</summary>
        private static Process[] Running(string name, string folder)
        {
            // Matching on the executable path prefix, ignoring case, leaves out processes of the
            // same name run from other folders.
            return Process.GetProcessesByName(name).Where(p =>
            {
                try
                {
                    // Reading MainModule can throw, for example for another user's or an elevated
                    // process. Such a process is counted as running, so Hosting can report true
                    // and StopHosting will still try to kill it.
                    return p.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return true;
                }
            }).ToArray();
        }

        private bool Hosting
        {
            // Hosting is true only while both WelvaVelServer and shadNet are running.
            get { return Running("WelvaVelServer", ServerFolder).Length > 0 && Running("shadnet", ShadNetFolder).Length > 0; }
        }

        /// <summary>The saved invite token, or a new one when there is none yet.</summary>
        private string InviteToken()
        {
            // A saved token is reused only when its trimmed length is exactly 12. Otherwise a new
            // token is written, so the file holds the token that was returned.
            if (File.Exists(TokenPath))
            {
                string saved = File.ReadAllText(TokenPath).Trim();
                if (saved.Length == 12)
                {
                    return saved;
                }
            }
            string token = OnlinePlay.NewToken();
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            File.WriteAllText(TokenPath, token);
            return token;
        }

        /// <summary>The picked address, or a typed IPv4 address (null when it is neither).</summary>
        private string SelectedAddress
        {
            get
            {
                // A picked item maps through the parallel addresses list.
                if (hostAddress.SelectedIndex >= 0)
                {
                    return addresses[hostAddress.SelectedIndex].Key;
                }
                string typed = hostAddress.Text.Trim().Split(' ')[0];
                IPAddress ip;
                if (!IPAddress.TryParse(typed, out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                {
                    return null;
                }
                return typed;
            }
        }

        private void ShowInviteCode()
        {
            IPAddress ip;
            // The code is built from the address, port 7890 and the current token. The address is
            // also saved as invite_address, so it is picked again on the next start.
            if (SelectedAddress == null || !IPAddress.TryParse(SelectedAddress, out ip))
            {
                inviteCode.Text = "-";
                return;
            }
            inviteCode.Text = OnlinePlay.MakeCode(ip, 7890, InviteToken());
            OnlinePlay.WriteIni(root, new Dictionary<string, string> {{"invite_address", ip.ToString()}});
        }

        private void NewInviteCode()
        {
            // The old token is overwritten unconditionally, so the code shown afterwards uses the
            // new token.
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            File.WriteAllText(TokenPath, OnlinePlay.NewToken());
            ShowInviteCode();
            // Hosting is restarted through StartHosting only when both server processes are
            // running.
            if (Hosting)
            {
                StartHosting(null);
            }
        }

        private void FindPublicAddress()
        {
            SetStatus("Asking api.ipify.org for this PC's internet address...");
            // The lookup runs on a background thread so the window stays responsive. The result is
            // applied on the UI thread through BeginInvoke, because the combo box may only be
            // changed there.
            new Thread(() =>
            {
                string found = OnlinePlay.PublicAddress();
                BeginInvoke(new Action(() =>
                {
                    if (found == null)
                    {
                        SetStatus("Could not find this PC's internet address.");
                        return;
                    }
                    int index = addresses.FindIndex(a => a.Key == found);
                    // A new address goes to index 0 of both the list and the combo, which keeps
                    // them parallel. Selecting it then raises SelectedIndexChanged, which rebuilds
                    // the invite code.
                    if (index < 0)
                    {
                        addresses.Insert(0, new KeyValuePair<string, string>(found, "internet, ports forwarded"));
                        hostAddress.Items.Insert(0, found + "   (internet, ports forwarded)");
                        index = 0;
                    }
                    hostAddress.SelectedIndex = index;
                    SetStatus("This PC's internet address is " + found + ". Friends reach it once the router forwards the ports.");
                }));
            }) {IsBackground = true}.Start();
        }

        /// <summary>Brings the hosting state, the online switch, the home screen's player and
        /// the account section up to date; pings a remote server in the background.</summary>
        private void RefreshOnline()
        {
            // Any thread may call this, because calls from other threads are re-posted to the UI
            // thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshOnline));
                return;
            }
            Dictionary<string, string> ini = OnlinePlay.ReadIni(root);
            bool hosting = Hosting;
            hostState.Text = hosting ? "Hosting: WelvaVelServer and shadNet are running." : "Not hosting.";
            startHosting.Text = hosting ? "Restart hosting" : "Start hosting";
            stopHosting.Enabled = hosting;
            string server = OnlinePlay.Get(ini, "online_server");
            string id = OnlinePlay.Get(ini, "online_id");
            // The flag is raised only around the Checked assignment, so the switch handler sees it
            // and skips its work.
            refreshingOnline = true;
            onlineSwitch.Checked = OnlinePlay.Enabled(root);
            refreshingOnline = false;
            if (!OnlinePlay.Enabled(root))
            {
                onlineState.Text = "";
            }
            else if (server.Length == 0)
            {
                onlineState.Text = "No online account yet: make one in Settings > Account (host or join a friend).";
            }
            else if (server.StartsWith("127.0.0.1"))
            {
                onlineState.Text = "Online as " + id + " on this PC's server" + (hosting ? "." : " - start hosting first, or GT7 finds no server.");
            }
            else
            {
                string text = "Online as " + id + " on the server at " + server + ".";
                onlineState.Text = text;
                int colon = server.LastIndexOf(':');
                int port;
                if (colon > 0 && int.TryParse(server.Substring(colon + 1), out port))
                {
                    new Thread(() =>
                    {
                        int ms = OnlinePlay.Ping(server.Substring(0, colon), port);
                        // At start RefreshOnline runs while the window is built: the result waits for its handle.
                        while (!IsHandleCreated && !IsDisposed) Thread.Sleep(50);
                        // If the window closed while the thread waited, the result is dropped
                        // instead of calling BeginInvoke on a disposed form.
                        if (IsDisposed) return;
                        BeginInvoke(new Action(() =>
                        {
                            // The ping is appended only when the label still shows the text it was
                            // started for, so a later refresh is not overwritten by an old result.
                            // A negative ms is shown as no answer.
                            if (onlineState.Text == text)
                            {
                                onlineState.Text = text + (ms < 0 ? " Ping: no answer." : " Ping: " + ms + " ms.");
                            }
                        }));
                    }) {IsBackground = true}.Start();
                }
            }
            // The label is hidden when its text is empty, which happens when online play is off.
            onlineState.Visible = onlineState.Text.Length > 0;
            // The home screen shows the online ID only while signed in, then lays out and
            // repaints.
            home.Player = OnlinePlay.SignedIn(root) ? id : "";
            home.PerformLayout();
            home.Invalidate(false);
            // The account controls are updated only when accountState exists.
            if (accountState != null)
            {
                // Not signed in, signed in without an account, and signed in on a local or a
                // remote server each give their own sentence.
                accountState.Text = !OnlinePlay.SignedIn(root)
                    ? "Not signed in. You can play offline without an account."
                    : "Signed in as " + id + (!HasAccount
                        ? ". Join a friend or host your own server to play online."
                        : server.StartsWith("127.0.0.1") ? " on this PC's server." : " on the server at " + server + ".");
                signOut.Enabled = OnlinePlay.SignedIn(root);
                accountId.Text = OnlinePlay.SignedIn(root) ? id : "";
            }
        }

        private void UseServer(string id, string server, string ownAddress)
        {
            // All five keys are written in one call, which also turns online play and game_log on.
            OnlinePlay.WriteIni(root, new Dictionary<string, string>
            {
                {"online", "1"},
                {"online_id", id},
                {"online_server", server},
                {"online_address", ownAddress},
                {"game_log", "1"}
            });
        }

        /// <summary>Fills in empty shadNet keys with random ones.</summary>
        private void EnsureShadNetKeys()
        {
            // Without a config file nothing is done.
            string config = Path.Combine(ShadNetFolder, "shadnet.cfg");
            if (!File.Exists(config))
            {
                return;
            }
            string[] lines = File.ReadAllLines(config);
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                foreach (string key in new[] {"MemberApiKey", "RegistrationSecretKey"})
                {
                    // Only lines that are exactly "Key=" after trimming are filled, so keys that
                    // already have values are kept.
                    if (lines[i].Trim() != key + "=")
                    {
                        continue;
                    }
                    // 24 random bytes become 48 lowercase hexadecimal characters.
                    byte[] bytes = new byte[24];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(bytes);
                    }
                    lines[i] = key + "=" + string.Concat(bytes.Select(b => b.ToString("x2")));
                    changed = true;
                }
            }
            // The file is rewritten only when at least one key was filled.
            if (changed)
            {
                File.WriteAllLines(config, lines);
            }
        }

        private void StopHosting()
        {
            // Each matching process is killed and given up to 3 seconds to exit. Errors are
            // ignored, such as a process that has already exited or one this user may not end.
            foreach (Process process in Running("WelvaVelServer", ServerFolder).Concat(Running("shadnet", ShadNetFolder)))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(3000);
                }
                catch (Exception)
                {
                }
            }
            // The refresh afterwards updates the hosting text, the button label and the Stop
            // button from the processes that are still running.
            RefreshOnline();
            SetStatus("Stopped hosting.");
        }

        private void UseShadNet(string host)
        {
            // The four General settings point shadNet at the given host, on port 31313 and with
            // its web API over http on port 31315.
            WriteSetting("General", "shad_net_enabled", true);
            WriteSetting("General", "connected_to_network", true);
            WriteSetting("General", "shadnet_server", host + ":" + 31313);
            WriteSetting("General", "shadnet_webapi_server", "http://" + host + ":" + 31315);
        }
    }
}
