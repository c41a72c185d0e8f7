// Stand-in for the Microsoft Reporting WinForms viewer (not served by any registry): lays a report out as
// A4 pages (title, parameters, each data source as a table) and writes the pages as a PDF of images.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    class ReportPages
    {
        public const int Width = 827, Height = 1169, Margin = 40; // A4 in 1/100 inch
        const float PdfScale = 1.25f;
        static readonly FontFamily Family = FontFamily.GenericSansSerif;
        static readonly Font TitleFont = new Font(Family, 22, FontStyle.Bold, GraphicsUnit.Pixel),
            HeadFont = new Font(Family, 14, FontStyle.Bold, GraphicsUnit.Pixel), TextFont = new Font(Family, 12, GraphicsUnit.Pixel),
            CellFont = new Font(Family, 9, GraphicsUnit.Pixel), CellBold = new Font(Family, 9, FontStyle.Bold, GraphicsUnit.Pixel);
        static readonly StringFormat CellFormat = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        // What the report definition does with its Show* parameters: "false" hides these data sets.
        static readonly string[][] Flags = { new[] { "DataSetMonth", "ShowMonthData" }, new[] { "DataSetDays", "ShowDaysData" },
            new[] { "DataSetHours", "ShowHoursData" }, new[] { "DataSetEvents", "ShowActions" } };

        class Line { public Font Font; public int H; public string[] Cells; public float[] Widths; public Line Header; }

        readonly List<List<Line>> pages = new List<List<Line>>();
        public readonly string Title;
        public int Count => pages.Count;

        /// <summary>
        /// The layout comes only from the parameters and data sources. The ReportEmbeddedResource
        /// definition is never read, whereas the real LocalReport lays out its pages from that
        /// definition.
        /// </summary>
        public ReportPages(LocalReport report)
        {
            string Param(string name) => report.Parameters.FirstOrDefault(p => p.Name == name)?.Values.FirstOrDefault();
            Title = Param("Title") ?? "";
            var lines = new List<Line> { Text(TitleFont, Title, 36) };
            foreach (var p in report.Parameters.Where(p => p.Name != "Title"))
                lines.Add(Text(TextFont, p.Name + ": " + string.Join(", ", p.Values), 17));
            foreach (var ds in report.DataSources)
            {
                var flag = Flags.FirstOrDefault(f => ds.Name.StartsWith(f[0]));
                if (flag != null && Param(flag[1]) == "false" || ds.Value is BindingSource b && b.DataSource is Type)
                    continue;
                var rows = (ds.Value as IEnumerable)?.Cast<object>().Where(r => r != null).ToList();
                if (rows == null || rows.Count == 0) continue;
                var t = rows[0].GetType();
                var members = t.GetProperties().Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>().ToArray();
                if (members.Length == 0) members = t.GetFields();
                var cells = rows.Select(r => members.Select(m => Convert.ToString(m is PropertyInfo p ? p.GetValue(r) : ((FieldInfo)m).GetValue(r))).ToArray()).ToList();
                var header = new Line { Font = CellBold, H = 16, Cells = members.Select(m => m.Name).ToArray() };
                var chars = header.Cells.Select((h, i) => Math.Min(30, Math.Max(h.Length, cells.Max(c => c[i].Length)) + 2f)).ToArray();
                header.Widths = chars.Select(c => c * (Width - 2 * Margin) / chars.Sum()).ToArray();
                lines.Add(Text(HeadFont, ds.Name, 30));
                lines.Add(header);
                lines.AddRange(cells.Select(c => new Line { Font = CellFont, H = 14, Cells = c, Widths = header.Widths, Header = header }));
            }
            int y = Height;
            foreach (var line in lines)
            {
                if (y + line.H > Height - Margin)
                {
                    pages.Add(new List<Line>());
                    y = Margin;
                    if (line.Header != null) { pages[pages.Count - 1].Add(line.Header); y += line.Header.H; }
                }
                pages[pages.Count - 1].Add(line);
                y += line.H;
            }
        }

        static Line Text(Font font, string text, int h) => new Line { Font = font, H = h, Cells = new[] { text } };

        public void Draw(Graphics g, int page)
        {
            g.FillRectangle(Brushes.White, 0, 0, Width, Height);
            float y = Margin;
            foreach (var line in pages[page])
            {
                if (line.Widths == null)
                    g.DrawString(line.Cells[0], line.Font, Brushes.Black, Margin, y + line.H - line.Font.Height - 4);
                else
                {
                    float x = Margin;
                    for (int i = 0; i < line.Cells.Length; x += line.Widths[i++])
                    {
                        var r = new RectangleF(x, y, line.Widths[i], line.H);
                        if (line.Header == null) g.FillRectangle(Brushes.Gainsboro, r);
                        g.DrawRectangle(Pens.DimGray, r.X, r.Y, r.Width, r.Height);
                        g.DrawString(line.Cells[i], line.Font, Brushes.Black, RectangleF.Inflate(r, -2, 0), CellFormat);
                    }
                }
                y += line.H;
            }
            g.DrawString($"Страница {page + 1} из {Count}", TextFont, Brushes.Gray, Width - Margin - 110, Height - Margin + 10);
        }

        /// <summary>A PDF 1.4 file with one JPEG image per page and the title in the document info.</summary>
        public static byte[] ToPdf(ReportPages report)
        {
            // Each page goes into the PDF as one JPEG image with no text layer, so nothing in it
            // can be selected or searched, unlike the PDF that the real LocalReport renders from
            // its report definition.
            var ms = new MemoryStream();
            var offsets = new List<long>();
            void W(string s) { var b = Encoding.GetEncoding("ISO-8859-1").GetBytes(s); ms.Write(b, 0, b.Length); }
            void Obj(string dict, byte[] stream = null)
            {
                offsets.Add(ms.Position);
                W($"{offsets.Count} 0 obj\n<<{dict}{(stream == null ? "" : "/Length " + stream.Length)}>>\n");
                if (stream != null) { W("stream\n"); ms.Write(stream, 0, stream.Length); W("\nendstream\n"); }
                W("endobj\n");
            }
            W("%PDF-1.4\n%\u00B5\u00B5\n");
            Obj("/Type/Catalog/Pages 2 0 R");
            Obj("/Type/Pages/Count " + report.Count + "/Kids[" + string.Join(" ", Enumerable.Range(0, report.Count).Select(i => (4 + 3 * i) + " 0 R")) + "]");
            Obj("/Title<FEFF" + string.Concat(Encoding.BigEndianUnicode.GetBytes(report.Title).Select(b => b.ToString("X2"))) + ">");
            for (int i = 0; i < report.Count; i++)
            {
                int n = 4 + 3 * i;
                Obj($"/Type/Page/Parent 2 0 R/MediaBox[0 0 595.28 841.89]/Resources<</XObject<</Im {n + 2} 0 R>>>>/Contents {n + 1} 0 R");
                Obj("", Encoding.ASCII.GetBytes("q 595.28 0 0 841.89 0 0 cm /Im Do Q"));
                using (var bmp = new Bitmap((int)(Width * PdfScale), (int)(Height * PdfScale)))
                using (var jpeg = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.ScaleTransform(PdfScale, PdfScale);
                        report.Draw(g, i);
                    }
                    bmp.Save(jpeg, ImageFormat.Jpeg);
                    Obj($"/Type/XObject/Subtype/Image/Width {bmp.Width}/Height {bmp.Height}/ColorSpace/DeviceRGB/BitsPerComponent 8/Filter/DCTDecode", jpeg.ToArray());
                }
            }
            long xref = ms.Position;
            W($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
            W($"trailer\n<</Size {offsets.Count + 1}/Root 1 0 R/Info 3 0 R>>\nstartxref\n{xref}\n%%EOF\n");
            return ms.ToArray();
        }
    }
}
