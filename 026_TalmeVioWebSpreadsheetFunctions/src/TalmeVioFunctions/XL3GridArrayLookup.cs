/*
 * Runs the MDX read from argument 1 against the connection in argument 0 and returns the
 * two-dimensional values as an array result. An optional numeric argument 2 selects a column
 * index, which defaults to 0.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
using System;
using Collections;
using Data;
using TalmeVio.Data.Access;
using SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;


internal class XL3GridArrayLookup : XL3FunctionBase
{
	protected override void EvaluateImpl(IArguments arguments, IValue result)
	{
		try
		{
			if (this.FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				return;

			int connid;
			if (!this.TryGetConnectionID(arguments, result, out connid)) return;

			if (!CheckMandatoryArguments(arguments, result, new int[] { 1 }, new[] { ValueType.Text }))
				return;

			if (!CheckOptionalArguments(arguments, result, new int[] { 2 }, new[] { ValueType.Number }))
				return;
			
			string mdx;
			// When no MDX can be obtained from argument 1, the result is the NA error and no query
			// runs.
			if (!TryGetMdx(arguments, 1, out mdx)) 
 			{
				 result.Error = TalmeVioErrors.NA;
				 return;
 			}

			int col = 0;
			// col stays 0 when argument 2 is absent or not a number; a fractional value is
			// truncated, so 2.7 gives 2.
			if (arguments.Count > 2 && arguments[2].IsNumber)
				col = (int)arguments[2].Number;

			object[,] values = Queries.GetMdxArrayLookup(connid, mdx, col);

			SetResultArray(result, values);

			if (RaiseEvents)
			{
				FuncRuntime.SignalFunctionCalled(this, arguments);
			}
		}
		catch (MetadataException)
		{
			// Metadata failures show the no-metadata text instead of an error value.
			result.Text = TalmeVioErrors.NoMetadata;
		}
		catch (Exception ex)
		{
			Logger.Verbose(ex, "Exception in function {Name}", this.Name);
			result.Error = TalmeVioErrors.NA;
		}
	}

	internal XL3GridArrayLookup(FunctionRuntime FuncRuntime, string Prefix)
		: base(FuncRuntime, Prefix + "XL3GridArrayLookup", Volatility.NonVolatile, ValueType.Number) { }
}



}
