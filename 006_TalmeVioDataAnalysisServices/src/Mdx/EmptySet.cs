using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Represents an empty set.</summary>
	internal class EmptySet : MdxSet {

		internal EmptySet(Query query)
			: base(query)
		{
		}

		/// <summary>
		/// Writes the mdx for this empty set
		/// </summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			// The padding keeps the literal from merging with surrounding tokens.
			sbMdx.Append(" { } ");
		}

	}
}
