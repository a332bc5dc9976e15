/*
 * A dialog takes an approval code, asks the injected Send callback what the code requests, and
 * shows each requested permission as a checkbox. The user then approves or declines, and an
 * approval passes the reply's id on to StartRemote. Review fills the checklist and sets
 * LoadedCode, and Decide only acts on a loaded code. Editing the code box drops the loaded
 * request, so checkboxes from one code cannot be submitted under another. Perform wraps every
 * request: it locks the inputs and writes any exception message into Info.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AlnoLix {
 public sealed class SupportForm:Form{
  /// <summary>
  /// Callback for every request, keyed by "action". The form reads engineReady, requested,
  /// operatorName, message and id from its replies.
  /// </summary>
  readonly Func<Dictionary<string,object>,System.Threading.Tasks.Task<Dictionary<string,object>>> Send;
  /// <summary>
  /// LoadedCode is the code the current checklist belongs to. Null means nothing is loaded, which
  /// keeps Approve and Decline disabled once Perform finishes.
  /// </summary>
  readonly Func<string,System.Threading.Tasks.Task> StartRemote; string LoadedCode;
  /// <summary>
  /// An unrecognized key throws, which aborts Review before LoadedCode is set, so a list with an
  /// unknown permission can never be approved.
  /// </summary>
  static string PermissionLabel(string key){switch(key){case "screen_view":return "View this computer's screen";case "remote_control":return "Control keyboard and mouse";case "file_management":return "Technician file manager: list/search local drives, read small files; confirm each add/delete";case "file_transfer":return "Transfer files";case "privacy_screen":return "Hide this computer's display (privacy screen)";case "block_input":return "Block this computer's keyboard and mouse";default:throw new Exception("Unknown permission. Update the application.");}}
  /// <summary>
  /// Keys is parallel to Permissions.Items: checklist index i corresponds to Keys[i], so requests
  /// carry keys rather than display labels.
  /// </summary>
  readonly TextBox Code=new TextBox(); readonly CheckedListBox Permissions=new CheckedListBox(); readonly Label Info=new Label(); readonly Button Lookup=new Button(),Approve=new Button(),Decline=new Button(),Withdraw=new Button(); readonly List<string> Keys=new List<string>();
  /// <summary>
  /// The rows are, in order: notice, prompt, code box, review button, the checklist taking the
  /// remaining height, action buttons, and status. Withdraw sends cancel_all whether or not a code
  /// is loaded.
  /// </summary>
  public SupportForm(Func<Dictionary<string,object>,System.Threading.Tasks.Task<Dictionary<string,object>>> send,Func<string,System.Threading.Tasks.Task> startRemote){Send=send;StartRemote=startRemote;Text="BRADEVIO — Remote access";Width=740;Height=570;MinimumSize=new Size(650,530);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);TableLayoutPanel c=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),RowCount=7,ColumnCount=1};Controls.Add(c);c.RowStyles.Add(new RowStyle(SizeType.Absolute,75));c.RowStyles.Add(new RowStyle(SizeType.Absolute,25));c.RowStyles.Add(new RowStyle(SizeType.Absolute,35));c.RowStyles.Add(new RowStyle(SizeType.Absolute,45));c.RowStyles.Add(new RowStyle(SizeType.Percent,100));c.RowStyles.Add(new RowStyle(SizeType.Absolute,50));c.RowStyles.Add(new RowStyle(SizeType.Absolute,60));c.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Select permissions, then approve. Next, confirm Start live session. Access lasts up to 10 minutes. Internet USB is a separate connection.",ForeColor=Color.DarkRed},0,0);c.Controls.Add(new Label{Text="Approval code from your technician or admin",AutoSize=true},0,1);Code.Dock=DockStyle.Fill;Code.MaxLength=100;c.Controls.Add(Code,0,2);Lookup.Text="Review code";Lookup.Width=160;Lookup.Height=35;Lookup.Click+=async(a,b)=>await Review();c.Controls.Add(Lookup,0,3);Permissions.Dock=DockStyle.Fill;Permissions.CheckOnClick=true;c.Controls.Add(Permissions,0,4);FlowLayoutPanel d=new FlowLayoutPanel{Dock=DockStyle.Fill};Approve.Text="Approve & continue";Approve.Width=200;Decline.Text="Decline";Decline.Width=100;Withdraw.Text="Withdraw all approvals";Withdraw.Width=205;foreach(Button h in new[]{Approve,Decline,Withdraw}){h.Height=36;d.Controls.Add(h);}c.Controls.Add(d,0,5);Info.Dock=DockStyle.Fill;Info.Text="Customer approval is optional. Codes expire after 15 minutes.";c.Controls.Add(Info,0,6);Approve.Enabled=Decline.Enabled=false;Code.TextChanged+=delegate{LoadedCode=null;Keys.Clear();Permissions.Items.Clear();Approve.Enabled=Decline.Enabled=false;};Approve.Click+=async(a,b)=>await Decide(true);Decline.Click+=async(a,b)=>await Decide(false);Withdraw.Click+=async(a,b)=>await Perform(async()=>{await Send(new Dictionary<string,object>{{"action","cancel_all"}});LoadedCode=null;Info.Text="All pending and approved plans for this computer were cancelled. Any live session stops on its next authorization check.";});}
  /// <summary>
  /// Every input is disabled while a request runs, so requests cannot overlap. The IsDisposed
  /// checks skip UI updates if the form closed during the await.
  /// </summary>
  async System.Threading.Tasks.Task Perform(Func<System.Threading.Tasks.Task> action){Lookup.Enabled=Approve.Enabled=Decline.Enabled=Code.Enabled=Withdraw.Enabled=false;try{await action();}catch(Exception ex){if(!IsDisposed)Info.Text=ex.Message;}finally{if(!IsDisposed){Lookup.Enabled=Withdraw.Enabled=Code.Enabled=true;Approve.Enabled=Decline.Enabled=LoadedCode!=null;}}}
  /// <summary>
  /// State is cleared first, so a failed lookup leaves nothing loaded. The reply must contain
  /// engineReady set to false; a missing or true value throws. LoadedCode is assigned only after
  /// every key has been mapped.
  /// </summary>
  async System.Threading.Tasks.Task Review(){await Perform(async()=>{LoadedCode=null;Keys.Clear();Permissions.Items.Clear();string entered=Code.Text;Dictionary<string,object> result=await Send(new Dictionary<string,object>{{"action","lookup"},{"code",entered}});if(IsDisposed)return;if(!result.ContainsKey("engineReady")||Convert.ToBoolean(result["engineReady"]))throw new Exception("This preview cannot authorize an installed engine. Update the app and obtain a fresh request.");System.Collections.IEnumerable requested=result["requested"] as System.Collections.IEnumerable;if(requested==null)throw new Exception("Invalid permission request");foreach(object item in requested){string key=Convert.ToString(item);string label=PermissionLabel(key);Keys.Add(key);Permissions.Items.Add(label,false);}LoadedCode=entered;Info.Text="Requested by: "+Convert.ToString(result["operatorName"])+". Select only the permissions you want to approve. A second confirmation is required to start a live test.";});}
  /// <summary>
  /// Checked indices are mapped to keys: with checked indices 0 and 2 and Keys [screen_view,
  /// remote_control, file_transfer], the request carries screen_view and file_transfer. Approving
  /// with nothing checked only shows a hint. Declining sends whatever is checked, with consent
  /// false. A successful reply clears LoadedCode so the code cannot be resubmitted; if Send throws,
  /// it stays loaded for a retry.
  /// </summary>
  async System.Threading.Tasks.Task Decide(bool approve){if(LoadedCode==null)return;List<string> selected=new List<string>();foreach(int i in Permissions.CheckedIndices)selected.Add(Keys[i]);if(approve&&selected.Count==0){Info.Text="Select at least one permission, or Decline.";return;}await Perform(async()=>{Dictionary<string,object> result=await Send(new Dictionary<string,object>{{"action",approve?"approve":"decline"},{"code",LoadedCode},{"permissions",selected.ToArray()},{"consent",approve}});LoadedCode=null;if(!IsDisposed){Info.Text=approve?"Plan approved. Confirm the live test separately.":Convert.ToString(result["message"]);if(approve)await StartRemote(Convert.ToString(result["id"]));}});}
 }
}
