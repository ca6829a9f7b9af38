/*
 * Sheet function that returns, as text, the DIMNM query result for a connection, an index and an
 * optional type. Only the connection argument is checked. The index is passed on untyped, so a
 * number or a text value both reach the query unchanged. A metadata failure shows #mem!, and any
 * other exception is logged and shows #N/A.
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
    /// Class for the DIMNM function - Return the Name of the Dimimension.
    /// </summary>
    /// <remarks>Returns the dimension within the Database.</remarks>
    internal class DIMNM : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus DIMNM.
        /// </summary>
        public DIMNM(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "DIMNM", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new ValueType[] { ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                // The index is kept as a plain object, so how a number or a name is read is left
                // to the query.
                object index = GetObjectValue(arguments[1]);

                // The third argument is optional; when it is absent the query receives null for
                // the type.
                string type = (arguments.Count > 2) ? arguments[2].Text : null;

                result.Text = Queries.TM1.DIMNM(GetCaller(arguments), connection, index, type);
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
