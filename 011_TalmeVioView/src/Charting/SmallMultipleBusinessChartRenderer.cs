/*
 * Renders a small multiple chart through the business chart base renderer, adding the chart's own
 * blank value handling, its tooltip unconversion and settings from its first part. Points flagged
 * as subtotals get a per-point subtotal count. The count is taken from a subtotal business rule on
 * the category members when the chart is Range-sourced, and the part's point customisations
 * override it. Points without a positive count keep a null entry.
 */
using System;
using System.Data.OleDb;
using System.Linq;

using Newtonsoft.Json;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.Charting;
using TalmeVio.View.SmallMultipleCharts;
using System.Web;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Converts a <see cref="SmallMultipleChart"/> to JSON syntax for use in the business chart Javascript library.
    /// </summary>
    public class SmallMultipleBusinessChartRenderer : BusinessChartRenderer
    {
        private SmallMultipleChart _smallmultiplechart;

        /// <summary>
        /// Only the first part of the business chart is used, both for customisation info and for
        /// per-point property support.
        /// </summary>
        private BusinessChartPart Part => Chart.Parts[0];

        #region object construction and destruction
        /// <summary> Create a SmallMultipleBusinessChartRenderer </summary>
        public SmallMultipleBusinessChartRenderer(DataEngine de, Workbook book, SmallMultipleChart chart) 
            : base(de, book, chart.BusinessChart)
        {
            _smallmultiplechart = chart;
        }
        #endregion

        #region Overrides

        protected override DisplayBlanksType BlankValueHandling => _smallmultiplechart.BlankValueHandling;
        protected override string UnconvertToolTip(string str) => SmallMultipleChartBuilder.UnconvertToolTip(str);

        internal override void AddCustomPropsForPointTypes(TalmeVio.Model.Charting.Series s, Json.Series jsonSer)
        {
            // Without point types in the JSON there are no subtotal points to annotate.
            if (jsonSer.pointTypes == null) return;
            bool hasInfos = false;
            // Slots stay null for points that are not subtotals and for counts of zero. The array
            // is attached only when at least one slot is set; for example, four points with a
            // subtotal of count 3 at index 2 give [null, null, {3}, null].
            var pointTypes = new Json.PointTypeInfo[s.Points.Count];

            //The category members are taken from the first member list of the category axis.
            var catMems = _smallmultiplechart.RetrievedMembers[0][0];
            GetSubtotalRule(catMems, out var subtotalRule, out var subtotalAction);

            // Stops at the shorter of points and category members, so any extra points get no
            // info.
            for (int i = 0; i < s.Points.Count && i < catMems.Count; i++)
            {
                if (s.Points[i].Type.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Subtotal))
                {
                    int subtotalCount = 0;
                    var catName = catMems[i].UniqueName;
                    // A rule count applies only when the rule's scope covers this category; a
                    // missing entry leaves 0.
                    if (subtotalRule != null && subtotalRule.Scope.Applies(catName))
                        subtotalAction.SubtotalCounts.TryGetValue(catName, out subtotalCount);
                    // A point customisation for the category overrides the rule count, even when
                    // its own count is 0.
                    if (Part.CustomisationInfo.Points.TryGetValue(catName, out var ci))
                        subtotalCount = ci.SubtotalCount;
                    if (subtotalCount > 0)
                    {
                        hasInfos = true;
                        pointTypes[i] = new Json.PointTypeInfo { subtotalcount = subtotalCount };
                    }
                }
            }
            if (hasInfos)
                jsonSer.pointTypeInfos = pointTypes.ToArray();
        }

        //gets the subtotal rule at the category level
        private void GetSubtotalRule(MemberInfoList catMems, out IRule subtotalRule, out SubtotalRuleAction subtotalAction)
        {
            subtotalRule = null;
            subtotalAction = null;
            // Rules are looked up only for Range sources with business rules turned on. Otherwise
            // both outputs stay null, and only customisations supply counts.
            if (_smallmultiplechart.UseBusinessRules && _smallmultiplechart.DataSourceType == DataSourceTypes.Range)
            {
                subtotalRule = Book.BusinessRuleManager.FindRule(DataEngine, _smallmultiplechart.Report.Connection, RuleTypes.Subtotal, catMems.UniqueName);
                if (subtotalRule != null)
                {
                    // The rule's scope is checked against every category unique name before its
                    // action is read.
                    subtotalRule.Scope.CheckMembers(DataEngine, _smallmultiplechart.Report.Connection, catMems.Select(m => m.UniqueName));
                    subtotalAction = (SubtotalRuleAction)subtotalRule.Action;
                }
            }
        }

        protected override bool ChartJsSupportsPropPerPoint(SeriesChartType chartType, string propName)
            => ChartJsSupportsPropPerPoint(Part, chartType, propName);

        #endregion
    }
}
