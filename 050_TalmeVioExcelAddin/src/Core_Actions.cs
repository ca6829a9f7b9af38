/*
 * Command handlers on the add-in core that act on the active workbook and its active cell. Most of
 * them follow one path: read WorkbookSet.ActiveCell, find the cell parameter or grid under it,
 * show a modal dialog, and on OK pass the result to a WorkbookController, GridController or
 * ReportController. The grid commands then call wb.RefreshGrid and RefreshRequiredReports. The
 * grid pivot commands turn the cell's sheet location into data-area offsets by subtracting
 * grid.GetDataOrigin(), and use those offsets to index the last row hierarchy and every column
 * hierarchy. The options commands open a WinForms form first when Shift is held, then always open
 * the web dialog through FormExtensions.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Range = TalmeVio.Excel.Model.Range;
using Ranking = TalmeVio.Data.ReportDefinition.Ranking;
using VueWebForms = TalmeVio.ViewModel.Forms.FormExtensions;
using Tuple = System.Tuple;


namespace TalmeVio.Excel.Addin
{
    partial class Core
    {
        /// <summary>
        /// Creates a cell parameter from the dialog's choices. Nothing happens when the licence
        /// check forbids publishing or the dialog is not confirmed with OK. The using block
        /// disposes the form whichever way it closes.
        /// </summary>
        internal void AddCellParameter()
        {
            if (!this.WorkbookSet.LicenseCheck.CanPublish)
                return;

            using (var form = new CellParameterForm())
            {
                form.Init(this.WorkbookSet);

                if (form.ShowDialog() == DialogResult.OK)
                {
                    var ctrl = new WorkbookController((Workbook)this.WorkbookSet.GetWorkbook());
                    // Unlike the update path, this call passes the hierarchy unique name and
                    // connection id chosen in the form.
                    ctrl.AddCellParameter(form.Cell, form.ParameterName, form.MakeNamedRange, form.HierarchyUniqueName, form.ConnectionId);
                }
            }
        }

        /// <summary>
        /// Edits the cell parameter bound to the active cell. It returns silently when publishing
        /// is not allowed or the active cell has no parameter.
        /// </summary>
        internal void UpdateCellParameter()
        {
            if (!this.WorkbookSet.LicenseCheck.CanPublish)
                return;

            var param = GetCellParameterForActiveCell();
            if (param == null)
                return;

            using (var form = new CellParameterForm())
            {
                // Passing the existing parameter lets the form start from its current values.
                form.Init(this.WorkbookSet, param);

                if (form.ShowDialog() == DialogResult.OK)
                {
                    var ctrl = new WorkbookController((Workbook)this.WorkbookSet.GetWorkbook());
                    // param.Name was read before the dialog and is passed beside the form's
                    // ParameterName, so the controller gets both the old name and the possibly
                    // edited one. The hierarchy and connection are passed as null and -1 rather
                    // than taken from the form.
                    ctrl.UpdateCellParameter(param.Name, form.Cell, form.ParameterName, form.MakeNamedRange, null, -1);
                }
            }
        }

        /// <summary>
        /// Deletes, by name, the parameter found at the active cell. There is no dialog or
        /// confirmation, and nothing happens when the cell has no parameter.
        /// </summary>
        internal void DeleteCellParameter()
        {
            var param = GetCellParameterForActiveCell();
            if (param == null)
                return;

            var ctrl = new WorkbookController((Workbook)this.WorkbookSet.GetWorkbook());
            ctrl.DeleteCellParameter(param.Name);
        }

        /// <summary>
        /// Returns the parameter bound to the active cell, or null when there is no active cell or
        /// no parameter matches.
        /// </summary>
        internal CellParameter GetCellParameterForActiveCell()
        {
            if (this.WorkbookSet.ActiveCell == null)
                return null;

            var wb = this.WorkbookSet.GetWorkbook();
            var ws = this.WorkbookSet.GetWorksheet();

            var cell = this.WorkbookSet.ActiveCell;

            // Parameters whose Range is null are filtered out before Equals is called. If several
            // parameters share the same range, only the first in Parameters order is returned.
            return wb.Parameters.Where(p => p is CellParameter && ((CellParameter)p).Range != null && ((CellParameter)p).Range.Equals(cell)).Select(p => (CellParameter)p).FirstOrDefault();
        }

        internal void ShowManageParameters()
        {
            using (var form = new ParameterManagementForm(this.WorkbookSet))
            {
                form.ShowDialog();
            }
        }

        internal void ShowManageDependencies()
        {
            // Opens the dependencies editor with a callback that calls GatherRequiredDependencies
            // on it.
            VueWebForms.ShowDialog<IWorkbookDependenciesEditor>(form => form.GatherRequiredDependencies());
        }

        internal void ShowLordanorLogging()
        {
            VueWebForms.ShowDialog<ILordanorLogging>();
        }

        internal void ShowWorkbookOptions()
        {
            var customWorkbook = WorkbookSet.GetWorkbook();
            // Runs on every call, before either dialog opens.
            customWorkbook.CreateHiddenSheet("@@TALMEVIODEFS@@");

            // The equality test is exact, so Shift together with Ctrl or Alt does not match. When
            // it matches, the WinForms form opens in addition to the web dialog below, not instead
            // of it.
            if (Control.ModifierKeys == Keys.Shift)
            {
                using (var form = new WorkbookOptionsForm())
                {
                    form.Initialise(customWorkbook, this.WorkbookSet);
                    form.ShowDialog();
                }
            }
            VueWebForms.ShowDialog<IWorkbookOptions>();
            // Runs after the web dialog returns, so the data entry ribbon is invalidated on both
            // paths.
            Menus.InvalidateDataEntryRibbon();
        }

        internal void ShowAppOptions()
        {
            // Same Shift rule as the workbook options: the legacy form comes first, then the web
            // options dialog always follows.
            if (Control.ModifierKeys == Keys.Shift)
            {
                using (var form = new OptionsForm())
                {
                    form.InitOptionsForm(this.WorkbookSet);
                    form.ShowDialog();
                }
            }
            VueWebForms.ShowDialog<ITalmeVioOptions>();
        }

        internal void ShowManageFavourites()
        {
            // Unlike the options commands, the two UIs here are alternatives: only one dialog is
            // shown.
            if (UseVueUI)
            {
                VueWebForms.ShowDialog<IManageFavourites>();
            }
            else
            {
                using (var form = new ManageFavourites())
                {
                    form.InitManageFavourites(this.WorkbookSet.UserSettings.Favourites);
                    form.ShowDialog();
                }
            }
        }

        internal void PublishConnection()
        {
            using (var form = new PublishConnection(this.WorkbookSet, this.WorkbookSet.GetWorkbook()))
            {
                form.ShowDialog();
            }
        }

        internal void PublishSqlQuery()
        {
            using (var form = new PublishSqlQueryForm(this.WorkbookSet, this.WorkbookSet.GetWorkbook()))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the actions form for the grid cell under the cursor. The form is set up either by
        /// data-cell offsets or by the member unique name of a header cell.
        /// </summary>
        internal void ShowGridActions()
        {
            Grid grid;
            Point offset, origin;
            int row, col;
            MemberInfo mi;

            // Any exception from the grid lookup, the checks or the form is shown to the user
            // through MessageBox.Show(ex) instead of propagating.
            try
            {
                grid = GetActiveGrid(WorkbookSet.ActiveCell);

                if (grid == null)
                    return;

                // If the active cell's row or column is a non-member line of the grid, a message
                // is shown and no form opens.
                if (CheckColumnIsNonMember(grid, WorkbookSet.ActiveCell.Column) || CheckRowIsNonMember(grid, WorkbookSet.ActiveCell.Row))
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));
                    return;
                }

                using (var form = new ActionsForm())
                {
                    offset = WorkbookSet.ActiveCell.Location;
                    origin = grid.GetDataOrigin();
                    // For example, an active cell at (5,8) with the data origin at (3,6) gives col
                    // 2 and row 2. Both are non-negative, so the data-cell form is used.
                    col = offset.X - origin.X;
                    row = offset.Y - origin.Y;
                    if (col >= 0 && row >= 0)
                        form.InitGridActions(WorkbookSet, grid, col, row, ((Workbook)WorkbookSet.GetWorkbook()).IgnoreMultiMembersForAvailableActions);
                    else if (grid.GetMemberInfo(offset, out mi))
                        form.InitGridActions(WorkbookSet, grid, mi.UniqueName);

                    // The dialog is shown even when neither init call ran, because the offsets
                    // were negative and no member was found.
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Removes every sub-cube and every sort from the active grid's pivot table, then refreshes
        /// the grid and the reports that depend on the workbook.
        /// </summary>
        internal void GridPivotTableClearAll()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            var wb = WorkbookSet.GetWorkbook();

            var ctlr = new GridController(WorkbookSet.DataEngine, wb, grid);
            ctlr.PivotTable.RemoveAllSubCubes();
            ctlr.PivotTable.RemoveAllSorting();
            // The grid is refreshed before RefreshRequiredReports is called. Every pivot command
            // in this class keeps the same order.
            wb.RefreshGrid(grid);
            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Clears the sub-cube and sorting only for the level of the member under the active cell.
        /// It returns when the cell holds no member.
        /// </summary>
        internal void GridPivotTableClearLevel()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            MemberInfo mi;

            if (!grid.GetMemberInfo(WorkbookSet.ActiveCell.Location, out mi))
                return;

            var wb = WorkbookSet.GetWorkbook();
            var ctlr = new GridController(WorkbookSet.DataEngine, wb, grid);
            ctlr.PivotTable.RemoveLevelSubCubeForMember(mi.UniqueName);
            ctlr.PivotTable.RemoveLevelSortingForMember(mi.UniqueName);
            wb.RefreshGrid(grid);
            RefreshRequiredReports(wb);
        }

        internal void GridPivotTableDataSortClear()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            // Returns when the grid has no row dimensions, since the row lookup below indexes
            // MembersOnRows.
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;
            // The row offset indexes the last row hierarchy. For example, active row 10 with
            // origin row 4 selects entry 6.
            var mi = grid.MembersOnRows.Last()[pt.Y - origin.Y];

            var wb = WorkbookSet.GetWorkbook();
            var ctlr = new GridController(WorkbookSet.DataEngine, wb, grid);

            // Removes all value sorting on the pivot table, not only sorting tied to the selected
            // row.
            ctlr.PivotTable.RemoveAllValueSorting();
            wb.RefreshGrid(grid);
            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Sorts the level of the member under the active cell alphabetically in the given
        /// direction.
        /// </summary>
        internal void GridPivotTableLevelAlphaSort(SortingDirection dir)
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            MemberInfo mi;

            if (!grid.GetMemberInfo(WorkbookSet.ActiveCell.Location, out mi))
                return;

            var wb = WorkbookSet.GetWorkbook();
            var ctlr = new GridController(WorkbookSet.DataEngine, wb, grid);
            ctlr.PivotTable.AddLevelSortingForMember(mi.UniqueName, dir);
            wb.RefreshGrid(grid);
            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Sorts the active row member's level by the values in the active cell's column.
        /// </summary>
        internal void GridPivotTableLevelValueSort(SortingDirection dir)
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;
            var mi = grid.MembersOnRows.Last()[pt.Y - origin.Y];

            // Builds one pair per column hierarchy: the hierarchy's unique name and the unique
            // name of its member at the column offset. The Select is lazy, so the pairs are built
            // when the controller enumerates them, using the captured pt and origin.
            var measureMI = grid.MembersOnColumns.Select(hier => Tuple.Create(hier.UniqueName, hier[pt.X - origin.X].UniqueName));

            var wb = WorkbookSet.GetWorkbook();
            var ctlr = new GridController(WorkbookSet.DataEngine, wb, grid);
            ctlr.PivotTable.AddLevelSortingForMember(mi.UniqueName, measureMI, dir);
            wb.RefreshGrid(grid);
            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Sorts the whole pivot by the active column's values, with no row member involved.
        /// </summary>
        internal void GridPivotTableValueSort(SortingDirection dir)
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;

            var measureMI = grid.MembersOnColumns.Select(hier => Tuple.Create(hier.UniqueName, hier[pt.X - origin.X].UniqueName));

            var wb = WorkbookSet.GetWorkbook();
            var ctlr = new GridController(WorkbookSet.DataEngine, wb, grid);
            ctlr.PivotTable.AddSorting(measureMI, dir);
            wb.RefreshGrid(grid);
            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Adds a label search on the level of the member under the active cell, using the search
        /// type the caller passes in.
        /// </summary>
        internal void GridPivotTableLabelFilter(SearchStringTypes sst)
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            MemberInfo mi;

            if (!grid.GetMemberInfo(WorkbookSet.ActiveCell.Location, out mi))
                return;

            // The member's LEVEL_UNIQUE_NAME property is fetched from the data engine and handed
            // to the form together with the grid.
            string lup = WorkbookSet.DataEngine.GetMemberProp(grid.Report.Connection, mi.UniqueName, "LEVEL_UNIQUE_NAME");

            var filter = new Search();
            // These presets are set before the dialog opens. The form edits this same Search
            // object, and after OK its fields are read back.
            filter.CaseSensitivity = CaseSensitivities.Sensitive;
            filter.SearchStringType = sst;

            using (var form = new LabelFilter(WorkbookSet, grid, lup, filter))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // The search goes through a ReportController built from the engine and the
                    // grid, not the GridController used by the sorting commands.
                    var ctlr = new ReportController(WorkbookSet.DataEngine, grid);
                    ctlr.PivotTable.AddSearchForMember(mi.UniqueName, filter.Text, filter.Property, filter.SearchStringType, filter.CaseSensitivity);
                    var wb = WorkbookSet.GetWorkbook();
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Adds a server-side value filter on the member's level, starting from the comparison
        /// operator supplied by the caller.
        /// </summary>
        internal void GridPivotTableValueFilter(ComparisonOperators co)
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            MemberInfo mi;

            if (!grid.GetMemberInfo(WorkbookSet.ActiveCell.Location, out mi))
                return;

            string lup = WorkbookSet.DataEngine.GetMemberProp(grid.Report.Connection, mi.UniqueName, "LEVEL_UNIQUE_NAME");

            var filter = new Filter();
            filter.FilterOperation = new ComparisonOperatorVariable(co);

            using (var form = new ValueFilter(WorkbookSet, grid, lup, filter))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var ctlr = new ReportController(WorkbookSet.DataEngine, grid);
                    // Only index 0 of LeftDimensions and of its MemberSelections is read. The form
                    // must fill at least one of each before returning OK, or this line throws.
                    ctlr.PivotTable.AddFilterForMember(mi.UniqueName, filter.LeftDimensions[0].MemberSelections[0].Item, filter.FilterOperation, filter.Value, filter.Value2);
                    var wb = WorkbookSet.GetWorkbook();
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Adds a top or bottom ranking on the level of the member under the active cell.
        /// </summary>
        internal void GridPivotTableRanking()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            MemberInfo mi;

            if (!grid.GetMemberInfo(WorkbookSet.ActiveCell.Location, out mi))
                return;

            string lup = WorkbookSet.DataEngine.GetMemberProp(grid.Report.Connection, mi.UniqueName, "LEVEL_UNIQUE_NAME");

            var rank = new Ranking();

            using (var form = new RankingForm(WorkbookSet, grid, lup, rank))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var ctlr = new ReportController(WorkbookSet.DataEngine, grid);
                    // Reads the first member selection of the first Slice entry, with the same
                    // rule as the filter: the form must have filled them.
                    ctlr.PivotTable.AddRankingForMember(mi.UniqueName, rank.Slice[0].MemberSelections[0].Item, rank.Count, rank.IsTop, rank.RankBy);
                    var wb = WorkbookSet.GetWorkbook();
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Adds a client filter to the active row member's level, keyed by the active column's
        /// hierarchy-and-member pairs. The operator starts as EqualTo.
        /// </summary>
        internal void GridPivotTableLevelValueFilter()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;
            var mi = grid.MembersOnRows.Last()[pt.Y - origin.Y];

            var measureMI = grid.MembersOnColumns.Select(hier => Tuple.Create(hier.UniqueName, hier[pt.X - origin.X].UniqueName));

            string lup = WorkbookSet.DataEngine.GetMemberProp(grid.Report.Connection, mi.UniqueName, "LEVEL_UNIQUE_NAME");

            var filter = new Filter();
            filter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);

            using (var form = new ValueFilter(WorkbookSet, grid, lup, filter))
            {
                // The measure selector is hidden because the measure comes from the active cell's
                // column pairs (measureMI).
                form.ShowMeasure = false;
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var wb = WorkbookSet.GetWorkbook();
                    var ctrlr = new GridController(WorkbookSet.DataEngine, wb, grid);
                    ctrlr.PivotTable.AddClientFilterForMember(mi.UniqueName, measureMI, filter.FilterOperation, filter.Value, filter.Value2);
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Adds a client filter over the whole pivot by the active column's values. The level is
        /// passed as null because no row member is involved.
        /// </summary>
        internal void GridPivotTableValueFilter()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;

            var measureMI = grid.MembersOnColumns.Select(hier => Tuple.Create(hier.UniqueName, hier[pt.X - origin.X].UniqueName));

            var filter = new Filter();
            filter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);

            using (var form = new ValueFilter(WorkbookSet, grid, null, filter))
            {
                form.ShowMeasure = false;
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var wb = WorkbookSet.GetWorkbook();
                    var ctrlr = new GridController(WorkbookSet.DataEngine, wb, grid);
                    ctrlr.PivotTable.AddClientFilter(measureMI, filter.FilterOperation, filter.Value, filter.Value2);
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Client-side ranking of the active row member's level by the active column's values. The
        /// measure selector is hidden for the same reason as the client filters.
        /// </summary>
        internal void GridPivotTableLevelValueRanking()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;
            var mi = grid.MembersOnRows.Last()[pt.Y - origin.Y];

            var measureMI = grid.MembersOnColumns.Select(hier => Tuple.Create(hier.UniqueName, hier[pt.X - origin.X].UniqueName));

            string lup = WorkbookSet.DataEngine.GetMemberProp(grid.Report.Connection, mi.UniqueName, "LEVEL_UNIQUE_NAME");

            var rank = new Ranking();

            using (var form = new RankingForm(WorkbookSet, grid, lup, rank))
            {
                form.ShowMeasure = false;
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var wb = WorkbookSet.GetWorkbook();
                    var ctrlr = new GridController(WorkbookSet.DataEngine, wb, grid);
                    ctrlr.PivotTable.AddClientRankingForMember(mi.UniqueName, measureMI, rank.IsTop, rank.Count, rank.RankBy);
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Client-side ranking across the whole pivot by the active column's values, with a null
        /// level.
        /// </summary>
        internal void GridPivotTableValueRanking()
        {
            var grid = GetActiveGrid(WorkbookSet.ActiveCell);
            if (grid.NoRowDimensions)
                return;
            var origin = grid.GetDataOrigin();
            var pt = WorkbookSet.ActiveCell.Location;

            var measureMI = grid.MembersOnColumns.Select(hier => Tuple.Create(hier.UniqueName, hier[pt.X - origin.X].UniqueName));

            var rank = new Ranking();

            using (var form = new RankingForm(WorkbookSet, grid, null, rank))
            {
                form.ShowMeasure = false;
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var wb = WorkbookSet.GetWorkbook();
                    var ctrlr = new GridController(WorkbookSet.DataEngine, wb, grid);
                    ctrlr.PivotTable.AddClientRanking(measureMI, rank.IsTop, rank.Count, rank.RankBy);
                    wb.RefreshGrid(grid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Gathers the grids from every worksheet whose writeback options allow writeback. It
        /// returns an empty array when none do.
        /// </summary>
        private Grid[] GetWritebackGrids(TalmeVio.Excel.Model.Workbook workbook)
        {
            return workbook.Worksheets
                .SelectMany(ws => ws.Grids)
                .Where(grid => grid.WritebackOptions.AllowWriteback)
                .ToArray();
        }
    }
}
