/*
 * Maps an aggregate type and a column query name to aggregate function text, for example Sum with
 * "'Sales'[Amount]" gives "Sum('Sales'[Amount])". Any aggregate not listed throws
 * NotImplementedException.
 */
using System;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax.SyntaxProviders;

internal class AnalysisServicesSyntaxProvider : ISyntaxProvider
{
    /// <summary>
    /// Virtual so a subclass can replace some cases and fall back here for the rest.
    /// </summary>
    public virtual string GetAggregateExpression(TabularAggregateTypes agg, string colQueryName)
    {
        switch (agg)
        {
            case TabularAggregateTypes.Sum:
                return "Sum(" + colQueryName + ")";
            case TabularAggregateTypes.Average:
                return "Average(" + colQueryName + ")";
            case TabularAggregateTypes.Maximum:
                return "Max(" + colQueryName + ")";
            case TabularAggregateTypes.Minimum:
                return "Min(" + colQueryName + ")";
            case TabularAggregateTypes.CountA:
                return "CountA(" + colQueryName + ")";
            case TabularAggregateTypes.DistinctCount:
                return "DistinctCount(" + colQueryName + ")";
        }

        throw new NotImplementedException();
    }
}
