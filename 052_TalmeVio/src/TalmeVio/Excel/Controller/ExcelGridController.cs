/*
 * Handles Excel-side writeback for a grid when the user edits cells, and initialises grid defaults
 * from user settings. HandleCellChange walks each edited cell and sorts it into one of two paths.
 * Data-area cells become value tuples, built from GetWritebackCoordinates and CreateValueTuple,
 * and cells outside the data area can become member-property updates. It then settles each tuple's
 * initial value and drops cells whose value did not change. Remaining writes are either committed
 * at once (on-grid entry) or queued in Grid.OfflineWrites, and finally re-applied to the sheet by
 * RedoWrites. HandleRangeBasedWriteback keeps Grid.RangeWritesToRefresh in step with formula cells
 * in the data area.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using CellFormat = TalmeVio.Model.CellFormat;
using Range = TalmeVio.Model.Range;
using ValueTuple = TalmeVio.Data.ValueTuple;
using Workbook = TalmeVio.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using Tuple = System.Tuple;

namespace TalmeVio.Excel.Controller
{
    public class ExcelGridController : GridController, IGridController
    {
        public event EventHandler<EventArgs<Connection>> ConnectionAdded;

        public ExcelGridController(DataEngine de, Workbook book, Grid grid)
            : base(de, book, grid)
        {
        }

        public ExcelGridController(DataEngine de, Workbook book) : base(de, book)
        {
        }

        /// <summary>
        /// Raises ConnectionAdded; the null-conditional invoke makes this a no-op when nothing is
        /// subscribed.
        /// </summary>
        protected void OnConnectionAdded(Connection connection)
        {
            ConnectionAdded?.Invoke(this, new EventArgs<Connection>(connection));
        }

        /// <summary>
        /// Initialise the grid defaults and apply the user's single-member filter setting to every dimension of the report.
        /// </summary>
        public void InitDefaults(UserSettings settings, bool setupReportObject = true)
        {
            // Any exception from either step is logged and swallowed, so a failure in the base
            // defaults also skips the filter setting without reaching the caller.
            try
            {
                InitDefaults(settings.GridDefaults, settings.DefaultGridTitle, setupReportObject);
                ExcelReportController.Init(Grid.Report, settings);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in InitDefaults");
            }
        }

        protected override ValueTuple CreateNewValueTuple(object initialValue, object newValue, Axes[] axes, string[] tuple, string allocationMethod,
            string weightExpression, Range cell)
        {
            // A formula cell becomes a RangeBasedValueTuple that keeps its formula and address, so
            // the write stays tied to the range; a plain value cell becomes an ExcelValueTuple.
            if (cell.HasFormula)
                return new RangeBasedValueTuple(cell, tuple, allocationMethod, weightExpression, axes, cell.GetAddress(false, false, true), cell.Formula);

            return new ExcelValueTuple(initialValue, newValue, axes, tuple, allocationMethod,
                    weightExpression, cell.GetAddress(false, false, true), cell.HasFormula ? cell.Formula : null);
        }

        public void RestoreGridAfterLoading(Grid newgrid, Grid existinggrid)
        {
            RestoreGridPropsAfterLoading(newgrid, existinggrid);

        }

        /// <summary>
        /// Returns true only when the cell's ValueType is 0 in write-only mode with
        /// DeleteClearsNulls set; pending offline writes at that address are then dropped and no
        /// new write is built for the cell.
        /// </summary>
        private bool CheckEmptyCell(Range range)
        {
            if (range.ValueType == 0 && Grid.WritebackOptions.WriteOnlyMode && Grid.WritebackOptions.DeleteClearsNulls)
            {
                Grid.OfflineWrites.RemoveAll(w => w.CellAddress == range.GetAddress(false, false, true));

                var book = (TalmeVio.Excel.Model.Workbook)Book;
                // With nothing left queued, the grid's whole writeback spy formula is cleared;
                // otherwise only this range's part is cleared.
                if (Grid.OfflineWrites.Count == 0)
                {
                    book.ClearXL3SpyFormula("gridwriteback", Grid);
                }
                else
                {
                    book.ClearXL3SpyFormula("gridwriteback", Grid, range);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when the caller should refresh: an on-grid commit whose refresh type is not
        /// Nothing, or any committed member-property update. When rangeOldValues is null, initial
        /// values are recovered by undoing the edit.
        /// </summary>
        public bool HandleCellChange(Range targetRange, List<(Rectangle Range, object Value)> rangeOldValues = null, bool addSpy = true)
        {
            if (Grid.WritebackOptions.AllowWriteback || Grid.WritebackOptions.AllowWritebackMemberProperties)
            {
                var dataOrigin = Grid.GetDataOrigin();
                var dataArea = Grid.GetDataArea();
                var app = ((TalmeVio.Excel.Model.Workbook)Book).ExcelWorkbook.Application;

                var updateCells = new List<(Range cell, ValueTuple vt, bool isExpanded)>();
                var sheet = targetRange.Worksheet;

                var wbController = new TalmeVio.Controller.Writeback.WritebackController(DataEngine, sheet.Workbook, Connection);
                var propertyUpdates = new List<Tuple<string, string, object>>();

                var errorMessages = new StringBuilder();
                var writebackWithCalcs = false;

                foreach (Range cell in targetRange)
                {
                    // Locked cells are skipped, and their messages are gathered and shown once
                    // after the loop.
                    if (Grid.WritebackOptions.CellMustBeUnlocked && cell.Locked)
                    {
                        _logger.Information("Writeback cell was locked: {@address}", cell.GetAddress());
                        errorMessages.AppendLine("Writeback cell was locked: " + cell.GetAddress());
                        continue;
                    }

                    if (Grid.WritebackOptions.AllowWriteback && dataArea.Contains(cell.Location))
                    {
                        // When CheckEmptyCell has already cleared pending writes for this cell, no
                        // new write is built for it.
                        if (!CheckEmptyCell(cell))
                        {
                            // Position relative to the data origin; e.g. origin (3,5) and a cell
                            // at column 7, row 9 gives (4,4). A negative position is logged and
                            // skipped.
                            var pos = new Point(cell.Column - dataOrigin.X, cell.Row - dataOrigin.Y);

                            if (pos.X >= 0 && pos.Y >= 0)
                            {
                                Axes[] tupleAxes;
                                string[] tuple, displayTuple;

                                // If no coordinates resolve, the cell is silently skipped.
                                if (GetWritebackCoordinates(pos.X, pos.Y, out tupleAxes, out tuple, out displayTuple))
                                {
                                    if (wbController.IsCellTupleWriteable(Connection, Grid.WritebackOptions,
                                        cell, displayTuple, tuple))
                                    {
                                        var initVal = WritebackController.GetInitialValue(rangeOldValues, cell.Location);// Cell saved before any event handlers run

                                        var vt = CreateValueTuple(initVal, cell.Value, tupleAxes, displayTuple,
                                            Grid.WritebackOptions.SpreadMethod,
                                            Grid.WritebackOptions.WeightExpression,
                                                cell, pos);

                                        updateCells.Add((cell, vt, false));

                                        // Extra writes produced for calculated members are flagged
                                        // as expanded so later steps can treat them apart from the
                                        // edited cells.
                                        var expandedWrites = ExpandForWritebackForCalcs(DataEngine, cell, pos, vt);
                                        foreach (var ewvt in expandedWrites)
                                        {
                                            updateCells.Add((sheet.Cells[ewvt.CellAddress], ewvt, true));
                                            writebackWithCalcs = true;
                                        }
                                    }
                                    else
                                    {
                                        // Throwing here abandons the whole change, so writes
                                        // already collected for earlier cells are never committed.
                                        throw new WritebackException(cell.GetAddress(true, true) + " is not writeable");
                                    }
                                }
                            }
                            else
                            {
                                _logger.Information("Writeback cell was out of range: {@pos}", pos);
                            }
                        }
                    }
                    else if (Grid.WritebackOptions.AllowWritebackMemberProperties &&
                        DatabaseCapabilities.Enabled(DataEngine, Grid.Report.Connection, DatabaseCapabilities.Capabilities.WritebackMemberProperties))
                    {
                        // Reached when the cell is outside the data area or value writeback is
                        // off; positions on the Filters axis or with propertyIndex -1 are ignored.
                        Grid.GetMemberPropertyPosition(cell.Location, out var axis, out int axisIndex, out int tupleId, out int propertyIndex);
                        if (axis != Axes.Filters && propertyIndex > -1)
                        {
                            var d = Grid.MembersOnAxis(axis)[axisIndex];
                            var m = d[propertyIndex];
                            var memberProp = d.Properties[tupleId];
                            propertyUpdates.Add(Tuple.Create(m.UniqueName, memberProp, cell.Value));
                        }
                    }
                }

                // Take a copy of the formatting before anything is written to the workbook
                var oldFormats = updateCells.Select(w =>
                {
                    var cf = new CellFormat();
                    cf.Merge(w.cell);
                    return cf;
                }).ToList();

                if (updateCells.Count > 0 && rangeOldValues == null)
                {
                    // Write-only cells cannot be read back, so the new values are pushed to the
                    // cache as originals.
                    if (Grid.WritebackOptions.WriteOnlyMode)
                    {
                        // write-only cells cannot retrieve their original value, so add the 
                        // newly written value to the web service cache immediately
                        wbController.UpdateOriginalValuesIfSupported(Grid.Report.Connection,
                            updateCells.Select(w => w.vt));
                    }
                    else
                    {
                        var rwCtrl = new WritebackController(DataEngine);
                        // Undoing restores the pre-edit values in the sheet so they can be read as
                        // initial values; RedoWrites at the end puts the new values back.
                        rwCtrl.UndoSilently(app);
                        foreach (var (cell, vt, _) in updateCells.Where(x => !x.isExpanded))
                        { 
                            object initVal;
                            // For an XL3Link cell in ToggleBoolean mode, the initial value is
                            // taken from LinkController.GetBooleanToggleValue on the cell's
                            // current value rather than from that value itself.
                            if (cell.HasFormula && cell.Formula.StartsWith("=XL3Link(")
                                && Book.ArgumentSniffer.EvaluateXL3LinkArguments(cell, out _, out _, out var mode, out _, out _)
                                && mode == (int)TalmeVio.Model.SpreadsheetFunctions.LinkType.ToggleBoolean)
                            {
                                initVal = LinkController.GetBooleanToggleValue(cell.Value);
                            }
                            else
                            {
                                initVal = cell.Value;
                            }
                            vt.InitialValue = initVal;
                        }

                        // Only expanded writes have their original values sent to the cache;
                        // edited cells got theirs from the undo above.
                        if (writebackWithCalcs)
                        {
                            wbController.UpdateOriginalValuesIfSupported(Grid.Report.Connection,
                                updateCells.Where(w => w.isExpanded).Select(w => w.vt));
                        }
                    }
                }

                var hasUpdates = false;

                if (errorMessages.Length > 0)
                {
                    FormExtensions.MessageBox(errorMessages.ToString());
                }

                var sh = targetRange.Worksheet;
                // Walks backwards so RemoveAt does not shift entries still to be visited and
                // oldFormats[i] stays aligned with updateCells[i].
                for (int i = updateCells.Count - 1; i > -1; i--)
                {
                    var x = updateCells[i];
                    // object.Equals compares boxed values, so int 5 equals int 5 but not double
                    // 5.0; unchanged cells get their old formatting back and are dropped.
                    if (object.Equals(x.vt.InitialValue, x.vt.NewValue))
                    {
                        CellFormat.Apply(oldFormats[i], x.cell);
                        CellFormat.ApplyUnsetProperties(oldFormats[i], x.cell);
                        updateCells.RemoveAt(i);
                    }
                }

                if (updateCells.Count > 0)
                {
                    var valueTuples = updateCells.Select(w => w.vt).ToList();

                    if (Grid.WritebackOptions.EntryMode == WritebackEntryMode.OnGrid)
                    {
                        // On-grid entry records the written locations and commits straight away.
                        Grid.WrittenCells.UnionWith(updateCells.Select(w => w.cell.Location));
                        CommitWrites(valueTuples, wbController);

                        hasUpdates |= Grid.WritebackRefreshType != Grid.WritebackRefreshTypes.Nothing;
                    }
                    else
                    {
                        // Offline entry marks the changed cells with the UpdatedSelf format unless
                        // the grid leaves user formatting alone.
                        if (!Grid.LeaveUserFormatting)
                        {
                            var format = Book.GridFormats.GetCellFormat(GridFormatType.UpdatedSelf);
                            if (format != null)
                            {
                                var unionCell = Range.UnionAll(updateCells.Select(w => w.cell));
                                CellFormat.Apply(format, unionCell);
                            }
                        }

                        // A range-based tuple is not queued again when one for the same Range is
                        // already in OfflineWrites; all other tuples are appended.
                        var newRBVT = valueTuples.Where(w =>
                        {
                            if (!(w is RangeBasedValueTuple rvt))
                                return true;

                            return !Grid.OfflineWrites.OfType<RangeBasedValueTuple>().Any(existing => existing.Range == rvt.Range);
                        });
                        Grid.OfflineWrites.AddRange(newRBVT);

                        // The spy formula is set only when addSpy is true and at least one
                        // directly edited cell produced a range-based tuple.
                        if (addSpy && updateCells.Any(w => w.vt is RangeBasedValueTuple && !w.isExpanded))
                        {
                            ((TalmeVio.Excel.Model.Workbook)Book).SetXL3SpyFormula("gridwriteback", Grid, targetRange);
                        }
                    }
                }
                if (propertyUpdates.Count > 0)
                {
                    CommitWrites(propertyUpdates);
                    hasUpdates = true;
                }
                // Excel updating is suspended while writes are re-applied and restored when the
                // using block disposes.
                using (new ExcelHideUpdate(app, SuspendItems.All))
                {
                    wbController.RedoWrites(updateCells.Select(w => w.cell).ToList(), updateCells.Select(w => w.vt).ToList(), true);

                }

                return hasUpdates;
            }

            return false;
        }

        /// <summary>
        /// Registers a formula cell inside the data area for refresh unless an offline range-based
        /// write already covers it; a non-formula cell there is removed from the refresh list.
        /// </summary>
        public void HandleRangeBasedWriteback(Range targetRange)
        {
            if (Grid.WritebackOptions.AllowWriteback)
            {
                if (Grid.GetDataArea().Contains(targetRange.Location))
                {
                    if (targetRange.HasFormula)
                    {
                        if (!Grid.OfflineWrites.Any(vt => vt is RangeBasedValueTuple rbvt && rbvt.Range == targetRange))
                            Grid.RangeWritesToRefresh.Add(targetRange);
                    }
                    else
                    {
                        Grid.RangeWritesToRefresh.RemoveAll(r => r == targetRange);  // Deregister, even if we didn't register it (Only have one event).
                    }
                }
            }
        }

    }

}
