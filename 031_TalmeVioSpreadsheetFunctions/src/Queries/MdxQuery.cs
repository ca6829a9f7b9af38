/*
 * Holds one raw MDX statement for a connection; HashKey identifies it by connection id and exact
 * MDX text, so texts differing only in case or whitespace get different keys.
 */
using System;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class MdxQuery : MdxQueryBase
	{
		private readonly String m_Mdx;
		internal MdxQuery(Int32 ConnectionID, String Mdx) : base(ConnectionID)
		{
			m_Mdx = Mdx;
		}

		public String Mdx
		{
			get
			{
				return m_Mdx;
			}
		}

		internal struct HashKey : IEquatable<HashKey>
		{
			private Int32 _hashcode;
			private Int32 conn;
			private String mdx;

			internal HashKey(Int32 ConnectionID, String Mdx)
			{
				conn = ConnectionID;
				mdx = Mdx;

				_hashcode = conn.GetHashCode();
				_hashcode = _hashcode ^ mdx.GetHashCode();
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
				return (conn == other.conn && mdx == other.mdx);
			}
		}
	}
}
