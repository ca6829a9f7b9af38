/*
 * Sheet function that returns, as text, the SUBNM query result for a connection, a subset name, an
 * index and an optional type. The first two arguments are checked as text. The index is passed on
 * untyped. After a successful query, a function-called signal is raised when RaiseEvents is set. A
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


    internal class SUBNM : XL3FunctionBase
    {
        /// <summary>
        /// Registered as the prefix plus SUBNM.
        /// </summary>
        public SUBNM(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "SUBNM", Volatility.Invariant, ValueType.Text)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new ValueType[] { ValueType.Text, ValueType.Text }))
                {
                    return;
                }

                string connection = arguments[0].Text;
                string subsetName = arguments[1].Text;
                // The index stays a plain object, so a number or a text value reaches the query
                // unchanged.
                object index = GetObjectValue(arguments[2]);
                // The fourth argument is optional; when it is absent the query receives null for
                // the type.
                string type = (arguments.Count > 3) ? arguments[3].Text : null;

                result.Text = Queries.TM1.SUBNM(GetCaller(arguments), connection, subsetName, index, type);

                // Raised only after the result is written, so a query that throws never signals.
                if (RaiseEvents) FuncRuntime.SignalFunctionCalled(this, arguments);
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
