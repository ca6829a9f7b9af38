/*
 * Exposes the web application's settings as static properties. Most of them read a key from the
 * appSettings section through GetString on each access and convert it with one of the private
 * helpers, so nothing is stored between reads. Configure must run before ConnectionMapper or
 * SecurityConfiguration return anything, because it loads two XML files from the site's Xml folder
 * into the shared static fields. Optional settings fall back to defaults through ??, and some of
 * those defaults come from other settings such as EnableDorriliaEmbedding and
 * Lordanor.IsLordanorHosted. Required settings use GetBool or GetInt, which turn a missing key
 * into false or 0. The nested Lordanor and Dorrilia classes group settings for those integrations,
 * and ApplicationUrl, ApplicationPath and Lordanor.ApiBaseUrl read the Dorrilia environment when
 * embedding is on.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Web;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.Britevio.Configuration;
using TalmeVio.Environments.Dorrilia;
using TalmeVio.Model;
using TalmeVio.Model.Security;
using TalmeVio.Xml.Serialization;
using File = System.IO.File;

namespace TalmeVio.Web.Core
{
    /// <summary>
    /// All members are static, so every value here is shared by all requests in the application.
    /// The only state kept apart from configuration is what Configure and the IsNamedUser and
    /// MaxUserCount setters store.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// Set only by Configure. It is null until Configure runs, and null again if
        /// ConnectionMapping.xml is absent or fails to load.
        /// </summary>
        private static ConnectionMapper _connectionMapper;
        /// <summary>
        /// Set only by Configure. It is null until Configure runs, and null again if
        /// SecurityConfiguration.xml is absent or fails to load.
        /// </summary>
        private static SecurityConfiguration _secConf;
        private static readonly XmlDocument _gridDefaults;

        /// <summary>
        /// Loads the two XML files in two independent try blocks. A failure reading the connection
        /// mapping is logged and leaves _connectionMapper null, but the security configuration
        /// still loads. Calling it again rebuilds both fields from the files as they are at that
        /// moment.
        /// </summary>
        public static void Configure(HttpServerUtility Server)
        {
            try
            {
                // MapPath turns the site-relative path into a physical path under the application
                // root, so the file must sit in the Xml folder of the deployed site.
                string path = Server.MapPath(Path.CombinePath("/Xml/ConnectionMapping.xml"));
                if (File.Exists(path))
                {
                    // A new mapper is created on each call, so a reload never merges with the
                    // entries of an earlier load.
                    _connectionMapper = new ConnectionMapper();
                    // The reader object lives only for the LoadXml call below and is disposed as
                    // soon as that call returns, before ResolveAppSettings runs.
                    using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
                        _connectionMapper.LoadXml(path);
                    // Runs only after LoadXml has returned without throwing. If either step
                    // throws, the catch below discards the mapper by setting the field to null.
                    _connectionMapper.ResolveAppSettings();
                }
                else _connectionMapper = null;
            }
            catch(Exception e)
            {
                // The exception is logged and does not propagate out of Configure, so callers must
                // treat a null ConnectionMapper as having no mapping.
                LoggedException le = new LoggedException(e);
                le.LogException();
                _connectionMapper = null;
            }

            try
            {
                // Same pattern as the block above for the security file, except there is no
                // resolve step after loading.
                string path = Server.MapPath(Path.CombinePath("/Xml/SecurityConfiguration.xml"));
                if (File.Exists(path))
                {
                    _secConf = new SecurityConfiguration();
                    // The reader is again scoped to the single LoadXml call.
                    using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
                        _secConf.LoadXml(path);
                }
                else _secConf = null;
            }
            catch(Exception e)
            {
                // As above, the exception is logged instead of rethrown, and the field is cleared
                // so no partly loaded object stays visible.
                LoggedException le = new LoggedException(e);
                le.LogException();
                _secConf = null;
            }
        }

        /// <summary>
        /// Returns the raw appSettings value, or null when the key is absent. An empty attribute
        /// value comes back as an empty string, which the ?? fallbacks throughout this class do not
        /// replace.
        /// </summary>
        public static string GetString(string Name)
        {
            return ConfigurationManager.AppSettings[Name];
        }

        /// <summary>
        /// Splits on commas with no trimming, so "a, b" yields "a" and " b". A missing key gives
        /// null, and an empty value gives an array holding one empty string.
        /// </summary>
        private static string[] GetStringArray(string Name)
        {
            string value = GetString(Name);
            return value == null ? null : value.Split(',');
        }

        /// <summary>
        /// Required integer. A missing key converts to 0, while an empty or non-numeric value
        /// throws FormatException from Convert.ToInt32.
        /// </summary>
        private static int GetInt(string Name)
        {
            return Convert.ToInt32(GetString(Name));
        }

        /// <summary>
        /// Unlike GetInt, both a missing and an empty value give null, so callers can supply their
        /// own default. Text such as "abc" still throws.
        /// </summary>
        private static int? GetOptionalInt(string Name)
        {
            string value = GetString(Name);
            if (string.IsNullOrEmpty(value)) return null;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Required flag. A missing key reads as false, but Convert.ToBoolean accepts only "true"
        /// or "false" in any letter case, so "1" or "" throws FormatException.
        /// </summary>
        private static bool GetBool(string Name)
        {
            return Convert.ToBoolean(GetString(Name));
        }

        /// <summary>
        /// Tri-state read. A missing or empty value gives null, which the properties below turn
        /// into their own default with ??. Invalid text throws, as it does in GetBool.
        /// </summary>
        private static bool? GetOptionalBool(string Name)
        {
            string value = GetString(Name);
            if (string.IsNullOrEmpty(value)) return null;
            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Reads the version of the assembly that contains this class, not of the calling code.
        /// </summary>
        public static Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        /// <summary>
        /// Falls back to true when Dorrilia embedding is on or the site is Lordanor-hosted. An
        /// explicit IsInternal setting, true or false, overrides both.
        /// </summary>
        public static bool IsInternal => GetOptionalBool("IsInternal") ?? (EnableDorriliaEmbedding || Lordanor.IsLordanorHosted);
        /// <summary>
        /// Like every GetBool property, a missing key yields false rather than an error, but a key
        /// present with an empty value throws when read.
        /// </summary>
        public static bool QueryActiveDirectory { get { return GetBool("QueryActiveDirectory"); } }
        public static bool LogErrors { get { return GetBool("LogErrors"); } }
        public static bool AllowJSImpersonateFromJwt => GetOptionalBool("AllowJSImpersonateFromJwt") ?? false;
        /// <summary>
        /// Defaults to true when unset, unlike most flags here, so it reads as false only when set
        /// explicitly.
        /// </summary>
        public static bool ShowErrorMessages => GetOptionalBool("ShowErrorMessages") ?? true;
        public static bool LogPerformance { get { return GetBool("LogPerformance"); } }
        public static bool AppServiceAllowAnonymous => GetOptionalBool("AppServiceAllowAnonymous") ?? false;
        public static bool AppServiceAllowJwtLogin => GetOptionalBool("AppServiceAllowJwtLogin") ?? false;
        public static bool LimitManageToUserRoles => GetOptionalBool("LimitManageToUserRoles") ?? false;
        public static bool SQLRepositoryUseManagedIdentity => GetOptionalBool("SQLRepositoryUseManagedIdentity") ?? false;
        public static string AppServiceJwtSlientClientID => GetString("AppServiceJwtSlientClientID");
        public static string AppServiceJwtSlientClientSecret => GetString("AppServiceJwtSlientClientSecret");
        /// <summary>
        /// The ?? fallback covers only a missing key. A key present with an empty value returns the
        /// empty string, not "UserToken".
        /// </summary>
        public static string AppServiceJwtField => GetString("AppServiceJwtField") ?? "UserToken";
        public static string AppServiceJwtAudience => GetString("AppServiceJwtAudience");
        public static bool EnableRestApi => GetOptionalBool("EnableRestApi") ?? false;
        /// <summary>
        /// Defaults to false when unset. The three certificate settings below it are raw strings
        /// and are null when unset.
        /// </summary>
        public static bool AzureAuthUseCertificate => GetOptionalBool("AzureAuthUseCertificate") ?? false;
        public static string AzureAuthCertificatePath => GetString("AzureAuthCertificatePath");
        public static string AzureAuthCertificateKeyVault => GetString("AzureAuthCertificateKeyVault");
        public static string AzureAuthCertificateKeyVaultName => GetString("AzureAuthCertificateKeyVaultName");
        public static string ScheduleAzureBlobConnectionString { get { return GetString("ScheduleAzureBlobConnectionString"); } }
        public static bool AllowSendTo => GetOptionalBool("AllowSendTo") ?? false;
        public static string SendToCaption => GetString("SendToCaption");
        public static string SendToFileType => GetString("SendToFileType");
        /// <summary>
        /// Unlike the ?? fallbacks, this also treats an empty value as missing. An unset or empty
        /// value gives "en-us", and any other text, such as "de-de", is returned unchanged.
        /// </summary>
        public static string SendToLocale => GetString("SendToLocale") is string locale && !string.IsNullOrEmpty(locale) ? locale : "en-us";

        /// <summary>
        /// Decided in order: an explicit EnableScheduling value wins, and otherwise the result is
        /// false only when UseEmbeddedScheduling is explicitly false. Both unset gives true,
        /// UseEmbeddedScheduling "false" alone gives false, and EnableScheduling "true" with
        /// UseEmbeddedScheduling "false" gives true.
        /// </summary>
        public static bool EnableScheduling
        {
            get
            {
                var enableScheduling = GetOptionalBool("EnableScheduling");
                // Check if explicitly set
                if (enableScheduling.HasValue)
                {
                    return enableScheduling.Value;
                }
                else
                {
                    // Holds the UseEmbeddedScheduling value as read. A true value and an unset key
                    // both fall through to the true result below.
                    var disableScheduling = GetOptionalBool("UseEmbeddedScheduling");
                    if (disableScheduling.HasValue && disableScheduling.Value == false)
                        return false;

                    return true;
                }
            }
        }

        public static bool ScheduleAzureBlobUseClientSecret => GetOptionalBool("ScheduleAzureBlobUseClientSecret") ?? false;
        public static bool ScheduleAzureBlobManagedIdentity => GetOptionalBool("ScheduleAzureBlobManagedIdentity") ?? false;
        public static string ScheduleAzureBlobUrl { get { return GetString("ScheduleAzureBlobUrl"); } }
        public static string ScheduleAzureBlobTenantID { get { return GetString("ScheduleAzureBlobTenantID"); } }
        public static string ScheduleAzureBlobClientID { get { return GetString("ScheduleAzureBlobClientID"); } }
        public static string ScheduleAzureBlobClientSecret { get { return GetString("ScheduleAzureBlobClientSecret"); } }
        public static string ScheduleAzureBlobContainer { get { return GetString("ScheduleAzureBlobContainer"); } }
        public static string ScheduleFileShareType { get { return GetString("ScheduleFileShareType"); } }
        public static string ScheduleEmailType { get { return GetString("ScheduleEmailType"); } }
        public static string ScheduleClientSecret { get { return GetString("ScheduleClientSecret"); } }
        public static string ScheduleTenant { get { return GetString("ScheduleTenant"); } }
        public static string ScheduleClientId { get { return GetString("ScheduleClientId"); } }
        public static string ScheduleEmailServer { get { return GetString("ScheduleEmailServer"); } }
        /// <summary>
        /// Null when unset, so the mail code can choose its own port. A non-numeric value throws
        /// when read.
        /// </summary>
        public static int? ScheduleEmailPort { get { return GetOptionalInt("ScheduleEmailPort"); } }
        public static string ScheduleEmailUser { get { return GetString("ScheduleEmailUser"); } }
        public static string ScheduleEmailPassword { get { return GetString("ScheduleEmailPassword"); } }
        public static string ScheduleEmailFrom { get { return GetString("ScheduleEmailFrom"); } }
        public static string ScheduleEmailSSLType { get { return GetString("ScheduleEmailSSLType"); } }
        public static bool LimitFileChangeDetection => GetOptionalBool("LimitFileChangeDetection") ?? false;
        public static bool ScheduleDebugInfo => GetOptionalBool("ScheduleDebugInfo") ?? false;
        public static bool ScheduleCluster => GetOptionalBool("ScheduleCluster") ?? false;
        public static bool DisplaySystemMemProps { get { return GetBool("DisplaySystemMemProps"); } }
        public static bool ClearLevelsMovedToFilters { get { return GetBool("ClearLevelsMovedToFilters"); } }
        public static bool UseDefaultCredentialsForProxy => GetOptionalBool("UseDefaultCredentialsForProxy") ?? false;
        public static bool ForceAnalysisServicesUser => GetOptionalBool("ForceAnalysisServicesUser") ?? false;
        public static bool ForceCurrentEffectiveUser => GetOptionalBool("ForceCurrentEffectiveUser") ?? false;
        public static bool DisableAdhocGrids => GetOptionalBool("DisableAdhocGrids") ?? false;
        public static string AzureSecret { get { return GetString("AzureSecret"); } }
        public static bool DisableAnalyticBooks => GetOptionalBool("DisableAnalyticBooks") ?? false;
        public static bool DisableSettingsButton => GetOptionalBool("DisableSettingsButton") ?? false;
        public static bool DisableHelpButton => GetOptionalBool("DisableHelpButton") ?? false;
        public static bool InlineMicrocharts => GetOptionalBool("InlineMicrocharts") ?? false;
        public static bool InlineMicrochartsExcelFixed => GetOptionalBool("InlineMicrochartsExcelFixed") ?? false;
        public static string ErrorFileLocation { get { return GetString("ErrorFileLocation"); } }
        public static string SecurityXmlLocation { get { return GetString("SecurityXmlLocation"); } }
        public static string LogFileLocation { get { return GetString("LogFileLocation"); } }
        public static bool SchedulerUseEffectiveUserName => GetOptionalBool("SchedulerUseEffectiveUserName") ?? false;
        public static string TempFileLocation { get { return GetString("TempFileLocation"); } }
        public static string DefaultFormatString { get { return GetString("DefaultFormatString"); } }
        public static string DynamicChartRendererURL { get { return GetString("DynamicChartRendererURL"); } }
        public static bool EnableExtendedPDFLogging => GetOptionalBool("EnableExtendedPDFLogging") ?? false;
        public static bool StartCubeShimServer => GetOptionalBool("StartCubeShimServer") ?? false;
        public static bool StartNodeJsRenderer => GetOptionalBool("StartNodeJsRenderer") ?? false;
        public static string DefaultCulture { get { return GetString("DefaultCulture"); } }
        public static string RepositioryRootUNC { get { return GetString("RepositioryRootUNC"); } }
        public static string StartupReport { get { return GetString("StartupReport"); } }
        public static string DocumentDomain { get { return GetString("DocumentDomain"); } }
        public static string X_UA_Compatible_IE { get { return GetString("X_UA_Compatible_IE"); } }
        public static string PdfRenderer { get { return GetString("PdfRenderer"); } }
        public static string CustomHelpUrl { get { return GetString("CustomHelpUrl"); } }
        public static string ProgressBarUrl { get { return GetString("ProgressBarUrl"); } }
        public static string ProgressBarCss { get { return GetString("ProgressBarCss"); } }
        public static string CustomCssFile { get { return GetString("CustomCssFile"); } }
        public static string PdfPrintDriver { get { return GetString("PdfPrintDriver"); } }
        public static string PdfPrintDriverFormat { get { return GetString("PdfPrintDriverFormat"); } }
        public static string PdfConverterUserName { get { return GetString("PdfConverterUserName"); } }
        public static string PdfConverterPassword { get { return GetString("PdfConverterPassword"); } }
        public static string PdfSetCookie { get { return GetString("PdfSetCookie"); } }
        public static bool PdfHostWebBrowser { get { return GetBool("PdfHostWebBrowser"); } }
        /// <summary>
        /// PdfConverterTimeout and PdfConverterRetryCount stay null when unset rather than getting
        /// a default here.
        /// </summary>
        public static int? PdfConverterTimeout { get { return GetOptionalInt("PdfConverterTimeout"); } }
        public static int? PdfConverterRetryCount { get { return GetOptionalInt("PdfConverterRetryCount"); } }
        public static bool PdfUseAppPoolUserForXpsPrint { get { return GetBool("PdfUseAppPoolUserForXpsPrint"); } }
        public static bool SharePointOnlyEncryptedUrls => GetOptionalBool("SharePointOnlyEncryptedUrls") ?? false;
        public static bool UseAppPoolUserForSharepointDownload { get { return GetBool("UseAppPoolUserForSharepointDownload"); } }
        public static string SharePointDownloadUserName { get { return GetString("SharepointDownloadUserName"); } }
        public static string SharePointDownloadDomain { get { return GetString("SharepointDownloadDomain"); } }
        public static bool EnabledDBUpdaterJob => GetOptionalBool("EnabledDBUpdaterJob") ?? false;
        public static string SQLRepositoryDBUpdaterConnectionString { get { return GetString("SQLRepositoryDBUpdaterConnectionString"); } }
        public static string SharePointDownloadPassword { get { return GetString("SharepointDownloadPassword"); } }
        public static string SQLRepositoryConnectionString { get { return GetString("SQLRepositoryConnectionString"); } }
        public static string BlobStorageConnectionString => GetString("BlobStorageConnectionString");
        public static bool UseAppPoolUserForSQlRepository { get { return GetBool("UseAppPoolUserForSQLRepository"); } }
        /// <summary>
        /// Compared with ==, so the match is exact and case-sensitive. "rolebased" or an unset
        /// SQLMode makes both this and UseMixedModeSql false, and at most one of the two can be
        /// true.
        /// </summary>
        public static bool UseRoleBasedSql => GetString("SQLMode") == "RoleBased";
        public static bool UseMixedModeSql => GetString("SQLMode") == "MixedMode";
        public static bool UsePathsForSQLRepository => GetOptionalBool("UsePathsForSQLRepository") ?? false;
        public static string CustomerLogo { get { return GetString("CustomerLogo"); } }
        public static bool PdfUseAppPoolUserForPdfConversion { get { return GetBool("PdfUseAppPoolUserForPdfConversion"); } }
        public static string ReportingServicesUrl { get { return GetString("ReportingServicesUrl"); } }
        public static string ReportingServicesServerUrl { get { return GetString("ReportingServicesServerUrl"); } }
        public static string SharePointServerUrl { get { return GetString("SharePointServerUrl"); } }
        public static string AlwaysHideButtons { get { return GetString("AlwaysHideButtons"); } }
        public static bool SharePointUseRepository { get { return GetBool("SharePointUseRepository"); } }
        public static bool ShowReportsBeforeFolders => GetOptionalBool("ShowReportsBeforeFolders") ?? false;
        /// <summary>
        /// Without an explicit value, and with embedding on, this is built from the environment
        /// base URL and ApplicationPath. For example, base "B" with the Lordanor-hosted path gives
        /// "B/fcrxlwebportal". With embedding off and no setting, the result is null.
        /// </summary>
        public static string ApplicationUrl => GetString("ApplicationUrl") ?? (EnableDorriliaEmbedding ? (Dorrilia.Environment.BaseUrl + "/" + ApplicationPath) : null);
        /// <summary>
        /// The default depends on two flags. Embedding plus Lordanor hosting gives "fcrxlwebportal",
        /// embedding alone gives "xlwebportal", and no embedding gives null.
        /// </summary>
        public static string ApplicationPath => GetString("ApplicationPath") ?? (EnableDorriliaEmbedding ? (Lordanor.IsLordanorHosted ? "fcrxlwebportal" : "xlwebportal") : null);
        public static bool XL3LastCubeUpdateVolatile { get { return GetBool("XL3LastCubeUpdateVolatile"); } }
        public static bool AuthServiceProviderLogin => GetOptionalBool("AuthServiceProviderLogin") ?? false;
        public static string AuthOverrideEntityID { get { return GetString("AuthOverrideEntityID"); } }
        public static string AppServiceUserClaim { get { return GetString("AppServiceUserClaim"); } }
        public static string AuthEffectiveUserClaim { get { return GetString("AuthEffectiveUserClaim"); } }
        public static string AuthSQLContextClaim { get { return GetString("AuthSQLContextClaim"); } }
        public static string AuthSsoType { get { return GetString("AuthSsoType"); } }
        public static string AuthSsoClientID { get { return GetString("AuthSsoClientID"); } }
        public static string AuthSsoClientSecret { get { return GetString("AuthSsoClientSecret"); } }
        public static string FallbackEffectiveUserName { get { return GetString("FallbackEffectiveUserName"); } }
        public static bool AuthAllowProviderInitiatedSignIn => GetOptionalBool("AuthAllowProviderInitiatedSignIn") ?? false;
        public static bool AuthServiceDebug => GetOptionalBool("AuthServiceDebug") ?? false;
        /// <summary>
        /// GetInt makes a missing key 0 here rather than an error, so the setting reads as a zero
        /// timeout if it is left out.
        /// </summary>
        public static int AuthServiceTokenTimeout { get { return GetInt("AuthServiceTokenTimeout"); } }
        public static string AuthServiceEndPoint { get { return GetString("AuthServiceEndPoint"); } }
        public static string AuthValidationProc { get { return GetString("AuthValidationProc"); } }
        public static string AuthProcIdentityClaim { get { return GetString("AuthProcIdentityClaim"); } }
        public static string AuthCertificatePassword { get { return GetString("AuthCertificatePassword"); } }
        public static string AuthSchedulerSecret { get { return GetString("AuthSchedulerSecret"); } }
        public static bool AuthServicePostBack => GetOptionalBool("AuthServicePostBack") ?? false;
        /// <summary>
        /// MaxChartSeries and the two drillthrough limits below are required integers, and an unset
        /// key reads as 0.
        /// </summary>
        public static int MaxChartSeries { get { return GetInt("MaxChartSeries"); } }
        public static int DrillthroughDefaultMaxRows { get { return GetInt("DrillthroughDefaultMaxRows"); } }
        public static int DrillthroughAbsoluteMaxRows { get { return GetInt("DrillthroughAbsoluteMaxRows"); } }
        public static int WritebackTimeout { get { return GetInt("WritebackTimeout"); } }
        public static bool AllowHtmlColon { get { return GetBool("AllowHtmlColon"); } }
        public static bool KeepAlive => GetOptionalBool("KeepAlive") ?? false;
        /// <summary>
        /// Defaults to true when unset.
        /// </summary>
        public static bool CommentReverseChronology => GetOptionalBool("CommentReverseChronology") ?? true;
        /// <summary>
        /// The fallback applies only when the key is absent, not when it is present but empty.
        /// </summary>
        public static string GoogleMapsJavascriptUri { get { return GetString("GoogleMapsJavascriptUri") ?? "maps.google.com/maps/api/js?sensor=false&v=3.9"; } }
        public static string GoogleMapsMarkerManJavascriptUri { get { return GetString("GoogleMapsMarkerManJavascriptUri") ?? "/Js/Maps/markermanager_packed.js"; } }
        public static string MicrosoftMapsJavascriptUri { get { return GetString("MicrosoftMapsJavascriptUri") ?? "https://www.bing.com/api/maps/mapcontrol?key=YOUR_BING_MAPS_KEY"; } }
        public static string WebSiteAlternateUrls { get { return GetString("WebSiteAlternateUrls"); } }
        public static string NameClaimType { get { return GetString("NameClaimType"); } }
        public static string GroupClaimType { get { return GetString("GroupClaimType"); } }
        /// <summary>
        /// UnmapConnectionsOnExport and the two repository menu flags below default to true when
        /// unset.
        /// </summary>
        public static bool UnmapConnectionsOnExport => GetOptionalBool("UnmapConnectionsOnExport") ?? true;
        public static bool RespositoryFileMenu => GetOptionalBool("RespositoryFileMenu") ?? true;
        public static bool RespositoryFolderMenu => GetOptionalBool("RespositoryFolderMenu") ?? true;
        public static bool UseLegacyUserForFolders => GetOptionalBool("UseLegacyUserForFolders") ?? false;
        public static bool BlackFormatConditionInteriorIsAuto => GetOptionalBool("BlackFormatConditionInteriorIsAuto") ?? true;
        public static int? PagingRowCacheMaxSize => GetOptionalInt("PagingRowCacheMaxSize");
        public static int? MemberRetrieveCount => GetOptionalInt("MemberRetrieveCount");

        /// <summary>
        /// A missing or empty value gives Insensitive. Any other text is passed to Enum.ParseEnum
        /// on every read.
        /// </summary>
        public static CaseSensitivities SearchDefaultCaseSensitivity
        {
            get
            {
                string cs = GetString("SearchDefaultCaseSensitivity");
                return !string.IsNullOrEmpty(cs) ? Enum.ParseEnum<CaseSensitivities>(cs) : CaseSensitivities.Insensitive;
            }
        }

        /// <summary>
        /// Same rule as SearchDefaultCaseSensitivity, with StartsWith as the default.
        /// </summary>
        public static SearchStringTypes SearchDefaultType
        {
            get
            {
                string cs = GetString("SearchDefaultType");
                return !string.IsNullOrEmpty(cs) ? Enum.ParseEnum<SearchStringTypes>(cs) : SearchStringTypes.StartsWith;
            }
        }

        public static bool IsAppService => GetOptionalBool("IsAppService") ?? false;
        /// <summary>
        /// Both chart image encoding flags default to true when unset.
        /// </summary>
        public static bool ChartImageEncodeExcel => GetOptionalBool("ChartImageEncodeExcel") ?? true;
        public static bool ChartImageEncodeSmallMultiple => GetOptionalBool("ChartImageEncodeSmallMultiple") ?? true;
        /// <summary>
        /// Returns whatever Configure last stored. It is null before Configure runs and whenever
        /// the mapping file is missing or failed to load.
        /// </summary>
        public static ConnectionMapper ConnectionMapper { get { return _connectionMapper; } }
        /// <summary>
        /// Same lifetime as ConnectionMapper, but for the security file.
        /// </summary>
        public static SecurityConfiguration SecurityConfiguration { get { return _secConf; } }
        /// <summary>
        /// These nullable flags and authentication types stay null when unset, leaving the choice
        /// to the connection code. Only the Dorrilia variants below supply defaults.
        /// </summary>
        public static bool? PowerBiCloudAlwaysPromptUserNameAndPassword { get { return GetOptionalBool("PowerBiCloudAlwaysPromptUserNameAndPassword"); } }
        public static AuthenticationTypes? PowerBiCloudAuthenticationType { get { return GetAuthenticationType("PowerBiCloudAuthenticationType"); } }
        public static bool? AnalysisServicesAzureAlwaysPromptUserNameAndPassword { get { return GetOptionalBool("AnalysisServicesAzureAlwaysPromptUserNameAndPassword"); } }
        public static AuthenticationTypes? AnalysisServicesAzureAuthenticationType { get { return GetAuthenticationType("AnalysisServicesAzureAuthenticationType"); } }
        public static bool? IxneliaAlwaysPromptUserNameAndPassword { get { return GetOptionalBool("IxneliaAlwaysPromptUserNameAndPassword"); } }
        public static AuthenticationTypes? IxneliaAuthenticationType { get { return GetAuthenticationType("IxneliaAuthenticationType"); } }
        public static string IxneliaClientSecret { get { return GetString("IxneliaClientSecret"); } }
        /// <summary>
        /// Typed as bool?, but the ?? true means it never returns null: an unset key gives true.
        /// </summary>
        public static bool? DorriliaAlwaysPromptUserNameAndPassword { get { return GetOptionalBool("DorriliaAlwaysPromptUserNameAndPassword") ?? true; } }
        /// <summary>
        /// Also never null: an unset or empty value gives OAuth, because GetAuthenticationType
        /// returns null in those cases.
        /// </summary>
        public static AuthenticationTypes? DorriliaAuthenticationType { get { return GetAuthenticationType("DorriliaAuthenticationType") ?? AuthenticationTypes.OAuth; } }
        public static string DorriliaClientID { get { return GetString("DorriliaClientID"); } }
        public static string DorriliaClientSecret { get { return GetString("DorriliaClientSecret"); } }
        public static string DorriliaClientRedirectUrl { get { return GetString("DorriliaClientRedirectUrl"); } }
        /// <summary>
        /// Read by IsInternal, ApplicationUrl, ApplicationPath and Lordanor.ApiBaseUrl, so turning
        /// it on also changes their defaults.
        /// </summary>
        public static bool EnableDorriliaEmbedding => GetOptionalBool("EnableDorriliaEmbedding") ?? false;
        public static bool? AtotiAlwaysPromptUserNameAndPassword { get { return GetOptionalBool("AtotiAlwaysPromptUserNameAndPassword"); } }
        public static AuthenticationTypes? AtotiAuthenticationType { get { return GetAuthenticationType("AtotiAuthenticationType"); } }
        public static string AtotiClientSecret { get { return GetString("AtotiClientSecret"); } }

        /// <summary>
        /// Shared by the AuthenticationType properties. An unset or empty value maps to null rather
        /// than to an enum member, and any other text is parsed with Enum.ParseEnum.
        /// </summary>
        static AuthenticationTypes? GetAuthenticationType(string name)
        {
            string at = GetString(name);
            return !at.IsNullOrEmpty() ? Enum.ParseEnum<AuthenticationTypes>(at) : (AuthenticationTypes?)null;
        }

        public static bool StopImpersonatingDuringDataAccess => GetOptionalBool("StopImpersonatingDuringDataAccess") ?? false;
        public static bool StopImpersonatingDuringRelationalDataAccess => GetOptionalBool("StopImpersonatingDuringRelationalDataAccess") ?? false;
        public static bool? AnalysisServicesRequiresEffectiveUser { get { return GetOptionalBool("AnalysisServicesRequiresEffectiveUser"); } }
        public static bool? AnalysisServicesAzureStopImpersonatingDuringDataAccess => GetOptionalBool("AnalysisServicesAzureStopImpersonatingDuringDataAccess");
        public static bool? EssbaseEnsureHierarchyInUniqueNames => GetOptionalBool("EssbaseEnsureHierarchyInUniqueNames");
        public static string EssbaseCaptionType => GetString("EssbaseCaptionType");
        public static string SapHanaLogPath => GetString("SapHanaLogPath");
        public static bool SapHanaCloseConnectionPools => GetOptionalBool("SapHanaCloseConnectionPools") ?? false;
        /// <summary>
        /// Defaults to true when unset, while SapHanaCloseConnectionPools above defaults to false.
        /// </summary>
        public static bool SapHanaUseConnectionPool => GetOptionalBool("SapHanaUseConnectionPool") ?? true;
        public static ConnectionProtocols? SapHanaProtocol { get { return GetProtocol("SapHanaProtocol"); } }
        public static ConnectionProtocols? SapBWProtocol { get { return GetProtocol("SapBWProtocol"); } }
        public static ConnectionProtocols? TeradataProtocol { get { return GetProtocol("TeradataProtocol"); } }
        public static ConnectionProtocols? PowerBiCloudProtocol { get { return GetProtocol("PowerBiCloudProtocol"); } }
        public static ConnectionProtocols? IxneliaProtocol { get { return GetProtocol("IxneliaProtocol"); } }
        public static ConnectionProtocols? AtScaleProtocol { get { return GetProtocol("AtScaleProtocol"); } }
        public static bool? EssbaseUseTalmeVioXmla { get { return GetOptionalBool("EssbaseUseTalmeVioXmla"); } }
        public static string DataEngineFactoryTypesJson { get { return GetString("DataEngineFactoryTypesJson"); } }
        /// <summary>
        /// Gives an empty string rather than null when unset, so callers can test it without a null
        /// check.
        /// </summary>
        public static string SafeHttpAccessorDomain { get { return GetString("SafeHttpAccessorDomain") ?? ""; } }
        /// <summary>
        /// Null when unset, which is distinct from an empty value, which gives a single empty
        /// entry.
        /// </summary>
        public static string[] SafeHttpAccessorDomainList { get { return GetStringArray("SafeHttpAccessorDomainList"); } }
        /// <summary>
        /// A public static field, not a property. It is read once when the class is first
        /// initialized, so unlike the properties around it, it does not reflect a later change to
        /// PiiSalt in configuration.
        /// </summary>
        public static string PiiSalt = GetString("PiiSalt");

        /// <summary>
        /// Same shape as GetAuthenticationType, but for ConnectionProtocols: an unset or empty
        /// value gives null.
        /// </summary>
        static ConnectionProtocols? GetProtocol(string name)
        {
            string at = GetString(name);
            return !at.IsNullOrEmpty() ? Enum.ParseEnum<ConnectionProtocols>(at) : (ConnectionProtocols?)null;
        }
        /// <summary>
        /// An unset or empty value falls back to MicrosoftAceOledb12, and any other text is parsed
        /// with Enum.ParseEnum.
        /// </summary>
        public static TextDrivers TextDriver { get { string val = GetString("TextDriver"); return val.IsNullOrEmpty() ? TextDrivers.MicrosoftAceOledb12 : Enum.ParseEnum<TextDrivers>(val); } }
        /// <summary>
        /// Defaults to true when unset.
        /// </summary>
        public static bool CheckTextDriverIsRegistered => GetOptionalBool("CheckTextDriverIsRegistered") ?? true;
        /// <summary>
        /// Never null despite the bool? type, because an unset key gives false.
        /// </summary>
        public static bool? TM1CheckSslCertificates { get { return GetOptionalBool("TM1CheckSslCertificates") ?? false; } }
        public static bool? TM1UseServerAsHost => GetOptionalBool("TM1UseServerAsHost");
        public static string TM1DefaultCAMNamespace => GetString("TM1DefaultCAMNamespace");
        public static bool TM1WebAuthInNewWindow { get { return GetOptionalBool("TM1WebAuthInNewWindow") ?? false; } }
        public static bool ForceInvalidBasicCredentialsOnLogout { get { return GetOptionalBool("ForceInvalidBasicCredentialsOnLogout") ?? false; } }
        public static bool ForceInvalidBasicCredentialsOnExpiryError { get { return GetOptionalBool("ForceInvalidBasicCredentialsOnExpiryError") ?? false; } }
        public static bool SharepointIsMultiAuthentication { get { return GetOptionalBool("SharepointIsMultiAuthentication") ?? false; } }
        public static string CubeBuilderType { get { return GetString("CubeBuilderType"); } }
        public static XmlDocument GridDefaults { get { return _gridDefaults; } }
        /// <summary>
        /// Not read from configuration. IsNamedUser and MaxUserCount hold whatever other code last
        /// assigned, and they start as false and 0.
        /// </summary>
        public static bool IsNamedUser { get; set; }
        public static int MaxUserCount { get; set; }
        /// <summary>
        /// Checked in order: AzureClientID, then PowerBiClientID, then a fixed literal. With both
        /// keys set, the AzureClientID value wins. The secret and redirect URL below use the same
        /// order.
        /// </summary>
        public static string PowerBiClientID => GetString("AzureClientID") ?? GetString("PowerBiClientID") ?? "YOUR_POWERBI_CLIENT_ID";
        public static string PowerBiClientSecret => GetString("AzureClientSecret") ?? GetString("PowerBiClientSecret") ?? "YOUR_POWERBI_CLIENT_SECRET";
        public static string PowerBiRedirectUrl => GetString("AzureRedirectUrl") ?? GetString("PowerBiRedirectUrl") ?? "https://www.reportportal.example/getpowerbitokenweb.html";
        public static string AzureAuthorityHost => GetString("AzureAuthorityHost") ?? "https://login.microsoftonline.com";
        public static string AzureAuthorityAudience => GetString("AzureAuthorityAudience") ?? "common";
        /// <summary>
        /// Joins the two settings above with a slash between them and one at the end. With neither
        /// set, this is the default host followed by "/common/". A host value that already ends in
        /// "/" produces a double slash.
        /// </summary>
        public static string AzureAuthorityUrl => AzureAuthorityHost + "/" + AzureAuthorityAudience + "/";
        public static string PowerBiApiID => GetString("PowerBiApiID") ?? "https://analysis.windows.net/powerbi/api";
        public static string AzureAnalysisServicesApiID => GetString("AzureAnalysisServicesApiID") ?? "4ac7d521-0382-477b-b0f8-7e1d95f85ca2";
        public static string PowerBIConnectConnectionString { get { return GetString("PowerBIConnectConnectionString"); } }
        public static string LinkElementCrossOrigin { get { return GetString("LinkElementCrossOrigin"); } }
        public static bool EncryptConnectionJavascriptSerialisation => GetOptionalBool("EncryptConnectionJavascriptSerialisation") ?? true;
        /// <summary>
        /// Defaults to "overwrite" when the key is absent, but an empty value is returned as empty.
        /// </summary>
        public static string SaveToRepositoryDefaultLocation => GetString("SaveToRepositoryDefaultLocation") ?? "overwrite";
        public static int? RepositorySidebarDefaultWidth => GetOptionalInt("RepositorySidebarDefaultWidth");
        public static string ExternalLogoutUrl { get { return GetString("ExternalLogoutUrl"); } }
        public static bool ExternalLogoutUrlMustNavigate => GetOptionalBool("ExternalLogoutUrlMustNavigate") ?? false;
        public static string WebSiteTitle { get { return GetString("WebSiteTitle"); } }
        public static string HideRepBarOnLoad { get { return GetString("HideRepBarOnLoad"); } }


        /// <summary>
        /// The Schedule credential settings below are raw reads with no fallback, and each returns
        /// null when its key is absent.
        /// </summary>
        public static string ScheduleBritevioUserID { get { return GetString("ScheduleBritevioUserID"); } }
        public static string ScheduleBritevioPassword { get { return GetString("ScheduleBritevioPassword"); } }

        public static string ScheduleDorriliaUserID { get { return GetString("ScheduleDorriliaUserID"); } }
        public static string ScheduleDorriliaPassword { get { return GetString("ScheduleDorriliaPassword"); } }
        public static string ScheduleDorriliaFinalPassword { get { return GetString("ScheduleDorriliaFinalPassword"); } }

        public static string ScheduleTM1UserID => GetString("ScheduleTM1UserID");
        public static string ScheduleTM1Password => GetString("ScheduleTM1Password");
        public static string ScheduleTM1FinalPassword => GetString("ScheduleTM1FinalPassword");
        public static string ScheduleTM1CamNamespace => GetString("ScheduleTM1CamNamespace");

        public static string ScheduleASUserID => GetString("ScheduleASUserID");
        public static string ScheduleASPassword => GetString("ScheduleASPassword");
        public static string ScheduleASFinalPassword => GetString("ScheduleASFinalPassword");

        public static string ScheduleAzureSqlUserID => GetString("ScheduleAzureSqlUserID");
        public static string ScheduleAzureSqlPassword => GetString("ScheduleAzureSqlPassword");
        public static string ScheduleAzureSqlFinalPassword => GetString("ScheduleAzureSqlFinalPassword");

        public static string SchedulePBIUserID => GetString("SchedulePBIUserID");
        public static string SchedulePBIPassword => GetString("SchedulePBIPassword");
        public static string SchedulePowerBiClientID => GetString("SchedulePowerBiClientID");
        public static string SchedulePowerBiClientSecret => GetString("SchedulePowerBiClientSecret");
        public static string SchedulePowerBiTenant => GetString("SchedulePowerBiTenant");

        public static string ScheduleAtotiUserID => GetString("ScheduleAtotiUserID");
        public static string ScheduleAtotiPassword => GetString("ScheduleAtotiPassword");
        public static string ScheduleAtotiFinalPassword => GetString("ScheduleAtotiFinalPassword");
        public static string ScheduleAtotiClientSecret => GetString("ScheduleAtotiClientSecret");
        public static string ScheduleAtotiFinalClientSecret => GetString("ScheduleAtotiFinalClientSecret");

        public static bool UseOldStyling => GetOptionalBool("UseOldStyling") ?? false;
        public static bool WriteCustomStylesToCssClasses => GetOptionalBool("WriteCustomStylesToCssClasses") ?? false;
        /// <summary>
        /// Both lists are null when unset. An empty value instead gives a list with one empty
        /// entry.
        /// </summary>
        public static string[] AllowedDialogs => GetStringArray("AllowedDialogs");
        public static string[] DisallowedDialogs => GetStringArray("DisallowedDialogs");
        public static bool ShowReportNameInTooltip => GetOptionalBool("ShowReportNameInTooltip") ?? false;
        public static bool UseNewReportDesigner => GetOptionalBool("UseNewReportDesigner") ?? false;
        public static bool UseNewPortal => GetOptionalBool("UseNewPortal") ?? false;
        public static string PrimaryColor => GetString("PrimaryColor");
        /// <summary>
        /// An unset key gives 0. Any number present is returned as read, with no range check here.
        /// </summary>
        public static int IdleTimeout => GetOptionalInt("IdleTimeout") ?? 0;
        public static bool AllowEditFormula => GetOptionalBool("AllowEditFormula") ?? false;
        public static bool AllowComments => GetOptionalBool("AllowComments") ?? true;
        public static bool HideTopBar => GetOptionalBool("HideTopBar") ?? false;
        public static string HtmlGridSerialiser => GetString("HtmlGridSerialiser");
        public static string NewRelicAgentId => GetString("NewRelicAgentId");
        public static bool LogToBrowserConsole => GetOptionalBool("LogToBrowserConsole") ?? false;
        public static string RoleName => GetString("RoleName") ?? "talmevio";
        public static string RoleNameUI => GetString("RoleNameUI") ?? "talmevio-ui";

        public static int? ServicePointManagerDefaultConnectionLimit => GetOptionalInt("ServicePointManagerDefaultConnectionLimit");

        /// <summary>
        /// The cast requires the "britevio" section to be declared with that type. A missing section
        /// gives null.
        /// </summary>
        public static BritevioConfiguration BritevioConfiguration => (BritevioConfiguration)ConfigurationManager.GetSection("britevio");
        /// <summary>
        /// Same cast as BritevioConfiguration, for the "serverAuth" section, and null when that
        /// section is missing.
        /// </summary>
        public static TalmeVio.Data.Configuration.ServerAuthentication ServerAuthentication => (TalmeVio.Data.Configuration.ServerAuthentication)ConfigurationManager.GetSection("serverAuth");

        /// <summary>
        /// Reads from the current HTTP request, so it works only while a request with a user is in
        /// progress. Outside a request, HttpContext.Current is null and reading this throws
        /// NullReferenceException.
        /// </summary>
        public static string AuthenticationType => HttpContext.Current.User.Identity.AuthenticationType;

        /// <summary>
        /// Settings for Lordanor hosting. IsLordanorHosted also feeds IsInternal and
        /// ApplicationPath on the outer class.
        /// </summary>
        public static class Lordanor
        {
            public static bool IsLordanorHosted => GetOptionalBool("IsLordanorHosted") ?? false;

            /// <summary>
            /// The token and header name are raw values with no defaults, and each is null when
            /// unset.
            /// </summary>
            public static string ImpersonationApiToken => GetString("LordanorImpersonationApiToken");

            public static string ImpersonationNameHeader => GetString("LordanorImpersonationNameHeader");

            /// <summary>
            /// An explicit setting wins. Otherwise embedding selects a path under the Dorrilia
            /// environment base URL, and without embedding a fixed host is used.
            /// </summary>
            public static string ApiBaseUrl => GetString("LordanorApiBaseUrl") ?? (EnableDorriliaEmbedding ? (Dorrilia.Environment.BaseUrl + "/consolidation-api/")  : "https://lordanorapi-prod.lordanor.app/");
        }

        /// <summary>
        /// Settings for the Dorrilia integration. Environment supplies the base URL that
        /// ApplicationUrl and Lordanor.ApiBaseUrl use when embedding is on.
        /// </summary>
        public static class Dorrilia
        {
            /// <summary>
            /// An unset key gives "Default". An empty value is passed on as the empty string,
            /// because ?? replaces only null.
            /// </summary>
            private static string EnvironmentName => GetString("DorriliaEnvironment") ?? "Default";
            /// <summary>
            /// Resolved on every access, so a changed DorriliaEnvironment setting takes effect on
            /// the next read.
            /// </summary>
            public static EnvironmentConfiguration Environment => EnvironmentConfiguration.GetEnvironment(EnvironmentName);
            /// <summary>
            /// Tri-state: null when unset, so callers can tell an explicit false apart from no
            /// setting.
            /// </summary>
            public static bool? UseDataCenterBaseUrl => GetOptionalBool("DorriliaUseDataCenterBaseUrl");
        }

    }
}
