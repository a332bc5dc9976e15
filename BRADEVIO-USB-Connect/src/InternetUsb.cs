/*
 * A Windows Forms window that lets a customer share one local USB device with a technician, or
 * lets a technician attach a device the customer approved, through a TLS relay. Button handlers
 * ask the backend through Call for a ticket, then hand it to Bridge. Bridge starts an elevated
 * helper process through StartDriver, connects to the relay on port 443 and waits for a READY
 * greeting. It then copies bytes both ways between the TLS stream and a loopback socket until one
 * direction ends. Every start captures StopGeneration before awaiting, and StopLocal, reached from
 * the STOP button, the one-second timer, session lock or logoff, suspend and form close,
 * increments it so a ticket arriving late is abandoned and reported stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace AlnoLix {
public sealed class InternetUsb : Form {
    /// <summary>
    /// When GuestCall is set it replaces Account for every backend call. ActionError keeps the
    /// first failure message so that later status updates do not overwrite it. RefreshTicks counts
    /// timer ticks so that guest mode polls the session list on every fifth tick.
    /// </summary>
    DesktopAccount Account; Func<Dictionary<string, object>, Task<Dictionary<string, object>>> GuestCall; bool Customer; string GuestRoom; bool Refreshing; string ActionError; int RefreshTicks;
    readonly DataGridView Grid = new DataGridView();
    readonly Label Status = new Label { Dock = DockStyle.Bottom, Height = 110 };
    readonly Timer Monitor = new Timer { Interval = 1000 };
    /// <summary>
    /// Starting is set by Add's click handler while a Share, Approve or Connect action runs, so a
    /// second one is refused. Running and Cancelled are set by Bridge and StopLocal and are read by
    /// the timer and CheckActive.
    /// </summary>
    Func<Dictionary<string,object>> Enrollment; Func<bool> Stopped; TcpClient Tunnel, Local; TcpListener Listener; volatile bool Running, Cancelled; bool Starting;
    /// <summary>
    /// StopLocal increments StopGeneration on every call. Deadline comes from the ticket, Unlimited
    /// makes the timer skip its expiry check, and ActiveId is the session id that is reported to
    /// the backend when stopping.
    /// </summary>
    int StopGeneration; DateTime Deadline; bool Unlimited; string ActiveId;
    readonly Label Remaining = new Label { Dock = DockStyle.Bottom, Height = 28 };
    readonly DataGridView Devices = new DataGridView();
    /// <summary>
    /// Device enumerator; the constructor uses UsbDevices.Read when none is passed in.
    /// </summary>
    readonly Func<System.Threading.CancellationToken, Task<List<UsbDevice>>> DeviceProbe;
    /// <summary>
    /// Cancelled when the form closes, and passed to every DeviceProbe call.
    /// </summary>
    readonly System.Threading.CancellationTokenSource Lifetime = new System.Threading.CancellationTokenSource();
    /// <summary>
    /// DriverStop and DriverReady are named events shared with the helper process. DriverExpected
    /// marks the period during which the helper exiting counts as a failure.
    /// </summary>
    bool Scanning; EventWaitHandle DriverStop; EventWaitHandle DriverReady; Process Driver; UsbManagedSession DriverSession; string DriverSessionId; bool DriverExpected;
    readonly CheckBox Compatibility = new CheckBox { Text = "Use compatibility driver for this device", AutoSize = true };
    /// <summary>
    /// ApprovedCompatibility is written only after the user confirms a consent dialog, and
    /// StartDriver reads it to set Force.
    /// </summary>
    bool ApprovedCompatibility; Button RequestedApproval;
    public InternetUsb(DesktopAccount a, Func<Dictionary<string,object>> enrollment,Func<bool> stopped,Func<Dictionary<string,object>,Task<Dictionary<string,object>>> guestCall=null,string guestRoom=null,bool guestCustomer=false,Func<System.Threading.CancellationToken,Task<List<UsbDevice>>> deviceProbe=null){
        DeviceProbe = deviceProbe ?? UsbDevices.Read;
        // Without GuestCall the account role decides the customer side; with GuestCall the
        // guestCustomer argument decides it.
        Account=a; GuestCall=guestCall; GuestRoom=guestRoom; Customer=guestCall==null?a.Role=="customer":guestCustomer; Enrollment=enrollment; Stopped=stopped; Text="AlnoLix — USB connection";
        Branding.SetIcon(this);Size=new Size(1050,800);MinimumSize=new Size(800,650);Font=new Font("Segoe UI",10);
        Grid.Dock=DockStyle.Fill;Grid.ReadOnly=true;Grid.AllowUserToAddRows=false;Grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        Grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; Grid.MultiSelect=false;
        foreach(string n in new[]{"Device","USB port","State"}) Grid.Columns.Add(n,n);
        // Only the guest customer gets two rows, with local devices on top and sessions below;
        // every other mode shows the session grid alone in row 0.
        var list=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=Customer&&GuestCall!=null?2:1};
        list.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
        if(Customer&&GuestCall!=null){
            list.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
            Devices.Dock=DockStyle.Fill;Devices.ReadOnly=true;Devices.AllowUserToAddRows=false;
            Devices.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            Devices.SelectionMode=DataGridViewSelectionMode.FullRowSelect;Devices.MultiSelect=false;
            Devices.Columns.Add("Device","USB devices on this customer PC");Devices.Columns.Add("Port","USB port");Devices.Columns.Add("Status","Availability");
            list.Controls.Add(Devices,0,0);
        }
        list.Controls.Add(Grid,0,Customer&&GuestCall!=null?1:0);
        Controls.Add(list);Controls.Add(Status);Controls.Add(Remaining);
        var f=new FlowLayoutPanel{Dock=DockStyle.Top,Height=175,AutoScroll=true};
        f.Controls.Add(new Label{Text=Customer?"Select the USB device you want this technician to use, then choose Share selected USB. Only that device is shared, for up to 60 minutes. Your PC temporarily loses use of it. STOP ends sharing sooner.":"Ask the customer to select and share their USB device. Its name appears below; select it and choose Connect selected USB. No port number needs typing. Sessions last up to 60 minutes from customer approval.",Width=960,Height=65});
        Add(f,"USB setup / devices",()=>{ UsbSetupForm.Open(this,Customer); return Task.FromResult(0); });
        if(Customer&&GuestCall!=null){Add(f,"Refresh my devices",ScanDevices);Add(f,"Share selected USB",ShareSelected);} 
        // A technician using their own account requests a device by machine id and port; the
        // trimmed port text passes through UsbTestPolicy.Bus before it is sent.
        if(!Customer&&GuestCall==null){
            var machine=new TextBox{Width=180};var bus=new TextBox{Width=90};
            f.Controls.Add(new Label{Text="Assigned computer / USB port",Width=210});f.Controls.Add(machine);f.Controls.Add(bus);
            Add(f,"Request USB",async()=>{await Call(new Dictionary<string,object>{{"action","request"},{"machineId",machine.Text},{"bus",UsbTestPolicy.Bus(bus.Text.Trim())}});await RefreshData();});
        }
        if(Customer)f.Controls.Add(Compatibility);
        Add(f,"Refresh sessions",RefreshData);
        // In guest mode the guest room is used as the machine id and Enrollment is not called. The
        // selected row must belong to this machine, and its port must currently hold an available
        // device.
        if(Customer)RequestedApproval=Add(f,"Approve requested device",async()=>{
            if(Running)throw new Exception("Stop the current bridge first");
            var e=GuestCall!=null?new Dictionary<string,object>{{"machineId",GuestRoom},{"deviceKey","guest-local-consent"}}:Enrollment();
            if(e==null)throw new Exception("Enroll this PC first");if(Stopped())throw new Exception("Resume BRADEVIO first");
            var row=Selected();
            if(Convert.ToString(row["machine_id"])!=Convert.ToString(e["machineId"]))throw new Exception("This is not the selected enrolled PC");
            var present=await DeviceProbe(Lifetime.Token);
            var device=present.Find(d=>d.Bus==Convert.ToString(row["bus"]));
            if(device==null||!device.Available)throw new Exception("Requested device is missing or already in use. Refresh the device list.");
            // The checkbox is read before the dialog, so the value the user consented to is the
            // value stored and used.
            bool compatibility=Compatibility.Checked;
            if(MessageBox.Show(this,"Share "+device.Name+" (USB port "+device.Bus+") with this technician for up to 60 minutes? Your PC temporarily loses use of the device."+CompatibilityConsent(compatibility),"AlnoLix — approve USB device",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
            ApprovedCompatibility=compatibility;
            // If StopLocal runs during the approve call, the generation no longer matches; the
            // returned ticket is then stopped on the backend and never bridged.
            int generation=StopGeneration;
            var ticket=await Call(new Dictionary<string,object>{{"action","approve"},{"id",row["id"]},{"deviceKey",e["deviceKey"]},{"consent",true}});
            // The fingerprint and name are added to the ticket because Bridge passes the
            // fingerprint to the customer-side helper.
            ticket["deviceFingerprint"]=device.Fingerprint;
            ticket["deviceName"]=device.Name;
            if(generation != StopGeneration || IsDisposed || Stopped()) {
                NotifyStop(Convert.ToString(ticket["id"]));
                return;
            }
            await Bridge(ticket,generation);
        });
        // Stays hidden until RefreshData finds a session in the pending state.
        if(RequestedApproval!=null)RequestedApproval.Visible=false;
        if(!Customer)Add(f,"Connect selected USB",async()=>{
            if(Running)throw new Exception("Stop current bridge first");
            // Only a row whose state is exactly "approved" can be connected; a missing state key
            // is treated as not ready.
            var row=Selected(); if(!row.ContainsKey("state")||Convert.ToString(row["state"])!="approved")throw new Exception("This USB approval has ended or is not ready. Ask the customer to share the device again, then select the new approved entry.");
            UsbDevices.RequireReceivingReady();
            int generation=StopGeneration;
            var ticket=await Call(new Dictionary<string,object>{{"action","operator_ticket"},{"id",row["id"]}});
            if(generation != StopGeneration || IsDisposed || Stopped()) {
                NotifyStop(Convert.ToString(ticket["id"]));
                return;
            }
            await Bridge(ticket,generation);
        });
        var stop=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48};Controls.Add(stop);
        Add(stop,"STOP USB SESSION",async()=>{
            // ActiveId is captured before StopLocal clears it. With an active bridge, StopLocal
            // already notifies the backend; otherwise the selected row's session is stopped by id,
            // and Selected throws if no row is chosen.
            string active=ActiveId; StopLocal();
            if(active==null){var row=Selected();await Call(new Dictionary<string,object>{{"action","stop"},{"id",row["id"]}});}
            await RefreshData();
        });
        Controls.Add(f);
        Monitor.Tick += async(p,b)=>{
            // Polls only in guest mode while no bridge runs; with the 1000 ms interval that is
            // about every 5 seconds.
            if(GuestCall!=null&&!Running&&++RefreshTicks%5==0)await RefreshData();
            // Shows whole minutes plus the seconds component; for example, 125.4 seconds left
            // gives TotalMinutes 2.09, shown as 2, and Seconds 5, so the text reads "2 min 5 sec".
            Remaining.Text=Running&&!Cancelled?"USB session time remaining: "+Math.Max(0,(int)(Deadline-DateTime.UtcNow).TotalMinutes)+" min "+Math.Max(0,(Deadline-DateTime.UtcNow).Seconds)+" sec":"";
            // The helper exiting while a connection still expects it is treated as a failure, and
            // the reason is read from its report file.
            if (Running && DriverExpected && Driver != null && Driver.HasExited) {
                ActionError = DriverFailure();
                StopLocal();
                Status.Text = ActionError;
            }
            // The expiry check is skipped for unlimited tickets, while an access stop ends the
            // bridge in either case.
            if (Running && (Stopped() || (!Unlimited && DateTime.UtcNow >= Deadline))) { StopLocal(); Status.Text = "Bridge stopped by inactivity, access stop or session expiry. Verify USB unshare/detach."; }
        };
        Monitor.Start();
        Microsoft.Win32.SystemEvents.SessionSwitch+=OnSession;
        Microsoft.Win32.SystemEvents.PowerModeChanged+=OnPower;
        // SystemEvents are static, so the handlers are removed here; otherwise the static events
        // would keep referencing this closed form.
        FormClosed+=(t,b)=>{Microsoft.Win32.SystemEvents.SessionSwitch-=OnSession;Microsoft.Win32.SystemEvents.PowerModeChanged-=OnPower;StopLocal();Lifetime.Cancel();Monitor.Stop();Monitor.Dispose();};
        // The session list and, for the guest customer, the local devices load once the window is
        // visible.
        Shown+=async(u,b)=>{await RefreshData(); if(Customer&&GuestCall!=null)await ScanDevices();};
        ConnectTheme.Apply(this);
    }
    /// <summary>
    /// Locking the workstation or logging off ends any active bridge.
    /// </summary>
    void OnSession(object sender,Microsoft.Win32.SessionSwitchEventArgs e){if(e.Reason==Microsoft.Win32.SessionSwitchReason.SessionLock||e.Reason==Microsoft.Win32.SessionSwitchReason.SessionLogoff)StopLocal();}
    void OnPower(object sender,Microsoft.Win32.PowerModeChangedEventArgs e){if(e.Mode==Microsoft.Win32.PowerModes.Suspend)StopLocal();}
    /// <summary>
    /// Connect-type actions are recognised by their button text, so renaming one of the three
    /// labels removes its Starting guard. A thrown exception sets ActionError only if none is
    /// recorded, and a cancellation shows the generic stopped text instead of its own message.
    /// </summary>
    Button Add(FlowLayoutPanel p,string text,Func<Task> action){
        var b=new Button{Text=text,Width=210,Height=35};
        b.Click+=async(a,c)=>{bool counted=text=="Share selected USB"||text=="Approve requested device"||text=="Connect selected USB";
            if(counted&&Starting){Status.Text="Wait for the current connection to finish stopping.";return;}
            if(counted)Starting=true;
            ActionError=null;b.Enabled=false;try{await action();}catch(Exception ex){if(ActionError==null&&!(ex is OperationCanceledException))ActionError=ex.Message;if(!IsDisposed)Status.Text=ActionError??"USB connection stopped. New customer approval is required to reconnect.";}finally{if(counted)Starting=false;if(!IsDisposed)b.Enabled=true;}
        }; p.Controls.Add(b); return b;
    }
    /// <summary>
    /// A row must be actively selected and not just current; its Tag is the session dictionary
    /// stored by RefreshData.
    /// </summary>
    Dictionary<string,object> Selected(){if(Grid.CurrentRow==null||!Grid.CurrentRow.Selected)throw new Exception("Select a session");return (Dictionary<string,object>)Grid.CurrentRow.Tag;}
    /// <summary>
    /// The guest callback receives the request as it is, while the account path wraps it under
    /// "usb" in a usb_transport action.
    /// </summary>
    Task<Dictionary<string,object>> Call(Dictionary<string,object> v){
        return GuestCall!=null?GuestCall(v):Account.Call(new Dictionary<string,object>{{"action","usb_transport"},{"usb",v}},false);
    }
    /// <summary>
    /// Re-entry is ignored while a refresh is in flight. The previously selected session id is
    /// remembered so the selection survives the grid rebuild.
    /// </summary>
    async Task RefreshData(){if(Refreshing)return;Refreshing=true;try{var r=await Call(new Dictionary<string,object>{{"action","list"}});
            if(IsDisposed)return;
            string selected=Grid.CurrentRow!=null&&Grid.CurrentRow.Selected?Convert.ToString(((Dictionary<string,object>)Grid.CurrentRow.Tag)["id"]):null;
            // Sessions with no device name, or an empty one, are shown as "USB device".
            Grid.Rows.Clear();foreach(Dictionary<string,object> s in (IEnumerable)r["sessions"]){int i=Grid.Rows.Add(s.ContainsKey("device_name")&&!string.IsNullOrEmpty(Convert.ToString(s["device_name"]))?s["device_name"]:"USB device",s["bus"],s["state"]);Grid.Rows[i].Tag=s;}
            if (RequestedApproval!=null) {
                bool pending=false;
                // The approve button is shown only while at least one session is pending.
                foreach (DataGridViewRow pendingRow in Grid.Rows) if (Convert.ToString(((Dictionary<string,object>)pendingRow.Tag)["state"])=="pending") pending=true;
                RequestedApproval.Visible=pending;
            }
            // Selection is cleared so that an action needs an explicit choice, unless the earlier
            // session id is found again below.
            Grid.ClearSelection();Grid.CurrentCell=null;
            if(selected!=null){foreach(DataGridViewRow row in Grid.Rows)if(Convert.ToString(((Dictionary<string,object>)row.Tag)["id"])==selected){Grid.CurrentCell=row.Cells[0];row.Selected=true;break;}}
            // A recorded action error takes priority over the help text, and the status is left
            // alone while a bridge is running.
            if(ActionError!=null){Status.Text=ActionError;return;}
            if(Running)return;
            Status.Text=!Convert.ToBoolean(r["configured"])?"USB relay is not configured. The BRADEVIO owner must finish server setup before Internet USB can connect.":Grid.Rows.Count==0?(Customer?"Select a ready device in the top list and choose Share selected USB. If the list is empty, refresh or open USB setup / devices.":"Waiting for the customer to select and share a USB device. Their selected device will appear here automatically."):(Customer?"Select a local device above to share it. For a request from an older technician app, select the pending session and choose Approve requested device.":"After the customer approves the device and starts sharing, select it and choose Connect selected USB. Windows may ask for administrator approval; BRADEVIO handles the USB connection automatically.");
        }catch(Exception ex){if(!IsDisposed)Status.Text=ex.Message;}finally{Refreshing=false;}}
    /// <summary>
    /// Fire-and-forget stop request; any failure is swallowed so that stopping never throws.
    /// </summary>
    async void NotifyStop(string id){try{await Call(new Dictionary<string,object>{{"action","stop"},{"id",id}});}catch{}}
    /// <summary>
    /// Signals the helper's stop event, invalidates pending starts and marks the bridge cancelled.
    /// ActiveId is cleared before the notify, so repeated calls report the session only once.
    /// Closing the sockets makes pending awaits in Bridge fail and ends the copy loops, and Running
    /// is reset later by Bridge.
    /// </summary>
    void StopLocal(){if(DriverStop!=null){try{DriverStop.Set();}catch{}}StopGeneration++;Cancelled=true;string id=ActiveId;ActiveId=null;if(id!=null)NotifyStop(id);try{if(Listener!=null)Listener.Stop();}catch{}try{if(Local!=null)Local.Close();}catch{}try{if(Tunnel!=null)Tunnel.Close();}catch{}}
    /// <summary>
    /// Throws a cancellation when stopped, or a failure with the report reason when the helper
    /// exited unexpectedly.
    /// </summary>
    void CheckActive(){if(Cancelled||IsDisposed||Stopped())throw new OperationCanceledException("USB session stopped");if(DriverExpected&&Driver!=null&&Driver.HasExited)throw new Exception(DriverFailure());}
    /// <summary>
    /// Disposes a client that is accepted after the accept has already been abandoned.
    /// </summary>
    static async void CloseAccepted(Task<TcpClient> task){try{using(await task){}}catch{}}
    static async void Observe(Task task){try{await task;}catch{}}
    /// <summary>
    /// On timeout the message is recorded only if no earlier error exists, then everything is
    /// stopped so the pending operation ends, and the task is observed so its eventual exception
    /// stays handled. On success the task is awaited again to surface its own exception.
    /// </summary>
    async Task Bounded(Task task,int milliseconds,string message){
        if(await Task.WhenAny(task,Task.Delay(milliseconds))!=task){
            if(ActionError==null)ActionError=message;
            StopLocal();Observe(task);
            throw new TimeoutException(message);}
        await task;CheckActive();
    }
    /// <summary>
    /// Refuses to start while the previous helper is still running. Earlier sessions and events are
    /// disposed, and new random event names are created for every run.
    /// </summary>
    async Task StartDriver(string bus,bool customer,int tcpPort=3240,string fingerprint=null){
        if(!customer)UsbDevices.RequireReceivingReady();
        CheckActive();
        if(Driver!=null&&!Driver.HasExited)throw new Exception("The previous USB connection is still cleaning up. Wait before connecting again.");
        if(DriverSession!=null){DriverSession.Dispose();DriverSession=null;}
        if(DriverStop!=null)DriverStop.Dispose();if(DriverReady!=null)DriverReady.Dispose();
        string name="NFGUSB-"+Guid.NewGuid().ToString("N");
        DriverStop=new EventWaitHandle(false,EventResetMode.ManualReset,name);
        DriverReady=new EventWaitHandle(false,EventResetMode.ManualReset,name+"-ready");
        string driver=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BRADEVIO-USB-Test.exe");
        if(!File.Exists(driver))throw new Exception("Reinstall the complete Windows package.");
        UsbManagedGrant grant;
        using(Process parent=Process.GetCurrentProcess()){
        DriverSessionId=Guid.NewGuid().ToString("N");
        // The customer side must pass a validated fingerprint. ExpiresUtcTicks is the earlier of
        // now plus 60 seconds and the deadline; with 30 minutes left, the helper's grant expires
        // in 60 seconds. Force applies only to a customer who accepted compatibility mode.
        grant=new UsbManagedGrant{Mode=customer?"share":"attach",Bus=UsbTestPolicy.Bus(bus),Fingerprint=customer?DeviceKey(fingerprint):null,TcpPort=UsbTestPolicy.TcpPort(tcpPort.ToString()),StopEvent=name,ReadyEvent=name+"-ready",ParentId=parent.Id,ParentStartUtcTicks=parent.StartTime.ToUniversalTime().Ticks,ExpiresUtcTicks=Math.Min(DateTime.UtcNow.AddSeconds(60).Ticks,Deadline.Ticks),SessionEndsUtcTicks=Deadline.Ticks,SessionId=DriverSessionId,Force=customer&&ApprovedCompatibility};
        DriverSession=new UsbManagedSession(grant);
        // The runas verb requests elevation, which needs UseShellExecute.
        var info=new ProcessStartInfo(driver,DriverSession.Arguments){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
        Status.Text="Preparing the selected USB device. Approve the Windows administrator prompt if it appears; no command-window input is needed.";
        try{Driver=await Task.Run(()=>Process.Start(info));}
        catch(System.ComponentModel.Win32Exception ex){if(ex.NativeErrorCode==1223)throw new Exception("Windows administrator approval was cancelled. Click Connect or Share again when ready.");throw;}
        if(Driver==null)throw new Exception("Windows could not start the USB connection helper.");
        DriverExpected=true;CheckActive();
        // Authorization stops waiting as soon as the predicate reports a stop, disposal or access
        // stop.
        await DriverSession.AuthorizeAsync(Driver,()=>Cancelled||IsDisposed||Stopped());
        CheckActive();}
    }
    string DriverFailure(){
        // Scans the report from its last line backwards and returns the text after the most recent
        // "TEST NOT PASSED:" marker. A missing file or a read error falls back to the generic
        // message.
        try{string path=UsbManagedSession.ReportPath(DriverSessionId);if(File.Exists(path)){string[] lines=File.ReadAllLines(path);for(int i=lines.Length-1;i>=0;i--){int at=lines[i].IndexOf("TEST NOT PASSED:",StringComparison.Ordinal);if(at>=0)return lines[i].Substring(at+"TEST NOT PASSED:".Length).Trim();}}}catch{}
        return "The USB driver could not complete the connection. Open USB setup / devices and check the USB driver. No device connection has been confirmed.";
    }
    /// <summary>
    /// Polls the ready event every 100 ms for up to 30 seconds, checking for a stop on each pass.
    /// </summary>
    async Task WaitForDriverReady(){var clock=Stopwatch.StartNew();while(!DriverReady.WaitOne(0)){CheckActive();if(clock.ElapsedMilliseconds>=30000)throw new TimeoutException("The USB driver did not finish connecting. Open USB setup / devices and check the driver.");await Task.Delay(100);}CheckActive();}
    /// <summary>
    /// Waits up to 25 seconds for the signalled helper to exit and returns false if it is still
    /// running. A nonzero exit code records the report reason only when no error is recorded yet.
    /// </summary>
    async Task<bool> FinishDriver(){
        DriverExpected=false;
        if(DriverSession!=null){DriverSession.Dispose();DriverSession=null;}
        if(Driver==null)return true;
        var stop=Stopwatch.StartNew();while(!Driver.HasExited&&stop.ElapsedMilliseconds<25000)await Task.Delay(100);
        if(!Driver.HasExited)return false;
        if(Driver.ExitCode!=0&&ActionError==null)ActionError=DriverFailure();
        Driver.Dispose();Driver=null;return true;
    }
    /// <summary>
    /// Appended to both consent dialogs when the compatibility box is checked.
    /// </summary>
    static string CompatibilityConsent(bool enabled){
        return enabled?"\r\nCompatibility mode will temporarily replace only this device's local USB driver. Stopping sharing removes the share and requests its normal driver again.":"";
    }
    static string DeviceKey(string key){
        // Accepts exactly 64 lowercase hex characters; null is checked as an empty string and
        // rejected.
        if(!System.Text.RegularExpressions.Regex.IsMatch(key??"","^[a-f0-9]{64}$"))throw new Exception("Invalid selected device identity");
        return key;
    }
    /// <summary>
    /// Clamped to between 1 ms and one hour. A deadline already passed gives 1 ms, so pairing times
    /// out at once, while 90 minutes left gives 3,600,000.
    /// </summary>
    int RemainingMilliseconds(){return Math.Max(1,(int)Math.Min(3600000,(Deadline-DateTime.UtcNow).TotalMilliseconds));}
    /// <summary>
    /// Skipped while a bridge runs, so the list keeps showing the device being shared.
    /// </summary>
    async Task ScanDevices(){
        if(Scanning||IsDisposed||Running)return;
        Scanning=true;Status.Text="Reading connected USB devices…";
        try{
            var entries=await DeviceProbe(Lifetime.Token);
            if(IsDisposed)return;
            Devices.Rows.Clear();
            foreach(UsbDevice device in entries){int i=Devices.Rows.Add(device.Name,device.Bus,device.State);Devices.Rows[i].Tag=device;}
            Devices.ClearSelection();Devices.CurrentCell=null;
            Status.Text=entries.Count==0?"No connected USB devices found. Check the cable, power and manufacturer driver.":"Choose the device by name, then Share selected USB. The port is handled automatically.";
        }catch(Exception ex){if(!IsDisposed){Devices.Rows.Clear();Status.Text=ex.Message;}}
        finally{Scanning=false;}
    }
    /// <summary>
    /// After consent, devices are enumerated again. The same port and fingerprint must still be
    /// present and available, so a device swapped on that port is rejected.
    /// </summary>
    async Task ShareSelected(){
        if(Running||Stopped())throw new Exception("Stop the current USB session or reconnect support first.");
        if(Devices.CurrentRow==null||!Devices.CurrentRow.Selected)throw new Exception("Select the USB device you want to share in the top list.");
        var selected=(UsbDevice)Devices.CurrentRow.Tag;
        if(!selected.Available)throw new Exception("This device is already shared or in use. Stop its existing share first.");
        bool compatibility=Compatibility.Checked;
        if(MessageBox.Show(this,"Share "+selected.Name+" with your approved technician for up to 60 minutes?\r\nUSB port: "+selected.Bus+"\r\nYour PC temporarily loses access to the selected device. You can stop sharing at any time."+CompatibilityConsent(compatibility),"AlnoLix — share selected USB",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;
        ApprovedCompatibility=compatibility;
        int generation=StopGeneration;
        var present=await DeviceProbe(Lifetime.Token);
        var current=present.Find(d=>d.Bus==selected.Bus&&d.Fingerprint==selected.Fingerprint&&d.Available);
        if(current==null)throw new Exception("The selected device changed or was unplugged. Refresh and select it again.");
        // A stop during enumeration returns before any share exists, so nothing needs to be
        // reported.
        if(generation != StopGeneration || IsDisposed || Stopped())return;
        var ticket=await Call(new Dictionary<string,object>{{"action","share"},{"bus",current.Bus},{"deviceName",current.Name},{"deviceFingerprint",current.Fingerprint},{"consent",true}});
        if(generation != StopGeneration || IsDisposed || Stopped()) {
            NotifyStop(Convert.ToString(ticket["id"]));
            return;
        }
        ticket["deviceFingerprint"]=current.Fingerprint;
        ticket["deviceName"]=current.Name;
        // Refreshed first so the new session row appears while the bridge starts.
        await RefreshData();
        await Bridge(ticket,generation);
    }
    /// <summary>
    /// The customer's helper must be running and ready before the relay connects, because Bridge
    /// later connects to its loopback port 3240.
    /// </summary>
    async Task PrepareCustomerDriver(string bus,string fingerprint){
        await StartDriver(bus,true,3240,fingerprint);await WaitForDriverReady();
    }
    async Task Bridge(Dictionary<string,object> ticket,int generation){
        if(generation!=StopGeneration||IsDisposed||Stopped()){NotifyStop(Convert.ToString(ticket["id"]));throw new OperationCanceledException("USB session stopped before connection");}
        // The ticket's side field picks the direction: the customer connects to the local helper,
        // and the technician listens for it.
        Running=true;Cancelled=false;ActiveId=Convert.ToString(ticket["id"]);Unlimited=ticket.ContainsKey("unlimited")&&Convert.ToBoolean(ticket["unlimited"]);bool customer=Convert.ToString(ticket["side"])=="customer";Exception failure=null;
        try{
        // sessionEnds, or expires when it is missing, is in milliseconds since the Unix epoch, and
        // BoundTicketDeadline limits it relative to the current time.
        Deadline=UsbManagedSession.BoundTicketDeadline(new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(ticket.ContainsKey("sessionEnds") ? ticket["sessionEnds"] : ticket["expires"])), DateTime.UtcNow);if(customer)await PrepareCustomerDriver(Convert.ToString(ticket["bus"]),ticket.ContainsKey("deviceFingerprint")?Convert.ToString(ticket["deviceFingerprint"]):null);
        // Only DNS names are accepted, so IP literals are rejected before connecting.
        string host=Convert.ToString(ticket["host"]);if(Uri.CheckHostName(host)!=UriHostNameType.Dns)throw new Exception("Invalid relay DNS hostname");
        Tunnel=new TcpClient();await Bounded(Tunnel.ConnectAsync(host,443),10000,"Relay connection timed out");Tunnel.NoDelay=true;
        using(var tls=new SslStream(Tunnel.GetStream(),false)){
            // Only TLS 1.2 is allowed, no client certificate is sent and certificate revocation is
            // checked.
            await Bounded(tls.AuthenticateAsClientAsync(host,null,System.Security.Authentication.SslProtocols.Tls12,true),10000,"Relay TLS timed out");
            // The hello is a single JSON line carrying only the token.
            byte[] hello=Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"token",ticket["token"]}})+"\n");
            await Bounded(tls.WriteAsync(hello,0,hello.Length),10000,"Relay handshake timed out");
            Status.Text="Waiting for the technician to connect the selected USB. The 60-minute session countdown is shown below.";
            // Reads exactly 6 bytes, looping over partial reads; a zero-byte read means the relay
            // closed. The wait is limited to the remaining session time.
            byte[] greeting=new byte[6];int got=0;var pairingTimer=Stopwatch.StartNew();while(got<6){var readTask=tls.ReadAsync(greeting,got,6-got);await Bounded(readTask,RemainingMilliseconds(),"Pairing timed out");int n=readTask.Result;CheckActive();if(n==0)throw new Exception("Relay closed before pairing");got+=n;}
            if(Encoding.ASCII.GetString(greeting)!="READY\n")throw new Exception("Unexpected relay response");
            CheckActive();
            if(customer){
                // Connects to the server the customer helper opened on loopback port 3240.
                Local=new TcpClient();await Bounded(Local.ConnectAsync(IPAddress.Loopback,3240),10000,"Local USB server did not respond");
                CheckActive();Status.Text="Encrypted USB bridge paired. Waiting for the technician driver to attach the selected device.";
            }else{
                // A loopback port picked by the system is passed to the helper as its TCP port,
                // and the backlog of 1 allows a single attach connection.
                Listener=new TcpListener(IPAddress.Loopback,0);Listener.Start(1);await StartDriver(Convert.ToString(ticket["bus"]),false,((IPEndPoint)Listener.LocalEndpoint).Port);Status.Text="Connecting the customer-approved USB device automatically…";
                // If accept fails or times out, a connection that arrives later is still disposed.
                Task<TcpClient> acceptTask=Listener.AcceptTcpClientAsync();try{await Bounded(acceptTask,30000,"The USB driver did not start attachment. Open USB setup / devices to check the receiving driver.");Local=await acceptTask;}catch{CloseAccepted(acceptTask);throw;}CheckActive();Listener.Stop();
            }
            Local.NoDelay=true;
            var driver=Local.GetStream();
            // Both directions copy with 64 KiB buffers, and both tasks are observed so a failure
            // in either stays handled.
            Task downstream=tls.CopyToAsync(driver,65536);Task upstream=driver.CopyToAsync(tls,65536);
            Observe(downstream);Observe(upstream);
            if(!customer){await WaitForDriverReady();Status.Text="USB device attached to this technician PC. It is ready for the manufacturer driver and diagnostic software.";}
            // The bridge ends when either direction finishes; the finally block then closes the
            // other side through StopLocal.
            await Task.WhenAny(downstream,upstream);
        }}catch(Exception ex){failure=ex;Startup.Record("USB bridge ended",failure);if(!Cancelled&&!(failure is OperationCanceledException)&&ActionError==null)ActionError=failure.Message;
            failure=Cancelled?new OperationCanceledException("USB session stopped",failure):failure;}
        finally{DriverExpected=false;StopLocal();}
        // The helper was signalled through StopLocal, and cleanup waits for it to exit.
        bool cleaned=await FinishDriver();
        Running=false;Tunnel=null;Local=null;Listener=null;
        if(!IsDisposed)Status.Text=ActionError!=null?ActionError:(cleaned?"USB connection ended. Cleanup finished; new customer approval is required to reconnect.":"USB connection stopped. Driver cleanup is still running. Wait before starting another connection; recovery details are saved in Documents/AlnoLix-Test-Reports.");
        // Rethrown with its original stack so Add's handler can report it.
        if(failure!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
}
