/*
 * Builds the main window. Sidebar buttons switch the right-hand area between pages; each page is
 * made by its factory on first show, then kept and only hidden. The message page pairs a
 * conversation list with a PaneMessage. A background thread long-polls /events and hands every
 * event to OnEvent on the UI thread, which appends it to the open conversation or shows a notice.
 * Closing the window shuts down the locally hosted services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// 主窗口：左侧页面按钮，右侧内容区在各板块间切换；板块在第一次显示时创建。
public class MainForm : Form
{
    readonly Panel sidebar, content;
    /// <summary>
    /// All three dictionaries are keyed by the page name, which is also the button's text. makers
    /// holds the factories and pages the controls already built.
    /// </summary>
    readonly Dictionary<string, Func<Control>> makers = new Dictionary<string, Func<Control>>();
    readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
    readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
    /// <summary>
    /// chat and convs exist only after MakeChatPage runs. The Load handler shows the message page
    /// before starting EventLoop, so OnEvent never sees them as null.
    /// </summary>
    PaneMessage chat;
    ListBox convs;
    /// <summary>
    /// Stays true while FillConversations rebuilds the list, so selection changes raised during the
    /// rebuild do not open a conversation.
    /// </summary>
    bool filling;

    // 会话列表的一项：群聊、我所在的群组，或一位在线同学
    class Conv
    {
        public string Kind, Id, Name, Major;
        public int Count;
        public override string ToString() { return Kind == "room" ? "# " + Name : Name; }
    }

    public MainForm()
    {
        Text = "校园墙 · " + Common.MeName;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        ClientSize = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        sidebar = new Panel { Dock = DockStyle.Left, Width = 112, BackColor = Theme.Card };
        Controls.Add(content);
        // The order matters for docking: the Left sidebar, added last, is laid out first, and the
        // Fill panel takes the remaining width.
        Controls.Add(sidebar);

        AddPage("消息", MakeChatPage);
        // 课表的 LoadMine 只在这里调用：第一次显示课表页时加载。
        AddPage("课表", delegate { PaneTt tt = new PaneTt(); tt.LoadMine(); return tt; });
        AddPage("在线", delegate { return new PaneOnline(); });
        AddPage("直播回放", delegate { return new PaneLive(); });
        if (Common.IsAdmin)
        {
            AddPage("模型配置", delegate { return new PaneModelConfig(); });
            AddPage("服务", delegate { return new PaneServices(); });
        }
        // 程序结束时停掉本机托管的服务。
        FormClosed += delegate
        {
            FrpcHost.Instance.Shutdown();
            LlamaServerHost.Instance.Shutdown();
            LmGateway.Instance.Stop();
        };
        // 会话列表与事件循环要在窗口句柄建好后才能把结果投回界面。
        Load += delegate
        {
            // 长轮询一直占着一条连接；默认每主机 2 条，会让各面板的请求排队等它。
            ServicePointManager.DefaultConnectionLimit = 16;
            ShowPage("消息");
            Thread t = new Thread(EventLoop);
            t.IsBackground = true;
            t.Start();
        };
    }

    void AddPage(string name, Func<Control> make)
    {
        makers[name] = make;
        Button b = new Button { Text = name, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text,
            Font = Theme.FontText, Bounds = new Rectangle(8, 12 + buttons.Count * 48, sidebar.Width - 16, 40) };
        b.FlatAppearance.BorderSize = 0;
        b.Click += delegate { ShowPage(name); };
        buttons[name] = b;
        sidebar.Controls.Add(b);
    }

    void ShowPage(string name)
    {
        Control page;
        if (!pages.TryGetValue(name, out page))
        {
            // The factory runs only on the first visit and its control is cached, so later visits
            // keep each page's state.
            page = makers[name]();
            pages[name] = page;
            content.Controls.Add(page);
        }
        foreach (Control p in pages.Values) p.Visible = p == page;
        foreach (KeyValuePair<string, Button> kv in buttons) kv.Value.BackColor = kv.Key == name ? Theme.Blue : Theme.Card;
        // The conversation list is fetched again on every visit to the message page.
        if (name == "消息") LoadConversations();
    }

    // -------- 消息页：会话列表 + PaneMessage --------
    Control MakeChatPage()
    {
        Panel page = new Panel { Dock = DockStyle.Fill };
        chat = new PaneMessage();
        chat.OnNeedPickImage += delegate
        {
            string path = PickFile("图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif");
            // Pictures are scaled so the long side is at most 1280 px and sent as JPEG at quality
            // 85. A cancelled dialog sends nothing.
            try { if (path != null) chat.SendImage(Common.FileToDataUrl(path, 1280, 85)); }
            catch (Exception ex) { chat.SetState("图片读取失败：" + ex.Message); }
        };
        // 这里没有麦克风（设备）：选一个 WAV 文件代替录音。
        chat.OnNeedMic += delegate
        {
            string path = PickFile("录音 (WAV)|*.wav");
            if (path != null) SendVoice(path);
        };
        convs = new ListBox { Dock = DockStyle.Left, Width = 180, BackColor = Theme.Card, ForeColor = Theme.Text,
            Font = Theme.FontText, BorderStyle = BorderStyle.None, ItemHeight = 28 };
        convs.SelectedIndexChanged += delegate { OpenConversation(); };
        page.Controls.Add(chat);
        page.Controls.Add(convs);
        chat.BindGroup("群聊", "全体同学");
        chat.LoadGroupHistory();
        return page;
    }

    void LoadConversations()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                object[] rooms = Common.GetArr(Common.StudentGet("/rooms"), "list");
                object[] online = Common.GetArr(Common.StudentGet("/online"), "list");
                // Both lists are fetched off the UI thread and applied together. If either request
                // fails, the list stays as it was.
                BeginInvoke((Action)delegate { FillConversations(rooms, online); });
            }
            catch (Exception ex) { chat.SetState("会话列表：" + ex.Message); }
        });
    }

    void FillConversations(object[] rooms, object[] online)
    {
        filling = true;
        convs.Items.Clear();
        // The group chat is always the first entry. Rooms follow, with memberCount parsed as 0
        // when it is missing, then every online student except the current user, matched by name.
        convs.Items.Add(new Conv { Kind = "group", Name = "群聊" });
        foreach (object o in rooms)
        {
            Dictionary<string, object> r = Common.AsDict(o);
            int n;
            int.TryParse(Common.GetStr(r, "memberCount"), out n);
            convs.Items.Add(new Conv { Kind = "room", Id = Common.GetStr(r, "id"), Name = Common.GetStr(r, "name"), Count = n });
        }
        foreach (object o in online)
        {
            Dictionary<string, object> p = Common.AsDict(o);
            if (Common.GetStr(p, "name") != Common.MeName)
                convs.Items.Add(new Conv { Kind = "p2p", Name = Common.GetStr(p, "name"), Major = Common.GetStr(p, "major") });
        }
        filling = false;
    }

    void OpenConversation()
    {
        Conv c = convs.SelectedItem as Conv;
        if (filling || c == null) return;
        if (c.Kind == "group") { chat.BindGroup("群聊", "全体同学"); chat.LoadGroupHistory(); }
        else if (c.Kind == "room") chat.BindRoom(c.Id, c.Name, c.Count);
        else { chat.BindPeer(c.Name, c.Major); chat.LoadPeerHistory(c.Name); }
    }

    static string PickFile(string filter)
    {
        using (OpenFileDialog dlg = new OpenFileDialog { Filter = filter })
            return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
    }

    // -------- 事件长轮询：新消息与已读回执（自己发出的消息也由这里回来）--------
    void EventLoop()
    {
        // since starts at "0" and is replaced by each reply's "next", so every poll asks for
        // events after the last batch. client and os describe this PC to the server.
        string since = "0", os = Uri.EscapeDataString(Environment.OSVersion.VersionString);
        while (!IsDisposed)
        {
            try
            {
                // The poll runs under StudentGet's 30 s timeout. After a failed or timed-out poll
                // the loop waits 3 s and retries with the same since.
                Dictionary<string, object> r = Common.StudentGet("/events?since=" + since + "&client=pc&os=" + os);
                since = Common.GetStr(r, "next");
                foreach (object o in Common.GetArr(r, "list"))
                {
                    Dictionary<string, object> e = Common.AsDict(o);
                    // e is declared inside the loop body, so each queued delegate sees its own
                    // event, and the delegates run on the UI thread in arrival order.
                    BeginInvoke((Action)delegate { OnEvent(e); });
                }
            }
            catch { Thread.Sleep(3000); }
        }
    }

    void OnEvent(Dictionary<string, object> e)
    {
        if (Common.GetStr(e, "type") == "read") { chat.MarkPeerRead(Common.GetStr(e, "peer")); return; }
        Dictionary<string, object> m = Common.GetDict(e, "msg");
        if (m == null) return;
        string kind = Common.GetStr(m, "kind"), from = Common.GetStr(Common.GetDict(m, "from"), "name");
        // An event belongs to the open conversation when its kind matches the channel and, for a
        // room, its roomId also matches. For a person, the other side is "to" when the current
        // user sent the message, and "from" otherwise. For example, when A sends to B, A's client
        // compares "B" with PeerName.
        bool open = kind == chat.Channel && (kind == "group"
            || kind == "room" && Common.GetStr(m, "roomId") == chat.RoomId
            || kind == "p2p" && (from == Common.MeName ? Common.GetStr(m, "to") : from) == chat.PeerName);
        // The user's own messages also arrive here, so sending never appends locally. Anything for
        // another conversation only shows a notice.
        if (open) chat.AppendIncoming(m);
        else chat.SetState("收到 " + from + " 的新消息");
    }

    // -------- 语音：上传 WAV，再像 SendImage 一样按当前会话发送 --------
    void SendVoice(string path)
    {
        // Channel, peer and room are read on the UI thread before queuing, so switching
        // conversations during the upload does not change where the voice note goes.
        string channel = chat.Channel, peer = chat.PeerName, room = chat.RoomId;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                byte[] wav = File.ReadAllBytes(path);
                // The duration is computed before the upload, so a non-WAV file fails without
                // sending anything.
                int duration = WavSeconds(wav);
                Dictionary<string, object> up = new Dictionary<string, object>();
                up["kind"] = "voice";
                up["dataUrl"] = "data:audio/wav;base64," + Convert.ToBase64String(wav);
                up["duration"] = duration;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["audio"] = Common.GetStr(Common.StudentPost("/upload", up, 30000), "file");
                body["msgType"] = "voice";
                body["duration"] = duration;
                body["text"] = "";
                string to;
                if (channel == "group") { body["kind"] = "group"; to = "/send"; }
                else if (channel == "room") { body["roomId"] = room; to = "/room/send"; }
                else { body["kind"] = "p2p"; body["to"] = peer; to = "/send"; }
                Common.StudentPost(to, body, 15000);
            }
            catch (Exception ex) { chat.SetState("语音发送失败：" + ex.Message); }
        });
    }

    /// <summary>
    /// Whole seconds of a RIFF/WAVE file: the data chunk's size over the fmt chunk's byte rate.
    /// </summary>
    static int WavSeconds(byte[] w)
    {
        if (w.Length < 12 || Encoding.ASCII.GetString(w, 0, 4) != "RIFF" || Encoding.ASCII.GetString(w, 8, 4) != "WAVE")
            throw new Exception("不是 WAV 文件");
        int byteRate = 0;
        // Each chunk is a 4-byte ID and a 4-byte size followed by the body, padded to an even
        // length. For example, a 17-byte chunk at p moves p on by 8 + 18 = 26.
        for (int p = 12; p + 8 <= w.Length; p += 8 + ((BitConverter.ToInt32(w, p + 4) + 1) & ~1))
        {
            string id = Encoding.ASCII.GetString(w, p, 4);
            // The byte rate sits 8 bytes into the fmt body. A data chunk met before fmt is skipped
            // because byteRate is still 0.
            if (id == "fmt " && p + 20 <= w.Length) byteRate = BitConverter.ToInt32(w, p + 16);
            else if (id == "data" && byteRate > 0) return (int)Math.Round(BitConverter.ToUInt32(w, p + 4) / (double)byteRate);
        }
        throw new Exception("WAV 文件头不完整");
    }
}
