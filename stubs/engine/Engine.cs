// Stand-in for the BRADEVIO remote engine, a host program that is not rebuilt here. It connects
// nowhere and shows no screen. It keeps to the command line written at the top of
// BRADEVIO-USB-Connect/src/RustDeskProcess.cs:
//   --get-id                  prints this machine's engine ID (9 random digits, made once and kept
//                             in the engine profile folder)
//   --server H --key K ...    customer side or viewer: stays alive until it is ended
//   --home PORT               asks the NativeHomeBridge at 127.0.0.1:PORT for "state" about once a
//                             second with the token from BRADEVIO_HOME_TOKEN; ends when the bridge
//                             answers "closing" or stops answering
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Engine
{
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--get-id") { Console.WriteLine(Id()); return 0; }
        if (args.Length == 2 && args[0] == "--home") return Home(int.Parse(args[1]), Environment.GetEnvironmentVariable("BRADEVIO_HOME_TOKEN"));
        if (args.Length >= 4 && args[0] == "--server" && args[2] == "--key") { Thread.Sleep(Timeout.Infinite); return 0; }
        Console.Error.WriteLine("Unknown engine command line.");
        return 2;
    }

    static string Id()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoLix", "config"), path = Path.Combine(folder, "engine-id.txt");
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        byte[] random = new byte[9];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        StringBuilder id = new StringBuilder();
        foreach (byte b in random) id.Append(id.Length == 0 ? 1 + b % 9 : b % 10);
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, id.ToString());
        return id.ToString();
    }

    static int Home(int port, string token)
    {
        byte[] request = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "token", token }, { "action", "state" } }) + "\n");
        while (true)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    stream.Write(request, 0, request.Length);
                    string reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
                    if (reply == null || new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply).ContainsKey("closing")) return 0;
                }
            }
            catch (Exception) { return 0; }
            Thread.Sleep(1000);
        }
    }
}
