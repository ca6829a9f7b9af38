/*
 * Evaluates a three-argument text function by passing server, cube and cell, together with the
 * calling cell, to the TM1 DBRA query and returning the text it gives back. A metadata failure
 * becomes the text #mem!, while any other exception is logged and becomes a #VALUE! error.
 */
using System;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
    class DBRA: TalmeVioFunctions.XL3FunctionBase
    {
        public DBRA(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DBRA", Volatility.NonVolatile, ValueType.Text
        )
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {

            try
            {
                // Arguments 0 to 2 must all be text; if the check fails, the method returns at
                // once and no query runs.
                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1, 2 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string server = arguments[0].Text;
                string cube = arguments[1].Text;
                string cell = arguments[2].Text;

                result.Text = Queries.TM1.DBRA(GetCaller(arguments), server, cube, cell);
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                // The specific metadata exception is caught before the general one, so it shows as
                // text rather than as an error value.
                result.Text = "#mem!";
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }
        }
    }
}
