using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.Resources;
using ReportDefinition = TalmeVio.Data.ReportDefinition;
using Axis = TalmeVio.Model.Charting.Axis;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder : ChartBuilder
    {
        string GetTooltipReplacement(IYSmallMultipleSeries ser, int ptIdx, string tt, string value, string[] numFmts)
        {
            // Expects a placeholder with eight leading characters and one trailing character
            // around a 1-based number; for a nine-character prefix-plus-"1"-plus-suffix string the
            // digits are taken from index 8 up to the last character, and 1 becomes index 0.
            int idx = Convert.ToInt32(value.Substring(8, value.Length - 9), CultureInfo.InvariantCulture) - 1;
            // Index must address an existing tooltip member; out-of-range or zero numbers replace
            // the placeholder with a fixed message instead of throwing.
            if (idx < 0 || idx >= SmallMultipleChart.RetrievedMembers.TooltipMembers.Count)
            {
                return tt.Replace(value, "Invalid tooltip");
            }
            // Both the series tooltip values and the point row may be null, in which case
            // ReplaceValue writes the localized null text; numFmts must have at least as many
            // entries as there are tooltip members.
            return ReplaceValue(tt, value, ser.TooltipValues?[ptIdx]?[idx], numFmts[idx]);
        }

        string ReplaceFormatString(string text, AxisDirection ax, IYSmallMultipleSeries ser)
        {
            // Replace format string if required
            string formatPlaceholder = ax == AxisDirection.X ? "%formatx%" : "%format%";
            // Nothing to do when the placeholder is absent, which avoids looking up the chart area
            // and axis.
            if (!text.Contains(formatPlaceholder)) return text;

            ChartArea ca = Chart.ChartAreas[ser.Series.ChartArea];
            AxisType at = ax == AxisDirection.X ? ser.Series.XAxisType : ser.Series.YAxisType;
            Axis axis = ca.GetAxis(ax, at);

            // Wraps the axis label format in braces so the result parses as an explicit format in
            // ReplaceValue.
            return text.Replace(formatPlaceholder, "{" + axis.LabelStyle.Format + "}");
        }

        void ConvertTooltipMembers(
            ref string yAxisTT,
            ref string y2AxisTT,
            ref string yAxisLabel,
            ref string y2AxisLabel,
            ref string[] categoryCaptions,
            ref string[] seriesCaptions,
            ref string[] formatStrings,
            ref string[] columnCaptions,
            ref string[] rowCaptions)
        {
            // The four inputs are copied into an array, edited in place, and written back to the
            // ref parameters at the end; order is Y tooltip, Y2 tooltip, Y label, Y2 label.
            string[] strings = { yAxisTT, y2AxisTT, yAxisLabel, y2AxisLabel };

            if (SmallMultipleChart.IsXYChart && ContainsAll(strings, "#AXISLABEL"))
            {
                categoryCaptions = GetMemberCaptions(0);
                // If *xlCategory is empty, then remove.
                if (categoryCaptions == null)
                {
                    ReplaceAll(strings, "#AXISLABEL", "");
                }
            }
            if (ContainsAll(strings, "%series%"))
            {
                seriesCaptions = GetMemberCaptions(1);
                // If *xlSeries is empty, then remove.
                if (seriesCaptions == null)
                {
                    ReplaceAll(strings, "%series%", "");
                }
            }
            // Only with a common Y scale are %format% placeholders resolved here; with no
            // per-series formats all four strings fall back to the base axis formats.
            if (ContainsAll(strings, "%format%") && SmallMultipleChart.CommonScaleYAxes)
            {
                formatStrings = GetFormatStrings();
                if (formatStrings == null)
                {
                    // The axes may have different numbers formats once rows and columns highlights are applied.
                    // Set them to the base formats
                    string yAxisFormat = GetAxisNumberFormat(AxisName.Y);
                    string y2AxisFormat = GetAxisNumberFormat(AxisName.Y2);
                    for (int si = 0; si < strings.Length; si++)
                    {
                        // Indexes 1 and 3 are the Y2 strings, so they get the Y2 axis format; an
                        // empty format falls back to the standard numeric "N".
                        string f = si == 1 || si == 3 ? y2AxisFormat : yAxisFormat;
                        if (string.IsNullOrEmpty(f)) f = "N";
                        strings[si] = strings[si].Replace("%format%", "{" + f + "}");
                    }
                }
            }
            if (ContainsAll(strings, "%formatx%") && SmallMultipleChart.CommonScaleXAxes)
            {
                if (SmallMultipleChart.IsXYChart)
                {
                    string xAxisFormat = GetAxisNumberFormat(AxisName.X);
                    if (string.IsNullOrEmpty(xAxisFormat)) xAxisFormat = "N";
                    ReplaceAll(strings, "%formatx%", "{" + xAxisFormat + "}");
                }
                else
                {
                    // Category charts have no numeric X value, so the X format placeholder is
                    // dropped.
                    ReplaceAll(strings, "%formatx%", "");
                }
            }

            if (ContainsAll(strings, "%column%"))
            {
                columnCaptions = GetMemberCaptions(2);
                if (columnCaptions == null)
                {
                    ReplaceAll(strings, "%column%", "");
                }
            }
            if (ContainsAll(strings, "%row%"))
            {
                rowCaptions = GetMemberCaptions(3);
                if (rowCaptions == null)
                {
                    ReplaceAll(strings, "%row%", "");
                }
            }
            // Write back in the same order the array was built.
            yAxisTT = strings[0];
            y2AxisTT = strings[1];
            yAxisLabel = strings[2];
            y2AxisLabel = strings[3];
        }

        void ReplaceAll(string[] strings, string find, string replace)
        {
            for (int i = 0; i < strings.Length; i++)
            {
                strings[i] = strings[i].Replace(find, replace);
            }
        }

        /// <summary>
        /// Despite the name this returns true when any string contains the text, so a placeholder
        /// in just one of the four strings triggers the lookup.
        /// </summary>
        bool ContainsAll(string[] strings, string find)
        {
            for (int i = 0; i < strings.Length; i++)
            {
                if (strings[i].Contains(find)) return true;
            }
            return false;
        }

        string ReplaceValue(string tt, string find, double? val, string defaultFormatString = null)
        {
            return ReplaceValue(tt, find, val, Workbook.CurrentCulture, defaultFormatString);
        }

        public static string ReplaceValue(string tt, string find, double? val, CultureInfo culture, string defaultFormatString = null)
        {
            string format = GetFormatString(tt, find);
            // An explicit {format} after the placeholder wins over the default; the braces are
            // removed to get a .NET format string.
            string valFormat = string.IsNullOrEmpty(format) ? defaultFormatString : format.Substring(1, format.Length - 2);
            string newValue;
            if (val == null)
            {
                newValue = TextResources.GetString("null");
            }
            else if (string.IsNullOrEmpty(valFormat))
            {
                newValue = val.Value.ToString(culture);
            }
            else
            {
                newValue = val.Value.ToString(valFormat, culture);
            }

            // Removes the placeholder together with its braced format so no "{...}" text is left
            // in the output; only the first occurrence's format is used, but every matching
            // occurrence is replaced.
            return tt.Replace(find + format, newValue);
        }

        public static string FixPointToolTip(string tt, int categoryIndex, double[] ys, double x, RetrievedMembersList members, CultureInfo culture)
        {
            tt = ReplaceValue(tt, "#VALX", x, culture);
            // Replace #VALX before #VAL, otherwise #VAL would match the start of #VALX and leave a
            // stray "X". An empty ys array is treated like null.
            tt = ReplaceValue(tt, "#VAL", ys?.Length == 0 ? null : ys?[0], culture);

            // Special case for #AXISLABEL
            if (tt.Contains("#AXISLABEL"))
            {
                string[] captions = GetMemberCaptions(members, 0);
                // Captions can be shorter than the category count; then #AXISLABEL is left in the
                // text rather than indexing past the end.
                if (captions != null && categoryIndex < captions.Length)
                {
                    tt = tt.Replace("#AXISLABEL", captions[categoryIndex]);
                }
            }

            return tt;
        }

        /// <summary>
        /// Get a list of number formats to use for each data point.
        /// </summary>
        /// <returns></returns>
        string[] GetFormatStrings()
        {
            // One MemberInfo array per series position, each holding that position's member on
            // every series level.
            MemberInfo[][] memberInfos = GetMemberInfos(1);
            if (memberInfos == null)
            {
                return null;
            }

            string[] numberFormats = new string[memberInfos.Length];

            if (Workbook.GetFormatSheet() == null)
            {
                // With no format sheet every entry stays null, meaning the default formatting is
                // used.
                return numberFormats;
            }

            string baseFormat = Workbook.GridFormats.GetCellFormatRange(GridFormatType.Data).NumberFormat;
            for (int i = 0; i < numberFormats.Length; i++)
            {
                numberFormats[i] = baseFormat;
            }

            foreach (GridSliceHighlight oHighlight in Workbook.GridFormats.GridSliceHighlights)
            {
                bool applies = true;

                if (!string.IsNullOrEmpty(oHighlight.GridName))
                {
                    bool bHasWildcard = false;
                    string sGridPattern = WildcardHelper.GetRegExWithEscapedSquareBrackets(oHighlight.GridName, out bHasWildcard);

                    if (bHasWildcard)
                    {
                        Regex regex = new Regex(sGridPattern, RegexOptions.IgnoreCase);
                        // Wildcard grid names are matched as a case-insensitive regular expression
                        // against the chart title; plain names need an exact case-insensitive
                        // match and a non-empty title.
                        applies = regex.IsMatch(SmallMultipleChart.Title);
                    }
                    else
                    {
                        applies = !string.IsNullOrEmpty(SmallMultipleChart.Title) && SmallMultipleChart.Title.ToLower() == oHighlight.GridName.ToLower();
                    }
                }

                // Highlights only apply to Small Multiple Charts if they are applied to the columns.
                if (applies)
                {
                    applies = FormatApplies(oHighlight);
                }

                if (applies)
                {
                    string range = null;
                    // Find number formats to overwrite defaults
                    for (int i = 0; i < memberInfos.Length; i++)
                    {
                        // if matched highlight definition
                        if (oHighlight.MemberList != null && oHighlight.MemberList.Any())
                        {
                            // A series picks up the highlight when any of its members matches by
                            // caption or unique name.
                            if (memberInfos[i].Any(mi => MemberInfoMatches(mi, oHighlight)))
                            {
                                if (range == null)
                                {
                                    // The highlight's format is read once and reused for every
                                    // matching series.
                                    range = oHighlight.DataFormat.NumberFormat;
                                }
                                // "General" and empty formats never overwrite the base format.
                                if (!string.IsNullOrEmpty(range) && range != "General")
                                {
                                    numberFormats[i] = range;
                                }
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < numberFormats.Length; i++)
            {
                // Null tells ReplaceValue to use plain ToString; other formats are converted from
                // Excel syntax and wrapped in braces like axis formats.
                if (string.IsNullOrEmpty(numberFormats[i]) || numberFormats[i] == "General")
                {
                    numberFormats[i] = null;
                }
                else
                {
                    numberFormats[i] = "{" + NumberFormatConvertor.ConvertExcelFormatStringToDotNet(numberFormats[i], Workbook.CurrentCulture) + "}";
                }
            }

            return numberFormats;
        }

        bool MemberInfoMatches(MemberInfo memberInfo, GridSliceHighlight highlight)
        {
            // Match by name
            if (highlight.MemberList.Contains(memberInfo.Caption, StringComparer.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // Match by unique name
            if (highlight.MemberList.Contains(memberInfo.UniqueName, StringComparer.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        bool FormatApplies(GridSliceHighlight oHighlight)
        {
            if (SmallMultipleChart.Report != null)
            {
                ReportDefinition.Dimension hierarchy = GetFirstHierarchy(oHighlight.DimensionList);
                // With a report definition, only highlights whose first hierarchy sits on the
                // columns axis apply.
                return hierarchy != null && hierarchy.Dimensions.Axis.ID == ReportDefinition.Axes.Columns;
            }

            // Without a report definition the first dimension entry must literally be "Column",
            // compared case-insensitively.
            return oHighlight.DimensionList.Count > 0 && string.Equals(oHighlight.DimensionList[0], "Column", StringComparison.CurrentCultureIgnoreCase);
        }

        ReportDefinition.Dimension GetFirstHierarchy(List<string> enteredHierarchyNames)
        {
            if (enteredHierarchyNames == null || !enteredHierarchyNames.Any()) { return null; }

            string enteredName = enteredHierarchyNames[0];

            ReportDefinition.Dimension hierarchy;
            // Try to match the Entered Name to the Cube Hierarchy Unique Name.
            if (SmallMultipleChart.Report.TryFindDimension(enteredName, out hierarchy)) { return hierarchy; }

            // Ok try and match the entered name against the caption instead, cannot use the TryFindHierarchy as the caption is not unique causing an exception.
            if (SmallMultipleChart.Report.TryFindDimension(d => d.Caption.Equals(enteredName, StringComparison.CurrentCultureIgnoreCase), out hierarchy)) { return hierarchy; }

            // None found return null.
            return null;
        }

        string[] GetMemberCaptions(int retMemberIndex)
        {
            return GetMemberCaptions(SmallMultipleChart.RetrievedMembers, retMemberIndex);
        }

        private static string[] GetMemberCaptions(RetrievedMembersList members, int retMemberIndex)
        {

            // Returns null when the retrieved member slot is empty, which callers use to strip the
            // placeholder.
            if (members[retMemberIndex] == null ||
                members[retMemberIndex].Count == 0 ||
                members[retMemberIndex][0].Count == 0)
            {
                return null;
            }

            // The first level fixes the caption count; every other level must have at least that
            // many members.
            string[] captions = new string[members[retMemberIndex][0].Count];

            string seperator = "";

            for (int membersI = 0; membersI < members[retMemberIndex].Count; membersI++)
            {
                for (int i = 0; i < captions.Length; i++)
                {
                    // Captions from every level are joined with ", ", e.g. "2023" and "Q1" give
                    // "2023, Q1".
                    captions[i] += seperator + members[retMemberIndex][membersI][i].Caption;
                }
                seperator = ", ";
            }

            return captions;
        }

        private MemberInfo[][] GetMemberInfos(int retMemberIndex)
        {
            return GetMemberInfos(SmallMultipleChart.RetrievedMembers, retMemberIndex);
        }

        private static MemberInfo[][] GetMemberInfos(RetrievedMembersList members, int retMemberIndex)
        {

            if (members[retMemberIndex] == null ||
                members[retMemberIndex].Count == 0 ||
                members[retMemberIndex][0].Count == 0)
            {
                return null;
            }

            // Transposes levels by position: memberInfos[position][level].
            MemberInfo[][] memberInfos = new MemberInfo[members[retMemberIndex][0].Count][];

            for (int membersI = 0; membersI < members[retMemberIndex].Count; membersI++)
            {
                for (int i = 0; i < memberInfos.Length; i++)
                {
                    if (membersI == 0)
                    {
                        // Inner arrays are allocated on the first level pass so later levels can
                        // fill them.
                        memberInfos[i] = new MemberInfo[members[retMemberIndex].Count];
                    }
                    memberInfos[i][membersI] = members[retMemberIndex][membersI][i];
                }
            }

            return memberInfos;
        }

        public static string UnconvertToolTip(string tt)
        {
            if (tt.IsNullOrEmpty()) { return tt; }
            // Reverses ConvertToolTip; #VALX must be handled before #VAL for the same prefix
            // reason.
            var unconvertedUe = tt
                .Replace("#VALX", "%valuex%")
                .Replace("#VAL", "%value%")
                .Replace("#AXISLABEL", "%category%")
            ;
            return unconvertedUe;
        }

        static private string ConvertToolTip(string tt)
        {
            if (string.IsNullOrEmpty(tt))
            {
                return tt;
            }

            string ttConvert = tt;

            // %valuex% contains %value% only after "x" is removed, but %value% matches the start
            // of "%valuex%" only if followed by "%"; the order keeps %value% from being consumed
            // inside %valuex%.
            ttConvert = ConvertToolTipValue(ttConvert, "%value%", "#VAL", "%format%");
            ttConvert = ConvertToolTipValue(ttConvert, "%valuex%", "#VALX", "%formatx%");
            ttConvert = ConvertToolTipValue(ttConvert, "%color%", "%color%", "%format%");
            ttConvert = ConvertToolTipValue(ttConvert, "%size%", "%size%", "%format%");

            ttConvert = ttConvert.Replace("%category%", "#AXISLABEL");

            return ttConvert;
        }

        static private string ConvertToolTipValue(string tt, string find, string replace, string numberFormatPlaceholder)
        {
            int start = tt.IndexOf(find);
            if (start == -1)
            {
                return tt;
            }

            // A placeholder without its own {format} gets the matching format placeholder
            // appended; only the first occurrence is converted.
            if (tt.Length <= start + find.Length || tt[start + find.Length] != '{')
            {
                replace = replace + numberFormatPlaceholder;
            }

            return tt.Substring(0, start) + replace + tt.Substring(start + find.Length);
        }

        static string GetFormatString(string tt, string find)
        {
            int start = tt.IndexOf(find);
            if (start == -1)
            {
                return null;
            }

            if (tt.Length > start + find.Length && tt[start + find.Length] == '{')
            {
                int end = tt.IndexOf('}', start + find.Length);
                if (end != -1)
                {
                    // Length includes both braces, e.g. "#VAL{N2} x" with find "#VAL" returns
                    // "{N2}", which ReplaceValue strips back to "N2".
                    return tt.Substring(start + find.Length, end - (start + find.Length - 1));
                }
            }

            return null;
        }

        protected virtual TrendlineCalculator CreateTrendlineCalculator() =>
          new TrendlineCalculator(TrendlineCalcSheet);

        void AddTrendlines()
        {
            // add comparison lines if enabled - user not able to disable so don't check collections
            if (SmallMultipleChart.IsShowingSeriesOnAllAreas)
            {
                // Comparison lines are added only for line and bar templates.
                if (SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type == SeriesChartType.Line ||
                    SmallMultipleChart.Template.ChartArea.AxisY.SeriesTemplate.Type == SeriesChartType.Bar)
                {
                    AddComparisonSeries();
                }
            }

            // add trendlines if any
            if (SmallMultipleChart.Trendlines.Count == 0 || Chart.IsPie) { return; }

            TrendlineCalculator calculator = CreateTrendlineCalculator();
            calculator.UseEvaluateToCalculate = UseEvaluateToCalculate;

            foreach (Trendline trendline in SmallMultipleChart.Trendlines)
            {
                if (trendline.Type == Trendline.TrendlineTypes.MovingAverage)
                {
                    this.PlotTrendLine<Dictionary<string, Tuple<double[], double[]>>>(
                        trendline, calculator.CalculateMovingAverage, PlotTrendLine);
                }
                else
                {
                    this.PlotTrendLine<Dictionary<string, double[]>>(trendline, calculator.Calculate, PlotTrendLine);
                }
            }
        }

        void AddComparisonSeries()
        {
            // use the first (non-comparison) series in chart to retrieve the chart areas we need to display comparison lines on
            IYSmallMultipleSeries firstSeries = Chart.Series.OfType<IYSmallMultipleSeries>().FirstOrDefault(x => x.SeriesType == SeriesTypes.Data);
            // No Y series means no chart areas to compare against.
            if (firstSeries == null) { return; }
            SeriesChartType chartType = firstSeries.Series.ChartType;
            CustomSeriesTemplate ct = new CustomSeriesTemplate
            {
                ChartType = chartType,
                Color = System.Drawing.Color.LightGray,
                LineBorderWidth = 1,
                BorderWidth = 1
            };

            // create a list of all the chart area names and their corresponding page and section indexes
            List<Tuple<string, int, int>> chartAreas = Chart.ChartAreas.Select(ca =>
            {
                Model.SmallMultipleChart.ParseChartAreaName(ca.Name, out int p, out int s);
                return Tuple.Create(ca.Name, p, s);
            }).ToList();

            // Comparison lines are plotted against category captions, so without categories
            // nothing is drawn.
            if (!TryGetCategories(out string[] categories)) { return; }

            // Cycle through all the series on the chart
            for (int chartSeriesIdx = 0; chartSeriesIdx < Chart.Series.Count; chartSeriesIdx++)
            {
                Series series = Chart.Series[chartSeriesIdx];

                // only generate comparison lines using data points from the first series of any type at a time
                if (!(series is IAutoScaleSeries thisSeries && thisSeries.SeriesType == SeriesTypes.Data)) { continue; }

                // determine the page and section index for the series we are using
                Model.SmallMultipleChart.ParseSeriesName(series.Name, out int page, out int section, out int seriesIndex);

                // get the name of the chart area that this series belongs to
                string thisSeriesChartAreaName = Model.SmallMultipleChart.GetChartAreaName(page, section);

                // get the data points of the series that the comparison lines will be based on
                double[] thisSeriesYValues = TransformNullsAndErrors(thisSeries.YValues, SmallMultipleChart.BlankValueHandling);

                // generate a comparison line for each chart area for the current series, but skip the chart area of the current series
                foreach (Tuple<string, int, int> thisChartArea in chartAreas)
                {
                    // A series gets a grey copy on every chart area except its own.
                    if (thisChartArea.Item1 != thisSeriesChartAreaName)
                    {
                        // generate the comparison line
                        string comparisonName = Model.SmallMultipleChart.GetComparisonName(thisChartArea.Item2, thisChartArea.Item3, page, section, seriesIndex);
                        IYSmallMultipleSeries yComparison = CreateComparisonLine(comparisonName, page, section);

                        // plot the comparison line
                        PlotComparison(ct, yComparison, thisChartArea.Item1, categories, thisSeriesYValues);
                    }
                }

                // move on to the current position of the series just used
                while (chartSeriesIdx < Chart.Series.Count && Chart.Series[chartSeriesIdx].Name != series.Name)
                {
                    chartSeriesIdx++;
                }
            }
        }

        /// <summary>
        /// Plot a trendline. Does nothing if there are no chart areas to plot on, or if there were insufficient values
        /// to calculate a trendline.
        /// </summary>
        /// <typeparam name="T">Type of data for the coordinates / coefficients to plot with.</typeparam>
        /// <param name="trendline">Trendline defintion.</param>
        /// <param name="calculate">Function to calculate a trendline for (animation frame, chart area name, series).
        /// Returns null if there is insufficient data for the trendline - note that this is different to an empty dictionary,
        /// which there is sufficient data for the trendline, just not for any chart areas.</param>
        /// <param name="plot">Plot actions (trendline, animation frame, type of coordinates / coefficients dictionary).</param>
        void PlotTrendLine<T>(Trendline trendline, Func<SmallMultipleChart, Trendline, int?, T> calculate, Action<Trendline, int?, T> plot)
        {
            // calculate the trendline and plot it if there was enough data to calculate it
            T areaToPoints = calculate(SmallMultipleChart, trendline, null);
            // FoundSeries is set by the calculator; when false the trendline is plotted for no
            // frame at all.
            if (trendline.FoundSeries)
            {
                // plot the most recent trendline before the animation for the current page
                plot(trendline, null, areaToPoints);

                // and then also plot all trendlines that enter the animation channel
                if (Model.SmallMultipleChart.AxisDefined(SmallMultipleChart.AnimationAxis))
                {
                    int numAnimationFrames = GetAnimationFrameCount();
                    for (int frameIdx = 0; frameIdx < numAnimationFrames; frameIdx++)
                    {
                        // Each frame is recalculated and added to the series created by the
                        // non-animated pass, so that pass must run first.
                        areaToPoints = calculate(SmallMultipleChart, trendline, frameIdx);
                        plot(trendline, frameIdx, areaToPoints);
                    }
                }
            }
        }

        /// <summary>
        /// Get the number of animation frames.
        /// </summary>
        /// <returns>The number of animation frames in animation channel.</returns>
        int GetAnimationFrameCount()
        {
            // Slot 4 holds animation members; no members means zero frames.
            return SmallMultipleChart.RetrievedMembers[4].FirstOrDefault()?.Count ?? 0;
        }

        /// <summary>
        /// Get a list of all the categories.
        /// </summary>
        /// <param name="categories">List of categories.</param>
        bool TryGetCategories(out string[] categories)
        {
            var categoryMembers = SmallMultipleChart.RetrievedMembers[0];
            if (categoryMembers == null || categoryMembers.Count == 0)
            {
                categories = null;
                return false;
            }

            // Like GetMemberCaptions, joins each category's captions across levels with ", ".
            categories = new string[categoryMembers[0].Count];
            for (int c = 0; c < categories.Length; c++)
            {
                var s = "";
                var separator = "";
                for (int i = 0; i < categoryMembers.Count; i++)
                {
                    s += separator + categoryMembers[i][c].Caption;
                    separator = ", ";
                }
                categories[c] = s;
            }
            return true;
        }

        /// <summary>
        /// Create a comparison line series.
        /// <para>
        /// Used when trendline should appear on all chart areas even when it is created on one page/section.
        /// </para>
        /// </summary>
        /// <param name="comparisonName">Name of comparison.</param>
        /// <param name="page">X page.</param>
        /// <param name="section">Y section.</param>
        /// <returns>The new comparison series.</returns>
        IYSmallMultipleSeries CreateComparisonLine(string comparisonName, int page, int section) =>
            SmallMultipleChart.CreateYComparison(comparisonName, page, section);

        /// <summary>
        /// Create a new trendline series that has not animation frames.
        /// </summary>
        /// <param name="trendline">Trendline settings.</param>
        /// <param name="page">Page number.</param>
        /// <param name="section">Section number.</param>
        /// <returns>The newly generated series.</returns>
        IYSmallMultipleSeries CreateTrendline(Trendline trendline, int page, int section)
        {
            string seriesName = Model.SmallMultipleChart.GetTrendlineName(page, section, trendline.Guid);
            return CreateTrendline(seriesName, page, section);
        }

        /// <summary>
        /// Create a new trendline series with its name.
        /// </summary>
        /// <remarks>
        /// Used to restore animation frames that are already in the chart.
        /// </remarks>
        /// <param name="trendlineName">Name of the trendline.</param>
        /// <param name="page">X page.</param>
        /// <param name="section">Y section</param>
        /// <returns>The newly created trendline series.</returns>
        IYSmallMultipleSeries CreateTrendline(string trendlineName, int page, int section)
        {
            if (SmallMultipleChart.IsXYChart)
            {
                return SmallMultipleChart.CreateXYTrendline(trendlineName, page, section);
            }
            return SmallMultipleChart.CreateYTrendline(trendlineName, page, section);
        }

        IYSmallMultipleSeries GetTrendline(Trendline trendline, int page, int section)
        {
            string seriesName = Model.SmallMultipleChart.GetTrendlineName(page, section, trendline.Guid);
            // Only valid after CreateTrendline made a series with the same name, i.e. during
            // animation frames.
            return (IYSmallMultipleSeries)SmallMultipleChart.Chart.Series[seriesName];
        }

        /// <summary>
        /// Plot a trendline using coordinates.
        /// <para>
        /// The coordinates of the trendline can (but not always) be generated from the coefficients.
        /// </para>
        /// </summary>
        /// <param name="trendline">Trendline to plot.</param>
        /// <param name="animationFrame">Which frame to add the trendline to if in an animation.</param>
        /// <param name="areaToCoords">Dictionary of coordinates for each chart area.</param>
        void PlotTrendLine(Trendline trendline, int? animationFrame, Dictionary<string, Tuple<double[], double[]>> areaToCoords)
        {
            // An empty dictionary means enough data overall but none for any chart area.
            if (Chart.ChartAreas.Count == 0 || areaToCoords.Count == 0) { return; }
            bool animating = animationFrame.HasValue;

            IEnumerable categories;
            string[] flattenedStr = null;
            if (SmallMultipleChart.IsXYChart)
            {
                categories = null;
            }
            else
            {
                if (!TryGetCategories(out flattenedStr)) { return; }
                categories = flattenedStr;
            }

            // plot trendline if possible
            foreach (KeyValuePair<string, Tuple<double[], double[]>> kvp in areaToCoords)
            {
                if (kvp.Value == null) { continue; }

                // get page and section index from chart area name
                Model.SmallMultipleChart.ParseChartAreaName(kvp.Key, out int page, out int section);

                // validate coordinates
                if (ValidateCoords(trendline, kvp.Value))
                {
                    // create a trendline or get the pre-existing one if plotting on animation frame
                    IYSmallMultipleSeries ser = animating ?
                      GetTrendline(trendline, page, section) : CreateTrendline(trendline, page, section);

                    double[] ys;
                    if (SmallMultipleChart.IsXYChart)
                    {
                        ys = kvp.Value.Item1;
                        // For XY charts Item2 holds the X values of this area, replacing the
                        // shared categories.
                        categories = kvp.Value.Item2;
                    }
                    else
                    {
                        ys = kvp.Value.Item1;
                        // categories already determined
                    }

                    if (animating)
                    {
                        AddAnimationFrame(ser, animationFrame.Value, categories, ys);
                    }
                    else
                    {
                        PlotTrendline(trendline, ser, kvp.Key, categories, ys);
                    }
                }
            }
        }

        /// <summary>
        /// Plot a trendline using equation coefficients.
        /// </summary>
        /// <param name="trendline">Trendline to plot.</param>
        /// <param name="animationFrame">Which frame to add the trendline to if in an animation.</param>
        /// <param name="areaToCoeffs">Dictionary of coefficients for each chart area.</param>
        void PlotTrendLine(Trendline trendline, int? animationFrame, Dictionary<string, double[]> areaToCoeffs)
        {
            if (Chart.ChartAreas.Count == 0 || areaToCoeffs.Count == 0) { return; }
            bool animating = animationFrame.HasValue;

            // you can grab the axis for the first chart area because all areas have the same size (and spacing) of positions
            ChartArea area = Chart.ChartAreas[0];

            IEnumerable categories;
            double[] xs = null;
            string[] flattenedStr = null;
            if (SmallMultipleChart.IsXYChart)
            {
                // generate sample points for the line to plot using range of X axis
                // get axis min and max
                xs = new double[XYChartTrendlinePoints];
                double axisMin = area.AxisX.Minimum;
                // Spreads the sample points evenly, e.g. axis 0 to 10 with 11 points gives a step
                // of 1. At least two points are needed to avoid dividing by zero.
                double step = (area.AxisX.Maximum - axisMin) / (XYChartTrendlinePoints - 1);
                double x = axisMin;
                for (int i = 0; i < XYChartTrendlinePoints; i++)
                {
                    xs[i] = x;
                    x += step;
                }
                categories = xs;
            }
            else
            {
                if (!TryGetCategories(out flattenedStr)) { return; }
                categories = flattenedStr;
            }

            // plot trendline if possible
            foreach (KeyValuePair<string, double[]> kvp in areaToCoeffs)
            {
                if (kvp.Value == null) { continue; }

                // get page and section index from chart area name
                Model.SmallMultipleChart.ParseChartAreaName(kvp.Key, out int page, out int section);

                // validate coefficients
                if (ValidateCoeffs(trendline, kvp.Value))
                {
                    // create a trendline or get the pre-existing one if plotting on animation frame
                    IYSmallMultipleSeries ser = animating ?
                      GetTrendline(trendline, page, section) : CreateTrendline(trendline, page, section);

                    double[] ys;
                    if (SmallMultipleChart.IsXYChart)
                    {
                        ys = new double[xs.Length];
                        for (int i = 0; i < xs.Length; i++)
                        {
                            ys[i] = CalcTrendlineValue(trendline, kvp.Value, xs[i]);
                        }
                    }
                    else
                    {
                        ys = new double[flattenedStr.Length];
                        for (int c = 0; c < flattenedStr.Length; c++)
                        {
                            // Category trendlines use the category index as x, so 0, 1, 2 and so
                            // on.
                            ys[c] = CalcTrendlineValue(trendline, kvp.Value, c);
                        }
                    }

                    if (animating)
                    {
                        AddAnimationFrame(ser, animationFrame.Value, categories, ys);
                    }
                    else
                    {
                        PlotTrendline(trendline, ser, kvp.Key, categories, ys);
                    }
                }
            }
        }

        void PlotTrendline(Trendline trendline, IYSmallMultipleSeries ser, string areaName, IEnumerable xs, double[] ys)
        {
            ser.YValues = ToNullable(ys);
            if (ser is IXYSmallMultipleSeries ixy)
            {
                // XY series need XValues, so xs must be a double array there.
                ixy.XValues = ToNullable((double[])xs);
            }
            ser.Series.ChartArea = areaName;
            ser.Series.Points.DataBindXY(xs, ys);

            CopySettings(trendline, ser);

            // Series drawn later appear on top, so OnTop appends and otherwise inserts at the
            // front.
            if (trendline.OnTop)
            {
                Chart.Series.Add(ser.Series);
            }
            else
            {
                Chart.Series.Insert(0, ser.Series);
            }
        }
    }
}
