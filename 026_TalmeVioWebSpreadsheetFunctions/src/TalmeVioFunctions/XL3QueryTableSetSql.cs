/*
 * Handles a spreadsheet function that takes a worksheet name, a set name and an XML name list, all
 * as text, and passes them to the runtime's query-table signal. The signal may fill a by-reference
 * object, and the string form of that object becomes the cell's text. If nothing fills it, the
 * cell shows a fixed placeholder. Any exception is logged and becomes #VALUE!.
 */
#region AutoRefactored

using System;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#endregion

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    #region Using Directives

    #endregion

    class XL3QueryTableSetSql : XL3FunctionBase
    {
        #region Constructors

        internal XL3QueryTableSetSql(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3QueryTableSetSql", Volatility.NonVolatile, ValueType.Variant)
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }

                // All three arguments are required and must be text.
                int[] indexes = { 0, 1, 2 };
                ValueType[] types = { ValueType.Text, ValueType.Text, ValueType.Text };
                if (!CheckMandatoryArguments(arguments, result, indexes, types))
                {
                    return;
                }

                string worksheetName = arguments.GetText(0);
                string setName = arguments.GetText(1);
                string xmlNameList = arguments.GetText(2);

                object refrReturn = null;
                // refrReturn stays null unless events are enabled and a handler sets it, so with
                // RaiseEvents off the placeholder is always shown.
                if (RaiseEvents)
                {
                    // Set up a reference type to hold the return from the query table function
                    // Raise queryTable events
                    FuncRuntime.SignalQueryTableFunctionCalled(this, arguments, worksheetName,
                        setName, xmlNameList, "", null, ref refrReturn);
                }

                if (refrReturn == null)
                {
                    // Placeholder text for the case where no handler supplied a value.
                    result.Text = "{XL3QueryTableSetSql}";
                }
                else
                {
                    result.Text = refrReturn.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }
        }

        #endregion
    }
}
