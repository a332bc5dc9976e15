/*
 * USB setup window that shows whether this side's USB tool is installed and a driver diagnostics
 * report. Open reuses the existing window while it is still alive. Check runs on Shown and on
 * every Refresh click: it updates the tool line at once, then captures and formats the diagnostics
 * on a worker thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoLix {
    /// <summary>
    /// USB setup / devices: the driver readiness report and whether this side's USB tool is
    /// installed. One window at a time.
    /// </summary>
    internal sealed class UsbSetupForm : Form {
        /// <summary>
        /// The reference outlives a closed window; IsDisposed tells Open whether a new one is
        /// needed.
        /// </summary>
        private static UsbSetupForm Current;
        private readonly bool Customer;
        private readonly Label Tool = new Label { Dock = DockStyle.Top, Height = 60, Padding = new Padding(12) };
        private readonly TextBox Report = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        private readonly Button RefreshButton = new Button { Text = "Refresh", Dock = DockStyle.Bottom, Height = 42 };

        internal static void Open(Form owner, bool customer) {
            if (Current != null && !Current.IsDisposed) { Current.Activate(); return; }
            Current = new UsbSetupForm(customer);
            Current.Show(owner);
        }

        private UsbSetupForm(bool customer) {
            Customer = customer;
            Text = "AlnoLix — USB setup / devices"; Size = new Size(760, 600); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
            Branding.SetIcon(this);
            // RefreshButton is added last and so docks first at the bottom; Tool then takes the
            // top and Report fills the rest.
            Controls.Add(Report); Controls.Add(Tool); Controls.Add(RefreshButton);
            ConnectTheme.Apply(this);
            RefreshButton.Click += async (s, e) => await Check();
            Shown += async (s, e) => await Check();
        }

        private async Task Check() {
            // Disabling the button stops a second Refresh from starting while a check runs;
            // finally always re-enables it.
            RefreshButton.Enabled = false;
            // The customer side checks the sharing tool, the other side the receiving tool.
            string tool = UsbDevices.Tool(Customer);
            Tool.Text = (Customer ? "USB sharing tool (usbipd-win): " : "USB receiving tool (USBip): ") + (File.Exists(tool) ? "installed." : "not installed. Install it from the BRADEVIO package before using USB.");
            Report.Text = "Collecting driver observations…";
            // The window may be closed while the capture runs, so each UI update first checks
            // IsDisposed.
            try { string text = await Task.Run(() => DriverDiagnostics.Format(DriverDiagnostics.Capture())); if (!IsDisposed) Report.Text = text; }
            catch (Exception ex) { if (!IsDisposed) Report.Text = ex.Message; }
            finally { if (!IsDisposed) RefreshButton.Enabled = true; }
        }
    }
}
