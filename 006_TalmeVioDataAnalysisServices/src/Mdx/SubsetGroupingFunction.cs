using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	/// <summary>
	/// The subset a subset grouping keeps from the inner set: its ranking (Top/Bottom...) or its
	/// filter; a custom grouping keeps the inner set as it is.
	/// </summary>
	internal class SubsetGroupingFunction : MdxSetFunction
	{
		private readonly SubsetGrouping m_Group;

		internal SubsetGroupingFunction(Query query, Dimension dim, SubsetGrouping group)
			: base(query)
		{
			m_Group = group;
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			MdxSetFunction subset;
			switch (m_Group.Type)
			{
				case SubsetGrouping.SubsetGroupingTypes.Ranking:
					subset = new RankFunction(m_Query) { Ranking = m_Group.Ranking };
					break;
				case SubsetGrouping.SubsetGroupingTypes.Filter:
					subset = new FilterFunction(m_Query) { Filter = m_Group.Filter };
					break;
				default:
					InnerSet.WriteMdx(sbMdx);
					return;
			}
			subset.InnerSet = InnerSet;
			subset.WriteMdx(sbMdx);
		}
	}
}
