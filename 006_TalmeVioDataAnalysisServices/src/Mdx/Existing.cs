/*
 * Adds the Existing keyword in front of an inner set, and decides when with-clause aggregates
 * should use it.
 */
using System.Text;

namespace TalmeVio.Data.AnalysisServices.Mdx {
	/// <summary>Represents an "Existing".</summary>
	internal class Existing : MdxSetFunction {

		/// <summary>
		/// True only when the report asks for Existing in the where clause and the server is
		/// Analysis Services.
		/// </summary>
		internal static bool UseInWithClauseAggregates(Query query)
		{
			return query.Report.WhereClauseUseExisting && query.ServerType.IsAnalysisServicesServer();
		}


		internal Existing(Query query)
			: base(query)
		{
		}


		/// <summary>Writes the MDX to return the set.</summary>
		protected override void WriteSet(StringBuilder sbMdx)
		{
			sbMdx.Append("Existing ");
			InnerSet.WriteMdx(sbMdx);
		}
	}
}
