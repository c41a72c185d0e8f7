// Stand-in for the Microsoft Reporting WinForms viewer (not served by any registry): only the members
// CounterExplorer calls. It keeps the report's parameters and data sources and shows them as pages.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum ProcessingMode { Local }

    public class ReportParameter
    {
        public ReportParameter(string name, params string[] values) { Name = name; Values = values; }
        public string Name { get; }
        public string[] Values { get; }
    }

    public class ReportParameterInfo
    {
        internal ReportParameterInfo(string name, IList<string> values) { Name = name; Values = values; }
        public string Name { get; }
        public IList<string> Values { get; }
    }

    public class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
    {
        internal ReportParameterInfoCollection(IList<ReportParameterInfo> list) : base(list) { }
        public ReportParameterInfo this[string name] => this.FirstOrDefault(p => p.Name == name);
    }

    public class ReportDataSource
    {
        public ReportDataSource() { }
        public ReportDataSource(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class LocalReport
    {
        internal readonly List<ReportParameter> Parameters = new List<ReportParameter>();
        public string ReportEmbeddedResource { get; set; }
        public List<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        /// <summary>
        /// Any name is accepted and replaces an earlier value of the same name, whereas the real
        /// LocalReport throws for a parameter that its report definition does not declare.
        /// </summary>
        public void SetParameters(ReportParameter parameter)
        {
            Parameters.RemoveAll(p => p.Name == parameter.Name);
            Parameters.Add(parameter);
        }

        /// <summary>
        /// Only the parameters set so far are listed, whereas the real call lists every parameter
        /// that the report definition declares.
        /// </summary>
        public ReportParameterInfoCollection GetParameters() =>
            new ReportParameterInfoCollection(Parameters.Select(p => new ReportParameterInfo(p.Name, p.Values)).ToList());

        /// <summary>Only "PDF": the pages as images, one per PDF page.</summary>
        public byte[] Render(string format, string deviceInfo)
        {
            // Any format other than PDF throws, and deviceInfo is ignored, whereas the real Render
            // also writes formats such as Excel, Word and Image and reads settings from
            // deviceInfo.
            if (format != "PDF") throw new NotSupportedException(format);
            return ReportPages.ToPdf(new ReportPages(this));
        }
    }

    public class ReportViewer : Panel
    {
        const int Gap = 12;
        ReportPages pages;

        public ReportViewer()
        {
            AutoScroll = true;
            DoubleBuffered = true;
            BackColor = Color.Gray;
        }

        public LocalReport LocalReport { get; private set; } = new LocalReport();
        public ProcessingMode ProcessingMode { get; set; }

        public void Reset()
        {
            LocalReport = new LocalReport();
            RefreshReport();
        }

        public void RefreshReport()
        {
            pages = null;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (pages == null)
            {
                pages = new ReportPages(LocalReport);
                AutoScrollMinSize = new Size(ReportPages.Width + 2 * Gap, pages.Count * (ReportPages.Height + Gap) + Gap);
            }
            for (int i = 0; i < pages.Count; i++)
            {
                int top = Gap + i * (ReportPages.Height + Gap) + AutoScrollPosition.Y;
                if (top > e.ClipRectangle.Bottom || top + ReportPages.Height < e.ClipRectangle.Top) continue;
                var s = e.Graphics.Save();
                e.Graphics.TranslateTransform(Gap + AutoScrollPosition.X, top);
                pages.Draw(e.Graphics, i);
                e.Graphics.Restore(s);
            }
        }
    }
}
