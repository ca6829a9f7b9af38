/*
 * Computes one number, in the units of the chart's value axis, giving how far a data label reaches
 * past the data range. The min and max come from the first cell of arguments 0 and 1 (a non-number
 * reads as 0) and are widened so the range always includes zero. For vertical layouts the label
 * width is estimated from the number format in argument 4 and subtracted from the available
 * points. Horizontal layouts scale the available space by a fixed curve instead. The result is 0
 * when the side being offset sits at zero or the range is empty.
 */
using SpreadsheetGear.CustomFunctions;
using System;
using System.Globalization;
using System.Linq;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  internal class LabelOffset : Function
  {
    private const int argMin = 0;
    private const int argMax = 1;
    private const int argSpaceInPoints = 2;
    private const int argFontSize = 3;
    private const int argFormat = 4;
    private const int argMaxOffset = 5;
    private const int argVertical = 6;
    private const int argFactor = 7;

    /// <inheritdoc />
    public LabelOffset(string prefix) : base(prefix + "LabelOffset", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc />
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      double minBase = GetArrayValueAsDouble(arguments, argMin, 0, 0, true);
      double minDbl = Math.Min(0, minBase);
      double maxBase = GetArrayValueAsDouble(arguments, argMax, 0, 0, true);
      double maxDbl = Math.Max(0, maxBase);
      double spaceInPoints = arguments.GetNumber(argSpaceInPoints);
      double fontSize = arguments.GetNumber(argFontSize);
      string format = arguments.GetText(argFormat);
      bool maxOffset = arguments.GetLogical(argMaxOffset);
      bool vertical = arguments.GetLogical(argVertical);
      double factor = arguments.GetNumber(argFactor);
      double range = maxDbl - minDbl;
      double labelOffset = 0;

      // The offset is 0 when the labelled side is at zero: the max side with no positive values,
      // or the min side with no negative values. A zero range is also caught here, because the
      // helpers divide by range.
      if ((maxDbl == 0 && maxOffset) || (minDbl == 0 && !maxOffset) || range == 0)
        labelOffset = 0;
      else if (vertical)
        labelOffset = GetVerticalLabelOffset(spaceInPoints, fontSize, minDbl, maxDbl, maxOffset, factor, range, format);
      else
        labelOffset = GetHorizontalLabelOffset(spaceInPoints, fontSize, factor, range);

      arguments.ClearError();
      result.Number = labelOffset;
    }

    private double GetVerticalLabelOffset(double spaceInPoints,
                                          double fontSize,
                                          double minDbl,
                                          double maxDbl,
                                          bool maxOffset,
                                          double factor,
                                          double range,
                                          string format)
    {
      // The format uses "|" where a quote character is meant, so it is turned back into a quote
      // before PercentageFormat looks for a quoted "%".
      format = format.Replace("|", "\"");
      double totalLabelLength = GetTotalLabelLength(minDbl, maxDbl, format, maxOffset);
      const double fontFactor = 0.6;
      double textSize = fontSize * fontFactor;

      // Here factor counts as extra characters of label width. Only one label width is taken from
      // the space when one side is zero, and two when the data crosses zero. Example: fontSize 10
      // gives textSize 6; length 4 plus factor 0 is 4; with 200 points and min 0 that leaves 176;
      // range 100 gives 1.76 points per value, so the offset is 6 / 1.76 * 4, about 13.6.
      totalLabelLength += factor;
      spaceInPoints = minDbl == 0 || maxDbl == 0
        ? Math.Max(0, spaceInPoints - textSize * totalLabelLength)
        : Math.Max(0, spaceInPoints - textSize * totalLabelLength * 2);

      double pointsPerValue = spaceInPoints / range;
      return pointsPerValue == 0 ? 0 : textSize / pointsPerValue * totalLabelLength;
    }

    private double GetTotalLabelLength(double minDbl, double maxDbl, string format, bool maxOffset)
    {
      return GetTotalLabelLength(maxOffset ? maxDbl : minDbl, format);
    }

    private double GetTotalLabelLength(double value, string format)
    {
      int scale = GetScaleFromFormat(format);
      int decimalPlaces = GetDecimalPlacesFromFormat(format);

      // The value is truncated to an int before scaling. Example: 12345.6 with scale 1000 gives
      // 12345 / 1000 = 12, so 2 digits; signs are then stripped.
      int scaled = (int)value / scale;
      int scaledLength = scaled.ToString(CultureInfo.InvariantCulture).Replace("-", string.Empty).Replace("+", string.Empty).Length;

      if (PercentageFormat(format))
        scaledLength += 2;

      scaledLength += GetSymbolLength(format);
      // Decimal places add one character each, plus 0.5 for the decimal point. Example: "0.00"
      // adds 2.5.
      return decimalPlaces > 0
        ? scaledLength + decimalPlaces + 0.5
        : scaledLength;
    }

    private static int GetSymbolLength(string format)
    {
      if (format.Contains("$") || format.Contains("€") || format.Contains("£") || format.Contains("%"))
        return 1;

      if (format.Contains("EUR") || format.Contains("USD") || format.Contains("GBP"))
        return 3;

      if (format.Contains("pp"))
        return 2;

      return 0;
    }

    internal static bool ShouldPrependTheSymbol(string symbol)
    {
      return symbol == "$" || symbol == "£";
    }

    internal static string GetSymbol(string format)
    {
      if (format.Contains("$"))
        return "$";

      if (format.Contains("£"))
        return "£";

      // The symbol is whatever follows the last comma or zero. When neither is present, -1 + 1
      // gives 0 and the whole format is returned. A format ending in a zero, such as "0.00",
      // returns an empty string.
      int indexOfStartOfSymbol = Math.Max(format.LastIndexOf(','), format.LastIndexOf('0')) + 1;
      if (format.Length <= indexOfStartOfSymbol)
        return string.Empty;

      return format.Substring(indexOfStartOfSymbol);
    }

    internal static bool PercentageFormat(string format)
    {
      // && binds tighter than ||. A bare % counts unless it appears only as a quoted literal, and
      // the form %"%" counts as well.
      return format.Contains("%") && !format.Contains("\"%\"") || format.Contains("%\"%\"");
    }

    internal static int GetDecimalPlacesFromFormat(string format)
    {
      // Example: "0.00" has 3 zeros, so 2 places; "#,##0" gives 0. A format with no zeros gives
      // -1, which the > 0 check treats as no decimals.
      return format.Count(c => c == '0') - 1;
    }

    internal static int GetScaleFromFormat(string format)
    {
      bool absoluteFormat = IsAbsoluteFormat(format);
      // Each trailing comma scales by 1000; the grouping comma in "#,##" is not counted. Example:
      // "#,##0," has 2 commas minus 1, so the scale is 1000; "0.0,," gives 1,000,000.
      int comma = format.Count(c => c == ',') - (absoluteFormat ? 1 : 0);
      return (int)Math.Pow(1000, comma);
    }

    private static bool IsAbsoluteFormat(string format)
    {
      return format.Contains("#,##");
    }

    private double GetHorizontalLabelOffset(double spaceInPts, double fontSize, double factor, double range)
    {
      // This multiplies the space by (s + 70) / 300. Example: 230 points stays 230, while 80
      // points becomes 80 * 150 / 300 = 40.
      spaceInPts /= 300.0 / (spaceInPts + 70.0);

      double pointsPerValue = spaceInPts / range;
      if (pointsPerValue == 0)
        return 0;

      double factorator = 1 + factor;
      return fontSize / pointsPerValue * factorator;
    }
  }
}
