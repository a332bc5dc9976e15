/*
 * Coordinates an attended remote-access session between a customer and a technician: it calls the
 * account's server and starts a local remote-desktop process. The constructor builds the session
 * grid, the request picker and buttons that depend on the role, and every button runs through Add,
 * which uses the Busy flag to keep actions from overlapping. A customer first opens the companion
 * without a peer, then posts approval with its own peer ID. A technician checks that the session
 * is approved and launches against the peer ID the server returns. Two timers poll the server and
 * watch liveness, and End tears everything down, bumping Generation so any launch still waiting on
 * the server aborts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
namespace AlnoLix {
 public sealed class RustDeskSession:Form{
  /// <summary>
  /// Enrollment supplies the registered-PC record whose machineId and deviceKey are read later.
  /// Stopped is checked before each button action and on every watchdog tick.
  /// </summary>
  readonly DesktopAccount Account;readonly Func<Dictionary<string,object>> Enrollment;readonly Func<bool> Stopped;
  readonly RustDeskProcess Engine=new RustDeskProcess();
  readonly DataGridView Grid=new DataGridView();readonly Label Status=new Label{Dock=DockStyle.Bottom,Height=100},Connection=new Label{Dock=DockStyle.Top,Height=40,Text="Disconnected",BackColor=Color.FromArgb(226,243,240),Padding=new Padding(8)};readonly ComboBox Requests=new ComboBox{Width=560,DropDownStyle=ComboBoxStyle.DropDownList};readonly Label Banner=new Label{Width=920,Height=60};readonly TextBox Peer=new TextBox{Width=180};
  /// <summary>
  /// Busy is shared by button actions and Poll ticks so that only one server sequence runs at a
  /// time. Generation is read before an await and compared after it to detect an End that happened
  /// in between. LastOk feeds the 15-second watchdog, and Started opens the 8-second grace period
  /// before Engine.Active is checked.
  /// </summary>
  readonly Timer Poll=new Timer{Interval=3000}, Watch=new Timer{Interval=1000};string ActiveId;bool Busy,Launched;int Generation;DateTime LastOk,Started;
  /// <summary>
  /// ToString returns Label so the drop-down list shows the readable text while Id travels with the
  /// item.
  /// </summary>
  sealed class RequestChoice{public string Id,Label;public override string ToString(){return Label;}}
  public RustDeskSession(DesktopAccount a,Func<Dictionary<string,object>> enrollment,Func<bool> stopped){Account=a;Enrollment=enrollment;Stopped=stopped;Text="AlnoLix — Remote access";Size=new Size(1000,700);Font=new Font("Segoe UI",10);Grid.Dock=DockStyle.Fill;Grid.ReadOnly=true;Grid.AllowUserToAddRows=false;Grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;Grid.MultiSelect=false;Grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
   foreach(string c in new[]{"Customer","Technician","Computer","Started","Status"})Grid.Columns.Add(c,c);Controls.Add(Grid);Controls.Add(Status);
   var p=new FlowLayoutPanel{Dock=DockStyle.Top,Height=310,AutoScroll=true};
   p.Controls.Add(new Label{Width=920,Height=65,Text="AlnoLix screen + keyboard/mouse. Customer must also click Accept inside AlnoLix and verify the technician. Keep this BRADEVIO window open. Do not install AlnoLix as a service or approve elevation; elevated/UAC control is outside this attended preview."});
   // Only non-customer roles get the picker and the request button; the button sends the selected
   // request's id and then reloads the lists.
   if(Account.Role!="customer"){p.Controls.Add(new Label{Text="Assigned customer",Width=160});p.Controls.Add(Requests);Add(p,"Request remote access",async()=>{RequestChoice choice=Requests.SelectedItem as RequestChoice;if(choice==null)throw new Exception("No assigned customer selected. Assign a request in the website first.");await Call(new Dictionary<string,object>{{"action","request"},{"requestId",choice.Id}});await RefreshSessions();});}
   Add(p,"Refresh",RefreshSessions);p.Controls.Add(Banner);
   // Connection follows the selected row only while no session is active, so browsing rows never
   // overwrites the status of a live session.
   Grid.SelectionChanged+=delegate{if(Grid.CurrentRow!=null&&Grid.CurrentRow.Tag!=null){var row=(Dictionary<string,object>)Grid.CurrentRow.Tag;if(ActiveId==null)Connection.Text=SessionStatusPolicy.Describe(Convert.ToString(row["state"]),false);Banner.Text="Technician: "+row["technician_name"]+" | Customer: "+row["customer_name"]+"\nScreen + keyboard/mouse only. Accept the intended technician in AlnoLix. STOP ends access.";}};
   if(Account.Role=="customer"){
    // The selected row must match the enrolled machineId and be pending. ActiveId is set before
    // Launch so that a failure runs End, which clears it again and notifies the server to stop.
    Add(p,"1. Open support window",async()=>{if(ActiveId!=null)throw new Exception("Stop the current session first");var row=Selected();var e=Enrollment();if(e==null||Convert.ToString(row["machine_id"])!=Convert.ToString(e["machineId"])||Convert.ToString(row["state"])!="pending")throw new Exception("Choose a pending request for this registered PC");if(MessageBox.Show("Allow attended screen viewing and keyboard/mouse control for this request? Verify the technician in AlnoLix before clicking Accept. File transfer and terminal access are disabled by the launch configuration.","Customer approval",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;ActiveId=Convert.ToString(row["id"]);Connection.Text=SessionStatusPolicy.Describe("pending",false);try{await Launch(null);Status.Text="AlnoLix opened. Copy Your ID into the box below, then choose 2. Approve technician. Accept only your technician in AlnoLix.";}catch{End();throw;}});
    p.Controls.Add(new Label{Text="Customer AlnoLix ID",Width=175});p.Controls.Add(Peer);
    // Spaces are stripped before the text is normalised with RustDeskProcess.Peer.
    Add(p,"Paste customer ID",()=>{Peer.Text=RustDeskProcess.Peer(Clipboard.GetText().Replace(" ","").Trim());return Task.FromResult(0);});
    // Requires a launched companion and an active id, then sends the typed peer ID, the
    // enrollment's deviceKey and explicit consent.
    Add(p,"2. Approve technician",async()=>{if(!Launched||ActiveId==null)throw new Exception("Open the customer AlnoLix window first");var e=Enrollment();await Call(new Dictionary<string,object>{{"action","approve"},{"id",ActiveId},{"peerId",RustDeskProcess.Peer(Peer.Text.Replace(" ",""))},{"deviceKey",e["deviceKey"]},{"consent",true}});Connection.Text=SessionStatusPolicy.Describe("approved",Launched);Status.Text="Approval saved. Verify your technician, then click Accept in AlnoLix.";});
   }else Add(p,"Connect to customer",async()=>{if(ActiveId!=null)throw new Exception("Stop the current session first");var row=Selected();if(Convert.ToString(row["state"])!="approved")throw new Exception("Wait for customer approval before connecting.");ActiveId=Convert.ToString(row["id"]);var generation=Generation;LastOk=DateTime.UtcNow;try{var r=await Call(new Dictionary<string,object>{{"action","status"},{"id",ActiveId}});if(generation!=Generation||ActiveId==null||IsDisposed)throw new Exception("Launch cancelled");if(Convert.ToBoolean(r["customer"])||Convert.ToString(r["state"])!="approved")throw new Exception("Wait for customer approval");await Launch(RustDeskProcess.Peer(Convert.ToString(r["peerId"])));Connection.Text=SessionStatusPolicy.Describe("approved",Launched);Status.Text="AlnoLix launched. Wait for the customer to accept. Keep BRADEVIO open.";}catch{End();throw;}});
   // With no active session, STOP targets the selected row's id so the server still ends it. With
   // an active session, End notifies using ActiveId itself, so the stop is not sent twice.
   var stop=new Button{Text="STOP REMOTE ACCESS",Width=200,Height=40,BackColor=Color.Firebrick,ForeColor=Color.White};stop.Click+=delegate{string stopping=ActiveId==null&&Grid.CurrentRow!=null&&Grid.CurrentRow.Tag!=null?Convert.ToString(((Dictionary<string,object>)Grid.CurrentRow.Tag)["id"]):null;End();if(stopping!=null)NotifyStop(stopping);Status.Text="AlnoLix stopped. Fresh approval is required.";};stop.Dock=DockStyle.Bottom;Controls.Add(stop);Controls.Add(p);Controls.Add(Connection);
   // Fires every 3 seconds and skips the tick while Busy. When idle, it only reloads the lists.
   Poll.Tick+=async delegate{if(Busy)return;if(ActiveId==null){Busy=true;try{await RefreshSessions();}finally{Busy=false;}return;}
    // Any state other than pending or approved, or a failed call, ends the session; a good status
    // refreshes LastOk for the watchdog.
    Busy=true;try{var s=await Call(new Dictionary<string,object>{{"action","status"},{"id",ActiveId}});var state=Convert.ToString(s["state"]);if(state!="pending"&&state!="approved")throw new Exception("Session ended");LastOk=DateTime.UtcNow;Connection.Text=SessionStatusPolicy.Describe(state,Launched);}catch(Exception ex){Startup.Record("Remote access ended",ex);End();Status.Text="Session ended or connection lost. Request fresh approval.";}finally{Busy=false;}};
   // Fires every second. It ends the session if access is stopped, if more than 15 seconds pass
   // without LastOk being refreshed, or if the launch is over 8 seconds old and the engine is
   // inactive. For example, launched at t=0 with the engine gone at t=9 leads to End.
   Watch.Tick+=delegate{if(ActiveId==null)return;try{if(Stopped()||DateTime.UtcNow-LastOk>TimeSpan.FromSeconds(15)||(Launched&&DateTime.UtcNow-Started>TimeSpan.FromSeconds(8)&&!Engine.Active))End();}catch{End();}};
   // The SystemEvents events are static, so the handlers are removed on FormClosed; otherwise they
   // would keep this form referenced after it closes.
   Shown+=async delegate{await RefreshSessions();};Poll.Start();Watch.Start();FormClosed+=delegate{End();Poll.Dispose();Watch.Dispose();Microsoft.Win32.SystemEvents.SessionSwitch-=Session;Microsoft.Win32.SystemEvents.PowerModeChanged-=Power;};Microsoft.Win32.SystemEvents.SessionSwitch+=Session;Microsoft.Win32.SystemEvents.PowerModeChanged+=Power;
  }
  /// <summary>
  /// Locking the workstation or logging off ends the session.
  /// </summary>
  void Session(object sender,Microsoft.Win32.SessionSwitchEventArgs e){if(e.Reason==Microsoft.Win32.SessionSwitchReason.SessionLock||e.Reason==Microsoft.Win32.SessionSwitchReason.SessionLogoff)End();}
  /// <summary>
  /// Suspending the machine ends the session.
  /// </summary>
  void Power(object sender,Microsoft.Win32.PowerModeChangedEventArgs e){if(e.Mode==Microsoft.Win32.PowerModes.Suspend)End();}
  /// <summary>
  /// If End runs while the config call is pending, Generation has changed and the launch throws
  /// instead of starting the engine. Started and LastOk are set after the start so the 8-second
  /// grace period begins at launch.
  /// </summary>
  async Task Launch(string peer){int generation=Generation;LastOk=DateTime.UtcNow;var c=await Call(new Dictionary<string,object>{{"action","config"}});if(generation!=Generation||Stopped()||IsDisposed)throw new Exception("Launch cancelled");if(!Convert.ToBoolean(c["configured"]))throw new Exception("Owner must configure the AlnoLix server at the BRADEVIO AlnoLix page");Engine.Start(Convert.ToString(c["host"]),Convert.ToString(c["publicKey"]),peer,false);Launched=true;Started=LastOk=DateTime.UtcNow;}
  /// <summary>
  /// Clicks are dropped while another action is Busy. LastOk is reset at the click so a slow call
  /// does not trip the watchdog, and errors go to Status instead of escaping the async handler.
  /// </summary>
  void Add(FlowLayoutPanel p,string title,Func<Task> action){var b=new Button{Text=title,Width=220,Height=38};b.Click+=async delegate{if(Busy)return;Busy=true;LastOk=DateTime.UtcNow;try{if(Stopped())throw new Exception("BRADEVIO access is stopped. Sign in again before starting support.");await action();}catch(Exception ex){if(!IsDisposed)Status.Text=ex.Message;}finally{Busy=false;}};p.Controls.Add(b);}
  /// <summary>
  /// Throws when no row is current; rows are always added with their session dictionary in Tag.
  /// </summary>
  Dictionary<string,object> Selected(){if(Grid.CurrentRow==null)throw new Exception("Select a request");return(Dictionary<string,object>)Grid.CurrentRow.Tag;}
  /// <summary>
  /// Nests each request under a "rustdesk" key of an outer "rustdesk" action sent through the
  /// account.
  /// </summary>
  Task<Dictionary<string,object>> Call(Dictionary<string,object> v){return Account.Call(new Dictionary<string,object>{{"action","rustdesk"},{"rustdesk",v}},false);}
  /// <summary>
  /// Remembers the selected request by id across the rebuild, falling back to the first item when
  /// that id is gone.
  /// </summary>
  async Task RefreshSessions(){try{var r=await Call(new Dictionary<string,object>{{"action","list"}});if(IsDisposed)return;var selectedId=Grid.CurrentRow!=null&&Grid.CurrentRow.Tag!=null?Convert.ToString(((Dictionary<string,object>)Grid.CurrentRow.Tag)["id"]):null;var previousRequest=Requests.SelectedItem as RequestChoice;Requests.Items.Clear();foreach(var q in(System.Collections.IEnumerable)r["requests"]){var item=(Dictionary<string,object>)q;Requests.Items.Add(new RequestChoice{Id=Convert.ToString(item["id"]),Label=item["customer_name"]+" — "+item["computer_name"]+" — "+item["title"]});if(previousRequest!=null&&previousRequest.Id==Convert.ToString(item["id"]))Requests.SelectedItem=Requests.Items[Requests.Items.Count-1];}if(Requests.SelectedIndex<0&&Requests.Items.Count>0)Requests.SelectedIndex=0;
        // created is read as milliseconds since the Unix epoch; for example, 86400000 becomes 2
        // Jan 1970 00:00 UTC, shown in local short "g" format. The row whose id matches the
        // earlier selection becomes current again.
        Grid.Rows.Clear();foreach(var x in(System.Collections.IEnumerable)r["sessions"]){var d=(Dictionary<string,object>)x;string start=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(d["created"])).ToLocalTime().ToString("g");int i=Grid.Rows.Add(d["customer_name"],d["technician_name"],d["computer_name"],start,d["status_detail"]);Grid.Rows[i].Tag=d;if(Convert.ToString(d["id"])==selectedId)Grid.CurrentCell=Grid.Rows[i].Cells[0];}
        if(Grid.CurrentRow!=null&&Grid.CurrentRow.Tag!=null){var b=(Dictionary<string,object>)Grid.CurrentRow.Tag;Banner.Text="Technician: "+b["technician_name"]+" | Customer: "+b["customer_name"]+"\nScreen + keyboard/mouse only. Accept the intended technician in AlnoLix.";}else Banner.Text="No recent sessions. Request remote access to begin.";Status.Text="Account: signed in | Server: "+(Convert.ToBoolean(r["configured"])?"configured (connection not tested)":"owner setup needed")+" | Companion: "+(Launched?"open":"not open")+"\n"+(ActiveId!=null?"Keep BRADEVIO open. No fixed session duration. Customer acceptance is required in AlnoLix.":"Choose a request above. Recent sessions and their status appear below.");}catch(Exception ex){if(!IsDisposed)Status.Text=ex.Message;}}
  /// <summary>
  /// Calls from another thread are marshalled to the UI thread first, and failures of BeginInvoke
  /// are ignored. ActiveId is copied and cleared before NotifyStop, so a repeated End sends no
  /// second stop.
  /// </summary>
  void End(){if(InvokeRequired){try{BeginInvoke(new Action(End));}catch{}return;}Generation++;Engine.Dispose();Launched=false;string id=ActiveId;ActiveId=null;if(!IsDisposed){Connection.Text=SessionStatusPolicy.Describe("stopped",false);Status.Text="AlnoLix stopped. Fresh approval is required.";}if(id!=null)NotifyStop(id);}
  /// <summary>
  /// Fire-and-forget: a failed stop call is swallowed so teardown never waits on or fails because
  /// of the server.
  /// </summary>
  async void NotifyStop(string id){try{await Call(new Dictionary<string,object>{{"action","stop"},{"id",id}});}catch{}}
 }
}
