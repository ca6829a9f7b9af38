/*
 * Extends DataSeriesQuery with a time hierarchy, a start member and a count. These are the inputs
 * for the series that IQueryExecutor writes into a dictionary of nullable double arrays. Match and
 * HashKey compare the same five values: connection, context hierarchies, time hierarchy, start
 * member and count. So a query found through HashKey also passes Match for the same arguments. All
 * three extra fields are set only in the constructor and exposed read-only.
 */
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class TimeDataSeriesQuery : DataSeriesQuery
	{
		private string m_TimeHierarchy;
		private string m_StartMember;
		private int m_Count;

		internal TimeDataSeriesQuery(int ConnectionID, string[] Hierarchies, string TimeHierarchy, string StartMember, int Count)
			: base(ConnectionID, Hierarchies)
		{
			m_TimeHierarchy = TimeHierarchy;
			m_StartMember = StartMember;
			m_Count = Count;
		}

		public string TimeHierarchy { get { return m_TimeHierarchy; } }
		public string StartMember { get { return m_StartMember; } }
		public int Count { get { return m_Count; } }

		/// <summary>
		/// Strings are compared by value. The hierarchy arrays are compared through IList.Equals,
		/// the same comparison HashKey.Equals uses.
		/// </summary>
		internal bool Match(int ConnectionID, string[] Hierarchies, string TimeHierarchy, string StartMember, int Count)
		{
			if (this.ConnectionID == ConnectionID &&
				this.TimeHierarchy == TimeHierarchy &&
				this.StartMember == StartMember &&
				this.Count == Count &&
				IList.Equals(this.Hierarchies, Hierarchies))
			{
				return true;
			}
			return false;
		}


		#region Equality and HashKey

		/// <summary>
		/// Dictionary key built from the same values Match checks, so an existing
		/// TimeDataSeriesQuery can be reused without creating a new one.
		/// </summary>
		internal struct HashKey : System.IEquatable<TimeDataSeriesQuery.HashKey>
		{
			private int _hashcode;
			
			private int conn;
			private string timehier;
			private string startmem;
			private int count;
			private string[] hiers;
			internal HashKey(int ConnectionID, string[] Hierarchies, string TimeHierarchy, string StartMember, int Count)
			{
				conn = ConnectionID;
				timehier = TimeHierarchy;
				startmem = StartMember;
				count = Count;
				hiers = Hierarchies;

				// TimeHierarchy, StartMember, Hierarchies and every hierarchy string must be
				// non-null, because GetHashCode is called on each. Hierarchy names are XORed in,
				// so their order does not change the hash, and Equals settles order.
				_hashcode = conn.GetHashCode();
				_hashcode ^= timehier.GetHashCode();
				_hashcode ^= startmem.GetHashCode();
				_hashcode ^= count.GetHashCode();
				foreach (string s in hiers)
				{
					_hashcode ^= s.GetHashCode();
				}
			}
			public override bool Equals(object obj)
			{
				return Equals((HashKey)obj);
			}

			public override int GetHashCode() { return _hashcode; }

			#region IEquatable<HashKey> Members

			public bool Equals(TimeDataSeriesQuery.HashKey other)
			{
				return conn == other.conn &&
						timehier == other.timehier &&
						startmem == other.startmem &&
						count == other.count &&
						IList.Equals(hiers, other.hiers);
			}

			#endregion
		}
		#endregion
	}
}
