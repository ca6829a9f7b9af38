/*
 * Overrides only CountA and DistinctCount, writing Count(x) and Count(distinct x). Other
 * aggregates fall through to the base mapping, including its NotImplementedException for unlisted
 * types.
 */
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax.SyntaxProviders;

internal class QlikSyntaxProvider : AnalysisServicesSyntaxProvider
{
    public override string GetAggregateExpression(TabularAggregateTypes agg, string colQueryName)
    {
        switch (agg)
        {
            case TabularAggregateTypes.CountA:
                return "Count(" + colQueryName + ")";
            case TabularAggregateTypes.DistinctCount:
                return "Count(distinct " + colQueryName + ")";
            default:
                return base.GetAggregateExpression(agg, colQueryName);
        }
    }
}
