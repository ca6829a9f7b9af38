/*
 * Gathers lookup requests for one connection and one fixed column list into a single query. Each
 * request appends its value tuple, measure and cell reference together under a lock on the tuple
 * list. The tuple size equals the column count. Match and the nested HashKey both identify a query
 * by connection id plus column names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class LookupTabularQuery : TwoPassObjectQuery
	{
		protected readonly string[] _columnNames;
		public string[] ColumnNames
		{
			get
			{
				return _columnNames;
			}
		}
		public List<string> TupleMeasures { get; private set; } = new List<string>();

		public LookupTabularQuery(int connectionid, string[] Columns, DataTypes[] Types) : base(connectionid, Types)
		{
			_columnNames = Columns;
		}

		public override bool QueryGuaranteesSameMemberInHierarchy(int HierarchyIndex)
		{
			return false;
		}

		public override int TupleSize
		{
			get
			{
				return _columnNames.Length;
			}
		}

		internal void AddRequest(object[] Values, string Measure, string cellRef)
		{
			// All three lists are appended under one lock, so index i in each list refers to the
			// same request.
			lock (m_Tuples)
			{
				m_Tuples.Add(Values);
				TupleMeasures.Add(Measure);
				m_CellRefs.Add(cellRef);
			}
		}

		internal virtual bool Match(int ConnID, string[] Cols, object[] Values)
		{
			if (ConnectionID == ConnID && IList.Equals(_columnNames, Cols))
			{
				return true;
			}
			return false;
		}

		internal struct HashKey : IEquatable<HashKey>
		{
			private Int32 _hashcode;
			private Int32 conn;
			private String[] cols;

			internal HashKey(Int32 ConnectionID, String[] Columns)
			{
				conn = ConnectionID;
				cols = Columns;

				_hashcode = conn.GetHashCode();
				foreach (String col in cols)
				{
					// XOR makes the hash independent of column order; Equals still decides whether
					// two keys are the same.
					_hashcode = _hashcode ^ col.GetHashCode();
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
				return (conn == other.conn && IList.Equals(cols, other.cols));
			}
		}
	}
}
