/*
 * Looks up a value in a tabular source and writes it as a number or text through SetResult.
 * Argument 0 selects the connection, argument 1 names the table, and the rest come in column/value
 * pairs that TryGetTabularTuple turns into parallel arrays. A Working reply marks the cell as
 * still working. Nothing happens in metadata-only mode, and exceptions give the invalid-number
 * error.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3LookupTabular : XL3FunctionBase
	{
		internal XL3LookupTabular(FunctionRuntime FuncRuntime, String Prefix)
            : base(FuncRuntime, Prefix + "XL3LookupTabular", Volatility.Unknown, ValueType.Number)
		{ }

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Returns without setting any result.
				if (FuncRuntime.MetadataOnly)
				{
					return;
				}

				// The first two arguments go through the base check. The pair arguments from index
				// 2 to the last go through a separate check, which uses "#args!" as its error text
				// and is given NotAvailable and Value as its error kinds.
				if (!CheckForErrors(arguments, result, 0, 1) ||		// ConnectionID, table name
					!Function.CheckForErrors(arguments, result, "#args!",
				                             2, (arguments.Count - 1), false,
				                             new SpreadsheetGear.ValueError[]{SpreadsheetGear.ValueError.NotAvailable, SpreadsheetGear.ValueError.Value}))
					return;

				int ConnectionID;
				if (!TryGetConnectionID(arguments, result, out ConnectionID))
					return;

				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 1 },		// positions of the String arguments
					new ValueType[] { ValueType.Text }		// result.Type
				))
					return;

				string tableName = arguments[1].Text;

				string[] Columns;
				object[] Values;
				// Index 2 is where the pairs start, so every argument after the table name must
				// belong to a pair.
				if (!TryGetTabularTuple(arguments, result, 2, out Columns, out Values))
				{
					return;
				}

				double? nresult;
				string strresult;
				TalmeVio.SpreadsheetFunctions.LookupReturnTypes xl3ret = Queries.TabularLookup(GetCaller(arguments), 
				                             ConnectionID, 	tableName, Columns, Values, out nresult, out strresult);

				// Working means the query has not produced a value yet; the call signal still
				// fires in both branches.
				if (xl3ret == LookupReturnTypes.Working)
				{
					SetResultToWorking(result);
				}
				else
				{
					SetResult(arguments, result, xl3ret, nresult, strresult);
				}

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = ErrorValue.InvalidNumber; //there is no memory error possible
			}
		}

		// Parse the parameters that should contain attribute description pairs of the form "[Store].[Store Country]",
		// where the second entry is a tuple against which queries are to be made
		// All successfully parsed tuples will be added to the end of the arrays
		private bool TryGetTabularTuple(IArguments arguments, IValue result, int StandardArgumentCount, out string[] Columns, out object[] Values)
		{
			// An odd number of trailing arguments cannot form pairs. With 2 standard arguments,
			// five arguments leave three and fail, while six leave four and give two pairs.
			if (arguments.Count > StandardArgumentCount && (arguments.Count - StandardArgumentCount) % 2 == 1)
			{
				result.Text = "#args!";
				Columns = null;
				Values = null;
				return false;
			}

			// With no trailing arguments both arrays are empty and the method still succeeds.
			Columns = new string[(arguments.Count - StandardArgumentCount) / 2];
			Values = new object[(arguments.Count - StandardArgumentCount) / 2];

			int Pair = 0;
			for (int Param = StandardArgumentCount; Param < arguments.Count; Param += 2)
			{
				// Column names must be text; the paired value may be any type and is read as an
				// object.
				if (!arguments[Param].IsText)
				{
					result.Text = "#args!";
					Columns = null;
					Values = null;
					return false;
				}
				Columns[Pair] = arguments[Param].Text;
				Values[Pair] = Function.GetObjectValue(arguments[Param + 1]);
				// An error value is sent to the lookup as null rather than failing it.
				if (Values[Pair] is SpreadsheetGear.ValueError)
				{
					Values[Pair] = null;
				}
				++Pair;
			}
			return true;
		}
	}
}
