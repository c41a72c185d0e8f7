using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>What the window tests share: pumping messages until a result shows, answering modal windows.</summary>
static class Ui
{
    internal static void Pump(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs open, which shows a modal window; a timer hands the first open form that matches to answer.</summary>
    internal static void Answer(Func<Form, bool> match, Action<Form> answer, Action open)
    {
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (form == null) return;
                timer.Stop();
                answer(form);
            };
            timer.Start();
            open();
        }
    }

    /// <summary>Runs open, presses OK on the message box it shows and returns that box's caption.</summary>
    internal static string AnswerMessageBox(Action open)
    {
        string caption = null;
        Answer(f => f.GetType().Name.Contains("MessageBox"), box =>
        {
            caption = box.Text;
            box.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
        }, open);
        return caption;
    }
}
