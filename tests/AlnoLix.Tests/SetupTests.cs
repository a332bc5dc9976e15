/*
 * Uses extern aliases to load both setup assemblies, whose SetupWindow types share one namespace.
 * Each window is driven until it reports a failed install, and no app-* folder may be left behind.
 * The payload tests build zip packages in memory and pass them through SetupPayload.Extract and
 * SetupPolicy.Verify against a name-and-hash manifest. The package must hold exactly the listed
 * files, each with a matching hash and a plain name.
 */
extern alias setup;
extern alias techsetup;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;
using SetupPayload = setup::AlnoLix.Setup.SetupPayload;
using SetupPolicy = setup::AlnoLix.Setup.SetupPolicy;

namespace AlnoLix.Tests
{
    public class SetupTests
    {
        static string[] Installed(string module)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRADEVIO", "Connect " + module);
            // Lists the app-* folders of a module's install root. The result is empty when the
            // root does not exist.
            return Directory.Exists(root) ? Directory.GetDirectories(root, "app-*") : new string[0];
        }

        static string Install(Form window, string button)
        {
            Ui.Run(() => window.Show());
            Ui.Click(window, button);
            // Both setups in these tests fail, so the helper waits for the failure label and
            // returns its full text.
            Ui.Until(() => Ui.Find<Label>(window, l => l.Text.StartsWith("Installation did not finish.")) != null);
            return Ui.Run(() => Ui.Find<Label>(window, l => l.Text.StartsWith("Installation did not finish.")).Text);
        }

        [Fact]
        public void CustomerSetupWithoutThePackageReportsTheFirstMissingFile()
        {
            var window = Ui.Run(() => new setup::AlnoLix.Setup.SetupWindow());
            Assert.StartsWith("BRADEVIO Customer Setup", window.Text);
            // With no package next to it, the customer setup names the first missing file and
            // installs nothing.
            Assert.Contains("Installer package is incomplete. Missing: COPYING-usbipd-win.txt", Install(window, "Install and open"));
            Assert.Empty(Installed("Customer"));
            Ui.Run(() => window.Dispose());
        }

        [Fact]
        public void TechnicianSetupStopsAtTheLicenceServersRefusal()
        {
            var window = Ui.Run(() => new techsetup::AlnoLix.Setup.SetupWindow());
            Assert.StartsWith("BRADEVIO Technician Setup", window.Text);
            Ui.Run(() => { Ui.Find<TextBox>(window, t => t.Name == "CompanyName").Text = "Northside Repair Co."; Ui.Find<TextBox>(window, t => t.Name == "LicenseNumber").Text = "LIC-0000-1111"; });
            Assert.Contains("The company licence for this device could not be verified.", Install(window, "Verify license and install"));
            Assert.Empty(Installed("Technician"));
            Ui.Run(() => window.Dispose());
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, the same form the manifest hashes take.
        /// </summary>
        static string Hash(string text) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

        /// <summary>Extracts a package of the given entries against the given manifest into a new folder.</summary>
        static string Extract(string[] entries, string[] names, string[] hashes)
        {
            string destination = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(destination);
            using (var package = new MemoryStream())
            {
                // The archive is opened with leaveOpen set, so disposing it writes the zip
                // directory while the stream stays usable and can be rewound for reading.
                using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
                    foreach (string entry in entries)
                        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("content of " + entry);
                package.Position = 0;
                // Destination is returned only on success. On failure the folder is deleted and
                // the exception is rethrown unchanged for the assertions.
                try { SetupPayload.Extract(package, destination, names, hashes); return destination; }
                catch { Directory.Delete(destination, true); throw; }
            }
        }

        [Fact]
        public void PackageMustHoldExactlyTheManifestsFiles()
        {
            string[] names = { "README.txt", "module.mode" }, hashes = names.Select(n => Hash("content of " + n)).ToArray();
            string folder = Extract(names, names, hashes);
            SetupPolicy.Verify(folder, names, hashes);
            Directory.Delete(folder, true);
            // An entry the manifest does not list is refused as unexpected. A listed file that is
            // absent makes the payload incomplete.
            Assert.Equal("Unexpected installer file", Assert.Throws<InvalidDataException>(() => Extract(new[] { "README.txt", "module.mode", "extra.exe" }, names, hashes)).Message);
            Assert.Equal("Installer payload incomplete", Assert.Throws<InvalidDataException>(() => Extract(new[] { "README.txt" }, names, hashes)).Message);
            // The second file's hash does not match, and the message names that file.
            Assert.StartsWith("Package file is damaged or changed: module.mode.", Assert.Throws<InvalidDataException>(() => Extract(names, names, new[] { hashes[0], Hash("other") })).Message);
            // A relative path that climbs out of the folder is refused as a filename.
            Assert.Equal("Invalid package filename", Assert.Throws<InvalidDataException>(() => Extract(new[] { "../README.txt" }, names, hashes)).Message);
            // Manifest names that differ only in letter case count as duplicates, so name
            // comparison ignores case.
            Assert.Equal("Duplicate installer file", Assert.Throws<InvalidDataException>(() => Extract(names, new[] { "README.txt", "readme.TXT" }, hashes)).Message);
        }
    }
}
