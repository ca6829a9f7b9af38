/*
 * Writes a model column reference by looking up its query name. It uses the qualified
 * table-and-column name when the table is wanted and the bare column name otherwise; Table and
 * Column must be set first.
 */
using System.Text;
using static TalmeVio.Data.Properties;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class MemberColumnExpression : ColumnExpression
	{
		internal MemberColumnExpression(Query query) : base(query)
		{
		}

		internal string Table { get; set; } = null;
		internal string Column { get; set; } = null;
		protected override void WriteExpression(StringBuilder sbDax, bool IncludeTableName)
		{
			string Name = IncludeTableName ? "XL3_TABLE_AND_COLUMN_QUERY_NAME" : "XL3_COLUMN_QUERY_NAME";
			sbDax.Append(m_Query.DataEngine.GetTableColumnProp(m_Query.Connection, Table, Column,Name));
		}
	}
}
