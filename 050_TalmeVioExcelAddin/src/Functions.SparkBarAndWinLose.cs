using System;
using System.Runtime.InteropServices;

using TalmeVio.Model;

using ExcelDna.Integration;

namespace TalmeVio.Excel.Addin {
	public static partial class Functions {

        /// <summary>
        ///     Actual implemtation of sparkbox.
        /// </summary>
        public static string XL3SparkBoxImpl(TalmeVio.Excel.Model.Workbook book, string worksheetname, System.Drawing.Point pt,
            TalmeVio.Model.Worksheet outputsheet, System.Drawing.Point outputpt,
            object oData, int InRows, object oLength, object oColor1, object oColor2, object oColor3, object oColor4, object oColor5, object oColor6, object oColor7, object oColor8, object oPercentiles,
            object oAxisType, object oMin, object oMax, object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object oWhiskerType, object oDotType, object oVals1, object oColorVals1,
            object oVals2, object oColorVals2, object oVal1Type, object oVal2Type) {

            // A range that cannot be read as an array stops the function here with "#Err!", before
            // any option is parsed or any drawing is queued.
            object[,] data;
            if (!TryGetDataArray(oData, out data, false, false))
                return "#Err!";
            var length = GetOptionalIntParameter(oLength, 10);

            var color1 = GetColorInt(GetOptionalIntParameter(oColor1, -1));
            var color2 = GetColorInt(GetOptionalIntParameter(oColor2, -1));
            var color3 = GetColorInt(GetOptionalIntParameter(oColor3, -1));
            var color4 = GetColorInt(GetOptionalIntParameter(oColor4, -1));
            var color5 = GetColorInt(GetOptionalIntParameter(oColor5, -1));
            var color6 = GetColorInt(GetOptionalIntParameter(oColor6, -1));
            var color7 = GetColorInt(GetOptionalIntParameter(oColor7, -1));
            var color8 = GetColorInt(GetOptionalIntParameter(oColor8, -1));
            var percentiles = GetQualititiveRanges(InRows, oPercentiles, new double[] { 0, 25, 50, 75, 100 });
            var axisType = GetOptionalIntParameter(oAxisType, (int)InCellAxisLabelStyle.None);
            var min = GetOptionalDoubleParameter(oMin, 0d);
            var max = GetOptionalDoubleParameter(oMax, 0d);
            GetOptionalIntParameter(oUnits, 0);
            var tickMarks = GetOptionalIntParameter(oTickMarks, 0);
            var tickMarkLabel = GetOptionalStringParameter(oTickMarkLabel, "");
            var makeItemLabel = GetOptionalStringParameter(oLabel, null);
            var values = GetNullableDoubles(InRows, data);
            // The limits are taken from the data only for the bounds the caller left out. A bound
            // that was passed is kept as given, even when the data falls outside it.
            var doMin = !WasArgumentPassed(oMin);
            var doMax = !WasArgumentPassed(oMax);
            double minimum;
            double maximum;
            GetMinMax(values, out minimum, out maximum);
            if (doMin)
                min = minimum;
            if (doMax)
                max = maximum;
            // Equal bounds would give a zero-width scale. This happens with a single value, with
            // identical values, or with both bounds passed the same. The range is then replaced by
            // 0 to 1.
            if (min == max) { min = 0; max = 1; }


            int colorVals1 = GetColorInt(GetOptionalIntParameter(oColorVals1, -1));
            int colorVals2 = GetColorInt(GetOptionalIntParameter(oColorVals2, -1));
            var vals1 = GetNullableDoubles(InRows, oVals1);
            var vals2 = GetNullableDoubles(InRows, oVals2);
            // Marker types default to 0 when not passed. The integer is cast straight to the enum
            // without a range check.
            InCellBoxMarkerType val1Type = (InCellBoxMarkerType)GetOptionalIntParameter(oVal1Type, 0);
            InCellBoxMarkerType val2Type = (InCellBoxMarkerType)GetOptionalIntParameter(oVal2Type, 0);


            string formulaResult = null;
            // An axis is built only when the axis type is not Hidden. Its text then becomes the
            // cell result in place of the label.
            if (axisType != (int)InCellAxisLabelStyle.None) {
                // Every axis type other than Top and Bottom is treated as laid out in rows.
                var axisInRows = (axisType != (int)InCellAxisLabelStyle.Top && axisType != (int)InCellAxisLabelStyle.Bottom);
                // CreateAxis receives min and max by reference and may change them. The queued
                // drawing reads these variables when it runs, so it uses whatever values
                // CreateAxis left behind.
                formulaResult = CreateAxis(book, worksheetname, pt, axisType, length, ref min, ref max, oUnits, axisInRows, tickMarks, tickMarkLabel, null);
            }


            // Do the actual call for the box chart
            book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, true)] = () => {
                var args = new MicroBoxArguments();
                // With InRows 0 each series moves one column to the right; otherwise it moves one
                // row down. For example, three series starting at (3,5) with InRows 1 land at
                // (3,5), (3,6) and (3,7).
                var colAdjust = InRows == 0 ? 1 : 0;
                var rowAdjust = InRows == 0 ? 0 : 1;

                // Each series gets its own box chart, starting at the output cell and stepping
                // along the orientation.
                foreach (var currentValues in values) {
                    args.Add(new MicroBoxArgument(outputpt, currentValues));
                    outputpt = new System.Drawing.Point(outputpt.X + colAdjust, outputpt.Y + rowAdjust);
                }

                outputsheet.AddMicroBoxChart(null, args, length,
                    color1, color2, color3, color4, color5, color6, color7, color8,
                    percentiles, min, max, InCellBoxValType.Discrete, InCellBoxValType.Indiscreet,
                    vals1, colorVals1, vals2, colorVals2, val1Type, val2Type);
            };



            // When an axis was created its text is returned; otherwise the label, or "InCell
            // Chart" when no label was given.
            if (formulaResult != null) {
                return formulaResult;
            }
            else {
                return makeItemLabel ?? "InCell Chart";
            }

            }


        /// <summary> 
        /// <para>Inserts a horizontal bar chart into a cell.</para>
        ///  <para>This function is available in all DorriliaXL editions.</para>
        /// </summary>
        /// <param name="oData">A range containing sorted values to chart in the sparkline.</param>
        /// <param name="InRows">Specify how values are arranged. Choose from: 1 = by rows; 0 = by columns.</param>
        /// <param name="oLongestBarLength">The maximum length of the bar when it is charted. The default value is 10 characters.</param>
        /// <param name="oOutput">The cell in which to place the chart: For example, `Sheet3!A1`.</param>
        /// <param name="oColor1">Color 1 for bars: Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor2">Color 2 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor3">Color 3 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor4">Color 4 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor5">Color 5 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor6">Color 6 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor7">Color 7 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oColor8">Color 8 for bars. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oAxisType">The type of axis: Choose 0 for hidden, values >0 for shown. Default is hidden.</param>
        /// <param name="oMin">Axis minimum</param>
        /// <param name="oMax">Axis maximum</param>
        /// <param name="oUnits">The unit of measurement to use when AxisType is set to 0, not included in chart, or >0. Choose from: Numbers, U.S. Dollars, Thousands, Millions, Billions, or Trillions. The defaultResult is Numbers.</param>
        /// <param name="oTickMarks">The tick marks, used when AxisType is set to 0, not included in chart, or >0.</param>
        /// <param name="oTickMarkLabel">Label alignment, used when AxisType is set to 0, not included in chart, or >0.</param>
        /// <param name="oLabel">A label for the chart embedded in the workbook</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts colored bars in cells.")]
        public static object XL3SparkBar([ExcelArgument(Name = "Data", Description = "Data to chart")]object oData,
            [ExcelArgument(Name = "Output", Description = "Chart Location")]object oOutput,
            [ExcelArgument(Name = "InRows", Description = "Data Orientation")]int InRows,
            [Optional, ExcelArgument(Name = "LongestBarLength", Description = "Longest Bar Length")]object oLongestBarLength,
            [Optional, ExcelArgument(Name = "Color1", Description = "Color 1")]object oColor1,
            [Optional, ExcelArgument(Name = "Color2", Description = "Color 2")]object oColor2,
            [Optional, ExcelArgument(Name = "Color3", Description = "Color 3")]object oColor3,
            [Optional, ExcelArgument(Name = "Color4", Description = "Color 4")]object oColor4,
            [Optional, ExcelArgument(Name = "Color5", Description = "Color 5")]object oColor5,
            [Optional, ExcelArgument(Name = "Color6", Description = "Color 6")]object oColor6,
            [Optional, ExcelArgument(Name = "Color7", Description = "Color 7")]object oColor7,
            [Optional, ExcelArgument(Name = "Color8", Description = "Color 8")]object oColor8,
            [Optional, ExcelArgument(Name = "IsStacked", Description = "Is Stacked")]object oIsStacked,
            [Optional, ExcelArgument(Name = "ShowZeros", Description = "Show Zeros")]object oShowZeros,
            [Optional, ExcelArgument(Name = "Minimum", Description = "Minimum")]object oMin,
            [Optional, ExcelArgument(Name = "Maximum", Description = "Maximum")]object oMax,
            [Optional, ExcelArgument(Name = "DataLabelAlign", Description = "Data Label Align")]object oDataLabelAlign,
            [Optional, ExcelArgument(Name = "FontName", Description = "Font Name")]object oFontName,
            [Optional, ExcelArgument(Name = "FontSize", Description = "Font Size")]object oFontSize,
            [Optional, ExcelArgument(Name = "FormatString", Description = "Format String")]object oFormatString,
            [Optional, ExcelArgument(Name = "FontStyle", Description = "Font Style")]object oFontStyle,
            [Optional, ExcelArgument(Name = "DataLabelColor", Description = "Data Label Color")]object oDataLabelColor,
            [Optional, ExcelArgument(Name = "AxisType", Description = "Axis Type")]object oAxisType,
            [Optional, ExcelArgument(Name = "Units", Description = "Units")]object oUnits,
            [Optional, ExcelArgument(Name = "TickMarks", Description = "Tick Marks")]object oTickMarks,
            [Optional, ExcelArgument(Name = "TickMarkLabel", Description = "Tick Mark Label")]object oTickMarkLabel,
            [Optional, ExcelArgument(Name = "Label", Description = "Label")]object oLabel,
            [Optional, ExcelArgument(Name = "DataLabelBold", Description = "Data Label Bold")]object dataLabelBold,
            [Optional, ExcelArgument(Name = "InlineAxisType", Description = "Axis type shown in cell")]object inLineAxisType,
            [Optional, ExcelArgument(Name = "ReverseFormatting", Description = "ReverseFormatting")]object reverseFormatting) {
            // The function name is passed in so the core can find this call's own arguments inside
            // the caller's formula text.
            return XL3SparkBar_Core("XL3SPARKBAR", oData, oOutput, InRows, oLongestBarLength, oColor1, oColor2, oColor3, oColor4, oColor5, oColor6, oColor7, oColor8, oIsStacked, oShowZeros, oMin, oMax, oDataLabelAlign, oFontName, oFontSize, oFormatString, oFontStyle, oDataLabelColor, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel, dataLabelBold, inLineAxisType, reverseFormatting);
        }

        private static object XL3SparkBar_Core(string functionName, object oData, object oOutput, int InRows, object oLongestBarLength,
            object oColor1,
            object oColor2,
            object oColor3,
            object oColor4,
            object oColor5,
            object oColor6,
            object oColor7,
            object oColor8,
            object oIsStacked,
            object oShowZeros,
            object oMin,
            object oMax,
            object oDataLabelAlign,
            object oFontName,
            object oFontSize,
            object oFormatString,
            object oFontStyle,
            object oDataLabelColor,
            object oAxisType,
            object oUnits,
            object oTickMarks,
            object oTickMarkLabel,
            object oLabel,
            object dataLabelBold,
            object inLineAxisType,
            object reverseFormatting) {
            try {
                ExcelReference reference;

                string workbookName;
                string worksheetname;
                string formula;
                // The formula text is fetched as well because the output location is read from it,
                // not from the oOutput value.
                GetCallerInfo(out reference, out workbookName, out worksheetname, out formula);
                {
                    var book = GetWorkbook(workbookName);
                    if (book == null) {
                        return HandleBookIsUnknown(workbookName, worksheetname, reference.ColumnFirst, reference.RowFirst);
                    }
                    // While queued drawings are running, or a recalculation was caused by them,
                    // the cell keeps its current value. Nothing is parsed or queued again on that
                    // pass.
                    if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions) {
                        return reference.GetValue();
                    }

                    var pt = new System.Drawing.Point(reference.ColumnFirst, reference.RowFirst);
                    // The argument at index 1 of the caller's formula is read as text to get the
                    // output address. Empty or missing text yields "#Err!".
                    var outputAddress = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);
                    if (String.IsNullOrEmpty(outputAddress)) {
                        return "#Err!";
                    }

                    TalmeVio.Model.Worksheet outputsheet;
                    System.Drawing.Point outputpt;
                    // An address that cannot be resolved to a sheet and point also returns
                    // "#Err!", before any drawing is queued.
                    if (!GetAddressInfo(book, outputAddress, worksheetname, out outputsheet, out outputpt)) {
                        return "#Err!";
                    }

                    return Functions.XL3SparkBarImpl(book, worksheetname, pt, outputsheet, outputpt, oData, InRows, oIsStacked,
                        oLongestBarLength, oColor1, oColor2, oColor3, oColor4, oColor5, oColor6, oColor7, oColor8,
                        oDataLabelAlign, oDataLabelColor, oFormatString, oFontName,
                        oFontSize, oFontStyle, oShowZeros, oAxisType, oMin, oMax, oUnits, oTickMarks, oTickMarkLabel, oLabel, dataLabelBold, inLineAxisType, reverseFormatting);
                }
            }
            catch (System.Exception ex) {
                // Exceptions are reported first and then turned into a cell result, so none
                // escapes to Excel.
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        ///      Actual implementation of sparkbar.
        /// </summary>
        public static string XL3SparkBarImpl(TalmeVio.Excel.Model.Workbook book, string worksheetname, System.Drawing.Point pt,
            TalmeVio.Model.Worksheet outputsheet, System.Drawing.Point outputpt,
            object oData, int InRows, object oIsStacked, object oLongestBarLength, object oColor1, object oColor2, object oColor3, object oColor4, object oColor5, object oColor6, object oColor7, object oColor8, object oDataLabelAlign, object oDataLabelColor, object oFormatString, object oFontName,
            object oFontSize, object oFontStyle,
            object oShowZeros, object oAxisType, object oMin, object oMax, object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object dataLabelBold, object inLineAxisType, object reverseFormatting) {

            object[,] data;
            if (!TryGetDataArray(oData, out data, false, false))
                return "#Err!";
            // Stacking is on only when the argument is exactly 1. Any other value, or no value,
            // gives unstacked bars.
            var isStacked = GetOptionalIntParameter(oIsStacked) == 1;
            var longestBarLength = GetOptionalIntParameter(oLongestBarLength, 10);
            // Each colour slot has its own default index, 17 to 24, when the argument is omitted.
            var color1 = GetColorInt(GetOptionalIntParameter(oColor1, 17));
            var color2 = GetColorInt(GetOptionalIntParameter(oColor2, 18));
            var color3 = GetColorInt(GetOptionalIntParameter(oColor3, 19));
            var color4 = GetColorInt(GetOptionalIntParameter(oColor4, 20));
            var color5 = GetColorInt(GetOptionalIntParameter(oColor5, 21));
            var color6 = GetColorInt(GetOptionalIntParameter(oColor6, 22));
            var color7 = GetColorInt(GetOptionalIntParameter(oColor7, 23));
            var color8 = GetColorInt(GetOptionalIntParameter(oColor8, 24));
            var dataLabelAlign = GetOptionalIntParameter(oDataLabelAlign, 1);
            var dataLabelColor = GetColorInt(GetOptionalIntParameter(oDataLabelColor, 1));
            var formatString = GetOptionalStringParameter(oFormatString, "0.00");
            var fontName = GetOptionalStringParameter(oFontName, "Arial");
            var fontSize = GetOptionalIntParameter(oFontSize, -1);
            // Zeros are shown only for an explicit 1; the default -1 leaves them hidden.
            var showZeros = GetOptionalIntParameter(oShowZeros, -1) == 1;
            var axisType = GetOptionalIntParameter(oAxisType, (int)InCellAxisLabelStyle.None);
            var min = GetOptionalDoubleParameter(oMin, 0d);
            var max = GetOptionalDoubleParameter(oMax, 0d);
            GetOptionalIntParameter(oUnits, 0);
            var tickMarks = GetOptionalIntParameter(oTickMarks, 0);
            var tickMarkLabel = GetOptionalStringParameter(oTickMarkLabel, "0.0");
            var makeItemLabel = GetOptionalStringParameter(oLabel, null);
            // Bold flags may be a range. They are flattened below in the same orientation as the
            // data, so each flag lines up with a series.
            TryGetBoolArray(dataLabelBold, out var dataLabelBolds, false);
            var inlineAxisType = GetOptionalIntParameter(inLineAxisType, (int)InCellInLineAxisType.MaxMin);
            TryGetBoolArray(reverseFormatting, out var reverseFormattings, false);
            
            var values = GetNullableDoubles(InRows, data);
            var cellBolds = SpreadsheetCommon.Convert2DArrayTo1D(dataLabelBolds, InRows != 0);

            // Missing bounds are found from running totals, as for stacked bars. Each series keeps
            // a separate positive and negative sum, and the extreme partial sums become the
            // limits. For example, the values 3, -2, 4 give positive sums 3 then 7 and a negative
            // sum -2, so the range is -2 to 7.
            if (!WasArgumentPassed(oMin) || !WasArgumentPassed(oMax)) {
                // Both limits start at 0, so a computed range always includes zero.
                double newMin = 0;
                double newMax = 0;

                for (var i = 0; i < values.Length; i++) {
                    double positiveTotal = 0;
                    double negativeTotal = 0;
                    for (var j = 0; j < values[i].Length; j++) {
                        // Empty cells add nothing to either total.
                        if (values[i][j] != null) {
                            if (values[i][j] > 0) {
                                positiveTotal = positiveTotal + (double)values[i][j];
                            }
                            else {
                                negativeTotal = negativeTotal + (double)values[i][j];
                            }
                            if (positiveTotal > newMax) {
                                newMax = positiveTotal;
                            }
                            if (negativeTotal < newMin) {
                                newMin = negativeTotal;
                            }

                        }
                    }
                }
                
                // Only a bound that was not passed is overwritten. A given minimum or maximum is
                // kept even if a total exceeds it.
                if (!WasArgumentPassed(oMin)) { min = newMin; }
                if (!WasArgumentPassed(oMax)) { max = newMax; }
            }
            
            // Equal bounds, such as all-empty data giving 0 and 0, are widened to 0 to 1.
            if (min == max) { min = 0; max = 1; }
            var args = new MicroBarArguments();
            // Add the arguments to the Micros
            var colAdjust = InRows == 0 ? 1 : 0;
            var rowAdjust = InRows == 0 ? 0 : 1;
            var reverseFormattingValues = SpreadsheetCommon.Convert2DArrayTo1D(reverseFormattings, InRows != 0);
            var index = 0;
            foreach (var currentValues in values) {
                // A series without a matching reverse flag, because the flag range is shorter or
                // absent, is drawn without reversal.
                var reverseRow = reverseFormattingValues != null && index < reverseFormattingValues.Length && reverseFormattingValues[index];
                args.Add(new MicroBarArgument(outputpt, currentValues, reverseRow));
                outputpt = new System.Drawing.Point(outputpt.X + colAdjust, outputpt.Y + rowAdjust);
                index++;
            }

            // The shared label state is computed before the axis is built, because CreateAxis
            // receives it.
            InCellChartRenderer.CalculateSharedState(args, (InCellBarLabelType)dataLabelAlign, true, formatString, fontName, fontSize, cellBolds, book.CurrentCulture);
            // This reads outputpt after the loop, so it refers to the point after the last series.
            var cell = book.Worksheets[worksheetname].Cells[outputpt];
            args.SharedState.CellFontSize = cell.FontSize;


            string formulaResult = null;
            if (axisType != (int)InCellAxisLabelStyle.None) {
                var axisInRows = (axisType != (int)InCellAxisLabelStyle.Top && axisType != (int)InCellAxisLabelStyle.Bottom);
                formulaResult = CreateAxis(book, worksheetname, pt, axisType, longestBarLength, ref min, ref max, oUnits, axisInRows, tickMarks, tickMarkLabel, args.SharedState);
            }

            // Unlike the box chart, the bar arguments and shared state are built now. Only the
            // call that draws is deferred.
            book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, true)] = () => {
                // min and max are read when the drawing runs, after CreateAxis may have adjusted
                // them.
                outputsheet.AddMicroBarChart(null, args, longestBarLength,
                    color1, color2, color3, color4, color5, color6, color7, color8,
                    dataLabelAlign, dataLabelColor, formatString, fontName, fontSize, isStacked, showZeros, min, max, (InCellInLineAxisType)inlineAxisType);
            };

            if (formulaResult != null) {
                return formulaResult;
            }
            else {
                return makeItemLabel ?? "InCell Chart";
            }
        }


        /// <summary> 
        /// <para>Inserts a monochrome horizontal bar chart in a cell.</para>
        ///  <para>This function is available in all DorriliaXL editions.</para>
        /// </summary>
        /// <param name="oData">A range containing sorted values to chart in the sparkline.</param>
        /// <param name="oMax">Maximum value to base chart length on: All cells in the range are charted relative to this value.</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts a monochrome bar in the cell.")]
        public static object XL3SparkBarM([ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
            [ExcelArgument(Name = "Max", Description = "Max value")] object oMax) {
            try {
                ExcelReference reference;

                string workbookName;
                string worksheetname;
                GetCallerInfo(out reference, out workbookName, out worksheetname);
                {
                    var book = GetWorkbook(workbookName);
                    if (book == null) {
                        return HandleBookIsUnknown(workbookName, worksheetname, reference.ColumnFirst, reference.RowFirst);
                    }
                    var pt = new System.Drawing.Point(reference.ColumnFirst, reference.RowFirst);

                    // The monochrome bar needs no output address, so it skips the formula parsing
                    // and the busy-insertion check used by the full bar.
                    return Functions.XL3SparkBarMImpl(book, worksheetname, pt, oData, oMax);


                }
            }
            catch (System.Exception ex) {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        ///     Actual implemtation of sparkbarm
        /// </summary>
        public static string XL3SparkBarMImpl(TalmeVio.Excel.Model.Workbook book, string worksheetname, System.Drawing.Point pt,
            object oData, object oMax) {
            object[,] data;
            if (!TryGetDataArray(oData, out data, false, false))
                return "#Err!";
            // Orientation is inferred from the shape of the range, not passed by the caller.
            var values = GetNullableDoubles(IsDataInRows(data), data);
            var max = GetOptionalDoubleParameter(oMax);
            // Only the first series is charted; an empty range gives an empty string.
            if (values.Length > 0) {
                // The bar is rendered as text in the calling cell itself. Only the font change is
                // queued.
                var icf = InCellChartRenderer.GenerateBar(values[0], false, 12, new[] { 0 },
                    InCellBarLabelType.None, -1, null, null, -1, false, 0, max, book.CurrentCulture);
                var fontName = icf.FontName;
                // The last argument is false here, while the chart functions pass true. This keeps
                // the font entry separate from a chart entry for the same cell.
                book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, false)] = () => {
                    book.Worksheets[worksheetname].Cells[pt].FontFamily = fontName;
                };
                var barText = icf.Value;
                // The first character of the rendered text is removed when the text is longer than
                // one character. A single character is returned as it is.
                if (barText.Length > 1) {
                    barText = barText.Substring(1);
                }
                return barText;
            }
            else {
                return "";
            }
        }

        /// <summary> 
        /// <para>A function for creating BI-style sparklines. It is accessible when the BI chart type is selected.</para>
        /// <para>Creates highly configurable win/lose in cells.</para>
        ///  <para>This function is available in all DorriliaXL editions.</para>
        /// </summary>
        /// <param name="oData">A range containing sorted values to chart in the sparkline.</param>
        /// <param name="InRows">Specify how values are arranged. Choose from: 1 = by rows; 0 = by columns.</param>
        /// <param name="oWinColor">Win color: Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oLoseColor">Lose color: Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oDrawColor">Draw color: Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported.</param>
        /// <param name="oLabel">A label for the chart embedded in the workbook</param>
        /// <param name="oOutput">The cell in which to place the chart: For example, `Sheet3!A1`.</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts colored win/lose in cells.")]
        public static object XL3SparkWinLose([ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
            [ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
            [ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
            [Optional, ExcelArgument(Name = "WinColor", Description = "Win Color")]object oWinColor,
            [Optional, ExcelArgument(Name = "LoseColor", Description = "Lose Color")]object oLoseColor,
            [Optional, ExcelArgument(Name = "DrawColor", Description = "Draw Color")]object oDrawColor,
            [Optional, ExcelArgument(Name = "Label", Description = "Label")]object oLabel) {
            return XL3SparkWinLose_Core("XL3SPARKWINLOSE", oData, oOutput, InRows, oWinColor, oLoseColor, oDrawColor, oLabel);
        }

        /// <summary>
        /// Here the output address is resolved inside the queued action, not before queuing.
        /// </summary>
        private static object XL3SparkWinLose_Core(string functionName, object oData, object oOutput, int InRows, object oWinColor, object oLoseColor, object oDrawColor, object oLabel) {
            try {
                ExcelReference reference;
                string workbookName;
                string worksheetname;
                string formula;
                GetCallerInfo(out reference, out workbookName, out worksheetname, out formula);
                var book = GetWorkbook(workbookName);
                if (book == null) {
                    return HandleBookIsUnknown(workbookName, worksheetname, reference.ColumnFirst, reference.RowFirst);
                }
                // While insertions are running, or a recalculation was caused by them, the
                // existing value is returned without queuing again.
                if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions) {
                    return reference.GetValue();
                }

                object[,] data;
                if (!TryGetDataArray(oData, out data, false, false))
                    return "#Err!";

                var winColor = GetColorInt(GetOptionalIntParameter(oWinColor, -1));
                var loseColor = GetColorInt(GetOptionalIntParameter(oLoseColor, -1));
                var drawColor = GetColorInt(GetOptionalIntParameter(oDrawColor, -1));
                var makeItemLabel = GetOptionalStringParameter(oLabel, null);
                var values = GetNullableDoubles(InRows, data);
                // An empty or missing address gives "#Err!" before anything is queued.
                var output = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1);

                if (String.IsNullOrEmpty(output)) {
                    return "#Err!";
                }
                book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, reference, true)] = () => {
                    TalmeVio.Model.Worksheet outputSheet;
                    System.Drawing.Point outputPt;
                    // If the address fails to resolve when the action runs, the drawing is
                    // skipped. The cell still shows its label.
                    if (!GetAddressInfo(book, output, worksheetname, out outputSheet, out outputPt)) {
                        return;
                    }

                    var args = new MicroWinLoseArguments();
                    // Series placement is the same as for the other charts: next column for InRows
                    // 0, next row otherwise.
                    var colAdjust = InRows == 0 ? 1 : 0;
                    var rowAdjust = InRows == 0 ? 0 : 1;

                    foreach (var currentValues in values) {
                        args.Add(new MicroWinLoseArgument(outputPt, currentValues));
                        outputPt = new System.Drawing.Point(outputPt.X + colAdjust, outputPt.Y + rowAdjust);
                    }

                    outputSheet.AddMicroWinLoseChart(null, args, winColor, loseColor, drawColor);


                };
                
                // Unlike bars and box plots, no axis text is ever returned; the result is the
                // label or "InCell Chart".
                return makeItemLabel ?? "InCell Chart";
            }
            catch (System.Exception ex) {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary> 
        /// <para>Inserts a monochrome win/lose in the cell.</para>
        /// <para>Creates monochromatic win/lose in cells.</para>
        ///  <para>This function is available in all DorriliaXL editions.</para>
        /// </summary>
        /// <param name="oData">A range containing sorted values to chart in the sparkline.</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts a monochrome win/lose in the cell.")]
        public static object XL3SparkWinLoseM([ExcelArgument(Name = "Data", Description = "Data to chart")] object oData) {
            try {
                ExcelReference reference;

                string workbookName;
                string worksheetname;
                GetCallerInfo(out reference, out workbookName, out worksheetname);
                {
                    var book = GetWorkbook(workbookName);
                    if (book == null) {
                        return HandleBookIsUnknown(workbookName, worksheetname, reference.ColumnFirst, reference.RowFirst);
                    }
                    var pt = new System.Drawing.Point(reference.ColumnFirst, reference.RowFirst);

                    return Functions.XL3SparkWinLoseMImpl(book, worksheetname, pt, oData);


                }
            }
            catch (System.Exception ex) {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }
        /// <summary>
        ///     Actual Implementation of WinloseM
        /// </summary>
        public static string XL3SparkWinLoseMImpl(TalmeVio.Excel.Model.Workbook book, string worksheetname,
            System.Drawing.Point pt, object oData) {
            object[,] data;
            if (!TryGetDataArray(oData, out data, false, false))
                return "#Err!";
            // Non-nullable doubles are used here, while the bar functions keep empty cells as
            // nulls.
            var values = GetDoubles(IsDataInRows(data), data);

            if (values.Length > 0) {
                // The value -1 for all three colours selects the renderer's defaults.
                var icf = InCellChartRenderer.GenerateWinLose(values[0], -1, -1, -1);
                var fontName = icf.FontName;
                book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, false)] = () => {
                    book.Worksheets[worksheetname].Cells[pt].FontFamily = fontName;
                };
                // Unlike the monochrome bar, the rendered text is returned whole.
                return icf.Value;
            }
            else {
                return "";
            }
        }


        /// <summary> 
        /// <para>A function for creating BI-style sparklines. It is accessible when the BI chart type is selected.</para>
        /// <para>Creates highly configurable compare charts.</para>
        ///  <para>This function is available in all DorriliaXL editions.</para>
        /// </summary>
        /// <param name="oData">A range containing values to chart in the compare chart(ShortLineBar and ShortLinePopulation chart types only).</param>
        /// <param name="InRows">Specify how values are arranged. Choose from: 1 = by rows; 0 = by columns.</param>
        /// <param name="oRefValue">Empty for ShortLineBar and ShortLinePopulation charts.</param>
        /// <param name="oWidth">Width controls the size of chart that is created: It is ignored when Output is specified explicitly.</param>
        /// <param name="oColorVal1">Color for horizontally displayed values. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported. The default option is tGreen (ShortLineBar charts) or cSwampGreen (ShortLinePopulation charts).</param>
        /// <param name="oColorVal2">Color for vertically displayed values. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported. The default option is iSalem (ShortLineBar charts) or mPurpleHeart (ShortLinePopulation charts).</param>
        /// <param name="oColorNegVal1">Color for negatively displayed horizontal values. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported. The default option is darkRed.</param>
        /// <param name="oColorNegVal2">Color for negatively displayed vertical values. Choose from: red, orange, yellow, lime, green, cyan, blue, magenta, purple, white, light grey, grey, black, or dark red. Numeric inputs in range 1 to 14 are also supported. The default option is darkRed.</param>
        /// <param name="oMin">Axis minimum</param>
        /// <param name="oMax">Axis maximum</param>
        /// <param name="oAxisType">The type of axis: Choose 0 for hidden, values >0 for shown. Default is hidden.</param>
        /// <param name="oUnits">The unit of measurement to use when AxisType is set to 0, not included in chart, or >0. Choose from: Numbers, U.S. Dollars, Thousands, Millions, Billions, or Trillions. The defaultResult is Numbers.</param>
        /// <param name="oTickMarks">The tick marks, used when AxisType is set to 0, not included in chart, or >0.</param>
        /// <param name="oTickMarkLabel">Label alignment, used when AxisType is set to 0, not included in chart, or >0.</param>
        /// <param name="oLabel">A label for the chart embedded in the workbook</param>
        /// <param name="oOutput">The cell in which to place the chart: For example, `Sheet3!A1`. The default is the current cell.</param>
        /// <param name="ChartType">Chart Type: 1=ShortLineBar, 2=ShortLinePopulation, 3=LineWall. May set default values based on chart type.</param>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Inserts compare charts.")]
        public static object XL3SparkCompare([ExcelArgument(Name = "Value1", Description = "Value 1 Data to chart")]
                                                 object oData,
                                             [ExcelArgument(Name = "Output", Description = "Chart Location")]
                                                 object oOutput,
                                             [ExcelArgument(Name = "InRows", Description = "Data Orientation")]
                                                 int InRows,
                                             [ExcelArgument(Name = "ChartType", Description = "Chart type")]
                                                 int ChartType,
                                             [Optional,
                                              ExcelArgument(Name = "Value2", Description = "Value 2 data")]
                                                 object oRefValue,
                                             [Optional,
                                              ExcelArgument(Name = "Width", Description = "Width")]
                                                 object oWidth,
                                             [Optional,
                                              ExcelArgument(Name = "ColorVal1", Description = "Color Value 1")]
                                                 object oColorVal1,
                                             [Optional,
                                              ExcelArgument(Name = "ColorVal2", Description = "Color Value 2")]
                                                 object oColorVal2,
                                             [Optional,
                                              ExcelArgument(Name = "ColorNegBar", Description = "Color Negative Value 1")]
                                                 object oColorNegVal1,
                                             [Optional,
                                              ExcelArgument(Name = "ColorNegPop", Description = "Color Negative Value 2")]
                                                 object oColorNegVal2,
                                             [Optional,
                                              ExcelArgument(Name = "Minimum", Description = "Minimum")]
                                                 object oMin,
                                             [Optional,
                                              ExcelArgument(Name = "Maximum", Description = "Maximum")]
                                                 object oMax,
                                             [Optional,
                                              ExcelArgument(Name = "AxisType", Description = "Axis Type")]
                                                 object oAxisType,
                                             [Optional,
                                              ExcelArgument(Name = "Units", Description = "Units")]
                                                 object oUnits,
                                             [Optional,
                                              ExcelArgument(Name = "TickMarks", Description = "Tick Marks")]
                                                 object oTickMarks,
                                             [Optional,
                                              ExcelArgument(Name = "TickMarkFormat", Description = "Tick Mark Number format")]
                                                 object oTickMarkLabel,
                                             [Optional,
                                              ExcelArgument(Name = "Label", Description = "Label")]
                                                 object oLabel

            ) {
            // The two nulls fill core parameters that this entry point does not expose.
            return XL3SparkCompare_Core("XL3SPARKCOMPARE", oData, oOutput, InRows, oWidth, oColorVal1, oColorVal2, oColorNegVal1, oColorNegVal2,
                                             oMin, oMax, oAxisType, oUnits, oTickMarks, oTickMarkLabel, oLabel, oRefValue, null, null, ChartType);
        }
    }
}
