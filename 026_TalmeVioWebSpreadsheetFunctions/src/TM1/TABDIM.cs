/*
 * Sheet function that takes a connection name and a numeric position. It returns the TABDIM query
 * result as text. Both arguments are checked first, the first as text and the second as a number.
 * A metadata failure shows #mem!, and any other exception is logged and shows #N/A.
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
    /// Class for the TABDIM function - Tabular Dimension
    /// </summary>
    internal class TABDIM : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus TABDIM.
        /// </summary>
        public TABDIM(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "TABDIM", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Number }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                // Kept as a double here and truncated toward zero only at the call, so 2.9 reaches
                // the query as 2.
                double index = arguments[1].Number;

                // The name returned by the query is written as text.
                result.Text = Queries.TM1.TABDIM(GetCaller(arguments), connection, (int)index);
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
