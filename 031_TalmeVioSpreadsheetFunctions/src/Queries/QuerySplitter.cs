/*
 * Default splitter that accepts every request, ignores added requests, and on a split marks the
 * first hierarchy non-common. Create chooses either it or QuerySingleWithMembers.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using System.Collections.Concurrent;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
  public class QuerySplitter
	{
		#region constructor

		public QuerySplitter()
		{
		}

		#endregion

		internal static QuerySplitter Create(string[] hiers, bool? withMembersOnWhere = null)
		{
			// Applied to a bool?, ! yields null for null, so an explicit flag wins and a missing
			// one defers to the setting. True gives QuerySingleWithMembers and false gives the
			// default splitter.
			if (!withMembersOnWhere ?? !Settings.WithMembersOnWhere)
				return new QuerySplitter();
			return new QuerySingleWithMembers(hiers);
		}

		internal virtual bool MembersAreCompatible(string[] Members, List<string[]> Tuples,
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			return true;
		}

		internal virtual void PostAddRequest(string[] Members, List<string[]> Tuples)
		{
		}

		public virtual void MakeMemberNonCommon(bool[] CommonMems, IDictionary<string, List<WithMember>> WithMembersByHier)
		{
			if (CommonMems.Length > 0)
			{
				//return the first item in Hierarchies as non-common.
				CommonMems[0] = false;
			}
		}

	}
}
