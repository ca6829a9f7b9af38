/*
 * Contract for turning an aggregate type and column query name into expression text.
 */
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax.SyntaxProviders;

internal interface ISyntaxProvider
{
    string GetAggregateExpression(TabularAggregateTypes agg, string colQueryName);
}
