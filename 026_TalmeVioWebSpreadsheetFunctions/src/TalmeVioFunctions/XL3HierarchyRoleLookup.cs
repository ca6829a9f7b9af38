/*
 * Lists the hierarchies that the connection in argument 0 assigns to the role named in argument 1.
 * The hierarchies are returned through the array overload that also receives the arguments. Any
 * exception gives the NA error.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Collections;
	using Data;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3HierarchyRoleLookup : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!CheckForErrors(arguments, result))
					return;

				int connid;
				if (!this.TryGetConnectionID(arguments, result, out connid)) return;

				if (!CheckMandatoryArguments(arguments, result, new int[]{1}, new[]{ValueType.Text}))
					return;

				// The role name must be text; the returned list is copied to an array before it is
				// handed on, so an empty list gives an empty array.
				List<string> colHierarchies = Queries.GetHierarchiesForRole(connid, arguments[1].Text);
				this.SetResultArray(result, arguments, colHierarchies.ToArray());

				if (RaiseEvents)
				{
					// The runtime is signalled only after the array result has been written.
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Error = TalmeVioErrors.NA;
			}
		}

		internal XL3HierarchyRoleLookup(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3HierarchyRoleLookup", Volatility.NonVolatile) { }
	}
}
