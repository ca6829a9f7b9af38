/*
 * Writes a DAX Generate call over two table expressions, Table1 first and Table2 second; both must
 * be set before writing.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class Generate : TableExpression
	{
		internal Generate(Query query) : base(query)
		{ }

        internal TableExpression Table1 { get; set; }
        internal TableExpression Table2 { get; set; }

		protected override void WriteExpression(StringBuilder sbDax)
		{
            sbDax.Append(" Generate(");
			Table1.WriteDax(sbDax);
			sbDax.Append(", ");
			Table2.WriteDax(sbDax);
            sbDax.Append(" )");
		}
	}
}
