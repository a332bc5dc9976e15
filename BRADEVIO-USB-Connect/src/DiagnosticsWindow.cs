/*
 * Builds a filtered diagnostic report in a window and lets the user save it as JSON. When the form
 * is shown, it captures driver observations on a worker thread and passes every check and driver
 * field through DiagnosticsPolicy.SafeText. It keeps only log lines that fit SafeLog's fixed
 * pattern, asks the account for the remote-access configuration, and serialises everything into
 * Report. The save button stays disabled until Report is set, so Export only writes a finished
 * report.
 */
#pragma warning disable 0168, 0219
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace AlnoLix {
 public static class DiagnosticsPolicy {
  /// <summary>
  /// Any mention of one of the keywords, in any case, replaces the whole text. Otherwise drive
  /// paths, email addresses, bearer or key=value credentials and hex runs of 32 or more characters
  /// are replaced, and the result is cut to 500 characters. For example, "Port C:\x; ok" becomes
  /// "Port [path removed]; ok", because a path match stops at ';'.
  /// </summary>
  public static string SafeText(string text){if(text==null)return "";if(System.Text.RegularExpressions.Regex.IsMatch(text,"(?i)(token|password|secret|devicekey|gatewaytoken)"))return "[sensitive field removed]";text=System.Text.RegularExpressions.Regex.Replace(text,@"[A-Za-z]:\\[^\r\n;]*","[path removed]");text=System.Text.RegularExpressions.Regex.Replace(text,@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}","[email removed]");text=System.Text.RegularExpressions.Regex.Replace(text,@"(?i)(bearer\s+\S+|(?:token|password|secret|devicekey|gatewaytoken)\s*[:=]\s*\S+)","[credential removed]");text=System.Text.RegularExpressions.Regex.Replace(text,"[a-fA-F0-9]{32,}","[identifier removed]");return text.Length>500?text.Substring(0,500):text;}
  /// <summary>
  /// Lines are kept whole only when they exactly match a timestamp, a version, one of the listed
  /// messages and an optional name with an 8-digit HRESULT. Every other line is dropped rather than
  /// redacted. Trim removes the '\r' left by splitting on '\n'. The length check runs after
  /// appending, so the output can pass 32000 characters by up to one line.
  /// </summary>
  public static string SafeLog(string raw){var output=new System.Text.StringBuilder();foreach(var line in (raw??"").Split('\n')){var clean=System.Text.RegularExpressions.Regex.Match(line.Trim(),"^(\\d{4}-\\d\\d-\\d\\dT[0-9:.]+Z) \\| ([0-9.]+) \\| (Application starting|Login accepted; opening Home|Application closed|App error|Fatal error|Update unavailable; using current app|Installed update unavailable; using current app|Remote access ended|USB bridge ended|Automatic update installed [0-9.]+)(?: \\| ([A-Za-z0-9_.]+) \\| HRESULT=([A-F0-9]{8}))?$");if(clean.Success)output.AppendLine(clean.Value);if(output.Length>32000)break;}return output.ToString();}
 }
 /// <summary>
 /// Report stays null until the Shown handler completes, and Export is enabled only after that.
 /// </summary>
 internal sealed class DiagnosticsWindow:Form { string Report; readonly TextBox Preview=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false}; readonly Button Export=new Button{Dock=DockStyle.Bottom,Height=42,Text="Save diagnostic report",Enabled=false}; internal DiagnosticsWindow(DesktopAccount account){Text="AlnoLix — diagnostic report";Size=new Size(850,620);StartPosition=FormStartPosition.CenterParent;Controls.Add(Preview);Controls.Add(Export);var note=new Label{Dock=DockStyle.Top,Height=65,Text="Review before saving. Includes app/Windows versions, driver observations and filtered events. Excludes account credentials, device serials, customer files and computer names. Nothing is uploaded automatically.",Padding=new Padding(10)};Controls.Add(note);
  // Capture runs on the thread pool so the window stays responsive while drivers are inspected.
  Shown+=async(a,b)=>{Preview.Text="Collecting driver observations…";try{var driverReport=await Task.Run(()=>DriverDiagnostics.Capture());
  // The casts expect "checks" to hold a List of Dictionary values; any other shape throws, and the
  // catch below shows only the exception type name.
  var checks=new List<object>();foreach(Dictionary<string,object> item in (List<Dictionary<string,object>>)driverReport["checks"])checks.Add(new{name=DiagnosticsPolicy.SafeText(Convert.ToString(item["name"])),status=DiagnosticsPolicy.SafeText(Convert.ToString(item["status"])),detail=DiagnosticsPolicy.SafeText(Convert.ToString(item["detail"]))});
  var drivers=new List<object>();foreach(Dictionary<string,object> item in (List<Dictionary<string,object>>)driverReport["drivers"])drivers.Add(new{name=DiagnosticsPolicy.SafeText(Convert.ToString(item["name"])),version=DiagnosticsPolicy.SafeText(Convert.ToString(item["version"])),architecture=DiagnosticsPolicy.SafeText(Convert.ToString(item["architecture"]))});
  // The log is left empty when the file is missing or larger than 256 KiB (262144 bytes).
  string log="";if(File.Exists(Startup.LogPath)&&new FileInfo(Startup.LogPath).Length<=256*1024)log=DiagnosticsPolicy.SafeLog(File.ReadAllText(Startup.LogPath));
  // This call has its own catch, so a failed configuration lookup still yields a report.
  string configuration="Unknown";try{var rd=await account.Call(new Dictionary<string,object>{{"action","rustdesk"},{"rustdesk",new{action="config"}}},false);configuration=Convert.ToBoolean(rd["configured"])?"Configured; network connection not tested":"Not configured";}catch{configuration="Configuration unavailable";}
  Report=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{v=1,at=DateTime.UtcNow.ToString("o"),appVersion=typeof(DiagnosticsWindow).Assembly.GetName().Version.ToString(),osVersion=Environment.OSVersion.Version.ToString(),process64=Environment.Is64BitProcess,update=AutoUpdate.StatusSummary(),rustdesk=configuration,checks=checks,drivers=drivers,log=log,rfb="NOT_TESTED",trustedRdp="NOT_QUALIFIED"});
  // The window may have been closed during the awaits, so controls are touched only while it is
  // not disposed.
  if(!IsDisposed){Preview.Text=Report;Export.Enabled=true;}}catch(Exception x){if(!IsDisposed)Preview.Text="Report unavailable: "+x.GetType().Name;}};
  // The name uses UTC time, so 14:05:09 gives "-140509.json". The saved text is exactly the
  // previewed Report.
  Export.Click+=(a,b)=>{using(var dialog=new SaveFileDialog{Filter="Diagnostic report (*.json)|*.json",FileName="AlnoLix-Diagnostics-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+".json"})if(dialog.ShowDialog(this)==DialogResult.OK)File.WriteAllText(dialog.FileName,Report);};}
 }
}
