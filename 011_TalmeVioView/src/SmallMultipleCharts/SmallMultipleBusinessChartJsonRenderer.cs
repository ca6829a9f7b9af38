/*
 * Builds the JSON description of a small multiple chart through the base renderer, then applies
 * business-chart settings read from the first business chart part. GetJsonChart adds the X axis
 * spacing after totals, drill indentation and indicator settings when the controller allows
 * drilldown, and per-series calculation captions and formats. For cube data, GetCategories flags
 * waterfall variance totals and sets drill indents and flags. GetSeries sends data series through
 * an inner business renderer and reference series through GetReferenceSeries. The inner renderer
 * also decides which properties may vary per point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.Charting;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using TalmeVio.View.Charting;
using TalmeVio.View.Charting.Json;
using Chart = TalmeVio.View.Charting.Json.Chart;
using Series = TalmeVio.View.Charting.Json.Series;

namespace TalmeVio.View.SmallMultipleCharts
{
    /// <summary>
    /// A Small Multiple Chart JSON Renderer that treats the Small Multiple Chart
    /// as a Business Chart
    /// </summary>
    public class SmallMultipleBusinessChartJsonRenderer : SmallMultipleChartJsonRenderer
    {
        /// <summary>
        /// Built over the same data engine, workbook and chart; it creates each data series' JSON
        /// and answers per-point property support.
        /// </summary>
        BusinessChartRenderer _businessRenderer;

        /// <summary>
        /// Every business setting in this class is read from this first part only.
        /// </summary>
        TalmeVio.Model.BusinessChartPart Part { get { return Chart.BusinessChart.Parts[0]; } }

        internal SmallMultipleBusinessChartJsonRenderer(DataEngine de, Workbook book, TalmeVio.Model.SmallMultipleChart chart)
            : base(de, book, chart)
        {
            _businessRenderer = new SmallMultipleBusinessChartRenderer(de, book, chart);
        }

        internal override Chart GetJsonChart()
        {
            Chart jsonChart = base.GetJsonChart();

            // check if there are any business styles that can be applied
            UpdateChartForBusinessStyles(jsonChart);

            // The drilldown check builds a fresh controller each time it is asked, here and again
            // in GetCategories.
            if (CanDrilldownChart())
            {
                UpdateChartForDrilldown(jsonChart);
            }

            if (jsonChart.members.series != null)
            {
                // Calculations are replaced wholesale with one caption and format pair per Part
                // series, in Part order, and only when the base produced a series member block.
                jsonChart.members.series.calculations = Part.Series.Select(ser => new MemberWithFormat() { cap = ser.Caption, format = ser.FormatString }).ToArray();
            }

            return jsonChart;
        }

        void UpdateChartForBusinessStyles(Chart chart)
        {
            AxisTemplate axis = Chart.Template.ChartArea.AxisX;

            chart.appearance.spaceAfterTotals = axis.SpaceAfterTotals;
        }

        void UpdateChartForDrilldown(Chart chart)
        {
            AxisTemplate axis = Chart.Template.ChartArea.AxisX;

            // The indent falls to 0 when indenting is off, and the indicator style becomes null
            // when the indicator is not shown; the colour is always written.
            chart.appearance.indentSize = axis.IndentDrilledMembers ? axis.IndentSize : 0;
            chart.appearance.drillIndicatorStyle = axis.ShowDrillIndicator ? axis.DrillIndicatorStyle.ToString() : null;
            chart.appearance.drillIndicatorColor = JsonChartRenderer.ToHtml(axis.DrillIndicatorColor, 0d);
        }

        private bool CanDrilldownChart()
        {
            return new SmallMultipleChartController(DataEngine, Book, Chart)
                                            .ShouldDrillDown();
        }

        internal override Category[] GetCategories()
        {
            Category[] categories = base.GetCategories();

            // Category changes apply only to cube sources, and a chart can get both the waterfall
            // flags and the drill settings.
            if (categories != null && Chart.DataSourceType == DataSourceTypes.Cube)
            {
                if (Part.ChartType == TalmeVio.Model.BusinessChartPart.ChartTypes.WaterfallVariance)
                {
                    UpdateCategoriesForWaterfallVariance(categories);
                }

                if (CanDrilldownChart())
                {
                    // drilldown
                    UpdateCategoriesForDrilldown(categories);
                }
            }

            return categories;
        }

        void UpdateCategoriesForWaterfallVariance(Category[] cats)
        {
            // FirstOrDefault lets a missing first member list leave the categories unchanged.
            MemberInfoList mems = Chart.RetrievedMembers[0].FirstOrDefault();

            if (mems != null)
            {
                // A Total rule is looked up by the list's UniqueName. Categories and members are
                // paired by position up to the shorter length, and those inside the rule's scope
                // get negateValueForText set.
                IRule rule = Book.BusinessRuleManager.FindRule(DataEngine, Chart.Report.Connection, 
                                                               RuleTypes.Total,
                                                               mems.UniqueName);
                if (rule != null)
                {
                    for (int i = 0; i < cats.Length && i < mems.Count; i++)
                    {
                        if (rule.Scope.Applies(mems[i].UniqueName))
                        {
                            cats[i].negateValueForText = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Update the categories to work with drilldown
        /// </summary>
        /// <param name="cats">Categories</param>
        void UpdateCategoriesForDrilldown(Category[] cats)
        {
            // Unlike the waterfall step, the first list is indexed directly here.
            MemberInfoList mems = Chart.RetrievedMembers[0][0];

            if (mems.Count == 0) { return; }

            int minLevel = mems.Select(m => m.LevelNumber).Min();

            for (int i = 0; i < cats.Length && i < mems.Count; i++)
            {
                Category cat = cats[i];
                MemberInfo mem = mems[i];

                // Indents are relative to the shallowest level present, so levels 2, 3 and 4 give
                // indents 0, 1 and 2.
                cat.indent = mem.LevelNumber - minLevel;

                string drillProp;
                // A "+" indicator sets drillDown true and any other non-null value sets it false;
                // a missing or null property leaves it untouched.
                if (mem.Props != null && mem.Props.TryGetValue("XL3_DRILL_INDICATOR", out drillProp) && drillProp != null)
                {
                    cat.drillDown = drillProp == "+";
                }
            }
        }

        /// <summary>
        /// Each model series is cast to IYSmallMultipleSeries. A data series adds one JSON series,
        /// a reference series adds a bar series and optionally a line series, and other types add
        /// none. The result can therefore differ in length from Chart.Chart.Series.
        /// </summary>
        internal override Series[] GetSeries()
        {
            List<Series> jsonSeries = new List<Series>();

            for (int index = 0; index < Chart.Chart.Series.Count; index++)
            {
                TalmeVio.Model.Charting.Series s = Chart.Chart.Series[index];
                var yser = (SmallMultipleChart.IYSmallMultipleSeries)s;

                SeriesTypes type = yser.SeriesType;

                switch (type)
                {
                    case SeriesTypes.Data:
                         
                        Series js = GetStandardSeries(s, yser, index);
                        jsonSeries.Add(js);
                        break;
                    case SeriesTypes.Reference:

                        Series refBarSeries, referenceLineSeries;


                        // The line series is added only after a non-null bar series, which keeps
                        // the pair adjacent.
                        refBarSeries = GetReferenceSeries(s, yser, out referenceLineSeries);

                        if (refBarSeries != null)
                        {
                            jsonSeries.Add(refBarSeries);

                            if (referenceLineSeries != null)
                            {
                                jsonSeries.Add(referenceLineSeries); ;
                            }
                        }
                        break;
                }
            }

            return jsonSeries.ToArray();
        }



        Series GetStandardSeries(TalmeVio.Model.Charting.Series s, SmallMultipleChart.IYSmallMultipleSeries yser, int index)
        {
            // Only seriesIndex from the parsed name is used, to pick the business series that
            // styles this panel series.
            SmallMultipleChart.ParseSeriesName(s.Name, out int colIndex, out int totalRows, out int seriesIndex);

            BusinessChartSeries bser = Part.Series[seriesIndex];

            // The tuple carries the model position, business series and model series, which is the
            // shape both the inner renderer and UpdateSeries take.
            Tuple<int, BusinessChartSeries, TalmeVio.Model.Charting.Series> serInfo = Tuple.Create(index, bser, s);

            Series series = _businessRenderer.GetSeries(serInfo, Part.Template);

            UpdateSeries(serInfo, series);
            return series;
        }

        /// <summary>
        /// Pairs settings and JSON series by position, so jsonSeries must be at least as long as
        /// serInfos.
        /// </summary>
        void UpdateSeries(Tuple<int, BusinessChartSeries, TalmeVio.Model.Charting.Series>[] serInfos, Series[] jsonSeries)
        {
            for (int i = 0; i < serInfos.Length; i++)
            {
                UpdateSeries(serInfos[i], jsonSeries[i]);
            }
        }

        void UpdateSeries(Tuple<int, BusinessChartSeries, TalmeVio.Model.Charting.Series> serInfo, Series jsonSer)
        {
            BusinessChartSeries bser = serInfo.Item2;

            SmallMultipleChart.IYSmallMultipleSeries yser = (SmallMultipleChart.IYSmallMultipleSeries)serInfo.Item3;
            // The label comes from the chart's SeriesNames at the series row, or is empty when no
            // names exist; the index is that same row.
            jsonSer.label = yser == null || Chart.SeriesNames.Count == 0 ? "" : Chart.SeriesNames[yser.SeriesRow];
            jsonSer.index = yser.SeriesRow;

            // Custom attributes are copied only when there are any, so an empty collection leaves
            // customAttrs as the inner renderer set it.
            if (bser.CustomAttributes.Count > 0)
            {
                jsonSer.customAttrs = bser.CustomAttributes;
            }
        }

        /// <summary>
        /// When the base gives no format, the first Part series with a RelatedMeasure supplies one.
        /// A MemberInfo using that measure as both names at level -1 is formatted by the base, and
        /// only its format is copied. If no series has a related measure, the format stays null.
        /// </summary>
        internal override MemberWithFormat CreateMember(MemberInfo mem, SmallMultipleChartBuilder builder)
        {
            MemberWithFormat calc = base.CreateMember(mem, builder);

            //There are some instances where formatting for a measure hasn't been added correctly.
            if (calc.format == null)
            {
                //This series has a valid relatedMeasure
                BusinessChartSeries srs = Part.Series.FirstOrDefault(s => s.RelatedMeasure != null);

                if (srs != null)
                {
                    MemberInfo mItem = new MemberInfo(srs.RelatedMeasure, srs.RelatedMeasure, -1, MemberDisplayInfo.None, null);
                    MemberWithFormat calc2 = base.CreateMember(mItem, builder);
                    calc.format = calc2.format;
                }
            }
            return calc;
        }

        protected override bool ChartJsSupportsPropPerPoint(SeriesChartType chartType, string propName)
        {
            // Support is decided by the inner renderer against the first part.
            return _businessRenderer.ChartJsSupportsPropPerPoint(Part, chartType, propName);
        }

    }
}
