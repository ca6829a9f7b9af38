/*
 * Queues undoable edits to the grid report's list of client calculated members, here called
 * placeholders, and decides whether a member property serves as a caption. Each public extension
 * builds a Command that pairs a do lambda with an undo lambda and appends it to the given Action's
 * Commands, without running it. The Exec helpers perform the actual change between the optional
 * before and after grid callbacks. Undo values are captured when the command is built, so queued
 * commands must run and undo in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
	public static class ControllerExtensions
	{
		#region Grid - Add Placeholder

		public static void GridAddPlaceholder(this UndoableController ctrl, Action a, Grid grd, IList<string> PinnedSlice, bool InsertBefore, string Title, string Formula, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			AddPlaceholder(grd, PinnedSlice, InsertBefore, Title, Formula, a, onBeforeGridChanged, onAfterGridChanged);
		}

		private static void AddPlaceholder(Grid grd, IList<string> PinnedSlice, bool InsertBefore, string Title, string Formula, Action action, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			// Captured before the add runs: the add appends, so the new member lands at this
			// index, and undo removes it there. With 3 members, the new one sits at index 3. This
			// holds only if nothing else changes the list between do and undo.
			int InsertIndex = grd.Report.ClientCalculatedMembers.Count;

			var c = new Command(() => AddPlaceholderExec(grd, PinnedSlice, InsertBefore, Title, Formula, onBeforeGridChanged, onAfterGridChanged),
				() => RemovePlaceHolderAtExec(grd, InsertIndex, onBeforeGridChanged, onAfterGridChanged));

			action.Commands.Add(c);
		}

		private static void AddPlaceholderExec(Grid grd, IList<string> PinnedSlice, bool InsertBefore, string Title, string Formula, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			// A null unique name keeps the default unique name of the new member.
			AddPlaceholderExec(grd, PinnedSlice, InsertBefore, Title, Formula, null, onBeforeGridChanged, onAfterGridChanged);
		}

		private static void AddPlaceholderExec(Grid grd, IList<string> PinnedSlice, bool InsertBefore, string Title, string Formula, string UniqueName, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			onBeforeGridChanged?.Invoke(grd);
			var ph = new ClientCalculatedMember();
			// Remove's undo passes the original unique name here, so later commands that look the
			// member up by name still find it.
			if (UniqueName != null)
				ph.UniqueName = UniqueName;
			// The linked members are cleared and then refilled from the pinned slice.
			ph.LinkedMembers.Clear();
			ph.LinkedMembers.AddRange(PinnedSlice);
			ph.InsertBefore = InsertBefore;
			ph.Caption = Title;
			ph.Formula = Formula;
			grd.Report.ClientCalculatedMembers.Add(ph);
			onAfterGridChanged?.Invoke(grd);
		}

		private static void RemovePlaceHolderAtExec(Grid grd, int Index, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			onBeforeGridChanged?.Invoke(grd);
			grd.Report.ClientCalculatedMembers.RemoveAt(Index);
			onAfterGridChanged?.Invoke(grd);
		}

		#endregion

		#region Grid - Update Placeholder

		public static void GridUpdatePlaceholder(this UndoableController ctrl, Action a, Grid grd, int PlaceholderIndex, bool InsertBefore, string Title, string Formula, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			UpdatePlaceholder(grd, PlaceholderIndex, InsertBefore, Title, Formula, a, onBeforeGridChanged, onAfterGridChanged);
		}

		private static void UpdatePlaceholder(Grid grd, int PlaceholderIndex, bool InsertBefore, string Title, string Formula, Action action, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			// The old values are read when the command is built, not when it runs, so undo
			// restores the state as it was at build time.
			var ph = (ClientCalculatedMember)grd.Report.ClientCalculatedMembers[PlaceholderIndex];
			var OriginalInsertBefore = ph.InsertBefore;
			var OriginalTitle = ph.Caption;
			var OriginalFormula = ph.Formula;

			// Do and undo both call the same Exec with different values; LinkedMembers is left
			// unchanged in both directions.
			var c = new Command(() => UpdatePlaceholderExec(grd, PlaceholderIndex, InsertBefore, Title, Formula, onBeforeGridChanged, onAfterGridChanged),
				() => UpdatePlaceholderExec(grd, PlaceholderIndex, OriginalInsertBefore, OriginalTitle, OriginalFormula, onBeforeGridChanged, onAfterGridChanged));

			action.Commands.Add(c);
		}

		private static void UpdatePlaceholderExec(Grid grd, int PlaceholderIndex, bool InsertBefore, string Title, string Formula, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			onBeforeGridChanged?.Invoke(grd);
			var ph = (ClientCalculatedMember)grd.Report.ClientCalculatedMembers[PlaceholderIndex];
			ph.InsertBefore = InsertBefore;
			ph.Caption = Title;
			ph.Formula = Formula;
			onAfterGridChanged?.Invoke(grd);
		}

		#endregion

		#region Grid - Remove Placeholder

		public static void GridRemovePlaceHolder(this UndoableController ctrl, Action a, Grid grd, string UniqueName, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			RemovePlaceHolder(grd, UniqueName, a, onBeforeGridChanged, onAfterGridChanged);
		}

		private static void RemovePlaceHolder(Grid grd, string UniqueName, Action action, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			// Every field needed to rebuild the member is kept, so undo can re-add it.
			var ph = (ClientCalculatedMember)grd.Report.ClientCalculatedMembers[UniqueName];
			var OriginalUniqueName = ph.UniqueName;
			var OriginalPinnedSlice = ph.LinkedMembers;
			var OriginalInsertBefore = ph.InsertBefore;
			var OriginalTitle = ph.Caption;
			var OriginalFormula = ph.Formula;

			var c = new Command(() => RemovePlaceHolderExec(grd, UniqueName, onBeforeGridChanged, onAfterGridChanged),
				() => AddPlaceholderExec(grd, OriginalPinnedSlice, OriginalInsertBefore, OriginalTitle, OriginalFormula, OriginalUniqueName, onBeforeGridChanged, onAfterGridChanged));

			action.Commands.Add(c);
		}

		private static void RemovePlaceHolderExec(Grid grd, string UniqueName, Action<Grid> onBeforeGridChanged, Action<Grid> onAfterGridChanged)
		{
			var ph = (ClientCalculatedMember)grd.Report.ClientCalculatedMembers[UniqueName];
			// When the lookup yields null, nothing is removed and neither callback fires.
			if (ph != null)
			{
				onBeforeGridChanged?.Invoke(grd);
				grd.Report.ClientCalculatedMembers.Remove(ph);
				onAfterGridChanged?.Invoke(grd);
			}
		}

		#endregion

		/// <summary>
		/// True only when properties are not in a separate cell, the display style is Property, and
		/// grouping by name is on.
		/// </summary>
		public static bool IsUsingPropertyAsCaption(this Grid grid)
		{
			if (grid.MemberPropertyInSeperateCell)
				return false;

			if (grid.MemberPropertyDisplayStyle != Grid.MemberPropertyDisplayStyles.Property)
				return false;

			return grid.MemberPropertyGroupByName;
		}

		public static bool IsUsingPropertyAsCaption(this Grid grid, string hierarchyUniqueName, out string memPropName)
		{
			if (IsUsingPropertyAsCaption(grid))
			{
				var hier = grid.Report.FindDimension(hierarchyUniqueName);

				// A name is returned only when all member properties of the hierarchy share one
				// name. Two properties both named "Code" count as one distinct name and give
				// "Code". No properties, or two different names, give false.
				if (hier.MemberProperties.Select(mp => mp.Name).Distinct().Count() == 1)
				{
					memPropName = hier.MemberProperties[0].Name;
					return true;
				}
			}

			memPropName = null;
			return false;
		}
	}
}
