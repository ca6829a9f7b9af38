/*
 * Turns a win/lose in-cell chart formula into an AddMicroWinLose call with three comparison colors
 * and the values range. Values are read as plain doubles, not nullable. The cell shows the error
 * text when one was read, otherwise DefaultReturnValue. Metadata-only mode skips the work, and
 * exceptions are logged and become #NUM!.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;


namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  internal class CMicroWinLose : MicroChartFunctionBase
  {
    public string DefaultReturnValue { get; private set; }

    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      try
      {
        if (Renderer.FuncRuntime.MetadataOnly)
          return;

        var strOffice = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));
        TryGetArgumentInt(arguments, MapArg(1), 1, out var iCompat);
        var compatMode = iCompat == 1;

        // Format options
        TryGetArgumentColorInt(arguments, MapArg(3), -1, out var iColorIfMatch);
        TryGetArgumentColorInt(arguments, MapArg(4), -1, out var iColorIfLessThan);
        TryGetArgumentColorInt(arguments, MapArg(5), -1, out var iColorIfGreaterThan);
        // A null fallback lets the check below tell an absent error argument apart from one that
        // was given.
        TryGetArgumentString(arguments, MapArg(6), null, out var strError);

        // The non-nullable reader is used here, unlike the pie and line functions, so values reach
        // the renderer as double[][] without null markers.
        var ValsOverArgs = GetValuesInArrays(arguments, MapArg(0), compatMode, true);

        Renderer.AddMicroWinLose(arguments.CurrentWorksheet,
                                    strOffice,
                                    compatMode,
                                    ValsOverArgs,
                                    iColorIfMatch,
                                    iColorIfLessThan,
                                    iColorIfGreaterThan);

        // Only null falls back to DefaultReturnValue, so an error argument read as "" leaves the
        // cell text empty.
        if (strError == null)
          result.Text = DefaultReturnValue;
        else
          result.Text = strError;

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
      internal CMicroWinLose(MicroChartRenderer Renderer,
                          IArgumentMapper ArgMapper,
                          string Name,
                          string Prefix,
                          string defretval) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }

    /// <summary>
    /// Registers as "CMicroWinLose", with "{CMicroWinLose}" as the cell text.
    /// </summary>
    internal CMicroWinLose(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "CMicroWinLose", null, "{CMicroWinLose}") { }
  }
}
