/*
 * Surrounds the inner set with caller-supplied Prefix and Suffix text, copied in as given.
 */
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class CustomFunction : MdxSetFunction
	{
		#region Constructors

		internal CustomFunction(Query query)
			: base(query)
		{
		}
		#endregion

		#region Properties

		public string Prefix { get; set; }

		public string Suffix { get; set; }

		#endregion

		protected override void WriteSet(StringBuilder sbMdx)
		{
			// A null Prefix or Suffix appends nothing, so the inner set is still written on its
			// own.
			sbMdx.Append(Prefix);
			InnerSet.WriteMdx(sbMdx);
			sbMdx.Append(Suffix);
		}
	}
}
