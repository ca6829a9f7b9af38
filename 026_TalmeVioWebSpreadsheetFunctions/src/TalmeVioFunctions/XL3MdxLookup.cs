/*
 * Runs an MDX query and returns one cell of its result. Argument 0 is the connection and argument
 * 1 is the MDX text; optional arguments 2 and 3 are the column and row. The user gives one-based
 * positions that default to 1, and they are converted to zero-based before the query. A position
 * below 1 gives "#args!". A text value, a null number (which is recorded for the cell) and a
 * number are each written in their own way. A failed query shows its error text.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3MdxLookup : XL3FunctionBase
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
                if (FuncRuntime.MetadataOnly || !CheckForErrors (arguments, result))
                    return;

                if (!TryGetConnectionID (arguments, result, out int ConnectionID))
                    return;

                if (!CheckMandatoryArguments (arguments, result, new[] { 1 }, new[] { ValueType.Text }))
                    return;

                // Arguments 2 and 3 must be numbers, but only when they are present.
                if (!CheckOptionalArguments (arguments, result, new [] { 2, 3 }, new[] { ValueType.Number, ValueType.Number }))
                    return;

                // On failure the cell shows #N/A, whatever TryGetMdx did.
                if (!TryGetMdx (arguments, 1, out string strMDX))
                {
                    result.Error = ValueError.NA;
                    return;
                }

                int iColumn = 1;
                int iRow    = 1;
                // The row is read only when there are at least four arguments. A non-numeric
                // argument keeps the default of 1.
                if (arguments.Count > 3)
                {
                    if (arguments[2].IsNumber)
                        iColumn = (int)arguments[2].Number;
                    if (arguments[3].IsNumber)
                        iRow = (int)arguments[3].Number;
                }
                else if (arguments.Count > 2)
                {
                    if (arguments[2].IsNumber)
                        iColumn = (int)arguments[2].Number;
                }

                // All cell ids are zero based internally, so minus one to convert from what the user referred to as being one based
                iColumn--;
                // Positions are truncated by the int casts before they are decremented. For
                // example, column 3 and row 1 become 2 and 0, and a column of 1.9 becomes 0.
                iRow--;

                // A user value of 0 or less becomes negative and is rejected. The event below
                // still fires.
                if (iRow < 0 || iColumn < 0)
                {
                    result.Text = "#args!";
                }
                // Special functions used by code
                else if (Queries.GetMdxLookup (ConnectionID, strMDX, iColumn, iRow, out double? val, out string strVal, out string strError))
                {
                    // Text takes priority over the number, and the number is checked only when
                    // strVal is null.
                    if (strVal != null)
                        result.Text = strVal;
                    else if (!val.HasValue)
                    {
                        // A null value is recorded for this cell, then the cell is set to null.
                        RegisterNullLookupResult (arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
                        SetResultToNull (result);
                    }
                    else
                        result.Number = val.Value;
                }
                else
                {
                    // When the query fails, its error message is shown as cell text.
                    result.Text = strError;
                }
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
        internal XL3MdxLookup (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3MdxLookup), Volatility.Invariant, ValueType.Number)
        {
        }
        #endregion
    }
}
