/*
 * Runs one side of a consent-based remote support session, as customer or technician, talking to a
 * support server through GuestApi and starting a screen-sharing engine through RustDeskProcess. A
 * technician's main window can open more workspaces of the same class, at most five counting
 * itself, and they share its Clients list, authentication gate and native home window through
 * Root. Every button is wired through Add, so its action goes through Run, which turns exceptions
 * into status text, and UpdateControls then recomputes control states from the shared flags. Long
 * asynchronous steps capture Life.Generation and drop their results when it has moved on. A
 * 5-second poll keeps session state in step with the server, Stop tears down through a single
 * Cleanup task, and a native home window can drive the same actions through HomeRequest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlnoLix
{
    /// <summary>
    /// One instance is one support workspace; the Customer flag picks which buttons, texts and
    /// server calls it uses.
    /// </summary>
    public sealed class GuestSupport : Form
    {
        /// <summary>
        /// Null for the main window and set to the main window for workspaces made by NewCustomer;
        /// Root resolves to whichever applies.
        /// </summary>
        private readonly GuestSupport Controller;
        /// <summary>
        /// A random 32-hex-digit key ("N" format) that identifies this workspace to the home window
        /// in SessionSummaries and in select_customer requests.
        /// </summary>
        private readonly string SessionKey = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Each instance adds itself in the constructor, but only the main window's list also gets
        /// the extra workspaces, because NewCustomer adds them to Root's list.
        /// </summary>
        private readonly List<GuestSupport> Clients = new List<GuestSupport>();
        /// <summary>
        /// Has one slot, so technician registration and heartbeat run one at a time across all
        /// workspaces; BeginTechnician always waits on Root's gate, never a workspace's own.
        /// </summary>
        private readonly SemaphoreSlim AuthenticationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds buttons whose action is running on behalf of the home window; DispatchHome refuses
        /// a button already in the set, and UpdateControls keeps these buttons disabled.
        /// </summary>
        private readonly HashSet<Button> HomeBusy = new HashSet<Button>();
        /// <summary>
        /// Once started by OpenNativeHome, ticks every second and closes this form when the native
        /// home window is no longer active.
        /// </summary>
        private readonly System.Windows.Forms.Timer HomeWatch = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// The workspace that home requests are forwarded to; it falls back to this window when the
        /// selected one is closed or not found.
        /// </summary>
        private GuestSupport SelectedClient;
        /// <summary>
        /// Makes PollSession record the customer in history only once per approved session; Stop
        /// clears it.
        /// </summary>
        private bool SavedHistory;
        /// <summary>
        /// Set while the password-setup acknowledgement and its prompt run, so that step is not
        /// repeated during them.
        /// </summary>
        private bool PasswordPrompt;
        private NativeHomeBridge HomeBridge;
        private RustDeskProcess HomeWindow;
        /// <summary>
        /// Becomes true on the first home request to the main window; after that the main window
        /// and any new workspace stay hidden because the home window is the visible UI.
        /// </summary>
        private bool HomeConnected;
        private GuestSupport Root { get { return Controller ?? this; } }
        /// <summary>
        /// Tracks the session generation plus the paused and closing flags; Ended and IsClosing
        /// just read its state.
        /// </summary>
        private readonly SupportLifecycle Life = new SupportLifecycle();
        private bool Ended { get { return Life.Paused; } }
        private bool IsClosing { get { return Life.Closing; } }
        /// <summary>
        /// Drives PollSession every 5 seconds while a session is active.
        /// </summary>
        private readonly System.Windows.Forms.Timer Poll = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// A one-shot 15-second retry for customer startup; its handler stops it before doing
        /// anything else.
        /// </summary>
        private readonly System.Windows.Forms.Timer StartupRetry = new System.Windows.Forms.Timer { Interval = 15000 };
        private readonly Label Status = new Label { Width = 530, Height = 64, AutoEllipsis = true };
        private readonly Label Who = new Label { Width = 530, Height = 40 };
        /// <summary>
        /// On the customer side it shows the customer's own ID read-only; on the technician side it
        /// is where the customer's ID is typed, up to 16 characters.
        /// </summary>
        private readonly TextBox Peer = new TextBox {
            Width = 530, Font = new Font("Segoe UI", 30, FontStyle.Bold), MaxLength = 16 };
        /// <summary>
        /// Shown in Peer's place on the customer side whenever no ID is available, with a short
        /// stage message.
        /// </summary>
        private readonly Label IdNotice = new Label {
            Width = 530, Height = 65, Text = "Starting…", Font = new Font("Segoe UI", 26, FontStyle.Bold)
        };
        /// <summary>
        /// Maps each button registered by Add to its action, so the home window can run the same
        /// action without a click.
        /// </summary>
        private readonly Dictionary<Button, Func<Task>> HomeActions =
            new Dictionary<Button, Func<Task>>();
        private readonly Button Approve = new Button(), Connect = new Button(), Usb = new Button(), Start = new Button(),
            CopyDetails = new Button(), CopyId = new Button(), StopAccess = new Button(), Repair = new Button(), UsbSetup = new Button();
        private readonly Label UsbInfo = new Label { Width = 530, Height = 54, Margin = Padding.Empty, Font = new Font("Segoe UI", 10) };
        /// <summary>
        /// Companion is the running engine; SetupBlock holds the last setup conflict and shows the
        /// Repair button; StartupWork cancels an unfinished customer startup; Cleanup is non-null
        /// while Stop's teardown runs, and most actions refuse to start while it is set.
        /// </summary>
        private RustDeskProcess Companion; private RustDeskConflictException SetupBlock; private CancellationTokenSource StartupWork; private Task Cleanup;
        private readonly bool Customer; private readonly DesktopAccount Account; private bool CustomerHasId;
        /// <summary>
        /// Busy blocks overlapping polls; Initializing stays true until the startup update check is
        /// done; Starting and PreparingConnection mark startup or viewer launch in progress.
        /// </summary>
        private bool Busy, Initializing = true, Starting, PreparingConnection;
        /// <summary>
        /// Only used in the connection details text, to show how far startup got.
        /// </summary>
        private string StartupStage = "Checking startup";
        /// <summary>
        /// Technician credentials from tech_register; TechCode is the verification code the
        /// customer compares before approving.
        /// </summary>
        private string TechId, TechToken, TechCode;
        /// <summary>
        /// Room and Token identify the server session; Request is the current request ID; State
        /// takes the strings waiting, pending, approved or stopped in this code, or whatever the
        /// server reports; Host and Key come from the server configuration or the status reply.
        /// </summary>
        private string Room, Token, Request, State = "waiting", Host, Key;

        /// <summary>
        /// Creates a main window, which has no controller and runs the update check and
        /// authentication when shown.
        /// </summary>
        public GuestSupport(DesktopAccount account, bool customer)
            : this(account, customer, null) { }

        /// <summary>
        /// Used directly only by NewCustomer to create technician workspaces tied to the main
        /// window.
        /// </summary>
        private GuestSupport(DesktopAccount account, bool customer, GuestSupport controller)
        {
            Controller = controller;
            // A new window starts by routing home requests to itself and lists itself as a client.
            SelectedClient = this;
            Clients.Add(this);
            Account = account;
            Customer = customer;
            // The title ends with a three-part version, for example 1.2.3, from the assembly
            // version.
            Text = (customer ? "AlnoLix — Customer" : "AlnoLix — Technician") +
                " · " + typeof(GuestSupport).Assembly.GetName().Version.ToString(3);
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(660, 800); MinimumSize = new Size(640, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 11);

            // Four rows: an auto-sized header, a scrolling panel that takes the remaining height,
            // a 124-pixel USB footer and a 62-pixel branding footer.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            Controls.Add(root);
            root.Controls.Add(Branding.Footer(), 0, 3);
            Branding.SetIcon(this);
            FlowLayoutPanel header = new FlowLayoutPanel {
                Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(24, 18, 24, 8)
            };
            root.Controls.Add(header, 0, 0);
            FlowLayoutPanel usbFooter = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(24, 4, 24, 0)
            };
            root.Controls.Add(usbFooter, 0, 2);
            FlowLayoutPanel footerButtons = new FlowLayoutPanel {
                Width = 540, Height = 44, WrapContents = false, Margin = Padding.Empty
            };
            usbFooter.Controls.Add(new Label {
                Text = "USB CONNECTION", Width = 530, Height = 22, Margin = Padding.Empty,
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            });
            usbFooter.Controls.Add(footerButtons);
            usbFooter.Controls.Add(UsbInfo);
            FlowLayoutPanel panel = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                Padding = new Padding(24, 4, 24, 24)
            };
            root.Controls.Add(panel, 0, 1);
            Control mark = Branding.Header(customer ? "CUSTOMER SUPPORT" : "TECHNICIAN", 540);
            mark.Height = 68; mark.Margin = new Padding(0, 0, 0, 4);
            header.Controls.Add(mark);
            header.Controls.Add(new Label {
                Text = customer ? "Share your ID with your technician. You stay in control." : "Enter the ID from the customer's AlnoLix app.",
                Width = 540, Height = 34 });
            header.Controls.Add(new Label {
                Text = customer ? "YOUR SUPPORT ID" : "CONNECT TO A CUSTOMER",
                Width = 540, Height = 28, Font = new Font("Segoe UI", 12, FontStyle.Bold) });
            // The customer never edits Peer and sees IdNotice until an ID has been read; the
            // technician sees and edits Peer.
            Peer.ReadOnly = customer;
            Peer.Visible = !customer;
            IdNotice.Visible = customer;
            header.Controls.Add(Peer);
            header.Controls.Add(IdNotice);
            // Copies the normalized ID; the awaited completed task only lets the lambda fit the
            // Func<Task> signature that Add expects.
            if (customer) Add(header, CopyId, "Copy my ID", async () => {
                Clipboard.SetText(RustDeskProcess.Peer(Peer.Text.Trim()));
                await Task.FromResult(0);
            });
            Status.Text = "Checking for updates before starting support…";
            header.Controls.Add(Status);
            // Stops the retry timer first so a scheduled startup does not run under the repair
            // dialog; after a successful repair it restarts startup only when support is not
            // paused and no session exists.
            Add(header, Repair, "Fix AlnoLix setup", async () => {
                StartupRetry.Stop();
                using (RustDeskSetupForm repair = new RustDeskSetupForm()) {
                    if (repair.ShowDialog(this) != DialogResult.OK) return;
                }
                if (IsDisposed || IsClosing) return;
                SetupBlock = null;
                if (Ended) { Status.Text = "Local setup checked. Click Restart customer support when ready."; return; }
                if (Room != null) return;
                if (Customer) await BeginCustomer(); else await BeginTechnician();
            });
            // Stop returns the generation it ended; comparing it with Life.Generation skips the
            // follow-up when something else began meanwhile, and only the technician side restarts
            // automatically, when ResumeAfterCleanup allows it.
            Add(header, StopAccess, customer ? "STOP ALL ACCESS" : "End session", async () => {
                int generation = await Stop(true);
                if (IsDisposed || generation != Life.Generation) return;
                if (Customer) {
                    Status.Text = "All access stopped. Click Restart customer support when you want to receive a new request.";
                } else if (Life.ResumeAfterCleanup(generation)) {
                    await BeginTechnician();
                }
            });
            // Life.Begin runs first when Ended, because BeginCustomer and RequestCustomer return
            // at once while Ended is set; the thrown message becomes status text through Run.
            Add(panel, Start, customer ? "Retry customer support" : "Request customer approval", async () => {
                if (Initializing || Starting || Cleanup != null || IsClosing) return;
                if (Room != null) throw new Exception("End the current session first.");
                if (Ended) Life.Begin();
                if (Customer) await BeginCustomer(); else await RequestCustomer();
            });
            // These technician-only buttons go through Root so new workspaces are always created
            // and counted by the main window.
            if (!Customer) {
                Add(panel, new Button(), "Another customer", async () => {
                    Root.NewCustomer(null);
                    await Task.FromResult(0);
                });
                Add(panel, new Button(), "Customer history", async () => {
                    new CustomerHistoryForm(id => Root.NewCustomer(id)).Show(this);
                    await Task.FromResult(0);
                });
                // The ticket form's calls pass no room, so CallFor only wraps them in tech_call
                // with the technician credentials.
                Add(panel, new Button(), "Support ticket / call / WhatsApp", async () => {
                    new ServiceTicketForm(v => CallFor(null, null, TechId, TechToken, v),
                        Peer.Text).Show(this);
                    await Task.FromResult(0);
                });
            }
            Add(panel, CopyDetails, "Connection details / copy", async () => {
                ShowConnectionDetails(); await Task.FromResult(0);
            });
            Add(panel, new Button(), "About AlnoLix", async () => {
                using (EngineSourcesForm credits = new EngineSourcesForm(true)) credits.ShowDialog(this);
                await Task.FromResult(0);
            });
            panel.Controls.Add(Who);
            // Generation and Request are captured before the server call so that, if the session
            // stops or a new request replaces this one during it, the local state is not marked
            // approved.
            Add(panel, Approve, "Approve this technician", async () => {
                if (!Customer || Room == null || State != "pending") return;
                int generation = Life.Generation; string request = Request;
                await Call(new Dictionary<string, object> { { "action", "approve" }, { "requestId", request }, { "consent", true } });
                if (!Life.Current(generation) || request != Request) return;
                State = "approved"; Status.Text = "Technician approved. Accept the intended screen connection in the AlnoLix prompt. USB needs separate approval.";
            });
            Add(panel, Connect, "Connect to customer PC", ConnectCustomer);
            if (Customer) Add(panel, new Button(), "Password access settings", async () => {
                OpenPasswordSettings(); await Task.FromResult(0);
            });
            else Add(panel, new Button(), "Request client password setup", async () => {
                // The server is asked only once the technician has approval; the customer then
                // confirms locally through the poll-driven prompt.
                if (State != "approved") throw new Exception("Get customer approval first.");
                await Call(new Dictionary<string, object> { { "action", "password_setup" } });
                Status.Text = "Password setup requested. The customer must confirm locally. Passwords are not stored in history.";
            });
            // The room, token and technician credentials are copied now so the USB window keeps
            // calling for this session even after the fields change, and its cancel check turns
            // true once the generation moves on or approval is lost.
            Add(footerButtons, Usb, "Share / connect USB", async () => {
                if (Initializing || IsClosing || Cleanup != null || Ended || Room == null || State != "approved") throw new Exception("Customer approval is required before USB sharing.");
                string room = Room, token = Token, tech = TechId, techToken = TechToken;
                int generation = Life.Generation;
                // At most one InternetUsb window per owner; a second click brings the existing one
                // forward.
                foreach (Form owned in OwnedForms)
                    if (owned is InternetUsb) { owned.Activate(); return; }
                InternetUsb usb = new InternetUsb(Account, () => null,
                    () => !Life.Current(generation) || State != "approved", v => UsbCall(v, room, token, tech, techToken), room, Customer, null);
                usb.Show(this);
                await Task.FromResult(0);
            });
            Usb.Width = 260;
            Add(footerButtons, UsbSetup, "Devices & drivers", async () => {
                UsbSetupForm.Open(this, Customer);
                await Task.FromResult(0);
            });
            UsbSetup.Width = 260;
            Usb.Margin = UsbSetup.Margin = new Padding(0, 1, 8, 1);
            // Moves the request details, Approve and Connect to the top of the scrolling panel,
            // ahead of the buttons added earlier.
            panel.Controls.SetChildIndex(Who, 0); panel.Controls.SetChildIndex(Approve, 1); panel.Controls.SetChildIndex(Connect, 2);
            panel.Controls.Add(new Label { Text = "AlnoLix keeps customer approval and the remote-screen viewer visible. USB sharing is separate and experimental. Closing BRADEVIO ends managed access.", Width = 540, Height = 95 });
            ConnectTheme.Apply(this);
            Poll.Tick += async (sender, e) => await PollSession();
            // Only the customer retries, and only when nothing is starting, stopping or already
            // connected and support has not been paused or closed.
            StartupRetry.Tick += async (sender, e) => {
                StartupRetry.Stop();
                if (Customer && !Starting && !Ended && !IsClosing && Room == null && Cleanup == null)
                    await Run(BeginCustomer);
            };
            // Workspaces skip the update check and authentication, since the main window already
            // did both. The main window closes after an update, and a technician without
            // credentials gets a message box and the window closes; otherwise the native home
            // window opens.
            Shown += async (sender, e) => {
                if (Controller != null) {
                    Initializing = false;
                    Status.Text = "Enter the customer ID and request approval. Your technician access will be checked before connecting.";
                    UpdateControls();
                    return;
                }
                AutoUpdate.SignalReady();
                using (UpdateWindow updates = new UpdateWindow(Account)) {
                    updates.ShowDialog(this);
                    if (updates.Updated) { Close(); return; }
                }
                Initializing = false;
                if (Customer) await Run(BeginCustomer);
                else {
                    await Run(BeginTechnician);
                    if (!TechnicianReady) {
                        if (!IsClosing)
                            MessageBox.Show(this, Status.Text,
                                "AlnoLix — Access required");
                        Close();
                        return;
                    }
                    await OpenNativeHome();
                }
                UpdateControls();
            };
            // The first close is cancelled so the async teardown can run: child workspaces stop
            // and close, Life is marked closing, this session stops, and the technician logs out,
            // ignoring errors. The final Close re-enters this handler, which lets it through once
            // IsClosing is set.
            FormClosing += async (sender, e) => {
                if (IsClosing) return;
                e.Cancel = true;
                if (Controller == null) {
                    foreach (GuestSupport child in Clients.ToArray()) {
                        if (child == this || child.IsDisposed) continue;
                        await child.Stop(true); child.Close();
                    }
                }
                Life.Close();
                await Stop(true);
                if (!Customer && TechId != null)
                    try { await GuestApi.Call(new Dictionary<string, object> {
                        { "action", "tech_logout" }, { "techId", TechId }, { "techToken", TechToken }
                    }); } catch { }
                Close();
            };
            // SystemEvents handlers are static events, so they are removed here along with the
            // timers, the home bridge and the engines.
            FormClosed += (a, b) => {
                HomeWatch.Dispose();
                if (HomeBridge != null) HomeBridge.Dispose();
                if (HomeWindow != null) HomeWindow.Dispose();
                StartupRetry.Dispose();
                Poll.Dispose(); if (StartupWork != null) StartupWork.Dispose(); if (Companion != null) Companion.Dispose();
                SystemEvents.SessionSwitch -= Session; SystemEvents.PowerModeChanged -= Power;
            };
            SystemEvents.SessionSwitch += Session;
            SystemEvents.PowerModeChanged += Power;
            UpdateControls();
        }

        /// <summary>
        /// Builds the workspace list sent to the home window from the main window's Clients,
        /// skipping disposed ones.
        /// </summary>
        private object[] SessionSummaries()
        {
            List<object> sessions = new List<object>();
            foreach (GuestSupport client in Clients) if (!client.IsDisposed)
                sessions.Add(new Dictionary<string, object> {
                    { "key", client.SessionKey }, { "peer", client.Peer.Text }, { "state", client.State }
                });
            return sessions.ToArray();
        }
        /// <summary>
        /// Only a technician's main window that is not closing creates workspaces. Disposed entries
        /// are pruned first, so the limit of five counts only open windows including the main one.
        /// When the home window is connected, the new workspace is hidden and driven through it.
        /// </summary>
        private void NewCustomer(string peer)
        {
            if (Customer || IsClosing) return;
            Clients.RemoveAll(c => c.IsDisposed);
            if (Clients.Count >= 5)
                throw new Exception("Five customer workspaces are open. Close an unused workspace before adding another.");
            GuestSupport client = new GuestSupport(Account, false, this);
            if (peer != null) client.Peer.Text = RustDeskProcess.Peer(peer);
            Clients.Add(client); SelectedClient = client; client.Show();
            if (HomeConnected) { client.ShowInTaskbar = false; client.Hide(); }
        }
        /// <summary>
        /// Requires approval and a running engine; an open settings window is reused rather than
        /// opening a second.
        /// </summary>
        private void OpenPasswordSettings()
        {
            if (!Customer || State != "approved" || Companion == null ||
                !Companion.Active)
                throw new Exception("Approve your technician before enabling password access for this job.");
            foreach (Form child in OwnedForms)
                if (child is PasswordSettingsForm) { child.Activate(); return; }
            new PasswordSettingsForm().Show(this);
        }

        /// <summary>
        /// True when the credentials from tech_register are all present, as judged by
        /// SupportLifecycle.
        /// </summary>
        private bool TechnicianReady { get { return SupportLifecycle.TechnicianReady(TechId, TechToken, TechCode); } }

        /// <summary>
        /// Starts a local bridge, then launches the home process with the bridge's port and
        /// capability so the process can send requests back to HomeRequest.
        /// </summary>
        private async Task OpenNativeHome()
        {
            if (!TechnicianReady || IsClosing) return;
            try {
                await RustDeskProcess.Download();
                HomeBridge = new NativeHomeBridge(HomeRequest);
                HomeWindow = new RustDeskProcess();
                HomeWindow.StartHome(HomeBridge.Port, HomeBridge.Capability);
                // Any failure while reading or titling the home window is treated as the window
                // being gone, and the form closes.
                HomeWatch.Tick += (sender, e) => {
                    if (IsClosing) return;
                    try {
                        if (HomeWindow != null && !HomeWindow.HomeActive) Close();
                        else if (HomeWindow != null) HomeWindow.SetHomeTitle("AlnoLix — Technician · " + typeof(GuestSupport).Assembly.GetName().Version.ToString(3));
                    } catch { Close(); }
                };
                HomeWatch.Start();
            } catch (Exception ex) {
                if (HomeWindow != null) { HomeWindow.Dispose(); HomeWindow = null; }
                if (HomeBridge != null) { HomeBridge.Dispose(); HomeBridge = null; }
                Startup.Record("BRADEVIO home unavailable", ex);
                Status.Text = "The BRADEVIO home window could not open. Support controls remain available here. " + ex.Message;
            }
        }

        /// <summary>
        /// Can be called off the UI thread, so the work is posted with BeginInvoke and the result
        /// comes back through a TaskCompletionSource. The task never faults: a closing form answers
        /// with a closing key, and errors answer with an error key.
        /// </summary>
        private Task<Dictionary<string, object>> HomeRequest(Dictionary<string, object> request)
        {
            TaskCompletionSource<Dictionary<string, object>> done =
                new TaskCompletionSource<Dictionary<string, object>>();
            if (IsDisposed || IsClosing) {
                done.SetResult(new Dictionary<string, object> { { "closing", true } });
                return done.Task;
            }
            try {
                BeginInvoke((Action)(() => {
                    try {
                        if (IsDisposed || IsClosing) {
                            done.TrySetResult(new Dictionary<string, object> {
                                { "closing", true }
                            });
                            return;
                        }
                        // The first request reaching the main window hides it, because the home
                        // window now shows the UI.
                        if (Controller == null && !HomeConnected) {
                            HomeConnected = true;
                            ShowInTaskbar = false;
                            Hide();
                        }
                        // A request without an action is treated as a plain state query.
                        string action = request.ContainsKey("action")
                            ? Convert.ToString(request["action"]) : "state";
                        // Only the technician's main window handles workspace management, then
                        // forwards anything left to the selected workspace. Close, select and new
                        // are rewritten to a state query so the forwarded request just reports.
                        if (!Customer && Controller == null) {
                            if (action == "close_customer") {
                                // The main window is never closed through this path; only extra
                                // workspaces are.
                                if (SelectedClient == this)
                                    throw new Exception("The main workspace stays open. Use End selected session to reset it.");
                                GuestSupport closed = SelectedClient;
                                SelectedClient = this;
                                closed.Close();
                                request["action"] = "state";
                                action = "state";
                            }
                            if (action == "select_customer") {
                                // The home window sends the workspace's SessionKey under the peer
                                // key; an unknown or disposed one falls back to the main window.
                                SelectedClient = Clients.Find(c =>
                                    c.SessionKey == Convert.ToString(request["peer"]) &&
                                    !c.IsDisposed) ?? this;
                                request["action"] = "state";
                                action = "state";
                            }
                            if (action == "new_customer") {
                                NewCustomer(null);
                                request["action"] = "state";
                                action = "state";
                            }
                            if (SelectedClient != this && !SelectedClient.IsDisposed) {
                                // The workspace answers on its own UI thread; faults and
                                // cancellations map to an error reply instead of leaving the outer
                                // task open.
                                Task<Dictionary<string, object>> result =
                                    SelectedClient.HomeRequest(request);
                                result.ContinueWith(t => {
                                    if (t.IsCompleted && !t.IsFaulted) done.TrySetResult(t.Result);
                                    else done.TrySetResult(new Dictionary<string, object> {
                                        { "error", "Customer session unavailable" }
                                    });
                                });
                                return;
                            }
                        }
                        // These three actions must name the current request ID, so a home view
                        // showing an older request cannot act on a newer one.
                        if ((action == "approve" || action == "connect" || action == "usb") &&
                            (!request.ContainsKey("requestId") ||
                             Convert.ToString(request["requestId"]) != Request))
                            throw new Exception("The request changed. Review the current technician before approving.");
                        Button button = null;
                        switch (action) {
                        case "password_setup":
                            // Posted again so the server call runs after this request has returned
                            // its state snapshot.
                            if (State == "approved") BeginInvoke((Action)(async () => {
                                await Run(async () => {
                                    await Call(new Dictionary<string, object>{{"action","password_setup"}});
                                    Status.Text = "Customer password setup requested.";
                                });
                            }));
                            break;
                        case "company_website":
                            Process.Start(new ProcessStartInfo("https://www.company.example") { UseShellExecute = true });
                            break;
                        case "state": break;
                        case "history": new CustomerHistoryForm(id => Root.NewCustomer(id)).Show(this); break;
                        case "ticket": new ServiceTicketForm(v => CallFor(null, null, TechId, TechToken, v), Peer.Text).Show(this); break;
                        // These cases only pick a button; its action runs later through
                        // DispatchHome, so the rules and handlers of the normal click path apply.
                        case "retry": button = Start; break;
                        case "approve": button = Approve; break;
                        case "connect": button = Connect; break;
                        case "stop": button = StopAccess; break;
                        case "usb": button = Usb; break;
                        case "devices": button = UsbSetup; break;
                        case "details": button = CopyDetails; break;
                        case "repair": button = Repair; break;
                        // A technician may submit a customer ID only while idle; the ID is
                        // normalized into Peer, then the request button runs.
                        case "request":
                            if (!Customer && !Peer.ReadOnly && !Starting && Room == null) {
                                Peer.Text = RustDeskProcess.Peer(Convert.ToString(request["peer"]));
                                button = Start;
                            }
                            break;
                        // Deferred so this reply completes before the windows start closing.
                        case "close": BeginInvoke((Action)Root.Close); break;
                        default: throw new InvalidOperationException("Unknown BRADEVIO action");
                        }
                        // A disabled or already running button is skipped silently; the reply
                        // still reports current state.
                        if (button != null && button.Enabled && !HomeBusy.Contains(button)) {
                            // Complete this request first, then run the action.
                            BeginInvoke((Action)(() => DispatchHome(button)));
                        }
                        UpdateControls();
                        // The reply is a full state snapshot after any change; the id key is
                        // filled only when a customer actually has an ID, and each can flag
                        // mirrors a button's enabled state plus the state rules for that action.
                        done.TrySetResult(new Dictionary<string, object> {
                            { "license", "" }, { "sessions", Root.SessionSummaries() },
                            { "selectedSession", SessionKey }, { "peer", Peer.Text }, { "requestId", Request },
                            { "customer", Customer },
                            { "id", Customer && CustomerHasId ? Peer.Text : "" },
                            { "notice", IdNotice.Text }, { "status", Status.Text },
                            { "who", Who.Text }, { "state", State },
                            { "usbInfo", UsbInfo.Text },
                            { "canRequest", !Customer && Start.Enabled && Room == null },
                            { "canRetry", Customer && Start.Enabled && Room == null },
                            { "canApprove", Approve.Enabled && Customer && State == "pending" },
                            { "canConnect", Connect.Enabled },
                            { "canStop", StopAccess.Enabled },
                            { "canUsb", Usb.Enabled },
                            { "canDevices", UsbSetup.Enabled },
                            { "canRepair", Repair.Enabled && SetupBlock != null },
                            { "version", typeof(GuestSupport).Assembly.GetName().Version.ToString(3) }
                        });
                    } catch (Exception ex) {
                        // Any thrown message, including the request-ID check above, goes back to
                        // the home window as an error key.
                        done.TrySetResult(new Dictionary<string, object> { { "error", ex.Message } });
                    }
                }));
            } catch { done.TrySetResult(new Dictionary<string, object> { { "closing", true } }); }
            return done.Task;
        }

        /// <summary>
        /// HomeBusy.Add returns false for a button already running, so repeated home requests
        /// cannot start the same action twice.
        /// </summary>
        private async void DispatchHome(Button button)
        {
            if (IsDisposed || IsClosing || !button.Enabled || !HomeBusy.Add(button)) return;
            try { await Run(HomeActions[button]); }
            finally { HomeBusy.Remove(button); UpdateControls(); }
        }
        /// <summary>
        /// Every button action goes through Run, so errors turn into status text. The button is
        /// disabled while its action runs and re-enabled even on failure, then UpdateControls
        /// applies the state rules again.
        /// </summary>
        private void Add(FlowLayoutPanel panel, Button button, string text, Func<Task> action)
        {
            HomeActions[button] = action;
            button.Text = text; button.Width = 530; button.Height = 42;
            button.Click += async (sender, e) => {
                button.Enabled = false;
                try { await Run(action); } finally { if (!button.IsDisposed) button.Enabled = true; UpdateControls(); }
            };
            panel.Controls.Add(button);
        }
        /// <summary>
        /// Collects the version, startup stage, status, server endpoint and last diagnostic so the
        /// user can paste them into a support chat.
        /// </summary>
        private void ShowConnectionDetails()
        {
            string details = "BRADEVIO " + (Customer ? "Customer" : "Technician") + " " +
                typeof(GuestSupport).Assembly.GetName().Version + "\r\nStep: " + StartupStage +
                "\r\n" + Status.Text + "\r\nSupport endpoint: " + GuestApi.Origin + "\r\n" +
                GuestApi.LastDiagnostic;
            using (Form details_form = new Form()) {
                TextBox copy = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical, Text = details };
                Button copy_button = new Button {
                    Text = "Copy details", Dock = DockStyle.Bottom, Height = 42 };
                copy_button.Click += (sender, e) => {
                    try {
                        // Copies with three retries 100 ms apart; if the clipboard still fails,
                        // the text is selected so the user can copy it by hand.
                        Clipboard.SetDataObject(details, true, 3, 100);
                        copy_button.Text = "Copied — paste the details into chat";
                    } catch {
                        copy_button.Text = "Select the text above and press Ctrl+C";
                        copy.Focus(); copy.SelectAll();
                    }
                };
                details_form.Controls.Add(copy); details_form.Controls.Add(copy_button);
                details_form.Text = "AlnoLix — Connection details";
                details_form.Size = new Size(620, 330);
                details_form.StartPosition = FormStartPosition.CenterParent;
                Branding.SetIcon(details_form);
                details_form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Stopping the retry timer keeps the 15-second loop from repeating a conflict that only
        /// the repair dialog can clear.
        /// </summary>
        private void ShowSetupConflict(RustDeskConflictException ex)
        {
            SetupBlock = ex; StartupRetry.Stop();
            StartupStage = "Local AlnoLix setup conflict";
            if (Customer) ShowIdNotice("Setup action needed");
            Status.Text = ex.Message; UpdateControls();
        }
        /// <summary>
        /// A setup conflict shows the Repair path and any other error just replaces the status
        /// text; nothing is rethrown, so button handlers never fault.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            try { await action(); }
            catch (RustDeskConflictException ex) { if (!IsDisposed) ShowSetupConflict(ex); }
            catch (Exception ex) { if (!IsDisposed) Status.Text = ex.Message; }
            finally { UpdateControls(); }
        }
        /// <summary>
        /// Recomputes every control from the flags. Live means not initializing, not closing and no
        /// cleanup running; Start stays visible only without a room.
        /// </summary>
        private void UpdateControls()
        {
            if (IsDisposed) return;
            bool live = !Initializing && !IsClosing && Cleanup == null;
            Start.Visible = Room == null;
            Start.Enabled = live && !Starting;
            Who.Visible = !Ended && (Customer ? (State == "pending" || State == "approved") && !string.IsNullOrEmpty(Request) :
                !string.IsNullOrEmpty(TechCode));
            Repair.Visible = SetupBlock != null;
            Repair.Enabled = live && !Starting && !PreparingConnection;
            Start.Text = SetupBlock != null ? "Check setup again" : Customer ? Ended ? "Restart customer support" : "Retry customer support" : "Request customer approval";
            // Stop is offered while a room or engine exists, and on the customer side also during
            // startup, so an unfinished start can be cancelled.
            StopAccess.Enabled = live && !Ended && (Room != null || Companion != null || (Customer && Starting));
            CopyId.Enabled = Customer && CustomerHasId && Peer.Text.Length > 0 && !Ended;
            CopyDetails.Enabled = !IsClosing;
            Approve.Visible = Customer && !Ended && State == "pending";
            Approve.Enabled = live && Customer && !Ended && State == "pending";
            Connect.Visible = !Customer;
            Connect.Enabled = live && !Ended && State == "approved" && Companion == null &&
                !PreparingConnection && SetupBlock == null;
            Usb.Visible = UsbSetup.Visible = true;
            UsbSetup.Enabled = !Initializing && !IsClosing;
            Usb.Enabled = live && !Ended && !Starting && Room != null && State == "approved";
            // The first matching message wins, in order: initializing, paused, setup conflict, no
            // room, waiting for approval.
            if (Initializing) UsbInfo.Text = "USB setup will be available after the startup update check.";
            else if (Ended) UsbInfo.Text = "USB access is stopped. Restart support and get fresh customer approval.";
            else if (SetupBlock != null) UsbInfo.Text = "Fix support setup before connecting USB. Driver and device checks are available now.";
            else if (Room == null) UsbInfo.Text = Customer ? "Approve your technician, then choose the USB device you want to share by name." : "Enter the customer ID and request approval first. You can check the USB driver now.";
            else if (State != "approved") UsbInfo.Text = "Waiting for customer approval of the technician. USB then needs separate approval for the exact device.";
            // Buttons busy with a home action stay disabled even when the rules above enabled
            // them.
            foreach (Button homeButton in HomeBusy) homeButton.Enabled = false;
            // This runs after the chain above, so an approved live session always shows these
            // instructions.
            if (State == "approved" && !Ended && Room != null) UsbInfo.Text = Customer ? "Choose the USB device by name and approve sharing. BRADEVIO starts the USB connection automatically." : "Open USB connection, select the customer-approved device and choose Connect selected USB. No command-window input is needed.";
        }
        /// <summary>
        /// Marks the ID as available and shows it instead of the notice; the ID is normalized with
        /// RustDeskProcess.Peer first.
        /// </summary>
        private void ShowCustomerId(string id)
        {
            CustomerHasId = true;
            Peer.Text = RustDeskProcess.Peer(id);
            Peer.Visible = true;
            IdNotice.Visible = false;
            UpdateControls();
        }
        /// <summary>
        /// Clearing CustomerHasId forces BeginCustomer to read the ID again on its next run.
        /// </summary>
        private void ShowIdNotice(string message)
        {
            CustomerHasId = false;
            Peer.Clear();
            Peer.Visible = false;
            IdNotice.Text = message;
            IdNotice.Visible = true;
            UpdateControls();
        }
        /// <summary>
        /// Customer startup, in order: check local setup, fetch server configuration, check the
        /// connection port, download and start the engine, read the ID, register it, then start
        /// polling. Each stage checks cancellation and the generation, and any failure other than a
        /// setup conflict or a cancellation schedules a retry in 15 seconds.
        /// </summary>
        private async Task BeginCustomer()
        {
            if (Starting || Initializing || Ended || IsClosing || Cleanup != null || Room != null) return;
            StartupRetry.Stop();
            Starting = true;
            int generation = Life.Begin();
            // An unfinished earlier startup is cancelled before its token source is replaced.
            if (StartupWork != null) { StartupWork.Cancel(); StartupWork.Dispose(); }
            StartupWork = new CancellationTokenSource();
            CancellationToken cancel = StartupWork.Token;
            UpdateControls();
            try {
                // A running engine is reused; one that has exited is disposed and started again.
                if (Companion == null || !Companion.Active) {
                    if (Companion != null) { Companion.Dispose(); Companion = null; }
                    StartupStage = "Checking local support setup";
                    ShowIdNotice("Checking setup…");
                    // The environment check runs on a worker thread so the form stays responsive.
                    await Task.Run(() => RustDeskEnvironment.Check());
                    cancel.ThrowIfCancellationRequested();
                    if (!Life.Current(generation)) return;
                    SetupBlock = null;
                    StartupStage = "Contacting support server";
                    ShowIdNotice("Connecting…");
                    Status.Text = "Preparing your customer ID…";
                    Dictionary<string, object> config = await SupportServer.Configuration(cancel);
                    cancel.ThrowIfCancellationRequested();
                    Host = RustDeskProcess.Host(Convert.ToString(config["host"]));
                    Key = RustDeskProcess.Key(Convert.ToString(config["publicKey"]));
                    StartupStage = "Checking support connection";
                    // The host's port 21116 must answer before the engine is launched.
                    await SupportServer.CheckPort(Host, 21116, cancel);
                    StartupStage = "Preparing AlnoLix";
                    ShowIdNotice("Preparing…");
                    Status.Text = "Preparing your support connection…";
                    await RustDeskProcess.Download(); cancel.ThrowIfCancellationRequested();
                    if (!Life.Current(generation)) return;
                    Companion = new RustDeskProcess();
                    // On a failed start the engine is disposed and Companion reset, so Companion
                    // never refers to an engine that did not start.
                    try { Companion.Start(Host, Key, null, true); }
                    catch { Companion.Dispose(); Companion = null; throw; }
                }
                // The ID is read only when none is shown; Stop clears it through ShowIdNotice, so
                // each restart after a stop reads a fresh ID.
                if (!CustomerHasId || Peer.Text.Length == 0) {
                    StartupStage = "Reading customer ID";
                    ShowIdNotice("Reading your ID…");
                    Status.Text = "Waiting for your ID. No separate AlnoLix window needs to be opened.";
                    string id = await Companion.ReadId(cancel); cancel.ThrowIfCancellationRequested();
                    if (!Life.Current(generation)) return;
                    ShowCustomerId(id);
                }
                StartupStage = "Registering customer ID";
                Status.Text = "Registering your ID for technician requests…";
                Dictionary<string, object> registered = await GuestApi.Call(new Dictionary<string, object> {
                    { "action", "register" }, { "peerId", RustDeskProcess.Peer(Peer.Text.Trim()) }
                });
                // If a stop or a new start happened during registration, the room just created is
                // stopped on the server rather than kept.
                if (!Life.Current(generation)) {
                    await CallFor(Convert.ToString(registered["id"]), Convert.ToString(registered["token"]), null, null,
                        new Dictionary<string, object> { { "action", "stop" } });
                    return;
                }
                Room = Convert.ToString(registered["id"]);
                Token = Convert.ToString(registered["token"]);
                Request = null; State = "waiting"; Who.Text = "";
                StartupStage = "Waiting for technician";
                Status.Text = "Share this ID. Waiting for a technician request. No access is approved.";
                Poll.Start();
            } catch (OperationCanceledException) { }
            catch (RustDeskConflictException ex) { if (Life.Current(generation)) ShowSetupConflict(ex); }
            catch (Exception ex) {
                if (!Life.Current(generation)) return;
                if (!CustomerHasId) ShowIdNotice(ex is ServerSetupException ? "Server setup needed" : "Connection needs attention");
                Status.Text = ex.Message + " BRADEVIO will retry in 15 seconds.";
                StartupRetry.Start();
            } finally { Starting = false; UpdateControls(); }
        }
        /// <summary>
        /// Wraps a raw window handle so it can serve as an IWin32Window dialog owner.
        /// </summary>
        private sealed class NativeDialogOwner : IWin32Window
        {
            private readonly IntPtr handle;
            internal NativeDialogOwner(IntPtr value) { handle = value; }
            public IntPtr Handle { get { return handle; } }
        }
        /// <summary>
        /// Uses the native home window's handle when there is one, otherwise the main form.
        /// </summary>
        private IWin32Window DialogOwner
        {
            get {
                IntPtr nativeOwner = Root.HomeWindow == null ? IntPtr.Zero
                    : Root.HomeWindow.HomeWindowHandle;
                return nativeOwner != IntPtr.Zero ? new NativeDialogOwner(nativeOwner) : (IWin32Window)Root;
            }
        }

        /// <summary>
        /// Starts a new generation, then holds Root's gate while checking setup and credentials.
        /// Existing credentials are kept only while a heartbeat succeeds; otherwise new ones are
        /// registered. Credentials obtained after the generation moved on are logged out again.
        /// </summary>
        private async Task BeginTechnician()
        {
            if (IsClosing || Initializing || Cleanup != null || Starting) return;
            int generation = Life.Begin(); Starting = true; Poll.Stop(); UpdateControls();
            await Root.AuthenticationGate.WaitAsync();
            try {
                if (!Life.Current(generation)) return;
                StartupStage = "Checking local support setup"; await Task.Run(() => RustDeskEnvironment.Check());
                if (!Life.Current(generation)) return;
                SetupBlock = null;
                if (TechId != null) {
                    try { await GuestApi.Call(new Dictionary<string, object> {
                        { "action", "tech_heartbeat" }, { "techId", TechId }, { "techToken", TechToken }
                    }); } catch { if (Life.Current(generation)) TechCode = TechToken = TechId = null; }
                }
                if (!Life.Current(generation)) return;
                if (TechId == null) {
                    Status.Text = "Preparing your technician session…";
                    Dictionary<string, object> result = await GuestApi.Call(new Dictionary<string, object> { { "action", "tech_register" } });
                    if (!Life.Current(generation)) {
                      try { await GuestApi.Call(new Dictionary<string, object> { { "action", "tech_logout" }, { "techId", result["id"] }, { "techToken", result["token"] } }); } catch { }
                      return;
                    }
                    TechId = Convert.ToString(result["id"]); TechToken = Convert.ToString(result["token"]); TechCode = Convert.ToString(result["code"]);
                }
                // Unlocks Peer for a new customer ID and shows the code the customer must compare.
                Peer.ReadOnly = false; Who.Text = "Your verification code: " + TechCode; Who.Visible = true;
                State = "waiting"; Status.Text = "Share your verification code, enter the customer ID and request fresh approval.";
                StartupStage = "Ready to request approval";
                Poll.Start();
            } finally { Root.AuthenticationGate.Release(); Starting = false; UpdateControls(); }
        }
        /// <summary>
        /// Refreshes the technician session first; the generation is read only afterwards because
        /// BeginTechnician starts a new one.
        /// </summary>
        private async Task RequestCustomer()
        {
            if (Starting || Room != null || IsClosing || Ended) return;
            await BeginTechnician();
            if (IsClosing || Ended || !TechnicianReady) return;
            int generation = Life.Generation; Starting = true; UpdateControls();
            try {
                await Task.Run(() => RustDeskEnvironment.Check());
                if (!Life.Current(generation)) return;
                SetupBlock = null;
                string tech = TechId, techToken = TechToken;
                Dictionary<string, object> result = await CallFor(null, null, tech, techToken, new Dictionary<string, object> {
                    { "action", "request" }, { "peerId", RustDeskProcess.Peer(Peer.Text.Trim()) }
                });
                // A request created after a stop or restart is withdrawn on the server straight
                // away.
                if (!Life.Current(generation)) {
                    try { await CallFor(Convert.ToString(result["id"]), null, tech, techToken,
                        new Dictionary<string, object> { { "action", "stop" } }); } catch { }
                    return;
                }
                Room = Convert.ToString(result["id"]);
                // Peer locks while the request is open so the requested ID cannot change under it.
                Peer.ReadOnly = true; Request = Convert.ToString(result["requestId"]); State = "pending";
                Status.Text = "Waiting for the customer to approve this request."; Poll.Start();
            } finally { Starting = false; UpdateControls(); }
        }
        /// <summary>
        /// Before launching the viewer, the server is asked again, and the launch goes ahead only
        /// if it still reports this exact request as approved; host and key come from that reply.
        /// </summary>
        private async Task ConnectCustomer()
        {
            if (Customer || Ended || State != "approved" || Companion != null || PreparingConnection) return;
            PreparingConnection = true; int generation = Life.Generation; UpdateControls();
            try {
                Status.Text = "Preparing the remote-screen viewer…"; await RustDeskProcess.Download();
                if (!Life.Current(generation)) return;
                Dictionary<string, object> status = await Call(new Dictionary<string, object> { { "action", "status" } });
                if (!Life.Current(generation)) return;
                if (Convert.ToString(status["state"]) != "approved" || Convert.ToString(status["requestId"]) != Request)
                    throw new Exception("Request fresh customer approval.");
                Host = Convert.ToString(status["host"]); Key = Convert.ToString(status["publicKey"]);
                Companion = new RustDeskProcess(); try { Companion.Start(Host, Key, RustDeskProcess.Peer(Peer.Text.Trim()), false); }
                catch { Companion.Dispose(); Companion = null; throw; }
                Status.Text = "Remote-screen viewer open. The customer must accept its AlnoLix prompt. Another customer opens a separate session.";
            } finally { PreparingConnection = false; UpdateControls(); }
        }
        /// <summary>
        /// Skips while another poll, startup or cleanup runs. The technician heartbeat runs even
        /// without a room. With a room, an exited engine triggers recovery, the status reply
        /// updates State and Request, and an unexpected state or a customer ID mismatch becomes a
        /// failure that stops access and tells the server.
        /// </summary>
        private async Task PollSession()
        {
            if (Busy || Ended || IsClosing || Cleanup != null || Starting) return;
            Busy = true; int generation = Life.Generation; Exception failure = null;
            try {
                if (!Customer) {
                    await GuestApi.Call(new Dictionary<string, object> { { "action", "tech_heartbeat" }, { "techId", TechId }, { "techToken", TechToken } });
                    if (!Life.Current(generation)) return;
                }
                if (Room == null) return;
                // A screen engine that exited on its own counts as the session ending: it stops
                // with server notification and prepares a fresh request.
                if (Companion != null && !Companion.Active) { await Recover("The screen session ended.", true); return; }
                Dictionary<string, object> status = await Call(new Dictionary<string, object> { { "action", "status" }, { "reconnect", true } });
                if (!Life.Current(generation)) return;
                // The server must report the same peer ID the customer registered; otherwise the
                // session is treated as invalid.
                if (Customer && Convert.ToString(status["peerId"]) != Peer.Text.Trim())
                    throw new Exception("Customer ID verification failed.");
                // The customer restarts without notifying, since the technician has already ended
                // the session on the server.
                if (Customer && Convert.ToString(status["state"]) == "ended") { await Recover("The technician disconnected.", false); return; }
                State = Convert.ToString(status["state"]); Request = Convert.ToString(status["requestId"]);
                if (!Customer && State == "approved" && !SavedHistory) {
                    try { CustomerHistory.Record(Peer.Text); SavedHistory = true; }
                    catch (Exception ex) { Startup.Record("Saving customer history", ex); }
                }
                // Any state outside waiting, pending or approved, including ended on the
                // technician side, stops access.
                if (State != "waiting" && State != "pending" && State != "approved")
                    throw new Exception("Support approval ended.");
                // The request is acknowledged before the prompt opens, so a later poll does not
                // report it again.
                if (Customer && status.ContainsKey("passwordSetupRequested") &&
                    Convert.ToBoolean(status["passwordSetupRequested"]) && !PasswordPrompt) {
                    PasswordPrompt = true;
                    try {
                    await Call(new Dictionary<string, object> {
                        { "action", "status" }, { "passwordSetupAck", true } });
                    if (Life.Current(generation) && MessageBox.Show(this,
                        "Your approved technician requested password setup. Open password settings? You can remove the password later. Customer approval in BRADEVIO is still required for each job.",
                        "AlnoLix — Password access", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
                        OpenPasswordSettings();
                    } finally { PasswordPrompt = false; }
                }
                Who.Text = Customer ? "Request from " + Convert.ToString(status["technician"]) + ". Compare their code before approving." : "Your verification code: " + TechCode;
                Who.Visible = !Customer || !string.IsNullOrEmpty(Convert.ToString(status["technician"]));
                if (State == "pending") Status.Text = Customer ? "Approve only the technician you contacted. Then accept their screen connection in the AlnoLix prompt." : "Waiting for customer approval.";
                else if (State == "approved" && !Customer && Companion == null) Status.Text = "Approved. Choose Connect to customer PC.";
            } catch (Exception ex) { failure = ex; }
            finally { Busy = false; UpdateControls(); }
            // The stop runs after Busy is cleared, and only if the failed poll is still current;
            // the message is kept only if no new session began during the stop.
            if (failure != null && Life.Current(generation)) {
                int stopped = await Stop(true);
                if (stopped == Life.Generation && !IsDisposed) Status.Text = failure.Message + " Access stopped. " + (Customer ? "Click Restart customer support to receive a fresh request." : "Click Request customer approval to try again.");
            }
        }
        /// <summary>
        /// Stops, then restarts only when ResumeAfterCleanup accepts the generation that was
        /// stopped.
        /// </summary>
        private async Task Recover(string message, bool notify)
        {
            int stopped = await Stop(notify);
            if (IsDisposed || !Life.ResumeAfterCleanup(stopped)) return;
            Status.Text = message + " Preparing a fresh request; previous approvals have ended.";
            if (Customer) await BeginCustomer(); else await BeginTechnician();
        }
        /// <summary>
        /// Calls for this workspace's current room with its current credentials.
        /// </summary>
        private Task<Dictionary<string, object>> Call(Dictionary<string, object> operation) { return CallFor(Room, Token, TechId, TechToken, operation); }
        /// <summary>
        /// Adds the room ID to the given operation dictionary, changing it in place. The customer
        /// sends its room token directly; the technician wraps the operation in a tech_call with
        /// its credentials and fails at once without them.
        /// </summary>
        private Task<Dictionary<string, object>> CallFor(
            string room, string token, string tech, string techToken, Dictionary<string, object> operation)
        {
            if (room != null) operation["id"] = room;
            if (Customer) { operation["token"] = token; return GuestApi.Call(operation); }
            if (tech == null) throw new Exception("Technician session is not ready. Try Request customer approval again.");
            return GuestApi.Call(new Dictionary<string, object> { { "action", "tech_call" }, { "techId", tech }, { "techToken", techToken }, { "operation", operation } });
        }
        /// <summary>
        /// Maps the USB window's action names onto server actions: list to usb_list, share and
        /// approve both to usb_approve, request to usb_request, operator_ticket to usb_ticket, and
        /// anything else to usb_stop. The id key is renamed usbId and only the listed fields are
        /// passed through.
        /// </summary>
        private Task<Dictionary<string, object>> UsbCall(
            Dictionary<string, object> value, string room, string token, string tech, string techToken)
        {
            string action = Convert.ToString(value["action"]);
            Dictionary<string, object> operation = new Dictionary<string, object> { { "action",
                action == "list" ? "usb_list" : action == "share" ? "usb_approve" : action == "request" ? "usb_request" : action == "approve" ? "usb_approve" : action == "operator_ticket" ? "usb_ticket" : "usb_stop" } };
            if (value.ContainsKey("id")) operation["usbId"] = value["id"];
            if (value.ContainsKey("bus")) operation["bus"] = value["bus"];
            if (value.ContainsKey("consent")) operation["consent"] = value["consent"];
            foreach (string field in new[] { "deviceName", "deviceFingerprint" })
                if (value.ContainsKey(field)) operation[field] = value[field];
            return CallFor(room, token, tech, techToken, operation);
        }
        /// <summary>
        /// Ends the current generation, halts timers and startup work, and clears the session
        /// fields before any await, so handlers running meanwhile see no room. A second Stop during
        /// cleanup waits on the same Cleanup task instead of starting another. Both return the
        /// generation they ended.
        /// </summary>
        private async Task<int> Stop(bool notify = true)
        {
            int generation = Life.Stop();
            StartupRetry.Stop();
            Poll.Stop(); if (StartupWork != null) StartupWork.Cancel(); State = "stopped"; Who.Visible = false;
            if (Customer) ShowIdNotice("Access stopped");
            else Peer.ReadOnly = false;
            if (Cleanup != null) { UpdateControls(); await Cleanup; return generation; }
            string room = Room, token = Token, tech = TechId, techToken = TechToken;
            Room = Token = Request = null; SavedHistory = false;
            // Companion is cleared before stopping so no other path can reuse the engine being
            // shut down.
            RustDeskProcess engine = Companion; Companion = null;
            Task engineStop = engine == null ? Task.FromResult(0) : engine.StopAsync();
            // Owned windows such as USB and password settings close with the session.
            foreach (Form form in OwnedForms) form.Close();
            Cleanup = FinishStop(engineStop, notify, room, token, tech, techToken);
            UpdateControls();
            try { await Cleanup; } finally { Cleanup = null; UpdateControls(); }
            return generation;
        }
        /// <summary>
        /// Stops the engine and notifies the server at the same time; a failure in either is
        /// logged, not thrown, so Stop always finishes.
        /// </summary>
        private async Task FinishStop(Task engineStop, bool notify, string room, string token, string tech, string techToken)
        {
            Task remote = Task.FromResult(0);
            if (notify && room != null)
                remote = NotifyStop(room, token, tech, techToken);
            try { await Task.WhenAll(engineStop, remote); }
            catch (Exception ex) { Startup.Record("Support cleanup", ex); }
        }
        /// <summary>
        /// Errors are ignored here; the server notice is best effort.
        /// </summary>
        private async Task NotifyStop(string room, string token, string tech, string techToken)
        {
            try { await CallFor(room, token, tech, techToken, new Dictionary<string, object> { { "action", "stop" } }); } catch { }
        }
        /// <summary>
        /// Locking or signing out of Windows stops access with server notice; the work is posted to
        /// the UI thread because SystemEvents may raise on another thread.
        /// </summary>
        private void Session(object sender, SessionSwitchEventArgs e)
        {
            if ((e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionLogoff) && !IsDisposed && !IsClosing)
                BeginInvoke((Action)(async () => { await Stop(true); if (!IsDisposed) Status.Text = "Windows was locked or signed out. Restart support locally when ready."; }));
        }
        /// <summary>
        /// Suspend stops access the same way; support restarts only when the user chooses to.
        /// </summary>
        private void Power(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend && !IsDisposed && !IsClosing)
                BeginInvoke((Action)(async () => { await Stop(true); if (!IsDisposed) Status.Text = "Support stopped for sleep. Restart support locally when ready."; }));
        }
    }
}
