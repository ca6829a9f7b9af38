/*
 * Applies a workbook's business rules to a small-multiple chart by recolouring whole series or
 * single data points. Format refreshes the rule manager's member checks and then works through the
 * axes in the order 3, 2, 1, 0. For each axis it finds the rules for that axis's hierarchy and
 * turns each rule into a series template. It then finds the positions of the members that fall
 * inside the rule's scope and copies the template onto the matching series, or onto individual
 * points for axis 0. Business charts skip axis 1 in that pass. For the value-and-forecast type
 * they style points instead, split at the first forecast member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.Charting;

namespace TalmeVio.View.Charting
{
    internal partial class BusinessChartFormatter
    {
        /// <summary>
        /// All three are set once by the constructor and read by every formatting step; the
        /// formatter keeps no other state between calls.
        /// </summary>
        private DataEngine _de;
        private Workbook _workbook;
        private SmallMultipleChart _smc;

        private bool IsBusinessChart => _smc.CustomChartType == SmallMultipleChart.CustomChartTypes.Business;
        /// <summary>
        /// Only the first business chart part is consulted, so its chart type decides every
        /// business-chart branch below.
        /// </summary>
        private BusinessChartPart Part => _smc.BusinessChart.Parts[0];

        public BusinessChartFormatter(DataEngine de, Workbook workbook, SmallMultipleChart smc)
        {
            _de = de;
            _workbook = workbook;
            _smc = smc;
        }

        /// <summary>
        /// Member checks run before any rule lookup so that scopes can be tested against the
        /// members this chart actually retrieved.
        /// </summary>
        internal void Format()
        {
            _workbook.BusinessRuleManager.CheckMembers(_de, _smc.Report.Connection, _smc.RetrievedMembers);
            FormatSmallMultipleChart();
        }

        private void FormatSmallMultipleChart()
        {
            // Axis 0 is handled last, so its point-level overrides are copied after any
            // series-level settings from axes 3, 2 and 1.
            List<int> axes = new List<int> { 3, 2, 1, 0 };
            // Business charts style axis 1 through FormatSmallMultipleBusinessChart instead, and
            // only for the value-and-forecast type.
            if (IsBusinessChart)
                axes.Remove(1);

            // Point overrides are reset first, so a rule that no longer matches leaves no styling
            // behind from an earlier run.
            FormatSmallMultipleAreas();
            foreach (int axis in axes)
                FormatSmallMultipleAreas(axis);
            if (IsBusinessChart)
                FormatSmallMultipleBusinessChart();
        }

        /// <summary>
        /// Clears the point overrides left by an earlier formatting, so the rules start from the
        /// series' own settings.
        /// </summary>
        private void FormatSmallMultipleAreas()
        {
            foreach (var yser in SmallMultipleStandardSeries)
                yser.Series.HasPointOverrides = false;
        }

        private void FormatSmallMultipleAreas(int axis)
        {
            IEnumerable<IRule> rules = FindRules(axis);
            // A null result means the axis retrieved no member list, so there is no hierarchy to
            // look rules up for.
            if (rules == null)                
                return;
            foreach (IRule rule in rules)
                FormatSmallMultipleAreas(axis, rule);
        }

        /// <summary>
        /// Styles one rule on one axis: it returns without changes when the rule gives no template
        /// or no member on the axis falls inside its scope.
        /// </summary>
        private void FormatSmallMultipleAreas(int axis, IRule rule)
        {
            CustomSeriesTemplate serTemplate = GetSeriesTemplateForRule(axis, rule);
            if (serTemplate == null) return;            

            List<int> positions = FindPositions(axis, rule.Scope);
            if (positions.Count == 0) return;

            var action = rule.Action as IPredicateFormattingRuleAction;
            // A predicate action receives the axis members and matched positions and can veto the
            // whole rule by returning false.
            if (action != null && !action.Apply(GetMembers(axis), positions)) return;

            ChartBuilder cb = new ChartBuilder();
            bool isThird = axis == 3;
            bool isBar = axis == 2;
            bool isCol = axis == 1;
            bool isPlot = axis == 0;

            foreach (var yser in SmallMultipleStandardSeries)
            {
                Series ser = yser.Series;
                if (isPlot)
                {
                    FormatPoints(cb, yser, ser, serTemplate, positions);
                }
                else
                {
                    int colIndex;
                    int rowIndex;
                    int bIndex;
                    SmallMultipleChart.ParseSeriesName(ser.Name, out colIndex, out rowIndex, out bIndex);
                    // The series name encodes a row, column and third index; axis 3 matches on the
                    // row, axis 2 on the column and axis 1 on the third index. For example,
                    // positions [2] on axis 2 restyle every series whose column index is 2.
                    if ((isThird && positions.Contains(rowIndex)) || (isBar && positions.Contains(colIndex)) || (isCol && positions.Contains(bIndex)))
                    {
                        cb.CopySettingsForSeriesType(_smc.Template, serTemplate, yser, ser);
                    }
                }
            }
        }

        /// <summary>
        /// Only data series take part, so other series kinds are never restyled.
        /// </summary>
        private IEnumerable<SmallMultipleChart.IYSmallMultipleSeries> SmallMultipleStandardSeries => _smc.Chart.Series.Cast<SmallMultipleChart.IYSmallMultipleSeries>().Where(s=>s.SeriesType == SeriesTypes.Data);

        /// <summary>
        /// Each position is used directly as a point index, so positions must be smaller than the
        /// series' point count.
        /// </summary>
        private void FormatPoints(ChartBuilder cb, SmallMultipleChart.IYSmallMultipleSeries yseries, Series ser, CustomSeriesTemplate serTemplate, IEnumerable<int> positions)
        {                        
            foreach (int pos in positions)            
                cb.CopySettingsForSeriesType(_smc.Template, serTemplate, yseries, ser.Points[pos]);

            // Flags the series so its per-point settings are used; FormatSmallMultipleAreas()
            // clears this flag at the start of the next run.
            ser.HasPointOverrides = true;
        }

        /// <summary>
        /// Only rules with an IBCS formatting action yield a template; for any other action the
        /// method returns null and the rule is skipped. A FutureMonth rule is first resolved per
        /// axis to FutureMonth or PastYear.
        /// </summary>
        private CustomSeriesTemplate GetSeriesTemplateForRule(int axis, IRule rule)
        {
            IIbcsFormattingRuleAction action = rule.Action as IIbcsFormattingRuleAction;
            if (action != null)
            {
                RuleTypes type = rule.Type;
                if (type == RuleTypes.FutureMonth)
                    type = GetFutureMonthIbcsType(axis);
                return GetSeriesTemplateForRule(type);
            }
            return null;
        }

        private CustomSeriesTemplate GetSeriesTemplateForRule(RuleTypes ruleType)
        {
            switch (ruleType)
            {
                case RuleTypes.Forecast:
                    // Forecast needs no workbook lookup and only lightens the existing series
                    // colours.
                    return new CustomSeriesTemplate { LightnessAdjustment = ChartBuilder.LightnessAdjustmentLight };
                case RuleTypes.Current:
                case RuleTypes.PastYear:
                case RuleTypes.FutureMonth:
                    string ruleName = RuleManager.GetRuleTypeName(ruleType);
                    // A grid slice highlight that best matches the chart title and the rule's type
                    // name takes priority over the built-in IBCS style.
                    GridSliceHighlight gsh = _workbook.GridFormats.GetSliceHighlightBestMatch(_smc.Title, "Business Rule", ruleName);

                    if (gsh != null)
                    {
                        CustomSeriesTemplate template = new CustomSeriesTemplate();
                        ChartRenderer.CopySettings(gsh.DataFormat, template);
                        return template;
                    }
                    else
                    {
                        return ChartController.GetSeriesTemplateForIbcsType(GetIbcsNameForRule(ruleType));
                    }
            }
            // Rule types that are not listed produce no template, so their rules leave the chart
            // unchanged.
            return null;
        }

        private string GetIbcsNameForRule(RuleTypes ruleType)
        {
            switch (ruleType)
            {
                case RuleTypes.Current:
                    return "Solid";
                case RuleTypes.FutureMonth:
                    return "Outlined";
                case RuleTypes.PastYear:
                    return "Hatched";
            }
            // Used only for Current, FutureMonth and PastYear, so the "None" fallback is not
            // reached from GetSeriesTemplateForRule.
            return "None";
        }

        private RuleTypes GetFutureMonthIbcsType(int axis)
        {
            // Defaults to PastYear (hatched). FutureMonth (outlined) is kept only for axis 0 of a
            // clustered-bar or waterfall business chart whose first axis-1 member lies inside a
            // FutureMonth rule's scope.
            RuleTypes type = RuleTypes.PastYear;
            if (IsBusinessChart)
            {
                BusinessChartPart part = Part;
                if (axis == 0 && _smc.RetrievedMembers[1].Count > 0 && (part.ChartType == BusinessChartPart.ChartTypes.ClusteredBar || part.ChartType == BusinessChartPart.ChartTypes.Waterfall))
                {
                    MemberInfoList members = _smc.RetrievedMembers[1][0];                    
                    var rule = _workbook.BusinessRuleManager.FindRule(_de, _smc.Report.Connection, RuleTypes.FutureMonth, members.UniqueName);
                    if (rule != null && members.Count > 0)
                    {
                        string mem = members[0].UniqueName;
                        // The member is checked before Applies is called, matching the
                        // check-then-test order used in Format.
                        rule.Scope.CheckMembers(_de, _smc.Report.Connection, new[] { mem });
                        if (rule.Scope.Applies(mem))
                            type = RuleTypes.FutureMonth;
                    }
                }
            }
            return type;
        }

        private MemberInfoList GetMembers(int axis)
        {
            // In a waterfall category comparison, axis lists hold a second, breakdown list that
            // runs parallel to the first by index.
            if (IsBusinessChart && Part.ChartType == BusinessChartPart.ChartTypes.WaterfallCategoryComparison)
            {
                MemberInfoList retrievedMembers = _smc.RetrievedMembers[axis][0];
                MemberInfoList breakdownHier = _smc.RetrievedMembers[axis][1];
                string targetMember = Part.RetrievedWaterfallCategoryComparisonTotalMember;
                
                MemberInfoList overrideMembers = new MemberInfoList(retrievedMembers.UniqueName, retrievedMembers.Properties, retrievedMembers.Count);
                // Keeps the length and index alignment of the retrieved list, but only entries
                // whose breakdown member equals the comparison total member keep their data. Every
                // other entry becomes a default MemberInfo, so rule positions can match only the
                // total's slots.
                overrideMembers.AddRange(retrievedMembers.Select((info, idx) => { var m = breakdownHier[idx]; return m.UniqueName == targetMember ? info : default(MemberInfo); }));

                return overrideMembers;
            }
            return _smc.RetrievedMembers[axis][0];
        }

        /// <summary>
        /// Returns indices in ascending order, one for each member the scope accepts; an empty list
        /// makes the caller skip the rule.
        /// </summary>
        private List<int> FindPositions(int axis, IRuleScope scope)
        {
            MemberInfoList members = GetMembers(axis);
            List<int> positions = new List<int>();
            for (int i = 0; i < members.Count; i++)
            {
                if (scope.Applies(members[i].UniqueName))
                    positions.Add(i);
            }
            return positions;
        }

        private IEnumerable<IRule> FindRules(int axis)
        {   
            // Rules are looked up by the hierarchy unique name of the axis's first member list,
            // not by individual members.
            string mem = _smc.RetrievedMembers[axis]?.FirstOrDefault()?.UniqueName;
            if (mem == null)
                return null;
            return _workbook.BusinessRuleManager.FindRules(_de, _smc.Report.Connection, mem);            
        }

        private IEnumerable<IRule> FindRules(int axis, string member)
        {
            // Keeps only rules with a cube scope that accepts the given member; any other scope
            // type is dropped.
            return FindRules(axis).Where(r => { var s = r.Scope as ICubeRuleScope; return s != null ? s.Applies(member) : false; });  
        }

        private void FormatSmallMultipleBusinessChart()
        {
            if (Part.ChartType == BusinessChartPart.ChartTypes.ValueAndForecast)
                FormatSmallMultipleBusinessChartValueAndForecast();            
        }

        private void FormatSmallMultipleBusinessChartValueAndForecast()
        {
            MemberInfoList hmembers = _smc.RetrievedMembers[1].FirstOrDefault();
            if (hmembers == null || hmembers.Count < 2)
                return;
            // The two entries are taken in reverse order: the member at index 1 styles the points
            // before the first forecast, and the member at index 0 styles the forecast points.
            string firstMember = hmembers[1].UniqueName;
            string secondMember = hmembers[0].UniqueName;

            int firstForecastMemberIndex = Part.RetrievedFirstForecastMemberIndex;
            // -1 marks that no forecast member was retrieved, so the split is not made.
            if (firstForecastMemberIndex == -1)
                return;

            int totalPositions = _smc.RetrievedMembers[0][0].Count;
            IEnumerable<int> firstMemberPositions = Enumerable.Range(0, firstForecastMemberIndex);
            // Example: with 12 axis-0 members and a first forecast index of 9, the first range is
            // 0–8 and the second is 9–11.
            IEnumerable<int> secondMemberPositions = Enumerable.Range(firstForecastMemberIndex, totalPositions - firstForecastMemberIndex);

            FormatSeriesPoints(1, firstMember, firstMemberPositions);
            FormatSeriesPoints(1, secondMember, secondMemberPositions);
        }

        /// <summary>
        /// Every matching rule with a template is applied in turn to the same positions on all data
        /// series, so a later rule overwrites an earlier one where both set a value.
        /// </summary>
        private void FormatSeriesPoints(int axis, string member, IEnumerable<int> positions)
        {
            IEnumerable<IRule> rules = FindRules(axis, member);
            if (rules == null)
                return;
            ChartBuilder cb = new ChartBuilder();
            foreach (IRule rule in rules)
            {
                CustomSeriesTemplate serTemplate = GetSeriesTemplateForRule(axis, rule);
                if (serTemplate != null)
                {
                    foreach (var yser in SmallMultipleStandardSeries)
                    {
                        Series ser = yser.Series;                        
                        FormatPoints(cb, yser, ser, serTemplate, positions);
                    }
                }
            }
        }
    }
}
