/*
 * Shows a Windows Forms window where the user picks a backup folder on a fixed or removable drive.
 * It then starts a local Node.js receiver server for that folder and opens the server's admin page
 * in the browser. The drive list comes from DriveInfo, plus a folder saved in a config file under
 * roaming AppData; choosing a drive fills the path box, and the box's text is what the server
 * receives. Starting first looks for a server already answering on ports 8083–8088. If none
 * answers, a thread-pool thread adds a firewall rule, finds or downloads the runtime and node.exe,
 * launches the server and polls until it answers, updating controls through Invoke; closing the
 * form kills the launched process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace ElriVex {

    /// <summary>
    /// Item held in the drive combo box: ToString returns Label, which is the text the ComboBox
    /// shows, while Path is what a selection copies into the path box.
    /// </summary>
    public class DriveOption {
        public string Path;
        public string Label;
        /// <summary>
        /// True for removable drives and for any fixed drive other than C:.
        /// </summary>
        public bool IsExternal;
        public override string ToString() { return Label; }
    }

    public class MainForm : Form {
        ComboBox driveBox;
        TextBox customPathBox;
        Button browseBtn;
        Button startBtn;
        Button openConsoleBtn;
        Button openFolderBtn;
        Label statusLabel;
        ProgressBar progressBar;
        /// <summary>
        /// Handle only for a server this instance launched; it stays null when an already running
        /// server was found instead.
        /// </summary>
        Process serverProc;
        /// <summary>
        /// Port of the server found by the last successful IsAlreadyRunning probe, 8083 until then;
        /// the admin URL and status text are built from it.
        /// </summary>
        int activePort = 8083;
        /// <summary>
        /// Set by SetRunningState and never cleared, so once true the start button only reopens the
        /// admin page.
        /// </summary>
        bool isRunning = false;

        public MainForm() {
            Text = "lanlador.in — Windows & External HDD Receiver";
            Size = new Size(560, 430);
            MinimumSize = new Size(540, 410);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(245, 250, 255);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            // If the icon cannot be read from the executable, the exception is ignored and the
            // window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            // ── Header ──
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 76;
            header.BackColor = Color.FromArgb(3, 23, 71); // deep navy
            header.Padding = new Padding(22, 14, 22, 14);

            Label title = new Label();
            title.Text = "lanlador.in · Receiver & QR Hub";
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(20, 14);
            header.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "Step 1: Pick your PC Folder or External HDD   ➔   Step 2: Scan Online / Offline QR + Passcode";
            sub.ForeColor = Color.FromArgb(186, 230, 253);
            sub.Font = new Font("Segoe UI", 8.75f, FontStyle.Regular);
            sub.AutoSize = true;
            sub.Location = new Point(22, 45);
            header.Controls.Add(sub);

            Controls.Add(header);

            // Running vertical offset: each section adds its own height so controls stack downward
            // below the 76-pixel header.
            int y = 94;

            // ── Section 1: Target Selection ──
            Label sec1Label = new Label();
            sec1Label.Text = "1. SELECT TARGET DRIVE (WINDOWS PC OR EXTERNAL HDD / SSD)";
            sec1Label.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            sec1Label.ForeColor = Color.FromArgb(2, 132, 199); // bright blue
            sec1Label.AutoSize = true;
            sec1Label.Location = new Point(22, y);
            Controls.Add(sec1Label);
            y += 24;

            driveBox = new ComboBox();
            driveBox.DropDownStyle = ComboBoxStyle.DropDownList;
            driveBox.Font = new Font("Segoe UI", 10f);
            driveBox.Location = new Point(22, y);
            driveBox.Size = new Size(500, 28);
            // Picking a drive overwrites the path box with that option's Path, replacing any typed
            // text. The handler is attached before customPathBox exists but fires only once
            // PopulateDrives sets a selection.
            driveBox.SelectedIndexChanged += new EventHandler((s, e) => {
                var d = driveBox.SelectedItem as DriveOption;
                if (d != null) { customPathBox.Text = d.Path; }
            });
            Controls.Add(driveBox);
            y += 38;

            Label pathCaption = new Label();
            pathCaption.Text = "Backup destination folder:";
            pathCaption.ForeColor = Color.FromArgb(71, 85, 105);
            pathCaption.AutoSize = true;
            pathCaption.Location = new Point(22, y + 5);
            Controls.Add(pathCaption);

            customPathBox = new TextBox();
            customPathBox.Location = new Point(185, y + 2);
            customPathBox.Size = new Size(240, 26);
            customPathBox.Font = new Font("Consolas", 9.5f);
            Controls.Add(customPathBox);

            browseBtn = new Button();
            browseBtn.Text = "Browse…";
            browseBtn.Location = new Point(432, y);
            browseBtn.Size = new Size(90, 28);
            browseBtn.FlatStyle = FlatStyle.System;
            browseBtn.Click += new EventHandler(BrowseFolder);
            Controls.Add(browseBtn);

            y += 44;

            // ── Section 2: Action & Start ──
            startBtn = new Button();
            // A single & in Button text marks a keyboard mnemonic, so it is doubled to show one
            // literal ampersand.
            startBtn.Text = "▶  Start Receiver && Show Online + Offline QR Code";
            startBtn.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            startBtn.BackColor = Color.FromArgb(3, 23, 71);
            startBtn.ForeColor = Color.White;
            startBtn.FlatStyle = FlatStyle.Flat;
            startBtn.FlatAppearance.BorderSize = 0;
            startBtn.Location = new Point(22, y);
            startBtn.Size = new Size(500, 46);
            startBtn.Cursor = Cursors.Hand;
            startBtn.Click += new EventHandler((s, e) => StartOrOpenReceiver());
            Controls.Add(startBtn);

            y += 56;

            progressBar = new ProgressBar();
            progressBar.Location = new Point(22, y);
            progressBar.Size = new Size(500, 8);
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.Visible = false;
            Controls.Add(progressBar);

            y += 14;

            statusLabel = new Label();
            statusLabel.Text = "Ready. Click above to launch your local QR & Passcode console.";
            statusLabel.ForeColor = Color.FromArgb(15, 23, 42);
            statusLabel.Font = new Font("Segoe UI", 9.25f, FontStyle.Regular);
            statusLabel.Location = new Point(22, y);
            statusLabel.Size = new Size(500, 38);
            Controls.Add(statusLabel);

            y += 44;

            // Quick Action Buttons
            openConsoleBtn = new Button();
            openConsoleBtn.Text = "🔗 Open Admin Console (QR & Passcode)";
            openConsoleBtn.Location = new Point(22, y);
            openConsoleBtn.Size = new Size(265, 34);
            openConsoleBtn.Enabled = false;
            openConsoleBtn.Click += new EventHandler((s, e) => OpenAdminUrl());
            Controls.Add(openConsoleBtn);

            openFolderBtn = new Button();
            openFolderBtn.Text = "📂 Open Backup Folder";
            openFolderBtn.Location = new Point(297, y);
            openFolderBtn.Size = new Size(225, 34);
            openFolderBtn.Click += new EventHandler((s, e) => {
                string path = customPathBox.Text.Trim();
                // Opens Explorer only when the typed folder exists; otherwise the click does
                // nothing.
                if (Directory.Exists(path)) { Process.Start("explorer.exe", path); }
            });
            Controls.Add(openFolderBtn);

            // Initialization
            PopulateDrives();
            FormClosing += new FormClosingEventHandler((s, e) => StopServer());
            // Runs once the window is visible. A server that already answers is reused; otherwise
            // the receiver auto-starts only when the saved config marks setup as complete, and
            // with neither it waits for the button.
            Shown += new EventHandler((s, e) => {
                if (IsAlreadyRunning()) {
                    SetRunningState();
                    OpenAdminUrl();
                } else if (HasSavedConfig()) {
                    StartOrOpenReceiver();
                }
            });
        }

        // ──────────────────────────────────────────────────────────────────
        // CONFIG
        // ──────────────────────────────────────────────────────────────────

        string GetConfigPath() {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Resolves to a Lanlador\config.json file in the roaming AppData folder; this code
            // only reads it.
            return Path.Combine(appData, "Lanlador", "config.json");
        }

        bool HasSavedConfig() {
            try {
                string cfg = GetConfigPath();
                if (!File.Exists(cfg)) { return false; }
                string content = File.ReadAllText(cfg);
                // Plain text match rather than JSON parsing: it needs exactly "setupComplete":
                // true with one space after the colon, and any read error counts as no config.
                return content.Contains("\"setupComplete\": true");
            } catch { return false; }
        }

        string GetSavedRootPath() {
            try {
                string cfg = GetConfigPath();
                if (!File.Exists(cfg)) { return null; }
                string content = File.ReadAllText(cfg);
                int keyIdx = content.IndexOf("\"rootPath\":");
                if (keyIdx < 0) { return null; }
                // 11 is the length of "rootPath": including both quotes and the colon, so the
                // search for the value's opening quote starts right after the colon.
                int firstQuote = content.IndexOf('"', keyIdx + 11);
                if (firstQuote < 0) { return null; }
                int secondQuote = content.IndexOf('"', firstQuote + 1);
                // A quote is escaped when an odd number of backslashes come right before it. That
                // count is the prefix length minus the prefix length with trailing backslashes
                // trimmed. In C:\\a\"b" the first quote follows one backslash, which is odd, so
                // the loop moves on; the next quote follows none and ends the value.
                while (secondQuote > 0 && (secondQuote - content.Substring(0, secondQuote).TrimEnd('\\').Length) % 2 == 1) {
                    secondQuote = content.IndexOf('"', secondQuote + 1);
                }
                if (secondQuote < 0) { return null; }
                // Turns the JSON doubling of backslashes back into single ones, so D:\\Backup in
                // the file becomes D:\Backup; other escapes are left as written.
                string path = content.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Replace("\\\\", "\\");
                // A saved folder that no longer exists yields null, so drive selection falls back
                // to its defaults.
                return Directory.Exists(path) ? path : null;
            } catch { return null; }
        }

        // ──────────────────────────────────────────────────────────────────
        // DRIVES & TARGET FOLDER SELECTION
        // ──────────────────────────────────────────────────────────────────

        void PopulateDrives() {
            driveBox.Items.Clear();
            // Root of the drive the executable runs from, such as E:\, compared against each drive
            // name below.
            string exeRoot = Path.GetPathRoot(Application.ExecutablePath) ?? "";
            string savedRoot = GetSavedRootPath();
            int selectedIdx = 0;

            try {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo d in drives) {
                    // Drives that are not ready are skipped before their size or label is read,
                    // since those properties throw for such drives.
                    if (!d.IsReady) { continue; }
                    // Focus purely on standard Windows PC drives and Removable External HDD/SSD drives
                    if (d.DriveType != DriveType.Removable && d.DriveType != DriveType.Fixed) { continue; }

                    bool isSystemC = string.Equals(d.Name, "C:\\", StringComparison.OrdinalIgnoreCase);
                    // Any fixed drive other than C: counts as external, so a second internal D:
                    // disk is listed as External HDD / Drive.
                    bool isExternal = (d.DriveType == DriveType.Removable || !isSystemC);
                    
                    // Bytes to GiB with one decimal: 500,107,862,016 / 1,073,741,824 ≈ 465.76,
                    // shown as 465.8 GB free.
                    string freeGB = (d.AvailableFreeSpace / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB free";
                    string totalGB = (d.TotalSize / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
                    
                    string driveTypeStr = isExternal ? "External HDD / Drive" : "Windows Drive";
                    string volLabel = string.IsNullOrEmpty(d.VolumeLabel) ? (isExternal ? "External Drive" : "Local Disk") : d.VolumeLabel;
                    
                    // The default target is a Lanlador-Backup folder at the drive root, such as
                    // E:\Lanlador-Backup; it is created only when the receiver starts.
                    string displayTarget = Path.Combine(d.Name, "Lanlador-Backup");
                    string uiLabel = $"{driveTypeStr} ({d.Name.TrimEnd('\\')}) — {volLabel} ({freeGB} of {totalGB})";

                    DriveOption opt = new DriveOption { Path = displayTarget, IsExternal = isExternal, Label = uiLabel };
                    int idx = driveBox.Items.Add(opt);

                    // Auto-select logic:
                    if (!string.IsNullOrEmpty(savedRoot) && savedRoot.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase)) {
                        opt.Path = savedRoot; // preserve custom folder name
                        selectedIdx = idx;
                    } else if (string.IsNullOrEmpty(savedRoot) && string.Equals(d.Name, exeRoot, StringComparison.OrdinalIgnoreCase) && !isSystemC) {
                        selectedIdx = idx; // portable USB drive
                    } else if (string.IsNullOrEmpty(savedRoot)) {
                        // Otherwise the first external drive found at a nonzero index is chosen.
                        // With C:, D:, E: this selects D: at index 1, and E: then leaves it alone
                        // because selectedIdx is no longer 0.
                        if (isExternal && selectedIdx == 0) { selectedIdx = idx; } // prefer HDD/SSD over C:
                    }
                }
            } catch {}

            // Setting SelectedIndex raises SelectedIndexChanged, which fills the path box. With no
            // usable drive, the box gets the saved folder or a Lanlador-Backup folder in the user
            // profile.
            if (driveBox.Items.Count > 0) {
                driveBox.SelectedIndex = selectedIdx;
            } else {
                string defPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Lanlador-Backup");
                customPathBox.Text = savedRoot ?? defPath;
            }
        }

        void BrowseFolder(object sender, EventArgs e) {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
                fbd.Description = "Select your Windows PC folder or External Hard Drive (HDD/SSD) for phone backups:";
                fbd.ShowNewFolderButton = true;
                // The dialog opens at the current path only when that folder exists.
                if (Directory.Exists(customPathBox.Text)) {
                    fbd.SelectedPath = customPathBox.Text;
                }
                if (fbd.ShowDialog(this) == DialogResult.OK) {
                    if (!string.IsNullOrWhiteSpace(fbd.SelectedPath)) {
                        customPathBox.Text = fbd.SelectedPath;
                    }
                }
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // RUNTIME & NODE ENGINE DETECTION / PORTABLE AUTO-DOWNLOAD
        // ──────────────────────────────────────────────────────────────────

        bool IsAlreadyRunning() {
            // Probes ports 8083–8088 in order, each with a 700 ms timeout, and the first HTTP 200
            // from /api/v2/info sets activePort. Refused connections, timeouts and error statuses
            // throw and move on to the next port. The worst case is about 4.2 s, and the caller
            // blocks for it, including the UI thread on Shown and on a button click.
            for (int port = 8083; port <= 8088; port++) {
                try {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                        "http://127.0.0.1:" + port + "/api/v2/info");
                    req.Timeout = 700;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                        if (resp.StatusCode == HttpStatusCode.OK) {
                            activePort = port;
                            return true;
                        }
                    }
                } catch {}
            }
            return false;
        }

        void EnsureFirewallRule() {
            try {
                // netsh exits with a non-zero code when no rule by that name exists, which
                // triggers adding the rules below.
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"Lanlador\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                Process p = Process.Start(psi);
                p.WaitForExit();
                if (p.ExitCode != 0) {
                    // One elevated cmd adds two inbound allow rules, TCP 8083–8090 and UDP 5353
                    // for mDNS. The runas verb needs UseShellExecute and raises a UAC prompt; if
                    // the prompt is declined, Process.Start throws, the catch ignores it, and
                    // startup continues without the rules.
                    Process addRules = Process.Start(new ProcessStartInfo("cmd.exe", "/c netsh advfirewall firewall add rule name=\"Lanlador\" dir=in action=allow protocol=TCP localport=8083-8090 profile=any & netsh advfirewall firewall add rule name=\"Lanlador.mDNS\" dir=in action=allow protocol=UDP localport=5353 profile=any") {
                        Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = true
                    });
                    // Waits at most 8 s so a prompt left open does not hold up the launch.
                    if (addRules != null) { addRules.WaitForExit(8000); }
                }
            } catch {}
        }

        /// <summary>
        /// Looks for server\index.js in the executable's folder, then its parent, then the download
        /// location under LocalAppData. Null means none has it, and the caller then downloads the
        /// runtime.
        /// </summary>
        string ResolveRuntimeDir() {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Path.Combine(baseDir, "server", "index.js"))) { return baseDir; }
            string parentDir = Path.GetFullPath(Path.Combine(baseDir, ".."));
            if (File.Exists(Path.Combine(parentDir, "server", "index.js"))) { return parentDir; }
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string downloaded = Path.Combine(localApp, "Lanlador", "runtime");
            if (File.Exists(Path.Combine(downloaded, "server", "index.js"))) { return downloaded; }
            return null;
        }

        string ResolveOrDownloadNodeExe(string runtimeDir) {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Checked in this order and the first existing file wins: the runtime folder, the
            // executable's folder, a system-wide Node.js install, then LocalAppData.
            string[] candidates = {
                Path.Combine(runtimeDir, "node.exe"),
                Path.Combine(baseDir, "node.exe"),
                @"C:\Program Files\nodejs\node.exe",
                Path.Combine(localApp, "Lanlador", "node.exe")
            };

            foreach (string c in candidates) {
                if (File.Exists(c)) { return c; }
            }

            // Auto-download portable Node.js engine if user has no Node installed!
            string targetNodePath = Path.Combine(runtimeDir, "node.exe");
            // This runs on the worker thread, so the label is changed through Invoke.
            this.Invoke(new Action(() => { statusLabel.Text = "First run: Downloading portable Node.js engine…"; }));
            // Forces TLS 1.2 for the HTTPS download; this setting applies to the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient()) {
                // A failed download throws to the caller's catch, which shows the error and
                // re-enables the start button.
                wc.DownloadFile("https://nodejs.org/dist/v20.18.0/win-x64/node.exe", targetNodePath);
            }
            return targetNodePath;
        }

        // ──────────────────────────────────────────────────────────────────
        // LAUNCH LOCAL RECEIVER SERVER
        // ──────────────────────────────────────────────────────────────────

        void StartOrOpenReceiver() {
            // Reuses a server that already answers instead of launching a second one.
            if (isRunning || IsAlreadyRunning()) {
                SetRunningState();
                OpenAdminUrl();
                return;
            }

            string targetFolder = customPathBox.Text.Trim();
            if (string.IsNullOrEmpty(targetFolder)) {
                MessageBox.Show(this, "Please select a backup drive or folder first.", "lanlador.in", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try {
                // CreateDirectory does nothing for an existing folder and throws for invalid or
                // unwritable paths. That is caught here, before any background work starts.
                Directory.CreateDirectory(targetFolder);
            } catch (Exception ex) {
                MessageBox.Show(this, "Cannot write to folder: " + ex.Message, "lanlador.in", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button stays disabled until the worker finishes, so repeated clicks cannot start
            // a second launch.
            startBtn.Enabled = false;
            progressBar.Visible = true;
            statusLabel.Text = "Starting Lanlador Receiver & preparing Online + Offline QR codes…";

            // The slow steps (elevation, downloads, polling) run off the UI thread, and every
            // control update inside goes through Invoke.
            ThreadPool.QueueUserWorkItem(delegate (object _) {
                try {
                    EnsureFirewallRule();
                    string runtimeDir = ResolveRuntimeDir();
                    if (runtimeDir == null) {
                        this.Invoke(new Action(() => { statusLabel.Text = "First run: Downloading standalone Lanlador runtime from lanlador.in…"; }));
                        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        runtimeDir = Path.Combine(localApp, "Lanlador", "runtime");
                        string zipPath = Path.Combine(localApp, "Lanlador", "lanlador-in-windows.zip");
                        Directory.CreateDirectory(Path.Combine(localApp, "Lanlador"));
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        using (WebClient wc = new WebClient()) { wc.DownloadFile("https://receiver-downloads.example/runtime-windows.zip", zipPath); }
                        // Leftover files are removed before extracting, since ExtractToDirectory
                        // throws when a file it would write already exists.
                        if (Directory.Exists(runtimeDir)) { Directory.Delete(runtimeDir, true); }
                        Directory.CreateDirectory(runtimeDir);
                        ZipFile.ExtractToDirectory(zipPath, runtimeDir);
                        try { File.Delete(zipPath); } catch {}
                    }

                    // May download node.exe into the runtime folder just resolved.
                    string nodePath = ResolveOrDownloadNodeExe(runtimeDir);

                    // Launch the Node.js server script
                    ProcessStartInfo psi = new ProcessStartInfo(nodePath, "\"server\\index.js\"");
                    psi.WorkingDirectory = runtimeDir;
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    // The server receives the backup folder and the auto-online flag as
                    // environment variables, not as arguments.
                    psi.EnvironmentVariables["LANLADOR_ROOT"] = targetFolder;
                    psi.EnvironmentVariables["LANLADOR_AUTO_ONLINE"] = "1";
                    serverProc = Process.Start(psi);

                    bool answered = false;
                    // Polls up to 25 times at 300 ms, which is 7.5 s of sleep plus probe time.
                    // Each successful probe also sets activePort to the port that answered.
                    for (int i = 0; i < 25; i++) {
                        Thread.Sleep(300);
                        if (IsAlreadyRunning()) { answered = true; break; }
                    }
                    if (!answered) { throw new Exception("The receiver did not start. Please try again."); }

                    this.Invoke(new Action(() => {
                        SetRunningState();
                        OpenAdminUrl();
                    }));
                } catch (Exception ex) {
                    // Any failure, including download or extraction errors, resets the progress
                    // bar and start button so the user can retry.
                    this.Invoke(new Action(() => {
                        progressBar.Visible = false; startBtn.Enabled = true;
                        statusLabel.Text = "Error: " + ex.Message;
                    }));
                }
            });
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread; the worker reaches it through Invoke.
        /// </summary>
        void SetRunningState() {
            isRunning = true;
            progressBar.Visible = false;
            // Re-enabled because a click while running reopens the admin page.
            startBtn.Enabled = true;
            startBtn.Text = "✓ Receiver Running — Click to Open QR & Passcode Console";
            startBtn.BackColor = Color.FromArgb(2, 132, 199);
            openConsoleBtn.Enabled = true;
            statusLabel.Text = $"● Online at http://localhost:{activePort}/admin — Scan the Online or Offline QR code with your phone.";
        }

        void OpenAdminUrl() {
            // Passing a URL to Process.Start opens it in the default browser through the shell;
            // any failure is ignored.
            try { Process.Start($"http://localhost:{activePort}/admin"); } catch {}
        }

        void StopServer() {
            // Kills only a process this instance started. serverProc is null when an already
            // running server was found, so that one keeps running after the form closes.
            try { if (serverProc != null && !serverProc.HasExited) { serverProc.Kill(); serverProc = null; } } catch {}
        }

        /// <summary>
        /// Windows Forms, and shell dialogs such as FolderBrowserDialog, need the main thread to be
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
