/*
 * Extension helpers over report-definition types. The drilling helpers read and toggle three drill
 * collections of an IDrillable, chosen by drill mode: Expand and Replace share DrilledMembers,
 * Asymmetric uses DrilledMembersAsym, and Into uses the selections of DrillAndReplaceMembers.
 * ClearDrillsAndUndo takes a snapshot of those collections, clears them, and returns a disposable
 * that appends the snapshot back when it is disposed. The other helpers tell which selection types
 * use an offset, step to the next axis, and count or filter a dimension's member selections, where
 * a custom selection item counts as its number of members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.ReportDefinition
{
	public static class ReportExtensions
	{
		#region Drilling

		/// <summary>
		/// Empties all three drill collections; DrillUndoer calls this only after it has copied
		/// them.
		/// </summary>
		public static void ClearDrills(this IDrillable drillable)
		{
			drillable.DrilledMembers.Clear();
			drillable.DrilledMembersAsym.Clear();
			drillable.DrillAndReplaceMembers.Clear();
		}

		/// <summary>
		/// Is anything drilled
		/// </summary>
		public static bool HasDrills(this IDrillable drillable, DrillModes drillMode)
		{
			// NoDrill and any unlisted value throw instead of returning false, so callers must not
			// pass NoDrill.
			switch (drillMode)
			{
				case DrillModes.Expand:
				case DrillModes.Replace:
					return drillable.DrilledMembers.Any();

				case DrillModes.Asymmetric:
					return drillable.DrilledMembersAsym.Any();

				case DrillModes.Into:
					return drillable.DrillAndReplaceMembers.MemberSelections.Any();

				case DrillModes.NoDrill:
				default:
					throw new NotImplementedException($"'{drillMode}' is not a recognised {nameof(drillMode)}.");
			}
		}

		public static bool IsDrilled(this IDrillable drillable, DrillModes drillMode, string uniqueName)
		{
			switch (drillMode)
			{
				case DrillModes.Expand:
				case DrillModes.Replace:
					return drillable.DrilledMembers.Any(x => x.UniqueName == uniqueName);

				case DrillModes.Asymmetric:
					return drillable.DrilledMembersAsym.Any(x => x.UniqueName == uniqueName);

				case DrillModes.Into:
					return drillable.DrillAndReplaceMembers.MemberSelections.Any(x => x.Item.UniqueName == uniqueName);

				case DrillModes.NoDrill:
				default:
					throw new NotImplementedException($"'{drillMode}' is not a recognised {nameof(drillMode)}.");
			}
		}

		/// <summary>
		/// True when the outer members of some asymmetric drill contain every name in slice.
		/// Intersect yields distinct names, so a slice holding a duplicate name never matches. An
		/// empty slice matches any entry.
		/// </summary>
		public static bool IsDrilledAsymetrically(this IDrillable drillable, List<string> slice)
		{
			return drillable.DrilledMembersAsym.Any(x => x.OuterMembers.Intersect(slice).Count() == slice.Count);
		}

		/// <summary>
		/// Toggle the drill state of an element
		/// </summary>
		public static void DrillMember(this IDrillable drillable, DrilledMember MemToDrill)
		{
			// Scanning backwards lets RemoveAt run without skipping entries. Every equal entry is
			// removed, and the member is added only when none existed, so a second call with an
			// equal member undoes the first.
			var isExisting = false;

			for (var nStep = drillable.DrilledMembers.Count - 1; nStep >= 0; nStep--)
			{
				if (MemToDrill.Equals(drillable.DrilledMembers[nStep]))
				{
					drillable.DrilledMembers.RemoveAt(nStep);
					isExisting = true;
				}
			}

			if (!isExisting)
				drillable.DrilledMembers.Add(MemToDrill);
		}

		/// <summary>
		/// Same toggle as the overload above, applied to the asymmetric collection.
		/// </summary>
		public static void DrillMember(this IDrillable drillable, DrilledMemberAsymmetric MemToDrill)
		{
			var isExisting = false;

			for (var nStep = drillable.DrilledMembersAsym.Count - 1; nStep >= 0; nStep--)
			{
				if (MemToDrill.Equals(drillable.DrilledMembersAsym[nStep]))
				{
					drillable.DrilledMembersAsym.RemoveAt(nStep);
					isExisting = true;
				}
			}

			if (!isExisting)
				drillable.DrilledMembersAsym.Add(MemToDrill);
		}

		public static IDisposable ClearDrillsAndUndo(this IDrillable drillable)
		{
			return new DrillUndoer(new[] { drillable });
		}

		public static IDisposable ClearDrillsAndUndo(this IEnumerable<IDrillable> drillables)
		{
			return new DrillUndoer(drillables);
		}

		/// <summary>
		/// The constructor copies each drillable's three collections into arrays, kept in parallel
		/// with _drillables, and then clears them. Dispose appends the copies with AddRange without
		/// clearing first, so drills added while the undoer is live stay next to the restored ones.
		/// </summary>
		class DrillUndoer : IDisposable
		{
			private readonly IDrillable[] _drillables;
			private readonly (DrilledMember[] Drills, DrilledMemberAsymmetric[] DrillsAsym, MemberSelection[] DrillAndReplaces)[] _savedDrills;

			internal DrillUndoer(IEnumerable<IDrillable> drillables)
			{
				// ToArray reads the sequence once, so the snapshot loop and the restore loop see
				// the same drillables in the same order.
				_drillables = drillables.ToArray();
				_savedDrills = new (DrilledMember[] Drills, DrilledMemberAsymmetric[] DrillsAsym, MemberSelection[] DrillAndReplaces)[_drillables.Length];
				for (var i = 0; i < _drillables.Length; i++)
				{
					var drillable = _drillables[i];
					_savedDrills[i] = (
						drillable.DrilledMembers.ToArray(),
						drillable.DrilledMembersAsym.ToArray(),
						drillable.DrillAndReplaceMembers.MemberSelections.ToArray()
						);
					drillable.ClearDrills();
				}
			}

			public void Dispose()
			{
				for (var i = 0; i < _drillables.Length; i++)
				{
					var drillable = _drillables[i];
					var data = _savedDrills[i];
					drillable.DrilledMembers.AddRange(data.Drills);
					drillable.DrilledMembersAsym.AddRange(data.DrillsAsym);
					drillable.DrillAndReplaceMembers.MemberSelections.AddRange(data.DrillAndReplaces);
				}
			}
		}

		public static DrilledMemberCollection GetDistinctDrilledMembers(this IDrillable drillable, DrillModes drillMode)
		{
			// Asymmetric drills are reduced to one entry per UniqueName, keeping the first one
			// seen. For example, entries A (outer X), A (outer Y) and B give a collection holding
			// A and B.
			if (drillMode == DrillModes.Asymmetric)
			{
				// convert to DrilledMember only (no outer members), distinct.
				var found = new HashSet<string>();
				var drillableMembers = new DrilledMemberCollection("drilledmembers");
				foreach (var mem in drillable.DrilledMembersAsym)
				{
					if (found.Add(mem.UniqueName))
					{
						drillableMembers.Add(mem);
					}
				}
				return drillableMembers;
			}

			// Other modes return the drillable's own collection, not a copy, so changes made to
			// the result change the drillable.
			return drillable.DrilledMembers;
		}

		#endregion Drilling

		#region Member Selections

		public static bool UsesOffset(this MemberSelection sel)
		{
			return sel.SelectionType.UsesOffset();
		}

		/// <summary>
		/// Only these five selection types return true; every other type returns false.
		/// </summary>
		public static bool UsesOffset(this MemberSelectionType selType)
		{
			switch (selType)
			{
				case MemberSelectionType.DescendantsAt:
				case MemberSelectionType.DescendantsBetween:
				case MemberSelectionType.PrevX:
				case MemberSelectionType.NextX:
				case MemberSelectionType.LowestDescendantAncestorAtDistance:
					return true;
			}
			return false;
		}

		#endregion Member Selections

		#region Axes
		/// <summary>
		/// Steps Columns, Rows, Pages, Sections, Chapters, Axis5. Axis5 and the non-positional axes
		/// throw ArgumentOutOfRangeException, and unknown values throw NotImplementedException.
		/// </summary>
		public static Axes NextAxis(this Axes axis)
		{
			switch (axis)
			{
				case Axes.Columns:
					return Axes.Rows;
				case Axes.Rows:
					return Axes.Pages;
				case Axes.Pages:
					return Axes.Sections;
				case Axes.Sections:
					return Axes.Chapters;
				case Axes.Chapters:
					return Axes.Axis5;
				case Axes.Filters:
				case Axes.Unused:
				case Axes.User:
				case Axes.Axis5:
					throw new ArgumentOutOfRangeException();
				default:
					throw new NotImplementedException($"'{axis}' is not a recognised {nameof(axis)}.");
			}
		}
		#endregion

		#region Dimensions

		public static bool HasSelections(this Dimension dim)
		{
			return dim.MemberSets.SelectMany(@set => @set.MemberSelections, (set, sel) => sel).Any();
		}

		public static bool HasOneSelection(this Dimension dim)
		{
			return dim.GetSelectionCount() == 1;
		}

		public static int GetSelectionCount(this Dimension dim)
		{
			return dim.MemberSets.Select(@set => @set.GetSelectionCount()).Sum();
		}


		public static int GetSelectionCount(this MemberSet set)
		{
			return set.MemberSelections.Select(sel => sel.GetSelectionCount()).Sum();
		}

		/// <summary>
		/// A custom selection item counts as the number of members GetMembers returns, and any
		/// other item counts as 1. For example, a dimension whose single selection is a custom item
		/// with 3 members gives 3, so HasOneSelection returns false.
		/// </summary>
		public static int GetSelectionCount(this MemberSelection sel)
		{
			if (sel.Item is CustomSelectionItem csi)
			{
				return csi.GetMembers().Count;
			}
			return 1;
		}

		/// <summary>
		/// Same test as HasSelections: true when any member set holds at least one selection.
		/// </summary>
		public static bool HasSelectionItems(this Dimension dim)
		{
			return dim.MemberSets.SelectMany(@set => @set.MemberSelections, (set, sel) => sel).Any();
		}

		public static IEnumerable<MemberSelection> SelectionsOfType<T>(this Dimension dim) where T : SelectionItem
		{
			IEnumerable<MemberSelection> GetSelections()
			{
				// Keeps the selections whose Item is a T or derives from it. Because the local
				// function is an iterator, the dimension is read only when the result is
				// enumerated, not when SelectionsOfType is called.
				foreach (var sel in dim.MemberSets.SelectMany(set => set.MemberSelections, (set, sel) => new { set, sel }).Where(a => (a.sel.Item as T) is object))
					yield return sel.sel;
			}

			return GetSelections();
		}

		#endregion Dimensions
	}
}
