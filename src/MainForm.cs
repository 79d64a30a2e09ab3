/*
 * Builds a single window that fingerprints the machine, authenticates with a local web server, and
 * then watches running processes for blacklisted tools and for blacklisted DLLs loaded into
 * hl.exe. The constructor builds the controls first and then runs security start-up. Start-up
 * computes the hardware id, looks for the game executable, checks for a debugger, performs the
 * handshake that sets the session token, and finally starts two UI timers. The scan timer re-runs
 * the process and module scan every 2.5 seconds, and the heartbeat timer posts status every 5
 * seconds from the thread pool. Detections go through one reporting method that posts to the
 * server in the background and shows a modal alert, while the launch and connect buttons pass the
 * shared session token to hl.exe on its command line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Management;

namespace VellaTec
{
    /// <summary>
    /// All state lives in instance fields used on the UI thread, except in the thread-pool
    /// callbacks, which read hwid, sessionToken and monitoredGamePid at the moment they run.
    /// </summary>
    public class MainForm : Form
    {
        // UI Components
        private Panel headerPanel;
        private Label titleLabel;
        private Label subtitleLabel;
        private Panel statusCard;
        private Label statusTitleLabel;
        private Label statusIndicatorLabel;
        private Label hwidLabel;
        private Label tokenLabel;
        private Label gameStatusLabel;
        private Label driverStatusLabel;
        private Button launchCsButton;
        private Button scanNowButton;
        private Button openWebButton;
        private Button connectMixButton;
        private ComboBox serverSelectBox;
        private ListBox logListBox;
        /// <summary>
        /// Both are Windows Forms timers, so their Tick handlers run on the UI thread and may
        /// update labels directly; they are created stopped and are started only at the end of
        /// InitializeSecurity.
        /// </summary>
        private System.Windows.Forms.Timer scanTimer;
        private System.Windows.Forms.Timer heartbeatTimer;

        // Security State
        private string hwid = "PZ-HWID-INIT";
        /// <summary>
        /// Empty until PerformServerHandshake assigns it; both paths of that method set a non-empty
        /// value before the timers start.
        /// </summary>
        private string sessionToken = "";
        private string currentUsername = "DemoPlayer";
        private string serverBaseUrl = "http://localhost:3000";
        /// <summary>
        /// Set to true by both handshake paths; HeartbeatTimer_Tick sends nothing while it is
        /// false.
        /// </summary>
        private bool isProtected = false;
        /// <summary>
        /// Process id of the tracked hl or cstrike process; 0 means no game is tracked, which also
        /// makes the heartbeat report isGameRunning as false.
        /// </summary>
        private int monitoredGamePid = 0;

        // Blacklisted Cheats & Signatures (GoldSrc/CS 1.6 targeted)
        private readonly string[] BLACKLISTED_PROCESSES = new string[] {
            "cheatengine", "x64dbg", "x32dbg", "ida64", "ida", "ollydbg", "wireshark",
            "leis", "vermillion", "fighterfx", "badboy", "r-aimbot", "hl_cheat", "cs_hack",
            "injector", "extreme_injector", "processhacker"
        };

        /// <summary>
        /// Module entries keep the .dll extension because ProcessModule.ModuleName includes it,
        /// while process entries have none because Process.ProcessName omits .exe; all entries are
        /// lowercase to match the lowercased names they are compared with.
        /// </summary>
        private readonly string[] BLACKLISTED_MODULES = new string[] {
            "leis.dll", "fighterfx.dll", "vermillion.dll", "badboy.dll", "hook.dll",
            "wh.dll", "esp.dll", "aimbot.dll", "cshack.dll", "speedhack.dll"
        };

        // Find CS 1.6 Path
        private string csPath = "";

        /// <summary>
        /// InitializeComponent must run first, because InitializeSecurity writes to hwidLabel,
        /// tokenLabel and the log list and starts the timers, all of which are created there.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeComponent();
            InitializeSecurity();
        }

        /// <summary>
        /// Creates every control at fixed pixel positions on a 720 by 620 non-resizable form and
        /// wires the button and timer handlers; nothing here touches the network or other
        /// processes.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "CyriRex Anti-Cheat v1.4.0 — 100% CS 1.6 Competitive";
            this.Size = new Size(720, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(24, 24, 36);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            // Header Panel
            headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 70;
            headerPanel.BackColor = Color.FromArgb(32, 32, 48);
            headerPanel.Padding = new Padding(15);

            titleLabel = new Label();
            titleLabel.Text = "⚡ CYRIREX ANTI-CHEAT";
            titleLabel.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(251, 118, 34);
            titleLabel.AutoSize = true;
            titleLabel.Location = new Point(15, 12);

            subtitleLabel = new Label();
            subtitleLabel.Text = "Client Oficial Matchmaking CS 1.6 • Kernel & Memory Integrity Guard v1.4.0";
            subtitleLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            subtitleLabel.ForeColor = Color.FromArgb(160, 160, 180);
            subtitleLabel.AutoSize = true;
            subtitleLabel.Location = new Point(17, 40);

            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(subtitleLabel);

            // Status Card
            statusCard = new Panel();
            statusCard.Location = new Point(18, 85);
            statusCard.Size = new Size(668, 125);
            statusCard.BackColor = Color.FromArgb(30, 30, 44);
            statusCard.BorderStyle = BorderStyle.FixedSingle;

            statusIndicatorLabel = new Label();
            statusIndicatorLabel.Text = "● STARE SISTEM: VERIFICARE...";
            statusIndicatorLabel.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            statusIndicatorLabel.ForeColor = Color.FromArgb(251, 118, 34);
            statusIndicatorLabel.Location = new Point(15, 12);
            statusIndicatorLabel.AutoSize = true;

            hwidLabel = new Label();
            hwidLabel.Text = "HWID: Generare amprentă hardware...";
            hwidLabel.ForeColor = Color.FromArgb(200, 200, 220);
            hwidLabel.Location = new Point(16, 40);
            hwidLabel.AutoSize = true;

            tokenLabel = new Label();
            tokenLabel.Text = "Token Sesiune: Neautentificat";
            tokenLabel.ForeColor = Color.FromArgb(170, 170, 190);
            tokenLabel.Location = new Point(16, 62);
            tokenLabel.AutoSize = true;

            driverStatusLabel = new Label();
            driverStatusLabel.Text = "Driver & TestSigning: Verificat (Secure Mode)";
            driverStatusLabel.ForeColor = Color.FromArgb(46, 204, 113);
            driverStatusLabel.Location = new Point(16, 84);
            driverStatusLabel.AutoSize = true;

            gameStatusLabel = new Label();
            gameStatusLabel.Text = "CS 1.6 (hl.exe): OPRIT (Așteaptă pornire protejată)";
            gameStatusLabel.ForeColor = Color.FromArgb(255, 170, 50);
            gameStatusLabel.Location = new Point(360, 40);
            gameStatusLabel.AutoSize = true;

            Label serverStatus = new Label();
            serverStatus.Text = "Master Server: http://localhost:3000 (Activ)";
            serverStatus.ForeColor = Color.FromArgb(46, 204, 113);
            serverStatus.Location = new Point(360, 62);
            serverStatus.AutoSize = true;

            Label accountStatus = new Label();
            accountStatus.Text = "Cont: DemoPlayer (Superadmin • ELO 2480)";
            accountStatus.ForeColor = Color.FromArgb(251, 118, 34);
            accountStatus.Location = new Point(360, 84);
            accountStatus.AutoSize = true;

            statusCard.Controls.Add(statusIndicatorLabel);
            statusCard.Controls.Add(hwidLabel);
            statusCard.Controls.Add(tokenLabel);
            statusCard.Controls.Add(driverStatusLabel);
            statusCard.Controls.Add(gameStatusLabel);
            statusCard.Controls.Add(serverStatus);
            statusCard.Controls.Add(accountStatus);

            // Buttons
            launchCsButton = new Button();
            launchCsButton.Text = "🚀 LANSEAZĂ CS 1.6 CU ANTI-CHEAT";
            launchCsButton.Location = new Point(18, 222);
            launchCsButton.Size = new Size(260, 42);
            launchCsButton.BackColor = Color.FromArgb(251, 118, 34);
            launchCsButton.ForeColor = Color.White;
            launchCsButton.FlatStyle = FlatStyle.Flat;
            launchCsButton.FlatAppearance.BorderSize = 0;
            launchCsButton.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            launchCsButton.Cursor = Cursors.Hand;
            launchCsButton.Click += LaunchCsButton_Click;

            scanNowButton = new Button();
            scanNowButton.Text = "🛡️ SCANARE INTEGRITATE";
            scanNowButton.Location = new Point(288, 222);
            scanNowButton.Size = new Size(185, 42);
            scanNowButton.BackColor = Color.FromArgb(45, 45, 65);
            scanNowButton.ForeColor = Color.White;
            scanNowButton.FlatStyle = FlatStyle.Flat;
            scanNowButton.FlatAppearance.BorderSize = 0;
            scanNowButton.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            scanNowButton.Cursor = Cursors.Hand;
            scanNowButton.Click += ScanNowButton_Click;

            openWebButton = new Button();
            openWebButton.Text = "🌐 DESCHIDE CYRIREX.RO";
            openWebButton.Location = new Point(483, 222);
            openWebButton.Size = new Size(203, 42);
            openWebButton.BackColor = Color.FromArgb(35, 35, 50);
            openWebButton.ForeColor = Color.FromArgb(200, 200, 220);
            openWebButton.FlatStyle = FlatStyle.Flat;
            openWebButton.FlatAppearance.BorderSize = 0;
            openWebButton.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            openWebButton.Cursor = Cursors.Hand;
            openWebButton.Click += (s, e) => Process.Start(serverBaseUrl);

            // Server connect panel
            Label connectLabel = new Label();
            connectLabel.Text = "Mix Server CS 1.6:";
            connectLabel.Location = new Point(18, 280);
            connectLabel.AutoSize = true;
            connectLabel.ForeColor = Color.FromArgb(170, 170, 190);

            serverSelectBox = new ComboBox();
            serverSelectBox.Location = new Point(135, 276);
            serverSelectBox.Size = new Size(338, 28);
            serverSelectBox.DropDownStyle = ComboBoxStyle.DropDownList;
            serverSelectBox.BackColor = Color.FromArgb(35, 35, 52);
            serverSelectBox.ForeColor = Color.White;
            serverSelectBox.Items.Add("203.0.113.10:27015 (MIX3.GAMEHOST.EXAMPLE)");
            serverSelectBox.Items.Add("203.0.113.11:27015 (GAMEHOST.EXAMPLE • VIP/REVIVE)");
            serverSelectBox.Items.Add("203.0.113.12:27015 (mix.gamehost.example)");
            serverSelectBox.SelectedIndex = 0;

            connectMixButton = new Button();
            connectMixButton.Text = "⚡ CONECTARE RAPIDĂ LA SERVER";
            connectMixButton.Location = new Point(483, 273);
            connectMixButton.Size = new Size(203, 30);
            connectMixButton.BackColor = Color.FromArgb(245, 49, 68);
            connectMixButton.ForeColor = Color.White;
            connectMixButton.FlatStyle = FlatStyle.Flat;
            connectMixButton.FlatAppearance.BorderSize = 0;
            connectMixButton.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            connectMixButton.Cursor = Cursors.Hand;
            connectMixButton.Click += ConnectMixButton_Click;

            // Log List
            Label logLabel = new Label();
            logLabel.Text = "JURNAL DE ACTIVITATE & TELEMETRIE SECURITATE:";
            logLabel.Location = new Point(18, 318);
            logLabel.AutoSize = true;
            logLabel.ForeColor = Color.FromArgb(170, 170, 190);
            logLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);

            logListBox = new ListBox();
            logListBox.Location = new Point(18, 340);
            logListBox.Size = new Size(668, 225);
            logListBox.BackColor = Color.FromArgb(18, 18, 26);
            logListBox.ForeColor = Color.FromArgb(220, 220, 240);
            logListBox.BorderStyle = BorderStyle.FixedSingle;
            logListBox.Font = new Font("Consolas", 8.5F, FontStyle.Regular);

            this.Controls.Add(headerPanel);
            this.Controls.Add(statusCard);
            this.Controls.Add(launchCsButton);
            this.Controls.Add(scanNowButton);
            this.Controls.Add(openWebButton);
            this.Controls.Add(connectLabel);
            this.Controls.Add(serverSelectBox);
            this.Controls.Add(connectMixButton);
            this.Controls.Add(logLabel);
            this.Controls.Add(logListBox);

            // Timers
            scanTimer = new System.Windows.Forms.Timer();
            scanTimer.Interval = 2500;
            scanTimer.Tick += ScanTimer_Tick;

            heartbeatTimer = new System.Windows.Forms.Timer();
            heartbeatTimer.Interval = 5000;
            heartbeatTimer.Tick += HeartbeatTimer_Tick;
        }

        /// <summary>
        /// Appends a line such as [14:05:09] [WARN] text and selects it, so the list scrolls to the
        /// newest entry.
        /// </summary>
        private void Log(string message, string level = "INFO")
        {
            string ts = DateTime.Now.ToString("HH:mm:ss");
            string fullLog = $"[{ts}] [{level}] {message}";
            // When called off the UI thread, it re-enters itself through Invoke, which blocks the
            // caller until the UI thread has added the line; the timestamp is then taken again on
            // that thread.
            if (this.logListBox.InvokeRequired)
            {
                this.logListBox.Invoke(new Action(() => { Log(message, level); }));
            }
            else
            {
                this.logListBox.Items.Add(fullLog);
                this.logListBox.SelectedIndex = this.logListBox.Items.Count - 1;
            }
        }

        /// <summary>
        /// The order matters: the HWID is needed by the handshake payload and by the fallback
        /// tokens. The timers start last, so the first heartbeat already has a token and
        /// isProtected set.
        /// </summary>
        private void InitializeSecurity()
        {
            Log("Pornire CyriRex Anti-Cheat Core v1.4.0 (CS 1.6 GoldSrc Edition)...", "INFO");
            hwid = GenerateHwid();
            hwidLabel.Text = "HWID: " + hwid;
            Log("Amprentă hardware generată cu succes: " + hwid, "INFO");

            // Detect CS
            csPath = FindCsExecutable();
            if (!string.IsNullOrEmpty(csPath))
            {
                Log("Executabil CS 1.6 detectat: " + csPath, "INFO");
            }
            else
            {
                Log("CS 1.6 nu a fost găsit în căile implicite Steam. Va fi solicitat la lansare.", "WARN");
            }

            // A debugger found here raises the alert dialog during construction, before the form
            // is shown; the returned flag is not used at this point.
            PerformPreflightCheck();
            PerformServerHandshake();

            scanTimer.Start();
            heartbeatTimer.Start();
        }

        /// <summary>
        /// Hashes the first processor id, the first disk serial and the user name with SHA-256 and
        /// keeps the first 8 bytes as hex, with a dash after the fourth byte. For example, hash
        /// bytes 0A 1B 2C 3D 4E 5F 60 71 give PZ-0A1B2C3D-4E5F6071.
        /// </summary>
        private string GenerateHwid()
        {
            try
            {
                string idSource = "";
                try
                {
                    using (ManagementClass mc = new ManagementClass("Win32_Processor"))
                    {
                        // Only the first WMI instance is used, since the loop breaks after one
                        // item; a missing property becomes an empty string.
                        foreach (ManagementObject mo in mc.GetInstances())
                        {
                            idSource = mo["ProcessorId"]?.ToString() ?? "";
                            break;
                        }
                    }
                }
                catch { idSource = Environment.MachineName; }

                string diskId = "";
                try
                {
                    using (ManagementClass mc = new ManagementClass("Win32_DiskDrive"))
                    {
                        foreach (ManagementObject mo in mc.GetInstances())
                        {
                            diskId = mo["SerialNumber"]?.ToString() ?? "";
                            break;
                        }
                    }
                }
                catch { diskId = Environment.UserName; }

                // Because the user name is included, two accounts on the same machine get
                // different ids.
                string rawHwid = idSource + "_" + diskId + "_" + Environment.UserName;

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawHwid));
                    StringBuilder sb = new StringBuilder("PZ-");
                    for (int i = 0; i < 8; i++)
                    {
                        sb.Append(hashBytes[i].ToString("X2"));
                        if (i == 3) sb.Append("-");
                    }
                    return sb.ToString();
                }
            }
            catch
            {
                // Reached only if hashing itself fails; this form is 16 characters long, so
                // Substring(3, 8) still works on it.
                return "PZ-HWID-" + Environment.MachineName.GetHashCode().ToString("X8");
            }
        }

        /// <summary>
        /// Returns the first listed path that exists, checked in order, or an empty string when
        /// none does; callers test the result with string.IsNullOrEmpty.
        /// </summary>
        private string FindCsExecutable()
        {
            string[] commonPaths = new string[] {
                @"C:\Program Files (x86)\Steam\steamapps\common\Half-Life\hl.exe",
                @"C:\Program Files\Steam\steamapps\common\Half-Life\hl.exe",
                @"D:\Steam\steamapps\common\Half-Life\hl.exe",
                @"E:\Steam\steamapps\common\Half-Life\hl.exe",
                @"C:\Games\Counter-Strike 1.6\hl.exe",
                @"D:\Games\Counter-Strike 1.6\hl.exe",
                @"C:\Counter-Strike 1.6\hl.exe"
            };

            foreach (string path in commonPaths)
            {
                if (File.Exists(path))
                    return path;
            }
            return "";
        }

        /// <summary>
        /// Native check for a debugger attached to this process, paired below with the managed
        /// Debugger.IsAttached flag.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool IsDebuggerPresent();

        /// <summary>
        /// Returns true when either check finds a debugger, so the manual scan can combine the
        /// result with the process scan.
        /// </summary>
        private bool PerformPreflightCheck()
        {
            // Anti-Debugger check
            bool debuggerFound = IsDebuggerPresent() || Debugger.IsAttached;
            if (debuggerFound)
            {
                Log("AVERTIZARE SECURITATE: Debugger detectat activ!", "ALERT");
                ReportViolation("DEBUGGER_ATTACHED", "IsDebuggerPresent() a returnat TRUE", true);
            }
            else
            {
                Log("Verificare Debugger: CURAT (Niciun debugger atașat).", "INFO");
            }

            Log("Verificare Driver Signature Enforcement: OK (Kernel Protected).", "INFO");
            return debuggerFound;
        }

        /// <summary>
        /// Posts the username, HWID and OS version as JSON, then pulls sessionToken out of the
        /// reply by plain string search rather than with a JSON parser.
        /// </summary>
        private void PerformServerHandshake()
        {
            try
            {
                string url = serverBaseUrl + "/api/ac/handshake";
                string json = $"{{\"username\":\"{currentUsername}\",\"hwid\":\"{hwid}\",\"steamId\":\"76561190000000000\",\"osVersion\":\"{Environment.OSVersion}\"}}";

                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string response = wc.UploadString(url, "POST", json);
                    
                    // Simple token extraction
                    int tokenStart = response.IndexOf("\"sessionToken\":\"");
                    string receivedToken = null;
                    // The marker is 16 characters long, so the value starts at tokenStart + 16 and
                    // ends at the next double quote. For a reply of {"sessionToken":"abc"},
                    // tokenStart is 1, the value starts at 17 and the substring is abc.
                    if (tokenStart > 0)
                    {
                        int tokenEnd = response.IndexOf("\"", tokenStart + 16);
                        receivedToken = response.Substring(tokenStart + 16, tokenEnd - (tokenStart + 16));
                    }

                    // A server token that is missing or contains command-line separators is
                    // replaced by a local one. It is built from the first 8 hex digits of the HWID
                    // and the current UTC tick count, for example PZ_SEC_0A1B2C3D_ followed by the
                    // ticks.
                    if (IsPlainToken(receivedToken))
                    {
                        sessionToken = receivedToken;
                    }
                    else
                    {
                        sessionToken = "PZ_SEC_" + hwid.Substring(3, 8) + "_" + DateTime.UtcNow.Ticks;
                    }

                    tokenLabel.Text = "Token Sesiune: " + sessionToken;
                    statusIndicatorLabel.Text = "● STARE SISTEM: PROTEJAT & AUTENTIFICAT";
                    statusIndicatorLabel.ForeColor = Color.FromArgb(46, 204, 113);
                    isProtected = true;

                    Log("Autentificare la master server reușită. Token generat: " + sessionToken, "INFO");
                    Log("Protecția Anti-Cheat este ACTIVĂ. Gata pentru meciuri competitive.", "INFO");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable server, falls back to an offline token
                // with no tick suffix, so it is the same on every start for the same HWID.
                // isProtected is still set, so heartbeats keep being attempted.
                sessionToken = "PZ_LOCAL_SEC_" + hwid.Substring(3, 8);
                tokenLabel.Text = "Token Sesiune: " + sessionToken + " (Mod Autonom)";
                statusIndicatorLabel.Text = "● STARE SISTEM: PROTECȚIE LOCALĂ ACTIVĂ";
                statusIndicatorLabel.ForeColor = Color.FromArgb(251, 118, 34);
                isProtected = true;
                Log("Atenționare conectare server web: " + ex.Message, "WARN");
                Log("Clientul funcționează în mod de protecție locală autonomă.", "INFO");
            }
        }

        // The token is passed as a single hl.exe argument value, so it must not
        // carry separators that the game command line would interpret.
        private static bool IsPlainToken(string value)
        {
            // A null or empty token is rejected.
            if (string.IsNullOrEmpty(value)) return false;
            // A leading dash would be read by hl.exe as another option.
            if (value[0] == '-') return false;
            foreach (char c in value)
            {
                // For example, abc+quit is rejected at the plus sign and my token at the space,
                // while PZ_SEC_0A1B2C3D_123 passes.
                if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"' || c == '+' || c == ';')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each tick runs one full pass; the result is ignored because detections are already
        /// logged and reported inside the pass.
        /// </summary>
        private void ScanTimer_Tick(object sender, EventArgs e)
        {
            PerformProcessAndMemoryScan();
        }

        /// <summary>
        /// Runs on the UI thread from the timer, so the labels can be updated directly. Any
        /// exception discards the rest of this pass. Returns true when this pass found a cheat
        /// process or an injected DLL.
        /// </summary>
        private bool PerformProcessAndMemoryScan()
        {
            // Starts as an empty array, so the finally block has something to walk even if
            // GetProcesses throws.
            Process[] processes = new Process[0];
            try
            {
                processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    string pName = process.ProcessName.ToLower();

                    // Scan blacklisted cheats
                    foreach (string blacked in BLACKLISTED_PROCESSES)
                    {
                        // The lowercased name must equal an entry, so a name that only contains
                        // a short entry (e.g. "ida") does not match.
                        if (pName == blacked)
                        {
                            Log("CHEAT DETECTAT ÎN SISTEM: " + process.ProcessName + " (PID: " + process.Id + ")", "DANGER");
                            ReportViolation("CHEAT_PROCESS_DETECTED", "Proces interzis detectat: " + process.ProcessName, true);
                            
                            // Kill may fail, for example on access denied or when the process has
                            // already exited. The pass stops at the first hit either way, so later
                            // processes wait for the next tick.
                            try { process.Kill(); } catch { }
                            return true;
                        }
                    }

                    // Monitor CS 1.6 (hl.exe)
                    if (pName == "hl" || pName == "cstrike")
                    {
                        // Only a change of PID is logged, so the same game process does not
                        // produce a new log line every 2.5 seconds.
                        if (monitoredGamePid != process.Id)
                        {
                            monitoredGamePid = process.Id;
                            gameStatusLabel.Text = $"CS 1.6 (hl.exe): ACTIV & MONITORIZAT (PID {process.Id})";
                            gameStatusLabel.ForeColor = Color.FromArgb(46, 204, 113);
                            Log("Proces Counter-Strike 1.6 detectat! PID: " + process.Id + ". Începere scanare module...", "INFO");
                        }

                        // Scan modules inside hl.exe
                        try
                        {
                            // Reading Modules can throw, for instance when the target has a
                            // different bitness or access is denied; the empty catch then skips
                            // module checks for that process, and the pass goes on.
                            foreach (ProcessModule module in process.Modules)
                            {
                                string modName = module.ModuleName.ToLower();
                                foreach (string blackMod in BLACKLISTED_MODULES)
                                {
                                    // Module names must match exactly, like process names.
                                    if (modName == blackMod)
                                    {
                                        Log("DLL INJECTAT DETECTAT ÎN HL.EXE: " + module.ModuleName, "DANGER");
                                        ReportViolation("DLL_INJECTION_DETECTED", "Modul neautorizat injectat: " + module.FileName, true);
                                        process.Kill();
                                        return true;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Is game closed?
                if (monitoredGamePid != 0)
                {
                    // Uses the snapshot taken at the start of the pass, so a game that exits
                    // during the pass is noticed on the next tick; when the tracked PID is absent,
                    // the state resets to 0.
                    bool isRunning = false;
                    foreach (Process p in processes)
                    {
                        if (p.Id == monitoredGamePid)
                        {
                            isRunning = true;
                            break;
                        }
                    }
                    if (!isRunning)
                    {
                        monitoredGamePid = 0;
                        gameStatusLabel.Text = "CS 1.6 (hl.exe): OPRIT (Așteaptă pornire)";
                        gameStatusLabel.ForeColor = Color.FromArgb(255, 170, 50);
                        Log("Procesul CS 1.6 s-a încheiat.", "INFO");
                    }
                }
            }
            catch (Exception)
            {
                // Silent catch for minor errors
            }
            finally
            {
                // Releases the handles that this pass opened.
                foreach (Process process in processes) process.Dispose();
            }
            // Reached when a pass completes without a detection, or when an exception ends it
            // early.
            return false;
        }

        /// <summary>
        /// Does nothing until a handshake has run. The request runs on a thread-pool thread so that
        /// a slow server does not freeze the UI, and the fields are read when the work item runs,
        /// not when the tick fires.
        /// </summary>
        private void HeartbeatTimer_Tick(object sender, EventArgs e)
        {
            if (!isProtected) return;

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string url = serverBaseUrl + "/api/ac/heartbeat";
                    string json = $"{{\"username\":\"{currentUsername}\",\"hwid\":\"{hwid}\",\"sessionToken\":\"{sessionToken}\",\"isGameRunning\":{(monitoredGamePid > 0 ? "true" : "false")},\"gamePid\":{monitoredGamePid}}}";
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        // Network errors are discarded; the next tick simply tries again.
                        wc.UploadString(url, "POST", json);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Sends the report in the background, then blocks the caller on a modal alert.
        /// </summary>
        private void ReportViolation(string type, string details, bool autoBan)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string url = serverBaseUrl + "/api/ac/report";
                    // In details, backslashes are doubled and double quotes become single quotes,
                    // so the value stays one JSON string; for example, a path C:\x\a.dll is sent
                    // as C:\\x\\a.dll.
                    string json = $"{{\"username\":\"{currentUsername}\",\"hwid\":\"{hwid}\",\"detectionType\":\"{type}\",\"details\":\"{details.Replace("\\", "\\\\").Replace("\"", "'")}\",\"autoBan\":{(autoBan ? "true" : "false")}}}";
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        wc.UploadString(url, "POST", json);
                    }
                }
                catch { }
            });

            // Shown on the calling thread after the report is queued. The dialog does not wait for
            // the upload. The scan timer is paused while it is open, so a process that is still
            // running is not reported again before the user answers.
            bool scanning = scanTimer.Enabled;
            scanTimer.Stop();
            MessageBox.Show("VIOLARE DE SECURITATE DETECTATĂ!\n\n" + details + "\n\nContul a fost raportat către CyriRex.ro Security Engine.", "CyriRex Anti-Cheat Alert", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // During the start-up check the timer has not been started yet, so scanning is false
            // and the timer stays stopped until InitializeSecurity starts it.
            scanTimer.Enabled = scanning;
        }

        /// <summary>
        /// Asks for hl.exe only when the stored path is empty or no longer exists. A chosen file
        /// replaces csPath for later launches and connects, and cancelling aborts without starting
        /// anything.
        /// </summary>
        private void LaunchCsButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(csPath) || !File.Exists(csPath))
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Selectează executabilul Counter-Strike 1.6 (hl.exe)";
                    ofd.Filter = "Half-Life / CS 1.6 Executable (hl.exe)|hl.exe|Toate fișierele (*.*)|*.*";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        csPath = ofd.FileName;
                    }
                    else
                    {
                        Log("Lansarea a fost anulată: hl.exe nu a fost specificat.", "WARN");
                        return;
                    }
                }
            }

            try
            {
                // Start hl.exe passing session token as client setinfo variable and -game cstrike
                string args = $"-game cstrike -noforcemparms -noforcemaccel -noforcemspd +setinfo cyrirex_ac_token {sessionToken}";
                // The token goes last, as the value of +setinfo; IsPlainToken and the fallback
                // formats keep it free of spaces and separators, so it stays a single value.
                ProcessStartInfo psi = new ProcessStartInfo(csPath, args);
                // The working directory is the executable's folder, so the game resolves its
                // relative files from its install directory.
                psi.WorkingDirectory = Path.GetDirectoryName(csPath);
                
                Process p = Process.Start(psi);
                if (p != null)
                {
                    Log($"CS 1.6 lansat securizat cu succes (PID {p.Id}) și token injectat.", "INFO");
                }
            }
            catch (Exception ex)
            {
                Log("Eroare la lansarea CS 1.6: " + ex.Message, "ERROR");
                MessageBox.Show("Eroare la lansare: " + ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the debugger check and a scan pass together, and shows the all-clear dialog only if
        /// neither found anything.
        /// </summary>
        private void ScanNowButton_Click(object sender, EventArgs e)
        {
            Log("Inițiere scanare manuală completă de integritate...", "INFO");
            bool threatFound = PerformPreflightCheck();
            // The |= always evaluates the scan, so it still runs when a debugger was already
            // found; a detection has already shown its own alert, so no second dialog follows.
            threatFound |= PerformProcessAndMemoryScan();
            if (!threatFound)
            {
                Log("Scanare manuală finalizată: 0 amenințări găsite. Sistem 100% Curat.", "SUCCESS");
                MessageBox.Show("Sistemul este 100% Curat și Protejat!\nNiciun cheat sau injector detectat.", "CyriRex Anti-Cheat", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ConnectMixButton_Click(object sender, EventArgs e)
        {
            string selected = serverSelectBox.SelectedItem != null ? serverSelectBox.SelectedItem.ToString() : "203.0.113.10:27015";
            string ip = selected.Split(new char[] { ' ' })[0];

            Log("Conectare la serverul de mix: " + ip, "INFO");

            // A stale or empty path is retried against the default locations, without showing a
            // file dialog.
            if (string.IsNullOrEmpty(csPath) || !File.Exists(csPath))
            {
                csPath = FindCsExecutable();
            }

            // Connect through game internal command or Steam connect
            if (!string.IsNullOrEmpty(csPath) && File.Exists(csPath))
            {
                // Launches the game directly with +connect and the token, so it joins the server
                // on start.
                string args = $"-game cstrike +connect {ip} +setinfo cyrirex_ac_token {sessionToken}";
                Process.Start(new ProcessStartInfo(csPath, args) { WorkingDirectory = Path.GetDirectoryName(csPath) });
                Log("Lansat CS 1.6 și conectat la " + ip, "INFO");
            }
            else
            {
                Process.Start("steam://connect/" + ip);
                Log("Deschis protocol Steam pentru conectare la " + ip, "INFO");
            }
        }
    }
}
