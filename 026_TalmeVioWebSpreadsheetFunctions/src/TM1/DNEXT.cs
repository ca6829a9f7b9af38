/*
 * Sheet function that takes a connection name and an element name as text. It returns the DNEXT
 * query result as text. Both arguments are checked before the query. A metadata failure shows
 * #mem!, and any other exception is logged and shows #N/A.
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


    /// <summary>
    /// Class for the DNEXT function - Return the name of the next member in a dimension.
    /// </summary>
    internal class DNEXT : XL3FunctionBase
    {
        /// <summary>
        /// Registered under the prefix plus DNEXT.
        /// </summary>
        public DNEXT(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DNEXT", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Positions 0 and 1 must both be text; if either fails, the method returns before
                // any query.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string element = arguments[1].Text;

                // The name found by the query is written as text, and the caller is passed so the
                // query knows the requesting cell.
                result.Text = Queries.TM1.DNEXT(GetCaller(arguments), connection, element);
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
