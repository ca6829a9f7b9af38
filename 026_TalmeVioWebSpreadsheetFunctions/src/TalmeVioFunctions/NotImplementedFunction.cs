/*
 * A placeholder function registered under whatever name it is given. It ignores its arguments, and
 * any formula calling it evaluates to the text "Not supported".
 */
using SpreadsheetGear.CustomFunctions;
using System;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
  internal class NotImplementedFunction : Function
  {
    public NotImplementedFunction (string name) : base(name, Volatility.NotVolatile, ValueType.Text)
    {
    }
    protected override void EvaluateImpl(IArguments arguments, IValue result)
    {
      result.Text = "Not supported";
    }
  }
}
