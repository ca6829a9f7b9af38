/*
 * Writes the current member of one dimension as a single-member MDX set.
 */
using System.Linq;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class CurrentMemberFunction : MdxSet
	{
		private TalmeVio.Data.ReportDefinition.Dimension m_Dimension;

		#region Constructors

		internal CurrentMemberFunction(Query query)
			: base(query)
		{
		}

		#endregion

		public TalmeVio.Data.ReportDefinition.Dimension Dimension
		{
			get { return m_Dimension; }
			set { m_Dimension = value; }
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			// Dimension must be assigned before writing. For a dimension named [Time], this gives
			// " { [Time].CurrentMember } ".
			sbMdx.Append(" { " + Dimension.UniqueName + ".CurrentMember } ");
		}

	}
}
