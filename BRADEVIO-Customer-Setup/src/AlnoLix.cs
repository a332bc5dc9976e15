/*
 * Prepares a Windows PC for a remote-support engine and licenses it against a customer-service web
 * endpoint. Conflict checks look for a separate service, a running process or an unmarked settings
 * folder, and report each through a RustDeskConflictException whose Kind tells the caller which
 * case applies. Backing up the settings folder is guarded by a session-wide named semaphore and
 * renames the folder rather than copying it. Technician activation keeps a per-user,
 * DPAPI-protected token bound to a hash of the machine identity and sends it with every licensing
 * call. All server calls go through GuestApi, which posts JSON over HTTPS under a hard deadline,
 * with a 64 KiB response cap and at most four requests in flight, and records the failing stage in
 * LastDiagnostic.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace AlnoLix
{
/// <summary>
/// Kind records which conflict check failed, so a caller can offer a matching remedy instead of
/// parsing the message text.
/// </summary>
internal sealed class RustDeskConflictException : Exception
{
    internal readonly RustDeskConflictKind Kind;
    internal RustDeskConflictException(RustDeskConflictKind kind, string message) : base(message) { Kind = kind; }
}

internal static class RustDeskEnvironment
{
    /// <summary>
    /// The Local\ prefix scopes this semaphore name to the current Windows session, so windows in
    /// other sessions do not block each other.
    /// </summary>
    internal const string OwnershipName = @"Local\BRADEVIO-RustDesk-Companion";
    /// <summary>
    /// Resolves to %AppData%\AlnoLix\config for the current user and is recomputed on every read.
    /// </summary>
    internal static string ConfigDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoLix", "config"); } }
    /// <summary>
    /// Looks for two outside conflicts in order: an installed service, then a running process. The
    /// first one found is thrown, so a service conflict hides any process conflict.
    /// </summary>
    internal static void CheckExternal()
    {
        // Every ServiceController and Process obtained here is disposed in the finally blocks,
        // even when a conflict is thrown partway through the loop.
        ServiceController[] services = ServiceController.GetServices();
        try { foreach (var svc in services) if (string.Equals(svc.ServiceName, "AlnoLix", StringComparison.OrdinalIgnoreCase)) throw new RustDeskConflictException(RustDeskConflictKind.Service, "A separate AlnoLix service is installed. Choose Fix AlnoLix setup to remove that installation through Windows, then check again. Retrying alone cannot clear this conflict."); }
        finally { foreach (var svc in services) svc.Dispose(); }
        Process[] processes = Process.GetProcessesByName("AlnoLix");
        // Processes that have already exited are skipped. Any other process of that name is a
        // conflict unless OwnsManagedHome accepts it.
        try { foreach (var process in processes) if (!process.HasExited && !OwnsManagedHome(process)) throw new RustDeskConflictException(RustDeskConflictKind.Process, "AlnoLix is already running. Close other BRADEVIO windows and exit the separate AlnoLix app from its tray icon, then check again. BRADEVIO will not end another app's connection."); }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    /// <summary>
    /// Runs the outside checks first, then treats an existing config folder without the marker file
    /// as a profile from an earlier standalone install. A missing folder passes.
    /// </summary>
    internal static void Check() { CheckExternal(); string dir = ConfigDirectory; if (Directory.Exists(dir) && !File.Exists(Path.Combine(dir, "BRADEVIO-managed.txt"))) throw new RustDeskConflictException(RustDeskConflictKind.Profile, "Previous AlnoLix settings remain on this Windows account. Choose Fix AlnoLix setup to keep a backup and prepare BRADEVIO. The previous standalone ID may change."); }
    /// <summary>
    /// WaitOne(0) does not block: if another window holds the single slot, this fails at once. The
    /// outside checks run again while the slot is held, so nothing can start between the check and
    /// the rename. Returns the backup path, or null when there was no folder.
    /// </summary>
    internal static string BackUpProfile() { using (var named = new Semaphore(1, 1, OwnershipName)) { if (!named.WaitOne(0)) throw new RustDeskConflictException(RustDeskConflictKind.OtherBradevio, "Another BRADEVIO window is using the support engine. Close that window before preparing this profile."); try { CheckExternal(); return RustDeskProfileBackup.Archive(ConfigDirectory); } finally { named.Release(); } } }
    /// <summary>
    /// As initialized, this returns false for every process, so each live process of that name
    /// counts as a conflict. Because it is a mutable static field, the check can be replaced at run
    /// time.
    /// </summary>
    internal static Func<Process,bool> OwnsManagedHome = delegate { return false; };
}

internal static class RustDeskProfileBackup
{
    /// <summary>
    /// Moves the folder aside instead of copying it, so afterwards the original path no longer
    /// exists and a fresh profile can be created there.
    /// </summary>
    internal static string Archive(string directory)
    {
        string full = Path.GetFullPath(directory);
        // With no folder there is nothing to back up, and callers receive null rather than a path.
        if (!Directory.Exists(full)) return null;
        DirectoryInfo cursor = new DirectoryInfo(full);
        // Walks from the folder up to the drive root. A junction or symlink at any level stops the
        // move, so the rename cannot act on a redirected location.
        while (cursor != null) { if ((cursor.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The BRADEVIO engine settings path is redirected. Automatic preparation is unavailable; the existing settings have been kept."); cursor = cursor.Parent; }
        // A folder that carries the marker is never moved, which keeps the identity that profile
        // already holds.
        if (File.Exists(Path.Combine(full, "BRADEVIO-managed.txt"))) throw new InvalidOperationException("This profile already belongs to BRADEVIO. Its customer identity has been kept.");
        // The name combines a UTC second stamp and eight hex digits of a GUID, so two backups made
        // in the same second still get different names. Example:
        // config.before-bradevio-20240101-120000-1a2b3c4d.
        string backup = full + ".before-bradevio-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // Directory.Move renames within the same parent. It fails if the backup name already
        // exists, which the GUID suffix makes unlikely.
        Directory.Move(full, backup);
        return backup;
    }
}

internal class LocalActivationException : Exception { internal LocalActivationException(string message) : base(message) { } }

internal static class TechnicianLicense
{
    /// <summary>
    /// Stored under LocalApplicationData, so it does not roam to other computers with the user
    /// profile.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRADEVIO", "Technician", "activation.dat");
    /// <summary>
    /// Extra entropy for DPAPI. Unprotect must pass the same bytes, so changing this string makes
    /// every existing activation file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlnoLix technician activation v1");
    /// <summary>
    /// Held only in memory and sent by Register. They are cleared when the server answers
    /// loginRequired.
    /// </summary>
    internal static string Username;
    internal static string Password;
    internal static string Summary = "Activation required";
    /// <summary>
    /// Reads MachineGuid through the 64-bit registry view, so a 32-bit process sees the same value.
    /// Throws if the value is missing or blank.
    /// </summary>
    internal static string DeviceId()
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            string id = key == null ? null : Convert.ToString(key.GetValue("MachineGuid"));
            if (String.IsNullOrWhiteSpace(id)) throw new Exception("Windows computer identity is unavailable. Contact BRADEVIO support.");
            // Lowercases the GUID and adds a fixed prefix, then hashes it. The result is always 64
            // lowercase hex characters, and the raw GUID is never sent.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("BRADEVIO-Technician-v1:" + id.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Returns deviceId, activationToken and machineName. A token is reused when the saved file
    /// decrypts for this user and its deviceId matches this computer; a new one is made only when
    /// no file exists.
    /// </summary>
    internal static Dictionary<string, object> Proof()
    {
        string token = null;
        if (File.Exists(FilePath))
        {
            try
            {
                var existing = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser)));
                // A mismatch is thrown into the local catch. Like a corrupt file, a missing key or
                // a DPAPI failure, it ends as LocalActivationException, and the token is not
                // silently regenerated.
                if (Convert.ToString(existing["deviceId"]) != DeviceId()) throw new Exception("Wrong computer");
                token = Convert.ToString(existing["activationToken"]);
            }
            catch { throw new LocalActivationException("This PC's saved activation could not be read. Ask the website owner to release its old seat, then use Reset local activation."); }
        }
        if (token == null)
        {
            // 32 random bytes become a 64-character lowercase hex token. It is written before it
            // is returned, so later calls reuse it.
            byte[] random = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
            var values = new Dictionary<string, object> { { "deviceId", DeviceId() }, { "activationToken", token } };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(values)), Entropy, DataProtectionScope.CurrentUser));
        }
        // DeviceId is recomputed here, so the returned proof always reflects the current registry
        // value.
        return new Dictionary<string, object> { { "deviceId", DeviceId() }, { "activationToken", token }, { "machineName", Environment.MachineName } };
    }
    /// <summary>
    /// Sends the proof with the in-memory credentials and, when a key is given, the trimmed key and
    /// company name. The two early returns hand the server's flags back to the caller unchanged.
    /// </summary>
    internal static async Task<Dictionary<string,object>> Register(string key = null, string companyName = null)
    {
        var license = Proof();
        license["username"] = Username; license["password"] = Password;
        if (!String.IsNullOrWhiteSpace(key)) { license["key"] = key.Trim(); license["companyName"] = (companyName ?? "").Trim(); }
        Dictionary<string,object> result = await GuestApi.Call(new Dictionary<string,object>{{"action","tech_register"},{"license",license}});
        // Clearing both credentials forces a new login before the next Register.
        if (result.ContainsKey("loginRequired")) { Password = null; Username = null; return result; }
        if (result.ContainsKey("licenseRequired")) { Summary = "Activation required"; return result; }
        // A success answer must carry license, id and token. Without all three, the server is
        // treated as too old.
        if (!result.ContainsKey("license") || !result.ContainsKey("id") || !result.ContainsKey("token")) throw new Exception("Update the support service before activating Technician.");
        IDictionary<string,object> info = (IDictionary<string,object>)result["license"];
        Summary = Convert.ToString(info["name"]) + " · " + Environment.MachineName;
        return result;
    }
    /// <summary>
    /// Same action as Register, but with activationOnly set and no credentials, so it only confirms
    /// this computer's seat.
    /// </summary>
    internal static async Task<Dictionary<string,object>> CheckActivation(string key = null, string companyName = null)
    {
        var license = Proof();
        if (!String.IsNullOrWhiteSpace(key)) { license["key"] = key.Trim(); license["companyName"] = (companyName ?? "").Trim(); }
        Dictionary<string,object> result = await GuestApi.Call(new Dictionary<string,object>{{"action","tech_register"},{"activationOnly",true},{"license",license}});
        if (result.ContainsKey("licenseRequired")) { Summary = "Activation required"; return result; }
        // Requires licenseVerified to be a real boolean true and license to be a dictionary. A
        // string "true" or a missing license both fail.
        if (!(result.ContainsKey("licenseVerified") && result["licenseVerified"] is bool && (bool)result["licenseVerified"] && result.ContainsKey("license")) || !(result["license"] is Dictionary<string,object>)) throw new Exception("Computer licensing could not be verified. Update the support service before opening Technician.");
        IDictionary<string,object> activation = (IDictionary<string,object>)result["license"];
        Summary = Convert.ToString(activation["name"]) + " · " + Environment.MachineName;
        return result;
    }
    /// <summary>
    /// Both companyName and key must be non-null, because they are trimmed unconditionally. On
    /// success, only Summary changes.
    /// </summary>
    internal static async Task VerifyInstallation(string companyName, string key)
    {
        var license = Proof(); license["key"] = key.Trim(); license["companyName"] = companyName.Trim();
        Dictionary<string,object> result = await GuestApi.Call(new Dictionary<string,object>{{"action","tech_register"},{"install",true},{"license",license}});
        // The server's own error text is shown when it provides one; otherwise a generic message
        // is used.
        if (result.ContainsKey("licenseRequired")) throw new Exception(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "A valid company license is required to install Technician.");
        if (!(result.ContainsKey("licenseVerified") && result["licenseVerified"] is bool && (bool)result["licenseVerified"]) || !result.ContainsKey("license")) throw new Exception("The server could not verify installation licensing. Contact the website owner before installing.");
        var licenseInfo = result["license"] as Dictionary<string,object>;
        if (licenseInfo == null || !licenseInfo.ContainsKey("name")) throw new Exception("Incomplete installation license response.");
        Summary = Convert.ToString(licenseInfo["name"]) + " · " + Environment.MachineName;
    }
    /// <summary>
    /// Deleting the file means the next Proof call generates a new token, which the server sees as
    /// a new seat.
    /// </summary>
    internal static void Reset() { if (File.Exists(FilePath)) File.Delete(FilePath); Summary = "Activation required"; }
}

internal sealed class ServerSetupException : Exception { internal ServerSetupException() : base("BRADEVIO server setup is incomplete: the AlnoLix hostname and public key have not been saved. Your technician must finish the one-time server setup. This PC needs no login.") { } }

internal static class SupportServer
{
    /// <summary>
    /// Returns the whole config dictionary only when configured is a boolean true and both host and
    /// publicKey are non-blank. Any other answer becomes ServerSetupException.
    /// </summary>
    internal static async Task<Dictionary<string,object>> Configuration(CancellationToken cancel)
    {
        Dictionary<string,object> config = await GuestApi.Call(new Dictionary<string,object>{{"action","config"}});
        cancel.ThrowIfCancellationRequested();
        object ready;
        // Cancellation is checked after the call returns, because GuestApi.Call itself takes no
        // token.
        if (!config.TryGetValue("configured", out ready) || !(ready is bool) || !(bool)ready) throw new ServerSetupException();
        object host;
        object key;
        if (!config.TryGetValue("host", out host) || !config.TryGetValue("publicKey", out key) || String.IsNullOrWhiteSpace(Convert.ToString(host)) || String.IsNullOrWhiteSpace(Convert.ToString(key))) throw new ServerSetupException();
        return config;
    }
    /// <summary>
    /// Opens a TCP connection with a 6-second limit, then closes it. Reaching the port is the only
    /// thing tested.
    /// </summary>
    internal static async Task CheckPort(string host, int port, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        using (TcpClient client = new TcpClient())
        {
            Task connectTask = client.ConnectAsync(host, port);
            // If cancel fires, the delay finishes first, and ThrowIfCancellationRequested turns
            // that into OperationCanceledException. Otherwise the 6000 ms timeout wins and a
            // reachability error is thrown. In both cases the pending connect is observed, so its
            // later fault is not left unobserved.
            if (await Task.WhenAny(connectTask, Task.Delay(6000, cancel)) != connectTask) { client.Close(); Observe(connectTask); cancel.ThrowIfCancellationRequested(); throw new Exception("Cannot reach the support server on TCP " + port + ". Ask your technician to check DNS and the server firewall."); }
            try { await connectTask; } catch (SocketException) { throw new Exception("Cannot reach the support server on TCP " + port + ". Ask your technician to check DNS and the server firewall."); }
            cancel.ThrowIfCancellationRequested();
        }
    }
    /// <summary>
    /// Awaits and swallows the abandoned task's outcome. Nothing waits on this method.
    /// </summary>
    private static async void Observe(Task task) { try { await task; } catch { } }
}

internal static class GuestApi
{
    internal const string Origin = "https://relay.company.example:8443";
    /// <summary>
    /// Every guest call goes to /guest with a 20000 ms limit.
    /// </summary>
    internal static Task<Dictionary<string,object>> Call(Dictionary<string,object> body)
    {
        return Request(new Uri(Origin + "/guest"), body, 20000);
    }
    /// <summary>
    /// Shared static state written from thread-pool workers. It describes the most recent completed
    /// or failed request, not necessarily the caller's own.
    /// </summary>
    internal static string LastDiagnostic = "No customer-service request completed yet.";
    /// <summary>
    /// Allows four concurrent sends. A request abandoned by Request keeps its slot until its own
    /// timer or timeout ends it.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new SemaphoreSlim(4, 4);
    /// <summary>
    /// Serializes on the caller's thread, then runs the blocking Send on the thread pool. With
    /// timeout 20000 the outer wait is 21000 ms, which gives the inner abort a second to surface
    /// first.
    /// </summary>
    internal static async Task<Dictionary<string,object>> Request(Uri endpoint, Dictionary<string,object> body, int timeout)
    {
        string json = new JavaScriptSerializer().Serialize(body);
        Task<Dictionary<string,object>> work = Task.Run<Dictionary<string,object>>(() => Send(endpoint, json, timeout));
        // The worker keeps running after this throw. Observe stops its later fault from going
        // unobserved.
        if (await Task.WhenAny(work, Task.Delay(timeout + 1000)).ConfigureAwait(false) != work) { Observe(work); LastDiagnostic = "Customer-service request exceeded its deadline (proxy, DNS, TLS or response)."; throw new Exception("Customer service did not respond within 20 seconds. Open Connection details for the result."); }
        return await work.ConfigureAwait(false);
    }
    private static async void Observe(Task task) { try { await task.ConfigureAwait(false); } catch { } }
    /// <summary>
    /// The stage variable tracks progress, so a failure records where it stopped. A WebException
    /// reports its status or HTTP code; other exceptions record their type name and are rethrown.
    /// The semaphore slot is released in finally in every case.
    /// </summary>
    private static Dictionary<string,object> Send(Uri endpoint, string json, int timeout)
    {
        // Wait(0) fails immediately instead of queuing once four sends are in flight.
        if (!Workers.Wait(0)) throw new Exception("Previous connection attempts are still finishing. Please wait before retrying.");
        string stage = "Creating HTTPS request";
        try
        {
            // This assigns the process-wide protocol setting, so it affects every other
            // HttpWebRequest in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            // Redirects and keep-alive are off, and Expect: 100-continue is suppressed, so the
            // body goes out without waiting for an interim reply.
            request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json"; request.AllowAutoRedirect = false; request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.KeepAlive = false; request.ServicePoint.Expect100Continue = false;
            byte[] payload = Encoding.UTF8.GetBytes(json); request.ContentLength = payload.Length;
            // The timer aborts the request once the timeout passes. This bounds the whole
            // exchange, including body reads that the per-call timeouts cover only one by one.
            using (new System.Threading.Timer(delegate(object state) { try { request.Abort(); } catch { } }, null, timeout, Timeout.Infinite))
            {
                stage = "Sending request (Windows proxy / DNS / TLS)";
                using (Stream requestStream = request.GetRequestStream()) requestStream.Write(payload, 0, payload.Length);
                stage = "Waiting for customer-service response";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    // Any non-2xx status that reaches here is rejected, including redirects,
                    // because they are not followed.
                    if (status < 200 || status >= 300) throw new InvalidDataException("Customer service returned HTTP " + status + ". Redirects are not followed.");
                    stage = "Reading customer-service response";
                    using (Stream stream = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096]; int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked before writing. For example, 63000 bytes held plus a
                            // 4096-byte read gives 67096, which is over 65536, so it throws.
                            if (memory.Length + read > 65536) throw new InvalidDataException("Customer-service response exceeded the size limit.");
                            memory.Write(buffer, 0, read);
                        }
                        // Decodes strict UTF-8, which throws on invalid bytes. A literal null JSON
                        // body deserializes to null and is rejected next.
                        Dictionary<string,object> result = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                        if (result == null) throw new InvalidDataException("Customer service returned an empty configuration.");
                        LastDiagnostic = "Customer service: HTTP " + status + "; response received successfully.";
                        return result;
                    }
                }
            }
        }
        catch (WebException ex) { string detail = ex.Status.ToString(); HttpWebResponse response = ex.Response as HttpWebResponse; if (response != null) { detail = "HTTP " + (int)response.StatusCode; response.Dispose(); } LastDiagnostic = stage + ": " + detail; throw new Exception("Customer-service connection failed: " + detail + ". Open Connection details."); }
        catch (Exception ex) { LastDiagnostic = stage + ": " + ex.GetType().Name; throw; }
        finally { Workers.Release(); }
    }
}
}
