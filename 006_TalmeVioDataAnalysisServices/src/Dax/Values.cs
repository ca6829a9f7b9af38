/*
 * Writes Values(column) for the single ColumnExpression in Column, which must be set first.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax;

internal class Values : TableExpression
{
    internal Values(Query query) : base(query)
    {
    }

    internal ColumnExpression Column { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        sbDax.Append(" Values(");
        Column.WriteDax(sbDax);
        sbDax.Append(" )");
    }
}
