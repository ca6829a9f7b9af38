/*
 * Handles what happens when the user selects or double-clicks cells inside report grids on
 * worksheets, and hosts the dialogs for grid links, connections and session calculations. On
 * selection, grid tracking runs before picklist setup, and each builds its own GridController over
 * the shared WorkbookSet data engine and the cell's workbook. A double-click is resolved to an
 * axis position and then sent to one of four places: the in-cell chart formatter, an axis or
 * dimension designer, the calculated-member editor, or a drill on the member. A flag gathers
 * whether any dialog changed the report, so the grid is refreshed at most once at the end. When a
 * multidimensional connection is requested but the chosen one cannot serve that query type, the
 * connection manager builds a pivot database and returns a new connection to it instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;
using Action = System.Action;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Range = TalmeVio.Excel.Model.Range;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Forms = TalmeVio.Excel.UserInterface.Wpf.Forms;
using Exception = System.Exception;

namespace TalmeVio.Excel.Addin
{
	public partial class Core: IDisposable, Model.IClearDataEngineCacheProvider, Model.IConnectionCallbacks
	{

        /// <summary>
        /// Replaces the selected small-multiple chart's palette with the colours of the palette at
        /// position itemIndex in ChartBuilder.ColorPalettes. ElementAt throws when itemIndex is not
        /// below the palette count. The ribbon handler is called only after the palette is
        /// assigned, so it reads the new colours.
        /// </summary>
        private void SetSmallMultipleRibbonGallery(string ctrlId, int itemIndex)
        {
            (_selectedSmallMultipleChart as Excel.UserInterface.Wpf.Controls.Excel.INewSmallMultipleChart).Formats.ColorPalette = TalmeVio.View.ChartBuilder.ColorPalettes.ElementAt(itemIndex)
                .Colors
                .ToList();
            SmallMultipleRibbonPropChanged(_selectedSmallMultipleChart);
        }

		/// <summary>
		/// Tracking runs before picklist setup. Its boolean result is dropped here, so picklists
		/// are set up for the cell whether or not tracking handled it.
		/// </summary>
		private void UpdateGridsForSelectedCell(Range cell)
		{
			UpdateGridTracking(cell);
			UpdatePicklists(cell);
		}

		private void UpdatePicklists(Range cell)
		{
			// GetGrid gives null for a cell outside any grid, and the method then does nothing.
			Grid oGrid = WorkbookSet.GetGrid(cell);
			if (oGrid != null)
			{
				// Failures are logged, not shown, so a broken picklist never interrupts an
				// ordinary cell selection.
				try
				{
					TalmeVio.Controller.GridController oGridCtrl = new TalmeVio.Controller.GridController(WorkbookSet.DataEngine, cell.Worksheet.Workbook, oGrid);
					oGridCtrl.SetupPicklist(cell);
				}
				catch (System.Exception ex)
				{
					_logger.Error(ex, "Error in UpdatePicklists");
				}
			}
		}

		/// <summary>
		/// Returns true only when the grid controller reports that it handled active-cell tracking.
		/// The grid must have ActiveCellTracking on. When TrackWaitForAction is set, only calls
		/// with fromActionItem true get through. The cell must also lie in the data area, unless
		/// tracking on members is enabled.
		/// </summary>
		private bool UpdateGridTracking(Range cell, bool fromActionItem = false)
		{
			Grid oGrid = WorkbookSet.GetGrid(cell);
			bool blnHandled = false;
			if (oGrid != null && oGrid.ActiveCellTracking && (fromActionItem || !oGrid.TrackWaitForAction))
			{
				if (oGrid.ActiveCellTrackingOnMembers || oGrid.GetDataArea().Contains(cell.Location))
				{
					// The using block ends the ExcelHideUpdate scope even if tracking throws, and
					// it covers the tracking, the refreshes and the required-report refresh.
					using (new Model.ExcelHideUpdate(WorkbookSet.Application))
					{
						TalmeVio.Controller.GridController oGridCtrl = new TalmeVio.Controller.GridController(WorkbookSet.DataEngine, cell.Worksheet.Workbook, oGrid);
						blnHandled = oGridCtrl.HandleActiveCellTracking(cell);
						if (blnHandled)
						{
							// A full grid-and-pager refresh happens only when
							// ActiveCellApplyFormat is set. Otherwise only the driven comment
							// frame is refreshed after a handled track.
							if (oGrid.ActiveCellApplyFormat)
							{
								cell.Worksheet.Workbook.RefreshGridAndPager(oGrid, true);
							}
							cell.Worksheet.Workbook.RefreshDrivenCommentFrame(oGrid);
						}
						// Runs for every cell that passed the area test, including cells the
						// controller did not handle.
						RefreshRequiredReports();
					}
					// Link activation runs after the hidden-update scope has closed, so it sees
					// the refreshed state.
					if (oGrid.ActivateRangeOnSelection != null)
					{
						Ctrl_LinkActivateRequired(oGrid, new ViewModel.Interfaces.LinkActivateRequiredEventArgs(oGrid.ActivateRangeOnSelection));
					}
				}
				// blnHandled can only be true if the area test above passed, so navigation to
				// LinkTo happens only after a handled track.
				if (oGrid.LinkTo != null && blnHandled)
				{
					// Errors while activating the linked sheet or range are swallowed. The method
					// still returns true, because tracking itself succeeded.
					try
					{
						((TalmeVio.Excel.Model.Worksheet)oGrid.LinkTo.Worksheet).Activate();
						((TalmeVio.Model.Range)(Range)oGrid.LinkTo).Activate();
					}
					catch
					{
						;
					}
				}
			}
			return blnHandled;
		}


        private void ShowViewportPopup(Range cell)
        {
            // A null cell is ignored.
            if (cell == null)
            {
                return;
            }
            // lets first check for any viewports
            TalmeVio.Model.ViewportWithTrigger oVP = ((Excel.Model.Worksheet)cell.Worksheet).ViewportsWithTrigger.Find(cell);
            // Only cells that hit a viewport with a trigger show the popup.
            if (oVP != null)
            {
                try
                {
                    // One popup instance is shared through ViewportPopup.Instance. Click handlers
                    // are attached only when it is first created, so repeated calls do not
                    // subscribe them twice.
                    var viewportPopup = Forms.ViewportPopup.Instance;
                    if (viewportPopup == null)
                    {
                        viewportPopup = new Forms.ViewportPopup();
                        Forms.ViewportPopup.Instance = viewportPopup;
                        viewportPopup.CellClick += ViewCtrl_CellClick;
                        viewportPopup.CellDoubleClick += ViewCtrl_CellDoubleClick;
                    }
                    // Each call rebinds the shared popup to the current workbook and viewport
                    // before showing it.
                    viewportPopup.SetViewport(cell.Worksheet.Workbook, oVP);
                    viewportPopup.ShowIfHidden();
                }
                catch (Exception e)
                {
                    // Any failure while building or showing the popup is reported to the user in a
                    // message box.
                    UserInterface.MessageBox.Show(e);
                }
            }           
        }
        /// <summary>
        /// Maps an axis to the permission needed to edit its static set. Pages, and any axis not
        /// listed, map to SlicerMembers.
        /// </summary>
        private static GridPermissions GetEditPermission(Data.ReportDefinition.Axes ax)
        {
            switch (ax)
            {
                case Data.ReportDefinition.Axes.Pages: return GridPermissions.SlicerMembers;
                case Data.ReportDefinition.Axes.Columns: return GridPermissions.ColumnMembers;
                case Data.ReportDefinition.Axes.Rows: return GridPermissions.RowMembers;
                default: return GridPermissions.SlicerMembers;
            }
        }
		/// <summary>
		/// Returns the dimension selected at the target cell of a grid, if any
		/// </summary>
		internal Data.ReportDefinition.Dimension GetGridDimension(Grid oGrid, Microsoft.Office.Interop.Excel.Range Target)
		{
            Data.ReportDefinition.Axes axis;
            int dimIndex;
            int memberIndex;

            // An Unused axis means the cell is not on a member header, and null is returned. Null
            // is also returned when the axis does not use dimension selections or dimIndex is out
            // of range. For example, dimIndex 2 with two dimensions gives null.
            oGrid.GetMemberPosition(Range.GetLocation(Target), out axis, out dimIndex, out memberIndex);
			if (axis != Data.ReportDefinition.Axes.Unused)
			{
				Data.ReportDefinition.Axis dimAxis = oGrid.Report.Axes[axis];
				if (dimAxis.UsingDimensionSelections)
				{
					if (dimAxis.Dimensions.Count > dimIndex)
					{
						Data.ReportDefinition.Dimension dim = dimAxis.Dimensions[dimIndex];
                        return dim;
					}
				}
			}
			return null;
		}
        /// <summary>
        /// Returns true when the double-click was consumed. On an exception the error is shown and
        /// false is returned, so the caller can fall back to the normal double-click.
        /// </summary>
        private bool HandleGridDoubleClick(Grid oGrid, Microsoft.Office.Interop.Excel.Range Target)
        {
            // Grid
            try
            {
                bool bRet = false;

                Data.ReportDefinition.Axes axis;
                int dimIndex;
                int memberIndex;
                System.Drawing.Point gridLocation = Range.GetLocation(Target);
                
                // In-cell chart members are checked first. A hit opens the chart formatter and
                // skips all the member logic below.
                if (CheckPointIsSparkChartMember(oGrid, gridLocation, out var sparkCoords))
                {
                    FormatGridInCellChart();
                    bRet = true;
                }
                else
                {
                    bool blnGridRequireRefresh = false;
                    bool blnCanModify = false;
                    bool blnCanOpenDef = false;
                    Data.ReportDefinition.Dimension oDim = null;
                    // The axis decides what is allowed. Pages may open the dimension definition,
                    // while Columns and Rows may drill or edit calculations. Permissions are
                    // consulted only when ApplyRestrictionsInExcel is set; otherwise everything is
                    // allowed.
                    oGrid.GetMemberPosition(gridLocation, out axis, out dimIndex, out memberIndex);

                    switch (axis)
                    {
                        case Data.ReportDefinition.Axes.Pages:
                            blnCanOpenDef = !oGrid.ApplyRestrictionsInExcel || oGrid.Permissions.IsPermissionAllowed(GridPermissions.SlicerMembers);
                            break;
                        case Data.ReportDefinition.Axes.Columns:
                            blnCanModify = !oGrid.ApplyRestrictionsInExcel || oGrid.Permissions.IsPermissionAllowed(GridPermissions.ColumnMembers);
                            break;
                        case Data.ReportDefinition.Axes.Rows:
                            blnCanModify = !oGrid.ApplyRestrictionsInExcel || oGrid.Permissions.IsPermissionAllowed(GridPermissions.RowMembers);
                            break;
                        // The cell is not on a member, so axis label cells are tried. The editors
                        // are checked in a fixed order, and the first that accepts the axis wins.
                        // Once an editor is chosen, bRet is true even if its dialog is cancelled.
                        default:
                            Data.ReportDefinition.Axes labelAxis = oGrid.GetAxisLabel(gridLocation);
                            if (labelAxis == Data.ReportDefinition.Axes.Columns || labelAxis == Data.ReportDefinition.Axes.Rows)
                            {
                                Data.ReportDefinition.Axis labelAxes = oGrid.Report.Axes[oGrid.GetAxisLabel(gridLocation)];
                                if (UserInterface.Forms.TupleSetDesigner.CanEditAxis(labelAxes))
                                {
                                    bRet = true;
                                    using (var designer = new UserInterface.Forms.TupleSetDesigner(WorkbookSet, oGrid.Report, labelAxes))
                                    {
                                        if (designer.ShowDialog() == DialogResult.OK)
                                        {
                                            blnGridRequireRefresh = true;
                                        }
                                    }
                                }
                                else if (ViewModel.ReportDefinition.TupleArrayViewModel.CanEditAxis(labelAxes))
                                {
                                    bRet = true;
                                    if (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.ITupleArrayEditor>(
                                        f => f.SetContext(labelAxes), null, null, null) == true)
                                    {
                                        blnGridRequireRefresh = true;
                                    }
                                }
                                else if(UseVueUI && ViewModel.ReportDefinition.TupleArrayViewModel.CanEditAxisStaticSet(labelAxes))
                                {
                                    bRet = true;
                                    // When the permission is denied, bRet stays true, so the click
                                    // is consumed without opening anything.
                                    if (oGrid.Permissions.IsPermissionAllowed(GetEditPermission(labelAxes.ID)))
                                    {
                                        if (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IAxisTupleEditor>(
                                            f => f.Init(oGrid, labelAxes.ID), null, null, null) == true)
                                        {
                                            blnGridRequireRefresh = true;
                                        }
                                    }
                                }
                                else if (TalmeVio.Excel.UserInterface.Controls.DimensionButton.DimensionDesignerAllowed(oGrid, labelAxes.ID))
                                {
                                    // Redirects axis and dimIndex to the label's axis and label
                                    // index, so the shared designer code below opens that
                                    // dimension.
                                    axis = labelAxes.ID;
                                    dimIndex = oGrid.GetAxisLabelIndex(gridLocation);
                                    bRet = true;
                                    blnCanOpenDef = true;
                                }
                            }
                            // No label editor applied. The grid is opened for editing if its menu
                            // item allows it; otherwise false lets the double-click fall through.
                            if (!bRet)
                            {
                                if (Menus.CheckGridMenuItem("gridmnuEditGrid", oGrid))
                                {
                                    // in excel so drop into the underlying workbook
                                    this.EditGrid();
                                    Menus.UpdateFavourites();
                                    return true;
                                }
                                return bRet;
                            }
                            break;
                    }
                    Data.ReportDefinition.Axis oAxis = oGrid.Report.Axes[axis];

                    // GetMemberPosition can report -1 or an index past the end, and oDim then
                    // stays null, so no designer opens.
                    if (dimIndex > -1 && dimIndex < oAxis.Dimensions.Count)
                    {
                        oDim = oAxis.Dimensions[dimIndex];
                    }

                    if (blnCanOpenDef && oDim != null)
                    {
                        // In both designer paths, OK applies the selection links for the
                        // dimension's unique name and marks the grid for a refresh.
                        if(UseVueUI)
                        {
                            if (ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IVueDimensionDesigner>(
                                f => f.Init(oGrid, oDim), null, null, null) == true)
                            {
                                WorkbookSet.GetWorkbook(Target).ApplySelectionLinks(oGrid, oDim.UniqueName);
                                blnGridRequireRefresh = true;
                            }
                        }
                        else
                        {
                            UserInterface.Forms.DimensionDesigner dimDes = new UserInterface.Forms.DimensionDesigner
                            {
                                GroupPropertiesByName = oGrid.MemberPropertyGroupByName
                            };
                            // ActiveForm points at the WinForms designer while it is open. The
                            // callback passed in applies links and refreshes the grid at once,
                            // without waiting for the dialog to close.
                            this.ActiveForm = dimDes;
                            dimDes.InitDimension(
                                WorkbookSet, 
                                WorkbookSet.GetWorkbook(), 
                                oGrid.Report.Connection, 
                                oDim, 
                                oGrid.Report, 
                                oGrid,
                                () => 
                                { 
                                    WorkbookSet.GetWorkbook(Target).ApplySelectionLinks(oGrid, oDim.UniqueName);
                                    RefreshGrid(oGrid.Location.Worksheet, oGrid); 
                                });
                            {
                                if (dimDes.ShowDialog() == DialogResult.OK)
                                {
                                    WorkbookSet.GetWorkbook(Target).ApplySelectionLinks(oGrid, oDim.UniqueName);
                                    blnGridRequireRefresh = true;
                                }
                            }
                        }
                        // ActiveForm is cleared after either designer path, and the click counts
                        // as handled.
                        ActiveForm = null;
                        bRet = true;
                    }
                    // Drill and calculation handling need both modify rights and member info at
                    // the clicked cell.
                    if (blnCanModify && oGrid.GetMemberInfo(Range.GetLocation(Target), out var memberInfo))
                    {
                        bool blnToggleDrill = false;
                        // While blnToggleDrill is true, DrillAll is skipped. It starts true for a
                        // client calculation and is reset only when a real member is found under a
                        // merged calculation cell.
                        if (memberInfo.MemberType == Data.MemberInfo.MemberTypes.ClientCalculation)
                        {
                            blnToggleDrill = true;
                            if (axis == Data.ReportDefinition.Axes.Columns || axis == Data.ReportDefinition.Axes.Rows)
                            {
                                // If the calculation editor reports a change, the grid is
                                // refreshed. Otherwise a merged cell may actually target a member
                                // under the calculation.
                                if (ShowGridCalcEditor(oGrid.Report.ClientCalculatedMembers[memberInfo.UniqueName], oGrid, axis, Target))
                                {
                                    blnGridRequireRefresh = true;
                                }
                                else
                                {
                                    Excel.Model.Range range = WorkbookSet.GetRange(Target);
                                    // Walks the merged span for the first plain member. Example: a
                                    // columns axis with origin X=5 and a merge at column 7
                                    // spanning 3 columns gives columnOffset 2. Entries 2, 3 and 4
                                    // of the list at dimIndex are checked, and the first Member
                                    // among them becomes memberIndex.
                                    if(range.IsInMerge)
                                    {
                                        //This calc-mem is merge-cells so we must check whether we are editing its content (normal case) 
                                        // or the other members of the same merge range (and if we are then skip to toggel calculation arms)                             
                                        int columnOffset = -1;
                                        int columnCount = -1;
                                        List<Data.MemberInfoList> calcMemSource = null;
                                        if (axis == Data.ReportDefinition.Axes.Columns)
                                        {
                                            columnOffset = range.Column - oGrid.GetColumnsMemberOrigin().X;
                                            columnCount = range.ColumnCount;
                                            calcMemSource = oGrid.MembersOnColumns;
                                        }
                                        else if (axis == Data.ReportDefinition.Axes.Rows)
                                        {
                                            columnOffset = range.Row - oGrid.GetRowsMemberOrigin().Y;
                                            columnCount = range.RowCount;
                                            calcMemSource = oGrid.MembersOnRows;
                                        }

                                        if (calcMemSource != null)
                                        {
                                            Data.MemberInfoList mil = calcMemSource[dimIndex];
                                            for (int i = 0; i < columnCount; ++i)
                                            {
                                                if (mil[columnOffset + i].MemberType == Data.MemberInfo.MemberTypes.Member)
                                                {
                                                    //Found first tuple in the calc-mem's arm, calculate dimIndex based on this
                                                    memberIndex = columnOffset + i;
                                                    blnToggleDrill = false; //I'm not in a calc-mem now, I'm in a member under a calc-mem
                                                    break; 
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!blnToggleDrill)
                        {
                            string[] TupleToSelect = null;
                            // Below the first dimension of a multi-dimension axis, the whole tuple
                            // at memberIndex is recorded by unique name before drilling.
                            // SelectGridCell can then find it again even if its position moves.
                            if (dimIndex > 0 && oGrid.AxisDimensionCount(axis) > 1)
                            {
                                TupleToSelect = new string[oGrid.AxisDimensionCount(axis)];
                                for (int lx = 0; lx < TupleToSelect.Length; lx++)
                                {
                                    TupleToSelect[lx] = (axis == Data.ReportDefinition.Axes.Columns ? oGrid.MembersOnColumns : oGrid.MembersOnRows)[lx][memberIndex].UniqueName;
                                }
                            }


                            DrillAll(WorkbookSet.CreateRange(Target));

                            // Clearing the flag means a drill never triggers the extra RefreshGrid
                            // call below.
                            blnGridRequireRefresh = false;
                            if (TupleToSelect != null)
                            {
                                SelectGridCell(oGrid, axis, TupleToSelect, dimIndex);
                            }
                        }
                        bRet = true;
                    }
                    // A single refresh covers every dialog above that reported a change.
                    if (blnGridRequireRefresh)
                    {
                        this.RefreshGrid(oGrid.Location.Worksheet, oGrid);
                    }
                }
                return bRet;
            }
            catch (Exception exc) // Catch exceptions so the double click still works without the handle
            {
                UserInterface.MessageBox.Show(exc);
                return false;
            }
        }
		/// <summary>
		/// Looks up the member of the first dimension whose unique name matches TupleToSelect[0],
		/// then checks the other dimensions at that same position. The first full match is
		/// activated. When the tuple length differs from the dimension count, nothing is selected.
		/// </summary>
		private void SelectGridCell(Grid oGrid, Data.ReportDefinition.Axes nAxis, string[] TupleToSelect, int nDimension)
		{
			List<Data.MemberInfoList> lstAxis = nAxis == Data.ReportDefinition.Axes.Columns ? oGrid.MembersOnColumns : oGrid.MembersOnRows;
			Data.MemberInfoList oMemList = lstAxis[0];
			bool blnSelected = false;
			if (lstAxis.Count == TupleToSelect.Length)
			{
				for (int nMember = 0; nMember < oMemList.Count && !blnSelected; nMember++)
				{
					if (oMemList[nMember].UniqueName == TupleToSelect[0])
					{
						// Check others match too
						bool blnMatch = true;
						for (int nDim = 1; nDim < lstAxis.Count; nDim++)
						{
							if (lstAxis[nDim][nMember].UniqueName != TupleToSelect[nDim])
							{
								blnMatch = false;
								break;
							}
						}
						if (blnMatch)
						{
							// Select cell at X = nMember, Y = nDimension;
							Point oLoc;
							// On columns, the member index moves X and the dimension index moves
							// Y; rows swap the two. Example: a columns origin of (3,10) with
							// nMember 4 and nDimension 1 gives (7,11).
							if (nAxis == Data.ReportDefinition.Axes.Columns)
							{
								oLoc = oGrid.GetColumnsMemberOrigin();
								oLoc.Offset(nMember, nDimension);
							}
							else
							{
								oLoc = oGrid.GetRowsMemberOrigin();
								oLoc.Offset(nDimension, nMember);
							}

							Worksheet oWorksheet = (Worksheet)oGrid.Location.Worksheet;
							// The worksheet is activated before the cell, so the cell activation
							// targets the visible sheet.
							oWorksheet.Activate();
							((TalmeVio.Model.Range)(Excel.Model.Range)((TalmeVio.Model.Worksheet)oWorksheet).Cells[oLoc]).Activate();
							blnSelected = true;
						}
					}
				}
			}
		}

		private bool ShowGridCalcEditor(Data.ReportDefinition.ILinkedCalculation  oMem
			, Grid oGrid
			, Data.ReportDefinition.Axes axis
			, Microsoft.Office.Interop.Excel.Range oSelection
			)
		{
			// Only ClientCalculatedMember instances open an editor; any other linked calculation
			// returns false.
			if (oMem is Data.ReportDefinition.ClientCalculatedMember)
			{
				Data.ReportDefinition.ClientCalculatedMember  oCalcMem = (Data.ReportDefinition.ClientCalculatedMember)oMem;
				if (UseVueUI)
				{
					// The Vue editor runs through the current dispatcher and counts as a change
					// only when its dialog returns true.
					return System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
						ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IGridCalculationEditor>(
							f => f.Init(oCalcMem, oGrid, WorkbookSet), null, null, null) == true);
				}
				else
				{
					using (UserInterface.Forms.GridCalculationForm oCalculationForm = new UserInterface.Forms.GridCalculationForm())
					{
						Grid tmpGrid;
						List<Data.MemberInfo> tupleList;
						bool isColumns = axis == Data.ReportDefinition.Axes.Columns;
						// The data cell is found by shifting the selection by one position: +1
						// when the calculation is inserted before and -1 otherwise. The shift goes
						// in the second Offset argument for columns and the first for rows.
						Range dataCell = Range.CreateRange(WorkbookSet.GetWorkbook(), oSelection);
						if (isColumns)
						{
							dataCell = (Range)((TalmeVio.Model.Range)dataCell).Offset(0, (oCalcMem.InsertBefore ? 1 : -1));
						}
						else
						{
							dataCell = (Range)((TalmeVio.Model.Range)dataCell).Offset((oCalcMem.InsertBefore ? 1 : -1), 0);
						}
						var otherDimensions = oGrid.MembersOnAxis(axis).Select(dim => dim.UniqueName).ToList();
						// Only the tuple list from the slice is used, and it is passed to the form
						// as context.
						GetDataSlice(dataCell, out tmpGrid, out tupleList, otherDimensions, false); // Ignore returned value in Excel
						// So Selection Edits Gui State.
						oCalculationForm.InitGridCalculation(WorkbookSet, oGrid, oCalcMem, oSelection, isColumns, tupleList);
						// The form opens only for a single-cell selection; a multi-cell selection
						// returns false without showing it.
						if (oSelection.Count == 1)
						{
							if (oCalculationForm.ShowDialog() == DialogResult.OK)
							{
								return true;
							}
						}
						return false;
					}
				}
				
			}
			else
			{
				return false;
			}
		}

		public void ShowManageGridLinks()
        {
            // Report-required grids are refreshed only when the links dialog closes with OK.
            using (UserInterface.Forms.ManageReportLinks manageLinks = new UserInterface.Forms.ManageReportLinks())
            {
                var wrkBook = WorkbookSet.GetWorkbook();

                manageLinks.InitManageReportLinks(WorkbookSet, wrkBook);

                if (manageLinks.ShowDialog() == DialogResult.OK)
                {
                    this.RefreshRequiredReports(wrkBook);
                }
            }
        }

		public Data.Connection ShowManageMDConnections(bool blnSelectConn, Data.Access.QueryTypes type)
		{
			// Same as the three-argument overload, with no capability filter.
			return ShowManageMDConnections(blnSelectConn, type, null);
		}

		public Data.Connection ShowManageMDConnections(bool blnSelectConn, Data.Access.QueryTypes type, TalmeVio.Model.DatabaseCapabilities.Capabilities? requiredCapability)
		{
			// The as cast gives null when the chosen connection is not a Data.Connection, such as
			// a bare relational connection.
			return ShowManageConnections(blnSelectConn, type, requiredCapability) as Data.Connection;
		}

		/// <summary>
		/// Call this to show a connection manager
		/// If only returns connections that satisfy the requiredCapability in addition to the query type
		/// </summary>
		public Data.IConnection ShowManageConnections(bool blnSelectConn, Data.Access.QueryTypes type = Data.Access.QueryTypes.Any, TalmeVio.Model.DatabaseCapabilities.Capabilities? requiredCapability = null)
		{
			// Every connection is retried before the dialog lists them.
			WorkbookSet.DataEngine.RetryAllConnections();
			// Don't refresh data engine yet, as the migrate from workbook may have been done.

			var wb = WorkbookSet.GetWorkbook();
			// The workbook window handle is captured before the dialog, so focus can be returned
			// to it afterwards.
			var hwnd = WorkbookSet.Hwnd;
			// need to store the outputs from the dialog
			Data.Connection conn = null;
			Data.RelationalConnection relconn = null;

			// UseVueUI picks the dialog flavour. The chosen connections come back only through the
			// second callback, so they are stored in the locals above.
			ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IConnectionManager, ViewModel.Forms.IVueConnectionManager>(UseVueUI,
				async f =>
				{
					await f.SetConnections(wb.Connections, wb.RelationalConnections);
					f.PickConnection = blnSelectConn;
					f.QueryType = type;
					f.RequiredCapability = requiredCapability;
				},
				f =>
				{
					conn = f.SelectedMultiDimensionalConnection;
					relconn = f.SelectedRelationalConnection;
				});

			try
			{
				// Failure to reactivate the workbook window is ignored.
				TalmeVio.Core.Interop.DllImports.SetActiveWindow(hwnd);
			}
			catch
			{
				;
			}

			// Falls back to a pivot database when multidimensional queries are required and either
			// a relational connection was picked or the multidimensional one lacks that query
			// type. Example: if the usable types exclude Multidimensional, the mask is empty,
			// HasFlag is false, and a pivot is built.
			if (type == Data.Access.QueryTypes.Multidimensional && ((conn != null && !(WorkbookSet.DataEngine.GetUsableQueryTypes(conn) & type).HasFlag(type)) || relconn != null))
			{
				// User requires a pivot call, but the connection chosen does not provide that QUERY, so go ahead and 
				// create a pivot query from this data source and return that as a connection.
				// SQLServer cube can be successfully used for pivot queries.

				return CreatePivotDB(wb, relconn, conn).Item1;
			}
			// Otherwise the multidimensional connection is preferred over the relational one. Both
			// are null when the dialog is cancelled.
			return (Data.IConnection)conn ?? relconn;
		}

		/// <summary>
		/// Returns (null, null) when no pivot database can be found or built. The relational
		/// connection's stored pivot definition is tried first, then the multidimensional one's.
		/// Only if both fail is the user asked for a table query to build a default database from.
		/// </summary>
		private Tuple<Data.Connection, Data.PivotDefinition.Database> CreatePivotDB(Excel.Model.Workbook book, Data.RelationalConnection sqlConn, Data.Connection conn)
		{
			var ctrl = new TalmeVio.Controller.PivotDataController(WorkbookSet.DataEngine, book);

			Data.Connection mdConn = null;
			Data.PivotDefinition.Database pivotDB = null;

			if (sqlConn == null || !WorkbookSet.DataEngine.TryGetPivotDataDefinition(sqlConn, out pivotDB))
				if (conn == null || !WorkbookSet.DataEngine.TryGetPivotDataDefinition(conn, out pivotDB))
				{
					// The multidimensional connection takes priority as the query source when both
					// are present.
					Data.IConnection dataConn = conn ?? (Data.IConnection)sqlConn;

					Data.ITableQuery tableQ = UserInterface.Forms.TableQueryTypePicker.NewQuery(WorkbookSet, book, dataConn);

					if (tableQ != null)
					{
						//We use the connection to create a pivot connection
						pivotDB = ctrl.BuildDefaultDatabase(tableQ);
					}

				}

			// A found or built database is registered with the controller before a connection is
			// made to point at it.
			if (pivotDB != null)
			{
				ctrl.AddDatabase(pivotDB);

				// The new connection uses the database GUID as its server, its name as the
				// database, and the first cube. It needs at least one cube, and its Id is one the
				// workbook reports as available.
				mdConn = new Data.Connection
				{
					Type = pivotDB.Type,
					SessionID = book.Connections.SessionID,
					Server = new StringVariable(pivotDB.Guid.ToString()),
					Database = new StringVariable(pivotDB.Name),
					Cube = new StringVariable(pivotDB.Cubes[0].Name),
					Id = book.GetAvailableConnectionID()
				};
				// The GUID property ties the connection back to the pivot database, and the server
				// caption is set empty.
				mdConn.Properties["XL3_DB_GUID"] = pivotDB.Guid.ToString();
				mdConn.Properties["XL3_SERVER_CAPTION"] = "";

				// The connection is added to the workbook before the selection links are updated
				// for the new database.
				book.Connections.Add(mdConn);

				var ctrlReportLink = new TalmeVio.Controller.ReportLinkController(book);

				var link = new TalmeVio.Model.DataModel.PivotDefinition.DatabaseLinkedReport(pivotDB);
				ctrlReportLink.UpdateCustomSelectionLinks(link);
			}

			return new Tuple<Data.Connection, Data.PivotDefinition.Database>(mdConn, pivotDB);
		}
		/// <summary>
		/// Displays the dialog for managing OLAP calculations
		/// </summary>
		public void ShowManageMdxCalculations()
		{
			// In both flavours the dialog runs for the current workbook, and the task pane is
			// updated afterwards whatever the dialog returns.
			if (UseVueUI)
			{
				System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
				{
					ViewModel.Forms.FormExtensions.ShowDialog<ViewModel.Forms.IManageSessionCalculations>(
						frm => frm.Init(WorkbookSet.GetWorkbook()),
						null);
				});
			}
			else
			{
				using (UserInterface.Forms.ManageSessionCalculationsForm frm = new UserInterface.Forms.ManageSessionCalculationsForm(WorkbookSet, WorkbookSet.GetWorkbook()))
				{
					frm.ShowDialog();
				}
			}
			this.UpdateTaskPaneIfVisible();
		}
	}
}
