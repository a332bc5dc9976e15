/*
 * Tests the USB helper's argument policy, device fingerprints, managed-grant validation, ticket
 * deadlines and firewall scoping, and checks that the helper program exits when the host is not
 * native Windows. The policy tests feed raw strings and expect either a normalized value or an
 * ArgumentException. Grant builds one grant that passes validation, and Refusal changes one field
 * of it and reads back the refusal. UsbTest comes from the helper assembly through an extern
 * alias, and the last test starts that helper as a separate process under mono.
 */
extern alias usbhelper;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using UsbTest = usbhelper::AlnoLix.UsbTest;

namespace AlnoLix.Tests
{
    public class UsbTests
    {
        [Fact]
        public void PolicyReadsPortsAddressesAndBuildsTheReceivingToolsArguments()
        {
            // Bus trims surrounding spaces. The next line shows that a value with no dash, a
            // trailing command separator, an empty string or null each throws.
            Assert.Equal("1-4", UsbTestPolicy.Bus(" 1-4 "));
            foreach (string bad in new[] { "1", "1-4; del", "", null }) Assert.Throws<ArgumentException>(() => UsbTestPolicy.Bus(bad));
            Assert.Equal(3, UsbTestPolicy.Port("3"));
            // Port accepts a bare number or takes the port from the tool's status line, so this
            // line yields 2.
            Assert.Equal(2, UsbTestPolicy.Port("usbip: info: succesfully attached to port 2"));
            foreach (string bad in new[] { "0", "attached", "-1" }) Assert.Throws<ArgumentException>(() => UsbTestPolicy.Port(bad));
            // TcpPort accepts 1 through 65535 inclusive; 0, 65536 and non-numeric text are
            // refused.
            Assert.Equal(65535, UsbTestPolicy.TcpPort("65535"));
            foreach (string bad in new[] { "0", "65536", "x" }) Assert.Throws<ArgumentException>(() => UsbTestPolicy.TcpPort(bad));
            Assert.Equal("192.168.1.20", UsbTestPolicy.Address("192.168.1.20"));
            // Only dotted four-part IPv4 with octets up to 255 passes; IPv6, host names, short
            // forms and 300 in an octet are refused.
            foreach (string bad in new[] { "fe80::1", "host.example", "10.1", "300.1.1.1" }) Assert.Throws<ArgumentException>(() => UsbTestPolicy.Address(bad));
            // Arguments come out in the order action, -r address, -b bus.
            Assert.Equal("attach -r 192.168.1.20 -b 1-4", UsbTestPolicy.Attach("192.168.1.20", "1-4"));
            // UsbTest.Attach cancels a relay attach with the same words and -x.
            Assert.Equal("--tcp-port 3240 attach -x -r 127.0.0.1 -b 1-4", UsbTestPolicy.RelayAttach("1-4", 3240).Replace("attach ", "attach -x "));
            // Detach builds from a port that is already parsed, yet it still refuses 0.
            Assert.Equal("detach -p 2", UsbTestPolicy.Detach(2));
            Assert.Throws<ArgumentException>(() => UsbTestPolicy.Detach(0));
        }

        [Fact]
        public void FingerprintIsTheLowercaseSha256OfTheInstanceId()
        {
            // The first check pins the exact lowercase 64-hex output for one input. The second
            // checks only the shape for a realistic instance id.
            Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", UsbDevices.Fingerprint(""));
            Assert.Matches("^[a-f0-9]{64}$", UsbDevices.Fingerprint(@"USB\VID_0403&PID_6001\A12345"));
        }

        /// <summary>
        /// Builds a grant that sits inside every window. The parent started an hour ago, the launch
        /// expires in 30 s and the session ends in 30 min. The stop event name is fresh for each
        /// call and the ready event takes a -ready suffix.
        /// </summary>
        static UsbManagedGrant Grant()
        {
            var now = DateTime.UtcNow;
            string stop = "NFGUSB-" + Guid.NewGuid().ToString("N");
            return new UsbManagedGrant { Mode = "share", Bus = "1-4", Fingerprint = UsbDevices.Fingerprint("USB\\VID_1&PID_2\\3"), TcpPort = 3240, StopEvent = stop, ReadyEvent = stop + "-ready", ParentId = 42, ParentStartUtcTicks = now.AddHours(-1).Ticks, ExpiresUtcTicks = now.AddSeconds(30).Ticks, SessionEndsUtcTicks = now.AddMinutes(30).Ticks, SessionId = Guid.NewGuid().ToString("N") };
        }

        /// <summary>
        /// Returns the refusal code stored in the exception's Data, or falls back to the message
        /// for refusals that carry no code.
        /// </summary>
        static string Refusal(Action<UsbManagedGrant> change)
        {
            var grant = Grant(); change(grant);
            var error = Assert.ThrowsAny<ArgumentException>(() => UsbManagedSession.Validate(grant));
            return error.Data["BradevioUsbValidationCode"] as string ?? error.Message;
        }

        [Fact]
        public void ManagedGrantsOutsideTheirWindowsOrRulesAreRefused()
        {
            // The unchanged grant must validate, or the refusals below would prove nothing.
            UsbManagedSession.Validate(Grant());
            Assert.Equal("USB_LAUNCH_EXPIRED", Refusal(g => g.ExpiresUtcTicks = DateTime.UtcNow.AddSeconds(-1).Ticks));
            Assert.Equal("USB_SESSION_WINDOW_INVALID", Refusal(g => g.SessionEndsUtcTicks = DateTime.UtcNow.AddHours(2).Ticks));
            // Here the session ends at +10 s, before the launch expiry at +30 s, so the launch
            // outlives the session.
            Assert.Equal("USB_LAUNCH_AFTER_SESSION", Refusal(g => g.SessionEndsUtcTicks = DateTime.UtcNow.AddSeconds(10).Ticks));
            Assert.Equal("The exact customer device identity is required.", Refusal(g => g.Fingerprint = null));
            Assert.Equal("Only explicit customer approval can authorize a compatibility driver for the selected device.", Refusal(g => { g.Mode = "attach"; g.Force = true; }));
        }

        [Fact]
        public void TicketDeadlineIsCappedAtOneHourAndRefusedWhenPast()
        {
            DateTime now = DateTime.UtcNow;
            // The deadline is capped at now + 1 h: 3 h becomes 1 h and 20 min stays 20 min. A
            // deadline equal to now counts as expired.
            Assert.Equal(now.AddHours(1), UsbManagedSession.BoundTicketDeadline(now.AddHours(3), now));
            Assert.Equal(now.AddMinutes(20), UsbManagedSession.BoundTicketDeadline(now.AddMinutes(20), now));
            Assert.Equal("USB_SESSION_EXPIRED", Assert.Throws<ArgumentException>(() => UsbManagedSession.BoundTicketDeadline(now, now)).Data["BradevioUsbValidationCode"]);
            // DateTime.Now has Local kind. Even where it equals UTC it is only 5 minutes ahead,
            // inside the cap, so the refusal comes from the kind and not from the span.
            Assert.Equal("USB_TICKET_TIME_INVALID", Assert.Throws<ArgumentException>(() => UsbManagedSession.BoundTicketDeadline(DateTime.Now.AddMinutes(5), now)).Data["BradevioUsbValidationCode"]);
        }

        [Fact]
        public void FirewallBlockMustCoverTcp3240FromAnyPeer()
        {
            // In the Windows firewall API, 256 means any protocol, 6 means TCP and 17 means UDP. A
            // rule counts only if its ports include 3240 through a closed range or a listed port
            // and its remote address is "*".
            Assert.True(UsbTest.FirewallPortsScoped(256, null, null));
            Assert.True(UsbTest.FirewallPortsScoped(6, "80, 3000-3300", "*"));
            Assert.False(UsbTest.FirewallPortsScoped(6, "3241-4000", "*"));
            Assert.False(UsbTest.FirewallPortsScoped(6, "3240-", "*"));
            Assert.False(UsbTest.FirewallPortsScoped(6, "3240", "10.0.0.0/8"));
            Assert.False(UsbTest.FirewallPortsScoped(17, "3240", "*"));
        }

        [Fact]
        public void UsbHelperRefusesAnythingButNativeWindows()
        {
            // Starts the helper under mono with both streams redirected, so its error text and
            // exit code can be read.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRADEVIO-USB-Test.exe") + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process helper = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, so the helper cannot block
                // on a full pipe.
                string error = helper.StandardError.ReadToEnd();
                helper.WaitForExit();
                Assert.Equal("Native Windows 10/11 x64 required.", error.Trim());
                Assert.Equal(1, helper.ExitCode);
            }
        }
    }
}
