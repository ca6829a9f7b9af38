/*
 * Sheet function that takes a connection name and an element name as text. It returns the ELLEV
 * query result as a number. Both arguments are checked first. A metadata failure shows #mem!, and
 * any other exception is logged and shows #N/A.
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


    internal class ELLEV : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus ELLEV.
        /// </summary>
        public ELLEV(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "ELLEV", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Positions 0 and 1 must both be text; otherwise nothing is queried.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string element = arguments[1].Text;

                // The level is stored as a number.
                result.Number = Queries.TM1.ELLEV(GetCaller(arguments), connection, element);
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
