using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax;

/// <summary>
/// Writes TopN(count, table, orderBy, order); all three of Table, OrderBy and Count must be set.
/// </summary>
internal class TopN : TableExpression
{
    internal TopN(Query query) : base(query)
    {
    }

    public TableExpression Table { get; set; }

    public bool IsTop { get; set; }

    public int Count { get; set; }

    public ColumnExpression OrderBy { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        sbDax.Append(" TopN(" + Count + ", ");
        Table.WriteDax(sbDax);
        sbDax.Append(", ");
        OrderBy.WriteDax(sbDax);
        // IsTop writes 0 (descending, largest first); otherwise 1 (ascending).
        sbDax.Append(", " + (IsTop ? "0" : "1"));//desc
        sbDax.Append(" )");
    }
}
