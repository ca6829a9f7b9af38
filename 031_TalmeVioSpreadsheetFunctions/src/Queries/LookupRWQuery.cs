/*
 * Lookup queries that also carry a measure group, so a request joins an existing query only when
 * connection, hierarchies and measure group all agree. HashKey extends the lookup key with the
 * measure group. LookupRWQueryByDimension swaps in a QueryByDimension splitter. That splitter then
 * vets each request's members in Match, is told of each added request, and answers whether a
 * hierarchy keeps one member across all tuples.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using System.Collections.Concurrent;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class LookupRWQuery : LookupQuery
	{
		private readonly string m_MeasureGroup;

		#region constructors

		internal LookupRWQuery(int ConnectionID, string[] Hierarchies, string MeasureGroup)
			: base(ConnectionID, Hierarchies)
		{
			this.m_MeasureGroup = MeasureGroup;
		}

		internal LookupRWQuery(Connection Connection, string[] Hierarchies, string MeasureGroup)
			: base(Connection, Hierarchies)
		{
			this.m_MeasureGroup = MeasureGroup;
		}

		#endregion

		#region properties

		/// <summary>
		/// A new overload with an extra measure group parameter, not an override of the inherited
		/// Match. Because the comparison is string equality, two null measure groups match.
		/// </summary>
		internal virtual bool Match(int ConnID, string[] Hiers, string[] Mems, string MeasGrp,
		  ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			if (base.Match(ConnID, Hiers, Mems, withMembers) &&
				MeasureGroup == MeasGrp)
				return true;

			return false;
		}

		public string MeasureGroup
		{
			get { return m_MeasureGroup; }
		}

		#endregion

		#region HashKey

		internal struct HashKey : IEquatable<HashKey>
		{
			private int _hashcode;
			private int conn;
			private string[] hiers;
			private string measgrp;

			internal HashKey(int ConnectionID, string[] Hierarchies, string MeasureGroup)
			{
				conn = ConnectionID;
				hiers = Hierarchies;
				measgrp = MeasureGroup;

				_hashcode = conn.GetHashCode();
				// A null measure group adds 0 to the hash instead of throwing. Hierarchy names are
				// XORed in, so their order does not change the hash.
				_hashcode ^= measgrp?.GetHashCode() ?? 0;
				foreach (string h in hiers)
					_hashcode ^= h.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				// obj must be a boxed HashKey, or the cast throws.
				return Equals((HashKey)obj);
			}

			public override int GetHashCode()
			{
				return _hashcode;
			}

			#region IEquatable<HashKey> Members

			public bool Equals(HashKey other)
			{
				return conn == other.conn && measgrp == other.measgrp
				  && IList.Equals(hiers, other.hiers);
			}

			#endregion
		}
		#endregion
	}

	#region extended version for LookupRWbyDimension
	public class LookupRWQueryByDimension : LookupRWQuery
	{
		#region constructors

		internal LookupRWQueryByDimension(int ConnectionID, string[] Hierarchies, string MeasureGroup, DataEngine de, Connection conn, IHierarchyNameFixer hierarchyNameFixer)
		  :
		base(ConnectionID, Hierarchies, MeasureGroup)
		{
			// Replaces the splitter the base constructor created; the cast in
			// QuerySplitterByDimension relies on this.
			querySplitter = QueryByDimension.Create(Hierarchies, de, conn, hierarchyNameFixer);
		}

		internal LookupRWQueryByDimension(Connection Connection, string[] Hierarchies, string MeasureGroup, DataEngine de, IHierarchyNameFixer hierarchyNameFixer)
			: base(Connection, Hierarchies, MeasureGroup)
		{
			querySplitter = QueryByDimension.Create(Hierarchies, de, Connection, hierarchyNameFixer);
		}

		#endregion

		#region properties

		public QueryByDimension QuerySplitterByDimension { get { return (QueryByDimension)querySplitter; } }

		internal override bool Match(int ConnID, string[] Hiers, string[] Mems, string MeasGrp,
		  ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			// A request must pass both the measure group check and the splitter's member
			// compatibility check.
			if (base.Match(ConnID, Hiers, Mems, MeasGrp, withMembers) &&
			querySplitter.MembersAreCompatible(Mems, Tuples, withMembers))
			{
				return true;
			}
			return false;
		}

		internal override void AddRequest(string[] Members, string cellRef)
		{
			// Runs after the base adds the request, so the splitter sees the new tuple in Tuples.
			base.AddRequest(Members, cellRef);
			querySplitter.PostAddRequest(Members, Tuples);
		}
		#endregion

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
	#endregion
}
