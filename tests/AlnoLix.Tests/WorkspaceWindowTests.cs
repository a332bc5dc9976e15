/*
 * Drives each workspace window as a signed-in user would, on the shared UI thread. Show creates
 * and shows a form through Ui.Run. The tests then find controls by type, text or column and poll
 * with Ui.Until, because the windows load and refresh from the server on their own. Clicks that
 * open a modal box go through Ui.Post and are followed by Ui.Answer, because a blocking Invoke
 * would not return while the box is open. Accounts are disposed by using, and windows are closed
 * in finally even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace AlnoLix.Tests
{
    /// <summary>Each workspace window doing its main job against the account service stand-in, signed in as the role that uses it.</summary>
    public class WorkspaceWindowTests
    {
        /// <summary>
        /// The machine name that the customer account's grids list in the first column.
        /// </summary>
        const string Computer = "CASEY-LAPTOP";

        /// <summary>
        /// The form is both created and shown inside one Invoke, so its handle belongs to the UI
        /// thread that runs the message loop.
        /// </summary>
        static T Show<T>(Func<T> create) where T : Form { return Ui.Run(() => { T form = create(); form.Show(); return form; }); }

        /// <summary>Close, not only Dispose, so the windows stop their timers and end their engine processes.</summary>
        static void Close(params Form[] forms) { Ui.Run(() => { foreach (Form form in forms) if (form != null) { form.Close(); form.Dispose(); } }); }

        /// <summary>
        /// Needs an exact text match, so it stays false until the window shows that whole sentence.
        /// </summary>
        static bool Shows(Control form, string text) { return Ui.Find<Label>(form, l => l.Text == text) != null; }

        /// <summary>
        /// Returns the first grid found depth-first; windows with several grids look others up by a
        /// column name.
        /// </summary>
        static DataGridView Grid(Control form) { return Ui.Find<DataGridView>(form, g => true); }

        /// <summary>
        /// The row's Tag holds the record dictionary the window bound to it; its "id" entry is
        /// converted to an int.
        /// </summary>
        static int Id(DataGridViewRow row) { return Convert.ToInt32(((Dictionary<string, object>)row.Tag)["id"]); }

        /// <summary>
        /// Gives the highest id in the grid, or 0 when the grid is empty. Tests take it before an
        /// action and wait for a larger one: if 7 before, the new row is the one above 7.
        /// </summary>
        static int Newest(DataGridView grid) { return grid.Rows.Cast<DataGridViewRow>().Select(Id).DefaultIfEmpty().Max(); }

        /// <summary>
        /// Gives null while no row matches, which Until conditions rely on.
        /// </summary>
        static DataGridViewRow Row(DataGridView grid, Func<DataGridViewRow, bool> match) { return grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(match); }

        /// <summary>Selects the row as a click would; false while the window does not list it.</summary>
        static bool Select(DataGridView grid, Func<DataGridViewRow, bool> match)
        {
            // Moving the current cell changes the current row, and Selected marks it. Together
            // they match what a mouse click leaves.
            DataGridViewRow row = Row(grid, match);
            if (row == null) return false;
            grid.CurrentCell = row.Cells[0];
            row.Selected = true;
            return true;
        }

        /// <summary>
        /// Uses the same type-name and Visible test as Ui's own message box search.
        /// </summary>
        static bool MessageBoxOpen() { return Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name.Contains("MessageBox") && f.Visible); }

        /// <summary>RustDeskSession ignores a click while its 3-second poll awaits the server; press again, as a user would.</summary>
        static void Press(Form form, string button, Func<bool> done)
        {
            // Makes at most three attempts of 5 seconds each. Timeouts on attempts 1 and 2 are
            // swallowed; a timeout on attempt 3 escapes. The click is posted so that one that
            // opens a message box does not block the test thread.
            for (int attempt = 1; ; attempt++)
            {
                Ui.Post(() => Ui.Button(form, button).PerformClick());
                try { Ui.Until(done, 5); return; }
                catch (TimeoutException) when (attempt < 3) { }
            }
        }

        [Fact]
        public void CustomerCodeCreatedOnTheDashboardIsClaimedByTheTechnician()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            using (DesktopAccount tech = Portal.SignIn("tech.demo"))
            {
                AccountDashboard mine = null, theirs = null;
                try
                {
                    mine = Show(() => new AccountDashboard(customer, () => false));
                    // The dashboard's first load is asynchronous, so the test waits for the
                    // computer row before selecting it.
                    Ui.Until(() => Row(Grid(mine), r => (string)r.Cells[0].Value == Computer) != null);
                    // Selection and click share one Invoke, so a refresh cannot rebuild the grid
                    // between them.
                    Ui.Run(() => { Select(Grid(mine), r => (string)r.Cells[0].Value == Computer); Ui.Button(mine, "Create customer access code").PerformClick(); });
                    TextBox code = Ui.Run(() => Ui.Find<TextBox>(mine, t => true));
                    // The server returns the code asynchronously; the box holds other text until
                    // then.
                    Ui.Until(() => code.Text.StartsWith("CONNECT-"));
                    Assert.True(Ui.Run(() => Shows(mine, "Share this code privately. It works once and expires in 5 minutes.")));

                    theirs = Show(() => new AccountDashboard(tech, () => false));
                    Ui.Until(() => Shows(theirs, "Theo Technician · technician dashboard"));
                    // The code is copied from the customer window into the technician window's
                    // first text box.
                    Ui.Run(() => Ui.Find<TextBox>(theirs, t => true).Text = code.Text);
                    Ui.Click(theirs, "Request access with code");
                    Ui.Until(() => Shows(theirs, Computer + " is now linked to your account."));
                    // A successful claim empties the code box and adds the computer to the
                    // technician's grid.
                    Assert.True(Ui.Run(() => Ui.Find<TextBox>(theirs, t => true).Text == "" && Row(Grid(theirs), r => (string)r.Cells[0].Value == Computer) != null));
                }
                finally { Close(mine, theirs); }
            }
        }

        /// <summary>The dashboard rebuilds its grids every five seconds, also behind the confirm box and the save dialog;
        /// the computer picked before stays the one that is reactivated.</summary>
        [Fact]
        public void AdminReactivatesTheSelectedRevokedComputer()
        {
            const string revoked = "FRONT-DESK-PC";
            // A unique temporary file, so the enrollment that gets written can be read back and
            // deleted.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            using (DesktopAccount owner = Portal.SignIn("owner.demo"))
            {
                var dashboard = Show(() => new AccountDashboard(owner, () => false));
                try
                {
                    // Waits for both the revoked row and a first "Updated" label, so a later
                    // refresh can be told apart.
                    Ui.Until(() => Row(Grid(dashboard), r => (string)r.Cells[0].Value == revoked) != null && Ui.Find<Label>(dashboard, l => l.Text.StartsWith("Updated ")) != null);
                    string first = Ui.Run(() => { Select(Grid(dashboard), r => (string)r.Cells[0].Value == revoked); return Ui.Find<Label>(dashboard, l => l.Text.StartsWith("Updated ")).Text; });
                    // Waits for a refresh after the selection; the next line then proves the
                    // selected row survived the rebuild.
                    Ui.Until(() => Ui.Find<Label>(dashboard, l => l.Text.StartsWith("Updated ") && l.Text != first) != null);
                    Assert.Equal(revoked, Ui.Run(() => (string)Grid(dashboard).CurrentRow.Cells[0].Value));

                    // Posted because the click opens a confirm box that Answer closes.
                    Ui.Post(() => Ui.Button(dashboard, "Reactivate computer").PerformClick());
                    Ui.Answer("OK");
                    Ui.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Save As"));
                    // 5.5 s is longer than the five-second refresh, so the grids rebuild at least
                    // once behind the open save dialog.
                    Thread.Sleep(5500);
                    Ui.Run(() =>
                    {
                        Form save = Application.OpenForms.Cast<Form>().First(f => f.Text == "Save As");
                        // The file-name box is found by the name the dialog suggests and is
                        // replaced with the temporary path.
                        Ui.Find<ComboBox>(save, c => c.Text == "BRADEVIO-Reactivated-Enrollment.json").Text = path;
                        Ui.Button(save, "Save").PerformClick();
                    });
                    // Column 4 is the status; the revoked computer must turn Active.
                    Ui.Until(() => (string)Row(Grid(dashboard), r => (string)r.Cells[0].Value == revoked).Cells[4].Value == "Active");
                    // The enrollment written to disk must name the reactivated machine.
                    Assert.Contains("\"machineId\":102", System.IO.File.ReadAllText(path));
                }
                finally { Close(dashboard); System.IO.File.Delete(path); }
            }
        }

        [Fact]
        public void CustomerWorkspaceSharesACodeAfterConfirmation()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                var workspace = Show(() => new CustomerWorkspace(customer, () => false, () => Task.FromResult(""), () => Task.FromResult(0)));
                try
                {
                    // Waits until the single computer is listed and the share button is enabled.
                    Ui.Until(() => Grid(workspace).Rows.Count == 1 && Ui.Button(workspace, "Share support code").Enabled);
                    // Posted because sharing asks for confirmation in a message box first.
                    Ui.Post(() => { Select(Grid(workspace), r => (string)r.Cells[0].Value == Computer); Ui.Button(workspace, "Share support code").PerformClick(); });
                    Ui.Answer("OK");
                    // The code arrives in the read-only text box.
                    Ui.Until(() => Ui.Find<TextBox>(workspace, t => t.ReadOnly).Text.StartsWith("CONNECT-"));
                    Assert.True(Ui.Run(() => Shows(workspace, "Share this code privately. It assigns support; it does not start USB forwarding.")));
                }
                finally { Close(workspace); }
            }
        }

        /// <summary>The seed assigns request 201 to the only technician who can be picked (invited members have no user id yet),
        /// so the assignment shows as a saved change that needs the version the window reloaded after the first one.</summary>
        [Fact]
        public void OwnerInvitesATechnicianAndAssignsTheRequest()
        {
            using (DesktopAccount owner = Portal.SignIn("owner.demo"))
            {
                var company = Show(() => new CompanyWorkspace(owner));
                try
                {
                    const string saved = "Saved. Invitations are one-use, email-bound and expire in 24 hours. Share only with the intended recipient.";
                    // A new address on each run, so the invited member's row can be found by
                    // email.
                    string email = Guid.NewGuid().ToString("N") + "@company.example";
                    Ui.Until(() => company.Text == "BRADEVIO — Northside Repair Co.");
                    Ui.Run(() =>
                    {
                        // The first editable box is taken as the name and the other editable box
                        // as the email, so this depends on control order.
                        TextBox name = Ui.Find<TextBox>(company, t => !t.ReadOnly);
                        name.Text = "Ivy Invited";
                        Ui.Find<TextBox>(company, t => !t.ReadOnly && t != name).Text = email;
                        // The role list is the combo box that offers "technician".
                        Ui.Find<ComboBox>(company, c => c.Items.Contains("technician")).SelectedItem = "technician";
                    });
                    Ui.Click(company, "Invite member");
                    // Waits for both the saved message and an invitation code in the read-only
                    // box.
                    Ui.Until(() => Shows(company, saved) && Ui.Find<TextBox>(company, t => t.ReadOnly).Text.StartsWith("INVITE-"));
                    // Cells in column order: name, email, role, status.
                    Assert.Equal(new[] { "Ivy Invited", email, "technician", "Active" }, Ui.Run(() => Row(Grid(company), r => (string)r.Cells[1].Value == email).Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()));

                    Ui.Run(() => Ui.Find<TabControl>(company, t => true).SelectedIndex = 1);
                    // On the second tab, the technician picker is the combo box that does not
                    // offer "technician".
                    var technicians = Ui.Run(() => Ui.Find<ComboBox>(company, c => !c.Items.Contains("technician")));
                    DataGridView requests = Ui.Run(() => Ui.Find<DataGridView>(company, g => g.Columns.Contains("Assigned technician")));
                    // Two passes: the second assignment must succeed using the version the window
                    // reloaded after the first save.
                    for (int i = 0; i < 2; i++)
                    {
                        Ui.Run(() =>
                        {
                            Assert.Equal(new[] { "Theo Technician" }, technicians.Items.Cast<object>().Select(Convert.ToString));
                            technicians.SelectedIndex = 0;
                            Select(requests, r => (string)r.Cells[0].Value == "Printer driver will not install");
                            Ui.Button(company, "Assign selected request").PerformClick();
                        });
                        // The request grid is disabled while a save runs, so enabled again means
                        // the save has finished.
                        Ui.Until(() => requests.Enabled);
                        Assert.True(Ui.Run(() => Shows(company, saved)));
                        Assert.Equal("Theo Technician", Ui.Run(() => Row(requests, r => (string)r.Cells[0].Value == "Printer driver will not install").Cells[2].Value));
                    }
                }
                finally { Close(company); }
            }
        }

        [Fact]
        public async Task OwnerPolicyIsReadBackAndTakesAccessCodesFromCustomers()
        {
            using (DesktopAccount owner = Portal.SignIn("owner.demo"))
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                OwnerSettings first = null, second = null;
                try
                {
                    first = Show(() => new OwnerSettings(owner));
                    // The feature list fills after a server read; the test waits for a known key.
                    Ui.Until(() => Ui.Find<CheckedListBox>(first, k => k.Items.Contains("access_codes")) != null);
                    Ui.Run(() =>
                    {
                        // The policy target defaults to all customer accounts.
                        Assert.Equal("All customer accounts", Ui.Find<ComboBox>(first, c => true).Text);
                        var keys = Ui.Find<CheckedListBox>(first, k => true);
                        keys.SetItemChecked(keys.Items.IndexOf("access_codes"), false);
                    });
                    Ui.Click(first, "Save feature access");
                    Ui.Until(() => Shows(first, "Saved. Server requests enforce policy; dashboards refresh within five seconds."));

                    second = Show(() => new OwnerSettings(owner));
                    Ui.Until(() => Ui.Find<CheckedListBox>(second, k => k.Items.Contains("access_codes")) != null);
                    // A fresh window reads the policy back from the server, so only the three keys
                    // left checked appear.
                    Assert.Equal(new[] { "remote_access", "internet_usb", "session_history" }, Ui.Run(() => Ui.Find<CheckedListBox>(second, k => true).CheckedItems.Cast<string>().ToArray()));
                    // The customer account's features are reloaded, so the saved policy shows on
                    // another signed-in user.
                    await customer.Refresh();
                    Assert.False(customer.HasFeature("access_codes"));
                    Assert.True(customer.HasFeature("remote_access"));
                }
                finally
                {
                    Close(first, second);
                    // Restores access codes for the customer role even when an assertion failed,
                    // so tests that create codes still work.
                    await owner.Call(new Dictionary<string, object> { { "action", "owner_save" }, { "target", "role:customer" }, { "settings", new Dictionary<string, object> { { "access_codes", true } } } }, false);
                }
            }
        }

        [Fact]
        public void SavedAccessLimitShowsInAFreshWindow()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                MachineAccess first = null, second = null;
                try
                {
                    first = Show(() => new MachineAccess(customer, "101"));
                    // Waits until all six access keys are loaded.
                    Ui.Until(() => Ui.Find<CheckedListBox>(first, k => k.Items.Count == 6) != null);
                    bool allowed = Ui.Run(() =>
                    {
                        var keys = Ui.Find<CheckedListBox>(first, k => true);
                        int transfer = keys.Items.IndexOf("file_transfer");
                        // Toggling rather than setting means the test proves a change whatever
                        // state an earlier run saved.
                        keys.SetItemChecked(transfer, !keys.GetItemChecked(transfer));
                        return keys.GetItemChecked(transfer);
                    });
                    Ui.Click(first, "Save access limits");
                    Ui.Until(() => Shows(first, "Access limits saved."));

                    second = Show(() => new MachineAccess(customer, "101"));
                    Ui.Until(() => Ui.Find<CheckedListBox>(second, k => k.Items.Count == 6) != null);
                    // A new window must read the same file-transfer state back from the server.
                    Assert.Equal(allowed, Ui.Run(() => { var keys = Ui.Find<CheckedListBox>(second, k => true); return keys.GetItemChecked(keys.Items.IndexOf("file_transfer")); }));
                }
                finally { Close(first, second); }
            }
        }

        [Fact]
        public void PlanApprovedInSupportFormStartsRemoteAndShowsInHistory()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                string started = null;
                SupportForm support = null; SessionHistory history = null;
                try
                {
                    support = Show(() => new SupportForm(plan => customer.Call(new Dictionary<string, object> { { "action", "plan" }, { "plan", plan } }, false), id => { started = id; return Task.FromResult(0); }));
                    Ui.Run(() => Ui.Find<TextBox>(support, t => true).Text = "PLAN-4827-1930");
                    Ui.Click(support, "Review code");
                    // Approve becomes enabled only after the review has loaded the plan.
                    Ui.Until(() => Ui.Button(support, "Approve & continue").Enabled);
                    Ui.Run(() =>
                    {
                        var permissions = Ui.Find<CheckedListBox>(support, c => true);
                        Assert.Equal(new[] { "View this computer's screen", "Control keyboard and mouse", "Transfer files" }, permissions.Items.Cast<string>());
                        // Only screen viewing is checked, so history shows three requested
                        // permissions but one approved.
                        permissions.SetItemChecked(0, true);
                        Ui.Button(support, "Approve & continue").PerformClick();
                    });
                    Ui.Until(() => started != null);
                    // The approved plan starts session 301.
                    Assert.Equal("301", started);
                    Assert.True(Ui.Run(() => Shows(support, "Plan approved. Confirm the live test separately.")));

                    history = Show(() => new SessionHistory(customer));
                    Ui.Until(() => Grid(history).Rows.Count > 0);
                    // Columns: technician, state, requested permissions, approved permissions,
                    // time, and a dash for an empty field.
                    Assert.Equal(new[] { "Theo Technician", "approved", "screen_view, remote_control, file_transfer", "screen_view", "2026-01-01 00:00:00Z", "—" },
                        Ui.Run(() => Grid(history).Rows[0].Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()));
                }
                finally { Close(support, history); }
            }
        }

        [Fact]
        public void CustomerApprovesRemoteAccessAndTechnicianConnects()
        {
            const string open = "Support window open — connection not verified";
            // Only the customer window gets an enrollment; the technician window's callback
            // returns null.
            var enrollment = new Dictionary<string, object> { { "machineId", "101" }, { "deviceKey", "dk-7f3a9c21e4b84d6a" } };
            using (DesktopAccount tech = Portal.SignIn("tech.demo"))
            using (DesktopAccount casey = Portal.SignIn("customer.demo"))
            {
                RustDeskSession technician = null, customer = null;
                try
                {
                    technician = Show(() => new RustDeskSession(tech, () => null, () => false));
                    // Waits until the request picker has preselected the customer's open request.
                    Ui.Until(() => Ui.Find<ComboBox>(technician, c => Convert.ToString(c.SelectedItem) == "Casey Customer — CASEY-LAPTOP — Printer driver will not install") != null);
                    int before = Ui.Run(() => Newest(Grid(technician)));
                    // The new request is found as the row whose id rises above the newest one seen
                    // before the click.
                    Press(technician, "Request remote access", () => Newest(Grid(technician)) > before);
                    int id = Ui.Run(() => Newest(Grid(technician)));

                    customer = Show(() => new RustDeskSession(casey, () => enrollment, () => false));
                    // Select itself is the condition, so the row is selected on the UI thread as
                    // soon as it is listed.
                    Ui.Until(() => Select(Grid(customer), r => Id(r) == id));
                    // Opening the support window first shows a message box; Press stops once it
                    // appears.
                    Press(customer, "1. Open support window", MessageBoxOpen);
                    Ui.Answer("OK");
                    Ui.Until(() => Shows(customer, "AlnoLix opened. Copy Your ID into the box below, then choose 2. Approve technician. Accept only your technician in AlnoLix."));
                    // The remote ID the customer copies in before approving.
                    Ui.Run(() => Ui.Find<TextBox>(customer, t => true).Text = "123 456 789");
                    Press(customer, "2. Approve technician", () => Shows(customer, "Approval saved. Verify your technician, then click Accept in AlnoLix."));
                    Assert.True(Ui.Run(() => Shows(customer, open)));

                    // The technician can connect only after the status shows the customer's
                    // approval and the row is selected.
                    Ui.Until(() => (string)Row(Grid(technician), r => Id(r) == id).Cells["Status"].Value == "Approved by the customer." && Select(Grid(technician), r => Id(r) == id));
                    Press(technician, "Connect to customer", () => Shows(technician, "AlnoLix launched. Wait for the customer to accept. Keep BRADEVIO open."));
                    Assert.True(Ui.Run(() => Shows(technician, open)));
                    // The watchdog ends a session whose engine is not running 8 s after launch, or whose status poll fails.
                    Thread.Sleep(10000);
                    Assert.True(Ui.Run(() => Shows(technician, open) && Shows(customer, open)));

                    // The customer's window sends stop again once its poll sees the end; the list keeps who stopped it.
                    Ui.Click(technician, "STOP REMOTE ACCESS");
                    Ui.Until(() => Shows(customer, "Session ended or connection lost. Request fresh approval."));
                    Ui.Until(() => ((string)Row(Grid(customer), r => Id(r) == id).Cells["Status"].Value).StartsWith("Stopped by"));
                    Ui.Until(() => ((string)Row(Grid(technician), r => Id(r) == id).Cells["Status"].Value).StartsWith("Stopped by"));
                    // Both windows name the same user as the one who stopped the session.
                    Assert.Equal(new[] { "Stopped by Theo Technician.", "Stopped by Theo Technician." }, Ui.Run(() => new[] { customer, technician }.Select(f => (string)Row(Grid(f), r => Id(r) == id).Cells["Status"].Value).ToArray()));
                }
                finally { Close(technician, customer); }
            }
        }

        [Fact]
        public void TechnicianRequestsUsbAndStopsTheSelectedSession()
        {
            using (DesktopAccount tech = Portal.SignIn("tech.demo"))
            {
                var usb = Show(() => new InternetUsb(tech, () => null, () => false));
                try
                {
                    DataGridView grid = Ui.Run(() => Grid(usb));
                    // Waits for the first status label, so the initial load is done before the
                    // test reads the newest id.
                    Ui.Until(() => Ui.Find<Label>(usb, l => l.Text.StartsWith("Waiting for the customer") || l.Text.StartsWith("After the customer approves")) != null);
                    int before = Ui.Run(() => Newest(grid));
                    // The first text box takes the machine id and the other takes the bus.
                    Ui.Run(() => { TextBox machine = Ui.Find<TextBox>(usb, t => true); machine.Text = "101"; Ui.Find<TextBox>(usb, t => t != machine).Text = "1-4"; });
                    Ui.Click(usb, "Request USB");
                    Ui.Until(() => Newest(grid) > before);
                    int id = Ui.Run(() => Newest(grid));
                    // Cells: description, bus, state.
                    Assert.Equal(new[] { "USB device 1-4", "1-4", "pending" }, Ui.Run(() => Row(grid, r => Id(r) == id).Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()));

                    Ui.Run(() => { Select(grid, r => Id(r) == id); Ui.Button(usb, "STOP USB SESSION").PerformClick(); });
                    // A stopped row stays listed, and its State cell changes.
                    Ui.Until(() => (string)Row(grid, r => Id(r) == id).Cells["State"].Value == "stopped");
                }
                finally { Close(usb); }
            }
        }

        [Fact]
        public void DiagnosticReportHoldsTheConfigurationAndNoCredential()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                var diagnostics = Show(() => new DiagnosticsWindow(customer));
                try
                {
                    TextBox preview = Ui.Run(() => Ui.Find<TextBox>(diagnostics, t => t.Multiline));
                    // Waits until the preview holds a finished report and not the collecting
                    // message.
                    Ui.Until(() => preview.Text != "" && !preview.Text.StartsWith("Collecting"));
                    string report = Ui.Run(() => preview.Text);
                    Assert.Contains("\"rustdesk\":\"Configured; network connection not tested\"", report);
                    Assert.True(Ui.Run(() => Ui.Button(diagnostics, "Save diagnostic report").Enabled));
                    // No 64-hex value, such as a device fingerprint, may appear in the report.
                    Assert.DoesNotMatch("[0-9a-fA-F]{64}", report);
                    // The device key used in the remote session test must not leak into the
                    // report.
                    Assert.DoesNotContain("dk-7f3a9c21e4b84d6a", report);
                    Assert.DoesNotContain("password", report, StringComparison.OrdinalIgnoreCase);
                }
                finally { Close(diagnostics); }
            }
        }

        [Fact]
        public void RecoveryWithoutAPreviousReleaseSaysSoAndKeepsTheAccountSignedIn()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                var updates = Show(() => new UpdateSettings(customer));
                try
                {
                    // Posted because recovery asks for confirmation first.
                    Ui.Post(() => Ui.Button(updates, "Recover previous verified release").PerformClick());
                    Ui.Answer("OK");
                    Ui.Until(() => Shows(updates, "No previous verified automatic release is available. Use the original installer to recover."));
                    Assert.True(Ui.Run(() => updates.Visible && Ui.Button(updates, "Recover previous verified release").Enabled));
                    // With no earlier release nothing restarts, and the role check shows the
                    // account is still signed in.
                    Assert.False(updates.Restarted);
                    Assert.Equal("customer", customer.Role);
                }
                finally { Close(updates); }
            }
        }

        [Fact]
        public async Task AccountGivesTheServersRefusalAndEachRole()
        {
            using (DesktopAccount tech = Portal.SignIn("tech.demo"))
            {
                // The server's refusal surfaces as an exception whose message is the server's
                // text.
                var refused = await Assert.ThrowsAsync<Exception>(() => tech.Call(new Dictionary<string, object> { { "action", "create_connection_code" }, { "machineId", 101 }, { "consent", true } }));
                Assert.Equal("Only customers and administrators can create connection codes.", refused.Message);
            }
            using (DesktopAccount owner = Portal.SignIn("owner.demo"))
            {
                Assert.Equal("admin", owner.Role);
                Assert.True(owner.CompanyAdmin);
            }
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                Assert.Equal("customer", customer.Role);
                Assert.False(customer.CompanyAdmin);
            }
        }
    }
}
