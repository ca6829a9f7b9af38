/*
 * Exposes a list of filter expressions; SummarizeColumns implements it and writes them.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.AnalysisServices.Dax;

interface ICalculable
{
    List<DaxExpression> Filters { get; }
}
