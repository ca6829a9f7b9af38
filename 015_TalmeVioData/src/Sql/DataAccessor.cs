/*
 * Runs SQL against relational sources through OLE DB or ODBC. It turns a RelationalConnection into
 * a provider connection string, opens a DbConnection, builds a DbCommand with its parameters, and
 * then streams rows, runs non-queries or reads column, database and schema metadata. The query and
 * non-query paths share one order: enter the AccessData scope, SetupConnection, Open (which also
 * applies connection context), create the command, register it with BeginCommandExecution so
 * Cancel can reach it, execute, then dispose in reverse. SQL text comes either from the query
 * itself or from a dialect-specific SqlGenerator chosen by connection type. Virtual hooks let
 * subclasses change the provider, placeholder style, credentials and parameter handling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Extensions;
using TalmeVio.Logging;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Data.Sql
{
    /// <summary>
    /// Implements IRelationalAccessor for OLE DB and ODBC sources. One instance tracks at most one
    /// in-flight command at a time through _currentOperationContext, which Cancel reads.
    /// </summary>
    public class DataAccessor : IRelationalAccessor
    {
        /// <summary>
        /// Culture handed to every SqlGenerator this class creates, so generated literals follow
        /// it.
        /// </summary>
        protected readonly CultureInfo _currentCulture;
        /// <summary>
        /// Resolved once from the service locator in the constructor and shared by all logging and
        /// timing calls.
        /// </summary>
        protected readonly ITalmeVioLogger _logger;
        /// <summary>
        /// Set by CurrentOperationContext while a command runs and cleared when that context is
        /// disposed; Cancel reads it to find the command to stop.
        /// </summary>
        private CurrentOperationContext _currentOperationContext;

        /// <summary>
        /// When true, AccessData reverts any Windows impersonation for the duration of each data
        /// access scope, so the process identity reaches the database.
        /// </summary>
        public bool StopImpersonatingDuringDataAccess { get; set; }

        /// <summary>
        /// A JavaScript time stamp (milliseconds since 1 January 1970 UTC) as a UTC DateTime.
        /// </summary>
        public static DateTime JavascriptTimeStampToDateTime(long timeStamp) => DateTimeOffset.FromUnixTimeMilliseconds(timeStamp).UtcDateTime;

        /// <summary>
        /// Scope object that publishes a command on its owning accessor for the lifetime of a using
        /// block. Constructing it registers the command and Dispose clears the registration, so
        /// Cancel only has an effect while the block is open.
        /// </summary>
        private sealed class CurrentOperationContext : IDisposable
        {
            private readonly DataAccessor _accessor;

            internal DbCommand Command { get; private set; }

            internal CurrentOperationContext(DataAccessor accessor, DbCommand command)
            {
                _accessor = accessor;
                Command = command;

                // Registration happens in the constructor, so the command is cancellable as soon
                // as BeginCommandExecution returns.
                _accessor._currentOperationContext = this;
            }

            public void Dispose()
            {
                // Clears the field to null, not to any earlier context.
                _accessor._currentOperationContext = null;
            }
        }

        public DataAccessor(CultureInfo currentCulture)
        {
            _currentCulture = currentCulture;
            // The logger comes from the global ServiceProvider, so it must be registered before
            // any DataAccessor is built.
            _logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        public object Settings { get; set; }

        /// <summary>
        /// Returns the scope that wraps data access. With StopImpersonatingDuringDataAccess set,
        /// WindowsIdentity.Impersonate(IntPtr.Zero) reverts to the process identity and disposing
        /// the returned context restores the caller's impersonation. Otherwise it returns null,
        /// which a using statement accepts and does nothing with.
        /// </summary>
        protected virtual IDisposable AccessData()
        {
            return StopImpersonatingDuringDataAccess ? WindowsIdentity.Impersonate(IntPtr.Zero) : null;
        }

        /// <summary>
        /// Always null here.
        /// </summary>
        public Type GetCalculationDataType(CalculationTypes calcType)
        {
            return null;
        }

        /// <summary>
        /// Answers capability questions by property name and connection type. Unknown property
        /// names, and TABLE_PARAMETERS on anything but the two SQL Server types, fall through to
        /// the final false; REL_HAS_DATABASES is true for every type.
        /// </summary>
        public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            switch (Prop)
            {
                case "QUERY_MODIFIER":
                case "EXPR_IN_SUB_SELECT":
                {
                    switch (Conn.Type)
                    {
                        case RelationalConnectionType.SQLServer:
                        case RelationalConnectionType.SQLServer_ODBC:
                        case RelationalConnectionType.Oracle:
                        case RelationalConnectionType.MySQL:
                        case RelationalConnectionType.Teradata:
                        case RelationalConnectionType.PostgreSQL:
                        case RelationalConnectionType.Postgres_OLEDB:
                        case RelationalConnectionType.HDInsight:
                        case RelationalConnectionType.HiveServer2_ODBC:
                        case RelationalConnectionType.HiveServer2EnterpriseEdition_ODBC:
                        case RelationalConnectionType.Vertica:
                        case RelationalConnectionType.Ingres:
                        case RelationalConnectionType.SapHana:
                            return true;
                        default:
                            return false;
                    }
                }
                case "REL_CALC_TYPES":
                {
                    switch (Conn.Type)
                    {
                        case RelationalConnectionType.SQLServer:
                        case RelationalConnectionType.SQLServer_ODBC:
                        case RelationalConnectionType.MySQL:
                        case RelationalConnectionType.Oracle:
                        case RelationalConnectionType.Teradata:
                        case RelationalConnectionType.PostgreSQL:
                        case RelationalConnectionType.Postgres_OLEDB:
                        case RelationalConnectionType.Vertica:
                            return true;
                        default:
                            return false;
                    }
                }
                case "REL_HAS_DATABASES":
                    return true;
                case "TABLE_PARAMETERS":
                {
                    if (Conn.Type == RelationalConnectionType.SQLServer
                        || Conn.Type == RelationalConnectionType.SQLServer_ODBC)
                        return true;
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the string with the overridable BuildConnectionString, so a subclass may produce
        /// a managed-provider string here.
        /// </summary>
        public string GetConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            return GetConnectionString(Conn, withCredentials, false);
        }

        /// <summary>
        /// Forces the OLE DB or ODBC builder even when a subclass overrides BuildConnectionString.
        /// </summary>
        public string GetOleDbOrOdbcConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            return GetConnectionString(Conn, withCredentials, true);
        }

        /// <summary>
        /// Chooses the connection string in priority order: an explicit XL3ConnectionString
        /// property wins outright, then a user-supplied custom string, and only then a string
        /// assembled from the connection's fields.
        /// </summary>
        private string GetConnectionString(RelationalConnection Conn, bool withCredentials, bool useOleDbOrOdbc)
        {
            // An override is returned untouched: no extra properties, credentials or auth token
            // are merged into it.
            if (Conn.Properties.TryGetValue("XL3ConnectionString", out var overridenConnectionString))
            {
                return overridenConnectionString;
            }

            if (Conn.UseCustomConnectionString)
            {
                return BuildCustomConnectionString(Conn, withCredentials);
            }
            else
            {
                // useOleDbOrOdbc decides whether the virtual builder or the fixed OLE DB/ODBC one
                // is used.
                DbConnectionStringBuilder connStrBld = useOleDbOrOdbc
                    ? BuildOleDbOrOdbcConnectionString(Conn, withCredentials)
                    : BuildConnectionString(Conn, withCredentials);

                // Runs after the type-specific keys are set, so a connection property with the
                // same key replaces the built value.
                AddProperties(connStrBld, Conn);
                // With prompted Windows authentication, each server key present (any alias in
                // ServerPropAliases) gets ?authToken= plus the XL3_AUTHTOKEN property appended to
                // its value. For example a Server of host1 becomes host1?authToken=<token>.
                if (Conn.PromptCredentials && Conn.AuthenticationType == AuthenticationTypes.Windows)
                {
                    foreach (var serverPropName in RelationalConnection.ServerPropAliases)
                    {
                        if (connStrBld.ContainsKey(serverPropName))
                        {
                            connStrBld[serverPropName] = $"{connStrBld[serverPropName]}?authToken={Conn.Properties["XL3_AUTHTOKEN"]}";
                        }
                    }
                }

                return connStrBld.ConnectionString;
            }
        }

        /// <summary>
        /// Copies every connection property into the builder except keys starting with xl3 in any
        /// case, which are kept for this accessor's own settings such as XL3ConnectionString and
        /// XL3SQLPort.
        /// </summary>
        private void AddProperties(DbConnectionStringBuilder connStrBld, RelationalConnection conn)
        {
            foreach (var prop in conn.Properties)
            {
                if (!prop.Key.StartsWith("xl3", StringComparison.OrdinalIgnoreCase))
                {
                    connStrBld[prop.Key] = prop.Value;
                }
            }
        }

        /// <summary>
        /// Parses the user's own connection string with the OLE DB or ODBC builder according to the
        /// connection type. Extra properties are not merged on this path; credentials are added
        /// only when prompting is on and withCredentials is true.
        /// </summary>
        private string BuildCustomConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            DbConnectionStringBuilder connStrBld;
            if (RelationalConnection.IsConnectionOleDB(Conn.Type))
            {
                connStrBld = new OleDbConnectionStringBuilder(Conn.ConnectionString.Value);
            }
            else
            {
                connStrBld = new OdbcConnectionStringBuilder(Conn.ConnectionString.Value);
            }
            if (Conn.PromptCredentials && withCredentials)
            {
                AddCredentials(Conn, connStrBld);
            }

            return connStrBld.ConnectionString;
        }

        /// <summary>
        /// Virtual hook for subclasses; the base defers to the OLE DB/ODBC builder.
        /// </summary>
        protected virtual DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            return BuildOleDbOrOdbcConnectionString(Conn, withCredentials);
        }

        /// <summary>
        /// Routes by IsConnectionOleDB: OLE DB types go to the provider-based builder, everything
        /// else to the ODBC driver builder.
        /// </summary>
        private DbConnectionStringBuilder BuildOleDbOrOdbcConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            if (RelationalConnection.IsConnectionOleDB(Conn.Type))
            {
                return GetOleDBConnectionString(Conn, withCredentials);
            }
            else
            {
                return GetOdbcConnectionString(Conn, withCredentials);
            }
        }

        /// <summary>
        /// Base accessor names no managed provider and returns null.
        /// </summary>
        public virtual string GetManagedProviderType(RelationalConnection Conn)
        {
            return null;
        }

        /// <summary>
        /// Reads a raw string property; false when the key is absent.
        /// </summary>
        protected bool TryGetProperty(RelationalConnection Conn, string prop, out string value)
        {
            return Conn.Properties.TryGetValue(prop, out value);
        }

        /// <summary>
        /// Returns whether the key exists, while value is true only for "true" or "1" in any case.
        /// For example "yes" returns true with value false, and a missing key returns false with
        /// value false.
        /// </summary>
        protected bool TryGetProperty(RelationalConnection Conn, string prop, out bool value)
        {
            bool retVal = TryGetProperty(Conn, prop, out string strValue);
            value = retVal && (string.Equals(strValue, "true", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(strValue, "1", StringComparison.OrdinalIgnoreCase));
            return retVal;
        }

        /// <summary>
        /// The non-short-circuit &amp; makes int.TryParse run even when the key is missing, which
        /// keeps the out value definitely assigned as C# requires. NumberStyles.Any with the
        /// invariant culture accepts forms such as "1,000", which parses to 1000.
        /// </summary>
        protected bool TryGetProperty(RelationalConnection Conn, string prop, out int value)
        {
            return TryGetProperty(Conn, prop, out string strValue)
                   & int.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Picks an ODBC driver and its host and database keys per connection type. The ODBC type
        /// starts from the user's own string, and unlisted types leave the builder empty apart from
        /// credentials and later properties.
        /// </summary>
        private OdbcConnectionStringBuilder GetOdbcConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            OdbcConnectionStringBuilder OdbcConnStrBld = new OdbcConnectionStringBuilder();
            switch (Conn.Type)
            {
                case RelationalConnectionType.ODBC:
                    OdbcConnStrBld = new OdbcConnectionStringBuilder(Conn.ConnectionString.Value);
                    break;
                case RelationalConnectionType.MySQL:
                    // Database is set only when one is given, so the driver's default applies
                    // otherwise.
                    OdbcConnStrBld.Driver = "{MySQL ODBC 5.1 Driver}";
                    OdbcConnStrBld["Server"] = Conn.Server;
                    if (!string.IsNullOrEmpty(Conn.Database))
                    {
                        OdbcConnStrBld["Database"] = Conn.Database;
                    }
                    break;
                case RelationalConnectionType.Access:
                    OdbcConnStrBld.Driver = "{Microsoft Access Driver (*.mdb, *.accdb)}";
                    // File-based sources put the file path from Conn.Server in Dbq.
                    OdbcConnStrBld["Dbq"] = Conn.Server;
                    break;
                case RelationalConnectionType.Excel:
                    OdbcConnStrBld.Driver = "{Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)}";
                    OdbcConnStrBld["Dbq"] = Conn.Server;
                    break;
                case RelationalConnectionType.Csv:
                    OdbcConnStrBld.Driver = "{Microsoft Access Text Driver (*.txt, *.csv)}";
                    OdbcConnStrBld["Dbq"] = Conn.Server;
                    break;
                case RelationalConnectionType.HDInsight:
                    OdbcConnStrBld.Driver = "Microsoft Hive ODBC Driver";
                    OdbcConnStrBld["Host"] = Conn.Server;
                    OdbcConnStrBld["Port"] = "443";
                    OdbcConnStrBld["Schema"] = "default";
                    OdbcConnStrBld["RowsFetchedPerBlock"] = "10000";
                    OdbcConnStrBld["HiveServerType"] = "2";
                    OdbcConnStrBld["AuthMech"] = "6";
                    OdbcConnStrBld["DefaultStringColumnLength"] = "4000";
                    break;
                case RelationalConnectionType.SapHana:
                    // The HANA driver name depends on process bitness, so 32-bit and 64-bit hosts
                    // each find their own installed driver.
                    OdbcConnStrBld.Driver = ApplicationInfo.Is64Bit ? "HDBODBC" : "HDBODBC32";
                    OdbcConnStrBld["ServerNode"] = Conn.Server;
                    OdbcConnStrBld["DatabaseName"] = Conn.Database;
                    break;
                case RelationalConnectionType.PostgreSQL:
                    OdbcConnStrBld.Driver = "PostgreSQL Unicode";
                    OdbcConnStrBld["Server"] = Conn.Server;
                    // An empty database falls back to postgres.
                    OdbcConnStrBld["Database"] = Conn.Database.IsNullOrEmpty() ? "postgres" : Conn.Database;
                    break;
                case RelationalConnectionType.HiveServer2EnterpriseEdition_ODBC:
                    OdbcConnStrBld.Driver = "{Cloudera ODBC Driver for Apache Hive}";
                    OdbcConnStrBld["Host"] = Conn.Server;
                    // Port comes from the XL3SQLPort property and must be a plain integer. A
                    // missing or unparsable value such as "abc" falls back to 11111.
                    if (!Conn.Properties.TryGetValue("XL3SQLPort", out var portStr)
                        || !int.TryParse(portStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
                    {
                        port = 11111;
                    }
                    OdbcConnStrBld["Port"] = port;
                    // Schema is set only when a database name is present.
                    if (!Conn.Database.IsNullOrEmpty())
                    {
                        OdbcConnStrBld["Schema"] = Conn.Database;
                    }

                    // AuthMech differs depending on whether credentials are prompted.
                    if (Conn.PromptCredentials)
                    {
                        OdbcConnStrBld["AuthMech"] = 3;
                    }
                    else
                    {
                        OdbcConnStrBld["AuthMech"] = 1;
                    }
                    break;
                case RelationalConnectionType.Snowflake:
                    OdbcConnStrBld.Driver = "{SnowflakeDSIIDriver}";
                    OdbcConnStrBld["Server"] = Conn.Server;
                    // An empty database falls back to SNOWFLAKE.
                    OdbcConnStrBld["Database"] = Conn.Database.IsNullOrEmpty() ? "SNOWFLAKE" : Conn.Database;
                    break;
                case RelationalConnectionType.Exasol:
                    OdbcConnStrBld.Driver = "EXASolution Driver";
                    OdbcConnStrBld["EXAHOST"] = Conn.Server;
                    OdbcConnStrBld["EXASCHEMA"] = Conn.Database;
                    break;
                default:
                    break;
            }

            // Credentials go in only when the user is prompted for them and the caller asked for
            // them, so strings built for display or logging can leave them out.
            if (Conn.PromptCredentials && withCredentials)
            {
                AddCredentials(Conn, OdbcConnStrBld);
            }

            return OdbcConnStrBld;
        }

        /// <summary>
        /// Chooses an OLE DB provider per type, then adds authentication, the data source and the
        /// initial catalog. Unlisted types get no provider set.
        /// </summary>
        private OleDbConnectionStringBuilder GetOleDBConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            var comStrBld = new OleDbConnectionStringBuilder();
            switch (Conn.Type)
            {
                case RelationalConnectionType.SQLServer:
                case RelationalConnectionType.SQLServer_ODBC:
                    comStrBld.Provider = "SQLOLEDB";
                    break;
                case RelationalConnectionType.SQLServer7x_OLEDB:
                    comStrBld.Provider = "SQLOLEDB";
                    // The 7.x variant also keeps security info in the connection string after it
                    // is opened.
                    comStrBld["Persist Security Info"] = "True";
                    break;

                case RelationalConnectionType.Oracle:
                    comStrBld.Provider = "OraOLEDB.Oracle";
                    break;

                case RelationalConnectionType.Teradata:
                    comStrBld.Provider = "TDOLEDB";
                    break;
                case RelationalConnectionType.PostgreSQL:
                    comStrBld.Provider = "PGNP";
                    break;
                case RelationalConnectionType.OleDB:
                    // The OleDB type returns early with the user's string, so the authentication,
                    // data source and catalog steps below never touch it.
                    comStrBld = new OleDbConnectionStringBuilder(Conn.ConnectionString.Value);
                    if (Conn.PromptCredentials)
                    {
                        if (withCredentials)
                            AddCredentials(Conn, comStrBld);
                    }
                    return comStrBld;
                case RelationalConnectionType.Vertica:
                    comStrBld.Provider = "VerticaOLEDB";
                    break;
                case RelationalConnectionType.Ingres:
                    comStrBld.Provider = "Ingres";
                    break;
            }

            // Without prompting, integrated authentication is requested: Oracle through OSAuthent
            // and every other provider through Trusted_Connection. With prompting but
            // withCredentials false, neither credentials nor integrated keys are written.
            if (Conn.PromptCredentials)
            {
                if (withCredentials)
                    AddCredentials(Conn, comStrBld);
            }
            else if (Conn.Type == RelationalConnectionType.Oracle)
                comStrBld["OSAuthent"] = "1"; // integrated authentication
            else
                comStrBld["Trusted_Connection"] = "Yes";

            // A null server is written as an empty data source.
            comStrBld.DataSource = Conn.Server ?? "";
            // Initial Catalog is omitted when no database is given, so the server's default
            // catalog is used.
            if (!string.IsNullOrEmpty(Conn.Database))
                comStrBld["Initial Catalog"] = Conn.Database;
            return comStrBld;
        }

        /// <summary>
        /// Writes the prompted user and password under the key names each provider expects; the
        /// switch order does not matter because every case ends in break.
        /// </summary>
        protected virtual void AddCredentials(RelationalConnection Conn, DbConnectionStringBuilder builder)
        {
            switch (Conn.Type)
            {
                case RelationalConnectionType.Oracle:
                case RelationalConnectionType.Teradata:
                    builder["User Id"] = Conn.PromptedUserID;
                    builder["Password"] = Conn.PromptedPassword;
                    if (Conn.Type == RelationalConnectionType.Teradata)
                        builder["Persist Security Info"] = "True"; // always store password after connect
                    break;
                case RelationalConnectionType.MySQL:
                case RelationalConnectionType.Vertica:
                    builder["User"] = Conn.PromptedUserID;
                    builder["Password"] = Conn.PromptedPassword;
                    break;
                case RelationalConnectionType.SQLServer7x_OLEDB:
                    builder["User ID"] = Conn.PromptedUserID;
                    builder["Pwd"] = Conn.PromptedPassword;
                    break;
                default:
                    builder["UID"] = Conn.PromptedUserID +
                                     (Conn.Type == RelationalConnectionType.SQLServer7x_OLEDB
                                        ? "@" + builder["Data source"]
                                        : "");
                    builder["Pwd"] = Conn.PromptedPassword;
                    break;
                // SAML sign-in uses the browser authenticator and sends no password.
                case RelationalConnectionType.Snowflake:
                    builder["UID"] = Conn.PromptedUserID;
                    if (Conn.AuthenticationType == AuthenticationTypes.Saml)
                    {
                        builder["authenticator"] = "externalbrowser";
                    }
                    else
                    {
                        builder["Pwd"] = Conn.PromptedPassword;
                    }

                    break;
            }
        }

        /// <summary>
        /// Creates and configures the connection without opening it and logs the sanitised string;
        /// the caller owns and must dispose it.
        /// </summary>
        public virtual DbConnection GetDbConnection(RelationalConnection Conn)
        {
            var retVal = SetupConnection(Conn);
            _logger.Verbose("Opening connection to {connectionString}", retVal.ConnectionString.SanitiseConnectionString());
            return retVal;
        }

        /// <summary>
        /// Returns an open connection; opening also runs ConfigureOpenConnection. The caller must
        /// dispose it.
        /// </summary>
        public DbConnection GetOpenDbConnection(RelationalConnection Conn)
        {
            var conn = GetDbConnection(Conn);
            Open(Conn, conn);
            return conn;
        }

        /// <summary>
        /// No-op in this accessor.
        /// </summary>
        public void RebuildQuery(ITableQuery Query)
        {
        }

        /// <summary>
        /// Virtual so subclasses can resolve a different connection; the base uses the query's own.
        /// </summary>
        public virtual RelationalConnection GetRelationalConnection(ITableQuery Query)
        {
            return Query.RelationalConnection;
        }

        /// <summary>
        /// Logs the SQL and parameter count at information level and the full parameters at verbose
        /// level. The timer is disposed once the reader is returned, so it measures only execution
        /// up to the first result, not the reading of rows.
        /// </summary>
        protected DbDataReader ExecuteReader(DbCommand com)
        {
            _logger.Information("Executing query sql {sql} with {@parametercount} parameters", com.CommandText, com.Parameters.Count);
            _logger.Verbose("Executing sql {sql} with parameters {@parameters}", com.CommandText, com.Parameters);
            using (_logger.InformationTimer("Running sql").WithTarget(com.Connection))
            {
                return ExecuteReaderImpl(com);
            }
        }

        /// <summary>
        /// Virtual point for subclasses to change how the reader is obtained.
        /// </summary>
        protected virtual DbDataReader ExecuteReaderImpl(DbCommand com)
        {
            return com.ExecuteReader();
        }

        /// <summary>
        /// Runs the query and passes the live reader to action. The reader, command and connection
        /// are disposed as soon as action returns, so action must finish reading inside the
        /// callback and must not keep the reader.
        /// </summary>
        public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
        {
            using (AccessData())
            {
                var conn = GetRelationalConnection(Query);
                using (var dbConn = SetupConnection(conn))
                {
                    Open(conn, dbConn);
                    // SetupCommand rewrites parameter placeholders and adds real values through
                    // AddParam.
                    using (var com = SetupCommand(Query, dbConn, AddParam))
                    using (BeginCommandExecution(com))
                    using (var reader = ExecuteReader(com))
                    {
                        action(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Same pipeline as ExecuteDataReader, but rows are pushed into a RowsetReaderHandler
        /// instead of a callback.
        /// </summary>
        public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler handler)
        {
            using (AccessData())
            {
                var Conn = GetRelationalConnection(Query);
                using (var conn = SetupConnection(Conn))
                {
                    Open(Conn, conn);
                    using (var com = SetupCommand(Query, conn, AddParam))
                    using (BeginCommandExecution(com))
                    {
                        ExecuteCommand(com, handler);
                    }
                }
            }
        }

        /// <summary>
        /// Runs raw command text with no parameters; only the connection's command timeout is
        /// applied.
        /// </summary>
        public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler handler)
        {
            using (AccessData())
            {
                using (var conn = SetupConnection(Conn))
                {
                    Open(Conn, conn);
                    using (var com = CreateAndConfigureCommand(Conn, conn, CommandText))
                    using (BeginCommandExecution(com))
                    {
                        ExecuteCommand(com, handler);
                    }
                }
            }
        }

        /// <summary>
        /// OnBegin is called before execution; OnEnd is reached only when execution and playback
        /// complete without throwing.
        /// </summary>
        protected void ExecuteCommand(DbCommand com, RowsetReaderHandler handler)
        {
            handler.OnBegin();
            using (var reader = ExecuteReader(com))
            {
                // DbDataReaderPlayer reads every row and result into the handler before the reader
                // is disposed.
                new DbDataReaderPlayer().PlayAll(reader, handler);
            }
            handler.OnEnd();
        }

        /// <summary>
        /// Wraps free text as a SqlInstruction without validating it.
        /// </summary>
        public CustomInstruction CreateInstruction(string InstructionText)
        {
            return new SqlInstruction(InstructionText);
        }

        /// <summary>
        /// Wraps raw SQL as a SqlInstruction and runs it on a fresh connection.
        /// </summary>
        public int ExecuteNonQuery(RelationalConnection Conn, string CommandText)
        {
            SqlInstruction instruction = new SqlInstruction(CommandText);
            return ExecuteNonQuery(Conn, instruction);
        }

        /// <summary>
        /// Opens one connection for the whole instruction, so each entry of an instruction list
        /// runs on the same connection in order.
        /// </summary>
        public int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
        {
            using (AccessData())
            {
                using (var conn = SetupConnection(Conn))
                {
                    Open(Conn, conn);
                    return ExecuteNonQuery(Conn, Instruction, conn);
                }
            }
        }

        /// <summary>
        /// Dispatches by instruction kind: lists recurse entry by entry, stored procedures run by
        /// name with bound parameters, and everything else is turned into SQL by the dialect
        /// generator.
        /// </summary>
        private int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction, DbConnection conn)
        {
            if (Instruction is SqlInstructionList instructionList)
            {
                int retVal = 0;
                // we need to execute each instruction on it's own
                foreach (SqlInstructionBase instruction in instructionList)
                {
                    // Each entry overwrites the result, so the method returns the count of the
                    // last entry only; for entries affecting 2, 5 and 0 rows it returns 0. An
                    // empty list returns 0.
                    retVal = ExecuteNonQuery(Conn, instruction, conn);
                }
                return retVal;
            }

            // A StoredProcedureInstruction whose CommandType is anything else falls through to SQL
            // generation below.
            if (Instruction is StoredProcedureInstruction spInstruction
                && spInstruction.CommandType == CommandType.StoredProcedure)
            {
                using (var com = SetupCommand(spInstruction, Conn, conn, AddParam))
                using (BeginCommandExecution(com))
                {
                    _logger.Information("Executing non query sql {sql} with {@parametercount} parameters", com.CommandText, com.Parameters.Count);
                    _logger.Verbose("Executing non query sql {sql} with parameters {@parameters}", com.CommandText, com.Parameters);
                    using (_logger.InformationTimer("Running non query sql").WithTarget(com.Connection))
                    {
                        return com.ExecuteNonQuery();
                    }
                }
            }

            // The generator is chosen from the connection type, so the same instruction yields
            // dialect-specific SQL.
            string strSql = GetCommandText(Conn, Instruction);

            using (var com = CreateAndConfigureCommand(Conn, conn, strSql))
            using (BeginCommandExecution(com))
            {
                _logger.Information("Executing non query sql {sql} with {@parametercount} parameters", com.CommandText, com.Parameters.Count);
                _logger.Verbose("Executing non query sql {sql} with parameters {@parameters}", com.CommandText, com.Parameters);
                using (_logger.InformationTimer("Running non query sql").WithTarget(com.Connection))
                {
                    return com.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Generates SQL for an instruction using the connection's dialect.
        /// </summary>
        public string GetCommandText(RelationalConnection Conn, CustomInstruction Instruction)
        {
            return GetSqlGenerator(Conn).GenerateSql(Instruction);
        }

        /// <summary>
        /// Builds a copy of the connection with no database, so the server can be asked for its
        /// catalogs without first selecting one. The prompted credentials are set explicitly from
        /// the original so the copy signs in as the same user.
        /// </summary>
        private static RelationalConnection GetCataloglessConnection(RelationalConnection Conn)
        {
            var tmpConn = new RelationalConnection();
            tmpConn.CopyFrom(Conn);
            tmpConn.Database = null;
            tmpConn.PromptedUserID = Conn.PromptedUserID;
            tmpConn.PromptedPassword = Conn.PromptedPassword;
            return tmpConn;
        }

        /// <summary>
        /// Two steps: create the provider connection from the connection string, then run
        /// ConfigureConnection on it before it is opened.
        /// </summary>
        protected DbConnection SetupConnection(RelationalConnection conn)
        {
            var dbconn = CreateConnection(conn);
            ConfigureConnection(conn, dbconn);
            return dbconn;
        }

        /// <summary>
        /// Always builds the string with credentials included. OLE DB types get an OleDbConnection
        /// and every other type an OdbcConnection.
        /// </summary>
        protected virtual DbConnection CreateConnection(RelationalConnection conn)
        {
            string connectionString = GetConnectionString(conn, true);
            if (conn.IsOleDB)
            {
                return new OleDbConnection(connectionString);
            }
            return new OdbcConnection(connectionString);
        }

        /// <summary>
        /// Empty configuration step before open.
        /// </summary>
        protected void ConfigureConnection(RelationalConnection conn, DbConnection dbconn)
        {

        }

        /// <summary>
        /// Opens the connection, logging the sanitised string and timing the open. Every failure is
        /// logged and rethrown; context is applied only after a successful open.
        /// </summary>
        protected void Open(RelationalConnection conn, DbConnection dbconn)
        {
            _logger.Verbose("Opening connection to {connectionString}", dbconn.ConnectionString.SanitiseConnectionString());
            try
            {
                using (_logger.VerboseTimer("Opening connection"))
                {
                    dbconn.Open();
                }
            }
            catch (OdbcException driverEx) when (driverEx.Errors.Cast<OdbcError>().Any(e => e.SQLState == "IM002"))
            {
                _logger.Error(driverEx, "Could not open connection to {connectionString}", dbconn.ConnectionString.SanitiseConnectionString());
                Exception convertEx = ConvertOdbcDriverException(dbconn, driverEx);
                if (convertEx != null)
                {
                    throw convertEx;
                }
                else
                {
                    // With no driver to name, the original exception is rethrown with its stack
                    // intact.
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not open connection to {connectionString}", dbconn.ConnectionString.SanitiseConnectionString());
                throw;
            }

            ConfigureOpenConnection(conn, dbconn);
        }

        /// <summary>
        /// Reparses the connection string to find the Driver key. Returns a new exception that
        /// keeps the original as inner exception, or null when there is no driver name or parsing
        /// fails.
        /// </summary>
        private static Exception ConvertOdbcDriverException(DbConnection dbconn, OdbcException obdcEx)
        {
            try
            {
                var connStrBuilder = new OdbcConnectionStringBuilder(dbconn.ConnectionString);
                if (!connStrBuilder.Driver.IsNullOrEmpty())
                {
                    // The driver name is appended to the original message after a blank line.
                    return new Exception(obdcEx.Message + Environment.NewLine + Environment.NewLine + "Do you need to install the " + connStrBuilder.Driver + " driver?", obdcEx);
                }
            }
            catch
            {
                // swallow any exception to get the basic one back
            }

            return null;
        }

        /// <summary>
        /// Applies connection context only when the connection carries context entries, and does so
        /// inside its own AccessData scope.
        /// </summary>
        protected virtual void ConfigureOpenConnection(RelationalConnection conn, DbConnection dbconn)
        {
            if (conn.Context.Count > 0)
            {
                using (AccessData())
                {
                    ApplyContext(conn, dbconn);
                }
            }
        }

        /// <summary>
        /// Base accessor applies no context; subclasses override this to send per-connection
        /// settings.
        /// </summary>
        protected virtual void ApplyContext(RelationalConnection conn, DbConnection dbconn)
        {
        }

        /// <summary>
        /// Cancels whichever command is currently registered by a CurrentOperationContext. With no
        /// operation running it does nothing.
        /// </summary>
        public void Cancel()
        {
            _currentOperationContext?.Command?.Cancel();
        }

        /// <summary>
        /// Dispose the returned object when the command finishes, so Cancel no longer targets it.
        /// </summary>
        protected IDisposable BeginCommandExecution(DbCommand cmd)
        {
            return new CurrentOperationContext(this, cmd);
        }

        /// <summary>
        /// Creates the provider command and applies the connection-level timeout.
        /// </summary>
        protected DbCommand CreateAndConfigureCommand(RelationalConnection Conn, DbConnection conn, string strSQL)
        {
            var retVal = CreateCommand(Conn, conn, strSQL);
            ConfigureCommand(Conn, retVal);
            return retVal;
        }

        private void ConfigureCommand(RelationalConnection conn, DbCommand cmd)
        {
            // A null CommandTimeout leaves the provider default in place.
            if (conn.CommandTimeout != null)
            {
                cmd.CommandTimeout = conn.CommandTimeout.Value;
            }
        }

        /// <summary>
        /// The cast must match the connection made by CreateConnection: OLE DB types need an
        /// OleDbConnection, all others an OdbcConnection.
        /// </summary>
        protected virtual DbCommand CreateCommand(RelationalConnection Conn, DbConnection conn, string strSQL)
        {
            if (Conn.IsOleDB)
            {
                return new OleDbCommand(strSQL, (OleDbConnection)conn);
            }
            return new OdbcCommand(strSQL, (OdbcConnection)conn);
        }

        /// <summary>
        /// Gets the SQL for any query kind. For a query that is not a SqlQuery, such as a modifier,
        /// it wraps the generated text in a temporary SqlQuery carrying the root query's
        /// parameters, so both kinds go through the same placeholder logic.
        /// </summary>
        private DbCommand SetupCommand(ITableQuery Query, DbConnection conn, Action<DbCommand, string, object> paramAdder)
        {
            var strSQL = GetCommandText(Query);

            var sqlQ = Query as SqlQuery;

            if (sqlQ == null)
            {
                sqlQ = new SqlQuery(GetRelationalConnection(Query), strSQL);
                if (GetRootQuery(Query) is SqlQuery rootSqlQuery)
                {
                    sqlQ.Parameters.AddRange(rootSqlQuery.Parameters);
                }
            }

            return SetupCommand(sqlQ, conn, strSQL, paramAdder);
        }

        /// <summary>
        /// When true, parameters are bound by position with ? placeholders; subclasses return false
        /// to keep named placeholders in the SQL.
        /// </summary>
        protected virtual bool UseQuestionMarkAsParameterPlaceholder => true;

        /// <summary>
        /// Rewrites parameter names in the SQL to provider placeholders, creates the command,
        /// optionally turns it into a stored-procedure call, then binds values. Names absent from
        /// the SQL are skipped entirely. In-clause arrays expand to one placeholder and one
        /// parameter per element, and other multi-value arrays are sent as a one-column table.
        /// </summary>
        private DbCommand SetupCommand(SqlQuery Query, DbConnection conn, string strSQL, Action<DbCommand, string, object> paramAdder)
        {
            // Captures each parameter's name, multi-value kind and current boxed value once, so
            // every later step sees the same values.
            var queryParameters = Query.Parameters.Select(p => new
            {
                p.Name,
                p.MultiValue,
                Value = p.Variable?.BoxedValue
            }).ToList();

            // Longest names first so a short name never matches inside a longer one: with @p and
            // @p10, @p10 is handled first, otherwise replacing @p would leave a stray 10 after the
            // placeholder.
            var queryParamsRegex = queryParameters.OrderByDescending(p => p.Name.Length).ToList();

            var missingParameters = new HashSet<string>();
            var seenParameters = new HashSet<string>();
            var multiValueParameters = new HashSet<string>();
            var replacements = new Dictionary<string, string>();

            queryParamsRegex.ForEach(p =>
                {
                    // This is a plain substring check, so a name that only occurs inside a longer
                    // name still counts as present.
                    if (strSQL.Contains(p.Name))
                    {
                        if (!seenParameters.Contains(p.Name))
                        {
                            // A non-empty in-clause array is expanded. Three values give "?, ?, ?"
                            // in positional mode or "@ids__xl3__0, @ids__xl3__1, @ids__xl3__2" in
                            // named mode. The expansion is recorded in replacements rather than
                            // applied here.
                            if (p.MultiValue == Parameter.MultiValueTypes.InClause
                                && p.Value is Array arrayValue && arrayValue.Length > 0)
                            {

                                var placeholders = UseQuestionMarkAsParameterPlaceholder
                                    ? Enumerable.Repeat("?", arrayValue.Length)
                                    : Enumerable.Range(0, arrayValue.Length)
                                        .Select(i => GetMultiValueParameterName(p.Name, i));

                                replacements.Add(p.Name, placeholders.Join(", "));
                            }
                            else if (UseQuestionMarkAsParameterPlaceholder)
                            {
                                // Scalar parameters in positional mode are replaced immediately,
                                // and every occurrence of the name becomes ?.
                                strSQL = strSQL.Replace(p.Name, "?");
                            }

                            seenParameters.Add(p.Name);
                        }
                    }
                    else if (!seenParameters.Contains(p.Name))
                    {
                        // Names that never appear in the SQL are remembered so no value is bound
                        // for them.
                        missingParameters.Add(p.Name);
                    }
                });

            // The expansions are applied in one regex pass so that a placeholder just inserted is
            // not rewritten by a later replacement.
            if (replacements.Count > 0)
            {
                // Builds an alternation of every escaped parameter name, longest first, for
                // example (@p10|@p), so the regex prefers the longest match at each position.
                var regex = Query.Parameters
                    .Select(p => p.Name)
                    .Distinct()
                    .OrderByDescending(n => n.Length)
                    .Select(Regex.Escape)
                    .Join("|", "(", ")");

                // Names with no entry in replacements are written back unchanged. The one-second
                // limit makes Regex.Replace throw RegexMatchTimeoutException rather than run on.
                strSQL = Regex.Replace(strSQL,
                    regex,
                    m => replacements.TryGetValue(m.Value, out string replacement) ? replacement : m.Value,
                    RegexOptions.None,
                    TimeSpan.FromSeconds(1));
            }

            DbCommand retVal = CreateAndConfigureCommand(GetRelationalConnection(Query), conn, strSQL);

            // For stored-procedure queries, the text is reduced to the procedure name and the
            // command switches to StoredProcedure. For example "exec dbo.GetSales ?" becomes
            // "dbo.GetSales", with the parameters still bound below.
            if (Query.IsStoredProcedure
                && TryGetStoredProcedureName(retVal.CommandText, out string proc))
            {
                retVal.CommandText = proc;
                retVal.CommandType = CommandType.StoredProcedure;
            }

            // A positive query timeout overrides the connection-level timeout already set by
            // CreateAndConfigureCommand.
            if (Query.CommandTimeout > 0)
            {
                retVal.CommandTimeout = Query.CommandTimeout;
            }
            // Values are bound in the order of Query.Parameters, which in positional mode must
            // match the order of the ? marks in the SQL.
            foreach (var param in queryParameters)
            {
                if (missingParameters.Contains(param.Name)) continue;

                // In named mode a name is bound only the first time it is met; positional mode
                // binds every entry because each ? needs its own value.
                if (UseQuestionMarkAsParameterPlaceholder || !multiValueParameters.Contains(param.Name))
                {
                    if (param.MultiValue != Parameter.MultiValueTypes.None && param.Value is Array valueArray)
                    {
                        switch (param.MultiValue)
                        {
                            case Parameter.MultiValueTypes.InClause:
                                if (valueArray.Length == 0)
                                {
                                    // we may hit an error if we try to add what is essentially a "empty" parameter so instead we simply add null for the parameter value
                                    paramAdder(retVal, param.Name, null);
                                }
                                else
                                {
                                    var indexedParameter = 0;
                                    foreach (var value in valueArray)
                                    {
                                        // The indexed names match the placeholders generated by
                                        // GetMultiValueParameterName above.
                                        paramAdder(retVal, GetMultiValueParameterName(param.Name, indexedParameter), value);
                                        indexedParameter++;
                                    }
                                }
                                break;
                            default:
                                {
                                    // Other multi-value kinds become a DataTable with one row per
                                    // element, passed as a single table-valued parameter.
                                    var dataTable = CreateParameterDataTable();
                                    foreach (var value in valueArray)
                                    {
                                        var row = dataTable.NewRow();
                                        row[0] = value;
                                        dataTable.Rows.Add(row);
                                    }
                                    paramAdder(retVal, param.Name, dataTable);
                                    break;
                                }
                        }
                    }
                    else
                    {
                        paramAdder(retVal, param.Name, param.Value);
                    }

                    // Records the name so named mode does not bind it twice.
                    multiValueParameters.Add(param.Name);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds a command that calls the procedure by name and binds each value to its paired
        /// name. Two-dimensional object arrays become table parameters; anything else is bound as
        /// is.
        /// </summary>
        private DbCommand SetupCommand(StoredProcedureInstruction proc, RelationalConnection relconn, DbConnection conn, Action<DbCommand, string, object> paramAdder)
        {
            DbCommand retVal = CreateAndConfigureCommand(relconn, conn, proc.ProcedureName);

            retVal.CommandType = CommandType.StoredProcedure;

            // The connection's timeout applies only when it is positive.
            if (relconn.CommandTimeout.GetValueOrDefault() > 0)
            {
                retVal.CommandTimeout = relconn.CommandTimeout.Value;
            }

            // Zip pairs names and values by position and stops at the shorter list, so extra names
            // or values are ignored.
            foreach (var parameter in proc.ParameterNames.Zip(proc.ParameterValues, (name, val) => new KeyValuePair<string, object>(name, val)))
            {
                // A 2 by 3 zero-based array becomes a table with columns ParameterValue1 to
                // ParameterValue3 and two rows, each cell converted to an invariant-culture
                // string.
                if (parameter.Value is object[,] multiParamValue)
                {
                    var paramDataTable = CreateParameterDataTable(multiParamValue);
                    var columnLBound = multiParamValue.GetLowerBound(1);
                    for (int i = multiParamValue.GetLowerBound(0), iEnd = multiParamValue.GetUpperBound(0); i <= iEnd; i++)
                    {
                        var row = paramDataTable.NewRow();
                        for (int j = 0; j < paramDataTable.Columns.Count; j++)
                        {
                            row[columnLBound + j] = ObjectToString(multiParamValue[i, j], CultureInfo.InvariantCulture);
                        }
                        paramDataTable.Rows.Add(row);
                    }
                    paramAdder(retVal, parameter.Key, paramDataTable);
                }
                else
                {
                    paramAdder(retVal, parameter.Key, parameter.Value);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Turns a cell into text: null stays null, strings pass through, IConvertible values use
        /// the given culture, so 1.5 gives "1.5" under the invariant culture, and anything else
        /// uses ToString.
        /// </summary>
        private static string ObjectToString(object o, CultureInfo culture)
        {
            if (o == null) return null;
            if (o is string s) return s;
            if (o is IConvertible c) return c.ToString(culture);
            return o.ToString();
        }

        /// <summary>
        /// One string column, used for single-dimension multi-value parameters.
        /// </summary>
        protected virtual DataTable CreateParameterDataTable()
        {
            return new DataTable {Columns = {{"ParameterValue", typeof(string)}}};
        }

        /// <summary>
        /// Column count comes from the second dimension's bounds: bounds 0 to 2 give three columns
        /// named ParameterValue1, ParameterValue2 and ParameterValue3.
        /// </summary>
        protected virtual DataTable CreateParameterDataTable(object[,] values)
        {
            int colCount = values.GetUpperBound(1) - values.GetLowerBound(1) + 1;
            var dataTable = new DataTable();
            for (int i = 0; i < colCount; i++)
            {
                dataTable.Columns.Add("ParameterValue"+ (i+1).ToString(CultureInfo.InvariantCulture), typeof(string));
            }
            return dataTable;
        }

        /// <summary>
        /// Splits on whitespace because a null separator array means any whitespace. Empty text
        /// yields false, a single token is taken as the name, and after exec, execute or call the
        /// second token is the name; otherwise the first token is used.
        /// </summary>
        private bool TryGetStoredProcedureName(string sql, out string proc)
        {
            string[] queryParts = sql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (queryParts.Length == 0)
            {
                proc = null;
                return false;
            }

            if (queryParts.Length == 1)
            {
                proc = queryParts[0];
                return true;
            }

            // Check for the Exec/Execute keyword to avoid preparing for a instruction type query e.g. Insert, Update, Delete
            if (queryParts[0].Equals("exec", StringComparison.InvariantCultureIgnoreCase)
                || queryParts[0].Equals("execute", StringComparison.InvariantCultureIgnoreCase)
                || queryParts[0].Equals("call", StringComparison.InvariantCultureIgnoreCase))
            {
                proc = queryParts[1];
            }
            else
            {
                proc = queryParts[0];
            }

            return true;
        }

        // We need to parameterise multi-value parameters using a dummy identifier since we can't call duplicate
        // parameter names using the odbc/olebd approach, if we attempt to do so we'll get an error stating
        // that the variable is already defined.
        // We add a dummy identifier to the end of the param name before returning it so that we don't break logic
        // that expects the actual variable name to be used.
        private static string GetMultiValueParameterName(string name, int index)
        {
            // For example "@ids" with index 2 gives "@ids__xl3__2".
            return name + "__xl3__" + index;
        }

        /// <summary>
        /// Binds a value by name, replacing null with DBNull.Value. Any command that is not an
        /// OleDbCommand is cast to OdbcCommand.
        /// </summary>
        protected virtual void AddParam(DbCommand com, string name, object paramvalue)
        {
            var o = paramvalue ?? DBNull.Value;
            if (com is OleDbCommand command)
            {
                command.Parameters.AddWithValue(name, o);
            }
            else
            {
                ((OdbcCommand)com).Parameters.AddWithValue(name, o);
            }
        }

        /// <summary>
        /// Binds a VarChar parameter holding DBNull regardless of the value passed, so schema-only
        /// runs such as GetColumns can execute without real values.
        /// </summary>
        protected virtual void AddDummyParam(DbCommand com, string name, object paramvalue)
        {
            DbParameter param;

            if (com is OleDbCommand cmd)
            {
                param = cmd.Parameters.Add(name, OleDbType.VarChar);
            }
            else
            {
                param = ((OdbcCommand)com).Parameters.Add(name, OdbcType.VarChar);
            }

            param.Value = DBNull.Value;
        }

        /// <summary>
        /// A SqlQuery supplies its own CommandTextToRun; a QueryModifier gets SQL from the
        /// generator chosen by its root query's connection. Any other query kind throws
        /// NotImplementedException.
        /// </summary>
        public string GetCommandText(ITableQuery Query)
        {
            if (Query is SqlQuery s)
                return s.CommandTextToRun;

            if (Query is QueryModifier)
            {
                return GetSqlGenerator(Query).GenerateSql(Query, null);
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the SQL with parameter values written inline, using the root query's parameters
        /// and enclosed parameters. Queries whose root is not a SqlQuery come back unchanged.
        /// </summary>
        public string GetCommandTextWithoutParameters(ITableQuery Query)
        {
            string strSQL = GetCommandText(Query);
            ITableQuery rootQuery = GetRootQuery(Query);
            if (rootQuery is SqlQuery sqlQuery)
            {
                strSQL = GetSqlGenerator(rootQuery).SubstituteParameters(strSQL, sqlQuery.Parameters, sqlQuery.EnclosedParameters);
            }
            return strSQL;
        }

        /// <summary>
        /// Non-modifier queries are their own root; modifiers delegate to their own root lookup.
        /// </summary>
        internal static ITableQuery GetRootQuery(ITableQuery Query)
        {
            if (!(Query is QueryModifier m))
                return Query;

            return m.GetRootQuery();
        }

        /// <summary>
        /// The dialect follows the root query's connection, so a modifier stacked on a query uses
        /// the underlying source's SQL dialect.
        /// </summary>
        private SqlGenerator GetSqlGenerator(ITableQuery Query)
        {
            ITableQuery rootQuery = GetRootQuery(Query);
            return GetSqlGenerator(GetRelationalConnection(rootQuery));
        }

        /// <summary>
        /// Returns a new generator for each call. Types not listed, including the SQL Server,
        /// Access, Excel and generic ODBC/OLE DB types, get the SQL Server dialect.
        /// </summary>
        public SqlGenerator GetSqlGenerator(RelationalConnection Conn)
        {
            SqlGenerator retVal;
            switch (Conn.Type)
            {
                case RelationalConnectionType.Oracle:
                    retVal = new Oracle.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.HDInsight:
                case RelationalConnectionType.HiveServer2_ODBC:
                    retVal = new Hadoop.Hive.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.MySQL:
                    retVal = new MySql.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.Teradata:
                    retVal = new Teradata.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.Vertica:
                    retVal = new Vertica.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.Ingres:
                    retVal = new Ingres.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.SapHana:
                    retVal = new SapHana.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.SparkSql:
                case RelationalConnectionType.Databricks:
                    retVal = new Spark.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.Snowflake:
                    retVal = new Snowflake.SqlGenerator(_currentCulture);
                    break;
                case RelationalConnectionType.PostgreSQL:
                case RelationalConnectionType.Postgres_OLEDB:
                    retVal = new PostgreSQL.SqlGenerator(_currentCulture);
                    break;
                default:
                    retVal = new SqlServer.SqlGenerator(_currentCulture);
                    break;
            }
            return retVal;
        }

        public List<Dictionary<string, string>> GetTables(ITableQuery Query)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps null and DBNull to null and everything else to its ToString text.
        /// </summary>
        private string GetString(object val)
        {
            if (val == null || val is DBNull)
                return null;
            return val.ToString();
        }

        /// <summary>
        /// The cast throws InvalidCastException for any query that is not a SqlQuery.
        /// </summary>
        public RowsetSchema GetColumns(ITableQuery Query)
        {
            return GetColumns((SqlQuery)Query);
        }

        /// <summary>
        /// Finds the result-set columns without binding real values. It first asks for the schema
        /// only, skipping empty result sets; if that fails or finds nothing it runs the command for
        /// real and reads the schema from that reader. Only when both attempts fail is the last
        /// exception rethrown.
        /// </summary>
        public RowsetSchema GetColumns(SqlQuery Query)
        {
            using (AccessData())
            {
                var conn = GetRelationalConnection(Query);
                using (var dbConn = SetupConnection(conn))
                {
                    Open(conn, dbConn);
                    using (var com = SetupCommand(Query, dbConn, AddDummyParam))
                    using (BeginCommandExecution(com))
                    {
                        DataTable retVal = null;
                        Exception ex = null;
                        try
                        {
                            using (var reader = com.ExecuteReader(CommandBehavior.SchemaOnly))
                            {
                                var moreResults = true;
                                while (moreResults && retVal == null)
                                {
                                    retVal = reader.GetSchemaTable();
                                    // A schema with a single unnamed column marks a statement that
                                    // produced no result set, so the loop moves to the next result
                                    // until one has columns or there are none left.
                                    if (retVal.Rows.Count == 1 && (retVal.Rows[0]["ColumnName"] as string).IsNullOrEmpty())
                                    {
                                        // exec statement that doesn't return any rows - let's keep looking
                                        retVal = null;
                                        moreResults = reader.NextResult();
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // The error is kept rather than thrown so the full execution below
                            // still gets a chance.
                            ex = exc;
                        }

                        if (retVal == null)
                        {
                            try
                            {
                                // A success here discards any error from the schema-only attempt.
                                using (var reader = ExecuteReader(com))
                                {
                                    retVal = reader.GetSchemaTable();
                                }
                            }
                            catch (Exception exc)
                            {
                                ex = exc;
                            }
                        }

                        if (retVal != null)
                        {
                            return RowsetSchema.FromSchemaTable(retVal);
                        }

                        // Reached only when both attempts threw, so ex holds the later failure.
                        throw ex;
                    }
                }
            }
        }

        public RowsetSchema GetParameters(ITableQuery Query)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Always reports no pivot definition.
        /// </summary>
        public bool TryGetPivotDataDefinition(RelationalConnection Conn, out Database Db)
        {
            Db = null;
            return false;
        }

        /// <summary>
        /// Lists catalogs using a copy of the connection with no database selected, in case the
        /// configured database cannot be opened. On any failure it retries with the original
        /// connection, and a failure there propagates.
        /// </summary>
        List<Dictionary<string, string>> IRelationalAccessor.GetDatabases(RelationalConnection Conn)
        {
            using (AccessData())
            {
                var conn = GetCataloglessConnection(Conn);
                try
                {
                    return GetDatabasesImpl(conn);
                }
                catch
                {
                    return GetDatabasesImpl(Conn);
                }
            }
        }

        /// <summary>
        /// Opens the connection, asks GetDatabases for names, and wraps each as a dictionary with a
        /// single CATALOG_NAME key.
        /// </summary>
        private List<Dictionary<string, string>> GetDatabasesImpl(RelationalConnection Conn)
        {
            using (var dbConn = SetupConnection(Conn))
            {
                Open(Conn, dbConn);

                List<string> dbs = GetDatabases(Conn, dbConn);

                // When nothing can be listed, the connection's current database is reported
                // instead, or "(Database)" when that is empty, so the result is never empty.
                if (dbs.Count == 0)
                {
                    dbs.Add((dbConn.Database == "") ? "(Database)" : dbConn.Database);
                }

                List<Dictionary<string, string>> retVal = new List<Dictionary<string, string>>();
                foreach (string s in dbs)
                {
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    d.Add("CATALOG_NAME", s);
                    retVal.Add(d);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Lists catalog names by connection kind. OLE DB uses the Catalogs metadata collection
        /// when the provider advertises it. MySQL and Snowflake over ODBC use "show databases;",
        /// and other ODBC sources try information_schema views. Any other connection kind gives an
        /// empty list.
        /// </summary>
        protected virtual List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            using (AccessData())
            {
                var strDBs = new List<string>();

                if (connection is OleDbConnection oleConn)
                {
                    // maybe the driver supports GetOleDbSchemaTable - so let's find that out first
                    var allSchemas =oleConn.GetSchema();
                    var catalogs = OleDbMetaDataCollectionNames.Catalogs.ToLower();
                    var schemaSuported = false;
                    // Scans the collection names from GetSchema() for the catalogs collection,
                    // comparing in lower case.
                    foreach (DataRow dataRow in allSchemas.Rows)
                    {
                        if (dataRow[0].ToString().ToLower() == catalogs)
                        {
                            schemaSuported = true;
                            break;
                        }
                    }

                    if (schemaSuported)
                    {
                        DataTable dt = null;
                        if (connection is OleDbConnection )
                        {
                            dt = ((OleDbConnection)connection).GetSchema(catalogs);
                        }
                        else if (connection is OdbcConnection)
                        {
                            dt = ((OdbcConnection)connection).GetSchema(catalogs);
                        }
                        if (dt != null)
                        {
                            foreach (DataRow r in dt.Rows)
                            {
                                strDBs.Add(r[0].ToString());
                            }
                        }
                    }

                }
                else if (connection is OdbcConnection)
                {
                    switch (conn.Type)
                    {
                        case RelationalConnectionType.MySQL:
                        case RelationalConnectionType.Snowflake:
                            // The name is read from column 1 for Snowflake and column 0 for MySQL.
                            int ordinal = conn.Type == RelationalConnectionType.Snowflake ? 1 : 0;
                            using (var com = connection.CreateCommand())
                            {
                                com.CommandText = "show databases;";
                                using (var reader = ExecuteReader(com))
                                {
                                    while (reader.Read())
                                    {
                                        strDBs.Add(reader[ordinal].ToString());
                                    }
                                }
                            }
                            break;
                        default:
                            // Tries information_schema.databases first and only falls back to
                            // information_schema.catalogs if that query fails.
                            if (!TryAddDatabasesFromInformationSchema(strDBs, "databases"))
                            {
                                TryAddDatabasesFromInformationSchema(strDBs, "catalogs");
                            }
                            break;
                    }
                }

                return strDBs;
            }
            // Reads the first column of every row into strDBs. Any error is logged as a warning
            // and reported as false so the caller can try the next view.
            bool TryAddDatabasesFromInformationSchema(List<string> strDBs, string viewName)
            {
                try
                {
                    using (var com = CreateAndConfigureCommand(conn, connection, "select * from information_schema." + viewName))
                    using (BeginCommandExecution(com))
                    using (var reader = ExecuteReader(com))
                    {
                        while (reader.Read())
                        {
                            strDBs.Add(reader[0].ToString());
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Error in GetDatabases");
                    return false;
                }
            }
        }

        /// <summary>
        /// Only SQL queries are offered for any connection.
        /// </summary>
        public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
        {
            return QueryTypes.Sql;
        }

        /// <summary>
        /// Connections are opened and disposed per call, so closing and cache clearing do nothing
        /// here.
        /// </summary>
        public void CloseConnections()
        {

        }

        public void CloseConnection(RelationalConnection Conn)
        {
        }

        public void ClearCache()
        {
        }

#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Stored queries are not supported by this accessor and throw NotImplementedException.
        /// </summary>
        public List<Dictionary<string, string>> GetStoredQueries(RelationalConnection conn)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource query)
        {
            throw new NotImplementedException();
        }

        public List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource query)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No security token resource in the base accessor.
        /// </summary>
        public virtual string GetSecurityTokenResource(RelationalConnection Conn)
        {
            return null;
        }

        /// <summary>
        /// Table updates are not supported here and throw NotImplementedException.
        /// </summary>
        public bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
#pragma warning restore IDE0060 // Remove unused parameter
        {
            throw new NotImplementedException();
        }

        public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
        {
            // Reports no pushdown support for any query.
            return PushDownOperations.Types.None;
        }

        /// <summary>
        /// Opens a throwaway connection and returns its schema collections list; the DataTable
        /// stays usable after the connection is disposed.
        /// </summary>
        public DataTable GetSchema(RelationalConnection Conn)
        {
            using (var conn = SetupConnection(Conn))
            {
                Open(Conn, conn);
                return conn.GetSchema();
            }
        }

        /// <summary>
        /// Returns the named schema collection from a fresh connection that is disposed after the
        /// call.
        /// </summary>
        public DataTable GetSchema(RelationalConnection Conn, string schema)
        {
            using (var conn = SetupConnection(Conn))
            {
                Open(Conn, conn);
                return conn.GetSchema(schema);
            }
        }

        /// <summary>
        /// Same as the named overload, passing restrictions straight to the provider's GetSchema.
        /// </summary>
        public DataTable GetSchema(RelationalConnection Conn, string schema, params string[] restrictions)
        {
            using (var conn = SetupConnection(Conn))
            {
                Open(Conn, conn);
                return conn.GetSchema(schema, restrictions);
            }
        }
    }
}
