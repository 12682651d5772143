/*
 * Shows one conversation at a time (the group chat, a room, or a one-to-one chat with a peer) as a
 * scrolling column of message bubbles between a header bar, an input strip and a status line. A
 * Bind method resets the shared conversation fields and the message list, then redraws. History
 * loads, block requests, sends and uploads run on thread-pool workers and hand results back
 * through Ui, which posts to the UI thread or queues until the window handle exists. The success
 * callbacks for history and block requests re-check the conversation fields, so results for a
 * conversation already left are dropped. RenderAll rebuilds every row from the message list, while
 * AppendIncoming adds a single row below the last one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// 消息区 UI：群聊 / 群组 / 私聊，历史消息、发消息、图片、拉黑。
public class PaneMessage : UserControl
{
    /// <summary>
    /// Placeholder kept in the input box while it is empty and unfocused; OnSend compares against
    /// it so the placeholder itself is never sent.
    /// </summary>
    const string Hint = "发消息…";
    /// <summary>
    /// The buttons and input box are TopH (44) tall and placed at y = 6, so 6 + 44 leaves a 6 px
    /// margin at the bottom of this 56 px strip.
    /// </summary>
    const int BottomH = 56;          // 编辑区高度：图片+语音按钮、输入框、发送按钮
    const int StateH = 24;           // 底部状态栏高度
    /// <summary>
    /// Also reused as the height of the tool buttons, the send button and the input box.
    /// </summary>
    const int TopH = 44;             // 已选对象头部高度（标题 + 子标题）

    /// <summary>
    /// Holds one row panel per message, in message order; AddBubble and ScrollToEnd rely on the
    /// last control being the lowest row.
    /// </summary>
    Panel scrollPanel;
    Panel bottom;
    Panel topBar;
    Label lblTitle;
    Label lblSub;
    Button btnImg, btnMic, btnSend, btnBlock;
    TextBox txtInput;
    Label lblState;

    /// <summary>
    /// Decides which endpoint OnSend and SendImage use, whether the block button shows, and whether
    /// own messages carry read or unread marks.
    /// </summary>
    string channel = "group";   // group | p2p | room
    string peerName = "";       // channel=="p2p" 时的对端姓名
    string roomId = "";         // channel=="room" 时的群ID
    string peerMajor = "";      // 对端专业/班级（用于 lblSub 保留专业信息）
    /// <summary>
    /// Every Bind resets both flags to false; only RefreshBlockStatus and OnBlockToggle set them
    /// afterwards.
    /// </summary>
    bool blockedByMe = false;   // 拉黑状态：私聊模式下判定本地按钮态
    bool blockedByPeer = false; // 对端是否把我拉黑（横幅警示）

    /// <summary>
    /// Raised with no arguments by the image and mic buttons; choosing the image is left to the
    /// subscriber, and SendImage accepts the result as a data URL.
    /// </summary>
    public event Action OnNeedPickImage;
    public event Action OnNeedMic;

    /// <summary>
    /// Flat view of one server message as built by ToMsg; MarkPeerRead flips Read afterwards.
    /// </summary>
    class MsgView
    {
        public string Name, Major, Text, Time;
        public bool Mine;
        public string MsgType, Image, Audio;
        public int Duration;
        public bool Read;
        public bool Ai;
    }

    /// <summary>
    /// Read and changed only inside UI-thread code, so workers never touch it directly.
    /// </summary>
    readonly List<MsgView> messages = new List<MsgView>();
    /// <summary>
    /// Actions posted by Ui before the window handle exists; the queue also serves as the lock
    /// object.
    /// </summary>
    readonly Queue<Action> pending = new Queue<Action>();

    public PaneMessage()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        // Queued callbacks are replayed as soon as the handle exists.
        HandleCreated += delegate { FlushPending(); };

        // 布局为定位（Bounds）：尺寸变化时重算各子面板。
        Resize += delegate { DoLayout(); };

        topBar = new Panel { BackColor = Theme.Card, Height = TopH };
        // The title at y 10 and the subtitle at y 28 both fit inside the 44 px bar.
        lblTitle = new Label { ForeColor = Theme.Text, Font = Theme.FontTitle, Location = new Point(16, 10), AutoSize = true };
        lblSub = new Label { ForeColor = Theme.Sub, Font = Theme.FontSub, Location = new Point(16, 28), AutoSize = true };
        btnBlock = new Button { Text = "拉黑", FlatStyle = FlatStyle.Flat, BackColor = Theme.Card2, ForeColor = Theme.Text, Width = 84, Height = 30, Font = Theme.FontText, Visible = false };
        btnBlock.FlatAppearance.BorderSize = 0;
        btnBlock.Click += delegate { OnBlockToggle(); };
        topBar.Controls.Add(btnBlock);
        topBar.Resize += delegate { LayoutTopBar(); };
        topBar.Controls.Add(lblTitle);
        topBar.Controls.Add(lblSub);

        scrollPanel = new Panel { BackColor = Theme.Bg, AutoScroll = true };

        bottom = new Panel { BackColor = Theme.Card };
        btnImg = MkToolButton("🖼");
        btnImg.Click += delegate { if (OnNeedPickImage != null) OnNeedPickImage(); };
        btnMic = MkToolButton("🎤");
        btnMic.Click += delegate { if (OnNeedMic != null) OnNeedMic(); };

        txtInput = new TextBox { BackColor = Theme.Card2, ForeColor = Theme.Sub, BorderStyle = BorderStyle.FixedSingle, Font = Theme.FontText, Multiline = true, Text = Hint };
        // The check ignores modifiers, so Shift+Enter also sends and the multiline box never
        // receives a line break from Enter.
        txtInput.KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                OnSend();
                e.SuppressKeyPress = true; // 避免 TextBox 插入换行
            }
        };
        // The placeholder is cleared only on an exact match; on Leave, SyncHint restores it only
        // when the box is empty.
        txtInput.Enter += delegate { if (txtInput.Text == Hint) { txtInput.Text = ""; txtInput.ForeColor = Theme.Text; } };
        txtInput.Leave += delegate { SyncHint(); };

        btnSend = new Button { Text = "发送", FlatStyle = FlatStyle.Flat, BackColor = Theme.Blue, ForeColor = Theme.White, Width = 76, Height = TopH, Font = Theme.FontText };
        btnSend.FlatAppearance.BorderSize = 0;
        btnSend.Click += delegate { OnSend(); };

        bottom.Controls.Add(btnImg);
        bottom.Controls.Add(btnMic);
        bottom.Controls.Add(txtInput);
        bottom.Controls.Add(btnSend);
        bottom.Resize += delegate { DoBottomLayout(); };

        lblState = new Label { ForeColor = Theme.Sub, Font = Theme.FontSub, BackColor = Theme.Bg };
        Controls.Add(scrollPanel);
        Controls.Add(bottom);
        Controls.Add(lblState);
        Controls.Add(topBar);
        // Gives the children bounds before the first Resize event arrives.
        DoLayout();
    }

    static Button MkToolButton(string text)
    {
        Button b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card2, ForeColor = Theme.Text, Width = TopH, Height = TopH, Font = Theme.FontText };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// Clears the list and redraws it empty; history arrives only through a separate
    /// LoadGroupHistory call.
    /// </summary>
    public void BindGroup(string title, string sub)
    {
        channel = "group";
        peerName = "";
        roomId = "";
        peerMajor = "";
        blockedByMe = false;
        blockedByPeer = false;
        messages.Clear();
        SetHeader(title, sub);
        ApplyBlockUi();
        RenderAll();
    }

    /// <summary>
    /// A null major becomes empty so ApplyBlockUi can concatenate it. The block flags start false
    /// and are then fetched from the server.
    /// </summary>
    public void BindPeer(string name, string major)
    {
        channel = "p2p";
        peerName = name;
        roomId = "";
        peerMajor = major ?? "";
        blockedByMe = false;
        blockedByPeer = false;
        messages.Clear();
        SetHeader(name, peerMajor);
        ApplyBlockUi();
        RenderAll();
        RefreshBlockStatus();
    }

    /// <summary>
    /// The subtitle is the member count plus a suffix, so memberCount 12 gives "12 人".
    /// </summary>
    public void BindRoom(string id, string name, int memberCount)
    {
        channel = "room";
        peerName = "";
        roomId = id;
        peerMajor = "";
        blockedByMe = false;
        blockedByPeer = false;
        messages.Clear();
        SetHeader(name, memberCount + " 人");
        ApplyBlockUi();
        RenderAll();
    }

    /// <summary>
    /// In p2p mode, ApplyBlockUi later overwrites the subtitle from peerMajor.
    /// </summary>
    public void SetHeader(string title, string sub)
    {
        lblTitle.Text = title ?? "";
        lblSub.Text = sub ?? "";
    }

    // -------- 拉黑状态 / 操作 --------
    public void RefreshBlockStatus()
    {
        // Block state exists only for a one-to-one chat with a named peer.
        if (channel != "p2p" || peerName == "") return;
        // The captured name lets the callback tell whether the same peer is still shown.
        string peer = peerName;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> st = Common.StudentGet("/block/status?peer=" + Uri.EscapeDataString(peer));
                // A flag counts as set only when Common.Str of its value equals "True"; a missing
                // key falls back to "false".
                bool byMe = Common.Str(st.ContainsKey("blockedByMe") ? st["blockedByMe"] : "false") == "True";
                bool byPeer = Common.Str(st.ContainsKey("blockedByPeer") ? st["blockedByPeer"] : "false") == "True";
                Ui(delegate
                {
                    if (peerName != peer) return;
                    blockedByMe = byMe;
                    blockedByPeer = byPeer;
                    ApplyBlockUi();
                });
            }
            catch (Exception e)
            {
                // Errors go to the status line whichever conversation is current.
                Ui(delegate { lblState.Text = "拉黑状态刷新：" + e.Message; });
            }
        });
    }

    /// <summary>
    /// Sends /unblock or /block depending on the state at click time, and restores that state if
    /// the request fails.
    /// </summary>
    void OnBlockToggle()
    {
        if (peerName == "") return;
        bool wasBlocked = blockedByMe;
        // Disabling blocks repeat clicks while the request runs. On success ApplyBlockUi enables
        // the button again; the catch branch enables it explicitly.
        btnBlock.Enabled = false;
        string peer = peerName;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["peer"] = peer;
                Common.StudentPost(wasBlocked ? "/unblock" : "/block", o, 15000);
                Ui(delegate
                {
                    if (peerName != peer) return;
                    // The local flag flips once the POST returns; RefreshBlockStatus then fetches
                    // both flags, which also updates blockedByPeer.
                    blockedByMe = !wasBlocked;
                    ApplyBlockUi();
                    RefreshBlockStatus();
                });
            }
            catch (Exception e)
            {
                Ui(delegate
                {
                    // The old state is restored only if the same peer is still shown, but the
                    // button is re-enabled in every case.
                    if (peerName == peer) { blockedByMe = wasBlocked; ApplyBlockUi(); lblState.Text = (wasBlocked ? "解除拉黑失败：" : "拉黑失败：") + e.Message; }
                    btnBlock.Enabled = true;
                });
            }
        });
    }

    // 拉黑按钮显隐：仅当前处于点对点私聊时显示，按 blockedByMe 切换文案/颜色；
    // 被对方拉黑（blockedByPeer）时在头部 subtitle 横向展示警示文字。
    void ApplyBlockUi()
    {
        // Example: with peerMajor "CS 1" and blockedByPeer set, the subtitle becomes "CS 1 · "
        // plus the warning, in the danger colour. With an empty major, the warning stands alone.
        bool show = channel == "p2p";
        btnBlock.Visible = show;
        // Leaving p2p resets the subtitle colour, which may still be red from the previous peer.
        if (!show) { lblSub.ForeColor = Theme.Sub; return; }
        btnBlock.Enabled = true;
        btnBlock.Text = blockedByMe ? "解除拉黑" : "拉黑";
        if (blockedByMe) { btnBlock.BackColor = Theme.Danger; btnBlock.ForeColor = Theme.White; }
        else { btnBlock.BackColor = Theme.Card2; btnBlock.ForeColor = Theme.Text; }
        // 顶部 subtitle：保留原专业/班级，并横向追加对方拉黑警示（红色）
        string extra = peerMajor;
        if (blockedByPeer) extra = extra == "" ? "对方已将你屏蔽" : extra + " · 对方已将你屏蔽";
        lblSub.Text = extra;
        lblSub.ForeColor = blockedByPeer ? Theme.Danger : Theme.Sub;
        LayoutTopBar();
    }

    // 按钮靠右、垂直居中：跟随窗口宽度自适应
    void LayoutTopBar()
    {
        if (btnBlock == null) return;
        // Example: for a bar 800 px wide, x = 800 - 84 - 12 = 704 and y = (44 - 30) / 2 = 7.
        btnBlock.Location = new Point(topBar.Width - btnBlock.Width - 12, (TopH - btnBlock.Height) / 2);
    }

    /// <summary>
    /// Read-only view of the current conversation, so outside code can route incoming messages.
    /// </summary>
    public string Channel { get { return channel; } }
    public string PeerName { get { return peerName; } }
    public string RoomId { get { return roomId; } }

    /// <summary>
    /// Fetches on a worker; the list is then replaced as a whole on the UI thread.
    /// </summary>
    public void LoadGroupHistory()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> r = Common.StudentGet("/history?kind=group");
                object[] arr = Common.GetArr(r, "list");
                Ui(delegate
                {
                    // History replaces the current list instead of appending to it, unless the user
                    // has left the group chat meanwhile.
                    if (channel != "group") return;
                    messages.Clear();
                    foreach (object o in arr) AddMsg(ToMsg(o));
                    RenderAll();
                });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "历史加载：" + ex.Message; });
            }
        });
    }

    /// <summary>
    /// The name parameter is compared with peerName in the callback, so history for a peer no
    /// longer shown is dropped.
    /// </summary>
    public void LoadPeerHistory(string name)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> r = Common.StudentGet("/history?kind=p2p&peer=" + Uri.EscapeDataString(name));
                object[] arr = Common.GetArr(r, "list");
                Ui(delegate
                {
                    // Dropped when another conversation is shown by now, as in RefreshBlockStatus.
                    if (channel != "p2p" || peerName != name) return;
                    messages.Clear();
                    foreach (object o in arr) AddMsg(ToMsg(o));
                    RenderAll();
                });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "历史加载：" + ex.Message; });
            }
        });
    }

    /// <summary>
    /// No conversation check is made here, so the message joins whatever conversation is currently
    /// shown.
    /// </summary>
    public void AppendIncoming(Dictionary<string, object> m)
    {
        Ui(delegate
        {
            MsgView v = ToMsg(m);
            AddMsg(v);
            AddBubble(v);
            ScrollToEnd();
        });
    }

    /// <summary>
    /// Own messages are marked read only when the current view is the p2p chat with that peer;
    /// otherwise nothing changes, but the list is still redrawn.
    /// </summary>
    public void MarkPeerRead(string peer)
    {
        // 对方回执已读 → 刷新「已读」文字
        Ui(delegate
        {
            foreach (MsgView m in messages)
                if (m.Mine && channel == "p2p" && peerName == peer) m.Read = true;
            RenderAll();
        });
    }

    public void SetState(string text)
    {
        Ui(delegate { lblState.Text = text; });
    }

    void AddMsg(MsgView v)
    {
        messages.Add(v);
    }

    /// <summary>
    /// Missing keys yield empty strings, false or 0; the null checks on m guard each direct
    /// dictionary access.
    /// </summary>
    MsgView ToMsg(object o)
    {
        Dictionary<string, object> m = Common.AsDict(o);
        MsgView v = new MsgView();
        Dictionary<string, object> from = Common.GetDict(m, "from");
        // 发送者可能没有 from 对象，只有 fromName
        v.Name = from != null ? Common.GetStr(from, "name") : Common.GetStr(m, "fromName");
        v.Major = from != null ? Common.GetStr(from, "major") : "";
        // major 为空时改取 className
        v.Major = v.Major == "" && from != null ? Common.GetStr(from, "className") : v.Major;
        v.Text = Common.GetStr(m, "text");
        v.MsgType = Common.GetStr(m, "msgType");
        v.Image = Common.GetStr(m, "image");
        v.Audio = Common.GetStr(m, "audio");
        v.Ai = Common.Str(m != null && m.ContainsKey("ai") ? m["ai"] : "false") == "True";
        v.Read = Common.Str(m != null && m.ContainsKey("read") ? m["read"] : "false") == "True";
        int dur;
        // Duration is 0 when the key is missing, null or not an integer string; "7" gives 7, and
        // the voice text then reads "🎤 7″".
        v.Duration = m != null && m.TryGetValue("duration", out object d) && d != null && int.TryParse(Common.Str(d), out dur) ? dur : 0;
        // Ownership is decided solely by comparing the sender name with Common.MeName.
        v.Mine = v.Name == Common.MeName;
        // ts holds milliseconds since the Unix epoch; a missing or non-numeric value gives an
        // empty time.
        v.Time = FmtTs(m != null && m.ContainsKey("ts") ? Common.Str(m["ts"]) : "");
        // 历史/实时消息媒体类型不渲染图片/播放语音；先以文本气泡展示
        if (v.MsgType == "image") v.Text = "[图片]";
        else if (v.MsgType == "voice" || v.MsgType == "audio") v.Text = v.Duration > 0 ? "🎤 " + v.Duration + "″" : "语音";
        return v;
    }

    /// <summary>
    /// Rebuilds every row from the message list, so the list is the single source for what is
    /// drawn.
    /// </summary>
    void RenderAll()
    {
        scrollPanel.SuspendLayout();
        Control[] old = new Control[scrollPanel.Controls.Count];
        scrollPanel.Controls.CopyTo(old, 0);
        scrollPanel.Controls.Clear();
        // Clear only detaches the old rows: they are disposed here, with the fonts made for their labels.
        foreach (Control row in old) { foreach (Control l in row.Controls) l.Font.Dispose(); row.Dispose(); }
        // Child locations in an auto-scroll panel are relative to the current scroll offset, so
        // scrolling to the top first makes y absolute. The setter may throw when there is no
        // scroll range, which is why errors are ignored.
        try { scrollPanel.VerticalScroll.Value = 0; } catch { }
        // Rows start 8 px down and stack directly, each advancing y by the height AddBubbleAt
        // returns.
        int y = 8;
        int width = scrollPanel.ClientSize.Width;
        foreach (MsgView v in messages) y += AddBubbleAt(v, y, width);
        scrollPanel.ResumeLayout();
        ScrollToEnd(); // 布局挂起期间滚动是 no-op，这里补一次
        lblState.Text = "共 " + messages.Count + " 条消息";
    }

    /// <summary>
    /// Builds one row with an optional sender line, the bubble and a time label, adds it to the
    /// scroll panel and returns the row height.
    /// </summary>
    int AddBubbleAt(MsgView v, int y, int width)
    {
        bool mine = v.Mine;
        // Bubbles wrap at 62 percent of the width, so a width of 500 gives 310.
        int bubbleMax = (int)(width * 0.62);
        Panel row = new Panel { BackColor = Theme.Bg, Location = new Point(0, y), Width = width, Height = 10 };
        // Rows for other senders gain a 16 px name line, so their bubble starts at 22 instead of
        // 6.
        int by = 6;
        if (!mine)
        {
            Label sub = new Label { Text = v.Name + (v.Ai ? " · 机器人" : "") + (v.Major != "" ? " · " + v.Major : ""), ForeColor = Theme.Sub, Font = new Font("Microsoft YaHei", 8f), AutoSize = true, Location = new Point(12, by), BackColor = Color.Transparent };
            row.Controls.Add(sub);
            by += 16;
        }
        Label bubble = new Label
        {
            Text = v.Text,
            ForeColor = Theme.White,
            BackColor = mine ? Theme.BubbleMe : Theme.BubbleOther,
            Font = new Font("Microsoft YaHei", 10f),
            AutoSize = true,
            MaximumSize = new Size(bubbleMax, 0),
            Padding = new Padding(12, 10, 12, 10),
            Location = new Point(12, by)
        };
        row.Controls.Add(bubble);
        // The read or unread suffix appears only on own messages in a p2p chat.
        Label ts = new Label { Text = v.Time + ((mine && channel == "p2p") ? (v.Read ? "  已读" : "  未读") : ""), ForeColor = Theme.Sub, Font = new Font("Microsoft YaHei", 7.5f), AutoSize = true, Location = new Point(12, by), BackColor = Color.Transparent };
        row.Controls.Add(ts);
        scrollPanel.Controls.Add(row);
        row.Width = width;
        // Own bubbles are right-aligned at x = width - bw - 12, other bubbles sit at x 12.
        int bw = Math.Min(bubble.PreferredWidth, bubbleMax);
        int bh = bubble.PreferredHeight;
        bubble.Bounds = mine ? new Rectangle(width - bw - 12, by, bw, bh) : new Rectangle(12, by, bw, bh);
        // Example: another sender's bubble 40 px tall gives by 22 and a row height of 22 + 40 + 16
        // = 78, with the time label at y 64 inside the bottom gap.
        int rowH = by + bh + 16;
        row.Height = rowH;
        ts.Location = mine ? new Point(width - bw - 12, by + bh + 2) : new Point(12, by + bh + 2);
        return rowH;
    }

    /// <summary>
    /// Adds one row without rebuilding the others, starting at the Bottom of the last row, or at 8
    /// when empty as in RenderAll.
    /// </summary>
    void AddBubble(MsgView v)
    {
        // 实时消息追加：顺延到现有最后一个气泡下方
        int y = 8;
        if (scrollPanel.Controls.Count > 0)
        {
            Control last = scrollPanel.Controls[scrollPanel.Controls.Count - 1];
            y = last.Bottom;
        }
        AddBubbleAt(v, y, scrollPanel.ClientSize.Width);
    }

    /// <summary>
    /// Scrolls only when the last row extends past the visible height.
    /// </summary>
    void ScrollToEnd()
    {
        if (scrollPanel.Controls.Count == 0) return;
        Control last = scrollPanel.Controls[scrollPanel.Controls.Count - 1];
        if (last.Bottom > scrollPanel.ClientSize.Height)
            scrollPanel.ScrollControlIntoView(last);
    }

    static string FmtTs(string ts)
    {
        long ms;
        if (long.TryParse(ts, out ms))
        {
            // The epoch time is converted to local time and shown as hours and minutes only, so
            // the date is dropped.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime().ToString("HH:mm");
        }
        return "";
    }

    /// <summary>
    /// Nothing is added to the message list here; on failure the text is put back in the box so it
    /// can be resent.
    /// </summary>
    void OnSend()
    {
        string text = txtInput.Text.Trim();
        // Empty input or the placeholder itself is ignored.
        if (text == "" || text == Hint) return;
        txtInput.Text = "";
        // The placeholder comes back only once the box has lost focus: sent with Enter, the user may
        // type on.
        if (!txtInput.Focused) SyncHint();

        Dictionary<string, object> body = new Dictionary<string, object>();
        body["text"] = text;
        body["msgType"] = "text";
        string path;

        // Any channel other than group or room is treated as p2p.
        if (channel == "group")
        {
            body["kind"] = "group";
            path = "/send";
        }
        else if (channel == "room")
        {
            body["roomId"] = roomId;
            path = "/room/send";
        }
        else
        {
            body["kind"] = "p2p";
            body["to"] = peerName;
            path = "/send";
        }

        // body and path are fixed before the worker starts, so switching conversation does not
        // redirect the send.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Common.StudentPost(path, body, 15000);
            }
            catch (Exception ex)
            {
                Ui(delegate
                {
                    lblState.Text = "发送失败：" + ex.Message;
                    txtInput.Text = text; // 失败回填，用户可重发
                    txtInput.ForeColor = Theme.Text;
                });
            }
        });
    }

    /// <summary>
    /// Works in two steps: the upload returns a file name, then a message referencing that file is
    /// sent. An empty file name counts as failure and stops before the send.
    /// </summary>
    public void SendImage(string dataUrl)
    {
        if (string.IsNullOrEmpty(dataUrl)) return;
        // The conversation is taken now, on the UI thread: the user may switch while it uploads.
        string ch = channel, room = roomId, peer = peerName;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> upBody = new Dictionary<string, object>();
                upBody["kind"] = "image";
                upBody["dataUrl"] = dataUrl;
                upBody["duration"] = 0;
                // The upload gets 30 s against 15 s for the message post, as it carries the whole
                // data URL.
                Dictionary<string, object> up = Common.StudentPost("/upload", upBody, 30000);
                string file = Common.GetStr(up, "file");
                if (file == "") { Ui(delegate { lblState.Text = "图片上传失败"; }); return; }
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["image"] = file;
                body["msgType"] = "image";
                body["text"] = "";
                string path;
                if (ch == "group") { body["kind"] = "group"; path = "/send"; }
                else if (ch == "room") { body["roomId"] = room; path = "/room/send"; }
                else { body["kind"] = "p2p"; body["to"] = peer; path = "/send"; }
                Common.StudentPost(path, body, 15000);
            }
            catch (Exception ex) { Ui(delegate { lblState.Text = "图片发送失败：" + ex.Message; }); }
        });
    }

    void DoLayout()
    {
        // 统一以控件尺寸为基准重算各子面板。
        lblState.Bounds = new Rectangle(0, Height - StateH, Width, StateH);
        // Example: at a height of 600, the state line sits at 576, the bottom strip at 520, and
        // the scroll panel spans 44 to 520 with a height of 476.
        bottom.Bounds = new Rectangle(0, Math.Max(0, Height - StateH - BottomH), Width, BottomH);
        topBar.Bounds = new Rectangle(0, 0, Width, TopH);
        scrollPanel.Bounds = new Rectangle(0, TopH, Width, Math.Max(0, Height - StateH - BottomH - TopH));
        DoBottomLayout();
    }

    // bottom 面板内：图片、语音按钮，输入框，发送按钮靠右
    void DoBottomLayout()
    {
        // Returns when called before the input box exists.
        if (txtInput == null) return;
        int x = 10;
        btnImg.Location = new Point(x, 6);
        x += btnImg.Width + 8;
        btnMic.Location = new Point(x, 6);
        x += btnMic.Width + 8;
        int sendW = btnSend.Width;
        // Example: at a bottom width of 600, x = 10 + 44 + 8 + 44 + 8 = 114 and inputW = 600 - 114
        // - 76 - 20 = 390, never below 60.
        int inputW = Math.Max(60, bottom.Width - x - sendW - 10 - 10);
        txtInput.Bounds = new Rectangle(x, 6, inputW, TopH);
        btnSend.Location = new Point(bottom.Width - sendW - 10, 6);
    }

    void SyncHint()
    {
        // Only an empty box gets the placeholder back, in the muted colour that marks it as a
        // hint.
        if (txtInput.Text.Length == 0) { txtInput.Text = Hint; txtInput.ForeColor = Theme.Sub; }
    }

    void Ui(Action a)
    {
        // Worker-thread callbacks must run on the UI thread. Before the window handle exists,
        // BeginInvoke cannot be used, so actions are queued and later replayed by FlushPending.
        // The check and the enqueue hold the lock that FlushPending takes, so nothing is queued after
        // the flush.
        lock (pending) if (IsHandleCreated) BeginInvoke(a); else pending.Enqueue(a);
    }

    /// <summary>
    /// Replays queued actions in order, through BeginInvoke, so they run after handle creation has
    /// finished.
    /// </summary>
    void FlushPending()
    {
        lock (pending)
            while (pending.Count > 0) BeginInvoke(pending.Dequeue());
    }
}
