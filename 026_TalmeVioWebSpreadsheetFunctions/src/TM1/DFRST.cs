/*
 * Sheet function that returns, as text, the DFRST query result for the connection named in its
 * single argument. Evaluation checks the argument and passes it with the caller to the query. A
 * metadata failure shows #mem!, and any other exception is logged and shows #N/A.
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
    /// Class for the DFRST function - Data Base First Element
    /// </summary>
    internal class DFRST : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix followed by DFRST, so a prefix of X gives XDFRST; Invariant
        /// marks it as not volatile.
        /// </summary>
        public DFRST(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DFRST", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Argument 0 is mandatory and must be text; if the check fails the method returns
                // at once.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;

                // The caller goes first so the query knows which cell asked.
                result.Text = Queries.TM1.DFRST(GetCaller(arguments), connection);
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
