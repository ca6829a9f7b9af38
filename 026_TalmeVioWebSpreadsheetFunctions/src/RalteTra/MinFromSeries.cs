/*
 * Returns the smallest number in the first row or column of argument 0, whichever runs along the
 * longer dimension. Non-numbers read as 0, and the running min starts at 0, so the result is never
 * positive and an empty series gives 0.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  /// <summary>
  /// Get the minimum value from a series
  /// </summary>
  internal class MinFromSeries : Function
  {
    /// <inheritdoc/>
    public MinFromSeries(string prefix) : base(prefix + "MinFromSeries", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      arguments.GetArrayDimensions(0, out int rows, out int cols);
      bool inRows = DataInRows(ref rows, ref cols);
      double min = 0;

      for (int r = 0; r < rows; r++)
      {
        double y = GetArrayValueAsDouble(arguments, 0, r, 0, inRows);
        min = System.Math.Min(min, y);
      }

      arguments.ClearError();
      result.Number = min;
    }
  }
}
