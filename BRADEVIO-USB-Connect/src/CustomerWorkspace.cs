/*
 * Shows the signed-in account's computers in a grid and lets the user issue a support code for the
 * selected one, run the caller's remote-access and stop-access delegates, or open the history and
 * company dialogs. Data comes from Account.Refresh and Account.Dashboard["machines"]. After a
 * first load when the form is shown, a five-second timer repeats RefreshData. The Busy flag keeps
 * refreshes from overlapping, and the paused delegate is checked before every refresh and before
 * any code is requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections;

namespace AlnoLix {
public sealed class CustomerWorkspace : Form {
 /// <summary>
 /// Busy is set for the whole of RefreshData, so a timer tick that fires while a refresh is still
 /// awaiting returns at once.
 /// </summary>
 readonly DesktopAccount Account; readonly Func<bool> Paused; readonly Func<Task<string>> StopAccess; bool Busy;
 readonly DataGridView Computers=new DataGridView(); readonly TextBox Code=new TextBox{ReadOnly=true,Width=650};
 readonly Label Status=new Label{Dock=DockStyle.Fill}; readonly System.Windows.Forms.Timer Poll=new System.Windows.Forms.Timer{Interval=5000};
 readonly Button Create=new Button(); readonly Button Company=new Button{Text="Company management",Width=210,Height=38};
 /// <summary>
 /// The owner supplies the three delegates; this form only calls them and shows their result or
 /// exception message in Status.
 /// </summary>
 public CustomerWorkspace(DesktopAccount account,Func<bool> paused,Func<Task<string>> stopAccess,Func<Task> remoteAccess){Account=account;Paused=paused;StopAccess=stopAccess;
  Text="AlnoLix — Customer dashboard";Size=new Size(1050,720);Font=new Font("Segoe UI",11);StartPosition=FormStartPosition.CenterParent;MinimumSize=new Size(950,720);
  // There are five rows: header, grid (taking the leftover height), code box, button strip and
  // status. Controls must be added in that order to land in the right row.
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(25),RowCount=5};root.RowStyles.Add(new RowStyle(SizeType.Absolute,110));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));root.RowStyles.Add(new RowStyle(SizeType.Absolute,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,100));Controls.Add(root);
  root.Controls.Add(new Label{Text="Your computers. Your control.\r\n1. Select your computer.  2. Share a support code.  3. Approve requested permissions locally.\r\nOnly approved sessions can access your computer.\r\nDeveloped by Contoso Labs.",Dock=DockStyle.Fill});
  // RefreshData stores the machine id in each row's Tag; code requests and selection restore read
  // it from there.
  Computers.Dock=DockStyle.Fill;Computers.ReadOnly=true;Computers.AllowUserToAddRows=false;Computers.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;Computers.Columns.Add("name","My computer");Computers.Columns.Add("shop","My shop");Computers.Columns.Add("state","Enrollment");Computers.Columns.Add("devices","Detected USB entries");root.Controls.Add(Computers);root.Controls.Add(Code);
  // The paused and no-selection checks throw, so the one catch puts their message in Status.
  // Cancelling the prompt returns with nothing changed. The "code" entry of the reply goes into
  // the read-only box.
  var b=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};Create.Text="Share support code";Create.Width=210;Create.Height=38;Create.Click+=async(_,__)=>{try{if(Paused())throw new Exception("Resume BRADEVIO before requesting support");if(Computers.CurrentRow==null)throw new Exception("Add and select your computer first");if(MessageBox.Show("Share a five-minute code with your intended operator? You still approve the live session locally.","Request support",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;var r=await Account.Call(new Dictionary<string,object>{{"action","create_connection_code"},{"machineId",Computers.CurrentRow.Tag},{"consent",true}}, false);Code.Text=Convert.ToString(r["code"]);Status.Text="Share this code privately. It assigns support; it does not start USB forwarding.";}catch(Exception ex){Status.Text=ex.Message;}};b.Controls.Add(Create);
  var remote=new Button{Text="Remote access",Width=210,Height=38};remote.Click+=async(_,__)=>{try{await remoteAccess();}catch(Exception ex){Status.Text=ex.Message;}};b.Controls.Add(remote);
  // The button stays disabled during the await so repeated clicks cannot start a second stop;
  // finally re-enables it even when the call throws.
  var stop=new Button{Text="STOP BRADEVIO ACCESS",Width=230,Height=38,BackColor=System.Drawing.Color.MistyRose};stop.Click+=async(_,__)=>{stop.Enabled=false;Code.Clear();try{Status.Text=await StopAccess();}catch(Exception ex){Status.Text=ex.Message;}finally{stop.Enabled=true;}};b.Controls.Add(stop);
  var history=new Button{Text="Session history",Width=190,Height=38};history.Click+=(_,__)=>{using(var f=new SessionHistory(Account))f.ShowDialog(this);};b.Controls.Add(history);
  // "Computer settings" only closes this form. The Company button's visibility follows
  // CompanyAdmin here and again on every refresh.
  var settings=new Button{Text="Computer settings",Width=210,Height=38};settings.Click+=(_,__)=>Close();b.Controls.Add(settings);Company.Visible=Account.CompanyAdmin;Company.Click+=(_,__)=>{using(var f=new CompanyWorkspace(Account))f.ShowDialog(this);};b.Controls.Add(Company);root.Controls.Add(b);root.Controls.Add(Status);ConnectTheme.Apply(this);
  // RefreshData handles its own errors, so polling still starts after a failed first load.
  // FormClosed stops and disposes the timer so ticks never reach a closed form.
  Shown+=async(_,__)=>{try{await RefreshData();Poll.Start();}catch{}};Poll.Tick+=async(_,__)=>{try{await RefreshData();}catch{}};FormClosed+=(_,__)=>{Poll.Stop();Poll.Dispose();};
 }
 /// <summary>
 /// The selected id is captured before the grid is cleared, then restored by matching ids, so
 /// polling keeps the user's choice. "inventory" is a JSON array string; only its length is shown,
 /// so "[1,2]" gives 2. A revoked value of 0 shows Active, and any other value shows Revoked.
 /// IsDisposed is rechecked after the await because the form may have closed. The hint appears only
 /// when both the code box and Status are empty. Any error empties the grid and hides or disables
 /// the admin and code buttons.
 /// </summary>
 async Task RefreshData(){if(Busy||IsDisposed)return;Busy=true;try{if(Paused())throw new Exception("Disconnected after inactivity; resume from local controls.");await Account.Refresh();if(IsDisposed)return;Company.Visible=Account.CompanyAdmin;Create.Enabled=Account.HasFeature("access_codes");string selected=Computers.CurrentRow==null?null:Convert.ToString(Computers.CurrentRow.Tag);Computers.Rows.Clear();foreach(Dictionary<string,object> m in (IEnumerable)Account.Dashboard["machines"]){var inventory=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<object[]>(Convert.ToString(m["inventory"]));int i=Computers.Rows.Add(m["name"],m["shop"],Convert.ToInt32(m["revoked"])==0?"Active":"Revoked — ask admin",inventory.Length);Computers.Rows[i].Tag=m["id"];if(Convert.ToString(m["id"])==selected)Computers.CurrentCell=Computers.Rows[i].Cells[0];}if(Code.Text.Length==0&&Status.Text.Length==0)Status.Text="Only your own computers are shown. Computer settings contains enrollment and USB setup.";
  }catch(Exception ex){if(!IsDisposed){Computers.Rows.Clear();Company.Visible=false;Create.Enabled=false;Status.Text=ex.Message;}}finally{Busy=false;}}
}
}
