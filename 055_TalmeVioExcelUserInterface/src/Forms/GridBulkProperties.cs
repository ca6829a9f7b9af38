/*
 * Holds a grid's settings as flat, editable properties for a property grid and writes them back on
 * request. The constructor copies each value from the grid and its report into the
 * auto-properties. Edits change nothing on the grid until ApplyProperties copies every value back
 * and then calls ApplyAutoSpacing. Each property carries category and display-name resource keys
 * that CategoryTranslator and DisplayNameTranslator resolve. Some values are merged from several
 * grid settings when read and fanned out again when applied, so reading and then applying without
 * edits need not leave the grid exactly as it was.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
	class GridBulkProperties : IBulkProperty
	{
		/// <summary>
		/// The grid read by the constructor and written by ApplyProperties; it is set once and
		/// never replaced.
		/// </summary>
		Grid _grid;
		public GridBulkProperties(Grid grid)
		{
			_grid = grid;

			// Snapshot taken once at construction; later changes made directly to the grid are not
			// picked up by this object.
			AutoResize = _grid.AutoFitColumns;
			ShiftColumns = _grid.ShiftColumns;
			ShiftRows = _grid.ShiftRows;
			FillFormulua = _grid.FillFormulaeNextToGrid;

			// The report keeps the removal of empty members per axis, so the column axis and the
			// row axis map to two separate properties.
			RemoveEmptyColumns = _grid.Report.Axes[Data.ReportDefinition.Axes.Columns].NonEmpty;
			RemoveEmptyRows = _grid.Report.Axes[Data.ReportDefinition.Axes.Rows].NonEmpty;
			VisualTotals = _grid.Report.VisualTotals;
			// True only for the exact pair EqualTo and 0. For example, operator EqualTo with value
			// 5, or operator None with value 0, both read as false. ApplyProperties writes only
			// the operator, never ConvertToNullValue.
			ReplaceZeroWithNull = _grid.Report.ConvertToNullOperator.Value == ComparisonOperators.EqualTo && _grid.Report.ConvertToNullValue.Value == 0d;
			// Read from the column axis alone; ApplyProperties then writes the resulting Cross or
			// Standalone mode to both axes.
			SetFunctionLink = _grid.Report.Axes[Data.ReportDefinition.Axes.Columns].SetCombinationMode == AxisSetCombinationModes.Cross;
			// True only when both axes have it set. Columns true and rows false read as false, and
			// applying that value clears the flag on both axes. The two flags below follow the
			// same rule.
			ForceNonEmpty = _grid.Report.Axes[Data.ReportDefinition.Axes.Columns].ForceNonEmptyCrossjoin &&
					  _grid.Report.Axes[Data.ReportDefinition.Axes.Rows].ForceNonEmptyCrossjoin;
			NonEmptyOuterFirst = _grid.Report.Axes[Data.ReportDefinition.Axes.Columns].CrossjoinOuterDimensionsFirst &&
					   _grid.Report.Axes[Data.ReportDefinition.Axes.Rows].CrossjoinOuterDimensionsFirst;
			ExcludeCalcMems = _grid.Report.Axes[Data.ReportDefinition.Axes.Columns].ExcludeCalcMembers && _grid.Report.Axes[Data.ReportDefinition.Axes.Rows].ExcludeCalcMembers;
			WhereClauseStyle = _grid.Report.WhereClauseStyle;
			DrillMode = _grid.Report.DrillMode;
			UseDefaultMemberForEmptySelections = _grid.Report.UseDefaultMemberForEmptySelections;
			// A null DefaultMemberType on the report gives null here; ApplyProperties turns null
			// or empty text back into a null report value.
			DefaultMemberType = _grid.Report.DefaultMemberType?.Value;
			WarnOnInvalidMembers = _grid.Report.WarnOnInvalidMembers;

			RefreshOnLoad = _grid.RefreshOnLoad;
			RefreshOnDrivingCell = _grid.RefreshOnDrivingCellChange;
			RefreshOnReportLink = _grid.RefreshOnReportLinkChange;

			// ShowTitle maps to the grid's UseTitle flag.
			ShowTitle = _grid.UseTitle;
			Title = _grid.Title;
			ReplaceNulls = _grid.CustomEmptyCellValue;

			// Inverted: the grid stores whether to leave user formatting alone, while this
			// property stores whether to apply formatting. ApplyProperties inverts it back.
			ApplyFormatting = !_grid.LeaveUserFormatting;
			NoBorders = _grid.FormatNoBorders;
			ApplyCubeFormatting = _grid.ApplyCubeFormatting;
			MergeRepeatingColumns = _grid.MergeColumnCells;
			MergeRepeatingRows = _grid.MergeRowCells;
			ExpandSetsOnHeaders = _grid.ExpandSetsOnHeaders;
			MemberPropertiesInColumns = _grid.MemberPropertyInSeperateCell;
			MemberPropertiesGroupByName = _grid.MemberPropertyGroupByName;
			PropertDisplayStyle = _grid.MemberPropertyDisplayStyle;
			ShowDrillIndicator = _grid.ShowDrillIndicator;
			ShowIndent = _grid.IndentDrilledMembers;
			IndentLevel = _grid.IndentSpaces;
			IndentReversed = _grid.IndentReversed;
			HideFilters = _grid.FiltersHidden;
			HideDimensionLabels = _grid.HideDimensionLabels;
			HideDimensionLabelIndicators = _grid.HideDimensionLabelIndicators;
			HideColumnLabels = _grid.HideColumnLabels;
			HideRowLabels = _grid.HideRowLabels;
			HideColumnMembers = _grid.HideColumnMembers;
			HideRowMembers = _grid.HideRowMembers;
			FixFilterRows = _grid.FixFilterRows;
			FixFilterRowsCount = _grid.FixFilterRowsCount;
			FilterOverflowBehaviour = _grid.FilterOverflowBehaviour;
			// True only when MaintainFreezePanes and FreezePane are both set. For example,
			// FreezePane true with MaintainFreezePanes false reads as false. ApplyProperties
			// writes the one value to both.
			FreezeColumnAndRowMembersPane = _grid.MaintainFreezePanes ? _grid.FreezePane : false;
			ShowComments = _grid.ShowComments;
			ShowCommentsAsText = _grid.ShowCommentsAsText;
			AllowComments = _grid.AllowComments;
			ShowChildrenComments = _grid.ShowChildrenComments;

			// The two tracking flags are copied one to one.
			TrackActiveCell = _grid.ActiveCellTracking;
			TrackActiveCellOnMembers = _grid.ActiveCellTrackingOnMembers;


			ApplyLockdownInExcel = _grid.ApplyRestrictionsInExcel;
		}

		#region Properties
		#region Refresh

		/// <summary>
		/// The two attribute arguments are resource keys, not shown text. A property grid lists
		/// this property under the translated Refresh category with the translated
		/// chkWarnOnInvalidMembers label, and properties that share a category key share a group.
		/// </summary>
		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkWarnOnInvalidMembers")]
		public bool WarnOnInvalidMembers { get; set; }


		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkRefreshOnLoad")]
		public bool RefreshOnLoad { get; set; }

		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkRefreshOnDrivingCellChange")]
		public bool RefreshOnDrivingCell { get; set; }

		[CategoryTranslator("Refresh")]
		[DisplayNameTranslator("chkRefreshOnReportLinkChange")]
		public bool RefreshOnReportLink { get; set; }

		#endregion Refresh

		#region General

		[CategoryTranslator("General")]
		[DisplayNameTranslator("chkShowGridTitle")]
		public bool ShowTitle { get; set; }

		/// <summary>
		/// Maps to the grid's Title; whether a title is shown is the separate ShowTitle flag.
		/// </summary>
		[CategoryTranslator("General")]
		[DisplayNameTranslator("gridTitle")]
		public string Title { get; set; }

		/// <summary>
		/// Holds text, not a flag; it is copied to and from the grid's CustomEmptyCellValue.
		/// </summary>
		[CategoryTranslator("General")]
		[DisplayNameTranslator("chkReplaceNullsWith")]
		public string ReplaceNulls { get; set; }

		#endregion General

		#region Formatting

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkApplyFormatting")]
		public bool ApplyFormatting { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkNoBorders")]
		public bool NoBorders { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkFreezePanes")]
		public bool FreezeColumnAndRowMembersPane { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkApplyCubeFormatting")]
		public bool ApplyCubeFormatting { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkMergeRepeatingRows")]
		public bool MergeRepeatingRows { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkMergeRepeatingColumns")]
		public bool MergeRepeatingColumns { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkExpandSetsOnHeaders")]
		public bool ExpandSetsOnHeaders { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkMemberPropertiesInColumns")]
		public bool MemberPropertiesInColumns { get; set; }

		/// <summary>
		/// PropertDisplayStyle maps to the grid's MemberPropertyDisplayStyle enum.
		/// </summary>
		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("propertyDisplayStyle")]
		public Grid.MemberPropertyDisplayStyles PropertDisplayStyle { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkMemberPropertiesGroupByName")]
		public bool MemberPropertiesGroupByName { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkGridShowComments")]
		public bool ShowComments { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkGridShowCommentsAsText")]
		public bool ShowCommentsAsText { get; set; }

		[CategoryTranslator("Formatting")]
		[DisplayNameTranslator("chkGridShowChildrenComments")]
		public bool ShowChildrenComments { get; set; }

		/// <summary>
		/// Its Interaction category key places it beside TrackActiveCell in the property grid; the
		/// surrounding region does not affect grouping.
		/// </summary>
		[CategoryTranslator("Interaction")]
		[DisplayNameTranslator("chkGridAllowComments")]
		public bool AllowComments { get; set; }

		#endregion Formatting

		#region Drilling

		[CategoryTranslator("propDrilling")]
		[DisplayNameTranslator("chkShowDrillIndicator")]
		public bool ShowDrillIndicator { get; set; }

		[CategoryTranslator("propDrilling")]
		[DisplayNameTranslator("chkShowIndent")]
		public bool ShowIndent { get; set; }

		/// <summary>
		/// Copied as is to and from the grid's IndentSpaces.
		/// </summary>
		[CategoryTranslator("propDrilling")]
		[DisplayNameTranslator("numIndentLevel")]
		public int IndentLevel { get; set; }

		[CategoryTranslator("propDrilling")]
		[DisplayNameTranslator("chkIndentReversed")]
		public bool IndentReversed { get; set; }

		#endregion Drilling

		#region GridElements

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideFilters")]
		public bool HideFilters { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideDimensionLabels")]
		public bool HideDimensionLabels { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideDimensionLabelsIndicators")]
		public bool HideDimensionLabelIndicators { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideColumnLabels")]
		public bool HideColumnLabels { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideRowLabels")]
		public bool HideRowLabels { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideColumnMembers")]
		public bool HideColumnMembers { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("chkHideRowMembers")]
		public bool HideRowMembers { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("FixFilterRows_Verbose")]
		public bool FixFilterRows { get; set; }

		/// <summary>
		/// Copied as is to the grid's FixFilterRowsCount, whether or not FixFilterRows is set.
		/// </summary>
		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("FixFilterRowsCount_Verbose")]
		public int FixFilterRowsCount { get; set; }

		[CategoryTranslator("GridElements")]
		[DisplayNameTranslator("FilterOverflowBehaviour_Verbose")]
		public Grid.OverflowBehaviour FilterOverflowBehaviour { get; set; }

		#endregion

		#region Excel

		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkAutoResize")]
		public bool AutoResize { get; set; }

		/// <summary>
		/// Both shift settings use the grid's ShiftCells type and are copied without conversion.
		/// </summary>
		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkShiftColumns")]
		public ShiftCells ShiftColumns { get; set; }

		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkShiftRows")]
		public ShiftCells ShiftRows { get; set; }

		/// <summary>
		/// Maps to the grid's FillFormulaeNextToGrid.
		/// </summary>
		[CategoryTranslator("Excel")]
		[DisplayNameTranslator("chkFillFormulae")]
		public bool FillFormulua { get; set; }

		#endregion

		#region Data

		/// <summary>
		/// Maps to NonEmpty on the report's column axis; RemoveEmptyRows does the same for the row
		/// axis.
		/// </summary>
		[CategoryTranslator("propData")]
		[DisplayNameTranslator("repRemoveEmptyColumns")]
		public bool RemoveEmptyColumns { get; set; }

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("repRemoveEmptyRows")]
		public bool RemoveEmptyRows { get; set; }

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("repVisualTotals")]
		public bool VisualTotals { get; set; }

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("repReplaceZeroWithNull")]
		public bool ReplaceZeroWithNull { get; set; }

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("repSetFunctionLink")]
		public bool SetFunctionLink { get; set; }

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("chkForceNonEmptyCrossJoin")]
		public bool ForceNonEmpty
		{
			get;
			set;
		}

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("chkNonEmptyOuterFirst")]
		public bool NonEmptyOuterFirst
		{
			get;
			set;
		}

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("chkExcludeCalcMembers")]
		public bool ExcludeCalcMems
		{
			get;
			set;
		}

		/// <summary>
		/// The enum value passes straight through to the report's WhereClauseStyle; DrillMode below
		/// does the same.
		/// </summary>
		[CategoryTranslator("propData")]
		[DisplayNameTranslator("lblWhereClauseStyle")]
		public WhereClauseStyles WhereClauseStyle
		{
			get;
			set;
		}

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("lblDrillMode")]
		public DrillModes DrillMode
		{
			get;
			set;
		}

		[CategoryTranslator("propData")]
		[DisplayNameTranslator("chkUseDefaultMemberForEmptySelections")]
		public bool UseDefaultMemberForEmptySelections
		{
			get;
			set;
		}

		/// <summary>
		/// Plain text here; the report stores it wrapped in a StringVariable, or null when the text
		/// is null or empty.
		/// </summary>
		[CategoryTranslator("propData")]
		[DisplayNameTranslator("lblDefaultMemberType")]
		public string DefaultMemberType
		{
			get;
			set;
		}

		#endregion Data

		#region Lockdown

		/// <summary>
		/// Maps to the grid's ApplyRestrictionsInExcel.
		/// </summary>
		[CategoryTranslator("Lockdown")]
		[DisplayNameTranslator("chkApplyRestrictionsInExcel")]
		public bool ApplyLockdownInExcel
		{
			get;
			set;
		}

		#endregion Lockdown

		#region Interaction

		[CategoryTranslator("Interaction")]
		[DisplayNameTranslator("TrackActiveCell")]
		public bool TrackActiveCell
		{
			get;
			set;
		}

		/// <summary>
		/// Maps to ActiveCellTrackingOnMembers, which is stored apart from TrackActiveCell.
		/// </summary>
		[CategoryTranslator("Interaction")]
		[DisplayNameTranslator("TrackOnMembers")]
		public bool TrackActiveCellOnMembers
		{
			get;
			set;
		}
		#endregion
		#endregion

		/// <summary>
		/// Writes every property back in order: grid settings first, then the report, then display
		/// options. Nothing is validated here and there is no undo. ApplyAutoSpacing runs last,
		/// once all values are in place.
		/// </summary>
		public void ApplyProperties()
		{
			_grid.AutoFitColumns = AutoResize;
			_grid.ShiftColumns = ShiftColumns;
			_grid.ShiftRows = ShiftRows;
			_grid.FillFormulaeNextToGrid = FillFormulua;

			_grid.Report.Axes[Data.ReportDefinition.Axes.Columns].NonEmpty = RemoveEmptyColumns;
			_grid.Report.Axes[Data.ReportDefinition.Axes.Rows].NonEmpty = RemoveEmptyRows;
			_grid.Report.VisualTotals = VisualTotals;
			// Only the operator is replaced: EqualTo when the box is ticked, None otherwise. The
			// comparison value stays as it was.
			_grid.Report.ConvertToNullOperator = new ComparisonOperatorVariable(ReplaceZeroWithNull ? ComparisonOperators.EqualTo : ComparisonOperators.None);

			// One mode for both axes: ticked gives Cross, unticked gives Standalone.
			var scm = SetFunctionLink ? AxisSetCombinationModes.Cross : AxisSetCombinationModes.Standalone;
			_grid.Report.Axes[Data.ReportDefinition.Axes.Columns].SetCombinationMode =
						_grid.Report.Axes[Data.ReportDefinition.Axes.Rows].SetCombinationMode = scm;

			// Each chained assignment writes the one merged value to both axes, so axis settings
			// that differed become equal.
			_grid.Report.Axes[Data.ReportDefinition.Axes.Columns].ForceNonEmptyCrossjoin =
					_grid.Report.Axes[Data.ReportDefinition.Axes.Rows].ForceNonEmptyCrossjoin = ForceNonEmpty;
			_grid.Report.Axes[Data.ReportDefinition.Axes.Columns].CrossjoinOuterDimensionsFirst =
					_grid.Report.Axes[Data.ReportDefinition.Axes.Rows].CrossjoinOuterDimensionsFirst = NonEmptyOuterFirst;
			_grid.Report.Axes[Data.ReportDefinition.Axes.Columns].ExcludeCalcMembers =
					_grid.Report.Axes[Data.ReportDefinition.Axes.Rows].ExcludeCalcMembers = ExcludeCalcMems;
			_grid.Report.WhereClauseStyle = WhereClauseStyle;
			_grid.Report.DrillMode = DrillMode;
			_grid.Report.UseDefaultMemberForEmptySelections = UseDefaultMemberForEmptySelections;
			// Null or empty text clears the default member type by setting null; any other text is
			// wrapped in a new StringVariable.
			_grid.Report.DefaultMemberType = string.IsNullOrEmpty(DefaultMemberType) ? null : new StringVariable(DefaultMemberType);
			_grid.Report.WarnOnInvalidMembers = WarnOnInvalidMembers;


			_grid.RefreshOnLoad = RefreshOnLoad;
			_grid.RefreshOnDrivingCellChange = RefreshOnDrivingCell;
			_grid.RefreshOnReportLinkChange = RefreshOnReportLink;

			_grid.UseTitle = ShowTitle;
			_grid.Title = Title;
			_grid.CustomEmptyCellValue = ReplaceNulls;

			// Inverse of the constructor's mapping: ticking ApplyFormatting sets
			// LeaveUserFormatting to false.
			_grid.LeaveUserFormatting = !ApplyFormatting;
			_grid.FormatNoBorders = NoBorders;
			_grid.ApplyCubeFormatting = ApplyCubeFormatting;
			_grid.MergeColumnCells = MergeRepeatingColumns;
			_grid.MergeRowCells = MergeRepeatingRows;
			_grid.ExpandSetsOnHeaders = ExpandSetsOnHeaders;
			_grid.MemberPropertyInSeperateCell = MemberPropertiesInColumns;
			_grid.MemberPropertyGroupByName = MemberPropertiesGroupByName;
			_grid.MemberPropertyDisplayStyle = PropertDisplayStyle;
			_grid.ShowDrillIndicator = ShowDrillIndicator;
			_grid.IndentDrilledMembers = ShowIndent;
			_grid.IndentSpaces = IndentLevel;
			_grid.IndentReversed = IndentReversed;
			_grid.FiltersHidden = HideFilters;
			_grid.HideDimensionLabels = HideDimensionLabels;
			_grid.HideDimensionLabelIndicators = HideDimensionLabelIndicators;
			_grid.HideColumnLabels = HideColumnLabels;
			_grid.HideRowLabels = HideRowLabels;
			_grid.HideColumnMembers = HideColumnMembers;
			_grid.HideRowMembers = HideRowMembers;
			_grid.FixFilterRows = FixFilterRows;
			_grid.FixFilterRowsCount = FixFilterRowsCount;
			_grid.FilterOverflowBehaviour = FilterOverflowBehaviour;
			// Sets FreezePane and MaintainFreezePanes to the same value, so reading them back
			// gives that value again.
			_grid.MaintainFreezePanes = _grid.FreezePane = FreezeColumnAndRowMembersPane;
			_grid.ShowComments = ShowComments;
			_grid.ShowCommentsAsText = ShowCommentsAsText;
			_grid.AllowComments = AllowComments;
			_grid.ShowChildrenComments = ShowChildrenComments;

			_grid.ActiveCellTracking = TrackActiveCell;
			_grid.ActiveCellTrackingOnMembers = TrackActiveCellOnMembers;

			_grid.ApplyRestrictionsInExcel = ApplyLockdownInExcel;

			_grid.ApplyAutoSpacing();
		}
	}
}
