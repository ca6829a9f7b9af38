/*
 * Adapts the base XMLA accessor to a server reached through an /xmlaIxnelia path. Connection
 * strings are built by rewriting the server URL to the password or SSO endpoint and, for
 * Azure-endpoint password logons, appending the stored OAuth id token; the result reaches the base
 * builder through a temporary "Data Source" property. The OAuth configuration is fetched once per
 * server URL from the server's REST config endpoint and cached statically. Sign-in first tries the
 * refresh token kept in the connection's XL3_SECURITYTOKEN property and only then falls back to
 * the base sign-in. Metadata lookups that come back empty fall back to list scans or built measure
 * members, and caption-to-unique-name resolution runs through cache, search and a probe query.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Identity;
using TalmeVio.Resources;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
    /// <summary>
    /// Adapter for an XMLA OLAP server whose URL contains /xmlaIxnelia. It adds single sign-on
    /// endpoint switching, OAuth token refresh and fallbacks for metadata lookups that return
    /// nothing.
    /// </summary>
    public class IxneliaDataAccessor : AdomdDataAccessor
    {
        public IxneliaDataAccessor(CultureInfo currentCulture)
            : base(currentCulture)
        {
        }

        public override string GetAdomdConnectionString(Connection Conn)
        {
            // The path is switched on the URL: password logons use /xmlaIxnelia and all other logons
            // use /xmlaIxneliaSSO. The check on the SSO form keeps /xmlaIxneliaSSO from becoming
            // /xmlaIxneliaSSOSSO.
            string server = Conn.Server.Value;
            if (Conn.RequiresPassword.Value)
            {
                server = server.Replace("/xmlaIxneliaSSO", "/xmlaIxnelia", StringComparison.OrdinalIgnoreCase);
            }
            else if (!server.Contains("/xmlaIxneliaSSO", StringComparison.OrdinalIgnoreCase))
            {
                server = server.Replace("/xmlaIxnelia", "/xmlaIxneliaSSO", StringComparison.OrdinalIgnoreCase);
            }

            if (Conn.RequiresPassword.Value && Conn.AuthenticationType == AuthenticationTypes.AzureEndpoint)
            {
                if (!Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var securityToken))
                    throw new ConnectionException("No access token found", ConnectionException.Reasons.RequiresLogon);
                OAuthTokenInfo oauthInfo = JsonConvert.DeserializeObject<OAuthTokenInfo>(securityToken);
                server = $"{server}?OAuth={oauthInfo.IdToken}&appType={GetOAuthAppType(Conn)}";
            }

            // The rewritten URL reaches the base builder only through "Data Source", and only when
            // it differs from Conn.Server.Value. The finally block removes that key again whether
            // the base call returns or throws, so the rewritten URL does not stay on the
            // connection.
            bool serverChanged = false;
            try
            {
                if (server != Conn.Server.Value)
                {
                    Conn.Properties["Data Source"] = server;
                    serverChanged = true;
                }
                return base.GetAdomdConnectionString(Conn);
            }
            finally
            {
                if (serverChanged)
                    Conn.Properties.Remove("Data Source");
            }
		}

        private string GetOAuthAppType(Connection Conn)
        {
            // The app type is the string registered with the service provider under
            // OAuthApplicationType.
            return ServiceProvider.Current.GetInstance<string>("OAuthApplicationType");
        }

        public override string GetSecurityTokenEndpoint(Connection Conn)
        {
            // Reading the config can trigger the first HTTP fetch for this server.
            var cfg = this.GetOAuthConfig(Conn);
            _logger.Verbose("Ixnelia TokenUri is {tokenUri}", cfg.TokenUri);
            return cfg.TokenUri;
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            // An unauthorized COM failure on an Azure-endpoint connection that already holds a
            // token is mapped to a fixed error code. All other cases use the base mapping.
            if (conn.AuthenticationType == AuthenticationTypes.AzureEndpoint &&
                conn.Properties.ContainsKey("XL3_SECURITYTOKEN") &&
                IsUnauthorizedException(ex))
            {
                errorCode = 1996553985;
                return true;
            }
            return base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode);
        }

        private bool IsUnauthorizedException(Exception ex)
        {
            // The exception counts only if its runtime type is exactly COMException and neither
            // the server-down message nor the unknown-user message is found by FindException.
            if (ExceptionIsNotUnauthorized(ex))
                return false;

            return ex.GetType() == typeof(COMException);
        }

        private bool ExceptionIsNotUnauthorized(Exception ex)
        {
            return IsIxneliaDownException(ex) || IsIxneliaUnregisteredUserException(ex);
        }

        private bool IsIxneliaDownException(Exception ex)
        {
            return ex.FindException<Exception>(e => e.Message.Contains("Could not connect to BI Server")) != null;
        }

        private bool IsIxneliaUnregisteredUserException(Exception ex)
        {
            return ex.FindException<Exception>(e => e.Message.Contains("Could not get the user detail because no such user exist in repository")) != null;
        }

        protected override bool TrySignIn(Connection Conn)
        {
            // A successful token refresh counts as signed in, and the base sign-in is skipped.
            if (this.TryRefreshToken(Conn))
                return true;

            return base.TrySignIn(Conn);
        }

        /// <summary>
        /// Returns false when no token is stored, when the stored token has no refresh token, or
        /// when any step throws. Failures are logged, not rethrown.
        /// </summary>
        private bool TryRefreshToken(Connection Conn)
        {
            try
            {
                if (Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var securityToken))
                {
                    OAuthTokenInfo oauthInfo = JsonConvert.DeserializeObject<OAuthTokenInfo>(securityToken);

                    if (oauthInfo.RefreshToken != null)
                    {
                        var ad = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>();

                        var req = AuthenticationRequest.FromOAuthConfig(this.GetOAuthConfig(Conn), ActiveDirectoryAuthentication.EndpointTypes.Token);
                        try
                        {
                            var info = ad.RefreshOAuthToken(req, oauthInfo.RefreshToken);
                            // The refreshed token replaces the old JSON, and its key is marked
                            // non-persisted.
                            Conn.Properties["XL3_SECURITYTOKEN"] = JsonConvert.SerializeObject(info);
                            Conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
                            return true;
                        }
                        catch (Exception exc)
                        {
                            _logger.Warning(exc, "Error while getting refresh token for {Conn}", Conn);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Error while trying to get refresh token for {Conn}", Conn);
            }
            return false;
        }

        public override IOAuthConfiguration GetOAuthConfig(Connection Conn)
        {
            return GetIxneliaOAuthConfig(Conn);
        }
        public override OpenIdConnectConfiguration GetOidcConfig(Connection Conn)
        {
            var cfg = this.GetIxneliaOAuthConfig(Conn);
            return this.GetOidcConfigfiguration(Conn, cfg);
        }

        /// <summary>
        /// The field is static, so all instances share it, keyed by the raw Conn.Server.Value. The
        /// /xmlaIxnelia and /xmlaIxneliaSSO spellings of one host therefore get separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, OAuthConfig> _oauthConfigs = new ConcurrentDictionary<string, OAuthConfig>();
        private OAuthConfig GetIxneliaOAuthConfig(Connection Conn)
        {
            // ConcurrentDictionary.GetOrAdd may run this factory more than once under concurrent
            // first calls, and a factory that throws stores nothing, so the next call retries the
            // fetch.
            return _oauthConfigs.GetOrAdd(Conn.Server.Value, (server) =>
            { 
                // server looks like https://<host>/xmlaIxneliaSSO
                // we need to add /rest/custom/OAuthConfig?appType=
                string serverUrl = server;
                var xmlIdx = serverUrl.IndexOf("/xmlaIxnelia", StringComparison.OrdinalIgnoreCase);
                if (xmlIdx == -1)
                {
                    throw new ArgumentException($"Server {server} does not contain /xmlaIxnelia");
                }
                string appType = GetOAuthAppType(Conn);
                serverUrl = serverUrl.Substring(0, xmlIdx) + "/rest/custom/OAuthConfig";
                serverUrl = $"{serverUrl}?appType={appType}";

                using (var req = new HttpRequestMessage())
                {
                    req.RequestUri = new Uri(serverUrl);
                    string jsonMimeType = "application/json";
                    req.Headers.Add("Accept", jsonMimeType);
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");
                    req.Method = HttpMethod.Get;
                    var client = Net.GetHttpClient(true, false);
                    _logger.Debug("GetOAuthConfig sending to {uri}", req.RequestUri);
                    // The reply is expected to wrap the config in a RESPONSE property, which
                    // IxneliaResponse maps.
                    var cfg = Net.SendAndReturnFromJson<IxneliaResponse<OAuthConfig>>(client, req, null, _logger);
                    _logger.Verbose("GetOAuthConfig config {config}", cfg);
                    // When the config names OpenID metadata, that metadata decides whether
                    // offline_access is added before the config is cached.
                    var oidcConfig = this.GetOidcConfigfiguration(Conn, cfg.Response);
                    if (oidcConfig != null)
                    {
                        AddScopesIfMissingFromOidcConfig(cfg.Response, oidcConfig);
                    }
                    return cfg.Response;
                }
            });
        }
        private OpenIdConnectConfiguration GetOidcConfigfiguration(Connection Conn, OAuthConfig config)
        {
            // Returns null when no OpenID metadata URL is configured; otherwise the string
            // overload loads the metadata.
            string openIdConfigurationUri = config.OpenIdConfigurationUri;
            if (openIdConfigurationUri.IsNullOrEmpty())
                return null;

            return this.GetOidcConfigfiguration(openIdConfigurationUri);
        }
        /// <summary>
        /// Adds offline_access as an extra scope only if Scopes lacks it and the provider lists it
        /// as supported. Example: scope "openid profile" with offline_access supported gives Scopes
        /// openid, profile, offline_access. ExtraScopes is replaced, not merged, and is left
        /// untouched when nothing is added.
        /// </summary>
        internal static void AddScopesIfMissingFromOidcConfig(OAuthConfig cfg, OpenIdConnectConfiguration oidcConfig)
        {
            var add = new[] { "offline_access" };
            var existing = cfg.Scopes;
            List<string> extra = new List<string>();
            foreach (var scope in add)
            {
                if (existing.Contains(scope))
                    continue;
                if (oidcConfig.ScopesSupported.Contains(scope))
                    extra.Add(scope);
            }
            if (extra.Count > 0)
                cfg.ExtraScopes = extra.ToArray();
        }

        #region KyvIdentity
        /// <summary>
        /// Envelope of the REST reply. ToString forwards to the payload, so logging the envelope
        /// logs the config.
        /// </summary>
        internal class IxneliaResponse<T>
        {
            [JsonProperty("RESPONSE")]
            public T Response;
            public override string ToString()
            {
                return this.Response.ToString();
            }
        }
        /// <summary>
        /// OAuth settings read from the server's JSON. ClientSecret and RedirectUri have no
        /// JsonProperty attribute, so they bind only by their own property names.
        /// </summary>
        internal class OAuthConfig : IOAuthConfiguration
        {
            [JsonProperty("client_id")]
            public string ClientID { get; set; }

            public string ClientName => null;

            public string ClientSecret { get; set; }

            [JsonProperty("authorization_url")]
            public string AuthorizeUri { get; set; }

            [JsonProperty("token_url")]
            public string TokenUri { get; set; }

            public string RedirectUri { get; set; }

            [JsonProperty("scope")]
            public string Scope { get; set; }

            internal string[] ExtraScopes { get; set; }

            /// <summary>
            /// Splits Scope on single spaces and appends ExtraScopes. Scope "openid email" with
            /// ExtraScopes [offline_access] gives three entries; doubled spaces would yield empty
            /// entries.
            /// </summary>
            public string[] Scopes => (Scope?.Split(' ') ?? Enumerable.Empty<string>()).Concat(ExtraScopes ?? Enumerable.Empty<string>()).ToArray();

            public string ResponseType => "code";

            public string TokenType => "token";

            public string Audience => null;

            [JsonProperty("single_logout_url")]
            public string LogoutUrl { get; set; }

            [JsonProperty("authorization_server_openid_metadata_url")]
            public string OpenIdConfigurationUri { get; set; }

            public override string ToString()
            {
                return IdentityExtensions.ToString(this);
            }
        }
        #endregion

        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            var result = base.RetrieveOlapRowImpl(Conn, Schema, Restrictions);

            // The fallback scan runs only when the base lookup returns null.
            if (result == null)
                result = CheckRetrieveOlapRowImpl(Conn, Schema, Restrictions);


            return result;
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            var result = base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
            // Only an empty rowset tries the fallback. A null fallback keeps the empty base list
            // rather than returning null.
            if (result.Count == 0)
            {
                result = CheckRetrieveOlapRowsetImpl(Conn, Schema, Restrictions) ?? result;
            }

            return result;
        }

        private Dictionary<string, string> CheckRetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            // Restriction slots 4, 5 and 6 carry the dimension, hierarchy and level unique names.
            // When the requested slot holds a string, the full list is scanned for an exact,
            // case-sensitive match. Other schemas or restriction shapes yield null.
            if (Schema == Schemas.Dimensions
                && Restrictions.RestrictionIsType<string>(4))
            {
                string dim = (string)Restrictions[4];
                return GetDimensions(Conn).FirstOrDefault(r => r["DIMENSION_UNIQUE_NAME"] == dim);
            }
            else if (Schema == Schemas.Hierarchies
                && Restrictions.RestrictionIsType<string>(5))
            {
                string hier = (string)Restrictions[5];
                return GetHierarchies(Conn).FirstOrDefault(r => r["HIERARCHY_UNIQUE_NAME"] == hier);
            }
            else if (Schema == Schemas.Levels
                && Restrictions.RestrictionIsType<string>(6))
            {
                string level = (string)Restrictions[6];
                return GetLevels(Conn).FirstOrDefault(r => r["LEVEL_UNIQUE_NAME"] == level);
            }
            return null;
        }

        private List<Dictionary<string, string>> CheckRetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            // A members request aimed at the measures level is answered with members built by
            // CreateMeasureMembers.
            if (Schema == Schemas.Members
                && this.AreRestrictionsForMeasuresLevel(Conn, Restrictions))
            {
                return this.CreateMeasureMembers(Conn);
            }
            return null;
        }

        /// <summary>
        /// Resolution order is cache, then unique-name syntax, then caption search, then a probe
        /// query. The outcome, including a null miss, is cached before the throw, so a repeated
        /// miss is answered by the found check without querying again.
        /// </summary>
        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            // First check cache
            if (TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out var uniqueName, out bool found))
                return uniqueName;

            // If not found in cache and found is true, then uniqueName is null, and it was not found.
            if (found && uniqueName == null)
                throw new MetadataException(string.Format(TextResources.GetString("exObjectNotFound", LangID), CaptionOrKey));

            List<Dictionary<string, string>> members;

            // A string already in unique-name form is returned as given when no member row
            // matches, and this branch writes nothing to the cache.
            if (IsMemberUniqueName(CaptionOrKey))
            {
                if (this.TryGetOlapRow(Conn, Schemas.Members, CaptionOrKey, MemberLookupTypes.UniqueName, out Dictionary<string, string> row))
                {
                    return row["MEMBER_UNIQUE_NAME"];
                }

                return CaptionOrKey;
            }

            members = GetMembersFromCaption(Conn, Hierarchy, CaptionOrKey);

            // When several members share the caption, the first row wins.
            if (members.Count > 0)
            {
                // Take the first item
                uniqueName = members[0]["MEMBER_UNIQUE_NAME"];
            }
            else
            {
                // No member is found so we will need to fire a query to grab it
                Report rep = BuildReport(Conn);
                // The probe puts the single listed caption on the rows axis. Any failure of the
                // query leaves uniqueName null, which ends in the MetadataException below.
                rep.CustomSelectionItemMemberMode = CustomSelectionItem.MemberModes.Default;

                Dimension dim = rep.FindDimension(Hierarchy);
                var sel = new MemberSelection(new ListSelectionItem { Items = { CaptionOrKey } });
                dim.MemberSelections.Add(sel);
                dim.Move(Axes.Rows);

                // The columns axis is overridden with an empty MDX set, so only the row members
                // are read.
                rep.Axes[Axes.Columns].MdxOverride = new StringVariable(" { } ");

                try
                {
                    MemberInfoReader reader = new MemberInfoReader();
                    this.ExecuteQueryReader(rep, reader);
                    // The first member of the first row tuple is taken.
                    if (reader.AxisMembers.TryGetValue(Axes.Rows, out var members1) && members1.Count > 0 && members1[0].Count > 0)
                    {
                        uniqueName = members1[0][0].UniqueName;
                    }
                }
                catch { }
            }

            TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, uniqueName);

            if (uniqueName == null)
                throw new MetadataException(string.Format(TextResources.GetString("exObjectNotFound", LangID), CaptionOrKey));

            return uniqueName;
        }

        /// <summary>
        /// Every member name goes through the caption or key resolution above, so a name that
        /// cannot be resolved surfaces as that method's MetadataException.
        /// </summary>
        public override string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            // Check whether we actually need to convert this

            string uniqueName = GetMemberUniqueNameFromCaptionOrKey(Conn, Dimension, Member);
            if (uniqueName != null)
                return uniqueName;

            return base.FixMemberNameForQuery(Conn, Member, Dimension);
        }

        protected override MdxCommandPropertyCollection GetCommandProperties(Report rep)
        {
            // A null base collection is passed through unchanged.
            var result = base.GetCommandProperties(rep);
            if (result != null)
            {
                // this is not supported
                result.Remove("MDXMissingMemberMode");
            }
            return result;
        }
    }
}
