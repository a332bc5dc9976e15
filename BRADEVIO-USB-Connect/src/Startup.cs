/*
 * Keeps a plain-text startup log and sends unhandled errors to it. Call Register first: it makes
 * WinForms catch UI-thread exceptions and pass them to Failure, while non-UI fatal exceptions are
 * only logged. Each Record line holds the time, assembly version and phase. For errors it adds the
 * exception type, HRESULT, an allowed USB reason code and stack method names, never the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
namespace AlnoLix { internal static class Startup { internal static Func<string> LogPathProvider=() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BRADEVIO","USB Connect","Logs","startup.log"); internal static string LogPath { get { return LogPathProvider(); } } private static int Reporting;
 /// <summary>
 /// Once the log exceeds 262144 bytes it is emptied and then appended to. USB codes outside the
 /// listed six are dropped, and logging errors are swallowed.
 /// </summary>
 internal static void Record(string phase,Exception error=null){try{Directory.CreateDirectory(Path.GetDirectoryName(LogPath));if(File.Exists(LogPath) && new FileInfo(LogPath).Length>262144)File.WriteAllText(LogPath,"");string line=DateTime.UtcNow.ToString("o")+" | "+typeof(Startup).Assembly.GetName().Version+" | "+phase;if(error!=null){line+=" | "+error.GetType().FullName+" | HRESULT="+error.HResult.ToString("X8");string usbCode=error.Data["BradevioUsbValidationCode"] as string;if(Array.IndexOf(new[]{"USB_TICKET_TIME_INVALID","USB_SESSION_EXPIRED","USB_LAUNCH_EXPIRED","USB_LAUNCH_WINDOW_INVALID","USB_SESSION_WINDOW_INVALID","USB_LAUNCH_AFTER_SESSION"},usbCode)>=0)line+=" | USB_REASON="+usbCode;var trace=new StackTrace(error,false).GetFrames();if(trace!=null)foreach(var frame in trace){var m=frame.GetMethod();if(m!=null)line+="\r\n  "+(m.DeclaringType==null?"":m.DeclaringType.FullName)+"."+m.Name;}}File.AppendAllText(LogPath,line+"\r\n");}catch{} }
 /// <summary>
 /// Interlocked.Exchange lets only the first failure show the dialog. Application.Exit runs even if
 /// the message box throws.
 /// </summary>
 internal static void Failure(Exception ex){if(Interlocked.Exchange(ref Reporting,1)!=0)return;Record("App error",ex);try{try{MessageBox.Show("AlnoLix could not continue. Close and reopen the app.\r\n\r\nError: "+ex.GetType().Name+" ("+ex.HResult.ToString("X8")+")\r\n\r\nDiagnostic log:\r\n"+LogPath+"\r\n\r\nThe log excludes account credentials and error-message contents.","AlnoLix — startup help",MessageBoxButtons.OK,MessageBoxIcon.Error);}catch{}}finally{Application.Exit();}}
 internal static void Register(){Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);Application.ThreadException+=(s,e)=>Failure(e.Exception);AppDomain.CurrentDomain.UnhandledException+=(s,e)=>{var ex=e.ExceptionObject as Exception;if(ex!=null)Record("Fatal error",ex);};Record("Application starting");} } }
