/*
 * Report helpers summarise an axis's operations and fetch one level of children for drillable
 * reports. The MDX path clones the report, points its rows dimension at a parent member and reads
 * the members back. The tabular path clones the query and drills its first hierarchy column
 * through the given parent values. A disposable guard can temporarily swap the measures dimension
 * for a Null calculated measure on columns. It does so only if the report's shape and row
 * operations allow it, and moves measures back to filters on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View.Reports
{
	public static class ReportExtensions
	{
		/// <summary>
		/// Builds a sentence of the form "&lt;axis&gt; &lt;being&gt; &lt;ops&gt;." and returns
		/// whether the axis has any operations; description stays null when it has none.
		/// </summary>
		public static bool AxisHasOperations(this Report report, Axes axis, out string description)
		{
			bool hasOperations = false;
			description = null;
			Axis axisDefinition = report.Axes[axis];
			string operations;
			// A custom MDX override takes precedence over set functions and excluded tuples, which
			// are then not inspected.
			if (!string.IsNullOrEmpty(axisDefinition.MdxOverride?.Value))
			{
				hasOperations = true;
				operations = TextResources.GetString("repOpCustomMDX");
			}
			else
			{
				SetFunctionCollection setFunctions = axisDefinition.SetFunctions;
				operations = "";
				if (setFunctions.Count > 0)
				{
					hasOperations = true;
					List<string> operationNames = new List<string>();
					if (setFunctions.ExistsRecursive((SetFunction func) => func is Ranking))
					{
						operationNames.Add(TextResources.GetString("repOpRanked"));
					}
					if (setFunctions.ExistsRecursive((SetFunction func) => func is Sorting))
					{
						operationNames.Add(TextResources.GetString("repOpSorted"));
					}
					if (setFunctions.ExistsRecursive((SetFunction func) => func is Filter))
					{
						operationNames.Add(TextResources.GetString("repOpFiltered"));
					}
					// Joined names get a trailing space, which the final Trim removes when no
					// excluded-tuple text follows.
					operations = operationNames.Join(" & ") + " ";
				}
				foreach (TalmeVio.Data.ReportDefinition.Tuple excludedTuple in report.ExcludedTuples)
				{
					// A tuple counts only if every one of its dimensions is on this axis, compared
					// case-insensitively; one matching tuple is enough, hence the break.
					if (excludedTuple.Dimensionality.Where((string uniquename) => axisDefinition.Dimensions.Exists((Dimension dim) => dim.UniqueName.ToLower() == uniquename.ToLower())).Count() == excludedTuple.Dimensionality.Count())
					{
						hasOperations = true;
						if (operations != "")
						{
							operations += " & ";
						}
						operations += TextResources.GetString("repOpMembers");
						break;
					}
				}
			}
			if (hasOperations)
			{
				description = axis.ToString() + " " + TextResources.GetString("repOpBeing") + " " + operations.Trim() + ".";
			}
			return hasOperations;
		}

		/// <summary>
		/// Returns null when the caller says a measure is required; a using block accepts null, so
		/// callers can always wrap in using.
		/// </summary>
		public static IDisposable WithNullMeasure(this Report rep, DataEngine de, Func<bool> objectRequireMeasure = null)
		{
			if (objectRequireMeasure != null && objectRequireMeasure())
			{
				return null;
			}
			return new WithNullMeasureReverter(rep, de);
		}

		/// <summary>
		/// Works on a copy rebuilt from the stored XML so the drillable report itself is never
		/// altered, then queries the first rows dimension.
		/// </summary>
		public static List<MemberInfo> GetChildren(this IDrillableReport drillableReport, DataEngine de, Workbook wb, string UniqueName, bool mustCreateProps, out bool couldHaveChildren)
		{
			int maxLevel;
			if (!drillableReport.ShouldRunQueryForChildren)
			{
				throw new ArgumentException("Can't get children for this slicer type.");
			}
			Report report = new Report();
			using (new UnknownElementReader(wb.ReadCustomXml))
			{
				((SerialisableObject)report).Xml = drillableReport.Report.Xml;
			}
			wb.UpdateConnection(report);
			de.RebuildReport(report);
			Dimension dimension = report.Axes[Axes.Rows].Dimensions[0];
			// Fails if the member's LEVEL_NUMBER is not an integer.
			int childLevel = int.Parse(de.GetMemberProp(report.Connection, UniqueName, "LEVEL_NUMBER")) + 1;
			bool skippedHiddenLevels = false;
			if (dimension.HiddenLevels.Count > 0)
			{
				List<Dictionary<string, string>> hierLevels = de.GetHierLevels(report.Connection, dimension.UniqueName);
				// Steps past hidden levels: with the parent at level 1 and level 2 hidden,
				// childLevel goes from 2 to 3.
				for (Dictionary<string, string> dictionary = hierLevels.Find((Dictionary<string, string> l) => Convert.ToInt32(l["LEVEL_NUMBER"]) == childLevel); dictionary != null && dimension.HiddenLevels.Contains(dictionary["LEVEL_UNIQUE_NAME"]); dictionary = hierLevels.Find((Dictionary<string, string> l) => Convert.ToInt32(l["LEVEL_NUMBER"]) == childLevel))
				{
					skippedHiddenLevels = true;
					int level = childLevel;
					childLevel = level + 1;
				}
			}
			if (drillableReport.RestrictLevels)
			{
				maxLevel = drillableReport.RestrictLevelNumber;
			}
			else
			{
				string hierUN = de.GetMemberProp(report.Connection, UniqueName, "HIERARCHY_UNIQUE_NAME");
				// Without a restriction, the deepest level is XL3_LEVEL_COUNT minus one; with 5
				// levels maxLevel is 4.
				maxLevel = int.Parse(de.GetHierProp(report.Connection, hierUN, "XL3_LEVEL_COUNT")) - 1;
			}
			if (dimension.HiddenLevels.Count > 0)
			{
				List<Dictionary<string, string>> hierLevels2 = de.GetHierLevels(report.Connection, dimension.UniqueName);
				// Moves maxLevel up past hidden bottom levels, so the children test ignores levels
				// that cannot be shown.
				for (Dictionary<string, string> dictionary = hierLevels2.Find((Dictionary<string, string> l) => Convert.ToInt32(l["LEVEL_NUMBER"]) == maxLevel); dictionary != null && dimension.HiddenLevels.Contains(dictionary["LEVEL_UNIQUE_NAME"]); dictionary = hierLevels2.Find((Dictionary<string, string> l) => Convert.ToInt32(l["LEVEL_NUMBER"]) == maxLevel))
				{
					int level = maxLevel;
					maxLevel = level - 1;
				}
			}
			// With childLevel 3 and maxLevel 4 this is true; children at the deepest visible level
			// report false.
			couldHaveChildren = (childLevel < maxLevel);
			// Keeps only the first member set and replaces all selections, so the query returns
			// just the requested member's children.
			while (dimension.MemberSets.Count > 1)
			{
				dimension.MemberSets.RemoveAt(dimension.MemberSets.Count - 1);
			}
			dimension.MemberSelections.Clear();
			TalmeVio.Data.ReportDefinition.Member member = de.InitMember(report.Connection, UniqueName);
			// When hidden levels were skipped, plain Children would return hidden members, so
			// descendants down to childLevel are asked for instead.
			MemberSelection selection = (skippedHiddenLevels ? new MemberSelection(member, MemberSelectionType.DescendantsToLevel, childLevel) : new MemberSelection(member, MemberSelectionType.Children, 0));
			dimension.MemberSelections.Add(selection);
			MemberInfoReader memberInfoReader = new MemberInfoReader();
			if (mustCreateProps)
			{
				memberInfoReader.AlwaysCreateMemberInfoProperties = true;
			}
			de.ExecuteQueryReader(report, memberInfoReader);
			// Members are returned only when the rows axis yields exactly one member list; any
			// other shape gives an empty list.
			if (memberInfoReader.AxisMembers.TryGetValue(Axes.Rows, out var axisMembers) && axisMembers.Count == 1)
			{
				return axisMembers[0];
			}
			return new List<MemberInfo>();
		}

		/// <summary>
		/// Tabular counterpart of the MDX overload: drills the first select column once per parent
		/// entry, then returns the values of the first result column.
		/// </summary>
		public static List<object> GetChildren(this IDrillableReport drillableReport, DataEngine de, Workbook wb, Dictionary<string, object> parents, out LevelColumn childLevel, out bool couldHaveChildren)
		{
			if (!drillableReport.ShouldRunQueryForChildren)
			{
				throw new ArgumentException("Can't get children for this slicer type.");
			}
			TabularReport tabularReport = new TabularReport();
			using (new UnknownElementReader(wb.ReadCustomXml))
			{
				((SerialisableObject)tabularReport).Xml = drillableReport.Query.Xml;
			}
			// The session id is copied so the rebuilt query runs in the original query's session.
			tabularReport.Connection.SessionID = drillableReport.Query.Connection.SessionID;
			de.RebuildReport(tabularReport);
			TableController tableController = new TableController(de, null);
			if (!(tabularReport.SelectColumns[0] is HierarchyColumn hierarchyColumn))
			{
				couldHaveChildren = false;
				childLevel = null;
				return new List<object>();
			}
			bool drilled = true;
			// Each pass looks up the parent value by the column name of the current drill level,
			// so parents must be keyed by level column names. Drilling stops at the first level
			// that cannot be drilled or has no value.
			for (int i = 0; drilled && i < parents.Count; i++)
			{
				if (tableController.CanDrillColumn(hierarchyColumn))
				{
					string columnName = hierarchyColumn.DrillLevels.CurrentSelectionLevel.Column.ColumnName;
					if (parents.TryGetValue(columnName, out var parentValue))
					{
						drilled = tableController.TryDrillColumn(hierarchyColumn, new object[1] { parentValue });
					}
					else
					{
						drilled = false;
					}
				}
				else
				{
					drilled = false;
				}
			}
			if (!drilled)
			{
				couldHaveChildren = false;
				childLevel = null;
				return new List<object>();
			}
			TableColumnQueryReader tableColumnQueryReader = new TableColumnQueryReader();
			de.ExecuteQueryReader(tabularReport, tableColumnQueryReader);
			if (tableColumnQueryReader.Columns.Count > 0)
			{
				// Whether the column can still be drilled after the drills tells the caller if
				// this level's values may have children.
				couldHaveChildren = tableController.CanDrillColumn(hierarchyColumn);
				childLevel = (LevelColumn)hierarchyColumn.DrillLevels.CurrentSelectionLevel.Column;
				return tableColumnQueryReader.Columns[0].Item2;
			}
			couldHaveChildren = false;
			childLevel = null;
			return new List<object>();
		}

		private class WithNullMeasureReverter : IDisposable
		{
			/// <summary>
			/// Records whether the constructor changed the report, so Dispose reverts only its own
			/// change.
			/// </summary>
			internal bool _nullAdded;

			internal Report _rep;

			internal DataEngine _de;

			internal WithNullMeasureReverter(Report rep, DataEngine de)
			{
				_rep = rep;
				_de = de;
				_nullAdded = TryAddNullMeasure();
			}

			public void Dispose()
			{
				if (_nullAdded)
				{
					RevertNullMeasure();
				}
			}

			private bool TryAddNullMeasure()
			{
				// The Null measure is only added when the provider supports WITH members, measures
				// sit on filters, rows are not NonEmpty, and columns use dimension selections yet
				// hold no dimensions.
				if (!_de.GetProviderSupportsProp(_rep.Connection, "WITH_MEMBERS_SUPPORT") || _rep.MeasuresDimension.Dimensions.Axis.ID != Axes.Filters || _rep.Axes[Axes.Rows].NonEmpty || !_rep.Axes[Axes.Columns].UsingDimensionSelections || _rep.Axes[Axes.Columns].Dimensions.Any())
				{
					return false;
				}
				NullMeasureAllowedIterator iterator = new NullMeasureAllowedIterator(_rep);
				// Only row-axis objects are checked; the iterator clears AllowNullMeasure on any
				// operation that could depend on measure values.
				iterator.FindObjects(ReportObjectIterator.ObjectTypes.All, new Axes[] { Axes.Rows });
				if (!iterator.AllowNullMeasure)
				{
					return false;
				}
				Dimension measures = _rep.MeasuresDimension;
				// Existing measure selections are cleared before the calculated member is added.
				measures.Clear();
				ServerCalculatedMember nullMeasure = new ServerCalculatedMember();
				nullMeasure.Caption = "XL3Searcher";
				nullMeasure.UniqueName = _de.FixMemberName(_rep.Connection, "XL3Searcher", measures.UniqueName);
				nullMeasure.Mdx = "Null";
				measures.MemberSelections.Add(new MemberSelection(nullMeasure));
				measures.Move(Axes.Columns);
				return true;
			}

			private void RevertNullMeasure()
			{
				Dimension measures = _rep.MeasuresDimension;
				measures.Clear();
				// Revert clears the measures again and moves the dimension back to filters,
				// leaving it with no selections.
				measures.Move(Axes.Filters);
			}
		}

		private class NullMeasureAllowedIterator : ReportObjectIterator
		{
			internal bool AllowNullMeasure { get; private set; }

			internal NullMeasureAllowedIterator(Report report)
				: base(report)
			{
				AllowNullMeasure = true;
			}

			protected override void OnFilter(Filter filt)
			{
				AllowNullMeasure = false;
			}

			protected override void OnNonEmpty(NonEmpty nonEmpty)
			{
				AllowNullMeasure = false;
			}

			protected override void OnExists(Exists exists)
			{
				AllowNullMeasure = false;
			}

			protected override void OnRanking(Ranking rank)
			{
				AllowNullMeasure = false;
			}

			protected override void OnOtherSetFunction(SetFunction setfunc)
			{
				AllowNullMeasure = false;
			}

			/// <summary>
			/// Search does not disallow the Null measure.
			/// </summary>
			protected override void OnSearch(Search search)
			{
			}

			protected override void OnSorting(Sorting sort)
			{
				// Sorting by none, reverse, hierarchy, member key, caption or property keeps the
				// Null measure allowed; any other sort type disallows it.
				switch (sort.Type)
				{
					case SortingType.None:
					case SortingType.Reverse:
					case SortingType.Hierarchize:
					case SortingType.MemberKey:
					case SortingType.Caption:
					case SortingType.Property:
						return;
				}
				AllowNullMeasure = false;
			}

			protected override void OnSubsetGrouping(SubsetGrouping subsetGrouping)
			{
				AllowNullMeasure = false;
			}
		}
	}
}
