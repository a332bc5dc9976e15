/*
 * Gathers the support-session plumbing. A generation counter lets stale async work detect that it
 * has been superseded, and a customer ID is parsed, with retries, from an engine's text output.
 * The file also checks that the server configuration is complete, probes TCP reachability, offers
 * the startup module chooser and holds a fixed RSA public key in XML form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlnoLix {
/// <summary>
/// Each Begin or Stop raises Generation, so work started under an older number sees Current return
/// false. For example, Begin returns 1, then Stop makes it 2, and Current(1) is now false. After
/// Close, Begin throws.
/// </summary>
sealed class SupportLifecycle{
 internal static bool TechnicianReady(string id,string token,string code){return !string.IsNullOrWhiteSpace(id)&&!string.IsNullOrWhiteSpace(token)&&!string.IsNullOrWhiteSpace(code);}
 internal int Generation{get;private set;}internal bool Paused{get;private set;}internal bool Closing{get;private set;}
 internal int Begin(){if(Closing)throw new InvalidOperationException("Support is closing");Paused=false;return ++Generation;}
 internal int Stop(){Paused=true;return ++Generation;}internal void Close(){Closing=true;Stop();}
 internal bool Current(int generation){return generation==Generation && !Paused && !Closing;}
 /// <summary>
 /// Unpauses only if no Begin or Stop has happened since this generation was issued and the
 /// lifecycle is not closing.
 /// </summary>
 internal bool ResumeAfterCleanup(int generation){if(Closing||generation!=Generation)return false;Paused=false;return true;}
}
static class CustomerIdPolicy{
 /// <summary>
 /// Returns the single ID found in the output. It returns null if the text is blank or longer than
 /// 65536 characters, if no ID is found, or if two different IDs appear.
 /// </summary>
 internal static string Parse(string output){
  if(string.IsNullOrWhiteSpace(output)||output.Length>65536)return null;
  string id=null;
  foreach(var item in output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){
   var line=item.Trim().TrimStart('\uFEFF');
   // A candidate line must start and end with a digit and hold only digits, spaces or tabs. For
   // example, "123 456 789" becomes "123456789" and passes the 6 to 16 digit check, while "ID:
   // 123456" is skipped.
   if(!Regex.IsMatch(line,@"^[0-9][0-9 \t]*[0-9]$"))continue;
   line=line.Replace(" ","").Replace("\t","");
   if(!Regex.IsMatch(line,@"^[0-9]{6,16}$"))continue;
   // The same ID may repeat, but a second, different one makes the output ambiguous.
   if(id!=null&&id!=line)return null;id=line;
  }
  return id;
 }
 /// <summary>
 /// Calls read up to attempts times and waits through delay between tries, though not after the
 /// last one. Cancellation is checked before and after each read. If attempts is 0 or no ID is ever
 /// parsed, it throws TimeoutException.
 /// </summary>
 internal static async Task<string> Read(Func<Task<string>> read,Func<CancellationToken,Task> delay,CancellationToken cancel,int attempts){
  for(int i=0;i<attempts;i++){
   cancel.ThrowIfCancellationRequested();
   var value=Parse(await read());
   cancel.ThrowIfCancellationRequested();
   if(value!=null)return value;
   if(i+1<attempts)await delay(cancel);
  }
  throw new System.TimeoutException("The support engine has not supplied an ID yet. BRADEVIO will retry automatically.");
 }
}

sealed class ServerSetupException:Exception{
 internal ServerSetupException():base("BRADEVIO server setup is incomplete: the AlnoLix hostname and public key have not been saved. Your technician must finish the one-time server setup. This PC needs no login."){}
}

static class SupportServer{
 /// <summary>
 /// Fetches the config through GuestApi and requires configured to be a boolean true, plus
 /// non-blank host and publicKey values. Anything else throws ServerSetupException.
 /// </summary>
 internal static async Task<Dictionary<string,object>> Configuration(CancellationToken cancel){
  var config=await GuestApi.Call(new Dictionary<string,object>{["action"]="config"});
  cancel.ThrowIfCancellationRequested();
  object ready;
  if(!(config.TryGetValue("configured",out ready)&&ready is bool)||!(bool)ready)throw new ServerSetupException();
  object host;object key;
  if(!config.TryGetValue("host",out host)||!config.TryGetValue("publicKey",out key)||string.IsNullOrWhiteSpace(Convert.ToString(host))||string.IsNullOrWhiteSpace(Convert.ToString(key)))
   throw new ServerSetupException();
  return config;
 }
 internal static async Task CheckPort(string host,int port,CancellationToken cancel){
  cancel.ThrowIfCancellationRequested();
  using(var client=new TcpClient()){
   var connect=client.ConnectAsync(host,port);
   // Waits at most 6 seconds. On timeout the socket is closed and the abandoned connect task is
   // observed so its exception is swallowed. Cancellation then wins over the reachability error.
   if(await Task.WhenAny(connect,Task.Delay(6000,cancel))!=connect){client.Close();Observe(connect);cancel.ThrowIfCancellationRequested();throw new Exception("Cannot reach the support server on TCP "+port+". Ask your technician to check DNS and the server firewall.");}
   try{await connect;}catch(SocketException){throw new Exception("Cannot reach the support server on TCP "+port+". Ask your technician to check DNS and the server firewall.");}
   cancel.ThrowIfCancellationRequested();
  }
 }
 private static async void Observe(Task task){try{await task;}catch{}}
}

sealed class ModuleChoice : Form{
 /// <summary>
 /// Customer is true when the customer button closed the dialog with OK, and false for the
 /// technician button.
 /// </summary>
 internal bool Customer,Workspace;
 internal ModuleChoice(){
  Text="AlnoLix";Size=new Size(560,450);MinimumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",12);
  var p=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(25),FlowDirection=FlowDirection.TopDown};Controls.Add(p);
  var footer=Branding.Footer();footer.Dock=DockStyle.Bottom;Controls.Add(footer);Branding.SetIcon(this);
  p.Controls.Add(Branding.Header("Choose your module",450));
  var customer=new Button{Text="Customer — receive support (no login)",Width=450,Height=50};
  var technician=new Button{Text="Technician — provide support",Width=450,Height=50};
  p.Controls.Add(customer);p.Controls.Add(technician);
  var workspace=new Button{Text="Existing company workspace",Width=450,Height=45};p.Controls.Add(workspace);
  // Opens the portal sign-in page through the shell and leaves the dialog open.
  workspace.Click+=(s,e)=>Process.Start(new ProcessStartInfo(DesktopAccount.Portal+"/signin"){UseShellExecute=true});
  customer.Click+=(s,e)=>{Customer=true;DialogResult=DialogResult.OK;};technician.Click+=(s,e)=>{Customer=false;DialogResult=DialogResult.OK;};
  // AutoUpdate is signalled only once the chooser is actually on screen.
  Shown+=(s,e)=>AutoUpdate.SignalReady();
  ConnectTheme.Apply(this);
 }
}

static class UpdateTrust{
 internal const string PublicKey="<RSAKeyValue><Modulus>xBfaa001LHj0S8ObABXaOHiXGDH+pbOFs5Qw2w+5kPQ1L4GjzdxBhIMCysfmr7O0xhgzlyWk+t88brIaWXvAWr7XoAy92qoxh7WZxVqBd6yJUT04jGT8HqRtX/D7SJlEykWQvlKT7egdOMKppfiMUw39pxrU6etEiXBNM7xg7KCcMeTV/r7r9Ocy+vf5d2YQNqUeISTI9jXvdb7AmNHYQ6HYRVXs0Dq6KxzdJmW59ucv1DgZHF8TrbnUK5vKM1C5DbBKQng2A+SNexfYXGYwWSDNQRXstg0WkTegMFQL9uLuPn/lhv21fc4Vadgn/ICWoyie3vKXlma/P3JfpTV1LxV1+i6ssG9NyGE5AX4usxFPqwx8AmX9vlqrgysvmrwcshHX0udl/9DQaSJzxYvRMC7mZNKGlu76Vl3qs7HR2Y7QfH32B2hEcDYTHCrtY9b7Vp7OHyQy1d0j6QYq0hfVzQ0z5RxtzsDCNggBBNAUWHlP5JUHpDECJL06fQxJQ8Kd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
}
