/*
 * Installs, launches and rolls back signed releases of this app under a per-module folder in local
 * application data. Check verifies a downloaded archive in a staging folder and moves its files
 * into a folder named from version and hash. Only after a launched copy signals readiness does
 * Check rewrite current-release.json, moving the old manifest to previous-release.json.
 * OpenInstalled and RecoverPrevious read those manifests back. Check and RecoverPrevious share one
 * named semaphore, and a sibling .failed marker holds back a release whose launch failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlnoLix { internal static class AutoUpdate {
 /// <summary>
 /// CustomerMode wins over WorkspaceMode, and with neither set the module is technician. Set both
 /// before using Root or Module, because they choose the folder and the audience UpdateRelease.Read
 /// accepts.
 /// </summary>
 internal static bool CustomerMode;internal static bool WorkspaceMode;internal static string Module{get{return CustomerMode?"customer":WorkspaceMode?"workspace":"technician";}}
 internal static string Root {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BRADEVIO",CustomerMode?"Connect Customer":WorkspaceMode?"USB Connect":"Connect Technician");}}
 private static string Current{get{return Path.Combine(Root,"current-release.json");}}
 /// <summary>
 /// A missing file or one over 4096 bytes returns a fixed message without being parsed. Any read,
 /// parse or missing-key error returns "Update history unavailable".
 /// </summary>
 internal static string StatusSummary(){try{string path=Path.Combine(Root,"update-status.json");if(!File.Exists(path)||new FileInfo(path).Length>4096)return "No update result recorded";var values=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(File.ReadAllText(path));return DiagnosticsPolicy.SafeText(values["checkedUtc"]+" | "+values["result"]+" | release "+values["version"]);}catch{return "Update history unavailable";}}
 /// <summary>
 /// Overwrites the single status record, and write errors are swallowed.
 /// </summary>
 private static void SaveStatus(string result,string version){try{Directory.CreateDirectory(Root);File.WriteAllText(Path.Combine(Root,"update-status.json"),new JavaScriptSerializer().Serialize(new{checkedUtc=DateTime.UtcNow.ToString("o"),result=result,version=version}),System.Text.Encoding.UTF8);}catch{}}
 /// <summary>
 /// The semaphore is tried without waiting, so a concurrent Check or recovery makes this throw at
 /// once. The previous release must be strictly older than the running assembly, and its files must
 /// verify before anything changes.
 /// </summary>
 internal static bool RecoverPrevious(){using(Semaphore gate=new Semaphore(1,1,"Local\\AlnoLix-Update")){if(!gate.WaitOne(0))throw new IOException("Another update is in progress");try{string previousPath=Path.Combine(Root,"previous-release.json");if(!File.Exists(previousPath))throw new IOException("No previous verified automatic release is available. Use the original installer to recover.");var previous=UpdateRelease.Read(File.ReadAllText(previousPath),false);if(UpdatePolicy.VersionOf(previous.Version)>=typeof(AutoUpdate).Assembly.GetName().Version)throw new IOException("No older release is available");string source=Path.Combine(Root,previous.DirectoryName);UpdatePolicy.VerifyFiles(source,previous.Files);
   // Safe-mode recovery must never select an incomplete or altered release, even when no failed-launch marker can be written.
   string current=File.Exists(Current)?File.ReadAllText(Current):null;var failed=current==null?null:UpdateRelease.Read(current,false);bool wasQuarantined=failed!=null&&Quarantined(failed);if(failed!=null)Quarantine(failed);string candidate=Path.Combine(Root,"recover-"+Guid.NewGuid().ToString("N")+".json");File.WriteAllText(candidate,previous.Envelope,System.Text.Encoding.UTF8);
   // Recovery is immediately reversible: failure restores the previous manifest and never deletes its directory.
   if(File.Exists(Current))File.Replace(candidate,Current,Path.Combine(Root,"failed-release.json"));else File.Move(candidate,Current);
   // A launch exception counts as not opened, so the rollback below runs.
   bool opened=false;try{opened=StartAndCheck(source);}catch{}
   // Rollback writes the saved manifest text to a fresh file and swaps it in with no backup. If
   // there was no current manifest, the one just moved in is deleted.
   if(!opened){if(current!=null){string restore=Path.Combine(Root,"restore-"+Guid.NewGuid().ToString("N")+".json");File.WriteAllText(restore,current,System.Text.Encoding.UTF8);File.Replace(restore,Current,null);}else File.Delete(Current);
   // Do not permanently condemn a target when only this recovery's own attempt failed to start.
   if(failed!=null&&!wasQuarantined)File.Delete(Path.Combine(Root,failed.DirectoryName+".failed"));
   throw new IOException("Previous release did not open. The current release was retained.");}
   SaveStatus("Recovered previous verified release",previous.Version);
   // The semaphore is released on every path, including the throws above.
   return true;}finally{gate.Release();}}}
 /// <summary>
 /// Check and OpenInstalled skip any release whose folder name plus .failed exists as a file.
 /// </summary>
 private static bool Quarantined(UpdateRelease r){return File.Exists(Path.Combine(Root,r.DirectoryName+".failed"));}
 /// <summary>
 /// If the marker cannot be written, the release stays eligible.
 /// </summary>
 private static void Quarantine(UpdateRelease r){try{File.WriteAllText(Path.Combine(Root,r.DirectoryName+".failed"),"Launch failed; waiting for a newer release.");}catch{}}
 /// <summary>
 /// Tries current-release.json, then previous-release.json. It opens the first one that is newer
 /// than the running assembly, not held, and verified. A release that starts but never signals is
 /// quarantined, and exceptions are logged before the next manifest is tried. Returns false when
 /// neither opens.
 /// </summary>
 internal static bool OpenInstalled(){foreach(string path in new[]{Current,Path.Combine(Root,"previous-release.json")}){try{if(!File.Exists(path))continue;var r=UpdateRelease.Read(File.ReadAllText(path),false);if(UpdatePolicy.VersionOf(r.Version)<=typeof(AutoUpdate).Assembly.GetName().Version||Quarantined(r))continue;string dir=Path.Combine(Root,r.DirectoryName);UpdatePolicy.VerifyFiles(dir,r.Files);if(StartAndCheck(dir))return true;Quarantine(r);}catch(Exception x){Startup.Record("Installed update unavailable; using current app",x);}}return false;}
 /// <summary>
 /// A launched copy calls this. It sets the event only if the argument after --update-ready matches
 /// the exact name StartAndCheck builds from a Guid in "N" format. Anything else is ignored.
 /// </summary>
 internal static void SignalReady(){string[] a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"--update-ready");if(!(i>=0&&i+1<a.Length)||!Regex.IsMatch(a[i+1],@"^Local\\BRADEVIOUpdate-[a-f0-9]{32}$"))return;try{using(var h=EventWaitHandle.OpenExisting(a[i+1])){h.Set();}}catch{}}
 /// <summary>
 /// Success needs the event signalled within 20000 ms and the child still running. Otherwise a live
 /// child is killed and false is returned, as it is when Process.Start returns null.
 /// </summary>
 private static bool StartAndCheck(string dir) {string ev="Local\\BRADEVIOUpdate-"+Guid.NewGuid().ToString("N");using(EventWaitHandle ready=new EventWaitHandle(false,EventResetMode.ManualReset,ev)){Process p=Process.Start(new ProcessStartInfo(Path.Combine(dir,"BRADEVIO-USB-Connect.exe"),"--update-ready "+ev+UpdatePolicy.ModuleArgument(System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(dir,"BRADEVIO-USB-Connect.exe")).FileVersion,CustomerMode,WorkspaceMode)){UseShellExecute=false,WorkingDirectory=dir});if(p==null)return false; using(p){if(ready.WaitOne(20000)&&!p.HasExited)return true;try{if(!p.HasExited)p.Kill();}catch{}return false;}}}
 /// <summary>
 /// Returns true only when a new release was installed. A busy semaphore returns false at once, and
 /// every error is recorded before false is returned. fresh=true rejects expired responses, and
 /// size and hash must match before extraction. An existing target folder is verified instead of
 /// replaced, and staging is always deleted.
 /// </summary>
 internal static async Task<bool> Check(DesktopAccount account,Action<string> status){Directory.CreateDirectory(Root);using(Semaphore gate=new Semaphore(1,1,"Local\\AlnoLix-Update")){if(!gate.WaitOne(0))return false;string stage=null;try{status("Checking for AlnoLix updates…");var envelope=await account.Call(new System.Collections.Generic.Dictionary<string,object>{{"action","update_manifest"}},false);var r=UpdateRelease.Read(new JavaScriptSerializer().Serialize(envelope),true);if(UpdatePolicy.VersionOf(r.Version)<=typeof(AutoUpdate).Assembly.GetName().Version){SaveStatus("Already up to date",r.Version);return false;}if(Quarantined(r)){SaveStatus("Release held after a failed launch or recovery",r.Version);return false;}status("Downloading AlnoLix "+r.Version+"…");stage=Path.Combine(Root,"staging-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);string archive=Path.Combine(stage,"release.zip");await account.DownloadUpdate(archive,r.Size);if(new FileInfo(archive).Length!=r.Size||UpdatePolicy.Hash(archive)!=r.Hash)throw new InvalidDataException("Update download failed verification");string unpack=Path.Combine(stage,"app");Directory.CreateDirectory(unpack);UpdatePolicy.Extract(archive,unpack,r.Files);string dest=Path.Combine(Root,r.DirectoryName);if(Directory.Exists(dest))UpdatePolicy.VerifyFiles(dest,r.Files);else Directory.Move(unpack,dest);status("Opening updated AlnoLix…");if(!await Task.Run(()=>StartAndCheck(dest))){Quarantine(r);throw new IOException("Updated app did not reach its login window");}
  // Only a fully verified release that reaches a live login window becomes the installed version.
  string next=Path.Combine(Root,"release-"+Guid.NewGuid().ToString("N")+".json");File.WriteAllText(next,r.Envelope,System.Text.Encoding.UTF8);if(File.Exists(Current))File.Replace(next,Current,Path.Combine(Root,"previous-release.json"));else File.Move(next,Current);
  // If Logout throws, the manifest stays switched, but the catch overwrites the status and returns
  // false.
  SaveStatus("Update installed",r.Version);Startup.Record("Automatic update installed "+r.Version);await account.Logout();return true;
  }catch(Exception x){SaveStatus("Update unavailable: "+x.GetType().Name,typeof(AutoUpdate).Assembly.GetName().Version.ToString());Startup.Record("Update unavailable; using current app",x);status("Update unavailable. Opening your installed version.");return false;}finally{try{if(stage!=null&&Directory.Exists(stage))Directory.Delete(stage,true);}catch{}gate.Release();}}}
 } }
