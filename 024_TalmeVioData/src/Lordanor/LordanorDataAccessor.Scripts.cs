/*
 * Supplies the script, default-member, writeback-hierarchy, translation and OAuth parts of an
 * accessor that reaches the server through HTTP JSON requests. Executable scripts are listed from
 * a recursive file-system listing and cached per user. Their parameters come from scanning an
 * exported zip's XML for {name} placeholders, and ExecuteNonQuery posts name/value pairs to the
 * calc endpoint. Provider ids built by GetHierarchyProviderId are resolved back to a default
 * hierarchy by GetUpdatedHierarchy. Auth settings are fetched once per server URL into a static
 * cache, and OIDC discovery runs only when that config has a client id and a domain other than one
 * fixed value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Dorrilia;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using Newtonsoft.Json;
using TalmeVio.Identity;
using System.Security.Cryptography;
using System.Reflection;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Converters;
using Serilog;
using TalmeVio.Resources;

namespace TalmeVio.Data.Lordanor
{
	public partial class LordanorDataAccessor : HttpJsonDataAccessorBase, IRelationalAccessor, IMdqDataAccessor<MemberInfo, int>, IRawDataAccessor
	{
		private static readonly Guid TagsSchema =  new Guid("23DF5B02-31FE-4462-B2FD-2B06D64B9F08");

		private static readonly ConcurrentDictionary<(string connId, string tag), (bool supported, DateTime lastChecked)> _featureFlags = new();
		/// <summary>
		/// True only for "input" or "reporting", ignoring case; these are the two values
		/// GetDefaultMember maps to their own hierarchy properties.
		/// </summary>
		private bool HasCustomDefaultMemberType(string defMemType)
		{
			return string.Equals(defMemType, "input", StringComparison.OrdinalIgnoreCase) ||
				   string.Equals(defMemType, "reporting", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// "input" reads DEFAULT_INPUT_MEMBER and "reporting" reads DEFAULT_REPORTING_MEMBER. Any
		/// other value, including null, reads DEFAULT_MEMBER.
		/// </summary>
		public override string GetDefaultMember(Connection Conn, string Hierarchy, string DefaultMemberType)
		{
			var memberPropertyName = "DEFAULT_MEMBER";
			if (string.Equals(DefaultMemberType, "input", StringComparison.OrdinalIgnoreCase))
			{
				memberPropertyName = "DEFAULT_INPUT_MEMBER";
			}
			else if (string.Equals(DefaultMemberType, "reporting", StringComparison.OrdinalIgnoreCase))
			{
				memberPropertyName = "DEFAULT_REPORTING_MEMBER";
			}

			var mb = GetHierProp(Conn, Hierarchy, memberPropertyName);
			// A missing specific property falls back to DEFAULT_MEMBER. In the plain case this
			// repeats the same lookup, so the result can still be null.
			if (mb == null)
			{
				mb = GetHierProp(Conn, Hierarchy, "DEFAULT_MEMBER");
			}

			return mb;
		}



		/// <summary>
		/// Served from the per-user cache under the script schema and policy. On a miss the list is
		/// rebuilt and offered to the cache keyed on XL3_UNIQUE_NAME. The fresh list is returned
		/// whether or not caching succeeds.
		/// </summary>
		public override List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
		{
			var policy = GetCachePolicy(Conn, Properties.ExecutableScript.SchemaGuid);

			if (!_UserCache.TryGetValues(Conn, Properties.ExecutableScript.SchemaGuid, policy, out List<Dictionary<string, string>> resultList))
			{
				resultList = RetrieveExecutableScripts(Conn);
				TryCacheOlapRowset(Conn, Properties.ExecutableScript.SchemaGuid, "XL3_UNIQUE_NAME", resultList);
			}
			return resultList;
		}


		public override List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
		{
			// The script name is the full path that RetrieveExecutableScripts stored. Only the
			// first zip entry is read, as XML.
			using var zipFile = ZipRequest(Conn, "FileSystem/Export/" + ScriptName);

			using var xmlFile = zipFile.Entries[0].Open();

			var xmlDoc = XDocument.Load(xmlFile);
			// Placeholders are searched in every attribute value and in the root's concatenated
			// text.
			var attrVals = xmlDoc.Root.DescendantsAndSelf().Attributes().Select(attr => attr.Value);
			var allText = xmlDoc.Root.Value;

			// The lazy pattern makes "{a} and {b}" yield "a" and "b" rather than one match
			// spanning both. Braces are stripped and duplicates dropped. "{}" never matches
			// because .+ needs at least one character.
			var quotedVars = attrVals.ConcatOne(allText)
							  .Where(t => t.IndexOf('{') > -1)
							  .SelectMany(txt => Regex.Matches(txt, @"\{.+?\}").Cast<Match>())
							  .Select(m => m.Value.Substring(1, m.Value.Length - 2))
							  .Distinct();


			var parameterList = new List<Dictionary<string, string>>();
			foreach (var quotedVar in quotedVars)
			{
				// Each placeholder becomes a plain value parameter with no prompt and no default.
				// It also gets a fixed datatype code written with invariant formatting.
				var propertyRow = CreateMetadataDictionary();
				propertyRow["SCRIPTPARAM_NAME"] = quotedVar; // name is in {name} form, different to what's shown in Cubewise Code
				propertyRow["SCRIPTPARAM_PROMPT"] = null;
				propertyRow["SCRIPTPARAM_TYPE"] = "SCRIPTPARAMTYPE_VALUE";
				propertyRow["SCRIPTPARAM_DATATYPE"] = 999.ToString(CultureInfo.InvariantCulture);
				propertyRow["SCRIPTPARAM_VALUE"] = null;
				parameterList.Add(propertyRow);
			}
			return parameterList;
		}


		private List<Dictionary<string, string>> RetrieveExecutableScripts(Connection Conn)
		{
			var resultList = new List<Dictionary<string, string>>();

			// Asks for the whole tree in one request. AllRecursive treats a null folderContent as
			// a leaf, so files and empty folders end the descent.
			var fileSystemFolders = JsonRequest<FileSystemObject>(Conn, "FileSystem/Specific/?descendants=true").folderContent;
			var fileSystemObjects = fileSystemFolders.AllRecursive(x => x.folderContent ?? Array.Empty<FileSystemObject>());

			var calcScripts = fileSystemObjects.Where(x => x.objectType == FileSystemType.CalcScript);

			foreach (var calcScript in calcScripts)
			{
				// Example: "/Sales/Plan/Run" splits into Sales, Plan, Run and gives the display
				// folder "Sales\Plan". A script at the root gets an empty display folder.
				var calcScriptPath = calcScript.fullPath.TrimStart('/').Split('/');
				var displayFolder = calcScriptPath.Take(calcScriptPath.Length - 1).Join(@"\");
				var script = CreateMetadataDictionary();
				script["CATALOG_NAME"] = Conn.Database.Value;
				script["CUBE_NAME"] = Conn.Cube.Value;
				script["SCRIPT_NAME"] = calcScript.fullPath;
				script["DISPLAY_FOLDER"] = displayFolder;
				script["SCRIPT_CAPTION"] = calcScript.name;
				// The full path doubles as the script name and the cache key. Later calls put it
				// back into the export and calc URLs.
				script["XL3_UNIQUE_NAME"] = calcScript.fullPath;
				resultList.Add(script);
			}

			return resultList;
		}

		private object ExecuteNonQuery(Connection Conn, ExecutableScriptInstruction Instruction)
		{
			// Method and data type are set on the clone only, so the config CheckConfig returns is
			// not modified.
			var calcScriptConfig = CheckConfig(null).Clone();
			calcScriptConfig.method = HttpMethod.Post;
			calcScriptConfig.dataType = "text/plain";

			// Variables are flattened into alternating name and value entries. Example: Year=2024,
			// Rate=1.5 gives ["Year","2024","Rate","1.5"]. IFormattable values use invariant
			// culture, so 1.5 never becomes "1,5", and a null value becomes a null entry.
			var paramsArray = Instruction.Variables
				.SelectMany(v =>
				{
					var boxedValue = v.Value.BoxedValue;
					var text = boxedValue is IFormattable formattable
						? formattable.ToString(null, CultureInfo.InvariantCulture)
						: boxedValue?.ToString();
					return new string[] { v.Key, text };
				})
				.ToArray();

			calcScriptConfig.data = paramsArray;  

			// The leading '/' of the stored full path is trimmed so the name appends cleanly after
			// "Query/calc/".
			var result = JsonRequest<CalcScriptResult>(Conn, $"Query/calc/{Instruction.ScriptName.TrimStart('/')}?async=true", calcScriptConfig);

			if (result is null) // Invalid script param returns 200 without a body
				result = new CalcScriptResult();

			return result;
		}

		/// <summary>
		/// Retrieve a special object
		/// </summary>
		/// <returns>Return the dynamic object retrieved</returns>
		public override object GetObject(Connection Conn, object[] Parameters)
		{
			// Parameters must hold at least one element. Only the "SignalRConfig" request is
			// handled here; everything else goes to the base accessor.
			if (Parameters[0] as string == "SignalRConfig")
			{
				return JsonRequest<SignalRConnfig>(Conn, "SignalR/GetSignalRConfig");
			}
			else return base.GetObject(Conn, Parameters);
		}

		/// <summary>
		/// Reverses GetHierarchyProviderId. "ROLE:Product" finds the dimension whose ROLE is
		/// "Product". A numeric id is matched against LORDANOR_TYPE as the raw string, so "07"
		/// would not match "7".
		/// </summary>
		protected override string GetUpdatedHierarchy(Connection conn, string providerId)
		{ 
			string dimPropName;
			string dimPropValue;
			bool noField;

			if (providerId.StartsWith("ROLE:"))
			{
				//allow writing to any Role hierarchy within its own dimension, but not between (i.e. a Product can't write to a Exchange Rate, but one Role dimensions can write into another)
				var role = providerId.Substring("ROLE:".Length);
				noField = string.Equals(role, "Other", StringComparison.OrdinalIgnoreCase);
				dimPropName = "ROLE";
				dimPropValue = role;
			} 
			else if (int.TryParse(providerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ftype))
			{
				// allow writing into a dim of a similar type (i.e. a product can write to another base Product)
				noField = ftype == 0; // ogas4 always return 0
				dimPropName = "LORDANOR_TYPE";
				dimPropValue = providerId;
			} 
			else
			{
				// Ids that are neither role-prefixed nor integers never resolve, and neither do
				// "ROLE:Other" or type 0.
				noField = true;
				dimPropValue = dimPropName = null;	
			}


			if (!noField)
			{
				// The first matching dimension wins, compared with case-sensitive string equality.
				// With no match the method returns null.
				var targetDim = GetDimensions(conn).FirstOrDefault(d => d[dimPropName] == dimPropValue);
				if (targetDim is not null)
					return targetDim["DEFAULT_HIERARCHY"];

			}
			return null;
		}

		protected override void SetDimensionProps(Connection conn, ReportDefinition.Dimension dim, Dictionary<string, string> row, ServerTypes ServerType)
		{
			base.SetDimensionProps(conn, dim, row, ServerType);
			// Runs after the base properties are set. Only a dimension's default hierarchy gets a
			// "ROLE:" provider id; other hierarchies get null.
			dim.ProviderId = GetHierarchyProviderId(conn, dim.UniqueName);
		}

		private string GetHierarchyProviderId(Connection conn, string uniqueName)
		{
			var dimUn = GetHierProp(conn, uniqueName, "DIMENSION_UNIQUE_NAME");

			var dimProps = GetDimProps(conn, dimUn);
			// Example: a hierarchy that is its dimension's DEFAULT_HIERARCHY, in a dimension whose
			// ROLE is "Account", gives "ROLE:Account".
			if (uniqueName == dimProps["DEFAULT_HIERARCHY"])
			{
				return "ROLE:" + dimProps["ROLE"];
			}
			else
			{
				return null;
			}
		}

		public override string GetTranslation(Connection conn, string dictionary, string value, string langOverride = null)
		{
			// An empty or null override falls back to the connection's culture.
			var lang = langOverride.IsNullOrEmpty() 
				? GetCultureForConn(conn) 
				: langOverride;
			// The key doubles as the request path suffix, for example "Accounts/de-DE", so each
			// dictionary/language pair is fetched and cached once per policy.
			var cacheKey = $"{dictionary}/{lang}";
			var schema = Schemas.Dictionaries;
			var policy = GetCachePolicy(conn, schema);
			if (!_UserCache.TryGetValue(conn, schema, cacheKey, policy, out Dictionary<string, string> dictCache))
			{
				dictCache = JsonRequest<Dictionary<string, string>>(conn, "Metadata/dictionary/" + cacheKey);
				TryCacheValue(conn, policy, Schemas.Dictionaries, cacheKey, dictCache);
			}

			if (dictCache.TryGetValue(value, out var result))
			{
				return result;
			}
			else
			{
				// Do not weaken the user experience by including error strings in captions
				// Instead, when nothing has been found, return the input ID, in the hope that
				// It will generally match what users are used to seeing
				return value;
			}
		}


		public override void Cancel()
		{
			// The running query is cancelled before the base cancellation.
			_currentQuery?.Cancel();
			base.Cancel();
		}

		#region Lordanor Specific

		/// <summary>
		/// Explicit means a Member-type selection of a concrete member, or a custom item that does
		/// not use selections. Other selection types and items count as not explicit.
		/// </summary>
		internal static bool IsExplicitMemberSelection(MemberSelection memsel)
		{
			if (memsel.SelectionType != MemberSelectionType.Member) return false;
			if (memsel.Item is ReportDefinition.Member) return true;
			if (memsel.Item is CustomSelectionItem cstmSel) return !cstmSel.UseSelections;
			return false;
		}

		internal static (bool, object) TryGetDateProp(Data.MemberInfo mi, string propName)
		{
			// Returns (true, boxed DateTime) only when Props exists, holds the key and the value
			// is a DateTime. A missing Props, missing key or other type gives (false, null).
			if (mi.Props?.TryGetValue(propName, out object propValue) ?? false)
				if (propValue is DateTime dt)
					return (true, dt);
			return (false, null);
		}

		/// <summary>
		/// Both comparers follow the current thread culture, so matching can differ between
		/// cultures.
		/// </summary>
		internal static StringComparer NameComparer = StringComparer.CurrentCultureIgnoreCase;
		internal static StringComparer CaptionComparer = StringComparer.CurrentCultureIgnoreCase;

		internal void FireCalculationsCreated(CalculationsCreatedEventArgs e)
		{
			OnCalculationsCreated(e);
		}

		private static readonly Guid ServerSetsSchemaGuid = new("DD43F7A0-C9D3-471E-929A-3AA3A1D9C4FC");
		internal bool UseDimensionKeys(Connection conn, string hierUn)
		{
			// The connection property "UseDimKeys" forces keys on for every hierarchy; otherwise
			// the dimension's LORDANOR_TIME_BASED flag decides.
			if (ConnOverridesUseDimensionKeys(conn)) return true;
			var dimUn = GetHierProp(conn, hierUn, "DIMENSION_UNIQUE_NAME");
			return SchemaStringToBool(GetDimProp(conn, dimUn, "LORDANOR_TIME_BASED"));
		}
		/// <summary>
		/// Same rule as the instance overload, but the caller supplies the time-sensitivity flag
		/// instead of a schema lookup.
		/// </summary>
		internal static bool UseDimensionKeys(Connection conn, bool hierIsTimeSensitive)
		{
			if (ConnOverridesUseDimensionKeys(conn)) return true;
			return hierIsTimeSensitive;
		}

		private static bool ConnOverridesUseDimensionKeys(Connection conn)
		{
			// An absent property means no override; a present one is parsed with
			// SchemaStringToBool.
			if (conn.Properties.TryGetValue("UseDimKeys", out var val))
				return SchemaStringToBool(val);
			return false;
		}

		internal class WriteSecurityData
		{
			public List<string> RestrictedHierarchies;
			public Dictionary<string, int[]> AllowedMembers;

			public List<Tuple<string[], int[]>> AllowedTuples;
			public bool RestrictTuples, RestrictMembers;
		}

		private class BatchedWriteback
		{
			public string AllocationMethod { get; set; }
			public List<string> Dimensions { get; set; }
			public List<BatchedWritebackTuple> Tuples { get; set; }

			/// <summary>
			/// Example: dims ["Time","Account"] with method "Split" give "Split~Time~Account".
			/// Batches agree only when method and dimension order are equal.
			/// </summary>
			public static string GetKey(List<string> dims, string allocationMethod)
			{
				return allocationMethod + "~" + string.Join("~", dims);
			}
		}

		private class BatchedWritebackTuple
		{
			/// <summary>
			/// A tuple carries member keys or member names. The unused list is left out of the JSON
			/// when null.
			/// </summary>
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public List<int> keys { get; set; }

			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public List<string> names { get; set; }

			public string newValue { get; set; }
		}

		#endregion //Lordanor Specific



		public override UserAuthenticationConfiguration GetUserAuthenticationConfig(Connection Conn)
		{
			// Dorrilia hosts take their authentication settings from _anaAccessor.
			if (DataExtensions.IsDorriliaHost(Conn)) return _anaAccessor.GetUserAuthenticationConfig(Conn);
			else return base.GetUserAuthenticationConfig(Conn);
		}

		protected override void AddLoggingHeaders(RequestConfiguration config, HttpRequestMessage req)
		{
			// Each call passes the same text as both arguments. These headers are handled before
			// the base logging headers.
			AddLogHeaderIfMissing(req, "Customer-Tenant", "Customer-Tenant");
			AddLogHeaderIfMissing(req, "Workbook-Path", "Workbook-Path");
			AddLogHeaderIfMissing(req, "Workbook-Name", "Workbook-Name");
			base.AddLoggingHeaders(config, req);
		}

		private (AuthConfig, Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration) GetOAuthConfigs(Connection Conn)
		{
			// Get config from server
			var authConfig = _authConfigs.GetOrAdd(Conn.Server.Value, (uri) =>
			{
				// The request skips auth and session and targets the server URL, because it
				// fetches the settings used for login.
				var config = new RequestConfiguration
				{
					auth = false,
					useSession = false,
					customProperties = new Dictionary<string, string>
					{
						[RequestPropUseServerUrl] = "true",
					}
				};
				// The first endpoint is tried, then "AuthConfig" on 404, then an empty AuthConfig
				// if both return 404. Other failures propagate, and GetOrAdd stores nothing for
				// that server.
				try
				{
					return JsonRequest<AuthConfig>(Conn, "Auth0Config", config);
				}
				catch (HttpRequestExceptionWithDetails ex) when (ex.StatusCode == HttpStatusCode.NotFound)
				{
					try
					{
						return JsonRequest<AuthConfig>(Conn, "AuthConfig", config);
					}
					catch (HttpRequestExceptionWithDetails ex2) when (ex2.StatusCode == HttpStatusCode.NotFound)
					{
						return new AuthConfig();
					}
				}
			});

			/*
			 * It is our own instance of Auth0, but we don't want to use OIDC with it.
			 * Instead we want to use device flow. However device flow is not able to do
			 * non-interactive logins which we need for service accounts (used for Power BI
			 * and Scheduler scripts.) So we have only implemented authorization code flow,
			 * and the Domain hardcoded below is completely incompatible with device flow.
			 */

			Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration oidcConfig = null;
			// Discovery runs only with a client id and a domain other than the fixed one. The
			// document is read from ".well-known/openid-configuration" on that domain over https.
			if (authConfig.Domain != "tenant-directory.example" && authConfig.ClientId is not null)
			{
				// Get OIDC well-known config
				var oidcConfigPathBuilder = new UriBuilder("https", authConfig.Domain) { Path = ".well-known/openid-configuration" };
				oidcConfig = GetOidcConfigfiguration(oidcConfigPathBuilder.Uri.ToString());
			}

			return (authConfig, oidcConfig);
		}

		public override string GetSecurityTokenEndpoint(Connection Conn)
		{
			var (authConfig, oidcConfig) = GetOAuthConfigs(Conn);
			// Null whenever GetOAuthConfigs skipped discovery.
			return oidcConfig?.TokenEndpoint;
		}


		public override IOAuthConfiguration GetOAuthConfig(Connection Conn)
		{
			var (authConfig, oidcConfig) = GetOAuthConfigs(Conn);
			// No OIDC config means no OAuth configuration.
			if (oidcConfig is null) return null;

			// Process OIDC config
			var wantedScopes = new HashSet<string>(new[] { "openid", "profile", "email", "offline_access" });
			// Keeps only the four wanted scopes the server advertises. If offline_access is not
			// listed, it is not requested.
			wantedScopes.IntersectWith(oidcConfig.ScopesSupported);

			return new OAuthConfiguration
			{
				ClientID = authConfig.ClientId,
				AuthorizeUri = oidcConfig.AuthorizationEndpoint,
				TokenUri = oidcConfig.TokenEndpoint,
				Scopes = wantedScopes.ToArray(),
				ResponseType = "code",
				TokenType = "access_token",
				Audience = authConfig.Audience,
			};
		}

		public override Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration GetOidcConfig(Connection Conn)
		{
			var (authConfig, oidcConfig) = GetOAuthConfigs(Conn);
			return oidcConfig;
		}

		/// <summary>
		/// Keyed by server URL ignoring case and shared by every instance. An entry is never
		/// refreshed once added.
		/// </summary>
		private static readonly ConcurrentDictionary<string, AuthConfig> _authConfigs = new(StringComparer.OrdinalIgnoreCase); // server url => config
	}
}
