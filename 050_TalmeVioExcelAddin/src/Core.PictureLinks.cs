/*
 * Implements add-in commands that act on the active workbook, sheet or cell that WorkbookSet
 * resolves. They copy and insert picture links, set drill modes, size a device design frame, open
 * management dialogs, delete report objects at the audit dialog's request, build chained slicers
 * from member formulas, and handle workbook open options. Picture links pair an Excel shape with a
 * PictureLink model entry, and the two are matched by the shape's Name. Commands that change a
 * report or a picture link then refresh the workbook, register a refresh formula or update the
 * ribbon, so the sheet and the model stay in step.
 */
namespace TalmeVio.Excel.Addin
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using Microsoft.Office.Core;
	using TalmeVio.Controller;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Excel.Model;
	using TalmeVio.Excel.UserInterface.Controls.Excel;
	using TalmeVio.Excel.UserInterface.Forms;
	using TalmeVio.Excel.UserInterface.Forms.FlexReporting;
	using TalmeVio.Model;
	using TalmeVio.Model.FlexReporting;
	using TalmeVio.Model.Freestyle;
	using TalmeVio.ViewModel.Forms;
	using TalmeVio.ViewModel.Interfaces;

	using Excel = Microsoft.Office.Interop.Excel;
	using Workbook = TalmeVio.Excel.Model.Workbook;
	using Worksheet = TalmeVio.Excel.Model.Worksheet;
	using Range = TalmeVio.Excel.Model.Range;
	using Viewport = TalmeVio.Excel.Model.Viewport;
	using Map = TalmeVio.Model.Map;
	using PagedViewport = TalmeVio.Excel.Model.PagedViewport;
	using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;
	using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
		#region Picture Links

		/// <summary>
		/// Returns null when the source sheet has no shape with the link's name. Otherwise the
		/// clone gets a new Guid, the shape goes through the clipboard to the destination sheet,
		/// and the clone is added to that sheet's PictureLinks.
		/// </summary>
		private PictureLink CopyPictureLink(PictureLink picLink, Worksheet sourceSheet, Worksheet destSheet)
		{
			Excel.Shape shp = null;

			try
			{
				// Shapes.Item throws rather than returning null for an unknown name, so the empty
				// catch turns "not found" into a null shape.
				shp = sourceSheet.ExcelWorksheet.Shapes.Item(picLink.Name);
			}
			catch {} // don't care if not found;

			if (shp == null)
			{
				return null;
			}

			PictureLink newPicLink = picLink.Clone(destSheet.Workbook);
			// A fresh Guid keeps the copy from being treated as the same object as the source
			// link.
			newPicLink.Guid = Guid.NewGuid();

			// Copy replaces whatever the user had on the clipboard.
			shp.Copy();

			destSheet.ExcelWorksheet.Paste();

			try
			{
				// Finds the pasted copy under the source link's name, then renames it to the
				// clone's name and moves it to the source shape's position.
				Excel.Shape pastedShape = destSheet.ExcelWorksheet.Shapes.Item(picLink.Name);
				pastedShape.Name = newPicLink.Name;
				pastedShape.Left = shp.Left;
				pastedShape.Top = shp.Top;
			}
			catch
			{
				// don't care - the user has deleted the image from the destination either by manually doing copy/paste, or by the cut/paste worksheet command
			}

			// The clone is registered even when the rename step failed.
			destSheet.PictureLinks.Add(newPicLink);

			return newPicLink;
		}

		#endregion

		#region Grid/Table drill mode

		/// <summary>
		/// Does nothing when the active cell is not in a grid. The controller reconfigures the
		/// drillable attribute paths for the new mode before the grid refresh so the refreshed
		/// output uses them. Dependent reports are refreshed afterwards, and the ribbon is updated
		/// to show the new mode.
		/// </summary>
		internal void SetGridDrillMode(Data.ReportDefinition.DrillModes drillMode)
		{
			var grid = GetActiveGrid(WorkbookSet.ActiveCell);
			var wb = WorkbookSet.GetWorkbook();

			if (grid != null)
			{
				grid.Report.DrillMode = drillMode;

				var controller = new GridController(WorkbookSet.DataEngine, wb, grid);
				controller.ConfigureForDrillableAttributePaths();

				wb.RefreshGrid(grid);
				this.RefreshRequiredReports(wb);
				Menus.UpdateRibbon();
			}
		}

		/// <summary>
		/// Mirrors SetGridDrillMode for a table found at the active cell, using TableController and
		/// RefreshTable instead.
		/// </summary>
		internal void SetTableDrillMode(Data.ReportDefinition.DrillModes drillMode)
		{
            var table = GetActiveTable(WorkbookSet.ActiveCell);
            var wb = WorkbookSet.GetWorkbook();

			if (table != null)
			{
				table.Report.DrillMode = drillMode;

				var controller = new TableController(WorkbookSet.DataEngine, table);
				controller.ConfigureForDrillableAttributePaths(false);

				wb.RefreshTable(table);
                this.RefreshRequiredReports(wb);
                Menus.UpdateRibbon();
			}
		}

		#endregion

		#region Design Frame

		/// <summary>
		/// Maps a preset key to a frame size in pixels; "custom" asks the user for it. A cancelled
		/// custom dialog or an unrecognised key leaves the size empty, which deletes any existing
		/// frame instead of drawing one.
		/// </summary>
		internal void UpdateDesignFrame(string strType)
		{
			SizeF size = SizeF.Empty;

			switch (strType)
			{
				case "ipadl":
					size = new SizeF(1024, 700f);
					break;
				case "ipadp":
					size = new SizeF(768.0f, 956);
					break;
				case "nexusl":
					size = new SizeF(935.0f, 460);
					break;
				case "nexusp":
					size = new SizeF(596.0f, 817);
					break;
				case "custom":
					using (DesignFrameSize dimForm = new DesignFrameSize())
					{
						if (dimForm.ShowDialog() == DialogResult.OK)
						{
							size = dimForm.FrameSize;
						}
					}
					break;
			}

			var worksheet = WorkbookSet.GetWorksheet().ExcelWorksheet;
			int nExisting = 0;
			Excel.Shape frame = null;


			// The frame is recognised by its alternative text, which is set further down, so
			// repeated calls reuse the first match rather than adding another shape.
			foreach (Excel.Shape shape in worksheet.Shapes)
			{
				if (shape.AlternativeText == "@XL3FRAME")
				{
					frame = shape;
					break;
				}
			}
			if (size == SizeF.Empty)
			{
				if (frame != null)
				{
					frame.Delete();
				}
			}
			else
			{

				// A new frame is created only when none exists; an existing one is resized in
				// place.
				if (frame == null)
				{
					frame = worksheet.Shapes.AddShape(MsoAutoShapeType.msoShapeFrame, 0, 0,
						size.Width, size.Height);
				}

				frame.Top = 0;
				frame.Left = 0;
				// Unlocking the aspect ratio lets width and height be set independently; otherwise
				// setting one would rescale the other. It is locked again afterwards.
				frame.LockAspectRatio = MsoTriState.msoFalse;

				// Converts pixels to points using the screen DPI. At 96 DPI, the "ipadl" preset of
				// 1024 by 700 pixels becomes 1024*72/96 = 768 by 700*72/96 = 525 points.
				using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
				{
					frame.Width = size.Width * 72.0f / gr.DpiX;
					frame.Height = size.Height * 72.0f / gr.DpiY;
				}

				frame.LockAspectRatio = MsoTriState.msoTrue;
				// Free-floating placement keeps the frame from moving or resizing with cells, and
				// bringing it to the front keeps it visible over other shapes.
				frame.Placement = Excel.XlPlacement.xlFreeFloating;
				frame.ZOrder(MsoZOrderCmd.msoBringToFront);
				frame.AlternativeText = "@XL3FRAME";
				frame.Adjustments[1] = .00133f;
				frame.Line.Visible = MsoTriState.msoTrue;
				frame.Line.Style = MsoLineStyle.msoLineThinThick;
			}

		}

		#endregion

		#region Pictures

		/// <summary>
		/// Opens the picture link editor on the existing link. Only a dialog result of true updates
		/// the tooltip, using the shape looked up by the link's name.
		/// </summary>
		internal void EditPictureLink(PictureLink pictureLink)
		{
			var wb =  WorkbookSet.GetWorkbook();
			var sheet = WorkbookSet.GetWorksheet();

		    if (FormExtensions.ShowDialog<IPictureLinkEditor>(f => f.PictureLink = pictureLink) == true)
		    {
		        var pic = sheet.ExcelWorksheet.Shapes.Item(pictureLink.Name);
                UpdatePictureLinkTooltip(pictureLink, sheet, pic);
		    }
		}

		/// <summary>
		/// Finds the hyperlink attached to the picture and adds, updates or removes it to match the
		/// link's Tooltip. Unless told otherwise, it then records the link in the workbook's
		/// refresh formula under "picturelink".
		/// </summary>
		internal static void UpdatePictureLinkTooltip(PictureLink pictureLink, Worksheet sheet, Excel.Shape pic, bool setRefreshFormula = true)
		{
			Excel.Hyperlink hyp = null;

			foreach (Excel.Hyperlink h in sheet.ExcelWorksheet.Hyperlinks)
			{
				try
				{
					// Reading Shape on a hyperlink that is not attached to a shape can throw, so
					// each hyperlink is checked inside its own try block.
					if (h.Shape == pic)
						{
						hyp = h;
						break;
					}						
				}
				catch { }
			}

			// A null tooltip means the picture should have no hover text, so any attached
			// hyperlink is deleted.
			if (pictureLink.Tooltip == null)
			{
				if (hyp != null)
				{
					hyp.Delete();
				}
			}
			else
			{
				if (hyp == null)
				{
                    // The hyperlink address is a "#XL3PictureLinkClick(...)" reference carrying
                    // the link name, and its screen tip shows the tooltip text.
                    hyp = (Excel.Hyperlink)sheet.ExcelWorksheet.Hyperlinks.Add(pic, "#XL3PictureLinkClick(\"" + pictureLink.Name + "\")", Type.Missing, pictureLink.Tooltip.Value, Type.Missing);
                }

				hyp.ScreenTip = pictureLink.Tooltip.Value;
			}

			if (setRefreshFormula)
				sheet.Workbook.SetRefreshFormula("picturelink", pictureLink);
		}

		/// <summary>
		/// Makes sure the hidden definitions sheet exists before the new link is added to the
		/// model. Nothing is inserted unless the editor returns true and supplies an image.
		/// </summary>
		internal void InsertPictureLink()
		{
			var wb =  WorkbookSet.GetWorkbook();
			wb.CreateHiddenSheet("@@TALMEVIODEFS@@");

			var sheet = WorkbookSet.GetWorksheet();
			var range = WorkbookSet.ActiveCell;

			PictureLink picLink = new PictureLink();
		    Image resultImage = null;

		    bool ok = FormExtensions.ShowDialog<IPictureLinkEditor>(f =>
                                    {
                                        f.IsNew = true;
                                        f.PictureLink = picLink;
                                    },
                                    f => resultImage = f.Image) == true;

            if (ok && resultImage != null)
		    {
		        // AddPicture takes a file path, so the image is written to a temporary PNG first
		        // and deleted once Excel has embedded it.
		        string tempFile = System.IO.Path.GetTempFileName();
		        resultImage.Save(tempFile, System.Drawing.Imaging.ImageFormat.Png);

		        // Not linked to the file but saved with the document, and placed at the active
		        // cell's top-left corner.
		        Excel.Shape pic = sheet.ExcelWorksheet.Shapes.AddPicture(tempFile, MsoTriState.msoFalse, MsoTriState.msoCTrue, (float)(double)range.ExcelRange.Left, (float)(double)range.ExcelRange.Top, float.NaN, float.NaN);

		        if (picLink.Tooltip != null)
		        {
		            UpdatePictureLinkTooltip(picLink, sheet, pic);
		        }

		        // Clicking the picture runs the XL3PictureLinkClick macro.
		        pic.OnAction = "XL3PictureLinkClick";

		        // The shape is named after the link so that later lookups by name, such as in
		        // EditPictureLink and CopyPictureLink, find it.
		        pic.Name = picLink.Name;
		        sheet.PictureLinks.Add(picLink);

		        System.IO.File.Delete(tempFile);
		    }
		}
		#endregion

		#region Workbook Explorer

		/// <summary>
		/// Each dialog in these regions is shown modally for the current workbook and disposed when
		/// it closes.
		/// </summary>
		internal void ShowWorkbookExplorer()
		{
			using (WorkbookExplorer we = new WorkbookExplorer(WorkbookSet.GetWorkbook()))
			{
				we.ShowDialog();
			}
		}
		#endregion

		#region Flex Reporting
		/// <summary>
		/// Drills the member at the active cell by a level number, whereas HandleFlexDrillTo passes
		/// a level unique name to skip to.
		/// </summary>
		internal void HandleFlexExpandTo(int nFlexLevel)
		{
			var cell = WorkbookSet.ActiveCell;

			TryDrillMember(cell, nFlexLevel);
		}

		internal void HandleFlexDrillTo(string levelUniqueName)
		{
			var cell = WorkbookSet.ActiveCell;

			TryDrillMember(cell, skipToLevel: levelUniqueName);
		}

		internal void ManageFlexReporting()
		{
			using (ManageFlexReporting fr = new ManageFlexReporting(WorkbookSet.GetWorkbook(), WorkbookSet))
			{
				fr.ShowDialog();
			}
		}
		#endregion

		#region Alias management
		internal void ManageCubeAliases()
		{
			var wb = WorkbookSet.GetWorkbook();

			using (AliasManager frm = new AliasManager(WorkbookSet, wb))
			{
				frm.ShowDialog();
			}
		}
		#endregion

		#region Workbook Audit
		internal void AuditWorkbook()
		{
			var wb = WorkbookSet.GetWorkbook();

			using (WorkbookObjectAudit frm = new WorkbookObjectAudit(WorkbookSet, wb))
			{
				// Routes the audit dialog's delete requests through DeleteObject, which can veto
				// them by setting Cancel.
				frm.DeleteObject += DeleteObject;
				frm.ShowDialog();
			}
		}
		#endregion

		#region Delete Objects
		/// <summary>
		/// The audit dialog's entry point, which passes noPrompt as false so a slicer's own delete
		/// may ask the user.
		/// </summary>
		private void DeleteObject(object sender, CancelEventArgs e)
		{
			DeleteObject(sender, e, false);
		}

		/// <summary>
		/// Picks the delete path from the sender's runtime type and reports the outcome through
		/// e.Cancel. An unrecognised type throws NotImplementedException.
		/// </summary>
		private void DeleteObject(object sender, CancelEventArgs e, bool noPrompt)
		{
			var wb = WorkbookSet.GetWorkbook();
			bool? removed = false;

			if (sender is Grid)
			{
				var grid = (Grid)sender;
				var sheet = (Worksheet)wb.GetSheetForGrid(grid);

				removed = DeleteGrid(true, grid, sheet, wb);
			}
			else if (sender is Table)
			{
				var table = (Table)sender;
				var sheet = (Worksheet)wb.GetSheetForTable(table);

                removed = RemoveTable(wb, sheet, table, true);
			}
			else if (sender is DimensionSlicer)
			{
				var slicer = (DimensionSlicer)sender;
				var excelSlicer = wb.GetOleObject<IDimensionSlicer>(o => o.Guid == slicer.Guid);

			    // Tries the slicer's embedded control first, then a matching control in the
			    // slicers pane. A null result means neither exists, so the model entry is removed
			    // directly.
			    removed = excelSlicer?.Delete(noPrompt) ?? GetSlicersPane().FindChildControl<IDimensionSlicer>(s => s.Guid == slicer.Guid)?.Delete(noPrompt);

			    if (removed == null)
				{
					removed = RemoveObject(wb, slicer, w => w.DimensionSlicers);
				}
			}
			else if (sender is SmallMultipleChart)
			{
				var smc = (SmallMultipleChart)sender;
				var excelSlicer = wb.GetOleObject<ISmallMultipleChart>(o => o.Guid == smc.Guid);

				// For these object kinds, a null result from the control lookup means no control
				// exists on the sheet, and the object is removed from the model instead.
				removed = excelSlicer?.Delete();

			    if (removed == null)
				{
					removed = RemoveObject(wb, smc, w => w.SmallMultipleCharts);
				}

			}
			else if (sender is Treemap)
			{
				var tree = (Treemap)sender;
				var excelTreemap = wb.GetOleObject<ITreemap>(o => o.Guid == tree.Guid);

				removed = excelTreemap?.Delete();

			    if (removed == null)
				{
					removed = RemoveObject(wb, tree, w => w.Treemaps);
				}
			}
			else if (sender is Map)
			{
				var map = (Map)sender;
				var excelMap = wb.GetOleObject<IMap>(o => o.Guid == map.Guid);

				removed = excelMap?.Delete();

			    if (removed == null)
				{
					removed = RemoveObject(wb, map, w => w.Maps);
				}
			}
			else if (sender is Pager)
			{
				var pager = (Pager)sender;
				var excelPager = wb.GetOleObject<IExcelPager>(o => o.Guid == pager.Guid);

				removed = excelPager?.Delete();

			    if (removed == null)
				{
					removed = RemoveObject(wb, pager, w => w.Pagers);
				}
			}
			else if (sender is Viewport)
			{
				var vp = (Viewport)sender;

				var excelVp = wb.GetOleObject<IViewport>(o => o.Guid == ((TalmeVio.Model.Viewport)vp).Guid);

				removed = excelVp?.Delete();

			    if (removed == null)
				{
					removed = RemoveObject<TalmeVio.Model.Viewport>(wb, vp, w => w.Viewports);
				}
			}
			else if (sender is PagedViewport)
			{
				var pvp = (PagedViewport)sender;

				var excelVp = wb.GetOleObject<IPagedViewport>(o => o.Guid == pvp.Guid);

				removed = excelVp?.Delete();

			    if (removed == null)
				{
					removed = RemoveObject(wb, pvp, w => w.PagedViewports);
				}
			}
			else if (sender is QueryGenerator)
			{
				var queryGenerator = (QueryGenerator)sender;

				DeleteQueryGenerator(wb, queryGenerator);

			    // Query generators and freestyle reports are treated as removed once their delete
			    // helper returns.
			    removed = true;
			}
			else if (sender is FreestyleReport)
			{
				FreestyleDelete(wb, (FreestyleReport)sender, false);

			    removed = true;
			}
		    else
		    {
		        throw new NotImplementedException();
		    }

			// Cancel stays false only when removed is exactly true; false or null both cancel the
			// request.
			e.Cancel = removed != true;
		}

		/// <summary>
		/// Removes obj from the first worksheet list, chosen by getSheetObjs, that contains it and
		/// returns true. It returns false when no sheet holds it.
		/// </summary>
		private bool RemoveObject<T>(Workbook wb, T obj, Func<TalmeVio.Model.Worksheet, IList<T>> getSheetObjs)
		{
			foreach (TalmeVio.Model.Worksheet sh in wb.Worksheets)
			{
				if (getSheetObjs(sh).Remove(obj))
				{
					return true;
				}
			}
			return false;
		}
		#endregion

		#region Flex Objects and Sets
		/// <summary>
		/// Creates one combo-tree slicer for each selected cell whose member formula names a flex
		/// path known to the workbook. Each slicer's report puts its own dimension on columns and
		/// every earlier slicer's dimension on rows, so the slicers filter each other in selection
		/// order. For example, with Region in A1 and Product in A2, the Product slicer's rows carry
		/// Region restricted by the A1 slicer.
		/// </summary>
		internal void AddFlexSlicer()
		{
			var wb = WorkbookSet.GetWorkbook();
			var selectedRange = WorkbookSet.SelectedRange;
			var sheet = selectedRange.Worksheet;

			Workbook.ArgumentSnifferInfo.FormulaSniffingTypes type;
			int connectionIndex;
			string dimensionUniqueName;
			string[] selectedMembers;
			int? nLeft;
			int? nTop;
			string flexName;
			int? nFilterLevel;

			FlexPath flexPath = null;

			// Can only slice one dimension at a time for MDX to work (case with different tuples)
			// Create an individual slicer for each cell in a similar way to the Dimension Slicer on Slicer only - must be tuples of length 1
			var slicers = new List<DimensionSlicer>();

			foreach (Range r in selectedRange)
			{
				if (wb.ArgumentSniffer.EvaluateXL3MemberFormula(r, out type, out connectionIndex, out dimensionUniqueName, out selectedMembers, out nLeft, out nTop, out flexName, out nFilterLevel)
				    && wb.FlexPaths.Contains(flexName))
				{
					// Only the first matching cell's flex path is kept; its FilterArea is set at
					// the end if it is still empty.
					if (flexPath == null)
						flexPath = wb.FlexPaths[flexName];

					var report = WorkbookSet.DataEngine.BuildReport(wb.Connections[connectionIndex]);
					report.Axes[Data.ReportDefinition.Axes.Columns].NonEmpty = true;

					// Clear the rows axis and add in the only row (and measure if present - leaving is irrelevant unless it contains a calc. Better to be conservative and move it anyway)
					var rowsAxis = report.Axes[Data.ReportDefinition.Axes.Rows];
					// Moves every existing row dimension to filters, so the rows hold only the
					// earlier slicers' dimensions added below.
					while (rowsAxis.Dimensions.Count > 0)
					{
						rowsAxis.Dimensions[0].Move(Data.ReportDefinition.Axes.Filters);
					}

					var dim = report.FindDimension(dimensionUniqueName);
					dim.Move(Data.ReportDefinition.Axes.Columns);

					// Create the slicers - and copy the selection on each slicer to the lower slicers
					foreach (var slicer in slicers)
					{
						var newItem = new DimensionSlicerSelectionItem(wb, slicer);
						var memberSel = new MemberSelection(newItem, MemberSelectionType.Children);

						var slicerDim = slicer.Report.Axes[Data.ReportDefinition.Axes.Columns].Dimensions[0];
						var userDim = report.FindDimension(slicerDim.UniqueName);
						userDim.Move(Data.ReportDefinition.Axes.Rows);
						userDim.MemberSelections.Add(memberSel);
					}

					// Add a slicer;
					var newSlicer = new DimensionSlicer(report, DimensionSlicer.DimensionSlicerType.ComboTree);
					slicers.Add(newSlicer);

					newSlicer.RunQueryForChildren = true;
					newSlicer.OutputRange = r;
					newSlicer.OutputType = MemberSelectedOutputTypes.UniqueName;
					newSlicer.InitialSelection = DimensionSlicer.InitialSelectionType.CurrentSelection;
					newSlicer.ApplyInitialSelection = DimensionSlicer.InitialSelectionMode.Startup;

					// The ";;;" format hides the cell's value, while the slicer writes selected
					// unique names into it.
					r.NumberFormat = ";;;";
					var rlc = new TalmeVio.Controller.ReportLinkController(wb);
					rlc.UpdateCustomSelectionLinks(newSlicer);


					// Select the members - 
					using (new TalmeVio.Xml.Serialization.UnknownElementReader(wb.ReadCustomXml))
					{
						newSlicer.SetMembersSelected(selectedMembers);
					}

					// Add to the workbook
					sheet.DimensionSlicers.Add(newSlicer);
					r.ExcelRange.Select();

					this.AddDimensionSlicerControl(wb, sheet, newSlicer);
				}
			}

			if (flexPath != null)
			{
				if (flexPath.FilterArea == null)
				{
					flexPath.FilterArea = selectedRange;
				}
			}
		}

		internal void EditFlexMember()
		{
			this.ShowEditMemberLookup();
		}

		#endregion

			#region Comments

		/// <summary>
		/// Replaces the sheet's comment parameters with the currently selected cells and registers
		/// them in the workbook refresh formula under "comments".
		/// </summary>
		internal void TempSetSheetCommentParameters()
		{
			var rangeList = new List<TalmeVio.Model.Range>();       

			var wb = WorkbookSet.GetWorkbook();
			var sheet = WorkbookSet.GetWorksheet();

			foreach (TalmeVio.Model.Range r in WorkbookSet.SelectedRange)
			{
				rangeList.Add(r);
			}

            sheet.CommentParameters = new TalmeVio.Model.WorkbookComments.WorkbookCommentParametersCollection(rangeList);
			wb.SetRefreshFormula("comments", sheet.CommentParameters);
		}
		#endregion

		/// <summary>
		/// Skipped for new workbooks. Holding Ctrl while a workbook opens offers management
		/// choices. Otherwise, a user setting that disables opening workbooks blacklists the
		/// workbook.
		/// </summary>
		internal void CheckWorkbookOpenOptions(Excel.Workbook workbook, bool newWorkbook)
		{
			if (newWorkbook)
				return;

			if (Control.ModifierKeys.HasFlag(Keys.Control))
			{
				// Management options
				var opts = new List<string>();
				if (!newWorkbook)
					opts.Add("WorkbookOpenOptions_ManageConnections");

				opts.Add("WorkbookOpenOptions_Blacklist");
				opts.Add("WorkbookOpenOptions_DesignMode");
				opts.Add("WorkbookOpenOptions_None");

				using (MultipleChoiceDialog dlg = new MultipleChoiceDialog("WorkbookOpenOptions_Title", "WorkbookOpenOptions_Prompt", 3, 3, opts.ToArray()))
				{
					dlg.ShowDialog();

					// The indexes follow the order the options were added; the fourth choice, or
					// any other index, leaves the workbook's open options unchanged.
					switch (dlg.SelectedIndex)
					{
						case 0:
							// Manage Connections
							WorkbookSet.SetOpenOption(workbook, WorkbookSet.OpenOptions.PreLogon);

							break;
						case 1:
							// Blacklist
							WorkbookSet.Blacklist(workbook, WorkbookSet.OpenOptions.Blacklisted, true);

							break;
						case 2:
							// Design Mode
							WorkbookSet.SetOpenOption(workbook, WorkbookSet.OpenOptions.NoUpdate);
							break;
					}
				}
			}
			else if (WorkbookSet.UserSettings.OpenWorkbooksDisabled)
			{
				// Blacklist
				WorkbookSet.Blacklist(workbook, WorkbookSet.OpenOptions.Blacklisted, true);
			}

		}

		#region Scheduling
		/// <summary>
		/// Shows the schedule overview, choosing the form through UseVueUI. If the user asks for
		/// the old form, it then opens the legacy scheduling dialog connected to the web server the
		/// overview returned.
		/// </summary>
		internal void ManageScheduling()
		{
			bool showOldForm = false;
		    string webServer = "";

		    FormExtensions.ShowDialog<IManageSchedules, IVueScheduleOverview>(UseVueUI, null,
		        f =>
		        {
		            showOldForm = f.ShowOldForm;
                    webServer = f.WebServer;
		        });

            if (showOldForm)
		    {
		        using (ManageScheduling scheduling = new ManageScheduling(WorkbookSet))
		        {
		            scheduling.Connect(webServer);
		            scheduling.ShowDialog();
		        }
		    }
		}
		#endregion
	}
}
