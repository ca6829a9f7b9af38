/*
 * An MDX two-pass query for lookup requests that share a connection and a hierarchy list, paired
 * with a QuerySplitter chosen at construction. Match decides whether a new request can join an
 * existing query. The two key structs identify queries by connection ID or by Connection object,
 * plus the hierarchies. Derived classes assign their own splitter to querySplitter in their
 * constructors and override Match to add member checks.
 */
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data;
using System.Collections.Concurrent;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class LookupQuery : MdxTwoPassQuery
	{
		protected QuerySplitter querySplitter;

		public QuerySplitter QuerySplitter { get { return querySplitter; } }

		#region constructors

		internal LookupQuery(int ConnectionID, string[] Hierarchies)
			: base(ConnectionID, Hierarchies)
		{
			// With no explicit flag passed, Create picks the splitter from
			// Settings.WithMembersOnWhere.
			querySplitter = QuerySplitter.Create(Hierarchies);
		}

		internal LookupQuery(int ConnectionID, string[] Hierarchies, bool withMembersOnWhere)
		  : base(ConnectionID, Hierarchies)
		{
			querySplitter = QuerySplitter.Create(Hierarchies, withMembersOnWhere);
		}

		internal LookupQuery(Connection Connection, string[] Hierarchies)
			: base(Connection, Hierarchies)
		{
			querySplitter = QuerySplitter.Create(Hierarchies);
		}

		#endregion

		/// <summary>
		/// Only the connection and the hierarchy list are compared here. Mems is also ignored, so
		/// that overrides can use it.
		/// </summary>
		internal virtual bool Match(int ConnID, string[] Hiers, string[] Mems,
		   ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			//withMembers is unused but allows for derived classes to override
			if (ConnectionID == ConnID && IList.Equals(Hierarchies, Hiers))
				return true;

			return false;
		}

		internal virtual bool Match(Connection Conn, string[] Hiers, string[] Mems,
			ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>> withMembers)
		{
			//withMembers is unused but allows for derived classes to override
			if (Connection == Conn && IList.Equals(Hierarchies, Hiers))
				return true;

			return false;
		}

		internal struct HashKeyByID : System.IEquatable<HashKeyByID>
		{
			#region Fields

			private int _hashcode;
			private int conn;
			private string[] hiers;

			#endregion

			#region Constructor

			internal HashKeyByID(int ConnectionID, string[] Hierarchies)
			{
				conn = ConnectionID;
				hiers = Hierarchies;

				// The hash XORs the connection ID's hash with each hierarchy name's hash, so the
				// same names in another order give the same hash and Equals settles the match. A
				// null array or a null name throws here.
				_hashcode = conn.GetHashCode();
				foreach (string h in hiers)
					_hashcode ^= h.GetHashCode();
			}

			#endregion

			#region Equality methods

			public override bool Equals(object obj)
			{
				// obj must be a boxed HashKeyByID; anything else makes the cast throw.
				return Equals((HashKeyByID)obj);
			}

			public override int GetHashCode()
			{
				return _hashcode;
			}

			#endregion

			#region IEquatable<HashKey> Members

			public bool Equals(HashKeyByID other)
			{
				return (conn == other.conn && IList.Equals(hiers, other.hiers));
			}

			#endregion
		}

		internal struct HashKeyByConnection : System.IEquatable<HashKeyByConnection>
		{
			#region Fields

			private int _hashcode;
			private Connection conn;
			private string[] hiers;

			#endregion

			#region Constructor

			internal HashKeyByConnection(Connection Conn, string[] Hierarchies)
			{
				conn = Conn;
				hiers = Hierarchies;
				// Unlike HashKeyByID, a null Connection throws here because its hash code is
				// taken.
				_hashcode = conn.GetHashCode();
				foreach (string h in hiers)
					_hashcode ^= h.GetHashCode();
			}

			#endregion

			#region Equality methods

			public override bool Equals(object obj)
			{
				return Equals((HashKeyByConnection)obj);
			}

			public override int GetHashCode()
			{
				return _hashcode;
			}

			#endregion

			#region IEquatable<HashKey> Members

			public bool Equals(HashKeyByConnection other)
			{
				return (conn == other.conn && IList.Equals(hiers, other.hiers));
			}

			#endregion
		}
	}
}
