using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CounterExplorer.CounterInspector;
using CounterExplorer.InspectorParameters;
using CounterExplorer.MainExplorer.ProjectDescription;
using CounterExplorer.ModbusParameter;
using CounterExplorer.reports;
using MeterStandIn;
using Microsoft.Reporting.WinForms;
using Xunit;

// The report window (FReport over the ReportViewer stand-in) and Cert (over the iTextSharp stand-in);
// the day archives that ReportCreator reads from the meter stand-in; the saved report.
public class ReportTests
{
    static CReportData Data(ReportMode mode)
    {
        var rd = new CReportData(mode);
        rd.MainDatas = new List<CMainData> { new CMainData("Серийный номер счетчика", "20073") };
        // One day record is built from a fixed register array. The hour archive reuses the same
        // list, so every report mode has rows in both sections.
        rd.DaysArchive = new List<CArchiveDayRecord> { new CArchiveDayRecord(new ushort[] { 0, 2024, 4 << 8 | 1, 10 << 8, 1000, 0, 215, 1000, 0, 5, 0, 0, 5, 0, 0, 0, 0 }, TimeMode.UTCTime, 0) };
        rd.HoursArchive = rd.DaysArchive;
        return rd;
    }

    /// <summary>
    /// SetConsolidatedData fills the form's only ReportViewer. The test then reads the parameters
    /// and data sources from that viewer's LocalReport.
    /// </summary>
    static LocalReport Report(FReport form, CReportData rd, ReportConfig rc)
    {
        form.SetConsolidatedData(rd, rc);
        return form.Controls.OfType<ReportViewer>().Single().LocalReport;
    }

    static string Param(LocalReport report, string name) => report.GetParameters()[name].Values[0];

    static string Check(string file)
    {
        string message;
        // Only the out message is returned; the method's own return value is discarded.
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
            // The events set is the last of the eight sources. Data never sets Actions, so the
            // single row checked by Assert.Same must be one that SetConsolidatedData placed in
            // rd's own Actions list.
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
            // Version 87 is just under 88, the limit in the test name. With it the hours, days and
            // events sections are all switched off, and the events source is empty.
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
                // RenderData opens a modal Save As dialog. Ui.Answer finds that dialog on a timer
                // while RenderData blocks, and fills it in.
                Ui.Answer(f => f.Text == "Save As", dialog =>
                {
                    // The file name goes into the one editable ComboBox whose type is exactly
                    // ComboBox, not a subclass.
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

    /// <summary>
    /// The finish callback without arguments sets done but leaves report null, so a run that ends
    /// without a report fails the assert instead of waiting the full 60 seconds.
    /// </summary>
    static List<CArchiveDayRecord> Days(CDataMedia media, ReportMode mode, DateTime date1, DateTime date2, HashSet<ReportMode> set = null)
    {
        CReportData report = null;
        var done = new ManualResetEventSlim();
        new ReportCreator(media, s => { }, () => done.Set(), (rd, rc) => { report = rd; done.Set(); }, new CInspectorParameters(), true)
            .StartReport(mode, date1, date2, "", ActionsMode.ActionsDisable, "", "", "", TimeMode.UTCTime, set);
        Assert.True(done.Wait(60000) && report != null, "report did not finish");
        return report.DaysArchive;
    }

    [Fact]
    public void DayReportsHaveEveryDayOfTheMonthsTheyCover()
    {
        using (var meter = new MeterServer())
        {
            meter.Start();
            using (var media = new CDataMedia(new CMediaOverIP(new CMediaOverIP.CMediaOverIPOptions { Port = meter.Port.ToString(), SocketTimeout = "300" }), 1, e => { }))
            {
                // The meter's clock (unlocked by its password 0) is set to 20.03.2026 12:00 UTC.
                var list = new CParametersList();
                // The password register is written before the clock register, in the same list.
                // The values below are in the same order: two zero words, then seconds, minutes,
                // hours, day, month and year.
                list.AddWriteHoldingRegister("", 11, 2, "Пароль");
                list.AddWriteHoldingRegister("", 104, 6, "Время");
                var done = new ManualResetEventSlim();
                media.WriteItems(1, list.Items, new[] { new ushort[2], new ushort[] { 0, 0, 12, 20, 3, 2026 } }, o => done.Set());
                Assert.True(done.Wait(15000));

                // From 15 January to 10 March 2026 there are 17 days in January, 28 in February
                // and 10 in March.
                Assert.Equal(17 + 28 + 10, Days(media, ReportMode.ReportByPeriod, new DateTime(2026, 1, 15), new DateTime(2026, 3, 10)).Count);
                // The plots' read of all days has no start date.
                var days = Days(media, ReportMode.ReadByMask, default(DateTime), default(DateTime), new HashSet<ReportMode> { ReportMode.ReportAllDays });
                // With no dates, every day from 1 January up to the meter's date is returned: 31
                // days in January, 28 in February and 20 in March.
                Assert.Equal(31 + 28 + 20, days.Count);
                Assert.StartsWith("01.01.26", days[0].Date);
                Assert.StartsWith("Суточный архив за 1 число самый ранний", media.ModbusParameters[0].Description);
            }
        }
    }

    [Fact]
    public void ReportPeriodsKeepToTheMeterArchive()
    {
        var allDays = new ReportConfig(ReportMode.ReportAllDays, ActionsMode.ActionsDisable, TimeMode.UTCTime) { CounterDateTime = new DateTime(2026, 4, 30) };
        // A meter date of 30 April gives February 1 as the start, so the report covers three
        // months, February to April.
        Assert.Equal(new DateTime(2026, 2, 1), allDays.Date1);
        // In March the meter keeps January to March: November is not there.
        var november = new ReportConfig(ReportMode.ReportByMonth, ActionsMode.ActionsDisable, TimeMode.UTCTime, 11) { CounterDateTime = new DateTime(2026, 3, 10) };
        // -1 marks a month that is not in the meter archive.
        Assert.Equal(-1, november.ArchiveMonth);
    }

    [Fact]
    public void ReportIsSavedWithItsEvents()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CounterInspector");
        Directory.CreateDirectory(dir);
        // Old report files are removed first, so the Single call below finds only the file this
        // test wrote.
        foreach (var f in Directory.GetFiles(dir, "reportData_*.xml")) File.Delete(f);
        var rd = Data(ReportMode.Consolidated);
        rd.Actions = new List<CEventData> { new CEventData("1", "01.04.2024 10:00", "Батарея подключена") };
        rd.Save();
        var xml = File.ReadAllText(Directory.GetFiles(dir, "reportData_*.xml").Single());
        Assert.Contains("<Value>Батарея подключена</Value>", xml);
        // The date given as "01.04.2024 10:00" is saved with a two-digit year.
        Assert.Contains("<_Date>01.04.24 10:00</_Date>", xml);
    }
}
