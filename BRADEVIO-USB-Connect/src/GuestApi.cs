/*
 * Sends a dictionary as a JSON POST to the relay's guest endpoint and returns the decoded JSON
 * object reply, recording the outcome in LastDiagnostic. Call fixes the path and a 20-second
 * limit. Request serializes the body, runs the blocking Send on the thread pool and stops waiting
 * one second after the limit. Send holds one of four Workers slots for the whole exchange and
 * updates a stage label, so a failure reports where it stopped.
 */
namespace AlnoLix { internal static class GuestApi { internal const string Origin="https://relay.support.example:8443"; internal static string LastDiagnostic="No customer-service request completed yet.";
 internal static System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string,object>> Call(System.Collections.Generic.Dictionary<string,object> body){return Request(new System.Uri(Origin+"/guest"),body,20000);}
 internal static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string,object>> Request(System.Uri endpoint,System.Collections.Generic.Dictionary<string,object> body,int timeout){
  string json=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body);
  var work=System.Threading.Tasks.Task.Run(()=>Send(endpoint,json,timeout));
  // If the extra second passes first, the caller is released but Send keeps running and still
  // holds its Workers slot. Observe awaits that task so its later fault is swallowed rather than
  // left unobserved.
  if(await System.Threading.Tasks.Task.WhenAny(work,System.Threading.Tasks.Task.Delay(timeout+1000)).ConfigureAwait(false)!=work){Observe(work);LastDiagnostic="Customer-service request exceeded its deadline (proxy, DNS, TLS or response).";throw new System.Exception("Customer service did not respond within 20 seconds. Open Connection details for the result.");}
  return await work.ConfigureAwait(false); }
 static async void Observe(System.Threading.Tasks.Task task){try{await task.ConfigureAwait(false);}catch{}}
 static readonly System.Threading.SemaphoreSlim Workers=new System.Threading.SemaphoreSlim(4,4);
 static System.Collections.Generic.Dictionary<string,object> Send(System.Uri endpoint,string json,int timeout){
  // Wait(0) does not block: with four sends still in flight, abandoned ones included, a new
  // attempt fails at once. This throw comes before the try, so no slot is released that was never
  // taken.
  if(!Workers.Wait(0)) throw new System.Exception("Previous connection attempts are still finishing. Please wait before retrying.");
  string stage="Creating HTTPS request";try{
   System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
   var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(endpoint);request.Method="POST";request.ContentType="application/json; charset=utf-8";request.Accept="application/json";request.AllowAutoRedirect=false;request.Timeout=timeout;request.ReadWriteTimeout=timeout;request.KeepAlive=false;request.ServicePoint.Expect100Continue=false;
   byte[] data=System.Text.Encoding.UTF8.GetBytes(json);request.ContentLength=data.Length;
   // The timer aborts the request once the timeout elapses, which bounds the whole exchange, since
   // Timeout and ReadWriteTimeout each limit only single operations.
   using(new System.Threading.Timer(a=>{try{request.Abort();}catch{}},null,timeout,System.Threading.Timeout.Infinite)){
    stage="Sending request (Windows proxy / DNS / TLS)";using(var output=request.GetRequestStream())output.Write(data,0,data.Length);
    // With redirects disabled, a 3xx reply comes back here as a normal response, so this check
    // rejects it along with any other non-2xx code.
    stage="Waiting for customer-service response";using(var response=(System.Net.HttpWebResponse)request.GetResponse()){int code=(int)response.StatusCode;if(code<200||code>=300)throw new System.IO.InvalidDataException("Customer service returned HTTP "+code+". Redirects are not followed.");
     // The size check runs before each write: with 63488 bytes buffered, a full 4096-byte chunk
     // gives 67584, which is over 65536 and fails. The strict UTF-8 decoder throws on invalid
     // bytes, and a JSON null body decodes to null.
     stage="Reading customer-service response";using(var raw=response.GetResponseStream())using(var buffer=new System.IO.MemoryStream()){byte[] chunk=new byte[4096];int count;while((count=raw.Read(chunk,0,chunk.Length))>0){if(buffer.Length+count>65536)throw new System.IO.InvalidDataException("Customer-service response exceeded the size limit.");buffer.Write(chunk,0,count);}var decoded=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(new System.Text.UTF8Encoding(false,true).GetString(buffer.ToArray()));if(decoded==null)throw new System.IO.InvalidDataException("Customer service returned an empty configuration.");
    LastDiagnostic="Customer service: HTTP "+code+"; response received successfully.";return decoded;}}}
  }catch(System.Net.WebException en){string detail=en.Status.ToString();var response=en.Response as System.Net.HttpWebResponse;if(response!=null){detail="HTTP "+((int)response.StatusCode);response.Dispose();}LastDiagnostic=stage+": "+detail;throw new System.Exception("Customer-service connection failed: "+detail+". Open Connection details.");}
  catch(System.Exception ex){LastDiagnostic=stage+": "+ex.GetType().Name;throw;}finally{Workers.Release();}
}} }
