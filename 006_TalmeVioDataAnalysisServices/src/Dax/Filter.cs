/*
 * Wraps a table expression in a DAX Filter call with a boolean condition. When the condition
 * reports that it needs no writing, the table is written bare, so an empty condition never
 * produces a Filter call with a blank second argument.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class Filter : TableExpression
	{
		internal Filter(Query query) : base(query)
		{
		}
        public TableExpression Table { get; set; }
        public BooleanExpression FilterClause { get; set; }

		protected override void WriteExpression(StringBuilder sbDax)
		{
            if (FilterClause.RequiresWriting)
            {
                sbDax.Append(" Filter(");
                Table.WriteDax(sbDax);
                sbDax.Append(", ");
                FilterClause.WriteDax(sbDax);
                sbDax.Append(" )");
            }
            else
            {
                Table.WriteDax(sbDax);
            }
		}
	}
}
