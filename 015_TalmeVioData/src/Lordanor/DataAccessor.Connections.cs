/*
 * Talks to a JSON web API over HTTP and turns its replies into OLAP-style metadata rows, error
 * objects and server capabilities. Each request goes through CreateRequest, which picks a base URL
 * from the connection and adds tenant, culture, logging and authentication headers. Values fetched
 * once per connection, such as the tenant's web API URL and challenger flag, are stored in the
 * connection's properties as non-persisted keys so later calls reuse them. Feature flags are
 * cached per tenant and flag for sixty seconds. Schema requests are dispatched by GUID to methods
 * that map API models into dictionaries keyed by schema column names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.Relational;
using TalmeVio.Identity;

namespace TalmeVio.Data.Lordanor;

public partial class DataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor, IMdqDataAccessor<MemberInfo, int>, IDataAccessor, IRawDataAccessor, IDisposable
{
	/// <summary>
	/// Static, so one value is shared by every instance; when non-empty it is sent as the LogId
	/// header on every request.
	/// </summary>
	public static string LogId { get; set; }

	/// <summary>
	/// The cast of anaAccessor throws InvalidCastException when it is not the Dorrilia DataAccessor
	/// type.
	/// </summary>
	public DataAccessor(System.Globalization.CultureInfo currentCulture, IDataAccessor anaAccessor)
		: base(currentCulture, null, null, null)
	{
		CreateHttpClient();
		_sqlAccessor = new Sql.SqlServer.DataAccessor(currentCulture);
		_anaAccessor = (TalmeVio.Data.Dorrilia.DataAccessor)anaAccessor;
	}

	public override QueryTypes GetUsableQueryTypes(Connection Conn)
	{
		// Returns a fixed flag combination regardless of the connection passed in.
		return (QueryTypes)5;
	}

	protected override RequestConfiguration CheckConfig(RequestConfiguration config)
	{
		// A null configuration falls back to RequestConfiguration.Default, so later code can read
		// config members without null checks.
		return config ?? RequestConfiguration.Default;
	}

	public override RowsetSchema GetColumns(ITableQuery Query)
	{
		if (Query is SqlQuery query)
		{
			// Runs the SQL query in full and reads only the schema of its result, so getting
			// columns costs a complete query execution.
			DataTable schemaTable = new DataTableReader(this.ResolveParametersAndExecuteQuery(query)).GetSchemaTable();
			return RowsetSchema.FromSchemaTable(schemaTable);
		}
		return base.GetColumns(Query);
	}

	/// <summary>
	/// Picks the base address and appends path to it.
	/// </summary>
	private string GetUrl(Connection conn, string path, RequestConfiguration config)
	{
		string baseAddress;
		string useServerUrl;
		// The custom property must parse as a boolean; bool.Parse throws FormatException on other
		// text, such as "yes".
		if (config.customProperties != null && config.customProperties.TryGetValue("useServerUrl", out useServerUrl) && bool.Parse(useServerUrl))
		{
			baseAddress = conn.Server.Value;
		}
		else if (conn.Database.Value.IsNullOrEmpty())
		{
			baseAddress = conn.Server.Value;
		}
		else
		{
			// With a tenant set, requests go to that tenant's own web API URL from its catalog
			// row.
			baseAddress = GetDatabaseUrl(conn);
		}
		return HttpJsonDataAccessorBase.CombineUrls(baseAddress, path);
	}

	private string GetDatabaseUrl(Connection conn)
	{
		// Looks in the connection properties first; only on a miss does it query the catalog
		// rowset, then stores the result for later calls.
		if (!((IDictionary<string, string>)conn.Properties).TryGetValue("XL3_WEB_API_URL", out var webApiUrl))
		{
			webApiUrl = GetCatalogProps(conn)["WEB_API_URL"];
			((IDictionary<string, string>)conn.Properties)["XL3_WEB_API_URL"] = webApiUrl;
			// Marked non-persisted so the looked-up URL is kept for the session but not saved with
			// the connection.
			conn.Properties.NonPersistedKeys.Add("XL3_WEB_API_URL");
		}
		return webApiUrl;
	}

	/// <summary>
	/// A culture stored on the connection overrides the accessor's current culture, for example
	/// "de-DE" in place of "en-US".
	/// </summary>
	private string GetCultureForConn(Connection conn)
	{
		if (((IDictionary<string, string>)conn.Properties).ContainsKey("XL3_LORDANOR_CULTURE"))
		{
			return ((IDictionary<string, string>)conn.Properties)["XL3_LORDANOR_CULTURE"];
		}
		return base.CurrentCulture.Name;
	}

	protected override HttpRequestMessage CreateRequest(Connection conn, string path, RequestConfiguration config)
	{
		string url = GetUrl(conn, path, config);
		HttpRequestMessage httpRequestMessage = new HttpRequestMessage
		{
			RequestUri = new Uri(url)
		};
		string value = "application/json";
		httpRequestMessage.Headers.Add("Accept", value);
		httpRequestMessage.Headers.Add("Accept-Encoding", "gzip, deflate");
		// The culture name goes out twice: in a custom Language header and in the standard
		// Accept-Language header.
		httpRequestMessage.Headers.Add("Language", GetCultureForConn(conn));
		httpRequestMessage.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(GetCultureForConn(conn)));
		if (!conn.Database.Value.IsNullOrEmpty())
		{
			// The database value doubles as the tenant name in the Tenant header.
			httpRequestMessage.Headers.Add("Tenant", conn.Database.Value);
		}
		if (!LogId.IsNullOrEmpty())
		{
			httpRequestMessage.Headers.Add("LogId", LogId);
		}
		// IsChallenger may itself trigger a catalog lookup the first time, and that happens only
		// for authenticated requests.
		if (config.auth && IsChallenger(conn))
		{
			httpRequestMessage.Headers.Add("Cookie", "x-tenant-isfcrchallenger=true");
		}
		if (config.headers != null)
		{
			// Caller headers are added after the defaults; Headers.Add throws if a header name is
			// invalid for request headers.
			foreach (KeyValuePair<string, string> header in config.headers)
			{
				httpRequestMessage.Headers.Add(header.Key, header.Value);
			}
		}
		if (config.auth)
		{
			LordanorImpersonation impersonator;
			// An impersonator from this accessor is tried first, then one from the service
			// provider; it is used only when impersonating or using API-token access, otherwise
			// the connection's stored security token becomes a Bearer header.
			if ((TryGetImpersonator(out impersonator) || ServiceProvider.Current.TryGetInstance<LordanorImpersonation>(out impersonator)) && (impersonator.IsImpersonating || impersonator.IsAPITokenAccess))
			{
				((ILogger)this._logger).Verbose("ConfigureRequest to Impersonate");
				impersonator.ConfigureRequest(httpRequestMessage);
			}
			else if (((IDictionary<string, string>)conn.Properties).TryGetValue("XL3_SECURITYTOKEN", out var token))
			{
				httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			}
		}
		httpRequestMessage.Method = config.method;
		if (config.data != null)
		{
			// Key/value pairs are sent form-encoded; any other object is serialized to JSON.
			if (config.data is IEnumerable<KeyValuePair<string, string>> content)
			{
				httpRequestMessage.Content = new FormUrlEncodedContent(content);
			}
			else
			{
				string json = JsonConvert.SerializeObject(config.data);
				httpRequestMessage.Content = new StringContent(json);
				// StringContent sets a text/plain Content-Type by default, so it is removed and
				// replaced with application/json.
				httpRequestMessage.Content.Headers.Remove("Content-Type");
				httpRequestMessage.Content.Headers.Add("Content-Type", "application/json");
			}
		}
		return httpRequestMessage;
	}

	/// <summary>
	/// Without a tenant the answer is false and no catalog lookup happens; otherwise the value is
	/// cached in connection properties like the web API URL.
	/// </summary>
	private bool IsChallenger(Connection conn)
	{
		if (conn.Database.Value.IsNullOrEmpty())
		{
			return false;
		}
		if (!((IDictionary<string, string>)conn.Properties).TryGetValue("IS_FCR_CHALLENGER", out var isChallenger))
		{
			Dictionary<string, string> catalogProps = GetCatalogProps(conn);
			isChallenger = ((IDictionary<string, string>)conn.Properties)["IS_FCR_CHALLENGER"] = catalogProps["IS_FCR_CHALLENGER"];
			conn.Properties.NonPersistedKeys.Add("IS_FCR_CHALLENGER");
		}
		return AnalysisServices.DataAccessorBase.SchemaStringToBool(isChallenger);
	}

	public override void OnAfterSendSuccessful(Connection conn, RequestConfiguration config, HttpRequestMessage req, HttpResponseMessage resp)
	{
	}

	/// <summary>
	/// Tries sources in order: an ErrorInfo object, an ExceptionInfo object, then the response body
	/// parsed as ErrorMessage, ErrorInfo and ExceptionInfo in turn. Each parse failure is swallowed
	/// and the next shape is tried. For example a body {"error":"denied"} matches the first shape
	/// and yields message "denied".
	/// </summary>
	private static bool TryGetError(object errorObj, string json, out ErrorInfo error)
	{
		error = errorObj as ErrorInfo;
		if (error != null)
		{
			return true;
		}
		ExceptionInfo exceptionInfo = errorObj as ExceptionInfo;
		if (exceptionInfo != null)
		{
			error = ExToErr(exceptionInfo);
			return true;
		}
		if (!json.IsNullOrEmpty())
		{
			try
			{
				ErrorMessage errorMessage = JsonConvert.DeserializeObject<ErrorMessage>(json);
				if (errorMessage.error != null)
				{
					error = MsgToErr(errorMessage);
					return true;
				}
			}
			catch
			{
			}
			try
			{
				error = JsonConvert.DeserializeObject<ErrorInfo>(json);
				// A body that deserializes but lacks a message field does not count as an error,
				// so the next shape is tried.
				if (error.message != null)
				{
					return true;
				}
			}
			catch
			{
			}
			try
			{
				ExceptionInfo exceptionInfo = JsonConvert.DeserializeObject<ExceptionInfo>(json);
				if (exceptionInfo.message != null)
				{
					error = ExToErr(exceptionInfo);
					return true;
				}
			}
			catch
			{
			}
		}
		error = null;
		return false;
		static ErrorInfo ExToErr(ExceptionInfo theEx)
		{
			return new ErrorInfo
			{
				message = theEx.message,
				error = theEx
			};
		}
		static ErrorInfo MsgToErr(ErrorMessage theMsg)
		{
			return new ErrorInfo
			{
				message = theMsg.error
			};
		}
	}

	/// <summary>
	/// Uses the same detection as CreateException, so CreateException should only be reached when
	/// this returned true.
	/// </summary>
	protected override bool IsError(object errorObj, HttpRequestExceptionWithDetails ex)
	{
		ErrorInfo error;
		return TryGetError(errorObj, ex.Content, out error);
	}

	protected override Exception CreateException(object errorObj, HttpRequestExceptionWithDetails ex)
	{
		if (!TryGetError(errorObj, ex.Content, out var error))
		{
			// Reaching here means no recognisable error was found, which breaks the
			// IsError/CreateException pairing.
			throw new InvalidOperationException("CreateException called with no exception", ex);
		}
		// The parsed message wins; the HTTP exception's own message is used only when the parsed
		// message is null.
		return new Exception(error?.message ?? ex.Message, ex);
	}

	protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
	{
	}

	protected override void CloseConnection(Connection Conn, bool keepSessions)
	{
	}

	protected override bool UseServerConnectionForVersionString => false;

	protected override bool CacheCatalogMetadataList => true;

	/// <summary>
	/// With a tenant set the key is per database, so different tenants on one server are told
	/// apart.
	/// </summary>
	protected override string GetServerVersionKey(Connection Conn)
	{
		if (!Conn.Database.Value.IsNullOrEmpty())
		{
			return Conn.GetDatabaseKey();
		}
		return base.GetServerVersionKey(Conn);
	}

	/// <summary>
	/// The version endpoint is called without authentication or session.
	/// </summary>
	public override string GetServerVersionString(Connection Conn)
	{
		RequestConfiguration requestConfiguration = new RequestConfiguration
		{
			auth = false,
			useSession = false
		};
		// Takes the first run of one to four dot-separated number groups. For "Build 2411.3" this
		// gives "2411.3", Version 2411.3; a bare "2502" becomes "2502.0" because Version needs at
		// least two parts.
		Match match = Regex.Match(StringRequest(Conn, "version", requestConfiguration), "(\\d+\\.)?(\\d+\\.)?(\\d+\\.)?(\\d+)");
		// When nothing matches, the version is int.MaxValue.0, which passes every minimum-version
		// check in GetConnectionSupportsProp.
		Version version = (match.Success ? new Version(match.Value.Contains(".") ? match.Value : match.Value + ".0") : new Version(int.MaxValue, 0));
		return version.ToString();
	}

	/// <summary>
	/// Property support is gated by minimum server versions, except UPDATEABLE, which follows a
	/// server feature flag defaulting to true.
	/// </summary>
	public override bool GetConnectionSupportsProp(Connection Conn, string Property)
	{
		switch (Property)
		{
		case "XL3_LORDANOR_MEMBER_MERGING":
		case "XL3_LORDANOR_WRITEBACK_BY_NAME":
			return base.GetServerVersion(Conn) >= new Version(2400, 0, 0, 0);
		case "XL3_LORDANOR_BASE_KEY":
			return base.GetServerVersion(Conn) >= new Version(2411, 0, 0, 0);
		case "XL3_LORDANOR_SERVERQUERYMODE":
		case "XL3_LORDANOR_DIMMULTIQRY":
			return base.GetServerVersion(Conn) >= new Version(2502, 0, 0, 0);
		case "UPDATEABLE":
			return GetFeatureFlag(Conn, "RAD-680-AXL_UpdatableCell", defaultValue: true);
		default:
			return base.GetConnectionSupportsProp(Conn, Property);
		}
	}

	/// <summary>
	/// Results are cached per (tenant, flag) pair for 60 seconds measured with local time; a
	/// connection without a tenant always gets the default with no request.
	/// </summary>
	private bool GetFeatureFlag(Connection conn, string flagName, bool defaultValue)
	{
		TimeSpan flagExpirationInterval = TimeSpan.FromSeconds(60.0);
		string tenant = conn.Database.Value;
		if (tenant.IsNullOrEmpty())
		{
			return defaultValue;
		}
		(string, string) key = (tenant, flagName);
		// A hit older than the interval falls through to a fresh request, and the new value and
		// time overwrite the entry.
		if (_featureFlags.TryGetValue(key, out var cachedFlag) && DateTime.Now - cachedFlag.Item2 <= flagExpirationInterval)
		{
			return cachedFlag.Item1;
		}
		bool flagValue = RetrieveFeatureFlag(conn, flagName, defaultValue);
		_featureFlags[key] = (flagValue, DateTime.Now);
		return flagValue;
	}

	/// <summary>
	/// Any failure, including network or parse errors, is logged and replaced by the default, so a
	/// flag lookup never throws.
	/// </summary>
	private bool RetrieveFeatureFlag(Connection conn, string flagName, bool defaultValue)
	{
		try
		{
			return this.JsonRequest<bool>(conn, "FeatureFlag/" + flagName, null);
		}
		catch (Exception exception)
		{
			((ILogger)this._logger).Error(exception, "Error getting flag {flag} for conn {conn}", flagName, conn);
			return defaultValue;
		}
	}

	/// <summary>
	/// Always returns one variable, EffectiveDate, whose default value is today's local date
	/// formatted as yyyyMMdd, for example 20240131.
	/// </summary>
	public override List<Dictionary<string, string>> GetVariables(Connection Conn)
	{
		Dictionary<string, string> item = new Dictionary<string, string>
		{
			{ "VARIABLE_NAME", "EffectiveDate" },
			{ "DESCRIPTION", null },
			{ "DESC_ATTRIBUTE", null },
			{ "VALUE_TYPE", "DateTime" },
			{ "VALUE_ATTRIBUTE", null },
			{
				"MULTILINE",
				AnalysisServices.DataAccessorBase.BoolToSchemaString(false)
			},
			{
				"MANDATORY",
				AnalysisServices.DataAccessorBase.BoolToSchemaString(false)
			},
			{ "ORDER", "0" },
			{
				"DEFAULT_VALUE",
				DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
			},
			{
				"DEFAULT_DYNAMIC",
				AnalysisServices.DataAccessorBase.BoolToSchemaString(true)
			},
			{
				"DEFAULT_OPERATOR",
				0.ToString(CultureInfo.InvariantCulture)
			},
			{
				"DATA_TYPE",
				1.ToString(CultureInfo.InvariantCulture)
			},
			{ "DIMENSION_UNIQUE_NAME", null },
			{ "HIERARCHY_UNIQUE_NAME", null },
			{ "LEVEL_UNIQUE_NAME", null },
			{ "TABLE_NAME", null },
			{ "COLUMN_NAME", null },
			{
				"VALUE_SELCTIONTYPE",
				3.ToString(CultureInfo.InvariantCulture)
			},
			{ "CAPTION", "EffectiveDate" }
		};
		return new List<Dictionary<string, string>> { item };
	}

	/// <summary>
	/// Each known schema GUID maps to one retrieval method; any failure inside is wrapped in
	/// MetadataException.
	/// </summary>
	protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
	{
		try
		{
			if (Schema == Schemas.Catalogs)
			{
				return RetrieveCatalogs(Conn);
			}
			if (Schema == Schemas.Cubes)
			{
				return RetrieveCubes(Conn);
			}
			if (Schema == Schemas.Dimensions)
			{
				return RetrieveDimensions(Conn);
			}
			if (Schema == Schemas.Hierarchies)
			{
				return RetrieveHierarchies(Conn);
			}
			if (Schema == Schemas.Levels)
			{
				return RetrieveLevels(Conn);
			}
			if (Schema == Schemas.Measures)
			{
				return RetrieveMeasures(Conn);
			}
			if (Schema == Schemas.Sets)
			{
				return RetrieveNamedSets(Conn);
			}
			if (Schema == ServerSetsSchemaGuid)
			{
				return RetrieveServerNamedSets(Conn);
			}
			if (Schema == Schemas.MemberProperties)
			{
				return RetrieveMemberProperties(Conn);
			}
			if (Schema == Schemas.Members)
			{
				_ = (string)Restrictions[4];
				return this.GetMembers<MemberInfo, int>(Conn, Restrictions).ToList();
			}
		}
		catch (Exception ex)
		{
			throw new MetadataException(ex);
		}
		// An unmatched schema is thrown after the try block, so it surfaces as
		// NotSupportedException and is not wrapped.
		throw new NotSupportedException();
	}

	public override string GetCommandText(ITableQuery Query)
	{
		if (Query is SqlQuery sqlQuery)
		{
			return this.GetSqlGenerator().SubstituteParameters(sqlQuery.CommandTextToRun, sqlQuery.Parameters, sqlQuery.EnclosedParameters);
		}
		return base.GetCommandText(Query);
	}

	public override string GetCommandText(Connection Conn, CustomInstruction Instruction)
	{
		if (Instruction is SqlInstructionBase)
		{
			return this.GetSqlGenerator().GenerateSql(Instruction);
		}
		return base.GetCommandText(Conn, Instruction);
	}

	public virtual bool UseTags => false;

	/// <summary>
	/// Errors are logged and turned into a null result, so callers see a missing row rather than an
	/// exception.
	/// </summary>
	protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
	{
		try
		{
			if (Schema == Schemas.Members)
			{
				// Restriction index 8 holds the member unique name.
				string memberUniqueName = (string)Restrictions[8];
				if (!MdxParser.TryParseUniqueNameParts(memberUniqueName, out var parts, true, out bool isKey))
				{
					throw new InvalidOperationException("Invalid unique name " + memberUniqueName);
				}
				// Only three-part names (dimension, hierarchy, member) are looked up in the
				// hierarchy's member tables.
				if (parts.Length == 3)
				{
					string uniqueName = AnalysisServices.DataAccessorBase.FixUniqueNameParts(new string[2]
					{
						parts[0],
						parts[1]
					});
					// The two-part name is normalised through the hierarchy rowset before loading
					// that hierarchy's members.
					uniqueName = GetHierProp(Conn, uniqueName, "HIERARCHY_UNIQUE_NAME");
					HierarchyMembers hierarchyMembers = GetHierarchyMembers(Conn, uniqueName);
					string memberName = parts[2];
					MemberInfo member = null;
					// A key-form name whose text parses as an integer is looked up by key first;
					// otherwise, or on a miss, lookup goes by name, then by the collection itself,
					// and "*" falls back to a synthetic all member.
					if (!isKey || !int.TryParse(memberName, NumberStyles.Any, CultureInfo.InvariantCulture, out var key) || !hierarchyMembers.memberLookupByKey.TryGetValue(key, out member))
					{
						if (!hierarchyMembers.memberLookupByName.TryGetValue(memberName, out member) && !hierarchyMembers.TryGetValue(memberName, out member) && memberName == "*")
						{
							member = GetAllMemberInfo();
						}
					}
					if (member != null)
					{
						return CreateMember(Conn, uniqueName, value);
					}
				}
				// Names not resolved above are tried as session-defined members before giving up
				// with null.
				if (this.TryCreateSessionMemberMetadata(Conn, memberUniqueName, out var dict))
				{
					return dict;
				}
				return null;
			}
			if (Schema == Schemas.Alias)
			{
				throw new NotSupportedException();
			}
			if (Schema == TagsSchema)
			{
				// For the tags schema the tag name is taken from restriction index 3.
				return RetrieveTag(Conn, (string)Restrictions[3]);
			}
			// Other schemas are answered by searching the matching rowset; the out value is null
			// when nothing was found.
			this.TryRetrieveOlapRowFromRowset(Conn, Schema, Restrictions, out var target);
			return target;
		}
		catch (Exception exception)
		{
			((ILogger)this._logger).Error(exception, "Error in RetrieveOlapRowImpl");
			return null;
		}
	}

	/// <summary>
	/// Builds the synthetic "*" member at level 1 with the shared AllMemberKey.
	/// </summary>
	private static MemberInfo GetAllMemberInfo()
	{
		MemberInfo allMember = new MemberInfo();
		allMember.Name = "*";
		allMember.Caption = "*";
		allMember.Key = AllMemberKey;
		allMember.Level = 1;
		return allMember;
	}

	/// <summary>
	/// Declines every conversion, so exceptions pass through unchanged.
	/// </summary>
	protected override bool TryConvertException(Exception originalEx, out Exception newException)
	{
		newException = null;
		return false;
	}

	/// <summary>
	/// One catalog row per tenant returned for the current user; the full tenant record is kept as
	/// JSON alongside the extracted columns.
	/// </summary>
	private List<Dictionary<string, string>> RetrieveCatalogs(Connection conn)
	{
		List<Dictionary<string, string>> catalogs = new List<Dictionary<string, string>>();
		TenantInfo[] tenants = this.JsonRequest<TenantInfo[]>(conn, "Security/UserTenants", null);
		foreach (TenantInfo tenantInfo in tenants)
		{
			Dictionary<string, string> catalog = base.CreateMetadataDictionary();
			catalog["CATALOG_NAME"] = tenantInfo.name;
			catalog["XL3_CATALOG_CAPTION"] = tenantInfo.name;
			catalog["DESCRIPTION"] = null;
			catalog["ROLES"] = null;
			// DATE_MODIFIED is the local time of this call, not a value from the tenant record.
			catalog["DATE_MODIFIED"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			catalog["WEB_API_URL"] = tenantInfo.webApiUrl;
			catalog["SSAS_CS"] = tenantInfo.analysisServicesCS;
			catalog["IS_FCR_CHALLENGER"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(tenantInfo.isFCRChallenger);
			catalog["IS_AXL_CHALLENGER"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(tenantInfo.isAXLChallenger);
			catalog["JSON"] = JsonConvert.SerializeObject((object)tenantInfo);
			catalogs.Add(catalog);
		}
		return catalogs;
	}

	internal virtual List<Dictionary<string, string>> RetrieveCubes(Connection conn)
	{
		List<Dictionary<string, string>> cubes = new List<Dictionary<string, string>>();
		// Each model becomes a writable CUBE row, and each of its views becomes a read-only
		// VIRTUAL CUBE row in the same catalog.
		ModelInfo[] models = this.JsonRequest<ModelInfo[]>(conn, "Metadata/model", null);
		foreach (ModelInfo model in models)
		{
			// Set before serialization, so the JSON column and the MANAGED column both record
			// false.
			model.managedModel = false;
			Dictionary<string, string> cube = base.CreateMetadataDictionary();
			cube["CATALOG_NAME"] = conn.Database.Value;
			cube["CUBE_NAME"] = model.modelName;
			cube["CUBE_TYPE"] = "CUBE";
			cube["IS_DRILLTHROUGH_ENABLED"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(true);
			cube["IS_WRITE_ENABLED"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(true);
			cube["LAST_DATA_UPDATE"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			cube["DESCRIPTION"] = null;
			cube["CUBE_CAPTION"] = model.modelName;
			cube["MANAGED"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(model.managedModel);
			cube["ISDEFAULTCONSOL"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(model.defaultConsolidationModel);
			cube["JSON"] = JsonConvert.SerializeObject((object)model);
			cubes.Add(cube);
			// Models without views add only their own row.
			if (model.modelViews == null)
			{
				continue;
			}
			ModelViewInfo[] modelViews = model.modelViews;
			foreach (ModelViewInfo modelViewInfo in modelViews)
			{
				Dictionary<string, string> viewCube = base.CreateMetadataDictionary();
				viewCube["CATALOG_NAME"] = conn.Database.Value;
				viewCube["CUBE_NAME"] = modelViewInfo.viewName;
				viewCube["CUBE_TYPE"] = "VIRTUAL CUBE";
				viewCube["IS_DRILLTHROUGH_ENABLED"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(false);
				viewCube["IS_WRITE_ENABLED"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(false);
				viewCube["LAST_DATA_UPDATE"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				viewCube["DESCRIPTION"] = null;
				viewCube["CUBE_CAPTION"] = modelViewInfo.viewName;
				viewCube["JSON"] = JsonConvert.SerializeObject((object)modelViewInfo);
				viewCube["MANAGED"] = null;
				cubes.Add(viewCube);
			}
		}
		return cubes;
	}

	/// <summary>
	/// Lists dimensions that belong to the current cube; when the cube is a view, non-measure
	/// dimensions placed only on the hidden axis are left out.
	/// </summary>
	internal virtual List<Dictionary<string, string>> RetrieveDimensions(Connection conn)
	{
		Dictionary<string, ModelDimensionInfo> cubeDimensions = GetCubeDimensions(conn);
		List<Dictionary<string, string>> dimensions = new List<Dictionary<string, string>>();
		DimensionInfo[] dimensionInfos = this.JsonRequest<DimensionInfo[]>(conn, "Metadata/dimension", null);
		int ordinal = 0;
		TryGetModelViewInfo(conn, out var view);
		foreach (DimensionInfo dimensionInfo in dimensionInfos)
		{
			// Dimensions the server knows but the cube does not use are skipped.
			if (!cubeDimensions.TryGetValue(dimensionInfo.dimensionName, out var modelDimension))
			{
				continue;
			}
			// All on an empty sequence is true, so a non-measure dimension missing from the view's
			// dimension list is also skipped.
			if (dimensionInfo.dimensionType != DimensionType.Measure && view != null && view.modelViewDimensions.Where((ModelViewDimensionInfo x) => x.dimensionName == dimensionInfo.dimensionName).All((ModelViewDimensionInfo x) => x.axis == ViewAxis.Hidden))
			{
				continue;
			}
			Dictionary<string, string> row = base.CreateMetadataDictionary();
			row["DIMENSION_UNIQUE_NAME"] = AnalysisServices.DataAccessorBase.FixUniqueNamePart(dimensionInfo.dimensionName);
			row["DIMENSION_NAME"] = dimensionInfo.dimensionName;
			row["DIMENSION_CAPTION"] = dimensionInfo.dimensionName;
			row["DESCRIPTION"] = null;
			// DEFAULT_HIERARCHY starts as the DefaultHierarchy name and is replaced below when a
			// hierarchy is marked default.
			row["DEFAULT_HIERARCHY"] = AnalysisServices.DataAccessorBase.FixUniqueNameParts(new string[2] { dimensionInfo.dimensionName, "DefaultHierarchy" });
			row["DIMENSION_TYPE"] = Convert(dimensionInfo.dimensionType).ToString(CultureInfo.InvariantCulture);
			// The ordinal counts only rows kept, so skipped dimensions leave no gaps.
			row["DIMENSION_ORDINAL"] = ordinal.ToString(CultureInfo.InvariantCulture);
			if (dimensionInfo.hierarchies != null && dimensionInfo.hierarchies.TryGetFirst((HierarchyInfo h) => h.isDefaultHierarchy, out var first))
			{
				// An empty name on the default hierarchy still maps to DefaultHierarchy.
				string hierarchyName = (first.hierarchyName.IsNullOrEmpty() ? "DefaultHierarchy" : first.hierarchyName);
				row["DEFAULT_HIERARCHY"] = AnalysisServices.DataAccessorBase.FixUniqueNameParts(new string[2] { dimensionInfo.dimensionName, hierarchyName });
			}
			row["JSON"] = JsonConvert.SerializeObject((object)dimensionInfo);
			// LORDANOR_TYPE keeps the raw enum number, while DIMENSION_TYPE holds the value mapped
			// by Convert.
			row["LORDANOR_TYPE"] = ((int)dimensionInfo.dimensionType).ToString(CultureInfo.InvariantCulture);
			row["LORDANOR_TIME_BASED"] = AnalysisServices.DataAccessorBase.BoolToSchemaString(dimensionInfo.timeBasedHierarchies);
			// A null modelDimension comes from views, whose dimensions are registered without
			// ModelDimensionInfo; these get role "0".
			if (modelDimension != null)
			{
				row["ROLE"] = modelDimension.role;
			}
			else
			{
				row["ROLE"] = "0";
			}
			dimensions.Add(row);
			ordinal++;
		}
		return dimensions;
	}

	/// <summary>
	/// Reads the current cube's JSON and tries it first as a model, then as a view; view dimensions
	/// are mapped to null entries.
	/// </summary>
	private Dictionary<string, ModelDimensionInfo> GetCubeDimensions(Connection conn)
	{
		Dictionary<string, ModelDimensionInfo> cubeDimensions = new Dictionary<string, ModelDimensionInfo>();
		string cubeProp = GetCubeProp(conn, "JSON");
		ModelInfo modelInfo = JsonConvert.DeserializeObject<ModelInfo>(cubeProp);
		if (modelInfo.dimensions != null)
		{
			ModelDimensionInfo[] dimensionInfo = modelInfo.dimensionInfo;
			foreach (ModelDimensionInfo modelDimensionInfo in dimensionInfo)
			{
				// Dictionary.Add throws ArgumentException if two entries share a dimension name.
				cubeDimensions.Add(modelDimensionInfo.dimensionName, modelDimensionInfo);
			}
		}
		else
		{
			ModelViewInfo modelViewInfo = JsonConvert.DeserializeObject<ModelViewInfo>(cubeProp);
			if (modelViewInfo.modelViewDimensions != null)
			{
				ModelViewDimensionInfo[] modelViewDimensions = modelViewInfo.modelViewDimensions;
				foreach (ModelViewDimensionInfo modelViewDimensionInfo in modelViewDimensions)
				{
					cubeDimensions.Add(modelViewDimensionInfo.dimensionName, null);
				}
			}
		}
		return cubeDimensions;
	}

	/// <summary>
	/// Maps the API dimension type to a fixed code; types not listed map to 0.
	/// </summary>
	private int Convert(DimensionType dimensionType)
	{
		if (dimensionType == DimensionType.Measure)
		{
			return 2;
		}
		if (dimensionType == DimensionType.Account)
		{
			return 6;
		}
		if (dimensionType == DimensionType.Time)
		{
			return 1;
		}
		if (dimensionType == DimensionType.Currency)
		{
			return 11;
		}
		if (dimensionType == DimensionType.Scenario)
		{
			return 9;
		}
		return 0;
	}

	/// <summary>
	/// Only VIRTUAL CUBE rows are parsed as views; for a normal cube view stays null and the result
	/// is false.
	/// </summary>
	internal bool TryGetModelViewInfo(Connection conn, out ModelViewInfo view)
	{
		view = null;
		if (GetCubeProp(conn, "CUBE_TYPE") == "VIRTUAL CUBE")
		{
			string cubeProp = GetCubeProp(conn, "JSON");
			view = JsonConvert.DeserializeObject<ModelViewInfo>(cubeProp);
		}
		return view != null;
	}
}
