// STAND-IN for the campus back-end server, which is not in this repository and which no registry
// serves. It answers every call the client makes, as ../../../shared/design.md lists them: students,
// rooms, model providers and live replays come from the data file; messages, read marks, blocks,
// presence, uploads, courses and the model configuration live in memory until it stops.
// Usage: mono bin/Server.exe <port> <data.json>   (binds 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using static StubHttp;

public class Server
{
    class Refused : Exception
    {
        public readonly int Code;
        public Refused(int code, string message) : base(message) { Code = code; }
    }

    class Event
    {
        public long Seq;
        public HashSet<string> To;
        public Dictionary<string, object> Body;
    }

    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly object gate = new object();
    readonly string dataDir, adminToken;
    readonly List<Dictionary<string, object>> students = new List<Dictionary<string, object>>();
    readonly List<Dictionary<string, object>> rooms = new List<Dictionary<string, object>>();
    readonly List<Dictionary<string, object>> lives = new List<Dictionary<string, object>>();
    readonly object[] providers;
    Dictionary<string, object> models, priority;
    readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
    readonly List<Event> events = new List<Event>();
    readonly HashSet<string> blocks = new HashSet<string>();   // "blocker\nblocked"
    // name -> "client\nos" -> last poll of /events
    readonly Dictionary<string, Dictionary<string, DateTime>> presence = new Dictionary<string, Dictionary<string, DateTime>>();
    readonly Dictionary<string, List<Dictionary<string, object>>> courses = new Dictionary<string, List<Dictionary<string, object>>>();
    long seq = 1, nextId;   // stream positions start at 1: since=0 always means a first poll

    static void Main(string[] args)
    {
        Server s = new Server(args[1]);
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        l.Start();
        Console.WriteLine("stand-in server on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext ctx = l.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { s.Handle(ctx); });
        }
    }

    Server(string dataFile)
    {
        dataDir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
        Dictionary<string, object> d = Common.AsDict(Json.DeserializeObject(File.ReadAllText(dataFile, Encoding.UTF8)));
        adminToken = Common.GetStr(d, "adminToken");
        foreach (object o in Common.GetArr(d, "students")) students.Add(Common.AsDict(o));
        foreach (object o in Common.GetArr(d, "rooms")) rooms.Add(Common.AsDict(o));
        foreach (object o in Common.GetArr(d, "lives")) lives.Add(Common.AsDict(o));
        providers = Common.GetArr(d, "providers");
        models = Common.GetDict(d, "models") ?? new Dictionary<string, object>();
        priority = Common.GetDict(d, "priority") ?? new Dictionary<string, object>();
    }

    void Handle(HttpListenerContext ctx)
    {
        int code = 200;
        object answer;
        try
        {
            string body;
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            Dictionary<string, object> b = body.Trim() == "" ? null : Common.AsDict(Json.DeserializeObject(body));
            answer = Route(ctx, ctx.Request.Url.AbsolutePath, ctx.Request.QueryString, b ?? new Dictionary<string, object>());
            if (answer == null) return;   // raw bytes already sent
        }
        catch (Refused r) { code = r.Code; answer = Obj("error", r.Message); }
        catch (Exception ex) { code = 500; answer = Obj("error", ex.Message); }
        Send(ctx, code, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(answer)));
    }

    static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

    object Route(HttpListenerContext ctx, string path, NameValueCollection q, Dictionary<string, object> b)
    {
        Dictionary<string, object> me = students.Find(delegate(Dictionary<string, object> s) { return Common.GetStr(s, "token") == (q["token"] ?? ""); });
        bool admin = adminToken != "" && q["adminToken"] == adminToken;
        if (path.StartsWith("/admin/")) { if (!admin) throw new Refused(401, "管理员令牌无效"); }
        else if (me == null && !(admin && path.StartsWith("/live/"))) throw new Refused(401, "登录已失效");
        string my = Common.GetStr(me, "name");
        if (path == "/events") return Events(my, q);
        if (path == "/live/file") return LiveFile(ctx, q["file"] ?? "");
        if (path == "/tt/upload") return TtUpload(my, b);
        lock (gate)
        {
            switch (ctx.Request.HttpMethod + " " + path)
            {
                case "GET /online": return Online();
                case "GET /rooms":
                    List<object> rs = new List<object>();
                    foreach (Dictionary<string, object> r in rooms)
                        if (Array.IndexOf(Common.GetArr(r, "members"), my) >= 0)
                            rs.Add(Obj("id", Common.GetStr(r, "id"), "name", Common.GetStr(r, "name"), "memberCount", Common.GetArr(r, "members").Length));
                    return Obj("list", rs);
                case "GET /history": return History(my, q["kind"] ?? "", q["peer"] ?? "");
                case "POST /send": return SendMsg(me, b);
                case "POST /room/send": return SendRoom(me, b);
                case "POST /upload": return Obj("file", Upload(b));
                case "GET /block/status":
                    return Obj("blockedByMe", blocks.Contains(my + "\n" + q["peer"]), "blockedByPeer", blocks.Contains(q["peer"] + "\n" + my));
                case "POST /block": blocks.Add(my + "\n" + Common.GetStr(b, "peer")); return Obj("ok", true);
                case "POST /unblock": blocks.Remove(my + "\n" + Common.GetStr(b, "peer")); return Obj("ok", true);
                case "GET /tt/mine": return Obj("timetable", Obj("courses", Courses(my)));
                case "POST /tt/course/add": Courses(my).Add(SetCourse(Obj("id", "c" + ++nextId, "muted", false), b)); return Obj("ok", true);
                case "POST /tt/course/update": SetCourse(Course(my, b), b); return Obj("ok", true);
                case "POST /tt/course/delete": Courses(my).Remove(Course(my, b)); return Obj("ok", true);
                case "POST /tt/mute": Course(my, b)["muted"] = true; return Obj("ok", true);
                case "POST /tt/unmute": Course(my, b)["muted"] = false; return Obj("ok", true);
                case "POST /tt/clear": Courses(my).Clear(); return Obj("ok", true);
                case "GET /live/list": return LiveList();
                case "POST /live/delete": return LiveDelete(my, admin, Common.GetStr(b, "id"));
                case "GET /admin/model-config": return Obj("models", models, "priority", priority, "providers", providers);
                case "POST /admin/model-config":
                    models = Common.GetDict(b, "models") ?? models;
                    priority = Common.GetDict(b, "priority") ?? priority;
                    return Obj("ok", true);
            }
        }
        throw new Refused(404, "没有这个接口：" + path);
    }

    // -------- 事件长轮询与在线状态 --------
    object Events(string my, NameValueCollection q)
    {
        long since;
        long.TryParse(q["since"], out since);
        DateTime end = DateTime.UtcNow.AddSeconds(25);
        lock (gate)
        {
            Dictionary<string, DateTime> seen;
            if (!presence.TryGetValue(my, out seen)) presence[my] = seen = new Dictionary<string, DateTime>();
            seen[(q["client"] ?? "") + "\n" + (q["os"] ?? "")] = DateTime.UtcNow;
            // A first poll (or one from before a restart) only learns where the stream stands.
            if (since <= 0 || since > seq) return Obj("next", seq, "list", new object[0]);
            while (true)
            {
                List<object> list = new List<object>();
                foreach (Event e in events) if (e.Seq > since && e.To.Contains(my)) list.Add(e.Body);
                TimeSpan left = end - DateTime.UtcNow;
                if (list.Count > 0 || left <= TimeSpan.Zero) return Obj("next", seq, "list", list);
                Monitor.Wait(gate, left);
            }
        }
    }

    void Push(IEnumerable<string> to, Dictionary<string, object> body)
    {
        events.Add(new Event { Seq = ++seq, To = new HashSet<string>(to), Body = body });
        Monitor.PulseAll(gate);
    }

    object Online()
    {
        List<object> list = new List<object>();
        foreach (Dictionary<string, object> s in students)
        {
            Dictionary<string, DateTime> seen;
            if (!presence.TryGetValue(Common.GetStr(s, "name"), out seen)) continue;
            List<string> clients = new List<string>(), os = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in seen)
            {
                if (DateTime.UtcNow - kv.Value > TimeSpan.FromSeconds(60)) continue;
                string[] co = kv.Key.Split('\n');
                if (!clients.Contains(co[0])) clients.Add(co[0]);
                if (!os.Contains(co[1])) os.Add(co[1]);
            }
            if (clients.Count > 0)
                list.Add(Obj("name", s["name"], "major", Common.GetStr(s, "major"), "sex", Common.GetStr(s, "sex"), "clients", clients, "os", os));
        }
        return Obj("list", list);
    }

    // -------- 消息 --------
    object History(string my, string kind, string peer)
    {
        List<object> list = new List<object>();
        foreach (Dictionary<string, object> m in messages)
        {
            if (Common.GetStr(m, "kind") != kind) continue;
            string from = Common.GetStr(Common.GetDict(m, "from"), "name"), to = Common.GetStr(m, "to");
            if (kind == "p2p" && !(from == my && to == peer || from == peer && to == my)) continue;
            if (kind == "p2p" && from == peer) m["read"] = true;
            list.Add(m);
        }
        if (kind == "p2p") Push(new[] { peer }, Obj("type", "read", "peer", my));
        return Obj("list", list);
    }

    Dictionary<string, object> NewMsg(Dictionary<string, object> me, string kind, Dictionary<string, object> b)
    {
        int duration;
        int.TryParse(Common.GetStr(b, "duration"), out duration);
        string type = Common.GetStr(b, "msgType");
        return Obj("id", "m" + ++nextId, "kind", kind,
            "from", Obj("name", me["name"], "major", Common.GetStr(me, "major"), "className", Common.GetStr(me, "className")),
            "to", Common.GetStr(b, "to"), "roomId", Common.GetStr(b, "roomId"), "text", Common.GetStr(b, "text"),
            "msgType", type == "" ? "text" : type, "image", Common.GetStr(b, "image"), "audio", Common.GetStr(b, "audio"),
            "duration", duration, "ts", Now(), "read", false, "ai", false);
    }

    object Deliver(Dictionary<string, object> m, IEnumerable<string> to)
    {
        messages.Add(m);
        Push(to, Obj("type", "msg", "msg", m));
        return Obj("ok", true);
    }

    object SendMsg(Dictionary<string, object> me, Dictionary<string, object> b)
    {
        string my = Common.GetStr(me, "name"), to = Common.GetStr(b, "to");
        if (Common.GetStr(b, "kind") != "p2p")
            return Deliver(NewMsg(me, "group", b), students.ConvertAll(delegate(Dictionary<string, object> s) { return Common.GetStr(s, "name"); }));
        if (blocks.Contains(my + "\n" + to)) throw new Refused(403, "你已拉黑对方");
        if (blocks.Contains(to + "\n" + my)) throw new Refused(403, "对方已将你屏蔽");
        return Deliver(NewMsg(me, "p2p", b), new[] { my, to });
    }

    object SendRoom(Dictionary<string, object> me, Dictionary<string, object> b)
    {
        Dictionary<string, object> room = rooms.Find(delegate(Dictionary<string, object> r) { return Common.GetStr(r, "id") == Common.GetStr(b, "roomId"); });
        object[] members = Common.GetArr(room, "members");
        if (Array.IndexOf(members, me["name"]) < 0) throw new Refused(403, "你不在这个群里");
        return Deliver(NewMsg(me, "room", b), Array.ConvertAll<object, string>(members, Common.Str));
    }

    static readonly Regex DataUrl = new Regex(@"^data:([\w.+-]+)/([\w.+-]+);base64,([A-Za-z0-9+/=\s]+)$");

    /// <summary>Saves a data URL's bytes under the temp folder and returns the file's name.</summary>
    static string Upload(Dictionary<string, object> b)
    {
        Match m = DataUrl.Match(Common.GetStr(b, "dataUrl"));
        if (!m.Success) throw new Refused(400, "不是 data URL");
        string dir = Path.Combine(Path.GetTempPath(), "campus-uploads");
        Directory.CreateDirectory(dir);
        string file = Guid.NewGuid().ToString("N") + "." + (m.Groups[2].Value == "jpeg" ? "jpg" : m.Groups[2].Value);
        File.WriteAllBytes(Path.Combine(dir, file), Convert.FromBase64String(m.Groups[3].Value));
        return file;
    }

    // -------- 课表 --------
    List<Dictionary<string, object>> Courses(string my)
    {
        List<Dictionary<string, object>> list;
        if (!courses.TryGetValue(my, out list)) courses[my] = list = new List<Dictionary<string, object>>();
        return list;
    }

    Dictionary<string, object> Course(string my, Dictionary<string, object> b)
    {
        Dictionary<string, object> c = Courses(my).Find(delegate(Dictionary<string, object> x) { return Common.GetStr(x, "id") == Common.GetStr(b, "courseId"); });
        if (c == null) throw new Refused(404, "没有这门课");
        return c;
    }

    static Dictionary<string, object> SetCourse(Dictionary<string, object> c, Dictionary<string, object> b)
    {
        if (Common.GetStr(b, "title").Trim() == "") throw new Refused(400, "课程名称不能为空");
        int day;
        c.Remove("day");
        if (int.TryParse(Common.GetStr(b, "day"), out day) && day >= 1 && day <= 7) c["day"] = day;
        foreach (string k in new[] { "period", "start", "end", "title", "place", "teacher" }) c[k] = Common.GetStr(b, k).Trim();
        return c;
    }

    // -------- 课表识别：tesseract 读图，含星期或时间段的行成为一门课 --------
    static readonly Regex Weekday = new Regex("周([一二三四五六日天])");
    static readonly Regex Period = new Regex(@"第\s*(\d+)\s*[-–—~一至]\s*(\d+)\s*节");
    static readonly Regex Times = new Regex(@"(\d{1,2})\s*[:：]\s*(\d{2})\s*[-–—~一至]\s*(\d{1,2})\s*[:：]\s*(\d{2})");
    static readonly Regex CjkGap = new Regex(@"(?<=[\u4e00-\u9fff])\s+(?=[\u4e00-\u9fff])");

    object TtUpload(string my, Dictionary<string, object> b)
    {
        List<Dictionary<string, object>> found = new List<Dictionary<string, object>>();
        string error = "";
        try
        {
            foreach (object img in Common.GetArr(b, "images"))
                foreach (string line in Ocr(Common.Str(img)).Split('\n'))
                {
                    Dictionary<string, object> c = ParseCourse(line);
                    if (c != null) found.Add(c);
                }
        }
        catch (Exception ex) { error = ex.Message; found = null; }
        lock (gate)
        {
            List<Dictionary<string, object>> mine = Courses(my);
            if (found != null)
            {
                if (Common.GetStr(b, "append") != "True") mine.Clear();
                foreach (Dictionary<string, object> c in found) { c["id"] = "c" + ++nextId; c["muted"] = false; mine.Add(c); }
            }
            return Obj("courses", mine, "error", error);
        }
    }

    /// <summary>The text tesseract reads from one data URL image, the page taken as one block.</summary>
    static string Ocr(string dataUrl)
    {
        Match m = DataUrl.Match(dataUrl);
        if (!m.Success) throw new Exception("不是 data URL");
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + m.Groups[2].Value);
        File.WriteAllBytes(file, Convert.FromBase64String(m.Groups[3].Value));
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("tesseract", "\"" + file + "\" stdout -l chi_sim+eng --psm 6")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            Process p;
            try { p = Process.Start(psi); }
            catch (Exception ex) { throw new Exception("tesseract 不可用：" + ex.Message); }
            using (p)
            {
                string err = "";
                p.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e) { if (e.Data != null) err += e.Data + " "; };
                p.BeginErrorReadLine();
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("tesseract 识别失败：" + err.Trim());
                return text;
            }
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// A line with a weekday or an HH:MM-HH:MM range is a course: day, period, start and end, then
    /// the remaining words in order title, place, teacher.
    /// </summary>
    static Dictionary<string, object> ParseCourse(string line)
    {
        line = CjkGap.Replace(line, "");
        Match d = Weekday.Match(line), p = Period.Match(line), t = Times.Match(line);
        if (!d.Success && !t.Success) return null;
        Dictionary<string, object> c = new Dictionary<string, object>();
        if (d.Success) c["day"] = Math.Min(6, "一二三四五六日天".IndexOf(d.Groups[1].Value[0])) + 1;
        c["period"] = p.Success ? "第" + p.Groups[1].Value + "-" + p.Groups[2].Value + "节" : "";
        c["start"] = t.Success ? t.Groups[1].Value.PadLeft(2, '0') + ":" + t.Groups[2].Value : "";
        c["end"] = t.Success ? t.Groups[3].Value.PadLeft(2, '0') + ":" + t.Groups[4].Value : "";
        foreach (Match m in new[] { d, p, t }) if (m.Success) line = line.Replace(m.Value, " ");
        string[] w = line.Split(new[] { ' ', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries);
        c["title"] = w.Length > 0 ? w[0] : "";
        c["place"] = w.Length > 1 ? w[1] : "";
        c["teacher"] = w.Length > 2 ? string.Join(" ", w, 2, w.Length - 2) : "";
        return c;
    }

    // -------- 直播回放 --------
    object LiveList()
    {
        List<object> list = new List<object>();
        foreach (Dictionary<string, object> l in lives)
        {
            Dictionary<string, object> r = new Dictionary<string, object>(l);
            FileInfo f = new FileInfo(Path.Combine(dataDir, "live", Common.GetStr(l, "file")));
            r["size"] = f.Exists ? f.Length : 0;
            list.Add(r);
        }
        return Obj("list", list);
    }

    object LiveFile(HttpListenerContext ctx, string file)
    {
        Dictionary<string, object> l;
        lock (gate) l = lives.Find(delegate(Dictionary<string, object> x) { return Common.GetStr(x, "file") == file; });
        if (l == null) throw new Refused(404, "没有这个回放文件");
        Send(ctx, 200, Common.GetStr(l, "mime"), File.ReadAllBytes(Path.Combine(dataDir, "live", file)));
        return null;
    }

    object LiveDelete(string my, bool admin, string id)
    {
        Dictionary<string, object> l = lives.Find(delegate(Dictionary<string, object> x) { return Common.GetStr(x, "id") == id; });
        if (l == null) return Obj("error", "回放不存在");
        if (!admin && Common.GetStr(l, "hostName") != my) throw new Refused(403, "仅主播本人或管理员可删除");
        lives.Remove(l);
        return Obj("ok", true);
    }
}
