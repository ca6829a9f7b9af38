/*
 * Sheet function that returns, as a number, the DNLEV query result for the connection named in its
 * single text argument. The argument is checked before the query. A metadata failure shows #mem!,
 * and any other exception is logged and shows #N/A.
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
    /// Class for the DNLEV function - Dimension Number of Levels in the Database.
    /// </summary>
    internal class DNLEV : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus DNLEV.
        /// </summary>
        public DNLEV(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DNLEV", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Argument 0 must be present as text before the query runs.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;

                // The level count is stored as a number.
                result.Number = Queries.TM1.DNLEV(GetCaller(arguments), connection);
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
