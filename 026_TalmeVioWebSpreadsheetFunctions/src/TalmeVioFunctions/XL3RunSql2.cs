/*
 * When the trigger argument is true, queues a SQL statement for execution. Argument 1 resolves a
 * connection, argument 2 an optional data source, argument 3 the SQL text, and any further
 * arguments the parameters. The statement runs in a second-pass formula action that also carries a
 * reset of the trigger cell. The cell returns TRUE once the statement is queued.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using System.Collections.Generic;
	using Controller;
	using Data;
	using gs = SpreadsheetGear;
	using Model;
	using SpreadsheetFunctions;
	using SpreadsheetGear;
	using SpreadsheetGear.CustomFunctions;
	using TalmeVio.Data.Access;
	using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

	internal class XL3RunSql2 : XL3SqlFunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// Metadata-only mode or a failed error check gives FALSE.
				if (FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				{
					result.Logical = false;
					return;
				}

				// (Logical, Connection, Datasource, query, parameters...)
				if (!CheckMandatoryArguments(arguments, result, new int[] { 0, 3 }, new[] { ValueType.Logical, ValueType.Text }))
				{
					result.Logical = false;
					return;
				}

				var datasource = "";
				var execute = arguments[0].Logical;
				
				string connString;
				Connection conn = null;
				RelationalConnection relconn = null;

				// When no connection can be resolved, evaluation stops here without setting FALSE;
				// the result is whatever the helper set.
				if (!TryGetConnectionString(arguments, 1, result, out connString, out conn, out relconn))
					return;

				// A non-text data source leaves the empty string.
				if (arguments[2].IsText)	// datasource
					datasource = arguments[2].Text;

				var sql = arguments[3].Text;

				List<object> parameters = new List<object>();
				
				// With exactly five arguments, the first column of the array from argument 4
				// supplies the parameters; a 3x2 range gives three. Otherwise each argument from
				// index 4 becomes one parameter, so four arguments give an empty list.
				if (arguments.Count == 5)
				{
					// If a single parameter is passed and it is an
					// array then treat the first column of that array
					// as a list of parameters.
					object[,] parametersArray = XL3SqlArea.GetParameters(arguments, 4);

					for (int x = 0; x < parametersArray.GetLength(0); x++)
					{
						object value = parametersArray[x, 0];

						parameters.Add(value);
					}
				}
				else
				{
					for (int ix = 4; ix < arguments.Count; ix++)
						parameters.Add(GetObjectValue(arguments[ix]));
				}

				// first parameter is a trigger
				if (!execute)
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
					Action = () => { SqlQueryController.ExecuteWithFixedParameters(this.FuncRuntime.DataEngine, datasource, conn, relconn, sql, parameters); }
				};

				// The statement is queued for the second pass, with the data source, connection,
				// SQL and parameters captured at evaluation time.
				this.FuncRuntime.AddSecondPassFormulaAction(arguments, formulaAction);

				result.Logical = true;
			}
			catch (Exception ex)
			{
				Logger.Verbose(ex, "Exception in function {Name}", this.Name);
				result.Error = TalmeVioErrors.NA;
			}
		}

		internal XL3RunSql2(FunctionRuntime FuncRuntime, string Prefix)
			: base(FuncRuntime, Prefix + "XL3RunSql2", Volatility.NonVolatile, ValueType.Logical) { }
	 }
}
