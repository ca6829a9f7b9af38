/*
 * Wraps an inner expression in a DAX KeepFilters call. The non-generic class takes a table
 * expression, and the generic class takes any DaxExpression type T. Both write the inner
 * expression between the same opening and closing text, and the inner expression must be set
 * first.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class KeepFilters : TableExpression
	{
		internal KeepFilters(Query query) : base(query)
		{
		}

		internal TableExpression InnerTable { get; set; }

        protected override void WriteExpression(StringBuilder sbDax)
        {
            sbDax.Append(" KeepFilters(");
            InnerTable.WriteDax(sbDax);
            sbDax.Append(" )");
        }
    }

    class KeepFilters<T> : DaxExpression where T : DaxExpression
    {
        internal KeepFilters(Query query) : base(query)
        {
        }

        internal T InnerExpression { get; set; }

        protected override void WriteExpression(StringBuilder sbDax)
        {
            sbDax.Append(" KeepFilters(");
            InnerExpression.WriteDax(sbDax);
            sbDax.Append(" )");
        }
    }
}
