/*
 * Sheet function that returns, as text, the TM1GLOBALSANDBOX query result for the connection named
 * in its single text argument. The argument is checked before the query. A metadata failure shows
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
    /// Class for the TM1GLOBALSANDBOX function - Return the GlobalSandbox String.
    /// </summary>
    /// <remarks>The global Sandbox string is a setup for the connection that is shared between users.</remarks>
    internal class TM1GLOBALSANDBOX : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus TM1GLOBALSANDBOX, for example X gives XTM1GLOBALSANDBOX;
        /// Invariant marks it as not volatile.
        /// </summary>
        public TM1GLOBALSANDBOX(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "TM1GLOBALSANDBOX", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // Argument 0 must be present as text; if the check fails the method returns at
                // once.
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;

                // The caller goes first so the query can relate the answer to the requesting cell.
                result.Text = Queries.TM1.TM1GLOBALSANDBOX(GetCaller(arguments), connection);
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
