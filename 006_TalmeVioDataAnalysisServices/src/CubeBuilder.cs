/*
 * Builds a local cube file for a pivot definition in one of two ways. Either it streams the source
 * rows into a tab-delimited text file with a schema.ini beside it, or it lets the server query a
 * relational source directly. It then generates XMLA Create and Process commands and hands them to
 * CreateCubeRequired subscribers to run. CubeBuilder tracks registered databases and their
 * temporary files per session, and can share one built cube through a static cache, giving each
 * caller a private copy. CsvWriter receives rows through RowsetReaderHandler callbacks and adds
 * derived calculation columns as it goes; XmlaGenerator turns the resulting schema and cube
 * definition into XML. Row data, schemas, connection strings and query text all come from host
 * event handlers, and Settings must be assigned before any build.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Logging;
using TalmeVio.Resources;

namespace TalmeVio.Data.AnalysisServices
{
	public class CubeBuilder
	{
		/// <summary>
		/// Pairs a pivot database definition with the outputs of one build: the cube file path and
		/// the sanitised database and cube names produced by XmlaGenerator. Path stays null until a
		/// build succeeds, and TryDeleteFiles sets it back to null after trying to delete the file.
		/// </summary>
		public class DatabaseInfo
		{
			public Database Database { get; private set; }
			public string Path { get; set; }
			public string DatabaseName { get; set; }
			public string CubeName { get; set; }

			public DatabaseInfo(Database db)
			{
				Database = db;
			}
		}

		/// <summary>
		/// Process-wide cache shared by every CubeBuilder instance and keyed by Database.CacheKey.
		/// Its entries hold only a path and names (Database is null), and every read or write
		/// happens under a lock on this dictionary.
		/// </summary>
		private static Dictionary<string /*CacheKey*/, DatabaseInfo> _cubeCache = new Dictionary<string, DatabaseInfo>();
		/// <summary>
		/// Maps each requested text driver to the driver actually used after the registration
		/// check, so the check runs at most once per requested driver per process. It is static and
		/// read without a lock, hence the ConcurrentDictionary.
		/// </summary>
		private static ConcurrentDictionary<TextDrivers, TextDrivers> _usableTextDrivers = new ConcurrentDictionary<TextDrivers, TextDrivers>();
		private CultureInfo _currentCulture;
		protected ITalmeVioLogger _logger;
		private CubeBuilderSettings _settings;
		/// <summary>
		/// The outer key is the session ID and the inner key is a database GUID string.
		/// RegisterDatabase keys by Database.Guid, while lookups by Connection use its XL3_DB_GUID
		/// property, so both must produce the same text for a lookup to hit.
		/// </summary>
		private Dictionary<string, Dictionary<string /* DataBase GUID or Connection ID */, DatabaseInfo>> _pivotDatabases;
		/// <summary>
		/// Minimum declared width for text columns: schema maxLength and DataSize never go below
		/// it, and CsvWriter only widens a column when a value is longer than both this and the
		/// column's current size.
		/// </summary>
		private const int StringColumnDefaultSize = 255;

		public CubeBuilder(CultureInfo currentCulture, ITalmeVioLogger logger)
		{
			_currentCulture = currentCulture;
			_logger = logger;
			_pivotDatabases = new Dictionary<string, Dictionary<string, DatabaseInfo>>();
			_logger.Debug("CubeBuilder created with culture {currentCultureName}", currentCulture?.Name);
		}

		public CubeBuilderSettings Settings
		{
			get => _settings;
			set
			{
				// Assigning Settings deletes every file tracked for every session plus everything
				// under the new Settings.Path. Reassigning it while cubes are open therefore
				// removes their files.
				_settings = value;
				TryDeleteAllFiles();
			}
		}

		/// <summary>
		/// need make sure this is called when pivot table is destroyed
		/// </summary>
		public void TryDeleteFiles(string SessionID)
		{
			// Unknown session IDs are ignored. Entries stay registered with Path cleared, so
			// GetDatabaseInfo still finds them afterwards.
			if (_pivotDatabases.TryGetValue(SessionID, out var pivots))
			{
				foreach (var dbi in pivots.Values)
				{
					TryDeleteFiles(dbi);
				}
			}
		}

		public virtual void TryDeleteFiles(DatabaseInfo dbi)
		{
			if (dbi.Path != null)
			{
				// A failed delete (file locked or already gone) is swallowed. Path is still
				// cleared, so later calls will not try that file again.
				try { File.Delete(dbi.Path); }
				catch { }
				dbi.Path = null;
			}
		}

		public void TryDeleteFiles()
		{
			if (Settings == null) return;
			// Removes every file and subfolder under Settings.Path, including the per-build
			// folders created by BuildCubeFile and BuildAndCacheCubeFile. SharedCachePath is not
			// swept here.
			TryDeleteDirectoryFiles(Settings.Path);
		}

		private void TryDeleteDirectoryFiles(string dirpath)
		{
			if (Directory.Exists(dirpath))
			{
				// Files go first, then subfolders recursively; each failure is skipped so one
				// locked item does not stop the rest.
				foreach (string filepath in Directory.GetFiles(dirpath))
				{
					try { File.Delete(filepath); }
					catch { }
				}
				foreach (string subdirpath in Directory.GetDirectories(dirpath))
				{
					try { Directory.Delete(subdirpath, true); }
					catch { }
				}
			}
		}

		public void TryDeleteAllFiles()
		{
			// Tracked per-session files are handled first, then the working-directory sweep, which
			// also catches folders that were never registered.
			foreach (var dbi in _pivotDatabases.Values.SelectMany(pair => pair.Values))
			{
				TryDeleteFiles(dbi);
			}
			TryDeleteFiles();
		}

		/// <summary>
		/// Returns null when the session is unknown or when no database with the connection's GUID
		/// was registered for that session.
		/// </summary>
		public virtual DatabaseInfo GetDatabaseInfo(Connection Conn)
		{
			if (!_pivotDatabases.TryGetValue(Conn.SessionID, out var pivots))
			{
				return null;
			}
			pivots.TryGetValue(GetDbKey(Conn), out DatabaseInfo dbi);
			return dbi;
		}

		public void RegisterDatabase(Database Db, string SessionID)
		{
			if (!_pivotDatabases.TryGetValue(SessionID, out var pivots))
			{
				pivots = new Dictionary<string, DatabaseInfo>();
				_pivotDatabases.Add(SessionID, pivots);
			}
			// Registering the same GUID again replaces the entry with a fresh DatabaseInfo whose
			// Path is null, without deleting the file the old entry pointed to.
			pivots[GetDbKey(Db)] = new DatabaseInfo(Db);
		}

		public void UnregisterDatabase(Database Db, string SessionID)
		{
			if (!_pivotDatabases.TryGetValue(SessionID, out var pivots))
			{
				return;
			}
			string key = GetDbKey(Db);
			// Only the registry entry is removed; the cube file it referenced is left on disk.
			pivots.Remove(key);
		}

		public bool TryGetDatabase(Connection Conn, out Database Db)
		{
			Db = GetDatabaseInfo(Conn)?.Database;
			return Db != null;
		}

		private string GetDbKey(Database db)
		{
			return db.Guid.ToString();
		}

		private string GetDbKey(Connection conn)
		{
			// Must yield the same string as Database.Guid.ToString() for the database registered
			// under this connection, otherwise GetDatabaseInfo returns null.
			return conn.Properties["XL3_DB_GUID"];
		}

		#region Event Handlers

		/// <summary>
		/// Describes a level whose members come from a generated column. KeyField is the column
		/// bound as the attribute key and NameField, when set, is the column bound as the member
		/// name. For example, a month-name calculation with a sort value gets KeyField = numeric
		/// sort column and NameField = text column. A calculation without a sort value gets
		/// KeyField = text column and NameField = null.
		/// </summary>
		private class LevelInfo
		{
			public RowsetColumn KeyField { get; set; }
			public RowsetColumn NameField { get; set; }
		}
		/// <summary>
		/// Arguments for creating the cube - done to allow the XMLA to be intercepted at this point - e.g. for testing / debugging purposes
		/// </summary>
		public class CreateCubeEventArgs : EventArgs
		{
			public string Path { get; private set; }
			public string CreateCommand { get; private set; }
			public string ProcessCommand { get; private set; }
			public Connection Connection { get; private set; }
			public IXmlaConnection XmlaConnection { get; private set; }

			public CreateCubeEventArgs(string path, string create, string process, Connection conn, IXmlaConnection xmlaConn)
			{
				Path = path;
				CreateCommand = create;
				ProcessCommand = process;
				Connection = conn;
				XmlaConnection = xmlaConn;
			}
		}

		public event EventHandler<EventArgs<Tuple<object, RowsetReaderHandler>>> ExecuteQueryReaderRequired;
		internal void OnExecuteQueryReaderRequired(object sender, EventArgs<Tuple<object, RowsetReaderHandler>> e)
		{
			// The handler must run the query in Item1 synchronously through the
			// RowsetReaderHandler in Item2, because CreateCsv reads the writer's Schema as soon as
			// this call returns. The event is invoked without a null check.
			ExecuteQueryReaderRequired(sender, e);
		}

		public void CreateCubeFile(Connection Conn, IXmlaConnection XmlaConn, DatabaseInfo info)
		{
			// The shared cache is used only when both the settings and the database allow it.
			// Either path fills info.Path, DatabaseName and CubeName on success.
			if (Settings.UseCache && info.Database.UseCache)
			{
				BuildAndCacheCubeFile(Conn, XmlaConn, info);
			}
			else
			{
				BuildCubeFile(Conn, XmlaConn, info, Settings.Path);
			}
		}

		bool CacheOkay(DatabaseInfo info)
		{
			lock (_cubeCache)
			{
				// A cached entry is usable while its file's creation time plus CacheDuration
				// minutes is still in the future. For example, a file created at 10:00 with
				// CacheDuration 30 is reused until 10:30. Monitor locks are reentrant, so calling
				// this from inside the lock below does not deadlock.
				return _cubeCache.TryGetValue(info.Database.CacheKey, out var dbinfo)
					&& File.GetCreationTime(dbinfo.Path).AddMinutes(info.Database.CacheDuration) > DateTime.Now;
			}
		}
		private void BuildAndCacheCubeFile(Connection Conn, IXmlaConnection XmlaConn, DatabaseInfo info)
		{
			// Double-checked test: the outer check avoids holding the lock on a cache hit, and the
			// inner check stops two threads that both missed from building the same cube twice.
			if (!CacheOkay(info))
			{
				lock (_cubeCache)
				{
					if (!CacheOkay(info))
					{
						// The previous entry is captured before being overwritten so its file can
						// be deleted once the replacement is in place.
						_cubeCache.TryGetValue(info.Database.CacheKey, out var existingDbInfo);
						// Builds into SharedCachePath so the file survives sweeps of
						// Settings.Path. If the build throws, the old cache entry stays as it was.
						BuildCubeFile(Conn, XmlaConn, info, Settings.SharedCachePath);
						// Only path and names are kept, with a null Database, so the cache does
						// not retain the pivot definition.
						_cubeCache[info.Database.CacheKey] = new DatabaseInfo(null)
						{ Path = info.Path, DatabaseName = info.DatabaseName, CubeName = info.CubeName };
						if (existingDbInfo != null && File.Exists(existingDbInfo.Path))
						{
							try { File.Delete(existingDbInfo.Path); }
							catch { }
						}
					}
				}
			}
			DatabaseInfo cacheDbInfo;
			string path;
			lock (_cubeCache)
			{
				cacheDbInfo = _cubeCache[info.Database.CacheKey];
				// Each caller gets its own copy, keeping the cached file name, inside a new
				// GUID-named folder under Settings.Path. The copy runs under the lock so a
				// concurrent rebuild cannot delete the cached file mid-copy.
				path = Path.Combine(Settings.Path, Guid.NewGuid().ToString("N"), Path.GetFileName(cacheDbInfo.Path));
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.Copy(cacheDbInfo.Path, path, true);
			}
			// On a miss, BuildCubeFile had set info.Path to the shared file. Replacing it with the
			// private copy means TryDeleteFiles(info) never removes the shared cache file.
			info.Path = path;
			info.DatabaseName = cacheDbInfo.DatabaseName;
			info.CubeName = cacheDbInfo.CubeName;
		}

		internal static Cube GetCube(Database db)
		{
			// Only the first cube of a database is built, validated or scanned for levels anywhere
			// in this file.
			return db.Cubes[0];
		}
		protected virtual void BuildCubeFile(Connection Conn, IXmlaConnection XmlaConn, DatabaseInfo info, string path)
		{
			// Only Molap storage is accepted. Rolap databases are rejected here even though
			// XmlaGenerator has a Rolap branch for measure groups.
			if (info.Database.StorageMode != StorageModes.Molap) throw new NotImplementedException("Invalid storage mode.");

			// Declared outside the try so the finally block can delete the intermediate text files
			// whether or not the build succeeds. The .cub file and its folder are left for the
			// TryDelete methods.
			string dataPath = null;
			string dataSchemaPath = null;
			try
			{
				//Create the CSV files
				var guid = Guid.NewGuid();
				// The hyphen-free GUID names the per-build folder and both the .csv and .cub files
				// inside it. CsvWriter places schema.ini in the same folder, which is why every
				// build needs its own folder.
				string dataName = guid.ToString().Replace("-", "");
				path = Path.Combine(path, dataName);
				_logger.Debug("BuildCubeFile creating {path}", path);
				Directory.CreateDirectory(path);
				dataPath = System.IO.Path.Combine(path, dataName + ".csv");
				string xmlaPath = Path.Combine(path, dataName + ".cub");
				// UTF-16 encoding is used. Its code page is written into schema.ini and into the
				// ODBC and ACE connection strings so the drivers decode the file correctly.
				var encoding = Encoding.Unicode;
				object directConnectionQuery = null;
				bool useDirectConnection = false;

				List<RowsetColumn> columns;
				Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> calcCols;
				using (var t = _logger.DebugTimer("Running BuildCubeFile data generation"))
				{
					// There are three data paths. The metadata-only hook (false in this class)
					// writes headers with no rows. The direct connection writes no files and lets
					// the server query the source. Otherwise every row is streamed to the CSV
					// file.
					if (MetadataOnly(Conn, info))
					{
						_logger.Verbose("BuildCubeFile creating metadata only with {path}, {databaseName}, {cubeName}", info.Path, info.DatabaseName, info.CubeName);
						CreateMetadataCsv(info, dataPath, encoding, out dataSchemaPath, out columns, out calcCols);
					}
					else if (CanUseDirectConnectionToDataSource(info.Database))
					{
						_logger.Verbose("BuildCubeFile using direct connection with {path}, {databaseName}, {cubeName}", info.Path, info.DatabaseName, info.CubeName);
						// Direct connection
						useDirectConnection = true;
						CreateDirectConnectionQuery(info, out directConnectionQuery, out columns, out calcCols);
					}
					else
					{
						_logger.Verbose("BuildCubeFile creating CSV with {path}, {databaseName}, {cubeName}", info.Path, info.DatabaseName, info.CubeName);
						// Provide standard CSV
						CreateCsv(info, dataPath, encoding, out dataSchemaPath, out columns, out calcCols);
					}
				}
				// Drops columns whose FieldName is null or empty before validation and XMLA
				// generation.
				RemoveInvalidColumns(columns);

				_logger.Verbose("BuildCubeFile validating data schema");
				// Throws with the lists of missing and mistyped fields before any XMLA is
				// produced.
				ValidateDataSchema(info.Database, columns);

				TextDrivers textDriver = GetTextDriver();
				var generator = new XmlaGenerator(_currentCulture, encoding, textDriver, calcCols)
				{
					db = info.Database,
					columns = columns
				};

				XmlDocument create;
				if (useDirectConnection)
				{
					// directConnectionQuery is non-null only when calculated levels caused the
					// table query to be wrapped in an ExpressionQuery; otherwise the original data
					// source is used.
					object dataSource = directConnectionQuery ?? info.Database.DataSource;
					string connectionString;
					string managedProviderType;
					// ODBC sources get a generic connection string and no ManagedProvider element.
					// The other direct types get a provider-specific connection string and
					// provider type from the host handlers.
					if (DirectConnectionUsesGenericOleDbOrOdbc(info.Database))
					{
						connectionString = OnGetQueryOleDbOrOdbcConnectionString(dataSource);
						managedProviderType = null;
						_logger.Verbose("BuildCubeFile using generic OleDB or ODBC");
					}
					else
					{
						connectionString = OnGetQueryConnectionString(dataSource);
						managedProviderType = OnGetQueryManagedProviderType(dataSource);
						_logger.Verbose("BuildCubeFile using managed provider {provider}", managedProviderType);
					}
					string commandText = OnGetQueryCommandText(dataSource);
					create = generator.GetCreateXmla(connectionString, commandText, managedProviderType);
					// Only the sanitised form of the connection string goes to the log.
					_logger.Debug("BuildCubeFile direct connection using: {connectionString}, type: {providerType}, command text: {commandText}",
						connectionString.SanitiseConnectionString(), managedProviderType, commandText);
				}
				else
				{
					// For text files, the connection string is derived from the chosen text driver
					// and points at the data file folder and schema.ini.
					create = generator.GetCreateXmla(dataPath, dataSchemaPath);
				}

				string createString = create.OuterXml;
				XmlDocument process = generator.GetProcessXmla();
				string processString = process.OuterXml;
				_logger.Verbose("BuildCubeFile using create XMLA {createXmla} and process XMLA {processXmla}", createString, processString);

				using (var t = _logger.DebugTimer("Running BuildCubeFile cube creation"))
				{
					// Subscribers receive the target .cub path and both XMLA strings. If there is
					// no subscriber nothing is created, yet the lines below still record xmlaPath
					// as the result.
					OnCreateCubeRequired(xmlaPath, createString, processString, Conn, XmlaConn);
				}
				// The info fields are set only after the create step returns without throwing, so
				// a failed build leaves them as they were.
				info.Path = xmlaPath;
				info.DatabaseName = generator.DatabaseName;
				info.CubeName = generator.CubeName;

				_logger.Debug("BuildCubeFile completed with {path}, {databaseName}, {cubeName}", info.Path, info.DatabaseName, info.CubeName);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error in BuildCubeFile");
				// The exception is logged, then rethrown unchanged so callers see the original
				// error.
				throw;
			}
			finally
			{
				// The text files are needed only while the cube is created, so they are removed on
				// both success and failure. Direct connections never create them, hence the
				// existence checks.
				if (dataPath != null && File.Exists(dataPath))
				{
					File.Delete(dataPath);
				}

				if (dataSchemaPath != null && File.Exists(dataSchemaPath))
				{
					File.Delete(dataSchemaPath);
				}
			}
		}

		public static bool IsValid(RowsetColumn column)
		{
			return column.FieldName.IsNullOrEmpty() == false;
		}

		public static int RemoveInvalidColumns<T>(List<T> columns) where T : RowsetColumn
		{
			// Returns the number of columns removed; the list is modified in place.
			return columns.RemoveAll(col => { return IsValid(col) == false; });
		}

		private TextDrivers GetTextDriver()
		{
			// Settings must be non-null here. The cached answer is returned when present;
			// otherwise the requested driver is optionally probed and, if it is missing, replaced
			// by the fallback CSV client driver.
			var requestedTextDriver = Settings.TextDriver;
			if (_usableTextDrivers.TryGetValue(requestedTextDriver, out var usableTextDriver))
			{
				return usableTextDriver;
			}
			bool ok = true;

			if (Settings.CheckTextDriverIsRegistered)
			{
				if (requestedTextDriver == TextDrivers.MicrosoftAceOledb12)
				{
					// Enumerates the installed OLE DB providers and looks for the ACE 12 provider
					// name in the first field of each record.
					if (OleDbEnumerator.GetRootEnumerator().Cast<IDataRecord>().Any(x => x.GetValue(0) as string == "Microsoft.ACE.OLEDB.12.0") == false)
					{
						ok = false;
					}
				}
				else if (requestedTextDriver == TextDrivers.MicrosoftAccessTextDriverAscii || requestedTextDriver == TextDrivers.MicrosoftTextDriverAscii ||
						   requestedTextDriver == TextDrivers.MicrosoftAccessTextDriver || requestedTextDriver == TextDrivers.MicrosoftTextDriver)
				{
					string[] odbcDrivers = GetOdbcDriverNames();
					_logger.Verbose("GetOdbcDriverNames returned {drivers}", odbcDrivers);
					// A null list, meaning the registry key is absent, leaves ok true, so the
					// driver is accepted without confirmation.
					if (odbcDrivers != null)
					{
						// All four ODBC text driver variants are checked against this one driver
						// name.
						if (!odbcDrivers.Any(x => x == "Microsoft Access Text Driver (*.txt, *.csv)"))
						{
							ok = false;
						}
					}
				}
				// Can't check for Devart, if this is missing things will be awkward
			}
			// Drivers outside the checked groups, or any driver when CheckTextDriverIsRegistered
			// is false, are accepted as requested.
			if (ok)
			{
				usableTextDriver = requestedTextDriver;
			}
			else
			{
				usableTextDriver = TextDrivers.TalmeVioCsvClient;
				_logger.Warning("Can not user text driver {requestedTextDriver}, switching to {usableTextDriver} instead.", requestedTextDriver, usableTextDriver);
			}

			// TryAdd keeps the first stored result if two threads race. A racing caller still
			// returns the value it computed itself for this one call.
			_usableTextDrivers.TryAdd(requestedTextDriver, usableTextDriver);
			return usableTextDriver;
		}

		private static string[] GetOdbcDriverNames()
		{
			string[] registryValues = null;
			// Reads the value names under the ODBC Drivers key of HKEY_LOCAL_MACHINE, each being
			// an installed driver name. Returns null when the key does not exist.
			using (RegistryKey registryKey = Registry.LocalMachine)
			{
				using (RegistryKey odbcDriversKey = registryKey.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
				{
					if (odbcDriversKey != null)
					{
						registryValues = odbcDriversKey.GetValueNames();
					}
				}
			}
			return registryValues;
		}

		private void CreateCsv(DatabaseInfo info, string dataPath, Encoding encoding, out string schemaPath,
			out List<RowsetColumn> columns, out Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> calculatedColumns)
		{
			using (var writer = new CsvWriter(_currentCulture, info.Database, dataPath, encoding, Settings.TextDriver))
			{
				// The host's handler drives the writer's callbacks from OnBegin to OnEnd using
				// PreparedDataSource. Schema, SchemaPath and CalculatedColumns are read before
				// Dispose closes the streams.
				OnExecuteQueryReaderRequired(this, new EventArgs<Tuple<object, RowsetReaderHandler>>(Tuple.Create((object)info.Database.PreparedDataSource, writer as RowsetReaderHandler)));
				columns = writer.Schema;
				schemaPath = writer.SchemaPath;
				calculatedColumns = writer.CalculatedColumns;
			}
		}

		private void CreateDirectConnectionQuery(DatabaseInfo info, out object updatedQuery, out List<RowsetColumn> columns, out Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> calculatedColumns)
		{
			// Provide just the query text
			columns = OnGetQuerySchema(info.Database.DataSource).Cast<RowsetColumn>().ToList();
			calculatedColumns = GetQueryCalculatedColumns(info.Database, out updatedQuery, out var newColumns);
			columns.AddRange(newColumns);
		}

		/// <summary>
		/// Hook for subclasses: returning true builds the cube from header information only, with
		/// an empty data file.
		/// </summary>
		protected virtual bool MetadataOnly(Connection Conn, DatabaseInfo info) { return false; }

		public event EventHandler<CreateCubeEventArgs> CreateCubeRequired;

		protected void OnCreateCubeRequired(string path, string create, string process, Connection conn, IXmlaConnection xmlaConn)
		{
			CreateCubeEventArgs e = new CreateCubeEventArgs(path, create, process, conn, xmlaConn);
			// With no subscribers, nothing creates the cube file.
			CreateCubeRequired?.Invoke(this, e);
		}

		private Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> GetQueryCalculatedColumns(Database db, out object updatedQuery, out List<RowsetColumn> columnsCreated)
		{
			// For direct connections no CsvWriter runs, so calculated levels are computed by the
			// source. The table query is wrapped in an ExpressionQuery that selects all columns
			// plus, per calculated level, a text expression and, when a numeric counterpart
			// exists, a sort expression. With two calculated levels the new columns are
			// xl3_cubtextcalc_0, xl3_cubsortcalc_0, xl3_cubtextcalc_1 and so on. The counter i is
			// per level and shared by the text and sort names.
			var result = new Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo>();
			columnsCreated = new List<RowsetColumn>();
			updatedQuery = null;
			var levels = (from dim in GetCube(db).Dimensions
						  from hier in dim.Hierarchies
						  from level in hier.Levels
						  where level.Calculation != CalculationTypes.None
						  select level);
			// When the source is not an ITableQuery, no entries are created and updatedQuery stays
			// null, so the unmodified source is queried.
			if (levels.Any() && db.DataSource is ITableQuery)
			{
				var newQuery = new ExpressionQuery(db.DataSource as ITableQuery);
				updatedQuery = newQuery;
				newQuery.Expressions.Add(ExpressionQuery.Expression.SelectAll);
				int i = 0;
				foreach (var level in levels)
				{
					var calc = level.Calculation;
					var numberCalc = calc.GetNumberCalculation();
					var calcExpression = new ExpressionQuery.Expression(level.Field, calc, "xl3_cubtextcalc_" + i);
					var numberExpression = numberCalc == CalculationTypes.None ? null : new ExpressionQuery.Expression(level.Field, numberCalc, "xl3_cubsortcalc_" + i);
					// Index -1 and size 0 are used because these columns exist only in the query.
					// GetDataTypeInfo later raises text sizes to the 255 minimum.
					var textColumn = new RowsetColumn(-1, calcExpression.Alias, calcExpression.Alias, calc.GetCalculationDataType(), 0);
					var sortColumn = numberExpression is null ? null : new RowsetColumn(-1, numberExpression.Alias, numberExpression.Alias, numberCalc.GetCalculationDataType(), 0);
					if (textColumn != null)
					{
						newQuery.Expressions.Add(calcExpression);
						columnsCreated.Add(textColumn);
					}
					if (sortColumn != null)
					{
						newQuery.Expressions.Add(numberExpression);
						columnsCreated.Add(sortColumn);
					}
					// Same rule as CsvWriter: with a sort column the numeric value is the key and
					// the text is the name; without one the text column is the key and there is no
					// separate name.
					var keyOrValueColumn = (sortColumn == null ? textColumn : sortColumn);
					var nameColumn = (sortColumn == null ? null : textColumn);
					var levelInfo = new LevelInfo() { KeyField = keyOrValueColumn, NameField = nameColumn };
					// Dictionary.Add throws if the same Level instance is enumerated twice.
					result.Add(level, levelInfo);
					++i;
				}
			}

			return result;
		}

		protected void ValidateDataSchema(Database db, List<RowsetColumn> schema)
		{
			// Compares the first cube's level and measure fields with the schema and returns the
			// names that are absent or have an incompatible type.
			db.Validate(GetCube(db), schema, out var missingFields, out var mistypedFields);

			if (missingFields.Count > 0)
			{
				// Field names are sorted so the message lists them in a stable order, one per line
				// after the localized heading.
				throw new Exception(string.Format(TextResources.GetString("pvtviewMissingFields") + "\r\n" +
					missingFields.OrderBy(s => s).Join("\r\n")));
			}
			if (mistypedFields.Count > 0)
			{
				throw new Exception(string.Format(TextResources.GetString("pvtviewMistypedFields") + "\r\n" +
					mistypedFields.OrderBy(s => s).Join("\r\n")));
			}
		}

		private bool CanUseDirectConnectionToDataSource(Database db)
		{
			// A direct connection needs three things: the database flag, a SqlQuery source, and
			// one of the listed connection types. Anything else falls back to writing CSV.
			if (!db.UseDirectConnectionToDataSource)
			{
				return false;
			}
			if (!(db.DataSource is SqlQuery query))
			{
				return false;
			}
			var response = query.RelationalConnection.Type;
			switch (response)
			{
				case RelationalConnectionType.OleDB:
				case RelationalConnectionType.MySQL:
				case RelationalConnectionType.PostgreSQL:
				case RelationalConnectionType.Snowflake:
				case RelationalConnectionType.SQLServer:
				case RelationalConnectionType.Oracle:
				case RelationalConnectionType.ODBC:
				case RelationalConnectionType.OLEDBSnowflake:
					return true;
				default:
					return false;
			}
		}

		private bool DirectConnectionUsesGenericOleDbOrOdbc(Database db)
		{
			// Called only after CanUseDirectConnectionToDataSource returned true, so the cast
			// yields a SqlQuery. Only ODBC counts as generic; the OLE DB types take the
			// managed-provider path.
			var query = (db.DataSource as SqlQuery);
			switch (query.RelationalConnection.Type)
			{
				case RelationalConnectionType.ODBC:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// The On* methods below share one pattern: copy the delegate to a local so an unsubscribe
		/// between the check and the call cannot cause trouble, pass the data source in an
		/// EventArgsWithReturnValue, and return the Value the handler set, or null when nobody
		/// listens.
		/// </summary>
		public event EventHandler<EventArgsWithReturnValue<object, RowsetSchema>> GetQuerySchema;

		internal RowsetSchema OnGetQuerySchema(object dataSource)
		{
			var getQuerySchema = GetQuerySchema;
			if (getQuerySchema != null)
			{
				var e = new EventArgsWithReturnValue<object, RowsetSchema>(dataSource);
				getQuerySchema(this, e);
				return e.Value;
			}
			return null;
		}

		public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryConnectionString;

		internal string OnGetQueryConnectionString(object dataSource)
		{
			var getQueryConnectionString = GetQueryConnectionString;
			if (getQueryConnectionString != null)
			{
				var e = new EventArgsWithReturnValue<object, string>(dataSource);
				getQueryConnectionString(this, e);
				return e.Value;
			}
			return null;
		}

		public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryOleDbOrOdbcConnectionString;

		internal string OnGetQueryOleDbOrOdbcConnectionString(object dataSource)
		{
			var getQueryOleDbOrOdbcConnectionString = GetQueryOleDbOrOdbcConnectionString;
			if (getQueryOleDbOrOdbcConnectionString != null)
			{
				var e = new EventArgsWithReturnValue<object, string>(dataSource);
				getQueryOleDbOrOdbcConnectionString(this, e);
				return e.Value;
			}
			return null;
		}

		public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryManagedProviderType;

		internal string OnGetQueryManagedProviderType(object dataSource)
		{
			var getQueryManagedProviderType = GetQueryManagedProviderType;
			if (getQueryManagedProviderType != null)
			{
				var e = new EventArgsWithReturnValue<object, string>(dataSource);
				getQueryManagedProviderType(this, e);
				return e.Value;
			}
			return null;
		}

		public event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryCommandText;

		internal string OnGetQueryCommandText(object dataSource)
		{
			var getQueryCommandText = GetQueryCommandText;
			if (getQueryCommandText != null)
			{
				var e = new EventArgsWithReturnValue<object, string>(dataSource);
				getQueryCommandText(this, e);
				return e.Value;
			}
			return null;
		}

		private void CreateMetadataCsv(DatabaseInfo info, string dataPath, Encoding encoding, out string schemaPath, out List<RowsetColumn> columns, out Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> calculatedColumns)
		{
			// Provide header information only (this matches the old behaviour)
			var cube = GetCube(info.Database);
			// Collects every level field and measure field, skipping empty ones. Union and
			// Distinct leave each name once, so a field used both as a level and as a measure
			// produces a single column.
			var levels = (from dim in cube.Dimensions from hier in dim.Hierarchies from level in hier.Levels select level).Where(level => !level.Field.IsNullOrEmpty());
			var measures = cube.Measures.Where(measure => !measure.Field.IsNullOrEmpty());
			var columnNames = levels.Select(l => l.Field).Union(measures.Select(m => m.Field)).Distinct();

			// Calls the writer callbacks in the order a reader would, but with no OnData calls, so
			// the data file ends up empty while schema.ini and the column list are complete.
			using (var writer = new CsvWriter(_currentCulture, info.Database, dataPath, encoding, Settings.TextDriver))
			{
				writer.OnBegin();
				writer.OnBeforeHeaders();
				int i = 0;
				foreach (var columnName in columnNames)
				{
					// A field used by any measure is typed Numeric and every other field Other.
					// For example, levels Region and Date with measure Sales give Region Other,
					// Date Other, Sales Numeric. Because no column is DateTime, no date display
					// columns are added, though calculated levels still get their generated
					// columns.
					var type = (measures.Any(measure => measure.Field == columnName) ? DataTypes.Numeric : DataTypes.Other);
					writer.OnHeader(new RowsetColumn(i, columnName, columnName, type, 0));
					++i;
				}
				writer.OnAfterHeaders();
				writer.OnBeforeData();
				writer.OnAfterData();
				writer.OnEnd();
				columns = writer.Schema;
				schemaPath = writer.SchemaPath;
				calculatedColumns = writer.CalculatedColumns;
			}
		}

		#endregion

		#region Embedded Classes

		/// <summary>
		/// Implements the rowset callbacks to write a tab-delimited data file and a schema.ini
		/// describing each column. For each source column it may append derived columns: a
		/// display-text column for uncalculated date levels, and a text column plus an optional
		/// numeric sort column for calculated levels. Derived values are computed as each source
		/// value arrives. Later source values in the same row are therefore shifted right by the
		/// number of derived columns already written.
		/// </summary>
		private class CsvWriter : RowsetReaderHandler, IDisposable
		{
			private Database _db;
			private Encoding _encoding;
			private TextDrivers _textDriver;
			private StreamWriter _headerWriter;
			private StreamWriter _dataWriter;
			private List<RowsetColumnWithCalculations> _columnsWithCalcs;

			// Use tab-delimited for cubes
			private const char ColDelim = '\t';
			private const string ColDelimStr = "\t";
			private const char RowDelim = '\n';
			private const string RowDelimStr = "\n";
			private const char RowDelim2 = '\r';
			private const string RowDelim2Str = "\r";
			/// <summary>
			/// Values containing a quote, tab, newline or carriage return are wrapped in quotes,
			/// with inner quotes doubled.
			/// </summary>
			private static char[] EscapedChars = new char[] { '"', ColDelim, RowDelim, RowDelim2 };

			// Use this date format, it should be OK for all drivers.
			// Generally avoid timezones, it's all local time anyway
			// Include seconds as they're used for union merging, and
			// although we round to the nearest pixel, we might as well
			// include seconds for completeness
			private const string _dateTimeFormat = "yyyy-MM-dd HH:mm:ss";
			// Old date format for ACE/JET
			private const string _jetDateTimeFormat = "yyyy-mm-dd hh:nn:ss";

			// This is the format to use for parsing display values
			// via the default culture
			private readonly string _userDateTimeFormat;

			/// <summary>
			/// Index of the last schema column. The value written there is followed by a newline
			/// instead of a tab, which is what ends each row.
			/// </summary>
			private int _lastColumnIndex;
			private DataExtractHelper _extractHelper;
			/// <summary>
			/// _calcIndex numbers generated column names across the whole file
			/// (XL3_ColumnCalculation_0, _1, and so on) and counts text and sort columns alike.
			/// _calcsWrittenThisRow counts derived columns written so far in the current row.
			/// </summary>
			private int _calcIndex;
			private int _calcsWrittenThisRow;

			public CsvWriter(CultureInfo currentCulture, Database db, string path, Encoding encoding, TextDrivers textDriver)
			{
				OutputPath = path;
				_db = db;
				_encoding = encoding;
				_textDriver = textDriver;
				_extractHelper = new DataExtractHelper(currentCulture);
				CalculatedColumns = new Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo>();
				_columnsWithCalcs = new List<RowsetColumnWithCalculations>();
				// Display format for date text columns, built from the culture's short date and
				// long time patterns; for en-US that gives M/d/yyyy h:mm:ss tt.
				_userDateTimeFormat = _extractHelper.CurrentCulture.DateTimeFormat.ShortDatePattern +
								" " +
								_extractHelper.CurrentCulture.DateTimeFormat.LongTimePattern;
			}

			public string OutputPath { get; private set; }

			public string SchemaPath
			{
				get
				{
					// schema.ini must sit in the same folder as the data file under this fixed
					// name for text drivers to find it.
					return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OutputPath), "schema.ini");
				}
			}

			public override bool ReadHeaders { get { return true; } }

			public override bool ReadData { get { return true; } }

			internal List<RowsetColumn> Schema { get; private set; }

			internal Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> CalculatedColumns { get; private set; }

			public void Dispose()
			{
				// Either writer may still be null if the reader stopped before headers or data
				// began.
				if (_headerWriter != null) _headerWriter.Dispose();
				if (_dataWriter != null) _dataWriter.Dispose();
			}

			/// <summary>
			/// A source column together with its derived columns. It is stored at the source
			/// column's schema index in _columnsWithCalcs so WriteCalculations can find it for each
			/// value.
			/// </summary>
			public class RowsetColumnWithCalculations : RowsetColumn
			{
				public RowsetColumnWithCalculations(int index, string field, string caption, DataTypes dataType)
					: base(index, field, caption, dataType, 0)
				{
				}

				public RowsetColumnCalculation[] Calculations { get; set; }

				public override RowsetColumn Clone()
				{
					var clone = new RowsetColumnWithCalculations(Index, FieldName, Caption, DataType);
					clone.Calculations = Calculations;
					return clone;
				}
			}

			/// <summary>
			/// Type None marks a date display column. HasSort means a numeric sort column follows
			/// immediately, both in the schema and in each row.
			/// </summary>
			public class RowsetColumnCalculation : RowsetColumn
			{
				public RowsetColumnCalculation(int index, string field, string caption, DataTypes dataType)
					: base(index, field, caption, dataType, 0)
				{
				}

				public CalculationTypes Type { get; set; }
				public bool HasSort { get; set; }

				public override RowsetColumn Clone()
				{
					var clone = new RowsetColumnCalculation(Index, FieldName, Caption, DataType);
					clone.Type = Type;
					clone.HasSort = HasSort;
					return clone;
				}
			}

			public override void OnBeforeHeaders()
			{
				// The schema list restarts and schema.ini is overwritten, so a writer instance
				// describes one file only.
				Schema = new List<RowsetColumn>();

				// AS text mode doesn't handle Longs (they may be treated as TEXT but with a length of zero => no data)
				_headerWriter = new StreamWriter(SchemaPath, false, Encoding.Unicode);
				var dateTimeFormat = _textDriver == TextDrivers.TalmeVioCsvClient ? _dateTimeFormat : _jetDateTimeFormat;

				// The section name must match the data file's name. ColNameHeader=False because
				// the data file has no header row; columns are defined only by the Col entries
				// written in OnHeader.
				_headerWriter.WriteLine("[" + Path.GetFileName(OutputPath) + "]");  // Sheet Name...
				_headerWriter.WriteLine("ColNameHeader=False");  // Column Headings...
				_headerWriter.WriteLine("Format=TabDelimited");
				_headerWriter.WriteLine("DecimalSymbol=.");
				_headerWriter.WriteLine("DateTimeFormat=" + dateTimeFormat);
				// The numeric code page of the data encoding, matching how _dataWriter writes the
				// file.
				_headerWriter.WriteLine("CharacterSet=" + _encoding.CodePage.ToString());
			}

			internal static string EscapeFieldName(RowsetColumn field)
			{
				// Use the column index instead of the FieldName to avoid problems with user defined names
				// containing characters that cause problems in HDR or the SQL query.
				return ("Col" + field.Index.ToString(CultureInfo.InvariantCulture));
			}

			public override void OnHeader(RowsetColumn Column)
			{
				// Keeps each column's Index equal to its position in Schema. If the reader's index
				// differs, a clone carrying Schema.Count is stored instead.
				var colToAdd = (Column.Index == Schema.Count ? Column : Column.CloneWithNewIndex(Schema.Count));
				// schema.ini entries are 1-based while EscapeFieldName is 0-based: the column at
				// index 0 writes Col1="Col0" Text.
				_headerWriter.WriteLine("Col" + (colToAdd.Index + 1) + "=\"" + EscapeFieldName(colToAdd) + "\" " + GetDataType(colToAdd.DataType));
				Schema.Add(colToAdd);
				var calcs = new List<RowsetColumnCalculation>();
				// A date column used directly by an uncalculated level gets a text display column
				// so members show in the user's date format. The level's key remains the original
				// DateTime column.
				if (Column.DataType == DataTypes.DateTime)
				{
					foreach (var level in (from dim in CubeBuilder.GetCube(_db).Dimensions
										   from hier in dim.Hierarchies
										   from level in hier.Levels
										   where level.Calculation == CalculationTypes.None
										   where level.Field == colToAdd.FieldName
										   select level))
					{
						var textField = $"XL3_ColumnCalculation_{_calcIndex}";
						var textColumn = new RowsetColumnCalculation(Schema.Count, textField, textField, DataTypes.Other);
						_headerWriter.WriteLine("Col" + (textColumn.Index + 1) + "=\"" + EscapeFieldName(textColumn) + "\" " + GetDataType(textColumn.DataType));
						Schema.Add(textColumn);
						calcs.Add(textColumn);
						_calcIndex++;
						textColumn.HasSort = false;
						// KeyField is the reader's Column object rather than colToAdd. The two
						// differ only when the index was remapped, and only the field name is used
						// later.
						CalculatedColumns.Add(level, new LevelInfo() { KeyField = Column, NameField = textColumn });
					}
				}
				// Every calculated level on this field gets its own text column, plus a numeric
				// sort column when the calculation has a sort value. For a source column at index
				// 2 with a MonthName level, the text column lands at index 3 and the sort column
				// at index 4, named with consecutive _calcIndex values.
				foreach (var level in (from dim in CubeBuilder.GetCube(_db).Dimensions
									   from hier in dim.Hierarchies
									   from level in hier.Levels
									   where level.Calculation != CalculationTypes.None
									   where level.Field == colToAdd.FieldName
									   select level))
				{
					var textField = $"XL3_ColumnCalculation_{_calcIndex}";
					var textColumn = new RowsetColumnCalculation(Schema.Count, textField, textField, DataTypes.Other);
					_headerWriter.WriteLine("Col" + (textColumn.Index + 1) + "=\"" + EscapeFieldName(textColumn) + "\" " + GetDataType(textColumn.DataType));
					Schema.Add(textColumn);
					calcs.Add(textColumn);
					_calcIndex++;
					textColumn.Type = level.Calculation;
					textColumn.HasSort = DataExtractHelper.HasSortValue(level.Calculation);
					RowsetColumn sortColumn = null;
					if (textColumn.HasSort)
					{
						var sortField = $"XL3_ColumnCalculation_{_calcIndex}";
						sortColumn = new RowsetColumn(Schema.Count, sortField, sortField, DataTypes.Numeric, 0);
						_headerWriter.WriteLine("Col" + (sortColumn.Index + 1) + "=\"" + EscapeFieldName(sortColumn) + "\" " + GetDataType(sortColumn.DataType));
						Schema.Add(sortColumn);
						_calcIndex++;
						// The numeric sort column becomes the key so members order by number,
						// while the text column supplies the member names.
						CalculatedColumns.Add(level, new LevelInfo() { KeyField = sortColumn, NameField = textColumn });
					}
					else
					{
						CalculatedColumns.Add(level, new LevelInfo() { KeyField = textColumn, NameField = null });
					}
				}
				// Pads with nulls so _columnsWithCalcs can be indexed by any schema position;
				// positions of plain and derived columns stay null.
				while (_columnsWithCalcs.Count <= colToAdd.Index)
				{
					_columnsWithCalcs.Add(null);
				}
				if (calcs.Count > 0)
				{
					var calcColumn = new RowsetColumnWithCalculations(colToAdd.Index, colToAdd.FieldName, colToAdd.Caption, colToAdd.DataType);
					calcColumn.Calculations = calcs.ToArray();
					_columnsWithCalcs[calcColumn.Index] = calcColumn;
				}
			}
			private string GetDataType(DataTypes dataType)
			{
				// Maps to schema.ini type names; any unrecognised type is declared Text.
				switch (dataType)
				{
					case DataTypes.Boolean:
						return "Bit";
					case DataTypes.Numeric:
						return "Double";
					case DataTypes.DateTime:
						return "DateTime";
					case DataTypes.Other:
					default:
						return "Text";
				}
			}

			public override void OnAfterHeaders()
			{
				// Closing here flushes schema.ini to disk before any data is written.
				_headerWriter.Close();
			}

			public override void OnBeforeData()
			{
				_dataWriter = new StreamWriter(OutputPath, false, _encoding);
				// Read after all headers, so it includes the derived columns.
				_lastColumnIndex = Schema.Count - 1;
			}

			public override void OnData(int Column, int Row, bool? Value)
			{
				// Each OnData overload follows three steps: shift the reader's column index past
				// derived columns, write the value with its delimiter, then write that column's
				// derived values.
				CheckData(ref Column, Value);
				// Booleans are written as 1 or 0, and null as an empty field.
				WriteData(Column, (Value.HasValue ? (Value.Value ? "1" : "0") : ""));
				WriteCalculations(Column, Value);
			}

			public override void OnData(int Column, int Row, System.DateTime? Value)
			{
				CheckData(ref Column, Value);
				// Always written in the invariant sortable format, whatever the driver, so the
				// value does not depend on the user's culture.
				WriteData(Column, (Value.HasValue ? Value.Value.ToString(_dateTimeFormat, CultureInfo.InvariantCulture) : ""));
				WriteCalculations(Column, Value);
			}

			public override void OnData(int Column, int Row, double? Value)
			{
				CheckData(ref Column, Value);
				// The invariant culture guarantees '.' as the decimal point, matching
				// DecimalSymbol in schema.ini.
				WriteData(Column, (Value.HasValue ? Value.Value.ToString(CultureInfo.InvariantCulture) : ""));
				WriteCalculations(Column, Value);
			}

			public override void OnData(int Column, int Row, string Value)
			{
				CheckData(ref Column, Value);
				// Size grows only when a value exceeds both the 255 default and the current size:
				// a 300-character value sets Size to 300, and a 200-character value changes
				// nothing. schema.ini is already written, so only the XMLA sees the new size.
				if (Value != null && Value.Length > StringColumnDefaultSize && Value.Length > Schema[Column].Size)
				{
					Schema[Column] = Schema[Column].CloneWithNewSize(Value.Length);
				}
				// Length is measured before escaping, so added quotes do not count toward the
				// column size.
				EscapeString(ref Value);
				WriteData(Column, Value);
				WriteCalculations(Column, Value);
			}

			private void EscapeString(ref string Value)
			{
				// For example, a"b becomes "a""b", and a value containing a tab is wrapped in
				// quotes.
				if (!string.IsNullOrEmpty(Value) && Value.IndexOfAny(EscapedChars) > -1)
				{
					Value = ("\"" + Value.Replace("\"", "\"\"") + "\"");
				}
			}

			private void CheckData(ref int Column, object Value)
			{
				// Each row is assumed to start with column 0, which resets the derived-column
				// count. If column 0 produced two derived columns, source column 1 is then written
				// at schema index 3.
				if (Column == 0) _calcsWrittenThisRow = 0;
				Column = Column + _calcsWrittenThisRow;
				// The first null seen marks the column nullable for the rest of the build by
				// replacing it with a clone.
				if (Value == null && !Schema[Column].Nullable)
				{
					Schema[Column] = Schema[Column].CloneWithNewNullable(true);
				}
			}

			private void WriteData(int Column, string Value)
			{
				// The delimiter is chosen by schema position, so whichever value lands in the last
				// column ends the row.
				_dataWriter.Write(Value + GetDelim(Column));
			}

			private void WriteCalculations(int Column, object Value)
			{
				// Indexed by the shifted schema position, which is where OnHeader stored the
				// source column's calculations.
				var colCalcs = _columnsWithCalcs[Column];
				if (colCalcs != null) WriteCalculationsImpl(Column, Value);
			}

			private void WriteCalculationsImpl(int Column, object Value)
			{
				var colCalcs = _columnsWithCalcs[Column];
				foreach (var calc in colCalcs.Calculations)
				{
					object text = null;
					object sort = null;
					if (calc.Type == CalculationTypes.None)
					{
						// Date display columns take the DateTime in the user's format; other value
						// types leave the text empty.
						if (Value is DateTime dtValue)
						{
							text = dtValue.ToString(_userDateTimeFormat, _extractHelper.CurrentCulture);
						}
					}
					else
					{
						// Returns the text part for this calculation and, through sort, the
						// numeric sort value used when HasSort is set.
						text = _extractHelper.GetCalculationPart(calc.Type, Value, out sort);
					}

					// Column advances to each derived column's position so the right delimiter is
					// chosen; a derived column in the last position ends the row.
					++Column;
					_dataWriter.Write(ObjectToString(text) + GetDelim(Column));
					++_calcsWrittenThisRow;
					if (calc.HasSort)
					{
						++Column;
						_dataWriter.Write(ObjectToString(sort) + GetDelim(Column));
						++_calcsWrittenThisRow;
					}
				}
			}

			private char GetDelim(int schemaColumn)
			{
				return (schemaColumn != _lastColumnIndex ? ColDelim : RowDelim);
			}

			private static string ObjectToString(object val)
			{
				// Null and DBNull become empty fields, doubles use the invariant culture, and any
				// other value uses its own ToString.
				return ((val == null || val == DBNull.Value) ? "" : (val is double dVal ? dVal.ToString(CultureInfo.InvariantCulture) : val.ToString()));
			}

			public override void OnAfterData()
			{
				_dataWriter.Close();
			}
		}

		// XMLA creation
		private class XmlaGenerator
		{
			// Temp...
			internal Database db;
			/// <summary>
			/// db and columns must be assigned before any Get...Xmla call. cubeToCreate is reset to
			/// the database's first cube each time a Create document is built.
			/// </summary>
			internal Cube cubeToCreate;
			internal List<RowsetColumn> columns;
			private string tableName;
			private string connStr;
			private string manProvType;
			private string selectStr; /* table name or query text */
			/// <summary>
			/// When true, selectStr is the data file name, used as a table. When false, it is query
			/// text written to the view as QueryDefinition.
			/// </summary>
			private bool selectStrIsTableName;
			private CultureInfo _currentCulture;
			private Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> _calculatedColumns;
			private Dictionary<string, RowsetColumn> _calcColumnInfo;
			private Encoding _encoding;
			private TextDrivers _textDriver;
			private XmlDocument doc;
			/// <summary>
			/// Filled with MDX statements for average measures and the default measure while
			/// measures are added, then read by GetMdxScript, so measure groups must be built
			/// before the script text.
			/// </summary>
			private List<string> mdxCalculations;
			private string MeasuresHierarchyUniqueName = "[Measures]";

            /// <summary>
            /// Overrides the type that would otherwise come from a column's DataType when binding
            /// generated calculation columns.
            /// </summary>
            enum BindingTypes
            {
                Default,
                Integer, // Only for calculations...
                Double, // Only for calculations...
            }
            /// <summary>
            /// _levelKeyFields holds, for each level, the key fields of that level and every level
            /// above it; _attrKeyFields holds the level's own key field. Both are filled in
            /// AddDimensionToDatabase and read later in AddDimensionToMeasureGroup.
            /// </summary>
            private Dictionary<TalmeVio.Data.PivotDefinition.Level, string[]> _levelKeyFields = new Dictionary<TalmeVio.Data.PivotDefinition.Level, string[]>();
			private Dictionary<TalmeVio.Data.PivotDefinition.Level, string> _attrKeyFields = new Dictionary<TalmeVio.Data.PivotDefinition.Level, string>();

			/// <summary>
			/// Maps real field names to positional ColN names for text-file sources. It stays null
			/// for direct connections, so names are bound as they are.
			/// </summary>
			private Dictionary<string, string> _queryFieldToDataSourceField;

			/// <summary>
			/// Turns a cube definition plus the final column list into an XMLA Create document
			/// covering the database, dimensions, cube, measure groups, data source and view
			/// schema, and a matching Process document. The instance holds per-build state, so one
			/// generator serves a single build.
			/// </summary>
			internal XmlaGenerator(CultureInfo currentCulture, Encoding encoding, TextDrivers textDriver, Dictionary<TalmeVio.Data.PivotDefinition.Level, LevelInfo> calculatedColumns)
			{
				_currentCulture = currentCulture;
				_encoding = encoding;
				_textDriver = textDriver;
				_calculatedColumns = calculatedColumns;
				mdxCalculations = new List<string>();
				_calcColumnInfo = new Dictionary<string, RowsetColumn>();
			}

			private string GetDataSourceFieldName(string fieldName)
			{
				// Names without a mapping are returned unchanged.
				if (_queryFieldToDataSourceField != null && _queryFieldToDataSourceField.TryGetValue(fieldName, out var newFieldName))
				{
					return newFieldName;
				}
				return fieldName;
			}

			public string DatabaseName { get; private set; }

			public string CubeName { get; private set; }

			internal XmlDocument GetProcessXmla()
			{
				// Produces a ProcessFull on the database whose ID is GetSafeName(db.Name), the
				// same ID the Create document assigns.
				XmlDocument xmlDoc = new XmlDocument();

				//<Batch xmlns="http://schemas.microsoft.com/analysisservices/2003/engine">
				//  <Parallel>
				//    <Process xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:ddl2="http://schemas.microsoft.com/analysisservices/2003/engine/2" xmlns:ddl2_2="http://schemas.microsoft.com/analysisservices/2003/engine/2/2" xmlns:ddl100_100="http://schemas.microsoft.com/analysisservices/2008/engine/100/100">
				//      <Object>
				//        <DatabaseID>Demo</DatabaseID>
				//      </Object>
				//      <Type>ProcessFull</Type>
				//      <WriteBackTableCreation>UseExisting</WriteBackTableCreation>
				//    </Process>
				//  </Parallel>
				//</Batch> 
				XmlElement root = xmlDoc.CreateElement("Batch");
				xmlDoc.AppendChild(root);
				root.SetAttribute("xmlns", "http://schemas.microsoft.com/analysisservices/2003/engine");

				XmlElement parallelChild = AddChild(xmlDoc, root, "Parallel");
				XmlElement processChild = AddChild(xmlDoc, parallelChild, "Process");
				processChild.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
				processChild.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
				processChild.SetAttribute("xmlns:ddl2", "http://schemas.microsoft.com/analysisservices/2003/engine/2");
				processChild.SetAttribute("xmlns:ddl2_2", "http://schemas.microsoft.com/analysisservices/2003/engine/2/2");
				processChild.SetAttribute("xmlns:ddl100_100", "http://schemas.microsoft.com/analysisservices/2008/engine/100/100");

				XmlElement objectChild = AddChild(xmlDoc, processChild, "Object");
                AddChild(xmlDoc, objectChild, "DatabaseID", GetSafeName(db.Name));
                AddChild(xmlDoc, processChild, "Type", "ProcessFull");
                AddChild(xmlDoc, processChild, "WriteBackTableCreation", "UseExisting");

                return xmlDoc;
			}

            /// <summary>
            /// The two sets differ only in '#', which is removed from IDs but kept in display
            /// names.
            /// </summary>
            internal const string IllegalNameChars = ".,;':/\\*|?&%$!+=()[]{}<>#\r\n";
            internal const string IllegalDisplayChars = ".,;':/\\*|?&%$!+=()[]{}<>\r\n";
            internal static string GetSafeName(string name, bool replaceSpaces = true)
            {
                // Splitting on the illegal characters and rejoining with an empty string deletes
                // them. When replaceSpaces is set, each whitespace character and one extra
                // character become underscores, and a leading digit gets an underscore prefix. For
                // example, Sales (Net) becomes Sales_Net, and 1st.Qtr becomes _1stQtr.
                var safeName = string.Join(String.Empty, name.Split(IllegalNameChars.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
                if (replaceSpaces)
                {
                    safeName = Regex.Replace(safeName, string.Format("(\\s|{0})", '\u2800'), "_");
                }

                if (!safeName.IsNullOrEmpty() && safeName[0] >= '0' && safeName[0] <= '9')
                {
                    safeName = "_" + safeName;
                }

                return safeName;
            }
            internal string GetSafeNameForDisplay(string name)
            {
                // Illegal characters act as separators, and the parts are joined with single
                // spaces, so a.b becomes a b. Sales (Net) gives the parts "Sales " and "Net",
                // which join to "Sales  Net" unless TrimSafeNameParts trims them to "Sales Net".
                IEnumerable<string> nameParts = name.Split(IllegalDisplayChars.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (db.TrimSafeNameParts)
                {
                    nameParts = nameParts.Select(s => s.Trim());
                }
                var safeName = string.Join(" ", nameParts);

                if (!safeName.IsNullOrEmpty() && safeName[0] >= '0' && safeName[0] <= '9')
                {
                    safeName = "_" + safeName;
                }

                return safeName;
            }

			internal XmlDocument GetCreateXmla(string FilePath, string schemaPath)
			{
				// Builds the connection string and managed provider for the text file according to
				// the driver, then sets the file as the source table and maps field names to
				// positional names.
				switch (_textDriver)
				{
					case TextDrivers.TalmeVioCsvClient:
						// The CSV client is given explicit paths to the data file and to
						// schema.ini.
						connStr = "Data Source=" + FilePath +
							";Schema Path=" + schemaPath + ";";
						// Look in InstalledDrivers key
						manProvType = "TalmeVio.Data.CsvClient";
						break;
					case TextDrivers.MicrosoftAccessTextDriverAscii:
					case TextDrivers.MicrosoftAccessTextDriver:
						// ODBC text drivers take the folder as Dbq and find schema.ini there.
						connStr = "Driver=Microsoft Access Text Driver (*.txt, *.csv);Dbq=" +
							System.IO.Path.GetDirectoryName(FilePath) +
							// There is no binding to work out the character set 
							";CharacterSet=" + _encoding.CodePage.ToString() + ";";
						// The non-ASCII variant goes through the MSDASQL bridge without a managed
						// provider, while the ASCII variant uses the System.Data.Odbc managed
						// provider.
						if (_textDriver == TextDrivers.MicrosoftAccessTextDriver)
						{
							// Doesn't seem to name the ODBCException class the same as most drivers
							connStr = "Provider=MSDASQL;" + connStr;
						}
						else
						{
							manProvType = "System.Data.Odbc";
						}
						break;
					case TextDrivers.MicrosoftTextDriver:
					case TextDrivers.MicrosoftTextDriverAscii:
						connStr = "Driver={Microsoft Text Driver (*.txt; *.csv)};Dbq=" +
							System.IO.Path.GetDirectoryName(FilePath) +
							// There is no binding to work out the character set 
							";CharacterSet=" + _encoding.CodePage.ToString() + ";";
						if (_textDriver == TextDrivers.MicrosoftTextDriver)
						{
							// Doesn't seem to name the ODBCException class the same as most drivers
							connStr = "Provider=MSDASQL;" + connStr;
						}
						else
						{
							manProvType = "System.Data.Odbc";
						}
						break;
					default:
						// This covers ACE and any other driver: the OLE DB provider reads the
						// folder, and HDR=No matches ColNameHeader=False in schema.ini.
						connStr = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" +
							System.IO.Path.GetDirectoryName(FilePath) + ";";
						// Without HDR=YES, the spreadsheet column heading names will not be used...
						// Without FMT=TabDelimited (for CSV FMT=CSVDelimited) the importer will look for non-numbers and give up
						connStr += "Extended Properties=\"text;HDR=No;FMT=Delimited;CharacterSet=" + _encoding.CodePage.ToString() + "\"";
						break;
				}
				// Text drivers expose each file in the folder as a table, so the file name serves
				// as the table name.
				selectStr = System.IO.Path.GetFileName(FilePath);
				selectStrIsTableName = true;
				_queryFieldToDataSourceField = new Dictionary<string, string>();
				foreach (var column in columns)
				{
					// Recreate the generated name from the datasource as it can't be referenced explicitly
					var escapedName = CsvWriter.EscapeFieldName(column);
					// Keep a lookup table for the schema generation
					if (escapedName != column.FieldName && !_queryFieldToDataSourceField.ContainsKey(column.FieldName))
					{
						_queryFieldToDataSourceField.Add(column.FieldName, escapedName);
					}
				}
				return GetCreateXmla();
			}

			internal XmlDocument GetCreateXmla(string connectionString, string commandText, string managedProviderType)
			{
				// Query text becomes a named query with table type View. With no field map,
				// columns are bound by their real names.
				connStr = connectionString;
				selectStr = commandText;
				selectStrIsTableName = false;
				manProvType = managedProviderType;
				return GetCreateXmla();
			}

			private XmlDocument GetCreateXmla()
			{
				// The single data source view table name that every column, row and partition
				// binding refers to.
				tableName = "myTable";

				// Section order matters: AddDimensionToDatabase fills the key field maps and
				// _calcColumnInfo used by the cube dimensions and measure groups, and
				// AddMeasuresToCube fills mdxCalculations before GetMdxScript reads them.
				cubeToCreate = CubeBuilder.GetCube(db);

				doc = new System.Xml.XmlDocument();

				//Root part 
				//
				//    <Create xmlns="http://schemas.microsoft.com/analysisservices/2003/engine">
				//      <ObjectDefinition>
				//		  <Database >
				XmlElement root = doc.CreateElement("Create");
				doc.AppendChild(root);
				root.SetAttribute("xmlns", "http://schemas.microsoft.com/analysisservices/2003/engine");
				XmlElement defChild = AddChild(doc, root, "ObjectDefinition");

				XmlElement rootChild = AddChild(doc, defChild, "Database");
				rootChild.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
				rootChild.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
				rootChild.SetAttribute("xmlns:ddl2", "http://schemas.microsoft.com/analysisservices/2003/engine/2");
				rootChild.SetAttribute("xmlns:ddl2_2", "http://schemas.microsoft.com/analysisservices/2003/engine/2/2");
				rootChild.SetAttribute("xmlns:ddl100_100", "http://schemas.microsoft.com/analysisservices/2008/engine/100/100");
				// DatabaseName and CubeName hold the display-safe names returned to the caller.
				// IDs use GetSafeName; the cube ID keeps spaces, while the database ID replaces
				// them.
				DatabaseName = GetSafeNameForDisplay(db.Name);
				AddChild(doc, rootChild, "ID", GetSafeName(db.Name));
				AddChild(doc, rootChild, "Name", DatabaseName);
				AddLanguageAndCollation(doc, rootChild);
				AddTranslation(rootChild, db.Name);

				//		    <DataSourceImpersonationInfo>
				//			    <ImpersonationMode>Default</ImpersonationMode>
				//		    </DataSourceImpersonationInfo>
				//		    <Dimensions>
				XmlElement innerChild = AddChild(doc, rootChild, "DataSourceImpersonationInfo");
				AddChild(doc, innerChild, "ImpersonationMode", "Default");

				XmlElement dimsChild = AddChild(doc, rootChild, "Dimensions");
				foreach (var dim in cubeToCreate.Dimensions)
				{
					// For parent-child hierarchies this call also replaces hier.Levels on the
					// caller's cube definition, and the sections built after it see the
					// replacement.
					AddDimensionToDatabase(dimsChild, db, dim);
				}

				//		    </Dimensions>
				//		    <Cubes>
				//			    <Cube >
				XmlElement cubesChild = AddChild(doc, rootChild, "Cubes");
				XmlElement cubeChild = AddChild(doc, cubesChild, "Cube");
				CubeName = GetSafeNameForDisplay(cubeToCreate.Name);
				AddChild(doc, cubeChild, "ID", GetSafeName(cubeToCreate.Name, false));
				AddChild(doc, cubeChild, "Name", CubeName);
				AddLanguageAndCollation(doc, cubeChild);
				AddTranslation(cubeChild, cubeToCreate.Name);

				//				    <Dimensions>
				XmlElement dimsChild2 = AddChild(doc, cubeChild, "Dimensions");
				foreach (var dim in cubeToCreate.Dimensions)
				{
					AddDimensionToCube(dimsChild2, dim);
				}

				//				    </Dimensions>
				//				    <MeasureGroups>
				//					    <MeasureGroup>
				AddMeasuresToCube(cubeChild);

				//				    <Source xsi:type="DataSourceViewBinding">
				//					    <DataSourceViewID>Untitled DSV</DataSourceViewID>
				//				    </Source>
				XmlElement sourceChild = AddChild(doc, cubeChild, "Source");
				AddChild(doc, sourceChild, "DataSourceViewID", GetDataSourceName(db));

				// Add MDX Scripts, e.g. to support custom rollups
				XmlElement mdxScriptsChild = AddChild(doc, cubeChild, "MdxScripts");
				XmlElement mdxScriptChild = AddChild(doc, mdxScriptsChild, "MdxScript");
				AddChild(doc, mdxScriptChild, "ID", "MdxScript");
				AddChild(doc, mdxScriptChild, "Name", "MdxScript");
				XmlElement mdxScriptCommandsChild = AddChild(doc, mdxScriptChild, "Commands");
				XmlElement mdxScriptCommandsCommandChild = AddChild(doc, mdxScriptCommandsChild, "Command");
				// Built only after AddMeasuresToCube has collected the calculated member
				// statements.
				AddChild(doc, mdxScriptCommandsCommandChild, "Text", GetMdxScript(db));

				//				    <ProactiveCaching>
				//					    <SilenceInterval>-PT1S</SilenceInterval>
				//					    <Latency>-PT1S</Latency>
				//					    <SilenceOverrideInterval>-PT1S</SilenceOverrideInterval>
				//					    <ForceRebuildInterval>-PT1S</ForceRebuildInterval>
				//					    <Source xsi:type="ProactiveCachingInheritedBinding" />
				//				    </ProactiveCaching>
				//			    </Cube>
				//		    </Cubes>
				AddProactiveCachingElement(doc, cubeChild);

				//		    <DataSources>
				//			    <DataSource xsi:type="RelationalDataSource">
				//				    <ID>Excel</ID>
				//				    <Name>Excel</Name>
				//				    <ConnectionString>...</ConnectionString>
				//				    <ImpersonationInfo>
				//					    <ImpersonationMode>Default</ImpersonationMode>
				//				    </ImpersonationInfo>
				//				    <Timeout>PT0S</Timeout>
				//			    </DataSource>
				//		    </DataSources>
				AddDataSources(rootChild);


				//		    <DataSourceViews>
				//			    <DataSourceView >
				XmlElement viewsChild = AddChild(doc, rootChild, "DataSourceViews");
				XmlElement viewChild = AddChild(doc, viewsChild, "DataSourceView");
				AddChild(doc, viewChild, "ID", GetDataSourceName(db));
				AddChild(doc, viewChild, "Name", GetDataSourceName(db));
				AddChild(doc, viewChild, "DataSourceID", GetDataSourceName(db));

				//			    <Schema>
				//				    <xs:schema id="Untitled_DSV">
				//					    <xs:element name="Pivotdataformatted" msdata:IsDataSet="true" msdata:UseCurrentLocale="true">
				//						    <xs:complexType>
				//							    <xs:choice minOccurs="0" maxOccurs="unbounded">
				//								    <xs:element name="[0 Pivot data formatted]" msprop:DbTableName="[0 Pivot data formatted]" msprop:TableType="Table">
				//									    <xs:complexType>
				//										    <xs:sequence>
				//											    <xs:element name="WweekStartingDate" msprop:DbColumnName="WweekStartingDate">
				//												    <xs:simpleType>
				//													    <xs:restriction base="xs:dateTime" />
				//												    </xs:simpleType>
				//											    </xs:element>
				//											    <xs:element name="WweekNumber" msprop:DbColumnName="WweekNumber" type="xs:double" minOccurs="0" />
				//										    </xs:sequence>
				//									    </xs:complexType>
				//								    </xs:element>
				//							    </xs:choice>
				//						    </xs:complexType>
				//					    </xs:element>
				//				    </xs:schema>
				AddSchema(viewChild);

				//			    </Schema>
				//		    </DataSourceView>
				//	    </DataSourceViews>
				//    </Database>
				//  </ObjectDefinition>
				//</Create>

				return doc;
			}

			private void AddMeasuresToCube(XmlElement cube)
			{
				// Builds one measure group named after the cube. Each distinct-count measure gets
				// a group of its own, and each average becomes an MDX calculated member over sum
				// and count measures. Every group then receives storage settings, links to all
				// cube dimensions, a partition and caching settings.
				string measGroupCaption = cubeToCreate.Name;

				// The same source table can be reused for multiple measure groups
				// as only the measures listed are included from the table.
				//<MeasureGroups>
				//	<MeasureGroup>
				//		<ID>Manufacturing</ID>
				//		<Name>Manufacturing</Name>
				//		<Measures>
				XmlElement measgrpsChild = AddChild(doc, cube, "MeasureGroups");
				XmlElement measgrpChild = AddChild(doc, measgrpsChild, "MeasureGroup");
				AddChild(doc, measgrpChild, "ID", GetSafeName(cubeToCreate.Name));
				AddChild(doc, measgrpChild, "Name", GetSafeNameForDisplay(measGroupCaption));
				AddTranslation(measgrpChild, measGroupCaption);
				XmlElement meassChild = AddChild(doc, measgrpChild, "Measures");

				foreach (Measure meas in cubeToCreate.Measures)
				{
					// UniqueName is written back onto the definition's Measure and is used by the
					// average expressions and the default-measure check.
					meas.UniqueName = GetMeasureUniqueName(meas);

					if (meas.Aggregate == AggregateTypes.CountDistinct)  // Cannot be added to normal measureGroup...
					{
						XmlElement msgChild = AddChild(doc, measgrpsChild, "MeasureGroup");
						// The group's ID and name come from the measure caption, so two
						// distinct-count measures need different captions.
						AddChild(doc, msgChild, "ID", GetSafeName(meas.Caption));
						AddChild(doc, msgChild, "Name", GetSafeNameForDisplay(meas.Caption));
						AddTranslation(msgChild, meas.Caption);
						XmlElement meassChild2 = AddChild(doc, msgChild, "Measures");
						AddMeasureToMeasureGroup(meassChild2, meas);
					}
					else if (meas.Aggregate == AggregateTypes.Average)
					{
						// An existing Sum measure and an existing Current (count) measure on the
						// same field are reused. Missing ones are added as hidden helper measures
						// with fresh GUID captions; these helpers are not added to
						// cubeToCreate.Measures.
						var sumMeasure = cubeToCreate.Measures.FirstOrDefault(m => m.Aggregate == AggregateTypes.Sum && m.Field == meas.Field);
						var cntMeasure = cubeToCreate.Measures.FirstOrDefault(m => m.Aggregate == AggregateTypes.Current && m.Field == meas.Field);
						if (sumMeasure == null)
						{
							//	<Measure>
							//		<ID>Internal Count</ID>
							//		<Name>Internal Count</Name>
							//		<AggregateFunction>Count</AggregateFunction>
							//		<Source>
							//			<TableID>Manufacturing</TableID>
							//			<ColumnID>Internal_Count</ColumnID>				
							//		</Source>
							//	</Measure>
							string fieldName = Guid.NewGuid().ToString();
							sumMeasure = new Measure()
							{ Aggregate = AggregateTypes.Sum, Caption = fieldName, Field = meas.Field, UniqueName = GetMeasureUniqueName(fieldName), Visible = false, NullProcessing = meas.NullProcessing };
							AddMeasureToMeasureGroup(meassChild, sumMeasure);
						}
						if (cntMeasure == null)
						{
							//	<Measure>
							//		<ID>Internal Count</ID>
							//		<Name>Internal Count</Name>
							//		<AggregateFunction>Count</AggregateFunction>
							//		<Source>
							//			<TableID>Manufacturing</TableID>
							//			<ColumnID>Internal_Count</ColumnID>				
							//		</Source>
							//	</Measure>
							string fieldName = Guid.NewGuid().ToString();
							cntMeasure = new Measure()
							{ Aggregate = AggregateTypes.Current, Caption = fieldName, Field = meas.Field, UniqueName = GetMeasureUniqueName(fieldName), Visible = false, NullProcessing = meas.NullProcessing };
							AddMeasureToMeasureGroup(meassChild, cntMeasure);
						}
						// For an average Avg Price with no existing helpers, this produces CREATE
						// MEMBER CURRENTCUBE.[Measures].[Avg Price] AS IIF(cnt = NULL, NULL, sum /
						// cnt), where sum and cnt are the helper unique names. Format string and
						// display folder are appended when set.
						string calcExpression = "CREATE MEMBER CURRENTCUBE." + meas.UniqueName + " AS IIF(" + cntMeasure.UniqueName +
							" = NULL, NULL, " + sumMeasure.UniqueName + " / " + cntMeasure.UniqueName + ")";
						if (!String.IsNullOrEmpty(meas.FormatString))
						{
							calcExpression += ", FORMAT_STRING = '" + meas.FormatString + "'";
						}
						if (!String.IsNullOrEmpty(meas.DisplayFolder))
						{
							calcExpression += ", DISPLAY_FOLDER = '" + meas.DisplayFolder + "'";
						}
						calcExpression += ", ASSOCIATED_MEASURE_GROUP = '" + measGroupCaption + "'";
						calcExpression += ";";
						mdxCalculations.Add(calcExpression);
					}
					else
					{
						AddMeasureToMeasureGroup(meassChild, meas);
					}
				}

				//		    </Measures>
				//		    <StorageMode>Molap</StorageMode>
				//			<ProcessingMode>Regular</ProcessingMode>
				//		    <Dimensions>
				//		    </Dimensions>
				//		    <Partitions>
				//		    </Partitions>


				foreach (XmlElement measGrp in measgrpsChild.ChildNodes)
				{
					// Measure group storage follows the database's mode, while AddPartition always
					// writes Molap.
					AddChild(doc, measGrp, "StorageMode", db.StorageMode == StorageModes.Rolap ? "Rolap" : "Molap");

					AddChild(doc, measGrp, "ProcessingMode", "Regular");
					// Add dimension link...
					XmlElement measgrpdsChild = AddChild(doc, measGrp, "Dimensions");
					// Only children are added inside each group, so the set of groups does not
					// change during this loop.
					foreach (var dim in cubeToCreate.Dimensions)
					{
						AddDimensionToMeasureGroup(measgrpdsChild, dim);
					}

					XmlElement partitionsChild = AddChild(doc, measGrp, "Partitions");
					AddPartition(partitionsChild);
					AddProactiveCachingElement(doc, measGrp);
				}

				if (!cubeToCreate.DefaultMeasure.IsNullOrEmpty())
				{
					// The default measure may be given either as a unique name or as a caption. It
					// is applied only when it matches the unique name of a measure in the
					// definition.
					var uniqueName = cubeToCreate.DefaultMeasure.StartsWith(MeasuresHierarchyUniqueName) ? cubeToCreate.DefaultMeasure : GetMeasureUniqueName(cubeToCreate.DefaultMeasure);
					if (cubeToCreate.Measures.Any(m => m.UniqueName == uniqueName))
					{
						var expr = $"ALTER CUBE [{cubeToCreate.Name}] UPDATE DIMENSION {MeasuresHierarchyUniqueName}, DEFAULT_MEMBER = {uniqueName};";
						mdxCalculations.Add(expr);
					}
				}
			}

			private void AddSchema(XmlElement datasrcview)
			{
				// Writes a DataSet-style XSD holding one table element with one element per
				// distinct field, plus an empty diffgram sibling.
				XmlElement SchemaChild = AddChild(doc, datasrcview, "Schema");

				XmlElement xsChild = AddChildWithNamespace(doc, SchemaChild, "xs", "schema", "http://www.w3.org/2001/XMLSchema");
				xsChild.SetAttribute("id", GetDataSourceName(db));
				// Clears the inherited default namespace so the schema's contents are not read as
				// engine elements.
				xsChild.SetAttribute("xmlns", "");
				xsChild.SetAttribute("xmlns:xs", "http://www.w3.org/2001/XMLSchema");
				xsChild.SetAttribute("xmlns:msdata", "urn:schemas-microsoft-com:xml-msdata");
				xsChild.SetAttribute("xmlns:msprop", "urn:schemas-microsoft-com:xml-msprop");

				XmlElement diffgrChild = AddChildWithNamespace(doc, SchemaChild, "diffgr", "diffgram", "urn:schemas-microsoft-com:xml-diffgram-v1");
				diffgrChild.SetAttribute("xmlns:msdata", "urn:schemas-microsoft-com:xml-msdata");
				diffgrChild.SetAttribute("xmlns:diffgr", "urn:schemas-microsoft-com:xml-diffgram-v1");

				XmlElement childElem = AddChildWithNamespace(doc, xsChild, "xs", "element", "http://www.w3.org/2001/XMLSchema");
				childElem.SetAttribute("name", "Pivotdataformatted");
				childElem.SetAttribute("IsDataSet", "urn:schemas-microsoft-com:xml-msdata", "true");
				childElem.SetAttribute("UseCurrentLocale", "urn:schemas-microsoft-com:xml-msdata", "true");

				XmlElement grandChildElem1 = AddChildWithNamespace(doc, childElem, "xs", "complexType", "http://www.w3.org/2001/XMLSchema");
				XmlElement grandChildElem2 = AddChildWithNamespace(doc, grandChildElem1, "xs", "choice", "http://www.w3.org/2001/XMLSchema");
				grandChildElem2.SetAttribute("minOccurs", "0");
				grandChildElem2.SetAttribute("maxOccurs", "unbounded");

				AddTableToSchema(grandChildElem2);
			}

			private void AddTableToSchema(XmlElement parent)
			{
				XmlElement tableChild = AddChildWithNamespace(doc, parent, "xs", "element", "http://www.w3.org/2001/XMLSchema");
				tableChild.SetAttribute("name", tableName);
				tableChild.SetAttribute("FriendlyName", "urn:schemas-microsoft-com:xml-msprop", tableName);
				string sourceType;
				if (selectStrIsTableName)
				{
					sourceType = "Table";
					tableChild.SetAttribute("DbTableName", "urn:schemas-microsoft-com:xml-msprop", selectStr);
				}
				else
				{
					sourceType = "View";
					tableChild.SetAttribute("QueryDefinition", "urn:schemas-microsoft-com:xml-msprop", selectStr);
				}
				tableChild.SetAttribute("TableType", "urn:schemas-microsoft-com:xml-msprop", sourceType);


				XmlElement typeChild = AddChildWithNamespace(doc, tableChild, "xs", "complexType", "http://www.w3.org/2001/XMLSchema");
				XmlElement seqChild = AddChildWithNamespace(doc, typeChild, "xs", "sequence", "http://www.w3.org/2001/XMLSchema");

				// Columns sharing a FieldName collapse into one element, taking the type and size
				// of the first.
				foreach (var column in columns.GroupBy(c => c.FieldName).Select(cols => cols.First()))
				{
					var colChild = AddChildWithNamespace(doc, seqChild, "xs", "element", "http://www.w3.org/2001/XMLSchema");
					// The element name is the safe name, matching the ColumnID used in AddColumn.
					// DbColumnName is the source column, which is the positional ColN name for
					// text files.
					colChild.SetAttribute("name", GetSafeName(column.FieldName));
					colChild.SetAttribute("FriendlyName", "urn:schemas-microsoft-com:xml-msprop", column.FieldName);
					colChild.SetAttribute("DbColumnName", "urn:schemas-microsoft-com:xml-msprop", GetDataSourceFieldName(column.FieldName));
					colChild.SetAttribute("minOccurs", "0");

					var bindingType = GetColumnBindingType(column.FieldName);
					switch (bindingType)
					{
						default:
						case BindingTypes.Default:
							switch (column.DataType)
							{
								case DataTypes.Numeric:
									colChild.SetAttribute("type", "xs:double");
									break;
								case DataTypes.Boolean:
									colChild.SetAttribute("type", "xs:boolean");
									break;
								case DataTypes.DateTime:
									colChild.SetAttribute("type", "xs:dateTime");
									break;
								case DataTypes.Other:
									var childSimpleType = AddChildWithNamespace(doc, colChild, "xs", "simpleType", "http://www.w3.org/2001/XMLSchema");
									var childRestriction = AddChildWithNamespace(doc, childSimpleType, "xs", "restriction", "http://www.w3.org/2001/XMLSchema");
									childRestriction.SetAttribute("base", "xs:string");
									var subChild = AddChildWithNamespace(doc, childRestriction, "xs", "maxLength", "http://www.w3.org/2001/XMLSchema");
									// Text columns declare at least 255 characters: Size 300 gives
									// 300, and Size 0 gives 255.
									subChild.SetAttribute("value", Math.Max(column.Size, StringColumnDefaultSize).ToString(CultureInfo.InvariantCulture));
									break;
								default:
									throw new ArgumentException();
							}
							break;
						case BindingTypes.Integer:
							colChild.SetAttribute("type", "xs:integer");
							break;
						case BindingTypes.Double:
							colChild.SetAttribute("type", "xs:double");
							break;
					}
				}
			}

			private BindingTypes GetColumnBindingType(string fieldName)
			{
				// A field that is the key or name column of a calculated level binds as Integer
				// when the level's calculation is not None and the column is Numeric, as with a
				// month sort column. Date display columns keep the default. Key matches are
				// checked before name matches.
				var calcKey = _calculatedColumns.Where(kvp => kvp.Value.KeyField?.FieldName == fieldName).Select(kvp => new { level = kvp.Key, field = kvp.Value.KeyField });
				var calcName = _calculatedColumns.Where(kvp => kvp.Value.NameField?.FieldName == fieldName).Select(kvp => new { level = kvp.Key, field = kvp.Value.NameField });
				var firstCalc = (from a in calcKey.Concat(calcName) select a).FirstOrDefault();
				if (firstCalc != null && firstCalc.level.Calculation != CalculationTypes.None && firstCalc.field.DataType == DataTypes.Numeric)
				{
					return BindingTypes.Integer;
				}
				return BindingTypes.Default;
			}

			private void AddPartition(XmlElement parts)
			{

				// For each partition specify a slice??...  For now a single partition per cube.
				//	<Partition>
				//		<ID>Manufacturing</ID>
				//		<Name>Manufacturing</Name>
				XmlElement partChild = AddChild(doc, parts, "Partition");
				AddChild(doc, partChild, "ID", GetSafeName(cubeToCreate.Name));
				AddChild(doc, partChild, "Name", GetSafeName(cubeToCreate.Name));

				//		<Source xsi:type="DsvTableBinding">
				//			<DataSourceViewID>DW_DataSourceView</DataSourceViewID>
				//			<TableID>Introduction</TableID>
				//		</Source>
				XmlElement sourceChild = AddChild(doc, partChild, "Source");
				sourceChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "DsvTableBinding");
				AddChild(doc, sourceChild, "DataSourceViewID", GetDataSourceName(db));
				AddChild(doc, sourceChild, "TableID", this.tableName);

				//		<StorageMode>Molap</StorageMode>
				//		<ProcessingMode>Regular</ProcessingMode>	
				AddChild(doc, partChild, "StorageMode", "Molap");
				AddChild(doc, partChild, "ProcessingMode", "Regular");
				AddProactiveCachingElement(doc, partChild);
				//	</Partition>
			}

			private string GetMeasureUniqueName(Measure meas)
			{
				return GetMeasureUniqueName(meas.Caption);
			}

			private string GetMeasureUniqueName(string caption)
			{
				//<UniqueName>[Measures].[Column]</UniqueName> 
				return MeasuresHierarchyUniqueName + ".[" + GetSafeNameForDisplay(caption) + "]";
			}

			private void AddMeasureToMeasureGroup(XmlElement measgrp, Measure meas)
			{
				XmlElement measChild;
				measChild = AddChild(doc, measgrp, "Measure");
				AddChild(doc, measChild, "ID", GetSafeName(meas.Caption));
				AddChild(doc, measChild, "Name", GetSafeNameForDisplay(meas.Caption));
				AddTranslation(measChild, meas.Caption, meas.DisplayFolder);

				//		<AggregateFunction>Sum</AggregateFunction>
				//		<DataType>Double</DataType>
				//		<Source>
				//        <TableID>Manufacturing</TableID>
				//			<ColumnID>Pitched_Out</ColumnID>
				//    </Source>
				//	</Measure>
				switch (meas.Aggregate)
				{
					case AggregateTypes.Min:
						AddChild(doc, measChild, "AggregateFunction", "Min");
						break;
					case AggregateTypes.Max:
						AddChild(doc, measChild, "AggregateFunction", "Max");
						break;
					case AggregateTypes.Count:
					case AggregateTypes.Current:
						AddChild(doc, measChild, "AggregateFunction", "Count");
						break;
					case AggregateTypes.CountDistinct:
						AddChild(doc, measChild, "AggregateFunction", "DistinctCount");
						break;
					case AggregateTypes.Sum:
						AddChild(doc, measChild, "AggregateFunction", "Sum");
						break;
				}

				// Count allows null fields to indicate counting
				if (meas.Aggregate == AggregateTypes.Count && meas.Field.IsNullOrEmpty())
				{
					AddChild(doc, measChild, "DataType", "Integer");
					// There are some constraints with unused measures...  Which to choose? Do we need a call count column in practice?
					AddTable(measChild, "Source");
				}
				else
				{
					AddChild(doc, measChild, "DataType", "Double");
					XmlElement sourceChild = AddColumn(measChild, "Source", meas.Field);
					// Error leaves NullProcessing out; every other value is written by its enum
					// name.
					if (meas.NullProcessing != NullProcessing.Error)
					{
						NullProcessing np = meas.NullProcessing;
						// If the measure is a distinct count and the null processing is the legacy behaviour (i.e. 'Nothing'), change
						// it to zero to avoid errors due to the table storage mode join for measure groups
						if (meas.Aggregate == AggregateTypes.CountDistinct && np == NullProcessing.Automatic)
						{
							np = NullProcessing.ZeroOrBlank;
						}
						AddChild(doc, sourceChild, "NullProcessing", np.ToString());
					}
				}
				if (meas.Visible == false)
				{
					AddChild(doc, measChild, "Visible", "false");
				}
				if (!String.IsNullOrEmpty(meas.DisplayFolder))
				{
					AddChild(doc, measChild, "DisplayFolder", meas.DisplayFolder);
				}
				if (!String.IsNullOrEmpty(meas.FormatString))
				{
					AddChild(doc, measChild, "FormatString", meas.FormatString);
				}
			}

			private void AddDimensionToMeasureGroup(XmlElement measgrpdims, Dimension dim)
			{
				// Links one cube dimension to a measure group at its granularity attribute. For a
				// multi-level hierarchy that is the lowest level's level attribute with its
				// composite key, plus one entry per level attribute; a single-level hierarchy uses
				// its only attribute. The key maps must already be filled by
				// AddDimensionToDatabase.
				XmlElement measgrpdimChild = AddChild(doc, measgrpdims, "Dimension");
				measgrpdimChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "RegularMeasureGroupDimension");
				AddChild(doc, measgrpdimChild, "CubeDimensionID", GetSafeName(dim.Caption));

				// Add the attributes that are not also hierarchies...
				//		<Attributes>
				XmlElement attrsChild2 = AddChild(doc, measgrpdimChild, "Attributes");

				foreach (var hier in GetHierarchiesToBuild(dim))
				{
					if (CreateUserHierarchy(hier))
					{
						// For Year, Month, Day, the granularity attribute is Day_LevelAttribute
						// keyed by the Year, Month and Day fields.
						var level = hier.Levels[hier.Levels.Count - 1];
						var attrChild = AddChild(doc, attrsChild2, "Attribute");
						AddChild(doc, attrChild, "AttributeID", GetLevelAttributeName(level));
						var keyChild = AddChild(doc, attrChild, "KeyColumns");
						foreach (var attrKeyFields in _levelKeyFields[level])
						{
							AddColumn(keyChild, "KeyColumn", attrKeyFields);
						}
						AddChild(doc, attrChild, "Type", "Granularity");

						for (int i = 0; i < hier.Levels.Count; ++i)
						{
							var mglevel = hier.Levels[i];

							var mgattrAttr = AddChild(doc, attrsChild2, "Attribute");
							AddChild(doc, mgattrAttr, "AttributeID", GetAttributeName(mglevel));
							var mgattrAttrKeyCols = AddChild(doc, mgattrAttr, "KeyColumns");
							AddColumn(mgattrAttrKeyCols, "KeyColumn", _attrKeyFields[mglevel]);
						}
					}
					else
					{
						// Parent-child hierarchies arrive here with one synthetic level, whose key
						// field was stored when the database dimension was built.
						var level = hier.Levels[0];
						var attrChild = AddChild(doc, attrsChild2, "Attribute");
						AddChild(doc, attrChild, "AttributeID", GetAttributeName(level));
						var keyChild = AddChild(doc, attrChild, "KeyColumns");
						AddColumn(keyChild, "KeyColumn", _attrKeyFields[level]);
						AddChild(doc, attrChild, "Type", "Granularity");
					}
				}
				//		</Attributes>
			}

			/// <summary>
			/// Only hierarchies with two or more levels get a user hierarchy; a single level is
			/// exposed as an attribute hierarchy only.
			/// </summary>
			private static bool CreateUserHierarchy(Hierarchy hier) { return hier.Levels.Count > 1; }

            private static IEnumerable<Hierarchy> GetHierarchiesToBuild(Dimension dim)
            {
                // Only one
                if (dim.Hierarchies.Count > 0)
                {
                    // Only the first hierarchy of each dimension is built; any others are ignored
                    // by every section.
                    yield return dim.Hierarchies[0];
                }
            }

            private void AddTranslation(XmlElement parent, string caption, string displayFolder = null)
            {
                XmlElement trans1Child = AddChild(doc, parent, "Translations");
                XmlElement trans2Child = AddChild(doc, trans1Child, "Translation");
                // The translation carries the raw caption under the current culture's LCID, so
                // users see the unsanitised text.
                AddChild(doc, trans2Child, "Language", _currentCulture.LCID.ToString());
                AddChild(doc, trans2Child, "Caption", caption);
                if (!displayFolder.IsNullOrEmpty())
                {
                    AddChild(doc, trans2Child, "DisplayFolder", displayFolder);
                }
            }

            private void AddDimensionToCube(XmlElement dims, Dimension dim)
			{
				//	    <Dimension >
				XmlElement dimChild = AddChild(doc, dims, "Dimension");
				AddChild(doc, dimChild, "ID", GetSafeName(dim.Caption));
				AddChild(doc, dimChild, "Name", GetSafeNameForDisplay(dim.Caption));
				AddChild(doc, dimChild, "DimensionID", GetSafeName(dim.Caption));
				AddTranslation(dimChild, dim.Caption);

				//    <Attributes>
				XmlElement attrsChild = AddChild(doc, dimChild, "Attributes");

				//    <Hierarchies>
				XmlElement hierarchiesChild = GetHierarchiesToBuild(dim).Any(CreateUserHierarchy) ? AddChild(doc, dimChild, "Hierarchies") : null;

				foreach (var hier in GetHierarchiesToBuild(dim))
				{
					//	    <Hierarchy ...Hierarchy ...>
					if (CreateUserHierarchy(hier))
					{
						var hierChild = AddChild(doc, hierarchiesChild, "Hierarchy");
						AddChild(doc, hierChild, "HierarchyID", GetSafeName(hier.Caption));
					}

					foreach (var level in hier.Levels)
					{
						//	    <Attribute in hier only>
						var attrChild = AddChild(doc, attrsChild, "Attribute");
						AddChild(doc, attrChild, "AttributeID", GetAttributeName(level));
						AddChild(doc, attrChild, "AttributeHierarchyVisible", "true");
					}
				}
			}

			private void AddDimensionToDatabase(XmlElement dims, Database db, Dimension dim)
			{
				// A database dimension should always refer to a data source view / connection
				//	    <Dimension >
				XmlElement dimChild = AddChild(doc, dims, "Dimension");
				AddChild(doc, dimChild, "ID", GetSafeName(dim.Caption));
				AddChild(doc, dimChild, "Name", GetSafeNameForDisplay(dim.Caption));
				AddTranslation(dimChild, dim.Caption);

				// Dimension Type Settings
				string dimType = GetDimensionType(dim);
				// The dimension is typed Time when any level field of a regular hierarchy is a
				// DateTime column.
				if (dimType != null)
				{
					AddChild(doc, dimChild, "Type", dimType);
				}

				//	    <Source xsi:type="DataSourceViewBinding">
				//		    <DataSourceViewID>Demo</DataSourceViewID>
				//	    </Source>
				XmlElement sourceChild = AddChild(doc, dimChild, "Source");
				sourceChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "DataSourceViewBinding");
				AddChild(doc, sourceChild, "DataSourceViewID", GetDataSourceName(db));

				//	    <ErrorConfiguration>
				//		    <KeyDuplicate>IgnoreError</KeyDuplicate>
				//		    <KeyErrorAction>ConvertToUnknown</KeyErrorAction>
				//		    <KeyErrorLimit>0</KeyErrorLimit>
				//		    <KeyErrorLimitAction>StopLogging</KeyErrorLimitAction>
				//		    <KeyNotFound>IgnoreError</KeyNotFound>
				//		    <NullKeyConvertedToUnknown>IgnoreError</NullKeyConvertedToUnknown>
				//		    <NullKeyNotAllowed>IgnoreError</NullKeyNotAllowed>
				//	    </ErrorConfiguration>
				//	    <Language>1033</Language>
				//	    <Collation>Latin1_General_CI_AS</Collation>
				//	    <UnknownMember>Visible</UnknownMember>
				//	    <UnknownMemberName>Unknown</UnknownMemberName>
				XmlElement errConfChild = AddChild(doc, dimChild, "ErrorConfiguration");
				// Duplicate, missing and null keys are tolerated, and bad keys are mapped to the
				// Unknown member rather than failing processing.
				AddChild(doc, errConfChild, "KeyDuplicate", "IgnoreError");
				AddChild(doc, errConfChild, "KeyErrorAction", "ConvertToUnknown");
				AddChild(doc, errConfChild, "KeyErrorLimit", "0");
				AddChild(doc, errConfChild, "KeyErrorLimitAction", "StopLogging");
				AddChild(doc, errConfChild, "KeyNotFound", "IgnoreError");
				AddChild(doc, errConfChild, "NullKeyConvertedToUnknown", "IgnoreError");
				AddChild(doc, errConfChild, "NullKeyNotAllowed", "IgnoreError");
				AddLanguageAndCollation(doc, dimChild);
				if (IsNullable(dim))
				{
					AddChild(doc, dimChild, "UnknownMember", "Visible");
				}
				AddChild(doc, dimChild, "UnknownMemberName", "Unknown");

				//	    <Attributes>
				XmlElement attrsChild = AddChild(doc, dimChild, "Attributes");

				//	    <Hierarchies>
				XmlElement hierarchiesChild = GetHierarchiesToBuild(dim).Any(CreateUserHierarchy) ? AddChild(doc, dimChild, "Hierarchies") : null;

				foreach (var hier in GetHierarchiesToBuild(dim))
				{
					XmlElement hierChild = null; // hierarchy's level child element
					if (CreateUserHierarchy(hier))
					{
						//	    <Hierarchy ...Hierarchy ...>
						XmlElement innerHierChild = AddChild(doc, hierarchiesChild, "Hierarchy");
						AddChild(doc, innerHierChild, "ID", GetSafeName(hier.Caption));
						AddChild(doc, innerHierChild, "Name", GetSafeNameForDisplay(hier.Caption));
						AddTranslation(innerHierChild, hier.Caption, hier.DisplayFolder);
						if (!string.IsNullOrEmpty(hier.DisplayFolder))
						{
							AddChild(doc, innerHierChild, "DisplayFolder", hier.DisplayFolder);
						}

						hierChild = AddChild(doc, innerHierChild, "Levels");
					}

					if (hier.IsParentChild)
					{
						// The synthetic level replaces hier.Levels on the shared definition, so
						// later sections see only this one level.
						var pkLevel = new TalmeVio.Data.PivotDefinition.Level();
						pkLevel.Field = hier.ParentChildDef.KeyField;
						pkLevel.Caption = GetSafeName(hier.Caption + "_Desc");

						hier.Levels.Clear();
						hier.Levels.Add(pkLevel);

						string parentUniqueName = GetSafeName(hier.Caption + "_Parent");
						List<string> relationships = new List<string>();
						var extraAttributes = new List<string[]>();

						// Array slots: [0] attribute ID, [1] attribute type, [2] usage, [3] key
						// field, [4] name field, [5] caption (null falls back to the ID).
						extraAttributes.Add(new string[] { parentUniqueName, "Account", "Parent", hier.ParentChildDef.ParentKeyField, hier.ParentChildDef.ParentKeyField, hier.Caption });
						extraAttributes.Add(new string[] { GetAttributeName(pkLevel), "Account", "Key", hier.ParentChildDef.KeyField, hier.ParentChildDef.DescriptionField, null });
						relationships.Add(parentUniqueName);

						if (!string.IsNullOrEmpty(hier.ParentChildDef.AccountTypeField))
						{
							var accTypeUniqueName = GetSafeName(hier.Caption + "_AccType");
							extraAttributes.Add(new string[] { accTypeUniqueName, "AccountType", null, hier.ParentChildDef.AccountTypeField, hier.ParentChildDef.AccountTypeField, null });
							relationships.Add(accTypeUniqueName);
						}

						foreach (var attr in extraAttributes)
						{
							// Only the Parent attribute is visible. Usage comes from slot [2], so
							// the account-type attribute, which has a null usage and a false key
							// flag, gets no Usage element.
							var attrChild = AddAttributeToDimension(hier, attrsChild, attr[4], new string[] { attr[3] }, attr[0], attr[5] ?? attr[0], false, true, attr[2] == "Parent", attr[1], attr[2]);
							if (attr[2] == "Key")
							{
								// The key attribute is tied to the parent and account-type
								// attributes by rigid relationships.
								var attrRelChild = AddChild(doc, attrChild, "AttributeRelationships");
								foreach (var rel in relationships)
								{
									var attrRelOuterElem = AddChild(doc, attrRelChild, "AttributeRelationship");
									AddChild(doc, attrRelOuterElem, "AttributeID", rel);
									AddChild(doc, attrRelOuterElem, "RelationshipType", "Rigid");
									AddChild(doc, attrRelOuterElem, "Name", rel);
								}
							}
							if (attr[2] == "Parent")
							{
								// MDX calcs
								// Addtional calcs...
								if (!string.IsNullOrEmpty(hier.ParentChildDef.CustomRollupField))
								{
									AddColumn(attrChild, "CustomRollupColumn", hier.ParentChildDef.CustomRollupField);
								}
								if (!string.IsNullOrEmpty(hier.ParentChildDef.UnaryOperatorField))
								{
									AddColumn(attrChild, "UnaryOperatorColumn", hier.ParentChildDef.UnaryOperatorField);
								}
							}
						}
						// Stored for the measure group binding; the multi-level branch there is
						// skipped because Levels now holds one item.
						_attrKeyFields[pkLevel] = hier.ParentChildDef.KeyField;
					}
					else
					{
						var levelKeys = new List<string>();

						for (int i = 0; i < hier.Levels.Count; ++i)
						{
							string key;
							var level = hier.Levels[i];
							string name = null;
							bool hasName;

							bool lastInHier = (i == hier.Levels.Count - 1);

							// For an uncalculated level, the key is the field itself. The name
							// comes from the date display column if CsvWriter made one; otherwise
							// numeric and date columns use themselves as the name, and text keys
							// serve as their own names.
							if (level.Calculation == CalculationTypes.None)
							{
								key = level.Field;
								LevelInfo info;
								if (_calculatedColumns.TryGetValue(level, out info))
								{
									name = info.NameField?.FieldName;
									hasName = info.NameField != null;
									// Registering the generated column lets GetFieldDataType
									// resolve its type; Dictionary.Add throws if the same name is
									// registered twice.
									_calcColumnInfo.Add(name, info.NameField);
								}
								else
								{
									// Relies on ValidateDataSchema having confirmed the field
									// exists; First throws otherwise.
									if (columns.First(c => c.FieldName == key).DataType == DataTypes.Numeric)
									{
										name = key;
										hasName = true;
									}
									else if (columns.First(c => c.FieldName == key).DataType == DataTypes.DateTime)
									{
										name = key;
										hasName = true;
									}
									else
									{
										name = null;
										hasName = false;
									}
								}
							}
							else
							{
								// A calculated level must have an entry from CsvWriter or
								// GetQueryCalculatedColumns; otherwise the indexer throws.
								var info = _calculatedColumns[level];
								key = info.KeyField.FieldName;
								name = info.NameField?.FieldName;
								hasName = info.NameField != null;
								_calcColumnInfo.Add(key, info.KeyField);
								if (name != null)
								{
									_calcColumnInfo.Add(name, info.NameField);
								}
							}

							string levelName = level.Caption;

							// levelKeys accumulates down the hierarchy, so for Year, Month, Day
							// the Day level's composite key is [Year, Month, Day].
							levelKeys.Add(key);
							_attrKeyFields.Add(level, key);
							_levelKeyFields.Add(level, levelKeys.ToArray());
							if (CreateUserHierarchy(hier))
							{
								// A per-level attribute keyed only by its own field, visible, and
								// ordered by key when a name column exists.
								var attrChild = AddAttributeToDimension(hier, attrsChild, name, new string[] { key }, GetAttributeName(level), levelName, false, hasName, true, GetLevelType(level));

								if (i > 0)
								{
									// Add a new attribute, the level attribute, which has all the lowest level
									// attributes attached to it, and a name of Level Caption (not caption + Attribute caption...)
									// which is the attribute->specify key at hierarchy scope and then
									// attribute->specify relationships from first attribute created
									// to this new attribute, and if lastInHier to all the ones between.
									string levelKey = (name ?? (levelKeys.Count > 1 ? key : null));
									// The level attribute is keyed by all levelKeys so each member
									// is unique under its parent path. It is hidden, and on the
									// last level it becomes the dimension key.
									var targetAttrChild = AddAttributeToDimension(hier, attrsChild, levelKey, levelKeys, GetLevelAttributeName(level), GetLevelAttributeCaption(level), lastInHier, hasName, false, GetLevelType(level));
									var attrRelChild = AddChild(doc, targetAttrChild, "AttributeRelationships");
									TalmeVio.Data.PivotDefinition.Level parent = hier.Levels[i - 1];
									// We introduced a 'level' attribute in 5.61, for previous installations set the parent relationship appropriately
									string parentAttr = ((i - 1 == 0) ? GetAttributeName(parent) : GetLevelAttributeName(parent));
									var attrRelOuterElem = AddChild(doc, attrRelChild, "AttributeRelationship");
									AddChild(doc, attrRelOuterElem, "AttributeID", parentAttr);
									AddChild(doc, attrRelOuterElem, "RelationshipType", "Rigid");
									AddChild(doc, attrRelOuterElem, "Name", parentAttr);
									if (lastInHier)
									{
										for (int j = 1; j < hier.Levels.Count; ++j)
										{
											string attrName = GetAttributeName(hier.Levels[j]);
											var attrRelOuterElem2 = AddChild(doc, attrRelChild, "AttributeRelationship");
											AddChild(doc, attrRelOuterElem2, "AttributeID", attrName);
											AddChild(doc, attrRelOuterElem2, "RelationshipType", "Rigid");
											AddChild(doc, attrRelOuterElem2, "Name", attrName);
										}
									}
								}

								// The top level of the user hierarchy is sourced from its plain
								// attribute; lower levels use their level attributes.
								string levelAttrName = (i == 0 ? GetAttributeName(level) : GetLevelAttributeName(level));
								//		<Level>
								XmlElement levelChild = AddChild(doc, hierChild, "Level");

								//				<ID>Time</ID>
								//				<Name>Time</Name>
								AddChild(doc, levelChild, "ID", GetSafeName(level.Caption));
								AddChild(doc, levelChild, "Name", GetSafeNameForDisplay(level.Caption));
								AddChild(doc, levelChild, "SourceAttributeID", levelAttrName);
								AddTranslation(levelChild, level.Caption);
							}
							else
							{
								// For a single-level hierarchy this is the only attribute, and
								// lastInHier makes it the dimension key.
								AddAttributeToDimension(hier, attrsChild, name, new string[] { key }, GetAttributeName(level), levelName, lastInHier, hasName, true, GetLevelType(level));
							}
						}
					}
				}
				AddProactiveCachingElement(doc, dimChild);
				//	    </Attributes>
				//	    <Hierarchies>
				//	    </Hierarchies>
			}

			private XmlElement AddAttributeToDimension(TalmeVio.Data.PivotDefinition.Hierarchy hier, XmlElement attrs, string nameField, IEnumerable<string> keyFields,
									string attrname, string attrcap, bool attrIsKey, bool orderByKey, bool visible, string attrtype, string attrUsage = null)
			{
				//		<Attribute>
				//			<ID>Timestamp</ID>
				//			<Name>Timestamp</Name>
				//			<Usage>Key</Usage>
				//			<KeyColumns>
				XmlElement attrChild = AddChild(doc, attrs, "Attribute");
				AddChild(doc, attrChild, "ID", GetSafeName(attrname));
				AddChild(doc, attrChild, "Name", GetSafeNameForDisplay(attrcap));
				AddTranslation(attrChild, attrcap, hier.DisplayFolder);
				if (!string.IsNullOrEmpty(hier.DisplayFolder))
				{
					AddChild(doc, attrChild, "AttributeHierarchyDisplayFolder", hier.DisplayFolder);
				}
				if (attrtype != null)
				{
					AddChild(doc, attrChild, "Type", attrtype);
				}
				if (!string.IsNullOrEmpty(attrUsage))
				{
					AddChild(doc, attrChild, "Usage", attrUsage);
				}
				else if (attrIsKey)
				{
					AddChild(doc, attrChild, "Usage", "Key");
				}
				//			<KeyColumns>
				//				<KeyColumn>
				XmlElement keyChild = AddChild(doc, attrChild, "KeyColumns");
				foreach (string keyField in keyFields)
				{
					var xmlElem = AddColumn(keyChild, "KeyColumn", keyField);
					if (IsNullable(keyField))
					{
						AddChild(doc, xmlElem, "NullProcessing", NullProcessing.Preserve.ToString());
					}
				}

				if (nameField != null)
				{
					// this has to be a real string of course
					AddColumn(attrChild, "NameColumn", nameField, DataTypes.Other);

					// As we currently have no member properties, we should order by the key
					// fields in case they are not alphabetical (e.g. WeekAbs) - both these options are the same
					AddChild(doc, attrChild, "OrderBy", (orderByKey ? "Key" : "Name"));
				}
				// Lowercased to give the XML boolean literals true and false.
				AddChild(doc, attrChild, "AttributeHierarchyVisible", visible.ToString().ToLower());
				return attrChild;
			}

			private string GetDimensionType(Dimension dim)
			{
				// We can fix this if slow
				foreach (var hier in (from hier in dim.Hierarchies where !hier.IsParentChild from l in hier.Levels select l))
				{
					if (GetFieldDataType(columns, hier.Field) == DataTypes.DateTime)
					{
						return "Time";
					}
				}
				return null;
			}

			private string GetLevelType(Level level)
			{
				// Only DateTime fields get an attribute type, chosen by the calculation.
				// Uncalculated dates and other calculations get none.
				if (GetFieldDataType(columns, level.Field) == DataTypes.DateTime)
				{
					switch (level.Calculation)
					{
						case CalculationTypes.DateNumber:
						case CalculationTypes.DateName:
							return "Date";
						case CalculationTypes.DayNumber:
						case CalculationTypes.WeekdayName:
							return "Days";
						case CalculationTypes.MonthNumber:
						case CalculationTypes.MonthName:
						case CalculationTypes.MonthAndYearNumber:
						case CalculationTypes.MonthAndYearName:
							return "Months";
						case CalculationTypes.QuarterNumber:
						case CalculationTypes.QuarterAndYearNumber:
						case CalculationTypes.QuarterName:
						case CalculationTypes.QuarterAndYearName:
							return "Quarters";
						case CalculationTypes.Year:
							return "Years";
					}
				}
				return null;
			}

			// System.Xml doesn't use specified XML prefixes, so will generate ridiculously long qualified names unless it has an elment it does
			// recognise later on to fall back to.
			//		    <KeyColumns>
			//			    <KeyColumn>
			//				    <DataType>
			//				    <Source xmlns:q9="http://www.w3.org/2001/XMLSchema-instance" q9:type="RowBinding">
			//					    <TableID xmlns="http://schemas.microsoft.com/analysisservices/2003/engine">Manufacturing</TableID>
			//				    </Source>
			private void AddTable(XmlElement parent, string ElementName)
			{
				// Row-count binding: an Integer bound to the whole table rather than to a column.
				XmlElement keyChild = AddChild(doc, parent, ElementName);
				AddChild(doc, keyChild, "DataType", "Integer");
				XmlElement sourceChild = AddChild(doc, keyChild, "Source");
				sourceChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "RowBinding");
				AddChild(doc, sourceChild, "TableID", tableName);
			}

			private XmlElement AddColumn(XmlElement parent, string ElementName, string fieldName)
			{
				// The data type comes from the schema or from a registered generated column; an
				// unknown field throws.
				var dataType = GetFieldDataType(columns, fieldName);
				return AddColumn(parent, ElementName, fieldName, dataType);
			}

			// System.Xml doesn't use specified XML prefixes, so will generate ridiculously long qualified names unless it has an elment it does
			// recognise later on to fall back to.
			//		    <KeyColumns>
			//			    <KeyColumn>
			//				    <DataType>
			//				    <Source xmlns:q9="http://www.w3.org/2001/XMLSchema-instance" q9:type="RowBinding">
			//					    <TableID xmlns="http://schemas.microsoft.com/analysisservices/2003/engine">Manufacturing</TableID>
			//				    </Source>
			private XmlElement AddColumn(XmlElement parent, string ElementName, string fieldName, DataTypes dataType)
			{
				string dacDataType;
				int dacDataSize;
				// The binding override from GetColumnBindingType is checked before the supplied
				// data type, so calculated numeric columns bind as Integer.
				GetDataTypeInfo(fieldName, dataType, out dacDataType, out dacDataSize);

				XmlElement keyChild = AddChild(doc, parent, ElementName);
				AddChild(doc, keyChild, "DataType", dacDataType);
				if (dacDataSize != -1)
				{
					AddChild(doc, keyChild, "DataSize", dacDataSize.ToString());
				}

				XmlElement sourceChild = AddChild(doc, keyChild, "Source");
				sourceChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "ColumnBinding");
				AddChild(doc, sourceChild, "TableID", tableName);
				// The ColumnID is the safe name, matching the element name written in
				// AddTableToSchema.
				AddChild(doc, sourceChild, "ColumnID", GetSafeName(fieldName));

				return keyChild;
			}

			private DataTypes GetFieldDataType(List<RowsetColumn> columns, string fieldName)
			{
				// Schema columns are checked first, then generated columns recorded in
				// _calcColumnInfo. A field found in neither throws.
				RowsetColumn datRow = (from c in columns where c.FieldName == fieldName select c).FirstOrDefault();
				if (datRow != null)
				{
					return datRow.DataType;
				}

				RowsetColumn calcColumn;
				if (_calcColumnInfo.TryGetValue(fieldName, out calcColumn))
				{
					return calcColumn.DataType;
				}

				throw new Exception("No information for field " + fieldName);
			}

			private void GetDataTypeInfo(string fieldName, DataTypes dt, out string dataType, out int dataSize)
			{
				// The Integer override wins; otherwise DataType decides. Text uses the schema
				// column's size with a minimum of 255, and a field not in the schema gets 255.
				var bindingType = GetColumnBindingType(fieldName);
				switch (bindingType)
				{
					case BindingTypes.Default:
						break;
					case BindingTypes.Integer:
						dataType = "Integer";
						dataSize = -1;
						return;
					case BindingTypes.Double:
						dataType = "Double";
						dataSize = -1;
						return;
				}
				switch (dt)
				{
					case DataTypes.Numeric:
						dataType = "Double";
						dataSize = -1;
						return;
					case DataTypes.Boolean:
						dataType = "Boolean";
						dataSize = -1;
						return;
					case DataTypes.DateTime:
						dataType = "Date";
						dataSize = -1;
						return;
					case DataTypes.Other:
						dataType = "WChar";
						int? columnSize = (from c in columns where c.FieldName == fieldName select c).FirstOrDefault()?.Size;
						dataSize = columnSize.GetValueOrDefault();
						dataSize = Math.Max(dataSize, StringColumnDefaultSize);
						return;
					default:
						throw new ArgumentException();
				}
			}

			private void AddLanguageAndCollation(XmlDocument doc, XmlElement parent)
			{
				// The language follows the current culture, while the collation is fixed
				// regardless of culture.
				AddChild(doc, parent, "Language", _currentCulture.LCID.ToString());
				AddChild(doc, parent, "Collation", "Latin1_General_CI_AS");
			}

			private void AddProactiveCachingElement(XmlDocument doc, XmlElement parent)
			{
				// The same fixed caching settings are applied to the dimensions, cube, measure
				// groups and partitions, each inheriting its source binding.
				XmlElement proactChild2 = AddChild(doc, parent, "ProactiveCaching");
				AddChild(doc, proactChild2, "SilenceInterval", "-PT1S");
				AddChild(doc, proactChild2, "Latency", "-PT1S");
				AddChild(doc, proactChild2, "SilenceOverrideInterval", "-PT1S");
				AddChild(doc, proactChild2, "ForceRebuildInterval", "-PT1S");
				XmlElement sourceChild = AddChild(doc, proactChild2, "Source");
				sourceChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "ProactiveCachingInheritedBinding");
			}

			private void AddDataSources(XmlElement database)
			{
				XmlElement datasChild = AddChild(doc, database, "DataSources");
				XmlElement datChild = AddChild(doc, datasChild, "DataSource");
				datChild.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "RelationalDataSource");

				AddChild(doc, datChild, "ID", GetDataSourceName(db));
				AddChild(doc, datChild, "Name", GetDataSourceName(db));
				// connStr comes from whichever GetCreateXmla overload ran. ManagedProvider is
				// written only when a provider type is known.
				AddChild(doc, datChild, "ConnectionString", connStr);
				XmlElement datInfChild = AddChild(doc, datChild, "ImpersonationInfo");
				AddChild(doc, datInfChild, "ImpersonationMode", "Default");
				if (!manProvType.IsNullOrEmpty()) AddChild(doc, datChild, "ManagedProvider", manProvType);
				AddChild(doc, datChild, "Timeout", "PT0S");
			}

			private string GetMdxScript(Database db)
			{
				StringBuilder mdx = new StringBuilder();

				// CALCULATE comes first, followed by the collected statements in the order they
				// were added.
				mdx.AppendLine("CALCULATE;");
				foreach (string calc in mdxCalculations)
				{
					mdx.AppendLine(calc);
				}

				return mdx.ToString();
			}

			private string GetDataSourceName(Database db)
			{
				// Used to support multicubing (don't do this any more...)
				return GetSafeName(db.Name);
			}

			private static string GetAttributeName(Level lvl)
			{
				// The level caption plus a suffix, made safe: Month gives Month_Attribute here and
				// Month_LevelAttribute below.
				return GetSafeName(lvl.Caption + "_Attribute");
			}

			private static string GetLevelAttributeName(Level lvl)
			{
				return GetSafeName(lvl.Caption + "_LevelAttribute");
			}

			private static string GetLevelAttributeCaption(Level lvl)
			{
				return GetSafeName(lvl.Caption + "_LevelAttribute");
			}

			private bool IsNullable(Dimension dim)
			{
				return (from h in dim.Hierarchies from l in h.Levels select l.Field).Any(f => IsNullable(f));
			}

			private bool IsNullable(string fieldName)
			{
				// We will set placeholders to zero for ints/floats, but not yet for strings
				// This may change in future...
				return false;
			}

			private static XmlElement AddChild(XmlDocument doc, XmlElement parent, string name)
			{
				// Elements are created without a namespace URI; only the xs and diffgram parts use
				// AddChildWithNamespace.
				XmlElement childElem = doc.CreateElement(name);
				parent.AppendChild(childElem);
				return childElem;
			}

			private static XmlElement AddChild(XmlDocument doc, XmlElement parent, string name, string innerText)
			{
				XmlElement elem = AddChild(doc, parent, name);
				elem.InnerText = innerText;

				return elem;
			}

			private static XmlElement AddChildWithNamespace(XmlDocument doc, XmlElement parent, string prefix, string name, string ns)
			{
				// Used for the prefixed xs and diffgram elements of the view schema.
				XmlElement childElem = doc.CreateElement(prefix, name, ns);
				parent.AppendChild(childElem);
				return childElem;
			}

			private static XmlElement AddChildWithNamespace(XmlDocument doc, XmlElement parent, string prefix, string name, string ns, string innerText)
			{
				XmlElement elem = AddChildWithNamespace(doc, parent, prefix, name, ns);
				elem.InnerText = innerText;

				return elem;
			}
		}

		#endregion
	}
}
