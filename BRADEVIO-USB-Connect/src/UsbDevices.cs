/*
 * Lists local USB devices by running the sharing tool's "state" command and parsing its JSON reply
 * into UsbDevice records. Each record carries a state text, an availability flag and an optional
 * SHA-256 fingerprint of the device instance id. Tool resolves where the sharing and receiving
 * executables live, and RequireReceivingReady and Read both fail with readable messages when the
 * relevant tool is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlnoLix {
    /// <summary>
    /// A local USB device as the sharing tool reports it. Available means neither shared nor
    /// attached; State says which.
    /// </summary>
    public sealed class UsbDevice {
        public string Name { get; set; }
        public string Bus { get; set; }
        /// <summary>
        /// One of "Attached to " plus the client address, "Shared" or "Available".
        /// </summary>
        public string State { get; set; }
        public string Fingerprint { get; set; }
        public bool Available { get; set; }
    }

    public static class UsbDevices {
        /// <summary>
        /// The sharing tool (usbipd-win) or the receiving tool (USBip) under the 64-bit Program
        /// Files, the paths DriverDiagnostics checks.
        /// </summary>
        public static string Tool(bool server) {
            // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process, where
            // SpecialFolder.ProgramFiles would give the x86 folder; it falls back to that folder
            // when the variable is unset.
            string programW6432=Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return server ? Path.Combine(programW6432,"usbipd-win","usbipd.exe") : Path.Combine(programW6432,"USBip","usbip.exe");
        }
        /// <summary>
        /// 64 lowercase hex characters of the SHA-256 of the device instance id.
        /// </summary>
        public static string Fingerprint(string instanceId) {
            // BitConverter yields "AB-CD-..." text; removing the dashes from the 32 hash bytes
            // leaves 64 characters.
            using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(instanceId))).Replace("-","").ToLowerInvariant();
        }
        public static void RequireReceivingReady() {
            // Only the file's existence is checked.
            if (!File.Exists(Tool(false))) throw new Exception("The USB receiving driver is not installed. Open USB setup / devices and install USBip before connecting.");
        }
        /// <summary>
        /// Runs the sharing tool's state command off the UI thread; devices without a BusId are left
        /// out.
        /// </summary>
        public static Task<List<UsbDevice>> Read(CancellationToken cancel) {
            return Task.Run(() => {
                string tool=Tool(true);
                if (!File.Exists(tool)) throw new Exception("The USB sharing tool is not installed. Open USB setup / devices and install usbipd-win before sharing.");
                string output;
                using (Process p=Process.Start(new ProcessStartInfo(tool,"state"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true})) {
                    // Reading output asynchronously before waiting prevents a hang when the tool
                    // fills the pipe buffer while we wait for it to exit.
                    Task<string> read=p.StandardOutput.ReadToEndAsync();
                    // The tool gets 20 seconds to exit and the output 2 more to finish; on timeout
                    // the process is killed, ignoring any kill failure.
                    if (!p.WaitForExit(20000) || !read.Wait(2000)) { try { p.Kill(); } catch { } throw new TimeoutException("The USB device list did not arrive in time. Try Refresh again."); }
                    if (p.ExitCode!=0) throw new Exception("The USB device list could not be read (exit "+p.ExitCode+").");
                    output=read.Result;
                }
                // The token is checked only after the tool has run; passing it to Task.Run merely
                // prevents a start when already cancelled.
                cancel.ThrowIfCancellationRequested();
                var devices=new List<UsbDevice>();
                // A reply without a "Devices" key makes the indexer throw.
                foreach (object item in (System.Collections.IEnumerable)new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(output)["Devices"]) {
                    var d=item as Dictionary<string,object>;
                    if (d==null || !d.ContainsKey("BusId") || string.IsNullOrEmpty(Convert.ToString(d["BusId"]))) continue;
                    string client=d.ContainsKey("ClientIPAddress") ? Convert.ToString(d["ClientIPAddress"]) : "";
                    bool shared=d.ContainsKey("PersistedGuid") && !string.IsNullOrEmpty(Convert.ToString(d["PersistedGuid"]));
                    devices.Add(new UsbDevice { Name=d.ContainsKey("Description") ? Convert.ToString(d["Description"]) : "USB device", Bus=Convert.ToString(d["BusId"]),
                        Fingerprint=d.ContainsKey("InstanceId") && d["InstanceId"]!=null ? Fingerprint(Convert.ToString(d["InstanceId"])) : null,
                        Available=!shared && string.IsNullOrEmpty(client), State=!string.IsNullOrEmpty(client) ? "Attached to "+client : shared ? "Shared" : "Available" });
                }
                return devices;
            }, cancel);
        }
    }
}
