using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

using ExcelDna.Integration;

using TalmeVio.Controller;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using static TalmeVio.Model.BusinessChart;
using TalmeVio.View.Charting;

using Workbook = TalmeVio.Excel.Model.Workbook;
using XlCalculation = Microsoft.Office.Interop.Excel.XlCalculation;
using XlReferenceStyle = Microsoft.Office.Interop.Excel.XlReferenceStyle;
using Action = System.Action;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// Functions Class hosts the TalmeVio worksheet functions
    /// </summary>
    public static partial class Functions
    {
        #region 3-Spark Creation Functions
        /// <summary>
        /// 3Spark Waterfall function
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="oData"></param>
        /// <param name="oOutput"></param>
        /// <param name="InRows"></param>
        /// <param name="oCategoryType"></param>
        /// <param name="oLongestBarLength"></param>
        /// <param name="oColorPos"></param>
        /// <param name="oColorNeg"></param>
        /// <param name="oColorPosTotal"></param>
        /// <param name="oColorNegTotal"></param>
        /// <param name="oMin"></param>
        /// <param name="oMax"></param>
        /// <param name="oDataLabelAlign"></param>
        /// <param name="oFontName"></param>
        /// <param name="oFontSize"></param>
        /// <param name="oFormatString"></param>
        /// <param name="oFontStyle"></param>
        /// <param name="oDataLabelColor"></param>
        /// <param name="oAxisType"></param>
        /// <param name="oUnits"></param>
        /// <param name="oTickMarks"></param>
        /// <param name="oTickMarkLabel"></param>
        /// <param name="oLabel"></param>
        /// <param name="dataLabelBold"></param>
        /// <param name="inLineAxisType"></param>        
        /// <param name="expectedExpenseSign"></param>
        /// <param name="expectedRevenueSign"></param>
        /// <returns></returns>
        static object XL3SparkWaterfall_Core(String functionName, object oData, object oOutput, int InRows, object oCategoryType, object oLongestBarLength, object oColorPos, object oColorNeg, object oColorPosTotal, object oColorNegTotal, 
            object oMin, object oMax, object oDataLabelAlign, object oFontName, object oFontSize, object oFormatString, object oFontStyle, object oDataLabelColor, object oAxisType, object oUnits, object oTickMarks, object oTickMarkLabel, object oLabel, object dataLabelBold, object inLineAxisType, 
            object expectedExpenseSign, object expectedRevenueSign)
        {
            try
            {
                GetCallerInfo(out ExcelReference caller, out string workbookname, out string worksheetname, out string formula);

                Workbook book = GetWorkbook(workbookname);
                if (book == null)
                {
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }
                else if (book.InCellChartFormulae.InsertionsExecuting || book.InCellChartFormulae.CalculateCausedByInsertions)
                {
                    // Prevent recursion when inserting charts
                    return caller.GetValue();
                }

                Point pt = new Point(caller.ColumnFirst, caller.RowFirst);

                // Argument 1 of the formula text is the output range. Only its top-left cell is
                // used as the anchor for the first bar.
                string outputaddress = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, functionName, 1); // This is the output - we want to refer to the top left of this range
                if (string.IsNullOrEmpty(outputaddress))
                {
                    return "#Err!";
                }

                // The output sheet is resolved from the address text. A sheet-qualified address
                // can place the chart on a different sheet from the formula.
                if (!GetAddressInfo(book, outputaddress, worksheetname, out TalmeVio.Model.Worksheet outputsheet, out Point outputpt))
                {
                    return "#Err!";
                }

                return XL3SparkWaterfallImpl(book, worksheetname, pt, outputsheet, outputpt, oData, InRows, oCategoryType, oLongestBarLength, oColorPos, oColorNeg, oColorPosTotal, oColorNegTotal, oDataLabelAlign, oDataLabelColor, oFormatString, oFontName, oFontSize, oFontStyle, oAxisType, oMin, oMax, oUnits, oTickMarks, oTickMarkLabel, oLabel, dataLabelBold, inLineAxisType, expectedExpenseSign, expectedRevenueSign);
            }
            catch (Exception ex)
            {
                // Exceptions are reported and turned into a cell value rather than thrown back to
                // Excel.
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// 3Spark Waterfall function
        /// </summary>
        /// <param name="book"></param>
        /// <param name="worksheetname"></param>
        /// <param name="pt"></param>
        /// <param name="outputsheet"></param>
        /// <param name="outputpt"></param>
        /// <param name="oData"></param>
        /// <param name="InRows"></param>
        /// <param name="oCategoryType"></param>
        /// <param name="oLongestBarLength"></param>
        /// <param name="oColorPos"></param>
        /// <param name="oColorNeg"></param>
        /// <param name="oColorPosTotal"></param>
        /// <param name="oColorNegTotal"></param>
        /// <param name="oMin"></param>
        /// <param name="oMax"></param>
        /// <param name="oDataLabelAlign"></param>
        /// <param name="oDataLabelColor"></param>
        /// <param name="oFormatString"></param>
        /// <param name="oFontName"></param>
        /// <param name="oFontSize"></param>
        /// <param name="oFontStyle"></param>
        /// <param name="oAxisType"></param>
        /// <param name="oUnits"></param>
        /// <param name="oTickMarks"></param>
        /// <param name="oTickMarkLabel"></param>
        /// <param name="oLabel"></param>
        /// <param name="dataLabelBold"></param>
        /// <param name="inLineAxisType"></param>        
        /// <param name="expectedExpenseSign"></param>
        /// <param name="expectedRevenueSign"></param>
        /// <returns></returns>
        public static string XL3SparkWaterfallImpl(Workbook book,
                                                   string worksheetname,
                                                   Point pt,
                                                   TalmeVio.Model.Worksheet outputsheet,
                                                   Point outputpt,
                                                   object oData,
                                                   int InRows,
                                                   object oCategoryType,
                                                   object oLongestBarLength,
                                                   object oColorPos,
                                                   object oColorNeg,
                                                   object oColorPosTotal,
                                                   object oColorNegTotal,
                                                   object oDataLabelAlign,
                                                   object oDataLabelColor,
                                                   object oFormatString,
                                                   object oFontName,
                                                   object oFontSize,
                                                   object oFontStyle,
                                                   object oAxisType,
                                                   object oMin,
                                                   object oMax,
                                                   object oUnits,
                                                   object oTickMarks,
                                                   object oTickMarkLabel,
                                                   object oLabel,
                                                   object dataLabelBold,
                                                   object inLineAxisType,
                                                   object expectedExpenseSign,
                                                   object expectedRevenueSign)
        {
            // get arguments
            object[,] data;
            // Only array data is accepted here. Anything TryGetDataArray rejects produces "#Err!"
            // before any chart is queued.
            if (!TryGetDataArray(oData, out data, false, false))
            {
                return "#Err!";
            }

            string[] categorytype;
            TryGetStringParameters(out categorytype, oCategoryType);         // This is a range - multiple categories (incl null for no color)
            int longestbarlength = GetOptionalIntParameter(oLongestBarLength, 10);                          // This is a percentage of the full width?
            // The defaults 17, 18, 19 and 20 fall in the 0 to 99 band of GetColorInt. They are
            // therefore offset by 16777216 rather than treated as palette indexes.
            int colorpos = GetColorInt(GetOptionalIntParameter(oColorPos, 17));   // This is a color
            int colorneg = GetColorInt(GetOptionalIntParameter(oColorNeg, 18));   // This is a color
            int colorpostotal = GetColorInt(GetOptionalIntParameter(oColorPosTotal, 19));     // This is a color
            int colornegtotal = GetColorInt(GetOptionalIntParameter(oColorNegTotal, 20));      // This is a color
            int datalabelalign = GetOptionalIntParameter(oDataLabelAlign, 1);   // This is an enumeration
            int datalabelcolor = GetColorInt(GetOptionalIntParameter(oDataLabelColor, 1));      // This is a color
            string formatstring = GetOptionalStringParameter(oFormatString, "0.00");          // default "0.00"
            string fontname = GetOptionalStringParameter(oFontName, "Arial");          // default "Arial"
            int fontsize = GetOptionalIntParameter(oFontSize, 10);
            int axistype = GetOptionalIntParameter(oAxisType, 0);                  // Enumeration
            double min = GetOptionalDoubleParameter(oMin, 0);
            double max = GetOptionalDoubleParameter(oMax, 0);
            int units = GetOptionalIntParameter(oUnits, 0);
            int tickmarks = GetOptionalIntParameter(oTickMarks, 0);         // 0,1,2.  default 0
            string tickmarklabel = GetOptionalStringParameter(oTickMarkLabel, "0.0");      // default "0.0"
            string label = GetOptionalStringParameter(oLabel, null);         // default null
            bool[,] databoldarr;
            TryGetBoolArray(dataLabelBold, out databoldarr, false);
            int inlineaxistype = GetOptionalIntParameter(inLineAxisType, 1);
            string expenseSign = GetOptionalStringParameter(expectedExpenseSign);       // this is passed in as "pos", "neg" or "" / null
            string revenueSign = GetOptionalStringParameter(expectedRevenueSign);       // this is passed in as "pos", "neg" or "" / null            

            // convert data type and call the underlying function
            var nullableData = GetNullableDoubles(InRows, data);            
            // The bold flags are flattened along the same orientation as the data, so index i
            // lines up with data point i.
            bool[] dataBoldArray = SpreadsheetCommon.Convert2DArrayTo1D(databoldarr, InRows != 0);
            var originalValues = new double?[nullableData.Length];
            for (int i = 0; i < nullableData.Length; i++)
            {
                // Only the first value of each point's inner array is used as the waterfall value.
                // For example, data converted to { {5, 7}, {3, 1} } yields the values 5 and 3.
                originalValues[i] = nullableData[i][0];
            }

            if (categorytype == null)
            {
                // When no category types are given, every point gets the default type. The types
                // array then matches the value count.
                categorytype = Enumerable.Repeat(BusinessChartHelper.GetPointType(PointTypes.None), originalValues.Length).ToArray();
            }

            var waterfall = BusinessChartHelper.GetWaterfallValuesAndTypes(originalValues, categorytype, expenseSign, revenueSign);
            double?[][] waterfallValues = waterfall.Item1;
            PointTypes[] pointTypes = waterfall.Item2;
                       
            //in case min and max are not supplied - get the current min and max value of expected values
            if (!WasArgumentPassed(oMin) || !WasArgumentPassed(oMax))
            {
                var waterFallMinMax = BusinessChartHelper.GetWaterfallMinMax(waterfallValues);
                if (!WasArgumentPassed(oMin)) { min = waterFallMinMax.Min; }
                if (!WasArgumentPassed(oMax)) { max = waterFallMinMax.Max; }
            }

            // With equal bounds, the bar scale would divide by a zero span. Falling back to 0 to 1
            // keeps the later scaling finite.
            if (min == max)
            {
                // Should never get here, but guard anyway
                min = 0;
                max = 1;
            }

            // calculate shared state
            var args = new MicroWaterfallArguments();
            // Only one of xStep and yStep is 1. With InRows 0, each point moves one column to
            // the right (X increases). Otherwise each point moves one row down (Y increases).
            int xStep = 1;
            int yStep = 1;
            if (InRows == 0)
            {
                yStep = 0;
            }
            else
            {
                xStep = 0;
            }
            for (int i = 0; i < waterfallValues.Length; i++)
            {               
                args.Add(new MicroWaterfallArgument(outputpt, waterfallValues[i], pointTypes[i]));
                // After the loop, outputpt points one step past the last data point.
                outputpt = new Point(outputpt.X + xStep, outputpt.Y + yStep);
            }
            // datalabelalign is cast directly to InCellBarLabelType, so the integer must be a
            // valid member of that enum.
            InCellChartRenderer.CalculateSharedState(args, (InCellBarLabelType)datalabelalign, true, formatstring, fontname, fontsize, dataBoldArray, book.CurrentCulture);

            TalmeVio.Model.Range range = book.Worksheets[worksheetname].Cells[outputpt];
            args.SharedState.CellFontSize = range.FontSize;

            // create the axis
            string axisText = null;
            // An axis type of 0 means no axis. Types 1 and 2 disable automatic rounding of min and
            // max, and all other non-zero types enable it.
            if (axistype != 0)
            {
                axisText = CreateAxis(book, worksheetname, pt, axistype, longestbarlength, ref min, ref max, oUnits, axistype != 1 && axistype != 2, tickmarks, tickmarklabel, args.SharedState);
            }

            // Insert the chart at the end of the calc pass
            book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, true)] = delegate
            {
                outputsheet.AddMicroWaterfallChart(null,
                                               args,
                                               longestbarlength,
                                               colorpos,
                                               colorneg,
                                               colorpostotal,
                                               colornegtotal,
                                               datalabelalign,
                                               datalabelcolor,
                                               formatstring,
                                               fontname,
                                               fontsize,
                                               min,
                                               max,
                                               inlineaxistype);
            };

            // The cell shows the axis text when an axis was created. Otherwise it shows the label,
            // or "InCell Chart" when no label was given.
            if (axisText == null)
            {
                return label != null ? label : "InCell Chart";
            }

            return axisText;
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// convert the dorrilia ARGB number to excel BGR
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        private static int GetColorInt(int Value)
        {
            // convert the dorrilia ARGB number to excel BGR
            if (Value >= 100)
            {
                return Value - 100; //indexer number between 1 and 56
            }
            else if((Value >= 0) && (Value < 100))
            {
                return  Value + 16777215 + 1; // argb difference between 255,0,0 and 0,0,0
            }
            else
            {
                return Value; // grayscale or red negatives etc.
            }
        }

        /// <summary>
        /// Create the Axis for the Micro Waterfall chart
        /// </summary>
        /// <param name="book"></param>
        /// <param name="worksheetname"></param>
        /// <param name="pt"></param>
        /// <param name="axistype"></param>
        /// <param name="width"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        private static string CreateAxis(TalmeVio.Excel.Model.Workbook book, string worksheetname, Point pt, int axistype, double width, ref double min, ref double max, object oUnits, bool autoRoundMinMax, int tickmarks, string tickmarklabel, SharedStateResults state = null)
        {
            string fontname = null;
            double? units = GetOptionalDoubleParameter(oUnits);
            // GetMicroAxis may widen min and max by ref and picks the font name. When oUnits is
            // omitted, units is passed as 0 and the auto-units flag is true.
            string ret = TalmeVio.Excel.Model.Worksheet.GetMicroAxis(book, ref min, ref max, units.GetValueOrDefault(0d), unchecked((long)width), axistype, !units.HasValue, autoRoundMinMax, tickmarks, tickmarklabel, out fontname, state);

            // The font cannot be set while the formula is evaluating, so it is applied in the
            // end-of-pass insertion batch. The key uses false so it never overwrites the chart
            // entry that the same cell queues with true.
            book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, false)] = delegate
            {
                // Set the FontName
                book.Worksheets[worksheetname].Cells[pt].FontFamily = fontname;
            };

            return ret;
        }

        /// <summary>
        /// Find the minimum value from an array of dorrilia formats values (1st element is the actual)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        private static void GetMinMax(double[][] data, out double min, out double max)
        {
            // With empty input, min stays at Double.MaxValue and max stays at Double.MinValue, so
            // callers get an inverted range.
            min = Double.MaxValue;
            max = Double.MinValue;
            for (int j = 0; j < data.Length; j++)
            {
                var data1d = data[j];
                for (int i = 0; i < data1d.Length; i++)
                {
                    min = Math.Min(min, data1d[i]);
                    max = Math.Max(max, data1d[i]);
                }
            }
        }

        /// <summary>
        /// Find the minimum value from an array of dorrilia formats values (1st element is the actual)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        private static void GetMinMax(double?[][] data, out double min, out double max)
        {
            min = Double.MaxValue;
            max = Double.MinValue;
            for (int j = 0; j < data.Length; j++)
            {
                var data1d = data[j];
                for (int i = 0; i < data1d.Length; i++)
                {
                    // Null entries are skipped. An array that holds only nulls leaves the same
                    // inverted range as empty input.
                    if (data1d[i].HasValue)
                    {
                        min = Math.Min(min, (double)data1d[i]);
                        max = Math.Max(max, (double)data1d[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Convert a charts bar address to a sheet and point for output
        /// Gracefully return false
        /// </summary>
        /// <param name="book"></param>
        /// <param name="address"></param>
        /// <param name="addressArgValue"></param>
        /// <param name="defaultworksheetname"></param>
        /// <param name="sheet"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        private static bool GetAddressInfo(TalmeVio.Excel.Model.Workbook book, string address, object addressArgValue, string defaultworksheetname, out TalmeVio.Model.Worksheet sheet, out Point pt)
        {            
            // The argument's own text is tried only when the parsed address cannot be resolved.
            if (GetAddressInfo(book, address, defaultworksheetname, out sheet, out pt))
            {
                return true;
            }
            else if(addressArgValue != null)
            {
                return GetAddressInfo(book, addressArgValue.ToString(), defaultworksheetname, out sheet, out pt);
            }
            return false;
        }

        /// <summary>
        /// Convert a charts bar address to a sheet and point for output
        /// Gracefully return false
        /// </summary>
        /// <param name="book"></param>
        /// <param name="address"></param>
        /// <param name="defaultworksheetname"></param>
        /// <param name="sheet"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        private static bool GetAddressInfo(TalmeVio.Excel.Model.Workbook book, string address, string defaultworksheetname, out TalmeVio.Model.Worksheet sheet, out Point pt)
        {
            try
            {
                // A null address or "#REF!" (a deleted reference) returns false without touching
                // the workbook.
                if (address == null || address == "#REF!")
                {
                    sheet = null;
                    pt = Point.Empty;
                    return false;
                }

                // Extract the worksheet an address
                string worksheetname;
                string targetaddress;
                int separatorIndex = address.IndexOf('!');
                if (separatorIndex > -1)
                {
                    worksheetname = address.Substring(0, separatorIndex);
                    if (worksheetname.StartsWith("'"))
                    {
                        // For a quoted name, the outer quotes are removed and doubled quotes are
                        // unescaped. For example, 'My ''Data'''!B2 gives the sheet name My 'Data'.
                        worksheetname = worksheetname.Substring(1, worksheetname.Length - 2).Replace("''", "'"); // Strip any quotes around the worksheet name
                    }
                    targetaddress = address.Substring(separatorIndex + 1);
                }
                else
                {
                    worksheetname = defaultworksheetname;
                    targetaddress = address;
                }

                // The sheet is looked up before the address is parsed, so an unknown sheet name
                // fails the whole call through the outer catch.
                sheet = book.Worksheets[worksheetname];

                string sheetname;
                int row;
                int column;
                try
                {
                    // We need the row and column 
                    if (WorkbookSet.Application.ReferenceStyle == XlReferenceStyle.xlA1)
                    {
                        SpreadsheetCommon.ParseCellAddress(targetaddress, out sheetname, out row, out column);
                    }
                    else
                    {
                        SpreadsheetCommon.ParseCellAddressR1C1(targetaddress, out sheetname, out row, out column);
                    }
                }
                catch
                {
                    // Sometimes if the target address is a range, we get an exception so we have to use another method to extract the target range
                    row = -1;
                    column = -1;
                }

                if (row != -1 && column != -1)
                {
                    // 0 based address supplied
                    pt = new Point(row, column);
                }
                else
                {
                    // This range could be A1:A10 or a name, so lets explictly get the range using the spreadsheet covert layer
                    // The underlying code gets around the fact that StartCell returns the current selected cell if it were passed a bad formula arg - excel!
                    TalmeVio.Model.Range range = sheet.Cells[targetaddress];
                    pt = range.Location;
                }

                return true;
            }
            catch
            {
                sheet = null;
                pt = Point.Empty;
                return false;
            }
        }
        #endregion

        #region Utility Functions
        /// <summary>
        /// Convert the double argument to the array we need
        /// 
        /// This will support both single double and array of doubles
        /// </summary>
        /// <param name="oDbl"></param>
        /// <returns></returns>
        private static double[][] CreateDoubleArray(object oDbl)
        {
            if (oDbl is double)
            {
                double[][] data = new double[][] { new double[1] };
                data[0][0] = (double)oDbl;
                return data;
            }
            return null;
        }

        /// <summary>
        /// Convert the double argument to the array we need
        /// 
        /// This will support both single double and array of doubles
        /// </summary>
        /// <param name="oDbl"></param>
        /// <returns></returns>
        private static double?[][] CreateNullableDoubleArray(object oDbl)
        {
            if (oDbl is double)
            {
                double?[][] data = new double?[][] { new double?[1] };
                data[0][0] = (double)oDbl;
                return data;
            }
            return null;
        }

        /// <summary>
        /// Get nullable doubles from an argument
        /// </summary>
        /// <param name="InRows"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double?[][] GetNullableDoubles(int InRows, object data)
        {
            object[,] oData = data as object[,];
            if (oData == null)
            {
                // A single number becomes a one-by-one array. Any other scalar type returns null.
                return CreateNullableDoubleArray(data);
            }
            return GetNullableDoubles(InRows, oData);
        }

        /// <summary>
        /// Convert an argument array into a double?[][] representing the incell chart
        /// </summary>
        /// <param name="InRows"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double?[][] GetNullableDoubles(int InRows, object[,] data)
        {
            int lbound1 = data.GetLowerBound(1);
            int ubound1 = data.GetUpperBound(1);
            int lbound0 = data.GetLowerBound(0);
            int ubound0 = data.GetUpperBound(0);

            double?[][] qualifying;
            if (InRows == 0) // default incell chart arguments are in column arrays
            {
                // Each column is an array containing the rows
                qualifying = new double?[ubound1 - lbound1 + 1][];
                for (int i = lbound1; i <= ubound1; i++)
                {
                    double?[] qualifyingc = new double?[ubound0 - lbound0 + 1];
                    for (int j = lbound0; j <= ubound0; j++)
                    {
                        // Any cell that is not a double becomes null, including text, blanks and
                        // errors. For example, a 3-row by 2-column block with InRows 0 gives 2
                        // arrays of 3 values, and a text cell inside becomes null.
                        qualifyingc[j - lbound0] = data[j, i] as double?;
                    }
                    qualifying[i - lbound1] = qualifyingc;
                }
            }
            else
            {
                // Each row is an array containing the columns
                qualifying = new double?[ubound0 - lbound0 + 1][];
                for (int i = lbound0; i <= ubound0; i++)
                {
                    double?[] qualifyingc = new double?[ubound1 - lbound1 + 1];
                    for (int j = lbound1; j <= ubound1; j++)
                    {
                        qualifyingc[j - lbound1] = data[i, j] as double?;
                    }
                    qualifying[i - lbound0] = qualifyingc;
                }
            }

            return qualifying;
        }

        /// <summary>
        /// Get nullable doubles from an argument
        /// </summary>
        /// <param name="InRows"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double[][] GetDoubles(int InRows, object data)
        {
            object[,] oData = data as object[,];
            if (oData == null)
            {
                return CreateDoubleArray(data);
            }
            return GetDoubles(InRows, oData);
        }

        /// <summary>
        /// Convert an argument array into a double?[][] representing the incell chart
        /// </summary>
        /// <param name="InRows"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double[][] GetDoubles(int InRows, object[,] data)
        {
            int lbound1 = data.GetLowerBound(1);
            int ubound1 = data.GetUpperBound(1);
            int lbound0 = data.GetLowerBound(0);
            int ubound0 = data.GetUpperBound(0);

            double[][] qualifying;
            if (InRows == 0) // default incell chart arguments are in column arrays
            {
                // Each column is an array containing the rows
                qualifying = new double[ubound1 - lbound1 + 1][];
                for (int i = lbound1; i <= ubound1; i++)
                {
                    double[] qualifyingc = new double[ubound0 - lbound0 + 1];
                    for (int j = lbound0; j <= ubound0; j++)
                    {
                        // Any cell that is not a double is left as 0 here, unlike the nullable
                        // version where it becomes null.
                        if (data[j, i] is double)
                        {
                            qualifyingc[j - lbound0] = (double)data[j, i];
                        }
                    }
                    qualifying[i - lbound1] = qualifyingc;
                }
            }
            else
            {
                // Each row is an array containing the columns
                qualifying = new double[ubound0 - lbound0 + 1][];
                for (int i = lbound0; i <= ubound0; i++)
                {
                    double[] qualifyingc = new double[ubound1 - lbound1 + 1];
                    for (int j = lbound1; j <= ubound1; j++)
                    {
                        if (data[i, j] is double)
                        {
                            qualifyingc[j - lbound1] = (double)data[i, j];
                        }
                    }
                    qualifying[i - lbound0] = qualifyingc;
                }
            }

            return qualifying;
        }

        /// <summary>
        /// Get an array of double arrays representing the range boundaries
        /// </summary>
        /// <param name="InRows"></param>
        /// <param name="data"></param>
        /// <param name="DefaultRange"></param>
        /// <returns></returns>
        private static double[][] GetQualititiveRanges(int InRows, object data, double[] DefaultRange)
        {
            object[,] oData = data as object[,];
            if (oData == null)
            {
                return new double[][] { DefaultRange };
            }
            return GetQualititiveRanges(InRows, oData, DefaultRange);
        }

        /// <summary>
        /// Get an array of double arrays representing the range boundaries
        /// </summary>
        /// <param name="InRows"></param>
        /// <param name="data"></param>
        /// <param name="DefaultRange"></param>
        /// <returns></returns>
        private static double[][] GetQualititiveRanges(int InRows, object[,] data, double[] DefaultRange)
        {
            // If the array only has one element in z using columns, try using rows instaedput
            if (data.GetUpperBound(0) > 1 && data.GetLowerBound(1) == data.GetUpperBound(1))
            {
                InRows = 0;
            }
            // If the array only has one element in z using rows, try using colsumns instaedput
            if (data.GetUpperBound(0) == 0 && data.GetUpperBound(1) > 0)
            {
                InRows = 1;
            }

            double[][] qualifyingRanges = GetDoubles(InRows, data);
            // Fewer than two boundaries cannot form a band, so the default ranges are used
            // instead.
            if (qualifyingRanges.Length == 0 || qualifyingRanges[0].Length <= 1)
            {
                return new double[][] { DefaultRange };
            }
            else
            {
                return qualifyingRanges;
            }
        }

        /// <summary>
        /// Make a non-nullable array of arrays nullable
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double?[][] MakeNullable(double[][] data)
        {
            if (data == null)
            {
                return null;
            }

            double?[][] ret = new double?[data.Length][];
            for (int i = 0; i < data.Length; i++)
            {
                var sourceRow = data[i];
                var targetRow = new double?[sourceRow.Length];
                for (int j = 0; j < sourceRow.Length; j++)
                {
                    targetRow[j] = sourceRow[j];
                }
                ret[i] = targetRow;
            }
            return ret;
        }

        /// <summary>
        /// Make a nullable array of arrays non-nullable
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double[][] MakeNonNullable(double?[][] data)
        {
            if (data == null)
            {
                return null;
            }

            double[][] ret = new double[data.Length][];
            for (int i = 0; i < data.Length; i++)
            {
                var sourceRow = data[i];
                var targetRow = new double[sourceRow.Length];
                for (int j = 0; j < sourceRow.Length; j++)
                {
                    // Null entries become 0, so nullability is lost in this conversion.
                    targetRow[j] = sourceRow[j] ?? 0;
                }
                ret[i] = targetRow;
            }
            return ret;
        }

        /// <summary>
        /// Make a non-nullable array of arrays nullable
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double?[] MakeNullable(double[] data)
        {
            if (data == null)
            {
                return null;
            }

            var ret = new double?[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                ret[i] = data[i];
            }
            return ret;
        }

        /// <summary>
        /// Make a nullable array of arrays non-nullable
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double[] MakeNonNullable(double?[] data)
        {
            if (data == null)
            {
                return null;
            }

            var ret = new double[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                ret[i] = data[i] ?? 0;
            }
            return ret;
        }

        /// <summary>
        /// Get empty 0,1 ranges
        /// </summary>
        /// <returns></returns>
        private static double[] GetDefaultQualititiveRanges()
        {
            // These are the boundaries 0, 0.8, 1 and 2, which define three bands.
            return new double[] { 0, 0.8, 1, 2 };
        }
        #endregion

        #region Parameter Functions
        /// <summary>
        /// Process and format the values for average in normal band incell charts
        /// Can be either a double, string (AVG, AVG-??, AVG+??) or a range
        /// </summary>
        /// <returns></returns>
        private static bool TryGetArgumentNormalBandArray(int InRows, object bounds, out bool usestddevbounds, out double[][] values)
        {
            // Missing, empty and omitted arguments all count as not supplied.
            if (bounds == null || bounds == ExcelMissing.Value || bounds == ExcelEmpty.Value || bounds == Type.Missing)
            {
                // No parameters passed or default parameters passed
                usestddevbounds = false;
                values = null;
                return false;
            }
            else if (bounds is object[,])
            {
                // Other arrays passed
                usestddevbounds = false;
                values = GetDoubles(InRows, (object[,])bounds);
                return true;
            }
            else if (bounds is double)
            {
                // double passed
                usestddevbounds = false;
                values = new double[1][];
                values[0] = new double[1];
                values[0][0] = (double)bounds;
                return true;
            }
            else if (bounds is string)
            {
                // Parse for AVG, AVG-0.1 or AVG+0.1
                string str = (string)bounds;
                if (!string.IsNullOrEmpty(str))
                {
                    // The "@AVG" prefix is matched case-sensitively, while "average" is matched in
                    // any case.
                    if (str.StartsWith("@AVG") || str.ToLower().StartsWith("average"))
                    {
                        usestddevbounds = true;
                        values = new double[1][];
                        values[0] = new double[1];

                        // The text after the prefix is the offset, parsed with the invariant
                        // culture. For example, "average-2" gives -2 and "@AVG+0.1" gives 0.1. A
                        // bare prefix or an unparsable offset leaves the offset at 0 while still
                        // returning true.
                        if (str.ToLower().StartsWith("average") && str.Length > 7)
                        {
                            double offset;
                            if (double.TryParse(str.Substring(7), NumberStyles.Any, CultureInfo.InvariantCulture, out offset))
                            {
                                values[0][0] = offset;
                            }
                        }
                        else
                        {
                            double offset;
                            if (str.Length > 4 && double.TryParse(str.Substring(4), NumberStyles.Any, CultureInfo.InvariantCulture, out offset))
                            {
                                values[0][0] = offset;
                            }
                        }


                        return true;
                    }
                }

                // String doesn't match anything
                usestddevbounds = false;
                values = null;
                return false;
            }
            else
            {
                // Some other type passed
                usestddevbounds = false;
                values = null;
                return false;
            }
        }

        private static int IsDataInRows(object[,] data)
        {
            // Data counts as laid out in rows (1) when it spans more than one column. A single
            // column gives 0.
            return data.GetUpperBound(1) > data.GetLowerBound(1) ? 1 : 0;
        }
        #endregion

        #region Dynamic Picture
        [ExcelFunction(IsExceptionSafe = true, IsMacroType = true, Description = "Updates a picture with the given URL.", Category = "DorriliaXL")]
        public static object XL3DynamicPicture([ExcelArgument(Name = "AltText", Description = "Text in picture AltText")] string AltText,
            [ExcelArgument(Name = "URL", Description = "Image URL")] string Url,
            [Optional, ExcelArgument(Name = "Resize", Description = "Resize Image")] object oResize)
        {
            try
            {
                GetCallerInfo(out ExcelReference caller, out string workbookname, out string worksheetname);

                Workbook book = GetWorkbook(workbookname);
                if (book == null)
                {
                    return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                var resize = GetOptionalBoolParameter(oResize) ?? false;
                var inputNumber = new TalmeVio.Excel.UserInterface.Serialisers.RepeaterSerialiser(WorkbookSet, WorkbookSet.DataEngine, book, null).GetInputNumber(worksheetname, caller.ColumnFirst, caller.RowFirst);
                // Inside a repeater, the item suffix makes each repeated copy target its own
                // picture.
                if (inputNumber != -1)
                {
                    AltText += TalmeVio.View.RepeaterSerialiser.GetItemSuffix(inputNumber);
                }
                // The update is queued by alt text and applied later. When several cells name the
                // same picture, the last value written during the pass wins.
                book.DynamicPictureUpdates[AltText] = Tuple.Create(Url, resize);
                return "OK";
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        #endregion

        #region Other Date functions

        private static void EndCalculationPassInternal()
        {
            // EndCalculationPassInternal can be re-entered when it changes the calculation mode or
            // triggers recalculation. The lock makes nested calls return at once.
            if (_reentrancyLock)
            {
                return;
            }
            using (ServiceProvider.Current.GetInstance<TalmeVioLogger>().DebugTimer("EndCalculationPassInternal"))
            using (ExcelSafeLocale.BeginSafeLocale())
            // Suppress alerts only - Don't include screenupdating as this breaks live updates
            using (new ExcelHideUpdate(WorkbookSet.Application, SuspendItems.Interactive))
            {
                // This mode is captured before any change so the finally block can put it back.
                // The forced automatic mode for the second pass therefore lasts only for this
                // call.
                XlCalculation initialCalc = WorkbookSet.Application.Calculation;
                try
                {
                    _reentrancyLock = true;

                    bool hasNoTwoPassFormulae = true;
                    bool firstPass = true;
                    foreach (Workbook book in WorkbookSet)
                    {
                        if (book.HasTwoPassCells)
                        {
                            // 2 pass (continuation) - We need to do event handling later as we may not know if this call to calculate will cause more calculations to occur
                            hasNoTwoPassFormulae = false;
                        }
                        else
                        {
                            // normal - reset and try to figure out which calculations to do
                            book.QueryEngine.Reset();
                            book.QueryEngine.BeforeCalculate();
                        }

                        // After the loop, firstPass holds the value from the last workbook
                        // enumerated. It is not combined across workbooks.
                        firstPass = book.QueryEngine.FirstPass;
                    }

                    // If theres no two pass formulae we need to do the post-calculation steps in this pass
                    if (hasNoTwoPassFormulae)
                    {
                        FirePostCalcEvents();
                        return;
                    }
                    else
                    {
                        if (firstPass)
                        {
                            // Process first pass - the initial pass is complete and the client formulas have executed...

                            foreach (Workbook book in WorkbookSet)
                            {
                                try
                                {
                                    // The handler is attached only for the duration of
                                    // FirstPassComplete. Cube comment requests raised at any other
                                    // time are not fetched from this handler.
                                    book.CubeCommentsRequired += workbook_CubeCommentsRequired;

                                    // Clear all the stored formula finished handles during the initial first pass
                                    book.QueryEngine.FirstPassComplete();
                                }
                                catch
                                {
                                    // Mark the 2pass formulas dirty so that a recalc is forced before the next save.
                                    book.DirtyTwoPassCells(out _);
                                }
                                finally
                                {
                                    // Detaching in finally ensures the handler is never left
                                    // attached, even after an exception.
                                    book.CubeCommentsRequired -= workbook_CubeCommentsRequired;
                                }
                            }

                            // Force the application into automatic calc mode for the second pass
                            if (initialCalc != XlCalculation.xlCalculationAutomatic)
                            {
                                // The second pass relies on automatic calculation, so manual or
                                // semi-automatic mode is overridden here. The finally block below
                                // restores it.
                                WorkbookSet.Application.Calculation = XlCalculation.xlCalculationAutomatic;
                            }

                            // Complete the process for this second pass
                            foreach (Workbook book in WorkbookSet)
                            {
                                // Each book is reset and prepared before SecondPassComplete, in
                                // this order.
                                book.QueryEngine.Reset();
                                book.QueryEngine.BeforeCalculate();
                                book.QueryEngine.SecondPassComplete();
                            }
                            // Then call the post completion steps
                            FirePostCalcEvents();
                            return;
                        }
                        else
                        {
                            // Regular calculation after the first pass -  reset and try to figure out which calculations to do
                            foreach (Workbook book in WorkbookSet)
                            {
                                book.QueryEngine.Reset();
                                book.QueryEngine.BeforeCalculate();
                            }
                            FirePostCalcEvents();
                            return;
                        }
                    }
                }
                finally
                {
                    _reentrancyLock = false;
                    if (WorkbookSet.Application.Calculation != initialCalc)
                    {
                        WorkbookSet.Application.Calculation = initialCalc;
                    }
                }
            }
        }

        private static void FirePostCalcEvents()
        {
            foreach (Workbook workbook in Core.WorkbookSet)
            {
                // Perform the actions implied by the current calc pass - Post Calculation Steps
                if (workbook.QueryEngine.FormulaController != null)
                {
                    // Not all books will have a valid formulas controller, so ignore these
                    workbook.QueryEngine.FormulaController.PerformPostCalculationSteps();
                }

                // Fire the pending InCell insertions
                FireInCellChartInsertions(Core.WorkbookSet.Application, workbook);
            }

            // Clear out the stored handles of the formulae already checked
            _CalcPassInfos.Clear();
        }

        private static string GetIncellChartKey(string worksheet, ExcelReference caller, bool outputting)
        {
            // This key must match the Point overload for the same cell and flag. Otherwise a
            // queued insertion would not be replaced.
            return worksheet + "!" + caller.ColumnFirst + "," + caller.RowFirst + "-" + (outputting ? 1 : 0);
        }

        private static string GetIncellChartKey(string worksheet, Point pt, bool outputting)
        {
            return worksheet + "!" + pt.X + "," + pt.Y + "-" + (outputting ? 1 : 0);
        }

        /// <summary>
        /// Fire the in-cell chart insertions
        /// </summary>
        /// <param name="app"></param>
        /// <param name="workbook"></param>
        public static void FireInCellChartInsertions(Microsoft.Office.Interop.Excel.Application app, Workbook workbook)
        {
            try
            {
                // While we're inserting incell charts, make sure we don't recurse
                workbook.InCellChartFormulae.CalculateCausedByInsertions = true;
                if (!workbook.InCellChartFormulae.InsertionsExecuting && workbook.InCellChartFormulae.PendingInsertions.Count > 0)
                {
                    // Hide updating and events before doing something - Don't include alerts as this breaks live updates
                    using(new ExcelHideUpdate(app, SuspendItems.Events | SuspendItems.ScreenUpdating | SuspendItems.ScreenUpdating))
                    using(Core.Instance == null ? null : CameraObjectManager.SuspendCameraObjects(Core.WorkbookSet))
                    try
                    {
                        // Don't allow recursion as we insert charts
                        workbook.InCellChartFormulae.InsertionsExecuting = true;

                        // Insert the pending charts
                        var performanceLogger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                        performanceLogger.Information("PendingInsertions Count is {count}", workbook.InCellChartFormulae.PendingInsertions.Count);

                        // Actions run in dictionary order. Each key holds only the most recent
                        // delegate queued for that cell during the pass.
                        foreach (Action action in workbook.InCellChartFormulae.PendingInsertions.Values)
                        {
                            action();
                        }
                    }
                    finally
                    {
                        // Finished the insertions
                        workbook.InCellChartFormulae.PendingInsertions.Clear();
                        workbook.InCellChartFormulae.InsertionsExecuting = false;
                    }
                }
            }
            finally
            {
                // Allow future caculations to occur
                workbook.InCellChartFormulae.CalculateCausedByInsertions = false;
            }
        }


        /// <summary>
        /// Event handler to download the cube comments and pass them to the server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void workbook_CubeCommentsRequired(object sender, Workbook.CubeCommentsRequiredEventArgs e)
        {
            // Provide access to the web server
            string webServer = CubeCommentController.GetCommentWebServer(e.Workbook);

            // Without a configured comment server, e.Comments is left untouched.
            if (!string.IsNullOrEmpty(webServer))
            {
                var repoService = ServiceProvider.Current.GetInstance<IRepositoryService>();
                string cubeComments = "";
                // Comments are fetched either by an explicit key list or by a single key together
                // with the member XML, depending on the request.
                if (e.HasCommentKeys)
                {
                    // Get the comments using the comment keys
                    cubeComments = repoService.GetCubeCommentsByKeyAsync(webServer, e.CommentKeys, e.Merge, e.ExactMatch).GetAwaiter().GetResult();
                }
                else
                {
                    // Get the comments using the comment key and members
                    cubeComments = repoService.GetCubeCommentsAsync(webServer, e.CommentKey, e.Members.Xml, e.IncludeDescendents, e.Merge).GetAwaiter().GetResult();
                }

                // An empty response leaves e.Comments unchanged rather than assigning an empty
                // collection.
                if (!string.IsNullOrEmpty(cubeComments))
                {
                    // Recreate the object from the Xml
                    e.Comments = new TalmeVio.Model.CubeComments.CubeCommentCollection();
                    e.Comments.Xml = cubeComments;
                }
            }
        }
        #endregion
    }
}
