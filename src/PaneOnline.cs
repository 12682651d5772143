/*
 * Shows who is online: it fetches the /online list through Common.StudentGet and fills a
 * five-column list view with one row per dictionary entry, putting a count in the bottom status
 * label.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// 学生端"在线"侧栏页：读共享接口 GET /online，展示当前在线学生（姓名/专业/性别/在线端/系统）。
/// </summary>
public class PaneOnline : UserControl {
    ListView          list;
    Label             lblState;

    public PaneOnline() {
        Dock      = DockStyle.Fill;
        BackColor = Theme.Bg;

        // 顶部工具条（刷新）
        var strip = new ToolStrip { BackColor = Theme.Card };
        var refreshBtn = new ToolStripButton("刷新");
        refreshBtn.Click += delegate { LoadOnline(); };
        strip.Items.Add(refreshBtn);
        Controls.Add(strip);

        // The columns follow the sub-item order that LoadOnline adds: name, major, sex, clients,
        // os.
        list = new ListView {
            View         = View.Details,
            FullRowSelect= true,
            GridLines    = true,
            Dock         = DockStyle.Fill,
        };
        list.Columns.Add("姓名", 120);
        list.Columns.Add("专业", 240);
        list.Columns.Add("性别",  60);
        list.Columns.Add("在线端", 130);
        list.Columns.Add("系统", 90);
        Controls.Add(list);
        // Docking runs from the last control added back to the first: in front, the Fill list is
        // docked last and takes only what the strip and the state line leave.
        list.BringToFront();

        lblState = new Label {
            ForeColor = Theme.Sub,
            Dock      = DockStyle.Bottom,
            Height    = 22,
        };
        Controls.Add(lblState);

        LoadOnline();
    }

    public void LoadOnline() {
        try {
            // The request runs on the calling thread, which is the UI thread when called from the
            // constructor or the refresh button, so the pane waits until it returns.
            Dictionary<string,object> dict = Common.StudentGet("/online");
            var arr = Common.GetArr(dict, "list");
            // If the request throws, this clear is skipped and the previous rows stay next to the
            // error message.
            list.Items.Clear();
            foreach (object o in arr) {
                Dictionary<string,object> d = Common.AsDict(o);
                if (d == null) continue;
                var item = new ListViewItem(Common.GetStr(d, "name"));
                item.SubItems.Add(Common.GetStr(d, "major"));
                item.SubItems.Add(Common.GetStr(d, "sex"));
                item.SubItems.Add(Common.ClientsText(d.ContainsKey("clients") ? d["clients"] : null));
                item.SubItems.Add(Common.OsListText(d.ContainsKey("os") ? d["os"] : null));
                list.Items.Add(item);
            }
            // The count is the raw array length, so entries skipped for not being dictionaries are
            // still counted.
            lblState.Text = "在线 " + arr.Length + " 人";
        } catch (Exception ex) {
            lblState.Text = ex.Message;
        }
    }
}
