/*
 * Implements IFS, returning the value paired with the first true condition among its condition and
 * value argument pairs.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
  internal class Ifs : Function
  {
    private const string funcName = "Ifs";

    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // An odd count leaves a condition without a value, giving #VALUE!.
        if (1 == arguments.Count % 2)
        {
          result.Error = ValueError.Value;
          return;
        }

        for (int arg = 0; arg < arguments.Count; arg += 2)
        {
          // A condition that is not logical stops evaluation with #VALUE!, even if a later pair
          // would be true; e.g. IFS(1, "a") gives #VALUE!.
          if (!arguments[arg].IsLogical)
          {
            result.Error = ValueError.Value;
            return;
          }
          if (arguments[arg].Logical)
          {
            CopyValue(arguments[arg + 1], result);
            return;
          }
        }

        // Nothing found.
        result.Error = ValueError.NA;
      }
      catch
      {
        result.Error = ValueError.NA;
      }
    }

    internal Ifs(bool prefixName)
      : base((prefixName ? "_xlfn." : "") + funcName, Volatility.NonVolatile, ValueType.Variant)
    {
    }
  }
}
