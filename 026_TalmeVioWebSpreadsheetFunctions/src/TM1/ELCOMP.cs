/*
 * Sheet function that takes a connection name, an element name and a numeric position. It returns
 * the ELCOMP query result as text. All three arguments are checked before the query. A metadata
 * failure shows #mem!, and any other exception is logged and shows #N/A.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
    using System;

    using SpreadsheetGear;
    using SpreadsheetGear.CustomFunctions;
    using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
    using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

    using TalmeVio.Data;
    using TalmeVio.Controller;


    internal class ELCOMP : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus ELCOMP.
        /// </summary>
        public ELCOMP(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "ELCOMP", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // The third argument must be a number, unlike the first two, which must be text.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1, 2 }, new ValueType[] { ValueType.Text, ValueType.Text, ValueType.Number }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string element = arguments[1].Text;
                // The cast truncates toward zero, so 2.7 becomes 2 and -0.5 becomes 0.
                int index = (int)arguments[2].Number;

                result.Text = Queries.TM1.ELCOMP(GetCaller(arguments), connection, element, index);
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.ValueNotAvailable;
            }
        }
    }
}
