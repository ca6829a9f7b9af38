/*
 * Queues a writeback of a new value to the cell identified by a connection and its
 * dimension/member pairs, and returns TRUE only if a request was queued. The request goes to
 * FuncRuntime.AddDoWriteback rather than being written here. Argument positions are virtual, so
 * derived functions can shift them or add an initial value.
 */
using System;
using System.Linq;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.Model;
using TalmeVio.Data;

//This class will write out values;
//
//format: XL3DoWriteback (trigger, value, connection, dimension1, member1, ... , dimensionN, memberN);

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	internal class XL3DoWriteback : XL3FunctionBase
	{
		/// <summary>
		/// Position of the logical trigger; the connection slot is also checked with it as a
		/// mandatory argument.
		/// </summary>
		protected const int DoWritebackArgIdx = 0;

		/// <summary>
		/// -1 means there is no initial-value argument, and 0.0 is used instead. Derived classes
		/// override this to read one.
		/// </summary>
		protected virtual int InitialValueArgIdx
		{
			get { return -1; }
		}

		protected virtual int NewValueArgIdx
		{
			get { return 1; }
		}

		protected virtual int ConnectionArgIdx
		{
			get { return 2; }
		}

		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
			try
			{
				// do not do writeback unless it's in first pass
				if (!FuncRuntime.FirstPass || FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
				{
					// Outside the first pass, in metadata-only runs, or when CheckForErrors fails,
					// the cell returns FALSE without queueing anything, so only the first pass can
					// queue a writeback.
					result.Logical = false;
					return;
				}

				if (!CheckMandatoryArguments(arguments, result,
					new[] { DoWritebackArgIdx, ConnectionArgIdx }, 
					new[] { ValueType.Logical, ValueType.Number }))
				{
					result.Logical = false; return; 
				}

				// function arguments
				bool doWriteback = arguments[DoWritebackArgIdx].Logical;
				// With the default positions, XL3DoWriteback(TRUE, 42, 3, "[Product]", "Bikes")
				// gives initialValue 0.0, newValue 42 and connectionId 3, and the filter tuple is
				// read from index 3.
				object initialValue = InitialValueArgIdx == -1 ? 0.0 : GetObjectValue(arguments[InitialValueArgIdx]);
				object newValue = GetObjectValue(arguments[NewValueArgIdx]);
				int connectionId = (int)arguments[ConnectionArgIdx].Number; // use connection-ID directly
				string[] dimensions;
				string[] members;

				// The filter tuple is parsed before the trigger is checked, so a malformed tuple
				// returns FALSE even when the trigger is FALSE.
				if (!TryGetFilterTuple(arguments, result, ConnectionArgIdx + 1, out dimensions, out members))
				{
					result.Logical = false;
					return; 
				}

				if (!doWriteback)
				{
					result.Logical = false;
					return;
				}

				//we have to give the underlying infrastructure some notion of the current connection, else the 'front row of triples' is going to throw an exception when looking for the member prop.
				var conn = FuncRuntime.Workbook.Connections[connectionId];
				// An unknown connection ID quietly returns FALSE instead of raising #REF!.
				if (conn == null)
				{
					result.Logical = false;
					return;
				}

				// Captions are turned into unique names before the writability check, which
				// receives both these names and the original dimension names.
				string[] uniqueNames = Queries.CaptionsToUniqueNames(GetCaller(arguments), connectionId, dimensions, members).ToArray();

				var wbc = new Controller.Writeback.WritebackController(FuncRuntime.DataEngine, FuncRuntime.Workbook, conn);

				if (!wbc.IsTupleWriteable(conn, FuncRuntime.Workbook.WritebackOptions, uniqueNames, dimensions))
				{
					result.Logical = false;
					return;
				}

				string currentFormula = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, DoWritebackArgIdx);

				var valueTuple = new TalmeVio.Data.ValueTuple(
					initialValue,
					newValue,
					uniqueNames,
					FuncRuntime.Workbook.WritebackOptions.SpreadMethod,
					FuncRuntime.Workbook.WritebackOptions.WeightExpression);


				var dows = new DoWritebackArgs(new WritebackEventArgs(conn,
					Queries.Workbook.WritebackOptions, valueTuple), arguments.CurrentWorksheet.Name, currentFormula);

				// Returning TRUE only records that the request was queued; the value has not been
				// written yet.
				FuncRuntime.AddDoWriteback(dows);

				result.Logical = true;
			}
			catch (TalmeVio.Data.Access.MetadataException)
			{
				// A MetadataException produces #mem! as text instead of TRUE or FALSE; any other
				// exception is logged and becomes #REF!.
				result.Text = "#mem!";
			}
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
		}

		/// <summary>
		/// Fixes the function name to XL3DoWriteback after the prefix.
		/// </summary>
		internal XL3DoWriteback(FunctionRuntime FuncRuntime, string Prefix)
			: this(FuncRuntime, Prefix, "XL3DoWriteback")
		{
		}

		/// <summary>
		/// Lets derived functions register under their own name while sharing this evaluation logic
		/// and the logical return type.
		/// </summary>
		protected XL3DoWriteback(FunctionRuntime FuncRuntime, string Prefix, string Name)
			: base(FuncRuntime, Prefix + Name, Volatility.Invariant, ValueType.Logical)
		{
		}
	}
}
