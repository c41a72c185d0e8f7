/*
 * Shows an RDLC report in a ReportViewer and saves it as a PDF. SetConsolidatedData switches the
 * viewer to the embedded ReportC layout, sets its title and section-visibility parameters, and
 * binds each archive list of the report data to a named dataset. RenderData renders whatever
 * report the viewer holds, so it must follow that call. The section flags depend on the configured
 * report mode and, for hours and F5329, on the device version. RenderData asks for a save path,
 * hands the rendered PDF and the path to cert.process, and then starts the saved file.
 */
using System;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;

namespace CounterExplorer.reports
{
    public partial class FReport : Form
    {
        public FReport()
        {
            InitializeComponent();
        }

        private void FReport_Load(object sender, EventArgs e)
        {
            reportViewer1.RefreshReport();
        }

        public void SetConsolidatedData(CounterInspector.CReportData rd, CounterInspector.ReportConfig reportConfig)
        {
            // Discards the designer-assigned report, so the layout and data sources set here
            // replace it.
            reportViewer1.Reset();
            reportViewer1.ProcessingMode = ProcessingMode.Local;
            reportViewer1.LocalReport.ReportEmbeddedResource = "CounterExplorer.reports.ReportC.rdlc";
            // The three hour modes give "Почасовой", ReportByYear gives "Помесячный", Consolidated
            // gives "Сводный", and every other mode gives "Посуточный". The title parameter
            // appends " отчет".
            var ReportType = (rd.Mode == CounterInspector.ReportMode.HourReportByDay) || (rd.Mode == CounterInspector.ReportMode.HourReportByMonth || rd.Mode == CounterInspector.ReportMode.HourReportByPeriod) ? "Почасовой" : ((rd.Mode == CounterInspector.ReportMode.ReportByYear) ? "Помесячный" : (rd.Mode == CounterInspector.ReportMode.Consolidated) ? "Сводный" : "Посуточный");
            reportViewer1.LocalReport.SetParameters(new ReportParameter("Title", ReportType + " отчет"));
            // Title and IsConsolidated come from rd.Mode, while the section flags below come from
            // reportConfig.ReportMode.
            reportViewer1.LocalReport.SetParameters(new ReportParameter("IsConsolidated", rd.Mode == CounterInspector.ReportMode.Consolidated ? "true" : "false"));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetMain", rd.MainDatas));
            bool ShowMonthData = reportConfig.ReportMode == CounterInspector.ReportMode.Consolidated || reportConfig.ReportMode == CounterInspector.ReportMode.ReportByYear;
            if (!ShowMonthData)
                if (reportConfig.ReportMode == CounterInspector.ReportMode.Consolidated)
                    ShowMonthData = true;
            reportViewer1.LocalReport.SetParameters(new ReportParameter("ShowMonthData", ShowMonthData ? "true" : "false"));
            // Month datasets are bound whatever ShowMonthData is, so the layout has them either
            // way; the same holds for days and hours.
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetMonth", rd.MonthArchive));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetMonthSumm", rd.MonthArchiveSumm));

            var ShowDaysData = reportConfig.ReportMode == CounterInspector.ReportMode.Consolidated || reportConfig.ReportMode == CounterInspector.ReportMode.ReportByMonth
                || reportConfig.ReportMode == CounterInspector.ReportMode.ReportAllDays || reportConfig.ReportMode == CounterInspector.ReportMode.StartOfDayCycle || reportConfig.ReportMode == CounterInspector.ReportMode.ReportByPeriod;
            if (!ShowDaysData)
                if (reportConfig.ReportMode == CounterInspector.ReportMode.Consolidated)
                    ShowDaysData = true;
            reportViewer1.LocalReport.SetParameters(new ReportParameter("ShowDaysData", ShowDaysData ? "true" : "false"));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetDays", rd.DaysArchive));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetDaysSumm", rd.DaysArchiveSumm));
            // Hour data shows only when Version is at least 88 and the mode is an hour mode or
            // Consolidated; below 88 it is hidden in every mode.
            bool ShowHoursData = reportConfig.Version >= 88;
            if (ShowHoursData)
            {
                ShowHoursData = (reportConfig.ReportMode == CounterInspector.ReportMode.HourReportByDay || reportConfig.ReportMode == CounterInspector.ReportMode.HourReportByMonth || reportConfig.ReportMode == CounterInspector.ReportMode.HourReportByPeriod);
                if (!ShowHoursData)
                    if (reportConfig.ReportMode == CounterInspector.ReportMode.Consolidated)
                        ShowHoursData = true;
            }
            reportViewer1.LocalReport.SetParameters(new ReportParameter("ShowHoursData", ShowHoursData ? "true" : "false"));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetHours", rd.HoursArchive));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetHoursSumm", rd.HoursArchiveSumm));
            // True only when Version is at least 101 and the bit with value 2 is set in
            // HWInfoFlags: flags 3 give true, flags 4 give false.
            var F5329 = (reportConfig.Version >= 101 && ((reportConfig.HWInfoFlags & (2)) != (0)));
            reportViewer1.LocalReport.SetParameters(new ReportParameter("F5329", F5329 ? "true" : "false"));
            // Consolidated mode always shows the events section. With no events, it binds a single
            // CEventData built from three empty strings, which replaces rd.Actions on the caller's
            // object.
            bool ShowActions = rd.Actions != null && rd.Actions.Count > 0;
            if (!ShowActions)
            {
                if (reportConfig.ReportMode == CounterInspector.ReportMode.Consolidated)
                {
                    ShowActions = true;
                    rd.Actions = new System.Collections.Generic.List<CounterInspector.CEventData> { new CounterInspector.CEventData("", "", "") };
                }
            }
            reportViewer1.LocalReport.SetParameters(new ReportParameter("ShowActions", ShowActions ? "true" : "false"));
            reportViewer1.LocalReport.DataSources.Add(new ReportDataSource("DataSetEvents", rd.Actions));
            reportViewer1.Update();
        }

        public void RenderData(CounterInspector.CReportData rd, CounterInspector.ReportConfig reportConfig)
        {
            // Renders the viewer's current local report, the one prepared by SetConsolidatedData.
            var bytes = reportViewer1.LocalReport.Render("PDF", null);
            string file = "";
            using (System.IO.Stream source = new System.IO.MemoryStream())
            {
                source.Write(bytes, 0, bytes.Length);
                // Rewinds the stream so cert.process reads the PDF from its start.
                source.Seek(0, System.IO.SeekOrigin.Begin);
                var cert = new Cert.Cert();

                using SaveFileDialog saveFileDialog = new SaveFileDialog();

                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                saveFileDialog.Filter = "Сводный отчет|*.pdf";

                // On cancel, file stays empty, so nothing is written or started.
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    file = saveFileDialog.FileName;
                    cert.process(source, file);
                }
            }
            if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
                System.Diagnostics.Process.Start(file);
        }
    }
}
