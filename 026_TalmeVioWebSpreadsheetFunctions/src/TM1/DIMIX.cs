/*
 * Sheet function that takes a connection name and an element name, both as text. It returns the
 * DIMIX query result as a number. Both arguments are checked before the query runs. A metadata
 * failure shows the text #mem!, and any other exception is logged and shows #N/A.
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
    /// Class for the DIMIX function - Dimension Index in the Database
    /// </summary>
    internal class DIMIX : XL3FunctionBase
    {
        /// <summary>
        /// The registered name is the prefix plus DIMIX, for example X gives XDIMIX.
        /// </summary>
        public DIMIX(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DIMIX", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Positions 0 and 1 must both be present as text; otherwise nothing is queried.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string element = arguments[1].Text;

                // Stored as a number, so the cell holds a numeric value rather than text.
                result.Number = Queries.TM1.DIMIX(GetCaller(arguments), connection, element);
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
