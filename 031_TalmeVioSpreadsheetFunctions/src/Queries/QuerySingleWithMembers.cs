using System.Collections.Generic;
using TalmeVio.Data;
using System.Collections.Concurrent;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	/// <summary>
	/// QuerySplitter that only combines tuples into a given query when their With Members are compatible.
	/// This is the QuerySplitter class that is chosen when With Members are on the where clause.
	/// </summary>
	public class QuerySingleWithMembers : QuerySplitter
	{
		#region Fields

		protected string[] Hierarchies;
		private object _lockable = new object();
		private volatile string[] _withMems;

		#endregion

		#region constructor

		public QuerySingleWithMembers(string[] hiers)
		{
			Hierarchies = hiers;
		}

		#endregion

		/// <summary>
		/// Tuples must not be empty; the first tuple fixes the calculated members that the query
		/// uses.
		/// </summary>
		internal override bool MembersAreCompatible(string[] Members, List<string[]> Tuples,
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			// Checked without the lock first so later calls skip it; InitWithMembers checks again
			// under the lock.
			if (_withMems == null)
				InitWithMembers(Tuples[0], withMembers);  // Only need first tuple for With Member comparison

			return CheckWithMembers(Members, Tuples, withMembers);
		}

		#region Private methods

		private void InitWithMembers(string[] firsttuple, ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if( _withMems == null )
			{
				lock( _lockable )
				{
					//if filled, don't duplicate the work
					if( _withMems == null )
						RevisableInitWithMembers(firsttuple, withMembers);
				}
			}
		}

		private void RevisableInitWithMembers(
		  string[] firsttuple,
		  ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			// One slot per hierarchy. A slot holds the first tuple's member if that member is a
			// calculated member on its hierarchy, and is null otherwise.
			string[] withMems = new string[firsttuple.Length];  // Store any With Member for use with AddTuple

			for (int i = 0; i < firsttuple.Length; i++)
			{
				ConcurrentDictionary<string, WithMember> memberHier;
				string withMem = null;

				if (withMembers != null && withMembers.TryGetValue(Hierarchies[i], out memberHier))
				{
					string member = firsttuple[i];
					foreach (WithMember wm in memberHier.Values)
					{
						if (wm.UniqueName == member)
						{
							withMem = member;
							break;
						}
					}
				}
				withMems[i] = withMem;
			}
			_withMems = withMems;
		}

		private bool CheckWithMembers(
			string[] Members, List<string[]> Tuples,
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers
			)
		{
			string[] tuple = Tuples[0];  // Only need first tuple for With Member comparison

			for (int n = 0; n < Members.Length; n++)
			{
				string member = Members[n];

				// Members equal to the first tuple's always fit. A different member fits only if
				// neither member is a calculated member.
				if (member != tuple[n])
				{
					// Exists as one as a WithMember but doesn't match
					if (_withMems[n] != null)
					{
						// Incompatible with query hierarchy
						return false;
					}

					ConcurrentDictionary<string, WithMember> memberHier;
					if (withMembers != null && withMembers.TryGetValue(Hierarchies[n], out memberHier))
					{
						foreach (WithMember wm in memberHier.Values)
						{
							if (wm.UniqueName == member)
							{
								// Already in query so incompatible
								return false;
							}
						}
					}
				}
			}
			return true;
		}
		#endregion

		public override void MakeMemberNonCommon(bool[] CommonMems, IDictionary<string, List<WithMember>> WithMembersByHier)
		{
			// If any of the common hierarchies are With Members and that With Member would be violated then ...
			// ... need to break out into separate query
			// So, find first hierarchy that's not a common hierarchy
			if (CommonMems.Length > 0)
			{
				int firstHierIndex = 0;
				for (int i = 0; i < CommonMems.Length; i++)
				{
					// Picks the first hierarchy that has no calculated members. If every hierarchy
					// has some, index 0 is used.
					if (WithMembersByHier == null || !WithMembersByHier.ContainsKey(Hierarchies[i]))
					{
						firstHierIndex = i;
						break;
					}
				}

				// Then make that non common and a separate query will be split off for that item
				CommonMems[firstHierIndex] = false;
			}
		}
	}
}
