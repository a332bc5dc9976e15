/*
 * Runs the automatic update check in a window that cannot be closed until the check ends.
 * Meanwhile, a 15-second timer sends heartbeat and presence calls. UpdatePolicy holds the package
 * checks: version and filename formats, SHA-256 file hashes, RSA signature verification,
 * size-limited zip extraction that accepts only listed files, module matching and update folder
 * naming.
 */
#pragma warning disable 0168, 0219
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace AlnoLix {
 /// <summary>
 /// Finished blocks both closing and further heartbeats. KeepingAlive stops a tick from starting
 /// while an earlier heartbeat is still awaiting.
 /// </summary>
 internal sealed class UpdateWindow:Form { bool Finished; bool KeepingAlive; internal bool Updated;
  readonly Label Status=new Label{Dock=DockStyle.Fill,Padding=new Padding(24),Text="Checking for updates…"}; readonly System.Windows.Forms.Timer KeepAlive=new System.Windows.Forms.Timer{Interval=15000};
  internal UpdateWindow(DesktopAccount account){Branding.SetIcon(this);Text="AlnoLix — automatic update";Size=new Size(520,170);StartPosition=FormStartPosition.CenterScreen;Font=new System.Drawing.Font("Segoe UI",11F);Controls.Add(Status);
  // Heartbeat errors are swallowed, so one failed call does not stop later ticks.
  KeepAlive.Tick+=async(a,b)=>{if(Finished||KeepingAlive)return;KeepingAlive=true;try{try{await account.Call(new Dictionary<string,object>{{"action","heartbeat"}},false);await account.Presence("heartbeat");}catch{}}finally{KeepingAlive=false;}};FormClosed+=(a,b)=>KeepAlive.Dispose();
  // FormClosing cancels every close until Finished is set, so the Close call here succeeds only
  // after Check returns.
  Shown+=async(a,b)=>{KeepAlive.Start();Updated=await AutoUpdate.Check(account,text=>Status.Text=text);Finished=true;KeepAlive.Stop();Close();};FormClosing+=(sender,e)=>{if(!Finished)e.Cancel=true;};}
 }
 public static class UpdatePolicy {
  /// <summary>
  /// Limits are 64 MiB for the archive and 128 MiB for the expanded total, which also caps each
  /// entry.
  /// </summary>
  public const long MaxArchive=64L*1024*1024;public const long MaxExpanded=128L*1024*1024;
  /// <summary>
  /// Exactly four numeric parts of up to five digits are accepted, so "1.2.3" throws
  /// InvalidDataException.
  /// </summary>
  public static Version VersionOf(string text){if(text==null||!System.Text.RegularExpressions.Regex.IsMatch(text,@"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5}$"))throw new InvalidDataException("Invalid release version");return new Version(text);}
  /// <summary>
  /// Only a flat name is accepted: no separators, an alphanumeric first character, no "..", no
  /// trailing dot and at most 100 characters. For example, "bin/app.exe" is rejected.
  /// </summary>
  public static string SafeFile(string root,string name){if(string.IsNullOrEmpty(name)||name.Length>100||!System.Text.RegularExpressions.Regex.IsMatch(name,@"^[A-Za-z0-9][A-Za-z0-9._-]*$")||name.Contains("..")||name.EndsWith("."))throw new InvalidDataException("Invalid release filename");return Path.Combine(root,name);}
  /// <summary>
  /// Produces 64 lowercase hex characters, the form Folder accepts and VerifyFiles compares
  /// against.
  /// </summary>
  public static string Hash(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// The key is not kept in the key store, and a failed verification throws instead of returning
  /// false.
  /// </summary>
  public static void Signature(byte[] payload,byte[] signature,string publicKey){using(var key=new RSACryptoServiceProvider()){key.PersistKeyInCsp=false;key.FromXmlString(publicKey);if(!key.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("Release signature invalid");}}
  /// <summary>
  /// Comparison is ordinal, so manifest hashes must be lowercase hex. Reparse points are rejected,
  /// as are missing or mismatched files.
  /// </summary>
  public static void VerifyFiles(string dir,IDictionary<string,string> files){foreach(var item in files){var path=SafeFile(dir,item.Key);if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||Hash(path)!=item.Value)throw new InvalidDataException("Release file failed verification");}}
  /// <summary>
  /// Duplicate, unlisted or oversized entries are rejected. The running total is checked while
  /// copying because declared lengths may differ from actual data. CreateNew fails if the target
  /// already exists. The count check then requires every listed file, and VerifyFiles rehashes them
  /// all.
  /// </summary>
  public static void Extract(string archive,string destination,IDictionary<string,string> files){long total=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);using(var input=File.OpenRead(archive))using(var zip=new ZipArchive(input,ZipArchiveMode.Read))foreach(var entry in zip.Entries){var target=SafeFile(destination,entry.FullName);if(!seen.Add(entry.FullName)||!files.ContainsKey(entry.FullName)||entry.Length>MaxExpanded)throw new InvalidDataException("Unexpected update file");using(var source=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] b=new byte[65536];int read;while((read=source.Read(b,0,b.Length))>0){total+=read;if(total>MaxExpanded)throw new InvalidDataException("Expanded update too large");output.Write(b,0,read);}}}if(seen.Count!=files.Count)throw new InvalidDataException("Missing update file");VerifyFiles(destination,files);}
  public static void RequireModule(string actual,string expected){if((expected!="customer"&&expected!="technician"&&expected!="workspace")||actual!=expected)throw new InvalidDataException("Update belongs to a different module");}
  public static string ModuleArgument(string version,bool customer,bool workspace){return VersionOf(version)<new Version(0,26,0,0)?"":customer?" --customer":(workspace?" --workspace":" --technician");}
  public static string Folder(string version,string hash){VersionOf(version);if(hash==null||!System.Text.RegularExpressions.Regex.IsMatch(hash,"^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid release hash");return "update-"+version+"-"+hash.Substring(0,16);}
 }
}
