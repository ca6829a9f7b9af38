/*
 * Exposes a logical-valued worksheet function that passes its arguments and result straight to
 * FuncRuntime.SetColumnVisible, then raises the call event when events are on. Unlike the chart
 * functions, it has no metadata-only check, no try/catch and no ClearError call.
 */
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  /// <summary>
  /// Hide or show columns
  /// </summary>
  internal class ColumnVisible : MicroChartFunctionBase
  {
    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      Renderer.FuncRuntime.SetColumnVisible(arguments, result);
      if (RaiseEvents)
        Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
    }

    internal ColumnVisible(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : base(Renderer, ArgMapper, "ColumnVisible", Volatility.NonVolatile, ValueType.Logical) { }
  }
}
