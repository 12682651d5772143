/*
 * Checks Common's shared helpers: server refusals surfacing as exceptions, culture-independent
 * formatting of JSON values, readers that tolerate null or missing keys, and shrinking images to
 * JPEG data URLs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

public class CommonTests
{
    [Fact]
    public void RefusedCallThrowsTheServersErrorText()
    {
        using (new StandIn())
        {
            // A refused call throws a plain Exception whose Message is the server's own error
            // text, here for an empty course title and for the admin endpoint.
            Assert.Equal("课程名称不能为空", Assert.Throws<Exception>(() => Common.StudentPost("/tt/course/add", new Dictionary<string, object> { { "title", "" } })).Message);
            Assert.Equal("管理员令牌无效", Assert.Throws<Exception>(() => Common.Get("/admin/model-config")).Message);
        }
    }

    [Fact]
    public void JsonValuesReadTheSameInEveryCulture()
    {
        CultureInfo old = Thread.CurrentThread.CurrentCulture;
        // de-DE writes decimals with a comma, so 1.5m coming back as "1.5" shows Str does not use
        // the thread culture.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("True", Common.Str(true));
            Assert.Equal("1.5", Common.Str(1.5m));
            Assert.Equal("", Common.Str(null));
            Assert.Equal("", Common.GetStr(null, "k"));
            Assert.Empty(Common.GetArr(new Dictionary<string, object>(), "list"));
            Assert.Equal("pc / android", Common.ClientsText(new object[] { "pc", "android" }));
        }
        finally { Thread.CurrentThread.CurrentCulture = old; }
    }

    [Fact]
    public void ImagesAreScaledDownToMaxSideAsJpeg()
    {
        // Each case is width, height, expected width, expected height: 2000×1000 scaled by
        // 1280/2000 = 0.64 gives 1280×640, while 300×200 is within 1280 and keeps its size.
        foreach (int[] c in new[] { new[] { 2000, 1000, 1280, 640 }, new[] { 300, 200, 300, 200 } })
            using (Bitmap b = new Bitmap(c[0], c[1]))
            {
                string url = Common.ImageToDataUrl(b, 1280, 85);
                Assert.StartsWith("data:image/jpeg;base64,", url);
                // 23 is the length of "data:image/jpeg;base64,", leaving only the base64 payload
                // to decode.
                using (Image back = Image.FromStream(new MemoryStream(Convert.FromBase64String(url.Substring(23)))))
                    Assert.Equal(new Size(c[2], c[3]), back.Size);
            }
    }
}
