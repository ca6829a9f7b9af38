/*
 * Answers OLAP-style metadata, member and query requests from pivot data that is built in memory.
 * Databases are registered per session ID and found again through the GUID string in a
 * connection's XL3_DB_GUID property. GetPivotInfo builds a PivotInfo once per registered database
 * and keeps it in a pluggable cache, and the member lookups read their hierarchies and keys from
 * it. Schema rowsets are made as string dictionaries of a fixed shape: a flat Measures hierarchy,
 * plus an All level and one members level for every other hierarchy. Session calculated members
 * live per session and database, and any change to them drops the cached pivot so the next read
 * rebuilds it. Raw rows, types and command text come from host code through the GetSchema,
 * GetCalculationDataType, GetDataReader and GetCommand events, which are raised with no null
 * check, so handlers must be attached before any pivot is built or command text is asked for.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;

using TalmeVio.Collections;
using TalmeVio.Data.PivotTable.Calculations;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using Tuple = System.Tuple;

namespace TalmeVio.Data.PivotTable
{
	/// <summary>
	/// Serves every connection through one in-memory engine, so the session and connection hooks of
	/// the base mostly reduce to bookkeeping over the two dictionaries below.
	/// </summary>
	public class DataAccessor : DataAccessorBase, ICachedDataAccessor
	{
		/// <summary>
		/// Outer key is the session ID and inner key is the database GUID string from GetDbKey.
		/// Entries are added only by RegisterDatabase and removed by UnregisterDatabase or
		/// CloseSession.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, DatabaseInfo>> _databases;
		/// <summary>
		/// Same session-then-database key shape as _databases, but filled lazily by
		/// GetSessionCalculations. CloseConnections clears all of it when client sessions are not
		/// kept.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, SessionCalculationCollection>> _calculations;

		/// <summary>
		/// Never null after construction, because the constructor assigns null to Cache, which
		/// installs an InternalCache.
		/// </summary>
		private IPivotCache _cache;
		/// <summary>
		/// Exposed untyped through the Settings property below.
		/// </summary>
		internal Settings _settings;

		/// <summary>
		/// The same instance is returned for every rowset that has no rows, so it is shared by all
		/// callers.
		/// </summary>
		private static List<Dictionary<string, string>> _emptyMetadata;
		/// <summary>
		/// Localized caption shown for null or DBNull member values by every caption stringifier
		/// except ObjectToString.
		/// </summary>
		private static readonly string NullCaption;

		static DataAccessor()
		{
			_emptyMetadata = new List<Dictionary<string, string>>();

			// Read from the text resources once per process, not per culture of each accessor.
			NullCaption = TextResources.GetString("null");
		}

		/// <summary>
		/// Starts with no databases, no calculations and the internal pivot store.
		/// </summary>
		public DataAccessor(CultureInfo currentCulture)
			: base(currentCulture, null, null, null)
		{
			_databases = new Dictionary<string, Dictionary<string, DatabaseInfo>>();
			_calculations = new Dictionary<string, Dictionary<string, SessionCalculationCollection>>();

			this._settings = new Settings();
			// Passing null through the setter picks InternalCache, so built pivots sit on each
			// DatabaseInfo until a host supplies an ObjectCache.
			this.Cache = null;
		}

		/// <summary>
		/// The setter casts, so assigning anything that is not a Settings instance throws
		/// InvalidCastException.
		/// </summary>
		public override object Settings
		{
			get { return this._settings; }
			set { this._settings = (Settings)value; }
		}

		/// <summary>
		/// The engine serves both its connection types (pivot views, and the in-memory views the add-in makes of relational
		/// queries), so either is this one kind of server.
		/// </summary>
		protected override ConnectionType GetServerConnectionType(Connection Conn)
		{
			return ConnectionType.PivotTable;
		}

		/// <summary>
		/// This key and the connection form below must agree: a lookup only succeeds when
		/// XL3_DB_GUID holds the string exactly as Guid.ToString produces it.
		/// </summary>
		private string GetDbKey(Database db)
		{
			return db.Guid.ToString();
		}

		private string GetDbKey(Connection conn)
		{
			return conn.Properties["XL3_DB_GUID"];
		}

		/// <summary>
		/// Creates the session bucket on first use. Registering the same database twice in one
		/// session throws from Dictionary.Add.
		/// </summary>
		public override void RegisterDatabase(Database Db, string SessionID)
		{
			Dictionary<string, DatabaseInfo> dbs;
			if (!_databases.TryGetValue(SessionID, out dbs))
			{
				dbs = new Dictionary<string, DatabaseInfo>();
				_databases.Add(SessionID, dbs);
			}

			dbs.Add(GetDbKey(Db), new DatabaseInfo(Db, SessionID));
		}

		/// <summary>
		/// Unknown sessions are ignored. The database's session calculations are dropped with it,
		/// while the session bucket itself stays even when it becomes empty.
		/// </summary>
		public override void UnregisterDatabase(Database Db, string SessionID)
		{
			Dictionary<string, DatabaseInfo> dbs;
			if (!_databases.TryGetValue(SessionID, out dbs))
				return;

			String dbKey = GetDbKey(Db);
			dbs.Remove(dbKey);

			Dictionary<string, SessionCalculationCollection> cals;
			if (_calculations.TryGetValue(SessionID, out cals))
				cals.Remove(dbKey);
		}

		/// <summary>
		/// Returns false on any of the three misses (session, GUID property, database) and also
		/// when the registered Database is null.
		/// </summary>
		public override bool TryGetDatabase(Connection Conn, out Database Db)
		{
			Db = null;
			Dictionary<string, DatabaseInfo> dbs;
			DatabaseInfo dbi;
			string dbKey;
			if (!_databases.TryGetValue(Conn.SessionID, out dbs) || !Conn.Properties.TryGetValue("XL3_DB_GUID", out dbKey) || !dbs.TryGetValue(dbKey, out dbi))
				return false;
			Db = dbi.Database;
			return Db != null;
		}

		/// <summary>
		/// Used for the catalog list, so it returns every database of the session, not only the one
		/// the connection's GUID names.
		/// </summary>
		internal DatabaseCollection GetDatabases(Connection Conn)
		{
			DatabaseCollection databases = new DatabaseCollection();

			Dictionary<string, DatabaseInfo> dbs;
			if (_databases.TryGetValue(Conn.SessionID, out dbs))
			{
				// With a known session, the XL3_DB_GUID property is not consulted at all.
				databases.AddRange(dbs.Values.Select((info) => info.Database));
			}
			else
			{
				string dbGuidString;
				if (Conn.Properties.TryGetValue("XL3_DB_GUID", out dbGuidString))
				{
					// This happens after a restart - we don't have a session ID but we do have a database
					Guid dbGuid = new Guid(dbGuidString);
					var q = from x in _databases.Values.SelectMany((v) => v.Values)
							where x.Database.Guid == dbGuid
							select x;

					databases.AddRange(q.Select(p => p.Database));
				}
			}

			return databases;
		}

		/// <summary>
		/// Unlike TryGetDatabase there is no fallback: an unregistered session or database throws
		/// KeyNotFoundException, so every method built on this needs a registered session.
		/// </summary>
		internal DatabaseInfo GetDatabaseInfo(Connection conn)
		{
			return _databases[conn.SessionID][GetDbKey(conn)];
		}

		internal Database GetDatabase(Connection Conn)
		{
			return GetDatabaseInfo(Conn).Database;
		}

		internal Cube GetCube(Connection Conn)
		{
			// Matches the cube by exact name and throws InvalidOperationException when no cube
			// matches.
			return GetDatabase(Conn).Cubes.First((c) => c.Name == Conn.Cube.Value);
		}

		/// <summary>
		/// Write-only. Null selects the store on DatabaseInfo, and any other value wraps the given
		/// ObjectCache, whose entries expire.
		/// </summary>
		public System.Runtime.Caching.ObjectCache Cache
		{
			set
			{
				_cache = value == null ? (IPivotCache) new InternalCache() : new ObjectCache(value);
			}
		}

		bool TryGetPivotInfoCache(DatabaseInfo dbi, out PivotInfo pi)
		{
			return _cache.TryGetPivotInfoCache(dbi, out pi);
		}

		void AddPivotInfoCache(DatabaseInfo dbi, PivotInfo pi)
		{
			_cache.AddPivotInfoCache(dbi, pi);
		}

		void ClearPivotInfoCache(DatabaseInfo dbi)
		{
			_cache.ClearPivotInfoCache(dbi);
		}

		/// <summary>
		/// Double-checked locking: the first look runs without a lock so cache hits never contend,
		/// and the second look inside the lock stops two threads that missed together from building
		/// the same pivot twice. The lock is the DatabaseInfo itself, so different databases and
		/// sessions build in parallel.
		/// </summary>
		internal PivotInfo GetPivotInfo(Connection conn)
		{
			DatabaseInfo dbi = GetDatabaseInfo(conn);

			PivotInfo pi;
			if (!TryGetPivotInfoCache(dbi, out pi))
			{
				lock (dbi)
				{
					if (!TryGetPivotInfoCache(dbi, out pi))
					{
						pi = BuildPivot(conn);
						AddPivotInfoCache(dbi, pi);

						// Records the build time in the cube properties in invariant "G" format,
						// so later LAST_DATA_UPDATE reads reflect the rebuild.
						base.GetCubeProps(conn)["LAST_DATA_UPDATE"] = DateTime.Now.ToString("G", CultureInfo.InvariantCulture);
					}
				}
			}

			return pi;
		}

		/// <summary>
		/// Throws like GetDatabaseInfo when the connection's session or database is not registered.
		/// </summary>
		internal void ClearPivotInfo(Connection conn)
		{
			ClearPivotInfo(GetDatabaseInfo(conn));
		}

		/// <summary>
		/// Only drops the cached pivot; the next GetPivotInfo rebuilds it from the source.
		/// </summary>
		internal void ClearPivotInfo(DatabaseInfo dbi)
		{
			ClearPivotInfoCache(dbi);
		}

		internal PivotMetadata GetPivotMetadata(Connection conn)
		{
			return GetPivotInfo(conn).Metadata;
		}

		internal NReco.PivotData.PivotData GetPivotData(Connection conn)
		{
			return GetPivotInfo(conn).Data;
		}

		/// <summary>
		/// A new builder per build, so the three handlers are never attached twice. Its requests
		/// are forwarded through the On* methods to whatever the host subscribed to this accessor's
		/// events.
		/// </summary>
		private PivotInfo BuildPivot(Connection conn)
		{
			PivotBuilder builder = CreatePivotBuilder(conn);
			builder.GetSchema += OnGetSchema;
			builder.GetCalculationDataType += OnGetCalculationDataType;
			builder.GetDataReader += OnGetDataReader;

			return builder.BuildPivot(conn);
		}

		internal PivotBuilder CreatePivotBuilder(Connection conn)
		{
			// An in-memory view (a relational query's rows held by the engine) is built as OLAP is;
			// every other non-OLAP storage mode gets the relational builder, while the other
			// dispatches in this class reject modes other than these and ROLAP.
			var mode = GetDatabase(conn).StorageMode;
			if (mode != StorageModes.Molap && mode != StorageModes.InMemory)
				return new RolapPivotBuilder(this);

			return new PivotBuilder(this);
		}

		/// <summary>
		/// Lets GetPivotInfo, CloseSession and ClearCache work the same way whichever store Cache
		/// selected.
		/// </summary>
		interface IPivotCache
		{
			bool TryGetPivotInfoCache(DatabaseInfo dbi, out PivotInfo pi);
			void AddPivotInfoCache(DatabaseInfo dbi, PivotInfo pi);
			void ClearPivotInfoCache(DatabaseInfo dbi);
		}

		/// <summary>
		/// Keeps the pivot on the DatabaseInfo itself, so it lives exactly as long as that
		/// registration and never expires.
		/// </summary>
		class InternalCache : IPivotCache
		{
			public bool TryGetPivotInfoCache(DatabaseInfo dbi, out PivotInfo pi)
			{
				pi = dbi.PivotInfo;
				return pi != null;
			}

			public void AddPivotInfoCache(DatabaseInfo dbi, PivotInfo pi)
			{
				dbi.PivotInfo = pi;
			}

			public void ClearPivotInfoCache(DatabaseInfo dbi)
			{
				dbi.PivotInfo = null;
			}
		}

		/// <summary>
		/// Wraps a System.Runtime.Caching cache; the framework type is written out in full because
		/// this nested class has the same name.
		/// </summary>
		class ObjectCache : IPivotCache
		{
			private System.Runtime.Caching.ObjectCache _cache;

			internal ObjectCache(System.Runtime.Caching.ObjectCache cache)
			{
				_cache = cache;
			}

			private string GetDatabaseInfoKey(DatabaseInfo dbi)
			{
				// DatabaseInfo does not override GetHashCode, so the hash part follows the
				// instance: a database unregistered and registered again gets a new key. For
				// example, a GUID, session "s1" and hash 1234 give "<guid>-s1-1234".
				return dbi.Database.Guid.ToString() + "-" + dbi.SessionID + "-" + dbi.GetHashCode();
			}

			public bool TryGetPivotInfoCache(DatabaseInfo dbi, out PivotInfo pi)
			{
				// A missing or expired entry gives null, so the method returns false and the
				// caller rebuilds.
				pi = (PivotInfo) _cache.Get(GetDatabaseInfoKey(dbi));
				return pi != null;
			}

			public void AddPivotInfoCache(DatabaseInfo dbi, PivotInfo pi)
			{
				// Absolute expiry twenty minutes after the add; after that GetPivotInfo rebuilds
				// on the next read. ObjectCache.Add does not overwrite an existing entry under the
				// same key.
				_cache.Add(GetDatabaseInfoKey(dbi), pi, DateTimeOffset.Now.AddMinutes(20));
			}

			public void ClearPivotInfoCache(DatabaseInfo dbi)
			{
				_cache.Remove(GetDatabaseInfoKey(dbi));
			}
		}

		/// <summary>
		/// Pairs a registered database with its session. It also serves as the lock object in
		/// GetPivotInfo and as the holder used by InternalCache.
		/// </summary>
		internal class DatabaseInfo
		{
			internal Database Database { get; private set; }
			internal string SessionID { get; private set; }

			// use ObjectCache to idenitify the correct DatabaseInfo
			internal PivotInfo PivotInfo { get; set; }

			internal DatabaseInfo(Database db, string sessionID)
			{
				Database = db;
				SessionID = sessionID;
			}
		}

		/// <summary>
		/// The product of one build: the metadata the member lookups read, the pivot data of the
		/// NReco.PivotData library, and the builder's own metadata. All three are fixed once made.
		/// </summary>
		internal class PivotInfo
		{
			internal PivotMetadata Metadata { get; private set; }
			internal NReco.PivotData.PivotData Data { get; private set; }
			internal PivotBuilder.Metadata BuildInfo { get; private set; }

			internal PivotInfo(PivotMetadata pm, NReco.PivotData.PivotData pd, PivotBuilder.Metadata bi)
			{
				this.Metadata = pm;
				this.Data = pd;
				this.BuildInfo = bi;
			}
		}

		/// <summary>
		/// The member lookups in this class index HierarchyMetadata by hierarchy unique name, e.g.
		/// "[Product].[Color]".
		/// </summary>
		internal class PivotMetadata
		{
			internal Dictionary<string, FieldMetadata> FieldMetadata { get; private set; }
			internal Dictionary<string, HierarchyMetadata> HierarchyMetadata { get; private set; }
			internal Dictionary<string, MeasureMetadata> MeasureMetadata { get; private set; }

			internal PivotMetadata()
			{
				FieldMetadata = new Dictionary<string, FieldMetadata>();
				HierarchyMetadata = new Dictionary<string, HierarchyMetadata>();
				MeasureMetadata = new Dictionary<string, MeasureMetadata>();
			}
		}

		/// <summary>
		/// Name and CLR type of one source field that a hierarchy or measure is based on.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{Name}")]
		internal class FieldMetadata
		{
			internal FieldMetadata(string name, Type dt)
			{
				this.Name = name;
				this.DataType = dt;
			}

			public String Name { get; private set; }
			public Type DataType { get; private set; }
		}

		/// <summary>
		/// Holds the naming of one hierarchy and the three conversions between a raw key and its
		/// strings: ToUn gives the key part of a member unique name, ToCap the caption, and FromUn
		/// turns a key part back into the raw value.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{UniqueName}")]
		internal class HierarchyMetadata
		{
			/// <summary>
			/// The Get...Stringifier and Get...Parser methods further down return delegates of the
			/// shapes taken here.
			/// </summary>
			internal HierarchyMetadata(
				string un, string allMemberUn, string allMemberCap, string defaultMemberUn,
				string allLevelUn, string membersLevelUn,
				IComparer<object> comparer,
				FieldMetadata field, CalculationTypes calc,
				Func<object, string> toUn, Func<object, string> toCap, Func<string, object> fromUn
				)
			{
				UniqueName = un;
				AllMemberUniqueName = allMemberUn;
				AllMemberCaption = allMemberCap;
				DefaultMemberUniqueName = defaultMemberUn;
				AllLevelUniqueName = allLevelUn;
				MembersLevelUniqueName = membersLevelUn;
				Comparer = comparer;
				Field = field;
				Calculation = calc;

				ToUn = toUn;
				ToCap = toCap;
				FromUn = fromUn;
			}

			public String UniqueName { get; protected set; }

			public String AllMemberUniqueName { get; protected set; }
			public String AllMemberCaption { get; protected set; }
			public String DefaultMemberUniqueName { get; protected set; }
			public String AllLevelUniqueName { get; protected set; }
			public String MembersLevelUniqueName { get; protected set; }

			public IComparer<object> Comparer { get; protected set; }
			public FieldMetadata Field { get; protected set; }
			public CalculationTypes Calculation { get; protected set; }

			public Func<object, String> ToUn { get; protected set; }
			public Func<object, String> ToCap { get; protected set; }
			public Func<String, object> FromUn { get; protected set; }
			/// <summary>
			/// Used only for ROLAP databases: null means not yet read. GetDimensionKeys fills it
			/// once, and it lasts as long as the PivotInfo that owns this metadata.
			/// </summary>
			public object[] Keys { get; set; }

			// Used for joined hierarchies from drillthroughs where we don't know the set of members in advance
			public bool AllowAnyKey { get; set; }
		}

		/// <summary>
		/// Treats the measures as one hierarchy whose member keys are boxed int measure indexes.
		/// </summary>
		internal class MeasuresHierarchyMetadata : HierarchyMetadata
		{
			readonly Dictionary<string, MeasureMetadata> _measures;

			/// <summary>
			/// The default member is the measure with Index 0, so First throws
			/// InvalidOperationException if no measure has that index.
			/// </summary>
			internal MeasuresHierarchyMetadata(Dictionary<string, MeasureMetadata> measures)
				: base(
						"[Measures]", null, null,
						measures.Values.Where((meas) => meas.Index == 0).First().UniqueName,
						null, "[Measures].[MeasuresLevel]", null,
						null, CalculationTypes.None, null, null, null
				)
			{
				this._measures = measures;

				// The conversions are set after the base call because instance methods cannot be
				// passed from a constructor initializer, hence the nulls given to the base.
				ToUn = GetMeasureUniqueName;
				ToCap = GetMeasureCaption;
				FromUn = GetMeasureIndex;
			}

			private string GetMeasureUniqueName(object o)
			{
				// Throws InvalidCastException if the key is not a boxed int. Example: index 2
				// whose unique name is "[Measures].[Sales]" gives "Sales".
				return GetMemberPartFromUniqueName(_measures.Values.Where((meas) => meas.Index == (int)o).First().UniqueName);
			}

			private string GetMeasureCaption(object o)
			{
				return _measures.Values.Where((meas) => meas.Index == (int)o).First().Caption;
			}

			/// <summary>
			/// Tries three matches in turn: the dictionary key, then the caption ignoring case in
			/// the current culture, then a unique name ending with the bracketed, escaped name.
			/// Example: "sales" misses the key, matches a caption "Sales", and returns that
			/// measure's Index.
			/// </summary>
			private object GetMeasureIndex(string un)
			{
				MeasureMetadata mm;
				if (!_measures.TryGetValue(un, out mm))
				{
					// Try to find the caption instead
					mm = _measures.Values.Where(m => String.Equals(m.Caption, un, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
					if (mm == null)
					{
						// Try to find the UniqueName instead
						mm = _measures.Values.Where(m => m.UniqueName.EndsWith("[" + StringToUniqueName(un) + "]", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
					}
				}
				// The only case that fails is when none of the three matches finds a measure; the
				// caller gets an ArgumentException.
				if (mm == null)
					throw new ArgumentException("Could not find " + un);

				return mm.Index;
			}
		}

		/// <summary>
		/// Index is the key that stands for this measure in the measures hierarchy.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{UniqueName}")]
		internal class MeasureMetadata
		{
			internal MeasureMetadata(string un, string cap, int idx, FieldMetadata field)
			{
				this.UniqueName = un;
				this.Caption = cap;
				this.Index = idx;
				this.Field = field;
			}

			public String UniqueName { get; private set; }
			public String Caption { get; private set; }
			public int Index { get; private set; }
			public FieldMetadata Field { get; private set; }
		}

		/// <summary>
		/// Raised by the builder to obtain the row schema of a source object; the handler puts its
		/// answer in the event's return value.
		/// </summary>
		public event EventHandler<EventArgsWithReturnValue<object, RowsetSchema>> GetSchema;
		internal virtual void OnGetSchema(object sender, EventArgsWithReturnValue<object, RowsetSchema> e)
		{
			// Raised with no null check, so an unsubscribed event throws NullReferenceException on
			// the first build.
			GetSchema(sender, e);
		}

		/// <summary>
		/// Asks the host for the CLR type a field has under a given calculation.
		/// </summary>
		public event EventHandler<EventArgsWithReturnValue<Tuple<object, CalculationTypes>, Type>> GetCalculationDataType;
		internal virtual void OnGetCalculationDataType(object sender, EventArgsWithReturnValue<Tuple<object, CalculationTypes>, Type> e)
		{
			GetCalculationDataType(sender, e);
		}

		/// <summary>
		/// The sender passes a query object together with an action; the handler runs the query and
		/// calls the action with the open reader. GetDimensionKeys depends on the handler calling
		/// it before returning.
		/// </summary>
		public event EventHandler<EventArgs<Tuple<object, Action<IDataReader>>>> GetDataReader;
		internal virtual void OnGetDataReader(object sender, EventArgs<Tuple<object, Action<IDataReader>>> e)
		{
			GetDataReader(sender, e);
		}

		/// <summary>
		/// Turns a source object into command text for GetCommandText; the value the handler sets
		/// is returned as is.
		/// </summary>
		public event EventHandler<EventArgsWithReturnValue<object, string>> GetCommand;
		internal virtual void OnGetCommandText(object sender, EventArgsWithReturnValue<object, string> e)
		{
			GetCommand(sender, e);
		}

		protected override object CreateConnectionObject(Connection Conn, DataAccessorBase.SessionHandling sessionHandling)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Only session calculations are affected; registered databases and cached pivots remain.
		/// </summary>
		protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
		{
			if (!keepClientSessions)
				_calculations.Clear();
		}

		protected override void CloseConnection(Connection Conn, bool keepSessions)
		{
		}

		/// <summary>
		/// Pivots are cleared before the session is removed, because ClearPivotInfo needs each
		/// DatabaseInfo, which can no longer be reached once the session bucket is gone.
		/// </summary>
		public override void CloseSession(string SessionID)
		{
			Dictionary<string, DatabaseInfo> dbs;
			if (_databases.TryGetValue(SessionID, out dbs))
			{
				foreach (var db in dbs.Values)
				{
					ClearPivotInfo(db);
				}
			}
			_databases.Remove(SessionID);

			base.CloseSession(SessionID);
		}

		/// <summary>
		/// Drops this database's pivot before the base clears its own cache, so the next metadata
		/// read rebuilds both.
		/// </summary>
		public override void ClearCache(Connection Conn)
		{
			ClearPivotInfo(Conn);

			base.ClearCache(Conn);
		}

		/// <summary>
		/// Drops the pivot of every database in every session.
		/// </summary>
		public override void ClearCache()
		{
			foreach (var db in _databases.Values.SelectMany(session => session.Values, (session, db) => db))
			{
				ClearPivotInfo(db);
			}
		}

		/// <summary>
		/// Reports the version of the NReco.PivotData assembly, read once and then kept in _ver.
		/// </summary>
		public override string GetServerVersionString(Connection Conn)
		{
			if (_ver == null)
			{
				_ver = typeof(NReco.PivotData.IPivotData).Assembly.GetName().Version;
			}
			return _ver.ToString();
		}

		private Version _ver;

		/// <summary>
		/// Sets, member properties and actions always come back empty; any schema not listed throws
		/// NotImplementedException.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			if (Schema == Schemas.Catalogs)
				return CreateCatalogs(Conn);

			if (Schema == Schemas.Cubes)
				return CreateCubes(Conn);

			if (Schema == Schemas.Hierarchies)
				return CreateHierarchies(Conn);

			if (Schema == Schemas.Dimensions)
				return CreateDimensions(Conn);

			if (Schema == Schemas.Sets)
				return _emptyMetadata;

			if (Schema == Schemas.Levels)
				return CreateLevels(Conn);

			if (Schema == Schemas.Measures)
				return CreateMeasures(Conn);

			if (Schema == Schemas.MemberProperties)
				return _emptyMetadata;

			if (Schema == Schemas.Actions)
				return _emptyMetadata;

			throw new NotImplementedException();
		}

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, String Schema, params Tuple<string, object>[] Restrictions)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Each branch takes the full rowset from the base and picks one row by the restriction at
		/// a fixed position: catalog 0, cube 2, dimension 4, hierarchy 5, level 6, measure 4.
		/// Members are made directly from restriction 8 instead.
		/// </summary>
		protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			try
			{
				if (Schema == Schemas.Catalogs)
				{
					var dbs = GetCatalogs(Conn);
					return FindMetadataRow(dbs, Restrictions, "CATALOG_NAME", 0);
				}

				if (Schema == Schemas.Cubes)
				{
					var cubes = GetCubes(Conn);
					return FindMetadataRow(cubes, Restrictions, "CUBE_NAME", 2);
				}

				if (Schema == Schemas.Dimensions)
				{
					// Maintain the convention of a dimension row
					var dims = GetDimensions(Conn);
					return FindMetadataRow(dims, Restrictions, "DIMENSION_UNIQUE_NAME", 4);
				}

				if (Schema == Schemas.Hierarchies)
				{
					var hiers = GetHierarchies(Conn);
					return FindMetadataRow(hiers, Restrictions, "HIERARCHY_UNIQUE_NAME", 5);
				}

				if (Schema == Schemas.Levels)
				{
					var levels = GetLevels(Conn);
					return FindMetadataRow(levels, Restrictions, "LEVEL_UNIQUE_NAME", 6);
				}

				if (Schema == Schemas.Members)
				{
					return CreateMember(Conn, Restrictions);
				}

				if (Schema == Schemas.Measures)                  
				{
					var meas = GetMeasures(Conn);
					return FindMetadataRow(meas, Restrictions, "MEASURE_UNIQUE_NAME", 4);
				}

				throw new System.NotImplementedException();
			}
			catch (MetadataException)
			{
				return null;
			}
		}

		/// <summary>
		/// MOLAP and in-memory databases hand over their prepared data source; ROLAP builds a query
		/// from the report. Either way the GetCommand handler turns the source into text.
		/// </summary>
		public override string GetCommandText(Report Report)
		{
			Database db = GetDatabase(Report.Connection);

			object source = null;

			switch (db.StorageMode)
			{
				case StorageModes.Molap:
				case StorageModes.InMemory:
					source = db.PreparedDataSource; // from schema
					break;
				case StorageModes.Rolap:
					// The cast holds because CreatePivotBuilder returns a RolapPivotBuilder for
					// every mode other than Molap and InMemory.
					source = ((RolapPivotBuilder)CreatePivotBuilder(Report.Connection)).CreateQuery(Report);
					break;
				default:
					throw new NotImplementedException();
			}

			EventArgsWithReturnValue<object, String> e = new EventArgsWithReturnValue<object, string>(source);
			OnGetCommandText(this, e);
			return e.Value;
		}

		/// <summary>
		/// Picks the executor by storage mode; each executor reads the whole result into the
		/// handler.
		/// </summary>
		public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
		{
			Database db = GetDatabase(Report.Connection);

			QueryExecution.ReportExecutor executor = null;

			switch (db.StorageMode)
			{
				case StorageModes.Molap:
				case StorageModes.InMemory:
					executor = new QueryExecution.ReportExecutor(this, Report);
					break;

				case StorageModes.Rolap:
					executor = new QueryExecution.ReportExecutorRolap(this, Report);
					break;

				default:
					throw new NotImplementedException();
			}

			executor.ReadAll(Handler);
		}

		/// <summary>
		/// Multidimensional layouts go to the base, which can call back into the overload above.
		/// </summary>
		public override void ExecuteQueryReader(Report Report, RowsetReaderHandler Handler)
		{
			Report.LayoutTypes layout = Report.LayoutType;

			switch (layout)
			{
				case Report.LayoutTypes.MultiDimensional:
					base.ExecuteQueryReader(Report, Handler);
					break;

				case Report.LayoutTypes.Relational:
					// A relational layout wraps the row handler so that the report runs through
					// the same executors as a multidimensional one.
					QueryToRowsetReaderConvertor handler = new QueryToRowsetReaderConvertor(
							CurrentCulture, Handler, this, Report.Connection, null);

					this.ExecuteQueryReader(Report, handler);

					break;

				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// No exception is translated; errors reach callers unchanged.
		/// </summary>
		protected override bool TryConvertException(Exception originalEx, out Exception newException)
		{
			newException = null;
			return false;
		}

		/// <summary>
		/// Asks for every child in one page.
		/// </summary>
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, String UniqueName)
		{
			return GetMemberChildrenImpl(Conn, UniqueName, 0, Int32.MaxValue);
		}

		/// <summary>
		/// Only All members have children here, namely the members level of their hierarchy; any
		/// other name, a leaf member included, gets the shared empty list.
		/// </summary>
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, String UniqueName, long start, long count)
		{
			PivotMetadata meta = GetPivotMetadata(Conn);
			foreach (var hierMeta in meta.HierarchyMetadata.Values)
			{
				if (UniqueName == hierMeta.AllMemberUniqueName)
				{
					return base.GetLevelMembers(Conn, hierMeta.MembersLevelUniqueName, start, count);
				}
			}
			return _emptyMetadata;
		}

		/// <summary>
		/// Resolves the level unique name to its hierarchy and level number through the level
		/// properties, then lists that level.
		/// </summary>
		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, String UniqueName)
		{
			var lvlPropMap = GetLevelProps(Conn, UniqueName);

			return GetLevelMembers(Conn, lvlPropMap["HIERARCHY_UNIQUE_NAME"], Int32.Parse(lvlPropMap["LEVEL_NUMBER"]));
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, String UniqueName, long start, long count)
		{
			var lvlPropMap = GetLevelProps(Conn, UniqueName);
			return GetLevelMembers(Conn, lvlPropMap["HIERARCHY_UNIQUE_NAME"], Int32.Parse(lvlPropMap["LEVEL_NUMBER"]), (int)start, (int)count);
		}

		/// <summary>
		/// Shows the whole level as a single page.
		/// </summary>
		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, String Hierarchy, Int32 LevelNumber)
		{
			return GetLevelMembers(Conn, Hierarchy, LevelNumber, 0, Int32.MaxValue);
		}

		/// <summary>
		/// Level 0 is the single All member, and level 1 the paged key members. Measures are listed
		/// whatever level is asked, and paging applies only to level 1.
		/// </summary>
		private List<Dictionary<string, string>> GetLevelMembers(Connection Conn, String Hierarchy, Int32 LevelNumber, int start, int count)
		{
			List<Dictionary<string, string>> metadata;

			if (Hierarchy == "[Measures]")
			{
				metadata = CreateMeasureMembers(Conn);
			}
			else if (LevelNumber == 0)
			{
				string dimUn = GetHierProp(Conn, Hierarchy, "DIMENSION_UNIQUE_NAME");

				var allMem = CreateAllMember(dimUn, Hierarchy);
				metadata = new List<Dictionary<string, string>>()
				{
					allMem
				};
			}
			else if (LevelNumber == 1)
			{
				metadata = CreateMembers(Conn, Hierarchy, start, count);
			}
			else
			{
				// Any other level number throws, since no hierarchy has more than two levels.
				throw new ArgumentException("Invalid Level");
			}

			FixMetadata(Conn, Schemas.Members, metadata);

			return metadata;
		}

		protected override void InitSession(Connection Conn, string key)
		{
			throw new NotImplementedException();
		}

		protected override bool IsAdomdException(Exception ex)
		{
			return false;
		}

		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			errorCode = 0;
			return false;
		}

		public override object ExecuteNonQuery(Connection Conn, String Mdx)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteQueryReader(Connection Conn, String Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
		{
			throw new NotImplementedException();
		}

		public override Stream ExecuteQueryReader(Connection Conn, String Mdx)
		{
			throw new NotImplementedException();
		}

		public override Stream ExecuteQueryRowsetReader(Connection Conn, String Mdx)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteDataReader(Connection Conn, String Mdx, Action<IDataReader> action)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteQueryReader(Connection Conn, String Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteQueryRowsetReader(Connection Conn, String Mdx, RowsetReaderHandler Handler)
		{
			throw new NotImplementedException();
		}

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
		{
			throw new NotImplementedException();
		}

		protected override void DoExecuteWritebackAsync(object args)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Only TupleSetInstruction is handled; any other instruction returns without calling the
		/// handler.
		/// </summary>
		public override void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, QueryReaderHandler Handler)
		{
			Database db = GetDatabase(Conn);

			if (Instruction is TupleSetInstruction)
			{
				TupleSetInstruction tsi = (TupleSetInstruction)Instruction;

				switch (db.StorageMode)
				{
					case StorageModes.Molap:
					case StorageModes.InMemory:
						{
							QueryExecution.TupleSetExecutor executor = new QueryExecution.TupleSetExecutor(this, Conn, tsi);

							executor.ReadAll(Handler);
							break;
						}

					case StorageModes.Rolap:
						{
							// ROLAP tuple sets are turned into a report, and the handler is
							// wrapped so rows are matched back to the requested tuples.
							QueryExecution.TupleSetConvertor convertor = new QueryExecution.TupleSetConvertor(this);

							bool matchAllTuples;
							Report report = convertor.Convert(Conn, tsi, out matchAllTuples);

							QueryExecution.TupleSetHandler th = new QueryExecution.TupleSetHandler(tsi, Handler);
							th.MatchAllTuples = matchAllTuples;
							// Init runs after MatchAllTuples is set, before any row reaches the
							// wrapper.
							th.Init();

							// Goes through the Report overload, which switches on the storage mode
							// again and picks the ROLAP report executor.
							ExecuteQueryReader(report, th);
							break;
						}

					default:
						throw new NotImplementedException();
				}
			}
		}

		/// <summary>
		/// Creates both dictionary levels on demand, so it never returns null; it needs XL3_DB_GUID
		/// on the connection.
		/// </summary>
		internal SessionCalculationCollection GetSessionCalculations(Connection conn)
		{
			Dictionary<string, SessionCalculationCollection> sessionCals;
			if (!_calculations.TryGetValue(conn.SessionID, out sessionCals))
			{
				sessionCals = new Dictionary<string, SessionCalculationCollection>();
				_calculations.Add(conn.SessionID, sessionCals);
			}

			string dbKey = GetDbKey(conn);
			SessionCalculationCollection dbCals;
			if (!sessionCals.TryGetValue(dbKey, out dbCals))
			{
				dbCals = new SessionCalculationCollection();
				sessionCals.Add(dbKey, dbCals);
			}

			return dbCals;
		}

		/// <summary>
		/// The stored object is the one the collection reads back from the calculation's XML, not
		/// the caller's instance. The cached pivot is then dropped so the new member appears.
		/// </summary>
		private void RegisterSessionCalc(Connection conn, ISessionCalculation calc)
		{
			SessionCalculationCollection cals = GetSessionCalculations(conn);

			ISessionCalculation sc = cals.ReadScript(calc.Xml);
			cals.Add(sc);

			OnCalcObjectsChanged(conn);
		}

		/// <summary>
		/// Removes only the first entry whose declaration matches. When nothing matches, the pivot
		/// is kept and no change is signalled.
		/// </summary>
		private void UnregisterSessionCalc(Connection conn, ISessionCalculation calc)
		{
			SessionCalculationCollection cals = GetSessionCalculations(conn);

			int i = cals.FindIndex((c) => c.DeclarationMatches(calc));
			if (i != -1)
			{
				cals.RemoveAt(i);
				OnCalcObjectsChanged(conn);
			}
		}

		/// <summary>
		/// The pivot is dropped before the base is told, so anything the base triggers rebuilds
		/// with the new calculations.
		/// </summary>
		protected override void OnCalcObjectsChanged(Connection Conn)
		{
			ClearPivotInfo(Conn);

			base.OnCalcObjectsChanged(Conn);
		}

		/// <summary>
		/// The expression is compiled first, so an expression that throws there is never
		/// registered.
		/// </summary>
		public override void RegisterCalcMember(Connection Conn, SessionMember Member)
		{
			List<String> referencedUniqueNames;
			CalculationAnalyser.GetCompiledMdxExpression(Member.Expression, out referencedUniqueNames);

			RegisterSessionCalc(Conn, Member);
		}

		protected override void RegisterCalcMember(Connection Conn, String UniqueName, CustomInstruction Create, ISessionCalculation Calc)
		{
			throw new NotImplementedException();
		}

		protected override void RegisterCalcMember(Connection Conn, String UniqueName, CustomInstruction Create, CustomInstruction Drop, bool DropIfExists, bool IgnoreDropErrors, ISessionCalculation Calc)
		{
			throw new NotImplementedException();
		}

		public override void RegisterCalcSet(Connection Conn, SessionSet Set)
		{
			throw new NotImplementedException();
		}

		protected override void RegisterCalcSet(Connection Conn, String UniqueName, CustomInstruction Create, ISessionCalculation Calc)
		{
			throw new NotImplementedException();
		}

		protected override void RegisterCalcSet(Connection Conn, String UniqueName, CustomInstruction Create, CustomInstruction Drop, bool DropIfExists, bool IgnoreDropErrors, ISessionCalculation Calc)
		{
			throw new NotImplementedException();
		}

		public override void RegisterCalcScript(Connection Conn, SessionScript Script)
		{
			throw new NotImplementedException();
		}

		public override void RegisterCalcScript(Connection Conn, CustomInstruction mdxScript, SessionScript Script)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Removal is by declaration match through UnregisterSessionCalc.
		/// </summary>
		public override void UnregisterCalcMember(Connection Conn, SessionMember Member, bool IgnoreErrors)
		{
			UnregisterSessionCalc(Conn, Member);
		}

		public override void UnregisterCalcMember(Connection Conn, String UniqueName, CustomInstruction Drop, bool IgnoreErrors)
		{
			throw new NotImplementedException();
		}

		public override void UnregisterCalcSet(Connection Conn, SessionSet Set, bool IgnoreErrors)
		{
			throw new NotImplementedException();
		}

		public override void UnregisterCalcSet(Connection Conn, String UniqueName, CustomInstruction Drop, bool IgnoreErrors)
		{
			throw new NotImplementedException();
		}

		#region Metadata Schemas

		/// <summary>
		/// One row per database that GetDatabases returns for the connection, with an empty
		/// description.
		/// </summary>
		private List<Dictionary<string, string>> CreateCatalogs(Connection conn)
		{
			List<Dictionary<string, string>> dbProps = new List<Dictionary<string, string>>();

			foreach (Database db in GetDatabases(conn))
			{
				var dbMap = CreateMetadataDictionary();
				dbMap.Add("CATALOG_NAME", db.Name);
				dbMap.Add("DESCRIPTION", "");
				dbProps.Add(dbMap);
			}

			return dbProps;
		}

		/// <summary>
		/// One row per cube of the connection's database; the catalog name comes from the
		/// connection, not from the database object.
		/// </summary>
		private List<Dictionary<string, string>> CreateCubes(Connection conn)
		{
			Database db = GetDatabase(conn);

			List<Dictionary<string, string>> cubeProps = new List<Dictionary<string, string>>();

			foreach (Cube cube in db.Cubes)
			{
				Dictionary<string, string> cubeMap = CreateMetadataDictionary();
				cubeMap.Add("CATALOG_NAME", conn.Database.Value); // The catalog to which the base cube or virtual cube belongs. This element might not be present if the provider does not support multiple catalogs in a database.
				cubeMap.Add("CUBE_NAME", cube.Name); // The name of the base cube or virtual cube. If it is an empty string, the cube is nameless.
				cubeMap.Add("CUBE_CAPTION", cube.Name); // A label or a caption associated with the base or virtual cube.
				cubeMap.Add("DESCRIPTION", null); // A human-readable description of the base or virtual cube. This element may be missing. The structure and interpretation of the description is provider-specific.
				cubeMap.Add("IS_DRILLTHROUGH_ENABLED", AccessorBase.BoolToSchemaString(false)); // True if the DRILLTHROUGH statement is supported against the cube.
				cubeMap.Add("IS_WRITE_ENABLED", AccessorBase.BoolToSchemaString(false)); // True if UPDATE CUBE statement is supported against the cube.
				cubeMap.Add("LAST_DATA_UPDATE", DateTime.Now.ToString("G", CultureInfo.InvariantCulture)); // Date/time when the cube was last processed. Reflects any calculations to be performed as well.
				cubeMap.Add("XL3_MEASURES_HIERARCHY_UNIQUE_NAME", "[Measures]"); // Given here, as the base class would look for it among the measures, whose listing (CreateMeasures) asks for it in turn.
				cubeProps.Add(cubeMap);
			}

			return cubeProps;
		}

		/// <summary>
		/// Measures always takes ordinal 0, and the dimensions that PivotBuilder.CreateDimension
		/// accepts follow in cube order. Example: dimensions A, B and C with B rejected give
		/// Measures 0, A 1, C 2.
		/// </summary>
		private List<Dictionary<string, string>> CreateDimensions(Connection conn)
		{
			Cube cube = GetCube(conn);

			List<Dictionary<string, string>> dimProps = new List<Dictionary<string, string>>();

			int ordinal = 0;

			// Measures hierarchy
			Dictionary<string, string> measDimMap = CreateMetadataDictionary();
			measDimMap.Add("DIMENSION_CAPTION", "Measures");
			measDimMap.Add("DIMENSION_UNIQUE_NAME", "[Measures]");
			measDimMap.Add("DEFAULT_HIERARCHY", "[Measures]");
			measDimMap.Add("DIMENSION_TYPE", ((int)DimensionTypes.Measures).ToString());
			measDimMap.Add("DIMENSION_ORDINAL", ordinal.ToString());
			dimProps.Add(measDimMap);

			ordinal++;

			// Now the dimensions
			var dims = from d in cube.Dimensions
					   where PivotBuilder.CreateDimension(d)
					   select d;

			foreach (PivotDefinition.Dimension dim in dims)
			{
				// Falls back to the first hierarchy when no default is set, so a dimension with
				// neither a default nor hierarchies throws here.
				string defHier = String.IsNullOrEmpty(dim.DefaultHierarchy) ? dim.Hierarchies[0].UniqueName : dim.DefaultHierarchy;

				Dictionary<string, string> dimMap = CreateMetadataDictionary();
				dimMap.Add("DIMENSION_CAPTION", dim.Caption);
				dimMap.Add("DIMENSION_UNIQUE_NAME", dim.UniqueName);
				dimMap.Add("DEFAULT_HIERARCHY", defHier);
				dimMap.Add("DIMENSION_TYPE", ((int)DimensionTypes.Standard).ToString());
				dimMap.Add("DIMENSION_ORDINAL", ordinal.ToString());
				dimProps.Add(dimMap);

				ordinal++;
			}

			return dimProps;
		}

		/// <summary>
		/// Same filter as CreateDimensions plus PivotBuilder.CreateHierarchy, so the two listings
		/// agree on which dimensions exist.
		/// </summary>
		private List<Dictionary<string, string>> CreateHierarchies(Connection conn)
		{
			Cube cube = GetCube(conn);

			var dimHiers = from d in cube.Dimensions
						   where PivotBuilder.CreateDimension(d)
						   from h in d.Hierarchies
						   where PivotBuilder.CreateHierarchy(h)
						   select Tuple.Create(d, h);

			List<Dictionary<string, string>> hierProps = new List<Dictionary<string, string>>();

			int ordinal = 0;

			// Measure Hierarchy First

			Dictionary<string, string> measHierMap = CreateMetadataDictionary();
			measHierMap.Add("HIERARCHY_CAPTION", "Measures");
			measHierMap.Add("HIERARCHY_UNIQUE_NAME", "[Measures]");
			measHierMap.Add("DIMENSION_UNIQUE_NAME", "[Measures]");
			// The measures hierarchy has no All member; its default is the cube's first measure.
			measHierMap.Add("DEFAULT_MEMBER", cube.Measures[0].UniqueName);
			measHierMap.Add("ALL_MEMBER", null);
			measHierMap.Add("DIMENSION_TYPE", ((int)DimensionTypes.Measures).ToString());
			measHierMap.Add("HIERARCHY_ORIGIN", "0");
			measHierMap.Add("HIERARCHY_ORDINAL", ordinal.ToString());
			measHierMap.Add("HIERARCHY_DISPLAY_FOLDER", null);
			measHierMap.Add("HIERARCHY_CARDINALITY", "1");
			hierProps.Add(measHierMap);

			ordinal++;

			foreach (var dh in dimHiers)
			{
				Dictionary<string, string> hierMap = CreateMetadataDictionary();
				hierMap.Add("HIERARCHY_CAPTION", dh.Item2.Caption);
				hierMap.Add("HIERARCHY_UNIQUE_NAME", dh.Item2.UniqueName);
				hierMap.Add("DIMENSION_UNIQUE_NAME", dh.Item1.UniqueName);
				// Regular hierarchies use their All member as the default, and that All member is
				// also their root.
				hierMap.Add("DEFAULT_MEMBER", Metadata.GetAllMemberUniqueName(dh.Item2.UniqueName));
				hierMap.Add("ALL_MEMBER", Metadata.GetAllMemberUniqueName(dh.Item2.UniqueName));
				hierMap.Add("DIMENSION_TYPE", ((int)DimensionTypes.Standard).ToString());
				hierMap.Add("HIERARCHY_ORIGIN", "2");
				hierMap.Add("HIERARCHY_ORDINAL", ordinal.ToString());
				hierMap.Add("HIERARCHY_DISPLAY_FOLDER", dh.Item2.DisplayFolder);
				hierMap.Add("HIERARCHY_CARDINALITY", "1");
				hierProps.Add(hierMap);

				ordinal++;
			}

			return hierProps;
		}

		/// <summary>
		/// Built from the hierarchy rowset, so a hierarchy gets levels only if CreateHierarchies
		/// listed it.
		/// </summary>
		private List<Dictionary<string, string>> CreateLevels(Connection conn)
		{
			List<Dictionary<string, string>> lvlProps = new List<Dictionary<string, string>>();

			foreach (Dictionary<string, string> hierMap in GetHierarchies(conn))
			{
				// The measures hierarchy is recognised by its literal name and gets one level;
				// every other hierarchy gets an All level (0) and a members level (1).
				if (hierMap["HIERARCHY_UNIQUE_NAME"] == "[Measures]")
				{
					Dictionary<string, string> lvlMap = CreateMetadataDictionary();
					lvlMap.Add("LEVEL_UNIQUE_NAME", "[Measures].[MeasuresLevel]");
					lvlMap.Add("LEVEL_CAPTION", "Measures Level");
					lvlMap.Add("DIMENSION_UNIQUE_NAME", hierMap["DIMENSION_UNIQUE_NAME"]);
					lvlMap.Add("HIERARCHY_UNIQUE_NAME", hierMap["HIERARCHY_UNIQUE_NAME"]);
					lvlMap.Add("LEVEL_NUMBER", "0");
					lvlMap.Add("LEVEL_CARDINALITY", "1");
					lvlMap.Add("LEVEL_ORIGIN", "1"); // MeasuresLevel
					lvlProps.Add(lvlMap);
				}
				else
				{
					Dictionary<string, string> lvlMap = CreateMetadataDictionary();
					lvlMap.Add("LEVEL_UNIQUE_NAME", Metadata.GetAllLevelUniqueName(hierMap["HIERARCHY_UNIQUE_NAME"]));
					lvlMap.Add("LEVEL_CAPTION", "All Level");
					lvlMap.Add("DIMENSION_UNIQUE_NAME", hierMap["DIMENSION_UNIQUE_NAME"]);
					lvlMap.Add("HIERARCHY_UNIQUE_NAME", hierMap["HIERARCHY_UNIQUE_NAME"]);
					lvlMap.Add("LEVEL_NUMBER", "0");
					lvlMap.Add("LEVEL_CARDINALITY", "1");
					lvlMap.Add("LEVEL_ORIGIN", "2"); // All Level
					lvlProps.Add(lvlMap);

					lvlMap = CreateMetadataDictionary();
					lvlMap.Add("LEVEL_UNIQUE_NAME", Metadata.GetMembersLevelUniqueName(hierMap["HIERARCHY_UNIQUE_NAME"]));
					lvlMap.Add("LEVEL_CAPTION", hierMap["HIERARCHY_CAPTION"]);
					lvlMap.Add("DIMENSION_UNIQUE_NAME", hierMap["DIMENSION_UNIQUE_NAME"]);
					lvlMap.Add("HIERARCHY_UNIQUE_NAME", hierMap["HIERARCHY_UNIQUE_NAME"]);
					lvlMap.Add("LEVEL_NUMBER", "1");
					lvlMap.Add("LEVEL_CARDINALITY", "1");
					lvlMap.Add("LEVEL_ORIGIN", "2");
					lvlProps.Add(lvlMap);
				}
			}

			return lvlProps;
		}

		/// <summary>
		/// Matching is exact, ordinal string equality, and the first matching row wins.
		/// </summary>
		private Dictionary<string, string> FindMetadataRow(List<Dictionary<string, string>> metadata, object[] Restrictions, String UniqueNameField, int UniqueNameRestrictionPosition)
		{
			#region Get the Name from the Restrictions

			// A restriction array too short for the position, or a value that is not a string, is
			// treated like a missing name.
			string un = Restrictions.Length > UniqueNameRestrictionPosition ? Restrictions[UniqueNameRestrictionPosition] as string : null;
			if (un == null)
				throw new MetadataException("Invalid UniqueName");

			#endregion

			Dictionary<string, string> found = metadata.FirstOrDefault((d) => d[UniqueNameField] == un);

			if (found == null)
				throw new MetadataException("Could not find Metadata for " + un);

			return found;
		}

		/// <summary>
		/// Real measures come first, then session calculated members whose hierarchy is the
		/// measures hierarchy.
		/// </summary>
		private List<Dictionary<string, string>> CreateMeasures(Connection conn)
		{
			Cube cube = GetCube(conn);

			List<Dictionary<string, string>> measProps = new List<Dictionary<string, string>>();

			// Measures
			foreach (Measure meas in cube.Measures)
			{
				Dictionary<string, string> measMap = CreateMetadataDictionary();
				measMap.Add("MEASURE_UNIQUE_NAME", meas.UniqueName);
				measMap.Add("MEASURE_CAPTION", meas.Caption);
				measMap.Add("DATA_TYPE", "5"); // Data type of the measure. Data type is DBTYPE_R8 = 5.
				measMap.Add("DEFAULT_FORMAT_STRING", meas.FormatString);
				measMap.Add("MEASURE_DISPLAY_FOLDER", meas.DisplayFolder);
				measMap.Add("DESCRIPTION", meas.Description);
				measProps.Add(measMap);
			}

			// Calculated Measures
			string measHier = GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			var sessMeasures = from sm in GetSessionCalculations(conn).OfType<SessionMember>()
							   where sm.HierarchyUniqueName == measHier
							   select sm;

			foreach (var sessMeas in sessMeasures)
			{
				Dictionary<string, string> measMap = CreateMetadataDictionary();
				// Calculated measures are listed under their cubeless unique name.
				measMap.Add("MEASURE_UNIQUE_NAME", sessMeas.GetCubelessCalculatedUniqueName());
				measMap.Add("MEASURE_CAPTION", sessMeas.Caption);
				measMap.Add("DATA_TYPE", "5"); // Data type of the measure. Data type is DBTYPE_R8 = 5.
				measMap.Add("DEFAULT_FORMAT_STRING", sessMeas.FormatString);
				measMap.Add("MEASURE_DISPLAY_FOLDER", sessMeas.DisplayFolder);
				measProps.Add(measMap);
			}

			return measProps;
		}

		/// <summary>
		/// Built anew on every call; CreateMember searches this list by unique name.
		/// </summary>
		private List<Dictionary<string, string>> CreateMeasureMembers(Connection conn)
		{
			Cube cube = GetCube(conn);

			List<Dictionary<string, string>> measProps = new List<Dictionary<string, string>>();

			// Measures
			string lvlUn = Metadata.GetMembersLevelUniqueName("[Measures]");
			// Real measures get the measure member type, and the calculated ones below get the
			// formula type.
			foreach (Measure meas in cube.Measures)
			{
				Dictionary<string, string> measMap = CreateMetadataDictionary();
				measMap.Add("MEMBER_UNIQUE_NAME", meas.UniqueName);
				measMap.Add("MEMBER_CAPTION", meas.Caption);
				measMap.Add("LEVEL_UNIQUE_NAME", lvlUn);
				measMap.Add("LEVEL_NUMBER", "1"); // MeasuresLevel - no other level
				measMap.Add("MEMBER_TYPE", ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_MEASURE).ToString());
				measMap.Add("DIMENSION_UNIQUE_NAME", "[Measures]");
				measMap.Add("HIERARCHY_UNIQUE_NAME", "[Measures]");
				measMap.Add("CHILDREN_CARDINALITY", "0"); // Number of immediate children that member has. For any member n, if n.CHILDREN_CARDINALITY is equal to 0, n is a leaf member.
				measMap.Add("PARENT_UNIQUE_NAME", null);
				measMap.Add("MEMBER_KEY", null);
				measMap.Add("XL3_HAS_CHILDREN", AccessorBase.BoolToSchemaString(false));
				measProps.Add(measMap);
			}

			// Calculated Measures
			string measHier = GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			var sessMeasures = from sm in GetSessionCalculations(conn).OfType<SessionMember>()
							   where sm.HierarchyUniqueName == measHier
							   select sm;

			foreach (var sessMeas in sessMeasures)
			{
				Dictionary<string, string> measMap = CreateMetadataDictionary();
				measMap.Add("MEMBER_UNIQUE_NAME", sessMeas.GetCubelessCalculatedUniqueName());
				measMap.Add("MEMBER_CAPTION", sessMeas.Caption);
				measMap.Add("LEVEL_UNIQUE_NAME", lvlUn);
				measMap.Add("LEVEL_NUMBER", "1"); // MeasuresLevel - no other level
				measMap.Add("MEMBER_TYPE", ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_FORMULA).ToString());
				measMap.Add("DIMENSION_UNIQUE_NAME", "[Measures]");
				measMap.Add("HIERARCHY_UNIQUE_NAME", "[Measures]");
				measMap.Add("CHILDREN_CARDINALITY", "0"); // Number of immediate children that member has. For any member n, if n.CHILDREN_CARDINALITY is equal to 0, n is a leaf member.
				measMap.Add("PARENT_UNIQUE_NAME", null);
				measMap.Add("MEMBER_KEY", null);
				measMap.Add("XL3_HAS_CHILDREN", AccessorBase.BoolToSchemaString(false));
				measProps.Add(measMap);
			}

			return measProps;
		}

		/// <summary>
		/// The member unique name is read from restriction 8.
		/// </summary>
		private Dictionary<string, string> CreateMember(Connection Conn, object[] Restrictions)
		{
			Cube cube = GetCube(Conn);

			#region Get the Key from the Restrictions

			string un = Restrictions.Length > 8 ? Restrictions[8] as string : null;
			if (un == null)
				throw new MetadataException("Invalid Unique Name");

			#endregion

			if (un.StartsWith("[Measures]"))
			{
				Dictionary<string, string> measMetadata = CreateMeasureMembers(Conn).FirstOrDefault((m) => m["MEMBER_UNIQUE_NAME"] == un);
				if (measMetadata == null)
					throw new MetadataException("Invalid Measure: " + un);

				return measMetadata;
			}
			else
			{
				// Takes the first hierarchy, in cube order, whose unique name is a prefix of the
				// member name; unlike the listings, no CreateDimension or CreateHierarchy filter
				// applies.
				var dimHier = (from d in cube.Dimensions
							   from h in d.Hierarchies
							   where un.StartsWith(h.UniqueName)
							   select Tuple.Create(d, h)).FirstOrDefault();

				if (dimHier == null)
					throw new MetadataException("Invalid Hierarchy from Unique Name");

				// The All member is made without building the pivot.
				if (un == Metadata.GetAllMemberUniqueName(dimHier.Item2.UniqueName))
				{
					return CreateAllMember(dimHier.Item1.UniqueName, dimHier.Item2.UniqueName);
				}
				else
				{
					PivotMetadata pm = GetPivotMetadata(Conn);
					HierarchyMetadata hm = pm.HierarchyMetadata[dimHier.Item2.UniqueName];

					// The key part is parsed with the hierarchy's own parser and must then equal
					// one of the hierarchy's keys by default object equality, so a key of another
					// type counts as not found.
					object val = ObjectFromUniqueName(hm, un);
					if (!GetDimensionKeys(Conn, dimHier.Item2.UniqueName).Contains(val))
						throw new MetadataException("Invalid Member: " + val);

					string dimUn = dimHier.Item1.UniqueName;
					string hierUn = dimHier.Item2.UniqueName;
					string lvlUn = Metadata.GetMembersLevelUniqueName(hierUn);
					string parentUn = Metadata.GetAllMemberUniqueName(hierUn);

					return CreateMember(dimUn, hierUn, lvlUn, parentUn, hm, val);
				}
			}
		}

		/// <summary>
		/// First throws InvalidOperationException when the hierarchy is not in the cube.
		/// </summary>
		private List<Dictionary<string, string>> CreateMembers(Connection Conn, String Hierarchy, int start, int count)
		{
			Cube cube = GetCube(Conn);

			List<Dictionary<string, string>> memberProps = new List<Dictionary<string, string>>();

			var dimHier = (from d in cube.Dimensions
						   from h in d.Hierarchies
						   where h.UniqueName == Hierarchy
						   select Tuple.Create(d, h)).First();

			// Other members
			PivotMetadata meta = GetPivotMetadata(Conn);
			HierarchyMetadata hierMeta = meta.HierarchyMetadata[dimHier.Item2.UniqueName];
			object[] dimKeys = GetDimensionKeys(Conn, dimHier.Item2.UniqueName);

			if (dimKeys.Length > 0)
			{
				string dimUn = dimHier.Item1.UniqueName;
				string hierUn = dimHier.Item2.UniqueName;
				string parentUn = Metadata.GetAllMemberUniqueName(hierUn);
				string lvlUn = Metadata.GetMembersLevelUniqueName(hierUn);

				// A page runs from start for at most count keys. Example: 10 keys, start 8, count
				// 5 give keys 8 and 9; a start at or past the end gives an empty list.
				for (int i = start; i < dimKeys.Length && i - start < count; i++)
				{
					Dictionary<string, string> memMap = CreateMember(dimUn, hierUn, lvlUn, parentUn, hierMeta, dimKeys[i]);
					memberProps.Add(memMap);
				}
			}

			return memberProps;
		}

		/// <summary>
		/// The caption comes from ToCap and the unique name from the level name plus ToUn's key
		/// part, so both follow the hierarchy's stringifiers.
		/// </summary>
		private Dictionary<string, string> CreateMember(string dimUn, string hierUn, string lvlUn, string parentUn, HierarchyMetadata meta, object val)
		{
			string cap = meta.ToCap(val);
			string mun = meta.ToUn(val);
			string munm = Metadata.GetMemberUniqueName(lvlUn, mun);

			Dictionary<string, string> memMap = CreateMetadataDictionary();
			memMap.Add("MEMBER_CAPTION", cap);
			memMap.Add("MEMBER_UNIQUE_NAME", munm);
			memMap.Add("LEVEL_UNIQUE_NAME", lvlUn);
			memMap.Add("LEVEL_NUMBER", "1");
			memMap.Add("MEMBER_TYPE", ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_REGULAR).ToString());
			memMap.Add("DIMENSION_UNIQUE_NAME", dimUn);
			memMap.Add("HIERARCHY_UNIQUE_NAME", hierUn);
			memMap.Add("CHILDREN_CARDINALITY", "0"); // Number of immediate children that member has. For any member n, if n.CHILDREN_CARDINALITY is equal to 0, n is a leaf member.
			memMap.Add("PARENT_UNIQUE_NAME", parentUn); // The All. All depends on the dimension and is whatever the schema builder assigns to the All attribute type.
			memMap.Add("MEMBER_KEY", null);
			memMap.Add("XL3_HAS_CHILDREN", AccessorBase.BoolToSchemaString(false));
			return memMap;
		}

		/// <summary>
		/// The caption "All" is a literal, and the member is always marked as having children, even
		/// when the hierarchy has no keys.
		/// </summary>
		private Dictionary<string, string> CreateAllMember(string dimUn, string hierUn)
		{
			String cap = "All";
			string lvlUn = Metadata.GetAllLevelUniqueName(hierUn);
			string mun = Metadata.GetAllMemberUniqueName(hierUn);

			Dictionary<string, string> memMap = CreateMetadataDictionary();
			memMap.Add("MEMBER_CAPTION", cap);
			memMap.Add("MEMBER_UNIQUE_NAME", mun);
			memMap.Add("LEVEL_UNIQUE_NAME", lvlUn);
			memMap.Add("LEVEL_NUMBER", "0");
			memMap.Add("MEMBER_TYPE", ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_ALL).ToString());
			memMap.Add("DIMENSION_UNIQUE_NAME", dimUn);
			memMap.Add("HIERARCHY_UNIQUE_NAME", hierUn);
			memMap.Add("CHILDREN_CARDINALITY", "1"); // Number of immediate children that member has. For any member n, if n.CHILDREN_CARDINALITY is equal to 0, n is a leaf member.
			memMap.Add("PARENT_UNIQUE_NAME", null);
			memMap.Add("MEMBER_KEY", null);
			memMap.Add("XL3_HAS_CHILDREN", AccessorBase.BoolToSchemaString(true));
			return memMap;
		}

		/// <summary>
		/// Throws KeyNotFoundException for a hierarchy that the pivot metadata lacks.
		/// </summary>
		internal object[] GetDimensionKeys(Connection Conn, String Hierarchy)
		{
			DatabaseInfo dbi = GetDatabaseInfo(Conn);
			HierarchyMetadata metadata = GetPivotMetadata(Conn).HierarchyMetadata[Hierarchy];
			if (dbi.Database.StorageMode == StorageModes.Rolap)
			{
				if (metadata.Keys == null)
				{
					List<Object> vals = new List<Object>();

					string fieldName = metadata.Field.Name;
					ITableQuery query = (ITableQuery)dbi.Database.PreparedDataSource;
					string orderBy = null;
					// A calculated hierarchy reads its keys from an expression over the field,
					// aliased "xl3_expr".
					if (metadata.Calculation != CalculationTypes.None)
					{
						string exprAlias = "xl3_expr";

						ExpressionQuery expr = new ExpressionQuery(query);
						expr.Expressions.Add(new ExpressionQuery.Expression(
							metadata.Field.Name, metadata.Calculation
							, exprAlias));

						CalculationTypes numberCalc = RelationalExtensions.GetNumberCalculation(metadata.Calculation);
						// When the calculation has a number counterpart, that is added as a second
						// expression and the keys are ordered by it.
						if (numberCalc != CalculationTypes.None)
						{
							string exprOrderAlias = "xl3_expr_order";

							expr.Expressions.Add(new ExpressionQuery.Expression(
								metadata.Field.Name, numberCalc
								, exprOrderAlias));

							orderBy = exprOrderAlias;
						}

						query = expr;
						fieldName = exprAlias;
					}

					ColumnQuery cq = new ColumnQuery(query, fieldName) { OrderBy = orderBy };
					// The database's RewriteQuery setting is carried over to the key query.
					cq.RewriteQuery = dbi.Database.RewriteQuery;

					// Collects the first column of each row. vals is read right after the event,
					// so keys count only if the handler calls this action before returning;
					// otherwise an empty array is cached.
					Action<IDataReader> readerAction = (reader) => 
					{
						while (reader.Read())
							vals.Add(reader[0]);
					};


					OnGetDataReader(this, new EventArgs<Tuple<object, Action<IDataReader>>>(
						Tuple.Create<object, Action<IDataReader>>(cq, readerAction)));

					metadata.Keys = vals.ToArray();
				}
				return metadata.Keys;
			}
			else
			{
				// The pivot data returns one key array per requested dimension; only one is asked
				// for, sorted by the hierarchy's comparer.
				Object[][] keys = (Object[][])GetPivotData(Conn).GetDimensionKeys(new String[] { Hierarchy }, new IComparer<Object>[] { metadata.Comparer });
				return keys[0];
			}
		}

		/// <summary>
		/// "CAPTION" is rewritten to "MEMBER_CAPTION" on the caller's parameters object itself. The
		/// search covers every level-1 member, and the property must be a column of the member
		/// rows.
		/// </summary>
		public override List<Dictionary<string,string>> SearchMembers(Connection Conn, String Hierarchy, MemberSearchParameters parameters, ReportDefinition.MemberProperty[] AdditionalProperties)
		{
			if (String.Equals(parameters.Property, "CAPTION", StringComparison.InvariantCultureIgnoreCase))
				parameters.Property = "MEMBER_CAPTION";

			StringComparison comp = WildcardHelper.GetCaseSensitivity(parameters.CaseSensitivity);
			Func<string, string, StringComparison, bool> predicate = WildcardHelper.GetPredicate(parameters.SearchType);

			return GetLevelMembers(Conn, Hierarchy, 1).Where(
					(Dictionary<string, string> mem) =>
						predicate(mem[parameters.Property], parameters.Value, comp)
				).ToList();
		}

		#endregion

		#region Stringify MDX Unique Names to Db Values

		// Passing in the Unique Name to the Schema Builder in the Key Columns
		// Allows us the correct Converter for the ToUn function at runtime
		// We know the Unique Name type from the mdx text instead of using the Type from the Table Schema

		private static String GetMemberPartFromUniqueName(String un)
		{
			// Key form: "[Product].[Product].&[42]" finds "].&[" at 17 and takes 2 characters from
			// 21, giving "42". Name form: "[Measures].[Sales]" finds "].[" at 9 and takes 5
			// characters from 12, giving "Sales".
			String un2;

			#region Remove the Level Name

			// [Hierarchy].[Level].&[Any Character]
			int ilvl = un.LastIndexOf("].&[");
			if (ilvl != -1)
				un2 = un.Substring(ilvl + 4, un.Length - ilvl - 5);
			else
			{
				// [Hierarchy].[Any Member Name]
				int i = un.LastIndexOf("].[");
				un2 = un.Substring(i + 3, un.Length - i - 4);
			}

			#endregion

			return un2;
		}

		/// <summary>
		/// Bracket escapes are left in place here; the parsers undo them.
		/// </summary>
		internal static object ObjectFromUniqueName(HierarchyMetadata info, String un)
		{
			String un2 = GetMemberPartFromUniqueName(un);

			object val = info.FromUn(un2);

			return val;
		}

		/// <summary>
		/// The success flag is dropped, so a name that resolves to nothing comes back as null.
		/// </summary>
		internal object ObjectFromUniqueNameOrCaption(Connection Conn, DataAccessor.HierarchyMetadata m, String un)
		{
			object val;
			TryGetObjectFromUniqueNameOrCaption(Conn, m, un, out val);
			return val;
		}

		/// <summary>
		/// Tried in order: a name under the hierarchy's unique name, a measures lookup, a free key,
		/// a caption match over all keys, then an alias.
		/// </summary>
		internal bool TryGetObjectFromUniqueNameOrCaption(Connection Conn, HierarchyMetadata m, String un, out object obj)
		{
			if (un != null && un.StartsWith(m.UniqueName))
			{
				// The All member maps to NReco.PivotData.Key.Empty; any other name under the
				// hierarchy is parsed from its key part.
				obj = un == m.AllMemberUniqueName ? NReco.PivotData.Key.Empty : ObjectFromUniqueName(m, un);
				return true;
			}
			else if (m.UniqueName == "[Measures]")
			{
				// GetMeasureIndex also accepts captions and bare names, so any text goes straight
				// to it.
				obj = m.FromUn(un);
				return true;
			}
			else if (m.AllowAnyKey)
			{
				// The raw text is parsed as a key with no check that it exists.
				obj = m.FromUn(un);
				return true;
			}
			else
			{
				// A linear scan in key order, compared with the base's string comparison; the
				// first key whose caption matches wins.
				foreach (object val in GetDimensionKeys(Conn, m.UniqueName))
				{
					if (String.Equals(m.ToCap(val), un, base.StringComparisonType))
					{
						obj = val;
						return true;
					}
				}

				String dimUn;
				// As a last step the base resolves an alias to a unique name, which is then
				// parsed.
				if (TryGetUniqueNameFromAlias(Conn, m.UniqueName, un, out dimUn))
				{
					obj = ObjectFromUniqueName(m, dimUn);
					return true;
				}

				obj = null;
				return false;
			}
		}

		/// <summary>
		/// Plain equality on both strings, so case must match.
		/// </summary>
		internal bool IsUniqueNameOrCaptionAllMember(HierarchyMetadata m, String un)
		{
			return (un == m.AllMemberUniqueName || un == m.AllMemberCaption);
		}

		/// <summary>
		/// Matches the exact type only, so nullable or other types fall through to ObjectToString.
		/// </summary>
		internal Func<object, String> GetMemberUniqueNameStringifier(Type t)
		{
			if (t == typeof(String))
				return StringToUniqueName;
			else if (t == typeof(Decimal))
				return DecimalToUniqueName;
			else if (t == typeof(Double))
				return DoubleToUniqueName;
			else if (t == typeof(Single))
				return FloatToUniqueName;
			else if (t == typeof(Int16))
				return ShortToUniqueName;
			else if (t == typeof(Int32))
				return IntToUniqueName;
			else if (t == typeof(Int64))
				return LongToUniqueName;
			else if (t == typeof(UInt16))
				return UShortToUniqueName;
			else if (t == typeof(UInt32))
				return UIntToUniqueName;
			else if (t == typeof(UInt64))
				return ULongToUniqueName;
			else if (t == typeof(Byte))
				return ByteToUniqueName;
			else if (t == typeof(DateTime))
				return DateTimeToUniqueName;
			else if (t == typeof(Boolean))
				return BoolToUniqueName;
			else
				return ObjectToString;
		}

		/// <summary>
		/// Captions follow CurrentCulture, while unique names stay culture-invariant so they parse
		/// back the same anywhere.
		/// </summary>
		internal Func<object, String> GetMemberCaptionStringifier(Type t)
		{
			if (t == typeof(String))
				return StringToCaption;
			else if (t == typeof(Decimal))
				return DecimalToCaption;
			else if (t == typeof(Double))
				return DoubleToCaption;
			else if (t == typeof(Single))
				return FloatToCaption;
			else if (t == typeof(Int16))
				return ShortToCaption;
			else if (t == typeof(Int32))
				return IntToCaption;
			else if (t == typeof(Int64))
				return LongToCaption;
			else if (t == typeof(UInt16))
				return UShortToCaption;
			else if (t == typeof(UInt32))
				return UIntToCaption;
			else if (t == typeof(UInt64))
				return ULongToCaption;
			else if (t == typeof(Byte))
				return ByteToCaption;
			else if (t == typeof(DateTime))
				return DateTimeToCaption;
			else if (t == typeof(Boolean))
				return BoolToCaption;
			else
				return ObjectToString;
		}

		/// <summary>
		/// Each parser undoes the stringifier chosen for the same type; unknown types keep the key
		/// part as a plain string.
		/// </summary>
		internal Func<string, object> GetMemberUniqueNameParser(Type t)
		{
			if (t == typeof(String))
				return UniqueNameToString;
			else if (t == typeof(Decimal))
				return UniqueNameToDecimal;
			else if (t == typeof(Double))
				return UniqueNameToDouble;
			else if (t == typeof(Single))
				return UniqueNameToFloat;
			else if (t == typeof(Int16))
				return UniqueNameToShort;
			else if (t == typeof(Int32))
				return UniqueNameToInt;
			else if (t == typeof(Int64))
				return UniqueNameToLong;
			else if (t == typeof(UInt16))
				return UniqueNameToUShort;
			else if (t == typeof(UInt32))
				return UniqueNameToUInt;
			else if (t == typeof(UInt64))
				return UniqueNameToULong;
			else if (t == typeof(Byte))
				return UniqueNameToByte;
			else if (t == typeof(DateTime))
				return UniqueNameToDateTime;
			else if (t == typeof(Boolean))
				return UniqueNameToBool;
			else
				return UniqueNameToObject;
		}

		#region Promote Object to Unique Name
		// These are strict Converters
		// They will fail if the Object type does not match the Converter

		private static String DecimalToUniqueName(object o)
		{
			// Null and DBNull give an empty key part, which UniqueNameToDecimal turns back into
			// DBNull. Example: 1234.5m gives "1234.5".
			if (o != null && o != DBNull.Value)
				return ((Decimal)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		/// <summary>
		/// Captions use the accessor's culture, and nulls show the localized null caption.
		/// </summary>
		private String DecimalToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Decimal)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToDecimal(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Decimal.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String DoubleToUniqueName(object o)
		{
			// The "R" format gives a string that parses back to the same double, so member names
			// round-trip exactly.
			if (o != null && o != DBNull.Value)
				return ((Double)o).ToString("R", CultureInfo.InvariantCulture);
			else
				return "";
		}

		/// <summary>
		/// Example: 1234.5 reads "1234,5" under a culture that uses a comma as its decimal
		/// separator.
		/// </summary>
		private String DoubleToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Double)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToDouble(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Double.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String FloatToUniqueName(object o)
		{
			// "R" here keeps single values round-trippable, like the double case.
			if (o != null && o != DBNull.Value)
				return ((Single)o).ToString("R", CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String FloatToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Single)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToFloat(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Single.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String ShortToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Int16)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String ShortToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Int16)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToShort(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Int16.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String IntToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Int32)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String IntToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Int32)o).ToString(CurrentCulture);
			else
			return NullCaption;
		}

		private static Object UniqueNameToInt(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Int32.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String LongToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Int64)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String LongToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Int64)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToLong(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Int64.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String UShortToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((UInt16)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String UShortToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((UInt16)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToUShort(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return UInt16.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String UIntToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((UInt32)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String UIntToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((UInt32)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToUInt(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return UInt32.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String ULongToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((UInt64)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String ULongToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((UInt64)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToULong(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return UInt64.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String ByteToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((byte)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String ByteToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((byte)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToByte(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Byte.Parse(s, CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String DateTimeToUniqueName(object o)
		{
			// Only the date is kept, so values that differ only in time of day share one unique
			// name and parse back as midnight of that day.
			if (o != null && o != DBNull.Value)
				return ((DateTime)o).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String DateTimeToCaption(object o)
		{
			// Uses the culture's short date pattern, so captions also hide the time of day.
			if (o != null && o != DBNull.Value)
				return ((DateTime)o).ToString(CurrentCulture.DateTimeFormat.ShortDatePattern, CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToDateTime(String s)
		{
			// Parses only the exact "yyyy-MM-dd" form; any other shape throws FormatException.
			if (!String.IsNullOrEmpty(s))
				return DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			else
				return DBNull.Value;
		}

		private static String BoolToUniqueName(object o)
		{
			// Gives "True" or "False"; Boolean.Parse reads either case back.
			if (o != null && o != DBNull.Value)
				return ((Boolean)o).ToString(CultureInfo.InvariantCulture);
			else
				return "";
		}

		private String BoolToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
				return ((Boolean)o).ToString(CurrentCulture);
			else
				return NullCaption;
		}

		private static Object UniqueNameToBool(String s)
		{
			if (!String.IsNullOrEmpty(s))
				return Boolean.Parse(s);
			else
				return DBNull.Value;
		}

		/// <summary>
		/// Null and DBNull strings map to this marker so the parser can tell them apart from real
		/// text.
		/// </summary>
		private const String NullUniqueName = "XL3NullMember";

		private static String StringToUniqueName(object o)
		{
			if (o != null && o != DBNull.Value)
			{
				// Closing brackets are doubled so the value fits inside a bracketed unique name:
				// "A]B" becomes "A]]B", and UniqueNameToString reverses it.
				return o.ToString().Replace("]", "]]");
			}
			return NullUniqueName;
		}

		private static String StringToCaption(object o)
		{
			if (o != null && o != DBNull.Value)
			{
				return o.ToString();
			}
			return NullCaption;
		}

		private static Object UniqueNameToString(String s)
		{
			String un = s.Replace("]]", "]");
			// The check runs after unescaping, so a real value whose text equals the marker also
			// parses to DBNull.
			if (un == NullUniqueName)
				return DBNull.Value;
			return un;
		}

		/// <summary>
		/// Serves both unique names and captions of unhandled types; null gives an empty string,
		/// not the null caption.
		/// </summary>
		private static String ObjectToString(object o)
		{
			if (o != null && o != DBNull.Value)
				return o.ToString();
			else
				return "";
		}

		/// <summary>
		/// The key part is kept as a string; it equals a stored key only if that key is the same
		/// string.
		/// </summary>
		private static Object UniqueNameToObject(String s)
		{
			return s;
		}

		#endregion

		#endregion
	}
}
