/*
 * Builds connection strings and OAuth handling for an XMLA server reached through an /xmlaIxnelia
 * or /xmlaIxneliaSSO endpoint, and fills in metadata lookups that come back empty.
 * GetAdomdConnectionString rewrites the server URL to suit the authentication mode, appends the
 * stored ID token for OAuth connections, and passes the result to the base class through a
 * temporary "Data Source" property. OAuth settings are fetched once per server URL from a REST
 * route derived from that URL and kept in a static cache shared by every instance. Token refresh,
 * the token endpoint and the OIDC configuration all read from that cache. Unauthorized protocol
 * errors on OAuth connections that hold a stored token are reported as one fixed error code, and
 * member captions are resolved by lookup, then by a filter-only query, with results cached.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.XmlaDataAccessors
{
    /// <summary>
    /// Adapts the base XMLA accessor to Ixnelia: picks the endpoint by authentication type, appends
    /// the OpenID Connect token, uses server-supplied OAuth settings, and maps unauthorized errors.
    /// </summary>
    public class IxneliaDataAccessor : AdomdDataAccessor
    {
        #region ctor
        public IxneliaDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
        }

        #endregion

        #region overrides
        public override string GetAdomdConnectionString(Connection Conn)
        {
            var cs = Conn.Server.Value;

            // update the end of the connection string to the connection plug 
            // depending on authentication type, which is either forms or active directory
            if (Conn.RequiresPassword.Value)
            {
                // Password-based connections use the /xmlaIxnelia endpoint and all others
                // /xmlaIxneliaSSO; the Contains check prevents turning an existing SSO suffix into
                // /xmlaIxneliaSSOSSO.
                cs = cs.Replace("/xmlaIxneliaSSO", "/xmlaIxnelia", StringComparison.OrdinalIgnoreCase);
            }
            else if (!cs.Contains("/xmlaIxneliaSSO", StringComparison.OrdinalIgnoreCase))
            {
                cs = cs.Replace("/xmlaIxnelia", "/xmlaIxneliaSSO", StringComparison.OrdinalIgnoreCase);
            }

            // after sign-in, the token is stored in XL3_SECURITYTOKEN as a JSON string 
            if (Conn.RequiresPassword.Value && Conn.AuthenticationType == AuthenticationTypes.OAuth)
            {
                // An OAuth password connection with no stored token fails here with reason
                // RequiresLogon, before any URL is handed to the base class.
                if (!Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string securityTokenJson))
                {
                    throw new ConnectionException("No access token found", ConnectionException.Reasons.RequiresLogon);
                }

                // The stored JSON holds the whole token set, but only the ID token is sent to the
                // server.
                var tokenInfo = JsonConvert.DeserializeObject<Identity.OAuthTokenInfo>(securityTokenJson);

                // The appended text starts with "?", so it becomes the URL's query string.
                cs = cs + "?OAuth=" + tokenInfo.IdToken + "&appType=" + GetOAuthAppType(Conn);
            }

            // override the authenticated Server with connection string for token append
            var added = false;
            // The base class reads the rewritten URL from the "Data Source" property. The finally
            // block removes it even when the base call throws, so the token-bearing URL does not
            // stay on the connection.
            try
            {
                // When nothing was rewritten, no property is set and any existing "Data Source"
                // entry is left untouched.
                if (cs != Conn.Server.Value)
                {
                    Conn.Properties["Data Source"] = cs;
                    added = true;
                }
                return base.GetAdomdConnectionString(Conn);
            }
            finally
            {
                if (added)
                {
                    Conn.Properties.Remove("Data Source");
                }
            }
        }

        /// <summary>
        /// The application type is one application-wide setting from the service provider, so every
        /// connection gets the same value regardless of Conn.
        /// </summary>
        private string GetOAuthAppType(Connection Conn)
        {
            return ServiceProvider.Current.GetInstance<string>("OAuthApplicationType");
        }

        /// <summary>
        /// The token URL comes from the server-supplied Ixnelia settings, not from the base class
        /// configuration.
        /// </summary>
        public override string GetSecurityTokenEndpoint(Connection Conn)
        {
            var oauth = GetOAuthConfig(Conn);

            _logger.Verbose("Ixnelia TokenUri is {tokenUri}", oauth.TokenUri);

            return oauth.TokenUri;
        }

        /// <summary>
        /// All three conditions must hold: OAuth authentication, a stored token, and an
        /// unauthorized-looking failure. Otherwise the decision is left to the base class.
        /// </summary>
        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            if (conn.AuthenticationType == AuthenticationTypes.OAuth 
                && conn.Properties.ContainsKey("XL3_SECURITYTOKEN") 
                && IsUnauthorizedException(ex))
            {
                errorCode = 1996553985;
                return true;
            }

            return base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode);
        }

        /// <summary>
        /// Server-down and unknown-user failures are ruled out first. After that, a WebException
        /// with ProtocolError status found by FindException counts as unauthorized. That status
        /// covers any HTTP error reply, not only 401.
        /// </summary>
        private bool IsUnauthorizedException(Exception ex)
        {
            // some other exceptions can be caused by an invalid security token payload
            if (ExceptionIsNotUnauthorized(ex))
            {
                return false;
            }

            var webEx = ex.FindException<WebException>(nex => nex.Status == WebExceptionStatus.ProtocolError);
            return webEx != null;
        }

        private bool ExceptionIsNotUnauthorized(Exception ex)
        {
            return IsIxneliaDownException(ex) || IsIxneliaUnregisteredUserException(ex);
        }

        private bool IsIxneliaDownException(Exception ex)
        {
            // Matching uses a case-sensitive substring test, so the server's message text must
            // match exactly.
            return ex.FindException<Exception>(e => e.Message.Contains("Could not connect to BI Server")) != null;
        }

        private bool IsIxneliaUnregisteredUserException(Exception ex)
        {
            return ex.FindException<Exception>(e => e.Message.Contains("Could not get the user detail because no such user exist in repository")) != null;
        }

        /// <summary>
        /// Refreshing the stored token is tried first; the base sign-in runs only when refresh
        /// fails or there is no refresh token.
        /// </summary>
        protected override bool TrySignIn(Connection Conn) => TryRefreshToken(Conn) || base.TrySignIn(Conn);

        /// <summary>
        /// Returns true only after a new token has been stored. Every failure is logged and yields
        /// false, so TrySignIn falls through to the base sign-in.
        /// </summary>
        private bool TryRefreshToken(Connection Conn)
        {
            try
            {
                if (Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out string json))
                {
                    var tok = JsonConvert.DeserializeObject<Identity.OAuthTokenInfo>(json);
                    if (tok.RefreshToken != null)
                    {
                        var auth = ServiceProvider.Current.GetInstance<Identity.ActiveDirectoryAuthentication>();
                        // The refresh request is built from the cached Ixnelia settings for this
                        // server, so refreshing may trigger the first fetch of those settings.
                        var request = Identity.AuthenticationRequest.FromOAuthConfig(GetOAuthConfig(Conn), Identity.ActiveDirectoryAuthentication.EndpointTypes.Authorize);
                        try
                        {
                            var newTok = auth.RefreshOAuthToken(request, tok.RefreshToken);
                            // The new token replaces the stored JSON, so the next
                            // GetAdomdConnectionString call sends the refreshed ID token. The key
                            // is also added to NonPersistedKeys.
                            Conn.Properties["XL3_SECURITYTOKEN"] = JsonConvert.SerializeObject(newTok);
                            Conn.Properties.NonPersistedKeys.Add("XL3_SECURITYTOKEN");
                            return true;
                        }
                        catch (Exception reauthEx)
                        {
                            // This inner catch logs only a failed refresh call as a warning. Bad
                            // stored JSON or a failed settings fetch reaches the outer catch and
                            // is logged as an error.
                            _logger.Warning(reauthEx, "Error while getting refresh token for {Conn}", Conn);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while trying to get refresh token for {Conn}", Conn);
            }

            return false;
        }

        /// <summary>
        /// Every OAuth step in this accessor that calls GetOAuthConfig gets the server-supplied
        /// settings.
        /// </summary>
        public override Identity.IOAuthConfiguration GetOAuthConfig(Connection Conn)
        {
            // Override OAuth Azure configuration as in proxy biserver is acting as the source of this info
            return GetIxneliaOAuthConfig(Conn);
        }
        public override OpenIdConnectConfiguration GetOidcConfig(Connection Conn)
        {
            var ixneliaConfig = GetIxneliaOAuthConfig(Conn);
            // Returns null when the Ixnelia settings carry no OpenID metadata URL.
            return GetOidcConfigfiguration(Conn, ixneliaConfig);
        }

        #endregion
        #region internal classes

#pragma warning disable 0649

        /// <summary>
        /// Envelope for Ixnelia REST replies, which wrap the payload in a RESPONSE property.
        /// </summary>
        internal class IxneliaResponse<T>
        {
            [JsonProperty("RESPONSE")] public T Response;

            public override string ToString() => Response.ToString();
        }

        /// <summary>
        /// OAuth settings read from the Ixnelia server; properties without JsonProperty are not
        /// filled from that reply.
        /// </summary>
        internal class OAuthConfig : Identity.IOAuthConfiguration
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
            internal string[] ExtraScopes { get ; set ; }
            /// <summary>
            /// Example: Scope "openid profile" with ExtraScopes ["offline_access"] gives ["openid",
            /// "profile", "offline_access"]. A null Scope or null ExtraScopes contributes nothing.
            /// </summary>
            public string[] Scopes => (Scope?.Split(' ') ?? Enumerable.Empty<string>()).Concat(ExtraScopes ?? Enumerable.Empty<string>()).ToArray();
            /// <summary>
            /// These fixed values select the authorization code flow.
            /// </summary>
            public string ResponseType => "code";
            public string TokenType => "token";
            public string Audience => null;
            [JsonProperty("single_logout_url")]
            public string LogoutUrl { get; set; }
            [JsonProperty("authorization_server_openid_metadata_url")]
            public string OpenIdConfigurationUri { get; set; }


            public override string ToString() => Identity.IdentityExtensions.ToString(this);
        }

#pragma warning restore 0649

        #endregion
        #region private helpers
        /// <summary>
        /// Because the cache is static, it is shared by all instances for the life of the process.
        /// Keys are the raw server string, so the same host written with a different suffix or case
        /// gets its own entry. If the fetch throws, GetOrAdd stores nothing and the next call
        /// retries.
        /// </summary>
        static readonly ConcurrentDictionary<string, OAuthConfig> _oauthConfigs = new ConcurrentDictionary<string, OAuthConfig>();

        // Cache the authorization config (key = server URL - see GetOAuthConfig)
        private OAuthConfig GetIxneliaOAuthConfig(Connection Conn)
        {
            return _oauthConfigs.GetOrAdd(Conn.Server.Value, server => 
            { 
                var uriString = server;
                // Retrieve OAuth Config from Proxy Server
                int xindex = uriString.IndexOf("/xmlaIxnelia", StringComparison.OrdinalIgnoreCase);
                if (xindex == -1)
                {
                    // The REST root is derived from the text before /xmlaIxnelia, so a server
                    // without it cannot be mapped.
                    throw new ArgumentException("Server " + server + " does not contain /xmlaIxnelia");
                }
                var OAuthApplicationType = GetOAuthAppType(Conn);
                uriString = uriString.Substring(0, xindex) + "/rest/custom/OAuthConfig";
                uriString = uriString + "?appType=" + OAuthApplicationType;

                using (var requestMessage = new HttpRequestMessage())
                {
                    requestMessage.RequestUri = new Uri(uriString);
                    var accept = "application/json";
                    requestMessage.Headers.Add("Accept", accept);
                    requestMessage.Headers.Add("Accept-Encoding", "gzip, deflate");

                    requestMessage.Method = HttpMethod.Get;

                    var client = Net.GetHttpClient(true, false);

                    _logger.Debug("GetOAuthConfig sending to {uri}", requestMessage.RequestUri);

                    // The reply is expected to wrap the settings in a RESPONSE property; only that
                    // inner object is cached.
                    var response = Net.SendAndReturnFromJson<IxneliaResponse<OAuthConfig>>(client, requestMessage, null, _logger);

                    _logger.Verbose("GetOAuthConfig config {config}", response);

                    // The OpenID metadata is read here only to decide extra scopes. Without a
                    // metadata URL, the declared scopes are used unchanged.
                    var oidcConfig = GetOidcConfigfiguration(Conn, response.Response);

                    if (oidcConfig != null)
                    {
                        AssignScopes(response.Response, oidcConfig);
                    }

                    return response.Response;
                }

            });
        }

        /// <summary>
        /// Null or empty OpenIdConfigurationUri yields null. Otherwise the base overload that takes
        /// a URL does the fetch.
        /// </summary>
        private OpenIdConnectConfiguration GetOidcConfigfiguration(Connection Conn, OAuthConfig config)
        {
            // Retrieve the OpenIdConfiguration from the Ixnelia config
            var uriString = config.OpenIdConfigurationUri;
            if (uriString.IsNullOrEmpty())
            {
                //some configs may not have openId specified
                return null;
            }

            return GetOidcConfigfiguration(uriString);
        }
        /// <summary>
        /// overridden to look up dimensions, hierarchies and levels in the full lists when no row is returned.
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            var res = base.RetrieveOlapRowImpl(Conn, Schema, Restrictions);
            // The fallback runs only when the base lookup returns null.
            if (res == null)
                res = CheckRetrieveOlapRowImpl(Conn, Schema, Restrictions);
            return res;
        }

        /// <summary>
        /// overridden to allow session level measures to be shown when restricting by measures.
        /// </summary>
        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            var res = base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
            if (res.Count == 0)
                res = CheckRetrieveOlapRowsetImpl(Conn, Schema, Restrictions) ?? res;
            return res;
        }

        /// <summary>
        /// The restriction must be a string at the schema's restriction position. Matching against
        /// the full list is an exact, case-sensitive comparison of unique names. Any other schema,
        /// or no match, gives null.
        /// </summary>
        private Dictionary<string, string> CheckRetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            if (Schema == Schemas.Dimensions && Restrictions.RestrictionIsType<string>(RESTRICTION_POSITION_FOR_DIMENSIONS))
            {
                string dim = (string)Restrictions[RESTRICTION_POSITION_FOR_DIMENSIONS];
                return this.GetDimensions(Conn).FirstOrDefault(r => r["DIMENSION_UNIQUE_NAME"] == dim);
            }
            else if (Schema == Schemas.Hierarchies && Restrictions.RestrictionIsType<string>(RESTRICTION_POSITION_FOR_HIERARCHIES))
            {
                string hier = (string)Restrictions[RESTRICTION_POSITION_FOR_HIERARCHIES];
                return this.GetHierarchies(Conn).FirstOrDefault(r => r["HIERARCHY_UNIQUE_NAME"] == hier);
            }
            else if (Schema == Schemas.Levels && Restrictions.RestrictionIsType<string>(RESTRICTION_POSITION_FOR_LEVELS ))
            {
                string level = (string)Restrictions[RESTRICTION_POSITION_FOR_LEVELS];
                return this.GetLevels(Conn).FirstOrDefault(r => r["LEVEL_UNIQUE_NAME"] == level);
            }
            return null;
        }

        private List<Dictionary<string, string>> CheckRetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            // For a Members request restricted to the measures level, the member rows are built
            // locally instead.
            if (Schema == Schemas.Members && this.AreRestrictionsForMeasuresLevel(Conn, Restrictions))
            {
                return this.CreateMeasureMembers(Conn);
            }
            return null;
        }

        /// <summary>
        /// Resolution order: cache hit, cached miss, unique-name syntax, caption lookup, then a
        /// filter query. A miss is cached before the not-found exception is thrown.
        /// </summary>
        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            if(this.TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Conn, Hierarchy, CaptionOrKey, out string uniqueName, out var inCache))
                return uniqueName;

            //a call to MemberInfoReader couldn't find the member at an earlier point in the session, so don't try it again
            if (inCache && uniqueName == null)
                throw new MetadataException(string.Format(TextResources.GetString("exObjectNotFound", LangID), CaptionOrKey));

            if (this.IsMemberUniqueName(CaptionOrKey))
            {
                // Restriction position 8 of the Members schema is used. A found row returns the
                // server's spelling of the unique name.
                if (this.TryGetOlapRow(Conn, Schemas.Members, CaptionOrKey, 8, out var row))
                    return row["MEMBER_UNIQUE_NAME"];

                // Ok, it's been specified as a member, but does not exist. (Possibly a perspective).
                // Just return the same string.
                return CaptionOrKey;
            }

            // When several members share a caption, the first returned row wins.
            List<Dictionary<string, string>> mmbrs = GetMembersFromCaption(Conn, Hierarchy, CaptionOrKey);
            if (mmbrs.Count > 0)
            {
                uniqueName = mmbrs[0]["MEMBER_UNIQUE_NAME"];
            }
            else
            {
                // Builds a report that puts the caption as a children selection on the dimension
                // found for Hierarchy and moves it to the filter axis. The columns axis is forced
                // to the empty set, so the query yields member info without cells.
                Report rep = BuildReport(Conn);
                rep.CustomSelectionItemMemberMode = CustomSelectionItem.MemberModes.UniqueName;
                var dim = rep.FindDimension(Hierarchy);

                ListSelectionItem lsi = new ListSelectionItem();
                lsi.Items.Add(CaptionOrKey);
                dim.MemberSelections.Add(new MemberSelection(lsi, MemberSelectionType.Children, 0));
                dim.Move(Axes.Filters);
                rep.Axes[Axes.Columns].MdxOverride = new StringVariable(" { } ");
                try
                {
                    var mir = new Readers.MemberInfoReader();
                    ExecuteQueryReader(rep, mir);
                    // Takes the first member of the first filter-axis tuple. Query errors are
                    // swallowed, which leaves uniqueName null and leads to the not-found exception
                    // below.
                    if (mir.AxisMembers.TryGetValue(Axes.Filters, out var axisMembersList)
                        && axisMembersList.Count > 0
                        && axisMembersList[0].Count > 0)
                    {
                        uniqueName = axisMembersList[0][0].UniqueName;
                    }
                }
                catch
                {
                }
            }

            // Null is cached as well, so a repeat call for the same caption throws at once without
            // rerunning the query.
            this.TryCacheMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey, uniqueName);
            if (uniqueName == null)
                throw new MetadataException(string.Format(TextResources.GetString("exObjectNotFound", LangID), CaptionOrKey));

            return uniqueName;
        }

        public override string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            // A name that cannot be resolved raises MetadataException in the lookup, and that
            // exception propagates out of this method.
            var result = GetMemberUniqueNameFromCaptionOrKey(Conn, Dimension, Member);
            if (result != null) return result;
            return base.FixMemberNameForQuery(Conn, Member, Dimension);
        }
        protected override MdxCommandPropertyCollection GetCommandProperties(Report rep)
        {
            var result = base.GetCommandProperties(rep);
            // The base MDXMissingMemberMode property is always removed from Ixnelia queries.
            result?.Remove("MDXMissingMemberMode");
            return result;
        }

        /// <summary>
        /// Adds the expected scopes that the Ixnelia config does not declare
        /// but the OIDC config supports.
        /// </summary>
        internal static void AssignScopes(OAuthConfig cfg, Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration oidcConfig)
        {
            // offline_access is added only when the server supports it and the Ixnelia config does
            // not already list it, since it is what yields a refresh token.
            string[] expectedScopes = { "offline_access" };
            // On a freshly fetched config, this holds only the scopes declared in Scope.
            // ExtraScopes is overwritten, not merged. Example: declared "openid profile" with the
            // server supporting offline_access gives ExtraScopes ["offline_access"]. If
            // offline_access is unsupported, ExtraScopes stays as it was.
            var declaredScopes = cfg.Scopes;
            var validScopes = new List<string>();
            foreach (var scope in expectedScopes)
            {
                if (!declaredScopes.Contains(scope) && oidcConfig.ScopesSupported.Contains(scope))
                {
                    validScopes.Add(scope);
                }
            }

            if (validScopes.Count > 0)
            {
                cfg.ExtraScopes = validScopes.ToArray();
            }


        }
        #endregion


    }
}
