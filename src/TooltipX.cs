/*
 * Draws a text label in a rounded, semi-transparent box next to a data point on a ScottPlot plot.
 * The box goes above the point when there is room between the point and the top of the data area,
 * otherwise below it. It is shifted sideways to stay inside the data area. It reports no axis
 * limits and no legend items, so it does not affect autoscaling or the legend. Callers set X, Y
 * and Label in data coordinates. A null Label, or a point outside the data area, draws nothing.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using ScottPlot;
using ScottPlot.Drawing;
using System;
using System.Drawing;
using ScottPlot.Plottable;

namespace CounterExplorer
{
    public class TooltipX : ScottPlot.Plottable.IPlottable
    {
        public int XAxisIndex { get; set; }
        public int YAxisIndex { get; set; }
        public AxisLimits GetAxisLimits() => new AxisLimits(double.NaN, double.NaN, double.NaN, double.NaN); // no limits

        public double X;
        public double Y;
        public readonly ScottPlot.Drawing.Font Font = new ScottPlot.Drawing.Font();

        public Color FillColor { get; set; } = GDI.Semitransparent(ColorTranslator.FromHtml("#F0F0F0"), .7);
        public Color BorderColor { get; set; } = Color.DarkGray;
        public float BorderWidth = 1;

        /// <summary>
        /// Pixel gap between the point and the box edge when the box is above (MargingTop) or below
        /// (MargingBottom). Padding is the inner margin around the text and also the extra gap
        /// between lines.
        /// </summary>
        public int MargingTop = 10;
        public int MargingBottom = 15;
        public int Padding = 1;
        public string? Label { get; set; }

        public bool IsVisible { get; set; } = true;

        public LegendItem[]? GetLegendItems() => null; // don't show in legend

        public void ValidateData(bool deep = false) { }

        // Вычисление координат прямоугольника с закруглёнными краями
        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();

            if (radius == 0) // no rounding, return regular rectangle
            {
                path.AddRectangle(bounds);
            }
            else
            {
                // Each corner is a quarter arc drawn in a diameter-sized square moved to that
                // corner; CloseFigure joins the arcs with straight edges.
                int diameter = radius * 2;
                Size sizeArc = new Size(diameter, diameter);
                Rectangle rectArc = new Rectangle(bounds.Location, sizeArc);

                // top left
                path.AddArc(rectArc, 180, 90);

                // top right
                rectArc.X = bounds.Right - diameter;
                path.AddArc(rectArc, 270, 90);

                // bottom right
                rectArc.Y = bounds.Bottom - diameter;
                path.AddArc(rectArc, 0, 90);

                // bottom left
                rectArc.X = bounds.Left;
                path.AddArc(rectArc, 90, 90);

                path.CloseFigure();
            }

            return path;
        }

        // отрисовка подсказки
        public void Render(PlotDimensions dims, Bitmap bmp, bool lowQuality = false)
        {
            if (!IsVisible || Label == null)
                return;
            PointF pt = new PointF(dims.GetPixelX(X), dims.GetPixelY(Y));
            // Point relative to the top-left of the data area, used for the visibility check and
            // for placement.
            PointF ptOffset = new PointF(pt.X - dims.DataOffsetX, pt.Y - dims.DataOffsetY);

            if (ptOffset.X < 0 || ptOffset.Y < 0 || ptOffset.X > dims.DataWidth || ptOffset.Y > dims.DataHeight)
                return;

            // Tabs also start a new line. Empty pieces are kept; a blank line measures no height,
            // so it adds only Padding.
            string[] strs = Label.Split(new string[] { "\n\r", "\r\n", "\r", "\n", "\t" }, StringSplitOptions.None);
            using Graphics gfx = GDI.Graphics(bmp, dims, lowQuality, true);
            using System.Drawing.Font tooltipFont = GDI.Font(this.Font);
            float textWidth = 0;
            float textHeight = 0;
            foreach (string str in strs)
            {
                SizeF size = gfx.MeasureString(str, tooltipFont);
                if (size.Width > textWidth)
                    textWidth = size.Width;

                // Padding goes between lines only, not before the first: three 14-pixel lines with
                // Padding 1 measure 44.
                if (textHeight > 0)
                    textHeight += Padding;

                textHeight += size.Height;
            }

            // tooltip over pointer
            bool topPosition = ptOffset.Y > textHeight + MargingTop;

            // If a box centred on the point would come within 2 pixels of the left edge, it moves
            // right. If it would come within 2 pixels of the right edge, it moves left, and this
            // rule wins when both apply. Example: width 100 at ptOffset.X 10 gives 50 - 10 + 2 =
            // 42.
            float tooltipOffsetX = 0;
            if (textWidth / 2 - ptOffset.X >= 2)
                tooltipOffsetX = textWidth / 2 - ptOffset.X + 2;
            if (dims.DataWidth - ptOffset.X - textWidth / 2 < 2)
                tooltipOffsetX = dims.DataWidth - ptOffset.X - textWidth / 2 - 2;

            int dy = topPosition ? -1 : 1;
            int ptMargin = topPosition ? MargingTop : MargingBottom;

            // Starting from a box centred on the point, it moves by half the text height plus
            // Padding plus the margin, upward when dy is -1. Example: height 44, Padding 1,
            // MargingTop 10 gives a top of pt.Y - 22 - 1 - 33 = pt.Y - 56. The 46-pixel box then
            // ends exactly 10 pixels above the point.
            PointF pt2 = new PointF(pt.X - textWidth / 2 - Padding + tooltipOffsetX, pt.Y - textHeight / 2 - Padding + (Padding + textHeight / 2 + ptMargin) * dy);
            PointF pt3 = new PointF(pt2.X + tooltipOffsetX, pt2.Y - Padding * 2 - textHeight);
            using GraphicsPath path = RoundedRect(new Rectangle(new System.Drawing.Point((int)pt2.X, (int)pt2.Y), new System.Drawing.Size((int)(textWidth + 2 * Padding), (int)(textHeight + 2 * Padding))), 4);

            using Brush fillBrush = ScottPlot.Drawing.GDI.Brush(this.FillColor);
            gfx.FillPath(fillBrush, path);
            using Pen borderPen = ScottPlot.Drawing.GDI.Pen(this.BorderColor, this.BorderWidth, ScottPlot.LineStyle.Solid);
            gfx.DrawPath(borderPen, path);

            float htp = 0;
            using Brush fntBrush = ScottPlot.Drawing.GDI.Brush(this.Font.Color);
            foreach (string str in strs)
            {
                SizeF size = gfx.MeasureString(str, tooltipFont);
                // Each line is centred horizontally. Lines advance by their own height plus
                // Padding, as textHeight was summed.
                gfx.DrawString(str, tooltipFont, fntBrush, pt2.X + Padding + (textWidth - size.Width) / 2f, pt2.Y + Padding + htp);
                htp += size.Height + Padding;
            }
        }
    }

}
