using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Xml;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Client.ConnectionResolvers;
using TalmeVio.Data.JoinedQueries;
using TalmeVio.Data.OfflineCubeExport;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Identity;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;
using CalculatedMember = TalmeVio.Data.ReportDefinition.CalculatedMember;
using Metadata = TalmeVio.Data.MetadataColumns.Metadata;

namespace TalmeVio.Data
{
    /// <summary>
    /// Provides the data engine for the equivalent <see cref="TalmeVio.WorkbookData.Workbook"/> instance.
    /// </summary>
    public partial class DataEngine : IDisposable, IDataAccessorProvider, IDataAccessorContext, IDataAccessorRegistrar, ITableQueryHandlers, IRawDataEngine
    {
        /// <summary>
        /// This constructor sets only the logger. Settings, caches, aliases, accessors and
        /// resolvers stay null or empty, so most members cannot be used on an instance built this
        /// way.
        /// </summary>
        internal DataEngine()
        {
            _logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        /// <summary>
        /// Alternative constructor which takes an internationalisation setting.
        /// </summary>
        /// <param name="currentCulture"></param>
        /// <param name="logger">Optional: Used to supply an already configured logger. If not specified a new logger will be created</param>
        /// <param name="httpClient">Optional: Used to supply an already configured HttpClient. If not specified a new httpClient will be created</param>
        public DataEngine(CultureInfo currentCulture, ITalmeVioLogger logger = null, IHttpClient httpClient = null)
        {
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            _httpClient = httpClient;
            CurrentCulture = currentCulture;

            // Settings are created first because accessor registration below may set settings
            // before any accessor exists.
            Settings = new SettingsAccessor(this);
            _lazySettings = new Dictionary<ConnectionType, object>();
            _lazyRelSettings = new Dictionary<RelationalConnectionType, object>();

            _userCache = new UserCache(currentCulture);
            _aliases = new ConnectionAliasCollection();
            // Both flags start from the AccessorBase values and are copied to each accessor when
            // it is created. Changing them later on the engine pushes the new value only to
            // accessors already created.
            _allowUncheckedCacheAccess = AccessorBase.AllowUncheckedCacheAccess;
            _useCaseSensitiveMetadataKeys = AccessorBase.UseCaseSensitiveMetadataKeys;

            // Built-in accessors are registered in the constructor, before anything can create an
            // accessor, so EnsureCanRegister passes.
            RegisterBuiltInAccessors(this);

            RegisterResolvers();

            // Subscribing to a static event keeps this engine reachable until Dispose removes the
            // handler.
            ApplicationCache.ClearCache += ApplicationCache_ClearCache;

        }

        private void RegisterBuiltInAccessors(IDataAccessorRegistrar registrar)
        {
            // The linked-table accessor comes from the service provider and can be null if nothing
            // is registered there. CreateAccessor then skips initialisation for a null result.
            registrar.Register(RelationalConnectionType.TalmeVioLinkedTable, _ => CreateExternalITableQueryAccessor(), null);
            // The joined-query accessor gets this engine so it can run its sub-queries back
            // through the same routing, licensing and caches.
            registrar.Register(RelationalConnectionType.JoinedTable, _ => new JoinedQueryAccessor(CurrentCulture, this), null);
        }

        /// <summary>
        /// Creates the external table-query accessor through the service provider, passing the current culture.
        /// </summary>
        private IExternalAccessor CreateExternalITableQueryAccessor()
        {
            // TryGetInstance leaves accessor null when no implementation is registered, and that
            // null is returned to the caller.
            ServiceProvider.Current.TryGetInstance<IExternalAccessor>(out var accessor,
                new ServiceProvider.TypedParameter(typeof(CultureInfo), CurrentCulture));
            return accessor;
        }

        #region IDataAccessorRegistrar

        private IDataAccessor CreateAccessor(Func<IDataAccessorContext, IDataAccessor> factory, ConnectionType settingsKey)
        {
            // Factories are given this engine as the IDataAccessorContext, which provides the
            // culture, logger, HTTP client and table-query handlers.
            var accessor = factory(this);
            // Initialisation uses the resolved settings key, so an accessor shared by several keys
            // takes its settings from the owning key only.
            if (accessor != null) InitLazyAccessor(accessor, settingsKey);
            return accessor;
        }

        private IRelationalAccessor CreateAccessor(Func<IDataAccessorContext, IRelationalAccessor> factory, RelationalConnectionType settingsKey)
        {
            var accessor = factory(this);
            if (accessor != null) InitLazyRelationalAccessor(accessor, settingsKey);
            return accessor;
        }

        void IDataAccessorRegistrar.Register(IReadOnlyList<ConnectionType> keys, Func<IDataAccessorContext, IDataAccessor> factory, ConnectionType? settingsKey)
        {
            // Registration is refused once any accessor has been created. Otherwise settings,
            // caches and event hooks applied at creation would already be fixed for the old
            // factory.
            EnsureCanRegister();
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            // Keys are copied to an array so that changing the caller's list later cannot change
            // what was registered.
            var k = keys?.ToArray() ?? throw new ArgumentNullException(nameof(keys));
            // Without an explicit settings key, the first key in the list owns the settings. The
            // other keys share that accessor and their own settings are ignored with a warning. An
            // empty key list gives default(ConnectionType).
            var resolvedSettingsKey = settingsKey ?? k.FirstOrDefault();
            // The factory runs lazily on first lookup, and one accessor instance serves every key
            // in the list.
            _accessors.Register(() => CreateAccessor(factory, resolvedSettingsKey), k);
            _settingsKeys.Add(resolvedSettingsKey);
        }

        void IDataAccessorRegistrar.Register(IReadOnlyList<RelationalConnectionType> keys, Func<IDataAccessorContext, IRelationalAccessor> factory, RelationalConnectionType? settingsKey)
        {
            EnsureCanRegister();
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            var k = keys?.ToArray() ?? throw new ArgumentNullException(nameof(keys));
            // A relational type may be either an alias or a registered accessor, never both. The
            // alias is checked here and the accessor is checked in RegisterRelationalAlias.
            foreach (var key in k)
                if (_relationalAliases.ContainsKey(key))
                    throw new ArgumentException($"{key} is already registered as an alias", nameof(keys));
            var resolvedSettingsKey = settingsKey ?? k.FirstOrDefault();
            _relationalAccessors.Register(() => CreateAccessor(factory, resolvedSettingsKey), k);
            _relationalSettingsKeys.Add(resolvedSettingsKey);
        }

        void IDataAccessorRegistrar.RegisterRelationalAlias(RelationalConnectionType type, ConnectionType target)
        {
            EnsureCanRegister();
            // Both the accessor map and the alias map are checked, so one relational type cannot
            // end up with two meanings.
            if (_relationalAccessors.IsRegistered(type) || _relationalAliases.ContainsKey(type))
                throw new ArgumentException($"{type} is already registered", nameof(type));
            _relationalAliases.Add(type, target);
        }

        private void EnsureCanRegister()
        {
            // Created lists only materialised accessors, so registering is allowed until the first
            // lookup forces one into existence.
            if (_accessors.Created.Any() || _relationalAccessors.Created.Any())
                throw new InvalidOperationException("Register data accessors before using the engine.");
        }

        private void RegisterResolvers()
        {
            _resolvers.Register(() => new ImsConnectionResolver(), ResolverTypes.Ims);
            _resolvers.Register(() => new TalmeVioDemoResolver(), ResolverTypes.TalmeVioDemo);
            _resolvers.Register(CreateSai360Resolver, ResolverTypes.Fenroro);
        }

        #endregion IDataAccessorRegistrar

        void ITableQueryHandlers.GetConnectionString(object sender, EventArgsWithReturnValue<object, string> e)
        {
            if (e.Data is ITableQuery query)
            {
                e.Value = GetConnectionString(query.RelationalConnection, true);
            }
        }

        void ITableQueryHandlers.GetOleDbOrOdbcConnectionString(object sender, EventArgsWithReturnValue<object, string> e)
        {
            if (e.Data is ITableQuery query)
            {
                e.Value = GetOleDbOrOdbcConnectionString(query.RelationalConnection, true);
            }
        }

        void ITableQueryHandlers.GetManagedProviderType(object sender, EventArgsWithReturnValue<object, string> e)
        {
            if (e.Data is ITableQuery query)
            {
                e.Value = GetManagedProviderType(query.RelationalConnection);
            }
        }

        /// <summary>
        /// Tests a given connection's connectivity.
        /// This is null safe for relational connections and will throw any errors encountered during testing.
        /// </summary>
        /// <param name="conn">Non-null connection to test for connectivity</param>
        public void TestConnectivity(IConnection conn)
        {
            // Connection goes through the full checks. A relational connection is tested by
            // opening a DbConnection and disposing it at once, so any open failure propagates.
            if (conn is Connection conn2)
            {
                var accessor = GetAccessor(conn2);
                accessor.TestConnectivity(conn2);
            }
            else if (conn is RelationalConnection conn3)
            {
                using (GetOpenDbConnection(conn3))
                { /* Do nothing */ }
            }
            else
            {
                // Only the two concrete connection types are supported. Null or any other
                // IConnection throws.
                throw new ArgumentException();
            }
        }

        public string GetSecurityTokenEndpoint(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                // These look up the accessor by type only. They skip resolution, licence, disabled
                // and server checks, so they work even when the server is marked down.
                return GetAccessor(conn.Type).GetSecurityTokenEndpoint(conn);
            }
            return null;
        }

        public string GetSecurityTokenResource(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                return GetAccessor(conn.Type).GetSecurityTokenResource(conn);
            }
            if (Conn is RelationalConnection rConn)
            {
                // Relational connections reach the accessor through alias resolution by type.
                return GetAccessor(rConn.Type).GetSecurityTokenResource(rConn);
            }
            return null;
        }

        public IOAuthConfiguration GetOAuthConfig(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                return GetAccessor(conn.Type).GetOAuthConfig(conn);
            }
            return null;
        }

        /// Only returns a non-null value if the supplied connection is configured with a user authentication type of <see cref="UserAuthentications.OIDC"/>.
        /// If the provider supports this kind of authentication and the connection is configured with a user authentication type of OIDC, then the connection must implement <see cref="ISSO"/> too.
        public Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration GetOidcConfig(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                return GetAccessor(conn.Type).GetOidcConfig(conn);
            }
            return null;
        }

        /// <summary>
        /// Returns the <see cref="TalmeVio.Data.UserInformation"/> for the given connection.
        /// Some sources do not support this request - if that is the case then they will either throw an error or return a <see cref="TalmeVio.Data.UserInformation.BasicUser"/>.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public virtual UserInformation GetUserInformation(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                return GetAccessor(conn.Type).GetUserInformation(conn);
            }
            // Non-Connection inputs, relational ones included, get an empty UserInformation
            // instead of an error.
            return new UserInformation();
        }

        /// <summary>
        /// Returns the <see cref="TalmeVio.Data.UserAuthenticationConfiguration"/> for the given connection.
        /// Some sources do not support this request - if that is the case then they will either throw an error or return a <see cref="TalmeVio.Data.UserAuthenticationConfiguration.NotRequired"/>.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public UserAuthenticationConfiguration GetUserAuthenticationConfig(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                return GetAccessor(conn.Type).GetUserAuthenticationConfig(conn);
            }
            // Relational connections report that no user authentication is required.
            return new UserAuthenticationConfiguration(false, null);
        }

        void ITableQueryHandlers.GetCommandText(object sender, EventArgsWithReturnValue<object, string> e)
        {
            if (e.Data is ITableQuery query)
            {
                // The handler dispatches on the runtime type of e.Data. Tuples of a connection
                // with an instruction cover command text for both connection kinds.
                e.Value = GetCommandText(query);
            }
            else if (e.Data is Tuple<Connection, CustomInstruction> t)
            {
                e.Value = GetCommandText(t.Item1, t.Item2);
            }
            else if (e.Data is Tuple<RelationalConnection, CustomInstruction> t2)
            {
                e.Value = GetCommandText(t2.Item1, t2.Item2);
            }
            else
            {
                // Anything unrecognised is passed to the external accessor, which must be able to
                // handle it or throw.
                e.Value = ExternalITableQueryAccessor.GetCommandText(e.Data);
            }
        }

        void ITableQueryHandlers.GetCommandTextWithoutParameters(object sender, EventArgsWithReturnValue<object, string> e)
        {
            if (e.Data is ITableQuery query)
            {
                e.Value = GetCommandTextWithoutParameters(query);
            }
            else
            {
                e.Value = ExternalITableQueryAccessor.GetCommandText(e.Data);
            }
        }

        void ITableQueryHandlers.GetSchema(object sender, EventArgsWithReturnValue<object, RowsetSchema> e)
        {
            e.Value = GetColumns(e.Data);
        }

        void ITableQueryHandlers.GetCalculationDataType(object sender, EventArgsWithReturnValue<Tuple<object, CalculationTypes>, Type> e)
        {
            // A non-query payload leaves e.Value unset, so the sender keeps whatever default it
            // had.
            if (e.Data.Item1 is ITableQuery query)
            {
                e.Value = GetCalculationDataType(query, e.Data.Item2);
            }
        }

        void ITableQueryHandlers.ExecuteDataReader(object sender, EventArgs<Tuple<object, Action<IDataReader>>> e)
        {
            if (e.Data.Item1 is ITableQuery query)
            {
                ExecuteDataReader(query, e.Data.Item2);
            }
            else
            {
                ExternalITableQueryAccessor.ExecuteDataReader(e.Data.Item1, e.Data.Item2);
            }
        }

        void ITableQueryHandlers.ExecuteQueryReader(object sender, EventArgs<Tuple<object, RowsetReaderHandler>> e)
        {
            if (e.Data.Item1 is ITableQuery query)
            {
                ExecuteQueryReader(query, e.Data.Item2);
            }
            else
            {
                ExternalITableQueryAccessor.ExecuteQueryReader(e.Data.Item1, e.Data.Item2);
            }
        }

        #region Data Accessors

        /// <summary>
        /// Configure a newly-created relational pcda, use <see cref="InitAccessor"/> for the shared logic.
        /// </summary>
        /// <param name="pcda"></param>
        /// <param name="type"></param>
        private void InitLazyRelationalAccessor(IRelationalAccessor pcda, RelationalConnectionType type)
        {
            // Relational accessors do not go through InitAccessor. They get neither the user
            // cache, aliases, event hooks nor the object cache, only the impersonation flag and
            // settings.
            pcda.StopImpersonatingDuringDataAccess = this._stopImpersonatingDuringRelationalDataAccess;

            // Settings stored before creation are applied once here. After that, SettingsAccessor
            // writes directly to the accessor.
            if (_lazyRelSettings.TryGetValue(type, out var t))
            {
                pcda.Settings = t;
            }
        }

        /// <summary>
        /// Configure a newly-created pcda, use <see cref="InitAccessor"/> for the shared logic.
        /// </summary>
        /// <param name="pcda"></param>
        /// <param name="type"></param>
        private void InitLazyAccessor(IDataAccessor pcda, ConnectionType type)
        {
            // Shared setup runs before settings are applied, so settings override anything
            // Initialise may have set.
            InitAccessor(pcda);

            if (_lazySettings.TryGetValue(type, out var t))
            {
                pcda.Settings = t;
            }

            if (pcda is ICachedDataAccessor cached)
            {
                // The cache is handed over at creation. A later change to Cache is pushed only to
                // accessors that exist at that time.
                cached.Cache = _cache;
            }
        }

        /// <summary>
        /// Configure a newly-created pcda.
        /// </summary>
        /// <param name="pcda"></param>
        private void InitAccessor(IDataAccessor pcda)
        {
            // Every multidimensional accessor shares the engine's single user cache and alias
            // collection.
            pcda.Initialise(_userCache, _aliases);
            pcda.AllowUncheckedCacheAccess = _allowUncheckedCacheAccess;
            pcda.UseCaseSensitiveMetadataKeys = _useCaseSensitiveMetadataKeys;
            pcda.StopImpersonatingDuringDataAccess = StopImpersonatingDuringDataAccess;
            // The engine subscribes once per accessor creation and re-raises each event with
            // itself as the sender. Subscribers only need to attach to the engine.
            pcda.BeforeMultidimensionalQueryConvertedToRelational += Accessor_BeforeMultidimensionalQueryConvertedToRelational;
            pcda.AfterMultidimensionalQueryConvertedToRelational += Accessor_AfterMultidimensionalQueryConvertedToRelational;
            pcda.CalculationsCreated += Accessor_CalculationsCreated;
            pcda.PromptForCancel += Accessor_PromptForCancel;
            // The liveness flag is copied at creation only. Its setter does not reach accessors
            // that already exist.
            if (pcda is ILivelinessProbeAccessor livenessProbeAccessor)
            {
                livenessProbeAccessor.UseLivelinessProbes = UseLivelinessProbes;
            }
        }

        /// <summary>
        /// Used by the <see cref="WorkbookData.WorkbookConnectionAccess"/> to control <see cref="ILivelinessProbeAccessor.UseLivelinessProbes"/>.
        /// </summary>
        public bool UseLivelinessProbes { get; set; }
        #endregion Data Accessors

        #region IDataAccessorContext

        CultureInfo IDataAccessorContext.Culture => CurrentCulture;

        ITalmeVioLogger IDataAccessorContext.Logger => _logger;

        IHttpClient IDataAccessorContext.HttpClient => _httpClient;

        ITableQueryHandlers IDataAccessorContext.TableQueries => this;

        IDataAccessor IDataAccessorContext.GetAccessor(ConnectionType type)
        {
            return GetAccessor(type);
        }
        #endregion

        private Sai360Resolver CreateSai360Resolver() => ServiceProvider.Current.GetInstance<TalmeVio.Data.Client.ConnectionResolvers.Sai360Resolver>();

        /// <summary>
        /// Forward the event up
        /// </summary>
        private void Accessor_CalculationsCreated(object sender, CalculationsCreatedEventArgs e)
        {
            OnCalculationsCreated(e);
        }

        public event EventHandler<CalculationsCreatedEventArgs> CalculationsCreated;
        protected void OnCalculationsCreated(CalculationsCreatedEventArgs e)
        {
            CalculationsCreated?.Invoke(this, e);
        }

        /// <summary>
        /// Forward the event up
        /// </summary>
        private void Accessor_PromptForCancel(object sender, CancelEventArgs e)
        {
            OnPromptForCancel(e);
        }

        /// <summary>
        /// Notifies subscribers that the user is being asked whether to cancel the current operation.
        /// </summary>
        public event CancelEventHandler PromptForCancel;
        protected void OnPromptForCancel(CancelEventArgs e)
        {
            PromptForCancel?.Invoke(this, e);
        }

        /// <summary>
        /// Forward the event up
        /// </summary>
        private void Accessor_BeforeMultidimensionalQueryConvertedToRelational(object sender, EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler> e)
        {
            OnBeforeMultidimensionalQueryConvertedToRelational(e);
        }

        /// <summary>
        /// Forward the event up
        /// </summary>
        private void Accessor_AfterMultidimensionalQueryConvertedToRelational(object sender, EventArgs<List<List<MemberInfoList>>> e)
        {
            OnAfterMultidimensionalQueryConvertedToRelational(e);
        }

        public event EventHandler<EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler>> BeforeMultidimensionalQueryConvertedToRelational;
        protected void OnBeforeMultidimensionalQueryConvertedToRelational(EventArgsWithReturnValue<QueryReaderHandler, QueryReaderHandler> e)
        {
            BeforeMultidimensionalQueryConvertedToRelational?.Invoke(this, e);
        }

        public event EventHandler<EventArgs<List<List<MemberInfoList>>>> AfterMultidimensionalQueryConvertedToRelational;
        protected void OnAfterMultidimensionalQueryConvertedToRelational(EventArgs<List<List<MemberInfoList>>> e)
        {
            AfterMultidimensionalQueryConvertedToRelational?.Invoke(this, e);
        }

        public static bool SchemaStringToBool(string s)
        {
            return AccessorBase.SchemaStringToBool(s);
        }

        public static string BoolToSchemaString(bool b)
        {
            return AccessorBase.BoolToSchemaString(b);
        }

        public static int GetChildCount(int DisplayInfo)
        {
            return AccessorBase.GetChildCount(DisplayInfo);
        }

        public static bool IsDrilledDown(int DisplayInfo)
        {
            return AccessorBase.IsDrilledDown(DisplayInfo);
        }

        public static bool ParentSameAsPrev(int DisplayInfo)
        {
            return AccessorBase.ParentSameAsPrev(DisplayInfo);
        }

        #region Properties

        /// <summary>
        /// Gets or sets a flag to determine whether any Data accessors should allow unchecked access to the cache, which involves testing
        /// the cache key before using the cached value.
        /// </summary>
        /// <remarks>
        /// See <see cref="AccessorBase.AllowUncheckedCacheAccess"/>.
        /// </remarks>
        public bool AllowUncheckedCacheAccess
        {
            // The getter returns the engine's own value, which may differ from an accessor created
            // earlier under another value only if the accessor changed it itself.
            get { return _allowUncheckedCacheAccess; }
            set
            {
                _allowUncheckedCacheAccess = value;
                // Only accessors already created are updated. Later ones pick up the stored value
                // in InitAccessor.
                Accessors.ForEach(a => a.AllowUncheckedCacheAccess = value);
            }
        }

        /// <summary>
        /// Gets or sets a flag to determine whether any Data accessors should use case-sensitive metadata keys.
        /// </summary>
        /// <remarks>
        /// See <see cref="AccessorBase.UseCaseSensitiveMetadataKeys"/>.
        /// </remarks>
        public bool UseCaseSensitiveMetadataKeys
        {
            get { return _useCaseSensitiveMetadataKeys; }
            set
            {
                _useCaseSensitiveMetadataKeys = value;
                Accessors.ForEach(a => a.UseCaseSensitiveMetadataKeys = value);
            }
        }

        /// <summary>
        /// Gets the current culture of this <see cref="DataEngine" /> instance.
        /// </summary>
        public CultureInfo CurrentCulture { get; private set; }

        /// <summary>
        /// Gets or sets the cache for all accessors (that support caching).
        /// </summary>
        public ObjectCache Cache
        {
            get => _cache;
            set
            {
                _cache = value;
                // Only created accessors that support caching get the new cache. Setting null is
                // also passed on.
                foreach (var accessor in Accessors.OfType<ICachedDataAccessor>())
                    accessor.Cache = _cache;
            }
        }

        public bool StopImpersonatingDuringDataAccess
        {
            get => _stopImpersonatingDuringDataAccess;
            set
            {
                _stopImpersonatingDuringDataAccess = value;
                // Only multidimensional accessors are updated here. Relational ones use
                // StopImpersonatingDuringRelationalDataAccess.
                foreach (var accessor in Accessors)
                    accessor.StopImpersonatingDuringDataAccess = _stopImpersonatingDuringDataAccess;
            }
        }

        public bool StopImpersonatingDuringRelationalDataAccess
        {
            get => _stopImpersonatingDuringRelationalDataAccess;
            set
            {
                _stopImpersonatingDuringRelationalDataAccess = value;
                // Relational accessors that are aliases are not reached by this setter, because
                // they are multidimensional accessors and keep the other flag.
                foreach (var accessor in RelationalAccessors)
                    accessor.StopImpersonatingDuringDataAccess = _stopImpersonatingDuringRelationalDataAccess;
            }
        }

        #endregion Properties

        private readonly ITalmeVioLogger _logger;
        private readonly IHttpClient _httpClient;

        /// <summary>
        /// Backing accessors - what properties have been configured for.
        /// </summary>
        private readonly Dictionary<ConnectionType, object> _lazySettings;

        private readonly Dictionary<RelationalConnectionType, object> _lazyRelSettings;
        private bool _allowUncheckedCacheAccess;
        private bool _useCaseSensitiveMetadataKeys;
        private ObjectCache _cache;
        private bool _stopImpersonatingDuringDataAccess;
        private bool _stopImpersonatingDuringRelationalDataAccess;
        private readonly UserCache _userCache;

        /// <summary>
        /// Provides easy access to the settings of data accessor objects.
        /// </summary>
        /// <remarks>
        /// Use this proeprty to get or set the settings object of a specific data accessor object, based
        /// on connection type.  If the data accessors has already been created for the given connection
        /// type and the settings object is null, then it will be created, after this point the get will
        /// always return the real settings object and calling the set will always set the real settings
        /// object.
        /// </remarks>
        public SettingsAccessor Settings { get; internal set; }

        /// <summary>
        /// A class providing convenient access to each of the settings objects for each of the data
        /// accessors.
        /// </summary>
        /// <remarks>
        /// There is no way to delete or remove these settings.
        /// </remarks>
        public class SettingsAccessor
        {
            private readonly DataEngine _de;

            internal SettingsAccessor(DataEngine de)
            {
                _de = de;
            }

            public object this[ConnectionType type]
            {
                get
                {
                    // Before creation the value comes from the lazy store. After creation it comes
                    // from the accessor itself, so a value stored lazily but never applied is not
                    // visible.
                    if (_de.IsAccessorCreated(type))
                    {
                        return _de.GetAccessor(type).Settings;
                    }
                    else
                    {
                        _de._lazySettings.TryGetValue(type, out object t);
                        return t;
                    }
                }
                // Setting a value after creation goes straight to the accessor and is not recorded
                // in the lazy store.
                set
                {
                    if (_de.IsAccessorCreated(type))
                    {
                        _de.GetAccessor(type).Settings = value;
                    }
                    else
                    {
                        // The warning fires when the type is registered but shares an accessor
                        // whose settings come from another key. The value is still stored but will
                        // never be applied.
                        _de.WarnIfSettingsIgnored(type);
                        _de._lazySettings[type] = value;
                    }
                }
            }

            public object this[RelationalConnectionType type]
            {
                get
                {
                    // For an aliased relational type, created means the target type is registered.
                    // Reads and writes then go to the target accessor and may create it.
                    if (_de.IsAccessorCreated(type))
                    {
                        return _de.GetAccessor(type).Settings;
                    }
                    else
                    {
                        _de._lazyRelSettings.TryGetValue(type, out object t);
                        return t;
                    }
                }
                set
                {
                    if (_de.IsAccessorCreated(type))
                    {
                        // For an aliased type, the value is set on the target multidimensional
                        // accessor, because GetAccessor follows the alias.
                        _de.GetAccessor(type).Settings = value;
                    }
                    else
                    {
                        _de.WarnIfSettingsIgnored(type);
                        _de._lazyRelSettings[type] = value;
                    }
                }
            }
        }

        private readonly AccessorRegistry<ConnectionType, IDataAccessor> _accessors = new AccessorRegistry<ConnectionType, IDataAccessor>();

        private readonly AccessorRegistry<RelationalConnectionType, IRelationalAccessor> _relationalAccessors = new AccessorRegistry<RelationalConnectionType, IRelationalAccessor>();

        private readonly AccessorRegistry<ResolverTypes, IConnectionResolver> _resolvers = new AccessorRegistry<ResolverTypes, IConnectionResolver>();

        // Alias relational types onto the registered accessor of the matching connection type.
        private readonly Dictionary<RelationalConnectionType, ConnectionType> _relationalAliases = new Dictionary<RelationalConnectionType, ConnectionType>();

        // Registration keys that supply their own settings.
        private readonly HashSet<ConnectionType> _settingsKeys = new HashSet<ConnectionType>();

        private readonly HashSet<RelationalConnectionType> _relationalSettingsKeys = new HashSet<RelationalConnectionType>();

        /// <summary>
        /// Connection types which should not be used due to them being disallowed by the current license.
        /// </summary>
        public HashSet<ConnectionType> UnlicensedConnectionTypes { get; private set; } = new HashSet<ConnectionType>();

        /// <summary>
        /// Relational connection types which should not be used due to them being linked to a ConnectionType that is disallowed by the current license.
        /// </summary>
        public HashSet<RelationalConnectionType> UnlicensedRelationalConnectionTypes { get; private set; } = new HashSet<RelationalConnectionType>();

        /// <summary>
        /// Sets the folder the product's binaries and their native helpers are loaded from. Call it
        /// before an engine is created: accessors read it when they load those components.
        /// </summary>
        public static void SetBinDirectory(string binDirectory)
        {
            AnalysisServices.Settings.AnalysisServicesAzureSettings.BinDirectory = binDirectory;
        }

        /// <summary>
        /// The protocol chosen for each server that can be reached by more than one. Hosts pass it to the
        /// provider registration (DataProviderOptions.Protocols), which picks the accessors from it.
        /// </summary>
        public ConnectionProtocolSettings Protocols { get; } = new ConnectionProtocolSettings();

        public ConnectionProtocols SapHanaProtocol { get => Protocols.SapHana; set => Protocols.SapHana = value; }
        public ConnectionProtocols SapBWProtocol { get => Protocols.SapBW; set => Protocols.SapBW = value; }
        public ConnectionProtocols TeradataProtocol { get => Protocols.Teradata; set => Protocols.Teradata = value; }
        public ConnectionProtocols IxneliaProtocol { get => Protocols.Ixnelia; set => Protocols.Ixnelia = value; }
        public ConnectionProtocols AtScaleProtocol { get => Protocols.AtScale; set => Protocols.AtScale = value; }
        public ConnectionProtocols PowerBiCloudProtocol { get => Protocols.PowerBiCloud; set => Protocols.PowerBiCloud = value; }

        /// <summary>
        /// Overrides of the XMLA provider factory used for a connection type; types not listed keep
        /// their default factory. Read when the providers are registered.
        /// </summary>
        public Dictionary<ConnectionType, XmlaFactoryTypes> FactoryTypes { get; } = new Dictionary<ConnectionType, XmlaFactoryTypes>();

        /// <summary>
        /// Merges <paramref name="factoryTypes"/> into <see cref="FactoryTypes"/>: a listed type takes the
        /// supplied factory, the others keep theirs.
        /// </summary>
        public void UpdateFactoryTypes(IDictionary<ConnectionType, XmlaFactoryTypes> factoryTypes)
        {
            foreach (var kvp in factoryTypes)
            {
                FactoryTypes[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Only accessors that have been created are listed, so bulk operations never force
        /// creation of an unused accessor.
        /// </summary>
        private IEnumerable<IDataAccessor> Accessors => _accessors.Created;

        private void CheckServerState(Connection Conn)
        {
            // Failure information is held per server in the shared user cache, so once a server is
            // marked down, every call on that server fails fast until ResetServerStates or a cache
            // clear.
            if (!_userCache.IsServerOK(Conn, out var ex))
            {
                throw new ConnectionException(@"The connection to the server is unavailable.", ex, ConnectionException.Reasons.Disabled);
            }
        }

        /// <summary>
        /// Any time we want to call a routine that might open a connection, we resolve first
        /// </summary>
        /// <param name="Conns"></param>
        /// <param name="RelConns"></param>
        public void ResolveConnections ( ConnectionCollection Conns, RelationalConnectionCollection RelConns )
        {
            foreach (Connection conn in Conns)
            {
                ResolveConnection( conn );
            }
            foreach ( RelationalConnection conn in RelConns )
            {
                ResolveConnection ( conn );
            }
        }

        public void ResolveConnection(Connection Conn)
        {
            // ResolverType NONE returns null here and the connection is left as is. An
            // unregistered resolver type throws instead.
            var resolver = GetResolver(Conn.ResolverType);

            if (resolver == null) return;

            // Resolve returns true when it changed something. Only then is the connection closed,
            // and its resolver is not reset, so the resolution that just happened is not undone.
            if (resolver.Resolve(Conn))
            {
                // Close the connection to remove any cached data.
                CloseConnection(Conn, false);
            }
        }

        public void ResolveConnection(RelationalConnection Conn)
        {
            var resolver = GetResolver(Conn.ResolverType);

            if (resolver == null) return;

            if (resolver.Resolve(Conn))
            {
                // Close the connection to remove any cached data.
                CloseConnection(Conn, false);
            }
        }

        private IConnectionResolver GetResolver(ResolverTypes type)
        {
            if (type == ResolverTypes.None)
            {
                return null;
            }

            // Resolvers are created lazily on first use and then reused for every connection of
            // that resolver type.
            if (_resolvers.TryGet(type, out var resolver))
            {
                return resolver;
            }
            throw new NotImplementedException($"No connection resolver is registered for resolver type '{type}'.");
        }

        /// <summary>
        /// Gets the appropriate data accessor for <see cref="Connection"/>, Type property.
        /// </summary>
        /// <remarks>
        /// First resolves any connection redirects, then finds the accessor based on ConnectionType.
        /// </remarks>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public IDataAccessor GetAccessor(Connection Conn)
        {
            // The order is fixed: disabled check, then resolution, then licence, then server
            // state. Resolution can change Type, so the licence check must come after it.
            if (Conn.Disabled)
            {
                throw new ConnectionException("The connection is disabled", ConnectionException.Reasons.Disabled);
            }

            // Resolving can rewrite the connection's properties. If it does, the connection is
            // closed so cached data for the old target is dropped.
            ResolveConnection(Conn);

            if (UnlicensedConnectionTypes.Contains(Conn.Type))
            {
                // The unlicensed set is checked against the type after resolution. The set can be
                // changed by callers and is read on every call.
                ThrowNotLicensedException(Conn.Type);
            }

            // The server state check comes before the accessor lookup, so an unavailable server
            // surfaces as a ConnectionException even for registered types.
            CheckServerState(Conn);
            return GetAccessor(Conn.Type);
        }

        /// <summary>
        /// Internal method, not usually needed unless setting the CurrentDatabase.
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public RelationalConnection TryGetRelationalConnection(Connection conn)
        {
            return GetAccessor(conn).GetRelationalConnection(conn);
        }

        /// <summary>
        /// Drillthrough skips the disabled and licence checks until the final GetAccessor call,
        /// which runs them. Resolution and the server check therefore run twice on that path.
        /// </summary>
        private IDataAccessor GetDrillthroughAccessor(Connection Conn)
        {
            ResolveConnection(Conn);
            CheckServerState(Conn);
            // For MSOLAP, the server type is read from server properties, and a SQL MDX services
            // server is routed to its own accessor type. That route bypasses the licence check for
            // that type.
            if (Conn.Type == ConnectionType.AnalysisServicesCom)
            {
                var serverType = GetServerType(Conn);
                if (serverType == AnalysisServices.ServerTypes.SapHana)
                {
                    return GetAccessor(ConnectionType.SapHana);
                }
            }
            return GetAccessor(Conn);
        }

        private void ThrowNotLicensedException(object connType)
        {
            string description;
            // The resource key is a prefix plus the enum name, so a new connection type needs a
            // matching resource entry for its description.
            if (connType is ConnectionType t)
            {
                description = TextResources.GetString("connType" + t, CurrentCulture.Name);
            }
            else if (connType is RelationalConnectionType r)
            {
                description = TextResources.GetString("queryTableConn" + r, CurrentCulture.Name);
            }
            else
            {
                description = connType.ToString();
            }

            throw new ConnectionException(string.Format(TextResources.GetString("connTypeNotLicensedError", CurrentCulture.Name), TextResources.AddinName, description), ConnectionException.Reasons.NotLicensed);
        }

        private IDataAccessor GetAccessor(ConnectionType type)
        {
            return GetRegisteredAccessor(type);
        }

        /// <summary>
        /// The accessor registered for <paramref name="type"/> (throws when none is).
        /// </summary>
        private IDataAccessor GetRegisteredAccessor(ConnectionType type)
        {
            // Looking up an accessor creates it on first use, which also runs the settings, cache
            // and event setup.
            if (_accessors.TryGet(type, out var accessor))
            {
                return accessor;
            }

            throw new ArgumentException(NotRegisteredMessage("connection type", type), nameof(type));
        }

        private static string NotRegisteredMessage(string kind, object type) =>
            $"No data accessor is registered for {kind} '{type}'. Register the providers (e.g. StandardDataProviders.Register) before using the engine, and check the licence allows this type.";

        /// <summary>
        /// Tell whether a connection type's accessor has been created yet.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool IsAccessorCreated(ConnectionType type)
        {
            return _accessors.IsCreated(type);
        }

        /// <summary>
        /// True if an accessor is registered for <paramref name="type"/>.
        /// </summary>
        public bool IsRegistered(ConnectionType type)
        {
            return _accessors.IsRegistered(type);
        }

        /// <summary>
        /// True if <paramref name="type"/> actually supplies its own settings, rather than
        /// replaying those of the type it aliases.
        /// </summary>
        public bool HasOwnSettings(ConnectionType type)
        {
            return _settingsKeys.Contains(type);
        }

        private void WarnIfSettingsIgnored(ConnectionType type)
        {
            if (_accessors.IsRegistered(type) && !_settingsKeys.Contains(type))
                ReportIgnoredSettings("connection type", type);
        }

        private void WarnIfSettingsIgnored(RelationalConnectionType type)
        {
            if (_relationalAccessors.IsRegistered(type) && !_relationalSettingsKeys.Contains(type))
                ReportIgnoredSettings("relational connection type", type);
        }

        private void ReportIgnoredSettings(string kind, object type)
        {
            _logger.Warning("Settings for {kind} {type} are ignored because its accessor takes settings from another type.", kind, type);
        }

        #region IDataAccessor methods as IDataEngine methods

        /// <summary>
        /// Updates a connection that has been renamed
        /// </summary>
        /// <param name="Conn">A connection which has been renamed, this connection will in fact be moved and loaded</param>
        public void UpdateRenamedConnection(Connection Conn)
        {
            GetAccessor(Conn).UpdateRenamedConnection(Conn);
        }

        /// <summary>
        /// Updates a connection that has had its authentication type updated
        /// </summary>
        /// <param name="Conn">A connection which has had its authentication type updated, this connection will in fact be moved and loaded</param>
        public void UpdateAuthenticationProperties(IConnection Conn)
        {
            if (Conn is Connection conn)
            {
                UpdateAuthenticationProperties(conn);
            }
        }

        /// <summary>
        /// Updates a connection that has had its authentication type updated
        /// </summary>
        /// <param name="Conn">A connection which has had its authentication type updated, this connection will in fact be moved and loaded</param>
        public void UpdateAuthenticationProperties(Connection Conn)
        {
            GetAccessor(Conn).UpdateAuthenticationProperties(Conn);
        }

        /// <summary>
        /// Tests a hierarchy to see if it is using member unique names by examining the string
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Text"></param>
        /// <returns></returns>
        public bool IsMemberUniqueName(Connection Conn, string Text)
        {
            return GetAccessor(Conn).IsMemberUniqueName(Text);
        }

        /// <summary>
        /// Fixes a hierarchy name based on the standard multidimensional format
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy"></param>
        /// <returns></returns>
        public string FixHierarchyName(Connection Conn, string Hierarchy)
        {
            return GetAccessor(Conn).FixHierarchyName(Hierarchy);
        }

        /// <summary>
        /// Fixes a given member unique name.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Member"></param>
        /// <param name="Dimension"></param>
        /// <returns></returns>
        public string FixMemberName(Connection Conn, string Member, string Dimension)
        {
            return GetAccessor(Conn).FixMemberName(Member, Dimension);
        }

        /// <summary>
        /// Fixes a given member unique name.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Member"></param>
        /// <returns></returns>
        public string FixMemberName(Connection Conn, string Member)
        {
            return GetAccessor(Conn).FixMemberName(Member);
        }

        /// <summary>
        /// Fixes a member name to a query-suitable form.  Usually this is a member unique name.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Member"></param>
        /// <param name="Dimension"></param>
        /// <returns></returns>
        public string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            return GetAccessor(Conn).FixMemberNameForQuery(Conn, Member, Dimension);
        }

        /// <summary>
        /// Fixes a level name to render it query suitable, and to deal with dodgy inconsistencies that MSAS allows.
        /// </summary>
        /// <param name="Conn">Connection object against which query is run</param>
        /// <param name="Level">LevelName to check</param>
        /// <param name="Dimension">Dimension name (not unique name)</param>
        /// <returns>A formatted level unique name</returns>
        public string FixLevelName(Connection Conn, string Level, string Dimension)
        {
            return GetAccessor(Conn).FixLevelName(Level, Dimension);
        }

        /// <summary>
        /// Fixes a set name to make it query suitable, brackets set names if neccessary.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="SetName"></param>
        /// <returns></returns>
        public string FixSetName(Connection Conn, string SetName)
        {
            return GetAccessor(Conn).FixSetName(SetName);
        }

        /// <summary>
        /// Fixes an attribute name to render it query suitable, and to deal with dodgy inconsistencies that MSAS allows.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Attribute"></param>
        /// <param name="Dimension"></param>
        /// <returns></returns>
        public string FixAttributeName(Connection Conn, string Attribute, string Dimension)
        {
            return GetAccessor(Conn).FixAttributeName(Attribute, Dimension);
        }

        /// <summary>
        /// An un-identifiable entity for which we attempt to guess the hierarchy this entity is associated with.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public string GuessHierarchyUniqueName(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GuessHierarchyUniqueName(UniqueName);
        }

        public string CreateMdxColonMember(Connection Conn, string mdx)
        {
            return Mdx.MdxParser.CreateMdxColonMember(mdx);
        }

        public string CreateMdxColonMember(Connection Conn, string mdx, string caption)
        {
            return Mdx.MdxParser.CreateMdxColonMember(mdx, caption);
        }

        public bool IsMdxColonMember(Connection Conn, string member, out string mdx, out string caption)
        {
            return Mdx.MdxParser.IsMdxColonMember(member, out mdx, out caption);
        }

        public string CreateMdxColonSet(Connection Conn, string mdx)
        {
            return Mdx.MdxParser.CreateMdxColonSet(mdx);
        }

        public string CreateMdxColonSet(Connection Conn, string mdx, string caption)
        {
            return Mdx.MdxParser.CreateMdxColonSet(mdx, caption);
        }

        public bool IsMdxColonSet(Connection Conn, string member, out string mdx, out string caption)
        {
            return Mdx.MdxParser.IsMdxColonSet(member, out mdx, out caption);
        }

        public bool IsMdxColonMemberOrSet(Connection Conn, string member, out string mdx, out string caption, out bool isSet)
        {
            if (IsMdxColonMember(Conn, member, out mdx, out caption))
            {
                isSet = false;
                return true;
            }
            if (IsMdxColonSet(Conn, member, out mdx, out caption))
            {
                isSet = true;
                return true;
            }

            isSet = false;
            return false;
        }

        public List<ReportDefinition.MdxCalculationTemplate> GetMdxCalculationTemplates(Connection Conn, SessionCalculationSettings calcSettings, bool inReportContext, bool allowTimeShortcutFunctions = true)
        {
            return GetAccessor(Conn).GetMdxCalculationTemplates(Conn, calcSettings, inReportContext, allowTimeShortcutFunctions);
        }

        public ReportDefinition.MdxCalculationTemplate GetMdxCalculationTemplate(Connection Conn, SessionCalculationSettings calcSettings, ReportDefinition.MdxCalculationTemplate.Types type, bool allowTimeShortcutFunctions = true)
        {
            // Templates are built in report context, and the first with the matching type is
            // returned. When none matches the result is null.
            return GetAccessor(Conn).GetMdxCalculationTemplates(Conn, calcSettings, inReportContext: true, allowTimeShortcutFunctions).FirstOrDefault(calc => calc.Type == type);
        }

        public string ResolveMdxCalculationTemplate(Report Rep, ReportDefinition.MdxCalculationTemplate Template, ReportDefinition.MdxCalculationTemplateArguments Args)
        {
            return GetAccessor(Rep.Connection).ResolveMdxCalculationTemplate(Rep, Template, Args);
        }

        public string GenerateDaxFilter(Connection Conn, string Table, Dictionary<string, object> Restrictions)
        {
            return GetAccessor(Conn).GenerateDaxFilter(Conn, Table, Restrictions);
        }

        public string CreateDaxColonFilter(Connection Conn, string tableOrColumn, string filter)
        {
            return GetAccessor(Conn).CreateDaxColonFilter(tableOrColumn, filter);
        }

        public string CreateDaxColonMeasure(Connection Conn, string caption, string dax)
        {
            return GetAccessor(Conn).CreateDaxColonMeasure(caption, dax);
        }

        public bool IsDaxColonFilter(Connection Conn, string text, out string tableOrColumn, out string filter)
        {
            return GetAccessor(Conn).IsDaxColonFilter(text, out tableOrColumn, out filter);
        }

        public bool IsDaxColonMeasure(Connection Conn, string text, out string caption, out string dax)
        {
            return GetAccessor(Conn).IsDaxColonMeasure(text, out caption, out dax);
        }

        public bool TryParseDaxFilter(Connection Conn, string Filter, out Dictionary<string, object> Restrictions)
        {
            return GetAccessor(Conn).TryParseDaxFilter(Conn, Filter, out Restrictions);
        }

        public string CreateWithColonExpression(Connection Conn, string expression)
        {
            return Mdx.MdxParser.CreateWithColonExpression(expression);
        }

        public bool IsWithColonExpression(Connection Conn, string text, out string expression)
        {
            return Mdx.MdxParser.IsWithColonExpression(text, out expression);
        }

        /// <summary>
        /// Creates a custom instruction of the appropriate type for this <see cref="Connection"/>
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="InstructionText"></param>
        /// <returns></returns>
        public CustomInstruction CreateInstruction(Connection Conn, string InstructionText)
        {
            return GetAccessor(Conn).CreateInstruction(InstructionText);
        }

        /// <summary>
        /// Gets the configuration of the report after the engine has processed it, and usually reorders the sets etc.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="moveAllHiersToUnused"></param>
        /// <param name="includeTechnicalGroups">Taken as given: the report holds the dimensions the accessor builds.</param>
        /// <returns></returns>
        public Report BuildReport(Connection Conn, bool moveAllHiersToUnused = false, bool includeTechnicalGroups = true)
        {
            var report = GetAccessor(Conn).BuildReport(Conn);
            if (moveAllHiersToUnused)
            {
                AccessorBase.MoveAllHiersToUnused(report);
            }

            return report;
        }

        /// <summary>
        /// Gets the configuration of the report after the engine has processed it, and usually reorders the sets etc.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="View">View string to populate the new report with.</param>
        /// <param name="LinkToView">Whether the report is linked to the View string.</param>
        /// <returns></returns>
        public Report BuildReport(Connection Conn, string View, bool LinkToView, bool moveAllHiersToUnused = false)
        {
            var report = GetAccessor(Conn).BuildReport(Conn, View, LinkToView);
            if (moveAllHiersToUnused)
            {
                AccessorBase.MoveAllHiersToUnused(report);
            }

            return report;
        }

        /// <summary>
        /// Checks and closes connections
        /// </summary>
        public void CheckAndCloseConnections()
        {
            Accessors.ForEach(a => a.CheckAndCloseConnections());
        }

        /// <summary>
        /// Caused all open connections to close on their server (MSAS, relational etc)
        /// </summary>
        public void CloseConnectionsOnServer()
        {
            // Multidimensional accessors close server sessions, while relational ones just close
            // their connections.
            Accessors.ForEach(a => a.CloseConnectionsOnServer());
            RelationalAccessors.ForEach(a => a.CloseConnections());
        }

        /// <summary>
        /// Closes all open connections (and canceling any current operations)
        /// </summary>
        public void CloseConnections()
        {
            Accessors.ForEach(a => a.CloseConnections());
            RelationalAccessors.ForEach(a => a.CloseConnections());
        }

        /// <summary>
        /// Closes an <see cref="TalmeVio.Data.Connection"/>, removing any entries in the cache.
        /// </summary>
        /// <param name="Conn"><see cref="TalmeVio.Data.Connection"/> instance to close</param>
        public void CloseConnection(Connection Conn)
        {
            CloseConnection(Conn, true);
        }

        /// <summary>
        /// Closes an <see cref="TalmeVio.Data.Connection"/>, removing any entries in the cache.
        /// </summary>
        /// <param name="Conn"><see cref="TalmeVio.Data.Connection"/> instance to close</param>
        private void CloseConnection(Connection Conn, bool resetResolver)
        {
            // The connection goes through GetAccessor, so closing a disabled, unlicensed or
            // server-down connection throws rather than closing.
            GetAccessor(Conn).CloseConnection(Conn);
            // Public closes reset the resolver so the next use resolves again. The close after
            // resolution skips this to avoid an endless resolve and reset cycle.
            if (resetResolver)
            {
                ResetResolver(Conn);
            }
        }

        /// <summary>
        /// Closes an <see cref="TalmeVio.Data.RelationalConnection"/>, removing any entries in the cache.
        /// </summary>
        /// <param name="Conn"><see cref="TalmeVio.Data.RelationalConnection"/> instance to close</param>
        public void CloseConnection(RelationalConnection Conn)
        {
            CloseConnection(Conn, true);
        }

        /// <summary>
        /// Closes an <see cref="TalmeVio.Data.RelationalConnection"/>, removing any entries in the cache.
        /// </summary>
        /// <param name="Conn"><see cref="TalmeVio.Data.RelationalConnection"/> instance to close</param>
        private void CloseConnection(RelationalConnection Conn, bool resetResolver)
        {
            GetAccessor(Conn).CloseConnection(Conn);
            if (resetResolver)
            {
                ResetResolver(Conn);
            }
        }

        public void ResetResolver(Connection Conn)
        {
            GetResolver(Conn.ResolverType)?.Reset(Conn);
        }

        public void ResetResolver(RelationalConnection Conn)
        {
            GetResolver(Conn.ResolverType)?.Reset(Conn);
        }

        /// <summary>
        /// Closes all open connections, cached data is left intact.
        /// Used when impersonation is turned on or off.
        /// </summary>
        public void ImpersonationChanged()
        {
            // The order is: drop server sessions, clear all caches, then notify accessors. Data
            // cached under the old identity is not served to the new one.
            CloseConnectionsOnServer();
            ClearCache();
            Accessors.ForEach(a => a.ImpersonationChanged());
        }

        private void ApplicationCache_ClearCache(object sender, EventArgs e)
        {
            ClearLocalCache();
        }

        /// <summary>
        /// Clears the cache for all connections (per-user).
        /// </summary>
        public void ClearCache()
        {
            // The shared application cache is cleared first. Its ClearCache event, if raised, also
            // clears this engine's local caches, so local clearing may run twice.
            ApplicationCache.Clear();
            ClearLocalCache();
        }

        private void ClearLocalCache()
        {
            // Clearing the user cache also forgets server states, so servers marked down are
            // retried.
            _userCache.Clear();
            Accessors.ForEach(a => a.ClearCache());
            RelationalAccessors.ForEach(a => a.ClearCache());
        }

        /// <summary>
        /// Clears the cache for the specified connection.
        /// </summary>
        /// <param name="Conn"></param>
        public void ClearCache(Connection Conn)
        {
            // Only entries for this connection are cleared, in the shared cache, the user cache
            // and its accessor. The accessor lookup can throw for a disabled or unavailable
            // connection.
            ApplicationCache.Clear(Conn, CurrentCulture);
            _userCache.Clear(Conn);
            GetAccessor(Conn).ClearCache(Conn);
        }

        public virtual void CloseSession(string SessionID)
        {
            Accessors.ForEach(a => a.CloseSession(SessionID));
        }

        public virtual void Dispose()
        {
            // The handler is removed first so a cache clear raised during disposal does not reach
            // accessors being disposed.
            ApplicationCache.ClearCache -= ApplicationCache_ClearCache;
            // Relational accessors are not disposed here, and no created accessor is removed from
            // the registry.
            Accessors.ForEach(a => a.Dispose());
        }

        /// <summary>
        /// Cancels any current operations on all accessors which have been created
        /// </summary>
        public void Cancel()
        {
            // Every accessor gets its Cancel call even if others throw. All failures are logged
            // and then rethrown together.
            var exs = new List<Exception>();
            Accessors.ForEach(a =>
            {
                try
                {
                    a.Cancel();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in Cancel for {type}.", a.GetType().FullName);
                    exs.Add(ex);
                }
            });
            RelationalAccessors.ForEach(a =>
            {
                try
                {
                    a.Cancel();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in Cancel for {type}.", a.GetType().FullName);
                    exs.Add(ex);
                }
            });
            // The AggregateException is thrown only after both loops, so one failing accessor does
            // not keep the rest from cancelling.
            if (exs.Count > 0) { throw new AggregateException(exs); }
        }
        #endregion IDataAccessor methods as IDataEngine methods

        #region IDataAccessor methods

        /// <summary>
        /// Drills through to the relevant data
        /// </summary>
        /// <param name="Report"></param>
        /// <param name="Handler"></param>
        public void ExecuteDrillthroughReader(Report Report, int? MaxRows, RowsetReaderHandler Handler)
        {
            GetDrillthroughAccessor(Report.Connection).ExecuteDrillthroughReader(Report, MaxRows, Handler);
        }

        public void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, RowsetReaderHandler Handler)
        {
            GetDrillthroughAccessor(Conn).ExecuteQueryReader(Conn, Instruction, Handler);
        }

        /// <summary>
        /// Checks that the a cube is available (without switching off any caching).
        /// </summary>
        /// <param name="conn">The XLC connection within which to check the cube.</param>
        /// <returns>True if the cube is available, otherwise false.</returns>
        public bool CheckCubeIsAvailable(Connection conn)
        {
            return GetAccessor(conn).CheckCubeIsAvailable(conn);
        }

        /// <summary>
        /// Executes a non-query on the connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instruction"></param>
        /// <returns></returns>
        public object ExecuteNonQuery(Connection Conn, CustomInstruction Instruction)
        {
            return GetAccessor(Conn).ExecuteNonQuery(Conn, Instruction);
        }

        /// <summary>
        /// Executes a relationalquery on its connection
        /// </summary>
        /// <param name="Report"></param>
        public void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
        {
            //Clears the known filter hierarchies/members each time this is executed
            Report.FilterHierarchiesAndMembers.Clear();
            GetAccessor(Report.Connection).ExecuteQueryReader(Report, Handler);
        }

        public void ExecuteQueryReader(Connection Conn, CustomInstruction Instruction, QueryReaderHandler Handler)
        {
            GetAccessor(Conn).ExecuteQueryReader(Conn, Instruction, Handler);
        }

        /// <summary>
        /// Gets the MDX for an entire report - frequently used to check what MDX will be run without executing the report.
        /// </summary>
        /// <param name="Report"></param>
        /// <returns></returns>
        public string GetCommandText(Report Report)
        {
            return GetAccessor(Report.Connection).GetCommandText(Report);
        }

        /// <summary>
        /// Gets the MDX for a whole axis
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Axis"></param>
        /// <returns></returns>
        public string GetCommandText(Connection Conn, Axis Axis)
        {
            return GetAccessor(Conn).GetCommandText(Conn, Axis);
        }

        /// <summary>
        /// Gets the MDX for a whole Hierarchy
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy"></param>
        /// <returns></returns>
        public string GetCommandText(Connection Conn, Dimension Hierarchy)
        {
            return GetAccessor(Conn).GetCommandText(Conn, Hierarchy);
        }

        /// <summary>
        /// Generates MDX for the given instruction
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instr"></param>
        /// <returns></returns>
        public string GetCommandText(Connection Conn, CustomInstruction Instr)
        {
            return GetAccessor(Conn).GetCommandText(Conn, Instr);
        }

        /// <summary>
        /// Gets the MDX for a calculation
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Calculation"></param>
        /// <returns></returns>
        public string GetCommandText(Connection Conn, CalculatedMember Calculation)
        {
            return GetAccessor(Conn).GetCommandText(Conn, Calculation);
        }

        /// <summary>
        /// Gets cube variables which can be used by the cube within attributes
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetVariables(Connection Conn)
        {
            return GetAccessor(Conn).GetVariables(Conn);
        }

        /// <summary>
        /// Gets properties for a specific cube variable
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetVariable(Connection Conn, string Name)
        {
            return GetAccessor(Conn).GetVariable(Conn, Name);
        }

        /// <summary>
        /// Gets default values for a specific cube variable
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public List<VariableValue> GetVariableDefaultValues(Connection Conn, string Name)
        {
            return GetAccessor(Conn).GetVariableDefaultValues(Conn, Name);
        }

        /// <summary>
        /// Gets current values for a specific cube variable
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public List<VariableValue> GetVariableCurrentValues(Connection Conn, string Name)
        {
            return GetAccessor(Conn).GetVariableCurrentValues(Conn, Name);
        }

        /// <summary>
        /// Gets a list of allocation methods for a connection, within no context.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="HasCellsetContext">If true, returns the list of allocation methods that require cell context.
        /// If false, returns the list of allocation methods that don't require cell context.</param>
        /// <returns>List of allocation method strings</returns>
        public List<string> GetWritebackAllocationMethods(Connection Conn, bool HasCellsetContext)
        {
            return GetAccessor(Conn).GetWritebackAllocationMethods(Conn, HasCellsetContext);
        }

        /// <summary>
        /// Gets a list of valid values of a picklist based on cell coordinates
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="serverResourceID"></param>
        /// <param name="cellOrdinal"></param>
        /// <param name="cellMembers"></param>
        /// <returns></returns>
        public List<object> GetPicklistValues(Connection Conn, string serverResourceID, int cellOrdinal, (Axes[] axes, string[] membersOnAxes, string[] memberOnUnusedAxes) cellMembers)
        {
            return GetAccessor(Conn).GetPicklistValues(Conn, serverResourceID, cellOrdinal, cellMembers);
        }

        /// <summary>
        /// Gets the translation of a <see cref="Properties.TranslatableValue"/> (schema data type and read only flag need to be declared outside scope of function).
        /// </summary>
        /// <param name="Name">Name of the value to translate within the dictionary.</param>
        /// <param name="langOverride">Optional lang paramtere that will be used instead of CurrentCulture if it isn't null or  empty</param>
        /// <returns>Translated version of the <see cref="Properties.TranslatableValue"/>.</returns>
        public string GetTranslation(Connection conn, string dictionary, string value, string langOverride)
        {
            return GetAccessor(conn).GetTranslation(conn, dictionary, value, langOverride);
        }

        /// <summary>
        /// Gets the value change history of a cell.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="tuple"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public CellHistory GetCellHistory(Connection Conn, string[] tuple, TimeSpan duration)
        {
            return GetAccessor(Conn).GetCellHistory(Conn, tuple, duration);
        }

        /// <summary>
        /// Gets the value change history of a cell.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="tuple"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public CellHistory GetCellHistory(Connection Conn, string[] tuple, DateTimeOffset from, DateTimeOffset to)
        {
            return GetAccessor(Conn).GetCellHistory(Conn, tuple, from, to);
        }

        /// <summary>
        /// Gets the formula drilldown (DEPENDENCY_METADATA) for a cell: the weighted
        /// source contributions from which its value was derived.
        /// </summary>
        public FormulaDrilldownResult GetFormulaDrilldown(Connection Conn, string[] tuple)
        {
            return GetAccessor(Conn).GetFormulaDrilldown(Conn, tuple);
        }

        /// <summary>
        /// Executes a set of value assignments (writebacks).
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instructions"></param>
        public string ExecuteWriteback(Connection Conn, IEnumerable<(string[] tuple, object value)> Instructions, WritebackOptions options = null)
        {
            // A null options value becomes default options, so accessors never receive null.
            options = options ?? new WritebackOptions();
            return GetAccessor(Conn).ExecuteWriteback(Conn, Instructions.Select(i => new ValueTuple(null, i.value, i.tuple, null, null)), options);
        }

        /// <summary>
        /// Executes a set of value assignments (writebacks) - async in the hope that XLC wont hold up the UI for large multi-cell writebacks.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instructions"></param>
        public IAsyncResult ExecuteWritebackAsync(Connection Conn, IEnumerable<(string[] tuple, object value)> Instructions, WritebackOptions options = null)
        {
            options = options ?? new WritebackOptions();
            return GetAccessor(Conn).ExecuteWritebackAsync(Conn, Instructions.Select(i => new ValueTuple(null, i.value, i.tuple, null, null)), options);
        }

        /// <summary>
        /// Executes a set of custom writeback instructions.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instructions"></param>
        public void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            GetAccessor(Conn).ExecuteWriteback(Conn, Instructions);
        }

        /// <summary>
        /// Executes a set of custom writeback instructions - async in the hope that XLC wont hold up the UI for large multi-cell writebacks.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instructions"></param>
        public IAsyncResult ExecuteWritebackAsync(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            return GetAccessor(Conn).ExecuteWritebackAsync(Conn, Instructions);
        }

        /// <summary>
        /// Executes a non-mdx based property writeback instruction.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Member"></param>
        /// <param name="Values"></param>
        public void WritebackMemberProperties(Connection Conn, string Member, Dictionary<string, object> Values)
        {
            GetAccessor(Conn).WritebackMemberProperties(Conn, Member, Values);
        }

        #endregion IDataAccessor methods

        #region IDataAccessor properties instead of method calls as old IDataAccessor methods

        /// <summary>
        /// Gets a list of actions (optionally for one member), bound within an optional query context.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Coordinate">Member for which to return a list of actions.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetActions(Connection Conn, CoordinateTypes CoordinateType, string Coordinate)
        {
            return GetAccessor(Conn).GetActions(Conn, CoordinateType, Coordinate);
        }

        /// <summary>
        /// Gets folders that can be seen in the workbooks folder by this user in this catalog.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public virtual List<Folder> GetCatalogFolders(Connection Conn, string FolderPath = null)
        {
            return GetAccessor(Conn).GetCatalogFolders(Conn, FolderPath);
        }

        /// <summary>
        /// Gets the names of the catalogs - internally catalog names must be unique, and Analysis Services will guard against dodgy catalog names.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetCatalogs(Connection Conn, string FolderPath = null)
        {
            return GetAccessor(Conn).GetCatalogs(Conn, FolderPath);
        }

        public Dictionary<string, string> GetCatalogProps(Connection Conn)
        {
            return GetAccessor(Conn).GetCatalogProps(Conn);
        }

        public Dictionary<string, string> GetCatalogCubeMetadataProps(Connection Conn)
        {
            return GetAccessor(Conn).GetCatalogCubeMetadataProps(Conn);
        }

        /// <summary>
        /// Gets a cube property (bit messy this - no point doing all the cube properties which may be expensive)
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Prop"></param>
        /// <returns></returns>
        public virtual string GetCubeProp(Connection Conn, string Prop)
        {
            return GetAccessor(Conn).GetCubeProp(Conn, Prop);
        }

        /// <summary>
        /// Gets a properties dictionary of properties for the cube
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetCubeProps(Connection Conn)
        {
            return GetAccessor(Conn).GetCubeProps(Conn);
        }

        /// <summary>
        /// Gets the list of cubes and properties for the connection
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetCubes(Connection Conn)
        {
            return GetAccessor(Conn).GetCubes(Conn);
        }

        /// <summary>
        /// Gets a list of dimensions on a connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetDimensions(Connection Conn)
        {
            return GetAccessor(Conn).GetDimensions(Conn);
        }

        /// <summary>
        /// Gets a list of dimensions associated with the given measuregroup.
        /// </summary>
        /// <returns>A List of Dictionary objects with ADOMD metadata properties.</returns>
        public List<Dictionary<string, string>> GetDimensions(Connection Conn, string MeasureGroup)
        {
            return GetAccessor(Conn).GetDimensions(Conn, MeasureGroup);
        }

        /// <summary>
        /// Gets named sets on the cube
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetNamedSets(Connection Conn)
        {
            return GetAccessor(Conn).GetNamedSets(Conn);
        }

        /// <summary>
        /// Gets all named sets which can only ever return members from a specified hierarchy.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="HierarchyUniqueName"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetNamedSets(Connection Conn, string HierarchyUniqueName)
        {
            return GetAccessor(Conn).GetNamedSets(Conn, HierarchyUniqueName);
        }

        public Dictionary<string, string> GetNamedSetProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetNamedSetProps(Conn, UniqueName);
        }

        public string GetNamedSetProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetNamedSetProp(Conn, UniqueName, Prop);
        }

        public string[] GetSetDimensionality(Connection Conn, SelectionItem Item)
        {
            return GetAccessor(Conn).GetSetDimensionality(Conn, Item);
        }

        /// <summary>
        /// Gets the set of dimensions over which the set is applicable.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="SetUniqueName"></param>
        /// <returns></returns>
        public string[] GetSetDimensionality(Connection Conn, string SetUniqueName)
        {
            return GetAccessor(Conn).GetSetDimensionality(Conn, SetUniqueName);
        }

        /// <summary>
        /// Gets the hierarchies for the given dimension unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetDimHiers(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetDimHiers(Conn, UniqueName);
        }

        /// <summary>
        /// Gets a specific dimension property
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public string GetDimProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetDimProp(Conn, UniqueName, Prop);
        }

        /// <summary>
        /// Gets all of the props for a dimension
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetDimProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetDimProps(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the aliases which a specific hierarchy has (for associating globalised prop names with hierarchies)
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetHierAliases(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetHierAliases(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the global hierarchies
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetHierarchies(Connection Conn)
        {
            return GetAccessor(Conn).GetHierarchies(Conn);
        }

        /// <summary>
        /// Gets the levels in the specified hierarchy
        /// </summary>
        public virtual List<Dictionary<string, string>> GetHierLevels(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetHierLevels(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the levels in the specified hierarchy, in order of definition
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetHierLevelsOrdered(Connection Conn, string UniqueName)
        {
            // LEVEL_NUMBER is parsed with the invariant culture. A missing key or non-integer
            // value throws instead of being skipped.
            return GetAccessor(Conn).GetHierLevels(Conn, UniqueName).OrderBy(lvl => Int32.Parse(lvl["LEVEL_NUMBER"], CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Gets the levels in the whole cube.  All levels are properties for this operation.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetLevels(Connection Conn)
        {
            return GetAccessor(Conn).GetLevels(Conn);
        }

        public virtual string GetHierProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetHierProp(Conn, UniqueName, Prop);
        }

        /// <summary>
        /// Gets all of the properties of a hierarchy
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetHierProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetHierProps(Conn, UniqueName);
        }
        /// <summary>
        /// Returns the <see cref="TalmeVio.Data.Access.HierOrigin"/> for this hierarchy.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public HierOrigin GetHierOrigin(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetHierOrigin(Conn, UniqueName);
        }

        /// <summary>
        /// Gets<see cref="TalmeVio.Data.ReportDefinition.DimensionTypes"/> of hierarchiy.
        /// These should probably go away (DIMENSION_TYPE is being phased out).
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public DimensionTypes GetHierType(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetHierType(Conn, UniqueName);
        }

        public DimensionTypes GetDimType(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetDimType(Conn, UniqueName);
        }

        /// <summary>
        /// Gets a specific kpi property
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public string GetKpiProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetKpiProp(Conn, UniqueName, Prop);
        }

        /// <summary>
        /// Gets all Kpi properties
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetKpiProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetKpiProps(Conn, UniqueName);
        }

        /// <summary>
        /// Gets kpis on the cube
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetKpis(Connection Conn)
        {
            return GetAccessor(Conn).GetKpis(Conn);
        }

        /// <summary>
        /// Generates a Kpi which has only those parts which comply with the passed in uniqueName.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Kpi InitKpi(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).InitKpi(Conn, UniqueName);
        }

        public Kpi InitKpiFromMeasureUniqueName(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).InitKpiFromMeasureUniqueName(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the members in one level for the whole cube.
        /// </summary>
        /// <param name="Conn">The connection across which the request should be made.</param>
        /// <param name="UniqueName">The unique name of the level for which to retrieve members.</param>
        /// <returns>A List of Dictionary objects with <see cref="Metadata.LevelMemberMetadata"/> metadata properties.</returns>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetLevelMembers(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the members in one level for the whole cube.
        /// </summary>
        /// <param name="Conn">The connection across which the request should be made.</param>
        /// <param name="UniqueName">The unique name of the level for which to retrieve members.</param>
        /// <param name="Start">
        /// The 0-based index in the ordered cube of the first member to be rendered. If this is greater than the number of members in the cube, then the function will return null.
        /// </param>
        /// <param name="Count">The max number of members to be returned. At least one member will be returned, if cube members is greater than <paramref name="Start"/>.</param>
        /// <returns>
        /// A List of Dictionary objects with <see cref="Metadata.LevelMemberMetadata"/> metadata properties.
        /// </returns>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName, long Start, long Count)
        {
            return GetAccessor(Conn).GetLevelMembers(Conn, UniqueName, Start, Count);
        }

        /// <summary>
        /// Gets the members in one level for the whole hierarchy.
        /// </summary>
        /// <param name="Conn">The connection across which the request should be made.</param>
        /// <param name="Hierarchy">The unique name of the hierarchy for which to retrieve members.</param>
        /// <param name="LevelNumber">Which level to get members from. Level zero is the root level and will return a single member (the 'ALL' member).</param>
        /// <returns>A List of Dictionary objects with <see cref="Metadata.LevelMemberMetadata"/> metadata properties.</returns>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string Hierarchy, int LevelNumber)
        {
            return GetAccessor(Conn).GetLevelMembers(Conn, Hierarchy, LevelNumber);
        }

        /// <summary>
        /// Unique names of the hierarchy's members from the given level (the root level when
        /// null) down to the leaves, level by level.
        /// </summary>
        public IEnumerable<string> GetMembersWithDescendants(Connection Conn, string Hierarchy, int? Level)
        {
            var result = new List<string>();
            for (int n = Level ?? 0; ; n++)
            {
                var members = GetLevelMembers(Conn, Hierarchy, n);
                if (members == null || members.Count == 0)
                    return result;
                result.AddRange(members.Select(m => m["MEMBER_UNIQUE_NAME"]));
            }
        }

        public string GetLevelProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetLevelProp(Conn, UniqueName, Prop);
        }

        public string GetLevelProp(Connection Conn, string Hierarchy, int LevelNumber, string Prop)
        {
            return GetAccessor(Conn).GetLevelProp(Conn, Hierarchy, LevelNumber, Prop);
        }

        public Dictionary<string, string> GetLevelProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetLevelProps(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the dictionary of level properties <see cref="Metadata.LevelMetadata.Arguments"/>, <see cref="Metadata.LevelMetadata.DESCRIPTION"/>, <see cref="Metadata.LevelMetadata.LEVEL_UNIQUE_NAME"/>, <see cref="Metadata.LevelMetadata.LEVEL_CAPTION"/>, <see cref="Metadata.LevelMetadata.LEVEL_NUMBER"/> , <see cref="Metadata.LevelMetadata.HIERARCHY_UNIQUE_NAME"/>, <see cref="Metadata.LevelMetadata.LEVEL_CARDINALITY"/>, <see cref="Metadata.LevelMetadata.LEVEL_IS_VISIBLE"/>
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy">The unique name of the hierarchy for which to retrieve levels.</param>
        /// <param name="LevelNumber">Which level to get members from. Level zero is the root level.</param>
        public Dictionary<string, string> GetLevelProps(Connection Conn, string Hierarchy, int LevelNumber)
        {
            return GetAccessor(Conn).GetLevelProps(Conn, Hierarchy, LevelNumber);
        }

        /// <summary>
        /// Gets the measure groups for a connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns>A List of Dictionary objects with ADOMD metadata properties.</returns>
        public List<Dictionary<string, string>> GetMeasureGroups(Connection Conn)
        {
            return GetAccessor(Conn).GetMeasureGroups(Conn);
        }

        /// <summary>
        /// Gets all measure groups in the cube that are associated with a specific dimension.
        /// </summary>
        /// <remarks>A <i>null</i> value for <paramref name="Dimension"/> returns an empty list.</remarks>
        /// <param name="Conn"></param>
        /// <param name="Dimension"></param>
        /// <returns>A List of Dictionary objects with ADOMD metadata properties.</returns>
        public List<Dictionary<string, string>> GetMeasureGroups(Connection Conn, string Dimension)
        {
            return GetAccessor(Conn).GetMeasureGroups(Conn, Dimension);
        }

        /// <summary>
        /// Gets all measures in a specific measure group.
        /// </summary>
        /// <remarks>A <i>null</i> value for <paramref name="MeasureGroup"/> returns an empty list.</remarks>
        /// <param name="Conn"></param>
        /// <param name="MeasureGroup"></param>
        /// <returns>A List of Dictionary objects with ADOMD metadata properties.</returns>
        public List<Dictionary<string, string>> GetMeasureGroupMeasures(Connection Conn, string MeasureGroup)
        {
            return GetAccessor(Conn).GetMeasureGroupMeasures(Conn, MeasureGroup);
        }

        /// <summary>
        /// Gets a single measure property for a single measure
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <param name="Prop"></param>
        /// <returns></returns>
        public string GetMeasureProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetMeasureProp(Conn, UniqueName, Prop);
        }

        /// <summary>
        /// Gets all of the measure properties for a specified measure.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns>A Dictionary of ADOMD metadata properties.</returns>
        public Dictionary<string, string> GetMeasureProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetMeasureProps(Conn, UniqueName);
        }

        /// <summary>
        /// Retrieve the complete list of measures in the cube.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns>A List of Dictionary objects with ADOMD metadata properties.</returns>
        public List<Dictionary<string, string>> GetMeasures(Connection Conn)
        {
            return GetAccessor(Conn).GetMeasures(Conn);
        }

        /// <summary>
        /// Gets the direct children of a member.
        /// </summary>
        /// <param name="Conn">The connection across which the request should be made.</param>
        /// <param name="UniqueName">The unique name of the member for which to retrieve children.</param>
        /// <param name="Start">
        /// The 0-based index of the first child to be rendered. If this is grater than the number of children the function with return null.
        /// </param>
        /// <param name="Count">The max number of children to be returned, at least one child will be returned.</param>
        /// <returns>
        /// A List of Dictionary objects with <see cref="Metadata.MemberRelationshipMetadata"/> metadata properties.
        /// </returns>
        public List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName, long Start, long Count)
        {
            return GetAccessor(Conn).GetMemberChildren(Conn, UniqueName, Start, Count);
        }

        /// <summary>
        /// Gets the direct children of a member.
        /// </summary>
        /// <param name="Conn">The connection across which the request should be made.</param>
        /// <param name="UniqueName">The unique name of the member for which to retrieve children.</param>
        /// <returns>
        /// A List of Dictionary objects with <see cref="Metadata.MemberRelationshipMetadata"/> metadata properties.
        /// </returns>
        [Browsable(false)]
        public List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetMemberChildren(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the parent(s) of a member.
        /// </summary>
        /// <param name="Conn">The connection across which the request should be made.</param>
        /// <param name="UniqueName">The unique name of the member for which to retrieve the parent.</param>
        /// <returns>
        /// A List of Dictionary objects with <see cref="Metadata.MemberRelationshipMetadata"/> metadata properties.
        /// </returns>
        public List<Dictionary<string, string>> GetMemberParents(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetMemberParents(Conn, UniqueName);
        }

        public Dictionary<string, string> GetMemberCustomProperties(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetMemberCustomProperties(Conn, UniqueName);
        }

        public string GetMemberProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetAccessor(Conn).GetMemberProp(Conn, UniqueName, Prop);
        }

        /// <summary>
        /// Validates a caption against the provider - if this is an MDX member custom select, then it will be rendered as "Invalid Member". If it contains mdx special characters, it will have literal characters inserted around it. Everything else will be left alone
        /// </summary>
        /// <param name="cap"></param>
        /// <returns></returns>
        public string ValidateCaption(Connection conn, string dim, string cap, CustomSelectionItem.MemberModes mode)
        {
            return GetAccessor(conn).ValidateCaption(conn, dim, cap, mode);
        }

        public void TryCacheMemberInfo(Connection connection, string dimUN, MemberInfo oMem)
        {
            GetAccessor(connection).TryCacheMemberInfo(connection, dimUN, oMem);
        }

        public string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            return GetAccessor(Conn).GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
        }

        /// <summary>
        /// Tries to get a valid UniqueName from a cube that was pasted to another workbook with different aliases.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy">Hierarchy target to be used in caclulations later.</param>
        /// <param name="Caption">Caption of member with wrong alias.</param>
        /// <param name="UniqueName">Target cube's UniqueName.</param>
        /// <returns></returns>
        public bool TryGetUniqueNameFromAlias(Connection Conn, string Hierarchy, string Caption, out string UniqueName)
        {
            return GetAccessor(Conn).TryGetUniqueNameFromAlias(Conn, Hierarchy, Caption, out UniqueName);
        }

        /// <summary>
        /// Returns the member caption for a member or calculcated member, an mdx member, or a named dax measure.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="uniqueNameOrColonCalc"></param>
        /// <returns></returns>
        public string GetMemberOrColonCalculationCaption(Connection Conn, string uniqueNameOrColonCalc)
        {
            // The MDX colon form is checked before the DAX one. A string matching both returns the
            // MDX caption.
            if (IsMdxColonMember(Conn, uniqueNameOrColonCalc, out _, out var caption))
            {
                return caption;
            }
            else if (IsDaxColonMeasure(Conn, uniqueNameOrColonCalc, out caption, out _))
            {
                return caption;
            }

            // Anything that is not a colon calculation is treated as a member unique name and its
            // caption is fetched from the server.
            return GetMemberProp(Conn, uniqueNameOrColonCalc, Metadata.MemberMetadata.MEMBER_CAPTION);
        }

        /// <summary>
        /// Gets a list of all member properties, with the level they belong to.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetMemberProperties(Connection connection, bool displaySystemProperties = false, bool displayHidden = false)
        {
            return GetAccessor(connection).GetMemberProperties(connection, displaySystemProperties, displayHidden);
        }

        /// <summary>
        /// Gets a list of member properties, filtered by a given hierarchy.
        /// Note that this provides the properties for the bottom level of the hierarchy only - if
        /// you'd prefer the full list of properties, use
        /// <see cref="GetMemberPropertiesByHierarchyForAllLevels"/> instead.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="uniqueName"></param>
        /// <param name="displaySystemProperties">
        ///   <c>true</c> to include system properties in addition to the
        ///   regular/user-defined properties; otherwise <c>false</c>.
        /// </param>
        /// <param name="displayHidden">
        ///   <c>true</c> to include hidden properties in addition to the
        ///   regular/user-defined properties; otherwise and by default <c>false</c>.
        /// </param>
        public List<Dictionary<string, string>> GetMemberPropertiesByHierarchy(Connection connection,
                                                                               string uniqueName,
                                                                               bool displaySystemProperties = false,
                                                                               bool displayHidden = false)
        {
            return GetAccessor(connection).GetMemberPropertiesByHierarchy(connection, uniqueName, displaySystemProperties, displayHidden);
        }

        /// <summary>
        /// Gets all of the property values available for a given hierarchy's levels.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="uniqueName"></param>
        /// <param name="displaySystemProperties">
        /// <c>true</c> to include system properties in addition to the
        /// regular/user-defined properties; otherwise <c>false</c>.
        /// </param>
        /// <param name="displayHidden">
        /// <c>true</c> to include hidden properties in addition to the
        /// regular/user-defined properties; otherwise and by default <c>false</c>.
        /// </param>
        public List<Dictionary<string, string>> GetMemberPropertiesByHierarchyForAllLevels(Connection connection,
                                                                                           string uniqueName,
                                                                                           bool displaySystemProperties = false,
                                                                                           bool displayHidden = false)
        {
            return GetAccessor(connection).GetMemberPropertiesByHierarchyForAllLevels(connection, uniqueName, displaySystemProperties, displayHidden);
        }

        public List<Dictionary<string, string>> GetDistinctMemberPropertiesByHierarchy(Connection connection, string uniqueName, bool displaySystemProperties = false, bool displayHidden = false)
        {
            var properties = GetMemberPropertiesByHierarchy(connection, uniqueName, displaySystemProperties, displayHidden);

            // Only parent-child hierarchies are de-duplicated. The first row for each
            // PROPERTY_NAME is kept in the original order.
            if (GetHierOrigin(connection, uniqueName).IsParentChild)
            {
                // Parent Child hierarchies can repeat the same member properties at every level,
                // so collapse the properties to one row per distinct property name.
                properties = properties
                           .GroupBy(prop => prop["PROPERTY_NAME"])
                           .Select(grp => grp.First())
                           .ToList();
            }

            return properties;
        }

        /// <summary>
        /// Gets the properties for the passed in level unique name.
        /// </summary>
        public List<Dictionary<string, string>> GetMemberPropertiesByLevel(Connection connection, string uniqueName, bool displaySystemProperties = false, bool displayHidden = false)
        {
            return GetAccessor(connection).GetMemberPropertiesByLevel(connection, uniqueName, displaySystemProperties, displayHidden);
        }

        /// <summary>
        /// Gets the list of member properties that should be always available to all cubes, on all levels.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public List<string> GetMemberPropertiesIntrinsic(Connection connection)
        {
            return GetAccessor(connection).GetMemberPropertiesIntrinsic(connection);
        }

        public string GetMemberPropertyProp(Connection Conn, string PropertyUniqueName, string Prop)
        {
            return GetAccessor(Conn).GetMemberPropertyProp(Conn, PropertyUniqueName, Prop);
        }

        /// <summary>
        /// Gets the property prop for a specified named level
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="LevelUniqueName">the level</param>
        /// <param name="PropName">the name of a property of the level</param>
        /// <param name="Prop">the name of a property of the member property</param>
        /// <returns></returns>
        public string GetMemberPropertyProp(Connection Conn, string LevelUniqueName, string PropName, string Prop)
        {
            return GetAccessor(Conn).GetMemberPropertyProp(Conn, LevelUniqueName, PropName, Prop);
        }

        public Dictionary<string, string> GetMemberPropertyProps(Connection Conn, string PropertyUniqueName)
        {
            return GetAccessor(Conn).GetMemberPropertyProps(Conn, PropertyUniqueName);
        }

        /// <summary>
        /// Gets specified props for a specified named level
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="LevelUniqueName">the level</param>
        /// <param name="PropName">the name of a property of the level</param>
        /// <returns></returns>
        public Dictionary<string, string> GetMemberPropertyProps(Connection Conn, string LevelUniqueName, string PropName)
        {
            return GetAccessor(Conn).GetMemberPropertyProps(Conn, LevelUniqueName, PropName);
        }

        /// <summary>
        /// Returns all available props for a member
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetMemberProps(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).GetMemberProps(Conn, UniqueName);
        }

        /// <summary>
        /// Gets the edge properites for a situation where there are multiple ways of reaching the passed in nodes.
        /// Given a (parent, node) description and knowledge of the underlying hierarchy, the server navigates up the hierarchy to find which edge you are referring to, and returns the properties of that edge to you.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="HierarchyUniqueName"></param>
        /// <param name="ParentName"></param>
        /// <param name="ChildName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetEdgeProps(Connection Conn, string HierarchyUniqueName, string ParentName, string ChildName)
        {
            return GetAccessor(Conn).GetEdgeProps(Conn, HierarchyUniqueName, ParentName, ChildName);
        }

        public virtual bool GetProviderSupportsProp(Connection Conn, string Prop)
        {
            return GetAccessor(Conn).GetProviderSupportsProp(Conn, Prop);
        }

        public string GetProviderProp(Connection Conn, string Prop)
        {
            return GetAccessor(Conn).GetProviderProp(Conn, Prop);
        }

        public bool GetConnectionSupportsProp(Connection Conn, string Prop)
        {
            return GetAccessor(Conn).GetConnectionSupportsProp(Conn, Prop);
        }

        /// <summary>
        /// Initializes a dimension for the given unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Dimension InitDimension(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).InitDimension(Conn, UniqueName);
        }

        /// <summary>
        /// Initializes a member for the given unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Member InitMember(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).InitMember(Conn, UniqueName);
        }

        /// <summary>
        /// initialise a member with metadata sourced by a relational platform
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="uniquename"></param>
        /// <returns></returns>
        public bool TryInitMember(Connection conn, string uniquename, out Member result)
        {
            return GetAccessor(conn).TryInitMember(conn, uniquename, out result);
        }

        /// <summary>
        /// Initializes an level for the given unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public Level InitLevel(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).InitLevel(Conn, UniqueName);
        }

        /// <summary>
        /// Inits either a kpi or a measure based on the unique name passed in.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public SelectionItem InitMeasureOrKpi(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).InitMeasureOrKpi(Conn, UniqueName);
        }

        /// <summary>
        /// Generates a <see cref="TabularAggregateMeasure"/> based on the proposed hierarchy for aggregation
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="hierarchy"></param>
        /// <returns></returns>
        public TabularAggregateMeasure InitTabularAggregateMeasure(Connection Conn, string hierarchy)
        {
            return GetAccessor(Conn).InitTabularAggregateMeasure(Conn, hierarchy);
        }

        /// <summary>
        /// Generates a <see cref="TabularAggregateMeasure"/> based on the attributeName and bindingName (if any) that will be used in the measure.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public TabularAggregateMeasure InitTabularAggregateMeasure(Connection Conn, string table, string column)
        {
            return GetAccessor(Conn).InitTabularAggregateMeasure(Conn, table, column);
        }

        /// <summary>
        /// Whether a given member is writeable, based on its unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <param name="MeasureGroup">Will default to whenever the query is running from - not yet supported.</param>
        /// <returns></returns>
        public bool IsMemberWriteable(Connection Conn, string UniqueName, string MeasureGroup)
        {
            // MeasureGroup is not passed on, so this behaves the same as the two-argument
            // overload.
            return GetAccessor(Conn).IsMemberWriteable(Conn, UniqueName);
        }

        /// <summary>
        /// Whether a member is writeable, based on its unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public bool IsMemberWriteable(Connection Conn, string UniqueName)
        {
            return GetAccessor(Conn).IsMemberWriteable(Conn, UniqueName);
        }

        public void RebuildDimension(Connection Conn, Dimension Dim)
        {
            GetAccessor(Conn).RebuildDimension(Conn, Dim);
        }

        /// <summary>
        /// Attempts to rebuild the metadata for the
        /// <see cref="Report"/>.
        /// </summary>
        /// <param name="Rep">The report for which we must rebuild the metadata.</param>
        public void RebuildReport(Report Rep)
        {
            GetAccessor(Rep.Connection).RebuildReport(Rep);
        }

        /// <summary>
        /// Rebuilds a set/tuple for a report - this is supposed to fire when we detect that the cube has been swapped
        /// </summary>
        /// <param name="Conn">Reserving it for future use; default to Report.Connection</param>
        /// <param name="Set">The set to rebuild</param>
        public void RebuildSet(Connection Conn, SetFunction Set)
        {
            GetAccessor(Conn).RebuildSet(Conn, Set);
        }

        public void RebuildMemberSet(Connection Conn, MemberSet Set)
        {
            GetAccessor(Conn).RebuildMemberSet(Conn, Set);
        }

        public void RebuildMemberSelections(Connection Conn, MemberSelectionCollection Selections)
        {
            GetAccessor(Conn).RebuildMemberSelections(Conn, Selections);
        }

        /// <summary>
        /// Rebuilds the report, ensuring alt members etc work ok
        /// </summary>
        /// <param name="Rep"></param>
        public void RebuildReport(Report Rep, Action<Dimension> invalidDimension, Action<Member> invalidMember, Action<Level> invalidLevel, Action<Kpi> invalidKPI)
        {
            // The callbacks are set on the shared accessor instance for the whole rebuild, so
            // rebuilds of reports on the same accessor must not overlap.
            var accessor = GetAccessor(Rep.Connection);
            try
            {
                accessor.OnInvalidDimension = invalidDimension;
                accessor.OnInvalidMember = invalidMember;
                accessor.OnInvalidLevel = invalidLevel;
                accessor.OnInvalidKpi = invalidKPI;
                accessor.RebuildReport(Rep);
            }
            finally
            {
                accessor.OnInvalidDimension = null;
                accessor.OnInvalidMember = null;
                accessor.OnInvalidLevel = null;
                accessor.OnInvalidKpi = null;
            }
        }

        /// <summary>
        /// Tries to rebuild a tuple
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="tuple"></param>
        /// <returns></returns>
        public bool TryRebuildTuple(Connection Conn, ReportDefinition.Tuple tuple)
        {
            return GetAccessor(Conn).TryRebuildTuple(Conn, tuple);
        }

        /// <summary>
        /// Accepts a MemberSelectionCollection object to generate a set MDX string.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy"></param>
        /// <param name="Selections">The set of MemberSelection to be processed.</param>
        /// <returns>Set MDX string.</returns>
        public string GenerateMemberSetString(Connection Conn, string Hierarchy, MemberSelectionCollection Selections)
        {
            return GetAccessor(Conn).GenerateMemberSetString(Conn, Hierarchy, Selections);
        }

        /// <summary>
        /// Returns an MDX string that yields a set of members represented by the given uniqueNameSets grouped within parentheses.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Members"></param>
        /// <returns></returns>
        public string GenerateMemberSetString(Connection Conn, IEnumerable<IEnumerable<MemberInfo>> Members)
        {
            return GetAccessor(Conn).GenerateMemberSetString(Conn, Members);
        }

        /// <summary>
        /// Accepts an Axis object to generate a set MDX string.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Axis">The axis to be processed.</param>
        /// <returns>Set MDX string.</returns>
        public string GenerateMemberSetString(Connection Conn, Axis Axis)
        {
            return GetAccessor(Conn).GenerateMemberSetString(Conn, Axis);
        }

        /// <summary>
        /// Generates calls to ancestor (and a firstmemberproperty if required) for members within Hierarchies appropriate to their properties to create
        /// named aliases that point at the correct one.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public string GenerateMemberPropertiesForAliases(Connection Conn, List<string> Hierarchies, ICollection<string> WrittenProps)
        {
            return GetAccessor(Conn).GenerateMemberPropertiesForAliases(Conn, Hierarchies, WrittenProps);
        }

        /// <summary>
        /// Gets the results of a value only query
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Tuple"></param>
        /// <returns></returns>
        public object ExecuteValueReader(Connection Conn, ReportDefinition.Tuple Tuple)
        {
            // The reader collects the single value. The result is whatever it holds after the
            // call, and null if nothing was read.
            var rdr = new Readers.ValueReader();
            GetAccessor(Conn).ExecuteValueReader(Conn, new ValueTuple(null, null, Tuple.Dimensionality, null, null), rdr);
            return rdr.Value;
        }

        /// <summary>
        /// Gets the hierarchies (and existing queryable members) which can be used for the report filter
        /// </summary>
        /// <param name="Rep"></param>
        /// <param name="addCustomDefaultMembersOnUnused"></param>
        /// <returns></returns>
        public List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(Report Rep, bool addCustomDefaultMembersOnUnused)
        {
            var result = GetAccessor(Rep.Connection).GetFilterHierarchiesAndMembers(Rep);
            // Without custom default members, only as many entries as there are filter-axis
            // dimensions are kept. For example, 5 returned entries with 2 filter dimensions gives
            // the first 2.
            if (!addCustomDefaultMembersOnUnused)
            {
                // Take does not change the order, so the filter-axis entries are assumed to come
                // first in the accessor's list.
                result = result.Take(Rep.Axes[Axes.Filters].Dimensions.Count).ToList();
            }

            return result;
        }

        /// <summary>
        /// Gets the hierarchies (and existing queryable members) which can be used for the report filter
        /// </summary>
        /// <param name="Rep"></param>
        /// <param name="addCustomDefaultMembersOnUnused"></param>
        /// <returns></returns>
        public List<List<string>> GetFilterMembers(Report Rep, bool addCustomDefaultMembersOnUnused = false)
        {
            return GetFilterHierarchiesAndMembers(Rep, addCustomDefaultMembersOnUnused).Select(x => x.members).ToList();
        }

        /// <summary>
        /// Registers the <see cref="SessionCalculationSettings"/> for a given connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="settings"></param>
        public void RegisterCalcSettings(Connection Conn, SessionCalculationSettings settings)
        {
            GetAccessor(Conn).RegisterCalcSettings(Conn, settings);
        }

        /// <summary>
        /// Gets the <see cref="SessionCalculationSettings"/> for a given connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public SessionCalculationSettings GetSessionCalculationSettings(Connection Conn)
        {
            return GetAccessor(Conn).GetSessionCalculationSettings(Conn);
        }

        /// <summary>
        /// Gets the list of calculations for a given connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public IReadOnlyList<ISessionCalculation> GetSessionCalculations(Connection Conn)
        {
            return GetAccessor(Conn).GetSessionCalculations(Conn);
        }

        /// <summary>
        /// Registers the <see cref="SessionMember"/> for a given connection.
        /// </summary>
        /// <param name="Conn">The sessioin on which to register the calculated member</param>
        /// <param name="calc">The calculated member to register</param>
        public void RegisterCalcMember(Connection Conn, SessionMember calc)
        {
            GetAccessor(Conn).RegisterCalcMember(Conn, calc);
        }

        /// <summary>
        /// Registers the <see cref="SessionSet"/> for a given connection.
        /// </summary>
        /// <param name="Conn">The sessioin on which to register the calculated set</param>
        /// <param name="calc">The calculated set to register</param>
        public void RegisterCalcSet(Connection Conn, SessionSet calc)
        {
            GetAccessor(Conn).RegisterCalcSet(Conn, calc);
        }

        public void RegisterCalcScript(Connection Conn, SessionScript calc)
        {
            GetAccessor(Conn).RegisterCalcScript(Conn, calc);
        }

        public void RegisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure)
        {
            GetAccessor(Conn).RegisterCalcDaxMeasure(Conn, Measure);
        }

        /// <summary>
        /// Un-registers the <see cref="SessionMember"/> for a given connection.
        /// </summary>
        /// <param name="Conn">The session on which to unregister the calculated member</param>
        /// <param name="calc">The calculated member to unregister</param>
        /// <param name="IgnoreErrors">Whether to ignore unregistration errors.</param>
        public void UnregisterCalcMember(Connection Conn, SessionMember calc, bool IgnoreErrors)
        {
            GetAccessor(Conn).UnregisterCalcMember(Conn, calc, IgnoreErrors);
        }

        /// <summary>
        /// Un-registers the <see cref="SessionSet"/> for a given connection.
        /// </summary>
        /// <param name="Conn">The session on which to unregister the calculated set</param>
        /// <param name="calc">The calculated set to unregister</param>
        /// <param name="IgnoreErrors">Whether to ignore unregistration errors.</param>
        public void UnregisterCalcSet(Connection Conn, SessionSet calc, bool IgnoreErrors)
        {
            GetAccessor(Conn).UnregisterCalcSet(Conn, calc, IgnoreErrors);
        }

        public void UnregisterCalcDaxMeasure(Connection Conn, SessionDaxMeasure Measure, bool IgnoreErrors)
        {
            GetAccessor(Conn).UnregisterCalcDaxMeasure(Conn, Measure, IgnoreErrors);
        }
        #endregion IDataAccessor properties instead of method calls as old IDataAccessor methods

        #region Sessions-wide or miscellaneous calls

        /// <summary>
        /// Resets the known server states of the user cache and of all created accessors, so that connections are retried.
        /// </summary>
        public void RetryAllConnections()
        {
            // The user cache is reset before the accessors so that both layers allow the next
            // attempt.
            _userCache.ResetServerStates();
            Accessors.ForEach(accessor => accessor.ResetServerStates());
        }

        /// <summary>
        /// Returns a list of members that match a given string on a given hierarchy - usually used for a type down library.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy, MemberSearchParameters parameters)
        {
            return SearchMembers(Conn, Hierarchy, parameters, null);
        }

        /// <summary>
        /// Returns a list of members that match a given string on a given hierarchy - usually used for a type down library.
        /// </summary>
        /// <param name="Conn">
        /// The connection (essentially a wrapped ADOMD.Net connection) within which the query is to be executed.
        /// </param>
        /// <param name="Hierarchy">
        /// The hierarchy on which to search.
        /// By default, this is the only hierarchy associated with a search. Other levels/members may be returned later by the UI if
        /// <paramref name="parameters"/> indicates it (<see cref="MemberSearchParameters.IncludeAncestors"/> or
        /// <see cref="MemberSearchParameters.IncludeDescendants"/>).
        /// </param>
        /// <param name="parameters">
        /// Provides the search parameters - the text on which to search, what to search and how the UI should return members.
        /// </param>
        /// <param name="AdditionalProperties">Extra properties on the members to be returned (useful when filling metrics oo the correct places)</param>
        /// <returns>
        /// A <c>List</c> of <c>Dictionary</c> objects, which contain member metadata and optionally AdditionalProperties.
        /// </returns>
        public List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy,
                                                              MemberSearchParameters parameters, MemberProperty[] AdditionalProperties)
        {
            // The search property is filled in on the caller's parameters object, so the choice
            // persists on that object. MEMBER_CAPTION is used when the provider supports it, and
            // CAPTION otherwise.
            if (string.IsNullOrEmpty(parameters.Property))
                parameters.Property = GetProviderSupportsProp(Conn, "MEMCAPPROP") ? Metadata.MemberMetadata.MEMBER_CAPTION : Metadata.MemberMetadata.CAPTION;
            return GetAccessor(Conn).SearchMembers(Conn, Hierarchy, parameters, AdditionalProperties);
        }

        /// <summary>
        /// Gets database properties - relevant for all TalmeVio provider types, these are server properties from
        /// OLEDB/ADOMD.Net; in the case of SQL or Tabular this is database or workspace respectively.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetServerProps(Connection Conn)
        {
            return GetAccessor(Conn).GetServerProps(Conn);
        }

        public string GetServerProp(Connection Conn, string Prop)
        {
            return GetAccessor(Conn).GetServerProp(Conn, Prop);
        }

        /// <summary>
        /// Gets the SSAS type of a connection, for example to determine which DSO file to use or whether writebacks are supported
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public AnalysisServices.ServerTypes GetServerType(Connection Conn)
        {
            // XL3_TYPE is parsed as an integer and cast to the enum without range checks. A
            // missing or non-numeric value gives UNKNOWN.
            if (GetServerProps(Conn).TryGetValue(Metadata.DbMetadata.XL3_TYPE, out var s) && int.TryParse(s, out var i))
            {
                return (AnalysisServices.ServerTypes)i;
            }
            return AnalysisServices.ServerTypes.Generic;
        }

        /// <summary>
        /// Gets the version of the SSAS server to which we are connected
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public Version GetServerVersion(Connection Conn)
        {
            return GetAccessor(Conn).GetServerVersion(Conn);
        }

        /// <summary>
        /// Loads a valid xml as a session script collection.
        /// </summary>
        /// <param name="xml">A valid XML serialisation of a SessionScriptCollection.</param>
        /// <returns></returns>
        public static SessionCalculationCollectionByConnection LoadSessionCalculations(string xml)
        {
            // The serialisation culture scope wraps the reader's whole lifetime, so values are
            // parsed under the culture it sets rather than the user's.
            using (var input = new StringReader(xml))
            using (SerialisationCulture.BeginSerialisation())
            using (var reader = XmlReader.Create(input))
            {
                return LoadSessionCalculations(reader);
            }
        }

        /// <summary>
        /// Loads a xml reader as a session script collection.
        /// </summary>
        /// <param name="reader">XmlReader providing a valid XML serialisation of a SessionScriptCollection.</param>
        /// <returns></returns>
        public static SessionCalculationCollectionByConnection LoadSessionCalculations(XmlReader reader)
        {
            var calcs = new SessionCalculationCollectionByConnection();
            // MoveToContent skips the XML declaration, comments and whitespace so that LocalName
            // reads the root element.
            reader.MoveToContent();

            // Only the workbookcalculationdefinitions root is accepted. Any other document throws
            // before anything is read.
            if (reader.LocalName != @"workbookcalculationdefinitions")
            {
                throw new Exception(@"Unexpected Node");
            }

            // A self-closing root means there are no definitions. The element is consumed and an
            // empty collection is returned.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return calcs;
            }

            reader.Read();

            // The loop ends only when the closing root element is reached. Every other case must
            // advance the reader, or the loop would never end.
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Reaching the root name again inside the loop can only be its end tag,
                    // because the start tag was read before the loop.
                    case @"workbookcalculationdefinitions":
                        reader.Read();
                        return calcs;
                    case @"connectionsessioncalculations":
                        // A missing connectionid attribute converts to 0 through Convert.ToInt32
                        // on null. A non-numeric value throws FormatException.
                        var connectionId = Convert.ToInt32(reader.GetAttribute(@"connectionid"));

                        var rawConnectionType = reader.GetAttribute(@"connectiontype");
                        // A missing or empty connectiontype becomes UNKNOWN rather than failing,
                        // so older XML without the attribute still loads.
                        var connectionType = string.IsNullOrEmpty(rawConnectionType) ? ConnectionType.AnalysisServices : TalmeVio.Enum.ParseEnum<ConnectionType>(rawConnectionType);

                        var collection = new SessionCalculationCollection(connectionId, connectionType);
                        // ReadXml is expected to consume the whole element, because the loop does
                        // not advance the reader in this case.
                        collection.ReadXml(reader);

                        // Several elements with the same connection id are merged into the first
                        // collection. The connection type of any later element is dropped in that
                        // case.
                        var existingCollection = calcs.Find(s => s.ConnectionID == connectionId);
                        if (existingCollection == null)
                        {
                            calcs.Add(collection);
                        }
                        else
                        {
                            existingCollection.AddRange(collection);
                        }

                        break;
                    default:
                        // Unknown elements are skipped whole, including their children, so newer
                        // content does not break the loader.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Drops a collection of XLC scripts from a connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="scripts"></param>
        public void DropCalculations(Connection connection, SessionCalculationCollection scripts)
        {
            var connections = new ConnectionCollection();
            var connectionCalcs = new SessionCalculationCollectionByConnection();

            connections.Add(connection);
            connectionCalcs.Add(scripts);

            DropCalculations(connections, connectionCalcs);
        }

        /// <summary>
        /// Drops a collection of XLC scripts from a <see cref="ConnectionCollection"/> wrapped within a <see cref="SessionCalculationCollectionByConnection"/>
        /// </summary>
        /// <param name="connections"></param>
        /// <param name="scripts"></param>
        public void DropCalculations(ConnectionCollection connections, SessionCalculationCollectionByConnection scripts)
        {
            foreach (var item in scripts)
            {
                // Lookup is by connection id. A missing id gives null, which the per-connection
                // method handles.
                var connection = connections[item.ConnectionID];
                DropCalculationsForConnection(connection, item);
            }
        }

        /// <summary>
        /// Drops a collection of XLC scripts from a connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="scripts"></param>
        private void DropCalculationsForConnection(Connection connection, SessionCalculationCollection scripts)
        {
            // A collection whose connection id is not in the supplied connections is skipped
            // quietly.
            if (connection == null)
            {
                return;
            }

            // Clearing the settings with null happens first, before any calculation is
            // unregistered.
            RegisterCalcSettings(connection, null);

            // Calculations are unregistered in reverse order of the collection. The last one
            // registered is dropped first, so one that depends on an earlier one goes before it.
            for (int i = scripts.Count - 1; i >= 0; i--)
            {
                var script = scripts[i];

                switch (script.Type)
                {
                    // Scripts have no unregister call and are left as they are.
                    case SessionCalculationType.Script:
                        break;

                    case SessionCalculationType.Member:

                        var member = (SessionMember)script;
                        // Errors are ignored so one stale calculation cannot stop the rest from
                        // being dropped.
                        UnregisterCalcMember(connection, member, true);

                        break;

                    case SessionCalculationType.Set:

                        var set = (SessionSet)script;
                        UnregisterCalcSet(connection, set, true);

                        break;
                    case SessionCalculationType.DaxMeasure:

                        var measure = (SessionDaxMeasure)script;
                        UnregisterCalcDaxMeasure(connection, measure, true);

                        break;

                    // An unknown calculation type throws and stops the drop. Calculations already
                    // unregistered at higher indexes stay unregistered.
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Runs a collection of XLC scripts against a connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="scripts"></param>
        /// <returns></returns>
        public CalculationRunResult RunCalculations(Connection connection, SessionCalculationCollection scripts)
        {
            var connections = new ConnectionCollection();
            var connectionCalcs = new SessionCalculationCollectionByConnection();

            connections.Add(connection);
            connectionCalcs.Add(scripts);

            return RunCalculations(connections, connectionCalcs);
        }

        public enum CalculationRunResult
        {
            Success,
            SuccessButScriptFound,
            Failure,
        }

        public delegate bool CustomXmlReader(ISerialisableObject sender, XmlReader reader, out object obj);

        /// <summary>
        /// This field is static and shared by every engine in the process. Registration is global,
        /// and the concurrent dictionary allows registering from any thread.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CustomXmlReader> _customXmlReaders = new ConcurrentDictionary<string, CustomXmlReader>();

        public event EventHandler<EventArgs<(Connection, Exception)>> ConnectionCalculationException;
        /// <summary>
        /// The event carries the failed connection with the exception, so one handler can serve
        /// every connection in a run.
        /// </summary>
        protected void OnConnectionCalculationException(Connection conn, Exception ex)
        {
            ConnectionCalculationException?.Invoke(this, new EventArgs<(Connection, Exception)>((conn, ex)));
        }

        /// <summary>
        /// Runs an XLC scripts against a <see cref="ConnectionCollection"/> wrapped within a <see cref="SessionCalculationCollectionByConnection"/>.
        /// </summary>
        /// <param name="connections"></param>
        /// <param name="scripts"></param>
        /// <returns></returns>
        public CalculationRunResult RunCalculations(ConnectionCollection connections, SessionCalculationCollectionByConnection scripts) =>
            RunCalculations(connections, scripts, out _, out _, out _);

        /// <summary>
        /// Runs an XLC scripts against a <see cref="ConnectionCollection"/> wrapped within a <see cref="SessionCalculationCollectionByConnection"/>.
        /// </summary>
        /// <param name="connections"></param>
        /// <param name="scripts"></param>
        /// <param name="failedConnection"></param>
        /// <param name="failedScript"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public CalculationRunResult RunCalculations(ConnectionCollection connections, SessionCalculationCollectionByConnection scripts, out Connection failedConnection, out ISessionCalculation failedScript, out string errorMessage)
        {
            failedConnection = null;
            failedScript = null;
            // Outputs start empty so a fully successful run returns an empty message and null
            // failures.
            errorMessage = string.Empty;
            var errorFound = false;

            // Collections are processed in order. A SuccessButScriptFound result keeps going and
            // the last such connection is reported, while Failure stops at once and later
            // collections are not run.
            foreach (var item in scripts)
            {
                var connection = connections[item.ConnectionID];
                // Success is not matched by any case, so it leaves the out values unchanged and
                // earlier partial-error details are kept.
                switch (RunCalculationsForConnection(connection, item, out var connectionFailedScript, out var connectionErrorMessage))
                {
                    case CalculationRunResult.SuccessButScriptFound:
                        failedConnection = connection;
                        failedScript = connectionFailedScript;
                        errorMessage = connectionErrorMessage;
                        errorFound = true;
                        break;

                    case CalculationRunResult.Failure:
                        failedConnection = connection;
                        failedScript = connectionFailedScript;
                        errorMessage = connectionErrorMessage;
                        return CalculationRunResult.Failure;
                }
            }

            // With an empty scripts collection the loop never runs and the result is Success with
            // null outputs and an empty message.
            if (!errorFound)
            {
                return CalculationRunResult.Success;
            }

            return CalculationRunResult.SuccessButScriptFound;
        }

        /// <summary>
        /// Runs a collection of XLC scripts against a connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="scripts"></param>
        /// <param name="failedScript"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CalculationRunResult RunCalculationsForConnection(Connection connection, SessionCalculationCollection scripts, out ISessionCalculation failedScript, out string errorMessage)
        {
            var scriptErrorsFound = false;
            failedScript = null;
            errorMessage = null;

            // A collection whose ConnectionID has no matching connection counts as a failure. The
            // caller then stops processing any further connections.
            if (connection == null)
            {
                return CalculationRunResult.Failure;
            }

            // Order is set to each script's position before running. For example, with three
            // scripts they get 0, 1 and 2, and that order holds even if the collection is later
            // merged or re-sorted.
            for (var i = 0; i < scripts.Count; i++)
                scripts[i].Order = i;

            try
            {
                RunCalculationsForConnection(connection, scripts, out failedScript, out errorMessage, out scriptErrorsFound);
            }
            catch (Exception ex)
            {
                // This nested try exists so that both the rethrow below and a failure of the retry
                // itself end up in the same handler. That handler raises the event and returns
                // Failure instead of propagating.
                try
                {
                    // At this point failedScript and errorMessage are still the values set before
                    // the call. An exception thrown by the inner method does not copy its out
                    // values back, so these are normally null here.
                    _logger.Error(ex, "Error in RunCalculationsForConnection for connection {connection}. {errorMessage} in {calcType} {calcExpr}.", connection, errorMessage, failedScript?.Type, failedScript?.Expression);
                    IEnumerable<Exception> exs;
                    // The inner method reports per-script failures as one AggregateException. It
                    // is flattened so each inner exception can be tested on its own for a lost
                    // connection.
                    if (ex is AggregateException ae)
                    {
                        exs = ae.InnerExceptions.ToArray();
                    }
                    else
                    {
                        exs = new Exception[] { ex };
                    }

                    // Connections to a DAX Federation Analysis Services server will break when the cube has been unloaded
                    // and the subsequent reconnection time for this edge case is ~10 seconds, so close the connection and
                    // open a new connection that will trigger the cube to be loaded into memory so it can be queried and
                    // calcs attempted again
                    if (connection.Type.IsAnalysisServices() && !GetCubeProp(connection, Metadata.CubeMetadata.BASE_CUBE_NAME).IsNullOrEmpty() &&
                        exs.Any(e => ExceptionHasCause(connection, e, ExceptionCauses.NotConnected)))
                    {
                        // Closing the connection here also resets its resolver, so the rerun
                        // starts from a freshly resolved connection rather than the one that just
                        // dropped.
                        CloseConnection(connection);
                        // The rerun discards its own outputs. If it throws again, the exception
                        // reaches the outer catch and the whole connection is reported as a
                        // failure.
                        RunCalculationsForConnection(connection, scripts, out _, out _, out _);
                        // After a successful rerun, any script error recorded by the first attempt
                        // no longer applies, so the result is reported as plain success.
                        scriptErrorsFound = false;
                        failedScript = null;
                        errorMessage = null;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception exx)
                {
                    var aggEx = exx as AggregateException;
                    if (aggEx != null && aggEx.InnerExceptions.Count > 0)
                    {
                        var firstInnerException = aggEx.InnerExceptions.First();
                    }

                    // Every failure is reported through ConnectionCalculationException and
                    // returned as Failure, so callers that ignore the event see only the result.
                    OnConnectionCalculationException(connection, exx);
                    return CalculationRunResult.Failure;
                }
            }

            if (!scriptErrorsFound)
            {
                return CalculationRunResult.Success;
            }

            return CalculationRunResult.SuccessButScriptFound;
        }

        private void RunCalculationsForConnection(Connection connection, SessionCalculationCollection scripts, out ISessionCalculation failedScript, out string errorMessage, out bool scriptErrorsFound)
        {
            failedScript = null;
            errorMessage = null;
            scriptErrorsFound = false;

            // Settings are registered before any member, set, script or measure, so every
            // calculation is created under the settings of its own collection.
            RegisterCalcSettings(connection, scripts.Settings);

            var exceptions = new List<Exception>();

            // Every script is attempted even after one fails. Only the first failure is recorded
            // in the out values, and all failures are thrown together at the end.
            for (var i = 0; i < scripts.Count; i++)
            {
                var script = scripts[i];
                try
                {
                    switch (script.Type)
                    {
                        case SessionCalculationType.Member:
                            var member = (SessionMember)script;
                            RegisterCalcMember(connection, member);
                            break;

                        case SessionCalculationType.Set:
                            var set = (SessionSet)script;
                            RegisterCalcSet(connection, set);
                            break;

                        case SessionCalculationType.Script:
                            var calcScript = (SessionScript)script;
                            RegisterCalcScript(connection, calcScript);
                            break;

                        case SessionCalculationType.DaxMeasure:
                            var calcMeasure = (SessionDaxMeasure)script;
                            RegisterCalcDaxMeasure(connection, calcMeasure);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception ex)
                {
                    // The first error wins. Later failures are logged and collected but do not
                    // overwrite failedScript or errorMessage.
                    if (!scriptErrorsFound)
                    {
                        failedScript = script;
                        errorMessage = ex.Message;
                        scriptErrorsFound = true;
                    }

                    _logger.Error(ex, "Error running calculation of type {type}, {expression}", script.Type, script.Expression);
                    exceptions.Add(ex);
                }
            }

            // Throwing only after the loop means scripts that registered successfully stay
            // registered on the connection even when others failed.
            if (exceptions.Any())
            {
                throw new AggregateException(exceptions);
            }
        }

        public string ParseCalculatedMemberHier(Connection connection, string member)
        {
            // we need to get the new hierarchy bit here
            // its either the last bracketed item (in these cases) if its the first calc, otherwise, we fill the dictionary to check in these cases too
            var lastMatchIndex = member.LastIndexOf("].[");

            // Take the last match character
            var hierString = member.Substring(0, lastMatchIndex + 1);

            return GetAccessor(connection).GetHierProp(connection, hierString, Metadata.HierMetadata.HIERARCHY_UNIQUE_NAME);
        }

        public bool TryParseUniqueNameParts(Connection conn, string uniqueName, out string[] parts, bool unescapeParts = false)
        {
            return Mdx.MdxParser.TryParseUniqueNameParts(uniqueName, out parts, unescapeParts);
        }

        /// <summary>
        /// Fills in a database definition for a relationalconnection with the properties of the tables contained within a connection (if they can be found)
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Db"></param>
        /// <returns></returns>
        public bool TryGetPivotDataDefinition(RelationalConnection Conn, out PivotDefinition.Database Db)
        {
            return GetAccessor(Conn).TryGetPivotDataDefinition(Conn, out Db);
        }

        /// <summary>
        /// Fills in a database definition for a dataconnection with the properties of the tables contained within a connection (if they can be found)
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Db"></param>
        /// <returns></returns>
        public bool TryGetPivotDataDefinition(Connection Conn, out PivotDefinition.Database Db)
        {
            return GetAccessor(Conn).TryGetPivotDataDefinition(Conn, out Db);
        }

        /// <summary>
        /// Registers a database for use for a given session ID
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="SessionID"></param>
        public void RegisterDatabase(PivotDefinition.Database Db, string SessionID)
        {
            // Database registration uses the database's connection type directly, with no licence,
            // resolution or disabled checks.
            GetAccessor(Db.Type).RegisterDatabase(Db, SessionID);
        }

        /// <summary>
        /// Unregisters a database for use for a given session ID
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="SessionID"></param>
        public void UnregisterDatabase(PivotDefinition.Database Db, string SessionID)
        {
            GetAccessor(Db.Type).UnregisterDatabase(Db, SessionID);
        }

        /// <summary>
        /// Unregisters a database for use for a given session ID
        /// </summary>
        /// <param name="Db"></param>
        /// <param name="SessionID"></param>
        public void UnregisterDatabase(ConnectionType type, PivotDefinition.Database Db, string SessionID)
        {
            GetAccessor(type).UnregisterDatabase(Db, SessionID);
        }

        /// <summary>
        /// Checks against the database to find if the relational query returns the appropriate objects for each type of expression
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Db"></param>
        /// <returns></returns>
        public virtual bool TryGetDatabase(Connection Conn, out PivotDefinition.Database Db)
        {
            return GetAccessor(Conn).TryGetDatabase(Conn, out Db);
        }

        /// <summary>
        /// Gets the different types of queries that the connection can support.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns>A list of different QueryTypes the connection can support</returns>
        public Access.QueryTypes GetUsableQueryTypes(Connection Conn)
        {
            return GetAccessor(Conn).GetUsableQueryTypes(Conn);
        }

        /// <summary>
        /// Gets the list of tables for a connection
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="includeHidden">By default hidden tables are not returned.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTables(Connection Conn, bool includeHidden = false)
        {
            return GetAccessor(Conn).GetTables(Conn, includeHidden);
        }

        /// <summary>
        /// Gets the table and its properties from a given connection.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetTable(Connection Conn, string TableName)
        {
            return GetAccessor(Conn).GetTable(Conn, TableName);
        }

        /// <summary>
        /// Gets the table and its properties from a given connection.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public string GetTableProp(Connection Conn, string TableName, string Prop)
        {
            return GetAccessor(Conn).GetTableProp(Conn, TableName, Prop);
        }

        /// Gets the table and its properties from a given connection based on the hierarchy unique name
        public Dictionary<string, string> GetTableColumnForHierarchy(Connection Conn, string HierarchyUniqueName)
        {
            return GetAccessor(Conn).GetTableColumnForHierarchy(Conn, HierarchyUniqueName);
        }

        /// Gets the table and its properties from a given connection based on the level unique name
        public Dictionary<string, string> GetTableHierarchyLevelForLevel(Connection Conn, string LevelUniqueName)
        {
            return GetAccessor(Conn).GetTableHierarchyLevelForLevel(Conn, LevelUniqueName);
        }

        /// Gets the table and its properties from a given connection based on the level unique name
        public Dictionary<string, string> GetTableColumnForAttributeHierarchyLevel(Connection Conn, string LevelUniqueName)
        {
            return GetAccessor(Conn).GetTableColumnForAttributeHierarchyLevel(Conn, LevelUniqueName);
        }

        /// <summary>
        /// Gets the table and its properties from a given connection based on a TabularAggregateMeasure returned from InitTabularAggregateMeasure 
        /// </summary>
        /// <param name="calc">Calculation created from InitTabularAggregateMeasure</param>
        public Dictionary<string, string> GetColumnForTabularAggregateMeasure(Connection Conn, TabularAggregateMeasure calc)
        {
            return GetAccessor(Conn).GetColumnForTabularAggregateMeasure(Conn, calc);
        }

        /// <summary>
        /// Gets a list of a table's columns.
        /// </summary>
        /// <remarks>
        /// Reminder: A column has had its aliases rendered out by TOP k rows.
        /// Relational table columns cannot be relied upon to see if the
        /// column can be converted into a dimension, or its values read out.
        /// </remarks>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="includeHidden">By default hidden table columns are not returned.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableColumns(Connection Conn, string TableName, bool includeHidden = false)
        {
            return GetAccessor(Conn).GetTableColumns(Conn, TableName, includeHidden);
        }

        /// <summary>
        /// Gets the list of measures for a given table
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="includeHidden">By default hidden table measures are not returned.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableMeasures(Connection Conn, string TableName, bool includeHidden = false)
        {
            return GetAccessor(Conn).GetTableMeasures(Conn, TableName, includeHidden);
        }

        /// <summary>
        /// Gets the list of KPIs for a given table
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="includeHidden">By default hidden table KPIs are not returned.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableKpis(Connection Conn, string TableName, bool includeHidden = false)
        {
            return GetAccessor(Conn).GetTableKpis(Conn, TableName, includeHidden);
        }

        /// <summary>
        /// Gets the list of parts for a given kpi in the table
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        public List<Dictionary<string, string>> GetTableKpiParts(Connection Conn, string TableName, string ColumnName)
        {
            return GetAccessor(Conn).GetTableKpiParts(Conn, TableName, ColumnName);
        }

        /// <summary>
        /// Gets the list of metrics for a given table
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="includeHidden">By default hidden table metrics are not returned.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableMetrics(Connection Conn, string TableName, bool includeHidden = false)
        {
            return GetAccessor(Conn).GetTableMetrics(Conn, TableName, includeHidden);
        }

        /// <summary>
        /// Gets the table's column and its properties from a given connection.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        public Dictionary<string, string> GetTableColumn(Connection Conn, string TableName, string ColumnName)
        {
            return GetAccessor(Conn).GetTableColumn(Conn, TableName, ColumnName);
        }

        /// <summary>
        /// Gets the table's column and its properties from a given connection using the "MEASUREGROUP_MEASURES" unique name.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        public Dictionary<string, string> GetTableColumn(Connection Conn, string TableAndColumnName)
        {
            return GetAccessor(Conn).GetTableColumn(Conn, TableAndColumnName);
        }

        /// <summary>
        /// Gets the table's column and its properties from a given connection.  Null if the connection doesn't support this request or the property isn't found.
        /// </summary>
        /// <param name="Conn"></param>
        public string GetTableColumnProp(Connection Conn, string TableName, string ColumnName, string Prop)
        {
            return GetAccessor(Conn).GetTableColumnProp(Conn, TableName, ColumnName, Prop);
        }

        /// <summary>
        /// Gets the table's column and its properties from a given connection using the "MEASUREGROUP_MEASURES" unique name.  Null if the connection doesn't support this request or the property isn't found.
        /// </summary>
        /// <param name="Conn"></param>
        public string GetTableColumnProp(Connection Conn, string TableAndColumnName, string Prop)
        {
            return GetAccessor(Conn).GetTableColumnProp(Conn, TableAndColumnName, Prop);
        }

        /// <summary>
        /// Gets what XLC considers to be the table's "date/time" column and its properties from a given connection, if applicable. Null if the connection or table doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetDateColumn(Connection Conn)
        {
            return GetAccessor(Conn).GetDateColumn(Conn);
        }

        /// <summary>
        /// If there is only one column in the query with a specific COLUMN_NAME, returns that as an out variable. Else, return false to indicate that no unique match was found.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="colName"></param>
        /// <param name="colMeta"></param>
        /// <returns></returns>
        public bool TryGetOnlyColumnCalled(Connection conn, string colName, out Dictionary<string, string> colMeta)
        {
            return GetAccessor(conn).TryGetOnlyColumnCalled(conn, colName, out colMeta);
        }

        /// <summary>
        /// If there is only one table measure in the query with a specific MEASURE_NAME, returns that as an out variable. Else, return false to indicate
        /// that no unique match was found
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="colName"></param>
        /// <param name="colMeta"></param>
        /// <returns></returns>
        public bool TryGetOnlyTableMeasureCalled(Connection conn, string colName, out Dictionary<string, string> colMeta)
        {
            return GetAccessor(conn).TryGetOnlyTableMeasureCalled(conn, colName, out colMeta);
        }

        /// <summary>
        /// Gets a list of hierarchies for a given connection, optionally from a table
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableHierarchies(Connection Conn)
        {
            return GetAccessor(Conn).GetTableHierarchies(Conn);
        }

        /// <summary>
        /// Gets a list of hierarchies for a given connection, optionally from a table
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableHierarchies(Connection Conn, string TableName)
        {
            return GetAccessor(Conn).GetTableHierarchies(Conn, TableName);
        }

        /// <summary>
        /// Gets the hierarchy and its properties from a given connection.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetTableHierarchy(Connection Conn, string TableName, string Hierarchy)
        {
            return GetAccessor(Conn).GetTableHierarchy(Conn, TableName, Hierarchy);
        }

        /// <summary>
        /// Gets the hierarchy and its properties from a given connection.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public string GetTableHierarchyProp(Connection Conn, string TableName, string Hierarchy, string Prop)
        {
            return GetAccessor(Conn).GetTableHierarchyProp(Conn, TableName, Hierarchy, Prop);
        }

        /// <summary>
        /// Gets a list of hierarchy levels for a given connection, optionally from a table
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableHierarchyLevels(Connection Conn)
        {
            return GetAccessor(Conn).GetTableHierarchyLevels(Conn);
        }

        /// <summary>
        /// Gets a list of hierarchy levels for a given connection, optionally from a table
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTableHierarchyLevels(Connection Conn, string TableName, string Hierarchy)
        {
            return GetAccessor(Conn).GetTableHierarchyLevels(Conn, TableName, Hierarchy);
        }

        /// <summary>
        /// Gets the hierarchy level and its properties from a given connection.  Null if the connection doesn't support this request.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetTableHierarchyLevel(Connection Conn, string TableName, string Hierarchy, string LevelName)
        {
            return GetAccessor(Conn).GetTableHierarchyLevel(Conn, TableName, Hierarchy, LevelName);
        }

        /// <summary>
        /// Gets the hierarchy level's property from a given connection.  Null if the connection doesn't support this request or the property isn't found.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public string GetTableHierarchyLevelProp(Connection Conn, string TableName, string Hierarchy, string LevelName, string Prop)
        {
            return GetAccessor(Conn).GetTableHierarchyLevelProp(Conn, TableName, Hierarchy, LevelName, Prop);
        }

        /// <summary>
        /// Gets a list of relationships for a given connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetRelationships(Connection Conn)
        {
            return GetAccessor(Conn).GetRelationships(Conn);
        }

        /// <summary>
        /// Finds the tables which are related to those given in <paramref name="Tables"/>, it uses the direction to determine whether it starts at the <i>Tables</i> end (direction=<see cref="RelationshipCardinality.NToOne"/>) or the <i>LinkedTables</i> end (direction=<see cref="RelationshipCardinality.OneToN"/>) of any defined table relationships.  If direction is <see cref="RelationshipCardinality.BiDirectional"/>, then both directions are checked.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Tables"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetRelatedTables(Connection Conn, string[] Tables, Properties.Relationship.RelationshipCardinality direction = Properties.Relationship.RelationshipCardinality.All)
        {
            return GetAccessor(Conn).GetRelatedTables(Conn, Tables, direction);
        }

        /// <summary>
        /// Gets the number of rows in the table, null if table unknown.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public int GetTableRowCount(Connection Conn, string Table)
        {
            return GetAccessor(Conn).GetTableRowCount(Conn, Table);
        }

        /// <summary>
        /// Gets the number of rows per column in the table, 0 if column unknown, but no errors will be thrown.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Table"></param>
        /// <returns></returns>
        public Dictionary<string, int> GetColumnMemberCounts(Connection Conn, string Table)
        {
            return GetAccessor(Conn).GetColumnMemberCounts(Conn, Table);
        }

        /// <summary>
        /// Gets the entries in a table as a one-dimensional array of objects, the results are queried on the passed in column.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="ColumnName"></param>
        /// <returns></returns>
        public List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName)
        {
            // Start 0 and Count -1 are passed for the overloads without paging. Their meaning
            // comes from the accessor.
            return GetColumnMembers(Conn, TableName, ColumnName, null, 0, -1);
        }

        /// <summary>
        /// Gets the entries in a table as a one-dimensional array of objects, the results are queried on the passed in column.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="ColumnName"></param>
        /// <param name="Count"></param>
        /// <returns></returns>
        public List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, int Start, int Count)
        {
            return GetColumnMembers(Conn, TableName, ColumnName, null, Start, Count);
        }

        /// <summary>
        /// Gets the entries in a table as a one-dimensional array of objects, the results are queried on the passed in column.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="ColumnName"></param>
        /// <returns></returns>
        public List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<string, object> Restrictions)
        {
            return GetColumnMembers(Conn, TableName, ColumnName, Restrictions, 0, -1);
        }

        /// <summary>
        /// Gets the entries in a table as a one-dimensional array of objects, the results are queried on the passed in column.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="ColumnName"></param>
        /// <param name="Count"></param>
        /// <returns></returns>
        public List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<string, object> Restrictions, int Start, int Count)
        {
            return GetAccessor(Conn).GetColumnMembers(Conn, TableName, ColumnName, Restrictions, Start, Count);
        }

        public bool IsFactTable(Connection Conn, string TableName)
        {
            return GetAccessor(Conn).IsFactTable(Conn, TableName);
        }

        public List<Dictionary<string, string>> GetFactTables(Connection Conn)
        {
            return GetAccessor(Conn).GetFactTables(Conn);
        }

        public List<Dictionary<string, string>> GetRelatedFactTables(Connection Conn, string TableName)
        {
            return GetAccessor(Conn).GetRelatedFactTables(Conn, TableName);
        }

        /// <summary>
        /// Searches the table columns and hierarchies for members that partially match a search string.
        /// </summary>
        /// <param name="Conn">Connection where search will be performed.</param>
        /// <param name="TableName">Source where search will be limited.</param>
        /// <param name="Value">Search string for matching columns.</param>
        /// <param name="SearchType">What type of string-matching to use.</param>
        /// <param name="IgnoreCase">If the text search is case-sensitive.</param>
        /// <returns>Matching columns and their original members.</returns>
        public IEnumerable<KeyValuePair<string, IEnumerable<object>>>
        SearchTableMembers(Connection Conn, string TableName, string Value,
                           SearchStringTypes SearchType, bool IgnoreCase)
        {
            return GetAccessor(Conn).SearchTableMembers(Conn, TableName, Value, SearchType, IgnoreCase);
        }

        /// <summary>
        /// Searches the table columns and hierarchies for members that partially match a search string.
        /// </summary>
        /// <param name="Conn">Connection where search will be performed.</param>
        /// <param name="TableName">Source where search will be limited.</param>
        /// <param name="Value">Search string for matching columns.</param>
        /// <param name="SearchType">What type of string-matching to use.</param>
        /// <param name="IgnoreCase">If the text search is case-sensitive.</param>
        /// <param name="Count">Maximum number of distinct members to be returned.</param>
        /// <returns>Matching columns and their original members.</returns>
        public IEnumerable<KeyValuePair<string, IEnumerable<object>>>
        SearchTableMembers(Connection Conn, string TableName, string Value,
                           SearchStringTypes SearchType, bool IgnoreCase, int Count)
        {
            return GetAccessor(Conn).SearchTableMembers(Conn, TableName, Value, SearchType, IgnoreCase, Count);
        }

        /// <summary>
        /// Searches the table columns and hierarchies for members that partially match a search string.
        /// </summary>
        /// <param name="Conn">Connection where search will be performed.</param>
        /// <param name="TableName">Source where search will be limited.</param>
        /// <param name="HierarchyName">The hierarchy that members must come from.</param>
        /// <param name="Value">Search string for matching columns.</param>
        /// <param name="SearchType">What type of string-matching to use.</param>
        /// <param name="IgnoreCase">If the text search is case-sensitive.</param>
        /// <returns>Matching columns and their original members.</returns>
        public IEnumerable<KeyValuePair<string, IEnumerable<object>>>
        SearchHierarchyMembers(Connection Conn, string TableName, string HierarchyName, string Value,
                               SearchStringTypes SearchType, bool IgnoreCase)
        {
            return GetAccessor(Conn).SearchHierarchyMembers(Conn, TableName, HierarchyName, Value,
                                                            SearchType, IgnoreCase);
        }

        /// <summary>
        /// Searches the table columns and hierarchies for members that partially match a search
        /// string.
        /// </summary>
        /// <param name="Conn">Connection where search will be performed.</param>
        /// <param name="TableName">Source where search will be limited.</param>
        /// <param name="HierarchyName">The hierarchy that members must come from.</param>
        /// <param name="Value">Search string for matching columns.</param>
        /// <param name="SearchType">What type of string-matching to use.</param>
        /// <param name="IgnoreCase">If the text search is case-sensitive.</param>
        /// <param name="Count">Maximum number of distinct members to be returned.</param>
        /// <returns>Matching columns and their original members.</returns>
        public IEnumerable<KeyValuePair<string, IEnumerable<object>>>
        SearchHierarchyMembers(Connection Conn, string TableName, string HierarchyName, string Value,
                               SearchStringTypes SearchType, bool IgnoreCase, int Count)
        {
            return GetAccessor(Conn).SearchHierarchyMembers(Conn, TableName, HierarchyName, Value, SearchType,
                                                            IgnoreCase, Count);
        }

        /// <summary>
        /// Searches the given table column's members for distinct values that partially match a
        /// search string.
        /// </summary>
        /// <param name="Conn">Connection where search will be performed.</param>
        /// <param name="TableName">Source where search will be limited.</param>
        /// <param name="ColumnName">Column to search from.</param>
        /// <param name="Value">Search string for matching columns.</param>
        /// <param name="SearchType">What type of string-matching to use.</param>
        /// <param name="IgnoreCase">If the text search is case-sensitive.</param>
        /// <returns>Matching columns and their original members.</returns>
        public IEnumerable<object>
        SearchColumnMembers(Connection Conn, string TableName, string ColumnName, string Value,
                        SearchStringTypes SearchType, bool IgnoreCase)
        {
            return GetAccessor(Conn).SearchColumnMembers(Conn, TableName, ColumnName, Value, SearchType, IgnoreCase);
        }

        /// <summary>
        /// Searches the given table column's members for distinct values that partially match a
        /// search string.
        /// </summary>
        /// <param name="Conn">Connection where search will be performed.</param>
        /// <param name="TableName">Source where search will be limited.</param>
        /// <param name="ColumnName">Column to search from.</param>
        /// <param name="Value">Search string for matching columns.</param>
        /// <param name="SearchType">What type of string-matching to use.</param>
        /// <param name="IgnoreCase">If the text search is case-sensitive.</param>
        /// <param name="Count">Maximum number of distinct members to be returned.</param>
        /// <returns>Matching columns and their original members.</returns>
        public IEnumerable<object>
        SearchColumnMembers(Connection Conn, string TableName, string ColumnName, string Value,
                        SearchStringTypes SearchType, bool IgnoreCase, int Count)
        {
            return GetAccessor(Conn).SearchColumnMembers(Conn, TableName, ColumnName, Value, SearchType, IgnoreCase, Count);
        }
        /// <summary>
        /// Attempts to rebuild the metadata for the
        /// <see cref="TabularReport"/>.
        /// </summary>
        /// <param name="Report">The tabular report for which we must rebuild the metadata.</param>
        public void RebuildReport(TabularReport Report)
        {
            GetAccessor(Report.Connection).RebuildReport(Report);
        }

        /// <summary>
        /// Rebuilds a column for a report - this is supposed to fire when we detect that the cube has been swapped
        /// </summary>
        /// <param name="Conn">Reserving it for future use; default to Report.Connection</param>
        /// <param name="Column">The set to rebuild</param>
        public void RebuildColumn(Connection Conn, Column Column)
        {
            GetAccessor(Conn).RebuildColumn(Conn, Column);
        }

        /// <summary>
        /// Initializes a table hierarchy column for a given unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="Hierarchy"></param>
        /// <returns></returns>
        public HierarchyColumn InitTableHierarchyColumn(Connection Conn, string TableName, string Hierarchy)
        {
            return GetAccessor(Conn).InitTableHierarchyColumn(Conn, TableName, Hierarchy);
        }

        /// <summary>
        /// Initializes a table hierarchy column with the drilled-through level  for a given unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="Hierarchy"></param>
        /// <returns></returns>
        public HierarchyColumn.HierarchyLevel InitTableHierarchyColumnDrilledLevel(Connection Conn, string TableName, string Hierarchy, string Level)
        {
            return GetAccessor(Conn).InitTableHierarchyColumnDrilledLevel(Conn, TableName, Hierarchy, Level);
        }

        /// <summary>
        /// Initializes a table level column for a given unique name
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="Hierarchy"></param>
        /// <param name="LevelName"></param>
        /// <returns></returns>
        public LevelColumn InitTableLevelColumn(Connection Conn, string TableName, string Hierarchy, string LevelName)
        {
            return GetAccessor(Conn).InitTableLevelColumn(Conn, TableName, Hierarchy, LevelName);
        }

        /// <summary>
        /// Initializes a table column
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="ColumnName"></param>
        /// <returns></returns>
        public Column InitTableColumn(Connection Conn, string TableName, string ColumnName)
        {
            return GetAccessor(Conn).InitTableColumn(Conn, TableName, ColumnName);
        }

        public Column InitTableColumn(Connection Conn, string TableAndColumnName)
        {
            return GetAccessor(Conn).InitTableColumn(Conn, TableAndColumnName);
        }

        /// <summary>
        /// Initializes a table column
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="TableName"></param>
        /// <param name="ColumnName"></param>
        /// <returns></returns>
        public KpiPart InitTableKpiPart(Connection Conn, string TableName, string ColumnName, ReportDefinition.KpiParts Part)
        {
            return GetAccessor(Conn).InitTableKpiPart(Conn, TableName, ColumnName, Part);
        }

        public KpiPart InitTableKpiPart(Connection Conn, string TableName, string ColumnName)
        {
            return GetAccessor(Conn).InitTableKpiPart(Conn, TableName, ColumnName);
        }
        #endregion Sessions-wide or miscellaneous calls

        #region IRelationalDataAccessor Methods

        /// <summary>
        /// Aliased relational types do not appear here, so bulk relational operations skip them.
        /// Their target is reached through Accessors.
        /// </summary>
        private IEnumerable<IRelationalAccessor> RelationalAccessors => _relationalAccessors.Created;

        /// <summary>
        /// The cast runs each time the property is read, so a null factory result shows up here
        /// when it is used and not at registration.
        /// </summary>
        private IExternalAccessor ExternalITableQueryAccessor => (IExternalAccessor)GetAccessor(RelationalConnectionType.TalmeVioLinkedTable);
        #region IRelationalDataAccessor Methods

        /// <summary>
        /// Find the relevant accessor for Conn.
        /// </summary>
        /// <seealso cref="GetAccessor(ConnectionType)"/>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public IRelationalAccessor GetAccessor(RelationalConnection Conn)
        {
            // Relational connections have no server-state check, unlike Connection.
            if (Conn.Disabled)
            {
                throw new ConnectionException("The connection is disabled", ConnectionException.Reasons.Disabled);
            }

            ResolveConnection(Conn);

            // The licence check uses the relational type itself. An alias is not also checked
            // against UnlicensedConnectionTypes.
            if (UnlicensedRelationalConnectionTypes.Contains(Conn.Type))
            {
                ThrowNotLicensedException(Conn.Type);
            }

            return GetAccessor(Conn.Type);
        }

        /// <summary>
        /// The relational accessor registered for <paramref name="type"/> (throws when none is).
        /// </summary>
        // Applies any registered relational alias before lookup.
        private IRelationalAccessor GetAccessor(RelationalConnectionType type)
        {
            // An alias is resolved first and returns the target's multidimensional accessor, which
            // must also implement IRelationalAccessor. Otherwise this throws
            // InvalidOperationException.
            if (_relationalAliases.TryGetValue(type, out var target))
            {
                return GetRegisteredAccessor(target) as IRelationalAccessor
                       ?? throw new InvalidOperationException($"Relational connection type '{type}' is aliased to '{target}', whose accessor does not implement {nameof(IRelationalAccessor)}.");
            }

            if (_relationalAccessors.TryGet(type, out var registered))
            {
                return registered;
            }

            // An unknown relational type throws NotImplementedException, while an unknown
            // multidimensional type throws ArgumentException.
            throw new NotImplementedException(NotRegisteredMessage("relational connection type", type));
        }

        private bool IsAccessorCreated(RelationalConnectionType type)
        {
            if (_relationalAliases.TryGetValue(type, out var target))
            {
                // An alias counts as created as soon as its target is registered, even if the
                // target accessor has not been built yet. Settings access may then build it.
                return _accessors.IsRegistered(target);
            }

            return _relationalAccessors.IsCreated(type);
        }

        private IRelationalAccessor GetAccessor(ITableQuery Query)
        {
            // Priority is the relational connection, then the multidimensional connection, then
            // the query kind. A query with both connections uses the relational one.
            if (Query.RelationalConnection != null)
            {
                return GetAccessor(Query.RelationalConnection);
            }
            else if (Query.Connection != null)
            {
                // The cast throws InvalidCastException when the multidimensional accessor is not
                // also relational.
                return (IRelationalAccessor)GetAccessor(Query.Connection);
            }
            else if (Query is JoinedQuery)
            {
                return GetAccessor(RelationalConnectionType.JoinedTable);
            }
            else if (Query is RowsetQuery)
            {
                // Rowset queries get a new accessor every call. It is not initialised, cached or
                // closed by the engine.
                return new RowsetDataAccessor(CurrentCulture);
            }
            // Any other query falls to the external accessor. This throws if the linked-table
            // accessor resolved to null or is not an IExternalAccessor.
            return ExternalITableQueryAccessor;
        }
        #endregion IRelationalDataAccessor Methods

        #region IRelationalDataAccessor properties instead of method calls as old IDataAccessor methods

        public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            return GetAccessor(Conn).GetProviderSupportsProp(Conn, Prop);
        }

        public string GetConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            return GetAccessor(Conn).GetConnectionString(Conn, withCredentials);
        }

        /// <summary>
        /// Get the connection string for the appropriate OleDb or Odbc connection.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public string GetOleDbOrOdbcConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            return GetAccessor(Conn).GetOleDbOrOdbcConnectionString(Conn, withCredentials);
        }

        /// <summary>
        /// Get the ADO.Net managed provider type name for the relational connection - or null if not a managed provider.
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public string GetManagedProviderType(RelationalConnection Conn)
        {
            return GetAccessor(Conn).GetManagedProviderType(Conn);
        }

        /// <summary>
        /// Create an unopened DbConnection instance
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public DbConnection GetDbConnection(RelationalConnection Conn)
        {
            return GetAccessor(Conn).GetDbConnection(Conn);
        }

        /// <summary>
        /// Create an opened DbConnection instance
        /// </summary>
        /// <param name="Conn"></param>
        /// <returns></returns>
        public DbConnection GetOpenDbConnection(RelationalConnection Conn)
        {
            return GetAccessor(Conn).GetOpenDbConnection(Conn);
        }

        public QueryTypes GetUsableQueryTypes(RelationalConnection Conn)
        {
            return GetAccessor(Conn).GetUsableQueryTypes(Conn);
        }

        public List<Dictionary<string, string>> GetDatabases(RelationalConnection Conn)
        {
            return GetAccessor(Conn).GetDatabases(Conn);
        }

        /// <summary>
        /// The BigQuery accessor.
        /// </summary>
        private IBigQueryAccessor BigQueryAccessor => (IBigQueryAccessor)GetAccessor(RelationalConnectionType.GoogleBigQuery);

        /// <summary>
        /// Gets projects for a BigQuery connection.
        /// </summary>
        /// <param name="Conn">BigQuery relational connection</param>
        /// <returns>List of project metadata dictionaries</returns>
        public List<Dictionary<string, string>> GetProjects(RelationalConnection Conn)
        {
            // BigQuery calls always go to the accessor registered for BigQueryBQ, whatever the
            // connection's own type. No licence or resolution checks run.
            return BigQueryAccessor.GetProjects(Conn);
        }

        /// <summary>
        /// Gets datasets for a BigQuery connection.
        /// </summary>
        /// <param name="Conn">BigQuery relational connection</param>
        /// <returns>List of dataset metadata dictionaries</returns>
        public List<Dictionary<string, string>> GetDataSets(RelationalConnection Conn)
        {
            return BigQueryAccessor.GetDatasets(Conn);
        }

        public void RebuildQuery(ITableQuery Query)
        {
            GetAccessor(Query).RebuildQuery(Query);
        }

        public Type GetCalculationDataType(ITableQuery Query, CalculationTypes calcType)
        {
            return GetAccessor(Query).GetCalculationDataType(calcType);
        }

        public virtual RowsetSchema GetColumns(object Query)
        {
            if (Query is ITableQuery tableQuery)
            {
                return GetColumns(tableQuery);
            }
            else
            {
                return ExternalITableQueryAccessor.GetColumns(Query);
            }
        }

        public virtual RowsetSchema GetColumns(ITableQuery Query)
        {
            return GetAccessor(Query).GetColumns(Query);
        }

        public RowsetSchema GetParameters(ITableQuery Query)
        {
            return GetAccessor(Query).GetParameters(Query);
        }

        public string GetCommandText(ITableQuery Query)
        {
            return GetAccessor(Query).GetCommandText(Query);
        }

        public string GetCommandTextWithoutParameters(ITableQuery Query)
        {
            return GetAccessor(Query).GetCommandTextWithoutParameters(Query);
        }

        /// <summary>
        /// Generates <see cref="Report"/> instructions of the appropriate type for this <see cref="RelationalConnection"/>.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instr"></param>
        /// <returns></returns>
        public string GetCommandText(RelationalConnection Conn, CustomInstruction Instr)
        {
            return GetAccessor(Conn).GetCommandText(Conn, Instr);
        }

        /// <summary>
        /// Gets the list of tables for a connection
        /// </summary>
        /// <param name="Query"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetTables(ITableQuery Query)
        {
            return GetAccessor(Query).GetTables(Query);
        }

        public List<Dictionary<string, string>> GetStoredQueries(RelationalConnection Conn)
        {
            return GetAccessor(Conn).GetStoredQueries(Conn);
        }

        public List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource query)
        {
            return GetAccessor(query).GetStoredQueryParameters(query);
        }

        public List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource query)
        {
            return GetAccessor(query).GetStoredQueryPicklists(query);
        }

        public List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
        {
            return GetAccessor(Conn).GetExecutableScripts(Conn);
        }

        public List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
        {
            return GetAccessor(Conn).GetExecutableScriptParameters(Conn, ScriptName);
        }

        public List<Dictionary<string, string>> GetViews(Connection Conn)
        {
            return GetAccessor(Conn).GetViews(Conn);
        }

        public Dictionary<string, string> GetViewProps(Connection Conn, string name)
        {
            // Names are compared with ordinal equality, and the first view with that name wins. A
            // view without VIEW_NAME throws KeyNotFoundException.
            var result = GetAccessor(Conn).GetViews(Conn).FirstOrDefault(v => v[Metadata.ViewMetadata.VIEW_NAME] == name);

            // A missing view throws MetadataException instead of returning null, unlike the table
            // lookups.
            if (result == null)
            {
                throw new Access.MetadataException("Invalid View " + name);
            }

            return result;
        }

        public List<string> GetDefaultMemberTypes(Connection Conn)
        {
            return GetAccessor(Conn).GetDefaultMemberTypes(Conn);
        }

        public string GetDefaultMember(Connection Conn, string Hierarchy, string DefaultMemberType)
        {
            return GetAccessor(Conn).GetDefaultMember(Conn, Hierarchy, DefaultMemberType);
        }

        /// <summary>
        /// Gets a global constant value.
        /// </summary>
        /// <param name="conn">Connection to query.</param>
        /// <param name="variable">Named variable.</param>
        /// <returns>Value of Global value, or null.</returns>
        public string GetGlobalVariableValue(Connection conn, string variable)
        {
            return GetAccessor(conn).GetGlobalVariableValue(conn, variable);
        }

        #endregion IRelationalDataAccessor properties instead of method calls as old IDataAccessor methods

        /// <summary>
        /// Gets the pushdown operations the query claims to support.
        /// </summary>
        /// <param name="Query"></param>
        /// <returns></returns>
        public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery Query)
        {
            return GetAccessor(Query).GetQuerySupportsPushdownOperations(Query);
        }

        /// <summary>
        /// Execute the query reader, device appropriate.
        /// </summary>
        /// <param name="Query"></param>
        /// <param name="Handler"></param>
        public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            GetAccessor(Query).ExecuteQueryReader(Query, Handler);
        }

        /// <summary>
        /// Execute a query using Conn and the query inside CommandText.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="CommandText"></param>
        /// <param name="Handler"></param>
        public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            GetAccessor(Conn).ExecuteQueryReader(Conn, CommandText, Handler);
        }

        public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
        {
            GetAccessor(Query).ExecuteDataReader(Query, action);
        }

        public CustomInstruction CreateInstruction(RelationalConnection Conn, string InstructionText)
        {
            return GetAccessor(Conn).CreateInstruction(InstructionText);
        }

        /// <summary>
        /// Executes a non-query on the appropriate device for Conn and Instruction
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Instruction"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
        {
            return GetAccessor(Conn).ExecuteNonQuery(Conn, Instruction);
        }

        public int ExecuteNonQuery(RelationalConnection Conn, string Sql)
        {
            return GetAccessor(Conn).ExecuteNonQuery(Conn, Sql);
        }
        #endregion IRelationalDataAccessor Methods

        public ConnectionAliasCollection Aliases => _aliases;
        private readonly ConnectionAliasCollection _aliases;

        public void RebuildAliases(RebuildOptions opts)
        {
            RebuildAliases(_aliases.Connections, opts);
        }

        public void RebuildAliases(IEnumerable<Connection> connections, RebuildOptions opts)
        {
            // Each connection is rebuilt on its own. Failures are swallowed, so one bad connection
            // does not stop the others.
            foreach (var conn in connections)
            {
                try
                {
                    RebuildAliases(conn, opts);
                }
                catch { }
            }
        }

        private void RebuildAliases(Connection conn, RebuildOptions opts)
        {
            // Connections without stored aliases are skipped without touching the server.
            if (_aliases.TryGetAliases(conn, out var fileaa))
            {
                var da = GetAccessor(conn);
                foreach (var kvp in fileaa)
                {
                    // Object unique names are rebuilt before level aliases, and level aliases are
                    // expanded from hierarchies before their property unique names are rebuilt.
                    if (opts.RebuildObjects)
                    {
                        RebuildAliasUniqueNames(conn, kvp);
                    }
                    if (opts.RebuildLevels)
                    {
                        if (kvp.Value is SchemaAliasByLevel sabl)
                        {
                            GenerateAliasesForHierarchies(conn, da, sabl);
                            RebuildAliasLevelUniqueNames(conn, da, sabl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before we use an alias, rebuild the unique names against the server.
        /// </summary>
        /// <param name="kvp"></param>
        private void RebuildAliasUniqueNames(Connection conn, KeyValuePair<Guid, SchemaAlias> kvp)
        {
            // Only the members, measures, dimensions and hierarchies schemas are supported. Any
            // other schema key throws.
            var captionProp = SchemaAlias.GetCaptionProperty(kvp.Key);
            Func<Connection, string, Dictionary<string, string>> getProps;
            if (kvp.Key == Access.Schemas.Members)
            {
                getProps = GetMemberProps;
            }
            else if (kvp.Key == Access.Schemas.Measures)
            {
                getProps = GetMeasureProps;
            }
            else if (kvp.Key == Access.Schemas.Dimensions)
            {
                getProps = GetDimProps;
            }
            else if (kvp.Key == Access.Schemas.Hierarchies)
            {
                getProps = GetHierProps;
            }
            else
            {
                throw new NotImplementedException();
            }

            var toRemove = new List<string>();
            var currentAliases = kvp.Value.UserDefinedAliases;
            var originalCaptions = kvp.Value.OriginalCaptions;
            foreach (var item in currentAliases)
            {
                // Only aliases without a recorded original caption are looked up. Those already
                // recorded are kept without a server call.
                if (!originalCaptions.ContainsKey(item.Key))
                {
                    // Get the current Unique Name and no-longer ugly Caption if it's still valid.
                    try
                    {
                        var props = getProps(conn, item.Key);
                        var caption = props[captionProp];
                        // The repeated check guards against the lookup having added the key.
                        if (!originalCaptions.ContainsKey(item.Key))
                        {
                            originalCaptions.Add(item.Key, caption);
                        }
                    }
                    catch
                    {
                        // The member has gone away.  Forget this alias - force unknown aliases.
                        toRemove.Add(item.Key);
                    }
                }
            }

            if (toRemove.Count > 0)
            {
                // Removal waits until enumeration ends, because changing the dictionary during
                // foreach would throw.
                foreach (var item in toRemove)
                {
                    currentAliases.Remove(item);
                    originalCaptions.Remove(item);
                }
            }
        }

        private static void GenerateAliasesForHierarchies(Connection conn, IDataAccessor accessor, SchemaAliasByLevel sabl)
        {
            var toRemove = new List<string>();
            foreach (var kvp in sabl.HierarchyAliasProperties)
            {
                try
                {
                    // Every level of the hierarchy gets the hierarchy's alias property, and
                    // entries already set for a level are overwritten.
                    foreach (var lvl in accessor.GetHierLevels(conn, kvp.Key))
                    {
                        sabl.AliasProperties[lvl[Metadata.LevelMetadata.LEVEL_UNIQUE_NAME]] = kvp.Value;
                    }
                }
                catch
                {
                    // Got some issue with the hierarchy no longer being there?
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove.Count > 0)
            {
                foreach (var s in toRemove)
                {
                    sabl.HierarchyAliasProperties.Remove(s);
                }
            }
        }

        private static void RebuildAliasLevelUniqueNames(Connection conn, IDataAccessor accessor, SchemaAliasByLevel sabl)
        {
            var toRemove = new List<string>();
            var ap = sabl.AliasProperties;
            var an = sabl.AliasPropertiesUniqueNames;
            // Unique names are rebuilt from scratch each time, so entries for levels removed
            // earlier cannot remain.
            an.Clear();
            foreach (var item in ap)
            {
                try
                {
                    // Add throws on a duplicate key, but the map was just cleared and keys come
                    // from a dictionary, so each key is added once.
                    an.Add(item.Key, accessor.GetMemberPropertyUniqueName(conn, item.Key, item.Value));
                }
                catch
                {
                    // If this level has gone away then remove any aliases which point at it.
                    toRemove.Add(item.Key);
                }
            }

            if (toRemove.Count > 0)
            {
                foreach (var item in toRemove)
                {
                    ap.Remove(item);
                    an.Remove(item);
                }
            }
        }

        #region Offline

        public void CreateDatabaseFile(Connection Conn, Cube cube)
        {
            var accessor = GetAccessor(Conn);
            accessor.CreateDatabaseFile(Conn, cube);
        }

        /// <summary>
        /// Opens a connection to a cube file built from a connection of <paramref name="provider"/>: a server type given a
        /// file path becomes the local-cube type (as a workbook's connection to a file does when it is read), and the
        /// connection takes the cube the file holds. The cache flags are those <see cref="Connection.BuildCacheAsync"/>
        /// builds for it through this engine.
        /// </summary>
        public Connection Connect(ConnectionType provider, string path, bool memberCache, bool olapCache, bool cacheData)
        {
            var type = provider.IsAnalysisServicesServer() ? ConnectionType.AnalysisServicesLocalCube : provider;
            var conn = new Connection(type, path, null, null);

            // A cube file holds the one cube it was built with.
            var cube = GetCubes(conn).FirstOrDefault();
            if (cube != null)
            {
                conn.Cube = new StringVariable(cube["CUBE_NAME"]);
            }

            conn.SetCache(this, memberCache, olapCache, cacheData);
            return conn;
        }

        /// <summary>
        /// Clones metadata so it can be serialized out (only shallow clone, just the dictionary).
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> CloneMetadata(List<Dictionary<string, string>> metadata)
        {
            var result = new List<Dictionary<string, string>>(metadata.Count);
            foreach (var dict in metadata)
            {
                // Each dictionary keeps its comparer, so a case-insensitive metadata lookup still
                // behaves the same on the copy. The string values are shared with the original.
                result.Add(new Dictionary<string, string>(dict, dict.Comparer));
            }
            return result;
        }

        #endregion Offline

        public bool ExceptionHasCause(Connection conn, Exception ex, ExceptionCauses cause) =>
            GetAccessor(conn).ExceptionHasCause(conn, ex, cause);

        public static void RegisterCustomXmlReader(string elementPrefix, CustomXmlReader reader)
        {
            // Registering an existing prefix replaces its reader. Null is rejected before the
            // dictionary changes.
            _customXmlReaders[elementPrefix] = reader ?? throw new ArgumentNullException(nameof(reader));
        }

        public static bool TryReadCustomXml(ISerialisableObject sender, XmlReader reader, out object obj)
        {
            // Readers are tried in the dictionary's enumeration order, and that order is not
            // defined. When two prefixes both match an element name, which reader runs first is
            // not fixed.
            foreach (var kvp in _customXmlReaders)
            {
                // A reader whose prefix matches can still decline by returning false, and the
                // search then moves on to the next prefix.
                if (reader.Name.StartsWith(kvp.Key, StringComparison.Ordinal) && kvp.Value(sender, reader, out obj))
                {
                    return true;
                }
            }
            obj = null;
            return false;
        }

        public List<Dictionary<string, string>> GetTagMembers(Connection conn, string hierarchy, string tag) =>
            GetAccessor(conn).GetTagMembers(conn, hierarchy, tag);

        /// <summary>
        /// Gets a non-server request object from the provider, signature is provider dependent
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Parameters"></param>
        /// <returns></returns>
        public object GetObject(Connection Conn, params object[] Parameters)
        {
            return GetAccessor(Conn).GetObject(Conn, Parameters);
        }

        /// <summary>
        /// For a given set of property values and an optional caption, find the first unique name in a hierarchy that they all intersect.
        /// If no caption, retrieves the default caption.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Hierarchy"></param>
        /// <param name="PropValues"></param>
        /// <param name="PropCaption"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetUniqueNamesForPropertyValues(Connection Conn, string Hierarchy, IEnumerable<string> PropValues, string PropCaption = null)
        {
            return GetAccessor(Conn).GetUniqueNamesForPropertyValues(Conn, Hierarchy, PropValues, PropCaption);
        }

        public string RefreshToken(IConnection conn)
        {
            if (conn is Connection xlcConn)
            {
                return GetAccessor(xlcConn).RefreshToken(xlcConn);
            }
            return null;
        }

        public DatabaseStatus GetDatabaseStatus(IConnection conn)
        {
            if (conn is Connection xlcConn)
            {
                return GetAccessor(xlcConn).GetDatabaseStatus(xlcConn);
            }
            // Only Connection instances are queried. Any other connection is reported as
            // available.
            return new DatabaseStatus() { IsAvailable = true };
        }

        public void StartDataSource(IConnection conn)
        {
            if (conn is Connection xlcConn)
            {
                GetAccessor(xlcConn).StartDataSource(xlcConn);
            }
        }

        #region IInfrastructureDataAccessor

        private ICubeDefinitionChangeDataAccessor GetCubeDefChangesAccessor(Connection Conn)
        {
            // Only accessors that implement cube-definition changes support these calls. Others
            // throw InvalidOperationException with the connection type.
            if (!(GetAccessor(Conn) is ICubeDefinitionChangeDataAccessor ida))
            {
                throw new InvalidOperationException("Type " + Conn.Type.ToString() + " cannot update cube defintions.");
            }
            return ida;
        }

        public void CreateCube(Connection Conn, PivotDefinition.Cube Cube)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.CreateCube(Conn, Cube);
        }

        public void DeleteCube(Connection Conn, bool deleteDimensions)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.DeleteCube(Conn, deleteDimensions);
        }

        public PivotDefinition.CreateMemberParameters GetCreateMemberParameters(Connection Conn, string LevelUniqueName)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            return accessor.GetCreateMemberParameters(Conn, LevelUniqueName);
        }

        public void CreateMember(Connection Conn, PivotDefinition.Member Member, string RelativeTo, bool InsertBefore)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.CreateMember(Conn, Member, RelativeTo, InsertBefore);
        }

        [Obsolete]
        public void CreateMember(Connection Conn, PivotDefinition.Member Member, string Parent, string Before)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.CreateMember(Conn, Member, Parent, Before);
        }

        public void MoveMember(Connection Conn, string uniqueName, string RelativeTo, bool InsertBefore, bool KeepDuplicate)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.MoveMember(Conn, uniqueName, RelativeTo, InsertBefore, KeepDuplicate);
        }

        [Obsolete]
        public void MoveMember(Connection Conn, string uniqueName, string Parent, string Before, bool KeepDuplicate)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.MoveMember(Conn, uniqueName, Parent, Before, KeepDuplicate);
        }

        public void DeleteMember(Connection Conn, string Member)
        {
            var accessor = GetCubeDefChangesAccessor(Conn);
            accessor.DeleteMember(Conn, Member);
        }
        #endregion

        #region IRawDataEngine methods

        /// <summary>
        /// These casts throw InvalidCastException when the accessor for the connection does not
        /// expose raw access.
        /// </summary>
        string IRawDataEngine.GetServerVersionString(Connection Conn) => ((IRawDataAccessor)GetAccessor(Conn)).GetServerVersionString(Conn);

        List<Dictionary<string, string>> IRawDataEngine.RetrieveOlapRowset(Connection Conn, Guid Schema, object[] Restrictions) => ((IRawDataAccessor)GetAccessor(Conn)).RetrieveOlapRowset(Conn, Schema, Restrictions);

        List<Dictionary<string, string>> IRawDataEngine.RetrieveOlapRowset(Connection Conn, string Schema, Tuple<string, object>[] Restrictions) => ((IRawDataAccessor)GetAccessor(Conn)).RetrieveOlapRowset(Conn, Schema, Restrictions);

        Dictionary<string, string> IRawDataEngine.RetrieveOlapRow(Connection Conn, Guid Schema, object[] Restrictions) => ((IRawDataAccessor)GetAccessor(Conn)).RetrieveOlapRow(Conn, Schema, Restrictions);

        Stream IRawDataEngine.ExecuteQueryReader(Connection Conn, string Mdx) => ((IRawDataAccessor)GetAccessor(Conn)).ExecuteQueryReader(Conn, Mdx);

        Stream IRawDataEngine.ExecuteQueryRowsetReader(Connection Conn, string Mdx) => ((IRawDataAccessor)GetAccessor(Conn)).ExecuteQueryRowsetReader(Conn, Mdx);

        object IRawDataEngine.ExecuteNonQuery(Connection Conn, string Mdx) => ((IRawDataAccessor)GetAccessor(Conn)).ExecuteNonQuery(Conn, Mdx);
        #endregion

        #region TableDataEntry implementation

        /// <summary>
        /// Executes a batch of updates, deletes and/or inserts against relational data source tables.
        /// </summary>
        /// <param name="query">The query to determine the connection.</param>
        /// <param name="batchUpdates">List of update commands to execute.</param>
        /// <param name="batchDeletes">List of delete commands to execute.</param>
        /// <param name="batchInserts">List of insert commands to execute.</param>
        /// <param name="keyColumns">Columns to identify which rows to update or delete during execution.</param>
        /// <param name="tableName">The table to update.</param>
        /// <returns></returns>
        public bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
        {
            // The connection is chosen from the query by the same priority as other table-query
            // calls.
            return GetAccessor(query).ExecuteRelationalUpdates(query, batchUpdates, batchDeletes, batchInserts, keyColumns, tableName);
        }
        #endregion
    }
}
