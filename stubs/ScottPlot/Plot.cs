// Stand-in for ScottPlot 4 WinForms (not served by any registry): only the members CounterExplorer calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ScottPlot.Plottable;

namespace ScottPlot
{
    /// <summary>One axis: tick style and whether its values are dates (OLE Automation days).</summary>
    public class Axis
    {
        static readonly double[] DateSteps = { 1 / 1440.0, 5 / 1440.0, 15 / 1440.0, 30 / 1440.0, 1 / 24.0, 3 / 24.0, 6 / 24.0, 12 / 24.0, 1, 2, 7, 14, 30, 91, 182, 365 };
        internal bool Dates, Snap;
        internal float FontSize = 11;

        /// <summary>Shows a bar under the axis marking where the view lies within the outer view limits.</summary>
        public bool IsScrollVisible { get; set; }

        public void PixelSnap(bool snap) => Snap = snap;
        public void DateTimeFormat(bool enable) => Dates = enable;
        public void LabelStyle(float? fontSize = null) => FontSize = fontSize ?? FontSize;

        internal float Pixel(float px) => Snap ? (float)Math.Round(px) : px;

        /// <summary>Tick positions and labels in [min, max], at most about maxCount of them.</summary>
        internal List<(double, string)> Ticks(double min, double max, int maxCount)
        {
            var r = new List<(double, string)>();
            double span = max - min;
            maxCount = Math.Max(2, maxCount);
            if (!(span > 0) || double.IsInfinity(span))
                return r;
            if (Dates && min > -657000 && max < 2958000)
            {
                double step = DateSteps.FirstOrDefault(s => span / s <= maxCount);
                if (step == 0) step = 365 * Math.Ceiling(span / 365 / maxCount);
                if (step < 28)
                {
                    // Date ticks always use these fixed day.month.year patterns, whatever the
                    // culture, whereas ScottPlot 4 formats date tick labels by the plot's culture.
                    string f = step < 1 ? "dd.MM.yy HH:mm" : "dd.MM.yy";
                    for (double k = Math.Ceiling(min / step); k * step <= max; k++)
                        r.Add((k * step, DateTime.FromOADate(k * step).ToString(f)));
                }
                else
                {
                    // Month-based steps start on the first day of a month.
                    int months = (int)Math.Round(step / 30.4);
                    var d = DateTime.FromOADate(min);
                    d = new DateTime(d.Year, 1, 1).AddMonths((d.Month - 1) / months * months);
                    for (; d.ToOADate() <= max; d = d.AddMonths(months))
                        if (d.ToOADate() >= min)
                            r.Add((d.ToOADate(), d.ToString(months < 12 ? "MM.yyyy" : "yyyy")));
                }
                return r;
            }
            double raw = span / maxCount, mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double st = new[] { 1, 2, 5, 10 }.Select(m => m * mag).First(s => s >= raw);
            for (double k = Math.Ceiling(min / st); k * st <= max; k++)
                r.Add((k * st, (k * st + 0.0).ToString("G10")));
            return r;
        }
    }

    /// <summary>Plottables, axis limits and the outer limits that zoom and pan stay within.</summary>
    public class Plot
    {
        /// <summary>
        /// The data area keeps fixed margins of 64, 8, 16 and 30 pixels on the left, top, right and
        /// bottom, however wide the tick labels are, whereas ScottPlot 4 sizes the space around the
        /// data area to fit its ticks and labels.
        /// </summary>
        const float Left = 64, Top = 8, Right = 16, Bottom = 30;
        readonly List<IPlottable> plottables = new List<IPlottable>();
        double xMin = double.NaN, xMax, yMin, yMax;
        double oxMin = double.NegativeInfinity, oxMax = double.PositiveInfinity, oyMin = double.NegativeInfinity, oyMax = double.PositiveInfinity;

        public Axis XAxis { get; } = new Axis();
        public Axis YAxis { get; } = new Axis();
        public Axis XAxis2 { get; } = new Axis();
        public Axis YAxis2 { get; } = new Axis();

        public void Add(IPlottable plottable) => plottables.Add(plottable);

        public ScatterPlot AddScatter(double[] xs, double[] ys, Color? color = null, float lineWidth = 1, float markerSize = 5, MarkerShape markerShape = MarkerShape.filledCircle)
        {
            var sp = new ScatterPlot(xs, ys) { Color = color ?? Color.Blue, LineWidth = lineWidth, MarkerSize = markerSize, MarkerShape = markerShape };
            Add(sp);
            return sp;
        }

        public MarkerPlot AddPoint(double x, double y, Color? color = null, float size = 5, MarkerShape markerShape = MarkerShape.filledCircle)
        {
            var mp = new MarkerPlot { X = x, Y = y, Color = color ?? Color.Blue, MarkerSize = size, MarkerShape = markerShape };
            Add(mp);
            return mp;
        }

        /// <summary>Fits the limits to the visible plottables' data, widened by the given fractions of its span.</summary>
        public void AxisAuto(double horizontalMargin = .05, double verticalMargin = .1)
        {
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = x0, y1 = x1;
            foreach (var p in plottables.Where(p => p.IsVisible))
            {
                var l = p.GetAxisLimits();
                // NaN limits compare false and are skipped.
                if (l.XMin < x0) x0 = l.XMin;
                if (l.XMax > x1) x1 = l.XMax;
                if (l.YMin < y0) y0 = l.YMin;
                if (l.YMax > y1) y1 = l.YMax;
            }
            (xMin, xMax) = Fit(x0, x1, horizontalMargin);
            (yMin, yMax) = Fit(y0, y1, verticalMargin);
        }

        static (double, double) Fit(double min, double max, double margin)
        {
            if (min > max) return (-10, 10);
            if (min == max) return (min - 1, max + 1);
            double pad = (max - min) * margin / 2;
            return (min - pad, max + pad);
        }

        public void AxisAutoY(double margin = .1)
        {
            var l = GetAxisLimits();
            AxisAuto(verticalMargin: margin);
            (xMin, xMax) = (l.XMin, l.XMax);
        }

        public AxisLimits GetAxisLimits()
        {
            if (double.IsNaN(xMin)) AxisAuto();
            return new AxisLimits(xMin, xMax, yMin, yMax);
        }

        public void SetAxisLimits(double? xMin = null, double? xMax = null, double? yMin = null, double? yMax = null)
        {
            var l = GetAxisLimits();
            this.xMin = xMin ?? l.XMin;
            this.xMax = xMax ?? l.XMax;
            this.yMin = yMin ?? l.YMin;
            this.yMax = yMax ?? l.YMax;
        }

        public void SetOuterViewLimits(double xMin = double.NegativeInfinity, double xMax = double.PositiveInfinity, double yMin = double.NegativeInfinity, double yMax = double.PositiveInfinity)
        {
            (oxMin, oxMax, oyMin, oyMax) = (xMin, xMax, yMin, yMax);
        }

        /// <summary>Shifts the view into the outer limits, or shrinks it to them if it is wider.</summary>
        internal void KeepInOuterLimits()
        {
            Keep(ref xMin, ref xMax, oxMin, oxMax);
            Keep(ref yMin, ref yMax, oyMin, oyMax);
        }

        static void Keep(ref double min, ref double max, double oMin, double oMax)
        {
            if (!(oMax > oMin)) return;
            if (max - min > oMax - oMin) { min = oMin; max = oMax; return; }
            if (min < oMin) { max += oMin - min; min = oMin; }
            if (max > oMax) { min -= max - oMax; max = oMax; }
        }

        internal PlotDimensions Dimensions(float width, float height) => new PlotDimensions(width, height, Left, Top, Right, Bottom, GetAxisLimits());

        /// <summary>Draws the grid, ticks and scroll bar, then every visible plottable in the order added.</summary>
        internal void Render(Bitmap bmp, bool lowQuality)
        {
            var d = Dimensions(bmp.Width, bmp.Height);
            float bottom = d.DataOffsetY + d.DataHeight;
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var xf = new System.Drawing.Font(FontFamily.GenericSansSerif, XAxis.FontSize, GraphicsUnit.Pixel))
            using (var yf = new System.Drawing.Font(FontFamily.GenericSansSerif, YAxis.FontSize, GraphicsUnit.Pixel))
            using (var grid = new Pen(Color.FromArgb(40, Color.Black)))
            using (var center = new StringFormat { Alignment = StringAlignment.Center })
            using (var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                g.Clear(Color.White);
                // Only XAxis and YAxis get ticks and labels. XAxis2 and YAxis2 keep their settings
                // but are never drawn, whereas ScottPlot 4 also draws the top and right axes.
                foreach (var (x, s) in XAxis.Ticks(xMin, xMax, (int)(d.DataWidth / (XAxis.Dates ? 120 : 70))))
                {
                    float px = XAxis.Pixel(d.GetPixelX(x));
                    g.DrawLine(grid, px, d.DataOffsetY, px, bottom + 3);
                    g.DrawString(s, xf, Brushes.Black, px, bottom + 4, center);
                }
                foreach (var (y, s) in YAxis.Ticks(yMin, yMax, (int)(d.DataHeight / 30)))
                {
                    float py = YAxis.Pixel(d.GetPixelY(y));
                    g.DrawLine(grid, d.DataOffsetX - 3, py, d.DataOffsetX + d.DataWidth, py);
                    g.DrawString(s, yf, Brushes.Black, d.DataOffsetX - 4, py, right);
                }
                g.DrawRectangle(Pens.Gray, d.DataOffsetX, d.DataOffsetY, d.DataWidth, d.DataHeight);
                if (XAxis.IsScrollVisible && oxMax > oxMin && !double.IsInfinity(oxMax - oxMin))
                {
                    float a = (float)((Math.Max(xMin, oxMin) - oxMin) / (oxMax - oxMin)) * d.DataWidth;
                    float b = (float)((Math.Min(xMax, oxMax) - oxMin) / (oxMax - oxMin)) * d.DataWidth;
                    g.FillRectangle(Brushes.Gainsboro, d.DataOffsetX, bmp.Height - 6, d.DataWidth, 4);
                    g.FillRectangle(Brushes.DimGray, d.DataOffsetX + a, bmp.Height - 6, Math.Max(b - a, 3), 4);
                }
            }
            foreach (var p in plottables.Where(p => p.IsVisible))
            {
                p.ValidateData();
                p.Render(d, bmp, lowQuality);
            }
        }
    }
}
