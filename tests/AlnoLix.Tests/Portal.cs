/*
 * Acts as the browser in the desktop sign-in flow. It derives a SHA-256 challenge from a verifier
 * and opens a loopback listener for the redirect. It asks the portal for a sign-in that returns to
 * that port, then takes the code from the incoming request. SignIn passes that code and the same
 * verifier to DesktopAccount.LoginWithProvider, so the portal can match the verifier against the
 * challenge.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AlnoLix.Tests
{
    /// <summary>Plays the browser of DesktopLogin against the sign-in stand-in: a code for the test's own challenge and port.</summary>
    static class Portal
    {
        /// <summary>
        /// Returns a one-use login code for the account. The verifier given here must be the one
        /// later sent with the code.
        /// </summary>
        public static async Task<string> Code(string account, string verifier)
        {
            string challenge;
            // The challenge is the lowercase hex of the verifier's SHA-256 hash, with no dashes:
            // 64 characters.
            using (SHA256 hash = SHA256.Create()) challenge = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(verifier))).Replace("-", "").ToLowerInvariant();
            // Two GUIDs without dashes give a 64-character hex state. The regex below requires it,
            // so only the redirect meant for this call is accepted.
            string state = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // Port 0 asks the OS for a free port, and the port actually bound is read back and
            // sent to the portal.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string next = "/connect-login?challenge=" + challenge + "&state=" + state + "&port=" + port;
                using (var browser = new HttpClient())
                {
                    // The page request starts but is not awaited yet, because the redirect to the
                    // listener has to be accepted while that request is still pending.
                    Task<string> page = browser.GetStringAsync("https://portal.example/signin?account=" + account + "&return_to=" + Uri.EscapeDataString(next));
                    using (TcpClient client = await listener.AcceptTcpClientAsync())
                    {
                        NetworkStream stream = client.GetStream();
                        var buffer = new byte[16384]; int used = 0; Match code;
                        // Reads into the 16 KB buffer until the accumulated text contains a
                        // 72-character code followed by this call's state.
                        do used += await stream.ReadAsync(buffer, used, buffer.Length - used);
                        while (!(code = Regex.Match(Encoding.ASCII.GetString(buffer, 0, used), "code=([a-f0-9-]{72})&state=" + state)).Success);
                        // A minimal 200 reply completes the redirect, so the awaited page request
                        // can finish.
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK");
                        await stream.WriteAsync(reply, 0, reply.Length);
                        await page;
                        return code.Groups[1].Value;
                    }
                }
            }
            finally { listener.Stop(); }
        }

        /// <summary>A DesktopAccount signed in as that stand-in account (a username or a role).</summary>
        public static DesktopAccount SignIn(string account)
        {
            string verifier = Guid.NewGuid().ToString("N");
            var signedIn = new DesktopAccount();
            // Each sign-in gets a new verifier. The login runs on the thread pool and the caller
            // blocks until it finishes.
            Task.Run(async () => await signedIn.LoginWithProvider(await Code(account, verifier), verifier)).GetAwaiter().GetResult();
            return signedIn;
        }
    }
}
