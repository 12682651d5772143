/*
 * Drives MainForm's 消息 page end to end: each test opens a StandIn scope, has 李四 act through
 * StandIn.Api, then starts the client as 张三 and pumps the UI until the expected text appears. The
 * helpers read the page through its control tree. The first child of PaneMessage holds the message
 * rows, and the third carries the new-message notice. Anything 张三 must find at startup, such as
 * 李四's event poll, a private message or a block, is done before StandIn.Client() is called.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The 消息 page as MainForm joins it: 张三 in the client, 李四 straight through the protocol.
public class ChatTests
{
    static PaneMessage Chat(Form f) { return UiHelp.One<PaneMessage>(f); }
    /// <summary>
    /// Joins every label under the rows' container in tree order, so a group message reads as its
    /// header then its text, e.g. "李四 · 软件工程|李四来了"; assertions search this string with Contains.
    /// </summary>
    static string Shown(Form f) { return string.Join("|", UiHelp.All<Label>(Chat(f).Controls[0]).Select(l => l.Text)); }
    static TextBox Input(Form f) { return UiHelp.One<TextBox>(Chat(f)); }
    static void Type(Form f, string text) { Input(f).Text = text; UiHelp.Click(Chat(f), "发送"); }
    /// <summary>
    /// Calls the server as 李四; a json body makes it a post, and the response text is returned so
    /// tests can search it.
    /// </summary>
    static string Li(string path, string json = null) { return StandIn.Api(StandIn.Li, path, json); }

    static void Open(Form f, string conv)
    {
        ListBox lb = UiHelp.One<ListBox>(f);
        // The conversation list fills after the client loads, so this waits until an item whose
        // ToString equals conv is present; without the wait FindIndex would give -1.
        UiHelp.Pump(() => lb.Items.Cast<object>().Any(i => i.ToString() == conv));
        lb.SelectedIndex = lb.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == conv);
    }

    [Fact]
    public void GroupMessagesShowInOpenGroupChatOnly()
    {
        using (new StandIn())
        {
            Li("/events?since=0&client=android&os=Android");
            Li("/send", "{\"kind\":\"p2p\",\"to\":\"张三\",\"text\":\"私聊\"}");
            using (MainForm f = StandIn.Client())
            {
                // Sent with Enter, the box stays empty for the next message: no placeholder in it.
                Input(f).Focus();
                Input(f).Text = "大家好";
                // OnKeyDown is invoked by reflection, so the Return path runs without a real
                // keyboard; the box must already be empty right after this call, before any
                // pumping.
                UiHelp.Call(Input(f), "OnKeyDown", new KeyEventArgs(Keys.Return));
                Assert.Equal("", Input(f).Text);
                UiHelp.Pump(() => Shown(f).Contains("大家好"));
                Li("/send", "{\"kind\":\"group\",\"text\":\"李四来了\"}");
                UiHelp.Pump(() => Shown(f).Contains("李四 · 软件工程|李四来了"));
                Open(f, "李四");
                UiHelp.Pump(() => Shown(f).Contains("私聊"));
                Li("/send", "{\"kind\":\"group\",\"text\":\"第二条\"}");
                // A group message arriving while the private chat is open is announced in the
                // page's third child instead of being added to the rows.
                UiHelp.Pump(() => Chat(f).Controls[2].Text == "收到 李四 的新消息");
                Assert.DoesNotContain("第二条", Shown(f));
            }
        }
    }

    [Fact]
    public void PeerHistoryLoadsAndOwnMessageTurnsRead()
    {
        using (new StandIn())
        {
            Li("/events?since=0&client=android&os=Android");
            Li("/send", "{\"kind\":\"p2p\",\"to\":\"张三\",\"text\":\"在吗\"}");
            using (MainForm f = StandIn.Client())
            {
                // Left for the room before 李四's history is in: it does not land in the room.
                Open(f, "李四");
                // Switching away at once leaves the p2p history request outstanding; its reply
                // must not be drawn into the room now shown.
                Open(f, "# 计科学习群");
                // 李四's own view of the history shows the message as read once 张三's client has
                // opened that chat; each poll is a fresh request as 李四.
                UiHelp.Pump(() => Li("/history?kind=p2p&peer=" + Uri.EscapeDataString("张三")).Contains("\"read\":true"));
                // A further 500 ms of pumping gives a late history reply time to be handled before
                // the room is checked.
                DateTime settle = DateTime.Now.AddMilliseconds(500);
                UiHelp.Pump(() => DateTime.Now > settle);
                Assert.DoesNotContain("在吗", Shown(f));

                Open(f, "李四");
                UiHelp.Pump(() => Shown(f).Contains("在吗"));
                Type(f, "在的");
                UiHelp.Pump(() => Shown(f).Contains("在的") && Shown(f).Contains("未读"));
                // Keeps the first rendered row so the re-render can be checked for disposing it.
                Control row = Chat(f).Controls[0].Controls[0];
                // 李四 reading the history marks 张三's reply as read on the server; the client must
                // then redraw it as 已读.
                Li("/history?kind=p2p&peer=" + Uri.EscapeDataString("张三"));
                UiHelp.Pump(() => Shown(f).Contains("已读") && !Shown(f).Contains("未读"));
                Assert.True(row.IsDisposed);   // a re-render frees the rows it replaces
            }
        }
    }

    [Fact]
    public void RoomMessageReachesAnotherMember()
    {
        using (new StandIn())
        using (MainForm f = StandIn.Client())
        {
            Open(f, "# 计科学习群");
            Li("/room/send", "{\"roomId\":\"r1\",\"text\":\"组会改到周五\"}");
            UiHelp.Pump(() => Shown(f).Contains("组会改到周五"));
        }
    }

    // 3 s of 16-bit 8 kHz mono silence, with an odd-sized chunk before the data that must be skipped.
    static byte[] Wav()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms, Encoding.ASCII);
        // The RIFF size counts everything after its own field: WAVE 4, fmt chunk 8 + 16, note
        // chunk 8 + 4, data header 8, i.e. 48, plus the 48000 sample bytes.
        w.Write("RIFF".ToCharArray()); w.Write(48000 + 48); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        // The note chunk declares 3 bytes but 4 follow, the extra one being RIFF's pad to an even
        // size; a reader skipping only 3 lands one byte short of the data header.
        w.Write("note".ToCharArray()); w.Write(3); w.Write(new byte[4]);
        // 48000 bytes / 16000 bytes per second (8000 Hz × 2 bytes) = 3 s, the duration the voice
        // mark must show as 3″.
        w.Write("data".ToCharArray()); w.Write(48000); w.Write(new byte[48000]);
        return ms.ToArray();
    }

    [Fact]
    public void ImageAndVoiceShowAsTheirMarks()
    {
        string png = Path.GetTempFileName() + ".png", wav = Path.GetTempFileName() + ".wav";
        using (Bitmap b = new Bitmap(40, 30)) b.Save(png, ImageFormat.Png);
        File.WriteAllBytes(wav, Wav());
        using (new StandIn())
        using (MainForm f = StandIn.Client())
        {
            // An image goes to the chat it was sent from, though the user switches during its upload.
            Open(f, "群聊");
            Chat(f).SendImage(Common.FileToDataUrl(png, 1280, 85));
            Open(f, "# 计科学习群");
            // Success is read from the server's group history, not from the room now on screen.
            UiHelp.Pump(() => Li("/history?kind=group").Contains("\"msgType\":\"image\""));

            using (UiHelp.Answer(UiHelp.PickFile(png))) { UiHelp.Click(Chat(f), "🖼"); UiHelp.Pump(() => Shown(f).Contains("[图片]")); }
            using (UiHelp.Answer(UiHelp.PickFile(wav))) { UiHelp.Click(Chat(f), "🎤"); UiHelp.Pump(() => Shown(f).Contains("🎤 3″")); }
        }
    }

    [Fact]
    public void BlockingShowsAndRefusesPeerSends()
    {
        using (new StandIn())
        {
            Li("/events?since=0&client=android&os=Android");
            // 李四 blocks 张三 before the client starts, so the block is in place when the chat opens.
            Li("/block", "{\"peer\":\"张三\"}");
            using (MainForm f = StandIn.Client())
            {
                Open(f, "李四");
                UiHelp.Pump(() => UiHelp.All<Label>(Chat(f)).Any(l => l.Text == "软件工程 · 对方已将你屏蔽"));
                Type(f, "为什么");
                // A refused send leaves the typed text in the box.
                UiHelp.Pump(() => Input(f).Text == "为什么");
                UiHelp.Click(Chat(f), "拉黑");
                UiHelp.Pump(() => UiHelp.All<Button>(Chat(f)).Any(b => b.Text == "解除拉黑"));
                Assert.Contains("\"blockedByMe\":true", StandIn.Api(StandIn.Zhang, "/block/status?peer=" + Uri.EscapeDataString("李四")));
            }
        }
    }
}
