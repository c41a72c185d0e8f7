using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CounterExplorer;
using Xunit;

/// <summary>J1: the program opens through its entry point, as a user starts it, and writes its log.</summary>
public class ProgramTests
{
    [Fact]
    public void MainOpensTheWindowWithItsTabsAndWritesTheLog()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CounterInspector");
        // A new installation has no settings file and starts on COM1.
        File.Delete(Path.Combine(folder, "inspectorProperties.xml"));
        File.Delete(Path.Combine(folder, "inspector.log"));
        var listeners = Trace.Listeners.Cast<TraceListener>().ToList();
        int tabs = 0;
        try
        {
            Ui.Answer(f => f is MainForm && f.Visible, main =>
            {
                tabs = ((TabControl)main.Controls.Find("tabControl", true).Single()).TabPages.Count;
                main.Close();
            }, () => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
        }
        finally
        {
            foreach (var added in Trace.Listeners.Cast<TraceListener>().Except(listeners).ToList())
            {
                Trace.Listeners.Remove(added);
                added.Close();
            }
        }
        Assert.Equal(4, tabs);
        Assert.Contains("Программа запущена, связь: COM1", File.ReadAllText(Path.Combine(folder, "inspector.log")));
    }
}
