/*
 * When the trigger in argument 0 is true, queues a formula action that refreshes the connection
 * objects whose IDs are given in arguments 1 onward. The action also carries a reset of the
 * trigger cell to false. It runs only in the first pass and outside metadata-only mode, and each
 * early exit returns FALSE.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using System.Collections.Generic;
	using Collections;
	using Data;
	using Exception = System.Exception;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3RefreshConnections : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!this.FuncRuntime.FirstPass || FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				{
					result.Logical = false;
					return;
				}

				if (!CheckMandatoryArguments(arguments, result, new int[] { 0 }, new[] { ValueType.Logical }))
				{
					result.Logical = false;
					return;
				}

				var conns = new List<int>();
				//start at second argument
				for (int ix = 1; ix < arguments.Count; ix++)
				{
					// Each ID is read as a double and truncated, so 3.9 becomes 3; duplicates are
					// kept.
					int id = (int)GetDoubleValue(arguments[ix]);
					conns.Add(id);
				}

				// IDs are collected before the trigger is checked, so they are read even when the
				// trigger is false.
				if (!arguments[0].Logical)
				{
					result.Logical = false;
					return;
				}

				// The trigger's written reference, the current sheet name and the value false form
				// the action's reset target.
				var refrenceCell = this.FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);
				FormulaActionArgs formulaAction = new FormulaActionArgs()
				{
					ResetWorksheet = arguments.CurrentWorksheet.Name,
					ResetLocation = refrenceCell,
					ResetValue = false,
					Action = () => { this.FuncRuntime.Workbook.RefreshConnectionObjects(conns); }
				};

				this.FuncRuntime.AddFormulaAction(arguments, formulaAction);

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

		internal XL3RefreshConnections(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3RefreshConnections", Volatility.NonVolatile, SpreadsheetGear.CustomFunctions.ValueType.Logical) { }
	}
}
