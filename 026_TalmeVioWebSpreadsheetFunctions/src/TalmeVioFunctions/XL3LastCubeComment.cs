/*
 * Returns the text of the cube comment matched by a filter. Evaluation stops in metadata-only mode
 * or when argument checks fail. Otherwise the connection is resolved, a column name and value
 * filter is built from argument 1 onward, and the lookup runs. The result is either a working
 * state or the comment text set through SetResult. A MetadataException shows "#mem!" and any other
 * exception gives #VALUE!.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;
using ArgsValue = SpreadsheetGear.CustomFunctions.IArguments;
using ResultValue = SpreadsheetGear.CustomFunctions.IValue;
namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
  internal class XL3LastCubeComment : XL3FunctionBase
  {
    internal XL3LastCubeComment(FunctionRuntime FuncRuntime, string Prefix)
      :base(FuncRuntime, Prefix + "XL3LastCubeComment", SpreadsheetGear.CustomFunctions.Volatility.NotVolatile, SpreadsheetGear.CustomFunctions.ValueType.Text)
    {
    }

    /// <summary>
    /// Logic for fetching comments from the data engine
    /// </summary>
    protected override void EvaluateImpl(ArgsValue arguments, ResultValue result)
    {
      try
      {
        if (FuncRuntime.MetadataOnly || !CheckForErrors(arguments, result))
          return;

        int ConnectionID;
        if (!TryGetConnectionID(arguments, result, out ConnectionID))
          return;

        string[] colNames;
        string[] colValues;
        if (!TryGetFilterTuple(arguments, result, 1, out colNames, out colValues))
          return;

        CubeComment CubeComment;

        LookupReturnTypes Type = 
          Queries.CubeCommentLookup(GetCaller(arguments), true, ConnectionID, colNames, colValues,  out CubeComment);

        // A lookup still in progress sets the working state; the event below fires in both
        // branches.
        if (Type == LookupReturnTypes.Working)
          SetResultToWorking(result);
        else
        {
          // A missing comment gives empty text, and trailing newlines are trimmed so the cell does
          // not end on a blank line.
          string CommentText = CubeComment?.Text ?? "";
          SetResult(arguments, result, Type, null, CommentText.TrimEnd('\n'));
        }

        FireEvent(arguments, ConnectionID);
      }
      catch (MetadataException)
      {
        result.Text = "#mem!";
      }
      catch (Exception Err)
      {
        Logger.Verbose(Err, "Exception in function {Name}", Name);
        result.Error = SpreadsheetGear.ValueError.Value;
      }
    }

    /// <summary>
    /// Virtual so subclasses can change the signal. By default it fires only when RaiseEvents is
    /// set.
    /// </summary>
    protected virtual void FireEvent(ArgsValue arguments, int ConnectionID)
    {
      if (RaiseEvents)
        FuncRuntime.SignalFunctionCalled(this, arguments);
    }
  }
}
