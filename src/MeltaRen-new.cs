/*
 * Runs and supervises two local helper processes and a small HTTP gateway that spreads requests
 * across model servers. FrpcHost and LlamaServerHost each start one child process, copy its output
 * into a log file, and treat an instance that is already running as external: they reuse it and
 * never stop it. LmGateway listens on loopback and sends each incoming request to its providers,
 * healthy and least busy first. A 15-second probe timer refreshes each provider's health and model
 * list. Each host guards its state with its own _lock, while the exit handlers and the gateway's
 * running flag are read without it.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>
/// One process-wide instance keeps the tunnel client alive. Start and Stop change state under _lock,
/// so neither sees a half-set _proc; the exit handler takes no lock (see OnExited).
/// </summary>
public class FrpcHost {
    public static readonly FrpcHost Instance = new FrpcHost();

    private readonly object _lock = new object();
    private Process _proc;
    private bool _external;

    public string ExePath = "";
    public string ConfigPath = "";
    public string LastError = "";
    public int ExitCode = 0;
    public DateTime StartTime;

    private FrpcHost() { }

    public bool IsRunning {
        get {
            lock (_lock) {
                if (_external) return HasExternalFrpc();
                return _proc != null && !_proc.HasExited;
            }
        }
    }
    public int Pid {
        get { lock (_lock) return _proc != null ? _proc.Id : 0; }
    }
    public string StatusText {
        get {
            lock (_lock) {
                if (_external) return "已在运行 · 复用外部实例";
                if (_proc == null) return "未启动";
                return !_proc.HasExited ? "运行中 · PID " + _proc.Id : "已退出 · 码 " + _proc.ExitCode;
            }
        }
    }

    /// <summary>
    /// Checks ExePath first, then the fixed candidates in order, and takes the first file that
    /// exists. If none exists, it returns the bare name "frpc", so the system's executable search
    /// decides what runs when Start launches it.
    /// </summary>
    public string ResolveFrpc() {
        if (!string.IsNullOrEmpty(ExePath) && File.Exists(ExePath)) return ExePath;
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] cands = { Path.Combine(Common.AppDir, "frpc", "frpc.exe"),
                           Path.Combine(Common.AppDir, "frpc.exe"),
                           @"G:\frp\frpc.exe",
                           Path.Combine(local, @"RALREDOR-Service\frpc\frpc.exe") };
        foreach (string c in cands) if (File.Exists(c)) return c;
        return "frpc";
    }

    /// <summary>
    /// Matches any process named frpc, whoever started it, so a client launched outside this host
    /// also counts as running. If the process list cannot be read, it reports none.
    /// </summary>
    private static bool HasExternalFrpc() {
        try {
            Process[] ps = Process.GetProcessesByName("frpc");
            return ps.Length > 0;
        } catch { return false; }
    }

    public bool Start() {
        lock (_lock) {
            LastError = "";
            // The tunnel client this host started still runs: it stays this host's own, for Stop to end.
            if (_proc != null && !_proc.HasExited) return true;
            // When some other frpc process is present, no new client is launched. The external
            // flag makes IsRunning keep watching for that process and makes Stop leave it alone.
            if (HasExternalFrpc()) { _external = true; return true; }
            _external = false;
            if (string.IsNullOrEmpty(ConfigPath) || !File.Exists(ConfigPath)) { LastError = "frpc 配置不存在：" + ConfigPath; return false; }
            string exe = ResolveFrpc();
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                // Quotes the config path so a path with spaces reaches the client as one argument.
                // The working directory is the config's own folder.
                psi.Arguments = "-c \"" + ConfigPath + "\"";
                psi.WorkingDirectory = Path.GetDirectoryName(ConfigPath);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Both streams are redirected and then drained by BeginLogRead. This keeps the
                // child from blocking on a full pipe, and its output ends up in frpc.log.
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                _proc = new Process();
                _proc.StartInfo = psi;
                _proc.EnableRaisingEvents = true;
                _proc.Exited += OnExited;
                _proc.Start();
                string logFile = Path.Combine(Common.AppDir, "frpc.log");
                BeginLogRead(_proc.StandardOutput, logFile, false);
                BeginLogRead(_proc.StandardError, logFile, true);
                StartTime = DateTime.Now;
                return true;
            } catch (Exception ex) {
                LastError = ex.Message;
                // Clears _proc so that a failed launch leaves the host in the "not started" state,
                // which lets the next Start try again.
                _proc = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Each stream gets its own background thread, so the log reader never keeps the application
    /// alive. stdout and stderr both append to the same file, and stderr lines carry an "[err] "
    /// prefix. A failed write loses only that line. The loop ends when ReadLine returns null at the
    /// end of the stream.
    /// </summary>
    private static void BeginLogRead(StreamReader reader, string logFile, bool stderr) {
        Thread t = new Thread(delegate() {
            try {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    try { File.AppendAllText(logFile, (stderr ? "[err] " : "") + line + Environment.NewLine, Encoding.UTF8); } catch { }
                }
            } catch { }
        });
        t.IsBackground = true;
        t.Start();
    }

    public void Stop() {
        lock (_lock) {
            // An external instance is only forgotten here, never closed, because this host did not
            // start it.
            if (_external) { _external = false; return; }
            if (_proc == null) return;
            try {
                if (!_proc.HasExited) {
                    try { _proc.CloseMainWindow(); } catch { }
                    // Asks the process to close first, waits up to 1.5 seconds, and kills it only
                    // if it has still not exited.
                    if (!_proc.WaitForExit(1500)) { try { _proc.Kill(); } catch { } }
                }
                _proc.Dispose();
            } catch { }
            _proc = null;
        }
    }

    /// <summary>
    /// Raised on a pool thread, or on the thread in WaitForExit, while the process's own lock is
    /// held. It takes no lock: Stop holds _lock while it waits for and disposes the process, and
    /// both wait for this handler. Once Stop has cleared _proc, the code is not updated.
    /// </summary>
    private void OnExited(object sender, EventArgs e) {
        try { Process p = _proc; if (p != null) ExitCode = p.HasExited ? p.ExitCode : 0; } catch { }
    }

    /// <summary>
    /// Kept as a separate entry point for application shutdown, and it does exactly what Stop does.
    /// </summary>
    public void Shutdown() { Stop(); }
}

public class LlamaServerHost {
    public static readonly LlamaServerHost Instance = new LlamaServerHost();

    private readonly object _lock = new object();
    private Process _proc;
    private bool _external;

    public string ExePath = "";
    public string ModelPath = "";
    public int Port = 58390;
    public string ApiKey = "ralredor-local-4b";
    public int CtxSize = 4096;
    public int NGpuLayers = 0;
    public int Threads = 6;
    public int Parallel = 1;
    public string LastError = "";
    public int ExitCode = 0;
    public DateTime StartTime;

    private LlamaServerHost() { }

    public bool IsRunning {
        get {
            lock (_lock) {
                // For an external server, "running" means it still answers the HTTP probe, not
                // that some process with a given name exists.
                if (_external) return Probe();
                return _proc != null && !_proc.HasExited;
            }
        }
    }
    public int Pid {
        get { lock (_lock) return _proc != null ? _proc.Id : 0; }
    }
    public string StatusText {
        get {
            lock (_lock) {
                if (_external) return "已在运行 · 复用外部实例";
                if (_proc == null) return "未启动";
                return !_proc.HasExited ? "运行中 · PID " + _proc.Id : "已退出 · 码 " + _proc.ExitCode;
            }
        }
    }
    /// <summary>
    /// Sends a GET to /v1/models on loopback at Port with the configured bearer key, giving up
    /// after 3 seconds. An error status raises a WebException, so a refused connection, a timeout,
    /// a rejected key and a server error all come back as false.
    /// </summary>
    public bool Probe() {
        try {
            string url = "http://127.0.0.1:" + Port + "/v1/models";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 3000;
            req.Headers["Authorization"] = "Bearer " + ApiKey;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                return (int)resp.StatusCode < 400;
            }
        } catch { return false; }
    }

    public bool Start() {
        lock (_lock) {
            LastError = "";
            // The server this host started still runs: it stays this host's own, for Stop to end.
            if (_proc != null && !_proc.HasExited) return true;
            // A server already answering on Port with this key is reused as external rather than
            // started a second time on the same port.
            if (Probe()) { _external = true; return true; }
            _external = false;
            // Both the program and the model file must exist before launching, and LastError names
            // whichever one is missing.
            if (string.IsNullOrEmpty(ExePath) || !File.Exists(ExePath)) { LastError = "llama-server 程序不存在：" + ExePath; return false; }
            if (string.IsNullOrEmpty(ModelPath) || !File.Exists(ModelPath)) { LastError = "模型文件不存在：" + ModelPath; return false; }
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = ExePath;
                psi.Arguments = BuildArguments();
                // Unlike FrpcHost, the working directory is the server executable's folder, not
                // the folder of its input file.
                psi.WorkingDirectory = Path.GetDirectoryName(ExePath);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                _proc = new Process();
                _proc.StartInfo = psi;
                _proc.EnableRaisingEvents = true;
                _proc.Exited += OnExited;
                _proc.Start();
                string logFile = Path.Combine(Common.AppDir, "llama-4b.log");
                BeginLogRead(_proc.StandardOutput, logFile, false);
                BeginLogRead(_proc.StandardError, logFile, true);
                StartTime = DateTime.Now;
                return true;
            } catch (Exception ex) {
                LastError = ex.Message;
                _proc = null;
                return false;
            }
        }
    }

    private string BuildArguments() {
        StringBuilder sb = new StringBuilder();
        sb.Append("--model \"").Append(ModelPath).Append("\"");
        sb.Append(" --host 127.0.0.1 --port ").Append(Port);
        sb.Append(" --api-key ").Append(ApiKey);
        sb.Append(" --jinja --ctx-size ").Append(CtxSize);
        sb.Append(" --n-gpu-layers ").Append(NGpuLayers);
        sb.Append(" --threads ").Append(Threads);
        sb.Append(" --parallel ").Append(Parallel);
        sb.Append(" --no-webui --verbosity 3");
        return sb.ToString();
    }

    /// <summary>
    /// Works the same as FrpcHost.BeginLogRead, but writes to llama-4b.log.
    /// </summary>
    private static void BeginLogRead(StreamReader reader, string logFile, bool stderr) {
        Thread t = new Thread(delegate() {
            try {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    try { File.AppendAllText(logFile, (stderr ? "[err] " : "") + line + Environment.NewLine, Encoding.UTF8); } catch { }
                }
            } catch { }
        });
        t.IsBackground = true;
        t.Start();
    }

    public void Stop() {
        lock (_lock) {
            if (_external) { _external = false; return; }
            if (_proc == null) return;
            try {
                if (!_proc.HasExited) {
                    try { _proc.CloseMainWindow(); } catch { }
                    if (!_proc.WaitForExit(1500)) { try { _proc.Kill(); } catch { } }
                }
                _proc.Dispose();
            } catch { }
            _proc = null;
        }
    }

    // As in FrpcHost, no lock here.
    private void OnExited(object sender, EventArgs e) {
        try { Process p = _proc; if (p != null) ExitCode = p.HasExited ? p.ExitCode : 0; } catch { }
    }

    /// <summary>
    /// Same as Stop, for use at application shutdown.
    /// </summary>
    public void Shutdown() { Stop(); }
}

/// <summary>
/// One upstream server that the gateway can send requests to. Busy counts that server's in-flight
/// requests and is changed only through Interlocked in Handle. Healthy and Models are updated by
/// ProbeAll, and LastOk holds Unix milliseconds from the last successful request or probe.
/// </summary>
public class LmProvider {
    public string Id = "";
    public string Name = "";
    public string Host = "127.0.0.1";
    public int Port = 1234;
    public string Token = "sk-123456";
    public bool Static = false;
    public bool Healthy = false;
    public int Busy = 0;
    public int Load = 0;
    public long LastOk = 0;
    public List<string> Models = new List<string>();
    public string Version = "";
}

public class LmGateway {
    public static readonly LmGateway Instance = new LmGateway();
    /// <summary>
    /// These headers are never copied in either direction. Authorization is replaced with the
    /// provider's own token, Content-Length is set from the buffered body, and Host follows from
    /// the upstream URL. Matching uses Array.IndexOf, which is an ordinal, case-sensitive
    /// comparison.
    /// </summary>
    private static readonly string[] HopHeaders = { "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization", "TE", "Trailer", "Transfer-Encoding", "Upgrade", "Host", "Authorization", "Content-Length" };

    private readonly object _lock = new object();
    private readonly List<LmProvider> _providers = new List<LmProvider>();
    private HttpListener _listener;
    private Thread _thread;
    private System.Threading.Timer _probeTimer;
    private volatile bool _running;
    public int Port = 1235;
    public string LastError = "";

    private LmGateway() { }

    public bool IsRunning { get { return _running; } }

    /// <summary>
    /// Adds a single loopback provider on port 1234, but only when the list is empty. It is marked
    /// healthy from the start, so requests can go to it before the first probe finishes.
    /// </summary>
    public void SeedDefault() {
        lock (_lock) {
            if (_providers.Count == 0) {
                LmProvider lp = new LmProvider();
                lp.Id = "local"; lp.Name = "本机"; lp.Host = "127.0.0.1"; lp.Port = 1234;
                lp.Token = "sk-123456"; lp.Static = true; lp.Healthy = true;
                _providers.Add(lp);
            }
        }
    }

    /// <summary>
    /// Returns copies of the providers, including their model lists, so callers can read them
    /// without holding _lock while the probe and Handle keep changing the originals.
    /// </summary>
    public List<LmProvider> Snapshot() {
        lock (_lock) {
            List<LmProvider> copy = new List<LmProvider>();
            foreach (LmProvider p in _providers) {
                LmProvider c = new LmProvider();
                c.Id = p.Id; c.Name = p.Name; c.Host = p.Host; c.Port = p.Port;
                c.Token = p.Token; c.Static = p.Static; c.Healthy = p.Healthy;
                c.Busy = p.Busy; c.Load = p.Load; c.LastOk = p.LastOk;
                c.Models = new List<string>(p.Models); c.Version = p.Version;
                copy.Add(c);
            }
            return copy;
        }
    }

    public void Start(int port) {
        if (_running) return;
        // A port of zero or below falls back to 1235, and the listener accepts connections on the
        // loopback address only.
        Port = port > 0 ? port : 1235;
        SeedDefault();
        try {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            _running = true;
            LastError = "";
            _thread = new Thread(ListenLoop);
            _thread.IsBackground = true;
            _thread.Start();
            // A due time of 0 runs the first ProbeAll at once, and after that it repeats every
            // 15000 ms on a pool thread.
            _probeTimer = new System.Threading.Timer(delegate(object state) { ProbeAll(); }, null, 0, 15000);
        } catch (Exception ex) {
            _running = false;
            LastError = ex.Message;
            // After a failed start, the partly built listener is discarded, so _listener is null
            // whenever _running is false.
            try { if (_listener != null) _listener.Abort(); } catch { }
            _listener = null;
        }
    }

    public void Stop() {
        // Clears _running first. Stopping and aborting the listener then makes the pending
        // GetContext throw, ListenLoop returns, and the join waits up to 1.5 seconds for that
        // thread.
        _running = false;
        try { if (_probeTimer != null) _probeTimer.Dispose(); } catch { }
        _probeTimer = null;
        try { if (_listener != null) _listener.Stop(); } catch { }
        try { if (_listener != null) _listener.Abort(); } catch { }
        _listener = null;
        if (_thread != null && _thread.IsAlive) _thread.Join(1500);
        _thread = null;
    }

    private void ListenLoop() {
        while (_running) {
            HttpListenerContext ctx;
            // When the listener is stopped, GetContext throws and the loop ends.
            try { ctx = _listener.GetContext(); } catch { return; }
            // ctx is declared inside the loop body, so each queued work item captures its own
            // context. Requests run in parallel on pool threads.
            ThreadPool.QueueUserWorkItem(delegate(object state) { Handle(ctx); });
        }
    }

    /// <summary>
    /// Healthy providers come first, sorted by ascending Busy, and unhealthy ones follow in list
    /// order, so they are still tried as a last resort. For example, A (healthy, Busy 2), B
    /// (unhealthy) and C (healthy, Busy 0) give C, A, B. List.Sort is not stable, so healthy
    /// providers with equal Busy may come in either order.
    /// </summary>
    private List<LmProvider> PickOrder() {
        List<LmProvider> order = new List<LmProvider>();
        lock (_lock) {
            List<LmProvider> healthy = _providers.FindAll(delegate(LmProvider p) { return p.Healthy; });
            healthy.Sort(delegate(LmProvider a, LmProvider b) { return a.Busy.CompareTo(b.Busy); });
            foreach (LmProvider h in healthy) order.Add(h);
            foreach (LmProvider p in _providers) if (!order.Contains(p)) order.Add(p);
        }
        return order;
    }

    /// <summary>
    /// The body is read once at the start so the same bytes can be sent again to each provider in
    /// turn. A 5xx reply or a connection failure marks that provider unhealthy and moves on to the
    /// next one. Any other status is passed straight to the client, and no other provider is tried.
    /// If every provider fails before anything is sent, the client gets a 502 with the last error.
    /// </summary>
    private void Handle(HttpListenerContext ctx) {
        byte[] body = ReadBody(ctx.Request);
        List<LmProvider> order = PickOrder();
        string lastErr = "no provider";
        bool committed = false;
        foreach (LmProvider p in order) {
            try {
                Interlocked.Increment(ref p.Busy);
                bool ok = Forward(ctx, p, body, ref committed);
                Interlocked.Decrement(ref p.Busy);
                if (ok) { p.LastOk = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); return; }
                // committed without ok means the upstream's 3xx or 4xx reply has already been sent
                // to the client, so trying another provider would send a second response.
                if (committed) return;
                lastErr = "upstream returned non-success";
            } catch (Exception ex) {
                Interlocked.Decrement(ref p.Busy);
                lock (_lock) p.Healthy = false;
                lastErr = ex.Message;
                // Here part of the response may already have gone out. Respond502 swallows its own
                // errors if the status can no longer be changed.
                if (committed) { Respond502(ctx, lastErr); return; }
            }
        }
        if (!committed) Respond502(ctx, lastErr);
    }

    /// <summary>
    /// Returns true only for a 2xx reply. It throws before anything is sent to the client when the
    /// connection fails or the status is 500 or higher, which leaves Handle free to fail over.
    /// committed turns true just before the status is written.
    /// </summary>
    private bool Forward(HttpListenerContext ctx, LmProvider p, byte[] body, ref bool committed) {
        // The upstream URL keeps the client's original path and query and only swaps in the
        // provider's host and port.
        string url = "http://" + p.Host + ":" + p.Port + ctx.Request.Url.PathAndQuery;
        HttpWebRequest up = (HttpWebRequest)WebRequest.Create(url);
        up.Method = ctx.Request.HttpMethod;
        up.Timeout = 30000;
        up.KeepAlive = true;
        foreach (string h in ctx.Request.Headers.AllKeys) {
            if (string.IsNullOrEmpty(h)) continue;
            if (Array.IndexOf(HopHeaders, h) >= 0) continue;
            try { up.Headers[h] = ctx.Request.Headers[h]; } catch { }
        }
        up.Headers["Authorization"] = "Bearer " + p.Token;
        // Every forwarded request is labelled as UTF-8 JSON, whatever content type the client
        // sent.
        up.ContentType = "application/json; charset=utf-8";
        // A body is written only when there is one, so a GET with no entity goes out without a
        // request stream.
        if (body != null && body.Length > 0) {
            up.ContentLength = body.Length;
            using (Stream ups = up.GetRequestStream()) ups.Write(body, 0, body.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)up.GetResponse(); }
        catch (WebException webEx) {
            // An error status still carries the upstream's answer, which is read below like any other.
            if (webEx.Response is HttpWebResponse) resp = (HttpWebResponse)webEx.Response;
            else throw new Exception("connect upstream failed: " + webEx.Message);
        }
        using (resp) {
            int code = (int)resp.StatusCode;
            // The response is disposed by the using block even when this throw sends Handle on to
            // the next provider.
            if (code >= 500) throw new Exception("upstream " + code);
            committed = true;
            ctx.Response.StatusCode = code;
            foreach (string h in resp.Headers.AllKeys) {
                if (string.IsNullOrEmpty(h)) continue;
                if (Array.IndexOf(HopHeaders, h) >= 0) continue;
                try { ctx.Response.Headers[h] = resp.Headers[h]; } catch { }
            }
            using (Stream us = resp.GetResponseStream()) {
                using (Stream ds = ctx.Response.OutputStream) CopyStream(us, ds);
            }
            // Closing the response completes the exchange with the client after the whole upstream
            // body has been copied.
            ctx.Response.Close();
            return code >= 200 && code < 300;
        }
    }

    /// <summary>
    /// A request without an entity body gives an empty array, which Forward takes to mean "send no
    /// body".
    /// </summary>
    private static byte[] ReadBody(HttpListenerRequest request) {
        if (!request.HasEntityBody) return new byte[0];
        using (Stream s = request.InputStream) using (MemoryStream ms = new MemoryStream()) {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    private static void CopyStream(Stream from, Stream to) {
        // Copies in 81920-byte chunks and flushes at the end, so the whole upstream body reaches
        // the client before Forward closes the response.
        byte[] buf = new byte[81920];
        int n;
        while ((n = from.Read(buf, 0, buf.Length)) > 0) to.Write(buf, 0, n);
        to.Flush();
    }

    /// <summary>
    /// An error such as bad "x" produces the body {"error":{"message":"proxy error: bad \"x\""}}.
    /// All failures are swallowed, because the client may already have received headers or may have
    /// disconnected.
    /// </summary>
    private void Respond502(HttpListenerContext ctx, string err) {
        try {
            try { ctx.Response.StatusCode = 502; } catch { }
            byte[] b = Encoding.UTF8.GetBytes("{\"error\":{\"message\":\"proxy error: " + JsonEscape(err) + "\"}}");
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        } catch { }
    }

    private void ProbeAll() {
        List<LmProvider> snap;
        // Probes run on a copy of the list, without holding the lock, so slow HTTP calls never
        // block PickOrder or Handle. Each result is written back to whichever provider currently
        // has the same Id.
        lock (_lock) snap = new List<LmProvider>(_providers);
        foreach (LmProvider p in snap) {
            bool ok = false;
            try {
                string url = "http://" + p.Host + ":" + p.Port + "/v1/models";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = 3000;
                req.Headers["Authorization"] = "Bearer " + p.Token;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    // An error status raises a WebException and ends up in the catch, so any reply
                    // that fails, is rejected or errors marks the provider unhealthy. A later
                    // successful probe marks it healthy again.
                    ok = (int)resp.StatusCode < 400;
                    if (ok) {
                        string body;
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
                        List<string> models = ExtractModels(body);
                        lock (_lock) {
                            LmProvider now = _providers.Find(delegate(LmProvider x) { return x.Id == p.Id; });
                            if (now != null) { now.Models = models; now.LastOk = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
                        }
                    }
                }
            } catch { ok = false; }
            lock (_lock) {
                LmProvider now = _providers.Find(delegate(LmProvider x) { return x.Id == p.Id; });
                if (now != null) now.Healthy = ok;
            }
        }
    }

    /// <summary>
    /// For a body like {"data":[{"id":"m1"},{"id":"m2"}]} the result is ["m1","m2"].
    /// JavaScriptSerializer turns objects into dictionaries and arrays into object[], so entries
    /// without an id are skipped, and JSON that does not parse gives an empty list.
    /// </summary>
    private static List<string> ExtractModels(string json) {
        List<string> ids = new List<string>();
        if (string.IsNullOrEmpty(json)) return ids;
        try {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> root = ser.DeserializeObject(json) as Dictionary<string, object>;
            object[] arr = null;
            object dataObj;
            if (root != null && root.TryGetValue("data", out dataObj)) arr = dataObj as object[];
            if (arr != null) foreach (object it in arr) {
                Dictionary<string, object> m = it as Dictionary<string, object>;
                if (m != null && m.ContainsKey("id")) ids.Add(Convert.ToString(m["id"]));
            }
        } catch { }
        return ids;
    }

    /// <summary>
    /// Escapes quotes, backslashes, newlines and tabs and removes carriage returns, so a\r\n"b"
    /// becomes a\n\"b\". A null input becomes an empty string.
    /// </summary>
    private static string JsonEscape(string s) {
        if (s == null) return "";
        StringBuilder sb = new StringBuilder();
        foreach (char c in s) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
