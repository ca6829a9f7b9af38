/*
 * Spreadsheet function that fetches a member property as text through Queries.GetMemberProp and
 * tries to return it as the most specific value it can. Unless logical argument 4 is FALSE, the
 * text is first parsed as a number and then as a date, both in the workbook's current culture. A
 * date is stored as its OLE Automation serial number, and the cell is registered with
 * AddNumberFormatCell together with the date. Anything that parses as neither stays text. The
 * function is declared Variant because it may return either a number or text. Exceptions are
 * logged and show as "#mem!".
 */
using System;
using System.Globalization;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using Logger = Serilog.Log;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    class XL3PropertyLookup : XL3FunctionBase
    {
        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckForErrors(arguments, result))
                    return;

                int connectionID;
                if (!TryGetConnectionID(arguments, result, out connectionID))
                    return;

                if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2, 3 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                    return;

                if (!CheckOptionalArguments(arguments, result, new[] { 4 }, new[] { ValueType.Logical }))
                    return;

                string propertyValue = Queries.GetMemberProp(this.GetCaller(arguments), connectionID,
                    arguments[1].Text, arguments[2].Text, arguments[3].Text);

                // Coercion defaults to on when argument 4 is not supplied.
                bool coerceResult = arguments.Count > 4 ? GetBoolValue(arguments[4]) : true;

                double value;
                // The number parse comes first and uses NumberStyles.Any. For example, "1,234.5"
                // under an en-US culture becomes 1234.5 and never reaches the date parse.
                if (coerceResult && double.TryParse(propertyValue, NumberStyles.Any, Queries.Workbook.CurrentCulture, out value))
                    result.Number = value;
                else
                {
                    DateTime date;
                    if (coerceResult && DateTime.TryParse(propertyValue, Queries.Workbook.CurrentCulture, DateTimeStyles.None, out date))
                    {
                        // ToOADate gives the serial day count that spreadsheets use for dates. The
                        // registration on the next line passes the sheet, column and row of the
                        // calling cell along with the date.
                        result.Number = date.ToOADate();
                        FuncRuntime.AddNumberFormatCell(arguments.CurrentWorksheet, arguments.CurrentColumn, arguments.CurrentRow, date);
                    }
                    else
                        result.Text = propertyValue;
                }

                if (RaiseEvents)
                    FuncRuntime.SignalFunctionCalled(this, arguments);
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", this.Name);
                result.Text = "#mem!";
            }
        }
        internal XL3PropertyLookup(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3PropertyLookup", Volatility.Volatile, ValueType.Variant)
        {
        }
    }
}
