/*
 * Asks for the technician's username and password, stores them in TechnicianLicense and calls
 * Register to check the account and this computer together. A loginRequired reply shows its error
 * and keeps the form open. Any other reply, including licenseRequired, is kept in Result and
 * closes the dialog with OK. An unreadable local activation also closes with OK but with a
 * stand-alone licenseRequired result, so the caller can go on to activation; other errors clear
 * the stored credentials and show the message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AlnoLix
{
    internal sealed class TechnicianSignIn : Form
    {
        /// <summary>
        /// The Register reply, or the licenseRequired entry built here; null when sign-in did not
        /// succeed.
        /// </summary>
        internal Dictionary<string, object> Result;

        private readonly TextBox Username = new TextBox { Width = 460, MaxLength = 50 };
        private readonly TextBox Password = new TextBox { Width = 460, MaxLength = 128, UseSystemPasswordChar = true };
        private readonly Label Status = new Label { AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 12, 0, 12) };
        private readonly Button SignIn = new Button { Text = "Sign in", Width = 460, Height = 48 };
        private bool Working;

        internal TechnicianSignIn()
        {
            Text = "AlnoLix — Technician sign in";
            Size = new Size(550, 620); MinimumSize = Size; StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 11F); Branding.SetIcon(this);
            FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            Controls.Add(layout);
            layout.Controls.Add(Branding.Header("TECHNICIAN WORKSPACE", 460));
            layout.Controls.Add(new Label { Text = "Welcome back", AutoSize = true, Font = new Font("Segoe UI", 25F, FontStyle.Bold), Margin = new Padding(0, 24, 0, 12) });
            layout.Controls.Add(new Label { Text = "Use the username and password created by the website owner. Your computer license is checked separately.", Width = 460, Height = 65 });
            layout.Controls.Add(new Label { Text = "Username", AutoSize = true, Margin = new Padding(0, 14, 0, 8) });
            layout.Controls.Add(Username);
            layout.Controls.Add(new Label { Text = "Password", AutoSize = true, Margin = new Padding(0, 14, 0, 8) });
            layout.Controls.Add(Password);
            layout.Controls.Add(Status); layout.Controls.Add(SignIn);
            layout.Controls.Add(new Label { Text = "Forgot your password? Contact the website owner for a reset. Customer permission is required before remote access.", Width = 460, Height = 75, Margin = new Padding(0, 18, 0, 0) });
            ConnectTheme.Apply(this);
            // Enter in either text box triggers the sign-in button.
            AcceptButton = SignIn;
            SignIn.Click += async delegate {
                if (Working) return;
                // Local minimums are 3 characters of trimmed username and 12 of password; shorter
                // input never reaches the server.
                if (Username.Text.Trim().Length < 3 || Password.Text.Length < 12) { Status.Text = "Enter your owner-issued username and password."; return; }
                Working = true; SignIn.Enabled = Username.Enabled = Password.Enabled = false; Status.Text = "Checking your account and computer…";
                try
                {
                    // Register reads the credentials from these static fields instead of
                    // parameters; after success they stay set for later Register calls.
                    TechnicianLicense.Username = Username.Text.Trim();
                    TechnicianLicense.Password = Password.Text;
                    Dictionary<string, object> result = await TechnicianLicense.Register();
                    Result = result;
                    if (Result.ContainsKey("loginRequired"))
                    {
                        Status.Text = Convert.ToString(Result["error"]);
                        // The password box keeps its text here; Register has already cleared the
                        // static credentials.
                        Result = null;
                        return;
                    }
                    Password.Clear(); Working = false; DialogResult = DialogResult.OK; Close();
                }
                catch (LocalActivationException) {
                    // The credentials stay in TechnicianLicense in this case, so a later Register
                    // after activation can still send them.
                    Result = new Dictionary<string, object> { { "licenseRequired", true } };
                    Password.Clear();
                    // Working is cleared before Close, since the FormClosing handler would
                    // otherwise cancel it.
                    Working = false; DialogResult = DialogResult.OK; Close();
                } catch (Exception error) { TechnicianLicense.Password = null; TechnicianLicense.Username = null; Status.Text = error.Message; }
                finally { Working = false; SignIn.Enabled = Username.Enabled = Password.Enabled = true; }
            };
            // Cancels closing while the sign-in request is still pending.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (Working) e.Cancel = true; };
        }
    }
}
