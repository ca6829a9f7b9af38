/*
 * Grid commands for the add-in's Excel surface: drill across, keep only, keep all except, zoom
 * out, exclude, copy, refresh and finding the grid, table, database or cell role under a
 * selection. The editing commands share one shape: read the selected members grouped by grid and
 * then by (axis, dimension index), hand them to a GridController, reapply selection links for each
 * dimension changed, refresh each grid, and finally call RefreshRequiredReports once for the
 * workbook. Each command runs inside ExcelSafeLocale.BeginSafeLocale so interop calls see a
 * consistent locale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.View;
using Table = TalmeVio.Model.Table;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using ReportDefinition = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        #region Private Methods

        /// <summary>
        /// Drills the one selected set of members across to another hierarchy or level; at least
        /// one of the two names must be given. The selection must come from exactly one grid and
        /// one (axis, dimension) pair, otherwise a message is shown and nothing changes.
        /// </summary>
        private void DrillAcross(string hierun, string levelun)
        {
            if (hierun == null && levelun == null) throw new ArgumentNullException();

            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var oWb = WorkbookSet.GetWorkbook();
                var selMembers = GetSelectedMembers();
                if (selMembers.Count != 1)
                {
                    Excel.UserInterface.MessageBox.Show(Resources.TextResources.GetString("drillAcrossOneGridOnly"));
                    return;
                }

                var gridMembers = selMembers.First();
                Grid grid = gridMembers.Key;
                Dictionary<Tuple<ReportDefinition.Axes, int>, List<MemberInfo>> axesDims = gridMembers.Value;
                if (axesDims.Count != 1)
                {
                    Excel.UserInterface.MessageBox.Show(Resources.TextResources.GetString("drillAcrossOneHierOnly"));
                    return;
                }

                var axesDimMembers = axesDims.First();
                // Restrictions are checked only when the grid enforces them in Excel, and then
                // only for column and row axes; a denied permission ends the command silently,
                // with no message.
                if (grid.ApplyRestrictionsInExcel)
                {
                    switch (axesDimMembers.Key.Item1)
                    {
                        case ReportDefinition.Axes.Columns:
                            if (!grid.Permissions.IsPermissionAllowed(GridPermissions.ColumnMembers)) return;
                            break;
                        case ReportDefinition.Axes.Rows:
                            if (!grid.Permissions.IsPermissionAllowed(GridPermissions.RowMembers)) return;
                            break;
                    }
                }

                // The unique names of all selected members become the drill source passed to the
                // controller.
                var membersSummary = axesDimMembers.Value.Select(mem => mem.UniqueName).ToArray();
                // A level name prefixed "NO_DRILL:" carries a hierarchy name instead:
                // "NO_DRILL:[H]" becomes hierun "[H]" with no level. Any other level name is
                // resolved to its hierarchy through the data engine's HIERARCHY_UNIQUE_NAME
                // property.
                if (hierun == null)
                {
                    //No hierarchy height so must be a level
                    if (levelun.StartsWith("NO_DRILL:"))
                    {
                        hierun = levelun.Substring("NO_DRILL:".Length);
                        levelun = null;
                    }
                    else
                    {
                        hierun = WorkbookSet.DataEngine.GetLevelProp(grid.Report.Connection, levelun, "HIERARCHY_UNIQUE_NAME");
                    }
                }
                else if (levelun == null)
                {
                    //No level name so we will use the top level, or the next one if the top has a single member
                    var levels = WorkbookSet.DataEngine.GetHierLevels(grid.Report.Connection, hierun);
                    var topLevel = levels.FirstOrDefault(l => l["LEVEL_NUMBER"] == "0");
                    if (topLevel == null) return;

                    // Cardinality is compared as a string. A top level holding a single member
                    // (such as an all-member) is skipped: if level 0 has cardinality "1", the
                    // drill uses level 1; if that level is absent, the command ends without
                    // drilling.
                    if (topLevel["LEVEL_CARDINALITY"] != "1")
                    {
                        levelun = topLevel["LEVEL_UNIQUE_NAME"];
                    }
                    else
                    {
                        var nextLevel = levels.FirstOrDefault(l => l["LEVEL_NUMBER"] == "1");
                        if (nextLevel == null) return;

                        levelun = nextLevel["LEVEL_UNIQUE_NAME"];
                    }
                }
                GridController oController = new GridController(WorkbookSet.DataEngine, oWb, grid);
                oController.DrillAcross(hierun, levelun, membersSummary);

                var sameAxesDim = axesDimMembers.Key;
                // Selection links are reapplied only for the dimension that was drilled, and only
                // when its axis uses dimension selections.
                if (grid.Report.Axes[sameAxesDim.Item1].UsingDimensionSelections)
                {
                    oWb.ApplySelectionLinks(grid, grid.Report.Axes[sameAxesDim.Item1].Dimensions[sameAxesDim.Item2].UniqueName);
                }

                oWb.RefreshGrid(grid);
                RefreshRequiredReports(oWb);
            }
        }

        /// <summary>
        /// Replaces the member selections of every dimension that has selected cells with exactly
        /// the selected members, across all selected grids. Dimensions on axes not using dimension
        /// selections are left unchanged, but their grid is still refreshed.
        /// </summary>
        internal void KeepOnly()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var oWb = WorkbookSet.GetWorkbook();

                var allSelMembers = GetSelectedMembers();
                foreach (var gridMembers in allSelMembers)
                {
                    Grid grid = gridMembers.Key;
                    foreach (var axesDimMembers in gridMembers.Value)
                    {
                        var sameAxesDim = axesDimMembers.Key;
                        if (grid.Report.Axes[sameAxesDim.Item1].UsingDimensionSelections)
                        {
                            var dim = grid.Report.Axes[sameAxesDim.Item1].Dimensions[sameAxesDim.Item2];
                            // The selections are cleared first so that only the selected members
                            // remain; each member is rebuilt from the connection by unique name
                            // before it is added.
                            dim.ClearMemberSelections();
                            foreach (var member in axesDimMembers.Value)
                            {
                                var memberToKeep = WorkbookSet.DataEngine.InitMember(grid.Report.Connection, member.UniqueName);
                                var msel = new ReportDefinition.MemberSelection(memberToKeep);
                                dim.MemberSelections.Add(msel);
                            }
                            oWb.ApplySelectionLinks(grid, dim.UniqueName);
                        }
                    }

                    oWb.RefreshGrid(grid);
                }

                RefreshRequiredReports(oWb);
            }
        }

        /// <summary>
        /// Inverse of KeepOnly: for each grid, builds a map from each selected dimension (on axes
        /// using dimension selections) to the unique names to drop, then lets the controller keep
        /// all other members in one call.
        /// </summary>
        internal void KeepOnlyExcept()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var wb = WorkbookSet.GetWorkbook();

                var allSelMembers = GetSelectedMembers();
                foreach (var gridMembers in allSelMembers)
                {
                    //Controller
                    Grid grid = gridMembers.Key;
                    GridController controller = new GridController(WorkbookSet.DataEngine, wb, grid);

                    //Select members
                    Dictionary<ReportDefinition.Dimension, List<string>> keepAllExcept
                        = new Dictionary<ReportDefinition.Dimension, List<string>>();
                    foreach (var axesDimMembers in gridMembers.Value)
                    {
                        var sameAxesDim = axesDimMembers.Key;
                        if (grid.Report.Axes[sameAxesDim.Item1].UsingDimensionSelections)
                        {
                            var dim = grid.Report.Axes[sameAxesDim.Item1].Dimensions[sameAxesDim.Item2];
                            keepAllExcept.Add(dim, axesDimMembers.Value.Select(info => info.UniqueName).ToList());
                        }
                    }
                    controller.KeepAllExcept(keepAllExcept);
                    // Links are reapplied only for dimensions that were in the map, after the
                    // controller has changed them all.
                    foreach (var dim in keepAllExcept.Keys)
                    {
                        wb.ApplySelectionLinks(grid, dim.UniqueName);
                    }
                    wb.RefreshGrid(grid);
                }

                RefreshRequiredReports(wb);
            }
        }

        /// <summary>
        /// Zooms out from the selected member cells, either the current Excel selection or the
        /// given range. Cells on axes where CanZoomOutOnAxis is false are dropped before the
        /// controller sees them.
        /// </summary>
        internal void GridZoomOut(bool includeChildren, Excel.Model.Range cells = null)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var wb = WorkbookSet.GetWorkbook();

                var allCells = cells == null
                    ? GetSelectedMembersWithMemberIndexes()
                    : GetSelectedMembersWithMemberIndexes(cells);
                foreach (var kv in allCells)
                {
                    var grid = kv.Key;
                    // Flattens the (axis, dimension) groups into GridMemberCell values carrying
                    // axis, dimension index, the cell's member index, unique name and member type.
                    var selCols = kv.Value.Where(axDimCells => CanZoomOutOnAxis(grid, axDimCells.Key.Item1)).SelectMany(axDimCells => axDimCells.Value, (axDimCells, cell) => new GridMemberCell(axDimCells.Key.Item1, axDimCells.Key.Item2, cell.Item1, cell.Item2.UniqueName, cell.Item2.MemberType));
                    var zoomOuts = new GridController(WorkbookSet.DataEngine, wb, grid).ZoomOut(selCols, includeChildren);
                    // The controller returns the dimensions it changed; a grid with none is
                    // neither relinked nor refreshed.
                    if (zoomOuts.Any())
                    {
                        foreach (var dim in zoomOuts)
                        {
                            wb.ApplySelectionLinks(grid, dim.UniqueName);
                        }
                        wb.RefreshGrid(grid);
                    }
                }

                RefreshRequiredReports(wb);
            }
        }

        /// <summary>
        /// Returns the grid under the range and executes it first if it has never run, so callers
        /// always get a grid with results; returns null when no grid is there.
        /// </summary>
        internal Grid GetActiveGrid(Excel.Model.Range oTarget)
        {
            Grid activeGrid = WorkbookSet.GetGrid(oTarget);

            if (activeGrid != null && !activeGrid.HasBeenExecuted)
            {
                RefreshGrid(oTarget.Worksheet, activeGrid, false);
                RefreshRequiredReports();
            }

            return activeGrid;
        }

        /// <summary>
        /// Same lazy execution as GetActiveGrid, for a table found at the cell's location.
        /// </summary>
        internal Table GetActiveTable(Excel.Model.Range targetCell)
        {
            targetCell.Worksheet.TryGetTable(targetCell.Location, out Table tbl);

            if (tbl != null && !tbl.HasBeenExecuted)
            {
                RefreshTable(targetCell.Worksheet, tbl);
                RefreshRequiredReports();
            }

            return tbl;
        }

        internal bool TryGetActiveTable(Excel.Model.Range targetCell, out Table tbl)
        {
            tbl = GetActiveTable(targetCell);
            return (tbl != null);
        }

        /// <summary>
        /// Finds the first workbook database whose data source is a worksheet table on the target's
        /// sheet whose range contains the target point; null for a null target or no match.
        /// </summary>
        internal Database GetActiveDatabase(Excel.Model.Range oTarget)
        {
            if (oTarget == null) return null;

            var sheetname = oTarget.Worksheet.Name;
            var pt = oTarget.Location;
            return oTarget.Worksheet.Workbook.Databases.Where(db =>
                db.DataSource is
                WorksheetTable wst &&
                wst.TableRange.Worksheet.Name == sheetname &&
                wst.TableRange.ContainsPoint(pt)).FirstOrDefault(); 
        }

        /// <summary>
        /// Removes the tuples under the selected cells. Cells are first grouped by grid, merging
        /// each grid's cells into one interop range with Union, so each grid gets a single
        /// ExcludeTuples call and a single refresh.
        /// </summary>
        internal void Exclude()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var gridRanges = new Dictionary<Grid, Microsoft.Office.Interop.Excel.Range>();

                var xlRange = WorkbookSet.SelectedRange;
                if (xlRange == null)
                {
                    return;
                }
                
                var wb = xlRange.Worksheet.Workbook;
                foreach (Microsoft.Office.Interop.Excel.Range cell in xlRange.ExcelRange)
                {
                    var rng = new Excel.Model.Range(WorkbookSet.GetWorksheet(cell), cell);
                    // GetActiveGrid is called per cell, so an unexecuted grid is executed before
                    // its tuples are read.
                    Grid activeGrid = GetActiveGrid(rng);
                    if (activeGrid != null)
                    {
                        Microsoft.Office.Interop.Excel.Range existingRange;
                        if (gridRanges.TryGetValue(activeGrid, out existingRange))
                        {
                            gridRanges[activeGrid] = WorkbookSet.Application.Union(existingRange, cell);
                        }
                        else
                        {
                            gridRanges.Add(activeGrid, cell);
                        }
                    }
                }

                foreach (var gridRange in gridRanges)
                {
                    var grid = gridRange.Key;
                    var gridCells = new Excel.Model.Range(WorkbookSet.GetWorksheet(gridRange.Value), gridRange.Value);
                    var controller = new GridController(WorkbookSet.DataEngine, wb, grid);
                    controller.ExcludeTuples(gridCells);
                    wb.RefreshGrid(grid);
                }

                RefreshRequiredReports(wb);
            }
        }

        /// <summary>
        /// Copies the grid under the active cell to a destination the user picks; an invalid
        /// location ends the command. The copy runs under a refresh override, and the destination
        /// sheet is activated afterwards.
        /// </summary>
        internal void CopyGrid()
        {
            Grid activeGrid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (activeGrid != null)
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    WorkbookSet.GetWorkbook();

                    var gridDest = ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, null, null, Resources.TextResources.GetString("gridPickCopyDest"), true, true);
                    if (!CheckGridInsertLocation(gridDest)) return;
                    using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
                    {
                        CopyGrid(activeGrid, gridDest, false);
                    }
                    gridDest.Worksheet.Activate();
                }
            }
        }

        /// <summary>
        /// Copies with refresh and without keeping serialisation info.
        /// </summary>
        private Grid CopyGrid(Grid grid, Excel.Model.Range gridDest, bool blnMoveRanges)
        {
            return CopyGrid(grid, gridDest, blnMoveRanges, false);
        }

        /// <summary>
        /// Copies with refresh, keeping serialisation info as asked.
        /// </summary>
        private Grid CopyGrid(Grid grid, Excel.Model.Range gridDest, bool blnMoveRanges, bool keepSerialisationInfo)
        {
            return CopyGrid(grid, gridDest, blnMoveRanges, keepSerialisationInfo, true);
        }

        /// <summary>
        /// A copy that its caller refreshes, as a copied sheet's grids are. No show-less or export
        /// options are kept on a grid here, so the two include flags leave nothing out.
        /// </summary>
        private Grid CopyGrid(Grid grid, Excel.Model.Range gridDest, bool blnMoveRanges, bool doIncludeShowLessOption, bool doIncludeExportOptions, bool keepSerialisationInfo = false)
        {
            return CopyGrid(grid, gridDest, blnMoveRanges, keepSerialisationInfo, false);
        }

        /// <summary>
        /// Does the copy through an ExcelGridController built on the source grid's workbook,
        /// titling the new grid from the destination workbook. When refresh is asked for, the
        /// format sheet is ensured first, then the new grid and the required reports of the
        /// destination workbook are refreshed.
        /// </summary>
        private Grid CopyGrid(Grid grid, Excel.Model.Range gridDest, bool blnMoveRanges, bool keepSerialisationInfo, bool blnRefreshGrid)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var pGrid = new ExcelGridController(WorkbookSet.DataEngine, grid.Location.Worksheet.Workbook).CopyGrid(grid, gridDest, gridDest.Worksheet.Workbook.CreateNewGridTitle(grid), blnMoveRanges, keepSerialisationInfo);

                if (blnRefreshGrid)
                {
                    WorkbookSet.EnsureFormatSheetExists(gridDest.Worksheet.Workbook);
                    RefreshGrid(gridDest.Worksheet, pGrid, false);
                    RefreshRequiredReports(gridDest.Worksheet.Workbook);
                }

                return pGrid;
            }
        }

        private void CheckConnectionIsInWorkbook(Excel.Model.Workbook book, ITableQuery query, Connection conn)
        {
            new WorkbookController(book).CheckConnectionIsInWorkbook(query, conn);
        }

        internal MemberInfo.MemberTypes GetGridCellLocation(Excel.Model.Range oTarget)
        {
            return GetGridCellLocation(oTarget, out _, out _);
        }

        /// <summary>
        /// Classifies a cell for formatting. Both outputs start as Data; a member cell becomes
        /// ColumnMember or RowMember, with a column or row dimension label as sub-location when the
        /// member has children. Position then overrides: a cell on the Filters axis becomes
        /// SlicerTitle and SlicerItem, and an axis label cell becomes DimensionLabel for both. For
        /// example, a row header cell of a member with children yields RowMember and
        /// RowDimensionLabel.
        /// </summary>
        internal MemberInfo.MemberTypes GetGridCellLocation(Excel.Model.Range oTarget, out GridFormatType oMainLocation, out GridFormatType oSubLocation)
        {
            oMainLocation = GridFormatType.Data;
            oSubLocation = GridFormatType.Data;

            Grid grid;
            ReportDefinition.Axes axes;
            MemberInfo mem;
            int axesIndex;
            if (GetGridMember(oTarget, out grid, out axes, out axesIndex, out mem))
            {
                oMainLocation = axes == ReportDefinition.Axes.Columns ? GridFormatType.ColumnMember : GridFormatType.RowMember;

                if (MemberDisplay.IsFlagSet(mem.DisplayInfo, MemberDisplayInfo.HasChildren))
                {
                    oSubLocation = axes == ReportDefinition.Axes.Columns ? GridFormatType.ColumnDimensionLabel : GridFormatType.RowDimensionLabel;
                }
            }

            if (grid != null)
            {
                var pt = oTarget.Location;

                ReportDefinition.Axes axesCheck;
                int offset;

                // Only axesCheck is used from this lookup; axesIndex is overwritten and offset is
                // not read.
                grid.GetMemberPosition(pt, out axesCheck, out axesIndex, out offset);
                if (axesCheck == ReportDefinition.Axes.Filters)
                {
                    oMainLocation = GridFormatType.SlicerTitle;
                    oSubLocation = GridFormatType.SlicerItem;
                }
                else if (grid.GetAxisLabel(pt) != ReportDefinition.Axes.Unknown)
                {
                    oMainLocation = GridFormatType.DimensionLabel;
                    oSubLocation = GridFormatType.DimensionLabel;
                }
            }

            return mem.MemberType;
        }

        /// <summary>
        /// Wraps GetActiveGrid for the active cell, showing any exception in a message box and
        /// returning null instead of throwing.
        /// </summary>
        internal Grid GetActiveGrid()
        {
            try
            {
                return GetActiveGrid(WorkbookSet.ActiveCell);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
            return null;
        }

        /// <summary>
        /// Refreshes the grid found at a range the active sheet evaluates from the given text;
        /// nothing happens without an active sheet, a range or a grid there. Errors are shown, not
        /// thrown.
        /// </summary>
        internal void RefreshGrid(string grid)
        {
            try
            {
                if (WorkbookSet.ActiveSheet == null) return;

                Excel.Model.Range oGridRange = (Excel.Model.Range)WorkbookSet.ActiveSheet.EvaluateRange(grid);
                if (oGridRange != null)
                {
                    Grid oGrid = WorkbookSet.GetGrid(oGridRange);
                    if (oGrid != null) RefreshGrid(WorkbookSet.ActiveSheet, oGrid, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        internal void InsertMessageLineChart()
        {
            //Because Microsoft's VSTO has trouble interoping with msoev and msomsg, we need to cheat a bit
            //See https://connect.microsoft.com/VisualStudio/feedback/details/578639

            if (_messageAddin == null)
            {
                // The message add-in object is looked up once and cached; its members are called
                // by name through reflection.
                _messageAddin = GetMessageAddin();
            }

            if (_messageAddin != null)
            {
                _messageAddin.GetType().InvokeMember("CreateLineChart",
                  System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                  System.Reflection.BindingFlags.InvokeMethod, null,
                  _messageAddin, null);
            }

            // After the chart is created, its data comes from the active grid's data area; without
            // a grid the chart stays empty.
            Grid grid = GetActiveGrid();
            if (grid == null) return;

            // The data area is treated as zero-based while interop Cells is one-based, hence the
            // -1/+1 pairs. With Left 2 and Right 5, columns 3 to 5 are used; labels come from the
            // row above the data area, values from the active cell's row.
            Rectangle rDataArea = grid.GetDataArea();
            int iStartColumn = rDataArea.Left;
            int iEndColumn = rDataArea.Right;
            int iRow = Application.ActiveCell.Row - 1;
            int iColumnHeader = rDataArea.Top - 1;

            Microsoft.Office.Interop.Excel.Worksheet worksheet = (Microsoft.Office.Interop.Excel.Worksheet)Application.ActiveSheet;
            Microsoft.Office.Interop.Excel.Range XAxisLabels = worksheet.Range[worksheet.Cells[iColumnHeader + 1, iStartColumn + 1], worksheet.Cells[iColumnHeader + 1, iEndColumn]];
            Microsoft.Office.Interop.Excel.Range YAxisData = worksheet.Range[worksheet.Cells[iRow + 1, iStartColumn + 1], worksheet.Cells[iRow + 1, iEndColumn]];

            object[] args = { YAxisData, XAxisLabels };

            if (_messageAddin != null)
            {
                _messageAddin.GetType().InvokeMember("UpdateChartData",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.InvokeMethod, null,
                _messageAddin, args);
            }
        }

        /// <summary>
        /// Refreshes the selected grid in full while the serialiser's refresh override is active.
        /// </summary>
        internal void RefreshGridWithOverride()
        {
            using (var _ = ExcelBookReportsSerialiser.BeginRefreshOverride(true))
            {
                RefreshSelectedGrid(false);
            }
        }

        /// <summary>
        /// Refreshes the grid at the active cell, or the whole grid when updateNumbersOnly is
        /// false.
        /// </summary>
        internal void RefreshSelectedGrid(bool blnUpdateNumbersOnly)
        {
            Excel.Model.Range rngActiveCell = WorkbookSet.ActiveCell;
            Grid grid = WorkbookSet.GetGrid(rngActiveCell);
            RefreshGrid(WorkbookSet.ActiveSheet, grid, blnUpdateNumbersOnly);
        }

        private void RefreshGrid(TalmeVio.Model.Worksheet sheet, Grid grid, bool updateNumbersOnly)
        {
            RefreshGrid(sheet, grid, null, updateNumbersOnly);
        }

        /// <summary>
        /// Opens the designer for the object under the active cell, checking in order a grid, then
        /// a table, then a query generator; with none there, nothing happens.
        /// </summary>
        internal void DesignSelectedObject()
        {
            var activeCell = WorkbookSet.ActiveCell;

            var grid = WorkbookSet.GetGrid(activeCell);
            var tbl = WorkbookSet.GetTable(activeCell);
            if (grid != null)
            {
                EditGrid();
            }
            else if (tbl != null)
            {
                TableEdit();
            }
            else if (WorkbookSet.ActiveSheet.TryGetQueryGenerator(WorkbookSet.ActiveCell.Location, out QueryGenerator queryGen))
            {
                EditQueryGenerator(queryGen);
            }
        }
        #endregion Private Methods
    }
}
