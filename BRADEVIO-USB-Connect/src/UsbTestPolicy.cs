using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace AlnoLix {
    /// <summary>
    /// Input rules of the USB helper and the receiving tool's argument strings; bad input throws
    /// ArgumentException.
    /// </summary>
    public static class UsbTestPolicy {
        /// <summary>
        /// A USB port id as the usbipd tools print it, for example 1-4.
        /// </summary>
        public static string Bus(string text) {
            string bus=(text??"").Trim();
            if (!Regex.IsMatch(bus,"^[0-9]{1,3}-[0-9]{1,3}$")) throw new ArgumentException("Enter the USB port id exactly as listed, for example 1-4.");
            return bus;
        }
        /// <summary>
        /// The imported port number from a bare number or from the attach tool's output that names
        /// the port ("... port 2").
        /// </summary>
        public static int Port(string text) {
            Match match=Regex.Match((text??"").Trim(),"^([0-9]{1,3})$");
            if (!match.Success) match=Regex.Match(text??"",@"(?i)\bport\s*:?\s*([0-9]{1,3})\b");
            int port;
            if (!match.Success || !int.TryParse(match.Groups[1].Value,NumberStyles.None,CultureInfo.InvariantCulture,out port) || port<1) throw new ArgumentException("The imported USB port number is invalid.");
            return port;
        }
        public static int TcpPort(string text) {
            int port;
            if (!int.TryParse((text??"").Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out port) || port<1 || port>65535) throw new ArgumentException("The TCP port must be between 1 and 65535.");
            return port;
        }
        /// <summary>
        /// An IPv4 address only, written as four dotted numbers.
        /// </summary>
        public static string Address(string text) {
            string address=(text??"").Trim();IPAddress parsed;
            if (!Regex.IsMatch(address,@"^[0-9]{1,3}(\.[0-9]{1,3}){3}$") || !IPAddress.TryParse(address,out parsed)) throw new ArgumentException("Enter the customer's IPv4 address.");
            return address;
        }
        public static string Attach(string address,string bus) { return "attach -r "+Address(address)+" -b "+Bus(bus); }
        public static string RelayAttach(string bus,int tcpPort) { return "--tcp-port "+TcpPort(tcpPort.ToString(CultureInfo.InvariantCulture))+" attach -r 127.0.0.1 -b "+Bus(bus); }
        public static string Detach(int port) { return "detach -p "+Port(port.ToString(CultureInfo.InvariantCulture)); }
    }
}
