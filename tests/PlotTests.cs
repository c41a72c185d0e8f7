using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CounterExplorer;
using CounterExplorer.InspectorParameters;
using ScottPlot;
using ScottPlot.Plottable;
using Xunit;

/// <summary>
/// The plot window (J16, J18) and the test archive (J20): PlotForm as the main window opens it, over
/// the archive DB that Archive.Test fills for meter 20073, with the window's messages pumped.
/// </summary>
public class PlotTests : IDisposable
{
    const string Sn = "20073";
    readonly CInspectorParameters parameters = new CInspectorParameters { LastPlotSn = Sn, VisibleGroups = "Volume,Flow,T,P", VisiblePeriods = "day" };
    PlotForm form;

    public PlotTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The program makes this folder at start (log, settings); the DB goes beside them.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CounterInspector"));
        // GetSns makes the tables in a new DB; each test then starts from a fresh test archive.
        Archive.GetSns();
        Archive.DeleteData(Sn, new[] { "month", "day", "hour" });
        Archive.Test();
    }

    public void Dispose()
    {
        if (form != null && !form.IsDisposed) form.Close();
    }

    void Open()
    {
        form = new PlotForm(parameters, set => { });
        form.Init();
        form.Show();
        WaitLoaded();
    }

    void WaitLoaded()
    {
        var end = DateTime.Now.AddSeconds(30);
        while (Get<bool>("IsUpdatedSn") || Get<bool>("IsUpdatedPlots") || Get<FormsPlot[]>("FormsPlots") == null)
        {
            Assert.True(DateTime.Now < end, "plots did not load");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    T Get<T>(string field) => (T)typeof(PlotForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

    T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    Dictionary<string, List<ScatterPlot>> Series(FormsPlot plot) => Get<Dictionary<FormsPlot, Dictionary<string, List<ScatterPlot>>>>("ScatterPlots")[plot];

    static void Raise(Control control, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });

    [Fact]
    public void TestArchivePutsMeterRowsInDatabase()
    {
        Assert.Contains(Sn, Archive.GetSns());
        var volume = Archive.GetData(Sn).Single(d => d.Name == "Volume").ScatterDatas;
        Assert.Equal(10, volume.First(s => s.Period == "month").X.Length);
        // Jittered records near a day or hour boundary can fall into one slot and replace one
        // another, the more the closer the test runs to that boundary.
        Assert.InRange(volume.First(s => s.Period == "day").X.Length, 150, 300);
        Assert.InRange(volume.First(s => s.Period == "hour").X.Length, 3600, 7200);
        // A report whose main data has no serial number is not saved.
        var sns = Archive.GetSns();
        Archive.SaveReportDataToDB(new CounterExplorer.CounterInspector.CReportData(CounterExplorer.CounterInspector.ReportMode.ReportAllDays));
        Assert.Equal(sns, Archive.GetSns());
    }

    [Fact]
    public void PlotWindowListsMetersAndPlotsTheirArchiveWithHoverTooltip()
    {
        Open();
        var sns = Find<ComboBox>("cbSns");
        Assert.Contains(Sn, sns.Items.Cast<string>());
        Assert.Equal(Sn, sns.Text);
        var plots = Get<FormsPlot[]>("FormsPlots");
        Assert.Equal(new[] { "plotVolume", "plotFlow", "plotT", "plotP" }, plots.Select(p => p.Name));
        var volume = Series(plots[0]);
        Assert.All(volume["day"], s => Assert.True(s.IsVisible && s.Xs.Length == Archive.GetData(Sn)[0].ScatterDatas.First(d => d.Period == "day").X.Length));
        Assert.All(volume["hour"].Concat(volume["month"]), s => Assert.False(s.IsVisible));
        Assert.True(parameters.XMax > parameters.XMin);

        Raise(plots[0], "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, plots[0].Width / 2, plots[0].Height / 2, 0));
        var tip = Get<Dictionary<FormsPlot, TooltipX>>("Tolltips")[plots[0]];
        Assert.True(tip.IsVisible);
        var shown = volume["day"].Single(s => tip.Label.StartsWith(s.Label + "\n"));
        Assert.Contains(tip.X, shown.Xs);
        Assert.EndsWith(DateTime.FromOADate(tip.X).ToString("dd.MM.yyyy HH:mm"), tip.Label);
    }

    [Fact]
    public void ZoomKeepsAllPlotsInStep()
    {
        Open();
        var plots = Get<FormsPlot[]>("FormsPlots");
        var before = plots[1].Plot.GetAxisLimits();
        Raise(plots[0], "OnMouseWheel", new HandledMouseEventArgs(MouseButtons.None, 0, plots[0].Width / 2, plots[0].Height / 2, 240));
        var zoomed = plots[0].Plot.GetAxisLimits();
        Assert.True(zoomed.XMax - zoomed.XMin < before.XMax - before.XMin);
        Assert.All(plots, p => Assert.Equal((zoomed.XMin, zoomed.XMax), (p.Plot.GetAxisLimits().XMin, p.Plot.GetAxisLimits().XMax)));
        // The window is kept so the next opening shows the same range.
        Assert.Equal((zoomed.XMin, zoomed.XMax), (parameters.XMin, parameters.XMax));
    }

    [Fact]
    public void LoadThatFailsLeavesLaterLoadsWorking()
    {
        Open();
        // A DB without the hour table: the period dates still read, the plot data do not.
        var db = (string)typeof(Archive).GetMethod("DataBaseFileName", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + db))
        {
            connection.Open();
            using (var drop = new System.Data.SQLite.SQLiteCommand("DROP TABLE hour", connection)) drop.ExecuteNonQuery();
        }
        var update = typeof(PlotForm).GetMethod("UpdatePlots", BindingFlags.Instance | BindingFlags.NonPublic);
        update.Invoke(form, null);
        Ui.Pump(() => Get<FormsPlot[]>("FormsPlots") == null);
        Archive.GetSns();
        update.Invoke(form, null);
        WaitLoaded();
        Assert.Equal(4, Get<FormsPlot[]>("FormsPlots").Length);
    }

    [Fact]
    public void DeleteRemovesShownPeriodsOfTheMeterAndReloads()
    {
        Open();
        Assert.Equal("Удаление данных", Ui.AnswerMessageBox(() => Find<Button>("btnDeleteData").PerformClick()));
        WaitLoaded();
        Assert.Empty(Archive.GetDates(Sn, "day"));
        Assert.NotEmpty(Archive.GetDates(Sn, "hour"));
        Assert.NotEmpty(Archive.GetDates(Sn, "month"));
        Assert.All(Get<FormsPlot[]>("FormsPlots"), p => Assert.False(Series(p).ContainsKey("day")));
    }
}
