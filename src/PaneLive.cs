/*
 * Lists live-stream replays fetched from the server and lets the user play or delete the selected
 * one. Every network call runs on a thread-pool worker and hands its result back through Ui, which
 * either posts it to the UI thread or queues it until the control's handle exists. FlushPending
 * drains that queue when HandleCreated fires. Each list item keeps its server record dictionary in
 * Tag, and OnPlay, OnDelete and SyncDeleteState read it back from there. Playing downloads the
 * file once into a temp cache folder, naming it by record id and checked extension, then opens it
 * with the shell's default handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

/// <summary>直播回放（列表 / 下载 / 默认播放器打开 / 删除）。
/// 回放为 mp4/webm/mov，整文件缓存到 %TEMP%\ralredor-live\ 后交给系统播放器。
/// 删除按钮只在「选中项 hostName == Common.MeName」或 IsAdmin 时启用。</summary>
public class PaneLive : UserControl
{
    // 客户端可识别的视频扩展名白名单——防止 file 字段被服务端或攻击者注入 .bat/.scr/.exe 等
    private static readonly HashSet<string> ExtWhitelist = new HashSet<string>(new string[] { "mp4", "webm", "mov" });

    private ListView list;
    private ToolStripButton btnPlay, btnDelete;
    private Label lblState;
    /// <summary>
    /// Actions posted by workers before the window handle exists. Ui adds to it and FlushPending
    /// drains it, both under a lock on this same object.
    /// </summary>
    private readonly Queue<Action> pending = new Queue<Action>();

    public PaneLive()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        // The constructor calls LoadList before the control has a handle, so that first result
        // waits in pending until this handler flushes it.
        HandleCreated += delegate { FlushPending(); };

        var strip = new ToolStrip();
        strip.BackColor = Theme.Card;
        var btnReload = new ToolStripButton("刷新");
        btnReload.Click += delegate { LoadList(); };
        btnPlay = new ToolStripButton("播放选中");
        btnPlay.Click += delegate { OnPlay(); };
        btnDelete = new ToolStripButton("删除选中");
        btnDelete.Click += delegate { OnDelete(); };
        strip.Items.Add(btnReload);
        strip.Items.Add(btnPlay);
        strip.Items.Add(btnDelete);
        Controls.Add(strip);

        list = new ListView();
        list.View = View.Details; list.FullRowSelect = true; list.GridLines = true;
        list.Dock = DockStyle.Fill;
        list.Columns.Add("标题", 260);
        list.Columns.Add("主播", 110);
        list.Columns.Add("时长", 80);
        list.Columns.Add("大小", 90);
        list.Columns.Add("时间", 150);
        list.DoubleClick += delegate { OnPlay(); };
        list.SelectedIndexChanged += delegate { SyncDeleteState(); };
        Controls.Add(list);
        // In front, the Fill list is docked last, below the strip (docking runs from the last added).
        list.BringToFront();

        lblState = new Label();
        lblState.ForeColor = Theme.Sub;
        lblState.Dock = DockStyle.Bottom; lblState.Height = 22;
        lblState.BackColor = Theme.Bg;
        Controls.Add(lblState);

        // This fetch starts while the handle may not exist yet. Its Render call is queued and runs
        // after HandleCreated.
        LoadList();
    }

    // ---------- 拉取列表 ----------
    public void LoadList()
    {
        // The request runs off the UI thread so the pane does not freeze. Both the success path
        // and the failure path return to the UI only through Ui.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // Admins use the admin request helper and everyone else uses the student one. The
                // same path is requested either way.
                var r = Common.IsAdmin ? Common.Get("/live/list") : Common.StudentGet("/live/list");
                var arr = Common.GetArr(r, "list");
                Ui(delegate { Render(arr); });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "加载失败：" + ex.Message; });
            }
        });
    }

    private void Render(object[] arr)
    {
        // Clearing also drops the selection. The SyncDeleteState calls that follow therefore
        // disable delete until the user picks a row again.
        list.Items.Clear();
        if (arr == null || arr.Length == 0)
        {
            lblState.Text = "暂无回放";
            SyncDeleteState();
            return;
        }
        foreach (object o in arr)
        {
            var d = Common.AsDict(o);
            // Entries that are not dictionaries are skipped silently, so the count shown can be
            // smaller than the array length.
            if (d == null) continue;
            var it = new ListViewItem(Common.GetStr(d, "title"));
            it.SubItems.Add(Common.GetStr(d, "hostName"));
            it.SubItems.Add(FmtDuration(d.ContainsKey("duration") ? d["duration"] : null));
            it.SubItems.Add(FmtSize(d.ContainsKey("size") ? d["size"] : null));
            it.SubItems.Add(FmtTs(d.ContainsKey("ts") ? d["ts"] : null));
            // The whole record is kept here because play and delete need id, file, mime and
            // hostName, which no column holds.
            it.Tag = d;
            list.Items.Add(it);
        }
        lblState.Text = "共 " + list.Items.Count + " 条";
        SyncDeleteState();
    }

    // ---------- 播放：下载到 %TEMP%\ralredor-live\ 再 Process.Start ----------
    private void OnPlay()
    {
        // Only the first selected row is acted on, even when several are selected.
        if (list.SelectedItems.Count == 0) { MessageBox.Show("请先选中要播放的回放", "直播回放"); return; }
        var d = Common.AsDict(list.SelectedItems[0].Tag);
        if (d == null) return;
        var id = Common.GetStr(d, "id");
        var file = Common.GetStr(d, "file");
        if (id == "" || file == "") { MessageBox.Show("回放记录缺少文件信息", "直播回放"); return; }

        // For example, "a/b/Clip.MP4" gives "mp4". A file with no extension gives "", which falls
        // through to the mime lookup.
        string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        if (!ExtWhitelist.Contains(ext))
        {
            // 扩展名缺失或白名单外时，兜底从服务端写回的 mime 推断；还是不对就拒绝。
            string mime = Common.GetStr(d, "mime");
            if (mime == "video/mp4") ext = "mp4";
            else if (mime == "video/webm") ext = "webm";
            else if (mime == "video/quicktime") ext = "mov";
        }
        // This second check catches the case where the mime value did not map to any allowed
        // extension either.
        if (!ExtWhitelist.Contains(ext))
        {
            MessageBox.Show("视频格式不支持：" + file, "直播回放");
            return;
        }

        string dir = Path.Combine(Path.GetTempPath(), "ralredor-live");
        Directory.CreateDirectory(dir);
        // The trailing separator keeps a sibling folder whose name merely starts with the cache
        // folder's name from passing the prefix test.
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string dst = Path.GetFullPath(Path.Combine(dir, id + "." + ext));
        // GetFullPath resolves ".." and separators inside id. Any local target that lands outside
        // the cache folder is refused.
        if (!dst.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("回放记录缺少文件信息", "直播回放");
            return;
        }
        // A cached non-empty file is opened without downloading. A zero-length leftover is
        // downloaded again.
        if (File.Exists(dst) && new FileInfo(dst).Length > 0) { OpenLocal(dst); return; }

        lblState.Text = "正在下载视频…";
        ThreadPool.QueueUserWorkItem(delegate(object _)
        {
            try
            {
                byte[] bytes = DownloadLive(file);
                // This overwrites any existing file at dst. A failure here is reported the same
                // way as a download failure.
                File.WriteAllBytes(dst, bytes);
                Ui(delegate { lblState.Text = "下载完成，正在打开…"; OpenLocal(dst); });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "下载失败：" + ex.Message; MessageBox.Show("下载失败：" + ex.Message, "直播回放"); });
            }
        });
    }

    /// <summary>
    /// Hands the file to the shell, so the player used is whatever the system associates with the
    /// extension.
    /// </summary>
    private void OpenLocal(string path)
    {
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch (Exception ex)
        {
            lblState.Text = "打开失败：" + ex.Message;
            MessageBox.Show("无法调用系统播放器：" + ex.Message, "直播回放");
        }
    }

    // /live/file 返回 raw 字节流。
    private byte[] DownloadLive(string file)
    {
        string url;
        // Admins authenticate with the admin token and others with the student token. Both values
        // are URL-escaped, as is file.
        if (Common.IsAdmin) url = Common.BaseUrl + "/live/file?adminToken=" + Uri.EscapeDataString(Common.AdminToken)
                                + "&file=" + Uri.EscapeDataString(file);
        else url = Common.BaseUrl + "/live/file?token=" + Uri.EscapeDataString(Common.Token)
                 + "&file=" + Uri.EscapeDataString(file);
        var req = (HttpWebRequest)WebRequest.Create(url);
        // The request has a 120-second timeout. The response is read whole into memory before
        // being written to disk.
        req.Method = "GET"; req.Timeout = 120000; req.KeepAlive = true;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var rs = resp.GetResponseStream())
        using (var ms = new MemoryStream())
        {
            rs.CopyTo(ms);
            return ms.ToArray();
        }
    }

    // ---------- 删除 ----------
    private void SyncDeleteState()
    {
        // 选中项 hostName == 我自己 或 IsAdmin 才可点
        bool can = false;
        // With no selection the button stays disabled. This rule mirrors the one OnDelete checks
        // again before posting.
        if (list.SelectedItems.Count > 0)
        {
            var d = Common.AsDict(list.SelectedItems[0].Tag);
            string host = d != null ? Common.GetStr(d, "hostName") : "";
            can = Common.IsAdmin || host == Common.MeName;
        }
        btnDelete.Enabled = can;
    }

    private void OnDelete()
    {
        if (list.SelectedItems.Count == 0) { MessageBox.Show("请先选中要删除的回放", "直播回放"); return; }
        var d = Common.AsDict(list.SelectedItems[0].Tag);
        if (d == null) return;
        string id = Common.GetStr(d, "id");
        string host = Common.GetStr(d, "hostName");
        if (id == "") return;

        // 客户端也做一遍过滤，避免误触走到服务端返回 403
        bool can = Common.IsAdmin || host == Common.MeName;
        if (!can) { MessageBox.Show("仅主播本人或管理员可删除", "直播回放"); return; }

        string title = Common.GetStr(d, "title");
        if (MessageBox.Show("确认删除回放「" + title + "」？删除后不可恢复。", "直播回放",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        ThreadPool.QueueUserWorkItem(delegate(object _)
        {
            try
            {
                var body = new Dictionary<string, object>();
                body["id"] = id;
                Dictionary<string, object> r = Common.IsAdmin ? Common.Post("/live/delete", body)
                                                              : Common.StudentPost("/live/delete", body);
                // A non-empty error field is shown to the user. Otherwise the list reloads so the
                // deleted replay disappears.
                string err = Common.GetStr(r, "error");
                Ui(delegate { if (err != "") { MessageBox.Show(err, "直播回放"); } else LoadList(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "删除失败：" + ex.Message; MessageBox.Show("删除失败：" + ex.Message, "直播回放"); });
            }
        });
    }

    // ---------- 小工具 ----------
    private static string FmtDuration(object o)
    {
        // A failed parse leaves sec at 0. For example, 125 gives 125/60 = 2 and 125%60 = 5, which
        // renders as "02:05".
        int sec; int.TryParse(Common.Str(o), out sec); if (sec < 0) sec = 0;
        int h = sec / 60, s = sec % 60;
        return h.ToString("00") + ":" + s.ToString("00");
    }
    private static string FmtSize(object o)
    {
        // Unparseable values count as 0 and show "0 KB". For example, 1536 shows "1.5 KB", and
        // 1048576 or more switches to MB, giving "1.0 MB".
        long sz; long.TryParse(Common.Str(o), out sz);
        if (sz <= 0) return "0 KB";
        if (sz >= 1048576) return (sz / 1048576.0).ToString("0.0") + " MB";
        return (sz / 1024.0).ToString("0.0") + " KB";
    }
    private static string FmtTs(object o)
    {
        // The value is taken as milliseconds since the Unix epoch in UTC and converted to local
        // time. Zero, negative or unparseable input yields an empty cell.
        long ms; long.TryParse(Common.Str(o), out ms);
        if (ms <= 0) return "";
        try
        {
            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
            return d.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch { return ""; }
    }

    // handle 未就绪时入队，HandleCreated 后再投递。
    private void Ui(Action a)
    {
        // Actions posted after disposal are dropped rather than queued, since the handle will
        // never be created again.
        if (IsDisposed) return;
        // Worker threads enqueue here while FlushPending dequeues on the UI thread, so both lock
        // the same queue; the handle check holds it too, so nothing is queued after the flush.
        lock (pending)
        {
            // The BeginInvoke exception is swallowed, so an action posted while the handle is
            // being torn down is lost without notice.
            if (IsHandleCreated) { try { BeginInvoke(a); } catch { } return; }
            pending.Enqueue(a);
        }
    }
    private void FlushPending()
    {
        lock (pending)
        {
            // Each action is posted rather than run inline. It therefore executes after
            // HandleCreated returns, in the order it was queued.
            while (pending.Count > 0)
            {
                Action a = pending.Dequeue();
                try { BeginInvoke(a); } catch { }
            }
        }
    }
}
