/*
 * Covers RdpProfile's text building and its input checks. Build writes CRLF-terminated lines: the
 * trimmed host, clipboard redirection as 0 or 1, and the devices joined with semicolons.
 * AzureUsbProperty returns just the device line, without a line ending. Hosts and device IDs that
 * could break the line format are refused.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AlnoLix.Tests
{
    public class RdpTests
    {
        [Fact]
        public void ProfileForAHostAndTwoDevices()
        {
            var devices = new List<string> { @"USB\VID_0403&PID_6001\A12345", @"USB\VID_1A86&PID_7523\5&2F1B&0&3" };
            // The host is trimmed, false becomes redirectclipboard:i:0, and the two device IDs are
            // joined with ';' on one line.
            Assert.Equal("full address:s:pc7.company.example\r\nredirectclipboard:i:0\r\nusbdevicestoredirect:s:USB\\VID_0403&PID_6001\\A12345;USB\\VID_1A86&PID_7523\\5&2F1B&0&3\r\n", RdpProfile.Build(" pc7.company.example ", false, devices));
            Assert.Equal("usbdevicestoredirect:s:USB\\VID_0403&PID_6001\\A12345;USB\\VID_1A86&PID_7523\\5&2F1B&0&3", RdpProfile.AzureUsbProperty(devices));
        }

        [Fact]
        public void HostsDevicesAndEmptySelectionsAreRefused()
        {
            Assert.Equal("10.0.0.5", RdpProfile.Host("10.0.0.5"));
            // Refused hosts: empty, containing a space, 254 characters long, or containing CRLF.
            // CRLF would start a new profile line.
            foreach (string bad in new[] { "", "pc 7", new string('a', 254), "pc7\r\nalternate shell:s:cmd" }) Assert.Throws<ArgumentException>(() => RdpProfile.Host(bad));
            // A device ID may not be a wildcard, contain ';', contain CRLF or be empty, since each
            // of these would change the list or the profile.
            foreach (string bad in new[] { "*", @"USB\VID_1;USB\VID_2", "USB\\A\r\nfull address:s:x", "" }) Assert.Throws<ArgumentException>(() => RdpProfile.Device(bad));
            Assert.Throws<ArgumentException>(() => RdpProfile.AzureUsbProperty(new string[0]));
            // Build checks each device itself, so a wildcard fails even when clipboard redirection
            // is on.
            Assert.Throws<ArgumentException>(() => RdpProfile.Build("pc7", true, new[] { "*" }));
        }
    }
}
