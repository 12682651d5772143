// Shared by the stand-ins in stubs/ (not part of the client): JSON objects and HTTP answers.
using System.Collections.Generic;
using System.Net;

static class StubHttp
{
    public static Dictionary<string, object> Obj(params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    public static void Send(HttpListenerContext ctx, int code, string type, byte[] b)
    {
        try
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
        catch { }
    }
}
