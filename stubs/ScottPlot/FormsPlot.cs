// Stand-in for ScottPlot 4 WinForms (not served by any registry): only the members CounterExplorer calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScottPlot
{
    public class Configuration
    {
        public bool ScrollWheelZoom { get; set; } = true;
    }

    /// <summary>Control that paints its Plot; the wheel zooms and a left drag pans, within the outer view limits.</summary>
    public class FormsPlot : UserControl
    {
        Point mouse;
        Point? dragFrom;
        AxisLimits dragLimits;

        public Plot Plot { get; } = new Plot();
        public Configuration Configuration { get; } = new Configuration();

        /// <summary>Raised after a zoom or pan by the user has changed the axis limits.</summary>
        public event EventHandler AxesChanged;

        public FormsPlot()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        /// <summary>Data coordinates of the last mouse position over the control.</summary>
        public (double x, double y) GetMouseCoordinates()
        {
            var d = Plot.Dimensions(Width, Height);
            return (d.GetCoordinateX(mouse.X), d.GetCoordinateY(mouse.Y));
        }

        public void Refresh(bool lowQuality = false, bool skipIfCurrentlyRendering = false) => Invalidate();

        public void RefreshRequest(RenderType renderType = RenderType.LowQualityThenHighQualityDelayed) => Invalidate();

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 1 || Height < 1) return;
            using var bmp = new Bitmap(Width, Height);
            Plot.Render(bmp, false);
            e.Graphics.DrawImageUnscaled(bmp, 0, 0);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // The wheel goes to the focused control.
            Focus();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                dragFrom = e.Location;
                dragLimits = Plot.GetAxisLimits();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragFrom = null;
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = e.Location;
            if (dragFrom is Point p && e.Button == MouseButtons.Left)
            {
                var d = Plot.Dimensions(Width, Height);
                double dx = (e.X - p.X) * (dragLimits.XMax - dragLimits.XMin) / d.DataWidth;
                double dy = (e.Y - p.Y) * (dragLimits.YMax - dragLimits.YMin) / d.DataHeight;
                ChangeAxes(dragLimits.XMin - dx, dragLimits.XMax - dx, dragLimits.YMin + dy, dragLimits.YMax + dy);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (Configuration.ScrollWheelZoom)
            {
                mouse = e.Location;
                var l = Plot.GetAxisLimits();
                var (x, y) = GetMouseCoordinates();
                // One notch forward shows 1/1.15 of the span around the mouse position.
                double f = Math.Pow(1.15, -e.Delta / 120.0);
                ChangeAxes(x - (x - l.XMin) * f, x + (l.XMax - x) * f, y - (y - l.YMin) * f, y + (l.YMax - y) * f);
                if (e is HandledMouseEventArgs h) h.Handled = true;
            }
            base.OnMouseWheel(e);
        }

        void ChangeAxes(double xMin, double xMax, double yMin, double yMax)
        {
            Plot.SetAxisLimits(xMin, xMax, yMin, yMax);
            Plot.KeepInOuterLimits();
            Invalidate();
            AxesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
