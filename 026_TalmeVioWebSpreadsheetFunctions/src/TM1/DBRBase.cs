/*
 * Evaluates DBR-style read functions against a data source connection. DBRBase.EvaluateImpl does
 * the shared work. It stops early on metadata-only runs or failed argument checks, resolves the
 * connection named by the first argument against the workbook, and gathers every later argument as
 * a member string. It then hands these to the subclass's GetResult. DBRTwoPass implements
 * GetResult by running the DBR query and writing either the working state or the final value, and
 * a connection event fires only after GetResult returns without throwing.
 */
namespace TalmeVio.Web.SpreadsheetFunctions.TM1
{
    using System;

    using SpreadsheetGear.CustomFunctions;
    using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;

    using TalmeVio.Data;
    using TalmeVio.Controller;
    using SpreadsheetGear;


    /// <summary>
    /// Abstract base class the dbrXXX functions.
    /// </summary>
    /// <remarks>Pluggable in fns that need to look at the data by querying the datasource.</remarks>
    internal abstract class DBRBase : XL3LookupRW
    {
        /// <summary>
        /// Implementations write into result; they get both the resolved connection and its raw
        /// name, and the query in DBRTwoPass uses the name.
        /// </summary>
        abstract protected void GetResult(IArguments arguments, IValue result, Connection conn, string connection, string[] members);

        internal DBRBase(FunctionRuntime FuncRuntime, string Prefix, string Name)
            : base(FuncRuntime, Prefix, Name)
        {
        }

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                // On a metadata-only run or a failed argument check, this method returns without
                // writing result itself.
                if (FuncRuntime.MetadataOnly || !XL3FunctionBase.CheckForErrors(arguments, result))
                {
                    return;
                }


                string connection = GetStringValue(arguments[0]);
                var conn = TM1Controller.GetTM1Connection(FuncRuntime.Workbook, connection);

                // An unknown connection name shows the text #con! rather than a spreadsheet error
                // value.
                if (conn == null)
                {
                    result.Text = "#con!";
                    return;
                }

                // Covers every argument from position 1 through the last; the connection name at
                // position 0 is not included.
                string[] members = GetAllStrings(arguments, 1, arguments.Count - 1, true);

                GetResult(arguments, result, conn, connection, members);

                // Placed after GetResult, so a lookup that throws never fires the event.
                FireEvent(arguments, conn.Id);
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                // Metadata failures show as the text #mem!; this catch must stay ahead of the
                // general one, because C# rejects a derived-type catch after a base-type catch.
                result.Text = "#mem!";
            }
            catch (Exception ex)
            {
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                // Any other failure is logged and the cell shows #N/A.
                result.Error = ValueError.ValueNotAvailable;
            }
        }
    }

    /// <summary>
    /// Class for the DBR function - Data Base Read
    /// </summary>
    internal class DBRTwoPass : DBRBase
    {
        internal DBRTwoPass(FunctionRuntime FuncRuntime, String Prefix, string Name)
            : base(FuncRuntime, Prefix, Name)
        {
        }

        protected override void GetResult(IArguments arguments, IValue result, Connection conn, string connection, string[] members)
        {
            double? dbval;
            string formattedresult;
            // The query returns a status, and it hands back the number and its formatted text
            // through the out parameters.
            var retval = Queries.TM1.DBR(GetCaller(arguments), connection, members, out dbval, out formattedresult);

            // On Working the out values are ignored and the cell is put into the working state;
            // any other status goes to SetResult with both values.
            if (retval == global::TalmeVio.SpreadsheetFunctions.LookupReturnTypes.Working)
            {
                SetResultToWorking(result);
            }
            else
            {
                SetResult(arguments, result, retval, dbval, formattedresult);
            }
        }
    }
}
