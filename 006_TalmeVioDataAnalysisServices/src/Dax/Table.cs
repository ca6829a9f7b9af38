/*
 * Writes a table reference as the query name the data engine returns for Name, not Name itself.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax;

internal class Table : TableExpression
{
    internal Table(Query query) : base(query)
    {
    }

    public string Name { get; set; }

    protected override void WriteExpression(StringBuilder sbDax)
    {
        sbDax.Append(m_Query.DataEngine.GetTableProp(m_Query.Connection, Name, "XL3_TABLE_QUERY_NAME"));
    }
}
