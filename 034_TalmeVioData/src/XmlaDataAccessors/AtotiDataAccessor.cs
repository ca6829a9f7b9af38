/*
 * Specializes the XMLA data accessor for one server type: it derives OAuth and OpenID Connect
 * settings from the connection's server URL and puts a bearer token into the connection string.
 * The server's client settings are cached per URL in a static dictionary shared by every instance,
 * while the issuer's standard discovery document is requested on each call. Schema rows are
 * patched before the base fixes run, Members schema failures that carry a ninth restriction return
 * an empty table, and server exceptions and 401 responses are turned into clearer errors or codes.
 * Member captions or keys are resolved to unique names by running a small report query built on
 * MemberFromProperty.
 */
using TalmeVio.Identity;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Newtonsoft.Json;
using System.Collections.Generic;
using TalmeVio.Data.AnalysisServices;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Globalization;
using System.Text;
using xAct = TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.Access;
using System.Net.Http;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Core;
using TalmeVio.Features;
using System.Net;
using Serilog;

namespace TalmeVio.Data.XmlaDataAccessors
{
    public class AtotiDataAccessor : AdomdDataAccessor
    {
        /// <summary>
        /// Static and keyed by the rewritten discovery URL, so each server URL's client config is
        /// fetched once and then shared by every accessor in the process; nothing in this class
        /// removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, OidcConfig> _oidcConfigs = new ConcurrentDictionary<string, OidcConfig>();

        /// <summary>
        /// Holds the three fields read from the server's own discovery JSON; any other fields in
        /// that response are ignored.
        /// </summary>
        internal class OidcConfig
        {
            [JsonProperty("issuer")]
            public string Issuer { get; set; }
            [JsonProperty("client_id")]
            public string ClientID { get; set; }
            [JsonProperty("scopes")]
            public string[] Scopes { get; set; }
        }

        public AtotiDataAccessor(CultureInfo currentCulture, xAct.IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
        }

        /// <summary>
        /// Returns the server-specific client settings together with the issuer's standard
        /// discovery document; the three public OAuth methods below all go through here.
        /// </summary>
        private (OidcConfig, OpenIdConnectConfiguration) GetOAuthConfigs(Connection Conn)
        {
            var builder = new UriBuilder(Conn.Server.Value);
            // Swaps the final "/xmla" of the path for the server's REST discovery path, for
            // example "/app/xmla" becoming "/app/atoti/rest/v2/openid-configuration"; host, port
            // and query are kept.
            builder.Path = builder.Path.ReplaceLast("/xmla", "/atoti/rest/v2/openid-configuration", StringComparison.OrdinalIgnoreCase);
            var uri = builder.Uri.ToString();
            // GetOrAdd may run the factory more than once if two first calls race, but only one
            // result is stored and returned to both.
            var config = _oidcConfigs.GetOrAdd(uri, uri =>
            {
                OidcConfig oidcConfig;
                var httpClient = Net.GetHttpClient(true, false);
                using (var message = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    oidcConfig = httpClient.SendAndReturnFromJson<OidcConfig>(message, null, _logger);
                }
                // Adds the openid scope when the server omits it, so ["profile"] becomes
                // ["profile", "openid"] and the cached scopes always include it.
                if (Array.IndexOf(oidcConfig.Scopes, "openid") == -1)
                {
                    oidcConfig.Scopes = oidcConfig.Scopes.ConcatOne("openid").ToArray();
                }
                return oidcConfig;
            });
            // Only the client config is cached in this method; the issuer URL plus the well-known
            // suffix is passed to GetOidcConfigfiguration on every call.
            var openIdConfiguration = GetOidcConfigfiguration(config.Issuer + "/.well-known/openid-configuration");
            return (config, openIdConfiguration);
        }

        public override string GetSecurityTokenEndpoint(Connection Conn)
        {
            var (_, openIdConfiguration) = GetOAuthConfigs(Conn);
            return openIdConfiguration.TokenEndpoint;
        }

        public override IOAuthConfiguration GetOAuthConfig(Connection Conn)
        {
            var (oidcConfig, openIdConfiguration) = GetOAuthConfigs(Conn);
            // Describes an authorization-code flow: the endpoints come from the issuer's discovery
            // document, and the client id and scopes come from the server config.
            return new OAuthConfiguration
            {
                ClientID = oidcConfig.ClientID,
                AuthorizeUri = openIdConfiguration.AuthorizationEndpoint,
                TokenUri = openIdConfiguration.TokenEndpoint,
                Scopes = oidcConfig.Scopes,
                ResponseType = "code",
                TokenType = "json_token"
            };
        }

        public override OpenIdConnectConfiguration GetOidcConfig(Connection Conn)
        {
            var (_, openIdConfiguration) = GetOAuthConfigs(Conn);
            return openIdConfiguration;
        }

        protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
        {
            base.AddStandardConnectionProperties(Conn, sb);
            // Only OAuth connections that require credentials get a bearer token; all other
            // connections keep just the base properties.
            if (Conn.RequiresPassword.Value && Conn.AuthenticationType == AuthenticationTypes.OAuth)
            {
                // A missing token is reported with the RequiresLogon reason rather than as a
                // generic failure.
                if (!Conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var token))
                {
                    throw new ConnectionException("No access token found", ConnectionException.Reasons.RequiresLogon);
                }
                string accessToken;
                // The stored property may be a JSON token object or a bare token string; when JSON
                // parsing throws, the raw value is used as the token.
                try
                {
                    accessToken = JsonConvert.DeserializeObject<OAuthTokenInfo>(token).AccessToken;
                }
                catch (JsonException)
                {
                    accessToken = token;
                }
                TryAddPropToConnectionString(Conn, sb, "BearerAccessToken", accessToken);
            }
        }

        protected override bool TrySignIn(Connection Conn)
        {
            // A silent sign-in is tried first, and the base interactive path runs only when it
            // fails.
            var authChecker = ServiceProvider.Current.GetInstance<IAuthenticationChecker>();
            if (authChecker.TrySilentSignIn(Conn))
            {
                return true;
            }
            return base.TrySignIn(Conn);
        }

        /// <summary>
        /// Caches the feature flag after its first read, so the flag is looked up once per accessor
        /// instance.
        /// </summary>
        private bool? _sendActivityId;
        protected override bool SendActivityId(Connection conn)
        {
            if (!_sendActivityId.HasValue)
            {
                _sendActivityId = _features.GetBoolFeatureValue("xl3.data.atotiSendActivityId");
            }
            return _sendActivityId.Value;
        }

        protected override QueryReader CreateQueryReader(Connection Conn, XmlReader reader)
        {
            return new AtotiQueryReader(CurrentCulture, reader, Conn, Aliases);
        }

        protected override DataSet GetSchemaDataSet(Connection conn, xAct.IXmlaConnection connection, Guid Schema, object[] Restrictions)
        {
            try
            {
                // Restrictions that can be converted go to the name-based overload; all others
                // take the base Guid-based path.
                if (!TryConvertRestrictions(Schema, Restrictions, out var schemaName, out var restrictions))
                {
                    return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
                }
                return GetSchemaDataSet(conn, connection, schemaName, restrictions);
            }
            catch
            {
                // Support an Atoti issue whereby where unique values of a level are not available,
                // queries may throw, for a Totals call in particular, where member caption is removed.
                if (Schema == Schemas.Members && Restrictions.Length > 8 && Restrictions[8] != null)
                {
                    // Returns one empty table, so a caller reading Tables[0] gets zero rows
                    // instead of an error.
                    return new DataSet() { Tables = { new DataTable() } };
                }
                else
                {
                    // Any other schema, or a Members call with fewer than nine restrictions or a
                    // null ninth one, rethrows the original exception with its stack trace.
                    throw;
                }
            }
        }

        /// <summary>
        /// Both overloads apply the same two row fixes before calling the base, so the base logic
        /// sees values that have already been filled in.
        /// </summary>
        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {

            if (Schema == Schemas.MemberProperties)
            {
                FixMetadataList(Conn, Rowset, FixMemberPropertiesMetadata);
            }
            else if (Schema == Schemas.Sets)
            {
                FixMetadataList(Conn, Rowset, FixNamedSetMetadata);
            }
            base.FixMetadata(Conn, Schema, Rowset);
        }

        protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            if (Schema == Schemas.MemberProperties)
            {
                FixMemberPropertiesMetadata(Conn, Row);
            }
            else if (Schema == Schemas.Sets)
            {
                FixNamedSetMetadata(Conn, Row);
            }
            base.FixMetadata(Conn, Schema, Row);
        }

        private void FixMemberPropertiesMetadata(Connection conn, Dictionary<string, string> row)
        {
            if (row["PROPERTY_IS_VISIBLE"] == null)
            {
                // A null visibility defaults to visible.
                row["PROPERTY_IS_VISIBLE"] = AccessorBase.BoolToSchemaString(true);
            }
        }

        private void FixNamedSetMetadata(Connection conn, Dictionary<string, string> row)
        {
            if (row["SET_DISPLAY_FOLDER"] == null)
            {
                // A null display folder becomes an empty string, meaning the set is placed at the
                // root.
                row["SET_DISPLAY_FOLDER"] = "";
            }
        }

        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            // Searches originalEx for an exception whose Source names the server engine; when none
            // is found, the base conversion decides.
            var ex = originalEx.FindException<Exception>(ex => ex.Source == "ActivePivot");
            if (ex != null)
            {
                _logger.Error(originalEx, "Unwrapping original exception to get Atoti exception.");
                // Wrap Atoti exception in Xmla exception, if available
                if (originalEx is xAct.XmlaException xmlEx)
                {
                    // Keeps the XMLA exception type but makes the server's exception its inner
                    // exception.
                    newException = xmlEx.CloneWithNewInnerException(ex);
                }
                else
                {
                    newException = ex;
                }
                return true;
            }
            return base.TryConvertException(originalEx, out newException);
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            // A 401 on an OAuth connection that requires a password maps to a fixed error code;
            // every other case is left to the base.
            if (ex is HttpRequestExceptionWithDetails httpEx && httpEx.StatusCode == HttpStatusCode.Unauthorized
                && conn.RequiresPassword.Value && conn.AuthenticationType == AuthenticationTypes.OAuth)
            {
                // https://learn.microsoft.com/en-us/entra/msal/dotnet/advanced/exceptions/wwwauthenticate-header-for-exceptions
                // claim issues
                errorCode = 1996553985;
                return true;
            }
            return base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode);
        }

        public override bool GetConnectionSupportsProp(Connection Conn, string Property)
        {
            if (Property == "MEM_FROM_ALIAS")
            {
                // Alias lookup is supported only when the server supports MemberFromProperty,
                // which RetrieveUniqueNamesForPropertyValues uses to build its query.
                return GetFunctionSupported(Conn, "MemberFromProperty");
            }
            return base.GetConnectionSupportsProp(Conn, Property);
        }

        public override string GetMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey)
        {
            // A value already shaped as a unique name is returned unchanged; otherwise a one-value
            // lookup runs, and a miss throws MetadataException with the localized not-found text.
            if (IsMemberUniqueName(CaptionOrKey))
            {
                return CaptionOrKey;
            }
            if (CanGetUniqueNamesForPropertyValues(Conn, Hierarchy))
            {
                if (GetUniqueNamesForPropertyValues(Conn, Hierarchy, new[] { CaptionOrKey }).TryGetValue(CaptionOrKey, out string un))
                {
                    return un;
                }
                throw new MetadataException(string.Format(Resources.TextResources.GetString("exObjectNotFound", LangID), CaptionOrKey));
            }
            else
            {
                return base.GetMemberUniqueNameFromCaptionOrKey(Conn, Hierarchy, CaptionOrKey);
            }
        }

        protected override bool ValidateMemberHierarchy(Connection conn, string dim, string un, out string hierun)
        {
            // For example, "[Geo].[City].[Paris]" gives hierun "[Geo].[City]"; when parsing fails,
            // hierun is "Unknown".
            if (Data.Mdx.MdxParser.TryParseUniqueNameParts(un, out var parts, true))
            {
                // Use first *two* elements in a member unique name to make the name of the containing hierarchy
                hierun = parts.Take(2).Select(x => $"[{x}]").Join(".");
            }
            else
            {
                hierun = "Unknown";
            }
            // The result only checks, ignoring case, whether the unique name starts with the
            // dimension; a null name gives false.
            return un?.StartsWith(dim, StringComparison.OrdinalIgnoreCase) == true;
        }

        protected override bool CanGetUniqueNamesForPropertyValues(Connection Conn, string Hierarchy)
        {
            // A hierarchy whose DIMENSION_TYPE parses to 2 is excluded, so member resolution for
            // it falls back to the base.
            if (int.Parse(GetHierProp(Conn, Hierarchy, "DIMENSION_TYPE"), CultureInfo.InvariantCulture) == 2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a report with the hierarchy on columns and one selection per value, runs it, and
        /// reads the members back from the columns axis.
        /// </summary>
        public override IEnumerable<MemberInfo> RetrieveUniqueNamesForPropertyValues(Connection Conn, string Hierarchy, IEnumerable<string> PropValues, string PropCaption = null)
        {
            var rep = BuildReport(Conn);
            var dim = rep.FindDimension(Hierarchy);
            dim.Move(Data.ReportDefinition.Axes.Columns);

            foreach (var propValue in PropValues)
            {
                // For hierarchy "[Geo].[City]" and value Paris this gives
                // MemberFromProperty([Geo].[City], <quoted Paris>); a property caption is added as
                // a middle argument.
                var selectionItem = new Data.ReportDefinition.MdxStringSelectionItem(PropCaption.IsNullOrEmpty() ?
                    $@"MemberFromProperty({Hierarchy}, {QuoteMdxString(propValue)})" :
                    $@"MemberFromProperty({Hierarchy}, {QuoteMdxString(PropCaption)}, {QuoteMdxString(propValue)})");
                dim.MemberSelections.Add(new Data.ReportDefinition.MemberSelection(selectionItem, Data.ReportDefinition.MemberSelectionType.Member, 0));
            }

            // Requests every member property of the hierarchy so that the returned members carry
            // those properties.
            foreach (var prop in GetMemberPropertiesByHierarchy(Conn, Hierarchy, false, false))
            {
                dim.MemberProperties.Add(new Data.ReportDefinition.MemberProperty(prop["LEVEL_UNIQUE_NAME"], prop["PROPERTY_NAME"]));
            }

            if (dim.DimensionType != Data.ReportDefinition.DimensionTypes.Measures)
            {
                // A non-measures hierarchy gets a measure added on rows through TryAddNullMeasure.
                TryAddNullMeasure(rep, Data.ReportDefinition.Axes.Rows);
            }
            // Forces the filters axis to an empty set, so no slicer narrows the result.
            rep.Axes[Data.ReportDefinition.Axes.Filters].MdxOverride = new StringVariable("{ }");
            var reader = new Data.Readers.MemberInfoReader();
            ExecuteQueryReader(rep, reader);
            // Exactly one entry is expected on the columns axis, and its member list is returned;
            // a missing axis or any other count gives an empty sequence.
            if (reader.AxisMembers.TryGetValue(Data.ReportDefinition.Axes.Columns, out var mi) && mi.Count == 1)
            {
                return mi[0];
            }
            return Enumerable.Empty<MemberInfo>();
        }

        public override string FixMemberNameForQuery(Connection Conn, string Member, string Dimension)
        {
            try
            {
                // Any failure, including the not-found MetadataException, is logged, and the base
                // conversion is used instead.
                return GetMemberUniqueNameFromCaptionOrKey(Conn, Dimension, Member);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in FixMemberNameForQuery for member {Member} of dimension {Dimension}.", Member, Dimension);
                return base.FixMemberNameForQuery(Conn, Member, Dimension);
            }
        }
    }
}
