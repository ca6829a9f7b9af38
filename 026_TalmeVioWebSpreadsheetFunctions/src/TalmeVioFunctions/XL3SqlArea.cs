using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using System;
using System.Data.Common;
using System.Drawing;
using System.Security.Cryptography;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.SqlArea;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	/// <summary>
	/// Defines a SQL area anchored at the formula cell. It queues deferred actions that submit
	/// edits back to the database and refresh the query output into the sheet.
	/// </summary>
	internal class XL3SqlArea : XL3SqlFunctionBase
	{
		internal XL3SqlArea(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3SqlArea", Volatility.Unknown, ValueType.Logical)
		{

		}

		#region XL3SQLAREA
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// We only need to run updates with formula actions in first pass
				if (!FuncRuntime.FirstPass || FuncRuntime.MetadataOnly)
				{
					result.Logical = false;
					return;
				}

				// Arguments 0 and 1 are the execute and submit flags, 2 is the connection, and 4
				// is the SQL text. Argument 3 is the output address and is read from the formula
				// text.
				if (!Function.CheckMandatoryArguments(arguments, result,
					new int[] { 0, 1, 2, 4 }, new ValueType[] { ValueType.Logical, ValueType.Logical, ValueType.Number, ValueType.Text }
				))
				{
					result.Logical = false;
					return;
				}

				string ourFormula = arguments.CurrentFormula;

				string execAddr = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 0);
				bool execute = arguments[0].Logical;

				string submitAddr = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 1);
				bool submit = arguments[1].Logical;

				string connstr = null;
				Connection con = null;
				RelationalConnection rcon = null;

				// A missing connection string ends evaluation without setting a result here.
				if (!TryGetConnectionString(arguments, 2, result, out connstr, out con, out rcon)
				|| connstr == null)
					return;

				string outputAddress = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 3);
				string sql = arguments[4].Text;
				var parms = GetParameters(arguments, 5);
				string physicalTable = null;
				if (arguments.Count > 6)
				{
					physicalTable = arguments.GetText(6);	// for backward compatibility, no evaluation of range name
				}
				string strPostProc = "";
				if (arguments.Count > 7)
				{
					strPostProc = arguments.GetText(7); // for backward compatibility, no evaluation of range name
				}

				string postParms = "";
				if (arguments.Count >= 9)
				{
					postParms = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 8);
				}

				var baseArgs = GetParameters(arguments, 9);
				string outputRowCount = null;
				if (arguments.Count > 10)
				{
					outputRowCount = FuncRuntime.ParseFormulaLocalArgument(ourFormula, arguments.CurrentFunctionName, 10);  //e.g. A1:A3   
				}
				
				int rowOffset = 0;
				// Argument 11 is one-based, so a value of 1 gives a RowOffset of 0. Values that
				// are not numbers leave the offset at 0.
				if (arguments.Count > 11)
				{
					IValue argTab = arguments[11];
					if (argTab.IsNumber == true)
					{
						rowOffset = (int)(argTab.Number) - 1;
					}
				}

				// Look up or create our model object
				TalmeVio.Model.Worksheet sheet = FuncRuntime.Workbook.Worksheets[arguments.CurrentWorksheet.Name];
				TalmeVio.Model.SqlArea.SqlArea area = SQLAreaController.GetArea(FuncRuntime.Workbook, sheet.Name, new System.Drawing.Point(arguments.CurrentColumn, arguments.CurrentRow));
				lock (area)
				{
					// If the submit argument's formula text differs from its evaluated value, it
					// is a reference or expression and not a literal, so the area takes updates.
					// For example, "B2" against "true" handles updates, while a literal TRUE does
					// not.
					area.HandleUpdates = submitAddr.ToLower() != submit.ToString().ToLower();	// If the Submit arguments are not the same, we should handle updates                        
					area.ConnectionString = connstr;
					area.SetFormulaBaseColumns(baseArgs);
					area.SQL = sql;
					area.UpdateTableSql = physicalTable;
					area.RowOffset = rowOffset;
				}

				// The refresh mode depends on the execute flag and on whether the parameters
				// changed since the last run.
				var refreshMode = SQLAreaController.CheckAreaNeedsRunning(area, execute, parms);
				if (submit || refreshMode != SqlAreaRefreshType.None)
				{
					var fa = new FormulaActionArgs
					{
						ResetWorksheet = sheet.Name,
						ResetLocation = execAddr,
						ResetValue = false,
						Action = () =>
						{
							if (submit)
							{
								// Both flags are cleared before submitting, so the recalculation
								// the submit triggers does not submit again.
								sheet.Cells[submitAddr].Value = false;
								sheet.Cells[execAddr].Value = false;
								new SQLAreaController(area).SubmitChanges(sheet, strPostProc, postParms, parms, () =>
								{
									// We needed to run to linearisation to get everything to run through again
									FuncRuntime.SpreadsheetGearWorkbook.WorkbookSet.Calculate();
								});
							}

							// The output row count range is evaluated only when results are
							// written, so it reflects the sheet at that moment.
							if (refreshMode != SqlAreaRefreshType.None)
							{
								//If the output row count has been given assign it
								if (!string.IsNullOrEmpty(outputRowCount))
								{
									area.OutputRowCount = sheet.EvaluateRange(outputRowCount);
								}

								sheet.Cells[execAddr].Value = false;

								new SQLAreaController(area).OutputResults(refreshMode, sheet, outputAddress, connstr, sql, parms);
							}

							// Remove any SQL Areas that are no longer listed. When parts of an area are removed we do not get a callback
							// to actually remove the Model object, so we need to look through the worksheet to check when the SQL is copied.
							// This only really checks the area actually containing the formula.
							sheet.Workbook.SQLAreas.RemoveInvalidSqlAreas();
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

		/// <summary>
		/// Copies an array argument into a rows by cols grid. Errors and values other than numbers
		/// or text stay null. Returns null when the argument is absent.
		/// </summary>
		public static object[,] GetParameters(IArguments arguments, int parameterIndex)
		{
			object[,] parms = null;
			if (arguments.Count > parameterIndex)     // Are there any query parameters?
			{
				int rows, cols;
				arguments.GetArrayDimensions(parameterIndex, out rows, out cols);
				parms = new object[rows, cols];
				for (int i = 0; i < rows; i++)
				{
					for (int j = 0; j < cols; j++)
					{
						IValue theValue = arguments.GetArrayValue(parameterIndex, i, j);
						if (!theValue.IsError)
						{
							if (theValue.IsNumber)
								parms[i, j] = theValue.Number;
							else if (theValue.IsText)
								parms[i, j] = theValue.Text;
						}
					}
				}
			}
			return parms;
		}

		#endregion
	}
}
