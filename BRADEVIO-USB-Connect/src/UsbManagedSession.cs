/*
 * Hands a validated USB approval grant from this process to a helper process over a private named
 * pipe. The parent builds the session, which requires the grant to name the current process and
 * creates a pipe open only to the current user, Administrators and LocalSystem. Arguments supplies
 * the helper's command line, and AuthorizeAsync then waits for that helper. The helper calls
 * Receive, sends "NFGUSB/1", reads the grant as JSON, revalidates it and replies "ACCEPTED" plus
 * the session id. Every message is one newline-terminated line of at most 4096 bytes, bounded by
 * an expiry and a stop test.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlnoLix {
    public sealed class UsbManagedSession : IDisposable {
        /// <summary>
        /// Both ends use these to confirm the peer process: the server checks the client's id in
        /// AuthorizeAsync, and the client checks the server's id in Receive.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);
        /// <summary>
        /// The 32-hex-digit suffix gives each session its own pipe name; Receive accepts only this
        /// exact form.
        /// </summary>
        readonly string PipeName = "NFGUSBManaged-" + Guid.NewGuid().ToString("N");
        readonly UsbManagedGrant Grant;
        readonly NamedPipeServerStream Pipe;
        bool Disposed;
        /// <summary>
        /// Replaceable delegate that ReportPath calls on each use.
        /// </summary>
        internal static Func<string> ReportDirectory = () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AlnoLix-Test-Reports");

        /// <summary>
        /// Throws unless the grant passes Validate and names this process by both id and start
        /// time. It stores an independent copy made by a JSON round-trip, so later edits to the
        /// caller's object do not change what is sent. The pipe ACL disables inheritance, and
        /// maxInstances is 1, so only one client connects at a time.
        /// </summary>
        public UsbManagedSession(UsbManagedGrant grant) {
            Validate(grant);
            using (var current=Process.GetCurrentProcess()) if (grant.ParentId != current.Id || grant.ParentStartUtcTicks != current.StartTime.ToUniversalTime().Ticks) throw new InvalidOperationException("The USB consent belongs to another BRADEVIO process.");
            Grant = new JavaScriptSerializer().Deserialize<UsbManagedGrant>(new JavaScriptSerializer().Serialize(grant));
            var security = new PipeSecurity();
            security.SetAccessRuleProtection(true,false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
            Pipe=new NamedPipeServerStream(PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security);
        }
        /// <summary>
        /// Produces exactly the four tokens Receive parses: the flag, the pipe name, and the parent
        /// id and start ticks as invariant digits.
        /// </summary>
        public string Arguments { get { return "--managed-session " + PipeName + " " + Grant.ParentId.ToString(CultureInfo.InvariantCulture) + " " + Grant.ParentStartUtcTicks.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Tags the exception with a code in Data so callers can tell approval failures apart
        /// without parsing the message.
        /// </summary>
        static ArgumentException ApprovalError(string code,string message) {
            var error=new ArgumentException(message);
            error.Data["BradevioUsbValidationCode"]=code;
            return error;
        }
        /// <summary>
        /// Caps a server deadline at one hour after local now. For example, with now at 10:00 UTC a
        /// 12:00 deadline becomes 11:00, while a 10:20 deadline stays 10:20. Both values must be
        /// Utc kind, and now must leave room to add an hour without passing DateTime.MaxValue.
        /// </summary>
        internal static DateTime BoundTicketDeadline(DateTime approvedServerDeadlineUtc,DateTime localNowUtc) {
            long maximumWindow=TimeSpan.FromHours(1).Ticks;
            if (approvedServerDeadlineUtc.Kind!=DateTimeKind.Utc || localNowUtc.Kind!=DateTimeKind.Utc || localNowUtc.Ticks<=0 || localNowUtc.Ticks>DateTime.MaxValue.Ticks-maximumWindow) throw ApprovalError("USB_TICKET_TIME_INVALID","The USB session time could not be validated. Select the device and approve it again.");
            if (approvedServerDeadlineUtc <= localNowUtc) throw ApprovalError("USB_SESSION_EXPIRED","USB approval expired. Select the device and approve it again.");
            return new DateTime(Math.Min(approvedServerDeadlineUtc.Ticks,localNowUtc.Ticks+maximumWindow),DateTimeKind.Utc);
        }
        /// <summary>
        /// Throws at the first failed rule. It runs in the constructor, again before sending, and
        /// in Receive after parsing. The launch expiry must fall within the next 60 seconds, the
        /// session end within the next hour, and the launch expiry no later than the session end.
        /// </summary>
        internal static void Validate(UsbManagedGrant grant) {
            if (grant==null || (grant.Mode!="share" && grant.Mode!="attach")) throw new ArgumentException("Invalid USB operation.");
            UsbTestPolicy.Bus(grant.Bus);
            if (grant.Force && grant.Mode!="share") throw new ArgumentException("Only explicit customer approval can authorize a compatibility driver for the selected device.");
            // The ready event name must be the stop event name plus "-ready", so one id fixes
            // both.
            if (!Regex.IsMatch(grant.SessionId??"","^[a-f0-9]{32}$") || !Regex.IsMatch(grant.StopEvent??"","^NFGUSB-[a-f0-9]{32}$") || grant.ReadyEvent!=grant.StopEvent+"-ready") throw new ArgumentException("Invalid USB session controls.");
            // The parent start time may not lie in the future.
            if (!(grant.ParentId>0 && grant.ParentStartUtcTicks>0) || grant.ParentStartUtcTicks>DateTime.UtcNow.Ticks) throw new ArgumentException("Invalid BRADEVIO parent identity.");
            long now=DateTime.UtcNow.Ticks;
            if (grant.ExpiresUtcTicks<=now) throw ApprovalError("USB_LAUNCH_EXPIRED","USB approval expired. Select the device and approve it again.");
            if (grant.ExpiresUtcTicks>now+TimeSpan.FromSeconds(60).Ticks) throw ApprovalError("USB_LAUNCH_WINDOW_INVALID","The USB startup approval exceeds its allowed duration. Select the device and approve it again.");
            if (grant.SessionEndsUtcTicks<=now) throw ApprovalError("USB_SESSION_EXPIRED","USB approval expired. Select the device and approve it again.");
            if (grant.SessionEndsUtcTicks>now+TimeSpan.FromHours(1).Ticks) throw ApprovalError("USB_SESSION_WINDOW_INVALID","The USB session time could not be validated. Select the device and approve it again.");
            if (grant.ExpiresUtcTicks>grant.SessionEndsUtcTicks) throw ApprovalError("USB_LAUNCH_AFTER_SESSION","The USB startup approval outlasts the device approval. Select the device and approve it again.");
            UsbTestPolicy.TcpPort(grant.TcpPort.ToString(CultureInfo.InvariantCulture));
            // Share mode requires port 3240 and a 64-hex fingerprint; the next check still rejects
            // a malformed fingerprint in attach mode.
            if (grant.Mode=="share" && (grant.TcpPort!=3240 || !Regex.IsMatch(grant.Fingerprint??"","^[a-f0-9]{64}$"))) throw new ArgumentException("The exact customer device identity is required.");
            if (!string.IsNullOrEmpty(grant.Fingerprint) && !Regex.IsMatch(grant.Fingerprint,"^[a-f0-9]{64}$")) throw new ArgumentException("Invalid selected USB device identity.");
        }
        /// <summary>
        /// Adds a fault-only continuation that reads Exception, so an abandoned task that later
        /// fails does not raise an unobserved task exception.
        /// </summary>
        static void Observe(Task task) {
            task.ContinueWith(t=>{ var ignored=t.Exception; },TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Polls every 100 ms, so when the stop test fires or expires passes, the operation is
        /// abandoned rather than cancelled. After completion it awaits the task to rethrow any
        /// fault, then checks again so a result that arrives late is still refused.
        /// </summary>
        static async Task Bounded(Task task,Func<bool> cancelled,long expires) {
            while (!task.IsCompleted) {
                if (cancelled() || DateTime.UtcNow.Ticks>=expires) { Observe(task); throw new OperationCanceledException("USB approval was cancelled or expired."); }
                await Task.WhenAny(task,Task.Delay(100)).ConfigureAwait(false);
            }
            await task.ConfigureAwait(false);
            if (cancelled() || DateTime.UtcNow.Ticks>=expires) throw new OperationCanceledException("USB approval was cancelled or expired.");
        }
        /// <summary>
        /// Each read requests only the room left under 4096 bytes. For example, after 4000 bytes
        /// without a newline the next read asks for 96, and if that also lacks one the loop ends
        /// and throws. The newline must be the last byte of its read and is excluded from the
        /// result. A zero-byte read means the peer closed the channel, and invalid UTF-8 throws.
        /// </summary>
        static async Task<string> ReadLine(Stream stream,Func<bool> cancelled,long expires) {
            var bytes=new MemoryStream();var buffer=new byte[4096];
            while (bytes.Length<4096) {
                var read=stream.ReadAsync(buffer,0,4096-(int)bytes.Length);await Bounded(read,cancelled,expires).ConfigureAwait(false);
                if (read.Result==0) throw new IOException("The USB consent channel closed.");
                int newline=Array.IndexOf(buffer,(byte)10,0,read.Result);
                if (newline>=0) {
                    if (newline!=read.Result-1) throw new InvalidDataException("Unexpected extra USB consent data.");
                    bytes.Write(buffer,0,newline);return new UTF8Encoding(false,true).GetString(bytes.ToArray());
                }
                bytes.Write(buffer,0,read.Result);
            }
            throw new InvalidDataException("USB consent message exceeded its limit.");
        }
        /// <summary>
        /// Uses the same strict encoding and 4096-byte ceiling as ReadLine, with the newline
        /// counted in the limit.
        /// </summary>
        static Task WriteLine(Stream stream,string text) {
            byte[] data=new UTF8Encoding(false,true).GetBytes(text+"\n");if (data.Length>4096) throw new InvalidDataException("USB consent message exceeded its limit.");
            return stream.WriteAsync(data,0,data.Length);
        }
        /// <summary>
        /// Accepts up to four connections. A client whose process id is not the helper's is
        /// disconnected and the loop continues, but once the right client connects, any protocol
        /// mismatch throws instead of retrying. The grant is revalidated before sending because
        /// time has passed since construction. Dispose in finally means a session authorizes at
        /// most once.
        /// </summary>
        public async Task AuthorizeAsync(Process helper,Func<bool> cancelled) {
            if (helper==null || cancelled==null) throw new ArgumentNullException();
            // Also stops when the helper exits or the session is disposed.
            Func<bool> stopped=()=>Disposed || cancelled() || helper.HasExited;
            try {
                for (int attempt=0;attempt<4;attempt++) {
                    await Bounded(Pipe.WaitForConnectionAsync(),stopped,Grant.ExpiresUtcTicks).ConfigureAwait(false);
                    uint peer;if (!GetNamedPipeClientProcessId(Pipe.SafePipeHandle.DangerousGetHandle(),out peer) || peer!=(uint)helper.Id) { Pipe.Disconnect();continue; }
                    if (await ReadLine(Pipe,stopped,Grant.ExpiresUtcTicks).ConfigureAwait(false)!="NFGUSB/1") throw new InvalidDataException("Invalid USB helper protocol.");
                    Validate(Grant);
                    await Bounded(WriteLine(Pipe,new JavaScriptSerializer().Serialize(Grant)),stopped,Grant.ExpiresUtcTicks).ConfigureAwait(false);
                    if (await ReadLine(Pipe,stopped,Grant.ExpiresUtcTicks).ConfigureAwait(false)!="ACCEPTED " + Grant.SessionId) throw new InvalidDataException("The USB helper did not accept this approval.");
                    return;
                }
                throw new IOException("The authorized USB helper did not connect.");
            } finally { Dispose(); }
        }
        /// <summary>
        /// Checks that the parent is alive, has the same start time, runs in the same Windows
        /// session, and runs from BRADEVIO-USB-Connect.exe in this directory.
        /// </summary>
        static void VerifyParent(int parentId,long started) {
            // GetProcessById throws when no process has the id, and the start-time comparison
            // catches a reused process id.
            using (var parent=Process.GetProcessById(parentId)) using (var current=Process.GetCurrentProcess()) {
                string expected=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BRADEVIO-USB-Connect.exe"));
                if (parent.HasExited || parent.StartTime.ToUniversalTime().Ticks!=started || parent.SessionId!=current.SessionId || !string.Equals(Path.GetFullPath(parent.MainModule.FileName),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("USB approval requires the running BRADEVIO app from this installation.");
            }
        }
        /// <summary>
        /// Runs synchronously in the helper process. NumberStyles.None rejects signs, spaces and
        /// separators in the numeric arguments. The exchange must finish within 60 seconds, and
        /// stopped reruns VerifyParent on every 100 ms poll, so it ends once the parent fails that
        /// check.
        /// </summary>
        public static UsbManagedGrant Receive(string[] args) {
            int parentId;long started;
            if (args==null || args.Length!=4 || args[0]!="--managed-session" || !Regex.IsMatch(args[1]??"","^NFGUSBManaged-[a-f0-9]{32}$") || !int.TryParse(args[2],NumberStyles.None,CultureInfo.InvariantCulture,out parentId) || parentId<=0 || !long.TryParse(args[3],NumberStyles.None,CultureInfo.InvariantCulture,out started) || started<=0) throw new ArgumentException("A valid BRADEVIO consent channel is required.");
            VerifyParent(parentId,started);long expires=DateTime.UtcNow.AddSeconds(60).Ticks;Func<bool> stopped=()=>{try { VerifyParent(parentId,started);return false; } catch { return true; }};
            // Identification level lets the server see who the client is without acting as it.
            using (var pipe=new NamedPipeClientStream(".",args[1],PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Identification)) {
                pipe.Connect(10000);
                uint peer;if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out peer) || peer!=(uint)parentId) throw new InvalidOperationException("The USB consent channel belongs to another process.");
                Bounded(WriteLine(pipe,"NFGUSB/1"),stopped,expires).GetAwaiter().GetResult();
                string json=ReadLine(pipe,stopped,expires).GetAwaiter().GetResult();
                var grant=new JavaScriptSerializer{MaxJsonLength=4096,RecursionLimit=8}.Deserialize<UsbManagedGrant>(json);Validate(grant);
                // The grant must name the same parent that the command line named.
                if (grant.ParentId!=parentId || grant.ParentStartUtcTicks!=started) throw new InvalidOperationException("USB approval parent changed.");
                VerifyParent(parentId,started);
                // Both events must already exist, or OpenExisting throws. If the stop event is
                // already signalled, the session is refused before acceptance is sent.
                using (var stop=System.Threading.EventWaitHandle.OpenExisting(grant.StopEvent)) using (System.Threading.EventWaitHandle.OpenExisting(grant.ReadyEvent)) if (stop.WaitOne(0)) throw new OperationCanceledException("The BRADEVIO USB session already stopped.");
                // This final write is bounded by the grant's own launch expiry rather than the
                // local 60-second limit.
                Bounded(WriteLine(pipe,"ACCEPTED " + grant.SessionId),stopped,grant.ExpiresUtcTicks).GetAwaiter().GetResult();
                return grant;
            }
        }
        /// <summary>
        /// The id must be 32 lowercase hex digits before it becomes part of a file name, so no path
        /// characters can enter it.
        /// </summary>
        public static string ReportPath(string sessionId) {
            if (!Regex.IsMatch(sessionId??"","^[a-f0-9]{32}$")) throw new ArgumentException("Invalid USB report identity.");
            return Path.Combine(ReportDirectory(),"USB-Managed-" + sessionId + ".txt");
        }
        /// <summary>
        /// Repeat calls do nothing. Setting Disposed also trips the stop test in AuthorizeAsync.
        /// </summary>
        public void Dispose() { if (Disposed) return;Disposed=true;Pipe.Dispose(); }
    }
}
