using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Test helpers: pump the message loop, find controls, answer modal dialogs.
static class UiHelp
{
    public static void Pump(Func<bool> done, int ms = 15000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out waiting for the UI");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T) yield return (T)c;
            foreach (T d in All<T>(c)) yield return d;
        }
    }

    public static T One<T>(Control root) where T : Control { return All<T>(root).First(); }

    public static void Click(Control root, string text)
    {
        All<Button>(root).First(b => b.Text == text).PerformClick();
        Application.DoEvents();
    }
}
