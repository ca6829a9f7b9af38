using SpreadsheetGear.CustomFunctions;
using System;

namespace TalmeVio.Web.SpreadsheetFunctions.RalteTra
{
  /// <summary>
  /// Calculate the minimum difference in the absolute or percentage difference from
  /// the base; potentially positive or negative, depending on whether the variances
  /// are positive or negative
  /// </summary>
  internal class MinInv : PlusMinusVarianceBase
  {
    /// <inheritdoc/>
    public MinInv(string prefix) : base(prefix + "MinInv", false, true, false)
    {
    }
    #region Abstract arguments

    /// <inheritdoc/>
    protected override int baseArg => 0;

    /// <inheritdoc/>
    protected override int compArg => 1;
    #endregion Abstract arguments

    /// <inheritdoc/>
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      // An absent or zero argument 4 means percentage, and any non-zero number means absolute.
      bool asPercentage = GetOptionalDouble(arguments, 4).GetValueOrDefault() == 0;
      // Filtered-out rows become 0, so the minimum is never above 0 when any row exists.
      double[,] values = CalculateDiffs(arguments, baseArg, compArg, _returnPositive, _returnNegative, _returnZero, asPercentage);

      double max;
      if (values.Length == 0)
        max = 0;
      else
      {
        max = double.MaxValue;
        for (int i = 0; i < values.Length; i++)
          max = Math.Min(max, values[i, 0]);
      }

      arguments.ClearError();
      result.Number = max;
    }
  }
}
