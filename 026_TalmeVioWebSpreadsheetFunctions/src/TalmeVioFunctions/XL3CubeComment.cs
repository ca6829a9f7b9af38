/*
 * Looks up the plain-text cube comment for a connection ID and for filter tuples built from the
 * arguments that follow it. While the lookup is still pending, the result is a working marker.
 * Nothing is evaluated in metadata-only mode. A metadata failure shows the no-metadata text; any
 * other failure gives the NA error.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	using System;
	using System.Data;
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

	internal class XL3CubeComment : XL3FunctionBase
{
	protected override void EvaluateImpl(SpreadsheetGear.CustomFunctions.IArguments arguments, SpreadsheetGear.CustomFunctions.IValue result)
	{
		try
		{
			// In metadata-only runs the function returns without writing any result.
			if (FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
				return;

			int connid;
			if (!this.TryGetConnectionID(arguments, result, out connid)) return;

			// Filter tuples are parsed from argument index 1 onward, straight after the connection
			// ID.
			if (!TryGetFilterTuple(arguments, result, 1, out var colTuples, out var rowTuples))
				return;

			// The caller and a false flag go to the shared cube-comment query; a Working status
			// means the data is not ready yet.
			LookupReturnTypes found = Queries.CubeCommentLookup(GetCaller(arguments), false, connid, colTuples, rowTuples, out CubeComment comment);
			if (found == LookupReturnTypes.Working)
			{
				SetResultToWorking(result);
			}
			else
			{
				// A missing comment gives an empty string rather than null.
				SetResult(arguments, result, found, null, comment?.Text ?? "");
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

	/// <summary>
	/// This method is virtual, so a derived class can replace the signalling; ConnectionID is not
	/// read here.
	/// </summary>
	protected virtual void FireEvent(IArguments arguments, int ConnectionID)
	{
		if (RaiseEvents)
		{
			FuncRuntime.SignalFunctionCalled(this, arguments);
		}
	}

	internal XL3CubeComment(FunctionRuntime FuncRuntime, string Prefix)
		: base(FuncRuntime, Prefix + "XL3CubeComment", Volatility.NonVolatile)
	{
	}
}
}
