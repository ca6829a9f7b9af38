/*
 * Queues a writeback for the calling cell when its value has changed. The caller's cell reference,
 * workbook name, sheet and formula text come from GetCallerInfo, and the workbook is looked up
 * from that name. The XL3DOWRITEBACK argument at index 0 in the formula text decides whether to
 * commit; if it is not a boolean, it is read as a target address. Hierarchy and member captions
 * become unique names, the tuple is checked for writeability, and a value tuple with event args is
 * added to the workbook's formula writebacks. Caught exceptions are turned into a cell result by
 * FormulaExceptionThrown.
 */
namespace TalmeVio.Excel.Addin
{
    using System;
    using System.Linq;
    using global::ExcelDna.Integration;
    using global::ExcelDna.Integration.CustomUI;

    public static partial class Functions
    {
            /// <summary>
            /// Returns true when nothing changed, nothing needs committing, or the writeback was
            /// queued; false when the tuple is not writeable; "#con!" when the connection is
            /// missing; otherwise whatever HandleBookIsUnknown or FormulaExceptionThrown returns.
            /// </summary>
            private static object XL3DoWriteback_Impl(object PerformWriteback, object initialValue, object value, int connection, params object[] hiermems)
            {
                // Declared outside the try so the WritebackException handler can record the error
                // against the workbook if one was found.
                TalmeVio.Excel.Model.Workbook currentWorkbook = null;
                try
                {
                    // don't call writeback if there was no change - to overcome Excel 365's annoying habit of calling everything twice for every write. What a waste!
                    if (Object.Equals(initialValue, value)) return true;
                    ExcelDna.Integration.ExcelReference reference;
                    string workbookFullName;
                    string sheetName;
                    string formula;

                    GetCallerInfo(out reference, out workbookFullName, out sheetName, out formula);

                    // try to find the Workbook that relates to this workbook. We don't want to create a new one as there won't be the correct connections.
                    currentWorkbook = GetWorkbook(workbookFullName);
                    // No workbook is created here, so an unknown book is handed off to
                    // HandleBookIsUnknown with the caller's first column and row.
                    if (currentWorkbook == null)
                    {
                        return HandleBookIsUnknown(workbookFullName, sheetName, reference.ColumnFirst, reference.RowFirst);
                    }

                    string DoWritebackFormula = currentWorkbook.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3DOWRITEBACK", 0);

                    // only do the commit if the extra argument was  true
                    bool doWriteback = false;
                    bool doWritebackHasLocation = false;
                    TalmeVio.Model.Worksheet location_Sheet = null;
                    System.Drawing.Point location_Point = System.Drawing.Point.Empty;
                    // A formula argument of "TRUE" parses and sets doWriteback directly. Text such
                    // as a sheet address fails to parse, so its location is resolved and the
                    // commit flag is taken from PerformWriteback, but only when that is a bool.
                    // Any other value leaves the flag false.
                    if (!Boolean.TryParse(DoWritebackFormula, out doWriteback))
                    {
                        // probably got an address/range - tell it where it's writing back to - details held in WritebackEventArgs
                        doWritebackHasLocation = GetAddressInfo(currentWorkbook, DoWritebackFormula, sheetName, out location_Sheet, out location_Point);
                        if (PerformWriteback is bool bValue) doWriteback = bValue;
                    }
                    // Commits only on the query engine's first pass, and never for a missing or
                    // empty value, even when doWriteback is true.
                    if (doWriteback && currentWorkbook.QueryEngine.FirstPass && value != ExcelDna.Integration.ExcelMissing.Value && value != ExcelDna.Integration.ExcelEmpty.Value)
                    {
                        // need to find the coordinate for these settings
                        TalmeVio.Data.Connection connObject = currentWorkbook.Connections[connection];
                        if (connObject == null)
                        {
                            return "#con!";
                        }

                        string[] hierarchies = null;
                        string[] members = null;
                        GetSlicerTuple(out hierarchies, out members, hiermems);

                        // Lookup the uniquename for the caption.
                        System.Collections.Generic.IList<string> uniqueNames = currentWorkbook.QueryEngine.CaptionsToUniqueNames(GetCaller(formula, sheetName, reference), connection, hierarchies, members);

                        var writebackController = new TalmeVio.Controller.Writeback.WritebackController(WorkbookSet.DataEngine, currentWorkbook, connObject);

                        // A non-writeable tuple returns false before anything is queued.
                        if (!writebackController.IsTupleWriteable(connObject, currentWorkbook.WritebackOptions, uniqueNames.ToArray(), hierarchies)) return false;

                        // The tuple keeps both the old and new values, with the spread method and
                        // weight expression from the workbook's writeback options.
                        TalmeVio.Data.ValueTuple tuple = new TalmeVio.Data.ValueTuple(initialValue, value, uniqueNames.ToArray(), currentWorkbook.WritebackOptions.SpreadMethod, currentWorkbook.WritebackOptions.WeightExpression);
                        TalmeVio.Model.WritebackEventArgs args = new TalmeVio.Model.WritebackEventArgs(connObject, currentWorkbook.WritebackOptions, tuple);
                        args.HasDoWritebackLocation = doWritebackHasLocation;
                        args.DoWritebackSheet = location_Sheet;
                        args.DoWritebackPoint = location_Point;
                        // The writeback is only queued on the workbook here; this method does not
                        // commit it.
                        currentWorkbook.AddFormulaWriteback(connObject, args);
                    }
                }
                catch (TalmeVio.Data.Access.WritebackException ex)
                {
                    _logger.Error(ex, "Error during writeback");
                    // The null entry marks that no event args were built for this failure. Nothing
                    // is recorded if the workbook lookup had not succeeded.
                    if (currentWorkbook != null)  currentWorkbook.WritebackExceptions.Add(new Tuple<TalmeVio.Model.WritebackEventArgs, Exception, DateTime>(null, ex, DateTime.Now));
                    OnFunctionException(ex);
                    return FormulaExceptionThrown(ex);
                }
                catch (TalmeVio.Data.Access.MetadataException ex)
                {
                    OnFunctionException(ex);
                    return FormulaExceptionThrown(ex);
                }
                catch(Exception ex)
                {
                    OnFunctionException(ex);
                    return FormulaExceptionThrown(ex);
                }
                // Also reached when doWriteback is false or the first-pass and value checks fail,
                // so those cases report true.
                return true;
            }

    }
}
