/*
 * Lets worksheet formulas post cube comments, run SQL into query tables or named tables, read grid
 * comments and members, and get or set a SQL report's connection string, SQL text and prompt
 * parameter. The comment and SQL paths follow the same steps. They find the calling cell and its
 * workbook and re-read the first argument's source text from the cell formula. A literal true or
 * false in that text decides whether to act. Any other text is resolved as an address for the
 * action's reset target, and the evaluated argument decides instead. On the query engine's first
 * pass they build a FormulaAction whose closure does the work and hand it to
 * book.AddFormulaAction. The query-table setters change the report directly and refresh only when
 * the value differs. Failures come back as short strings such as "#license!", "#con!" and "#args!"
 * rather than as thrown exceptions.
 */
namespace TalmeVio.Excel.Addin;
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public static partial class Functions
{
    /// <summary>
    /// Returns true when nothing threw, whether or not a comment action was added. connection
    /// indexes book.Connections, and hiermems is split by GetSlicerTuple into hierarchy and member
    /// captions that pick the cube cell the comment is attached to.
    /// </summary>
    static object XL3DoComment_Impl(object performComment, object commentHtml, int connection, params object[] hiermems)
    {
        try
        {
            // The caller's formula text is needed as well as the reference, because the first
            // argument is judged by how it is written, not only by its value.
            ExcelReference callRef; string worksheetName, workbookName, formula; GetCallerInfo(out callRef, out workbookName, out worksheetName, out formula);
            Excel.Model.Workbook book = GetWorkbook(workbookName);

            // With no model for the calling workbook, the result of HandleBookIsUnknown for the
            // caller's column and row becomes the cell value.
            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            // Takes the source text of argument 0 of the XL3DOCOMMENT call in the formula. For
            // example, =XL3DOCOMMENT(TRUE, …) gives "TRUE", which bool.TryParse accepts ignoring
            // case. =XL3DOCOMMENT(B2, …) gives "B2", which it rejects.
            string toCalculate = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3DOCOMMENT", 0);

            bool doesComment = false;
            TalmeVio.Model.Worksheet resetSheet = null;
            System.Drawing.Point resetPoint = System.Drawing.Point.Empty;

            // A failed parse leaves doesComment false. The text is then treated as an address
            // whose sheet and point become the reset target, and only a boxed bool in
            // performComment can turn commenting on. A number or string there keeps it false.
            if (!bool.TryParse(toCalculate, out doesComment))
            {
                GetAddressInfo(book, toCalculate, worksheetName, out resetSheet, out resetPoint);
                if (performComment is bool)
                {
                    doesComment = (bool)performComment;
                }
            }

            // Nothing is added on later passes, so a recalculation with FirstPass false returns
            // true without adding another action.
            if (doesComment && book.QueryEngine.FirstPass)
            {
                // A missing or empty comment argument skips everything and still returns true.
                if (commentHtml != ExcelMissing.Value && commentHtml != ExcelEmpty.Value)
                {
                    // A null entry for the given index gives "#con!" before any captions are
                    // resolved.
                    var connectionObject = book.Connections[connection];
                    if (connectionObject is null)
                    {
                        return "#con!";
                    }

                    GetSlicerTuple(out string[] hierarchyCaptions, out string[] memberCaptions, hiermems); 

                    var commentCtrl = new TalmeVio.Controller.CubeCommentController(Functions.WorkbookSet.DataEngine, book);
                    // ReadHtml builds the comment object from the HTML text. The members found
                    // below are appended to its existing Members list, not put in its place.
                    var comment = commentCtrl.ReadHtml(commentHtml.ToString());
                    TalmeVio.Model.CubeComments.CubeCommentMemberCollection members = new();

                    // Captions are turned into member unique names in the context of the calling
                    // cell and the chosen connection, so the same captions can resolve differently
                    // per connection.
                    var uniqueNames = book.QueryEngine.CaptionsToUniqueNames(GetCaller(formula, worksheetName, callRef), connection, hierarchyCaptions, memberCaptions);

                    foreach (var uniqueName in uniqueNames)
                    {
                        // Each unique name is looked up again to get its hierarchy. The member is
                        // flagged as default when its unique name equals that hierarchy's
                        // DEFAULT_MEMBER property under the == comparison used here.
                        var memberProps = Functions.WorkbookSet.DataEngine.GetMemberProps(connectionObject, uniqueName);
                        var dimension = memberProps["HIERARCHY_UNIQUE_NAME"];
                        var member = memberProps["MEMBER_UNIQUE_NAME"];
                        var defMember = Functions.WorkbookSet.DataEngine.GetHierProp(connectionObject, dimension, "DEFAULT_MEMBER");
                        members.Add(new TalmeVio.Model.CubeComments.CubeCommentMember(dimension, member, (member == defMember)));
                    }

                    comment.Members.AddRange(members);

                    // When the first argument was a literal bool, resetSheet stays null and
                    // resetPoint stays Point.Empty, so the action carries no reset target.
                    Excel.Model.FormulaAction act = new();
                    act.ResetWorksheet = resetSheet;
                    act.ResetLocation = resetPoint;
                    act.ResetValue = false;

                    // The closure captures book, comment, commentCtrl and connectionObject. It
                    // posts the comment XML and the parent members from GetParentMembers to the
                    // server given by GetCommentWebServer, using the book's CommentsKeyToUse. It
                    // blocks with GetAwaiter().GetResult(), so a failed call rethrows its original
                    // exception rather than an AggregateException.
                    act.Action = () =>
                    {
                        ServiceProvider.Current.GetInstance<TalmeVio.Model.IRepositoryService>().AddCubeCommentAsync(
                            TalmeVio.Controller.CubeCommentController.GetCommentWebServer(book),
                            book.CommentsKeyToUse,
                            comment.Xml,
                            commentCtrl.GetParentMembers(connectionObject, comment.Members)
                        ).GetAwaiter().GetResult();
                    };
                    book.AddFormulaAction(act);
                }
            }
        }
        catch (TalmeVio.Data.Access.MetadataException ex)
        {
            // Metadata failures go straight to the formula result without the OnFunctionException
            // report that other exceptions receive.
            return FormulaExceptionThrown(ex);
        }
        catch (Exception ex)
        {
            OnFunctionException(ex);
            return FormulaExceptionThrown(ex);
        }

        return true;
    }

    /// <summary>
    /// Returns the nth comment shown in the grid named by the first argument's source text. When
    /// GetOptionalIntParameter yields null for the comment number, the first comment is used.
    /// </summary>
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Return's the n'th comment displayed in the grid")]
    public static object XL3GridComment(
        [Optional, ExcelArgument(Description = "Cell in grid to retrieve comments from", Name = "Grid")] object gridAddress,
        [Optional, ExcelArgument(Description = "return the nth comment", Name = "Comment Number")] object commentNumber
        )
    {
        try
        {
            ExcelReference callRef; string worksheetName, workbookName, callerFormula; GetCallerInfo(out callRef, out workbookName, out worksheetName, out callerFormula);
            Excel.Model.Workbook book = GetWorkbook(workbookName);

            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            // The formula is read from the workbook model's cell at the caller's row and column,
            // so the argument text comes from the model's FormulaLocal.
            var formula = book.Worksheets[worksheetName].Cells[callRef.RowFirst, callRef.ColumnFirst].FormulaLocal;

            // The argument is passed as written, not evaluated. A reference written as A5 reaches
            // GetGridComment as the text "A5" and is resolved against the caller's sheet.
            string toCalculate = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3GRIDCOMMENT", 0);
            return book.QueryEngine.GetGridComment(toCalculate, worksheetName, GetOptionalIntParameter(commentNumber) ?? 1);

        }
        catch (Exception ex)
        {
            OnFunctionException(ex);

            return FormulaExceptionThrown(ex);
        }

    }

    /// <summary>
    /// Works in two modes. An explicit lookup runs when a grid or cell text, an axis, a dimension
    /// and a member index are all given. Otherwise the first argument's source text in the formula
    /// names the cell.
    /// </summary>
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Returns the member uniquename from the specified grid cell")]
    public static object XL3GridMember(
        [Optional, ExcelArgument(Description = "Cell to return member unique name from, or grid name", Name = "MemberCellOrGrid")] object memaddrOrGrid,
        [Optional, ExcelArgument(Description = "Axis", Name = "Axis")] object memAxis,
        [Optional, ExcelArgument(Description = "Dimension", Name = "Dimension")] object memDimension,
        [Optional, ExcelArgument(Description = "Member", Name = "Member")] object memIndex
    )
    {
        try
        {
            ExcelReference callRef; string worksheetName, workbookName, callerFormula; GetCallerInfo(out callRef, out workbookName, out worksheetName, out callerFormula);
            Excel.Model.Workbook book = GetWorkbook(workbookName);

            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            string memaddrOrGridStr = GetOptionalStringParameter(memaddrOrGrid);
            int? memAxisInt = GetOptionalIntParameter(memAxis);
            int? memDimensionInt = GetOptionalIntParameter(memDimension);
            int? memIndexInt = GetOptionalIntParameter(memIndex);

            // All four values must be present. If any one is missing or not convertible, the given
            // numbers are ignored and the address mode below runs.
            if (memaddrOrGridStr is not null && memAxisInt is not null && memDimensionInt is not null && memIndexInt is not null)
                return book.QueryEngine.GetGridMember(memaddrOrGridStr, memAxisInt.Value, memDimensionInt.Value, memIndexInt.Value);

            var formula = book.Worksheets[worksheetName].Cells[callRef.RowFirst, callRef.ColumnFirst].FormulaLocal;
            string source = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3GRIDMEMBER", 0);
            // Text starting with "xl3address" in any case is a nested call, not an address. For
            // example, =XL3GRIDMEMBER(XL3ADDRESS(…)) uses the string that call evaluated to. Any
            // other text, such as "C7", is used as written.
            if (source.StartsWith("xl3address", StringComparison.InvariantCultureIgnoreCase))
                source = memaddrOrGridStr;

            return book.QueryEngine.GetGridMember(source, worksheetName);
        }
        catch (Exception ex)
        {
            OnFunctionException(ex);

            return FormulaExceptionThrown(ex);
        }
    }

    /// <summary>
    /// Needs no calling workbook. The report is found only by sheet name and query table name, and
    /// any exception's message text becomes the cell value without an OnFunctionException report.
    /// </summary>
    [ExcelFunction(
     IsMacroType = true,
     IsExceptionSafe = true,
     Category = "DorriliaXL",
     Description = "Returns the connection string used on the specified SQL Report")]
    public static object XL3QueryTableGetConnectionString(
        [ExcelArgument(Name="Sheet", Description = "Worksheet name containing the SQL Report")] string sheetName,
        [ExcelArgument(Name = "Querytable", Description = "The name of the SQL Report")] string queryTableName)
    {
        try
        {
            // The license check runs first, so an unlicensed call returns "#license!" even when
            // its arguments are wrong.
            if (!AreQueryTableFunctionsAllowed())
                return "#license!";

            // Both a failed lookup and a lookup that succeeds with a null table give "#args!".
            if (!TryGetQueryTable(sheetName, queryTableName, out Excel.Model.QueryTable qt) || qt is null)
                return "#args!";

            return qt.Connection;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The checks run in this order: license, calling workbook, connection, then report. A
    /// connection that can't be resolved therefore gives "#con!" even if the report name is also
    /// wrong.
    /// </summary>
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Sets the connection string used on the specified SQL Report")]
    public static object XL3QueryTableSetConnectionString(
        [ExcelArgument(Name = "Sheet", Description= "Worksheet name containing the SQL Report")] string sheetName,
        [ExcelArgument(Name = "Querytable", Description = "The name of the SQL Report")] string queryTableName,
        [ExcelArgument(Name = "Connection string", Description = "The connection string to use for the SQL Report")] object connection)
    {
        try
        {
            if (!AreQueryTableFunctionsAllowed())
                return "#license!";


            ExcelReference callRef; string worksheetName, workbookName; GetCallerInfo(out callRef, out workbookName, out worksheetName);
            Excel.Model.Workbook book = GetWorkbook(workbookName);

            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            // A string argument is taken as the connection string itself. Any other value is
            // treated as a connection ID, and an ID that resolves without a string counts as
            // failure.
            if (!TryGetRelationalConnectionString(book, connection, out string connectionString))
                return "#con!";

            if (!TryGetQueryTable(sheetName, queryTableName, out Excel.Model.QueryTable qt) || qt is null)
                return "#args!";

            // The string is normalised before the comparison. "DSN=X" given for an ODBC report
            // whose Connection is already "ODBC;DSN=X" counts as unchanged and causes no refresh.
            connectionString = PrepareConnectionString(qt, connectionString);
            bool res = true;
            string msg = null;
            // Only a changed value is written and refreshed. An unchanged one returns the success
            // text at once.
            if (qt.Connection != connectionString)
            {
                qt.Connection = connectionString;
                res = TryRefreshQueryTable(qt, out msg);
            }

            // Success returns the function name in braces. On a failed refresh the message from
            // TryRefreshQueryTable is returned, while the new connection stays assigned to the
            // report.
            if (res) return "{XL3QueryTableSetConnectionString}";

            return msg;

        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Adds the provider prefix that the report's query type expects. An ODBC report turns "DSN=X"
    /// into "ODBC;DSN=X", but "odbc;DSN=X" stays as it is because the check ignores case. Query
    /// types other than ODBC and OLE DB pass through unchanged.
    /// </summary>
    private static string PrepareConnectionString(Excel.Model.QueryTable qt, string connectionString)
    {
        switch(qt.QueryType)
        {
            case TalmeVio.Model.QueryTableQueryType.XODBCQuery:
                if (!connectionString.StartsWith("ODBC;", StringComparison.InvariantCultureIgnoreCase))
                    return "ODBC;" + connectionString;
                break;
            case TalmeVio.Model.QueryTableQueryType.XOLEDBQuery:
                if (!connectionString.StartsWith("OLEDB;", StringComparison.InvariantCultureIgnoreCase))
                    return "OLEDB;" + connectionString;
                break;
        }
        return connectionString;
    }

    /// <summary>
    /// Follows the setter pattern: license, calling workbook, SQL text, report, then write and
    /// refresh only on change, returning the braced name or the refresh message.
    /// </summary>
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Sets the SQL statement used on the specified SQL Report")]
    public static object XL3QueryTableSetSQL(
        [ExcelArgument(Description = "Worksheet name containing the SQL Report", Name = "Sheet")] string sheetName,
        [ExcelArgument(Description = "The name of the SQL Report", Name = "Querytable")] string queryTableName,
        [ExcelArgument(Description = "The SQL statement to use", Name = "SQL")] object SQL)
    {
        try
        {
            if (!AreQueryTableFunctionsAllowed())
                return "#license!";

            ExcelReference callRef; string worksheetName, workbookName; GetCallerInfo(out callRef, out workbookName, out worksheetName);

            Excel.Model.Workbook book = GetWorkbook(workbookName);
            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            string commandText = GetStringParameter(SQL);

            if (!TryGetQueryTable(sheetName, queryTableName, out Excel.Model.QueryTable qt) || qt is null)
                return "#args!";

            bool res = true;
            string msg = null;
            // String != is an ordinal comparison, so a change in case or whitespace alone counts
            // as new SQL and triggers a refresh.
            if (qt.CommandText != commandText)
            {
                qt.CommandText = commandText;
                res = TryRefreshQueryTable(qt, out msg);
            }

            if (res) return "{XL3QueryTableSetSQL}";

            return msg;

        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Changes one named parameter of a report. Only Prompt-type parameters can take a new value,
    /// and a name whose lookup yields null leaves the report untouched and still returns success.
    /// </summary>
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Sets the parameter value for the specified SQL Table")]
    public static object XL3QueryTableSetParam(
        [ExcelArgument(Description= "Worksheet name containing the SQL Report", Name = "Sheet")] string sheetName,
        [ExcelArgument(Description= "The name of the SQL Report", Name = "Querytable")] string queryTableName,
        [ExcelArgument(Description = "The name of the parameter to set", Name ="Parameter")] string paramName,
        [ExcelArgument(Description = "The value to set to parameter to", Name = "Value")] string value)
    {
        try
        {
            if (!AreQueryTableFunctionsAllowed())
                return "#license!";

            ExcelReference callRef; string worksheetName, workbookName; GetCallerInfo(out callRef, out workbookName, out worksheetName);

            Excel.Model.Workbook book = GetWorkbook(workbookName);
            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            if (!TryGetQueryTable(sheetName, queryTableName, out Excel.Model.QueryTable qt) || qt is null)
                return "#args!";

            bool res = true;
            string msg = null;

            TalmeVio.Model.QueryTableParameter param = qt.Parameters[paramName];

            if (param is not null)
            {
                // A value that isn't a string becomes null under "as", so it always counts as
                // different. A stored number 5 against the text "5" is rewritten as the string "5"
                // and refreshed.
                if (param.Value as string != value)
                {
                    // A non-Prompt parameter with a different value gives "#args!" without
                    // changes. When the value is unchanged, success is returned whatever the type.
                    if (param.Type == TalmeVio.Model.QueryTableParameterType.Prompt)
                    {
                        param.Value = value;
                        res = TryRefreshQueryTable(qt, out msg);
                    }
                    else
                    {
                        return "#args!";
                    }
                }
            }

            if (res) return "{XL3QueryTableSetParam}";

            return msg;

        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// True only when a connection string came out. A connection ID that resolves only to a
    /// connection object counts as failure here.
    /// </summary>
    static bool TryGetRelationalConnectionString(TalmeVio.Model.Workbook book, object Connection, out string ConnectionString)
    {
        var isSuccess = TryGetRelationalCapableConnection(book, Connection, out ConnectionString, out _, out _);
        return isSuccess && ConnectionString is not null;
    }

    /// <summary>
    /// A string argument is used verbatim as the connection string, leaving conn and relconn null.
    /// Any other value goes through GetIntParameter and is resolved by SqlQueryController, which
    /// may fill the string, conn or relconn.
    /// </summary>
    static bool TryGetRelationalCapableConnection(TalmeVio.Model.Workbook book, object Connection, out string ConnectionString, out TalmeVio.Data.Connection conn, out TalmeVio.Data.RelationalConnection relconn)
    {
        conn = null;
        relconn = null;
        ConnectionString = null;

        if (Connection is string cs)
        {
            ConnectionString = cs;
            return true;
        }

        return TalmeVio.Controller.SqlQueryController.TryGetRelationalCapableConnection(WorkbookSet.DataEngine, book, GetIntParameter(Connection), out ConnectionString, out conn, out relconn);
    }

    /// <summary>
    /// True only for a host that runs the functions online, where XL3RunSql may query through the callback with a
    /// plain connection string; the desktop add-in never sets it.
    /// </summary>
    static bool _isExcelOnline;

    /// <summary>The query table's own parameters, name → value as text; false without a query table or parameters.</summary>
    static bool TryRetrieveSQLParameters(Excel.Model.QueryTable qt, out Dictionary<string, string> parameters)
    {
        // Values are converted with the invariant culture, so 1.5 becomes "1.5" whatever the
        // locale. Keys ignore case, and two parameters whose names differ only in case would make
        // ToDictionary throw.
        parameters = qt?.Parameters?.ToDictionary(p => p.Name, p => Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
        // A null table or parameter collection gives null and false. An empty collection gives an
        // empty dictionary that still returns false.
        return parameters is { Count: > 0 };
    }

    /// <summary>Writes the values used for a run back onto the query table's parameters of the same names.</summary>
    static void SetSqlParameterValues(Excel.Model.QueryTable qt, Dictionary<string, string> parameters)
    {
        // Each entry is written by name through SetParameterValue, including every value merged in
        // from the formula's @p arguments.
        if (qt is null || parameters is null) return;
        foreach (var p in parameters)
            qt.SetParameterValue(p.Key, p.Value);
    }
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Run the specified Sql if the first parameter is set to true and optionally refresh querytable")]
    public static object XL3RunSql2(
        [ExcelArgument(Description="Range to check for True to run SQL", Name = "ExecuteSQL")] object ExecuteSql,
        [ExcelArgument(Description = "Connection ID", Name="Connection")] int Connection,
        [ExcelArgument(Description = "Datasource name", Name = "Datasource")] object Datasource,
        [ExcelArgument(Description = "SQL Statement", Name = "SQL")] object Sql,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name ="@p1")]     object Parameter1,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p2")]    object Parameter2,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p3")]    object Parameter3,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p4")]    object Parameter4,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p5")]    object Parameter5,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p6")]    object Parameter6,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p7")]    object Parameter7,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p8")]    object Parameter8,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p9")]    object Parameter9,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p10")]    object Parameter10,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p11")]    object Parameter11,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p12")]    object Parameter12,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p13")]    object Parameter13,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p14")]    object Parameter14,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p15")]    object Parameter15,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p16")]    object Parameter16,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p17")]    object Parameter17,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p18")]    object Parameter18,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p19")]    object Parameter19,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p20")]    object Parameter20,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p21")]    object Parameter21,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p22")]    object Parameter22,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p23")]    object Parameter23,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p24")]    object Parameter24,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p25")]    object Parameter25,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p26")]    object Parameter26,
        [Optional, ExcelArgument(Description="[Optional] Parameter Value", Name = "@p27")]    object Parameter27
        )
    {
        // Connection is an int boxed as object, so it never takes the string path and is always
        // resolved as a connection ID.
        return XL3RunSql_Impl(ExecuteSql, Connection, Datasource, Sql, 
            null, null, null, null, null, null, null, null, null, null, 
            Parameter1, Parameter2, Parameter3, Parameter4, Parameter5, Parameter6, Parameter7, Parameter8, Parameter9, Parameter10,
            Parameter11, Parameter12, Parameter13, Parameter14, Parameter15, Parameter16, Parameter17, Parameter18, Parameter19, Parameter20,
            Parameter21, Parameter22, Parameter23, Parameter24, Parameter25, Parameter26, Parameter27, true);
    }

    /// <summary>
    /// Connection may be a connection string or an ID. The optional names refer either to a sheet
    /// and report pair or to tables found by title. The datasource is empty and all parameter slots
    /// are null.
    /// </summary>
    [ExcelFunction(
        IsMacroType = true,
        IsExceptionSafe = true,
        Category = "DorriliaXL",
        Description = "Run the specified Sql if the first parameter is set to true and optionally refresh querytable")]
    public static object XL3RunSql(
        object ExecuteSql,
        object Connection,
        object Sql,
        [Optional, ExcelArgument(Description = "[Optional] Worksheet name containing SQL Report to refresh, or an TalmeVio Table Name", Name = "QueryTableSheetOrTableName")] String sheetNameOrTableName1,
        [Optional, ExcelArgument(Description = "[Optional] The name of the SQL Report to refresh, or an TalmeVio Table Name", Name="QueryTableOrTableName")] String queryTableNameOrTableName2,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName3")] String tableName3,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName4")] String tableName4,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName5")] String tableName5,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName6")] String tableName6,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName7")] String tableName7,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName8")] String tableName8,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName9")] String tableName9,
        [Optional, ExcelArgument(Description="[Optional] An TalmeVio Table Name", Name = "TableName10")] String tableName10
        )
    {
        return XL3RunSql_Impl(ExecuteSql, Connection, "", Sql, sheetNameOrTableName1, queryTableNameOrTableName2, tableName3, tableName4, tableName5, tableName6, tableName7, tableName8, tableName9, tableName10, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false);
    }

    /// <summary>
    /// Resolves the connection, decides from the first argument whether to run and, on the first
    /// pass with SQL and some connection source, adds an action. That action either refreshes one
    /// query table or runs the SQL for the named tables. It returns true unless an error string is
    /// returned first.
    /// </summary>
    internal static object XL3RunSql_Impl(object ExecuteSql, object Connection, object datasource, object Sql, string sheetNameOrTableName1, string queryTableNameOrTableName2, string tableName3, string tableName4, string tableName5, string tableName6, string tableName7, string tableName8, string tableName9, string tableName10,
        object Parameter1, object Parameter2, object Parameter3, object Parameter4, object Parameter5, object Parameter6, object Parameter7, object Parameter8, object Parameter9, object Parameter10,
                object Parameter11, object Parameter12, object Parameter13, object Parameter14, object Parameter15, object Parameter16, object Parameter17, object Parameter18, object Parameter19, object Parameter20,
                object Parameter21, object Parameter22, object Parameter23, object Parameter24, object Parameter25, object Parameter26, object Parameter27,
        bool fromRunSQL2)
    {
        try
        {
            if (!AreQueryTableFunctionsAllowed())
                return "#license!";

            ExcelReference callRef; string worksheetName, workbookName, formula; GetCallerInfo(out callRef, out workbookName, out worksheetName, out formula);

            Excel.Model.Workbook book = GetWorkbook(workbookName);
            if (book is null)
            {
                return HandleBookIsUnknown(workbookName, worksheetName, callRef.ColumnFirst, callRef.RowFirst);
            }

            // Connection resolution happens before the run check, so a bad connection shows
            // "#con!" even when ExecuteSql is false.
            if (!TryGetRelationalCapableConnection(book, Connection, out string connectionString, out TalmeVio.Data.Connection conn, out TalmeVio.Data.RelationalConnection relconn))
                return "#con!";

            string strSql = GetStringParameter(Sql);

            string strDatasource = GetOptionalStringParameter(datasource, "");


            // The function name must match the form in the cell, or the wrong call's first
            // argument would be read.
            string toCalculate = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, fromRunSQL2 ? "XL3RUNSQL2" : "XL3RUNSQL", 0);

            bool doesSql = false;
            TalmeVio.Model.Worksheet resetSheet = null;
            System.Drawing.Point resetPoint = System.Drawing.Point.Empty;

            if (!bool.TryParse(toCalculate, out doesSql))
            {
                GetAddressInfo(book, toCalculate, worksheetName, out resetSheet, out resetPoint);
                // Unlike the comment function, the evaluated value is read with
                // GetBoolParameterLooselyTyped, so values other than a boxed bool may also switch
                // the run on.
                doesSql = GetBoolParameterLooselyTyped(ExecuteSql);
            }

            if (doesSql && book.QueryEngine.FirstPass)
            {
                // Without a connection string, conn or relconn, or with empty SQL, nothing is
                // added and true is returned.
                if (!String.IsNullOrEmpty(connectionString) || conn is not null || relconn is not null)
                {
                    if (!String.IsNullOrEmpty(strSql))
                    {

                        Excel.Model.FormulaAction act = new();
                        act.ResetWorksheet = resetSheet;
                        act.ResetLocation = resetPoint;
                        act.ResetValue = false;

                        Excel.Model.QueryTable qt = null;
                        bool resolvedQt = false;
                        List<TalmeVio.Model.Table> tables = null;

                        // When both of the first two names are given, they are tried first as a
                        // sheet name and a report name. If that lookup fails, all ten names,
                        // including these two, are treated as table titles.
                        if (!string.IsNullOrEmpty(sheetNameOrTableName1) && !string.IsNullOrEmpty(queryTableNameOrTableName2))
                        {
                            resolvedQt = TryGetQueryTable(sheetNameOrTableName1, queryTableNameOrTableName2, out qt);
                        }

                        if (!resolvedQt)
                        {
                            List<string> tableNames = new();
                            TryAddTableName(sheetNameOrTableName1, tableNames);
                            TryAddTableName(queryTableNameOrTableName2, tableNames);
                            TryAddTableName(tableName3, tableNames);
                            TryAddTableName(tableName4, tableNames);
                            TryAddTableName(tableName5, tableNames);
                            TryAddTableName(tableName6, tableNames);
                            TryAddTableName(tableName7, tableNames);
                            TryAddTableName(tableName8, tableNames);
                            TryAddTableName(tableName9, tableNames);
                            TryAddTableName(tableName10, tableNames);

                            if (tableNames.Count > 0)
                            {
                                tables = new List<TalmeVio.Model.Table>();
                                foreach (string name in tableNames)
                                {
                                    // Searches the tables of every worksheet in order and takes
                                    // the first whose title matches, ignoring case under the
                                    // current culture, so "sales" finds "Sales". Names with no
                                    // match are dropped, and a name given twice adds its table
                                    // twice.
                                    var table = book.Worksheets
                                        .SelectMany(ws => ws.Tables, (ws, t) => new { ws, t })
                                        .Where(a => string.Equals(a.t.Title
                                        , name, StringComparison.CurrentCultureIgnoreCase))
                                        .Select(a => a.t)
                                        .FirstOrDefault();
                                    if (table is not null)
                                        tables.Add(table);
                                }
                                // The list becomes null when no name matched, so the data calls
                                // below get null rather than an empty list.
                                if (tables.Count == 0) tables = null;
                            }
                        }


                        // Names follow each value's position in the sequence ExtractSQLParameters
                        // returns, so its first item becomes @p1 and its third @p3. Values are
                        // converted to text with the invariant culture.
                        var parameters = ExtractSQLParameters(Parameter1, Parameter2, Parameter3, Parameter4, Parameter5, Parameter6, Parameter7, Parameter8, Parameter9, Parameter10,
                            Parameter11, Parameter12, Parameter13, Parameter14, Parameter15, Parameter16, Parameter17, Parameter18, Parameter19, Parameter20,
                            Parameter21, Parameter22, Parameter23, Parameter24, Parameter25, Parameter26, Parameter27)
                            .Select((value, i) => (name: "@p" + (i + 1), value))
                            .ToDictionary(p => p.name, p => Convert.ToString(p.value, System.Globalization.CultureInfo.InvariantCulture));
                        // No @p values given: null, so the report's own parameters are used.
                        if (parameters.Count == 0) parameters = null;

                        // The closure runs when the action is carried out. With a connection
                        // object, the captured connection string is rebuilt at that point from the
                        // object's type, server, database, credentials and Windows-authentication
                        // flag. The port is included only when the object has that property.
                        act.Action = () =>
                        {
                            if (conn is not null)
                            {
                                connectionString = WorkbookSet.DataEngine.GenerateSQLConnectionString(conn.Type, conn.Server, conn.Properties.TryGetValue(TalmeVio.Data.Properties.Connection.Port, out var port) ? port : null, conn.Database, conn.UserID, conn.Password, conn.AuthenticationType == TalmeVio.Data.AuthenticationTypes.Windows);
                            }

                            // The @p values are copied into a fresh case-insensitive dictionary,
                            // so "@P1" and "@p1" are the same key and the captured dictionary
                            // itself is never changed.
                            var sqlParameters = parameters;
                            if (sqlParameters is not null)
                            {
                                var ignoreCaseDict = TalmeVio.Data.DictionaryPolyfillExtensions.IgnoreCase<string, string>(new Dictionary<string, string>());
                                foreach (var tuple in sqlParameters)
                                    ignoreCaseDict.Add(tuple.Key, tuple.Value);
                                sqlParameters = ignoreCaseDict;
                            }

                            TalmeVio.Controller.SqlQueryController sqlQueryController = new TalmeVio.Controller.SqlQueryController(WorkbookSet.DataEngine, book);
                            // Values from the formula take priority. The report's own parameters
                            // fill only names not already present, or serve whole when no @p
                            // values were given. For example, @p1="5" from the formula and report
                            // values @p1="3" and @p2="x" give @p1="5" and @p2="x".
                            if (TryRetrieveSQLParameters(qt, out var extractedParameters))
                            {
                                sqlParameters ??= extractedParameters;
                                foreach (var param in extractedParameters)
                                {
                                    if (!sqlParameters.ContainsKey(param.Key))
                                        sqlParameters[param.Key] = param.Value;
                                }
                            }

                            // The report's connection is replaced only for this fetch when a
                            // string is known. The finally block restores it and writes the used
                            // parameter values back even if the fetch or the table update throws.
                            if (qt is not null)
                            {
                                string prevConnStr = qt.Connection;
                                try
                                {
                                    if (!String.IsNullOrEmpty(connectionString)) { qt.Connection = connectionString; }

                                    var strdata = sqlQueryController.GetDataFromQueryTable(qt, sqlParameters);

                                    sqlQueryController.UpdateDependentTables(qt.TableFormulas, strdata);
                                }
                                finally
                                {
                                    qt.Connection = prevConnStr;
                                    SetSqlParameterValues(qt, sqlParameters);
                                }
                            }
                            else
                            {
                                // Without a report, the SQL runs only through a connection object,
                                // a relational connection or, in an online host, the callback with
                                // the plain connection string. Otherwise nothing is fetched and no
                                // tables are updated.
                                if (conn is not null || relconn is not null ||  _isExcelOnline)
                                {
                                    string strdata = null;
                                    if (conn is not null)
                                    {
                                        strdata = WorkbookSet.DataEngine.GetSQLQueryDataForCache(conn, connectionString, null, tables, strSql, strDatasource, sqlParameters);

                                        // The result is saved to the cache only when it is
                                        // non-null and contains no "<SqlError" marker, so error
                                        // replies are never cached.
                                        if (strdata != null && strdata.IndexOf("<SqlError", StringComparison.InvariantCulture) == -1)
                                            WorkbookSet.DataEngine.SaveSQLQueryDataCache(conn, connectionString, strDatasource, strSql, strdata);

                                    }
                                    else if (relconn is not null)
                                    {
                                        strdata = sqlQueryController.ExecuteSql(relconn, strSql, sqlParameters);
                                    }
                                    else
                                    {
                                        // qt is null here and is passed by reference, so the
                                        // callback may set it.
                                        strdata = sqlQueryController.GetDataFromOutsideQueryTableCallback(ref qt, new TalmeVio.Controller.SqlQueryController.QueryCallbackData(connectionString, "", tables, strSql, strDatasource, sqlParameters));
                                    }

                                    // The named tables, or null when none matched, receive the
                                    // result text, which may be null.
                                    sqlQueryController.UpdateDependentTables(tables, strdata);
                                }
                            }
                        };
                 
                        book.AddFormulaAction(act);
                    }
                }


            }
        }
        catch (Exception ex)
        {
            OnFunctionException(ex);

            return FormulaExceptionThrown(ex);
        }

        // True means no error string was returned, not that an action was added or that the SQL
        // succeeded.
        return true;
    }
}
