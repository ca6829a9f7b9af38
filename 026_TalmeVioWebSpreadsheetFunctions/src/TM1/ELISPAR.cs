/*
 * Sheet function that takes a connection, a dimension and an element, all as text. It returns the
 * ELISPAR query result as a logical TRUE or FALSE. All three arguments are checked first. A
 * metadata failure shows the text #mem! instead of a logical value, and any other exception is
 * logged and shows #N/A.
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


    internal class ELISPAR : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus ELISPAR.
        /// </summary>
        public ELISPAR(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "ELISPAR", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // All three positions must be present as text before the query runs.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1, 2 }, new ValueType[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string dimension = arguments[1].Text;
                string element = arguments[2].Text;

                // The answer is written as a logical value, so the cell shows TRUE or FALSE.
                result.Logical = Queries.TM1.ELISPAR(GetCaller(arguments), connection, dimension, element);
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
