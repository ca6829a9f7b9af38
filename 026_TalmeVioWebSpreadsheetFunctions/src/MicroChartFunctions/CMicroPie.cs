/*
 * Turns a pie in-cell chart formula into an AddMicroPie call on the shared MicroChartRenderer. It
 * reads a background color, seven slice colors and the values range, each through MapArg. The cell
 * shows either the supplied error text or DefaultReturnValue. Metadata-only mode skips everything,
 * and exceptions are logged and become #NUM!.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  internal class CMicroPie : MicroChartFunctionBase
  {
    public string DefaultReturnValue { get; private set; }

    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      try
      {
        if (Renderer.FuncRuntime.MetadataOnly)
          return;

        string strOffice = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));
        TryGetArgumentInt(arguments, MapArg(1), 1, out var iCompat);
        var compatMode = iCompat == 1;

        // Each color slot has its own fallback number, from 17 for the background to 24 for the
        // seventh slice, so unspecified slices still differ from one another.
        TryGetArgumentColorInt(arguments, MapArg(3), 17, out var iPieBackColor);
        TryGetArgumentColorInt(arguments, MapArg(4), 18, out var iSlice1Color);
        TryGetArgumentColorInt(arguments, MapArg(5), 19, out var iSlice2Color);
        TryGetArgumentColorInt(arguments, MapArg(6), 20, out var iSlice3Color);
        TryGetArgumentColorInt(arguments, MapArg(7), 21, out var iSlice4Color);
        TryGetArgumentColorInt(arguments, MapArg(8), 22, out var iSlice5Color);
        TryGetArgumentColorInt(arguments, MapArg(9), 23, out var iSlice6Color);
        TryGetArgumentColorInt(arguments, MapArg(10), 24, out var iSlice7Color);

        // The error message is read but never passed to the renderer; it only decides the cell
        // text.
        TryGetArgumentString(arguments, MapArg(11), null, out var strErrorMessage);

        // Values use the nullable reader with its fourth argument set to true, so blank cells
        // reach the renderer as null.
        var ValsOverArgs = GetNullableValuesInArrays(arguments, MapArg(0), compatMode, true);

        Renderer.AddMicroPie(arguments.CurrentWorksheet,
                                strOffice,
                                compatMode,
                                ValsOverArgs,
                                iPieBackColor,
                                iSlice1Color,
                                iSlice2Color,
                                iSlice3Color,
                                iSlice4Color,
                                iSlice5Color,
                                iSlice6Color,
                                iSlice7Color);

        // Both null and empty error text fall back to DefaultReturnValue, so an empty-string
        // argument does not blank the cell.
        if (string.IsNullOrEmpty(strErrorMessage))
          result.Text = DefaultReturnValue;
        else
          result.Text = strErrorMessage;

        if (RaiseEvents)
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        arguments.ClearError();
      }
      catch (Exception e)
      {
        Logger.Error(e, "Function {Function} errored", Name);
        result.Error = (ValueError)SpreadsheetGear.ValueError.Num;
      }
    }


    /// <summary>
    /// The registered name is Prefix + Name, and a null prefix adds nothing.
    /// </summary>
    internal CMicroPie(MicroChartRenderer Renderer,
                       IArgumentMapper ArgMapper,
                       string Name,
                       string Prefix,
                       string defretval) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }

    /// <summary>
    /// Calls the base constructor directly with "CMicroPie", which has the same effect as the
    /// prefix form with a null prefix.
    /// </summary>
    internal CMicroPie(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : base(Renderer, ArgMapper, "CMicroPie", Volatility.NonVolatile, ValueType.Text)
    {
      DefaultReturnValue = "{CMicroPie}";
    }
  }
}
