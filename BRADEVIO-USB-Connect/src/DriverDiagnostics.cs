/*
 * Builds a read-only readiness report for NEXIQ USB-Link adapters by querying WMI, the registry
 * and the file system, then renders that report as text. Capture appends name, status and detail
 * entries to a checks list through one local helper, and collects matching installed-program
 * entries in a separate drivers list. Each probe has its own try/catch, so a failed query becomes
 * an "error" entry instead of ending the report. Statuses are observed, missing, error or
 * not-tested. Format expects exactly the dictionary shape that Capture returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace AlnoLix
{
    /// <summary>Conservative driver inventory for support engineers. It does not install drivers or claim an unobserved condition is known good.</summary>
    public static class DriverDiagnostics
    {
        /// <summary>
        /// Accepts only product type 1, a caption that begins with Windows 10 or 11 in any case,
        /// and an architecture of exactly AMD64 or x86. An ARM64 machine or a Windows Server
        /// caption therefore returns false, and null arguments throw.
        /// </summary>
        public static bool IsTargetWindows(string caption, int productType, string architecture)
        {
            return productType == 1 && (caption.StartsWith("Microsoft Windows 10", StringComparison.OrdinalIgnoreCase) || caption.StartsWith("Microsoft Windows 11", StringComparison.OrdinalIgnoreCase)) && (architecture.Equals("AMD64", StringComparison.OrdinalIgnoreCase) || architecture.Equals("x86", StringComparison.OrdinalIgnoreCase));
        }

        public static Dictionary<string, object> Capture()
        {
            List<Dictionary<string, object>> checks = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> drivers = new List<Dictionary<string, object>>();
            // Every check is added through this helper, so each entry carries the same three keys
            // that Format reads.
            Action<string, string, string> add = (string name, string status, string detail) => checks.Add(new Dictionary<string, object> { { "name", name }, { "status", status }, { "detail", detail } });

            try
            {
                // One check is added for each returned row; if the query returns no rows, no
                // Windows entry appears at all.
                using (ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT Caption,ProductType,OSArchitecture,BuildNumber FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection rows = os.Get())
                    foreach (ManagementObject row in rows)
                        using (row)
                        {
                            // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on 64-bit
                            // Windows and names the real OS architecture, so it is tried before
                            // PROCESSOR_ARCHITECTURE.
                            string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "Unknown";
                            string caption = Convert.ToString(row["Caption"]);
                            // Convert.ToInt32 turns a null ProductType into 0, which fails the
                            // target test.
                            bool target = IsTargetWindows(caption, Convert.ToInt32(row["ProductType"]), architecture);
                            add("Windows 10/11 target", target ? "observed" : "error", caption + " / build " + Convert.ToString(row["BuildNumber"]) + " / " + architecture);
                        }
            }
            catch { add("Windows 10/11 target", "error", "Operating system query failed."); }

            int release = 0;
            try
            {
                using (RegistryKey dotnet = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    // A missing key or value yields 0, which gives a "missing" status rather than
                    // an error.
                    release = dotnet == null ? 0 : Convert.ToInt32(dotnet.GetValue("Release", 0));
                    add(".NET Framework 4.8", release >= 528040 ? "observed" : "missing", "Release key: " + release);
                }
            }
            catch { add(".NET Framework 4.8", "error", "Framework registry query failed."); }

            // Both registry views are read so that entries written by 32-bit and 64-bit installers
            // are found. If one view fails, that failure is logged and the other view is still
            // read.
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall == null)
                        {
                            continue;
                        }
                        foreach (string name in uninstall.GetSubKeyNames())
                        using (RegistryKey key = uninstall.OpenSubKey(name))
                        {
                            if (key == null)
                            {
                                continue;
                            }
                            string display = Convert.ToString(key.GetValue("DisplayName", ""));
                            // Keeps entries whose display name contains USB-Link or NEXIQ in any
                            // case; entries with no display name read as empty and are skipped.
                            if (display.IndexOf("USB-Link", StringComparison.OrdinalIgnoreCase) < 0 && display.IndexOf("NEXIQ", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            // At most 80 entries are kept, yet enumeration continues to the end.
                            // The count reported below therefore tops out at 80: 95 matches would
                            // be reported as 80.
                            if (drivers.Count < 80) drivers.Add(new Dictionary<string, object> { { "name", display }, { "version", Convert.ToString(key.GetValue("DisplayVersion", "")) }, { "publisher", Convert.ToString(key.GetValue("Publisher", "")) }, { "architecture", view.ToString() } });
                        }
                    }
                }
                catch { add("Installed programs " + view, "error", "Registry query failed."); }
            }
            add("NEXIQ software registration", drivers.Count > 0 ? "observed" : "missing", drivers.Count + " matching installed-program entries. Registration alone does not prove the driver loaded.");

            try
            {
                int pnpCount = 0;
                using (ManagementObjectSearcher pnp = new ManagementObjectSearcher("SELECT DeviceName,DriverVersion,DriverProviderName,IsSigned FROM Win32_PnPSignedDriver"))
                using (ManagementObjectCollection rows = pnp.Get())
                    foreach (ManagementObject row in rows)
                        using (row)
                        {
                            string device = Convert.ToString(row["DeviceName"]); string provider = Convert.ToString(row["DriverProviderName"]);
                            // A row matches on its device name or its provider name.
                            // Convert.ToString turns null columns into empty strings, so IndexOf
                            // does not throw.
                            if (device.IndexOf("USB-Link", StringComparison.OrdinalIgnoreCase) < 0 && provider.IndexOf("NEXIQ", StringComparison.OrdinalIgnoreCase) < 0 && provider.IndexOf("IDSC", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // The post-increment counts every match, but only the first 20 (counts
                            // 0 to 19) become checks, which keeps the report bounded. The full
                            // count still decides whether the missing entry below is added.
                            if (pnpCount++ < 20) add("PnP driver: " + device, "observed", "Version " + Convert.ToString(row["DriverVersion"]) + "; Windows reports signed=" + Convert.ToString(row["IsSigned"]) + ". This is inventory, not independent signature validation.");
                        }
                // If the query throws partway through, the checks already added stay and an error
                // entry follows them.
                if (pnpCount == 0) add("NEXIQ PnP driver", "missing", "No matching Windows PnP driver record found.");
            }
            catch { add("NEXIQ PnP driver", "error", "Signed-driver inventory query failed."); }

            // Both file names are looked for in the Windows directory, whatever the process's
            // bitness.
            foreach (string ini in new string[] { "RP121032.ini", "RP121064.ini" })
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), ini);
                add(ini, File.Exists(path) ? "observed" : "missing", "RP1210 registration file " + (File.Exists(path) ? "present. API/device communication not tested." : "not found at the Windows directory."));
            }
            // ProgramW6432 points at the 64-bit Program Files folder even from a 32-bit process;
            // without it, the process's own Program Files folder is used.
            string programW6432 = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (string path in new string[] { Path.Combine(programW6432, "usbipd-win", "usbipd.exe"), Path.Combine(programW6432, "USBip", "usbip.exe") })
                add(Path.GetFileName(path), File.Exists(path) ? "observed" : "missing", "Executable presence only. Driver load, forwarding and diagnostic communication are not verified.");

            // These two entries are always appended so the report never implies that adapter
            // communication or forwarding was tested.
            add("Local J1939 communication", "not-tested", "Run NEXIQ Device Tester on a powered adapter and vehicle/test bench. A successful USB inventory is not a J1939 test.");
            add("Remote USB transport", "not-tested", "Internet USB uses a separate relay and selected-device helper. This report does not verify forwarding, cleanup or adapter compatibility.");

            return new Dictionary<string, object> { { "agentVersion", typeof(DriverDiagnostics).Assembly.GetName().Version.ToString() }, { "checks", checks }, { "drivers", drivers } };
        }

        /// <summary>
        /// Writes a header, then each check as a "name: status" line followed by its detail and a
        /// blank line, then one line per driver. The casts and key lookups throw if the report
        /// lacks checks or drivers lists of dictionaries.
        /// </summary>
        public static string Format(Dictionary<string, object> report)
        {
            StringBuilder text = new StringBuilder("BRADEVIO NEXIQ readiness report — observed information only\r\n\r\n");
            foreach (Dictionary<string, object> check in (List<Dictionary<string, object>>)report["checks"]) text.AppendLine(check["name"] + ": " + check["status"] + "\r\n" + check["detail"] + "\r\n");
            foreach (Dictionary<string, object> driver in (List<Dictionary<string, object>>)report["drivers"]) text.AppendLine(driver["name"] + " " + driver["version"] + " (" + driver["architecture"] + ")");
            return text.ToString();
        }
    }
}
