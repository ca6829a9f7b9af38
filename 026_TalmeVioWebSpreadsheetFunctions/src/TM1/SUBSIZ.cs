/*
 * Sheet function that takes a connection name and a subset name as text. It returns the SUBSIZ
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


    internal class SUBSIZ : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus SUBSIZ.
        /// </summary>
        public SUBSIZ(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "SUBSIZ", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Positions 0 and 1 must both be present as text.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string subsetName = arguments[1].Text;

                // The subset size is stored as a number.
                result.Number = Queries.TM1.SUBSIZ(GetCaller(arguments), connection, subsetName);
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
