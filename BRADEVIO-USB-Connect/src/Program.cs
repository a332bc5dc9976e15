using System;
using System.Windows.Forms;

namespace AlnoLix {
 /// <summary>
 /// Start of BRADEVIO-USB-Connect.exe: --customer, --technician or --workspace pick the module
 /// (UpdatePolicy.ModuleArgument, ModuleLauncher and the setup pass them); without one,
 /// ModuleChoice asks.
 /// </summary>
 internal static class Program {
  [STAThread]
  static void Main(string[] args){
   Startup.Register();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   AutoUpdate.CustomerMode=Array.IndexOf(args,"--customer")>=0;AutoUpdate.WorkspaceMode=!AutoUpdate.CustomerMode&&Array.IndexOf(args,"--workspace")>=0;
   bool chosen=AutoUpdate.CustomerMode||AutoUpdate.WorkspaceMode||Array.IndexOf(args,"--technician")>=0;
   if(!chosen)using(var choice=new ModuleChoice()){chosen=choice.ShowDialog()==DialogResult.OK;AutoUpdate.CustomerMode=choice.Customer;}
   if(chosen&&!AutoUpdate.OpenInstalled())Open();
   Startup.Record("Application closed");
  }
  static void Open(){
   if(AutoUpdate.WorkspaceMode){
    using(var login=new DesktopLogin()){login.Shown+=(s,e)=>AutoUpdate.SignalReady();if(login.ShowDialog()!=DialogResult.OK)return;
     Startup.Record("Login accepted; opening Home");
     using(var account=login.Account){var home=Workspace(account);if(home!=null)Application.Run(home);try{account.Logout().Wait();}catch(AggregateException){}}}
    return;
   }
   using(var account=new DesktopAccount()){
    if(!AutoUpdate.CustomerMode){
     using(var signIn=new TechnicianSignIn()){signIn.Shown+=(s,e)=>AutoUpdate.SignalReady();if(signIn.ShowDialog()!=DialogResult.OK)return;
      if(signIn.Result.ContainsKey("licenseRequired"))using(var activation=new TechnicianActivation())if(activation.ShowDialog()!=DialogResult.OK)return;}
    }
    Application.Run(new GuestSupport(account,AutoUpdate.CustomerMode));
   }
  }
  /// <summary>
  /// The workspace's window once signed in. The update check runs first, as GuestSupport runs it; a
  /// completed update has handed over to the newer release, which leaves no Home to open (null).
  /// </summary>
  internal static ConnectHome Workspace(DesktopAccount account){using(var updates=new UpdateWindow(account)){updates.ShowDialog();return updates.Updated?null:new ConnectHome(account);}}
 }
}
