/*
 * Turns a registered relational database into a local cube file and serves it through the ADOMD
 * accessor. Lookups, file cleanup and the events the host handles are delegated to a CubeBuilder;
 * its CreateCubeRequired event runs the create and process XMLA on a fresh connection to the file,
 * then hands that connection back. Open swaps the server for the cube file path. Some 64-bit
 * builds go through a loopback shim process instead. A subclass adds a hash of variable values to
 * the connection key and reports SQL query parameters as variables.
 */
using System;
using System.IO;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using Serilog;
using TalmeVio.Logging;
using System.Runtime.InteropServices;
using TalmeVio.Data.Relational;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Collections.Concurrent;
using TalmeVio.Collections;
using System.Net;
using Newtonsoft.Json;
using System.Text;

namespace TalmeVio.Data.XmlaDataAccessors
{
    // The class, not the namespace TalmeVio.Data.CubeBuilder (005) that this namespace sees first.
    using CubeBuilder = TalmeVio.Data.AnalysisServices.CubeBuilder;

    /// <summary>
    /// Handles connections whose cube is built on demand; the CubeBuilder in _builder is created
    /// once per accessor and owns registration, lookup and file deletion.
    /// </summary>
    public class CubeBuilderDataAccessor : AdomdDataAccessor, ICubeBuilderDataAccessor, IDataAccessor, IRawDataAccessor
    {
        protected CubeBuilder _builder;
        private string _verStr;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName
            );

        /// <summary>
        /// Every value goes to the base, but only a CubeBuilderSettings instance is also pushed
        /// into the builder; other types leave the builder's settings as they were.
        /// </summary>
        public override object Settings
        {
            get
            {
                return base.Settings;
            }
            set
            {
                base.Settings = value;
                if (value is CubeBuilderSettings settings)
                {
                    _builder.Settings = settings;
                }
            }
        }

        /// <summary>
        /// CreateCubeBuilder is virtual and called here, so an override runs before a derived
        /// constructor body and may only use state set by base constructors, such as CurrentCulture
        /// and _logger.
        /// </summary>
        public CubeBuilderDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
            _builder = CreateCubeBuilder();

            _builder.CreateCubeRequired += _builder_CreateCubeRequired;
        }
        protected virtual CubeBuilder CreateCubeBuilder()
        {
            return new CubeBuilder(CurrentCulture, _logger);
        }

        /// <summary>
        /// Open overwrites Conn.Server with the cube file path, so the server part of the key is
        /// replaced by the XL3_DB_GUID property, matched case-insensitively. The key then follows
        /// the registered database, not the path the connection happens to hold.
        /// </summary>
        protected override string GetConnectionKey(Connection Conn)
        {
            return base.GetConnectionKey(Conn).Replace(Conn.Server.Value, Conn.Properties["XL3_DB_GUID"], StringComparison.OrdinalIgnoreCase);
        }

        // For some reason we can't use the 32 bit excelserverlocal.exe with more than one connection
        protected override bool SupportsConnectionSessions => false;

        protected override bool SendActivityId(Connection conn)
        {
            return true;
        }

        /// <summary>
        /// Base disposal runs first and files are deleted afterwards.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _builder.TryDeleteFiles();
        }

        /// <summary>
        /// Only the files tied to this session are deleted, after the base has closed the session.
        /// </summary>
        public override void CloseSession(string SessionID)
        {
            base.CloseSession(SessionID);
            _builder.TryDeleteFiles(SessionID);
        }

        /// <summary>
        /// All connections are closed before every cube file is deleted, and the base cache is
        /// cleared last.
        /// </summary>
        public override void ClearCache()
        {
            CloseConnections(true);
            _builder.TryDeleteAllFiles();
            base.ClearCache();
        }

        /// <summary>
        /// A connection with no registered database is still closed and its base cache cleared;
        /// only the file deletion is skipped.
        /// </summary>
        public override void ClearCache(Connection Conn)
        {
            CloseConnection(Conn, true);
            CubeBuilder.DatabaseInfo dbinfo = _builder.GetDatabaseInfo(Conn);
            if (dbinfo != null)
            {
                _builder.TryDeleteFiles(dbinfo);
            }
            base.ClearCache(Conn);
        }

        /// <summary>
        /// Registration lives only in the builder; the base accessor is not told about the
        /// database.
        /// </summary>
        public override void RegisterDatabase(Database Db, string SessionID)
        {
            _builder.RegisterDatabase(Db, SessionID);
        }
        public override void UnregisterDatabase(Database Db, string SessionID)
        {
            _builder.UnregisterDatabase(Db, SessionID);
        }

        public override bool TryGetDatabase(Connection Conn, out Database Db)
        {
            return _builder.TryGetDatabase(Conn, out Db);
        }

        /// <summary>
        /// Override to convert from XL3 database ID to cube builder ID
        /// </summary>
        /// <param name="Conn">Connection</param>
        /// <param name="Restrictions">Restrictions</param>
        public override void FixRestrictions(Connection Conn, object[] Restrictions)
        {
            CubeBuilder.DatabaseInfo dbinfo = _builder.GetDatabaseInfo(Conn);
            Restrictions[0] = dbinfo.DatabaseName;
            if (Restrictions.Length > 2)
            {
                Restrictions[2] = dbinfo.CubeName;
            }
        }

        /// <summary>
        /// The provider version is read once and cached for the accessor's lifetime, so every
        /// connection reports the same string whatever Conn holds.
        /// </summary>
        public override string GetServerVersionString(Connection Conn)
        {
            if (_verStr == null)
            {
                _verStr = _factory.GetProviderVersion().ToString();
            }
            return _verStr;
        }

        /// <summary>
        /// newSession is ignored and always passed as false, in line with
        /// SupportsConnectionSessions being false.
        /// </summary>
        protected internal override DataAccessorBase.LessSpecificConnection GetLessSpecificConnection(Connection conn, bool clearDatabase, bool clearCube, bool newSession)
        {
            return new LessSpecificConnection(this, conn, clearDatabase, clearCube, false);
        }

        /// <summary>
        /// This event and the others below only forward subscriptions to _builder, so handlers are
        /// attached to the builder made in the constructor.
        /// </summary>
        public event EventHandler<EventArgs<Tuple<object, RowsetReaderHandler>>> ExecuteQueryReaderRequired
        {
            add
            {
                _builder.ExecuteQueryReaderRequired += value;
            }
            remove
            {
                _builder.ExecuteQueryReaderRequired -= value;
            }
        }
        public event EventHandler<EventArgsWithReturnValue<object, RowsetSchema>> GetQuerySchema
        {
            add
            {
                _builder.GetQuerySchema += value;
            }
            remove
            {
                _builder.GetQuerySchema -= value;
            }
        }

        public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryConnectionString
        {
            add
            {
                _builder.GetQueryConnectionString += value;
            }
            remove
            {
                _builder.GetQueryConnectionString -= value;
            }
        }

        public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryOleDbOrOdbcConnectionString
        {
            add
            {
                _builder.GetQueryOleDbOrOdbcConnectionString += value;
            }
            remove
            {
                _builder.GetQueryOleDbOrOdbcConnectionString -= value;
            }
        }

        public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryManagedProviderType
        {
            add
            {
                _builder.GetQueryManagedProviderType += value;
            }
            remove
            {
                _builder.GetQueryManagedProviderType -= value;
            }
        }

        public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryCommandText
        {
            add
            {
                _builder.GetQueryCommandText += value;
            }
            remove
            {
                _builder.GetQueryCommandText -= value;
            }
        }

        /// <summary>
        /// An unregistered connection fails here. Conn is then pointed at the cube file, its
        /// database and cube are set to the built names, and the Catalog and Cube properties are
        /// removed so they cannot override those values.
        /// </summary>
        protected override void Open(Connection conn, IXmlaConnection xmlaConn)
        {
            CubeBuilder.DatabaseInfo dbinfo = _builder.GetDatabaseInfo(conn);
            if (dbinfo == null)
            {
                throw new Exception("Could not find registered Database");
            }

            bool fileExisted = false;
            // With no path yet, CreateCubeFile is called and the flag is set, which skips the
            // explicit open at the end.
            if (dbinfo.Path == null)
            {
                fileExisted = true;
                _builder.CreateCubeFile(conn, xmlaConn, dbinfo);
            }
            conn.Server = new StringVariable(dbinfo.Path);
            conn.Database = new StringVariable(dbinfo.DatabaseName);
            conn.Cube = new StringVariable(dbinfo.CubeName);
            conn.Properties.Remove("Catalog");
            conn.Properties.Remove("Cube");

            // When the path was already known, the connection string is rebuilt from the rewritten
            // Conn before opening.
            if (!fileExisted)
            {
                xmlaConn.ConnectionString = GetAdomdConnectionString(conn);
                xmlaConn.Open();
            }
        }

        /// <summary>
        /// A static switch that affects every accessor: it makes BuildLocalCube point the provider
        /// at the bundled oledb folder and, in a 64-bit process, hand the build to the shim.
        /// </summary>
        public static bool ForceOledbFolder { get; set; } = false;

        /// <summary>
        /// Builds the assembly-qualified name of the provider's LocalExcelVar type for the given
        /// provider version.
        /// </summary>
        private static string GetLocalExcelTypeName(Version version)
        {
            return "Microsoft.AnalysisServices.AdomdClient.LocalExcelVar, Microsoft.AnalysisServices.AdomdClient, Version=" + version + ", Culture=neutral, PublicKeyToken=89845dcd8080cc91";
        }

        /// <summary>
        /// Shared across all instances and keyed by provider version; each value is the resolved
        /// msmdlocal path, or an exception message if the check failed.
        /// </summary>
        private static readonly ConcurrentDictionary<Version, string> _factoryMsmdLocalPaths = new ConcurrentDictionary<Version, string>();

        /// <summary>
        /// Runs at most once per provider version. It reads the private static MSMDLOCAL_PATH and
        /// replaces it with binFolder\oledb64 or oledb32\140\msmdlocal.dll only when the current
        /// path is set but missing and the bundled file exists. Any failure is logged, and the
        /// message is stored so later calls for that version do not retry.
        /// </summary>
        private void CheckMsmdLocalPath(Version version, string binFolder)
        {
            _factoryMsmdLocalPaths.GetOrAdd(version, (v) =>
            {
                try
                {
                    var typ = Type.GetType(GetLocalExcelTypeName(v));
                    var field = typ.GetField("MSMDLOCAL_PATH", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    var path = (string)field.GetValue(null);
                    var folder = ApplicationInfo.Is64Bit ? "oledb64" : "oledb32";
                    var binPath = binFolder + "\\" + folder + "\\140\\msmdlocal.dll";
                    // If the target path doesn't exist but our custom path does, set it
                    if (path != null && !File.Exists(path) && File.Exists(binPath))
                    {
                        _logger.Information("Set MsmdLocalPath for {version} to {binPath}.", v, binPath);
                        field.SetValue(null, binPath);
                        return binPath;
                    }
                    return path;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in CheckMsmdLocalPath for version {version}", v);
                    return ex.Message;
                }
            });
        }

        /// <summary>
        /// Leaves c open in every path that completes, unless fromShim is true, in which case it
        /// closes c after processing.
        /// </summary>
        public void BuildLocalCube(string binFolder, IXmlaConnection c, string createxmla, string processxmla, bool fromShim = false)
        {
            // With ForceOledbFolder set, a 64-bit caller that is not the shim sends the build to
            // the shim first. It then sets MSMDLOCAL_PATH to the bundled DLL and only opens c. A
            // 32-bit caller or the shim sets the path and falls through to run the XMLA itself.
            if (ForceOledbFolder)
            {
                if (ApplicationInfo.Is64Bit && !fromShim)
                {
                    UseCubeShim(binFolder, c, createxmla, processxmla);
                }

                var typ = Type.GetType(GetLocalExcelTypeName(_factory.GetProviderVersion()));
                var field = typ.GetField("MSMDLOCAL_PATH", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var folder = ApplicationInfo.Is64Bit ? "oledb64" : "oledb32";
                field.SetValue(null, binFolder + "\\" + folder + "\\140\\msmdlocal.dll");

                if (ApplicationInfo.Is64Bit && !fromShim)
                {
                    c.Open();
                    return;
                }
            }

            // Without ForceOledbFolder the path is changed only if the provider's own DLL is
            // missing.
            CheckMsmdLocalPath(_factory.GetProviderVersion(), binFolder);

            c.Open();
            // Create must run before process, since processing works on the cube the create
            // command defines; each step is logged with a timer.
            using (var tCreate = _logger.InformationTimer("Running CubeBuild CreateXmla"))
            using (var cmdCreate = c.CreateCommand())
            {
                // Build the cube
                cmdCreate.CommandText = createxmla;
                cmdCreate.ExecuteNonQuery();
            }
            using (var tProcess = _logger.InformationTimer("Running CubeBuild ProcessXmla"))
            using (var cmdProcess = c.CreateCommand())
            {
                // Process the cube
                cmdProcess.CommandText = processxmla;
                cmdProcess.ExecuteNonQuery();
            }
            // Close it again
            if (fromShim)
            {
                c.Close();
            }
        }

        /// <summary>
        /// Writes the connection string and both XMLA scripts as text files next to the Data Source
        /// file. It sends their paths as JSON to a listener on loopback port 1338, then reads a
        /// single reply. A non-empty errText in the reply becomes an exception.
        /// </summary>
        private static void UseCubeShim(string binFolder, IXmlaConnection c, string createxmla, string processxmla)
        {
            var olapDirectory = Path.GetDirectoryName(new XmlaConnectionStringBuilder(c.ConnectionString)["Data Source"].ToString());
            var tempFilePath = olapDirectory + "\\conn.txt";
            var tempFilePath2 = olapDirectory + "\\createxmla.txt";
            var tempFilePath3 = olapDirectory + "\\processxmla.txt";
            try
            {
                File.WriteAllText(tempFilePath, c.ConnectionString);
                File.WriteAllText(tempFilePath2, createxmla);
                File.WriteAllText(tempFilePath3, processxmla);
                TcpClient client = new TcpClient();
                client.Connect(IPAddress.Loopback, 1338);

                // The request is sent as UTF-8 JSON, and the reply is decoded as ASCII from at
                // most one ReceiveBufferSize read.
                using (var stream = client.GetStream())
                {
                    var txt = JsonConvert.SerializeObject(new { olapDirectory = olapDirectory, connFilePath = tempFilePath, createXmlaFilePath = tempFilePath2, processXmlaFilePath = tempFilePath3 });
                    var request = Encoding.UTF8.GetBytes(txt);
                    stream.Write(request, 0, request.Length);
                    stream.Flush();
                    byte[] responseBuf = new byte[client.ReceiveBufferSize];
                    int bytesRead = stream.Read(responseBuf, 0, client.ReceiveBufferSize);
                    var retVal = JsonConvert.DeserializeObject<dynamic>(Encoding.ASCII.GetString(responseBuf, 0, bytesRead));
                    var errText = (string)retVal.errText;
                    if (!string.IsNullOrEmpty(errText))
                    {
                        throw new Exception((string)retVal.errText);
                    }
                }
            }
            finally
            {
                // The three files are removed whether the exchange succeeded, failed to connect or
                // returned an error.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
                if (File.Exists(tempFilePath2))
                {
                    File.Delete(tempFilePath2);
                }
                if (File.Exists(tempFilePath3))
                {
                    File.Delete(tempFilePath3);
                }
            }
        }

        /// <summary>
        /// Copies the requesting connection and points it at the new file path, clearing database,
        /// cube, Catalog and Cube, because no database exists in the file until the create XMLA
        /// runs.
        /// </summary>
        private void _builder_CreateCubeRequired(object sender, CubeBuilder.CreateCubeEventArgs e)
        {
            var newConn = new Connection();
            newConn.CopyFrom(e.Connection);
            newConn.Server = new StringVariable(e.Path);
            newConn.Database = new StringVariable((string)null);
            newConn.Cube = new StringVariable((string)null);
            newConn.Properties.Remove("Catalog");
            newConn.Properties.Remove("Cube");

            var xmlaConn = _factory.CreateConnection(GetAdomdConnectionString(newConn));
            // The build runs inside AccessData(), with the bin directory from
            // AnalysisServicesAzureSettings.
            using (AccessData())
            {
                // Build the cube
                BuildLocalCube(AnalysisServicesAzureSettings.BinDirectory, xmlaConn, e.CreateCommand, e.ProcessCommand);
            }
            // Inform the CubeBuilder
            e.XmlaConnection.SetUnderlyingConnection(xmlaConn);
        }
    }

    /// <summary>
    /// Makes the builder a CubeBuilderWithParameters and makes connection keys depend on variable
    /// values, so different values get separate keys.
    /// </summary>
    public class CubeBuilderWithParametersDataAccessor : CubeBuilderDataAccessor
    {
        public CubeBuilderWithParametersDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
        }
        protected override CubeBuilder CreateCubeBuilder()
        {
            return new CubeBuilderWithParameters(CurrentCulture, _logger);
        }
        /// <summary>
        /// Override to add in a hash of the variable names and values
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        protected override string GetConnectionKey(Connection Conn)
        {
            // For example, a base key K and a variables hash of 42 give "K:42", written with
            // invariant culture so the digits never depend on the current culture.
            return base.GetConnectionKey(Conn) + ":" + GetVariablesHashKey(Conn).ToString(CultureInfo.InvariantCulture);
        }
        private int GetVariablesHashKey(Connection conn)
        {
            return HashCodeExtensions.GetHashCode(GetVariableHashCodes(conn), 17, 31);
        }
        /// <summary>
        /// Yields two numbers for each variable: the name hash and then the value hash. Both the
        /// names and their order in conn.Variables feed the combined hash.
        /// </summary>
        private IEnumerable<int> GetVariableHashCodes(Connection conn)
        {
            foreach (Variable var in conn.Variables)
            {
                string varName = var.Name;
                object varVal = var.Value?.BoxedValue;
                int valHash = GetValueHashKey(varVal);
                // string.GetHashCode is randomized per process on .NET Core, so these keys are
                // only stable within one process.
                yield return varName.GetHashCode();
                yield return valHash;
            }
        }
        /// <summary>
        /// A missing variable value and a null boxed value both hash to 0. Arrays are combined
        /// through the same helper so their contents count rather than the array reference, and any
        /// other value uses its own GetHashCode.
        /// </summary>
        private int GetValueHashKey(object val)
        {
            if (val == null)
            {
                return 0;
            }
            // Otherwise, does it have any sort of hash code
            if (val is Array arr)
            {
                return HashCodeExtensions.GetHashCode(arr, 17, 31);
            }
            else
            {
                return val.GetHashCode();
            }
        }
        /// <summary>
        /// Extract variable data from a sql query, falling back to the base when the data is not a sql query
        /// </summary>
        /// <param name="Conn">Connection</param>
        /// <returns>Data</returns>
        public override List<Dictionary<string,string>> GetVariables(Connection Conn)
        {
            CubeBuilder.DatabaseInfo dbinfo = _builder.GetDatabaseInfo(Conn);
            if (dbinfo == null)
            {
                throw new Exception("Could not find registered Database");
            }
            if (dbinfo.Database.DataSource is SqlQuery sqlQuery)
            {
                List<Dictionary<string, string>> sqlResults = new List<Dictionary<string, string>>();
                foreach (Parameter param in sqlQuery.Parameters)
                {
                    Dictionary<string, string> sqlRow = CreateMetadataDictionary();
                    sqlRow["VARIABLE_NAME"] = param.Name;
	                // ORDER is the row's zero-based position; for two parameters the rows get "0"
	                // and "1".
	                sqlRow["ORDER"] = sqlResults.Count.ToString(CultureInfo.InvariantCulture);
	                // Every parameter is reported as mandatory, and as multiline whenever it
	                // allows any kind of multiple values.
	                sqlRow["MANDATORY"] = AccessorBase.BoolToSchemaString(true);
	                sqlRow["MULTILINE"] = AccessorBase.BoolToSchemaString(param.MultiValue != Parameter.MultiValueTypes.None);
	                sqlRow["HIERARCHY_UNIQUE_NAME"] = null;
	                // DATA_TYPE, DEFAULT_DYNAMIC and DEFAULT_OPERATOR are fixed at 0 for every SQL
	                // parameter.
	                sqlRow["DATA_TYPE"] = "0";
	                sqlRow["VALUE_SELCTIONTYPE"] = ((int)param.ValueSelectionType).ToString(CultureInfo.InvariantCulture);
	                sqlRow["VALUE_QUERY"] = param.ValueQuery;
	                sqlRow["CAPTION"] = param.Caption;
	                sqlRow["RELATED_VARIABLE"] = param.RelatedVariable;
                    sqlRow["DEPENDSON_VARIABLE"] = param.DependsOnVariable;
	                sqlRow["DEFAULT_DYNAMIC"] = "0";
	                sqlRow["DEFAULT_OPERATOR"] = 0.ToString(CultureInfo.InvariantCulture);
                    sqlResults.Add(sqlRow);
                }
                return sqlResults;
            }
            else
            {
                return base.GetVariables(Conn);
            }
        }
    }
}
