/*
 * Client for the account service. Every request is a JSON object POSTed to one endpoint and told
 * apart by its "action" field, with the session sent as a bearer token once login has stored it.
 * Call parses each reply, turns errors into exceptions, and by default follows up with Refresh.
 * Refresh reloads Dashboard, Role and CompanyAdmin, so those properties track the server after
 * each change. Logout clears all of this state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlnoLix {
 /// <summary>
 /// Client of the BRADEVIO account service that the workspace windows use. Signed out until
 /// LoginWithProvider; the session travels as a bearer token.
 /// </summary>
 public sealed class DesktopAccount : IDisposable {
  internal const string Portal="https://portal.example";
  /// <summary>
  /// One HttpClient serves all requests of this account, with a 20-second timeout, and is disposed
  /// by Dispose.
  /// </summary>
  private readonly HttpClient Http=new HttpClient{Timeout=TimeSpan.FromSeconds(20)};
  private string Session;
  public Dictionary<string,object> Dashboard{get;private set;}
  public string Role{get;private set;}
  public bool CompanyAdmin{get;private set;}
  /// <summary>
  /// The login call skips the automatic refresh because Session is not yet set; Refresh runs only
  /// after the token is stored.
  /// </summary>
  public async Task LoginWithProvider(string code,string verifier){var reply=await Call(new Dictionary<string,object>{{"action","login"},{"code",code},{"verifier",verifier}},false).ConfigureAwait(false);Session=Convert.ToString(reply["session"]);await Refresh().ConfigureAwait(false);}
  /// <summary>
  /// An HTTP error or a reply holding "error" throws with that text, which the windows show.
  /// </summary>
  public async Task<Dictionary<string,object>> Call(Dictionary<string,object> request,bool refresh=true){
   Dictionary<string,object> reply;
   using(var response=await Send(request).ConfigureAwait(false)){
    string body=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    // A body that is not valid JSON makes the serializer throw ArgumentException, so reply stays
    // null.
    try{reply=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(body);}catch(ArgumentException){reply=null;}
    // A reply holding "error" wins even on a non-success status.
    if(reply!=null&&reply.ContainsKey("error"))throw new Exception(Convert.ToString(reply["error"]));
    // For example, HTTP 200 with a non-JSON body still throws "returned HTTP 200".
    if(!response.IsSuccessStatusCode||reply==null)throw new Exception("BRADEVIO account service returned HTTP "+(int)response.StatusCode+".");
   }
   // Refresh calls Call with refresh false, which prevents endless recursion; each default call
   // therefore costs two requests.
   if(refresh)await Refresh().ConfigureAwait(false);
   return reply;
  }
  private Task<HttpResponseMessage> Send(Dictionary<string,object> request,HttpCompletionOption completion=HttpCompletionOption.ResponseContentRead){
   var message=new HttpRequestMessage(HttpMethod.Post,Portal+"/connect-api"){Content=new StringContent(new JavaScriptSerializer().Serialize(request),Encoding.UTF8,"application/json")};
   // Before login, requests go out without an Authorization header.
   if(Session!=null)message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Session);
   return Http.SendAsync(message,completion);
  }
  /// <summary>
  /// Dashboard is assigned last, so if the identity fields are missing or malformed the previous
  /// dashboard stays in place.
  /// </summary>
  public async Task Refresh(){var dashboard=await Call(new Dictionary<string,object>{{"action","dashboard"}},false).ConfigureAwait(false);var identity=(Dictionary<string,object>)dashboard["identity"];Role=Convert.ToString(identity["role"]);CompanyAdmin=Convert.ToBoolean(identity["company_admin"]);Dashboard=dashboard;}
  /// <summary>
  /// Without a dashboard or a "features" entry, every feature reads as absent.
  /// </summary>
  public bool HasFeature(string key){if(Dashboard==null||!Dashboard.ContainsKey("features"))return false;foreach(object feature in (IEnumerable)Dashboard["features"])if(Convert.ToString(feature)==key)return true;return false;}
  public void OpenDashboard(){try{Process.Start(new ProcessStartInfo(Portal+"/dashboard"){UseShellExecute=true});}catch{MessageBox.Show("Open "+Portal+"/dashboard in your browser.","AlnoLix");}}
  public Task Presence(string state){return Call(new Dictionary<string,object>{{"action","presence"},{"state",state}},false);}
  /// <summary>
  /// Streams the release archive to path and stops at once when it passes size bytes.
  /// </summary>
  public async Task DownloadUpdate(string path,long size){
   // Headers-only completion lets the body stream to disk instead of being buffered in memory.
   using(var response=await Send(new Dictionary<string,object>{{"action","update_download"}},HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)){
    if(!response.IsSuccessStatusCode)throw new IOException("Update download failed: HTTP "+(int)response.StatusCode);
    // CreateNew throws if the target file already exists.
    using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
     byte[] buffer=new byte[65536];long total=0;int read;
     // The size check comes before each write. With size 100000, the second 65536-byte read brings
     // total to 131072 and throws, leaving 65536 bytes written.
     while((read=await input.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false))>0){total+=read;if(total>size)throw new InvalidDataException("Update download is larger than its release");await output.WriteAsync(buffer,0,read).ConfigureAwait(false);}
    }
   }
  }
  /// <summary>
  /// The session is forgotten even when the service cannot be told.
  /// </summary>
  public async Task Logout(){if(Session==null)return;try{await Call(new Dictionary<string,object>{{"action","logout"}},false).ConfigureAwait(false);}finally{Session=null;Dashboard=null;Role=null;CompanyAdmin=false;}}
  /// <summary>
  /// Only the HttpClient is released; the service is not told to log out.
  /// </summary>
  public void Dispose(){Http.Dispose();}
 }
}
