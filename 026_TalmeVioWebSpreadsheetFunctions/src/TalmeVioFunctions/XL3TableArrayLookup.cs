/*
 * Runs a lookup that yields a two-dimensional array and writes it as the function result. Argument
 * 0 is a numeric index, argument 1 is text from which TryGetMdx produces the query, and argument 2
 * is an optional occurrence count. Metadata-only mode skips evaluation. A metadata failure gives
 * #mem! and any other exception gives #VALUE!.
 */
#region AutoRefactored

using System;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#endregion

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    #region Using Directives

    #endregion

    class XL3TableArrayLookup : XL3FunctionBase
    {
        #region Constructors

        internal XL3TableArrayLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3TableArrayLookup", Volatility.NonVolatile, ValueType.Number)
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                {
                    return;
                }

                int[] indexes = { 0, 1 };
                ValueType[] types = { ValueType.Number, ValueType.Text };
                if (!CheckMandatoryArguments(arguments, result, indexes, types))
                {
                    return;
                }

                indexes = new[] { 2 };
                types = new[] { ValueType.Number };
                if (!CheckOptionalArguments(arguments, result, indexes, types))
                {
                    return;
                }

                // The (int) cast truncates, so 2.7 becomes index 2.
                var index = (int)arguments[0].Number;

                string mdx;
                if (!TryGetMdx(arguments, 1, out mdx))
                {
                    result.Error = ValueError.Value;
                    return;
                }

                // Zero is used when argument 2 is missing or not numeric.
                var occurrences = 0;
                if (arguments.Count > 2 && arguments[2].IsNumber)
                {
                    occurrences = (int)arguments[2].Number;
                }

                // Only the index, the query text and the occurrence count reach this lookup; no
                // caller or filter tuple is passed.
                object[,] array = Queries.GetSqlArrayLookup(index, mdx, occurrences);

                // SetResultArray turns the returned array into the cell value.
                SetResultArray(result, array);

                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
            }
            catch (MetadataException)
            {
                result.Text = "#mem!";
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }
        }

        #endregion
    }
}
