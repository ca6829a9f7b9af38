/*
 * Serves calc-script metadata, default members, dimension provider ids, translations and
 * OAuth/OIDC settings to the rest of the accessor, mostly through JSON or zip requests against the
 * server. Script listing and dictionary lookups first check the per-user cache and only fetch on a
 * miss, then hand the result back to the cache. Script parameters are found by scanning a script's
 * exported XML for brace tokens, and ExecuteNonQuery posts variable name/value pairs to run a
 * script. Auth settings are fetched once per server into a static map and feed the token endpoint,
 * OAuth and OIDC getters.
 */
#define HelixTL
#pragma warning disable IDE0079 // Remove unnecessary suppression - is used in one config of compile
#pragma warning disable IDE0051 // Unused private members
#pragma warning disable IDE0060 // Unused method parameters

using System;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json.Linq;

using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

// Explicit using to allow us to fully qualify the MemberInfo with int key


namespace TalmeVio.Data.Lordanor
{
using System.Collections.Concurrent;
using System.Globalization;

using Data.Access;
using Data.AnalysisServices;
using Data.ReportDefinition;

using Identity;


	public partial class DataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor, IMdqDataAccessor<MemberInfo, int>
	{
		private static Guid TagsSchema = new Guid("23DF5B02-31FE-4462-B2FD-2B06D64B9F08");

		/// <summary>
		/// Maps DefaultMemberType case-insensitively to a hierarchy property; any other value, null
		/// included, keeps DEFAULT_MEMBER. For "input" on a hierarchy with no DEFAULT_INPUT_MEMBER,
		/// the DEFAULT_MEMBER value comes back instead, and null if that is missing too.
		/// </summary>
		public override string GetDefaultMember(Connection Conn, string Hierarchy, string DefaultMemberType)
		{
			string prop = "DEFAULT_MEMBER";
			if (String.Equals(DefaultMemberType, "input", StringComparison.OrdinalIgnoreCase))
			{
				prop = "DEFAULT_INPUT_MEMBER";
			}
			else if (String.Equals(DefaultMemberType, "reporting", StringComparison.OrdinalIgnoreCase))
			{
				prop = "DEFAULT_REPORTING_MEMBER";
			}

			string result = GetHierProp(Conn, Hierarchy, prop);

			// I.e. a fallback option
			if (result == null)
			{
				result = GetHierProp(Conn, Hierarchy, "DEFAULT_MEMBER");
			}

			return result;
		}

		/// <summary>
		/// Cache entries are keyed by the script schema guid per connection; on a miss the freshly
		/// built rows are returned whatever TryCacheOlapRowset does, with XL3_UNIQUE_NAME passed as
		/// the row key column.
		/// </summary>
		public override List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
		{
			var cacheKey = Properties.ExecutableScript.SchemaGuid;
			var cachePolicy = GetCachePolicy(Conn, cacheKey);
			if (!_UserCache.TryGetValues(Conn, cacheKey, cachePolicy, out List<Dictionary<string, string>> res))
			{
				res = RetrieveExecutableScripts(Conn);

				TryCacheOlapRowset(Conn, cacheKey, "XL3_UNIQUE_NAME", res);
			}

			return res;
		}

		/// <summary>
		/// Reads only the first zip entry as XML and gathers candidate text from every attribute
		/// value on the root and its descendants, plus the root's text.
		/// </summary>
		public override List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
		{
			// GET /FileSystem/Export/{substitutionName}

			using (var zipStream = ZipRequest(Conn, $"FileSystem/Export/{ScriptName}", null))
			using (var instream = zipStream.Entries[0].Open())
			{
				var doc = XDocument.Load(instream);

				var paramKeys = doc.Root.
					DescendantsAndSelf().
						Attributes().
							Select(attr => attr.Value);

				// XElement.Value joins all descendant text nodes into one string, so element text
				// is scanned as a single block.
				var paramValues = doc.Root.Value;

				// The lazy pattern splits adjacent tokens, so "{Year}-{Entity}" yields Year and
				// Entity, and an empty "{}" is not matched because at least one character is
				// required; Distinct keeps first-seen order, which sets the row order below.
				var uniqueTokens = paramKeys

						// Add the values to the names to be scanned for tokens
						.ConcatOne(paramValues)

						// Filter to be the ones with potential tokens in
						.Where(t => t.IndexOf('{') > -1)

						// Search for "{*}" in each of the strings
						.SelectMany(txt => Regex.Matches(txt, @"\{.+?\}").Cast<Match>())

						.Select(m => m.Value.Substring(1, m.Value.Length - 2))

						// Remove dupes - names and values might share a token
						.Distinct()
					;


				var parameters = new List<Dictionary<string, string>>();

				foreach (var param in uniqueTokens)
				{
					// Each distinct token becomes one value-type parameter with no prompt or
					// default value.
					var row = CreateMetadataDictionary();

					row["SCRIPTPARAM_NAME"] = param;
					row["SCRIPTPARAM_PROMPT"] = null;
					row["SCRIPTPARAM_TYPE"] = "SCRIPTPARAMTYPE_VALUE";
					
					// The constants correspond to the variant types from OleDb, 999 being a type to
					// say, in effect, anything
					row["SCRIPTPARAM_DATATYPE"] = 999.ToString(CultureInfo.InvariantCulture);
					
					row["SCRIPTPARAM_VALUE"] = null;

					parameters.Add(row);
				}

				return parameters;
			}
		}

		/// <summary>
		/// One request with descendants=true returns the whole tree, which is flattened here and
		/// narrowed to calc scripts; each becomes a rowset row.
		/// </summary>
		private List<Dictionary<string, string>> RetrieveExecutableScripts(Connection Conn)
		{
			var resultData = new List<Dictionary<string, string>>();

			var fs = JsonRequest<FileSystemObject>(Conn, "FileSystem/Specific/?descendants=true", null);

			// Flatten them since we're actually recursing here already using the query param
			IEnumerable<FileSystemObject> flatFileList = fs.folderContent.AllRecursive(x => x.folderContent ?? Array.Empty<FileSystemObject>());

			// Get all calcscripts
			var scripts = flatFileList.Where(x => x.objectType == FileSystemType.CalcScript);

			foreach (var fsc in scripts)
			{
				// Logic to suss out the "folder path" from the full name of the object
				var tokens = fsc.fullPath.TrimStart('/').Split('/');
				// The last path segment is the script itself, so "/Finance/Plan/Alloc" gives
				// folder "Finance\Plan", and a root-level "/Alloc" gives an empty folder.
				var displayFolder = String.Join(@"\", tokens.Take(tokens.Length - 1));

				var row = CreateMetadataDictionary();

				row["CATALOG_NAME"] = Conn.Database.Value;
				row["CUBE_NAME"] = Conn.Cube.Value;
				// The full path, leading slash included, is both the name and the unique key;
				// ExecuteNonQuery trims that slash when it builds the request URL.
				row["SCRIPT_NAME"] = fsc.fullPath;
				row["DISPLAY_FOLDER"] = displayFolder;
				row["SCRIPT_CAPTION"] = fsc.name;
				row["XL3_UNIQUE_NAME"] = fsc.fullPath;

				resultData.Add(row);
			}

			return resultData;
		}

		static private readonly ConcurrentDictionary<(string serverUrl, string clientId), (bool, DateTime)> _featureFlags = new();

		/// <summary>
		/// The shared config is cloned so switching to POST with a text body does not alter it for
		/// other requests.
		/// </summary>
		private object ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
		{
			var config = CheckConfig(null).Clone();

			config.method = HttpMethod.Post;

			config.dataType = "text/plain";
			// Variables flatten into one array of alternating names and values, e.g. Rate=1.5
			// becomes ["Rate","1.5"]; IFormattable values use invariant culture so the decimal
			// separator does not follow the user's locale, and a null value leaves a null entry.
			config.data = Instruction.Variables.SelectMany(v =>
				{
					var unboxed = v.Value.BoxedValue;
					return new[] { v.Key, (unboxed as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? unboxed?.ToString() };

				}
			).ToArray();

			var res = JsonRequest<CalcScriptResult>(Conn, $"Query/calc/{Instruction.ScriptName.TrimStart('/')}?async=true", config);


			// A null response is replaced by an empty result so callers receive an object.
			return res ?? new CalcScriptResult();
		}

		static readonly Guid ServerSetsSchemaGuid = new Guid("DD43F7A0-C9D3-471E-929A-3AA3A1D9C4FC");

		/// <summary>
		/// Only a first parameter that is exactly the string "SignalRConfig" is handled here; any
		/// other value, or a non-string, goes to the base.
		/// </summary>
		public override object GetObject(Connection Conn, object[] Parameters)
		{
			object result;

			if (Parameters[0] as string == "SignalRConfig")
			{
				result = JsonRequest<SignalRConnfig>(Conn, "SignalR/GetSignalRConfig", null);
			}
			else
			{
				result = base.GetObject(Conn, Parameters);
			}

			return result;
		}

		/// <summary>
		/// Turns a provider id back into a hierarchy: "ROLE:Sales" finds the first dimension whose
		/// ROLE is "Sales" and returns its DEFAULT_HIERARCHY; "3" matches LORDANOR_TYPE "3".
		/// "ROLE:Other", "0" and non-numeric ids count as defaults and give null, as does no
		/// matching dimension.
		/// </summary>
		protected override string GetUpdatedHierarchy(Connection conn, string providerId)
		{
			// If the hierarchy is a default, then it is in the list of dimensions
			string nameOfPropToTest;
			string valueOfPropToTest;
			bool isDefault;

			if (providerId.StartsWith("ROLE:"))
			{
				var role = providerId.Substring("ROLE:".Length);

				// If it's a default, we don't have a dimension for it
				isDefault = String.Equals(role, "Other", StringComparison.OrdinalIgnoreCase);
				
				nameOfPropToTest = "ROLE";
				valueOfPropToTest = role;
			}
			else if (int.TryParse(providerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lordanorType))
			{
				isDefault = lordanorType == 0;
				nameOfPropToTest = "LORDANOR_TYPE";
				// The raw text is compared, not the parsed number, so "03" parses but only matches
				// a stored "03".
				valueOfPropToTest = providerId;
			}
			else
			{
				isDefault = true;
				nameOfPropToTest = valueOfPropToTest = null;
			}


			if (!isDefault)
			{
				// We need to look up which dimension this is in
				var dim = GetDimensions(conn).FirstOrDefault(d => d[nameOfPropToTest] == valueOfPropToTest);
				if (dim != null)
				{
					return dim["DEFAULT_HIERARCHY"];
				}
			}

			return null;

		}

		protected override void SetDimensionProps(Connection conn, Dimension dim, Dictionary<string, string> row, ServerTypes ServerType)
		{
			// Get the common properties
			base.SetDimensionProps(conn, dim, row, ServerType);

			dim.ProviderId = GetHierarchyProviderId(conn, dim.UniqueName);
		}

		/// <summary>
		/// Produces "ROLE:&lt;role&gt;" only for a hierarchy that is its dimension's default
		/// hierarchy, the form GetUpdatedHierarchy parses back; other hierarchies get null.
		/// </summary>
		private string GetHierarchyProviderId(Connection conn, string uniqueName)
		{
			string dimName = GetHierProp(conn, uniqueName, "DIMENSION_UNIQUE_NAME");
			var dimProps = GetDimProps(conn, dimName);

			// Does this hierarchy belong to a dimension by "Property" (LordanorType/Role)
			if (uniqueName == dimProps["DEFAULT_HIERARCHY"])
			{
				return $"ROLE:{dimProps["ROLE"]}";
			}

			else
			{
				return null;
			}
		}

		public override string GetTranslation(Connection conn, string dictionary, string value, string langOverride)
		{
			// An empty or null override falls back to the connection's culture.
			string culture = String.IsNullOrEmpty(langOverride) ? GetCultureForConn(conn) : langOverride;

			// Some translations are definied as part of the config - e.g. Yes/No - then there might be a Yes/No dictionary for each language
			string key = dictionary + "/" + culture;

			// The same "dictionary/culture" key, e.g. "YesNo/fr-FR", is both the cache key and the
			// request path suffix.
			var schemaGuid = Schemas.Dictionaries;

			var cachePolicy = GetCachePolicy(conn, schemaGuid);

			if (!_UserCache.TryGetValue(conn, schemaGuid, key, cachePolicy, out Dictionary<string, string> res))
			{
				// Get the dictionary /api/v1/Metadata/dictionary/{dictionary}/{cultureInfo}
				res = JsonRequest<Dictionary<string, string>>(conn, "Metadata/dictionary/" + key, null);

				TryCacheValue(conn, cachePolicy, Schemas.Dictionaries, key, res);
			}


			// A value missing from the dictionary is returned untranslated.
			if (res.TryGetValue(value, out string translation))
			{
				return translation;
			}

			return value;
		}

		public override void Cancel()
		{
			// The in-flight query is cancelled before the base cancellation runs.
			_currentQuery?.Cancel();

			base.Cancel();
		}

		internal static StringComparer NameComparer = StringComparer.CurrentCultureIgnoreCase;
		internal static StringComparer CaptionComparer = StringComparer.CurrentCultureIgnoreCase;

		/// <summary>
		/// True only when the selection type is the enum default and the item is a Member, or a
		/// custom item that does not use selections.
		/// </summary>
		internal static bool IsExplicitMemberSelection(MemberSelection memsel)
		{
			if (memsel.SelectionType == default)
			{
				if (memsel.Item is Member)
				{
					return true;
				}

				return memsel.Item is CustomSelectionItem customItem && !customItem.UseSelections;
			}

			return false;
		}

		/// <summary>
		/// Returns (true, date) only when Props exists, has the key and holds a DateTime; a missing
		/// Props, missing key or non-date value gives (false, null).
		/// </summary>
		internal static (bool Found, object Value) TryGetDateProp(TalmeVio.Data.MemberInfo mi, string propName)
		{
			object propValue = null;
			if ((mi.Props?.TryGetValue(propName, out propValue) ?? false) && propValue is DateTime date)
			{
				return (true, date);
			}

			return (false, null);
		}

		internal class WriteSecurityData
		{
			public List<string> RestrictedHierarchies;
			public Dictionary<string, int[]> AllowedMembers;
			public List<Tuple<string[], int[]>> AllowedTuples;

			public bool RestrictTuples;
			public bool RestrictMembers;
		}

		private class BatchedWriteback
		{
			public string AllocationMethod { get; set; }
			public List<string> Dimensions { get; set; }
			public List<BatchedWritebackTuple> Tuples { get; set; }

			/// <summary>
			/// Dimension order matters: ("Even", ["Year","Entity"]) gives "Even~Year~Entity", and
			/// an empty list gives "Even~".
			/// </summary>
			public static string GetKey(List<string> dims, string allocationMethod)
			{
				return allocationMethod + "~" + String.Join("~", dims);
			}
		}

		private class BatchedWritebackTuple
		{

			/// <summary>
			/// Null key or name lists are left out of the JSON, so a tuple can be sent with only
			/// one of them.
			/// </summary>
			[Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
			public List<int> keys { get; set; }

			[Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
			public List<string> names { get; set; }

			public string newValue { get; set; }

		}

		/// <summary>
		/// Each log header is added only when missing, and before the base adds its own.
		/// </summary>
		protected override void AddLoggingHeaders(RequestConfiguration config, HttpRequestMessage req)
		{
			AddLogHeaderIfMissing(req, "Customer-Tenant", "Customer-Tenant");
			AddLogHeaderIfMissing(req, "Workbook-Path", "Workbook-Path");
			AddLogHeaderIfMissing(req, "Workbook-Name", "Workbook-Name");

			base.AddLoggingHeaders(config, req);

		}

		internal void FireCalculationsCreated(CalculationsCreatedEventArgs e) => base.OnCalculationsCreated(e);

		#region Use DimKeys over Names when we can

		/// <summary>
		/// The connection's UseDimKeys setting wins; otherwise the hierarchy's dimension decides
		/// through its LORDANOR_TIME_BASED flag.
		/// </summary>
		internal bool UseDimensionKeys(Connection conn, string hierUn)
		{
			if (ConnOverridesUseDimensionKeys(conn))
			{
				return true;
			}

			string hierDim = GetHierProp(conn, hierUn, "DIMENSION_UNIQUE_NAME");
			return DataAccessorBase.SchemaStringToBool(GetDimProp(conn, hierDim, "LORDANOR_TIME_BASED"));
		}

		/// <summary>
		/// Overload for callers that already know whether the hierarchy is time-based.
		/// </summary>
		internal static bool UseDimensionKeys(Connection conn, bool hierIsTimeSensitive)
		{
			if (ConnOverridesUseDimensionKeys(conn))
			{
				return true;
			}

			return hierIsTimeSensitive;
		}

		private static bool ConnOverridesUseDimensionKeys(Connection conn)
		{
			return conn.Properties.TryGetValue("UseDimKeys", out string useDimKeys) && SchemaStringToBool(useDimKeys);
		}

		#endregion Use DimKeys over Names when we can

		/// <summary>
		/// Static, so shared by all accessors; keyed by server URL ignoring case and filled on the
		/// first auth lookup for each server.
		/// </summary>
		private static readonly ConcurrentDictionary<string, AuthConfig> _authConfigs = new ConcurrentDictionary<string, AuthConfig>(StringComparer.OrdinalIgnoreCase);
#pragma warning disable IDE0060 // Remove unused parameter
		/// <summary>
		/// Connections for which IsDorriliaHost is true take their settings from _anaAccessor.
		/// </summary>
		public override UserAuthenticationConfiguration GetUserAuthenticationConfig(Connection Conn)
#pragma warning restore IDE0060 // Remove unused parameter
		{
			if (Conn.IsDorriliaHost())
			{
				return _anaAccessor.GetUserAuthenticationConfig(Conn);
			}

			return base.GetUserAuthenticationConfig(Conn);
		}

		private (AuthConfig Cfg, OpenIdConnectConfiguration Oidc) GetOAuthConfigs(Connection Conn)
		{
			var cfg = _authConfigs.GetOrAdd(Conn.Server.Value, uri =>
			{
				var requestConfig = new RequestConfiguration() { auth = false, useSession = false, customProperties = new Dictionary<string, string>() { { RequestPropUseServerUrl, "true" } } };

				try
				{
					return JsonRequest<AuthConfig>(Conn, "Auth0Config", requestConfig);
				}
				catch (HttpRequestExceptionWithDetails e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
				{
					try
					{					
						return JsonRequest<AuthConfig>(Conn, "AuthConfig", requestConfig);
					}
					catch (HttpRequestExceptionWithDetails e2) when (e2.StatusCode == System.Net.HttpStatusCode.NotFound)
					{
						return new AuthConfig();
					}
				}
			});

			OpenIdConnectConfiguration config = null;
			if (cfg.Domain != "lordanorapp.onmicrosoft.com" && cfg.ClientId != null)
			{
				UriBuilder uriBuilder = new UriBuilder("https", cfg.Domain);
				uriBuilder.Path = ".well-known/openid-configuration";

				config = GetOidcConfigfiguration(uriBuilder.Uri.ToString());
			}

			return (cfg, config);
		}

		public override string GetSecurityTokenEndpoint(Connection Conn)
		{
			// Null when no OIDC configuration was loaded.
			return GetOAuthConfigs(Conn).Oidc?.TokenEndpoint;
		}

		public override IOAuthConfiguration GetOAuthConfig(Connection Conn)
		{
			var (cfg, config) = GetOAuthConfigs(Conn);
			if (config == null)
			{
				return null;
			}


			// The offered scopes are the four standard ones the server also lists; a server
			// listing openid, email and phone yields openid and email, and a HashSet gives no
			// fixed order.
			HashSet<string> scopesSupported = new HashSet<string>(new[] { "openid", "profile", "email", "offline_access" });
			scopesSupported.IntersectWith(config.ScopesSupported);

			return new OAuthConfiguration()
			{
				ClientID = cfg.ClientId,
				AuthorizeUri = config.AuthorizationEndpoint, 
				TokenUri = config.TokenEndpoint,
				Scopes = scopesSupported.ToArray(),
				ResponseType = "code",
				TokenType = "access_token",
				Audience = cfg.Audience
			};
		}

		public override OpenIdConnectConfiguration GetOidcConfig(Connection Conn) => GetOAuthConfigs(Conn).Oidc;

	}
}
