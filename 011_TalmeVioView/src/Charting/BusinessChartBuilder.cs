/*
 * Builds chart series for business charts from query results. BusinessChartBuilder.PopulateChart
 * gets a Rowset, either fresh or from the chart's cache, then gives each series of each part its
 * own PartSeriesGenerator, binds the points and scales the axes; formatting waits until every part
 * is filled. Each generator combines three pieces: one value calculator chosen from the series
 * calculation and the part's chart type, info calculators that share one list of point types and
 * may rewrite categories, values and tooltips once all points are read, and formatters that style
 * the bound series. Either PopulateSeries overload fills the series, and FormatSeries must come
 * after it. Cube business rules (value, point-type, swap and forecast rules) only take effect when
 * a small-multiple chart with rules enabled is supplied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.Charting;
using TalmeVio.View.DataView;
using TalmeVio.View.Tabular;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Resources;
using IBusinessChartSeries = TalmeVio.Model.IBusinessChartSeries;
using IYSmallMultipleSeries = TalmeVio.Model.SmallMultipleChart.IYSmallMultipleSeries;
using IAnimatedSeries = TalmeVio.Model.SmallMultipleChart.IAnimatedSeries;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Adds query execution and series generation to ChartBuilder, whose CopySettings, SetupMinMax
    /// and TransformNullsAndErrors it relies on; the engine, workbook and chart are set once in the
    /// constructor and never replaced.
    /// </summary>
    public class BusinessChartBuilder : ChartBuilder
    {
        /// <summary>
        /// Only stores the references; no query runs until PopulateChart is called.
        /// </summary>
        public BusinessChartBuilder(DataEngine de, Workbook book, BusinessChart chart)
        {
            DataEngine = de;
            Workbook = book;
            Chart = chart;
        }

        public TalmeVio.Data.DataEngine DataEngine { get; private set; }

        public Workbook Workbook { get; private set; }

        public BusinessChart Chart { get; private set; }

        /// <summary>
        /// Always returns the first entry of Chart.Parts, so callers rely on the chart having at
        /// least one part.
        /// </summary>
        public BusinessChartPart Part
        {
            get { return Chart.Parts[0]; }
        }

        /// <summary>
        /// Returns the first argument that is set and is neither Color.Empty nor Color.Transparent,
        /// else Color.Empty; for example GetColor(null, Color.Transparent, Color.Red) gives Red.
        /// </summary>
        protected static Color GetColor(params Color?[] colors)
        {
            return GetNullableColor(colors) ?? Color.Empty;
        }

        /// <summary>
        /// Returns null rather than Color.Empty when no argument qualifies, so callers can chain a
        /// further fallback with ??; FirstOrDefault on a Color? array yields null when nothing
        /// matches.
        /// </summary>
        protected static Color? GetNullableColor(params Color?[] colors)
        {
            return colors.FirstOrDefault(c => c.HasValue && c.Value != Color.Empty && c.Value != Color.Transparent);
        }

        public const int WaterfallTotalYValueIndex = 1;

        #region Populate Charts

        /// <summary>
        /// Execute a query and create chart series for it
        /// </summary>
        public virtual void PopulateChart()
        {
            // Either get the chart result from the server or the cached copy depending on the Chart.UseCachedData setting.
            // If UseCachedData is not set then clear cache, so it gets refreshed later in this method
            var useCachedData = Chart.UseCachedData;
            // With caching off the cache is cleared, so the later "as Rowset" test sees null and
            // runs the query, and no stale result can be reused later.
            if (!useCachedData) Chart.CachedData = null;
            // With caching on and an empty cache, only a tabular source is queried here and its
            // Rowset stored; other source types fall through to the uncached query below, whose
            // result is not stored.
            if (useCachedData && Chart.CachedData == null && Chart.DataSourceType == DataSourceTypes.Tabular)
            {
                var rdr = new RowsetReader();
                DataEngine.ExecuteQueryReader(Chart.Query, rdr);
                Chart.CachedData = rdr.Rowset;
            }
            // The "as" cast yields null both when nothing is cached and when the cached object is
            // not a Rowset; in both cases the query runs again without updating the cache.
            var rowset = Chart.CachedData as Rowset;
            if (rowset == null)
            {
                var res = new RowsetReader();
                DataEngine.ExecuteQueryReader(Chart.Query, res);
                rowset = res.Rowset;
            }

            // Generators are kept across all parts so that formatting can run only after every
            // series of every part is bound; LinesCompareSeriesFormatter, for instance, reads the
            // series that precedes its own in the chart.
            var generators = new List<PartSeriesGenerator>();

            //Create a series for each result 
            foreach (var part in Chart.Parts)
            {
                // Areas and series are reset on every call, so repeated population replaces the
                // chart's content instead of adding to it, and each part draws into one area named
                // "default".
                part.Chart.ChartAreas.Clear();
                part.Chart.ChartAreas.Add("default");

                part.Chart.Series.Clear();

                foreach (var s in part.Series)
                {
                    var generator = new PartSeriesGenerator(DataEngine, Workbook, part, s);
                    generators.Add(generator);

                    // The chart series is named after the definition's Guid, which keeps the name
                    // unique per definition and stable across repeated population.
                    var newser = Chart.CreateChartSeries(s.Guid.ToString());
                    // Every series of every part reads the same rowset; each generator picks its
                    // own category and calculation columns from it.
                    generator.PopulateSeries(rowset, newser);

                    part.Chart.Series.Add(newser.Series);
                }

                // Runs once per part after all of its series are bound, and before AutoScaleAxes
                // works on the filled series.
                CopySettings(part.Chart, part.Template);

                AutoScaleAxes(part);
            }

            foreach (var gen in generators)
            {
                gen.FormatSeries();
            }

            // Set only after all generators have formatted; an exception anywhere earlier leaves
            // the flag unchanged.
            Chart.HasBeenExecuted = true;
        }

        /// <summary>
        /// Min and max values from the part's template are applied first, then
        /// BusinessChartAutoAxis adjusts the axes left to automatic scaling for this part.
        /// </summary>
        private void AutoScaleAxes(BusinessChartPart part)
        {
            SetupMinMax(part.Template, part.Chart.ChartAreas);

            var auto = new BusinessChartAutoAxis(part.Chart, new SizeF(300, 300), part);
            auto.FixupAutoScaleAll();
        }

        /// <summary>
        /// This class does the job of turning a BusinessChartRowset into a Series of points. 
        /// Because the information required depends on the graph type, the handling of
        /// the results is implemented in a handoff fashion - the basic series is created and then each part
        /// (from top) is given the opportunity to update it.  For Example:
        /// - A category comparison chart must remove 1 point from the "actuals" column and insert it between the others
        /// - A forecast chart needs to perform a calculation on the "actuals" and "forecast" columns and set the point types.
        /// </summary>
        protected class PartSeriesGenerator
        {
            /// <summary>
            /// Fields shared with the nested calculators and formatters, which read them through
            /// their own protected properties.
            /// </summary>
            protected DataEngine _de;
            protected Workbook _book;
            protected BusinessChartPart _part;
            protected BusinessChartSeries _series;
            /// <summary>
            /// Exactly one value calculator per generator, chosen in Create from the series
            /// calculation and the part's chart type.
            /// </summary>
            internal ISeriesValueCalculator _valCalc;
            /// <summary>
            /// All info calculators of one generator append to and rewrite the same point-type
            /// list, which Create builds and passes to each of them.
            /// </summary>
            internal ISeriesInfoCalculator[] _infoCalcs;
            internal ISeriesFormatter[] _formatters;
            /// <summary>
            /// A new ChartBuilder per generator; the formatters use it only for its CopySettings
            /// overloads.
            /// </summary>
            private ChartBuilder _chartBuilder;
            private SmallMultipleChart _smc;
            /// <summary>
            /// Set by whichever PopulateSeries overload runs and read by FormatSeries, so
            /// FormatSeries before any PopulateSeries has no series to style.
            /// </summary>
            private Series seriesToPopulate;

            /// <summary>
            /// Culture of the workbook, used to turn category cells into display text in the rowset
            /// overload of PopulateSeries.
            /// </summary>
            protected CultureInfo _currentCulture
            {
                get { return _book.CurrentCulture; }
            }

            #region Construction

            /// <summary>
            /// Used by BusinessChartBuilder: with no small-multiple chart, the rule lookups
            /// GetSmallMultipleRules, HasRuleOnFilters and HasRuleOnChartArea all report no rules,
            /// because each one checks _smc first.
            /// </summary>
            internal PartSeriesGenerator(DataEngine de, Workbook book, BusinessChartPart part, BusinessChartSeries series)
                : this(de, book, part, series, null)
            {
            }

            /// <summary>
            /// The fields are set before Create because the calculators read them while being
            /// constructed: CalculatorBase looks up value rules at once, and ValueAndVarianceInfo
            /// asks ForecastHelper for the forecast start. ForecastHelper returns a part's stored
            /// forecast index when it is not -1, which is why the part's retrieved info is reset
            /// first.
            /// </summary>
            internal PartSeriesGenerator(DataEngine de, Workbook book, BusinessChartPart part, BusinessChartSeries series, SmallMultipleChart smc)
            {
                _de = de;
                _book = book;
                _part = part;
                _series = series;
                _smc = smc;
                _chartBuilder = new ChartBuilder();

                // Clear out the knowledge from the part about last retrieved values just before the series is instantiated
                _part.ResetRetrievedInfo();

                Create();
            }

            /// <summary>
            /// Chooses the value calculator in two steps. For WaterfallCategoryComparison and
            /// ValueComparisonOverlappingBars, Value and Variance get forecast-aware variants; any
            /// case left unset falls to the general switch. For example, overlapping bars with
            /// VariancePercent leave _valCalc null after the first switch and then get
            /// VariancePercentCalculator. A calculation type not listed throws
            /// NotImplementedException.
            /// </summary>
            private void Create()
            {
                if (_part.ChartType == BusinessChartPart.ChartTypes.WaterfallCategoryComparison || _part.ChartType == BusinessChartPart.ChartTypes.ValueComparisonOverlappingBars)
                {
                    switch (_series.Calculation)
                    {
                        case BusinessChartSeries.CalculationTypes.Value: _valCalc = new ValueOrForecastCalculator(this); break;
                        case BusinessChartSeries.CalculationTypes.Variance: _valCalc = new VarianceOrForecastCalculator(this); break;
                    }
                }

                if (_valCalc == null)
                {
                    switch (_series.Calculation)
                    {
                        case BusinessChartSeries.CalculationTypes.Value: _valCalc = new ValueCalculator(this); break;
                        case BusinessChartSeries.CalculationTypes.Variance: _valCalc = new VarianceCalculator(this); break;
                        case BusinessChartSeries.CalculationTypes.VariancePercent: _valCalc = new VariancePercentCalculator(this); break;
                        case BusinessChartSeries.CalculationTypes.ValueOrForecast: _valCalc = new ForecastCalculator(this); break;
                        case BusinessChartSeries.CalculationTypes.Cumulative: _valCalc = new CumulativeCalculator(this); break;
                        default: throw new NotImplementedException();
                    }
                }

                // One list shared by every info calculator of this series: entries that one
                // calculator adds are visible to, and may be rewritten by, those that run after
                // it.
                var pointTypes = new List<BusinessChart.PointTypes>();
                var infoCalcs = new List<ISeriesInfoCalculator>();
                var formatters = new List<ISeriesFormatter>();
                // DefaultSeriesFormatter is always first, so FormatSeries applies the whole-series
                // styles before the type-specific formatters restyle their subsets of points.
                formatters.Add(new DefaultSeriesFormatter(this, _chartBuilder));
                switch (_part.ChartType)
                {
                    case BusinessChartPart.ChartTypes.ValueComparisonOverlappingBars:
                    case BusinessChartPart.ChartTypes.WaterfallCategoryComparison:
                        infoCalcs.Add(new ValueAndVarianceInfo(this, pointTypes));
                        break;
                    case BusinessChartPart.ChartTypes.ValueAndForecast:
                        // A Value series takes point types from a text column, and a
                        // ValueOrForecast series compares two columns; any other calculation gets
                        // no info calculator but still gets the forecast formatter.
                        if (_series.Calculation == BusinessChartSeries.CalculationTypes.Value)
                            infoCalcs.Add(new ForecastInfo(this, pointTypes));
                        else if (_series.Calculation == BusinessChartSeries.CalculationTypes.ValueOrForecast)
                            infoCalcs.Add(new ForecastTwoColumnsInfo(this, pointTypes));
                        formatters.Add(new ForecastSeriesFormatter(this, _chartBuilder));
                        break;
                    case BusinessChartPart.ChartTypes.ValueComparisonLinesCumulative:
                    case BusinessChartPart.ChartTypes.CumulativeLolliplot:
                        // The running total is added only for a Cumulative series, while every
                        // series in these parts gets the line comparison formatter.
                        if (_series.Calculation == BusinessChartSeries.CalculationTypes.Cumulative)
                            infoCalcs.Add(new CumulativeInfo(this, pointTypes));
                        formatters.Add(new LinesCompareSeriesFormatter(this, _chartBuilder));
                        break;
                    case BusinessChartPart.ChartTypes.WaterfallPeriodComparison:
                        infoCalcs.Add(new PeriodComparisonInfo(this, pointTypes));
                        break;
                    case BusinessChartPart.ChartTypes.CompareDates:
                        infoCalcs.Add(new CategoryComparisonInfo(this, pointTypes));
                        break;
                    case BusinessChartPart.ChartTypes.TrendToTarget:
                        formatters.Add(new TooltipFormatFromSeriesFormatter(this, _chartBuilder));
                        break;
                }

                // Waterfall handling is keyed on the series type, not the part type, and is added
                // after the part-specific calculators, so its AfterSeries sees their output and
                // its formatter runs last.
                if (_series.ChartTypeEx == SeriesChartTypeEx.Waterfall)
                {
                    infoCalcs.Add(new WaterfallInfo(this, pointTypes));
                    formatters.Add(new WaterfallSeriesFormatter(this, _chartBuilder));
                }

                // The calculator and formatter sets are fixed from here on; both PopulateSeries
                // overloads and FormatSeries iterate these arrays in this order.
                _infoCalcs = infoCalcs.ToArray();

                _formatters = formatters.ToArray();
            }

            /// <summary>
            /// Fills a small-multiple series from already retrieved series. originalSeries is keyed
            /// by the values in the series' CalculationColumns, and xs sets the point count. Per
            /// point, the value calculator supplies a y and tooltip values, then each info
            /// calculator sees the point. After all points, the info calculators may replace
            /// categories, values and tooltips, possibly changing their length, before the points
            /// are bound.
            /// </summary>
            internal void PopulateSeries(string[] xs, Dictionary<int, IYSmallMultipleSeries> originalSeries, IYSmallMultipleSeries newser)
            {
                seriesToPopulate = newser.Series;

                // Before any point is read, ValueOrForecastCalculator may append an extra
                // calculation column here, which AfterGetYValues below removes again, so the two
                // calls must stay paired.
                _valCalc.BeforeGetYValues();
                foreach (var infoCalc in _infoCalcs) infoCalc.BeforeSeries();

                var numRows = xs.Length;

                double?[] ys = new double?[numRows];
                double?[][] ttvals = new double?[numRows][];

                // GetYValue comes before AddPoint for each row, and AddPoint is called exactly
                // once per row. ForecastTwoColumnsInfo relies on this, using the size of its
                // point-type list as the current row index.
                for (int rowIdx = 0; rowIdx < numRows; rowIdx++)
                {
                    double?[] tooltipValues;

                    ys[rowIdx] = _valCalc.GetYValue(originalSeries, rowIdx, out tooltipValues);
                    ttvals[rowIdx] = tooltipValues;

                    foreach (var infoCalc in _infoCalcs) infoCalc.AddPoint(originalSeries);
                }

                // Copied into locals because AfterSeries takes them by ref; each info calculator
                // may hand back new arrays, and the next one works on those.
                var r_xs = xs;
                var r_ys = ys;
                foreach (var infoCalc in _infoCalcs) infoCalc.AfterSeries(originalSeries, ref r_xs, ref r_ys, ref ttvals);

                // Stores the values as the info calculators left them, nulls included; only the
                // bound points get the blank handling below.
                newser.YValues = r_ys;

                // Nulls and errors are converted according to the small-multiple chart's
                // blank-value setting, whereas the rowset overload always uses
                // DisplayBlanksType.Break.
                var ysarr = ChartBuilder.TransformNullsAndErrors(r_ys, _smc.BlankValueHandling);
                seriesToPopulate.Points.DataBindXY(r_xs, ysarr);

                // Tooltip members are set only when at least one point has tooltip values. Each
                // info calculator may then replace the list, and the last non-null replacement
                // wins; PeriodComparisonInfo, for example, substitutes fixed "Current" and
                // "Previous" members.
                if (ttvals != null && ttvals.Length > 0)
                {
                    bool hastips = ttvals.Any(x => x != null);
                    if (hastips)
                    {
                        newser.TooltipValues = ttvals;
                        newser.TooltipMembers = _valCalc.GetTooltipMembers(_de);

                        foreach (var infoCalc in _infoCalcs)
                        {
                            var newMembers = infoCalc.GetTooltipMembers(newser.TooltipMembers);
                            if (newMembers != null) newser.TooltipMembers = newMembers;
                        }
                    }
                }

                // Called after every GetYValue, letting ValueOrForecastCalculator remove the
                // calculation column it appended before the first point.
                _valCalc.AfterGetYValues();

                // UpdateSeries combines the collected point types into the bound points, so it
                // must follow DataBindXY.
                foreach (var infoCalc in _infoCalcs)
                {
                    infoCalc.UpdateSeries(seriesToPopulate);
                }
            }

            /// <summary>
            /// Fills a series from rowset rows: the category is the display text of the series'
            /// category column, and the y value and tooltip values come from the value calculator
            /// for each row. The tooltip values are collected and handed to the info calculators
            /// but not stored on the series here.
            /// </summary>
            internal void PopulateSeries(Rowset rowset, IBusinessChartSeries busser)
            {
                seriesToPopulate = busser.Series;

                var get = new DataTypeUIHelper(_currentCulture);

                var cats = new List<string>();
                var values = new List<double?>();
                var ttvalues = new List<double?[]>();

                foreach (var infoCalc in _infoCalcs) infoCalc.BeforeSeries();

                for (var i = 0; i < rowset.Data.Count; i++)
                {
                    var row = rowset.Data[i];

                    string orig;
                    string newString;
                    // ToUIValue gives both the original and a display string; only the display
                    // string is used as the category caption.
                    get.ToUIValue(row[_series.CategoryColumn], out orig, out newString);

                    cats.Add(newString);

                    double?[] tooltipValues;

                    values.Add(_valCalc.GetYValue(row, i, out tooltipValues));
                    ttvalues.Add(tooltipValues);

                    foreach (var infoCalc in _infoCalcs) infoCalc.AddPoint(row);
                }

                var calcCats = cats.ToArray();
                var calcVals = values.ToArray();
                var calcTTVals = ttvalues.ToArray();

                // This path has no original series, so null is passed; info calculators here can
                // only use the arrays and the rows seen through AddPoint.
                foreach (var infoCalc in _infoCalcs) infoCalc.AfterSeries(null, ref calcCats, ref calcVals, ref calcTTVals);

                // Blank values always break the line on this path, since there is no
                // small-multiple blank setting to consult.
                var ysarr = ChartBuilder.TransformNullsAndErrors(calcVals, DisplayBlanksType.Break);
                seriesToPopulate.Points.DataBindXY(calcCats, ysarr);
                busser.YValues = calcVals;

                foreach (var infoCalc in _infoCalcs)
                {
                    infoCalc.UpdateSeries(seriesToPopulate);
                }
            }

            /// <summary>
            /// Runs each formatter in the order Create added them, so later formatters override
            /// earlier styles on the points they select; StoreDefaults is then called on the styled
            /// series.
            /// </summary>
            internal void FormatSeries()
            {
                foreach (var format in _formatters) format.ApplyStyles(seriesToPopulate);
                seriesToPopulate.StoreDefaults();
            }

            #endregion

            #region Categories

            /// <summary>
            /// Returns the replacement category list of the first info calculator that reported
            /// one, or null when none rewrote the categories; only PeriodComparisonInfo and the two
            /// category comparison calculators report such lists.
            /// </summary>
            internal List<MemberInfoList> GetNewCategories()
            {
                return _infoCalcs.Select(info => new { info, cats = info.GetNewCategories() })
                    .Where(a => a.cats != null)
                    .Select(a => a.cats).FirstOrDefault();
            }

            /// <summary>
            /// Gathers the totals and deltas that info calculators inserted or appended, in
            /// calculator order; an info calculator that added none contributes an empty sequence,
            /// not null.
            /// </summary>
            internal IEnumerable<CalculatedChartMember> GetCalculatedCategories()
            {
                return _infoCalcs.SelectMany(info => info.GetCalculatedCategories(), (info, calc) => calc);
            }

            #endregion

            /// <summary>
            /// IsEmpty is true for null and zero
            /// </summary>
            private static bool IsEmpty(object val)
            {
                // A boxed nullable with a value is boxed as a plain double, so a double or double?
                // argument ends in the numeric test; any other object, such as a string or an int,
                // is not empty. For example, IsEmpty(0.0) is true, and IsEmpty("0") and IsEmpty(0)
                // are false.
                if (val == null) return true;

                if (val is double?) return IsEmpty((double?)val);

                return val is double && IsEmpty((double)val);
            }

            /// <summary>
            /// IsEmpty is true for null and zero
            /// </summary>
            private static bool IsEmpty(double? val)
            {
                if (!val.HasValue) return true;
                return IsEmpty(val.Value);
            }

            /// <summary>
            /// IsEmpty is true for zero
            /// </summary>
            private static bool IsEmpty(double val)
            {
                return val == 0;
            }

            #region Business rules

            /// <summary>
            /// Picks which hierarchy of an axis holds the members that rules are matched against.
            /// Only axis 0 of a CompareDates part uses index 1; every other case uses 0.
            /// </summary>
            internal int HierachyIndexForRules(int axis)
            {
                // Tuple comparisons keep the rule members in the second hierarchy of the category axis
                if (axis == 0 && _part.ChartType == BusinessChartPart.ChartTypes.CompareDates) return 1;
                return 0;
            }

            /// <summary>
            /// Finds rules for the hierarchy of the given small-multiple axis that
            /// HierachyIndexForRules selects. It returns null without a small-multiple chart, with
            /// rules disabled, for a non-cube source, or when the axis has no hierarchies. The
            /// result may be enumerated lazily by callers.
            /// </summary>
            private IEnumerable<IRule> GetSmallMultipleRules(int axis)
            {
                if (_smc != null && _smc.UseBusinessRules && _smc.DataSourceType == DataSourceTypes.Cube)
                {
                    var axisMembers = _smc.RetrievedMembers[axis];
                    if (axisMembers.Count == 0) return null;

                    var hierarchyIndex = HierachyIndexForRules(axis);
                    var members = axisMembers[hierarchyIndex];
                    return _book.BusinessRuleManager.FindRules(_de, _smc.Report.Connection, members.UniqueName);
                }
                return null;
            }

            /// <summary>
            /// Looks for a rule matching the predicate on any filter dimension. The lookup of
            /// selected filter members is built once, on the first rule that passes the predicate.
            /// A rule counts only if its scope covers every selected member of its dimension; an
            /// empty member list counts as covered, since All is true on an empty sequence.
            /// Dimensions missing from the lookup are skipped, and the first qualifying rule is
            /// returned.
            /// </summary>
            internal bool HasRuleOnFilters(Predicate<IRule> predicate, out IRule applicableRule)
            {
                if (_smc != null && _smc.UseBusinessRules && _smc.DataSourceType == DataSourceTypes.Cube)
                {
                    Dictionary<string, List<string>> filterMembers = null;
                    var filterAxis = _smc.Report.Axes[Axes.Filters];
                    for (var i = 0; i < filterAxis.Dimensions.Count; i++)
                    {
                        var dim = filterAxis.Dimensions[i];
                        foreach (var rule in _book.BusinessRuleManager.FindRules(_de, _smc.Report.Connection, dim.UniqueName))
                        {
                            if (!predicate(rule)) continue;

                            if (filterMembers == null) filterMembers = new TalmeVio.Controller.SmallMultipleChartController(_de, _book, _smc).GetFilterMembersLookup();

                            List<string> members;
                            if (filterMembers.TryGetValue(dim.UniqueName, out members))
                            {
                                // As elsewhere in this file, CheckMembers is called with the
                                // members before Applies is asked about them.
                                rule.Scope.CheckMembers(_de, _smc.Report.Connection, members);
                                if (members.All(fm => rule.Scope.Applies(fm)))
                                {
                                    applicableRule = rule;
                                    return true;
                                }
                            }
                        }
                    }
                }

                applicableRule = null;
                return false;
            }

            /// <summary>
            /// The chart area name is parsed into a row and column. Rules on axis 2 are tested
            /// against the row member and rules on axis 3 against the column member; when both
            /// match, the row rule is the one reported.
            /// </summary>
            internal bool HasRuleOnChartArea(Series ser, Predicate<IRule> predicate, out IRule applicableRule)
            {
                // A chart built without a small-multiple chart has no row and column chart areas.
                if (_smc == null)
                {
                    applicableRule = null;
                    return false;
                }

                int row, column;
                SmallMultipleChart.ParseChartAreaName(ser.ChartArea, out row, out column);
                return HasRuleOnChartAreaAxis(2, row, predicate, out applicableRule) || HasRuleOnChartAreaAxis(3, column, predicate, out applicableRule);
            }

            /// <summary>
            /// The member is taken from the first hierarchy of the axis at the area's position, and
            /// every matching rule is tested until one applies to it.
            /// </summary>
            private bool HasRuleOnChartAreaAxis(int axis, int position, Predicate<IRule> predicate, out IRule applicableRule)
            {
                var rules = GetSmallMultipleRules(axis);
                if (rules != null)
                {
                    rules = rules.Where(rule => predicate(rule));
                    var matching = rules.ToList();
                    if (matching.Count > 0)
                    {
                        var uniqueName = _smc.RetrievedMembers[axis][0][position].UniqueName;
                        foreach (var rule in matching)
                        {
                            rule.Scope.CheckMembers(_de, _smc.Report.Connection, new[] { uniqueName });
                            if (rule.Scope.Applies(uniqueName))
                            {
                                applicableRule = rule;
                                return true;
                            }
                        }
                    }
                }

                applicableRule = null;
                return false;
            }

            #endregion

            /// <summary>
            /// Returns null only when both inputs are null; otherwise a missing side counts as
            /// zero. For example, Delta(5, null) = 5 and Delta(null, 3) = -3.
            /// </summary>
            private static double? Delta(double? a, double? b)
            {
                if (a == null && b == null) return null;
                return (a ?? 0) - (b ?? 0);
            }

            /// <summary>
            /// Describes a category created by an info calculator: IsInsert with Index marks a
            /// point inserted at that position, otherwise the point was appended at the end.
            /// </summary>
            internal class CalculatedChartMember
            {
                internal string Caption;
                internal MemberInfo.MemberTypes Type;
                internal bool IsInsert;
                internal int Index;
            }

            /// <summary>
            /// Value Calculator - gets the categories from dimension 0 and the first measure value for the y value.  
            /// </summary>
            private abstract class CalculatorBase : ISeriesValueCalculator
            {
                /// <summary>
                /// _ruleCalculators pairs each value rule with its calculator and stays null when
                /// no value rule applies, which GetCalculatedYValue tests before consulting it.
                /// </summary>
                protected PartSeriesGenerator _gen;
                protected List<Tuple<IRule, IValueCalculator>> _ruleCalculators;

                /// <summary>
                /// Value rules are looked up during construction, which is why the generator's
                /// fields must already be set when Create builds the calculator.
                /// </summary>
                public CalculatorBase(PartSeriesGenerator gen)
                {
                    _gen = gen;
                    InitValueCalculators();
                }

                protected DataEngine _de { get { return _gen._de; } }
                protected Workbook _book { get { return _gen._book; } }
                protected SmallMultipleChart _smc { get { return _gen._smc; } }
                protected BusinessChartPart _part { get { return _gen._part; } }
                protected BusinessChartSeries _series { get { return _gen._series; } }

                /// <summary>
                /// Keeps the axis-0 rules whose action is a value rule and for which the rule
                /// manager creates a calculator, dropping rules whose calculator is null. The
                /// scopes are checked once against every member of the rule hierarchy, so later
                /// Applies calls per point can rely on that check.
                /// </summary>
                private void InitValueCalculators()
                {
                    var svrRules = _gen.GetSmallMultipleRules(0);
                    if (svrRules == null) return;

                    var valueRules = svrRules.Where(rule => rule.Action is IValueRuleAction)
                        .Select(vr => new { vr, calc = _book.BusinessRuleManager.CreateCalculator(_smc.Report.Connection, (IValueRuleAction)vr.Action, _part, _series) })
                        .Where(a => a.calc != null)
                        .Select(a => System.Tuple.Create(a.vr, a.calc)).ToList();

                    if (valueRules.Count > 0)
                    {
                        int hierarchyIndex = _gen.HierachyIndexForRules(0);
                        var axisZeroMembers = _smc.RetrievedMembers[0][hierarchyIndex];

                        foreach (var vr in valueRules)
                        {
                            vr.Item1.Scope.CheckMembers(_de, _smc.Report.Connection, axisZeroMembers.Select(m => m.UniqueName));
                        }

                        _ruleCalculators = valueRules;
                    }
                }

                #region ISeriesValueCalculator Members

                public virtual void BeforeGetYValues()
                {
                }

                /// <summary>
                /// The rowset form: the row holds the cell values, and pointIdx is the row's
                /// position, used to find the member when value rules apply.
                /// </summary>
                public abstract double? GetYValue(object[] row, int pointIdx, out double?[] tooltipValues);

                public virtual void AfterGetYValues()
                {
                }

                /// <summary>
                /// Only a boxed double counts as a value; null, DBNull, strings and other numeric
                /// types such as int or decimal all give null. For example, a cell holding the int
                /// 5 yields null.
                /// </summary>
                protected double? GetValue(object[] row, int column)
                {
                    var dbValue = row[column];
                    if (!(dbValue is double)) return null;
                    return (double)dbValue;
                }

                #endregion

                public abstract double? GetYValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int pointIdx, out double?[] tooltipValues);

                public abstract double? GetYValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int pointIdx, int animationFrame, out double?[] tooltipValues);

                /// <summary>
                /// An animationFrame of -1 selects the plain values; any other frame reads that
                /// frame of the series, which must then implement IAnimatedSeries. A seriesIdx
                /// absent from the dictionary gives null.
                /// </summary>
                protected double? GetValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int seriesIdx, int pointIdx, int animationFrame)
                {
                    if (animationFrame != -1) return GetAnimationValue(originalSeries, seriesIdx, pointIdx, animationFrame);
                    return GetStandardValue(originalSeries, seriesIdx, pointIdx);
                }

                private static double? GetStandardValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int seriesIdx, int pointIdx)
                {
                    IYSmallMultipleSeries src;
                    if (!originalSeries.TryGetValue(seriesIdx, out src)) return null;
                    return src.YValues[pointIdx];
                }

                private static double? GetAnimationValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int seriesIdx, int pointIdx, int animationFrame)
                {
                    IYSmallMultipleSeries src;
                    if (!originalSeries.TryGetValue(seriesIdx, out src)) return null;
                    return ((IAnimatedSeries)src).YValues[animationFrame][pointIdx];
                }

                /// <summary>
                /// Builds one tooltip member per retrieved caption on axis 1, each carrying a
                /// DEFAULT_FORMAT_STRING property. When the measures hierarchy is on axis 1, each
                /// caption takes the format of the measure at the same position. Otherwise one
                /// format from the cube's measures dimension is shared: first from a single
                /// selected member or custom selection, then from the default member. Metadata
                /// failures leave the format null, and no captions gives null.
                /// </summary>
                public virtual MemberInfo[] GetTooltipMembers(DataEngine de)
                {
                    // Tooltips above the measures
                    var caps = SmallMultipleChartRenderer.GetRetrievedMemberCaptions(_smc, 1);
                    if (caps == null) return null;

                    // FindIndex gives -1 when the measures hierarchy is not one of the axis-1
                    // hierarchies, which switches every caption to the shared format.
                    int meas = _smc.RetrievedMembers[1].FindIndex(list => list.UniqueName == _smc.Report.MeasuresHierarchyUniqueName);

                    string noMeasFmt = null;
                    if (_smc.DataSourceType == DataSourceTypes.Cube)
                    {
                        try
                        {
                            var dim = _smc.Report.MeasuresDimension;
                            var got = false;
                            // If the only item inside the [MEASURES] axis is one measure then we should use it's format string instead.
                            // This scenario happens when you drill via a link in a KPI and this creates the S_Indicators cube with just one measure
                            if (dim.Dimensions.Axis.ID != Axes.Unused && dim.MemberSelections.Count == 1)
                            {
                                try
                                {
                                    var member = dim.MemberSelections[0].Item as TalmeVio.Data.ReportDefinition.Member;

                                    if (member != null)
                                    {
                                        noMeasFmt = de.GetMeasureProp(_smc.Report.Connection, member.UniqueName, "DEFAULT_FORMAT_STRING");
                                        got = true;
                                    }
                                    else
                                    {
                                        // Try to get the format from PowerBI table/field 
                                        var customSelection = dim.MemberSelections[0].Item as CustomSelectionItem;
                                        if (customSelection != null)
                                        {
                                            // Multiple selections are currently not supported (maybe in the future?)
                                            var mUniqueName = customSelection.GetMembers().FirstOrDefault();
                                            if (!mUniqueName.IsNullOrEmpty())
                                            {
                                                var uniqueName = _de.FixMemberName(_smc.Report.Connection, mUniqueName, dim.UniqueName);
                                                noMeasFmt = de.GetMeasureProp(_smc.Report.Connection, uniqueName, "DEFAULT_FORMAT_STRING");
                                                got = true;
                                            }
                                        }
                                    }
                                }
                                catch(MetadataException)
                                {
                                    //Ignore
                                }
                            }

                            // Falls back to the default member's format whenever no single
                            // selection produced one, including after a MetadataException in the
                            // inner block.
                            if (!got) noMeasFmt = de.GetMeasureProp(_smc.Report.Connection, dim.DefaultMember, "DEFAULT_FORMAT_STRING");
                        }
                        catch (MetadataException)
                        {
                            // ignore
                        }
                    }

                    // The lambda's i is the caption's position, which is also used to index the
                    // measures hierarchy, so captions and measures are taken to line up one to
                    // one; ToArray below runs the lambda once per caption.
                    var mems = caps.Select((x, i) =>
                    {
                        string fmt = null;
                        if (meas == -1)
                        {
                            fmt = noMeasFmt;
                        }
                        else
                        {
                            try
                            {
                                var measUn = _smc.RetrievedMembers[1][meas][i].UniqueName;
                                fmt = de.GetMeasureProp(_smc.Report.Connection, measUn, "DEFAULT_FORMAT_STRING");
                            }
                            catch (MetadataException)
                            {

                            }
                        }
                        // Tooltip members carry only a caption and the format property: no unique
                        // name and level -1.
                        return new MemberInfo(null, x, -1, MemberDisplayInfo.None, new TalmeVio.Data.Access.PropertyCollection { { "DEFAULT_FORMAT_STRING", fmt } });
                    });
                    return mems.ToArray();
                }
            }

            /// <summary>
            /// Value Calculator - gets the categories from dimension 0 and the first measure value for the y value.  
            /// </summary>
            private abstract class MultiValueCalculator : CalculatorBase
            {
                /// <summary>
                /// Reads one value per entry of CalculationColumns, in that order, into an array,
                /// then derives the y value from it; by default there are no tooltip values.
                /// </summary>
                public MultiValueCalculator(PartSeriesGenerator gen)
                    : base(gen)
                {
                }

                protected abstract double? CalculateYValue(double?[] values, int pointIdx);

                protected virtual double?[] GetTooltipValues(double?[] values, int pointIdx)
                {
                    return null;
                }

                public override double? GetYValue(object[] row, int pointIdx, out double?[] tooltipValues)
                {
                    // CalculationColumns holds row indices on this path; a non-double cell gives
                    // null in the array.
                    var calcValues = new double?[_series.CalculationColumns.Count];
                    for (var i = 0; i < calcValues.Length; i++) calcValues[i] = GetValue(row, _series.CalculationColumns[i]);
                    tooltipValues = GetTooltipValues(calcValues, pointIdx);
                    return GetCalculatedYValue(calcValues, pointIdx);
                }

                public override double? GetYValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int pointIdx, out double?[] tooltipValues)
                {
                    return GetYValue(originalSeries, pointIdx, -1, out tooltipValues);
                }

                public override double? GetYValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int pointIdx, int animationFrame, out double?[] tooltipValues)
                {
                    var calcValues = new double?[_series.CalculationColumns.Count];
                    // On this path the same CalculationColumns entries are keys into
                    // originalSeries, and pointIdx indexes each source series' values.
                    for (var i = 0; i < calcValues.Length; i++) calcValues[i] = GetValue(originalSeries, _series.CalculationColumns[i], pointIdx, animationFrame);
                    tooltipValues = GetTooltipValues(calcValues, pointIdx);
                    return GetCalculatedYValue(calcValues, pointIdx);
                }


                /// <summary>
                /// When value rules exist, the rule hierarchy member at this point's position
                /// selects the first rule whose scope applies, and that rule's calculator replaces
                /// the normal calculation. Otherwise CalculateYValue is used. The point index must
                /// therefore fall within the retrieved member list.
                /// </summary>
                protected double? GetCalculatedYValue(double?[] values, int pointIdx)
                {
                    if (_ruleCalculators != null)
                    {
                        int hierarchyIndex = _gen.HierachyIndexForRules(0);
                        var axisMembers = _smc.RetrievedMembers[0][hierarchyIndex];

                        var mem = axisMembers[pointIdx];
                        var brx = _ruleCalculators.FirstOrDefault(rc => rc.Item1.Scope.Applies(mem.UniqueName));
                        if (brx != null) return brx.Item2.CalculateYValue(values, pointIdx);
                    }
                    return CalculateYValue(values, pointIdx);
                }
            }

            private class ValueCalculator : MultiValueCalculator
            {
                public ValueCalculator(PartSeriesGenerator gen) : base(gen)
                {
                }

                /// <summary>
                /// Uses only the first calculation value; any further columns are read but ignored.
                /// </summary>
                protected override double? CalculateYValue(double?[] values, int pointIdx)
                {
                    return values[0];
                }
            }

            /// <summary>
            /// Variance Calculator - gets the categories from dimension 0 and calculates the variance as y value.  
            /// </summary>
            private class VarianceCalculator : MultiValueCalculator
            {
                public VarianceCalculator(PartSeriesGenerator gen)
                    : base(gen)
                {
                }

                /// <summary>
                /// Value 0 is treated as budget and value 1 as actual; Calculate gives actual minus
                /// budget.
                /// </summary>
                protected override double? CalculateYValue(double?[] values, int pointIdx)
                {
                    var bgt = values[0];
                    var act = values[1];
                    return Calculate(bgt, act);
                }

                /// <summary>
                /// Null only when both inputs are null; a missing side counts as zero. For example,
                /// budget 100 and actual 120 give 20, budget null and actual 50 give 50, and budget
                /// 100 and actual null give -100.
                /// </summary>
                internal static double? Calculate(double? budget, double? actual)
                {
                    if (budget == null && actual == null) return null;
                    return (actual ?? 0) - (budget ?? 0);
                }

                /// <summary>
                /// Returns a reversed copy, so tooltips read actual first and budget second; for
                /// example [100, 120] becomes [120, 100]. The caller's array is left as it was.
                /// </summary>
                protected override double?[] GetTooltipValues(double?[] values, int pointIdx)
                {
                    if (values != null)
                    {
                        // Swap round the tooltip members for the budget and actual
                        var newVals = new double?[values.Length];
                        Array.Copy(values, 0, newVals, 0, values.Length);
                        Array.Reverse(newVals);
                        values = newVals;
                    }
                    return values;
                }

                /// <summary>
                /// The members are reversed as well, keeping each caption paired with its reversed
                /// tooltip value.
                /// </summary>
                public override MemberInfo[] GetTooltipMembers(DataEngine de)
                {
                    var tips = base.GetTooltipMembers(de);
                    if (tips != null) Array.Reverse(tips);
                    return tips;
                }
            }

            private class VariancePercentCalculator : VarianceCalculator
            {
                public VariancePercentCalculator(PartSeriesGenerator gen) : base(gen)
                {
                }

                /// <summary>
                /// Overridden even though the body matches the base one, because Calculate is a
                /// hiding static: the base method would bind to VarianceCalculator.Calculate and
                /// return the difference, not the ratio.
                /// </summary>
                protected override double? CalculateYValue(double?[] values, int pointIdx)
                {
                    var bgt = values[0];
                    var act = values[1];
                    return Calculate(bgt, act);
                }

                /// <summary>
                /// Returns a fraction, not a percentage, divided by the budget's magnitude so the
                /// sign follows the change. Budget 200 and actual 150 give -0.25; budget -200 and
                /// actual -150 give 0.25. A null or zero budget gives 0 whenever either side is
                /// set.
                /// </summary>
                internal new static double? Calculate(double? budget, double? actual)
                {
                    if (budget == null && actual == null) return null;
                    if ((budget ?? 0) == 0) return 0;
                    return ((actual ?? 0) - budget.Value) / (Math.Abs(budget.Value));
                }
            }

            /// <summary>
            /// Forecast Calculator - gets the categories from dimension 0, determines which is the first forecast
            /// member da stuff to work out what is the forecast and what is the actual
            /// </summary>
            private class ForecastCalculator : MultiValueCalculator
            {
                /// <summary>
                /// The index of the first member that is in the forecast period.  -1 if none was specified by the user
                /// nor determined by the first empty member
                /// </summary>
                private int _firstForecastMember;

                public ForecastCalculator(PartSeriesGenerator gen) : base(gen)
                {
                }

                public override void BeforeGetYValues()
                {
                    // The start index comes from ForecastHelper: the part's stored index, the
                    // user's forecast member, or a forecast rule. Once found it is written back to
                    // the part, so other calculators and info calculators of this part reuse it.
                    _firstForecastMember = ForecastHelper.GetFirstForecastMemberIndex(_de, _book, _part, _smc);
                    if (_firstForecastMember > -1) _part.RetrievedFirstForecastMemberIndex = _firstForecastMember;

                    base.BeforeGetYValues();
                }

                protected override double?[] GetTooltipValues(double?[] values, int pointIdx)
                {
                    return values;
                }

                /// <summary>
                /// Calculate receives value 0 as its forecast argument and value 1 as its actual
                /// argument. It returns value 1 unless that is null or zero, and then value 0, or 0
                /// when value 0 is missing. With a known start, earlier points keep only value 1
                /// and later points only value 0: with start 3, values [10, 8] at point 1 give 8,
                /// and [12, 9] at point 4 give 12.
                /// </summary>
                protected override double? CalculateYValue(double?[] values, int pointIdx)
                {
                    var act = values[0];
                    var fct = values[1];

                    // Without a known start, the first point whose value 1 is empty while value 0
                    // is not becomes the start and is stored on the part. That point itself still
                    // returns value 0 through Calculate, and later points take the first branch.
                    if (_firstForecastMember > -1)
                    {
                        // We're doing forecasts
                        if (pointIdx >= _firstForecastMember) fct = null;
                        else act = null;
                    }
                    else if (IsEmpty(fct) && !IsEmpty(act))
                    {
                        _part.RetrievedFirstForecastMemberIndex = _firstForecastMember = pointIdx;
                    }

                    return Calculate(act, fct);
                }

                /// <summary>
                /// Null only when both are null; otherwise the second argument unless it is null or
                /// zero, in which case the first argument or 0. For example, Calculate(5, 0) = 5,
                /// Calculate(5, 7) = 7 and Calculate(null, 0) = 0.
                /// </summary>
                internal static double? Calculate(double? forecast, double? actual)
                {
                    if (forecast == null && actual == null) return null;
                    return IsEmpty(actual) ? (forecast ?? 0) : (actual ?? 0);
                }
            }

            /// <summary>
            /// Produces the plain per-point values like ValueCalculator; the running total is
            /// formed afterwards by CumulativeInfo in AfterSeries. All calculation values are kept
            /// as tooltips.
            /// </summary>
            private class CumulativeCalculator : ValueCalculator
            {
                public CumulativeCalculator(PartSeriesGenerator gen) : base(gen)
                {
                }

                protected override double?[] GetTooltipValues(double?[] values, int pointIdx)
                {
                    return values;
                }

                /// <summary>
                /// Picks the single tooltip member whose position equals the number of series
                /// already in the small-multiple chart, so the n-th series added gets the n-th
                /// caption; when that position is out of range, the full list is returned.
                /// </summary>
                public override MemberInfo[] GetTooltipMembers(DataEngine de)
                {
                    var mems = base.GetTooltipMembers(de);
                    var idx = _smc.Chart.Series.Count;
                    if (mems == null || idx >= mems.Length) return mems;
                    return new[] { mems[idx] };
                }
            }

            private class ValueOrForecastCalculator : ValueCalculator
            {
                private const int ForecastSeriesColIdx = 0;
                private int _firstForecastMember;

                public ValueOrForecastCalculator(PartSeriesGenerator gen) : base(gen)
                {
                }

                /// <summary>
                /// When a forecast start is known, column key 0 is appended to the series'
                /// calculation columns for the duration of the series, so each value array gets one
                /// extra entry.
                /// </summary>
                public override void BeforeGetYValues()
                {
                    _firstForecastMember = ForecastHelper.GetFirstForecastMemberIndex(_de, _book, _part, _smc);
                    if (_firstForecastMember > -1)
                    {
                        _part.RetrievedFirstForecastMemberIndex = _firstForecastMember;
                        // This changes the shared BusinessChartSeries definition, not a copy, so
                        // AfterGetYValues must remove the entry again before the next population.
                        _gen._series.CalculationColumns.Add( ForecastSeriesColIdx ); // Add the forecast column as an extra calculation value
                    }

                    base.BeforeGetYValues();
                }
            
                public override void AfterGetYValues()
                {
                    if (_firstForecastMember > -1)
                    {
                        // Removes the last entry, which is the one appended in BeforeGetYValues as
                        // long as nothing else appended to the list in between.
                        _gen._series.CalculationColumns.RemoveRange(_gen._series.CalculationColumns.Count -1, 1);  // Remove the extra column added in BeforeGetYValues
                    }

                    base.AfterGetYValues();
                }

                /// <summary>
                /// At or after the start, a null first value is replaced by value 1. When the
                /// series had a single calculation column before BeforeGetYValues, value 1 is what
                /// was read for the appended column 0.
                /// </summary>
                protected override double? CalculateYValue(double?[] values, int pointIdx)
                {
                    var value = base.CalculateYValue(values, pointIdx);
                    if (_firstForecastMember != -1 && pointIdx >= _firstForecastMember && value == null)
                    {
                        // Do the normal calculation with empty actuals, then fix the point value when we're past the forecast point re-fetch the forecast value which is in column 1
                        // in this case
                        return values[1];
                    }
                    return value;
                }
            }

            private class VarianceOrForecastCalculator : VarianceCalculator
            {
                private int _firstForecastMember;

                public VarianceOrForecastCalculator(PartSeriesGenerator gen) : base(gen)
                {
                }

                public override void BeforeGetYValues()
                {
                    _firstForecastMember = ForecastHelper.GetFirstForecastMemberIndex(_de, _book, _part, _smc);
                    if (_firstForecastMember > -1)
                    {
                        _part.RetrievedFirstForecastMemberIndex = _firstForecastMember;
                    }
                    
                    base.BeforeGetYValues();
                }

                /// <summary>
                /// Without this check a missing actual would count as zero: budget 100 with a null
                /// value 1 would give -100 through VarianceCalculator. Past the start such a point
                /// becomes null instead, leaving a gap.
                /// </summary>
                protected override double? CalculateYValue(double?[] values, int pointIdx)
                {
                    // If we are past the forecast then ignore the budget column and return null unless there is a forecast
                    if (_firstForecastMember != -1 && pointIdx >= _firstForecastMember)
                    {
                        var fct = values[1];
                        if (fct == null) return null;
                    }

                    return base.CalculateYValue(values, pointIdx);
                }
            }

            #region point info

            /// <summary>
            /// An info calculator that changes nothing; GetCalculatedCategories returns an empty
            /// sequence rather than null, so GetCalculatedCategories on the generator can flatten
            /// it.
            /// </summary>
            private class NoInfo : ISeriesInfoCalculator
            {
                #region ISeriesInfoCalculator Members

                public void BeforeSeries()
                {
                }

                public void AddPoint(object[] row)
                {
                }

                public void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries)
                {
                }

                public void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                }

                public void UpdateSeries(Series ser)
                {
                }

                public MemberInfo[] GetTooltipMembers(MemberInfo[] tooltipMembers)
                {
                    return null;
                }

                public List<MemberInfoList> GetNewCategories()
                {
                    return null;
                }

                public IEnumerable<CalculatedChartMember> GetCalculatedCategories()
                {
                    return Enumerable.Empty<CalculatedChartMember>();
                }

                #endregion
            }

            /// <summary>
            /// Base for info calculators that record point types into the shared list and may
            /// report replacement categories (_newCats) or inserted and appended totals
            /// (_calcCats); the AfterSeries hooks are empty unless overridden.
            /// </summary>
            private abstract class PointTypeInfo : ISeriesInfoCalculator
            {
                protected PartSeriesGenerator _gen;
                protected List<BusinessChart.PointTypes> _pointTypes;
                private List<MemberInfoList> _newCats;
                private List<CalculatedChartMember> _calcCats;

                protected DataEngine _de { get { return _gen._de; } }
                protected Workbook _book { get { return _gen._book; } }
                protected SmallMultipleChart _smc { get { return _gen._smc; } }
                protected BusinessChartPart _part { get { return _gen._part; } }
                protected BusinessChartSeries _series { get { return _gen._series; } }

                internal PointTypeInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                {
                    _gen = gen;
                    _pointTypes = pointTypes;
                    _calcCats = new List<CalculatedChartMember>();
                }

                #region ISeriesInfoCalculator Members

                public virtual void BeforeSeries()
                {
                }

                public virtual void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries)
                {
                }

                public virtual void AddPoint(object[] row)
                {
                }

                public virtual void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                }

                /// <summary>
                /// Adds each collected type to the point's existing type with a bitwise OR, pairing
                /// them by position and stopping at the shorter of the point count and the type
                /// count, so extra entries on either side are ignored.
                /// </summary>
                public void UpdateSeries(Series ser)
                {
                    for (var i = 0; i < ser.Points.Count && i < _pointTypes.Count; i++)
                    {
                        var dp = ser.Points[i];
                        dp.Type |= _pointTypes[i];
                    }
                }

                /// <summary>
                /// Stores the replacement category list that GetNewCategories on the generator
                /// later returns; a later call overwrites an earlier one.
                /// </summary>
                protected void OnCategoriesUpdated(List<MemberInfoList> newCats)
                {
                    _newCats = newCats;
                }

                public List<MemberInfoList> GetNewCategories()
                {
                    return _newCats;
                }

                /// <summary>
                /// Records a point appended at the end of the series, with no index.
                /// </summary>
                protected void OnMemberAdded(string caption, MemberInfo.MemberTypes type)
                {
                    _calcCats.Add(new CalculatedChartMember { Caption = caption, Type = type, IsInsert = false });
                }

                /// <summary>
                /// Records a point inserted at the given position, counted in the series after the
                /// insertion.
                /// </summary>
                protected void OnMemberInserted(int index, string caption, MemberInfo.MemberTypes type)
                {
                    _calcCats.Add(new CalculatedChartMember { Caption = caption, Type = type, IsInsert = true, Index = index });
                }

                public IEnumerable<CalculatedChartMember> GetCalculatedCategories()
                {
                    return _calcCats;
                }

                public virtual MemberInfo[] GetTooltipMembers(MemberInfo[] tooltipMembers)
                {
                    return null;
                }

                #endregion
            }

            private class ValueAndVarianceInfo : PointTypeInfo
            {
                private int _firstForecastMember;

                /// <summary>
                /// The forecast start is looked up at construction, that is after the generator has
                /// reset the part's retrieved info and before any point is read.
                /// </summary>
                public ValueAndVarianceInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                    _firstForecastMember = ForecastHelper.GetFirstForecastMemberIndex(_de, _book, _part, _smc);
                }

                /// <summary>
                /// Adds no types per point; once all points are read it emits one type per value of
                /// the series under key 1: Forecast where the point is at or after the start and
                /// that value is null, otherwise None. Nothing is added without a start or without
                /// a key-1 series.
                /// </summary>
                public override void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                    if (_firstForecastMember == -1) return;    
                    IYSmallMultipleSeries actualsColumn;
                    if (!originalSeries.TryGetValue(1, out actualsColumn)) return;
                    for (var i = 0; i < actualsColumn.YValues.Length; i++)
                    {
                        var type = (i >= _firstForecastMember && actualsColumn.YValues[i] == null) ? BusinessChart.PointTypes.Forecast : BusinessChart.PointTypes.None;
                        _pointTypes.Add(type);
                    }
                }
            }

            /// <summary>
            /// Takes each point's type from a text cell of the row. A non-string cell reaches
            /// GetPointType as null, and the small-multiple overload of AddPoint adds nothing.
            /// </summary>
            private abstract class InfoFromColumn : PointTypeInfo
            {
                protected int _valueColumn;

                internal InfoFromColumn(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                }

                protected abstract BusinessChart.PointTypes GetPointType(string s);

                public override void AddPoint(object[] row)
                {
                    var value = row[_valueColumn] as String;
                    var pointType = GetPointType(value);
                    _pointTypes.Add(pointType);
                }
            }

            /// <summary>
            /// Waterfall point types come from column 0 of the row and can then be changed by
            /// rules, member properties, per-category customisation and the automatic total and
            /// delta settings.
            /// </summary>
            private class WaterfallInfo : InfoFromColumn
            {
                /// <summary>
                /// Assigned at the start of AfterSeries; HasCustomPointTypes reads it, so the rules
                /// count only after that assignment.
                /// </summary>
                List<IRule> _pointTypeRules; //Rules applying to PointTypes
                public WaterfallInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                : base(gen, pointTypes)
                {
                    _valueColumn = 0;
                }

                /// <summary>
                /// "=" (exact), or "X" or "T" in either case, give Total; "S" in either case gives
                /// Total plus Subtotal; anything else, null included, gives None.
                /// </summary>
                protected override BusinessChart.PointTypes GetPointType(string s)
                {
                    if (String.Equals(s, "=", StringComparison.Ordinal) || String.Equals(s, "X", StringComparison.OrdinalIgnoreCase) || String.Equals(s, "T", StringComparison.OrdinalIgnoreCase)) return BusinessChart.PointTypes.Total;
                    if (String.Equals(s, "S", StringComparison.OrdinalIgnoreCase)) return BusinessChart.PointTypes.Total | BusinessChart.PointTypes.Subtotal;
                    return BusinessChart.PointTypes.None;
                }
                //Check whether custom business rules and properties are set that affect the waterfall points 
                //(Negate, Total, SubTotal, Autototalafter)
                private bool HasCustomPointTypes
                {
                    get
                    {
                        // True when point-type rules were found, any per-category customisation
                        // exists, or one of the total, subtotal or negate settings has both its
                        // property name and its property value set.
                        return _pointTypeRules != null
                            || _part.CustomisationInfo.Points.Count > 0
                            || (_part.PointIsTotalPropertyName?.Value != null && _part.PointIsTotalPropertyValue?.Value != null)
                            || (_part.PointIsSubtotalPropertyName?.Value != null && _part.PointIsSubtotalPropertyValue?.Value != null)
                            || (_part.PointNegatePropertyName?.Value != null && _part.PointNegatePropertyValue?.Value != null);
                    }
                }

                private string DefaultTotalCaption
                {
                    get { return TextResources.GetString("Total", _book.LangID); }
                }

                private string DefaultDeltaCaption
                {
                    get { return TextResources.GetString("Delta", _book.LangID); }
                }

                private bool AutoTotalAfter
                {
                    get
                    {
                        string val;
                        // True only when the series' custom attributes contain the key and IsTrue
                        // accepts its text.
                        return _series.CustomAttributes.TryGetValue("AutoTotalAfter", out val) && TalmeVio.Xml.Serialization.SerialisableObject.IsTrue(val);
                    }
                }

                private bool AutoDeltaAfter
                {
                    get
                    {
                        string val;
                        return _series.CustomAttributes.TryGetValue("AutoDeltaAfter", out val) && TalmeVio.Xml.Serialization.SerialisableObject.IsTrue(val);
                    }
                }

                /// <summary>
                /// The series is rewritten only when custom point types or an automatic total or
                /// delta are configured; otherwise the categories and values pass through
                /// unchanged.
                /// </summary>
                public override void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                    _pointTypeRules = GetPointTypeRules();

                    if (HasCustomPointTypes || AutoTotalAfter || AutoDeltaAfter)
                    {
                        UpdateWaterfallSeries(ref xs, ref ys);
                    }

                    base.AfterSeries(originalSeries, ref xs, ref ys, ref tts);
                }

                /// <summary>
                /// Keeps the axis-0 rules whose action sets a point type and checks their scopes
                /// against every member of the first hierarchy, which is also the hierarchy
                /// UpdateWaterfallSeries reads members from.
                /// </summary>
                private List<IRule> GetPointTypeRules()
                {
                    const int axis = 0;
                    var rules = _gen.GetSmallMultipleRules(axis);
                    if (rules == null) return null;

                    var pointTypeRules = rules.Where(r => r.Action is IPointTypeRuleAction).ToList();
                    if (pointTypeRules.Count == 0) return null;

                    var axisMembers = _smc.RetrievedMembers[axis][0];
                    foreach (var ptr in pointTypeRules)
                    {
                        ptr.Scope.CheckMembers(_de, _smc.Report.Connection, axisMembers.Select(m => m.UniqueName));
                    }
                    return pointTypeRules;
                }

                /// <summary>
                /// The point types are padded with None up to the value count first, because the
                /// small-multiple path adds none per point and the loop indexes them by position.
                /// Each original point may be marked total, subtotal or negated, and may be
                /// followed by an inserted running total; then a closing total and a delta point
                /// can be appended. i counts positions in the growing list, while idx counts
                /// original members, skipping inserted points.
                /// </summary>
                private void UpdateWaterfallSeries(ref string[] xs, ref double?[] ys)
                {
                    while (_pointTypes.Count < ys.Length) _pointTypes.Add(BusinessChart.PointTypes.None);

                    var newXs = new List<string>(xs);
                    var newYs = new List<double?>(ys);
                    if (HasCustomPointTypes)
                    {
                        // Without a small-multiple chart, axisMembers is null: rules and member
                        // properties are skipped, and only the customisation keyed by caption
                        // applies.
                        var axisMembers = _smc?.RetrievedMembers[0][0];

                        var idx = 0;
                        for (var i = 0; i < newXs.Count; i++)
                        {
                            var category = newXs[i];

                            MemberInfo info;
                            if (_smc != null)
                            {
                                info = axisMembers[idx];
                                // With a small-multiple chart, customisation entries are keyed by
                                // the member's unique name instead of the caption.
                                category = info.UniqueName;
                            }

                            var itIsTotal = false;
                            var itIsSubTotal = false;
                            var itIsNegated = false;
                            var itIsAutoTotalAfter = false;

                            if (axisMembers != null)
                            {
                                var meminfo = axisMembers[idx];

                                if (_pointTypeRules != null)
                                {
                                    var someRules = _pointTypeRules.Where(r => r.Scope.Applies(meminfo.UniqueName));
                                    foreach (var rule in someRules)
                                    {
                                        var pointType = ((IPointTypeRuleAction)rule.Action).GetPointType(_part.ChartType);
                                        itIsTotal |= pointType.HasFlag(BusinessChart.PointTypes.Total);
                                        itIsSubTotal |= pointType.HasFlag(BusinessChart.PointTypes.Subtotal);
                                    }
                                }

                                itIsTotal |= CheckMemberPropertyValue(meminfo, _part.PointIsTotalPropertyName, _part.PointIsTotalPropertyValue);
                                itIsSubTotal |= CheckMemberPropertyValue(meminfo, _part.PointIsSubtotalPropertyName, _part.PointIsSubtotalPropertyValue);
                                itIsNegated |= CheckMemberPropertyValue(meminfo, _part.PointNegatePropertyName, _part.PointNegatePropertyValue);

                                // Only flags from rules and properties are promoted here; a
                                // subtotal flag coming from the customisation below does not set
                                // Total.
                                if (itIsSubTotal) itIsTotal = true; // Subtotal also needs the "arrow"
                            }

                            BusinessChartPart.PointInfo pi;
                            if (_part.CustomisationInfo.Points.TryGetValue(category, out pi))
                            {
                                itIsTotal |= pi.IsTotal;
                                itIsSubTotal |= pi.IsSubtotal;
                                itIsNegated |= pi.Negate;
                                itIsAutoTotalAfter |= pi.AutoTotalAfter;
                            }

                            if (itIsTotal)
                            {
                                _pointTypes[i] |= BusinessChart.PointTypes.Total;
                            }

                            if (itIsSubTotal)
                            {
                                _pointTypes[i] |= BusinessChart.PointTypes.Subtotal;
                            }

                            if (itIsNegated)
                            {
                                // Negating a null value keeps it null.
                                newYs[i] = -newYs[i];
                            }

                            if (itIsAutoTotalAfter)
                            {
                                // pi is always set here, because itIsAutoTotalAfter can only
                                // become true inside the customisation branch above.
                                var totalCaption = string.IsNullOrEmpty(pi.AutoTotalAfterCaption) ? DefaultTotalCaption : pi.AutoTotalAfterCaption;
                                newXs.Insert(i + 1, totalCaption);
                                // The inserted point holds the running total up to and including
                                // point i, after any negation of point i.
                                newYs.Insert(i + 1, GetTotalAtIndex(newYs, i));
                                _pointTypes.Insert(i + 1, BusinessChart.PointTypes.Total);

                                OnMemberInserted(i + 1, totalCaption, MemberInfo.MemberTypes.ClientSubtotal);
                                // Skips over the inserted point so the next pass handles the next
                                // original member.
                                i++;
                            }
                            idx++;
                        }
                    }

                    // The closing total is appended only when the last point is not already a
                    // total; its caption comes from the AutoTotalAfterCaption attribute or the
                    // localized "Total".
                    if (AutoTotalAfter && _pointTypes.Count > 0 && !_pointTypes[_pointTypes.Count - 1].IsTotal())
                    {
                        string caption;
                        _series.CustomAttributes.TryGetValue("AutoTotalAfterCaption", out caption);
                        if (string.IsNullOrEmpty(caption)) caption = DefaultTotalCaption;
                        var newTotal = GetTotalAtIndex(newYs, newYs.Count - 1);
                        newXs.Add(caption);
                        newYs.Add(newTotal);
                        _pointTypes.Add(BusinessChart.PointTypes.Total);

                        OnMemberAdded(caption, MemberInfo.MemberTypes.ClientSubtotal);
                    }

                    // Appends the change across the whole series: the balance after the last point
                    // minus the balance before the first. With values [100, 20, -5] and no totals,
                    // the balance before is 100 - 100 = 0, the balance after is 115, and the delta
                    // is 115; if the first point were a total of 100, the delta would be 15.
                    if (AutoDeltaAfter && _pointTypes.Count > 0)
                    {
                        string caption;
                        _series.CustomAttributes.TryGetValue("AutoDeltaAfterCaption", out caption);
                        if (string.IsNullOrEmpty(caption)) caption = DefaultDeltaCaption;
                        var transFirst = GetTotalBeforeIndex(newYs, 0);
                        var transLast = GetTotalAtIndex(newYs, newYs.Count - 1);
                        newXs.Add(caption);
                        newYs.Add(Delta(transLast, transFirst));
                        _pointTypes.Add(BusinessChart.PointTypes.Total | BusinessChart.PointTypes.Subtotal | BusinessChart.PointTypes.Delta);

                        OnMemberAdded(caption, MemberInfo.MemberTypes.ClientSubtotal);
                    }

                    xs = newXs.ToArray();
                    ys = newYs.ToArray();
                }

                /// <summary>
                /// True only when both settings have values, the member has properties, the named
                /// property exists, and its value equals the setting ignoring case; the same check
                /// serves the total, subtotal and negate settings.
                /// </summary>
                private bool CheckMemberPropertyValue(MemberInfo meminfo, IVariable<string> pointIsTotalPropertyName, IVariable<string> pointIsTotalPropertyValue)
                {
                    string propName = pointIsTotalPropertyName?.Value;
                    string propValue = pointIsTotalPropertyValue?.Value;
                    string actual;
                    return propName != null && propValue != null && meminfo.Props != null && meminfo.Props.TryGetValue(propName, out actual) && String.Equals(actual, propValue, StringComparison.OrdinalIgnoreCase);
                }

                /// <summary>
                /// Walks back from index, adding every non-subtotal value with nulls as 0, and
                /// stops after the first Total point it adds. For example, with types [None, None,
                /// Total, None, Subtotal, None] and values [100, 50, 150, 10, 160, -5], the result
                /// at index 5 is -5 + 10 + 150 = 155. Points flagged Subtotal, including "S" points
                /// that are also totals, are skipped.
                /// </summary>
                private double? GetTotalAtIndex(IList<double?> ys, int index)
                {
                    double? total = 0.0;
                    for (int i = index; i >= 0; i--)
                    {
                        if (!_pointTypes[i].HasFlag(BusinessChart.PointTypes.Subtotal))
                        {
                            total += ys[i] ?? 0;
                            if (_pointTypes[i].HasFlag(BusinessChart.PointTypes.Total)) break;
                        }
                    }

                    return total;
                }

                /// <summary>
                /// The balance just before index: the running total at index minus that point's own
                /// value, unless the point is a total, whose value already is the balance. For
                /// example, values [100, 20] with no totals give 100 at index 1 and 0 at index 0.
                /// </summary>
                private double? GetTotalBeforeIndex(IList<double?> ys, int index)
                {
                    var total = GetTotalAtIndex(ys, index);
                    if (!_pointTypes[index].HasFlag(BusinessChart.PointTypes.Total))
                    {
                        total -= ys[index] ?? 0;
                    }
                    return total;
                }
            }

            private class ForecastInfo : InfoFromColumn
            {
                public ForecastInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                    _valueColumn = 0;
                }

                protected override BusinessChart.PointTypes GetPointType(string s)
                {
                    // Only an exact "F" or "f" marks a forecast point; other text, null included,
                    // gives None.
                    return s == "F" || s == "f" ? BusinessChart.PointTypes.Forecast : BusinessChart.PointTypes.None;
                }
            }

            private class ForecastTwoColumnsInfo : PointTypeInfo
            {
                private int _firstForecastMember;
                private bool _hasForecast;

                internal ForecastTwoColumnsInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                }

                /// <summary>
                /// The forecast start is fetched per series, just before the first point.
                /// </summary>
                public override void BeforeSeries()
                {
                    _firstForecastMember = ForecastHelper.GetFirstForecastMemberIndex(_de, _book, _part, _smc);
                    base.BeforeSeries();
                }

                public override void AddPoint(object[] row)
                {
                    // CalculationColumns[1] is read as actuals and CalculationColumns[0] as
                    // forecast, the opposite order to the list's positions.
                    var actuals = row[_series.CalculationColumns[1]];
                    var forecast = row[_series.CalculationColumns[0]];
                    AddPoint(actuals, forecast);
                }

                public override void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries)
                {
                    var actuals = GetValueAtCurrentIndex(originalSeries, 1);
                    var forecast = GetValueAtCurrentIndex(originalSeries, 0);
                    AddPoint(actuals, forecast);
                }

                /// <summary>
                /// The number of types recorded so far is the current point index, so this only
                /// works when exactly one type is added per point and nothing else adds to the
                /// shared list during the loop.
                /// </summary>
                private double? GetValueAtCurrentIndex(Dictionary<int, IYSmallMultipleSeries> originalSeries, int seriesCalc)
                {
                    IYSmallMultipleSeries src;
                    if (!originalSeries.TryGetValue(_series.CalculationColumns[seriesCalc], out src)) return null;
                    var idx = _pointTypes.Count;    // How many points have been added so far?
                    return src.YValues[idx];
                }

                private void AddPoint(object actual, object forecast)
                {
                    var pointType = GetPointType(actual, forecast);
                    _pointTypes.Add(pointType);
                }

                /// <summary>
                /// With a known start, points before it are None and every later point is Forecast.
                /// Otherwise an empty actual (null or zero) marks Forecast, except while no
                /// forecast point has been seen and the forecast is empty too. For example, actuals
                /// [5, 0, 0] with forecasts [0, 0, 7] give None, None, Forecast, and later empty
                /// actuals stay Forecast.
                /// </summary>
                private BusinessChart.PointTypes GetPointType(object actual, object forecast)
                {
                    if (_firstForecastMember > -1)
                    {
                        // A user called forecast month has been declared
                        if (_pointTypes.Count < _firstForecastMember)
                            return BusinessChart.PointTypes.None;
                        return BusinessChart.PointTypes.Forecast;
                    }

                    var pType = IsEmpty(actual) ? BusinessChart.PointTypes.Forecast : BusinessChart.PointTypes.None;

                    // Issue with complex forecasting: If actuals are empty then the forecast will also be empty as the execution copes with the
                    // issue of the user defining both parameters - the Actuals and Forecast - and therefore the forecast is invalid.  If this is the case and
                    // there has been no prior forecast (HasForecast will still be false) then the forecast offer previously would be empty and the
                    // point type would be set to forecast/dashed.  For this situation we need to detect and prevent this and should realistically
                    // set the point to normal instead.  If there has already been a forecast then we need to accept it as normal only but give it as forecast (dashed) so
                    // that there are no gaps in the graph

                    if (pType == BusinessChart.PointTypes.Forecast && !_hasForecast && IsEmpty(forecast)) pType = BusinessChart.PointTypes.None;

                    _hasForecast |= pType == BusinessChart.PointTypes.Forecast;
                    return pType;
                }
            }

            private class CumulativeInfo : PointTypeInfo
            {
                public CumulativeInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                }

                public override void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                    // Add the values to create the running total
                    var nys = new double?[ys.Length];
                    // Nulls count as 0, so the running total has no gaps; for example [5, null, 3]
                    // becomes [5, 5, 8]. No point types are added.
                    double tot = 0;
                    for (int i = 0; i < ys.Length; i++) nys[i] = (tot += ys[i] ?? 0);

                    ys = nys;

                    base.AfterSeries(originalSeries, ref xs, ref ys, ref tts);
                }
            }

            /// <summary>
            /// Restructures a series of periods into a bridge: a total for each period, joined by
            /// the per-position changes between consecutive periods. A point counts as a period
            /// total when its members on every hierarchy are at the same level as the first point's
            /// members.
            /// </summary>
            private class PeriodComparisonInfo : PointTypeInfo
            {
                public PeriodComparisonInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                }

                /// <summary>
                /// One None per point, so _pointTypes can be indexed by original position in
                /// AfterSeries.
                /// </summary>
                public override void AddPoint(object[] row)
                {
                    _pointTypes.Add(BusinessChart.PointTypes.None);
                }

                public override void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries)
                {
                    _pointTypes.Add(BusinessChart.PointTypes.None);
                }

                /// <summary>
                /// Needs the retrieved members of axis 0 and returns unchanged when there is no
                /// small-multiple chart or no members. The point count is taken to equal the member
                /// count of the first hierarchy, and ys.Length closes the last block.
                /// </summary>
                public override void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                    var axis = _smc?.RetrievedMembers[0];
                    if (axis == null || axis.Count == 0 || axis[0].Count == 0) return;

                    var newYs = new List<double?>(ys.Length);
                    var newtts = new List<double?[]>(ys.Length);
                    var newTypes = new List<BusinessChart.PointTypes>(ys.Length);

                    var catMems = new List<MemberInfoList>(axis.Count);

                    for (int a = 0; a < axis.Count; a++)
                    {
                        var cat = axis[a];
                        catMems.Add(new MemberInfoList(cat.UniqueName, cat.Properties, cat.Count));
                    }

                    // The first point is always kept as a total, and the level of each hierarchy's
                    // first member becomes the level a later point must match to count as a period
                    // total.
                    int currentTotalPos = 0;
                    var targetLevels = axis.Select(d => d[currentTotalPos].LevelNumber).ToArray();

                    // Copy the first item
                    newYs.Add(ys[currentTotalPos]);
                    newtts.Add(new double?[2]);
                    newTypes.Add(_pointTypes[currentTotalPos] | BusinessChart.PointTypes.Total);

                    for (int m = 0; m < axis.Count; m++)
                        catMems[m].Add(axis[m][currentTotalPos]);

                    int nextMatch = NextMatch(axis, targetLevels, currentTotalPos + 1);

                    while (nextMatch != -1)
                    {
                        int nextNextMatch = NextMatch(axis, targetLevels, nextMatch + 1);

                        // Find the difference between nextMatch and currentTotalPos + will form the loop total
                        int lc = nextMatch - currentTotalPos - 1;
                        // lc counts the points between the previous total and this match, and rc
                        // the points after this match up to the next match or the end. For
                        // example, with totals at 0 and 3 in seven points, lc = 2 and rc = 3; the
                        // pairs are (1,4), (2,5) and (-1,6), giving ys4-ys1, ys5-ys2 and ys6-0.
                        int rc = (nextNextMatch == -1 ? ys.Length : nextNextMatch) - nextMatch - 1;

                        IEnumerable<int> left = Enumerable.Range(currentTotalPos + 1, lc);
                        IEnumerable<int> right = Enumerable.Range(nextMatch + 1, rc);

                        if (lc != rc)
                        {
                            if (lc < rc)
                            {
                                left = left.Concat(Enumerable.Repeat(-1, rc - lc));     // Column for which previous value to use when the previous outnumbers the current
                            }
                            else if (lc > rc)
                            {
                                right = right.Concat(Enumerable.Repeat(-1, lc - rc));   // Column for which latest value to use when the latest outnumbers the previous.
                            }
                        }

                        foreach (var p in left.Zip(right, (l, r) => new Point(l, r)))
                        {
                            var lcolumn = p.X;
                            var rcolumn = p.Y;

                            var lv = lcolumn == -1 ? 0 : ys[lcolumn];
                            var rv = rcolumn == -1 ? 0 : ys[rcolumn];

                            // The tooltips are those, which match the positions of the series data
                            var anticolumn = (rcolumn > 0 && rcolumn < axis[0].Count) ? rcolumn : lcolumn;

                            newYs.Add(Delta(rv, lv));
                            // Tooltip values are ordered current first, previous second, matching
                            // the members returned by GetTooltipMembers.
                            newtts.Add(new double?[] { rv, lv });
                            newTypes.Add(_pointTypes[anticolumn]);

                            for (var m = 0; m < axis.Count; m++)
                            {
                                var cat = axis[m];
                                // When the previous-period point stands in, every hierarchy gets
                                // that member with the localized not-available caption.
                                if (anticolumn == rcolumn)
                                {
                                    catMems[m].Add(cat[anticolumn]);
                                    continue;
                                }
                                var mem = cat[anticolumn];
                                var caption = TabularCaptionHelper.GetNACaption(_book.CurrentCulture);
                                catMems[m].Add(new MemberInfo(mem.UniqueName, caption, mem.LevelNumber, mem.LevelName, mem.DisplayInfo, mem.Props, mem.MemberType));
                            }
                        }

                        newYs.Add(ys[nextMatch]);
                        newtts.Add(new double?[2]);
                        // The matched point's type is overwritten with Total, not combined, and
                        // the same value goes into the new list.
                        newTypes.Add(_pointTypes[nextMatch] = BusinessChart.PointTypes.Total);

                        for (var m = 0; m < axis.Count; m++)
                            catMems[m].Add(axis[m][nextMatch]);

                        currentTotalPos = nextMatch;
                        nextMatch = nextNextMatch;
                        nextNextMatch = (nextMatch == -1) ? -1 : NextMatch(axis, targetLevels, nextMatch + 1);
                    }

                    // The captions array is resized to the new point count; only the leading
                    // original captions are kept and the rest are null, since the new categories
                    // are reported through OnCategoriesUpdated.
                    var newxs = new string[newYs.Count];
                    Array.Copy(xs, newxs, Math.Min(xs.Length, newxs.Length));
                    xs = newxs;

                    ys = newYs.ToArray();
                    tts = newtts.ToArray();

                    _pointTypes.Clear();
                    _pointTypes.AddRange(newTypes);

                    OnCategoriesUpdated(catMems);
                }

                /// <summary>
                /// Scans positions from findFrom and returns the first one whose member on every
                /// hierarchy has that hierarchy's target level, or -1 if none does; the first
                /// hierarchy's length bounds the scan.
                /// </summary>
                int NextMatch(List<MemberInfoList> axisMembers, int[] targetLevels, int findFrom)
                {
                    // We can use the first set of members to determine where we have a match
                    var members = axisMembers[0];
                    for (int i = findFrom; i < members.Count; i++)
                    {
                        var match = true;
                        for (int ax = 0; ax < axisMembers.Count; ax++)
                        {
                            var mem = axisMembers[ax][i];
                            if (mem.LevelNumber != targetLevels[ax])
                            {
                                match = false;
                                break;
                            }
                        }

                        if (match) return i;
                    }
                    return -1;
                }

                /// <summary>
                /// The incoming members are ignored; the fixed pair matches the [current, previous]
                /// order of the tooltip values.
                /// </summary>
                public override MemberInfo[] GetTooltipMembers(MemberInfo[] tooltipMembers)
                {
                    return new[]{
                        new MemberInfo(String.Empty, TextResources.GetString("Current", _book.LangID), -1, MemberDisplayInfo.None, null),
                        new MemberInfo(String.Empty, TextResources.GetString("Previous", _book.LangID), -1, MemberDisplayInfo.None, null) };
                }
            }

            /// <summary>
            /// Builds a category comparison over axis 0 whose hierarchy 1 repeats a target member
            /// at the start of each block: one total per block, and between consecutive blocks one
            /// variance per category.
            /// </summary>
            private class CategoryComparisonInfoTupleComparing : PointTypeInfo
            {
                public CategoryComparisonInfoTupleComparing(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                }

                public override void AddPoint(object[] row)
                {
                    _pointTypes.Add(BusinessChart.PointTypes.None);
                }

                public override void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries)
                {
                    _pointTypes.Add(BusinessChart.PointTypes.None);
                }

                /// <summary>
                /// Splits hierarchy 1 into blocks that start at each occurrence of its first member
                /// and records each block's start with its categories' positions. The merged
                /// category order is taken over whole from a block that covers all categories seen
                /// so far; otherwise new categories are appended. For example, [T, a, b, T, b, c]
                /// gives blocks (0, {a:1, b:2}) and (3, {b:4, c:5}) and the order a, b, c.
                /// </summary>
                string[] GetCategories(out Tuple<int, Dictionary<string, int>>[] totalSplitPositions)
                {
                    // Get the hierarchy containing the capcomp members - this will typically be the previous legend members
                    var capCompDimIdx = 1;
                    var capCompAxis = _smc.RetrievedMembers[0][capCompDimIdx];

                    // Assume the first member is the target of the breakdown
                    var targetMember = capCompAxis[0].UniqueName;

                    var cats = new List<string>();
                    var seenCats = new HashSet<string>(cats);
                    var totalSplitPositions0 = new List<Tuple<int, Dictionary<string, int>>>();

                    for (int i = 0, next; i < capCompAxis.Count; i = next)
                    {
                        next = capCompAxis.FindIndex(i + 1, info => info.UniqueName == targetMember);
                        if (next == -1) next = capCompAxis.Count;

                        var preCats = new List<string>(next - i - 1);
                        var posCats = new Dictionary<string, int>();

                        // Now we have the index of the start and the index of the next
                        for (int ci = i + 1; ci < next; ci++)
                        {
                            var info = capCompAxis[ci];
                            var cat = info.UniqueName;
                            preCats.Add(cat);
                            posCats[cat] = ci;
                        }

                        totalSplitPositions0.Add(System.Tuple.Create(i, posCats));

                        // Now we want to merge the categories - we can just use the old categories if this is a super-set of what we have so far
                        var seenCatsAfter = new HashSet<string>(preCats);
                        if (seenCatsAfter.IsSupersetOf(seenCats))
                        {
                            cats = preCats;
                            seenCats = seenCatsAfter;
                        }
                        else
                        {
                            seenCatsAfter.ExceptWith(seenCats);     // We want to know the additional values
                            for (int si = 0; si < preCats.Count; si++)
                            {
                                var cat = preCats[si];
                                if (!seenCatsAfter.Contains(cat)) continue;

                                // This needs to go after the previously seen ones
                                cats.Add(cat);
                                seenCats.Add(cat);
                                seenCatsAfter.Remove(cat);
                            }
                        }
                    }

                    totalSplitPositions = totalSplitPositions0.ToArray();

                    return cats.ToArray();
                }

                /// <summary>
                /// Emits each block's total, then, between consecutive blocks, one point per merged
                /// category present in either block, computed as next minus current with a missing
                /// side counting as zero. Continuing the example, the points are y0, -y1, y4-y2,
                /// y5, y3. The last block contributes only its total.
                /// </summary>
                public override void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                    var axis = _smc.RetrievedMembers[0];
                    if (axis == null || axis.Count == 0 || axis[0].Count == 0) return;

                    // Firstly the order of the categories are wrong, so we will fix this: The categories can be assumed to be in the same order
                    // until we hit a T, at which point we insert a copy of the latter time periods for the previous categories, followed by the total
                    // at which point we continue with those categories.  If the latter categories contain new keys then they need to be inserted
                    // with 0 values for the earlier time periods instead.

                    Tuple<int, Dictionary<string, int>>[] totalSplitPositions;
                    string[] mergedCatKeys = GetCategories(out totalSplitPositions);

                    var newYs = new List<double?>(ys.Length);
                    var newtts = new List<double?[]>(ys.Length);
                    var newTypes = new List<BusinessChart.PointTypes>(ys.Length);
                    var catMems = new List<MemberInfoList>(axis.Count);
                    var newxs = new List<string>(xs.Length);

                    for (int i = 0; i < axis.Count; i++)
                    {
                        var cat = axis[i];
                        catMems.Add(new MemberInfoList(cat.UniqueName, cat.Properties, cat.Count));
                    }

                    for (int i = 0; i < totalSplitPositions.Length; i++)
                    {
                        var tuple = totalSplitPositions[i];

                        var total = ys[tuple.Item1];
                        newYs.Add(total);
                        newxs.Add(xs[tuple.Item1]);

                        newtts.Add(new double?[2]);
                        newTypes.Add(_pointTypes[tuple.Item1] | BusinessChart.PointTypes.Total);

                        AddCategories(axis, tuple.Item1, 0, catMems);

                        // Only a block followed by another gets variance points; the last block
                        // contributes just its total.
                        if (i < totalSplitPositions.Length - 1)
                        {
                            // Now we need to do the reconciling
                            var currentPos = totalSplitPositions[i].Item2;
                            var nextPos = totalSplitPositions[i + 1].Item2;
                            for (int c = 0; c < mergedCatKeys.Length; c++)
                            {
                                var ck = mergedCatKeys[c];

                                double? left = null;
                                double? right = null;

                                int position = -1;

                                int lc;
                                if (currentPos.TryGetValue(ck, out lc))
                                {
                                    left = ys[lc];
                                    position = lc;
                                }
                                int rc;
                                if (nextPos.TryGetValue(ck, out rc))
                                {
                                    right = ys[rc];
                                    // The caption, type and members come from the current block
                                    // when the category is in it, and otherwise from the next
                                    // block.
                                    if (position == -1) position = rc;
                                }

                                if (left != null || right != null)
                                {
                                    var v = VarianceCalculator.Calculate(left, right);

                                    newYs.Add(v);
                                    newxs.Add(xs[position]);

                                    // Tooltips hold the next block's value first and the current
                                    // one second.
                                    newtts.Add(new double?[] { right, left });
                                    newTypes.Add(_pointTypes[position]);

                                    AddCategories(axis, position, 1, catMems);
                                }
                            }
                        }
                    }

                    xs = newxs.ToArray();
                    ys = newYs.ToArray();
                    tts = newtts.ToArray();

                    _pointTypes.Clear();
                    _pointTypes.AddRange(newTypes);

                    OnCategoriesUpdated(catMems);
                }

                /// <summary>
                /// Copies each hierarchy's member at pos; only the hierarchy at capMemDimIdx keeps
                /// its caption, so totals show hierarchy 0 and variance points show hierarchy 1.
                /// </summary>
                private static void AddCategories(List<MemberInfoList> categories, int pos, int capMemDimIdx, List<MemberInfoList> catMems)
                {
                    for (int i = 0; i < categories.Count; i++)
                    {
                        var main = categories[i][pos];
                        if (i != capMemDimIdx) main = new MemberInfo(main.UniqueName, null, main.LevelNumber, main.LevelName, main.DisplayInfo, main.Props, main.MemberType); // Empty Captions to distinguish between categories
                        catMems[i].Add(main);
                    }
                }

                public override MemberInfo[] GetTooltipMembers(MemberInfo[] tooltipMembers)
                {
                    return new[]{
                        new MemberInfo(String.Empty, TextResources.GetString("Current", _book.LangID), -1, MemberDisplayInfo.None, null),
                        new MemberInfo(String.Empty, TextResources.GetString("Previous", _book.LangID), -1, MemberDisplayInfo.None, null) };
                }
            }

            /// <summary>
            /// Builds a comparison chart in which hierarchy 1 of axis 0 contains a total member:
            /// points for that member become totals taken from the previous-value tooltip, and the
            /// other points keep their variance with a tooltip comparing the two values.
            /// </summary>
            private class CategoryComparisonInfo : PointTypeInfo
            {
                const int prevTTIdx = 0;    // Tooltip Index for Previous
                const int currTTIdx = 1;    // Tooltip Index for Current

                public CategoryComparisonInfo(PartSeriesGenerator gen, List<BusinessChart.PointTypes> pointTypes)
                    : base(gen, pointTypes)
                {
                }

                public override void AddPoint(object[] row)
                {
                    _pointTypes.Add(BusinessChart.PointTypes.None);
                }

                public override void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries)
                {
                    _pointTypes.Add(BusinessChart.PointTypes.None);
                }

                /// <summary>
                /// Returns unchanged without axis-0 members, and needs an original series under key
                /// 0, whose tooltip values supply the totals.
                /// </summary>
                public override void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts)
                {
                    var axis = _smc?.RetrievedMembers[0];
                    if (axis == null || axis.Count == 0 || axis[0].Count == 0) return;

                    var tooltipVals = originalSeries[0].TooltipValues;

                    var newYs = new List<double?>(ys.Length);
                    var newtts = new List<double?[]>(ys.Length);
                    var newTypes = new List<BusinessChart.PointTypes>(ys.Length);

                    var catMems = new List<MemberInfoList>(axis.Count);
                    for (int i = 0; i < axis.Count; i++)
                    {
                        var cat = axis[i];
                        catMems.Add(new MemberInfoList(cat.UniqueName, cat.Properties, cat.Count));
                    }

                    var members = axis[1];
                    // The last member of hierarchy 1 is the target and is recorded on the part.
                    // Points before its first occurrence are left out of the result.
                    var targetMember = members[members.Count - 1].UniqueName;

                    _part.RetrievedWaterfallCategoryComparisonTotalMember = targetMember;

                    int firstFutureDimensionMemberIdx = axis[1].FindIndex(mem => mem.UniqueName == targetMember);

                    var ddd = GetValueRuleCalculators(originalSeries.Values.First().Series, members, targetMember);
                    IValueCalculator previousCalculator = ddd.Item1;
                    IValueCalculator currentCalculator = ddd.Item2;

                    for (int i = firstFutureDimensionMemberIdx; i < members.Count; i++)
                    {
                        var isTotal = axis[1][i].UniqueName == targetMember;
                        // A point without tooltip values, or beyond the tooltip array, gets null.
                        var ttv = tooltipVals != null && tooltipVals.Length > i ? tooltipVals[i] : null;

                        int anticolumn;

                        if (isTotal)
                        {
                            // A total takes the previous value from its tooltip, or 0 when there
                            // is none; a value rule for the previous members may then recalculate
                            // it.
                            var totalOrLastTotalTopTip = ttv != null && ttv.Length > 0 ? ttv[prevTTIdx] : 0;

                            if (previousCalculator != null) totalOrLastTotalTopTip = previousCalculator.CalculateYValue(new[] { totalOrLastTotalTopTip }, i);
                            var caprevious = totalOrLastTotalTopTip;

                            newYs.Add(caprevious);
                            newtts.Add(new double?[2]);

                            newTypes.Add(_pointTypes[i] | BusinessChart.PointTypes.Total);

                            anticolumn = 0;
                        }
                        else
                        {
                            var anyDeltaValues = ys[i];
                            if (currentCalculator != null) anyDeltaValues = currentCalculator.CalculateYValue(new[] { anyDeltaValues }, i);

                            newYs.Add(anyDeltaValues);       // The Variance is used as the y-value
                            newtts.Add(ttv);   // But a tooltip is set to clarify what is being compared

                            newTypes.Add(_pointTypes[i]);

                            anticolumn = 1;
                        }

                        // Totals keep the caption of hierarchy 0 and the other points that of
                        // hierarchy 1; every other hierarchy gets a blank caption.
                        for (var c = 0; c < axis.Count; c++)
                        {
                            var mem = axis[c][i];
                            if (c != anticolumn)
                            {
                                // Empty captions for the hierarchies that are not shown for this point
                                mem = new MemberInfo(mem.UniqueName, null, mem.LevelNumber, mem.LevelName, mem.DisplayInfo, mem.Props, mem.MemberType);
                            }
                            catMems[c].Add(mem);
                        }
                    }

                    // Keeps the leading original captions up to the new point count; the new
                    // categories are reported through OnCategoriesUpdated.
                    var newxs = new string[newYs.Count];
                    Array.Copy(xs, newxs, newxs.Length);
                    xs = newxs;

                    ys = newYs.ToArray();
                    tts = newtts.ToArray();

                    _pointTypes.Clear();
                    _pointTypes.AddRange(newTypes);

                    OnCategoriesUpdated(catMems);
                }

                /// <summary>
                /// Gets Value Rule Calculators:
                /// Item1: calculator for the total point
                /// Item2: calculator for the other points
                /// </summary>
                /// <param name="series"></param>
                /// <param name="catsMems"></param>
                /// <param name="targetMember"></param>
                /// <returns></returns>
                private Tuple<IValueCalculator, IValueCalculator> GetValueRuleCalculators(Series series, MemberInfoList catsMems, string targetMember)
                {
                    // Returns (previous, current). An axis rule is used only when exactly one
                    // value rule's scope covers every previous member, or covers the part's
                    // configured total member when one is set; it recalculates totals only.
                    // Otherwise a value rule on the filters, or on the chart area of the given
                    // series, is used for both. With two qualifying axis rules, neither is used
                    // and the filter or area rules are tried.
                    IValueCalculator previous = null;
                    IValueCalculator current = null;

                    if (_smc.UseBusinessRules && _smc.DataSourceType == DataSourceTypes.Cube)
                    {
                        var conn = _smc.Report.Connection;

                        string[] previousMembers;

                        var svrRules = _gen.GetSmallMultipleRules(0)?.ToArray();
                        if (svrRules != null)
                        {
                            var targetMemberOverride = _part.CategoryTotalMember?.Value;
                            previousMembers = !targetMemberOverride.IsNullOrEmpty() ? new[] {
                            // If the target member is specified in the part then we can always return a calculator for retrieving the values
                            targetMemberOverride
                        } : catsMems.Where(mem => mem.UniqueName != targetMember).Select(mem => mem.UniqueName).Distinct().ToArray();

                            var surveys = svrRules.Select(rule => {
                                if (!IsValueRuleAction(rule)) return false;
                                rule.Scope.CheckMembers(_de, conn, previousMembers);
                                return previousMembers.All(un => rule.Scope.Applies(un));
                            }).ToArray();

                            // Exactly one qualifying rule is required; its index in the array
                            // locates the rule itself.
                            if (surveys.Where(x => x).Count() == 1)
                            {
                                var id = Array.IndexOf(surveys, true);
                                previous = _book.BusinessRuleManager.CreateCalculator(conn, (IValueRuleAction)svrRules[id].Action, _part, _series);
                            }
                        }

                        if (previous == null)
                        {
                            IRule sr;
                            if (_gen.HasRuleOnFilters(IsValueRuleAction, out sr) || _gen.HasRuleOnChartArea(series, IsValueRuleAction, out sr))
                            {
                                previous = current = _book.BusinessRuleManager.CreateCalculator(conn, (IValueRuleAction)sr.Action, _part, _series);
                            }
                        }
                    }

                    return new Tuple<IValueCalculator, IValueCalculator>(previous, current);
                }

                bool IsValueRuleAction(IRule rule)
                {
                    return rule.Action is IValueRuleAction;
                }
            }

            #endregion

            #region Formatters
            /// <summary>
            /// Common styling helpers: copying the series template and applying named style
            /// templates to the points a predicate selects. The small-multiple chart's template is
            /// used when present, otherwise the part's.
            /// </summary>
            private abstract class BaseSeriesFormatter : ISeriesFormatter
            {
                protected PartSeriesGenerator _gen;
                protected ChartBuilder _chartBuilder;

                protected Workbook _book { get { return _gen._book; } }
                protected SmallMultipleChart _smc { get { return _gen._smc; } }
                protected BusinessChartPart _part { get { return _gen._part; } }
                protected BusinessChartSeries _series { get { return _gen._series; } }

                public BaseSeriesFormatter(PartSeriesGenerator gen, ChartBuilder chartBuilder)
                {
                    _gen = gen;
                    _chartBuilder = chartBuilder;
                }

                #region ISeriesFormatter Members

                public abstract void ApplyStyles(Series ser);

                #endregion

                /// <summary>
                /// The chart type comes from the series definition. The "series" style, when
                /// present, is copied onto the series; a LabelEnabled of false removes the label,
                /// and any other value sets the label only when the style has label text.
                /// </summary>
                protected void CopySettings(Series ser)
                {
                    ser.ChartType = _series.ChartType;

                    CustomSeriesTemplate sertemp;
                    if (_series.Styles.TryGetValue("series", out sertemp))
                    {
                        _chartBuilder.CopySettings(_smc?.Template ?? _part.Template, sertemp, ser, ser);

                        switch (sertemp.LabelEnabled)
                        {
                            case false:
                                ser.Label = null;
                                break;
                            default:
                                if (sertemp.LabelText != null) ser.Label = sertemp.LabelText;
                                break;
                        }
                    }
                }

                /// <summary>
                /// Applies a named style only to points matching the predicate (point, index); a
                /// missing or empty style changes nothing.
                /// </summary>
                protected void ApplyStyle(Series ser, string name, Func<DataPoint, int, bool> predicate)
                {
                    CustomSeriesTemplate negsertemp;
                    if (_series.Styles.TryGetValue(name, out negsertemp) && !negsertemp.IsEmpty)
                    {
                        var points = ser.Points.Where(predicate);
                        _chartBuilder.CopySettings(_smc?.Template ?? _part.Template, negsertemp, ser, points);
                    }
                }

                /// <summary>
                /// Splits the predicate's points by swap rules: a point whose member at the same
                /// index on the rule hierarchy falls in any rule's scope gets swapName, the others
                /// stdName. Point positions must line up with the axis-0 members, and the
                /// small-multiple template is always used.
                /// </summary>
                protected void ApplyStyle(Series ser, string stdName, string swapName, List<IRule> rules, Func<DataPoint, int, bool> predicate)
                {
                    int hierarchyIndex = _gen.HierachyIndexForRules(0);
                    var mems = _smc.RetrievedMembers[0][hierarchyIndex];

                    // Positive styles should be applied, but if the owning product, region dimension member is found to have a swap rule
                    // the apply the negative style template instead
                    Func<int, bool> doSwap = i => rules.Any(r => r.Scope.Applies(mems[i].UniqueName));

                    CustomSeriesTemplate sertemp;
                    if (_series.Styles.TryGetValue(stdName, out sertemp) && !sertemp.IsEmpty)
                    {
                        var posPoints = ser.Points.Where((dp, i) => predicate(dp, i) && !doSwap(i));
                        _chartBuilder.CopySettings(_smc.Template, sertemp, ser, posPoints);
                    }

                    CustomSeriesTemplate negsertemp;
                    if (_series.Styles.TryGetValue(swapName, out negsertemp) && !negsertemp.IsEmpty)
                    {
                        var negPoints = ser.Points.Where((dp, i) => predicate(dp, i) && doSwap(i));
                        _chartBuilder.CopySettings(_smc.Template, negsertemp, ser, negPoints);
                    }
                }
            }

            private class DefaultSeriesFormatter : BaseSeriesFormatter
            {
                public DefaultSeriesFormatter(PartSeriesGenerator gen, ChartBuilder chartBuilder)
                    : base(gen, chartBuilder)
                {
                }

                /// <summary>
                /// Picks the colour by the series' position in the part, wrapping around the
                /// palette: with 5 colours, series 7 gets colour 2. Then the Y-axis series
                /// template, the series style, the positive and negative styles and finally the
                /// zero style are applied in turn, each overriding the previous on the points it
                /// selects.
                /// </summary>
                public override void ApplyStyles(Series ser)
                {
                    var colors = _part.Template.SeriesColors;
                    var colorIdx = _part.Series.IndexOf(_series) % colors.Count;
                    var seriesColor = colors[colorIdx];

                    // Individual chart series get their line/fill color selected from the series template
                    // They are also drawn in the axis foreground color, which happens to be the axis series template color
                    var axisSert = _part.Template.ChartArea.AxisY.SeriesTemplate;
                    _chartBuilder.CopySettings(axisSert, ser, seriesColor, Color.Empty, false);
                    ser.Label = axisSert.LabelVisible ? axisSert.LabelText : null;

                    CopySettings(ser);

                    var rules = GetSwapRules();
                    if (rules != null)
                    {
                        // Per-point swapping: positive points get "positive" unless their member
                        // is swapped, in which case they get "negative", and negative points the
                        // reverse.
                        ApplyStyle(ser, "positive", "negative", rules, (p, i) => p.YValues[0] > 0);
                        ApplyStyle(ser, "negative", "positive", rules, (p, i) =>  p.YValues[0] < 0);
                    }
                    else
                    {
                        // Without axis-0 swap rules, swapping is decided once for the whole
                        // series, from filter rules and then chart-area rules.
                        var swapPosNeg = HasSwapRuleOnFilters() || HasSwapRuleOnChartArea(ser);

                        var posKey = swapPosNeg ? "negative" : "positive";
                        var negKey = swapPosNeg ? "positive" : "negative";
                        ApplyStyle(ser, posKey, (p, i) => p.YValues[0] > 0);
                        ApplyStyle(ser, negKey, (p, i) => p.YValues[0] < 0);
                    }

                    ApplyStyle(ser, "zero", (p, i) => p.YValues[0] == 0);
                }

                private bool HasSwapRuleOnFilters()
                {
                    IRule rule;
                    return _gen.HasRuleOnFilters(IsSwapRule, out rule);
                }

                private bool HasSwapRuleOnChartArea(Series ser)
                {
                    IRule rule;
                    return _gen.HasRuleOnChartArea(ser, IsSwapRule, out rule);
                }

                /// <summary>
                /// Keeps the axis-0 rules whose action swaps positive and negative for this chart
                /// type, checks their scopes against the rule hierarchy, and returns null when
                /// there are none.
                /// </summary>
                private List<IRule> GetSwapRules()
                {
                    const int axis = 0;

                    var rules = _gen.GetSmallMultipleRules(axis);
                    if (rules != null)
                    {
                        rules = rules.Where(IsSwapRule);
                        var swapOptions = rules.ToList();
                        if (swapOptions.Count > 0)
                        {
                            var hierarchyIndex = _gen.HierachyIndexForRules(axis);
                            var axisMembers = _smc.RetrievedMembers[axis][hierarchyIndex];
                            foreach (var rule in swapOptions)
                            {
                                rule.Scope.CheckMembers(_gen._de, _smc.Report.Connection, axisMembers.Select(m => m.UniqueName));
                            }
                            return swapOptions;
                        }
                    }

                    return null;
                }

                bool IsSwapRule(IRule rule)
                {
                    var states = rule.Action as ISwapPositiveNegativeRuleAction;
                    return states != null && states.Swap(_gen._book.BusinessRuleManager, _smc.Report.Connection, _part.ChartType);
                }
            }

            private class WaterfallSeriesFormatter : BaseSeriesFormatter
            {
                public WaterfallSeriesFormatter(PartSeriesGenerator gen, ChartBuilder chartBuilder)
                    : base(gen, chartBuilder)
                {
                }

                /// <summary>
                /// Applies the "total" style to total points other than the delta point that
                /// UpdateWaterfallSeries can append.
                /// </summary>
                public override void ApplyStyles(Series ser)
                {
                    ApplyStyle(ser, "total", (p, i) => p.Type.HasFlag(BusinessChart.PointTypes.Total) && !p.Type.HasFlag(BusinessChart.PointTypes.Delta));
                }
            }

            private class ForecastSeriesFormatter : BaseSeriesFormatter
            {
                public ForecastSeriesFormatter(PartSeriesGenerator gen, ChartBuilder chartBuilder)
                    : base(gen, chartBuilder)
                {
                }

                public override void ApplyStyles(Series ser)
                {
                    // Only points whose type is exactly Forecast get the style; a forecast point
                    // carrying any other flag as well is left unstyled here.
                    ApplyStyle(ser, "forecast", (p, i) => p.Type == BusinessChart.PointTypes.Forecast);
                }
            }

            private class LinesCompareSeriesFormatter : BaseSeriesFormatter
            {
                public LinesCompareSeriesFormatter(PartSeriesGenerator gen, ChartBuilder chartBuilder)
                    : base(gen, chartBuilder)
                {
                }

                /// <summary>
                /// The part's first series gets the "background" style on every point. Each later
                /// series is compared point by point with the series just before it in the chart:
                /// higher points get "positive", lower points "negative", and equal points neither.
                /// Both series need matching point counts.
                /// </summary>
                public override void ApplyStyles(Series ser)
                {
                    // Custom positive/negative colors applicable to all graph types
                    if (_part.Series.IndexOf(_series) == 0)
                    {
                        ApplyStyle(ser, "background", (p, i) => true);
                    }
                    else
                    {
                        var chart = _smc?.Chart ?? _part.Chart;
                        var idx = chart.Series.IndexOf(ser);
                        Series otherSeries = chart.Series[idx - 1];

                        ApplyStyle(ser, "positive", (p, i) => p.YValues[0] > otherSeries.Points[i].YValues[0]);
                        ApplyStyle(ser, "negative", (p, i) => p.YValues[0] < otherSeries.Points[i].YValues[0]);
                    }
                }
            }

            private class TooltipFormatFromSeriesFormatter : BaseSeriesFormatter
            {
                public TooltipFormatFromSeriesFormatter(PartSeriesGenerator gen, ChartBuilder chartBuilder)
                    : base(gen, chartBuilder)
                {
                }

                /// <summary>
                /// Applies only when the series is a small-multiple series with tooltip members.
                /// Every tooltip member is given the series format string, and a member without
                /// properties is first replaced in the array by a copy with an empty collection.
                /// </summary>
                public override void ApplyStyles(Series ser)
                {
                    var yss = ser as IYSmallMultipleSeries;
                    if (yss != null && yss.TooltipMembers != null)
                    {
                        for (var i = 0; i < yss.TooltipMembers.Length; i++)
                        {
                            var tip = yss.TooltipMembers[i];
                            if (tip.Props == null)
                            {
                                tip = yss.TooltipMembers[i] = new MemberInfo(tip.UniqueName, tip.Caption, tip.LevelNumber, tip.LevelName, tip.DisplayInfo, new TalmeVio.Data.Access.PropertyCollection(), tip.MemberType);
                            }

                            tip.Props["DEFAULT_FORMAT_STRING"] = _series.FormatString;
                        }
                    }
                }
            }
            #endregion

            #region ForecastHelper

            private static class ForecastHelper
            {
                /// <summary>
                /// A stored index other than -1 on the part is returned unchanged. Otherwise the
                /// user's forecast member is looked up; then, for a cube with rules enabled, a
                /// forecast rule on the first axis-0 hierarchy replaces that result with the first
                /// member in the rule's scope, or with -1 when none falls in it.
                /// </summary>
                internal static int GetFirstForecastMemberIndex(DataEngine de, Workbook book, BusinessChartPart part, SmallMultipleChart smc)
                {
                    if (part.RetrievedFirstForecastMemberIndex != -1) return part.RetrievedFirstForecastMemberIndex;
                    int firstForecastMember = -1;
                    var lookFor = part.FirstForecastMember?.Value;
                    if (smc != null && !lookFor.IsNullOrEmpty())
                    {
                        firstForecastMember = GetFirstForecastMemberIndex(smc, lookFor);
                    }

                    if (smc?.UseBusinessRules == true && smc.DataSourceType == DataSourceTypes.Cube) // Could be custom data too!
                    {
                        var catsMems = smc.RetrievedMembers[0].FirstOrDefault();
                        if (catsMems != null)
                        {
                            var rule = book.BusinessRuleManager.FindRule(de, smc.Report.Connection, RuleTypes.Forecast, catsMems.UniqueName);
                            if (rule != null)
                            {
                                rule.Scope.CheckMembers(de, smc.Report.Connection, catsMems.Select(m => m.UniqueName));

                                firstForecastMember = catsMems.FindIndex(m => rule.Scope.Applies(m.UniqueName));
                            }
                        }
                    }
                    return firstForecastMember;
                }

                /// <summary>
                /// Only an axis 0 with a single hierarchy is searched, first by unique name and
                /// then by caption, ignoring case under the current culture; otherwise the result
                /// is -1.
                /// </summary>
                internal static int GetFirstForecastMemberIndex(SmallMultipleChart smc, string lookFor)
                {
                    int firstForecastMember = -1;
                    var cats = smc.RetrievedMembers[0];
                    if (cats.Count == 1)
                    {
                        var mi = cats[0];
                        firstForecastMember = mi.FindIndex(m => string.Equals(lookFor, m.UniqueName, StringComparison.CurrentCultureIgnoreCase));
                        if (firstForecastMember == -1)
                        {
                            firstForecastMember = mi.FindIndex(m => string.Equals(lookFor, m.Caption, StringComparison.CurrentCultureIgnoreCase));
                        }
                    }
                    return firstForecastMember;
                }
            }
            #endregion

            internal interface ISeriesFormatter
            {
                void ApplyStyles(Series ser);
            }

            /// <summary>
            /// Call order per series: BeforeSeries, then AddPoint once per point, then AfterSeries,
            /// which may replace categories, values and tooltips. Then UpdateSeries runs once the
            /// points are bound, followed by the category and tooltip queries.
            /// </summary>
            internal interface ISeriesInfoCalculator
            {
                void BeforeSeries();
                void AddPoint(object[] row);
                void AddPoint(Dictionary<int, IYSmallMultipleSeries> originalSeries);
                void AfterSeries(Dictionary<int, IYSmallMultipleSeries> originalSeries, ref string[] xs, ref double?[] ys, ref double?[][] tts);
                void UpdateSeries(Series ser);

                List<MemberInfoList> GetNewCategories();
                IEnumerable<CalculatedChartMember> GetCalculatedCategories();

                MemberInfo[] GetTooltipMembers(MemberInfo[] tooltipMembers);
            }

            /// <summary>
            /// BeforeGetYValues and AfterGetYValues bracket all GetYValue calls for one series;
            /// implementations may change shared state between them and restore it afterwards.
            /// </summary>
            internal interface ISeriesValueCalculator
            {
                void BeforeGetYValues();

                void AfterGetYValues();

                double? GetYValue(object[] row, int pointIdx, out double?[] tooltipValues);

                double? GetYValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int pointIdx, out double?[] tooltipValues);

                double? GetYValue(Dictionary<int, IYSmallMultipleSeries> originalSeries, int pointIdx, int animationFrame, out double?[] tooltipValues);

                MemberInfo[] GetTooltipMembers(DataEngine de);
            }
        }

        #endregion
    }
}
