using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.View.SmallMultipleCharts
{
    /// <summary>
    /// Builds a small multiple chart: sets its report up, reads the data into series (Populate) and
    /// then lays out and formats the areas, axes, points, tooltips and trendlines (Redraw).
    /// </summary>
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        private const double MillionThreshold = 1000000;
        private const double ThousandThreshold = 1000;
        /// <summary>Sample points of a trendline drawn across the X axis of an XY chart.</summary>
        private const int XYChartTrendlinePoints = 100;

        private readonly ChartCustomiser _customiser;
        private ValueQueryReader handler;

        public SmallMultipleChartBuilder(Workbook book, SmallMultipleChart smc)
        {
            Workbook = book;
            SmallMultipleChart = smc;
            _customiser = smc.CustomChartType == SmallMultipleChart.CustomChartTypes.Business ? new BusinessChartCustomiser(smc) : new ChartCustomiser(smc);
        }

        public Workbook Workbook { get; }

        public SmallMultipleChart SmallMultipleChart { get; }

        public Chart Chart => SmallMultipleChart.Chart;

        /// <summary>Sheet the trendlines are calculated on; null calculates them locally.</summary>
        public Worksheet TrendlineCalcSheet { get; set; }

        public bool UseEvaluateToCalculate { get; set; } = true;

        /// <summary>When set, a tabular source's rows are kept in the chart's CachedData and read from there next time.</summary>
        public bool PopulateCache { get; set; }

        /// <summary>
        /// Checks the chart's layout, and for a tabular source that its hierarchies and measures
        /// can be read from the rowset; faults throw <see cref="RowsetToQueryReaderConvertor.InvalidSetupException"/>.
        /// </summary>
        public void Validate()
        {
            var result = SmallMultipleChart.Validate();
            if (result != SmallMultipleChart.ValidationResults.OK)
                throw new RowsetToQueryReaderConvertor.InvalidSetupException(result.ToString());
            if (SmallMultipleChart.DataSourceType != DataSourceTypes.Cube)
                RowsetToQueryReaderConvertor.Create(Workbook.CurrentCulture, null, GetRowsetHierarchies(new Dictionary<int, Axes>()), SmallMultipleChart.MeasureColumns.ToList());
        }

        /// <summary>Sets the report up as the chart reads it, runs <paramref name="action"/> and puts the report back.</summary>
        public void SetupReport(DataEngine de, Action action)
        {
            var builder = CreateChartTypeReportBuilder();
            var original = SaveReportSetup();
            try
            {
                builder.SetupReport(de);
                action();
            }
            finally
            {
                builder.RestoreReport(de, original);
            }
        }

        /// <summary>Reads the chart's data into its series.</summary>
        public PopulateResult Populate(DataEngine de, ReportFinalState finalState)
        {
            var builder = CreateChartTypeReportBuilder();
            if (SmallMultipleChart.DataSourceType == DataSourceTypes.Cube)
            {
                var original = SaveReportSetup();
                try
                {
                    builder.SetupReport(de);
                    builder.CreateHandler(de, this, out handler, out var queryHandler);
                    de.ExecuteQueryReader(SmallMultipleChart.Report, queryHandler);
                }
                finally
                {
                    builder.RestoreReport(de, original);
                }
            }
            else
            {
                var hierarchies = GetRowsetHierarchies(builder.PositionMapping);
                builder.CreateHandler(de, this, out handler, out var queryHandler);
                var convertor = RowsetToQueryReaderConvertor.Create(Workbook.CurrentCulture, queryHandler, hierarchies, SmallMultipleChart.MeasureColumns.ToList());
                convertor.SortMembers = SmallMultipleChart.SortITableQueryMembers;
                var rowset = PopulateCache ? SmallMultipleChart.CachedData as Rowset : null;
                if (rowset == null)
                {
                    var reader = new RowsetReader();
                    de.ExecuteQueryReader(SmallMultipleChart.Query, reader);
                    rowset = reader.Rowset;
                    if (PopulateCache)
                        SmallMultipleChart.CachedData = rowset;
                }
                new RowsetCacheReplayer(convertor, rowset).ExecuteReader();
            }
            return new PopulateResult(handler.TruncatedDueToPaging);
        }

        /// <summary>Lays out and formats the populated series: axes, points, trendlines, references, labels and tooltips.</summary>
        public void Redraw(DataEngine de)
        {
            if (Chart.ChartAreas.Count == 0)
                return;

            FixupAxes(handler?.FoundY2Series ?? Chart.Series.Any(s => s.YAxisType == AxisType.Secondary));
            FormatPoints(de);
            foreach (var axisName in new[] { AxisName.Y, AxisName.X, AxisName.Y2 })
                SetAxisNumberFormats(de, axisName);
            CreateAxisCalculation(SmallMultipleChart, SmallMultipleChart.ChartAreaSize).FixupAutoScaleAll();
            CheckAxisMax();
            AddTrendlines();
            AddReferences();
            AddBackground();
            SetAxisLabels();
            AddToolTips(de);
        }

        private TalmeVio.View.Charting.AxisCalculation CreateAxisCalculation(SmallMultipleChart smc, SizeF plotArea) =>
            smc.CustomChartType == SmallMultipleChart.CustomChartTypes.Business
                ? new SmallMultipleBusinessAxisCalculation(smc, plotArea)
                : new SmallMultipleAxisCalculation(smc, plotArea);

        private StandardReportBuilder CreateChartTypeReportBuilder()
        {
            if (SmallMultipleChart.CustomChartType == SmallMultipleChart.CustomChartTypes.Bump)
                return new BumpChartReportBuilder(Workbook, SmallMultipleChart);
            if (SmallMultipleChart.CustomChartType != SmallMultipleChart.CustomChartTypes.Business)
                return new StandardReportBuilder(Workbook, SmallMultipleChart);
            switch (SmallMultipleChart.BusinessChart.Parts.FirstOrDefault()?.ChartType)
            {
                case BusinessChartPart.ChartTypes.WaterfallPeriodComparison:
                    return new BusinessWaterfallPeriodComparisonReportBuilder(Workbook, SmallMultipleChart);
                case BusinessChartPart.ChartTypes.WaterfallCategoryComparison:
                    return new BusinessWaterfallCategoryComparisonReportBuilder(Workbook, SmallMultipleChart);
                case BusinessChartPart.ChartTypes.Waterfall:
                    return new BusinessWaterfallReportBuilder(Workbook, SmallMultipleChart);
                default:
                    return new BusinessChartReportBuilder(Workbook, SmallMultipleChart);
            }
        }

        /// <summary>The report's dimensions by axis, so that a setup can be undone.</summary>
        private Dictionary<Axes, IEnumerable<Dimension>> SaveReportSetup()
        {
            var setup = new Dictionary<Axes, IEnumerable<Dimension>>();
            foreach (Axes axis in TalmeVio.Data.ReportDefinition.Axis.QueryAxes)
                setup[axis] = SmallMultipleChart.Report.Axes[axis].Dimensions.Cast<Dimension>().ToList();
            return setup;
        }

        /// <summary>
        /// The rowset columns on each query axis, in the order the cube report puts them: the XYZ
        /// hierarchy first when there are several values, then category, series, area columns,
        /// area rows and animation; fills <paramref name="positionMapping"/> as the report builder does.
        /// </summary>
        private List<System.Tuple<Axes, string>> GetRowsetHierarchies(Dictionary<int, Axes> positionMapping)
        {
            var result = new List<System.Tuple<Axes, string>>();
            Axes axis = Axes.Columns;
            if (SmallMultipleChart.HasMultipleValues)
            {
                result.Add(System.Tuple.Create(axis, SmallMultipleChart.XYZHierarchy));
                axis = GetNextAxis(axis);
            }
            var chartAxes = new[] { SmallMultipleChart.CategoryAxis, SmallMultipleChart.SeriesAxis, SmallMultipleChart.ChartAreaColumnAxis, SmallMultipleChart.ChartAreaRowAxis, SmallMultipleChart.AnimationAxis };
            for (int position = 0; position < chartAxes.Length; position++)
            {
                if (!SmallMultipleChart.AxisDefined(chartAxes[position]))
                    continue;
                positionMapping[position] = axis;
                result.AddRange(chartAxes[position].Hierarchies.Select(h => System.Tuple.Create(axis, h)));
                axis = GetNextAxis(axis);
            }
            return result;
        }
    }
}
