/*
 * Records the calling cell as a typed link with the FunctionRuntime. Argument 0 is the link
 * target; when it is missing or empty, the cell's own absolute address is used. Argument 1 is the
 * display value, and argument 2 is a numeric code that selects a LinkType. The remaining arguments
 * are either a flat list of sheet values for the fixed-sheet save case, or cell/value pairs that
 * TryGetLinkParameters turns into parallel arrays. RegisterLinkAndEvent then stores the link and
 * optionally signals the runtime. Any exception becomes #N/A.
 */
using System;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// Registers this cell as a link to a target so it can be acted on later
    /// </summary>
    /// <remarks>
    /// arguments [0] string the link target
    /// arguments [1] the cell value
    /// </remarks>
    internal class XL3Link : XL3FunctionBase
    {
        #region Execution

        protected override void EvaluateImpl (IArguments arguments, IValue result)
        {
            // Check input for errors
            try
            {
                // The extra true is passed to the base error check.
                if (!CheckForErrors (arguments, result, true))
                    return;
                // Argument 0 must be text and argument 2 must be a number, but only when they are
                // present.
                if (!CheckOptionalArguments (arguments, result, new int[] { 0, 2 }, new ValueType[] { ValueType.Text, ValueType.Number }))
                    return;

                string LinkTo;
                bool LinkToIsEmpty;
                if (arguments.Count > 0 && !arguments[0].IsEmpty)
                {
                    LinkToIsEmpty = false;
                    LinkTo = arguments[0].Text;
                }
                else
                {
                    // Work out the address
                    LinkToIsEmpty = true;
                    // The row is incremented to build the address, so a CurrentRow of 4 gives an
                    // address ending in "$5". LinkToIsEmpty stays true, so consumers can tell that
                    // this target was derived.
                    LinkTo = "$" + SpreadsheetCommon.ColumnLetter (arguments.CurrentColumn) + "$" + (arguments.CurrentRow + 1).ToString ();
                }
                // If argument 1 can't be copied or is empty, the cell shows the link target text
                // instead.
                if (!TrySetResultToArgument (arguments, result, 1) || arguments[1].IsEmpty)
                    result.Text = LinkTo;

                LinkType LinkTypeValue;
                // The code is truncated by the int cast, so 4.9 maps to SaveToExcel. A missing or
                // non-numeric argument 2, and any code outside 2 to 9 (such as 0, 1 or 10), falls
                // back to DoWritebackLink.
                if (arguments.Count > 2 && arguments[2].IsNumber)
                {
                    switch ((int) arguments[2].Number)
                    {
                        case 2:
                            LinkTypeValue       = LinkType.WriteCommentField;
                            break;
                        case 3:
                            LinkTypeValue       = LinkType.WriteMemberField;
                            break;
                        case 4:
                            LinkTypeValue       = LinkType.SaveToExcel;
                            break;
                        case 5:
                            LinkTypeValue       = LinkType.SubReport;
                            break;
                        case 6:
                            LinkTypeValue       = LinkType.WritePropertyField;
                            break;
                        case 7:
                            LinkTypeValue       = LinkType.RefreshModel;
                            break;
                        case 8:
                            LinkTypeValue       = LinkType.RefreshSession;
                            break;
                        case 9:
                            LinkTypeValue       = LinkType.AddCommentRow;
                            break;
                        default:
                            LinkTypeValue       = LinkType.DoWritebackLink;
                            break;
                    }
                }
                else
                    LinkTypeValue = LinkType.DoWritebackLink;

                string[] scCells         = null;
                object[] arrValues       = null;

                // This special case is matched case-insensitively and needs at least one extra
                // argument. It stores a single "SHEET" key, takes every argument from index 3 to
                // the end as strings, and skips the odd-count pair rule.
                if (LinkTypeValue == LinkType.SaveToExcel
                    && LinkTo.Equals ("SAVETOEXCELFIXEDSHEET", StringComparison.OrdinalIgnoreCase)
                    && arguments.Count > 3)
                {
                    scCells           = new string[] { "SHEET" };
                    arrValues         = GetAllStrings (arguments, 3, arguments.Count - 1, false);
                }

                // The pair parser runs only when the special case did not fill the arrays. If it
                // fails, it has already set "#args!" and the link is not registered.
                if (scCells == null && arrValues == null && !TryGetLinkParameters (arguments, result, out scCells, out arrValues))
                    return;

                // Update the register with this link and fire event
                RegisterLinkAndEvent (arguments.CurrentFormula, LinkTo, LinkToIsEmpty, LinkTypeValue, scCells, arrValues, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow);
            }
            catch (Exception ex)
            {
                Logger.Verbose (ex, "Exception in function {Name}", Name);
                result.Error = ValueError.NA;
            }
        }

        /// <summary>
        /// Takes the formula, the worksheet name and the position as plain values, so it does not
        /// depend on an IArguments instance. It registers the link first and then signals using the
        /// function name and cell position.
        /// </summary>
        internal void RegisterLinkAndEvent (string formula, string LinkTo, bool LinkToIsEmpty, LinkType LinkType, string[] cells, object[] values, string worksheet, int column, int row)
        {
            // Update the register with this link and fire event
            FuncRuntime.RegisterLink (formula, LinkTo, LinkToIsEmpty, LinkType, cells, values, worksheet, column, row);
            // Registration happens even when events are off; only the signal depends on
            // RaiseEvents.
            if (RaiseEvents)
                FuncRuntime.SignalFunctionCalled (base.Name, worksheet, column, row);
        }


        /// <summary>
        /// Checks the extra parameters for parameter mapping, validating and casting to correct type
        /// </summary>
        /// <remarks>
        /// There should be a simpler way to do this, but it seems the parser only lets you access the ranges, not the values,
        /// like Excel seems to be able to do.
        /// </remarks>
        /// <param name="arguments">Arguments</param>
        /// <param name="result">Result</param>
        /// <param name="Cells">Output list of cells</param>
        /// <param name="Values">Output list of values relating back to cells</param>
        /// <returns>true for success: false for failure</returns>
        protected bool TryGetLinkParameters (IArguments arguments, IValue result, out string[] Cells, out object[] Values)
        {
            // With only the three fixed arguments, or fewer, there are no pairs, so the method
            // succeeds with empty arrays.
            if (arguments.Count < 4)
            {
                Cells = new string[] { };
                Values = new object[] { };
                return true;
            }

            // Three fixed arguments plus whole pairs always give an odd count. For example, 7
            // arguments give pairs (3,4) and (5,6), while 6 arguments are rejected with "#args!".
            if ((arguments.Count & 1) != 1)
            {
                result.Text = "#args!";
                Cells       = null;
                Values      = null;
                return false;
            }

            // Go through and add each of the pairs (Use the parser to strip of the X3Address call bits)
            string[] arrargs        = FuncRuntime.ParseFormulaLocalArguments (arguments.CurrentFormula, arguments.CurrentFunctionName);
            // This is the number of pairs. For 7 arguments it is (7-3)/2 = 2.
            Cells                   = new string[(arguments.Count - 3) / 2];
            Values                  = new object[(arguments.Count - 3) / 2];

            // i indexes the output arrays, and j steps through the cell half of each pair: 3, 5, 7
            // and so on.
            for (int i = 0, j = 3; j < arguments.Count; i++, j += 2)
            {
                // The cell half of every pair must evaluate to text. Otherwise the whole call
                // fails, and both outputs are null.
                if (!arguments[j].IsText)
                {
                    result.Text     = "#args!";
                    Cells           = null;
                    Values          = null;
                    return false;
                }

                // arrargs is indexed by argument position. When the raw formula text of argument j
                // is an XL3Address call, its first argument is stored; otherwise the evaluated
                // text of the argument is stored.
                string sAddress     = FuncRuntime.ParseFormulaLocalArgument (arrargs[j], "XL3Address", 0);
                if (string.IsNullOrEmpty (sAddress))
                    Cells[i]        = arguments[j].Text;
                else
                    Cells[i]        = sAddress;   // bare address or range

                // Validate and cast second parameter to correct type
                arguments.GetArrayDimensions (j + 1, out int __rows, out int __columns);
                // A single value is stored with its own type. Empty becomes "", and errors or
                // other types fall through to Text.
                if (__rows == 1 && __columns == 1)
                {
                    switch (arguments[j + 1].Type)
                    {
                        case ValueType.Empty:
                            Values[i]   = "";
                            break;
                        case ValueType.Logical:
                            Values[i]   = arguments[j + 1].Logical;
                            break;
                        case ValueType.Number:
                            Values[i]   = arguments[j + 1].Number;
                            break;
                        case ValueType.Text:
                        default:
                            Values[i]   = arguments[j + 1].Text;
                            break;
                    }
                }
                else
                {
                    // Array argument
                    if (TryGetArrayArgument (arguments, j + 1, __rows, __columns, out object _value))
                        Values[i]       = _value;
                    else
                        Values[i]       = arguments[j + 1].Text;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies a rows by columns array argument into a two-dimensional object array, mapping
        /// types the same way as single values. Any error element stops the copy and returns false
        /// with a null value, so the caller falls back to the argument's text.
        /// </summary>
        private bool TryGetArrayArgument (IArguments arguments, int index, int rows, int columns, out object value)
        {
            var arr     = new object[rows, columns];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    var itm = arguments.GetArrayValue (index, r, c);
                    switch (itm.Type)
                    {
                        case ValueType.Empty:
                            arr[r, c]   = "";
                            continue;
                        case ValueType.Logical:
                            arr[r, c]   = itm.Logical;
                            continue;
                        case ValueType.Number:
                            arr[r, c]   = itm.Number;
                            continue;
                        case ValueType.Error:
                            value       = null;
                            return false;
                        case ValueType.Text:
                        default:
                            arr[r, c]   = itm.Text;
                            break;
                    }
                }
            }

            value   = arr;
            return true;
        }
        #endregion

        #region Construction
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="FuncRuntime">the owner</param>
        /// <param name="Prefix">Function name prefix</param>
        internal XL3Link (FunctionRuntime FuncRuntime, string Prefix) : base(FuncRuntime, Prefix + nameof(XL3Link), Volatility.Invariant, ValueType.Variant)
        {
        }
        #endregion
    }
}
