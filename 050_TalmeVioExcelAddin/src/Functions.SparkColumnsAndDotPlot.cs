/*
 * Provides Excel-DNA worksheet functions that place in-cell charts (micro columns, dot plots and
 * box plots) and a single-cell column renderer. Each registered function passes its own upper-case
 * name to a matching _Core method, which resolves the calling cell and its workbook and hands
 * unknown workbooks to HandleBookIsUnknown. If the workbook is running its own pending insertions,
 * or the calculation was caused by them, the cell's current value is returned unchanged. Otherwise
 * the arguments are parsed, the output location is read from the caller's formula text, and a
 * closure is stored in book.InCellChartFormulae.PendingInsertions to draw the chart later. The
 * cell then shows a label, axis text or rendered text, and any exception goes through
 * OnFunctionException and FormulaExceptionThrown.
 */
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Drawing = System.Drawing;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using WorksheetCollection = TalmeVio.Model.WorksheetCollection;



namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {

        /// <summary>
        /// Builds a micro column chart from one or more data series. It reads every styling option
        /// now, but defers drawing to a closure keyed by the caller cell. The cell result is the
        /// label, or "InCell Chart" when no label is given. The functionName argument must match
        /// the name used in the caller's formula, because it is used to find the output argument in
        /// the formula text.
        /// </summary>
        private static object XL3SparkColumns_Core(
            string functionName,
            // Spark Chart Args
            object oData,               // The data to chart
            object oOutput,             // The chart location
            int InRows,                 // Data orientation
            // Bar Chart Args
            object oBarColor,           // Colour of bar
            object oBarNegColor,        // Colour of bar for negative values
            object oColumnWidth,        // Column Width - Aka zoom
            // Period Chart Args
            object oPeriodLength,       // Period length
            object oPeriodColor,        // Colour of dots
            object oPeriodNegColor,     // Colour of dots for negative values
            // Streak Chart Args
            object oStartColor,
            object oEndColor,
            // Arrow Chart Args
            object oMinColor,
            object oMaxColor,
            // Ref Line Args
            object oRefValues,          // Values to plot a reference line, or "@AVG" / "average"
            object oRefValueColor,      // Reference line colour

            // Min/Max Scale Args
            object oMin,
            object oMax,
            object oCommonScale,
            object oLabel)              // Label to display in formula results if chart is not displayed
        {

            Workbook book;
            string worksheetname;
            string output;
            // Jagged arrays hold one inner array per series, so min[a] and max[a] give the bounds
            // for series a when they are supplied per series.
            Nullable<double>[][] min;
            Nullable<double>[][] max;
            Nullable<double>[][] values;
            bool usemin, usemax;
            int barcolor;
            int barnegcolor;
            int periodcolor, periodnegcolor;
            int periodlength;
            int startcolor;
            int endcolor;
            int mincolor;
            int maxcolor;
            int refvaluecolor;
            bool useavgref;
            double[] refvals;
            int columnWidth;


            // Every failure inside the body, including exceptions from the LINQ Min/Max calls on
            // empty sequences, is turned into a formula result by the catch clause rather than
            // propagating to Excel.
            try
            {
                ExcelReference caller;
                string workbookName;
                string formula;

                // This overload also returns the caller's formula text, which is needed later to
                // read the output argument as written rather than as a value.
                GetCallerInfo(out caller, out workbookName, out worksheetname, out formula);

                book = GetWorkbook(workbookName);
                if (book == null)
                {
                    // With no Workbook model for the caller's book there is nothing to queue
                    // insertions on, so the result is left to HandleBookIsUnknown along with the
                    // caller's column and row.
                    return HandleBookIsUnknown(workbookName, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                // This is a volatile function because it updates the local cell is data set, therefore don't return if 
                // we were the cause of the recalculation
                if (!book.InCellChartFormulae.InsertionsExecuting && !book.InCellChartFormulae.CalculateCausedByInsertions)
                {
                    object[,] data;
                    // A data argument that cannot be turned into a 2-D array makes the formula
                    // return "#Err!" before any option is parsed or anything is queued.
                    if (!TryGetDataArray(oData, out data))
                    {
                        return "#Err!";
                    }

                    // Each omitted colour argument defaults to -1 before it goes through
                    // GetColorInt. The ref line colour result is later compared with -1 to decide
                    // whether a reference line was asked for.
                    barcolor = GetColorInt(GetOptionalIntParameter(oBarColor, -1));
                    barnegcolor = GetColorInt(GetOptionalIntParameter(oBarNegColor, -1));
                    periodcolor = GetColorInt(GetOptionalIntParameter(oPeriodColor, -1));
                    periodnegcolor = GetColorInt(GetOptionalIntParameter(oPeriodNegColor, -1));
                    // The period length is not passed through GetColorInt, so it stays a plain
                    // count, with -1 when the argument is omitted.
                    periodlength = GetOptionalIntParameter(oPeriodLength, -1);
                    startcolor = GetColorInt(GetOptionalIntParameter(oStartColor, -1));
                    endcolor = GetColorInt(GetOptionalIntParameter(oEndColor, -1));
                    mincolor = GetColorInt(GetOptionalIntParameter(oMinColor, -1));
                    maxcolor = GetColorInt(GetOptionalIntParameter(oMaxColor, -1));

                    refvaluecolor = GetColorInt(GetOptionalIntParameter(oRefValueColor, -1));

                    // Only ChartUseCommonScale.Rows is acted on below; any other value, including
                    // the default -1, leaves the per-series min and max as parsed.
                    int iCommonScale = GetOptionalIntParameter(oCommonScale, -1);

                    string label = GetOptionalStringParameter(oLabel, null);

                    // The column width defaults to 1 when the argument is omitted.
                    columnWidth = GetOptionalIntParameter(oColumnWidth, 1);


                    // A null result means no minimum was supplied, so usemin follows directly from
                    // the parse. The same rule applies to max just below.
                    min = GetNullableDoubles(InRows, oMin);
                    usemin = min != null;

                    max = GetNullableDoubles(InRows, oMax);
                    usemax = max != null;

                    useavgref = false;
                    refvals = null;

                    // Reference values are parsed only when a reference colour was given.
                    // Otherwise useavgref stays false and refvals stays null, whatever oRefValues
                    // holds.
                    if (refvaluecolor != -1)
                    {
                        // Text takes precedence over numbers. Any string argument takes the first
                        // branch, and a string that does not start with "@AVG" or "average" leaves
                        // both useavgref and refvals unset.
                        string refValuesText = oRefValues as string;
                        double[][] refValueArrays = GetDoubles(InRows, oRefValues);

                        if (refValuesText != null)
                        {
                            // The match is case-insensitive under the current culture and only
                            // checks the prefix, so "Average of sales" also turns on the average
                            // line.
                            if (refValuesText.StartsWith("@AVG", StringComparison.CurrentCultureIgnoreCase) ||
                                refValuesText.StartsWith("average", StringComparison.CurrentCultureIgnoreCase))
                            {
                                useavgref = true;
                            }
                        }
                        else if (refValueArrays != null)
                        {
                            // Only the first series of the reference array is kept; an empty outer
                            // array gives null, which means no fixed reference values.
                            refvals = refValueArrays.Length == 0 ? null : refValueArrays[0];
                        }
                    }

                    // Values are split into series according to InRows, the same orientation used
                    // for min and max so that index a lines up across all three.
                    values = GetNullableDoubles(InRows, data);

                    // The common scale replaces any per-series bounds with one overall minimum and
                    // maximum across all series. For example, values {{3,null},{-2,5}} give a
                    // minimum of -2 and a maximum of 5.
                    if (iCommonScale == (int)ChartUseCommonScale.Rows)
                    {
                        // Null cells map to double.MaxValue for the minimum and Double.MinValue
                        // for the maximum, so they can never win. If every cell is null, the
                        // sentinels survive and usemin and usemax become false below.
                        double overallmin = values.Min(vals => vals.Min(val => val != null ? val.Value : double.MaxValue));
                        double overallmax = values.Max(vals => vals.Max(val => val != null ? val.Value : Double.MinValue));
                        usemin = overallmin != double.MaxValue;
                        usemax = overallmax != Double.MinValue;
                        // The overall bounds are stored in the same jagged shape the closure
                        // reads, so the closure can take min[0][0] and max[0][0] as the chart
                        // scale.
                        if (usemin) { min = CreateNullableDoubleArray(overallmin); }
                        if (usemax) { max = CreateNullableDoubleArray(overallmax); }
                    }


                    // Takes argument index 1 from the caller's formula text, which is the Output
                    // argument position, so the target address is kept as text and resolved later
                    // inside the closure. An empty result means the argument could not be found.
                    output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);
                    if (String.IsNullOrEmpty(output))
                    {
                        return "#Err!";
                    }

                    // The closure runs later, when the workbook executes its pending insertions.
                    // It captures book, output, values, the bounds and every colour, so nothing
                    // here may be reused or changed after this point. Storing it under the
                    // caller's key means a later calculation of the same cell writes to the same
                    // entry.
                    book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, caller, true)] =
                    (() =>
                    {
                        // Get the worksheet and address
                        Worksheet outputsheet;
                        Drawing.Point pt;
                        // The address is resolved only when the closure runs; if it no longer
                        // resolves, the insertion silently does nothing and the cell keeps the
                        // label returned earlier.
                        if (!GetAddressInfo(book, output, worksheetname, out outputsheet, out pt)) { return; }

                        MicroColumnArguments args = new MicroColumnArguments();

                        // The point's X is the column and Y is the row. With InRows 0 each series
                        // moves one column right, otherwise one row down. For example, from (3,5)
                        // three series with InRows 0 land at (3,5), (4,5) and (5,5).
                        int di = InRows == 0 ? 1 : 0;
                        int dj = InRows != 0 ? 1 : 0;

                        for (int a = 0; a < values.Length; a++)
                        {
                            // Series a uses the first value of its own min row when one exists. A
                            // missing row, or no min at all, gives null, so that series falls back
                            // to whatever AddMicroColumn does without a bound.
                            Nullable<double> minval = min != null && min.Length > a ? min[a][0] : (default(Nullable<double>));
                            Nullable<double> maxval = max != null && max.Length > a ? max[a][0] : (default(Nullable<double>));

                            args.Add(new MicroColumnArgument(pt, values[a], minval, maxval, null));

                            pt = new Drawing.Point(pt.X + di, pt.Y + dj);
                        }

                        // The chart-wide scale is the first bound value, with 0 when the bound is
                        // unused, missing or null. AddMicroColumn still receives usemin and
                        // usemax, so a 0 here only matters when those flags are true.
                        double scaleMin = usemin && min != null && min.Length > 0 && min[0].Length > 0 ? min[0][0] ?? 0f : 0f;
                        double scaleMax = usemax && max != null && max.Length > 0 && max[0].Length > 0 ? max[0][0] ?? 0f : 0f;

                        // Add our chart
                        outputsheet.AddMicroColumn(null, args, barcolor, barnegcolor, periodcolor, periodnegcolor, periodlength,
                            startcolor, endcolor, mincolor, maxcolor, refvaluecolor, useavgref, refvals, usemin, scaleMin, usemax, scaleMax, columnWidth);

                    });

                    // The formula result is only a placeholder text; the chart itself appears when
                    // the queued insertion runs.
                    return label == null ? "InCell Chart" : label;
                }


                // When the calculation was triggered by the insertions, the cell's existing value
                // is returned, so the displayed text stays as it was and nothing is queued again.
                return caller.GetValue();
            }
            catch (Exception e) { OnFunctionException(e); return FormulaExceptionThrown(e); }
        }

        /// <summary>
        /// Registers a single-cell column function that renders the data as text in the calling
        /// cell itself, with optional minimum and maximum; there is no output or orientation
        /// argument.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts a monochrome columns in the cell.")]
        public static object XL3SparkColumnsM(
            [ExcelArgument(Name = "Data", Description = "Data to chart")]          object oData,
            [ExcelArgument(Name = "Minimum", Description = "Minimum")]            [Optional] object oMin,
            [ExcelArgument(Name = "Maximum", Description = "Maximum")]            [Optional] object oMax)
        {
            try
            {
                ExcelReference caller;
                string workbookName;
                string worksheetName;

                // This overload omits the formula text, because nothing here is read from the
                // formula.
                GetCallerInfo(out caller, out workbookName, out worksheetName);

                Workbook book = GetWorkbook(workbookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(workbookName, worksheetName, caller.ColumnFirst, caller.RowFirst);
                }

                // The caller cell becomes the point (column, row), both the cell whose font is
                // changed later and the key for the pending insertion.
                Drawing.Point pt = new Drawing.Point(caller.ColumnFirst, caller.RowFirst);

                // Unlike the _Core methods, no InsertionsExecuting or CalculateCausedByInsertions
                // check is made, so the text is regenerated on every calculation.
                return XL3SparkColumnsMImpl(book, worksheetName, pt, oData, oMin, oMax);
            }
            catch (Exception e) { OnFunctionException(e); return FormulaExceptionThrown(e); }
        }


        /// <summary>
        /// Renders the first data series as text through InCellChartRenderer.GenerateColumns and
        /// returns that text as the cell value. It also queues a closure that sets the cell's font
        /// to the renderer's font name. Bad data gives "#Err!", and data with no series gives an
        /// empty string.
        /// </summary>
        public static string XL3SparkColumnsMImpl(Workbook book, string worksheetname, Drawing.Point pt, object oData, object oMin, object oMax)
        {

            string fontName;

            object[,] data;
            if (!TryGetDataArray(oData, out data))
            {
                return "#Err!";
            }

            // NaN marks an omitted bound here instead of a null array. Any real number, including
            // 0, counts as supplied.
            double min = GetOptionalDoubleParameter(oMin, double.NaN);
            bool usemin = !Double.IsNaN(min);

            double max = GetOptionalDoubleParameter(oMax, double.NaN);
            bool usemax = !Double.IsNaN(max);

            // The NaN sentinel is turned into a null Nullable<double> so the renderer receives "no
            // bound" rather than NaN.
            Nullable<double> nullableMin = usemin ? new Nullable<double>(min) : default(Nullable<double>);
            Nullable<double> nullableMax = usemax ? new Nullable<double>(max) : default(Nullable<double>);

            // Orientation is worked out from the shape of the data by IsDataInRows, not passed in
            // as in the other functions.
            Nullable<double>[][] values = GetNullableDoubles(IsDataInRows(data), data);

            // Only values[0] is rendered, so for data holding several series every series after
            // the first is ignored.
            if (values.Length > 0)
            {


                // All bar, period and streak options are passed as -1, and the reference line as
                // InCellRefLineType.None; only the data, the nullable min and max and the final
                // argument 1 affect the output.
                InCellFormatterCollection coll = InCellChartRenderer.GenerateColumns(values[0],
                   // Bar Chart Args (Not used here)
                   -1,
                   -1,

                   // Period Chart Args
                   -1,
                   -1,
                   -1,

                   // Streak Chart Args
                   -1,
                   -1,
                   -1, -1,
                   -1,
                   nullableMin,
                   nullableMax,


                   InCellRefLineType.None, null, 1);

                // The font name is copied out of the collection now so the closure captures a
                // plain string rather than the whole collection.
                fontName = coll.FontName;


                // Unlike the other insertions, this key is built with false as its last argument,
                // and the closure only changes the caller cell's FontFamily, looking up the sheet
                // by name when it runs.
                book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, false)] =
                    (() =>
                    {
                      ((WorksheetCollection)book.Worksheets)[worksheetname].Cells[pt].FontFamily = fontName;
                    });

                // The rendered text is the formula's result; it is expected to be shown in the
                // font set by the queued insertion.
                return coll.Value;
            }
            // An empty string is returned when the data holds no series, and nothing is queued.
            return "";
        }
        /// <summary>
        /// Registers the dot plot function and passes "XL3SPARKDOTPLOT" as the name, which must
        /// match the formula text for the output argument to be found.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts colored dot plots in cells.")]
        public static object XL3SparkDotPlot(
            [ExcelArgument(Name = "Data", Description = "Data to chart")]                              object oData,
            [ExcelArgument(Name = "Output", Description = "Chart Location")]                            object oOutput,
            [ExcelArgument(Name = "InRows", Description = "Data Orientation")]                          int InRows,
            [ExcelArgument(Name = "Length", Description = "Length")]                                    [Optional] object oLength,
            [ExcelArgument(Name = "PlotType", Description = "0 = Dot, 1 = Circle")]                       [Optional] object oPlotType,
            [ExcelArgument(Name = "StackType", Description = "0 = none, 1 = Y Pos, 2 = Colour")]      [Optional] object oStacktype,
            [ExcelArgument(Name = "StackValueType", Description = "0 = Count, 1 = Data Pos, 2 = Jitter")][Optional] object oStackValueType,
            [ExcelArgument(Name = "StackData", Description = "Data values to stack by")]                [Optional] object oStackValue,
            [ExcelArgument(Name = "Colour1", Description = "Colour1")]                                  [Optional] object oColor1,
            [ExcelArgument(Name = "Colour2", Description = "Colour2")]                                  [Optional] object oColor2,
            [ExcelArgument(Name = "Colour3", Description = "Colour3")]                                  [Optional] object oColor3,
            [ExcelArgument(Name = "Colour4", Description = "Colour4")]                                  [Optional] object oColor4,
            [ExcelArgument(Name = "Colour5", Description = "Colour5")]                                  [Optional] object oColor5,
            [ExcelArgument(Name = "Colour6", Description = "Colour6")]                                  [Optional] object oColor6,
            [ExcelArgument(Name = "Colour7", Description = "Colour7")]                                  [Optional] object oColor7,
            [ExcelArgument(Name = "Colour8", Description = "Colour8")]                                  [Optional] object oColor8,
            [ExcelArgument(Name = "Minimum", Description = "Minimum")]                                  [Optional] object oMin,
            [ExcelArgument(Name = "Maximum", Description = "Maximum")]                                  [Optional] object oMax,
            [ExcelArgument(Name = "YMinimum", Description = "Y value minimum")]                         [Optional] object oYMin,
            [ExcelArgument(Name = "YMaximum", Description = "y value maximum")]                         [Optional] object oYMax,
            [ExcelArgument(Name = "AxisType", Description = "Axis Type")]                               [Optional] object oAxisType,
            [ExcelArgument(Name = "Units", Description = "Units")]                                      [Optional] object oUnits,
            [ExcelArgument(Name = "TickMarks", Description = "Tick Marks")]                             [Optional] object oTickMarks,
            [ExcelArgument(Name = "TickMarkLabel", Description = "Tick Mark Label")]                    [Optional] object oTickMarkLabel,
            [ExcelArgument(Name = "Label", Description = "oLabel")]                                     [Optional] object oLabel)
        {
            // The arguments are forwarded in declaration order. Because they are all object, a
            // reordering here would still compile but would mix up options.
            return XL3SparkDotPlot_Core("XL3SPARKDOTPLOT", oData, oOutput, InRows, oLength, oPlotType, oStacktype,
                oStackValueType, oStackValue, oColor1, oColor2, oColor3, oColor4, oColor5, oColor6, oColor7, oColor8,
                oMin, oMax, oYMin, oYMax, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel);
        }


        /// <summary>
        /// Resolves the caller and workbook, applies the insertion guard, and turns the output
        /// argument from the formula text into a worksheet and point. It then hands everything to
        /// XL3SparkDotImpl. Unlike the column chart, the output address is resolved now, so a bad
        /// address gives "#Err!" at once instead of a silent no-op later.
        /// </summary>
        private static object XL3SparkDotPlot_Core(string functionName,
            // Spark Chart Args
            object oData,               // The data to chart
            object oOutput,             // The chart location
            int InRows,                 // Data orientation

            // Dot properties args 
            object oLength,             // The length of dot plot
            object oPlotType,           // 0 = Dot, 1 = Circle
            object oStacktype,          // Type of stacking
            object oStackValueType,     // The value used y position when doing stacks
            object oStackValue,         // The data values to use for each group
            // Colours
            object oColor1,
            object oColor2,
            object oColor3,
            object oColor4,
            object oColor5,
            object oColor6,
            object oColor7,
            object oColor8,


            // Min/Max Scale Args
            object oMin,
            object oMax,
            object oYMin,
            object oYMax,

            // Axis args
            object oAxisType,
            object oUnits,
            object oTickMarks,
            object oTickMarkLabel,
            object oLabel)              // Label to display in formula results if chart is not displayed
        {

            try
            {
                ExcelReference caller;
                string workbookName;
                string worksheetname;
                string formula;


                GetCallerInfo(out caller, out workbookName, out worksheetname, out formula);

                Workbook book = GetWorkbook(workbookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(workbookName, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                // This is a volatile function because it updates the local cell is data set, therefore don't return if 
                // we were the cause of the recalculation
                if (!book.InCellChartFormulae.InsertionsExecuting && !book.InCellChartFormulae.CalculateCausedByInsertions)
                {
                    // pt is the caller cell, used for the insertion key and the axis; outputpt,
                    // resolved below, is where the dots are drawn.
                    Drawing.Point pt = new Drawing.Point(caller.ColumnFirst, caller.RowFirst);

                    string output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);
                    if (String.IsNullOrEmpty(output))
                    {
                        return "#Err!";
                    }

                    Worksheet outputsheet;
                    Drawing.Point outputpt;
                    // If the parsed address names no usable worksheet or cell, the formula returns
                    // "#Err!" and nothing is queued.
                    if (!GetAddressInfo(book, output, worksheetname, out outputsheet, out outputpt)) { return "#Err!"; }



                    // The Impl signature places oAxisType before oMin and the call follows that
                    // order, so the two argument lists are not in the same order.
                    return XL3SparkDotImpl(book, worksheetname, pt, outputsheet, outputpt, oData, InRows, oLength, oPlotType, oStacktype,
                        oStackValueType, oStackValue, oColor1, oColor2, oColor3, oColor4, oColor5, oColor6, oColor7, oColor8, oAxisType, oMin, oMax, oYMin, oYMax, oUnits,
                        oTickMarks, oTickMarkLabel, oLabel);
                }

                // This is the same path as the column chart: when the insertions triggered the
                // calculation, the cell keeps its current value.
                return caller.GetValue();
            }
            catch (Exception e) { OnFunctionException(e); return FormulaExceptionThrown(e); }
        }

        /// <summary>
        /// Parses the dot plot options, derives the X and Y ranges from the data when they are not
        /// given, and optionally builds an axis. It queues a closure that adds one MicroDotArgument
        /// per series, starting at outputpt. The result is the axis text when an axis was made,
        /// otherwise the label or "InCell Chart".
        /// </summary>
        public static string XL3SparkDotImpl(Workbook book, string worksheetname, Drawing.Point pt, Worksheet outputsheet, Drawing.Point outputpt, object oData,
            int InRows,                 // Data orientation

            // Dot properties args 
            object oLength,             // The length of dot plot
            object oPlotType,           // 0 = Dot, 1 = Circle
            object oStackType,          // Type of stacking
            object oStackeValuetype,    // The value used y position when doing stacks
            object oStackValue,         // The data values to use for each group
            // Colours
            object oColor1,
            object oColor2,
            object oColor3,
            object oColor4,
            object oColor5,
            object oColor6,
            object oColor7,
            object oColor8,

            object oAxisType,
            // Min/Max Scale Args
            object oMin,
            object oMax,
            object oYMin,
            object oYMax,
            // Axis args
            object oUnits,
            object oTickMarks,
            object oTickMarkLabel,
            object oLabel)              // Label to display in formula results if chart is not displayed
        {
            // Only the main data is required; failing to read it returns "#Err!" before any option
            // is parsed.
            object[,] data;
            if (!TryGetDataArray(oData, out data))
            {
                return "#Err!";
            }

            // Dot Properties

            int length = GetOptionalIntParameter(oLength, 10);
            // Plot, stack and stack value types default to the Dot, None and Count enum members
            // when omitted.
            int plotType = GetOptionalIntParameter(oPlotType, (int)InCellDotType.Dot);
            int stackType = GetOptionalIntParameter(oStackType, (int)InCellDotStackType.None);
            int stackValueType = GetOptionalIntParameter(oStackeValuetype, (int)InCellDotStackValueType.Count);

            object[,] stackdata;
            // StackData is optional, so the success flag is not checked; the later null check on
            // stackdata decides whether stack values are built.
            TryGetDataArray(oStackValue, out stackdata);
            int color1 = GetColorInt(GetOptionalIntParameter(oColor1, -1));
            int color2 = GetColorInt(GetOptionalIntParameter(oColor2, -1));
            int color3 = GetColorInt(GetOptionalIntParameter(oColor3, -1));
            int color4 = GetColorInt(GetOptionalIntParameter(oColor4, -1));
            int color5 = GetColorInt(GetOptionalIntParameter(oColor5, -1));
            int color6 = GetColorInt(GetOptionalIntParameter(oColor6, -1));
            int color7 = GetColorInt(GetOptionalIntParameter(oColor7, -1));
            int color8 = GetColorInt(GetOptionalIntParameter(oColor8, -1));

            // All range defaults are 0 here, but the minimum and maximum are recomputed below
            // whenever they were not passed, so these zeros only survive for ymin and ymax when no
            // stack data exists.
            int axisType = GetOptionalIntParameter(oAxisType, 0);
            double min = GetOptionalDoubleParameter(oMin, 0);
            double max = GetOptionalDoubleParameter(oMax, 0);
            double ymin = GetOptionalDoubleParameter(oYMin, 0);
            double ymax = GetOptionalDoubleParameter(oYMax, 0);
            // Units are not supported, RIP
            GetOptionalIntParameter(oUnits, 0);
            // The tick mark count defaults to 0 and the tick label format to "0.0"; both are
            // passed only to CreateAxis.
            int tickMarks = GetOptionalIntParameter(oTickMarks, 0);
            string tickMarkLabel = GetOptionalStringParameter(oTickMarkLabel, "0.0");

            string label = GetOptionalStringParameter(oLabel, null);


            // Stack values are split by the same InRows orientation so their series line up with
            // the data series.
            Nullable<double>[][] values = GetNullableDoubles(InRows, data);


            Nullable<double>[][] stackvalues = null;
            if (stackdata != null)
            {
                stackvalues = GetNullableDoubles(InRows, stackdata);

            }


            // Here usemin and usemax mean "compute from the data", which is true when the argument
            // was not passed.
            bool usemin = WasArgumentPassed(oMin) == false;
            bool usemax = WasArgumentPassed(oMax) == false;

            if (usemin || usemax)
            {
                // Null cells map to sentinels so they never win. For example, values
                // {{2,null,7},{4}} with no bounds passed give a minimum of 2 and a maximum of 7.
                if (usemin) { min = values.Min(vals => vals.Min(val => val != null ? val.Value : double.MaxValue)); }
                if (usemax) { max = values.Max(vals => vals.Max(val => val != null ? val.Value : double.MinValue)); }
            }

            // A zero-width range is replaced by 0 to 1. For example, a single value 5 with no
            // bounds gives min = max = 5, and the range becomes 0..1; the same happens if both
            // bounds are passed as the same number.
            if (max == min)
            {
                min = 0;
                max = 1.0;
            }

            // Get the usermin and max values
            if (!WasArgumentPassed(oYMin) && stackvalues != null)
            {
                // The Y range comes from the stack values, not the main data, and only when
                // YMinimum or YMaximum was omitted; without stack data they keep the parsed value
                // or 0.
                ymin = stackvalues.Min(vals => vals.Min(val => val != null ? val.Value : double.MaxValue));
            }
            if (!WasArgumentPassed(oYMax) && stackvalues != null)
            {
                ymax = stackvalues.Max(vals => vals.Max(val => val != null ? val.Value : double.MinValue));
            }

            string axis = null;
            // An axisType of 0, the default, skips the axis, so the range computed above goes to
            // the plot unchanged.
            if (axisType != 0)
            {
                // CreateAxis will update the min / max values to represent the values we have overriden
                // but the axis will be outside the range of data.
                bool isDay = axisType != 1 && axisType != 2;
                // Types 1 and 2 pass isDay as false and any other nonzero type passes true. The
                // axis is tied to the caller cell pt, not the output cell.
                axis = CreateAxis(book, worksheetname, pt, axisType, length, ref min, ref max, oUnits, isDay, tickMarks, tickMarkLabel, null);
            }

            // Add our chart
            book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, true)] =
           (() =>
           {
               // When the closure runs, each series becomes one MicroDotArgument at the current
               // output point, which then steps one column right for InRows 0 or one row down
               // otherwise.
               MicroDotArguments args = new MicroDotArguments();
               int di = InRows == 0 ? 1 : 0;
               int dj = InRows != 0 ? 1 : 0;
               foreach (Nullable<double>[] vals in values)
               {
                   args.Add(new MicroDotArgument(outputpt, vals));

                   outputpt = new Drawing.Point(outputpt.X + di, outputpt.Y + dj);
               }

               // The whole stackvalues jagged array is passed as-is (it may be null), together
               // with the final min, max, ymin and ymax, including any changes made by CreateAxis.
               outputsheet.AddSparkDotPlot(null, args, length, plotType, stackType, stackValueType, stackvalues, color1, color2, color3, color4, color5,
                   color6, color7, color8, min, max, ymin, ymax);
           });


            // The axis text, when present, replaces the label as the cell's result.
            if (axis == null)
            {
                return label == null ? "InCell Chart" : label;
            }
            else
            {
                // Returning formula here so that it respects the horizontal toggle on the ribbon bar.
                return axis;
            }
        }
        /// <summary>
        /// Registers the box plot function; the arguments are forwarded unchanged, together with
        /// the name "XL3SPARKBOX" used to find the output argument in the formula text.
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts colored box plots in cells.")]
        public static object XL3SparkBox(
            [ExcelArgument(Name = "Data", Description = "Data to chart")]                                   object oData,
            [ExcelArgument(Name = "Output", Description = "Chart Location")]                                 object oOutput,
            [ExcelArgument(Name = "InRows", Description = "Data Orientation")]                               int InRows,
            [ExcelArgument(Name = "Length", Description = "Length")]                                         [Optional] object oLength,
            [ExcelArgument(Name = "WhiskerColour", Description = "Colour of the High and low whiskers")]     [Optional] object oColor1,
            [ExcelArgument(Name = "BarColour", Description = "Colour of bar leading to box")]                [Optional] object oColor2,
            [ExcelArgument(Name = "BoxColour", Description = "Box background colour")]                       [Optional] object oColor3,
            [ExcelArgument(Name = "MedianColour", Description = "Median band colour")]                       [Optional] object oColor4,
            [ExcelArgument(Name = "BorderColour", Description = "Box border colour")]                        [Optional] object oColor5,
            [ExcelArgument(Name = "MeanColour", Description = "Mean dot colour")]                            [Optional] object oColor6,
            [ExcelArgument(Name = "UpperBoxColour", Description = "Box background colour for upper quartile")][Optional] object oColor7,
            [ExcelArgument(Name = "Percentiles", Description = "Percentile Ranges")]                         [Optional] object oPercentiles,
            [ExcelArgument(Name = "Minimum", Description = "Minimum")]                                       [Optional] object oMin,
            [ExcelArgument(Name = "Maximum", Description = "Maximum")]                                       [Optional] object oMax,
            [ExcelArgument(Name = "AxisType", Description = "Axis Type")]                                    [Optional] object oAxisType,
            [ExcelArgument(Name = "Units", Description = "Units")]                                           [Optional] object oUnits,
            [ExcelArgument(Name = "TickMarks", Description = "Tick Marks")]                                  [Optional] object oTickMarks,
            [ExcelArgument(Name = "TickMarkLabel", Description = "Tick Mark Label")]                         [Optional] object oTickMarkLabel,
            [ExcelArgument(Name = "Label", Description = "Label")]                                           [Optional] object oLabel,
            [ExcelArgument(Name = "WhiskerType", Description = "Calculation to use for whisker")]            [Optional] object oWhiskerType,
            [ExcelArgument(Name = "DotType", Description = "Calculation to use for dot")]                    [Optional] object oDotType,
            [ExcelArgument(Name = "AdditionalVals1", Description = "Extra values to plot")]                  [Optional] object oVals1,
            [ExcelArgument(Name = "Val1Color", Description = "Colour of AdditionalVals1")]                   [Optional] object oColorVals1,
            [ExcelArgument(Name = "AdditionalVals2", Description = "Extra values to plot")]                  [Optional] object oVals2,
            [ExcelArgument(Name = "Val2Color", Description = "Colour of AdditionalVals2")]                   [Optional] object oColorVals2,
            [ExcelArgument(Name = "Val1Type", Description = "Plot type for AdditionalVals1")]                [Optional] object oVal1Type,
            [ExcelArgument(Name = "Val2Type", Description = "Plot type for AdditionalVals2")]                [Optional] object oVal2Type)              
        {
            // As with the dot plot, all arguments are object, so their order must match
            // XL3SparkBox_Core's parameter list exactly.
            return XL3SparkBox_Core("XL3SPARKBOX", oData, oOutput, InRows, oLength, oColor1, oColor2, oColor3, oColor4, oColor5,
                oColor6, oColor7, oPercentiles, oMin, oMax, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel, oWhiskerType, oDotType, oVals1,
                oColorVals1, oVals2, oColorVals2, oVal1Type, oVal2Type);
        }

        /// <summary>
        /// Follows the same guard and address resolution as the dot plot, then delegates to
        /// XL3SparkBoxImpl. A missing workbook, an empty output argument or an unresolved address
        /// each end early, with HandleBookIsUnknown or "#Err!".
        /// </summary>
        private static object XL3SparkBox_Core(string functionName,
            // Spark Chart Args
            object oData,               // The data to chart
            object oOutput,             // The chart location
            int InRows,                 // Data orientation

            // Box properties args 
            object oLength,             // The length of box plot

            // Colours
            object oColor1,
            object oColor2,
            object oColor3,
            object oColor4,
            object oColor5,
            object oColor6,
            object oColor7,

            // Percentiles
            object oPercentiles,

            // Min/Max Scale Args
            object oMin,
            object oMax,

            // Axis args
            object oAxisType,
            object oUnits,
            object oTickMarks,
            object oTickMarkLabel,
            object oLabel,              // Label to display in formula results if chart is not displayed

            // Extra args
            object oWhiskerType,
            object oDotType,
            object oVals1,
            object oColorVals1,
            object oVals2,
            object oColorVals2,
            object oVal1Type,
            object oVal2Type)
        {

            try
            {
                ExcelReference caller;
                string workbookName;
                string worksheetname;
                string formula;


                // The formula text is needed so the Output argument can be read as written.
                GetCallerInfo(out caller, out workbookName, out worksheetname, out formula);

                Workbook book = GetWorkbook(workbookName);
                if (book == null)
                {
                    return HandleBookIsUnknown(workbookName, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                // This is a volatile function because it updates the local cell is data set, therefore don't return if 
                // we were the cause of the recalculation
                if (!book.InCellChartFormulae.InsertionsExecuting && !book.InCellChartFormulae.CalculateCausedByInsertions)
                {
                    // The caller cell is passed on separately from the output point, matching the
                    // dot plot path where it serves as the insertion key and axis position.
                    Drawing.Point pt = new Drawing.Point(caller.ColumnFirst, caller.RowFirst);

                    // The output address comes from argument index 1 of the formula text; an empty
                    // result returns "#Err!".
                    string output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);
                    if (String.IsNullOrEmpty(output))
                    {
                        return "#Err!";
                    }

                    Worksheet outputsheet;
                    Drawing.Point outputpt;
                    // Resolving the address now means a bad Output argument is reported in the
                    // cell rather than being skipped when insertions run.
                    if (!GetAddressInfo(book, output, worksheetname, out outputsheet, out outputpt)) { return "#Err!"; }

                    // The literal -1 fills the slot after oColor7 in XL3SparkBoxImpl's argument
                    // list, for which this function has no argument. oAxisType comes before oMin
                    // and oMax in the call, as in the dot plot.
                    return XL3SparkBoxImpl(book, worksheetname, pt, outputsheet, outputpt, oData, InRows, oLength, oColor1, oColor2, oColor3,
                        oColor4, oColor5, oColor6, oColor7, -1, oPercentiles, oAxisType, oMin, oMax, oUnits,
                        oTickMarks, oTickMarkLabel, oLabel, oWhiskerType, oDotType, oVals1,
                        oColorVals1, oVals2, oColorVals2, oVal1Type, oVal2Type);
                }

                // When the calculation came from the insertions, the existing cell value is
                // returned and nothing new is queued.
                return caller.GetValue();
            }
            catch (Exception e) { OnFunctionException(e); return FormulaExceptionThrown(e); }
        }
    }
}
