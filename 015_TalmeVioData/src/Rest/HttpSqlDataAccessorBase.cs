using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Rest
{
    /// <summary>
    /// What the relational accessors of servers reached through a SQL API over HTTP share (Snowflake's SQL API,
    /// BigQuery's REST API): the SQL in the server's dialect, the query's parameters bound as "?" values and the rows the
    /// API returns handed to the reader; the requests go through <see cref="Net.SendAndReturnFromJson{T}(IHttpClient, HttpRequestMessage, Net.SendRequestOptions, ITalmeVioLogger)"/>.
    /// There is no ADO.NET connection to such a server.
    /// </summary>
    public abstract class HttpSqlDataAccessorBase : IRelationalAccessor
    {
        private const string ParameterPattern = "@([a-zA-Z][a-zA-Z0-9_]*)";

        protected readonly CultureInfo _currentCulture;
        protected readonly ITalmeVioLogger _logger;

        /// <summary>Cancels the statement that is running, for <see cref="Cancel"/> from another thread.</summary>
        private CancellationTokenSource _currentOperation;

        protected HttpSqlDataAccessorBase(CultureInfo currentCulture)
        {
            _currentCulture = currentCulture;
            _logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        public bool StopImpersonatingDuringDataAccess { get; set; }

        public object Settings { get; set; }

        /// <summary>The server's SQL dialect.</summary>
        public abstract SqlGenerator GetSqlGenerator(RelationalConnection Conn);

        /// <summary>
        /// Runs <paramref name="sql"/>, whose "?" marks take <paramref name="bindings"/> in order, and reads the rows
        /// it gives to <paramref name="handler"/> (see <see cref="ReadRowset"/>).
        /// </summary>
        protected abstract void ExecuteStatement(RelationalConnection conn, string sql, IList<object> bindings, RowsetReaderHandler handler, CancellationToken cancellationToken);

        protected static StringContent JsonContent(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Hands the columns and rows to the reader as a cached rowset is replayed; a row's values are null, double,
        /// DateTime, bool or string.
        /// </summary>
        protected static void ReadRowset(RowsetReaderHandler handler, IList<RowsetColumn> columns, IEnumerable<object[]> rows)
        {
            var rowset = new Rowset();
            rowset.Columns.AddRange(columns);
            rowset.Data.AddRange(rows);
            new RowsetCacheReplayer(handler, rowset).ExecuteReader();
        }

        public string GetCommandText(ITableQuery Query)
        {
            if (Query is SqlQuery s)
                return s.CommandTextToRun;

            // Query modifiers have their SQL generated in the dialect of the root query's connection.
            if (Query is QueryModifier)
                return GetSqlGenerator(Sql.DataAccessor.GetRootQuery(Query).RelationalConnection).GenerateSql(Query, null);

            throw new NotImplementedException();
        }

        public string GetCommandTextWithoutParameters(ITableQuery Query)
        {
            string sql = GetCommandText(Query);
            if (Sql.DataAccessor.GetRootQuery(Query) is SqlQuery sqlQuery)
            {
                sql = GetSqlGenerator(sqlQuery.RelationalConnection).SubstituteParameters(sql, sqlQuery.Parameters, sqlQuery.EnclosedParameters);
            }
            return sql;
        }

        public string GetCommandText(RelationalConnection Conn, CustomInstruction Instr)
        {
            return GetSqlGenerator(Conn).GenerateSql(Instr);
        }

        public CustomInstruction CreateInstruction(string InstructionText)
        {
            return new SqlInstruction(InstructionText);
        }

        public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            var sql = GetCommandText(Query);
            var bindings = new List<object>();
            var root = Sql.DataAccessor.GetRootQuery(Query);
            if (root is SqlQuery sqlQuery)
            {
                sql = BindParameters(sql, sqlQuery, bindings);
            }
            Execute(root.RelationalConnection, sql, bindings, Handler);
        }

        public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            Execute(Conn, CommandText, new List<object>(), Handler);
        }

        public int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
        {
            return ExecuteNonQuery(Conn, GetCommandText(Conn, Instruction));
        }

        /// <summary>
        /// Runs a statement whose rows are not read; the number of rows it gives (a DML statement's count) is returned.
        /// </summary>
        public int ExecuteNonQuery(RelationalConnection Conn, string Sql)
        {
            var reader = new RowsetReader { Rowset = new Rowset() };
            Execute(Conn, Sql, new List<object>(), reader);
            return reader.Rowset.Data.Count;
        }

        public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
        {
            var reader = new RowsetReader { Rowset = new Rowset() };
            ExecuteQueryReader(Query, reader);
            action(new RowsetCacheReplayer(null, reader.Rowset).ToDataReader());
        }

        /// <summary>
        /// The query's columns, as the server reports them for its result (no rows are read).
        /// </summary>
        public RowsetSchema GetColumns(ITableQuery Query)
        {
            var reader = new RowsetSchemaReader { Rowset = new Rowset() };
            ExecuteQueryReader(Query, reader);
            var schema = new RowsetSchema();
            schema.AddRange(reader.Rowset.Columns.Select(c => new RowsetSchemaColumn(c.Index, c.FieldName, c.Caption, c.DataType)));
            return schema;
        }

        private void Execute(RelationalConnection conn, string sql, IList<object> bindings, RowsetReaderHandler handler)
        {
            using (var operation = new CancellationTokenSource())
            {
                _currentOperation = operation;
                try
                {
                    ExecuteStatement(conn, sql, bindings, handler, operation.Token);
                }
                catch (Exception e) when (operation.IsCancellationRequested)
                {
                    throw new QueryCancelledException(e);
                }
                finally
                {
                    _currentOperation = null;
                }
            }
        }

        /// <summary>
        /// Puts a "?" for each of the query's parameters (one for each value of a multi-value parameter) and adds its
        /// values to <paramref name="bindings"/> in order; a parameter with no value binds null.
        /// </summary>
        private static string BindParameters(string sql, SqlQuery query, List<object> bindings)
        {
            return Regex.Replace(sql, ParameterPattern + (query.EnclosedParameters ? "@" : ""), match =>
            {
                var value = query.Parameters[match.Value]?.Variable?.BoxedValue;
                if (value is IEnumerable values && !(value is string))
                {
                    var items = values.Cast<object>().ToList();
                    bindings.AddRange(items);
                    return string.Join(", ", items.Select(i => "?"));
                }
                bindings.Add(value);
                return "?";
            });
        }

        public void Cancel()
        {
            try
            {
                _currentOperation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The statement has just finished.
            }
        }

        public virtual List<Dictionary<string, string>> GetTables(ITableQuery Query)
        {
            throw new NotImplementedException();
        }

        public RowsetSchema GetParameters(ITableQuery Query)
        {
            return new RowsetSchema();
        }

        public abstract List<Dictionary<string, string>> GetDatabases(RelationalConnection conn);

        public Type GetCalculationDataType(CalculationTypes calcType)
        {
            return null;
        }

        public void RebuildQuery(ITableQuery Query)
        {
        }

        public virtual void CloseConnections()
        {
        }

        public virtual void CloseConnection(RelationalConnection Conn)
        {
        }

        public virtual void ClearCache()
        {
        }

        public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
        {
            return QueryTypes.Collection;
        }

        /// <summary>
        /// Only the server goes into the string: the API is reached with a token, never with a password in a string.
        /// </summary>
        public string GetConnectionString(RelationalConnection conn, bool withCredentials)
        {
            return new DbConnectionStringBuilder { ["server"] = conn.Server }.ConnectionString;
        }

        public string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials)
        {
            throw new NotSupportedException(GetType().FullName + " reaches its server over HTTP: there is no OLE DB or ODBC connection.");
        }

        public string GetManagedProviderType(RelationalConnection conn)
        {
            return null;
        }

        public DbConnection GetDbConnection(RelationalConnection conn)
        {
            throw new NotSupportedException(GetType().FullName + " reaches its server over HTTP: there is no ADO.NET connection.");
        }

        public DbConnection GetOpenDbConnection(RelationalConnection conn)
        {
            return GetDbConnection(conn);
        }

        public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            switch (Prop)
            {
                case "QUERY_MODIFIER":
                case "EXPR_IN_SUB_SELECT":
                case "REL_HAS_DATABASES":
                    return true;
                default:
                    return false;
            }
        }

        public List<Dictionary<string, string>> GetStoredQueries(RelationalConnection conn)
        {
            return new List<Dictionary<string, string>>();
        }

        public List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource query)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource query)
        {
            throw new NotImplementedException();
        }

        public bool TryGetPivotDataDefinition(RelationalConnection Conn, out TalmeVio.Data.PivotDefinition.Database Db)
        {
            Db = null;
            return false;
        }

        public bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes,
            List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
        {
            throw new NotImplementedException();
        }

        public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
        {
            return PushDownOperations.Types.None;
        }

        public virtual string GetSecurityTokenResource(RelationalConnection Conn)
        {
            return null;
        }
    }
}
