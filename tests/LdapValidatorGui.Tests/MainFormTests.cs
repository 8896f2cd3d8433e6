using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LdapValidatorGui.Tests
{
    // Drives the real window against the directory stand-in (stubs/directory/start.sh) on
    // 127.0.0.1:389 and 636. One class, so the window tests never run in parallel.
    public class MainFormTests
    {
        /// <summary>
        /// This bind name is used by every Open. The tests expect it to succeed with "secret" and
        /// to fail with result 49 for any other password.
        /// </summary>
        private const string Admin = "cn=admin,dc=example,dc=org";

        // Mono's WinForms keeps posts from other threads in a ring of 10 slots that, when it grows
        // while wrapped around, copies the slots out of order: a run's completion could then be
        // handled before its reports. Growing the ring once with empty posts keeps them in order.
        static MainFormTests()
        {
            using (Control control = new Control())
            {
                // The handle must exist before BeginInvoke, which throws on a control without one.
                control.CreateControl();
                // A thousand empty posts drained by one DoEvents leave the ring far larger than
                // any single run fills, so it does not grow again while wrapped.
                for (int i = 0; i < 1000; i++) control.BeginInvoke((Action)(() => { }));
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Reads a private instance field by exact name. A misspelt name gives a null FieldInfo and
        /// a NullReferenceException, and a wrong T fails the cast, so renaming a MainForm field
        /// breaks these tests at run time.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// The form is shown first so its controls have handles. Setting cboMode last lets the
        /// mode-change handler set the port; the tests rely on index 1 being plain LDAP on 389, 2
        /// LDAPS on 636 and 0 both.
        /// </summary>
        private static MainForm Open(int mode = 1, string password = "secret", bool ignoreCert = false)
        {
            MainForm form = new MainForm();
            form.Show();
            Field<TextBox>(form, "txtServer").Text = "127.0.0.1";
            Field<TextBox>(form, "txtUsername").Text = Admin;
            Field<TextBox>(form, "txtPassword").Text = password;
            Field<ComboBox>(form, "cboMode").SelectedIndex = mode;
            Field<CheckBox>(form, "chkIgnoreCert").Checked = ignoreCert;
            return form;
        }

        // Pumps the window's messages until done() holds, for a minute at most.
        private static void Pump(Func<bool> done)
        {
            // The loop gives up after a minute without throwing, so a hung run surfaces as a
            // failed assertion on the log or status, not as a timeout.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Clicks Test Connection and pumps the window's messages until the run ends.
        private static string Run(MainForm form)
        {
            // PerformClick returns once the click handler has started the run, and the run's
            // reports then arrive as posted messages, which only Pump delivers.
            Field<Button>(form, "btnTest").PerformClick();
            Pump(() => !Field<bool>(form, "isTesting"));
            return Log(form);
        }

        private static string Log(MainForm form) { return Field<RichTextBox>(form, "rtbLog").Text; }

        private static string Status(MainForm form) { return Field<Label>(form, "lblStatus").Text; }

        private static string[] Rows(MainForm form, string list)
        {
            // Each row becomes "name = value" from the item text and its second column. An item
            // with no second column would throw.
            return Field<ListView>(form, list).Items.Cast<ListViewItem>().Select(i => i.Text + " = " + i.SubItems[1].Text).ToArray();
        }

        // Clicks a button that opens a modal box, closes the box from a timer and returns its title.
        private static string CloseBoxOf(MainForm form, string button)
        {
            string title = null;
            // A WinForms timer ticks on the UI thread inside the modal box's own loop, which is
            // what lets it close a box that PerformClick is blocked on.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // This takes the first open form that is not the main window, so the result
                // assumes the click opens at most one other window. If none ever appears,
                // PerformClick returns at once and the title stays null.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (box == null) return;
                timer.Stop();
                title = box.Text;
                box.Close();
            };
            timer.Start();
            Field<Button>(form, button).PerformClick();
            timer.Dispose();
            return title;
        }

        [Fact]
        public void WindowStartsWithItsGreeting()
        {
            using (MainForm form = Open())
            {
                Assert.Contains("Connection & Credential Validator initialized.", Log(form));
                Assert.Contains("then click '▶ Test Connection'.", Log(form));
            }
        }

        [Fact]
        public void LdapBindPassesAndFillsRootDse()
        {
            using (MainForm form = Open())
            {
                // A successful plain bind must also fill the RootDSE list with the directory's
                // dnsHostName and defaultNamingContext.
                string log = Run(form);
                Assert.Contains("BIND SUCCESSFUL", log);
                Assert.StartsWith("Status: ALL TESTS PASSED", Status(form));
                string[] rows = Rows(form, "lvRootDse");
                Assert.Contains("dnsHostName = localhost", rows);
                Assert.Contains("defaultNamingContext = dc=example,dc=org", rows);
            }
        }

        [Fact]
        public void WrongPasswordFailsWithLdap49()
        {
            using (MainForm form = Open(password: "wrong"))
            {
                string log = Run(form);
                // The log shows the code in decimal and hex; 49 is 0x31.
                Assert.Contains("ErrorCode=49 (0x31)", log);
                Assert.Contains("LDAP 49: Invalid Credentials.", log);
                Assert.StartsWith("Status: TESTS FAILED", Status(form));
            }
        }

        [Fact]
        public void LdapsRefusesUntrustedCertificateUnlessAllowed()
        {
            // Without the checkbox, the handshake with the untrusted certificate fails, and the
            // form must report LDAP 91 with the tip and never reach the bind.
            using (MainForm form = Open(mode: 2))
            {
                string log = Run(form);
                Assert.Contains("LDAP 91: Connect Error.", log);
                Assert.Contains("Tip: Check 'Allow self-signed / untrusted SSL certificates'", log);
                Assert.DoesNotContain("BIND SUCCESSFUL", log);
            }
            using (MainForm form = Open(mode: 2, ignoreCert: true))
            {
                // With the checkbox set, the run passes even though the certificate tab still
                // reports the chain as untrusted and lists at least one chain warning.
                string log = Run(form);
                Assert.Contains("LDAPS (SSL/TLS) on port 636 VALIDATION PASSED", log);
                string[] rows = Rows(form, "lvCert");
                Assert.Contains("Subject (Server DN) = CN=localhost", rows);
                Assert.Contains("Chain Trust = UNTRUSTED / INCOMPLETE", rows);
                Assert.Contains(rows, r => r.StartsWith("Chain Warning #1 = "));
                Assert.Contains(rows, r => r.StartsWith("Days Remaining = "));
            }
        }

        [Fact]
        public void BothModePassesLdapAndLdaps()
        {
            // Mode 0 tests 389 and then 636 in one run, so the checkbox is needed for the LDAPS
            // half to pass.
            using (MainForm form = Open(mode: 0, ignoreCert: true))
            {
                string log = Run(form);
                Assert.Contains("LDAP (Plain) on port 389 VALIDATION PASSED", log);
                Assert.Contains("LDAPS (SSL/TLS) on port 636 VALIDATION PASSED", log);
                Assert.StartsWith("Status: ALL TESTS PASSED", Status(form));
            }
        }

        [Fact]
        public void ClosedPortGivesTheSocketError()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves that port
            // closed, so the connect is refused and the socket error name must appear in the log.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (MainForm form = Open())
            {
                Field<NumericUpDown>(form, "numPort").Value = port;
                string log = Run(form);
                Assert.Contains("TCP Socket Error (ConnectionRefused)", log);
                Assert.StartsWith("Status: TESTS FAILED", Status(form));
            }
        }

        [Fact]
        public void CancelDuringTheBindEndsTheRunAsCanceled()
        {
            // A server that takes the connection and never answers keeps the bind waiting.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (MainForm form = Open())
            {
                Field<NumericUpDown>(form, "numPort").Value = ((IPEndPoint)silent.LocalEndpoint).Port;
                // A 2-second timeout means the cancel must be what ends the run. The expected
                // status is "Canceled by user", not a timeout failure.
                Field<NumericUpDown>(form, "numTimeout").Value = 2;
                Field<Button>(form, "btnTest").PerformClick();
                // Waiting for the Stage 2 log line makes the click land while the bind is waiting
                // on the silent server.
                Pump(() => Log(form).Contains("[Stage 2]"));
                Field<Button>(form, "btnCancel").PerformClick();
                Pump(() => !Field<bool>(form, "isTesting"));
                Assert.Equal("Status: Canceled by user", Status(form));
            }
            silent.Stop();
        }

        [Fact]
        public void ActiveDirectorySubCodesAreExplained()
        {
            using (MainForm form = Open())
            {
                // The private decoder is called directly with server messages shaped like Active
                // Directory's, each carrying a different data sub-code after "data ".
                MethodInfo decode = typeof(MainForm).GetMethod("DecodeLdapError", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (string data in new[] { "52e", "525", "775", "6ab" })
                {
                    string message = "80090308: LdapErr: DSID-0C09042A, comment: AcceptSecurityContext error, data " + data + ", v3839";
                    decode.Invoke(form, new object[] { new LdapException(49, "The supplied credential is invalid.", message) });
                    // Lets any log writes queued by the call reach rtbLog before the next message
                    // is decoded.
                    Application.DoEvents();
                }
                string log = Log(form);
                Assert.Contains("AD Code 52e: INVALID CREDENTIALS", log);
                Assert.Contains("AD Code 525: USER NOT FOUND", log);
                Assert.Contains("AD Code 775: ACCOUNT IS LOCKED OUT.", log);
                Assert.Contains("AD Data Sub-Code: 0x6ab", log);
                // When an AD sub-code is recognized, its explanation replaces the generic LDAP 49
                // text.
                Assert.DoesNotContain("LDAP 49: Invalid Credentials.", log);
            }
        }

        [Fact]
        public void EmptyServerOrUserShowsAWarningAndRunsNothing()
        {
            using (MainForm form = Open())
            {
                // A server made only of a space must count as empty, so the input is checked after
                // trimming.
                Field<TextBox>(form, "txtServer").Text = " ";
                Assert.Equal("Input Required", CloseBoxOf(form, "btnTest"));
                Field<TextBox>(form, "txtServer").Text = "127.0.0.1";
                Field<TextBox>(form, "txtUsername").Text = "";
                Assert.Equal("Input Required", CloseBoxOf(form, "btnTest"));
                // Neither click may start a run: no start banner and no busy flag.
                Assert.DoesNotContain("TEST STARTED", Log(form));
                Assert.False(Field<bool>(form, "isTesting"));
            }
        }

        [Fact]
        public void ModeChangeRewritesOnlyAStandardPort()
        {
            using (MainForm form = Open(mode: 0))
            {
                ComboBox mode = Field<ComboBox>(form, "cboMode");
                NumericUpDown port = Field<NumericUpDown>(form, "numPort");
                // The mode change sets the port only while it holds a standard value. 389 and 636
                // are rewritten, moving to mode 0 gives 0, and a typed 1234 survives the next
                // change.
                mode.SelectedIndex = 1;
                Assert.Equal(389, port.Value);
                mode.SelectedIndex = 2;
                Assert.Equal(636, port.Value);
                mode.SelectedIndex = 0;
                Assert.Equal(0, port.Value);
                port.Value = 1234;
                mode.SelectedIndex = 1;
                Assert.Equal(1234, port.Value);
            }
        }

        [Fact]
        public void ShowHideTogglesThePasswordMask()
        {
            using (MainForm form = Open())
            {
                TextBox password = Field<TextBox>(form, "txtPassword");
                Button toggle = Field<Button>(form, "btnTogglePassword");
                // The password starts masked, so the first click unmasks it and relabels the
                // button Hide.
                toggle.PerformClick();
                Assert.False(password.UseSystemPasswordChar);
                Assert.Equal("Hide", toggle.Text);
                toggle.PerformClick();
                Assert.True(password.UseSystemPasswordChar);
                Assert.Equal("Show", toggle.Text);
            }
        }

        [Fact]
        public void CopyLogAndClear()
        {
            using (MainForm form = Open())
            {
                Run(form);
                // Copy puts the whole log text on the clipboard and confirms with a box titled
                // Copied.
                Assert.Equal("Copied", CloseBoxOf(form, "btnCopyLog"));
                Assert.Equal(Log(form), Clipboard.GetText());
                // Clear must reset the log, the RootDSE list and the status together.
                Field<Button>(form, "btnClearLog").PerformClick();
                Assert.Equal("", Log(form));
                Assert.Empty(Rows(form, "lvRootDse"));
                Assert.Equal("Status: Ready", Status(form));
            }
        }
    }
}
