using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CounterExplorer.CounterInspector;
using CounterExplorer.reports;
using Microsoft.Reporting.WinForms;
using Xunit;

// The report window (FReport over the ReportViewer stand-in) and Cert (over the iTextSharp stand-in).
// FReport.RenderData asks for a file in a modal dialog, so the PDF tests take its two steps directly:
// LocalReport.Render("PDF", null) and Cert.process.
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
        var file = Path.GetTempFileName();
        try
        {
            byte[] pdf;
            using (var form = new FReport())
                pdf = Report(form, Data(ReportMode.ReportAllDays), new ReportConfig(ReportMode.ReportAllDays, ActionsMode.ActionsDisable, TimeMode.UTCTime)).Render("PDF", null);
            new Cert.Cert().process(new MemoryStream(pdf), file);
            Assert.Equal(pdf, File.ReadAllBytes(file));
            Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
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
