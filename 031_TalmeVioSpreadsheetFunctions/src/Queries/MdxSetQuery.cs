using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TalmeVio.Collections;


namespace TalmeVio.SpreadsheetFunctions.Queries
{
	/// <summary>
	/// Contains values date for a MDX Set, including an Axes Matrix.
	/// </summary>
	public class MdxSetQuery : MdxQueryBase
	{
		private readonly String m_Set;
		private readonly String[] m_Hierarchies;
		private readonly String[] m_Members;

		/// <summary>
		/// Arrays are stored by reference and take part in Match and HashKey equality.
		/// </summary>
		internal MdxSetQuery(Int32 ConnectionID, String Set, String[] Hierarchies, String[] Members) : base(ConnectionID)
		{
			m_Set = Set;
			m_Hierarchies = Hierarchies;
			m_Members = Members;
		}

		/// <summary>
		/// The MDX Query
		/// </summary>
		public String Set
		{
			get
			{
				return m_Set;
			}
		}

		/// <summary>
		/// The hierarchies in the result (this could be a unique list)
		/// </summary>
		public String[] Hierarchies
		{
			get
			{
				return m_Hierarchies;
			}
		}

		/// <summary>
		/// The members in the result (this could be a unique list)
		/// </summary>
		public String[] Members
		{
			get
			{
				return m_Members;
			}
		}

		internal Boolean Match(Int32 ConnectionID, String Set, String[] Hierarchies, String[] Members)
		{
			if (   this.ConnectionID == ConnectionID
				&& this.Set == Set
				&& IList.Equals(this.Hierarchies, Hierarchies)
				&& IList.Equals(this.Members, Members))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Dictionary key for reusing a query; it must agree with Match.
		/// </summary>
		internal struct HashKey : IEquatable<HashKey>
		{
			private Int32 _hashcode;
			private Int32 conn;
			private String set;
			private String[] hiers;
			private String[] mems;

			internal HashKey(Int32 ConnectionID, String Set, String[] Hierarchies, String[] Members)
			{
				conn = ConnectionID;
				set = Set;
				hiers = Hierarchies;
				mems = Members;

				// XOR means swapping a hierarchy with a member, or reordering entries, gives the
				// same hash; Equals still tells such keys apart.
				_hashcode = conn.GetHashCode();
				_hashcode = _hashcode ^ set.GetHashCode();
				foreach (String h in hiers)
				{
					_hashcode = _hashcode ^ h.GetHashCode();
				}
				foreach (String m in mems)
				{
					_hashcode = _hashcode ^ m.GetHashCode();
				}
			}

			public override Boolean Equals(Object obj)
			{
				return Equals((HashKey)obj);
			}

			public override Int32 GetHashCode()
			{
				return _hashcode;
			}

			public Boolean Equals(HashKey other)
			{
				if (conn != other.conn ||
					set != other.set ||
					!IList.Equals(hiers, other.hiers) ||
					!IList.Equals(mems, other.mems))
				{
					return false;
				}
				return true;
			}
		}
	}
}
