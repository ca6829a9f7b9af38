/*
 * Sheet function that takes a connection name and an element name as text. It returns the DTYPE
 * query result for that element as text. Both arguments are checked first. A metadata failure
 * shows #mem!, and any other exception is logged and shows #N/A.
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


    internal class DTYPE : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus DTYPE, for example X gives XDTYPE.
        /// </summary>
        public DTYPE(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DTYPE", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Both leading arguments must be text; otherwise the method returns at once.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string element = arguments[1].Text;

                // Whatever text the query returns becomes the cell value.
                result.Text = Queries.TM1.DTYPE(GetCaller(arguments), connection, element);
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
