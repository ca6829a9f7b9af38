using System;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions
{
	/// <summary>
	/// The _xlfn.SINGLE CustomFunction is used by Excel to flag a formula as needing to calculate in a scalar context. 
	/// We shouldn't need to do anything to support it as we don't support the CSE (Ctrl-Shift-Enter) calculation anyway.
	/// </summary>
	internal class Single : Function
	{
		private const string funcName = "Single";

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (arguments.Count != 1)
				{
					result.Error = ValueError.Value;
					return;
				}
				// A 1x1 argument passes through unchanged and a 2D range gives #VALUE!. A single
				// row or column sets no result.
				arguments.GetArrayDimensions(0, out int rows, out int cols);
				if (rows == 1 && cols == 1)
				{
					SetResultToValue(result, arguments.GetArrayValue(0, 0, 0));
				}
				else if (rows > 1 && cols > 1)
				{
					result.Error = ValueError.Value;
				}
				//else must be a vector
			}
			catch
			{
				// Any exception during evaluation is reported as #N/A rather than propagated.
				result.Error = ValueError.NA;
			}
		}

		/// <summary>
		/// With prefixName the function registers as "_xlfn.Single", the name stored in the file.
		/// </summary>
		internal Single(bool prefixName) : base(
			(prefixName ? "_xlfn." : "") + funcName,
			Volatility.NonVolatile,
			SpreadsheetGear.CustomFunctions.ValueType.Any)
		{ }
	}
}
