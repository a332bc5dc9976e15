/*
 * Dialog that shows the installed version and update status, and offers a manual update check or a
 * rollback to the previous release. Both buttons share the Busy flag, which blocks re-entry,
 * disables both buttons and prevents closing. Restarted is set when either path succeeds; it lets
 * the form close and can be read by the caller.
 */
namespace AlnoLix { internal sealed class UpdateSettings : System.Windows.Forms.Form
{ bool Busy; internal bool Restarted;
 readonly System.Windows.Forms.Label Summary=new System.Windows.Forms.Label{Dock=System.Windows.Forms.DockStyle.Fill,Padding=new System.Windows.Forms.Padding(24)};
 readonly System.Windows.Forms.Button Check=new System.Windows.Forms.Button{Text="Check for updates",Height=44,Dock=System.Windows.Forms.DockStyle.Bottom};
 readonly System.Windows.Forms.Button Recover=new System.Windows.Forms.Button{Text="Recover previous verified release",Height=44,Dock=System.Windows.Forms.DockStyle.Bottom};
 internal UpdateSettings(DesktopAccount account){ Text="AlnoLix — updates & recovery";Size=new System.Drawing.Size(620,330);StartPosition=System.Windows.Forms.FormStartPosition.CenterParent;Font=new System.Drawing.Font("Segoe UI",11);
  // Summary is added first so that it fills the space left once the two bottom-docked buttons are
  // placed.
  Controls.Add(Summary);Controls.Add(Recover);Controls.Add(Check);RefreshStatus();
  Check.Click+=(a,b)=>{ if(Busy) return;Busy=true;Check.Enabled=Recover.Enabled=false;try{ using(var w=new UpdateWindow(account)){ w.ShowDialog(this);Restarted=w.Updated; } RefreshStatus();if(Restarted)Close(); }finally{Busy=false;Check.Enabled=Recover.Enabled=true;} };
  // The rollback runs on the thread pool, and the awaits resume on the UI thread, so the Summary
  // update, Logout and Close all run there.
  Recover.Click+=async(a,b)=>{ if(Busy)return; if(System.Windows.Forms.MessageBox.Show("Return to the previous verified release? This signs you out. The replaced release will be held until a newer release is published. Your account data is retained.","Recover AlnoLix",System.Windows.Forms.MessageBoxButtons.OKCancel)!=System.Windows.Forms.DialogResult.OK)return;Busy=true;Check.Enabled=Recover.Enabled=false;try{ Restarted=await System.Threading.Tasks.Task.Run(()=>AutoUpdate.RecoverPrevious()); if(Restarted){await account.Logout().ConfigureAwait(true);Close();}}catch(System.Exception ex){Summary.Text=ex.Message;}finally{Busy=false;Check.Enabled=Recover.Enabled=true;} };
  // The handlers call Close while Busy is still true, so the Restarted exception is what lets
  // those closes go through.
  FormClosing+=(sender,e)=>{if(Busy&&!Restarted)e.Cancel=true;}; }
 void RefreshStatus(){Summary.Text="Installed version: "+typeof(UpdateSettings).Assembly.GetName().Version+"\r\n\r\n"+AutoUpdate.StatusSummary()+"\r\n\r\nUpdates are checked at startup after sign-in. Manual updates and recovery are available only outside support sessions. Older installation folders are retained. The Windows preview remains unsigned by a trusted publisher.";}
} }
