using System;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    /// <summary>
    /// Implements the XL3RefreshObjects function which automatically inserts a special refresh button showing that the spreadsheet is outdated, and that the workbook
    /// needs to be updated.
    /// </summary>
    class XL3RefreshObjects : XL3RefreshObjectsBase
    {
        /// <summary>
        /// The only mandatory argument is the logical trigger at position 0.
        /// </summary>
        protected override bool CheckMandatoryArguments(IArguments arguments, IValue result)
        {
            return CheckMandatoryArguments(arguments, result, new[] { 0 }, new[] { ValueType.Logical });
        }

        /// <summary>
        /// No sheet argument exists here, so the sheet is null and further arguments start at index
        /// 1.
        /// </summary>
        protected override string GetSheet(IArguments arguments, out int argIndex)
        {
            argIndex = 1;
            return null;
        }

        /// <summary>
        /// Creates an instance of the function
        /// </summary>
        /// <param name="FuncRuntime">Function runtime engine</param>
        /// <param name="Prefix">The name prefix for the function</param>
        internal XL3RefreshObjects(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix, "XL3RefreshObjects")
        {
        }
    }
}
