/*
 * Returns the default member of the hierarchy in argument 1, optionally scoped by a parent
 * hierarchy in argument 2, for the connection ID in argument 0. Any exception gives the
 * no-metadata text rather than an error value.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
using System;
using Collections;
using Data;
using SpreadsheetFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3DefaultMember : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// XLC_DEFAULTMEMBER(CONNID, Hierarchy, (optional)ParentHierarchy)

				if (arguments.Count < 2)
				{
					result.Text = TalmeVioErrors.Arguments;
					return;
				}

				int connid;
				if (!this.TryGetConnectionID(arguments, result, out connid)) return;

				if (!CheckMandatoryArguments(arguments, result, new int[] { 1 }, new[] { ValueType.Text }))
					return;
				// Argument 2, when given, must be text.
				if (!CheckOptionalArgument(arguments, result, 2, ValueType.Text))
					return;

				var hier = arguments[1].Text;
				// An absent third argument is passed to the query as null.
				string parentHier =  arguments.Count > 2 ? arguments[2].Text : null;

				result.Text = Queries.GetDefaultMember(connid, hier, parentHier);

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Text = TalmeVioErrors.NoMetadata;
			}
		}

		internal XL3DefaultMember(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3DefaultMember", Volatility.NonVolatile) { }
	}
}
