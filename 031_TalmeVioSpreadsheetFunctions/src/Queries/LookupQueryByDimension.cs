using TalmeVio.Data;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	/// <summary>
	/// This class contains the Query that can response to both normal lookup, but also for Dimension queries
	/// </summary>
	public class LookupQueryByDimension : LookupQuery
	{
		#region constructors

		internal LookupQueryByDimension(int ConnectionID, string[] Hierarchies, DataEngine de, Connection conn, IHierarchyNameFixer hierarchyNameFixer)
			: base(ConnectionID, Hierarchies)
		{
			// Replaces the splitter chosen by the base constructor with one that works per
			// dimension.
			querySplitter = QueryByDimension.Create(Hierarchies, de, conn, hierarchyNameFixer);
		}

		internal LookupQueryByDimension(Connection Connection, string[] Hierarchies, DataEngine de, IHierarchyNameFixer hierarchyNameFixer)
			: base(Connection, Hierarchies)
		{
			querySplitter = QueryByDimension.Create(Hierarchies, de, Connection, hierarchyNameFixer);
		}

		#endregion

		public QueryByDimension QuerySplitterByDimension { get { return (QueryByDimension)querySplitter; } }

		internal override bool Match(int ConnID, string[] Hiers, string[] Mems,
		  ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if (base.Match(ConnID, Hiers, Mems, withMembers) &&
			querySplitter.MembersAreCompatible(Mems, Tuples, withMembers))
				return true;

			return false;
		}

		internal override bool Match(Connection Conn, string[] Hiers, string[] Mems,
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if (base.Match(Conn, Hiers, Mems, withMembers) &&
			querySplitter.MembersAreCompatible(Mems, Tuples, withMembers))
				return true;

			return false;
		}

		internal override void AddRequest(string[] Members, string cellRef)
		{
			base.AddRequest(Members, cellRef);
			querySplitter.PostAddRequest(Members, Tuples);
		}

		internal override TaskCompletionSource<LookupResultPayload> AddRequestAsync(string[] Members, string cellRef)
		{
			var tcs = base.AddRequestAsync(Members, cellRef);
			querySplitter.PostAddRequest(Members, Tuples);
			return tcs;
		}

		/// <summary>
		/// Determine if all tuples will have the same member for this Hierarchy.
		/// 
		/// If at least in one batch this isn't the case then the query will not be handled with the typical hierarchy restrictions
		/// that are enforced elsewhere.
		/// </summary>
		/// <param name="HierarchyIndex"></param>
		/// <returns></returns>
		public override bool QueryGuaranteesSameMemberInHierarchy(int HierarchyIndex)
		{
			return QuerySplitterByDimension.QueryGuaranteesSameMemberInHierarchy(HierarchyIndex);
		}
	}
}
