/*
 * Common base for DAX expressions that produce tables; adds no members of its own.
 */
namespace TalmeVio.Data.AnalysisServices.Dax;

internal abstract class TableExpression : DaxExpression
{
    internal TableExpression(Query query) : base(query)
    {
    }
}
