/*
 * Filters a data array by a mask array through the query layer and returns the filtered values as
 * an array result. It only does work in the runtime's first pass outside metadata-only mode;
 * otherwise it returns FALSE.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using System.Data.Common;
using System.Security.Cryptography;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.SqlArea;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3Filter : XL3SqlFunctionBase
	{
		internal XL3Filter(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3Filter", Volatility.Unknown, ValueType.Logical)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// We only need to run updates with formula actions in first pass
				if (!FuncRuntime.FirstPass || FuncRuntime.MetadataOnly)
				{
					result.Logical = false;
					return;
				}
				var data = Function.GetArray(arguments, 0);
				var mask = Function.GetArray(arguments, 1);
				// If either array is missing, this method sets no result at all.
				if (data != null)
				{
					var dataAreaValues = data;
					if (mask != null)
					{
						var maskAreaValues = mask;
						object[,] res = Queries.XL3Filter(dataAreaValues, maskAreaValues, val => val == null);
						// Length counts every element, so a result with zero rows or zero columns
						// is shown as empty rather than as an array.
						if (res.Length == 0)
						{
							SetResultToEmpty(result);
						}
						else
						{
							SetResultArray(result, res);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				// Exceptions from the query or from writing the array become the invalid-number
				// error.
				result.Error = ErrorValue.InvalidNumber; //there is no memory error possible
			}
		}
	}
}
