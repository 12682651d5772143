/*
 * Each test opens a MainForm on one page inside a StandIn scope whose server state lasts the whole
 * using block, so a save made in one form is read back by the next. List rows are compared as
 * arrays of sub-item texts, and timetable cards as "title/detail" pairs taken from panels with
 * exactly two children. Dialogs are handled by UiHelp.Answer, one handler for each dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The 在线, 直播回放, 模型配置 and 课表 pages, as MainForm creates them, against the stand-in server.
public class PagesTests
{
    static string[] Row(ListViewItem it) { return it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }

    [Fact]
    public void OnlineListsPollingStudentsWithClientAndOs()
    {
        using (new StandIn())
        {
            // 李四 reports client android and OS "Android 14" (%20 is the encoded space); both must
            // show in their columns.
            StandIn.Api(StandIn.Li, "/events?since=0&client=android&os=Android%2014");
            using (MainForm f = StandIn.Client())
            {
                UiHelp.Click(f, "在线");
                ListView lv = UiHelp.One<ListView>(UiHelp.One<PaneOnline>(f));
                // The list must start right at the tool strip's bottom edge, so no row is hidden
                // under it.
                Assert.Equal(UiHelp.One<ToolStrip>(UiHelp.One<PaneOnline>(f)).Bottom, lv.Top);   // the strip hides no row
                Assert.Equal(new[] { "李四", "软件工程", "女", "android", "Android 14" }, Row(lv.Items.Cast<ListViewItem>().Single(i => i.Text == "李四")));
                Assert.Equal("pc", lv.Items.Cast<ListViewItem>().Single(i => i.Text == "张三").SubItems[3].Text);
                // 王五 never polled events, so he is not listed.
                Assert.DoesNotContain(lv.Items.Cast<ListViewItem>(), i => i.Text == "王五");
            }
        }
    }

    [Fact]
    public void LiveListsPlaysAndDeletesByOwnership()
    {
        using (new StandIn())
        {
            using (MainForm f = UiHelp.Open("直播回放"))
            {
                ListView lv = UiHelp.One<ListView>(f);
                // Items arrive asynchronously, so the test pumps until both are in.
                UiHelp.Pump(() => lv.Items.Count == 2);
                Assert.Equal(UiHelp.One<ToolStrip>(f).Bottom, lv.Top);
                // The expected time is the server's millisecond timestamp in local time, so the
                // assertion holds in any time zone.
                string time = DateTimeOffset.FromUnixTimeMilliseconds(1796155200000).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                // Durations keep counting minutes past an hour (62:05), and 2240 bytes / 1024 =
                // 2.19 shows as 2.2 KB.
                Assert.Equal(new[] { "算法课答疑直播", "张三", "62:05", "2.2 KB", time }, Row(lv.Items[0]));
                Assert.Equal("01:30", lv.Items[1].SubItems[2].Text);
                ToolStripButton del = UiHelp.Tool(f, "删除选中");
                lv.Items[1].Selected = true;
                // 删除选中 stays disabled for a recording 张三 does not own and turns on for his own,
                // item 0.
                Assert.False(del.Enabled);
                lv.Items[1].Selected = false;
                lv.Items[0].Selected = true;
                Assert.True(del.Enabled);

                // The cached file is deleted first, so playing must download it again; afterwards
                // its size must equal the listed 2240 bytes.
                string cached = Path.Combine(Path.GetTempPath(), "ralredor-live", "live1.mp4");
                File.Delete(cached);
                using (UiHelp.Answer(UiHelp.Press("OK")))   // the message box when no system player is found
                {
                    UiHelp.Tool(f, "播放选中").PerformClick();
                    UiHelp.Pump(() => UiHelp.One<Label>(UiHelp.One<PaneLive>(f)).Text != "正在下载视频…");
                    Assert.Equal(2240, new FileInfo(cached).Length);
                }
                using (UiHelp.Answer(UiHelp.Press("Yes")))
                {
                    del.PerformClick();
                    // After the Yes confirmation the list reloads with only the other recording.
                    UiHelp.Pump(() => lv.Items.Count == 1 && lv.Items[0].Text == "软件工程期末串讲");
                }
            }
            // With the admin token set, the remaining recording, which is not 张三's, becomes
            // deletable.
            Common.AdminToken = StandIn.Admin;
            using (MainForm f = UiHelp.Open("直播回放"))
            {
                ListView lv = UiHelp.One<ListView>(f);
                UiHelp.Pump(() => lv.Items.Count == 1);
                lv.Items[0].Selected = true;
                Assert.True(UiHelp.Tool(f, "删除选中").Enabled);
            }
        }
    }

    [Fact]
    public void ModelConfigLoadsAndSaves()
    {
        using (new StandIn())
        {
            Common.AdminToken = StandIn.Admin;
            using (MainForm f = UiHelp.Open("模型配置"))
            {
                PaneModelConfig pane = UiHelp.One<PaneModelConfig>(f);
                // The pane's fields appear only after the config arrives, so the test waits for
                // both numeric fields.
                UiHelp.Pump(() => UiHelp.All<NumericUpDown>(pane).Count() == 2);
                Assert.Equal("qwen3-14b", UiHelp.All<TextBox>(UiHelp.One<TableLayoutPanel>(pane)).First().Text);
                Assert.Equal(new decimal[] { 50, 80 }, UiHelp.All<NumericUpDown>(pane).Select(n => n.Value));
                UiHelp.All<TextBox>(UiHelp.One<TableLayoutPanel>(pane)).First().Text = "qwen3-32b";
                UiHelp.All<NumericUpDown>(pane).First().Value = 95;
                UiHelp.Tool(f, "保存配置").PerformClick();
                // Saving sets the strip's last item to 已保存; the second form must read back the new
                // name and 95, with 80 unchanged.
                UiHelp.Pump(() => UiHelp.All<ToolStrip>(pane).First().Items.Cast<ToolStripItem>().Last().Text == "已保存");
            }
            using (MainForm f = UiHelp.Open("模型配置"))
            {
                PaneModelConfig pane = UiHelp.One<PaneModelConfig>(f);
                UiHelp.Pump(() => UiHelp.All<NumericUpDown>(pane).Count() == 2);
                Assert.Equal("qwen3-32b", UiHelp.All<TextBox>(UiHelp.One<TableLayoutPanel>(pane)).First().Text);
                Assert.Equal(new decimal[] { 95, 80 }, UiHelp.All<NumericUpDown>(pane).Select(n => n.Value));
            }
        }
    }

    /// <summary>
    /// Builds a dialog handler: day index 1 (周一 in the expected card), then period, times, title,
    /// place and teacher, then 保存.
    /// </summary>
    static Action<Form> FillCourse(string title)
    {
        return d =>
        {
            UiHelp.One<ComboBox>(d).SelectedIndex = 1;
            TextBox[] t = UiHelp.All<TextBox>(d).ToArray();   // period, start, end, title, place, teacher
            t[0].Text = "第1-2节"; t[1].Text = "08:00"; t[2].Text = "09:40"; t[3].Text = title; t[4].Text = "A101"; t[5].Text = "张老师";
            UiHelp.Press("保存")(d);
        };
    }

    [Fact]
    public void TimetableAddEditMuteDeleteAndClear()
    {
        using (new StandIn())
        using (MainForm f = UiHelp.Open("课表"))
        {
            PaneTt tt = UiHelp.One<PaneTt>(f);
            Func<string> cards = () => string.Join("|", UiHelp.All<Panel>(tt).Where(p => p.Controls.Count == 2).Select(p => p.Controls[0].Text + "/" + p.Controls[1].Text));
            // Reads PaneTt's private courses list by reflection to get the first course, which
            // ShowCourseDialog, ToggleMute and ConfirmDelete take as argument.
            Func<Dictionary<string, object>> first = () => ((List<Dictionary<string, object>>)typeof(PaneTt).GetField("courses", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tt))[0];
            UiHelp.Pump(() => UiHelp.All<Label>(tt).Any(l => l.Text == "张三 · 共 0 门课"));

            using (UiHelp.Answer(FillCourse("高等数学"))) { UiHelp.Click(f, "添加日程"); UiHelp.Pump(() => cards() == "高等数学/周一 · 第1-2节 · 08:00-09:40 · A101 · 张老师"); }
            using (UiHelp.Answer(FillCourse("线性代数"))) { UiHelp.Call(tt, "ShowCourseDialog", first()); UiHelp.Pump(() => cards().StartsWith("线性代数/")); }
            // Muting with true prefixes the card title with 🔕.
            UiHelp.Call(tt, "ToggleMute", first(), true);
            UiHelp.Pump(() => cards().StartsWith("🔕 线性代数/"));
            using (UiHelp.Answer(UiHelp.Press("OK"))) { UiHelp.Call(tt, "ConfirmDelete", first()); UiHelp.Pump(() => cards() == ""); }

            // A blank title is refused: the second handler closes the error box, and the server's
            // timetable must stay empty.
            using (UiHelp.Answer(FillCourse(" "), UiHelp.Press("OK"))) UiHelp.Click(f, "添加日程");
            Assert.Contains("\"courses\":[]", StandIn.Api(StandIn.Zhang, "/tt/mine"));

            using (UiHelp.Answer(FillCourse("概率论"))) { UiHelp.Click(f, "添加日程"); UiHelp.Pump(() => cards().StartsWith("概率论/")); }
            using (UiHelp.Answer(UiHelp.Press("OK"))) { UiHelp.Click(f, "清空"); UiHelp.Pump(() => cards() == ""); }
        }
    }
}
