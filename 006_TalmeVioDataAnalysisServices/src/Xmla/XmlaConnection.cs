/*
 * Implements an ADO.NET connection that speaks XMLA over HTTP: each operation wraps a Discover or
 * Execute command in a SOAP envelope, POSTs it to the Data Source URL and parses the SOAP reply.
 * Connection-string keywords are parsed once into a dictionary. On every request they are turned
 * into XMLA properties, which are filtered by the static property table so read-only entries and
 * the password stay out of the property list. Open must run first: it begins or rejoins a server
 * session, switches to Basic authentication when the server answers 401 with a Basic challenge,
 * and records the session ID and cookies that later requests reuse. Schema queries, command
 * execution, cancellation and member lookups share one path of building, sending, status checking
 * and response parsing, and most of them refuse to run unless the state is Open.
 */
using Serilog;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Xml;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Xmla.Soap;
using TalmeVio.Data.Readers;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Xml.Soap;

namespace TalmeVio.Data.AnalysisServices.Xmla {
    /// <summary>
    /// Derives from DbConnection so standard ADO.NET code can open it and create commands, while
    /// the IXmlaConnection members add schema discovery and member lookups; one instance holds one
    /// server session at a time.
    /// </summary>
    public class XmlaConnection : DbConnection, IXmlaConnection {
        /// <summary>
        /// Receives the full request body at Verbose level and the send messages at Information
        /// level.
        /// </summary>
        private readonly ITalmeVioLogger _logger;
        /// <summary>
        /// Maps connection-string keywords, matched case-insensitively, to the XMLA property names
        /// that ConfigureProperties sends; a keyword not listed here just has its spaces removed,
        /// so an unlisted "Request Priority" becomes RequestPriority. Both "Visual Mode" and
        /// "Default MDX Visual Mode" land on VisualMode, and "User ID" maps to UserName, which the
        /// Read entry in _propInfos then keeps out of requests.
        /// </summary>
        private static readonly Dictionary<string, string> _knownProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Cache Mode", "DbpropMsmdCacheMode" },
            { "Cache Policy", "DbpropMsmdCachePolicy" },
            { "Cache Ratio", "DbpropMsmdCacheRatio" },
            { "CompareCaseNotSensitiveStringFlags", "DbpropMsmdCompareCaseNotSensitiveStringFlags" },
            { "CompareCaseSensitiveStringFlags", "DbpropMsmdCompareCaseSensitiveStringFlags" },
            { "Default MDX Visual Mode", "VisualMode" },
            { "Locale Identifier", "LocaleIdentifier" },
            { "MDX Compatibility", "DbpropMsmdMDXCompatibility" },
            { "MDX Unique Name Style", "DbpropMsmdMDXUniqueNameStyle" },
            { "Non Empty Threshold", "NonEmptyThreshold" },
            { "PWD", "Password" },
            { "Read Only Session", "ReadOnlySession" },
            { "Safety Options", "SafetyOptions" },
            { "Secured Cell Value", "SecuredCellValue" },
            { "Show Hidden Cubes", "ShowHiddenCubes" },
            { "SQL Compatibility", "DbpropMsmdSQLCompatibility" },
            { "Real Time Olap", "RealTimeOlap" },
            { "Maximum Rows", "MaximumRows" },
            { "Cache Ratio2", "DbpropMsmdCacheRatio2" },
            { "Use Formula Cache", "DbpropMsmdUseFormulaCache" },
            { "Dynamic Debug Limit", "DbpropMsmdDynamicDebugLimit" },
            { "Debug Mode", "DbpropMsmdDebugMode" },
            { "MDX Missing Member Mode", "MdxMissingMemberMode" },
            { "Error Message Mode", "DbpropMsmdErrorMessageMode" },
            { "Disable Prefetch Facts", "DisablePrefetchFacts" },
            { "Update Isolation Level", "UpdateIsolationLevel" },
            { "Workstation ID", "SspropInitWsid" },
            { "Application Name", "SspropInitAppName" },
            { "ActivityID", "DbpropMsmdActivityID" },
            { "RequestID", "DbpropMsmdRequestID" },
            { "CurrentActivityID", "DbpropMsmdCurrentActivityID" },
            { "Subqueries", "DbpropMsmdSubqueries" },
            { "AutoExists", "DbpropMsmdAutoExists" },
            { "Optimize Response", "DbpropMsmdOptimizeResponse" },
            { "Cell Error Mode", "DbpropMsmdCellErrorMode" },
            { "Output Execution Plan", "DbpropMsmdOutputExecPlan" },
            { "ExecutionMetrics", "DbpropMsmdExecutionMetrics" },
            { "Current Catalog", "Catalog" },
            { "Visual Mode", "VisualMode" },
            { "Authentication Scheme", "AuthenticationScheme" },
            { "Ext Auth Info", "ExtAuthInfo" },
            { "RequestMemoryLimit", "DbpropMsmdRequestMemoryLimit" },
            { "User ID", "UserName" }
        };

        /// <summary>
        /// Describes one XMLA property; ConfigureProperties reads AccessType to drop "Read"
        /// properties and Name to apply the exclusion set.
        /// </summary>
        private class PropInfo {
            internal string Name;
            internal string Type;
            internal string AccessType;
            internal PropInfo(string name, string type, string accessType) {
                Name = name;
                Type = type;
                AccessType = accessType;
            }
        }

        /// <summary>
        /// Property metadata keyed by the exact, case-sensitive XMLA name. A name produced by
        /// ConfigureProperties that matches a "Read" entry here, such as DBMSVersion, is left out
        /// of the request, while names not listed at all are sent unchanged.
        /// </summary>
        private static readonly Dictionary<string, PropInfo> _propInfos = new Dictionary<string, PropInfo>() {
            { "AuthenticationScheme", new PropInfo("AuthenticationScheme", "string", "ReadWrite") },
            { "AxisFormat", new PropInfo("AxisFormat", "string", "Write") },
            { "BeginRange", new PropInfo("BeginRange", "int", "Write") },
            { "Catalog", new PropInfo("Catalog", "string", "ReadWrite") },
            { "CatalogLocation", new PropInfo("CatalogLocation", "int", "Read") },
            { "Certificate", new PropInfo("Certificate", "string", "ReadWrite") },
            { "ClientProcessID", new PropInfo("ClientProcessID", "int", "ReadWrite") },
            { "CommitTimeout", new PropInfo("CommitTimeout", "int", "Write") },
            { "Content", new PropInfo("Content", "string", "Write") },
            { "Cube", new PropInfo("Cube", "string", "Write") },
            { "CustomData", new PropInfo("CustomData", "string", "Write") },
            { "DataSourceInfo", new PropInfo("DataSourceInfo", "string", "ReadWrite") },
            { "DataView", new PropInfo("DataView", "string", "ReadWrite") },
            { "DBMSVersion", new PropInfo("DBMSVersion", "string", "Read") },
            { "DbpropCatalogTerm", new PropInfo("DbpropCatalogTerm", "string", "Read") },
            { "DbpropCatalogUsage", new PropInfo("DbpropCatalogUsage", "int", "Read") },
            { "DbpropColumnDefinition", new PropInfo("DbpropColumnDefinition", "int", "Read") },
            { "DbpropConcatNullBehavior", new PropInfo("DbpropConcatNullBehavior", "int", "Read") },
            { "DbpropDataSourceReadOnly", new PropInfo("DbpropDataSourceReadOnly", "boolean", "Read") },
            { "DbpropGroupBy", new PropInfo("DbpropGroupBy", "int", "Read") },
            { "DbpropHeterogeneousTables", new PropInfo("DbpropHeterogeneousTables", "int", "Read") },
            { "DbpropIdentifierCase", new PropInfo("DbpropIdentifierCase", "int", "Read") },
            { "DbpropInitMode", new PropInfo("DbpropInitMode", "int", "ReadWrite") },
            { "DbpropMaxIndexSize", new PropInfo("DbpropMaxIndexSize", "int", "Read") },
            { "DbpropMaxOpenChapters", new PropInfo("DbpropMaxOpenChapters", "int", "Read") },
            { "DbpropMaxRowSize", new PropInfo("DbpropMaxRowSize", "int", "Read") },
            { "DbpropMaxRowSizeIncludeBlob", new PropInfo("DbpropMaxRowSizeIncludeBlob", "boolean", "Read") },
            { "DbpropMaxTablesInSelect", new PropInfo("DbpropMaxTablesInSelect", "int", "Read") },
            { "DbpropMsmdActivityID", new PropInfo("DbpropMsmdActivityID", "string", "ReadWrite") },
            { "DbpropMsmdAutoExists", new PropInfo("DbpropMsmdAutoExists", "int", "ReadWrite") },
            { "DbpropMsmdCacheMode", new PropInfo("DbpropMsmdCacheMode", "int", "ReadWrite") },
            { "DbpropMsmdCachePolicy", new PropInfo("DbpropMsmdCachePolicy", "int", "ReadWrite") },
            { "DbpropMsmdCacheRatio", new PropInfo("DbpropMsmdCacheRatio", "double", "ReadWrite") },
            { "DbpropMsmdCacheRatio2", new PropInfo("DbpropMsmdCacheRatio2", "double", "ReadWrite") },
            { "DbpropMsmdCellErrorMode", new PropInfo("DbpropMsmdCellErrorMode", "string", "ReadWrite") },
            { "DbpropMsmdCompareCaseNotSensitiveStringFlags", new PropInfo("DbpropMsmdCompareCaseNotSensitiveStringFlags", "int", "ReadWrite") },
            { "DbpropMsmdCompareCaseSensitiveStringFlags", new PropInfo("DbpropMsmdCompareCaseSensitiveStringFlags", "int", "ReadWrite") },
            { "DbpropMsmdCurrentActivityID", new PropInfo("DbpropMsmdCurrentActivityID", "string", "ReadWrite") },
            { "DbpropMsmdDebugMode", new PropInfo("DbpropMsmdDebugMode", "string", "ReadWrite") },
            { "DbpropMsmdDynamicDebugLimit", new PropInfo("DbpropMsmdDynamicDebugLimit", "int", "ReadWrite") },
            { "DbpropMsmdErrorMessageMode", new PropInfo("DbpropMsmdErrorMessageMode", "int", "Write") },
            { "DbpropMsmdFlattened2", new PropInfo("DbpropMsmdFlattened2", "boolean", "ReadWrite") },
            { "DbpropMsmdMDXCompatibility", new PropInfo("DbpropMsmdMDXCompatibility", "int", "ReadWrite") },
            { "DbpropMsmdMDXUniqueNameStyle", new PropInfo("DbpropMsmdMDXUniqueNameStyle", "int", "ReadWrite") },
            { "DbpropMsmdOptimizeResponse", new PropInfo("DbpropMsmdOptimizeResponse", "long", "ReadWrite") },
            { "DbpropMsmdOutputExecPlan", new PropInfo("DbpropMsmdOutputExecPlan", "int", "ReadWrite") },
            { "DbpropMsmdRequestID", new PropInfo("DbpropMsmdRequestID", "string", "ReadWrite") },
            { "DbpropMsmdRequestMemoryLimit", new PropInfo("DbpropMsmdRequestMemoryLimit", "int", "ReadWrite") },
            { "DbpropMsmdSQLCompatibility", new PropInfo("DbpropMsmdSQLCompatibility", "int", "ReadWrite") },
            { "DbpropMsmdSubqueries", new PropInfo("DbpropMsmdSubqueries", "int", "ReadWrite") },
            { "DbpropMsmdUseFormulaCache", new PropInfo("DbpropMsmdUseFormulaCache", "string", "ReadWrite") },
            { "DbpropMultiTableUpdate", new PropInfo("DbpropMultiTableUpdate", "boolean", "Read") },
            { "DbpropNullCollation", new PropInfo("DbpropNullCollation", "int", "Read") },
            { "DbpropOrderByColumnsInSelect", new PropInfo("DbpropOrderByColumnsInSelect", "boolean", "Read") },
            { "DbpropOutputParameterAvailable", new PropInfo("DbpropOutputParameterAvailable", "int", "Read") },
            { "DbpropPersistentIdType", new PropInfo("DbpropPersistentIdType", "int", "Read") },
            { "DbpropPrepareAbortBehavior", new PropInfo("DbpropPrepareAbortBehavior", "int", "Read") },
            { "DbpropPrepareCommitBehavior", new PropInfo("DbpropPrepareCommitBehavior", "int", "Read") },
            { "DbpropProcedureTerm", new PropInfo("DbpropProcedureTerm", "string", "Read") },
            { "DbpropQuotedIdentifierCase", new PropInfo("DbpropQuotedIdentifierCase", "int", "Read") },
            { "DbpropSchemaUsage", new PropInfo("DbpropSchemaUsage", "int", "Read") },
            { "DbpropSqlSupport", new PropInfo("DbpropSqlSupport", "int", "Read") },
            { "DbpropSubqueries", new PropInfo("DbpropSubqueries", "int", "Read") },
            { "DbpropSupportedTxnDdl", new PropInfo("DbpropSupportedTxnDdl", "int", "Read") },
            { "DbpropSupportedTxnIsoLevels", new PropInfo("DbpropSupportedTxnIsoLevels", "int", "Read") },
            { "DbpropSupportedTxnIsoRetain", new PropInfo("DbpropSupportedTxnIsoRetain", "int", "Read") },
            { "DbpropTableTerm", new PropInfo("DbpropTableTerm", "string", "Read") },
            { "DefaultCompatibilityLevel", new PropInfo("DefaultCompatibilityLevel", "int", "Read") },
            { "Dialect", new PropInfo("Dialect", "string", "ReadWrite") },
            { "DirectQueryMode", new PropInfo("DirectQueryMode", "string", "ReadWrite") },
            { "DisablePrefetchFacts", new PropInfo("DisablePrefetchFacts", "boolean", "ReadWrite") },
            { "DiscoverAmbiguity", new PropInfo("DiscoverAmbiguity", "boolean", "Write") },
            { "EffectiveRoles", new PropInfo("EffectiveRoles", "string", "Write") },
            { "EffectiveUserName", new PropInfo("EffectiveUserName", "string", "Write") },
            { "EndRange", new PropInfo("EndRange", "int", "Write") },
            { "ExecutionMode", new PropInfo("ExecutionMode", "string", "Write") },
            { "ExtAuthInfo", new PropInfo("ExtAuthInfo", "string", "ReadWrite") },
            { "ForceCommitTimeout", new PropInfo("ForceCommitTimeout", "int", "Write") },
            { "Format", new PropInfo("Format", "string", "Write") },
            { "ImpactAnalysis", new PropInfo("ImpactAnalysis", "boolean", "Write") },
            { "LocaleIdentifier", new PropInfo("LocaleIdentifier", "int", "ReadWrite") },
            { "MaximumRows", new PropInfo("MaximumRows", "int", "Write") },
            { "MdpropAggregateCellUpdate", new PropInfo("MdpropAggregateCellUpdate", "int", "Read") },
            { "MdpropAxes", new PropInfo("MdpropAxes", "int", "Read") },
            { "MdpropFlatteningSupport", new PropInfo("MdpropFlatteningSupport", "int", "Read") },
            { "MdpropMdxCaseSupport", new PropInfo("MdpropMdxCaseSupport", "int", "Read") },
            { "MdpropMdxDdlExtensions", new PropInfo("MdpropMdxDdlExtensions", "int", "Read") },
            { "MdpropMdxDescFlags", new PropInfo("MdpropMdxDescFlags", "int", "Read") },
            { "MdpropMdxDrillFunctions", new PropInfo("MdpropMdxDrillFunctions", "int", "Read") },
            { "MdpropMdxFormulas", new PropInfo("MdpropMdxFormulas", "int", "Read") },
            { "MdpropMdxJoinCubes", new PropInfo("MdpropMdxJoinCubes", "int", "Read") },
            { "MdpropMdxMemberFunctions", new PropInfo("MdpropMdxMemberFunctions", "int", "Read") },
            { "MdpropMdxNamedSets", new PropInfo("MdpropMdxNamedSets", "int", "Read") },
            { "MdpropMdxNonMeasureExpressions", new PropInfo("MdpropMdxNonMeasureExpressions", "int", "Read") },
            { "MdpropMdxNumericFunctions", new PropInfo("MdpropMdxNumericFunctions", "int", "Read") },
            { "MdpropMdxObjQualification", new PropInfo("MdpropMdxObjQualification", "int", "Read") },
            { "MdpropMdxOuterReference", new PropInfo("MdpropMdxOuterReference", "int", "Read") },
            { "MdpropMdxQueryByProperty", new PropInfo("MdpropMdxQueryByProperty", "boolean", "Read") },
            { "MdpropMdxRangeRowset", new PropInfo("MdpropMdxRangeRowset", "int", "Read") },
            { "MdpropMdxSetFunctions", new PropInfo("MdpropMdxSetFunctions", "int", "Read") },
            { "MdpropMdxSlicer", new PropInfo("MdpropMdxSlicer", "int", "Read") },
            { "MdpropMdxStringCompop", new PropInfo("MdpropMdxStringCompop", "int", "Read") },
            { "MdpropMdxSubqueries", new PropInfo("MdpropMdxSubqueries", "int", "Read") },
            { "MdpropNamedLevels", new PropInfo("MdpropNamedLevels", "int", "Read") },
            { "MdxMissingMemberMode", new PropInfo("MdxMissingMemberMode", "string", "Write") },
            { "MDXSupport", new PropInfo("MDXSupport", "string", "Read") },
            { "MemoryLockingMode", new PropInfo("MemoryLockingMode", "int", "Read") },
            { "NonEmptyThreshold", new PropInfo("NonEmptyThreshold", "int", "ReadWrite") },
            { "Password", new PropInfo("Password", "string", "Write") },
            { "ProviderName", new PropInfo("ProviderName", "string", "Read") },
            { "ProviderType", new PropInfo("ProviderType", "int", "Read") },
            { "ProviderVersion", new PropInfo("ProviderVersion", "string", "Read") },
            { "ReadOnlySession", new PropInfo("ReadOnlySession", "int", "ReadWrite") },
            { "RealTimeOlap", new PropInfo("RealTimeOlap", "boolean", "ReadWrite") },
            { "RequestPriority", new PropInfo("RequestPriority", "int", "ReadWrite") },
            { "ResponseEncoding", new PropInfo("ResponseEncoding", "string", "ReadWrite") },
            { "ReturnAffectedObjects", new PropInfo("ReturnAffectedObjects", "int", "Write") },
            { "ReturnCellProperties", new PropInfo("ReturnCellProperties", "boolean", "ReadWrite") },
            { "Roles", new PropInfo("Roles", "string", "ReadWrite") },
            { "SafetyOptions", new PropInfo("SafetyOptions", "int", "ReadWrite") },
            { "SecuredCellValue", new PropInfo("SecuredCellValue", "int", "ReadWrite") },
            { "ServerName", new PropInfo("ServerName", "string", "Read") },
            { "ShowHiddenCubes", new PropInfo("ShowHiddenCubes", "boolean", "ReadWrite") },
            { "SQLQueryMode", new PropInfo("SQLQueryMode", "string", "ReadWrite") },
            { "SQLSupport", new PropInfo("SQLSupport", "int", "Read") },
            { "SspropInitAppName", new PropInfo("SspropInitAppName", "string", "ReadWrite") },
            { "SspropInitPacketsize", new PropInfo("SspropInitPacketsize", "int", "ReadWrite") },
            { "SspropInitWsid", new PropInfo("SspropInitWsid", "string", "ReadWrite") },
            { "StateSupport", new PropInfo("StateSupport", "string", "Read") },
            { "SupportedCompatibilityLevels", new PropInfo("SupportedCompatibilityLevels", "string", "Read") },
            { "Timeout", new PropInfo("Timeout", "int", "ReadWrite") },
            { "TransactionDDL", new PropInfo("TransactionDDL", "int", "Read") },
            { "UpdateIsolationLevel", new PropInfo("UpdateIsolationLevel", "int", "ReadWrite") },
            { "UserMode", new PropInfo("UserMode", "string", "ReadWrite") },
            { "UserName", new PropInfo("UserName", "string", "Read") },
            { "VisualMode", new PropInfo("VisualMode", "int", "Write") }
        };

        /// <summary>
        /// Writable properties that are still never placed in the request property list; with
        /// Password here, a password from the connection string only travels in the Basic
        /// Authorization header built by CreateRequest.
        /// </summary>
        private static readonly HashSet<string> _propsExcludedFromPropertyList = new HashSet<string> {
            "Password"
        };

        /// <summary>
        /// HTTP transport supplied to the constructor; SendRequest is the only place that calls
        /// SendAsync on it.
        /// </summary>
        protected IHttpClient _httpClient { get; private set; }

        /// <summary>
        /// Name handed to DataProviderException.Create when wrapping HTTP errors and SOAP faults.
        /// </summary>
        public string DataProviderName { get; set; }
        /// <summary>
        /// When true, ConfigureProperties adds DbpropMsmdActivityID (from a W3C trace ID) and
        /// DbpropMsmdRequestID to each command unless the caller already supplied them.
        /// </summary>
        public bool SendActivityId { get; set; }

        /// <summary>
        /// Process-wide counter shared by all connections; Interlocked.Increment keeps span-based
        /// request IDs distinct even when several threads work under the same span.
        /// </summary>
        private static long _requestCounter = 0;
        /// <summary>
        /// Returns a 32-hex-digit request ID and reports its origin in source. Under a W3C Activity
        /// it is the 16-digit span ID followed by the counter padded to 16 hex digits, so when the
        /// counter reaches 3 the ID ends in "0000000000000003"; otherwise it is a new GUID in "N"
        /// form, which also has 32 hex digits and no hyphens.
        /// </summary>
        private static string CreateRequestId(out string source) {
            Activity? activity = Activity.Current;
            if(activity != null && activity.IdFormat == ActivityIdFormat.W3C) {
                source = "span";
                long count = Interlocked.Increment(ref _requestCounter);
                return activity.SpanId.ToHexString() + count.ToString("x16");
            } else {
                source = "guid";
                return Guid.NewGuid().ToString("N");
            }
        }
        /// <summary>
        /// Exposes the private generator to test code in the same assembly.
        /// </summary>
        internal static string CreateRequestIdForTest(out string source) {
            return CreateRequestId(out source);
        }

        /// <summary>
        /// Both dependencies are required. ResetState starts the instance Closed with anonymous
        /// authentication; the connection string can be supplied later, but most members read
        /// _connstrprops and need it assigned first.
        /// </summary>
        public XmlaConnection(ITalmeVioLogger logger, IHttpClient httpClient) {
            if(logger == null) {
                throw new ArgumentNullException(nameof(logger));
            }
            if(httpClient == null) {
                throw new ArgumentNullException(nameof(httpClient));
            }

            _logger = logger;
            _httpClient = httpClient;
            ResetState();

            // The allow-list settings are static, so these lines only fill in defaults; values
            // assigned before this instance was created, by any code or an earlier instance, are
            // kept.
            if(SafeHttpAccessorDomain == null) {
                SafeHttpAccessorDomain = "";
            }
            if(SafeHttpAccessorDomainList == null) {
                SafeHttpAccessorDomainList = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Assigning ConnectionString after the chained constructor parses the string and may
        /// switch authentication to Bearer.
        /// </summary>
        public XmlaConnection(ITalmeVioLogger logger, IHttpClient httpClient, String connectionString) : this(logger, httpClient) {
            ConnectionString = connectionString;
        }

        /// <inheritdoc cref="IXmlaConnection"/>
        public void SetUnderlyingConnection(IXmlaConnection c) {
            // This connection is itself the transport, so wrapping another IXmlaConnection is
            // refused.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Anonymous sends no Authorization header, Basic sends the connection-string user and
        /// password, and Bearer sends the access token taken from the connection string.
        /// </summary>
        private enum AuthenticationTypes {
            Anonymous,
            Basic,
            Bearer
        }

        /// <summary>
        /// Set to Bearer by the ConnectionString setter, to Basic by Open after a Basic challenge,
        /// and back to Anonymous by ResetState.
        /// </summary>
        private AuthenticationTypes _authenticationType;

        /// <summary>
        /// Used by the constructor and at the end of Close; it leaves the session ID, cookies and
        /// connection properties untouched.
        /// </summary>
        private void ResetState() {
            _state = ConnectionState.Closed;
            _authenticationType = AuthenticationTypes.Anonymous;
        }

        /// <summary>
        /// Connection-string keywords with case-insensitive lookup, each stored under the casing
        /// written in the string; null until ConnectionString is assigned.
        /// </summary>
        private Dictionary<string, object> _connstrprops;

        /// <summary>
        /// Kept apart from _connstrprops so the token is neither sent as an XMLA property nor
        /// returned by the ConnectionString getter.
        /// </summary>
        private string _bearerAccessToken;

        public override string ConnectionString {
            get {
                // Rebuilds the string from the stored keywords, so it reflects ChangeDatabase
                // edits and omits BearerAccessToken.
                var csb = new XmlaConnectionStringBuilder();
                foreach(var kvp in _connstrprops) {
                    csb[kvp.Key] = kvp.Value;
                }
                return csb.ToString();
            }
            set {
                // Cleared first so a new string without a token drops the previous one.
                _bearerAccessToken = null;
                var csb = new XmlaConnectionStringBuilder();
                csb.ConnectionString = value;
                var connstrprops = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach(string key in csb.Keys) {
                    int idx = value.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    var origKey = idx == -1 ? key : value.Substring(idx, key.Length);

                    // The comparison is ordinal, so only this exact casing becomes the Bearer
                    // credential and is kept out of the dictionary; any other casing falls through
                    // to the property dictionary.
                    if(origKey == "BearerAccessToken") {
                        _bearerAccessToken = csb[key] as string;
                        _authenticationType = AuthenticationTypes.Bearer;
                    } else {
                        connstrprops[origKey] = csb[key];
                    }
                }
                // The whole dictionary is replaced, so keywords from an earlier string do not
                // survive.
                _connstrprops = connstrprops;
            }
        }

        /// <summary>
        /// Returns default(T) both when the key is absent and when the stored value is not a T, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        private T GetConnectionProperty<T>(string key) {
            if(_connstrprops.TryGetValue(key, out var ret)) {
                return ret is T t ? t : default;
            }
            return default;
        }

        public override string DataSource => GetConnectionProperty<string>("Data Source");
        /// <summary>
        /// "Current Catalog" wins over "Catalog" when both are present; ChangeDatabase writes the
        /// former.
        /// </summary>
        public override string Database => GetConnectionProperty<string>("Current Catalog") ?? GetConnectionProperty<string>("Catalog");

        /// <summary>
        /// Every request is POSTed to this URL, and session cookies are resolved against it.
        /// </summary>
        public string DataSourceUrl => DataSource;
        protected string UserID => GetConnectionProperty<string>("User ID");
        protected string Password => GetConnectionProperty<string>("Password");
        /// <summary>
        /// Null until a reply carries a Session element; CreateSessionHeader uses it to choose
        /// between beginning and joining a session.
        /// </summary>
        public string SessionID { get => _sessionID; set => _sessionID = value; }

        /// <summary>
        /// Discovered lazily through GetSchemaDataSet, so the connection must be Open on first
        /// access. DBMSVersion is tried first and ProviderVersion only when that gives no string; a
        /// non-null result is cached for the instance, while a null result is retried on the next
        /// read.
        /// </summary>
        public override string ServerVersion {
            get {
                if(_serverVersion == null) {
                    DataSet ds = GetSchemaDataSet(Schemas.DiscoverProperties, new object[] { "DBMSVersion" });
                    if(ds.Tables[0].Rows.Count > 0) {
                        _serverVersion = ds.Tables[0].Rows[0]["Value"] as string;
                    }

                    if(_serverVersion == null) {
                        ds = GetSchemaDataSet(Schemas.DiscoverProperties, new object[] { "ProviderVersion" });
                        if(ds.Tables[0].Rows.Count > 0) {
                            _serverVersion = ds.Tables[0].Rows[0]["Value"] as string;
                        }
                    }
                }
                return _serverVersion;
            }
        }

        /// <summary>
        /// Only the stored keyword changes; ConfigureProperties maps "Current Catalog" to the
        /// Catalog property, so the new database applies from the next request in the same session.
        /// </summary>
        public override void ChangeDatabase(string databaseName) {
            _connstrprops["Current Catalog"] = databaseName;
        }

        public override void Close() {
            Close(true);
        }

        /// <summary>
        /// With endSession true and a live session, sends an Execute with an EndSession header and
        /// no statement, turning any failure into a ConnectionException. Passing false keeps
        /// SessionID and cookies, so a later Open rejoins the same server session through a
        /// SessionHeader instead of beginning a new one.
        /// </summary>
        public void Close(bool endSession) {
            if(endSession && SessionID != null) {
                var envelope = new SoapEnvelope {
                    Headers = { new EndSessionHeader() },
                    Body = { CreateExecuteCommand(null) }
                };
                using(var req = CreateRequest(envelope)) {
                    using(var resp = SendRequest(req, envelope)) {
                        try {
                            CheckResponse(req, resp);
                        } catch(Exception ex) {
                            throw new ConnectionException("Error closing connection.", ex);
                        }
                    }
                }
            }
            // ResetState after this puts State back to Closed in both cases, which is what lets
            // Open run again, including after a Broken state.
            if(endSession) {
                SessionID = null;
                _sessionCookies = null;
            }
            ResetState();
        }

        private string _sessionID;
        private Dictionary<string, string> _sessionCookies;
        private string _serverVersion;
        /// <summary>
        /// Moves Closed to Connecting to Open through Open, to Broken when Open fails, and back to
        /// Closed through Close.
        /// </summary>
        private ConnectionState _state;
        public override ConnectionState State => _state;

        public override void Open() {
            // Opening requires Closed, so a Broken connection has to be closed before it can be
            // opened again.
            if(State != ConnectionState.Closed) {
                throw new InvalidOperationException();
            }
            try {
                _state = ConnectionState.Connecting;

                // Built by a local function so the Basic retry below can send an identical
                // envelope; CreateSessionHeader makes it begin a session, or rejoin one kept by
                // Close(false).
                SoapEnvelope CreateBeginSessionMessage() {
                    return new SoapEnvelope {
                        Headers = { CreateSessionHeader() },
                        Body = { CreateExecuteCommand() }
                    };
                }

                // True for a 401 whose WWW-Authenticate header offers the Basic scheme, e.g.
                // "Basic realm=...".
                bool IsBasicAuthException(HttpResponseMessage resp) {
                    return resp.StatusCode == HttpStatusCode.Unauthorized &&
                        resp.Headers.WwwAuthenticate.Any(l => l.Scheme == "Basic");
                }

                var envelope = CreateBeginSessionMessage();

                using(var req = CreateRequest(envelope)) {
                    using(var resp = SendRequest(req, envelope)) {
                        try {
                            // OnConnectionOpened marks the state Open before the body is read, and
                            // ReadSoapResponse then takes SessionID from the Session header
                            // element; a SOAP fault in the body still ends in Broken through the
                            // outer catch.
                            CheckResponse(req, resp);
                            OnConnectionOpened(resp);

                            ReadSoapResponse(resp);
                        } catch(Exception) when(IsBasicAuthException(resp)) {
                            // The exception filter is evaluated while CheckResponse's error is in
                            // flight, so only a Basic challenge is swallowed and any other failure
                            // propagates. The state stays Connecting, which triggers the retry
                            // below.
                            _authenticationType = AuthenticationTypes.Basic;
                        }
                    }
                }

                // Retries once with the Basic header; CreateRequest throws a ConnectionException
                // with RequiresLogon when User ID or Password is absent, and a second failure is
                // not caught here.
                if(State == ConnectionState.Connecting && _authenticationType == AuthenticationTypes.Basic) {
                    var newEnvelope = CreateBeginSessionMessage();
                    using(var req = CreateRequest(newEnvelope)) {
                        using(var resp = SendRequest(req, newEnvelope)) {
                            CheckResponse(req, resp);
                            OnConnectionOpened(resp);

                            ReadSoapResponse(resp);
                        }
                    }
                }

                // Final check that one of the attempts reached OnConnectionOpened.
                if(State != ConnectionState.Open) {
                    throw new InvalidOperationException("Not connected");
                }
            } catch {
                // Any failure, including one from the Basic retry, leaves the connection Broken
                // before rethrowing.
                _state = ConnectionState.Broken;
                throw;
            }
        }

        /// <summary>
        /// Without a session ID the request asks the server to begin a session; with one it joins
        /// that session.
        /// </summary>
        private SoapHeader CreateSessionHeader() {
            if(SessionID == null) {
                return new BeginSessionHeader();
            }
            return new TalmeVio.Data.AnalysisServices.Xmla.Soap.SessionHeader() {
                SessionId = SessionID
            };
        }

        /// <summary>
        /// A null command, or one with no text, yields an Execute without a statement, which Open,
        /// Close and Cancel use as the carrier for session headers or a Cancel command.
        /// </summary>
        private ExecuteCommand CreateExecuteCommand(XmlaCommand? xmlaCmd = null) {
            var cmd = new ExecuteCommand();
            if(xmlaCmd != null && xmlaCmd.CommandText != null) {
                cmd.Command = new StatementCommand(xmlaCmd.CommandText);
            }
            // Execute defaults to Native format, which ConfigureProperties pairs with TupleFormat
            // axes.
            ConfigureProperties(cmd, xmlaCmd?.Properties, defaultFormat: "Native");
            // A positive CommandTimeout overrides any Timeout property from the connection string
            // or command, e.g. 30 sends Timeout=30; SendRequest uses the same value for its HTTP
            // deadline.
            if(xmlaCmd!=null && xmlaCmd.CommandTimeout > 0) {
                cmd.Properties["Timeout"] = xmlaCmd.CommandTimeout;
            }
            return cmd;
        }

        /// <summary>
        /// Discover requests default to Tabular format so the reply is a rowset that ReadDataSet
        /// can load; each restriction is added by name in collection order.
        /// </summary>
        private DiscoverCommand CreateDiscoverCommand(string schemaName, IXmlaRestrictionCollection restrictions) {
            var cmd = new DiscoverCommand();
            ConfigureProperties(cmd, defaultFormat: "Tabular");
            cmd.RequestType = schemaName;
            foreach(var rest in restrictions) {
                cmd.Restrictions.Add(rest.Name, rest.Value);
            }
            return cmd;
        }

        /// <summary>
        /// Builds the XMLA property list for one request. Precedence runs connection string, then
        /// the command's own properties, then defaults: Content=SchemaData and the given Format
        /// only fill entries still absent.
        /// </summary>
        private void ConfigureProperties(XmlaCommandBase cmd, IXmlaPropertyCollection properties = null, String defaultFormat = "Native") {
            // Ordinal, case-sensitive keys: a command property "format" would sit beside "Format"
            // instead of replacing it.
            var props = new Dictionary<string, object>();
            foreach(var kvp in _connstrprops) {
                string propName;
                // Data Source is the endpoint URL, not an XMLA property, so it is dropped; "Locale
                // Identifier" becomes LocaleIdentifier through _knownProperties.
                if(kvp.Key.ToLower() == "data source") {
                    propName = null;
                } else if(!_knownProperties.TryGetValue(kvp.Key, out propName)) {
                    propName = kvp.Key.Replace(" ", "");
                }

                if(propName != null) {
                    props[propName] = kvp.Value;
                }
            }
            // Command properties overwrite connection-string values of the same name.
            if(properties != null) {
                foreach(IXmlaProperty prop in properties) {
                    props[prop.Name] = prop.Value;
                }
            }
            if(!props.ContainsKey("Content")) {
                props["Content"] = "SchemaData";
            }
            if(!props.ContainsKey("Format")) {
                props["Format"] = defaultFormat;
            }
            // For Native and Multidimensional formats AxisFormat is set to TupleFormat,
            // overwriting any value supplied earlier.
            if((string)props["Format"] == "Native" || (string)props["Format"] == "Multidimensional") {
                props["AxisFormat"] = "TupleFormat";
            }

            // Caller-supplied IDs win; a request ID is generated even without a current Activity,
            // in which case it is a GUID.
            if(SendActivityId) {
                Activity? activity = Activity.Current;
                if(activity != null && activity.IdFormat == ActivityIdFormat.W3C) {
                    if(!props.ContainsKey("DbpropMsmdActivityID")) {
                        props["DbpropMsmdActivityID"] = activity.TraceId.ToHexString();
                    }
                }

                if(!props.ContainsKey("DbpropMsmdRequestID")) {
                    string source;
                    props["DbpropMsmdRequestID"] = CreateRequestId(out source);
                }
            }

            foreach(var prop in props) {
                // Because && binds tighter than ||, a property is sent when _propInfos does not
                // know it, or when it is not "Read" and not excluded. UserName from "User ID" is
                // Read and dropped, Password is Write but excluded, and Catalog from "Current
                // Catalog" is ReadWrite and sent.
                if(!_propInfos.TryGetValue(prop.Key, out PropInfo info) || info.AccessType != "Read"
                    && !_propsExcludedFromPropertyList.Contains(info.Name)) {
                    cmd.Properties.Add(prop.Key, prop.Value);
                }
            }
        }

        /// <summary>
        /// Called only after a successful status check; cookies from this reply replace any earlier
        /// set and are attached to later requests.
        /// </summary>
        private void OnConnectionOpened(HttpResponseMessage resp) {
            _sessionCookies = GetSessionCookies(resp);
            _state = ConnectionState.Open;
        }

        private Dictionary<string, string> GetSessionCookies(HttpResponseMessage resp) {
            return GetSessionID(resp.Headers, "Set-Cookie");
        }

        /// <summary>
        /// Feeds every value of the named header into a CookieContainer for DataSourceUrl and
        /// returns the name/value pairs that container would send back to that URL. Returns null
        /// when the header is absent, which stops CreateRequest from adding a Cookie header.
        /// </summary>
        private Dictionary<string, string> GetSessionID(System.Net.Http.Headers.HttpHeaders headers, string headerName) {
            Dictionary<string, string> dict = null;
            if(headers.TryGetValues(headerName, out IEnumerable<string> locations)) {
                var url = new Uri(DataSourceUrl);
                var container = new CookieContainer();
                foreach(var location in locations) {
                    container.SetCookies(url, location);
                }

                dict = container
                    .GetCookies(url)
                    .Cast<Cookie>()
                    .ToDictionary(c => c.Name, c => c.Value);
            }
            return dict;
        }

        private static string CombineUrls(string url, string path) {
            if(!url.EndsWith("/")) {
                url += "/";
            }
            return url + path;
        }

        /// <summary>
        /// Process-wide allow-list read by ValidateRequestServer; an empty domain together with an
        /// empty list lets every host through.
        /// </summary>
        public static string SafeHttpAccessorDomain { get; set; }
        public static HashSet<string> SafeHttpAccessorDomainList { get; set; }

        /// <summary>
        /// Serialises the envelope once, logs it at Verbose level with every property it carries,
        /// and sets the XMLA HTTP headers around it.
        /// </summary>
        private HttpRequestMessage CreateRequest(SoapEnvelope envelope) {
            var req = CreateRequest(HttpMethod.Post);

            string body = envelope.Xml;

            _logger.Verbose("Sending request to {url} with content {xml}", req.RequestUri.ToString(), body);

            Net.AddUserAgent(req);

            req.Headers.Add("Accept", "text/xml");
            req.Headers.Add("Accept-Encoding", "gzip, deflate");
            req.Content = new StringContent(body);
            // StringContent sets its own text/plain content type, which is replaced by a bare
            // text/xml.
            req.Content.Headers.Remove("Content-Type");
            req.Content.Headers.Add("Content-Type", "text/xml");

            // SOAPAction follows the type of the first body element; a body of any other type gets
            // no SOAPAction.
            if(envelope.Body[0] is DiscoverCommand) {
                req.Content.Headers.Add("SOAPAction", "urn:schemas-microsoft-com:xml-analysis:Discover");
            } else if(envelope.Body[0] is ExecuteCommand) {
                req.Content.Headers.Add("SOAPAction", "urn:schemas-microsoft-com:xml-analysis:Execute");
            }

            // Checked again after the content is attached; the method overload above has already
            // validated the same host.
            ValidateRequestServer(req);

            return req;
        }

        private void ValidateRequestServer(HttpRequestMessage request) {
            // With no domain and no list set every host passes; otherwise the host must be the
            // domain itself, a subdomain of it (so "badexample.com" fails for "example.com") or listed.
            string host = request.RequestUri.Host;
            bool inDomain = SafeHttpAccessorDomain != "" && (host.Equals(SafeHttpAccessorDomain, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + SafeHttpAccessorDomain, StringComparison.OrdinalIgnoreCase));
            // A list alone also restricts: with no domain and a list holding "olap.example.com",
            // that host passes and "other.example.com" throws an InvalidOperationException without
            // a message.
            if((SafeHttpAccessorDomain != "" || SafeHttpAccessorDomainList.Count > 0) && !inDomain &&
                    !SafeHttpAccessorDomainList.Contains(host)) {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Builds a bare request to DataSourceUrl with the authentication and session-cookie
        /// headers every call needs.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method) {
            var req = new HttpRequestMessage(method, DataSourceUrl);
            if(_authenticationType == AuthenticationTypes.Basic) {
                // Both values come from the "User ID" and "Password" keywords; "PWD" is not read
                // here.
                if(UserID == null || Password == null) {
                    throw new ConnectionException($"No username/password specified.", ConnectionException.Reasons.RequiresLogon);
                }
                // Basic encoding turns "user:pass" into base64 of its ASCII bytes, giving "Basic
                // dXNlcjpwYXNz"; characters outside ASCII become '?' before encoding.
                var authHeader = UserID + ":" + Password;
                req.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.ASCII.GetBytes(authHeader)));
            } else if(_authenticationType == AuthenticationTypes.Bearer) {
                req.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer",
                    _bearerAccessToken);
            }

            // Cookies captured at Open are combined by the Join extension with "=" and ";" as
            // separators and sent on every later request.
            if(_sessionCookies != null) {
                var c = _sessionCookies.Join("=", ";");
                req.Headers.Add("Cookie", c);
            }

            ValidateRequestServer(req);

            return req;
        }

        /// <summary>
        /// Starts from the shared serialisation settings and ignores DTDs in server replies instead
        /// of processing them.
        /// </summary>
        private static XmlReaderSettings GetDefaultReadSettings() {
            var settings = SerialisableObject.GetDefaultReadSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;

            return settings;
        }

        /// <summary>
        /// Streams the reply through one XmlReader, matching local names only, so namespace
        /// prefixes do not matter. Header and Body flip a flag on both their start and end tags, so
        /// each flag is true only between them. Other start elements inside Header or Body go to
        /// the matching callback or are skipped with their subtree.
        /// </summary>
        private void ReadSoapResponse(HttpResponseMessage resp, Action<XmlReader> onHeader = null, Action<XmlReader> onBody = null) {
            XmlReaderSettings settings = GetDefaultReadSettings();
            bool inHeader = false;
            bool inBody = false;

            // Blocks on the content stream; the reader is disposed when parsing ends, while the
            // response stays owned by the caller.
            using(var r = XmlReader.Create(resp.Content.ReadAsStreamAsync().Result, settings)) {
                while(r.Read()) {
                    switch(r.LocalName) {
                        case "Fault":
                            // A Fault anywhere ends parsing; GetFaultException throws the wrapped
                            // server error.
                            throw GetFaultException(r);
                        case "Envelope":
                            break;
                        case "Header":
                            inHeader = !inHeader;
                            break;
                        case "Session":
                            // This is how a new session ID reaches the connection after Open; any
                            // later reply carrying a Session element replaces it.
                            SessionID = r.GetAttribute("SessionId");
                            break;
                        case "Body":
                            inBody = !inBody;
                            break;
                        default:
                            if(r.IsStartElement()) {
                                if(inHeader) {
                                    if(onHeader == null) {
                                        // Skip moves past the whole element so its children are
                                        // not matched against the cases above.
                                        r.Skip();
                                    } else {
                                        // The callback receives the reader on the start tag and
                                        // must consume that element itself; the loop continues
                                        // from wherever it leaves the reader.
                                        onHeader(r);
                                    }
                                } else if(inBody) {
                                    if(onBody == null) {
                                        r.Skip();
                                    } else {
                                        onBody(r);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one Discover in the current session and returns the rowset as a single-table
        /// DataSet; requires Open. The result stays null when the SOAP body holds no element, and
        /// when several are present the last one read wins.
        /// </summary>
        public DataSet GetSchemaDataSet(string schemaName, IXmlaRestrictionCollection restrictions) {
            if(this.State != ConnectionState.Open) { throw new InvalidOperationException(); }

            var envelope = new SoapEnvelope {
                Headers = { CreateSessionHeader() },
                Body = { CreateDiscoverCommand(schemaName, restrictions) }
            };
            DataSet ds = null;
            using(var req = CreateRequest(envelope)) {
                using(var resp = SendRequest(req, envelope)) {
                    CheckResponse(req, resp);

                    // Header content is skipped; each body element is handed to ReadDataSet.
                    ReadSoapResponse(resp, null, r => {
                        ds = ReadDataSet(r);
                    });
                }
            }
            return ds;
        }

        /// <summary>
        /// Order matters: OnBegin prepares the handler, ReadAll streams every row from the reader's
        /// current position into it, and OnEnd completes the table before it is wrapped. Values are
        /// read with the invariant culture, strings are left unparsed and captions unchanged.
        /// </summary>
        public DataSet ReadDataSet(XmlReader reader) {
            var tableReader = new RowsetDataTableReaderHandler();
            var rowReader = new RowsetXmlReader(CultureInfo.InvariantCulture, reader) {
                TryParseStrings = false,
                PrettifyFieldCaptions = false,
                Handler = tableReader
            };

            tableReader.OnBegin();
            rowReader.ReadAll();
            tableReader.OnEnd();

            var ds = new DataSet();
            ds.Tables.Add(tableReader.Table);
            return ds;
        }

        /// <summary>
        /// Converts a schema GUID and positional restriction values into an XMLA request type and
        /// named restrictions, then runs the string overload; ServerVersion, for instance, passes
        /// DiscoverProperties with the single value "DBMSVersion". Throws ArgumentException when
        /// the pair cannot be converted.
        /// </summary>
        public DataSet GetSchemaDataSet(Guid schema, object[] restrictions) {
            string schemaName;
            IXmlaRestrictionCollection collection;
            if(!XmlaDataAccessor.TryConvertRestrictions(schema, restrictions, CreateRestrictionCollection,
                out schemaName, out collection)) {
                throw new ArgumentException("Could not convert schema " + schema.ToString());
            }

            return GetSchemaDataSet(schemaName, collection);
        }

        private static IXmlaRestrictionCollection CreateRestrictionCollection() {
            return new XmlaRestrictionCollection();
        }

        /// <summary>
        /// BeginTransaction always throws NotSupportedException on this connection.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Commands created here are bound to this connection.
        /// </summary>
        protected override DbCommand CreateDbCommand() {
            return new XmlaCommand {
                Connection = this
            };
        }

        /// <summary>
        /// Sends the command and checks the HTTP status, then returns 0 without reading the
        /// response body.
        /// </summary>
        internal int ExecuteNonQuery(XmlaCommand cmd) {
            return ExecuteValue<int>(cmd, r => {
                return 0;
            });
        }

        /// <summary>
        /// Same path as ExecuteNonQuery; the result is an empty string and the response body is not
        /// parsed.
        /// </summary>
        internal object ExecuteScalar(XmlaCommand cmd) {
            return ExecuteValue<String>(cmd, r => {
                return "";
            });
        }

        /// <summary>
        /// Shared send path for commands whose result is taken from the raw response; requires
        /// Open. The response is disposed as soon as getValue returns, so getValue must finish any
        /// reading of it first.
        /// </summary>
        private T ExecuteValue<T>(XmlaCommand cmd, Func<HttpResponseMessage, T> getValue) {
            if(this.State != ConnectionState.Open) { throw new InvalidOperationException(); }
            var envelope = new SoapEnvelope {
                Headers = { CreateSessionHeader() },
                Body = { CreateExecuteCommand(cmd) }
            };
            using(var req = CreateRequest(envelope)) {
                using(var resp = SendRequest(req, envelope, cmd)) {
                    CheckResponse(req, resp);
                    return getValue(resp);
                }
            }
        }

        /// <summary>
        /// Returns a reader positioned inside the Execute result, leaving the rest of the reply to
        /// stream. Ownership of the response passes to the returned wrapper, so the caller disposes
        /// the wrapper to release it; on every other exit the finally block disposes both reader
        /// and response.
        /// </summary>
        internal XmlReader ExecuteXmlReader(XmlaCommand cmd) {
            if(this.State != ConnectionState.Open) { throw new InvalidOperationException(); }
            var envelope = new SoapEnvelope {
                Headers = { CreateSessionHeader() },
                Body = { CreateExecuteCommand(cmd) }
            };
            using(HttpRequestMessage req = CreateRequest(envelope)) {
                HttpResponseMessage resp = null;
                XmlReader r = null;
                // Starts true so any exception or fall-through disposes whatever was created.
                bool tidyDisposal = true;

                try {
                    resp = SendRequest(req, envelope, cmd);
                    CheckResponse(req, resp);

                    var settings = GetDefaultReadSettings();
                    // The reader has to outlive this method, so the envelope is walked inline
                    // instead of through ReadSoapResponse.
                    r = XmlReader.Create(resp.Content.ReadAsStreamAsync().Result, settings);
                    while(r.Read()) {
                        switch(r.LocalName) {
                            case "Fault":
                                throw GetFaultException(r);
                            case "Session":
                                SessionID = r.GetAttribute("SessionId");
                                break;
                            case "ExecuteResponse":
                                // Searches forward for the "return" element and raises
                                // DataException when the reply ends first.
                                bool found = false;
                                while(r.Read()) {
                                    if(r.LocalName == "return") {
                                        found = true;
                                        break;
                                    }
                                }
                                if(!found) {
                                    throw new TalmeVio.Data.Access.DataException("Could not find return element.");
                                }
                                // One further Read moves past the return start tag, so the
                                // caller's first node is the result content.
                                r.Read();
                                // From here the wrapper owns r and resp, so the finally block must
                                // leave them open.
                                tidyDisposal = false;
                                return new XmlResponseReaderWrapper(r, resp);
                        }
                    }
                } finally {
                    if(tidyDisposal) {
                        r?.Dispose();
                        resp?.Dispose();
                    }
                }
                // Reached when the reply ends with neither ExecuteResponse nor Fault; r and resp
                // have already been disposed by the finally block.
                throw new InvalidOperationException("Could not find ExecuteResponse");
            }
        }

        /// <summary>
        /// Sends one request synchronously with two cancellation sources linked into the token
        /// given to the client: a deadline, and a user-cancel source that Cancel reaches through
        /// _currentOperationCancellationTokenSource. The deadline is CommandTimeout in seconds, or
        /// 100 seconds when there is no command or it is below 1, so CommandTimeout 0 gives 100 and
        /// 45 gives 45.
        /// </summary>
        private HttpResponseMessage SendRequest(HttpRequestMessage req, SoapEnvelope envelope, XmlaCommand cmd = null) {
            int commandTimeout = cmd == null || cmd.CommandTimeout < 1 ? 100 : cmd.CommandTimeout;
            using(var commandTimeoutTokenSource = new CancellationTokenSource())
            using(var cancellingTokenSource = new CancellationTokenSource())
            using(var timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                commandTimeoutTokenSource.Token, cancellingTokenSource.Token)) {
                // The deadline clock starts here, before logging and the send.
                commandTimeoutTokenSource.CancelAfter(TimeSpan.FromSeconds(commandTimeout));
                try {
                    // Published so Cancel on another thread can abort the wait; the finally block
                    // clears it once the send returns or throws.
                    _currentOperationCancellationTokenSource = cancellingTokenSource;
                    string? activityIdOverride = null, requestIdOverride = null;
                    // Perf, suppliment logging with properties from the command.
                    if(envelope.Body[0] is XmlaCommandBase xmlaCmd) {
                        // Reads the correlation IDs that ConfigureProperties may have added so the
                        // send messages can include them.
                        activityIdOverride = xmlaCmd.Properties.TryGetValue("DbpropMsmdActivityID", out var v) ? v as string : null;
                        requestIdOverride = xmlaCmd.Properties.TryGetValue("DbpropMsmdRequestID", out var v2) ? v2 as string : null;
                    }
                    // Two templates keep the argument count matching the placeholders: three
                    // values when either ID is present, one otherwise.
                    string fullMessage = activityIdOverride != null || requestIdOverride != null ?
                        $"{nameof(XmlaConnection)} sending request to {{url}} with ActivityId {{XmlaActivityId}}, RequestId {{XmlaRequestId}}" :
                        $"{nameof(XmlaConnection)} sending request to {{url}}";
                    _logger.Information(fullMessage,
                        activityIdOverride != null || requestIdOverride != null ?
                            new object[] { req.RequestUri.ToString(), activityIdOverride, requestIdOverride } :
                            new object[] { req.RequestUri.ToString() });

                    using(var timer = _logger.InformationTimer(fullMessage,
                            activityIdOverride != null || requestIdOverride != null ?
                            new object[] { req.RequestUri.ToString(), activityIdOverride, requestIdOverride } :
                            new object[] { req.RequestUri.ToString() })) {
                        _logger.Information("Trace info: TraceId={TraceId:l}, SpanId={SpanId:l}");

                        try {
                            // Now use async variant to allow cancellation work
                            var resp = _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeoutTokenSource.Token).Result;
                            // ResponseHeadersRead returns once headers arrive, leaving the body
                            // unbuffered so ReadSoapResponse and ExecuteXmlReader can stream it.
                            return resp;
                        } catch(Exception ex) when(cancellingTokenSource.IsCancellationRequested) {
                            // The user-cancel filter is tested first, so when both sources have
                            // fired the failure is reported as a cancellation rather than a
                            // timeout.
                            throw new QueryCancelledException("Query cancelled by the user.", ex);
                        } catch(Exception ex) when(commandTimeoutTokenSource.IsCancellationRequested) {
                            throw new TimeoutException($"Request to {req.RequestUri} timed out after {commandTimeout} seconds.", ex);
                        } catch(Exception ex) {
                            // Other failures go to Net.WrapAndThrowResponseException; the bare
                            // rethrow keeps the original exception when that helper returns
                            // without throwing.
                            Net.WrapAndThrowResponseException(ex);
                            throw;
                        }
                    }
                } finally {
                    // Runs on success and on failure, so no token source outlives its request in
                    // the field.
                    _currentOperationCancellationTokenSource = null;
                }
            }
        }

        private void CheckResponse(HttpRequestMessage req, HttpResponseMessage resp) {
            if(resp.IsSuccessStatusCode) {
                return;
            }

            HttpStatusCode err = resp.StatusCode;
            string message = $"{resp.ReasonPhrase} ({(int)err}) from {req.RequestUri} ({req.Method})";
            string body = resp.Content.ReadAsStringAsync().Result;

            try {
                // EnsureSuccessStatusCode always throws at this point; it is used to obtain an
                // HttpRequestException to serve as the inner exception.
                resp.EnsureSuccessStatusCode();
            } catch(HttpRequestException hre) {
                var reqEx = new HttpRequestExceptionWithDetails(err, body, message, hre);

                // The error body may be HTML or empty instead of SOAP; parse errors fall into the
                // empty catch and leave the generic exception below.
                try {
                    XmlReaderSettings settings = GetDefaultReadSettings();
                    using(var r = XmlReader.Create(new StringReader(body), settings)) {
                        if(r.ReadToFollowing("Fault")) {
                            throw GetFaultException(r, reqEx);
                        }
                    }
                } catch { }

                // Status, body and message travel in HttpRequestExceptionWithDetails, wrapped by
                // DataProviderException.Create.
                throw DataProviderException.Create(DataProviderName, reqEx);
            }
        }

        /// <summary>
        /// Reads the fault at the reader's position through ReadFault and throws it wrapped by
        /// DataProviderException.Create.
        /// </summary>
        private Exception GetFaultException(XmlReader reader, Exception innerEx = null) {
            Exception ret = ReadFault(reader, innerEx);
            throw DataProviderException.Create(DataProviderName, ret);
        }

        /// <summary>
        /// The message joins fault code and fault string with one space. When the first detail
        /// entry is an XmlaSoapError its ErrorCode goes into an XmlaErrorResponseException; any
        /// other entry, or no detail at all, gives a plain XmlaException.
        /// </summary>
        private static Exception ReadFault(XmlReader reader, Exception innerEx = null) {
            var fault = new XmlaSoapFault();
            fault.ReadXml(reader);

            Exception ex = innerEx == null ? new Exception(fault.FaultCode + " " + fault.FaultString) :
                new Exception(fault.FaultCode + " " + fault.FaultString, innerEx);

            Exception ret;

            if(fault.Detail.Count > 0) {
                if(fault.Detail[0] is XmlaSoapError err) {
                    ret = new XmlaErrorResponseException(ex, err.ErrorCode);
                } else {
                    ret = new XmlaException(ex);
                }
            } else {
                ret = new XmlaException(ex);
            }

            return ret;
        }

        /// <summary>
        /// Source of the request currently waiting in SendRequest, or null between requests.
        /// </summary>
        private CancellationTokenSource? _currentOperationCancellationTokenSource = null;
        /// <summary>
        /// Needs an open connection with a session. It first aborts the local HTTP wait, then sends
        /// an Execute carrying a Cancel command under the session header.
        /// </summary>
        internal void Cancel(XmlaCommand cmd) {
            if(State != ConnectionState.Open || SessionID == null) { throw new InvalidOperationException(); }

            // Read once into a local so a concurrent clear of the field cannot turn the call into
            // a null dereference.
            var tokenSource = _currentOperationCancellationTokenSource;
            try {
                tokenSource?.Cancel();
            } catch(ObjectDisposedException) { } // It's possible that the parent thread has sets to null (or maybe just completes) after we grab the
                                                 // operation before we call cancel.  This should not cause an error however - as there was no operation
                                                 // in progress by the time we've raced to call cancel.

            var cancelSoapCommand = CreateExecuteCommand();
            // Replaces any statement; the envelope still carries the connection's properties from
            // CreateExecuteCommand.
            cancelSoapCommand.Command = new CancelCommand();
            var envelope = new SoapEnvelope {
                Headers = { CreateSessionHeader() },
                Body = { cancelSoapCommand }
            };
            // This request goes through SendRequest too, which publishes its own token source
            // while it runs.
            using(var req = CreateRequest(envelope)) {
                using(var resp = SendRequest(req, envelope)) {
                    CheckResponse(req, resp);

                    return;
                }
            }
        }

        /// <summary>
        /// Builds the MDX set "&lt;UniqueName&gt;.Children" and pages it through GetMembers, so
        /// "[Geo].[All]" becomes "[Geo].[All].Children".
        /// </summary>
        public IEnumerable<Dictionary<string, string>> GetMemberChildren(string UniqueName, long start, long count, string[] props) {
            string setMdx = UniqueName + ".Children";
            return GetMembers(setMdx, start, count);
        }

        /// <summary>
        /// Same as GetMemberChildren with ".Members", covering every member of a level.
        /// </summary>
        public IEnumerable<Dictionary<string, string>> GetLevelMembers(string UniqueName, long start, long count) {
            string setMdx = UniqueName + ".Members";
            return GetMembers(setMdx, start, count);
        }

        /// <summary>
        /// Runs an MDX query for the set in this connection's cube and returns one dictionary per
        /// member, keyed by schema-style column names, or an empty list when nothing comes back for
        /// the rows axis.
        /// </summary>
        private IEnumerable<Dictionary<string, string>> GetMembers(string setMdx, long start, long count) {
            // Wraps only when paging applies: start 10 and count 5 give
            // "Subset([Geo].[All].Children, 10, 5)", while start 0 with count int.MaxValue leaves
            // the set unchanged.
            if(start > 0 || count < int.MaxValue) {
                setMdx = string.Format("Subset({0}, {1}, {2})", setMdx, start, count);
            }

            // Requires a "Cube" keyword in the connection string, since the indexer throws
            // KeyNotFoundException otherwise. Closing brackets are doubled for the bracketed name,
            // so "Sales]X" becomes "[Sales]]X]".
            string cubeName = _connstrprops["Cube"] as string;
            string mdx = "select " + setMdx + " on 0, {} on 1 from [" + cubeName?.Replace("]", "]]") + "]";
            var memberInfoReader = new MemberInfoReader();
            // The query goes through ExecuteXmlReader, so the connection must be Open; the reader
            // is disposed before the collected members are used.
            using(var cmd = XmlaProviderFactory.Instance.CreateCommand(mdx, this))
            using(var reader = cmd.ExecuteXmlReader()) {
                // MemberInfoReader gathers members per axis as QueryReader walks the result.
                var qr = new QueryReader(CultureInfo.InvariantCulture, reader, new Connection(), new Alias.ConnectionAliasCollection()) {
                    Handler = memberInfoReader
                };
                qr.ReadAll();
            }
            // Only the first entry of the rows-axis list is projected.
            if(memberInfoReader.AxisMembers.TryGetValue(ReportDefinition.Axes.Rows, out var mems) && mems.Count>0) {
                
                // CHILDREN_CARDINALITY only says whether children exist (1 or 0), not how many,
                // and MEMBER_TYPE is always the regular type. The Select is lazy, so the
                // dictionaries are built when the caller enumerates.
                return mems[0].Select(mem => new Dictionary<string, string> {
                    ["MEMBER_UNIQUE_NAME"] = mem.UniqueName,
                    ["MEMBER_CAPTION"] = mem.Caption,
                    ["CHILDREN_CARDINALITY"] = (mem.HasChildren?1:0).ToString(CultureInfo.InvariantCulture),
                    ["LEVEL_NUMBER"] = mem.LevelNumber.ToString(CultureInfo.InvariantCulture),
                    ["LEVEL_UNIQUE_NAME"] = mem.LevelName,
                    ["MEMBER_TYPE"] = ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_REGULAR).ToString(CultureInfo.InvariantCulture)
                });
            }
            return new List<Dictionary<string, string>>();
        }
    }
}
