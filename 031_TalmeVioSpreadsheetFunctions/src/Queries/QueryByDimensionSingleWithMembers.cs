using System.Collections.Generic;
using TalmeVio.Data;
using System.Collections.Concurrent;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
  /// <summary>
  /// Support With Member on tuple lookups, if any With Member matches the hierarchy and current hierarchy is common.
  /// Then return results for hierarchy common between queries but don't return common With Member as it's not compatible.
  /// </summary>
  public class QueryByDimensionSingleWithMembers : QueryByDimension
  {
    private readonly QuerySingleWithMembers _single;
    internal QueryByDimensionSingleWithMembers(string[] hiers, DataEngine de, Connection conn, IHierarchyNameFixer hierarchyNameFixer):
      base(hiers, de, conn, hierarchyNameFixer)
    {
			// A separate QuerySingleWithMembers adds the calculated member rules to the dimension
			// checks.
			_single = new QuerySingleWithMembers(hiers);
    }

		internal override bool MembersAreCompatible(string[] Members, List<string[]> Tuples,
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			// Tuples must pass both the dimension rules and the calculated member rules to share a
			// query.
			if (base.MembersAreCompatible(Members, Tuples, withMembers) &&
			_single.MembersAreCompatible(Members, Tuples, withMembers))
				return true;

			return false;
		}

		public override void MakeMemberNonCommon(bool[] CommonMems, IDictionary<string, List<WithMember>> WithMembersByHier)
		{
			// The calculated-member rule is used here: the first hierarchy without calculated
			// members is made non-common.
			_single.MakeMemberNonCommon(CommonMems, WithMembersByHier);
		}
	}
}
