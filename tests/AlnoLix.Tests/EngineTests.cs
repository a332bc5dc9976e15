/*
 * Checks the engine wrapper from the outside. The tests start and stop the support engine and read
 * the ID it reports. They run the home window against a local bridge until the bridge says it is
 * closing. They also exercise the static input checks and the refusal to download when the bundled
 * payload is absent. Process ownership is checked through /proc, so these tests assume a Linux
 * host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlnoLix.Tests
{
    /// <summary>RustDeskProcess as GuestSupport and RustDeskSession drive it, with the engine stand-in in the tests' BRADEVIO-Engine folder.</summary>
    public class EngineTests
    {
        [Fact]
        public async Task StartedEngineGivesItsIdUntilStopped()
        {
            using (var engine = new RustDeskProcess())
            {
                // Start must write the managed marker into RustDeskEnvironment.ConfigDirectory
                // before it returns, because the next assertion checks for the marker file
                // straight away.
                engine.Start("relay.support.example", Convert.ToBase64String(new byte[32]), null, true);
                Assert.True(File.Exists(Path.Combine(RustDeskEnvironment.ConfigDirectory, "BRADEVIO-managed.txt")));
                // ReadId must return exactly the trimmed contents of engine-id.txt, and that value
                // must be nine digits.
                string id = await engine.ReadId(CancellationToken.None);
                Assert.Equal(File.ReadAllText(Path.Combine(RustDeskEnvironment.ConfigDirectory, "engine-id.txt")).Trim(), id);
                Assert.Matches("^[0-9]{9}$", id);
                Assert.True(engine.Active);
                // RustDeskEnvironment.Check counts the engine it started as its own, not as a separate AlnoLix.
                var owned = Process.GetProcesses().Where(RustDeskEnvironment.OwnsManagedHome).ToList();
                // In /proc cmdline the arguments are separated by NUL characters. This match
                // therefore needs --customer and --hidden as two adjacent arguments of the one
                // owned process. Assert.Single fails if OwnsManagedHome matches none or several
                // processes.
                Assert.Contains("--customer\0--hidden", File.ReadAllText("/proc/" + Assert.Single(owned).Id + "/cmdline"));
                await engine.StopAsync();
                // After StopAsync, no process may still be counted as owning the managed home, so
                // stopping must wait for the child to exit rather than just signal it.
                Assert.DoesNotContain(Process.GetProcesses(), p => RustDeskEnvironment.OwnsManagedHome(p));
                Assert.False(engine.Active);
            }
        }

        [Fact]
        public async Task HomeWindowEndsWhenTheBridgeIsClosing()
        {
            int asked = 0;
            // The handler answers the first request with "state" and every later one with
            // "closing". Interlocked keeps the count right if requests arrive on different
            // threads.
            using (var bridge = new NativeHomeBridge(request => Task.FromResult(new Dictionary<string, object> { { Interlocked.Increment(ref asked) < 2 ? "state" : "closing", true } })))
            using (var home = new RustDeskProcess())
            {
                home.StartHome(bridge.Port, bridge.Capability);
                // Polls for at most 200 × 100 ms, about 20 seconds, and stops early once
                // HomeActive drops.
                for (int i = 0; i < 200 && home.HomeActive; i++) await Task.Delay(100);
                Assert.False(home.HomeActive);
                // Exactly two requests mean the home loop made one state request and then stopped
                // after the first "closing" reply, without asking again.
                Assert.Equal(2, asked);
            }
        }

        [Fact]
        public void PeerHostAndKeyRefuseBadInput()
        {
            // Peer drops spaces and accepts only nine digits. A shorter ID or two IDs on separate
            // lines both throw.
            Assert.Equal("123456789", RustDeskProcess.Peer("123 456 789"));
            Assert.Throws<Exception>(() => RustDeskProcess.Peer("12345"));
            Assert.Throws<Exception>(() => RustDeskProcess.Peer("123456789\n987654321"));
            // Host trims surrounding spaces and accepts a name or an IPv4 address. It throws
            // ServerSetupException on inner spaces or empty input.
            Assert.Equal("relay.support.example", RustDeskProcess.Host(" relay.support.example "));
            Assert.Equal("203.0.113.7", RustDeskProcess.Host("203.0.113.7"));
            Assert.Throws<ServerSetupException>(() => RustDeskProcess.Host("relay support"));
            Assert.Throws<ServerSetupException>(() => RustDeskProcess.Host(""));
            // Key trims and must parse as base64. Text that is only whitespace counts as missing
            // and throws.
            Assert.Equal("AAAA", RustDeskProcess.Key(" AAAA "));
            Assert.Throws<ServerSetupException>(() => RustDeskProcess.Key("not base64!"));
            Assert.Throws<ServerSetupException>(() => RustDeskProcess.Key(" "));
        }

        [Fact]
        public async Task DownloadRefusesAMissingPayload()
        {
            // With no engine payload in the test build, Download must fail with
            // InvalidDataException, and the message must start with the user-facing sentence.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => RustDeskProcess.Download());
            Assert.StartsWith("The included BRADEVIO engine is missing or damaged.", error.Message);
        }
    }
}
