/*
 * Builds MainForm from Common's static settings alone, with no StandIn server, and checks the
 * title, the start page and that each navigation button shows its own pane and hides the others. A
 * second form built with an empty AdminToken must lack the 模型配置 button.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void StartsOnTheGroupChatAndSwitchesEveryPage()
    {
        // These statics are read when MainForm is built, so they are set first; the admin token is
        // what adds the 模型配置 page.
        Common.BaseUrl = "http://127.0.0.1:9"; Common.MeName = "张三"; Common.AdminToken = "a";
        using (MainForm f = new MainForm())
        {
            f.Show();
            Assert.Equal("校园墙 · 张三", f.Text);
            Assert.True(UiHelp.One<PaneMessage>(f).Visible);
            Assert.Contains(UiHelp.All<Label>(f), l => l.Text == "群聊");
            UiHelp.Click(f, "课表"); Assert.True(UiHelp.One<PaneTt>(f).Visible);
            UiHelp.Click(f, "在线"); Assert.True(UiHelp.One<PaneOnline>(f).Visible);
            UiHelp.Click(f, "直播回放"); Assert.True(UiHelp.One<PaneLive>(f).Visible);
            UiHelp.Click(f, "模型配置"); Assert.True(UiHelp.One<PaneModelConfig>(f).Visible);
            UiHelp.Click(f, "服务"); Assert.True(UiHelp.One<PaneServices>(f).Visible);
            Assert.False(UiHelp.One<PaneTt>(f).Visible);
            UiHelp.Click(f, "消息"); Assert.True(UiHelp.One<PaneMessage>(f).Visible);
        }
        // Cleared before the second form is built, as the button set is fixed at construction.
        Common.AdminToken = "";
        using (MainForm f = new MainForm())
            Assert.DoesNotContain(UiHelp.All<Button>(f), b => b.Text == "模型配置");
    }
}
