/*
 * Links the calling cell to a track-changes area that stores an output range and a tracked range.
 * Both ranges come from the argument text as typed in the formula and are evaluated on the model
 * worksheet. When argument 0 is TRUE, it hands the runtime a formula action that clears the area's
 * output. That action names the execute cell with FALSE as its reset value. The function works
 * only in the first pass outside metadata-only mode and returns TRUE once set up.
 */
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using TalmeVio.Controller;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3TrackChanges : XL3SqlFunctionBase
	{
		internal XL3TrackChanges(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3TrackChanges", Volatility.Unknown, ValueType.Logical)
		{
		}

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// In later passes and in metadata-only runs it returns FALSE without touching the
				// area or queuing anything.
				if (!FuncRuntime.FirstPass || FuncRuntime.MetadataOnly)
				{
					result.Logical = false;
					return;
				}
				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 0 }, new ValueType[] { ValueType.Logical }
				))
				{
					result.Logical = false;
					return;
				}

				string ourFormula = arguments.CurrentFormula;

				// Only argument 0 is also read as a value. Arguments 1 and 2 are used only as
				// typed addresses such as A1:C20, never as the contents of those cells.
				string execAddr = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 0);
				bool execute = arguments[0].Logical;

				string trackAddr = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 1);
				string outputAddr = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 2);

				TalmeVio.Model.Worksheet sheet = FuncRuntime.Workbook.Worksheets[arguments.CurrentWorksheet.Name];
				TalmeVio.Model.TrackChangesArea area = TrackChangesController.GetArea(FuncRuntime.Workbook, sheet.Name, new System.Drawing.Point(arguments.CurrentColumn, arguments.CurrentRow));
				// Both ranges change inside one lock on the area, so other code locking the same
				// object sees them updated together.
				lock (area)
				{
					area.OutputRange = sheet.EvaluateRange(outputAddr);
					area.TrackRange = sheet.EvaluateRange(trackAddr);
				}
				// When execute is FALSE, the ranges are still refreshed but no clearing action is
				// queued.
				if (execute)
				{
					FormulaActionArgs fa = new FormulaActionArgs
					{
						ResetWorksheet = sheet.Name,
						ResetLocation = execAddr,
						ResetValue = false,
						Action = () =>
						{
							// The action is handed to the runtime rather than run here, and it
							// uses the area whose ranges were just set.
							new TrackChangesController(area).ClearOutput();
						}
					};
					FuncRuntime.AddFormulaAction(arguments, fa);
				}

				result.Logical = true;
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", Name);
				result.Error = ErrorValue.InvalidNumber; //there is no memory error possible
			}
		}
	}
}
