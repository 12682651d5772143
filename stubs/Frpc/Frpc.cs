// STAND-IN for frpc, the client of the fast reverse proxy, which no registry serves. It reads the -c
// config's proxies (localIP, localPort, remotePort) but has no frps server to register with: it
// listens on 127.0.0.1:remotePort itself and forwards each connection to localIP:localPort, printing
// one line per proxy, until it is killed.
// Usage: mono bin/frpc.exe -c stubs/Frpc/frpc.toml
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

static class Frpc
{
    static int Main(string[] args)
    {
        int c = Array.IndexOf(args, "-c");
        string config = c >= 0 && c + 1 < args.Length ? args[c + 1] : "frpc.toml";
        if (!File.Exists(config)) { Console.Error.WriteLine("config file not found: " + config); return 1; }
        List<Dictionary<string, string>> proxies = new List<Dictionary<string, string>>();
        foreach (string raw in File.ReadAllLines(config))
        {
            string line = raw.Trim();
            if (line == "[[proxies]]") proxies.Add(new Dictionary<string, string>());
            int eq = line.IndexOf('=');
            if (eq > 0 && !line.StartsWith("#") && proxies.Count > 0)
                proxies[proxies.Count - 1][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
        }
        foreach (Dictionary<string, string> p in proxies)
        {
            string name = p.ContainsKey("name") ? p["name"] : "", localIP = p.ContainsKey("localIP") ? p["localIP"] : "127.0.0.1";
            int localPort = int.Parse(p["localPort"]), remotePort = int.Parse(p["remotePort"]);
            TcpListener l = new TcpListener(IPAddress.Loopback, remotePort);
            l.Start();
            Console.WriteLine("[" + name + "] start proxy success: 127.0.0.1:" + remotePort + " -> " + localIP + ":" + localPort);
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    try
                    {
                        TcpClient local = new TcpClient(localIP, localPort);
                        Pipe(client, local);
                        Pipe(local, client);
                    }
                    catch (Exception ex) { Console.WriteLine("[" + name + "] connect to local service failed: " + ex.Message); client.Close(); }
                }
            });
            t.Start();
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Copies one direction until it ends, then closes both sides.
    static void Pipe(TcpClient from, TcpClient to)
    {
        Thread t = new Thread(delegate()
        {
            try { from.GetStream().CopyTo(to.GetStream()); } catch { }
            from.Close();
            to.Close();
        });
        t.IsBackground = true;
        t.Start();
    }
}
