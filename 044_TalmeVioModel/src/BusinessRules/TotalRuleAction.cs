/*
 * Marks chart points as totals on waterfall and waterfall-variance charts. It has no stored
 * settings beyond the element name passed to the base class.
 */
namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// Maps all members to a Total
    /// </summary>
    public class TotalRuleAction : RuleActionBase, IIbcsFormattingRuleAction, IPointTypeRuleAction
    {
        public TotalRuleAction() : base("totalruleaction")
        {
        }

        public BusinessChart.PointTypes GetPointType(BusinessChartPart.ChartTypes chartType)
        {
            // Any other chart type gets None.
            if (chartType == BusinessChartPart.ChartTypes.Waterfall ||
                chartType == BusinessChartPart.ChartTypes.WaterfallVariance)
            {
                return BusinessChart.PointTypes.Total;
            }

            return BusinessChart.PointTypes.None;
        }
    }
}
