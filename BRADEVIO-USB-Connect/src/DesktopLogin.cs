/*
 * Runs a browser sign-in that hands the result back to this window. The form makes a random
 * verifier and a random state, hashes the verifier into a SHA-256 challenge and opens the portal
 * in the browser, passing the port of a loopback TCP listener. It then waits for the portal to
 * post a code back to that port. ReadCallback checks that one hand-parsed HTTP request strictly.
 * BeginLogin passes the code and verifier to DesktopAccount.LoginWithProvider, and BrowserReply
 * sends a short HTML page to the browser. Listener and LoginClosed are shared with the FormClosed
 * handler, so closing the window ends the wait.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace AlnoLix {
 public sealed class DesktopLogin:Form {
  /// <summary>
  /// LoginClosed is set only by FormClosed; BeginLogin checks it so it neither writes to a closed
  /// form nor keeps an account. Account is assigned only after a successful provider login.
  /// </summary>
  readonly Label Status=new Label{Dock=DockStyle.Fill};readonly Button Tuning=new Button(),Bay=new Button();TcpListener Listener;bool LoginClosed;public DesktopAccount Account{get;private set;}
  /// <summary>
  /// Turns 32 random bytes into 64 lowercase hex characters by dropping the "-" separators that
  /// BitConverter puts between byte pairs.
  /// </summary>
  static string RandomHex(){byte[] b=new byte[32];using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// A provider of "bay" or "tuning" starts the login once the form is shown; any other value waits
  /// for a button click. Stopping Listener on close makes a pending accept fail, and BeginLogin's
  /// catch then leaves Status alone because LoginClosed is already true.
  /// </summary>
  public DesktopLogin(string provider=null){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Text="AlnoLix — Log in";Size=new Size(600,440);MinimumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",11);var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(35),RowCount=5,ColumnCount=1};Controls.Add(root);foreach(int h in new[]{65,80,58,58})root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.Controls.Add(new Label{Text="ALNOLIX",Font=new Font("Segoe UI",25,FontStyle.Bold),Dock=DockStyle.Fill});root.Controls.Add(new Label{Text="One account. Your computers.\r\nLog in through your browser. Connect opens automatically when you finish.",Dock=DockStyle.Fill});Tuning.Text="Log in with BRADEVIO Tuning";Bay.Text="Log in with BRADEVIO Bay";Tuning.Dock=Bay.Dock=DockStyle.Fill;root.Controls.Add(Tuning);root.Controls.Add(Bay);root.Controls.Add(Status);Tuning.Click+=async(_,__)=>await BeginLogin(false);Bay.Click+=async(_,__)=>await BeginLogin(true);Status.Text="No sign-in files or pasted codes. Remote access still requires your approval.";ConnectTheme.Apply(this);FormClosed+=delegate{LoginClosed=true;if(Listener!=null)Listener.Stop();};if(provider=="bay" || provider=="tuning")Shown+=async(_,__)=>await BeginLogin(provider=="bay");}
  /// <summary>
  /// Port 0 lets the system choose a free loopback port, which goes into next so the portal knows
  /// where to post. Each accepted connection gets 5 seconds to send its request. A slow or invalid
  /// request gets closed or answered with 400 and the loop keeps waiting, so a stray request does
  /// not end the login. Only the 5-minute deadline, a closed form or a failure in LoginWithProvider
  /// ends the wait. With 0.4 ms left the delay truncates to 0 and Math.Max raises it to 1.
  /// </summary>
  async Task BeginLogin(bool bay){Tuning.Enabled=Bay.Enabled=false;string verifier=RandomHex(),state=RandomHex();try{string challenge;using(SHA256 hash=SHA256.Create())challenge=BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(verifier))).Replace("-","").ToLowerInvariant();Listener=new TcpListener(IPAddress.Loopback,0);Listener.Start(4);int port=((IPEndPoint)Listener.LocalEndpoint).Port;string next="/connect-login?challenge="+challenge+"&state="+state+"&port="+port.ToString();string url=DesktopAccount.Portal+(bay?"/bay-signin?next=":"/signin?return_to=")+Uri.EscapeDataString(next);Status.Text=bay?"Complete BRADEVIO Bay login in your browser. This uses the existing BRADEVIO Tuning / Bay account connection.":"Complete BRADEVIO Tuning login in your browser.";Process.Start(url);DateTime deadline=DateTime.UtcNow.AddMinutes(5);while(!LoginClosed && DateTime.UtcNow<deadline){var accept=Listener.AcceptTcpClientAsync();if(await Task.WhenAny(accept,Task.Delay(Math.Max(1,(int)(deadline-DateTime.UtcNow).TotalMilliseconds)))!=accept)throw new Exception("Login timed out. Try again.");using(TcpClient client=await accept){try{var read=ReadCallback(client,port,state);if(await Task.WhenAny(read,Task.Delay(5000))!=read){client.Close();continue;}string code=await read;if(code==null){await BrowserReply(client,"400 Bad Request","This login request is invalid. Return to AlnoLix.");continue;}DesktopAccount account=new DesktopAccount();try{await account.LoginWithProvider(code,verifier);if(LoginClosed){account.Dispose();return;}Account=account;await BrowserReply(client,"200 OK","You are logged in. Return to AlnoLix. You can close this page.");DialogResult=DialogResult.OK;Close();return;}catch{account.Dispose();throw;}}catch(IOException){continue;}}}}catch(Exception ex){if(!LoginClosed)Status.Text=ex.Message;}finally{if(Listener!=null){Listener.Stop();Listener=null;}if(!LoginClosed)Tuning.Enabled=Bay.Enabled=true;}}
  /// <summary>
  /// Reads at most 16384 bytes in 1024-byte chunks and returns null on end of stream. If no blank
  /// line has arrived by the time more than 8192 bytes are read, the request is rejected. The
  /// request line must match exactly, and header names must be unique (ignoring case) and
  /// non-empty. Host must name this port and Origin must equal Portal. Content-Length must be 1 to
  /// 4000, and bytes past it are ignored. The body must hold exactly two unique keys: state, which
  /// must equal the expected value, and code, which must be 72 characters of lowercase hex digits
  /// or hyphens.
  /// </summary>
  static async Task<string> ReadCallback(TcpClient client,int port,string state){NetworkStream stream=client.GetStream();byte[] data=new byte[16384];int used=0,end=-1,length=0;while(used<data.Length){int n=await stream.ReadAsync(data,used,Math.Min(1024,data.Length-used));if(n==0)return null;used+=n;if(end<0){string header=Encoding.ASCII.GetString(data,0,used);int at=header.IndexOf("\r\n\r\n",StringComparison.Ordinal);if(at<0){if(used>8192)return null;continue;}end=at+4;string[] lines=header.Substring(0,at).Split(new[]{"\r\n"},StringSplitOptions.None);if(lines[0]!="POST /bradevio-login/ HTTP/1.1")return null;var fields=new System.Collections.Generic.Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);for(int i=1;i<lines.Length;i++){int colon=lines[i].IndexOf(':');if(colon<1 || fields.ContainsKey(lines[i].Substring(0,colon)))return null;fields[lines[i].Substring(0,colon)]=lines[i].Substring(colon+1).Trim();}string v;if(!fields.TryGetValue("Host",out v)||v!="127.0.0.1:"+port.ToString() ||!fields.TryGetValue("Origin",out v)||v!=DesktopAccount.Portal ||fields.ContainsKey("Transfer-Encoding") ||!fields.TryGetValue("Content-Type",out v)||!v.StartsWith("application/x-www-form-urlencoded",StringComparison.OrdinalIgnoreCase) ||!fields.TryGetValue("Content-Length",out v)||!int.TryParse(v,out length)||length<1||length>4000)return null;}if(end>=0 && used>=end+length){var values=new System.Collections.Generic.Dictionary<string,string>();foreach(string part in Encoding.UTF8.GetString(data,end,length).Split('&')){int equal=part.IndexOf('=');if(equal<1)return null;string k=Uri.UnescapeDataString(part.Substring(0,equal));if(values.ContainsKey(k))return null;values[k]=Uri.UnescapeDataString(part.Substring(equal+1).Replace("+"," "));}string actual,code;if(values.Count!=2||!values.TryGetValue("state",out actual) || actual!=state || !values.TryGetValue("code",out code) || !Regex.IsMatch(code,"^[a-f0-9-]{72}$"))return null;return code;}}return null;}
  /// <summary>
  /// The body is encoded first so Content-Length matches its UTF-8 byte count. Connection: close
  /// fits the one request answered per connection. An IOException is ignored because the browser
  /// may already have gone away.
  /// </summary>
  static async Task BrowserReply(TcpClient client,string status,string message){try{var body=Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>AlnoLix</title><h1>AlnoLix</h1><p>"+message+"</p>");var head=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+"\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\nContent-Length: "+body.Length.ToString()+"\r\nConnection: close\r\n\r\n");await client.GetStream().WriteAsync(head,0,head.Length);await client.GetStream().WriteAsync(body,0,body.Length);}catch(IOException){}}
 }
}
