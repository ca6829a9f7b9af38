using SpreadsheetGear;
using SpreadsheetGear.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Widgets;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.Charting;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.View.Treemaps;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Charting;
using TalmeVio.Web.Mvc.Model.Charting.Sparklines;
using TalmeVio.Web.Mvc.Model.PowerBI;
using TalmeVio.Web.Mvc.Model.Widgets;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using TalmeVio.Web.Mvc.View.GridSerialising;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using BusinessChart = TalmeVio.Web.Mvc.Model.BusinessChart;
using DataSourceTypes = TalmeVio.Model.DataSourceTypes;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using Image = SpreadsheetGear.Drawing.Image;
using SmallMultipleChart = TalmeVio.Web.Mvc.Model.SmallMultipleChart;
using Treemap = TalmeVio.Web.Mvc.Model.Treemap;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Mvc.View;

/// <summary>
/// The XL3 web renderer.
/// </summary>
public class WebRenderer : WebRendererWS, IRenderer, IRendererWS
{
	#region Cached data

	/// <summary>
	/// Cache of visible small multiples, to avoid repeated calculation.
	/// </summary>
	private IEnumerable<SmallMultipleChart> _visibleSmallMults;

	#endregion Cached data

	/// <summary>
	/// Muddle SpreadsheetGear and XL3 concepts.
	/// </summary>
	protected override void InitNewBook()
	{
		Book = new WebBook(DataEngine, Context.CurrentCulture);
	}

	/// <summary>
	/// Generates a preview image of the current sheet.
	/// </summary>
	/// <returns>The image</returns>
	public System.Drawing.Bitmap GetPreviewImage()
	{
		WebSheet sheet = (WebSheet) Book.ActiveWorksheet;

		// Determine the number of columns and rows to show, and get a range containing that region
		var lngNumColsToShow = GetPreviewSize(sheet, 1024, true);
		var lngNumRowsToShow = GetPreviewSize(sheet, 768, false);
		// The column and row counts are used as the last index, so the range runs from cell 0,0
		// through those indices inclusive.
		var previewRange = sheet.Worksheet.Cells[0, 0, lngNumRowsToShow, lngNumColsToShow];

		// Hide gridlines, get the image, turn them back on
		var blnGridlinesID = sheet.Worksheet.WindowInfo.DisplayGridlines;
		// Gridlines are hidden only while the image is taken; the saved setting is put back
		// afterwards.
		sheet.Worksheet.WindowInfo.DisplayGridlines = false;

		var image = new Image(previewRange).GetBitmap();

		// If GetBitmap throws, this line is never reached and the gridline setting stays off.
		sheet.Worksheet.WindowInfo.DisplayGridlines = blnGridlinesID;
		return image;
	}

	private int GetPreviewSize(WebSheet ws, float nTargetSize, bool blnColumns)
	{
		float total = 0;
		var i = 0;
		var end = blnColumns ? ws.Cells.ColumnCount : ws.Cells.RowCount;

		// Sizes are added in pixels until the running total reaches the target or the cells run
		// out.
		while (total < nTargetSize && i < end)
		{
			if (blnColumns)
			{
				total += ws.ColumnWidth(ws.Cells[0, i++])*Book.WindowInfo.PointToPixelRatio;
			}
			else
			{
				total += ws.RowHeight(ws.Cells[i++, 0])*Book.WindowInfo.PointToPixelRatio;
			}
		}

		// The loop stops one step past the target or at the end, so i is stepped back to the last
		// index taken. For example, with 100-pixel columns and a target of 1024, eleven columns
		// are added (1100 pixels) and index 10 is returned.
		i--;

		// If the sheet has no rows or columns, i ends at -1 and is clamped to 0, so the preview
		// range is always at least one cell.
		return i >= 0 ? i : 0;
	}

	/// <summary>
	/// Clarifies the base renderer properties a bit.
	/// </summary>
	public new RendererCommon RenderCommon
	{
		get { return (RendererCommon) base.RenderCommon; }
		set { base.RenderCommon = value; }
	}

	/// <summary>
	/// Clarifies the base workbook a bit.
	/// </summary>
	public new WebBook Book
	{
		get { return RenderCommon.Book; }
		set { RenderCommon.Book = value; }
	}

	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="Context">The render context</param>
	public WebRenderer(IContext Context)
		: base(Context)
	{
	}

	/// <summary>
	/// Sets up the window into our server platform.
	/// </summary>
	/// <param name="Context">Access to platform services</param>
	protected override void InitObjects(IContext Context)
	{
		RenderCommon = new RendererCommon();
	}

	/// <summary>
	/// Needs to recalculate cached visible small multiples.
	/// </summary>
	/// <param name="sheetsToRender">The names of the worksheets required</param>
	public override void PrepareReport(HashSet<string> sheetsToRender)
	{
		// Clears the small-multiple cache before and after the base preparation, so a list of
		// visible charts built for one call to PrepareReport is never reused by the next.
		_visibleSmallMults = null;
		base.PrepareReport(sheetsToRender);
		// The base preparation can fill the cache through PrepareSmallMultipleChartIfVisible, so
		// it is cleared again once the base returns.
		_visibleSmallMults = null;
	}

	private void GetRangeLimits(IRange Range, out Point TopLeft, out Point BottomRight)
	{
		var Location = Range[0, 0];
		TopLeft = new Point(Location.Column, Location.Row);
		BottomRight = new Point(TopLeft.X + Range.ColumnCount - 1, TopLeft.Y + Range.RowCount - 1);
	}

	/// <summary>
	/// Handle selected members and other dimension slicer properties.
	/// This is a bit SSG specific at present - one for server render server brainstorming.
	/// </summary>
	/// <param name="slicer">The slicer to prepare</param>
	/// <param name="item">The item that calculated and probably created it.</param>
	/// <param name="SheetChanged">Returns true if the specified sheet is changed</param>
	protected override void PrepareSlicer(DimensionSlicer slicer, DependentItem item, out bool SheetChanged)
	{
		SheetChanged = false;
		var blnSlicerChanged = false;

		GatherInputs(slicer, item);

		var firstTime = !Book.HasBeenPrepared;

		if (Book.DimensionSlicerRequiresRendering(slicer))
		{
			// On the first render only, a driven-range initial selection with a formula is
			// calculated first, so RebuildMembers reads a current value.
			if (firstTime && slicer.InitialSelection == DimensionSlicer.InitialSelectionType.Range && slicer.InitialRange != null && slicer.InitialRange.HasFormula)
			{
				CalculateIfRequired(item, ReportInputTypes.DrivenRange);
			}

			var builder = new DimensionSliceBuilder(slicer, DataEngine, Book);

			builder.RebuildMembers(out blnSlicerChanged, firstTime); // This rebuild in our list, fills in selected members, and also rebuilds the slicer if !DrillThroughView.

			if (blnSlicerChanged)
			{
				OnChangeDimensionSlicer(slicer);
				// The sheet counts as changed only when the slicer writes to an output range.
				SheetChanged = slicer.OutputRange != null;
			}

			if (slicer.DataSourceType == DataSourceTypes.Cube)
			{
				// For OLAP slicers, the level count is read from the first dimension on the
				// report's row axis, so that axis must hold at least one dimension.
				slicer.HierarchyLevelCount = Convert.ToInt32(DataEngine.GetHierProp(slicer.Report.Connection, slicer.Report.Axes[Axes.Rows].Dimensions[0].UniqueName, "XL3_LEVEL_COUNT"));
			}
			else
			{
				// -1 marks non-OLAP slicers, which have no hierarchy level count.
				slicer.HierarchyLevelCount = -1;
			}

			Book.DimensionSlicerRendered(slicer);
			// Tells the client whether the retrieved member list was rebuilt on this render.
			slicer.RetrievedMembersChangedLastRender = true;
		}
		else
			slicer.RetrievedMembersChangedLastRender = false;

		// Captions are rebuilt on every call, even when the slicer itself did not need rendering.
		if (slicer.DataSourceType == DataSourceTypes.Cube)
		{
			slicer.MembersSelectedCaptions = GetSlicerSelectedCaptions(slicer);
		}
		else if (slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
		{
			var values = new List<string>();

			foreach (var mem in slicer.MembersSelected)
			{
				DateTime value = DateTime.MinValue;
				double dValue;
				// A member is parsed as a date first, then as an OLE Automation date number.
				// Members that fail both stay at MinValue and are left out, so the caption list
				// can be shorter than MembersSelected.
				if (!DateTime.TryParse(mem, out value) && double.TryParse(mem, out dValue))
					value = DateTime.FromOADate(dValue);
				if (value != DateTime.MinValue)
				{
					values.Add(DataTypeConversion.ToString(Book.CurrentCulture, value, null));
				}
			}

			slicer.MembersSelectedCaptions = values;

		}
		else
		{
			// This join keeps only selected members that match a retrieved member's unique name;
			// unmatched selections get no caption. The order follows MembersSelected.
			slicer.MembersSelectedCaptions = (from mem in slicer.MembersSelected join ret in slicer.RetrievedMembers
											  on mem equals ret.UniqueName
											  select ret.Caption).ToList();
		}
	}

	private List<string> GetSlicerSelectedCaptions(DimensionSlicer slicer)
	{
		// These are filled by reference in IsMdxColonMemberOrSet and carried from one member to
		// the next.
		string LeftBracket = null;
		string Caption = null;
		bool Valid = false;
		var result = new List<string>(slicer.MembersSelected.Count);

		// Works out once, before the loop, whether the slicer is on the measures hierarchy, for
		// use in the error path.
		var blnIsMeasure = slicer.SlicerDimension.UniqueName == DataEngine.GetCubeProp(slicer.Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
		foreach (var SelectedMember in slicer.MembersSelected)
		{
			// Handle <<Set Name>>[ID] syntax that might indicate one of our tuple-sets
			if (DataEngine.IsMdxColonMemberOrSet(slicer.Report.Connection, SelectedMember, out LeftBracket, out Caption, out Valid))
				result.Add(Caption);
			else
			{
				try
				{
					result.Add(DataEngine.GetMemberProp(slicer.Report.Connection, SelectedMember, "MEMBER_CAPTION"));
				}
				catch (MetadataException)
				{
					// If the selected member is the default mamber, continue, otherwise, it may be an ad-hoc measure so check if we got an exception
					// If we got an exception due to our selected member, we need to ensure the selected member is a calculated measure
					if (SelectedMember == DataEngine.GetHierProp(slicer.Report.Connection, slicer.SlicerDimension.UniqueName, "DEFAULT_MEMBER"))
					{
						result.Add(SelectedMember);
					}
					else if (blnIsMeasure)
					{
						result.Add(DataEngine.InitKpiFromMeasureUniqueName(slicer.Report.Connection, SelectedMember).GetCaptionIncludingPart());
					}
					else
						throw;
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Prepares our generic chart management system.
	/// </summary>
	/// <param name="sheetsToRender">The names of the worksheets required</param>
	protected override void PrepareCharts(HashSet<string> sheetsToRender)
	{
		// Prepare all visible charts on the active sheet
		foreach (WebSheet sheet in Book.WebSheets)
			if (sheetsToRender.Contains(sheet.Name))
				PrepareCharts(sheet);

		// Then off to the base, because the active sheet may be the chart sheet.
		base.PrepareCharts(sheetsToRender);
	}

	/// <summary>
	/// Cause in-cell charts to display.
	/// </summary>
	protected override void LoadedInCellCharts()
	{
		// A marker character is written into each used range to set off in-cell chart display.
		// Charts without a used range are skipped.
		foreach (var inCellChart in Book.InCellCharts)
			if (inCellChart.UsedRange != null)
				inCellChart.UsedRange.Value = "ᝬ";
	}

	/// <summary>
	/// Gets the floating objects that are visible on the sheet.
	/// </summary>
	public static IEnumerable<IFloatingObject> GetViewportObjects(WebSheet sheet, FloatingObjectTypes type)
	{
		foreach (var viewport in sheet.VisibleViewports)
			if (viewport.IsValid && viewport.Type == Viewport.Types.FloatingObject && viewport.FloatingObjectType == type)
				switch (type)
				{

				case FloatingObjectTypes.SmallMultipleChart:
					// The object is looked up on the sheet the viewport names, which need not be
					// the sheet passed in. A viewport ID that is not a valid GUID makes the Guid
					// constructor throw.
					yield return sheet.Workbook.Worksheets[viewport.FloatingObjectSheetName].SmallMultipleCharts[new Guid(viewport.FloatingObjectID)];
					break;

				case FloatingObjectTypes.Treemap:
					yield return sheet.Workbook.Worksheets[viewport.FloatingObjectSheetName].Treemaps[new Guid(viewport.FloatingObjectID)];
					break;

				case FloatingObjectTypes.BusinessChart:
					yield return sheet.Workbook.Worksheets[viewport.FloatingObjectSheetName].BusinessCharts[new Guid(viewport.FloatingObjectID)];
					break;
				}
	}

	/// <summary>
	/// Gets the visible small multiples 'on' this sheet - further not restricted to intersecting the viewport.
	/// </summary>
	/// <param name="sheet"></param>
	/// <returns></returns>
	public static IEnumerable<SmallMultipleChart> GetViewportSmallMultipleCharts(WebSheet sheet)
	{
		return GetViewportObjects(sheet, FloatingObjectTypes.SmallMultipleChart).Cast<SmallMultipleChart>();
	}

	/// <summary>
	/// Gets the visible business charts 'on' this sheet - further not restricted to intersecting the viewport.
	/// </summary>
	/// <param name="sheet"></param>
	/// <returns></returns>
	public static IEnumerable<BusinessChart> GetViewportBusinessCharts(WebSheet sheet)
	{
		return GetViewportObjects(sheet, FloatingObjectTypes.BusinessChart).Cast<BusinessChart>();
	}

	/// <summary>
	/// Gets the visible treemaps 'on' this sheet - further not restricted to intersecting the viewport.
	/// </summary>
	/// <param name="sheet"></param>
	/// <returns></returns>
	public static IEnumerable<Treemap> GetViewportTreemaps(WebSheet sheet)
	{
		return GetViewportObjects(sheet, FloatingObjectTypes.Treemap).Cast<Treemap>();
	}

	/// <summary>
	/// Gets not only the active sheet, but also those sheets where the active sheet has charts on the viewport.
	/// This is used in phase 1, where we handle charts, binding charts, and small-multiples.  Charts that
	/// are on other sheets show up in the list because that measure intersects with the active sheet.
	/// </summary>
	/// <param name="activeSheet">The active sheet.</param>
	private IEnumerable<WebSheet> GetSheetsForVisualisations(WebSheet activeSheet)
	{
		// The active sheet always comes first. Other sheets are added only once, and only from
		// valid viewport ranges.
		var result = new List<WebSheet> { activeSheet };
		foreach (var viewport in activeSheet.VisibleViewports)
		{
			if (viewport.Range != null && viewport.Range.IsValid)
			{
				var targetSheet = (WebSheet) viewport.Range.Worksheet;
				if (!result.Contains(targetSheet))
					result.Add(targetSheet);
			}
		}
		return result;
	}

	/// <summary>
	/// Prepares charts on sheets that may display them to the user.
	/// </summary>
	/// <param name="sheetsToRender">The names of the worksheets required</param>
	protected override void PrepareExcel14Visualisations(HashSet<string> sheetsToRender)
	{
		foreach (var sheetName in sheetsToRender)
		{
			// For each sheet to render, its not valid to restrict charts/sparks to the packager-known viewport, because
			// they can aid consumers throughout the viewed contents of the grid - therefore we need to
			// render them on-demand some more.  This is true even if they are in another sheet from
			// the one being viewed, so we fish out a list of all sheets that have visible charts.

			var sheets = GetSheetsForVisualisations((WebSheet) Book.WebSheets[sheetName]);

			// Sparklines and Charts are layered onto a sheet and actually removed from the range that contains them.
			PrepareInCellCharts(sheets);

			PrepareSparklines(sheets);
		}
	}

	private bool CellOutsideUsedRange(Range cell, IRange usedRange)
	{
		// A cell is outside when its row or column index reaches the first row or column after the
		// used range.
		return cell.Row >= (usedRange.Row + usedRange.RowCount) || cell.Column >= (usedRange.Column + usedRange.ColumnCount);
	}

	private void PrepareInCellCharts(IEnumerable<WebSheet> sheets)
	{
		var changed = false;
		foreach (var inCellChart in Book.InCellCharts)
			if (Book.InCellChartRequiresRendering(inCellChart) && sheets.Contains((WebSheet) inCellChart.Destination.Worksheet))
			{
				new InCellChartBuilder(inCellChart, inCellChart.Destination.Worksheet).RefreshInCellChart();
				Book.InCellChartRendered(inCellChart);
				// we dont calculate these, so set stale explicitly
				changed = true;
			}
		// In-cell charts are built outside the calculation, so the function runtime is told once,
		// after the loop, to mark them stale.
		if (changed)
			Book.FuncRuntime.MicrochartsAddedOutsideCalc(); // these have been added outside of the main calc process
	}

	/// <summary>
	/// This is largely adapted from WorksheetReport.AddSparklines.
	/// </summary>
	/// <param name="sheets">Sheets to prepare</param>
	protected void PrepareSparklines(IEnumerable<WebSheet> sheets)
	{
		var changed = false;
		// Padding is 1 pixel across and 5 pixels down, turned into points. For example, with a
		// ratio of 1.333 that is about 0.75 and 3.75 points.
		float paddingH = (float) (1.0/Book.WindowInfo.PointToPixelRatio);
		float paddingV = (float) (5.0/Book.WindowInfo.PointToPixelRatio);

		foreach (WebSheet ws in sheets)
		{
			foreach (SparklineGroup spkgrp in ws.Sparklines)
			{
				switch (spkgrp.Type)
				{
					case SparklineBarChart.Line:
					default:
						AddSparkLine(ws, paddingH, paddingV, spkgrp);
						break;

					case SparklineBarChart.Column:
						AddSparkColumn(ws, paddingH, paddingV, spkgrp);
						break;

					case SparklineBarChart.WinLose:
						AddSparkWinLose(ws, paddingH, paddingV, spkgrp);
						break;
				}
				// Set for every group, even when none of its sparklines produce a chart.
				changed = true;
			}
		}
		if (changed)
			Book.FuncRuntime.MicrochartsAddedOutsideCalc();

		return;
	}

	private static void AddSparkLine(WebSheet sheet, float paddingH, float paddingV, SparklineGroup spkgrp)
	{
		// These start at the opposite extremes. If no numeric cell is found, Group min and max
		// stay at double.MaxValue and double.MinValue.
		double min = double.MaxValue;
		double max = double.MinValue;

		MicroLineArguments lineArgs = new MicroLineArguments();

		foreach (SparkLineInfo info in GetSparkLines(sheet, paddingH, paddingV, spkgrp, ref min, ref max))
		{
			lineArgs.Add(new MicroLineArgument(info.Location, info.Values, info.Size));
		}

		bool showMarkers = spkgrp.Points.Marker != null;
		// -1 stands for "no colour" in the micro-chart calls.
		int markerColor = spkgrp.Points.Marker == null ? -1 : spkgrp.Points.Marker.Color;
		int negativeMarkerColor = spkgrp.Points.Negative == null ? -1 : spkgrp.Points.Negative.Color;

		int firstMarkerColor = spkgrp.Points.First == null ? -1 : spkgrp.Points.First.Color;
		int lastMarkerColor = spkgrp.Points.Last == null ? -1 : spkgrp.Points.Last.Color;
		int lowMarkerColor = spkgrp.Points.Low == null ? -1 : spkgrp.Points.Low.Color;
		int highMarkerColor = spkgrp.Points.High == null ? -1 : spkgrp.Points.High.Color;
		int negativePointColor = spkgrp.Points.Negative == null ? -1 : spkgrp.Points.Negative.Color;

		// An axis type outside the three handled cases leaves minimum at -1 with useMin false, the
		// same as Individual.
		double minimum = -1;
		bool useMin = false;
		switch (spkgrp.Axes.Vertical.MinType)
		{
			case SparklineGroupAxisRange.Group:
				useMin = true;
				minimum = min;
				break;
			case SparklineGroupAxisRange.Individual:
				useMin = false;
				minimum = -1;
				break;
			case SparklineGroupAxisRange.Custom:
				useMin = true;
				minimum = spkgrp.Axes.Vertical.MinValue;
				break;
		}

		double maximum = -1;
		bool useMax = false;
		switch (spkgrp.Axes.Vertical.MaxType)
		{
			case SparklineGroupAxisRange.Group:
				useMax = true;
				maximum = max;
				break;
			case SparklineGroupAxisRange.Individual:
				useMax = false;
				maximum = -1;
				break;
			case SparklineGroupAxisRange.Custom:
				useMax = true;
				maximum = spkgrp.Axes.Vertical.MaxValue;
				break;
		}

		int missingValues = GetMissingValuesDisplay(spkgrp);

		sheet.AddSparkLine(null, lineArgs, spkgrp.SeriesColor, markerColor, -1, -1, 
						   showMarkers ? 2 : 1, -1, firstMarkerColor, lastMarkerColor,
						   lowMarkerColor, highMarkerColor, -1, false, null, false, null, -1, -1,
						   false, null, useMin, minimum, useMax, maximum, missingValues, -1,
						   MicroChartsFunctionSource.ExcelSparkline, negativePointColor, InCellBandType.None, null, null, null);
	}
	private static void AddSparkColumn(WebSheet sheet, float paddingH, float paddingV, SparklineGroup spkgrp)
	{
		double min = double.MaxValue;
		double max = double.MinValue;

		MicroColumnArguments colArgs = new MicroColumnArguments();

		foreach (SparkLineInfo info in GetSparkLines(sheet, paddingH, paddingV, spkgrp, ref min, ref max))
		{
			colArgs.Add(new MicroColumnArgument(info.Location, info.Values, info.Size));
		}

		var markercol	= spkgrp.Points.Marker == null ? -1 : spkgrp.Points.Marker.Color;
		var negativecol	= spkgrp.Points.Negative == null ? -1 : spkgrp.Points.Negative.Color;
		var firstcol	= spkgrp.Points.First == null ? -1 : spkgrp.Points.First.Color;
		var lastcol		= spkgrp.Points.Last == null ? -1 : spkgrp.Points.Last.Color;
		var lowcol		= spkgrp.Points.Low == null ? -1 : spkgrp.Points.Low.Color;
		var highcol		= spkgrp.Points.High == null ? -1 : spkgrp.Points.High.Color;

		// For column sparklines, a missing marker or negative colour falls back to the series
		// colour.
		if (markercol == -1)
			markercol = spkgrp.SeriesColor;
		if (negativecol == -1)
			negativecol = spkgrp.SeriesColor;
		
		bool useMin;
		double minimum;
		SetupMinMaxValues(spkgrp.Axes.Vertical.MinType, spkgrp.Axes.Vertical.MinValue, min, out useMin, out minimum);

		bool useMax;
		double maximum;
		SetupMinMaxValues(spkgrp.Axes.Vertical.MaxType, spkgrp.Axes.Vertical.MaxValue, max, out useMax, out maximum);

		sheet.AddMicroColumn(null, colArgs, spkgrp.SeriesColor, negativecol, -1, -1, -1, firstcol, lastcol, lowcol, 
									highcol, -1, false, null, useMin, minimum, useMax, maximum, MicroChartsFunctionSource.ExcelSparkline, 1);
	}

	private static void AddSparkWinLose(WebSheet sheet, float paddingH, float paddingV, SparklineGroup spkgrp)
	{
		double min = double.MaxValue;
		double max = double.MinValue;

		MicroWinLoseArguments args = new MicroWinLoseArguments();

		foreach (SparkLineInfo info in GetSparkLines(sheet, paddingH, paddingV, spkgrp, ref min, ref max))
		{
			args.Add(new MicroWinLoseArgument(info.Location, info.Values, info.Size));
		}

		var markercol = spkgrp.Points.Marker == null ? -1 : spkgrp.Points.Marker.Color;
		var negativecol = spkgrp.Points.Negative == null ? -1 : spkgrp.Points.Negative.Color;
		var firstcol = spkgrp.Points.First == null ? -1 : spkgrp.Points.First.Color;
		var lastcol = spkgrp.Points.Last == null ? -1 : spkgrp.Points.Last.Color;
		var lowcol = spkgrp.Points.Low == null ? -1 : spkgrp.Points.Low.Color;
		var highcol = spkgrp.Points.High == null ? -1 : spkgrp.Points.High.Color;

		if (markercol == -1)
			markercol = spkgrp.SeriesColor;
		if (negativecol == -1)
			negativecol = spkgrp.SeriesColor;

		// Empty win/lose cells are drawn in white, given as an OLE colour.
		int emptycol = ColorTranslator.ToOle(System.Drawing.Color.White);
		sheet.AddMicroWinLoseChart(null, args, spkgrp.SeriesColor, negativecol, emptycol, MicroChartsFunctionSource.ExcelSparkline);
	}

	private static List<SparkLineInfo> GetSparkLines(WebSheet sheet, float paddingH, float paddingV, SparklineGroup spkgrp, ref double Min, ref double Max)
	{
		var result = new List<SparkLineInfo>();

		foreach (Sparkline spk in spkgrp)
		{			
			Range loc = spk.Location;
			Range data = spk.SourceData;			

			if (loc == null || data == null)
				continue;

			List<double?> dataArray = new List<double?>();
			foreach (Range r in data)
			{
				// When hidden cells are not displayed, cells in hidden rows or columns, or with
				// zero width, are left out altogether rather than shown as gaps.
				if (!spkgrp.DisplayHidden && (r.EntireColumn.Hidden || r.EntireRow.Hidden || r.Width == 0))
					continue;

				if (r.ValueType == CellValueTypes.Number)
				{
					double y = (double)r.Value;

					// Min and max are shared across every sparkline in the group and are used for
					// the Group axis range.
					Min = Math.Min(Min, y);
					Max = Math.Max(Max, y);

					dataArray.Add(y);
				}
				else
					dataArray.Add(null);
			}

			Point location = loc.Location;

			float width = sheet.ColumnWidth(loc);
			float height = sheet.RowHeight(loc);

			// Cells no larger than the padding are skipped, since they would leave a size of zero
			// or less. Their values have still gone into the group min and max.
			if (width <= paddingH || height <= paddingV)
				continue;

			double?[] arr = dataArray.ToArray();
			if (spkgrp.Axes.Horizontal.RightToLeft)
			{
				// The values are reversed only after min and max are taken, so the group range is
				// the same either way.
				Array.Reverse(arr);
			}
			result.Add(new SparkLineInfo(location, arr, new SizeF(width - paddingH, height - paddingV)));
		}

		return result;
	}

	struct SparkLineInfo
	{
		public Point Location;
		public double?[] Values;
		public SizeF Size;
		public SparkLineInfo(Point location, double?[] values, SizeF size)
		{
			Location = location;
			Values = values;
			Size = size;
		}
	}

	private static void SetupMinMaxValues(int Type, double CustomValue, double GroupValue, out bool UseMinMax, out double MinMaxValue)
	{
		switch (Type)
		{
			case SparklineGroupAxisRange.Group:
				UseMinMax = true;
				MinMaxValue = GroupValue;
				break;

			case SparklineGroupAxisRange.Individual:
				UseMinMax = false;
				MinMaxValue = -1;
				break;

			case SparklineGroupAxisRange.Custom:
				UseMinMax = true;
				MinMaxValue = CustomValue;
				break;

			default:
				UseMinMax = false;
				MinMaxValue = -1;
				break;
		}
	}

	private static int GetMissingValuesDisplay(SparklineGroup spkgrp)
	{
		switch (spkgrp.DisplayBlanksAs)
		{
			// Blank display modes map to the codes the sparkline call expects: gaps 0, zero 1,
			// connected 2. Unknown values are treated as gaps.
			default:
			case SparklineBlanks.Gaps:
				return 0;
			case SparklineBlanks.Zero:
				return 1;
			case SparklineBlanks.Connected:
				return 2;
		}
	}

	private void PrepareCharts(WebSheet sheet)
	{
		// This is where we inject charts.  This will make more sense as we support more than SSG.
		if (sheet.Worksheet != null && sheet.Worksheet.Type == SheetType.Worksheet)
		{
			PrepareWebCharts(sheet);

			PrepareSmallMultipleCharts(sheet);

			PrepareBusinessCharts(sheet);

			PrepareTreemaps(sheet);

			PreparePowerBI(sheet);

			PrepareWidgets(sheet);
		}
	}

	private void PrepareWebCharts(WebSheet sheet)
	{
		PrepareWebCharts_SSG(sheet);
	}

	private void PrepareWebCharts_SSG(WebSheet sheet)
	{
		// Grid charts are collected only when a list for scripting grids on other sheets has been
		// set up.
		if (GridsOnOtherSheetsToScript != null)
		{
			// Search for chart and grids
			var finder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
			finder.GetAll = false;
			finder.GetCharts = true;
			var result = finder.FindObjects();

			foreach (var chartAndPosition in result)
			{
				var webChart = (WebChart) chartAndPosition.Object;
				if (webChart.Visible)
					if (Book.ChartIsGridChart(webChart, out var worksheet, out var grid, out _))
					{
						GridsOnOtherSheetsToScript.AddOrFind(grid);
					}
			}
		}
	}

	private IEnumerable<SmallMultipleChart> GetVisibleSmallMultipleCharts(HashSet<string> sheetNames)
	{
		if (_visibleSmallMults == null)
		{
			// The cache is built once from the first set of sheet names passed in; later calls
			// with other names get the same list until PrepareReport clears it. Distinct drops a
			// chart found both by the finder and through a viewport.
			_visibleSmallMults = sheetNames.Select(sheetName => new {sheetName, ws = (WebSheet) Book.Worksheets[sheetName]}).SelectMany(a => GetVisibleSmallMultipleCharts(a.ws), (a, smc) => smc).Distinct();
		}
		return _visibleSmallMults;
	}

	private IEnumerable<SmallMultipleChart> GetVisibleSmallMultipleCharts(WebSheet sheet)
	{
		var finder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
		finder.GetAll = false;
		finder.GetSmallMultipleCharts = true;
		var result = finder.FindObjects();

		return result.Select(o => o.Object).Cast<SmallMultipleChart>().Concat(GetViewportSmallMultipleCharts(sheet));
	}

	/// <summary>
	/// Gets all visible small multiples, and prepares each one.
	/// </summary>
	/// <param name="sheet">The sheet containing the small multiples</param>
	private void PrepareSmallMultipleCharts(WebSheet sheet)
	{
		// The trendline workbook is created only if some chart has trendlines, and is shared by
		// every chart on this sheet.
		var trendbook = new Lazy<WebBook>(CreateTrendlineWorkbook);

		// Get the small multiples that are visible on this sheet
		var visibleSmallMultipleCharts = GetVisibleSmallMultipleCharts(sheet);

		// Go through each one, preparing it
		foreach (var smallmult in visibleSmallMultipleCharts)
		{
			PrepareSmallMultipleChart(sheet, trendbook, smallmult, null);
		}

		// Only a workbook that was actually created is disposed.
		if (trendbook.IsValueCreated)
			trendbook.Value.Dispose();
	}

	/// <summary>
	/// Prepare this SMC, if it's visible on the specified worksheet.
	/// </summary>
	/// <param name="sheet">The sheet to prepare</param>
	/// <param name="smallmult">The small multiple chart</param>
	/// <param name="item">The screen item that invoked this render, if any</param>
	/// <param name="sheetsToRender">The names of the worksheets that are about to render.</param>
	protected override void PrepareSmallMultipleChartIfVisible(WebSheet sheet, SmallMultipleChart smallmult, DependentItem item, HashSet<string> sheetsToRender)
	{
		// We already have a list of small multiples that will be visible, based on where they are and
		// what sheets the user is looking at.
		var visibleSmallMultipleCharts = GetVisibleSmallMultipleCharts(sheetsToRender);

		// If this small multiple is in that list, render it.  We do this DIY so it doesn't over-prepare sheets
		if (visibleSmallMultipleCharts.Contains(smallmult))
			PrepareSmallMultipleChart(sheet, smallmult, item);
	}

	/// <summary>
	/// Prepares the specified small multiple on the specified sheet, lazily using the specified small mult trendline sheet.
	/// </summary>
	/// <param name="sheet">The sheet containing the small multiple</param>
	/// <param name="smallmult">The small multiple</param>
	/// <param name="item">The item that called us, if known.</param>
	protected override void PrepareSmallMultipleChart(WebSheet sheet, SmallMultipleChart smallmult, DependentItem item)
	{
		var trendbook = new Lazy<WebBook>(CreateTrendlineWorkbook);
		PrepareSmallMultipleChart(sheet, trendbook, smallmult, item);

		// Tidy up
		if (trendbook.IsValueCreated)
			trendbook.Value.Dispose();
	}

	/// <summary>
	/// Prepares the specified small multiple on the specified sheet, using the specified small mult trendline sheet.
	/// </summary>
	/// <param name="sheet">The sheet containing the small multiple</param>
	/// <param name="trendbook">The small multiple trendline book</param>
	/// <param name="smallmult">The small multiple</param>
	/// <param name="item">The item that called us, if known.</param>
	private void PrepareSmallMultipleChart(WebSheet sheet, Lazy<WebBook> trendbook, SmallMultipleChart smallmult, DependentItem item)
	{
		// Check whether the Small Multiple chart requires rendering
		_logger.Verbose("Considering {ItemType} {ID}", "SmallMultipleChart", smallmult.Guid);

		GatherInputs(smallmult, item);

		if (Book.SmallMultipleChartRequiresRendering(smallmult) && smallmult.Validate() == SmallMultipleChart.ValidationResults.OK)
		{
			_logger.Verbose("{ItemType} {ID} RequiresRendering", "SmallMultipleChart", smallmult.Guid);

			// Create the builder
			var builder = new SmallMultipleChartBuilder(Book, smallmult);

			// If there are any trendlines, give the builder a hidden worksheet to calculate them on
			if (smallmult.Trendlines.Count > 0)
			{
				// Trendlines are worked out on the first sheet of the hidden, manually calculated
				// workbook instead of through Evaluate.
				builder.TrendlineCalcSheet = trendbook.Value.Worksheets[0];
				builder.UseEvaluateToCalculate = false;
			}

			// Assign Outputs
			SmallMultipleChartBuilder.PopulateResult result;
			// On dashboards, saved selections are applied only while Populate runs. A null from
			// GetSavedSelections is allowed by using.
			using (GetSavedSelections(sheet, smallmult))
			{
				result = builder.Populate(DataEngine, SmallMultLayout);
			}

			// set axis titles to be targeted measures.
			new SmallMultipleChartRenderer(DataEngine, Book, smallmult).GetMeasureLabels(DataEngine, out var titleLeft, out var titleBottom, out var titleRight);
			smallmult.YAxisTitle = titleLeft;
			smallmult.XAxisTitle = titleBottom;
			smallmult.Y2AxisTitle = titleRight;

			smallmult.LastResult = result;

			// Marked as rendered before the drill attributes and result links are applied.
			Book.SmallMultipleChartRendered(smallmult);

			OnSmallMultipleChartRendered(smallmult);

			// If the small multiple result has a link to other
			// reports that should be updated, then we handle it here
			Book.ApplyResultLinks(smallmult);
		}
	}

	/// <summary>
	/// Create the hidden workbook used for small-mult trendline calculations
	/// </summary>
	/// <returns></returns>
	private WebBook CreateTrendlineWorkbook()
	{
		// The workbook has no data engine and uses the invariant culture.
		WebBook trendbook = new WebBook(null, CultureInfo.InvariantCulture); // You have to specify info, or SetupWorkbook crashes.
		trendbook.SetupWorkbook(Context);
		// Manual calculation keeps the workbook from recalculating on its own while trendline
		// formulas are written in.
		trendbook.Workbook.WorkbookSet.Calculation = Calculation.Manual;
		// The extra sheet makes sure later code can still get a worksheet from this book.
		trendbook.Worksheets.Add(trendbook.Workbook.Worksheets[0].Name); // We don't use it, but after the book is disposed you can't create new worksheets.
		return trendbook;
	}

	/// <summary>
	/// Prepares all visible business charts, creating new instances or resetting the report links as necessary.
	/// </summary>
	/// <param name="sheet">The sheet to prepare</param>
	private void PrepareBusinessCharts(WebSheet sheet)
	{
		// Get the business charts on this sheet
		var finder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
		finder.GetAll = false;
		finder.GetBusinessCharts = true;
		var fovs = finder.FindObjects();
		// Finder results and viewport charts are joined without removing duplicates, so a chart
		// found both ways is checked twice. The second pass sees it already rendered.
		var busCharts = fovs.Select(o => o.Object).Cast<BusinessChart>().Concat(GetViewportBusinessCharts(sheet));

		// Prepare each one, where necessary
		foreach (var b in busCharts)
		{
			// Check whether the Business chart requires rendering
			_logger.Verbose("Considering {ItemType} {ID}", "BusinessChart", b.Guid);

			GatherInputs(b);

			if (Book.BusinessChartRequiresRendering(b))
			{
				_logger.Verbose("{ItemType} {ID} RequiresRendering", "BusinessChart", b.Guid);
				var businessChartBuilder = new BusinessChartBuilder(DataEngine, Book, b);
				businessChartBuilder.PopulateChart();

				Book.BusinessChartRendered(b);
			}
		}
	}

	/// <summary>
	/// Prepares all visible treemaps, creating new instances or resetting the report links as necessary.
	/// </summary>
	/// <param name="sheet">The sheet to prepare</param>
	private void PrepareTreemaps(WebSheet sheet)
	{
		// Get the treemaps on this sheet
		var finder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
		finder.GetAll = false;
		finder.GetTreemaps = true;
		var fovs = finder.FindObjects();
		var trees = fovs.Select(o => o.Object).Cast<Treemap>().Concat(GetViewportTreemaps(sheet));

		// Prepare each one, where necessary
		foreach (var t in trees)
		{
			// Check whether the treemap requires rendering
			_logger.Verbose("Considering {ItemType} {ID}", "Treemap", t.Guid);

			GatherInputs(t);

			if (Book.TreemapRequiresRendering(t))
			{
				_logger.Verbose("{ItemType} {ID} RequiresRendering", "Treemap", t.Guid);
				var builder = new TreemapBuilder(Book, t);

				using (GetSavedSelections(sheet, t))
				{
					builder.Populate(DataEngine, Book.CurrentCulture, Book.WindowInfo.PointToPixelRatio);
				}

				t.Rectangles = builder.Rectangles;
				t.NumericColumns = builder.NumericColumns; // don't need this until its time to serialize the result
				t.MinMaxs = builder.MinMaxs;
				t.SmallScale = builder.SmallScale;
				t.LargeScale = builder.LargeScale;
				Book.TreemapRendered(t);

				OnTreemapRendered(t);
			}
		}
	}

	/// <summary>
	/// Prepares all visible PowerBI displays, updating filters where necessary.
	/// </summary>
	/// <param name="sheet">The sheet to prepare</param>
	private void PreparePowerBI(WebSheet sheet)
	{
		var finder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
		finder.GetAll = false;
		finder.GetPowerBI = true;
		var fovs = finder.FindObjects();

		foreach (var fo in fovs)
		{
			var o = (DisplayObject) fo.Object;
			var web = (IDisplayObject) o;

			_logger.Verbose("Considering {ItemType} {ID}", "PowerBI.DisplayObject", o.Guid);

			GatherInputs(o);

			if (Book.PowerBIRequiresRendering(o))
			{
				_logger.Verbose("{ItemType} {ID} RequiresRendering", "PowerBI.DisplayObject", o.Guid);
				var builder = new PowerBIBuilder(o);

				// FiltersUpdated is set on every pass, so it shows whether this render produced
				// new filter values.
				web.FiltersUpdated = true;
				web.FilterValues = builder.GetFilters();

				Book.PowerBIRendered(o);
			}
			else
			{
				web.FiltersUpdated = false;
			}
		}
	}

	/// <summary>
	/// Prepares any widgets.
	/// </summary>
	/// <param name="sheet">The sheet to prepare</param>
	private void PrepareWidgets(WebSheet sheet)
	{
		var finder = new FloatingObjectFinder(Book, sheet.Worksheet.UsedRange, FloatingObjectFinder.ObjectsToFind.AllOnSheet);
		finder.GetAll = false;
		finder.GetWidgets = true;
		var fovs = finder.FindObjects();

		foreach (var fo in fovs)
		{
			var o = (TalmeVio.Model.Widgets.WidgetContainer) fo.Object;
			// The cast throws at once if the container is not the web widget type.
			_ = (TalmeVio.Web.Mvc.Model.Widgets.WidgetContainer) o;

			GatherInputs(o);
		}
	}

	/// <summary>
	/// Retrieves the saved selections on dashboards if available.
	/// </summary>
	/// <param name="sheet">The sheet being rendered</param>
	/// <param name="chart">The chart being rendered</param>
	/// <returns></returns>
	private IDisposable GetSavedSelections(WebSheet sheet, SmallMultipleChart chart)
	{
		if (!sheet.IsDashboard)
			return null;

		var controller = new SmallMultipleChartController(DataEngine, Book, chart);
		return controller.GetSelectionInfo();
	}

	/// <summary>
	/// Retrieves the saved selections on dashboards if available.
	/// </summary>
	/// <param name="sheet">The sheet being rendered</param>
	/// <param name="tree">The chart being rendered</param>
	/// <returns></returns>
	private IDisposable GetSavedSelections(WebSheet sheet, Treemap tree)
	{
		if (!sheet.IsDashboard)
			return null;

		var controller = new TreemapController(DataEngine, Book, tree);
		return controller.GetSelectionInfo();
	}

	/// <summary>
	/// Called when a small multiple returns a result.  Update the chart object's MapAreaAttributes
	/// to include the proper drill indices for this chart, if it's using the new SM rendering.
	/// </summary>
	/// <param name="smallmult">The small multiple</param>
	protected virtual void OnSmallMultipleChartRendered(SmallMultipleChart smallmult)
	{
		// Only do this for the new SM rendering engine
		if (smallmult.UseNewSmallMultiples)
		{
			for (int i = 0; i < smallmult.WebChart.ChartControl.Series.Count; i++)
			{
				var s1 = smallmult.WebChart.Series[i] as ITypedSeries;
				if (s1 != null && s1.SeriesType == SeriesTypes.Data)
				{
					var s = smallmult.WebChart.ChartControl.Series[i];
					int p = 0, se = 0, r = 0;
					SmallMultipleChart.ParseSeriesName(s.Name, out p, out se, out r);

					// Each bar point gets row, page and section indices plus its point index c,
					// which client drill handling reads from the image map.
					string mapAttributes = $"r=\"{r}\" p=\"{p}\" s=\"{se}\" href=\"#\"";

					for (int j = 0; j < s.Points.Count; j++)
					{
						s.Points[j].MapAreaAttributes = mapAttributes + " c=\"" + j + "\"";
					}
				}
			}

			for (int i = 0; i < smallmult.WebChart.ChartControl.Titles.Count; i++)
			{
				System.Web.UI.DataVisualization.Charting.Title t = smallmult.WebChart.ChartControl.Titles[i];
				int idx = 0;
				SmallMultipleChart.ParseTitleName(t.Name, out idx);
				String mapAttributes = string.Format(CultureInfo.InvariantCulture, "idx=\"{0}\" href=\"#\"", idx);
				t.MapAreaAttributes = mapAttributes;
			}
		}

		// Custom labels don't know their chart area
		// Set their map attributes too
		if (smallmult.CustomChartType == SmallMultipleChart.CustomChartTypes.Combination)
		{
			foreach (System.Web.UI.DataVisualization.Charting.ChartArea area in smallmult.WebChart.ChartControl.ChartAreas)
			{
				int p = 0, se = 0;
				SmallMultipleChart.ParseChartAreaName(area.Name, out p, out se);
				SetCustomLabelAttributes(area.AxisY, p, se);
				SetCustomLabelAttributes(area.AxisY2, p, se);
			}
		}
	}

	/// <summary>
	/// Actually set the custom label attributes for drill interception.
	/// </summary>
	private void SetCustomLabelAttributes(System.Web.UI.DataVisualization.Charting.Axis axis, int pageIdx, int secIdx)
	{
		for (int i = 0; i < axis.CustomLabels.Count; i++)
		{
			System.Web.UI.DataVisualization.Charting.CustomLabel label = axis.CustomLabels[i];
			// Each custom label's Tag must hold an int row index, or this cast throws.
			int r = (int) label.Tag;
			string mapAttributes = "seridx=\"" + r + "\" r=\"" + r + "\" p=\"" + pageIdx + "\" s=\"" + secIdx + "\" href=\"#\"";
			label.MapAreaAttributes = mapAttributes;
		}
	}

	/// <summary>
	/// Called when a treemap is rendered.  The server is supposed to update the
	/// link information, but we don't support that in SSG at this time.
	/// </summary>
	/// <param name="treemap">The small multiple</param>
	protected virtual void OnTreemapRendered(Treemap treemap)
	{
	}

	/// <summary>
	/// Updates the chart properties.
	/// </summary>
	/// <param name="ChartProps">The chart prop sscript.</param>
	public void UpdateChartProps(string ChartProps)
	{
		RenderCommon.UpdateChartProps(ChartProps);
	}

	/// <summary>
	/// Updates the map properties.
	/// </summary>
	/// <param name="MapProps">The map prop script.</param>
	public void UpdateMapProps(string MapProps)
	{
		RenderCommon.UpdateMapProps(MapProps);
	}

	/// <summary>
	/// The silverlight code had code that formatted totals and subtotals using special claims,
	/// which would correspond to a server-renderer like this much better.
	/// </summary>
	/// <param name="grd"></param>
	protected override void CreateGridCharts(Grid grd)
	{
		var blnExceededSeriesCount = false;
		foreach (var gridChart in grd.Charts)
		{
			CreateGridChart(grd, gridChart, out var blnExceeded);
			blnExceededSeriesCount |= blnExceeded;
		}

		if (blnExceededSeriesCount)
			OnMessage(LoggedException.ExceptionSeverity.Warning, "Charts truncated as they have too many series.");
	}

	/// <summary>
	/// The silverlight code had code that formatted totals and subtotals using special claims,
	/// which would correspond to a server-renderer like this much better.
	/// </summary>
	protected override void CreateChangedGridCharts()
	{
		var blnExceededSeriesCount = false;
		// Goes backwards through the list, possibly because GridChartRendered changes
		// GridChartsToRender.
		for (var i = Book.GridChartsToRender.Count - 1; i >= 0; i--)
		{
			var gc = Book.GridChartsToRender[i];
			var sheetGrid = Book.Worksheets.SelectMany(sheet => sheet.Grids, (sheet, grid) => new {sheet, grid}).SelectMany(a => a.grid.Charts, (a, chart) => new {a, chart}).Where(a => a.chart == gc).Select(a => new {grid = a.a.grid, chart = a.chart}).FirstOrDefault();

			// Charts no longer owned by any grid are skipped and stay in the list.
			if (sheetGrid != null)
			{
				CreateGridChart(sheetGrid.grid, sheetGrid.chart, out var blnExceeded);
				blnExceededSeriesCount = blnExceededSeriesCount || blnExceeded;
			}
		}

		if (blnExceededSeriesCount)
			OnMessage(LoggedException.ExceptionSeverity.Warning, "Charts truncated as they have too many series.");
	}

	/// <summary>
	/// Finds the workingchart object on the worksheet - but as the chart lists are always on the active sheet, it'll be found.
	/// </summary>
	/// <param name="grd">The grid</param>
	/// <param name="wgc">The 'working' grid chart (and there'll be two of them).</param>
	/// <param name="ExceededMaxSeriesCount">True if the series on the chart have been trimmed.</param>
	private void CreateGridChart(Grid grd, GridChart wgc, out bool ExceededMaxSeriesCount)
	{
		ExceededMaxSeriesCount = false;
		// The chart is matched only by name, and the first sheet holding a chart of that name
		// wins.
		var chart = Book.WebSheets.Cast<WebSheet>().SelectMany(sheet => sheet.Charts, (sheet, chart) => new {sheet, chart}).Where(a => a.chart.Name == wgc.ChartName).Select(a => new {sheet = a.sheet, chart = a.chart}).FirstOrDefault();
		if (chart != null)
		{
			// First throws if the grid is on none of the book's sheets.
			var sheet = Book.WebSheets.Cast<WebSheet>().SelectMany(s => s.Grids, (s, g) => new {s, g}).Where(a => a.g == grd).Select(a => a.s).First();
			var builder = new WebGridChartBuilderSsg(Context.DataEngine, sheet, chart.sheet, grd, wgc, chart.chart);
			builder.CreateChart(out ExceededMaxSeriesCount);
		}
		// Marked as rendered even when no chart with that name is found, so it is not tried again.
		Book.GridChartRendered(wgc);
	}
}
