using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using ExcelModel = TalmeVio.Excel.Model;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The grid, table and query generator commands of the ribbon and cell menus (Menu.5.cs) that act on the object
	/// under the active cell.
	/// </summary>
	public partial class Core
	{
		internal void UndoGrid()
		{
			UndoOrRedoGrid(true);
		}

		internal void RedoGrid()
		{
			UndoOrRedoGrid(false);
		}

		/// <summary>Steps the active grid's undo stack (the one the ribbon's can-undo state reads) and redraws the grid.</summary>
		private void UndoOrRedoGrid(bool undo)
		{
			var wb = WorkbookSet.GetWorkbook();
			Grid grid = WorkbookSet.GetGrid(WorkbookSet.ActiveCell);
			if (grid == null)
				return;

			UndoableController ctrl = UndoableGridControllerCollection.Instance[WorkbookSet.DataEngine, wb, grid];
			if (undo)
				ctrl.Undo();
			else
				ctrl.Redo();

			wb.RefreshGrid(grid);
			RefreshRequiredReports(wb);
			Menus.UpdateRibbon(true);
		}

		/// <summary>
		/// Queues the grid for the next refresh of required reports: only its numbers when updateNumbersOnly, else in full.
		/// The dimension names the axis whose label asked for the refresh; the queued refresh redraws every axis.
		/// </summary>
		private void RefreshGrid(TalmeVio.Model.Worksheet sheet, Grid grid, TalmeVio.Data.ReportDefinition.Dimension dimension = null, bool updateNumbersOnly = false)
		{
			var wb = sheet.Workbook;
			wb.RefreshGrid(grid);
			wb.GridRefreshModes[grid] = updateNumbersOnly ? Grid.RefreshMode.UpdateNumbers : Grid.RefreshMode.ReplaceAll;
		}

		/// <summary>As RefreshGrid, but the queued refresh keeps the grid's pager selections when it redraws in full.</summary>
		private void RefreshGridMaintainingPagers(TalmeVio.Model.Worksheet sheet, Grid grid, bool updateNumbersOnly)
		{
			RefreshGrid(sheet, grid, null, updateNumbersOnly);
			if (!updateNumbersOnly)
				sheet.Workbook.GridRefreshModes[grid] = Grid.RefreshMode.MaintainPagers;
		}

		/// <summary>Deletes the grid under the active cell (clear) or leaves its cells as plain values.</summary>
		internal void DeleteGrid(bool clear)
		{
			var wb = WorkbookSet.GetWorkbook();
			Grid grid = WorkbookSet.GetGrid(WorkbookSet.ActiveCell);
			if (grid == null)
				return;

			if (DeleteGrid(clear, grid, (Worksheet)wb.GetSheetForGrid(grid), wb) == true)
				Menus.UpdateRibbon(true);
		}

		/// <summary>
		/// Asks first; on Yes, clears the grid's cells when clear is set, takes the grid off its sheet and drops its
		/// refresh formula. Returns false when the user says no.
		/// </summary>
		internal bool? DeleteGrid(bool clear, Grid grid, Worksheet sheet, Workbook wb)
		{
			if (MessageBox.Show(TextResources.GetString(clear ? "deleteGridCheck" : "convertGridToValuesCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return false;

			RemoveGrid(wb, sheet, grid, clear);
			return true;
		}

		private void RemoveGrid(Workbook wb, Worksheet sheet, Grid grid, bool clear)
		{
			using (new ExcelHideUpdate(Application))
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				if (clear)
					GetGridSerialiser(WorkbookSet.DataEngine, wb, sheet, grid, Grid.RefreshMode.ReplaceAll).ClearGrid();

				sheet.Grids.Remove(grid);
				wb.ClearRefreshFormula("grid", grid);
			}
		}

		/// <summary>Leaves every grid of the workbook as plain values, after one question.</summary>
		internal void ConvertAllGridsToValues()
		{
			if (MessageBox.Show(TextResources.GetString("convertGridToValuesCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;

			var wb = WorkbookSet.GetWorkbook();
			foreach (Worksheet sheet in wb.Worksheets)
			{
				foreach (Grid grid in sheet.Grids.ToList())
					RemoveGrid(wb, sheet, grid, false);
			}
			Menus.UpdateRibbon(true);
		}

		/// <summary>Copies the active grid to the same cell of every other worksheet of the workbook.</summary>
		internal void PropagateGrid()
		{
			Grid grid = GetActiveGrid(WorkbookSet.ActiveCell);
			if (grid == null)
				return;

			var wb = WorkbookSet.GetWorkbook();
			var source = WorkbookSet.ActiveSheet;
			using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
			{
				foreach (Worksheet sheet in wb.Worksheets)
				{
					if (sheet == source)
						continue;
					CopyGrid(grid, (ExcelModel.Range)sheet.Cells[grid.Position.Y, grid.Position.X], false);
				}
			}
			RefreshRequiredReports(wb);
		}

		/// <summary>Refreshes the table under the active cell, fetching again past the cache.</summary>
		internal void TableRefreshWithOverride()
		{
			using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
			{
				RefreshSelectedTable();
			}
		}

		internal void RefreshSelectedTable()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			RefreshTable(cell.Worksheet, tbl);
			RefreshRequiredReports();
		}

		/// <summary>Refreshes the table at the named range of the active sheet (the XL3RefreshTable command), as RefreshGrid(string) does for grids.</summary>
		internal void RefreshTable(string table)
		{
			try
			{
				if (WorkbookSet.ActiveSheet == null) return;

				var rng = (ExcelModel.Range)WorkbookSet.ActiveSheet.EvaluateRange(table);
				if (rng != null && rng.Worksheet.TryGetTable(rng.Location, out Table tbl))
				{
					RefreshTable(rng.Worksheet, tbl);
					RefreshRequiredReports();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		/// <summary>Marks the table for the next refresh of required reports.</summary>
		internal void RefreshTable(TalmeVio.Model.Worksheet sheet, Table tbl)
		{
			sheet.Workbook.RefreshTable(tbl);
		}

		private void RefreshTable(TalmeVio.Model.Workbook wb, Table tbl)
		{
			wb.RefreshTable(tbl);
		}

		/// <summary>Refreshes the given query generator, or the one under the active cell when null.</summary>
		internal void RefreshQueryGenerator(QueryGenerator gen)
		{
			gen = gen ?? ActiveQueryGenerator();
			if (gen != null)
				RefreshQueryGenerator(WorkbookSet.GetWorkbook(), gen);
		}

		private void RefreshQueryGenerator(Workbook wb, QueryGenerator gen)
		{
			wb.RefreshQueryGenerator(gen);
			RefreshRequiredReports(wb);
		}

		/// <summary>Deletes the given query generator (or the one under the active cell) and clears its cells, after asking.</summary>
		internal void QueryGeneratorDelete(QueryGenerator gen)
		{
			gen = gen ?? ActiveQueryGenerator();
			if (gen == null)
				return;

			if (MessageBox.Show(TextResources.GetString("deleteQueryGeneratorCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;

			DeleteQueryGenerator(WorkbookSet.GetWorkbook(), gen);
			Menus.UpdateRibbon(true);
		}

		/// <summary>Opens the grid editor on the grid under the active cell and redraws it when the editor is confirmed.</summary>
		internal void EditGrid()
		{
			Grid grid = GetActiveGrid(WorkbookSet.ActiveCell);
			if (grid != null && FormExtensions.ShowDialog<IGridEditor, IVueGridEditor>(UseVueUI, f => f.Grid = grid).GetValueOrDefault())
				RefreshEditedGrid(grid);
		}

		/// <summary>
		/// Adds a grid linked to the one under the cell: the linked-grid editor copies the grid beside or below it and links
		/// their members; both grids are then redrawn.
		/// </summary>
		internal void AddLinkedGrid(ExcelModel.Range cell)
		{
			Grid grid = GetActiveGrid(cell);
			Grid newGrid = null;
			if (grid == null || !FormExtensions.ShowDialog<IAddLinkedGrid>(f => f.Grid = grid, f => newGrid = f.NewGrid).GetValueOrDefault() || newGrid == null)
				return;

			var wb = WorkbookSet.GetWorkbook();
			wb.RefreshGrid(grid);
			wb.RefreshGrid(newGrid);
			RefreshRequiredReports(wb);
			Menus.UpdateRibbon(true);
		}

		/// <summary>Opens the grid properties on the grid under the active cell and redraws it when they are confirmed.</summary>
		internal void GridProperties()
		{
			Grid grid = GetActiveGrid(WorkbookSet.ActiveCell);
			if (grid != null && FormExtensions.ShowDialog<IGridProperties>(f => f.SetContext(grid, new string[,] { })).GetValueOrDefault())
				RefreshEditedGrid(grid);
		}

		private void RefreshEditedGrid(Grid grid)
		{
			var wb = WorkbookSet.GetWorkbook();
			wb.RefreshGrid(grid);
			RefreshRequiredReports(wb);
			Menus.UpdateRibbon(true);
		}

		/// <summary>Opens the table designer on the table under the active cell and redraws it when the designer is confirmed.</summary>
		internal void TableEdit()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			if (FormExtensions.ShowDialog<ITabularReportDesigner, IVueTabularReportDesigner>(UseVueUI, f => f.SetContext(WorkbookSet, tbl, tbl.Report?.Connection)).GetValueOrDefault())
			{
				RefreshTable(cell.Worksheet, tbl);
				RefreshRequiredReports();
				Menus.UpdateRibbon(true);
			}
		}

		/// <summary>Copies the table under the active cell to a cell the user picks, as CopyGrid does for grids.</summary>
		internal void CopyTable()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			using (ExcelSafeLocale.BeginSafeLocale())
			{
				var dest = TalmeVio.Excel.UserInterface.ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, null, null, TextResources.GetString("gridPickCopyDest"), true, true);
				if (!CheckGridInsertLocation(dest))
					return;

				var copy = tbl.Clone(WorkbookSet.DataEngine, dest.Worksheet.Workbook);
				copy.Guid = Guid.NewGuid();
				copy.Location = dest;
				dest.Worksheet.Tables.Add(copy);
				RefreshTable(dest.Worksheet, copy);
				RefreshRequiredReports();
				dest.Worksheet.Activate();
			}
		}

		/// <summary>Edits the parameters of the query behind the table under the active cell and refreshes the table when confirmed.</summary>
		internal void TableEditParameters()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl) || tbl.Query == null)
				return;

			if (FormExtensions.ShowDialog<IQueryParameterEditor>(f => f.Query = tbl.Query).GetValueOrDefault())
				RefreshSelectedTable();
		}

		/// <summary>Pivots the table on the header column under the active cell, or undoes the pivot when it is on.</summary>
		internal void TableTogglePivot()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			var col = tbl.GetColumn(cell.Location);
			new TableController(WorkbookSet.DataEngine, tbl).Pivot(!tbl.PivotInfo.Enabled, col.Index, col.FieldName);
			RefreshSelectedTable();
		}

		/// <summary>Adds a calculated column beside the table column under the active cell, once the calculation editor is confirmed.</summary>
		internal void TableAddColumn()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			var calc = new Table.ClientCalculation { LinkedColumn = tbl.GetColumn(cell.Location).FieldName };
			if (FormExtensions.ShowDialog<ITableCalculationEditor>(f => f.Init(WorkbookSet, tbl, calc)).GetValueOrDefault())
			{
				tbl.ClientCalculations.Add(calc);
				RefreshSelectedTable();
			}
		}

		/// <summary>Edits the calculated column under the active cell.</summary>
		internal void TableEditColumn()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl) || !tbl.TryGetCalculation(cell.Location, out Table.ClientCalculation calc))
				return;

			if (FormExtensions.ShowDialog<ITableCalculationEditor>(f => f.Init(WorkbookSet, tbl, calc)).GetValueOrDefault())
				RefreshSelectedTable();
		}

		/// <summary>Edits the table's calculation behind the given calculated column (found by the calculation's Guid).</summary>
		internal void TableEditColumn(Table tbl, Table.CalculatedRowsetColumn column)
		{
			var calc = tbl.ClientCalculations.FirstOrDefault(c => c.Guid == column.CalculationGuid);
			if (calc != null && FormExtensions.ShowDialog<ITableCalculationEditor>(f => f.Init(WorkbookSet, tbl, calc)).GetValueOrDefault())
				RefreshSelectedTable();
		}

		/// <summary>Edits the XL3QueryTableSetSQL formula in the active cell in the query table form, whose OK writes the formula back.</summary>
		internal void ShowEditQueryTable()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null)
				return;

			using (var form = new TalmeVio.Excel.UserInterface.Forms.QueryTableForm(WorkbookSet, cell))
				form.ShowDialog();
		}

		/// <summary>Removes the calculated column under the active cell.</summary>
		internal void TableRemoveColumn()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl) || !tbl.TryGetCalculation(cell.Location, out Table.ClientCalculation calc))
				return;

			tbl.ClientCalculations.Remove(calc);
			RefreshSelectedTable();
		}

		/// <summary>Opens the table properties on the table under the active cell and redraws it when they are confirmed.</summary>
		internal void TableProperties()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetTable(cell.Location, out Table tbl))
				return;

			if (FormExtensions.ShowDialog<ITableProperties>(f => f.SetContext(tbl)).GetValueOrDefault())
			{
				RefreshTable(cell.Worksheet, tbl);
				RefreshRequiredReports();
			}
		}

		/// <summary>Edits the query of the given query generator (or the one under the active cell) and refreshes it when confirmed.</summary>
		internal void EditQueryGenerator(QueryGenerator gen)
		{
			gen = gen ?? ActiveQueryGenerator();
			if (gen == null)
				return;

			if (FormExtensions.ShowDialog<IQueryEditor>(f =>
			{
				f.Connection = gen.Report?.Connection;
				f.TableGuid = gen.Guid;
				f.Query = gen.Query;
			}, f => gen.Query = f.Query).GetValueOrDefault())
			{
				RefreshQueryGenerator(WorkbookSet.GetWorkbook(), gen);
			}
		}

		/// <summary>Opens the properties of the given query generator (or the one under the active cell) and refreshes it when they are confirmed.</summary>
		internal void EditQueryGeneratorProperties(QueryGenerator gen)
		{
			gen = gen ?? ActiveQueryGenerator();
			if (gen != null && FormExtensions.ShowDialog<IQueryGeneratorPropertiesEditor>(f => f.QueryGenerator = gen).GetValueOrDefault())
				RefreshQueryGenerator(WorkbookSet.GetWorkbook(), gen);
		}

		/// <summary>Inserts a lookup formula at the active cell; the lookup dialog starts from the cell's grid or the first connection.</summary>
		internal void ShowInsertLookup()
		{
			if ((TalmeVio.Model.Range)WorkbookSet.ActiveCell != null && CheckHasConnection(false) != null)
				InsertOrEditLookup();
		}

		/// <summary>Clears the query generator's cells, takes it off the sheet that holds it and drops its refresh formula (no question asked).</summary>
		private void DeleteQueryGenerator(Workbook wb, QueryGenerator gen)
		{
			using (new ExcelHideUpdate(Application))
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				foreach (TalmeVio.Model.Worksheet sheet in wb.Worksheets)
				{
					if (!sheet.QueryGenerators.Contains(gen))
						continue;
					QueryGeneratorSerialiser.Clear(gen, sheet);
					sheet.QueryGenerators.Remove(gen);
					wb.ClearRefreshFormula("querygenerator", gen);
					break;
				}
			}
		}

		/// <summary>
		/// Reads the connection and the hierarchy/member pairs of the XL3Lookup (or XL3LookupRW, XL3LookupLegacy) formula in the
		/// cell. Quoted arguments become text, cell references become range variables that follow the cell. False when the
		/// formula is no lookup or its connection is not in the workbook.
		/// </summary>
		private bool GetFormulaSlice(TalmeVio.Model.Range cell, string formula, out TalmeVio.Data.Connection connection, out Dictionary<IVariable<string>, IVariable<string>> slice, out bool isWriteable)
		{
			connection = null;
			slice = null;
			isWriteable = formula != null && formula.IndexOf("XL3LookupRW", StringComparison.OrdinalIgnoreCase) >= 0;

			var book = cell.Worksheet.Workbook;
			if (string.IsNullOrEmpty(formula) || !book.ArgumentSniffer.EvaluateXL3LookupOrRWArguments(cell, out int connectionId, out string[] hierarchies, out string[] members))
				return false;

			connection = book.Connections[connectionId];
			if (connection == null)
				return false;

			string function = isWriteable ? "XL3LookupRW" : formula.IndexOf("XL3LookupLegacy", StringComparison.OrdinalIgnoreCase) >= 0 ? "XL3LookupLegacy" : "XL3Lookup";
			string[] args = new SpreadsheetCommon(CultureInfo.CurrentCulture).ParseFormulaArguments(formula, function);

			slice = new Dictionary<IVariable<string>, IVariable<string>>();
			for (int i = 0; i < hierarchies.Length && 2 + 2 * i < args.Length; i++)
			{
				slice.Add(FormulaSerialiser.GetFormulaStringVariable(cell.Worksheet, args[1 + 2 * i], hierarchies[i]),
				          FormulaSerialiser.GetFormulaStringVariable(cell.Worksheet, args[2 + 2 * i], members[i]));
			}
			return true;
		}

		private bool GetFormulaSlice(TalmeVio.Model.Range cell, string formula, out TalmeVio.Data.Connection connection, out Dictionary<IVariable<string>, IVariable<string>> slice)
		{
			return GetFormulaSlice(cell, formula, out connection, out slice, out _);
		}

		/// <summary>For a workbook opened with the run-queries option: once its definitions are read, every grid and table is refreshed.</summary>
		private void Workbook_AfterReadXml(Workbook book)
		{
			foreach (TalmeVio.Model.Worksheet sheet in book.Worksheets)
			{
				foreach (Grid grid in sheet.Grids)
					book.RefreshGrid(grid);
				foreach (Table tbl in sheet.Tables)
					book.RefreshTable(tbl);
			}
			RefreshRequiredReports(book);
		}

		private QueryGenerator ActiveQueryGenerator()
		{
			var cell = WorkbookSet.ActiveCell;
			if (cell == null || !cell.Worksheet.TryGetQueryGenerator(cell.Location, out QueryGenerator gen))
				return null;
			return gen;
		}

		/// <summary>Puts a query generator at the active cell once its query is written in the query editor, and runs it.</summary>
		internal void AddQueryGenerator()
		{
			var cell = WorkbookSet.ActiveCell;
			var conn = cell == null ? null : CheckHasConnection(false);
			if (conn == null)
				return;

			var gen = new QueryGenerator { Guid = Guid.NewGuid(), Location = cell };
			if (FormExtensions.ShowDialog<IQueryEditor>(f =>
			{
				f.Connection = conn;
				f.TableGuid = gen.Guid;
			}, f => gen.Query = f.Query).GetValueOrDefault() && gen.Query != null)
			{
				cell.Worksheet.QueryGenerators.Add(gen);
				RefreshQueryGenerator(WorkbookSet.GetWorkbook(), gen);
				Menus.UpdateRibbon(true);
			}
		}

		/// <summary>Puts a pager on the active sheet once the pager editor is confirmed (on a dashboard sheet through the dashboard helper).</summary>
		internal void InsertPager()
		{
			InsertPager(new Pager { Guid = Guid.NewGuid() });
		}

		private void InsertPager(Pager pager)
		{
			var wb = WorkbookSet.GetWorkbook();
			var sheet = WorkbookSet.GetWorksheet();
			if (wb == null || sheet == null)
				return;

			if (!FormExtensions.ShowDialog<IPagerEditor>(f => f.SetContext(WorkbookSet, wb, pager), f => pager = f.Pager ?? pager).GetValueOrDefault())
				return;

			sheet.Pagers.Add(pager);
			if (sheet.IsDashboard)
				ExcelDashboardHelper.Insert(pager, sheet);
			else
				AddPagerControl(wb, sheet, pager).RefreshPager();
		}
	}
}
