/*
 * Serves OLAP-style metadata and query results from a remote HTTP JSON service: it turns the
 * service's schemas, tables, columns and stored hierarchy definitions into cube, dimension,
 * hierarchy, level, measure and member rowsets, and turns reports into JSON query requests whose
 * responses are handed to reader handlers. Every HTTP call goes through CreateRequest, which picks
 * the root or tenant URL and the authentication headers from the API version and authentication
 * type. OnAfterSendSuccessful gathers Set-Cookie headers into a non-persisted XL3_SECURITYTOKEN
 * connection property that later requests send back. Schema JSON is fetched once per connection
 * and cached as serialized strings, and the metadata builders and hierarchy member loaders read
 * from that cache, loading members by running tabular queries back through this accessor. SQL
 * queries go to a nested PostgreSQL-based accessor on a derived relational connection, and
 * _currentQuery holds the convertor being run so Cancel can reach it.
 */
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using TalmeVio.Data.Sql.PostgreSQL;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Data.Britevio
{
	/// <summary>
	/// Members called here but not declared in this class, such as JsonRequest, StringRequest,
	/// CombineUrls, NoRetry and the metadata getters, come from the base accessor chain; this class
	/// supplies the service-specific hooks those helpers call back into.
	/// </summary>
	public class BritevioDataAccessor : HttpJsonDataAccessorBase
	{
		#region BritevioDataAccessor

		/// <summary>
		/// Indexes into the parts of a parsed member unique name: a three-part name such as
		/// [Tbl].[Col].[Val] has the dimension at 0, the hierarchy at 1 and the member name at 2,
		/// which is why GetMemberKey reads parts[2].
		/// </summary>
		internal const int MemUn_DimPartIdx = 0;
		internal const int MemUn_HierPartIdx = 1;
		internal const int MemUn_NamePartIdx = 2;

		/// <summary>
		/// Owned HTTP client wrapper, exposed to the base class through the HttpClient property;
		/// CreateHttpClient disposes any previous instance before replacing it, so no other
		/// reference to the old one should be kept.
		/// </summary>
		private IHttpClient _httpClient;

		/// <summary>
		/// The Measures dimension, hierarchy and level use these fixed names; RetrieveDimensions,
		/// RetrieveHierarchies and RetrieveLevels emit them ahead of every table-derived entry, and
		/// code elsewhere in this class compares DIMENSION_UNIQUE_NAME against
		/// MeasuresDimensionUniqueName to pick the measures branch.
		/// </summary>
		internal const string MeasuresDimensionUniqueName = "[Measures]";
		internal const string MeasuresDimensionCaption = "Measures";
		internal const string MeasuresHierarchyUniqueName = "[Measures]";
		internal const string MeasuresHierarchyCaption = "Measures";
		internal const string MeasuresLevelUniqueName = "[Measures].[MeasuresLevel]";
		internal const string MeasuresLevelCaption = "MeasuresLevel";
		internal const int AttrHierLevelNumber = 0;
		/// <summary>
		/// Marker name used as the last part of every non-measure hierarchy's DEFAULT_MEMBER;
		/// GetMemberCaptionPart maps it to the caption "All" and GetMemberUniqueNamePart keeps it
		/// verbatim instead of formatting it as data.
		/// </summary>
		internal const string DefaultMemberName = "XL3DefaultMember";
		internal const string DefaultMemberCaption = "All";
		internal const string TotalMemberSuffix = ".TotalMember";
		/// <summary>
		/// The suffixes keep user and parent-child hierarchy names apart from attribute
		/// hierarchies, which are named after the bare column; a column "Region" can yield both
		/// "Region" and "Region-ParentChildHierarchy" in the same table dimension.
		/// </summary>
		internal const string UserHierarchyNameSuffix = "-Hierarchy";
		internal const string ParentChildHierarchyNameSuffix = "-ParentChildHierarchy";
		/// <summary>
		/// End-of-row marker for user hierarchy rows, returned by GetEndOfRowIndicator;
		/// parent-child rows use null as their marker instead.
		/// </summary>
		internal const string NullCell = "XL3_NULL_CELL_VALUE";

		/// <summary>
		/// Keys of the single cached metadata row built by GetSchemaMetadata; each maps to a JSON
		/// string that GetSchema, GetSchemaDetails and GetSchemaHierarchies deserialize again on
		/// every call.
		/// </summary>
		private const string schemaFieldsDummyUniqueName = "schemaFields";
		private const string schemaDetailsDummyUniqueName = "schemaDetails";
		private const string schemaHierarchiesDummyUniqueName = "schemaHierarchies";

		/// <summary>
		/// Error code that TryGetExceptionErrorCodeImpl reports for logon failures and for
		/// unreadable responses on sessions that already hold an access token;
		/// ShouldRetryCommandImpl compares against it to decide whether to log in again.
		/// </summary>
		private const int ConnectionErrorCode = 1996553985;
		/// <summary>
		/// Numeric codes written as invariant strings into the DIMENSION_TYPE, LEVEL_TYPE and
		/// LEVEL_ORIGIN columns; UnknownType is the value the type lookups return when a type name
		/// is not recognised.
		/// </summary>
		private const int RegularDimensionType = 0;
		private const int MeasureDimensionType = 2;
		private const int UnknownType = -1;
		private const int RegularLevelType = 0;
		private const int UserDefinedLevelOrigin = 1;
		private const int AttributeLevelOrigin = 2;
		private const int DefaultLevelCardinality = 1000;
		/// <summary>
		/// Positions inside the Restrictions array handed to the rowset retrieval overrides;
		/// RetrieveOlapRowImpl reads the member unique name from position 8.
		/// </summary>
		private const int DimensionUniqueNameRestriction = 4;
		private const int MemberUniqueNameRestriction = 8;

		/// <summary>
		/// Case-insensitive comparers for the HierarchyMembers lookup dictionaries, so a caption or
		/// key lookup such as "north" finds "North"; the static constructor separately registers a
		/// case-sensitive comparer for member unique names in the application cache.
		/// </summary>
		internal static StringComparer UniqueNameComparer = StringComparer.CurrentCultureIgnoreCase;
		internal static StringComparer NameComparer = StringComparer.CurrentCultureIgnoreCase;
		internal static StringComparer CaptionComparer = StringComparer.CurrentCultureIgnoreCase;

		/// <summary>
		/// Convertor of the report currently being converted or executed; set before the work
		/// starts and cleared in a finally block so Cancel only reaches a live convertor.
		/// </summary>
		private ReportToTupleQueryConvertor _currentQuery;

		/// <summary>
		/// Accessor that runs SqlQuery and QueryModifier requests once
		/// ExecuteQueryReader(ITableQuery) has swapped in a relational connection.
		/// </summary>
		internal RelationalDataAccessor RelationalAccessor;

		/// <summary>
		/// Runs once per type, before any instance exists, so the member unique-name comparer is in
		/// place for this connection type before members are cached.
		/// </summary>
		static BritevioDataAccessor()
		{
			ApplicationCache.SetUniqueNameComparer(ConnectionType.Britevio, Schemas.Members, StringComparer.CurrentCulture);
		}

		/// <summary>
		/// The base gets null logger, user cache and alias collection; the constructor then creates
		/// the HTTP client and the relational accessor for the same culture.
		/// </summary>
		public BritevioDataAccessor(System.Globalization.CultureInfo currentCulture) : base(currentCulture, (ITalmeVioLogger)null, (IUserCache)null, (IConnectionAliasCollection)null)
		{
			CreateHttpClient();

			RelationalAccessor = new RelationalDataAccessor(currentCulture);
		}

		protected override IHttpClient HttpClient
		{
			get
			{
				return _httpClient;
			}
		}

		/// <summary>
		/// Safe to call again: an existing client is disposed and cleared before the new wrapper is
		/// assigned, so at most one client is held.
		/// </summary>
		private void CreateHttpClient()
		{
			if (_httpClient != null)
			{
				_httpClient.Dispose();
				_httpClient = null;
			}

			_httpClient = new HttpClientWrapper(Net.GetHttpClient(true, true));
		}

		/// <summary>
		/// Advertises SQL, DAX-style tabular and multidimensional queries; each kind is routed by
		/// the GetCommandText and ExecuteQueryReader overloads below.
		/// </summary>
		public override QueryTypes GetUsableQueryTypes(Connection Conn)
		{
			return QueryTypes.Sql | QueryTypes.Dax | QueryTypes.Multidimensional;
		}

		/// <summary>
		/// Builds the service root from the connection's Server value; new Uri throws
		/// UriFormatException when that value is not an absolute URI.
		/// </summary>
		private string GetRootUrl(Connection Conn)
		{
			var connUri = new Uri(Conn.Server.Value);
			// Only the scheme, host and port of the configured server are kept, so any path the
			// user entered is dropped before "britevio" is added.
			var britevioUri = new UriBuilder { Scheme = connUri.Scheme, Host = connUri.Host, Port = connUri.Port }.Uri;
			return CombineUrls(britevioUri.ToString(), "britevio");
		}

		/// <summary>
		/// Prefers the connection's Database value and falls back to the XL3_TENANT property; the
		/// result is null or empty when neither is set, and callers put it into paths and form
		/// fields as is.
		/// </summary>
		private string GetTenant(Connection Conn)
		{
			string tenant = Conn.Database.Value;
			if (tenant.IsNullOrEmpty())
			{
				Conn.Properties.TryGetValue("XL3_TENANT", out tenant);
			}
			return tenant;
		}

		/// <summary>
		/// The tenant URL is the root URL combined with a segment made of "!" followed by the
		/// tenant name.
		/// </summary>
		private string GetTenantUrl(Connection Conn)
		{
			string tenant = GetTenant(Conn);

			return CombineUrls(GetRootUrl(Conn), "!" + tenant);
		}

		/// <summary>
		/// OAuth tokens are requested from the root URL; every other authentication type uses the
		/// tenant URL.
		/// </summary>
		public override string GetSecurityTokenEndpoint(Connection Conn)
		{
			switch (Conn.AuthenticationType)
			{
				case AuthenticationTypes.OAuth:
					return GetRootUrl(Conn);
				default:
					return GetTenantUrl(Conn);
			}
		}

		/// <summary>
		/// PAT and OAuth connections use API version 2 and all others version 1; the version
		/// selects endpoint paths, paging, whether the tenant sits in the URL and whether table
		/// names carry the cube prefix.
		/// </summary>
		internal int GetApiVersion(Connection conn)
		{
			switch (conn.AuthenticationType)
			{
				case AuthenticationTypes.Pat:
				case AuthenticationTypes.OAuth:
					return 2;
				default:
					return 1;
			}
		}

		/// <summary>
		/// Only version 1 authentication types need the extra bearer token that GetAccessToken
		/// obtains from the isLoggedIn endpoint.
		/// </summary>
		internal bool RequiresAccessToken(Connection conn)
		{
			switch (conn.AuthenticationType)
			{
				case AuthenticationTypes.Pat:
				case AuthenticationTypes.OAuth:
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// Maps a logical endpoint name to a relative path: version 2 paths carry the tenant in the
		/// path, while version 1 paths rely on GetUrl choosing the tenant URL. "schema" needs the
		/// schema name in args[0], "validateFormula" has no version 2 path and returns null
		/// (ValidateFormula treats that as valid), and unknown names throw ArgumentException.
		/// </summary>
		private string GetEndpointPath(Connection conn, string endpointType, params string[] args)
		{
			var ver = GetApiVersion(conn);

			var tenant = GetTenant(conn);
			switch (endpointType)
			{
				case "query":
					switch (ver)
					{
						case 1:
							return "bff/v1/query";
						default:
							return $"api/v2/{tenant}/query";
					}
				case "schemas":
					switch (ver)
					{
						case 1:
							return "service/schema/getSchemas?pageSize=-1&pageNumber=0&ignoreStatus=true";
						default:
							return $"api/v2/{tenant}/schema/list?schemaType=ALL";
					}
				case "schema":
					string schema = args[0];
					switch (ver)
					{
						case 1:
							return $"service/schema/getSchemaFields?name={schema}&includeAdHocViews=true";
						default:
							return $"api/v2/{tenant}/schema/{schema}/list";
					}
				case "sqlConnection":
					return $"api/v2/{tenant}/configs/sqlConnection";
				case "validateFormula":
					switch (ver)
					{
						case 1:
							return "service/schema/validateFormula";
						default:
							return null;
					}
				default:
					throw new ArgumentException("Invalid endpointType");
			}
		}

		/// <summary>
		/// When overridden in derived classes, converts the provided exception to a custom exception type if required.
		/// </summary>
		/// <param name="originalEx">The exception to be checked for conversion.</param>
		/// <param name="newException">When the method returns, contains a newly constructed custom exception type that should be
		/// thrown instead, if initially populated with <c>null</c>; otherwise, the provided value is unchanged.</param>
		/// <returns>
		///     <c>true</c> if a custom exception was derived; otherwise, <c>false</c>.
		///</returns>
		protected override bool TryConvertException(Exception originalEx, out Exception newException)
		{
			newException = null;
			return false;
		}

		protected override RequestConfiguration CheckConfig(RequestConfiguration config)
		{
			// Lets callers pass null and get RequestConfiguration.Default instead.
			return config ?? RequestConfiguration.Default;
		}

		private RequestConfiguration MakeV2PagedRequestConfig(Connection conn, RequestConfiguration config)
		{
			// v2 endpoints only support POST requests
			// v2 returns a partial response when no paging info is specified
			// so we make a initial request with no paging information and no data to find out the total
			// which we we use to construct requests for the remaining pages
			config = CheckConfig(config).Clone();
			// Version 2 list endpoints are called with POST and a plain object body, which
			// CreateRequest serializes through JsonConvert to an empty JSON object.
			config.method = HttpMethod.Post;
			config.data = new Object();

			return config;
		}

		/// <summary>
		/// Keeps requesting pages while the merged count is below the first response's total. No
		/// further request is made when pageSize is 0, when the first page already holds the total,
		/// or when config.data is not a PagedRequest. Each round moves the offset forward by the
		/// limit, and merge returns the new count; returning int.MaxValue ends the loop. With
		/// pageSize 100 and total 250, pages follow at offsets 100 and 200, and the count goes 100,
		/// 200, 250.
		/// </summary>
		private void FetchAllPages<T>(Connection Conn, string path, RequestConfiguration config, T initialFetch, Func<T, T, int> merge) where T : PagedResponse
		{
			if (initialFetch.pageSize == 0 || initialFetch.pageSize >= initialFetch.total)
			{
				return;
			}

			if (!(config?.data is PagedRequest data))
			{
				return;
			}

			var count = initialFetch.pageSize;
			while (count < initialFetch.total)
			{
				data.offset += data.limit;

				var result = JsonRequest<T>(Conn, path, config);

				count = merge(initialFetch, result);
			}
		}

		/// <summary>
		/// Version 1 puts the tenant in the URL by default and version 2 does not; a "tenantInUrl"
		/// custom property overrides either, as the login and isLoggedIn calls do.
		/// </summary>
		private string GetUrl(Connection conn, string path, RequestConfiguration config)
		{
			var tenantInUrl = GetApiVersion(conn) == 1;
			if (config.customProperties != null && config.customProperties.TryGetValue("tenantInUrl", out string tenantInUrlValue))
			{
				tenantInUrl = SchemaStringToBool(tenantInUrlValue);
			}

			return CombineUrls(tenantInUrl ? GetTenantUrl(conn) : GetRootUrl(conn), path);
		}

		/// <summary>
		/// Builds every outgoing request: URL, standard headers, per-call headers, authentication,
		/// method and body, in that order. The caller's config must not be null here because its
		/// fields are read directly; CheckConfig is what substitutes the default.
		/// </summary>
		protected override HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config)
		{
			var url = GetUrl(conn, path, config);
			var request = new HttpRequestMessage { RequestUri = new Uri(url) };			
			
			// StringContent comes with its own text content type, so it is removed and replaced
			// with application/json.
			void SetJsonContent(string json)
			{
				request.Content = new StringContent(json);
				request.Content.Headers.Remove("Content-Type");
				request.Content.Headers.Add("Content-Type", "application/json");
			}

			var accept = config.accept ?? "application/json";
			request.Headers.Add("Accept", accept);
			request.Headers.Add("Accept-Encoding", "gzip, deflate");
			request.Headers.Add("Language", CurrentCulture.Name);
			request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(CurrentCulture.Name));

			if (config.headers != null)
			{
				foreach(var kvp in config.headers)
				{
					request.Headers.Add(kvp.Key, kvp.Value);
				}
			}

			// Requests with auth off, such as the login call, skip this block, which keeps
			// GetSessionCookie from calling itself through the login request.
			if (config.auth)
			{
				switch (conn.AuthenticationType)
				{
					case AuthenticationTypes.UsernamePassword:
					case AuthenticationTypes.Anonymous:
						// For session-based types the cookie string doubles as the session; the
						// XSRF token is copied from it into a header, and an access token is only
						// looked up once a cookie exists.
						if (config.useSession)
						{
							var cookie = GetSessionCookie(conn, path);
							if (!cookie.IsNullOrEmpty())
							{
								request.Headers.Add("Cookie", cookie);

								var xsrfToken = GetCookie(cookie, "XSRF-TOKEN");
								if (!xsrfToken.IsNullOrEmpty())
								{
									request.Headers.Add("X-XSRF-TOKEN", xsrfToken);
								}

								var accessToken = GetAccessToken(conn, path);
								if (accessToken != null)
								{
									request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
								}
							}
						}
						break;
					case AuthenticationTypes.Pat:
						// A personal access token is the connection password, sent as a bearer
						// token with no session.
						var token = conn.Password;
						request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
						break;
					case AuthenticationTypes.OAuth:
						// OAuth requests carry the token already stored in XL3_SECURITYTOKEN;
						// without it the request fails before anything is sent.
						if (!conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string oidcToken))
						{
							throw new InvalidOperationException("No access token");
						}

						request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oidcToken);
						break;
					default:
						throw new NotImplementedException($"{conn.AuthenticationType} AuthenticationType is not supported");
				}
			}


			request.Method = config.method;

			if (config.data != null)
			{
				// Key/value data, such as the login fields, is form-encoded. With dataType "json"
				// the data is already a JSON string (an MDX or DAX override) and is sent
				// unchanged, so it must be a string or the cast throws; anything else is
				// serialized with JsonConvert.
				if (config.data is IEnumerable<KeyValuePair<string, string>> qs)
				{
					request.Content = new FormUrlEncodedContent(qs);
				}
				else if (config.dataType == "json")
				{
					SetJsonContent((string)config.data);
				}
				else
				{
					SetJsonContent(JsonConvert.SerializeObject(config.data));
				}
			}

			return request;
		}

		/// <summary>
		/// Returns the cookie string to send, in this order: none for the login endpoint, the
		/// stored XL3_SECURITYTOKEN if present, a fresh login for UsernamePassword connections that
		/// require a password, and otherwise a ConnectionException with reason RequiresLogon.
		/// </summary>
		private string GetSessionCookie(Connection conn, string path)
		{
			// We can't set this as a property on connection open, because it then gets persisted
			if (path == "authservice/login")
			{
				// no login cookies for login endpoint
				return null;
			}

			// A stored cookie string is reused as is; it is cleared by CloseConnection, which
			// forces the next request back through login.
			if (conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var token))
			{ 
				return token;
			}

			if (conn.RequiresPassword.Value)
			{
				if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword)
				{
					// Logging in needs both a user ID and a password; a missing one becomes a
					// RequiresLogon ConnectionException so the caller can prompt for credentials.
					if (conn.UserID.IsNullOrEmpty() || conn.Password.IsNullOrEmpty())
					{
						throw new ConnectionException("No name/password found", ConnectionException.Reasons.RequiresLogon);
					}
					// Form fields for the login POST; CreateRequest form-encodes this dictionary
					// because it is a key/value sequence.
					var data = new Dictionary<string, string>
					{
						{"tenant", GetTenant(conn)},
						{"user", conn.UserID },
						{"pass", conn.Password }
					};

					// Auth and session are off so the login request does not look for a cookie
					// itself, and tenantInUrl false sends it to the root URL with the tenant in
					// the form data instead.
					var cfg = new RequestConfiguration
					{
						method = HttpMethod.Post,
						auth = false,
						useSession = false,
						data = data,

						customProperties = new Dictionary<string, string>
						{
							{"tenantInUrl", BoolToSchemaString(false) }
						}
					};
					
					// this will potentially change the securityToken connection property...
					using (NoRetry(conn))
						JsonRequest<LoggedInResponse>(conn, "authservice/login", cfg);

					// so we extract the value
					return conn.Properties["XL3_SECURITYTOKEN"];
				}

				// anything else requires the user to log-in to obtain a session
				throw new ConnectionException("No session found", ConnectionException.Reasons.RequiresLogon);
			}

			// Reached when the connection neither holds a cookie nor requires a password, so there
			// is no way to start a session.
			throw new ConnectionException("Connection not authenticated", ConnectionException.Reasons.RequiresLogon);
		}

		/// <summary>
		/// Returns null for authentication types that do not need the token and for the login and
		/// isLoggedIn endpoints themselves; otherwise it returns the cached XL3_AUTHTOKEN or
		/// fetches one from isLoggedIn and caches it.
		/// </summary>
		private string GetAccessToken(Connection conn, string path)
		{
			if (!RequiresAccessToken(conn))
			{
				return null;
			}

			if (path == "authservice/login" || path == "service/user/isLoggedIn")
			{
				// don't need an access token for these endpoints
				return null;
			}

			// We can't set this as a property on connection open, because it then gets persisted
			if (conn.Properties.TryGetValue("XL3_AUTHTOKEN", out var existingToken))
			{ 
				return existingToken;
			}

			var tenantInUrl = conn.AuthenticationType == AuthenticationTypes.OAuth;

			var cfg = new RequestConfiguration
			{ 
				customProperties = new Dictionary<string, string>
				{
					{"tenantInUrl",  BoolToSchemaString(tenantInUrl)}
				}
			};
			
			// The isLoggedIn call goes through CreateRequest like any other; the token read from
			// its response is stored on the connection as non-persisted, so it is reused for the
			// session but never saved with the connection.
			var response = JsonRequest<LoggedInResponse>(conn, "service/user/isLoggedIn", cfg);
			string accessToken = conn.Properties["XL3_AUTHTOKEN"] = response.accessToken;
			conn.Properties.NonPersistedKeys.Add("XL3_AUTHTOKEN");

			return accessToken;
		}

		/// <summary>
		/// Carries both tokens over to the derived connection and marks them non-persisted there
		/// too, so a copied connection shares the session without the tokens being saved.
		/// </summary>
		protected override void CopyLessSpecificConnectionSettings(Connection from, Connection to)
		{
			if (from.Properties.TryGetValue("XL3_AUTHTOKEN", out var token))
			{
				to.Properties["XL3_AUTHTOKEN"] = token;
				to.Properties.NonPersistedKeys.Add("XL3_AUTHTOKEN");
			}
			if (from.Properties.TryGetValue("XL3_SECURITYTOKEN", out var securityToken))
			{
				to.Properties["XL3_SECURITYTOKEN"] = securityToken;
				to.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
			}
			base.CopyLessSpecificConnectionSettings(from, to);
		}

		public override void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req, HttpResponseMessage resp)
		{
			// A request redirected to an error.html page is treated as a lost session; the
			// RequiresLogon exception is mapped to ConnectionErrorCode by
			// TryGetExceptionErrorCodeImpl, which lets the retry logic log in again.
			if (req.RequestUri.AbsolutePath?.EndsWith("/error.html", StringComparison.OrdinalIgnoreCase) ?? false)
			{
				var reason = conn.AuthenticationType == AuthenticationTypes.UsernamePassword ? ConnectionException.Reasons.RequiresLogon : ConnectionException.Reasons.RequiresLogon;

				throw new ConnectionException($"Unexpected response from {req.RequestUri}.", reason);
			}

			// Cookies are merged in a CookieContainer: the stored cookies are loaded first and the
			// new Set-Cookie values after them, so a new value replaces a stored one of the same
			// name. With "A=1; B=2" stored and "B=3" received, the stored string becomes
			// name=value pairs holding A=1 and B=3, joined with "; ".
			if (resp.Headers.TryGetValues("Set-Cookie", out var cookies))
			{
				var container = new CookieContainer();
				// Cookies are scoped to the URL this config resolves to for an empty path, so they
				// are read back for the same host they were set for.
				var url = new Uri(GetUrl(conn, "", config));

				if (conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string securityToken))
				{
					foreach (var c in securityToken.Split(';'))
					{
						container.SetCookies(url, c);
					}
				}

				foreach (var c in cookies)
				{
					container.SetCookies(url, c);
				}
				
				var allCookies = string.Join("; ", container.GetCookies(url).Cast<Cookie>().Select(c => c.Name + "=" + c.Value));

				conn.Properties["XL3_SECURITYTOKEN"] = allCookies;
				conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
			}
		}

		/// <summary>
		/// Logon failures on connections that carry credentials are retried for UsernamePassword
		/// and Anonymous after CloseConnection drops the tokens, so the retry logs in again; PAT
		/// failures are not retried because the same token would fail again. Every other case is
		/// left to the base class, which may change closeConnections.
		/// </summary>
		protected override bool ShouldRetryCommandImpl(Connection conn, Exception ex, out bool closeConnections)
		{
			// possibilities
			// - incorrect username/password -> 401 with html
			// - incorrect tenant name -> 400 with json
			// - nonexistent tenant -> gets through the first time, in some cases works, then fails with 400 with json later
			// - expired/invalid session -> 401 with html response

			closeConnections = true;

			if (TryGetExceptionErrorCodeImpl(conn, ex, out int errorCode) &&
				errorCode == ConnectionErrorCode &&
				conn.RequiresPassword.Value &&
				conn.UserID != null &&
				conn.Password != null
				)
			{
				if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword || conn.AuthenticationType == AuthenticationTypes.Anonymous)
				{
					CloseConnection(conn);
					return true;
				}

				if (conn.AuthenticationType == AuthenticationTypes.Pat)
				{
					return false;
				}
			}

			return base.ShouldRetryCommandImpl(conn, ex, out closeConnections);
		}

		protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
		{
			if (ex.FindException<ConnectionException>(cex => cex.Reason == ConnectionException.Reasons.RequiresLogon || cex.Reason == ConnectionException.Reasons.RequiresLogon) != null)
			{
				errorCode = ConnectionErrorCode;
				return true;
			}

			var ex2 = ex.FindException<JsonReaderException>();
			if (ex2 != null && ex2.LineNumber == 0 && ex2.LinePosition == 0 && ex2.Path=="")
			{
				// we probably got an html response (404 page) from britevio
				// this might not even be a login request, so don't retry...				
				if (conn.AuthenticationType == AuthenticationTypes.UsernamePassword && conn.Properties.ContainsKey("XL3_AUTHTOKEN"))
				{
					errorCode = ConnectionErrorCode;
					return true;
				}

				throw new ApplicationException("Invalid response from the server, please check the cluster is running.", ex);
			}

			return base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode);
		}

		public override object ExecuteNonQuery(Connection Conn, string Mdx)
		{
			throw new NotImplementedException();
		}

		public override Stream ExecuteQueryReader(Connection Conn, string Mdx)
		{
			throw new NotImplementedException();
		}

		public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
		{
			throw new NotImplementedException();
		}

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The service exposes no version here, so a fixed string is returned.
		/// </summary>
		public override string GetServerVersionString(Connection Conn)
		{
			return "1.0.0.0";
		}

		/// <summary>
		/// Derived less-specific connections keep their tokens; for any other connection both
		/// tokens are removed so the next request must authenticate again.
		/// </summary>
		protected override void CloseConnection(Connection Conn, bool keepSessions)
		{
			if (AnalysisServices.DataAccessorBase.LessSpecificConnection.IsLessSpecific(Conn))
			{
				return;
			}

			Conn.Properties.Remove("XL3_SECURITYTOKEN");
			Conn.Properties.Remove("XL3_AUTHTOKEN");
		}

		protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
		{

		}

		protected override object CreateConnectionObject(Connection Conn, AnalysisServices.DataAccessorBase.SessionHandling sessionHandling)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Builds the message from errorMessages joined by newlines when there are any, otherwise
		/// from whichever of error and message are non-null; with error "E" and message null the
		/// text is "E". errorObj must be a Response, which is the only shape IsError reports as an
		/// error.
		/// </summary>
		protected override Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex)
		{
			var resp = (Response)errorObj;
			var message =
				resp.errorMessages?.Length > 0 ?
					string.Join("\n", resp.errorMessages.Select(msg => msg.message)) :
					string.Join("\n", new[] { resp.error, resp.message }.Where(x => x != null));
			return new Access.DataException(message, ex);
		}

		/// <summary>
		/// SQL queries are rebuilt by the relational accessor; every other query type goes to the
		/// base.
		/// </summary>
		public override void RebuildQuery(ITableQuery Query)
		{
			if (Query is SqlQuery)
			{
				RelationalAccessor.RebuildQuery(Query);
			}
			else
			{
				base.RebuildQuery(Query);
			}
		}

		/// <summary>
		/// Tabular reports become the JSON request text, SQL queries go to the relational accessor,
		/// and other queries to the base.
		/// </summary>
		public override string GetCommandText(ITableQuery Query)
		{
			if (Query is TabularReport TabQry)
			{
				return GetCommandText(TabQry);
			}
			else if (Query is SqlQuery)
			{
				return RelationalAccessor.GetCommandText(Query);
			}
			else
			{
				return base.GetCommandText(Query);
			}
		}

		/// <summary>
		/// Returns the same serialized QueryRequest that ExecuteQueryReader(TabularReport) sends,
		/// indented, so the text can be fed back as a DaxOverride.
		/// </summary>
		public override string GetCommandText(TabularReport Report)
		{
			var convertor = new TabularQueryGenerator(this);
			var query = convertor.GenerateQuery(Report, out var typ);
			var request = convertor.GenerateRequest(Report.Connection, query);

			return JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// The convertor is published in _currentQuery while converting so Cancel can stop it, and
		/// cleared in finally even when conversion throws.
		/// </summary>
		public override string GetCommandText(Report Report)
		{
			var convertor = new ReportToTupleQueryConvertor(this, Report);
			try
			{
				_currentQuery = convertor;
				var tupleQry = convertor.Convert();

				var gen = new MultidimensionalQueryGenerator(this, _logger);
				var query = gen.GenerateQuery(tupleQry, out var typ);
				var request = gen.GenerateRequest(Report.Connection, query);

				return JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented);
			}
			finally
			{
				_currentQuery = null;
			}
		}

		/// <summary>
		/// One entry per dimension on the filter axis, pairing its unique name with the member
		/// unique names the query generator would filter on.
		/// </summary>
		public override List<(string hierarchy, List<string> members)> GetFilterHierarchiesAndMembers(Report Rep)
		{
			var results = new List<(string, List<string>)>();
			var mqg = new MultidimensionalQueryGenerator(this, _logger);
			foreach (var dim in Rep.Axes[Axes.Filters].Dimensions)
			{
				var members = mqg.GetMemberUniqueNames(dim);
				results.Add((dim.UniqueName, members.ToList()));
			}

			return results;
		}

		/// <summary>
		/// Tuple queries go straight to the generator path, while other reports go through
		/// ReportToTupleQueryConvertor; both run inside ExecuteCommandWithRetry so a logon failure
		/// can trigger re-login and a second attempt.
		/// </summary>
		public override void ExecuteQueryReader(Report Report, QueryReaderHandler Handler)
		{
			if (Report is TupleQuery<string> tupQry)
			{
				ExecuteCommandWithRetry(Report.Connection, _ => ExecuteTupleQueryQueryReader(tupQry, Handler));
			}
			else
			{
				ExecuteCommandWithRetry(Report.Connection, _ => ExecuteReportQueryReader(Report, Handler));
			}
		}

		private void ExecuteReportQueryReader(Report Report, QueryReaderHandler Handler)
		{
			using (_logger.DebugTimer("ExecuteReportQueryReader"))
			{
				// A report carrying an MDX override skips conversion and sends the override text
				// directly.
				if (! Report.MdxOverride.IsNullOrEmpty())
				{
					ExecuteReportQueryReaderImpl(Report, Handler);
				}
				else
				{
					// convert Report to TupleQuery<string>
					var convertor = new ReportToTupleQueryConvertor(this, Report);
					try
					{
						_currentQuery = convertor;
						convertor.ExecuteQueryReader(Handler);
					}
					finally
					{
						_currentQuery = null;
					}
				}
			}
		}

		private void ExecuteTupleQueryQueryReader(TupleQuery<string> tupQry, QueryReaderHandler Handler)
		{
			ExecuteReportQueryReaderImpl(tupQry, Handler);
		}

		/// <summary>
		/// Sends a multidimensional query and feeds the response to the handler: it builds the
		/// request from either the JSON override or the query generator, posts it to the query
		/// endpoint, decodes the result and picks a reader according to the generator's return
		/// type.
		/// </summary>
		private void ExecuteReportQueryReaderImpl(Report Report, QueryReaderHandler Handler)
		{
			// Stays -1 unless the measures hierarchy sits on rows or columns but not in the last
			// position there; only then is the handler wrapped to sort measure tuples. On an axis
			// of [Measures, Region] the index is 0, which is below Count - 1 = 1, so wrapping
			// happens; with [Region, Measures] it does not.
			int measureHierIdxOnAxis = -1;

			QueryReaderHandler WrapHandler(QueryReaderHandler originalHandler)
			{
				var handler = originalHandler;
				if (measureHierIdxOnAxis != -1)
				{
					handler = new MeasuresTuplesSortingHandler(handler, measureHierIdxOnAxis);
				}

				return handler;
			}

			// generate query
			MultidimensionalQueryGenerator.ReaderTypes returnType;

			QueryRequest qryRequest;
			Query qry;

			object data;
			string dataType;

			// An override is a complete JSON QueryRequest: it is parsed only to get the query
			// shape for the reader, while the original text is sent unchanged and always read as a
			// plain pivot table.
			if (!Report.MdxOverride.IsNullOrEmpty())
			{
				returnType = MultidimensionalQueryGenerator.ReaderTypes.PivotTable;
				qryRequest = JsonConvert.DeserializeObject<QueryRequest>(Report.MdxOverride);
				qry = qryRequest.query;
				data = Report.MdxOverride;
				dataType = "json";
			}
			else
			{
				var convertor = new MultidimensionalQueryGenerator(this, _logger);
				qry = convertor.GenerateQuery(Report, out returnType);
				qryRequest = convertor.GenerateRequest(Report.Connection, qry);
				data = qryRequest;
				dataType = null;

				var measureHierarchy = Report.MeasuresDimension;
				switch (measureHierarchy.Dimensions.Axis.ID)
				{
					case Axes.Columns:
					case Axes.Rows:
						int idxOfMeasureHierOnAxis = measureHierarchy.Dimensions.IndexOf(measureHierarchy);
						if (idxOfMeasureHierOnAxis < measureHierarchy.Dimensions.Count - 1)
						{
							measureHierIdxOnAxis = idxOfMeasureHierOnAxis;
						}
						break;
					default:
						break;
				}
			}

			// make request
			var config = new RequestConfiguration
			{
				method = HttpMethod.Post,
				data = data,
				dataType = dataType
			};

			ConfigureCommandRequest(config, Report.Connection);
			var requestPath = GetEndpointPath(Report.Connection, "query");

			_logger.Information("Running query {Query}", ToJson(config.data, false));

			QueryData<QueryDataCell> result;
			using (_logger.DebugTimer("Running query"))
			{
				// With stringify set, the server returns the result as a JSON string inside the
				// data field, so it is deserialized a second time into the typed result.
				if (qryRequest.stringify)
				{
					var resultS = JsonRequest<QueryResponse>(Report.Connection, requestPath, config);
					result = JsonConvert.DeserializeObject<QueryData<QueryDataCell>>(resultS.data);
				}
				else
				{
					result = JsonRequest<QueryData<QueryDataCell>>(Report.Connection, requestPath, config);
				}
			}

			UpdateQueryFromData(Report, result);

			// run reader
			var reader = new MultidimensionalQueryDataReader(this, Report);
			// Wrapping order matters: for the columns-only pivot the row suppressor sits
			// innermost, then the axis swap, then the measures sorter outermost; column-member
			// reads get the bare handler with no sorting.
			switch (returnType)
			{
				case MultidimensionalQueryGenerator.ReaderTypes.PivotTable:
				{
					QueryReaderHandler handler = WrapHandler(Handler);

					reader.ReadAll(qry, result, handler);
					break;
				}
				case MultidimensionalQueryGenerator.ReaderTypes.PivotTablePivoted:
				case MultidimensionalQueryGenerator.ReaderTypes.PivotTablePivotedColumnsOnly:
				{
					if (returnType == MultidimensionalQueryGenerator.ReaderTypes.PivotTablePivotedColumnsOnly)
					{
						// we can't have members on rows, so strip these out
						Handler = new RowSuppressingHandler(Handler);
					}

					QueryReaderHandler handler = WrapHandler(new SwapAxesHandler(Handler));

					reader.ReadAll(qry, result, handler);
					break;
				}
				case MultidimensionalQueryGenerator.ReaderTypes.ColumnMembers:
					reader.ReadColumnMembers(qry, result, Handler);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Tabular reports keep only the sorting and paging bits that were requested; with Sorting
		/// and Filtering requested, only Sorting is reported as supported.
		/// </summary>
		public override PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
		{
			if (query is TabularReport && query.PushDownOperations != null)
			{
				// we only support fully pushed down partitioned requests for tsql and remote queries
				return query.PushDownOperations.RequestedTypes & (PushDownOperations.Types.Sorting | PushDownOperations.Types.Paging);
			}

			return base.GetQuerySupportsPushdownOperations(query);
		}

		/// <summary>
		/// Tabular counterpart of ExecuteReportQueryReaderImpl: it builds the request from the DAX
		/// override or the tabular generator, posts it to the query endpoint and reads the result
		/// as a table or as a member list.
		/// </summary>
		public override void ExecuteQueryReader(TabularReport Query, RowsetReaderHandler Handler)
		{
			// generate query
			TabularQueryGenerator.ReaderTypes returnType;

			QueryRequest qryRequest;
			Britevio.Query qry;

			object data;
			string dataType;

			if (!Query.DaxOverride.IsNullOrEmpty())
			{
				returnType = TabularQueryGenerator.ReaderTypes.Table;
				qryRequest = JsonConvert.DeserializeObject<QueryRequest>(Query.DaxOverride);
				qry = qryRequest.query;
				data = Query.DaxOverride;
				dataType = "json";
			}
			else
			{
				var convertor = new TabularQueryGenerator(this);
				qry = convertor.GenerateQuery(Query, out returnType);
				// The generated request is both kept for its stringify flag and used as the
				// request body.
				data = qryRequest = convertor.GenerateRequest(Query.Connection, qry);
				dataType = null;
			}

			// make request
			var config = new RequestConfiguration
			{
				method = HttpMethod.Post,
				data = data,
				dataType = dataType
			};

			var requestPath = GetEndpointPath(Query.Connection, "query");

			_logger.Information("Running query {Query}", ToJson(config.data, false));

			QueryData<string> result;
			using (_logger.DebugTimer("Running query"))
			{
				if (qryRequest.stringify)
				{
					var resultS = JsonRequest<QueryResponse>(Query.Connection, requestPath, config);
					result = JsonConvert.DeserializeObject<QueryData<string>>(resultS.data);
				}
				else
				{
					result = JsonRequest<QueryData<string>>(Query.Connection, requestPath, config);
				}
			}

			UpdateQueryFromData(Query, result);

			// run reader
			var reader = new TabularQueryDataReader(this, Query.Connection);
			switch (returnType)
			{
				case TabularQueryGenerator.ReaderTypes.Table:
					reader.ReadAll(qry, result, Handler);
					break;
				case TabularQueryGenerator.ReaderTypes.Members:
					reader.ReadMembers(qry, result, Handler);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Copies the server's total row count onto the paging variable only when paging was
		/// actually pushed down, so a paged view can show the full size.
		/// </summary>
		private void UpdateQueryFromData<T>(ITableQuery query, QueryData<T> data)
		{
			if (query.PushDownOperations != null)
			{
				if (query.PushDownOperations.Paging != null && query.PushDownOperations.AppliedTypes.HasFlag(PushDownOperations.Types.Paging))
				{
					query.PushDownOperations.Paging.TotalSize = new IntVariable(data.totalRows);
				}
			}
		}

		/// <summary>
		/// Members of the measures hierarchy are filtered in memory: the level 0 members are
		/// matched on the requested property using the search type's wildcard predicate and the
		/// chosen case sensitivity. Other hierarchies go to the base search.
		/// </summary>
		public override List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy, MemberSearchParameters parameters, MemberProperty[] AdditionalProperties)
		{
			if (Hierarchy == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
			{
				var pred = WildcardHelper.GetPredicate(parameters.SearchType);
				var comp = parameters.CaseSensitivity == CaseSensitivities.Insensitive ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture;

				return GetLevelMembers(Conn, Hierarchy, 0).Where(m => pred(m[parameters.Property], parameters.Value, comp)).ToList();
			}

			return base.SearchMembers(Conn, Hierarchy, parameters, AdditionalProperties);

		}


		#region Not implemented overrides
		protected override void DoExecuteWritebackAsync(object args)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
		{
			throw new NotImplementedException();
		}
		#endregion

		/// <summary>
		/// Both public overloads resolve to a hierarchy and level number and page with start 0 and
		/// count int.MaxValue, which means all members.
		/// </summary>
		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
		{
			return GetLevelMembersImpl(Conn, UniqueName, 0, int.MaxValue);
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
		{
			var lvlProps = GetLevelProps(Conn, UniqueName);
			var hierUn = lvlProps["HIERARCHY_UNIQUE_NAME"];
			// Level numbers are stored as invariant-culture strings in the level rows, so they are
			// parsed back the same way.
			var lvlNr = int.Parse(lvlProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
			return GetLevelMembersImpl(Conn, hierUn, lvlNr, start, count);
		}

		protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
		{
			return GetLevelMembersImpl(Conn, Hierarchy, LevelNumber, 0, int.MaxValue);
		}

		private List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber, long start, long count)
		{
			var dimUn = this.GetHierProp(Conn, Hierarchy, "DIMENSION_UNIQUE_NAME");

			if (dimUn == MeasuresDimensionUniqueName)
			{
				return this.CreateMeasureMembers(Conn);
			}
			else
			{
				var lvlProps = GetLevelProps(Conn, Hierarchy, LevelNumber);
				var lvlUn = lvlProps["LEVEL_UNIQUE_NAME"];

				var hierProps = GetHierProps(Conn, Hierarchy);
				var origin = GetHierOrigin(hierProps);

				var members = new List<Dictionary<string, string>>();
				if (origin.IsParentChild || origin.IsUser)
				{
					var navigator = GetHierarchyMemberNavigator(Conn, Hierarchy);
					var mems = navigator
						.GetMembersAtLevel(LevelNumber)
						.Skip((int)start)
						.Take((int)count)
						.ToList();
					foreach (var m in mems)
					{
						var member = CreateMember(lvlUn, Hierarchy, dimUn, m);

						members.Add(member);
					}
				}
				else
				{
					// The parse only validates the level unique name; the parts themselves are not
					// used afterwards.
					if (!MdxParser.TryParseUniqueNameParts(lvlUn, out string[] lvlParts))
					{
						throw new MetadataException("Invalid level");
					}					
					var tblName = lvlProps["INC_TABLENAME"];
					var colName = lvlProps["INC_COLUMNNAME"];
					var dateHierName = lvlProps["INC_DATEHIERNAME"];
					var expr = lvlProps["INC_EXPRESSION"];
					// The column's source type decides both the typed value conversion and the
					// date format used in member names.
					var vals = GetColumnMembers(Conn, tblName, colName, expr, null, (int)start, (int)count);
					var dspType = lvlProps["INC_DATATYPE"];
					var dt = BritevioDataTypeToDataType(dspType);
					var fmt = GetMemberNameFormatString(dspType);
					foreach (var val in vals)
					{
						var member = CreateMember(lvlUn, Hierarchy, dimUn, dt, val, fmt);

						members.Add(member);
					}
				}
				this.AddCalculationsToLevel(Conn, Hierarchy, LevelNumber, members);

				FixMetadata(Conn, Schemas.Members, members);
				return members;
			}

		}

		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
		{
			return GetMemberChildrenImpl(Conn, UniqueName, 0, int.MaxValue);
		}

		/// <summary>
		/// Only user and parent-child hierarchies have children, taken from the cached member tree
		/// at the next level number; attribute members and leaves yield an empty list. The key
		/// lookup throws KeyNotFoundException when the unique name is not in the tree.
		/// </summary>
		protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
		{
			var memberProps = GetMemberProps(Conn, UniqueName);
			var hierProps = GetHierProps(Conn, memberProps["HIERARCHY_UNIQUE_NAME"]);
			var origin = GetHierOrigin(hierProps);
			if (origin.IsParentChild || origin.IsUser)
			{
				var mem = GetHierarchyMembers(Conn, hierProps).memberLookupByKey[UniqueName];
				var childMems = mem.children;
				if (childMems?.Count > 0)
				{
					var hierUn = hierProps["HIERARCHY_UNIQUE_NAME"];
					var dimUn = hierProps["DIMENSION_UNIQUE_NAME"];
					var lvlUn = GetLevelProp(Conn, hierUn, mem.lvlNo + 1, "LEVEL_UNIQUE_NAME");
					var members = childMems.Skip((int)start).Take((int)count).Select(c => CreateMember(lvlUn, hierUn, dimUn, c)).ToList();
					this.AddCalculationsToChildren(Conn, UniqueName, members);

					FixMetadata(Conn, Schemas.Members, members);
					return members;
				}
			}
			return new List<Dictionary<string, string>> { };
		}

		/// <summary>
		/// Looks up the level row for the member's level number so the caller only needs the
		/// hierarchy name.
		/// </summary>
		internal Dictionary<string, string> CreateMember(Connection conn, string hierUn, HierarchyMember m)
		{
			IMember<string> mem = m;
			var lvlProps = GetLevelProps(conn, hierUn, mem.LevelNumber);
			var lvlUn = lvlProps["LEVEL_UNIQUE_NAME"];
			var dimUn = lvlProps["DIMENSION_UNIQUE_NAME"];
			return CreateMember(lvlUn, hierUn, dimUn, m);
		}

		/// <summary>
		/// Builds a member row from a tree node; MEMBER_NAME and MEMBER_KEY both take the node
		/// name, and CHILDREN_CARDINALITY and XL3_HAS_CHILDREN both come from the child count,
		/// treating a null child list as zero.
		/// </summary>
		internal Dictionary<string, string> CreateMember(string lvlUn, string hierUn, string dimUn, HierarchyMember m)
		{
			IMember<string> mem = m;
			var member = CreateMetadataDictionary();
			member["MEMBER_UNIQUE_NAME"] = GetMemberUniqueName(hierUn, m);
			member["MEMBER_NAME"] = m.name;
			member["MEMBER_CAPTION"] = mem.Caption;
			member["LEVEL_UNIQUE_NAME"] = lvlUn;
			member["LEVEL_NUMBER"] = mem.LevelNumber.ToString(CultureInfo.InvariantCulture);
			member["MEMBER_TYPE"] = 1.ToString(CultureInfo.InvariantCulture);
			member["DIMENSION_UNIQUE_NAME"] = dimUn;
			member["HIERARCHY_UNIQUE_NAME"] = hierUn;
			member["CHILDREN_CARDINALITY"] = (m.children?.Count ?? 0).ToString(CultureInfo.InvariantCulture);
			member["PARENT_UNIQUE_NAME"] = m.parentMember == null ? null : GetMemberUniqueName(hierUn, m.parentMember);
			member["MEMBER_KEY"] = m.name;
			member["MEMBER_ORDINAL"] = null;
			member["XL3_HAS_CHILDREN"] = BoolToSchemaString((m.children?.Count ?? 0) > 0);
			return member;
		}

		/// <summary>
		/// Returns the unique name stored on the node when CreateHierarchyMember built it.
		/// </summary>
		internal static string GetMemberUniqueName(string hierUn, HierarchyMember m)
		{
			return m.un;
		}

		/// <summary>
		/// Turns a three-part unique name whose last part parses as a number back into a date
		/// member name, but only for date or timestamp attribute hierarchies: the number is read as
		/// an OLE Automation date and formatted with the member-name pattern. Any other name is
		/// returned unchanged.
		/// </summary>
		internal string GetKeyFromUniqueName(Connection conn, string un)
		{
			if (MdxParser.TryParseUniqueNameParts(un, out var parts) && parts.Length == 3 && double.TryParse(parts[2], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
			{
				var hierUn = AccessorBase.FixUniqueNameParts(new string[] { parts[0], parts[1] });
				var hier = GetHierProps(conn, hierUn);
				if (GetHierOrigin(hier).IsAttributeHierarchy)
				{
					var dspType = hier["INC_DATATYPE"];
					if (dspType == "date" || dspType == "timestamp")
					{
						hierUn = hier["HIERARCHY_UNIQUE_NAME"];
						var dt = DateTime.FromOADate(val);
						var fmt = GetMemberNameFormatString(dspType);
						var txt = dt.ToString(fmt, CultureInfo.InvariantCulture);
						return GetMemberUniqueName(hierUn, txt);
					}
				}
			}

			return un;
		}

		/// <summary>
		/// Pattern for dates inside member names; GetBritevioQueryFormatString returns the same
		/// patterns, and ConvertObjectToString picks one or the other depending on whether it
		/// renders a name or a query value. Other types get null, meaning default formatting.
		/// </summary>
		internal static string GetMemberNameFormatString(string britevioDataType)
		{
			switch (britevioDataType)
			{
				case "date":
					return "yyyy-MM-dd HH:mm:ss";
				case "timestamp":
					return "yyyy-MM-dd HH:mm:ss.fff";
			}

			return null;
		}
		internal static string GetBritevioQueryFormatString(string britevioDataType)
		{
			switch (britevioDataType)
			{
				case "date":
					return "yyyy-MM-dd HH:mm:ss";
				case "timestamp":
					return "yyyy-MM-dd HH:mm:ss.fff";
			}

			return null;
		}
		/// <summary>
		/// Names that already look like complete unique names are kept: those ending in "]." (the
		/// member for a null value, whose last part is empty) and total members. Everything else
		/// goes through the base.
		/// </summary>
		public override string FixMemberName(string Member, string Dimension)
		{
			// if it looks like a fixed unique name, assume we're fine...
			if (!Member.IsNullOrEmpty() && Member[0] == '[')
			{
				if (Member.EndsWith("].", StringComparison.OrdinalIgnoreCase) || Member.EndsWith(TotalMemberSuffix, StringComparison.OrdinalIgnoreCase))
				{
					return Member;
				}
			}

			return base.FixMemberName(Member, Dimension);
		}

		/// <summary>
		/// A bracketed name ending in "]." with at least one "].[" inside, such as one whose last
		/// part is empty, counts as a unique name even though the base check would reject it.
		/// </summary>
		public override bool IsMemberUniqueName(string Text)
		{
			// those are fixed unique names. The base implementation doesn't check this.
			if (!Text.IsNullOrEmpty() && Text[0] == '[' && Text.EndsWith("].", StringComparison.OrdinalIgnoreCase) && Text.Contains("].["))
			{
				return true;
			}

			return base.IsMemberUniqueName(Text);
		}

		/// <summary>
		/// The default member shows as "All", null shows as an empty caption, and any other value
		/// is formatted for the current culture.
		/// </summary>
		internal string GetMemberCaptionPart(DataTypes dt, object val)
		{
			if (val is string strval && strval == DefaultMemberName)
			{
				return DefaultMemberCaption;
			}

			return (val != null) ? DataTypeConversion.ToString(CurrentCulture, val, dt, null) : "";
		}

		/// <summary>
		/// Unique-name parts use the invariant culture and the type's format so they stay stable
		/// across user cultures; null stays null, which gives a unique name ending in ".".
		/// </summary>
		internal static string GetMemberUniqueNamePart(DataTypes dt, object val, string fmt)
		{
			if (val is string strval && strval == DefaultMemberName)
			{
				return strval;
			}

			return (val != null) ? DataTypeConversion.ToString(CultureInfo.InvariantCulture, val, dt, fmt) : null;
		}

		internal static string GetMemberUniqueName(string hierUn, string unPart)
		{
			var part = unPart == null ? null : AccessorBase.FixUniqueNamePart(unPart);
			return $"{hierUn}.{part}";
		}

		internal static string GetMemberKey(string un)
		{
			if (!MdxParser.TryParseUniqueNameParts(un, out var parts))
			{
				throw new MetadataException("Invalid unique name " + un);
			}

			return parts[2];
		}

		/// <summary>
		/// For a parent-child name the depth is the number of parts beyond the first three and the
		/// key is the last part; a five-part name has depth 2 and its fifth part as key.
		/// </summary>
		internal static string GetParentChildMemberKey(string un, out int depth)
		{
			if (!MdxParser.TryParseUniqueNameParts(un, out var parts))
			{
				throw new MetadataException("Invalid unique name " + un);
			}

			depth = parts.Length - 3;

			return parts[parts.Length - 1];
		}

		/// <summary>
		/// Returns every parsed part with the same depth rule, leaving the caller to walk the path.
		/// </summary>
		internal static string[] GetUserMemberKey(string un, out int depth)
		{
			if (!MdxParser.TryParseUniqueNameParts(un, out var parts))
			{
				throw new MetadataException("Invalid unique name " + un);
			}

			depth = parts.Length - 3;

			return parts;
		}

		internal static string GetTotalMemberUniqueName(string hierUn)
		{
			return hierUn + TotalMemberSuffix;
		}

		/// <summary>
		/// Resolves in this order: an existing unique name under the same hierarchy, the
		/// member-name rules for attribute hierarchies, then a caption, name or key match in the
		/// cached member tree. The measures hierarchy gets two more tries, and a failed search
		/// throws MetadataException.
		/// </summary>
		public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
		{
			// it's ok, this is already the unique name
			if (IsMemberUniqueName(CaptionOrKey) && CaptionOrKey.StartsWith(Hierarchy))
			{
				return CaptionOrKey;
			}

			// fix unique names for attribute hierarchies
			var origin = GetHierOrigin(Conn, Hierarchy);
			if (origin.IsAttributeHierarchy)
			{
				return FixMemberName(CaptionOrKey, Hierarchy);
			}

			// search by caption, then name, then key
			var hierarchyMembers = GetHierarchyMembers(Conn, Hierarchy);
			if (!hierarchyMembers.memberLookupByCaption.TryGetValue(CaptionOrKey, out var member) &&
				!hierarchyMembers.memberLookupByName.TryGetValue(CaptionOrKey, out member))
			{
				hierarchyMembers.memberLookupByKey.TryGetValue(CaptionOrKey, out member);
			}

			// Measure unique names are built from table-qualified query names, so a bare caption
			// or key is tried first as is and then prefixed with the cube name and a dot.
			if (member == null && Hierarchy == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
			{
				// if it's the measures hierarchy then it's probably not fully qualified
				var memUn = FixMemberName(CaptionOrKey, Hierarchy);
				hierarchyMembers.memberLookupByKey.TryGetValue(memUn, out member);
				if (member == null)
				{
					memUn = FixMemberName(Conn.Cube.Value + '.' + CaptionOrKey, Hierarchy);
					hierarchyMembers.memberLookupByKey.TryGetValue(memUn, out member);
				}
					
			}

			if (member == null)
			{
				throw new MetadataException("Could not find " + CaptionOrKey);
			}

			return GetMemberUniqueName(Hierarchy, member);
		}

		/// <summary>
		/// Builds a single member row from its unique name. Measures are looked up among the
		/// calculated measure rows, user and parent-child members in the cached tree, and attribute
		/// members are rebuilt from the text of the name; unknown names throw MetadataException.
		/// </summary>
		private Dictionary<string, string> CreateMember(Connection Conn, string un)
		{
			if (!MdxParser.TryParseUniqueNameParts(un, out var parts))
			{
				throw new MetadataException("Invalid unique name " + un);
			}

			// The measures hierarchy's unique name has one part, so only the first part is kept
			// for it; other hierarchies take the first two.
			var hierUn = un.StartsWith(MeasuresDimensionUniqueName) ? AccessorBase.FixUniqueNamePart(parts[0]) : AccessorBase.FixUniqueNameParts(new string[] { parts[0], parts[1] });
			var hierProps = GetHierProps(Conn, hierUn);
			var dm = hierProps["HIERARCHY_UNIQUE_NAME"];
			var di = hierProps["DIMENSION_UNIQUE_NAME"];

			var hierOrigin = GetHierOrigin(hierProps);
			if (di == MeasuresDimensionUniqueName)
			{
				var ret = this.CreateMeasureMembers(Conn).FirstOrDefault(m => m["MEMBER_UNIQUE_NAME"] == un);
				if (ret == null)
				{
					throw new MetadataException("Could not find measure " + un);
				}

				return ret;
			}
			else if (hierOrigin.IsParentChild || hierOrigin.IsUser)
			{
				if (!GetHierarchyMembers(Conn, dm).memberLookupByKey.TryGetValue(un, out var mem))
				{
					throw new MetadataException($"Could not find {un} in {dm}");
				}

				return CreateMember(Conn, dm, mem);
			}
			else
			{
				var props = GetLevelProps(Conn, dm, 0);
				var attrLvlUn = props["LEVEL_UNIQUE_NAME"];

				// A total member row has no value and an empty caption.
				if (un.EndsWith("]" + TotalMemberSuffix))
				{
					return CreateMember(attrLvlUn, dm, di, dm + TotalMemberSuffix, null, "");
				}
				else
				{
					_ = props["INC_TABLENAME"];
					_ = props["INC_COLUMNNAME"];
					var dataType = props["INC_DATATYPE"];
					object val;
					var dt = BritevioDataTypeToDataType(dataType);
					var usr = parts[2];
					// The default member marker is kept as text, while every other value is parsed
					// from invariant text into the column's type and formatted again, so numbers
					// and dates come back in canonical form.
					if (usr == DefaultMemberName)
					{
						val = usr;
					}
					else
					{
						val = DataTypeConversion.ObjectFromString(CultureInfo.InvariantCulture, usr, dt, null);
					}
					var fmt = GetMemberNameFormatString(dataType);
					return CreateMember(attrLvlUn, dm, di, dt, val, fmt);
				}
			}
		}

		/// <summary>
		/// Derives the unique-name part, the full unique name and the caption from one typed value,
		/// so all three stay consistent.
		/// </summary>
		private Dictionary<string, string> CreateMember(string lvlUn, string hierUn, string dimUn, DataTypes dt, object val, string fmt)
		{
			var unPart = GetMemberUniqueNamePart(dt, val, fmt);
			var un = GetMemberUniqueName(hierUn, unPart);
			var caption = GetMemberCaptionPart(dt, val);
			return CreateMember(lvlUn, hierUn, dimUn, un, unPart, caption);
		}

		/// <summary>
		/// Attribute members are always flat: level 0, no parent and no children.
		/// </summary>
		private Dictionary<string, string> CreateMember(string lvlUn, string hierUn, string dimUn, string un, string name, string cap)
		{
			var member = CreateMetadataDictionary();
			member["MEMBER_UNIQUE_NAME"] = un;
			member["MEMBER_NAME"] = name;
			member["MEMBER_CAPTION"] = cap;
			member["LEVEL_UNIQUE_NAME"] = lvlUn;
			member["LEVEL_NUMBER"] = 0.ToString(CultureInfo.InvariantCulture);
			member["MEMBER_TYPE"] = 1.ToString(CultureInfo.InvariantCulture);
			member["DIMENSION_UNIQUE_NAME"] = dimUn;
			member["HIERARCHY_UNIQUE_NAME"] = hierUn;
			member["CHILDREN_CARDINALITY"] = (0).ToString(CultureInfo.InvariantCulture);
			member["PARENT_UNIQUE_NAME"] = null;
			member["MEMBER_KEY"] = name;
			member["MEMBER_ORDINAL"] = null;
			member["XL3_HAS_CHILDREN"] = BoolToSchemaString(false);

			return member;
		}

		public override List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<string, object> Restrictions, int Start, int Count)
		{
			return GetColumnMembers(Conn, TableName, ColumnName, null, Restrictions, Start, Count);
		}

		/// <summary>
		/// Without an expression it selects the column together with a CountA aggregate of it; with
		/// an expression it selects a calculated member and a count of the expression. Start and
		/// Count go into the query as a page, and only the first field of each row, the member
		/// value, is returned.
		/// </summary>
		private List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, string Expression, Dictionary<string, object> Restrictions, int Start, int Count)
		{
			var report = new TabularReport
			{
				Connection = Conn
			};
			if (Expression == null)
			{
				report.SelectColumns.Add(new TableColumn(TableName, ColumnName));
				report.SelectColumns.Add(new ColumnAggregation(TableName, ColumnName, TabularAggregateTypes.CountA, null));
			}
			else
			{
				report.SelectColumns.Add(new TabularDefinition.CalculatedMember(Expression, "xl3_dummy1"));
				report.SelectColumns.Add(new CalculatedMeasure(null, $"count({Expression})", "xl3_dummy2"));
			}
			report.SelectFilter = new TablePage
			{
				Skip = new IntVariable(Start),
				Count = new IntVariable(Count)
			};

			var rdr = new RowsetReader();
			ExecuteQueryReader(report, rdr);

			return ((List<Object[]>)rdr.Rowset.Data).Select(row => row[0]).ToList();

		}

		/// <summary>
		/// Numeric fields default to a "num" format "0", dates to a "date" format "SHORT", and all
		/// other types get no default formats.
		/// </summary>
		private FieldFormat[] GetDefaultFormats(string dataType)
		{
			var dt = Properties.Column.GetDataType(dataType);
			switch (dt)
			{
				case DataTypes.Numeric:
					return new[]
					{
						new FieldFormat { type = "num", format = "0" }
					};
				case DataTypes.DateTime:
					return new[]
					{
						new FieldFormat { type = "date", format = "SHORT" }
					};
				default:
					return new FieldFormat[] { };
			}
		}

		/// <summary>
		/// Each session gets its own clone of the connection, named from the connection ID and
		/// session ID, so session state stays off the original connection.
		/// </summary>
		protected override void InitSession(Connection Conn, string key)
		{
			var clone = SessionConnection.CreateClone(Conn.Id + ":" + Conn.SessionID, Conn);
			m_Sessions[key] = clone;
		}

		protected override bool IsAdomdException(Exception ex)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// A response counts as an error when it has an error, a message or at least one entry in
		/// errorMessages; anything that is not a Response is not treated as an error.
		/// </summary>
		protected override bool IsError(object errorObj, HttpRequestExceptionWithDetails ex)
		{
			if (errorObj is Response response)
			{
				return response.error != null || response.message != null ||
					response.errorMessages?.Length > 0;
			}

			// should not get here
			return false;
		}

		/// <summary>
		/// Serves the root URL and the tenant directly; any other property goes to the base.
		/// </summary>
		public override string GetServerProp(Connection Conn, string Prop)
		{
			switch(Prop)
			{
				case "INC_ROOT_URL":
					return GetRootUrl(Conn);
				case "XL3_TENANT":
					var tenant = GetTenant(Conn);
					if (tenant.IsNullOrEmpty())
					{
						Conn.Properties.TryGetValue("XL3_TENANT", out tenant);
					}
					return tenant;
			}
			return base.GetServerProp(Conn, Prop);
		}

		/// <summary>
		/// Each schema rowset comes from the matching Retrieve method; member properties are
		/// answered with an empty list and other schemas throw.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			if (Schema == Schemas.Catalogs)
			{
				return RetrieveCatalogs(Conn);
			}
			else if (Schema == Schemas.Cubes)
			{
				return RetrieveCubes(Conn);
			}
			else if (Schema == Schemas.Dimensions)
			{
				return RetrieveDimensions(Conn);
			}
			else if (Schema == Schemas.Hierarchies)
			{
				return RetrieveHierarchies(Conn);
			}
			else if (Schema == Schemas.Levels)
			{
				return RetrieveLevels(Conn);
			}
			else if (Schema == Schemas.Measures)
			{
				return RetrieveMeasures(Conn);
			}
			else if (Schema == Schemas.MeasureGroups)
			{
				return RetrieveMeasureGroups(Conn);
			}
			else if (Schema == Schemas.MeasureGroupDimensions)
			{
				return RetrieveMeasureGroupDimensions(Conn);
			}
			else if (Schema == Schemas.Tables)
			{
				return RetrieveTables(Conn);
			}
			else if (Schema == Schemas.Columns)
			{
				return RetrieveColumns(Conn);
			}
			else if (Schema == Schemas.Sets)
			{
				return RetrieveSets(Conn);
			}
			else if (Schema == Schemas.MemberProperties)
			{
				// not implemented
				return new List<Dictionary<string, string>>();
			}

			throw new NotImplementedException();
		}

		/// <summary>
		/// Exactly one catalog is reported, named after the XL3_TENANT connection property; the
		/// indexer is used, so that property must be set.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
		{
			var tenant = conn.Properties["XL3_TENANT"];
			
			var catalog = CreateMetadataDictionary();
			catalog["CATALOG_NAME"] = tenant;
			catalog["XL3_CATALOG_CAPTION"] = tenant;
			catalog["DESCRIPTION"] = null;
			catalog["ROLES"] = null;
			catalog["DATE_MODIFIED"] = null;

			return new List<Dictionary<string, string>> { catalog };
		}

		/// <summary>
		/// Lists the service's schemas as cubes. Version 2 posts a paged request; each further
		/// page's schemas are appended, and an empty page stops the loop by returning int.MaxValue.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveCubes(Connection conn)
		{
			var ver = GetApiVersion(conn);
			var path = GetEndpointPath(conn, "schemas");
			RequestConfiguration config = null;
			if (ver > 1)
			{
				config = MakeV2PagedRequestConfig(conn, config);
			}

			var schemasResp = JsonRequest<SchemasResponse>(conn, path, config);

			FetchAllPages(conn, path, config, schemasResp,
				(all, page) =>
				{ 
					if (page.schemas.Length == 0)
					{
						// no more pages can stop
						return int.MaxValue;
					}
					all.schemas = all.schemas.ConcatArrays(page.schemas);
					return all.schemas.Length;
				});

			IEnumerable<Schema> schemaIE = schemasResp.schemas;

			// v2 returns all schema types, only schemaType 1 is kept.
			if (ver > 1)
			{
				schemaIE = schemaIE.Where(s => s.schemaType == 1);
			}

			var cubes = schemaIE.Select(schema =>
			{
				var cube = CreateMetadataDictionary();
				cube["CATALOG_NAME"] = conn.Database.Name;
				cube["CUBE_NAME"] = schema.name;
				// Schema type 0 is reported as a plain cube and any other type as a virtual cube;
				// with version 2 only type 1 survives the filter above, so every version 2 cube is
				// virtual.
				cube["CUBE_TYPE"] = schema.schemaType == 0 ? "CUBE" : "VIRTUAL CUBE";
				cube["IS_DRILLTHROUGH_ENABLED"] = BoolToSchemaString(true);
				cube["IS_WRITE_ENABLED"] = BoolToSchemaString(false);
				// The service gives no update time here, so the time of retrieval is reported.
				cube["LAST_DATA_UPDATE"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				cube["CUBE_CAPTION"] = schema.name;
				cube["DESCRIPTION"] = schema.description;
				cube["BASE_CUBE_NAME"] = null;
				// Keeps the service's schema ID with the cube row so it can be read back as a cube
				// property later.
				cube["INC_SCHEMA_ID"] = schema.id.ToString(CultureInfo.InvariantCulture);

				return cube;
			}).ToList();

			return cubes;
		}

		/// <summary>
		/// Qualifies a table with its schema name, in the same "schema.table" form that version 2
		/// table names take.
		/// </summary>
		private static string FixTableName(string schema, string table)
		{
			return $"{schema}.{table}";
		}

		/// <summary>
		/// One table row per schema table in schema order, with the index as its position. The
		/// caption drops a leading cube-name prefix: with cube "Sales", a label "Sales.Orders"
		/// becomes "Orders". A parent-child self-join found in the schema details fills the parent
		/// and child column properties.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveTables(Connection Conn)
		{
			var schema = GetSchema(Conn);
			var schemaDetails = GetSchemaDetails(Conn);

			var tables = schema.tables.Select((tbl, idx) =>
			{
				var pcJoin = schemaDetails?.joins?.FirstOrDefault(j => IsParentChildJoin(j, tbl.name));

				var dat = CreateMetadataDictionary();
				var capt = tbl.label ?? tbl.name;
				if (capt.StartsWith(Conn.Cube.Value + "."))
				{
					capt = capt.Substring(Conn.Cube.Value.Length + 1);
				}

				// Under version 2 both the name and the query name carry the cube name followed by
				// a dot, such as "Sales.Orders"; under version 1 the bare table name is used.
				dat["XL3_TABLE_NAME"] = GetName(Conn, tbl);
				dat["XL3_TABLE_CAPTION"] = capt;
				dat["XL3_TABLE_QUERY_NAME"] = GetQueryName(Conn, tbl);
				dat["XL3_TABLE_QUERY_NAME_UD"] = GetQueryName(Conn, tbl);
				dat["XL3_TABLE_INDEX"] = idx.ToString();

				dat["XL3_TABLE_HIDDEN"] = BoolToSchemaString(false);
				dat["XL3_KEY_COLUMN"] = null;
				dat["XL3_TABLE_CONTENTS"] = null;
				dat["XL3_TABLE_SUMMARY"] = null;
				dat["INC_PCHIER_PARENT_COL"] = pcJoin?.conditions[0].parent;
				dat["INC_PCHIER_CHILD_COL"] = pcJoin?.conditions[0].child;

				return dat;
			}).ToList();

			return tables;
		}


		/// <summary>
		/// One column row per schema column. A column with function "measure" is a measure (usage
		/// 2, otherwise 1), and a measure flagged as formula is a calculated measure whose source
		/// becomes INC_EXPRESSION. The default aggregate is Sum for numeric measures and CountA for
		/// all other measures.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveColumns(Connection Conn)
		{
			var schema = GetSchema(Conn);

			var cols = new List<Dictionary<string, string>>();
			foreach (var tbl in schema.tables)
			{
				cols.AddRange(tbl.columns.Select((col, idx) =>
				{
					var dat = CreateMetadataDictionary();
					var isMeasure = col.function == "measure";
					var isCalcMeasure = isMeasure && col.isformula;
					var qryColName = GetQueryName(Conn, tbl, col);
					TabularAggregateTypes? measureType = null;
					if (isMeasure)
					{
						var dataType = BritevioDataTypeToDataType(col.datatype);
						measureType = GetDefaultAggregateType(dataType);
					}

					dat["XL3_COLUMN_NAME"] = col.name;
					dat["XL3_COLUMN_CAPTION"] = col.label;
					dat["XL3_COLUMN_DATATYPE"] = GetDataType(col.datatype);
					dat["XL3_TABLE_NAME"] = GetName(Conn, tbl);
					dat["XL3_COLUMN_QUERY_NAME"] = col.name;
					dat["XL3_COLUMN_QUERY_NAME_UD"] = col.name;
					dat["XL3_TABLE_AND_COLUMN_QUERY_NAME"] = qryColName;
					dat["XL3_FORMAT_STRING"] = null;
					dat["XL3_ORDER_BY_COLUMN"] = null;
					dat["XL3_COLUMN_INDEX"] = idx.ToString();
					dat["XL3_COLUMN_HIDDEN"] = BoolToSchemaString(false);
					dat["XL3_COLUMN_USAGE"] = (isMeasure ? 2 : 1).ToString();
					dat["XL3_COLUMN_SUMMARY"] = null;
					dat["XL3_COLUMN_LONGDESC"] = col.description;
					dat["XL3_COLUMN_DISPLAYFOLDER"] = null;
					dat["XL3_COLUMN_DEF_AGG_FUNC"] = measureType?.ToString();
					dat["INC_DATATYPE"] = col.datatype;
					dat["INC_EXPRESSION"] = isCalcMeasure ? col.source : null;
					// Drops everything up to the first dot of the query name: under version 2
					// "Sales.Orders.Amount" gives "Orders.Amount", and under version 1
					// "Orders.Amount" gives "Amount".
					dat["INC_SCHEMALESS_TABLEANDCOLUMN"] = qryColName.Substring(qryColName.IndexOf('.') + 1);

					return dat;
				}));
			}

			return cols;
		}

		/// <summary>
		/// Sum for numbers, CountA for every other type, which counts values without needing them
		/// to be numeric.
		/// </summary>
		private static TabularAggregateTypes GetDefaultAggregateType(DataTypes dataType)
		{
			if (dataType == DataTypes.Numeric)
			{
				return TabularAggregateTypes.Sum;
			}
			else
			{
				return TabularAggregateTypes.CountA;
			}
		}

		/// <summary>
		/// Version 2 table names are prefixed with the cube name and a dot, which keeps tables of
		/// different schemas apart; version 1 adds no prefix.
		/// </summary>
		private string GetTablePrefix(Connection conn)
		{
			var ver = GetApiVersion(conn);
			switch (ver)
			{
				case 1:
					return null;
				default:
					return $"{conn.Cube.Value}.";
			}
		}

		private string GetName(Connection conn, Table tbl)
		{
			return GetTablePrefix(conn) + tbl.name;
		}

		private string GetQueryName(Connection conn, Table tbl)
		{
			return GetTablePrefix(conn) + tbl.name;
		}

		private string GetQueryName(Connection conn, Table tbl, Column col)
		{
			return GetQueryName(conn, tbl) + "." + col.name;
		}

		/// <summary>
		/// Adds the schemaless name to the properties the base matches by name, so references
		/// written without the cube prefix still find their column.
		/// </summary>
		protected override IEnumerable<string> TableColumnPropertiesToMatchByName
		{
			get
			{
				foreach (var v in base.TableColumnPropertiesToMatchByName)
				{
					yield return v;
				}

				yield return "INC_SCHEMALESS_TABLEANDCOLUMN";
			}
		}

		/// <summary>
		/// Splits at the last dot, then looks for the table by exact name or query name and,
		/// failing that, by a name ending in "." plus the given table. "Orders.Amount" against a
		/// version 2 table "Sales.Orders" misses exactly, matches by suffix and gives
		/// ("Sales.Orders", "Amount"); an unknown table is returned as written.
		/// </summary>
		protected override (string tableId, string columnId) SplitTableAndColumnName(Connection Conn, string TableAndColumnName)
		{
			var idx = TableAndColumnName.LastIndexOf('.');
			if (idx == -1)
			{
				throw new MetadataException("Invalid TableAndColumn Name");
			}

			var tableName = TableAndColumnName.Substring(0, idx);
			var columnName = TableAndColumnName.Substring(idx + 1);

			var tables = GetTables(Conn, false);
			var tbl = tables.FirstOrDefault(t => string.Equals(t["XL3_TABLE_NAME"], tableName, StringComparison.OrdinalIgnoreCase) || string.Equals(t["XL3_TABLE_QUERY_NAME"], tableName, StringComparison.OrdinalIgnoreCase));
			if (tbl == null)
			{
				tbl = tables.FirstOrDefault(t => t["XL3_TABLE_NAME"].EndsWith("." + tableName, StringComparison.OrdinalIgnoreCase) || t["XL3_TABLE_QUERY_NAME"].EndsWith("." + tableName, StringComparison.OrdinalIgnoreCase));
			}

			if (tbl != null)
			{
				tableName = tbl["XL3_TABLE_NAME"];
			}
			return (tableName, columnName);
		}

		/// <summary>
		/// The Measures dimension always comes first with ordinal 0; after it, each table that has
		/// at least one hierarchy becomes a regular dimension named after the table, with
		/// consecutive ordinals.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveDimensions(Connection Conn)
		{
			var dimensions = new List<Dictionary<string, string>>();

			var di = 0;

			var metaDim = CreateMetadataDictionary();
			metaDim["DIMENSION_UNIQUE_NAME"] = MeasuresDimensionUniqueName;
			metaDim["DIMENSION_NAME"] = MeasuresDimensionCaption;
			metaDim["DIMENSION_CAPTION"] = MeasuresDimensionCaption;
			metaDim["DESCRIPTION"] = null;
			metaDim["DEFAULT_HIERARCHY"] = metaDim["XL3_DEFAULT_HIERARCHY"] = MeasuresHierarchyUniqueName;
			metaDim["DIMENSION_TYPE"] = MeasureDimensionType.ToString(CultureInfo.InvariantCulture);
			metaDim["DIMENSION_ORDINAL"] = di.ToString(CultureInfo.InvariantCulture);
			metaDim["INC_TABLENAME"] = null;
			dimensions.Add(metaDim);
			di++;


			foreach (var tbl in GetTables(Conn, false))
			{
				var tblname = tbl["XL3_TABLE_NAME"];
				var caption = tbl["XL3_TABLE_CAPTION"];
				var dim = AccessorBase.FixUniqueNamePart(tblname);

				var tblHiers = GetDimHiers(Conn, dim);
				if (tblHiers.Count > 0)
				{
					// The default hierarchy is chosen in this order: one flagged INC_ISDEFAULT,
					// the first user hierarchy, the first parent-child hierarchy, then the
					// hierarchy with ordinal 0. First throws if none of these exists.
					var defHier = tblHiers.FirstOrDefault(h => h.TryGetValue("INC_ISDEFAULT", out string val) && SchemaStringToBool(val))
						?? tblHiers.FirstOrDefault(h => GetHierOrigin(h).IsUser)
						?? tblHiers.FirstOrDefault(h => GetHierOrigin(h).IsParentChild)
						?? tblHiers.First(h => int.Parse(h["HIERARCHY_ORDINAL"], CultureInfo.InvariantCulture) == 0);

					var metaDims = CreateMetadataDictionary();
					metaDims["DIMENSION_UNIQUE_NAME"] = dim;
					metaDims["DIMENSION_NAME"] = tblname;
					metaDims["DIMENSION_CAPTION"] = caption;
					metaDims["DESCRIPTION"] = null;
					metaDims["DEFAULT_HIERARCHY"] = metaDims["XL3_DEFAULT_HIERARCHY"] = defHier["HIERARCHY_UNIQUE_NAME"];
					metaDims["DIMENSION_TYPE"] = RegularDimensionType.ToString(CultureInfo.InvariantCulture);
					metaDims["DIMENSION_ORDINAL"] = di.ToString(CultureInfo.InvariantCulture);
					metaDims["INC_TABLENAME"] = tblname;
					dimensions.Add(metaDims);
					di++;
				}
			}

			return dimensions;
		}

		/// <summary>
		/// INC_MAXLEVEL is not part of the dimension rowset; it is computed on demand through
		/// GetMaxLevel and handed out through GetCustomProp.
		/// </summary>
		public override string GetDimProp(Connection Conn, string UniqueName, string Prop)
		{
			if (Prop == "INC_MAXLEVEL")
			{
				return GetCustomProp(Conn, Schemas.Dimensions, UniqueName, DimensionUniqueNameRestriction, Prop, props => GetMaxLevel(Conn, props).ToString(CultureInfo.InvariantCulture));
			}
			return base.GetDimProp(Conn, UniqueName, Prop);
		}

		/// <summary>
		/// Columns that mark a flattened parent-child table; they are skipped when building
		/// parent-child hierarchies, and a table with both is treated as flat.
		/// </summary>
		private static IEnumerable<string> SystemColumnNames
		{
			get
			{
				yield return LevelColumnName;
				yield return LeafColumnName;
			}
		}

		private const string LevelColumnName = "_LVL";
		private const string LeafColumnName = "_LEAF";

		/// <summary>
		/// Reads the _LVL column sorted ascending and returns the last row's value, the deepest
		/// level: values 0, 1 and 2 give 2. The value arrives as a double and is cast to int.
		/// </summary>
		private int GetMaxLevel(Connection conn, Dictionary<string, string> props)
		{
			var report = new TabularReport { Connection = conn };
			report.SelectColumns.Add(new TableColumn(props["INC_TABLENAME"], LevelColumnName) { SortOrder = MemberSortOrders.Ascending });
			var rdr = new RowsetReader();

			ExecuteQueryReader(report, rdr);
			var data = ((List<Object[]>)rdr.Rowset.Data);
			var last = data.Count - 1;
			return (int)(double)data[last][0];
		}

		/// <summary>
		/// Builds the hierarchy rowset. The Measures hierarchy comes first; then, for each table,
		/// its user hierarchies, then one parent-child hierarchy per eligible column when the table
		/// has a self-join or flat level columns, then one attribute hierarchy per measure and per
		/// column, each followed by one hierarchy per date-hierarchy level of that column.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveHierarchies(Connection Conn)
		{
			var schema = GetSchema(Conn);
			var schemaDetails = GetSchemaDetails(Conn);
			var hiers = new List<Dictionary<string, string>>();

			var hierOrd = 0;

			// The Measures default member is the measure whose unique name sorts first, or null
			// when there are no table measures.
			var anyMeasure = RetrieveTableMeasures(Conn).OrderBy(m => m["MEASURE_UNIQUE_NAME"]).FirstOrDefault();

			// Converts a hierarchy's type name to a dimension type code; empty or unknown names
			// give the regular type.
			int GetDimType(string type)
			{
				if (type.IsNullOrEmpty())
					return RegularDimensionType;

				var dt = Properties.Dimension.Types.GetType(type);
				if (dt != UnknownType)
				{
					return dt;
				}

				return RegularDimensionType;
			}

			var metaHier = CreateMetadataDictionary();
			metaHier["HIERARCHY_UNIQUE_NAME"] = MeasuresHierarchyUniqueName;
			metaHier["DIMENSION_UNIQUE_NAME"] = MeasuresDimensionUniqueName;
			metaHier["HIERARCHY_NAME"] = MeasuresHierarchyCaption;
			metaHier["HIERARCHY_CAPTION"] = MeasuresHierarchyCaption;
			metaHier["DESCRIPTION"] = null;
			metaHier["DIMENSION_TYPE"] = MeasureDimensionType.ToString(CultureInfo.InvariantCulture);
			metaHier["HIERARCHY_ORDINAL"] = hierOrd.ToString(CultureInfo.InvariantCulture);
			metaHier["DEFAULT_MEMBER"] = anyMeasure?["MEASURE_UNIQUE_NAME"];
			metaHier["ALL_MEMBER"] = null;
			metaHier["HIERARCHY_ORIGIN"] = AccessorBase.GetHierOrigin(false, false).ToString(CultureInfo.InvariantCulture);
			metaHier["HIERARCHY_CARDINALITY"] = 1.ToString(CultureInfo.InvariantCulture);
			metaHier["INC_TABLENAME"] = null;
			metaHier["INC_COLUMNNAME"] = null;
			metaHier["INC_EXPRESSION"] = null;
			metaHier["INC_DATEHIERNAME"] = null;
			metaHier["INC_DATATYPE"] = null;
			hiers.Add(metaHier);
			hierOrd++;
				
			foreach (var tbl in GetTables(Conn, false))
			{
				var tblname = tbl["XL3_TABLE_NAME"];
				var tblqryname = tbl["XL3_TABLE_QUERY_NAME"];
				var tblDt = schema.tables.FirstOrDefault(t => t.name == tblname);
				var columns = GetTableColumns(Conn, tbl["XL3_TABLE_NAME"], false).OrderBy(c => int.Parse(c["XL3_COLUMN_INDEX"], CultureInfo.InvariantCulture));
				var tableMeasures = GetTableMeasures(Conn, tblname, false).Where(col => col["XL3_COLUMN_DEF_AGG_FUNC"] != null).OrderBy(c => int.Parse(c["XL3_COLUMN_INDEX"], CultureInfo.InvariantCulture));
				var tblcaption = tbl["XL3_TABLE_CAPTION"];
				var tablenm = AccessorBase.FixUniqueNamePart(tblname);

				string path = null;

				// Ordinals restart at 0 for each table, so they order hierarchies within one
				// dimension only.
				hierOrd = 0;
				var defHierSet = false;
				foreach (var customHier in GetHierarchiesForTable(Conn, tblname))
				{
					var hiernm = customHier.name + UserHierarchyNameSuffix;
					var hierUn = tablenm + '.' + AccessorBase.FixUniqueNamePart(hiernm);

					var dim = CreateMetadataDictionary();
					dim["HIERARCHY_UNIQUE_NAME"] = hierUn;
					dim["DIMENSION_UNIQUE_NAME"] = tablenm;
					dim["HIERARCHY_NAME"] = hiernm;
					dim["HIERARCHY_CAPTION"] = customHier.label;
					dim["DESCRIPTION"] = null;
					dim["DIMENSION_TYPE"] = GetDimType(customHier.type).ToString(CultureInfo.InvariantCulture);
					dim["HIERARCHY_ORDINAL"] = hierOrd.ToString(CultureInfo.InvariantCulture);
					dim["DEFAULT_MEMBER"] = dim["HIERARCHY_UNIQUE_NAME"] + '.' + AccessorBase.FixUniqueNamePart(DefaultMemberName);
					dim["ALL_MEMBER"] = null;
					dim["HIERARCHY_ORIGIN"] = AccessorBase.GetHierOrigin(false, false).ToString(CultureInfo.InvariantCulture);
					dim["HIERARCHY_CARDINALITY"] = int.MaxValue.ToString(CultureInfo.InvariantCulture);
					dim["HIERARCHY_DISPLAY_FOLDER"] = path;
					dim["INC_TABLENAME"] = tblname;
					dim["INC_COLUMNNAME"] = null;
					dim["INC_DATEHIERNAME"] = null;
					dim["INC_EXPRESSION"] = null;
					dim["INC_DATATYPE"] = null;
					// Only the first user hierarchy flagged as default gets INC_ISDEFAULT, which
					// RetrieveDimensions prefers when choosing the default hierarchy.
					if (!defHierSet && customHier.isDefault)
					{
						dim["INC_ISDEFAULT"] = BoolToSchemaString(true);
						defHierSet = true;
					}

					hiers.Add(dim);

					hierOrd++;
				}

				// A single-condition equality join from the table to itself marks a parent-child
				// table; pcCol is then the column on the child side of that join.
				var pcJoin = schemaDetails?.joins?.FirstOrDefault(j => IsParentChildJoin(j, tblqryname));

				//columns where parent-child join child matches the final level of our optimal parent child hierarchy
				var pcCol = pcJoin == null ? null : columns.FirstOrDefault(col => col["XL3_TABLE_AND_COLUMN_QUERY_NAME"] == pcJoin.conditions[0].child);
				// Both _LVL and _LEAF columns must be present for the table to count as a
				// flattened parent-child table.
				var isFlat = columns.Count(col => col["XL3_COLUMN_NAME"] == LevelColumnName || col["XL3_COLUMN_NAME"] == LeafColumnName) == 2;

				bool addSelfJoin = pcCol != null || isFlat;

				var pcFlat = new HashSet<string>();

				if (addSelfJoin)
				{
					// If stored hierarchy definitions list self-join fields for this table, only
					// those columns become parent-child hierarchies, in listed order, and names
					// without a matching column are dropped; otherwise every column is used.
					var filteredColumns = GetParentChildHierarchyFieldsForTable(Conn, tblname);
					IEnumerable<Dictionary<string, string>> used;
					var hasFilteredAttrs = filteredColumns.Any();
					if (hasFilteredAttrs)
					{
						used = filteredColumns.Select(f => columns.FirstOrDefault(c => c["XL3_COLUMN_NAME"] == f)).Where(c => c != null);
					}
					else
					{
						used = columns;
					}

					foreach (var dm in used)
					{
						var colname = dm["XL3_COLUMN_NAME"];
						if (SystemColumnNames.Contains(colname) || SchemaStringToBool(dm["XL3_COLUMN_HIDDEN"]))
						{
							continue;
						}

						var qryname = dm["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
						var cap = dm["XL3_COLUMN_CAPTION"];

						var hiernm = colname + ParentChildHierarchyNameSuffix;
						var hierUn = tablenm + '.' + AccessorBase.FixUniqueNamePart(hiernm);

						// The caption is recorded so the attribute hierarchy with the same caption
						// gets " (Flat)" appended further down, telling the two apart.
						pcFlat.Add(cap);

						var dim = CreateMetadataDictionary();
						dim["HIERARCHY_UNIQUE_NAME"] = hierUn;
						dim["DIMENSION_UNIQUE_NAME"] = tablenm;
						dim["HIERARCHY_NAME"] = hiernm;
						dim["HIERARCHY_CAPTION"] = cap;
						dim["DESCRIPTION"] = null;
						dim["DIMENSION_TYPE"] = RegularDimensionType.ToString(CultureInfo.InvariantCulture);
						dim["HIERARCHY_ORDINAL"] = hierOrd.ToString(CultureInfo.InvariantCulture);
						dim["DEFAULT_MEMBER"] = dim["HIERARCHY_UNIQUE_NAME"] + '.' + AccessorBase.FixUniqueNamePart(DefaultMemberName);
						dim["ALL_MEMBER"] = null;
						dim["HIERARCHY_ORIGIN"] = AccessorBase.GetHierOrigin(true, false).ToString(CultureInfo.InvariantCulture);
						dim["HIERARCHY_CARDINALITY"] = int.MaxValue.ToString(CultureInfo.InvariantCulture);
						dim["HIERARCHY_DISPLAY_FOLDER"] = path;
						dim["INC_TABLENAME"] = tblname;
						dim["INC_COLUMNNAME"] = colname;
						dim["INC_DATEHIERNAME"] = null;
						dim["INC_EXPRESSION"] = dm["INC_EXPRESSION"];
						dim["INC_DATATYPE"] = dm["INC_DATATYPE"];

						// A parent-child hierarchy becomes the default only when its fields were
						// listed explicitly and no user hierarchy already took that role.
						if (!defHierSet && hasFilteredAttrs)
						{
							dim["INC_ISDEFAULT"] = BoolToSchemaString(true);
							defHierSet = true;
						}

						hiers.Add(dim);

						hierOrd++;
					}
				}

				var flatPostfix = addSelfJoin ? " (Flat)" : null;

				// Measures are paired with true and ordinary columns with false; only the false
				// entries can get the " (Flat)" suffix.
				foreach (var (dm, isTbl) in tableMeasures.Select(c => (c, true)).Concat(columns.Select(c => (c, false))))
				{
					var colname = dm["XL3_COLUMN_NAME"];
					var qryname = dm["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
					var caption = dm["XL3_COLUMN_CAPTION"];

					var hierUn = tablenm + '.' + AccessorBase.FixUniqueNamePart(colname);

					// Appending a null suffix leaves the caption unchanged, so unrelated columns
					// keep their plain caption.
					var suffix = !isTbl && pcFlat.Contains(caption) ? flatPostfix : null;

					var dim = CreateMetadataDictionary();
					dim["HIERARCHY_UNIQUE_NAME"] = hierUn;
					dim["DIMENSION_UNIQUE_NAME"] = tablenm;
					dim["HIERARCHY_NAME"] = colname;
					dim["HIERARCHY_CAPTION"] = caption + suffix;
					dim["DESCRIPTION"] = null;
					dim["DIMENSION_TYPE"] = RegularDimensionType.ToString(CultureInfo.InvariantCulture);
					dim["HIERARCHY_ORDINAL"] = hierOrd.ToString(CultureInfo.InvariantCulture);
					dim["DEFAULT_MEMBER"] = dim["HIERARCHY_UNIQUE_NAME"] + '.' + AccessorBase.FixUniqueNamePart(DefaultMemberName);
					dim["ALL_MEMBER"] = null;
					dim["HIERARCHY_ORIGIN"] = AccessorBase.GetHierOrigin(false, true).ToString(CultureInfo.InvariantCulture);
					dim["HIERARCHY_CARDINALITY"] = int.MaxValue.ToString(CultureInfo.InvariantCulture);
					dim["HIERARCHY_DISPLAY_FOLDER"] = path;
					dim["INC_TABLENAME"] = tblname;
					dim["INC_COLUMNNAME"] = colname;
					dim["INC_DATEHIERNAME"] = null;
					dim["INC_EXPRESSION"] = dm["INC_EXPRESSION"];
					dim["INC_DATATYPE"] = dm["INC_DATATYPE"];

					hiers.Add(dim);

					hierOrd++;


					// Date-hierarchy levels become extra attribute hierarchies on the same column:
					// a column "OrderDate" with a level named "Year" labelled "Year" yields the
					// name "OrderDate-Year" and the caption "<column caption> (Year)", with the
					// level formula as the expression.
					var tableCol = tblDt?.columns.FirstOrDefault(c => c.name == colname);
					var dateHier = tableCol?.datehierarchy;
					if (dateHier != null)
					{
						foreach (var lvl in dateHier)
						{
							var lvlname = colname + '-' + lvl.name;
							var hierUn2 = tablenm + '.' + AccessorBase.FixUniqueNamePart(lvlname);

							var cap2 = caption + $" ({lvl.label})";

							var dim2 = CreateMetadataDictionary();
							dim2["HIERARCHY_UNIQUE_NAME"] = hierUn2;
							dim2["DIMENSION_UNIQUE_NAME"] = tablenm;
							dim2["HIERARCHY_NAME"] = lvlname;
							dim2["HIERARCHY_CAPTION"] = cap2;
							dim2["DESCRIPTION"] = null;
							dim2["DIMENSION_TYPE"] = RegularDimensionType.ToString(CultureInfo.InvariantCulture);
							dim2["HIERARCHY_ORDINAL"] = hierOrd.ToString(CultureInfo.InvariantCulture);
							dim2["DEFAULT_MEMBER"] = dim2["HIERARCHY_UNIQUE_NAME"] + '.' + AccessorBase.FixUniqueNamePart(DefaultMemberName);
							dim2["ALL_MEMBER"] = null;
							dim2["HIERARCHY_ORIGIN"] = AccessorBase.GetHierOrigin(false, true).ToString(CultureInfo.InvariantCulture);
							dim2["HIERARCHY_CARDINALITY"] = int.MaxValue.ToString(CultureInfo.InvariantCulture);
							dim2["HIERARCHY_DISPLAY_FOLDER"] = path;
							dim2["INC_TABLENAME"] = tblname;
							dim2["INC_COLUMNNAME"] = colname;
							dim2["INC_DATEHIERNAME"] = lvl.name;
							dim2["INC_EXPRESSION"] = lvl.formula;
							dim2["INC_DATATYPE"] = lvl.datatype;

							hiers.Add(dim2);

							hierOrd++;
						}
					}
				}
			}

			return hiers;
		}

		/// <summary>
		/// User hierarchies come from the stored definitions for this exact table name, keeping
		/// only those that pass IsValidUserHierarchy.
		/// </summary>
		private IEnumerable<TableHierarchy> GetHierarchiesForTable(Connection Conn, string tbl)
		{
			return GetSchemaHierarchies(Conn).Where(h => h.table == tbl && IsValidUserHierarchy(h));
		}

		/// <summary>
		/// Parent-child hierarchies are the stored definitions with self-join fields, flattened
		/// into one sequence of field names.
		/// </summary>
		private IEnumerable<string> GetParentChildHierarchyFieldsForTable(Connection Conn, string tbl)
		{
			return GetSchemaHierarchies(Conn).Where(h => h.table == tbl && IsParentChildHierarchy(h)).SelectMany(h => h.selfJoinFields);
		}

		/// <summary>
		/// True for exactly one "=" condition whose parent and child both start with the table name
		/// and a dot, such as parent "T.ParentId" with child "T.Id".
		/// </summary>
		private bool IsParentChildJoin(SchemaDetailsJoin join, string tableName)
		{
			return join.conditions.Length == 1 && join.conditions[0].op == "=" && join.conditions[0].parent.StartsWith(tableName + ".") && join.conditions[0].child.StartsWith(tableName + ".");
		}

		/// <summary>
		/// Looks in the cache first; on a miss the hierarchy is taken from the first two parts of
		/// the level name and its levels are loaded, which fills the cache. A level absent from
		/// that hierarchy throws.
		/// </summary>
		public override Dictionary<string, string> GetLevelProps(Connection Conn, string UniqueName)
		{
			if (!TryGetCachedRow(Conn, Schemas.Levels, UniqueName, out var props))
			{
				if (!MdxParser.TryParseUniqueNameParts(UniqueName, out var parts))
				{
					throw new MetadataException("Invalid level");
				}
				var hierUn = AccessorBase.FixUniqueNameParts(new string[] { parts[0], parts[1] });
				var hiers = GetHierLevels(Conn, hierUn);
				props = hiers.FirstOrDefault(l => l["LEVEL_UNIQUE_NAME"] == UniqueName);
				if (props == null)
				{
					throw new MetadataException("Level " + UniqueName + " not found.");
				}
			}
			return props;
		}

		/// <summary>
		/// Collects cached level rows for level numbers 0, 1, 2 and so on until a number is
		/// missing: with levels 0, 1 and 2 cached, the lookup for 3 fails and three rows are
		/// returned. If level 0 is not cached, the hierarchy's levels are retrieved and cached.
		/// </summary>
		public override List<Dictionary<string, string>> GetHierLevels(Connection Conn, string UniqueName)
		{
			var lvl = 0;
			var lvlno = lvl.ToString(CultureInfo.InvariantCulture);
			if (!TryGetCachedRow(Conn, Schemas.Levels, d => d["HIERARCHY_UNIQUE_NAME"] == UniqueName && d["LEVEL_NUMBER"] == lvlno, out var nextLvl))
			{
				var levels = RetrieveLevels(Conn, UniqueName);
				TryCacheOlapRowset(Conn, Schemas.Levels, "LEVEL_UNIQUE_NAME", levels);
				return levels;
			}

			var levs = new List<Dictionary<string, string>>();
			levs.Add(nextLvl);
			lvl++;
			lvlno = lvl.ToString(CultureInfo.InvariantCulture);

			while (TryGetCachedRow(Conn, Schemas.Levels, d => d["HIERARCHY_UNIQUE_NAME"] == UniqueName && d["LEVEL_NUMBER"] == lvlno, out nextLvl))
			{
				levs.Add(nextLvl);
				lvl++;
				lvlno = lvl.ToString(CultureInfo.InvariantCulture);
			}

			return levs;
		}

		/// <summary>
		/// Builds level rows for every hierarchy, or only for the named one: one level for measures
		/// and attribute hierarchies, maxLevel + 1 generated levels for parent-child hierarchies,
		/// and one level per stored level definition for user hierarchies.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveLevels(Connection Conn, string hierarchy = null)
		{
			var schema = GetSchema(Conn);
			var levels = new List<Dictionary<string, string>>();

			var hiers = GetHierarchies(Conn);

			// Maps each column's query name to its table and column; the names must be unique
			// across the schema because ToDictionary throws on a duplicate key.
			var columns = schema.tables.SelectMany(tbl => tbl.columns, (tbl, col) => (tbl, col)).ToDictionary(pair => GetQueryName(Conn, pair.Item1, pair.Item2));

			int GetLvlType(string type)
			{
				if (type.IsNullOrEmpty())
					return RegularLevelType;

				var lt = Properties.Level.Types.GetType(type);
				if (lt != UnknownType)
				{
					return lt;
				}

				return RegularLevelType;
			}

			foreach (var hier in hiers)
			{
				var origin = GetHierOrigin(hier);
				if (hierarchy != null && hier["HIERARCHY_UNIQUE_NAME"] != hierarchy)
				{
					continue;
				}

				if (int.Parse(hier["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == MeasureDimensionType)
				{
					var lvl = CreateMetadataDictionary();
					var hierNm = hier["HIERARCHY_NAME"];
					var caption = hier["HIERARCHY_CAPTION"];
					var lvlNm = MeasuresLevelUniqueName;
					lvl["LEVEL_NAME"] = hierNm;
					lvl["LEVEL_UNIQUE_NAME"] = lvlNm;
					lvl["LEVEL_CAPTION"] = caption;
					lvl["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
					lvl["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
					lvl["LEVEL_NUMBER"] = AttrHierLevelNumber.ToString(CultureInfo.InvariantCulture);
					lvl["LEVEL_CARDINALITY"] = 1.ToString(CultureInfo.InvariantCulture);
					lvl["LEVEL_ORIGIN"] = AttributeLevelOrigin.ToString(CultureInfo.InvariantCulture);
					lvl["LEVEL_TYPE"] = RegularLevelType.ToString(CultureInfo.InvariantCulture);

					lvl["INC_TABLENAME"] = null;
					lvl["INC_COLUMNNAME"] = null;
					lvl["INC_DATEHIERNAME"] = null;
					lvl["INC_EXPRESSION"] = null;
					lvl["INC_DATATYPE"] = null;

					levels.Add(lvl);
				}
				else if (origin.IsParentChild)
				{
					// A maximum _LVL of 2 gives three levels, 0 to 2; each one inherits the
					// hierarchy's table, column, expression and data type.
					var maxLvl = int.Parse(GetDimProp(Conn, hier["DIMENSION_UNIQUE_NAME"], "INC_MAXLEVEL"), CultureInfo.InvariantCulture);
					// parent child hierarchies flattened to physical columns and specified unique names don't make sense, so inherit these
					var pcLvls = this.CreateLevels(hier, maxLvl+1);
					foreach (var pcLvl in pcLvls)
					{
						pcLvl["INC_TABLENAME"] = hier["INC_TABLENAME"];
						pcLvl["INC_COLUMNNAME"] = hier["INC_COLUMNNAME"];
						pcLvl["INC_DATEHIERNAME"] = hier["INC_DATEHIERNAME"];
						pcLvl["INC_EXPRESSION"] = hier["INC_EXPRESSION"];
						pcLvl["INC_DATATYPE"] = hier["INC_DATATYPE"];
					}
					levels.AddRange(pcLvls);
				}
				else if (origin.IsUser)
				{
					// The stored definition is found by matching its name plus the user suffix
					// against the hierarchy name; First throws if it is gone.
					var optHier = GetHierarchiesForTable(Conn, hier["INC_TABLENAME"]).First(h => (h.name + UserHierarchyNameSuffix) == hier["HIERARCHY_NAME"]);
					var ord = 0;
					foreach(var l in optHier.levels)
					{
						var lvl = CreateMetadataDictionary();
						string incName = l.name;
						var caption = l.label;
						var lvlNm = $"{hier["HIERARCHY_UNIQUE_NAME"]}.{AccessorBase.FixUniqueNamePart(incName)}";
						lvl["LEVEL_NAME"] = incName;
						lvl["LEVEL_UNIQUE_NAME"] = lvlNm;
						lvl["LEVEL_CAPTION"] = caption;
						lvl["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
						lvl["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
						lvl["LEVEL_NUMBER"] = ord.ToString(CultureInfo.InvariantCulture);
						lvl["LEVEL_CARDINALITY"] = DefaultLevelCardinality.ToString(CultureInfo.InvariantCulture);
						lvl["LEVEL_ORIGIN"] = UserDefinedLevelOrigin.ToString(CultureInfo.InvariantCulture);
						lvl["LEVEL_TYPE"] = GetLvlType(l.type).ToString(CultureInfo.InvariantCulture);
						lvl["INC_DATEHIERNAME"] = null;
						// A field is resolved through the query-name map; an unknown field skips
						// the whole level with a warning, and since ord is not advanced, the
						// remaining levels keep consecutive numbers.
						if (l.field != null)
						{
							if (!columns.TryGetValue(l.field, out var col))
							{
								_logger.Warning("Could not find field {field}", l.field);
								// dontfail probably just a visibility issue...
								continue;
							}
							var (tbl, c) = col;

							lvl["INC_TABLENAME"] = tbl.name;
							lvl["INC_COLUMNNAME"] = c.name;
							lvl["INC_EXPRESSION"] = null;
							lvl["INC_DATATYPE"] = c.datatype;
						}
						else if (l.formula != null)
						{
							// A formula level has no table or column; its data type is the return
							// type reported by formula validation.
							var validateRes = ValidateFormula(Conn, l.formula);
							lvl["INC_TABLENAME"] = null;
							lvl["INC_COLUMNNAME"] = null;
							lvl["INC_EXPRESSION"] = l.formula;
							lvl["INC_DATATYPE"] = validateRes.returnType;
						}

						// The sort column is resolved the same way, and an unknown sort field also
						// drops the whole level, even when its main field was found.
						if (l.sortField != null)
						{
							if (!columns.TryGetValue(l.sortField, out var col))
							{
								_logger.Warning("Could not find field {field}", l.sortField);
								// dontfail probably just a visibility issue...
								continue;
							}
							var (tbl, c) = col;

							lvl["INC_SORTTABLENAME"] = tbl.name;
							lvl["INC_SORTCOLUMNNAME"] = c.name;
							lvl["INC_SORTEXPRESSION"] = null;
						}
						else if (l.sortFormula != null)
						{
							ValidateFormula(Conn, l.sortFormula);

							lvl["INC_SORTTABLENAME"] = null;
							lvl["INC_SORTCOLUMNNAME"] = null;
							lvl["INC_SORTEXPRESSION"] = l.sortFormula;
						}
						levels.Add(lvl);
						ord++;
					}
				}
				else
				{
					// An attribute hierarchy's single level is named after the hierarchy, giving a
					// unique name such as the hierarchy unique name plus the column name again.
					var lvl = CreateMetadataDictionary();
					var hierNm = hier["HIERARCHY_NAME"];
					var caption = hier["HIERARCHY_CAPTION"];
					var lvlNm = $"{hier["HIERARCHY_UNIQUE_NAME"]}.{AccessorBase.FixUniqueNamePart(hierNm)}";
					lvl["LEVEL_NAME"] = hierNm;
					lvl["LEVEL_UNIQUE_NAME"] = lvlNm;
					lvl["LEVEL_CAPTION"] = caption;
					lvl["DIMENSION_UNIQUE_NAME"] = hier["DIMENSION_UNIQUE_NAME"];
					lvl["HIERARCHY_UNIQUE_NAME"] = hier["HIERARCHY_UNIQUE_NAME"];
					lvl["LEVEL_NUMBER"] = AttrHierLevelNumber.ToString(CultureInfo.InvariantCulture);
					lvl["LEVEL_CARDINALITY"] = 1.ToString(CultureInfo.InvariantCulture);
					lvl["LEVEL_ORIGIN"] = AttributeLevelOrigin.ToString(CultureInfo.InvariantCulture);
					lvl["LEVEL_TYPE"] = RegularLevelType.ToString(CultureInfo.InvariantCulture);
					lvl["INC_TABLENAME"] = hier["INC_TABLENAME"];
					lvl["INC_COLUMNNAME"] = hier["INC_COLUMNNAME"];
					lvl["INC_DATEHIERNAME"] = hier["INC_DATEHIERNAME"];
					lvl["INC_EXPRESSION"] = hier["INC_EXPRESSION"];
					lvl["INC_DATATYPE"] = hier["INC_DATATYPE"];
					levels.Add(lvl);
				}
			}

			return levels;
		}

		/// <summary>
		/// Sets come only from registered calculations, parsed through a convertor built for a
		/// report on this connection.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveSets(Connection conn)
		{
			var sets = new List<Dictionary<string, string>>();
			var report = BuildReport(conn);

			var convertor = new ReportToTupleQueryConvertor(this, report);

			sets.AddRange(this.GetSetsFromCalculations(conn, sets, convertor));
			return sets;
		}

		/// <summary>
		/// A user hierarchy needs a name, a label and at least one level, and every level must be
		/// valid.
		/// </summary>
		internal static bool IsValidUserHierarchy(TableHierarchy h)
		{
			if (h.name.IsNullOrEmpty())
			{
				return false;
			}
			if (h.label.IsNullOrEmpty())
			{
				return false;
			}
			if (h.levels == null || h.levels.Length == 0)
			{
				return false;
			}
			if (h.levels.Any(l => !IsValidHierarchyLevel(l)))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// A level needs a label and either a field or a formula.
		/// </summary>
		internal static bool IsValidHierarchyLevel(TableHierarchyLevel l)
		{
			if (l.field.IsNullOrEmpty() && l.formula.IsNullOrEmpty())
			{
				return false;
			}
			if (l.label.IsNullOrEmpty())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Any definition with a self-join field list, even an empty one, counts as parent-child.
		/// </summary>
		internal static bool IsParentChildHierarchy(TableHierarchy h)
		{
			if (h.selfJoinFields == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Results are cached per connection and expression. Version 2 has no validation endpoint,
		/// so it gets a valid "string" result that is not cached.
		/// </summary>
		private ValidateFormulaResponse ValidateFormula(Connection Conn, string expression)
		{

			if (!_UserCache.TryGetValue(Conn, ExpressionSchemaGuid, expression, ExpressionPolicy, out ValidateFormulaResponse result))
			{

				var path = GetEndpointPath(Conn, "validateFormula", Conn.Cube.Value);
				if(path == null)
				{
					return new ValidateFormulaResponse { valid = "true", returnType = "string" };
				}
				var cfg = new RequestConfiguration
				{
					method = HttpMethod.Post,
					data = new ValidateFormulaRequest
					{
						formula = expression
					}
				};
				result = JsonRequest<ValidateFormulaResponse>(Conn, path, cfg);
				TryCacheValue(Conn, ExpressionPolicy, ExpressionSchemaGuid, expression, result);
			}
			return result;
		}

		/// <summary>
		/// Cache policy and schema key under which formula validation results are stored.
		/// </summary>
		private static readonly PolicyItem ExpressionPolicy = new PolicyItem(-1, PolicyTypes.Expires);
		private static readonly Guid ExpressionSchemaGuid = new Guid("D74ABD6C-AE70-4A30-9B24-646D84C436A6");

		internal HierarchyMembers GetHierarchyMembers(Connection conn, string hierarchy, bool throwForInvalidHierarchies = true)
		{
			var hier = GetHierProps(conn, hierarchy);
			return GetHierarchyMembers(conn, hier, throwForInvalidHierarchies);
		}

		/// <summary>
		/// Loads the member tree for one hierarchy, from cache when possible. Non-measure trees are
		/// cached under a copy of the connection with no cube, keyed by hierarchy unique name.
		/// After a load, the level rows get LEVEL_CARDINALITY from the real member counts.
		/// </summary>
		internal HierarchyMembers GetHierarchyMembers(Connection conn, Dictionary<string, string> hier, bool throwForInvalidHierarchies = true)
		{
			var schema = Schemas.Members;
			var isMeasures = int.Parse(hier["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == MeasureDimensionType;

			Connection useConn;
			if (isMeasures)
			{
				useConn = conn;			
			}
			else
			{
				useConn = new Connection();
				useConn.CopyFrom(conn);
				useConn.Cube = new StringVariable((string)null);	// for cache (only)
			}
			var cp = GetCachePolicy(useConn, schema);
			var key = hier["HIERARCHY_UNIQUE_NAME"];
			if (_UserCache.TryGetValue(useConn, schema, key, cp, out HierarchyMembers hashMems))
			{
				return hashMems;
			}

			if (isMeasures)
			{
				hashMems = GetMeasuresMembers(conn);
			}
			else
			{
				hashMems = GetHierarchyMembersImpl(conn, hier, throwForInvalidHierarchies);
			}

			var lvls = GetHierLevelsOrdered(conn, hier["HIERARCHY_UNIQUE_NAME"]);
			// Stops at the shorter of the level list and the counted levels, so a tree shallower
			// than its definition leaves the deeper levels unchanged.
			for (int i = 0; i < lvls.Count && i < hashMems.levelInfos.Count; i++)
			{
				lvls[i]["LEVEL_CARDINALITY"] = hashMems.levelInfos[i].memberCount.ToString(CultureInfo.InvariantCulture);
			}
			
			TryCacheValue(useConn, cp, schema, key, hashMems);

			return hashMems;
		}

		internal HierarchyMembersNavigator<HierarchyMember, string> GetHierarchyMemberNavigator(Connection conn, string hierarchy)
		{
			return new HierarchyMembersNavigator<HierarchyMember, string>(GetHierarchyMembers(conn, hierarchy));
		}

		/// <summary>
		/// Measures form a flat tree: every measure is a top-level member at level 0 with maxDepth
		/// 0.
		/// </summary>
		internal HierarchyMembers GetMeasuresMembers(Connection conn)
		{
			var measures = GetMeasures(conn);

			var hashMems = new HierarchyMembers
			{
				memberLookupByKey = new Dictionary<string, HierarchyMember>(measures.Count, UniqueNameComparer),
				memberLookupByName = new Dictionary<string, HierarchyMember>(measures.Count, NameComparer),
				memberLookupByCaption = new Dictionary<string, HierarchyMember>(measures.Count, CaptionComparer),
			};

			var mems = new List<HierarchyMember>();

			foreach (var meas in measures)
			{
				var measUn = meas["MEASURE_UNIQUE_NAME"];
				var measNm = meas["MEASURE_NAME"];
				var measCaption = meas["MEASURE_CAPTION"];

				var mem = CreateAndAddMem(hashMems, measUn, measNm, measCaption, AttrHierLevelNumber);
				mems.Add(mem);
			}
			hashMems.members = mems.AsReadOnly();
			hashMems.maxDepth = 0;
			hashMems.members.CalculateHierarchizeOrder();
			return hashMems;
		}

		/// <summary>
		/// Loads members by querying their columns. A parent-child hierarchy asks for "column:i"
		/// hierarchy columns for i from 0 to the maximum level, so a maximum of 2 gives ":0", ":1"
		/// and ":2". A user hierarchy asks for one column or expression per level, with its sort
		/// column attached. Any other origin throws, or returns null when
		/// throwForInvalidHierarchies is false.
		/// </summary>
		internal HierarchyMembers GetHierarchyMembersImpl(Connection conn, Dictionary<string, string> hier, bool throwForInvalidHierarchies)
		{
			var report = new TabularReport
			{
				Connection = conn
			};

			var origin = GetHierOrigin(hier);
			if (origin.IsParentChild)
			{
				var maxLvl = int.Parse(GetDimProp(conn, hier["DIMENSION_UNIQUE_NAME"], "INC_MAXLEVEL"), CultureInfo.InvariantCulture);
				var nk = hier["INC_TABLENAME"];
				var key = hier["INC_COLUMNNAME"];
				for (int i = 0; i <= maxLvl; i++)
				{
					var ks = $"{key}:{i}";
					report.SelectColumns.Add(new HierarchyColumn(nk, ks));
				}
			}
			else if (origin.IsUser)
			{
				var levels = GetHierLevelsOrdered(conn, hier["HIERARCHY_UNIQUE_NAME"]);
				foreach (var lvl in levels)
				{
					MemberColumn col;
					MemberColumn sc = null;
					if (lvl.TryGetValue("INC_EXPRESSION", out string expr) && expr != null)
					{
						col = new TabularDefinition.CalculatedMember(expr, lvl["LEVEL_NAME"]);
					}
					else
					{
						col = new TableColumn(lvl["INC_TABLENAME"], lvl["INC_COLUMNNAME"]);
					}

					if (lvl.TryGetValue("INC_SORTTABLENAME", out string sortTbl) && sortTbl != null && lvl.TryGetValue("INC_SORTCOLUMNNAME", out string sortCol) && sortCol != null)
					{
						sc = new TableColumn(sortTbl, sortCol);
					}
					else if (lvl.TryGetValue("INC_SORTEXPRESSION", out string sortExpr) && sortExpr != null)
					{
						sc = new TabularDefinition.CalculatedMember(sortExpr, lvl["LEVEL_NAME"] + "Sort");
					}

					if (sc != null)
					{
						col.SortColumn = sc;
					}

					report.SelectColumns.Add(col);
				}
			}
			else
			{
				if (throwForInvalidHierarchies)
				{
					throw new NotImplementedException();
				}
				return null;
			}

			var rdr = new RowsetReader();

			ExecuteQueryReader(report, rdr);

			return CreateHierarchyMembers(conn, hier, rdr.Rowset);
		}

		/// <summary>
		/// Adds each result row to a shared tree, sets maxDepth to the column count minus one,
		/// computes the hierarchize order and wraps the tree in the user or parent-child member
		/// type.
		/// </summary>
		internal HierarchyMembers CreateHierarchyMembers(Connection conn, Dictionary<string, string> hierMeta, Rowset rowset)
		{
			var hashMems = new HierarchyMembers
			{
				memberLookupByKey = new Dictionary<string, HierarchyMember>(rowset.Data.Count, UniqueNameComparer),
				memberLookupByName = new Dictionary<string, HierarchyMember>(rowset.Data.Count, NameComparer),
				memberLookupByCaption = new Dictionary<string, HierarchyMember>(rowset.Data.Count, CaptionComparer)
			};

			var topLevelMems = new List<HierarchyMember>();

			var origin = GetHierOrigin(hierMeta);
			var hierUn = hierMeta["HIERARCHY_UNIQUE_NAME"];

			// The source data types drive how each cell becomes a name, and the general types
			// drive the caption.
			var incDataTypes = rowset.Columns.Cast<BritevioRowsetColumn>().Select(c => c.BritevioDataType).ToArray();
			var dataTypes = rowset.Columns.Select(c => c.DataType).ToArray();

			foreach (Object[] row in rowset.Data)
			{
				CreateHierarchyMember(hierUn, origin, incDataTypes, dataTypes, hashMems, topLevelMems, row);
			}

			hashMems.members = topLevelMems.AsReadOnly();
			hashMems.maxDepth = (int)(rowset.Columns.Count - 1);
			hashMems.members.CalculateHierarchizeOrder();

			if (origin.IsUser)
			{
				hashMems = new UserHierarchyMembers(hashMems, UniqueNameComparer);
			}
			else if (origin.IsParentChild)
			{
				hashMems = new ParentChildHierarchyMembers(hashMems);
			}

			return hashMems;
		}

		/// <summary>
		/// User hierarchy rows end at NullCell, so a null inside the row is still a member with an
		/// empty name part; parent-child rows end at the first null.
		/// </summary>
		internal static string GetEndOfRowIndicator(bool isUserHierarchy)
		{
			if(!isUserHierarchy)
			{
				return null;
			}
			return NullCell;
		}
		/// <summary>
		/// Walks the row until the end marker, adding one name part per value, so the last value
		/// reached is the member and everything before it is the path. For row ["A", "B", marker]
		/// in hierarchy H the member has level 1, key "B" and a unique name of H plus both parts,
		/// and parentUn is H plus the first part only. A row that starts with the marker returns
		/// level -1 and no name.
		/// </summary>
		internal (string un, string cap, string key, int lvl, string parentUn) CreateHierarchyMember(string hierUn, string[] incDt, DataTypes[] dt, object[] row, object endOfRow)
		{
			var unParts = new StringBuilder(hierUn);
			string un = null;
			string parentUn = null;
			string cap = null;
			string key = null;
			int lvl = -1;
			for (int i = 0; i < row.Length; i++)
			{
				if (row[i] == endOfRow)
				{
					break;
				}
				if (i == row.Length - 1 || row[i + 1] == endOfRow)
				{
					// The parent name is taken just before the last value is added; a member at
					// position 0 has no parent.
					parentUn = i == 0 ? null : unParts.ToString();
				}

				key = row[i] == null ? null : ConvertObjectToName(incDt[i], row[i]);
				var unPart = row[i] == null ? "" : AccessorBase.FixUniqueNamePart(key);
				unParts.Append($".{unPart}");
				lvl++;
			}

			if (lvl > -1)
			{
				un = unParts.ToString();
				cap = GetMemberCaptionPart(dt[lvl], row[lvl]);
			}

			return (un, cap, key, lvl, parentUn);
		}

		/// <summary>
		/// Adds a row's member to the tree. A top-level member is added once. For a deeper member,
		/// a missing parent is created first by copying the row, putting the end marker at the
		/// member's position and recursing, which builds every missing ancestor. An existing member
		/// already under the same parent is left alone; otherwise it is attached under the parent.
		/// </summary>
		internal void CreateHierarchyMember(string hierUn, HierOrigin origin, string[] incDt, DataTypes[] dt, HierarchyMembers hierMems, List<HierarchyMember> topLevelMems, Object[] row)
		{
			var endOfRow = GetEndOfRowIndicator(origin.IsUser);
			var (un, cap, key, lvl, parentUn) = CreateHierarchyMember(hierUn, incDt, dt, row, (object)endOfRow);
			if (lvl > -1)
			{
				if (parentUn == null)
				{
					if (!hierMems.memberLookupByKey.TryGetValue(un, out HierarchyMember mem))
					{
						mem = CreateAndAddMem(hierMems, un, key, cap, lvl);
						topLevelMems.Add(mem);
					}
				}
				else
				{
					if (!hierMems.memberLookupByKey.TryGetValue(parentUn, out HierarchyMember pm))
					{
						var newRow = new object[row.Length];
						Array.Copy(row, newRow, row.Length);
						newRow[lvl] = endOfRow;
						CreateHierarchyMember(hierUn, origin, incDt, dt, hierMems, topLevelMems, newRow);
						pm = hierMems.memberLookupByKey[parentUn];
					}

					if (!hierMems.memberLookupByKey.TryGetValue(un, out HierarchyMember cm))
					{
						cm = CreateAndAddMem(hierMems, un, key, cap, lvl);
					}
					else if (cm.parentMember == pm)
					{
						return;
					}
					cm.parentMember = pm;
					if (pm.children == null)
					{
						pm.children = new List<HierarchyMember>();

						// The first time a parent-child member gains children, a data member
						// standing for the parent's own value is added as its first child and
						// registered under its own unique name.
						if (origin.IsParentChild)
						{
							var dm = ParentChildHierarchyMembers.CreateDataMember(pm);
							hierMems.memberLookupByKey.Add(dm.un, dm);
							pm.children.Add(dm);
						}

					}
					pm.children.Add(cm);
				}
			}
		}

		/// <summary>
		/// Registers a new member. Unique names must not repeat because Dictionary.Add throws on a
		/// duplicate; names and captions keep the first member that used them. Level statistics
		/// count members per depth and track null names, a second null name and duplicate names.
		/// </summary>
		private static HierarchyMember CreateAndAddMem(HierarchyMembers hierMems, string un, string name, string cap, int depth)
		{
			var mem = new HierarchyMember
			{
				un = un,
				name = name,
				caption = cap,
				lvlNo = depth
			};
			hierMems.memberLookupByKey.Add(mem.un, mem);
			if (mem.name != null && !hierMems.memberLookupByName.ContainsKey(mem.name))
			{
				hierMems.memberLookupByName.Add(mem.name, mem);
			}
			// duplicate captions are allowed
			if (mem.caption != null && !hierMems.memberLookupByCaption.ContainsKey(mem.caption))
			{
				hierMems.memberLookupByCaption.Add(mem.caption, mem);
			}

			while (hierMems.levelInfos.Count <= depth)
			{
				hierMems.levelInfos.Add(new LevelInfo());
			}
			var curLevelCount = hierMems.levelInfos[depth];
			curLevelCount.memberCount++;
			if (name == null)
			{
				if (curLevelCount.hasNull)
				{
					curLevelCount.hasDuplicateNulls = true;
				}
				else
				{
					curLevelCount.hasNull = true;
				}
			}
			else if (!curLevelCount.names.Add(name))
			{
				curLevelCount.hasDuplicateNames = true;
			}
			return mem;
		}

		/// <summary>
		/// Query values and member names are rendered alike except for dates, which use the query
		/// pattern or the name pattern.
		/// </summary>
		internal static string ConvertObjectToQuery(string britevioDataType, object value)
		{
			return ConvertObjectToString(britevioDataType, value, false);
		}

		internal static string ConvertObjectToName(string britevioDataType, object value)
		{
			return ConvertObjectToString(britevioDataType, value, true);
		}

		/// <summary>
		/// Null becomes an empty string. For numeric types a double is written with the invariant
		/// culture, as are ints and other formattable values. For dates a DateTime is formatted
		/// directly, a double or numeric string is read as an OLE Automation date first, and other
		/// formattable values get the date pattern. Any other type falls back to ToString.
		/// </summary>
		private static string ConvertObjectToString(string britevioDataType, object value, bool isName)
		{
			if (value == null)
			{
				return "";
			}

			switch (britevioDataType)
			{
				case "integer":
				case "long":
				case "double":
					// the orginal datatype was a double, so keep it in the double format
					if (value is double dd)
					{
						return dd.ToString(CultureInfo.InvariantCulture);
					}
					break;
				case "timestamp":
				case "date":
					// date queries, as opposed to display, should use default format string
					var fmt = isName ? GetMemberNameFormatString(britevioDataType) : GetBritevioQueryFormatString(britevioDataType);
					if (value is DateTime dt)
					{
						return dt.ToString(fmt, CultureInfo.InvariantCulture);
					}
					else if (value is double dbl || (value is string dblstr && Double.TryParse(dblstr, NumberStyles.Any, CultureInfo.InvariantCulture, out dbl)))
					{
						return DateTime.FromOADate(dbl).ToString(fmt, CultureInfo.InvariantCulture);
					}
					else if (value is IFormattable frmt)
					{
						return frmt.ToString(fmt, CultureInfo.InvariantCulture);
					}
					else
					{
						return value?.ToString();
					}
				default:
					return value?.ToString();
			}

			if (value is int i)
			{
				return i.ToString(CultureInfo.InvariantCulture);
			}
			else if (value is IFormattable f)
			{
				return f.ToString(null, CultureInfo.InvariantCulture);
			}
			else
			{
				return value?.ToString();
			}
		}

		/// <summary>
		/// Hierarchies built on a table column resolve directly to that column; formula hierarchies
		/// and those without a column go to the base lookup.
		/// </summary>
		public override Dictionary<string, string> GetTableColumnForHierarchy(Connection Conn, string HierarchyUniqueName)
		{
			var hierProps = GetHierProps(Conn, HierarchyUniqueName);
			var tblFld = hierProps["INC_TABLENAME"];
			var fldFld = hierProps["INC_COLUMNNAME"];
			if(tblFld!=null && fldFld!=null)
			{
				return GetTableColumn(Conn, tblFld, fldFld);
			}
			else
			{
				return base.GetTableColumnForHierarchy(Conn, HierarchyUniqueName);
			}
		}


		/// <summary>
		/// Calculated measures are appended after the table measures; only the appended ones have
		/// their table and column cleared, which marks them as measures with no backing column.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveMeasures(Connection Conn)
		{
			var measures = RetrieveTableMeasures(Conn);
			// don't iterate over these...
			var tableMeasures = measures.Count;
			this.AddCalculationsToMeasures(Conn, measures);

			// constant values are no different from calculated measures, except that they'll have these columns set
			for (int i = tableMeasures; i < measures.Count; i++)
			{
				var calcMeasure = measures[i];
				calcMeasure["XL3_TABLE_NAME"] = null;
				calcMeasure["XL3_COLUMN_NAME"] = null;
			}

			return measures;
		}

		/// <summary>
		/// One measure group per distinct group name among measures that have both a group name and
		/// a table. The order value is the index among those measures, so groups for measures in
		/// groups A, A, B get orders 0 and 2.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveMeasureGroups(Connection Conn)
		{
			var measures = GetMeasures(Conn);

			var measGrpsSeen = new HashSet<string>();
			var measGroups = measures.Where(meas =>
				meas.TryGetValue("MEASUREGROUP_NAME", out var measGrpName) && !measGrpName.IsNullOrEmpty() &&
				meas.TryGetValue("XL3_TABLE_NAME", out var tblNm) && !tblNm.IsNullOrEmpty()).Select((meas, idx) =>
				{
					var measGrpName = meas["MEASUREGROUP_NAME"];
					if (measGrpsSeen.Contains(measGrpName))
					{
						return null;
					}

					var res = CreateMetadataDictionary();
					res["MEASUREGROUP_NAME"] = measGrpName;
					res["MEASUREGROUP_CAPTION"] = measGrpName;
					res["XL3_MEASUREGROUP_ORDER"] = idx.ToString(CultureInfo.InvariantCulture);
					res["INC_TABLENAME"] = meas["XL3_TABLE_NAME"];
					measGrpsSeen.Add(measGrpName);
					return res;
				}).Where(meta => meta != null).ToList();

			return measGroups;
		}

		/// <summary>
		/// Links each measure group to every dimension built from the same table, matched on
		/// INC_TABLENAME.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveMeasureGroupDimensions(Connection Conn)
		{
			var measGrps = GetMeasureGroups(Conn);
			var dims = GetDimensions(Conn);

			var oneWayQryMeta = measGrps.Join(dims, grp => grp["INC_TABLENAME"], dim => dim["INC_TABLENAME"], (grp, dim) => (grp, dim))
			.Select(pair =>
			{
				var meta = CreateMetadataDictionary();
				meta["MEASUREGROUP_NAME"] = pair.Item1["MEASUREGROUP_NAME"];
				meta["DIMENSION_UNIQUE_NAME"] = pair.Item2["DIMENSION_UNIQUE_NAME"];
				meta["DIMENSION_GRANULARITY"] = null;
				meta["INC_TABLENAME"] = pair.Item1["INC_TABLENAME"];
				return meta;
			}).ToList();

			return oneWayQryMeta;
		}

		private List<Dictionary<string, string>> RetrieveTableMeasures(Connection Conn)
		{
			return GetTables(Conn, false).SelectMany(tbl => GetTableMeasures(Conn, tbl["XL3_TABLE_NAME"], false), (tbl, meas) => CreateMeasureMetadata(tbl, meas)).ToList();
		}

		/// <summary>
		/// The measure unique name is the Measures dimension plus the column's table-qualified
		/// query name, the group is the table caption, and the aggregator is mapped from the
		/// column's default aggregate.
		/// </summary>
		private Dictionary<string, string> CreateMeasureMetadata(Dictionary<string, string> tbl, Dictionary<string, string> meas)
		{
			var meta = CreateMetadataDictionary();
			meta["MEASURE_UNIQUE_NAME"] = MeasuresDimensionUniqueName + '.' + AccessorBase.FixUniqueNamePart(meas["XL3_TABLE_AND_COLUMN_QUERY_NAME"]);
			meta["MEASURE_NAME"] = meas["XL3_COLUMN_NAME"];
			meta["MEASURE_CAPTION"] = meas["XL3_COLUMN_CAPTION"];
			meta["MEASUREGROUP_NAME"] = tbl["XL3_TABLE_CAPTION"];
			meta["DEFAULT_FORMAT_STRING"] = meas["XL3_FORMAT_STRING"];
			meta["DATA_TYPE"] = "5";
			meta["EXPRESSION"] = meas["INC_EXPRESSION"];
			var agg = meas["XL3_COLUMN_DEF_AGG_FUNC"];
			meta["MEASURE_AGGREGATOR"] = Properties.Measure.Aggregates.FromTabular(agg).ToString(CultureInfo.InvariantCulture);
			meta["XL3_MEAS_AGG_TABLE"] = meas["XL3_TABLE_NAME"];
			meta["XL3_MEAS_AGG_COLUMN"] = meas["XL3_COLUMN_NAME"];
			meta["MEASURE_DISPLAY_FOLDER"] = null;
			meta["XL3_TABLE_NAME"] = meas["XL3_TABLE_NAME"];
			meta["XL3_COLUMN_NAME"] = meas["XL3_COLUMN_NAME"];
			return meta;
		}

		/// <summary>
		/// Hierarchies and levels come from RetrieveHierarchies and RetrieveLevels instead, so this
		/// hook returns empty lists.
		/// </summary>
		protected override void RetrieveTableHierarchiesAndLevels(Connection Conn, out List<Dictionary<string, string>> hiers, out List<Dictionary<string, string>> levels)
		{
			hiers = new List<Dictionary<string, string>>();
			levels = new List<Dictionary<string, string>>();
		}

		protected override List<Dictionary<string, string>> RetrieveRelationships(Connection Conn)
		{
			return new List<Dictionary<string, string>>();
		}

		/// <summary>
		/// Goes through the type-name strings of GetDataType; any source type not listed maps to
		/// "String".
		/// </summary>
		internal static DataTypes BritevioDataTypeToDataType(string datatype)
		{
			return Properties.Column.GetDataType(GetDataType(datatype));
		}

		internal static string GetDataType(string datatype)
		{
			switch (datatype)
			{
				case "integer":
					return "Int32";
				case "long":
					return "Int64";
				case "double":
					return "Double";
				case "timestamp":
				case "date":
					return "DateTime";
				default:
					return "String";
			}
		}

		/// <summary>
		/// Each call deserializes the cached JSON again, so callers get their own objects and
		/// changes to them never reach the cache.
		/// </summary>
		private SchemaFieldsResponse GetSchema(Connection Conn)
		{
			return JsonConvert.DeserializeObject<SchemaFieldsResponse>(GetSchemaMetadata(Conn)[schemaFieldsDummyUniqueName]);
		}
		
		private SchemaDetailsResponse GetSchemaDetails(Connection Conn)
		{
			return JsonConvert.DeserializeObject<SchemaDetailsResponse>(GetSchemaMetadata(Conn)[schemaDetailsDummyUniqueName]);
		}

		private TableHierarchy[] GetSchemaHierarchies(Connection Conn)
		{
			return JsonConvert.DeserializeObject<TableHierarchy[]>(GetSchemaMetadata(Conn)[schemaHierarchiesDummyUniqueName]);
		}

		/// <summary>
		/// Builds and caches one row with three JSON strings: schema fields (all pages merged),
		/// schema details, and stored hierarchy definitions. The cube name is used as the schema
		/// name in the endpoint path.
		/// </summary>
		private Dictionary<string, string> GetSchemaMetadata(Connection Conn)
		{
			var policy = GetCachePolicy(Conn, Schemas.Csdl);

			if (!_UserCache.TryGetValues(Conn, Schemas.Csdl, schemaFieldsDummyUniqueName, policy, out var hashRow))
			{
				var cubeType = GetCubeProp(Conn, "CUBE_TYPE");
				var schemaid = GetCubeProp(Conn, "INC_SCHEMA_ID");

				var ver = GetApiVersion(Conn);
				var path = GetEndpointPath(Conn, "schema", Conn.Cube.Value);
				RequestConfiguration config = null;
				if (ver > 1)
				{
					config = MakeV2PagedRequestConfig(Conn, config);
				}

				var schemaFields = JsonRequest<SchemaFieldsResponse>(Conn, path, config);

				FetchAllPages(Conn, path, config, schemaFields, MergeSchemaFields);

				int MergeSchemaFields(SchemaFieldsResponse all, SchemaFieldsResponse page)
				{
					if (page.tables.Length == 0)
					{
						// no more pages, can stop
						return int.MaxValue;
					}

					all.tables = all.tables.ConcatArrays(page.tables);
					return all.tables.Length;
				};

				// Version 2 does not flag formula columns, so any column with a formula is marked
				// as one, taking the formula as its source when no source is set.
				void FixFields(int apiVer, SchemaFieldsResponse fields)
				{
					if (apiVer == 1)
					{
						return;
					}

					foreach (var fieldCol in fields.tables.SelectMany(t => t.columns))
					{
						if (!fieldCol.formula.IsNullOrEmpty())
						{
							if (fieldCol.source == null)
							{
								fieldCol.source = fieldCol.formula;
							}
							fieldCol.isformula = true;
						}
					}
				}

				// for those endpoints that don't flag formula columns
				FixFields(ver, schemaFields);

				SchemaDetailsResponse schemaDetails = null;
				try
				{
					// Details, which carry the joins used to find parent-child tables, are fetched
					// only under version 1 and not for virtual cubes; a failure is logged and
					// leaves the details null.
					if (ver == 1)
					{
						// could choose to fail/not fail if the virtual cube doesn't have joins, but the CSDL contains enough information anyway
						schemaDetails = cubeType == "VIRTUAL CUBE" ?
							null :
							JsonRequest<SchemaDetailsResponse>(Conn, $"bff/v1/schemas/name/{Conn.Cube.Value}");
					}
				}
				catch (Exception ex)
				{
					_logger.Information(ex, "bff/v1/schemas/name/{schema} failed, continuing.", Conn.Cube.Value);
					schemaDetails = null;
				}

				var hashTables = RetrieveSchemaHierarchies(Conn);
				hashRow = new Dictionary<string, string>
				{
					{ schemaFieldsDummyUniqueName, JsonConvert.SerializeObject(schemaFields)},
					{ schemaDetailsDummyUniqueName, JsonConvert.SerializeObject(schemaDetails) },
					{ schemaHierarchiesDummyUniqueName, JsonConvert.SerializeObject(hashTables) },
				};

				// The row is cached under the schema-fields key; GetSchemaMetadata looks up the
				// same key before fetching again.
				TryCacheOlapRow(Conn, Schemas.Csdl, schemaFieldsDummyUniqueName, policy, hashRow);
			}

			return hashRow;
		}

		private List<TableHierarchy> RetrieveSchemaHierarchies(Connection Conn)
		{
			var hiers = new List<TableHierarchy>();
			// Hierarchy definitions are themselves stored in the TalmeVioMetadata schema. Reading
			// that schema must not query itself again, or it would recurse.
			if (Conn.Cube.Value == "TalmeVioMetadata")
			{
				return hiers;
			}

			try
			{
				var schemaName = Conn.Cube.Value;
				// The query runs on a copy of the connection pointed at the metadata schema,
				// selecting Table and Json from its Hierarchies table for rows whose Schema equals
				// the current cube.
				var cloneConn = new Connection();
				cloneConn.CopyFrom(Conn);
				cloneConn.Cube = new StringVariable("TalmeVioMetadata");
				var report = new TabularReport
				{
					Connection = cloneConn,
					SelectType = TabularReport.SelectTypes.NoAggregation
				};
				var whereColSchema = new TableColumn("TalmeVioMetadata.Hierarchies", "Schema")
				{
					Function = new TableFilter
					{
						Filter = new StringFilterItem(new StringVariable(schemaName))
					}
				};
				var selectColTbl = new TableColumn("TalmeVioMetadata.Hierarchies", "Table");
				var selectColJson = new TabularDefinition.Measure("TalmeVioMetadata.Hierarchies", "Json");

				report.WhereColumns.Add(whereColSchema);
				report.SelectColumns.Add(selectColTbl);
				report.SelectColumns.Add(selectColJson);

				var rdr = new RowsetReader();
				ExecuteQueryReader(report, rdr);
				foreach (var row in (List<object[]>)rdr.Rowset.Data)
				{
					// A row whose JSON fails to parse is logged and skipped, while a failure of
					// the query as a whole is logged and yields whatever was collected; metadata
					// loading continues without those hierarchies.
					try
					{
						var tableName = row[0]?.ToString();
						var json = row[1]?.ToString();
						if (tableName != null && json != null)
						{
							var hier = JsonConvert.DeserializeObject<TableHierarchy>(json);
							// The table is qualified with the schema name, in the same form as
							// version 2 table names, so GetHierarchiesForTable can compare it with
							// XL3_TABLE_NAME.
							hier.table = FixTableName(schemaName, tableName);
							hiers.Add(hier);
						}
					}
					catch
					{
						_logger.Error("Error in {caller} for json {json}", nameof(RetrieveSchemaHierarchies), row[1]);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error retrieving hierarchies for {conn}", Conn);
			}
			return hiers;
		}

		/// <summary>
		/// Member rows are answered from session-registered members first, then built from the
		/// unique name; a MetadataException from that lookup ends in null. Other schemas are served
		/// by searching their full rowsets.
		/// </summary>
		protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			if (Schema == Schemas.Members)
			{
				var unCap = (string)Restrictions[MemberUniqueNameRestriction];
				if (this.TryCreateSessionMemberMetadata(Conn, unCap, out var sessMem))
				{
					return sessMem;
				}
				try
				{
					return CreateMember(Conn, unCap);
				}
				catch (MetadataException) { }
			}
			else
			{
				if (this.TryRetrieveOlapRowFromRowset(Conn, Schema, Restrictions, out var rec))
				{
					return rec;
				}
			}

			return null;
		}

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Prefix that marks DAX-style text as SQL for this connection type.
		/// </summary>
		protected override string GetDaxColonPrefix()
		{
			return "SQL:";
		}
		#endregion
		/// <summary>
		/// Only tabular aggregate measures get command text, in the form aggregate function applied
		/// to the column's query name.
		/// </summary>
		public override string GetCommandText(Connection Conn, ReportDefinition.CalculatedMember Calculation)
		{
			if (Calculation is TabularAggregateMeasure aggMeasure)
			{
				var col = GetColumnForTabularAggregateMeasure(Conn, aggMeasure);
				var typ = aggMeasure.Aggregate;
				var qryFld = col["XL3_TABLE_AND_COLUMN_QUERY_NAME"];

				var aggTyp = QueryGenerator.GetAggregation(typ);
				return $"{aggTyp}({qryFld})";
			}

			throw new NotImplementedException();
		}

		private const string AttrHierCalcPlaceholder = "%ColumnName%";
		/// <summary>
		/// Turns date-hierarchy level formulas into templates by replacing the column's query name
		/// with the placeholder, keeping one entry per name, caption and template. A formula
		/// applying a year function to "Sales.Orders.OrderDate" becomes the same function applied
		/// to "%ColumnName%".
		/// </summary>
		protected List<Dictionary<string, string>> GetColumnCalculations(Connection Conn)
		{
			var calcs = new List<Dictionary<string, string>>();
			foreach (var tbl in GetSchema(Conn).tables)
			{
				foreach (var col in tbl.columns.Where(c => c.datehierarchy != null))
				{
					var tblcol = GetTableColumnProp(Conn, tbl.name, col.name, "XL3_TABLE_AND_COLUMN_QUERY_NAME");
					foreach (var lvl in col.datehierarchy)
					{
						if (lvl.formula.Contains(tblcol))
						{
							var name = lvl.name;
							var caption = lvl.label;
							var expr = lvl.formula.Replace(tblcol, AttrHierCalcPlaceholder);
							var dataType = GetDataType(lvl.datatype);

							if (!calcs.Any(calc => calc["NAME"] == name && calc["CAPTION"] == caption && calc["EXPRESSION"] == expr))
							{
								var calc = CreateMetadataDictionary();
								calc["NAME"] = name;
								calc["CAPTION"] = caption;
								calc["EXPRESSION"] = expr;
								calc["DATA_TYPE"] = dataType;
								calcs.Add(calc);
							}
						}
					}
				}
			}
			return calcs;
		}
		/// <summary>
		/// Describes the result columns of a tabular query: row fields first, then measures, each
		/// resolved to a single column; fields that match no column or several are left out.
		/// </summary>
		public override RowsetSchema GetColumns(ITableQuery Query)
		{
			if (Query is TabularReport tqry)
			{
				Britevio.Query report;
				if (!tqry.DaxOverride.IsNullOrEmpty())
				{
					report = JsonConvert.DeserializeObject<QueryRequest>(tqry.DaxOverride).query;
				}
				else
				{
					var convertor = new TabularQueryGenerator(this);
					report = convertor.GenerateQuery(tqry, out _);
				}

				var schema = new RowsetSchema();
				foreach (var qryField in report.rows)
				{
					if (TryGetOnlyColumnCalled(tqry.Connection, qryField.field, out var dbCol))
					{
						schema.Add(new RowsetSchemaColumn(schema.Count, dbCol["XL3_TABLE_AND_COLUMN_QUERY_NAME"], dbCol["XL3_COLUMN_CAPTION"], Properties.Column.GetDataType(dbCol)));
					}
				}
				// these will be in a defined order, so we'll just append them
				foreach (var qryField in report.measures)
				{
					if (TryGetOnlyColumnCalled(tqry.Connection, qryField.field, out var dbCol))
					{
						schema.Add(new RowsetSchemaColumn(schema.Count, dbCol["XL3_TABLE_AND_COLUMN_QUERY_NAME"], dbCol["XL3_COLUMN_CAPTION"], Properties.Column.GetDataType(dbCol)));
					}
				}
				return schema;
			}

			return base.GetColumns(Query);
		}

		#region Session Calc member
		/// <summary>
		/// The convertor is published in _currentQuery while the calculation is parsed, so Cancel
		/// can stop it, and cleared afterwards.
		/// </summary>
		public override void RegisterCalcMember(Connection Conn, SessionMember Member)
		{
			var rep = BuildReport(Conn);
			var convertor = new ReportToTupleQueryConvertor(this, rep);
			try
			{
				_currentQuery = convertor;

				this.ParseCalculation(Conn, Member, convertor);

				base.RegisterCalcMember(Conn, Member);
			}
			finally
			{
				_currentQuery = null;
			}
		}
		#endregion

		#region Registered set


		public override void RegisterCalcSet(Connection Conn, SessionSet Set)
		{
			var rep = BuildReport(Conn);
			var convertor = new ReportToTupleQueryConvertor(this, rep);
			this.ParseCalculation(Conn, Set, convertor);
			base.RegisterCalcSet(Conn, Set);
		}
		#endregion

		#region Calculation script

		public override void RegisterCalcScript(Connection Conn, SessionScript Script)
		{
			this.ParseCalculation(Conn, Script);
			base.RegisterCalcScript(Conn, Script);
		}
		#endregion


		/// <summary>
		/// Cancels the active convertor, if any, before the base cancellation; the field is read
		/// once so a concurrent clear does not cause a null call.
		/// </summary>
		public override void Cancel()
		{
			var convertor = _currentQuery;
			convertor?.Cancel();
			
			base.Cancel();
		}
		internal void FireCalculationsCreated(CalculationsCreatedEventArgs e)
		{
			OnCalculationsCreated(e);
		}

		/// <summary>
		/// Credentials are reported as per database.
		/// </summary>
		public override bool GetConnectionSupportsProp(Connection Conn, string Property)
		{
			switch (Property)
			{
				case "XL3_AUTHPERDB":
					return true;
			}
			return base.GetConnectionSupportsProp(Conn, Property);
		}

		/// <summary>
		/// Works out host and port from, in order: a "host:port" SqlConnection property; a SqlPort
		/// property with the host derived from the server host; or, for version 2, the text
		/// returned by the sqlConnection endpoint. The tenant property becomes the database, and
		/// the connection's prompted credentials are passed on.
		/// </summary>
		public override RelationalConnection GetRelationalConnection(Connection conn)
		{
			string host;
			string port;

			if (conn.Properties.TryGetValue("SqlConnection", out var sqlConn))
			{
				var parts = sqlConn.Split(':');
				if( parts.Length != 2)
				{
					throw new ArgumentException("SqlConnection must be in the form host:port." + Environment.NewLine + "Found " + sqlConn);
				}
				host = parts[0];
				port = parts[1];
			}
			else if (conn.Properties.TryGetValue("SqlPort", out port))
			{
				// try the hostname approach - v1 only
				var connUri = new Uri(conn.Server.Value);
				var hostSplit = connUri.Host.Split('.');
				// The second label of the server host gets "sqli." in front, so host "a.b.c"
				// becomes "a.sqli.b.c".
				hostSplit[1] = "sqli." + hostSplit[1];
				var britevioUri = new UriBuilder(connUri)
				{
					Host = string.Join(".", hostSplit)
				}.Uri;
				host = britevioUri.Host;
			}
			else if (GetApiVersion(conn) > 1)
			{
				// use the endpoint
				var config = new RequestConfiguration {
					accept = "*/*", customProperties = new Dictionary<string, string>
					{
						{ "tenantInUrl",  BoolToSchemaString(false)}
					}
				};
				var path = GetEndpointPath(conn, "sqlConnection");
				sqlConn = StringRequest(conn, path, config);
				var parts = sqlConn.Split(':');
				if (parts.Length != 2)
				{
					throw new ArgumentException("SqlConnection must be in the form host:port." + Environment.NewLine + "Found " + sqlConn);
				}
				host = parts[0];
				port = parts[1];
			}
			else
			{
				// give up
				throw new InvalidOperationException("Could not detect SQL connection string. Please add a connection property for SqlConnection");
			}

			var cfg = new RelationalConnection(RelationalConnectionType.SQLServer, host, conn.Properties["XL3_TENANT"], conn.RequiresPassword.Value)
			{
				PromptedUserID = conn.UserID,
				PromptedPassword = conn.Password
			};
			cfg.Properties["Port"] = port;
			return cfg;
		}

		/// <summary>
		/// SQL queries and query modifiers run through the relational accessor on a relational
		/// connection that replaces the query's connection for the call; the original connection is
		/// put back in finally, even after a failure.
		/// </summary>
		public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
		{
			if (Query is SqlQuery || Query is QueryModifier)
			{
				Connection conn = Query.Connection;
				try
				{
					if (conn != null)
					{
						Query.RelationalConnection = GetRelationalConnection(conn);
						Query.Connection = null;
					}
					RelationalAccessor.ExecuteQueryReader(Query, Handler);
				}
				finally
				{
					if (conn != null)
					{
						Query.RelationalConnection = null;
						Query.Connection = conn;
					}
				}
			}
			else
			{
				base.ExecuteQueryReader(Query, Handler);
			}
		}

		/// <summary>
		/// Nested PostgreSQL accessor used as RelationalAccessor, built with the outer accessor's
		/// culture.
		/// </summary>
		internal class RelationalDataAccessor : Sql.PostgreSQL.DataAccessor
		{
			public RelationalDataAccessor(System.Globalization.CultureInfo currentCulture) : base(currentCulture)
			{
			}
		}
	}
}
