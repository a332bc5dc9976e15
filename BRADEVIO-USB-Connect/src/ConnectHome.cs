/*
 * Main window after workspace sign-in: a left column of buttons, each built from a factory that
 * either opens a child window or runs an action, next to a status label. On construction it loads
 * any saved enrollment from a per-user, DPAPI-protected file. It then polls input idleness every
 * second through IdlePolicy. Child windows receive delegates such as ()=>Paused and ()=>Stopped
 * rather than values, so they always read the current state. Import validates a chosen file,
 * stores it protected and replaces Enrollment, and ShowStatus redraws the label whenever that
 * state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlnoLix {
 /// <summary>
 /// The local dashboard after workspace sign-in: opens each workspace window and hands it what it
 /// takes. Paused follows IdlePolicy; Stopped is paused or STOP BRADEVIO ACCESS pressed.
 /// </summary>
 public sealed class ConnectHome : Form {
  /// <summary>
  /// Protect and Unprotect must use the same entropy bytes; with different bytes an existing
  /// enrollment.dat can no longer be read and the constructor falls back to no enrollment.
  /// </summary>
  private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("AlnoLix enrollment v1");
  private static string EnrollmentPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BRADEVIO","USB Connect","enrollment.dat");}}
  /// <summary>
  /// This is the Windows Forms timer, so Tick runs on the UI thread and can update Status directly.
  /// </summary>
  private readonly DesktopAccount Account;private readonly IdlePolicy Idle=new IdlePolicy();private readonly Timer IdleCheck=new Timer{Interval=1000};
  private readonly Label Status=new Label{Dock=DockStyle.Fill,Padding=new Padding(24)};private bool StopPressed;private RustDeskSession Remote;
  internal bool Paused{get{return Idle.Disconnected;}}
  /// <summary>
  /// Stopped is true for an idle disconnect or after the stop button; only Resume clears both.
  /// </summary>
  internal bool Stopped{get{return Paused||StopPressed;}}
  internal Dictionary<string,object> Enrollment{get;private set;}
  public ConnectHome(DesktopAccount account){
   Account=account;Text="AlnoLix — Home";Size=new Size(900,700);MinimumSize=new Size(760,640);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",11);Branding.SetIcon(this);
   var navigation=new FlowLayoutPanel{Dock=DockStyle.Left,Width=270,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(16)};
   Controls.Add(Status);Controls.Add(navigation);
   Add(navigation,"My workspace",()=>new AccountDashboard(Account,()=>Paused));
   // Accounts whose role is "technician" get no customer dashboard entry.
   if(Account.Role!="technician")Add(navigation,"Customer dashboard",()=>new CustomerWorkspace(Account,()=>Paused,StopAccess,RemoteAccess));
   // A factory that returns null makes Add show nothing, which is how action-only entries are
   // written.
   Add(navigation,"Remote access",()=>{RemoteAccess();return null;});
   Add(navigation,"Approve support code",()=>new SupportForm(plan=>Account.Call(new Dictionary<string,object>{{"action","plan"},{"plan",plan}},false),id=>RemoteAccess()));
   Add(navigation,"USB connection",()=>new InternetUsb(Account,()=>Enrollment,()=>Stopped));
   Add(navigation,"Microsoft Remote Desktop",()=>new RdpSetup(()=>!Stopped));
   if(Account.CompanyAdmin)Add(navigation,"Company management",()=>new CompanyWorkspace(Account));
   if(Account.Role=="admin")Add(navigation,"Owner controls",()=>new OwnerSettings(Account));
   Add(navigation,"Diagnostics",()=>new DiagnosticsWindow(Account));
   // When the update window closes after reporting Restarted, Home closes too.
   Add(navigation,"Updates & recovery",()=>{var updates=new UpdateSettings(Account);updates.FormClosed+=(s,e)=>{if(updates.Restarted)Close();};return updates;});
   // Import failures go to the status label instead of a dialog.
   Add(navigation,"Import enrollment file",()=>{using(var open=new OpenFileDialog{Filter="BRADEVIO enrollment (*.json)|*.json"})if(open.ShowDialog(this)==DialogResult.OK)try{Import(open.FileName);ShowStatus();}catch(Exception ex){Status.Text=ex.Message;}return null;});
   // TickCount is cast to uint, which keeps its 32-bit millisecond pattern, matching the uint
   // last-input time that the idle check compares against.
   Add(navigation,"Resume",()=>{Idle.Resume((uint)Environment.TickCount);StopPressed=false;ShowStatus();return null;});
   Add(navigation,"STOP BRADEVIO ACCESS",()=>{StopAccess();return null;});
   Add(navigation,"Sign out",()=>{Close();return null;});
   ConnectTheme.Apply(this);ConnectTheme.StyleNavigation(navigation);
   // A missing file, a failed decrypt, bad JSON or a rejected file all leave Enrollment null,
   // shown as "none".
   try{Enrollment=Read(File.ReadAllBytes(EnrollmentPath));}catch{Enrollment=null;}
   // An input time that cannot be read counts as unreadable input, which IdlePolicy treats as a
   // disconnect.
   IdleCheck.Tick+=(s,e)=>{uint last;bool readable;try{readable=WindowsInput.Read(out last);}catch{readable=false;last=0;}bool paused=Paused;Idle.Check((uint)Environment.TickCount,last,readable);if(Paused!=paused)ShowStatus();};
   // Idle polling begins only once the window is visible, and the timer is disposed with the form.
   Shown+=(s,e)=>{ShowStatus();IdleCheck.Start();};FormClosed+=(s,e)=>IdleCheck.Dispose();
  }
  /// <summary>
  /// The factory runs on every click, so most entries open a fresh window each time; each is shown
  /// owned by Home.
  /// </summary>
  private void Add(FlowLayoutPanel navigation,string text,Func<Form> open){var button=new Button{Text=text,UseMnemonic=false};button.Click+=(s,e)=>{var form=open();if(form!=null)form.Show(this);};navigation.Controls.Add(button);}
  /// <summary>
  /// Only one remote session window exists at a time: it is recreated after it has been disposed
  /// and otherwise brought to front. The completed Task fits callers that expect an asynchronous
  /// callback.
  /// </summary>
  private Task RemoteAccess(){if(Remote==null||Remote.IsDisposed){Remote=new RustDeskSession(Account,()=>Enrollment,()=>Stopped);Remote.Show(this);}else Remote.Activate();return Task.FromResult(0);}
  /// <summary>
  /// Only the flag is set here; sessions notice it through their ()=&gt;Stopped delegate.
  /// </summary>
  private Task<string> StopAccess(){StopPressed=true;ShowStatus();return Task.FromResult("BRADEVIO access stopped. Remote and USB sessions end now. Choose Resume on the local dashboard when ready.");}
  /// <summary>
  /// Reads a BRADEVIO enrollment file (at most 4096 bytes) and keeps it protected for the current
  /// Windows user.
  /// </summary>
  internal void Import(string path){
   // The size is checked before anything is read.
   if(new FileInfo(path).Length>4096)throw new Exception("File too large");
   var enrollment=Parse(File.ReadAllText(path));
   Directory.CreateDirectory(Path.GetDirectoryName(EnrollmentPath));
   // What is stored is the normalized three-field dictionary, not the raw file, encrypted so only
   // the same Windows user can decrypt it.
   File.WriteAllBytes(EnrollmentPath,ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(enrollment)),Entropy,DataProtectionScope.CurrentUser));
   // Enrollment changes only after the write succeeds.
   Enrollment=enrollment;
  }
  /// <summary>
  /// Stored data is passed through Parse again, so it must meet the same rules as an imported file.
  /// </summary>
  private static Dictionary<string,object> Read(byte[] stored){return Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(stored,Entropy,DataProtectionScope.CurrentUser)));}
  private static Dictionary<string,object> Parse(string json){
   var file=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
   if(file==null||!file.ContainsKey("type")||Convert.ToString(file["type"])!="bradevio-enrollment")throw new Exception("Select a BRADEVIO enrollment file, not a connection or sign-in file");
   if(!file.ContainsKey("machineId")||!file.ContainsKey("deviceKey")||string.IsNullOrEmpty(Convert.ToString(file["machineId"]))||string.IsNullOrEmpty(Convert.ToString(file["deviceKey"])))throw new Exception("The enrollment file is incomplete");
   // Only three fields are kept, each converted to a string: a machineId of 42 becomes "42", and
   // any extra keys are dropped.
   return new Dictionary<string,object>{{"type","bradevio-enrollment"},{"machineId",Convert.ToString(file["machineId"])},{"deviceKey",Convert.ToString(file["deviceKey"])}};
  }
  private void ShowStatus(){
   // The timer or a delayed callback may arrive after the form is disposed.
   if(IsDisposed)return;
   var identity=Account.Dashboard==null?null:(Dictionary<string,object>)Account.Dashboard["identity"];
   Status.Text="Signed in as "+(identity==null?"":Convert.ToString(identity["name"]))+" · "+Account.Role+(Account.CompanyAdmin?" · company administrator":"")+"\r\n\r\nThis computer's enrollment: "+(Enrollment==null?"none. Import enrollment file to register this PC.":Convert.ToString(Enrollment["machineId"]))+"\r\n\r\n"+(Paused?"Disconnected after inactivity. Choose Resume to continue.":StopPressed?"BRADEVIO access stopped. Choose Resume when ready.":"Active. Remote and USB access still require approval for each session.");
  }
 }
}
