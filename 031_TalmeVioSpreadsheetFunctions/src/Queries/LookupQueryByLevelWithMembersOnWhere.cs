/*
 * A members-on-where lookup query that also carries the requested Levels; matching and request
 * handling come unchanged from LookupQueryWithMembersOnWhere.
 */
using TalmeVio.Data;
using System.Collections.Concurrent;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
    public class LookupQueryByLevelWithMembersOnWhere : LookupQueryWithMembersOnWhere
    {
		public string[] Levels { get; private set; }

		public LookupQueryByLevelWithMembersOnWhere(int ConnectionID, string[] Hierarchies, string[] Levels)
			: base(ConnectionID, Hierarchies)
		{
			this.Levels = Levels;
		}
    }
}
