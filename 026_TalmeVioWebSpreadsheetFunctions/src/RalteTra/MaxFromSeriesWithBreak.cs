/*
 * Returns the largest number in the first row or column of argument 0, whichever runs along the
 * longer dimension. Non-numbers read as 0, and the running max starts at 0, so the result is never
 * negative and an empty series gives 0.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  /// <summary>
  /// Get the maximum value from a data series
  /// </summary>
  internal class MaxFromSeriesWithBreak : Function
  {
    /// <inheritdoc/>
    public MaxFromSeriesWithBreak(string prefix) : base(prefix + "MaxFromSeriesWithBreak", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      arguments.GetArrayDimensions(0, out int rows, out int cols);
      bool inRows = DataInRows(ref rows, ref cols);
      double max = 0;

      for (int r = 0; r < rows; r++)
      {
        double y = GetArrayValueAsDouble(arguments, 0, r, 0, inRows);
        max = System.Math.Max(max, y);
      }

      arguments.ClearError();
      result.Number = max;
    }
  }
}
