/*
 * Provides the shared base for OLAP data accessors. Derived classes supply connections, rowsets
 * and query execution, and this class builds connection strings, normalises unique names, resolves
 * dimension and hierarchy names through metadata lookups, pools connection objects and replays
 * session calculations. Process-wide static state comes first: OpenID Connect configuration
 * managers keyed by URL, a provider-support table indexed by server type, pooled connection
 * objects keyed by session key, and configuration flags. The static constructor loads those flags
 * from an XML file beside the assembly before any instance exists. Each instance keeps its own
 * session dictionary keyed by GetConnectionSessionKey, plus the captured Windows identity, culture
 * and language ID. Initialise is documented to be called before anything is loaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Mdx;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// Base data accessor
    /// </summary>
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IDisposable, IRelationalAccessor
    {
        /// <summary>
        /// One configuration manager per discovery URL, shared by every accessor instance and
        /// matched with ordinal case-insensitive comparison, so each URL gets a single
        /// ConfigurationManager, which caches the retrieved document itself.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> _OidcConfigManagerss = new ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Indexed by the ServerTypes value cast to int; after the static constructor's fallback
        /// loop every slot holds a non-null entry.
        /// </summary>
        private static ProviderSupport[] ProviderSupport;

        /// <summary>
        /// Pools of provider connection objects shared by all accessor instances, keyed by the
        /// composed session key and compared without case under the current culture.
        /// </summary>
        protected static ConcurrentDictionary<string, ObjectPool<object>> _connectioncache = new ConcurrentDictionary<string, ObjectPool<object>>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Computed on first read of ConfigFilePath and reused after that.
        /// </summary>
        private static string m_ConfigFilePath;


        /// <summary>
        /// Server error codes that derived classes can compare with the code obtained through
        /// TryGetExceptionErrorCodeImpl; they are matched as plain integers.
        /// </summary>
        protected const int SessionInvalidDueToStructuralChangesErrorCode               = -1056309094;
        protected const int OperationCancelledByLockingConflictsErrorCode               = -1055129591;
        protected const int ProactiveCachingCancelledErrorCode                          = -1055129593;
        protected const int SessionCancelledByAnotherTransactionErrorCode               = -1055129592;
        protected const int SessionStatementsNotAllowedErrorCode                        = -1056308799;
        protected const int DataLakeSessionStatementsNotAllowedErrorCode                = -1056308729;
        protected const int ConnectionInvalidSessionErrorCode                           = -1056178166;
        protected const int ParserSyntaxError                                           = -1056047057;
        protected const int CubeDoesNotExistOrNotProcessed                              = -1056309244;
        protected const int WritebackWeightedToNullOrZero                               = -1054212081;

        protected const int ConnectionUnauthorizedErrorCode                             =  1996553985;
        protected const int ConnectionSockedResetErrorCode                              =  1996553986;
        protected const int UnexpectedExceptionErrorCode                                = -1056964586;
        /// <summary>
        /// Declared protected internal so other code in the assembly can also test for a
        /// user-cancelled operation.
        /// </summary>
        protected internal const int UserCancelledExceptionErrorCode                    = -1055129590;

        /// <summary>
        /// Its XL3 prefix means GetAdomdConnectionString never copies this property into a provider
        /// connection string.
        /// </summary>
        private const string RetrySignInIfUnauthorizedProp                              = "XL3_RetrySignInIfUnauthorized";

        private MdxGenerator _currentMdxGenerator;

        /// <summary>
        /// Static and false unless a logvalidatecaption attribute in the settings file sets it;
        /// LoadDefaults does not touch it.
        /// </summary>
        private static bool ShouldLogValidateCaption = false;

        private bool disposed;

        // Index of the unique-name restriction in the MDSCHEMA_DIMENSIONS/HIERARCHIES/LEVELS rowsets.
        protected const int RESTRICTION_POSITION_FOR_DIMENSIONS = 4;
        protected const int RESTRICTION_POSITION_FOR_HIERARCHIES = 5;
        protected const int RESTRICTION_POSITION_FOR_LEVELS = 6;

        /// <summary>The report's dimension type for a rowset DIMENSION_TYPE (MD_DIMTYPE: 1 time, 2 measure, any other standard).</summary>
        protected static DimensionTypes DimensionTypeFromProvider(string dimensionType)
        {
            // If parsing fails (null, empty or non-numeric text), type keeps the value 0 and maps
            // to Standard. For example, "1" gives Date, "2" gives Measures, and "3" or "" gives
            // Standard.
            int.TryParse(dimensionType, NumberStyles.Integer, CultureInfo.InvariantCulture, out int type);
            return type == 1 ? DimensionTypes.Date : type == 2 ? DimensionTypes.Measures : DimensionTypes.Standard;
        }

        /// <summary>
        /// These are System.Version values, where missing components count as -1, so new
        /// Version(11, 0) compares lower than new Version(11, 0, 0, 0).
        /// </summary>
        private static System.Version SqlServer2012 = new System.Version(11, 0);
        private static System.Version SqlServer2012SP1 = new System.Version(11, 0, 3000, 0);
        private static System.Version SqlServer2014 = new System.Version(12, 0, 0, 0);
        private static System.Version SqlServer2016 = new System.Version(13, 0);

        private static PolicyItem Private_Policy = new PolicyItem(-1, PolicyTypes.Compressed);

        private static Guid PerUserCubePropsSchema = new Guid("2176613C-1A21-4DDB-8108-30BE2084DB31");
        private const string PerUserCubeProp_StartupMdx = "startup_mdx";

        /// <summary>
        /// Schema identifiers for table hierarchy, hierarchy level and KPI part rowsets, of the
        /// kind accepted by the Guid overload of RetrieveOlapRowsetImpl. They are internal so other
        /// classes in the assembly can pass them.
        /// </summary>
        internal static Guid TableHierarchiesGuid = new Guid("B7EA16A9-F95C-451A-ACD1-3CAF10FCCFAC");
        internal static Guid TableHierarchyLevelsGuid = new Guid("91FE49D8-DA94-48CE-89A9-251037E8017D");
        internal static Guid TableKpiPartsGuid = new Guid("D9EB05E3-B5F3-4C4B-88BE-7850E35BC233");

        /// <summary>
        /// Provider-specific operations that each concrete accessor must implement. The shared
        /// logic here builds on them: for example, CreateConnectionForPool calls
        /// CreateConnectionObject, and OnConnectionOpened calls ExecuteNonQuery.
        /// </summary>
        protected abstract object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling);
        public abstract string GetServerVersionString(Connection Conn);
        protected abstract List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions);
        protected abstract List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions);
        protected abstract Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions);
        protected abstract bool TryConvertException(Exception originalEx, out Exception newException);
        protected abstract List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName);
        protected abstract List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count);
        protected abstract List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName);
        protected abstract List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count);
        protected abstract List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber);
        protected abstract void InitSession(Connection Conn, string key);
        protected abstract bool IsAdomdException(Exception ex);
        protected abstract bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode);

        /// <summary>
        /// Query execution entry points. The handler overloads push results through callbacks,
        /// while the Stream overloads hand the raw result back to the caller.
        /// </summary>
        public abstract object ExecuteNonQuery(Connection Conn, string Mdx);
        protected abstract void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = default(MdxCommandPropertyCollection));
        public abstract Stream ExecuteQueryReader(Connection Conn, string Mdx);
        public abstract Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx);
        protected abstract void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough);
        protected abstract void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler);
        public abstract void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions);
        protected abstract void DoExecuteWritebackAsync(object args);
        protected abstract void ExecuteDataReader(Connection Conn, string Mdx, Action<System.Data.IDataReader> action);

        /// <summary>
        /// Returns the cached manager for the URL or creates one, then blocks on .Result until the
        /// configuration has been fetched. A retrieval failure therefore arrives wrapped in an
        /// AggregateException on the calling thread.
        /// </summary>
        protected Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration GetOidcConfigfiguration(string url)
        {
            // When several threads make the first call at once, GetOrAdd may run this factory more
            // than once, but only one manager is stored and returned to every caller.
            return _OidcConfigManagerss.GetOrAdd(url, (u) =>
            {
                return new ConfigurationManager<OpenIdConnectConfiguration>(url, new OpenIdConnectConfigurationRetriever());
            }).GetConfigurationAsync().Result;
        }

        /// <summary>
        /// Reads through to the application-wide cache, so all accessor instances see and update
        /// the same server information.
        /// </summary>
        private ConcurrentDictionary<string, ServerInfo> KnownServers
        {
            get { return ApplicationCache.KnownServers; }
        }

        // Controls whether connections should be closed after a single query. Used when running a report serially,
        // and not being in design mode (to save using excess connections).
        public static bool KeepOpen { get; set; }

        // If KeepOpen is false in server mode, then whether to keep the OLAP server session (for batching)
        public static bool KeepSession { get; set; }
        // If true, in the absence of a caption, the dimension/hierarchy/level/member NAME will be used
        public static bool UseIndexNameAsCaption { get; set; }
        // Enables specific members of a dimension level to be defined, else the first member will be used.
        public static bool UseFirstMemberAsDefault { get; set; }
        /// <summary>
        /// LoadDefaults sets this to true only when no settings file exists. If a file exists but
        /// lacks the usenativecom attribute, the flag keeps its CLR default of false. KeepSession
        /// behaves the same way.
        /// </summary>
        public static bool UseNativeComConnections { get; set; }
        // Enables connection pooling by server name (server+port for Oracle connections, server path for Cubes).
        public static bool UseConnectionPooling { get; set; }
        // Enables overriding of the current user identity.
        public static bool EnforceUserIdentity { get; set; }

        /// <summary>
        /// Virtual so a derived accessor can report that it cannot apply EnforceUserIdentity; the
        /// base answers true.
        /// </summary>
        public virtual bool CanEnforceUserIdentity { get { return true; } }
        // Turns HANA encryption on, default turns encryption off.
        public static bool HanaAlwaysEncrypt { get; set; }
        /// <summary>
        /// Set up defaults for configurable settings.
        /// </summary>
        static DataAccessorBase()
        {
            MemberFromCaptionOrKey_CachePolicy = new PolicyItem(-1, PolicyTypes.KeepUntilChanged);

            // The array is indexed by the ServerTypes value cast to int, so its length must exceed
            // the largest such value. Server types with no entry of their own get the generic one.
            ProviderSupport = new ProviderSupport[System.Enum.GetNames(typeof(ServerTypes)).Length];
            ProviderSupport[(int)ServerTypes.AS2000] = new AS2000ProviderSupport();
            ProviderSupport[(int)ServerTypes.AS2005] = new AS2005ProviderSupport();
            ProviderSupport[(int)ServerTypes.AS2008] = new AS2008ProviderSupport();
            ProviderSupport[(int)ServerTypes.IcCube] = new IcCubeProviderSupport();
            ProviderSupport[(int)ServerTypes.Generic] = new GenericProviderSupport();
            ProviderSupport[(int)ServerTypes.SapHana] = new SapHanaProviderSupport();
            ProviderSupport[(int)ServerTypes.PowerOlap] = new PowerOlapProviderSupport();
            ProviderSupport[(int)ServerTypes.Olation] = new OlationProviderSupport();
            ProviderSupport[(int)ServerTypes.PivotTable] = new PivotTableProviderSupport();
            ProviderSupport[(int)ServerTypes.QlikSense] = new QlikSenseProviderSupport();
            ProviderSupport[(int)ServerTypes.AdaptivArtiQ] = new AdaptivArtiQProviderSupport();
            ProviderSupport[(int)ServerTypes.Jedox] = new JedoxProviderSupport();
            ProviderSupport[(int)ServerTypes.ApplicationInsights] = new ApplicationInsightsSupport();
            ProviderSupport[(int)ServerTypes.Essbase] = new EssbaseProviderSupport();
            ProviderSupport[(int)ServerTypes.SapBW] = new SapBWProviderSupport();
            ProviderSupport[(int)ServerTypes.Mondrian] = new MondrianProviderSupport();
            ProviderSupport[(int)ServerTypes.GoogleAnalytics] = new GoogleAnalyticsProviderSupport();
            ProviderSupport[(int)ServerTypes.AS2008WithParameters] = new AS2008WithParametersProviderSupport();
            ProviderSupport[(int)ServerTypes.TM1] = new TM1ProviderSupport();
            ProviderSupport[(int)ServerTypes.Ixnelia] = new IxneliaProviderSupport();
            ProviderSupport[(int)ServerTypes.AtScale] = new AtScaleProviderSupport();
            ProviderSupport[(int)ServerTypes.Lordanor] = new LordanorProviderSupport();
            ProviderSupport[(int)ServerTypes.Dorrilia] = new DorriliaProviderSupport();
            ProviderSupport[(int)ServerTypes.Britevio] = new BritevioProviderSupport();
            ProviderSupport[(int)ServerTypes.InterSystemsIris] = new InterSystemsIrisProviderSupport();
            ProviderSupport[(int)ServerTypes.KylinMondrian] = new KylinMondrianProviderSupport();
            ProviderSupport[(int)ServerTypes.Atoti] = new AtotiProviderSupport();
            ProviderSupport[(int)ServerTypes.EssbaseRest] = new EssbaseRestProviderSupport();
            // Every slot not assigned above gets the same GenericProviderSupport instance, so
            // ProviderSupportsRowsetProperty never finds a null entry for an in-range server type.
            for (int i = 0; i < ProviderSupport.Length; i++)
                ProviderSupport[i] = ProviderSupport[i] ?? ProviderSupport[(int)ServerTypes.Generic];

            // Runs last in the static constructor, which runs once per process before first use of
            // the class, so every flag is set from the file or the defaults before any instance is
            // built.
            LoadSettings();
        }

        protected static bool ProviderSupportsRowsetProperty(ServerTypes ServerType, string Property)
        {
            // A ServerType value outside the array bounds throws IndexOutOfRangeException here
            // instead of falling back to generic support.
            return ProviderSupport[(int)ServerType].SupportsRowsetProperty(Property);

        }

        public virtual object Settings { get; set; }

        internal static string ConfigFilePath
        {
            get
            {
                // There is no locking, so concurrent first readers may each compute the path; they
                // all produce the same string.
                if (m_ConfigFilePath == null)
                {
                    // Get the path to this assembly, and then hook on the configuration file name
                    // Microsoft apparently uses file: as a prefix, which breaks things
                    m_ConfigFilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase) + "\\TalmeVio.Data.AnalysisServices.xml";
                    // CodeBase is a URI, so the directory text can start with a file: prefix. When
                    // the text begins with the six characters "file:\", they are cut off to leave
                    // a plain file-system path.
                    if (m_ConfigFilePath.StartsWith("file:\\"))
                    {
                        m_ConfigFilePath = m_ConfigFilePath.Substring("file:\\".Length);
                    }
                }
                return m_ConfigFilePath;
            }
        }

        /// <summary>
        /// A missing file falls back to LoadDefaults. Otherwise only attributes present in the file
        /// change a flag, and absent ones keep their current values. Convert.ToBoolean accepts only
        /// "True" or "False" in any case, so text such as "1" throws FormatException. Because this
        /// method runs from the static constructor, that failure surfaces as
        /// TypeInitializationException.
        /// </summary>
        protected static void LoadSettings()
        {
            // Allow the config file to override main settings
            string FilePath = ConfigFilePath;
            if (!File.Exists(FilePath))
            {
                LoadDefaults();
                return;
            }

            XmlDocument xml = new XmlDocument();
            // A malformed file throws XmlException here, which propagates in the same way as a bad
            // attribute value.
            xml.Load(FilePath);

            // Both option groups are looked up as direct children of the document's root element.
            XmlNode ConnectionOptions = xml.DocumentElement.SelectSingleNode("connections");
            if (ConnectionOptions != null)
            {
                if (ConnectionOptions.Attributes["keepopen"] != null)
                {
                    KeepOpen = Convert.ToBoolean(ConnectionOptions.Attributes["keepopen"].Value);
                }
                if (ConnectionOptions.Attributes["keepsession"] != null)
                {
                    KeepSession = Convert.ToBoolean(ConnectionOptions.Attributes["keepsession"].Value);
                }
                if (ConnectionOptions.Attributes["usenativecom"] != null)
                {
                    UseNativeComConnections = Convert.ToBoolean(ConnectionOptions.Attributes["usenativecom"].Value);
                }
                if (ConnectionOptions.Attributes["useconnectionpooling"] != null)
                {
                    UseConnectionPooling = Convert.ToBoolean(ConnectionOptions.Attributes["useconnectionpooling"].Value);
                }
                if (ConnectionOptions.Attributes["enforceuseridentity"] != null)
                {
                    EnforceUserIdentity = Convert.ToBoolean(ConnectionOptions.Attributes["enforceuseridentity"].Value);
                }
                if (ConnectionOptions.Attributes["hanaalwaysencrypt"] != null)
                {
                    HanaAlwaysEncrypt = Convert.ToBoolean(ConnectionOptions.Attributes["hanaalwaysencrypt"].Value);
                }
                if (ConnectionOptions.Attributes["logvalidatecaption"] != null)
                {
                    ShouldLogValidateCaption = Convert.ToBoolean(ConnectionOptions.Attributes["logvalidatecaption"].Value);
                }
            }

            // Unlike the connections group, a metadata element, when present, must contain a
            // hierarchies element carrying both attributes, because these three reads have no null
            // checks.
            XmlNode MetadataOptions = xml.DocumentElement.SelectSingleNode("metadata");
            if (MetadataOptions != null)
            {
                XmlNode HierarchyOptions = MetadataOptions.SelectSingleNode("hierarchies");
                UseIndexNameAsCaption = Convert.ToBoolean(HierarchyOptions.Attributes["useindexnameascaption"].Value);
                UseFirstMemberAsDefault = Convert.ToBoolean(HierarchyOptions.Attributes["usefirstmemberasdefault"].Value);
            }
        }

        /// <summary>
        /// Sets only these five flags. UseConnectionPooling, EnforceUserIdentity, HanaAlwaysEncrypt
        /// and ShouldLogValidateCaption keep their CLR default of false.
        /// </summary>
        protected static void LoadDefaults()
        {
            KeepOpen = false;
            KeepSession = true;
            UseIndexNameAsCaption = false;
            UseFirstMemberAsDefault = false;
            UseNativeComConnections = true;

        }

        /// <summary>
        /// Attempts to retrieve the SessionConnection with the supplied key
        /// </summary>
        /// <remarks>
        /// This method should only be called with the Connection Lock obtained, as a connection could be
        /// disposed of while retrieving the session connection, and then returned after being disposed.
        /// </remarks>
        /// <param name="conn"></param>
        /// <param name="sessconn"></param>
        /// <returns></returns>
        protected internal bool TryGetSessionConnection(Connection conn, out SessionConnection sessconn)
        {
            // Because the key comes from GetConnectionSessionKey, a session is found only when the
            // connection id, connection key, session id (or "-" when pooled) and any PowerPivot
            // location all match.
            string key = GetConnectionSessionKey(conn);
            return m_Sessions.TryGetValue(key, out sessconn);
        }

        // Locks the Sessions collection. This should effectively prevent two threads from opening a connection.
        protected System.IDisposable LockConnections()
        {
            // When StopImpersonatingDuringDataAccess is true, the locker receives null instead of
            // the identity captured by ImpersonationChanged.
            var currentIdentity = StopImpersonatingDuringDataAccess ? null : _ident;
            return new ConnectionLocker(m_Sessions, currentIdentity);
        }

        /// <summary>
        /// Initialises the accessor, please call this before loading anything
        /// </summary>
        /// <param name="userCache"></param>
        /// <param name="aliases"></param>
        public void Initialise(IUserCache userCache, TalmeVio.Data.Alias.IConnectionAliasCollection aliases)
        {
            _UserCache = userCache;
            _aliases = aliases;
        }

        /// <summary>
        /// Defaults to false; the constructor sets it explicitly.
        /// </summary>
        public bool UseCaseSensitiveMetadataKeys { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="DataAccessorBase"/> class.
        /// </summary>
        public DataAccessorBase(System.Globalization.CultureInfo currentCulture, ITalmeVioLogger logger = null, IUserCache cache = null, TalmeVio.Data.Alias.IConnectionAliasCollection aliases = null)
            : base(logger, cache, aliases)
        {
            CurrentCulture = currentCulture;
            LangID = TextResources.GetBestMatch(CurrentCulture);
            // Captures the current Windows identity once. Call ImpersonationChanged again if
            // impersonation changes later, because LockConnections uses the captured value.
            ImpersonationChanged();

            // Per-instance session map held in a plain Dictionary, which is why callers are
            // expected to hold the connection lock while reading or changing it.
            m_Sessions = new Dictionary<string, SessionConnection>();

            UseCaseSensitiveMetadataKeys = false;
        }

        public void ImpersonationChanged()
        {
            _ident = WindowsImpersonationScope.GetCurrentIdentity();
        }

        public CultureInfo CurrentCulture
        {
            get; private set;
        }
        public int LangID
        {
            get; private set;
        }

        protected Dictionary<string, SessionConnection> m_Sessions;
        protected WindowsIdentity _ident;
        /// <summary>
        /// An LCID that GetLCID treats as unusable; when the culture reports it, GetValidLCID
        /// searches for a replacement.
        /// </summary>
        private const int InvalidLCID = 4096;
        private const int en_US_LCID = 1033;
        protected const char AliasSeparator = '\x0001';

        /// <summary>
        /// Returns true if the supplied Text looks like a valid | member unique name | for Analysis Services, else false.
        /// </summary>
        /// <param name="Text"></param>
        /// <returns></returns>
        public virtual bool IsMemberUniqueName(string Text)
        {

            // The rules are: non-empty, starts with '[', ends with ']' or "].&", and contains
            // "].[" or "].&[". For example, "[Date].[2020]" and "[Date].&[5]" pass, "[Measures]"
            // fails for lack of a separator, and "[A].&" fails because "].&" alone is no
            // separator.
            if (string.IsNullOrEmpty(Text)) return false;
            if (Text[0] != '[') return false;
            if (!(Text[Text.Length - 1] == ']' || Text.EndsWith("].&"))) return false;
            return Text.Contains("].[") || Text.Contains("].&[");
        }

        /// <summary>
        /// Checks that the supplied hierarchy name ends in [Hierarchy]
        /// and fixes if required.
        /// </summary>
        /// <param name="Hierarchy"></param>
        public string FixHierarchyName(string Hierarchy)
        {
            return FixHierarchyNameInternal(Hierarchy);
        }
        /// <summary>
        /// Checks that the supplied member name when combined with its dimension ends in [Member]
        /// and fixes if required.
        /// </summary>
        /// <param name="Member"></param>
        /// <param name="Dimension"></param>
        public virtual string FixMemberName(string Member, string Dimension)
        {
            return FixMemberNameInternal(Member, Dimension);
        }
        public virtual string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            return FixMemberName(Member, Dimension);
        }
        /// <summary>
        /// Checks that the supplied member name starts with [
        /// and fixes if required.
        /// </summary>
        /// <param name="Member"></param>
        public string FixMemberName(string Member)
        {
            return FixMemberNameInternal(Member);
        }
        public string FixMemberNameAsKey(string Member, string Dimension)
        {
            return FixMemberNameAsKeyInternal(Member, Dimension);
        }

        /// <summary>
        /// Checks that the supplied level name when combined with its dimension ends in [Level]
        /// and fixes if required.
        /// </summary>
        /// <param name="Level"></param>
        /// <param name="Dimension"></param>
        public virtual string FixLevelName(string Level, string Dimension)
        {
            return FixLevelNameInternal(Level, Dimension);
        }

        public string FixAttributeName(string Attribute, string Dimension)
        {
            return FixAttributeNameInternal(Attribute, Dimension);
        }

        /// <summary>
        /// Attempt to resolve a hierarchy from a hierarchy level, member or level.
        /// </summary>
        /// <param name="UniqueName"></param>
        /// <returns></returns>
        public string GuessHierarchyUniqueName(string UniqueName)
        {
            return GuessHierarchyUniqueNameInternal(UniqueName);
        }

        public string FixKpiUniqueName(Connection Conn, Kpi kpi)
        {
            // Joins the cube's measures hierarchy name with the KPI caption in brackets, doubling
            // any "]". For example, if the property returns "[Measures]" and the caption is
            // "Sales]KPI", the result is "[Measures].[Sales]]KPI]".
            return GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") + ".[" + kpi.GetCaptionIncludingPart().Replace("]", "]]") + "]";
        }

        public string FixKpiUniqueName(Connection Conn, string UniqueName, KpiParts Part)
        {
            return GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") + ".[" + Kpi.GetCaptionIncludingPart(UniqueName, Part).Replace("]", "]]") + "]";
        }

        public string FixSetName(string setName)
        {
            // Null or empty names are returned unchanged, and a name starting with '[' is taken as
            // already bracketed. Otherwise "Top 10" becomes "[Top 10]" and "a]b" becomes "[a]]b]".
            if (string.IsNullOrEmpty(setName))
                return setName;

            if (setName[0] == '[')
                return setName;

            return "[" + setName.Replace("]", "]]") + "]";
        }

        protected bool TryParseDimensionName(Connection Conn, string UniqueName, out string dim)
        {
            // Takes the text up to and including the bracket before the first "].[". For example,
            // "[Date].[Year].[2020]" gives "[Date]", which is then resolved through the dimension
            // metadata. UniqueName must not be null.
            int foundAt = UniqueName.IndexOf("].["); // note that ] and [ are escaped in this text
            if (foundAt != -1)
            {
                try
                {
                    // Only MetadataException is caught and turned into false; any other failure
                    // from the lookup propagates to the caller.
                    dim = GetDimProp(Conn, UniqueName.Substring(0, foundAt + 1), "DIMENSION_UNIQUE_NAME");
                    return true;
                }
                catch (Data.Access.MetadataException)
                {
                    // Ignore exception - a level unique name can look like a parent member valid unique name
                }
            }

            dim = null;
            return false;
        }
        protected bool TryParseHierarchyName(Connection Conn, string UniqueName, out string hier)
        {
            int foundAt = UniqueName.IndexOf("].["); // note that ] and [ are escaped in this text
            if (foundAt != -1)
            {
                // Starting the search at foundAt + 1 skips the separator just found, so this finds
                // the second one. For example, "[Date].[Calendar].[Year]" is tried as
                // "[Date].[Calendar]" first.
                int thisFoundAt = UniqueName.IndexOf("].[", foundAt + 1);
                if (thisFoundAt != -1)
                {
                    try
                    {
                        hier = GetHierProp(Conn, UniqueName.Substring(0, thisFoundAt + 1), "HIERARCHY_UNIQUE_NAME");
                        return true;
                    }
                    catch (Data.Access.MetadataException)
                    {
                        // Ignore exception - a level unique name can look like a parent member valid unique name
                    }
                }
                // Reached when there is no second separator or the two-part lookup failed; it
                // retries with the first part alone, such as "[Date]".
                try
                {
                    hier = GetHierProp(Conn, UniqueName.Substring(0, foundAt + 1), "HIERARCHY_UNIQUE_NAME");
                    return true;
                }
                catch (Data.Access.MetadataException)
                {
                    // Ignore exception - a member unique name can look like a dimension valid unique name
                }
            }

            hier = null;
            return false;
        }

        protected void UpdateConnectionProperties(Connection Conn)
        {
            // Server types not listed here leave the property untouched. The value goes into
            // Conn.Properties, which GetAdomdConnectionString later copies into the connection
            // string because the key has no xl3 prefix.
            switch (GetServerType(Conn))
            {
                case ServerTypes.AS2005:
                case ServerTypes.AS2008:
                    Conn.Properties["MDX Missing Member Mode"] = "Error";
                    break;
                case ServerTypes.IcCube:
                case ServerTypes.Generic:
                case ServerTypes.SapHana:
                case ServerTypes.PowerOlap:
                case ServerTypes.Olation:
                case ServerTypes.Ixnelia:
                case ServerTypes.Atoti:
                    Conn.Properties["MDX Missing Member Mode"] = "Error";
                    break;
            }
        }

        /// <summary>
        /// These hooks do nothing in the base, so calling them on an accessor that does not
        /// override them has no effect.
        /// </summary>
        public virtual void ClearCache()
        {
        }

        public virtual void ClearCache(Connection Conn)
        {
        }

        public virtual void CloseSession(string SessionID)
        {
        }

        public virtual void ResetServerStates()
        {
        }

        protected string GetConnectionSessionKey(Connection Conn)
        {
            // Produces "Id:ConnectionKey:SessionID", with "-" replacing the session id when
            // pooling applies and ":Location" appended for PowerPivot. Appending null adds
            // nothing. For example, id 7 with a pooled key "a.cub" gives "7:a.cub:-", so every
            // pooled session of that connection shares one pool. A key ending in ".cub" yields the
            // ".cub:" that the string overload of UseConnectionPool looks for.
            return Conn.Id.ToString() + ":" + GetConnectionKey(Conn) + ":" +
                (UseConnectionPool(Conn) ? "-" : Conn.SessionID) +
                (Conn.Type.IsPowerPivot() ? ":" + Conn.Properties["Location"] : null);
        }

        protected virtual string GetConnectionKey(Connection Conn)
        {
            return Conn.GetConnectionKey();
        }

        public virtual string GetAdomdConnectionString(Connection Conn)
        {
            // An explicit XL3ConnectionString is returned verbatim, and every other property and
            // standard value is skipped.
            if (Conn.Properties.ContainsKey("XL3ConnectionString"))
                return Conn.Properties["XL3ConnectionString"];

            var sb = new StringBuilder();

            // Standard values are written first but only for keys the connection does not define.
            // The loop then writes every non-empty property whose key does not start with "xl3",
            // in any case, so user values win and each key appears once.
            AddStandardConnectionProperties(Conn, sb);

            foreach (var kv in Conn.Properties)
            {
                if (!(string.IsNullOrEmpty(kv.Value)) && !(kv.Key.StartsWith("xl3", StringComparison.InvariantCultureIgnoreCase)))
                    WriteProperty(sb, kv.Key, kv.Value);
            }

            var connectionString = sb.ToString();

            // Only the sanitised form of the string is logged, never the raw value.
            _logger.Verbose("GetAdomdConnectionString returned {connectionString}", connectionString.SanitiseConnectionString());
            return connectionString;
        }

        protected virtual void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
        {
            string datasource = Conn.Server.Value;
            // For PAT authentication the token is appended to the data source as a query
            // parameter, so a server "srv" becomes "srv?authToken=" followed by the token.
            if (Conn.RequiresPassword.Value && Conn.AuthenticationType == AuthenticationTypes.Pat)
                datasource += "?authToken=" + Conn.Properties["XL3_AUTHTOKEN"];

            TryAddPropToConnectionString(Conn, sb, "Data Source", datasource);
            if (Conn.Database != null && !string.IsNullOrEmpty(Conn.Database.Value))
                TryAddPropToConnectionString(Conn, sb, "Catalog", Conn.Database.Value);
            if (Conn.Cube != null && !string.IsNullOrEmpty(Conn.Cube.Value))
                TryAddPropToConnectionString(Conn, sb, "Cube", Conn.Cube.Value);
            TryAddPropToConnectionString(Conn, sb, "Application Name", "TalmeVio");
            // The locale comes from GetLCID rather than straight from CurrentCulture, so an
            // unusable culture LCID is never sent.
            TryAddPropToConnectionString(Conn, sb, "LocaleIdentifier", GetLCID().ToString());
            TryAddPropToConnectionString(Conn, sb, "MDX Compatibility", "2");
            if (Conn.RequiresPassword.Value && Conn.AuthenticationType == AuthenticationTypes.UsernamePassword)
            {
                TryAddPropToConnectionString(Conn, sb, "User ID", Conn.UserID);
                TryAddPropToConnectionString(Conn, sb, "Password", Conn.Password);
            }

            // Only the two tabular connection types add DirectQueryMode; every other type leaves
            // it out.
            switch (Conn.Type)
            {
                case ConnectionType.AnalysisServicesTabularVertipaq:
                    TryAddPropToConnectionString(Conn, sb, "DirectQueryMode", "InMemory");
                    break;
                case ConnectionType.AnalysisServicesTabularDirectQuery:
                    TryAddPropToConnectionString(Conn, sb, "DirectQueryMode", "DirectQuery");
                    break;
            }
        }

        private int GetLCID()
        {
            if (CurrentCulture.LCID == InvalidLCID)
                return GetValidLCID();

            return CurrentCulture.LCID;
        }

        /// <summary>
        /// Tries the specific culture for the full name first, then the one for the two-letter
        /// language, and finally returns 1033. Exceptions such as CultureNotFoundException are
        /// swallowed so the next step can run.
        /// </summary>
        private int GetValidLCID()
        {
            try
            {
                CultureInfo target = CultureInfo.CreateSpecificCulture(CurrentCulture.Name);
                if (target.LCID != InvalidLCID)
                    return target.LCID;
            }
            catch { }

            try
            {
                CultureInfo target = CultureInfo.CreateSpecificCulture(CurrentCulture.TwoLetterISOLanguageName);
                if (target.LCID != InvalidLCID)
                    return target.LCID;
            }
            catch { }

            return en_US_LCID;
        }

        protected internal static void TryAddPropToConnectionString(Connection Conn, StringBuilder sb, string key, string value)
        {
            // A key already in Conn.Properties is skipped here because the property loop in
            // GetAdomdConnectionString writes it later with the user's value.
            if (!Conn.Properties.ContainsKey(key))
                WriteProperty(sb, key, value);
        }

        private static void WriteProperty(StringBuilder sb, string key, string value)
        {
            // Values containing a double quote are wrapped in single quotes, and other values in
            // double quotes. For example, Password a"b becomes Password='a"b';, and a null value
            // writes "key=;".
            string quotedValue = value == null ? null : value.Contains('"') ? "'" + value + "'" : "\"" + value + "\"";
            sb.Append(key + "=" + quotedValue + ";");
        }


        protected static void RemoveProperty(StringBuilder sb, string property)
        {
            var strbuilder = sb.ToString();

            //check if the property is theres not a case when the property is the only property in the connection string
            int indexPropStart = strbuilder.StartsWith(property) ? 0 : strbuilder.IndexOf(";" + property + "=");

            int indexPropEnd = strbuilder.IndexOf(';', indexPropStart + 1);

            // When the property is absent, indexPropStart is -1 and nothing is removed, even
            // though the search for ';' may succeed.
            if (indexPropStart > -1 && indexPropEnd > -1)
            {
                sb.Remove(indexPropStart, indexPropEnd - indexPropStart);
            }
        }

        protected bool UseConnectionPool(Connection conn)
        {
            // Pooling applies only when the global flag is on and the server path ends with ".cub"
            // in any case, such as "sales.CUB".
            return UseConnectionPooling && conn.Server.Value.EndsWith(".cub", StringComparison.InvariantCultureIgnoreCase);
        }

        protected bool UseConnectionPool(string ConnectionKey)
        {
            // Works on a composed session key, where a ".cub" connection key is followed by the
            // ':' separator.
            return UseConnectionPooling && ConnectionKey.Contains(".cub:", StringComparison.InvariantCultureIgnoreCase);
        }

        protected object GetPooledConnection(Connection conn)
        {
            // Creates a pool for the session key on first use with constructor argument 5, then
            // calls Get with a factory that builds a fresh provider object through
            // CreateConnectionForPool.
            return _connectioncache.GetOrAdd(GetConnectionSessionKey(conn), _ => new ObjectPool<object>(5)).Get(() => CreateConnectionForPool(conn));
        }

        protected void ReleasePooledConnection(Connection conn, object obj)
        {
            ReleasePooledConnection(GetConnectionSessionKey(conn), obj);
        }

        protected void ReleasePooledConnection(string ConnectionKey, object obj)
        {
            // The pool must already exist for this key, meaning the object came from
            // GetPooledConnection with the same key; otherwise the indexer throws
            // KeyNotFoundException.
            var pool = _connectioncache[ConnectionKey];
            if (obj is IDisposable disposable)
            {
                // A disposable object is disposed before it is handed back to the pool.
                disposable.Dispose();
            }
            pool.Release(obj);
        }

        protected virtual object CreateConnectionForPool(Connection conn)
        {
            // Pooled objects always request a new session through SessionHandling.CreateNew.
            return CreateConnectionObject(conn, SessionHandling.CreateNew);
        }

        /// <summary>
        /// Does nothing unless a cube name is present. A default measure override takes precedence
        /// over tabular handling, so an override means OnConnectionOpenedTabular is never called
        /// for that connection.
        /// </summary>
        protected virtual void OnConnectionOpened(Connection Conn, bool newServerSession)
        {

            // If we have the name of the cube
            if (!string.IsNullOrEmpty(Conn.Cube.Value))
            {
                //if we have a default measure override, then apply it
                if (Conn.Properties.TryGetValue("XL3_DEFAULT_MEASURE_OVERRIDE", out string DefaultMemberOverride))
                {
                    //if it is a new server session, then run the alter
                    if (newServerSession)
                    {
                        // The ALTER runs only for a new server session. For cube "Sales" and
                        // override "[Measures].[Amount]", the query reads "ALTER CUBE [Sales]
                        // UPDATE DIMENSION " followed by the hierarchy that
                        // GuessHierarchyUniqueName derives, then ", DEFAULT_MEMBER =
                        // [Measures].[Amount]". Any "]" in the cube name is doubled.
                        var HierarchyName = GuessHierarchyUniqueName(DefaultMemberOverride);
                        // http://msdn.microsoft.com/en-us/library/ms145514.aspx
                        var query = "ALTER CUBE [" + Conn.Cube.Value.Replace("]", "]]") + "] UPDATE DIMENSION " + HierarchyName + ", DEFAULT_MEMBER = " + DefaultMemberOverride;
                        _logger.Information("Running non-query {Query}", query);
                        using (_logger.DebugTimer("Running non-query"))
                        {
                            ExecuteNonQuery(Conn, query);
                        }
                    }
                }

                else
                {
                    // A connection counts as tabular when its type could be tabular and the
                    // database reports XL3_SERVER_MODE equal to 2, or when its type is a Power
                    // product. A null mode converts to 0, which is not tabular, while non-numeric
                    // text throws FormatException.
                    bool IsTabularConn = false;
                    ConnectionType ServerConnectionType = GetServerConnectionType(Conn);
                    if (CouldBeTabular(ServerConnectionType))
                    {
                        if (Convert.ToInt32(GetDatabaseProp(Conn, "XL3_SERVER_MODE")) == 2)
                        {
                            IsTabularConn = true;
                        }
                    }
                    else
                    {
                        if (ServerConnectionType.IsPowerProduct())
                        {
                            IsTabularConn = true;
                        }
                    }
                    if (IsTabularConn)
                    {
                        OnConnectionOpenedTabular(Conn, newServerSession);
                    }
                }
            }
        }

        /// <summary>
        /// Given a connection and an open session ensures new Mdx Objects are registered when the session key changes.
        /// </summary>
        /// <param name="Conn"></param>
        protected void ReRegisterMdxObjects(Connection Conn)
        {
            //Check the session exists
            var connSessionKey = GetConnectionSessionKey(Conn);
            // Does nothing when no session exists for the key.
            if (m_Sessions.TryGetValue(connSessionKey, out var connSession))
            {

                // The old entry must be removed before adding, because Dictionary.Add throws
                // ArgumentException for a key that is already present.
                ClearSessionVariables(connSessionKey);

                // The replacement is a clone given a new GUID, and it is stored under the same
                // connection session key.
                var sessionConnection = SessionConnection.CreateClone(Guid.NewGuid().ToString(), connSession);
                m_Sessions.Add(connSessionKey, sessionConnection);

                // Replays the stored MDX object scripts of the session found before cloning
                // through the SessionConnection overload.
                ReRegisterMdxObjects(connSession);
            }

            return;
        }

        /// <summary>
        /// Registers session calculations using the supplied <see cref="Connection"/> and <see cref="SessionConnection.MdxObjectScripts"/> of the <see paramref="sessionConnection"/>.
        /// </summary>
        /// <param name="sessionConnection"></param>
        protected void ReRegisterMdxObjects(SessionConnection sessionConnection)
        {
            // Objects are replayed in ascending Order, and OrderBy is stable, so items with equal
            // Order keep the dictionary's enumeration order.
            foreach (var mo in sessionConnection.MdxObjectScripts.Values.OrderBy(c => c.Order))
            {
                switch (mo.Type)
                {
                    case SessionCalculationType.Member:
                        RegisterCalcMember(sessionConnection, (SessionMember)mo);
                        break;
                    case SessionCalculationType.Set:
                        RegisterCalcSet(sessionConnection, (SessionSet)mo);
                        break;
                    case SessionCalculationType.DaxMeasure:
                        RegisterCalcDaxMeasure(sessionConnection, (TalmeVio.Data.TabularDefinition.SessionDaxMeasure)mo);
                        break;
                    case SessionCalculationType.Script:
                        RegisterCalcScript(sessionConnection, (SessionScript)mo);
                        break;
                    default:
                        // An unknown type stops the loop here; objects already registered earlier
                        // in the loop stay registered.
                        throw new NotImplementedException("Unknown SessionCalculationType");
                }
            }
        }

        protected void ClearSessionVariables(string key)
        {
            // Removing a key that is not present is a no-op, because Dictionary.Remove then
            // returns false.
            m_Sessions.Remove(key);
        }
    }
}
