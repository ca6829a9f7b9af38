/*
 * Writes a DAX Distinct call around one column expression; Column must be set before the
 * expression is written.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class Distinct : TableExpression
	{
		internal Distinct(Query query) : base(query)
		{
		}

		internal ColumnExpression Column {get;set;}

		protected override void WriteExpression(StringBuilder sbDax)
		{
            sbDax.Append(" Distinct(");
			Column.WriteDax(sbDax);
            sbDax.Append(" )");
		}
	}
}
