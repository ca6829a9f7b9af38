/*
 * Writes its inner set unchanged, with no function call around it.
 */
using System.Text;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class BlankFunction : MdxSetFunction
	{
		internal BlankFunction(Query query)
			: base(query)
		{
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			InnerSet.WriteMdx(sbMdx);
		}
	}
}
