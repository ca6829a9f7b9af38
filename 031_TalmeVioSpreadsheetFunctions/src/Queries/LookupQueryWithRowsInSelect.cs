/*
 * A lookup query that can pin one hierarchy position to a single rows member, so that only
 * requests naming that member join it.
 */
using TalmeVio.Data;
using System.Collections.Concurrent;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
    public class LookupQueryWithRowsInSelect : LookupQuery
    {
		public int RowsHierarchyIndex { get; private set; }
		public string RowsHierarchyMember { get; private set; }
		public LookupQueryWithRowsInSelect(int ConnectionID, string[] Hierarchies, int rowsHierIdx = -1, string rowsHierMem = null)
		  : base(ConnectionID, Hierarchies)
		{
			RowsHierarchyIndex = rowsHierIdx;
			RowsHierarchyMember = rowsHierMem;
		}
		internal override bool Match(int ConnID, string[] Hiers, string[] Mems,
		   ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if (base.Match(ConnID, Hiers, Mems, withMembers) &&
			RowsMemberMatches(Mems))
				return true;

			return false;
		}

		private bool RowsMemberMatches(string[] mems)
		{
			if (RowsHierarchyIndex == -1)//if rows is null
				return true;

			// With index 2 and member "[Product].[A]", a request joins only if Mems[2] is exactly
			// that string. An index beyond the end of Mems throws.
			return mems[RowsHierarchyIndex] == RowsHierarchyMember;
		}
	}

}
