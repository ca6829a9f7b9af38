using System;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  /// <summary>
  /// Base class for RalteTra functions
  /// </summary>
  internal abstract class Function : SpreadsheetFunctions.Function
  {
    /// <inheritdoc/>
    public Function(string name, Volatility volatility, ValueType returnType) : base(name, volatility, returnType)
    {
    }

    /// <summary>
    /// If the data is in less rows than columns, transpose to process it along the columns
    /// </summary>
    /// <param name="rows"></param>
    /// <param name="cols"></param>
    /// <returns>True if processing along rows, false if along columns</returns>
    protected static bool DataInRows(ref int rows, ref int cols)
    {
      // Ties count as rows, so a 1x1 or square range keeps its orientation and only wide ranges
      // are swapped. After the call, rows always holds the longer extent.
      if (rows >= cols)
        return true;

      (rows, cols) = (cols, rows);

      return false;
    }

    /// <summary>
    /// Get the array value, rotating the view to optimise by rows or columns
    /// </summary>
    protected static IValue GetArrayValue(IArguments arguments, int index, int row, int column, bool inRows)
    {
      // Callers always index along the long axis as "row". When the data runs across columns, the
      // indices are swapped back before reading the real array.
      return inRows ? arguments.GetArrayValue(index, row, column) : arguments.GetArrayValue(index, column, row);
    }

    /// <summary>
    /// Load an array item or 0 at the correct orientation. Returns as double.
    /// </summary>
    protected static double GetArrayValueAsDouble(IArguments arguments, int index, int row, int column, bool inRows)
    {
      IValue value = GetArrayValue(arguments, index, row, column, inRows);
      // Text, blanks and errors all read as 0, so they can never break a running min or max.
      if (!value.IsNumber)
        return 0;

      return value.Number;
    }

    /// <summary>
    /// Load an array item or null at the correct orientation. Returns as nullable double.
    /// </summary>
    protected static double? GetArrayValueAsNullableDouble(IArguments arguments, int index, int row, int column, bool inRows)
    {
      IValue value = GetArrayValue(arguments, index, row, column, inRows);
      // Non-numbers become null so callers can tell a missing point from a real zero.
      if (!value.IsNumber)
        return null;

      return value.Number;
    }

    /// <summary>
    /// Get an optional string, or null if not provided.
    /// </summary>
    protected static string GetOptionalString(IArguments arguments, int index)
    {
      // Optional trailing arguments may be left off entirely, so the index is checked before it is
      // read.
      if (index >= arguments.Count)
        return null;

      IValue value = arguments[index];
      if (!value.IsText)
        return null;

      return value.Text;
    }

    /// <summary>
    /// Get an optional number, or null if not provided.
    /// </summary>
    protected static double? GetOptionalDouble(IArguments arguments, int index)
    {
      if (index >= arguments.Count)
        return null;

      IValue value = arguments[index];
      if (!value.IsNumber)
        return null;

      return value.Number;
    }

    /// <summary>
    /// Attempt to detects whether a value contains the totals marker
    /// </summary>
    protected static bool IsTotal(IValue cat)
    {
      // Only text cells can be a totals marker. Numbers and errors always return false.
      if (cat.Type == ValueType.Text)
      {
        string txt = cat.Text;
        if (txt == "=" || txt == "X" || txt == "x")
          return true;
      }

      return false;
    }

    /// <summary>
    /// Processes two arrays and returns either the diffs, or an empty array
    /// if not both arrays are viable given the supplied arguments
    /// </summary>
    protected static double[,] CalculateDiffs(IArguments arguments, int baseArg, int compArg, bool retPos, bool retNeg, bool retZero, bool asPercentage)
    {
      double?[,] calculated = CalculateDiffsOrNull(arguments, baseArg, compArg, retPos, retNeg, retZero, asPercentage);

      // The size comes from Length, which is right only because CalculateDiffsOrNull always
      // returns a single-column array.
      double[,] output = new double[calculated.Length, 1];
      for (int i = 0; i < calculated.Length; i++)
        output[i, 0] = calculated[i, 0] ?? 0;

      return output;
    }

    /// <summary>
    /// Processes two arrays and returns either the diffs, or an array of NA
    /// if not both arrays are viable given the supplied arguments
    /// </summary>
    protected static object[,] CalculateDiffsOrNA(IArguments arguments, int baseArg, int compArg, bool retPos, bool retNeg, bool retZero, bool asPercentage)
    {
      double?[,] calculated = CalculateDiffsOrNull(arguments, baseArg, compArg, retPos, retNeg, retZero, asPercentage);

      object[,] output = new object[calculated.Length, 1];
      for (int i = 0; i < calculated.Length; i++)
        output[i, 0] = calculated[i, 0] == null ? (object)SpreadsheetGear.ValueError.NA : calculated[i, 0] ?? 0;

      return output;
    }

    private static double?[,] CalculateDiffsOrNull(IArguments arguments, int baseArg, int compArg, bool retPos, bool retNeg, bool retZero, bool asPercentage)
    {
      // Both arrays are reduced to their long axis. Only the first cell across the short axis
      // (index 0) is read.
      arguments.GetArrayDimensions(baseArg, out int baseRows, out int baseCols);
      arguments.GetArrayDimensions(compArg, out int compRows, out int compCols);

      // The orientation comes from the base array alone and is reused for the comparison array.
      // Both are expected to lie the same way.
      bool inRows = DataInRows(ref baseRows, ref baseCols);
      DataInRows(ref compRows, ref compCols);

      // Extra rows in the longer array are ignored. For example, base 5 rows and comparison 3 rows
      // gives 3 outputs.
      double?[,] output = new double?[Math.Min(baseRows, compRows), 1];
      for (int r = 0; r < baseRows && r < compRows; r++)
      {
        double? baseVal = GetArrayValueAsNullableDouble(arguments, baseArg, r, 0, inRows);
        double? compVal = GetArrayValueAsNullableDouble(arguments, compArg, r, 0, inRows);

        double? value = null;

        if (baseVal != null && compVal != null)
        {
          // The difference is comparison minus base, so a positive value means the comparison is
          // above the base.
          double diff = compVal.Value - baseVal.Value;
          // The flags pick which signs survive. A row that fails the filter stays null instead of
          // becoming 0.
          if ((retPos && diff > 0) || (retNeg && diff < 0) || (retZero && diff == 0))
          {
            if (asPercentage)
            {
              // A zero base gives no percentage, and the row stays null, so no division by zero
              // happens. For example, base 200 and comparison 250 gives 25.
              if (baseVal.Value != 0)
                value = diff / baseVal.Value * 100;
            }
            else
              value = diff;
          }
        }

        output[r, 0] = value;
      }

      return output;
    }

    /// <summary>
    /// Apply Math.Abs() to every item in the existing array
    /// </summary>
    protected static void ToAbs(double[,] vals)
    {
      // The bounds are read from the array, so a non-zero lower bound also works.
      int rowMin = vals.GetLowerBound(0);
      int rowMax = vals.GetUpperBound(0);
      int colMin = vals.GetLowerBound(1);
      int colMax = vals.GetUpperBound(1);
      for (int r = rowMin; r <= rowMax; r++)
        for (int c = colMin; c <= colMax; c++)
          vals[r, c] = Math.Abs(vals[r, c]);
    }
  }
}
