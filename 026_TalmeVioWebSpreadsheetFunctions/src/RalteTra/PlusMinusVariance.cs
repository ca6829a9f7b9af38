/*
 * Variance chart helpers built on the shared difference routine. PlusMinusVarianceBase always
 * returns percentage differences, with unselected or unusable rows set to 0 rather than #N/A. The
 * ACTV functions return absolute differences, text labels for them, the lower of two series per
 * row, and a copy of a third series. Each series is read along its longer dimension, and paired
 * series are cut to the shorter length.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  internal abstract class PlusMinusVarianceBase : Function
  {
    protected bool _returnPositive;
    protected bool _returnNegative;
    protected bool _returnZero;

    #region Abstract arguments

    protected abstract int baseArg { get; }
    protected abstract int compArg { get; }
    #endregion Abstract arguments

    /// <inheritdoc/>
    public PlusMinusVarianceBase(string name, bool returnPositive, bool returnNegative, bool returnZero) : base(name, Volatility.NotVolatile, ValueType.Number)
    {
      _returnPositive = returnPositive;
      _returnNegative = returnNegative;
      _returnZero = returnZero;
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // Percentage mode is fixed here, so a zero base yields 0 for that row instead of a division.
      double[,] values = CalculateDiffs(arguments, baseArg, compArg, _returnPositive, _returnNegative, _returnZero, true);

      arguments.ClearError();
      result.SetArray(values);
    }
  }

  internal class PlusMinusPositiveLabels : PlusMinusVarianceBase
  {
    /// <inheritdoc/>
    public PlusMinusPositiveLabels(string prefix) : base(prefix + "PlusMinusPositiveLabels", true, false, false)
    {
    }

    /// <inheritdoc/>
    protected override int baseArg => 0;

    /// <inheritdoc/>
    protected override int compArg => 1;
  }

  internal class PlusMinusNegativeLabels : PlusMinusVarianceBase
  {
    /// <inheritdoc/>
    public PlusMinusNegativeLabels(string prefix) : base(prefix + "PlusMinusNegativeLabels", false, true, false)
    {
    }

    /// <inheritdoc/>
    protected override int baseArg => 0;

    /// <inheritdoc/>
    protected override int compArg => 1;
  }

  internal class VarianceACTVDeviationLabelsXValues : Function
  {
    /// <inheritdoc/>
    public VarianceACTVDeviationLabelsXValues(string prefix) : base(prefix + "VarianceACTVDeviationLabelsXValues", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // The base is argument 3 and the comparison is argument 0, so each label is argument 0 minus
      // argument 3. All signs are kept and the values are absolute. A row lacking two numbers
      // becomes 0, not blank.
      double[,] values = CalculateDiffs(arguments, 3, 0, true, true, true, false);

      // A missing or non-text format becomes "", which double.ToString treats like the general
      // format. No culture is passed, so the current culture decides separators.
      string format = GetOptionalString(arguments, 5) ?? "";

      object[,] output = new object[values.Length, 1];
      for (int i = 0; i < values.Length; i++)
        output[i, 0] = values[i, 0].ToString(format);

      arguments.ClearError();
      result.SetArray(output);
    }
  }

  internal class VarianceACTVNegative : Function
  {
    /// <inheritdoc/>
    public VarianceACTVNegative(string prefix) : base(prefix + "VarianceACTVNegative", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // Only rows where the comparison is below the base survive, and ToAbs then makes them
      // positive. Example: base 10, comparison 7 gives -3, shown as 3. Other rows stay 0.
      double[,] values = CalculateDiffs(arguments, 0, 1, false, true, false, false);
      ToAbs(values);

      arguments.ClearError();
      result.SetArray(values);
    }
  }

  internal class VarianceACTVPositive : Function
  {
    /// <inheritdoc/>
    public VarianceACTVPositive(string prefix) : base(prefix + "VarianceACTVPositive", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // Only rows where the comparison exceeds the base keep their difference; the rest are 0.
      double[,] values = CalculateDiffs(arguments, 0, 1, true, false, false, false);

      arguments.ClearError();
      result.SetArray(values);
    }
  }

  internal class VarianceACTVOffset : Function
  {
    /// <inheritdoc/>
    public VarianceACTVOffset(string prefix) : base(prefix + "VarianceACTVOffset", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      arguments.GetArrayDimensions(0, out int baseRows, out int baseCols);
      arguments.GetArrayDimensions(1, out int compRows, out int compCols);
      bool inRows = DataInRows(ref baseRows, ref baseCols);
      DataInRows(ref compRows, ref compCols);

      // Each row holds the lower of the two values, for example base 5 and comparison 8 give 5.
      // Rows where either cell is not a number hold #N/A.
      object[,] output = new object[System.Math.Min(baseRows, compRows), 1];
      for (int r = 0; r < baseRows && r < compRows; r++)
      {
        double? baseVal = GetArrayValueAsNullableDouble(arguments, 0, r, 0, inRows);
        double? compVal = GetArrayValueAsNullableDouble(arguments, 1, r, 0, inRows);

        object value = SpreadsheetGear.ValueError.NA;

        if (baseVal != null && compVal != null)
          value = System.Math.Min(baseVal.Value, compVal.Value);

        output[r, 0] = value;
      }

      arguments.ClearError();
      result.SetArray(output);
    }
  }

  internal class VarianceACTVSeries : Function
  {
    /// <inheritdoc/>
    public VarianceACTVSeries(string prefix) : base(prefix + "VarianceACTVSeries", Volatility.NotVolatile, ValueType.Number)
    {
    }

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // Copies the series in argument 2 into a single column, with non-numbers as 0.
      arguments.GetArrayDimensions(2, out int rows, out int cols);
      bool inRows = DataInRows(ref rows, ref cols);
      double[,] output = new double[rows, 1];

      for (int r = 0; r < rows; r++)
      {
        double y = GetArrayValueAsDouble(arguments, 2, r, 0, inRows);
        output[r, 0] = y;
      }

      arguments.ClearError();
      result.SetArray(output);
    }
  }
}
