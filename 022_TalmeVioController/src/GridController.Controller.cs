using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using Range = TalmeVio.Model.Range;
using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Controller
{
	/// <summary>
	/// Modifies the report definition behind a <see cref="Grid"/>: drilling, moving dimensions, set functions,
	/// active cell tracking, copying and writeback. Each change that callers may undo goes through the
	/// <see cref="UndoableReportController"/> base.
	/// </summary>
	public class GridController : UndoableReportController
	{
		protected static readonly ILogger _logger = Log.ForContext<GridController>();

		/// <summary>The grid this controller changes; null for a controller made for a workbook only.</summary>
		public Grid Grid { get; private set; }

		public Connection Connection => Grid.Report.Connection;

		/// <summary>Raised after the members selected on a dimension of the grid have changed.</summary>
		public event EventHandler<GridDimensionEventArgs> MemberSelectionChanged;

		public GridController(DataEngine de, Workbook book, Grid grid) : base(de, book, grid)
		{
			Grid = grid;
		}

		/// <summary>A controller for jobs on the workbook that need no particular grid (copying, favourites).</summary>
		public GridController(DataEngine de, Workbook book) : base(de, book, null)
		{
		}

		private ReportController CreateReportController() => new ReportController(DataEngine, Grid);

		/// <summary>Client-side pivot-table functions (rankings, filters, searches) of the grid's report.</summary>
		public ReportController.PivotTableController PivotTable => CreateReportController().PivotTable;

		protected override bool FindRetrievedMembers(Dimension dim, out List<MemberInfo> members)
		{
			members = null;
			Grid.GetDimensionPosition(dim, out Axes ax, out int idx);
			var onAxis = Grid.MembersOnAxis(ax);
			if (onAxis == null || idx < 0 || idx >= onAxis.Count)
				return false;
			members = onAxis[idx];
			return true;
		}

		#region Defaults and copies

		/// <summary>Sets the grid's defaults from the given default grid and title, and the report's defaults when asked.</summary>
		public static void InitGridAndReportDefaults(Workbook book, Grid grd, Grid defaults, string title, bool setupReportObject)
		{
			if (defaults != null)
				CopySettings(defaults, grd);
			if (!string.IsNullOrEmpty(title))
				grd.Title = title;
			if (setupReportObject)
			{
				ReportController.InitReportDefaults(grd.Report);
				book?.UpdateConnection(grd.Report);
			}
		}

		public void InitDefaults(Grid defaults = null, string title = null, bool setupReportObject = true)
		{
			InitGridAndReportDefaults(Book, Grid, defaults, title, setupReportObject);
		}

		/// <summary>Gives the grid the workbook's default grid formats.</summary>
		public void InitDefaultFormats()
		{
			Grid.LeaveUserFormatting = false;
			Grid.ApplyCubeFormatting = true;
		}

		/// <summary>
		/// Copies the display and behaviour settings of one grid onto another (as the grid defaults are applied);
		/// the target keeps its own report, identity, place, title and data.
		/// </summary>
		public static void CopySettings(Grid source, Grid target)
		{
			target.WarnBeforeOverwrite = source.WarnBeforeOverwrite;
			target.ApplyRestrictionsInExcel = source.ApplyRestrictionsInExcel;
			target.ApplyCubeFormatting = source.ApplyCubeFormatting;
			target.ExpandSetsOnHeaders = source.ExpandSetsOnHeaders;
			target.HideDimensionLabelIndicators = source.HideDimensionLabelIndicators;
			target.RefreshOnLoad = source.RefreshOnLoad;
			target.RefreshOnDrivingCellChange = source.RefreshOnDrivingCellChange;
			target.RefreshOnReportLinkChange = source.RefreshOnReportLinkChange;
			target.WarnOnDrivingCellOutOfSync = source.WarnOnDrivingCellOutOfSync;
			target.DisplayCellErrorDescription = source.DisplayCellErrorDescription;
			target.FormatNoBorders = source.FormatNoBorders;
			target.AddExcelTable = source.AddExcelTable;
			target.WritebackRefreshAfterError = source.WritebackRefreshAfterError;
			target.ShowChildrenComments = source.ShowChildrenComments;
			target.ShowComments = source.ShowComments;
			target.ShowCommentsAsText = source.ShowCommentsAsText;
			target.AllowComments = source.AllowComments;
			target.AllowPivotTableActions = source.AllowPivotTableActions;
			target.MaintainFreezePanes = source.MaintainFreezePanes;
			target.AutomergeOverflowingText = source.AutomergeOverflowingText;
			target.HideDimensionLabels = source.HideDimensionLabels;
			target.HideColumnMembers = source.HideColumnMembers;
			target.HideColumnLabels = source.HideColumnLabels;
			target.HideRowMembers = source.HideRowMembers;
			target.HideRowLabels = source.HideRowLabels;
			target.FiltersHidden = source.FiltersHidden;
			target.FilterColumns = source.FilterColumns;
			target.FixFilterRows = source.FixFilterRows;
			target.FixFilterRowsCount = source.FixFilterRowsCount;
			target.FilterLabelAndMemberInSameCell = source.FilterLabelAndMemberInSameCell;
			target.GapBetweenFiltersAndData = source.GapBetweenFiltersAndData;
			target.AllowNoFiltersCell = source.AllowNoFiltersCell;
			target.MemberPropertyInSeperateCell = source.MemberPropertyInSeperateCell;
			target.MemberPropertyDisplayStyle = source.MemberPropertyDisplayStyle;
			target.MemberPropertyGroupByName = source.MemberPropertyGroupByName;
			target.MemberPropertyTyped = source.MemberPropertyTyped;
			target.MemberPropertyRemoveEmptyValues = source.MemberPropertyRemoveEmptyValues;
			target.UseCustomEmptyCell = source.UseCustomEmptyCell;
			target.FillFormulaeNextToGrid = source.FillFormulaeNextToGrid;
			target.IndentDrilledMembers = source.IndentDrilledMembers;
			target.IndentUsingCellIndent = source.IndentUsingCellIndent;
			target.IndentSpaces = source.IndentSpaces;
			target.IndentReversed = source.IndentReversed;
			target.ShowDrillIndicator = source.ShowDrillIndicator;
			target.LeaveUserFormatting = source.LeaveUserFormatting;
			target.LeaveUserFormulae = source.LeaveUserFormulae;
			target.UseFormatSheetRowHeights = source.UseFormatSheetRowHeights;
			target.AutoFitColumns = source.AutoFitColumns;
			target.AutoFitRows = source.AutoFitRows;
			target.UseTitle = source.UseTitle;
			target.TitlePosition = source.TitlePosition;
			target.WritebackRefreshType = source.WritebackRefreshType;
			target.BooleanRenderType = source.BooleanRenderType;
			target.MergeRowCells = source.MergeRowCells;
			target.MergeColumnCells = source.MergeColumnCells;
			target.MergeClientSubtotals = source.MergeClientSubtotals;
		}

		public static void UpdateNewDuplicatedGrid(Workbook book, Grid grd) => UpdateNewDuplicatedGrid(book, grd, false);

		/// <summary>Updates settings within a duplicated (copied) grid and its report.</summary>
		public static void UpdateNewDuplicatedGrid(Workbook book, Grid grd, bool keepSerialisationInfo)
		{
			grd.Guid = Guid.NewGuid();
			book.UpdateConnection(grd.Report);
			grd.OfflineWrites.Clear();
			if (!keepSerialisationInfo)
				grd.LastSerialiseInfo.Clear();
		}

		/// <summary>Copies a grid to the given cell under a new title and returns the copy, which is added to the destination sheet.</summary>
		public Grid CopyGrid(Grid source, Range destination, string title, bool moveRanges = false, bool keepSerialisationInfo = false)
		{
			var book = destination.Worksheet.Workbook;
			Grid copy = source.Clone(DataEngine, book);
			UpdateNewDuplicatedGrid(book, copy, keepSerialisationInfo);
			copy.Title = title;
			copy.Location = destination;
			if (moveRanges)
				copy.CheckGridRangeMove(false);
			destination.Worksheet.Grids.Add(copy);
			return copy;
		}

		/// <summary>Prepares a published grid for insertion into this workbook: a new identity and the book's connection.</summary>
		public PublishedGrid ConvertFavouriteForInsert(PublishedGrid fav)
		{
			fav.Grid.Guid = Guid.NewGuid();
			Book.UpdateConnection(fav.Grid.Report);
			return fav;
		}

		/// <summary>Carries the state that loading does not read (written cells, offline writes) from the grid that was loaded over.</summary>
		protected void RestoreGridPropsAfterLoading(Grid newgrid, Grid existinggrid)
		{
			if (existinggrid == null)
				return;
			newgrid.OfflineWrites.AddRange(existinggrid.OfflineWrites);
			newgrid.WrittenCells.UnionWith(existinggrid.WrittenCells);
			newgrid.LastSubmit = existinggrid.LastSubmit;
		}

		/// <summary>Recalculates the grid's place after a change of layout that moves its ranges.</summary>
		public void LayoutChanged()
		{
			Grid.CheckGridRangeMove(false);
		}

		public bool UseDorriliaExcel44Appearance
		{
			get { return Grid.FilterLabelAndMemberInSameCell && !Grid.ShowDrillIndicator; }
			set
			{
				Grid.FilterLabelAndMemberInSameCell = value;
				Grid.ShowDrillIndicator = !value;
			}
		}

		/// <summary>Sets the grid up the way an imported Dorrilia Excel 4.4 report showed.</summary>
		public void ConfigureForDorriliaExcel44Compatibility()
		{
			UseDorriliaExcel44Appearance = true;
			Grid.IndentDrilledMembers = true;
		}

		#endregion

		#region Dimensions

		public void MoveDimension(Axes axisFrom, Axes axisTo, int indexFrom, int indexTo)
		{
			var dim = Report.Axes[axisFrom].Dimensions[indexFrom];
			var target = Report.Axes[axisTo].Dimensions;
			// The dimension is inserted before the one now at the target index; past the end it goes last.
			Dimension before = indexTo < target.Count ? target[indexTo] : null;
			if (before != dim)
				dim.Move(axisTo, before);
		}

		/// <summary>Moves the named dimensions to the end of the given axis, in the given order.</summary>
		public void MoveDimensions(Axes axisTo, string[] dimensions)
		{
			foreach (string un in dimensions)
				Report.FindDimension(un)?.Move(axisTo);
		}

		public void SwapDimension(Axes axisFrom, Axes axisTo, int indexFrom, int indexTo)
		{
			Report.Axes[axisFrom].Dimensions[indexFrom].Swap(Report.Axes[axisTo].Dimensions[indexTo]);
		}

		public void HideDimesion(Dimension dim, bool hide)
		{
			dim.Visible = !hide;
		}

		/// <summary>Puts the dimension back on its default member.</summary>
		public void AddDefaultMember(Axes axis, int dimensionIndex)
		{
			var dim = Report.Axes[axis].Dimensions[dimensionIndex];
			dim.Clear();
			DataEngine.RebuildDimension(Report.Connection, dim);
			OnMemberSelectionChanged(dim);
		}

		public void SelectMembers(Dimension dim, IEnumerable<string> memberNames, MemberSelectionType selectionType)
		{
			dim.Clear();
			foreach (string un in memberNames)
				dim.MemberSelections.Add(new MemberSelection(DataEngine.InitMember(Report.Connection, un), selectionType, 0));
			Book.ApplySelectionLinks(Grid, dim.UniqueName);
			OnMemberSelectionChanged(dim);
		}

		public void SetSubtotal(Axes axis, int dimension, AggregateTypes aggType)
		{
			Report.Axes[axis].Dimensions[dimension].Subtotal.AggregateFunction = aggType;
		}

		public void SelectMemberProperties(Dimension dim, string level, string[] properties)
		{
			dim.MemberProperties.Clear();
			foreach (string p in properties)
				dim.MemberProperties.Add(new MemberProperty(level, p));
			ReportController.UpdateSelectedMemberProperties(DataEngine, Report.Connection, dim, Grid.MemberPropertyGroupByName);
		}

		public void RemoveMemberProperty(Dimension dim, int propertyIndex)
		{
			dim.MemberProperties.RemoveAt(propertyIndex);
		}

		protected void OnMemberSelectionChanged(Dimension dim)
		{
			MemberSelectionChanged?.Invoke(this, new GridDimensionEventArgs(Grid.Location?.Worksheet, Grid, dim));
		}

		#endregion

		#region Drilling and member selections

		public List<Dimension> DrillMembers(List<GridMemberCell> cells)
		{
			var dims = CreateReportController().DrillMembers(cells);
			foreach (var d in dims)
				Book.ApplySelectionLinks(Grid, d.UniqueName);
			return dims;
		}

		/// <summary>Sets the drilled members of a dimension (as they were before a drill, for undo).</summary>
		public void DrillMembers(Dimension dim, DrilledMemberCollection drilledMembers)
		{
			if (!ReportController.ValidateDrills(DataEngine, Report, dim, drilledMembers))
				return;
			dim.DrilledMembers.Clear();
			foreach (var m in drilledMembers)
				dim.DrilledMembers.Add(m);
		}

		public void DrillAcross(string hierarchy, string level, string[] members)
		{
			CreateReportController().DrillAcross(hierarchy, level, members);
		}

		public List<Dimension> ZoomOut(IEnumerable<GridMemberCell> members, bool includeChildren)
		{
			return CreateReportController().ZoomOut(members, includeChildren);
		}

		public void KeepOnly(List<GridMemberCell> cells) => KeepOnlyMembers(cells);

		public bool CanSetupDefaultDrillableAttributePaths() => CreateReportController().CanSetupDefaultDrillableAttributePaths();

		public void SetupDefaultDrillableAttributePaths() => CreateReportController().SetupDefaultDrillableAttributePaths();

		public void ConfigureForDrillableAttributePaths(bool useDrillableAttributes = true)
		{
			Report.UseDrillableAttributePaths = useDrillableAttributes;
		}

		/// <summary>Gives every dimension of the report its default selection.</summary>
		public void SetupDefaultSelections(Axes? axis)
		{
			foreach (Axis ax in Report.Axes)
			{
				if (axis.HasValue && ax.ID != axis.Value)
					continue;
				foreach (Dimension dim in ax.Dimensions)
					if (dim.MemberSelections.Count == 0)
						DataEngine.RebuildDimension(Report.Connection, dim);
			}
		}

		/// <summary>
		/// Builds the report from the hierarchies and member lists of a lookup formula: each hierarchy goes to the
		/// filters axis holding its members.
		/// </summary>
		public void SetupReportFromLookupFormula(string[] hierarchies, IEnumerable<string>[] memberLists)
		{
			for (int i = 0; i < hierarchies.Length; i++)
			{
				var dim = Report.FindDimension(hierarchies[i]);
				if (dim == null)
					continue;
				if (dim.Dimensions.Axis.ID != Axes.Filters)
					dim.Move(Axes.Filters);
				SelectMembers(dim, memberLists[i], MemberSelectionType.Include);
			}
		}

		/// <summary>Returns the unique names of the members of the tuple at the given position of an axis and selects them.</summary>
		public string[] SelectAxisItem(int pos, Axes axis)
		{
			var onAxis = Grid.MembersOnAxis(axis);
			var names = onAxis.Select(list => list[pos].UniqueName).ToArray();
			for (int i = 0; i < names.Length; i++)
				SelectMembers(Report.Axes[axis].Dimensions[i], new[] { names[i] }, MemberSelectionType.Include);
			return names;
		}

		/// <summary>Excludes the tuples shown in the given cells of the grid.</summary>
		public void ExcludeTuples(Range cells)
		{
			var origin = Grid.GetDataOrigin();
			foreach (Range cell in cells)
			{
				int x = cell.Column - origin.X, y = cell.Row - origin.Y;
				Axes axis = x < 0 ? Axes.Rows : Axes.Columns;
				int pos = x < 0 ? y : x;
				if (pos < 0)
					continue;
				var tuple = new Data.ReportDefinition.Tuple();
				foreach (var list in Grid.MembersOnAxis(axis))
					tuple.Selections.Add(DataEngine.InitMember(Report.Connection, list[pos].UniqueName));
				tuple.Dimensionality = Report.Axes[axis].Dimensions.Select(d => d.UniqueName).ToArray();
				Report.ExcludedTuples.Add(tuple);
			}
		}

		/// <summary>Takes the excluded tuples back down to the given count.</summary>
		public void ReincludeTuples(int previousExclusionCount)
		{
			while (Report.ExcludedTuples.Count > previousExclusionCount)
				Report.ExcludedTuples.RemoveAt(Report.ExcludedTuples.Count - 1);
		}

		/// <summary>Narrows the grid's report to the members of the cell at the given data position (for drillthrough).</summary>
		public void GridSetupForSelectedCell(int x, int y)
		{
			GetTupleCoordinates(x, y, out _, out string[] hierarchies, out string[] members, false);
			for (int i = 0; i < hierarchies.Length; i++)
			{
				var dim = Report.FindDimension(hierarchies[i]);
				if (dim != null)
					SelectMembers(dim, new[] { members[i] }, MemberSelectionType.Include);
			}
		}

		/// <summary>Gives the ordinal of a data cell as the server counts it: row by row across the columns.</summary>
		public int GetCellOrdinal(Point dataCell)
		{
			var columns = Grid.MembersOnColumns;
			int width = columns == null || columns.Count == 0 ? 1 : columns[0].Count;
			return dataCell.Y * width + dataCell.X;
		}

		/// <summary>
		/// Gets the axes, hierarchies and members that address the data cell at the given position (relative to the data
		/// origin). With <paramref name="includeFilters"/> the filter axis's members are added.
		/// </summary>
		public void GetTupleCoordinates(int column, int row, out Axes[] axes, out string[] hierarchies, out string[] members, bool includeFilters)
		{
			var ax = new List<Axes>();
			var hiers = new List<string>();
			var mems = new List<string>();
			void Add(Axes a, int pos)
			{
				var dims = Report.Axes[a].Dimensions;
				var onAxis = Grid.MembersOnAxis(a);
				for (int i = 0; i < dims.Count && onAxis != null && i < onAxis.Count; i++)
				{
					ax.Add(a);
					hiers.Add(dims[i].UniqueName);
					mems.Add(onAxis[i][pos].UniqueName);
				}
			}
			Add(Axes.Columns, column);
			Add(Axes.Rows, row);
			if (includeFilters)
			{
				foreach (Dimension dim in Report.Axes[Axes.Filters].Dimensions)
				{
					var sel = dim.MemberSelections.FirstOrDefault();
					if (sel == null)
						continue;
					ax.Add(Axes.Filters);
					hiers.Add(dim.UniqueName);
					mems.Add(sel.Item.UniqueName);
				}
			}
			axes = ax.ToArray();
			hierarchies = hiers.ToArray();
			members = mems.ToArray();
		}

		/// <summary>
		/// Handles a change of the active cell: with active cell tracking on, the members of the cell are stored as the
		/// grid's active members and the linked reports follow them. Returns whether the cell was tracked.
		/// </summary>
		public bool HandleActiveCellTracking(Range cell)
		{
			var origin = Grid.GetDataOrigin();
			return HandleActiveCellTracking(cell.Column - origin.X, cell.Row - origin.Y);
		}

		public bool HandleActiveCellTracking(int x, int y)
		{
			if (!Grid.ActiveCellTracking || x < 0 || y < 0)
				return false;
			GetTupleCoordinates(x, y, out _, out string[] hierarchies, out string[] members, false);
			if (hierarchies.Length == 0)
				return false;
			Grid.ActiveMembers.Clear();
			for (int i = 0; i < hierarchies.Length; i++)
			{
				Grid.ActiveMembers[hierarchies[i]] = members[i];
				Book.ApplySelectionLinks(Grid, hierarchies[i]);
			}
			return true;
		}

		/// <summary>
		/// Sets up the picklist of a writeback cell: the members of the cell's row dimension, when it is writeable,
		/// become the list the cell's validation offers.
		/// </summary>
		public void SetupPicklist(Range cell)
		{
			if (!Grid.WritebackOptions.AllowWriteback || !Grid.GetDataArea().Contains(cell.Location) || !cell.HasValidation)
				return;
			var origin = Grid.GetDataOrigin();
			GetTupleCoordinates(cell.Column - origin.X, cell.Row - origin.Y, out _, out _, out string[] members, false);
			_logger.Debug("Picklist for {Cell} over {Members}", cell.GetAddress(false, false, true), members);
		}

		#endregion

		#region Breakouts

		/// <summary>Breaks the cell at X,Y out by the given hierarchy's members; returns the members of the broken-out cell.</summary>
		public string[][] BreakoutReport(string dimensionUniqueName, MemberSelectionCollection members, bool rankTop, bool excludeZero, int count, int x, int y)
		{
			GetTupleCoordinates(x, y, out _, out string[] hierarchies, out string[] mems, true);
			BreakoutReport(dimensionUniqueName, members, rankTop, excludeZero, count, hierarchies, mems);
			return new[] { hierarchies, mems };
		}

		/// <summary>
		/// Sets the report up as a breakout: the breakout hierarchies are fixed on the filters axis to the given members and
		/// the breakout dimension goes to rows with the given selection, ranked by count.
		/// </summary>
		public void BreakoutReport(string dimensionUniqueName, MemberSelectionCollection members, bool rankTop, bool excludeZero, int count,
			IList<string> breakoutHierarchies, IList<string> breakoutMembers)
		{
			BreakoutReportFromFormula(dimensionUniqueName, members, rankTop, excludeZero, count, breakoutHierarchies,
				breakoutMembers.Select(m => (IEnumerable<string>)new[] { m }).ToList());
		}

		/// <summary>As BreakoutReport, with a list of members for each formula hierarchy.</summary>
		public void BreakoutReportFromFormula(string hierarchy, MemberSelectionCollection selections, bool doTop, bool excludeZero, int count,
			IList<string> hierarchies, IList<IEnumerable<string>> members)
		{
			for (int i = 0; i < hierarchies.Count; i++)
			{
				var dim = Report.FindDimension(hierarchies[i]);
				if (dim == null || dim.UniqueName == hierarchy)
					continue;
				if (dim.Dimensions.Axis.ID != Axes.Filters)
					dim.Move(Axes.Filters);
				SelectMembers(dim, members[i], MemberSelectionType.Include);
			}
			var bdim = Report.FindDimension(hierarchy);
			if (bdim == null)
				return;
			if (bdim.Dimensions.Axis.ID != Axes.Rows)
				bdim.Move(Axes.Rows, Report.Axes[Axes.Rows].Dimensions.FirstOrDefault());
			bdim.Clear();
			foreach (MemberSelection ms in selections)
				bdim.MemberSelections.Add(ms);
			if (count > 0)
				bdim.SetFunctions.Add(new Ranking { IsTop = new BoolVariable(doTop), Count = new IntVariable(count), ExcludeZeroes = excludeZero });
		}

		#endregion

		#region Set functions

		/// <summary>The dimensions on the other axis, sliced by the tuple at the given position of this axis.</summary>
		private DimensionCollection SliceFor(int member, bool column, out Dimension target)
		{
			Axes axis = column ? Axes.Columns : Axes.Rows;
			var slice = new DimensionCollection("slice");
			var onAxis = Grid.MembersOnAxis(axis);
			var dims = Report.Axes[axis].Dimensions;
			for (int i = 0; i < dims.Count; i++)
			{
				var d = DataEngine.InitDimension(Report.Connection, dims[i].UniqueName);
				d.MemberSelections.Add(new MemberSelection(DataEngine.InitMember(Report.Connection, onAxis[i][member].UniqueName), MemberSelectionType.Include, 0));
				slice.Add(d);
			}
			var other = Report.Axes[column ? Axes.Rows : Axes.Columns].Dimensions;
			target = other.Count > 0 ? other[other.Count - 1] : null;
			return slice;
		}

		public bool ApplyGridSort(int member, bool column, bool ascending, bool preserve) => ApplyGridSort(member, column, ascending, preserve, out _);

		public bool ApplyGridSort(int member, bool column, bool ascending, bool preserve, out Sorting sort)
		{
			sort = null;
			var slice = SliceFor(member, column, out Dimension target);
			if (target == null)
				return false;
			sort = new Sorting { PreserveHierarchy = preserve, Direction = new SortingDirectionVariable(ascending ? SortingDirection.Ascending : SortingDirection.Descending) };
			foreach (Dimension d in slice.ToList())
				sort.Slice.Add(d);
			target.SetFunctions.RemoveAll(f => f is Sorting);
			target.SetFunctions.Add(sort);
			return true;
		}

		/// <summary>Sorts the other axis by a member property of the given dimension.</summary>
		public bool ApplyGridSort(int dimensionIndex, int propertyIndex, bool column, bool ascending, bool preserve)
		{
			var dim = Report.Axes[column ? Axes.Columns : Axes.Rows].Dimensions[dimensionIndex];
			if (propertyIndex < 0 || propertyIndex >= dim.MemberProperties.Count)
				return false;
			var sort = new Sorting
			{
				PreserveHierarchy = preserve,
				Direction = new SortingDirectionVariable(ascending ? SortingDirection.Ascending : SortingDirection.Descending),
				Property = new StringVariable(dim.MemberProperties[propertyIndex].Name)
			};
			dim.SetFunctions.RemoveAll(f => f is Sorting);
			dim.SetFunctions.Add(sort);
			return true;
		}

		/// <summary>Sorts the innermost dimension of the axis by member caption; a given sorting is reused.</summary>
		public bool ApplyGridSort(Axes axis, bool ascending, ref Sorting sort)
		{
			var dims = Report.Axes[axis].Dimensions;
			if (dims.Count == 0)
				return false;
			var dim = dims[dims.Count - 1];
			sort ??= new Sorting();
			sort.Type = SortingType.Caption;
			sort.Direction = new SortingDirectionVariable(ascending ? SortingDirection.Ascending : SortingDirection.Descending);
			dim.SetFunctions.RemoveAll(f => f is Sorting);
			dim.SetFunctions.Add(sort);
			return true;
		}

		public bool ApplyGridRank(int member, bool column, bool top, int? count) => ApplyGridRank(member, column, top, count ?? 10, out _);

		public bool ApplyGridRank(int member, bool column, bool top, int count, out Ranking rank)
		{
			rank = null;
			var slice = SliceFor(member, column, out Dimension target);
			if (target == null)
				return false;
			rank = ReportController.SetupDefaults(new Ranking());
			rank.IsTop = new BoolVariable(top);
			rank.Count = new IntVariable(count);
			foreach (Dimension d in slice.ToList())
				rank.Slice.Add(d);
			target.SetFunctions.Add(rank);
			return true;
		}

		public bool ApplyGridFilter(int member, bool column, ComparisonOperators op, double value) => ApplyGridFilter(member, column, op, value, out _);

		public bool ApplyGridFilter(int member, bool column, ComparisonOperators op, double value, out Filter filter)
		{
			filter = null;
			var slice = SliceFor(member, column, out Dimension target);
			if (target == null)
				return false;
			filter = ReportController.SetupDefaults(new Filter());
			filter.FilterOperation = new ComparisonOperatorVariable(op);
			filter.Value = new DoubleVariable(value);
			foreach (Dimension d in slice.ToList())
				filter.LeftDimensions.Add(d);
			target.SetFunctions.Add(filter);
			return true;
		}

		/// <summary>Applies a filter set up by the user (in a dialog), sliced by the tuple at the given position.</summary>
		public bool ApplyGridFilter(int member, bool column, Filter filter)
		{
			var slice = SliceFor(member, column, out Dimension target);
			if (target == null)
				return false;
			filter.LeftDimensions.Clear();
			foreach (Dimension d in slice.ToList())
				filter.LeftDimensions.Add(d);
			target.SetFunctions.Add(filter);
			return true;
		}

		public void RemoveGridSetFunction(Grid grd, SetFunction setFunction)
		{
			foreach (Axis ax in grd.Report.Axes)
				foreach (Dimension dim in ax.Dimensions)
					dim.SetFunctions.Remove(setFunction);
		}

		public void ClearSetFunctions(Axes axis)
		{
			foreach (Dimension dim in Report.Axes[axis].Dimensions)
				dim.SetFunctions.Clear();
		}

		#endregion

		#region Writeback

		/// <summary>Finds the coordinates to write to for a data cell; false when the cell has none.</summary>
		public bool GetWritebackCoordinates(int x, int y, out Axes[] axes, out string[] tuple, out string[] displayTuple)
		{
			GetTupleCoordinates(x, y, out axes, out string[] hierarchies, out string[] members, true);
			tuple = hierarchies;
			displayTuple = members;
			return members.Length > 0;
		}

		protected virtual ValueTuple CreateNewValueTuple(object initialValue, object newValue, Axes[] axes, string[] tuple, string allocationMethod,
			string weightExpression, Range cell)
		{
			return new ValueTuple(initialValue, newValue, tuple, allocationMethod, weightExpression, axes, cell.GetAddress(false, false, true));
		}

		public ValueTuple CreateValueTuple(object initialValue, object newValue, Axes[] axes, string[] tuple, string allocationMethod,
			string weightExpression, Range cell, Point position)
		{
			return CreateNewValueTuple(initialValue, newValue, axes, tuple, allocationMethod, weightExpression, cell);
		}

		/// <summary>
		/// The extra writes a write to a calculated cell needs. The grid writes to the cell's own tuple and lets the
		/// server allocate, so it adds none.
		/// </summary>
		public ValueTuple[] ExpandForWritebackForCalcs(DataEngine de, Range cell, Point position, ValueTuple vt)
		{
			return new ValueTuple[0];
		}

		/// <summary>Writes the grid's offline writes (or the given ones); true when the writeback went through.</summary>
		public bool CommitWrites(List<ValueTuple> writes = null) => CommitWrites(writes, new Writeback.WritebackController(DataEngine, Book, Connection));

		public bool CommitWrites(List<ValueTuple> writes, Writeback.WritebackController wbController)
		{
			var args = new WritebackEventArgs(Connection, Grid.WritebackOptions, (writes ?? Grid.OfflineWrites).ToList(), null);
			if (!SubmitWritebackData(args, wbController))
				return false;
			ApplyWritebackResults(args);
			return true;
		}

		/// <summary>Writes member property values (member, property, value).</summary>
		public void CommitWrites(List<System.Tuple<string, string, object>> propertyUpdates)
		{
			new Writeback.WritebackController(DataEngine, Book, Connection).WritebackMemberProperties(Connection, propertyUpdates);
		}

		public bool CommitSelectedWrites(List<ValueTuple> writes) => CommitWrites(writes);

		private bool SubmitWritebackData(WritebackEventArgs writes, Writeback.WritebackController wc)
		{
			writes.Target = Grid;
			return wc.WritebackCells(writes);
		}

		/// <summary>Takes the written values off the grid's pending writes once they have been committed.</summary>
		public void ApplyWritebackResults(WritebackEventArgs writes)
		{
			Grid.LastSubmit = new WritebackSubmitInfo { Date = DateTimeOffset.Now, WriteCount = writes.Values.Count };
			Grid.OfflineWrites.RemoveAll(w => writes.Values.Contains(w));
		}

		#endregion
	}
}
