/*
 * Copies a worksheet, with its cells or dashboard XML, shapes, page setup and the add-in's report
 * objects, onto another sheet, and builds fresh destination workbooks for such copies.
 * CopyWorksheet copies each kind of object in a fixed order and records every old-to-new Guid in
 * the caller's guidMap, so later steps such as pagers and dashboard labels can repoint their
 * references. Copied reports and linked reports are collected along the way, so slicer links and
 * custom-selection links are updated only once every object exists. Page setup is copied property
 * by property, and a value is written only when it differs. MoveExcelRange moves ranges that point
 * at the source sheet to the same address on the destination sheet.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Xml;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.Shapes;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The main entry point for TalmeVio
	/// </summary>
	public partial class Core :     
		IDisposable,     
		IClearDataEngineCacheProvider,
		IConnectionCallbacks 
	{
		/// <summary>
		/// When blnLeaveRanges is false, ranges that point at the source sheet are moved to the
		/// destination sheet; grid, table and query generator copies receive the negated flag.
		/// guidMap is filled with Dictionary.Add, so a source Guid already present in it throws
		/// ArgumentException partway through the copy.
		/// </summary>
		private void CopyWorksheet(Excel.Model.Workbook srcwb, Excel.Model.Workbook destwb, bool blnLeaveRanges, Excel.Model.Worksheet srcsheet, Excel.Model.Worksheet destsheet, Dictionary<Guid, Guid> guidMap)
		{
			// Dashboard sheets take their layout from the source dashboard's XML instead of a cell
			// copy. The assignment runs inside an UnknownElementReader scope built from the
			// destination workbook's ReadCustomXml, and that scope ends right after it.
			if (srcsheet.IsDashboard)
			{
				destsheet.Dashboard = new Dashboard();

				using (new UnknownElementReader(destwb.ReadCustomXml))
				{
					destsheet.Dashboard.Xml = srcsheet.Dashboard.Xml;
				}
			}
			else
			{
				// The cell formats will get copied with the content value.
				srcsheet.Cells.Copy(destsheet.Cells[0, 0], PasteType.All);

				// Copy shapes - shapes are not inluded in the Cell copy function
				CopyWorksheetShapes(srcsheet, destsheet);
			}

			// Only objects added to these lists take part in the slicer and link updates near the
			// end; maps, picture links, freestyle reports, viewports, paged viewports and pagers
			// are never added.
			var reports = new List<Data.ReportDefinition.Report>();
			var linkedReports = new List<ILinkedReport>();

			// Formats are updated only when copying into a different workbook.
			if (srcwb != destwb)
			{
				destwb.UpdateFormats();
			}

			// Copy reports into new worksheet, updating location.
			foreach (Grid grd in srcsheet.Grids)
			{
				// The copy is anchored at the destination cell with the source's row (Position.Y)
				// and column (Position.X), so a grid at X=2, Y=5 lands at destsheet.Cells[5, 2].
				var newGrid = CopyGrid(grd, (Model.Range) destsheet.Cells[grd.Position.Y, grd.Position.X],
				                       !blnLeaveRanges, 
				                       doIncludeShowLessOption: true, doIncludeExportOptions: false);

				reports.Add(newGrid.Report);
				linkedReports.Add(newGrid);

				// Each grid is refreshed as soon as it is copied, before its Guid is recorded.
				destwb.RefreshGrid(newGrid, updateGuidMappingInReportViewer: false, onlyRefreshRepeater: false);
				guidMap.Add(grd.Guid, newGrid.Guid);
			}

			foreach (Table tbl in srcsheet.Tables)
			{
				var newTable = CopyTable(tbl, (Model.Range) destsheet.Cells[tbl.Position.Y, tbl.Position.X],
				                         !blnLeaveRanges,
				                         doIncludeShowLessOption: true, doIncludeExportOptions: false);

				reports.Add(newTable.Report);
				linkedReports.Add(newTable);

				destwb.RefreshTable(newTable);
				guidMap.Add(tbl.Guid, newTable.Guid);
			}

			foreach (QueryGenerator qg in srcsheet.QueryGenerators)
			{
				var newQueryGenerator = CopyQueryGenerator(qg, (Model.Range) destsheet.Cells[qg.Position.Y, qg.Position.X],
				                                           !blnLeaveRanges, doIncludeExportOptions: false);
				reports.Add(newQueryGenerator.Report);
				linkedReports.Add(newQueryGenerator);

				RefreshQueryGenerator(destwb, newQueryGenerator);
				guidMap.Add(qg.Guid, newQueryGenerator.Guid);
			}

			foreach (FreestyleReport freestyleReport in srcsheet.FreestyleReports)
			{
				// Freestyle reports with a null or invalid Location are skipped. The copy is
				// refreshed over its new location, passed as both range arguments, and no Guid
				// mapping is recorded for it.
				if (freestyleReport.Location?.IsValid == true)
				{
					var range = CopyFreestyleReport(freestyleReport, destsheet).Location;
					FreestyleRefresh(
						false, false, range, range);
				}
			}

			foreach (Excel.Model.SmallMultipleChart smc in srcsheet.SmallMultipleCharts)
			{
				TalmeVio.Model.SmallMultipleChart newSmc = CopySMC(smc, destsheet, new RectangleF(smc.Left, smc.Top, smc.Width, smc.Height));
				reports.Add(newSmc.Report);
				linkedReports.Add(newSmc);

				// Each link cell goes through MoveExcelRange, so cells on other sheets keep
				// pointing where they did and null cells stay null.
				if (!blnLeaveRanges)
				{
					//move the links on the SMC
					newSmc.LinkToCell = MoveExcelRange(smc.LinkToCell, destsheet, srcsheet);
					newSmc.ColumnOutputCell = MoveExcelRange(smc.ColumnOutputCell, destsheet, srcsheet);
					newSmc.RowOutputCell = MoveExcelRange(smc.RowOutputCell, destsheet, srcsheet);
					newSmc.PageOutputCell = MoveExcelRange(smc.PageOutputCell, destsheet, srcsheet);
					newSmc.SectionOutputCell = MoveExcelRange(smc.SectionOutputCell, destsheet, srcsheet);
				}
				guidMap.Add(smc.Guid, newSmc.Guid);
			}


			foreach (Treemap tmm in srcsheet.Treemaps)
			{
				TalmeVio.Model.Treemap newTmm = CopyTreeMap(tmm, destsheet, new RectangleF(tmm.Left, tmm.Top, tmm.Width, tmm.Height));
				reports.Add(newTmm.Report);
				linkedReports.Add(newTmm);

				if (!blnLeaveRanges)
				{
					// Move out links on the TMM
					newTmm.DataRange = MoveExcelRange(tmm.DataRange, destsheet, srcsheet);
					newTmm.LinkToCell = MoveExcelRange(tmm.LinkToCell, destsheet, srcsheet);
					newTmm.OutputRange = MoveExcelRange(tmm.OutputRange, destsheet, srcsheet);
				}
				guidMap.Add(tmm.Guid, newTmm.Guid);
			}

			foreach (var map in srcsheet.Maps)
			{
				// Map copies are mapped by Guid but are not added to the report lists, so slicer
				// and custom-selection updates do not touch them.
				var newMap = CopyMap(map, destsheet, new RectangleF(map.Left, map.Top, map.Width, map.Height));

				if (!blnLeaveRanges)
				{
					newMap.DataRange = MoveExcelRange(map.DataRange, destsheet, srcsheet);

					//polygons
					newMap.Polygons.MapNameOutputCell = MoveExcelRange(map.Polygons.MapNameOutputCell, destsheet, srcsheet);
					newMap.Polygons.ObjectNameOutputCell = MoveExcelRange(map.Polygons.ObjectNameOutputCell, destsheet, srcsheet);
					newMap.Polygons.OutputGoToCell = MoveExcelRange(map.Polygons.OutputGoToCell, destsheet, srcsheet);

					//markers
					newMap.Markers.MapNameOutputCell = MoveExcelRange(map.Markers.MapNameOutputCell, destsheet, srcsheet);
					newMap.Markers.ObjectNameOutputCell = MoveExcelRange(map.Markers.ObjectNameOutputCell, destsheet, srcsheet);
					newMap.Markers.OutputGoToCell = MoveExcelRange(map.Markers.OutputGoToCell, destsheet, srcsheet);
					newMap.ZoomToFitRange = MoveExcelRange(map.ZoomToFitRange, destsheet, srcsheet);
				}

				guidMap.Add(map.Guid, newMap.Guid);
			}

			foreach (PictureLink pl in srcsheet.PictureLinks)
			{
				var newPl = CopyPictureLink(pl, srcsheet, destsheet);

				// CopyPictureLink can return null, and a null copy gets no range updates. The
				// copy's parameters are cleared and rebuilt from the source: each parameter's
				// Range is moved, a StringRangeVariable value is replaced by a new variable over
				// the moved range, and any other value is reused as is.
				if (!blnLeaveRanges && newPl != null)
				{
					newPl.LinkTo = MoveExcelRange(pl.LinkTo, destsheet, srcsheet);
					newPl.Parameters.Clear();

					foreach (OutputParameter parameter in pl.Parameters)
					{
						IVariable value = parameter.Value;
						if (parameter.Value is StringRangeVariable stringRangeVariable)
						{
							value = new StringRangeVariable(
								MoveExcelRange(stringRangeVariable.Range, destsheet, srcsheet));
						}

						newPl.Parameters.Add(new OutputParameter(
							MoveExcelRange(parameter.Range, destsheet, srcsheet), value));
					}
				}
			}

			foreach (Repeater rpt in srcsheet.Repeaters)
			{
				// Repeaters are copied without moving any ranges, whatever blnLeaveRanges says.
				Repeater newRpt = CopyRepeater(rpt, destsheet, new RectangleF(rpt.Left, rpt.Top, rpt.Width, rpt.Height));

				reports.Add(newRpt.Report);
				linkedReports.Add(newRpt);

				guidMap.Add(rpt.Guid, newRpt.Guid);
			}

			// Source and copy are kept as pairs because UpdateSlicer needs both to retarget
			// reports from the old slicer to the new one.
			var copiedSlicers = new List<KeyValuePair<DimensionSlicer, DimensionSlicer>>();

			foreach (DimensionSlicer srcSlicer in srcsheet.DimensionSlicers)
			{
				DimensionSlicer slicer = CopySlicer(srcSlicer, destsheet, new RectangleF(srcSlicer.Left, srcSlicer.Top, srcSlicer.Width, srcSlicer.Height));

				if (!blnLeaveRanges)
				{
					slicer.OutputRange = MoveExcelRange(srcSlicer.OutputRange, destsheet, srcsheet);
					slicer.InitialRange = MoveExcelRange(srcSlicer.InitialRange, destsheet, srcsheet);
					slicer.DataRange = MoveExcelRange(srcSlicer.DataRange, destsheet, srcsheet);
				}

				copiedSlicers.Add(new KeyValuePair<DimensionSlicer, DimensionSlicer>(srcSlicer, slicer));

				reports.Add(slicer.Report);
				linkedReports.Add(slicer);

				guidMap.Add(srcSlicer.Guid, slicer.Guid);
			}

			// Viewports and paged viewports only contribute Guid mappings.
			foreach (var srcViewport in srcsheet.Viewports)
			{
				var viewport = CopyViewport(srcViewport, destsheet, new RectangleF(srcViewport.Left, srcViewport.Top, srcViewport.Width, srcViewport.Height));

				guidMap.Add(srcViewport.Guid, viewport.Guid);
			}

			foreach (var srcPagedViewport in srcsheet.PagedViewports)
			{
				var pagedViewport = CopyPagedViewport(srcPagedViewport, destsheet, new RectangleF(srcPagedViewport.Left, srcPagedViewport.Top, srcPagedViewport.Width, srcPagedViewport.Height));

				guidMap.Add(srcPagedViewport.Guid, pagedViewport.Guid);
			}

			foreach (var srcPager in srcsheet.Pagers)
			{
				var location = new RectangleF(srcPager.Left, srcPager.Top, srcPager.Width, srcPager.Height);
				var pager = CopyPager(srcPager, destsheet, location);

				// Pagers are copied after all report kinds, so guidMap already holds the new Guids
				// of the reports on this sheet. A pager whose report Guid is not in guidMap keeps
				// its old ReportGuid and triggers no refresh.
				if (guidMap.TryGetValue(pager.ReportGuid, out var newReportGuid))
				{
					pager.ReportGuid = newReportGuid;

					// Both collections are searched by the new Guid, and each match is refreshed
					// only when it is non-null.
					var grid = destsheet.Grids[pager.ReportGuid];
					var table = destsheet.Tables[pager.ReportGuid];

					if (grid != null)
					{
						RefreshGrid(destsheet, grid, false);
					}

					if (table != null)
					{
						RefreshTable(destsheet, table);
					}
				}
			}

			if (srcsheet.IsDashboard)
			{
				// The destination dashboard was loaded from the same XML, so at this point its
				// labels still carry the source Guids; each label is found by that Guid, given a
				// new Guid and mapped before the controller rewrites the duplicated dashboard
				// using the full guidMap.
				IEnumerable<Guid> dashboardLabelGuids = (from existingObject in srcsheet.Dashboard.Items
														 select existingObject.ContainedObject).OfType<DashboardLabel>().Select(i => i.Guid);

				foreach (Guid label in dashboardLabelGuids)
				{
					DashboardLabel dashboardLabel = (DashboardLabel)destsheet.Dashboard.Items[label].ContainedObject;
					dashboardLabel.Guid = Guid.NewGuid();
					guidMap.Add(label, dashboardLabel.Guid);
				}

				new DashboardController(destsheet.Dashboard, destwb).UpdateNewDuplicatedDashboard(srcsheet.Dashboard, guidMap);
			}
						
			// Update slicers then links then refresh any required ones.
			foreach (var slicerCopy in copiedSlicers)
			{
				// Every copied slicer pair is applied to every collected report, with null reports
				// skipped. For example, 2 slicers and 5 reports make 10 UpdateSlicer calls, and
				// the slicers' own reports are among the 5.
				foreach (Data.ReportDefinition.Report report in reports)
				{
					if (report != null)
					{
						report.UpdateSlicer(slicerCopy.Key, slicerCopy.Value, true);
					}
				}
			}

			foreach (var linkedReport in linkedReports)
			{
				// Regardless of whether this report now links to a grid/table/qg, update the custom selections,
				// because we can't synchronously refresh the grid/table/qg that we are linking to at this point. 
				new ReportLinkController(destwb).UpdateCustomSelectionLinks(linkedReport);
			}

			// Worksheet properties
			CopyWorksheetSetup(srcsheet.ExcelWorksheet, destsheet.ExcelWorksheet);

			// Consolidate the unique parameters in all workbooks. 
			if (destwb != srcwb)
			{
				// Cell parameters are copied only between different workbooks, and only those
				// whose Range lies on the source sheet. Each is recreated with the same name over
				// the cell at the same address on the destination sheet and added to the
				// destination workbook's parameters.
				foreach (TalmeVio.Model.Parameter var in srcwb.Parameters)
				{
					if (var is CellParameter)
					{
						CellParameter cp = (CellParameter)var;

						if (cp.Range != null && cp.Range.Worksheet == srcsheet)
						{
							CellParameter newcp = new CellParameter(cp.Name, destsheet.Cells[cp.Range.GetAddress(include_local_sheet: true, attempt_use_names: true, wrap_spaces: false)]);

							destwb.Parameters.Add(newcp);
						}
					}
				}
			}

			// Dashboards are reloaded as a whole. Other sheets rely on RefreshRequiredReports for
			// reports that still need a refresh.
			if (destsheet.IsDashboard)
			{
				ReloadDashboard(destwb, destsheet);
			}
			else
			{
				RefreshRequiredReports(destwb);
			}

			// Select the first cell - hide the CSM sheet
			try
			{
				// Any exception from activating the sheet or selecting its first cell is
				// swallowed, so a failed selection does not undo or interrupt a copy that has
				// already finished.
				destsheet.Activate();
				((TalmeVio.Excel.Model.Range)destsheet.Cells[0, 0]).ExcelRange.Select();
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Only auto shapes, groups, pictures, SmartArt, graphics and charts are copied; any other
		/// shape type falls through the switch untouched. An exception while copying one shape is
		/// swallowed, so the remaining shapes are still attempted.
		/// </summary>
		private void CopyWorksheetShapes(Excel.Model.Worksheet srcsheet, Excel.Model.Worksheet destsheet)
		{
			foreach (var srcShape in srcsheet.Shapes)
			{
				var shp = (Excel.Model.Shapes.Shape)srcShape;
				try
				{
					switch (shp.Type)
					{
						case Types.AutoShape:
						case Types.Group:
						case Types.Picture:
						case Types.SmartArt:
						case Types.Graphic:
							CopyShape(destsheet, shp);
							break;
						case Types.Chart:
							CopyChart(srcsheet, destsheet, shp);
							break;
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// After pasting, every series formula has the escaped source sheet name replaced with the
		/// escaped destination sheet name. The replacement is a plain string Replace, so every
		/// occurrence of that text in a formula changes.
		/// </summary>
		private Excel.Model.Shapes.Shape CopyChart(Excel.Model.Worksheet srcsheet, Excel.Model.Worksheet destsheet, Excel.Model.Shapes.Shape shp)
		{
			var newshp = CopyShape(destsheet, shp);

			// Relink the formulas e.g. to match any renamed worksheets.
			foreach (Series srs in newshp.ExcelShape.Chart.SeriesCollection() as SeriesCollection)
			{
				srs.Formula = srs.Formula.Replace(
					SpreadsheetCommon.EscapeSheetName(srcsheet.Name),
					SpreadsheetCommon.EscapeSheetName(destsheet.Name));
			}

			return newshp;
		}

		/// <summary>
		/// Copies through the clipboard, taking the last entry in the destination's Shapes as the
		/// pasted shape. Left and Top are then set from the source, so the copy sits at the source
		/// coordinates. The result is null if that last shape is not an Excel.Model.Shapes.Shape.
		/// </summary>
		private Excel.Model.Shapes.Shape CopyShape(Excel.Model.Worksheet destsheet, Excel.Model.Shapes.Shape shp)
		{
			// Paste shape
			shp.ExcelShape.Copy();

			destsheet.ExcelWorksheet.Paste();

			// Correct position
			var newShape = destsheet.Shapes.Last();
			newShape.Left = shp.Left;
			newShape.Top = shp.Top;

			return newShape as Excel.Model.Shapes.Shape;
		}

		/// <summary>
		/// Copies the interop page setup and the page-break display flag between the underlying
		/// Excel worksheets.
		/// </summary>
		private void CopyWorksheetSetup(Microsoft.Office.Interop.Excel.Worksheet src, Microsoft.Office.Interop.Excel.Worksheet dest)
		{
			CopyPageSetup(src.PageSetup, dest.PageSetup);

			if (dest.DisplayPageBreaks != src.DisplayPageBreaks)
			{
				dest.DisplayPageBreaks = src.DisplayPageBreaks;
			}
		}

		/// <summary>
		/// Every property is compared first and written only when it differs, so an unchanged
		/// destination receives no interop writes.
		/// </summary>
		private void CopyPageSetup(PageSetup src, PageSetup dest)
		{
			if (dest.AlignMarginsHeaderFooter != src.AlignMarginsHeaderFooter)
			{
				dest.AlignMarginsHeaderFooter = src.AlignMarginsHeaderFooter;
			}

			if (dest.BlackAndWhite != src.BlackAndWhite)
			{
				dest.BlackAndWhite = src.BlackAndWhite;
			}

			if (dest.BottomMargin != src.BottomMargin)
			{
				dest.BottomMargin = src.BottomMargin;
			}

			if (dest.CenterFooter != src.CenterFooter)
			{
				dest.CenterFooter = src.CenterFooter;
			}

			if (dest.CenterHeader != src.CenterHeader)
			{
				dest.CenterHeader = src.CenterHeader;
			}

			if (dest.CenterHorizontally != src.CenterHorizontally)
			{
				dest.CenterHorizontally = src.CenterHorizontally;
			}

			if (dest.CenterVertically != src.CenterVertically)
			{
				dest.CenterVertically = src.CenterVertically;
			}

			if (dest.DifferentFirstPageHeaderFooter != src.DifferentFirstPageHeaderFooter)
			{
				dest.DifferentFirstPageHeaderFooter = src.DifferentFirstPageHeaderFooter;
			}

			if (dest.Draft != src.Draft)
			{
				dest.Draft = src.Draft;
			}

			// The even-page and first-page header and footer texts are copied separately through
			// CopyPage.
			CopyPage(src.EvenPage, dest.EvenPage);

			CopyPage(src.FirstPage, dest.FirstPage);

			if (dest.FirstPageNumber != src.FirstPageNumber)
			{
				dest.FirstPageNumber = src.FirstPageNumber;
			}

			if (dest.FitToPagesTall != src.FitToPagesTall)
			{
				dest.FitToPagesTall = src.FitToPagesTall;
			}

			if (dest.FitToPagesWide != src.FitToPagesWide)
			{
				dest.FitToPagesWide = src.FitToPagesWide;
			}

			if (dest.FooterMargin != src.FooterMargin)
			{
				dest.FooterMargin = src.FooterMargin;
			}

			if (dest.HeaderMargin != src.HeaderMargin)
			{
				dest.HeaderMargin = src.HeaderMargin;
			}

			if (dest.LeftFooter != src.LeftFooter)
			{
				dest.LeftFooter = src.LeftFooter;
			}

			if (dest.LeftHeader != src.LeftHeader)
			{
				dest.LeftHeader = src.LeftHeader;
			}

			if (dest.LeftMargin != src.LeftMargin)
			{
				dest.LeftMargin = src.LeftMargin;
			}

			if (dest.OddAndEvenPagesHeaderFooter != src.OddAndEvenPagesHeaderFooter)
			{
				dest.OddAndEvenPagesHeaderFooter = src.OddAndEvenPagesHeaderFooter;
			}

			if (dest.Order != src.Order)
			{
				dest.Order = src.Order;
			}

			if (dest.Orientation != src.Orientation)
			{
				dest.Orientation = src.Orientation;
			}

			if (dest.PaperSize != src.PaperSize)
			{
				dest.PaperSize = src.PaperSize;
			}

			if (dest.PrintArea != src.PrintArea)
			{
				dest.PrintArea = src.PrintArea;
			}

			if (dest.PrintComments != src.PrintComments)
			{
				dest.PrintComments = src.PrintComments;
			}

			if (dest.PrintErrors != src.PrintErrors)
			{
				dest.PrintErrors = src.PrintErrors;
			}

			if (dest.PrintGridlines != src.PrintGridlines)
			{
				dest.PrintGridlines = src.PrintGridlines;
			}

			if (dest.PrintHeadings != src.PrintHeadings)
			{
				dest.PrintHeadings = src.PrintHeadings;
			}

			if (dest.PrintNotes != src.PrintNotes)
			{
				dest.PrintNotes = src.PrintNotes;
			}

			// Print quality is read and written through the get_/set_ accessors with Type.Missing
			// as the argument. A failing write is ignored here, while failures of the other
			// property writes propagate to the caller.
			if (dest.get_PrintQuality(System.Type.Missing) != src.get_PrintQuality(System.Type.Missing))
			{
				try
				{
					dest.set_PrintQuality(System.Type.Missing, src.get_PrintQuality(System.Type.Missing));
				}
				catch
				{
				}
			}

			if (dest.PrintTitleColumns != src.PrintTitleColumns)
			{
				dest.PrintTitleColumns = src.PrintTitleColumns;
			}

			if (dest.PrintTitleRows != src.PrintTitleRows)
			{
				dest.PrintTitleRows = src.PrintTitleRows;
			}

			if (dest.RightFooter != src.RightFooter)
			{
				dest.RightFooter = src.RightFooter;
			}

			if (dest.RightHeader != src.RightHeader)
			{
				dest.RightHeader = src.RightHeader;
			}

			if (dest.RightMargin != src.RightMargin)
			{
				dest.RightMargin = src.RightMargin;
			}

			if (dest.ScaleWithDocHeaderFooter != src.ScaleWithDocHeaderFooter)
			{
				dest.ScaleWithDocHeaderFooter = src.ScaleWithDocHeaderFooter;
			}

			if (dest.TopMargin != src.TopMargin)
			{
				dest.TopMargin = src.TopMargin;
			}

			if (dest.Zoom != src.Zoom)
			{
				dest.Zoom = src.Zoom;
			}
		}

		/// <summary>
		/// Copies the Text of the six header and footer sections of one page, writing each only
		/// when it differs.
		/// </summary>
		private void CopyPage(Page src, Page dest)
		{
			if (dest.CenterFooter.Text != src.CenterFooter.Text)
			{
				dest.CenterFooter.Text = src.CenterFooter.Text;
			}

			if (dest.CenterHeader.Text != src.CenterHeader.Text)
			{
				dest.CenterHeader.Text = src.CenterHeader.Text;
			}

			if (dest.LeftFooter.Text != src.LeftFooter.Text)
			{
				dest.LeftFooter.Text = src.LeftFooter.Text;
			}

			if (dest.LeftHeader.Text != src.LeftHeader.Text)
			{
				dest.LeftHeader.Text = src.LeftHeader.Text;
			}

			if (dest.RightFooter.Text != src.RightFooter.Text)
			{
				dest.RightFooter.Text = src.RightFooter.Text;
			}

			if (dest.RightHeader.Text != src.RightHeader.Text)
			{
				dest.RightHeader.Text = src.RightHeader.Text;
			}
		}

		/// <summary>
		/// Adds a new Excel workbook, wraps it in the add-in's model and ensures it has a format
		/// sheet. When TryGetOnly finds a sheet whose name matches TalmeVioFormats
		/// case-insensitively, that sheet's cells are copied into a newly created format sheet.
		/// Connections are copied into new Connection objects. Session calculations are reloaded
		/// from the source's XML and then registered, before the sheets are deleted and the formula
		/// and writeback options are copied.
		/// </summary>
		private Excel.Model.Workbook CreateDestinationWorkbook(Excel.Model.Workbook srcwb)
		{
			// create the destination workbook
			var destwb = (Excel.Model.Workbook)WorkbookSet.GetWorkbook(WorkbookSet.Application.Workbooks.Add());

			// Ensure that the new workbook doesn't contain CSM info.
			WorkbookSet.EnsureFormatSheetExists(destwb);

			// Copy the formats if required
			if (srcwb.Worksheets.TryGetOnly(s => s.Name.Equals("TalmeVioFormats", StringComparison.InvariantCultureIgnoreCase), out TalmeVio.Model.Worksheet talmevioFormats))
			{
				var wbFormats = destwb.CreateFormatSheet() as Excel.Model.Worksheet;
				((Excel.Model.Worksheet)talmevioFormats).ExcelWorksheet.Cells.Copy(wbFormats.ExcelWorksheet.Cells);
			}

			// Copy the connections
			foreach (Connection conn in srcwb.Connections)
			{
				var newconn = new Connection();
				newconn.CopyFrom(conn);
				destwb.Connections.Add(newconn);
			}

			// Copy the calculations
			using (new UnknownElementReader(destwb.ReadCustomXml))
			{
				using (var textReader = new StringReader(srcwb.SessionCalculations.Xml))
				{
					using var xmlTextReader = XmlReader.Create(textReader);
					destwb.SessionCalculations = DataEngine.LoadSessionCalculations(xmlTextReader);
				}
			}

			RegisterCalculations(destwb);

			// The Excel worksheets collection is 1-based, and the loop stops before index 1 is
			// passed, so the sheet at index Count is kept. With a Count of 3 it deletes index 2
			// and then index 1. Counting down means each deletion does not shift the indices still
			// to be visited.
			using (ExcelHideUpdate hideUpdate = new ExcelHideUpdate(WorkbookSet.Application))
			{
				// delete the default worksheet
				for (int i = destwb.ExcelWorkbook.Worksheets.Count - 1; i > 0; i--)
				{
					((Microsoft.Office.Interop.Excel.Worksheet)destwb.ExcelWorkbook.Worksheets[i]).Delete();
				}
			}

			// Copy the workbook setup information.
			using (var unknownElementReader = new UnknownElementReader(destwb.ReadCustomXml))
			{
				// Formula and writeback options are copied as XML, read within an
				// UnknownElementReader scope over the destination's ReadCustomXml.
				destwb.FormulaOptions.Xml = srcwb.FormulaOptions.Xml;
				destwb.WritebackOptions.Xml = srcwb.WritebackOptions.Xml;
			}

			return destwb;
		}

		/// <summary>
		/// Returns null for a null range, and returns a range on any other sheet unchanged. A range
		/// on the source sheet becomes the cell at the same address on the destination sheet, so B3
		/// on the source sheet maps to B3 on the destination sheet.
		/// </summary>
		private TalmeVio.Model.Range MoveExcelRange(TalmeVio.Model.Range range, Excel.Model.Worksheet destsheet, Excel.Model.Worksheet srcsheet)
		{
			if (range == null)
			{
				return null;
			}

			if (srcsheet != range.Worksheet)
			{
				return range;
			}

			return destsheet.Cells[range.GetAddress(true, true, false)];
		}
	}
}
