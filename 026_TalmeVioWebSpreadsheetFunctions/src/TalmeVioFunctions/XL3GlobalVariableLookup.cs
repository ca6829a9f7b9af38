/*
 * Returns the text of a named global variable for a connection. The connection id is resolved
 * through the base class helper, and argument 1 must be text naming the variable before Queries is
 * asked for its value. Failures show as text codes in the cell: "#args!" when there are no
 * arguments and "#mem!" for any exception. Validation helpers that fail have already set the
 * result, so the method just returns.
 */
using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
  internal class XL3GlobalVariableLookup : XL3FunctionBase
  {
    internal XL3GlobalVariableLookup(FunctionRuntime FuncRuntime, string Prefix)
      : base(FuncRuntime, Prefix + "XL3GlobalVariableLookup", SpreadsheetGear.CustomFunctions.Volatility.NotVolatile, ValueType.Text)
    { }

    protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
    {
      try
      {
        if (arguments.Count < 1)
        {
          result.Text = "#args!";
          return;
        }

        int ConnectionID;
        if (!TryGetConnectionID(arguments,result,out ConnectionID))
          return;

        int[] MandatoryIndexes = { 1 };
        ValueType[] ExpectedArgTypes = { ValueType.Text };
        if (!CheckMandatoryArguments(arguments, result, MandatoryIndexes, ExpectedArgTypes))
          return;

        string VarName = arguments[1].Text;

        result.Text = Queries.GetGlobalVariable(ConnectionID, VarName);

        // The call is signalled only after a successful lookup, and only when RaiseEvents is set.
        if (RaiseEvents)
          FuncRuntime.SignalFunctionCalled(this, arguments);

      }
      catch (Exception Err)
      {
        Logger.Verbose(Err, "Exception in function {Name}", Name);
        result.Text = "#mem!";
      }
    }
  }
}
