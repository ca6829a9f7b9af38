/*
 * Implements the table commands on Core: drilling, breakout, removal, formatting, sorting, adding
 * slicers, and inserting new table reports and slicers. Most commands start from
 * WorkbookSet.ActiveCell and return silently when it is not an Excel model range or is not inside
 * a table. They then change the table definition through TableController or the Table itself and
 * call a refresh to re-render it. Every table insert goes through the InsertTableReport overload
 * that takes a factory delegate, and TryGetConnection chooses a connection for inserts that need
 * one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using static TalmeVio.Model.DimensionSlicer;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel.Forms;
using ExcelModel = TalmeVio.Excel.Model;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;

namespace TalmeVio.Excel.Addin
{
    	public partial class Core
	{
        /// <summary>
        /// Shared driver for drill down and drill up. Each rendered column of the data area is cut
        /// to a one-column strip of full height and intersected with the selection, and only
        /// columns the selection touches are drilled. For example, with DataArea.X = 3, Width = 4
        /// and the selection on sheet columns 4 and 5, only i = 1 and i = 2 reach tryDrill. All
        /// drills share one controller, and the table is refreshed once at the end, and only if at
        /// least one drill succeeded.
        /// </summary>
        private void TableDrill(Func<TableController, Column, TalmeVio.Model.Range, bool> tryDrill)
        {
            var source = WorkbookSet.ActiveCell as ExcelModel.Range;
            if (source == null)
            {
                return;
            }

            var ws = (ExcelModel.Worksheet)source.Worksheet;
            var selection = WorkbookSet.SelectedRange as ExcelModel.Range;
            // Both the table under the active cell and a usable selection are needed, since the
            // selection decides which columns are drilled.
            if (!this.TryGetActiveTable(source, out var table) || selection == null)
            {
                return;
            }

            var controller = new TableController(this.WorkbookSet.DataEngine, table);
            var drilled = false;

            var DataArea = table.DataArea;

            for (int i = 0; i < DataArea.Width; i++)
            {
                // Rectangle takes (x, y, width, height), so this is column i of the data area
                // across every data row.
                var cell = ws.Cells[new Rectangle(DataArea.X + i, DataArea.Y, 1, DataArea.Height)];
                var intersect = cell.Intersect(selection);
                if (intersect == null)
                {
                    continue;
                }

                var columnIndex = i;
                // Maps the rendered column position to an index into the query's SelectColumns.
                // Rendered and query positions can differ, so indexing SelectColumns with i
                // directly could pick the wrong column.
                controller.AdjustColumnFromRender(ref columnIndex);
                // When pivoting is enabled, columns at or after PivotInfo.Index are skipped.
                if (!table.PivotInfo.Enabled || columnIndex < table.PivotInfo.Index)
                {
                    var column = ((TabularReport)table.Query).SelectColumns[columnIndex];
                    if (tryDrill(controller, column, intersect))
                    {
                        drilled = true;
                    }
                }
            }

            if (drilled)
            {
                var workbook = ws.Workbook;
                // The table is refreshed first, then RefreshRequiredReports runs on the workbook
                // so that other reports can be refreshed after the drill.
                workbook.RefreshTable(table);
                RefreshRequiredReports(workbook);
            }
        }

        internal void TableDrillDown()
        {
            // Drill down passes the intersected cells so the controller knows which members were
            // selected. Drill up below ignores the range and needs only the column.
            TableDrill((ctrl, col, rng) => ctrl.TryDrillColumn(col, rng));
        }

        internal void TableDrillUp()
        {
            TableDrill((ctrl, col, rng) => ctrl.TryDrillColumnUp(col));
        }

        /// <summary>
        /// Opens the breakout dialog for the table under the active cell, then builds a new table
        /// from the dialog's definition and adds it to the same worksheet.
        /// </summary>
        internal void TableBreakout()
        {
            var source = WorkbookSet.ActiveCell as ExcelModel.Range;
            if (source == null)
            {
                return;
            }
            var ws = source.Worksheet;
            if (!this.TryGetActiveTable(source, out var table))
            {
                return;
            }

            TalmeVio.Model.Range searchStart;
            // The dialog's starting output location is the next empty cell found from the active
            // cell. If none is found, it falls back to the active cell itself.
            if (!TryFindNextEmptyCell(source, Directions.Unordered, out searchStart))
            {
                searchStart = source;
            }

            using (var f = new TableBreakoutForm(WorkbookSet, ws.Workbook, ws, (ExcelModel.Range)searchStart, table))
            {
                if (f.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                f.GetBreakoutDefinition(out var visible, out var index, out var frmViews, out var extView);
                // A breakout needs both the view list and the extra view. If either is missing,
                // nothing is created even though the dialog returned OK.
                if (frmViews == null || extView == null)
                {
                    return;
                }

                // CreateBreakout gets the active cell's location, which identifies the row being
                // broken out. A null result aborts with no change to the sheet.
                var destTable2 = new TableController(WorkbookSet.DataEngine, table).CreateBreakout(ws, source.Location, visible, index, frmViews, extView);
                if (destTable2 == null)
                {
                    return;
                }

                // The location the user chose in the dialog replaces searchStart. The table is
                // added to the sheet's collection before the refresh renders it.
                destTable2.Location = f.OutputLocation;
                ws.Tables.Add(destTable2);
                this.RefreshTable(ws, destTable2);
            }
        }

        internal void TableConvertToValues()
        {
            RemoveTableFromSheet(false);
        }

        internal void TableDelete()
        {
            RemoveTableFromSheet(true);
        }

        /// <summary>
        /// clear = true deletes the table and its cells. clear = false removes only the table
        /// definition and leaves the rendered values on the sheet. The table is looked up with the
        /// worksheet's TryGetTable at the active cell.
        /// </summary>
        internal void RemoveTableFromSheet(bool clear)
        {
            var sourceRange = this.WorkbookSet.ActiveCell as ExcelModel.Range;
            if (sourceRange == null)
            {
                return;
            }

            if (sourceRange.Worksheet.TryGetTable(sourceRange.Location, out var table))
            {
                RemoveTable(sourceRange.Worksheet.Workbook, sourceRange.Worksheet, table, clear);
            }
        }

        /// <summary>
        /// Returns false when the user declines the confirmation, which differs between delete and
        /// convert-to-values, and true once the table is gone.
        /// </summary>
        internal bool RemoveTable(ExcelModel.Workbook oWB, ExcelModel.Worksheet oWS, Table oTbl, bool blnClear)
        {
            if (blnClear)
            {
                if (MessageBox.Show(TextResources.GetString("deleteTableCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return false;
                }
            }
            else if (MessageBox.Show(TextResources.GetString("convertTableToValuesCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }

            // Screen updating is hidden and a safe locale is used for the whole removal. Both are
            // restored when the using blocks end, even on an exception.
            using (new ExcelModel.ExcelHideUpdate(Application))
            {
                using (ExcelModel.ExcelSafeLocale.BeginSafeLocale())
                {
                    var s = GetTableSerialiser(WorkbookSet, oWB, oTbl);

                    if (blnClear)
                    {
                        // The cells are cleared through the serialiser before the table is removed
                        // from the sheet's collection.
                        s.ClearTable();
                    }

                    oWS.Tables.Remove(oTbl);

                    // Removes the workbook's "table" refresh formula tied to this table, so the
                    // removed table is not refreshed again.
                    oWB.ClearRefreshFormula("table", oTbl);
                }
            }

            return true;
        }

        /// <summary>
        /// Adds a slice highlight to the workbook's grid formats, either for the whole table or for
        /// the column under the active cell, then re-renders the table. If the user cancels the
        /// format dialog, nothing is changed.
        /// </summary>
        internal void TableFormat(bool wholeGrid, bool conditionalFormat)
        {
            var range = this.WorkbookSet.ActiveCell as ExcelModel.Range;
            if (range == null)
            {
                return;
            }

            if (this.TryGetActiveTable(range, out var tbl))
            {
                // Finds the rowset column under the cell and its pivot column index. The code
                // treats -1 as a cell that is not in a pivoted column.
                this.GetTableLocation(range, tbl, out var rsCol, out int pivotColumn);

                if (conditionalFormat)
                {
                    if (!ExcelUserInterfaces.ShowConditionalFormatCellDialog(this.WorkbookSet))
                    {
                        return;
                    }
                }
                else
                {
                    if (!ExcelUserInterfaces.ShowFormatCellDialog(this.WorkbookSet))
                    {
                        return;
                    }
                }

                var wb = range.Worksheet.Workbook;
                string title;
                var filterNames = new List<string>();
                var filterItems = new List<string>();
                CellFormat measureFormat, dataFormat;
                if (wholeGrid)
                {
                    title = tbl.Title;
                    // The "*" filter name and item match the whole grid, and the title ties the
                    // highlight to this table. Both formats stay null.
                    filterNames.Add("*");
                    filterItems.Add("*");
                    dataFormat = null;
                    measureFormat = null;
                }
                else
                {
                    title = "";

                    filterNames.Add("Column");
                    filterItems.Add(rsCol.Caption);
                    var rangeFormat = CellFormat.Get(range);
                    // The format is read back from the active cell after the dialog has applied
                    // it. Example: pivotColumn = -1 stores it as the measure format, and any other
                    // value, such as 2, stores it as the data format.
                    measureFormat = pivotColumn == -1 ? rangeFormat : null;
                    dataFormat = pivotColumn == -1 ? null : rangeFormat;
                }

                var gridSliceHighlight = wb.GridFormats.AddSliceHighlight(title, filterNames, filterItems, measureFormat, dataFormat, false);

                if (conditionalFormat)
                {
                    // For conditional formatting, the cell's conditional format is copied onto the
                    // new highlight's data format range.
                    SerialiserBase.FormatRangeConditionalFormat(gridSliceHighlight.DataFormatRange, range, true);
                }

                RefreshTable((ExcelModel.Worksheet)range.Worksheet, tbl);
            }
        }

        internal void TableSort(SortingDirection dir)
        {
            var range = this.WorkbookSet.ActiveCell as ExcelModel.Range;
            if (range == null)
            {
                return;
            }

            if (this.TryGetActiveTable(range, out var tbl))
            {
                this.GetTableLocation(range, tbl, out var rsCol, out int pivotColumn);

                // Sorts by the field name of the column under the active cell in the given
                // direction, then re-renders the table.
                tbl.Sorting.Add(rsCol.FieldName, dir);
                RefreshTable((ExcelModel.Worksheet)range.Worksheet, tbl);
            }
        }

        internal void TableSortClear()
        {
            var range = this.WorkbookSet.ActiveCell as ExcelModel.Range;
            if (range == null)
            {
                return;
            }
            
            if (this.TryGetActiveTable(range, out var tbl))
            {
                // Removes every sort on the table before re-rendering.
                tbl.Sorting.Clear();
                RefreshTable((ExcelModel.Worksheet)range.Worksheet, tbl);
            }
        }

        /// <summary>
        /// Creates a listbox dimension slicer over the member column under the active cell, then
        /// swaps that column's selection filter for one bound to the slicer's variable. The active
        /// cell can be in the where area or in the select columns.
        /// </summary>
        internal void TableAddSlicer()
        {
            var range = this.WorkbookSet.ActiveCell as ExcelModel.Range;
            if (range == null)
            {
                return;
            }
            if (!this.TryGetActiveTable(range, out var tbl))
            {
                return;
            }

            var isCurrentSelectionWhere = tbl.WhereArea.Contains(range.Location);
            if (isCurrentSelectionWhere)
            {
                if (range.Location.X == tbl.WhereArea.X)
                {
                    // When you insert a column to the left of the Table,
                    // it expands the Table to include the Where Area,
                    // but doesn't move the Where Area.
                    // Add a Slicer by selecting the cell at one column across.
                    range = (ExcelModel.Range)range.Offset(0, 1);
                }
            }

            if (!(tbl.Query is TabularReport tabReport))
            {
                return;
            }

            Column col;

            if (isCurrentSelectionWhere)
            {
                // The row offset into the where area indexes WhereColumns. For example,
                // WhereArea.Y = 10 and a cell on row 12 give WhereColumns[2].
                var i = range.Location.Y - tbl.WhereArea.Y;
                col = tabReport.WhereColumns[i];
            }
            else
            {
                this.GetTableLocation(range, tbl, out RowsetColumn rsCol, out int pivotColumn);

                // Pivoted and calculated rowset columns are rejected here, before the
                // select-column lookup below.
                if (rsCol is RowsetPivotedColumn || rsCol is Table.CalculatedRowsetColumn)
                {
                    return;
                }

                var controller = new TableController(this.WorkbookSet.DataEngine, tbl);
                var adjusted = rsCol.Index;
                // Same mapping as in TableDrill, from rendered position to SelectColumns index.
                controller.AdjustColumnFromRender(ref adjusted);

                col = tabReport.SelectColumns[adjusted];
            }

            // Only member columns can get a slicer.
            if (!(col is MemberColumn memCol))
            {
                return;
            }

            var cf = TableController.GetSelectionFilterCollection(memCol);
            // If the column already has filter items, the user is warned. OK goes on and those
            // items are replaced below, and Cancel stops here.
            if (cf != null && cf.Items.Count > 0)
            {
                if (MessageBox.Show(TextResources.GetString("slicerExists"), TextResources.AddinName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                {
                    return;
                }
            }

            var worksheet = range.Worksheet;
            var workbook = worksheet.Workbook;

            // The slicer gets its own one-column report on the same connection.
            // CheckConnectionIsInWorkbook is run on that connection before the column is built.
            var report = new TabularReport();
            report.Connection = tabReport.Connection;

            CheckConnectionIsInWorkbook(workbook, report, report.Connection);

            var dimensionSlicerType = DimensionSlicerType.Listbox;
            MemberColumn newMemberColumn;
            // Level columns are rebuilt from table, hierarchy and level name, and plain columns
            // from table and column name.
            if (memCol is LevelColumn)
            {
                var levelColumn = (LevelColumn)memCol;
                newMemberColumn = this.WorkbookSet.DataEngine.InitTableLevelColumn(report.Connection, levelColumn.TableName, levelColumn.HierarchyName, levelColumn.LevelName);
            }
            else if (memCol is HierarchyColumn)
            {
                var hierarchyColumn = (HierarchyColumn)memCol;
                newMemberColumn = this.WorkbookSet.DataEngine.InitTableHierarchyColumn(report.Connection, hierarchyColumn.TableName, hierarchyColumn.HierarchyName);

                // Hierarchy columns only show a warning and return, so no slicer is added.
                MessageBox.Show(TextResources.GetString("tablularHierarchySlicerWarning"));
                return;
            }
            else
            {
                newMemberColumn = (MemberColumn)this.WorkbookSet.DataEngine.InitTableColumn(report.Connection, memCol.TableName, memCol.ColumnName);
            }

            TableController.GetSelectionFilterCollection(newMemberColumn);

            report.SelectColumns.Add(newMemberColumn);

            var st = new DimensionSlicer();
            // User slicer defaults are applied first, and the type, data source and query set
            // after them take precedence.
            DimensionSlicer.SetDefaults(st, this.WorkbookSet.UserSettings.SlicerDefaults);
            st.SlicerType = dimensionSlicerType;
            st.DataSourceType = DataSourceTypes.Tabular;
            st.Query = report;

            RectangleF anchor;
            try
            {
                // The slicer is anchored over the active cell's position and size. Any failure
                // reading these from Excel leaves the anchor empty.
                anchor = new RectangleF((float)(double)range.ExcelRange.Left, (float)(double)range.ExcelRange.Top, (float)(double)range.ExcelRange.Width, (float)(double)range.ExcelRange.Height);
            }
            catch
            {
                anchor = RectangleF.Empty;
            }

            // The slicer is registered on the worksheet before its control is created.
            worksheet.DimensionSlicers.Add(st);
            AddDimensionSlicerControl(worksheet.Workbook, worksheet, st, anchor, false);

            // Existing items are dropped, and one item is added that reads the slicer's variable
            // in the column's data type.
            cf.Items.Clear();

            var slicerType = TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberSelections.GetColumnDataType(this.WorkbookSet.DataEngine, tabReport.Connection, memCol);
            switch (slicerType)
            {
                case DataTypes.Numeric:
                    var doubles = new DimensionSlicerDoubleNullArrayVariable(workbook, st);
                    cf.Items.Add(new DoubleNullArrayFilterItem(doubles));
                    break;

                case DataTypes.DateTime:
                    var dates = new DimensionSlicerDateTimeNullArrayVariable(workbook, st);
                    cf.Items.Add(new DateTimeNullArrayFilterItem(dates));
                    break;

                case DataTypes.Boolean:
                    var bools = new DimensionSlicerBoolNullArrayVariable(workbook, st);
                    cf.Items.Add(new BoolNullArrayFilterItem(bools));
                    break;

                case DataTypes.Other:
                // Types other than Numeric, DateTime and Boolean, including Other, use a string
                // array variable.
                default:
                    var strings = new DimensionSlicerStringArrayVariable(workbook, st);
                    cf.Items.Add(new StringArrayFilterItem(strings));
                    break;
            }

            // Link the selection to the slicer
            var linkController = new ReportLinkController(workbook);
            linkController.UpdateCustomSelectionLinks(tbl, tabReport, memCol);
        }

        /// <summary>
        /// A connection must support every requested query type bit; the test is (usable &amp;
        /// wanted) == wanted. When a capability is requested, connections must have it and
        /// relational connections are dropped altogether. The cube picker is shown when the
        /// workbook asks for it. Otherwise a single eligible connection is used as is, and more or
        /// fewer open the manage-connections dialog.
        /// </summary>
        private bool TryGetConnection(out IConnection conn, QueryTypes? queryType = null, DatabaseCapabilities.Capabilities? capability = null)
        {
            Connection dbConn;
            conn = null;
            var wb = this.WorkbookSet.GetWorkbook();
            var dataEngine = this.WorkbookSet.DataEngine;
            var eligibleConnections = wb.Connections.Where(c => (!queryType.HasValue || (dataEngine.GetUsableQueryTypes(c) & queryType.Value) == queryType.Value) && (!capability.HasValue || DatabaseCapabilities.Enabled(dataEngine, c, capability.Value)));
            var eligibleRelationalConnections = wb.RelationalConnections.Where(c => (!queryType.HasValue || (dataEngine.GetUsableQueryTypes(c) & queryType.Value) == queryType.Value) && !capability.HasValue);
            // Union also drops duplicates between the two lists.
            var connList = eligibleConnections.Cast<IConnection>().Union(eligibleRelationalConnections).ToList();
            var conns = connList.OfType<Connection>();
            if (wb.ShowCubePickerForNewReport(dataEngine, connList.OfType<Connection>(), out dbConn))
            {
                Connection temp = null;
                var dialogResult = UseVueUI.ShowDialog<ICubePicker, IVueCubePicker>(f =>
                {
                    f.SetOlapContext(conns, dbConn);
                }, f =>
                {
                    temp = f.SelectedConnection;
                });

                // The picker result is a nullable bool, and only true continues. False or null
                // returns false with conn still null.
                if (dialogResult != true)
                {
                    return false;
                }

                conn = temp;
            }

            if (conn == null)
            {
                if (connList.Count == 1)
                {
                    conn = connList[0];
                }
                else
                {
                    // When no query type was asked for, the dialog defaults to Relational.
                    conn = this.ShowManageConnections(true, queryType ?? QueryTypes.Relational, capability);
                }
            }

            // The chosen connection goes through HandlePivotViewDefinition, and the method
            // succeeds only if the result is not null.
            conn = HandlePivotViewDefinition(conn);

            return conn != null;
        }

        internal void InsertJoinedTableReport()
        {
            InsertTableReport(book => TableQueryTypePicker.NewTable(WorkbookSet, book, null, -1));
        }

        internal void InsertTableReport()
        {
            InsertTableReport(default(DatabaseCapabilities.Capabilities?), null);
        }

        internal void InsertTableReport(IConnection conn)
        {
            InsertTableReport(null, conn);
        }

        /// <summary>
        /// The connection is chosen inside the factory, so connection dialogs open only after the
        /// cell checks in InsertTableReport pass. A null from the factory cancels the insert.
        /// </summary>
        internal void InsertTableReport(DatabaseCapabilities.Capabilities? capability, IConnection conn)
        {
            InsertTableReport(book =>
            {
                if (conn == null)
                {
                    if (!TryGetConnection(out conn, capability: capability))
                    {
                        return null;
                    }
                }

                return TableQueryTypePicker.NewTable(WorkbookSet, book, conn, 0);
            });
        }

        /// <summary>
        /// The checks run in this order: a range active cell, not a dashboard sheet, not already in
        /// a table (which opens TableEdit instead), and a valid insert location. Only after these
        /// does the factory run.
        /// </summary>
        internal void InsertTableReport(Func<ExcelModel.Workbook, Table> createTable)
        {
            var cell = this.WorkbookSet.ActiveCell as ExcelModel.Range;

            if (cell == null)
            {
                return;
            }
            
            if (cell.Worksheet.IsDashboard)
            {
                MessageBox.Show(TextResources.GetString("DashboardInsertNotAllowedUseViewport"));
                return;
            }
            if (cell.Worksheet.TryGetTable(cell.Location, out _))
            {
                TableEdit();
                return;
            }

            if (!CheckGridInsertLocation(cell))
            {
                return;
            }

            var book = WorkbookSet.GetWorkbook();            
            var tbl = createTable(book);

            if (tbl == null)
            {
                return;
            }
            if (this.WorkbookSet.UserSettings.TableDefaults != null)
            {
                // User table defaults are copied onto the new table, its report and its query
                // before the table is placed.
                TableController.CopySettings(this.WorkbookSet.UserSettings.TableDefaults, this.WorkbookSet.UserSettings.TableDefaults.Report, this.WorkbookSet.UserSettings.TabularDefaults, tbl, tbl.Report, tbl.Query);
            }
            InsertTableAtCell(book, cell, tbl);
        }

        private void InsertTableAtCell(ExcelModel.Workbook book, ExcelModel.Range cell, Table tbl)
        {
            if (cell.Worksheet.IsDashboard)
            {
                MessageBox.Show(TextResources.GetString("DashboardInsertNotAllowedUseViewport"));
                return;
            }

            // The table is added to WorkbookSet's current worksheet. The format sheet is made sure
            // to exist before the first refresh, and the selection-change handler then runs for
            // the cell.
            tbl.Location = cell;
            WorkbookSet.GetWorksheet().Tables.Add(tbl);
            WorkbookSet.EnsureFormatSheetExists(book);

            RefreshTable(book, tbl);

            SheetSelectionChange(cell.ExcelRange);
        }

        /// <summary>
        /// Inserts a business-table report. It needs a connection with the IBCS capability,
        /// initialises the query and the table from a new template, and lets the user edit the
        /// table. The format sheet defaults are set only if the user accepts the edit.
        /// </summary>
        internal void InsertIbcsTableReport()
        {
            InsertTableReport(book =>
            {
                var conn = CheckHasConnection(true, QueryTypes.Any, DatabaseCapabilities.Capabilities.IBCS);
                if (conn == null)
                {
                    return null;
                }

                var dataEngine = WorkbookSet.DataEngine;
                var report = dataEngine.BuildReport(conn, true);
                ReportController.InitReportDefaults(report);
                report.LayoutType = Report.LayoutTypes.Relational;

                var template = new BusinessTableTemplate();
                var tbl = new Table
                {
                    Query = report,
                    BusinessTableTemplate = template
                };
                tbl.AllowDrilling = true;

                var tController = new BusinessTableTemplateController(dataEngine, book, template);
                tController.InitialiseQueryForTemplate(template.OriginalTemplate, report);
                tController.InitialiseTable(tbl);

                if (!TableQueryTypePicker.EditTable(WorkbookSet, book, tbl))
                {
                    return null;
                }

                tController.SetFormatSheetDefaults();
                return tbl;
            });
        }

        internal void InsertAnySourceSlicer()
        {
            if (!TryGetConnection(out var conn))
            {
                return;
            }

            // Workbook Connection objects get a dimension slicer, and any other connection type
            // gets a plain slicer.
            if (conn is Connection)
            {
                InsertDimensionSlicer((Connection)conn);
            }
            else
            {
                InsertSlicer(conn);
            }
        }

        internal void InsertTableSlicer()
        {
            // Only connections usable for relational queries are offered here.
            if (!TryGetConnection(out var conn, QueryTypes.Relational))
            {
                return;
            }
            InsertSlicer(conn);
        }

        internal void InsertExcelSlicer()
        {
            // Builds a new Excel-type relational connection in place instead of choosing a
            // workbook connection.
            InsertSlicer(new RelationalConnection { Type = RelationalConnectionType.Excel });
        }
    }
}
