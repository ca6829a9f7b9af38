/*
 * Works around charts that SpreadsheetGear renders incorrectly, such as doughnuts, patterned
 * fills, waterfalls, data tables, stacked categories and leader lines, by altering the chart
 * before rendering, painting onto the rendered bitmap and then undoing the alterations.
 * PrepareChart runs first. It gathers the chart's used colours and gives patterned fills, labels
 * and axis elements unique probe colours. It then renders chart copies made through ChartCopier,
 * scans their pixels to find where those elements land, and records the original settings it
 * replaces. UpdateImage takes the rendered bitmap, paints a spare background colour behind it,
 * draws the corrections in a fixed order and makes that background transparent; RestoreChart then
 * reverses the recorded changes on the live chart, and both read state that PrepareChart sets.
 * Probe colours come from GetFreeColor over one shared set, which keeps them apart from the series
 * colours and from one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Web.Mvc.Model;
using SpreadsheetGear.Shapes;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using SpreadsheetGear;
using SpreadsheetGear.Drawing;
using SpreadsheetGear.Charts;

namespace TalmeVio.Web.Mvc.View
{
    /// <summary>
    /// This class re-models charts that are not correctly handled by the SpreadsheetGear renderer
    /// 
    /// e.g. Doughnut charts are rendered as pie charts, by performing this polyfill we get a proper doughnut
    /// </summary>
    public class ChartPolyfillRenderer
    {
        /// <summary>
        /// Maps TalmeVio data label position to SpreadsheetGear data label position
        /// </summary>
        private static readonly Dictionary<int, DataLabelPosition> _dlpConvertor
            = new Dictionary<int, DataLabelPosition>()
                {
                    { 6, DataLabelPosition.Mixed },
                    { 2, DataLabelPosition.OutsideEnd },
                    { 3, DataLabelPosition.InsideEnd },
                    { -4108, DataLabelPosition.Center },
                    { 4, DataLabelPosition.InsideBase },
                    { 0, DataLabelPosition.Above },
                    { 1, DataLabelPosition.Below },
                    { -4131, DataLabelPosition.Left },
                    { -4152, DataLabelPosition.Right },
                    { 5, DataLabelPosition.BestFit },
                    { 7, DataLabelPosition.Custom },
                };
        /// <summary>
        /// The web book containing the chart
        /// </summary>
        private WebBook _book;

        /// <summary>
        /// The chart to polyfill
        /// </summary>
        private WebChart _chart;

        /// <summary>
        /// The shape containing the SpreadsheetGear chart
        /// </summary>
        private IShape _shape;

        /// <summary>
        /// A colour that was not used in the source chart, used for masking when generating the polyfills
        /// </summary>
        private System.Drawing.Color _whitestColor;

        /// <summary>
        /// List of patterns to fill on the chart
        /// </summary>
        private List<PatternFill> _fill;

        /// <summary>
        /// List of colours used in the source image, we use this to generate a new free colour
        /// </summary>
        private HashSet<System.Drawing.Color> _usedColours;

        /// <summary>
        /// List of series chart types, we store this so we can restore a modified chart
        /// </summary>
        private List<ChartType> _seriesTypes;

        /// <summary>
        /// List of data label changes we make, we store this so we can restore the modifed chart
        /// </summary>
        private Dictionary<IPoint, int> _dataLabelChanges;

        /// <summary>
        /// Data label changed because it was null, i.e. series name was added
        /// </summary>
        private const int DLC_WAS_NULL = 0;

        /// <summary>
        /// Data label was changed because we added "series.name ,"
        /// </summary>
        private const int DLC_WAS_AUTO = 1;

        /// <summary>
        /// The series that was changed for RalteTra trick
        /// </summary>
        private ISeries _restoreZebraErrorSeries;

        /// <summary>
        /// Set when doughnut series carry data labels, or after PreparePieDonutLabels runs.
        /// UpdateImage then redraws the pie labels, and PrepareChart uses the flag to skip a second
        /// PreparePieDonutLabels pass once PrepareDoughnuts has already done one on the same chart.
        /// </summary>
        private bool _applyPieDonutLabels;
        /// <summary>
        /// Keyed by the ARGB value of the probe colour given to each label on the chart copy. The
        /// value keeps the label's original font, fill, position and text, so ApplyPieDonutLabels
        /// can draw it again.
        /// </summary>
        private Dictionary<int, DataLabelFormatStore> _pieColorToLabel;
        /// <summary>
        /// Pixel rectangles of each probe colour found in the rendered copy, keyed like the
        /// previous dictionary. A label whose colour never reaches the bitmap has no entry here and
        /// is not redrawn.
        /// </summary>
        private Dictionary<int, Rectangle> _pieLabelPositions;
        /// <summary>
        /// Settings of the labels hidden on the live chart during preparation, with their series
        /// and point indices, so RestorePieDonutLabels can turn them back on.
        /// </summary>
        private List<DataLabelSettingsStore> _restorePieDataLabels;
        /// <summary>
        /// Padding in points added to the plot area offsets when locating the pie and the data
        /// table. GetPieArea adds it to Left and Top before converting to pixels.
        /// </summary>
        private const float defaultPaddingPt = 4f;

        /// <summary>
        /// Rectangles of the leader line probe colours found after the labels are moved to their
        /// default places, so they mark where each line starts, near its data point.
        /// </summary>
        private Dictionary<int, Rectangle> _leaderStarts;
        /// <summary>
        /// Rectangles of the same probe colours found while the labels sit at their custom
        /// positions, so they mark where each line ends.
        /// </summary>
        private Dictionary<int, Rectangle> _leaderEnds;
        /// <summary>
        /// Maps each leader line probe colour to the index of the series that owns the label, so
        /// the drawn line takes that series' style from the model.
        /// </summary>
        private Dictionary<int, int> _colorToSeries;

        /// <summary>
        /// Data table layout, filled by PrepareDataTable and read by ApplyDataTable. Heights and
        /// widths are in output pixels and already multiplied by the hatch scale factor.
        /// </summary>
        private int _tableHeight;
        private List<TableCategory> _categories;
        private int _titleHeight;
        private int _rowHeight;
        private int _seriesWidth;
        private int _legendSpace;
        /// <summary>
        /// Category axis tick label settings saved before the axis labels are turned into probe
        /// glyphs. RestoreDataTable writes them back.
        /// </summary>
        private TickLabelPosition _saveTickLabelPos;
        private int _saveTickLabelSpacing;
        private string _saveTickLabelFont;
        private int _saveTickLabelOrientation;
        private SpreadsheetGear.Color _saveTickLabelColour;
        private double _saveTickLabelFontSize;
        /// <summary>
        /// Each series' XValues in series order, saved before they are replaced by placeholder
        /// arrays and restored by the same index.
        /// </summary>
        private List<object> _saveXValues;
        private bool _saveAxisBetween;
        /// <summary>
        /// True when the category range has more than one row and more than one column.
        /// </summary>
        private bool _categoriesMultiLine;
        /// <summary>
        /// Number of table columns, taken as the largest category column plus one. For three
        /// categories in columns 0, 1 and 2 it is 3.
        /// </summary>
        private int _categoryCount;
        /// <summary>
        /// Number of category header rows, taken as the largest category row plus one.
        /// </summary>
        private int _categoryRowCount;
        /// <summary>
        /// True for a real data table, which adds one value row per series. False when the table
        /// only redraws stacked category headers.
        /// </summary>
        private bool _showDatatableValues;
        /// <summary>
        /// Plot area position saved alongside its size, so RestoreDataTable can put both back.
        /// </summary>
        private ChartElementPosition _plotAreaPosition;

        /// <summary>
        /// Holds the book, its TalmeVio chart model and the SpreadsheetGear shape. The model
        /// (WebChart) supplies patterns, waterfall settings and leader line styles; the shape's
        /// chart is what gets altered, rendered and restored.
        /// </summary>
        public ChartPolyfillRenderer(WebBook book, WebChart chart, IShape shape)
        {
            this._book = book;
            this._chart = chart;
            this._shape = shape;
            this._usedColours = new HashSet<System.Drawing.Color>();
            // The stacked-category flag is computed once here, from the chart's category ranges,
            // before PrepareChart replaces any series XValues with placeholder arrays. Later reads
            // of HasStackedCategories see this stored value.
            UpdateHasStackedCategories();
        }

        /// <summary>
        /// Are there any polyfills to apply to the chart
        /// </summary>
        internal bool HasPolyfills
        {
            get
            {
                // UpdateImage returns its input untouched when this is false and no pie label
                // redraw was set up. Several checks read the live chart, so their result can
                // change once PrepareChart has altered it. IsDonutChart, for example, stays true
                // through the stored series types.
                return HasPatterns || IsDonutChart || IsPieChartWithNoCenteredLabels || HasDataLabelChanges
                    || HasDataTable || HasLeaderLines || IsWaterfall || HasStackedCategories || IsRalteTra;
            }
        }

        private bool IsRalteTra
        {
            get
            {
                return false;
            }
        }

        private bool HasDataTable
        {
            get
            {
                return _shape.HasChart && _shape.Chart.HasDataTable;
            }
        }

        private bool HasLeaderLines
        {
            get
            {
                // A series qualifies when the model marks it for leader lines and its live
                // counterpart has at least one point whose label sits at a custom position.
                if (_shape.HasChart)
                {
                    var shapechart = _shape.Chart;
                    // Series are paired by index, up to the shorter of the two collections, so
                    // extra series on either side are ignored.
                    var chartCount = Math.Min(shapechart.SeriesCollection.Count, _chart.SeriesCollection.Count);
                    for (var seriesi = 0; seriesi < chartCount; ++seriesi)
                    {
                        var series = _chart.SeriesCollection[seriesi];
                        if (series.HasLeaderLines)
                        {
                            var shapeseries = shapechart.SeriesCollection[seriesi];
                            for (var pointi = 0; pointi < shapeseries.Points.Count; ++pointi)
                            {
                                var shapepoint = shapeseries.Points[pointi];
                                // One custom-positioned label is enough. PrepareLeaderLines moves
                                // labels on a chart copy, not on the live chart, so this still
                                // holds when UpdateImage asks again.
                                if (shapepoint.HasDataLabel && shapepoint.DataLabel.Position == DataLabelPosition.Custom)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Check if the chart has point patterns
        /// </summary>
        private bool HasPatterns
        {
            get
            {
                // Patterns come from the model, not from the SpreadsheetGear chart. A chart with
                // no series has none.
                if (_shape.HasChart && _chart.SeriesCollection.Count > 0)
                {
                    // Series-level patterns are checked first, and the point-level scan runs only
                    // when no series has one. The result is recomputed on each read rather than
                    // stored.
                    var cached = _chart.SeriesCollection.Any(s => !String.IsNullOrEmpty(s.Pattern));

                    if (!cached)
                    {
                        // check for pattern on points
                        cached = _chart.SeriesCollection.SelectMany(s => s.Points).Any(p => !String.IsNullOrEmpty(p.Pattern));
                    }

                    return cached;
                }

                return false;
            }
        }

        /// <summary>
        /// Set once by UpdateHasStackedCategories from the constructor and not recomputed
        /// afterwards.
        /// </summary>
        private bool HasStackedCategories
        {
            get;
            set;
        }

        /// <summary>
        /// Spreadsheetgear is unable to handle the Ribbon offset of stacked categorial charts
        /// </summary>
        private void UpdateHasStackedCategories()
        {
            /*
             * SpreadsheetGear seemes to draw the ribbon incorrectly when there is certain data
             * 
             * Bar and scatter charts are not polyfilled
             */
            this.HasStackedCategories = false;

            // Charts with a data table skip this check, because the data table path already draws
            // the category headers.
            if (_shape.HasChart && !this.HasDataTable)
            {
                var chart = this._shape.Chart;

                for (var seriesi = 0; seriesi < chart.SeriesCollection.Count; ++seriesi)
                {
                    var chartSeries = chart.SeriesCollection[seriesi];

                    // Bar and scatter series are passed over, so their categories never trigger
                    // the stacked redraw.
                    if (IsBarChart(chartSeries.ChartType) || IsScatterChart(chartSeries.ChartType))
                    {
                        continue;
                    }

                    // XValues is read as reference text with its leading equals sign removed, then
                    // evaluated against the chart's sheet.
                    string categories = chart.SeriesCollection[seriesi].XValues.ToString().TrimStart('=');
                    IRange range = chart.Sheet.EvaluateRange(categories);

                    // A series whose categories do not evaluate to a range, such as a literal
                    // array, is skipped and the next series is tried.
                    if (range != null)
                    {
                        // Only rows with a defined, positive height count, so hidden rows do not
                        // make a range look taller than it displays.
                        var rows = 0;
                        foreach (IRange r in range.Rows)
                        {
                            if (r.RowHeightDefined == true && r.RowHeight > 0)
                            {
                                rows++;
                            }
                        }

                        // Columns are counted the same way, using defined positive widths.
                        var columns = 0;
                        foreach (IRange r in range.Columns)
                        {
                            if (r.ColumnWidthDefined == true && r.ColumnWidth > 0)
                            {
                                columns++;
                            }
                        }
                        // The first series with a range decides for the whole chart. A range two
                        // columns wide and five rows tall with everything visible gives rows 5 and
                        // columns 2, so the categories count as stacked. A single visible column
                        // gives columns 1, and the flag stays false.
                        if (rows > 1 && columns > 1)
                        {
                            this.HasStackedCategories = true;
                            return;
                        }
                        else
                        {
                            this.HasStackedCategories = false;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bar types excluded from stacked category detection. This list is narrower than the set
        /// that IsSimpleTable treats as bar charts.
        /// </summary>
        private bool IsBarChart(ChartType chartType)
        {
            switch (chartType)
            {
                case ChartType.BarClustered:
                case ChartType.BarOfPie:
                case ChartType.BarStacked:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Scatter and bubble types, which are also excluded from stacked category detection.
        /// </summary>
        private bool IsScatterChart(ChartType chartType)
        {
            return chartType == ChartType.XYScatter || chartType ==
            ChartType.XYScatterLines || chartType ==
            ChartType.XYScatterLinesNoMarkers || chartType ==
            ChartType.XYScatterSmooth || chartType ==
            ChartType.XYScatterSmoothNoMarkers || chartType ==
            ChartType.Bubble || chartType ==
            ChartType.Bubble3DEffect;
        }

        /// <summary>
        /// Check if the chart is a waterfall chart that needs redrawing
        /// </summary>
        private bool IsWaterfall
        {
            get
            {
                // Decided by the model's waterfall flag; the shape must still hold a chart.
                return _shape.HasChart && _chart.IsWaterfall;
            }
        }

        private bool HasDataLabelChanges
        {
            get
            {
                // Labels that show the series name are flagged in the model, and PrepareDataLabels
                // writes that name into the live labels' text.
                if (_shape.HasChart && _chart.SeriesCollection.Count > 0)
                {
                    // check for series name in datalabels
                    var cached = _chart.SeriesCollection.Any(s => s.DataLabel != null && s.DataLabel.ShowSeriesName);
                    if (!cached)
                    {
                        // check for series name on points
                        cached = _chart.SeriesCollection.SelectMany(s => s.Points).Any(p => p.DataLabel != null && p.DataLabel.ShowSeriesName);
                    }

                    return cached;
                }

                return false;
            }
        }

        private bool IsPieChartWithNoCenteredLabels
        {
            get
            {
                // Only the first series' type decides whether the chart is a pie. After
                // PrepareDoughnuts switches doughnut series to Pie, this can also become true for
                // a doughnut, which is why PrepareChart checks the pie label flag as well.
                if (_shape.HasChart && _shape.Chart.SeriesCollection.Count > 0)
                {
                    if (_shape.Chart.SeriesCollection[0].ChartType == ChartType.Pie || _shape.Chart.SeriesCollection[0].ChartType == ChartType.PieExploded)
                    {
                        // this shape has data labels that are not centered thus we need to polyfill non-center data labels
                        for (var i = 0; i < _shape.Chart.SeriesCollection.Count; ++i)
                        {
                            var ser = _shape.Chart.SeriesCollection[i];
                            // Center and BestFit labels are left to the renderer. Any other
                            // position on any series triggers the label redraw.
                            if (ser.HasDataLabels && ser.DataLabels.Position != DataLabelPosition.Center && ser.DataLabels.Position != DataLabelPosition.BestFit)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Check if the chart is a donut
        /// </summary>
        private bool IsDonutChart
        {
            get
            {
                // The && binds before the ||. The chart therefore counts as a doughnut either when
                // series types were saved by PrepareDoughnuts, or when the first series has a
                // doughnut type. The saved list keeps this true after the series have been
                // switched to Pie.
                return _shape.HasChart && _shape.Chart.SeriesCollection.Count > 0 && (
                   _seriesTypes != null && _seriesTypes.Count > 0 ||
                   _shape.Chart.SeriesCollection[0].ChartType == ChartType.Doughnut ||
                   _shape.Chart.SeriesCollection[0].ChartType == ChartType.DoughnutExploded);
            }
        }

        /// <summary>
        /// Perform the restore after generating the image
        /// </summary>
        public void RestoreChart()
        {
            // Each restore step checks its own saved state and does nothing when its preparation
            // did not run. After a PrepareChart that applied only some polyfills, only those are
            // reverted.
            if (_shape.HasChart)
            {
                var chart = _shape.Chart;
                RestorePatterns();

                // Series types go back before the pie labels are re-enabled further down, so the
                // restored label settings land on the chart's original series types.
                RestoreDoughnuts(chart);

                RestoreDataLabels();

                RestoreDataTable(chart);

                RestoreLeaderLines(chart);

                RestoreStackedCategories(chart);

                RestorePieDonutLabels(chart);

                RestoreRalteTra(chart);
            }
        }

        /// <summary>
        /// Restore patterns on restore chart
        /// </summary>
        private void RestorePatterns()
        {
            // AddPatternFill replaced each patterned fill's fore colour with a probe colour, and
            // this puts back the colour recorded before that. Back colours were never changed.
            if (_fill != null && _fill.Count > 0)
            {
                foreach (var patternfill in _fill)
                {
                    // restore the fore colour after the poyfill
                    patternfill.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(patternfill.ForeColour.ToArgb());
                }
            }
        }

        /// <summary>
        /// Restore doughnuts on restore chart
        /// </summary>
        /// <param name="c"></param>
        private void RestoreDoughnuts(IChart c)
        {
            // Types were saved in series order by PrepareDoughnuts, so the chart must still have
            // the same series count. SetPieChartType keeps point line visibility across the type
            // change.
            if (_seriesTypes != null && _seriesTypes.Count > 0)
            {
                for (var i = 0; i < c.SeriesCollection.Count; ++i)
                {
                    SetPieChartType(c, _seriesTypes[i], c.SeriesCollection[i]);
                }
            }
        }

        private void RestoreDataLabels()
        {
            // Each changed point goes back according to the kind of change recorded. A label that
            // did not exist is removed, and a label that had automatic text gets AutoText back in
            // place of the composed series-name text.
            if (_dataLabelChanges != null && _dataLabelChanges.Count > 0)
            {
                foreach (var kvp in _dataLabelChanges)
                {
                    switch (kvp.Value)
                    {
                        case DLC_WAS_NULL:
                            kvp.Key.HasDataLabel = false;
                            break;
                        case DLC_WAS_AUTO:
                            kvp.Key.DataLabel.AutoText = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Prepare the chart by performing the polyfill
        /// </summary>
        /// <param name="hatchScaleFactor"></param>
        public void PrepareChart(int hatchScaleFactor)
        {

            // The pattern list is reset on each call, so repeated preparation does not pile up
            // stale entries, and it is non-null even when nothing is polyfilled.
            _fill = new List<PatternFill>();

            if (HasPolyfills)
            {
                IChart chart = _shape.Chart;
                // Used colours are gathered before any probe colour is chosen, so the probes
                // differ from the series' own fill and line colours.
                PopulateUsedColours(chart);

                // The background colour that UpdateImage paints and then makes transparent. It is
                // white when white is unused, otherwise the next lower free ARGB value, such as
                // FFFFFFFE.
                _whitestColor = GetFreeColor(System.Drawing.Color.White);

                // Table below the chart column needs doing early because is modifies lots of settings
                if (HasDataTable)
                {
                    PrepareDataTable(chart, hatchScaleFactor, true);
                }

                // Patterns
                if (HasPatterns)
                {
                    PreparePatterns(chart);
                }

                // doughnut charts are not properly supported by S.G so we need to fix this
                if (IsDonutChart)
                {
                    PrepareDoughnuts(chart);
                }

                // PrepareDoughnuts may already have prepared the labels and set the flag. A second
                // pass would copy a chart whose labels are already hidden, and would replace the
                // stored labels and restore list with empty ones.
                if (IsPieChartWithNoCenteredLabels && !_applyPieDonutLabels)
                {
                    PreparePieDonutLabels(chart);
                }

                if (HasDataLabelChanges)
                {
                    PrepareDataLabels(chart);
                }

                if (HasLeaderLines)
                {
                    PrepareLeaderLines(chart);
                }

                // Stacked categories reuse the data table preparation, without the value rows.
                if (HasStackedCategories)
                {
                    PrepareStackedCategories(chart, hatchScaleFactor);
                }

                if (IsRalteTra)
                {
                    PrepareRalteTra(chart, hatchScaleFactor);
                }
            }
        }

        /// <summary>
        /// This hack increases the errorbars so that the lines look better position under the bars
        /// </summary>
        /// <param name="c"></param>
        /// <param name="hatchScaleFactor"></param>
        private void PrepareRalteTra(IChart c, int hatchScaleFactor)
        {
            // Make the errorbar length a bit longer
            for (var i = 0; i < c.SeriesCollection.Count; ++i)
            {
                var ser = c.SeriesCollection[i];

                if (ser.HasErrorBars && ser.Name == "Lines")
                {
                    _restoreZebraErrorSeries = ser;
                    SetErrorBarLength(ser, 1.635);
                }

                // remove the <axis> chart
                if (ser.Name == "Axis")
                {
                    ser.Format.Line.Visible = false;
                }

                // Find the max from Zebra's data series
                if (ser.XValues is string)
                {
                    if (ser.Name == "Max" || ser.Name == "Min")
                    {
                        string range = ser.XValues.ToString();
                        object val = _shape.Sheet.EvaluateValue(range.TrimStart('='));
                        if (!c.HasAxis[AxisType.Value, AxisGroup.Primary])
                        {
                            c.HasAxis[AxisType.Value, AxisGroup.Primary] = true;
                        }

                        if (val is double)
                        {
                            var dval = (double)val;

                            if (ser.Name == "Max")
                            {
                                c.Axes[AxisType.Value, AxisGroup.Primary].MaximumScale = dval + dval / 4;
                            }
                            else
                            {
                                c.Axes[AxisType.Value, AxisGroup.Primary].MinimumScale = dval + dval / 9;
                            }
                        }

                        c.HasAxis[AxisType.Value, AxisGroup.Primary] = false;

                    }
                }
            }
        }

        /// <summary>
        /// Helper method to update the length of error bars
        /// </summary>
        /// <param name="series"></param>
        /// <param name="newLength"></param>
        private void SetErrorBarLength(ISeries series, double newLength)
        {
            var c = series.ErrorBars.Format.Line.ForeColor.RGB;

            series.HasErrorBars = false;
            var err = series.ErrorBar(ErrorBarDirection.Y, ErrorBarInclude.Both, ErrorBarType.FixedValue, newLength);
            err.EndStyle = EndStyleCap.Cap;

            err.Format.Line.ForeColor.RGB = c;
        }

        /// <summary>
        /// Restore after the RalteTra hack
        /// </summary>
        /// <param name="c"></param>
        private void RestoreRalteTra(IChart c)
        {
            if (_restoreZebraErrorSeries != null)
            {
                SetErrorBarLength(_restoreZebraErrorSeries, 1.670);
            }
        }

        /// <summary>
        /// Prepare the donut polyfill
        /// Even though a donut is exposed as a pie
        /// </summary>
        /// <param name="c"></param>
        private void PrepareDoughnuts(IChart c)
        {
            // The label flag is cleared first and set again only if some series has data labels.
            _applyPieDonutLabels = false;
            _seriesTypes = new List<ChartType>();
            // One target type is picked from the first series and applied to every series:
            // DoughnutExploded becomes PieExploded, and any other type becomes Pie.
            var newType = c.SeriesCollection[0].ChartType == ChartType.DoughnutExploded ? ChartType.PieExploded : ChartType.Pie;
            for (var i = 0; i < c.SeriesCollection.Count; ++i)
            {
                var series = c.SeriesCollection[i];
                // Original types are stored in series order for RestoreDoughnuts. A non-empty list
                // also keeps IsDonutChart true.
                _seriesTypes.Add(series.ChartType);
                // -1 marks that no explosion was saved; only the exploded case records one.
                var savedExplode = -1;
                if (newType == ChartType.PieExploded)
                {
                    // Recording and restoring explode stops SpreadsheetGear incorrectly bumping up the explode for series after the first
                    savedExplode = series.Explosion;
                }

                SetPieChartType(c, newType, series);

                // Writes the recorded explosion back after the type change. For plain pies, the -1
                // marker skips this step.
                if (savedExplode >= 0d)
                {
                    series.Explosion = savedExplode;
                }

                // Any labelled series sets the flag. Those labels are then hidden on the live
                // chart and drawn by UpdateImage after the hole, at the middle of the ring.
                if (series.HasDataLabels)
                {
                    _applyPieDonutLabels = true;
                }
            }

            if (_applyPieDonutLabels)
            {
                PreparePieDonutLabels(c);
            }
        }

        /// <summary>
        /// Changes a series' chart type while keeping each point's line visibility. A point whose
        /// visibility was never defined is written back as explicitly hidden, so after this call
        /// every point has a defined value.
        /// </summary>
        private static void SetPieChartType(IChart c, ChartType newType, ISeries s)
        {
            // Save point dash states (that SpreadsheetGear loses on assignment)
            var dashes = new List<bool>();
            for (var point = 0; point < s.Points.Count; ++point)
            {
                var p = s.Points[point];
                dashes.Add(p.Format.Line.VisibleDefined ? p.Format.Line.Visible : false);
            }

            // Change type for the doughnut
            s.ChartType = newType;

            // Writes the values back by point index, so the point count must be the same after the
            // type change.
            for (var point = 0; point < s.Points.Count; ++point)
            {
                s.Points[point].Format.Line.Visible = dashes[point];
            }

        }

        private void PrepareDataLabels(IChart c)
        {
            // Keyed by the live point, with the kind of change as the value, for
            // RestoreDataLabels.
            _dataLabelChanges = new Dictionary<IPoint, int>();
            foreach (var series in _chart.SeriesCollection)
            {
                // Model series and points are matched to live ones by their Index and
                // bounds-checked, so model entries beyond the live chart are ignored.
                if (series.Index < c.SeriesCollection.Count)
                {
                    var chartseries = c.SeriesCollection[series.Index];
                    foreach (var point in series.Points)
                    {
                        if (point.Index < chartseries.Points.Count)
                        {
                            var chartpoint = chartseries.Points[point.Index];

                            if (point.DataLabel != null && point.DataLabel.ShowSeriesName)
                            {
                                // only do this for auto data labels
                                if (chartpoint.HasDataLabel == false || chartpoint.DataLabel.AutoText == true)
                                {
                                    int val;
                                    string name = null;

                                    // An existing automatic label keeps its current text, which is
                                    // appended after the series name.
                                    if (chartpoint.HasDataLabel)
                                    {
                                        val = DLC_WAS_AUTO; // true means we set the AutoText true
                                        name = chartpoint.DataLabel.Text;
                                    }
                                    else
                                    {
                                        // A missing label is created here and marked for removal
                                        // on restore.
                                        val = DLC_WAS_NULL;

                                        chartpoint.HasDataLabel = true;

                                        DataLabelPosition savedLabelPos;
                                        // A new label takes the position stored by TalmeVio when it
                                        // maps to a known one. Codes that are not mapped keep the
                                        // default.
                                        if (_dlpConvertor.TryGetValue(point.DataLabel.Position, out savedLabelPos)
                                            && chartpoint.DataLabel.Position != savedLabelPos)
                                        {
                                            chartpoint.DataLabel.Position = savedLabelPos;
                                        }
                                    }

                                    // Keyed by point, so a point visited twice keeps the last
                                    // recorded kind of change.
                                    _dataLabelChanges[chartpoint] = val;

                                    // For series Sales and existing text 42 the label becomes
                                    // "Sales, 42". A label that was created here gets just
                                    // "Sales", because name stays null.
                                    chartpoint.DataLabel.Text = chartseries.Name + (name == null ? null : ", " + name);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paints each patterned series and point that maps onto the live chart with its own probe
        /// colour, so the rendered image shows exactly where each pattern goes. ApplyPatterns later
        /// replaces those pixels with hatching, and RestorePatterns puts the colours back.
        /// </summary>
        private void PreparePatterns(IChart c)
        {
            // Apply temporary colours to decorate the chart correctly
            // we will fade out these colours by swapping after draw so they don't show

            // points are stacked on top of each other
            // problem
            // some series points have one pattern, and others have another
            System.Drawing.Color lastColour = _whitestColor;
            // lastColour threads through the loop. Each new probe is searched downward from the
            // previous one, so successive probes are distinct.
            for (var i = 0; i < c.SeriesCollection.Count; ++i)
            {
                var series = c.SeriesCollection[i];

                // The model series is found by its Index. A live series without a matching model
                // series gets no pattern.
                var cachedseries = _chart.SeriesCollection.FirstOrDefault(ps => ps.Index == i);
                if (cachedseries != null)
                {
                    // Point fore colours are captured before the series fill changes. A point with
                    // its own pattern can then be reset to its own colour before it receives a
                    // probe.
                    var savePoints = new Dictionary<int, SpreadsheetGear.Color>();
                    if (!String.IsNullOrEmpty(cachedseries.Pattern))
                    {
                        // apply series level patterns first... note that these are BELOW point level!
                        foreach (var cachedpoint in cachedseries.Points)
                        {
                            if (cachedpoint.Index < series.Points.Count)
                            {
                                var point = series.Points[cachedpoint.Index];

                                savePoints.Add(cachedpoint.Index, point.Format.Fill.ForeColor.RGB);
                            }
                        }
                        // The series probe is applied after the point colours are saved, and
                        // series-level fills are registered in the pattern list before that
                        // series' point-level ones.
                        lastColour = AddPatternFill(lastColour, series.Format.Fill, cachedseries.Pattern);
                    }

                    // points sometimes have unique patterns
                    foreach (var cachedpoint in cachedseries.Points)
                    {
                        // A point gets its own probe only when its pattern is set, differs from
                        // the series pattern, and its index exists on the live series.
                        if (!String.IsNullOrEmpty(cachedpoint.Pattern) &&
                            cachedpoint.Pattern != cachedseries.Pattern &&
                            cachedpoint.Index < series.Points.Count)
                        {
                            var point = series.Points[cachedpoint.Index];

                            // Restores the point colour saved before the series change, so that
                            // AddPatternFill records this colour as the one to bring back.
                            if (savePoints.ContainsKey(cachedpoint.Index))
                            {
                                point.Format.Fill.ForeColor.RGB = savePoints[cachedpoint.Index];
                            }

                            lastColour = AddPatternFill(lastColour, point.Format.Fill, cachedpoint.Pattern);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add a pattern fill to the fills for later processing
        /// </summary>
        /// <param name="lastColour"></param>
        /// <param name="fill"></param>
        /// <param name="pattern"></param>
        private System.Drawing.Color AddPatternFill(System.Drawing.Color lastColour, IFillFormat fill, string pattern)
        {
            // The original fore colour is kept so that RestorePatterns can put it back and
            // ApplyPatterns can use it as the hatch foreground.
            var fc = System.Drawing.Color.FromArgb(fill.ForeColor.RGB.ToArgb());

            // Searches downward from the previous probe. GetFreeColor registers the result, so the
            // next call cannot return it again.
            var backstop = GetFreeColor(lastColour);

            lastColour = backstop;
            // The fill becomes a flat probe colour, so in the rendered image this element's pixels
            // carry a colour not registered by any series or earlier probe.
            fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(backstop.ToArgb());

            HatchStyle style = GetHatchStyle(pattern);

            // Each entry pairs the fill with its probe, original fore colour, back colour and
            // hatch style; ApplyPatterns processes the entries in this order.
            _fill.Add(new PatternFill(fill, backstop, fc, GetColor(fill.BackColor), style));

            return lastColour;
        }

        /// <summary>
        /// Convert pattern styles to ones that DrawingDrawing2D understands
        /// </summary>
        /// <param name="stylename"></param>
        /// <returns></returns>
        private HatchStyle GetHatchStyle(string stylename)
        {
            // Unknown names start from BackwardDiagonal, but the default branch below overwrites
            // that value.
            HatchStyle style = HatchStyle.BackwardDiagonal;
            switch (stylename)
            {
                case "msoPattern5Percent": style = HatchStyle.Percent05; break;
                case "msoPattern10Percent": style = HatchStyle.Percent10; break;
                case "msoPattern20Percent": style = HatchStyle.Percent20; break;
                case "msoPattern25Percent": style = HatchStyle.Percent25; break;
                case "msoPattern30Percent": style = HatchStyle.Percent30; break;
                case "msoPattern40Percent": style = HatchStyle.Percent40; break;
                case "msoPattern50Percent": style = HatchStyle.Percent50; break;
                case "msoPattern60Percent": style = HatchStyle.Percent60; break;
                case "msoPattern70Percent": style = HatchStyle.Percent70; break;
                case "msoPattern75Percent": style = HatchStyle.Percent75; break;
                case "msoPattern80Percent": style = HatchStyle.Percent80; break;
                case "msoPattern90Percent": style = HatchStyle.Percent90; break;
                default:
                    // Any other Office pattern name is stripped of its msoPattern prefix and
                    // parsed case-sensitively against HatchStyle, so a name such as
                    // msoPatternDiagonalCross gives DiagonalCross. When parsing fails, TryParse
                    // sets its out value to the enum's zero value, which replaces the
                    // BackwardDiagonal set above.
                    System.Enum.TryParse<HatchStyle>(stylename.Replace("msoPattern", ""), out style);
                    break;
            }

            return style;
        }

        /// <summary>
        /// Used in polyfilling for the ability to draw onto a temporary colour that can later be swapped out for transparency
        /// </summary>
        /// <param name="lastColour"></param>
        /// <returns></returns>
        private System.Drawing.Color GetFreeColor(System.Drawing.Color lastColour)
        {
            // Round-trips through ARGB so that named colours such as White compare equal to the
            // plain ARGB values stored in the set. System.Drawing.Color equality also compares the
            // known-colour name.
            lastColour = System.Drawing.Color.FromArgb(lastColour.ToArgb());
            // Decrements the packed ARGB integer until an unused value is found. White is
            // FFFFFFFF, so the next candidates are FFFFFFFE, FFFFFFFD and so on: blue drops first,
            // and borrows from green once blue reaches zero.
            while (_usedColours.Contains(lastColour))
            {
                lastColour = System.Drawing.Color.FromArgb(lastColour.ToArgb() - 1);
            }

            // Registering the result makes later calls skip it, so each probe handed out by this
            // instance is distinct.
            _usedColours.Add(lastColour);

            return lastColour;
        }

        /// <summary>
        /// Get a System color for a S.G color
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private System.Drawing.Color GetColor(SpreadsheetGear.Shapes.IColorFormat c)
        {
            // Converts through the packed ARGB integer, which gives an unnamed colour that
            // compares correctly with the probe set.
            return System.Drawing.Color.FromArgb(c.RGB.ToArgb());
        }

        /// <summary>
        /// Add a colour to the system color pool
        /// </summary>
        /// <param name="c"></param>
        private void AddColor(IColorFormat c)
        {
            var clr = GetColor(c);
            // A colour shared by several series is stored once.
            if (!_usedColours.Contains(clr))
            {
                _usedColours.Add(clr);
            }
        }

        /// <summary>
        /// Populate already used colours so we are capable of getting a free colour
        /// </summary>
        /// <param name="chart"></param>
        private void PopulateUsedColours(IChart chart)
        {
            // Only series-level fill and line colours and series label colours are collected.
            // Colours set on individual points, axes or the chart area are not.
            for (var i = 0; i < chart.SeriesCollection.Count; ++i)
            {
                ISeries series = chart.SeriesCollection[i];

                AddColors(series.Format);

                // Series without data labels are checked for null before their format is read.
                if (series.DataLabels != null)
                {
                    AddColors(series.DataLabels.Format);
                }
            }
        }

        private void AddColors(IChartFormat f)
        {
            AddColors(f.Fill);
            AddColors(f.Line);
        }

        private void AddColors(ILineFormat f)
        {
            AddColor(f.BackColor);
            AddColor(f.ForeColor);
        }

        private void AddColors(IFillFormat f)
        {
            AddColor(f.BackColor);
            AddColor(f.ForeColor);
        }

        /// <summary>
        /// Returns the rendered bitmap with the prepared polyfills painted on. It needs
        /// PrepareChart first, because it reads the background colour, pattern list and label
        /// positions set there. The input bitmap is only read; when anything is applied, a new
        /// bitmap is returned.
        /// </summary>
        public Bitmap UpdateImage(Bitmap image, int hatchScaleFactor)
        {
            // When there is nothing to polyfill, just return the original image
            if (!HasPolyfills && !_applyPieDonutLabels)
            {
                // With nothing to change, the caller gets the same instance back rather than a
                // copy.
                return image;
            }

            // Polyfilling code

            Bitmap b = new Bitmap(image);

            // Create the dest Graphics object to do some
            // drawing with, in this case we want to set our background.
            using (Graphics g = System.Drawing.Graphics.FromImage(b))
            {
                // This background color is temporary and will be made transparent later
                g.Clear(_whitestColor);

                // Blit our charts in
                g.DrawImage(image, new Point(0, 0));

                // Before patterns and donuts, do the waterfall redraw
                // as the patterns and donuts will potentially overdraw the entire chart
                if (IsWaterfall)
                {
                    ApplyWaterfall(b, g, hatchScaleFactor);
                }

                if (HasDataTable)
                {
                    // The data table is drawn before hatching, so the hatch passes work on a
                    // bitmap that already has the table.
                    ApplyDataTable(b, g, hatchScaleFactor);
                }

                // Patterns on top of the waterfall
                if (HasPolyfills)
                {
                    // Runs whenever any polyfill is active; with an empty pattern list it draws
                    // nothing.
                    ApplyPatterns(b, g, hatchScaleFactor);
                }

                if (IsDonutChart)
                {
                    // The hole is painted before the labels, so the redrawn labels stay visible on
                    // the ring.
                    ApplyDonut(b, g, hatchScaleFactor);
                }

                if (_applyPieDonutLabels || IsPieChartWithNoCenteredLabels)
                {
                    ApplyPieDonutLabels(b, g, hatchScaleFactor);
                }

                if (HasLeaderLines)
                {
                    // Leader lines go on after the labels, and only the stacked category table is
                    // drawn later.
                    ApplyLeaderLines(b, g, hatchScaleFactor);
                }

                if (HasStackedCategories)
                {
                    ApplyStackedCategories(b, g, hatchScaleFactor);
                }
            }

            // Every pixel still in the background colour becomes transparent. This includes areas
            // the source left transparent, the doughnut hole when the chart has no background
            // colour, and table backgrounds drawn with a transparent brush when the chart area
            // fill is hidden.
            b.MakeTransparent(_whitestColor);
            return b;
        }

        /// <summary>
        /// Restores the labels hidden during preparation, using the indices recorded from the copy,
        /// which match the live chart's series and points.
        /// </summary>
        private void RestorePieDonutLabels(IChart srcchart)
        {
            // don't need to restore colours because we used a polyfill on the copy, that was later thrown away

            if (_restorePieDataLabels != null)
            {
                // bring back the data labels
                foreach (var newdl in _restorePieDataLabels)
                {
                    // Turning the label on first gives ApplySettings a label object to write into.
                    IPoint srcpoint = srcchart.SeriesCollection[newdl.Series].Points[newdl.Point];
                    srcpoint.HasDataLabel = true;
                    newdl.ApplySettings(srcpoint.DataLabel);
                }
            }
        }

        private void PreparePieDonutLabels(IChart srcchart)
        {
            // Both lists are rebuilt on each call, so only the latest preparation is restored.
            _pieColorToLabel = new Dictionary<int, DataLabelFormatStore>();
            _restorePieDataLabels = new List<DataLabelSettingsStore>();

            // Now we have a chart that is a pie, use this new chart to draw our annotations
            using (var savedChart = new ChartCopier(_book, this._shape))
            {
                var colors = new List<int>();
                // Probe colours are applied on a throwaway sheet copy, so the live chart's label
                // appearance is unchanged. Only the live labels' visibility is changed below.
                IChart c = savedChart.Shape.Chart;
                for (var seriesi = 0; seriesi < c.SeriesCollection.Count; ++seriesi)
                {
                    ISeries ser = c.SeriesCollection[seriesi];
                    if (ser.HasDataLabels)
                    {
                        for (var pti = 0; pti < ser.Points.Count; ++pti)
                        {
                            var point = ser.Points[pti];
                            if (point.HasDataLabel)
                            {
                                IDataLabel dl = point.DataLabel;
                                // Each label gets its own probe colour, searched downward from
                                // green. Fill and font both take it, so the whole label box
                                // renders in one colour.
                                System.Drawing.Color fakecolor = GetFreeColor(System.Drawing.Color.Green);
                                _pieColorToLabel.Add(fakecolor.ToArgb(), new DataLabelFormatStore(dl));

                                // A solid fill makes the label's background paint as well as its
                                // glyphs, giving a full rectangle to measure.
                                dl.Format.Fill.Solid();
                                dl.Format.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(fakecolor.ToArgb());
                                dl.Font.Color = SpreadsheetGear.Color.FromArgb(fakecolor.ToArgb());

                                colors.Add(fakecolor.ToArgb());

                                IPoint srcpoint = srcchart.SeriesCollection[seriesi].Points[pti];
                                // Settings are read from the live label before it is hidden. The
                                // indices match because the copy has the same series and points.
                                _restorePieDataLabels.Add(new DataLabelSettingsStore(seriesi, pti, srcpoint.DataLabel));
                                // Hiding the live label keeps SpreadsheetGear from drawing it,
                                // leaving UpdateImage to draw the replacement.
                                srcpoint.HasDataLabel = false;
                            }
                        }
                    }
                }

                // The copy is rendered and scanned once for all probe colours, before its sheet is
                // removed at the end of the using block.
                _pieLabelPositions = GetLabelPositions(savedChart.Shape, colors);
            }

            // Set even when no labels were found, so UpdateImage still runs the label step.
            _applyPieDonutLabels = true;

        }

        private void ApplyPieDonutLabels(Bitmap image, Graphics gfx, int hatchScaleFactor)
        {
            // Cache the rendering and set to high quality
            TextRenderingHint savedTRH = gfx.TextRenderingHint;
            gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;  // High Quality (not antialiased, we have enough resolution to manage a clean image)

            IChart chart = _shape.Chart;
            // Get the plot area in pixels for the pie
            var pieArea = GetPieArea(chart);
            // Zero means a plain pie; a doughnut uses its hole fraction.
            var holeSize = 0f;
            if (IsDonutChart)
            {
                holeSize = GetDonutHoleSize(chart);
            }

            // The pie area is square, so half its width is the radius. A 100 px wide area at scale
            // 2 gives a radius of 100 px.
            var radius = pieArea.Width / 2f * hatchScaleFactor;
            // Centre of the pie in output pixels.
            var midX = pieArea.Left * hatchScaleFactor + radius;
            var midY = pieArea.Top * hatchScaleFactor + radius;
            foreach (var kvp in _pieLabelPositions)
            {
                var labelformat = _pieColorToLabel[kvp.Key];
                var rectangle = kvp.Value;
                // we will use the position collected in the chart above and move it along the radius
                var xc = rectangle.Left + 0.5 * rectangle.Width - midX;
                // Offset of the label centre from the pie centre. The label is moved along this
                // direction.
                var yc = rectangle.Top + 0.5 * rectangle.Height - midY;

                // Distance from the pie centre to the label's measured centre.
                var dist = Math.Sqrt(xc * xc + yc * yc);

                double newRadius = 0;

                // Doughnut labels go to the middle of the ring. Radius 100 with hole 0.5 gives
                // (100 + 50) / 2 = 75.
                if (holeSize != 0)
                {
                    newRadius = (radius + radius * holeSize) / 2;
                }
                else
                {
                    if (labelformat.Position == DataLabelPosition.OutsideEnd)
                    {
                        // Outside labels sit half a label height beyond the rim.
                        newRadius = radius + rectangle.Height / 2;
                    }
                    else
                    {
                        // Labels at any other position sit one label height inside the rim.
                        newRadius = radius - rectangle.Height;
                    }
                }

                // Scaling the offset keeps the label on the same ray. A label 40 px from the
                // centre with a new radius of 75 gets a scaler of 1.875 and moves out to 75 px.
                var scaler = newRadius / dist;

                // Uses the stored font colour, or black when the label had no defined colour.
                using (var brush = new SolidBrush(labelformat.Color != null ? System.Drawing.Color.FromArgb(labelformat.Color.Value) : System.Drawing.Color.Black))
                {
                    var fontStyle = System.Drawing.FontStyle.Regular;
                    if (labelformat.IsBold == true)
                    {
                        fontStyle |= System.Drawing.FontStyle.Bold;
                    }

                    if (labelformat.Italic == true)
                    {
                        fontStyle |= System.Drawing.FontStyle.Italic;
                    }

                    // The font size is the stored size or the system default, multiplied by the
                    // scale factor so the text matches the enlarged image.
                    using (var f = new Font(labelformat.Name, (float)(labelformat.Size ?? SystemFonts.DefaultFont.SizeInPoints) * hatchScaleFactor, fontStyle))
                    {
                        // centred string replacement
                        var pt = new RectangleF((float)(midX + xc * scaler - 0.5 * rectangle.Width), (float)(midY + yc * scaler - 0.5 * rectangle.Height), rectangle.Width, rectangle.Height);

                        // for custom positions, keep the measured rectangle
                        if (labelformat.Position == DataLabelPosition.Custom)
                        {
                            // Custom-positioned labels stay where they were measured.
                            pt = rectangle;
                        }

                        // Grow rect if fill
                        if (labelformat.IsFillSolid)
                        {
                            // The fill is painted before the text. A solid fill without a recorded
                            // colour paints nothing.
                            if (labelformat.FillColor != null)
                            {
                                using (var fill = new SolidBrush(System.Drawing.Color.FromArgb(labelformat.FillColor.Value)))
                                {
                                    gfx.FillRectangle(fill, pt);
                                }
                            }
                        }

                        using (var format = new StringFormat())
                        {
                            // StringFormatFlags.FitBlackBox undoes part of the fudge that GDI+ does around text placement
                            // where extra space is automatically allocated, see https://blogs.msdn.microsoft.com/oldnewthing/20140814-00/?p=723 for more details
                            format.FormatFlags |= StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap;
                            format.Alignment = StringAlignment.Center;
                            format.LineAlignment = StringAlignment.Center;

                            // If the text is larger than the rect, widen the rect
                            SizeF labelSize = gfx.MeasureString(labelformat.Text, f, 1000, format);

                            // Text is measured with a 1000 px layout width. A 60 px string in a 40
                            // px rectangle grows the rectangle by 10 px on each side, so it stays
                            // centred.
                            if (labelSize.Width > pt.Width)
                            {
                                var increase = (labelSize.Width - pt.Width) / 2;
                                pt = new RectangleF((float)(pt.Left - increase), pt.Top, (float)(pt.Width + increase * 2), pt.Height);
                            }

                            gfx.DrawString(labelformat.Text, f, brush, pt, format);
                        }
                    }
                }
            }

            // Restores the text hint so later steps on the same Graphics see the original setting.
            gfx.TextRenderingHint = savedTRH;
        }

        private void ApplyDonut(Bitmap image, Graphics gfx, int hatchScaleFactor)
        {
            // draw a temporary circle over the center
            var chart = _shape.Chart;
            // Fraction between 0 and 1.
            var holesize = GetDonutHoleSize(chart);

            var pieArea = GetPieArea(chart);

            // Draws a centred square hole. For a pie area at left 50, width 200 and hole 0.4, the
            // hole starts 60 px in, at 110, and is 80 px wide, all multiplied by the scale factor.
            // Width is also used for the height, since the pie area is square.
            RectangleF rect = new RectangleF((pieArea.Left + pieArea.Width * ((1 - holesize) / 2)) * hatchScaleFactor,
                (pieArea.Top + pieArea.Height * ((1 - holesize) / 2)) * hatchScaleFactor,
                pieArea.Width * holesize * hatchScaleFactor,
                pieArea.Width * holesize * hatchScaleFactor);
            gfx.SmoothingMode = SmoothingMode.HighQuality;

            // A transparent or empty chart background uses the spare background colour instead,
            // which MakeTransparent later turns into a see-through hole.
            using (var b = new SolidBrush((_chart.BackgroundColor == System.Drawing.Color.Transparent || _chart.BackgroundColor == System.Drawing.Color.Empty ? _whitestColor : _chart.BackgroundColor)))
            {
                gfx.FillEllipse(b, rect);
            }
        }

        /// <summary>
        /// Returns the size of the hole between 0 and 1, where 1 means fully circular
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private float GetDonutHoleSize(IChart c)
        {
            // A chart with no chart groups starts at 40; otherwise the first group's hole size is
            // used.
            float holesize = c.ChartGroups.Count == 0 ? 40 : ((float)c.ChartGroups[0].DoughnutHoleSize);
            // A zero from SpreadsheetGear falls back to the model's hole size.
            if (holesize == 0)
            {
                holesize = _chart.DoughnutHoleSize;
            }

            if (holesize == 0)
            {
                // to be consistent with how excel works no data means 40
                holesize = 40;
            }

            // Converts a percentage to a fraction: 50 becomes 0.5.
            holesize = holesize / 100;

            return holesize;
        }

        /// <summary>
        /// Returns the rectangle of the pie from the chart 
        /// so we know the full size of the pie for the donut hole for example
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private RectangleF GetPieArea(IChart c)
        {
            // Interior measurements spreadsheetgear uses

            RectangleF pieArea = new RectangleF((float)((c.PlotArea.Left + defaultPaddingPt) * _book.WindowInfo.PointToPixelRatio),
                (float)(c.PlotArea.Top + defaultPaddingPt) * (float)_book.WindowInfo.PointToPixelRatio,
                (float)(c.PlotArea.Width * _book.WindowInfo.PointToPixelRatio),
                (float)(c.PlotArea.Height * _book.WindowInfo.PointToPixelRatio));

            // The pie fills the largest centred square inside the plot area.
            if (pieArea.Width != pieArea.Height)
            {
                if (pieArea.Width > pieArea.Height)
                {
                    // Wider than tall: a 300 x 200 area shifts right by 50 and becomes 200 x 200.
                    pieArea = new RectangleF(pieArea.Left + (pieArea.Width - pieArea.Height) / 2, pieArea.Top, pieArea.Height, pieArea.Height);
                }
                else
                {
                    // Taller than wide: the square is centred vertically instead.
                    pieArea = new RectangleF(pieArea.Left, pieArea.Top + (pieArea.Height - pieArea.Width) / 2, pieArea.Width, pieArea.Width);
                }
            }

            return pieArea;
        }

        /// <summary>
        /// Draw the temporary colours as actual Patterns
        /// </summary>
        /// <param name="image"></param>
        /// <param name="gfx"></param>
        /// <param name="hatchScaleFactor"></param>
        /// <returns></returns>
        private Bitmap ApplyPatterns(Bitmap image, Graphics gfx, int hatchScaleFactor)
        {
            // For each recorded fill, the hatch is drawn over a full-size copy of the image. The
            // image, with this fill's probe colour made transparent, is then laid on top, so the
            // hatch shows only through the probe pixels. The combined copy replaces the image
            // through gfx. Each entry costs several full-size bitmaps.
            if (_fill != null)
            {
                // The image already carries earlier passes, so each pass copies the updated
                // bitmap.
                foreach (var patternfill in _fill)
                {
                    // Overlay the patterns after the temporary colours
                    using (Bitmap use = new Bitmap(image))
                    using (Bitmap drawto = new Bitmap(image))
                    using (Graphics locgfx = Graphics.FromImage(use))
                    using (Graphics drawtogfx = Graphics.FromImage(drawto))
                    using (var hatch = new HatchBrush(patternfill.HatchStyle, patternfill.ForeColour, patternfill.BackColour))
                    {
                        // Drawing the hatch using scaling is trickier than it looks because patterns aren't scaled by GDI+
                        // without the appropriate care, hatched lines would be the wrong width

                        if (hatchScaleFactor == 1)
                        {
                            // Do the pattern at 1:1 scale
                            drawtogfx.FillRectangle(hatch, 0, 0, image.Width, image.Height);
                        }
                        else
                        {
                            // Pre-scale the image
                            using (var scaledImage = new Bitmap(image, new Size(image.Width / hatchScaleFactor, image.Height / hatchScaleFactor)))
                            using (var scaledGfx = Graphics.FromImage(scaledImage))
                            {
                                // Using clear transparent (instead of whitest color) because ultimately we don't want any of this small image displayed - just the pattern
                                scaledGfx.Clear(System.Drawing.Color.Transparent);

                                // With a scale factor above 1, the hatch is drawn on a bitmap
                                // reduced by that factor and stretched back up, so hatch lines
                                // widen with the image; GDI+ hatch cells have a fixed pixel size.
                                // For a 1000 x 600 image at factor 2, the hatch is drawn at 500 x
                                // 300.
                                scaledGfx.FillRectangle(hatch, 0, 0, scaledImage.Width, scaledImage.Height);

                                drawtogfx.DrawImage(scaledImage,
                                    new Rectangle(0, 0, image.Width, image.Height),
                                    new Rectangle(0, 0, scaledImage.Width, scaledImage.Height),
                                    GraphicsUnit.Pixel);
                            }
                        }

                        // Now we replace all the temporary colours with images from the chart that we previously drew on the hatch background
                        // this should mean we end up with just the hatch patterns on a transparent chart
                        locgfx.DrawImage(image, new Point(0, 0));
                        // Only pixels in this fill's probe colour turn transparent, letting the
                        // hatch beneath show through them.
                        use.MakeTransparent(patternfill.DrawnColour);
                        drawtogfx.DrawImage(use, new Point(0, 0));
                        // Draws the combined result over the whole image.
                        gfx.DrawImage(drawto, new Point(0, 0));
                    }
                }
            }
            // Returns the same bitmap it was given; all drawing went through gfx.
            return image;
        }

        /// <summary>
        /// Draw the stacked categories on chart render
        /// 
        /// this can be the entire table, not just the stacked categories
        /// </summary>
        /// <param name="opaqueimage"></param>
        /// <param name="gfx"></param>
        /// <param name="hatchScaleFactor"></param>
        private void ApplyStackedCategories(Bitmap opaqueimage, Graphics gfx, int hatchScaleFactor)
        {
            // Stacked categories share the table drawing. PrepareStackedCategories set
            // _showDatatableValues to false, so only the category header rows are drawn.
            ApplyDataTable(opaqueimage, gfx, hatchScaleFactor);
        }

        private void PrepareStackedCategories(IChart c, int hatchScaleFactor)
        {
            // Lays out the category table without value rows and swaps the category labels for
            // probe glyphs, as for a data table.
            PrepareDataTable(c, hatchScaleFactor, false);
        }

        private void RestoreStackedCategories(IChart c)
        {
            // Uses the same restore as the data table, because the same settings were changed.
            RestoreDataTable(c);
        }

        /// <summary>
        /// Redraw the waterfall chart as a set of overlaid series on a copy of the chart
        /// </summary>
        /// <param name="opaqueimage"></param>
        /// <param name="gfx"></param>
        /// <param name="hatchScaleFactor"></param>
        private void ApplyWaterfall(Bitmap opaqueimage, Graphics gfx, int hatchScaleFactor)
        {
            // Builds a seven-series stacked version of the chart on a sheet copy, renders it, and
            // draws it over the whole image. The live chart is not modified.
            using (var copy = new ChartCopier(_book, _shape))
            {
                var copyshape = copy.Shape;
                IChart copychart = copyshape.Chart;

                List<double> vals = new List<double>();

                // The first series supplies the values; its range is evaluated against the live
                // sheet.
                ISeries main = copychart.SeriesCollection[0];

                // initially spreadsheet data 
                var range = _shape.Sheet.EvaluateRange(main.Values.ToString().TrimStart('='));
                // Values that do not evaluate to a range leave the list empty, so the helper
                // series get no points.
                if (range != null)
                {
                    foreach (IRange kvp in range)
                    {
                        // A cell in the values range that is not numeric, such as an empty cell
                        // or text, counts as 0.
                        vals.Add(kvp.Value is double ? (double)kvp.Value : 0d);
                    }
                }

                // have to write my own code to duplicate
                // because the excel export doesn't have a copy method
                while (copychart.SeriesCollection.Count < 7)
                {
                    // Pads the copy to exactly seven series. Series beyond the seventh, if any,
                    // are left as they are.
                    copychart.SeriesCollection.Add();
                }

                // Get all the series
                ISeries invisible3 = copychart.SeriesCollection[6];
                // Roles by index: 0 is the transparent base, 1 rises above zero, 2 the below-zero
                // part of a rise, 3 falls, 4 the above-zero part of a fall that crosses zero, 5
                // totals, and 6 a transparent series that carries the labels.
                ISeries invisible2 = copychart.SeriesCollection[5];
                ISeries invisible = copychart.SeriesCollection[4];
                ISeries decrease = copychart.SeriesCollection[3];
                ISeries increase = copychart.SeriesCollection[2];
                ISeries waterfall = copychart.SeriesCollection[1];
                ISeries main2 = copychart.SeriesCollection[0];

                // the datalabel format of the source series
                var datalabelformat = "";
                // Series-level label font settings from the first series are reapplied to every
                // label created below. The number format is converted to a .NET format string for
                // the book's culture, with General used when none is set.
                DataLabelFormatStore dlf = null;
                if (copychart.SeriesCollection[0].HasDataLabels)
                {
                    dlf = new DataLabelFormatStore(copychart.SeriesCollection[0].DataLabels);

                    datalabelformat = copychart.SeriesCollection[0].DataLabels.NumberFormat;
                    if (string.IsNullOrEmpty(datalabelformat))
                    {
                        // if no format was retrieved make it General
                        datalabelformat = "General";
                    }

                    datalabelformat = TalmeVio.NumberFormatConvertor.ConvertExcelFormatStringToDotNet(datalabelformat, _book.CurrentCulture);
                }

                // Each source series is read before it is itself overwritten: series 2 is copied
                // to 5 before series 0 is copied onto 2, and series 1 to 3 and 4 before series 0
                // is copied onto 1. The copies bring names, colours, values and the label flag;
                // the values are replaced below.
                CopySeriesFormat(invisible2, copychart.SeriesCollection[2]);
                CopySeriesFormat(decrease, copychart.SeriesCollection[1]);
                CopySeriesFormat(invisible, copychart.SeriesCollection[1]);
                CopySeriesFormat(waterfall, copychart.SeriesCollection[0]);
                CopySeriesFormat(increase, copychart.SeriesCollection[0]);

                // blank names keep the helper series out of the legend
                main2.Name = " ";
                invisible3.Name = " ";
                invisible.Name = " ";
                increase.Name = " ";

                // The base and label series become fully transparent in fill and line, so they
                // only shape the stack and hold labels.
                main2.Format.Fill.ForeColor.RGB = SpreadsheetGear.Colors.Transparent;
                invisible3.Format.Fill.ForeColor.RGB = SpreadsheetGear.Colors.Transparent;
                main2.Format.Line.ForeColor.RGB = SpreadsheetGear.Colors.Transparent;
                invisible3.Format.Line.ForeColor.RGB = SpreadsheetGear.Colors.Transparent;
                invisible3.Format.Fill.Transparency = 1;
                main2.Format.Fill.Transparency = 1;
                invisible3.Format.Line.Transparency = 1;
                main2.Format.Line.Transparency = 1;

                // Series-level labels are off on the base; individual points may still get one
                // below.
                main2.HasDataLabels = false;

                // One list per helper series, each filled with one value per category in the loop.
                var imain1 = new List<double>();
                var imain2 = new List<double>();
                var iinvisible1 = new List<double>();
                var iinvisible2 = new List<double>();
                var iinvisible3 = new List<double>();
                var iinvisible3f = new List<double>();
                var icolour = new List<double>();

                // total is the running sum; idx is the category position, checked against the
                // model's total indices.
                var total = 0d;
                var idx = 0;
                // For values 10, -4, -8, 5 with no totals: 10 gives base 0 and rise 10. -4 gives
                // base 6 and fall 4. -8 takes the total to -2, giving -2 in the falls and 6 in the
                // crossing series over base 0. 5 takes it to 3, giving -2 in series 2 and 3 in
                // series 1.
                foreach (var item in vals)
                {
                    // Total before this item. It becomes the base of the stacked column unless a
                    // branch moves it.
                    var poldtotal = total;
                    total += item;

                    var invis1 = 0d;
                    var invis2 = 0d;
                    var invis3 = 0d;
                    var invis4 = 0d;

                    var totalsFormat3 = 0d;

                    // totals must 'fix' to the value then start again
                    if (_chart.WaterFallTotals.Contains(idx))
                    {
                        // A total category restarts the sum at its own value and is drawn as a
                        // whole column from zero in the totals series.
                        total = item;
                        totalsFormat3 = item;
                        poldtotal = 0;
                    }
                    else
                    {
                        // upward
                        if (item > 0)
                        {
                            // reverses to 0
                            if (poldtotal < 0)
                            {
                                // total went positive so remove the negative
                                if (total > 0)
                                {
                                    // A rise crossing zero: the part below zero is drawn as a
                                    // negative bar. Going from -2 to 3 gives -2 here and 3 above
                                    // zero.
                                    invis4 = (item - total) * -1;
                                    // and reverse cap at total value
                                    poldtotal = 0;
                                    // and the main value
                                    invis2 = total;
                                }
                                else
                                {
                                    // appear as a positive value
                                    invis4 = 0 - item;
                                    // and reverse cap at total value
                                    poldtotal = total;
                                }
                            }
                            else
                            {
                                // normal operation
                                invis2 = item;
                            }

                        }
                        // downward
                        else
                        {
                            // increase level series
                            if (poldtotal < 0)
                            {
                                // A fall while already below zero: the negative item is stacked
                                // below the negative base.
                                invis1 = item;
                            }
                            // reverses to 0
                            else if (total < 0)
                            {
                                // A fall crossing zero is split into its below-zero part (the new
                                // total) and its above-zero part. 6 falling by 8 gives -2 and 6.
                                invis1 = total;
                                invis3 = Math.Abs(item - total);
                                poldtotal = 0;
                            }
                            // downward level
                            else
                            {
                                // A fall that stays above zero: a positive bar of the fall's size
                                // sits on the lowered base, so 10 falling by 4 gives base 6 and
                                // bar 4.
                                invis1 = Math.Abs(item);
                                poldtotal += item;
                            }
                        }
                    }

                    // Each category adds one value to every list, so all helper series have as
                    // many points as the values range has cells.
                    imain1.Add(poldtotal);
                    imain2.Add(invis2);
                    iinvisible1.Add(invis1);
                    iinvisible3.Add(invis4);
                    iinvisible2.Add(invis3);
                    iinvisible3f.Add(totalsFormat3);
                    // -1 while the running total is negative, else 0. These become the label
                    // series' values and decide which series holds a negative value's label.
                    if (total < 0)
                    {
                        icolour.Add(-1);
                    }
                    else
                    {
                        icolour.Add(0);
                    }
                    ++idx;
                }

                // feed the series the data so the chart renders properly
                main2.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), imain1.Select(v => v.ToString(_book.CurrentCulture))) + "}";
                // Each list is written as a literal array using the book's list separator and
                // culture, so the numbers appear as the book's formula parser expects; in a
                // culture with a decimal comma, for example, the separator differs.
                decrease.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), iinvisible1.Select(v => v.ToString(_book.CurrentCulture))) + "}";
                invisible.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), iinvisible2.Select(v => v.ToString(_book.CurrentCulture))) + "}";
                waterfall.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), imain2.Select(v => v.ToString(_book.CurrentCulture))) + "}";
                increase.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), iinvisible3.Select(v => v.ToString(_book.CurrentCulture))) + "}";
                invisible2.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), iinvisible3f.Select(v => v.ToString(_book.CurrentCulture))) + "}";
                // then fix the maximum scale to the maximum scale that was calculated, because the new stacks may cause the axis to change
                if (copychart.Axes[AxisType.Value] != null)
                {
                    // Reads the axis maximum once the new values are in and pins it, so the label
                    // series set just after cannot change the scale. The axis crosses at its
                    // minimum.
                    var ms = copychart.Axes[AxisType.Value].MaximumScale;
                    copychart.Axes[AxisType.Value].MaximumScaleIsAuto = false;
                    copychart.Axes[AxisType.Value].MaximumScale = ms;
                    copychart.Axes[AxisType.Value].Crosses = AxisCrosses.Minimum;
                }

                invisible3.Values = "={" + string.Join(_book.FuncRuntime.ListSeparator.ToString(), icolour.Select(v => v.ToString(_book.CurrentCulture))) + "}";

                // move the data labels onto the label series so each column shows its original value
                if (waterfall.HasDataLabels || decrease.HasDataLabels)
                {
                    // Labels on the stacked parts are switched off and replaced by one label per
                    // category that shows the original value.
                    waterfall.HasDataLabels = false;
                    increase.HasDataLabels = false;
                    decrease.HasDataLabels = false;
                    invisible.HasDataLabels = false;

                    // One label per category, indexed by point. vals, icolour and the label series
                    // all have matching lengths from the loop.
                    for (var pointi = 0; pointi < invisible3.Points.Count; ++pointi)
                    {
                        ISeries labelSeries = invisible3;
                        var labelPosition = DataLabelPosition.InsideBase;
                        // The text is the original value in the converted format, not the value of
                        // a stacked part.
                        var labelText = vals[pointi].ToString(datalabelformat, _book.CurrentCulture);
                        // Non-negative values label the transparent label series at its base.
                        // Negative values sit at the inside end, on the base series while the
                        // running total is still non-negative. For -4 with a total of 6, the label
                        // goes on the base series.
                        if (vals[pointi] < 0)
                        {
                            if (icolour[pointi] == 0)
                            {
                                labelSeries = main2;
                            }
                            labelPosition = DataLabelPosition.InsideEnd;
                        }

                        labelSeries.Points[pointi].HasDataLabel = true;
                        IDataLabel label = labelSeries.Points[pointi].DataLabel;
                        label.Text = labelText;
                        label.Position = labelPosition;
                        if (dlf != null)
                        {
                            // Series-level font settings are copied onto each new label.
                            dlf.ApplyFormat(label);
                        }
                    }
                }

                // Totals keep no labels, and the three visible series get their legend names.
                invisible2.HasDataLabels = false;
                waterfall.Name = "Increase";
                decrease.Name = "Decrease";
                invisible2.Name = "Total";

                // Now override drawing colors
                if (_chart.WaterfallPositiveColor != System.Drawing.Color.Empty)
                {
                    // Model colours override the copied colours only when set; Color.Empty means
                    // unset. Increase and its below-zero part share the positive colour, while
                    // decrease and the crossing part share the negative colour.
                    waterfall.Format.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(_chart.WaterfallPositiveColor.ToArgb());
                    increase.Format.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(_chart.WaterfallPositiveColor.ToArgb());
                }
                if (_chart.WaterfallNegativeColor != System.Drawing.Color.Empty)
                {
                    decrease.Format.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(_chart.WaterfallNegativeColor.ToArgb());
                    invisible.Format.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(_chart.WaterfallNegativeColor.ToArgb());
                }
                if (_chart.WaterfallTotalColor != System.Drawing.Color.Empty)
                {
                    invisible2.Format.Fill.ForeColor.RGB = SpreadsheetGear.Color.FromArgb(_chart.WaterfallTotalColor.ToArgb());
                }

                float pointToPixelRatio = _book.WindowInfo.PointToPixelRatio;
                var addConnections = true;

                // swap pure black fills for near black, working around the value axis colour in SpreadsheetGear
                SwapAxisColour(waterfall.Format.Fill.ForeColor, System.Drawing.Color.Black, System.Drawing.Color.FromArgb(1, 1, 1));
                SwapAxisColour(increase.Format.Fill.ForeColor, System.Drawing.Color.Black, System.Drawing.Color.FromArgb(1, 1, 1));
                SwapAxisColour(decrease.Format.Fill.ForeColor, System.Drawing.Color.Black, System.Drawing.Color.FromArgb(1, 1, 1));
                SwapAxisColour(invisible.Format.Fill.ForeColor, System.Drawing.Color.Black, System.Drawing.Color.FromArgb(1, 1, 1));
                SwapAxisColour(invisible2.Format.Fill.ForeColor, System.Drawing.Color.Black, System.Drawing.Color.FromArgb(1, 1, 1));

                // Renders the altered copy and draws it at the origin, over everything in the
                // image so far.
                using (var tempImage = new SpreadsheetGear.Drawing.Image(copyshape).GetBitmap())
                {
                    if (addConnections)
                    {
                        AddWaterFallLines(tempImage,
                            new RectangleF((float)copychart.PlotArea.Left * pointToPixelRatio * hatchScaleFactor, (float)copychart.PlotArea.Top * pointToPixelRatio * hatchScaleFactor, (float)copychart.PlotArea.Width * pointToPixelRatio * hatchScaleFactor, (float)copychart.PlotArea.Height * pointToPixelRatio * hatchScaleFactor),
                            GetColor(waterfall.Format.Fill.ForeColor), GetColor(decrease.Format.Fill.ForeColor), GetColor(invisible2.Format.Fill.ForeColor));
                    }

                    gfx.DrawImage(tempImage, new Point(0, 0));
                }
            }
        }

        private void CopyDataLabelSettings(IDataLabels src, IDataLabel dest)
        {
            if (src.Font.BoldDefined)
            {
                dest.Font.Bold = src.Font.Bold;
            }
            dest.Font.ColorIndex = src.Font.ColorIndex;
            if (src.Font.ColorDefined)
            {
                dest.Font.Color = src.Font.Color;
            }

            if (src.Font.ItalicDefined)
            {
                dest.Font.Italic = src.Font.Italic;
            }
            if (src.Font.NameDefined)
            {
                dest.Font.Name = src.Font.Name;
            }
            if (src.Font.SizeDefined)
            {
                dest.Font.Size = src.Font.Size;
            }
            dest.Orientation = src.Orientation;
        }

        // Swap the colour over for the number axis, due to a couple of bugs in spreadsheet gear
        private void SwapAxisColour(IColorFormat foreColor, System.Drawing.Color from, System.Drawing.Color to)
        {
            // swap the color over permanently
            if (foreColor.RGB.ToArgb() == from.ToArgb())
            {
                // Only an exact ARGB match, alpha included, is replaced.
                foreColor.RGB = SpreadsheetGear.Color.FromArgb(to.ToArgb());
            }
        }

        private void AddWaterFallLines(Bitmap bmp, RectangleF plotarea, params System.Drawing.Color[] colors)
        {
        }

        private void CopySeriesFormat(ISeries dest, ISeries src)
        {
            // Copies the name, the fill and line fore colours, the values reference and the label
            // flag. Anything else on dest stays as it was.
            dest.Name = src.Name;
            dest.Format.Fill.ForeColor.RGB = src.Format.Fill.ForeColor.RGB;
            dest.Values = src.Values;
            dest.Format.Line.ForeColor.RGB = src.Format.Line.ForeColor.RGB;
            dest.HasDataLabels = src.HasDataLabels;
        }

        /// <summary>
        /// Renders the shape and finds one rectangle per listed colour. Columns are scanned left to
        /// right and each column top to bottom, so Left is the leftmost column holding that colour
        /// and Top is the first such pixel in that column.
        /// </summary>
        private Dictionary<int, Rectangle> GetLabelPositions(IShape src, List<int> colors)
        {
            Dictionary<int, Rectangle> ret = new Dictionary<int, Rectangle>();

            // Snapshot our shape
            using (Bitmap tempImage = new SpreadsheetGear.Drawing.Image(src).GetBitmap())
            {
                for (int x = 0; x < tempImage.Width; ++x)
                {
                    for (int y = 0; y < tempImage.Height; ++y)
                    {
                        var col = tempImage.GetPixel(x, y).ToArgb();
                        // A list lookup per pixel, so the cost grows with image area times the
                        // number of colours.
                        if (colors.Contains(col))
                        {
                            Rectangle r;
                            if (ret.TryGetValue(col, out r))
                            {
                                // Width and height grow to the furthest hit to the right and below
                                // the first pixel, while Left and Top never move. Hits at (10,5),
                                // (10,9) and (14,3) give a rectangle at (10,5) with width 4 and
                                // height 4.
                                r.Width = Math.Max(r.Width, x - r.Left);
                                r.Height = Math.Max(r.Height, y - r.Top);
                            }
                            else
                            {
                                r = new Rectangle(x, y, 1, 1);
                            }

                            // Rectangle is a struct, so the updated copy must be stored back.
                            ret[col] = r;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds each custom-positioned label with leader lines twice on a chart copy. The first
        /// scan, with labels where they are placed, gives the end of each line. The second, after
        /// moving them to a default position as a tiny glyph, gives the start near the data point.
        /// The live chart's labels are left alone.
        /// </summary>
        private void PrepareLeaderLines(IChart orig)
        {
            _colorToSeries = new Dictionary<int, int>();

            // Use a copy of the chart to locate the labels
            using (var savedChart = new ChartCopier(_book, this._shape))
            {
                var colors = new List<int>();
                IChart c = savedChart.Shape.Chart;

                List<Tuple<IPoint, ISeries>> directlabels = new List<Tuple<IPoint, ISeries>>();
                for (var seriesi = 0; seriesi < c.SeriesCollection.Count; ++seriesi)
                {
                    // Indexes the model by the copy's series index, so the model must have at
                    // least as many series as the chart.
                    if (_chart.SeriesCollection[seriesi].HasLeaderLines)
                    {
                        ISeries ser = c.SeriesCollection[seriesi];
                        if (ser.HasDataLabels)
                        {
                            for (var pti = 0; pti < ser.Points.Count; ++pti)
                            {
                                var point = ser.Points[pti];
                                if (point.HasDataLabel && point.DataLabel.Position == DataLabelPosition.Custom)
                                {
                                    IDataLabel dl = point.DataLabel;
                                    // Only the font takes the probe colour here, so the rectangle
                                    // found covers the label's text.
                                    System.Drawing.Color fakecolor = GetFreeColor(System.Drawing.Color.Green);

                                    dl.Font.Color = SpreadsheetGear.Color.FromArgb(fakecolor.ToArgb());

                                    colors.Add(fakecolor.ToArgb());

                                    // Kept so the same labels can be moved after the first scan.
                                    directlabels.Add(new Tuple<IPoint, ISeries>(point, ser));
                                    _colorToSeries.Add(fakecolor.ToArgb(), seriesi);
                                }
                            }
                        }
                    }
                }

                // End positions, scanned while the labels are at their custom places.
                _leaderEnds = GetLabelPositions(savedChart.Shape, colors);

                // now move the labels back to their default position as small symbols
                foreach (var dl in directlabels)
                {
                    var label = dl.Item1.DataLabel;
                    // A single character in Webdings at size 4 makes a small probe-coloured mark
                    // where the default label would appear.
                    label.Text = new string('<', 1);
                    label.Font.Name = "Webdings";
                    label.Font.Size = 4;
                    try
                    {
                        // Line, scatter and bubble series centre the mark, and other series use
                        // InsideEnd. If the chart type rejects the position, the enum's default
                        // value is used.
                        if (IsLeaderCentered(dl.Item2.ChartType))
                        {
                            label.Position = DataLabelPosition.Center;
                        }
                        else
                        {
                            label.Position = DataLabelPosition.InsideEnd;
                        }
                    }
                    catch
                    {
                        // containment for hardcoded DLP, because there does not seem to be an appropriate setting in settings that suggests when to use center
                        label.Position = default(DataLabelPosition);
                    }
                }

                // Start positions use the same colours, so their keys pair with _leaderEnds.
                _leaderStarts = GetLabelPositions(savedChart.Shape, colors);
            }
        }

        /// <summary>
        /// Help determine if series is leader centered
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private bool IsLeaderCentered(ChartType t)
        {
            // centered
            switch (t)
            {
                case ChartType.Bubble:
                case ChartType.XYScatter:
                case ChartType.XYScatterLines:
                case ChartType.XYScatterLinesNoMarkers:
                case ChartType.XYScatterSmooth:
                case ChartType.XYScatterSmoothNoMarkers:
                case ChartType.Line:
                case ChartType.LineMarkers:
                case ChartType.LineMarkersStacked:
                case ChartType.LineMarkersStacked100:
                case ChartType.LineStacked:
                case ChartType.LineStacked100:
                    return true;
            }

            return false;
        }

        private void RestoreLeaderLines(IChart c)
        {
        }

        private void ApplyLeaderLines(Bitmap image, Graphics gfx, int hatchScaleFactor)
        {
            // Smoothing is saved and restored at the end, so it does not carry over into later
            // steps.
            var saveSmooth = gfx.SmoothingMode;
            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Horizontal closeness limit: 15 px at scale 1, 30 px at scale 2.
            var threshold = 15 * hatchScaleFactor;
            if (_leaderStarts != null && _leaderEnds != null)
            {
                foreach (var kvp in _leaderStarts)
                {
                    if (_leaderEnds.ContainsKey(kvp.Key))
                    {
                        // The probe colour leads back to the owning series, whose model entry
                        // holds the line colour, width, dash and arrow settings.
                        var seriesindex = _colorToSeries[kvp.Key];
                        var serseriestyle = _chart.SeriesCollection[seriesindex];
                        Rectangle o = kvp.Value;
                        Rectangle n = _leaderEnds[kvp.Key];

                        // use the first/last point of the item only
                        var y = !IsLeaderCentered(_shape.Chart.SeriesCollection[seriesindex].ChartType) ? o.Y : (o.Y + o.Height / 2);
                        // Starts at the horizontal middle of the mark; vertically at its centre
                        // for centred types, and at its top otherwise.
                        var startpoint = new Point(o.X + o.Width / 2, y);

                        // Run around handling for labels that are close
                        Point endpoint;
                        int? underneathPad = null;
                        // When the mark is nearly below the label, the line goes straight to 4 px
                        // under the label's bottom centre. With threshold 15, a mark at x 100 and
                        // a label at x 108, this case applies.
                        if (Math.Abs(o.X - n.X) < threshold || Math.Abs(o.X - (n.X + n.Width / 2)) < threshold)
                        {
                            endpoint = new Point(n.X + n.Width / 2, n.Y + n.Height + 4);
                        }
                        else if (o.X > n.X)
                        {
                            // When the mark is right of the label, the line ends one threshold
                            // past the label's right edge, and a short segment then runs back half
                            // a threshold toward the label.
                            endpoint = new Point(n.X + n.Width + threshold, n.Y + n.Height / 2);
                            underneathPad = (int)(threshold * -0.5);
                        }
                        else
                        {
                            // When the mark is left of the label, the line ends 10 px before the
                            // label, and a short segment continues half a threshold to the right.
                            endpoint = new Point(n.X - 10, n.Y + n.Height / 2);
                            underneathPad = (int)(threshold * 0.5);
                        }

                        using (var pen = new System.Drawing.Pen(serseriestyle.LeaderLineColor))
                        {
                            // The width is given in points and converted to pixels.
                            pen.Width = serseriestyle.LeaderLineWidth * _book.WindowInfo.PointToPixelRatio;

                            // The start arrow is set first. The end arrow goes on this segment
                            // only when there is no second segment.
                            SetupPen(serseriestyle.LeaderLineStartSize, serseriestyle.LeaderLineStartType, serseriestyle.LeaderLineStyle, pen, true);
                            if (!underneathPad.HasValue)
                            {
                                SetupPen(serseriestyle.LeaderLineEndSize, serseriestyle.LeaderLineEndType, serseriestyle.LeaderLineStyle, pen, false);
                            }

                            gfx.DrawLine(pen, startpoint, endpoint);
                            if (underneathPad.HasValue)
                            {
                                // For the second segment, the start cap is set to NoAnchor before
                                // the end arrow is added.
                                pen.StartCap = LineCap.NoAnchor;
                                SetupPen(serseriestyle.LeaderLineEndSize, serseriestyle.LeaderLineEndType, serseriestyle.LeaderLineStyle, pen, false);
                                gfx.DrawLine(pen, endpoint, new Point(endpoint.X + underneathPad.Value, endpoint.Y));
                            }
                        }
                    }
                }
            }
            gfx.SmoothingMode = saveSmooth;
        }

        /// <summary>
        /// Configures the dash style and one end's cap from the model's line settings. Dash styles
        /// not listed leave the pen's current dash. Open, stealth and triangle heads become an
        /// AdjustableArrowCap of the mapped size, unfilled for open heads, and return early. Oval,
        /// diamond and none map to anchor caps, and any other style gets no anchor.
        /// </summary>
        private static void SetupPen(WebChart.ArrowheadSize size, WebChart.ArrowheadStyle style, WebChart.DashStyle linestyle, Pen p, bool blnStart)
        {
            var capSize = GetCapSize(size);
            var anchor = LineCap.NoAnchor;
            switch (linestyle)
            {
                case WebChart.DashStyle.msoLineDash:
                case WebChart.DashStyle.msoLineDashStyleMixed:
                case WebChart.DashStyle.msoLineLongDash:
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    break;
                case WebChart.DashStyle.msoLineSolid:
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    break;
                case WebChart.DashStyle.msoLineDashDot:
                case WebChart.DashStyle.msoLineLongDashDot:
                case WebChart.DashStyle.msoLineSysDashDot:
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot;
                    break;
                case WebChart.DashStyle.msoLineDashDotDot:
                case WebChart.DashStyle.msoLineLongDashDotDot:
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDotDot;
                    break;
                case WebChart.DashStyle.msoLineRoundDot:
                case WebChart.DashStyle.msoLineSquareDot:
                case WebChart.DashStyle.msoLineSysDot:
                    p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    break;
            }

            switch (style)
            {
                case WebChart.ArrowheadStyle.msoArrowheadOpen:
                case WebChart.ArrowheadStyle.msoArrowheadStealth:
                case WebChart.ArrowheadStyle.msoArrowheadTriangle:

                    var cap = new AdjustableArrowCap(capSize, capSize);
                    if (style == WebChart.ArrowheadStyle.msoArrowheadOpen)
                    {
                        cap.Filled = false;
                    }
                    if (blnStart)
                    {
                        p.CustomStartCap = cap;
                    }
                    else
                    {
                        p.CustomEndCap = cap;
                    }

                    return;
                case WebChart.ArrowheadStyle.msoArrowheadOval:
                    anchor = LineCap.RoundAnchor;
                    break;
                case WebChart.ArrowheadStyle.msoArrowheadDiamond:
                    anchor = LineCap.DiamondAnchor;
                    break;
                case WebChart.ArrowheadStyle.msoArrowheadNone:
                    anchor = LineCap.NoAnchor;
                    break;
            }

            if (blnStart)
            {
                p.StartCap = anchor;
            }
            else
            {
                p.EndCap = anchor;
            }
        }

        /// <summary>
        /// Narrow gives 3, medium 4, wide 7 and any other size 5; the value is used for both the
        /// width and the height of the arrow cap.
        /// </summary>
        private static int GetCapSize(WebChart.ArrowheadSize size)
        {
            switch (size)
            {
                case WebChart.ArrowheadSize.msoArrowheadNarrow: return 3;
                case WebChart.ArrowheadSize.msoArrowheadWidthMedium: return 4;
                case WebChart.ArrowheadSize.msoArrowheadWide: return 7;
                default: return 5;
            }
        }

        /// <summary>
        /// Empty until PrepareDataTable changes the plot area, so RestoreDataTable does nothing
        /// when the table was never laid out.
        /// </summary>
        private SizeF _oldPlotArea = System.Drawing.SizeF.Empty;
        private void RestoreDataTable(IChart c)
        {
            if (_oldPlotArea != System.Drawing.SizeF.Empty)
            {
                c.PlotArea.Width = _oldPlotArea.Width;
                c.PlotArea.Height = _oldPlotArea.Height;
                c.PlotArea.Position = _plotAreaPosition;

                // Category axis settings go back before the series categories.
                var valueAxis = c.Axes[AxisType.Category];
                valueAxis.TickLabelPosition = _saveTickLabelPos;
                valueAxis.TickLabelSpacing = _saveTickLabelSpacing;
                valueAxis.TickLabels.Font.Name = _saveTickLabelFont;
                valueAxis.TickLabels.Orientation = _saveTickLabelOrientation;
                valueAxis.TickLabels.Font.Color = _saveTickLabelColour;
                valueAxis.TickLabels.Font.Size = _saveTickLabelFontSize;
                valueAxis.AxisBetweenCategories = _saveAxisBetween;

                // XValues are restored by index, matching the order in which they were saved.
                for (var i = 0; i < c.SeriesCollection.Count; ++i)
                {
                    c.SeriesCollection[i].XValues = _saveXValues[i];
                }
            }
        }

        /// <summary>
        /// Theme font placeholders are swapped for the theme's Latin major or minor font name,
        /// which GDI+ can create. Any other name passes through, and any exception while reading
        /// the theme returns the placeholder unchanged.
        /// </summary>
        private string FixFontName(string currentName)
        {
            try
            {
                switch (currentName)
                {
                    case "+mj-lt":
                        return _book.Workbook.Theme.FontScheme.MajorFont[SpreadsheetGear.Themes.FontLanguageIndex.Latin].Name;
                    case "+mn-lt":
                        return _book.Workbook.Theme.FontScheme.MinorFont[SpreadsheetGear.Themes.FontLanguageIndex.Latin].Name;
                    default:
                        return currentName;
                }
            }
            catch
            {
                return currentName;
            }

        }

        /// <summary>
        /// Category font, size and colour, captured for drawing the table. _categoryColor is the
        /// probe colour given to the category tick labels.
        /// </summary>
        string _categoryFont;
        double _categoryFontSize;
        System.Drawing.Color _categoryFontColour;
        SpreadsheetGear.Color _categoryColor;

        /// <summary>
        /// Prepare the needed data table, which is in two use cases - real data tables, and the stacked category charts
        /// </summary>
        /// <param name="c"></param>
        /// <param name="hatchScaleFactor"></param>
        /// <param name="showDataTableValues"></param>
        private void PrepareDataTable(IChart c, int hatchScaleFactor, bool showDataTableValues)
        {
            // Remembered for ApplyDataTable, where true adds a value row per series.
            _showDatatableValues = showDataTableValues;

            // first work out the layout of the table
            _categories = new List<TableCategory>();
            _saveXValues = new List<object>();
            // Fills _categories and returns the longest category text, which sizes the header
            // rows.
            var longestCategoryValue = this.GetCategories(c);

            // With no categories nothing is changed, so the later restore finds nothing to undo.
            if (_categories.Count == 0)
            {
                return;
            }

            _categoryCount = _categories.Max(cat => cat.Column) + 1;

            _categoryRowCount = _categories.Max(cat => cat.Row) + 1;

            // Set the undefined series names to a character for later extraction/sniffing
            var sc = new string('<', _categoryCount);

            var isLineChart = false;

            // Each category becomes a one-character string literal joined with the book's list
            // separator, so three categories give an array of three such strings.
            var t = "={" + String.Join(_book.FuncRuntime.ListSeparator.ToString(), sc.Select(cat => "\"" + cat + "\"")) + "}";

            var maxseriesname = "";
            for (var i = 0; i < c.SeriesCollection.Count; ++i)
            {
                var ser = c.SeriesCollection[i];

                // Saved for every series, even where the values are not replaced, so the restore
                // can write them back by index.
                _saveXValues.Add(ser.XValues);
                if (IsLine(ser))
                {
                    isLineChart = true;
                }

                // Bar charts keep their categories. Other charts get placeholder categories, which
                // render as small probe-coloured glyphs to be located in the image.
                if (!IsSimpleTable(c))
                {
                    ser.XValues = t;
                }

                // The longest series name, by character count, sizes the series name column.
                if (ser.Name.Length > maxseriesname.Length)
                {
                    maxseriesname = ser.Name;
                }
            }

            // Room for the legend key in front of the series names: 20 px for line charts and 10
            // px otherwise, multiplied by the scale.
            _legendSpace = (isLineChart ? 20 : 10) * hatchScaleFactor;

            // now work out the axis so we know the positions of the category axis
            var valueAxis = GetValueAxisLocation(c);

            var catAxis = c.Axes[AxisType.Category];

            // Without a category axis, the placeholders are taken back at once and nothing else
            // changes; _oldPlotArea stays empty.
            if (catAxis == null)
            {
                for (var i = 0; i < c.SeriesCollection.Count; ++i)
                {
                    c.SeriesCollection[i].XValues = _saveXValues[i];
                }
                return;
            }

            // Theme placeholder names are resolved, so the GDI+ Font below gets a real family
            // name.
            _categoryFont = FixFontName(catAxis.TickLabels.Font.Name);
            _categoryFontSize = catAxis.TickLabels.Font.Size;
            _categoryFontColour = System.Drawing.Color.FromArgb(catAxis.TickLabels.Font.Color.ToArgb());
            // Probe colour searched downward from purple.
            _categoryColor = SpreadsheetGear.Color.FromArgb(GetFreeColor(System.Drawing.Color.Purple).ToArgb());

            // Everything changed below is saved for RestoreDataTable.
            _saveTickLabelPos = catAxis.TickLabelPosition;
            _saveTickLabelSpacing = catAxis.TickLabelSpacing;
            _saveTickLabelFont = catAxis.TickLabels.Font.Name;
            _saveTickLabelOrientation = catAxis.TickLabels.Orientation;
            _saveTickLabelColour = catAxis.TickLabels.Font.Color;
            _saveTickLabelFontSize = catAxis.TickLabels.Font.Size;
            _saveAxisBetween = catAxis.AxisBetweenCategories;

            // sneak it in for the stacked categories chart
            if (!IsSimpleTable(c))
            {
                // replace the category labels by small markers we can find in the image
                catAxis.TickLabelPosition = TickLabelPosition.Low;
                // Every category gets a tick label that is horizontal, tiny and in the probe
                // colour, so each one renders as a small mark that ApplyDataTable can find.
                catAxis.TickLabelSpacing = 1;
                catAxis.TickLabels.Font.Name = "Webdings";
                catAxis.TickLabels.Orientation = 0;
                catAxis.TickLabels.Font.Color = _categoryColor;
                catAxis.TickLabels.Font.Size = 3;
                catAxis.AxisBetweenCategories = true;
            }

            // make the table on the outside of the graph
            var pixelsPerPt = _book.WindowInfo.PointToPixelRatio;

            // pixel width of the plot area
            var plotWidth = (double)c.PlotArea.Width * pixelsPerPt;
            // Column width is the plot width minus the part left of the value axis, split over one
            // fewer than the category count. Plot width 400, left 20 and an axis at 60 give 360 /
            // 3 = 120 for four categories; a single category divides by 1.
            var plotLeft = (double)c.PlotArea.Left * pixelsPerPt;
            var pad = (int)(defaultPaddingPt / pixelsPerPt); //4 pixels

            // divide width remaining into the new column sizes
            int colWidth = (int)(plotWidth - (valueAxis - plotLeft)) / Math.Max(1, (_categoryCount - 1));

            // measure text, for each width of cell
            using (Bitmap tempImage = new Bitmap(300, 300))
            using (Graphics g = Graphics.FromImage(tempImage))
            using (Font f = new Font(_categoryFont, (float)_categoryFontSize))
            {
                // Title measurement
                SizeF titlesize = g.MeasureString(longestCategoryValue, f, colWidth);
                // The header row height comes from the longest category wrapped to one column
                // width, plus padding, multiplied by the scale.
                _titleHeight = (int)((titlesize.Height + pad) * hatchScaleFactor);

                // Series measurement
                SizeF seriessize;
                using (var format = new StringFormat())
                {
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Near;
                    // Series names wrap at a third of the shape width.
                    seriessize = g.MeasureString(maxseriesname, f, (int)_shape.Width / 3, format);
                }

                _rowHeight = (int)((seriessize.Height + pad) * hatchScaleFactor);
                _seriesWidth = (int)((seriessize.Width + pad) * hatchScaleFactor);
                // Legend keys only matter for a real data table that shows them.
                if (showDataTableValues && c.DataTable.ShowLegendKey)
                {
                    _seriesWidth += _legendSpace;
                }
            }

            _plotAreaPosition = c.PlotArea.Position;
            // Header rows, plus one value row per series when values are shown. Header 20, two
            // header rows, row height 18 and three series give 40 + 54 = 94.
            _tableHeight = (_titleHeight * _categoryRowCount) + (showDataTableValues ? _rowHeight * c.SeriesCollection.Count : 0);
            _oldPlotArea = new SizeF((float)c.PlotArea.Width, (float)c.PlotArea.Height);
            // The table height is converted back to unscaled pixels, then to points, and taken
            // from the space below the plot top. A 94 px table at scale 2 is 47 px, about 35 pt at
            // 1.333 pixels per point.
            c.PlotArea.Height = _shape.Height - c.PlotArea.Top - (_tableHeight / hatchScaleFactor) / pixelsPerPt;
            if (c.HasLegend)
            {
                // A bottom legend takes further height from the plot area.
                if (c.Legend.Position == LegendPosition.Bottom)
                {
                    c.PlotArea.Height = c.PlotArea.Height - c.Legend.Height;
                }
            }

            // make room for the series names to the left of the table
            if (_seriesWidth / hatchScaleFactor > valueAxis)
            {
                // When the series name column is wider than the value axis's x position, the plot
                // area narrows by the shortfall converted to points, and its Left is set to that
                // same amount.
                double shiftOver = ((_seriesWidth / hatchScaleFactor) + pad - (valueAxis - plotLeft)) / pixelsPerPt;
                c.PlotArea.Width = c.PlotArea.Width - shiftOver;
                c.PlotArea.Left = shiftOver;
            }
        }

        private string GetCategories(IChart c)
        {
            // Wrapper that fills this instance's category list and multi-line flag.
            return GetCategories(c, _book, _categories, out _categoriesMultiLine);
        }

        /// <summary>
        /// Builds the category headers from the first series whose XValues yield categories, since
        /// the loop stops once one does. Range cells become positioned headers with spans, and a
        /// literal array or plain text gives single-row headers. With nothing usable, categories
        /// are numbered from 1 using the first series' point count. Returns the longest category
        /// text.
        /// </summary>
        public static string GetCategories(IChart c, WebBook _book, List<TableCategory> _categories, out bool _categoriesMultiLine)
        {
            _categoriesMultiLine = false;
            var longestCategoryValue = "";
            List<String> dislayedRanges = new List<string>();
            bool hasCategories = false;
            for (var i = 0; i < c.SeriesCollection.Count && !hasCategories; ++i)
            {
                string categories = c.SeriesCollection[i].XValues.ToString().TrimStart('=');
                IRange range = c.Sheet.EvaluateRange(categories);
                if (range == null)
                {
                    var index = 0;
                    // A literal array is split on the book's list separator, with quotes trimmed
                    // and repeated values dropped, so {"A","B","A"} gives A and B in columns 0 and
                    // 1.
                    if (categories.StartsWith("{"))
                    {
                        foreach (var v in categories.Trim('{', '}').Split(_book.FuncRuntime.ListSeparator).Select(s => s.Trim('\"')))
                        {
                            if (!_categories.Any(cat => cat.Value == v))
                            {
                                _categories.Add(new TableCategory(v, index++));
                            }
                        }

                        hasCategories = true;
                    }
                    else if (!String.IsNullOrEmpty(categories))
                    {
                        // Any other non-range text becomes a single category.
                        _categories.Add(new TableCategory(categories, index++));
                        hasCategories = true;
                    }
                }
                else
                {
                    // More than one row and more than one column means nested category levels.
                    _categoriesMultiLine = range.RowCount > 1 && range.ColumnCount > 1;
                    // Single-column ranges run down rows, so their rows map to table columns.
                    // Multi-level ranges are transposed when they are taller than wide.
                    var transposeRange = range.RowCount > 1 && range.ColumnCount == 1;
                    if (_categoriesMultiLine)
                    {
                        transposeRange = range.RowCount > range.ColumnCount;
                    }

                    foreach (IRange cr in range)
                    {
                        // Addresses that have already been used are skipped.
                        if (!dislayedRanges.Contains(cr.Address))
                        {
                            // The cell value as text, or null for an empty cell.
                            var t = ((object)cr.Value)?.ToString();

                            var cat = new TableCategory(t);
                            // Rows are counted up from the level nearest the axis. When
                            // transposed, the rightmost column is row 0 and each cell's offset
                            // down the range is its column; otherwise the bottom row is row 0. In
                            // a range two rows tall, the bottom row gives 0 and the top row 1.
                            if (transposeRange)
                            {
                                // Transpose
                                cat.Column = cr.Row - range.Row;
                                cat.Row = (range.Column + range.ColumnCount) - cr.Column - 1;
                            }
                            else
                            {
                                cat.Row = (range.Row + range.RowCount) - cr.Row - 1;
                                cat.Column = cr.Column - range.Column;
                            }

                            // Empty cells are kept only on row 0, so every bottom-level column has
                            // an entry. Empty upper cells are dropped and covered by spans
                            // instead.
                            if (t != null || cat.Row == 0)
                            {
                                // A merged cell spans its merge area along the table's column
                                // direction.
                                if (cr.MergeCells)
                                {
                                    if (transposeRange)
                                    {
                                        cat.ColumnSpan = cr.MergeArea.RowCount;
                                    }
                                    else
                                    {
                                        cat.ColumnSpan = cr.MergeArea.ColumnCount;
                                    }
                                }
                                else
                                {
                                    // for the upper rows, span the following empty cells
                                    int cnt = 1;
                                    // Cells on upper rows extend over the empty cells that follow
                                    // them. A header followed by two empty cells before the next
                                    // header spans 3 columns, and rempos caps the count at the end
                                    // of the range.
                                    if (cat.Row > 0)
                                    {
                                        int rempos = transposeRange ? (range.RowCount - (cr.Row - range.Row)) : (range.ColumnCount - (cr.Column - range.Column));
                                        TalmeVio.Model.Directions dr = transposeRange ? TalmeVio.Model.Directions.Vertical : TalmeVio.Model.Directions.Horizontal;
                                        for (var next = 1; next < rempos; ++next)
                                        {
                                            if (cr.Offset(next, dr).ValueType != SpreadsheetGear.ValueType.Empty)
                                            {
                                                break;
                                            }

                                            ++cnt;
                                        }
                                    }

                                    // Bottom-row cells keep a span of 1.
                                    cat.ColumnSpan = cnt;
                                }

                                _categories.Add(cat);
                                dislayedRanges.Add(cr.Address);
                            }
                        }
                    }

                    hasCategories = true;
                }
            }

            // With no usable categories, points are numbered 1, 2, 3 and so on from the first
            // series, written in the book's culture.
            if (!hasCategories && c.SeriesCollection.Count > 0)
            {
                var cnt = c.SeriesCollection[0].Points.Count;
                for (var i = 0; i < cnt; ++i)
                {
                    _categories.Add(new TableCategory((i + 1).ToString(_book.CurrentCulture), i));
                }
                hasCategories = true;
            }

            foreach (var cat in _categories)
            {
                if (cat.Value != null && cat.Value.Length > longestCategoryValue.Length)
                {
                    longestCategoryValue = cat.Value;
                }
            }

            return longestCategoryValue;
        }

        /// <summary>
        /// Finds the x pixel of the value axis line. The line is drawn solid, 1 pt wide and in a
        /// probe colour, the live shape is rendered, and the first column holding that colour is
        /// returned. Returns 0 when there is no value axis or the colour is not found. The finally
        /// block restores the line's dash, colour, visibility and weight, including on the early
        /// return.
        /// </summary>
        private int GetValueAxisLocation(IChart c)
        {
            var axes = c.Axes[AxisType.Value];
            if (axes == null)
            {
                return 0;
            }

            var saveline = axes.Format.Line.DashStyle;
            var savecolor = axes.Format.Line.ForeColor.RGB;
            var saveVisble = axes.Format.Line.Visible;
            var sweight = axes.Format.Line.Weight;

            // Probe colour searched downward from red.
            var lineColour = SpreadsheetGear.Color.FromArgb(GetFreeColor(System.Drawing.Color.Red).ToArgb());
            axes.Format.Line.DashStyle = LineDashStyle.Solid;
            axes.Format.Line.ForeColor.RGB = lineColour;
            axes.Format.Line.Visible = true;
            axes.Format.Line.Weight = 1;

            try
            {
                using (Bitmap tempImage = new SpreadsheetGear.Drawing.Image(this._shape).GetBitmap())
                {
                    // Columns are scanned left to right, so the leftmost pixel of the line wins.
                    for (var x = 0; x < tempImage.Width; ++x)
                    {
                        for (var y = 0; y < tempImage.Height; ++y)
                        {
                            var p = tempImage.GetPixel(x, y).ToArgb();
                            if (p == lineColour.ToArgb())
                            {
                                return x;
                            }
                        }
                    }
                }
            }
            finally
            {
                axes.Format.Line.DashStyle = saveline;
                axes.Format.Line.ForeColor.RGB = savecolor;
                axes.Format.Line.Visible = saveVisble;
                axes.Format.Line.Weight = sweight;
            }

            // default is 0
            return 0;
        }

        /// <summary>
        /// Draws the category header table, plus value rows for a real data table, over the area
        /// below the plot. Non-bar charts locate the columns from the probe-coloured category
        /// marks, while bar charts compute column positions from widths. Reads the layout fields
        /// that PrepareDataTable set.
        /// </summary>
        private void ApplyDataTable(Bitmap image, Graphics gfx, int hatchScaleFactor)
        {
            TextRenderingHint saveTextHint = gfx.TextRenderingHint;
            gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;  // High Quality (not antialiased, we have enough resolution to manage a clean image)

            int linelimit = 25; //should cover just the category axis

            IChart chart = this._shape.Chart;

            // start searching a little above the bottom of the plot area
            var bottom = (int)(chart.PlotArea.Top + chart.PlotArea.Height) - linelimit;
            // Scan state: whether a run of probe pixels is open, where it started, and its length
            // so far.
            bool inColorRun = false;
            int sX = 0, sY = 0, eX = 0;
            List<int> points = new List<int>();

            if (!IsSimpleTable(chart))
            {
                // Iterate through each pixel and look for our category marker colour
                for (var maxY = bottom; maxY < image.Height; ++maxY)
                {
                    // Within one row, runs of probe pixels are found from left to right, and the
                    // centre of each closed run is recorded. A run from x 100 to 104 has length 5
                    // and centre 102.
                    for (var x = 0; x < image.Width; ++x)
                    {
                        if (image.GetPixel(x, maxY).ToArgb() == _categoryColor.ToArgb())
                        {
                            if (!inColorRun)
                            {
                                inColorRun = true;
                                sX = x;
                                sY = maxY;
                                eX = 0;
                            }
                            ++eX;
                        }
                        //when at the end, start a new run
                        else if (inColorRun)
                        {
                            inColorRun = false;
                            points.Add(sX + eX / 2);
                        }
                    }

                    // do a run through only
                    if (points.Count > 0)
                    {
                        // Stops after the first row that contains any marks, so all the centres
                        // come from one row.
                        break;
                    }
                }
            }

            // overlay the category axis
            if (points.Count > 0 || IsSimpleTable(chart))
            {
                // get center points of the markers for the offsets, the difference
                // between them determines the distance between each table point
                int sc, sc1, bh;
                if (IsSimpleTable(chart))
                {
                    // For bar charts, the columns divide the chart width, less the series column,
                    // by one more than the category count.
                    sc = (int)((_chart.Width * _book.WindowInfo.PointToPixelRatio) - _seriesWidth) / (_categoryCount + 1);
                    // The table starts 3 px right of the series column.
                    sc1 = _seriesWidth + 3;
                    // The table top sits below the plot area plus twice the padding.
                    bh = (int)((chart.PlotArea.Top + chart.PlotArea.Height + defaultPaddingPt + defaultPaddingPt) * _book.WindowInfo.PointToPixelRatio);
                }
                else
                {
                    // A single mark gives no spacing, so that one column spans the chart width
                    // less the series column and a small margin.
                    if (points.Count == 1)
                    {
                        sc = (int)(_chart.Width * _book.WindowInfo.PointToPixelRatio - _seriesWidth - 5 * hatchScaleFactor);
                    }
                    else
                    {
                        // The column width is the spacing between the first two mark centres.
                        sc = points[1] - points[0];
                    }
                    // The table's left edge is half a column left of the first centre, so each
                    // column is centred on its mark.
                    sc1 = points[0] - sc / 2;
                    // The top edge sits 5 px, multiplied by the scale, above the mark row, so the
                    // table covers the marks.
                    bh = sY - (5 * hatchScaleFactor);
                }


                // ----------------------------------------
                // Start Table Work
                // ----------------------------------------

                var savetw = sc * _categoryCount;

                // get a background for the category area
                var areabrushcol = GetColor(chart.ChartArea.Format.Fill.ForeColor);
                // A chart area whose fill is explicitly hidden gets a transparent brush.
                if (chart.ChartArea.Format.Fill.VisibleDefined && chart.ChartArea.Format.Fill.Visible == false)
                {
                    areabrushcol = System.Drawing.Color.Transparent;
                }

                using (var areabrush = new SolidBrush(areabrushcol))
                {
                    // background for transparent issues
                    gfx.FillRectangle(areabrush, new Rectangle(sc1, bh, savetw, _tableHeight));
                }

                // now give it the correct borders and positions
                int actX = sc1; // keep track of positions
                // actX and actY walk across the cells as they are drawn.
                int actY = bh;

                // The border colour comes from the data table format, or from the category axis
                // when only headers are drawn.
                var fmt = _showDatatableValues ? chart.DataTable.Format : chart.Axes[AxisType.Category].Format;

                using (var pen = new System.Drawing.Pen(GetColor(fmt.Line.ForeColor)))
                using (var textBrush = new SolidBrush(System.Drawing.Color.FromArgb(_categoryFontColour.ToArgb())))
                using (var font = new Font(_categoryFont, (float)_categoryFontSize * hatchScaleFactor))
                {
                    // Header-only tables always get outlines; data tables get them only when a
                    // border outline is set. The three rectangles are the whole table, the header
                    // block, and the series name column below the headers.
                    if (!_showDatatableValues || chart.DataTable.HasBorderOutline)
                    {
                        gfx.DrawRectangle(pen, new Rectangle(sc1, bh, savetw, _tableHeight));
                        gfx.DrawRectangle(pen, new Rectangle(sc1, bh, savetw, _titleHeight * _categoryRowCount));
                        gfx.DrawRectangle(pen, new Rectangle(sc1 - _seriesWidth, bh + _titleHeight * _categoryRowCount, _seriesWidth, _tableHeight - (_titleHeight * _categoryRowCount)));
                    }

                    // first draw in the existing cat axis values again as passive table values
                    bool newRow = true;
                    int row = 0;
                    // Sorted by row, then column. Row 0, the level nearest the axis, is drawn
                    // first at the top. The sort key assumes fewer than 1000 columns.
                    foreach (var cat in _categories.OrderBy(cat => (cat.Row * 1000) + cat.Column))
                    {
                        // A new row moves down one header height and back to the left edge.
                        if (row != cat.Row)
                        {
                            newRow = true;
                            actY += _titleHeight;
                            actX = sc1;
                        }

                        // Separators go before every cell except the first in a row.
                        if (!newRow)
                        {
                            if (!_showDatatableValues || chart.DataTable.HasBorderVertical)
                            {
                                gfx.DrawLine(pen, actX, actY, actX, actY + _rowHeight);
                            }
                        }
                        newRow = false;
                        using (var sf = new StringFormat())
                        {
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            gfx.DrawString(cat.Value, font, textBrush, new RectangleF(actX, actY, sc * cat.ColumnSpan, _titleHeight), sf);
                        }

                        // A spanned cell advances by several column widths.
                        actX += sc * cat.ColumnSpan;
                        row = cat.Row;
                    }

                    if (_showDatatableValues)
                    {
                        // Value rows start below the last header row.
                        actY += _titleHeight;
                        actX = sc1;

                        var widths = 0;
                        if (chart.DataTable.ShowLegendKey)
                        {
                            widths = _legendSpace;
                        }

                        for (var r = 0; r < chart.SeriesCollection.Count; ++r)
                        {
                            // Horizontal separators between series rows, in the name column.
                            if (r > 0)
                            {
                                if (chart.DataTable.HasBorderHorizontal)
                                {
                                    gfx.DrawLine(pen, sc1 - _seriesWidth, actY, sc1, actY);
                                }
                            }

                            // the series name first
                            var currentSeries = ReverseSeries(chart) ? chart.SeriesCollection[(chart.SeriesCollection.Count - 1) - r] : chart.SeriesCollection[r];
                            // currentSeries runs from last to first for the types that
                            // ReverseSeries lists, so the table rows follow that order.
                            using (var sf = new StringFormat())
                            {
                                sf.Alignment = StringAlignment.Near;
                                sf.LineAlignment = StringAlignment.Center;
                                sf.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap;

                                if (chart.DataTable.ShowLegendKey)
                                {
                                    // Line series get a short line sample with their dash style
                                    // and marker. Other series get a small filled square in the
                                    // series fill colour.
                                    if (IsLine(currentSeries))
                                    {
                                        using (var pen2 = new System.Drawing.Pen(GetColor(currentSeries.Format.Line.ForeColor)))
                                        {
                                            pen2.Width = (float)currentSeries.Format.Line.Weight;

                                            switch (currentSeries.Format.Line.DashStyle)
                                            {
                                                case LineDashStyle.Dash:
                                                case LineDashStyle.LongDash:
                                                case LineDashStyle.SystemDash:
                                                    pen2.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                                                    break;
                                                case LineDashStyle.Solid:
                                                    pen2.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                                                    break;
                                                case LineDashStyle.DashDot:
                                                case LineDashStyle.LongDashDot:
                                                case LineDashStyle.SystemDashDot:
                                                    pen2.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot;
                                                    break;
                                                case LineDashStyle.DashDotDot:
                                                case LineDashStyle.LongDashDotDot:
                                                    pen2.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDotDot;
                                                    break;
                                                case LineDashStyle.SquareDot:
                                                case LineDashStyle.RoundDot:
                                                case LineDashStyle.SystemDot:
                                                    pen2.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                                                    break;
                                            }

                                            // The key starts 2 px into the series column and 2 px
                                            // above the row centre; the sample line is 18 px long,
                                            // multiplied by the scale.
                                            var pt = new System.Drawing.Point(sc1 - _seriesWidth + 2, (actY + (_rowHeight / 2)) - 2);

                                            gfx.DrawLine(pen2, pt.X, pt.Y, pt.X + (18 * hatchScaleFactor), pt.Y);

                                            // draw the series marker if not None or -1
                                            if (currentSeries.MarkerStyle != MarkerStyle.None && (int)currentSeries.MarkerStyle != -1)
                                            {
                                                DrawMarker(gfx, hatchScaleFactor, currentSeries, pt);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        using (var brush = new SolidBrush(GetColor(currentSeries.Format.Fill.ForeColor)))
                                        {
                                            gfx.FillRectangle(brush, new Rectangle(sc1 - _seriesWidth + (2 * hatchScaleFactor), (actY + (_rowHeight / 2)) - (2 * hatchScaleFactor), (6 * hatchScaleFactor), (6 * hatchScaleFactor)));
                                        }
                                    }
                                }
                                // The name is drawn after the legend key space.
                                gfx.DrawString(currentSeries.Name, font, textBrush, new RectangleF(sc1 - _seriesWidth + widths, actY, _seriesWidth - widths, _rowHeight), sf);

                                // then the values - they're a range!!
                                var vals = chart.Sheet.EvaluateRange(currentSeries.Values.ToString().TrimStart('='));
                                // Values are read from the evaluated range, so a literal array or
                                // a failed evaluation leaves vals null, and its cells stay empty.
                                for (var c = 0; c < currentSeries.Points.Count; ++c)
                                {
                                    // Vertical separators before every value cell except the
                                    // first.
                                    if (c > 0)
                                    {
                                        if (chart.DataTable.HasBorderVertical)
                                        {
                                            gfx.DrawLine(pen, actX, actY, actX, actY + _rowHeight);
                                        }
                                    }

                                    if (r > 0)
                                    {
                                        if (chart.DataTable.HasBorderHorizontal)
                                        {
                                            gfx.DrawLine(pen, actX, actY, actX + sc, actY);
                                        }
                                    }

                                    sf.Alignment = StringAlignment.Center;
                                    string xtext = "";
                                    IRange firstCell = null;
                                    // Values laid out across columns are read along the first row,
                                    // otherwise down the first column. For B2:F2, point 2 reads
                                    // the third cell of the row. Points beyond the range stay
                                    // blank.
                                    if (vals != null && vals.ColumnCount > 1)
                                    {
                                        if (vals.ColumnCount > c)
                                        {
                                            firstCell = vals[0, c];
                                        }
                                    }
                                    else
                                    {
                                        if (vals != null && vals.RowCount > c)
                                        {
                                            firstCell = vals[c, 0];
                                        }
                                    }

                                    if (firstCell != null)
                                    {
                                        // #N/A values are shown as empty
                                        if (!(firstCell.Value is SpreadsheetGear.ValueError && (SpreadsheetGear.ValueError)firstCell.Value == SpreadsheetGear.ValueError.NA))
                                        {
                                            // Uses the cell's displayed text, so its number format
                                            // applies.
                                            xtext = firstCell.Text;
                                        }
                                    }
                                    gfx.DrawString(xtext, font, textBrush, new RectangleF(actX, actY, sc, _rowHeight), sf);
                                    actX += sc;
                                }
                            }

                            // The next series row starts at the left edge.
                            actY += _rowHeight;
                            actX = sc1;
                        }
                    }
                }
            }
            // The text hint is put back for later drawing.
            gfx.TextRenderingHint = saveTextHint;
        }

        /// <summary>
        /// Draws the series marker centred on the legend line sample, 9 px (multiplied by the
        /// scale) in from its start.
        /// </summary>
        private void DrawMarker(Graphics gfx, int hatchScaleFactor, ISeries s, System.Drawing.Point pt)
        {
            // draw the series marker
            using (var markerbrush = new SolidBrush(System.Drawing.Color.FromArgb(s.MarkerBackgroundColor.ToArgb())))
            {
                using (var markerpen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(s.MarkerForegroundColor.ToArgb())))
                {
                    // The size is MarkerSize divided by the pixel ratio, doubled, and multiplied
                    // by the scale. Size 6 at 1.5 pixels per point and scale 1 gives 8.
                    var markerSize = (float)(s.MarkerSize / _book.WindowInfo.PointToPixelRatio) * 2f * hatchScaleFactor;

                    var markerRect = new RectangleF(pt.X + 9f * hatchScaleFactor - markerSize / 2, pt.Y - markerSize / 2, markerSize, markerSize);

                    switch (s.MarkerStyle)
                    {
                        case MarkerStyle.Circle:
                            gfx.FillEllipse(markerbrush, markerRect);
                            gfx.DrawEllipse(markerpen, markerRect);
                            break;
                        case MarkerStyle.Triangle:
                            // The first point is repeated to close the outline.
                            var triPoint = new PointF[] {
                                new PointF(markerRect.Left + markerRect.Width / 2, markerRect.Top),
                                new PointF(markerRect.Right, markerRect.Bottom),
                                new PointF(markerRect.Left, markerRect.Bottom),
                                new PointF(markerRect.Left + markerRect.Width / 2, markerRect.Top),
                            };
                            gfx.FillPolygon(markerbrush, triPoint);
                            gfx.DrawPolygon(markerpen, triPoint);
                            break;

                        case MarkerStyle.Diamond:
                        case MarkerStyle.Square:
                        case MarkerStyle.Star:
                        case MarkerStyle.X:
                        case MarkerStyle.Plus:
                            // Square-based styles share one rectangle. A diamond rotates the
                            // transform 45 degrees about the marker centre, and ResetTransform
                            // afterwards clears the rotation for later drawing.
                            using (var trot = new Matrix())
                            {
                                // a diamond is a square rotated 45 degrees
                                if (s.MarkerStyle == MarkerStyle.Diamond)
                                {
                                    // to get this to rotate correctly we need to rotate it at it's center
                                    trot.RotateAt(45, new PointF(markerRect.Left + markerRect.Width / 2, markerRect.Top + markerRect.Height / 2));
                                    gfx.Transform = trot;
                                }

                                gfx.FillRectangle(markerbrush, markerRect);
                                // Strokes stop 1 px inside the box.
                                var centerPad = 1;
                                if (s.MarkerStyle == MarkerStyle.Star || s.MarkerStyle == MarkerStyle.X)
                                {
                                    gfx.DrawLine(markerpen, markerRect.Left + centerPad, markerRect.Top + centerPad, markerRect.Right - centerPad, markerRect.Bottom - centerPad);
                                    gfx.DrawLine(markerpen, markerRect.Left + centerPad, markerRect.Bottom - centerPad, markerRect.Right - centerPad, markerRect.Top + centerPad);
                                }

                                if (s.MarkerStyle == MarkerStyle.Star || s.MarkerStyle == MarkerStyle.Plus)
                                {
                                    gfx.DrawLine(markerpen, markerRect.Left + centerPad, markerRect.Top + markerRect.Height / 2, markerRect.Right - centerPad, markerRect.Top + markerRect.Height / 2);
                                    gfx.DrawLine(markerpen, markerRect.Left + markerRect.Width / 2, markerRect.Top + centerPad, markerRect.Left + markerRect.Width / 2, markerRect.Bottom - centerPad);
                                }

                                if (s.MarkerStyle == MarkerStyle.Square || s.MarkerStyle == MarkerStyle.Diamond)
                                {
                                    gfx.DrawRectangle(markerpen, markerRect.X, markerRect.Y, markerRect.Width, markerRect.Height);
                                }
                                gfx.ResetTransform();
                            }
                            break;
                        case MarkerStyle.Dash:
                        case MarkerStyle.Dot:
                            {
                                // Dash and dot draw a line at the series line weight: half the box
                                // width for a dash and the full width for a dot.
                                markerpen.Width = (float)s.Format.Line.Weight;
                                var lx = (s.MarkerStyle == MarkerStyle.Dash) ? (markerRect.X + markerRect.Width / 2) : markerRect.Right;
                                gfx.DrawLine(markerpen, markerRect.X, pt.Y, lx, pt.Y);
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Bar chart types whose table columns are computed from widths instead of found from
        /// marks, and whose categories are not replaced.
        /// </summary>
        private bool IsSimpleTable(IChart c)
        {
            return c.ChartType == ChartType.BarClustered
                || c.ChartType == ChartType.BarClustered3D
                || c.ChartType == ChartType.BarStacked3D
                || c.ChartType == ChartType.BarOfPie
                || c.ChartType == ChartType.BarStacked
                || c.ChartType == ChartType.BarStacked100
                || c.ChartType == ChartType.BarStacked1003D
                ;
        }

        /// <summary>
        /// Line types, which get a line sample in the legend key and a wider legend space.
        /// </summary>
        private bool IsLine(ISeries c)
        {
            return c.ChartType == ChartType.Line
                || c.ChartType == ChartType.Line3D
                || c.ChartType == ChartType.LineMarkers
                || c.ChartType == ChartType.LineMarkersStacked
                || c.ChartType == ChartType.LineMarkersStacked100
                || c.ChartType == ChartType.LineStacked
                || c.ChartType == ChartType.LineStacked100
                ;
        }

        /// <summary>
        /// Stacked and related types whose data table rows are listed in reverse series order.
        /// </summary>
        private bool ReverseSeries(IChart c)
        {
            return c.ChartType == ChartType.AreaStacked
                || c.ChartType == ChartType.AreaStacked100
                || c.ChartType == ChartType.AreaStacked1003D
                || c.ChartType == ChartType.AreaStacked3D
                || c.ChartType == ChartType.BarClustered
                || c.ChartType == ChartType.ColumnStacked
                || c.ChartType == ChartType.ColumnStacked100
                || c.ChartType == ChartType.ColumnStacked1003D
                || c.ChartType == ChartType.ColumnStacked3D
                || c.ChartType == ChartType.ConeBarStacked
                || c.ChartType == ChartType.ConeColStacked100
                || c.ChartType == ChartType.CylinderBarStacked
                || c.ChartType == ChartType.CylinderBarStacked100
                || c.ChartType == ChartType.CylinderColStacked
                || c.ChartType == ChartType.CylinderColStacked100
                || c.ChartType == ChartType.LineMarkersStacked
                || c.ChartType == ChartType.LineMarkersStacked100
                || c.ChartType == ChartType.LineStacked
                || c.ChartType == ChartType.LineStacked100
                || c.ChartType == ChartType.PyramidBarStacked
                || c.ChartType == ChartType.PyramidBarStacked100
                || c.ChartType == ChartType.PyramidColStacked
                || c.ChartType == ChartType.PyramidColStacked100
                ;
        }

        /// <summary>
        /// Snapshot of a live label's content settings, with its series and point index, taken
        /// before the label is hidden.
        /// </summary>
        private class DataLabelSettingsStore
        {
            public DataLabelSettingsStore(int series, int point, IDataLabel src)
            {
                Series = series;
                Point = point;
                AutoText = src.AutoText;
                // Text is kept only when the label's text is not automatic.
                if (AutoText != true)
                {
                    Text = src.Text;
                }

                NumberFormat = src.NumberFormat;
                NumberFormatLinked = src.NumberFormatLinked;
                Orientation = src.Orientation;
                ShowValue = src.ShowValue;
                ShowPercentage = src.ShowPercentage;
                ShowLegendKey = src.ShowLegendKey;
                ShowCategoryName = src.ShowCategoryName;
                ShowBubbleSize = src.ShowBubbleSize;
            }

            public string Text
            {
                get;
                private set;
            }

            public int Series
            {
                get;
                private set;
            }

            public int Point
            {
                get;
                private set;
            }

            public bool AutoText
            {
                get;
                private set;
            }

            public bool ShowValue
            {
                get;
                private set;
            }

            public bool ShowPercentage
            {
                get;
                private set;
            }

            public bool ShowLegendKey
            {
                get;
                private set;
            }

            public bool ShowCategoryName
            {
                get;
                private set;
            }

            public bool ShowBubbleSize
            {
                get;
                private set;
            }

            public string NumberFormat
            {
                get;
                private set;
            }

            public bool NumberFormatLinked
            {
                get;
                private set;
            }

            public int Orientation
            {
                get;
                private set;
            }

            internal void ApplySettings(IDataLabel dest)
            {
                dest.ShowValue = ShowValue;
                dest.ShowPercentage = ShowPercentage;
                dest.ShowLegendKey = ShowLegendKey;
                dest.ShowCategoryName = ShowCategoryName;
                dest.ShowBubbleSize = ShowBubbleSize;
                // AutoText is set before Text, so for fixed-text labels the stored text is the
                // last thing written.
                dest.AutoText = AutoText;
                if (AutoText != true)
                {
                    dest.Text = Text;
                }

                dest.NumberFormat = NumberFormat;
                dest.NumberFormatLinked = NumberFormatLinked;
                dest.Orientation = Orientation;
            }
        }

        /// <summary>
        /// Store old format data to push to the front after polyfilling
        /// </summary>
        private class DataLabelFormatStore
        {
            /// <summary>
            /// Captures font settings only where they are defined, leaving the nullables null so
            /// ApplyFormat keeps the target's own values. It also records the solid fill, position,
            /// orientation and text for the pie label redraw.
            /// </summary>
            public DataLabelFormatStore(IDataLabel src)
            {
                if (src.Font.BoldDefined)
                {
                    IsBold = src.Font.Bold;
                }
                ColorIndex = src.Font.ColorIndex;
                if (src.Font.ColorDefined)
                {
                    Color = src.Font.Color.ToArgb();
                }

                if (src.Font.ItalicDefined)
                {
                    Italic = src.Font.Italic;
                }
                if (src.Font.NameDefined)
                {
                    Name = src.Font.Name;
                }
                if (src.Font.SizeDefined)
                {
                    Size = src.Font.Size;
                }

                // A solid fill is recorded only when its type is defined, solid and visible.
                if (src.Format.Fill.TypeDefined && src.Format.Fill.Type == FillType.Solid && src.Format.Fill.Visible)
                {
                    IsFillSolid = true;
                    FillColor = src.Format.Fill.ForeColor.RGB.ToArgb();
                }
                else
                {
                    IsFillSolid = false;
                }

                Position = src.Position;
                Orientation = src.Orientation;
                Text = src.Text;
            }

            /// <summary>
            /// Series-level variant. Fill, position and text are not captured, so Position keeps
            /// the enum's zero value and Text stays null.
            /// </summary>
            public DataLabelFormatStore(IDataLabels src)
            {
                //checking the value defined in spreadsheet gear doesn't help if they are incorrectly defaulted to empty/0 values
                if (src.Font.BoldDefined)
                {
                    IsBold = src.Font.Bold;
                }
                ColorIndex = src.Font.ColorIndex;
                if (src.Font.ColorDefined)
                {
                    Color = src.Font.Color.ToArgb();
                }
                if (src.Font.ItalicDefined)
                {
                    Italic = src.Font.Italic;
                }
                if (src.Font.NameDefined)
                {
                    Name = src.Font.Name;
                }

                if (src.Font.SizeDefined)
                {
                    Size = src.Font.Size;
                }
                Orientation = src.Orientation;
            }

            /// <summary>
            /// Applies only font and orientation. The colour index is written in every case, before
            /// any explicit colour.
            /// </summary>
            public void ApplyFormat(IDataLabel dest)
            {
                if (IsBold.HasValue)
                {
                    dest.Font.Bold = IsBold.Value;
                }
                dest.Font.ColorIndex = ColorIndex;
                if (Color.HasValue)
                {
                    dest.Font.Color = SpreadsheetGear.Color.FromArgb(Color.Value);
                }
                if (Italic.HasValue)
                {
                    dest.Font.Italic = Italic.Value;
                }
                if (!String.IsNullOrEmpty(Name))
                {
                    dest.Font.Name = Name;
                }
                if (Size.HasValue)
                {
                    dest.Font.Size = Size.Value;
                }

                dest.Orientation = Orientation;
            }

            public bool IsFillSolid
            {
                get;
                private set;
            }
            public int? FillColor
            {
                get;
                private set;
            }
            public int? Color
            {
                get;
                private set;
            }
            public int ColorIndex
            {
                get;
                private set;
            }
            public bool? IsBold
            {
                get;
                private set;
            }
            public bool? Italic
            {
                get;
                private set;
            }
            public string Name
            {
                get;
                private set;
            }
            public double? Size
            {
                get;
                private set;
            }
            public int Orientation
            {
                get;
                private set;
            }

            public string Text
            {
                get;
                private set;
            }
            public DataLabelPosition Position
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Only use this for charts from saved webbook session data, note: it's named Copier because it makes a sheet copy for safety
        /// </summary>
        private class ChartCopier : IDisposable
        {
            WebBook _book;
            WebSheet _activesheet;
            IWorksheet _copySheet;

            public IShape Shape
            {
                get;
                private set;
            }

            /// <summary>
            /// Copies the source sheet after itself, finds the shape with the same name on the
            /// copy, and pastes the source sheet's values over the copy's cells, so the copy holds
            /// values where the source has formulas. The active sheet is remembered for ClearUp.
            /// </summary>
            public ChartCopier(WebBook book, IShape src)
            {
                _book = book;

                _activesheet = _book.ActiveWebSheet;

                _copySheet = (SpreadsheetGear.IWorksheet)src.Sheet.CopyAfter(src.Sheet);

                Shape = _copySheet.Shapes[src.Name];

                ((SpreadsheetGear.IWorksheet)src.Sheet).Cells.Copy(_copySheet.Cells, PasteType.Values, PasteOperation.None, false, false);
            }

            /// <summary>
            /// Clear up the extra sheet we created before returning the selected sheet back to original
            /// </summary>
            private void ClearUp()
            {
                // Deletes the copy, reselects the sheet that was active at construction, and
                // recalculates the book.
                if (_copySheet != null)
                {
                    _copySheet.Delete();
                    _copySheet = null;
                }

                if (_activesheet != null)
                {
                    _book.ActiveWorksheet = _activesheet;
                }

                // recalculate with original sheets
                _book.Calculate();
            }

            #region IDisposable Support
            private bool disposedValue = false; // To detect redundant calls

            /// <summary>
            /// Only the first call with disposing true clears up; later calls do nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        ClearUp();
                    }

                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }

        /// <summary>
        /// A table header cell: its text, its row counted up from the axis level, its starting
        /// column, and the number of columns it covers.
        /// </summary>
        public class TableCategory
        {
            /// <summary>
            /// Leaves Row, Column and ColumnSpan at 0 for the caller to set.
            /// </summary>
            public TableCategory(string value)
            {
                Value = value;
            }

            /// <summary>
            /// Used for single-row categories: row 0 and a span of 1.
            /// </summary>
            public TableCategory(string value, int column) : this(value)
            {
                Column = column;
                ColumnSpan = 1;
            }

            public string Value { get; set; }

            public int Row { get; set; }

            public int Column { get; set; }

            public int ColumnSpan { get; set; }
        }

        /// <summary>
        /// Store the data needed to draw a pattern
        /// </summary>
        private class PatternFill
        {
            /// <summary>
            /// The probe colour painted in place of the fill during rendering.
            /// </summary>
            public System.Drawing.Color DrawnColour { get; set; }
            /// <summary>
            /// The original fore colour, used as the hatch foreground and restored afterwards.
            /// </summary>
            public System.Drawing.Color ForeColour { get; set; }
            /// <summary>
            /// The hatch background, taken from the fill's back colour.
            /// </summary>
            public System.Drawing.Color BackColour { get; set; }
            public IFillFormat Fill { get; set; }
            public HatchStyle HatchStyle { get; set; }

            public PatternFill(IFillFormat fill, System.Drawing.Color drawnColour, System.Drawing.Color foreColour, System.Drawing.Color backColour, HatchStyle hatchStyle)
            {
                Fill = fill;
                DrawnColour = drawnColour;
                ForeColour = foreColour;
                BackColour = backColour;
                HatchStyle = hatchStyle;
            }
        }
    }
}
