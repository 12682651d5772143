/*
 * Holds the settings read from App.config and is the client's only path to the server. Every call
 * goes through Call, which adds the student or admin token to the query, sends an optional JSON
 * body and turns the JSON answer into a dictionary. The Get helpers then read that loosely typed
 * tree, where objects are Dictionary<string, object> and arrays are object[]; they give empty
 * values instead of throwing. The image helpers produce the data URLs that uploads carry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// 公共：设置（App.config）、服务端 HTTP/JSON 调用、JSON 取值、截屏与图片编码。
public static class Common
{
    public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
    public static string BaseUrl = Setting("BaseUrl");
    public static string Token = Setting("Token");
    public static string AdminToken = Setting("AdminToken");
    public static string MeName = Setting("MeName");
    public static bool IsAdmin { get { return AdminToken != ""; } }

    public static string Setting(string key)
    {
        return ConfigurationManager.AppSettings[key] ?? "";
    }

    // -------- 服务端调用：学生接口带 token，管理接口带 adminToken --------
    public static Dictionary<string, object> StudentGet(string path) { return Call("GET", path, "token", Token, null, 30000); }
    public static Dictionary<string, object> StudentPost(string path, object body) { return StudentPost(path, body, 15000); }
    public static Dictionary<string, object> StudentPost(string path, object body, int timeoutMs) { return Call("POST", path, "token", Token, body, timeoutMs); }
    public static Dictionary<string, object> Get(string path) { return Call("GET", path, "adminToken", AdminToken, null, 30000); }
    public static Dictionary<string, object> Post(string path, object body) { return Call("POST", path, "adminToken", AdminToken, body, 15000); }

    static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    /// <summary>
    /// A 4xx/5xx answer is thrown as an exception whose message is the server's "error" text, or
    /// the status code when the answer carries none.
    /// </summary>
    static Dictionary<string, object> Call(string method, string path, string key, string token, object body, int timeoutMs)
    {
        // The token goes after any query already in path. For example, "/events?since=5" becomes
        // "/events?since=5&token=…", while "/rooms" gets "?token=…". Escaping keeps characters
        // such as + or & in a token from breaking the query.
        string url = BaseUrl + path + (path.Contains("?") ? "&" : "?") + key + "=" + Uri.EscapeDataString(token);
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = method;
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        if (body != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json().Serialize(body));
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = b.Length;
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        try
        {
            // A reply that is JSON but not an object, such as an array, gives null from AsDict, so
            // the caller gets an empty dictionary and the Get helpers return empty values.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) return ReadJson(resp) ?? new Dictionary<string, object>();
        }
        catch (WebException ex)
        {
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            // When there is no response at all (a timeout, a refused connection, a failed lookup),
            // the original WebException is rethrown.
            if (resp == null) throw;
            string err;
            using (resp)
            {
                // An error body that is not JSON makes ReadJson throw. That is swallowed so the
                // status code is reported instead; for example, an HTML 502 page becomes "HTTP
                // 502".
                try { err = GetStr(ReadJson(resp), "error"); } catch { err = ""; }
                if (err == "") err = "HTTP " + (int)resp.StatusCode;
            }
            throw new Exception(err);
        }
    }

    static Dictionary<string, object> ReadJson(HttpWebResponse resp)
    {
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return AsDict(Json().DeserializeObject(sr.ReadToEnd()));
    }

    // -------- JSON 取值：均接受 null 字典 --------
    public static string Str(object o)
    {
        // Invariant culture keeps numbers in the server's form: 1.5 stays "1.5" even where the
        // decimal mark is a comma. A bool gives "True" or "False".
        return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
    }

    public static Dictionary<string, object> AsDict(object o)
    {
        return o as Dictionary<string, object>;
    }

    public static Dictionary<string, object> GetDict(Dictionary<string, object> d, string k)
    {
        object v;
        // Gives null when the dictionary is null, the key is missing or the value is not an
        // object. This lets lookups chain, as in GetStr(GetDict(m, "from"), "name").
        return d != null && d.TryGetValue(k, out v) ? AsDict(v) : null;
    }

    public static object[] GetArr(Dictionary<string, object> d, string k)
    {
        object v;
        // Never returns null. A missing key or a non-array value gives an empty array, so callers
        // can foreach over the result directly.
        return (d != null && d.TryGetValue(k, out v) ? v as object[] : null) ?? new object[0];
    }

    public static string GetStr(Dictionary<string, object> d, string k)
    {
        object v;
        return d != null && d.TryGetValue(k, out v) ? Str(v) : "";
    }

    // 在线列表的「在线端」「系统」列：数组各项连成一行
    public static string ClientsText(object o)
    {
        object[] arr = o as object[];
        return arr == null ? Str(o) : string.Join(" / ", Array.ConvertAll<object, string>(arr, Str));
    }

    public static string OsListText(object o)
    {
        return ClientsText(o);
    }

    // -------- 截屏与图片 → data URL --------
    public static Bitmap CapturePrimaryScreen()
    {
        Rectangle r = Screen.PrimaryScreen.Bounds;
        Bitmap bmp = new Bitmap(r.Width, r.Height);
        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        return bmp;
    }

    /// <summary>
    /// Scales the image down so its longer side is at most maxSide (never up), then encodes it as
    /// a JPEG of the given quality in a data:image/jpeg;base64 URL.
    /// </summary>
    public static string ImageToDataUrl(Image img, int maxSide, int quality)
    {
        // scale is capped at 1, so images are never enlarged. For example, 1920×1080 with maxSide
        // 1280 gives scale 0.667 and 1280×720, while 800×600 stays 800×600.
        double scale = Math.Min(1.0, (double)maxSide / Math.Max(img.Width, img.Height));
        // Each side is at least 1 pixel. A 4000×2 image at maxSide 100 rounds its height to 0,
        // which becomes 1, because Bitmap rejects a zero size.
        int w = Math.Max(1, (int)Math.Round(img.Width * scale)), h = Math.Max(1, (int)Math.Round(img.Height * scale));
        using (Bitmap bmp = new Bitmap(w, h))
        using (MemoryStream ms = new MemoryStream())
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, w, h);
            }
            ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), delegate(ImageCodecInfo c) { return c.FormatID == ImageFormat.Jpeg.Guid; });
            EncoderParameters ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            bmp.Save(ms, jpeg, ps);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
    }

    public static string FileToDataUrl(string path, int maxSide, int quality)
    {
        // Image.FromFile keeps the file locked until the image is disposed, which here happens as
        // soon as encoding ends.
        using (Image img = Image.FromFile(path)) return ImageToDataUrl(img, maxSide, quality);
    }
}
