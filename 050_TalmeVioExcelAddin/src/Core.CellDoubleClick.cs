/*
 * Handles double-clicks on Excel cells and shuts down the add-in core. CellDoubleClick wraps the
 * clicked Excel range in the model's range type. It then checks, in a fixed order, for a grid, a
 * table, a freestyle report, an in-cell chart, a spark chart cell and a query generator. If none
 * applies, a formula cell may be a drill link, a member drill, an in-cell chart or a query table.
 * The table path maps the clicked cell to a column or dimension through GetEditableTableObject,
 * opens the matching editor, and refreshes the table when an edit or drill reports a change. A
 * link run returns the grids, slicers and freestyle reports it touched, and
 * UpdateChangedLinkObjects writes those back and refreshes them, while Shutdown disposes and nulls
 * the core's held objects and deletes built cube files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

using TalmeVio.Excel.Controller;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Forms.IncellCharts;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Excel.UserInterface.Wpf.Extensions;
using TalmeVio.ViewModel;
using TalmeVio.View;
using TalmeVio.Resources;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;
using CoreExcel = TalmeVio.Excel.Model;
using TalmeVio.Excel.Model;
using Microsoft.Office.Interop.Excel;
using ModelGrid = TalmeVio.Model.Grid;
using ModelTable = TalmeVio.Model.Table;
using Window = Microsoft.Office.Interop.Excel.Window;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Range = TalmeVio.Model.Range;
using Grid = TalmeVio.Model.Grid;
using FormulaController = TalmeVio.Excel.Controller.FormulaController;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using TalmeVio.Features;
using System.Data.SqlClient;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.Excel.Extensions;
using Rectangle = System.Drawing.Rectangle;
using FreestyleReportController = TalmeVio.Excel.Controller.FreestyleReportController;
using MeasureColumn = TalmeVio.Data.TabularDefinition.MeasureColumn;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        /// <summary>
        /// Answers a request for a slicer control with a given Guid. It fetches the slicers task
        /// pane, updates it, and returns the matching child control through e.Value. Item1 of
        /// e.Data, the workbook, is not used in the lookup.
        /// </summary>
        private void ExcelDimensionSlicer_WorkbookSlicerRequired(object sender, EventArgsWithReturnValue<Tuple<Workbook, Guid>, IDimensionSlicer> e)
        {
            WPFTaskPane ctp = GetSlicersPane();
            //Always activate the slicers pane
            UpdateSlicerPane();
            // The lookup runs after UpdateSlicerPane, so it searches the pane's controls as they
            // stand after the update.
            e.Value = ctp.FindChildControl<IDimensionSlicer>(s => s.Guid == e.Data.Item2);
        }
        /// <summary>
        /// Runs when a grid fails to serialise. If the worksheet keeps dimension labels for that
        /// grid, each label's GridRefreshRequired event is hooked to
        /// DimensionLabel_GridRefreshRequired. If the worksheet has no entry for the grid, nothing
        /// happens.
        /// </summary>
        private void ExcelBookReportsSerialiser_ErrorSerialiseGrid(object sender, GridEventArgs e)
        {
            //Update dimension slicers back 'up' from the saved file (triggers an update on the label)
            if (((Worksheet)e.Worksheet).DimensionLabels.TryGetValue(e.Grid, out var DimensionLabels))
            {
                foreach (var dimensionLabel in DimensionLabels.Values)
                {
                    try
                    {
                        // A failure while subscribing one label is swallowed, so the remaining
                        // labels are still hooked.
                        dimensionLabel.GridRefreshRequired += DimensionLabel_GridRefreshRequired;
                    }
                    catch
                    { }
                }
            }
        }
        /// <summary>
        /// The data engine comes from the caller, but the workbook set and link controller are the
        /// core's current ones.
        /// </summary>
        private GridSerialiser GetGridSerialiser(DataEngine oDE, Workbook oWB, Worksheet oSheet, ModelGrid oGrid, ModelGrid.RefreshMode oMode)
        {
            return new ExcelGridSerialiser(oDE, WorkbookSet, oWB, oSheet, oGrid, oMode, LinkController);
        }

        private TalmeVio.View.Tabular.TableSerialiser GetTableSerialiser(WorkbookSet oWBS, Workbook oWB, ModelTable oTbl)
        {
            // Delegates to ExcelBookReportsSerialiser, passing the set's own DataEngine and the
            // set itself.
            return ExcelBookReportsSerialiser.GetTableSerialiser(oWBS.DataEngine, oWB, oTbl, oWBS);
        }

        internal ExcelGridController GetGridController(TalmeVio.Model.Workbook book, TalmeVio.Model.Grid grid)
        {
            // A new controller is built on every call over the current WorkbookSet's data engine,
            // so callers do not share controller state.
            return new ExcelGridController(WorkbookSet.DataEngine, book, grid);
        }

        /// <summary>
        /// Each held disposable is disposed and then set to null. A second call, such as Dispose
        /// after Shutdown, therefore skips those objects. The feature service, the static shutdowns
        /// and the cube-file cleanup still run on every call.
        /// </summary>
        internal void Shutdown()
        {
            //The calling of Dispose() in this function is used to decrement the reference
            //counters of various InteropObjects so that Excel can exit gracefully
            if (_gridTimer != null)
            {
                _gridTimer.Dispose();
                _gridTimer = null;
            }
            if (m_Publisher != null)
            {
                m_Publisher.Dispose();
                m_Publisher = null;
            }
            if (Menus != null)
            {
                Menus.Dispose();
                Menus = null;
            }
            if (WorkbookSet != null)
            {
                WorkbookSet.Dispose();
                WorkbookSet = null;
            }

            if (_authTokenController != null)
            {
                _authTokenController.Dispose();
                _authTokenController = null;
            }

            // The feature service is resolved from the service locator and disposed without a null
            // guard, unlike the fields above.
            ServiceProvider.Current.GetInstance<LaunchDarklyFeatureService>().Dispose();

            // Static shutdown hooks for the repository dialog, modeless task panes and picture
            // controller.
            RepositoryBrowserDialog.Shutdown();
            ModelessTaskPane.Shutdown();
            PictureController.Shutdown();

            // Cube files are removed before Application is cleared, and Application is the last
            // reference dropped.
            DeleteCubFiles();
            Application = null;
        }

        /// <summary>
        /// Deletes each path in BuiltCubeFiles that still exists. A failure on one file is
        /// swallowed so the remaining files are still tried. The list itself is not cleared.
        /// </summary>
        private void DeleteCubFiles()
        {
            foreach (string cubefile in BuiltCubeFiles)
            {
                try
                {
                    if (File.Exists(cubefile))
                    {
                        File.Delete(cubefile);
                    }
                }
                catch
                { }
            }
        }

        // Implement IDisposable.
        public void Dispose()
        {
            // Forwards to Shutdown, so disposing the core and shutting it down run the same steps.
            Shutdown();
        }


        /// <summary>
        /// Recalculates only when Excel's calculation mode is automatic, and returns whether it
        /// did. In manual or semi-automatic mode the workbook is left as it is and false is
        /// returned.
        /// </summary>
        public bool CalculateIfInAutomaticMode()
        {
            if (Application.Calculation == XlCalculation.xlCalculationAutomatic)
            {
                Calculate();
                return true;
            }
            return false;
        }

        public void Calculate()
        {
            // Excel recalculates first, and only afterwards is the add-in's calculation pass
            // closed, so EndCalculationPass follows every function call made during the
            // recalculation.
            Application.Calculate();
            Functions.EndCalculationPass();
        }

        /// <summary>
        /// Returns true when one of the handlers acted on the double-click and false otherwise. Any
        /// exception is shown in a message box and also gives false.
        /// </summary>
        public bool CellDoubleClick(Microsoft.Office.Interop.Excel.Range Target)
        {
            try
            {
                // The safe-locale scope covers all handling and is released on every return path.
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    bool blnCancel = false;
                    CoreExcel.Range targetCell = null;

                    try
                    {
                        // If CreateRange throws, targetCell is still null, so the method returns
                        // false and leaves the double-click to Excel.
                        targetCell = WorkbookSet.CreateRange(Target);
                    }
                    catch
                    {
                        if (targetCell == null)
                        {
                            return false;
                        }
                    }

                    // The in-cell chart is looked up before branching, although only the fourth
                    // branch uses it.
                    InCellChart incell = GetInCellChart(targetCell);
                    ModelTable oTbl;
                    // Branch order sets precedence. A grid wins over a table, a table over a
                    // freestyle report, and so on, and only the first match is handled.
                    Grid oGrid = GetActiveGrid(targetCell);
                    QueryGenerator genDef;

                    if (oGrid != null)
                    {
                        blnCancel = HandleGridDoubleClick(oGrid, Target);
                    }
                    else if (TryGetActiveTable(targetCell, out oTbl))
                    {
                        HandleTableDoubleClick(targetCell, oTbl, ref blnCancel);
                    }
                    else if (TryGetFreestyleReport(null, false) is FreestyleReport freestyle)
                    {
                        HandleFreestyleReportDoubleClick(targetCell, freestyle, ref blnCancel);
                    }
                    else if (incell != null)
                    {
                        ShowEditIncellChart();
                        blnCancel = true;
                    }
                    else if (IsSparkChartChartCell(targetCell))
                    {
                        // A spark chart cell gets its formula formatted, but blnCancel stays
                        // false.
                        FormatSparkChartFormula();
                    }
                    else if (targetCell.Worksheet.TryGetQueryGenerator(targetCell.Location, out genDef))
                    {
                        EditQueryGenerator(genDef);
                        blnCancel = true;
                    }
                    else
                    {
                        List<DimensionSlicer> slicersUpdated;
                        Dictionary<Grid, List<Range>> gridsUpdated;
                        Dictionary<FreestyleReport, List<Range>> freestylesUpdated;
                        List<(Rectangle UpdatedArea, object OldValue)> rangeOldValues;

                        // With a multi-cell target, only the top-left cell at [0, 0] is used for
                        // the link and formula checks below.
                        if (targetCell.Count > 1)
                        {
                            // Should not allow double click to trigger if there are multiple cells selected, use first cell select instead.
                            targetCell = (CoreExcel.Range)targetCell[0, 0];
                        }

                        if (targetCell.HasFormula)
                        {
                            // The link runs with the Drill interactivity. It reports through out
                            // parameters the slicers, grids and freestyle reports it changed, and
                            // the old values of the ranges it overwrote.
                            if (LinkController.ExecuteLink(targetCell, (int)Interactivity.Drill, out slicersUpdated, out gridsUpdated, out freestylesUpdated, out rangeOldValues))
                            {
                                // The workbook is resolved from the original Excel range, not from
                                // the possibly narrowed targetCell.
                                CoreExcel.Workbook currentWorkbook = WorkbookSet.GetWorkbook(Target);
                                UpdateChangedLinkObjects(currentWorkbook, gridsUpdated, slicersUpdated, freestylesUpdated, rangeOldValues);
                                blnCancel = true;
                            }
                            else if (TryDrillMember(targetCell))
                            {
                                blnCancel = true;
                            }
                            else if (TryEditInCellChart(targetCell))
                            {
                                blnCancel = true;
                            }
                            else if (targetCell.Formula.ToLower().StartsWith("=xl3querytablesetsql"))
                            {
                                ShowEditQueryTable();
                                blnCancel = true;
                            }
                        }
                    }

                    return blnCancel;
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc);
                return false;
            }
        }

        /// <summary>
        /// Static check that goes through the singleton Instance. It returns false when there is no
        /// instance, workbook set or data engine. Otherwise it asks a FormulaController built for
        /// the cell's workbook.
        /// </summary>
        public static bool IsSparkChartChartCell(CoreExcel.Range targetCell)
        {
            if (Instance?.WorkbookSet?.DataEngine == null)
            {
                return false;
            }
            var controller = new FormulaController(Instance.WorkbookSet.DataEngine, targetCell.Worksheet.Workbook);
            return controller.IsSparkChartChartCell(targetCell);
        }

        /// <summary>
        /// Converts a rendered column index into the query's column index in place, using a
        /// TableController for the table.
        /// </summary>
        private void AdjustColumnFromRender(ModelTable oTbl, ref int colIndex)
        {
            var tableController = new TableController(WorkbookSet.DataEngine, oTbl);
            tableController.AdjustColumnFromRender(ref colIndex);
        }

        /// <summary>
        /// Resolves what the clicked table cell stands for and acts on it. The choices are the
        /// table editor, a column editor or drill, a dimension picker, or a dimension drill.
        /// blnCancel is set when the click is consumed, and blnContinue marks a change that needs
        /// the table refreshed.
        /// </summary>
        private void HandleTableDoubleClick(CoreExcel.Range targetCell, ModelTable oTbl, ref bool blnCancel)
        {
            // Tables with custom query text are left alone, and blnCancel is not changed.
            if (oTbl.HasCustomQueryText)
            {
                return;
            }

            bool blnContinue = false;
            bool blnInData = false;
            Workbook currentWorkbook = targetCell.Worksheet.Workbook;

            bool blnEditTable = false;
            Column editcol = null;
            TalmeVio.Data.ReportDefinition.Dimension editdim = null;
            ColumnPositions pos = ColumnPositions.Unused;
            RowsetColumn oColumn = null;

            // Rows of the where area map one-to-one onto where columns or filter dimensions. For
            // example, with WhereArea.Y = 3 and a click on row 5, colIndex is 2, the third entry.
            if (oTbl.WhereArea.Contains(targetCell.Location))
            {
                pos = ColumnPositions.Where;
                int colIndex = targetCell.Location.Y - oTbl.WhereArea.Y;

                if (oTbl.Query is TabularReport)
                {
                    editcol = ((TabularReport)oTbl.Query).WhereColumns[colIndex];
                }
                else if (oTbl.Query is TalmeVio.Data.ReportDefinition.Report)
                {
                    editdim = ((TalmeVio.Data.ReportDefinition.Report)oTbl.Query).Axes[Axes.Filters].Dimensions[colIndex];
                }
            }
            else if (oTbl.HeaderArea.Contains(targetCell.Location) || oTbl.DataArea.Contains(targetCell.Location))
            {
                pos = ColumnPositions.Select;
                blnInData = oTbl.DataArea.Contains(targetCell.Location);
                int colIndex = oTbl.GetColumnIndex(targetCell.Location);
                oColumn = oTbl.SpreadsheetColumns[colIndex];

                // Ordinary columns go through render adjustment and GetEditableTableObject.
                // Calculated columns open the calculated-column editor instead.
                if (oColumn.GetType() != typeof(ModelTable.CalculatedRowsetColumn))
                {
                    AdjustColumnFromRender(oTbl, ref colIndex);

                    //when adjusting the column index for pivot placeholder column, it will put the column outside of the pivoted values.
                    if (oTbl.PivotInfo.Enabled && colIndex >= oTbl.PivotInfo.Index)
                    {
                        // For example, with PivotInfo.Index = 4 and an adjusted index of 6,
                        // colIndex becomes 4, the pivot placeholder column.
                        colIndex = oTbl.PivotInfo.Index;
                    }

                    GetEditableTableObject(oTbl, oTbl.Query, oColumn, colIndex, blnInData, out blnEditTable, out editcol, out editdim);
                }
                else
                {
                    ModelTable.CalculatedRowsetColumn oCRC = oColumn as ModelTable.CalculatedRowsetColumn;

                    if (oCRC == null)
                    {
                        blnCancel = true;
                    }
                    else
                    {
                        TableEditColumn(oTbl, oCRC);
                        blnCancel = true;
                    }
                }
            }

            // Precedence of the outcomes is: table edit, then a tabular column, then a dimension,
            // then a dimension drill on a data cell.
            if (blnEditTable)
            {
                // Runtime-only users cannot open the table editor. In that case blnCancel stays
                // false and Excel handles the click.
                if (!WorkbookSet.UserSettings.RuntimeOnly)
                {
                    TableEdit();
                    blnCancel = true;
                }
            }
            else if (editcol != null)
            {
                if (blnInData)
                {
                    // A data cell drills the column. The click is consumed only for hierarchy
                    // columns, even when the drill succeeds on other column types.
                    blnContinue = new TableController(WorkbookSet.DataEngine, oTbl).TryDrillColumn(editcol, targetCell);
                    blnCancel = editcol is HierarchyColumn;
                }
                else if (WorkbookSet.UserSettings.TablesDrillUpOnHeaderDoubleClick && pos == ColumnPositions.Select && editcol is HierarchyColumn)
                {
                    // Drill-up on a header happens only when the user setting allows it, the cell
                    // is a select column, and the column is a hierarchy.
                    blnContinue = new TableController(WorkbookSet.DataEngine, oTbl).TryDrillColumnUp(editcol);
                    blnCancel = editcol is HierarchyColumn;
                }
                else
                {
                    // editcol came from a TabularReport, either the table's query or, for a joined
                    // query, the sub-query owning the clicked column. Only that branch of
                    // GetEditableTableObject and the Where branch set editcol.
                    TabularReport q = oTbl.Query as TabularReport
                        ?? (TabularReport)((JoinedQuery)oTbl.Query).Queries[((JoinedQueryRowsetColumn)oColumn).QueryGuid].Query;
                    blnContinue = EditTabularColumn(currentWorkbook, editcol, pos, q);
                    blnCancel = true;
                }
            }
            else if (editdim != null)
            {

                // Relational reports edit the dimension in the full DimensionDesigner with micro
                // and KPI charts turned off. Other layouts use the simple member picker.
                if (oTbl.Report.LayoutType == TalmeVio.Data.ReportDefinition.Report.LayoutTypes.Relational)
                {
                    DimensionDesigner frmNew = new DimensionDesigner();
                    try
                    {
                        // ActiveForm points at the designer while its dialog is shown, and the
                        // form is disposed in the finally block.
                        ActiveForm = frmNew;
                        frmNew.AllowMicroCharts = false;
                        frmNew.AllowKpiCharts = false;
                        frmNew.InitDimension(WorkbookSet, currentWorkbook, oTbl.Report.Connection, editdim, oTbl.Report, oTbl, null);

                        if (frmNew.ShowDialog() == DialogResult.OK)
                        {
                            blnContinue = true;
                        }
                        ActiveForm = null;
                    }
                    finally
                    {
                        frmNew.Dispose();
                    }
                }
                else
                {
                    using (SimpleMemberPicker SimpleMemberPicker = new SimpleMemberPicker(WorkbookSet, currentWorkbook, oTbl, editdim))
                    {
                        if (SimpleMemberPicker.ShowDialog() == DialogResult.OK)
                        {
                            blnContinue = true;
                        }
                    }
                }
                // The click is consumed whether or not either dialog returned OK.
                blnCancel = true;
            }
            else if (blnInData && oColumn != null)
            {
                // Last resort for a data cell with a column but nothing editable: try a dimension
                // drill, and otherwise open the table editor for users who are not runtime-only.
                if (new TableController(WorkbookSet.DataEngine, oTbl).TryDrillDimension(oColumn, targetCell))
                {
                    blnContinue = blnCancel = true;
                }
                else if (!WorkbookSet.UserSettings.RuntimeOnly)
                {
                    TableEdit();
                    blnCancel = true;
                }
            }
            if (blnContinue)
            {
                // After a change, custom selection links are updated before the table is
                // refreshed, and the task pane is updated last.
                new ReportLinkController(currentWorkbook).UpdateCustomSelectionLinks(oTbl);
                RefreshTable(targetCell.Worksheet, oTbl);
                UpdateTaskPaneIfVisible();
            }
        }

        /// <summary>
        /// Decides from the query type what a select column stands for, writing at most one of
        /// editTable, editcol or editdim. All three out values are reset first, so a query of
        /// another type yields nothing to edit.
        /// </summary>
        private static void GetEditableTableObject(ModelTable tbl, ITableQuery query, 
            RowsetColumn col, int colIndex, bool inData, 
            out bool editTable, out Column editcol, out TalmeVio.Data.ReportDefinition.Dimension editdim)
        {
            editTable = false;
            editcol = null;
            editdim = null;

            if (query is TabularReport)
            {
                // For tabular reports, colIndex indexes SelectColumns directly.
                editcol = ((TabularReport)query).SelectColumns[colIndex];
            }
            else if (query is TalmeVio.Data.ReportDefinition.Report)
            {
                TalmeVio.Data.ReportDefinition.Report oDetailReport = (TalmeVio.Data.ReportDefinition.Report)query;
                // Relational report: a data cell edits the table only when the table does not
                // allow drilling, while a header always edits the table.
                if (oDetailReport.LayoutType == TalmeVio.Data.ReportDefinition.Report.LayoutTypes.Relational)
                {
                    if (inData)
                    {
                        editTable = !tbl.AllowDrilling;
                    }
                    else
                    {
                        editTable = true;
                    }
                }
                else
                {
                    var dims = oDetailReport.Axes[Axes.Columns].Dimensions;
                    // The table is cast to TableOlap here to read its display mode.
                    if (((TableOlap)tbl).DisplayMode == TableOlap.DisplayModes.MembersInOneColumnWithSubtotalsAbove)
                    {
                        // With members in one column, column 0 maps to the first column dimension
                        // (null if there is none) and every later column to the measures
                        // dimension.
                        if (colIndex > 0)
                        {
                            editdim = oDetailReport.MeasuresDimension;
                        }
                        else
                        {
                            editdim = dims.FirstOrDefault();
                        }
                    }
                    else
                    {
                        // Otherwise there is one column per column-axis dimension, followed by
                        // measures. With 2 dimensions, columns 0 and 1 map to those dimensions and
                        // column 2 onward to measures.
                        if (colIndex < dims.Count)
                        {
                            editdim = dims[colIndex];
                        }
                        else
                        {
                            editdim = oDetailReport.MeasuresDimension;
                        }
                    }
                }
            }
            else if (query is SqlQuery)
            {
                // SQL query: only column 0 of a table with relational drilling enabled is left for
                // drilling, and every other case edits the table.
                if (tbl.RelationalDrillInfo.AllowDrilling && colIndex == 0)
                {
                    editTable = false;
                }
                else
                {
                    editTable = true;
                }
            }
            else if (query is JoinedQuery)
            {
                // Joined query: finds the sub-query owning the column and the column's position
                // inside it, then recurses with that sub-query. If the sub-query's first column is
                // at index 3 and the matching original column at index 5, the recursion gets index
                // 2.
                JoinedQueryRowsetColumn joinedcol = (JoinedQueryRowsetColumn)col;
                JoinedQuery.QueryWithJoin q = ((JoinedQuery)query).Queries[joinedcol.QueryGuid];
                // Every QueryColumns entry is cast to JoinedQueryRowsetColumn, so these lookups
                // expect a table built from a joined query.
                int startColIndex = tbl.QueryColumns.FindIndex(c => ((JoinedQueryRowsetColumn)c).QueryGuid == joinedcol.QueryGuid);
                int origColIndex = tbl.QueryColumns.FindIndex(c => ((JoinedQueryRowsetColumn)c).OriginalColumn == joinedcol.OriginalColumn);
                GetEditableTableObject(tbl, q.Query, joinedcol.OriginalColumn, (origColIndex - startColIndex),
                    inData, out editTable, out editcol, out editdim);
            }
        }

         /// <summary>
         /// Opens the editor that fits the column type. A hierarchy column in the select list gets
         /// the level picker, and one in the where list the member tree picker. Member and measure
         /// columns get their own forms. It returns true only when a dialog closed with OK, and
         /// other column types return false without any dialog.
         /// </summary>
         private bool EditTabularColumn(Workbook book, Column editcol, ColumnPositions pos, TabularReport q)
        {
            bool blnContinue = false;

            if (editcol is HierarchyColumn)
            {
                if (pos == ColumnPositions.Select)
                {
                    using (TabularHierarchyLevelPickerForm tbl = new TabularHierarchyLevelPickerForm(WorkbookSet, book, q, (HierarchyColumn)editcol))
                    {
                        if (tbl.ShowDialog() == DialogResult.OK)
                        {
                            blnContinue = true;
                        }
                    }
                }
                else
                {
                    using (TabularMemberTreeViewPickerForm tmtvpf = new TabularMemberTreeViewPickerForm(WorkbookSet, book, q, (HierarchyColumn)editcol))
                    {
                        if (tmtvpf.ShowDialog() == DialogResult.OK)
                        {
                            blnContinue = true;
                        }
                    }
                }
            }
            else if (editcol is MemberColumn)
            {
                using (TabularMemberPickerForm tmpf = new TabularMemberPickerForm(WorkbookSet, book, q, (MemberColumn)editcol))
                {
                    if (tmpf.ShowDialog() == DialogResult.OK)
                    {
                        blnContinue = true;
                    }
                }
            }
            else if (editcol is MeasureColumn)
            {
                using (TabularMeasureEditForm tmef = new TabularMeasureEditForm(WorkbookSet, book, q, (MeasureColumn)editcol))
                {
                    if (tmef.ShowDialog() == DialogResult.OK)
                    {
                        blnContinue = true;
                    }
                }
            }

            return blnContinue;
        }

        private void UpdateChangedLinkObjects(Workbook wb, Dictionary<Grid, List<Range>> gridsUpdated, List<DimensionSlicer> slicersChanged, Dictionary<FreestyleReport, List<Range>> freestylesUpdated, List<(Rectangle UpdatedArea, object OldValue)> rangeOldValues)
        {
            // Grids, slicers and freestyle reports are updated in this order, and grids and
            // freestyles share the same list of old range values.
            UpdateChangedGrids(wb, gridsUpdated, rangeOldValues);
            UpdateChangedSlicers(wb, slicersChanged);
            UpdateChangedFreestyles(wb, freestylesUpdated, rangeOldValues);
        }

        /// <summary>
        /// Each changed slicer re-reads its selected members, looked up by Guid inside a
        /// safe-locale scope. The workbook's dependent reports are then refreshed once, not once
        /// per slicer.
        /// </summary>
        private void UpdateChangedSlicers(Workbook workbook, List<DimensionSlicer> slicersUpdated)
        {
            if(slicersUpdated != null && slicersUpdated.Count > 0)
            {
                using(TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
                {
                    foreach(DimensionSlicer slicer in slicersUpdated)
                    {
                        DimensionSlicerView.GetSlicer(workbook,slicer.Guid).SetupSelectedMembers(false);
                    }
                }
                RefreshRequiredReports(workbook);
            }
        }
    

        /// <summary>
        /// Only grids that allow writeback are handled. Each grid's changed ranges are joined into
        /// one range and passed to its controller with the old values, and each grid that accepts
        /// the change is refreshed.
        /// </summary>
        private void UpdateChangedGrids(Workbook workbook, Dictionary<ModelGrid, List<Range>> gridsUpdated, List<(Rectangle UpdatedArea, object OldValue)> rangeOldValues)
        {
            if (gridsUpdated != null && gridsUpdated.Count > 0)
            {
                bool isAnyGridUpdated = false;
                foreach (KeyValuePair<ModelGrid, List<Range>> gridAndRanges in gridsUpdated)
                {
                    ModelGrid grid = gridAndRanges.Key;
                    //Check whether the grid supports writeback - otherwise skip
                    if (grid.WritebackOptions.AllowWriteback)
                    {
                        ExcelGridController gridController = GetGridController(workbook, grid);
                        Range range = Range.UnionAll(gridAndRanges.Value);
                        bool isGridUpdated = gridController.HandleCellChange(range, rangeOldValues, true);
                        // The OR keeps the flag true once any grid accepts a change, so dependent
                        // reports refresh once after the loop.
                        isAnyGridUpdated |= isGridUpdated;
                        if (isGridUpdated)
                        {
                            RefreshGrid(range.Worksheet, gridAndRanges.Key, true);
                        }
                    }
                }

                if (isAnyGridUpdated)
                {
                    RefreshRequiredReports(workbook);
                }
            }
        }

        /// <summary>
        /// Writes back changed ranges for each freestyle report that allows writeback. A
        /// WritebackException goes to WritebackError, and any other exception is logged. In both
        /// cases the loop moves on to the next report, and no report refresh follows.
        /// </summary>
        private void UpdateChangedFreestyles(Workbook workbook, Dictionary<FreestyleReport, List<Range>> freestylesUpdated, List<(Rectangle UpdatedArea, object OldValue)> rangeOldValues)
        {
            if (freestylesUpdated != null && freestylesUpdated.Count > 0)
            {
                var dataEngine = WorkbookSet.DataEngine;
                foreach (KeyValuePair<FreestyleReport, List<Range>> ffAndRanges in freestylesUpdated)
                {
                    FreestyleReport ff = ffAndRanges.Key;
                    //Check whether the FF supports writeback - otherwise skip
                    if (ff.WritebackOptions.AllowWriteback)
                    {
                        FreestyleReportController gridController = new FreestyleReportController(dataEngine, workbook, ff);
                        Range range = Range.UnionAll(ffAndRanges.Value);
                        try
                        {
                            gridController.Writeback(range, rangeOldValues, true);
                        }
                        catch (WritebackException e)
                        {
                            WritebackError(workbook, e);
                        }
                        catch (Exception exc)
                        {
                            _logger.Error(exc, "Error during freeform writeback");
                        }
                    }
                }
            }
        }

        internal void ShowInsertSparkFormula()
        {
            // Nothing is shown without an active cell.
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (IncellChartForm incellChartForm = new IncellChartForm(WorkbookSet, WorkbookSet.GetWorkbook()))
            {
                // The form is opened in formula mode, and a formula is inserted only when it
                // closes with OK.
                incellChartForm.ForFormula = true;
                if (incellChartForm.ShowDialog() == DialogResult.OK)
                {
                    InsertSparkChartFormula(incellChartForm.InCellChartObject);
                }
            }
        }

        /// <summary>
        /// Builds a spark chart formula from the chart definition and writes it to the chart's axis
        /// range. The result has the function name from the chart type, then the fixed leading
        /// arguments, then the chart's own parameters.
        /// </summary>
        private void InsertSparkChartFormula(InCellChart chart)
        {
            var fc = new FormulaController(WorkbookSet.DataEngine, WorkbookSet.GetWorkbook());
            string formula = fc.GetFunctionName(chart.ChartType);

            List<string> parameters = new List<string>(chart.Parameters);

            // The "XL3" prefix is swapped for "TGK" when the axis cell already holds a TGK formula
            // (case-insensitive) or the white-label type is IsCydavanSimple. This keeps an
            // existing cell's function family.
            if (chart.AxisRange.HasFormula && chart.AxisRange.Formula.StartsWith("=TGK", StringComparison.CurrentCultureIgnoreCase) ||
                WhiteLabelController.IsCydavanSimple(WorkbookSet.LicenseCheck.WhiteLabelType))
            {
                formula = formula.Replace("XL3", "TGK");
            }

            // Three leading arguments are placed before the chart's own parameters: the data
            // source address, "0" when data runs in columns or "1" otherwise, and the destination
            // address. parameters[4] is therefore the chart's second own parameter.
            parameters.InsertRange(0, new[] { chart.DataSource.AddressForFormula, 
                chart.DataInColumns ? "0" : "1",
                chart.Destination.AddressForFormula, });

            // brackets issue for KPIBullet
            if (chart.ChartType == MicroChartTypes.KpiBullet)
            {
                if (parameters[4] != null && parameters[4].StartsWith("{") && parameters[4].EndsWith("}"))
                {
                    // Only a braced array constant in that slot has its '#' characters replaced
                    // with ';'.
                    parameters[4] = parameters[4].Replace('#', ';');
                }
            }

            string parametersToString = parameters.Join(",");
            // Trailing empty parameters are dropped. For example, "A1,0,B2,," becomes "A1,0,B2".
            parametersToString = parametersToString.TrimEnd(',');

            // The formula is assembled with invariant-culture text and converted by
            // ConvertFormulaMCToXL3 before it is assigned to the axis range cell.
            chart.AxisRange.Formula = InCellChartFormulaeConvertor.ConvertFormulaMCToXL3("=" + formula + "(" + parametersToString + ")", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns true whenever the cell holds an in-cell chart formula, even if the designer is
        /// cancelled. It returns false for a null cell, for a non-chart cell, and when any
        /// exception is thrown.
        /// </summary>
        internal bool TryEditInCellChart(CoreExcel.Range cell)
        {
            if (cell == null)
            {
                return false;
            }

            MicroChartTypes chartType = MicroChartTypes.None;
            string spreadsheetFunction = null;

            try
            {
                if (new FormulaController(WorkbookSet.DataEngine, cell.Worksheet.Workbook).IsInCellChart(cell, out chartType, out spreadsheetFunction))
                {
                    // The cell formula is converted from XL3 to MC form before its arguments are
                    // parsed for the designer. The reverse conversion is applied when the edited
                    // formula is written back.
                    string[] parameterStrings = cell.Worksheet.Workbook.QueryEngine.SpreadsheetCommon.ParseFormulaArguments(InCellChartFormulaeConvertor.ConvertFormulaXL3ToMC(cell.Formula, System.Globalization.CultureInfo.InvariantCulture), spreadsheetFunction);

                    using (InCellChartDesigner frmICC = new InCellChartDesigner(WorkbookSet))
                    {
                        frmICC.Init(chartType, parameterStrings, true);
                        if (frmICC.ShowDialog() == DialogResult.OK)
                        {
                            string parameters = frmICC.Parameters.Join(",");
                            // As on insert, trailing empty parameters are trimmed before the
                            // function call is rebuilt around spreadsheetFunction.
                            parameters = parameters.TrimEnd(',');

                            string formula = "=" + spreadsheetFunction + "(" + parameters + ")";
                            cell.Formula = InCellChartFormulaeConvertor.ConvertFormulaMCToXL3(formula, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
