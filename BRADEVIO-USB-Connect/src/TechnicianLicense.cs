/*
 * Holds this PC's technician activation state and talks to the licensing server through GuestApi.
 * Proof loads or creates a DPAPI-protected activation file with a hashed machine id and a random
 * token, and every server call sends that proof with action tech_register. Register adds the
 * signed-in username and password, CheckActivation sets activationOnly, and VerifyInstallation
 * sets install. Each successful or license-refused call updates the shared Summary text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AlnoLix
{
    internal static class TechnicianLicense
    {
        /// <summary>
        /// Set by the sign-in form before Register, sent with every Register call, and cleared when
        /// the server answers loginRequired.
        /// </summary>
        internal static string Username;
        internal static string Password;
        /// <summary>
        /// Status text: either "Activation required" or the license name followed by the machine
        /// name.
        /// </summary>
        internal static string Summary = "Activation required";
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRADEVIO", "Technician", "activation.dat");
        /// <summary>
        /// Extra DPAPI input; the same bytes must be passed to Protect and Unprotect, or reading
        /// the file fails.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlnoLix technician activation v1");

        internal static string DeviceId()
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // MachineGuid as a 64-bit one.
            using (RegistryKey keys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
            {
                string guid = keys == null ? null : Convert.ToString(keys.GetValue("MachineGuid"));
                if (String.IsNullOrWhiteSpace(guid)) throw new Exception("Windows computer identity is unavailable. Contact BRADEVIO support.");
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("BRADEVIO-Technician-v1:" + guid.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static Dictionary<string, object> Proof()
        {
            string token = null;
            if (File.Exists(FilePath))
            {
                try
                {
                    byte[] protectedData = File.ReadAllBytes(FilePath);
                    var stored = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser)));
                    // A stored device id that differs from this machine's current id is treated
                    // the same as an unreadable file.
                    if (Convert.ToString(stored["deviceId"]) != DeviceId()) throw new Exception("Wrong computer");
                    token = Convert.ToString(stored["activationToken"]);
                }
                catch { throw new LocalActivationException("This PC's saved activation could not be read. Ask the website owner to release its old seat, then use Reset local activation."); }
            }
            // The token is still null only when no file existed; a fresh 32-byte random token, 64
            // hex characters, is created and saved so later calls reuse it.
            if (token == null)
            {
                byte[] tokenBytes = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(tokenBytes);
                token = BitConverter.ToString(tokenBytes).Replace("-", "").ToLowerInvariant();
                var record = new Dictionary<string, object> { { "deviceId", DeviceId() }, { "activationToken", token } };
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(record)), Entropy, DataProtectionScope.CurrentUser));
            }
            // A new dictionary is built on each call, so callers add their own keys to it.
            return new Dictionary<string, object> { { "deviceId", DeviceId() }, { "activationToken", token }, { "machineName", Environment.MachineName } };
        }

        internal static async Task<Dictionary<string, object>> Register(string key = null, string companyName = null)
        {
            Dictionary<string, object> proof = Proof();
            proof["username"] = Username; proof["password"] = Password;
            // Key and company are sent only when a key is given; a null company becomes an empty
            // string.
            if (!String.IsNullOrWhiteSpace(key)) { proof["key"] = key.Trim(); proof["companyName"] = (companyName ?? "").Trim(); }
            Dictionary<string, object> result = await GuestApi.Call(new Dictionary<string, object> { { "action", "tech_register" }, { "license", proof } });
            // Credentials are cleared on loginRequired so rejected ones are not sent again on
            // later calls.
            if (result.ContainsKey("loginRequired"))
            {
                Password = null; Username = null;
                return result;
            }
            if (result.ContainsKey("licenseRequired"))
            {
                Summary = "Activation required";
                return result;
            }
            // A reply without license, id or token is treated as coming from a server too old to
            // activate.
            if (!result.ContainsKey("license") || !result.ContainsKey("id") || !result.ContainsKey("token"))
                throw new Exception("Update the support service before activating Technician.");
            var license = (Dictionary<string, object>)result["license"];
            Summary = Convert.ToString(license["name"]) + " · " + Environment.MachineName;
            return result;
        }

        internal static async Task<Dictionary<string, object>> CheckActivation(string key = null, string companyName = null)
        {
            Dictionary<string, object> proof = Proof();
            if (!String.IsNullOrWhiteSpace(key)) { proof["key"] = key.Trim(); proof["companyName"] = (companyName ?? "").Trim(); }
            Dictionary<string, object> result = await GuestApi.Call(new Dictionary<string, object> { { "action", "tech_register" }, { "activationOnly", true }, { "license", proof } });
            if (result.ContainsKey("licenseRequired"))
            {
                Summary = "Activation required";
                return result;
            }
            // Unlike Register, this requires licenseVerified to be the boolean true and license to
            // be a dictionary.
            if (!result.ContainsKey("licenseVerified") || !(result["licenseVerified"] is bool) || !(bool)result["licenseVerified"] || !result.ContainsKey("license") || !(result["license"] is Dictionary<string, object>))
                throw new Exception("Computer licensing could not be verified. Update the support service before opening Technician.");
            var license = (Dictionary<string, object>)result["license"];
            Summary = Convert.ToString(license["name"]) + " · " + Environment.MachineName;
            return result;
        }

        internal static async Task VerifyInstallation(string companyName, string key)
        {
            Dictionary<string, object> proof = Proof();
            // Both arguments must be non-null, since Trim is called on them directly.
            proof["key"] = key.Trim(); proof["companyName"] = companyName.Trim();
            Dictionary<string, object> result = await GuestApi.Call(new Dictionary<string, object> { { "action", "tech_register" }, { "install", true }, { "license", proof } });
            // Install refusals throw, using the server's error text when present, instead of
            // returning the reply.
            if (result.ContainsKey("licenseRequired"))
                throw new Exception(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "A valid company license is required to install Technician.");
            if (!result.ContainsKey("licenseVerified") || !(result["licenseVerified"] is bool) || !(bool)result["licenseVerified"] || !result.ContainsKey("license"))
                throw new Exception("The server could not verify installation licensing. Contact the website owner before installing.");
            var license = result["license"] as Dictionary<string, object>;
            if (license == null || !license.ContainsKey("name")) throw new Exception("Incomplete installation license response.");
            Summary = Convert.ToString(license["name"]) + " · " + Environment.MachineName;
        }

        internal static void Reset()
        {
            // Only the local file is removed; the server seat is untouched, and the next Proof
            // call creates a new token.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            Summary = "Activation required";
        }
    }
}
