using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	/// <summary>
	/// Query for a CubeComment.
	/// </summary>
	public class CubeCommentQuery : TwoPassQuery<string>
	{
		#region HashKey

		/// <summary>
		/// Queries are keyed only by connection, so all comment requests on one connection share a
		/// query whatever their hierarchies.
		/// </summary>
		internal struct HashKey : IEquatable<HashKey>
		{
			private int _hashcode;
			private int conn;

			internal HashKey(int connectionID)
			{
				// The connection id serves as the hash code as well as the value compared.
				conn = _hashcode = connectionID;
			}

			public override bool Equals(object obj)
			{
				return Equals((HashKey)obj);
			}

			public override int GetHashCode()
			{
				return _hashcode;
			}

			#region IEquatable<HashKey> Members

			public bool Equals(HashKey other)
			{
				return conn == other.conn;
			}

			#endregion
		}
		#endregion

		public CubeCommentQuery(int ConnectionID) :
			base(ConnectionID)
		{
			Hierarchies = new List<string[]>();
		}

		public List<string[]> Hierarchies { get; private set; }

		public bool IsLastComment { get; set; }

		/// <summary>
		/// Add a Cube Comment request to the query
		/// </summary>
		internal void AddRequest(string[] hierarchies, string[] members, string cellRef)
		{
			// Locks on m_Tuples so the three lists grow together; index i in each list belongs to
			// the same request.
			lock (m_Tuples)
			{
				Hierarchies.Add(hierarchies);
				m_Tuples.Add(members);
				m_CellRefs.Add(cellRef);
			}
		}

		/// <summary>
		/// Determine if this is a match
		/// </summary>
		/// <param name="connectionID"></param>
		/// <returns></returns>
		internal bool Match(int connectionID)
		{
			// Note: This is different from base implementation, as we ignore the hierarchies
			if (connectionID == ConnectionID)
				return true;

			return false;
		}

		public override bool QueryGuaranteesSameMemberInHierarchy(int HierarchyIndex)
		{
			return false;
		}

		/// <summary>
		/// Requests may name different hierarchies, so this is the longest tuple.
		/// </summary>
		public override int TupleSize
		{
			get { return m_Tuples.Count == 0 ? 0 : m_Tuples.Max(t => t.Length); }
		}

		protected override bool IsEqual(int idx, string s1, string s2)
		{
			// Every member counts as equal, so tuples are never told apart by member.
			return true;
		}
	}
}
