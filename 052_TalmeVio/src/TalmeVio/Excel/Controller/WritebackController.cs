/*
 * Adds Excel-specific writeback handling to the shared writeback controller. SheetChange reacts to
 * edits on a sheet's writeable region: it undoes the edit, temporarily swaps each restored
 * XL3LookupRW formula for an XL3DoWriteback call carrying the new value, reads whether that call
 * queued a writeback, and then puts the lookup formula back. SendPendingWritebacks flushes the
 * writebacks the workbook has queued, one per connection. AddWriteback queues writebacks for a
 * range directly and then flushes them. The _rewritingCellFormulae flag makes a SheetChange call
 * raised during a formula swap return at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using static System.StringComparison;

namespace TalmeVio.Excel.Controller
{
    public class WritebackController : TalmeVio.Controller.WritebackController
    {
        public WritebackController(DataEngine dataEngine) : base(dataEngine) { }
        internal const string WRITEBACK_FORMULA_NAME = "XL3LookupRW";
        /// <summary>
        /// XL3Lookup is a prefix of XL3LookupRW, so a Contains test for this name also matches
        /// every writeback formula.
        /// </summary>
        internal const string LOOKUP_FORMULA_NAME = "XL3Lookup";

        /// <summary>
        /// True only inside SheetChange's try block around a formula swap. The finally block clears
        /// it even when setting the formula throws.
        /// </summary>
        private bool _rewritingCellFormulae;

        /// <summary>
        /// Applies the writeable-data, writeable-member and plain-data grid formats to the sheet's
        /// three tracked ranges. It then clears them so the same cells are not formatted again on
        /// the next call.
        /// </summary>
        public void HighlightWritebackFormulaCells(Excel.Model.Worksheet worksheet)
        {

            ApplyFormatToSheetCells(worksheet.WritebackHighlightDataRange, GridFormatType.WriteableData);
            ApplyFormatToSheetCells(worksheet.WritebackHighlightMemberRange, GridFormatType.WriteableRowMember);
            ApplyFormatToSheetCells(worksheet.WritebackUnhighlightRange, GridFormatType.Data);

            worksheet.ClearWritebackHighlightCells();
        }

        /// <summary>
        /// A null range, or a format type the workbook's grid formats do not define, is skipped
        /// without error.
        /// </summary>
        private void ApplyFormatToSheetCells(TalmeVio.Model.Range range, GridFormatType format)
        {
            if (range != null)
            {
                var cellFormat = range.Worksheet.Workbook.GridFormats.GetCellFormat(format);
                    if (cellFormat != null)
                {
                    CellFormat.Apply(cellFormat, range);

                }
            }
        }

        private void UndoSilently(TalmeVio.Excel.Model.Range range)
        {
            UndoSilently(range.ExcelRange.Application);
        }

        /// <summary>
        /// Runs Excel's Undo with screen updating suspended, a safe locale in place and the
        /// selection restored afterwards. A COMException from Undo is logged as a warning and
        /// swallowed, so callers carry on with the sheet as it is.
        /// </summary>
        internal void UndoSilently(Microsoft.Office.Interop.Excel.Application app)
        {

            try
            {

                using (new ExcelHideUpdate(app, SuspendItems.ScreenUpdating))
                using (ExcelSafeLocale.BeginSafeLocale())
                using (new ExcelPreserveSelection(app))
                {
                    app.Undo();
                }
            }
            catch (COMException)
            {
                // Undo fails sometimes, but it just means the sheet couldn't be undone
                _logger.Warning("Undo failed");
            }
        }

        /// <summary>
        /// Snapshot taken while the change is being handled. It holds the Value and Formula read
        /// from the cell at that moment, which is what the user entered, before UndoSilently brings
        /// back the previous contents.
        /// </summary>
        private class ChangedCell
        {
            public Excel.Model.Range Cell { get; set; }
            public object Value { get; set; }
            public string OldFormula { get; set; }

            public ChangedCell(Excel.Model.Range cell, object value, string oldFormula)
            {
                this.Cell = cell;
                this.Value = value;
                this.OldFormula = oldFormula;

            }
        }

        /// <summary>
        /// Processes changes to the sheet and determines if any writeback is required.
        /// </summary>
        /// <param name="book">The workbook on which the change occurred.</param>
        /// <param name="targetRange">The range that was changed, or the range being pasted into.</param>
        /// <param name="errorCell">The cells that could not be written back, if any.</param>
        /// <returns>True if any writeback occurred, otherwise false.</returns>
        public bool SheetChange(Excel.Model.Workbook book, Excel.Model.Range targetRange, out Excel.Model.Range errorCell)
        {
            errorCell = null;
            bool hadWriteback = false;
            // Captured before the undo and the formula swaps so the original cell can be
            // reactivated at the end.
            Microsoft.Office.Interop.Excel.Range activeCell = targetRange.ExcelRange.Application.ActiveCell;
            // Returns false without doing anything when a formula swap is already in progress,
            // when the range has more than 1000 cells, or when the sheet has no writeable region.
            if (_rewritingCellFormulae || targetRange.Count > 1000 || targetRange.Worksheet.WriteableCells == null)
            {
                // Too expensive to find changed cells, potentially.  
                return hadWriteback;
            }

            List<ChangedCell> changedCells = new List<ChangedCell>();
            StringBuilder errors = new StringBuilder();

            foreach (Excel.Model.Range targetCell in targetRange)
            {
                // Only cells inside the sheet's writeable region are considered; edits elsewhere
                // are ignored.
                if (targetRange.Worksheet.WriteableCells.ContainsPoint(targetCell.Location))
                {
                    string formula = targetCell.Formula;
                    // A cell counts as changed only when its formula no longer mentions XL3Lookup,
                    // which also covers XL3LookupRW, and it is not empty. Clearing a writeable
                    // cell therefore never leads to a writeback.
                    if (!formula.Contains(WRITEBACK_FORMULA_NAME, OrdinalIgnoreCase) && 
                        !formula.Contains(LOOKUP_FORMULA_NAME, OrdinalIgnoreCase) && targetCell.ValueType != CellValueTypes.Empty)
                    {
                        // When the options require unlocked cells, a locked cell is reported in
                        // the error message and skipped rather than written back.
                        if (book.WritebackOptions.CellMustBeUnlocked && targetCell.Locked)
                        {
                            errors.AppendLine("Writeback cell was locked: " + targetCell.GetAddress());
                            continue;
                        }
                        else
                        {
                            changedCells.Add(new ChangedCell(targetCell, targetCell.Value, formula));

                        }
                    }
                }
            }


            // Error messages are shown in one message box. The undo and rewrite still run for any
            // cells that were collected.
            if (changedCells.Count > 0 || errors.Length > 0)
            {
                if (errors.Length > 0)
                {
                    FormExtensions.MessageBox(errors.ToString());
                }

                using (new ExcelHideUpdate(targetRange.ExcelRange.Application, SuspendItems.ScreenUpdating))
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    // After this undo each changed cell shows its previous contents again, so
                    // c.Cell.Formula below reads the formula that was in place before the edit.
                    UndoSilently(targetRange);
                    Excel.Model.Range rng = null;
                    // Values of the current selection, read after the undo; when they can be read,
                    // each changed cell's own restored value is used as its old value.
                    var oldValues = book.SelectionValueArray?.Cast<object>().ToArray();
                    for (int i = 0; i < changedCells.Count; i++)
                    {
                        ChangedCell? c = changedCells[i];

                        // reset cell to (probably wrong) value, and apply the writeback on an members cell below.
                        string formula = c.Cell.Formula;

                        // If the restored formula is not a writeback formula, the user's entry is
                        // put back. The cell is gathered into rng and later removed from the
                        // writeable region.
                        if (!formula.Contains(WRITEBACK_FORMULA_NAME, OrdinalIgnoreCase))
                        {
                            using (new ExcelHideUpdate(targetRange.ExcelRange.Application, SuspendItems.ScreenUpdating))
                            {

                                c.Cell.Formula = c.OldFormula;
                                
                                if (rng == null)
                                {
                                    rng = c.Cell;
                                }
                                else
                                {
                                    rng = (Excel.Model.Range)c.Cell.Union(rng);
                                }

                            }

                            continue;
                        }



                        Connection? con = null;
                        var hasConnection = false;
                        // The first argument (index 0) of the XL3LookupRW call is evaluated on the
                        // sheet as the connection id. Only a numeric result is used, so an error
                        // or text result leaves hasConnection false.
                        var p = book.QueryEngine.SpreadsheetCommon.ParseFormulaArgument(formula, WRITEBACK_FORMULA_NAME, 0);

                        var newConnectionIdObj = c.Cell.Worksheet.EvaluateValue(p);
                        if (newConnectionIdObj is double)
                        {
                            var newConnectionId = (double)newConnectionIdObj;

                            // The double is truncated to an index, for example 2.0 becomes
                            // connection 2.
                            con = book.Connections[(int)newConnectionId];
                            if (con != null)
                            {
                                new TalmeVio.Controller.Writeback.WritebackController(_dataEngine, book, con);
                                hasConnection = true;
                            }
                        }


                        // Reconstruct the XL3RW formula, writing back the new value for this cell, possibly replacing the oldValue with the old value from the
                        // old value array (from when writing back to a range of cells, rather than just one).
                        var hasOldValue = false;
                        object oldValue = null;
                        String oldValueString = null;
                        // An old value is supplied only when a connection was found and the
                        // selection values could be read. Otherwise the one-value XL3DoWriteback
                        // form is used.
                        if (hasConnection)
                        {

                            
                            if (oldValues != null)
                            {
                                hasOldValue = true;
                                // The old value comes from the cell itself after the undo, not
                                // from the oldValues array.
                                oldValue = c.Cell.Value;
                                // Numbers are written in the invariant culture, so 1234.5 stays
                                // 1234.5 even under a comma-decimal locale. Other values go
                                // through EscapeString.
                                if (oldValue is IFormattable)
                                {
                                    oldValueString = ((IFormattable)oldValue).ToString(null, CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    oldValueString = (oldValue?.ToString() ?? "").EscapeString();
                                }

                            }
                            else
                            {
                                _logger.Warning("Could not find old value for cell {address}.", c.Cell.GetAddress(true, true, true));
                            }
                        }


                        string newValueString = null;
                        // Numbers become bare invariant-culture literals. Other values become a
                        // quoted string with inner quotes doubled, so He said "hi" turns into "He
                        // said ""hi""". A null value leaves an empty argument, giving
                        // =XL3DoWriteback(TRUE,,...
                        if (c.Value is double)
                        {
                            newValueString = ((double)c.Value).ToString(CultureInfo.InvariantCulture);
                        }
                        else if (c.Value is int)
                        {
                            newValueString = ((int)c.Value).ToString(CultureInfo.InvariantCulture);
                        }
                        else if (c.Value != null)
                        {
                            newValueString = "\"" + c.Value.ToString().Replace("\"", "\"\"") + "\"";
                        }



                        // With an old value the call is XL3DoWriteback2(TRUE,old,new,...);
                        // otherwise it is XL3DoWriteback(TRUE,new,...).
                        string newFormula = hasOldValue ? "=XL3DoWriteback2(TRUE," + oldValueString + "," + newValueString : "=XL3DoWriteback(TRUE," + newValueString;
                        // Substring drops the equals sign, the name and the opening parenthesis,
                        // which is the name length plus 2. For example, =XL3LookupRW(1,"Sales",A1)
                        // with new value 42 becomes =XL3DoWriteback(TRUE,42,1,"Sales",A1). This
                        // assumes the formula begins with =XL3LookupRW(.
                        newFormula += "," + formula.Substring(WRITEBACK_FORMULA_NAME.Length + 2);

                        // Setting formulas raises further sheet changes, and this flag makes those
                        // nested SheetChange calls return at once.
                        _rewritingCellFormulae = true;
                        object causesWriteball = null;
                        try
                        {

                        using (new ExcelHideUpdate(targetRange.ExcelRange.Application, SuspendItems.ScreenUpdating))
                        {
                            // Set chamge formula write writeback attempt from cell
                            c.Cell.Formula = newFormula;

                            // Get result of causes writeball boolean
                            causesWriteball = c.Cell.Value;
                            // Restore old formula.  We do this to prevent constant writeback attempts on
                            // every sheet change.
                            c.Cell.Formula = formula;
                        }
                        }
                        finally
                        {
                            _rewritingCellFormulae = false;
                        }
                        // Any result other than boolean true, such as an Excel error value or
                        // false, adds the cell to errorCell. Failed cells are unioned so the
                        // caller gets all of them.
                        if (!(causesWriteball is bool) || !(bool)causesWriteball)
                        {

                            // this cell did not perform writeback in its own right, presumaby because it is on a members cell.
                            if (errorCell == null)
                            {
                                errorCell = c.Cell;
                            }
                            else
                            {
                                errorCell = (Excel.Model.Range)errorCell.Union(c.Cell);
                            }
                        }
                        else
                        {
                            hadWriteback = true;
                        }
                    };

                    // Cells whose restored formula was not a writeback formula keep the user's
                    // entry and stop being treated as writeable.
                    if (rng != null)
                    {
                        targetRange.Worksheet.RemoveWriteableCell(rng);
                    }

                    // Send any requested writebacks
                    SendPendingWritebacks(book);

                    // The target range is recalculated after the queued writebacks have been sent.
                    targetRange.ExcelRange.Calculate();
                }
            }

            // Reselect the original, old cell, because the writeback formula caused the selection to change (sneakily).
            if (hadWriteback && errorCell == null)
            {
                // The saved cell is reactivated only when at least one writeback succeeded and no
                // cell failed.
                activeCell.Activate();
            }

            return hadWriteback;
        }



        /// <summary>
        /// Send any writebacks queued up since the last calculation.
        /// </summary>
        public void SendPendingWritebacks(Excel.Model.Workbook book)
        {
            // Cells whose XL3DoWriteback call queued a successful writeback, gathered without
            // duplicates so each is reset once.
            List<Excel.Model.Range> errorRng = new List<Excel.Model.Range>();
            // Send any requested writebacks
            if (book.PendingFormulaWritebacks != null && book.PendingFormulaWritebacks.Count > 0)
            {
                try
                {
                    // Each queued entry is sent through a new shared controller built for that
                    // entry's connection.
                    foreach (KeyValuePair<Data.Connection, WritebackEventArgs> item in book.PendingFormulaWritebacks)
                    {
                        var args = item.Value;
                        var writebackController = new TalmeVio.Controller.Writeback.WritebackController(_dataEngine, book, item.Key);
                        if (args.HasDoWritebackLocation)
                        {
                            // The cell holding the XL3DoWriteback formula that queued this entry.
                            // It receives the error message on failure.
                            var errorCell = (Excel.Model.Range)args.DoWritebackSheet.Cells[args.DoWritebackPoint];
                            try
                            {
                                writebackController.WritebackCells(args);
                            }
                            catch (Exception ex)
                            {
                                // The failure is recorded with its args and the local time, and
                                // the exception message is written into the originating cell.
                                book.WritebackExceptions.Add(Tuple.Create(args, ex, DateTime.Now));
                                using (new ExcelHideUpdate(book.ExcelWorkbook.Application, SuspendItems.ScreenUpdating))
                                {
                                    errorCell.Value = ex.Message;

                                }
                                // Returning here still runs the finally block, so entries after
                                // the failed one are dropped and the reset below is skipped.
                                return;
                            }
                            if (!errorRng.Contains(errorCell))
                            {
                                errorRng.Add(errorCell);
                            }
                        }
                        else
                        {
                            // Without a location, an exception propagates to the caller after the
                            // queue is cleared.
                            writebackController.WritebackCells(args);
                        }
                    }
                }
                finally
                {
                    // The queue is emptied whether sending succeeded, returned early or threw.
                    book.PendingFormulaWritebacks.Clear();
                }

                try
                {
                    using (new ExcelHideUpdate(book.ExcelWorkbook.Application, SuspendItems.ScreenUpdating))
                    {
                        foreach (var rng in errorRng)
                        {
                            // Each successful originating cell is set to false. Any exception
                            // while doing so is swallowed.
                            rng.Value = false;
                        }
                    }
                }
                catch
                {

                }
            }
        }



        /// <summary>
        /// Returns true if all cells in the given excel range have writeback formulae in them 
        /// and the cells are on the Writeable Range.
        /// </summary>
        public bool CanWritebackToRange(Excel.Model.Range rng)
        {
            // All is true for an empty range, so a range with no cells reports true.
            return rng.All(c => CanWritebackToCell((Excel.Model.Range)c));
        }

        /// <summary>
        /// Returns true if the cell has a writeback formula in it and the cell is on the Writeable Range
        /// </summary>
        public bool CanWritebackToCell(Excel.Model.Range cell)
        {
            // Unlike SheetChange's Contains test, this requires the formula to start with
            // =XL3LookupRW( (ignoring case) and the cell to lie inside the writeable region.
            if (cell.Worksheet.WriteableCells != null && cell.Worksheet.WriteableCells.ContainsPoint(cell.Location)
                && cell.HasFormula && cell.Formula.StartsWith("=XL3LookupRW(", OrdinalIgnoreCase))
            {
                return true;

            }
            return false;
        }

        /// <summary>
        /// Issues a writeback from the provided cell on a worksheet with the given value.
        /// </summary>
        /// <param name="rng"></param>
        /// <param name="value"></param>
        public void AddWriteback(Excel.Model.Range rng, object value)
        {
            // For each cell whose XL3LookupRW arguments evaluate, a writeback is queued from the
            // cell's current value to the given value, using the workbook's spread method and
            // weight expression. Cells whose arguments do not evaluate are skipped without notice.
            // The queue is then sent, and the range is marked dirty.
            Excel.Model.Workbook book = rng.Worksheet.Workbook;
            int connectionId;
            string[] dims;
            string[] members;


            foreach (var c in rng)
            {
                if (book.ArgumentSniffer.EvaluateXL3LookupRWArguments(c, true, out connectionId, out dims, out members))
                {
                    var con = book.Connections[connectionId];

                    var wbe = new WritebackEventArgs(con, book.WritebackOptions,
                        new Data.ValueTuple(c.Value, value, members, book.WritebackOptions.SpreadMethod, book.WritebackOptions.WeightExpression, null, null, null));

                    book.AddFormulaWriteback(con, wbe);

                }

            }

            SendPendingWritebacks(book);
            rng.Dirty();

        }

        /// <summary>
        /// Finds the first rectangle containing pt. If its stored value is a 2D array, the cell's
        /// offset from the rectangle's corner is added to the array's lower bounds; otherwise the
        /// stored value itself is returned. For example, with rectangle X=3, Y=5, point (4,7) and
        /// lower bounds 1, the result is vals[3,2]. A null list or no matching rectangle gives
        /// null.
        /// </summary>
        public static object GetInitialValue(List<(Rectangle, object)> rangeOldValues, Point pt)
        {
            if (rangeOldValues == null)
            {
                return null;
            }
            // When nothing matches, FirstOrDefault returns the default tuple, whose rectangle
            // equals Rectangle.Empty, and the method returns null.
            var (r, angeOldValue) = rangeOldValues.FirstOrDefault(x => x.Item1.Contains(pt));

            if (r != Rectangle.Empty)
            {


                if (angeOldValue is object[,] vals)
                {
                    // Y is treated as the row and X as the column.
                    var row = pt.Y - r.Y;
                    var col = pt.X - r.X;
                    var firstRow = vals.GetLowerBound(0);
                    var firstCol = vals.GetLowerBound(1);


                    return vals[firstRow + row, firstCol + col];
                }
                else
                {
                    return angeOldValue;
                }
            }
            return null;

        }

    }
}
