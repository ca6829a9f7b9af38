using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
	/// <summary>
	/// Base class for finding a set of known values at identified tuples. These could be in any order in the expected results.
	/// </summary>
	internal abstract class LookupQueryExecutorByTupleSet : QueryReaderHandler
	{
		/// <summary>The query holding the hierarchies, tuples and cell refs to look up.</summary>
		protected LookupQuery query;

		/// <summary>Constructor</summary>
		/// <param name="query">The query to use for lookup conditions.</param>
		public LookupQueryExecutorByTupleSet(LookupQuery query)
		{
			this.query = query;
		}

		/// <summary>Results are stored as double?. This is a hash of cell references (in a sheet) to results. Prepopulated with expected answers.</summary>
		/// <remarks>This allows different results sets to be created that can be stored in different types without need for another base class.
		///  This executor currently only knows about doubles and have to be specified by the caller.
		///  It should be possible to change this to a list of tuples that contain uniquename, cell ref, and value for each result but prepopopulating
		///  the lists of things to end up in cells is unlikely to improve performance to justify the change. The problem with this approach is that
		///  the destination cell of the result can not be identified without getting the column/row information in order to make the lookups to 
		///  identify the generated query tuple for the result.</remarks>
		public Dictionary<string, double?> NumericResults { get; internal set; }

		/// <summary>Results are stored as string. This is a hash of cell references (in a sheet) to results. Prepopulated with expected answers.</summary>
		/// <remarks>This allows different results sets to be created that can be stored in different types without need for another base class.
		///  It should be possible to change this to a list of tuples that contain uniquename, cell ref, and value for each result but prepopopulating
		///  the lists of things to end up in cells is unlikely to improve performance to justify the change. The problem with this approach is that
		///  the destination cell of the result can not be identified without getting the column/row information in order to make the lookups to 
		///  identify the generated query tuple for the result.</remarks>
		public Dictionary<string, string> TextResults { get; internal set; }

		/// <summary>Gets a flag indicating if empty rows should be suppressed on the server.</summary>
		protected virtual bool NonEmptyRows { get { return false; } }

		/// <summary>Determines how to execute a query based on what the query supports</summary>
		/// <param name="dataEngine">The engine to execute the query against.</param>
		/// <param name="conn">The connection to use.</param>
		/// <param name="withMembers">The with statements included in the distinct tuples passed to the constructor.</param>
		/// <param name="calculatedMembers">The supplied calculated members this query needs to execute.</param>
		internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers,
			IDictionary<string, CalcMemberFunctionBase> calculatedMembers)
		{
			OnBeginExecuteReader(dataEngine, conn);

			// Default name will always end up at a Dimension with no name, but the is DefaultMember for it will be the default measure
			// For each hierarchy layout the dims to result in correctly specifying a unique member from the tuple.

			// Sometimes this is too correct. It would be preferable for these to report as they are, but if there is more than a cell referencing
			// a tupleset where hierarchy are omitted from the set due to hierarchy only having 1 member in the set over the hiearchy (e.g. different measures selected)
			// then the set needs to include. To make this happen remove hierarchies from the tuple set if they only have 1 item in the set for the entire hierarchy.
			// That's a bit of a performance cost but it's not that big and makes the math of mapping results back to cells after this process more generic.

			var r = dataEngine.BuildReport(conn, true);

			// All methods suppored by this handler will want XML specified axis results sorted (especially when using filtering),
			// A rowselection argument passed, or ordering true on any row dimensions
			r.Axes[Axes.Columns].NonEmpty = false;
			r.Axes[Axes.Rows].NonEmpty = NonEmptyRows; // false = data problem, true = server side empty row suppression

			var measuresDim = r.MeasuresDimension;
			measuresDim.Move(Axes.Columns);
			var measIdx = Array.IndexOf(query.Hierarchies, measuresDim.UniqueName);

			var measWithMems = (List<WithMember>)null;
			if (withMembers != null) withMembers.TryGetValue(measuresDim.UniqueName, out measWithMems);

			// There are no 'Measure' hierarchies selected in this query, so select the default Measure hierarchy
			if (measIdx == -1) measuresDim.MemberSelections.Add(new MemberSelection(new DefaultMember(), MemberSelectionType.Children));

			// For performance reasons keep all tuples in one query and ignore common member sets (roll-up if rows exists = double).
			// Only omit the Measures (not the Hierarchy - this would break everything) if none of the other edge dimensions have common members
			// So that it can be specified once on the columns.
			var hierarchyCommonMemberSetMask = query.IdentifyCommonMembers();
			// When a measure hierarchy is given and every other hierarchy holds one common member,
			// the rows axis would be left with no hierarchy at all. Clearing the mask on the first
			// non-measure hierarchy keeps it on rows. With no measure hierarchy (measIdx == -1)
			// the predicate is always false, Any() returns false and this block also runs.
			if (!hierarchyCommonMemberSetMask.Where((isCommon, idx) => !isCommon && idx != measIdx && measIdx != -1).Any())
			{
				for (var i = 0; i < hierarchyCommonMemberSetMask.Length; i++)
				{
					if (i != measIdx)
					{
						hierarchyCommonMemberSetMask[i] = false;
						// Only one hierarchy is moved back onto rows. The others stay as filters.
						break;
					}
				}
			}

			// Create the rows axis tuple of hierarchies and identify the selections from within the incoming tuples that go into it.
			var rowHierarchies = new List<string>();
			var rowHierarchiesIdx = new List<int>();
			for (var i = 0; i < query.Hierarchies.Length; ++i)
			{
				// Rows get every hierarchy that is neither the measures hierarchy nor common to
				// all tuples. Common ones become filters further down.
				if (i != measIdx && !hierarchyCommonMemberSetMask[i])
				{
					rowHierarchies.Add(query.Hierarchies[i]);
					rowHierarchiesIdx.Add(i);
				}
			}

			// Create the set of tuples for the rows axis and weed out the duplicates so the axis is clean
			var remainingTuples = new List<string[]>(query.Tuples.Count);
			// The comparer matches arrays by their contents. Two tuples with the same row members
			// then share one row index and are not added twice.
			var tupleToIdx = new Dictionary<string[], int>(query.Tuples.Count, new ArrayEqualityComparer<string[], string>());

			// allows with members to be acquired later by names
			var rowHierWithMems = new List<WithMember>[rowHierarchies.Count];
			if (withMembers != null)
			{
				for (int i = 0; i < rowHierarchies.Count; ++i)
				{
					withMembers.TryGetValue(rowHierarchies[i], out var members);
					rowHierWithMems[i] = members;
				}
			}
			// When no row hierarchy has with members, the per-member lookup below is skipped.
			bool hasWiths = rowHierWithMems.Any(x => x != null);

			for (var i = 0; i < query.Tuples.Count; ++i)
			{
				var tup = query.Tuples[i];

				var measIdxFinal = 0;
				// With no measure hierarchy selected, every tuple maps to column 0, which is the
				// default member added above.
				if (measIdx != -1 /* no measure hierchy selected */)
				{
					var measure = measIdx != -1 ? tup[measIdx] : null;
					// Each distinct measure becomes one column. Its position in MemberSelections
					// is the column index, which GetCellRefsForTuple and the result mapping both
					// rely on.
					measIdxFinal = measuresDim.MemberSelections.FindIndex(sel => sel.Item.UniqueName == measure);
					if (measIdxFinal == -1)
					{
						var measureSelectionItem = CreateSelectionItem(dataEngine, conn, measure, measWithMems);
						measuresDim.MemberSelections.Add(new MemberSelection(measureSelectionItem, MemberSelectionType.Children));
						measIdxFinal = measuresDim.MemberSelections.Count - 1;
					}
				}

				// subselect the dims for this tuple from those included in rows
				var rowTup = new string[rowHierarchiesIdx.Count];
				for (int rowTupIdx = 0; rowTupIdx < rowHierarchiesIdx.Count; ++rowTupIdx)
					rowTup[rowTupIdx] = tup[rowHierarchiesIdx[rowTupIdx]];

				var reportedTupIdx = 0;

				// Tuple hasn't had any refresh before so add it to the query
				if (!tupleToIdx.TryGetValue(rowTup, out reportedTupIdx))
				{
					remainingTuples.Add(rowTup);
					reportedTupIdx = remainingTuples.Count - 1;
					tupleToIdx[rowTup] = reportedTupIdx;

					// A with member is registered once, the first time its tuple is added.
					// RegisterWithMember also skips unique names the report already has.
					if (hasWiths)
					{
						for (var hierIdx = 0; hierIdx < rowTup.Length; ++hierIdx)
						{
							var rowWithMem = rowHierWithMems[hierIdx]?.FirstOrDefault(x => x.UniqueName == rowTup[hierIdx]);
							if (rowWithMem?.UniqueName != null)
								RegisterWithMember(r, rowWithMem.Value);
						}
					}
				}

				// Several cell refs can land on the same measure/row slot. All of them receive
				// that one result.
				GetCellRefsForTuple(measIdxFinal, reportedTupIdx, rowTup).Add(query.CellRefs[i]);
			}

			// create the rows tuples set
			var rowTuples = new string[remainingTuples.Count, rowHierarchiesIdx.Count];
			for (int i = 0; i < remainingTuples.Count; i++)
			{
				var tup = remainingTuples[i];
				for (int j = 0; j < tup.Length; ++j)
					rowTuples[i, j] = tup[j];
			}

			var rowTupData = new TupleArray()
			{
				Orientation = Axes.Rows,
				Dimensionality = new StringArrayVariable(rowHierarchies.ToArray()),
				Tuples = new StringVariableArray2D(rowTuples)
			};

			var rowAxis = r.Axes[Axes.Rows];
			var rowMemberSet = new MemberSet();
			rowMemberSet.MemberSelections.Add(new MemberSelection(rowTupData, MemberSelectionType.Children));
			rowAxis.MemberSets.Clear();
			rowAxis.MemberSets.Add(rowMemberSet);
			// Common hierarchies hold the same member in every tuple, so the first tuple is enough
			// to build the filters. query.Tuples must not be empty here, or this throws.
			var firstResultInTuple = query.Tuples[0];

			// Create filters - Filter anything that doesn't appear in the results tuple set that doesn't appear on a query axis (could be cube context).
			// That way exactly the right results come back without needing client side clean up (other than IntersectionResultUnavailable cells).
			for (var i = 0; i < query.Hierarchies.Length; ++i)
			{
				// skip items in the row axis or the measures hierarchy
				if (i == measIdx || !hierarchyCommonMemberSetMask[i])
					continue;

				var filterDimension = r.FindDimension(query.Hierarchies[i]);

				// don't use fo in a foreach - we don't want to add the members twice if it's already there due to cube context
				var hierWithMems = (List<WithMember>)null;
				if (withMembers != null) withMembers.TryGetValue(filterDimension.UniqueName, out hierWithMems);

				// A filter can get several selections when a with member expands into multiple
				// unique names.
				foreach (var member in CreateFilterSelectionItems(dataEngine, conn, firstResultInTuple[i], hierWithMems))
					filterDimension.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Children));

				filterDimension.Move(Axes.Filters);
			}

			dataEngine.ExecuteQueryReader(r, this);
		}

		/// <summary>Provides access to a method to allow derived classes to manage state and configuration.</summary>
		/// <param name="dataEngine">The engine to execute the query against.</param>
		/// <param name="conn">The connection to use.</param>
		protected virtual void OnBeginExecuteReader(DataEngine dataEngine, Connection conn) { }

		/// <summary>Determies the indicster filters for this query - i.e. turns a unique name string into a SelectionItem</summary>
		/// <param name="dataEngine">Used for </param>
		/// <param name="conn">For </param>
		/// <param name="uniqueName">The name to get then filter for</param>
		/// <param name="withMems">The list of withmembers used in this report</param>
		/// <returns>Returns a selection item for the response, note this will be WithMember if one can be found in the list of useful with mems</returns>
		private IEnumerable<SelectionItem> CreateFilterSelectionItems(DataEngine dataEngine, Connection conn, string uniqueName, List<WithMember> withMems)
		{
			var optCellWithMem = withMems?.FirstOrDefault(x => x.UniqueName == uniqueName);
			if (optCellWithMem?.UniqueName != null)
			{
				var withMem = optCellWithMem.Value;

				// A non-DAX with member that lists member names is expanded recursively into those
				// members, but only when the derived type supports multiple filter selections.
				// Otherwise it is used as a single calculated member.
				if (SupportsMultipleFilterSelections && !withMem.IsDax && withMem.MemberUniqueNames?.Count > 0)
				{
					foreach (var name in withMem.MemberUniqueNames)
						foreach (var onfRow in CreateFilterSelectionItems(dataEngine, conn, name, withMems))
							yield return onfRow;
					yield break;
				}

				yield return CreateSelectionItem(optCellWithMem.Value);
			}
			else
				yield return dataEngine.InitMember(conn, uniqueName);
		}

		/// <summary>Helper method that will use a withMem if one is available and can be identified with its unique name</summary>
		/// <param name="dataEngine"></param>
		/// <param name="conn"></param>
		/// <param name="uniqueName"></param>
		/// <param name="withMems"></param>
		/// <returns></returns>
		protected virtual SelectionItem CreateSelectionItem(DataEngine dataEngine, Connection conn, string uniqueName, List<WithMember> withMems)
		{
			var optCellWithMem = withMems?.FirstOrDefault(x => x.UniqueName == uniqueName);
			if (optCellWithMem?.UniqueName != null)
				return CreateSelectionItem(optCellWithMem.Value);

			return dataEngine.InitMember(conn, uniqueName);
		}

		/// <summary>Converts the incoming withmember into a serverCalc selection item</summary>
		/// <param name="calcItem">The withmember to use</param>
		/// <returns>Returns the new selection item</returns>
		private SelectionItem CreateSelectionItem(WithMember calcItem)
		{
			var withMemberSelectionItem = new ServerCalculatedMember();
			withMemberSelectionItem.UniqueName = calcItem.UniqueName;
			withMemberSelectionItem.Caption = calcItem.Caption;
			withMemberSelectionItem.QueryType = calcItem.IsDax ? QueryTypes.Dax : QueryTypes.Mdx;
			withMemberSelectionItem.Mdx = calcItem.Mdx;
			return withMemberSelectionItem;
		}

		/// <summary>Registeres a with member with the report so the server knows it's being used</summary>
		/// <param name="rep">The report object to add the member to</param>
		/// <param name="cellWithMem">The with member</param>
		private void RegisterWithMember(Report rep, WithMember cellWithMem)
		{
			// The lookup is by unique name, so a with member shared by several tuples is added to
			// the report only once.
			if (rep.ServerCalculatedMembers.FirstOrDefault(x => x.UniqueName == cellWithMem.UniqueName) == null)
			{
				var withMems = rep.ServerCalculatedMembers;
				withMems.Add(new ServerCalculatedMember()
				{
					Caption = cellWithMem.Caption,
					UniqueName = cellWithMem.UniqueName,
					Mdx = cellWithMem.Mdx,
					QueryType = cellWithMem.IsDax ? QueryTypes.Dax : QueryTypes.Mdx
				});
			}
		}

		/// <summary>Gets a flag indicating if any types that derive from this class support multiple selections per filter, or if they should be skipped</summary>
		protected abstract bool SupportsMultipleFilterSelections { get; }

		/// <summary>Obtains the cell ref lookup slot for a measures and row tuple</summary>
		/// <param name="colIdx">The column index for the measure</param>
		/// <param name="rowIdx">The row index for the tuple</param>
		/// <param name="rowTup">The tuple</param>
		/// <returns>Retuns a cell ref lookup for the </returns>
		protected abstract List<string> GetCellRefsForTuple(int colIdx, int rowIdx, string[] rowTup);

		/// <summary>Obtains the cell ref lookup for a particular point in the results grid - i.e, for a cell in the results grid</summary>
		/// <param name="pt"></param>
		/// <param name="cellRefs"></param>
		/// <returns></returns>
		protected abstract bool GetCellRefsForDataCell(Point pt, out List<string> cellRefs);

		#region query reader
		public override bool ReadAxes { get { return true; } }

		public override void OnBeforeAxes()
		{
			_axisSizes = new int[2];
		}

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			// Only the first dimension of each tuple is counted, so every axis size is in tuples,
			// not in members.
			if (DimensionIndex == 0)
				_axisSizes[Axis]++;
		}

		public override void OnAfterAxes()
		{
			// The cumulative sizes turn a flat cell index back into (column, row) coordinates in
			// OnCell.
			_axisTotalSizes = GetTotalSizes(_axisSizes);
		}

		public override bool ReadCellData { get { return true; } }

		public override void OnBeforeCells()
		{
			_cellRefsWithData = new HashSet<string>();
		}

		public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
		{
			OnCell(CellIndex, Value, NumericResults);
		}

		public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
		{
			OnCell(CellIndex, Text, TextResults);
		}

		private void OnCell<T>(int CellIndex, T value, Dictionary<string, T> results)
		{
			// lookup cellref from index
			var idxs = GetCoordinatesFromTotalSizes(_axisTotalSizes, CellIndex);
			var pt = new Point(idxs[0], idxs[1]);

			if (GetCellRefsForDataCell(pt, out var cellRefs))
				// assign value to cellref, and record that cell ref has already been queried
				foreach (var cellRef in cellRefs)
				{
					// Both the value and the cell ref are recorded, so OnAfterCells can tell which
					// expected cells got no data.
					results[cellRef] = value;
					_cellRefsWithData.Add(cellRef);
				}
		}

		public override void OnAfterCells()
		{
			// update all cellrefs that have a unknown value to blank. Previously would just record that they didn't previously have a value
			foreach (var cellRef in query.CellRefs)
			{
				// Cells that got no data are set to null in NumericResults, even when the results
				// were text.
				if (!_cellRefsWithData.Contains(cellRef))
					NumericResults[cellRef] = default(double?);
			}
		}

		/// <summary> Axis being read </summary>
		private int[] _axisSizes;

		/// <summary> Total size after each axis </summary>
		private int[] _axisTotalSizes;

		/// <summary> Expected result cell references that have actually had data returned for them. </summary>
		private HashSet<string> _cellRefsWithData;

		#endregion
	}
}
