using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoLix {
    /// <summary>
    /// Builds the direct-PC .rdp profile and the Azure host-pool USB redirection property.
    /// </summary>
    public static class RdpProfile {
        public static string Host(string text) {
            string host = (text ?? "").Trim(); UriHostNameType kind = Uri.CheckHostName(host);
            if (host.Length > 253 || (kind != UriHostNameType.Dns && kind != UriHostNameType.IPv4)) throw new ArgumentException("Enter the remote PC's DNS name or IPv4 address.");
            return host;
        }
        /// <summary>
        /// A device instance id such as USB\VID_0403&amp;PID_6001\A1; ';', '*', spaces and line
        /// breaks would change the meaning of the profile line, so they are refused.
        /// </summary>
        public static string Device(string id) {
            if (id == null || !Regex.IsMatch(id, @"^[A-Za-z0-9][A-Za-z0-9_&.#{}\\-]{0,199}$")) throw new ArgumentException("Unsupported USB device id.");
            return id;
        }
        public static string Build(string host, bool clipboard, IEnumerable<string> devices) {
            var profile = new StringBuilder();
            profile.Append("full address:s:").Append(Host(host)).Append("\r\n");
            profile.Append("redirectclipboard:i:").Append(clipboard ? "1" : "0").Append("\r\n");
            profile.Append(Redirect(devices)).Append("\r\n");
            return profile.ToString();
        }
        public static string AzureUsbProperty(IEnumerable<string> devices) {
            string property = Redirect(devices);
            if (property.EndsWith(":")) throw new ArgumentException("Select at least one USB device.");
            return property;
        }
        private static string Redirect(IEnumerable<string> devices) {
            var ids = new List<string>(); foreach (string id in devices) ids.Add(Device(id));
            return "usbdevicestoredirect:s:" + string.Join(";", ids);
        }
    }
}
