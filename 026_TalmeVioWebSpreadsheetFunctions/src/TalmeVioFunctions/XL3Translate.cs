/*
 * Translates a label for a connection into a given language, passing the current display language
 * as a further input. Argument 0 gives the connection ID. Arguments 1 and 2 are an optional label
 * and language, both defaulting to empty strings. If the connection ID can't be read, no
 * translation is made, but the call is still signalled.
 */
#region AutoRefactored

using System;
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

    class XL3Translate : XL3FunctionBase
    {
        #region Constructors

        internal XL3Translate(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3Translate", Volatility.NonVolatile, ValueType.Text
        )
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // CheckForErrors is called with false here; a false return ends evaluation.
                if (!CheckForErrors(arguments, result, false))
                {
                    return;
                }

                int connectionId = 0;
                string label = "";
                string lang = "";
                if (TryGetConnectionID(arguments, result, out connectionId))
                {
                    if (arguments.Count > 1)
                    {
                        label = GetStringValue(arguments[1]);
                    }

                    if (arguments.Count > 2)
                    {
                        lang = GetStringValue(arguments[2]);
                    }

                    // The ID read from argument 0 indexes the workbook's connection collection
                    // directly.
                    Connection conn = FuncRuntime.Workbook.Connections[connectionId];
                    string curLang = FuncRuntime.OnDisplayLanguageCalled();
                    result.Text = Queries.XL3Translate(conn, label, lang, curLang);
                }

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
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
