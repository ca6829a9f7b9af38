/*
 * Turns a heatmap in-cell chart formula into an AddHeatMap call. It reads every argument by fixed
 * position, without MapArg. The color scale's low and high ends default to the data's minimum and
 * maximum from GetMinMax, unless arguments 8 and 9 override them. The cell text is chosen before
 * rendering, and exceptions are logged and become #NUM!.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  internal class XL3SparkHeatmap : MicroChartFunctionBase
  {
    public string DefaultReturnValue { get; private set; }

    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      try
      {
        if (Renderer.FuncRuntime.MetadataOnly)
          return;

        string strOffice = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 1);
        TryGetArgumentInt(arguments, 2, 1, out var iCompat);
        var compatMode = iCompat == 1;

        // Values are nullable, so blank cells stay null for both GetMinMax and the renderer.
        var ValsOverArgs = GetNullableValuesInArrays(arguments, 0, compatMode, false);
        TryGetArgumentString(arguments, 3, "A", out var strRampColors);
       
        // Format options
        TryGetArgumentColorInt(arguments, 4, 16, out var iNegClr);
        TryGetArgumentColorInt(arguments, 5, 16, out var iZeroClr);

        TryGetArgumentInt(arguments, 6, 20, out var iBarborder);
        TryGetArgumentColorInt(arguments, 7, -1, out var iBarColor);

        TryGetArgumentString(arguments, 10,"", out var strError);

        double ValMin, ValMax;
        // The data bounds are computed first because they serve as the fallbacks for the low and
        // high reads just below.
        GetMinMax(ValsOverArgs, out ValMin, out ValMax); 

        // An explicit low or high replaces the data bound. For example, data from 2 to 9 with
        // argument 8 set to 0 gives a scale from 0 to 9.
        TryGetArgumentDouble(arguments, 8, ValMin, out var dLow);
        TryGetArgumentDouble(arguments, 9, ValMax, out var dHigh);

        // Empty text means no error, so the cell shows DefaultReturnValue; any other text replaces
        // it.
        if (strError != "")
          result.Text = strError;
        else
          result.Text = DefaultReturnValue;

        // The ramp text, the negative and zero colors, the bar color, the border and the low/high
        // bounds all go to the renderer in one call.
        Renderer.AddHeatMap(arguments.CurrentWorksheet,
                                    strOffice,
                                    compatMode,
                                    ValsOverArgs,
                                    strRampColors,
                                    iNegClr,
                                    iZeroClr,
                                    iBarColor,
                                    iBarborder,
                                    dLow,
                                    dHigh);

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
      internal XL3SparkHeatmap(MicroChartRenderer Renderer,
                          IArgumentMapper ArgMapper,
                          string Name,
                          string Prefix,
                          string defretval) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }

  }
}
