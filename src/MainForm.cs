/*
 * Checks whether a host accepts plain LDAP, LDAPS or both, and whether the given credentials can
 * bind to it, all from a single window. Clicking the test button copies the inputs into a
 * TestConfig and passes it to a BackgroundWorker. On the worker thread, each requested protocol
 * goes through a DNS lookup, a timed TCP connect, an LDAP bind and a RootDSE read. The worker
 * never touches controls: every log line, certificate detail, directory attribute and status
 * change is wrapped in a WorkerReport, posted through ReportProgress, and applied by
 * Worker_ProgressChanged on the UI thread. The isTesting flag and the button states allow one run
 * at a time, and Worker_RunWorkerCompleted restores them and prints the overall verdict.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.DirectoryServices.Protocols;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;

namespace LdapValidatorGui
{
    /// <summary>
    /// Every control is kept as a field so that event handlers and the worker's UI-thread callbacks
    /// can reach it; the layout is built in code by InitializeComponent.
    /// </summary>
    public class MainForm : Form
    {
        // UI Components
        private TextBox txtServer;
        /// <summary>
        /// Item order matters: index 0 is both, 1 is LDAP and 2 is LDAPS, and both
        /// CboMode_SelectedIndexChanged and BtnTest_Click rely on those indexes.
        /// </summary>
        private ComboBox cboMode;
        /// <summary>
        /// A value of 0 means each protocol uses its default port (389 or 636); any other value is
        /// used for every protocol tested in the run.
        /// </summary>
        private NumericUpDown numPort;
        /// <summary>
        /// Seconds, from 1 to 120; the same value limits both the TCP connect wait and the
        /// LdapConnection timeout.
        /// </summary>
        private NumericUpDown numTimeout;
        /// <summary>
        /// When checked, the LDAPS certificate callback accepts the server certificate even if its
        /// chain does not build.
        /// </summary>
        private CheckBox chkIgnoreCert;

        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button btnTogglePassword;
        /// <summary>
        /// BtnTest_Click maps item text to an AuthType by prefix, so renamed items must keep those
        /// prefixes.
        /// </summary>
        private ComboBox cboAuth;

        private Button btnTest;
        private Button btnCancel;
        private ProgressBar progressBar;
        private Label lblStatus;

        private TabControl tabControl;
        private TabPage tabLog;
        private TabPage tabCert;
        private TabPage tabRootDse;

        private RichTextBox rtbLog;
        private Button btnCopyLog;
        private Button btnClearLog;

        private ListView lvCert;
        private ListView lvRootDse;

        /// <summary>
        /// Created once in SetupWorker and reused for every run; RunWorkerAsync throws if the
        /// worker is still busy, which isTesting and the disabled test button prevent.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Changed only on the UI thread: set to true when a run starts and back to false in
        /// Worker_RunWorkerCompleted.
        /// </summary>
        private bool isTesting = false;

        public MainForm()
        {
            InitializeComponent();
            SetupWorker();
        }

        /// <summary>
        /// Builds the whole UI in code: a header, a two-column input grid, an action bar and a
        /// tabbed results area. rtbLog has to exist before the closing LogMessage calls, which
        /// write the welcome lines directly because no worker is running yet.
        /// </summary>
        private void InitializeComponent()
        {
            // Form Settings
            this.Text = "LDAP & LDAPS Connection & Credential Validator";
            this.Size = new Size(920, 780);
            this.MinimumSize = new Size(820, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.BackColor = Color.FromArgb(248, 249, 250);

            // Main Header Panel
            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 65;
            headerPanel.BackColor = Color.FromArgb(24, 76, 120);
            headerPanel.Padding = new Padding(16, 10, 16, 10);

            Label lblTitle = new Label();
            lblTitle.Text = "LDAP / LDAPS Connection & Credential Validator";
            lblTitle.Font = new Font("Segoe UI", 13.5F, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(14, 8);
            lblTitle.UseMnemonic = false;

            Label lblSubtitle = new Label();
            lblSubtitle.Text = "Active Directory & OpenLDAP Connectivity, Security & Authentication Diagnostic Tool";
            lblSubtitle.Font = new Font("Segoe UI", 8.5F);
            lblSubtitle.ForeColor = Color.FromArgb(200, 225, 245);
            lblSubtitle.AutoSize = true;
            lblSubtitle.Location = new Point(16, 35);
            lblSubtitle.UseMnemonic = false;

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(lblSubtitle);
            this.Controls.Add(headerPanel);

            // Input Parameters Container (Grid Layout)
            TableLayoutPanel inputContainer = new TableLayoutPanel();
            inputContainer.Dock = DockStyle.Top;
            inputContainer.Height = 195;
            inputContainer.ColumnCount = 2;
            inputContainer.RowCount = 1;
            inputContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            inputContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            inputContainer.Padding = new Padding(12, 10, 12, 5);

            // ----------------------------------------------------
            // GROUP BOX 1: Target Configuration (Left)
            // ----------------------------------------------------
            GroupBox grpTarget = new GroupBox();
            grpTarget.Text = " Connection Target ";
            grpTarget.Dock = DockStyle.Fill;
            grpTarget.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            Panel pnlTarget = new Panel();
            pnlTarget.Dock = DockStyle.Fill;
            pnlTarget.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            pnlTarget.Padding = new Padding(10, 10, 10, 10);

            Label lblServerLbl = new Label() { Text = "Domain / Host / IP:", Location = new Point(10, 14), AutoSize = true };
            this.txtServer = new TextBox() { Location = new Point(135, 11), Width = 265, Text = "" };

            Label lblMode = new Label() { Text = "Connection Mode:", Location = new Point(10, 44), AutoSize = true };
            this.cboMode = new ComboBox() { Location = new Point(135, 41), Width = 265, DropDownStyle = ComboBoxStyle.DropDownList };
            this.cboMode.Items.AddRange(new object[] { "Both LDAP (389) and LDAPS (636)", "LDAP only (Port 389)", "LDAPS only (Port 636 - SSL/TLS)" });
            this.cboMode.SelectedIndex = 0;
            this.cboMode.SelectedIndexChanged += CboMode_SelectedIndexChanged;

            Label lblPort = new Label() { Text = "Custom Port (0=Auto):", Location = new Point(10, 74), AutoSize = true };
            this.numPort = new NumericUpDown() { Location = new Point(135, 71), Width = 90, Minimum = 0, Maximum = 65535, Value = 0 };

            Label lblTimeout = new Label() { Text = "Timeout (sec):", Location = new Point(245, 74), AutoSize = true };
            this.numTimeout = new NumericUpDown() { Location = new Point(335, 71), Width = 65, Minimum = 1, Maximum = 120, Value = 10 };

            this.chkIgnoreCert = new CheckBox() { Text = "Allow self-signed / untrusted SSL certificates", Location = new Point(10, 105), AutoSize = true, Checked = false };

            pnlTarget.Controls.Add(lblServerLbl);
            pnlTarget.Controls.Add(this.txtServer);
            pnlTarget.Controls.Add(lblMode);
            pnlTarget.Controls.Add(this.cboMode);
            pnlTarget.Controls.Add(lblPort);
            pnlTarget.Controls.Add(this.numPort);
            pnlTarget.Controls.Add(lblTimeout);
            pnlTarget.Controls.Add(this.numTimeout);
            pnlTarget.Controls.Add(this.chkIgnoreCert);

            grpTarget.Controls.Add(pnlTarget);

            // ----------------------------------------------------
            // GROUP BOX 2: Credentials (Right)
            // ----------------------------------------------------
            GroupBox grpCreds = new GroupBox();
            grpCreds.Text = " User Credentials ";
            grpCreds.Dock = DockStyle.Fill;
            grpCreds.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            Panel pnlCreds = new Panel();
            pnlCreds.Dock = DockStyle.Fill;
            pnlCreds.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            pnlCreds.Padding = new Padding(10, 10, 10, 10);

            Label lblUser = new Label() { Text = "Username / UPN:", Location = new Point(10, 14), AutoSize = true };
            this.txtUsername = new TextBox() { Location = new Point(125, 11), Width = 275, Text = "" };

            Label lblPass = new Label() { Text = "Password:", Location = new Point(10, 44), AutoSize = true };
            this.txtPassword = new TextBox() { Location = new Point(125, 41), Width = 230, UseSystemPasswordChar = true };
            this.btnTogglePassword = new Button() { Text = "Show", Location = new Point(360, 40), Width = 50, Height = 25, FlatStyle = FlatStyle.System };
            this.btnTogglePassword.Click += BtnTogglePassword_Click;

            Label lblAuth = new Label() { Text = "Auth Mechanism:", Location = new Point(10, 74), AutoSize = true };
            this.cboAuth = new ComboBox() { Location = new Point(125, 71), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            this.cboAuth.Items.AddRange(new object[] { "Negotiate (Default)", "Basic", "Ntlm", "Kerberos" });
            this.cboAuth.SelectedIndex = 0;

            Label lblHint = new Label() { Text = "Formats: user@domain.com, DOMAIN\\user, or full DN", Location = new Point(125, 105), AutoSize = true, ForeColor = Color.Gray };

            pnlCreds.Controls.Add(lblUser);
            pnlCreds.Controls.Add(this.txtUsername);
            pnlCreds.Controls.Add(lblPass);
            pnlCreds.Controls.Add(this.txtPassword);
            pnlCreds.Controls.Add(this.btnTogglePassword);
            pnlCreds.Controls.Add(lblAuth);
            pnlCreds.Controls.Add(this.cboAuth);
            pnlCreds.Controls.Add(lblHint);

            grpCreds.Controls.Add(pnlCreds);

            // Add groups to grid
            inputContainer.Controls.Add(grpTarget, 0, 0);
            inputContainer.Controls.Add(grpCreds, 1, 0);
            this.Controls.Add(inputContainer);

            // Action Bar (Buttons & Progress)
            Panel actionBarPanel = new Panel();
            actionBarPanel.Dock = DockStyle.Top;
            actionBarPanel.Height = 52;
            actionBarPanel.Padding = new Padding(16, 6, 16, 6);
            this.Controls.Add(actionBarPanel);

            this.btnTest = new Button();
            this.btnTest.Text = "▶  Test Connection";
            this.btnTest.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnTest.BackColor = Color.FromArgb(24, 116, 205);
            this.btnTest.ForeColor = Color.White;
            this.btnTest.FlatStyle = FlatStyle.Flat;
            this.btnTest.FlatAppearance.BorderSize = 0;
            this.btnTest.Size = new Size(160, 36);
            this.btnTest.Location = new Point(16, 8);
            this.btnTest.Cursor = Cursors.Hand;
            this.btnTest.Click += BtnTest_Click;

            this.btnCancel = new Button();
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Font = new Font("Segoe UI", 9F);
            this.btnCancel.Size = new Size(80, 36);
            this.btnCancel.Location = new Point(184, 8);
            this.btnCancel.Enabled = false;
            this.btnCancel.Click += BtnCancel_Click;

            this.progressBar = new ProgressBar();
            this.progressBar.Location = new Point(275, 14);
            this.progressBar.Size = new Size(180, 22);
            this.progressBar.Style = ProgressBarStyle.Marquee;
            this.progressBar.Visible = false;

            this.lblStatus = new Label();
            this.lblStatus.Text = "Status: Ready";
            this.lblStatus.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            this.lblStatus.ForeColor = Color.FromArgb(70, 70, 70);
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(465, 16);

            this.btnCopyLog = new Button();
            this.btnCopyLog.Text = "📋 Copy Log";
            this.btnCopyLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnCopyLog.Location = new Point(700, 10);
            this.btnCopyLog.Size = new Size(95, 32);
            this.btnCopyLog.Click += BtnCopyLog_Click;

            this.btnClearLog = new Button();
            this.btnClearLog.Text = "🗑 Clear";
            this.btnClearLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnClearLog.Location = new Point(802, 10);
            this.btnClearLog.Size = new Size(75, 32);
            this.btnClearLog.Click += BtnClearLog_Click;

            actionBarPanel.Controls.Add(this.btnTest);
            actionBarPanel.Controls.Add(this.btnCancel);
            actionBarPanel.Controls.Add(this.progressBar);
            actionBarPanel.Controls.Add(this.lblStatus);
            actionBarPanel.Controls.Add(this.btnCopyLog);
            actionBarPanel.Controls.Add(this.btnClearLog);

            // TabControl (Results Panel)
            this.tabControl = new TabControl();
            this.tabControl.Dock = DockStyle.Fill;
            this.tabControl.Padding = new Point(12, 6);
            this.tabControl.Font = new Font("Segoe UI", 9F);

            // 1. Log Tab
            this.tabLog = new TabPage(" Diagnostic Log ");
            this.rtbLog = new RichTextBox();
            this.rtbLog.Dock = DockStyle.Fill;
            this.rtbLog.Font = new Font("Consolas", 9.5F);
            this.rtbLog.BackColor = Color.FromArgb(20, 24, 30);
            this.rtbLog.ForeColor = Color.FromArgb(230, 235, 240);
            this.rtbLog.ReadOnly = true;
            this.rtbLog.BorderStyle = BorderStyle.None;
            this.tabLog.Controls.Add(this.rtbLog);

            // 2. Certificate Tab
            this.tabCert = new TabPage(" SSL / TLS Certificate Details ");
            this.lvCert = new ListView();
            this.lvCert.Dock = DockStyle.Fill;
            this.lvCert.View = View.Details;
            this.lvCert.FullRowSelect = true;
            this.lvCert.GridLines = true;
            this.lvCert.Columns.Add("Property", 220);
            this.lvCert.Columns.Add("Value", 620);
            this.tabCert.Controls.Add(this.lvCert);

            // 3. RootDSE Tab
            this.tabRootDse = new TabPage(" RootDSE Directory Info ");
            this.lvRootDse = new ListView();
            this.lvRootDse.Dock = DockStyle.Fill;
            this.lvRootDse.View = View.Details;
            this.lvRootDse.FullRowSelect = true;
            this.lvRootDse.GridLines = true;
            this.lvRootDse.Columns.Add("Attribute Name", 250);
            this.lvRootDse.Columns.Add("Value", 590);
            this.tabRootDse.Controls.Add(this.lvRootDse);

            // Assemble tabs
            this.tabControl.TabPages.Add(this.tabLog);
            this.tabControl.TabPages.Add(this.tabCert);
            this.tabControl.TabPages.Add(this.tabRootDse);

            Panel tabPanelContainer = new Panel();
            tabPanelContainer.Dock = DockStyle.Fill;
            tabPanelContainer.Padding = new Padding(14, 4, 14, 14);
            tabPanelContainer.Controls.Add(this.tabControl);
            this.Controls.Add(tabPanelContainer);

            // Controls docked to the top are laid out from the last added, so these keep the
            // header above the inputs and the action bar below them.
            inputContainer.BringToFront();
            actionBarPanel.BringToFront();
            tabPanelContainer.BringToFront();

            LogMessage("LDAP & LDAPS Connection & Credential Validator initialized.", Color.FromArgb(100, 180, 255));
            LogMessage("Enter Domain / LDAP Host and Credentials above, then click '▶ Test Connection'.", Color.FromArgb(180, 190, 200));
        }

        /// <summary>
        /// Keeps the port box in step with the mode only while it holds 0 or a default port, so a
        /// custom port survives mode changes. For example, 389 becomes 636 when LDAPS only is
        /// picked and 0 when Both is picked, while 3269 stays 3269.
        /// </summary>
        private void CboMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (numPort.Value == 0 || numPort.Value == 389 || numPort.Value == 636)
            {
                if (cboMode.SelectedIndex == 1) numPort.Value = 389;
                else if (cboMode.SelectedIndex == 2) numPort.Value = 636;
                else numPort.Value = 0;
            }
        }

        private void BtnTogglePassword_Click(object sender, EventArgs e)
        {
            if (txtPassword.UseSystemPasswordChar)
            {
                txtPassword.UseSystemPasswordChar = false;
                btnTogglePassword.Text = "Hide";
            }
            else
            {
                txtPassword.UseSystemPasswordChar = true;
                btnTogglePassword.Text = "Show";
            }
        }

        /// <summary>
        /// Resets the log, both result lists and the status text. The button stays enabled during a
        /// run, in which case later worker reports keep appending to the cleared log.
        /// </summary>
        private void BtnClearLog_Click(object sender, EventArgs e)
        {
            rtbLog.Clear();
            lvCert.Items.Clear();
            lvRootDse.Items.Clear();
            lblStatus.Text = "Status: Ready";
            lblStatus.ForeColor = Color.FromArgb(70, 70, 70);
        }

        private void BtnCopyLog_Click(object sender, EventArgs e)
        {
            // An empty log is skipped because Clipboard.SetText rejects an empty string.
            if (!string.IsNullOrEmpty(rtbLog.Text))
            {
                Clipboard.SetText(rtbLog.Text);
                MessageBox.Show(this, "Diagnostic log copied to clipboard!", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Cancellation is cooperative. CancelAsync only sets CancellationPending, which
            // Worker_DoWork and RunSingleTest check between stages, so a TCP wait or bind already
            // under way runs to its end or timeout first.
            if (worker != null && worker.IsBusy)
            {
                worker.CancelAsync();
                LogMessage("\n[!] Cancellation requested by user...", Color.Orange);
                lblStatus.Text = "Status: Canceling...";
            }
        }

        private void SetupWorker()
        {
            // ProgressChanged and RunWorkerCompleted are raised on the thread that started the
            // worker, here the UI thread, which lets those handlers update controls directly.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;

            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void BtnTest_Click(object sender, EventArgs e)
        {
            if (isTesting) return;

            // All inputs are read and copied into a TestConfig on the UI thread because the worker
            // thread must not read controls. The password is not trimmed, since leading or
            // trailing spaces may belong to it.
            string server = txtServer.Text.Trim();
            string user = txtUsername.Text.Trim();
            string pass = txtPassword.Text;

            if (string.IsNullOrEmpty(server))
            {
                MessageBox.Show(this, "Please enter a Server, Domain Controller hostname, or IP address.", "Input Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtServer.Focus();
                return;
            }
            if (string.IsNullOrEmpty(user))
            {
                MessageBox.Show(this, "Please enter a Username (e.g. user@domain.com or DOMAIN\\user).", "Input Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtUsername.Focus();
                return;
            }

            TestConfig cfg = new TestConfig();
            cfg.Server = server;
            cfg.Username = user;
            cfg.Password = pass;
            cfg.Port = (int)numPort.Value;
            cfg.TimeoutSeconds = (int)numTimeout.Value;
            cfg.IgnoreCertErrors = chkIgnoreCert.Checked;

            // Worker_DoWork compares these lowercase mode strings after calling ToLowerInvariant.
            if (cboMode.SelectedIndex == 1) cfg.Mode = "ldap";
            else if (cboMode.SelectedIndex == 2) cfg.Mode = "ldaps";
            else cfg.Mode = "both";

            // Matching is by prefix, so "Negotiate (Default)" and a missing selection both fall
            // through to Negotiate.
            string authText = cboAuth.SelectedItem != null ? cboAuth.SelectedItem.ToString() : "Negotiate";
            if (authText.StartsWith("Basic")) cfg.Auth = AuthType.Basic;
            else if (authText.StartsWith("Ntlm")) cfg.Auth = AuthType.Ntlm;
            else if (authText.StartsWith("Kerberos")) cfg.Auth = AuthType.Kerberos;
            else cfg.Auth = AuthType.Negotiate;

            // The UI is locked before RunWorkerAsync so that a second click cannot start a
            // parallel run; Worker_RunWorkerCompleted unlocks it on every outcome.
            isTesting = true;
            btnTest.Enabled = false;
            btnCancel.Enabled = true;
            progressBar.Visible = true;
            lblStatus.Text = "Status: Testing connection...";
            lblStatus.ForeColor = Color.FromArgb(24, 116, 205);
            tabControl.SelectedTab = tabLog;

            // Old certificate and RootDSE rows are cleared so an earlier run's results are not
            // read as this run's. The log is kept, and the timestamped banner separates the runs.
            lvCert.Items.Clear();
            lvRootDse.Items.Clear();
            LogMessage($"\n========== TEST STARTED AT {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==========", Color.White, true);
            LogMessage($"Target: {cfg.Server} | User: {cfg.Username} | Auth: {cfg.Auth} | Mode: {cfg.Mode.ToUpper()}", Color.FromArgb(170, 200, 230));

            worker.RunWorkerAsync(cfg);
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. LDAP is tested before LDAPS, and a failure in the first
            // does not skip the second; it only clears allPassed. The bool placed in e.Result is
            // read by Worker_RunWorkerCompleted.
            TestConfig cfg = (TestConfig)e.Argument;
            bool allPassed = true;
            string testMode = cfg.Mode.ToLowerInvariant();

            // LDAP Test
            if (testMode == "ldap" || testMode == "both")
            {
                if (worker.CancellationPending) { e.Cancel = true; return; }
                // A custom port replaces the default for whichever protocol runs. In both mode
                // with port 3269, the plain and the SSL test both target 3269.
                int port = cfg.Port > 0 ? cfg.Port : 389;
                bool passed = RunSingleTest(cfg, false, port);
                if (!passed) allPassed = false;
            }

            // LDAPS Test
            if (testMode == "ldaps" || testMode == "both")
            {
                if (worker.CancellationPending) { e.Cancel = true; return; }
                int port = cfg.Port > 0 ? cfg.Port : 636;
                bool passed = RunSingleTest(cfg, true, port);
                if (!passed) allPassed = false;
            }

            // A cancel that cut a test short ends the run as canceled, not as failed.
            if (worker.CancellationPending) { e.Cancel = true; return; }
            e.Result = allPassed;
        }

        // Returns true if the TCP connection and the LDAP bind succeeded.
        private bool RunSingleTest(TestConfig cfg, bool useSsl, int port)
        {
            // The stages run in order. A DNS failure is only logged as a warning, because
            // BeginConnect resolves the name itself. A TCP failure returns false at once, and so
            // does a bind failure. A RootDSE failure is logged but does not fail the test.
            string protocol = useSsl ? "LDAPS (SSL/TLS)" : "LDAP (Plain)";
            ReportStatus($"Status: Testing {protocol} (port {port})...", Color.FromArgb(24, 116, 205));
            ReportProgress($"\n>>> TESTING {protocol} on {cfg.Server}:{port}", Color.Cyan, true);
            ReportProgress(new string('-', 65), Color.Gray);

            // Phase 1: Network TCP Connectivity
            ReportProgress("[Stage 1] Checking DNS & TCP Socket Connectivity...", Color.FromArgb(100, 180, 255));
            
            // The stopwatch starts before the DNS lookup, so the reported TCP connect time
            // includes name resolution.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(cfg.Server);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < addresses.Length; i++)
                {
                    sb.Append(addresses[i].ToString());
                    if (i < addresses.Length - 1) sb.Append(", ");
                }
                ReportProgress($"    Resolved IP(s): {sb.ToString()}", Color.FromArgb(200, 215, 230));
            }
            catch (Exception ex)
            {
                ReportProgress($"    [!] DNS Resolution Warning: {ex.Message}", Color.Yellow);
            }

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // BeginConnect with a bounded WaitOne provides a connect timeout. On timeout,
                    // leaving the using block disposes the client, which closes the pending
                    // socket.
                    var asyncResult = client.BeginConnect(cfg.Server, port, null, null);
                    bool success = asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(cfg.TimeoutSeconds), false);
                    
                    if (!success)
                    {
                        sw.Stop();
                        ReportProgress($"    [-] TCP Connect TIMED OUT after {cfg.TimeoutSeconds} seconds.", Color.FromArgb(255, 90, 90), true);
                        ReportProgress($"        Host may be offline, firewall blocking port, or network routing failed.", Color.FromArgb(255, 170, 170));
                        return false;
                    }

                    // EndConnect rethrows a connect failure, such as a refused connection, as the
                    // SocketException caught below.
                    client.EndConnect(asyncResult);
                    sw.Stop();
                    ReportProgress($"    [+] TCP Socket Connected successfully in {sw.ElapsedMilliseconds} ms.", Color.FromArgb(80, 230, 120));
                }
            }
            catch (SocketException sex)
            {
                sw.Stop();
                ReportProgress($"    [-] TCP Socket Error ({sex.SocketErrorCode}): {sex.Message}", Color.FromArgb(255, 90, 90), true);
                return false;
            }
            catch (Exception ex)
            {
                sw.Stop();
                ReportProgress($"    [-] Connection Error: {ex.Message}", Color.FromArgb(255, 90, 90), true);
                return false;
            }

            // Cancellation is checked between TCP and bind. The false returned here becomes a
            // canceled run through the final check in Worker_DoWork.
            if (worker.CancellationPending) return false;

            // Phase 2: LDAP Bind & Authentication
            ReportProgress($"[Stage 2] Initializing LDAP Session & Authenticating as '{cfg.Username}'...", Color.FromArgb(100, 180, 255));

            CertDetails capturedCert = null;
            // The two false arguments mean the name is not required to be a fully qualified DNS
            // host name and the connection uses TCP rather than connectionless UDP.
            LdapDirectoryIdentifier identifier = new LdapDirectoryIdentifier(cfg.Server, port, false, false);
            NetworkCredential credential = new NetworkCredential(cfg.Username, cfg.Password);
            LdapConnection connection = null;

            try
            {
                // Creating the connection sends nothing; the network exchange starts at Bind.
                connection = new LdapConnection(identifier, credential, cfg.Auth);
                connection.Timeout = TimeSpan.FromSeconds(cfg.TimeoutSeconds);
                connection.SessionOptions.ProtocolVersion = 3;

                if (useSsl)
                {
                    connection.SessionOptions.SecureSocketLayer = true;
                    
                    // Attach Certificate Verification Callback
                    connection.SessionOptions.VerifyServerCertificate = delegate(LdapConnection c, X509Certificate cert)
                    {
                        capturedCert = InspectCert(cert);
                        ReportCert(capturedCert);
                        
                        if (cfg.IgnoreCertErrors) return true;
                        return capturedCert.IsValidChain;
                    };
                }

                Stopwatch bindSw = Stopwatch.StartNew();
                // Bind throws LdapException for rejected credentials or an unreachable server. For
                // LDAPS, bindSw also covers the TLS handshake.
                connection.Bind(); // Synchronous Bind
                bindSw.Stop();

                ReportProgress($"    [+] BIND SUCCESSFUL! Authenticated in {bindSw.ElapsedMilliseconds} ms.", Color.FromArgb(80, 230, 120), true);

                // Phase 3: RootDSE Query (Active Directory metadata)
                ReportProgress("[Stage 3] Querying RootDSE for Domain Directory Info...", Color.FromArgb(100, 180, 255));
                // QueryRootDse catches its own errors, so the test still counts as passed if the
                // query fails.
                QueryRootDse(connection);

                ReportProgress($"[+] RESULT: {protocol} on port {port} VALIDATION PASSED.", Color.FromArgb(80, 230, 120), true);
                return true;
            }
            catch (LdapException lex)
            {
                // The error code is shown in decimal and hex; for example, 49 prints as "49
                // (0x31)".
                ReportProgress($"    [-] LDAP Bind Failed. ErrorCode={lex.ErrorCode} (0x{lex.ErrorCode:X}), ServerMsg: {lex.ServerErrorMessage}", Color.FromArgb(255, 90, 90), true);
                DecodeLdapError(lex);
                return false;
            }
            catch (Exception ex)
            {
                ReportProgress($"    [-] Error during LDAP operation: {ex.Message}", Color.FromArgb(255, 90, 90), true);
                if (ex.InnerException != null)
                {
                    ReportProgress($"        Inner: {ex.InnerException.Message}", Color.FromArgb(255, 170, 170));
                }
                return false;
            }
            finally
            {
                if (connection != null)
                {
                    // Disposing in finally closes the LDAP session on every path, including the
                    // successful return, and any error from Dispose is swallowed.
                    try { connection.Dispose(); } catch { }
                }
            }
        }

        private CertDetails InspectCert(X509Certificate cert)
        {
            // Runs inside the certificate callback. A null certificate returns details with
            // nothing filled in. Parse errors are recorded as chain errors instead of being
            // thrown, so they do not escape the callback.
            CertDetails details = new CertDetails();
            if (cert == null) return details;

            try
            {
                X509Certificate2 cert2 = new X509Certificate2(cert);
                details.Subject = cert2.Subject;
                details.Issuer = cert2.Issuer;
                details.NotBefore = cert2.NotBefore;
                details.NotAfter = cert2.NotAfter;
                details.Thumbprint = cert2.Thumbprint;

                X509Chain chain = new X509Chain();
                // Revocation checking is off, so an unreachable revocation list cannot by itself
                // mark the chain invalid.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                details.IsValidChain = chain.Build(cert2);

                if (!details.IsValidChain && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus cs in chain.ChainStatus)
                    {
                        // Each failing ChainStatus entry becomes one "Status: text" line, which
                        // UpdateCertUi lists as a numbered chain warning.
                        details.ChainErrors.Add($"{cs.Status}: {cs.StatusInformation.Trim()}");
                    }
                }
            }
            catch (Exception cex)
            {
                details.ChainErrors.Add("Failed parsing certificate: " + cex.Message);
            }
            return details;
        }

        private void QueryRootDse(LdapConnection conn)
        {
            try
            {
                // A null base DN with Base scope reads the server's RootDSE entry, which does not
                // depend on the bound identity's directory position.
                SearchRequest req = new SearchRequest(
                    null, // Base RootDSE
                    "(objectClass=*)",
                    SearchScope.Base,
                    new string[] { "defaultNamingContext", "dnsHostName", "domainControllerFunctionality", "supportedLDAPVersion", "serverName", "configurationNamingContext", "rootDomainNamingContext" }
                );

                SearchResponse resp = (SearchResponse)conn.SendRequest(req);
                if (resp != null && resp.Entries.Count > 0)
                {
                    SearchResultEntry entry = resp.Entries[0];
                    Dictionary<string, string> attrs = new Dictionary<string, string>();

                    // Only these attributes are shown, in this order, using the first value of
                    // each; an attribute the server does not return is skipped. A non-AD server
                    // may therefore produce a short or empty list.
                    string[] keys = new string[] { "dnsHostName", "defaultNamingContext", "rootDomainNamingContext", "configurationNamingContext", "domainControllerFunctionality", "serverName" };
                    foreach (string key in keys)
                    {
                        if (entry.Attributes.Contains(key) && entry.Attributes[key].Count > 0)
                        {
                            object val = entry.Attributes[key][0];
                            string valStr = val != null ? val.ToString() : "";
                            attrs[key] = valStr;
                            ReportProgress($"        {key,-28}: {valStr}", Color.FromArgb(200, 225, 245));
                        }
                    }

                    // Report to UI
                    WorkerReport rootDseReport = new WorkerReport();
                    // This report sets only RootDseEntries, so Worker_ProgressChanged fills the
                    // RootDSE tab without adding log text.
                    rootDseReport.RootDseEntries = attrs;
                    worker.ReportProgress(0, rootDseReport);
                }
            }
            catch (Exception ex)
            {
                ReportProgress($"    [!] RootDSE Query Warning: {ex.Message}", Color.Yellow);
            }
        }

        private void DecodeLdapError(LdapException lex)
        {
            // A null server message becomes an empty string so the search still covers
            // lex.Message.
            string errMsg = (lex.ServerErrorMessage ?? "") + " " + lex.Message;
            ReportProgress("\n    --- AD Diagnostic Analysis ---", Color.Orange, true);

            // Takes the 3 or 4 hex digits after "data" as the AD sub-code. For example, text
            // containing "data 52e" yields "52e" and prints the invalid-credentials lines. Codes
            // not listed below are printed as they are.
            Match m = Regex.Match(errMsg, @"data\s+([0-9a-fA-F]{3,4})", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string subCode = m.Groups[1].Value.ToLowerInvariant();
                switch (subCode)
                {
                    case "525": ReportProgress("    [!] AD Code 525: USER NOT FOUND in Active Directory.", Color.FromArgb(255, 90, 90), true); break;
                    case "52e": ReportProgress("    [!] AD Code 52e: INVALID CREDENTIALS (BAD USERNAME OR PASSWORD).", Color.FromArgb(255, 90, 90), true);
                                ReportProgress("        The password entered is incorrect, or username does not match.", Color.FromArgb(255, 180, 180)); break;
                    case "52f": ReportProgress("    [!] AD Code 52f: LOGON RESTRICTION (Hours or Workstation constraint).", Color.FromArgb(255, 90, 90), true); break;
                    case "530": ReportProgress("    [!] AD Code 530: LOGON HOURS RESTRICTION.", Color.FromArgb(255, 90, 90), true); break;
                    case "531": ReportProgress("    [!] AD Code 531: WORKSTATION RESTRICTION.", Color.FromArgb(255, 90, 90), true); break;
                    case "532": ReportProgress("    [!] AD Code 532: PASSWORD EXPIRED.", Color.FromArgb(255, 90, 90), true); break;
                    case "533": ReportProgress("    [!] AD Code 533: ACCOUNT DISABLED in Active Directory.", Color.FromArgb(255, 90, 90), true); break;
                    case "701": ReportProgress("    [!] AD Code 701: ACCOUNT EXPIRED.", Color.FromArgb(255, 90, 90), true); break;
                    case "773": ReportProgress("    [!] AD Code 773: USER MUST RESET PASSWORD before logging in.", Color.FromArgb(255, 90, 90), true); break;
                    case "775": ReportProgress("    [!] AD Code 775: ACCOUNT IS LOCKED OUT.", Color.FromArgb(255, 90, 90), true); break;
                    default: ReportProgress("    [!] AD Data Sub-Code: 0x" + subCode, Color.Orange, true); break;
                }
            }
            else
            {
                // With no sub-code, only LDAP result codes 49, 81 and 91 get an explanation; any
                // other code adds nothing beyond the header line.
                if (lex.ErrorCode == 49) ReportProgress("    [!] LDAP 49: Invalid Credentials.", Color.FromArgb(255, 90, 90), true);
                if (lex.ErrorCode == 81) ReportProgress("    [!] LDAP 81: Server Down (Unable to contact server / SSL error).", Color.FromArgb(255, 90, 90), true);
                if (lex.ErrorCode == 91) 
                {
                    ReportProgress("    [!] LDAP 91: Connect Error. For LDAPS, check if certificate CA is trusted.", Color.FromArgb(255, 90, 90), true);
                    ReportProgress("        Tip: Check 'Allow self-signed / untrusted SSL certificates' if using internal CA.", Color.Yellow);
                }
            }
        }

        // Report Helpers
        private void ReportProgress(string msg, Color col, bool bold = false)
        {
            // This helper and the two below run on the worker thread and post through
            // worker.ReportProgress. The percent argument is always 0, because the marquee bar
            // shows no percentage. Each report sets only its own fields.
            WorkerReport wr = new WorkerReport();
            wr.Message = msg;
            wr.TextColor = col;
            wr.IsBold = bold;
            worker.ReportProgress(0, wr);
        }

        private void ReportStatus(string text, Color col)
        {
            WorkerReport wr = new WorkerReport();
            wr.StatusText = text;
            wr.StatusColor = col;
            worker.ReportProgress(0, wr);
        }

        private void ReportCert(CertDetails cert)
        {
            WorkerReport wr = new WorkerReport();
            wr.Cert = cert;
            worker.ReportProgress(0, wr);
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread. Each WorkerReport field is checked on its own, so one report
            // could carry several kinds of update; a user state that is not a WorkerReport is
            // ignored.
            WorkerReport wr = e.UserState as WorkerReport;
            if (wr == null) return;

            if (!string.IsNullOrEmpty(wr.Message))
            {
                LogMessage(wr.Message, wr.TextColor, wr.IsBold);
            }

            if (wr.Cert != null)
            {
                UpdateCertUi(wr.Cert);
            }

            if (wr.RootDseEntries != null)
            {
                UpdateRootDseUi(wr.RootDseEntries);
            }

            if (!string.IsNullOrEmpty(wr.StatusText))
            {
                lblStatus.Text = wr.StatusText;
                // A null StatusColor leaves the current label color unchanged.
                if (wr.StatusColor.HasValue) lblStatus.ForeColor = wr.StatusColor.Value;
            }
        }

        private void UpdateCertUi(CertDetails cert)
        {
            // The tab is rebuilt from scratch on each report. In both mode only the LDAPS test
            // reaches the certificate callback that produces this report.
            lvCert.Items.Clear();
            AddLvItem(lvCert, "Subject (Server DN)", cert.Subject);
            AddLvItem(lvCert, "Issuer (CA)", cert.Issuer);
            AddLvItem(lvCert, "Valid From", cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"));
            AddLvItem(lvCert, "Valid To", cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"));
            
            if (DateTime.Now > cert.NotAfter)
            {
                ListViewItem lvItem = AddLvItem(lvCert, "Expiration Status", "EXPIRED!");
                lvItem.ForeColor = Color.Red;
            }
            else
            {
                // Days are truncated toward zero, so 30.9 days left shows as "30 days".
                int days = (int)(cert.NotAfter - DateTime.Now).TotalDays;
                AddLvItem(lvCert, "Days Remaining", days + " days");
            }
            
            AddLvItem(lvCert, "Thumbprint (SHA1)", cert.Thumbprint);
            
            if (cert.IsValidChain)
            {
                ListViewItem trustItem = AddLvItem(lvCert, "Chain Trust", "VALID (Root CA is trusted)");
                trustItem.ForeColor = Color.Green;
            }
            else
            {
                ListViewItem trustItem = AddLvItem(lvCert, "Chain Trust", "UNTRUSTED / INCOMPLETE");
                trustItem.ForeColor = Color.OrangeRed;
                // Chain warnings are listed only when the chain failed, each numbered from 1.
                for (int i = 0; i < cert.ChainErrors.Count; i++)
                {
                    AddLvItem(lvCert, $"Chain Warning #{i + 1}", cert.ChainErrors[i]);
                }
            }
        }

        private void UpdateRootDseUi(Dictionary<string, string> dict)
        {
            // Rows appear in the dictionary's enumeration order, one per attribute that
            // QueryRootDse found.
            lvRootDse.Items.Clear();
            foreach (var kv in dict)
            {
                AddLvItem(lvRootDse, kv.Key, kv.Value);
            }
        }

        private ListViewItem AddLvItem(ListView lv, string prop, string val)
        {
            // Returns the item so callers can color the row, as the expiry and trust rows do.
            ListViewItem item = new ListViewItem(prop);
            item.SubItems.Add(val);
            lv.Items.Add(item);
            return item;
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Controls are unlocked first, whatever the outcome. Cancelled and Error are checked
            // before e.Result because reading Result after a canceled or failed run throws.
            isTesting = false;
            btnTest.Enabled = true;
            btnCancel.Enabled = false;
            progressBar.Visible = false;

            if (e.Cancelled)
            {
                lblStatus.Text = "Status: Canceled by user";
                lblStatus.ForeColor = Color.DarkOrange;
                LogMessage("\n[!] Validation test was canceled.", Color.DarkOrange, true);
            }
            else if (e.Error != null)
            {
                lblStatus.Text = "Status: Execution error";
                lblStatus.ForeColor = Color.Red;
                LogMessage("\n[-] Error: " + e.Error.Message, Color.Red, true);
            }
            else
            {
                // Result is the bool set in Worker_DoWork and is false if any requested protocol
                // failed.
                bool passed = (bool)e.Result;
                if (passed)
                {
                    lblStatus.Text = "Status: ALL TESTS PASSED ✓";
                    lblStatus.ForeColor = Color.FromArgb(0, 150, 60);
                    LogMessage("\n=================================================================", Color.Green, true);
                    LogMessage("[+] OVERALL RESULT: ALL REQUESTED LDAP TESTS PASSED SUCCESSFULLY.", Color.FromArgb(80, 230, 120), true);
                    LogMessage("=================================================================", Color.Green, true);
                }
                else
                {
                    lblStatus.Text = "Status: TESTS FAILED ✗";
                    lblStatus.ForeColor = Color.FromArgb(200, 30, 30);
                    LogMessage("\n=================================================================", Color.Red, true);
                    LogMessage("[!] OVERALL RESULT: ONE OR MORE LDAP TESTS FAILED OR REPORTED ERRORS.", Color.FromArgb(255, 90, 90), true);
                    LogMessage("=================================================================", Color.Red, true);
                }
            }
        }

        private void LogMessage(string text, Color color, bool bold = false)
        {
            // A call from another thread is forwarded to the UI thread with BeginInvoke, so it
            // returns before the text appears.
            if (rtbLog.InvokeRequired)
            {
                rtbLog.BeginInvoke((Action)(() => LogMessage(text, color, bold)));
                return;
            }

            // Moving an empty selection to the end makes the color and font below apply only to
            // the appended text.
            rtbLog.SelectionStart = rtbLog.TextLength;
            rtbLog.SelectionLength = 0;

            rtbLog.SelectionColor = color;
            rtbLog.SelectionFont = new Font(rtbLog.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            rtbLog.AppendText(text + Environment.NewLine);
            // Resetting the selection color stops the next insertion from inheriting this line's
            // color.
            rtbLog.SelectionColor = rtbLog.ForeColor;
            
            // Keeps the newest line in view.
            rtbLog.ScrollToCaret();
        }

        // Internal container for thread messaging
        private class WorkerReport
        {
            /// <summary>
            /// An empty Message leaves the log untouched, and a null Cert or RootDseEntries leaves
            /// the matching tab alone.
            /// </summary>
            public string Message;
            public Color TextColor;
            public bool IsBold;
            public CertDetails Cert;
            public Dictionary<string, string> RootDseEntries;
            public string StatusText;
            public Color? StatusColor;
        }
    }
}
