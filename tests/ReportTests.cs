using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CounterExplorer.CounterInspector;
using CounterExplorer.reports;
using Microsoft.Reporting.WinForms;
using Xunit;

// The report window (FReport over the ReportViewer stand-in) and Cert (over the iTextSharp stand-in).
public class ReportTests
{
    static CReportData Data(ReportMode mode)
    {
        var rd = new CReportData(mode);
        rd.MainDatas = new List<CMainData> { new CMainData("Серийный номер счетчика", "20073") };
        rd.DaysArchive = new List<CArchiveDayRecord> { new CArchiveDayRecord(new ushort[] { 0, 2024, 4 << 8 | 1, 10 << 8, 1000, 0, 215, 1000, 0, 5, 0, 0, 5, 0, 0, 0, 0 }, TimeMode.UTCTime, 0) };
        rd.HoursArchive = rd.DaysArchive;
        return rd;
    }

    static LocalReport Report(FReport form, CReportData rd, ReportConfig rc)
    {
        form.SetConsolidatedData(rd, rc);
        return form.Controls.OfType<ReportViewer>().Single().LocalReport;
    }

    static string Param(LocalReport report, string name) => report.GetParameters()[name].Values[0];

    static string Check(string file)
    {
        string message;
        new Cert.Cert().Check(file, out message);
        return message;
    }

    [Fact]
    public void ConsolidatedReportGetsEveryDataSetAndABlankEventRow()
    {
        var rd = Data(ReportMode.Consolidated);
        using (var form = new FReport())
        {
            var report = Report(form, rd, new ReportConfig(ReportMode.Consolidated, ActionsMode.ActionsArchive, TimeMode.UTCTime) { Version = 130 });
            Assert.Equal(new[] { "DataSetMain", "DataSetMonth", "DataSetMonthSumm", "DataSetDays", "DataSetDaysSumm", "DataSetHours", "DataSetHoursSumm", "DataSetEvents" },
                report.DataSources.Select(d => d.Name));
            Assert.Equal("Сводный отчет", Param(report, "Title"));
            Assert.All(new[] { "ShowMonthData", "ShowDaysData", "ShowHoursData", "ShowActions" }, p => Assert.Equal("true", Param(report, p)));
            var events = (IList)report.DataSources.Last().Value;
            Assert.Single(events);
            Assert.Same(rd.Actions[0], events[0]);
        }
    }

    [Fact]
    public void HourReportBelowVersion88HidesHoursAndHasNoEvents()
    {
        using (var form = new FReport())
        {
            var report = Report(form, Data(ReportMode.HourReportByDay), new ReportConfig(ReportMode.HourReportByDay, ActionsMode.ActionsArchive, TimeMode.UTCTime) { Version = 87 });
            Assert.Equal("Почасовой отчет", Param(report, "Title"));
            Assert.Equal("false", Param(report, "ShowHoursData"));
            Assert.Equal("false", Param(report, "ShowDaysData"));
            Assert.Equal("false", Param(report, "ShowActions"));
            Assert.Empty((IList)report.DataSources.Last().Value);
        }
    }

    [Fact]
    public void RenderedReportIsSavedAsUnsignedPdf()
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        try
        {
            using (var form = new FReport())
            {
                var rd = Data(ReportMode.ReportAllDays);
                var rc = new ReportConfig(ReportMode.ReportAllDays, ActionsMode.ActionsDisable, TimeMode.UTCTime);
                Report(form, rd, rc);
                Ui.Answer(f => f.Text == "Save As", dialog =>
                {
                    dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                }, () =>
                {
                    // Mono cannot open the saved file with a viewer.
                    try { form.RenderData(rd, rc); } catch (Win32Exception) { }
                });
            }
            Assert.True(File.Exists(file));
            Assert.Equal("Электронная цифровая подпись отсутствует", Check(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void CheckOfAFileThatIsNoPdfReportsAnError()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "not a report");
            Assert.Equal("Ошибка проверки электронной цифровой подписи", Check(file));
        }
        finally { File.Delete(file); }
    }
}
