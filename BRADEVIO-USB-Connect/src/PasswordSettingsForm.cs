/*
 * Shows a small window while a RustDesk home process, started against a local NativeHomeBridge,
 * presents the password settings. The bridge callback records password state as a marker file in
 * the RustDesk config directory and closes the form on request. A one-second timer closes the form
 * once the engine is no longer active, and closing disposes the timer, engine and bridge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoLix
{
    internal sealed class PasswordSettingsForm : Form
    {
        private NativeHomeBridge Bridge;
        private RustDeskProcess Engine;
        private readonly Timer Watch = new Timer { Interval = 1000 };

        internal PasswordSettingsForm()
        {
            Text = "AlnoLix — Password access"; Size = new System.Drawing.Size(500, 180);
            Branding.SetIcon(this);
            Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(20), Text = "Use the BRADEVIO password settings window. Removing the password restores click approval. Closing Customer ends managed access." });
            Shown += delegate {
                try
                {
                    // Every request gets the same reply, with fixed flags and the three-part
                    // assembly version, whatever its action.
                    Bridge = new NativeHomeBridge(delegate(Dictionary<string, object> request) {
                        string action = Convert.ToString(request["action"]);
                        if (action == "password_saved") File.WriteAllText(Path.Combine(RustDeskEnvironment.ConfigDirectory, "BRADEVIO-password-enabled.txt"), "Customer enabled optional password access");
                        if (action == "password_removed") File.Delete(Path.Combine(RustDeskEnvironment.ConfigDirectory, "BRADEVIO-password-enabled.txt"));
                        // BeginInvoke queues Close onto the form's UI thread instead of closing
                        // from inside the bridge callback.
                        if (action == "close") BeginInvoke(new Action(Close));
                        return Task.FromResult(new Dictionary<string, object>{{"passwordSettings",true},{"customer",true},{"version",typeof(GuestSupport).Assembly.GetName().Version.ToString(3)}});
                    });
                    // The engine is given the bridge's port and capability value when it starts.
                    Engine = new RustDeskProcess(); Engine.StartHome(Bridge.Port, Bridge.Capability);
                    Watch.Tick += delegate { if (!Engine.HomeActive) Close(); }; Watch.Start();
                }
                catch (Exception error) { MessageBox.Show(this, error.Message); Close(); }
            };
            // Engine and Bridge can still be null if the setup in Shown failed part way, hence the
            // null checks.
            FormClosed += delegate { Watch.Dispose(); if (Engine != null) Engine.Dispose(); if (Bridge != null) Bridge.Dispose(); };
        }
    }
}
