/*
 * Describes a data-series query identified by connection id, an MDX set expression and a hierarchy
 * list, all fixed at construction. Match and HashKey compare the same three parts, so either can
 * find an existing query built from identical arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TalmeVio.Collections;
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class MdxDataSeriesQuery : DataSeriesQuery
	{
		private String m_Set;

		internal MdxDataSeriesQuery(Int32 ConnectionID, String[] Hierarchies, String Set) : base (ConnectionID, Hierarchies)
		{
			m_Set = Set;
		}

		public String Set
		{
			get
			{
				return m_Set;
			}
		}

		internal Boolean Match(Int32 ConnectionID, String Set, String[] Hierarchies)
		{
			if (   this.ConnectionID == ConnectionID
				&& this.Set == Set
				&& IList.Equals(this.Hierarchies, Hierarchies))
			{
				return true;
			}

			return false;
		}

		internal struct HashKey : IEquatable<HashKey>
		{
			private Int32 _hashcode;
			private Int32 conn;
			private String set;
			private String[] hiers;

			internal HashKey(Int32 ConnectionID, String Set, String[] Hierarchies)
			{
				conn = ConnectionID;
				set = Set;
				hiers = Hierarchies;

				_hashcode = conn.GetHashCode();
				// The set and every hierarchy name are hashed with GetHashCode, so a null set, a
				// null array or a null element throws here.
				_hashcode = _hashcode ^ set.GetHashCode();
				foreach (String h in hiers)
				{
					_hashcode = _hashcode ^ h.GetHashCode();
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
				return (conn == other.conn && set == other.set && IList.Equals(hiers, other.hiers));
			}
		}
	}
}
