/*
 * Returns a report property looked up by name through the runtime. Argument 0 is optional and
 * defaults to an empty name. A string answer becomes cell text and a DateTime becomes an OLE
 * Automation date number. Any other answer type, including null, leaves the result untouched. The
 * call is then signalled if events are enabled.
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

    class Xl3ReportInfo : XL3FunctionBase
    {
        #region Constructors

        internal Xl3ReportInfo(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3ReportInfo", Volatility.NonVolatile, ValueType.Text
        )
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result, false))
                {
                    return;
                }

                string property = "";
                if (arguments.Count > 0)
                {
                    property = GetStringValue(arguments[0]);
                }

                object value = FuncRuntime.OnReportInfoCalled(property);
                if (value is string)
                {
                    result.Text = value.ToString();
                }
                else if (value is DateTime)
                {
                    // ToOADate counts whole days since the OLE Automation epoch and stores the
                    // time of day as a fraction, so noon adds 0.5.
                    result.Number = ((DateTime)value).ToOADate();
                }

                // Signalling happens only after the result is set, and it is skipped if the lookup
                // threw.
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
