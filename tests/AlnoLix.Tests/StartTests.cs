/*
 * Starts the modules as the program would and checks where each one stops in this environment.
 * Customer support runs its update check and then fails at the local environment check with a
 * retry message. The workspace writes its update status before the home window is returned.
 * Technician sign-in refuses a short password locally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlnoLix.Tests
{
    /// <summary>The modules as Program starts them: customer support, technician sign-in and the workspace after sign-in.</summary>
    public class StartTests
    {
        [Fact]
        public void CustomerSupportChecksForUpdatesThenStopsAtTheLocalSetupCheck()
        {
            using (var account = new DesktopAccount())
            {
                var support = Ui.Run(() => { var f = new GuestSupport(account, true); f.Show(); return f; });
                // Mono has no service manager, so RustDeskEnvironment.Check ends the startup here.
                string expected = new NotImplementedException().Message + " BRADEVIO will retry in 15 seconds.";
                Ui.Until(() => Ui.Find<Label>(support, l => l.Text == expected) != null);
                // The heading changes as well, so the failure shows both as a title and as a
                // detail.
                Assert.NotNull(Ui.Run(() => Ui.Find<Label>(support, l => l.Text == "Connection needs attention")));
                Ui.Run(() => support.Close());
                Ui.Until(() => support.IsDisposed);
            }
        }

        [Fact]
        public void WorkspaceRecordsItsUpdateCheckBeforeHomeOpens()
        {
            string status = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRADEVIO", "USB Connect", "update-status.json");
            // The status file is deleted first, so the assertion that follows proves
            // Program.Workspace wrote it.
            if (File.Exists(status)) File.Delete(status);
            // WorkspaceMode is a static flag. The finally block resets it, so later tests run in
            // the default mode.
            AutoUpdate.WorkspaceMode = true;
            try
            {
                using (DesktopAccount owner = Portal.SignIn("owner.demo"))
                {
                    ConnectHome home = Ui.Run(() => Program.Workspace(owner));
                    Assert.True(File.Exists(status));
                    Ui.Run(() => home.Show());
                    Ui.Click(home, "Updates & recovery");
                    // The UpdateSettings window reads the recorded status and appends it to the
                    // installed-version label.
                    Assert.Contains(" | Update unavailable: ", Ui.Run(() => Ui.Find<Label>(home.OwnedForms.OfType<UpdateSettings>().Single(), l => l.Text.StartsWith("Installed version")).Text));
                    Ui.Run(() => home.Close());
                }
            }
            finally { AutoUpdate.WorkspaceMode = false; }
        }

        [Fact]
        public void TechnicianSignInRefusesShortCredentialsBeforeAnyRequest()
        {
            var signIn = Ui.Run(() => { var f = new TechnicianSignIn(); f.Show(); return f; });
            // The click runs on the UI thread. The check rejects the short password before any
            // request, so the message can be asserted straight away without waiting.
            Ui.Run(() => { Ui.Find<TextBox>(signIn, t => !t.UseSystemPasswordChar).Text = "tech.demo"; Ui.Find<TextBox>(signIn, t => t.UseSystemPasswordChar).Text = "short"; Ui.Button(signIn, "Sign in").PerformClick(); });
            Assert.Equal("Enter your owner-issued username and password.", Ui.Run(() => Ui.Find<Label>(signIn, l => l.Text.StartsWith("Enter your owner")).Text));
            Assert.True(Ui.Run(() => Ui.Button(signIn, "Sign in").Enabled && signIn.Visible));
            Ui.Run(() => signIn.Dispose());
        }
    }
}
