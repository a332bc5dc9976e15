/*
 * Queries WMI for Plug and Play entries whose DeviceID starts with USB\ and returns each one's id
 * and display name as a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace AlnoLix {
    /// <summary>
    /// Local USB devices that Remote Desktop may redirect, read from WMI.
    /// </summary>
    internal static class UsbInventory {
        internal static List<Dictionary<string, object>> Read() {
            var devices = new List<Dictionary<string, object>>();
            // The C# literal becomes USB\\% in WQL, where the doubled backslash matches one
            // literal backslash.
            using (var search = new ManagementObjectSearcher("SELECT DeviceID,Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\%'"))
            using (ManagementObjectCollection rows = search.Get())
                foreach (ManagementObject row in rows)
                    using (row) devices.Add(new Dictionary<string, object> { { "id", Convert.ToString(row["DeviceID"]) }, { "name", Convert.ToString(row["Name"]) } });
            return devices;
        }
    }
}
