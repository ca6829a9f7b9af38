/*
 * A lookup query that always uses the with-members splitter and only accepts requests whose
 * members the splitter reports as compatible.
 */
using TalmeVio.Data;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
    public class LookupQueryWithMembersOnWhere : LookupQuery
    {
		/// <summary>
		/// Passing true makes QuerySplitter.Create return QuerySingleWithMembers whatever
		/// Settings.WithMembersOnWhere says.
		/// </summary>
		public LookupQueryWithMembersOnWhere(int ConnectionID, string[] Hierarchies)
		  : base(ConnectionID, Hierarchies, true)
		{
		}

		/// <summary>
		/// Only this connection-ID overload adds the compatibility check.
		/// </summary>
		internal override bool Match(int ConnID, string[] Hiers, string[] Mems,
		   ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if (base.Match(ConnID, Hiers, Mems, withMembers) &&
			  querySplitter.MembersAreCompatible(Mems, Tuples, withMembers))
			    return true;

			return false;
		}

		internal override void AddRequest(string[] Members, string cellRef)
		{
			// The splitter runs after the base call, so Tuples already holds the new members.
			base.AddRequest(Members, cellRef);
			querySplitter.PostAddRequest(Members, Tuples);
		}

		internal override TaskCompletionSource<LookupResultPayload> AddRequestAsync(string[] Members, string cellRef)
		{
			var tcs = base.AddRequestAsync(Members, cellRef);
			querySplitter.PostAddRequest(Members, Tuples);
			return tcs;
		}
	}
}
