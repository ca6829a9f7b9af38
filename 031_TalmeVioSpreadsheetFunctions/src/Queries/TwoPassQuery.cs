using System;
using System.Collections.Generic;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	/// <summary>
	/// Keeps the cell references served by the query, for filling results back into them.
	/// </summary>
	public abstract class TwoPassQuery : FormulaQueryBase
	{
		protected readonly List<string> m_CellRefs;

		public TwoPassQuery(int connectionid)
			: base(connectionid)
		{
			m_CellRefs = new List<string>();
		}

		public TwoPassQuery(Data.Connection conn)
			: base(conn)
		{
			m_CellRefs = new List<string>();
		}

		public List<string> CellRefs
		{
			get { return m_CellRefs; }
		}
	}

    /// <summary>
    /// A cell needs a bag of cube/time/table selections.
    /// 
    /// We can reduce the number of equivalent bags by reorganising the slicers into a canonical order.
    /// 
    /// This class does two things.
    /// 
    /// It stores all the bags for all the cells, and tells us duplicates.
    /// 
    /// It also pulls out those hierarchies where all the bags contain the same element.  
    /// We can then move onto the next cell using any of the bags.
    /// 
    /// Think of a table of, say, {Customer,Time,Product}.
    /// Bag A is *,All,All.  Bag B is *,2007,*.  Bag C is CustomerX,*,*.
    /// 
    /// Using only bag A we can replicate bags A and B, but not C as Time doesn't have the same element in all bags.
    /// Using only bag B we can replicate A, B and C since all have 2007.
    /// Using only bag C we can replicate A and C, but not B as Customer doesn't have the same element in all bags.
    /// 
    /// </summary>
    public abstract class TwoPassQuery<T> : TwoPassQuery
	{
		protected readonly List<T[]> m_Tuples;

		public abstract bool QueryGuaranteesSameMemberInHierarchy(int HierarchyIndex);

		public abstract int TupleSize { get; }
		protected abstract bool IsEqual(int idx, T t1, T t2);

		public TwoPassQuery(int connectionid)
			: base(connectionid)
		{
			m_Tuples = new List<T[]>();
		}

		public TwoPassQuery(Data.Connection conn)			
			: base(conn)
		{
            m_Tuples = new List<T[]>();
		}

		public List<T[]> Tuples { get { return m_Tuples; } }

		public virtual bool[] IdentifyCommonMembers()
		{
			return IdentifyCommonMembers(0, Tuples.Count);
		}

		/// <summary>
		/// Returns one flag per hierarchy, true when every tuple in the range holds the same
		/// element there. Needs at least one tuple at StartIndex; TupleCount 1 marks all as common.
		/// </summary>
		public virtual bool[] IdentifyCommonMembers(int StartIndex, int TupleCount)
		{
			bool[] isCommon = new bool[TupleSize];

			for (int hx = 0; hx < isCommon.Length; hx++)
				isCommon[hx] = true;

            T[] ref_tuple = Tuples[StartIndex];
			for (int hx = 0; hx < ref_tuple.Length; hx++)
			{
				// Hierarchies the query already pins to one member skip the comparison.
				if (QueryGuaranteesSameMemberInHierarchy(hx))
				{
					isCommon[hx] = true;
					continue;
				}

				T refstr = ref_tuple[hx];
				// Starts at 1 because the first tuple is the reference.
				for (int ix = 1; ix < TupleCount; ix++)
				{
					if (IsEqual(hx, Tuples[StartIndex + ix][hx], refstr) == false)
					{
						isCommon[hx] = false;
						break;
					}
				}
			}

			return isCommon;
		}

		/// <summary>
		/// An empty array counts as both all common and all different.
		/// </summary>
		public static bool AllHiersCommon(bool[] CommonMembers)
		{
			return AllHiersSame(CommonMembers, true);
		}
		public static bool AllHiersDifferent(bool[] CommonMembers)
		{
			return AllHiersSame(CommonMembers, false);
		}
		private static bool AllHiersSame(bool[] CommonMembers, bool LookFor)
		{
			for (int hx = 0; hx < CommonMembers.Length; hx++)
			{
				if (CommonMembers[hx] != LookFor)
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Tuples of member names, compared with a selectable StringComparison, ordinal by default.
	/// </summary>
	public abstract class TwoPassStringQuery : TwoPassQuery<string>
	{
		public TwoPassStringQuery(int connectionid) : base(connectionid) { }
		public TwoPassStringQuery(Data.Connection conn) : base(conn) { }

		public override bool[] IdentifyCommonMembers()
		{
			return IdentifyCommonMembers(0, Tuples.Count);
		}

		public override bool[] IdentifyCommonMembers(int StartIndex, int TupleCount)
		{
			return IdentifyCommonMembers(StartIndex, TupleCount, StringComparison.Ordinal);
		}

		private StringComparison _comparison;
		public bool[] IdentifyCommonMembers(int StartIndex, int TupleCount, StringComparison comparison)
		{
			_comparison = comparison;

			return base.IdentifyCommonMembers(StartIndex, TupleCount);
		}

		protected override bool IsEqual(int idx, string s1, string s2)
		{
			return string.Equals(s1, s2, _comparison);
		}
	}
}
