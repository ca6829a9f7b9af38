/*
 * Reads axis, hierarchy, member and cell values from a Cellset by working out positions in its
 * flat lists. Hierarchy counts per axis come from grouping AxisInfos by axis, while tuple counts
 * and per-axis total sizes drive the member and cell ordinal arithmetic. Cells are found by binary
 * search, so CellInfos must be sorted by ordinal.
 */
using System;
using System.Linq;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Provides a simple way to query properties of a cellset without having to deal with allocating the resulting data.
	/// </summary>
	public class FlattenedCellset
	{
		private Cellset _cs;
		private int[] _axisHierCounts;
		private int[] _axisTotalSizes;

		/// <summary></summary>
		public FlattenedCellset(Cellset cs)
		{
			_cs = cs;
			// Indexing by axis number assumes axes run consecutively from 0. Example: axes {0, 0,
			// 1} give counts {2, 1}.
			_axisHierCounts = cs.AxisInfos.GroupBy(ax => ax.Axis).OrderBy(grp => grp.Key).Select(grp => grp.Count()).ToArray();
			_axisTotalSizes = QueryReaderHandler.GetTotalSizes(cs.AxisTupleCount);
		}

		/// <summary></summary>
		public int AxisCount { get { return _axisHierCounts.Length; } }
		/// <summary></summary>
		public int AxisHierarchyCount(int axis)
		{
			return _axisHierCounts[axis];
		}
		/// <summary></summary>
		public int AxisTupleCount(int axis)
		{
			return _cs.AxisTupleCount[axis];
		}
		/// <summary></summary>
		public int[] TotalSizes { get { return _axisTotalSizes; } }

		/// <summary></summary>
		public string GetHier(int axis, int hier)
		{
			// The slot is the hierarchies of all earlier axes plus hier; with counts {2, 1},
			// GetHier(1, 0) reads slot 2.
			int slot = 0;
			for (int i = 0; i < axis; i++)
			{
				slot += AxisHierarchyCount(i);
			}
			slot += hier;
			return _cs.AxisInfos[slot].UniqueName;
		}

		/// <summary></summary>
		public MemberInfo GetMemberInfo(int axis, int hier, int tup)
		{
			int slot = 0;
			for (int i = 0; i < axis; i++)
			{
				// Members are stored axis by axis, each tuple holding one member per hierarchy.
				// Example: axis 0 with 3 tuples and 2 hierarchies takes 6 slots, so
				// GetMemberInfo(1, 0, 4) with one hierarchy reads slot 10.
				slot += _cs.AxisTupleCount[i] * _axisHierCounts[i];
			}
			slot += _axisHierCounts[axis] * tup + hier;
			var memberInfo = _cs.MemberInfos[slot];
			return new MemberInfo(memberInfo.UniqueName, memberInfo.Caption, memberInfo.LevelNumber, memberInfo.DisplayInfo, memberInfo.Properties);
		}

		/// <summary></summary>
		public object GetCellInfo(params int[] coords)
		{
			int cellOrdinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_axisTotalSizes, coords);
			// Only the ordinal matters to the comparer, so the other fields of the search key stay
			// null.
			Cellset.CellInfo searchTgt = new Cellset.CellInfo(cellOrdinal, null, null, null);
			var br = _cs.CellInfos.BinarySearch(searchTgt, Cellset.CellOrdinalComparer.Instance);
			// A negative result means no stored cell, returned as null.
			if (br < 0)
				return null;
			var ci = _cs.CellInfos[br];
			// Formatted text takes priority, then the error description, then the raw value.
			if (ci.Text != null)
				return ci.Text;
			if (ci.ErrorDescription != null)
				return ci.ErrorDescription;
			return ci.Value;
		}
	}
}
