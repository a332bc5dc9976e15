/*
 * Drives the signed-in home window through the test UI helpers. Navigation checks that each button
 * opens its own owned window and that Remote access is not duplicated. Closing home must dispose
 * every owned form, and role limits hide the management buttons. Further tests cover the
 * stop/resume toggle, enrollment import and its reload from disk, and IdlePolicy's latching idle
 * rule, traced with raw tick values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlnoLix.Tests
{
    /// <summary>The local dashboard after workspace sign-in, and the idle rule behind "paused".</summary>
    public class HomeTests
    {
        [Fact]
        public void EachNavigationButtonOpensItsWindow()
        {
            using (DesktopAccount owner = Portal.SignIn("owner.demo"))
            {
                // Forms are created and shown on the UI thread through Ui.Run. Every later read of
                // form state goes through Ui.Run for the same reason.
                var home = Ui.Run(() => { var f = new ConnectHome(owner); f.Show(); return f; });
                var windows = new[] { Tuple.Create("My workspace", typeof(AccountDashboard)), Tuple.Create("Customer dashboard", typeof(CustomerWorkspace)), Tuple.Create("Remote access", typeof(RustDeskSession)), Tuple.Create("Approve support code", typeof(SupportForm)), Tuple.Create("USB connection", typeof(InternetUsb)), Tuple.Create("Microsoft Remote Desktop", typeof(RdpSetup)), Tuple.Create("Company management", typeof(CompanyWorkspace)), Tuple.Create("Owner controls", typeof(OwnerSettings)), Tuple.Create("Diagnostics", typeof(DiagnosticsWindow)), Tuple.Create("Updates & recovery", typeof(UpdateSettings)) };
                foreach (var window in windows)
                {
                    Ui.Click(home, window.Item1);
                    // Each click must leave a visible owned form of the expected type. Earlier
                    // windows stay open, so the check is Contains, not Single.
                    Assert.Contains(Ui.Run(() => home.OwnedForms), f => f.GetType() == window.Item2 && f.Visible);
                }
                Ui.Click(home, "Remote access");
                // A second click on Remote access must reuse the open session window instead of
                // adding another.
                Assert.Single(Ui.Run(() => home.OwnedForms), f => f is RustDeskSession);
                Ui.Run(() => home.Close());
                // Closing home has to close and dispose its owned forms as well, and Until waits
                // because that happens asynchronously.
                Ui.Until(() => home.IsDisposed && home.OwnedForms.All(f => f.IsDisposed));
            }
            using (DesktopAccount technician = Portal.SignIn("tech.demo"))
            {
                var home = Ui.Run(() => { var f = new ConnectHome(technician); f.Show(); return f; });
                // A technician account must not see the customer, owner or company buttons.
                // Ui.Button returns null for a button that is absent.
                Assert.True(Ui.Run(() => Ui.Button(home, "Customer dashboard") == null && Ui.Button(home, "Owner controls") == null && Ui.Button(home, "Company management") == null));
                Ui.Run(() => home.Dispose());
            }
        }

        [Fact]
        public void StopSetsStoppedAndResumeClearsIt()
        {
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                var home = Ui.Run(() => { var f = new ConnectHome(customer); f.Show(); return f; });
                Ui.Click(home, "STOP BRADEVIO ACCESS");
                Assert.True(home.Stopped);
                // The stop notice is appended to the signed-in label, so the label is found by its
                // prefix, and the notice is checked with Contains.
                Assert.Contains("BRADEVIO access stopped.", Ui.Run(() => Ui.Find<Label>(home, l => l.Text.StartsWith("Signed in as Casey Customer")).Text));
                Ui.Click(home, "Resume");
                Assert.False(home.Stopped);
                Ui.Run(() => home.Dispose());
            }
        }

        [Fact]
        public void EnrollmentIsImportedKeptAndReadBack()
        {
            string file = Path.GetTempFileName(), connection = Path.GetTempFileName();
            File.WriteAllText(file, "{\"type\":\"bradevio-enrollment\",\"machineId\":\"101\",\"deviceKey\":\"dk-7f3a9c21e4b84d6a\"}");
            File.WriteAllText(connection, "{\"type\":\"bradevio-computer-connection\",\"version\":1,\"code\":\"CONNECT-X\"}");
            using (DesktopAccount customer = Portal.SignIn("customer.demo"))
            {
                var home = Ui.Run(() => new ConnectHome(customer));
                // A file whose type is bradevio-computer-connection is refused with this exact
                // message before anything is stored.
                Assert.Equal("Select a BRADEVIO enrollment file, not a connection or sign-in file", Assert.Throws<Exception>(() => home.Import(connection)).Message);
                home.Import(file);
                Ui.Run(() => home.Dispose());
                // A fresh ConnectHome for the same account must load the saved enrollment from
                // disk, which shows that Import persisted it.
                var again = Ui.Run(() => new ConnectHome(customer));
                Assert.Equal("101", again.Enrollment["machineId"]);
                Assert.Equal("dk-7f3a9c21e4b84d6a", again.Enrollment["deviceKey"]);
                Ui.Run(() => again.Dispose());
            }
            // Removes the enrollment.dat file that Import wrote, so later tests start with no
            // enrollment.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRADEVIO", "USB Connect", "enrollment.dat"));
        }

        [Fact]
        public void IdlePolicyLatchesTimeoutSleepAndUnreadableInputUntilResume()
        {
            var idle = new IdlePolicy();
            // Arguments are current tick, last-input tick and whether input could be read. An idle
            // gap of 4000000 − 400001 = 3,599,999 stays active. The next call has a gap of
            // 3,600,000 and pauses.
            Assert.False(idle.Check(4000000, 400001, true));
            Assert.True(idle.Check(4000001, 400001, true));
            // Fresh input does not clear the pause. It stays latched until Resume is called.
            Assert.True(idle.Check(4001000, 4001000, true));
            idle.Resume(4002000);
            Assert.False(idle.Check(4003000, 4003000, true));
            var wrapping = new IdlePolicy();
            // Read as 32-bit unsigned counters, 5 − 4294967290 wraps to 11, so the input counts as
            // recent and no timeout fires.
            Assert.False(wrapping.Check(5, 4294967290, true));
            // These two checks are 60,000 ticks apart, which is not enough to count as a sleep
            // gap.
            Assert.False(wrapping.Check(60005, 60000, true));
            var sleeping = new IdlePolicy();
            Assert.False(sleeping.Check(1000, 1000, true));
            // Input is current, but 90,000 ticks passed between checks, so the policy treats it as
            // a sleep and latches.
            Assert.True(sleeping.Check(91000, 91000, true));
            // If input cannot be read, the policy pauses at once, whatever the ticks say.
            Assert.True(new IdlePolicy().Check(1000, 0, false));
        }
    }
}
