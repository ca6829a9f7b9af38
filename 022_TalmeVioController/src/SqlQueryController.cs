using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Sql;
using TalmeVio.Model;
using TalmeVio.Resources;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Sql.Ansi;
using TalmeVio.Data.Sql.Exasol;
using TalmeVio.Data.Sql.Google.BigQuery;
using TalmeVio.Data.Sql.Lordanor;
using TalmeVio.Data.Sql.SapHana;
using TalmeVio.Data.Sql.Spark;
using TalmeVio.Data.Sql.SqlServer;

namespace TalmeVio.Controller
{
    public class SqlQueryController : IQueryRewriter
    {
        private readonly ITalmeVioLogger _logger;
        private readonly IUserSettings _settings;

        private readonly DataEngine _de;
        private readonly Workbook _book;

        /// <summary>
        /// Runs a workbook's SQL (XL3RunSql): on a query table, a relational connection or a connection string, and
        /// refreshes the tables that show its results.
        /// </summary>
        public SqlQueryController(DataEngine de, Workbook book)
        {
            _de = de;
            _book = book;
        }

        /// <summary>
        /// Builds the query builder's providers (metadata, metadata tree, SQL syntax) for a relational connection type.
        /// </summary>
        public SqlQueryController(ITalmeVioLogger logger, IUserSettings settings)
        {
            _logger = logger;
            _settings = settings;
        }

        /// <summary>
        /// The provider that reads tables and columns for the query builder; the caller sets its connection.
        /// </summary>
        public BaseMetadataProvider GetMetadataProvider(DataEngine de, RelationalConnectionType type)
        {
            switch (type)
            {
                case RelationalConnectionType.LordanorRelational:
                    return new LordanorMetadataProvider();
                case RelationalConnectionType.Exasol:
                    return new ExasolMetadataProvider();
                case RelationalConnectionType.SapHana:
                    return new SapHanaMetadataProvider();
                case RelationalConnectionType.AzureSynapseAnalytics:
                    return new AzureSynapseMetadataProvider();
                case RelationalConnectionType.SQLServer:
                case RelationalConnectionType.Azure:
                case RelationalConnectionType.SQLServer7x_OLEDB:
                    return new MSSQLMetadataProvider();
                case RelationalConnectionType.PostgreSQL:
                    return new PostgreSQLMetadataProvider();
                default:
                    return RelationalConnection.IsConnectionOleDB(type) ? new OLEDBMetadataProvider() : (BaseMetadataProvider)new ODBCMetadataProvider();
            }
        }

        /// <summary>
        /// The provider that fills the query builder's metadata tree itself, for the types whose own tree shape the
        /// generic provider does not give; null for the others. The settings choose loading the whole tree at once
        /// or database by database.
        /// </summary>
        public MetadataStructureProvider GetMetadataStructureProvider(RelationalConnectionType type)
        {
            bool bulk = _settings != null && _settings.BulkLoadRelationalMetadataTree;
            switch (type)
            {
                case RelationalConnectionType.SparkSql:
                case RelationalConnectionType.Databricks:
                    return new SparkMetadataStructureProvider(bulk ? new BulkMetadataFetcher(_logger) : (ISparkMetadataFetcher)new GranularMetadataFetcher(_logger));
                case RelationalConnectionType.Snowflake:
                case RelationalConnectionType.AmazonRedshift:
                case RelationalConnectionType.GoogleBigQuery:
                    return new AnsiMetadataStructureProvider(bulk ? new AnsiBulkMetadataFetcher(_logger) : (IAnsiMetadataFetcher)new AnsiGranularMetadataFetcher(_logger));
                case RelationalConnectionType.SapHana:
                    return new SapHanaMetadataStructureProvider();
                default:
                    return null;
            }
        }

        /// <summary>
        /// The sub-query a Mars database builds on: the SQL text of the query a column or aggregate query sits
        /// directly on; null (the generator's own sub-select) for any other query.
        /// </summary>
        public string Rewrite(ColumnQuery query) => (query.Query as SqlQuery)?.CommandText;

        public string Rewrite(AggregateQuery query) => (query.Query as SqlQuery)?.CommandText;

        /// <summary>The SQL dialect the query builder parses and writes for the connection type.</summary>
        public BaseSyntaxProvider GetSyntaxProvider(RelationalConnectionType type)
        {
            switch (type)
            {
                case RelationalConnectionType.SQLServer:
                case RelationalConnectionType.Azure:
                case RelationalConnectionType.SQLServer7x_OLEDB:
                case RelationalConnectionType.AzureSynapseAnalytics:
                    return new MSSQLSyntaxProvider();
                case RelationalConnectionType.Access:
                    return new MSAccessSyntaxProvider();
                case RelationalConnectionType.Oracle:
                    return new OracleSyntaxProvider();
                case RelationalConnectionType.MySQL:
                    return new MySQLSyntaxProvider();
                case RelationalConnectionType.PostgreSQL:
                case RelationalConnectionType.AmazonRedshift:
                    return new PostgreSQLSyntaxProvider();
                case RelationalConnectionType.LordanorRelational:
                    return new LordanorSyntaxProvider();
                case RelationalConnectionType.Exasol:
                    return new ExasolSyntaxProvider();
                case RelationalConnectionType.GoogleBigQuery:
                    return new BigQuerySyntaxProvider();
                default:
                    return new UniversalSyntaxProvider();
            }
        }

        /// <summary>What XL3RunSql hands the callback when it has neither a query table nor a resolved connection.</summary>
        public class QueryCallbackData
        {
            public QueryCallbackData(string connectionString, string name, List<TalmeVio.Model.Table> tables, string sql, string datasource, Dictionary<string, string> parameters)
            {
                ConnectionString = connectionString;
                Name = name;
                Tables = tables;
                Sql = sql;
                Datasource = datasource;
                Parameters = parameters;
            }

            public string ConnectionString { get; }
            public string Name { get; }
            public List<TalmeVio.Model.Table> Tables { get; }
            public string Sql { get; }
            public string Datasource { get; }
            public Dictionary<string, string> Parameters { get; }
        }

        /// <summary>Runs the query table's SQL on its connection with the given parameter values; the rows as XML.</summary>
        public string GetDataFromQueryTable(QueryTable qt, Dictionary<string, string> parameters)
            => RunSql(qt.Connection, string.IsNullOrEmpty(qt.Sql) ? qt.CommandText : qt.Sql, parameters);

        /// <summary>Runs the SQL on the relational connection; the rows as XML.</summary>
        public string ExecuteSql(RelationalConnection relconn, string sql, Dictionary<string, string> parameters)
            => RunSql(relconn.ConnectionString.Value, sql, parameters);

        /// <summary>Runs the callback's SQL on its plain connection string; the rows as XML.</summary>
        public string GetDataFromOutsideQueryTableCallback<TQueryTable>(ref TQueryTable qt, QueryCallbackData data) where TQueryTable : QueryTable
            => RunSql(data.ConnectionString, data.Sql, data.Parameters);

        /// <summary>
        /// Refreshes the tables that show the SQL's results once it has run; a result holding an SqlError throws its
        /// message instead.
        /// </summary>
        public void UpdateDependentTables(IEnumerable<TalmeVio.Model.Table> tables, string data)
        {
            if (data != null && data.IndexOf("<SqlError", StringComparison.InvariantCulture) != -1)
                throw new InvalidOperationException(System.Xml.Linq.XElement.Parse(data).Value);
            foreach (var table in tables ?? Enumerable.Empty<TalmeVio.Model.Table>())
                _book.RefreshTable(table);
        }

        /// <summary>Runs the SQL on the connection string; see <see cref="DataEngine.ExecuteSqlToXml"/>.</summary>
        private static string RunSql(string connstr, string sql, Dictionary<string, string> parameters)
        {
            using (var conn = QueryTable.GetConnection(connstr))
                return DataEngine.ExecuteSqlToXml(conn, sql, parameters);
        }

        /// <summary>
        /// The ID is looked up among relational connections first, then among ordinary connections.
        /// A Variable relational connection, or a plain connection with no relational form, reports
        /// success with both relconn and connstr null. Only an ID found in neither collection
        /// returns false.
        /// </summary>
        public static bool TryGetRelationalCapableConnection(DataEngine de, Workbook book, int connectionID, out string connstr, out Connection conn, out RelationalConnection relconn)
        {
            connstr = null;
            conn = null;
            relconn = null;

            //So check Relational first
            relconn = book.RelationalConnections[connectionID];
            if (relconn != null)
            {
                connstr = relconn.ConnectionString.Value;
                return true;
            }

            conn = book.Connections[connectionID];
            if (conn != null)
            {
                //It's a connection saved with regular connections
                relconn = de.TryGetRelationalConnection(conn);
                if (relconn != null)
                {
                    if (relconn.Type != RelationalConnectionType.Variable)
                    {
                         connstr = relconn.ConnectionString.Value;
                         return true;
                    }
                    else
                    {
                        // can't cast Variable relational connections
                        relconn = null;
                        // Variable connections return true with no connection or connection string
                        // set, so Execute falls through to QueryTable.ExecuteCommand with a null
                        // connection string.
                        return true;
                    }
                }
                else
                {
                    //Ordinary OLE DB connection, atypical for anything we'd want to SQL execute.
                    conn = null;
                    // conn has just been set to null, so this always returns true.
                    return conn != null;
                }
            }

            return false;
        }

        public static void ExecuteWithFixedParameters(DataEngine de, string datasource, Connection conn, RelationalConnection relconn, string sql, List<object> parameters)
        {
            SqlQuery qry = new SqlQuery();
            qry.Connection = conn;
            qry.RelationalConnection = relconn;
            qry.CommandText = sql;
            qry.Datasource = datasource;

            // Values are bound positionally as @p1, @p2 and so on, in list order. The SQL text
            // must use those names. The rows returned are discarded by the dummy reader.
            int i = 1;
            foreach (object v in parameters)
            {
                var p = new TalmeVio.Data.Relational.Parameter();
                p.Variable = new ObjectVariable
                {
                    Value = v,
                    Name = "@p" + i
                };
                i++;
                qry.Parameters.Add(p);
            }

            de.ExecuteQueryReader(qry, new TalmeVio.Data.Access.DummyRowsetReaderHandler());
        }

        /// <summary>
        /// A relational connection takes precedence over a plain one. With neither, the raw
        /// connection string is used directly.
        /// </summary>
        public static void Execute(DataEngine de, string connstr, Connection conn, RelationalConnection relconn, string sql)
        {
            if (relconn != null)
            {
                de.ExecuteNonQuery(relconn, de.CreateInstruction(relconn, sql));
            }
            else if (conn != null)
            {
                de.ExecuteNonQuery(conn, de.CreateInstruction(conn, sql));
            }
            else
            {
                QueryTable.ExecuteCommand(connstr, sql);
            }
        }

        public static void Execute(DataEngine de, string connstr, Connection conn, RelationalConnection relconn, string proc, IEnumerable<object> parameters)
        {
            if (relconn != null)
            {
                TalmeVio.Data.Access.StoredProcedureInstruction instruction = new TalmeVio.Data.Access.StoredProcedureInstruction(proc, parameters);
                de.ExecuteNonQuery(relconn, instruction);
            }
            else if (conn != null)
            {
                TalmeVio.Data.Access.StoredProcedureInstruction instruction = new TalmeVio.Data.Access.StoredProcedureInstruction(proc, parameters);
                de.ExecuteNonQuery(conn, instruction);
            }
            else
            {
                QueryTable.ExecuteCommand(connstr, proc, parameters);
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one has no connection-string fallback and throws when
        /// both connections are null.
        /// </summary>
        public static void Execute(DataEngine de, string connstr, Connection conn, RelationalConnection relconn, TalmeVio.Data.Access.StoredProcedureInstruction proc)
        {
            if (relconn != null)
            {
                de.ExecuteNonQuery(relconn, (TalmeVio.Data.Access.CustomInstruction)proc);
            }
            else if (conn != null)
            {
                de.ExecuteNonQuery(conn, (TalmeVio.Data.Access.CustomInstruction)proc);
            }
            else
            {
                throw (new NotImplementedException("No connection found."));
            }
        }
    }
}
