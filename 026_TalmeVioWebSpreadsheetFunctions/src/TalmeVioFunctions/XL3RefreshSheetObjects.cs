/*
 * Refresh variant that targets the sheet named in argument 1, with the trigger in argument 0 and
 * the refresh flags starting at argument 2.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using Collections;
	using Data;
	using Exception = System.Exception;
	using Model;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3RefreshSheetObjects : XL3RefreshObjectsBase
	{
		protected override bool CheckMandatoryArguments(IArguments arguments, IValue result)
		{
			// The trigger must be logical and the sheet name text.
			return CheckMandatoryArguments(arguments, result, new int[] { 0, 1 }, new[] { ValueType.Logical, ValueType.Text});
		}

		protected override string GetSheet(IArguments arguments, out int argIndex)
		{
			// The flags begin after the sheet name; for example, (TRUE, "Sales", TRUE, FALSE)
			// refreshes only grids on Sales.
			argIndex = 2;
			return arguments[1].Text;
		}

		internal XL3RefreshSheetObjects(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix, "XL3RefreshSheetObjects") { }
	}
}
