/*
 * Turns a bar in-cell chart formula into an AddMicroBar call for the current cell, using only the
 * first value and an optional target. The renderer's returned string becomes the cell text.
 * Metadata-only mode skips the work, and exceptions are logged and become #NUM!.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.SpreadsheetFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions
{
  internal class MicroBar : MicroChartFunctionBase
  {
    protected override void EvaluateImpl(IArguments arguments,
                                         IValue result)
    {
      try
      {
        if (Renderer.FuncRuntime.MetadataOnly)
          return;

        // Compatibility mode is fixed to true here rather than read from an argument.
        double[][] ValsOverArgs = GetValuesInArrays(arguments, MapArg(0), true, true);

        double dTarget;
        double? Target = null;
        // Target stays null unless the double read succeeds, so the renderer can tell "no target"
        // apart from a target of 0.
        if(TryGetArgumentDouble(arguments, MapArg(1), 0, out dTarget))
          Target = dTarget;

        // Only ValsOverArgs[0][0] is drawn. An empty values array makes this index throw, which
        // the catch turns into #NUM!.
        string htmlstr = Renderer.AddMicroBar(arguments.CurrentWorksheet,
                                                arguments.CurrentColumn,
                                                arguments.CurrentRow,
                                                ValsOverArgs[0][0],
                                                Target);

        result.Text = htmlstr;

        if (RaiseEvents)
          Renderer.FuncRuntime.SignalFunctionCalled(this, arguments);
        arguments.ClearError();
      }
      catch (Exception e)
      {
        Logger.Error(e, "Function {Function} errored", Name);
        result.Error = (ValueError) SpreadsheetGear.ValueError.Num;
      }
    }
    
    internal MicroBar(MicroChartRenderer Renderer,
                          IArgumentMapper ArgMapper,
                          string Name,
                          string Prefix) : base(Renderer, ArgMapper, Prefix + Name, Volatility.NonVolatile, ValueType.Text) { }

    internal MicroBar(MicroChartRenderer Renderer, IArgumentMapper ArgMapper) : this(Renderer, ArgMapper, "MicroBar", null) { }
  }
}
