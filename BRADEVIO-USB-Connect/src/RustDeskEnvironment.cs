/*
 * Detects conflicts on this Windows account before the companion support engine runs: an installed
 * service with a fixed name, running processes with that name that OwnsManagedHome does not claim,
 * and a per-user config directory that lacks the marker file. Each conflict is raised as a
 * RustDeskConflictException whose Kind lets RustDeskSetupForm choose which remedy button to show.
 * BackUpProfile takes a named semaphore, repeats the external checks, and then
 * RustDeskProfileBackup.Archive renames the config directory aside. The form runs every action off
 * the UI thread through one Busy-guarded Run wrapper.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoLix {
    /// <summary>
    /// RustDeskSetupForm.Check maps the kinds to remedies: Service shows the installed-programs
    /// button and Profile shows the backup button, while Process and OtherBradevio show only their
    /// message.
    /// </summary>
    enum RustDeskConflictKind { Service,Process,Profile,OtherBradevio }
    sealed class RustDeskConflictException : Exception {
        /// <summary>
        /// The form reads this to choose which buttons to show; for every kind except Service, it
        /// displays the message unchanged.
        /// </summary>
        internal readonly RustDeskConflictKind Kind;
        internal RustDeskConflictException(RustDeskConflictKind kind,string message):base(message) { Kind=kind; }
    }
    static class RustDeskEnvironment {
        /// <summary>
        /// Shared name for the lock that BackUpProfile takes; any window using the same name
        /// contends for it.
        /// </summary>
        internal const string OwnershipName="Local\\BRADEVIO-RustDesk-Companion";
        /// <summary>
        /// By default no running AlnoLix process counts as managed, so every running instance is
        /// reported as a conflict.
        /// </summary>
        internal static Func<Process,bool> OwnsManagedHome=_=>false;
        /// <summary>
        /// Resolved on every access, so it follows the current user's roaming application data
        /// folder; Check and BackUpProfile both read it.
        /// </summary>
        internal static string ConfigDirectory {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"AlnoLix","config"); }
        }
        /// <summary>
        /// Throws on the first conflict found. Services are checked before processes, so a machine
        /// with both reports only the service conflict. Both arrays are disposed in finally even
        /// when a throw leaves the loop early.
        /// </summary>
        internal static void CheckExternal() {
            var services=ServiceController.GetServices();
            try {
                foreach (var service in services)
                    if (string.Equals(service.ServiceName,"AlnoLix",StringComparison.OrdinalIgnoreCase))
                        throw new RustDeskConflictException(RustDeskConflictKind.Service,"A separate AlnoLix service is installed. Choose Fix AlnoLix setup to remove that installation through Windows, then check again. Retrying alone cannot clear this conflict.");
            } finally { foreach (var service in services) service.Dispose(); }
            // Processes that exited between enumeration and the check are skipped, and
            // OwnsManagedHome lets a caller exempt an instance it manages.
            var processes=Process.GetProcessesByName("AlnoLix");
            try {
                foreach (var process in processes)
                    if (!process.HasExited && !OwnsManagedHome(process))
                        throw new RustDeskConflictException(RustDeskConflictKind.Process,"AlnoLix is already running. Close other BRADEVIO windows and exit the separate AlnoLix app from its tray icon, then check again. BRADEVIO will not end another app's connection.");
            } finally { foreach (var process in processes) process.Dispose(); }
        }
        /// <summary>
        /// Runs the external checks first, so a running process or installed service is reported
        /// before a leftover profile. The check passes when the directory is absent or when it
        /// contains the marker file.
        /// </summary>
        internal static void Check() {
            CheckExternal();
            string directory=ConfigDirectory;
            // A config directory without the BRADEVIO marker file is treated as settings left by a
            // standalone installation.
            if (Directory.Exists(directory) && !File.Exists(Path.Combine(directory,"BRADEVIO-managed.txt")))
                throw new RustDeskConflictException(RustDeskConflictKind.Profile,"Previous AlnoLix settings remain on this Windows account. Choose Fix AlnoLix setup to keep a backup and prepare BRADEVIO. The previous standalone ID may change.");
        }
        /// <summary>
        /// Returns the path of the renamed directory, or null when there was no config directory to
        /// move.
        /// </summary>
        internal static string BackUpProfile() {
            // The name is Local, so the semaphore works as a lock shared by BRADEVIO windows in
            // this logon session only. WaitOne(0) fails at once instead of blocking.
            using (var mutex=new Semaphore(1,1,OwnershipName)) {
                if (!mutex.WaitOne(0)) throw new RustDeskConflictException(RustDeskConflictKind.OtherBradevio,"Another BRADEVIO window is using the support engine. Close that window before preparing this profile.");
                // Release runs in finally whether the checks and the move succeed or throw, so a
                // failed move never leaves other windows locked out.
                try {
                    // Checked again while holding the lock, because AlnoLix may have started after
                    // the window's last check.
                    CheckExternal();
                    return RustDeskProfileBackup.Archive(ConfigDirectory);
                } finally { mutex.Release(); }
            }
        }
    }
    static class RustDeskProfileBackup {
        /// <summary>
        /// Walks from the target up to the root and refuses to continue if any level is a reparse
        /// point, so only an unredirected path is moved. A directory that already carries the
        /// marker is refused, so a managed profile is never archived. A missing directory returns
        /// null with nothing moved.
        /// </summary>
        internal static string Archive(string directory) {
            string fullPath=Path.GetFullPath(directory);
            if (!Directory.Exists(fullPath)) return null;
            for (var current=new DirectoryInfo(fullPath);current!=null;current=current.Parent)
                if ((current.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("The BRADEVIO engine settings path is redirected. Automatic preparation is unavailable; the existing settings have been kept.");
            if (File.Exists(Path.Combine(fullPath,"BRADEVIO-managed.txt"))) throw new InvalidOperationException("This profile already belongs to BRADEVIO. Its customer identity has been kept.");
            // The suffix combines a UTC timestamp in yyyyMMdd-HHmmss form with the first 8 hex
            // digits of a new GUID. Two backups in the same second therefore still get distinct
            // sibling names.
            string archived=fullPath+".before-bradevio-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8);
            // Renames in place, so the old contents are kept rather than deleted.
            Directory.Move(fullPath,archived);
            return archived;
        }
    }
    /// <summary>
    /// Check runs when the form is first shown and again after each backup. Continue becomes usable
    /// only after a Check that found no conflict.
    /// </summary>
    sealed class RustDeskSetupForm : Form {
        readonly Label Details=new Label { Width=530,Height=230 };
        readonly Button Apps=new Button();
        readonly Button Backup=new Button();
        readonly Button CheckAgain=new Button();
        readonly Button Continue=new Button();
        /// <summary>
        /// Busy is true while an action runs and blocks both new actions and closing the form.
        /// Ready is true only after the last Check passed, and it gates the Continue button.
        /// </summary>
        bool Busy,Ready;
        /// <summary>
        /// Kept across checks so later status and error text keep showing where the old settings
        /// went.
        /// </summary>
        string BackupPath;
        internal RustDeskSetupForm() {
            Text="AlnoLix — Fix AlnoLix setup";
            AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;Size=new Size(640,710);MinimumSize=Size;Font=new Font("Segoe UI",11);StartPosition=FormStartPosition.CenterParent;
            Branding.SetIcon(this);
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(24,16,24,16)};
            Controls.Add(panel); var footer=Branding.Footer(); footer.Dock=DockStyle.Bottom; Controls.Add(footer);
            panel.Controls.Add(Branding.Header("Support setup",540));panel.Controls.Add(Details);
            // The lambda is async only to fit Add's Func<Task>, and it awaits an already completed
            // task. If control.exe fails to start, written instructions are shown instead.
            Add(panel,Apps,"Open Windows installed programs",async()=>{
                try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"control.exe"),"appwiz.cpl") { UseShellExecute=true }); }
                catch { MessageBox.Show(this,"Open Windows Settings > Apps, find AlnoLix and choose Uninstall.","AlnoLix"); }
                await Task.FromResult(0);
            });
            Add(panel,Backup,"Back up old settings and prepare BRADEVIO",async()=>{
                if (MessageBox.Show(this,"Keep a backup of the previous AlnoLix settings and prepare this Windows account for BRADEVIO?\r\n\r\nThe old settings will be renamed, not deleted. BRADEVIO will create its own profile; the previous standalone ID may change. No saved password or unattended access is imported.","Prepare BRADEVIO support",MessageBoxButtons.OKCancel,MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.OK) return;
                // Runs on a worker thread. A conflict or IO error thrown here reaches Run's catch,
                // which shows the message and, if set, the backup path. After a successful move,
                // Check runs again so the form reflects the cleared profile.
                BackupPath=await Task.Run(() => RustDeskEnvironment.BackUpProfile());
                await Check();
            });
            Add(panel,CheckAgain,"Check again",Check);
            Continue.Width=530;Continue.Height=42;Continue.Text="Return to BRADEVIO";panel.Controls.Add(Continue);
            // The form closes with OK only when the last check passed and no action is running.
            Continue.Click+=(_,__)=>{ if (Ready && !Busy) { DialogResult=DialogResult.OK; Close(); } };
            Apps.Visible=Backup.Visible=Continue.Visible=false;
            ConnectTheme.Apply(this);
            // The first check goes through Run, so it gets the same Busy guard and error handling
            // as button clicks.
            Shown+=async(_,__)=>await Run(Check);
            FormClosing+=(_,e)=>{ if (Busy) e.Cancel=true; };
        }
        void Add(FlowLayoutPanel panel,Button button,string text,Func<Task> action) {
            button.Width=530;button.Height=42;button.Text=text;button.Click+=async(_,__)=>await Run(action);panel.Controls.Add(button);
        }
        /// <summary>
        /// A click while Busy is ignored, not queued. Check handles its own conflict exceptions,
        /// but any other exception, including a conflict from BackUpProfile, lands in this catch
        /// and hides Continue. The IsDisposed tests skip UI updates when the form went away during
        /// the await.
        /// </summary>
        async Task Run(Func<Task> action) {
            if (Busy) return; Busy=true; SetEnabled(false);
            try { await action(); } catch (Exception ex) { if (!IsDisposed) { Ready=false;Continue.Visible=false;Details.Text=ex.Message+(BackupPath==null?"":"\r\n\r\nBackup kept at: "+BackupPath); } }
            finally { Busy=false; if (!IsDisposed) SetEnabled(true); }
        }
        /// <summary>
        /// Continue needs both the enabled state and Ready.
        /// </summary>
        void SetEnabled(bool enabled) { Apps.Enabled=Backup.Enabled=CheckAgain.Enabled=enabled;Continue.Enabled=enabled && Ready; }
        /// <summary>
        /// Clears Ready and hides every remedy button before checking, so a stale pass never leaves
        /// Continue available. For example, a Profile conflict shows only the backup button with
        /// the exception message. A Service conflict shows the installed-programs button with fixed
        /// step text instead of the message.
        /// </summary>
        async Task Check() {
            Ready=false;Apps.Visible=Backup.Visible=Continue.Visible=false;Details.Text="Checking this Windows account…";
            try {
                await Task.Run(() => RustDeskEnvironment.Check());
                if (IsDisposed) return;
                Ready=true;Continue.Visible=true;Details.Text="The local AlnoLix conflict is cleared. Return to BRADEVIO to check the server and read the real customer ID. No remote access has been approved."+(BackupPath==null?"":"\r\n\r\nPrevious settings saved at:\r\n"+BackupPath);
            } catch (RustDeskConflictException ex) {
                if (IsDisposed) return;
                Apps.Visible=(ex.Kind==RustDeskConflictKind.Service);Backup.Visible=(ex.Kind==RustDeskConflictKind.Profile);
                Details.Text=ex.Kind==RustDeskConflictKind.Service?"1. Finish any connection using the separate AlnoLix app.\r\n2. Open Windows installed programs, select AlnoLix and choose Uninstall. Approve Windows prompts; restart if requested.\r\n3. Return here and choose Check again.\r\n\r\nIf you still need that standalone installation, keep it and close this helper.":ex.Message;
            }
        }
    }
}
