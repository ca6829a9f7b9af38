/*
 * Turns the XY series retrieved for a small multiple chart into business chart series, one set per
 * chart area, following the series list of the builder's Part. PopulateChart first checks that
 * data exists. It then fills in missing style templates for the time being and builds the legend
 * labels, colours and indexes. Next it visits each area in page and section order, replacing that
 * area's series with new ones that a PartSeriesGenerator fills for each part series. Finally it
 * swaps in the category members that area 0's first generator reports, adds the calculated ones,
 * formats all series and puts the original templates back. _originalTemplates, _newCategories and
 * _addedCalculatedCategories are written early in one PopulateChart call and read later in the
 * same call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.View.SmallMultipleCharts;
using CustomSel = TalmeVio.Data.ReportDefinition.CustomSelectionItem;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Populates the business chart of a small multiple chart.
    /// </summary>
    public partial class SmallMultipleBusinessChartBuilder : BusinessChartBuilder
    {
        /// <summary>
        /// The chart being populated. Its Chart.Series, RetrievedMembers, SeriesNames and legend
        /// arrays are all changed in place by this builder.
        /// </summary>
        private SmallMultipleChart _smc;
        //store the series styles orig set so we can restore when it we've finished
        List<(int, string, CustomSeriesTemplate)> _originalTemplates;

        /// <summary> Create a SmallMultipleBusinessChartBuilder. </summary>
        public SmallMultipleBusinessChartBuilder(DataEngine de, Workbook book, SmallMultipleChart chart)
            : base(de, book, chart.BusinessChart) { _smc = chart; }

        /// <summary>
        /// Populate the charting model with the data from the XMLAN
        /// </summary>
        public override void PopulateChart()
        {
            // We need to check that the SmallMultiples chart contains at least one series, meaning that it has been populated with data from the server.
            var firstSeries = _smc.Chart.Series.FirstOrDefault(s => s is SmallMultipleChart.IYSmallMultipleSeries iSeries && iSeries.SeriesType == TalmeVio.Model.Charting.SeriesTypes.XYValues);
            // With no XYValues Y series nothing has been retrieved yet, so the chart is left as it
            // is and no style is swapped.
            if (firstSeries == null) { return; }

            // The finally block restores the placeholder style templates even when a step below
            // throws.
            try
            {
                // Must run before SetupSmallmultipleSeries. That method reads the "series",
                // "positive" and "negative" templates, and GetNullableColor dereferences them, so
                // they have to be non-null.
                PopulateStyles();
                SetupSmallmultipleSeries();
                // Category labels come from the first retrieved series only and are passed
                // unchanged to every area.
                var newlabels = firstSeries.Points.Select(p => p.AxisLabel).ToArray();
                List<PartSeriesGenerator> pgs = new List<PartSeriesGenerator>();
				var areaIdx = 0;
				// Areas are ordered by page and then section, so areaIdx 0 is the lowest page and
				// section. areaIdx still advances past an area with no XY data; if area 0 is such
				// an area, no area sets the new categories.
				foreach (var ca in _smc.ChartAreaInfos.Values
                    .Where(ca => ca.IsChartArea)
                    .OrderBy(ca => ca.Page)
                    .ThenBy(ca => ca.Section))
				{
                    var generators = PopulateChart(areaIdx, newlabels, ca.Page, ca.Section);
                     pgs.AddRange(generators);
					++areaIdx;
				}
                // Runs only after every area is populated, because the new categories come from
                // area 0's first generator. Formatting then works on the final category members.
                UpdateCategories();

                foreach (PartSeriesGenerator pg in pgs)
                    pg.FormatSeries();
            }
            finally
            {
                RestoreStyles();
            }
        }

        /// <summary>
        /// Gives every part series the styles the legend reads ("series", and "positive" and "negative" for
        /// variances), an empty template where one is missing; the originals are kept for RestoreStyles.
        /// </summary>
        private void PopulateStyles()
        {
            // Each recorded entry holds a null template, because present non-null templates are
            // skipped by the continue. RestoreStyles later writes that null back under the same
            // key.
            _originalTemplates = new List<(int, string, CustomSeriesTemplate)>();
            for (int i = 0; i < Part.Series.Count; i++)
            {
                var ser = Part.Series[i];
                bool variance = ser.Calculation == BusinessChartSeries.CalculationTypes.Variance || ser.Calculation == BusinessChartSeries.CalculationTypes.VariancePercent;
                foreach (var key in variance ? new[] { "series", "positive", "negative" } : new[] { "series" })
                {
                    if (ser.Styles.TryGetValue(key, out var template) && template != null)
                        continue;
                    _originalTemplates.Add((i, key, template));
                    ser.Styles[key] = new CustomSeriesTemplate();
                }
            }
        }

        private void RestoreStyles()
        {
            if (_originalTemplates != null)
            {
                foreach (var styleInfo in _originalTemplates)
                {
                    // Item1 is a position in Part.Series recorded by PopulateStyles, so the part's
                    // series list must not be reordered between the two calls.
                    Part.Series[styleInfo.Item1].Styles[styleInfo.Item2] = styleInfo.Item3;
                }
                    
            }
        }

        private void SetupSmallmultipleSeries()
        {

            // Padding comes first so every part series has a name slot. A padded null name makes
            // ResolveSeriesLabel fall back to the default caption.
            AddMissingSeries();

            List<string> seriesLabels = new List<string>();
            List<Color> seriesColors = new List<Color>(Part.Series.Count == 0 ? 1 : Part.Series.Count);
            List<int> seriesIndexes = new List<int>();

            for (int i = 0; i < Part.Series.Count; i++)
            {
                var ser = Part.Series[i];

                // A variance series adds two legend entries with the same caption and part index,
                // one in its positive colour and one in its negative colour. For part series [A,
                // B(Variance)] the legend gets labels [A, B, B], indexes [0, 1, 1] and colours
                // [A's, B's positive, B's negative].
                if (ser.Calculation == BusinessChartSeries.CalculationTypes.Variance || ser.Calculation == BusinessChartSeries.CalculationTypes.VariancePercent)
                {

                    var allStyle = ser.Styles["series"];
                    var posStyle = ser.Styles["positive"];
                    var negStyle = ser.Styles["negative"];

                    // Each colour falls back to the "series" template when the positive or
                    // negative template yields none, and to Color.Empty when neither does.
                    Color posColor = GetColor(ser, posStyle, allStyle);
                    Color negColor = GetColor(ser, negStyle, allStyle);

                    // ResolveSeriesLabel applies the resource string chosen here through
                    // String.Format around the resolved name.
                    string format = ser.Calculation == BusinessChartSeries.CalculationTypes.Variance ?
                        "busChartSeriesLabelFormat_Variance" : "busChartSeriesLabelFormat_VariancePct";

                    format = TextResources.GetString(format, Workbook.LangID);
                    ResolveSeriesLabel(_smc, ser, i, _smc.SeriesNames, format);

                    string seriesName = ser.Caption;
                    seriesLabels.Add(seriesName);
                    seriesColors.Add(posColor);
                    seriesIndexes.Add(i);

                    seriesLabels.Add(seriesName);
                    seriesColors.Add(negColor);
                    seriesIndexes.Add(i);
                }
                else
                {
                    // If the part series has no "series" style, allStyle stays null and the
                    // template palette colour is used.
                    ser.Styles.TryGetValue("series", out var allStyle);
                    // The template palette is indexed cyclically: with five palette colours, part
                    // series 7 takes colour 2.
                    Color colr = GetColor(allStyle?.Color,
                                          allStyle?.BorderColor,
                                          _smc.Template.SeriesColors[i % _smc.Template.SeriesColors.Count]);

                    ResolveSeriesLabel(_smc, ser, i, _smc.SeriesNames);

                    string seriesName = ser.Caption;
                    seriesLabels.Add(seriesName);
                    seriesColors.Add(colr);
                    seriesIndexes.Add(i);
                }
            }
            // The three arrays are parallel and equally long, with one slot per legend entry
            // rather than one per part series.
            _smc.RetrievedLegendColors    = seriesColors.ToArray();
            _smc.RetrievedLegendIndexes   = seriesIndexes.ToArray();
            _smc.RetrievedLegendLabels    = seriesLabels.ToArray();
        }

        /// <summary>
        /// Add dummy series labels if the part series is longer than the labels
        /// list. This happens when there is a variance series
        /// </summary>
        private void AddMissingSeries()
        {
            // Returns without touching the member lists when the names already cover every part
            // series. Otherwise the names are padded with nulls; for example, 2 names and 3 part
            // series gives one trailing null.
            if (_smc.SeriesNames.Count >= Part.Series.Count) { return; }
            string dummy = null;   
            while (_smc.SeriesNames.Count < Part.Series.Count)
            {
                _smc.SeriesNames.Add(dummy);
            }

            // Each pass of the outer loop adds one null-caption placeholder to every list in
            // RetrievedMembers[1]. The loop stops once the first list reaches the part series
            // count, so all lists grow by the same number of entries.
            List<MemberInfoList> rowForZMembersList = _smc.RetrievedMembers[1];
            if (rowForZMembersList.Count > 0)
            {
                while (rowForZMembersList[0].Count < Part.Series.Count)
                {
                    // Add rows for missing Y members (represented by series)
                    for (int i = 0; i < rowForZMembersList.Count; i++)
                    {
                        rowForZMembersList[i].Add(new MemberInfo(null, dummy, 0, MemberDisplayInfo.None, null));
                    }
                }
            }
        }

        /// <summary>
        /// Tries the templates in argument order and returns the first colour one yields, or
        /// Color.Empty when none does.
        /// </summary>
        private Color GetColor(BusinessChartSeries ser, params CustomSeriesTemplate[] styles)
        {
            foreach (var style in styles)
            {
                Color? col = GetNullableColor(ser, style);
                if (col != null)
                {
                    return col.Value;
                }
            }
            return Color.Empty;
        }


        /// <summary>
        /// The template's marker, fill and border colours are passed in an order that depends on
        /// ChartTypeEx: the marker colour leads for Standard, the fill colour otherwise. style must
        /// be non-null.
        /// </summary>
        private Color? GetNullableColor(BusinessChartSeries ser, CustomSeriesTemplate style)
        {
            // line chart uses the marker borders for itself.
            if (ser.ChartTypeEx == SeriesChartTypeEx.Standard)
            {
                return GetNullableColor(style.MarkerColor, style.Color, style.BorderColor);
            }
            else
            {
                return GetNullableColor(style.Color, style.BorderColor, style.MarkerColor);
            }
        }

        private void ResolveSeriesLabel( IDataSourcedObject dataSrc,
                                               BusinessChartSeries ser, 
                                               int seriesIndex, 
                                               IList<string> originalNames,
                                               string labelFormat = null)
        {
            // Resolution order: a caption template with %seriesN% tokens, else the name at
            // seriesIndex, else the default caption. The optional format then wraps whichever
            // wins.
            string label = null;
            if (!string.IsNullOrEmpty(ser.CaptionTemplate))
            {
                string capTemplate = ser.CaptionTemplate;
                // With no names, a single default caption stands in as name 0, so "%series0%"
                // still gets a value.
                if (originalNames.Count == 0)
                {
                    //if we don't have any members to pull out caption, we default to measure name.
                    originalNames = new List<string>() { GetDefaultSeriesCaption(dataSrc) };
                }
                //The label can be based on the series label: "%series0%"
                for (int i = 0; i < originalNames.Count; i++)
                {
                    // Tokens are replaced for every name, not only this series' own, and unmatched
                    // tokens stay as literal text. A null name from AddMissingSeries deletes its
                    // token, since String.Replace removes matches when the new value is null. For
                    // example, "%series0% / %series1%" with names ["North", "South"] gives "North
                    // / South".
                    capTemplate = capTemplate.Replace("%series" + i.ToString() + "%", originalNames[i]);
                }
                label = capTemplate;
            }
            else if (seriesIndex < originalNames.Count)
            {
                label = originalNames[seriesIndex];
            }

            // Reached when there is no template and the index is either past the list or points at
            // a null name.
            if (label == null)
            {
                label = GetDefaultSeriesCaption(dataSrc);
            }

            // labelFormat is a composite format with the resolved label as argument {0}.
            if (labelFormat != null)
            {
                label = String.Format(labelFormat, label);
            }

            ser.Caption = label;
        }

        /// <summary>
        /// Fallback caption for sources other than Range, and for the case where two or more
        /// measures are selected.
        /// </summary>
        private const string defaultLabel = "Series";

        private string GetDefaultSeriesCaption(IDataSourcedObject dataSrc)
        {
            string label;
            // Only Range-sourced objects look up a measure name; every other source type gets the
            // fixed default label.
            if (dataSrc.DataSourceType == DataSourceTypes.Range)
            {
                label = GetDefaultMeasure(dataSrc);
            }
            else
            {
                label = defaultLabel;
            }

            return label;
        }

        private string GetDefaultMeasure(IDataSourcedObject dataSrc)
        {
            string measure = null;
            // First choice is the caption of the chart's Y-axis measure. A MetadataException
            // during the lookup is swallowed and leaves measure null, so the measure selections
            // below are tried.
            if (dataSrc is SmallMultipleChart smallMultipleChart)
            {
                SmallMultipleChartBuilder SMCBuilder = new SmallMultipleChartBuilder(Workbook, smallMultipleChart);
                string msrUname = SMCBuilder.GetMeasure(DataEngine, AxisName.Y);
                if (msrUname != null)
                {
                    try
                    {
                        measure = DataEngine.GetMemberProp(dataSrc.Report.Connection, msrUname, "MEMBER_CAPTION");
                    }
                    catch (MetadataException)
                    {
                    }

                }
            }
            // Cases on the measures dimension selections. One custom selection gives its first
            // member, and one other selection gives its caption. Zero selections, or one that
            // produced null, give the default member's caption, or the default member itself if
            // that lookup throws MetadataException. Two or more selections give "Series".
            if (measure == null)
            {
                //no measure specified on chart, so use the measures selection
                Dimension measuresDim = dataSrc.Report.MeasuresDimension;
                int selectionCount = measuresDim.MemberSelections.Count;
                if (selectionCount == 1)
                {
                    var measSel = measuresDim.MemberSelections[0].Item;
                    if (measSel is CustomSel item)
                    {
                        measure = item.GetMembers().FirstOrDefault();
                    }
                    else
                    {
                        measure = ((OlapObject)(measuresDim.MemberSelections[0].Item)).Caption;
                    }
                }
                if (selectionCount == 0 || (selectionCount == 1 && measure == null))
                {
                    //Default.
                    try
                    {
                        measure = DataEngine.GetMemberProp(dataSrc.Report.Connection, measuresDim.DefaultMember, "MEMBER_CAPTION");
                    }
                    catch (MetadataException)
                    {
                        measure = measuresDim.DefaultMember;
                    }
                }
                else if (selectionCount > 1)
                {
                    //several measures selected, use the generic default
                    measure = defaultLabel;
                }
            }
            return measure;
        }



        /// <summary>
        /// Adds a number of series to a chart part
        /// </summary>
        /// <param name="areaIdx"></param>
        /// <param name="labels"></param>
        /// <param name="page"></param>
        /// <param name="section"></param>
        /// <returns>The series generators that were created.</returns>
        private List<PartSeriesGenerator> PopulateChart(int areaIdx, string[] labels, int page, int section)
        {
            var YIndexToSeriesMap = new Dictionary<int, SmallMultipleChart.IYSmallMultipleSeries>();
            // Walks backwards so RemoveAt(i) shifts only series already visited. Every series of
            // this page and section is removed. Only XYValues series are kept in the map, keyed by
            // the index parsed from their name, and a repeated index makes Dictionary.Add throw.
            for (int i = _smc.Chart.Series.Count - 1 ; i >=0; i--)
            {
                var series = _smc.Chart.Series[i];
                SmallMultipleChart.ParseSeriesName(series.Name, out var seriesPage, out var seriesSection, out var seriesIndex);
                if (seriesPage == page && seriesSection == section)
                {
                    var ySeries = (SmallMultipleChart.IYSmallMultipleSeries)series;
                    if (ySeries.SeriesType == TalmeVio.Model.Charting.SeriesTypes.XYValues)
                        YIndexToSeriesMap.Add(seriesIndex, ySeries);
                    _smc.Chart.Series.RemoveAt(i);
                }
            }

            var pgs = new List<PartSeriesGenerator>();
            // An area with no XYValues series returns no generators. Its other series have already
            // been removed, and nothing replaces them.
            if (YIndexToSeriesMap.Count == 0)
            {
                return pgs;
            }

            int newseriesIndex = 0;
            // One new Y series is made per part series, numbered from 0 within the area. A part
            // with three series gives this area series 0, 1 and 2, each named from page, section
            // and that number.
            foreach (var s in Part.Series)
            {
                PartSeriesGenerator pg = new PartSeriesGenerator(DataEngine, Workbook, Part, s, _smc);
                pgs.Add(pg);

                string seriesName = SmallMultipleChart.GetSeriesName(page, section, newseriesIndex);
                var series = _smc.CreateYSeries(seriesName, newseriesIndex, page, section);
                series.Series.ChartArea = SmallMultipleChart.GetChartAreaName(page, section);
                series.ChartAreaPage = page;
                series.ChartAreaSection = section;
                series.TypeEx = s.ChartTypeEx;

                // The generator fills the new series from the labels and this area's retrieved
                // series map before the series is added to the chart.
                pg.PopulateSeries(labels, YIndexToSeriesMap, series);

                _smc.Chart.Series.Add(series.Series);

                if (areaIdx == 0 && newseriesIndex == 0)
                {
                    // Only the first yseries of the first area can contribute new 
                    // categories
                    _newCategories = pg.GetNewCategories();
                    _addedCalculatedCategories = pg.GetCalculatedCategories();
                }
                ++newseriesIndex;
            }

            return pgs;
        }

        /// <summary>
        /// Replace the category members with the new categories and add the calculated ones
        /// </summary>
        private void UpdateCategories()
        {
            // Order matters: calculated categories are inserted by index into the lists that
            // UpdateNewCategories has just put in place.
            UpdateNewCategories();
            AddCalculatedCategories();
        }


        /// <summary>
        /// Set only by area 0's first generator. It stays null when that area has no XY data, and
        /// UpdateNewCategories then leaves the category members unchanged.
        /// </summary>
        private List<MemberInfoList> _newCategories;

        private void UpdateNewCategories()
        {
            if (_newCategories != null)
            {
                List<MemberInfoList> categoryMemList = _smc.RetrievedMembers[0];
                // Clear and AddRange refill the existing list object in place, so
                // RetrievedMembers[0] keeps the same list instance.
                categoryMemList.Clear();
                categoryMemList.AddRange(_newCategories);
            }
        }

        /// <summary>
        /// Calculated category members reported by the same generator that supplied _newCategories.
        /// </summary>
        private IEnumerable<BusinessChartBuilder.PartSeriesGenerator.CalculatedChartMember> _addedCalculatedCategories;

        private void AddCalculatedCategories()
        {
            if (_addedCalculatedCategories != null)
            {
                List<MemberInfoList> categoryMemList = _smc.RetrievedMembers[0];

                // Each calculated member gets its own MemberInfo in every category list, inserted
                // at its Index or appended. Inserts apply in enumeration order, so later indexes
                // see earlier shifts: [A, B, C] with Total inserted at 1 becomes [A, Total, B, C],
                // and a non-insert Grand then gives [A, Total, B, C, Grand].
                foreach (var member in _addedCalculatedCategories)
                {
                    for (int i = 0; i < categoryMemList.Count; ++i)
                    {
                        MemberInfo mem = new MemberInfo(null, member.Caption, -1, MemberDisplayInfo.None, null, member.Type);
                        if (member.IsInsert)
                        {
                            categoryMemList[i].Insert(member.Index, mem);
                        }
                        else
                        {
                            categoryMemList[i].Add(mem);
                        }
                    }
                }
            }
        }
    }
}
