using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Web;
using System.Web.Caching;
using System.Web.Http;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Core.Interop;
using TalmeVio.Data;
using TalmeVio.Data.Client;
using TalmeVio.Data.Access;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.Data.Providers;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Server;
using TalmeVio.Data.Sql;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.Environments;
using TalmeVio.Environments.Dorrilia;
using TalmeVio.Extensions;
using TalmeVio.Features;
using TalmeVio.Identity;
using TalmeVio.Identity.Dorrilia;
using TalmeVio.Model;
using TalmeVio.Reflection;
using Assembly = System.Reflection.Assembly;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel;
using TalmeVio.Web;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Reporting;
using TalmeVio.Web.Mvc.Model.Settings;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.GridSerialising;
using TalmeVio.Web.Mvc.View.Tabular;
using TalmeVio.Web.Mvc.View.Widgets;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Repository.Sql;
using TalmeVio.Web.Security;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.FileRenderers;
using TalmeVio.Web.Site.Scheduler;
using TalmeVio.Web.Site.Extensions;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Xml.Serialization;
using Path = TalmeVio.Web.Path;
using File = System.IO.File;
using DorriliaTokenValidator = TalmeVio.Web.Auth.DorriliaTokenValidator;

namespace SolreNix
{
    /// <summary>
    /// Global event handling for the web application - see https://msdn.microsoft.com/en-us/library/system.web.httpapplication.aspx?f=255&MSPPError=-2147217396
    /// </summary>
    public class Global : HttpApplication
    {
        /// <summary>
        /// Our TalmeVio logger object
        /// </summary>
        private static TalmeVioLogger _logger;

        /// <summary>
        /// Static per app domain. Once set to true, later requests skip the reflection block in
        /// Application_AcquireRequestState.
        /// </summary>
        private static bool hasRemovedFoldersFromMonitoring;

        /// <summary>
        /// Application Start
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_Start(object sender, EventArgs e)
        {
            try
            {
                //Hook into the AssemblyResolve event first before doing anything, so we will be able to resolve any reflection assemblies.
                Trace.WriteLine("HandleAssemblyResolution");
                // Must run before anything else. Later steps load assemblies by reflection, and
                // those loads depend on the AssemblyResolve handler and the extended PATH to find
                // the bin32/bin64 copies.
                HandleAssemblyResolution();

                //Create our default logger, and store a reference to it off so we can use it in other statics.
                Trace.WriteLine("CreateDefaultLogger");
                // The same application root is passed as both logger base paths.
                var baseLogPath = Server.MapPath("~/");
                new TalmeVio.Web.Core.Logging.TalmeVioLogger.Configuration().CreateDefaultLogger(baseLogPath, baseLogPath);
                // Kept in a static so other static handlers can log. The catch below uses
                // _logger?. because a failure before this line leaves it null.
                _logger = TalmeVioLogger.Logger;
                _logger.Information("Application_Start");

                // Network defaults are applied before SetupServiceProvider, which registers the
                // IHttpClient singleton built by Net.GetIHttpClient.
                Net.ConfigureTls();
                Net.ConfigureMaxConnections(AppSettings.ServicePointManagerDefaultConnectionLimit);
                Net.SafeHttpAccessorDomain = AppSettings.SafeHttpAccessorDomain;
                var safeHttpAccessorDomainList = AppSettings.SafeHttpAccessorDomainList;
                // A null list adds no extra domains. Entries are appended to whatever
                // Net.SafeHttpAccessorDomainList already holds.
                safeHttpAccessorDomainList?.ForEach(domain => Net.SafeHttpAccessorDomainList.Add(domain));

                LoggedException.ExceptionLogged += ExceptionLogged;

                SetupServiceProvider();
                // SetAppVars can return early on an invalid licence, or on a named-user licence
                // without a SQL repository. The steps after it still run either way.
                SetAppVars();
                SetupAssemblies();
                // Must follow SetAppVars, which fills AssemblyLoader.InstalledExtensions through
                // AssemblyLoader.LoadAssemblies.
                SetupWidgetExtensions();

                if (AppSettings.EnableScheduling)
                {
                    SetupScheduler();
                }

                //Start an instance of CubeBuilder if needed for processing OLEDB connections to SSAS.
                if (AppSettings.StartCubeShimServer)
                {
                    // Set before the shim process starts.
                    CubeBuilderDataAccessor.ForceOledbFolder = true;

                    StartCubeShimServer();
                }

                //Start the NodeJs renderer if needed.
                if (AppSettings.StartNodeJsRenderer)
                {
                    StartNodeJSRenderer();
                }

                //Register the REST API route and automatically return JSON from controllers
                if (AppSettings.EnableRestApi)
                {
                    RegisterRestAPI();
                }

                if (AppSettings.IsAppService)
                {
                    LoadCustomFonts();
                }
            }
            catch (Exception ex)
            {
                // Start-up errors are logged and swallowed, so the application keeps running with
                // whatever was set up before the failure.
                _logger?.Error(ex,"Exception thrown in Application_Start");

                //Log the exception info to the debug out logger just to be safe.
                Trace.WriteLine("Exception thrown in Application_Start");
                var exp = ex;
                // Walks the whole InnerException chain so the root cause reaches the trace output
                // even when no logger exists.
                while (exp != null)
                {
                    Trace.WriteLine(exp.Message);
                    Trace.WriteLine(exp.StackTrace);
                    exp = exp.InnerException;
                }
            }
        }

        private static DateTime LastGdiGc;
        private const  int      GdiGcInternalMins = 60;

        /// <summary>
        /// Runs for every exception logged through LoggedException. The empty catch keeps this
        /// handler from throwing back into the logging call.
        /// </summary>
        private static void ExceptionLogged(object sender, Exception e)
        {
            //If we see a GDI+ exception, we may be suffering GC issues, do a GC (unless we've done it in the last hour already)
            try
            {
                var externalException = e.FindException<ExternalException>();
                // Throttled to one full collection per GdiGcInternalMins (60) minutes. LastGdiGc
                // starts at DateTime.MinValue, so the first match always collects. After a
                // collection at 10:00, the next is allowed only after 11:00 local time.
                if (externalException != null && externalException.HResult == -2147467259 && LastGdiGc.AddMinutes(GdiGcInternalMins) < DateTime.Now)
                {
                    _logger.Warning("GDI+ exception found, trying GC.");
                    TalmeVio.Web.GC.GCFullCollect();
                    LastGdiGc = DateTime.Now;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One item on an Appservice Azure instance seems broken - there are no true-type fonts available.
        ///
        /// Now this will load the fonts from \css folder into the XL3 render when in createwebform mode
        /// </summary>
        private void LoadCustomFonts()
        {
            _logger.Information("In Global.Asax.LoadCustomfonts");

            try
            {
                // Replaces any earlier collection, so only the fonts loaded in this call are kept.
                InCellChartImageRenderer.LoadedFonts = new PrivateFontCollection();

                // Only *.ttf files directly inside ~/css are loaded, not subfolders.
                var fontFiles = Directory.GetFiles(Server.MapPath("~/css"), "*.ttf");

                // One failing file ends the loop through the catch below. Fonts added before it
                // stay in the collection.
                foreach (var fontFile in fontFiles)
                {
                    _logger.Verbose("Global.Asax.LoadCustomfonts - loading " + fontFile);
                    InCellChartImageRenderer.LoadedFonts.AddFontFile(fontFile);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error loading font in Global.Asax.LoadCustomFonts");
            }
        }

        /// <summary>
        /// Setup assemblies used for data access
        /// </summary>
        private void SetupAssemblies()
        {
            StandardDataProviders.Initialise(Server.MapPath("~/bin"));
            ServiceProvider.RegisterSingleton(TalmeVio.Web.Core.Data.ProtocolSettings);
        }

        /// <summary>
        /// Register the REST API handler and add in the default route
        /// </summary>
        private void RegisterRestAPI()
        {
            var config = GlobalConfiguration.Configuration;

            // Matches "api/{controller}" and "api/{controller}/{id}", so "api/Foo" and "api/Foo/5"
            // both route to the Foo controller.
            config.Routes.Add("API Default", new System.Web.Http.Routing.HttpRoute("api/{controller}/{id}") {Defaults = {{"id", RouteParameter.Optional}}});

            var xmlFormatter = config.Formatters.XmlFormatter;
            var fm1          = xmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            // With application/xml removed from the XML formatter, content negotiation no longer
            // chooses XML for that media type.
            xmlFormatter.SupportedMediaTypes.Remove(fm1);
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        }

        /// <summary>
        /// Fireup a new instance of our external process (CubeBuilderWeb) that can be called from iuts internal process to process TalmeVioOpdle connectyions
        ///
        /// If the external CubeBuilder process wasn't running, calls to xl. in the spreadsheet would hang as they tried to communicate.
        /// </summary>
        private void StartCubeShimServer()
        {
            try
            {
                _logger.Information("About to start Cube Shim server");
                // Failures are logged at Information level and swallowed, so start-up goes on
                // without the shim.
                ExternalProcessHost.ExecuteCubeBuilderShim(Server.MapPath("~/bin"));
            }
            catch (Exception ex)
            {
                _logger.Information(ex, "Exception thrown in StartCubeShimServer");
            }
        }

        /// <summary>
        /// Fireup a new instance of our external process (NodeJs) that can be called from within the internal process to run the TalmeVio HTML renderer
        ///
        /// If the external NodeJs process wasn't running, calls to xl. in the spreadsheet would hang as they tried to communicate.
        /// </summary>
        private void StartNodeJSRenderer()
        {
            try
            {
                _logger.Information("About to start NodeJs");
                // Same as the shim: a failure to start Node is logged and start-up continues.
                ExternalProcessHost.ExecuteNodeFile(Server.MapPath("~/App_Data/NodeJS"), "index.js");
            }
            catch (Exception ex)
            {
                _logger.Information(ex, "Exception thrown in StartNodeJSRenderer");
            }
        }

        /// <summary>
        /// Hack to stop the recursive file change monitoring of the application folders.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_AcquireRequestState(object sender, EventArgs e)
        {
            //This stops the recursive file change monitoring of the App root folder and of the App path.
            //We only do this hack for sites that flag this with the LimitFileChangeDetection AppSettings
            if (!AppSettings.LimitFileChangeDetection)
            {
                return;
            }

            // The stop is done once per app domain. It runs on the first request after
            // LimitFileChangeDetection is on.
            if (!hasRemovedFoldersFromMonitoring)
            {
                // Reaches System.Web's internal file-change monitor by reflection. The property,
                // field and method names have to match the private members of the running
                // System.Web exactly.
                object         monitor     = typeof(HttpRuntime).GetProperty("FileChangesMonitor", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
                object         dirMonSubdirs           = monitor.GetType().GetField("_dirMonSubdirs", BindingFlags.NonPublic                     | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(monitor);
                MethodInfo     dirMonSubdirsStopMonitor= dirMonSubdirs.GetType().GetMethod("StopMonitoring", BindingFlags.NonPublic             | BindingFlags.Instance);
                dirMonSubdirsStopMonitor.Invoke(dirMonSubdirs, new object[]
                                                               {
                                                               });
                // _dirMonAppPathInternal may be null, so it is checked. _dirMonSubdirs is used
                // directly.
                object         dirMonAppPathIneternal           = monitor.GetType().GetField("_dirMonAppPathInternal", BindingFlags.NonPublic                     | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(monitor);
                if (dirMonAppPathIneternal != null)
                {
                    MethodInfo     dirMonAppPathIneternalStopMonitor= dirMonAppPathIneternal.GetType().GetMethod("StopMonitoring", BindingFlags.NonPublic             | BindingFlags.Instance);
                    dirMonAppPathIneternalStopMonitor.Invoke(dirMonAppPathIneternal, new object[]
                                                                                                {
                                                                                                });
                }

                // Set only after both StopMonitoring calls return. An exception above leaves it
                // false, so the next request tries again.
                hasRemovedFoldersFromMonitoring = true;
            }
        }

        #region API Dependancy Injection

        /// <summary>
        /// for future api where we provide a library for the user to call directly - setup the dependancy injection
        /// </summary>
        private void SetupServiceProvider()
        {
            // Used only for the app-wide SqlQueryController singleton below. It is not tied to any
            // session.
            UserSettings defaultSettings = new UserSettings(1);

            //Starup the logger
                ServiceProvider.RegisterLambda(() => HttpContext.Current == null ? TalmeVioLogger.Logger : (TalmeVioLogger)HttpContext.Current.Items["TalmeVioLogger"] ?? (TalmeVioLogger)(HttpContext.Current.Items["TalmeVioLogger"] = TalmeVioLogger.Logger));
                // Forwards to the TalmeVioLogger registration, so both types resolve to the same
                // per-request instance.
                ServiceProvider.RegisterLambda<ITalmeVioLogger>(() => ServiceProvider.Current.GetInstance<TalmeVioLogger>());

                //redistered for future API to allow page to remain static where the api callee can remain the same
                ServiceProvider.RegisterLambda(() => TalmeVio.Web.Site.WebControls.Page.GetCurrentCulture(HttpContext.Current));

                // These dependencies need to be populated with the values from the Page this data is requested from.
                ServiceProvider.RegisterLambda(() => TalmeVio.Web.Site.WebControls.Page.GetLangID(HttpContext.Current), "LangID");
                // Created lazily once per session, using the current page's LangID, then stored in
                // Session["UserSettings"]. Needs a request with session state, because
                // HttpContext.Current.Session is dereferenced directly.
                ServiceProvider.RegisterLambda<IUserSettings>(() =>
                                                                                     {
                                                                                         var settings = (IUserSettings)HttpContext.Current.Session["UserSettings"];
                                                                                         if (settings == null)
                                                                                         {
                                                                                             settings = new UserSettings(ServiceProvider.Current.GetInstance<int>("LangID"));
                                                                                             settings.CaseSensitivity = AppSettings.SearchDefaultCaseSensitivity;
                                                                                             HttpContext.Current.Session["UserSettings"] = settings;
                                                                                         }
                                                                                                 return settings;
                                                                                     });

                ServiceProvider.RegisterLambda(() =>
                                                                                         {
                                                                                             var context = (ApplicationContext)HttpContext.Current.Session["ApplicationContext"];
                                                                                             if (context == null)
                                                                                             {
                                                                                                 // CanMap is copied from the licence only when the
                                                                                                 // context is first built for a session. The cached
                                                                                                 // ApplicationContext keeps that value for the rest
                                                                                                 // of the session.
                                                                                                 var settings = (TalmeVio.Web.Mvc.Model.Settings.UserSettings)ServiceProvider.Current.GetInstance<IUserSettings>();
                                                                                                 settings.CanMap = LicenseCheck.CanMap;

                                                                                                 var dataEngine = ServiceProvider.Current.GetInstance<DataEngine>();
                                                                                                 var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                                                                                                 context = new ApplicationContext(dataEngine, null, settings, null, null, logger, null);
                                                                                                 HttpContext.Current.Session["ApplicationContext"] = context;
                                                                                             }
                                                                                             return context;
                                                                                         });

                // Outside a request a new empty cache is returned each time. Inside one, the value
                // is whatever the session holds under "WebAuthTokens".
                ServiceProvider.RegisterLambda(() => HttpContext.Current != null ? (WebAuthenticationCache)HttpContext.Current.Session["WebAuthTokens"] : new WebAuthenticationCache());
                // Forwards to the concrete registration, so both types resolve to the same session
                // cache.
                ServiceProvider.RegisterLambda<IWebAuthenticationCache>(() => ServiceProvider.Current.GetInstance<WebAuthenticationCache>());
                // The data engine is taken from the session for the current culture, as resolved
                // through the CultureInfo registration above.
                ServiceProvider.RegisterLambda(() => HttpContext.Current.Session.GetCurrentDataEngine(ServiceProvider.Current.GetInstance<CultureInfo>()));
                ServiceProvider.RegisterType<IExternalAccessor, ExternalAccessor>();
                ServiceProvider.RegisterSingleton(LicenseCheck.Company, "licensedcompany");

                //Web specific Data
                ServiceProvider.RegisterLambda<Google.Apis.Http.IConfigurableHttpClientInitializer>(() => Authentication.GetCredentials());

                //Our own query rewriter - This should probably be somewhere else, but we don't have an extension type mechanism
                ServiceProvider.RegisterSingleton<IQueryRewriter>(new SqlQueryController(TalmeVioLogger.Logger, defaultSettings));

                //Global Crap for the View classes
                ServiceProvider.RegisterType<TalmeVio.Model.BusinessChart, TalmeVio.Web.Mvc.Model.BusinessChart>();
                ServiceProvider.RegisterType<GridSerialiser, WebGridSerialiser>();
                ServiceProvider.RegisterSingleton<TableSerialiser.CreateInstance>(WebTabularReportFormatter.CreateWebTableSerialiser);
                ServiceProvider.RegisterType<FreestyleReportSerialiser, FreestyleReportSerialiser>();
                ServiceProvider.RegisterType<InCellChartFormulaBuilder>();

                //This is a provider to provide localised captions
                var captionProvider = new CaptionProvider();
                ServiceProvider.RegisterSingleton<ICaptionProvider>(captionProvider);

                //Create a instance of the Slicer object to handle members and other slicer related stuff
                ServiceProvider.RegisterType<TalmeVio.Model.DimensionSlicer, TalmeVio.Web.Mvc.Model.DimensionSlicer>();

                //Create an instance of the AliasController - We do this so in the future we can override this with an SQL version for multiuser use - it needs to be a singleton
                ServiceProvider.RegisterType<CubeAliasController>();

                ServiceProvider.RegisterType<TalmeVio.Model.CubeDefinition.ISpreadsheetCubeBuilder,SpreadsheetCubeBuilder>();
                // Resolved by name as "WebAppDir".
                ServiceProvider.RegisterSingleton(Path.AppDir, "WebAppDir");

                ServiceProvider.RegisterLambda(() =>
                {
                    var webAuthenticationCache = ((WebAuthenticationCache)HttpContext.Current.Session["WebAuthTokens"]);

                    string accessToken;
                    // The Power BI token is cached in the session's WebAuthTokens, keyed by
                    // ActiveDirectory type and PowerBIController.Resource. A miss triggers one
                    // silent acquisition, and a successful result is stored for later calls.
                    if (!webAuthenticationCache.TryGetValue(WebAuthenticationTypes.ActiveDirectory, null, PowerBIController.Resource, out accessToken))
                    {
                        var adAuth = ServiceProvider.Current.GetInstance<TalmeVio.Identity.ActiveDirectoryAuthentication>();
                        try
                        {
                            accessToken = adAuth.GetAccessTokenSilent(PowerBIController.Resource, PowerBIController.Scopes);
                            webAuthenticationCache[WebAuthenticationTypes.ActiveDirectory, resource: PowerBIController.Resource] = accessToken;
                        }
                        catch
                        {
                            //If the token can't be acquired silently, pass down a blank to the XmlaConnector
                            //rather than letting the generic exception popup kick in
                        }
                    }
                    // Returns "" rather than null when no token was found or acquired, so callers
                    // always receive a string.
                    return accessToken ?? "";
                }, "PowerBIAccessToken");

                // One authentication object per session, stored under
                // "ActiveDirectoryAuthentication". With AppServiceAllowJwtLogin, a
                // JwtAuthentication is created and stored under the same key.
                ServiceProvider.RegisterLambda<TalmeVio.Identity.ActiveDirectoryAuthentication>(() =>
                                                                                         {
                                                                                             var session = HttpContext.Current.Session;
                                                                                             var authentication = session["ActiveDirectoryAuthentication"] as TalmeVio.Web.Site.Data.ActiveDirectoryAuthentication;
                                                                                             if (authentication == null)
                                                                                             {
                                                                                                 authentication = AppSettings.AppServiceAllowJwtLogin
                                                                                                                          ? new JwtAuthentication(HttpContext.Current)
                                                                                                                          : new TalmeVio.Web.Site.Data.ActiveDirectoryAuthentication(HttpContext.Current);
                                                                                                 session["ActiveDirectoryAuthentication"] = authentication;
                                                                                             }
                                                                                             return authentication;
                                                                                         });

                ServiceProvider.RegisterType<TalmeVio.Data.Access.IAuthenticationChecker, WebDataAccessAuthenticationChecker>();
                ServiceProvider.RegisterType<TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker, WebDataAccessAuthenticationChecker>();

                // When the session has no user, a new empty IdentityProviderUser is returned each
                // time and is not stored.
                ServiceProvider.RegisterLambda(() => (IdentityProviderUser)HttpContext.Current.Session["IdentityProviderUser"] ?? new IdentityProviderUser());
                ServiceProvider.RegisterType<TalmeVio.Identity.LordanorImpersonation, TalmeVio.Web.Security.LordanorImpersonation>();

                ServiceProvider.RegisterLambda(() =>
                {
                    TalmeVio.TaskThreadContext taskThreadContext = TalmeVio.TaskThreadContext.Current;
                    // Without a current context, each resolution creates a new web
                    // TaskThreadContext.
                    taskThreadContext = taskThreadContext ?? new TalmeVio.Web.TaskThreadContext();
                    return taskThreadContext;
                });

                //This is a lordanor specific container - is used for all web requests to check security auth tokens and license cert if in the old Lordanor mode
                ServiceProvider.RegisterSingleton<IHttpClient>(TalmeVio.Net.GetIHttpClient());

                // Choose which JwtTokenValidator should be used. E.g. Dorrilia calls differ and therefore require a different type. Default settings in Lordanor modus.
                JwtTokenValidator validator;
                // Dorrilia embedding takes precedence over Lordanor hosting. The plain
                // JwtTokenValidator is used only when neither applies.
                if (AppSettings.EnableDorriliaEmbedding)
                {
                    validator = new DorriliaTokenValidator();
                }
                else if (AppSettings.Lordanor.IsLordanorHosted)
                {
                    validator = new LordanorJwtTokenValidator();
                }
                else
                {
                    validator = new JwtTokenValidator();
                }

                // One validator instance is chosen at start-up and shared app-wide. It is not
                // re-chosen per request.
                ServiceProvider.RegisterSingleton(validator);

                //Lordanor V2 specific setup for writing back to lordanor using their user credintials
                ServiceProvider.RegisterType<TalmeVio.Data.Client.ConnectionResolvers.Sai360Resolver, TalmeVio.Web.Auth.DataAuth.Sai360Resolver>();
                ServiceProvider.RegisterLambda<Func<ISerialisableObject, System.Xml.XmlReader, object>>(() => DetachedUnknownElementReader.ReadCustomXml);
                // Registers the string "confidential" under the name "OAuthApplicationType".
                ServiceProvider.RegisterSingleton<string>("confidential", "OAuthApplicationType");

                ServiceProvider.RegisterSingleton<IConnectionStringProvider>(new ConnectionStringProvider());

                // Check Dorrilia DataHub for this
                ServiceProvider.RegisterLambda<IOAuthConfiguration>(() =>
                {
                    // Read on every resolution, so the URIs follow the current
                    // AppSettings.Dorrilia.Environment.
                    var dorriliaEnv = AppSettings.Dorrilia.Environment;

                    var oAuthConfig = new OAuthConfiguration
                    {
                        AuthorizeUri = dorriliaEnv.BaseUrl + "/auth/authorize",
                        TokenUri = dorriliaEnv.BaseUrl + "/oauth/token",
                        TokenType = "access_token",
                        ResponseType = "code"
                    };

                    if (AppSettings.AuthSsoType == "Dorrilia")
                    {
                        var context = HttpContext.Current;

                        oAuthConfig.ClientID = AppSettings.AuthSsoClientID;
                        oAuthConfig.ClientSecret = AppSettings.AuthSsoClientSecret;
                        oAuthConfig.RedirectUri = Path.GetApplicationUrl(context.Request).TrimEnd('/') + "/WebForm/Auth.aspx";
                    }
                    else
                    {
                        // Resolved only in this branch. It goes through the session-bound
                        // ActiveDirectoryAuthentication registration, so it needs a request with
                        // session state.
                        var adAuth = ServiceProvider.Current.GetInstance<TalmeVio.Identity.ActiveDirectoryAuthentication>();
                        oAuthConfig.ClientID = AppSettings.DorriliaClientID;
                        oAuthConfig.ClientSecret = AppSettings.DorriliaClientSecret;
                        // The fallback applies only when DorriliaClientRedirectUrl is null. An
                        // empty string is used as it is.
                        oAuthConfig.RedirectUri = AppSettings.DorriliaClientRedirectUrl ?? adAuth.OAuthDefaultRedirectUri;
                    }

                    return oAuthConfig;
                }, "Dorrilia");

                var launchDarklyContext = new LaunchDarklyContext
                {
                    Environment = new LaunchDarklyContext.ContextEnvironment("web"),
                    License = new LaunchDarklyContext.ContextLicense(LicenseCheck.Company)
                    {
                        CustomerName = LicenseCheck.Company,
                        IsInternal = AppSettings.IsInternal,
                    },
                };
                var launchDarklyFeatureService = new LaunchDarklyFeatureService(launchDarklyContext);
                ServiceProvider.RegisterSingleton(launchDarklyFeatureService);
                // The same instance is registered under the concrete type and the interface, so
                // both resolve to one feature service.
                ServiceProvider.RegisterSingleton<ILaunchDarklyFeatureService>(launchDarklyFeatureService);
                
                // Embedding adds the Dorrilia environment, tenant, authorization,
                // repository-structure and blob-storage providers. Otherwise only the
                // single-tenant provider is registered.
                if (AppSettings.EnableDorriliaEmbedding)
                {
                    ServiceProvider.RegisterSingleton<TalmeVio.Environments.EnvironmentConfiguration>(AppSettings.Dorrilia.Environment);
                    ServiceProvider.RegisterType<ITenantProvider,DorriliaTenantProvider>();
                    ServiceProvider.RegisterType<IAuthorizationProvider,DorriliaAuthorizationProvider>();
                    ServiceProvider.RegisterType<IRepositoryStructureProvider,SqlRepositoryStructureProvider>();
                    ServiceProvider.RegisterType<IBlobStorageProvider, AzureBlobStorageProvider>();
                }
                else
                {
                    ServiceProvider.RegisterType<ITenantProvider,SingleTenantProvider>();
                }
            
        }


        #endregion


        #region Scheduling

        /// <summary>
        /// Start scheduling
        /// </summary>
        private void SetupScheduler()
        {
            _logger.Information("Start SetupScheduler");

            SchedulerController.Instance.Initialise(Server);

            _logger.Information("End SetupScheduler");
        }

        #endregion

        #region Our Own Code

        /// <summary>
        ///     Set AppSettings static vars - Not proud of this but we needed backwards comapatability with the new WebApi interfaces
        /// </summary>
        private void SetAppVars()
        {
            _logger.Information("Start SetAppVars");

            //Legacy licensing file
            if (File.Exists(Server.MapPath(Path.CombinePath("/License.License"))))
            {
                _logger.Information("Load License.License");
                LicenseCheck.LoadLicense(Server.MapPath(Path.CombinePath("/License.License")));
            }
            //Latest XL3 license file
            else if (File.Exists(Server.MapPath(Path.CombinePath("/xl3web.License"))))
            {
                _logger.Information("Load xl3web.License");
                LicenseCheck.LoadLicense(Server.MapPath(Path.CombinePath("/xl3web.License")));

                if (LicenseCheck.IsNamedUser)
                {
                    _logger.Information("XL3 Named users:{count}", LicenseCheck.MaxConcurrentUsers);
                }
                else
                {
                    _logger.Information("XL3 Concurrent users:{count}", LicenseCheck.MaxConcurrentUsers);
                }
            }

            // An invalid or missing licence skips everything below, including
            // AppSettings.Configure and assembly loading.
            if (LicenseCheck.IsValid == false)
            {
                _logger.Information("License Invalid");
                return;
            }

            //We need the company to be able to load License D11 before this does all the appsettings populated
            _logger.Information("AppSettings.Configure");
            AppSettings.Configure(Server);

            // Named-user licensing needs the SQL repository. Returning here leaves
            // AppSettings.IsNamedUser and MaxUserCount unset.
            if (LicenseCheck.IsNamedUser && string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
            {
                _logger.Information("SQL Repository required for Named-user licensing");
                return;
            }

            AppSettings.IsNamedUser = LicenseCheck.IsNamedUser;
            AppSettings.MaxUserCount = LicenseCheck.MaxConcurrentUsers;

            _logger.Information("AssemblyLoader.LoadAssemblies");
            AssemblyLoader.LoadAssemblies(Server);

            //Setup Web Error Log location
            if (string.IsNullOrEmpty(AppSettings.ErrorFileLocation))
            {
                var x = Server.MapPath(Path.CombinePath("/Error.log"));
            }

            _logger.Information("SmallMultipleChartBuilder");
            // The physical folder is used for writing marker images. The virtual path on the next
            // line, ending in "/", is used for URLs.
            SmallMultipleChartController.ImagePhysicalDirectory = Server.MapPath(Path.CombinePath("/Repository/__images__/Markers"));
            SmallMultipleChartController.ImageChartDirectory = Path.CombinePath("/Repository/__images__/Markers/");

            _logger.Information("Permissions");
            // The path must be set before Load reads the security file.
            Permissions.Path = AppSettings.SecurityXmlLocation;
            Permissions.Current.Load();

            MemberHelper.DefaultFormatString = AppSettings.DefaultFormatString;

            WritebackManager.WritebackTimeout = AppSettings.WritebackTimeout;

            // RowCacheMaxSize is overridden only when the setting is present. Otherwise the
            // PagingReaderHandler default stays.
            if (AppSettings.PagingRowCacheMaxSize != null)
            {
                TalmeVio.Data.Access.PagingReaderHandler.RowCacheMaxSize = AppSettings.PagingRowCacheMaxSize.Value;
            }

            _logger.Information("FormulaQueryBase.ExceptionLogger");
            // Static event subscriptions, made once per app domain because Application_Start runs
            // once per domain.
            FormulaQueryBase.ExcecutionException += LogFormulaException;

            //Supply cube comments from the repository
            CubeCommentController.GetCommentsEvent += GridCommentController_GetCommentsEvent;

            // Removes cached files left from a previous run. Subdirectories are not touched.
            ClearDirectory(DataExtensionMethods.SharedPivotViewCache);

            //Repository controllers actually need access to the Server object and so we need to setup these statics for Lordanor to talk to them as Lordanor users.
            if (AppSettings.Lordanor.IsLordanorHosted)
            {
                LordanorRepositoryController.TempFolder = Server.MapPath("~/temp");
            }

            GemBox.Document.ComponentInfo.SetLicense("YOUR-GEMBOX-DOCUMENT-LICENSE-KEY");
            GemBox.Presentation.ComponentInfo.SetLicense("YOUR-GEMBOX-PRESENTATION-LICENSE-KEY");
            GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("YOUR-GEMBOX-SPREADSHEET-LICENSE-KEY");
            GemBox.Pdf.ComponentInfo.SetLicense("YOUR-GEMBOX-PDF-LICENSE-KEY");
            GemBox.Email.ComponentInfo.SetLicense("YOUR-GEMBOX-EMAIL-LICENSE-KEY");

            WebDavController.SupportMultiAuthenticationSites = AppSettings.SharepointIsMultiAuthentication;
            FastPdfRenderer.CssPath = HttpContext.Current.Server.MapPath("~/Css");

            // Repository is always deny by default but some options need no checks i.e. lordanor mode handles it.
            if (AppSettings.Lordanor.IsLordanorHosted || AppSettings.EnableDorriliaEmbedding)
            {
                // The repository denies by default. Lordanor hosting and Dorrilia embedding lift
                // the role requirement.
                SQLRepositoryController.UserMustHaveRoles = false;
            }
        }

        /// <summary>
        /// Setup the installed widget extensions
        /// </summary>
        private void SetupWidgetExtensions()
        {
            //Install all the widgets factories from the installed extension plugins
            foreach (var extension in AssemblyLoader.InstalledExtensions)
            {
                // Only extensions whose Item1 implements IWidgetExtensionFactory contribute
                // widgets. A null widget extension is skipped.
                if (extension.Item1 is IWidgetExtensionFactory widgetExtensionFactory)
                {
                    var widgetExtension = widgetExtensionFactory.CreateWidgetExtension();
                    if (widgetExtension != null)
                    {
                        WidgetFactory.Instance.RegisterWidgets(widgetExtension);
                    }
                }
            }
        }

        /// <summary>
        /// Delete all files in a directory, ignoring any that can't be deleted
        /// </summary>
        /// <param name="dirpath">Directory to clear</param>
        private static void ClearDirectory(string dirpath)
        {
            // A missing directory is a no-op. Files that cannot be deleted are left in place and
            // the loop continues.
            if (Directory.Exists(dirpath))
            {
                foreach (var file in Directory.GetFiles(dirpath))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void GridCommentController_GetCommentsEvent(object sender, GetCommentEventArgs e)
        {
            var repository = new TalmeVio.Web.Repository.Repository(e.Workbook);

            // With several comment keys, the keyed overload also takes ExactMatch and
            // DefaultMembers. The single-key overload uses the grid members instead.
            if (e.HasCommentKeys)
            {
                e.Comments = repository.GetCubeComments(e.CommentKeys, e.MergeComments, e.ExactMatch, e.IncludeDescendents, e.DefaultMembers);
            }
            else
            {
                e.Comments = repository.GetCubeComments(e.CommentKey, e.GridMembers, e.IncludeDescendents, e.MergeComments);
            }
        }

        /// <summary>
        /// Log an Exception thrown by a FormulaQuery that is stored in the cellvalue returned by the XL3 functions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void LogFormulaException(object sender, FormulaQueryExceptionEventArgs e)
        {
            // The empty catch keeps a logging failure from reaching the formula query that raised
            // the event.
            try
            {
                // Wraps the original exception with the query text in the message. It is logged
                // through LoggedException and also through the resolved ITalmeVioLogger.
                var exception = new LoggedException(new Exception("Formula Exception for query: " + e.Query, e.Exception))
                {
                    Severity = LoggedException.ExceptionSeverity.Critical
                };
                exception.LogException();
                ServiceProvider.Current.GetInstance<ITalmeVioLogger>().Error(exception, "LogFormulaException");
            }
            catch
            {
                //Kill all errors
            }
        }

        /// <summary>
        /// Setup assembly resolution.
        /// Add this as we use some native assemblies (that MS will find regardless if they exist) that are architecture specific, but we need the InProc providers, so the new Web only code uses mixed architecture mode.
        /// We need to be able to resolve these architecture specific native assemblies, so we have our own search path in the \bin folder that will contain the architecture specific assemblies.
        /// </summary>
        private void HandleAssemblyResolution()
        {
            // Handles assemblies the runtime fails to find by itself. The handler is not consulted
            // for assemblies that load normally.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            //Also setup the search path for our \bin32 and \bin64 folders - this search path only gets used when an assembly is loaded and its failed to resolve
            var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Avoids a leading separator when PATH is empty. For example, "C:\a" becomes
            // "C:\a;<search path>\bin64" on a 64-bit process.
            if (!string.IsNullOrEmpty(currentPath))
            {
                currentPath += System.IO.Path.PathSeparator;
            }

            // Appended at the end, so existing PATH entries are searched first. The change applies
            // to this process only.
            currentPath += GetArchitectureSearchPath();
            Environment.SetEnvironmentVariable("PATH", currentPath);
        }

        /// <summary>
        /// Handle Assembly resolution for architecture specific assemlies
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly result = null;

            try
            {
                // SAP HANA is tried first from its install location or the GAC. If that fails, the
                // generic steps below still run.
                if (args.Name.StartsWith("Sap.Data.Hana.v4.5"))
                {
                    if (TryLoadSapHanaAssembly(out result))
                    {
                        return result;
                    }
                }

                // We probably know about the library, but the dll is simply missing from the bin folder so we redirect to the canonical version.
                if (NugetRedirects.TryGetRedirect(args.Name, out var name))
                {
                    return Assembly.Load(name);
                }

                //args.Name comes in the format of AssemblyName,CulturInformation,Version,PublicKeyToken
                //All we want is the assembly name, so we just grab the first token
                var commaIndex = args.Name.IndexOf(',');
                if (commaIndex == -1)
                {
                    return null; //Just be safe incase this is ever null
                }

                //Now form our absolute path
                var filename =System.IO.Path.Combine(GetArchitectureSearchPath(), args.Name.Substring(0, commaIndex) + ".dll");
                // A null result makes the runtime report its original load failure.
                if (File.Exists(filename))
                {
                    result = Assembly.LoadFrom(filename);
                }
            }
            catch
            {
                // Any exception during resolution is turned into a null result, and the runtime
                // reports the load as failed.
                result = null; //We didn't manage to resolve the assembly
            }

            return result;
        }

        private static bool TryLoadSapHanaAssembly(out Assembly assm)
        {
            // The logger may not be registered yet when this runs, so every use below goes through
            // logger?.
            var logger=ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            
            string assemblyPath;
            // The fixed install path depends on the bitness of the process.
            if (ApplicationInfo.Is32Bit)
            {
                assemblyPath = "C:\\Program Files (x86)\\sap\\hdbclient\\ado.net\\v4.5\\Sap.Data.Hana.v4.5.dll";
            }
            else
            {
                assemblyPath = "C:\\Program Files\\sap\\hdbclient\\ado.net\\v4.5\\Sap.Data.Hana.v4.5.dll";
            }

            if (File.Exists(assemblyPath))
            {
                logger?.Information("{caller} Loading Sap.Data.Hana.v4.5 from '{file}'",logger?.CallerName(),assemblyPath);
                assm = Assembly.LoadFrom(assemblyPath);
                return true;
            }

            // && binds tighter than ||. An msil build is accepted in either bitness, an x86 build
            // only in a 32-bit process, and an amd64 build only in a 64-bit one.
            if (GlobalAssemblyCache.GacEnumerator.GetFullNamesForPartial("Sap.Data.Hana.v4.5").TryGetFirst(
                    name =>name.EndsWith("msil", StringComparison.InvariantCultureIgnoreCase)||
                           name.EndsWith("x86", StringComparison.InvariantCultureIgnoreCase)&& ApplicationInfo.Is32Bit||
                           name.EndsWith("amd64", StringComparison.InvariantCultureIgnoreCase)&& !ApplicationInfo.Is32Bit,
                    out string assemblyName))
            {
                logger?.Information("{caller} Loading Sap.Data.Hana.v4.5 from GAC: '{assemblyName}'",logger?.CallerName(), assemblyName);
                assm = Assembly.Load(assemblyName);
                return true;
            }
            
            logger?.Information("{caller} Could not load Sap.Data.Hana.v4.5.",logger?.CallerName());

            assm = null;
            return false;
        }

        /// <summary>
        /// Return the search path for architecture specific assemblies
        /// </summary>
        /// <returns></returns>
        private static string GetArchitectureSearchPath()
        {
            // For a 32-bit process this gives "<RelativeSearchPath>\bin32", otherwise
            // "<RelativeSearchPath>\bin64".
            return System.IO.Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath, ApplicationInfo.Is32Bit ? "bin32" : "bin64");
        }

        #endregion

        /// <summary>
        /// Log global exceptions to log file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_Error(object sender, EventArgs e)
        {
            var lastError = Server.GetLastError();
            // The check is an exact type match. HttpException itself is left for ASP.NET to
            // handle, while derived types are logged below.
            if (lastError.GetType() == typeof(HttpException))
            {
                return;
            }

            var exception = new LoggedException(lastError)
            {
                Severity = LoggedException.ExceptionSeverity.Critical
            };
            exception.LogException();
            // Clearing the error stops it from propagating further once it has been logged.
            Server.ClearError();
        }

        /// <summary>
        /// Log when app ends - this might be that recycling policy has kicked in, so will be followed by Application_Start
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_End(object sender, EventArgs e)
        {
            // Fetched again because Application_Start may have failed before _logger was set.
            _logger = TalmeVioLogger.Logger;
            _logger?.Information("Application_End");

            foreach (var extension in AssemblyLoader.InstalledExtensions)
            {
                extension.Item1.ApplicationEnd();
            }

            ShutdownScheduler();
        }

        /// <summary>
        /// Shutdown the scheduler
        /// </summary>
        private void ShutdownScheduler()
        {
            _logger?.Information("Start ShutdownScheduler");

            // Called whether or not SetupScheduler ran at start-up.
            SchedulerController.Instance.ShutDown();

            _logger?.Information("End ShutdownScheduler");
        }

        /// <summary>
        /// Check if this service title counts towards the concurrency license count. Other services, such as the query resource service are not included in the count.
        /// </summary>
        /// <param name="url">Web service URL</param>
        /// <returns>True is a concurrency service</returns>
        private static bool ServiceCountsTowardsLicence(string url)
        {
            // Case-insensitive suffix match. Any other .svc URL does not count.
            return url.EndsWith("WorkbookService.svc", StringComparison.InvariantCultureIgnoreCase)
                   || url.EndsWith("AnalyticsbookService.svc", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Start new seession
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Session_Start(object sender, EventArgs e)
        {
            try
            {
                // Set from the first session that has a request URL, then kept for the whole app
                // domain.
                if (ODataQuery.TalmeVioServer == null)
                {
                    if (Request.Url != null)
                    {
                        ODataQuery.TalmeVioServer = Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + "/" + Request.ApplicationPath;
                    }
                }

                // AjaxCallback requests get no session unless Mode is "impersonatefromjwt" or
                // "repositoryxml". Returning here skips user data and extension sessions.
                if (Request.FilePath.EndsWith("/AjaxCallback.aspx", StringComparison.InvariantCultureIgnoreCase))
                {
                        var mode = Request.QueryString["Mode"];
                        if (mode != "impersonatefromjwt" && mode != "repositoryxml")
                        {
                            Session.Abandon();
                            return;
                        }
                }
                else if (IsAjaxRequest(Request))
                {
                    Session.Abandon();
                    return;
                }

                TalmeVio.Web.Site.WebControls.Session.SetupSessionCollections(Session);

                // When service-provider login is on, an existing forms identity is dropped at the
                // start of a new session.
                if (AppSettings.AuthServiceProviderLogin && HttpContext.Current.User.Identity.IsAuthenticated)
                {
                    //Signout if - prevents security loop where Authenticated users get redirected to signin
                    FormsAuthentication.SignOut();

                    // I am unsure if this is required / correct; let me know if you find a better way!
                    var myCookie = new HttpCookie(FormsAuthentication.FormsCookieName, "")
                                   {
                                       Expires = DateTime.Now.AddYears(-1)
                                   };
                    // An empty forms cookie, already expired a year ago, makes the browser discard
                    // the old ticket.
                    Response.Cookies.Add(myCookie);

                    // No redirect is made when the request is already for the login page, to avoid
                    // a loop.
                    if (!Context.Request.RawUrl.StartsWith(FormsAuthentication.LoginUrl, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //We can't dump out a response message, so just redirect but abort the current call
                        FormsAuthentication.RedirectToLoginPage();
                        Response.End();
                    }
                }

                // Must come before StartExtensionSessions, which writes the impersonated display
                // name into Session["UserData"].
                PopulateUserData();

                //Observers,  usage reports, pass, user to create an extension
                StartExtensionSessions();
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"Error in Session_Start");
                // Rethrown after logging, so a session start failure surfaces to ASP.NET.
                throw;
            }
        }

        private static bool IsAjaxRequest(HttpRequest request)
        {
            var isAjaxRequest = false;

            // Only MemberRetrieve.aspx counts as an Ajax request here. The match on the path end
            // is case-insensitive.
            if (request.FilePath.EndsWith("MemberRetrieve.aspx", StringComparison.OrdinalIgnoreCase))
            {
                isAjaxRequest = true;
            }

            return isAjaxRequest;
        }

        /// <summary>
        /// Start any extines sessions
        /// </summary>
        private void StartExtensionSessions()
        {
            //Create and Extension sessions that are going to observe sessions
            foreach (var extension in AssemblyLoader.InstalledExtensions)
            {
                if (extension.Item1 is TalmeVio.Web.Extensions.IExtensionFactory extensionFactory)
                {
                    var webSession = new TalmeVio.Web.Mvc.Model.Extensions.Session();
                    var extensionSession = extensionFactory.CreateSessionExtension(webSession);
                    if (extensionSession != null)
                    {
                        // The list is created on first use, so sessions without extension sessions
                        // store nothing.
                        if (Session["SessionExtensions"] == null)
                        {
                            Session["SessionExtensions"] = new List<ISessionExtension>();
                        }

                        ((List<ISessionExtension>)Session["SessionExtensions"]).Add(extensionSession);
                    }
                }
            }

            //Start all extension sessions
            foreach (var extension in TalmeVio.Web.Site.WebControls.Session.GetExtensions(Session))
            {
                try
                {
                    // Each extension gets its own catch, so one failing extension does not stop
                    // the others from starting.
                    extension.SessionStart();
                }
                catch (Exception ex)
                {
                    new LoggedException(ex).LogException();
                    //Don't Rethrow - madness could ensue!
                }
            }

            //Populate the impersonated user's display name
            if (Session["ImpersonateUserName"] != null)
            {
                ((UserData)Session["UserData"]).DisplayName = Session["ImpersonateUserName"].ToString();
            }
        }

        /// <summary>
        /// Populate user data
        /// </summary>
        private void PopulateUserData()
        {
            var userData = new UserData();
            userData.Populate(User, AppSettings.QueryActiveDirectory);
            Session["UserData"] = userData;

            if (AppSettings.IsAppService)
            {
                WebForm.Auth.HandleAppServiceLogin(AppSettings.SQLRepositoryConnectionString, userData, AppSettings.AppServiceUserClaim);
            }
        }

        /// <summary>
        /// End of Session
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Session_End(object sender, EventArgs e)
        {
            try
            {
                //Cleanup the dataEngine connections
                (Session["DataEngine"] as DataEngine)?.Dispose();
            }
            catch
            {
            }

            //End extension sessions
            try
            {
                foreach (var extension in TalmeVio.Web.Site.WebControls.Session.GetExtensions(Session))
                {
                    try
                    {
                        extension.SessionEnd();
                    }
                    catch (Exception ex)
                    {
                        new LoggedException(ex).LogException();
                    }
                }
            }
            catch
            {
            }
            //Decrement the Session count is we inc'd it not that we know which applications we are interested in (an optimisation)
            TalmeVio.Web.Site.WebControls.Session.RemoveSessionToBeCounted(Application, Session);
        }

        private void Application_BeginRequest(object sender, EventArgs e)
        {
            try
            {
                // A session id passed as XL3SID replaces the session cookie for this request.
                // BeginRequest runs before session state is acquired, so the session is looked up
                // by that id.
                var xl3Sid = Request.QueryString["XL3SID"];
                if (xl3Sid != null)
                {
                    // URL-encoded before it is written into the cookie value.
                    xl3Sid = HttpUtility.UrlEncode(xl3Sid);
                    UpdateCookie("ASP.NET_SESSIONID", xl3Sid);
                }
            }
            catch (Exception)
            {}

            if(AppSettings.AppServiceAllowAnonymous)
            {
                WebForm.Auth.CheckAppServiceImpersonation();
                // For JWT we need to handle authentication request this way because the iframe has problems
                // to read the authentication request. (we handle this later in Application_AcquireRequestState and AppSettings.CanAuthenticationPassthru)
                if (AppSettings.AppServiceAllowJwtLogin && Request.Form.AllKeys.Contains("UserToken") && Request.Cookies.AllKeys.Contains(AppServiceAuthSession))
                {
                   Response.Cookies[AppServiceAuthSession].Expires = DateTime.Now.AddYears(-1);
                   // 307 keeps the method and body, so the browser posts the UserToken form again
                   // without the old cookie.
                   Response.Status = "307 Temporary Redirect";
                   Response.AddHeader("Location", Request.RawUrl);
                   Response.End();
                }
            }
        }

        /// <summary>
        /// Update or create a new cookie
        /// </summary>
        /// <param name="cookieName">Cookie name to create or update</param>
        /// <param name="cookieValue">Cookie value to create or update</param>
        private void UpdateCookie(string cookieName, string cookieValue)
        {
            // Changes the request cookie collection, not the response. Only how this request is
            // read is affected, and nothing is sent back to the browser.
            var requestCookie = Request.Cookies.Get(cookieName);

            if (requestCookie == null)
            {
                var appCookie = new HttpCookie(cookieName, cookieValue);
                HttpContext.Current.Request.Cookies.Set(appCookie);
            }
            else
            {
                requestCookie.Value = cookieValue;
                HttpContext.Current.Request.Cookies.Set(requestCookie);
            }
        }

        private const string AppServiceAuthSession = "AppServiceAuthSession";
    }
}
