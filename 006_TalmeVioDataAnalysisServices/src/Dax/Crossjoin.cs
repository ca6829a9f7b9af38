/*
 * Writes a DAX Crossjoin of two table expressions with Table1 first; both must be set before
 * writing, because each is written without a null check.
 */
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    class Crossjoin : TableExpression
    {
        internal Crossjoin(Query query) : base(query) { }

        internal TableExpression Table1
        { get; set; }

        internal TableExpression Table2
        { get; set; }

        protected override void WriteExpression(StringBuilder sbDax)
        {
            sbDax.Append( " Crossjoin(");
            Table1.WriteDax(sbDax);
            sbDax.Append( ", ");
            Table2.WriteDax(sbDax);
            sbDax.Append( " )");
        }
    }
}
