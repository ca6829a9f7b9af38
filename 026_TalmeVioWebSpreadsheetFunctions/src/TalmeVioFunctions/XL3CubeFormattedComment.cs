/*
 * Runs the same cube-comment lookup as the plain comment function, but does not return the text.
 * It queues a second-pass action that places the comment object on the cell named in argument 1,
 * then returns "OK". Filter tuples start at argument index 2. The target is read as written
 * reference text from the formula, not as the cell's value.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using System.Data;
	using System.Drawing;
	using Collections;
	using Controller;
	using Data;
	using Model.CubeComments;
	using SpreadsheetFunctions;
	using TalmeVio.SpreadsheetFunctions;
	using TalmeVio.Data.Access;
	using Exception = System.Exception;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using TalmeVio.Web.Repository;

	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

internal class XL3CubeFormattedComment : XL3FunctionBase
{
	protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
	{
		try
		{
			if (FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				return;

			int connid;
			if (!this.TryGetConnectionID(arguments, result, out connid)) return;

			// Argument 1 is parsed from the formula's local text so that the output cell can be
			// resolved later as a range.
			var outputCell = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 1);

			// The sheet is captured for the deferred action, which runs after this call has
			// returned.
			var sh = arguments.CurrentWorksheet;

			if (!TryGetFilterTuple(arguments, result, 2, out var colTuples, out var rowTuples))
				return;

			LookupReturnTypes found = Queries.CubeCommentLookup(GetCaller(arguments), false, connid, colTuples, rowTuples, out CubeComment comment);
			
			if (found == LookupReturnTypes.Working)
			{
				SetResultToWorking(result);
			}
			else
			{
				// Formula Action
				FormulaActionArgs formulaAction = new FormulaActionArgs();
				// When it runs, the action resolves the reference against the calling sheet, takes
				// the sheet of the same name from the runtime workbook and adds the comment at
				// that column and row; comment can be null if the lookup found nothing.
				formulaAction.Action = () =>
				{
					var targetCell = sh.EvaluateRange(outputCell);
					var worksheetToSetCommentOn = FuncRuntime.Workbook.Worksheets[sh.Name];

					worksheetToSetCommentOn.AddFormattedComment(new Point(targetCell.Column, targetCell.Row), comment);
				};
				FuncRuntime.AddSecondPassFormulaAction(arguments, formulaAction);

				// The calling cell shows OK, not the comment text, because the text is placed on
				// the output cell.
				SetResult(arguments, result, found, null, "OK");
			}

			this.FireEvent(arguments, connid);
		}
		catch (TalmeVio.Data.Access.MetadataException)
		{
			result.Text = TalmeVioErrors.NoMetadata;
		}
		catch (Exception ex)
		{
			Logger.Verbose(ex, "Exception in function {Name}", this.Name);
			result.Error = TalmeVioErrors.NA;
		}
	}

		protected virtual void FireEvent(IArguments arguments, int ConnectionID)
	{
		if (RaiseEvents)
		{
			FuncRuntime.SignalFunctionCalled(this, arguments);
		}
	}

	internal XL3CubeFormattedComment(FunctionRuntime FuncRuntime, string Prefix)
		: base(FuncRuntime, Prefix + "XL3CubeFormattedComment", Volatility.NonVolatile)
	{
	}
}
}
