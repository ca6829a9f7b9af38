/*
 * Sheet function that takes a connection, a dimension and an element, all as text. It returns the
 * ELWEIGHT query result as a number. All three arguments are checked before the query. A metadata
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


    internal class ELWEIGHT : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus ELWEIGHT.
        /// </summary>
        public ELWEIGHT(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "ELWEIGHT", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // All three positions must be present as text; otherwise the method returns at
                // once.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1, 2 }, new ValueType[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string dimension = arguments[1].Text;
                string element = arguments[2].Text;

                // The weight is written as a number, so fractional values keep their precision.
                result.Number = Queries.TM1.ELWEIGHT(GetCaller(arguments), connection, dimension, element);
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
