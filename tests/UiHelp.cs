/*
 * Drives a WinForms UI from tests. Pump runs the message loop until a condition holds and fails
 * the test on timeout. All walks the control tree, which the button and tool lookups use. Modal
 * dialogs block the calling code, so Answer uses a timer whose ticks fire inside the dialog's own
 * loop to apply queued actions. Parallel runs are off because Application.OpenForms and the
 * message loop are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Test helpers: pump the message loop, find controls, answer modal dialogs.
static class UiHelp
{
    public static void Pump(Func<bool> done, int ms = 15000)
    {
        // The deadline is checked only while done() is false, so a condition already true returns
        // at once without pumping.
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
            // Recursion also enters matching controls, so nested matches are yielded too, each
            // parent before its children.
            foreach (T d in All<T>(c)) yield return d;
        }
    }

    public static T One<T>(Control root) where T : Control { return All<T>(root).First(); }

    public static void Click(Control root, string text)
    {
        // First throws if no button has exactly this text. DoEvents runs messages posted by the
        // click.
        All<Button>(root).First(b => b.Text == text).PerformClick();
        Application.DoEvents();
    }

    public static ToolStripButton Tool(Control root, string text)
    {
        return All<ToolStrip>(root).SelectMany(s => s.Items.OfType<ToolStripButton>()).First(b => b.Text == text);
    }

    public static MainForm Open(string page)
    {
        MainForm f = new MainForm();
        f.Show();
        Click(f, page);
        return f;
    }

    /// <summary>Answers the modal dialogs in the order they open, one answer each.</summary>
    public static IDisposable Answer(params Action<Form>[] answers)
    {
        Queue<Action<Form>> todo = new Queue<Action<Form>>(answers);
        HashSet<Form> seen = new HashSet<Form>();
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            // ToList copies the forms because an answer may close one mid-loop. seen gives each
            // dialog one answer even if it is still open on the next tick. Disposing the returned
            // timer stops it.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.Modal && todo.Count > 0 && seen.Add(f)) todo.Dequeue()(f);
        };
        t.Start();
        return t;
    }

    public static Action<Form> Press(string text)
    {
        return f => All<Button>(f).First(b => b.Text == text).PerformClick();
    }

    public static Action<Form> PickFile(string path)
    {
        // Sets the text of the first editable (DropDown) combo box, then presses Open.
        return f => { All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; Press("Open")(f); };
    }

    public static object Call(object o, string method, params object[] args)
    {
        // Finds only non-public instance methods.
        return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }
}
