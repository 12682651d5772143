/*
 * Runs the 服务 page's process hosts against the executables in Common.AppDir. LmGateway relays to a
 * llama-server process started by hand. LlamaServerHost starts, probes, stops and reuses such a
 * process, and FrpcHost opens a tunnel from its sample config. The hosts are shared through
 * Instance, so each test sets their paths and ports before Start and stops them before leaving.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The 服务 page's hosts with the llama-server and frpc stand-ins as fixtures.
public class ServicesTests
{
    static readonly string Model = Path.Combine(StandIn.Root, "stubs", "LlamaServer", "stand-in-4b.gguf");
    static readonly string Llama = Path.Combine(Common.AppDir, "llama-server.exe");

    static Process StartLlama(int port, string key)
    {
        // Output is redirected so that ReadLine below blocks until the process writes its first
        // line, which this helper takes as readiness.
        Process p = Process.Start(new ProcessStartInfo(Llama, "--model \"" + Model + "\" --port " + port + " --api-key " + key) { UseShellExecute = false, RedirectStandardOutput = true });
        p.StandardOutput.ReadLine();
        return p;
    }

    static string Chat(string text)
    {
        using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
        {
            w.Headers["Content-Type"] = "application/json";
            // text is put into the JSON as it is, so it must hold no quotes or backslashes.
            return w.UploadString("http://127.0.0.1:" + LmGateway.Instance.Port + "/v1/chat/completions", "{\"messages\":[{\"role\":\"user\",\"content\":\"" + text + "\"}]}");
        }
    }

    [Fact]
    public void GatewayRelaysProbesAndAnswers502WhenItsProviderIsDown()
    {
        Process provider = StartLlama(1234, "sk-123456");
        Common.AdminToken = StandIn.Admin;
        using (MainForm f = UiHelp.Open("服务"))
        {
            PaneServices page = UiHelp.One<PaneServices>(f);
            UiHelp.All<Button>(page).Where(b => b.Text == "启动").Last().PerformClick();
            UiHelp.Pump(() => UiHelp.All<Label>(page).Any(l => l.Text == "本机  127.0.0.1:1234  健康  在途 0  模型：stand-in-4b.gguf"));
            Assert.Contains("\"content\":\"你好\"", Chat("你好"));
            // The provider's own refusal (404 here) is relayed as it is, and the provider stays healthy.
            WebException refused = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:" + LmGateway.Instance.Port + "/v1/nope"));
            Assert.Equal(404, (int)((HttpWebResponse)refused.Response).StatusCode);
            Assert.True(LmGateway.Instance.Snapshot()[0].Healthy);
            provider.Kill();
            provider.WaitForExit();
            WebException ex = Assert.Throws<WebException>(() => Chat("还在吗"));
            // Once the provider has exited, the gateway answers 502 with a JSON error body.
            Assert.Equal(502, (int)((HttpWebResponse)ex.Response).StatusCode);
            Assert.StartsWith("{\"error\":{\"message\":\"proxy error: ", new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
            f.Close();
        }
        // Closing the form stopped the gateway.
        Assert.False(LmGateway.Instance.IsRunning);
    }

    [Fact]
    public void LlamaHostNamesAMissingModelStartsStopsAndReuses()
    {
        LlamaServerHost h = LlamaServerHost.Instance;
        // A free port keeps this host from meeting another test's server.
        h.Port = StandIn.FreePort();
        h.ExePath = Llama;
        h.ModelPath = "/nowhere/model.gguf";
        // Start fails without launching when the model file is missing, and LastError names the
        // path.
        Assert.False(h.Start());
        Assert.Contains("/nowhere/model.gguf", h.LastError);

        h.ModelPath = Model;
        Assert.True(h.Start());
        // Start returns before the server answers, so the test pumps Probe until it does.
        UiHelp.Pump(() => h.Probe());
        Assert.True(h.Start());   // its own server still runs: kept as its own, so Stop ends it
        Assert.Equal("运行中 · PID " + h.Pid, h.StatusText);
        h.Stop();
        Assert.Equal("未启动", h.StatusText);
        Assert.False(h.Probe());

        Process outside = StartLlama(h.Port, h.ApiKey);
        try
        {
            // An instance already running outside the host on the same port and key is reused by
            // Start; it is killed in finally, not counted on Stop.
            Assert.True(h.Start());
            Assert.Equal("已在运行 · 复用外部实例", h.StatusText);
            h.Stop();
        }
        finally { outside.Kill(); }
    }

    [Fact]
    public void StopReturnsWhileTheExitHandlerWaits()
    {
        LlamaServerHost h = LlamaServerHost.Instance;
        h.Port = StandIn.FreePort();
        h.ExePath = Llama;
        h.ModelPath = Model;
        // Eight start, wait-for-probe, stop cycles run on a background task; if Stop and the exit
        // handler wait on each other, the task never ends and Wait fails after 60 s.
        System.Threading.Tasks.Task cycles = System.Threading.Tasks.Task.Run(() =>
        {
            for (int i = 0; i < 8; i++)
            {
                h.Start();
                while (!h.Probe()) System.Threading.Thread.Sleep(50);
                h.Stop();
            }
        });
        Assert.True(cycles.Wait(60000), "Stop deadlocked with the process's exit handler");
    }

    [Fact]
    public void FrpcHostForwardsTheSampleConfigsPortAndLogs()
    {
        FrpcHost h = FrpcHost.Instance;
        h.ExePath = Path.Combine(Common.AppDir, "frpc.exe");
        h.ConfigPath = "/nowhere/frpc.toml";
        Assert.False(h.Start());
        Assert.Equal("frpc 配置不存在：/nowhere/frpc.toml", h.LastError);

        h.ConfigPath = Path.Combine(StandIn.Root, "stubs", "Frpc", "frpc.toml");
        string log = Path.Combine(Common.AppDir, "frpc.log");
        File.Delete(log);
        // The listener on 8080 is the target that the sample config forwards 18080 to, as the log
        // line below confirms.
        TcpListener local = new TcpListener(IPAddress.Loopback, 8080);
        local.Start();
        try
        {
            Assert.True(h.Start());
            TcpClient c = null;
            // Retries 18080 until the tunnel accepts; one byte, 42, must then come out at the
            // local listener.
            UiHelp.Pump(() => { try { c = new TcpClient("127.0.0.1", 18080); return true; } catch (SocketException) { return false; } });
            c.GetStream().Write(new byte[] { 42 }, 0, 1);
            Assert.Equal(42, local.AcceptTcpClient().GetStream().ReadByte());
            UiHelp.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("127.0.0.1:18080 -> 127.0.0.1:8080"));
            Assert.True(h.Start());   // its own tunnel still runs: kept as its own, so Stop ends it
            h.Stop();
            Assert.Equal("未启动", h.StatusText);
            // After Stop nothing listens on 18080, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18080));
        }
        finally { local.Stop(); h.Stop(); }
    }
}
