/*
 * Edits a freestyle report laid out on a worksheet as header, column-member and row-member label
 * blocks, with a data area that UpdateDataArea re-derives from the two member blocks after each
 * reshaping. GetMemberInfo and GetCellInfo map sheet cells back to hierarchy and member unique
 * names through caption lookups, a set-dimensionality cache and data engine calls. Drill, pick,
 * edit and insert operations wrap their sheet changes in undoable Commands inside an Action, keep
 * the axis MemberInfoLists aligned with inserted or deleted cells, and record recalc rectangles
 * that GetRecalcArea merges. AddReportChange snapshots whole-report state for undo, and the
 * writeback methods submit and clear offline writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using CustomSelectionItem = TalmeVio.Data.ReportDefinition.CustomSelectionItem;
using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Controller
{
	public partial class FreestyleReportController : UndoableController
	{
		/// <summary>
		/// Metadata and query calls go through this engine, mostly against freeRep.Connection.
		/// </summary>
		protected DataEngine dataEngine;
		protected Workbook book;
		protected FreestyleReport freeRep;
		protected TalmeVioLogger logger;

		/// <summary>
		/// Filled on first read of SupportsParentUniqueName; null means the provider has not been
		/// asked yet.
		/// </summary>
		private bool? _supportsParentUniqueName;
		/// <summary>
		/// Last snapshot from GatherFreestyleState; AddReportChange compares new snapshots against
		/// it, and while it is null the first call only primes it.
		/// </summary>
		private FreestyleState _currentState;
		/// <summary>
		/// Keyed by the hierarchy names joined with "|", valued by the unique names the engine
		/// resolved for them; nothing here clears it, so each distinct name list costs one engine
		/// call for the controller's lifetime.
		/// </summary>
		private readonly Dictionary<string, string[]> _setDimensionalityCache = new Dictionary<string, string[]>();

		public FreestyleReportController(DataEngine dataEngine, Workbook book, FreestyleReport freeRep)
			: base()
		{
			this.dataEngine = dataEngine;
			this.book = book;
			this.freeRep = freeRep;
			// The logger comes from the service provider rather than the constructor arguments.
			this.logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		}

		public FreestyleReport Report => this.freeRep;

		/// <summary>
		/// Asks the provider once for the "PUN_IN_QRY" property and caches the answer;
		/// GetParentUniqueName only trusts parent names stored in caption lookups when this is
		/// true.
		/// </summary>
		bool SupportsParentUniqueName
		{
			get
			{
				if (!this._supportsParentUniqueName.HasValue)
					this._supportsParentUniqueName = this.dataEngine.GetProviderSupportsProp(this.freeRep.Connection, "PUN_IN_QRY");

				return this._supportsParentUniqueName.Value;
			}
		}

		/// <summary>
		/// Fills blank label cells by carrying the last string forward: along each hierarchy row of
		/// the column-member array and down each hierarchy column of the row-member array. For
		/// example ["A", null, null, "B", null] becomes ["A", "A", "A", "B", "B"]. Leading blanks
		/// stay null because lastMem starts as null, and any non-string value counts as blank and
		/// is overwritten. Both arrays are changed in place, and each is assumed to use the same
		/// lower bound in both dimensions.
		/// </summary>
		internal static void FillMemberLabelArrays(object[,] colMems, object[,] rowMems)
		{
			int colLb = colMems.GetLowerBound(0);
			int colCount = colMems.GetLength(0);
			int colMemCount = colMems.GetLength(1);

			int rowLb = rowMems.GetLowerBound(0);
			int rowMemCount = rowMems.GetLength(1);
			int rowCount = rowMems.GetLength(0);

			// In the column array the first index is the hierarchy row and the second is the
			// member column, so labels are carried left to right.
			for (int ci = 0 ; ci < colCount ; ci++)
			{
				string lastMem = null;
				for (int mi = 0 ; mi < colMemCount ; mi++)
				{
					var addr = GetArrVal(colMems, colLb, ci, mi) as string;
					if (addr != null)
						lastMem = addr;
					else
						colMems[colLb + ci, colLb + mi] = lastMem;
				}
			}

			// In the row array the first index is the member row and the second is the hierarchy
			// column, so labels are carried top to bottom.
			for (int mi = 0 ; mi < rowMemCount ; mi++)
			{
				string lastMem = null;
				for (int ci = 0 ; ci < rowCount ; ci++)
				{
					var addr = GetArrVal(rowMems, rowLb, ci, mi) as string;
					if (addr != null)
						lastMem = addr;
					else
						rowMems[rowLb + ci, rowLb + mi] = lastMem;
				}
			}
		}

		/// <summary>
		/// Yields, for each cell of a single-area range that lies inside the data rectangle, the
		/// cell, its sheet position and one (axis, hierarchy index, hierarchy unique name, member
		/// unique name) entry per hierarchy. The first data cell that GetCellInfo resolves becomes
		/// a template along with its caption lookups. Later cells copy the template and only swap
		/// the member names, read from the label arrays, so they avoid fresh engine calls. Cells
		/// that can't be resolved this way fall back to a full GetCellInfo. Cells outside the data
		/// rectangle yield nothing.
		/// </summary>
		protected IEnumerable<(Range Cell, Point CellPosition, (Axes Axis, int HierIdx, string HierUn, string MemUn)[])>
			GetCellInfos(Range range)
		{
			// Cell positions are computed from range.Area below, which only works for one
			// rectangular area.
			if (range.GetAreas().Length > 1)
				throw new ArgumentException("Range can only have one area", nameof(range));

			var dataRect = freeRep.DataRectangle;

			var colMems = freeRep.ColumnMembers.ValueArray;
			var rowMems = freeRep.RowMembers.ValueArray;

			// Left-align each member that is covered by a dim (this adds back in all the blank cells so that we don't choke on GetArrVal out-of-bounds)
			FillMemberLabelArrays(colMems, rowMems);

			int colLb = colMems.GetLowerBound(0);
			int colCount = colMems.GetLength(0);
			int colMemCount = colMems.GetLength(1);

			int rowLb = rowMems.GetLowerBound(0);
			int rowMemCount = rowMems.GetLength(1);
			int rowCount = rowMems.GetLength(0);

			// Fast path
			#region Fast path
			(Axes Axis, int HierIdx, string HierUn, string MemUn)[] sampleMemInfo = null;
			Dictionary<string, Dictionary<string, (string UN, string PUN)>> memLookups = null;
			Dictionary<string, (string UN, string PUN)>[] memLookupsByOrdinal = null;

			// Positions are derived from the enumeration index, which relies on the range
			// enumerating its cells row by row: with an area at X=3, Y=5 and width 4, idx 6 gives
			// rowOffset 1 and colOffset 2, so the position is (5, 6).
			var area = range.Area;
			int idx = 0;

			foreach (var cell in range)
			{
				int rowOffset = idx / area.Width;
				int colOffset = idx % area.Width;
				var cellPosition = new Point(area.X + colOffset, area.Y + rowOffset);
				idx++;

				if (!dataRect.Contains(cellPosition))
					continue;

				// Retried on each data cell until one resolves; after that the template and
				// lookups stay fixed for the rest of the range.
				if (memLookups == null || sampleMemInfo == null)
				{
					if (GetCellInfo(cell, out sampleMemInfo, out memLookups))
						memLookupsByOrdinal = sampleMemInfo
							.Select(x => memLookups.TryGetValue(x.HierUn, out var v) ? v : null)
							.ToArray();
				}

				bool useFast = (sampleMemInfo != null);
				// A copy, so per-cell member names never leak back into the template shared by
				// later cells.
				var ourMemInfo = (sampleMemInfo?.ToArray());
				// A break inside the switch only leaves the switch; clearing useFast is what ends
				// this loop early.
				for (int k = 0 ; useFast && k < ourMemInfo.Length ; k++)
				{
					var (axis, hierIdx, hierUn, _) = ourMemInfo[k];

					switch (axis)
					{
					case Axes.Columns:
						// Column index relative to the data rectangle, which is also the index
						// into the second dimension of the column-member array; for a data
						// rectangle starting at X=6, a cell at X=9 reads label column 3.
						var colIdx = cellPosition.X - dataRect.X;
						if (colIdx < 0 || colIdx >= colMemCount)
						{
							useFast = false;
							break;
						}

						// The column-member array is indexed [hierarchy row, member column], so
						// hierIdx picks the row.
						var colMemCaption = GetArrVal(colMems, colLb, hierIdx, colIdx) as string;
						if (colMemCaption == null || memLookupsByOrdinal[k] == null || !memLookupsByOrdinal[k].TryGetValue(colMemCaption, out var colMemInfo))
						{
							useFast = false;
							break;
						}

						ourMemInfo[k] = (axis, hierIdx, hierUn, colMemInfo.UN);
						break;
					case Axes.Rows:
						// Same idea for rows: the offset from the data rectangle's top is the row
						// in the row-member array.
						var rowIdx = cellPosition.Y - dataRect.Y;
						if (rowIdx < 0 || rowIdx >= rowCount)
						{
							useFast = false;
							break;
						}

						// The row-member array is indexed [member row, hierarchy column], the
						// reverse order of the column case.
						var rowMemCaption = GetArrVal(rowMems, rowLb, rowIdx, hierIdx) as string;
						if (rowMemCaption == null || memLookupsByOrdinal[k] == null || !memLookupsByOrdinal[k].TryGetValue(rowMemCaption, out var rowMemInfo))
						{
							useFast = false;
							break;
						}

						ourMemInfo[k] = (axis, hierIdx, hierUn, rowMemInfo.UN);
						break;
					case Axes.Header:
						// we handled this before the for loop because it's for all cells that use this set, no need to do it every cell
						break;
					default:
						break;
					}
				}

				if (useFast)
				{
					yield return (cell, cellPosition, ourMemInfo);
				}
				else
				{
					// Slow path
					if (GetCellInfo(cell, out var memInfos))
						yield return (cell, cellPosition, memInfos);
					else
						yield return (cell, cellPosition, Array.Empty<(Axes Axis, int HierIdx, string HierUn, string MemUn)>());
				}
			}
			#endregion
		}

		/// <summary>
		/// Adds the same lower bound to both indices, so both dimensions of arr are assumed to
		/// share it.
		/// </summary>
		private static object GetArrVal(object[,] arr, int lb, int i0, int i1)
		{
			return arr[lb + i0, lb + i1];
		}

		/// <summary>
		/// Public form that discards the per-hierarchy caption lookups.
		/// </summary>
		public bool GetCellInfo(Range cell, out (Axes Axis, int HierIdx, string HierUn, string MemUn)[] memInfos)
		{
			return GetCellInfo(cell, out memInfos, out _);
		}

		/// <summary>
		/// Returns false at once when the cell is outside DataArea or DataArea is null. Otherwise
		/// it builds the entries in a fixed order: each header member, then each column-member row
		/// at the cell's column, then each row-member column at the cell's row; GetCellInfos' fast
		/// path depends on that order. Any label that GetMemberInfo can't resolve makes the whole
		/// call return false. memLookups is keyed by hierarchy unique name, and Add throws if the
		/// same hierarchy appears twice.
		/// </summary>
		protected bool GetCellInfo(Range cell, out (Axes Axis, int HierIdx, string HierUn, string MemUn)[] memInfos,
			out Dictionary<string, Dictionary<string, (string UN, string PUN)>> memLookups)
		{
			if (freeRep.DataArea?.Intersect(cell) == null)
			{
				memInfos = null;
				memLookups = null;
				return false;
			}

			var sheet = cell.Worksheet;

			var memInfosTmp = new List<(Axes Axis, int HierIdx, string HierUn, string MemUn)>();
			memLookups = new Dictionary<string, Dictionary<string, (string UN, string PUN)>>();

			// Header
			foreach (var hCell in freeRep.HeaderMembers ?? Enumerable.Empty<Range>())
			{
				if (!GetMemberInfo(hCell, out var axis, out var hierIdx, out var hierUn, out var memUn, out var memLookup))
				{
					memInfos = null;
					memLookups = null;
					return false;
				}
				memInfosTmp.Add((axis, hierIdx, hierUn, memUn));

				if (memLookup != null)
					memLookups.Add(hierUn, memLookup);
			}

			// Columns
			int cellCol = cell.Column;
			// memCol holds the first sheet row of the column-member block; the loop walks down
			// that block in the data cell's column.
			int memCol = freeRep.ColumnMembers.Row;
			for (int i = 0 ; i < freeRep.ColumnMembers.RowCount ; i++)
			{
				var mCell = sheet.Cells[memCol + i, cellCol];
				if (!GetMemberInfo(mCell, out var axis, out var hierIdx, out var hierUn, out var memUn, out var memLookup))
				{
					memInfos = null;
					return false;
				}
				memInfosTmp.Add((axis, hierIdx, hierUn, memUn));

				if (memLookup != null)
					memLookups.Add(hierUn, memLookup);
			}

			// Rows
			int cellRow = cell.Row;
			// memRow holds the first sheet column of the row-member block; the loop walks across
			// it in the data cell's row.
			int memRow = freeRep.RowMembers.Column;
			for (int i = 0 ; i < freeRep.RowMembers.ColumnCount ; i++)
			{
				var mCell = sheet.Cells[cellRow, memRow + i];
				if (!GetMemberInfo(mCell, out var axis, out var hierIdx, out var hierUn, out var memUn, out var memLookup))
				{
					memInfos = null;
					return false;
				}
				memInfosTmp.Add((axis, hierIdx, hierUn, memUn));

				if (memLookup != null)
					memLookups.Add(hierUn, memLookup);
			}

			memInfos = memInfosTmp.ToArray();
			return true;
		}

		public bool GetMemberInfo(Range cell, out Axes axis, out int hierIdx, out string hierUn, out string memUn)
		{
			return GetMemberInfo(cell, out axis, out hierIdx, out hierUn, out memUn, out _);
		}

		/// <summary>
		/// Resolves a label cell to its axis, hierarchy position and unique names. Text cells
		/// borrow the nearest earlier Member cell in their block, which lets a blank or repeated
		/// label stand for the member before it. Header labels use their row offset as the
		/// hierarchy index and resolve through the engine. Column and row labels use their offset
		/// within the block to pick a hierarchy name, then find that hierarchy in the axis member
		/// list. An optional axisLookupCache lets callers share the per-hierarchy caption lookup
		/// across many cells.
		/// </summary>
		protected bool GetMemberInfo(Range cell, out Axes axis, out int hierIdx, out string hierUn, out string memUn,
			out Dictionary<string, (string UN, string PUN)> memLookup,
			Dictionary<string, Dictionary<string, (string UN, string PUN)>> axisLookupCache = null)
		{
			axis = Axes.Unknown;
			hierIdx = -1;
			hierUn = null;
			memUn = null;
			memLookup = null;

			// Steps back one cell at a time, for as many steps as the cell is from the first
			// column of the column-member block (or from the first row of the row-member block
			// otherwise), and stops at the first Member-typed cell. The ref parameter is replaced
			// with that cell, so the rest of GetMemberInfo reads the found member, not the text
			// cell.
			bool offsetUp(ref Range cl)
			{
				Directions dir;
				int amt;
				if(freeRep.ColumnMembers?.Intersect(cl) != null)
				{
					dir = Directions.Vertical;
					amt = cl.Column - freeRep.ColumnMembers.Column;
				}
				else
				{
					dir = Directions.Horizontal;
					amt = cl.Row - freeRep.RowMembers.Row;
				}
				for (int i = 0 ; i < amt ; i++)
				{
					cl = cl.Offset(-1, dir);
					if (cl.ValueType == CellValueTypes.Member)
						return true;
				}
				return false;
			}

			// Only Member cells and Text cells are accepted, and a Text cell only counts if a
			// Member cell precedes it in its block.
			if (cell.ValueType != CellValueTypes.Member)
			{
				if (cell.ValueType != CellValueTypes.Text)
					return false;

				if (!offsetUp(ref cell))
					return false;
			}

			var colsInt = freeRep.ColumnMembers?.Intersect(cell);
			var rowsInt = freeRep.RowMembers?.Intersect(cell);

			if (colsInt == null && rowsInt == null)
			{
				// A cell in neither member block is resolved only if it lies in the header
				// members.
				if (freeRep.HeaderMembers?.Intersect(cell) == null)
					return false;

				axis = Axes.Header;
				hierIdx = cell.Row - freeRep.HeaderMembers.Row;

				// convert hier names to UN
				TupleArray tups = new TupleArray()
				{
					Dimensionality = new StringRangeVariableArray(freeRep.HeaderHierarchies)
				};
				var setDims = GetSetDimensionality(tups);
				hierUn = setDims[hierIdx];
				// A fresh, empty lookup, so GetMemberUniqueName always asks the engine for header
				// members; the lookup is returned to the caller anyway.
				memLookup = new Dictionary<string, (string UN, string PUN)>(StringComparer.CurrentCultureIgnoreCase);
				memUn = GetMemberUniqueName(cell.Value as string, hierUn, memLookup);
				if (memUn == null)
					return false;

				return true;
			}

			// Find hierarchy and offset
			axis = colsInt != null ? Axes.Columns : Axes.Rows;

			// The row within the column block, or the column within the row block, is the position
			// of the hierarchy in the matching hierarchy range; for example, a label in the second
			// row of the column block gives offset 1.
			var offset = axis == Axes.Columns
				? cell.Row - freeRep.ColumnMembers.Row
				: cell.Column - freeRep.RowMembers.Column;
			var hierRng = axis == Axes.Columns
				? freeRep.ColumnHierarchies
				: freeRep.RowHierarchies;

			// convert hier names to UN
			TupleArray hierTups = new TupleArray()
			{
				Dimensionality = new StringRangeVariableArray(hierRng)
			};
			var hierSetDims = GetSetDimensionality(hierTups);

			var offsetHierUn = hierSetDims[offset];
			var hierMemList = freeRep.MembersOnAxis(axis);
			// The index in the axis member list can differ from offset, because it is found by
			// unique name; a null list or a missing name both give -1.
			hierIdx = (hierMemList == null)
				? -1
				: hierMemList.FindIndex(dimMems => dimMems.UniqueName == offsetHierUn);

			// in the strange case where this hier wasn't found on the axis (removed from query because it was behind a ClientCalculatedMember?)
			// the cell knows what it is. This is really only possible if we're at hierarchy position
			if (hierIdx == -1)
			{
				try
				{
					// The fallback uses the sheet offset as the index. Any MetadataException from
					// the validation or member calls makes GetMemberInfo return false after
					// logging a warning.
					hierIdx = offset;
					hierUn = hierSetDims[hierIdx];
					// validate this hierarchy (just in case we're wrong)
					dataEngine.GetHierProp(freeRep.Connection, hierUn, "HIERARCHY_UNIQUE_NAME");

					var capt = cell.Value as string;
					memUn = dataEngine.GetMemberUniqueNameFromCaptionOrKey(freeRep.Connection, hierUn, capt);
					// we cannot cheaply get a lookup cache to pass in, but we can populate one-by-one
					string parUn = dataEngine.GetMemberProp(freeRep.Connection, memUn, "PARENT_UNIQUE_NAME");
					// One entry keyed by the cell caption, holding the member and parent unique
					// names, in the same shape as the lookups built by GetHierarchyMembersLookup.
					memLookup = new Dictionary<string, (string UN, string PUN)>(
						StringComparer.CurrentCultureIgnoreCase);
					memLookup.Add(capt, (memUn, parUn));

					return true;
				}
				catch (MetadataException ex)
				{
					logger.Warning(ex, "Error in GetMemberInfo.");
					return false;
				}
			}

			// Find member info
			var hierListInfo = hierMemList[hierIdx];
			hierUn = hierListInfo.UniqueName;

			// A cached lookup is reused when the caller supplied a cache holding one for this
			// hierarchy; otherwise the lookup is built from the axis members and stored in the
			// cache if there is one.
			if (axisLookupCache == null || !axisLookupCache.TryGetValue(hierUn, out memLookup))
			{
				memLookup = GetHierarchyMembersLookup(hierListInfo);
				axisLookupCache?.Add(hierUn, memLookup);
			}

			memUn = GetMemberUniqueName(cell.Value as string, hierUn, memLookup);
			if (memUn == null)
				return false;

			return true;
		}

		/// <summary>
		/// Converts the hierarchy names held in tups to unique names through the engine, caching by
		/// the "|"-joined names: ["[A]", "[B]"] is keyed as "[A]|[B]". A null or empty name list is
		/// returned as it is, without an engine call. Callers index the result by position within
		/// the hierarchy range. InsertMembersExec calls the engine directly instead of using this
		/// cache.
		/// </summary>
		string[] GetSetDimensionality(TupleArray tups)
		{
			var dimSetVal = tups.Dimensionality?.Value;
			if (dimSetVal == null || dimSetVal.Length == 0)
				return dimSetVal;

			// convert hier names to UN
			// cache it as it's super slow

			var tupsKey = dimSetVal.Join("|");
			if (!_setDimensionalityCache.TryGetValue(tupsKey, out string[] setDims))
			{
				setDims = dataEngine.GetSetDimensionality(freeRep.Connection, tups);
				_setDimensionalityCache[tupsKey] = setDims;
			}

			return setDims;
		}

		/// <summary>
		/// Chooses between drilling up and drilling down by looking at the next label in the drill
		/// direction, which is one cell before the clicked cell when the axis drills reversed. If
		/// that label's parent is the clicked member, the member is already expanded and DrillUp
		/// collapses it; otherwise DrillDown inserts its children. For example, clicking "Total"
		/// when the next label is "East" and East's parent is Total drills up. A next cell with no
		/// string value always drills down.
		/// </summary>
		public bool Drill(Range cell, out Axes axis, out bool drillUp, out Rectangle recalcArea)
		{
			drillUp = false;

			if (!GetMemberInfo(cell, out axis, out var hierIdx, out var hierUn, out var memUn, out var memLookup))
			{
				recalcArea = RecalcNoneArea;
				return false;
			}

			var offsetDir = (axis == Axes.Columns) ? Directions.Vertical : Directions.Horizontal;
			var offsetAmt = this.freeRep.GetAxis(axis).DrillHierarchyReversed ? -1 : 1;

			var cellToCheck = cell.Offset(offsetAmt, offsetDir);
			if (!(cellToCheck.Value is string cellText))
				drillUp = false;
			else
			{
				var toCheckParent = GetParentUniqueName(cellText, hierUn, memLookup);
				drillUp = toCheckParent == memUn;
			}

			// Drill up reports RecalcNoneArea here and from its command, so callers get no data
			// recalc area back from it.
			if (drillUp)
			{
				recalcArea = RecalcNoneArea;
				return DrillUp(cell, axis, offsetDir, offsetAmt, hierUn, memLookup, memUn, cellToCheck);
			}
			else
				return DrillDown(cell, axis, hierIdx, memUn, out recalcArea);
		}

		/// <summary>
		/// Deletes the clicked member's whole column, from the top of the column-member block to
		/// the bottom of the data area, or its whole row across to the data area's right edge. It
		/// runs DeleteMembersExec straight away instead of through CreateAction, and reports
		/// RecalcAllArea.
		/// </summary>
		public bool DeleteMember(Range cell, out Axes axis, out Rectangle recalcArea)
		{
			recalcArea = RecalcNoneArea;

			if (!GetMemberInfo(cell, out axis, out var hierIdx, out var hierUn, out var memUn))
				return false;

			Rectangle deleteArea;
			if (axis == Axes.Columns)
				deleteArea = DrawingExtensions.RectangleFromRowAndColumn(
					freeRep.ColumnMembers.Row, cell.Column,
					freeRep.DataArea.Row + freeRep.DataArea.RowCount - 1, cell.Column
				);
			else
				deleteArea = DrawingExtensions.RectangleFromRowAndColumn(
					cell.Row, freeRep.RowMembers.Column,
					cell.Row, freeRep.DataArea.Column + freeRep.DataArea.ColumnCount - 1
				);

			DeleteMembersExec(cell, axis, deleteArea);

			recalcArea = RecalcAllArea;
			return true;
		}

		/// <summary>
		/// Inserts the engine's children of the member as new labels, using the dictionary form of
		/// GetMemberText.
		/// </summary>
		private bool DrillDown(Range cell, Axes axis, int hierIdx, string drilledMemUn, out Rectangle recalcArea)
		{
			var children = this.dataEngine.GetMemberChildren(this.freeRep.Connection, drilledMemUn);
			return InsertMembers(cell, axis, hierIdx, drilledMemUn, children, GetMemberText, out recalcArea);
		}

		/// <summary>
		/// Each DrillTo variant only supplies the MemberSelection built from the clicked member's
		/// unique name: Level with the given level, Descendants or LowestDescendants with 0.
		/// </summary>
		public bool DrillToLevel(Range cell, int level, out Axes axis, out Rectangle recalcArea)
		{
			return DrillTo(cell, out axis, out recalcArea, drilledMemUn =>
				new MemberSelection(dataEngine.InitMember(freeRep.Connection, drilledMemUn),
					MemberSelectionType.Level, level));
		}

		public bool DrillToDescendants(Range cell, out Axes axis, out Rectangle recalcArea)
		{
			return DrillTo(cell, out axis, out recalcArea, drilledMemUn =>
				new MemberSelection(dataEngine.InitMember(freeRep.Connection, drilledMemUn),
					MemberSelectionType.Descendants, 0));
		}

		public bool DrillToLeaves(Range cell, out Axes axis, out Rectangle recalcArea)
		{
			return DrillTo(cell, out axis, out recalcArea, drilledMemUn =>
				new MemberSelection(dataEngine.InitMember(freeRep.Connection, drilledMemUn),
					MemberSelectionType.LowestDescendants, 0));
		}

		public bool DrillToParent(Range cell, out Axes axis, out Rectangle recalcArea)
		{
			return DrillToParentAndSiblings(cell, out axis, out recalcArea, false);
		}

		public bool DrillToParentAndSiblings(Range cell, out Axes axis, out Rectangle recalcArea)
		{
			return DrillToParentAndSiblings(cell, out axis, out recalcArea, true);
		}

		/// <summary>
		/// Replaces the clicked label with its parent's text and, when andSiblings is set, inserts
		/// all the parent's children after it, which include the clicked member again. Both steps
		/// go into one Action, so a single undo reverses them together. A member with no parent
		/// unique name changes nothing and returns false.
		/// </summary>
		public bool DrillToParentAndSiblings(Range cell, out Axes axis, out Rectangle recalcArea, bool andSiblings)
		{
			if (!GetMemberInfo(cell, out axis, out var hierIdx, out _, out var memUn))
			{
				recalcArea = RecalcNoneArea;
				return false;
			}

			var parUn = dataEngine.GetMemberProp(freeRep.Connection, memUn, "PARENT_UNIQUE_NAME");
			if (parUn == null)
			{
				recalcArea = RecalcNoneArea;
				return false;
			}

			var parMemberMeta = dataEngine.GetMemberProps(freeRep.Connection, parUn);
			var parText = GetMemberText(parMemberMeta);
			const string opName = "Drill to parent";
			Action parentSwitchAction = CreateAction(opName);
			EditMember(cell, axis, parText, true, parentSwitchAction);
			if (andSiblings)
			{
				var siblings = dataEngine.GetMemberChildren(freeRep.Connection, parUn);
				if (siblings.Count > 0)
				{
					var level = int.Parse(siblings[0]["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture);
				}
				// drilledMemUn is null here, so InsertMembersExec skips its blank-preserving
				// relabel step.
				InsertMembers(cell, axis, hierIdx, null, siblings, GetMemberText, parentSwitchAction);
			}
			// The edit and the insert only run now, when the Action executes; the recalc area is
			// the union of both commands' areas.
			ExecuteAndAddAction(parentSwitchAction);
			recalcArea = GetRecalcArea(parentSwitchAction);
			return true;
		}

		public bool EditHeader(Range cell, object value, out Rectangle recalcArea)
		{
			const string opName = "Edit header";
			Action memberEditAction = CreateAction(opName);
			EditHeader(cell, value, memberEditAction);
			ExecuteAndAddAction(memberEditAction);
			recalcArea = GetRecalcArea(memberEditAction);
			return true;
		}

		/// <summary>
		/// Records an undoable header edit with RecalcAllArea for both execute and undo. The old
		/// content is taken as the formula when the cell has one, so undo restores formulas rather
		/// than their results. Both closures fetch the cell again by worksheet and location instead
		/// of holding the Range.
		/// </summary>
		MemberEditOpReturn EditHeader(Range cell, object newValue, Action action)
		{
			object oldText = cell.HasFormula ? cell.Formula : (object)cell.Value;

			var recalcArea = RecalcAllArea;

			var editReturn = new MemberEditOpReturn()
			{
				axis = Axes.Header,
				execRecalcArea = recalcArea,
				undoRecalcArea = recalcArea
			};

			var cellSheet = cell.Worksheet;
			var cellLocation = cell.Location;
			var editCommand = new EditMembersCommand(
				execute: () => {
					var c = cellSheet.Cells[cellLocation];
					EditHeaderExec(c, newValue);
				},
				undo: () => {
					var c = cellSheet.Cells[cellLocation];
					EditHeaderExec(c, oldText);
				},
				memberRet: editReturn
			);
			action.Commands.Add(editCommand);
			return editReturn;
		}

		/// <summary>
		/// A string starting with '=' is written as a formula; any other value goes through
		/// EscapeValue, which prefixes strings with an apostrophe.
		/// </summary>
		void EditHeaderExec(Range cell, object value)
		{
			if (value is string formula && !formula.IsNullOrEmpty() && formula[0] == '=')
				cell.Formula = formula;
			else
				cell.Value = EscapeValue(value);
			OnAfterReportAction();
		}

		/// <summary>
		/// Runs the given report through a MemberInfoReader and uses the first hierarchy's column
		/// members. The first member replaces the clicked label and the rest are inserted after it,
		/// all in one undoable Action. An empty result returns false and changes nothing.
		/// </summary>
		public bool PickMembers(Range cell, Report rep, out Axes axis, out Rectangle recalcArea)
		{
			if (!GetMemberInfo(cell, out axis, out var hierIdx, out var hierUn, out var memUn))
			{
				recalcArea = RecalcNoneArea;
				return false;
			}

			var memberReader = new MemberInfoReader();
			dataEngine.ExecuteQueryReader(rep, memberReader);

			if (memberReader.AxisMembers.TryGetValue(Axes.Columns, out var mems)
				&& mems.Count > 0 &&
				mems[0].Count > 0)
			{
				var columnMems = mems[0];

				const string opName = "Pick members";
				Action pickMembersAction = CreateAction(opName);
				// controller calcs need first member on cell
				var topMem = columnMems[0];
				// Removing the first member from the list means InsertMembers only adds the
				// remaining ones.
				columnMems.RemoveAt(0);
				var topMemText = GetMemberText(topMem);
				EditMember(cell, axis, topMemText, true, pickMembersAction);
				InsertMembers(cell, axis, hierIdx, null, columnMems, GetMemberText, pickMembersAction);
				ExecuteAndAddAction(pickMembersAction);
				recalcArea = GetRecalcArea(pickMembersAction);
				return true;
			}
			else
			{
				recalcArea = RecalcNoneArea;
				return false;
			}
		}

		/// <summary>
		/// Records an undoable label edit. The old text is read now, while the location and the
		/// recalc area are taken when execute runs; undo writes back to the location execute used
		/// and reports the same recalc area.
		/// </summary>
		MemberEditOpReturn EditMember(Range cell, Axes axis, string newText, bool expandCalcForBlankMembers, Action action)
		{
			var oldText = cell.Text;
			var cellSheet = cell.Worksheet;
			Point appliedAt = Point.Empty;
			var editReturn = new MemberEditOpReturn()
			{
				axis = axis
			};

			var editCommand = new EditMembersCommand(
				execute: () => {
					appliedAt = cell.Location;
					var c = cellSheet.Cells[appliedAt];
					var recalcArea = MemberRecalcArea(c, axis, expandCalcForBlankMembers);
					editReturn.execRecalcArea = recalcArea;
					editReturn.undoRecalcArea = recalcArea;
					EditMemberExec(c, axis, newText);
				},
				undo: () => {
					var c = cellSheet.Cells[appliedAt];
					EditMemberExec(c, axis, oldText);
				},
				memberRet: editReturn
			);

			action.Commands.Add(editCommand);
			return editReturn;
		}

		/// <summary>
		/// Returns the strip of the data area under a column member or beside a row member, ext
		/// cells wide. For example, a column member in column 7 with an extent of 3, and a data
		/// area starting at row 10 with 20 rows, gives Rectangle(7, 10, 3, 20).
		/// </summary>
		private Rectangle MemberRecalcArea(Range cell, Axes axis, bool expandCalcForBlankMembers)
		{
			var ext = expandCalcForBlankMembers ? GetMemberExtent(cell, axis) : 1;
			var dataAreaTLoc = axis == Axes.Columns
				? new Point(cell.Column, freeRep.DataArea.Row)
				: new Point(freeRep.DataArea.Column, cell.Row);

			var dataAreaSize = axis == Axes.Columns
				? new Size(ext, freeRep.DataArea.RowCount)
				: new Size(freeRep.DataArea.ColumnCount, ext);

			return new Rectangle(dataAreaTLoc, dataAreaSize);
		}

		void EditMemberExec(Range cell, Axes axis, string text)
		{
			cell.Value = EscapeValue(text);
			OnAfterReportAction();
		}

		/// <summary>
		/// Builds a throwaway report on the same connection, adds the selection for the clicked
		/// member to that hierarchy's dimension, moves it to columns and forces rows to the empty
		/// set "{ }", so the query returns just that member set on columns. The first column
		/// hierarchy's members are then inserted after the clicked label.
		/// </summary>
		bool DrillTo(Range cell, out Axes axis, out Rectangle recalcArea,
			Func<string, MemberSelection> getSelection)
		{
			if (!GetMemberInfo(cell, out axis, out var hierIdx, out var hierUn, out var memUn, out var memLookp))
			{
				recalcArea = RecalcNoneArea;
				return false;
			}

			var conn = freeRep.Connection;
			var drillRep = dataEngine.BuildReport(conn, false);

			var dim = drillRep.FindDimension(hierUn);
			var newSel = getSelection.Invoke(memUn);
			dim.MemberSelections.Add(newSel);
			dim.Move(Axes.Columns);
			drillRep.Axes[Axes.Rows].MdxOverride = new StringVariable("{ }");

			MemberInfoReader mir = new MemberInfoReader();
			dataEngine.ExecuteQueryReader(drillRep, mir);

			if (mir.AxisMembers.TryGetValue(Axes.Columns, out var mems) && mems.Count > 0)
				return InsertMembers(cell, axis, hierIdx, memUn, mems[0], GetMemberText, out recalcArea);
			else
			{
				recalcArea = RecalcNoneArea;
				return false;
			}
		}

		/// <summary>
		/// Wraps the insert in a "Drill down" Action; an empty member list returns false without
		/// creating an Action, so nothing reaches the undo stack.
		/// </summary>
		bool InsertMembers<T>(Range cell, Axes axis, int hierIdx, string drilledMemUn,
			List<T> members, Func<T, string> getMemText, out Rectangle recalcArea)
		{
			if (members.Count == 0)
			{
				recalcArea = RecalcNoneArea;
				return false;
			}

			const string opName = "Drill down";
			Action drillDownAction = CreateAction(opName);
			InsertMembers(cell, axis, hierIdx, drilledMemUn, members, getMemText, drillDownAction);
			ExecuteAndAddAction(drillDownAction);
			recalcArea = GetRecalcArea(drillDownAction);
			return true;
		}

		/// <summary>
		/// The execute closure records the inserted area and recalc area as it runs, and undo
		/// deletes exactly that recorded area. The member list is kept on the return object so
		/// MembersSuppressed can drop entries that a later refresh suppresses.
		/// </summary>
		DrillDownReturn InsertMembers<T>(Range cell, Axes axis, int hierIdx, string drilledMemUn,
			List<T> members, Func<T, string> getMemText, Action action)
		{
			var drillRet = new DrillDownReturn<T>
			{
				axis = axis,
				members = members,
			};

			var cellSheet = cell.Worksheet;
			var drillCommand = new EditMembersCommand(
				execute: () => {
					var c = cellSheet.Cells[cell.Location];
					drillRet.inserted = InsertMembersExec(c, axis, hierIdx, drilledMemUn, members, getMemText,
						out var inserteArea, out var recalcArea);
					drillRet.execRecalcArea = recalcArea;
					drillRet.insertedArea = inserteArea;
				},
				undo: () => {
					DeleteMembersExec(cell, axis, drillRet.insertedArea);
					drillRet.undoRecalcArea = RecalcNoneArea;
				},
				memberRet: drillRet);
			action.Commands.Add(drillCommand);
			return drillRet;
		}

		/// <summary>
		/// Inserts blank cells for the new members across the member block and the data area, grows
		/// the member range, re-derives the data area, and writes labels row by row through the
		/// member block (or column by column for rows). Only the row at the drilled hierarchy gets
		/// the new member texts; inner hierarchy rows, and all rows when RepeatMemberLabels is on,
		/// get the existing label copied across the new cells. When KeepParentWhenDrilling is off,
		/// the first new member overwrites the parent's cell, so one fewer cell is inserted.
		/// </summary>
		bool InsertMembersExec<T>(Range cell, Axes axis, int hierIdx, string drilledMemUn, List<T> members, Func<T, string> getMemText,
			out Rectangle insertedArea, out Rectangle recalcArea)
		{
			if (members.Count == 0)
			{
				insertedArea = Rectangle.Empty;
				recalcArea = RecalcNoneArea;
				return false;
			}

			var hierRng = axis == Axes.Columns
				? freeRep.ColumnHierarchies
				: freeRep.RowHierarchies;

			var tups = new TupleArray()
			{
				Dimensionality = new StringRangeVariableArray(hierRng)
			};
			var hc = dataEngine.GetSetDimensionality(freeRep.Connection, tups);
			var allHiers = dataEngine.GetHierarchies(freeRep.Connection).Select(h => h["HIERARCHY_UNIQUE_NAME"]).ToHashSet();

			// hierIsRealHier marks which positions in the hierarchy range are hierarchies the
			// engine lists; only those advance visRealHierCount below, so hierIdx, counted among
			// real hierarchies, can be matched to a sheet row.
			var hierIsRealHier = hc.Select(h => allHiers.Contains(h)).ToArray(); // is this a real hiearchy (like [Accounts]),
																// represents an overlap (like [Measures]), or no expansion at all (null hier e.g. MemberSelectionType.CubeMeasures)

			var sheet = cell.Worksheet;
			var freeAxis = freeRep.GetAxis(axis);
			var insertValues = GetInsertValues(axis, members, getMemText);

			if (axis == Axes.Columns)
			{
				int cellColumn = cell.Column;
				// True when the clicked cell is the last column of the column-member block, in
				// which case there is no following cell to relabel.
				bool insertAcrossDestFirst = cellColumn == freeRep.ColumnMembers.Column + freeRep.ColumnMembers.ColumnCount - 1;

				int top = freeRep.ColumnMembers.Row;
				// Example: clicking column 8 with 3 members inserts columns 9 to 11, or columns 8
				// to 10 when drilling reversed, which pushes the parent right to column 11.
				int left = cellColumn + 1; // Drill replaces member (so we don't add a column), Across inserts (so we do)
				int bottom = freeRep.DataArea.Row + freeRep.DataArea.RowCount - 1;
				int right = cellColumn + members.Count; // Insert extra columns to paste to 

				if (freeAxis.DrillHierarchyReversed) // when drilling backwards, we place new rows before the old one
				{
					left -= 1;
					right -= 1;
				}

				var membersArea = freeRep.ColumnMembers.Area;
				insertedArea = DrawingExtensions.RectangleFromRowAndColumn(top, left, bottom, right);
				// Without KeepParentWhenDrilling the inserted area shrinks by one; in the example
				// above only columns 9 and 10 are inserted.
				if(!freeRep.KeepParentWhenDrilling)
					insertedArea.Width -= 1;
				InsertCells(axis, sheet, insertedArea);

				var newArea = new Rectangle(membersArea.X, membersArea.Y, membersArea.Width + members.Count, membersArea.Height);
				if (!freeRep.KeepParentWhenDrilling)
					newArea.Width -= 1;

				// The member range has to be reassigned before UpdateDataArea, which derives the
				// data area from it.
				freeRep.ColumnMembers = freeRep.ColumnMembers.Worksheet.Cells[newArea];

				UpdateDataArea();

				// Paste result
				recalcArea = DrawingExtensions.RectangleFromRowAndColumn(
					top + freeRep.ColumnMembers.RowCount, left,
					bottom, right);
				// Offset moves the area one column left, so it covers the parent's column, which
				// now holds the first new member.
				if (!freeRep.KeepParentWhenDrilling)
					recalcArea.Offset(-1, 0); // slightly larger than the data we've just added

				var firstRow = freeRep.ColumnMembers.Row;
				// Starts at -1 so the first real hierarchy row counts as 0. With hierIsRealHier
				// [false, true, true] and hierIdx 1, only i = 2 is the current level; a non-real
				// row straight after the matching real row also counts as current, which is why
				// writing is further limited by quietHier.
				int visRealHierCount = -1;
				for (int i = 0 ; i < freeRep.ColumnMembers.RowCount ; i++)
				{
					var quietHier = hierIsRealHier[i];
					if (quietHier) visRealHierCount++;

					var currentLevel = visRealHierCount == hierIdx;

					// Example with KeepParentWhenDrilling on, column 8 and 3 members: other rows
					// span 8 to 11, and the drilled row skips the parent to span 9 to 11. With it
					// off, the span starts at 7 and the drilled row covers 8 to 10, overwriting
					// the parent.
					var baseFrom = cellColumn;
					if (!freeRep.KeepParentWhenDrilling)
						baseFrom--;
					var baseTo = baseFrom + members.Count;

					if (currentLevel)
					{
						if (freeAxis.DrillHierarchyReversed)
							baseTo--;
						else
							baseFrom++;
					}

					var addressArea = sheet.Cells[firstRow + i, baseFrom, firstRow + i, baseTo];

					if (currentLevel)
					{
						if (quietHier)
						{
							addressArea.Value = EscapeValues(insertValues);

							// With Preserve blank handling, the cell after the new labels may be a
							// Text cell that inherits through offsetUp from the nearest Member
							// cell before it, which is now the last inserted member. Writing a
							// label there gives it text of its own, but only when its column's
							// labels are not all blank.
							if (freeRep.BlankHandling == CustomSelectionItem.BlankHandling.Preserve && drilledMemUn != null)
							{
								var memLastCol = addressArea.Column + addressArea.ColumnCount;
								if (!insertAcrossDestFirst)
								{
									var cellAfterInserted = sheet.Cells[firstRow + i, memLastCol];
									if (cellAfterInserted.ValueType == CellValueTypes.Text // destination
										&& !IsBlankArea(sheet.Cells[firstRow, cellAfterInserted.Column, firstRow + freeRep.ColumnMembers.RowCount - 1, cellAfterInserted.Column])) // other row member labels aren't blank
									{
										// Uses the clicked cell's current value, or the drilled
										// member's text from the engine when that value isn't a
										// string.
										var origText = cell.Value as string;
										if (origText == null)
										{
											var memProps = dataEngine.GetMemberProps(freeRep.Connection, drilledMemUn);
											origText = GetMemberText(memProps);
										}
										cellAfterInserted.Value = EscapeValue(origText);
									}
								}
							}
						}
					}
					else
					{
						// In a reversed drill with Preserve and no repeated labels, an outer
						// hierarchy's label sits in the last cell of the span, where the parent
						// was pushed; it is moved to the first cell so the label stays at the
						// start of its run.
						if (freeRep.BlankHandling == CustomSelectionItem.BlankHandling.Preserve && visRealHierCount < hierIdx && !freeRep.RepeatMemberLabels
							&& freeAxis.DrillHierarchyReversed
							&& addressArea.ColumnCount > 1)
						{
							addressArea.FirstCell.Value = EscapeValue(addressArea.LastCell.Value);  // move last cell
							addressArea.LastCell.Value = null;
						}

						// Inner hierarchies are copied across the new cells, toward the start when
						// drilling reversed, so each new column carries its outer labels.
						if (visRealHierCount > hierIdx || freeRep.RepeatMemberLabels) // populate member descriptions
						{
							if (freeAxis.DrillHierarchyReversed)
								addressArea.FillLeft();
							else
								addressArea.FillRight();
						}
					}
				}
			}
			else
			{
				// The row branch mirrors the column branch with rows and columns swapped.
				int cellRow = cell.Row;
				bool insertAcrossDestFirst = cellRow == freeRep.RowMembers.Row + freeRep.RowMembers.RowCount - 1;

				int top = cellRow + 1; // Drill replaces member (so we don't add a row), Across inserts (so we do)
				int left = freeRep.RowMembers.Column;
				int bottom = cellRow + members.Count; // Insert extra rows to paste to 
				int right = freeRep.DataArea.Column + freeRep.DataArea.ColumnCount - 1;

				if (freeAxis.DrillHierarchyReversed) // when drilling backwards, we place new rows before the old one
				{
					top -= 1;
					bottom -= 1;
				}

				var membersArea = freeRep.RowMembers.Area;
				insertedArea = DrawingExtensions.RectangleFromRowAndColumn(top, left, bottom, right);
				if (!freeRep.KeepParentWhenDrilling)
					insertedArea.Height -= 1;
				InsertCells(axis, sheet, insertedArea);

				var newArea = new Rectangle(membersArea.X, membersArea.Y, membersArea.Width, membersArea.Height + members.Count);
				if (!freeRep.KeepParentWhenDrilling)
					newArea.Height -= 1;

				freeRep.RowMembers = freeRep.RowMembers.Worksheet.Cells[newArea];

				UpdateDataArea();

				// Paste result
				recalcArea = DrawingExtensions.RectangleFromRowAndColumn(top, left + freeRep.RowMembers.ColumnCount,
					bottom, right);
				if (!freeRep.KeepParentWhenDrilling)
					recalcArea.Offset(0, -1);

				var firstCol = freeRep.RowMembers.Column;
				int visRealHierCount = -1;
				for (int i = 0 ; i < freeRep.RowMembers.ColumnCount ; i++)
				{
					var quietHier = hierIsRealHier[i];
					if (quietHier) visRealHierCount++;

					var currentLevel = visRealHierCount == hierIdx;

					var baseFrom = cellRow;
					if (!freeRep.KeepParentWhenDrilling)
						baseFrom--;
					var baseTo = baseFrom + members.Count;

					if (currentLevel)
					{
						if (freeAxis.DrillHierarchyReversed)
							baseTo--;
						else
							baseFrom++;
					}

					var addressArea = sheet.Cells[baseFrom, firstCol + i, baseTo, firstCol + i];

					if (currentLevel) // only replace members at the current drill level
					{
						if (quietHier) // but only do this if they've got a real hierarchy!
						{
							addressArea.Value = EscapeValues(insertValues);
							if (freeRep.BlankHandling == CustomSelectionItem.BlankHandling.Preserve && drilledMemUn != null)
							{
								var memLastRow = addressArea.Row + addressArea.RowCount;
								if (!insertAcrossDestFirst)
								{
									var cellAfterInserted = sheet.Cells[memLastRow, firstCol + i];
									if (cellAfterInserted.ValueType == CellValueTypes.Text // destination
										&& !IsBlankArea(sheet.Cells[cellAfterInserted.Row, firstCol, cellAfterInserted.Row, firstCol + freeRep.RowMembers.ColumnCount - 1])) // other row member labels aren't blank
									{
										var origText = cell.Value as string;
										if (origText == null)
										{
											var memProps = dataEngine.GetMemberProps(freeRep.Connection, drilledMemUn);
											origText = GetMemberText(memProps);
										}
										cellAfterInserted.Value = EscapeValue(origText);
									}
								}
							}
						}
					}
					else
					{
						if (freeRep.BlankHandling == CustomSelectionItem.BlankHandling.Preserve && visRealHierCount < hierIdx
							&& !freeRep.RepeatMemberLabels && freeAxis.DrillHierarchyReversed && addressArea.RowCount > 1)
						{
							addressArea.FirstCell.Value = EscapeValue(addressArea.LastCell.Value);  // move last cell
							addressArea.LastCell.Value = null;
						}

						if (visRealHierCount > hierIdx || freeRep.RepeatMemberLabels) // populate member descriptions
						{
							if (freeAxis.DrillHierarchyReversed)
								addressArea.FillUp();
							else
								addressArea.FillDown();
						}
					}
				}
			}
			OnAfterReportAction();
			return true;
		}

		/// <summary>
		/// True when every cell is null or an empty string; any other value, including numbers,
		/// counts as content.
		/// </summary>
		static bool IsBlankArea(Range rng)
		{
			return ((object[,])rng.ValueArray).Cast<object>().All(x => {
				return x switch
				{
					null => true,
					string str => string.IsNullOrEmpty(str),
					_ => false
				};
			});
		}

		/// <summary>
		/// A zero-width or zero-height area is a no-op, which is how undoing a drill that inserted
		/// nothing behaves. The member area is read before deleting because the shrink is relative
		/// to its size before the sheet changes.
		/// </summary>
		void DeleteMembersExec(Range cell, Axes axis, Rectangle insertedArea)
		{
			if (insertedArea.Width == 0 || insertedArea.Height == 0)
				return;

			var sheet = cell.Worksheet;
			var currentMemberArea = axis == Axes.Columns
				? freeRep.ColumnMembers.Area
				: freeRep.RowMembers.Area;

			DeleteCells(axis, sheet, insertedArea, out _);

			if (axis == Axes.Columns)
			{
				var newArea = new Rectangle(currentMemberArea.X, currentMemberArea.Y,
					currentMemberArea.Width - insertedArea.Width, currentMemberArea.Height);
				freeRep.ColumnMembers = freeRep.ColumnMembers.Worksheet.Cells[newArea];
			}
			else
			{
				var newArea = new Rectangle(currentMemberArea.X, currentMemberArea.Y,
					currentMemberArea.Width, currentMemberArea.Height - insertedArea.Height);
				freeRep.RowMembers = freeRep.RowMembers.Worksheet.Cells[newArea];
			}
			UpdateDataArea();

			OnAfterReportAction();
		}

		/// <summary>
		/// Deletes the rectangle on the sheet, shifting cells left for columns or up for rows;
		/// Rectangle's Right and Bottom are exclusive, hence the -1 for the inclusive sheet call.
		/// It also removes the matching entries from each hierarchy's member list and returns them,
		/// so undo can restore them. memStart is relative to the member block start, read before
		/// the member range is reassigned: a rectangle at column 10 with members starting at column
		/// 5 and width 2 removes entries 5 and 6.
		/// </summary>
		void DeleteCells(Axes axis, Worksheet sheet, Rectangle rect, out List<MemberInfoList> deletedMembers)
		{
			var deleteDest = axis == Axes.Columns
				? DeleteShiftDirection.Left
				: DeleteShiftDirection.Up;
			sheet.DeleteCells(rect.Y, rect.X, rect.Bottom - 1, rect.Right - 1, deleteDest);

			int memStart = axis == Axes.Columns
				? rect.Left - freeRep.ColumnMembers.Column
				: rect.Top - freeRep.RowMembers.Row;

			int memCount = axis == Axes.Columns
				? rect.Width
				: rect.Height;

			var allDimMembers = freeRep.MembersOnAxis(axis);
			if (allDimMembers != null)
			{
				deletedMembers = new List<MemberInfoList>(allDimMembers.Count);

				//Remove members
				foreach (var mLi in allDimMembers)
				{
					var removed = new MemberInfoList(mLi.UniqueName, null, memCount);
					removed.AddRange(mLi.Skip(memStart).Take(memCount));
					deletedMembers.Add(removed);

					// Clamps the count when the rectangle runs past the end of a member list, so
					// RemoveRange stays in bounds.
					if (memStart + memCount > mLi.Count)
						memCount = mLi.Count - memStart;

					mLi.RemoveRange(memStart, memCount);
				}
			}
			else
				deletedMembers = null;

		}

		/// <summary>
		/// Inserts blank cells that shift right or down and are cleared, then inserts the same
		/// number of blank MemberInfos into each hierarchy's member list at the matching position,
		/// appending when that position lies past the list's end. memStart is computed before the
		/// sheet changes so it refers to the block as it was.
		/// </summary>
		void InsertCells(Axes axis, Worksheet sheet, Rectangle rect)
		{
			int memStart = axis == Axes.Columns
				? rect.Left - freeRep.ColumnMembers.Column
				: rect.Top - freeRep.RowMembers.Row;

			int memCount = axis == Axes.Columns
				? rect.Width
				: rect.Height;

			var allDimMembers = freeRep.MembersOnAxis(axis);

			var blanks = Enumerable.Repeat(GetBlankMemberInfo(), memCount);

			var insertDest = axis == Axes.Columns
				? InsertShiftDirection.Right
				: InsertShiftDirection.Down;

			sheet.InsertCells(rect.Y, rect.X, rect.Bottom - 1, rect.Right - 1, insertDest, InsertedValueHandling.Clear);

			// Insert blank members
			if (allDimMembers != null)
			{
				foreach (var mLi in allDimMembers)
				{
					if (memStart > mLi.Count)
						mLi.AddRange(blanks);
					else
						mLi.InsertRange(memStart, blanks);
				}
			}
		}

		/// <summary>
		/// A Null-typed placeholder used for inserted positions until a refresh fills in real
		/// members.
		/// </summary>
		public static MemberInfo GetBlankMemberInfo()
		{
			return new MemberInfo(null, null, -1, MemberDisplayInfo.MDX, null, MemberInfo.MemberTypes.Null); // empty shouldn't really matter for write back
		}

		/// <summary>
		/// Counts how many consecutive labels after the clicked cell are descendants of it. A label
		/// counts if its parent is the clicked member or any label already counted; if not,
		/// findParentInChildren looks for it among the engine's children of those members. For
		/// example, after "Total" come "East" (parent Total), "Boston" (parent East) and "Other"
		/// (another parent): the count stops at 2. A count of 0 returns false without an Action;
		/// otherwise an undoable "Drill up" removes that many labels.
		/// </summary>
		bool DrillUp(Range cell, Axes axis, Directions dir, int offset,
			string hierUn, Dictionary<string, (string UN, string PUN)> memLookp,
			string drilledMemUn, Range cellToCheck)
		{
			HashSet<string> consideredParents = new HashSet<string>() { drilledMemUn };
			HashSet<string> fetchedParChildren = new HashSet<string>();
			Dictionary<string, string> childCaptions = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
			string cellText;

			int drillUpCount = 0;
			for (; (cellText = cellToCheck.Value as string) != null; cellToCheck = cellToCheck.Offset(offset, dir))
			{
				var parUn = GetParentUniqueName(cellText, hierUn, memLookp);
				if (parUn == null || (!consideredParents.Contains(parUn) && !findParentInChildren()))
					break;

				drillUpCount++;
				var memUn = GetMemberUniqueName(cellText, hierUn, memLookp);
				consideredParents.Add(memUn);
			}

			if (drillUpCount == 0)
				return false;
			const string opName = "Drill up";
			Action drillUpAction = CreateAction(opName);
			var drillUp = DrillUp(cell, axis, drillUpCount, drillUpAction);
			ExecuteAndAddAction(drillUpAction);
			return drillUp.deleted;

			#region Local

			// Uses captions already gathered first, then fetches children of each considered
			// parent and matches the cell text against their captions for the current MemberMode;
			// in Default mode an alias property configured for the hierarchy is matched too. It
			// returns right after adding to consideredParents, so that set is never enumerated
			// again after it changes.
			bool findParentInChildren()
			{
				if (childCaptions.TryGetValue(cellText, out var knownParUn))
				{
					consideredParents.Add(knownParUn);
					return true;
				}

				foreach (var parent in consideredParents)
				{
					if (!fetchedParChildren.Contains(parent))
					{
						var children = dataEngine.GetMemberChildren(freeRep.Connection, parent);
						var capsThisIteration = new Dictionary<string, string>(childCaptions.Comparer);
						foreach (var mem in children)
						{
							var un = mem["MEMBER_UNIQUE_NAME"];
							switch (freeRep.MemberMode)
							{
							case CustomSelectionItem.MemberModes.Default:
								AddIfNew(capsThisIteration, mem["MEMBER_CAPTION"], un);
								if (freeRep.MemberPropertiesToRender.TryGetValue(hierUn, out var propName)
									&& mem.TryGetValue(propName, out var alias) && alias != null)
									AddIfNew(capsThisIteration, alias, un);
								break;
							case CustomSelectionItem.MemberModes.Caption:
								AddIfNew(capsThisIteration, mem["MEMBER_CAPTION"], un);
								break;
							case CustomSelectionItem.MemberModes.Key:
								AddIfNew(capsThisIteration, mem["MEMBER_KEY"], un);
								break;
							case CustomSelectionItem.MemberModes.UniqueName:
								AddIfNew(capsThisIteration, mem["MEMBER_UNIQUE_NAME"], un);
								break;
							}
						}
						if (capsThisIteration.TryGetValue(cellText, out var childParUn))
						{
							consideredParents.Add(childParUn);
							foreach (var kvp in capsThisIteration)
							{
								if (!childCaptions.ContainsKey(kvp.Key))
									childCaptions.Add(kvp.Key, kvp.Value);
							}
							return true;
						}
					}
				}

				return false;
			}

			// Keeps the first unique name for a repeated caption.
			void AddIfNew(Dictionary<string, string> dict, string key, string val)
			{
				if (!dict.ContainsKey(key))
					dict.Add(key, val);
			}

			#endregion
		}

		/// <summary>
		/// Records the drill-up as one command. Execute keeps the deleted labels, the removed
		/// MemberInfos and the read data from before trimming; undo puts those cells and member
		/// infos back and restores the stored read data.
		/// </summary>
		DrillUpReturn DrillUp(Range cell, Axes axis, int drillUpCount, Action action)
		{
			var drillRet = new DrillUpReturn()
			{
				axis = axis,
			};

			var cellSheet = cell.Worksheet;
			var cellLocation = cell.Location;
			var drillCommand = new EditMembersCommand(
				execute: () => {
					var c = cellSheet.Cells[cellLocation];
					drillRet.deleted = DrillUpExec(c, axis, drillUpCount, out var deletedMems,
						out var deletedMemInfos, out var prePreLastReadData);
					drillRet.deletedMembers = deletedMems;
					drillRet.deletedMemberInfos = deletedMemInfos;
					drillRet.preTrimLastReadData = prePreLastReadData;
					drillRet.execRecalcArea = RecalcNoneArea;
				},
				undo: () => {
					var c = cellSheet.Cells[cellLocation];
					InsertDrillUpMembersExec(c, axis, drillRet.deletedMembers, drillRet.deletedMemberInfos,
						out var recalcArea);
					StoreLastReadData(drillRet.preTrimLastReadData);
					drillRet.undoRecalcArea = recalcArea;
				},
				memberRet: drillRet
			);
			action.Commands.Add(drillCommand);
			return drillRet;
		}

		/// <summary>
		/// Deletes drillUpCount columns or rows of labels and data next to the clicked cell,
		/// returning the removed labels and member infos for undo. When write-back scanning is
		/// deferred, the cached last read data is trimmed by the same columns or rows and stored
		/// again. preTrimLastReadData is taken before any change, so undo can restore it.
		/// </summary>
		bool DrillUpExec(Range cell, Axes axis, int drillUpCount,
			out object[,] deletedMembers, out List<MemberInfoList> deletedMemberInfos,
			out object[,] preTrimLastReadData
			)
		{
			var freeAxis = freeRep.GetAxis(axis);
			var sheet = cell.Worksheet;

			preTrimLastReadData = (object[,])freeRep.LastReadData.Data;
			int trimIdx = 0;
			object[,] trimmedLastReadData;
			if (axis == Axes.Columns)
			{
				// Repaint
				// reversing drill will repaint the row members
				object[] hierText = null;
				// Example: clicking column 10 with a count of 2 deletes columns 11 and 12, or
				// columns 8 and 9 when drilling reversed.
				int left = cell.Column + 1;
				if (freeAxis.DrillHierarchyReversed)
				{
					left = left - (1 + drillUpCount);
					// In reversed Preserve mode outer labels sit at the start of their run, which
					// is the first column being deleted, so they are saved here and written into
					// the column that takes its place.
					if (freeRep.BlankHandling == CustomSelectionItem.BlankHandling.Preserve)
						hierText = sheet.Cells[freeRep.ColumnMembers.Row, left,
							freeRep.ColumnMembers.Row + freeRep.ColumnMembers.RowCount - 1, left]
							.Select(c => c.Value).ToArray();
				}

				int right = left + drillUpCount - 1;

				// Delete cells
				trimIdx = left - freeRep.ColumnMembers.Column;
				var deleteRng = new Rectangle(left, freeRep.ColumnMembers.Row, drillUpCount,
					freeRep.ColumnMembers.RowCount);

				var cells = cell.Worksheet.Cells[deleteRng];
				deletedMembers = (object[,])cells.ValueArray;

				var deleteArea = DrawingExtensions.RectangleFromRowAndColumn(
					freeRep.ColumnMembers.Row, left, 
					freeRep.DataArea.Row + freeRep.DataArea.RowCount - 1, right
					);

				DeleteCells(axis, cell.Worksheet, deleteArea, out deletedMemberInfos);

				if (hierText != null)
				{
					var memRow = freeRep.ColumnMembers.Row;
					for (int i = 0 ; i < hierText.Length ; i++)
					{
						if (memRow + i != cell.Row) // don't edit pressed member, this will be picked up later when the new value is entered
							sheet.Cells[memRow + i, left].Value = EscapeValue(hierText[i]);
					}
				}
			}
			else
			{
				// Repaint
				// reversing drill will repaint the column members
				object[] hierText = null;
				int top = cell.Row + 1;
				if (freeAxis.DrillHierarchyReversed)
				{
					top = top - (1 + drillUpCount);
					if (freeRep.BlankHandling == CustomSelectionItem.BlankHandling.Preserve)
						hierText = sheet.Cells[top, freeRep.RowMembers.Column,
							top, freeRep.RowMembers.Column + freeRep.RowMembers.ColumnCount - 1]
							.Select(c => c.Value).ToArray();
				}

				int bottom = top + drillUpCount - 1;

				// Delete cells
				trimIdx = top - freeRep.RowMembers.Row;
				var deleteRng = new Rectangle(freeRep.RowMembers.Column, top, freeRep.RowMembers.ColumnCount, drillUpCount);

				var cells = cell.Worksheet.Cells[deleteRng];
				deletedMembers = (object[,])cells.ValueArray;

				var deleteArea = DrawingExtensions.RectangleFromRowAndColumn(
					top, freeRep.RowMembers.Column,
					bottom, freeRep.DataArea.Column + freeRep.DataArea.ColumnCount - 1);

				DeleteCells(axis, cell.Worksheet, deleteArea, out deletedMemberInfos);

				if (hierText != null)
				{
					var memCol = freeRep.RowMembers.Column;
					for (int i = 0 ; i < hierText.Length ; i++)
					{
						if (memCol + i != cell.Column)  // don't edit pressed member, this will be picked up later when the new value is entered
							sheet.Cells[top, memCol + i].Value = EscapeValue(hierText[i]);
					}
				}
			}

			OnAfterReportAction();

			trimmedLastReadData = null;
			if (freeRep.WritebackOptions.DoDeferScan)
			{
				trimmedLastReadData = axis == Axes.Columns
					? (object[,])LastReadData.RemoveColumns((object[,])freeRep.LastReadData.Data, trimIdx, drillUpCount)
					: (object[,])LastReadData.RemoveRows((object[,])freeRep.LastReadData.Data, trimIdx, drillUpCount);
				StoreLastReadData(trimmedLastReadData);
			}

			return true;
		}

		/// <summary>
		/// Only runs when write-back scanning is deferred and data was given. It collects the
		/// filter hierarchies and flattens all their members into one list, copies the current axis
		/// member lists, replaces entries for calculation lines with resolved header members, and
		/// stores the result on the report.
		/// </summary>
		public void StoreLastReadData(object[,] data = null)
		{
			if (!freeRep.WritebackOptions.DoDeferScan)
				return;

			if (data == null)
				return;

			var filterHiers = new List<string>();
			var filterMembers = new List<string>();
			foreach (var tuple in GetFilterHierarchiesAndMembers())
			{
				var hier = tuple.hierarchyUn;
				var mems = tuple.members;

				filterHiers.Add(hier);
				filterMembers.AddRange(mems);
			}

			var columnsMembers = LastReadData.CopyMembers(freeRep.MembersOnColumns);
			var rowsMembers = LastReadData.CopyMembers(freeRep.MembersOnRows);

			ApplyCalculationTuples(columnsMembers, rowsMembers, data);
			freeRep.StoreLastReadData(filterHiers, filterMembers, columnsMembers, rowsMembers, data);
		}

		protected virtual List<(string hierarchyUn, List<string> members)> GetFilterHierarchiesAndMembers()
		{
			return dataEngine.GetFilterHierarchiesAndMembers(freeRep.Report, false);
		}

		/// <summary>
		/// Only applies when the data array has the same shape as the data area and the data area
		/// holds at least one formula. A calculation column or row is one found by
		/// FindCalculationIndexes that also has at least one non-null value in data.
		/// </summary>
		private void ApplyCalculationTuples(List<MemberInfoList> columnMembers, List<MemberInfoList> rowMembers, object[,] data)
		{
			var dataArea = freeRep.DataArea;

			var rowCount = data.GetLength(0);
			var colCount = data.GetLength(1);

			if (dataArea == null || rowCount == 0 || colCount == 0 || dataArea.RowCount != rowCount || dataArea.ColumnCount != colCount || !dataArea.HasFormulaInAnyCell)
			{
				return;
			}

			var colIndexes = FindCalculationIndexes(Axes.Columns, dataArea)
				.Where(c => Enumerable.Range(0, rowCount).Any(r => data[r, c] != null))
				.ToList();

			var rowIndexes = FindCalculationIndexes(Axes.Rows, dataArea)
				.Where(r => Enumerable.Range(0, colCount).Any(c => data[r, c] != null))
				.ToList();

			ApplyCalculationMembers(Axes.Columns, colIndexes, columnMembers);
			ApplyCalculationMembers(Axes.Rows, rowIndexes, rowMembers);
		}

		/// <summary>
		/// Picks lines whose first data cell holds a formula. If every line qualifies, only lines
		/// with a formula in every cell are kept, otherwise every line would count. For example,
		/// with 4 columns and top formulas in 1 and 3, the result is [1, 3].
		/// </summary>
		private static List<int> FindCalculationIndexes(Axes axis, Range dataArea)
		{
			var isCols = axis == Axes.Columns;
			var iCount = isCols ? dataArea.ColumnCount : dataArea.RowCount;
			var indexesTmp = Enumerable.Range(0, iCount).Where(i => (isCols ? dataArea[0, i] : dataArea[i, 0]).HasFormula).ToList();
			if (indexesTmp.Count == iCount)
			{
				indexesTmp = indexesTmp.Where(i => GetDataLine(dataArea, axis, i).HasFormulaInEveryCell).ToList();
			}

			return indexesTmp;
		}

		private static Range GetDataLine(Range dataArea, Axes axis, int index)
		{
			return axis == Axes.Columns
				? dataArea[0, index, dataArea.RowCount - 1, index]
				: dataArea[index, 0, index, dataArea.ColumnCount - 1];
		}

		/// <summary>
		/// For each calculation line, replaces that position in every hierarchy's member list with
		/// the member its header labels resolve to. A line is skipped when any list is too short or
		/// already holds a cube member there, when resolution fails, or when the resolved hierarchy
		/// indexes are not one distinct in-range index per list, so a line is either replaced in
		/// every list or left alone.
		/// </summary>
		private void ApplyCalculationMembers(Axes axis, List<int> indexes, List<MemberInfoList> members)
		{
			if (indexes.Count == 0 || members.Count == 0)
			{
				return;
			}

			var lookupCache = new Dictionary<string, Dictionary<string, (string UN, string PUN)>>();
			foreach (var idx in indexes)
			{
				if (members.Any(dim => idx >= dim.Count || dim[idx].IsCubeMember))
				{
					continue;
				}

				var newHeaders = ResolveCalculationHeader(axis, idx, lookupCache);
				if (newHeaders == null || newHeaders.Length != members.Count)
				{
					continue;
				}

				if (newHeaders.Any(h => h.memberIndex < 0 || h.memberIndex >= members.Count))
				{
					continue;
				}

				if (newHeaders.Select(h => h.memberIndex).Distinct().Count() != members.Count)
				{
					continue;
				}

				foreach (var newHeader in newHeaders)
				{
					var mIdx = newHeader.memberIndex;
					var hierUN = newHeader.hierUN;
					var memUN = newHeader.memUN;

					members[mIdx][idx] = new MemberInfo(hierUN, memUN, -1, MemberDisplayInfo.MDX, null, MemberInfo.MemberTypes.Member);
				}
			}
		}

		/// <summary>
		/// Resolves each label cell across a calculation line's header through GetMemberInfo,
		/// sharing lookupCache between calls, and returns null if any label fails or resolves to
		/// another axis. Each tuple holds the hierarchy index, then the resolved member unique
		/// name, then the cell text, or that name when the cell holds no string.
		/// </summary>
		protected virtual (int memberIndex, string hierUN, string memUN)[] ResolveCalculationHeader(Axes axis, int index,
			Dictionary<string, Dictionary<string, (string UN, string PUN)>> lookupCache)
		{
			var memArea = axis == Axes.Columns ? freeRep.ColumnMembers : freeRep.RowMembers;
			var sheet = memArea.Worksheet;

			var memCount = (axis == Axes.Columns ? memArea.RowCount : memArea.ColumnCount);
			var memInfos = new (int memberIndex, string hierUN, string memUN)[memCount];

			for (int m = 0 ; m < memCount ; m++)
			{
				var memCell = axis == Axes.Columns ?
					sheet.Cells[memArea.Row + m, freeRep.DataArea.Column + index] :
					sheet.Cells[freeRep.DataArea.Row + index, memArea.Column + m];

				if (!GetMemberInfo(memCell, out var axis2, out var hierIdx, out var hierUn, out var hierMemUn, out _, lookupCache)
					|| axis2 != axis)
				{
					return null;
				}

				memInfos[m] = (hierIdx, hierMemUn, memCell.Value as string ?? hierMemUn);
			}

			return memInfos;
		}

		/// <summary>
		/// Returns a zero-based copy with every string prefixed by an apostrophe, whatever the
		/// bounds of the input.
		/// </summary>
		private static object[,] EscapeValues(object[,] values)
		{
			int rowStart = values.GetLowerBound(0);
			int rowEnd = values.GetUpperBound(0);
			int colStart = values.GetLowerBound(1);
			int colEnd = values.GetUpperBound(1);

			Object[,] arrayValues = new object[rowEnd - rowStart + 1, colEnd - colStart + 1];
			for (int j = rowStart ; j <= rowEnd ; j++)
			{
				for (int i = colStart ; i <= colEnd ; i++)
				{
					arrayValues[j - rowStart, i - colStart] = EscapeValue(values[j, i]);
				}
			}
			return arrayValues;
		}

		private static object[] EscapeValues(object[] values)
		{
			var rowStart = values.GetLowerBound(0);
			var rowEnd = values.GetUpperBound(0);

			object[] arrayValues = new object[rowEnd - rowStart + 1];
			for (int i = rowStart ; i <= rowEnd ; i++)
				arrayValues[i - rowStart] = EscapeValue(values[i]);

			return arrayValues;
		}

		/// <summary>
		/// Non-strings pass through unchanged; "Total" becomes "'Total", and an empty string
		/// becomes "'".
		/// </summary>
		private static object EscapeValue(object value)
		{
			if (value is not string stringValue)
				return value;

			return "'" + stringValue;
		}

		/// <summary>
		/// Reads the values and, only if some cell has a formula, replaces those entries with their
		/// formula text; the array keeps its own bounds while the range is indexed from zero.
		/// </summary>
		private static object[,] GetValuesAndFormulae(Range rng)
		{
			object[,] vals = rng.ValueArray;
			if (rng.HasFormulaInAnyCell)
			{
				var lbRow = vals.GetLowerBound(0);
				var ubRow = vals.GetUpperBound(0);
				var lbCol = vals.GetLowerBound(1);
				var ubCol = vals.GetUpperBound(1);

				for (int r = lbRow ; r <= ubRow ; r++)
					for (int c = lbCol ; c <= ubCol ; c++)
						if (rng[r - lbRow, c - lbCol] is Range cell && cell.HasFormula)
							vals[r, c] = cell.Formula;
			}
			return vals;
		}

		/// <summary>
		/// Escapes every string, then puts back unescaped any string that starts with '=', so "=A1"
		/// is written as a formula while "A1" becomes "'A1".
		/// </summary>
		private static object[,] EscapeValuesNotFormulae(object[,] values)
		{
			int rowStart = values.GetLowerBound(0);
			int rowEnd = values.GetUpperBound(0);
			int colStart = values.GetLowerBound(1);
			int colEnd = values.GetUpperBound(1);

			Object[,] escaped = EscapeValues(values);

			int escapedRowStart = escaped.GetLowerBound(0);
			int escapedColStart = escaped.GetLowerBound(1);

			for (int row = rowStart ; row <= rowEnd ; row++)
			{
				for (int col = colStart ; col <= colEnd ; col++)
				{
					if (values[row, col] is string cellValue && !cellValue.IsNullOrEmpty() && cellValue[0] == '=') // formula
					{
						escaped[escapedRowStart + row - rowStart, escapedColStart + col - colStart] = cellValue;
					}
				}
			}

			return escaped;
		}

		/// <summary>
		/// This undoes a drill up by inserting cells next to the clicked cell and pasting the
		/// saved labels and member infos back. The columns or rows go after the cell, or before
		/// its original location on a reversed drill.
		/// </summary>
		void InsertDrillUpMembersExec(Range cell, Axes axis,
			object[,] deletedMembers, List<MemberInfoList> deletedMemberInfos,
			out Rectangle recalcArea)
		{
			var pt = cell.Location;
			var reversed = freeRep.GetAxis(axis).DrillHierarchyReversed;
			if (axis == Axes.Columns)
			{
				int top = freeRep.ColumnMembers.Row;
				// The insertion spans the full height from the top of the column-member block to
				// the bottom of the data area, as many columns as were deleted.
				int rows = freeRep.ColumnMembers.RowCount + freeRep.DataArea.RowCount;
				int count = deletedMembers.GetLength(1);
				// Example: a clicked column 10 with 2 saved columns reinserts at 11 and 12, or at
				// 8 and 9 when drilling reversed, mirroring DrillUpExec.
				int start = reversed ? pt.X - count : pt.X + 1;

				var insertCell = DrawingExtensions.RectangleFromRowAndColumn(
					top, start, 
					top + rows - 1, start + count - 1
					);
				int memStart = start - freeRep.ColumnMembers.Column;
				InsertCells(axis, cell.Worksheet, insertCell);
				// Blanks are inserted first and then overwritten with the saved infos, so the
				// member lists regain their original entries at the same positions.
				RestoreMemberInfos(axis, memStart, deletedMemberInfos);

				var pasteRng = new Rectangle(start, top, deletedMembers.GetLength(1), deletedMembers.GetLength(0));
				cell.Worksheet.Cells[pasteRng].Value = EscapeValues(deletedMembers);

				// The recalc area is the data below the restored labels.
				recalcArea = new Rectangle(pasteRng.X, pasteRng.Y + pasteRng.Height, pasteRng.Width, 
					freeRep.DataArea.RowCount);
			}
			else
			{
				int left = freeRep.RowMembers.Column;
				int cols = freeRep.RowMembers.ColumnCount + freeRep.DataArea.ColumnCount;
				int count = deletedMembers.GetLength(0);
				int start = reversed ? pt.Y - count : pt.Y + 1;

				var insertCell = DrawingExtensions.RectangleFromRowAndColumn(
					start, left,
					start + count - 1, left + cols - 1
					);
				int memStart = start - freeRep.RowMembers.Row;
				InsertCells(axis, cell.Worksheet, insertCell);
				RestoreMemberInfos(axis, memStart, deletedMemberInfos);

				var pasteRng = new Rectangle(left, start, deletedMembers.GetLength(1), deletedMembers.GetLength(0));
				cell.Worksheet.Cells[pasteRng].Value = EscapeValues(deletedMembers);

				recalcArea = new Rectangle(pasteRng.X + pasteRng.Width, pasteRng.Y, 
					freeRep.DataArea.ColumnCount, pasteRng.Height);
			}
			OnAfterReportAction();
		}

		/// <summary>
		/// Copies the saved infos over the entries from memStart onward, pairing hierarchies by
		/// position and stopping at the end of whichever list is shorter.
		/// </summary>
		private void RestoreMemberInfos(Axes axis, int memStart, List<MemberInfoList> savedInfos)
		{
			var allDimMembers = freeRep.MembersOnAxis(axis);
			if (allDimMembers == null || savedInfos == null)
				return;

			for (int k = 0 ; k < allDimMembers.Count && k < savedInfos.Count ; k++)
			{
				var mLi = allDimMembers[k];
				var saved = savedInfos[k];
				for (int j = 0 ; j < saved.Count && memStart + j < mLi.Count ; j++)
					mLi[memStart + j] = saved[j];
			}
		}

		/// <summary>
		/// Shapes the texts as one row for columns or one column for rows, so the block can be
		/// written straight into a label run.
		/// </summary>
		string[,] GetInsertValues<T>(Axes axis, List<T> members, Func<T, string> getMemText)
		{
			string[,] insertValues;
			if (axis == Axes.Columns)
				insertValues = new string[1, members.Count];
			else
				insertValues = new string[members.Count, 1];

			for (int i = 0 ; i < members.Count ; i++)
			{
				var member = members[i];
				string drillMem = getMemText.Invoke(member);

				var colIdx = axis == Axes.Columns ? i : 0;
				var rowIdx = axis == Axes.Columns ? 0 : i;
				insertValues[rowIdx, colIdx] = drillMem;
			}

			return insertValues;
		}

		/// <summary>
		/// Picks the text shown for a member by MemberMode; Default shows the caption, like
		/// Caption.
		/// </summary>
		string GetMemberText(Dictionary<string, string> memberMeta)
		{
			switch (freeRep.MemberMode)
			{
			case CustomSelectionItem.MemberModes.UniqueName:
				return memberMeta["MEMBER_UNIQUE_NAME"];
			case CustomSelectionItem.MemberModes.Key:
				return memberMeta["MEMBER_KEY"];
			case CustomSelectionItem.MemberModes.Default:
			case CustomSelectionItem.MemberModes.Caption:
			default:
				return memberMeta["MEMBER_CAPTION"];
			}
		}

		string GetMemberText(MemberInfo memberMeta)
		{
			switch (freeRep.MemberMode)
			{
			case CustomSelectionItem.MemberModes.UniqueName:
				return memberMeta.UniqueName;
			case CustomSelectionItem.MemberModes.Key:
				// In Key mode a member without a MEMBER_KEY property falls back to its caption.
				if (memberMeta.Props?.TryGetValue("MEMBER_KEY", out string keyVal) == true)
					return keyVal;
				return memberMeta.Caption;
			case CustomSelectionItem.MemberModes.Default:
			case CustomSelectionItem.MemberModes.Caption:
			default:
				return memberMeta.Caption;
			}
		}

		/// <summary>
		/// Outside Preserve blank handling a member covers one cell. In Preserve mode the count
		/// also includes each following null cell in the member run, up to the block's last column
		/// or row. For example, a member in column 5 of a block ending at column 9, with columns 6
		/// and 7 null and column 8 filled, gives 3.
		/// </summary>
		private int GetMemberExtent(Range cell, Axes axis)
		{
			if (freeRep.BlankHandling != CustomSelectionItem.BlankHandling.Preserve)
				return 1;

			int ret = 1;
			if (axis == Axes.Columns)
			{
				var memEnd = freeRep.ColumnMembers.LastCell.Column - cell.Column;
				for (int i = 0 ; i < memEnd ; i++)
				{
					cell = cell.Offset(0, 1);
					if (cell.Value != null)
						break;
					ret += 1;
				}
			}
			else
			{
				var memEnd = freeRep.RowMembers.LastCell.Row - cell.Row;
				for (int i = 0 ; i < memEnd ; i++)
				{
					cell = cell.Offset(1, 0);
					if (cell.Value != null)
						break;
					ret += 1;
				}
			}
			return ret;
		}

		/// <summary>
		/// Tries the cached caption lookup first, then a lookup by property value when the
		/// connection supports "MEM_FROM_ALIAS", then validates the text as a caption for the
		/// current MemberMode. A MetadataException in the last step gives null, which callers treat
		/// as an unresolved label.
		/// </summary>
		private string GetMemberUniqueName(string text, string hierUn, Dictionary<string, (string UN, string PUN)> cachedLookup)
		{
			if (cachedLookup.TryGetValue(text, out var memMeta))
				return memMeta.UN;

			var conn = freeRep.Connection;

			if (dataEngine.GetConnectionSupportsProp(conn, "MEM_FROM_ALIAS"))
			{
				try
				{
					var unResult = dataEngine.GetUniqueNamesForPropertyValues(conn, hierUn, new[] { text });
					if (unResult.TryGetValue(text, out var un))
						return un;
				}
				catch (MetadataException)
				{
					// just to be safe, but parentheses probably make this impossible
				}
			}

			try
			{
				var validation = dataEngine.ValidateCaption(conn, hierUn, text, freeRep.MemberMode);
				return dataEngine.GetMemberProp(conn, validation, "MEMBER_UNIQUE_NAME");
			}
			catch (MetadataException)
			{
				return null;
			}
		}

		/// <summary>
		/// Uses the parent stored in the caption lookup only when the provider supports the
		/// parent-name property; otherwise it resolves the member name and asks the engine,
		/// returning null when either step finds nothing or throws MetadataException.
		/// </summary>
		private string GetParentUniqueName(string text, string hierUn, Dictionary<string, (string UN, string PUN)> cachedLookup)
		{
			//using the index is no good as they're not indexed by parUn! so we can enforce distinct caption
			if (SupportsParentUniqueName && cachedLookup.TryGetValue(text, out var memData))
				return memData.PUN;

			var conn = freeRep.Connection;

			try
			{
				var memUn = GetMemberUniqueName(text, hierUn, cachedLookup);
				if (memUn == null)
					return null;

				return dataEngine.GetMemberProp(conn, memUn, "PARENT_UNIQUE_NAME");
			}
			catch (MetadataException)
			{
				return null;
			}
		}

		/// <summary>
		/// Builds a case-insensitive map from displayed text to (member, parent) unique names for
		/// the Member-typed entries of one hierarchy. Each member is keyed by its
		/// "XL3_Freestyle_MemberText" property when present and by its text for the current
		/// MemberMode. When two members share a text, the first one wins. The parent and key
		/// property names are found by their endings in the list's property names.
		/// </summary>
		Dictionary<string, (string UN, string PUN)> GetHierarchyMembersLookup(MemberInfoList hierMems)
		{
			var lookup = new Dictionary<string, (string UN, string PUN)>(StringComparer.CurrentCultureIgnoreCase);

			var parProp = hierMems.Properties?.FirstOrDefault(x => x.EndsWith("PARENT_UNIQUE_NAME]"));
			var keyProp = hierMems.Properties?.FirstOrDefault(x => x.EndsWith("MEMBER_KEY]"));
			foreach (var mem in hierMems.Where(m => m.MemberType == MemberInfo.MemberTypes.Member))
			{
				string parUn = null;
				if (parProp != null)
					mem.Props?.TryGetValue(parProp, out parUn);

				if (mem.Props?.TryGetValue("XL3_Freestyle_MemberText", out string CCCMemText) == true
					&& CCCMemText != null && !lookup.ContainsKey(CCCMemText)) // there can be more than one, but freestyle doesn't use this prop for writeback
					lookup.Add(CCCMemText, (mem.UniqueName, parUn));

				string memRowCap = null;
				switch (freeRep.MemberMode)
				{
				case CustomSelectionItem.MemberModes.Default:
				case CustomSelectionItem.MemberModes.Caption:
					memRowCap = mem.Caption;
					break;
				case CustomSelectionItem.MemberModes.UniqueName:
					memRowCap = mem.UniqueName;
					break;
				case CustomSelectionItem.MemberModes.Key:
					mem.Props?.TryGetValue(keyProp, out memRowCap);
					break;
				default:
					memRowCap = mem.Caption;
					break;
				}
				if (memRowCap != null && !lookup.ContainsKey(memRowCap)) // there can be more than one, but freestyle doesn't use this prop for writeback
					lookup.Add(memRowCap, (mem.UniqueName, parUn));
			}
			return lookup;
		}

		/// <summary>
		/// Checks the grid against each layout and setting the conversion can't carry over,
		/// returning the first failure in errorMessage. If the grid holds non-cube members it also
		/// returns false, but with only warningMessage set, listing those members by caption, with
		/// calculated members shown as "InCell Chart".
		/// </summary>
		public bool CanConvertGrid(Grid grid, out string errorMessage, out string warningMessage)
		{
			errorMessage = null;
			warningMessage = null;

			Axis[] axes = new[] { grid.Report.Axes[Axes.Columns], grid.Report.Axes[Axes.Rows] };
			var axDims = axes.SelectMany(ax => ax.Dimensions);

			if (axes.Any(ax => ax.UsingDimensionSelections && ax.Dimensions.Count == 0))
			{
				errorMessage = "Cannot convert grid without Columns and Rows.";
				return false;
			}
			if (grid.FiltersHidden || grid.HideColumnLabels || grid.HideColumnMembers || grid.HideRowLabels || grid.HideRowMembers)
			{
				errorMessage = "Cannot convert grid with hidden Hierarchy or Member areas.";
				return false;
			}
			if (grid.UseTitle && !string.IsNullOrEmpty(grid.Title))
			{
				errorMessage = "Cannot convert grid with a Title.";
				return false;
			}
			if (grid.Layout == MultidimensionalLayouts.Compact)
			{
				errorMessage = "Cannot convert grid in Compact style.";
				return false;
			}
			if (grid.FixFilterRows || grid.FilterColumns != 1)
			{
				errorMessage = "Cannot convert grid with custom layout on " + TextResources.GetString("repHeaders", this.book.LangID) + ".";
				return false;
			}
			if (axDims.Any(d => d.Subtotal.AggregateFunction != AggregateTypes.None && d.Subtotal.CalculationLocation == Subtotal.CalculationLocations.Cube))
			{
				errorMessage = "Cannot convert grid with Cube Subtotals.";
				return false;
			}

			string GetCaption(MemberInfo mem)
			{
				switch (mem.MemberType)
				{
				case MemberInfo.MemberTypes.SensitiveCalculatedMember:
				case MemberInfo.MemberTypes.ClientCalculatedMember:
					return "InCell Chart";
				default:
					return mem.Caption;
				}
			}

			if (HasNonCubeMembers(grid, out var invalidMembers))
			{
				warningMessage = "Non cube members will be lost, continue?" + Environment.NewLine.Repeat(2);
				warningMessage += invalidMembers.Select(GetCaption).Distinct().Join(Environment.NewLine);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Null, Member and InCellChart entries are allowed; other member types on columns or rows
		/// are returned once per unique name.
		/// </summary>
		protected bool HasNonCubeMembers(Grid grid, out IEnumerable<MemberInfo> invalidMembers)
		{
			var allowedCalcTypes = new[] { MemberInfo.MemberTypes.Null, MemberInfo.MemberTypes.Member, MemberInfo.MemberTypes.InCellChart };

			var rows = new[] { Axes.Columns, Axes.Rows }.SelectMany(ax => grid.MembersOnAxis(ax).Select(hierMems => new { axis = ax, hierMems }));
			var invMems = rows.SelectMany(r => r.hierMems).Where(m => !allowedCalcTypes.Contains(m.MemberType)).Select(m => new { rec = rows, mem = m });

			if (invMems.Any())
			{
				invalidMembers = invMems.Select(x => x.mem).GroupBy(mem => mem.UniqueName).Select(grp => grp.First());
				return true;
			}
			else
			{
				invalidMembers = null;
				return false;
			}
		}

		/// <summary>
		/// Copies display, member-mode, suppression and write-back settings from a grid.
		/// RepeatMemberLabels is the inverse of merged row cells. Any refresh type other than Cube
		/// or Connection becomes Connection. Calculations are independent only when at least one
		/// client calculated member exists and all of them use independent formulas.
		/// </summary>
		public void CopySettings(Grid grid)
		{
			if (grid.UseCustomEmptyCell)
				freeRep.NullReplacement = string.IsNullOrEmpty(grid.CustomEmptyCellValue) ? null : grid.CustomEmptyCellValue;

			freeRep.IndentMembers = grid.IndentDrilledMembers;
			freeRep.IndentReversed = grid.IndentReversed;
			freeRep.MemberMode = grid.Report.CustomSelectionItemMemberMode;
			freeRep.WarnOnInvalidMembers = grid.Report.WarnOnInvalidMembers;
			freeRep.ConvertToNullOperator = new ComparisonOperatorVariable(grid.Report.ConvertToNullOperator.Value);
			freeRep.ConvertToNullValue = new DoubleVariable(grid.Report.ConvertToNullValue.Value);
			freeRep.RepeatMemberLabels = !grid.MergeRowCells;

			CopySettings(grid.Report, Axes.Columns);
			CopySettings(grid.Report, Axes.Rows);

			// Captions taken from member properties are only carried over in Default member mode
			// on connections that support looking up members by alias.
			if (freeRep.MemberMode == CustomSelectionItem.MemberModes.Default &&
				dataEngine.GetConnectionSupportsProp(freeRep.Connection, "MEM_FROM_ALIAS"))
			{
				freeRep.MemberPropertiesToRender.Clear();
				var axisMembers = (grid.MembersOnColumns ?? Enumerable.Empty<MemberInfoList>())
					.Concat(grid.MembersOnRows ?? Enumerable.Empty<MemberInfoList>())
					.Select(mems => mems.UniqueName);

				foreach (var memUn in axisMembers)
				{
					if (grid.IsUsingPropertyAsCaption(memUn, out var prop))
						freeRep.MemberPropertiesToRender[memUn] = prop;
				}
			}

			freeRep.WritebackOptions.AllowWriteback = grid.WritebackOptions.AllowWriteback;
			freeRep.WritebackOptions.EntryMode = grid.WritebackOptions.EntryMode;
			freeRep.WritebackRefreshType = grid.WritebackRefreshType;
			freeRep.WritebackRefreshAfterError = grid.WritebackRefreshAfterError;
			freeRep.WritebackOptions.AtLevel = grid.WritebackOptions.AtLevel;
			freeRep.WritebackOptions.SpreadMethod = grid.WritebackOptions.SpreadMethod;
			freeRep.WritebackOptions.WriteOnlyMode = grid.WritebackOptions.WriteOnlyMode;
			freeRep.WritebackOptions.DeleteClearsNulls = grid.WritebackOptions.DeleteClearsNulls;
			freeRep.WritebackOptions.FormatOfflineWrites = grid.WritebackOptions.FormatOfflineWrites;
			freeRep.WritebackOptions.DeferScan = grid.WritebackOptions.DeferScan;
			if (freeRep.WritebackRefreshType != Grid.WritebackRefreshTypes.Cube &&
				freeRep.WritebackRefreshType != Grid.WritebackRefreshTypes.Connection)
			{
				freeRep.WritebackRefreshType = Grid.WritebackRefreshTypes.Connection;
			}

			var calcs = grid.Report.ClientCalculatedMembers.OfType<ClientCalculatedMember>();
			freeRep.CalculationsAreIndependent = calcs.Any() && calcs.All(calc => calc.IsIndependentFormulas);
		}

		/// <summary>
		/// Zero suppression is switched on only when the report converts exactly 0 to null with an
		/// equals comparison. DrillHierarchyReversed is only ever set to true here, never cleared.
		/// </summary>
		public void CopySettings(Report rep, Axes ax)
		{
			var pivAx = rep.Axes[ax];
			var freeAx = freeRep.GetAxis(ax);

			if (pivAx.NonEmpty)
			{
				freeAx.SuppressNullsOnRefresh = true;
				freeAx.SuppressZerosOnRefresh = (rep.ConvertToNullOperator.Value == ComparisonOperators.EqualTo && rep.ConvertToNullValue.Value == 0); // because suppress zeroes only supports zeros at the moment
			}
			else
			{
				freeAx.SuppressNullsOnRefresh = false;
				freeAx.SuppressZerosOnRefresh = false;
			}

			if (pivAx.Dimensions.Any(d => d.DrillHierarchyReversed))
				freeAx.DrillHierarchyReversed = true;
		}

		/// <summary>
		/// Each range is recreated on the destination sheet from its areas; a null or invalid
		/// source range gives null.
		/// </summary>
		public void CopyRanges(FreestyleReport src, Worksheet destSheet)
		{
			Range GetRangeOnDestSheet(Range srcRng)
			{
				return srcRng?.IsValid == true ? destSheet.Cells[srcRng.GetAreas()] : null;
			}

			freeRep.HeaderHierarchies = GetRangeOnDestSheet(src.HeaderHierarchies);
			freeRep.HeaderMembers = GetRangeOnDestSheet(src.HeaderMembers);
			freeRep.ColumnHierarchies = GetRangeOnDestSheet(src.ColumnHierarchies);
			freeRep.ColumnMembers = GetRangeOnDestSheet(src.ColumnMembers);
			freeRep.RowHierarchies = GetRangeOnDestSheet(src.RowHierarchies);
			freeRep.RowMembers = GetRangeOnDestSheet(src.RowMembers);
			freeRep.DataArea = GetRangeOnDestSheet(src.DataArea);
		}

		public void Transpose()
		{
			const string opName = "Freeeform transpose";
			Action transposeAction = CreateAction(opName);
			Transpose(transposeAction);
			ExecuteAndAddAction(transposeAction);
		}

		bool Transpose(Action action)
		{
			// The same method serves as execute and undo, since a second transpose swaps the axes
			// back.
			var transposeCommand = new Command(TransposeExec, TransposeExec);
			action.Commands.Add(transposeCommand);
			return true;
		}

		/// <summary>
		/// Copies the hierarchy labels and the whole member and data block to a scratch work-area
		/// sheet, clears the originals, and pastes the block back transposed from the same corner.
		/// The old row hierarchies become the column hierarchies and the reverse, then the member
		/// ranges are rebuilt from the old block sizes. For example, with 2 column-member rows, 3
		/// row-member columns and an 8-column by 12-row block, the result is 12 wide by 8 tall,
		/// with column members 10 wide and 3 tall, and row members 2 wide and 5 tall.
		/// </summary>
		void TransposeExec()
		{
			var wsMem = freeRep.ColumnMembers.Worksheet;
			var wsTmp = wsMem.Workbook.GetWorkAreaSheet();

			int rowsOfMems = freeRep.ColumnMembers.RowCount;
			int colsOfMems = freeRep.RowMembers.ColumnCount;

			int tmpColRange = colsOfMems;
			int tmpRowRange = rowsOfMems;

			// Scratch positions are columns then rows, so the three copies start at rows 1, 3 and
			// 5 of the work-area sheet.
			Point tmpA = new Point(1, 1);
			Point tmpB = new Point(1, 3);
			Point tmpC = new Point(1, 5);

			var tmpHierCol = wsTmp.Cells[tmpA, new Size(freeRep.ColumnHierarchies.ColumnCount, freeRep.ColumnHierarchies.RowCount)];
			freeRep.ColumnHierarchies.Copy(tmpHierCol);
			var tmpHierRow = wsTmp.Cells[tmpB, new Size(freeRep.RowHierarchies.ColumnCount, freeRep.RowHierarchies.RowCount)];
			freeRep.RowHierarchies.Copy(tmpHierRow);
			freeRep.ColumnHierarchies.Clear();
			freeRep.RowHierarchies.Clear();

			var refOrg = freeRep.ReferenceOrigin.Location;
			// The top-left corner of the combined block, where the row-member columns meet the
			// column-member rows.
			var memLoc = new Point(freeRep.RowMembers.Column, freeRep.ColumnMembers.Row);
			var dataFullRange = wsMem.Cells[memLoc, freeRep.DataArea.LastCell.Location];

			var tmpFullRange = wsTmp.Cells[tmpC, new Size(dataFullRange.ColumnCount, dataFullRange.RowCount)];
			dataFullRange.Copy(tmpFullRange);

			freeRep.ColumnMembers.Clear();
			freeRep.RowMembers.Clear();
			freeRep.DataArea.Clear();

			var memFullRange = new Size(tmpFullRange.RowCount, tmpFullRange.ColumnCount);
			var memLocRng = wsMem.Cells[memLoc, memFullRange];
			// The size is swapped here, so the block is pasted transposed. Merged cells are
			// overwritten so the swapped shape isn't blocked.
			tmpFullRange.Copy(memLocRng, transpose: true, overwriteMerged: true);

			// Place the hierarchies at their transposed positions
			var hierColsLoc = new Point(refOrg.X + rowsOfMems, refOrg.Y);
			var newHierCols = wsMem.Cells[hierColsLoc, new Size(tmpHierRow.ColumnCount, tmpHierRow.RowCount)];
			tmpHierRow.Copy(newHierCols);

			var hierRowsLoc = new Point(refOrg.X, refOrg.Y + colsOfMems);
			var newHierRows = wsMem.Cells[hierRowsLoc, new Size(tmpHierCol.ColumnCount, tmpHierCol.RowCount)];
			tmpHierCol.Copy(newHierRows);

			freeRep.ColumnHierarchies = newHierCols;
			freeRep.RowHierarchies = newHierRows;

			var colMemLoc = new Point(dataFullRange.Column + tmpRowRange, dataFullRange.Row);
			var colMemSize = new Size(memFullRange.Width - tmpRowRange, tmpColRange);
			freeRep.ColumnMembers = wsMem.Cells[colMemLoc, colMemSize];

			var rowMemLoc = new Point(dataFullRange.Column, dataFullRange.Row + tmpColRange);
			var rowMemSize = new Size(tmpRowRange, memFullRange.Height - tmpColRange);
			freeRep.RowMembers = wsMem.Cells[rowMemLoc, rowMemSize];

			UpdateDataArea();
			OnAfterReportAction();
		}

		/// <summary>
		/// The data area takes its columns from the column members and its rows from the row
		/// members: column members at columns 5 to 14 with row members at rows 8 to 27 give a data
		/// area of 10 columns by 20 rows starting at (5, 8).
		/// </summary>
		void UpdateDataArea()
		{
			var ws = freeRep.ColumnMembers.Worksheet;
			var loc = new Point(freeRep.ColumnMembers.Column, freeRep.RowMembers.Row);
			var sz = new Size(freeRep.ColumnMembers.ColumnCount, freeRep.RowMembers.RowCount);
			freeRep.DataArea = ws.Cells[loc, sz];
		}

		/// <summary>
		/// Set while a stored state is written back to the sheet, so those writes don't record a
		/// change of their own.
		/// </summary>
		public bool IgnoreChanges { get; set; }

		/// <summary>
		/// Snapshots header values and formulae, each axis's hierarchy labels, member values or
		/// R1C1 formulae, and the report XML. Member values are left out when every cell holds a
		/// formula, since the formulae carry the whole block.
		/// </summary>
		internal FreestyleState GatherFreestyleState()
		{
			FreestyleAxisState headers = null;
			if (freeRep.HeaderHierarchies != null && freeRep.HeaderMembers != null)
			{
				headers = new FreestyleAxisState()
				{
					Hierarchies = (object[,])freeRep.HeaderHierarchies.ValueArray,
					Members = GetValuesAndFormulae(freeRep.HeaderMembers)
				};
			}

			var colMems = freeRep.ColumnMembers;
			var rowMems = freeRep.RowMembers;

			string xml;
			var serialiseInfo = freeRep.LastSerialiseInfo;
			var lastReadData = freeRep.LastReadData;
			try
			{
				// state comparison must not depend on cached read data
				freeRep.LastSerialiseInfo = SerialisationInfo.Empty;
				freeRep.LastReadData = LastReadData.Empty;
				xml = freeRep.Xml;
			}
			finally
			{
				freeRep.LastSerialiseInfo = serialiseInfo;
				freeRep.LastReadData = lastReadData;
			}

			return new FreestyleState()
			{
				Headers = headers,
				Columns = new FreestyleAxisState()
				{
					Hierarchies = (object[,])freeRep.ColumnHierarchies.ValueArray,
					Members = colMems.HasFormulaInEveryCell ? null : (object[,])colMems.ValueArray,
					FormulaeR1C1 = colMems.HasFormulaInAnyCell ? colMems.FormulaeR1C1 : null
				},
				Rows = new FreestyleAxisState()
				{
					Hierarchies = (object[,])freeRep.RowHierarchies.ValueArray,
					Members = rowMems.HasFormulaInEveryCell ? null : (object[,])rowMems.ValueArray,
					FormulaeR1C1 = rowMems.HasFormulaInAnyCell ? rowMems.FormulaeR1C1 : null
				},
				Xml = xml
			};
		}

		/// <summary>
		/// Does nothing while IgnoreChanges is set; otherwise it records a change Action if the
		/// sheet differs from the last snapshot.
		/// </summary>
		public void AddReportChange()
		{
			if (IgnoreChanges)
				return;

			const string opName = "Freeeform changed";
			Action changeAction = CreateAction(opName);
			if (AddReportChange(changeAction))
				ExecuteAndAddAction(changeAction);
		}

		/// <summary>
		/// The first call only stores the snapshot and an unchanged snapshot adds nothing.
		/// Otherwise the command's first execute is skipped because the sheet already shows the
		/// change; later executes (redo) apply the new state and undo applies the old one.
		/// </summary>
		bool AddReportChange(Action action)
		{
			var oldState = _currentState;
			var newState = GatherFreestyleState();
			if (_currentState is null)
			{
				_currentState = newState;
				return false;
			}

			if (newState.Equals(_currentState))
				return false;

			// the change has already happened on the sheet, so the first execution does nothing
			bool firstTime = true;
			var changeCommand = new Command(
				() => {
					if (!firstTime)
						AddReportChangeExec(oldState, newState);
					firstTime = false;
				},
				() => {
					AddReportChangeExec(newState, oldState);
				});
			action.Commands.Add(changeCommand);
			OnAfterReportAction(newState);
			return true;
		}

		/// <summary>
		/// Puts the sheet and the report back to the given state (undo or redo of a freestyle change).
		/// The header members hold values and formulae together, so they are written as they are.
		/// </summary>
		void AddReportChangeExec(FreestyleState fromState, FreestyleState toState)
		{
			bool ignore = IgnoreChanges;
			IgnoreChanges = true;
			try
			{
				freeRep.Xml = toState.Xml;
				if (toState.Headers != null && freeRep.HeaderHierarchies != null && freeRep.HeaderMembers != null)
				{
					freeRep.HeaderHierarchies.Value = toState.Headers.Hierarchies;
					freeRep.HeaderMembers.Value = toState.Headers.Members;
				}
				freeRep.ColumnHierarchies.Value = toState.Columns.Hierarchies;
				ApplyAxisMembers(freeRep.ColumnMembers, toState.Columns);
				freeRep.RowHierarchies.Value = toState.Rows.Hierarchies;
				ApplyAxisMembers(freeRep.RowMembers, toState.Rows);
				UpdateDataArea();
			}
			finally
			{
				IgnoreChanges = ignore;
			}
			OnAfterReportAction(toState);
		}

		/// <summary>
		/// Values are written first. Formulae then replace the whole block when there were no
		/// values, or are overlaid on the written values otherwise.
		/// </summary>
		private static void ApplyAxisMembers(Range range, FreestyleAxisState state)
		{
			if (state.Members != null)
				range.Value = EscapeValues(state.Members);

			if (state.FormulaeR1C1 != null)
			{
				if (state.Members == null)
					range.FormulaeR1C1 = state.FormulaeR1C1;
				else
					range.ApplyFormulaeR1C1(state.FormulaeR1C1);
			}
		}

		void OnAfterReportAction()
		{
		}

		void OnAfterReportAction(FreestyleState state)
		{
			_currentState = state;
		}

		/// <summary>
		/// Turns the refresh-relative indexes of suppressed columns and rows into sheet positions
		/// by adding the refresh origin. It lists the member indexes that fall inside memberArea on
		/// the given axis and shrinks the inserted area by the removed lines. Example: refresh row
		/// 10 with deleted rows [2, 5] gives sheet rows 12 and 15; an inserted area at top 13 with
		/// height 4 loses one row before it and one inside it, ending at top 12 with height 3.
		/// Rectangle is a value type, so the caller's rectangle is untouched and the result comes
		/// back through updatedInsertedArea.
		/// </summary>
		internal static void AttributeSuppression(Axes axis, Rectangle memberArea, Rectangle insertedArea, int memberCount,
			int refreshRow, int refreshColumn, IReadOnlyList<int> deletedColumns, IReadOnlyList<int> deletedRows,
			out Rectangle updatedInsertedArea, out List<int> removedMemberIndexes)
		{
			var deletedSheetRows = SheetPositions(refreshRow, deletedRows);
			var deletedSheetColumns = SheetPositions(refreshColumn, deletedColumns);

			removedMemberIndexes = new List<int>();
			if (axis == Axes.Rows)
			{
				foreach (var row in deletedSheetRows)
				{
					int memIdx = row - memberArea.Top;
					if (memIdx >= 0 && memIdx < memberCount)
						removedMemberIndexes.Add(memIdx);
				}
			}
			else if (axis == Axes.Columns)
			{
				foreach (var column in deletedSheetColumns)
				{
					int memIdx = column - memberArea.Left;
					if (memIdx >= 0 && memIdx < memberCount)
						removedMemberIndexes.Add(memIdx);
				}
			}

			int rowsBefore = deletedSheetRows.Count(row => row < insertedArea.Top);
			int rowsInside = deletedSheetRows.Count(row => row >= insertedArea.Top && row < insertedArea.Bottom);
			int columnsBefore = deletedSheetColumns.Count(column => column < insertedArea.Left);
			int columnsInside = deletedSheetColumns.Count(column => column >= insertedArea.Left && column < insertedArea.Right);

			insertedArea.Y -= rowsBefore;
			insertedArea.Height = Math.Max(0, insertedArea.Height - rowsInside);
			insertedArea.X -= columnsBefore;
			insertedArea.Width = Math.Max(0, insertedArea.Width - columnsInside);
			updatedInsertedArea = insertedArea;
		}

		/// <summary>
		/// A null index list gives an empty list.
		/// </summary>
		private static List<int> SheetPositions(int origin, IReadOnlyList<int> indexes)
		{
			var positions = new List<int>();
			if (indexes == null)
				return positions;

			foreach (var index in indexes)
				positions.Add(origin + index);

			return positions;
		}

		/// <summary>
		/// After a refresh suppresses lines, each drill-down command in the current Action that
		/// inserted members drops the suppressed members from its list and moves its inserted area,
		/// so a later undo deletes the cells that are actually there. Nothing happens unless a
		/// drill on columns or rows is in progress.
		/// </summary>
		public void MembersSuppressed(bool isDrillingColumns, List<int> deletedColumns, bool isDrillingRows, List<int> deletedRows, Range refreshedArea)
		{
			if (!(isDrillingColumns || isDrillingRows))
				return;

			if (refreshedArea != null)
			{
				var memberCommands = CurrentAction?.Commands?.OfType<EditMembersCommand>();
				if (memberCommands != null)
				{
					foreach (var command in memberCommands)
					{
						if (command.MemberOpInfo is DrillDownReturn drillRet && drillRet.inserted)
						{
							AttributeSuppression(drillRet.axis, drillRet.execRecalcArea, drillRet.insertedArea, drillRet.MemberCount,
								refreshedArea.Row, refreshedArea.Column, deletedColumns, deletedRows,
								out var updatedArea, out var removedIndexes);
							drillRet.RemoveMembersAt(removedIndexes);
							drillRet.insertedArea = updatedArea;
						}
					}
				}
			}
			OnAfterReportAction();
		}

		/// <summary>
		/// After Undo, the undo recalc areas are read from NextAction.
		/// </summary>
		public void Undo(out Rectangle recalcArea)
		{
			Undo();
			recalcArea = GetRecalcArea(NextAction, true);
		}

		public void Redo(out Rectangle recalcArea)
		{
			Redo();
			recalcArea = GetRecalcArea(CurrentAction);
		}

		/// <summary>
		/// Sentinel for "nothing to recalc"; compared by value, so each read returns an equal
		/// rectangle.
		/// </summary>
		public static Rectangle RecalcNoneArea => new Rectangle(-1, -1, 0, 0);

		/// <summary>
		/// Sentinel for "recalc the whole report".
		/// </summary>
		public static Rectangle RecalcAllArea => new Rectangle(0, 0, int.MaxValue, int.MaxValue);

		/// <summary>
		/// RecalcAllArea returns true with a null range, which stands for the whole report rather
		/// than a sheet range.
		/// </summary>
		public bool RequiresRecalc(Rectangle recalcArea, out Range recalcRng)
		{
			if (recalcArea == RecalcNoneArea)
			{
				recalcRng = null;
				return false;
			}

			if (recalcArea == RecalcAllArea)
			{
				recalcRng = null;
				return true;
			}

			recalcRng = freeRep.DataArea.Worksheet.Cells[recalcArea];
			return true;
		}

		/// <summary>
		/// Carries the operation's recalc areas, and for drill-downs the inserted members, so
		/// GetRecalcArea and MembersSuppressed can find them among an Action's commands.
		/// </summary>
		private class EditMembersCommand : Command
		{
			internal MemberOpReturn MemberOpInfo;

			public EditMembersCommand(Command.ExecuteDelegate execute, Command.UndoDelegate undo,
				MemberOpReturn memberRet)
				: base(execute, undo)
			{
				this.MemberOpInfo = memberRet;
			}
		}

		abstract class CommandWithAreaReturn
		{
			internal Rectangle execRecalcArea;
			internal Rectangle undoRecalcArea;
		}

		abstract class MemberOpReturn : CommandWithAreaReturn
		{
			internal Axes axis;
		}

		class MemberEditOpReturn : MemberOpReturn
		{
		}

		class DrillUpReturn : MemberOpReturn
		{
			internal bool deleted;
			internal object[,] deletedMembers;
			internal List<MemberInfoList> deletedMemberInfos;
			/// <summary>
			/// Restored on undo so the cached read data again includes the removed lines.
			/// </summary>
			internal object[,] preTrimLastReadData; // includes the members we're about to trim off
		}

		abstract class DrillDownReturn : MemberOpReturn
		{
			internal bool inserted;
			internal Rectangle insertedArea;

			internal abstract int MemberCount { get; }
			internal abstract void RemoveMembersAt(IReadOnlyList<int> memberIndexes);
		}

		class DrillDownReturn<T> : DrillDownReturn
		{
			internal List<T> members;

			internal override int MemberCount => this.members.Count;
			/// <summary>
			/// Removes from the highest index down so earlier removals don't shift later ones: [1,
			/// 3, 1] removes 3, then 1.
			/// </summary>
			internal override void RemoveMembersAt(IReadOnlyList<int> memberIndexes)
			{
				foreach (var i in memberIndexes.Distinct().OrderByDescending(i => i)) // remove from furthest to nearest
					members.RemoveAt(i);
			}
		}

		public Rectangle GetCurrentRecalcArea()
		{
			return GetRecalcArea(CurrentAction);
		}

		/// <summary>
		/// Merges the execute or undo areas of the Action's member commands. Empty areas are
		/// skipped, any RecalcAllArea returns all at once, and real areas are unioned. With no real
		/// areas, a no-op gives RecalcNoneArea and anything else, including an Action with no
		/// member commands such as a transpose, gives RecalcAllArea. Example: (2,3,4,5) and
		/// (5,1,3,2) give left 2, top 1, right 8, bottom 8, which is (2,1,6,7).
		/// </summary>
		static Rectangle GetRecalcArea(Action action, bool undo = false)
		{
			// This could actually be more granular by axis rather than just dumping it all into the same area, as some areas are unaffected
			// e.g. nothing really changes outside the data in a delete
			if (action == null)
				return RecalcAllArea;

			var memberOps = action.Commands.OfType<EditMembersCommand>();

			bool overallModified = false;
			bool overallNoop = false;

			int l, t, r, b;
			l = t = int.MaxValue;
			r = b = int.MinValue;
			foreach (var op in memberOps)
			{
				var op2 = undo ? op.MemberOpInfo.undoRecalcArea : op.MemberOpInfo.execRecalcArea;
				if (op2 == Rectangle.Empty)
					continue;
				else if (op2 == RecalcAllArea)
					return RecalcAllArea;
				else if (op2 == RecalcNoneArea) // a no-op will be treated specially
					overallNoop = true;
				else
				{
					l = Math.Min(l, op2.Left);
					t = Math.Min(t, op2.Top);
					r = Math.Max(r, op2.Right);
					b = Math.Max(b, op2.Bottom);
					overallModified = true;
				}
			}

			if(!overallModified)
			{
				// all are empty
				if (overallNoop)
					return RecalcNoneArea;
				else
					return RecalcAllArea;
			}
			return new Rectangle(l, t, r - l, b - t);
		}

		/// <summary>
		/// A duplicated report gets a new Guid before the workbook updates its connection for it.
		/// </summary>
		public void UpdateNewDuplicatedFreestyleReport()
		{
			freeRep.Guid = Guid.NewGuid();
			book.UpdateConnection(freeRep);
		}

		/// <summary>
		/// Without arguments, commits the report's stored offline writes with its own write-back
		/// options.
		/// </summary>
		public virtual void CommitWriteback(WritebackEventArgs writes = null)
		{
			writes ??= new WritebackEventArgs(freeRep.Connection, freeRep.WritebackOptions, freeRep.OfflineWrites, null);
			SubmitWritebackData(writes);
			ApplyWritebackResults(writes);
		}

		public virtual void SubmitWritebackData(WritebackEventArgs writes)
		{
			writes.Target = freeRep; //set the target
			var wc = new TalmeVio.Controller.Writeback.WritebackController(dataEngine, book, freeRep.Connection);
			wc.WritebackCells(writes);
		}

		/// <summary>
		/// Writes the submitted values back onto the sheet, then restores saved formats and removes
		/// the writes from the offline list.
		/// </summary>
		public virtual void ApplyWritebackResults(WritebackEventArgs writes)
		{
			var wc = new TalmeVio.Controller.Writeback.WritebackController(dataEngine, book, freeRep.Connection);
			wc.RedoWrites(freeRep.DataOrigin.Worksheet, writes.Values, false);
			RemoveWritesAndResetFormat(writes.Values);
		}

		public virtual void DeleteWritesAndRestoreValues(List<ValueTuple> writes)
		{
			DeleteWrites(writes);
		}

		public virtual void DeleteWrites(List<ValueTuple> writes)
		{
			RemoveWritesAndResetFormat(writes);
		}

		/// <summary>
		/// Restores the saved offline format for each written cell, using the first format recorded
		/// per address. It then removes the given writes from the offline list by equality, or
		/// clears the whole list when there are at least as many writes as stored entries.
		/// </summary>
		protected void RemoveWritesAndResetFormat(List<ValueTuple> writes)
		{
			var destSheet = freeRep.DataOrigin.Worksheet;
			var formats = freeRep.OfflineWriteFormats.GroupBy(kvp => kvp.Item1, kvp => kvp.Item2)
				.ToDictionary(kvp => kvp.Key, kvp => kvp.First());

			foreach(var w in writes.Where(w => w.CellAddress != null))
			{
				if(formats.TryGetValue(w.CellAddress, out var fmt))
				{
					var cell = destSheet.Cells[w.CellAddress];
					CellFormat.Apply(fmt, cell);
					CellFormat.ApplyUnsetProperties(fmt, cell);
				}
			}

			if (writes.Count < freeRep.OfflineWrites.Count)
			{
				foreach (var w in writes)
				{
					var idx = freeRep.OfflineWrites.IndexOf(w);
					if (idx >= 0)
						freeRep.OfflineWrites.RemoveAt(idx);
				}
			}
			else
				freeRep.OfflineWrites.Clear();
		}

		/// <summary>
		/// Returns the selected cells that lie in the column or row member blocks; header cells are
		/// not included.
		/// </summary>
		public List<Range> GetMemberCells(Range selectedRange, FreestyleReport freeRep)
		{
			var changedCells = new List<Range>();
			foreach (var cell in selectedRange)
			{
				if (freeRep.ColumnMembers?.Intersect(cell) != null ||
					freeRep.RowMembers?.Intersect(cell) != null)
				{
					changedCells.Add(cell);
				}
			}
			return changedCells;
		}
	}
}
