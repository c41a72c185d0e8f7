// Stand-in for ScottPlot 4 WinForms (not served by any registry): only the members CounterExplorer calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ScottPlot
{
    public enum MarkerShape { none, filledCircle, openCircle, openSquare, filledDiamond }
    public enum LineStyle { Solid }
    public enum RenderType { LowQualityThenHighQualityDelayed }

    public struct AxisLimits
    {
        public double XMin { get; }
        public double XMax { get; }
        public double YMin { get; }
        public double YMax { get; }

        public AxisLimits(double xMin, double xMax, double yMin, double yMax)
        {
            XMin = xMin; XMax = xMax; YMin = yMin; YMax = yMax;
        }
    }

    public class LegendItem { }

    /// <summary>Figure size, data area and axis limits: maps data to pixels and back.</summary>
    public class PlotDimensions
    {
        public float DataOffsetX { get; }
        public float DataOffsetY { get; }
        public float DataWidth { get; }
        public float DataHeight { get; }
        public double XMin { get; }
        public double XMax { get; }
        public double YMin { get; }
        public double YMax { get; }

        public PlotDimensions(float width, float height, float left, float top, float right, float bottom, AxisLimits l)
        {
            DataOffsetX = left; DataOffsetY = top;
            DataWidth = Math.Max(1, width - left - right);
            DataHeight = Math.Max(1, height - top - bottom);
            XMin = l.XMin; XMax = l.XMax; YMin = l.YMin; YMax = l.YMax;
        }

        public float GetPixelX(double x) => (float)(DataOffsetX + (x - XMin) * DataWidth / (XMax - XMin));
        public float GetPixelY(double y) => (float)(DataOffsetY + (YMax - y) * DataHeight / (YMax - YMin));
        public double GetCoordinateX(float px) => XMin + (px - DataOffsetX) * (XMax - XMin) / DataWidth;
        public double GetCoordinateY(float py) => YMax - (py - DataOffsetY) * (YMax - YMin) / DataHeight;

        /// <summary>False when both pixels lie beyond the same edge of the data area (grown by m).</summary>
        internal bool Sees(PointF a, PointF b, float m = 0)
        {
            float l = DataOffsetX - m, t = DataOffsetY - m, r = DataOffsetX + DataWidth + m, bt = DataOffsetY + DataHeight + m;
            return !(a.X < l && b.X < l || a.X > r && b.X > r || a.Y < t && b.Y < t || a.Y > bt && b.Y > bt);
        }
    }
}

namespace ScottPlot.Drawing
{
    public class Font
    {
        public string Name { get; set; } = FontFamily.GenericSansSerif.Name;
        public float Size { get; set; } = 12;
        public Color Color { get; set; } = Color.Black;
    }

    public static class GDI
    {
        public static Color Semitransparent(Color color, double opacity) => Color.FromArgb((int)(color.A * opacity), color);
        public static Brush Brush(Color color) => new SolidBrush(color);
        /// <summary>
        /// lineStyle is ignored, so every pen is solid, whereas ScottPlot's GDI.Pen sets a dash
        /// pattern from it. LineStyle here has only Solid.
        /// </summary>
        public static Pen Pen(Color color, float width = 1, LineStyle lineStyle = LineStyle.Solid) =>
            new Pen(color, width) { LineJoin = LineJoin.Round };
        public static System.Drawing.Font Font(Font font) => new System.Drawing.Font(font.Name, font.Size, GraphicsUnit.Pixel);

        public static Graphics Graphics(Bitmap bmp, PlotDimensions dims, bool lowQuality, bool clipToDataArea)
        {
            var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = lowQuality ? SmoothingMode.HighSpeed : SmoothingMode.AntiAlias;
            if (clipToDataArea)
                g.SetClip(new RectangleF(dims.DataOffsetX, dims.DataOffsetY, dims.DataWidth, dims.DataHeight));
            return g;
        }

        internal static void DrawMarker(Graphics g, PointF p, MarkerShape shape, float size, Color color)
        {
            float r = size / 2;
            var rect = new RectangleF(p.X - r, p.Y - r, size, size);
            using var brush = Brush(color);
            using var pen = Pen(color, 1.5f);
            switch (shape)
            {
                case MarkerShape.filledCircle: g.FillEllipse(brush, rect); break;
                case MarkerShape.openCircle: g.DrawEllipse(pen, rect); break;
                case MarkerShape.openSquare: g.DrawRectangle(pen, rect.X, rect.Y, size, size); break;
                case MarkerShape.filledDiamond:
                    g.FillPolygon(brush, new[] { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y), new PointF(p.X, p.Y + r), new PointF(p.X - r, p.Y) });
                    break;
            }
        }
    }
}

namespace ScottPlot.Plottable
{
    using ScottPlot.Drawing;

    public interface IPlottable
    {
        bool IsVisible { get; set; }
        void Render(PlotDimensions dims, Bitmap bmp, bool lowQuality = false);
        void ValidateData(bool deep = false);
        AxisLimits GetAxisLimits();
    }

    /// <summary>X/Y series drawn as a line through the points with a marker on each.</summary>
    public class ScatterPlot : IPlottable
    {
        public double[] Xs { get; }
        public double[] Ys { get; }
        public string Label { get; set; }
        public Color Color { get; set; }
        public float LineWidth { get; set; }
        public float MarkerSize { get; set; }
        public MarkerShape MarkerShape { get; set; }
        public bool IsVisible { get; set; } = true;

        public ScatterPlot(double[] xs, double[] ys)
        {
            Xs = xs;
            Ys = ys;
            ValidateData();
        }

        /// <summary>
        /// deep is ignored and only the two lengths are compared, whereas in ScottPlot 4 a deep
        /// check also rejects NaN or infinite values.
        /// </summary>
        public void ValidateData(bool deep = false)
        {
            if (Xs.Length != Ys.Length)
                throw new InvalidOperationException("Xs and Ys must have the same length");
        }

        public AxisLimits GetAxisLimits() => Xs.Length == 0
            ? new AxisLimits(double.NaN, double.NaN, double.NaN, double.NaN)
            : new AxisLimits(Xs.Min(), Xs.Max(), Ys.Min(), Ys.Max());

        public (double x, double y) GetPointNearestX(double x)
        {
            int best = 0;
            for (int i = 1; i < Xs.Length; i++)
                if (Math.Abs(Xs[i] - x) < Math.Abs(Xs[best] - x))
                    best = i;
            return (Xs[best], Ys[best]);
        }

        public void Render(PlotDimensions dims, Bitmap bmp, bool lowQuality = false)
        {
            using var g = GDI.Graphics(bmp, dims, lowQuality, true);
            using var pen = GDI.Pen(Color, LineWidth);
            var pts = Xs.Select((x, i) => new PointF(dims.GetPixelX(x), dims.GetPixelY(Ys[i]))).ToArray();
            // Only runs of segments that can cross the data area are drawn, so deep zoom never
            // hands GDI+ coordinates far off the bitmap.
            var run = new List<PointF>();
            for (int i = 1; i <= pts.Length; i++)
            {
                if (i < pts.Length && dims.Sees(pts[i - 1], pts[i]))
                {
                    if (run.Count == 0) run.Add(pts[i - 1]);
                    run.Add(pts[i]);
                }
                else if (run.Count > 0)
                {
                    if (LineWidth > 0) g.DrawLines(pen, run.ToArray());
                    run.Clear();
                }
            }
            foreach (var p in pts)
                if (dims.Sees(p, p, MarkerSize))
                    GDI.DrawMarker(g, p, MarkerShape, MarkerSize, Color);
        }
    }

    /// <summary>A single marker at (X, Y).</summary>
    public class MarkerPlot : IPlottable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Color Color { get; set; }
        public float MarkerSize { get; set; }
        public MarkerShape MarkerShape { get; set; }
        public bool IsVisible { get; set; } = true;

        public void ValidateData(bool deep = false) { }
        public AxisLimits GetAxisLimits() => new AxisLimits(X, X, Y, Y);

        public void Render(PlotDimensions dims, Bitmap bmp, bool lowQuality = false)
        {
            using var g = GDI.Graphics(bmp, dims, lowQuality, true);
            var p = new PointF(dims.GetPixelX(X), dims.GetPixelY(Y));
            if (dims.Sees(p, p, MarkerSize))
                GDI.DrawMarker(g, p, MarkerShape, MarkerSize, Color);
        }
    }
}
