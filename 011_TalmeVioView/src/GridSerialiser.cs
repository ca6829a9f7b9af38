using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Serilog;
using Serilog.Events;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.Grids;
using TalmeVio.View.Reports;

namespace TalmeVio.View
{
	/// <summary>
	/// A class to handle everything to do with serialising a Grid to a Grid2D object to be shown on a sheet
	/// </summary>
	public abstract partial class GridSerialiser : SerialiserBase
	{
		#region Fields (16) 

		protected TalmeVioLogger _logger;
		MemberDisplayInfo HighlightMask;
		MemberDisplayInfo HighlightFlags;
		int UpdateableHoldMask;

		/// <summary>
		/// Should we apply the workbook's grid formatting?
		/// </summary>
		readonly bool m_ApplyGridFormat = false;

		/// <summary>
		/// Number of cells, in each direction from the columns and rows, to highlight selected dims with props.
		/// 1 = just the whole row and/or column
		/// 0 = arbitrarily big
		/// 2+ = are we're being fancy!
		/// </summary>
		int m_PropsAddedOnCells;

		/// <summary>
		/// Whether to highlight members in writable row and/or column dims
		/// </summary>
		bool m_WritebackIndicatorsOnMembers;

		/// <summary>
		/// Whether to highlight cells that are writable
		/// </summary>
		bool m_WritebackIndicatorsOnData;

		/// <summary>
		/// Whether to write cell types on data
		/// </summary>
		bool m_WritebackCellTypeOnData;


		/// <summary>
		/// The workbook we're drawing on
		/// </summary>
		protected Workbook book;

		/// <summary>
		/// The sheet we're drawing on
		/// </summary>
		protected Worksheet sheet;

		/// <summary>
		/// The grid whose results we're drawing.
		/// </summary>
		protected Grid grid;

		/// <summary>
		/// The data engine to use.
		/// </summary>
		protected DataEngine dataEngine;


		const string TagHighlightPrefix = "TAG:";

		const string LevelHighlightingPrefix = "LEVEL:";

		public const string InCellChartHighlightPrefix = "TalmeVioInCellChart:";

		public const string SubtotalHighlight = "SUBTOTAL";

		public const string ColumnIndexHighlight = "COLUMNINDEXES";

		public const string RowIndexHighlight = "ROWINDEXES";

        internal const string CheckboxNumberFormat = "\"☑\";;\"☐\"";

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Construct the Serialiser object ready for use
        /// </summary>
        /// <param name = "grd">The grid to serialise</param>
        /// <param name = "oMode">What type of serialisation to do</param>
        public GridSerialiser(DataEngine de, Workbook book, Worksheet sheet, Grid grd, Grid.RefreshMode oMode)
		{
			dataEngine = de;
			this.book = book;
			this.sheet = sheet;
			grid = grd;
			RefreshMode = oMode;
			_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
			// The flag is fixed at construction. Later changes to the workbook format option or to
			// LeaveUserFormatting do not affect this instance.
			m_ApplyGridFormat = book.GridFormats.ApplyFormat && !grid.LeaveUserFormatting;
		}

		#endregion Constructors 

		#region Properties (11) 

		public static string DefaultFormatString { get; set; }

		/// <summary>
		/// Should we apply the workbook's grid formatting?
		/// </summary>
		public bool ApplyGridFormat => m_ApplyGridFormat;

		public bool IgnorePagers { get; set; }

		/// <summary>
		/// What is the rendering algorithm for pagers (is it Classic or Modern?)
		/// </summary>
		public Pager.PagerRenderTypes RenderType
		{
			get;
			set;
		}

		protected override IGuidObject GuidObject => grid;

		/// <summary>
		/// The refresh mode we are working in
		/// </summary>
		public Grid.RefreshMode RefreshMode
		{
			get;
			private set;
		}

		public static Range CellForActiveMembers { get; set; }

		private Connection conn { get { return grid.Report.Connection; } }

		#endregion Properties 

		#region Methods (25) 

		// Protected Methods (11) 

		protected abstract void ClearBorders();

		protected abstract void AddAxisOperationIndicator(Point point, string desc);

		protected abstract void ClearAxisOperationIndicator(Point pt);

		public abstract void AddDrivingCellOutOfSyncWarning();

		public abstract void AddWritebackRefreshWarning();

		protected abstract GridSerialisationHandler CreateSerialisationHandler();

		protected abstract void FormatRange(Rectangle oRect, CellFormat CellFmt);

		protected abstract void FormatRange(Rectangle oRect, Range CellFmtSource);

		protected abstract void OnFormatRangeBegin();

		protected abstract void OnFormatRangeEnd();

		private static void HandleActiveCellTracking(DataEngine de, Grid oRefreshGrid, Workbook book)
		{
			// CellForActiveMembers is static, so it is shared by every serialiser. When it is
			// null, tracking is skipped.
			if (CellForActiveMembers != null) {
				new GridController(de, book, oRefreshGrid).HandleActiveCellTracking(CellForActiveMembers);
			}
		}

		/// <summary>
		/// Actually do the serialisation work
		/// </summary>
		/// <remarks>Ensure all calls to FormatRange are preceded by a single call to OnFormatRangeBegin() and followed by a single call to
		/// OnFormatRangeEnd() otherwise significant performance issues in the %age formatting of the spreadsheet will occur</remarks>
		public virtual void Serialise()
		{
			_logger.Information("Serialise grid {caption} ({guid})", grid.Caption, grid.Guid);
			DateTime startDateTime = DateTime.Now;

			// we need to be careful here some of the title stuff relies on the location
			InitialiseProviderSettings();

			// if writing indicators, check formulae to see which members and data cells need it
			CheckWritebackIndicators(out var writableRowsAndCols);

			//Different path for each refresh mode. In the ideal world this would be done differently
			if (RefreshMode == Grid.RefreshMode.DrilledCell)
			{
				// we are only drilling deeper and possibly inserting filters - don't need to write members
				InsertFilters(writableRowsAndCols);
				// Drilling returns before the try block, so location reset, property restore and
				// refresh formulae are not run on this path.
				InsertAxisLabels();

				return;
			}

			if (RefreshMode == Grid.RefreshMode.UpdateNumbers)
			{
				if (ApplyGridFormat)
				{
					// formatting can be done on a single range quickly for data only
					ClearFormats();
					InsertFilters(writableRowsAndCols);
					InsertAxisLabels();
					GridSerialisationHandler.ApplyDataNumberFormat(sheet, grid, null, null);
					FormatGridAreas(grid.FormatInfo);
					MergeMemberCells(false);
				}
				// In DataOnly mode without workbook grid formatting, nothing beyond the writeback
				// check is done.
				return;
			}

			try
			{
				//The below is very closely aligned with the OLAP component of gridController.RecalculateGridWithNaming().
				grid.Report.Comment = grid.HasUserDefinedCaption
					? grid.Caption
					: "Grid - " + (grid.Location == null ? "??" : grid.Location.GetAddress(true, true, true));

				//Not convinced this is positioned correctly. If the grid was cleared before smbuild then Location was set.
				//     This is getting called after the Ensure or calculate to restore the grid location referenced cells, but for a Grid cleared ensure initial run, it wasn't
				//     necessary for the less-invasive calc to succeed - leaving the grid locations pointing to where they were.
				//     This location check and update fixes them
				grid.CheckGridRangeMove(true);

				// discover properties
				PrepareProperties();

				// Get the Surface Grid representation - -and- put the result into the cells
				bool cancelled;

				Grid.FormatInformation formatInfo;
				ShiftCellsResult lastShift;

				try
				{
					SerialiseToSpreadsheet(out cancelled, out formatInfo, out lastShift);
				}
				catch (OlapException oe) when (oe.FindException<QueryCancelledException>() == null) 
				{
					InsertFilters(writableRowsAndCols);
					InsertAxisLabels();
					SetRefreshFormulae();
					grid.HasBeenExecuted = true;
					throw;
				}

				// Returning here still runs the finally block, so the location, the properties and
				// the refresh formulae are still restored after a cancel.
				if (cancelled) {
					return;
				}

				grid.StoreGridAreas();

				grid.StoreLastSerialiseInfo(dataEngine);

				grid.HasBeenExecuted = true;

				GetAxisLabelTypes(formatInfo);

				using (_logger.InformationTimer("FormatGridAreas for grid {caption} ({guid})", grid.Caption, grid.Guid).WithCallerStep("FormatGridAreas"))
				{
					// Apply formatting through the data
					FormatGridAreas(formatInfo, lastShift);
				}

				// FormatInfo is kept only when active cell formatting, cube formatting or
				// tick-and-cross booleans need it later. Otherwise it is cleared to null.
				grid.FormatInfo = (grid.ActiveCellTracking && grid.ActiveCellApplyFormat || grid.ApplyCubeFormatting || grid.BooleanRenderType == Grid.BooleanRenderTypes.Text) ? formatInfo : null;

				switch (RefreshMode)
				{
					case Grid.RefreshMode.ReplaceAll:
						#region Build the grid layout.

						// was is a full-refresh?
						// in which case we need insert filters, set highlights, captions etc.
						InsertFilters(writableRowsAndCols);
						SetVisualGrid();
						SetCheckboxToggleLinks();
						InsertGridTitle();
						InsertAxisLabels();
						MergeMemberCells(true);
						break;

						#endregion Build the grid layout.

					case Grid.RefreshMode.DrawDimensionLabels:
						// same as Both above but we don't filters, highlight axes or title
						SetCheckboxToggleLinks();
						break;
				}

				// we've finished being writing to the spreadsheet
				OnAfterData();

				#region Size the grid and set other settings on completion

				if (grid.AutoFitColumns)
				{
					// The width is capped so autofit never runs past the sheet's last column. With
					// MaxColumns 16384, X 16380 and a visible width of 10, only 4 columns are
					// fitted.
					var width = Math.Min(grid.VisibleWidthIncludingDimensions, sheet.MaxColumns - grid.Position.X);
					sheet.AutoFitColumns(grid.Position.X, width);
				}

				if (grid.AutoFitRows)
				{
					int nHeight = grid.VisibleHeight;
					sheet.AutoFitRows(grid.GetDataOrigin().Y, nHeight);
				}

				SetupNamedRanges();
				grid.DrivingCellOutOfSync = false;

				#endregion Size the grid and set other settings on completion
				// The duration covers only successful runs that reach this line. Cancelled and
				// failed runs leave it as it was.
				grid.LastSerialiseInfo.Duration = DateTime.Now - startDateTime;
			}
			finally
			{
				// shouldn't be needed, but just in case the serialisation has changed the position, or a failure has occured, reset the grid
				grid.Location = sheet.Cells[grid.Position.Y, grid.Position.X];
				RestoreProperties();

				SetRefreshFormulae();
			}
		}

		private void InitialiseProviderSettings()
		{
			// int.Parse with the invariant culture throws if a provider property is not an integer
			// string, which aborts Serialise before any mode branch runs.
			HighlightMask = (MemberDisplayInfo)int.Parse(dataEngine.GetProviderProp(grid.Report.Connection, "WRITEABLE_DISPINFO_MASK"), CultureInfo.InvariantCulture);
			HighlightFlags = (MemberDisplayInfo)int.Parse(dataEngine.GetProviderProp(grid.Report.Connection, "WRITEABLE_DISPINFO_FLAGS"), CultureInfo.InvariantCulture);
			UpdateableHoldMask = int.Parse(dataEngine.GetProviderProp(grid.Report.Connection, "UPDATEABLE_HOLD_MASK"), CultureInfo.InvariantCulture);
		}

		private void SetRefreshFormulae()
		{
			// Repeater sheets never get the refresh formulae.
			if (!sheet.IsRepeater)
			{
				book.SetRefreshFormula("grid", grid);
				book.SetRefreshFormula("objectnamedranges", grid.NamedRanges);
			}
		}

		public void FormatGridAreas(Grid.FormatInformation formatInfo, ShiftCellsResult? shifting = null)
		{
			#region Apply Grid Formatting

			// get a list of all of the areas of the grid that need to be formatted
			OnFormatGridBegin();
			List<Rectangle> KeyCells = null, MemberCells = null, ColumnHeaders = null, ColumnMembers = null, ColumnLabels = null, ColumnPropMembers = null,
							RowHeaders = null, RowMembers = null, RowLabels = null, RowPropMembers = null;
			Rectangle Data = default;
			grid.GetGridAreas(out KeyCells, out MemberCells, out ColumnHeaders, out ColumnMembers, out ColumnLabels, out ColumnPropMembers,
							  out RowHeaders, out RowMembers, out RowLabels, out RowPropMembers, out Data);

			// DataAndNamesOnly refreshes skip all workbook formatting but still get the axis
			// indicators and the warning below.
			if (m_ApplyGridFormat && RefreshMode != Grid.RefreshMode.DrawDimensionLabels)
			{
				// The data number format is reapplied only when ClearFormatsForShifting reports
				// that it cleared formats for the shifted cells.
				if (shifting != null && ClearFormatsForShifting(sheet, grid, shifting.Value))
					GridSerialisationHandler.ApplyDataNumberFormat(sheet, grid, formatInfo);

				Range colFmt = null, rowFmt = null;

				// Facts with number formats
				if (formatInfo?.MeasureNumberFormats?.Count > 0)
				{
					foreach (KeyValuePair<string, string> kvp in formatInfo.MeasureNumberFormats.Where(x => x.Value != null))
					{
						FormatMeasure(Data, kvp.Key, kvp.Value);
					}
				}

				if (formatInfo?.MemberPropertyTypes?.Count > 0)
				{
					foreach ((TalmeVio.Data.ReportDefinition.Axes axis, Point point, DataTypes dataType) in formatInfo.MemberPropertyTypes)
					{
						if (dataType == DataTypes.DateTime)
						{
							var rect = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? new Rectangle(point, new Size(Data.Width, 1)) : new Rectangle(point, new Size(1, Data.Height));
							sheet.Cells[rect].NumberFormat = book.CurrentCulture.DateTimeFormat.ShortDatePattern;
						}
					}
				}

				// Format member headings
				if (book.GridFormats.IsV9Formatting) {
					FormatV9Members(ColumnMembers, ColumnPropMembers, RowMembers, RowPropMembers);
				}
				else {
					// format the top members
					if (!grid.HideColumnMembers) {
						colFmt = book.GridFormats.GetCellFormatRange(GridFormatType.ColumnMember);
						FormatRange(ColumnMembers, colFmt);
						FormatRange(ColumnPropMembers, colFmt);
					}

					// format the left members
					if (!grid.HideRowMembers) {
						rowFmt = book.GridFormats.GetCellFormatRange(GridFormatType.RowMember);
						FormatRange(RowMembers, rowFmt);
						FormatRange(RowPropMembers, rowFmt);

						// and alternate if exist
						if (book.GridFormats.GetCellFormatRange(GridFormatType.RowMemberAlternate) != null) {
							// This is the same rule as for V9: alternating row formats need
							// unmerged rows, or a single row dimension.
							if (!grid.MergeRowCells || grid.RowDimensionCount == 1) {
								FormatRangeAlternate(RowMembers, GridFormatType.RowMemberAlternate);
								FormatRangeAlternate(RowPropMembers, GridFormatType.RowMemberAlternate);
							}
						}
					}
				}

				if (formatInfo?.RowIndents != null)
				{
					FormatIndents(RowMembers, formatInfo.RowIndents);
				}

				// Handle highlighting axes that can be written to
				if (grid.WritebackOptions.AllowWriteback && grid.WritebackOptions.HighlightMembers)
				{
					if (!grid.HideColumnMembers)
					{
						FormatMembersByMemberInfo(TalmeVio.Data.ReportDefinition.Axes.Columns, book.GridFormats.GetCellFormat(GridFormatType.WriteableColumnMember));
					}
					if (!grid.HideRowMembers)
					{
						FormatMembersByMemberInfo(TalmeVio.Data.ReportDefinition.Axes.Rows, book.GridFormats.GetCellFormat(GridFormatType.WriteableRowMember));
					}
				}

				// format the column labels
				if (!grid.HideColumnLabels)
				{
					Range rColLabels = book.GridFormats.GetCellFormatRange(GridFormatType.ColumnDimensionLabel);
					FormatRange(ColumnLabels, rColLabels);
				}

				// format the row labels
				if (!grid.HideRowLabels)
				{
					Range rRowLabels = book.GridFormats.GetCellFormatRange(GridFormatType.RowDimensionLabel);
					FormatRange(RowLabels, rRowLabels);
				}

				// format the data
				Range rMeasures = null;

				IEnumerable<GridSliceHighlight> sliceHighlighting = Enumerable.Empty<GridSliceHighlight>();
				// the compact grid section, must be the first highlight applied (so that anything else takes priority)
				if (grid.Layout == MultidimensionalLayouts.Compact)
				{
					var compactGridSectionHighlight = GetCompactGridSectionHighlight(TalmeVio.Data.ReportDefinition.Axes.Rows);
					if (compactGridSectionHighlight != null)
					{
						sliceHighlighting = sliceHighlighting.ConcatOne(compactGridSectionHighlight);
					}
				}

				// Fix up formats for the highlights
				sliceHighlighting = sliceHighlighting.Concat(book.GridFormats.GridSliceHighlights);

				// Highlights only for this grid
				foreach (Range oSliceRange in grid.SliceHighlightAreas.Where(rng => rng.IsValid))
				{
					IEnumerable<GridSliceHighlight> sliceHighlights = book.GridFormats.ReadGridSliceHighlights(oSliceRange, false);
					sliceHighlighting = sliceHighlighting.Concat(sliceHighlights);
				}

				if (grid.ActiveCellTracking && grid.ActiveCellApplyFormat)
				{
					CellFormat activeMemberFormat = book.GridFormats.GetCellFormat(GridFormatType.ActiveCell);
					if (activeMemberFormat != null && grid.ActiveMembers.Count > 0)
					{
						HandleActiveCellTracking(dataEngine, grid, book);

						// update active members to format
						GridSliceHighlight gridSlice = new GridSliceHighlight(null, grid.ActiveMembers.Keys.ToList(), grid.ActiveMembers.Values.ToList(), null, activeMemberFormat);
						sliceHighlighting = sliceHighlighting.ConcatOne(gridSlice);
					}
				}

				if (grid.ShowComments)
				{
					CubeCommentController cubeCommentController = new CubeCommentController(dataEngine, book) { CancellationToken = CancellationToken };
					sliceHighlighting = sliceHighlighting.Concat(cubeCommentController.GetGridCommentFormats(grid));
				}

				// rMeasures is always null at this point, so the data measures format is always
				// looked up.
				if (rMeasures == null)
				{
					rMeasures = book.GridFormats.GetCellFormatRange(GridFormatType.Data);
				}

				if (book.GridFormats.IsV9Formatting) {
					FormatV9Data(Data);
				}
				else {
					FormatRange(Data, rMeasures);

					if (book.GridFormats.GetCellFormatRange(GridFormatType.DataAlternate) != null) {
						FormatRangeAlternate(Data, GridFormatType.DataAlternate);
					}

					// firstly do the conditional formating tweaks on top of the range formatting, by applying it from the left, row and column headers.
					FormatRangeConditionalFormat(sheet, ColumnMembers, colFmt, false);
					FormatRangeConditionalFormat(sheet, RowMembers, rowFmt, false);
					FormatRangeConditionalFormat(sheet, Data, rMeasures, false);
				}

				// If we try to write to a cell, then set up format to highlight
				if (grid.WritebackOptions.AllowWriteback && grid.WritebackOptions.HighlightData)
				{
					FormatWriteableCells();
				}

				if (grid.FormatNoBorders)
				{
					ClearBorders();
				}

				// Look to see if the workbook data or format sheets have highlights on them
				Point columnsMemberOrigin = grid.GetColumnsMemberOrigin();
				Point rowsMemberOrigin = grid.GetRowsMemberOrigin();
				Rectangle dataArea = grid.GetDataArea();

				// Highlights are applied in sequence order: compact section, workbook slices, this
				// grid's slice areas, active members, then comments. A later entry formats over an
				// earlier one.
				foreach (GridSliceHighlight sliceHighlight in sliceHighlighting)
				{
					// Cancellation is checked once per highlight and once per cube format, so a
					// long format pass can stop between items.
					CheckForCancellation("FormatGridAreas");
					FormatSliceHighlight(MemberCells, ColumnMembers, ColumnPropMembers, RowMembers, RowPropMembers, Data, columnsMemberOrigin, rowsMemberOrigin,
										 dataArea, sliceHighlight);
				}

				if (formatInfo?.CubeFormats != null && formatInfo.CubeFormats.Count > 0)
				{
					foreach (KeyValuePair<CubeFormat, List<Point>> item in formatInfo.CubeFormats)
					{
						CheckForCancellation("FormatGridAreas");
						FormatCubeCells(item.Key, item.Value);
					}
				}

				// if we are maintaining the freeze pane - restore it
				if (grid.MaintainFreezePanes && sheet.Visible == Worksheet.Visibility.Visible)
				{
					// If the data area gives no range, freeze panes are left unchanged.
					Range firstCell = sheet.Cells[Data]?.FirstCell;
					if (firstCell != null)
					{
						// Freeze panes are switched off first, so the new setting is applied at
						// the first data cell rather than at any earlier split.
						firstCell.FreezePanes = false;
						firstCell.FreezePanes = grid.FreezePane;
					}
				}
			}

			#endregion Apply Grid Formatting

			#region Show highlighting on axes

			if (!grid.HideDimensionLabelIndicators)
			{
				AddAxisOperationIndicator(TalmeVio.Data.ReportDefinition.Axes.Columns, ColumnMembers);
				AddAxisOperationIndicator(TalmeVio.Data.ReportDefinition.Axes.Rows, RowMembers);
			}

			#endregion  Show highlighting on axes

			if (grid.HideDataArea)
				AddWritebackRefreshWarning();

			OnFormatGridEnd();
		}
		
		protected virtual void FormatIndents(List<Rectangle> rowMembers, int[][] rowIndents) {
			// format indents per cell
            for (int i = 0; i < rowMembers.Count && i < rowIndents.Length; i++) {
				var indents = rowIndents[i];
				// the indents array will be smaller if there were not unique sorting members found for all seen row members
				if (indents.Length == 0)
					continue;

				// else format cell by cell

				int startOfIndentRange = 0;
				int indent = indents[startOfIndentRange];

				Rectangle rect = rowMembers[i];

				// iterate over the indents until a different one is found, or we reach the end
				for (int j = 1; j < indents.Length; j++)
				{
					int nextindent = indents[j];
					if (nextindent != indent)
					{
						// The rectangle covers one column and the rows from startOfIndentRange up
						// to j - 1. For indents [0,0,1,1,1,2] the runs are rows 0-1 at level 0,
						// rows 2-4 at level 1 and row 5 at level 2.
						var range = new Rectangle(rect.Left, rect.Top + startOfIndentRange, 1, j - startOfIndentRange);
						// Indent levels are clamped to 0..15, so a computed level of 20 is written
						// as 15 and -1 as 0.
						sheet.Cells[range].IndentLevel = indent.Clamp(0, 15);
						startOfIndentRange = j;
						indent = nextindent;
					}
				}

				// dump out what has accumulated
				var finalRange = new Rectangle(rect.Left, rect.Top + startOfIndentRange, 1, indents.Length - startOfIndentRange);
				sheet.Cells[finalRange].IndentLevel = indent.Clamp(0, 15);
			}
		}

		private void FormatRangeAndConditionalFormats(Rectangle area, GridFormatType formattype) {
			FormatRangeAndConditionalFormats(book, sheet, area, formattype, grid.FormatNoBorders, grid.UseFormatSheetRowHeights);
		}
		
		private void FormatV9Members(List<Rectangle> ColumnMembers, List<Rectangle> ColumnPropMembers, List<Rectangle> RowMembers, List<Rectangle> RowPropMembers) {
			if (!grid.HideColumnMembers) {
				foreach (var rect in ColumnMembers.Union(ColumnPropMembers)) {
					if (rect.Width > 0 && rect.Height > 0) {
						FormatRangeAndConditionalFormats(new Rectangle(rect.Left, rect.Top, 1, rect.Height), GridFormatType.FirstColumnMember);
						// With a width of 1, the left and right pieces are the same column, so the
						// right format lands last on that cell.
						if (rect.Width > 1) {
							FormatRangeAndConditionalFormats(new Rectangle(rect.Left + 1, rect.Top, rect.Width - 2, rect.Height), GridFormatType.MiddleColumnMember);
						}
						FormatRangeAndConditionalFormats(new Rectangle(rect.Right - 1, rect.Top, 1, rect.Height), GridFormatType.LastColumnMember);
					}
				}
			}
			if (!grid.HideRowMembers) {
				foreach (var rect in RowMembers.Union(RowPropMembers)) {
					if (rect.Width > 0 && rect.Height > 0) {
						FormatRangeAndConditionalFormats(new Rectangle(rect.Left, rect.Top, rect.Width, 1), GridFormatType.FirstRowMember);
						// With a height of 1, the top and bottom pieces are the same row, so the
						// bottom format lands last.
						if (rect.Height > 1) {
							FormatRangeAndConditionalFormats(new Rectangle(rect.Left, rect.Top + 1, rect.Width, rect.Height - 2), GridFormatType.MiddleRowMember);
						}
						FormatRangeAndConditionalFormats(new Rectangle(rect.Left, rect.Bottom - 1, rect.Width, 1), GridFormatType.LastRowMember);

						// and alternate if exist
						if (book.GridFormats.GetCellFormatRange(GridFormatType.RowMemberAlternate) != null) {
							// Alternating row formats are skipped when row cells are merged across
							// more than one row dimension.
							if (!grid.MergeRowCells || grid.RowDimensionCount == 1) {
								FormatRangeAlternate(rect, GridFormatType.RowMemberAlternate);
							}
						}
					}
				}
			}
		}

		private void FormatV9Data(Rectangle Data) {
			FormatV9Data(book.GridFormats, Data, false, FormatRangeAndConditionalFormats, FormatRangeAlternate);
		}

		private void AddAxisOperationIndicator(Data.ReportDefinition.Axes axis, List<Rectangle> memberRects) {
			// if there is 1 or more dims on the axis - mark the axis with an indicator on a corner cell of the first member area
			if (grid.AxisDimensionCount(axis) > 0) {
				if (memberRects.Count > 0) {
					var rect = memberRects[0];
					// Empty member rectangles get no indicator, and an existing one is not cleared
					// either.
					if (rect.Width > 0 && rect.Height > 0) {
						Point point;

						if (axis == Data.ReportDefinition.Axes.Columns) {
							// The columns indicator goes on the bottom-left cell of the first
							// member area, and the rows indicator on its top-right cell.
							point = new Point(rect.Location.X, rect.Location.Y + rect.Height - 1);
						}
						else {
							point = new Point(rect.Location.X + rect.Width - 1, rect.Location.Y);
						}

						if (grid.Report.AxisHasOperations(axis, out var desc)) {
							AddAxisOperationIndicator(point, desc);
						}
						else {
							// Axes without operations have any earlier indicator removed, so a
							// stale marker does not survive a refresh.
							ClearAxisOperationIndicator(point);
						}
					}
				}
			}
		}

		private void FormatMeasure(Rectangle dataRect, string un, string fmt) {
			grid.GetSlicesByMember(dataEngine, new[] { un }, out var colindexes, out var rowindexes, out var foundInColumns, out var foundInRows);

			var rectangles = new List<Rectangle>();
			// now set the formatting for those slices
			if (foundInColumns) {
				// If the member is found on columns, the rows are never checked, so columns take
				// precedence.
				foreach (var colindex in colindexes) {
					rectangles.Add(new Rectangle(dataRect.X + colindex, dataRect.Y, 1, dataRect.Height));
				}
			}
			else if (foundInRows) {
				foreach (var rowindex in rowindexes) {
					rectangles.Add(new Rectangle(dataRect.X, rowindex + dataRect.Y, dataRect.Width, 1));
				}
			}

			if (rectangles.Count > 0)
			{
				Range range = sheet.Cells[rectangles];
				if (range != null)
				{
					range.NumberFormat = fmt;

					// Significant digits apply only when the provider supports them, the member
					// belongs to the measures hierarchy, and the measure has a positive integer
					// SIGNIFICANT_DIGITS value.
					if (dataEngine.GetProviderSupportsProp(conn, "MEASURES_SIGNIFICANT_DIGITS") &&
						dataEngine.GetMemberProp(conn, un, "HIERARCHY_UNIQUE_NAME") == grid.Report.MeasuresHierarchyUniqueName &&
						dataEngine.GetMeasureProps(conn, un).TryGetValue("SIGNIFICANT_DIGITS", out var sigDigits) &&
						int.TryParse(sigDigits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sigNumber) && sigNumber > 0)
					{
						foreach (Range cell in range)
						{
							object value = cell.Value;
							// Only double cell values get a per-cell format. Other values keep the
							// format set on the whole range.
							if (value is double doubleValue)
							{
								string newFmt = NumberFormatConvertor.ToSignificantFigures(fmt, doubleValue, sigNumber);
								// A cell format is written only when it differs from the range
								// format, which avoids redundant writes.
								if (newFmt != fmt)
								{
									cell.NumberFormat = newFmt;
								}
							}
						}
					}
				}
			}
		}

		private void FormatCubeCells(CubeFormat fmt, List<Point> cells)
		{
			Range rng = sheet.Cells[cells];
			// A null range for the point list means there is nothing to format.
			if (rng == null)
				return;

			// A value of -1 in a colour, flag or size field means leave that attribute unchanged.
			// Colours are given as OLE colour values.
			if (fmt.ForeColor != -1)
				rng.ForeColor = ColorTranslator.FromOle(fmt.ForeColor);
			if (fmt.BackColor != -1)
				rng.BackColor = ColorTranslator.FromOle(fmt.BackColor);
			if (fmt.FontFlags != -1)
			{
				// FontFlags is a bit set: 1 is bold, 2 is italic and 4 is underline, so 5 gives
				// bold and underline. Flags can only switch these on here, never off.
				if ((fmt.FontFlags & 0x1) == 0x1)
					rng.Bold = CellFormat.DoFormatting.On;
				if ((fmt.FontFlags & 0x2) == 0x2)
					rng.Italic = CellFormat.DoFormatting.On;
				if ((fmt.FontFlags & 0x4) == 0x4)
					rng.Underline = CellFormat.DoFormatting.On;
			}
			if (!string.IsNullOrEmpty(fmt.FontName))
				rng.FontFamily = fmt.FontName;
			if (fmt.FontSize != -1)
				rng.FontSize = fmt.FontSize;
			// An indent of zero or less leaves the existing indent alone.
			if (fmt.Indent > 0)
				rng.IndentLevel = fmt.Indent;
		}

		/// <summary>
		/// Get the grid slice highlight for the compact grid layout()
		/// </summary>
		private GridSliceHighlight GetCompactGridSectionHighlight(Data.ReportDefinition.Axes axis)
		{
			if (!grid.CompactAxes.Contains(axis))
				return null;

			var members = grid.MembersOnAxis(axis);

			// An empty axis or an empty first member list gives no highlight rather than an index
			// error on members[0][0].
			if (members.Count == 0 || members[0].Count == 0)
				return null;
			var firstMemberList = members[0];
			var firstMember = firstMemberList[0];
			var level = firstMember.LevelNumber;

			// if there aren't two levels, another section header can't appear - so don't display would be pointless
			if (members.Count == 1 && firstMemberList.All(m => m.LevelNumber == level))
				return null;

			var rowIndexes = new List<int>();
			for (int i = 0; i < firstMemberList.Count; i++)
			{
				// Only tuples at the first member's level whose MemberToWriteByTuple entry is 0
				// count as section headers.
				if (firstMemberList[i].LevelNumber == level && grid.CompactLayoutInfo[axis].MemberToWriteByTuple[i] == 0)
				{
					rowIndexes.Add(i);
				}
			}
			// The row indexes are 1-based and comma-joined, so tuple positions 0 and 3 give "1,4".
			string rowIndexesString = rowIndexes.Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)).Join(",");
			var bold = book.GridFormats.GetCellFormat(GridFormatType.CompactLayoutSectionFirstRowMember);
			var nonBold = book.GridFormats.GetCellFormat(GridFormatType.CompactLayoutSectionFirstRowData);
			var cellformat = new GridSliceHighlight(null, new List<string>() { RowIndexHighlight }, new List<string>() { rowIndexesString }, bold, nonBold);
			return cellformat;
		}
        #endregion Methods 
    }
}
