/*
 * Queues a stored procedure call instead of running it during evaluation. Argument 0 is a logical
 * trigger, 1 selects the connection, 2 names the procedure, and pairs from argument 3 onward give
 * parameter names and values. When the trigger is true, the call is added as a second-pass formula
 * action that refers back to the trigger cell, and the cell shows TRUE. Otherwise it shows FALSE,
 * and any exception gives #VALUE!.
 */
using System;
using System.Data;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Logging;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;
using ArgsValue = SpreadsheetGear.CustomFunctions.IArguments;
using ResultValue = SpreadsheetGear.CustomFunctions.IValue;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
  internal class XL3RunSqlProc2 : XL3SqlFunctionBase
  {
    internal XL3RunSqlProc2(FunctionRuntime FuncRuntime, string Prefix)
      :base(FuncRuntime, Prefix + "XL3RunSqlProc2", SpreadsheetGear.CustomFunctions.Volatility.NotVolatile, ValueType.Logical)
    {
    }

    protected override void EvaluateImpl(ArgsValue arguments, ResultValue result)
    {
      string connstr;
      Connection conn;
      RelationalConnection relconn;
      StoredProcedureInstruction proc;

      // check for errors
      try
      {
        if (FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result, true))
        {
          result.Logical = false;
          return;
        }

        if (!Function.CheckMandatoryArguments(arguments, result, new[] { 0, 2 }, new[] { ValueType.Logical, ValueType.Text }))
        {
          result.Logical = false;
          return;
        }

        bool calculate = arguments[0].Logical;

        // On failure this returns without setting Logical, leaving the result as the helper set
        // it.
        if (!TryGetConnectionString(arguments, 1, result, out connstr, out conn, out relconn))
          return;

        // get command parameters
        string cmdText = arguments[2].Text;
        // - add parameters
        proc = new StoredProcedureInstruction { CommandType = CommandType.StoredProcedure, ProcedureName = cmdText };

        bool hasDynamicValues = false;
        // The name is at i and its value at i + 1. A blank or empty name skips that whole pair.
        for (int i = 3; i < arguments.Count; i += 2)
        {
          string paramName = Function.GetStringValue(arguments[i]);
          if (paramName.IsNullOrEmpty()) continue;

          object value = Function.GetObjectValueOrArray(arguments, i + 1);
          // A single array value marks the call as dynamic, and this later turns CanOverride off
          // for the queued action.
          hasDynamicValues |= value is Array;
          proc.ParameterNames.Add(paramName);
          proc.ParameterValues.Add(value);
        }

        // Parameters are gathered before this check, so they are read even when the trigger is
        // false.
        if (!calculate)
        {
          result.Logical = false;
          return;
        }

        // The text of argument 0 is taken from the current formula and used as the reset location,
        // with ResetValue false, on the current worksheet.
        string cellAddress = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);

        FormulaActionArgs args = new FormulaActionArgs()
        {
          ResetWorksheet = arguments.CurrentWorksheet.Name,
          ResetLocation = cellAddress,
          ResetValue = false,
          Action = () =>
          {
            // The lambda captures the connection details and the procedure, so the procedure runs
            // only when the second pass invokes this action.
            SqlQueryController.Execute(FuncRuntime.DataEngine, connstr, conn, relconn, proc);
          },
          CanOverride = !hasDynamicValues
        };

        FuncRuntime.AddSecondPassFormulaAction(arguments, args);

        if (RaiseEvents)
          FuncRuntime.SignalFunctionCalled(this, arguments);

        result.Logical = true;
      }
      catch
      {
        // Any exception, during either validation or queuing, makes the cell #VALUE!.
        result.Error = SpreadsheetGear.ValueError.Value;
      }

    } // EvaluateImpl

  }
}
