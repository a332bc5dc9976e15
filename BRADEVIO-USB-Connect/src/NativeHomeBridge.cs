/*
 * Runs a TCP endpoint bound to loopback that takes one newline-terminated JSON request per
 * connection. It checks the request's token against a random per-instance capability, passes the
 * request to the handler and writes the JSON reply back with a trailing newline. The constructor
 * starts listening straight away, so Port and Capability are valid as soon as it returns. Dispose
 * cancels the accept loop and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlnoLix {
internal sealed class NativeHomeBridge : IDisposable {
 private readonly TcpListener Listener;
 private readonly string Token;
 private readonly Func<Dictionary<string,object>,Task<Dictionary<string,object>>> Handle;
 /// <summary>
 /// The token is 32 random bytes in Base64, which makes 44 characters. Port 0 lets the operating
 /// system pick a free port, and the backlog is 8.
 /// </summary>
 internal NativeHomeBridge(Func<Dictionary<string,object>,Task<Dictionary<string,object>>> handle){Handle=handle;var raw=new byte[32];using(var random=RandomNumberGenerator.Create())random.GetBytes(raw);Token=Convert.ToBase64String(raw);Listener=new TcpListener(IPAddress.Loopback,0);Listener.Start(8);Task.Run(Accept);}
 internal int Port{get{return ((IPEndPoint)Listener.LocalEndpoint).Port;}}internal string Capability{get{return Token;}}
 /// <summary>
 /// At most four connections are served at once, and Serve gives its slot back in finally.
 /// </summary>
 private readonly SemaphoreSlim Slots=new SemaphoreSlim(4,4);
 private readonly CancellationTokenSource Lifetime=new CancellationTokenSource();
 private async Task Accept(){while(!Lifetime.IsCancellationRequested){TcpClient client;try{client=await Listener.AcceptTcpClientAsync();}catch{break;}
   // When all four slots are taken, a new connection is closed at once instead of being queued.
   if(!Slots.Wait(0)){client.Close();continue;}Serve(client);}}
 /// <summary>
 /// Each connection gets 4 seconds in total. When that runs out, the registration closes the
 /// client, which makes a pending read or write fail into the empty catch.
 /// </summary>
 private async void Serve(TcpClient client){try{using(client)using(var deadline=new CancellationTokenSource(4000))using(deadline.Token.Register(()=>client.Close())){var stream=client.GetStream();var buffer=new byte[2048];int length=0;bool complete=false;
   // The request must fit in 2048 bytes. End of stream before any newline drops the connection
   // without a reply.
   while(length<buffer.Length){int n=await stream.ReadAsync(buffer,length,buffer.Length-length);if(n==0)return;length+=n;if(Array.IndexOf(buffer,(byte)10,0,length)>=0){complete=true;break;}}
   // The first newline must also be the last byte received, so any data after it ends the
   // connection without a reply.
   if(!complete)return;int end=Array.IndexOf(buffer,(byte)10,0,length);if(end!=length-1)return;
   var serializer=new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=8};
   var request=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(buffer,0,end));
   object token;if(!request.TryGetValue("token",out token)||!Equal(Convert.ToString(token),Token))return;var result=await Handle(request);
   var output=Encoding.UTF8.GetBytes(serializer.Serialize(result)+"\n");await stream.WriteAsync(output,0,output.Length);}}catch{}finally{Slots.Release();}}
 /// <summary>
 /// Every character is compared even after a mismatch, so the time taken does not depend on where
 /// the strings differ. A null value or one of a different length fails at once.
 /// </summary>
 private static bool Equal(string a,string b){if(a==null||a.Length!=b.Length)return false;int d=0;for(int i=0;i<a.Length;i++)d|=a[i]^b[i];return d==0;}
 public void Dispose(){Lifetime.Cancel();Listener.Stop();}
}
}
