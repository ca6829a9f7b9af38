/*
 * Excel worksheet functions, registered through Excel-DNA, that work out which workbook and sheet
 * the calling cell belongs to and then pass cube metadata lookups, member and set definitions,
 * aliasing, filtering and change tracking on to that workbook's query engine. Most public
 * functions take the same path: GetCallerInfo reads the caller reference and resolves its names
 * through the per-sheet cache _CalcPassInfos. GetWorkbook then returns null when the add-in is
 * forced offline, the core is missing, or design mode blocks calculation, and in that case
 * HandleBookIsUnknown supplies the cell result. Where a try block catches MetadataException, that
 * exception becomes a formula result directly. Any other exception is first reported through
 * OnFunctionException and then also converted by FormulaExceptionThrown.
 */
using ExcelDna.Integration;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using ExcelError = ExcelDna.Integration.ExcelError;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// When true, GetWorkbook returns null for every name, so every function here that resolves
        /// its workbook returns whatever HandleBookIsUnknown gives instead of querying the engine.
        /// </summary>
        public static bool ForceOffline { get; set; }

        /// <summary>
        /// Picks the cell result from the lookup state. Working returns the shared WorkingValue
        /// placeholder, Error returns the error text, and Number builds a result array the same
        /// length as values. For example, values {1.5, null, 3} with null replacement switched off
        /// gives {1.5, #N/A, 3}.
        /// </summary>
        static object GetLookupArrayReturnValue(LookupReturnTypes lookupReturnType, double?[] values, string error, TalmeVio.Model.Workbook callerWorkbook)
        {
            switch (lookupReturnType)
            {
                case LookupReturnTypes.Working:
                    return WorkingValue;
                case LookupReturnTypes.Number:
                    // An object array is used because numbers and null replacements, which can be
                    // text or an ExcelError, have to sit side by side.
                    var result = new object[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (values[i] != null)
                            result[i] = values[i];
                        else result[i] = GetNullReturnValue(callerWorkbook);
                    }
                    return result;
                case LookupReturnTypes.Error:
                    return error;
            }
            // Reached only for enum values the switch does not handle, so adding a new
            // LookupReturnTypes member needs a new case here.
            throw new InvalidEnumArgumentException("lookupReturnType", (int)lookupReturnType, typeof(LookupReturnTypes));
        }

        /// <summary>
        /// Decides what a missing value becomes, based on the caller workbook's formula options.
        /// With replacement on, the text is returned as a double if it parses under the current
        /// culture, so "0" becomes the number 0 and any non-numeric text comes back as that string.
        /// With replacement off the result is #N/A.
        /// </summary>
        static object GetNullReturnValue(TalmeVio.Model.Workbook callerWorkbook)
        {
            if (callerWorkbook.FormulaOptions.ReplaceNullValues)
            {
                if (double.TryParse(callerWorkbook.FormulaOptions.ReplaceNullValuesWith, out double value))
                    return value;
                else return callerWorkbook.FormulaOptions.ReplaceNullValuesWith;
            }
            else return ExcelError.ExcelErrorNA;
        }

        /// <summary>
        /// IsMacroType registration is what lets the caller lookup use GET.CELL (xlfGetCell). The
        /// optional asdate flag defaults to false. When true, the date is returned as an OLE
        /// Automation serial number that Excel can format as a date; otherwise the engine's
        /// formatted text is returned.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return when the cube was last processed")]
        public static object XL3LastCubeUpdate(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
                    [Optional, ExcelArgument(Name = "Date type", Description = "Return a date instead of text")] object asdate)
        {
            try
            {
                // The caller has to be resolved first, because the workbook name comes only from
                // the calling cell's sheet.
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // An empty connection slot is reported as the text "#con!" rather than as an Excel
                // error value.
                if (workbook.Connections[connection] == null)
                    return "#con!";

                var value = workbook.QueryEngine.GetLastCubeUpdate(connection);
                if (GetOptionalBoolParameter(asdate, false))
                    return value.ToOADate();
                else return workbook.QueryEngine.FormatDate(value);
            }
            catch (MetadataException ex)
            {
                // Metadata failures are expected lookup outcomes, so they skip the
                // OnFunctionException notification that the general handler below sends.
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }

        }


        /// <summary>
        /// Returns the engine's hierarchy names for the role as an array. Unlike XL3LastCubeUpdate,
        /// it does not check the connection slot for null before querying.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return unique name of default hierarchy for each dimension of the specified role")]
        public static object XL3HierarchyRoleLookup(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Role", Description = "Role name")] string role)
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);
                // ToArray materialises the engine's sequence so that Excel-DNA receives a concrete
                // array to place in the cell or cells.
                return workbook.QueryEngine.GetHierarchiesForRole(connection, role).ToArray();
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Produces exactly what XL3HierarchyLookup produces for the same arguments, including its
        /// unknown-workbook handling and the "#con!" result.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return caption of the specified Hierarchy")]
        public static object XL3DimensionLookup(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy)
        {
            try
            {
                // The called function resolves the caller and workbook itself and has its own
                // exception handling, so nothing is resolved here.
                return XL3HierarchyLookup(connection, hierarchy);
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return caption of the specified Hierarchy")]
        public static object XL3HierarchyLookup(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy)
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                if (workbook.Connections[connection] == null)
                    return "#con!";

                // The hierarchy property is requested by the literal name HIERARCHY_CAPTION, and
                // the engine returns that property's value for the cell.
                return workbook.QueryEngine.GetHierProp(connection, hierarchy, "HIERARCHY_CAPTION");
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Returns the value of the named global variable for the connection. A null from the
        /// engine becomes an empty string.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return unique name of default hierarchy for each dimension of the specified role")]
        public static object XL3GlobalVariableLookup(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Variable", Description = "Global variable")] string variable)
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);
                // Coalescing to "" means a missing variable shows as blank text in the cell.
                return workbook.QueryEngine.GetGlobalVariable(connection, variable) ?? "";
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }


        /// <summary>
        /// Looks up the hierarchy's default member, optionally of a given type. A missing type
        /// argument is read through GetOptionalStringParameter, and a null engine result becomes an
        /// empty string.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return unique name of default hierarchy for each dimension of the specified role")]
        public static object XL3DefaultMember(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy,
            [Optional, ExcelArgument(Name = "Type", Description = "Type of default member where applicable")] object defaultMemberType)
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                var type = GetOptionalStringParameter(defaultMemberType);
                return workbook.QueryEngine.GetDefaultMember(connection, hierarchy, type) ?? "";
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Both arguments must convert to data arrays, otherwise the cell shows "#args!". The
        /// engine receives a predicate that treats ExcelEmpty values as empty cells. There is no
        /// separate MetadataException handler here, so every failure is reported through
        /// OnFunctionException.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Filter range of cells base on boolean range")]
        public static object XL3Filter(
           [ExcelArgument(Name = "Input", Description = "Range to watch for changes")] object inputRange,
           [ExcelArgument(Name = "Filter", Description = "Range - true value will return corresponding row")] object filterRange)
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname, out var formula);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // The && short-circuits, so filterRange is not converted when inputRange fails.
                if (TryGetDataArray(inputRange, out var inputs, true, true)
                    && TryGetDataArray(filterRange, out var filters, true, true))
                {
                    return workbook.QueryEngine.XL3Filter(inputs, filters, val => val is ExcelEmpty);
                }
                else return "#args!";
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Records the watched range and the output range on the caller's tracking area on every
        /// calculation. On the first pass, when the clear trigger is a formula, it also queues a
        /// deferred action that resets the trigger and clears the output. The cell itself always
        /// shows "OK" unless an exception occurs.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Keep track of cell changes")]
        public static object XL3TrackChanges(
            [ExcelArgument(Name = "Clear", Description = "Trigger range to reset changes")] object clearChanges,
            [ExcelArgument(Name = "Input", Description = "Range to watch for changes")] object inputRange,
            [ExcelArgument(Name = "Ouput", Description = "Range to mark when change occurs")] object outputRange
            )
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname, out var formula);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // While queued in-cell insertions are running, the function returns at once
                // without touching the area or queueing anything. This matters because the queued
                // action below writes to the trigger cell, which can cause this cell to calculate
                // again.
                if (workbook.InCellChartFormulae.InsertionsExecuting)
                    return "OK";

                // The tracking area is keyed by workbook, sheet and the caller's position, with
                // the column as X and the row as Y.
                var area = TrackChangesController.GetArea(workbook, worksheetname, new Point(caller.ColumnFirst, caller.RowFirst));
                // Parameters are read back from the formula text by position (0 = clear, 1 =
                // input, 2 = output), so that real ranges are obtained instead of just their
                // values. The trigger read also reports whether the trigger argument is itself a
                // formula.
                var clearRange = GetTriggerParameter(0, clearChanges, worksheetname, formula, workbook, out var triggerIsFormula, "XL3TRACKCHANGES");
                var trackRange = GetParameterAsRange(1, worksheetname, formula, workbook, "XL3TRACKCHANGES");
                var outputRangeParam = GetParameterAsRange(2, worksheetname, formula, workbook, "XL3TRACKCHANGES");
                // Both ranges are overwritten on every calculation, so editing the formula's
                // arguments takes effect the next time it calculates.
                area.TrackRange = trackRange;
                area.OutputRange = outputRangeParam;

                // Assigning by key means that repeated calculations of the same cell replace a
                // single pending action rather than stacking up copies.
                if (workbook.QueryEngine.FirstPass && triggerIsFormula)
                    workbook.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, caller, true)] = () =>
                    {
                        // The action runs later, outside this calculation. It sets the trigger
                        // cell back to false and then clears the marked output through a fresh
                        // controller for the same area.
                        if (clearRange != null)
                        {
                            clearRange.Value = false;
                            new TrackChangesController(area).ClearOutput();
                        }
                    };

                return "OK";
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// xlfCaller returns an ExcelReference only when a worksheet cell calls the function. For
        /// any other caller the cast throws, and the calling function's catch turns that into a
        /// formula error.
        /// </summary>
        static void GetCallerInfo(out ExcelReference caller, out string workbookname, out string worksheetname)
        {
            caller = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
            GetReferenceInfo(caller, out workbookname, out worksheetname);
        }

        /// <summary>
        /// Resolves the sheet and book names once per SheetId and caches them in _CalcPassInfos.
        /// Later calls from any cell on the same sheet reuse the cached names without calling
        /// GET.CELL again.
        /// </summary>
        static void GetReferenceInfo(ExcelReference caller, out string workbookname, out string worksheetname)
        {
            //ExcelDna does not know which workbook this was called from, try and find given the calc pass info to infer
            if (!_CalcPassInfos.TryGetValue(caller.SheetId, out SheetInfo info))
            {
                try
                {
                    var name = (string)XlCall.Excel(XlCall.xlfGetCell, 62, caller);//62 is the name of the sheet
                    var book = (string)XlCall.Excel(XlCall.xlfGetCell, 66, caller);//66 is the name of the book
                    // For example, "[Book1]Sheet1" has its last ']' at index 6, so the substring
                    // starts at 7 and gives "Sheet1". A name with no ']' gives -1 + 1 = 0, which
                    // keeps the whole string.
                    name = name.Substring(name.LastIndexOf(']') + 1);//Sometimes the sheet name is "[Book1]Sheet1" instead of just "Sheet1"
                    info = new SheetInfo(name, book);
                }
                catch (InvalidCastException)
                {
                    // If GET.CELL returns something that is not a string, the names are taken from
                    // the worksheet that WorkbookSet reports instead.
                    var activeSheet = WorkbookSet.GetWorksheet();
                    info = new SheetInfo(activeSheet.Name, activeSheet.Workbook.Name);
                }
                // Whichever way the names were found, they are stored under this SheetId, so a
                // fallback result is also reused for that sheet.
                _CalcPassInfos.Add(caller.SheetId, info);
            }
            worksheetname = info.SheetName;
            workbookname = info.BookName;
        }

        /// <summary>
        /// Same as the three-output overload, but also returns the caller's formula text, which the
        /// parameter-parsing and engine calls need.
        /// </summary>
        static void GetCallerInfo(out ExcelReference caller, out string workbookname, out string worksheetname, out string formula)
        {
            GetCallerInfo(out caller, out workbookname, out worksheetname);
            formula = GetFormula(caller, workbookname, worksheetname);
        }

        /// <summary>
        /// Reads the cell's formula through GET.CELL. If the result is empty or does not start with
        /// '=', it falls back to the formula stored in the workbook model, or to null if
        /// WorkbookSet knows no such workbook. This lookup goes straight to WorkbookSet, so the
        /// ForceOffline and design-mode checks in GetWorkbook do not apply here.
        /// </summary>
        static string GetFormula(ExcelReference caller, string workbookname, string worksheetname)
        {
            var formula = XlCall.Excel(XlCall.xlfGetCell, 6, caller).ToString();//6 is the formula
            if (string.IsNullOrEmpty(formula) || formula[0] != '=')
            {//can happen in multi-page mode, grab from our data structures
                var workbook = WorkbookSet.GetWorkbook(workbookname);
                if (workbook == null)
                    formula = null;
                else formula = workbook.Worksheets[worksheetname].Cells[caller.RowFirst, caller.ColumnFirst].Formula;
            }
            return formula;
        }

        /// <summary>
        /// Wraps the caller's formula, sheet and position so that the engine can tie a member, set
        /// or alias to its defining cell. FormulaCell takes the column before the row.
        /// </summary>
        static SpreadsheetFunctions.FormulaCell GetCaller(string formula, string worksheet, ExcelDna.Integration.ExcelReference caller)
        {
            return new SpreadsheetFunctions.FormulaCell(formula, worksheet, caller.ColumnFirst, caller.RowFirst);
        }

        /// <summary>
        /// Builds the same FormulaCell from a model range instead of a live Excel reference, taking
        /// the formula, sheet name and position from the range.
        /// </summary>
        internal static SpreadsheetFunctions.FormulaCell GetCaller(TalmeVio.Model.Range cell)
        {
            return new SpreadsheetFunctions.FormulaCell(cell.Formula, cell.Worksheet.Name, cell.Column, cell.Row);
        }

        /// <summary>
        /// Returns null, so that callers fall back to HandleBookIsUnknown, when ForceOffline is set
        /// or Core.Instance is null. It also returns null for a workbook in design mode unless the
        /// user setting AllowFormulaCalculationInDesignMode allows calculation there. For example,
        /// a design-mode workbook with that setting off is treated as unknown.
        /// </summary>
        static Excel.Model.Workbook GetWorkbook(string workbookname)
        {
            if (ForceOffline || TalmeVio.Excel.Addin.Core.Instance == null)
                return null;
            var workbook = WorkbookSet.GetWorkbook(workbookname);

            if (workbook != null && workbook.DesignMode && !WorkbookSet.UserSettings.AllowFormulaCalculationInDesignMode)
                return null;

            return workbook;
        }

        /// <summary>
        /// Asks the engine to alias a member with another name, passing the caller cell so that the
        /// alias is tied to this formula.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Alias a member with another name, use with XL3Lookup to return data from the cube")]
        public static object XL3MemberAlias(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy,
            [ExcelArgument(Name = "Member1", Description = "Member")] object member,
            [ExcelArgument(Name = "Member2 (optional)", Description = "Alias")] object alias
            )
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname, out var formula);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // These two conversions sit outside the inner try, so any exception they throw
                // goes to the outer handler and is reported through OnFunctionException.
                var memberName = GetStringParameter(member);
                var aliasName = GetStringParameter(alias);
                // Only metadata failures from AliasMember itself are converted here without
                // notification.
                try
                {
                    return workbook.QueryEngine.AliasMember(GetCaller(formula, worksheetname, caller), connection, hierarchy, memberName, aliasName);
                }
                catch (MetadataException ex)
                {
                    return FormulaExceptionThrown(ex);
                }
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Returns the caption or captions of up to 28 members of a hierarchy. It can also mark the
        /// calling cell for leaf-member highlighting when the workbook enables it. If the optional
        /// member arguments cannot all be read as strings, the cell shows "#args!".
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return caption(s) of the specified member(s), use with XL3Lookup to return data from the cube")]
        public static object XL3Member(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy,
            [Optional, ExcelArgument(Name = "Member1", Description = "Member uniquename")] object member1,
            [Optional, ExcelArgument(Name = "Member2 (optional)", Description = "Member uniquename")] object member2,
            [Optional, ExcelArgument(Name = "Member3 (optional)", Description = "Member uniquename")] object member3,
            [Optional, ExcelArgument(Name = "Member4 (optional)", Description = "Member uniquename")] object member4,
            [Optional, ExcelArgument(Name = "Member5 (optional)", Description = "Member uniquename")] object member5,
            [Optional, ExcelArgument(Name = "Member6 (optional)", Description = "Member uniquename")] object member6,
            [Optional, ExcelArgument(Name = "Member7 (optional)", Description = "Member uniquename")] object member7,
            [Optional, ExcelArgument(Name = "Member8 (optional)", Description = "Member uniquename")] object member8,
            [Optional, ExcelArgument(Name = "Member9 (optional)", Description = "Member uniquename")] object member9,
            [Optional, ExcelArgument(Name = "Member10 (optional)", Description = "Member uniquename")] object member10,
            [Optional, ExcelArgument(Name = "Member11 (optional)", Description = "Member uniquename")] object member11,
            [Optional, ExcelArgument(Name = "Member12 (optional)", Description = "Member uniquename")] object member12,
            [Optional, ExcelArgument(Name = "Member13 (optional)", Description = "Member uniquename")] object member13,
            [Optional, ExcelArgument(Name = "Member14 (optional)", Description = "Member uniquename")] object member14,
            [Optional, ExcelArgument(Name = "Member15 (optional)", Description = "Member uniquename")] object member15,
            [Optional, ExcelArgument(Name = "Member16 (optional)", Description = "Member uniquename")] object member16,
            [Optional, ExcelArgument(Name = "Member17 (optional)", Description = "Member uniquename")] object member17,
            [Optional, ExcelArgument(Name = "Member18 (optional)", Description = "Member uniquename")] object member18,
            [Optional, ExcelArgument(Name = "Member19 (optional)", Description = "Member uniquename")] object member19,
            [Optional, ExcelArgument(Name = "Member20 (optional)", Description = "Member uniquename")] object member20,
            [Optional, ExcelArgument(Name = "Member21 (optional)", Description = "Member uniquename")] object member21,
            [Optional, ExcelArgument(Name = "Member22 (optional)", Description = "Member uniquename")] object member22,
            [Optional, ExcelArgument(Name = "Member23 (optional)", Description = "Member uniquename")] object member23,
            [Optional, ExcelArgument(Name = "Member24 (optional)", Description = "Member uniquename")] object member24,
            [Optional, ExcelArgument(Name = "Member25 (optional)", Description = "Member uniquename")] object member25,
            [Optional, ExcelArgument(Name = "Member26 (optional)", Description = "Member uniquename")] object member26,
            [Optional, ExcelArgument(Name = "Member27 (optional)", Description = "Member uniquename")] object member27,
            [Optional, ExcelArgument(Name = "Member28 (optional)", Description = "Member uniquename")] object member28
            )
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname, out var formula);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // TryGetStringParameters gathers the 28 optional member arguments into args, and a
                // false result means at least one could not be used.
                if (TryGetStringParameters(out var args, member1, member2, member3, member4, member5, member6, member7, member8, member9, member10, member11, member12, member13, member14, member15, member16, member17, member18, member19, member20, member21, member22, member23, member24, member25, member26, member27, member28))
                {
                    try
                    {
                        // Besides the captions, the engine reports whether the members should be
                        // highlighted as leaves, and that flag drives the highlight step below.
                        var result = workbook.QueryEngine.GetMember(GetCaller(formula, worksheetname, caller), connection, hierarchy, args, out var highlightAsLeafMembers);
                        if (workbook.HighlightLeafMembers)
                        {
                            // The cast to the Excel-side worksheet model is needed to reach the
                            // writeback highlight methods that register the caller cell.
                            var target = (Excel.Model.Worksheet)workbook.Worksheets[worksheetname];
                            var cell = workbook.GetRange(worksheetname, caller.ColumnFirst, caller.RowFirst);
                            // Whenever HighlightLeafMembers is on, the cell is either added for
                            // highlighting or marked for unhighlighting, so a result that changes
                            // from leaf to non-leaf is updated too.
                            if (highlightAsLeafMembers)
                                target.AddWritebackHighlightMemberCell(cell);
                            else target.AddWritebackUnhighlightCell(cell);
                        }
                        return result;
                    }
                    catch (MetadataException ex)
                    {
                        return FormulaExceptionThrown(ex);
                    }
                }
                else return "#args!";
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Defines a named set from up to 28 members of a hierarchy, tied to the caller cell, by
        /// passing the gathered member arguments to the engine's GetSet. If the member arguments
        /// cannot all be read as strings, the cell shows "#args!".
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return a set of the specified members, use with XL3RankLookup to return data from the cube")]
        public static object XL3Set(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy,
            [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string name,
            [Optional, ExcelArgument(Name = "Member1", Description = "Member uniquename")] object member1,
            [Optional, ExcelArgument(Name = "Member2 (optional)", Description = "Member uniquename")] object member2,
            [Optional, ExcelArgument(Name = "Member3 (optional)", Description = "Member uniquename")] object member3,
            [Optional, ExcelArgument(Name = "Member4 (optional)", Description = "Member uniquename")] object member4,
            [Optional, ExcelArgument(Name = "Member5 (optional)", Description = "Member uniquename")] object member5,
            [Optional, ExcelArgument(Name = "Member6 (optional)", Description = "Member uniquename")] object member6,
            [Optional, ExcelArgument(Name = "Member7 (optional)", Description = "Member uniquename")] object member7,
            [Optional, ExcelArgument(Name = "Member8 (optional)", Description = "Member uniquename")] object member8,
            [Optional, ExcelArgument(Name = "Member9 (optional)", Description = "Member uniquename")] object member9,
            [Optional, ExcelArgument(Name = "Member10 (optional)", Description = "Member uniquename")] object member10,
            [Optional, ExcelArgument(Name = "Member11 (optional)", Description = "Member uniquename")] object member11,
            [Optional, ExcelArgument(Name = "Member12 (optional)", Description = "Member uniquename")] object member12,
            [Optional, ExcelArgument(Name = "Member13 (optional)", Description = "Member uniquename")] object member13,
            [Optional, ExcelArgument(Name = "Member14 (optional)", Description = "Member uniquename")] object member14,
            [Optional, ExcelArgument(Name = "Member15 (optional)", Description = "Member uniquename")] object member15,
            [Optional, ExcelArgument(Name = "Member16 (optional)", Description = "Member uniquename")] object member16,
            [Optional, ExcelArgument(Name = "Member17 (optional)", Description = "Member uniquename")] object member17,
            [Optional, ExcelArgument(Name = "Member18 (optional)", Description = "Member uniquename")] object member18,
            [Optional, ExcelArgument(Name = "Member19 (optional)", Description = "Member uniquename")] object member19,
            [Optional, ExcelArgument(Name = "Member20 (optional)", Description = "Member uniquename")] object member20,
            [Optional, ExcelArgument(Name = "Member21 (optional)", Description = "Member uniquename")] object member21,
            [Optional, ExcelArgument(Name = "Member22 (optional)", Description = "Member uniquename")] object member22,
            [Optional, ExcelArgument(Name = "Member23 (optional)", Description = "Member uniquename")] object member23,
            [Optional, ExcelArgument(Name = "Member24 (optional)", Description = "Member uniquename")] object member24,
            [Optional, ExcelArgument(Name = "Member25 (optional)", Description = "Member uniquename")] object member25,
            [Optional, ExcelArgument(Name = "Member26 (optional)", Description = "Member uniquename")] object member26,
            [Optional, ExcelArgument(Name = "Member27 (optional)", Description = "Member uniquename")] object member27,
            [Optional, ExcelArgument(Name = "Member28 (optional)", Description = "Member uniquename")] object member28
            )
        {
            try
            {
                GetCallerInfo(out var caller, out var workbookname, out var worksheetname, out var formula);
                var workbook = GetWorkbook(workbookname);
                if (workbook == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                if (TryGetStringParameters(out var args, member1, member2, member3, member4, member5, member6, member7, member8, member9, member10, member11, member12, member13, member14, member15, member16, member17, member18, member19, member20, member21, member22, member23, member24, member25, member26, member27, member28))
                {
                    try
                    {
                        // Metadata failures from GetSet are converted without notification, while
                        // other errors reach the outer handler.
                        return workbook.QueryEngine.GetSet(GetCaller(formula, worksheetname, caller), connection, hierarchy, name, args);
                    }
                    catch (MetadataException ex)
                    {
                        return FormulaExceptionThrown(ex);
                    }
                }
                else return "#args!";
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
