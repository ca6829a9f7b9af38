/*
 * Builds a Cellset directly rather than through handler callbacks. The builder writes straight
 * into the wrapped cellset's lists and keeps AxisTupleCount counting dimension-0 members.
 * AddOrUpdateCell keeps cells in CellIndex order, so a repeated index is summed instead of added
 * twice.
 */
namespace TalmeVio.Data.Access
{
	using System.Collections.Generic;
	using System.Diagnostics.Contracts;

	using TalmeVio.Collections;

	public class CellsetBuilder
	{
		public CellsetBuilder(Cellset cellset)
		{
			this.Cellset = cellset;
		}

		/// <summary>
		/// Creates every list and a zero-length count array so the Add methods never meet a null;
		/// the other constructor needs them already set.
		/// </summary>
		public CellsetBuilder()
		{
			this.Cellset = new Cellset { AxisInfos = new List<Cellset.AxisInfo>(), MemberInfos = new List<Cellset.MemberInfo>(), CellInfos = new List<Cellset.CellInfo>(), AxisTupleCount = new int[0] };
		}

		public Cellset Cellset { get; private set; }

		public IReadOnlyList<Cellset.AxisInfo> AxisInfos
		{
			get { return this.Cellset.AxisInfos; }
		}

		public IReadOnlyList<Cellset.MemberInfo> MemberInfos
		{
			get { return this.Cellset.MemberInfos; }
		}

		public IReadOnlyList<int> AxisTupleCount
		{
			get { return this.Cellset.AxisTupleCount; }
		}

		public void AddHierarchy(int axis, string uniqueName, List<string> props = null)
		{
			this.Cellset.AxisInfos.Add(new Cellset.AxisInfo(axis, uniqueName, props));
		}

		public void AddMember(int axis, int dim, MemberInfo mem)
		{
			this.AddMember(axis, dim, mem.UniqueName, mem.Caption, mem.LevelName, mem.LevelNumber, mem.DisplayInfo, mem.Props);
		}

		public void AddMember(int axis, int dim, string uniqueName, string caption, string lvlname, int lvlno, MemberDisplayInfo disp, PropertyCollection props = null)
		{
			this.Cellset.MemberInfos.Add(new Cellset.MemberInfo(axis, dim, uniqueName, caption, lvlname, lvlno, disp, props));

			// Only the leaf contributes to the number of tuples in the axis
			if (dim == 0)
			{
				// Grows the counts array to reach axis: counts [2] with axis 2 become [2, 0, 0],
				// then [2, 0, 1]. The axis must be zero or more here.
				if (axis >= this.Cellset.AxisTupleCount.Length)
				{
					int[] newAT = new int[axis + 1];
					System.Array.Copy(this.Cellset.AxisTupleCount, newAT, this.Cellset.AxisTupleCount.Length);
					this.Cellset.AxisTupleCount = newAT;
				}

				this.Cellset.AxisTupleCount[axis]++;
			}
		}

		/// <summary>
		/// Replaces the stored member without adjusting AxisTupleCount.
		/// </summary>
		public void UpdateMember(int index, Cellset.MemberInfo mem)
		{
			this.Cellset.MemberInfos[index] = mem;
		}

		public void AddCell(int idx, double? value, string fmt, OrderedDictionary<string, string> props = null)
		{
			this.Cellset.CellInfos.Add(new Cellset.CellInfo(idx, value, fmt, props));
		}

		public void AddOrUpdateCell(int idx, double? increment, string formatString = null, OrderedDictionary<string, string> props = null)
		{
			Cellset.CellInfo t = new Cellset.CellInfo(idx, increment, formatString, props);

			// BinarySearch assumes CellInfos is sorted by CellIndex; AddCell appends without
			// keeping that order.
			int foundIndex = this.Cellset.CellInfos.BinarySearch(t, Cellset.CellOrdinalComparer.Instance);

			if (foundIndex < 0)
			{
				// Not in list (Negative value is: ~index where index is the index of the first element that is larger than the element.)
				this.Cellset.CellInfos.Insert(~foundIndex, t);
				return;
			}

			// In List... update
			var x = this.Cellset.CellInfos[foundIndex];

			// Adds the two values, treating a missing side as 0, and stays null only if both are
			// null: 2.5 plus 1 gives 3.5, null plus 4 gives 4. The stored format and Properties
			// are kept and formatString is ignored; a stored text, bool or error cell becomes
			// numeric.
			double? setValue = increment.HasValue || x.Value.HasValue ? increment.GetValueOrDefault() + x.Value.GetValueOrDefault() : (double?)null;

			var newval = new Cellset.CellInfo(x.CellIndex, setValue, x.FormatString, x.Properties);

			// Merging needs the stored cell to already have a Properties dictionary.
			if (props != null && props.Count > 0)
			{
				foreach (KeyValuePair<string, string> k in props)
				{
					newval.Properties[k.Key] = k.Value;
				}
			}

			this.Cellset.CellInfos[foundIndex] = newval;
		}
	}
}
