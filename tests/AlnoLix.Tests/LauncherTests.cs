/*
 * Runs each built launcher under mono and confirms that it starts the main app with that
 * launcher's mode argument. Started scans /proc directly and matches on command-line arguments,
 * not on process names. The test kills the started app afterwards, so no process outlives it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlnoLix.Tests
{
    /// <summary>
    /// Needs the build folder three levels above the test output, and Linux /proc.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>The id of the running app that was started with that argument, or 0.</summary>
        static int Started(string app, string argument)
        {
            // Only numeric folders under /proc are processes. Each one's cmdline is split on NUL,
            // and the argument that directly follows the app path is compared.
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(folder), out pid)) continue;
                // A process can exit while the scan is running, and then reading its cmdline
                // throws IOException. That process is skipped.
                try { if (File.ReadAllText(Path.Combine(folder, "cmdline")).Split('\0').SkipWhile(a => a != app).Skip(1).FirstOrDefault() == argument) return pid; }
                catch (IOException) { }
            }
            return 0;
        }

        [Theory]
        [InlineData("BRADEVIO-Customer.exe", "--customer")]
        [InlineData("BRADEVIO-Technician.exe", "--technician")]
        public void LauncherStartsTheAppBesideItInItsOwnMode(string launcher, string mode)
        {
            // The working directory is set to /, so the launcher has to find the app beside itself
            // rather than in the current directory.
            string build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../build")), app = Path.Combine(build, "BRADEVIO-USB-Connect.exe");
            using (Process started = Process.Start(new ProcessStartInfo("mono", Path.Combine(build, launcher)) { UseShellExecute = false, WorkingDirectory = "/" }))
                Assert.True(started.WaitForExit(30000));
            int pid = 0;
            // The launcher may exit before the app appears, so this polls for up to 100 × 100 ms.
            for (int i = 0; i < 100 && (pid = Started(app, mode)) == 0; i++) Thread.Sleep(100);
            Assert.NotEqual(0, pid);
            using (Process running = Process.GetProcessById(pid)) running.Kill();
        }
    }
}
