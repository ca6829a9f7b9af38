/*
 * Three spreadsheet functions that do no query work themselves. Each forwards its text arguments
 * to FuncRuntime.SignalQueryTableFunctionCalled, which can hand a reply back through a ref object.
 * The connection-string getter and setter signal only when RaiseEvents is on, while SetParam
 * always signals. A non-null reply is written with ToString. A null reply is replaced by the
 * function's own name in braces. Each class logs any exception at verbose level and returns #N/A.
 */
using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// Reports the reply to a query-table signal for the connection name in argument 0 and the
    /// table name in argument 1.
    /// </summary>
    class XL3QueryTableGetConnectionString : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                    return;
                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1 }, new[] { ValueType.Text, ValueType.Text }))
                    return;

                string connectionName = arguments.GetText(0);
                string tableName = arguments.GetText(1);

                // res starts as empty text. When RaiseEvents is off, or the handler leaves it
                // alone, the cell shows empty text. Only a handler that sets it to null produces
                // "{XL3QueryTableGetConnectionString}".
                object res = "";
                if (RaiseEvents)
                    FuncRuntime.SignalQueryTableFunctionCalled(this, arguments, connectionName, tableName, "", "", null, ref res);
                if (res == null)
                    result.Text = "{XL3QueryTableGetConnectionString}";
                else
                    result.Text = res.ToString();
            }
            catch (Exception ex)
            {
                Serilog.Log.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Error = ValueError.NotAvailable;
            }
        }

        internal XL3QueryTableGetConnectionString(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3QueryTableGetConnectionString", Volatility.Volatile, ValueType.Variant)
        {
        }
    }

    /// <summary>
    /// Like the getter, but it also takes the connection string in argument 2. That string goes
    /// into the second trailing string slot, and a boxed int 0 goes into the value slot.
    /// </summary>
    class XL3QueryTableSetConnectionString : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                    return;
                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1, 2 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                    return;

                string connectionName = arguments.GetText(0);
                string tableName = arguments.GetText(1);
                string connectionString = arguments.GetText(2);

                // res again starts as empty text, so with events off the result is empty text
                // rather than the braced name.
                object res = "";
                if (RaiseEvents)
                    FuncRuntime.SignalQueryTableFunctionCalled(this, arguments, connectionName, tableName, "", connectionString, (int)0, ref res);
                if (res == null)
                    result.Text = "{XL3QueryTableSetConnectionString}";
                else
                    result.Text = res.ToString();
            }
            catch (Exception ex)
            {
                Serilog.Log.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Error = ValueError.NotAvailable;
            }
        }

        internal XL3QueryTableSetConnectionString(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3QueryTableSetConnectionString", Volatility.Volatile, ValueType.Variant)
        {
        }
    }

    /// <summary>
    /// Sends a named parameter value for a query table. Argument 3 is checked as text, then number,
    /// then logical, in that order, and is kept as a string, double or bool.
    /// </summary>
    class XL3QueryTableSetParam : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                    return;
                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1, 2 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                    return;

                string connectionName = arguments.GetText(0);
                string tableName = arguments.GetText(1);
                string paramName = arguments.GetText(2);
                // The value stays null when argument 3 is none of those three types.
                object paramVal = null;
                if (arguments[3].IsText)
                    paramVal = arguments[3].Text;
                else if (arguments[3].IsNumber)
                    paramVal = arguments[3].Number;
                else if (arguments[3].IsLogical)
                    paramVal = arguments[3].Logical;

                // Here res starts null and the signal is sent whatever RaiseEvents is. A handler
                // that leaves res unset therefore yields "{XL3QueryTableSetParam}".
                object res = null;
                FuncRuntime.SignalQueryTableFunctionCalled(this, arguments, connectionName, tableName, "", paramName, paramVal, ref res);
                if (res == null)
                    result.Text = "{XL3QueryTableSetParam}";
                else
                    result.Text = res.ToString();
            }
            catch (Exception ex)
            {
                Serilog.Log.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Error = ValueError.NotAvailable;
            }
        }

        internal XL3QueryTableSetParam(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3QueryTableSetParam", Volatility.Volatile, ValueType.Variant)
        {
        }
    }
}
