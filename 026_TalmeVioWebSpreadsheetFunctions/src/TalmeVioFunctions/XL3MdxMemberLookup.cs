/*
 * Runs an MDX query and returns the name of the member at a given position. Argument 0 is the
 * connection and argument 1 is the MDX text. Optional numeric arguments 2 to 5 are column, row,
 * dimension and level. Column, row and dimension are one-based, default to 1 and are decremented;
 * level defaults to 0 and is passed unchanged. Each present optional argument is read only if it
 * is a number, so a non-number keeps its default. The cell receives the member name, empty text,
 * "#args!" or the query's error text.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3MdxMemberLookup : XL3FunctionBase
    {
        /// <summary>
        /// Evaluates the function
        /// </summary>
        /// <param name="arguments">the arguments</param>
        /// <param name="result">the result</param>
        protected override void EvaluateImpl (IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors (arguments, result))
                    return;

                if (!TryGetConnectionID (arguments, result, out int ConnectionID))
                    return;

                if (!CheckMandatoryArguments (arguments, result, new[] { 1 }, new[] { ValueType.Text }))
                    return;

                // Each of arguments 2 to 5 must be a number, but only when it is present.
                if (!CheckOptionalArguments (arguments, result, new [] { 2, 3, 4, 5 }, new[] { ValueType.Number, ValueType.Number, ValueType.Number, ValueType.Number }))
                    return;

                // On failure the cell shows #N/A, whatever TryGetMdx did.
                if (!TryGetMdx (arguments, 1, out string strMDX))
                {
                    result.Error = ValueError.NA;
                    return;
                }

                // Defaults: column 1, row 1, dimension 1 (all one-based) and level 0.
                int iColumn     = 1;
                int iRow        = 1;
                int iDimension  = 1;
                int iLevel      = 0;
                // The branches read as many optional values as are present. For example, with 4
                // arguments only the column and row are read, and the dimension keeps its default
                // of 1.
                if (arguments.Count > 5)
                {
                    if (arguments[2].IsNumber)
                        iColumn             = (int) arguments[2].Number;
                    if (arguments[3].IsNumber)
                        iRow                = (int) arguments[3].Number;
                    if (arguments[4].IsNumber)
                        iDimension          = (int) arguments[4].Number;
                    if (arguments[5].IsNumber)
                        iLevel              = (int) arguments[5].Number;
                }
                else if (arguments.Count > 4)
                {
                    if (arguments[2].IsNumber)
                        iColumn             = (int) arguments[2].Number;
                    if (arguments[3].IsNumber)
                        iRow                = (int) arguments[3].Number;
                    if (arguments[4].IsNumber)
                        iDimension          = (int) arguments[4].Number;
                }
                else if (arguments.Count > 3)
                {
                    if (arguments[2].IsNumber)
                        iColumn             = (int) arguments[2].Number;
                    if (arguments[3].IsNumber)
                        iRow                = (int) arguments[3].Number;
                }
                else if (arguments.Count > 2)
                {
                    if (arguments[2].IsNumber)
                        iColumn             = (int) arguments[2].Number;
                }

                // All cell ids are zero based internally, so minus one to convert from what the user referred to as being one based
                iColumn--;
                iRow--;
                // Level is not decremented and is not range-checked, so it reaches the query
                // exactly as the user gave it.
                iDimension--;

                // Any one-based input of 0 or less fails here. Events still fire for this outcome.
                if (iRow < 0 || iColumn < 0 || iDimension < 0)
                {
                    result.Text             = "#args!";
                }
                // Special functions used by code
                else if (Queries.GetMdxMemberLookup (ConnectionID, strMDX, iColumn, iRow, iDimension, iLevel, GetCaller (arguments), out string strName, out string strError))
                {
                    // A null name is shown as empty text rather than as null.
                    if (strName == null)
                        result.Text         = "";
                    else
                        result.Text         = strName;
                }
                else
                    result.Text             = strError;


                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled (this, arguments);
                }
            }
            catch (MetadataException)
            {
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3MdxMemberLookup (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3MdxMemberLookup), Volatility.Invariant, ValueType.Text)
        {
        }
        #endregion
    }
}
