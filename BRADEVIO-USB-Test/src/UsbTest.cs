/*
 * Shares one local USB device through an external server tool or imports a remote one through a
 * client tool, in one of three modes: a managed session built from a received grant, a relay mode
 * given on the command line, or an interactive menu. Main stores the parsed settings in static
 * fields, then calls Share or Attach. Each of these runs tool commands through Run, sets
 * ReadySignal when the device is ready, blocks in Wait until StopRequested, and undoes its own
 * change in a finally block. Recovery holds manual cleanup text and is reset to "None" only after
 * cleanup is confirmed. Share also starts a copy of this program with --guard-share, which unbinds
 * the owned share if this process dies.
 */
namespace AlnoLix {
 using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;
 public static class UsbTest {
  /// <summary>
  /// Print appends every line here with a UTC timestamp, and Main's finally block writes the whole
  /// buffer to the session report.
  /// </summary>
  static readonly StringBuilder Log=new StringBuilder();
  static EventWaitHandle StopSignal;
  static EventWaitHandle ReadySignal;
  static Process Parent;
  /// <summary>
  /// "None" means nothing is left to undo; any other value is printed at exit and makes Main return
  /// 1. RelayPort is used both to attach in relay mode and to find the endpoint in ImportedPort.
  /// </summary>
  static string Recovery="None";static int RelayPort=3240;
  static string Server=UsbDevices.Tool(true),Client=UsbDevices.Tool(false);
  static UsbManagedGrant ManagedGrant;
  /// <summary>
  /// Stop is set from the Ctrl+C handler on another thread, hence volatile. When ExpectedDevice is
  /// null, Matches accepts any present device.
  /// </summary>
  static volatile bool Stop;static string ExpectedDevice;
  /// <summary>
  /// Replaceable check used by Share in managed mode; it defaults to FirewallScoped.
  /// </summary>
  internal static Func<string,bool> ManagedFirewallCheck=FirewallScoped;
  /// <summary>
  /// Any of these requests a stop: Ctrl+C, a set stop event (polled with a zero timeout, so it
  /// never blocks), the grant's session end time passing, or the parent exiting. If the parent can
  /// no longer be queried, that also counts as a stop.
  /// </summary>
  static bool StopRequested(){if(Stop||(StopSignal!=null&&StopSignal.WaitOne(0))||(ManagedGrant!=null&&DateTime.UtcNow.Ticks>=ManagedGrant.SessionEndsUtcTicks))return true;try{return Parent!=null&&Parent.HasExited;}catch{return true;}}
  static void CheckActive(){if(StopRequested())throw new OperationCanceledException("USB operation cancelled by BRADEVIO.");}
  static void Print(string text){Console.WriteLine(text);Log.AppendLine(DateTime.UtcNow.ToString("o")+" "+text);}
  static string Reports(){string d=UsbManagedSession.ReportDirectory();Directory.CreateDirectory(d);return d;}
  /// <summary>
  /// Reads the exception of a faulted task so the fault counts as observed and is not reported
  /// later as an unobserved task exception.
  /// </summary>
  static void Observe(Task task){task.ContinueWith(t=>{AggregateException ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
  /// <summary>
  /// Closing the child's pipes lets a pending ReadToEndAsync finish. Close errors are ignored
  /// because this runs only when output is being abandoned.
  /// </summary>
  static void CloseOutput(Process process){Observe(Task.Run(()=>{try{process.StandardOutput.BaseStream.Close();}catch{};}));Observe(Task.Run(()=>{try{process.StandardError.BaseStream.Close();}catch{};}));}
  /// <summary>
  /// Returns stdout, or null on a nonzero exit when allowFailure is set. cleanup skips the active
  /// check and ignores stop requests. finishBinding also ignores stop requests, so a bind is never
  /// killed halfway. The default timeout is 20 s, or 30 s in cleanup mode, unless
  /// timeoutMilliseconds is positive.
  /// </summary>
  static string Run(string path,string args,bool allowFailure=false,bool cleanup=false,bool finishBinding=false,int timeoutMilliseconds=0){
   // Before each non-cleanup run of the client tool, UsbDevices must confirm that receiving is
   // ready.
   if(!cleanup){CheckActive();if(string.Equals(path,Client,StringComparison.OrdinalIgnoreCase))UsbDevices.RequireReceivingReady();}
   if(!File.Exists(path))throw new Exception("Required USB tool not installed: "+path+". Open USB devices & drivers.");
   Print("Running "+Path.GetFileName(path)+" "+args);var s=new ProcessStartInfo(path,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   // Both streams are read asynchronously from the start, so a child that fills one pipe cannot
   // stall while this code waits for it to exit.
   using(Process p=Process.Start(s)){Task<string> o=p.StandardOutput.ReadToEndAsync(),e=p.StandardError.ReadToEndAsync();Stopwatch watch=Stopwatch.StartNew();bool cancelled=false,timedOut=false;
    // Polls every 100 ms. On a stop or a timeout it kills the process and leaves the loop; the two
    // flags choose the exception thrown once output is collected.
    while(!p.WaitForExit(100)){cancelled=!cleanup&&!finishBinding&&StopRequested();timedOut=watch.ElapsedMilliseconds>=(timeoutMilliseconds>0?timeoutMilliseconds:cleanup?30000:20000);if(cancelled||timedOut){try{p.Kill();}catch{}break;}}
    // After a kill the process gets one more second to exit. Collecting its output then has 2 s
    // before the pipes are closed and the read tasks abandoned.
    if(!p.WaitForExit(1000))throw new Exception("USB tool could not be stopped. Inspect the saved recovery report.");Task<string[]> captured=Task.WhenAll(o,e);Stopwatch cleanupClock=Stopwatch.StartNew();
    while(!captured.IsCompleted){bool cancel=!cleanup&&!finishBinding&&StopRequested();if(cancel||cleanupClock.ElapsedMilliseconds>=2000){CloseOutput(p);Observe(captured);if(cancel)throw new OperationCanceledException("USB operation cancelled by BRADEVIO.");throw new IOException("USB tool output did not close within its deadline. Inspect the recovery report.");}Thread.Sleep(50);}string[] output=captured.GetAwaiter().GetResult();string standardOutput=output[0],error=output[1];Print(standardOutput+error);
    // In managed share mode without force, a "list" run whose stderr mentions "bind --force"
    // becomes an error that asks for the compatibility option. This happens before anything is
    // bound.
    if(cancelled)throw new OperationCanceledException("USB operation cancelled by BRADEVIO.");if(timedOut)throw new TimeoutException("USB tool timed out. Inspect the saved recovery report.");if(ManagedGrant!=null&&ManagedGrant.Mode=="share"&&!ManagedGrant.Force&&args=="list"&&error.IndexOf("bind --force",StringComparison.OrdinalIgnoreCase)>=0)throw new Exception("An installed USB filter requires a compatibility driver. Enable Use compatibility driver for this device in BRADEVIO and approve it again. No driver was changed.");
    if(p.ExitCode!=0&&!allowFailure)throw new Exception("USB tool failed (exit "+p.ExitCode+"). Open USB devices & drivers and review this report.");return p.ExitCode==0?standardOutput:null;}}
  /// <summary>
  /// Converts failure into false and logs it, so finally blocks can try several cleanup steps
  /// without one exception skipping the rest.
  /// </summary>
  static bool Cleanup(string path,string args){try{return Run(path,args,true,true)!=null;}catch(Exception e){Print("CLEANUP FAILED: "+e.Message);return false;}}
  /// <summary>
  /// Under a parent or stop event, the console read runs on a task that is polled every 100 ms, so
  /// a stop interrupts the prompt. A null read, such as closed input, becomes an empty answer.
  /// </summary>
  static string Ask(string prompt){CheckActive();Console.Write(prompt+": ");string input;if(Parent==null&&StopSignal==null)input=Console.ReadLine();else{Task<string> read=Task.Run(()=>Console.ReadLine());while(!read.Wait(100))CheckActive();input=read.GetAwaiter().GetResult();}CheckActive();return (input??"").Trim();}
  static void Confirm(string operation){Print(operation);if(Ask("Type START to authorize this exact test")!="START")throw new Exception("Cancelled.");CheckActive();}
  /// <summary>
  /// Q ends the wait only in interactive mode; a managed session ends only through StopRequested.
  /// </summary>
  static void Wait(){Print(ManagedGrant==null?"Session active. Press Q or Ctrl+C to stop. Read-only device testing only.":"Approved USB session active. Stop sharing in AlnoLix to end it.");while(!StopRequested()){if(ManagedGrant==null&&Console.KeyAvailable&&Console.ReadKey(true).Key==ConsoleKey.Q)return;Thread.Sleep(100);}}
  /// <summary>
  /// Parses the tool's "state" JSON and returns the object entries of its Devices array, skipping
  /// any entry that is not an object.
  /// </summary>
  static List<Dictionary<string,object>> State(bool cleanup=false,int timeoutMilliseconds=0){var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Run(Server,"state",false,cleanup,false,timeoutMilliseconds));var result=new List<Dictionary<string,object>>();foreach(var device in (System.Collections.IEnumerable)data["Devices"]){var value=device as Dictionary<string,object>;if(value!=null)result.Add(value);}return result;}
  /// <summary>
  /// Matches on BusId when no fingerprint is given, otherwise on the fingerprint of InstanceId.
  /// Entries without InstanceId never match a fingerprint. Returns null when no device matches.
  /// </summary>
  static Dictionary<string,object> Device(string bus,bool cleanup=false,string fingerprint=null){foreach(var d in State(cleanup)){if(d!=null&&(fingerprint==null?Convert.ToString(d["BusId"])==bus:d.ContainsKey("InstanceId")&&UsbDevices.Fingerprint(Convert.ToString(d["InstanceId"]))==fingerprint))return d;}return null;}
  static string Binding(string bus,bool cleanup=false)
  {
   var device=Device(bus,cleanup);
   // An empty string means no device on that bus, which callers treat the same as "not bound".
   return device==null?"":Convert.ToString(device["PersistedGuid"]);
  }
  static bool Matches(Dictionary<string,object> device){return device!=null&&(ExpectedDevice==null||(device.ContainsKey("InstanceId")&&UsbDevices.Fingerprint(Convert.ToString(device["InstanceId"]))==ExpectedDevice));}
  /// <summary>
  /// Runs State in cleanup mode, so it still works after a stop. Entries with a missing or
  /// unparsable guid are skipped.
  /// </summary>
  static bool HasBinding(Guid expected){foreach(var d in State(true)){Guid id;if(d!=null&&d.ContainsKey("PersistedGuid")&&Guid.TryParse(Convert.ToString(d["PersistedGuid"]),out id)&&id==expected)return true;}return false;}
  static bool FingerprintMatches(Dictionary<string,object> device,string fingerprint){return device!=null&&device.ContainsKey("InstanceId")&&UsbDevices.Fingerprint(Convert.ToString(device["InstanceId"]))==fingerprint;}
  /// <summary>
  /// Snapshot of guids that existed before binding, so NewBinding can tell this session's share
  /// apart from older ones.
  /// </summary>
  static HashSet<Guid> ExistingBindings(IEnumerable<Dictionary<string,object>> devices){HashSet<Guid> ids=new HashSet<Guid>();foreach(var current in devices){Guid guid;if(current.ContainsKey("PersistedGuid")&&Guid.TryParse(Convert.ToString(current["PersistedGuid"]),out guid))ids.Add(guid);}return ids;}
  /// <summary>
  /// Picks the one non-empty guid absent from the baseline whose device matches by bus or
  /// fingerprint. Example: with baseline {A}, A on bus 1-2 and a new B on 1-3, asking for "1-3"
  /// returns B's device and owned=B. A second candidate throws, because then the share to unbind
  /// cannot be identified. No candidate returns null with owned empty.
  /// </summary>
  static Dictionary<string,object> NewBinding(string bus,string fingerprint,HashSet<Guid> baseline,out Guid owned){owned=Guid.Empty;Guid found=Guid.Empty;Dictionary<string,object> foundDevice=null;foreach(var current in State(true)){Guid guid;if(!current.ContainsKey("PersistedGuid")||!Guid.TryParse(Convert.ToString(current["PersistedGuid"]),out guid)||guid==Guid.Empty||baseline.Contains(guid))continue;bool matches=Convert.ToString(current["BusId"])==bus||FingerprintMatches(current,fingerprint);if(!matches)continue;if(foundDevice!=null)throw new Exception("Multiple new USB shares were observed. Cleanup ownership is ambiguous; review the recovery report.");foundDevice=current;found=guid;}owned=found;return foundDevice;}
  /// <summary>
  /// Recovery is set first, then the guard starts, then the file is written. If StartGuard throws,
  /// Recovery still names the guid, so Share's finally block unbinds it.
  /// </summary>
  static void SaveOwned(string bus,Guid owned,string recoveryFile){Recovery="\""+Server+"\" unbind --guid="+owned;StartGuard(bus,owned);File.WriteAllText(recoveryFile,"Remove this session's saved share as administrator:\r\n"+Recovery);}
  /// <summary>
  /// Polls for up to 5 s until the owned binding is on the chosen bus with an empty ClientIPAddress
  /// and, in managed mode, IsForced equals the grant's Force. A fingerprint change fails at once.
  /// Each refresh caps State's timeout at the remaining time, with a minimum of 100 ms.
  /// </summary>
  static void VerifyPrepared(string bus,string fingerprint,Guid owned,Dictionary<string,object> current){Stopwatch watch=Stopwatch.StartNew();while(true){CheckActive();if(current!=null&&!FingerprintMatches(current,fingerprint))throw new Exception("The device changed while sharing. The new share will be removed; refresh and approve the intended device again.");Guid id;bool ready=current!=null&&Convert.ToString(current["BusId"])==bus&&current.ContainsKey("ClientIPAddress")&&String.IsNullOrEmpty(Convert.ToString(current["ClientIPAddress"]))&&current.ContainsKey("PersistedGuid")&&Guid.TryParse(Convert.ToString(current["PersistedGuid"]),out id)&&id==owned;bool forceOk=ManagedGrant==null||(current!=null&&current.ContainsKey("IsForced")&&Convert.ToBoolean(current["IsForced"])==ManagedGrant.Force);if(ready&&forceOk)return;if(watch.ElapsedMilliseconds>=5000)throw new Exception("The selected USB port or driver did not settle after sharing. The new share will be removed; refresh and approve it again.");Thread.Sleep(100);CheckActive();current=null;
    // Only the entry carrying the owned guid is kept. If it is missing, current stays null and the
    // loop retries until the deadline.
    foreach(var d in State(false,Math.Max(100,5000-(int)watch.ElapsedMilliseconds))){if(d.ContainsKey("PersistedGuid")&&Guid.TryParse(Convert.ToString(d["PersistedGuid"]),out id)&&id==owned){current=d;break;}}
   }
  }
  /// <summary>
  /// The child is given this process id, the bus and the guid. Only the handle is disposed here;
  /// the child keeps running.
  /// </summary>
  static void StartGuard(string bus,Guid id){var s=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--guard-share "+Process.GetCurrentProcess().Id+" "+bus+" "+id){UseShellExecute=false,CreateNoWindow=true};using(Process p=Process.Start(s)){if(p==null)throw new Exception("Could not start USB crash recovery.");}}
  /// <summary>
  /// Needs exactly "--guard-share", a positive parent id, a valid bus and a guid, plus
  /// administrator rights; otherwise it returns 1. It waits for the parent to exit, treating
  /// ArgumentException as the process already being gone. It then unbinds only that guid and checks
  /// again. The finally block writes result, which may be empty, to a timestamped report.
  /// </summary>
  static int Guard(string[] args){string result="";try{int parent;Guid id;if(args.Length!=4||!int.TryParse(args[1],out parent)||parent<=0||!Guid.TryParse(args[3],out id))return 1;UsbTestPolicy.Bus(args[2]);if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))return 1;try{using(Process p=Process.GetProcessById(parent))p.WaitForExit();}catch(ArgumentException){}if(HasBinding(id)){if(!Cleanup(Server,"unbind --guid="+id)||HasBinding(id))throw new Exception("The owned USB share remains registered.");result="Recovery removed this session's saved share. Other devices were not changed.";}else result="Saved share already removed; no device changed.";return 0;}catch(Exception e){result="USB recovery failed: "+e.Message;return 1;}finally{try{File.WriteAllText(Path.Combine(Reports(),"USB-Guard-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+".txt"),result);}catch{}}}
  /// <summary>
  /// Property reads a COM property by late binding, passing args as the index; FirewallEnabled uses
  /// this with a profile argument. Release drops the COM reference completely.
  /// </summary>
  static object Property(object value,string name,params object[] args){return value.GetType().InvokeMember(name,BindingFlags.GetProperty,null,value,args);}static void Release(object value){if(value!=null&&Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);}
  /// <summary>
  /// True when any comma-separated entry is "*", "3240" or a range that contains 3240. For example,
  /// "80,3000-3300" matches through its range, "3241" does not, and null gives false.
  /// </summary>
  static bool CoversPort(string ports){foreach(string raw in (ports??"").Split(',')){string entry=raw.Trim();if(entry=="*"||entry=="3240")return true;string[] parts=entry.Split('-');int first,last;if(parts.Length==2&&Int32.TryParse(parts[0],out first)&&Int32.TryParse(parts[1],out last)&&first<=3240&&last>=3240)return true;}return false;}
  /// <summary>
  /// Protocol 256 (any protocol) always qualifies. TCP (6) must cover local port 3240 and apply to
  /// all remote ports.
  /// </summary>
  internal static bool FirewallPortsScoped(int protocol,string localPorts,string remotePorts){return protocol==256||(protocol==6&&CoversPort(localPorts)&&(remotePorts??"").Trim()=="*");}
  /// <summary>
  /// These equal the firewall API's values for "modify state OK", inbound direction and block
  /// action.
  /// </summary>
  const int NET_FW_MODIFY_STATE_OK=0,NET_FW_RULE_DIR_IN=1,NET_FW_ACTION_BLOCK=0;
  /// <summary>
  /// True only when the firewall is on for profiles 1, 2 and 4, the local policy takes effect, and
  /// some enabled inbound block rule covers port 3240 on all profiles. That rule must have no
  /// address, interface, service, security, edge or user/machine restriction, and must apply to
  /// every program or to the given one. Any failure returns false.
  /// </summary>
  static bool FirewallScoped(string program)
  {
   object policy=null;object rules=null;
   try
   {
    policy=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2",true));
    foreach(int profile in new int[]{1,2,4})if(!Convert.ToBoolean(Property(policy,"FirewallEnabled",profile)))return false;
    if(Convert.ToInt32(Property(policy,"LocalPolicyModifyState"))!=NET_FW_MODIFY_STATE_OK)return false;
    rules=Property(policy,"Rules");
    foreach(object rule in (System.Collections.IEnumerable)rules)
    {
     try
     {
      if(!Convert.ToBoolean(Property(rule,"Enabled"))||Convert.ToInt32(Property(rule,"Direction"))!=NET_FW_RULE_DIR_IN||Convert.ToInt32(Property(rule,"Action"))!=NET_FW_ACTION_BLOCK)continue;
      // 7 is all three profile bits; a rule that misses any one profile is skipped.
      if((Convert.ToInt32(Property(rule,"Profiles"))&7)!=7)continue;
      int protocol=Convert.ToInt32(Property(rule,"Protocol"));
      // Ports are not read for non-TCP rules; "*" is passed instead, so among those only protocol
      // 256 can pass.
      if(!FirewallPortsScoped(protocol,protocol==6?Convert.ToString(Property(rule,"LocalPorts")):"*",protocol==6?Convert.ToString(Property(rule,"RemotePorts")):"*"))continue;
      if(Convert.ToString(Property(rule,"RemoteAddresses"))!="*"||Convert.ToString(Property(rule,"LocalAddresses"))!="*"||!String.Equals(Convert.ToString(Property(rule,"InterfaceTypes")),"All",StringComparison.OrdinalIgnoreCase))continue;
      // A null or empty Interfaces value means the rule is not tied to specific interfaces.
      object interfaces=Property(rule,"Interfaces");Array interfaceArray=interfaces as Array;if(interfaces!=null&&(interfaceArray==null||interfaceArray.Length!=0))continue;
      string service=Convert.ToString(Property(rule,"ServiceName"));if(!String.IsNullOrEmpty(service)&&service!="*")continue;
      if(Convert.ToInt32(Property(rule,"SecureFlags"))!=0||Convert.ToBoolean(Property(rule,"EdgeTraversal")))continue;
      bool scoped=false;foreach(string field in new string[]{"LocalAppPackageId","LocalUserAuthorizedList","RemoteUserAuthorizedList","RemoteMachineAuthorizedList"})if(!String.IsNullOrEmpty(Convert.ToString(Property(rule,field))))scoped=true;if(scoped)continue;
      // An empty or "*" application covers all programs. Otherwise the expanded full paths are
      // compared case-insensitively.
      string app=Environment.ExpandEnvironmentVariables(Convert.ToString(Property(rule,"ApplicationName")));if(!String.IsNullOrEmpty(app)&&app!="*"&&!String.Equals(Path.GetFullPath(app),Path.GetFullPath(program),StringComparison.OrdinalIgnoreCase))continue;
      return true;
     }
     catch(System.Runtime.InteropServices.COMException){}finally{Release(rule);}
    }
    return false;
   }
   catch{return false;}finally{Release(rules);Release(policy);}
  }
  /// <summary>
  /// In order: list devices, choose a bus, confirm it matches and is unbound, check the firewall or
  /// get typed confirmations, take a baseline, bind, find the owned guid, save recovery and start
  /// the guard, verify, signal ready, wait. The finally block unbinds only the owned guid.
  /// </summary>
  static void Share(string selectedBus=null)
  {
    CheckActive();
    // The mutex exists only in managed mode and is named per device fingerprint, so two sessions
    // cannot manage the same device.
    using(Mutex managedMutex=ManagedGrant==null?null:new Mutex(false,"Local\\NFGUSBShare-"+ExpectedDevice))
    {
     // WaitOne(0) does not wait; if another session holds the mutex, this one fails immediately.
     if(managedMutex!=null&&!managedMutex.WaitOne(0))throw new Exception("Another BRADEVIO session is managing this USB device.");
     try
     {
      Run(Server,"list");
      string bus=UsbTestPolicy.Bus(selectedBus??Ask("Customer: BUSID of the one expendable test device"));
      Dictionary<string,object> current=Device(bus);if(!Matches(current))throw new Exception("The selected USB device changed or is no longer present. Refresh and select it again.");
      // A missing PersistedGuid key means the inventory is not in the expected form. A non-empty
      // value means the device is already bound.
      object persisted;if(!current.TryGetValue("PersistedGuid",out persisted))throw new Exception("Unsupported USB driver inventory.");
      if(!String.IsNullOrEmpty(Convert.ToString(persisted)))throw new Exception("Device is already shared. Stop its existing share separately.");
      string fingerprint=current.ContainsKey("InstanceId")?UsbDevices.Fingerprint(Convert.ToString(current["InstanceId"])):null;
      if(ManagedGrant!=null)
      {
       if(!ManagedFirewallCheck(Server))throw new Exception("Customer USB network isolation could not be verified. Enable Windows Firewall and an all-profile inbound TCP 3240 block rule for usbipd before sharing. No firewall settings were changed.");
      }
      else
      {
       Print(selectedBus==null?"Restrict TCP 3240 to the intended technician on a trusted LAN or encrypted VPN FIRST.":"Internet relay mode: restrict customer TCP 3240 to loopback only BEFORE continuing.");
       if(Ask("Type SCOPED after reviewing the firewall and peer address")!="SCOPED")throw new Exception("Network isolation not confirmed.");
       Confirm("Share "+Convert.ToString(current["Description"])+" (USB port "+bus+"). Only this device will be managed.");
      }
      // Recovery gets inspection text before binding, so a failure from here on still leaves
      // guidance.
      string recovery=Path.Combine(Reports(),"USB-Recovery-"+bus+".txt");Recovery="Inspect the selected device and its saved sharing state before recovery.";
      Guid id=Guid.Empty;bool attempted=false;HashSet<Guid> baseline=new HashSet<Guid>();
      try
      {
       CheckActive();
       // The baseline comes from the same snapshot that rechecks the selection just before bind.
       List<Dictionary<string,object>> devices=State();Dictionary<string,object> selected=devices.Find(d=>Convert.ToString(d["BusId"])==bus);baseline=ExistingBindings(devices);
       if(!Matches(selected)||!String.IsNullOrEmpty(Convert.ToString(selected["PersistedGuid"])))throw new Exception("The selected USB device changed during approval.");
       // attempted is set before bind, so the finally block searches for a share even if bind
       // throws.
       CheckActive();attempted=true;Run(Server,"bind --busid="+bus+(ManagedGrant!=null&&ManagedGrant.Force?" --force":""),false,false,true);selected=NewBinding(bus,fingerprint,baseline,out id);
       if(selected==null||id==Guid.Empty)throw new Exception("Cannot identify this session's new share. Inspect the recovery instructions.");
       SaveOwned(bus,id,recovery);VerifyPrepared(bus,fingerprint,id,selected);
       CheckActive();if(ReadySignal!=null)ReadySignal.Set();
       Wait();
      }
      finally
      {
       // If bind may have created a share whose guid was never captured, the baseline search runs
       // again so the share can still be removed.
       if(id==Guid.Empty&&attempted)
       {
        try
        {
         Dictionary<string,object> discovered=NewBinding(bus,fingerprint,baseline,out id);
         if(discovered!=null&&id!=Guid.Empty)SaveOwned(bus,id,recovery);
        }
        catch(Exception cleanupException)
        {
         Print("Could not verify partial share cleanup: "+cleanupException.Message);
        }
       }
       if(id!=Guid.Empty)
       {
        Print("Removing this session's saved USB share...");
        // Recovery is cleared only when unbind succeeds and a fresh state no longer lists the
        // guid.
        try{if(Cleanup(Server,"unbind --guid="+id)&&!HasBinding(id))Recovery="None";}catch(Exception cleanupException){Print("CLEANUP FAILED: "+cleanupException.Message);}
       }
       else if(!attempted)Recovery="None";
       if(Recovery!="None")Print("CLEANUP NOT CONFIRMED. Review the saved recovery report before using this device.");
      }
     }
     finally{if(managedMutex!=null)managedMutex.ReleaseMutex();}
    }
  }
  static int ImportedPort(string text,string address,int tcpPort,string bus)
  {
   string endpoint="usbip://"+address+":"+tcpPort+"/"+bus;
   foreach(Match block in Regex.Matches(text??"","(?ms)^Port\\s+(\\d{1,3}):.*?(?=^Port\\s+\\d|\\z)"))
    if(Regex.IsMatch(block.Value,Regex.Escape(endpoint)+"(?:\\s|$)"))return UsbTestPolicy.Port(block.Groups[1].Value);
   return 0;
  }
  /// <summary>
  /// Direct mode asks for a remote address. Relay mode uses loopback on RelayPort.
  /// </summary>
  static void Attach(string relayBus=null)
  {
    UsbDevices.RequireReceivingReady();
    CheckActive();string address=relayBus==null?UsbTestPolicy.Address(Ask("Technician: customer's LAN/encrypted-VPN IPv4")):"127.0.0.1";
    if(relayBus==null)Run(Client,"list -r "+address);string bus=UsbTestPolicy.Bus(relayBus??Ask("BUSID of the customer-approved device"));
    if(ManagedGrant==null)Confirm("Attach "+bus+" from "+address+" until stopped or the BRADEVIO app closes.");
    // Refuses an endpoint that is already imported, so a port found later for this endpoint
    // belongs to this session.
    CheckActive();if(ImportedPort(Run(Client,"port"),address,RelayPort,bus)!=0)throw new Exception("This USB connection is already imported. Stop the previous session first.");
   // Used in the finally block to undo an attach whose port was never learned.
   string cancel=(relayBus==null?"":"--tcp-port "+RelayPort+" ")+"attach -x -r "+address+" -b "+bus;
  Recovery="\""+Client+"\" "+cancel+"; inspect and detach this connection's imported port if necessary.";int port=0;
   try
   {
    CheckActive();port=UsbTestPolicy.Port(Run(Client,relayBus==null?UsbTestPolicy.Attach(address,bus):UsbTestPolicy.RelayAttach(bus,RelayPort)));
    Recovery="\""+Client+"\" "+UsbTestPolicy.Detach(port);
    CheckActive();Print("The selected USB device was imported on local port "+port+". Adapter diagnostic communication is not yet verified.");
    if(ReadySignal!=null)ReadySignal.Set();Wait();
   }
   finally
   {
    // With a known port: detach it and confirm the endpoint is gone. Without one: run cancel, look
    // the endpoint up, detach any port found and confirm again.
    if(port>0){if(Cleanup(Client,UsbTestPolicy.Detach(port))){try{if(ImportedPort(Run(Client,"port",false,true),address,RelayPort,bus)==0)Recovery="None";}catch(Exception e){Print("Could not confirm detach: "+e.Message);}}}
    else if(Cleanup(Client,cancel)){try{int found=ImportedPort(Run(Client,"port",false,true),address,RelayPort,bus);if(found==0||(Cleanup(Client,UsbTestPolicy.Detach(found))&&ImportedPort(Run(Client,"port",false,true),address,RelayPort,bus)==0))Recovery="None";}catch(Exception e){Print("Could not confirm cancelled attach cleanup: "+e.Message);}}
    if(Recovery!="None")Print("CLEANUP NOT CONFIRMED. Review the saved recovery report.");
   }
  }
  /// <summary>
  /// --guard-share is handled before any other setup. Ctrl+C is cancelled and only sets Stop, so
  /// the finally blocks still run.
  /// </summary>
  public static int Main(string[] args){
    if(Environment.OSVersion.Platform!=PlatformID.Win32NT){Console.Error.WriteLine("Native Windows 10/11 x64 required.");return 1;}
    if(args.Length>0&&args[0]=="--guard-share")return Guard(args);
    int result=0;bool managed=args.Length>0&&args[0]=="--managed-session";Console.CancelKeyPress+=delegate(object sender,ConsoleCancelEventArgs e){e.Cancel=true;Stop=true;};
    try{
     string relayMode=null;string relayBus=null;
     // A managed session takes every setting from the received grant.
     if(managed){ManagedGrant=UsbManagedSession.Receive(args);ExpectedDevice=ManagedGrant.Fingerprint;RelayPort=ManagedGrant.TcpPort;StopSignal=EventWaitHandle.OpenExisting(ManagedGrant.StopEvent);ReadySignal=EventWaitHandle.OpenExisting(ManagedGrant.ReadyEvent);Parent=Process.GetProcessById(ManagedGrant.ParentId);relayMode=ManagedGrant.Mode=="share"?"--relay-share":"--relay-attach";relayBus=ManagedGrant.Bus;}
     else
     {
      // Optional trailing arguments are removed from the end: --device-key (64 lowercase hex
      // characters), then --tcp-port, then the relay arguments. Counts go 12 → 10 → 8 → 4.
      if(args.Length==12&&args[10]=="--device-key"){if(!Regex.IsMatch(args[11],"^[a-f0-9]{64}$"))throw new Exception("Invalid device identity.");ExpectedDevice=args[11];Array.Resize(ref args,10);}
      // The ready event name must be the stop event name plus "-ready".
      if(args.Length==10&&args[8]=="--tcp-port"){RelayPort=UsbTestPolicy.TcpPort(args[9]);Array.Resize(ref args,8);}if(args.Length==8&&(args[0]=="--relay-share"||args[0]=="--relay-attach")){relayMode=args[0];relayBus=UsbTestPolicy.Bus(args[1]);if(args[6]!="--ready-event"||args[7]!=args[3]+"-ready")throw new Exception("Invalid ready signal.");ReadySignal=EventWaitHandle.OpenExisting(args[7]);args=new string[]{args[2],args[3],args[4],args[5]};}
      // The remaining arguments must be exactly --stop-event NAME --parent PID.
      if(args.Length>0){if(args.Length!=4||args[0]!="--stop-event"||args[2]!="--parent"||!Regex.IsMatch(args[1],"^NFGUSB-[a-f0-9]{32}$"))throw new Exception("Invalid control arguments.");StopSignal=EventWaitHandle.OpenExisting(args[1]);int parent;if(!int.TryParse(args[3],out parent)||parent<=0)throw new Exception("Invalid parent process.");Parent=Process.GetProcessById(parent);}
     }
     if(!Environment.Is64BitOperatingSystem||!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new Exception("Use Windows 10/11 x64 and approve the Windows administrator prompt.");
     CheckActive();
     if(relayMode!=null){if(relayMode=="--relay-share")Share(relayBus);else Attach(relayBus);}
     else{
      Print("BRADEVIO USB transport laboratory — manual testing. No BRADEVIO cloud authorization or relay is used here.\n1 = list customer devices\n2 = share one customer device\n3 = attach customer device\n4 = inspect imported ports\n5 = unbind one BUSID\n6 = detach one port");
       // Unbind (5) and detach (6) each require typing START first.
       switch(Ask("Choose action")){case "1":Run(Server,"list");break;case "2":Share();break;case "3":Attach();break;case "4":Run(Client,"port");break;
        case "5":{string bus=UsbTestPolicy.Bus(Ask("Exact BUSID to unshare"));Confirm("Unshare "+bus);Run(Server,"unbind --busid="+bus);break;}case "6":{int port=UsbTestPolicy.Port(Ask("Exact imported port to detach"));Confirm("Detach port "+port);Run(Client,UsbTestPolicy.Detach(port));break;}default:Print("No action selected.");break;}
     }
    }catch(Exception e){Print("TEST NOT PASSED: "+e.Message);result=1;}
   finally{Print("Recovery needed: "+Recovery);if(Recovery!="None")result=1;try{string report=ManagedGrant==null?Path.Combine(Reports(),"USB-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+".txt"):UsbManagedSession.ReportPath(ManagedGrant.SessionId);Directory.CreateDirectory(Path.GetDirectoryName(report));File.WriteAllText(report,Log.ToString());if(!managed)Console.WriteLine("Review before sharing: "+report);}catch{result=1;}if(StopSignal!=null)StopSignal.Dispose();if(ReadySignal!=null)ReadySignal.Dispose();if(Parent!=null)Parent.Dispose();if(!managed){Console.WriteLine("Press Enter to close.");Console.ReadLine();}}
    // Main returns 1 when an exception reached it, when Recovery is not "None", or when the report
    // could not be written.
    return result;}}
}
