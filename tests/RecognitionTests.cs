/*
 * Runs PaneTt's recognition end to end. A full-screen form shows two course lines for the
 * screenshot button. A blank picked image shows that an upload with no readable lines keeps
 * earlier courses. Both waits use the longer 60000 ms limit.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// 课表 recognition: PaneTt's screenshot and picked images, read by the stand-in server's tesseract.
public class RecognitionTests
{
    /// <summary>
    /// Joins all label texts so the summary line and the course cards are searched together.
    /// </summary>
    static string Cards(PaneTt tt) { return string.Join("|", UiHelp.All<Label>(tt).Select(l => l.Text)); }

    [Fact]
    public void ScreenshotOfTwoCourseLinesGivesBothCourses()
    {
        using (new StandIn())
        using (MainForm f = UiHelp.Open("课表"))
        using (Form shown = new Form { BackColor = Color.White, TopMost = true, StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.Bounds })
        {
            PaneTt tt = UiHelp.One<PaneTt>(f);
            Font font = new Font("WenQuanYi Micro Hei", 24f);
            // Both lines give day, period, times, title, place and teacher, 100 px apart on a
            // white, top-most, screen-sized form, so the capture shows only them.
            shown.Controls.Add(new Label { Text = "周一 第1-2节 08:00-09:40 高等数学 A101 张老师", Font = font, ForeColor = Color.Black, AutoSize = true, Location = new Point(60, 200) });
            shown.Controls.Add(new Label { Text = "周三 第3-4节 10:00-11:40 大学英语 B203 李老师", Font = font, ForeColor = Color.Black, AutoSize = true, Location = new Point(60, 300) });
            shown.Show();
            UiHelp.Click(tt, "截屏识课");
            // The summary counts courses and captures: two lines read from one screenshot give 2
            // courses and 1 image.
            UiHelp.Pump(() => Cards(tt).Contains("已识别 2 门课（1 张截图）"), 60000);
            Assert.Contains("周一 · 第1-2节 · 08:00-09:40", Cards(tt));
            Assert.Contains("周三 · 第3-4节 · 10:00-11:40", Cards(tt));
        }
    }

    [Fact]
    public void ImagesWithoutCourseLinesLeaveTheEarlierCourses()
    {
        string blank = Path.GetTempFileName() + ".png";
        using (Bitmap b = new Bitmap(300, 200))
        {
            // Cleared to white so the image holds no text for recognition to find.
            using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.White);
            b.Save(blank, ImageFormat.Png);
        }
        using (new StandIn())
        {
            // A day-5 course is added as 张三 before the page opens; it must show as 周五 and survive
            // the upload.
            StandIn.Api(StandIn.Zhang, "/tt/course/add", "{\"title\":\"体育\",\"day\":5}");
            using (MainForm f = UiHelp.Open("课表"))
            using (UiHelp.Answer(UiHelp.PickFile(blank)))
            {
                PaneTt tt = UiHelp.One<PaneTt>(f);
                UiHelp.Pump(() => Cards(tt).Contains("共 1 门课"));
                UiHelp.Click(tt, "上传课表图");
                // The blank image adds nothing, so the count stays at the one earlier course.
                UiHelp.Pump(() => Cards(tt).Contains("已识别 1 门课（1 张截图）"), 60000);
                Assert.Contains("体育|周五", Cards(tt));
            }
            // An image tesseract cannot read: the error says so, and even append=false keeps the courses.
            Dictionary<string, object> r = Common.StudentPost("/tt/upload", new Dictionary<string, object> { { "images", new[] { "data:image/png;base64,AAAA" } }, { "append", false } });
            // The error text names the recognizer, and the single earlier course is still
            // returned.
            Assert.Contains("tesseract", Common.GetStr(r, "error"));
            Assert.Single(Common.GetArr(r, "courses"));
        }
    }
}
