/*
 * Returns connection information as text for the connection ID in argument 0. An optional name in
 * argument 1 and a model-prefix flag in argument 2 shape that text. Each evaluation signals the
 * runtime when events are enabled.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

internal class XL3ConnInfo : XL3FunctionBase
{
	protected override void EvaluateImpl(IArguments arguments, IValue result)
	{
		try
		{
			// The shared error check runs with its flag set to false; when it fails, evaluation
			// stops and the result is whatever that check set.
			if (!XL3FunctionBase.CheckForErrors(arguments, result, false))
				return;

			int connid = 0;
			var name = "";
			bool withModelPrefix = false;

			// When the ID cannot be read, no lookup runs, but the call signal below still fires.
			if (this.TryGetConnectionID(arguments, result, out connid))
			{
				// Both trailing arguments are optional: the name stays empty and the prefix flag
				// stays false when they are omitted.
				if (arguments.Count > 1)
				{
					name = GetStringValue(arguments[1]);
					if (arguments.Count > 2)
						withModelPrefix = GetBoolValue(arguments[2]);
				}

				result.Text = Queries.GetConnectionInfo(connid, name, withModelPrefix);
			}

			if (RaiseEvents)
			{
				FuncRuntime.SignalFunctionCalled(this, arguments);
			}

		}
		catch (Exception ex)
		{
			Logger.Verbose(ex, "Exception in function {Name}", this.Name);
			result.Error = TalmeVioErrors.NA;
		}
	}

	internal XL3ConnInfo(FunctionRuntime FuncRuntime, string Prefix)
		: base(FuncRuntime, Prefix + "XL3ConnInfo", Volatility.NonVolatile) { }
}
}
