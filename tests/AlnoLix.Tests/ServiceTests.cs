/*
 * Runs the sign-in, activation, login, relay-configuration and update jobs against the local test
 * servers. The tests check both outcomes the user can see: the form closes with a result, or the
 * form stays open with the server's error text shown. SignIn fills the technician form and clicks.
 * The tests then wait with Ui.Until, because requests finish asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace AlnoLix.Tests
{
    /// <summary>The jobs that reach the stand-in servers (stubs/start.sh runs them first).</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Finds the editable text box for the username or the password by its password-masking
        /// flag. Read-only boxes are skipped.
        /// </summary>
        static TextBox Box(Control form, bool password) { return Ui.Find<TextBox>(form, t => t.UseSystemPasswordChar == password && !t.ReadOnly); }

        static Form SignIn(string username, string password)
        {
            var form = Ui.Run(() => { var f = new TechnicianSignIn(); f.Show(); Box(f, false).Text = username; Box(f, true).Text = password; return (Form)f; });
            Ui.Click(form, "Sign in");
            return form;
        }

        [Fact]
        public void TechnicianSignInClosesForActivationAndActivationShowsTheRefusal()
        {
            var signIn = (TechnicianSignIn)SignIn("tech.demo", "stand-in-pass-2026");
            // A successful sign-in closes with OK, and its Result carries licenseRequired, which
            // sends the flow on to activation.
            Ui.Until(() => signIn.DialogResult == DialogResult.OK);
            Assert.True(signIn.Result.ContainsKey("licenseRequired"));
            Ui.Run(() => signIn.Dispose());

            var activation = Ui.Run(() => { var f = new TechnicianActivation(); f.Show(); Ui.Find<TextBox>(f, t => !t.UseSystemPasswordChar).Text = "Northside Repair Co."; Box(f, true).Text = "LIC-0000-1111"; return f; });
            Ui.Click(activation, "Activate this computer");
            Ui.Until(() => Ui.Find<Label>(activation, l => l.Text == "The company licence for this device could not be verified.") != null);
            // A refused licence leaves Result null and keeps the activation window open, with the
            // server's message in a label.
            Assert.Null(activation.Result);
            Assert.True(Ui.Run(() => activation.Visible));
            Ui.Run(() => activation.Dispose());
        }

        [Fact]
        public void WrongPasswordKeepsSignInOpenWithTheServersError()
        {
            var signIn = (TechnicianSignIn)SignIn("tech.demo", "wrong-password-123");
            Ui.Until(() => Ui.Find<Label>(signIn, l => l.Text == "The username or password is not correct.") != null);
            Assert.Null(signIn.Result);
            // After a failed attempt, the Sign in button has to be enabled again so the user can
            // retry.
            Assert.True(Ui.Run(() => signIn.Visible && Ui.Button(signIn, "Sign in").Enabled));
            Ui.Run(() => signIn.Dispose());
        }

        [Fact]
        public void WorkspaceSignInGivesTheAccountItsRole()
        {
            using (DesktopAccount account = Portal.SignIn("tech.demo"))
            {
                Assert.Equal("technician", account.Role);
                Assert.False(account.CompanyAdmin);
                Assert.Equal("Theo Technician", ((Dictionary<string, object>)account.Dashboard["identity"])["name"]);
            }
        }

        [Fact]
        public async Task RefusedLoginShowsTheServersErrorAndStaysSignedOut()
        {
            string code = await Portal.Code("customer.demo", "the-right-verifier");
            using (var account = new DesktopAccount())
            {
                // A wrong verifier is refused. Retrying the same code with the right verifier then
                // also fails as used, so a code is consumed by its first attempt.
                Assert.Equal("The login verifier does not match.", (await Assert.ThrowsAsync<Exception>(() => account.LoginWithProvider(code, "another-verifier"))).Message);
                Assert.Equal("This login code is not valid or was already used.", (await Assert.ThrowsAsync<Exception>(() => account.LoginWithProvider(code, "the-right-verifier"))).Message);
                // Role stays null after both refusals, so a failed login leaves the account signed
                // out.
                Assert.Null(account.Role);
            }
        }

        [Fact]
        public async Task CustomerServerStepTakesTheRelayConfiguration()
        {
            Dictionary<string, object> config = await SupportServer.Configuration(CancellationToken.None);
            Assert.Equal("relay.support.example", RustDeskProcess.Host(Convert.ToString(config["host"])));
            // The configured key must pass Key and trim to 44 characters, the base64 length of 32
            // bytes.
            Assert.Equal(44, RustDeskProcess.Key(Convert.ToString(config["publicKey"])).Length);
        }

        [Fact]
        public async Task UpdateCheckEndsUnavailableAndRecordsIt()
        {
            var status = new List<string>();
            using (var account = new DesktopAccount())
                Assert.False(await AutoUpdate.Check(account, status.Add));
            Assert.Equal("Update unavailable. Opening your installed version.", status[status.Count - 1]);
            var recorded = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AutoUpdate.Root, "update-status.json")));
            // The recorded result puts the failure's exception type name after "Update
            // unavailable: ".
            Assert.Equal("Update unavailable: Exception", recorded["result"]);
        }
    }
}
