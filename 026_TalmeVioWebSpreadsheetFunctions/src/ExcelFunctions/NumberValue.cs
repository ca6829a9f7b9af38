/*
 * Implements a NumberValue worksheet function that turns text into a number, using explicit
 * decimal and group separators when given and the workbook's current culture otherwise. A numeric
 * argument is returned unchanged. No arguments, any other argument type, or text that fails to
 * parse gives #VALUE!.
 */
using System.Globalization;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using static TalmeVio.SpreadsheetCommon;

namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
	internal class NumberValue : Function
	{
		private const string funcName = "NumberValue";
		private FunctionRuntime _funcRuntime;
		/// <summary>
		/// With prefixName set, the function registers as "_xlfn.NumberValue"; otherwise it
		/// registers as "NumberValue".
		/// </summary>
		public NumberValue(FunctionRuntime FuncRuntime, bool prefixName) : base(
			(prefixName ? "_xlfn." : "") + funcName,
			Volatility.NonVolatile,
			SpreadsheetGear.CustomFunctions.ValueType.Number)
		{
			_funcRuntime = FuncRuntime;
		}
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			if (arguments.Count == 0 )
			{
				result.Error = ValueError.Value;
				return;
			}
			string text;
			var type = arguments[0].Type;
			switch (type)
			{
				case (SpreadsheetGear.CustomFunctions.ValueType.Number):
					result.Number = arguments[0].Number;
					return;
				case (SpreadsheetGear.CustomFunctions.ValueType.Text):
					text = Function.GetStringValue(arguments[0]);
					double number;
					System.Globalization.NumberFormatInfo numberFormat;
					if (arguments.Count == 1)
					{
						numberFormat = _funcRuntime.Workbook.CurrentCulture.NumberFormat;
					}
					else
					{
						var decimal_separator = GetStringValue(arguments[1]);
						var group_separator = arguments.Count > 2 ? GetStringValue(arguments[2]) : _funcRuntime.Workbook.CurrentCulture.NumberFormat.NumberGroupSeparator;
						// Equal separators are made distinct. A group separator that differs from
						// the culture's is reset to the culture's. Otherwise it is switched: for
						// example, decimal "," with culture group "," gives group ".".
						if (decimal_separator == group_separator)
						{
							if (group_separator != _funcRuntime.Workbook.CurrentCulture.NumberFormat.NumberGroupSeparator)
								group_separator = _funcRuntime.Workbook.CurrentCulture.NumberFormat.NumberGroupSeparator;
							else
							{
								group_separator = decimal_separator == "." ? "," : ".";
							}
						}
						// The format is cloned so the workbook culture's own format stays
						// untouched, and percent and currency separators are set to match the
						// number ones.
						numberFormat = (System.Globalization.NumberFormatInfo)_funcRuntime.Workbook.CurrentCulture.NumberFormat.Clone();
						numberFormat.NumberDecimalSeparator = numberFormat.PercentDecimalSeparator = numberFormat.CurrencyDecimalSeparator = decimal_separator;
						numberFormat.NumberGroupSeparator = numberFormat.PercentGroupSeparator = numberFormat.CurrencyGroupSeparator = group_separator;
					}
					if (TryParseDouble(text, numberFormat, out number))
					{
						result.Number = number;
						return;
					}
					result.Error = ValueError.Value;
					return;
				default:
					result.Error = ValueError.Value;
					return;
			}
		}
	}
}
