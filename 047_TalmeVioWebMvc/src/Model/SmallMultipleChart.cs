/*
 * Web-side small-multiple chart: it extends the shared model chart, wraps a web charting control,
 * and overrides the series factories so the base model builds web series types. Its size
 * properties read and write the control's Width and Height, so model and rendered sizes stay in
 * step. Point-to-pixel scaling is stateful. UpdatePointToPixelRatio multiplies Width, Height, Left
 * and Top by new/old ratio and, the first time the ratio leaves 1.0, saves the unscaled
 * measurements. ResetPointToPixelRatio then restores them. The nested series classes split into
 * data series, which are bound to a series row, and reference-line series (trendline and
 * comparison), which use row -1 and never take part in autoscaling.
 */
using System;
using TalmeVio.Data;
using RenderType = System.Web.UI.DataVisualization.Charting.RenderType;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Web.Mvc.Model.Charting;
using AnimatedSeries = TalmeVio.Model.SmallMultipleChart.IAnimatedSeries;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Also implements IFloatingChart. Its layout helpers turn point paddings and the legend size
    /// into pixel counts for whoever places the chart.
    /// </summary>
    public class SmallMultipleChart : global::TalmeVio.Model.SmallMultipleChart, IFloatingChart
    {
        #region Web helpers

        /// <summary>
        /// A separate flag marks the cache as filled, because null is a valid cached result when
        /// ReferenceInfo.Values is null.
        /// </summary>
        private bool _referenceInfoValuesInited = false;
        private DoubleRangeVariableArray _referenceInfoValues;

        public Charting.Chart WebChart
        {
            // The cast goes through object so it compiles whatever the static relation between the
            // two chart types. It succeeds at runtime while base.Chart still holds the
            // Charting.Chart assigned in the constructor.
            get { return ((Charting.Chart)(object)base.Chart); }
        }

        /// <summary>
        /// The base model calls this whenever it needs a fresh chart, so copies and new charts are
        /// of this web type rather than the plain model type.
        /// </summary>
        protected override global::TalmeVio.Model.SmallMultipleChart NewChart()
        {
            return new SmallMultipleChart();
        }

        public RenderType RenderType
        {
            get
            {
                // Rendering mode is stored only on the underlying control; this property keeps no
                // state of its own.
                return (this.WebChart.ChartControl).RenderType;
            }
            set
            {
                (this.WebChart.ChartControl).RenderType = value;
            }
        }

        public System.Web.UI.Control Control
        {
            get
            {
                return this.WebChart.ChartControl;
            }
        }

        #endregion

        /// <summary>
        /// 1.0 means unscaled. UpdatePointToPixelRatio treats a move away from 1.0 as the moment to
        /// snapshot the original sizes.
        /// </summary>
        private double m_PointToPixelRatio = 1.0;

        public SmallMultipleChart()
        {
            // WebChart and every control-backed property depend on base.Chart being this
            // Charting.Chart instance.
            base.Chart = new Charting.Chart(new Charting.ChartWithCulture());
        }

        public string XAxisTitle { get; set; }
        public string YAxisTitle { get; set; }
        public string Y2AxisTitle { get; set; }

        public SmallMultipleChartBuilder.PopulateResult LastResult { get; set; }

        /// <summary>
        /// Built once, on first read, from ReferenceInfo.Values. Later changes to
        /// ReferenceInfo.Values do not affect the cached wrapper.
        /// </summary>
        public IVariable ReferenceInfoValues
        {
            get
            {
                if (!_referenceInfoValuesInited)
                {
                    _referenceInfoValues = ReferenceInfo.Values == null ? null : new DoubleRangeVariableArray(ReferenceInfo.Values);
                    _referenceInfoValuesInited = true;
                }
                return _referenceInfoValues;
            }
        }

        #region IWebChart Members

        public float ChartWidth
        {
            // Returns the numeric part of the control's Unit, whatever its unit type.
            get { return (float)(WebChart.ChartControl.Width.Value); }
            // Unit(double) creates a pixel unit, so the float is stored as a pixel width.
            set { WebChart.ChartControl.Width = new System.Web.UI.WebControls.Unit((double)value); }
        }

        public float ChartHeight
        {
            get { return (float)(WebChart.ChartControl.Height.Value); }
            set { WebChart.ChartControl.Height = new System.Web.UI.WebControls.Unit((double)value); }
        }

        public int ZIndex { get; set; }

        #endregion

        #region IFloatingObject Members

        public RectangleF BoundingRectangle { get; set; }

        /// <summary>
        /// Assumes titles exist on both sides, so both left and right padding are counted.
        /// </summary>
        public int GetHorizontalNonChartSpace(float PointToPixelRatio)
        {
            return GetHorizontalNonChartSpace(PointToPixelRatio, true, true);
        }

        /// <summary>
        /// Each part is rounded on its own with Math.Round (banker's rounding, so 2.5 becomes 2).
        /// Example: padding Left 10 and Right 20 at ratio 1.5 give 15 + 30 = 45. A legend 100 wide
        /// placed Left or Right adds 150, for 195 in total. A legend on the top or bottom adds
        /// nothing here.
        /// </summary>
        public int GetHorizontalNonChartSpace(float PointToPixelRatio, bool hasLeftTitles, bool hasRightTitles)
        {
            int leftPad = hasLeftTitles ? ChartPanelPadding.Left : 0;
            int rightPad = hasRightTitles ? ChartPanelPadding.Right : 0;

            return (int)Math.Round(leftPad * PointToPixelRatio)
                           + (int)Math.Round(rightPad * PointToPixelRatio)
                           + (Template.Legend.Enabled
                              && (Template.Legend.Position == Positions.Right
                                  || Template.Legend.Position == Positions.Left)
                                  ? (int)Math.Round(Template.Legend.Width * PointToPixelRatio)
                                  : 0);
        }

        public int GetVerticalNonChartSpace(float PointToPixelRatio)
        {
            return GetVerticalNonChartSpace(PointToPixelRatio, true, true);
        }

        /// <summary>
        /// Vertical counterpart of the horizontal calculation. Top and bottom padding are counted
        /// only when the matching titles exist. The legend height is added only for a Top or Bottom
        /// legend. Example: padding 8 and 12 at ratio 2 with no such legend gives 16 + 24 = 40.
        /// </summary>
        public int GetVerticalNonChartSpace(float PointToPixelRatio, bool hasTopTitles, bool hasBottomTitles)
        {
            int topPad = hasTopTitles ? ChartPanelPadding.Top : 0;
            int bottomPad = hasBottomTitles ? ChartPanelPadding.Bottom : 0;

            return (int)Math.Round(topPad * PointToPixelRatio) +
                (int)Math.Round(bottomPad * PointToPixelRatio) +
                (Template.Legend.Enabled && (Template.Legend.Position == Positions.Top || Template.Legend.Position == Positions.Bottom) ?
                    (int)Math.Round(Template.Legend.Height * PointToPixelRatio) : 0)
                ;
        }

        /// <summary>
        /// Snapshot of the unscaled measurements, filled when the ratio first leaves 1.0. Resetting
        /// restores these exact values instead of dividing back, which could drift through float
        /// rounding.
        /// </summary>
        OriginalSmallMultipleMeasurements OriginalSize;
        private struct OriginalSmallMultipleMeasurements
        {
            internal float Width;
            internal float Height;
            internal float Left;
            internal float Top;
        }

        /// <summary>
        /// Example: starting at 1.0, a call with 1.5 snapshots the sizes and scales them by 1.5. A
        /// later call with 2.0 scales by 2.0/1.5 ≈ 1.333 and takes no new snapshot. A call with 1.0
        /// while already at 1.0 scales by 1 and stores nothing.
        /// </summary>
        public void UpdatePointToPixelRatio(double newRatio)
        {
            double oldRatio = m_PointToPixelRatio;
            // The snapshot flag must be computed before the field is overwritten on the next line,
            // because it compares against the ratio still in effect.
            UpdateObjectSizes(oldRatio, newRatio, m_PointToPixelRatio == 1.0 && newRatio != 1.0);
            m_PointToPixelRatio = newRatio;
        }

        public void ResetPointToPixelRatio()
        {
            // Skipped when unscaled, since in that state OriginalSize may never have been filled.
            if (m_PointToPixelRatio != 1.0)
            {
                this.ResetObjectSizes();
                m_PointToPixelRatio = 1.0;
            }
        }

        /// <summary>
        /// Restores model position and size from the snapshot, then pushes width and height to the
        /// control so the rendered chart matches.
        /// </summary>
        private void ResetObjectSizes()
        {
            Width = OriginalSize.Width;
            Height = OriginalSize.Height;
            Left = OriginalSize.Left;
            Top = OriginalSize.Top;
            ChartWidth = Width;
            ChartHeight = Height;
        }

        /// <summary>
        /// The scale factor is relative to the current ratio, not to 1.0. Calls therefore compound:
        /// each one applies only the change since the previous ratio.
        /// </summary>
        private void UpdateObjectSizes(double oldVal, double newVal, bool StoreOriginalSizes)
        {
            if (StoreOriginalSizes)
            {
                OriginalSize.Width = Width;
                OriginalSize.Height = Height;
                OriginalSize.Left = Left;
                OriginalSize.Top = Top;
            }
            float multiple = (float)(newVal / oldVal);
            Width *= multiple;
            Height *= multiple;
            Left *= multiple;
            Top *= multiple;
            // Width and Height are copied to the control after scaling. Left and Top exist only on
            // the model.
            ChartWidth = Width;
            ChartHeight = Height;
        }

        #endregion

        /// <summary>
        /// The series factories below are overrides the base model calls while populating.
        /// Data-series factories take a SeriesRow, while trendline and comparison factories do not
        /// and get row -1 from their base class.
        /// </summary>
        public override TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries CreateYSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection)
        {
            return new YSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection);
        }

        public override TalmeVio.Model.SmallMultipleChart.IYZSmallMultipleSeries CreateYZSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection, double?[] zValues, double min, double max)
        {
            return new YZSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection, zValues, min, max);
        }

        public override TalmeVio.Model.SmallMultipleChart.IXYSmallMultipleSeries CreateXYSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues)
        {
            return new XYSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection, xValues);
        }

        public override TalmeVio.Model.SmallMultipleChart.IXYZSmallMultipleSeries CreateXYZSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues, double?[] zValues, double min, double max)
        {
            return new XYZSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection, xValues, zValues, min, max);
        }

        public override TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries CreateYTrendline(string name, int chartAreaPage, int chartAreaSection)
        {
            return new YTrendlineSmallMultipleSeries(name, chartAreaPage, chartAreaSection);
        }

        public override TalmeVio.Model.SmallMultipleChart.IXYSmallMultipleSeries CreateXYTrendline(string name, int chartAreaPage, int chartAreaSection)
        {
            return new XYTrendlineSmallMultipleSeries(name, chartAreaPage, chartAreaSection);
        }

        public override TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries CreateYComparison(string name, int chartAreaPage, int chartAreaSection)
        {
            return new YComparisonSmallMultipleSeries(name, chartAreaPage, chartAreaSection);
        }


        #region Series data structures

        /// <summary>
        /// Data series holding one column of Y values plus tooltips. It also implements the
        /// animated-series interface, which holds one array per frame. Because this type has no X
        /// or Z data, the animated X and Z members throw NotSupportedException.
        /// </summary>
        public class YSmallMultipleSeries : Charting.Series, global::TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries, AnimatedSeries
        {
            public YSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection)
                    : base(Charting.Series.NewSeries(name))
            {
                SeriesRow = seriesRow;
                ChartAreaPage = chartAreaPage;
                ChartAreaSection = chartAreaSection;
                // Y values are bound as doubles, and the extended chart type starts as Standard.
                YValueType = ChartValueType.Double;
                TypeEx = SeriesChartTypeEx.Standard;
            }

            #region IYSmallMultipleSeries Members

            public int SeriesRow { get; set; }
            
            public int ChartAreaPage { get; set; }

            public int ChartAreaSection { get; set; }

            public virtual bool HasUniqueXValues { get { return false; } }

            public SeriesTypes SeriesType { get; set; }

            /// <summary>
            /// Only series whose SeriesType is Data count when axes are auto-scaled. Any other type
            /// is skipped.
            /// </summary>
            public bool IgnoreForAutoScaling { get { return SeriesType != SeriesTypes.Data; } }

            public double?[] YValues { get; set; } //A single column of Data ,single dimensional
            public double?[][] TooltipValues { get; set; }
            public MemberInfo[] TooltipMembers { get; set; }

            public double[] BindableYValues { get; set; } //transformed data if we need. Clamped for example,  

            public SeriesChartTypeEx TypeEx { get; set; }

            #endregion

            public global::TalmeVio.Model.Charting.Series Series { get { return this; } }

            /// <summary>
            /// These explicit members keep per-frame arrays separate from the single-frame public
            /// YValues, TooltipValues and BindableYValues. Each pair is set independently.
            /// </summary>
            double?[][] AnimatedSeries.YValues { get; set; }

            double?[][] AnimatedSeries.XValues { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

            double?[][] AnimatedSeries.ZValues { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

            double?[][][] AnimatedSeries.TooltipValues { get; set; }

            double[][] AnimatedSeries.BindableYValues { get; set; }
        }

        /// <summary>
        /// Adds per-point Z values and the Z range that the point colour is judged against.
        /// </summary>
        public class YZSmallMultipleSeries : YSmallMultipleSeries, global::TalmeVio.Model.SmallMultipleChart.IYZSmallMultipleSeries, AnimatedSeries //Y values with Z-axis deciding point color
        {
            public YZSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] zValues, double min, double max)
                : base(name, seriesRow, chartAreaPage, chartAreaSection)
            {
                // ZMinimum and ZMaximum are stored as given; nothing here checks them against
                // ZValues.
                ZValues = zValues;
                ZMinimum = min;
                ZMaximum = max;
            }

            #region IYZSmallMultipleSeries Members

            public double?[] ZValues { get; set; }

            public double ZMinimum { get; set; }

            public double ZMaximum { get; set; }

            #endregion

            #region SeriesSupport implementation

            /// <summary>
            /// Re-listing AnimatedSeries on this class re-maps the interface. This ZValues replaces
            /// the base's throwing version for animated Z data.
            /// </summary>
            double?[][] AnimatedSeries.ZValues { get; set; }

            #endregion
        }

        /// <summary>
        /// Adds explicit X coordinates, with XValueType set to double so they are bound as numbers.
        /// </summary>
        public class XYSmallMultipleSeries : YSmallMultipleSeries, global::TalmeVio.Model.SmallMultipleChart.IXYSmallMultipleSeries, AnimatedSeries // y values with x co-ords
        {
            public XYSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues)
                : base(name, seriesRow, chartAreaPage, chartAreaSection)
            {
                XValueType = ChartValueType.Double;
                XValues = xValues;
            }

            #region IXYSmallMultipleSeries Members

            /// <summary>
            /// X positions come from XValues rather than the point index, so this series reports
            /// unique X values.
            /// </summary>
            public override bool HasUniqueXValues { get { return true; } }

            public double?[] XValues { get; set; }

            #endregion

            #region AnimatedSeries implementation

            /// <summary>
            /// Interface re-mapping as in the Z case: this replaces the base member that throws for
            /// animated X data.
            /// </summary>
            double?[][] AnimatedSeries.XValues { get; set; }

            #endregion
        }

        /// <summary>
        /// Combines explicit X coordinates (handled by the parent) with Z colour values and their
        /// range. It re-maps the animated interface so Z data is stored instead of throwing.
        /// </summary>
        public class XYZSmallMultipleSeries : XYSmallMultipleSeries, global::TalmeVio.Model.SmallMultipleChart.IXYZSmallMultipleSeries, AnimatedSeries // y values with x,z co-ords
        {
            public XYZSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues, double?[] zValues, double min, double max)
                : base(name, seriesRow, chartAreaPage, chartAreaSection, xValues)
            {
                ZValues = zValues;
                ZMinimum = min;
                ZMaximum = max;
            }

            #region IXYZSmallMultipleSeries Members

            public double?[] ZValues { get; set; }

            public double ZMinimum { get; set; }

            public double ZMaximum { get; set; }

            #endregion

            #region SeriesSupport implementation

            double?[][] AnimatedSeries.ZValues { get; set; }

            #endregion
        }

        /// <summary>
        /// Shared base for reference lines, which are not tied to a data row. SeriesRow is fixed at
        /// -1 and the series is always ignored for autoscaling. Tooltips and animated tooltips
        /// throw NotSupportedException, and TypeEx always reads Standard, rejecting any set.
        /// </summary>
        public abstract class YRefLineBaseSmallMultipleSeries : Charting.Series, global::TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries, AnimatedSeries
        {
            public YRefLineBaseSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(Charting.Series.NewSeries(name))
            {
                // -1 marks a series that has no source row in the data.
                SeriesRow = -1;
                ChartAreaPage = chartAreaPage;
                ChartAreaSection = chartAreaSection;
                YValueType = ChartValueType.Double;
            }
            #region IYSmallMultipleSeries Members

            public int SeriesRow { get; set; }

            public int ChartAreaPage { get; set; }

            public int ChartAreaSection { get; set; }

            public virtual bool HasUniqueXValues { get { return false; } }

            public bool IgnoreForAutoScaling { get { return true; } }

            public double?[] YValues { get; set; } //Defined by a single ref line value
            public double?[][] TooltipValues { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }
            public MemberInfo[] TooltipMembers { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

            public double[] BindableYValues { get; set; } //transformed data if we need. Clamped for example,  

            /// <summary>
            /// Each concrete reference line fixes its own type. The overriding setters throw
            /// InvalidOperationException.
            /// </summary>
            public abstract SeriesTypes SeriesType { get; set; }

            public SeriesChartTypeEx TypeEx { get { return SeriesChartTypeEx.Standard; } set { throw new System.NotSupportedException(); } }

            #endregion

            public global::TalmeVio.Model.Charting.Series Series { get { return this; } }

            double?[][] AnimatedSeries.YValues { get; set; }

            double?[][] AnimatedSeries.XValues { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

            double?[][] AnimatedSeries.ZValues { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

            double?[][][] AnimatedSeries.TooltipValues { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }

            double[][] AnimatedSeries.BindableYValues { get; set; }
        }

        /// <summary>
        /// Trendline reference line: its SeriesType always reads Trendline and cannot be changed.
        /// </summary>
        public class YTrendlineSmallMultipleSeries : YRefLineBaseSmallMultipleSeries // Y trendline
        {
            public YTrendlineSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(name, chartAreaPage, chartAreaSection)
            {
            }

            public override SeriesTypes SeriesType
            {
                get { return SeriesTypes.Trendline; }
                set { throw new System.InvalidOperationException(); }
            }
        }

        /// <summary>
        /// Trendline with explicit X positions. It re-maps the animated interface so X data is
        /// stored, while animated Z data and tooltips still throw from the base.
        /// </summary>
        public class XYTrendlineSmallMultipleSeries : YTrendlineSmallMultipleSeries, global::TalmeVio.Model.SmallMultipleChart.IXYSmallMultipleSeries, AnimatedSeries // XY trendline
        {
            public XYTrendlineSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(name, chartAreaPage, chartAreaSection)
            {
                XValueType = ChartValueType.Double;
            }

            #region IXYSmallMultipleSeries Members

            /// <summary>
            /// X positions come from XValues, so the line reports unique X values.
            /// </summary>
            public override bool HasUniqueXValues { get { return true; } }

            public double?[] XValues { get; set; } //A double value defined by 2 xaxis points

            #endregion

            #region AnimatedSeries implementation

            double?[][] AnimatedSeries.XValues { get; set; }

            #endregion
        }

        /// <summary>
        /// Comparison reference line: its SeriesType always reads Comparison and cannot be changed.
        /// </summary>
        public class YComparisonSmallMultipleSeries : YRefLineBaseSmallMultipleSeries    // Y reference line - defined by a value
        {
            public YComparisonSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(name, chartAreaPage, chartAreaSection)
            {
            }

            public override SeriesTypes SeriesType
            {
                get { return SeriesTypes.Comparison; }
                set { throw new System.InvalidOperationException(); }
            }
        }
            #endregion
        }
    }
