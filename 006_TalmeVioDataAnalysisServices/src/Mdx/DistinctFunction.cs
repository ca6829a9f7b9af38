using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Used to remove duplicates from a set.</summary>
	internal class DistinctFunction : MdxSetFunction {

		internal DistinctFunction(Query query)
			: base(query)
		{
		}


		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			// The spaces around the call let it be appended next to any neighbouring MDX without
			// merging tokens.
			sbMdx.Append(" Distinct ( ");
			InnerSet.WriteMdx(sbMdx);
			sbMdx.Append(" ) ");
		}
	}
}
