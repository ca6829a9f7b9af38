/*
 * Holds the shared logic for the refresh functions. A subclass supplies the argument check, the
 * sheet name and the index where the optional flags begin. Up to five booleans then choose whether
 * grids, tables, slicers, small multiples and treemaps are refreshed. A true trigger in argument 0
 * queues a formula action that performs the refresh and resets the trigger cell. It runs only in
 * the first pass and outside metadata-only mode.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using Collections;
	using Data;
	using Exception = System.Exception;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal abstract class XL3RefreshObjectsBase : XL3FunctionBase
	{
		/// <summary>
		/// The subclass decides which arguments are required and of which types.
		/// </summary>
		protected abstract bool CheckMandatoryArguments(IArguments arguments, IValue result);
		/// <summary>
		/// Returns the target sheet name and sets refreshArgsStartIndex to the first flag argument.
		/// </summary>
		protected abstract string GetSheet(IArguments arguments, out int refreshArgsStartIndex);

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				if (!FuncRuntime.FirstPass || FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				{
					result.Logical = false;
					return;
				}

				if (!CheckMandatoryArguments(arguments, result))
				{
					result.Logical = false;
					return;
				}

				int refreshArgsStartIndex;
				var sheetName = GetSheet(arguments, out refreshArgsStartIndex);

				bool refreshGrids, refreshTables, refreshSlicers, refreshSmallMultiples, refreshTreemaps;

				// When any flag is present, missing trailing flags stay false: with a start index
				// of 2 and four arguments, grids and tables come from arguments 2 and 3, and the
				// other three are false. With no flags at all, all five are true.
				if (arguments.Count > refreshArgsStartIndex)
				{
					var rebuildArgs = new bool[5];

					for (int i = refreshArgsStartIndex; i < arguments.Count; i++)
					{
						rebuildArgs[i - refreshArgsStartIndex] = XL3FunctionBase.GetBoolValue(arguments[i]);
					}

					refreshGrids = rebuildArgs[0];
					refreshTables = rebuildArgs[1];
					refreshSlicers = rebuildArgs[2];
					refreshSmallMultiples = rebuildArgs[3];
					refreshTreemaps = rebuildArgs[4];
				}
				else
				{
					refreshGrids = refreshSmallMultiples = refreshSlicers = refreshTables = refreshTreemaps = true;
				}

				// The trigger is read loosely typed and is checked only after the flags have been
				// parsed.
				if (!GetBoolLooselyTyped(arguments[0]))
				{
					result.Logical = false;
					return;
				}

				var refrenceCell = this.FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);
				var formulaAction = new FormulaActionArgs()
				{
					ResetWorksheet = arguments.CurrentWorksheet.Name,
					ResetLocation = refrenceCell,
					ResetValue = false,
					Action = () =>
					{
						// The action uses the sheet name and the flags captured during this
						// evaluation.
						FuncRuntime.Workbook.RefreshTypedObjects(sheetName, refreshGrids, refreshTables, refreshSlicers, refreshSmallMultiples, refreshTreemaps);
					}
				};
				
				this.FuncRuntime.AddFormulaAction(arguments, formulaAction);
				
				
				// TRUE means the refresh was queued, not that it has run.
				result.Logical = true;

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

		internal XL3RefreshObjectsBase(FunctionRuntime FuncRuntime, string Prefix, string FunctionName)
			: base(FuncRuntime, Prefix + FunctionName, Volatility.NonVolatile, ValueType.Logical) { }
	}
}
