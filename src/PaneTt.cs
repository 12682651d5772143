/*
 * Shows a course timetable fetched from the server as stacked cards under a toolbar, and sends
 * every change back to it. Each change (add, edit, mute, delete, clear, image upload) runs off the
 * UI thread; afterwards the pane either reloads the whole list through LoadMine or, for uploads,
 * replaces it with the courses in the reply. Worker results reach the controls only through Ui,
 * which marshals them to the UI thread or queues them until the window handle exists. On the UI
 * thread the list is sorted by day, then by start time, and Render rebuilds every card from
 * scratch.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading;

// "课表"板块
public class PaneTt : UserControl
{
    /// <summary>
    /// BarH is the toolbar height and StateH the status line height along the bottom; DoLayout
    /// gives the scroll area whatever height is left between them.
    /// </summary>
    private const int BarH = 56, StateH = 24;
    /// <summary>
    /// Index 0 means no day is set and indexes 1..7 match the numeric "day" values, so both
    /// BuildSub and the dialog's combo box can index this array directly.
    /// </summary>
    static readonly string[] DayNames = new string[] { "未排", "周一", "周二", "周三", "周四", "周五", "周六", "周日" };

    Panel toolBar, scrollPanel;
    Label lblBarTitle, lblState;
    Button btnUpload, btnShot, btnClear, btnAdd;
    System.Windows.Forms.Timer shotTimer;
    /// <summary>
    /// The list is only ever replaced or sorted inside UI-thread callbacks; workers build a new
    /// list and hand it over through Ui.
    /// </summary>
    List<Dictionary<string, object>> courses = new List<Dictionary<string, object>>();
    ContextMenuStrip courseMenu;   // the last card menu shown; disposed when the next one is made
    // 请求可能在窗口句柄创建前到达；缓冲后由 HandleCreated 冲刷
    readonly Queue<Action> pending = new Queue<Action>();

    public PaneTt()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        HandleCreated += delegate { FlushPending(); };
        Resize += delegate { DoLayout(); };

        toolBar = new Panel { BackColor = Theme.Card, Height = BarH };
        lblBarTitle = new Label { Text = "我的课程", ForeColor = Theme.Text,
            Font = Theme.FontText, Location = new Point(16, 18), AutoSize = true };
        // The bar buttons are placed from the right edge by DoToolBarLayout, so their widths here
        // decide the spacing.
        btnUpload = MkBarButton("上传课表图", Theme.Text, 96);
        btnUpload.Click += OnPick;
        btnShot   = MkBarButton("截屏识课", Theme.Text, 88);
        btnShot.Click += OnShot;
        btnClear  = MkBarButton("清空", Theme.Sub, 60);
        btnClear.Click += delegate { ConfirmClear(); };
        btnAdd    = new Button { Text = "添加日程", FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Blue, ForeColor = Theme.White,
            Height = 36, Width = 88, Font = Theme.FontText };
        btnAdd.FlatAppearance.BorderSize = 0;
        btnAdd.Click += delegate { ShowCourseDialog(null); };
        toolBar.Controls.Add(lblBarTitle);
        toolBar.Controls.Add(btnUpload);
        toolBar.Controls.Add(btnShot);
        toolBar.Controls.Add(btnClear);
        toolBar.Controls.Add(btnAdd);
        toolBar.Resize += delegate { DoToolBarLayout(); };

        scrollPanel = new Panel { BackColor = Theme.Bg, AutoScroll = true };
        lblState = new Label { ForeColor = Theme.Sub, Font = Theme.FontSub,
            BackColor = Theme.Bg };
        Controls.Add(scrollPanel);
        Controls.Add(toolBar);
        Controls.Add(lblState);

        // This is a one-shot delay: the Tick handler stops the timer before capturing, so each
        // click of the screenshot button yields exactly one capture.
        shotTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        shotTimer.Tick += delegate { shotTimer.Stop(); CaptureAndUpload(); };
        // DoLayout runs once here so the children have bounds even before the first Resize event
        // fires.
        DoLayout();
    }

    static Button MkBarButton(string text, Color fore, int width)
    {
        Button b = new Button { Text = text, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Card2, ForeColor = fore,
            Height = 36, Width = width, Font = Theme.FontText };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    void DoLayout()
    {
        // The status line sits along the bottom edge and the scroll area fills the space between
        // it and the toolbar; Math.Max keeps that height at zero instead of negative when the pane
        // is shorter than 80 pixels.
        lblState.Bounds = new Rectangle(0, Height - StateH, Width, StateH);
        toolBar.Bounds = new Rectangle(0, 0, Width, BarH);
        scrollPanel.Bounds = new Rectangle(0, BarH, Width,
            Math.Max(0, Height - BarH - StateH));
        DoToolBarLayout();
    }

    void DoToolBarLayout()
    {
        // Buttons are laid out right to left with a 12 pixel right margin and 10 pixel gaps. With
        // a 800 pixel bar: Add at 700, Clear at 630, Upload at 524, Shot at 426, all at y 10.
        int x = toolBar.Width - 12;
        btnAdd.Location    = new Point(x - btnAdd.Width, 10);
        x = btnAdd.Left - 10;
        btnClear.Location  = new Point(x - btnClear.Width, 10);
        x = btnClear.Left - 10;
        btnUpload.Location = new Point(x - btnUpload.Width, 10);
        x = btnUpload.Left - 10;
        btnShot.Location   = new Point(x - btnShot.Width, 10);
    }

    public void LoadMine()
    {
        // The fetch runs on a thread-pool thread. The list and the status text are touched only
        // inside the Ui callback, which replaces the whole list, re-sorts it and redraws it.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Dictionary<string, object> data =
                    Common.StudentGet("/tt/mine");
                Dictionary<string, object> j = Common.GetDict(data, "timetable");
                // If the reply has no timetable object, j is null and ToList returns an empty
                // list, so the pane shows zero courses instead of failing.
                List<Dictionary<string, object>> got = ToList(j, "courses");
                Ui(delegate
                {
                    courses = got;
                    SortCourses();
                    Render();
                    lblState.Text = Common.MeName + " · 共 " + courses.Count + " 门课";
                });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "课表加载：" + ex.Message; });
            }
        });
    }

    void Render()
    {
        Control[] old = new Control[scrollPanel.Controls.Count];
        scrollPanel.Controls.CopyTo(old, 0);
        scrollPanel.Controls.Clear();
        // Clear only detaches the old cards: they are disposed here, with the title font each one
        // made (the second line's font is the theme's).
        foreach (Control card in old) { card.Controls[0].Font.Dispose(); card.Dispose(); }
        // Cards start 12 pixels down and each AddCard returns the vertical space it used, so the
        // cards stack without overlap and the panel's AutoScroll can reach all of them.
        int y = 12;
        int width = scrollPanel.ClientSize.Width;
        foreach (Dictionary<string, object> c in courses)
        {
            y += AddCard(c, y, width);
        }
    }

    // 返回高度（含外边距）
    int AddCard(Dictionary<string, object> c, int y, int width)
    {
        // A muted course gets a bell-off prefix and the secondary text colour, but it stays in the
        // list at its sorted position.
        bool muted = IsMuted(c);
        string title = (muted ? "🔕 " : "") + Common.GetStr(c, "title");
        string sub = BuildSub(c);

        // The card width comes from the scroll panel's client width at render time, less a 12
        // pixel margin on each side.
        Panel card = new Panel { BackColor = Theme.Card, Location = new Point(12, y),
            Width = width - 24, Height = 64 };
        Label l1 = new Label { Text = title, ForeColor = muted ? Theme.Sub : Theme.Text,
            Font = new Font("Microsoft YaHei", 10.5f), AutoSize = true,
            Location = new Point(14, 12), BackColor = Color.Transparent };
        Label l2 = new Label { Text = sub, ForeColor = Theme.Sub, Font = Theme.FontSub,
            AutoSize = true, Location = new Point(14, 36), BackColor = Color.Transparent };
        card.Controls.Add(l1);
        card.Controls.Add(l2);

        // 点击卡片任意位置弹菜单
        EventHandler onClick = delegate { ShowCourseMenu(c); };
        card.Click += onClick;
        l1.Click += onClick;
        l2.Click += onClick;

        scrollPanel.Controls.Add(card);
        // 72 is the 64 pixel card plus an 8 pixel gap before the next card.
        return 72;
    }

    /// <summary>
    /// The secondary line joins only the parts that are present. For example, day "3", period
    /// "第1-2节", start "08:00", end "09:40", place "A101" gives "周三 · 第1-2节 · 08:00-09:40 · A101". A
    /// start without an end shows the start alone; an end without a start is dropped.
    /// </summary>
    static string BuildSub(Dictionary<string, object> c)
    {
        List<string> parts = new List<string>();
        int day;
        // If TryParse fails, day is 0 and no day name is added; the same happens for values
        // outside 1..7.
        int.TryParse(Common.GetStr(c, "day"), out day);
        if (day >= 1 && day <= 7) parts.Add(DayNames[day]);
        string period = Common.GetStr(c, "period");
        if (period != "") parts.Add(period);
        string start = Common.GetStr(c, "start"), end = Common.GetStr(c, "end");
        string t = start == "" ? "" : (end == "" ? start : start + "-" + end);
        if (t != "") parts.Add(t);
        string place = Common.GetStr(c, "place");
        if (place != "") parts.Add(place);
        string teacher = Common.GetStr(c, "teacher");
        if (teacher != "") parts.Add(teacher);
        return string.Join(" · ", parts.ToArray());
    }

    static bool IsMuted(Dictionary<string, object> c)
    {
        // A missing key counts as not muted, and only a value whose Common.Str text is exactly
        // "True" counts as muted.
        return Common.Str(c.ContainsKey("muted") ? c["muted"] : "false") == "True";
    }

    void SortCourses()
    {
        courses.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            int da = DayOrder(a), db = DayOrder(b);
            if (da != db) return da.CompareTo(db);
            // Within a day, start times are compared as text, so zero-padded HH:MM values such as
            // 08:00 and 14:00 fall in time order.
            return Common.GetStr(a, "start").CompareTo(Common.GetStr(b, "start"));
        });
    }

    static int DayOrder(Dictionary<string, object> c)
    {
        int d; int.TryParse(Common.GetStr(c, "day"), out d);
        // Courses with no day or an unparsable day get 99, which sorts them after every day from
        // Monday to Sunday.
        return (d >= 1 && d <= 7) ? d : 99; // "未排" 沉底
    }

    void ShowCourseMenu(Dictionary<string, object> c)
    {
        bool muted = IsMuted(c);
        if (courseMenu != null) courseMenu.Dispose();
        ContextMenuStrip cm = courseMenu = new ContextMenuStrip();
        cm.BackColor = Theme.Card2;
        ToolStripMenuItem itEdit = new ToolStripMenuItem("编辑");
        // muted is read when the menu is built, so the item's label and the state it requests
        // (!muted) agree with the card that was clicked.
        ToolStripMenuItem itMute = new ToolStripMenuItem(muted ? "取消静音" : "静音");
        ToolStripMenuItem itDel = new ToolStripMenuItem("删除");
        itEdit.Click += delegate { ShowCourseDialog(c); };
        itMute.Click += delegate { ToggleMute(c, !muted); };
        itDel.Click += delegate { ConfirmDelete(c); };
        cm.Items.AddRange(new ToolStripItem[] { itEdit, itMute, itDel });
        // Cursor.Position is in screen coordinates; converting it to this control's client
        // coordinates makes the menu open at the pointer.
        cm.Show(this, PointToClient(Cursor.Position));
    }

    void ConfirmDelete(Dictionary<string, object> c)
    {
        string title = Common.GetStr(c, "title");
        DialogResult r = MessageBox.Show(
            "删除 " + title + "？", "删除日程",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        // Nothing is sent unless the user confirms. On success the list is reloaded from the
        // server rather than edited in place.
        if (r != DialogResult.OK) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["courseId"] = Common.GetStr(c, "id");
            try
            {
                Common.StudentPost("/tt/course/delete", p, 15000);
                // LoadMine is called through Ui, so the reload always starts from the UI thread
                // and queues its own thread-pool work from there.
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("删除失败：" + ex.Message,
                    "校园墙"); });
            }
        });
    }

    /// <summary>
    /// muted is the state being requested: true posts to the mute path and false to the unmute
    /// path.
    /// </summary>
    void ToggleMute(Dictionary<string, object> c, bool muted)
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["courseId"] = Common.GetStr(c, "id");
            string path = muted ? "/tt/mute" : "/tt/unmute";
            try
            {
                Common.StudentPost(path, p, 15000);
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("操作失败：" + ex.Message,
                    "校园墙"); });
            }
        });
    }

    void ConfirmClear()
    {
        DialogResult r = MessageBox.Show(
            "清空你的全部日程与截图？", "清空日程",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (r != DialogResult.OK) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Common.StudentPost("/tt/clear", new Dictionary<string, object>(), 15000);
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("清空失败：" + ex.Message, "校园墙"); });
            }
        });
    }

    // ---------- 手动增删改课程 ----------

    // 添加/编辑日程弹窗。existing == null 时视为「添加」
    void ShowCourseDialog(Dictionary<string, object> existing)
    {
        CourseDialog dlg = new CourseDialog(existing);
        dlg.BackColor = Theme.Bg;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A blank or whitespace-only title is rejected on the UI thread before any request is
        // queued; the dialog is closed by then, so the user has to open it again.
        if (dlg.Title.Trim() == "")
        {
            MessageBox.Show("请填写课程名称", "校园墙");
            return;
        }
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            // The "day" key is omitted for index 0, the unscheduled choice, so the request never
            // carries a zero day.
            if (dlg.Day >= 1 && dlg.Day <= 7) p["day"] = dlg.Day; // 0=未排
            p["period"] = dlg.Period.Trim();
            p["start"] = dlg.Start.Trim();
            p["end"] = dlg.End.Trim();
            p["title"] = dlg.Title.Trim();
            p["place"] = dlg.Place.Trim();
            p["teacher"] = dlg.Teacher.Trim();
            string path;
            // A null existing course means add; otherwise the same fields go to the update path
            // along with the existing course's id.
            if (existing == null)
            {
                path = "/tt/course/add";
            }
            else
            {
                path = "/tt/course/update";
                p["courseId"] = Common.GetStr(existing, "id");
            }
            try
            {
                Common.StudentPost(path, p, 15000);
                Ui(delegate { LoadMine(); });
            }
            catch (Exception ex)
            {
                Ui(delegate { MessageBox.Show("保存失败：" + ex.Message,
                    "校园墙"); });
            }
        });
    }

    // 添加/编辑日程的弹窗
    class CourseDialog : Form
    {
        /// <summary>
        /// SelectedIndex maps straight onto the DayNames order used to fill the combo box.
        /// </summary>
        public int Day { get { return cmbDay.SelectedIndex; } } // 0=未排 1..7
        public string Period { get { return txtPeriod.Text; } }
        public string Start { get { return txtStart.Text; } }
        public string End { get { return txtEnd.Text; } }
        public string Title { get { return txtTitle.Text; } }
        public string Place { get { return txtPlace.Text; } }
        public string Teacher { get { return txtTeacher.Text; } }

        ComboBox cmbDay;
        TextBox txtPeriod, txtStart, txtEnd, txtTitle, txtPlace, txtTeacher;

        public CourseDialog(Dictionary<string, object> existing)
        {
            // Text here is the form's caption, which is separate from the Title property that
            // reads the title text box.
            Text = existing == null ? "添加日程" : "编辑日程";
            Width = 380; Height = 420;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            int y = 16;
            cmbDay = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(20, y), Width = 320,
                BackColor = Theme.Card2, ForeColor = Theme.Text
            };
            // The combo box holds the same DayNames array, so its index is the day number with 0
            // meaning no day.
            cmbDay.Items.AddRange(DayNames);
            cmbDay.SelectedIndex = 0;
            // Each caption sits 16 pixels above its input, and every row advances y by 44.
            Controls.Add(MkLabel("星期", y - 16));
            Controls.Add(cmbDay);
            y += 44;
            txtPeriod = MkField("节次（如 第1-2节）",
                existing == null ? "" : Common.GetStr(existing, "period"), ref y);
            txtStart = MkField("开始时间 HH:MM",
                existing == null ? "" : Common.GetStr(existing, "start"), ref y);
            txtEnd = MkField("结束时间 HH:MM",
                existing == null ? "" : Common.GetStr(existing, "end"), ref y);
            txtTitle = MkField("课程名称",
                existing == null ? "" : Common.GetStr(existing, "title"), ref y);
            txtPlace = MkField("教室 / 地点",
                existing == null ? "" : Common.GetStr(existing, "place"), ref y);
            txtTeacher = MkField("教师",
                existing == null ? "" : Common.GetStr(existing, "teacher"), ref y);
            // The day is selected only after all fields exist. A missing, unparsable or
            // out-of-range day falls back to index 0.
            if (existing != null)
            {
                int d; int.TryParse(Common.GetStr(existing, "day"), out d);
                cmbDay.SelectedIndex = (d >= 1 && d <= 7) ? d : 0;
            }
            // The buttons go below the last field because y has been advanced past every row. With
            // the six fields the rows end at 324, so the buttons sit at 330.
            Button ok = new Button { Text = "保存", DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Blue, ForeColor = Theme.White,
                Location = new Point(20, y + 6), Width = 150, Height = 36 };
            ok.FlatAppearance.BorderSize = 0;
            Button no = new Button { Text = "取消", DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Card2, ForeColor = Theme.Text,
                Location = new Point(190, y + 6), Width = 150, Height = 36 };
            no.FlatAppearance.BorderSize = 0;
            Controls.Add(ok);
            Controls.Add(no);
            // With AcceptButton and CancelButton set, Enter and Escape close the dialog with OK
            // and Cancel, which ShowCourseDialog checks.
            AcceptButton = ok;
            CancelButton = no;
        }

        static Label MkLabel(string text, int y)
        {
            return new Label { Text = text, ForeColor = Theme.Sub,
                Font = Theme.FontSub, Location = new Point(20, y), AutoSize = true };
        }
        /// <summary>
        /// y is passed by ref so that each call places its caption and text box on the current row
        /// and moves the shared cursor down 44 pixels for the next field.
        /// </summary>
        TextBox MkField(string hint, string value, ref int y)
        {
            Controls.Add(MkLabel(hint, y - 16));
            TextBox tb = new TextBox { Location = new Point(20, y), Width = 320,
                BackColor = Theme.Card2, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, Text = value,
                Font = Theme.FontText };
            Controls.Add(tb);
            y += 44;
            return tb;
        }
    }

    void OnShot(object sender, EventArgs e)
    {
        lblState.Text = "3 秒后截取当前屏幕，请切换到课表页面…";
        // The button stays disabled while the timer counts down, which stops a second click from
        // starting another capture.
        btnShot.Enabled = false;
        shotTimer.Start();
    }

    void CaptureAndUpload()
    {
        // This runs from the timer Tick on the UI thread. The button is re-enabled before the
        // capture, so a failed capture does not leave it disabled.
        btnShot.Enabled = true;
        List<string> urls = new List<string>();
        try
        {
            using (Bitmap bmp = Common.CapturePrimaryScreen())
            {
                urls.Add(Common.ImageToDataUrl(bmp, 1280, 85));
            }
            DoUpload(urls);
        }
        catch (Exception ex)
        {
            Ui(delegate { lblState.Text = "截图失败：" + ex.Message; });
        }
    }

    void OnPick(object sender, EventArgs e)
    {
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.Multiselect = true;
        dlg.Filter = "图片|*.jpg;*.jpeg;*.png;*.webp";
        // The files are read and encoded on the UI thread; only the upload itself moves to a
        // worker thread in DoUpload.
        if (dlg.ShowDialog() != DialogResult.OK) return;
        try
        {
            List<string> urls = new List<string>();
            foreach (string path in dlg.FileNames)
                urls.Add(Common.FileToDataUrl(path, 1280, 85));
            // If any one file fails to read, the catch below reports the error and none of the
            // selected images are uploaded.
            DoUpload(urls);
        }
        catch (Exception ex)
        {
            Ui(delegate { lblState.Text = "图片读取失败：" + ex.Message; });
        }
    }

    /// <summary>
    /// Called on the UI thread with encoded images. It posts them all in one request from a
    /// background thread, then replaces the list with the courses the reply returns.
    /// </summary>
    void DoUpload(List<string> urls)
    {
        // An empty list only updates the status line; no thread is started and no request is sent.
        if (urls.Count == 0)
        {
            Ui(delegate { lblState.Text = "没有可上传的图片"; });
            return;
        }
        Ui(delegate { lblState.Text = "AI 识别中（最长约 90 秒），请稍候…"; });
        Thread t = new Thread(delegate()
        {
            try
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                p["images"] = urls.ToArray();
                p["append"] = true; // 多轮截屏时逐拍追加
                Dictionary<string, object> data = Common.StudentPost("/tt/upload", p, 90000);
                List<Dictionary<string, object>> got = ToList(data, "courses");
                string err = Common.GetStr(data, "error");
                // The returned courses are shown even when the reply carries an error, in which
                // case the status line reports the error instead of the count.
                Ui(delegate
                {
                    courses = got;
                    SortCourses();
                    Render();
                    lblState.Text = err != "" ? "识别失败：" + err
                        : "已识别 " + courses.Count + " 门课（" + urls.Count + " 张截图）";
                });
            }
            catch (Exception ex)
            {
                Ui(delegate { lblState.Text = "上传失败：" + ex.Message; });
            }
        });
        // As a background thread it does not keep the process alive if the window closes during a
        // long recognition.
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Builds a list from the array under key k, skipping entries that are not dictionaries; a null
    /// j yields an empty list.
    /// </summary>
    static List<Dictionary<string, object>> ToList(Dictionary<string, object> j, string k)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        if (j == null) return list;
        foreach (object o in Common.GetArr(j, k))
        {
            Dictionary<string, object> d = Common.AsDict(o);
            if (d != null) list.Add(d);
        }
        return list;
    }

    // UI 回调转发。句柄未建时先排队
    void Ui(Action a)
    {
        // The check and the enqueue hold the lock that FlushPending takes, so nothing is queued after
        // the flush.
        lock (pending) if (IsHandleCreated) BeginInvoke(a); else pending.Enqueue(a);
    }

    /// <summary>
    /// This runs when the window handle is created and replays the queued callbacks in the order
    /// they arrived.
    /// </summary>
    void FlushPending()
    {
        lock (pending)
        {
            while (pending.Count > 0) BeginInvoke(pending.Dequeue());
        }
    }
}
