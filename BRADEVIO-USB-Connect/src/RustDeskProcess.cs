using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoLix {
/// <summary>
/// The bundled engine process that the support windows drive; one process per instance. The
/// engine's command line:
///   --get-id                                    prints this machine's engine ID and exits
///   --server HOST --key KEY --customer [--hidden]  customer side, hidden when in the background
///   --server HOST --key KEY --connect PEER      viewer connected to PEER
///   --home PORT                                 home window connected to the NativeHomeBridge at
///                                               127.0.0.1:PORT; the capability token arrives in
///                                               the BRADEVIO_HOME_TOKEN environment variable
/// </summary>
internal sealed class RustDeskProcess : IDisposable {
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern bool SetWindowText(IntPtr window,string text);
 private Process Engine;
 /// <summary>
 /// Engine processes this app started count as managed, so RustDeskEnvironment.Check does not
 /// report its own home window or viewer as a separate AlnoLix.
 /// </summary>
 private static readonly HashSet<int> Started=new HashSet<int>();
 static RustDeskProcess(){RustDeskEnvironment.OwnsManagedHome=p=>{lock(Started)return Started.Contains(p.Id);};}
 internal static string Peer(string text){var id=CustomerIdPolicy.Parse(text);if(id==null)throw new Exception("Enter the customer's AlnoLix ID: 6 to 16 digits.");return id;}
 internal static string Host(string text){var host=(text??"").Trim();var kind=Uri.CheckHostName(host);if(host.Length>253||(kind!=UriHostNameType.Dns&&kind!=UriHostNameType.IPv4))throw new ServerSetupException();return host;}
 internal static string Key(string text){var key=(text??"").Trim();try{if(key.Length==0||Convert.FromBase64String(key).Length==0)throw new FormatException();}catch(FormatException){throw new ServerSetupException();}return key;}
 internal static Task Download(){return Task.Run(()=>EngineRuntime.EnsureReady());}
 internal bool Active{get{return Engine!=null&&!Engine.HasExited;}}
 internal bool HomeActive{get{return Active;}}
 internal IntPtr HomeWindowHandle{get{return Active?Engine.MainWindowHandle:IntPtr.Zero;}}
 internal void SetHomeTitle(string title){var window=HomeWindowHandle;if(window!=IntPtr.Zero)SetWindowText(window,title);}
 internal void Start(string host,string key,string peer,bool background){
  Directory.CreateDirectory(RustDeskEnvironment.ConfigDirectory);
  File.WriteAllText(Path.Combine(RustDeskEnvironment.ConfigDirectory,"BRADEVIO-managed.txt"),"This engine profile is managed by BRADEVIO.");
  Launch(new ProcessStartInfo(EngineRuntime.Executable,"--server "+host+" --key "+key+(peer!=null?" --connect "+peer:" --customer"+(background?" --hidden":""))){WindowStyle=background?ProcessWindowStyle.Hidden:ProcessWindowStyle.Normal,CreateNoWindow=background});
 }
 internal void StartHome(int port,string capability){var start=new ProcessStartInfo(EngineRuntime.Executable,"--home "+port);start.EnvironmentVariables["BRADEVIO_HOME_TOKEN"]=capability;Launch(start);}
 private void Launch(ProcessStartInfo start){Dispose();start.UseShellExecute=false;start.WorkingDirectory=EngineRuntime.DirectoryPath;Engine=Process.Start(start);lock(Started)Started.Add(Engine.Id);}
 /// <summary>
 /// Each read asks the engine for its ID and hands over what it printed; reads are one second
 /// apart, at most 30 of them.
 /// </summary>
 internal Task<string> ReadId(CancellationToken cancel){return CustomerIdPolicy.Read(()=>Task.Run(()=>{using(var p=Process.Start(new ProcessStartInfo(EngineRuntime.Executable,"--get-id"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,WorkingDirectory=EngineRuntime.DirectoryPath})){string output=p.StandardOutput.ReadToEnd();p.WaitForExit();return output;}}),c=>Task.Delay(1000,c),cancel,30);}
 internal Task StopAsync(){var engine=Engine;Engine=null;return Task.Run(()=>End(engine));}
 private static void End(Process engine){if(engine==null)return;lock(Started)Started.Remove(engine.Id);using(engine){try{if(!engine.HasExited){engine.Kill();engine.WaitForExit();}}catch(InvalidOperationException){}}}
 public void Dispose(){var engine=Engine;Engine=null;End(engine);}
}
}
