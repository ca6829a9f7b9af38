/*
 * When the trigger argument is true, adds a cube comment. The value of the comment cell is read as
 * HTML, and the filter tuples are turned into hierarchy members flagged as default or not. Saving
 * to the repository is deferred to a formula action, which also carries a reset of the trigger
 * cell to false. It runs only in the first pass and outside metadata-only mode; early exits return
 * FALSE and a queued save returns TRUE.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using Collections;
	using Controller;
	using Data;
	using TalmeVio.Data.Access;
	using Exception = System.Exception;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	using Model.CubeComments;

	using Repository;

	internal class XL3DoComment : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// In any pass other than the first, in metadata-only mode, or when the error check
				// fails, nothing is queued and the cell shows FALSE.
				if (!this.FuncRuntime.FirstPass || FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				{
					result.Logical = false;
					return;
				}

				// Argument 0 is the logical trigger and argument 2 the numeric connection ID;
				// argument 1, the comment content, may be of any type.
				if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 2 }, new[] { ValueType.Logical, ValueType.Number }))
				{
					result.Logical = false;
					return;
				}

				var add = arguments[0].Logical;
				var commentCell = GetObjectValue(arguments[1]);
				var connid = (int)arguments[2].Number;

				// Filter tuples start at argument 3 and are parsed before the trigger is checked,
				// so bad filter arguments give FALSE even when the trigger is false.
				if (!TryGetFilterTuple(arguments, result, 3, out var colTuples, out var rowTuples))
				{
					result.Logical = false;
					return;
				}

				// A false trigger or a null comment cell ends with FALSE, before the connection is
				// looked up.
				if (!add || commentCell == null)
				{
					result.Logical = false;
					return;
				}

				var conn = this.FuncRuntime.Workbook.Connections[connid];
				if (conn == null)
				{
					result.Logical = false;
					return;
				}

				CubeCommentController commentCtrl = new CubeCommentController(FuncRuntime.DataEngine, FuncRuntime.Workbook);

				// The comment cell's value is converted to a string and parsed as HTML into a
				// comment object.
				var comment = commentCtrl.ReadHtml(commentCell.ToString());

				var cubecommentMembers = new CubeCommentMemberCollection();
				// Each caption is mapped to a unique name; its hierarchy and member unique names
				// come from the member properties, and the member is flagged when it equals that
				// hierarchy's DEFAULT_MEMBER.
				foreach (var s in Queries.CaptionsToUniqueNames(GetCaller(arguments), connid, colTuples, rowTuples))
				{
					var props = this.FuncRuntime.DataEngine.GetMemberProps(conn, s);
					string hier = props["HIERARCHY_UNIQUE_NAME"];
					string mem = props["MEMBER_UNIQUE_NAME"];

					var defMem = this.FuncRuntime.DataEngine.GetHierProp(conn, hier, "DEFAULT_MEMBER");

					cubecommentMembers.Add(new CubeCommentMember(hier, mem, mem == defMem));
				}

				comment.Members.AddRange(cubecommentMembers);

				// Argument 0 is read as reference text and, together with the current sheet name
				// and the value false, becomes the action's reset target.
				var refrenceCell = this.FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, 0);
				FormulaActionArgs formulaAction = new FormulaActionArgs()
				{
					ResetWorksheet = arguments.CurrentWorksheet.Name,
					ResetLocation = refrenceCell,
					ResetValue = false,
					Action = () =>
					{
						// Parent members are resolved only when the action runs, not while the
						// formula is evaluated.
						var repo = new Repository(FuncRuntime.Workbook, null);
						repo.AddCubeComment(FuncRuntime.Workbook.CommentsKeyToUse, comment, commentCtrl.GetParentMembers(conn, comment.Members));
					}
				};

				this.FuncRuntime.AddFormulaAction(arguments, formulaAction);

				if (RaiseEvents)
				{
					FuncRuntime.SignalFunctionCalled(this, arguments);
				}

				result.Logical = true;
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

		internal XL3DoComment(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3DoComment", Volatility.NonVolatile, ValueType.Logical) { }

	}
}
