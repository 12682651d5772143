using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Starts stubs/Server on a free port with its data file, and logs the client in as 张三 (student).
sealed class StandIn : IDisposable
{
    public const string Zhang = "stu-zhangsan-3f9a", Li = "stu-lisi-81c4", Wang = "stu-wangwu-5d07", Admin = "adm-campus-7c21";
    public static readonly string Root = Path.GetFullPath(Path.Combine(Common.AppDir, ".."));
    readonly Process proc;

    public StandIn()
    {
        int port = FreePort();
        proc = Process.Start(new ProcessStartInfo(Path.Combine(Common.AppDir, "Server.exe"),
            port + " \"" + Path.Combine(Root, "stubs", "Server", "data.json") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        proc.StandardOutput.ReadLine();
        Common.BaseUrl = "http://127.0.0.1:" + port;
        Common.Token = Zhang; Common.MeName = "张三"; Common.AdminToken = "";
    }

    public void Dispose() { try { proc.Kill(); } catch { } }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Opens the client and waits until the server has seen its first /events poll.</summary>
    public static MainForm Client(string page = "消息")
    {
        MainForm f = UiHelp.Open(page);
        UiHelp.Pump(() => Api(Li, "/online").Contains("\"pc\""));
        return f;
    }

    /// <summary>Another student's call, straight to the server (GET without a body).</summary>
    public static string Api(string token, string path, string json = null)
    {
        using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
        {
            string url = Common.BaseUrl + path + (path.Contains("?") ? "&" : "?") + "token=" + token;
            return json == null ? w.DownloadString(url) : w.UploadString(url, json);
        }
    }
}
