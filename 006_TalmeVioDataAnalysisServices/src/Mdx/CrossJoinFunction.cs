/*
 * Writes a cross join of two sets as MDX. When the provider supports it, the join is written with
 * the * operator. With non-empty joining enabled, a NonEmpty prefix is added, along with an
 * optional slice tuple.
 */
using System.Linq;
using System.Text;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	internal class CrossJoinFunction : MdxTwoSetFunction
	{
		private bool _UseNonEmptyCrossJoin;

		#region Constructors

		internal CrossJoinFunction(Query query, bool UseNonEmptyCrossJoin, DimensionCollection nonEmptySlice)
			: base(query, "CrossJoin")
		{
			_UseNonEmptyCrossJoin = UseNonEmptyCrossJoin;
			NonEmptySlice = nonEmptySlice;

			if (UseNonEmptyCrossJoin)
			{
				// The name swap only matters on the base path, which is taken when the provider
				// lacks multiply support.
				m_FunctionName = "NonEmptyCrossJoin";
			}
		}
		#endregion

		#region Properties

		internal DimensionCollection NonEmptySlice { get; set; }

		#endregion

		protected override void WriteSet(StringBuilder sbMdx)
		{
			if (m_Query.DataEngine.GetProviderSupportsProp(m_Query.Report.Connection, "CROSSJOIN_USE_MULTIPLY"))
			{
				if (_UseNonEmptyCrossJoin)
				{
					sbMdx.Append("NonEmpty");
				}

				sbMdx.Append(" ( ");
				Set1.WriteMdx(sbMdx);
				sbMdx.Append(" * ");
				Set2.WriteMdx(sbMdx);
				if (_UseNonEmptyCrossJoin && NonEmptySlice != null && NonEmptySlice.Count > 0)
				{
					// With a slice, the output looks like "NonEmpty ( A * B, (slice) ) ". Without
					// one, it is "NonEmpty ( A * B ) ".
					AddTupleClause(sbMdx, NonEmptySlice, ", (", ")", false, false, false);
				}
				sbMdx.Append(" ) ");

			}
			else
			{
				base.WriteSet(sbMdx);
			}
		}
	}
}
