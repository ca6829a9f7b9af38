/*
 * Runs the worksheet actions that work on report grids and lookup formulas: clearing set
 * functions, changing subtotal settings, transposing, drillthrough, writeback spreading, copying
 * data between measures and editing cell parameters. Most actions read the active workbook,
 * worksheet, cell and grid from WorkbookSet, change the grid's report definition or grid flags,
 * then refresh the grid and call RefreshRequiredReports so dependent reports follow. Static
 * helpers sort grid cells into real members, non-members (non-Member types or KPI folders) and
 * microchart members, and CheckCellInGridDataAndRealMembers uses the first two to gate grid
 * drillthrough. Each drillthrough path builds a Grid: the live one with a selected cell ordinal, a
 * narrowed clone, or a new grid built from a lookup formula. It then hands that grid to
 * DoDrillthrough, which shows a form and serialises the result at a range picked by
 * GetDefaultInsertRange.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Web.WebView2.Core;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.Reflection;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Xml.Serialization;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.ViewModel.Forms.Planning;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using ValueTuple = TalmeVio.Data.ValueTuple;
using WritebackController = TalmeVio.Excel.Controller.WritebackController;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// The Core object is the main part of the add-in.
    /// There should only ever be one core object instantiated regardless of how many workbooks open.
    /// </summary>
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
        {

            #region Grid Actions
            /// <summary>
            /// Clears set functions on a grid and then refreshes it, returning with no change when
            /// there is no active cell. With ClearColumnsAndRows, both axes are cleared on the grid
            /// under the active cell. Otherwise only the axis opposite the member under oTarget is
            /// cleared. The refresh runs on whatever grid the chosen branch produced, including
            /// when GetDimensionMember returns false.
            /// </summary>
            internal void ApplyGridClear(Range oTarget, bool ClearColumnsAndRows = false) {
                Range ActiveCell = WorkbookSet.ActiveCell;
                if (ActiveCell == null)
                {
                    return;
                }
                Workbook book = WorkbookSet.GetWorkbook();

                Grid grd;
                if (ClearColumnsAndRows)
                {
                    grd = WorkbookSet.GetGrid(ActiveCell);
                    ExcelGridController excelGridController = this.GetGridController(book, grd);
                    excelGridController.ClearSetFunctions(Data.ReportDefinition.Axes.Columns);
                    excelGridController.ClearSetFunctions(Data.ReportDefinition.Axes.Rows);
                }
                else
                {
                    // This should work on both column and row members
                    //because once you do it on a row for eg. you should be able to do a single sent to excel to clear it on the column.
                    Data.ReportDefinition.Dimension oDim;
                    Data.MemberInfo oMem;
                    if (GetDimensionMember(oTarget, out grd, out oDim, out oMem))
                    {
                        // Picks the opposite axis: a member on Columns clears Rows, and a member
                        // on Rows or any other axis clears Columns.
                        Data.ReportDefinition.Axes oAxis = oDim.Dimensions.Axis.ID == Data.ReportDefinition.Axes.Columns ? Data.ReportDefinition.Axes.Rows : Data.ReportDefinition.Axes.Columns;
                        GetGridController(book, grd).ClearSetFunctions(oAxis);
                    }
                }

                book.RefreshGrid(grd);
                RefreshRequiredReports(book);
            }

            /// <summary>
            /// Flips the subtotal calculation location of the dimension under the target cell.
            /// Right becomes Left, and any other value becomes Right. When no dimension is found,
            /// nothing changes and nothing is refreshed.
            /// </summary>
            internal void ApplySubtotalLocationToggle(Range oTarget) {
                Workbook book = WorkbookSet.GetWorkbook();

                // get ID of grid and the current value, then toggle it and refresh grid
                Grid grd = GetActiveGrid(oTarget);
                Data.ReportDefinition.Dimension dimension = GetGridDimension(grd, oTarget.ExcelRange);
                if (dimension != null)
                {

                    // The comparison is only against Right, so a location that is neither Right
                    // nor Left still ends up as Right.
                    if (dimension.Subtotal.CalculationLocation == Subtotal.CalculationLocations.Right)
                    {
                        dimension.Subtotal.CalculationLocation = Subtotal.CalculationLocations.Left;
                    }
                    else
                    {
                        dimension.Subtotal.CalculationLocation = Subtotal.CalculationLocations.Right;
                    }

                    book.RefreshGrid(grd);
                    RefreshRequiredReports(book);
                }
            }

            /// <summary>
            /// Flips the subtotal change trigger of the dimension under the target cell.
            /// DimensionAndPrecedents becomes Dimension, and any other value becomes
            /// DimensionAndPrecedents. The grid refreshes only when a dimension was found.
            /// </summary>
            internal void ApplySubtotalToggle(Range oTarget) {
                Workbook book = WorkbookSet.GetWorkbook();

                // get ID of grid and the current value, then toggle it and refresh grid
                Grid grd = GetActiveGrid(oTarget);
                Data.ReportDefinition.Dimension dimension = GetGridDimension(grd, oTarget.ExcelRange);
                if (dimension != null)
                {

                    if (dimension.Subtotal.ChangeTrigger == Subtotal.ChangeTriggers.DimensionAndPrecedents)
                    {
                        dimension.Subtotal.ChangeTrigger = Subtotal.ChangeTriggers.Dimension;
                    }
                    else
                    {
                        dimension.Subtotal.ChangeTrigger = Subtotal.ChangeTriggers.DimensionAndPrecedents;
                    }

                    // force refresh since model has not otherwise changed
                    book.RefreshGrid(grd);
                    RefreshRequiredReports(book);
                }
            }

            /// <summary>
            /// Sets the subtotal aggregate of the dimension under the target cell to aggType. The
            /// trigger is reset to Dimension and the grid refreshes only when the aggregate
            /// actually changes, so choosing the current value does nothing.
            /// </summary>
            internal void ApplySubtotals(AggregateTypes aggType, Range oTarget) {
                Workbook book = WorkbookSet.GetWorkbook();

                // get ID of grid and the current value, then toggle it and refresh grid
                Grid grd = GetActiveGrid(oTarget);
                Data.ReportDefinition.Dimension dimension = GetGridDimension(grd, oTarget.ExcelRange);
                if (dimension != null)
                {
                    // special case - if we are toggling on and we are off, apply to an enclosing left located subtotal instead
                    if (dimension.Subtotal.AggregateFunction == AggregateTypes.None && aggType == AggregateTypes.None)
                    {
                        // This branch runs only when both the current and the requested aggregate
                        // are None. It looks at the dimension just before this one on the same
                        // axis. If that enclosing dimension has a non-None aggregate located Left,
                        // it becomes the target, and the assignment below switches it to None.
                        // Example: axis [Year, Month], target Month with None, Year with Sum at
                        // Left: Year is set to None and the grid refreshes.
                        Data.ReportDefinition.Axes oAxis = grd.Report.WhichAxis(dimension.UniqueName);
                        int index = grd.Report.Axes[oAxis].Dimensions.IndexOf(dimension);
                        // Index 0 has no enclosing dimension, so the target stays and the
                        // None-to-None comparison below leaves everything unchanged.
                        if (index > 0)
                        {
                            Data.ReportDefinition.Dimension enclosingDimension = grd.Report.Axes[oAxis].Dimensions[index - 1];
                            if (enclosingDimension.Subtotal.AggregateFunction != AggregateTypes.None
                                && enclosingDimension.Subtotal.CalculationLocation == Subtotal.CalculationLocations.Left)
                            {
                                dimension = enclosingDimension;
                            }
                        }
                    }

                    if (dimension.Subtotal.AggregateFunction != aggType)
                    {
                        dimension.Subtotal.AggregateFunction = aggType;
                        dimension.Subtotal.ChangeTrigger = Subtotal.ChangeTriggers.Dimension;

                        book.RefreshGrid(grd);
                        RefreshRequiredReports(book);
                    }
                }
            }

            /// <summary>
            /// Inverts the grid's MergeClientSubtotals flag and refreshes it. The report definition
            /// is not touched.
            /// </summary>
            internal void MergeSubtotalsToggle(Range target) {
                Workbook book = WorkbookSet.GetWorkbook();
                Grid grd = GetActiveGrid(target);

                grd.MergeClientSubtotals = !grd.MergeClientSubtotals;
                book.RefreshGrid(grd);

                RefreshRequiredReports(book);
            }

            #endregion

            /// <summary>
            /// Checks whether the column is a Column of NonMembers ( created by expanding KPI folders )
            /// </summary>
            /// <param name="grd"></param>
            /// <param name="Column"></param>
            /// <returns></returns>
            public static Boolean CheckColumnIsNonMember(Grid grd, int Column)
            {
                // Scans the column-axis member cells whose member counts as a non-member, and
                // returns true when any of them sits in the given column, compared by Point.X.
                foreach (Point columnMemberCell in grd.FindMemberCells(Data.ReportDefinition.Axes.Columns,
                    (mi) => MemberInfoIsNonMember(grd, mi)))
                {
                    if (columnMemberCell.X == Column)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Row counterpart of CheckColumnIsNonMember: matches non-member cells on the row axis
            /// by Point.Y.
            /// </summary>
            public static Boolean CheckRowIsNonMember(Grid grd, int Row)
            {
                foreach (Point rowMemberCell in grd.FindMemberCells(Data.ReportDefinition.Axes.Rows,
                    (mi) => MemberInfoIsNonMember(grd, mi)))
                {
                    if (rowMemberCell.Y == Row)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A member counts as a non-member when its type is anything other than Member, or when
            /// it is a Member whose unique name matches a KPI folder caption.
            /// </summary>
            static bool MemberInfoIsNonMember(Grid grd, MemberInfo mi)
            {
                if (mi.MemberType != MemberInfo.MemberTypes.Member)
                {
                    return true;
                }

                return IsKpi(grd, mi.UniqueName);
            }

            static bool IsKpi(Grid grd, string mem)
            {
                // Special member that represent a Kpi being a folder
                // NOTE check may give a false positive for non-kpi measures which contain a [ character ( in which case all these tests are needed)
                Boolean IsKpi = false;
                // The prefix test is a quick filter. Only names starting with the measures
                // hierarchy unique name go on to the exact comparison against each KPI selection.
                if (! String.IsNullOrEmpty(mem) && mem.StartsWith(grd.Report.MeasuresHierarchyUniqueName))
                {
                    foreach (MemberSelection MemSel in grd.Report.MeasuresDimension.MemberSelections)
                    {
                        if (MemSel.Item is Kpi)
                        {
                            Kpi k = (Kpi)MemSel.Item;
                            // The expected name is the measures hierarchy name, then ".[", the KPI
                            // caption including its part, then "]". For hierarchy H and caption C,
                            // only "H.[C]" matches.
                            if (mem == (grd.Report.MeasuresHierarchyUniqueName + ".[" + k.GetCaptionIncludingPart() + "]"))
                            {
                                IsKpi = true;
                                break;
                            }
                        }
                    }
                }
                return IsKpi;
            }

            /// <summary>
            /// Checks if the point is labelled with a member which is a sparkchart.
            /// </summary>
            /// <param name="grd"></param>
            /// <param name="point"> The point to check</param>
            /// <returns>Determines whether the point is a member of a sparkchart.</returns>
            public static Boolean CheckPointIsSparkChartMember(Grid grd, Point point, out Point memberPoint)
            {
                // memberPoint is set to Point.Empty up front, so every false result leaves it
                // empty.
                memberPoint = Point.Empty;
                Data.ReportDefinition.Axes axis;
                Int32 axisIndex;
                Int32 memberIndex;
                // Classifies the point into an axis and the tuple and member indexes used below.
                grd.GetMemberPosition(point, out axis, out axisIndex, out memberIndex);
                if (axis == Data.ReportDefinition.Axes.Columns || axis == Data.ReportDefinition.Axes.Rows)
                {
                    // If the data has been retrieved from a cube then knowledge of whether
                    // a member is a microchart might not be known because this information
                    // is not part of the report definition.
                    if (grd.HasBeenExecuted)
                    {
                        // Reads the microchart flag from the executed member tuples, indexed first
                        // by axisIndex and then by memberIndex. A column or row cell on a grid
                        // that has not been executed falls through to false.
                        Boolean ret = (axis == Data.ReportDefinition.Axes.Columns ? grd.MembersOnColumns : grd.MembersOnRows)[axisIndex][memberIndex].IsMicroChartMember;
                        if (ret)
                        {
                            memberPoint = point;
                        }
                        return ret;
                    }
                }
                else if (axis == Data.ReportDefinition.Axes.Header)
                {
                    // For header cells, the result comes from the labelling member. It is the
                    // first column microchart member in the same column, else the first row
                    // microchart member in the same row. memberPoint reports that member cell, not
                    // the header cell.
                    foreach (Point columnMemberCell in grd.FindMemberCells(Data.ReportDefinition.Axes.Columns,
                        (mi) => mi.IsMicroChartMember))
                    {
                        if (columnMemberCell.X == point.X)
                        {
                            memberPoint = columnMemberCell;
                            return true;
                        }
                    }

                    foreach (Point rowMemberCell in grd.FindMemberCells(Data.ReportDefinition.Axes.Rows,
                        (mi) => mi.IsMicroChartMember))
                    {
                        if (rowMemberCell.Y == point.Y)
                        {
                            memberPoint = rowMemberCell;
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Checks whether the xl3cell is a data cell.
            /// (If it was empty or a formula it will be calc, if it contains a non number it
            /// is either a label ( the member is a label or kpi label) or it's a static (text) cell).
            /// Checks whether the real member is a NonMember i.e. a KPI folder.
            /// </summary>
            /// <param name="xl3cell"></param>
            /// <returns></returns>
            internal bool CheckCellInGridDataAndRealMembers(Range xl3cell, Grid grid)
            {
                // Returns true only for cells located as Data whose column and row hold no
                // non-member. The cell's Column and Row are compared directly with member-cell X
                // and Y.
                GridFormatType cellType;
                GridFormatType cellSubType;
                GetGridCellLocation(xl3cell, out cellType, out cellSubType);
                if (cellType != GridFormatType.Data)
                {
                    return false;
                }
                if (CheckColumnIsNonMember(grid, xl3cell.Column))
                {
                    return false;
                }
                if (CheckRowIsNonMember(grid, xl3cell.Row))
                {
                    return false;
                }
                return true;
            }


            #region Transpose

            /// <summary>
            /// Swaps the Columns and Rows axes of the report under the active cell and refreshes
            /// the grid with false as the third argument, which DoGridSpread uses for its
            /// numbers-only choice. Any exception is shown in a message box instead of propagating.
            /// </summary>
            internal void DoTransposeGrid()
            {
                try
                {
                    Workbook book = WorkbookSet.GetWorkbook();
                    Worksheet sheet = WorkbookSet.GetWorksheet();
                    Grid grd = WorkbookSet.GetGrid(WorkbookSet.ActiveCell);
                    if (grd == null) return;

                    grd.Report.Axes.Swap(Data.ReportDefinition.Axes.Columns, Data.ReportDefinition.Axes.Rows);
                    RefreshGrid(sheet, grd, false);

                    RefreshRequiredReports(book);
                }
                catch (Exception err)
                {
                    TalmeVio.Excel.UserInterface.MessageBox.Show(err);
                }
            }

            #endregion

            #region DrillThroughGrid


            /// <summary>
            /// Do a drillthrough operation on a grid.
            /// </summary>
            internal void DoDrillthroughGrid()
            {
                // Drillthrough from the active data cell of a grid. Non-data cells and cells in
                // KPI-folder or non-member columns or rows are rejected with a message.
                Workbook book = WorkbookSet.GetWorkbook();
                Worksheet sheet = WorkbookSet.GetWorksheet();
                Range oTarget = WorkbookSet.ActiveCell;
                Grid grd = GetActiveGrid(oTarget);

                if (grd == null) return;


                if (!CheckCellInGridDataAndRealMembers(oTarget, grd))
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));
                    return;
                }

                try
                {
                    Point pt = grd.GetDataOrigin();
                    //need to adjust these for starting at 0
                    int dataColumn = oTarget.Column - pt.X;
                    int dataRow = oTarget.Row - pt.Y;
                    Grid grdSetup;
                    // When the engine supports drillthrough for this connection and the report has
                    // a server resource ID, the live grid is used with its SelectedCellOrdinal set
                    // to the clicked cell. Otherwise a clone gets a refreshed connection and is
                    // narrowed to the selected cell, so the live grid's definition is left alone.
                    if (DatabaseCapabilities.Enabled(WorkbookSet.DataEngine, grd.Report.Connection, DatabaseCapabilities.Capabilities.Drillthrough) && grd.Report.ServerResourceID != null)
                    {
                        ExcelGridController grdController = GetGridController(book, grd);

                        grd.Report.SelectedCellOrdinal = grdController.GetCellOrdinal(new Point(dataColumn, dataRow));
                        grdSetup = grd;

                    }
                    else
                    {
                        grdSetup = grd.Clone(WorkbookSet.DataEngine, book);
                        book.UpdateConnection(grdSetup.Report);

                        ExcelGridController grdController = GetGridController(book, grdSetup);
                        grdController.GridSetupForSelectedCell(dataColumn, dataRow);
                    }

                    // The insert range is searched below the original grid in both branches, even
                    // when drillthrough runs on the clone.
                    DoDrillthrough(grdSetup, GetDefaultInsertRange(sheet, grd));
                }
                finally
                {
                    // Resets the ordinal on the live grid even when drillthrough throws. This
                    // keeps a selected cell from staying on the report after the action.
                    grd.Report.SelectedCellOrdinal = -1;
                }
            }
            #endregion

            #region DrillThroughFormula

            /// <summary>
            /// Do a drillthrough operation on a single lookup formula.
            /// </summary>
            internal void DoDrillthroughFormula()
            {
                // Drillthrough from a single lookup formula in the active cell. It stops silently
                // when the formula arguments cannot be evaluated or the connection slot they name
                // is null.
                if (WorkbookSet.ActiveCell == null) return;

                Workbook book = WorkbookSet.GetWorkbook();
                Worksheet sheet = WorkbookSet.GetWorksheet();
                Range selectedCell = WorkbookSet.ActiveCell;
                int connectionIndex;
                string[] slicerDefinitions;
                string[] memberNames;
                var argSniff = book.ArgumentSniffer;
                if (!argSniff.EvaluateXL3LookupArguments(selectedCell, out connectionIndex, out slicerDefinitions, out memberNames))
                {
                    return;
                }

                Connection connection = book.Connections[connectionIndex];
                if (connection == null)
                {
                    return;
                }

                //base the drillthrough result set on a formula retrieving all the rows in the cube that contribute to that formula
                var formulaMembers = book.QueryEngine.ConvertFormulaWithMembers(connection, memberNames);

                // A fresh grid is built with a report on the formula's connection, then set up
                // from the formula's slicer definitions and converted members. The live report is
                // not used here.
                Grid grd = new Grid();
                grd.Report = WorkbookSet.DataEngine.BuildReport(connection, false);
                ExcelGridController grdController = GetGridController(book, grd);
                grdController.SetupReportFromLookupFormula(slicerDefinitions, formulaMembers);
                // The search for an empty insert cell starts from the active cell itself.
                DoDrillthrough(grd, GetDefaultInsertRange(sheet, WorkbookSet.ActiveCell));
            }
            #endregion

            #region Actions on Formula
            /// <summary>
            /// Shows a form for adding any action on a formula cell.
            /// </summary>
            internal void DoActionsFormula()
            {
                // Shows the modal actions form for the active cell. The using block disposes the
                // form when the dialog closes.
                Range oTarget = WorkbookSet.ActiveCell;

                if (oTarget == null)
                {
                    return;
                }

                using (ActionsForm F = new ActionsForm())
                {
                    F.InitCellActions(WorkbookSet, oTarget);
                    F.ShowDialog();
                }
            }
            #endregion

            #region Writing back to a formula cell
            /// <summary>
            /// Writes a spread value back through the active lookup formula. ConvertToUniqueNames
            /// is forced on so members come back as unique names, and the finally block restores
            /// the previous setting on every exit, including the early returns.
            /// </summary>
            internal void DoFormulaSpread()
            {
                var book = WorkbookSet.GetWorkbook();
                var sheet = WorkbookSet.GetWorksheet();
                var xl3cell = WorkbookSet.ActiveCell;

                var restore = book.ArgumentSniffer.ConvertToUniqueNames;
                try
                {
                    book.ArgumentSniffer.ConvertToUniqueNames = true;
                    string[] mems;

                    int connectionIndex;
                    string[] slicerDefinitions;
                    book.ArgumentSniffer.EvaluateXL3LookupRWArguments(xl3cell, out connectionIndex, out slicerDefinitions, out mems);

                    Connection conn = book.Connections[connectionIndex];
                    if (conn == null) return;

                    SpreadInstruction spread = null;
                    bool refreshNumbersOnly = true;
                    var val = xl3cell.Value;
                    // A non-numeric cell value, such as text or an empty cell, reaches the editor
                    // as 0.
                    double dbl = (val is double) ? (double)val : 0;
                    // spread is only set by the dialog's result callback. A null spread after the
                    // dialog ends the action without writing.
                    FormExtensions.ShowDialog<IWritebackSpreadEditor>(f => f.SetContext(conn, mems, false, dbl), f =>
                    {
                        spread = f.Spread;
                        refreshNumbersOnly = f.RefreshNumbersOnly;
                    });

                    if (spread == null) return;

                    // The tuple carries the cell's current value, the spread instruction, the
                    // member names and a fixed operation string, and is written as a batch of one.
                    ValueTuple vt = new ValueTuple(xl3cell.Value, spread, mems, "TM1_CUBE_SPREAD", null);
                    WorkbookSet.DataEngine.GetAccessor(conn).ExecuteWriteback(conn, new[] { vt }, book.WritebackOptions.ToDataOptions());
                    // Recalculates only this cell so the formula reflects the written value
                    // without a full workbook recalculation.
                    xl3cell.ExcelRange.Calculate();
                }
                finally
                {
                    book.ArgumentSniffer.ConvertToUniqueNames = restore;
                }
            }

            /// <summary>
            /// Spreads a value into a grid data cell. The spread dialog and writeback run only for
            /// the AnalysisServices connection type. Other connection types skip straight to the
            /// refresh, with refreshNumbersOnly still true.
            /// </summary>
            internal void DoGridSpread()
            {
                var book = WorkbookSet.GetWorkbook();
                var sheet = WorkbookSet.GetWorksheet();
                var xl3cell = WorkbookSet.ActiveCell;
                var grid = GetActiveGrid(xl3cell);
                if (grid == null) return;

                var con = new GridController(WorkbookSet.DataEngine, book, grid);
                string[] sliceMems;

                // The member list combines the cell's grid slice with the filter-cell members. A
                // failure has already been reported to the user inside the helpers.
                if (!TryGetGridCellMembers(xl3cell, out sliceMems)) return;

                var val = xl3cell.Value;
                double dbl = (val is double) ? (double)val : 0;
                bool refreshNumbersOnly = true;
                if (grid.Report.Connection.Type == ConnectionType.AnalysisServices)
                {
                    SpreadInstruction spread = null;

                    FormExtensions.ShowDialog<IWritebackSpreadEditor>(f => f.SetContext(grid.Report.Connection, sliceMems, true, dbl), f =>
                    {
                        spread = f.Spread;
                        refreshNumbersOnly = f.RefreshNumbersOnly;
                    });


                    if (spread == null) return;

                    var origin = grid.GetDataOrigin();
                    // Offset of the cell from the data origin, handed to CreateValueTuple along
                    // with the cell and the grid's spread method.
                    var originOffset = new Point(xl3cell.Column - origin.X, xl3cell.Row - origin.Y);
                    var vt = con.CreateValueTuple(null, spread, null, sliceMems, grid.WritebackOptions.SpreadMethod, null, xl3cell, originOffset);
                    WorkbookSet.DataEngine.GetAccessor(grid.Report.Connection).ExecuteWriteback(grid.Report.Connection, new[] { vt }, grid.WritebackOptions.ToDataOptions());
                }

                // refreshNumbersOnly can be switched to false by the spread dialog. Otherwise only
                // numbers are refreshed.
                RefreshGrid(sheet, grid, refreshNumbersOnly);
                RefreshRequiredReports(book);
            }

            /// <summary>
            /// Builds the unique names for a grid cell: slice members first, then the grid's filter
            /// members. Example: slice [A],[B] and filters [C] give [A],[B],[C]. On failure,
            /// members is null and the result is false.
            /// </summary>
            private bool TryGetGridCellMembers(Range xl3cell, out string[] members) {

                List<MemberInfo> sliceMems;
                Grid grid;
                if (!GetDataSlice(xl3cell, out grid, out sliceMems, 
                    new List<string>(),  //No need for member selection definintions from filter cells here
                     true)) //Set to true to include the filter cell member as well as anything from the grid.
                {
                    //This may function in bare formulas as well
                    //GetDataSlice() already presents the messages to the user where appropriate.
                    members = null;
                    return false;
                }

                // Need to add the slicer on the filter cells to the member collection otherwise when a grid exists
                // both the grid and the filter cell get passed in we can end up specying the same dimension twice.
                // This causes a data error
                IEnumerable<string> filters;
                if (!TryGetGridFilters(grid, xl3cell, out filters)) {
                    members = null;
                    return false;
                }
                
                members = sliceMems.Select( mem => mem.UniqueName).Concat(filters).ToArray();
                return true;
            }

            /// <summary>
            /// Copies data from the cell's measure to a measure the user picks, over the cell's
            /// slice. When the cell is not in a data slice, it falls back to a member cell and
            /// builds the slice from the member at axisIndex of every tuple on that axis.
            /// </summary>
            internal void DoGridCopyData()
            {
                Workbook book = WorkbookSet.GetWorkbook();
                Worksheet sheet = WorkbookSet.GetWorksheet();
                Range xl3cell = WorkbookSet.ActiveCell;
                Grid grid = GetActiveGrid(xl3cell);

                if (grid == null) return;

                var controller = new GridController(this.WorkbookSet.DataEngine, book, grid);
                List<MemberInfo> sliceMems;
                if (!GetDataSlice(xl3cell, out grid, out sliceMems, new List<string>(), true))
                {
                    MemberInfo mem;
                    Data.ReportDefinition.Axes axis;
                    int intersectionIndex;
                    int axisIndex;
                    // Returns silently when the cell is neither a data cell nor a grid member
                    // cell.
                    if (!GetGridMember(xl3cell, out grid, out axis, out intersectionIndex, out mem, out axisIndex))
                    {
                        return;
                    }

                    sliceMems = new List<MemberInfo>();
                    var axisMembers = grid.MembersOnAxis(axis);
                    for (int axisMemberIndex = 0; axisMemberIndex < axisMembers.Count; axisMemberIndex++)
                    {
                        // Get memberinfo for specific index value of axis member and add to sliceMems
                        sliceMems.Add(axisMembers[axisMemberIndex][axisIndex]);
                    }

                }

                var defs = new List<List<string>>();
                using (new UnknownElementReader(book.ReadCustomXml))
                    defs = this.WorkbookSet.DataEngine.GetFilterMembers(grid.Report, true);
                // Only filters with exactly one selected member join the slice. Multi-member
                // filter selections are left out.
                var currentMembers = sliceMems.Select(mem => mem.UniqueName).Concat(defs.Where(mems => mems.Count == 1)
                    .Select(mems => mems[0]));
                var de = WorkbookSet.DataEngine;
                var conn = grid.Report.Connection;
                var measHierUn = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                // The source measure is the first current member whose hierarchy is the cube's
                // measures hierarchy. If there is none, the measures hierarchy's default member is
                // used.
                var measure = currentMembers.FirstOrDefault(un => de.GetMemberProp(conn, un, "HIERARCHY_UNIQUE_NAME") == measHierUn);
                if (measure == null)
                    measure = de.GetHierProp(conn, measHierUn, "DEFAULT_MEMBER");
                // The source measure is removed from the slice so that it is passed only as the
                // source argument.
                var sliceMemArray = currentMembers.Where(x => x != measure).ToArray();
                var wbController = new WritebackController(de);

                string measureTo = null;
                FormExtensions.ShowDialog<IPlanningMeasurePicker>(f => f.Init(conn), f => measureTo = f.SelectedMeasure);
                // A null selection means the picker closed without a measure, and nothing is
                // copied.
                if (measureTo == null) return;

                // After the copy, only numbers are refreshed, since the grid layout has not
                // changed.
                wbController.CopyData(conn, measure, measureTo, sliceMemArray, grid.WritebackOptions.SpreadMethod);

                RefreshGrid(sheet, grid, true);
                RefreshRequiredReports(book);
            }
            #endregion

            #region Drillthrough

            /// <summary>
            /// Determine the ideal default cell for put drillthrough data in.
            /// </summary>
            /// <param name="sheet">The worksheet we are on.</param>
            /// <param name="oResult">The cell to start searching from.</param>
            /// <returns>The cell referecne with the ideal row for outputting the drillthrough.</returns>
            private Range GetDefaultInsertRange(Worksheet sheet, Range oResult)
            {
                // First walks left while the cell holds a non-empty value or belongs to a grid,
                // stopping at column 0.
                while (oResult.Value != null && !string.IsNullOrEmpty(oResult.Value.ToString())
                    || WorkbookSet.GetGrid(oResult) != null)
                {
                    if (oResult.Column == 0)
                    {
                        break;
                    }
                    else
                    {
                        oResult = (Range)oResult.Offset(0, -1);
                    }
                }

                // Then walks down until it finds an empty cell outside any grid, stopping at row
                // MaxRows - 1.
                while (oResult.Value != null && !string.IsNullOrEmpty(oResult.Value.ToString())
                    || WorkbookSet.GetGrid(oResult) != null)
                {
                    if (oResult.Row >= sheet.MaxRows - 1)
                    {
                        break;
                    }
                    else
                    {
                        oResult = (Range)oResult.Offset(1, 0);
                    }
                }

                // Steps one row past the cell found. Example: a search from B5 with A5 to A8
                // filled ends at A9 and returns A10.
                if (oResult.Row < sheet.MaxRows)
                {
                    oResult = (Range)oResult.Offset(1, 0);
                }

                return oResult;
            }

            /// <summary>
            /// Starts one row below the grid's data (row data origin Y + DataHeight + 1, in the
            /// grid's left column) and walks down to the first empty cell outside any grid,
            /// stopping at row MaxRows - 1. Example: origin Y 4 and DataHeight 10 start at row 15.
            /// </summary>
            private Range GetDefaultInsertRange(Worksheet sheet, Grid grid)
            {
                Range insertRange = (Range)sheet.Cells[grid.GetDataOrigin().Y + grid.DataHeight + 1, grid.Position.X];
                while (insertRange.Value != null && !string.IsNullOrEmpty(insertRange.Value.ToString())
                    || WorkbookSet.GetGrid(insertRange) != null)
                {
                    if (insertRange.Row >= sheet.MaxRows - 1)
                    {
                        break;
                    }
                    else
                    {
                        insertRange = (Range)insertRange.Offset(1, 0);
                    }
                }
                return insertRange;
            }

            /// <summary>
            /// Drillthrough from a grid.
            /// </summary>
            /// <param name="grid">The original grid.</param>
            /// <param name="oInsertRange">The Excel range to place the results.</param>
            internal void DoDrillthrough(Grid grid, Range oInsertRange)
            {
                // Writes results only when the form returns OK with a range. The target workbook
                // and sheet come from that range, so they can differ from the grid's own.
                using (DrillthroughForm F = new DrillthroughForm(WorkbookSet, oInsertRange))
                {
                    if (F.ShowDialog() == DialogResult.OK)
                    {
                        if (F.Range == null)
                        {
                            return;
                        }

                        int? maxRows = F.MaxRows;
                        bool UseApostropheInFrontOfStrings = F.UseApostropheInFrontOfStrings;

                        Worksheet WorksheetObj = F.Range.Worksheet;
                        Workbook WorkbookObj = WorksheetObj.Workbook;

                        ExcelDrillthroughSerialiser ts = new ExcelDrillthroughSerialiser(WorkbookSet.DataEngine, grid, WorkbookObj, WorksheetObj, F.Range.Location, WorkbookSet);
                        ts.MaxRows = maxRows;
                        ts.Table.UseApostropheInFrontOfStrings = UseApostropheInFrontOfStrings;
                        // Formats are prepared before Serialise writes the table, all inside the
                        // ExcelHideUpdate scope on the application.
                        using (new ExcelHideUpdate(this.Application))
                        {
                            WorkbookSet.EnsureFormatSheetExists(WorkbookObj);
                            WorkbookObj.UpdateFormats();
                            ts.Serialise();
                        }
                    }
                }
            }
            #endregion

            /// <summary>
            /// Opens the connection-aware add-parameter dialog when the alternative UI property is
            /// on and the feature service returns true for the cell-parameters flag. The == true
            /// test treats any other result as off. Otherwise it adds a parameter when the active
            /// cell has none, and updates the existing one when it does.
            /// </summary>
            internal void AddOrUpdateCellParameter() {
                var featureService = ServiceProvider.Current.GetInstance<LaunchDarklyFeatureService>();

                if (UseVueUI 
                    && featureService.GetBoolFeatureValue("xl3.ui.cellParametersWithConnection") == true)
                {
                    FormExtensions.ShowDialog<IAddCellParameter>(f => f.Init(WorkbookSet.GetWorkbook()));
                }
                else if (GetCellParameterForActiveCell() == null)
                {
                    this.AddCellParameter();
                }
                else this.UpdateCellParameter();
            }

        }
}
