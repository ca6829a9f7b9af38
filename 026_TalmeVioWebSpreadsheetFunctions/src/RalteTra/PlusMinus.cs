/*
 * PlusMinusBase turns two series into a one-column array of differences (comparison minus base).
 * It keeps only the signs selected by its constructor flags and fills every other row with #N/A.
 * Subclasses set just the flags and the argument positions. PlusMinusDotYValues ignores the data
 * values and returns a fixed rising sequence of y positions, one per series item.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  internal abstract class PlusMinusBase : Function
  {
    private bool _returnPositive;
    private bool _returnNegative;
    private bool _returnZero;

    #region Abstract arguments

    protected abstract int baseArg { get; }
    protected abstract int compArg { get; }
    /// <summary>
    /// This is the position of the optional mode argument. When it is missing, not a number, or 0,
    /// the result is percentage differences; any other number gives absolute differences.
    /// </summary>
    protected abstract int asPctArg { get; }
    #endregion Abstract arguments

    /// <inheritdoc/>
    public PlusMinusBase(string name, bool returnPositive, bool returnNegative, bool returnZero) : base(name, Volatility.NotVolatile, ValueType.Number)
    {
      _returnPositive = returnPositive;
      _returnNegative = returnNegative;
      _returnZero = returnZero;
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // Example: with the argument absent, null becomes 0 and the mode is percentage; with 1 the
      // mode is absolute.
      bool asPercentage = GetOptionalDouble(arguments, asPctArg).GetValueOrDefault() == 0;

      // A row is #N/A when either cell is not a number, when the difference has an unselected
      // sign, or when the base is 0 in percentage mode. The array's length is the shorter of the
      // two series.
      object[,] values = CalculateDiffsOrNA(arguments, baseArg, compArg, _returnPositive, _returnNegative, _returnZero, asPercentage);

      arguments.ClearError();
      result.SetArray(values);
    }
  }

  internal class PlusMinusPositive : PlusMinusBase
  {
    /// <inheritdoc/>
    public PlusMinusPositive(string prefix) : base(prefix + "PlusMinusPositive", true, false, false)
    {
    }

    /// <inheritdoc/>
    protected override int baseArg => 1;

    /// <inheritdoc/>
    protected override int compArg => 2;
    /// <inheritdoc/>
    protected override int asPctArg => 8;
  }

  internal class PlusMinusNegative : PlusMinusBase
  {
    /// <inheritdoc/>
    public PlusMinusNegative(string prefix) : base(prefix + "PlusMinusNegative", false, true, false)
    {
    }

    /// <inheritdoc/>
    protected override int baseArg => 1;

    /// <inheritdoc/>
    protected override int compArg => 2;
    /// <inheritdoc/>
    protected override int asPctArg => 8;
  }

  /// <summary>
  /// Unlike the positive and negative variants, this keeps every sign, zero included, and reads its
  /// series from arguments 0 and 1 with the mode at 4 rather than 1, 2 and 8.
  /// </summary>
  internal class PlusMinusLabels : PlusMinusBase
  {
    /// <inheritdoc/>
    public PlusMinusLabels(string prefix) : base(prefix + "PlusMinusLabels", true, true, true)
    {
    }

    /// <inheritdoc/>
    protected override int baseArg => 0;

    /// <inheritdoc/>
    protected override int compArg => 1;
    /// <inheritdoc/>
    protected override int asPctArg => 4;
  }

  internal class PlusMinusDotYValues : Function
  {
    /// <inheritdoc/>
    public PlusMinusDotYValues(string prefix) : base(prefix + "PlusMinusDotYValues", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      arguments.GetArrayDimensions(0, out int rows, out int cols);
      // Only the longer dimension of argument 0 is used, as the count of results; its values are
      // never read.
      DataInRows(ref rows, ref cols);

      double[,] values = new double[rows, 1];
      double y = 2;
      // y = 2 * 4^r, so the results are sqrt(2) * 2^r: about 1.41, 2.83, 5.66 and so on. A double
      // holds these powers of two exactly for long series.
      for (int r = 0; r < rows; r++, y *= 4)
        values[r, 0] = System.Math.Sqrt(y);

      arguments.ClearError();
      result.SetArray(values);
    }
  }
}
