using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// 主窗口：左侧页面按钮，右侧内容区在各板块间切换；板块在第一次显示时创建。
public class MainForm : Form
{
    readonly Panel sidebar, content;
    readonly Dictionary<string, Func<Control>> makers = new Dictionary<string, Func<Control>>();
    readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
    readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
    PaneMessage chat;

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
        Controls.Add(sidebar);

        AddPage("消息", MakeChatPage);
        // 课表的 LoadMine 只在这里调用：第一次显示课表页时加载。
        AddPage("课表", delegate { PaneTt tt = new PaneTt(); tt.LoadMine(); return tt; });
        AddPage("在线", delegate { return new PaneOnline(); });
        AddPage("直播回放", delegate { return new PaneLive(); });
        if (Common.IsAdmin) AddPage("模型配置", delegate { return new PaneModelConfig(); });
        ShowPage("消息");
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
            page = makers[name]();
            pages[name] = page;
            content.Controls.Add(page);
        }
        foreach (Control p in pages.Values) p.Visible = p == page;
        foreach (KeyValuePair<string, Button> kv in buttons) kv.Value.BackColor = kv.Key == name ? Theme.Blue : Theme.Card;
    }

    Control MakeChatPage()
    {
        chat = new PaneMessage();
        chat.BindGroup("群聊", "全体同学");
        chat.LoadGroupHistory();
        return chat;
    }
}
