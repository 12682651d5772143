/*
 * Points the singleton hosts for frpc, llama-server and the model gateway at paths from
 * App.config, then shows one row per service with start and stop buttons. Each button runs its
 * action on a pool thread. A one-second timer re-reads each host's LastError and status and lists
 * the gateway's providers, so the rows catch up with whatever the background actions did.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// "服务"页（管理员）：本机托管的 frpc 隧道、llama-server 4B 与模型网关，各一行状态与启动/停止；
/// 网关下列出各算力节点。路径设置相对程序目录。
/// </summary>
public class PaneServices : UserControl
{
    readonly Label lblFrpc, lblLlama, lblGateway, lblProviders;
    readonly int gatewayPort;

    public PaneServices()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        FrpcHost.Instance.ExePath = SettingPath("FrpcExe");
        FrpcHost.Instance.ConfigPath = SettingPath("FrpcConfig");
        LlamaServerHost.Instance.ExePath = SettingPath("LlamaExe");
        LlamaServerHost.Instance.ModelPath = SettingPath("LlamaModel");
        // A missing or non-numeric GatewayPort leaves gatewayPort at 0.
        int.TryParse(Common.Setting("GatewayPort"), out gatewayPort);

        lblFrpc = AddRow("frpc", 20, delegate { FrpcHost.Instance.Start(); }, FrpcHost.Instance.Stop);
        lblLlama = AddRow("llama-server 4B", 76, delegate { LlamaServerHost.Instance.Start(); }, LlamaServerHost.Instance.Stop);
        lblGateway = AddRow("模型网关", 132, delegate { LmGateway.Instance.Start(gatewayPort); }, LmGateway.Instance.Stop);
        lblProviders = new Label { ForeColor = Theme.Sub, Font = Theme.FontSub, Location = new Point(36, 176), AutoSize = true };
        Controls.Add(lblProviders);

        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Forms timer ticks run on the UI thread, so RefreshStatus can set the label text
        // directly.
        timer.Tick += delegate { RefreshStatus(); };
        timer.Start();
        Disposed += delegate { timer.Dispose(); };
        RefreshStatus();
    }

    static string SettingPath(string key)
    {
        string v = Common.Setting(key);
        // Relative paths are resolved from the program folder and absolute ones are kept; for
        // example, "tools\frpc.exe" becomes AppDir plus that path, with any ".." resolved. An
        // empty setting stays "" instead of becoming the folder itself.
        return v == "" ? "" : Path.GetFullPath(Path.Combine(Common.AppDir, v));
    }

    // 一行：名称、状态、启动/停止。启动与停止可能要等几秒（探测、等进程退出），放到后台线程。
    Label AddRow(string name, int y, Action start, Action stop)
    {
        Controls.Add(new Label { Text = name, ForeColor = Theme.Text, Font = Theme.FontText, Location = new Point(20, y + 8), Width = 150 });
        Label status = new Label { ForeColor = Theme.Sub, Font = Theme.FontText, Location = new Point(180, y + 8), Width = 460 };
        Controls.Add(status);
        // Rows are 56 px apart (y = 20, 76, 132). The returned status label is the one
        // RefreshStatus rewrites.
        AddButton("启动", Theme.Blue, new Rectangle(650, y, 76, 32), status, start);
        AddButton("停止", Theme.Card2, new Rectangle(736, y, 76, 32), status, stop);
        return status;
    }

    void AddButton(string text, Color back, Rectangle bounds, Label status, Action act)
    {
        Button btn = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Theme.White, Font = Theme.FontText, Bounds = bounds };
        btn.FlatAppearance.BorderSize = 0;
        // The "…中" text shows at once, and the next timer tick replaces it with the host's own
        // state.
        btn.Click += delegate { status.Text = text + "中…"; ThreadPool.QueueUserWorkItem(delegate { act(); }); };
        Controls.Add(btn);
    }

    void RefreshStatus()
    {
        // A non-empty LastError takes precedence over the normal status.
        lblFrpc.Text = FrpcHost.Instance.LastError != "" ? FrpcHost.Instance.LastError : FrpcHost.Instance.StatusText;
        lblLlama.Text = LlamaServerHost.Instance.LastError != "" ? LlamaServerHost.Instance.LastError : LlamaServerHost.Instance.StatusText;
        LmGateway gw = LmGateway.Instance;
        lblGateway.Text = gw.LastError != "" ? gw.LastError : gw.IsRunning ? "运行中 · 端口 " + gw.Port : "未启动";
        List<string> lines = new List<string>();
        foreach (LmProvider p in gw.Snapshot())
            lines.Add(p.Name + "  " + p.Host + ":" + p.Port + "  " + (p.Healthy ? "健康" : "不可用") + "  在途 " + p.Busy
                + "  模型：" + (p.Models.Count > 0 ? string.Join(", ", p.Models.ToArray()) : "—"));
        lblProviders.Text = string.Join(Environment.NewLine, lines.ToArray());
    }
}
