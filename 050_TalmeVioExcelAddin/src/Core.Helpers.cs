using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;

namespace TalmeVio.Excel.Addin
{
    public partial class Core
    {
        /// <summary>
        /// The grid's filter members, one per filter hierarchy, to complete a cell's tuple. False when a filter holds
        /// several members, since the cell then stands for no single tuple.
        /// </summary>
        private bool TryGetGridFilters(Grid grid, Excel.Model.Range cell, out IEnumerable<string> filters)
        {
            var members = WorkbookSet.DataEngine.GetFilterMembers(grid.Report);
            filters = members.Where(m => m.Count == 1).Select(m => m[0]).ToList();
            return members.All(m => m.Count <= 1);
        }

        /// <summary>
        /// The cube database whose worksheet table holds the active cell, with a build controller for it.
        /// </summary>
        private void FindSelectedCubeTable(bool warn, out Excel.Model.Workbook book, out Database database, out CubeBuildController ctrl)
        {
            book = WorkbookSet.GetWorkbook();
            FindCubeTable(warn, book, WorkbookSet.ActiveCell, out database, out ctrl);
        }

        /// <summary>
        /// The cube database whose worksheet table holds the cell, with a build controller for it; both null when the
        /// cell is in no cube table (the user is told so when warn is set).
        /// </summary>
        private void FindCubeTable(bool warn, Excel.Model.Workbook book, Excel.Model.Range cell, out Database database, out CubeBuildController ctrl)
        {
            database = GetActiveDatabase(cell);
            ctrl = database == null ? null : new CubeBuildController(database);
            if (database == null && warn)
            {
                MessageBox.Show("The selected cell is not in a cube's table.");
            }
        }

        /// <summary>
        /// Refreshes the reports on the workbook's connections to the built cube file, then the reports that depend on them.
        /// </summary>
        private void RefreshDataAfterCubeBuild(Excel.Model.Workbook book, Connection conn)
        {
            book.RefreshConnectionObjects(book.Connections.Where(c => c.Server?.Value == conn.Server?.Value).Select(c => c.Id).ToList());
            RefreshRequiredReports(book);
        }

        /// <summary>
        /// Turns the zero filter of the active tabular table on or off and refreshes it.
        /// </summary>
        private void TableFilterZeroColumn(bool pressed)
        {
            var table = GetActiveTable(WorkbookSet.ActiveCell);
            if (table?.Query is TabularReport tabular)
            {
                tabular.RemoveZeros = pressed;
                var wb = WorkbookSet.GetWorkbook();
                wb.RefreshTable(table);
                RefreshRequiredReports(wb);
                Menus.UpdateRibbon();
            }
        }

        /// <summary>
        /// The first empty cell from the start cell along the direction (Unordered: along the row, then down the column);
        /// false when the sheet ends first.
        /// </summary>
        private bool TryFindNextEmptyCell(TalmeVio.Model.Range start, Directions direction, out TalmeVio.Model.Range empty)
        {
            var directions = direction == Directions.Unordered ? new[] { Directions.Horizontal, Directions.Vertical } : new[] { direction };
            foreach (var d in directions)
            {
                for (int i = 1; start.TryOffset(i, d, out empty); i++)
                {
                    if (empty.ValueType == CellValueTypes.Empty)
                        return true;
                }
            }
            empty = null;
            return false;
        }

        /// <summary>
        /// Zooming out changes the axis's dimension selections, so it needs an axis that uses them.
        /// </summary>
        private static bool CanZoomOutOnAxis(Grid grid, TalmeVio.Data.ReportDefinition.Axes axis)
        {
            return grid.Report.Axes[axis].UsingDimensionSelections;
        }

        /// <summary>
        /// The automation object of the connected message chart COM add-in (its ProgId names "Message"), for the late-bound
        /// line chart calls; null when none is loaded.
        /// </summary>
        private object GetMessageAddin()
        {
            foreach (dynamic addin in Application.COMAddIns)
            {
                try
                {
                    if (((string)addin.ProgId).IndexOf("Message", StringComparison.OrdinalIgnoreCase) >= 0 && addin.Connect)
                        return addin.Object;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the hierarchy's entry of a lookup slice to the cell reference (its dollars kept) on the active sheet.
        /// </summary>
        private void AddReferenceToSlice(DataEngine de, Connection conn, Dictionary<string, IVariable<string>> slice, string hierarchy, TalmeVio.Data.ReportDefinition.Dimension d, string formulaRef)
        {
            slice[hierarchy] = TalmeVio.View.FormulaSerialiser.GetFormulaStringVariable((TalmeVio.Model.Worksheet)WorkbookSet.ActiveSheet, formulaRef, null);
        }

        /// <summary>
        /// Stores the open slicer pane's dock position, size (in points) and design options in the workbook before it is
        /// saved, the reverse of what opening the workbook applies to the pane.
        /// </summary>
        private void UpdateSlicerPaneSettings(TalmeVio.Model.Workbook book, float xScale)
        {
            var pane = TalmeVio.Excel.Addin.Advanced.TaskPanes.TaskPaneFactory.DimensionSlicerPane;
            if (!IsPaneVisible(pane))
                return;

            book.DimensionSlicers.DockPosition = pane.GetDockPosition(Application.ActiveWindow);
            var size = pane.GetSize(Application.ActiveWindow);
            book.DimensionSlicers.Size = new System.Drawing.Size((int)(size.Width / xScale), (int)(size.Height / xScale));
            book.DimensionSlicers.DesignOptionsVisible = pane.GetControl(Application.ActiveWindow).DesignOptionsVisible;
        }

        /// <summary>
        /// The table column under the cell and, when it is a column the table's pivot made from a value, its position
        /// among the table's columns (-1 otherwise).
        /// </summary>
        internal void GetTableLocation(TalmeVio.Model.Range cell, TalmeVio.Model.Table tbl, out TalmeVio.Data.Access.RowsetColumn column, out int pivotColumn)
        {
            column = tbl.GetColumn(cell.Location);
            pivotColumn = column is TalmeVio.Data.Access.RowsetPivotedColumn ? tbl.GetColumnIndex(cell.Location) : -1;
        }
    }
}
