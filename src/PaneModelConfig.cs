/*
 * Edits the server's model configuration: each feature row holds a primary and a fallback model
 * name, and each compute provider gets a priority from 0 to 100. LoadConfig fetches the
 * configuration on a thread-pool thread and passes the results to the UI thread through Ui. Ui
 * queues callbacks until the control's handle exists, and FlushPending then posts them. OnSave
 * snapshots the text boxes and priority boxes on the UI thread, posts them to the same endpoint in
 * the background, and reports the outcome in the strip's status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// "模型配置"标签：功能模型映射（primary/fallback）+ 算力节点优先级（0-100）。
/// 优先级越大越优先；同优先级按在途负载分流。
/// </summary>
public class PaneModelConfig : UserControl {
    /// <summary>
    /// Each entry pairs the key used in the server's models dictionary with the label shown in the
    /// table. The key also indexes _primary and _fallback, so adding an entry adds a row, a load
    /// target and a save field.
    /// </summary>
    static readonly string[][] FEATURES = new string[][] {
        new[] {"plan",  "下载规划/挑链"},
        new[] {"vision", "课表截图识图"},
        new[] {"chat",  "群聊 AI 回复"},
        new[] {"notify","消息通知筛选"},
        new[] {"translate", "同传翻译（4B）"},
    };
    readonly Dictionary<string, TextBox> _primary = new Dictionary<string, TextBox>();
    readonly Dictionary<string, TextBox> _fallback = new Dictionary<string, TextBox>();
    /// <summary>
    /// Keyed by provider id and rebuilt on every load, so a save sends priorities only for the
    /// providers shown by the last successful load.
    /// </summary>
    readonly Dictionary<string, NumericUpDown> _pri = new Dictionary<string, NumericUpDown>();
    Panel providerPanel;
    ToolStripLabel lblState;
    /// <summary>
    /// Holds callbacks posted by Ui before the handle exists; LoadConfig runs from the constructor,
    /// so its results can land here before the control is shown.
    /// </summary>
    readonly Queue<Action> pending = new Queue<Action>();

    public PaneModelConfig() {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        HandleCreated += delegate { FlushPending(); };
        var strip = new ToolStrip { BackColor = Theme.Card };
        var btnReload = new ToolStripButton("刷新"); btnReload.Click += delegate { LoadConfig(); };
        var btnSave = new ToolStripButton("保存配置"); btnSave.Click += OnSave;
        lblState = new ToolStripLabel("") { ForeColor = Theme.Sub };
        strip.Items.AddRange(new ToolStripItem[] {
            btnReload, new ToolStripSeparator(), btnSave, new ToolStripSeparator(), lblState });

        // 功能映射表格
        var gbMap = new GroupBox { Text = "功能模型映射（主模型 / 回退模型，留空则不回退）", Dock = DockStyle.Top,
            Height = 230, ForeColor = Theme.Text, Font = Theme.FontText };
        // Row 0 holds the headers, so feature i goes in row i + 1.
        var tbl = new TableLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8),
            ColumnCount = 3, RowCount = FEATURES.Length + 1,
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        tbl.Controls.Add(new Label { Text = "功能", ForeColor = Theme.Sub, Font = Theme.FontSub }, 0, 0);
        tbl.Controls.Add(new Label { Text = "主模型", ForeColor = Theme.Sub, Font = Theme.FontSub }, 1, 0);
        tbl.Controls.Add(new Label { Text = "回退模型", ForeColor = Theme.Sub, Font = Theme.FontSub }, 2, 0);
        for (int i = 0; i < FEATURES.Length; i++) {
            string key = FEATURES[i][0];
            tbl.Controls.Add(new Label { Text = FEATURES[i][1],
                                         ForeColor = Theme.Text, Font = Theme.FontText,
                                         Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft },
                             0, i + 1);
            var tbP = MakeBox();
            var tbF = MakeBox();
            _primary[key] = tbP;
            _fallback[key] = tbF;
            tbl.Controls.Add(tbP, 1, i + 1);
            tbl.Controls.Add(tbF, 2, i + 1);
        }
        gbMap.Controls.Add(tbl);

        // 优先级：每 provider 一行，数值框 0-100
        var gbPri = new GroupBox { Text = "算力节点优先级（0–100，越大越优先；同优先级按在途负载分流）", Dock = DockStyle.Fill,
            ForeColor = Theme.Text, Font = Theme.FontText };
        providerPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(12) };
        gbPri.Controls.Add(providerPanel);

        // Docking runs from the last control added back to the first, so the strip takes the top
        // edge, the 230-pixel mapping group sits below it, and the priority group fills the rest.
        Controls.Add(gbPri);
        Controls.Add(gbMap);
        Controls.Add(strip);
        LoadConfig();
    }
    TextBox MakeBox() {
        return new TextBox {
            BackColor = Theme.Card2, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = Theme.FontText,
            Dock = DockStyle.Fill, Margin = new Padding(3),
        };
    }

    public void LoadConfig() {
        // 阻塞 GET 放到后台线程，避免卡住 UI 线程
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                Dictionary<string, object> j = Common.Get("/admin/model-config");
                Dictionary<string, object> models = Common.GetDict(j, "models");
                Dictionary<string, object> pri = Common.GetDict(j, "priority");
                object[] providers = Common.GetArr(j, "providers");
                Ui(delegate {
                    foreach (string[] f in FEATURES) {
                        string key = f[0];
                        Dictionary<string, object> m = models != null ? Common.GetDict(models, key) : null;
                        _primary[key].Text = m != null ? Common.GetStr(m, "primary") : "";
                        _fallback[key].Text = m != null ? Common.GetStr(m, "fallback") : "";
                    }
                    ReloadProviders(providers, pri);

                    lblState.Text = "已加载";
                });
            } catch (Exception ex) {
                Ui(delegate { lblState.Text = "加载失败：" + ex.Message; });
            }
        });
    }

    void ReloadProviders(object[] providers, Dictionary<string, object> pri) {
        // The rows are copied out before Clear so they can be disposed after being detached;
        // disposing a child removes it from providerPanel.Controls, which would change the
        // collection in the middle of a loop over it.
        Control[] old = new Control[providerPanel.Controls.Count];
        providerPanel.Controls.CopyTo(old, 0);
        providerPanel.Controls.Clear();
        // Clear only detaches the old rows; their fonts are the theme's and stay.
        foreach (Control c in old) c.Dispose();
        // Cleared together with the rows so OnSave never sends a priority for a provider that the
        // new list dropped.
        _pri.Clear();
        int y = 10;
        const int rowH = 34;
        // Each row sits rowH pixels below the last, so the first is at y = 10 and the third at 78.
        // The labels are nudged down a few pixels to line up with the numeric box.
        foreach (object o in providers) {
            Dictionary<string, object> p = Common.AsDict(o);
            if (p == null) continue;
            string pid = Common.GetStr(p, "id");
            string pname = Common.GetStr(p, "name");
            string models = string.Join(", ", ToStringArr(Common.GetArr(p, "models")));
            int priV = 0;
            object priObj = pri != null && pri.ContainsKey(pid) ? pri[pid] : null;
            // A missing or unparsable priority leaves priV at 0, because TryParse writes 0 on
            // failure.
            if (priObj != null) int.TryParse(Convert.ToString(priObj), out priV);

            var lbl = new Label { Text = pname + "（" + pid + "）", ForeColor = Theme.Text, Font = Theme.FontText,
                                  AutoSize = false, Location = new Point(10, y + 3), Width = 260 };
            var lblModels = new Label { Text = models, ForeColor = Theme.Sub, Font = Theme.FontSub,
                                        AutoSize = false, Location = new Point(280, y + 5), Width = 360 };
            // Clamped because NumericUpDown throws when Value is outside Minimum..Maximum: a
            // stored 150 shows as 100, and -5 shows as 0.
            var num = new NumericUpDown {
                Minimum = 0, Maximum = 100, Value = Math.Max(0, Math.Min(100, priV)),
                Location = new Point(660, y), Width = 70,
                BackColor = Theme.Card2, ForeColor = Theme.Text, Font = Theme.FontText,
            };
            _pri[pid] = num;
            providerPanel.Controls.Add(lbl);
            providerPanel.Controls.Add(lblModels);
            providerPanel.Controls.Add(num);
            y += rowH;
        }
        // Shown only for an empty array; entries skipped for not being dictionaries leave the
        // panel blank without this note.
        if (providers.Length == 0)
            providerPanel.Controls.Add(new Label { Text = "暂无 provider", ForeColor = Theme.Sub, Location = new Point(10, 10) });
    }

    /// <summary>
    /// Reads every box here on the UI thread, before the background post, because the controls must
    /// not be touched from the worker. Model names are trimmed, and an empty fallback is sent as an
    /// empty string.
    /// </summary>
    void OnSave(object sender, EventArgs e) {
        // 同步模型
        var models = new Dictionary<string, object>();
        foreach (string[] f in FEATURES) {
            string key = f[0];
            var m = new Dictionary<string, object> {
                {"primary", _primary[key].Text.Trim()},
                {"fallback", _fallback[key].Text.Trim()},
            };
            models[key] = m;
        }
        // 同步优先级
        var pri = new Dictionary<string, object>();
        // The cast drops the decimal part; the boxes keep zero decimal places, so no value is
        // lost.
        foreach (var kv in _pri) pri[kv.Key] = (int)kv.Value.Value;
        lblState.Text = "保存中…";
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                var body = new Dictionary<string, object> { {"models", models}, {"priority", pri} };
                var j = Common.Post("/admin/model-config", body);
                // Shows 已保存 only when the stringified ok value equals "True". A missing ok counts
                // as "false", and the server's error text is shown instead.
                Ui(delegate { lblState.Text = Common.Str(j.ContainsKey("ok") ? j["ok"] : "false") == "True" ? "已保存" : Common.GetStr(j, "error"); });
            } catch (Exception ex) {
                Ui(delegate { lblState.Text = "保存失败：" + ex.Message; });
            }
        });
    }

    static List<string> ToStringArr(object[] arr) {
        var list = new List<string>();
        foreach (object o in arr) if (o != null) list.Add(Convert.ToString(o));
        return list;
    }
    /// <summary>
    /// When a handle exists, a is posted with BeginInvoke; otherwise it waits for FlushPending.
    /// Either way it runs later on the UI thread, never inline.
    /// </summary>
    void Ui(Action a) {
        // The check and the enqueue hold the lock that FlushPending takes, so nothing is queued after
        // the flush.
        lock (pending) if (IsHandleCreated) BeginInvoke(a); else pending.Enqueue(a);
    }
    void FlushPending() {
        lock (pending) {
            while (pending.Count > 0) BeginInvoke(pending.Dequeue());
        }
    }
}
