/*
 * User commands of the Core class that add objects to the active workbook: annotated viewports,
 * dimension slicers, a column of tabular members, analysis runs, rounded corners, Panorama and
 * Proclarity imports, and sheet copies. Each command reads the workbook, sheet or active cell from
 * WorkbookSet, usually through a dialog, and returns quietly when the user cancels or there is
 * nothing to work on. New model objects are added to the worksheet's collection first and then
 * given a control by the Add...Control helpers. Where no slicer control comes back, the slicer is
 * registered with SetRefreshFormula instead.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using ExcelDna.Integration;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using TalmeVio;
using TalmeVio.Resources;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Security;
using TalmeVio.Xml.Serialization;
using Access = TalmeVio.Data.Access;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// Provides the various functions required by the view
	/// </summary>
	public partial class Core:
		IDisposable, TalmeVio.Excel.Model.IClearDataEngineCacheProvider, TalmeVio.Excel.Model.IConnectionCallbacks
	{
		/// <summary>
		/// Needs a license, then a picked range. In auto mode the viewport goes on a new sheet. It
		/// is anchored at the active cell, resized to the chosen slide once the template dialog is
		/// accepted, and its control is put into edit mode.
		/// </summary>
		internal void InsertAnnotatedViewport(bool auto)
		{
			// A missing license throws with a localized message rather than returning, so the
			// caller sees it as an error.
			if (!WorkbookSet.LicenseCheck.CanUseMessage)
			{
				throw new Exception(TextResources.GetString("annotatedNoLicense"));
			}
			Model.Workbook workbook = WorkbookSet.GetWorkbook();
			Model.Worksheet worksheet = WorkbookSet.ActiveSheet;
			// The picker is seeded with the current selection's address; a cancelled picker yields
			// null and the method does nothing.
			Model.Range sel = UserInterface.ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, WorkbookSet.SelectedRange.GetAddress(true, true, true), TextResources.GetString("annotatedViewport"), TextResources.GetString("annotatedViewportSelectArea"), false, true);
			if (sel != null && sel is Model.Range range)
			{
				// BeforeSave runs on each embedded control of the picked range's sheet before a
				// new sheet is created or the template dialog opens.
				foreach (TalmeVio.Excel.UserInterface.Controls.Excel.IExcelUserControl objact in range.Worksheet.GetOleObjects<UserInterface.Controls.Excel.IExcelUserControl>())
				{
					objact.BeforeSave();
				}

				if (auto)
				{
					// The predicate accepts a candidate only if no sheet has that name, ignoring
					// case, so the new sheet's name starts from the active sheet's name plus "
					// Message" and cannot clash with an existing sheet.
					var name = StringExtensions.GetNextUniqueOrdinal(worksheet.Name + " Message", null, (s) => !workbook.Worksheets.Any(sh => sh.Name.ToLower() == s.ToLower()));
					worksheet = (TalmeVio.Excel.Model.Worksheet)workbook.CreateSheet(name);
					worksheet.Activate();

					// ActiveWindow shows the sheet just activated, so gridlines are hidden only on
					// the new sheet.
					WorkbookSet.Application.ActiveWindow.DisplayGridlines = false;
				}

				TalmeVio.Model.AnnotatedViewport viewport = new TalmeVio.Model.AnnotatedViewport();
				// In auto mode the active cell belongs to the new sheet, so its location is the
				// anchor there.
				var location = WorkbookSet.ActiveCell.Location; 
				viewport.Left = location.X;
				viewport.Top = location.Y;
				// This 400 by 400 size only applies while the dialog runs. It is overwritten from
				// the slide size after acceptance.
				viewport.Width = 400;
				viewport.Height = 400;

				var result = (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IAnnotationTemplatePicker>((f) =>
				{
					f.Viewport = viewport;
					f.IsAuto = auto;
					f.Selection = range;
				}));
				// Only an explicit true adds the viewport; false or null from a cancelled dialog
				// leaves the sheet unchanged.
				if (result == true)
				{
					worksheet.AnnotatedViewports.Add(viewport);

					// Slide sizes are converted to points and truncated by the int cast. Height
					// gets 20 extra points, so a 720 by 540 point slide gives a 720 by 560
					// viewport.
					viewport.Width = (float) (int) viewport.Document.SlideSize.Width.To(GemBox.Presentation.LengthUnit.Point);
					viewport.Height = (float) (int) viewport.Document.SlideSize.Height.To(GemBox.Presentation.LengthUnit.Point) + 20;

					RectangleF bounds = new RectangleF(viewport.Left, viewport.Top, viewport.Width, viewport.Height);

				var ocx = AddAnnotatedViewportControl(workbook, worksheet, viewport, bounds);

					if (ocx != null)
					{
						ocx.StartEdit();
						ocx.Refresh(true);
					}
				}
			}
		}
		/// <summary>
		/// Builds the slicer through dialogs, stores it on the active sheet, then creates its
		/// control.
		/// </summary>
		internal void InsertSlicer(Data.IConnection conn)
		{
			TalmeVio.Model.DimensionSlicer slicer = CreateDimensionSlicer(conn);
			if (slicer == null)
			{
				return;
			}

			Model.Workbook workbook = WorkbookSet.GetWorkbook();
			Model.Worksheet worksheet = WorkbookSet.GetWorksheet();
			// The slicer joins the sheet's collection before its control exists, so it is kept
			// even when control creation fails.
			worksheet.DimensionSlicers.Add(slicer);
			TalmeVio.ViewModel.Interfaces.IDimensionSlicer ocx = AddDimensionSlicerControl(workbook, worksheet, slicer);
			if (ocx != null)
			{
				ocx.SlicerTypeChanged();
			}
			else
			{
				//do this to make sure slicer is tracked for refreshes, etc if OCX creation fails
				workbook.SetRefreshFormula("dimensionslicer", slicer);
			}
			worksheet.Activate();
		}

		/// <summary>
		/// Returns null when there is no active cell, when the query picker is cancelled, or when
		/// the slicer form is not confirmed. Otherwise it returns the configured slicer after the
		/// workbook's hidden format sheets are in place.
		/// </summary>
		private TalmeVio.Model.DimensionSlicer CreateDimensionSlicer(IConnection conn)
		{
			TalmeVio.Excel.Model.Workbook workbook = WorkbookSet.GetWorkbook();
			if (WorkbookSet.ActiveCell == null)
			{
				return null;
			}

			// A null filter leaves the query picker unrestricted. Only a Connection whose engine
			// supports relational queries limits it to tabular reports.
			Func<Type, bool> acceptable = null;
			if (conn is Connection con)
			{
				var supported = WorkbookSet.DataEngine.GetUsableQueryTypes(con);
				if (supported.HasFlag(Access.QueryTypes.Relational))
				{
					acceptable = (t) => t == typeof(TalmeVio.Data.TabularDefinition.TabularReport);
				}
			}
			TalmeVio.Model.DimensionSlicer slicer = new TalmeVio.Model.DimensionSlicer();

			// User slicer defaults are applied before any dialog, so the form opens with them.
			TalmeVio.Model.DimensionSlicer.SetDefaults(slicer, WorkbookSet.UserSettings.SlicerDefaults);

			// if we're inserting a slicer for a relational connection in the hierarchy view, don't prompt to create a table query - just add it.
			if (conn is RelationalConnection relationalConnection && relationalConnection.Type == RelationalConnectionType.ODBC)
			{
				// ODBC relational connections skip the query picker. The slicer reads as a cube
				// source bound to the active cell.
				slicer.DataSourceType = TalmeVio.Model.DataSourceTypes.Cube;
				slicer.OutputRange = WorkbookSet.ActiveCell;
			}
			else
			{
				// The slicer's Guid is passed so the new query is created for this slicer; the
				// relational query type is passed as an int.
				TalmeVio.Data.ITableQuery tableQuery = TalmeVio.Excel.UserInterface.Forms.TableQueryTypePicker.NewQuery(
					WorkbookSet,
					workbook, conn, 
					(int)Data.Access.QueryTypes.Relational, 
					null, 
					slicer.Guid, 
					acceptable);
				if (tableQuery == null)
				{
					return null;
				}
				slicer.Query = tableQuery;
				slicer.DataSourceType = TalmeVio.Model.DataSourceTypes.TableQuery;
				// A non-empty published name of a SQL query becomes the slicer's name.
				if (tableQuery is TalmeVio.Data.Relational.SqlQuery relationalSqlQuery1 && !string.IsNullOrEmpty(relationalSqlQuery1.PublishedName))
				{
					slicer.Name = relationalSqlQuery1.PublishedName;
				}
			}

			using (var frm = new TalmeVio.Excel.UserInterface.Forms.DimensionSlicerTableForm(WorkbookSet, workbook, slicer))
			{
				if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// The form may hand back a different instance, so the result is taken from
					// frm.Slicer and checked for null below.
					slicer = frm.Slicer;
				}
				else
				{
					return null;
				}
			}
			if (slicer == null)
				return null;
			//create some hidden formats for the slicer etc
			workbook.CreateHiddenSheet("@@TALMEVIODEFS@@"); //has to happen here, else will be added to an undo frame...
			// The format sheet and format update are completed before returning, so they exist
			// before the caller adds the slicer to a sheet.
			WorkbookSet.EnsureFormatSheetExists(workbook);
			workbook.UpdateFormats();
			return slicer;
		}

		#region Tabular
		/// <summary>
		/// Lets the user design a tabular report and writes the members of its first selected
		/// column down from the active cell.
		/// </summary>
		internal void InsertTabularMembers()
		{
			if (WorkbookSet.ActiveCell == null)
			{
				return;
			}
			Data.Connection conn = CheckHasConnection(true, Access.QueryTypes.Relational);
			if (conn == null)
			{
				return;
			}

			Dictionary<string, string> nodeInfo = null;
			int hierarchyUidToUse = 0;

			using (TalmeVio.Excel.UserInterface.Forms.Tabular.TabularReportDesigner frm = new TalmeVio.Excel.UserInterface.Forms.Tabular.TabularReportDesigner(WorkbookSet, WorkbookSet.GetWorkbook(), conn, 0))
			{
				// The column listed is the first one the user puts in the designed table.
				if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK && (frm.Table?.Query as TalmeVio.Data.TabularDefinition.TabularReport)?.SelectColumns.FirstOrDefault() is TalmeVio.Data.TabularDefinition.Column column)
				{
					// Only the table and column names of that first column are kept; a cancelled
					// designer or a report with no columns leaves this null.
					nodeInfo = new Dictionary<string, string> { { "XL3_TABLE_NAME", column.TableName }, { "XL3_COLUMN_NAME", column.ColumnName } };
				}
			}
			if (nodeInfo == null)
			{
				return;
			}
			Model.Range range = WorkbookSet.ActiveCell; //need to cache this as it will be lost when treed to be used.
			bool isColumn = true;
			// Members are fetched for the chosen table and column on the same connection that the
			// designer used.
			List<object> members = WorkbookSet.DataEngine.GetColumnMembers(conn, nodeInfo["XL3_TABLE_NAME"], nodeInfo["XL3_COLUMN_NAME"], 0, -1);
			if (isColumn)
			{
				object[,] o = new object[members.Count, 1];
				for (int i = 0; i < members.Count; i++)
				{
					o[i, 0] = members[i];
				}
				// One column of values starts at the cached cell. For example, a start at row 5
				// with 3 members fills rows 5 to 7.
				range.Worksheet.Cells[range.Row, range.Column, range.Row + members.Count - 1, range.Column].Value = o;
			}
			else
			{
				object[,] o = new object[1, members.Count];
				for (int i = 0; i < members.Count; i++)
				{
					o[0, i] = members[i];
				}
				range.Worksheet.Cells[range.Row, range.Column, range.Row, range.Column + members.Count - 1].Value = o;
			}
		}
		#endregion

		#region Analysis
		/// <summary>
		/// This and the two commands below build an executor and return silently when the active
		/// cell is not in a grid data slice.
		/// </summary>
		internal void GetAnalysis(Guid guid)
		{
			var ux = GetAnalysisExecutor();
			if (ux == null)
			{
				return;
			}

			ux.GetAnalysis(guid);
		}

		internal void GetAnalysisAuto()
		{
			var ux = GetAnalysisExecutor();
			if (ux == null)
			{
				return;
			}

			ux.GetAnalysisAuto();
		}

		internal void GetAnalysisCustom()
		{
			var ux = GetAnalysisExecutor();
			if (ux == null)
			{
				return;
			}

			ux.GetAnalysisCustom();
		}

		/// <summary>
		/// Builds the hierarchy list from the report's filter members, taking the first entry of
		/// each non-empty one, followed by the unique names of the dropped members. It binds the
		/// executor to the grid report's connection.
		/// </summary>
		private Excel.UserInterface.Wpf.Utility.AnalysisExecutor GetAnalysisExecutor()
		{
			Model.Workbook workbook = WorkbookSet.GetWorkbook();
			if (GetDataSlice(WorkbookSet.ActiveCell, out TalmeVio.Model.Grid dropGrid, out List<MemberInfo> dropMembers, new List<string>(), true))
			{
				IEnumerable<string> hierarchiesFromXml;
				using (new UnknownElementReader(workbook.ReadCustomXml))
				{
					hierarchiesFromXml =
					 from m in WorkbookSet.DataEngine.GetFilterMembers(dropGrid.Report, false)
					 where m.Count > 0
					 select m[0];
				}
				IEnumerable<string> dropHierarchies =
					from m in dropMembers
					select m.UniqueName;
				IEnumerable<string> hierarchies = hierarchiesFromXml.Concat(dropHierarchies);

				return new Excel.UserInterface.Wpf.Utility.AnalysisExecutor(workbook, dropGrid.Report.Connection, hierarchies);
			}
			return null;
		}
		#endregion

		#region Round Corners
		/// <summary>
		/// The preview is drawn before the dialog is shown, so it opens already populated.
		/// </summary>
		internal void RoundCorners()
		{
			if (WorkbookSet.ActiveCell == null)
			{
				return;
			}
			using (UserInterface.Forms.RoundCorners frm = new TalmeVio.Excel.UserInterface.Forms.RoundCorners(WorkbookSet))
			{
				frm.UpdatePreview();
				frm.ShowDialog();
			}
		}
		#endregion

		#region Panorama 
		/// <summary>
		/// Only grid editor items are imported. Each one gets a new sheet requested as "Imported"
		/// with the grid placed at its first cell.
		/// </summary>
		internal void ImportPanorama()
		{
			Model.Workbook workbook = WorkbookSet.GetWorkbook();

			List<ViewModel.ViewModelBase> importedItems = null;

			if (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IPanoramaImport>(null, (f) =>
			{
				// The callback captures the form's items; they are used only when the dialog
				// returns true.
				importedItems = f.ImportedItems;
			}) == true)
			{
				foreach (var item in importedItems)
				{
					if (item is ViewModel.ReportDefinition.GridEditorViewModel gridEditor)
					{
						var sheet = workbook.CreateSheet("Imported");
						AddGrid(gridEditor.Grid, (TalmeVio.Excel.Model.Range)sheet.Cells[0, 0]);
					}
				}
			}
		}

		#endregion

		#region Proclarity 
		/// <summary>
		/// The form's result is not checked. Whatever slicers, treemaps and small multiples it
		/// added are placed after it closes, then reports, ribbon and task pane are refreshed.
		/// </summary>
		internal void ImportProclarity()
		{
			Model.Workbook workbook = WorkbookSet.GetWorkbook();
			using (UserInterface.Forms.Importing.ProclarityImport frm = new UserInterface.Forms.Importing.ProclarityImport(WorkbookSet, workbook))
			{
				frm.ShowDialog();
				workbook.CreateHiddenSheet("@@TALMEVIODEFS@@");
				foreach (var dock in frm.SlicersAdded)
				{
					Model.Range range = (Excel.Model.Range)dock.Key;
					// Each item's sheet is activated and its range selected before the item is
					// added and its control is created.
					range.Worksheet.Activate();
					range.ExcelRange.Select();
					range.Worksheet.DimensionSlicers.Add(dock.Value);
					var slicerOcx = AddDimensionSlicerControl(workbook, range.Worksheet, dock.Value);
					if (slicerOcx != null)
					{
						slicerOcx.RefreshSlicerWithInitialSelection(false);
					}
					else
					{
						// As in InsertSlicer, a slicer with no control is registered for refreshes
						// through the refresh formula.
						workbook.SetRefreshFormula("dimensionslicer", dock.Value);
					}

				}
				foreach (var dock in frm.TreeMapsAdded)
				{
					Model.Range range = (Excel.Model.Range)dock.Key;
					range.Worksheet.Activate();
					range.ExcelRange.Select();
					range.Worksheet.Treemaps.Add(dock.Value);
					AddTreemapControl(workbook, range.Worksheet, dock.Value);
				}
				foreach (var dock in frm.SmallMultsAdded)
				{
					Model.Range range = (Excel.Model.Range)dock.Key;
					var smallMult = dock.Value;
					range.Worksheet.Activate();
					range.ExcelRange.Select();
					range.Worksheet.SmallMultipleCharts.Add(smallMult);
					AddSmallMultipleControl(workbook, range.Worksheet, smallMult);
				}
				RefreshRequiredReports();
				Menus.UpdateRibbon(false);
				UpdateTaskPaneIfVisible();
			}
		}

		#endregion


		#region Copy sheet
		/// <summary>
		/// IgnoreInsertions stays set for the whole copy. It is cleared in finally, even after an
		/// early return or an exception, which is shown in a message box.
		/// </summary>
		internal void CopySheet()
		{
			try
			{
				ExcelDashboardHelper.IgnoreInsertions = true;
				Microsoft.Office.Interop.Excel.Sheets selectedSheets = WorkbookSet.Application.ActiveWindow.SelectedSheets;
				Model.Workbook sourceWorkbook = WorkbookSet.GetWorkbook();
				List<TalmeVio.Excel.Model.Worksheet> selectedWorksheets = new List<TalmeVio.Excel.Model.Worksheet>();
				foreach (Microsoft.Office.Interop.Excel.Worksheet s in selectedSheets)
				{
					// Selected sheets are matched by name to model worksheets before the
					// CanUpdateExcel check.
					selectedWorksheets.Add((TalmeVio.Excel.Model.Worksheet)sourceWorkbook.Worksheets[s.Name]);
				}
				if (!WorkbookSet.CanUpdateExcel())
				{
					return;
				}
				using (TalmeVio.Excel.UserInterface.Forms.CopySheet frm = new Excel.UserInterface.Forms.CopySheet(WorkbookSet))
				{
					if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						bool isEnd = frm.IsSheetEnd;
						Model.Worksheet copyPoint = frm.Worksheet;
						bool old = frm.LeaveRanges;
						Model.Workbook destinationWorkbook;
						using (var _ = Excel.Model.ExcelSafeLocale.BeginSafeLocale())
						{
							if (frm.IsNewBook)
							{
								// A new book copies around its TalmeVioFormats sheet. Unless the
								// end position is chosen, copies are inserted at that sheet's
								// index.
								destinationWorkbook = CreateDestinationWorkbook(sourceWorkbook);
								copyPoint = (TalmeVio.Excel.Model.Worksheet)destinationWorkbook.Worksheets["TalmeVioFormats"];
							}
							else
							{
								destinationWorkbook = frm.Workbook;
							}
							foreach (Excel.Model.Worksheet worksheet in selectedWorksheets)
							{
								// The destination workbook supplies the name for the copy, derived
								// from the source sheet's name.
								string copiedSheetName = destinationWorkbook.GetUserFriendlySheetName(worksheet.Name);
								Excel.Model.Worksheet newWorksheet;
								if (isEnd)
								{
									newWorksheet = (TalmeVio.Excel.Model.Worksheet)destinationWorkbook.Worksheets.Add(copiedSheetName);
								}
								else
								{
									// Each copy is inserted at copyPoint's current index, which is
									// looked up again for every sheet.
									int index = destinationWorkbook.Worksheets.IndexOf(copyPoint);
									newWorksheet = (TalmeVio.Excel.Model.Worksheet)destinationWorkbook.Worksheets.Insert(index, copiedSheetName);
								}
								foreach (TalmeVio.Excel.UserInterface.Controls.Excel.IExcelUserControl objact in worksheet.GetOleObjects<TalmeVio.Excel.UserInterface.Controls.Excel.IExcelUserControl>())
								{
									objact.BeforeSave();
								}
								// A fresh Guid map is made for each sheet, so mappings from one
								// copied sheet do not carry into the next.
								Dictionary<Guid, Guid> mapGuidGuid = new Dictionary<Guid, Guid>();
								using (new Excel.Model.ExcelHideUpdate(Application))
								{
									CopyWorksheet(sourceWorkbook, destinationWorkbook, old, worksheet, newWorksheet, mapGuidGuid);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				TalmeVio.Excel.UserInterface.MessageBox.Show(e);
			}
			finally
			{
				ExcelDashboardHelper.IgnoreInsertions = false;
			}
		}
		#endregion
	}
}
