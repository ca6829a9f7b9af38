/*
 * Excel worksheet functions registered through Excel-DNA that queue refreshes of connections,
 * named objects or whole kinds of objects in the caller's workbook, plus helpers that refresh
 * charts and a function that turns a cell reference into address text. Each refresh function
 * resolves the calling cell's workbook with GetCallerInfo and GetWorkbook and returns
 * HandleBookIsUnknown's result when no workbook is found. It then builds its arguments and hands a
 * deferred lambda to CheckDoActionAndReset. That helper reads the first argument from the formula
 * text, decides whether a refresh is requested, and only on the query engine's first pass
 * registers a FormulaAction on the book that holds the lambda and a reset cell. Every public
 * function catches exceptions and reports them through OnFunctionException and
 * FormulaExceptionThrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using ExcelDna.Integration;
using TalmeVio.Model;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Exposes TalmeVio functions to a spreadsheet
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// Refresh the selected object
        /// </summary>
        private static void RefreshChart(Excel.Model.Workbook book, SmallMultipleChart chart, SmallMultipleChart.RefreshMode mode)
        {
            // RefreshAfterCalculate selects the path: when it returns true the workbook refreshes
            // the chart with the requested mode; otherwise the chart's view model is found among
            // the book's OLE objects and refreshed directly.
            if (RefreshAfterCalculate(book, chart))
            {
                book.RefreshSmallMultipleChart(chart, mode);
            }
            else
            {
                // The view model is matched to the model chart by Guid; when no OLE object
                // matches, chartVM is null and nothing is refreshed.
                ViewModel.Interfaces.ISmallMultipleChart chartVM = book.GetOleObject<ViewModel.Interfaces.ISmallMultipleChart>(smc =>
                {
                    return smc.Guid == chart.Guid;
                });

                if (chartVM != null)
                {
                    // Redraw mode only redraws, passing a property-change notification named
                    // "Overlays"; every other mode calls the full RefreshChart with three true
                    // flags and one false flag.
                    if (mode == SmallMultipleChart.RefreshMode.Redraw)
                    {
                        chartVM.RedrawChart(new PropertyChangedEventArgs("Overlays"));
                    }
                    else
                        chartVM.RefreshChart(true, true, true, false);

                }

            }

        }

        /// <summary>
        /// Refresh business chart
        /// </summary>
        private static void RefreshChart(Excel.Model.Workbook book, BusinessChart chart)
        {
            // Same split as the small-multiple overload, but business charts take no refresh mode.
            if (RefreshAfterCalculate(book, chart))
            {
                book.RefreshBusinessChart(chart);
            }
            else
            {
                // Looks up the business chart view model by matching Guid; a null result skips the
                // refresh.
                ViewModel.Interfaces.IBusinessChart chartVM = book.GetOleObject<ViewModel.Interfaces.IBusinessChart>(t =>
                {
                    return t.Guid == chart.Guid;
                });

                if (chartVM != null)
                {
                    chartVM.RefreshChart();
                }

            }
        }

        /// <summary>
        /// Refresh the specified connections
        /// </summary>
        /// <param name="RefreshObjects">if false, do nothing</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Refresh the connections if the first parameter is set to true")]
        public static object XL3RefreshConnections(object RefreshObjects,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection1", Description = "[Optional] Connection to refresh")]
                object conn1,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection2", Description = "[Optional] Connection to refresh")]
 object conn2,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection3", Description = "[Optional] Connection to refresh")]
 object conn3,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection4", Description = "[Optional] Connection to refresh")]
 object conn4,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection5", Description = "[Optional] Connection to refresh")]
 object conn5,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection6", Description = "[Optional] Connection to refresh")]
 object conn6,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection7", Description = "[Optional] Connection to refresh")]
 object conn7,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection8", Description = "[Optional] Connection to refresh")]
 object conn8,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection9", Description = "[Optional] Connection to refresh")]
 object conn9,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection10", Description = "[Optional] Connection to refresh")]
 object conn10,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection11", Description = "[Optional] Connection to refresh")]
 object conn11,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection12", Description = "[Optional] Connection to refresh")]
 object conn12,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection13", Description = "[Optional] Connection to refresh")]
 object conn13,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection14", Description = "[Optional] Connection to refresh")]
 object conn14,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection15", Description = "[Optional] Connection to refresh")]
 object conn15,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Connection16", Description = "[Optional] Connection to refresh")]
 object conn16)
        {
            // Exceptions from caller lookup or argument handling are turned into a formula result
            // by the catch block instead of escaping to Excel.
            try
            {
                ExcelReference caller;
                string workbookname, worksheetname, formula;

                // Besides the workbook and sheet names, the caller's formula text is kept because
                // CheckDoActionAndReset parses the first argument out of it.
                GetCallerInfo(out caller, out workbookname, out worksheetname, out formula);
                var book = GetWorkbook(workbookname);
                // When the workbook is not known, the result of HandleBookIsUnknown is returned
                // and nothing is queued; the caller's column and row are passed along with the
                // names.
                if (book == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // The sixteen optional arguments are gathered in declaration order so they can be
                // filtered as one sequence inside the deferred action.
                var connArgs = new object[] { conn1, conn2, conn3, conn4, conn5, conn6, conn7, conn8, conn9, conn10, conn11, conn12, conn13, conn14, conn15, conn16 };

                // The function name is passed with the formula so the first argument can be
                // located in the formula text; the lambda runs only if CheckDoActionAndReset
                // queues it.
                CheckDoActionAndReset(RefreshObjects, worksheetname, formula, "XL3REFRESHCONNECTIONS", book, () =>
                {
                    // Select and Where are lazy, so conversion happens when
                    // RefreshConnectionObjects enumerates the ids. Arguments for which
                    // GetOptionalIntParameter gives null are dropped while order is kept: if conn1
                    // gives 3, conn2 gives null and conn3 gives 7, the ids are 3 then 7.
                    var connIds = connArgs.Select(id => GetOptionalIntParameter(id)).Where(id => id != null).Select(id => id.Value);
                    book.RefreshConnectionObjects(connIds);
                });
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
            // True is returned whether or not a refresh was requested or queued, so the cell value
            // does not show that a refresh happened.
            return true;
        }

        /// <summary>
        /// Refresh named objects
        /// </summary>
        /// <param name="RefreshObjects">Refresh if true</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Run the specified Sql if the first parameter is set to true and optionally refresh querytable")]
        public static object XL3RefreshObjectsNamed(object RefreshObjects,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName1", Description = "[Optional] Name of the object to refresh")]
                string objName1,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName2", Description = "[Optional] Name of the object to refresh")] string objName2,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName3", Description = "[Optional] Name of the object to refresh")] string objName3,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName4", Description = "[Optional] Name of the object to refresh")] string objName4,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName5", Description = "[Optional] Name of the object to refresh")] string objName5,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName6", Description = "[Optional] Name of the object to refresh")] string objName6,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName7", Description = "[Optional] Name of the object to refresh")] string objName7,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName8", Description = "[Optional] Name of the object to refresh")] string objName8,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName9", Description = "[Optional] Name of the object to refresh")] string objName9,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName10", Description = "[Optional] Name of the object to refresh")] string objName10,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName11", Description = "[Optional] Name of the object to refresh")] string objName11,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName12", Description = "[Optional] Name of the object to refresh")] string objName12,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName13", Description = "[Optional] Name of the object to refresh")] string objName13,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName14", Description = "[Optional] Name of the object to refresh")] string objName14,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName15", Description = "[Optional] Name of the object to refresh")] string objName15,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName16", Description = "[Optional] Name of the object to refresh")] string objName16
            ,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName17", Description = "[Optional] Name of the object to refresh")] string objName17,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName18", Description = "[Optional] Name of the object to refresh")] string objName18,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName19", Description = "[Optional] Name of the object to refresh")] string objName19,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName20", Description = "[Optional] Name of the object to refresh")] string objName20,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName21", Description = "[Optional] Name of the object to refresh")] string objName21,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName22", Description = "[Optional] Name of the object to refresh")] string objName22,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName23", Description = "[Optional] Name of the object to refresh")] string objName23,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName24", Description = "[Optional] Name of the object to refresh")] string objName24,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName25", Description = "[Optional] Name of the object to refresh")] string objName25,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName26", Description = "[Optional] Name of the object to refresh")] string objName26,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName27", Description = "[Optional] Name of the object to refresh")] string objName27,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName28", Description = "[Optional] Name of the object to refresh")] string objName28,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "ObjectName29", Description = "[Optional] Name of the object to refresh")] string objName29)
        {
            try
            {
                ExcelReference caller;
                string workbookname, worksheetname, formula;
                GetCallerInfo(out caller, out workbookname, out worksheetname, out formula);
                var book = GetWorkbook(workbookname);
                if (book == null)
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

                // Names are collected in argument order; empty or missing values are skipped, and
                // duplicates are kept as given.
                var names = new System.Collections.Generic.List<string>();

                // Each of the 29 slots goes through the same steps: convert with
                // GetOptionalStringParameter, then add only when the result is neither null nor
                // empty.
                string optionalName = GetOptionalStringParameter(objName1);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);

                optionalName = GetOptionalStringParameter(objName2);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName3);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);

                optionalName = GetOptionalStringParameter(objName4);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName5);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName6);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName7);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName8);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName9);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName10);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName11);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName12);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName13);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName14);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName15);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName16);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName17);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);

                optionalName = GetOptionalStringParameter(objName18);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName19);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName20);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName21);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName22);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName23);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);

                optionalName = GetOptionalStringParameter(objName24);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName25);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName26);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName27);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                optionalName = GetOptionalStringParameter(objName28);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);
                // Last slot; the list is complete before it is captured by the deferred action
                // below.
                optionalName = GetOptionalStringParameter(objName29);
                if (!string.IsNullOrEmpty(optionalName))
                    names.Add(optionalName);

                // The lambda captures the finished names list, so RefreshNamedObjects sees exactly
                // the names gathered during this evaluation.
                CheckDoActionAndReset(RefreshObjects, worksheetname, formula, "XL3REFRESHOBJECTSNAMED", book, () =>
                {
                    book.RefreshNamedObjects(names);
                });
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
            return true;
        }

        /// <summary>
        /// Refresh Objects (Same kinds of object in this worksheet)
        /// </summary>
        /// <param name="RefreshObjects">Wheter to refresh</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Run the specified Sql if the first parameter is set to true and optionally refresh querytable")]
        public static object XL3RefreshObjects(object RefreshObjects,
                [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Grids", Description = "[Optional] Refresh Grids")]
                object refreshGrids, [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Tables", Description = "[Optional] Refresh Grids")] object refreshTables
                , [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Slicers", Description = "[Optional] Refresh Grids")] object refreshSlicers
                , [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Dynamic Charts", Description = "[Optional] Refresh Grids")] object refreshSmallMultiples
                , [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Treemaps", Description = "[Optional] Refresh Grids")] object refreshTreemaps)
        {
            try
            {
                // Passes a null sheet name to the shared implementation, while
                // XL3RefreshSheetObjects forwards the sheet name it receives; each passes its own
                // function name for formula parsing.
                return XL3RefreshObjects_Impl("XL3REFRESHOBJECTS", RefreshObjects, null, refreshGrids, refreshTables, refreshSlicers, refreshSmallMultiples, refreshTreemaps);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Same behaviour as XL3RefreshObjects, but a required sheet name sits in second position,
        /// so every type flag moves one argument to the right and the sheet name reaches
        /// RefreshTypedObjects.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Run the specified Sql if the first parameter is set to true and optionally refresh querytable")]
        public static object XL3RefreshSheetObjects(object RefreshObjects,
                [ExcelArgument(Name = "Sheet Name", Description = "Sheet Name")]
                string sheetName,
            [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Grids", Description = "[Optional] Refresh Grids")]
                object refreshGrids, [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Tables", Description = "[Optional] Refresh Grids")] object refreshTables
                , [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Slicers", Description = "[Optional] Refresh Grids")] object refreshSlicers
                , [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Dynamic Charts", Description = "[Optional] Refresh Grids")] object refreshSmallMultiples
                , [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "Refresh Treemaps", Description = "[Optional] Refresh Grids")] object refreshTreemaps)
        {
            try
            {
                return XL3RefreshObjects_Impl("XL3REFRESHSHEETOBJECTS", RefreshObjects, sheetName, refreshGrids, refreshTables, refreshSlicers, refreshSmallMultiples, refreshTreemaps);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Shared body of both typed-refresh functions. It has no try/catch of its own, so
        /// exceptions reach the calling function's handler.
        /// </summary>
        private static object XL3RefreshObjects_Impl(string functionName, object RefreshObjects, string sheetName,
        object refreshGrids, object refreshTables
                , object refreshSlicers
                , object refreshSmallMultiples
                , object refreshTreemaps)
        {
            bool bRefreshGrids;
            bool bRefreshTables;
            bool bRefreshSlicers;
            bool bRefreshSmallMultiples;
            bool bRefreshTreemaps;

            ExcelReference caller;
            string workbookname, worksheetname, formula;
            GetCallerInfo(out caller, out workbookname, out worksheetname, out formula);
            var book = GetWorkbook(workbookname);
            if (book == null)
                return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);

            // Missing and empty arguments count as not supplied. If none of the five flags is
            // supplied, every kind is refreshed; if any is supplied, only the flags that convert
            // to true are used. For example, passing only Refresh Tables as TRUE refreshes tables
            // alone, and passing nothing refreshes all five kinds.
            if ((refreshGrids == ExcelMissing.Value || refreshGrids == ExcelEmpty.Value)
                && (refreshTables == ExcelMissing.Value || refreshTables == ExcelEmpty.Value)
                && (refreshSlicers == ExcelMissing.Value || refreshSlicers == ExcelEmpty.Value)
                && (refreshSmallMultiples == ExcelMissing.Value || refreshSmallMultiples == ExcelEmpty.Value)
                && (refreshTreemaps == ExcelMissing.Value || refreshTreemaps == ExcelEmpty.Value))
            {
                // Chained assignment sets all five flags to true.
                bRefreshGrids = bRefreshTables = bRefreshSlicers = bRefreshSmallMultiples = bRefreshTreemaps = true;
            }
            else
            {
                // A flag that was not supplied defaults to false here because another flag was
                // supplied.
                bRefreshGrids = GetOptionalBoolParameter(refreshGrids, false);
                bRefreshTables = GetOptionalBoolParameter(refreshTables, false);
                bRefreshSlicers = GetOptionalBoolParameter(refreshSlicers, false);
                bRefreshSmallMultiples = GetOptionalBoolParameter(refreshSmallMultiples, false);
                bRefreshTreemaps = GetOptionalBoolParameter(refreshTreemaps, false);
            }

            // The flags are computed now, during formula evaluation, and the lambda captures these
            // values for when the queued action runs.
            CheckDoActionAndReset(RefreshObjects, worksheetname, formula, functionName, book, () =>
            {
                book.RefreshTypedObjects(sheetName, bRefreshGrids, bRefreshTables, bRefreshSlicers, bRefreshSmallMultiples, bRefreshTreemaps);
            });

            return true;
        }

        /// <summary>
        /// Decides whether to queue the action and builds the FormulaAction that carries it. The
        /// refresh flag comes from the formula text when that text is a literal boolean, and
        /// otherwise from the evaluated argument, in which case a reset cell is also found.
        /// </summary>
        private static void CheckDoActionAndReset(object RefreshObjects, string worksheetname, string formula, string functionName, Excel.Model.Workbook book, Action action)
        {
            // Argument 0 is read as written in the formula, so a literal TRUE and a cell reference
            // that evaluates to TRUE can be told apart.
            string refreshArg = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 0);

            bool bRefreshObjects = false;
            TalmeVio.Model.Worksheet resetWorksheet = null;
            Point resetPoint = Point.Empty;

            // bool.TryParse ignores case, so "TRUE" or "false" written in the formula is used
            // directly and the reset target stays null with Point.Empty. Any other text goes to
            // GetAddressInfo, which supplies the reset worksheet and location relative to the
            // caller's sheet, and the evaluated value replaces the false that TryParse left.
            if (!bool.TryParse(refreshArg, out bRefreshObjects))
            {
                GetAddressInfo(book, refreshArg, worksheetname, out resetWorksheet, out resetPoint);
                bRefreshObjects = GetBoolParameterLooselyTyped(RefreshObjects);
            }

            //Global evaluation. Can't be under a conditional evaluation and run on the first pass.
            if (bRefreshObjects && book.QueryEngine.FirstPass)
            {
                // ResetValue is false, and ResetWorksheet and ResetLocation carry the cell found
                // from the argument text. When the argument was a literal, they stay null and
                // Point.Empty.
                var act = new Excel.Model.FormulaAction() { ResetWorksheet = resetWorksheet, ResetLocation = resetPoint, ResetValue = false, Action = action };
                // The action is only queued on the book here; running it and applying the reset
                // happen elsewhere.
                book.AddFormulaAction(act);
            }
        }

        /// <summary>
        /// Returns the address of a cell reference as text.
        /// </summary>
        /// <param name="range"></param>
        [ExcelFunction(IsMacroType = false, IsExceptionSafe = true, Category = "DorriliaXL")]
        static public object XL3Address([ExcelArgument(AllowReference = true)] object range)
        {
            try
            {
                // Only references produce an address; any other argument, such as a number or
                // text, is returned unchanged.
                var excelRange = range as ExcelReference;
                if (excelRange != null)
                {
                    // xlSheetNm returns the sheet name prefixed by the workbook name in square
                    // brackets, for example "[Book1.xlsx]Sheet1". Taking the text after the last
                    // ']' leaves "Sheet1". Without a ']', LastIndexOf gives -1 and the whole
                    // string is kept.
                    string sheetName = (string)ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlSheetNm, excelRange);
                    sheetName = sheetName.Substring(sheetName.LastIndexOf(']') + 1);
                    // The sheet name is always quoted, with embedded single quotes doubled, and
                    // rows are zero-based in ExcelReference, hence the +1. For example, sheet Q1's
                    // with RowFirst 4 gives 'Q1''s'!$ followed by the column letter, then $5.
                    string address = "'" + sheetName.Replace("'", "''") + "'!$" + SpreadsheetCommon.ColumnLetter(excelRange.ColumnFirst) + "$" + (excelRange.RowFirst + 1).ToString();
                    // A single-cell reference returns the plain address; a larger range appends
                    // the absolute address of its last column and row after a colon.
                    if (excelRange.ColumnFirst == excelRange.ColumnLast && excelRange.RowFirst == excelRange.RowLast)
                        return address;
                    else
                        return address + ":$" + SpreadsheetCommon.ColumnLetter(excelRange.ColumnLast) + "$" + (excelRange.RowLast + 1).ToString();
                }
                else
                    return range;
            }
            catch (Exception ex)
            {
                // The sheet-name call or the string building can throw; such failures become a
                // formula error result instead of propagating to Excel.
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
