/*
 * Shows archived meter readings as stacked ScottPlot charts, one chart per data group, each with a
 * check box above it that hides or shows it. Loading happens in two background steps: UpdateSn
 * fetches the serial number list into the combo box and then calls UpdatePlots, which fetches the
 * selected meter's plot data and rebuilds every chart through CreatePlot on the UI thread. Each
 * chart's state (series grouped by period, highlight marker, tooltip, last highlighted point)
 * lives in dictionaries keyed by the chart control, and RemovePlot drops it. The shared X window
 * is kept in Parameters, so zooming or panning one chart moves the others and the window carries
 * over to the next reload. Visible groups and periods are written back to Parameters as
 * comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScottPlot;
using ScottPlot.Plottable;

namespace CounterExplorer
{
    public partial class PlotForm : Form
    {
        /// <summary>
        /// Shared settings object that holds the selected serial number, the visible groups and
        /// periods as comma-separated text, and the X window that all charts follow.
        /// </summary>
        readonly InspectorParameters.CInspectorParameters Parameters;
        /// <summary>
        /// Callback the form raises to request new reports; the caller answers later through
        /// onGetReportData or onBreakReport.
        /// </summary>
        public delegate void ReadReportsHandler(HashSet<CounterInspector.ReportMode> reportSet);
        readonly ReadReportsHandler DoUpdate = null;
        /// <summary>
        /// Pair of X bounds returned by getPlotsXRange and unpacked by tuple deconstruction.
        /// </summary>
        private struct MinMaxX
        {
            private double minX, maxX;
            public MinMaxX(double minX, double maxX)
            {
                this.minX = minX;
                this.maxX = maxX;
            }
            public void Deconstruct(out double minX, out double maxX)
            {
                minX = this.minX;
                maxX = this.maxX;
            }
        }

        /// <summary>
        /// Charts built by the last completed UpdatePlots. It is null while a rebuild swaps them
        /// out, and OnAxesChanged and cbHour_CheckedChanged check for that before touching charts.
        /// </summary>
        FormsPlot[] FormsPlots = null;
        /// <summary>
        /// For each chart, its scatter series grouped by period key such as "hour", "day" or
        /// "month"; the outer keys are the charts that are currently registered.
        /// </summary>
        readonly Dictionary<FormsPlot, Dictionary<string, List<ScatterPlot>>> ScatterPlots = new Dictionary<FormsPlot, Dictionary<string, List<ScatterPlot>>>();
        /// <summary>
        /// Red open circle on each chart that marks the data point nearest the mouse.
        /// </summary>
        readonly Dictionary<FormsPlot, MarkerPlot> HighlightedPoints = new Dictionary<FormsPlot, MarkerPlot>();
        readonly Dictionary<FormsPlot, int> LastHighlightedIndexs = new Dictionary<FormsPlot, int>();
        /// <summary>
        /// Point the highlight currently shows on each chart. An entry exists only while a
        /// highlight is shown, which lets plot_MouseMove skip a redraw when the nearest point has
        /// not changed.
        /// </summary>
        readonly Dictionary<FormsPlot, (double x, double y)?> LastHighlightedPoints = new Dictionary<FormsPlot, (double x, double y)?>();
        /// <summary>
        /// Tooltip on each chart that shows the series label, value and time of the highlighted
        /// point.
        /// </summary>
        readonly Dictionary<FormsPlot, TooltipX> Tolltips = new Dictionary<FormsPlot, TooltipX>();
        /// <summary>
        /// Names of the groups whose charts are shown. The constructor parses them from
        /// Parameters.VisibleGroups, and cbVolume_CheckedChanged writes them back.
        /// </summary>
        readonly SortedSet<string> VisibleGroups = null;
        /// <summary>
        /// Period keys whose series are shown. They match the archive check box names without the
        /// two-letter prefix, in lower case.
        /// </summary>
        readonly SortedSet<string> VisiblePeriods = null;
        /// <summary>
        /// Marker size per period key; any other key gets 3 from GetMarkerSizeByPeriod.
        /// </summary>
        readonly Dictionary<string, int> markerSizeByPeriod = new Dictionary<string, int>
        {
            {"hour", 5 },
            {"day", 7 },
            {"month", 11 },
        };
        readonly Dictionary<string, MarkerShape> markerTypeByPeriod = new Dictionary<string, MarkerShape>
        {
            {"hour", MarkerShape.filledCircle },
            {"day", MarkerShape.openSquare },
            {"month", MarkerShape.filledDiamond },

        };
        int GetMarkerSizeByPeriod(string period)
        {
            return markerSizeByPeriod.ContainsKey(period) ? markerSizeByPeriod[period] : 3;
        }
        /// <summary>
        /// Returns none when the Markers check box is off or the period is unknown, so such series
        /// draw as plain lines; cbMarkerEnable_CheckedChanged applies this again to existing
        /// series.
        /// </summary>
        MarkerShape GetMarkerShapeByPeriod(string period)
        {
            return cbMarkerEnable.Checked && markerTypeByPeriod.ContainsKey(period) ? markerTypeByPeriod[period] : MarkerShape.none;
        }
        /// <summary>
        /// Builds one chart and its visibility check box from a group's data, adds both to the
        /// scrolling panel and registers the chart in the per-chart dictionaries. It returns null
        /// and adds nothing when no series has points. It also adjusts Parameters.XMin and XMax so
        /// that the shared window stays within this chart's data.
        /// </summary>
        public FormsPlot CreatePlot(Archive.PlotData plotData, int plotHeight)
        {
            // The check box is named "cb" plus the group name; cbVolume_CheckedChanged strips that
            // prefix to find the group and the chart named "plot" plus the same name.
            var cb = new GroupHideCheckBox()
            {
                Name = "cb" + plotData.Name,
                Text = plotData.Title,
                AutoSize = true,
                Checked = VisibleGroups.Contains(plotData.Name),
                Margin = new Padding(3, 3, 0, 0)
            };
            cb.CheckedChanged += new EventHandler(cbVolume_CheckedChanged);
            var plot = new FormsPlot()
            {
                Height = plotHeight,
                Name = "plot" + plotData.Name,
                Margin = new Padding(0),
                MinimumSize = new System.Drawing.Size(400, 200)
            };
            // The chart starts hidden unless its group is in VisibleGroups.
            plot.Visible = cb.Checked;
            cb.Checked = plot.Visible;
            // The wheel over the check box is swallowed so it does not scroll the panel; over a
            // chart the wheel zooms instead, because ScrollWheelZoom is enabled below.
            cb.MouseWheel += new MouseEventHandler(flow_MouseWell);
            plot.MouseMove += new MouseEventHandler(plot_MouseMove);
            plot.MouseLeave += new EventHandler(plot_MouseLeave);
            List<ScatterPlot> allScatterPlots = new List<ScatterPlot>();
            var plotsByPeiod = new Dictionary<string, List<ScatterPlot>>();
            // Six palette colours, two for each period, used in the order the series arrive.
            string[] Colors = new string[] { "#d62728", "#ff7f0e", "#2ca02c", "#bcbd22", "#1f77b4", "#9467bd" };
            Dictionary<string, int> seriesInPeriod = new Dictionary<string, int>();
            // Palette offset for each period. Only these three keys are accepted, each with at
            // most two non-empty series; a third series or another key makes the lookup fail.
            Dictionary<string, int> start_col_number = new Dictionary<string, int>
            {
                {"hour", 0 },
                {"day", 2 },
                {"month", 4 }
            };
            // Earliest first X and latest last X over the non-empty series. Only the endpoints of
            // each series are read, so the span is correct when each series is sorted by X.
            double got_min = 1E+99, got_max = 1E-99;
            foreach (var data in plotData.ScatterDatas)
            {
                // Empty series are skipped: they use no colour, get no series object and do not
                // affect the range.
                if (data.X.Length > 0)
                {
                    if (!seriesInPeriod.ContainsKey(data.Period)) seriesInPeriod[data.Period] = 0;
                    // Each period starts at its own offset in the palette: hour series take
                    // colours 0 and 1, day 2 and 3, month 4 and 5. seriesInPeriod counts series already
                    // coloured within a period.
                    System.Drawing.Color cl = System.Drawing.ColorTranslator.FromHtml(Colors[seriesInPeriod[data.Period] + start_col_number[data.Period]]);
                    seriesInPeriod[data.Period]++;
                    ScatterPlot sp = plot.Plot.AddScatter(data.X, data.Y, color: cl, lineWidth: 2, markerSize: GetMarkerSizeByPeriod(data.Period), markerShape: GetMarkerShapeByPeriod(data.Period));
                    if (data.X.Length > 0)
                    {
                        if (data.X[0] < got_min) got_min = data.X[0];
                        if (data.X[data.X.Length - 1] > got_max) got_max = data.X[data.X.Length - 1];
                    }
                    sp.Label = data.Title;
                    // Series of periods not in VisiblePeriods are created hidden, so ticking that
                    // period later only has to switch visibility.
                    sp.IsVisible = VisiblePeriods.Contains(data.Period);
                    allScatterPlots.Add(sp);
                    if (!plotsByPeiod.ContainsKey(data.Period)) plotsByPeiod[data.Period] = new List<ScatterPlot>();
                    plotsByPeiod[data.Period].Add(sp);
                }
            }
            // A group with no points produces no chart, and UpdatePlots skips the null result.
            if (allScatterPlots.Count == 0)
            {
                plot = null;
                return null;
            }
            flowLayoutPanel.Controls.Add(cb);
            flowLayoutPanel.Controls.Add(plot);
            // The highlight marker and tooltip are added after the series and start hidden until
            // the mouse comes near a point.
            var hp = plot.Plot.AddPoint(0, 0, color: System.Drawing.Color.Red, size: 15, markerShape: MarkerShape.openCircle);
            hp.IsVisible = false;
            HighlightedPoints[plot] = hp;
            var tp = new TooltipX()
            {
                Padding = 1
            };
            Tolltips[plot] = tp;
            plot.Plot.Add(tp);
            plot.Plot.XAxis.PixelSnap(snap: true);
            plot.Plot.YAxis.PixelSnap(snap: true);
            // The top and right axes get a font size of 1 so that their labels take almost no
            // space.
            plot.Plot.XAxis2.LabelStyle(fontSize: 1);
            plot.Plot.YAxis2.LabelStyle(fontSize: 1);
            // X values are OLE Automation dates, as the tooltip's DateTime.FromOADate shows, so
            // the ticks are formatted as dates.
            plot.Plot.XAxis.DateTimeFormat(true);
            plot.Plot.XAxis.IsScrollVisible = true;
            // Fit the axes to the data first, so that prevAxisLimits holds this chart's
            // auto-fitted span.
            plot.Plot.AxisAuto();
            var prevAxisLimits = plot.Plot.GetAxisLimits();
            // An empty or inverted saved window (XMin >= XMax, as when both are zero) means no
            // window is set yet, so this chart's data span becomes the shared window.
            if (Parameters.XMin >= Parameters.XMax)
            {
                Parameters.XMin = got_min;
                Parameters.XMax = got_max;
            }
            else
            {
                // Otherwise the saved window keeps its width but slides right when it starts
                // before the data. Example: saved 10..20 with an auto-fit left edge of 12 gives
                // deltaMin 2, so the window becomes 12..22.
                double asMinX = prevAxisLimits.XMin;
                double deltaMin = asMinX - Parameters.XMin;
                if (deltaMin > 0 && got_min < asMinX) asMinX = got_min;
                deltaMin = asMinX - Parameters.XMin;
                if (deltaMin > 0)
                {
                    Parameters.XMin = asMinX;
                    Parameters.XMax += deltaMin;
                }
                // The right edge works the same way: a window that ends past the data slides left,
                // then is clipped at got_min if sliding moved it before the first point. Example:
                // saved 25..40 with an auto-fit right edge of 35 becomes 20..35.
                double asMaxX = prevAxisLimits.XMax;
                double deltaMax = Parameters.XMax - asMaxX;
                if (deltaMax > 0 && got_max > asMaxX) asMaxX = got_max;
                deltaMax = Parameters.XMax - asMaxX;
                if (deltaMax > 0)
                {
                    Parameters.XMax = asMaxX;
                    Parameters.XMin -= deltaMax;
                    if (Parameters.XMin < got_min) Parameters.XMin = got_min;
                }
            }
            // The view shows the shared window, while the outer limits stop panning or zooming
            // beyond the data span.
            plot.Plot.SetAxisLimits(xMin: Parameters.XMin, xMax: Parameters.XMax);
            plot.Plot.SetOuterViewLimits(xMin: got_min, xMax: got_max);
            ScatterPlots[plot] = plotsByPeiod;
            LastHighlightedIndexs[plot] = -1;
            // Every zoom or pan the user makes on this chart is copied to the other charts by
            // OnAxesChanged.
            plot.AxesChanged += OnAxesChanged;
            plot.Configuration.ScrollWheelZoom = true;
            return plot;
        }
        /// <summary>
        /// Drops a chart's per-chart state. The control itself leaves the panel separately, when
        /// UpdatePlots clears the panel.
        /// </summary>
        void RemovePlot(FormsPlot plot)
        {
            ScatterPlots.Remove(plot);
            HighlightedPoints.Remove(plot);
            LastHighlightedIndexs.Remove(plot);
            LastHighlightedPoints.Remove(plot);
            Tolltips.Remove(plot);
        }

        /// <summary>
        /// Sets the marker shape again on every series of the visible charts, and redraws a chart
        /// only if one of its series changed; hidden charts keep their old shapes.
        /// </summary>
        private void cbMarkerEnable_CheckedChanged(object sender, EventArgs e)
        {
            foreach (var fp in ScatterPlots)
            {
                if (!fp.Key.Visible)
                {
                }
                else
                {
                    bool IsReload = false;
                    foreach (var p in fp.Value)
                    {
                        foreach (ScatterPlot sj in p.Value)
                        {
                            var needShape = GetMarkerShapeByPeriod(p.Key);
                            if (sj.MarkerShape != needShape)
                            {
                                sj.MarkerShape = needShape;
                                IsReload = true;
                            }
                        }
                    }
                    if (IsReload) fp.Key.Refresh(false, false);
                }
            }
        }

        /// <summary>
        /// The cast holds because this handler is attached only to MouseWheel, which WinForms
        /// raises with HandledMouseEventArgs.
        /// </summary>
        void flow_MouseWell(object sender, EventArgs e)
        {
            // тушим скроллинг на flowLayoutPanel
            ((HandledMouseEventArgs)e).Handled = true;
        }

        /// <summary>
        /// Hides the tooltip and highlight and forgets the remembered point, so the next mouse move
        /// draws them again even at the same point.
        /// </summary>
        void plot_MouseLeave(object sender, EventArgs e)
        {
            if (sender is FormsPlot fp)
            {
                bool need_refr = false;
                if (Tolltips.ContainsKey(fp))
                {
                    need_refr = true;
                    Tolltips[fp].IsVisible = false;
                }
                if (HighlightedPoints.ContainsKey(fp))
                {
                    need_refr = true;
                    HighlightedPoints[fp].IsVisible = false;
                }
                LastHighlightedPoints.Remove(fp);
                if (need_refr)
                {
                    fp.Refresh(false, false);
                }
            }
        }

        /// <summary>
        /// Highlights the data point nearest the cursor among the chart's visible series and shows
        /// its tooltip. It takes the point closest in X from each series, then picks among those by
        /// a distance in which Y is scaled to X units. The chart redraws only when the chosen point
        /// differs from the last one.
        /// </summary>
        void plot_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (sender is FormsPlot fp)
            {
                // определяем позицию в координатах графика
                (double mouseCoordX, double mouseCoordY) = fp.GetMouseCoordinates();
                // находим ближайшие точки на линиях
                var points = new Dictionary<ScatterPlot, (double x, double y)>();
                // The indexer throws if the chart has no entry in ScatterPlots.
                var scP = ScatterPlots[fp];
                foreach (var spx in scP.Values)
                {
                    foreach (var sp in spx)
                    {
                        if (sp.IsVisible)
                            points[sp] = sp.GetPointNearestX(mouseCoordX);
                    }
                }
                if (points.Count > 0)
                {
                    // находим ближайшую
                    double min_dist = 1e32;
                    (double x, double y)? nearestPoint = null;
                    ScatterPlot hit_plot = null;
                    foreach (var p in points)
                    {
                        var plot = p.Key;
                        // учитываем масштабирование координат из-за несоответствия аспекта
                        var limits = plot.GetAxisLimits();
                        double spanY = limits.YMax - limits.YMin;
                        double aspect = spanY > 1e-06 ? (limits.XMax - limits.XMin) / spanY : 1;
                        var pnt = p.Value;
                        double dx = Math.Abs(pnt.x - mouseCoordX);
                        double dy = Math.Abs(pnt.y - mouseCoordY) * aspect;
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        if (dist < min_dist)
                        {
                            min_dist = dist;
                            nearestPoint = pnt;
                            hit_plot = plot;
                        }
                    }
                    if (nearestPoint.HasValue)
                    {
                        // Redraw only when the nearest point changed; a missing entry means
                        // nothing is highlighted yet.
                        if ((!LastHighlightedPoints.ContainsKey(fp)) || (!LastHighlightedPoints[fp].Equals(nearestPoint)))
                        {
                            var highlight = HighlightedPoints[fp];
                            highlight.X = nearestPoint.Value.x;
                            highlight.Y = nearestPoint.Value.y;
                            highlight.IsVisible = true;
                            var tp = Tolltips[fp];
                            tp.IsVisible = true;
                            // The tooltip text is the series label, the value rounded to four
                            // decimals, and X converted from an OLE Automation date. Example:
                            // 12.345678 times 10000 rounds to 123457, so it shows 12.3457.
                            tp.Label = $"{hit_plot.Label}\n{Math.Round(highlight.Y * 10000) / 10000}\n{DateTime.FromOADate(highlight.X):dd.MM.yyyy HH:mm}";
                            tp.X = highlight.X;
                            tp.Y = highlight.Y;
                            LastHighlightedPoints[fp] = nearestPoint;
                            fp.Refresh(false, false);
                        }
                        return;
                    }
                }
                // Reached when the chart has no visible series; this clears any highlight left
                // from before, such as one on a period that was just hidden.
                if (HighlightedPoints.ContainsKey(fp) && HighlightedPoints[fp].IsVisible)
                {
                    HighlightedPoints[fp].IsVisible = false;
                    Tolltips[fp].IsVisible = false;
                    LastHighlightedPoints.Remove(fp);
                    fp.Refresh(false, false);
                }
            }

        }
        /// <summary>
        /// Archive check boxes are ticked from VisiblePeriods by their names, so cbHour maps to
        /// "hour". The delete button in the same group is not a CheckBox and is skipped.
        /// </summary>
        internal PlotForm(InspectorParameters.CInspectorParameters parameters, ReadReportsHandler doUpdate)
        {
            InitializeComponent();
            Parameters = parameters;
            DoUpdate = doUpdate;
            VisibleGroups = new SortedSet<string>(Parameters.VisibleGroups.Split(','));
            VisiblePeriods = new SortedSet<string>(Parameters.VisiblePeriods.Split(','));
            foreach (var item in gbArchive.Controls)
            {
                if (item is CheckBox cb)
                {
                    cb.Checked = VisiblePeriods.Contains(cb.Name.Substring(2).ToLower());
                }
            }
        }

        /// <summary>
        /// Re-entry guards: a second request made while a load runs is dropped, not queued.
        /// </summary>
        bool IsUpdatedPlots = false;
        bool IsUpdatedSn = false;
        /// <summary>
        /// Chart whose axis change is being copied to the others. It is non-null only while
        /// OnAxesChanged runs, and any AxesChanged that arrives in that time is ignored.
        /// </summary>
        FormsPlot AxesChangedPlot = null;

        /// <summary>
        /// Entry point after construction: it loads the serial numbers, and that in turn loads the
        /// plots.
        /// </summary>
        public void Init()
        {
            UpdateSn();
        }
        /// <summary>
        /// Reloads every chart for Parameters.LastPlotSn. The data is read on a worker thread, and
        /// the charts are built in a continuation on the UI thread. The period check box handlers
        /// are detached during the load, so ticking a box cannot act on charts that are being
        /// replaced.
        /// </summary>
        private void UpdatePlots()
        {
            if (this.IsDisposed || IsUpdatedPlots) return;
            IsUpdatedPlots = true;
            // Removal with a new delegate works because delegates with the same target and method
            // compare equal.
            cbHour.CheckedChanged -= new EventHandler(cbHour_CheckedChanged);
            cbDay.CheckedChanged -= new EventHandler(cbHour_CheckedChanged);
            cbMonth.CheckedChanged -= new EventHandler(cbHour_CheckedChanged);
            Archive.GetDates(Parameters.LastPlotSn, "day");
            Task
            .Factory
            .StartNew(() =>
            {
                // An empty serial number is sent as "0".
                return Archive.GetData(Parameters.LastPlotSn == "" ? "0" : Parameters.LastPlotSn);
            })
            .ContinueWith((res) =>
            {
                try
                {
                    if (!this.IsDisposed)
                    {
                        // Clearing the panel removes the old check boxes and charts, and
                        // RemovePlot drops their dictionary entries. FormsPlots stays null during
                        // the swap.
                        flowLayoutPanel.Controls.Clear();
                        if (FormsPlots != null)
                        {
                            var old = FormsPlots;
                            FormsPlots = null;
                            foreach (var pl in old)
                                RemovePlot(pl);
                        }
                        List<FormsPlot> l = new List<FormsPlot>();
                        int countVisiblePlot = 0;
                        foreach (Archive.PlotData data in res.Result)
                        {
                            if (VisibleGroups.Contains(data.Name)) countVisiblePlot++;
                        }
                        // The height divides the panel among the charts that start visible; see
                        // calcPlotHeight.
                        int plotHeight = calcPlotHeight(res.Result.Length, countVisiblePlot);
                        foreach (var data in res.Result)
                        {
                            var fp = CreatePlot(data, plotHeight);
                            if (fp != null)
                            {
                                l.Add(fp);
                                fp.RefreshRequest(ScottPlot.RenderType.LowQualityThenHighQualityDelayed);
                            }
                        }
                        if (!this.IsDisposed)
                        {
                            FormsPlots = l.ToArray();
                            this.Show();
                            foreach (var fp in FormsPlots)
                            {
                                fp.Width = flowLayoutPanel.Width - 32;
                                fp.Refresh(false, false);
                            }
                        }
                    }
                }
                finally
                {
                    if (!this.IsDisposed)
                    {
                        cbHour.CheckedChanged += new EventHandler(cbHour_CheckedChanged);
                        cbDay.CheckedChanged += new EventHandler(cbHour_CheckedChanged);
                        cbMonth.CheckedChanged += new EventHandler(cbHour_CheckedChanged);
                    }
                    // The flag is reset even when the form is disposed or the load failed, so it
                    // never stays set.
                    IsUpdatedPlots = false;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        /// <summary>
        /// The new selection becomes the remembered serial number and triggers a reload. If a load
        /// is already running, the UpdatePlots guard drops this call.
        /// </summary>
        private void cbSns_SelectedIndexChanged(object sender, EventArgs e)
        {
            Parameters.LastPlotSn = cbSns.Text;
            UpdatePlots();
        }
        /// <summary>
        /// Reloads the serial number list in the background and selects the remembered number
        /// again, or the first entry if that number is no longer in the list.
        /// </summary>
        private void UpdateSn()
        {
            if (this.IsDisposed || IsUpdatedSn) return;
            IsUpdatedSn = true;
            Task
            .Factory
            .StartNew(() =>
            {
                return Archive.GetSns();
            })
            .ContinueWith((res) =>
            {
                try
                {
                    if (!this.IsDisposed)
                    {
                        cbSns.Items.Clear();
                        cbSns.Items.AddRange(res.Result);
                        var idx = cbSns.Items.IndexOf(Parameters.LastPlotSn);
                        // If setting SelectedIndex changes the index, cbSns_SelectedIndexChanged
                        // starts the load and the UpdatePlots call below returns at its guard; if
                        // the index is unchanged, the call below does the load.
                        if (cbSns.Items.Count > 0) cbSns.SelectedIndex = idx < 0 ? 0 : idx;
                        UpdatePlots();
                    }
                }
                finally
                {
                    IsUpdatedSn = false;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        /// <summary>
        /// Copies the changed chart's X range into Parameters and onto each other chart whose X
        /// limits differ, then redraws those charts. Their Y limits are left as they are.
        /// </summary>
        void OnAxesChanged(object sender, EventArgs e)
        {
            if (FormsPlots == null) return;
            if (AxesChangedPlot != null) return;
            AxesChangedPlot = (FormsPlot)sender;
            try
            {
                var sa = AxesChangedPlot.Plot.GetAxisLimits();
                Parameters.XMin = sa.XMin;
                Parameters.XMax = sa.XMax;
                foreach (var p in FormsPlots)
                {
                    if (p != AxesChangedPlot)
                    {
                        // синхронизируем по оси X
                        var ak = p.Plot.GetAxisLimits();
                        if ((ak.XMin != sa.XMin) || (ak.XMax != sa.XMax))
                        {
                            p.Plot.SetAxisLimits(xMin: sa.XMin, xMax: sa.XMax);
                            p.Refresh(false, false);
                        }
                    }
                }
            }
            finally
            {
                AxesChangedPlot = null;
            }
        }
        /// <summary>
        /// Depth-first search by Name that starts with ParentCntl itself; it returns the first
        /// match or null.
        /// </summary>
        static Control GetControlByName(Control ParentCntl, string NameToSearch)
        {
            if (ParentCntl.Name == NameToSearch)
                return ParentCntl;
            foreach (Control ctrl in ParentCntl.Controls)
            {
                Control FoundCntl = GetControlByName(ctrl, NameToSearch);
                if (FoundCntl != null)
                    return FoundCntl;
            }
            return null;
        }

        /// <summary>
        /// Handler for a group check box: it updates VisibleGroups and Parameters, shows or hides
        /// the matching chart and divides the panel height again.
        /// </summary>
        private void cbVolume_CheckedChanged(object sender, EventArgs e)
        {
            var cb = sender as CheckBox;
            var nm = cb.Name.Remove(0, 2);
            if (cb.Checked)
                VisibleGroups.Add(nm);
            else
                VisibleGroups.Remove(nm);
            Parameters.VisibleGroups = string.Join(",", VisibleGroups);
            // This depends on the chart being named "plot" plus the group name, as CreatePlot sets
            // it.
            GetControlByName(this, $"plot{nm}").Visible = cb.Checked;
            PlotForm_ResizeEnd(null, null);
        }
        /// <summary>
        /// Subtracts one default check box height per group from the panel's client height, then
        /// divides the rest evenly among the visible charts, with 208 pixels as the minimum.
        /// Example: a height of 600, 4 groups with 24-pixel boxes and 2 visible charts give (600 -
        /// 96) / 2 = 252.
        /// </summary>
        int calcPlotHeight(int countPlot, int countVisiblePlot)
        {
            if (countVisiblePlot == 0)
                return 208;
            int groupHideCheckBoxHeight = new CheckBox().Height * countPlot;
            int ret = (flowLayoutPanel.ClientSize.Height - groupHideCheckBoxHeight) / countVisiblePlot;
            if (ret < 208) ret = 208;
            return ret;
        }

        /// <summary>
        /// Also called directly by cbVolume_CheckedChanged with null arguments. Every panel control
        /// that is not a chart is counted as a group check box.
        /// </summary>
        private void PlotForm_ResizeEnd(object sender, EventArgs e)
        {
            int countGroupHideCheckBox = 0;
            int countVisiblePlot = 0;
            foreach (Control plot in flowLayoutPanel.Controls)
            {
                if (plot is FormsPlot)
                {
                    if (plot.Visible) countVisiblePlot++;
                }
                else countGroupHideCheckBox++;
            }
            if (countVisiblePlot == 0) return;
            int plotHeight = calcPlotHeight(countGroupHideCheckBox, countVisiblePlot);
            foreach (var plot in FormsPlots)
            {
                if (plot.Visible)
                {
                    plot.Height = plotHeight;
                    plot.Width = flowLayoutPanel.Width - 32;
                }
            }
        }

        private void cbReportPeriodMode_KeyPress(object sender, KeyPressEventArgs e)
        {
            //Запрет ввода
            e.Handled = true;
        }
        /// <summary>
        /// Set while a report request is pending; onGetReportData acts only while it is set, so a
        /// result that arrives with no request pending is ignored.
        /// </summary>
        bool IsWaitGetReportData = false;
        /// <summary>
        /// Called when reports arrive: it enables the button again and reloads the serial numbers,
        /// which also reloads the charts.
        /// </summary>
        public void onGetReportData()
        {
            if (IsWaitGetReportData)
            {
                btnReadData.Enabled = true;
                IsWaitGetReportData = false;
                UpdateSn();
            }
        }
        /// <summary>
        /// Called when the request ends without data: it enables the button again without
        /// reloading.
        /// </summary>
        public void onBreakReport()
        {
            btnReadData.Enabled = true;
            IsWaitGetReportData = false;
        }


        /// <summary>
        /// Builds the set of report modes from the ticked archive check boxes and passes it to
        /// DoUpdate. The button stays disabled until onGetReportData or onBreakReport is called.
        /// </summary>
        private void btnReadData_Click_1(object sender, EventArgs e)
        {
            HashSet<CounterInspector.ReportMode> reportSet = new HashSet<CounterInspector.ReportMode>();
            if (cbHour.Checked) reportSet.Add(CounterInspector.ReportMode.HourReportByPeriod);
            if (cbDay.Checked) reportSet.Add(CounterInspector.ReportMode.ReportAllDays);
            if (cbMonth.Checked) reportSet.Add(CounterInspector.ReportMode.ReportByMonth);
            if (reportSet.Count > 0)
            {
                IsWaitGetReportData = true;
                btnReadData.Enabled = false;
                DoUpdate(reportSet);
            }
            else
            {
                MessageBox.Show("Не выбран тип архива", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void flowLayoutPanel_Paint(object sender, PaintEventArgs e)
        {

        }
        /// <summary>
        /// Smallest first X and largest last X over the visible series of visible charts; if there
        /// are none, the result keeps its starting values of 1E+32 and -1E+32.
        /// </summary>
        MinMaxX getPlotsXRange()
        {
            double minX = 1E+32;
            double maxX = -1E+32;
            foreach (var fp in ScatterPlots)
            {
                if (!fp.Key.Visible)
                {
                }
                else
                {
                    foreach (var p in fp.Value)
                    {
                        foreach (ScatterPlot sj in p.Value)
                        {
                            if (!sj.IsVisible)
                            {
                            }
                            else if (sj.Xs.Length > 0)
                            {
                                double first = sj.Xs[0];
                                double last = sj.Xs[sj.Xs.Length - 1];
                                if (minX > first) minX = (float)first;
                                if (maxX < last) maxX = (float)last;
                            }
                        }
                    }
                }
            }
            return new MinMaxX(minX, maxX);
        }
        /// <summary>
        /// On visible charts, each series is shown when its period key appears as text inside
        /// Parameters.VisiblePeriods.
        /// </summary>
        void ApplyVisiblePeriods()
        {
            foreach (var fp in ScatterPlots)
            {
                if (!fp.Key.Visible)
                {
                }
                else
                {
                    foreach (var p in fp.Value)
                    {
                        foreach (ScatterPlot sj in p.Value)
                        {
                            sj.IsVisible = Parameters.VisiblePeriods.Contains(p.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared handler for the three archive check boxes. It updates VisiblePeriods and
        /// Parameters, shows or hides that period's series on every chart, then refits Y on the
        /// visible charts that have the period. The delete button stays enabled only while at least
        /// one period is ticked.
        /// </summary>
        private void cbHour_CheckedChanged(object sender, EventArgs e)
        {
            if ((FormsPlots != null) && (sender is CheckBox cb))
            {
                string name = cb.Name.Remove(0, 2).ToLower();
                if (cb.Checked)
                    VisiblePeriods.Add(name.ToLower());
                else
                    VisiblePeriods.Remove(name.ToLower());
                btnDeleteData.Enabled = VisiblePeriods.Count > 0;
                Parameters.VisiblePeriods = string.Join(",", VisiblePeriods);
                var savedXAxesRange = getPlotsXRange();
                string nm = cb.Name.Substring(2).ToLower();
                foreach (var fp in ScatterPlots)
                {
                    if (fp.Value.ContainsKey(nm))
                    {
                        foreach (var sj in fp.Value[nm])
                            sj.IsVisible = cb.Checked;
                    }
                }
                // пересчитываем размах по X, обновляем контролы
                var updatedXAxesRange = getPlotsXRange();
                bool bManageYAxe = false;
                foreach (var fp2 in ScatterPlots)
                {
                    if (fp2.Value.ContainsKey(nm) || bManageYAxe)
                    {
                        var fp = fp2.Key;
                        if (fp.Visible)
                        {
                            // Only Y is refitted; X stays on the shared window.
                            fp.Plot.AxisAutoY();
                            fp.Refresh(false, false);
                        }
                    }
                }
            }
        }

        private void PlotForm_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        private void cbHour_CheckedChanged_1(object sender, EventArgs e)
        {

        }

        private void cbDay_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void cbMonth_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Asks for confirmation, naming the ticked archive kinds and the meter, then deletes those
        /// periods' data and reloads starting from the serial number list. The kinds come from the
        /// sorted set, so "day" comes before "hour" and "month".
        /// </summary>
        private void btnDeleteData_Click(object sender, EventArgs e)
        {
            Dictionary<string, string> periodPhrase = new Dictionary<string, string>
            {
                { "hour","часового" },
                { "day","суточного" },
                { "month","месячного" },
            };
            List<string> phrases = new List<string>();
            List<string> periods = new List<string>();
            foreach (var period in VisiblePeriods)
            {
                if (periodPhrase.ContainsKey(period))
                {
                    var p = periodPhrase[period];
                    if (p != "")
                    {
                        phrases.Add(p);
                        periods.Add(period);
                    }
                }
            }
            string res;
            // One or two kinds are named in the message; any other count uses the default wording.
            switch (phrases.Count)
            {
                case 1:
                    res = phrases[0] + " архива";
                    break;
                case 2:
                    res = phrases[0] + " и " + phrases[1] + " архивов";
                    break;
                default:
                    res = "всех архивов";
                    break;
            }
            if (MessageBox.Show("При нажатии кнопки \"Ok\"\n будут удалены данные " + res + "\n прибора учета № " + Parameters.LastPlotSn, "Удаление данных", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                Archive.DeleteData(Parameters.LastPlotSn, periods.ToArray());
                UpdateSn();
            }
        }
    }
}
