/*
 * Exposes a list of aliased column expressions that callers add to directly.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.AnalysisServices.Dax;

interface IAliasedColumns
{
	List<AliasedColumnExpression> AliasedColumns { get; }
}
