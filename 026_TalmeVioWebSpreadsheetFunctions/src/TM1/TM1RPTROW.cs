/*
 * Spreadsheet function, named by its prefix plus TM1RPTROW, that requires two text arguments,
 * reads up to seven more optional ones by position, and passes all nine with the caller to the
 * matching Queries.TM1 call, returning its text.
 */
using SpreadsheetGear.CustomFunctions;
using Serilog;
using System;
using TalmeVio.Data.Access;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
    internal class TM1RPTROW : XL3FunctionBase
    {
        public TM1RPTROW(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "TM1RPTROW", Volatility.Invariant, SpreadsheetGear.CustomFunctions.ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Check the arguments given
                if (!Function.CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new SpreadsheetGear.CustomFunctions.ValueType[] { SpreadsheetGear.CustomFunctions.ValueType.Text, SpreadsheetGear.CustomFunctions.ValueType.Text }))
                {
                    return;
                }

                string arg1 = arguments[0].Text;
                string arg2 = arguments[1].Text;
                // Each optional argument is read only if arguments.Count reaches its position;
                // absent text arguments become null.
                string arg3 = arguments.Count > 2 ? arguments[2].Text : null;
                string[] arg4 = arguments.Count > 3 ? Function.GetAllStrings(arguments, 3, 3, false) : null;
                string arg5 = arguments.Count > 4 ? arguments[4].Text : null;
                // These flags are true only when the argument is exactly 1, and false when it is
                // absent.
                bool arg6 = arguments.Count > 5 && arguments[5].Number == 1;
                string arg7 = arguments.Count > 6 ? arguments[6].Text : null;
                // The cast truncates toward zero, so 5.9 becomes 5; an absent argument gives 0.
                int arg8 = arguments.Count > 7 ? (int)arguments[7].Number : 0;
                bool arg9 = arguments.Count > 8 && arguments[8].Number == 1;

                result.Text = Queries.TM1.TM1RPTROW(GetCaller(arguments), arg1, arg2, arg3, arg4, arg5, arg6, arg7, arg8, arg9);
            }
            catch (MetadataException)
            {
                // A MetadataException is shown as the text #mem!.
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = SpreadsheetGear.ValueError.Value;
            }
        }
    }
}
