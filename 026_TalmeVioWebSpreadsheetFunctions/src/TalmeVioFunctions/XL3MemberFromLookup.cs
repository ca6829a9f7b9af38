/*
 * Resolves a member from the lookup text in argument 1 against the connection in argument 0. The
 * lookup also uses filter tuples from argument 2 onward and the calling cell. Exceptions give the
 * no-metadata text, and no call event is raised.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
using System;
using Collections;
using SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3MemberFromLookup : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Fewer than two arguments gives the Arguments error text before any other check.
				if (arguments.Count < 2)
				{
					result.Text = TalmeVioErrors.Arguments;
					return;
				}

				// The extra values 0 and 1 are passed to the error check; the filter arguments are
				// parsed separately below.
				if (!CheckForErrors(arguments, result, 0, 1))
					return;

				int connid;
				if (!this.TryGetConnectionID(arguments, result, out connid)) return;

				if (!CheckMandatoryArguments(arguments, result, new int[] { 1 }, new[] { ValueType.Text }))
					return;

				// The filter tuples start at argument index 2.
				if (!TryGetFilterTuple(arguments, result, 2, out var colTuples, out var rowTuples))
					return;

				var lookup = arguments[1].Text;

				result.Text = Queries.GetMemberFromLookup(GetCaller(arguments), connid, lookup, colTuples, rowTuples);
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Text = TalmeVioErrors.NoMetadata;
			}
		}

		internal XL3MemberFromLookup(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3MemberFromLookup", Volatility.NonVolatile) { }
	}
}
