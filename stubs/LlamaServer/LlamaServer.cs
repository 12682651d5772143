// STAND-IN for llama-server (llama.cpp's OpenAI-style HTTP server), which no registry serves. It loads
// no model: GET /v1/models names the model file, and POST /v1/chat/completions answers with the last
// user message echoed. It takes the arguments LlamaServerHost writes (--model, --host, --port,
// --api-key; the others are accepted and ignored) and refuses any other Bearer key with 401.
// Usage: mono bin/llama-server.exe --model <file> --port <n> --api-key <key>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using static StubHttp;

static class LlamaServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static string model, apiKey;

    static void Main(string[] args)
    {
        Dictionary<string, string> a = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--")) a[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : "";
        string v;
        model = Path.GetFileName(a.TryGetValue("model", out v) ? v : "");
        apiKey = a.TryGetValue("api-key", out v) ? v : "";
        string prefix = "http://" + (a.TryGetValue("host", out v) ? v : "127.0.0.1") + ":" + (a.TryGetValue("port", out v) ? v : "8080") + "/";
        HttpListener l = new HttpListener();
        l.Prefixes.Add(prefix);
        l.Start();
        Console.WriteLine("llama-server stand-in: model " + model + " on " + prefix);
        while (true)
        {
            HttpListenerContext ctx = l.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        int code = 200;
        object answer;
        string path = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
        if (apiKey != "" && ctx.Request.Headers["Authorization"] != "Bearer " + apiKey)
        {
            code = 401;
            answer = Obj("error", Obj("message", "Invalid API Key", "type", "authentication_error"));
        }
        else if (path == "GET /v1/models")
            answer = Obj("object", "list", "data", new object[] { Obj("id", model, "object", "model", "owned_by", "llamacpp") });
        else if (path == "POST /v1/chat/completions")
        {
            string body;
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            string last = "";
            foreach (object o in Common.GetArr(Common.AsDict(Json.DeserializeObject(body)), "messages"))
                if (Common.GetStr(Common.AsDict(o), "role") == "user") last = Common.GetStr(Common.AsDict(o), "content");
            answer = Obj("id", "chatcmpl-" + Guid.NewGuid().ToString("N"), "object", "chat.completion",
                "created", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "model", model,
                "choices", new object[] { Obj("index", 0, "message", Obj("role", "assistant", "content", last), "finish_reason", "stop") });
        }
        else
        {
            code = 404;
            answer = Obj("error", Obj("message", "File Not Found", "type", "not_found_error"));
        }
        Send(ctx, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(answer)));
    }
}
