/*
 * Boolean expression that writes the DAX false literal. It always reports wroteAny as true, so
 * callers treat it as written content.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	class FalseExpression : BooleanExpression
	{
		internal FalseExpression(Query query) : base(query)
		{
		}

		protected override void WriteExpression(StringBuilder sbDax)
		{
            WriteExpression(sbDax, out var _);
        }
        protected override void WriteExpression(StringBuilder sbDax, out bool wroteAny)
        {
            sbDax.Append(DataAccessorBase.ToDaxString(false));
            wroteAny = true;
        }
    }
}
