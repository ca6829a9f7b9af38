/*
 * Shared helpers for the spreadsheet custom functions that derive from this base. A typical
 * EvaluateImpl calls CheckForErrors first, then TryGetConnectionID and the mandatory-argument
 * checks, then reads any trailing filter pairs, and finally writes the result through the
 * FunctionRuntime-backed setters. TryGetConnectionID and TryGetFilterTuple write "#con!" or
 * "#args!" into result themselves before returning false, so callers can simply return. The result
 * setters delegate to FuncRuntime, so null, empty and array results look the same across all
 * functions.
 */
using System;
using System.Collections.Generic;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    // Base class to make writing functions simpler.
    // Specializes FunctionWithFuncRuntime, and provides some extra functionality.
    internal abstract class XL3FunctionBase : FunctionWithFuncRuntime
    {
        /// <summary>
        /// These short overloads only supply defaults: "#args!" as the error text and no array
        /// arguments. They then forward to the inherited overloads that take the text; from and to
        /// limit the check to a range of arguments.
        /// </summary>
        protected static bool CheckForErrors(IArguments arguments, IValue result)
        {
            return CheckForErrors(arguments, result, false);
        }

        protected static bool CheckForErrors(IArguments arguments, IValue result, int from, int to)
        {
            return CheckForErrors(arguments, result, from, to, false);
        }

        protected static bool CheckForErrors(IArguments arguments, IValue result, bool allowArrayArguments)
        {
            return CheckForErrors(arguments, result, "#args!", allowArrayArguments);
        }

        protected static bool CheckForErrors(IArguments arguments, IValue result, int from, int to, bool allowArrayArguments)
        {
            return CheckForErrors(arguments, result, "#args!", from, to, allowArrayArguments);
        }

        /// <summary>
        /// Argument 0 must be a number naming an existing workbook connection. The int cast
        /// truncates, so 2.7 looks up connection 2.
        /// </summary>
        protected bool TryGetConnectionID(IArguments arguments, IValue result, out int ConnectionID)
        {
            if (arguments.Count > 0 && arguments[0].IsNumber)
            {
                ConnectionID = (int)arguments[0].Number;

                if (FuncRuntime.Workbook.Connections[ConnectionID] == null)
                {
                    result.Text = "#con!";
                    return false;
                }

                return true;
            }

            // A missing or non-numeric first argument yields -1 and "#con!", the same text as an
            // unknown connection.
            ConnectionID = -1;
            result.Text = "#con!";
            return false;
        }

        // Returns true is all OK.
        protected static bool TryGetFilterTuple(IArguments arguments, IValue result, int StandardArgumentCount, out string[] Hierarchies, out string[] Members)
        {
            // Arguments after StandardArgumentCount must come in hierarchy/member pairs. For
            // example, 8 arguments with 5 standard ones gives PairArgs 3, which is odd, so the
            // result is "#args!". With exactly StandardArgumentCount arguments, the loop never
            // runs and two empty arrays are returned.
            int PairArgs = arguments.Count - StandardArgumentCount;
            if (arguments.Count > StandardArgumentCount && ((PairArgs & 1) == 1))
            {
                result.Text = "#args!";
                Hierarchies = null;
                Members = null;
                return false;
            }

            List<string> hierIds = new List<string>(((PairArgs) / 2));
            List<string> memIds = new List<string>(hierIds.Capacity);

            // Get the other args and just add to the list.
            for (int iArg = StandardArgumentCount; iArg < arguments.Count; iArg += 2)
            {
                // Only the hierarchy slot must be text. The member goes through GetStringValue, so
                // it may be of any type.
                if (!arguments[iArg].IsText)
                {
                    result.Text = "#args!";
                    Hierarchies = null;
                    Members = null;
                    return false;
                }

                string hierarchy = arguments[iArg].Text;
                string member = GetStringValue(arguments[iArg + 1]);
                // A pair with an empty hierarchy is dropped together with its member, so the two
                // arrays stay the same length and aligned by index.
                if (!string.IsNullOrEmpty(hierarchy))
                {
                    hierIds.Add(hierarchy);
                    memIds.Add(member);
                }
            }

            Hierarchies = hierIds.ToArray();
            Members = memIds.ToArray();
            return true;
        }

        // Attempt to get an mdx string from the passed argument which can be an array type so is handled specially.
        protected bool TryGetMdx(IArguments arguments, int index, out string mdx)
        {
            // mdx starts as null. C# string concatenation treats null as empty, so the cells join
            // row by row, left to right, with no separator. A 0 by 0 array returns true with mdx
            // still null.
            mdx = null;

            int rows;
            int columns;
            arguments.GetArrayDimensions(index, out rows, out columns);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    var strValue = arguments.GetArrayValue(index, r, c);

                    if (strValue.Type != SpreadsheetGear.CustomFunctions.ValueType.Text)
                    {
                        // Returns at the first non-text cell, leaving mdx holding the part joined
                        // so far.
                        return false; //this is always a text cell anyway.
                    }
                    mdx += strValue.Text;
                }
            }

            return true;
        }

        /// <summary>
        /// Only logical true, a number exactly equal to 1, or text that bool.TryParse reads as true
        /// give true. For example, 2, "yes" and empty all give false.
        /// </summary>
        protected bool GetBoolLooselyTyped(IValue arg)
        {
            if (arg.IsLogical)
            {
                return arg.Logical;
            }
            if (arg.IsNumber)
            {
                return arg.Number == 1;
            }
            bool output;
            if (arg.IsText && bool.TryParse(arg.Text, out output))
            {
                return output;
            }
            return false;
        }

        /// <summary>
        /// The cell is recorded only when a FormulaController exists; otherwise the call does
        /// nothing.
        /// </summary>
        protected void RegisterNullLookupResult(string sheetName, int column, int row)
        {
            if (Queries.FormulaController != null)
            {
                Queries.FormulaController.RegisterNullLookupResult(Queries.Workbook, sheetName, column, row);
            }
        }

        protected void SetResultToNull(IValue result)
        {
            FuncRuntime.SetResultToNull(result);
        }

        protected void SetResultArrayToNull(IValue result, IArguments arguments)
        {
            FuncRuntime.SetResultArrayToNull(result, arguments);
        }

        protected void SetResultToEmpty(IValue result)
        {
            FuncRuntime.SetResultToEmpty(result);
        }

        protected void SetResultArrayToEmpty(IValue result, IArguments arguments)
        {
            FuncRuntime.SetResultArrayToEmpty(result, arguments);
        }

        /// <summary>
        /// For a Number return type, a missing value records the cell as a null lookup and writes
        /// the runtime's null marker rather than 0. Any other return type writes strVal as text,
        /// such as an error string from the query.
        /// </summary>
        protected void SetResult(IArguments arguments, IValue result, LookupReturnTypes ret, double? val, string strVal)
        {
            if (LookupReturnTypes.Number == ret)
            {
                if (val.HasValue)
                {
                    result.Number = val.Value;
                }
                else
                {
                    RegisterNullLookupResult(arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
                    SetResultToNull(result);
                }
            }
            else
            {
                result.Text = strVal;
            }
        }

        protected void SetResultArray<T>(IValue result, IArguments arguments, T[] values, Directions direction = Directions.Vertical)
        {
            FuncRuntime.SetResultArray<T>(result, arguments, values, direction);
        }

        protected void SetResultArray(IValue result, object[,] values)
        {
            FuncRuntime.SetResultArray(result, values);
        }

        /// <summary>
        /// Copies the argument into result, keeping its type; Text and every other type are copied
        /// through Text. A missing argument gives an empty result and false. A present argument
        /// returns true even when it holds an error.
        /// </summary>
        protected bool TrySetResultToArgument(IArguments arguments, IValue result, int ArgumentIndex)
        {
            if (arguments.Count <= ArgumentIndex)
            {
                SetResultToEmpty(result);
                return false;
            }

            IValue argVal = arguments[ArgumentIndex];
            switch (argVal.Type)
            {
                case SpreadsheetGear.CustomFunctions.ValueType.Empty:
                    SetResultToEmpty(result);
                    break;
                case SpreadsheetGear.CustomFunctions.ValueType.Error:
                    result.Error = argVal.Error;
                    break;
                case SpreadsheetGear.CustomFunctions.ValueType.Logical:
                    result.Logical = argVal.Logical;
                    break;
                case SpreadsheetGear.CustomFunctions.ValueType.Number:
                    result.Number = argVal.Number;
                    break;
                default:
                    result.Text = argVal.Text;
                    break;
            }

            return true;
        }

        #region ctor/Dtor

        /// <summary>
        /// The return type defaults to Variant when a derived class does not pass one.
        /// </summary>
        internal XL3FunctionBase(FunctionRuntime FuncRuntime, string name, Volatility volatility, SpreadsheetGear.CustomFunctions.ValueType returnType = SpreadsheetGear.CustomFunctions.ValueType.Variant) : base(FuncRuntime, name, volatility, returnType) { }
        #endregion
    }
}
