using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Xml.Serialization;
using ExcelModel = TalmeVio.Excel.Model;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The ribbon and cell menu commands of Menu.5.cs on placeholders, grid formats, formula reports, table pagers and
	/// charts, and the web repository.
	/// </summary>
	public partial class Core
	{
		#region Placeholders

		/// <summary>
		/// Adds a placeholder (a client calculation) after the member under the cell. A null caption opens the calculation
		/// editor; a given caption (the blank column's spaces) is used as it is.
		/// </summary>
		internal void AddPlaceHolder(ExcelModel.Range cell, string caption)
		{
			if (!GetGridMember(cell, out Grid grid, out _, out _, out MemberInfo member))
				return;

			var calc = new ClientCalculatedMember(new List<string> { member.UniqueName }, Guid.NewGuid().ToString(), caption ?? "");
			if (caption == null && FormExtensions.ShowDialog<IGridCalculationEditor>(f => f.Init(calc, grid, WorkbookSet)) != true)
				return;

			grid.Report.ClientCalculatedMembers.Add(calc);
			RefreshEditedGrid(grid);
		}

		/// <summary>Adds the Pareto members (running total and share) after the member under the cell.</summary>
		internal void AddParetoCalculations(ExcelModel.Range cell)
		{
			if (!GetGridMember(cell, out Grid grid, out _, out _, out MemberInfo member))
				return;

			grid.Report.ClientCalculatedMembers.Add(new ClientParetoMember(new List<string> { member.UniqueName }, Guid.NewGuid().ToString(), "Pareto"));
			RefreshEditedGrid(grid);
		}

		/// <summary>Opens the calculation editor on the placeholder under the active cell.</summary>
		internal void EditPlaceHolder()
		{
			if (TryGetActivePlaceHolder(out Grid grid, out ClientCalculatedMember calc)
				&& FormExtensions.ShowDialog<IGridCalculationEditor>(f => f.Init(calc, grid, WorkbookSet)) == true)
				RefreshEditedGrid(grid);
		}

		/// <summary>Removes the placeholder under the active cell from its grid.</summary>
		internal void DeletePlaceHolder()
		{
			if (!TryGetActivePlaceHolder(out Grid grid, out ClientCalculatedMember calc))
				return;

			grid.Report.ClientCalculatedMembers.Remove(calc);
			RefreshEditedGrid(grid);
		}

		private bool TryGetActivePlaceHolder(out Grid grid, out ClientCalculatedMember calc)
		{
			calc = null;
			if (!GetGridMember(WorkbookSet.ActiveCell, out grid, out _, out _, out MemberInfo member) || grid == null)
				return false;

			calc = grid.Report.ClientCalculatedMembers.OfType<ClientCalculatedMember>().FirstOrDefault(c => c.UniqueName == member.UniqueName);
			return calc != null;
		}

		#endregion

		#region Grid formats

		/// <summary>
		/// Takes the format the user picks in Excel's format dialog into the workbook's grid formats: for a grid section
		/// (section names a GridFormatType), for the member or the level under the cell, or for the whole grid; the
		/// conditional variant takes the conditional formats instead. The grid is then redrawn.
		/// </summary>
		internal void ApplyFormat(bool member, bool level, bool wholeGrid, bool subSection, string section, bool conditional)
		{
			var cell = WorkbookSet.ActiveCell;
			Grid grid = GetActiveGrid(cell);
			if (grid == null)
				return;

			if (!(conditional ? ExcelUserInterfaces.ShowConditionalFormatCellDialog(WorkbookSet) : ExcelUserInterfaces.ShowFormatCellDialog(WorkbookSet)))
				return;

			var wb = WorkbookSet.GetWorkbook();
			var format = CellFormat.Get(cell);
			if (!string.IsNullOrEmpty(section) && System.Enum.TryParse(section, out GridFormatType type))
			{
				wb.GridFormats.SetCellFormat(type, format);
			}
			else
			{
				var hierarchies = new List<string>();
				var members = new List<string>();
				if (wholeGrid)
				{
					hierarchies.Add("*");
					members.Add("*");
				}
				else if ((member || level) && GetDimensionMember(cell, out _, out Dimension dim, out MemberInfo mem))
				{
					hierarchies.Add(dim.UniqueName);
					members.Add(level ? mem.LevelName : mem.UniqueName);
				}
				else
				{
					return;
				}

				var highlight = wb.GridFormats.AddSliceHighlight(wholeGrid ? grid.Title : "", hierarchies, members, wholeGrid ? null : format, wholeGrid ? format : null, false);
				if (conditional)
					SerialiserBase.FormatRangeConditionalFormat(highlight.DataFormatRange, cell, true);
			}

			RefreshGrid(cell.Worksheet, grid, false);
			RefreshRequiredReports(wb);
		}

		/// <summary>Formats the one data cell under the active cell: a slice highlight on every member of its tuple.</summary>
		internal void ApplySingleCellFormat()
		{
			var cell = WorkbookSet.ActiveCell;
			if (!GetDataSlice(cell, out Grid grid, out List<MemberInfo> members, out List<string> hierarchies, new List<string>(), new List<string>(), true)
				|| !ExcelUserInterfaces.ShowFormatCellDialog(WorkbookSet))
				return;

			var wb = WorkbookSet.GetWorkbook();
			wb.GridFormats.AddSliceHighlight(grid.Title, hierarchies, members.Select(m => m.UniqueName).ToList(), null, CellFormat.Get(cell), false);
			RefreshGrid(cell.Worksheet, grid, false);
			RefreshRequiredReports(wb);
		}

		#endregion

		#region Convert grids

		/// <summary>Replaces the grid under the active cell by lookup formulae (flex formulae when flex is set).</summary>
		internal void ConvertGridToFormula(bool flex)
		{
			ConvertGridToFormula(flex, false);
		}

		/// <summary>Replaces the grid under the active cell by TM1 DBRW formulae.</summary>
		internal void ConvertGridToFormulaDBRW()
		{
			ConvertGridToFormula(false, true);
		}

		private Grid ConvertGridToFormula(bool flex, bool dbrw)
		{
			Grid grid = GetActiveGrid(WorkbookSet.ActiveCell);
			if (grid == null)
				return null;

			var wb = WorkbookSet.GetWorkbook();
			var sheet = (Worksheet)wb.GetSheetForGrid(grid);
			var serialiser = dbrw
				? new TalmeVio.View.TM1.FormulaReportSerialiser(WorkbookSet.DataEngine, wb, sheet, grid)
				: FormulaReportSerialiser.Create(WorkbookSet.DataEngine, wb, sheet, grid);
			serialiser.FlexReport = flex;

			using (new ExcelHideUpdate(Application))
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				RemoveGrid(wb, sheet, grid, true);
				serialiser.Serialise();
			}

			RefreshRequiredReports(wb);
			Menus.UpdateRibbon(true);
			return grid;
		}

		/// <summary>
		/// Replaces the grid under the active cell by a freestyle report on the same connection: the grid becomes lookup
		/// formulae, which the freestyle report then takes over. Asks first when ask is set.
		/// </summary>
		internal void ConvertGridToFreestyleReport(bool ask)
		{
			Grid grid = GetActiveGrid(WorkbookSet.ActiveCell);
			if (grid == null)
				return;
			if (ask && MessageBox.Show(TextResources.GetString("convertGridToFreestyleCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;

			var sheet = WorkbookSet.GetWorkbook().GetSheetForGrid(grid);
			TalmeVio.Model.Range origin = sheet.Cells[grid.Position.Y, grid.Position.X];
			var conn = grid.Report.Connection;
			if (ConvertGridToFormula(false, false) != null)
				FreestyleRefresh(true, false, origin, conn: conn);
		}

		#endregion

		#region Formula reports

		/// <summary>Builds a grid from the lookup formula in the active cell (its slice becomes the filters) where the user picks.</summary>
		internal void InsertFormulaReport()
		{
			if (!TryGetLookupFormulaReport(out Workbook book, out Grid grid, out string[] hierarchies, out string[] members))
				return;

			GetGridController(book, grid).SetupReportFromLookupFormula(hierarchies, book.QueryEngine.ConvertFormulaWithMembers(grid.Report.Connection, members));
			var dest = ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, null, null, TextResources.GetString("gridPickInsertDest"), true, true);
			if (!CheckGridInsertLocation(dest))
				return;

			WorkbookSet.AddGrid(dest, grid);
			RefreshRequiredReports(book);
			Menus.UpdateRibbon(true);
		}

		/// <summary>Breaks the lookup formula in the active cell out by the hierarchy picked in the breakout form, as a new grid.</summary>
		internal void BreakoutFormula()
		{
			if (!TryGetLookupFormulaReport(out Workbook book, out Grid grid, out string[] hierarchies, out string[] members))
				return;

			TalmeVio.ViewModel.ViewModels.BreakoutViewModel breakout = null;
			var defaultDest = GetDefaultInsertRange(WorkbookSet.GetWorksheet(), WorkbookSet.ActiveCell);
			if (FormExtensions.ShowDialog<IBreakoutForm>(f => f.Init(defaultDest, grid.Report.Connection, null), r => breakout = r.ViewModel) != true)
				return;

			var def = breakout.Breakout;
			var selections = new MemberSelectionCollection("memberselections") { breakout.BreakoutSelection.SelectedItem.Selection };
			GetGridController(book, grid).BreakoutReport(def.HierarchyUniqueName, selections, def.DoTop, def.ExcludeZero, def.Count, hierarchies, members);
			WorkbookSet.AddGrid(book.GetRange(breakout.Destination.Range.Worksheet.Name, breakout.Destination.Range.Column, breakout.Destination.Range.Row), grid);
			RefreshRequiredReports(book);
			Menus.UpdateRibbon(true);
		}

		/// <summary>Copies the formula of the active cell to the same cell of every other worksheet of the workbook.</summary>
		internal void PropagateFormula()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.HasFormula)
				return;

			var wb = WorkbookSet.GetWorkbook();
			using (new ExcelHideUpdate(Application))
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				foreach (Worksheet sheet in wb.Worksheets)
				{
					if (sheet != cell.Worksheet && !sheet.IsDashboard)
						sheet.Cells[cell.Row, cell.Column].Formula = cell.Formula;
				}
			}
		}

		/// <summary>A new grid on the connection of the lookup formula in the active cell, with the formula's hierarchies and members.</summary>
		private bool TryGetLookupFormulaReport(out Workbook book, out Grid grid, out string[] hierarchies, out string[] members)
		{
			book = WorkbookSet.GetWorkbook();
			grid = null;
			hierarchies = members = null;
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !book.ArgumentSniffer.EvaluateXL3LookupOrRWArguments(cell, out int connectionId, out hierarchies, out members))
				return false;

			var conn = book.Connections[connectionId];
			if (conn == null)
				return false;

			grid = new Grid { Report = WorkbookSet.DataEngine.BuildReport(conn, false) };
			return true;
		}

		#endregion

		#region Tables and workbook objects

		/// <summary>Puts a pager on the table under the active cell once the pager editor is confirmed.</summary>
		internal void TableAddPager()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell != null && cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				InsertPager(new Pager { Guid = Guid.NewGuid(), ReportGuid = tbl.Guid });
		}

		/// <summary>Adds a chart of the table under the active cell: the default chart when auto, else the one the chart editor gives.</summary>
		internal void TableAddChart(bool auto)
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			var chart = new TableChart();
			if (!auto && FormExtensions.ShowDialog<ITableChartEditor>(f => f.Chart = chart, f => chart = f.Chart) != true)
				return;

			tbl.Charts.Add(chart);
			RefreshSelectedTable();
		}

		/// <summary>Takes every grid, table and query generator of the workbook off its sheet and clears its cells, after one question.</summary>
		internal void DeleteConnectedObjects()
		{
			if (MessageBox.Show(TextResources.GetString("deleteConnectedObjectsCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;

			var wb = WorkbookSet.GetWorkbook();
			using (new ExcelHideUpdate(Application))
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				foreach (Worksheet sheet in wb.Worksheets)
				{
					foreach (Grid grid in sheet.Grids.ToList())
						RemoveGrid(wb, sheet, grid, true);
					foreach (Table tbl in sheet.Tables.ToList())
					{
						GetTableSerialiser(WorkbookSet, wb, tbl).ClearTable();
						sheet.Tables.Remove(tbl);
						wb.ClearRefreshFormula("table", tbl);
					}
					foreach (QueryGenerator gen in sheet.QueryGenerators.ToList())
						DeleteQueryGenerator(wb, gen);
				}
			}
			Menus.UpdateRibbon(true);
		}

		/// <summary>A copy of the table at the destination cell, added to its sheet (its linked ranges moved there when moveRanges). No show-less or export options are kept on a table here, so the two include flags leave nothing out.</summary>
		private Table CopyTable(Table tbl, ExcelModel.Range dest, bool moveRanges, bool doIncludeShowLessOption = true, bool doIncludeExportOptions = true)
		{
			var copy = tbl.Clone(WorkbookSet.DataEngine, dest.Worksheet.Workbook);
			copy.Guid = Guid.NewGuid();
			copy.Location = dest;
			if (moveRanges)
				copy.CheckRangeMove();
			dest.Worksheet.Tables.Add(copy);
			return copy;
		}

		/// <summary>A copy of the query generator at the destination cell, added to its sheet (its linked ranges on the source sheet moved to the destination sheet when moveRanges).</summary>
		private QueryGenerator CopyQueryGenerator(QueryGenerator gen, ExcelModel.Range dest, bool moveRanges, bool doIncludeExportOptions = true)
		{
			var copy = gen.Clone(WorkbookSet.DataEngine, dest.Worksheet.Workbook);
			copy.Guid = Guid.NewGuid();
			copy.Location = dest;
			if (moveRanges)
				copy.Query.UpdateDrivingRanges(gen.Location.Worksheet, dest.Worksheet);
			dest.Worksheet.QueryGenerators.Add(copy);
			return copy;
		}

		#endregion

		#region Web repository

		/// <summary>Inserts a grid picked from the web repository at the active cell.</summary>
		internal void ShowWebFavourites()
		{
			var wb = WorkbookSet.GetWorkbook();
			var dest = WorkbookSet.ActiveCell;
			if (!CheckGridInsertLocation(dest))
				return;

			string xml = null;
			if (FormExtensions.ShowDialog<IRepositoryBrowser>(f => f.ItemTypes = RepositoryItemTypes.Grid, f => xml = f.Xml) != true || string.IsNullOrEmpty(xml))
				return;

			var fav = new PublishedGrid();
			using (new UnknownElementReader(wb.ReadCustomXml))
			{
				fav.Xml = xml;
			}
			InsertFavourite(wb, dest, fav);
		}

		/// <summary>Opens in Excel a template workbook picked from the web repository (its files are saved to a temporary folder).</summary>
		internal void OpenWebTemplate()
		{
			string path = null;
			if (FormExtensions.ShowDialog<IRepositoryBrowser>(f => f.ItemTypes = RepositoryItemTypes.Template, f => path = f.SelectedItem?.Path) != true || path == null)
				return;

			string folder = SaveRepositoryFiles(path, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			var book = folder == null ? null : Directory.GetFiles(folder, "*.xls*").FirstOrDefault();
			if (book != null)
				Application.Workbooks.Open(book);
		}

		/// <summary>Saves the files of a report picked from the web repository into a folder the user picks.</summary>
		internal void ExportRepositoryItems()
		{
			string path = null;
			if (FormExtensions.ShowDialog<IRepositoryBrowser>(f => f.ItemTypes = RepositoryItemTypes.Report, f => path = f.SelectedItem?.Path) != true || path == null)
				return;

			using (var dialog = new FolderBrowserDialog())
			{
				if (dialog.ShowDialog() == DialogResult.OK)
					SaveRepositoryFiles(path, dialog.SelectedPath);
			}
		}

		/// <summary>Imports the files of a folder the user picks as a report (named as the folder) into a repository folder the user picks.</summary>
		internal void ImportRepositoryItems()
		{
			string source;
			using (var dialog = new FolderBrowserDialog())
			{
				if (dialog.ShowDialog() != DialogResult.OK)
					return;
				source = dialog.SelectedPath;
			}

			string destination = null;
			if (FormExtensions.ShowDialog<IRepositoryBrowser>(f => f.FoldersOnly = true, f => destination = f.SelectedItem?.Path) != true || destination == null)
				return;

			var files = Directory.GetFiles(source).ToDictionary(Path.GetFileName, File.ReadAllBytes);
			using (var client = TalmeVio.Excel.UserInterface.WebServiceClient.GetRepositoryClient(WorkbookSet.UserSettings.WebServerAddress))
			{
				if (!client.ImportReportFiles(destination, Path.GetFileName(source), files))
					MessageBox.Show(TextResources.GetString("repositoryImportFailed"));
			}
		}

		/// <summary>Writes the files of the repository item at path into folder; returns the folder, or null when the item has no files.</summary>
		private string SaveRepositoryFiles(string path, string folder)
		{
			Dictionary<string, byte[]> files;
			using (var client = TalmeVio.Excel.UserInterface.WebServiceClient.GetRepositoryClient(WorkbookSet.UserSettings.WebServerAddress))
			{
				files = client.ExportWorkbook(path);
			}
			if (files == null || files.Count == 0)
				return null;

			Directory.CreateDirectory(folder);
			foreach (var file in files)
				File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file.Key)), file.Value);
			return folder;
		}

		#endregion
	}
}
