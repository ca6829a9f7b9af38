/*
 * Looks up one member of an MDX set by position on a connection and writes it as text. A
 * connection ID comes first, argument 1 supplies the MDX, argument 2 is a required 1-based
 * position, argument 3 is an optional occurrence count, and arguments from 4 on can hold a filter
 * tuple. Each validation step returns early when it fails. A failed query shows its own error
 * text, and a metadata failure gives #mem!.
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

    class XL3SetLookup : XL3FunctionBase
    {
        #region Constructors

        internal XL3SetLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3SetLookup", Volatility.NonVolatile, ValueType.Text)
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // In metadata-only mode nothing is evaluated and the result is left as it was.
                if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                {
                    return;
                }

                int index;
                if (!TryGetConnectionID(arguments, result, out index))
                {
                    return;
                }

                int[] indexes = { 1, 2 };
                ValueType[] types = { ValueType.Text, ValueType.Number };
                if (!CheckMandatoryArguments(arguments, result, indexes, types))
                {
                    return;
                }

                indexes = new[] { 3 };
                types = new[] { ValueType.Number };
                if (!CheckOptionalArguments(arguments, result, indexes, types))
                {
                    return;
                }

                string[] filter, caption;
                if (!TryGetFilterTuple(arguments, result, 4, out filter, out caption))
                {
                    return;
                }

                string mdx;
                if (!TryGetMdx(arguments, 1, out mdx))
                {
                    result.Error = ValueError.Value;
                    return;
                }

                // Defaults are position 1 and zero occurrences; these stay in place when an
                // argument is absent or not numeric.
                int index2 = 1;
                int occurrences = 0;
                // Argument 3 is read only when more than three arguments are present; otherwise
                // only argument 2 is considered.
                if (arguments.Count > 3)
                {
                    if (arguments[2].IsNumber)
                    {
                        index2 = (int)arguments[2].Number;
                    }
                    if (arguments[3].IsNumber)
                    {
                        occurrences = (int)arguments[3].Number;
                    }
                }
                else if (arguments.Count > 2)
                {
                    if (arguments[2].IsNumber)
                    {
                        index2 = (int)arguments[2].Number;
                    }
                }
                // The 1-based position becomes 0-based, so 3 becomes 2. The (int) cast truncates,
                // so 1.9 counts as 1. A position of 0 or less ends up below zero and gives #args!
                // without a query.
                index2--;
                if (index2 < 0)
                {
                    result.Text = "#args!";
                }
                else
                {
                    string str;
                    string error;
                    if (Queries.GetMdxSetLookup(GetCaller(arguments), index, mdx, index2, occurrences,
                        filter, caption, out str, out error))
                    {
                        // A successful lookup that returns null text shows as an empty string.
                        result.Text = str ?? "";
                    }
                    else
                    {
                        result.Text = error;
                    }
                }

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
