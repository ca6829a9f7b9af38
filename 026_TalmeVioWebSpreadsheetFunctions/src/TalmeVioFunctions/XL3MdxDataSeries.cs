/*
 * Returns a series of values as an array result for an MDX name and axis type. Argument 0 is the
 * connection, arguments 1 and 2 are text, and the filter tuple starts at argument 3. The query
 * reports one of three outcomes: still working, numbers, or text. Each outcome maps to the array
 * helpers or to plain text. The constructor flag registers the same class under one of two names,
 * so two spreadsheet functions share this code.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    internal class XL3MdxDataSeries : XL3FunctionBase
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
                // In metadata-only mode the method returns without writing a result or raising the
                // event.
                if (FuncRuntime.MetadataOnly || !CheckForErrors (arguments, result))
                    return;

                if (!TryGetConnectionID (arguments, result, out int ConnectionID))
                    return;

                if (!CheckMandatoryArguments (arguments, result, new [] { 1, 2 }, new[] { ValueType.Text, ValueType.Text }))
                    return;

                string MdxName  = arguments[1].Text;
                string AxisType = arguments[2].Text;

                // A failed tuple parse is overwritten with #N/A, whatever the helper wrote.
                if (!TryGetFilterTuple (arguments, result, 3, out string[] hiers, out string[] mems))
                {
                    result.Error = ValueError.NA;
                    return;
                }

                switch (Queries.MdxDataSeries (GetCaller (arguments), ConnectionID, MdxName, AxisType, hiers, mems, out double?[] val, out string strVal))
                {
                    case LookupReturnTypes.Working:
                        // Takes the arguments as well as the result, unlike SetResultToWorking, so
                        // that the whole array can be marked.
                        SetResultArrayToWorking (result, arguments);
                        break;

                    case LookupReturnTypes.Number:
                        if (val == null)
                        {
                            // A Number outcome with no array is recorded against this cell's
                            // position before the array is filled with nulls.
                            RegisterNullLookupResult (arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
                            SetResultArrayToNull (result, arguments); // no results so ignore in charts etc.
                        }
                        else
                            SetResultArray (result, arguments, val);
                        break;

                    default:
                        // For any other outcome, strVal is shown as text.
                        result.Text = strVal;
                        break;
                }
                // Special functions used by code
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
        internal XL3MdxDataSeries (FunctionRuntime FuncRuntime, string Prefix, bool blnIsDataSeriesLookup) : base(FuncRuntime, Prefix + (blnIsDataSeriesLookup ? "XL3DataSeriesLookup" : nameof(XL3MdxDataSeries)), Volatility.Invariant, ValueType.Number)
        {
        }
        #endregion
    }
}
