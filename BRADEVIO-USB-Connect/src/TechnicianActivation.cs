/*
 * Collects a company name and license key and activates this computer through TechnicianLicense,
 * either as a full registration or, when built with verificationOnly, as a check-only call. On
 * success the server reply is kept in Result and the dialog closes with OK. Replies flagged
 * licenseRequired or loginRequired show their error text and keep the dialog open. A Working flag
 * blocks repeat clicks, the reset link and closing while a request runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AlnoLix
{
    internal sealed class TechnicianActivation : Form
    {
        /// <summary>
        /// Server reply from a successful activation; null after a refused attempt.
        /// </summary>
        internal Dictionary<string, object> Result;
        private readonly TextBox Company = new TextBox { Width = 480, MaxLength = 100 };
        private readonly TextBox Key = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true, MaxLength = 68, Height = 38 };
        private readonly Label Status = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 16, 0, 12) };
        private readonly Button ActivateButton = new Button { Text = "Activate this computer", Width = 480, Height = 48 };
        private bool Working;
        internal TechnicianActivation(bool verificationOnly = false)
        {
            Text = "AlnoLix — Activate Technician";
            Size = new Size(560, 650); MinimumSize = Size; StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 11F); Branding.SetIcon(this);
            FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            Controls.Add(layout);
            layout.Controls.Add(Branding.Header("TECHNICIAN ACTIVATION", 480));
            layout.Controls.Add(new Label { Text = "Activate this PC", AutoSize = true, Font = new Font("Segoe UI", 23F, FontStyle.Bold), Margin = new Padding(0, 18, 0, 12) });
            layout.Controls.Add(new Label { Text = "Enter the company name and license number issued by the website owner. This computer uses one seat; multiple customer sessions use the same seat.", Width = 480, Height = 75 });
            layout.Controls.Add(new Label { Text = "Computer: " + Environment.MachineName, AutoSize = true });
            layout.Controls.Add(new Label { Text = "Company name", AutoSize = true, Margin = new Padding(0, 15, 0, 8) });
            layout.Controls.Add(Company);
            layout.Controls.Add(new Label { Text = "License number", AutoSize = true, Margin = new Padding(0, 15, 0, 8) });
            // Key is declared docked to the top but is undocked here and given a fixed width, so
            // it flows in the top-down panel like the company box.
            Key.Dock = DockStyle.None; Key.Width = 480; layout.Controls.Add(Key);
            layout.Controls.Add(Status); layout.Controls.Add(ActivateButton);
            LinkLabel reset = new LinkLabel { Text = "Reset local activation", AutoSize = true, Margin = new Padding(0, 15, 0, 8) };
            layout.Controls.Add(reset);
            reset.LinkClicked += delegate {
                // Reset is ignored while a request is running, so the local credential is not
                // deleted under an activation in progress.
                if (Working) return;
                if (MessageBox.Show(this, "This clears only the saved credential on this Windows account. It does not release a seat. Ask the website owner to release this PC before reactivating.", "Reset local activation", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    TechnicianLicense.Reset();
                    Status.Text = "Local credential cleared. Enter the key after the owner releases the old seat.";
                }
            };
            Control footer = Branding.Footer(); footer.Dock = DockStyle.Bottom; Controls.Add(footer);
            ConnectTheme.Apply(this);
            ActivateButton.Click += async delegate {
                // Inputs are disabled before the await, so the values being sent cannot be edited
                // while the request is pending.
                if (Working) return; Working = true; ActivateButton.Enabled = false; Company.Enabled = Key.Enabled = false; Status.Text = "Verifying license and computer seat…";
                try
                {
                    // Check-only mode sends activationOnly without sign-in credentials; full mode
                    // also sends the stored username and password.
                    Dictionary<string, object> result = verificationOnly
                        ? await TechnicianLicense.CheckActivation(Key.Text, Company.Text)
                        : await TechnicianLicense.Register(Key.Text, Company.Text);
                    Result = result;
                    // These flags are refusals returned as data, not exceptions; Result is set
                    // back to null so it never holds a refused reply.
                    if (Result.ContainsKey("licenseRequired") || Result.ContainsKey("loginRequired"))
                    {
                        Status.Text = Convert.ToString(Result["error"]);
                        Result = null;
                        return;
                    }
                    // Working is cleared before Close because the FormClosing handler cancels
                    // closing while it is true; the finally block still runs afterwards.
                    Key.Clear(); Working = false; DialogResult = DialogResult.OK; Close();
                }
                catch (Exception error) { Status.Text = error.Message; }
                finally { Working = false; ActivateButton.Enabled = true; Company.Enabled = Key.Enabled = true; }
            };
            // Cancels closing by title bar or keyboard while the async request is still pending.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (Working) e.Cancel = true; };
        }
    }
}
