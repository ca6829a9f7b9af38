/*
 * Evaluates the two-argument logic shared by IFERROR and IFNA, leaving subclasses only to decide
 * which first values count as errors.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#pragma warning disable 1591

namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
  internal abstract class IfErrorBase : Function
  {
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      try
      {
        // Any other argument count yields #N/A rather than #VALUE!.
        if (arguments.Count != 2)
        {
          result.Error = ValueError.NA;
          return;
        }

        int Rows;
        int Cols;
        arguments.GetArrayDimensions(0, out Rows, out Cols);

        // A first argument that is not a single value, e.g. a range A1:B2 reported as 2 by 2,
        // always selects the fallback, whether or not it holds errors; only a 1 by 1 value reaches
        // CheckForError.
        IValue DataItem = (Rows != 1 || Cols != 1 || CheckForError(arguments[0])) ? arguments[1] : arguments[0];

        ValueType type = DataItem.Type;
        // Each case copies the chosen value out before ClearError is called and only then writes
        // result; Variant and any unlisted type are copied as text.
        switch (type)
        {
          case ValueType.Empty:
            {
              arguments.ClearError();
              result.SetEmpty();
              break;
            }
          case ValueType.Error:
            {
              ValueError New = DataItem.Error;
              arguments.ClearError();
              result.Error = New;
              break;
            }

          case ValueType.Logical:
            {
              Boolean New = DataItem.Logical;
              arguments.ClearError();

              result.Logical = New;
              break;
            }

          case ValueType.Number:
            {
              double New = DataItem.Number;
              arguments.ClearError();

              result.Number = New;
              break;
            }
          case ValueType.Variant:
          default:
            {
              string New = DataItem.Text;
              arguments.ClearError();
              result.Text = New;
              break;
            }
        }
      }
      catch
      {
        result.Error = ValueError.NA;
      }
    }

    /// <summary>
    /// Returns true when the first argument should be replaced by the second.
    /// </summary>
    protected abstract bool CheckForError(IValue val);

    internal IfErrorBase(string name)
      : base(name, Volatility.NonVolatile, ValueType.Variant)
    {
    }
  }
}
