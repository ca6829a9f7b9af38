/*
 * Two-pass query whose tuples hold objects instead of strings. A DataTypes entry per column
 * decides how two values in that column are compared when IdentifyCommonMembers looks for columns
 * equal across a run of tuples. String columns default to ordinal comparison, and the
 * three-argument overload can choose another StringComparison.
 */
using System;
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public abstract class TwoPassObjectQuery : TwoPassQuery<object>
	{
		protected readonly DataTypes[] _columnTypes;
		public DataTypes[] ColumnTypes { get { return _columnTypes; } }

		public TwoPassObjectQuery(int connectionid, DataTypes[] Types) : base(connectionid)
		{
			_columnTypes = Types;
		}
		public TwoPassObjectQuery(Connection conn, DataTypes[] Types) : base(conn) 
		{
			_columnTypes = Types;
		}

		public override bool[] IdentifyCommonMembers()
		{
			return IdentifyCommonMembers(0, Tuples.Count);
		}

		public override bool[] IdentifyCommonMembers(int StartIndex, int TupleCount)
		{
			return IdentifyCommonMembers(StartIndex, TupleCount, StringComparison.Ordinal);
		}

		private StringComparison _comparison;
		/// <summary>
		/// IsEqual's signature comes from the base class and has no comparison parameter, so the
		/// choice is stored in _comparison and stays in force until the next call.
		/// </summary>
		public bool[] IdentifyCommonMembers(int StartIndex, int TupleCount, StringComparison comparison)
		{
			_comparison = comparison;

			return base.IdentifyCommonMembers(StartIndex, TupleCount);
		}

		/// <summary>
		/// Each value must be stored as its column's exact type. A numeric column needs boxed
		/// doubles, since unboxing a boxed int as double throws. Columns of any type not listed are
		/// compared as strings.
		/// </summary>
		protected override bool IsEqual(int idx, object o1, object o2)
		{
			switch (ColumnTypes[idx])
			{
				case DataTypes.Numeric:  return (double)o1 == (double)o2;
				case DataTypes.DateTime:    return (DateTime)o1 == (DateTime)o2;
				case DataTypes.Boolean: return (bool)o1 == (bool)o2;

				default:
					return string.Equals((string)o1, (string)o2, _comparison);
			}
		}
	}
}
