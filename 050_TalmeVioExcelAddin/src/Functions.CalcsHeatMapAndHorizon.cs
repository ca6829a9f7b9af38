/*
 * Exposes worksheet functions to Excel through Excel-DNA. One group are calculation wrappers that
 * pass their arguments as strings to the calling workbook's query engine, together with the
 * caller's sheet and cell. The other group are two in-cell chart functions that queue drawing work
 * instead of drawing while the formula is being evaluated. Every function first resolves the
 * calling cell and its workbook, hands off to HandleBookIsUnknown when that workbook is not known,
 * and turns any exception into a formula result. The chart functions read numeric series, settle
 * colours and bounds, and recover the output address from the caller's formula text. They then
 * store a closure in the workbook's PendingInsertions; that closure later lays out the data by
 * cell and calls the worksheet's drawing method.
 */
using ExcelDna.Integration;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// IsMacroType lets the function make reference-based calls, such as reading the caller and
        /// its current value. IsExceptionSafe tells Excel-DNA not to wrap the function in its own
        /// handler, which is why every function here catches all exceptions itself.
        /// </summary>
        [ExcelFunction(Description = "Returns the average periods to date for the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcAvgPeriodsToDate(
            [ExcelArgument(Name = "Hierarchy", Description = "Time hierarchy")] object timeHierarchy,
            [ExcelArgument(Name = "Level", Description = "Level to perform periods to date on")] object timeLevel,
            [ExcelArgument(Name = "Measure", Description = "Measure to use for average")] object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                // GetCallerInfo fills in the calling cell reference, the workbook name and the
                // sheet name. The reference's first column and row give the result position that
                // the query engine and HandleBookIsUnknown both receive.
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                // A workbook the add-in does not know has no query engine, so the call goes to
                // HandleBookIsUnknown with the same sheet and cell position, and nothing further
                // runs.
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                // Each Excel argument arrives as an object and is reduced to a string here, so the
                // query engine works only with names and never with raw Excel values.
                string timeHierarchyS = GetStringParameter(timeHierarchy);
                string timeLevelS = GetStringParameter(timeLevel);
                string measureS = GetStringParameter(measure);

                // The engine receives the hierarchy, level and measure names plus the caller's
                // sheet, column and row, so its result is tied to the cell that asked for it.
                // Whatever the engine returns goes straight back to Excel unchanged.
                return book.QueryEngine.CalcAvgPeriodsToDate(timeHierarchyS, timeLevelS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                // OnFunctionException is given the exception before FormulaExceptionThrown builds
                // the value the cell shows. Because IsExceptionSafe is set, this catch is what
                // stops the exception from reaching Excel.
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Uses the same caller, workbook and argument handling as the periods-to-date function but
        /// has no level argument, so only the time hierarchy and measure reach CalcAvgYtd.
        /// </summary>
        [ExcelFunction(Description = "Returns the average YTD for the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcAvgYtd(
            [ExcelArgument(Name = "Hierarchy", Description = "Time hierarchy")] object timeHierarchy,
            [ExcelArgument(Name = "Measure", Description = "Measure to use for average")] object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string timeHierarchyS = GetStringParameter(timeHierarchy);
                string measureS = GetStringParameter(measure);

                // The caller's sheet, column and row follow the two names, in the same order as in
                // the other query-engine calls in this class.
                return book.QueryEngine.CalcAvgYtd(timeHierarchyS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Takes a hierarchy, level and member rather than a measure and forwards all three as
        /// strings. Its parameters have no ExcelArgument attributes, so Excel-DNA shows the C#
        /// parameter names in the function wizard.
        /// </summary>
        [ExcelFunction(Description = "",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcBasketAnalysis(object hierarchy, object level, object member)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string levelS = GetStringParameter(level);
                string memberS = GetStringParameter(member);

                return book.QueryEngine.CalcBasketAnalysis(hierarchyS, levelS, memberS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// The max and min wrappers share one shape. The plain form takes a hierarchy and a
        /// measure, and the AtLevel form adds a level between them. All values are passed on
        /// unchanged with the caller's position.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcMax(object hierarchy, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcMax(hierarchyS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// The level string sits between hierarchy and measure both in the Excel argument list and
        /// in the CalcMaxAtLevel call.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcMaxAtLevel(object hierarchy, object level, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string levelS = GetStringParameter(level);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcMaxAtLevel(hierarchyS, levelS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Mirrors the max wrapper above and differs only in calling CalcMin.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcMin(object hierarchy, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcMin(hierarchyS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Mirrors the max-at-level wrapper and calls CalcMinAtLevel with hierarchy, level and
        /// measure in that order.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcMinAtLevel(object hierarchy, object level, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string levelS = GetStringParameter(level);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcMinAtLevel(hierarchyS, levelS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Operation and parameter are not checked in this wrapper; they reach CalcRange exactly as
        /// given, after the string conversion.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcRange(object hierarchy, object measure, object operation, object parameter)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string measureS = GetStringParameter(measure);
                string operationS = GetStringParameter(operation);
                string parameterS = GetStringParameter(parameter);

                return book.QueryEngine.CalcRange(hierarchyS, measureS, operationS, parameterS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// The CalcRangeAtLevel arguments run hierarchy, level, measure, operation, parameter, then
        /// sheet, column and row, which matches the Excel argument order.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcRangeAtLevel(object hierarchy, object level, object measure, object operation, object parameter)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string hierarchyS = GetStringParameter(hierarchy);
                string levelS = GetStringParameter(level);
                string measureS = GetStringParameter(measure);
                string operationS = GetStringParameter(operation);
                string parameterS = GetStringParameter(parameter);

                return book.QueryEngine.CalcRangeAtLevel(hierarchyS, levelS, measureS, operationS, parameterS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Forwards only a time hierarchy and a measure; no level argument is taken for the
        /// month-to-date sum.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcSumMtd(object timeHierarchy, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string timeHierarchyS = GetStringParameter(timeHierarchy);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcSumMtd(timeHierarchyS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Mirrors the average periods-to-date wrapper, but the three strings go to
        /// CalcSumPeriodsToDate.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcSumPeriodsToDate(object timeHierarchy, object timeLevel, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string timeHierarchyS = GetStringParameter(timeHierarchy);
                string timeLevelS = GetStringParameter(timeLevel);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcSumPeriodsToDate(timeHierarchyS, timeLevelS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Takes the same two arguments as the average year-to-date wrapper and forwards them to
        /// CalcSumYtd.
        /// </summary>
        [ExcelFunction(Description = "Runs a custom calc on the supplied measure - use in XL3Lookup inplace of a measure",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3CalcSumYtd(object timeHierarchy, object measure)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName);
                var book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                string timeHierarchyS = GetStringParameter(timeHierarchy);
                string measureS = GetStringParameter(measure);

                return book.QueryEngine.CalcSumYtd(timeHierarchyS, measureS, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// InRows is declared as int, while the other arguments are objects, so omitted optional
        /// arguments can be detected and given defaults below. oOutput itself is never read; the
        /// output address is taken from the formula text instead.
        /// </summary>
        [ExcelFunction(Description = "Inserts colored heat map icons.",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3SparkHeatMap(
            [ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
            [ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
            [ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
            [ExcelArgument(Name = "Icon", Description = "Character to use for outputting chart")] object oIcon,
            [ExcelArgument(Name = "HighColour", Description = "High value colour for heatmap")] object oStartColour,
            [ExcelArgument(Name = "LowColour", Description = "Low value colour for heatmap")] object oEndColour,
            [Optional] [ExcelArgument(Name = "ColorSteps", Description = "(optional) Number of different colour bands")] object oColourStep,
            [Optional] [ExcelArgument(Name = "MidColour", Description = "(optional) Mid-range colour")] object oMidColour,
            [Optional] [ExcelArgument(Name = "Minimum", Description = "(optional) Minimum")] object oMin,
            [Optional] [ExcelArgument(Name = "Maximum", Description = "(optional) Maximum")] object oMax,
            [Optional] [ExcelArgument(Name = "Label", Description = "(optional) Text label to return in formula cell")] object oLabel
            )
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                string callerFormula;
                // This overload also returns the caller's formula text, which is needed later to
                // recover the Output argument as an address rather than as a value.
                GetCallerInfo(out rangeReference, out bookName, out worksheetName, out callerFormula);
                Workbook book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                // While queued insertions are running, or a recalculation they caused is in
                // progress, the cell keeps its current value. This stops chart drawing from
                // queuing another insertion for the same cell.
                if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
                {
                    return rangeReference.GetValue();
                }

                object[,] data;
                // When the Data argument cannot be turned into a two-dimensional array, the cell
                // shows the text #Err! and nothing is queued.
                if (!TryGetDataArray(oData, out data, false, false))
                {
                    return "#Err!";
                }

                // Omitted arguments fall back to defaults: icon text A, 20 colour steps and no
                // label. Each colour number passes through GetColorInt, and the mid colour starts
                // from -1 when it is not given.
                string icon = GetOptionalStringParameter(oIcon, "A");
                int colorsteps = GetOptionalIntParameter(oColourStep, 20);
                int startcol = GetColorInt(GetOptionalIntParameter(oStartColour, 16));
                int endcol = GetColorInt(GetOptionalIntParameter(oEndColour, 48));
                int midcol = GetColorInt(GetOptionalIntParameter(oMidColour, -1));
                string label = GetOptionalStringParameter(oLabel, null);

                // GetNullableDoubles splits the array into series according to InRows, with null
                // wherever there is no number. GetMinMax then scans all the series for the
                // observed range.
                double?[][] values = GetNullableDoubles(InRows, data);
                double futureMin, futureMax;
                GetMinMax(values, out futureMin, out futureMax);

                // An explicit Minimum or Maximum replaces the observed bound. For example, data
                // from 2 to 8 with Maximum 10 gives min 2 and max 10.
                double min = GetOptionalDoubleParameter(oMin, futureMin);
                double max = GetOptionalDoubleParameter(oMax, futureMax);

                // The Output argument is read as text from argument index 1 of the XL3SPARKHEATMAP
                // call in the caller's formula, because the closure needs an address to resolve.
                // An empty result means no address was found, and the cell shows #Err!.
                string output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(callerFormula, "XL3SPARKHEATMAP", 1);
                if (String.IsNullOrEmpty(output))
                {
                    return "#Err!";
                }

                // Nothing is drawn during this call. A closure capturing the parsed values and
                // options is stored in PendingInsertions under a key built from the sheet and the
                // caller cell.
                book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetName, rangeReference, true)] = () =>
                {
                    Worksheet sheet;
                    Point pt;
                    // The address is resolved when the closure runs, not when the formula is
                    // evaluated. If it does not resolve to a sheet and point, the insertion is
                    // dropped without a result.
                    if (!GetAddressInfo(book, output, worksheetName, out sheet, out pt))
                    {
                        return;
                    }

                    // All the shared options go into one MicroHeatmapArguments, and each value is
                    // then added together with the cell it should colour.
                    var args = new MicroHeatmapArguments(icon, startcol, endcol, midcol, colorsteps, min, max);
                    // With InRows 0, each series advances along X and its values along Y; any
                    // other InRows value swaps the two directions.
                    int dx = InRows == 0 ? 1 : 0;
                    int dy = InRows == 0 ? 0 : 1;
                    for (int ir = 0; ir < values.Length; ir++)
                    {
                        double?[] vals = values[ir];
                        for (int ic = 0; ic < vals.Length; ic++)
                        {
                            // Example: with start point (5,10), series 1 and value 2, InRows 0
                            // gives (6,12), while InRows 1 gives (7,11).
                            var box = new Point(pt.X + (dx * ir) + (dy * ic), pt.Y + (dx * ic) + (dy * ir));
                            // Null values are added too, so every input position gets its own
                            // entry even when it holds no number.
                            args.Add(new MicroHeatmapArgument(box, vals[ic]));
                        }
                    }

                    // The label goes to the drawing call and is also the cell's return value
                    // below.
                    sheet.AddHeatMapChart(null, args, label);
                };

                // The cell shows the label, or the fixed text InCell Chart when none was given.
                // The chart itself appears only after the pending insertion runs.
                return label == null ? "InCell Chart" : label;
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        [ExcelFunction(Description = "Inserts colored horizon in cells.",
            Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
        public static object XL3SparkHorizon(
            [ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
            [ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
            [ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
            [Optional] [ExcelArgument(Name = "Color1", Description = "Base Color 1")] object oColor1,
            [Optional] [ExcelArgument(Name = "Color2", Description = "Base Color 2")] object oColor2,
            [Optional] [ExcelArgument(Name = "Color3", Description = "Base Color 3")] object oColor3,
            [Optional] [ExcelArgument(Name = "NegColor1", Description = "Negative Color 1")] object oNegColor1,
            [Optional] [ExcelArgument(Name = "NegColor2", Description = "Negative Color 2")] object oNegColor2,
            [Optional] [ExcelArgument(Name = "NegColor3", Description = "Negative Color 3")] object oNegColor3,
            [Optional] [ExcelArgument(Name = "ScaleFactor", Description = "Scale Factor")] object oScaleFactor,
            [Optional] [ExcelArgument(Name = "Minimum", Description = "Minimum")] object oMin,
            [Optional] [ExcelArgument(Name = "Maximum", Description = "Maximum")] object oMax,
            [Optional] [ExcelArgument(Name = "CommonScale", Description = "Common Scale")] object oCommonScale,
            [Optional] [ExcelArgument(Name = "MissingValueHandling", Description = "Missing Value Handling")] object oMissingValueHandling,
            [Optional] [ExcelArgument(Name = "Flipped", Description = "Negatives Flipped")] object oFlipped,
            [Optional] [ExcelArgument(Name = "Label", Description = "Label")] object oLabel
            )
        {
            // The public function only fixes the name under which the core looks up the Output
            // argument in the formula text. A different caller name can be passed to the core for
            // the same behaviour.
            return XL3SparkHorizon_Core("XL3SPARKHORIZON", oData, oOutput, InRows, oColor1, oColor2, oColor3,
                oNegColor1, oNegColor2, oNegColor3, oScaleFactor, oMin, oMax, oCommonScale,
                oMissingValueHandling, oFlipped, oLabel);
        }

        private static object XL3SparkHorizon_Core(string functionName, object oData, object oOutput, int InRows,
            object oColor1, object oColor2, object oColor3, object oNegColor1, object oNegColor2, object oNegColor3,
            object oScaleFactor, object oMin, object oMax, object oCommonScale, object oMissingValueHandling,
            object oFlipped, object oLabel)
        {
            try
            {
                ExcelReference rangeReference;
                string bookName;
                string worksheetName;
                string callerFormula;
                GetCallerInfo(out rangeReference, out bookName, out worksheetName, out callerFormula);
                Workbook book = GetWorkbook(bookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(bookName, worksheetName, rangeReference.ColumnFirst, rangeReference.RowFirst);
                }

                // This is the same re-entrancy guard as in the heat map: during or after queued
                // insertions, the cell returns its current value and does not queue again.
                if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
                {
                    return rangeReference.GetValue();
                }

                // Data goes straight to GetNullableDoubles here, with no separate TryGetDataArray
                // step and no #Err! return for a bad array.
                double?[][] data = GetNullableDoubles(InRows, oData);
                // When omitted, the colours, scale factor, missing-value handling and common scale
                // default to -1, and flipped defaults to 0. These values reach AddSparkHorizon
                // unchanged, so their meaning is decided there.
                int color1 = GetColorInt(GetOptionalIntParameter(oColor1, -1));
                int color2 = GetColorInt(GetOptionalIntParameter(oColor2, -1));
                int color3 = GetColorInt(GetOptionalIntParameter(oColor3, -1));
                int negcolor1 = GetColorInt(GetOptionalIntParameter(oNegColor1, -1));
                int negcolor2 = GetColorInt(GetOptionalIntParameter(oNegColor2, -1));
                int negcolor3 = GetColorInt(GetOptionalIntParameter(oNegColor3, -1));
                int scalefactor = GetOptionalIntParameter(oScaleFactor, -1);
                int missingvaluehandling = GetOptionalIntParameter(oMissingValueHandling, -1);
                int commonScale = GetOptionalIntParameter(oCommonScale, -1);
                int flipped = GetOptionalIntParameter(oFlipped, 0);
                string label = GetOptionalStringParameter(oLabel, null);

                // Minimum and Maximum go through the same series split as the data. A non-null
                // result switches the matching bound on.
                double?[][] min = GetNullableDoubles(InRows, oMin);
                bool usemin = min != null;
                double?[][] max = GetNullableDoubles(InRows, oMax);
                bool usemax = max != null;

                // A common scale of 1 replaces the supplied bounds with the lowest and highest
                // value across all series, so every series is drawn against one range.
                if (commonScale == 1)
                {
                    // A missing point counts as double.MaxValue for the minimum and
                    // double.MinValue for the maximum, so it never wins. For example, series [3,
                    // null] and [-2, 7] give commonMin -2 and commonMax 7. An empty data set or an
                    // empty series makes Min or Max throw, and the catch below turns that into the
                    // formula error.
                    double commonMin = data.Min(vals => vals.Min(val => val.HasValue ? val.Value : double.MaxValue));
                    double commonMax = data.Max(vals => vals.Max(val => val.HasValue ? val.Value : double.MinValue));
                    // If every point is missing, the sentinel survives, so the bound is switched
                    // off. In that case min and max keep what the arguments gave and still feed
                    // the per-series bounds in the closure.
                    usemin = commonMin != double.MaxValue;
                    usemax = commonMax != double.MinValue;
                    if (usemin)
                    {
                        // A single shared value from CreateNullableDoubleArray replaces the
                        // Minimum argument's series.
                        min = CreateNullableDoubleArray(commonMin);
                    }
                    if (usemax)
                    {
                        max = CreateNullableDoubleArray(commonMax);
                    }
                }

                // Output is parsed under the functionName passed in, so the formula text must
                // contain a call by that name. An empty result returns #Err! before anything is
                // queued.
                string output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(callerFormula, functionName, 1);
                if (String.IsNullOrEmpty(output))
                {
                    return "#Err!";
                }

                // The closure is stored under the sheet and caller-cell key, just as for the heat
                // map, and captures the data, bounds, colours and flags computed above.
                book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetName, rangeReference, true)] = () =>
                {
                    Worksheet sheet;
                    Point pt;
                    if (!GetAddressInfo(book, output, worksheetName, out sheet, out pt))
                    {
                        return;
                    }

                    // Each series becomes one MicroLineArgument drawn in a single cell, unlike the
                    // heat map, where every value gets its own cell.
                    var args = new MicroLineArguments();
                    int dx = InRows == 0 ? 1 : 0;
                    int dy = InRows == 0 ? 0 : 1;
                    for (int ir = 0; ir < data.Length; ir++)
                    {
                        // Per-series bounds come from the first value of the matching min or max
                        // series, and series beyond those supplied get null. For example, three
                        // data series with a one-series Minimum give only series 0 a row minimum.
                        double? rowMin = min != null && min.Length > ir ? min[ir][0] : null;
                        double? rowMax = max != null && max.Length > ir ? max[ir][0] : null;
                        args.Add(new MicroLineArgument(pt, data[ir], null, null, rowMin, rowMax, null));
                        // Moving the point after each series lays the series out side by side.
                        // With InRows 0, X grows by one; otherwise Y does. For example, starting
                        // at (4,2) with InRows 0, series 0 goes to (4,2) and series 1 to (5,2).
                        pt = new Point(pt.X + dx, pt.Y + dy);
                    }

                    // The overall bounds are the first value of the first min and max series,
                    // taken only when that flag is on. Each length test in the chain keeps the
                    // indexing from reaching into an empty array.
                    double? lower = usemin && min != null && min.Length != 0 && min[0].Length != 0 ? min[0][0] : null;
                    double? upper = usemax && max != null && max.Length != 0 && max[0].Length != 0 ? max[0][0] : null;

                    // GetValueOrDefault turns a missing bound into 0, and the usemin and usemax
                    // flags travel with it to say whether it counts. Flipped becomes true only
                    // when the argument is exactly 1.
                    sheet.AddSparkHorizon(null, args, new[] { color1, color2, color3 }, new[] { negcolor1, negcolor2, negcolor3 },
                        scalefactor, usemin, lower.GetValueOrDefault(), usemax, upper.GetValueOrDefault(),
                        missingvaluehandling, flipped == 1);
                };

                // As with the heat map, the cell shows the label or InCell Chart, while the chart
                // is drawn later by the queued closure.
                return label == null ? "InCell Chart" : label;
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, the common-scale scan or queuing all end here, so the
                // cell gets the built error value instead of an unhandled failure.
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
