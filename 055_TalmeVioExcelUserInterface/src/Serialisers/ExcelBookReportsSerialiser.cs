using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel.Interfaces;
using Grid = TalmeVio.Model.Grid;
using Table = TalmeVio.Model.Table;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	/// <summary>
	/// Brings a workbook's reports up to date in Excel: the grids and tables the workbook queued for refresh
	/// (SheetObjectsToRefresh), its queued dimension slicers and viewports. Refreshing can be held (BeginRefreshSuspend,
	/// BeginRefreshSheetObjectsSuspend) and a hold can be overridden (BeginRefreshOverride); each returns an object whose
	/// disposal ends it.
	/// </summary>
	public static class ExcelBookReportsSerialiser
	{
		private static int _suspended;
		private static int _sheetObjectsSuspended;
		private static int _overridden;

		public static event EventHandler<GridEventArgs> BeforeSerialiseGrid;
		public static event EventHandler<GridEventArgs> AfterSerialiseGrid;
		public static event EventHandler<GridEventArgs> ErrorSerialiseGrid;

		/// <summary>Asked for the control of a workbook-level slicer (it lives in the slicers pane, not on a sheet).</summary>
		public static event EventHandler<EventArgsWithReturnValue<Tuple<Workbook, Guid>, IDimensionSlicer>> WorkbookSlicerRequired;

		private sealed class Hold : IDisposable
		{
			private Action _release;
			public Hold(Action take, Action release) { take(); _release = release; }
			public void Dispose() { _release?.Invoke(); _release = null; }
		}

		/// <summary>While the returned object lives, reports are not refreshed (when hold is true).</summary>
		public static IDisposable BeginRefreshSuspend(bool hold)
		{
			return hold ? new Hold(() => _suspended++, () => _suspended--) : new Hold(() => { }, null);
		}

		/// <summary>While the returned object lives, the queued grids and tables are not refreshed (when hold is true).</summary>
		public static IDisposable BeginRefreshSheetObjectsSuspend(bool hold)
		{
			return hold ? new Hold(() => _sheetObjectsSuspended++, () => _sheetObjectsSuspended--) : new Hold(() => { }, null);
		}

		/// <summary>While the returned object lives, reports refresh even when refreshing is held (when force is true).</summary>
		public static IDisposable BeginRefreshOverride(bool force)
		{
			return force ? new Hold(() => _overridden++, () => _overridden--) : new Hold(() => { }, null);
		}

		/// <summary>True when the book's reports may be refreshed now: there is a book and no hold is in force.</summary>
		public static bool CanRefreshReports(Microsoft.Office.Interop.Excel.Application application, Workbook book)
		{
			return book != null && (_overridden > 0 || _suspended == 0);
		}

		/// <summary>
		/// Refreshes the grids and tables the workbook queued, then its queued dimension slicers. The book's connections
		/// are validated first (allowUserEditInvalidConnections lets the user fix a failing one); a grid whose connection
		/// stays unavailable is left queued.
		/// </summary>
		public static void RefreshRequiredReports(WorkbookSet workbookSet, Workbook book, bool allowUserEditInvalidConnections = true)
		{
			if (!CanRefreshReports(workbookSet.Application, book))
				return;
			if (_sheetObjectsSuspended == 0 || _overridden > 0)
			{
				if (book.SheetObjectsNeedRefreshing())
					WorkbookSet.ConnectionCallbacks?.ValidateConnections(book, allowUserEditInvalidConnections, false);
				foreach (var obj in book.SheetObjectsToRefresh.ToList())
				{
					// A grid added to a sheet has its position there; its location is set when it is first drawn.
					if (obj is Grid grid && (grid.Location?.Worksheet ?? book.GetSheetForGrid(grid)) is Worksheet gridSheet)
					{
						if (grid.Report?.Connection?.Unavailable == true)
							continue;
						book.SheetObjectsToRefresh.Remove(obj);
						SerialiseGrid(workbookSet.DataEngine, grid, workbookSet, book, gridSheet, Grid.RefreshMode.ReplaceAll, LinkController.Instance, true);
					}
					else if (obj is Table table && table.Location != null)
					{
						book.SheetObjectsToRefresh.Remove(obj);
						GetTableSerialiser(workbookSet.DataEngine, book, table, workbookSet).Serialise();
					}
				}
			}
			foreach (var slicer in book.DimensionSlicersToRefresh.ToList())
			{
				var control = book.GetOleObject<IDimensionSlicer>(c => c.Slicer == slicer);
				if (control == null)
				{
					var e = new EventArgsWithReturnValue<Tuple<Workbook, Guid>, IDimensionSlicer>(Tuple.Create(book, slicer.Guid));
					WorkbookSlicerRequired?.Invoke(null, e);
					control = e.Value;
				}
				control?.RefreshSlicer();
			}
			book.ClearDimensionSlicersNeedRefreshing();
		}

		/// <summary>Redraws the viewports and paged viewports the workbook queued.</summary>
		public static void RefreshRequiredViewports(WorkbookSet workbookSet, Workbook book)
		{
			if (!CanRefreshReports(workbookSet.Application, book))
				return;
			foreach (var viewport in book.ViewportsToRefresh.ToList())
				book.GetOleObject<IViewport>(c => c.Viewport == viewport)?.RefreshView();
			book.ViewportsToRefresh.Clear();
			foreach (var paged in book.PagedViewportsToRefresh.ToList())
				book.GetOleObject<IPagedViewport>(c => c.HasViewPort(paged.Guid))?.RefreshViewport(paged.Guid);
			book.PagedViewportsToRefresh.Clear();
		}

		/// <summary>Refreshes the annotated viewports the workbook queued (no slide is created).</summary>
		public static void RefreshRequiredAnnotatedViewports(WorkbookSet workbookSet, Workbook book)
		{
			if (!CanRefreshReports(workbookSet.Application, book))
				return;
			foreach (var viewport in book.AnnotatedViewportsToRefresh.ToList())
				book.GetOleObject<IAnnotatedViewport>(c => c.Viewport == viewport)?.Refresh(false);
			book.AnnotatedViewportsToRefresh.Clear();
		}

		/// <summary>Redraws the scrollable viewports shown on the sheet.</summary>
		public static void RedrawScrollableViewports(TalmeVio.Model.Workbook book, TalmeVio.Model.Worksheet sheet)
		{
			foreach (var control in sheet.GetOleObjects<IViewport>().Where(c => c.Viewport?.Type == TalmeVio.Model.Viewport.Types.Scrollable))
				control.RefreshView();
		}

		/// <summary>
		/// Writes one grid into its sheet, raising BeforeSerialiseGrid and AfterSerialiseGrid around it, or
		/// ErrorSerialiseGrid when it fails (the error is passed on). checkForOverwrite false writes the grid over
		/// whatever cells it meets.
		/// </summary>
		public static void SerialiseGrid(DataEngine de, Grid grid, WorkbookSet workbookSet, TalmeVio.Model.Workbook book, TalmeVio.Model.Worksheet sheet, Grid.RefreshMode mode, LinkController linkController, bool checkForOverwrite)
		{
			var args = new GridEventArgs(sheet, grid);
			BeforeSerialiseGrid?.Invoke(null, args);
			bool check = ExcelGridSerialiser.CheckForGridOverwrite;
			try
			{
				ExcelGridSerialiser.CheckForGridOverwrite = check && checkForOverwrite;
				new ExcelGridSerialiser(de, workbookSet, book, sheet, grid, mode, linkController).Serialise();
			}
			catch
			{
				ErrorSerialiseGrid?.Invoke(null, args);
				throw;
			}
			finally
			{
				ExcelGridSerialiser.CheckForGridOverwrite = check;
			}
			AfterSerialiseGrid?.Invoke(null, args);
		}

		/// <summary>The Excel serialiser that suits the table's query.</summary>
		public static TableSerialiser GetTableSerialiser(DataEngine de, TalmeVio.Model.Workbook book, Table table, WorkbookSet workbookSet)
		{
			return ExcelTableSerialiserCommon.CreateExcelTableSerialiser(table.Location.Worksheet, table);
		}

		/// <summary>Clears every grid and table of the sheet from its cells (their definitions stay).</summary>
		public static void ClearAllReports(WorkbookSet workbookSet, Workbook book, TalmeVio.Model.Worksheet sheet, LinkController linkController)
		{
			foreach (Grid grid in sheet.Grids)
				new ExcelGridSerialiser(workbookSet.DataEngine, workbookSet, book, sheet, grid, Grid.RefreshMode.ReplaceAll, linkController).ClearGrid(false);
			foreach (Table table in sheet.Tables)
				GetTableSerialiser(workbookSet.DataEngine, book, table, workbookSet).ClearTable();
		}
	}
}
