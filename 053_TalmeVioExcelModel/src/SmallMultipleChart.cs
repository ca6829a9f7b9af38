/*
 * Supplies the Excel series types that the shared small-multiple chart model creates through its
 * factory methods. Data series form a chain, Y to YZ and XY to XYZ, each adding value arrays and
 * re-declaring IAnimatedSeries so that its own explicit members replace the throwing ones it
 * inherits. Reference lines (trendlines and comparisons) share an abstract base that marks them as
 * rowless and excluded from auto scaling and rejects tooltip data. Every series starts as a new
 * Excel chart series made from its name.
 */
using System;

using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Data;

namespace TalmeVio.Excel.Model
{
	using SeriesChartTypeEx = TalmeVio.Model.Charting.SeriesChartTypeEx;

	public class SmallMultipleChart : TalmeVio.Model.SmallMultipleChart
	{
		/// <summary>
		/// SeriesRow, page and section pass through unchanged; the chart model decides where each
		/// series lands.
		/// </summary>
		public override IYSmallMultipleSeries CreateYSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection)
		{
            return new YSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection);
		}

        public override IYZSmallMultipleSeries CreateYZSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection, double?[] zValues, double min, double max)
        {
            return new YZSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection, zValues, min, max);
        }

        public override IXYSmallMultipleSeries CreateXYSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues)
        {
            return new XYSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection, xValues);
        }

        public override IXYZSmallMultipleSeries CreateXYZSeries(string name, int SeriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues, double?[] zValues, double min, double max)
        {
            return new XYZSmallMultipleSeries(name, SeriesRow, chartAreaPage, chartAreaSection, xValues, zValues, min, max);
        }

        /// <summary>
        /// Trendline and comparison factories take no row, because reference-line series set
        /// SeriesRow to -1.
        /// </summary>
        public override IYSmallMultipleSeries CreateYTrendline(string name, int chartAreaPage, int chartAreaSection)
        {
            return new YTrendlineSmallMultipleSeries(name, chartAreaPage, chartAreaSection);
        }

        public override IXYSmallMultipleSeries CreateXYTrendline(string name, int chartAreaPage, int chartAreaSection)
        {
            return new XYTrendlineSmallMultipleSeries(name, chartAreaPage, chartAreaSection);
        }

        public override IYSmallMultipleSeries CreateYComparison(string name, int chartAreaPage, int chartAreaSection)
        {
            return new YComparisonSmallMultipleSeries(name, chartAreaPage, chartAreaSection);
        }

        /// <summary>
        /// The cast throws InvalidCastException if the base Chart holds a chart that is not the
        /// Excel Chart type.
        /// </summary>
        public Excel.Model.Charting.Chart ExcelChart { get { return (Excel.Model.Charting.Chart)base.Chart; } set { base.Chart = value; } }

        /// <summary>
        /// Lets base-class code that makes new charts get this Excel subclass rather than the
        /// shared one.
        /// </summary>
        protected override TalmeVio.Model.SmallMultipleChart NewChart()
        {
            return new SmallMultipleChart();
        }

        /// <summary>
        /// The plain Y-valued data series. Its IAnimatedSeries members keep jagged arrays apart
        /// from the flat arrays of the same name; setting one never changes the other.
        /// </summary>
        public class YSmallMultipleSeries : TalmeVio.Excel.Model.Charting.Series, SmallMultipleChart.IYSmallMultipleSeries, SmallMultipleChart.IAnimatedSeries
        {
            public YSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection)
                : base(TalmeVio.Excel.Model.Charting.Series.NewSeries(name))
            {
                SeriesRow = seriesRow;
                ChartAreaPage = chartAreaPage;
                ChartAreaSection = chartAreaSection;
                YValueType = ChartValueType.Double;
                // Starts as AutoDetect, but unlike the reference-line series the type can be
                // overwritten later.
                TypeEx = SeriesChartTypeEx.AutoDetect;
            }

            // IYSeries

            public int SeriesRow { get; set; }

            public int ChartAreaPage { get; set; }

            public int ChartAreaSection { get; set; }

            public virtual bool HasUniqueXValues { get { return false; } }

            public SeriesTypes SeriesType { get; set; }

            /// <summary>
            /// Only series whose type is Data take part in auto scaling; changing SeriesType after
            /// creation also changes this answer.
            /// </summary>
            public bool IgnoreForAutoScaling { get { return SeriesType != TalmeVio.Model.Charting.SeriesTypes.Data; } }

            public double?[] YValues { get; set; }

            public double?[][] TooltipValues { get; set; }

            public MemberInfo[] TooltipMembers { get; set; }

            public double[] BindableYValues { get; set; }

            public SeriesChartTypeEx TypeEx { get; set; }

            public TalmeVio.Model.Charting.Series Series { get { return this; } }

            // IAnimatedSeries implementation

            double?[][] SmallMultipleChart.IAnimatedSeries.YValues { get; set; }

            /// <summary>
            /// A Y-only series keeps no X or Z arrays, so these throw; the XY and YZ subclasses
            /// re-declare the interface to supply storage.
            /// </summary>
            double?[][] SmallMultipleChart.IAnimatedSeries.XValues { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            double?[][] SmallMultipleChart.IAnimatedSeries.ZValues { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            double?[][][] SmallMultipleChart.IAnimatedSeries.TooltipValues { get; set; }

            double[][] SmallMultipleChart.IAnimatedSeries.BindableYValues { get; set; }
        }

        /// <summary>
        /// Adds Z values with a fixed minimum and maximum; the animated X values still throw, since
        /// only ZValues is re-implemented here.
        /// </summary>
        public class YZSmallMultipleSeries : YSmallMultipleSeries, SmallMultipleChart.IYZSmallMultipleSeries, SmallMultipleChart.IAnimatedSeries
        {
            /// <summary>
            /// min and max are stored as given; nothing checks them against zValues or each other.
            /// </summary>
            public YZSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] zValues, double min, double max)
                : base(name, seriesRow, chartAreaPage, chartAreaSection)
            {
                ZValues = zValues;

                ZMinimum = min;
                ZMaximum = max;
            }

            // IZSeries

            public double?[] ZValues { get; set; }

            public double ZMinimum { get; set; }

            public double ZMaximum { get; set; }

            /// <summary>
            /// Replaces the throwing ZValues inherited from YSmallMultipleSeries for this type's
            /// IAnimatedSeries mapping.
            /// </summary>
            double?[][] SmallMultipleChart.IAnimatedSeries.ZValues { get; set; }
        }

        /// <summary>
        /// Adds X values; its animated X values replace the throwing ones from the Y base.
        /// </summary>
        public class XYSmallMultipleSeries : YSmallMultipleSeries, SmallMultipleChart.IXYSmallMultipleSeries, SmallMultipleChart.IAnimatedSeries
        {
            public XYSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues)
                : base(name, seriesRow, chartAreaPage, chartAreaSection)
            {
                XValueType = ChartValueType.Double;
                XValues = xValues;
            }

            // IXYSeries

            public override bool HasUniqueXValues { get { return true; } }

            public double?[] XValues { get; set; }

            // IAnimatedSeries implementation

            double?[][] SmallMultipleChart.IAnimatedSeries.XValues { get; set; }
        }

        /// <summary>
        /// Builds on XYSmallMultipleSeries and adds Z storage, so all three animated arrays are
        /// usable on this type.
        /// </summary>
        public class XYZSmallMultipleSeries : XYSmallMultipleSeries, SmallMultipleChart.IXYZSmallMultipleSeries, SmallMultipleChart.IAnimatedSeries
        {

            public XYZSmallMultipleSeries(string name, int seriesRow, int chartAreaPage, int chartAreaSection, double?[] xValues, double?[] zValues, double min, double max)
                : base(name, seriesRow, chartAreaPage, chartAreaSection, xValues)
            {
                ZValues = zValues;

                ZMinimum = min;
                ZMaximum = max;
            }

            // IZSeries

            public double?[] ZValues { get; set; }

            public double ZMinimum { get; set; }

            public double ZMaximum { get; set; }

            // IAnimatedSeries implementation

            double?[][] SmallMultipleChart.IAnimatedSeries.ZValues { get; set; }
        }

        /// <summary>
        /// Shared base for reference lines. They are not tied to a data row, always skip auto
        /// scaling, keep only Y and bindable Y values, and leave the series type to each subclass.
        /// </summary>
        public abstract class YRefLineBaseSmallMultipleSeries : TalmeVio.Excel.Model.Charting.Series, SmallMultipleChart.IYSmallMultipleSeries, SmallMultipleChart.IAnimatedSeries
        {
            public YRefLineBaseSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(TalmeVio.Excel.Model.Charting.Series.NewSeries(name))
            {
                // -1 takes the place of a row number; the factories never pass a row for reference
                // lines.
                SeriesRow = -1;
                ChartAreaPage = chartAreaPage;
                ChartAreaSection = chartAreaSection;
                YValueType = ChartValueType.Double;
            }

            // IYSeries

            public int SeriesRow { get; set; }

            public int ChartAreaPage { get; set; }

            public int ChartAreaSection { get; set; }

            public virtual bool HasUniqueXValues { get { return false; } }

            public bool IgnoreForAutoScaling { get { return true; } }

            public double?[] YValues { get; set; }

            /// <summary>
            /// Reference lines carry no tooltip data, so both tooltip members throw on read as well
            /// as write.
            /// </summary>
            public double?[][] TooltipValues { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            public MemberInfo[] TooltipMembers { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            public double[] BindableYValues { get; set; }

            /// <summary>
            /// The type is pinned to AutoDetect; reads always succeed and writes always throw.
            /// </summary>
            public SeriesChartTypeEx TypeEx { get { return SeriesChartTypeEx.AutoDetect; } set { throw new NotSupportedException(); } }

            public TalmeVio.Model.Charting.Series Series { get { return this; } }

            public abstract SeriesTypes SeriesType { get; set; }

            // IAnimatedSeries implementation

            double?[][] SmallMultipleChart.IAnimatedSeries.YValues { get; set; }

            double?[][] SmallMultipleChart.IAnimatedSeries.XValues { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            double?[][] SmallMultipleChart.IAnimatedSeries.ZValues { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            double?[][][] SmallMultipleChart.IAnimatedSeries.TooltipValues { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            double[][] SmallMultipleChart.IAnimatedSeries.BindableYValues { get; set; }

        }

        public class YTrendlineSmallMultipleSeries : YRefLineBaseSmallMultipleSeries
        {
            public YTrendlineSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(name, chartAreaPage, chartAreaSection)
            {
            }

            /// <summary>
            /// The type is fixed; assigning any value, even Trendline, throws.
            /// </summary>
            public override SeriesTypes SeriesType { get { return SeriesTypes.Trendline; } set { throw new InvalidOperationException(); } }

        }

        /// <summary>
        /// A trendline over numeric X positions; it keeps the fixed Trendline type and reports
        /// unique X values.
        /// </summary>
        public class XYTrendlineSmallMultipleSeries : YTrendlineSmallMultipleSeries, SmallMultipleChart.IXYSmallMultipleSeries, SmallMultipleChart.IAnimatedSeries
        {
            public XYTrendlineSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(name, chartAreaPage, chartAreaSection)
            {
                // Mirrors the XY data series so that X values are treated as numbers rather than
                // categories.
                XValueType = ChartValueType.Double;
            }

            // IXYSmallMultipleSeries

            public override bool HasUniqueXValues { get { return true; } }

            public double?[] XValues { get; set; }

            // IAnimatedSeries implementation

            double?[][] SmallMultipleChart.IAnimatedSeries.XValues { get; set; }
        }

        public class YComparisonSmallMultipleSeries : YRefLineBaseSmallMultipleSeries
        {
            public YComparisonSmallMultipleSeries(string name, int chartAreaPage, int chartAreaSection)
                : base(name, chartAreaPage, chartAreaSection)
            {
            }

            /// <summary>
            /// Like the trendline, assigning a type throws whatever the value.
            /// </summary>
            public override SeriesTypes SeriesType { get { return SeriesTypes.Comparison; } set { throw new InvalidOperationException(); } }
        }
    }
}
