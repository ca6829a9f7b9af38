/*
 * Turns an icon-style in-cell micro chart formula into a request to the shared MicroChartRenderer,
 * and puts placeholder or error text in the cell. EvaluateImpl reads scalar options, such as
 * colors, formats and the overflow flag, plus many argument ranges that are converted to jagged
 * arrays. Each argument is looked up through MapArg, so the argument mapper decides which formula
 * position each logical slot reads. When the renderer is in metadata-only mode, nothing is read or
 * drawn. Any exception is logged and turns the cell into #NUM!.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Extensions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.Extensions;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  internal class CMicroIcon : MicroChartFunctionBase
  {
    /// <summary>
    /// Text shown in the cell when no error text is supplied; it is set only by the constructor.
    /// </summary>
    public string DefaultReturnValue { get; private set; }

    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      try
      {
        // In metadata-only mode the method returns before reading any arguments, so the result is
        // left untouched and no icon is queued.
        if (Renderer.FuncRuntime.MetadataOnly)
          return;

        // The office argument is fetched by GetArgument from the current formula and function
        // name, not through the IArguments value accessors used for the other options.
        var strOffice = GetArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, MapArg(2));
        TryGetArgumentInt(arguments, MapArg(1), 1, out var iCompat);
        // The compat argument falls back to 1, so compatibility mode is on unless another integer
        // is given. For example, 0 gives compatMode false, and that flag then steers every array
        // read below.
        var compatMode = iCompat == 1;

        // Format options
        TryGetArgumentString(arguments, MapArg(3), "", out var strColumn);
        TryGetArgumentString(arguments, MapArg(4), "", out var strRow);
        TryGetArgumentInt(arguments, MapArg(5), 5, out var iInCellFormatOrder);

        double[][] ShapeOverArgs;
        double[][] ShapeBackOverArgs;
        double[][] ColorIfMatchOverArgs;
        double[][] ColorIfLessThanOverArgs;

        TryGetArgumentColorInt(arguments, MapArg(10), 1, out var iFontColor);
        TryGetArgumentColorInt(arguments, MapArg(11), 1, out var iBackColor);
        TryGetArgumentColorInt(arguments, MapArg(12), 1, out var iColorIfMatch);
        TryGetArgumentColorInt(arguments, MapArg(13), 1, out var iColorIfLessThan);
        TryGetArgumentColorInt(arguments, MapArg(14), 1, out var iColorIfGreaterThan);

        double[][] OverFlowOverArgs;

        string strError;

        // Null is the fallback here, so the cell shows DefaultReturnValue unless an error text is
        // actually read.
        TryGetArgumentString(arguments, MapArg(16), null, out strError);

        TryGetArgumentString(arguments, MapArg(18), "", out var strNumPosition);
        TryGetArgumentInt(arguments, MapArg(19), 0, out var iOverflow);

        // Thresholds
        var ThresholdColorOverArgs = GetValuesInArrays(arguments, MapArg(20), compatMode, false);
        var ThresholdBackOverArgs = GetValuesInArrays(arguments, MapArg(21), compatMode, false);
        var ThresholdShapeOverArgs = GetValuesInArrays(arguments, MapArg(22), compatMode, false);
        var ThresholdShapeBackOverArgs = GetValuesInArrays(arguments, MapArg(23), compatMode, false);
        var ThresholdOverArgs = GetValuesInArrays(arguments, MapArg(24), compatMode, false, 1);

        // The values and number formats use the nullable readers, so blank cells stay null instead
        // of becoming numbers.
        var ValsOverArgs = GetNullableValuesInArrays(arguments, MapArg(0), compatMode, false);
        var NumberFormatOverArgs = GetNullableValuesInArrays(arguments, MapArg(17), compatMode, false);

        ShapeOverArgs = GetValuesInArrays(arguments, MapArg(6), compatMode, false);
        ShapeBackOverArgs = GetValuesInArrays(arguments, MapArg(7), compatMode, false);
        ColorIfMatchOverArgs = GetValuesInArrays(arguments, MapArg(8), compatMode, false);
        ColorIfLessThanOverArgs = GetValuesInArrays(arguments, MapArg(9), compatMode, false);
        OverFlowOverArgs = GetValuesInArrays(arguments, MapArg(15), compatMode, false, 1);

        // Every collected option goes to the renderer in one call, and the drawing itself happens
        // there. This method only decides what text the cell itself shows.
        Renderer.AddMicroIcon(arguments.CurrentWorksheet,
                                strOffice,
                                compatMode,
                                ValsOverArgs,
                                strColumn,
                                strRow,
                                iInCellFormatOrder,
                                ShapeOverArgs,
                                ShapeBackOverArgs,
                                ColorIfMatchOverArgs,
                                ColorIfLessThanOverArgs,
                                iFontColor,
                                iBackColor,
                                iColorIfMatch,
                                iColorIfLessThan,
                                iColorIfGreaterThan,
                                OverFlowOverArgs,
                                strError,
                                NumberFormatOverArgs,
                                iOverflow,
                                strNumPosition,
                                ThresholdColorOverArgs,
                                ThresholdBackOverArgs,
                                ThresholdShapeOverArgs,
                                ThresholdShapeBackOverArgs,
                                ThresholdOverArgs);

        // If strError was read as "Bad input", the cell shows "Bad input"; if it stayed null, the
        // cell shows DefaultReturnValue, such as "{CMicroIcon}".
        result.Text = strError ?? DefaultReturnValue;

        if (RaiseEvents)
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        // Any error state left on the arguments is cleared only after rendering and signalling
        // have succeeded.
        arguments.ClearError();
      }
      catch (Exception e)
      {
        // The exception is logged with the function name, and the cell gets the #NUM! error
        // instead of text.
        Logger.Error(e, "Function {Function} errored", Name);
        result.Error = (ValueError)SpreadsheetGear.ValueError.Num;
      }
    }

    /// <summary>
    /// The registered function name is Prefix + Name. C# treats a null prefix as empty in
    /// concatenation, so a null prefix registers the bare name.
    /// </summary>
    internal CMicroIcon(MicroChartRenderer Renderer,
                        IArgumentMapper ArgMapper,
                        string Name,
                        string Prefix,
                        string defretval) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, SpreadsheetGear.CustomFunctions.ValueType.Text)
    {
      DefaultReturnValue = defretval;
    }

    /// <summary>
    /// Registers as "CMicroIcon", with "{CMicroIcon}" as the placeholder cell text.
    /// </summary>
    internal CMicroIcon(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "CMicroIcon", null, "{CMicroIcon}") { }
  }
}
