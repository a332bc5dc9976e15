using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace AlnoLix{public sealed class AccountDashboard:Form{
 private readonly Label Heading=new Label(); private readonly DataGridView Machines=new DataGridView(); private readonly DataGridView Requests=new DataGridView(); private readonly Label Status=new Label();
 /// <summary>
 /// Paused is asked fresh on every use, so pausing sync elsewhere takes effect at the next tick or
 /// click.
 /// </summary>
 private readonly Func<bool> Paused; private readonly System.Windows.Forms.Timer Poll=new System.Windows.Forms.Timer{Interval=5000}; private readonly DesktopAccount Account; private bool Busy;
 public AccountDashboard(DesktopAccount account,Func<bool> paused){Account=account;Paused=paused;Text="AlnoLix — My workspace";Size=new Size(1000,680);MinimumSize=new Size(780,520);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterParent;
 var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),RowCount=6};Controls.Add(root);root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));root.RowStyles.Add(new RowStyle(SizeType.Absolute,85));root.RowStyles.Add(new RowStyle(SizeType.Absolute,130));root.RowStyles.Add(new RowStyle(SizeType.Percent,50));root.RowStyles.Add(new RowStyle(SizeType.Percent,50));root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
 Heading.Font=new Font("Segoe UI",19,FontStyle.Bold);Heading.Dock=DockStyle.Fill;root.Controls.Add(Heading);
 var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};var web=new Button{Text="Open full web dashboard",Width=230,Height=35};web.Click+=(a,b)=>Account.OpenDashboard();actions.Controls.Add(web);
 var refresh=new Button{Text="Refresh",Width=120,Height=35};refresh.Click+=async(a,b)=>await RefreshData();actions.Controls.Add(refresh);
 var limits=new Button{Text="Computer access limits",Width=220,Height=35};limits.Click+=(a,b)=>{if(Machines.CurrentRow==null){Status.Text="Select a computer first";return;}using(var m=new MachineAccess(Account,Convert.ToString(Machines.CurrentRow.Tag)))m.ShowDialog(this);};actions.Controls.Add(limits);
 // The file dialog comes before the server call, so cancelling it never reactivates anything. The
 // selected row's Tag is read at the click and sent as the machine id, and the enrollment returned by the server is
 // written out as JSON. The grids are refreshed afterwards so the computer's new state shows.
 var reactivate=new Button{Text="Reactivate computer",Width=200,Height=35,Visible=Account.Role=="admin"};reactivate.Click+=async(a,b)=>{try{if(Machines.CurrentRow==null)throw new Exception("Select a revoked computer");var machine=Machines.CurrentRow.Tag;if(MessageBox.Show("Reactivate this computer and issue a new enrollment file? Old credentials and approvals will remain invalid.","Reactivate computer",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;using(var save=new SaveFileDialog{Filter="BRADEVIO enrollment (*.json)|*.json",FileName="BRADEVIO-Reactivated-Enrollment.json"}){if(save.ShowDialog()!=DialogResult.OK)return;var result=await Account.Call(new Dictionary<string,object>{{"action","reactivate_computer"},{"machineId",machine}});File.WriteAllText(save.FileName,new JavaScriptSerializer().Serialize(result["enrollment"]));Status.Text="Saved fresh enrollment. Import it on the intended PC; delete the file after use.";await RefreshData();}}catch(Exception ex){Status.Text=ex.Message;}};actions.Controls.Add(reactivate);root.Controls.Add(actions);
 // Each role sees only its own side of the exchange: customers create codes and technicians claim
 // them. Admins see both.
 var linking=new FlowLayoutPanel{Dock=DockStyle.Fill};var code=new TextBox{Width=440,MaxLength=100};var create=new Button{Text="Create customer access code",Width=250,Height=32,Visible=Account.Role!="technician"};var claim=new Button{Text="Request access with code",Width=250,Height=32,Visible=Account.Role!="customer"};linking.Controls.Add(code);linking.Controls.Add(create);linking.Controls.Add(claim);
 // Only a code starting with CONNECT- is written, so stray text in the box is never saved as a
 // connection file.
 var saveCustomer=new Button{Text="Save connection file",Width=190,Height=32,Visible=Account.Role!="technician"};saveCustomer.Click+=(a,b)=>{try{if(!code.Text.StartsWith("CONNECT-"))throw new Exception("Create a customer connection code first");using(var save=new SaveFileDialog{Filter="BRADEVIO connection (*.json)|*.json",FileName="BRADEVIO-Computer-Connection.json"}){if(save.ShowDialog()!=DialogResult.OK)return;File.WriteAllText(save.FileName,new JavaScriptSerializer().Serialize(new{type="bradevio-computer-connection",version=1,code=code.Text}));}}catch(Exception ex){Status.Text=ex.Message;}};linking.Controls.Add(saveCustomer);
 // Files over 4096 bytes are refused before they are read. Only files whose type is
 // bradevio-computer-connection are accepted, which keeps enrollment and sign-in files out of the
 // code box. A missing key throws, and the exception text is shown in the status line.
 var importConnection=new Button{Text="Import connection file",Width=190,Height=32,Visible=Account.Role!="customer"};importConnection.Click+=(a,b)=>{try{using(var open=new OpenFileDialog{Filter="BRADEVIO connection (*.json)|*.json"}){if(open.ShowDialog()!=DialogResult.OK)return;var info=new FileInfo(open.FileName);if(info.Length>4096)throw new Exception("File too large");var file=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(open.FileName));if(Convert.ToString(file["type"])!="bradevio-computer-connection")throw new Exception("Select a customer connection file, not an enrollment or sign-in file");code.Text=Convert.ToString(file["code"]);Status.Text="Click Request access with code. Customer approval is still required.";}}catch(Exception ex){Status.Text=ex.Message;}};linking.Controls.Add(importConnection);
 root.Controls.Add(linking);
 // Creating a code needs the selected computer's id, and sync must be running.
 create.Click+=async(a,b)=>{try{if(Paused())throw new Exception("Resume sync before using access codes");if(Machines.CurrentRow==null)throw new Exception("Select your enrolled computer first");var r=await Account.Call(new Dictionary<string,object>{{"action","create_connection_code"},{"machineId",Machines.CurrentRow.Tag},{"consent",true}});code.Text=Convert.ToString(r["code"]);Status.Text=Convert.ToString(r["message"]);}catch(Exception ex){Status.Text=ex.Message;}};
 // The code box is cleared and the grids refreshed before the server message is shown, so the
 // message is not overwritten by the refresh's "Updated" text.
 claim.Click+=async(a,b)=>{try{if(Paused())throw new Exception("Resume sync before using access codes");var r=await Account.Call(new Dictionary<string,object>{{"action","claim_connection_code"},{"code",code.Text.Trim()}});code.Clear();await RefreshData();Status.Text=Convert.ToString(r["message"]);}catch(Exception ex){Status.Text=ex.Message;}};
 foreach(var g in new DataGridView[]{Machines,Requests}){g.Dock=DockStyle.Fill;g.ReadOnly=true;g.AllowUserToAddRows=false;g.AllowUserToDeleteRows=false;g.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;g.RowHeadersVisible=false;root.Controls.Add(g);} 
 Machines.Columns.Add("name","Computers you can access");Machines.Columns.Add("shop","Shop");Machines.Columns.Add("seen","Last sync (UTC)");Machines.Columns.Add("devices","Reported USB devices");Machines.Columns.Add("state","Connection state");
 Requests.Columns.Add("title","Your support requests");Requests.Columns.Add("status","Status");Requests.Columns.Add("priority","Priority");Status.Dock=DockStyle.Fill;root.Controls.Add(Status);
 // Polling starts only after the first refresh has been awaited. It is stopped and disposed on
 // close so no tick runs against a closed form.
 Shown+=async(a,b)=>{await RefreshData();Poll.Start();};Poll.Tick+=async(a,b)=>await RefreshData();FormClosed+=(a,b)=>{Poll.Stop();Poll.Dispose();};}
 /// <summary>
 /// Busy drops a tick or click while an earlier refresh is still awaiting, so two refreshes never
 /// rebuild the grids at once. IsDisposed and Paused are checked again after the await because the
 /// window may close or sync may pause while the call runs, and the grids must then stay as they
 /// are. last_seen is read as milliseconds since the Unix epoch in UTC, so 86400000 shows as
 /// 1970-01-02. Any nonzero revoked value shows as Revoked. Each row's Tag keeps the machine id for
 /// the buttons that act on the selected computer, and that computer stays selected across a rebuild. On a failed refresh both grids are emptied so
 /// stale rows are not shown.
 /// </summary>
 async System.Threading.Tasks.Task RefreshData(){if(Busy||IsDisposed)return;if(Paused()){Machines.Rows.Clear();Requests.Rows.Clear();Status.Text="Disconnected after inactivity. Close this window and resume from the local dashboard.";return;}Busy=true;try{await Account.Refresh();if(IsDisposed||Paused())return;var d=Account.Dashboard;var selected=Machines.CurrentRow==null?null:Machines.CurrentRow.Tag;Heading.Text=Convert.ToString(((Dictionary<string,object>)d["identity"])["name"])+" · "+Account.Role+" dashboard";Machines.Rows.Clear();Requests.Rows.Clear();foreach(Dictionary<string,object> m in (System.Collections.IEnumerable)d["machines"]){int r=Machines.Rows.Add(m["name"],m["shop"],m["last_seen"]==null?"Never":new DateTime(1970,1,1).AddMilliseconds(Convert.ToDouble(m["last_seen"])).ToString("g"),m.ContainsKey("inventory")?Convert.ToString(m["inventory"]):"[]",Convert.ToInt32(m["revoked"])!=0?"Revoked":"Active");Machines.Rows[r].Tag=m["id"];if(Equals(m["id"],selected))Machines.CurrentCell=Machines.Rows[r].Cells[0];}foreach(Dictionary<string,object> r in (System.Collections.IEnumerable)d["requests"])Requests.Rows.Add(r["title"],r["status"],r["priority"]);Status.Text="Updated "+DateTime.Now.ToString("T")+". Permissions are checked by the server; use the web dashboard for management actions.";}catch(Exception ex){if(!IsDisposed){Machines.Rows.Clear();Requests.Rows.Clear();Status.Text=ex.Message;}}finally{Busy=false;}}}}
