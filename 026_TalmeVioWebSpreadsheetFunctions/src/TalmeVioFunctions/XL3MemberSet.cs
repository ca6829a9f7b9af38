/*
 * Spreadsheet function that builds a member set string through Queries.GetMemberSet. Its inputs
 * are a dimension name, a hierarchy name, a pipe-delimited member string, and an optional
 * attribute. In metadata-only mode it returns at once and writes no result. It raises no
 * function-called event. Any exception is logged at verbose level and shows as "#mem!".
 */
using System;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using Logger = Serilog.Log;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3MemberSet : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // MetadataOnly is tested first, so CheckForErrors is not run at all in that mode.
                if (this.FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
                    return;


                int connectionID;
                if (!TryGetConnectionID(arguments, result, out connectionID))
                    return;

                if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2, 3 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                    return;


                string dimensionName = arguments[1].Text;
                string hierarchyName = arguments[2].Text;
                string memberDelimitedByPipes = arguments[3].Text;
                string attribute = "";
                // Attribute argument 4 may be text or a number. A number is converted with
                // ToString in the current culture, so 2 becomes "2". Any other type keeps the
                // empty string.
                if (arguments.Count > 4)
                {
                    if (arguments[4].IsText)
                        attribute = arguments[4].Text;
                    if (arguments[4].IsNumber)
                        attribute = arguments[4].Number.ToString();
                }
                // The single dimension and hierarchy are wrapped in one-element arrays. The reply
                // is assigned as it is, with no substitution for null.
                string res = Queries.GetMemberSet(GetCaller(arguments), connectionID, new[] { dimensionName }, new[] { hierarchyName }, memberDelimitedByPipes, attribute);
                result.Text = res;
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Text = "#mem!";
            }
        }

        internal XL3MemberSet(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3MemberSet", Volatility.Volatile, ValueType.Text)
        {
        }
    }
}
