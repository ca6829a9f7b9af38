/*
 * Runs the free-form report commands of the add-in: member picking, deleting, drilling, undo and
 * redo, cell history, copying a report to another sheet, and grouping the members in a selection.
 * Most commands follow the same path. They find the free-form report under the active cell and get
 * its controller from FreestyleReportControllerCollection. The controller changes the layout
 * inside an ExcelHideUpdate scope, and if RequiresRecalc returns a range, FreestyleRefresh redraws
 * it. A double-click first tries a drill on row or column member cells and falls back to the
 * member picker on header cells. Several commands catch exceptions and show them in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.View.Formulae;
using TalmeVio.View.Reports;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using Tuple = System.Tuple;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        /// <summary>
        /// One free-form member pick: the report's connection, a scratch report holding the picked dimension, the
        /// members the pick starts from and the member property the report shows for them.
        /// </summary>
        private class GP
        {
            public Connection conn;
            public Report rep;
            public Dimension dim;
            /// <summary>
            /// The picker opens on only the first of these. FreestyleMemberPicker adds every one of
            /// them to the scratch dimension as a selection.
            /// </summary>
            public string[] memsSelected;
            /// <summary>
            /// Stays null when the report has no property entry for the dimension, because
            /// TryGetValue writes the default on a miss.
            /// </summary>
            public string displayProperty;

            /// <summary>Sets the dimension designer up as a member picker: no properties or advanced tabs, the tree opened to the first member.</summary>
            public void ShowMemPickerModelless(IVueDimensionDesigner f)
            {
                // Passes null as the starting member when memsSelected is null or empty, since
                // FirstOrDefault and the null-conditional both yield null.
                f.Init(conn, rep, dim, false, false, memsSelected?.FirstOrDefault(), displayProperty);
            }
        }

        /// <summary>
        /// Opens the member picker for the active cell of a free-form report and writes the chosen
        /// members back. The starting dimension and members come from the controller's member info,
        /// or, failing that, from a header cell's member formula. A header cell takes the header
        /// branch and is rewritten as a formula, while any other member cell goes through
        /// PickMembers.
        /// </summary>
        internal void FreestyleMemberPicker()
        {
            try
            {
                GP gp = new GP();

                // The cast to the Excel model range is needed to read Location for the report
                // lookup.
                var rng = (TalmeVio.Excel.Model.Range)WorkbookSet.ActiveCell;
                FreestyleReport freeRep;

                // If the cell lies outside every free-form report on the sheet, the command
                // returns without a message.
                if (!((TalmeVio.Model.Worksheet)WorkbookSet.ActiveSheet).TryGetFreestyleReport(rng.Location, out freeRep))
                    return;

                var de = WorkbookSet.DataEngine;

                gp.conn = freeRep.Connection;

                var wb = WorkbookSet.GetWorkbook();
                var selectedCell = WorkbookSet.ActiveCell;

                var controller = FreestyleReportControllerCollection.Get(de, wb, freeRep);

                Axes axes; int dim; string dimName, memberName;
                TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes tag;
                // When the controller can map the cell to a member, it supplies the axis, the
                // dimension index and name, and a single member name to start from.
                if (controller.GetMemberInfo(selectedCell, out axes, out dim, out dimName, out memberName))
                {
                    gp.memsSelected = new[] { memberName };
                }
                else
                {
                    // Intersect yields null when the cell is outside the header members, and the
                    // null-conditional also covers a report with no header members.
                    var member = freeRep.HeaderMembers?.Intersect(selectedCell);
                    // The formula sniffer fills gp.memsSelected directly. Its tag and two other
                    // outputs are not used here.
                    if (member != null && wb.ArgumentSniffer.EvaluateXL3MemberFormula(selectedCell, out tag, out dim, out dimName, out gp.memsSelected, out _, out _))
                    {
                        // A header member takes the header axis, as GetMemberInfo gives it, so that
                        // the edit below rewrites the header formula instead of picking members.
                        axes = Axes.Header;
                    }
                    else
                        return;
                }

                // A separate scratch report on the same connection holds the picker's state, so
                // the live report is untouched until the write-back below.
                gp.rep = de.BuildReport(gp.conn, true);
                gp.dim = gp.rep.FindDimension(dimName);
                gp.dim.Move(Axes.Rows);
                // Each starting member is resolved on the connection and added as a selection, so
                // the picker opens with it already chosen.
                foreach (var mem in gp.memsSelected)
                {
                    var m = de.InitMember(gp.conn, mem);
                    gp.dim.MemberSelections.Add(new MemberSelection(m));
                }

                freeRep.MemberPropertiesToRender.TryGetValue(dimName, out gp.displayProperty);

                // A cancelled dialog, a null result or an empty selection ends the command before
                // anything is written.
                if (!FormExtensions.ShowDialog<IVueDimensionDesigner>(gp.ShowMemPickerModelless).GetValueOrDefault() || gp.dim.MemberSelections.Count == 0)
                    return;

                // Both using scopes close when the block exits, including when an exception is
                // thrown.
                using(gp.rep.WithNullMeasure(de))
                using (new ExcelHideUpdate(WorkbookSet.Application))
                {
                    // The address is captured here so the cell at the same address can be read
                    // from the sheet again after the layout changes.
                    var loc = selectedCell.Location;
                    bool success;
                    Rectangle area;
                    Axes? newAxis;

                    if (axes == Axes.Header)
                    {
                        var rows = gp.rep.FindDimension(dimName);
                        // Only the first generated formula becomes the header text. If none is
                        // generated, nothing is edited and the area is RecalcNoneArea.
                        var text = new MemberLookupSerialiser(WorkbookSet.DataEngine, gp.conn).GenerateMemberFormulae(dimName, rows.MemberSelections, false, false, TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes.XL3MemberLookup, null).FirstOrDefault();
                        success = text != null;
                        // A header edit passes no axis to the refresh.
                        newAxis = null;
                        if (success)
                        {
                            success = controller.EditHeader(selectedCell, text, out area);
                        }
                        else
                            area = FreestyleReportController.RecalcNoneArea;
                    }
                    else
                    {
                        // PickMembers reports which axis it changed; that axis is passed on to the
                        // refresh below.
                        success = controller.PickMembers(selectedCell, gp.rep, out var ax, out area);
                        newAxis = ax;
                    }

                    // A refresh runs only after a successful edit and only when the controller
                    // reports a range that needs recalculation.
                    if (success && controller.RequiresRecalc(area, out var recalcRange))
                    {
                        TalmeVio.Model.Range src = freeRep.DataArea.Worksheet.Cells[loc];
                        FreestyleRefresh(false, false, src, recalcRange, null, null, false, newAxis, true);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        internal void FreestyleDelete(bool clearCells = false)
        {
            try
            {
                var wb = WorkbookSet.GetWorkbook();
                var active = WorkbookSet.ActiveCell;

                // Finds the report under the active cell without the not-published warning and
                // hands it to the overload below.
                FreestyleReport freeRep = TryGetFreestyleReport(WorkbookSet.ActiveCell, warnIfNotPublished: false);
                if (freeRep == null)
                    return;

                FreestyleDelete(wb, freeRep, clearCells);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        internal void FreestyleDelete(TalmeVio.Excel.Model.Workbook wb, FreestyleReport freeRep, bool clearCells = false)
        {
            // The owning worksheet is found by checking which sheet's collection holds this
            // report.
            var sheet = wb.Worksheets.First(s => s.FreestyleReports.Contains(freeRep));
            if (sheet == null)
                return;

            // Any answer other than Yes leaves the report and its cells as they are.
            if (MessageBox.Show(TextResources.GetString("deleteFreeformCheck"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // With the default clearCells of false, the report is removed but its values stay on
            // the sheet.
            sheet.FreestyleReports.Remove(freeRep);
            if (clearCells)
                freeRep.UnionRange.Clear();

            Menus.InvalidateFreeformRibbon();

            // Also removes the write-back formula tied to this report from the workbook.
            wb.ClearXL3SpyFormula("freestylewriteback", freeRep);
        }

        private bool FreestyleDrill(TalmeVio.Excel.Model.Range cell, FreestyleReport freeRep, ref bool cancel)
        {
            // Returns true whenever the cell lies on the row or column members, even if Drill
            // itself fails. The caller reads this as "handled". cancel is set only after a
            // successful drill.
            if (freeRep.ColumnMembers?.Intersect(cell) != null ||
                freeRep.RowMembers?.Intersect(cell) != null)
            {
                // Makes sure the report has been laid out before the controller drills on it.
                CheckFreestyleReportIsActive(freeRep);
                var controller = FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, cell.Worksheet.Workbook, freeRep);

                using (new ExcelHideUpdate(WorkbookSet.Application))
                {
                    var loc = cell.Location;

                    // Drill gives the axis it changed, whether the drill was horizontal and the
                    // area it touched. All three go to the refresh.
                    if (controller.Drill(cell, out var newAxis, out var doHorzDrill, out var area))
                    {
                        if (controller.RequiresRecalc(area, out var recalcRange))
                        {
                            TalmeVio.Model.Range src = freeRep.DataArea.Worksheet.Cells[loc];

                            FreestyleRefresh(false, false, src, recalcRange, null, null, false, newAxis, doHorzDrill);
                        }

                        // Tells the caller the event has been handled by the drill.
                        cancel = true;
                    }
                }

                    return true;
            }

            return false;
        }

        internal void FreestyleDrill()
        {
            var wb = WorkbookSet.GetWorkbook();
            var cell = WorkbookSet.ActiveCell;
            FreestyleReport freeRep;
            // The sheet lookup uses the cell's location, so nothing happens outside a free-form
            // report.
            if (!((TalmeVio.Model.Worksheet)WorkbookSet.ActiveSheet).TryGetFreestyleReport(cell.Location, out freeRep))
                return;

            var controller = FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, wb, freeRep);

            // cancel only matters for double-click handling, so its result is dropped here.
            bool cancel = false;
            FreestyleDrill(cell, freeRep, ref cancel);
        }

        private void HandleFreestyleReportDoubleClick(TalmeVio.Excel.Model.Range cell, FreestyleReport freeRep, ref bool cancel)
        {
            // Header cells never drill, because they are not row or column members. They open the
            // member picker, which reads the active cell again rather than this cell.
            if (!FreestyleDrill(cell, freeRep, ref cancel))
            {
                if (freeRep.HeaderMembers?.Intersect(cell) != null)
                {
                    FreestyleMemberPicker();
                    cancel = true;
                }
            }
        }

        internal void FreestyleUndo()
        {
            FreestyleUndoOrRedo(true);
        }

        internal void FreestyleRedo()
        {
            FreestyleUndoOrRedo(false);
        }

        private void FreestyleUndoOrRedo(bool undo)
        {
            // Starts as an empty rectangle, which is the area used if Undo or Redo leaves it
            // unset.
            Rectangle area = new Rectangle();
            FreestyleReportController controller = null;
            try
            {
                if (!((TalmeVio.Model.Worksheet)WorkbookSet.ActiveSheet).TryGetFreestyleReport(((TalmeVio.Excel.Model.Range)WorkbookSet.ActiveCell).Location, out var freeRep))
                    return;

                var wb = WorkbookSet.GetWorkbook();
                var cell = WorkbookSet.ActiveCell;
                var loc = cell.Location;

                controller = FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, wb, freeRep);

                // Changes made by undo or redo are ignored while they run. The finally block turns
                // this back off even if an exception is thrown.
                controller.IgnoreChanges = true;

                using (new ExcelHideUpdate(Application))
                {
                    if (undo)
                        controller.Undo(out area);
                    else
                        controller.Redo(out area);

                    // When no range needs recalculation, only the ribbon is invalidated.
                    if (controller.RequiresRecalc(area, out var range))
                        FreestyleRefresh(false, false, freeRep.DataOrigin, range);
                    else
                        Menus.InvalidateFreeformRibbon();
                }

                // Selects the same address again. If the changed layout no longer covers it in any
                // of the report's ranges, DataOrigin is selected instead.
                var selectedCell = ((TalmeVio.Model.Worksheet)WorkbookSet.GetWorksheet()).Cells[loc];
                if (freeRep.Ranges.All(r => r.Intersect(selectedCell) == null))
                    selectedCell = freeRep.DataOrigin;

                ((TalmeVio.Excel.Model.Range)selectedCell)?.ExcelRange?.Select();
            }
            finally
            {
                if (controller != null)
                    controller.IgnoreChanges = false;
            }
        }

        internal void FreestyleDrillToLevel(int level)
        {
            // Each drill variant packs the controller's return value and its two outputs into the
            // tuple that FreestyleDrillTo unpacks.
            FreestyleDrillTo((c, cell) => (c.DrillToLevel(cell, level, out var a, out var r), a, r));
        }

        internal void FreestyleDrillToDescendants()
        {
            FreestyleDrillTo((c, cell) => (c.DrillToDescendants(cell, out var a, out var r), a, r));
        }

        internal void FreestyleDrillToLeaves()
        {
            FreestyleDrillTo((c, cell) => (c.DrillToLeaves(cell, out var a, out var r), a, r));
        }

        internal void FreestyleDrillToParent()
        {
            FreestyleDrillTo((c, cell) => (c.DrillToParent(cell, out var a, out var r), a, r));
        }

        internal void FreestyleDrillToParentAndSiblings()
        {
            FreestyleDrillTo((c, cell) => (c.DrillToParentAndSiblings(cell, out var a, out var r), a, r));
        }

        /// <summary>
        /// Shared flow for the menu drill commands. Unlike a double-click drill, it always passes
        /// false as the final refresh argument.
        /// </summary>
        private void FreestyleDrillTo(Func<FreestyleReportController, TalmeVio.Excel.Model.Range, (bool, Axes, Rectangle)> doDrill)
        {
            try
            {
                var wb = WorkbookSet.GetWorkbook();
                var cell = WorkbookSet.ActiveCell;

                FreestyleReport freeRep = TryGetFreestyleReport(WorkbookSet.ActiveCell, warnIfNotPublished: false);

                if (freeRep == null)
                    return;

                // Lays out an unrendered report first, so the controller drills on its current
                // state.
                CheckFreestyleReportIsActive(freeRep);

                var controller = FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, cell.Worksheet.Workbook, freeRep);

                using (new ExcelHideUpdate(WorkbookSet.Application))
                {
                    var loc = cell.Location;
                    var (success, newAxis, area) = doDrill(controller, cell);
                    if (success && controller.RequiresRecalc(area, out var recalcRange))
                    {
                        TalmeVio.Model.Range src = freeRep.DataArea.Worksheet.Cells[loc];
                        FreestyleRefresh(false, false, src, recalcRange, null, null, false, newAxis, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        internal void FreestyleCellHistory()
        {
            try
            {
                var wb = WorkbookSet.GetWorkbook();
                var cell = WorkbookSet.ActiveCell;

                FreestyleReport freeRep = TryGetFreestyleReport(WorkbookSet.ActiveCell, warnIfNotPublished: false);
                if (freeRep == null)
                    return;

                CheckFreestyleReportIsActive(freeRep);

                var controller = FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, cell.Worksheet.Workbook, freeRep);

                // With no cell info, a warning is logged and no history dialog is shown.
                if (!controller.GetCellInfo(cell, out var cellInfo))
                {
                    _logger.Warning("could not get freestyle info for {cell}", cell.GetAddress());
                    return;
                }

                // The fourth item of each cell-info entry is taken as a tuple id for the history
                // view.
                var ids = cellInfo.Select(info => info.Item4).ToArray();

                ShowTupleHistory(freeRep.Connection, ids);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        private void CheckFreestyleReportIsActive(FreestyleReport freeRep)
        {
            // A null MembersOnColumns is treated as not yet rendered, so a refresh from the data
            // origin runs first.
            if (freeRep.MembersOnColumns == null)
                FreestyleRefresh(false, false, freeRep.DataOrigin);
        }

        /// <summary>
        /// Adds the source report's connection to the destination workbook when needed, copies the
        /// settings, and copies the ranges through a new controller. Only after that is the copy
        /// added to the destination sheet. On an exception the error is logged and the new report
        /// is still returned, and it is not on the sheet if the failure came before the Add.
        /// </summary>
        private FreestyleReport CopyFreestyleReport(FreestyleReport src, Excel.Model.Worksheet destsheet)
        {
            FreestyleReport newFr = new FreestyleReport();
            var wb = destsheet.Workbook;

            try
            {
                CheckConnectionIsInWorkbook(wb, newFr, src.Connection);

                newFr.CopySettings(src);

                FreestyleReportController controller = new Excel.Controller.FreestyleReportController(
                    WorkbookSet.DataEngine, wb, newFr);
                controller.CopyRanges(src, destsheet);

                destsheet.FreestyleReports.Add(newFr);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not create new FreestyleReport in sheet at {location}", src.Location.GetAddress());
            }
            return newFr;
        }

        internal void GenerateMultisheetTemplateWorkbook()
        {
            var workbook = WorkbookSet.GetWorkbook();
            // The serialiser builds the multi-sheet template from the current workbook and the
            // workbook set.
            new TalmeVio.Excel.UserInterface.Serialisers.MultisheetTemplateSerialiser(WorkbookSet, workbook).GenerateWorkbook();
        }

        #region IConnectionCallbacks
        /// <summary>
        /// These explicit interface members hand out this class's methods as the connection
        /// callbacks.
        /// </summary>
        ConnectionCallbacks.UpdateConnectionFunction IConnectionCallbacks.UpdateConnection => DoUpdateConnection;
        ConnectionCallbacks.UpdateSQLConnectionFunction IConnectionCallbacks.UpdateSQLConnection => DoUpdateSqlConnection;
        ConnectionCallbacks.ValidateConnectionsFunction IConnectionCallbacks.ValidateConnections => ValidateConnections;
        ConnectionCallbacks.DisableBookAfterConnectionCancelFunction IConnectionCallbacks.DisableBookAfterConnectionCancel => DisableBookAfterConnectionCancel;
        #endregion

        internal Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<MemberInfo>>> GetSelectedMembers()
        {
            // Works on the current Excel selection.
            var cells = WorkbookSet.SelectedRange;
            return GetSelectedMembers(cells);
        }

        internal Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<MemberInfo>>> GetSelectedMembers(TalmeVio.Excel.Model.Range cells)
        {
            // A member is added only if no entry in its list already has the same UniqueName. For
            // example, two selected cells showing the same member on the rows of dimension 0
            // produce one MemberInfo.
            Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<MemberInfo>>> memberInfo =
                GetSelectedMembers(cells, (l, mi) => !l.Exists(c => c.UniqueName == mi.Item2.UniqueName), mi => mi.Item2);

            return memberInfo;
        }

        internal Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<Tuple<int, MemberInfo>>>> GetSelectedMembersWithMemberIndexes()
        {
            var cells = WorkbookSet.SelectedRange;
            return GetSelectedMembersWithMemberIndexes(cells);
        }

        internal Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<Tuple<int, MemberInfo>>>> GetSelectedMembersWithMemberIndexes(TalmeVio.Excel.Model.Range cells)
        {
            // The distinctor always accepts, so repeated members are kept, each paired with its
            // member index from the grid cell.
            return GetSelectedMembers(cells, (l, mi) => true, mi => Tuple.Create(mi.Item3.Member, mi.Item2));
        }

        /// <summary>
        /// Groups the selected member cells first by grid and then by an (axis, dimension) key.
        /// Example: cells on row dimension 0 and on column dimension 1 of one grid give that grid
        /// two lists, keyed (Rows, 0) and (Columns, 1).
        /// </summary>
        private Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<T>>> GetSelectedMembers<T>(TalmeVio.Excel.Model.Range cells, Func<List<T>, Tuple<TalmeVio.Model.Grid, MemberInfo, GridMemberCell>, bool> distinctor, Func<Tuple<TalmeVio.Model.Grid, MemberInfo, GridMemberCell>, T> constructor)
        {
            var memberInfo = new Dictionary<TalmeVio.Model.Grid, Dictionary<Tuple<Axes, int>, List<T>>>();

            foreach (var mi in GetSelectedMembersImpl(cells, false))
            {
                Dictionary<Tuple<Axes, int>, List<T>> axesDimInfo;
                if (!memberInfo.TryGetValue(mi.Item1, out axesDimInfo))
                {
                    axesDimInfo = new Dictionary<Tuple<Axes, int>, List<T>>();
                    memberInfo.Add(mi.Item1, axesDimInfo);
                }

                // Build a key relating the axis to the dimension
                Tuple<Axes, int> axisDimKey = Tuple.Create(mi.Item3.Axis, mi.Item3.Dimension);

                List<T> memberList;
                if (!axesDimInfo.TryGetValue(axisDimKey, out memberList))
                {
                    memberList = new List<T>();
                    axesDimInfo.Add(axisDimKey, memberList);
                }

                // The distinctor sees the list built so far, so it decides duplicates in selection
                // order, and the constructor shapes each entry that is added.
                if (distinctor(memberList, mi))
                    memberList.Add(constructor(mi));
            }

            return memberInfo;
        }

        internal Dictionary<TalmeVio.Model.Grid, Dictionary<Axes, List<MemberInfo[]>>> GetSelectedTuples()
        {
            // Works on the current Excel selection, like GetSelectedMembers.
            var cells = WorkbookSet.SelectedRange;
            return GetSelectedTuples(cells);
        }
    }
}
