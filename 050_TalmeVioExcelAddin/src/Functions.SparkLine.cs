  #region Using
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Drawing;
  using System.Diagnostics.CodeAnalysis;
  using ExcelDna.Integration;
  using TalmeVio.Extensions;
  using TalmeVio.Excel.Model;
  using TalmeVio.Excel.Controller;
  using TalmeVio.Data;
  using TalmeVio.Model;
  #endregion

  namespace TalmeVio.Excel.Addin
  {
    public static partial class Functions
    {
      /// <summary>
      /// Adds colored sparklines in the specified cell.  Applies to the current workbook.
      /// </summary>
      /// <param name="oData">Data to chart</param>
      /// <param name="oOutput">Chart Location</param>
      /// <param name="InRows">Data Orientation</param>
      /// <param name="oLineType">Line Type</param>
      /// <param name="oLineColor">Line Color</param>
      /// <param name="oPointColor">Point Color</param>
      /// <param name="oNegPointColor">Negative Point Color</param>
      /// <param name="oPeriodLength">Period Length</param>
      /// <param name="oPeriodColor">Period Color</param>
      /// <param name="oStartColor">Start Color</param>
      /// <param name="oEndColor">End Color</param>
      /// <param name="oMinColor">Min Color</param>
      /// <param name="oMaxColor">Max Color</param>
      /// <param name="oRefValues">Reference Values</param>
      /// <param name="oRefValueColor">Reference Value Color</param>
      /// <param name="oMin">Minimum</param> 
      /// <param name="oMax">Maximum</param>
      /// <param name="oCommonScale">Common Scale</param>
      /// <param name="oLowerBounds">Lower Bounds</param>
      /// <param name="oUpperBounds">Upper Bounds</param>
      /// <param name="oNormalBandColor">Normal Band Color</param>
      /// <param name="oAreaColor">Area Color</param>
      /// <param name="oScaleFactor">Scale Factor</param> 
      /// <param name="oMissingValueHandling">Missing Value Handling</param>
      /// <param name="oLabel">Label</param>
      /// <param name="oBandData">Data to chart bands</param>
      /// <param name="oLowerBandCol">Data to chart bands</param>
      /// <param name="oMidBandCol">Data to chart bands</param>
      /// <param name="oUpperBandCol">Data to chart bands</param>
      /// <param name="oMedianCol">Data to chart bands</param>
      /// <param name="oPercentiles">Percentile Ranges</param>
      /// <returns></returns>
      [ExcelFunction(Description = "Inserts colored sparklines in cells.", Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
      public static object XL3SparkLine(
        [ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
        [ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
        [ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
        [Optional, ExcelArgument(Name = "LineType", Description = "Line Type")] object oLineType,
        [Optional, ExcelArgument(Name = "LineColor", Description = "Line Color")] object oLineColor,
        [Optional, ExcelArgument(Name = "PointColor", Description = "Point Color")] object oPointColor,
        [Optional, ExcelArgument(Name = "NegPointColor", Description = "Negative Point Color")] object oNegPointColor,
        [Optional, ExcelArgument(Name = "PeriodLength", Description = "Period Length")] object oPeriodLength,
        [Optional, ExcelArgument(Name = "PeriodColor", Description = "Period Color")] object oPeriodColor,
        [Optional, ExcelArgument(Name = "StartColor", Description = "Start Color")] object oStartColor,
        [Optional, ExcelArgument(Name = "EndColor", Description = "End Color")] object oEndColor,
        [Optional, ExcelArgument(Name = "MinColor", Description = "Min Color")] object oMinColor,
        [Optional, ExcelArgument(Name = "MaxColor", Description = "Max Color")] object oMaxColor,
        [Optional, ExcelArgument(Name = "ReferenceValues", Description = "Reference Values")] object oRefValues,
        [Optional, ExcelArgument(Name = "ReferenceValueColor", Description = "Reference Value Color")] object oRefValueColor,
        [Optional, ExcelArgument(Name = "Minimum", Description = "Minimum")] object oMin,
        [Optional, ExcelArgument(Name = "Maximum", Description = "Maximum")] object oMax,
        [System.Runtime.InteropServices.Optional, ExcelArgument(Name = "CommonScale", Description = "Common Scale")] object oCommonScale,
        [Optional, ExcelArgument(Name = "LowerBounds", Description = "Lower Bounds")] object oLowerBounds,
        [Optional, ExcelArgument(Name = "UpperBounds", Description = "Upper Bounds")] object oUpperBounds,
        [Optional, ExcelArgument(Name = "NormalBandColor", Description = "Normal Band Color")] object oNormalBandColor,
        [Optional, ExcelArgument(Name = "AreaColor", Description = "Area Color")] object oAreaColor,
        [Optional, ExcelArgument(Name = "ScaleFactor", Description = "Scale Factor")] object oScaleFactor,
        [Optional, ExcelArgument(Name = "MissingValueHandling", Description = "Missing Value Handling")] object oMissingValueHandling,
        [Optional, ExcelArgument(Name = "Label", Description = "Label")] object oLabel,
        [Optional, ExcelArgument(Name = "Band Data", Description = "Data to chart bands")] object oBandData,
        [Optional, ExcelArgument(Name = "Lower Band Colour", Description = "Data to chart bands")] object oLowerBandCol,
        [Optional, ExcelArgument(Name = "Mid Band Colour", Description = "Data to chart bands")] object oMidBandCol,
        [Optional, ExcelArgument(Name = "Upper Band Colour", Description = "Data to chart bands")] object oUpperBandCol,
        [Optional, ExcelArgument(Name = "Median Band Colour", Description = "Data to chart bands")] object oMedianCol,
        [Optional, ExcelArgument(Name = "Percentiles", Description = "Percentile Ranges")] object oPercentiles)
      {
        // The upper-case function name is used to find this call's arguments inside the formula
        // text.
        return XL3SparkLine_Core("XL3SPARKLINE", oData, oOutput, InRows, oLineType, oLineColor, oPointColor, oNegPointColor, oPeriodLength, oPeriodColor, oStartColor, oEndColor, oMinColor, oMaxColor, oRefValues, oRefValueColor, oMin, oMax, oCommonScale, oLowerBounds, oUpperBounds, oNormalBandColor, oAreaColor, oScaleFactor, oMissingValueHandling, oLabel, oBandData, oLowerBandCol, oMidBandCol, oUpperBandCol, oMedianCol, oPercentiles);
      }

      /// <summary>
      /// Implementation method for the sparkline in-cell chart functions
      /// </summary>
      /// <param name="functionName">The name of the calling function.</param>
      /// <param name="oData">The incoming data values.</param>
      /// <param name="oOutput">The position to put the in-cell chart.</param>
      /// <param name="InRows">Whether the data is received in rows.</param>
      /// <param name="oLineType">How to display the charted value.</param>
      /// <param name="oLineColor">The color to display chart lines in.</param>
      /// <param name="oPointColor">The regular color to draw points in.</param>
      /// <param name="oNegPointColor">The negative color to draw points in.</param>
      /// <param name="oPeriodLength">The length of the period.</param>
      /// <param name="oPeriodColor">The color to draw the period in.</param>
      /// <param name="oStartColor">The color of the first data point.</param>
      /// <param name="oEndColor">The color of the last data point.</param>
      /// <param name="oMinColor">The color of the minimum data point.</param>
      /// <param name="oMaxColor">The color of the maximum data point.</param>
      /// <param name="oRefValues">The reference values.</param>
      /// <param name="oRefValueColor">Color of reference value.</param>
      /// <param name="oMin">The value for the bottom scale value.</param>
      /// <param name="oMax">The value for the top scale value.</param>
      /// <param name="oCommonScale">Whether all charts share the scale of the whole data.</param>
      /// <param name="oLowerBounds">The lower bounds for middle band.</param>
      /// <param name="oUpperBounds">The upper bounds for middle band.</param>
      /// <param name="oNormalBandColor">The color for the middle band.</param>
      /// <param name="oAreaColor">Background color for chart.</param>
      /// <param name="oScaleFactor">The scale factor of the chart.</param>
      /// <param name="oMissingValueHandling">How to handle missing values.</param>
      /// <param name="oLabel">Text to return in the calling cell.</param>
      /// <param name="oBandData">The data used to calculate and draw the band we have chosen to draw.</param>
      /// <param name="oLowerBandCol">The color that represents the lower band.</param>
      /// <param name="oMidBandCol">The color used in the central band.</param>
      /// <param name="oUpperBandCol">The color used in the top band.</param>
      /// <param name="oMedianCol">The color used in the center line drawn.</param>
      /// <param name="oPercentiles">The description of bands and their boundaries, in percentiles.</param>
      /// <returns>The text to display in the calling cell.</returns>
      private static object XL3SparkLine_Core(
        string functionName,
        object oData,
        object oOutput,
        int InRows,
        object oLineType,
        object oLineColor,
        object oPointColor,
        object oNegPointColor,
        object oPeriodLength,
        object oPeriodColor,
        object oStartColor,
        object oEndColor,
        object oMinColor,
        object oMaxColor,
        object oRefValues,
        object oRefValueColor,
        object oMin,
        object oMax,
        object oCommonScale,
        object oLowerBounds,
        object oUpperBounds,
        object oNormalBandColor,
        object oAreaColor,
        object oScaleFactor,
        object oMissingValueHandling,
        object oLabel,
        object oBandData,
        object oLowerBandCol,
        object oMidBandCol,
        object oUpperBandCol,
        object oMedianCol,
        object oPercentiles)
      {
        try
        {
          // get information on the caller such as its reference
          // on the sheet where the function is placed
          ExcelReference caller;
          string workbookname;
          string worksheetname;
          string formulaText;
          GetCallerInfo(out caller, out workbookname, out worksheetname, out formulaText);

          // find the calling workbook as represented by the internal book List
          TalmeVio.Excel.Model.Workbook book = GetWorkbook(workbookname);

          // make sure that we are referring to a known workbook
          if (book == null)
          {
            // An unknown workbook is handed off before any option parsing, because nothing can be
            // scheduled without it.
            return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);
          }

          // If InCellChartFormulae#InsertionsExecuting is true, then the insertions are being replaced so no further insertions should be scheduled
          // Check CalculateCausedByInsertions flag to avoid a circular reference when InSheetChartCalculationPolicy is FullCalculationAfterInsertion
          if (book.InCellChartFormulae.InsertionsExecuting ||
              book.InCellChartFormulae.CalculateCausedByInsertions)
          {
            // instead return whatever is in the cell
            return caller.GetValue();
          }

          object[,] data;
          if (!TryGetDataArray(oData, out data, false, false))
          {
            // if this is a string with the working... value then assume calcultions have been
            // delayed
            if (oData is string && (string)oData == WorkingValue)
            {
              return WorkingValue;
            }
            else
            {
              return "#Err!";
            }
          }

          // Options
          int linecolor = GetColorInt(GetOptionalIntParameter(oLineColor, -1));
          int pointcolor = GetColorInt(GetOptionalIntParameter(oPointColor, -1));
          int periodcolor = GetColorInt(GetOptionalIntParameter(oPeriodColor, -1));
          int negpointcolor = GetColorInt(GetOptionalIntParameter(oNegPointColor, -1));
          int periodlength = GetOptionalIntParameter(oPeriodLength, -1);
          int linetype = GetOptionalIntParameter(oLineType, -1);
          int scalefactor = GetOptionalIntParameter(oScaleFactor, -1);
          int startcolor = GetColorInt(GetOptionalIntParameter(oStartColor, -1));
          int endcolor = GetColorInt(GetOptionalIntParameter(oEndColor, -1));
          int mincolor = GetColorInt(GetOptionalIntParameter(oMinColor, -1));
          int maxcolor = GetColorInt(GetOptionalIntParameter(oMaxColor, -1));
          int normalbandcolor = GetColorInt(GetOptionalIntParameter(oNormalBandColor, -1));
          int refvaluecolor = GetColorInt(GetOptionalIntParameter(oRefValueColor, -1));
          int areacolor = GetColorInt(GetOptionalIntParameter(oAreaColor, -1));
          // Missing value handling defaults to 1 here but to -1 in the monochrome variant.
          int missingvaluehandling = GetOptionalIntParameter(oMissingValueHandling, 1);
          int commonscale = GetOptionalIntParameter(oCommonScale, -1);
          string label = GetOptionalStringParameter(oLabel, null);

          // get min and max as single or multiple values
          Double?[][] min = GetNullableDoubles(InRows, oMin);
          bool usemin = min != null;
          Double?[][] max = GetNullableDoubles(InRows, oMax);
          bool usemax = max != null;

          // standard deviations for lower bounds and upper bounds
          // can be given as arrays or as single value
          bool usestddevlower = false;
          double[][] lowerbounds = null;
          TryGetArgumentNormalBandArray(InRows, oLowerBounds, out usestddevlower, out lowerbounds);

          bool usestddevupper = false;
          double[][] upperbounds = null;
          TryGetArgumentNormalBandArray(InRows, oUpperBounds, out usestddevupper, out upperbounds);

          bool useavgref = false;
          double[][] refvals = null;
          // Reference values are read only when a reference colour is given. Text starting with
          // "@AVG" or "AVERAGE" asks for an average line. Any other text is ignored.
          if (refvaluecolor != -1)
          {
            string refs = oRefValues as string;
            if (refs != null)
            {
              // check whether the reference line is the average
              if (refs.StartsWith("@AVG", StringComparison.CurrentCultureIgnoreCase) || refs.StartsWith("AVERAGE", StringComparison.CurrentCultureIgnoreCase))
              {
                useavgref = true;
              }
            }
            else if (oRefValues is object[,])
            {
              refvals = GetDoubles(InRows, (object[,])oRefValues);
            }
            else if (oRefValues is double)
            {
              // A single number becomes a one-series, one-value array, so it is treated like a
              // range.
              refvals = new double[1][];
              refvals[0] = new double[] { (double)oRefValues };
            }
          }

          // retrieve the actually data values as an array of arrays of numbers.
          Double?[][] values = GetNullableDoubles(InRows, data);

          // with a common scale calculate min and max over the whole data
          if (commonscale == 1)
          {
            double commonMin = (from vals in values select (from val in vals select (val.HasValue ? val.Value : Double.MaxValue)).Min()).Min();
            double commonMax = (from vals in values select (from val in vals select (val.HasValue ? val.Value : Double.MinValue)).Max()).Max();

            usemin = commonMin != Double.MaxValue;
            usemax = commonMax != Double.MinValue;

            if (usemin)
            {
              min = CreateNullableDoubleArray(commonMin);
            }
            
            if (usemax)
            {
              max = CreateNullableDoubleArray(commonMax);
            }
          }

          // pick up arguments that are specific to drawing bands such as percentile bands
          // if this formula specified bands then pick up parameters values that apply to the bands
          object[,] bandData = oBandData as object[,];
          Double?[][] bandvalues = null;
          InCellBandType bandType = InCellBandType.None;
          int[] bandCols = null;
          double[][] percentiles = null;
          // The LowerBounds argument does double duty. A text value beginning with "band" (any
          // case) selects a band chart instead of a lower bound. It is still passed to
          // TryGetArgumentNormalBandArray above.
          string bandTypeText = GetOptionalStringParameter(oLowerBounds, null);
          // see if this is going to be a band representation of data
          if (bandTypeText != null && bandTypeText.ToLower().StartsWith("band"))
          {
            if (bandData != null)
            {
              bandvalues = GetNullableDoubles(InRows, bandData);
            }

            // Only the exact text "bandfill" gives a filled band. Any other "band..." text falls
            // back to a band line.
            if (bandTypeText.ToLower() == "bandfill")
            {
              bandType = InCellBandType.Fill;
            }
            else
            {
              bandType = InCellBandType.FitToBands;
            }

            // retrieve colors and percentiles
            bandCols = new int[] { GetColorInt(GetOptionalIntParameter(oLowerBandCol, -1)), GetColorInt(GetOptionalIntParameter(oMidBandCol, -1)), GetColorInt(GetOptionalIntParameter(oMedianCol, -1)), GetColorInt(GetOptionalIntParameter(oUpperBandCol, -1)) };
            // If no percentiles are given, the bands fall at the quartiles: 0, 25, 50, 75 and 100.
            percentiles = GetQualititiveRanges(InRows, oPercentiles, new double[] { 0, 25, 50, 75, 100 });
          }

          // The output location is taken from this function's formula text, at argument position
          // 1, rather than from the evaluated oOutput value. It is treated as an address. If it
          // cannot be found, the formula reports an error.
          string cell = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formulaText, functionName, 1);
          if (string.IsNullOrEmpty(cell))
          {
            return "#Err!";
          }
          // Drawing is deferred as a pending action keyed by the calling cell. A recalculation of
          // the same formula replaces its earlier action instead of queueing a second drawing.
          book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, caller, true)] = new Action(() =>
          {
            Point pt;
            TalmeVio.Model.Worksheet sheet;
            // If the address cannot be resolved when the action runs, nothing is drawn. The cell
            // keeps the label returned below.
            if (!GetAddressInfo(book, cell, worksheetname, out sheet, out pt))
            {
              return;
            }

            // arguments for drawing the sparkline
            MicroLineArguments args = new MicroLineArguments();

            // want to move cell for sparkline drawing when rows or columns are different
            int movx = InRows == 0 ? 1 : 0;
            int movy = InRows != 0 ? 1 : 0;

            // loop over all values and draw the chart as sub charts
            for (int i = 0; i < values.Length; i++)
            {
              // Only the first entry of each row of the min and max arrays is used per series. A
              // series past the end of these arrays gets no limit.
              Double? rowMin = min != null && min.Length > i ? min[i][0] : null;
              Double? rowMax = max != null && max.Length > i ? max[i][0] : null;
              args.Add(new MicroLineArgument(pt, values[i], null, null, rowMin, rowMax, null));
              pt = new Point(pt.X + movx, pt.Y + movy);
            }

            // The sheet-wide min and max come from the first entry only. The 0 fallback is
            // harmless because usemin or usemax is false whenever it applies.
            Double? lower = usemin && min != null && min.Length > 0 && min[0].Length > 0 ? min[0][0] : null;
            Double? upper = usemax && max != null && max.Length > 0 && max[0].Length > 0 ? max[0][0] : null;

            sheet.AddSparkLine(null, args, linecolor, pointcolor, periodcolor,
            periodlength, linetype, scalefactor, startcolor, endcolor,
            mincolor, maxcolor, normalbandcolor, usestddevlower, lowerbounds,
            usestddevupper, upperbounds, 0, refvaluecolor, useavgref,
            refvals, usemin, lower ?? 0, usemax, upper ?? 0, missingvaluehandling, areacolor, negpointcolor, bandType, bandvalues, bandCols, percentiles);
          });

          // return value inserted now
          return label != null ? label : "InCell Chart";
        }
        catch (Exception exc)
        {
          // report the exception
          OnFunctionException(exc);
          // Exceptions are reported and turned into a formula result, so Excel never sees them.
          return FormulaExceptionThrown(exc);
        }
      }

      /// <summary>
      /// Adds monochrome sparklines in the current cell.
      /// </summary>
      /// <param name="oData">Data to chart</param>
      /// <param name="oLineType">Line Type</param>
      /// <param name="oScaleFactor">Scale Factor</param>
      /// <param name="oMin">Min Color</param>
      /// <param name="oMax">Max Color</param>
      /// <param name="oMissingValueHandling">Missing Value Handling</param>
      /// <returns></returns>
      [ExcelFunction(Description = "Inserts a monochrome sparklines in the cell.", Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
      public static object XL3SparkLineM(
        [ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
        [Optional, ExcelArgument(Name = "LineType", Description = "Line Type")] object oLineType,
        [Optional, ExcelArgument(Name = "ScaleFactor", Description = "Scale Factor")] object oScaleFactor,
        [Optional, ExcelArgument(Name = "MinColor", Description = "Min Color")] object oMin,
        [Optional, ExcelArgument(Name = "MaxColor", Description = "Max Color")] object oMax,
        [Optional, ExcelArgument(Name = "MissingValueHandling", Description = "Missing Value Handling")] object oMissingValueHandling )
      {
        try
        {
          ExcelReference caller;
          string workbookname;
          string worksheetname;

          GetCallerInfo(out caller, out workbookname, out worksheetname);

          TalmeVio.Excel.Model.Workbook book = GetWorkbook(workbookname);

          // make sure that we are referring to a known workbook
          if (book == null)
          {
            return HandleBookIsUnknown(workbookname, worksheetname, caller.ColumnFirst, caller.RowFirst);
          }

          // The chart goes in the calling cell itself, with X as the column and Y as the row.
          Point pt = new Point(caller.ColumnFirst, caller.RowFirst);

          return XL3SparkLineMImpl(book, worksheetname, pt, oData, oLineType, oScaleFactor, oMin, oMax, oMissingValueHandling);
        }
        catch (Exception exc)
        {
          OnFunctionException(exc);
          return FormulaExceptionThrown(exc);
        }
      }

      /// <summary>
      /// Implementation of the monochrome sparkline for a given cell.
      /// </summary>
      /// <param name="book"></param>
      /// <param name="worksheetname"></param>
      /// <param name="pt"></param>
      /// <param name="oData"></param>
      /// <param name="oLineType"></param>
      /// <param name="oScaleFactor"></param>
      /// <param name="oMin"></param>
      /// <param name="oMax"></param>
      /// <param name="oMissingValueHandling"></param>
      /// <returns></returns>
      public static string XL3SparkLineMImpl(
        TalmeVio.Excel.Model.Workbook book,
        string worksheetname,
        Point pt,
        object oData,
        object oLineType,
        object oScaleFactor,
        object oMin,
        object oMax,
        object oMissingValueHandling)
      {
        // if the data range coming back from the function argument is not array of numbers then return an error.
        object[,] data;
        if (!TryGetDataArray(oData, out data, false, false))
        {
          return "#Err!";
        }

        // Options
        int linetype = GetOptionalIntParameter(oLineType, -1);
        int scalefactor = GetOptionalIntParameter(oScaleFactor, -1);
        int missingvaluehandling = GetOptionalIntParameter(oMissingValueHandling, -1);

        // NaN marks an omitted limit. Any real number, including 0, enables it.
        double min = GetOptionalDoubleParameter(oMin, double.NaN);
        bool usemin = !double.IsNaN(min);

        double max = GetOptionalDoubleParameter(oMax, double.NaN);
        bool usemax = !double.IsNaN(max); ;

        // The limits are converted to nullable values because the renderer takes null as "no
        // limit".
        Double? omin = !usemin ? (Double?)null : min;
        Double? omax = !usemax ? (Double?)null : max;

        // Orientation is inferred from the data's shape, since this variant has no InRows
        // argument.
        Double?[][] values = GetNullableDoubles(IsDataInRows(data), data);

        // get miniaturized sparkline values array
        if (values.Length > 0)
        {
          // The -1 arguments and deactivated band and reference types turn colour features off.
          // Only line type, scale, limits and missing handling affect the result.
          InCellFormatterCollection oRes = InCellChartRenderer.GenerateLine(
          values[0], -1, -1, -1, -1, (InCellLineType)linetype, scalefactor, -1,
          -1, -1, -1, -1, InCellNormalBandType.Deactivated, InCellNormalBandType.Deactivated, null, null, -1, -1, InCellRefLineType.Deactivated, null,
          omin, omax, -1, (InCellMissingValueType)missingvaluehandling, -1, InCellBandType.None, null, null, null);

          // apply the font the rendered text needs
          if (oRes.FontName != null)
          {
            // This is keyed by the cell, so repeated recalculation keeps only one font change per
            // cell.
            book.InCellChartFormulae.PendingInsertions[GetIncellChartKey(worksheetname, pt, false)] = () =>
            {
              book.Worksheets[worksheetname].Cells[pt].FontFamily = oRes.FontName;
            };
          }

          return oRes.Value;
        }
        // Empty data gives an empty cell rather than an error.
        return "";
      }

      /// <summary>
      /// Adds colored columns in the specified cell.  Applies to the current workbook.
      /// </summary>
      /// <param name="oData">Data to chart</param>
      /// <param name="oOutput">Chart Location</param>
      /// <param name="InRows">Data Orientation</param>
      /// <param name="oBarColor">Bar Color</param>
      /// <param name="oBarNegColor">Negative Bar Color</param>
      /// <param name="oColumnWidth">Column Width</param>
      /// <param name="oPeriodLength">Period Length</param>
      /// <param name="oPeriodColor">Period Color</param>
      /// <param name="oPeriodNegColor">Negative Period Color</param>
      /// <param name="oStartColor">Start Color</param>
      /// <param name="oEndColor">End Color</param>
      /// <param name="oMinColor">Min Color</param>
      /// <param name="oMaxColor">Max Color</param>
      /// <param name="oRefValues">Reference Values</param>
      /// <param name="oRefValueColor">Reference Value Color</param>
      /// <param name="oMin">Minimum</param>
      /// <param name="oMax">Maximum</param>
      /// <param name="oCommonScale">Common Scale</param>
      /// <param name="oLabel">Label</param>
      /// <returns></returns>
      [ExcelFunction(Description = "Inserts colored columns in cells.", Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true)]
      public static object XL3SparkColumns(
        [ExcelArgument(Name = "Data", Description = "Data to chart")] object oData,
        [ExcelArgument(Name = "Output", Description = "Chart Location")] object oOutput,
        [ExcelArgument(Name = "InRows", Description = "Data Orientation")] int InRows,
        [Optional, ExcelArgument(Name = "BarColor", Description = "Bar Color")] object oBarColor,
        [Optional, ExcelArgument(Name = "NegativeBarColor", Description = "Negative Bar Color")] object oBarNegColor,
        [Optional, ExcelArgument(Name = "ColumnWidth", Description = "Column Width")] object oColumnWidth,
        [Optional, ExcelArgument(Name = "PeriodLength", Description = "Period Length")] object oPeriodLength,
        [Optional, ExcelArgument(Name = "PeriodColor", Description = "Period Color")] object oPeriodColor,
        [Optional, ExcelArgument(Name = "NegativePeriodColor", Description = "Negative Period Color")] object oPeriodNegColor,
        [Optional, ExcelArgument(Name = "StartColor", Description = "Start Color")] object oStartColor,
        [Optional, ExcelArgument(Name = "EndColor", Description = "End Color")] object oEndColor,
        [Optional, ExcelArgument(Name = "MinColor", Description = "Min Color")] object oMinColor,
        [Optional, ExcelArgument(Name = "MaxColor", Description = "Max Color")] object oMaxColor,
        [Optional, ExcelArgument(Name = "ReferenceValues", Description = "Reference Values")] object oRefValues,
        [Optional, ExcelArgument(Name = "ReferenceValueColor", Description = "Reference Value Color")] object oRefValueColor,
        [Optional, ExcelArgument(Name = "Minimum", Description = "Minimum")] object oMin,
        [Optional, ExcelArgument(Name = "Maximum", Description = "Maximum")] object oMax,
        [Optional, ExcelArgument(Name = "CommonScale", Description = "Common Scale")] object oCommonScale,
        [Optional, ExcelArgument(Name = "Label", Description = "Label")] object oLabel)
      {
        // The upper-case function name is used to find this call's arguments inside the formula
        // text.
        return XL3SparkColumns_Core("XL3SPARKCOLUMNS", oData, oOutput, InRows, oBarColor, oBarNegColor, oColumnWidth, oPeriodLength, oPeriodColor, oPeriodNegColor, oStartColor, oEndColor, oMinColor, oMaxColor, oRefValues, oRefValueColor, oMin, oMax, oCommonScale, oLabel);
      }
    }
  }
