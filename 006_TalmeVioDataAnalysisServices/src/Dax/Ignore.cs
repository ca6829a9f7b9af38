/*
 * Wraps a column expression in a DAX Ignore call. Both overloads delegate to the inner expression,
 * and the second passes the table-name flag through, so the inner column decides its own
 * qualification.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class Ignore : ColumnExpression
	{
		internal Ignore(Query query) : base(query)
		{
		}

		public ColumnExpression InnerExpression { get; set; }

		protected override void WriteExpression(StringBuilder sbDax)
		{
			sbDax.Append("Ignore(");
			InnerExpression.WriteDax(sbDax);
			sbDax.Append(")");
		}

		protected override void WriteExpression(StringBuilder sbDax, bool IncludeTableName)
		{
			sbDax.Append("Ignore(");
			InnerExpression.WriteDax(sbDax, IncludeTableName);
			sbDax.Append(")");
		}
	}
}
