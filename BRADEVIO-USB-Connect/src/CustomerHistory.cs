/*
 * Keeps a per-Windows-user list of approved peers, newest first, as JSON encrypted with DPAPI
 * under the local application data folder. Record reads the whole list, moves or inserts the peer
 * at the top with a UTC timestamp, trims it to 200 rows and writes it back through a temporary
 * file. Read, Record and Clear all work on the same file and take one shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace AlnoLix
{
    internal static class CustomerHistory
    {
        private static readonly object Gate = new object();
        private static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoLix-Technician", "customer-history.dat"); } }
        internal static List<Dictionary<string, string>> Read()
        {
            // Record calls Read while it already holds Gate; Monitor locks are reentrant, so the
            // same thread enters again without blocking.
            lock (Gate) {
            if (!File.Exists(FilePath)) return new List<Dictionary<string, string>>();
            // Any decryption or JSON failure is wrapped in one exception, including a file
            // protected under another Windows user, so a damaged file also stops Record before
            // anything is rewritten.
            try { return new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))); }
            catch (Exception error) { throw new Exception("Customer history could not be read for this Windows user.", error); }
            }
        }
        internal static void Record(string peer)
        {
            lock (Gate) {
            peer = RustDeskProcess.Peer(peer);
            List<Dictionary<string, string>> records = Read();
            // Any earlier row for the same normalized peer is removed first, so a repeat approval
            // moves that id to the top instead of adding a duplicate.
            records.RemoveAll(delegate(Dictionary<string, string> row) { return row["id"] == peer; });
            records.Insert(0, new Dictionary<string, string>{{"id", peer},{"approved", DateTime.UtcNow.ToString("o")}});
            // For example, 201 rows after the insert leaves 200, dropping the oldest row at index
            // 200.
            if (records.Count > 200) records.RemoveRange(200, records.Count - 200);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(records)), null, DataProtectionScope.CurrentUser);
            // The new data goes to a side file before being swapped in, so a failed write leaves
            // the old history in place; File.Replace is used when the target exists because
            // File.Move fails on an existing destination.
            string temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
            }
        }
        internal static void Clear() { lock(Gate) { if (File.Exists(FilePath)) File.Delete(FilePath); } }
    }
}
