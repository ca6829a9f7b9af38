using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Threading;

using SpreadsheetGear;

using TalmeVio;
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.Web.Core;
using TalmeVio.Web.Core.Logging;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Reporting;
using TalmeVio.Web.Security;
using TalmeVio.Web.Licensing;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Resources;
using TalmeVio.Data.Sql;
using TalmeVio.Model.Charting.JSCharting;
using CsvHelper;
using System.Net.Mail;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.Extensions;
using TalmeVio.Web.Extensions.Functions;
using TalmeVio.Extensions;
using IWorkbook = SpreadsheetGear.IWorkbook;
using Factory = SpreadsheetGear.Factory;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.Web.Site.WebControls
{
    /// <summary>
    /// Page code behind
    /// </summary>
    public class Page : System.Web.UI.Page, IExtensionContext, IReportContainer
    {
        /// <summary>
        /// The main logger instance for TalmeVio logging
        /// </summary>
        protected TalmeVioLogger _logger;

        /// <summary>
        /// Object containing lifetime-dependent constructs indirectly linked to this Page.
        /// </summary>
        private readonly IDisposable _pageDisposables;

        #region Constructor / Destructor
        /// <summary>
        /// Unloads the page.
        /// Closes all AS, SQL and other Data Connections and ends the user impersonation.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            //At this point the db connections are possible still open, and the Garbage Collector may not be called for a while.
            //Connections may therefore be unavailable and hog valuable resources.
            //This needs to be checked and the Connections closed.
            if (m_DataEngine != null)
            {
                // Data connections are closed at unload, not left to finalisation, because the
                // garbage collector may not run for some time and the connections would stay held
                // until it does.
                m_DataEngine.CheckAndCloseConnections();
            }
            // Impersonation began in ProcessRequest. Clearing the field after disposing it keeps a
            // later unload from disposing the same handle twice.
            if (_impersonation != null)
            {
                _impersonation.Dispose();
                _impersonation = null;
            }
            // These are the request timer and the log enrichment scope created in the constructor.
            // Disposing them here ends the request span when the page unloads, before the base
            // class unload runs.
            _pageDisposables?.Dispose();
            base.OnUnload(e);
        }


        /// <summary>
        /// Creates a new Page Object
        /// </summary>
        public Page()
        {
            // The logger is resolved in the constructor because the request timer and the
            // enrichment scope below need it before any life cycle event has run.
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

            // The enrichment scope and the timer are both kept in _pageDisposables. If either one
            // is not disposed, its scope or span stays open beyond this request.
            var requestScopedEnrichmentScope = _logger.EnrichWithRequestInfo(Context);
            // The raw URL is passed through the sanitiser before it is logged. The span name comes
            // from the same request, wrapped as an HttpRequestBase.
            var requestTimer = _logger.InformationRequestTimer("BeginRequest for {rawUrl}", Net.SanitizeUriForLogs(Context.Request.RawUrl))
                .WithName(RequestSpanName.For(new HttpRequestWrapper(Context.Request)));

            _pageDisposables = new IDisposable[] { requestTimer, requestScopedEnrichmentScope }.ToDisposable();
        }

        /// <summary>
        /// Register a startup script that enables cors authentication for 
        /// preauthenticated systems.
        /// </summary>
        protected void EnableCorsAuth()
        {
            // enable cross frame authentication
            if (Request.IsAuthenticated)
            {
                // Only signed-in users get this script. It replaces the browser's XMLHttpRequest
                // with a wrapper that sets withCredentials on every request, so cross-origin calls
                // carry cookies. The key is scoped to PowerBIEmbeddedPage, so the script is
                // registered once per page even if several callers ask for it.
                Page.ClientScript.RegisterStartupScript(typeof(PowerBIEmbeddedPage), "xl3_crossdomain", "<script type=\"text/javascript\">(function(){var xhr = window.XMLHttpRequest; window.XMLHttpRequest = function(){  var ret = new xhr();  ret.withCredentials = true;  return ret; };})();</script>");
            }
        }

        private IDisposable _impersonation;

        /// <summary>
        /// Processes the request and formats errors into nice message pages.
        /// </summary>
        /// <param name="context">HttpContext of the current request</param>
        public override void ProcessRequest(HttpContext context)
        {
            // Set once a handler below has already written an error page. The outer catch reads it
            // so that the same failure is not written twice.
            Boolean excMessage = false;
            try
            {
                // Impersonation starts before the page life cycle runs, so every event handler
                // runs under the session user. OnUnload disposes the handle and clears the field.
                _impersonation = TalmeVio.Web.Site.WebControls.Session.ImpersonateUser(Session);
                try
                {
                    // Everything the page does runs inside this call. The catch blocks below turn
                    // its known failure types into a message page, not the default ASP.NET error
                    // screen.
                    base.ProcessRequest(context);
                }
                catch (HttpRequestValidationException)
                {
                    // Request validation rejects markup-like input such as angle brackets. This is
                    // reported at Warning severity, because it is user input and not a server
                    // fault.
                    LoggedException le = new LoggedException(new Exception("TalmeVio has encountered invalid input.\nPlease avoid entering < or >.\n\nUser the back button to try your request again."));
                    le.Severity = LoggedException.ExceptionSeverity.Warning;
                    WriteProcessException(context, le);
                    excMessage = true;
                }
                catch (HttpException exp)
                {
                    // The runtime wraps view state failures in an HttpException, so the inner
                    // exception is tested to find them. They are shown at Warning severity with
                    // advice to reload.
                    if (exp.InnerException is System.Web.UI.ViewStateException)
                    {
                        LoggedException le = new LoggedException(new Exception("TalmeVio has encountered invalid viewstate.\nPlease reload the application.", exp));
                        le.Severity = LoggedException.ExceptionSeverity.Warning;
                        WriteProcessException(context, le);
                        excMessage = true;
                    }
                    else if (exp.InnerException is TalmeVio.Web.Site.WebControls.Session.InvalidLicenseException)
                        throw exp.InnerException;
                    else
                        throw;
                }

            }
            catch (Exception exp)
            {
                // Every other exception ends up here. When the inner exception is already a
                // LoggedException, its own message and severity are used. Otherwise the exception
                // is wrapped at Error severity.
                if (!excMessage)
                {
                    LoggedException le = exp.InnerException as LoggedException;
                    if (le == null)
                    {
                        le = new LoggedException(exp);
                        le.Severity = LoggedException.ExceptionSeverity.Critical;
                    }
                    WriteProcessException(context, le);
                }
            }
        }

        /// <summary>
        /// Writes a self-contained error page in place of whatever the request had produced. It is
        /// static so it can run even when the page failed before its own state was set up, and it
        /// needs nothing but the context and the exception to report.
        /// </summary>
        static void WriteProcessException(HttpContext context, LoggedException le)
        {
            le.LogException();

            // Clearing first throws away any partial page output, so the error markup is not
            // appended to half-rendered HTML.
            context.Response.Clear();
            // Setting the status can throw once headers have already been sent. The error body is
            // still written in that case, which is why any failure here is swallowed.
            try
            {
                context.Response.StatusCode = 500;
            }
            catch { }
            // The stylesheet link uses the same versioned include path as normal pages, so the
            // error page picks up the current site styling and the browser cache is refreshed
            // after an upgrade.
            string csspath = GetClientIncludePath("~/Css/SolreNix.css");
            string css = "<head><link rel=\"stylesheet\" type=\"text/css\" href=\"" + csspath + "\" /></head>";
            context.Response.Write("<html>" + css + "<body>");
            context.Response.Write(le.GetHtmlErrorMessage());
            context.Response.Write("</body></html>");
            // Response.End ends the request by aborting the thread. Catching ThreadAbortException
            // stops that abort from reaching the outer handler in ProcessRequest as a second
            // error. The runtime re-raises it when the catch block exits, which still ends the
            // request.
            try
            {
                context.Response.End();
            }
            catch (System.Threading.ThreadAbortException) { };
        }

        /// <summary>
        /// Initialises the page. Checks the license profile, setups the document etc.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            try
            {
                // The request is logged before the licence check, so requests that the check
                // rejects are still recorded.
                _logger.LogRequest(Context, null);

                // The licence check runs before any controls are initialised. If it throws, the
                // catch below logs the error and rethrows it, so the page never reaches
                // base.OnInit.
                TalmeVio.Web.Site.WebControls.Session.CheckLicensing(Application, Session);

                RegisterDocumentDomain();

                // JWT sign-in is looked at only when the setting allows it, and the token is
                // checked only when the request actually carries one. Requests without a token go
                // on unchanged.
                if (AppSettings.AppServiceAllowJwtLogin) {
                    var jwtTokenValidator = ServiceProvider.Current.GetInstance<JwtTokenValidator>();
                    if (jwtTokenValidator.DoesRequestHaveToken(Request)) {
                        jwtTokenValidator.CheckAndUpdateToken(Request);
                    }
                }

                // base.OnInit runs last, so the licence, the document domain and the token have
                // all been handled before child controls initialise.
                base.OnInit(e);
            }
            catch (Exception exp)
            {
                // The error is logged here and then rethrown unchanged, so ProcessRequest can
                // still turn it into an error page.
                _logger.Error(exp, "Error in OnInit");
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Checks the anti-forgery token created in Session each time a page is loaded
        /// </summary>
        /// <param name="antiforgery">Hidden field containing the token</param>
        public void CheckToken(HiddenField antiforgery)
        {
            // On a postback the hidden field must match the value stored in the session. A missing
            // field value against a missing session value compares equal, because both are null.
            if (IsPostBack)
            {
                string userToken = antiforgery.Value;
                string sessionToken = (string)Session["AntiForgeryToken"];
                if (userToken != sessionToken)
                {
                    throw new SecurityException("Validation of anti-CSRF token failed.");
                }
            }
            else
            {
                // On a first load, 32 random bytes from the cryptographic generator become a new
                // token. In Base64 that is a 44-character string.
                byte[] bytes = new Byte[32];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(bytes);
                }
                string hash = Convert.ToBase64String(bytes);
                // The same value goes into both the session and the hidden field. Each
                // non-postback load replaces it, so only the most recently served form validates.
                Session["AntiForgeryToken"] = hash.ToString();
                antiforgery.Value = hash.ToString();
            }
        }

        #region CurrentSiteWorkbook Workbook Manip
        
        /// <summary>
        /// The Site's DataEngine instance
        /// </summary>
        protected DataEngine m_DataEngine;

        private DisposableObjectDictionary<MvcWorkbook> m_OpenWorkbooks;

        private DisposableObjectDictionary<AnalyticsMvcBook> m_OpenAnalyticsbooks;

        private Dictionary<Guid, SmallMultipleChart> m_OpenSmallMultiples;
        
        /// <summary>
        /// The Site's DataEngine object
        /// </summary>
        public DataEngine DataEngine
        {
            get
            {
                // The engine is taken from the session once per page and then cached in the field.
                // It depends on CurrentCulture, so the culture is resolved first. OnUnload closes
                // its connections.
                if (m_DataEngine == null)
                {
                    m_DataEngine = this.Session.GetCurrentDataEngine(CurrentCulture);
                }
                return m_DataEngine;
            }
        }
        
        
        /// <summary>
        /// Site's list of open reports/workbooks
        /// </summary>
        public DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks
        {
            get
            {
                // The session collection is created on first use and written back to the session
                // at once, so later requests see the same instance. The field only saves repeated
                // session lookups within one request.
                if (m_OpenWorkbooks == null)
                {
                    m_OpenWorkbooks = (DisposableObjectDictionary<MvcWorkbook>)Session["Workbooks"];
                    if (m_OpenWorkbooks == null)
                    {
                        m_OpenWorkbooks = new DisposableObjectDictionary<MvcWorkbook>();
                        Session["Workbooks"] = m_OpenWorkbooks;
                    }
                }
                return m_OpenWorkbooks;
            }

            // The setter updates both the field and the session together, so they never disagree
            // within a request.
            protected set
            {
                m_OpenWorkbooks = value;
                Session["Workbooks"] = value;
            }
        }


        /// <summary>
        /// Site's list of open reports/workbooks
        /// </summary>
        public DisposableObjectDictionary<AnalyticsMvcBook> OpenAnalyticsbooks
        {
            get
            {
                // This uses the same lazy session pattern as OpenWorkbooks, under the key
                // "Analyticsbooks".
                if (m_OpenAnalyticsbooks == null)
                {
                    m_OpenAnalyticsbooks = (DisposableObjectDictionary<AnalyticsMvcBook>)Session["Analyticsbooks"];
                    if (m_OpenAnalyticsbooks == null)
                    {
                        m_OpenAnalyticsbooks = new DisposableObjectDictionary<AnalyticsMvcBook>();
                        Session["Analyticsbooks"] = m_OpenAnalyticsbooks;
                    }
                }
                return m_OpenAnalyticsbooks;
            }
        }


        /// <summary>
        /// Site's list of open Small Multiples
        /// </summary>
        public Dictionary<Guid, SmallMultipleChart> OpenSmallMultiples
        {
            get
            {
                // This uses the same lazy session pattern, under the key "SmallMultiples".
                if (m_OpenSmallMultiples == null)
                {
                    m_OpenSmallMultiples = (Dictionary<Guid, SmallMultipleChart>)Session["SmallMultiples"];
                    if (m_OpenSmallMultiples == null)
                    {
                        m_OpenSmallMultiples = new Dictionary<Guid, SmallMultipleChart>();
                        Session["SmallMultiples"] = m_OpenSmallMultiples;
                    }
                }
                return m_OpenSmallMultiples;
            }
        }

        /// <summary>
        /// The user data for the current session
        /// </summary>
        public UserData UserData
        {
            // This returns null when the session has no "UserData" entry. It is a direct cast, so
            // an entry of any other type throws.
            get { return (UserData)Session["UserData"]; }
        }


        /// <summary>
        /// The password used by the Data Connection to connect to the DataSource
        /// </summary>
        public List<UserPassword> UserPasswords
        {
            // This reads the session and nothing else. If the list was never stored, the result is
            // null, not an empty list.
            get { return (List<UserPassword>)Session["Passwords"]; }
        }

        /// <summary>
        /// The password used by external Dataset to connect to the DataSource
        /// </summary>
        public List<UserPassword> DBUserPasswords
        {
            get { return (List<UserPassword>)Session["DBPasswords"]; }
        }

        /// <summary>
        /// The password used by the SQL Data Connection to connect to the SQL DataSource
        /// </summary>
        public List<UserPassword> SqlUserPasswords
        {
            get { return (List<UserPassword>)Session["SqlPasswords"]; }
        }


        /// <summary>
        /// User's cache of authentication tokens in Azure Power BI or for the API
        /// </summary>
        public TalmeVio.Model.WebAuthenticationCache WebAuthTokens
        {
            get { return (TalmeVio.Model.WebAuthenticationCache)Session["WebAuthTokens"]; }
        }

        #endregion

        private List<Tuple<string, string>> _availableCommentTags = null;

        /// <summary>
        /// All available comment tags (name -> display name)
        /// </summary>
        public List<Tuple<string, string>> AvailableCommentTags
        {
            get
            {
                if (_availableCommentTags == null)
                {
                    // The "as" cast means a session value of the wrong type is treated as missing
                    // and reloaded from the repository.
                    _availableCommentTags = Session["AvailableCommentTags"] as List<Tuple<string,string>>;
                    if (_availableCommentTags == null) {
                        TalmeVio.Web.Repository.Repository repo = new TalmeVio.Web.Repository.Repository();
                        // The tags are sorted by display name using the current culture and
                        // ignoring case. The sorted list is cached in the session, so a tag added
                        // in the repository appears only in new sessions.
                        _availableCommentTags = repo.GetAvailableCommentTags().Select(t => Tuple.Create(t.Key, t.Value))
                                             .OrderBy(t => t.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
                        Session["AvailableCommentTags"] = _availableCommentTags;
                    }
                }
                return _availableCommentTags;
            }
        }

        #region Licensing


        /// <summary>
        /// Is the feature allowed.
        /// </summary>
        /// <param name="Feature">Feature to check</param>
        /// <returns>True if the Feature is allowed</returns>
        public bool IsAllowed(string Feature)
        {
            // The feature is checked by name alone, with an empty second argument. The check is
            // made against the session's UserData, which may be null.
            return Permissions.IsAllowed(UserData, new Feature(Feature, ""));
        }

        /// <summary>
        /// For each installed extension, an extension object is created, registered on the book
        /// under the extension's key, and initialised. Extensions that return null are skipped. Web
        /// extensions may add spreadsheet functions. Each function is wrapped so that it is bound
        /// to this book before it is added to the workbook set.
        /// </summary>
        internal static void CreateExtensionsInternal(WebBook Book)
        {
            foreach (var entry in AssemblyLoader.InstalledExtensions)
            {
                var newExt = entry.Item1.CreateWorkbookExtension();

                //May not necessarily produce something
                if (newExt != null)
                {
                    //Register and fire creation event
                    ((Workbook)Book).RegisterExtension(entry.Item2, newExt); 
                    // Initialise runs after RegisterExtension, so the extension can already find
                    // itself registered on the book.
                    newExt.Initialise(Book);

                    var webExtension = newExt as TalmeVio.Web.Extensions.IWorkbookExtension;
                    if (webExtension != null)
                    {
                        var functions = webExtension.CreateFunctions();
                        if (functions != null)
                        {
                            foreach (IFunction function in functions)
                            {
                                Book.Workbook.WorkbookSet.Add(new TalmeVio.Web.SpreadsheetFunctions.Extensions.FunctionWrapper(Book, function));
                            }
                        }
                    }
                }
            }
        }

        public void CreateExtensions(WebBook Book)
        {
            CreateExtensionsInternal(Book);
        }

        #endregion
                
        #region Culture

        /// <summary>
        /// Get the URL to ShowReport.aspx
        /// </summary>
        /// <param name="Path">The repository path of the report</param>
        /// <param name="Dpi">The DPI at which to generate</param>
        /// <param name="Parameters">The parameters, if required</param>
        /// <returns>URL to ShowReport.aspx</returns>
        public string GenerateReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters)
        {
            return GetReportUrl(Path, Dpi, Parameters);
        }


        /// <summary>
        /// Get the URL to ShowReport.aspx
        /// </summary>
        /// <param name="Path">The repository path of the report</param>
        /// <param name="Dpi">The DPI at which to generate</param>
        /// <param name="Parameters">The parameters, if required</param>
        /// <returns>URL to ShowReport.aspx</returns>
        public static string GetReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters)
        {
            // Path, parameter keys and parameter values are concatenated into the URL exactly as
            // given. Parameters must not be null. For example, rep "a", dpi 96 and {x:1} give
            // "../Webform/ShowReport.aspx?rep=a&dpi=96&x=1".
            string url = "../Webform/ShowReport.aspx?rep=" + Path + "&dpi=" + Dpi.ToString();
            foreach (KeyValuePair<string,string> entry in Parameters)
            {
                url += "&" + entry.Key + "=" + entry.Value;
            }
            return url;
        }

        /// <summary>
        /// Get the current number format
        /// </summary>
        /// <returns>The current number format</returns>
        public string DefaultFormatString
        {
            get
            {
                //Get the format from the Users Session, which may have been saved from a previous log in.
                string formatString = (string)Session["NumberFormat"];
                // Lookup order is session, then the NUMFMT cookie, then the member default. The
                // result is stored in the session, so the cookie is read only once per session
                // unless UpdateUserSettings rewrites it.
                if (formatString == null)
                {
                    formatString = GetCookie("NUMFMT");
                    if (formatString == null)
                    {
                        //Get the default if it is specified.
                        formatString = MemberHelper.DefaultFormatString;
                    }
                    Session["NumberFormat"] = formatString;
                }
                return formatString;
            }
        }


    #region User Culture Methods

        /// <summary>
        /// Get the current culture name for the HttpContext
        /// </summary>
        /// <returns>The current culture name</returns>
        /// <remarks>This doesn't cache the culture name. <see cref="CurrentCulture"/></remarks>
        public static string GetCurrentCultureName(HttpContext context)
        {
            // Get the culture from the Users Session, which may have been saved from a previous log in.
            string cultureName = (string)context.Session["Culture"];
            // Lookup order is session, then the CULTURE cookie, then the browser languages, then
            // the site default. The resolved name is stored in the session. An empty string counts
            // as missing at every step.
            if (cultureName.IsNullOrEmpty())
            {
                cultureName = GetCookie("CULTURE", context.Request);
                //Get the browser specified locale if it is specified.
                if (cultureName.IsNullOrEmpty())
                {
                    // GetUserCulture already falls back to DefaultCulture, so the null check and
                    // the final fallback below act only as a safety net.
                    var cult = GetUserCulture(context.Request);
                    if (cult != null)
                    {
                        cultureName = cult.Name;
                    }
                }
                if (cultureName.IsNullOrEmpty())
                {
                    //No culture selected get the computer default
                    cultureName = DefaultCulture.Name;
                }
                context.Session["Culture"] = cultureName;
            }
            return cultureName;
        }


        /// <summary>
        /// Get the current culture for the HttpContext
        /// </summary>
        /// <returns>The current culture</returns>
        /// <remarks>This doesn't cache the culture name. <see cref="CurrentCulture"/></remarks>
        public static CultureInfo GetCurrentCulture(HttpContext context)
        {
            // CreateSpecificCulture turns a neutral name into a specific culture, so "fr" gives
            // "fr-FR". A name from a bad cookie that it cannot create makes it throw.
            return CultureInfo.CreateSpecificCulture(GetCurrentCultureName(context));
        }


        /// <summary>
        /// Gets the value of a user cookie
        /// </summary>
        /// <param name="key"></param>
        /// <param name="req"></param>
        /// <returns></returns>
        /// <remarks>Finds the first match in request.Cookies.AllKeys <see cref="GetCookie(string)"/></remarks>
        public static string GetCookie(string key, HttpRequest req)
        {
            // Looking in AllKeys first avoids the Cookies indexer. In ASP.NET, that indexer can
            // create an empty cookie for a missing key.
            return req.Cookies.AllKeys.Contains(key) ? req.Cookies[key].Value : null;
        }

        
        /// <summary>
        /// Gets the value of a user cookie
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetCookie(string key)
        {
            return GetCookie(key, Request);
        }

        CultureInfo m_CurrentCulture;

        /// <summary>
        /// The Sites current culture.
        /// </summary>
        public CultureInfo CurrentCulture
        {
            get
            {
                // The culture is resolved once per page and reused. Session changes made later in
                // the same request are not seen.
                if (m_CurrentCulture == null)
                {
                    // Get the culture from the Users Session, which may have been saved from a previous log in.
                    m_CurrentCulture = GetCurrentCulture(Context);
                }
                return m_CurrentCulture;
            }
        }
        
        
        /// <summary>
        /// Returns a CultureInfo object corresponding to the user language preferences provided in the request.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static CultureInfo GetUserCulture(HttpRequest request)
        {
            CultureInfo culture = null;
            // Browser languages are tried in the order the request sends them. The first one that
            // CultureInfo accepts wins, and invalid tags are skipped. Quality suffixes such as
            // ";q=0.8" make that entry fail to parse, so it is skipped.
            if (request.UserLanguages != null)
            {
                //Parse the language options given
                foreach (string lang in request.UserLanguages)
                {
                    try
                    {
                        culture = CultureInfo.CreateSpecificCulture(lang);
                    }
                    catch (ArgumentException) { }

                    //If a valid culture has been found then return it.
                    if (culture != null)
                    {
                        return culture;
                    }
                }
            }
            return DefaultCulture;
        }


        /// <summary>
        /// Get the default culture for the Site.
        /// </summary>
        public static CultureInfo DefaultCulture
        {
            get
            {
                string datetime = AppSettings.DefaultCulture;
                // The configured culture is used only if it is set and parses. Otherwise the
                // installed UI culture of the server is used.
                if (!string.IsNullOrEmpty(datetime))
                {
                    try
                    {
                        return CultureInfo.CreateSpecificCulture(datetime);
                    }
                    catch (ArgumentException) { }
                }

                return CultureInfo.InstalledUICulture;
            }
        }
    #endregion
    #region User Language Methods
        /// <summary>
        /// -1 marks the language as not yet resolved. The value is computed once per page.
        /// </summary>
        private int _langID = -1;
        /// <summary>
        /// Get the User's chosen language.
        /// </summary>
        public int LangID
        {
            get
            {
                if (_langID == -1)
                {
                    _langID = GetLangID(Context);
                }
                return _langID;
            }
        }


        /// <summary>
        /// Get the User's chosen language.
        /// </summary>
        public static int GetLangID(HttpContext context)
        {
            string idstr = GetCookie("UICULTURE", context.Request);
            int id;
            // A UICULTURE cookie that is missing or not numeric falls back to the best match for
            // the current culture. Either result is then passed through CheckIsValid.
            if (String.IsNullOrEmpty(idstr) || !int.TryParse(idstr, out id))
            {
                id = TextResources.GetBestMatch(GetCurrentCulture(context));
            }
            id = TextResources.CheckIsValid(id);

            return id;
        }


    #endregion


        /// <summary>
        /// Get a string resource
        /// </summary>
        /// <param name="str"></param>
        /// <returns>String for a particular System Text</returns>
        public string GetString(string str)
        {
            return GetString(str, LangID);
        }


        /// <summary>
        /// Get a string resource
        /// </summary>
        /// <param name="str"></param>
        /// <param name="lng"></param>
        /// <returns>String for a particular System Text</returns>
        public static string GetString(string str, int lng)
        {
            return TextResources.GetString(str, lng);
        }


        /// <summary>
        /// Set the string attribute 
        /// </summary>
        /// <param name="ctrl"></param>
        /// <param name="attrName"></param>
        public void SetString(HtmlControl ctrl, string attrName)
        {
            // The attribute's current value is treated as a resource key and replaced with its
            // text in the user's language. Calling this twice would look up the already translated
            // text as a key.
            ctrl.Attributes[attrName] = GetString(ctrl.Attributes[attrName]);
        }

        /// <summary>
        /// Set the string attribute 
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetString(CheckBox ctrl)
        {
            ctrl.Text = GetString(ctrl.Text);
        }


        /// <summary>
        /// Set the string attribute 
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetString(Button ctrl)
        {
            ctrl.Text = GetString(ctrl.Text);
        }

        /// <summary>
        /// Set the string attribute 
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetString(Label ctrl)
        {
            ctrl.Text = GetString(ctrl.Text);
        }


        /// <summary>
        /// Set the string attribute 
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetString(HtmlSelect ctrl)
        {
            // Items may be list items or generic HTML elements. Any other item type is left
            // untouched.
            foreach (object item in ctrl.Items)
            {
                if (item is ListItem)
                {
                    ListItem item1 = (ListItem)item;
                    item1.Text = GetString(item1.Text);
                }
                else if (item is HtmlGenericControl)
                {
                    HtmlGenericControl item1 = (HtmlGenericControl)item;
                    item1.InnerText = GetString(item1.InnerText);
                }
            }
        }


        /// <summary>
        /// Set the string attribute 
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetString(DropDownList ctrl)
        {
            foreach (ListItem item in ctrl.Items)
            {
                item.Text = GetString(item.Text);
            }
        }

        /// <summary>
        /// Return the local day name for the specified day of the week
        /// </summary>
        /// <param name="day">Day of the week</param>
        /// <returns>Local day name</returns>
        public string GetDayName(DayOfWeek day)
        {
            return TextResources.GetDayName(day, CurrentCulture);
        }

        /// <summary>
        /// Return the full local month name for the specified month number
        /// </summary>
        /// <param name="month">Month index 1-12</param>
        /// <returns>Local month name</returns>
        public string GetMonthName(int month)
        {
            return TextResources.GetMonthName(month, CurrentCulture);
        }

        #endregion

        IWorkbook m_UtilityBook = null;

        /// <summary>
        /// Gets/Sets the Utility Book.
        /// </summary>
        protected IWorkbook UtilityBook
        {
            get
            {
                // Unlike the other session properties, this reads the session on every access, and
                // the field is only overwritten. The book is built with the culture that was
                // current when it was first created.
                m_UtilityBook = (IWorkbook)Session["UtilityBook"];
                if (m_UtilityBook == null)
                {
                    m_UtilityBook = Factory.GetWorkbook(CurrentCulture);
                    Session["UtilityBook"] = m_UtilityBook;
                }
                return m_UtilityBook;
            }
        }

        /// <summary>
        /// On page load, update the user settings after a post back.
        /// </summary>
        protected void UpdateUserSettings()
        {
            UpdateUserSettings("NumberFormat", "NUMFMT");
            UpdateUserSettings("Culture", "CULTURE");
        }

        /// <summary>
        /// On page load, update the user settings after a post back
        /// </summary>
        /// <param name="SessionKey"></param>
        /// <param name="CookieKey"></param>
        protected void UpdateUserSettings(string SessionKey, string CookieKey)
        {
            // The session value is overwritten with the cookie value, including null when the
            // cookie is absent. A null value makes the getters above resolve the setting again on
            // the next read.
            Session[SessionKey] = GetCookie(CookieKey);
        }


        string baseurl = null;

        /// <summary>
        /// Get the full URL for the TalmeVio site.
        /// </summary>
        public string ApplicationUrl
        {
            get
            {
                if (baseurl == null)
                {
                    // The application URL is computed once per page from the current request.
                    baseurl = Path.GetApplicationUrl(Request);
                }

                return baseurl;
            }
        }

        /// <summary>
        /// Gets the meta tags to include in the page header.
        /// </summary>
        /// <returns>The meta tags</returns>
        protected string GetMetaTags()
        {
            string metaTags = "";
            if (AppSettings.UseNewPortal)
            {
                metaTags += "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />";
            }
            if (!string.IsNullOrEmpty(AppSettings.X_UA_Compatible_IE))
            {
                metaTags += "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=" + AppSettings.X_UA_Compatible_IE + "\" />";
            }
            return metaTags;
        }

        #region URL Methods

        #region JavaScript/CSS Methods

        /// <summary>
        /// The JQuery script file name
        /// </summary>
        protected const string JQuery = "jquery-3.6.1.min.js";

        /// <summary>
        /// The JQuery UI script file name
        /// </summary>
        protected const string JQueryUiJs = "jquery-ui-1.13.2.min.js";

        /// <summary>
        /// The JQuery UI stylesheet file name
        /// </summary>
        protected const string JQueryUiCss = "jquery-ui.min.css";

        /// <summary>
        /// This is computed once per application domain. Every include URL carries the version, so
        /// browsers fetch fresh files after an upgrade. For example, "~/Js/a.js" becomes
        /// "~/Js/a.js?xl3v=" followed by the version.
        /// </summary>
        static readonly string _includeVersionSuffix = "?xl3v=" + AppSettings.Version.ToString();

        /// <summary>
        /// Get the include name, including the version number
        /// </summary>
        /// <param name="path">The path of the file to inlcude</param>
        /// <returns>The remote url of the file to include</returns>
        public static string GetClientIncludePath(string path)
        {
            // When an application path is configured, it is put in front of the resolved virtual
            // path. For example, the setting "app" and a resolved path of "/Css/x.css?xl3v=…" give
            // "/app/Css/x.css?xl3v=…".
            var appName = AppSettings.ApplicationPath;
            if (appName != null)
            {
                appName = "/" + appName;
            }

            //Compose path from TalmeVio root location and path to desired include
            string name = GetClientIncludeFileName(path);
            // ToAbsolute needs an app-relative path that starts with "~/", and it keeps the query
            // string.
            return appName + VirtualPathUtility.ToAbsolute(name);
        }

        /// <summary>
        /// Gets a file name for a file name when referenced from client Html
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetClientIncludeFileName(string path)
        {
            //Add the version numbers
            return path + _includeVersionSuffix;
        }

        #region mapping

        /// <summary>
        /// if map is enabled
        /// </summary>
        protected static Boolean MapHasKey { get { return !String.IsNullOrEmpty(LicenseCheck.MapGeneralAPIKey); } }

        /// <summary>
        /// Get the HTML <SCRIPT> tag for including the Google Javascript API if the Google Maps capability is included in the current profile.
        /// </summary>
        /// <returns>Map load script tags.</returns>
        protected String GetMapScriptHtml(bool ForLoadAsync)
        {
            return GetMapScriptHtml(LicenseCheck.MapType, ForLoadAsync);
        }

        /// <summary>
        /// Get the HTML <SCRIPT> tag for including the Google Javascript API if the Google Maps capability is included in the current profile.
        /// </summary>
        /// <param name="provider">Map provider (Google or Bing)</param>
        /// <returns>Map load script tags.</returns>
        protected String GetMapScriptHtml(string provider, bool ForLoadAsync)
        {
            var scripts = GetMapScriptFiles(provider, this.ApplicationUrl, this.CurrentCulture, ForLoadAsync);
            StringBuilder mapJs = new StringBuilder();
            foreach (string script in scripts)
            {
                mapJs.AppendLine("<script type=\"text/javascript\" src=\"" + script + "\"></script>");
            }
            // The marker manager URL is written as an escaped script literal whatever the
            // provider, including an empty provider that adds no files.
            mapJs.AppendLine("<script type=\"text/javascript\">TalmeVio.MapManUrl = " + AppSettings.GoogleMapsMarkerManJavascriptUri.EscapeString(true) + "</script>");
            return mapJs.ToString();
        }

        /// <summary>
        /// Get the map script files
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="appUrl"></param>
        /// <param name="currentCulture"></param>
        /// <returns>Any include files for the current map provider</returns>
        public static string[] GetMapScriptFiles(string provider, string appUrl, CultureInfo currentCulture, bool ForLoadAsync)
        {
            List<string> files = new List<string>();
            // Any provider other than GOOGLE or BING yields an empty list, with no error.
            switch (provider)
            {
                case "GOOGLE":
                    string key = GoogleMapExtensions.GetApiKeyQueryStringParameter(LicenseCheck.MapGeneralAPIKey);
                    // The asynchronous Google load adds a callback parameter and leaves out the
                    // marker manager script, which is then loaded through TalmeVio.MapManUrl. The
                    // synchronous load includes both scripts directly.
                    if (ForLoadAsync)
                    {
                        files.Add("https://" + AppSettings.GoogleMapsJavascriptUri + "&callback=isNaN" + key);
                    }
                    else
                    {
                        files.Add("https://" + AppSettings.GoogleMapsJavascriptUri + key);
                        files.Add("https://" + AppSettings.GoogleMapsMarkerManJavascriptUri);
                    }
                    files.Add(Path.CombinePath(appUrl, GetClientIncludeFileName("Js/TalmeVio.Map.Google.min.js")));
                    break;
                case "BING":
                    files.Add("https://ecn.dev.virtualearth.net/mapcontrol/mapcontrol.ashx?v=7.0&s=1&mkt=" + GetBingMarket(currentCulture));
                    files.Add(Path.CombinePath(appUrl, GetClientIncludeFileName("Js/TalmeVio.Map.Bing.min.js")));
                    break;
            }
            return files.ToArray();
        }

        /// <summary>
        /// Get the javascript API uri for the map provider
        /// </summary>
        /// <param name="provider">Map provider (Google or Bing)</param>
        /// <returns>The javascript API uri</returns>
        public static string GetMapJsUri(string provider)
        {
            switch (provider)
            {
                case "GOOGLE":
                    return AppSettings.GoogleMapsJavascriptUri;
                case "BING":
                    return AppSettings.MicrosoftMapsJavascriptUri;
                default:
                    throw new NotImplementedException("Unknown map provider");
            }
        }

        /// <summary>
        /// Bing Maps API v7: http://msdn.microsoft.com/en-us/library/dn375066.aspx
        /// </summary>
        static readonly HashSet<string> _knownCultures = new HashSet<string> {
            "nl-BE",
	        "en-CA", // English (Canada),
	        "en-IN", //English (India),
	        "en-GB", //English (U.K.
	        "en-US", //English (U.S.),
	        "fr-CA", //French (Canada),
	        "fr-FR", //French (France),
	        "de-DE", //German (Germany),
	        "it-IT", //Italian (Italy),
	        "ja-JP", //Japanese (Japan),
            "es-MX", //Mexico
            "es-ES", //espanya
        };

        static readonly Dictionary<string, string> _knownLanguages = new Dictionary<string,string> {
            { "nl", "nl-BE" },
            { "en", "en-US" },
            { "fr", "fr-FR" },
            { "de", "de-DE" },
            { "it", "it-IT" },
            { "ja", "ja-JP" },
            { "es", "es-ES" },
        };

        /// <summary>
        /// The market is chosen in three steps: the exact culture if it is listed, then a mapping
        /// by language, then en-US. For example, en-AU maps to en-US through "en", fr-BE maps to
        /// fr-FR, and pt-BR falls back to en-US.
        /// </summary>
        static string GetBingMarket(CultureInfo culture)
        {
            if (_knownCultures.Contains(culture.Name))
            {
                return culture.Name;
            }
            string match;
            if (_knownLanguages.TryGetValue(culture.TwoLetterISOLanguageName, out match))
            {
                return match;
            }
            return "en-US";
        }
        
        #endregion

        /// <summary>
        /// Get the css for mobile browsers
        /// </summary>
        /// <returns>A link tag for the mobile CSS if the user's browser is detected as a smart phone.</returns>
        public string GetMobileCssIncludePath()
        {
            if (!Browser.IsMobileDevice(Request.Browser))
            {
                return null;
            }

            return "<link rel=\"stylesheet\" href=\"" + GetClientIncludePath("~/Css/TalmeVio.Mobile.css") + "\" />";
        }

        /// <summary>
        /// Get the css for the Custom CSS if defined.
        /// </summary>
        /// <returns>A link tag for particular CSS if defined.</returns>
        public string GetCustomCss()
        {
            if (string.IsNullOrEmpty(AppSettings.CustomCssFile))
            {
                return null;
            }

            return "<link rel=\"stylesheet\" href=\"" + GetClientIncludePath("~/Css/" + AppSettings.CustomCssFile + ".css") + "\" />";
        }

        /// <summary>
        /// Get the css for old stylings if defined
        /// </summary>
        /// <returns>A link tag for particular CSS if defined.</returns>
        public string GetOldStylingCss()
        {
            if (!AppSettings.UseOldStyling)
            {
                return null;
            }

            return "<link rel=\"stylesheet\" href=\"" + GetClientIncludePath("~/Css/RepositorySideBarOldStyling.css") + "\" />";
        }

        #endregion

        #endregion

        /// <summary>
        /// If truthy, the new report designer (CRD) should be used.
        /// </summary>
        public bool UseNewReportDesigner
        {
            // The new portal always turns on the new designer, whatever the designer setting says.
            get { return AppSettings.UseNewReportDesigner || AppSettings.UseNewPortal; }
        }

        public string VueScript
        {
            get
            {
                String primaryColorCss = "";
                if (!string.IsNullOrEmpty(AppSettings.PrimaryColor))
                {
                    // The configured color is placed into the style block as it is.
                    primaryColorCss = Environment.NewLine + "<style type=\"text/css\"> ::selection { --primary-green: " + AppSettings.PrimaryColor + ";}</style>";
                }
                // The script is included as an ES module, so it is deferred and runs after the
                // document is parsed.
                return
                    "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + GetClientIncludePath("~/Vue/vue.css") + "\" />" + Environment.NewLine +
                    "<script type=\"module\" src=\"" + GetClientIncludePath("~/Vue/vue.js") + "\"></script>" + primaryColorCss;
            }
        }

        public virtual string GetVueScript()
        {
            return this.VueScript;
        }
        
        /// <summary>
        /// These explicit interface members expose the same session-backed collections and request
        /// objects through the interfaces.
        /// </summary>
        IDictionary<Guid, MvcWorkbook> IReportContainer.OpenWorkbooks
        {
            get { return OpenWorkbooks; }
        }

        IDictionary<Guid, AnalyticsMvcBook> IReportContainer.OpenAnalyticsbooks
        {
            get { return OpenAnalyticsbooks; }
        }

        HttpRequest IContext.Request
        {
            get { return Request; }
        }

        HttpResponse IContext.Response
        {
            get { return Response; }
        }

        HttpServerUtility IContext.Server
        {
            get { return Server; }
        }

        HttpApplicationState IContext.Application
        {
            get { return Application; }
        }

        bool IContext.IsPostBack
        {
            get { return IsPostBack; }
        }

        System.Security.Principal.IPrincipal IContext.User
        {
            get { return User; }
        }

        protected virtual void RegisterScriptLocalisables()
        {
            // The culture's number and date symbols are exposed as JavaScript globals, each placed
            // inside double quotes.
            this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "NumericLocalisables",
                  "<script type=\"text/javascript\">\nCurrencySymbol = \"" + this.CurrentCulture.NumberFormat.CurrencySymbol + "\"\n" +
                  "IsoCurrencySymbol = \"" + NumberFormatConvertor.GetISOCurrencySymbol(this.CurrentCulture) + "\"\n" +
                  "ThousandSeparator = \"" + this.CurrentCulture.NumberFormat.NumberGroupSeparator + "\"\n" +
                  "DecimalPoint = \"" + this.CurrentCulture.NumberFormat.NumberDecimalSeparator + "\"\n" +
                  "ShortDatePattern = \"" + this.CurrentCulture.DateTimeFormat.ShortDatePattern + "\"\n" +
                  "</script>");
        }

        // IE 8 onwards document.domain has to be set on both pages to be able to access contentWindow functions
        // https://support.microsoft.com/en-am/help/174378/internet-explorer-imposes-new-cross-domain-security-rules
        // For security, only addins creating a browser window can access DOM child elements directly
        private void RegisterDocumentDomain()
        {
            // When set, document.domain is registered during OnInit, so it is in place before any
            // frame script in the page runs.
            string docDomain = AppSettings.DocumentDomain;
            if (!string.IsNullOrEmpty(docDomain))
            {
                this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "DocumentDomain",
          "<script>document.domain=\"" + docDomain + "\";</script>");
            }
        }
        
        protected void CreateToolbar()
        {
            // View state is turned off for the toolbar div, so it carries no state across
            // postbacks and is rebuilt each time.
            Control div = new HtmlGenericControl("div");
            div.ID = "ReportToolbar";
            div.EnableViewState = false;
            Form.Controls.Add(div);
        }

        /// <summary>
        /// Returns the JQuery library inclusion script tag for the current profile.
        /// </summary>
        protected string GetJQueryJs()
        {
            // The two migrate scripts must load after jQuery itself, because they patch the
            // already loaded library.
            string jquery = "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/JQuery/jquery-3.6.1.min.js") + "\"></script>" + Environment.NewLine +
                            "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/JQuery/jquery-migrate-3.4.0.min.js") + "\"></script>" + Environment.NewLine +
                            "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/JQuery/jquery-migrate-talmevio.min.js") + "\"></script>";
            // On an app service without JWT sign-in, the platform's /.auth/refresh endpoint is
            // included as a script.
            if (AppSettings.IsAppService && !AppSettings.AppServiceAllowJwtLogin)
            {
                jquery += Environment.NewLine + "<script type=\"text/javascript\" src=\"/.auth/refresh\"></script>" + Environment.NewLine;
            }
            return jquery;
        }

        protected String GetD3JS()
        {
            return "<script src=\"https://d3js.org/d3.v5.min.js\"></script>" +
                "<script src=\"https://d3js.org/d3-selection-multi.v1.min.js\"></script>";
        }
        

        /// <summary>
        /// Support for hiding buttons on toolbar
        /// </summary>
        protected String GetToolbarConfig()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<script>");

            // Without the setting, this returns an empty script block and not null.
            if (!string.IsNullOrEmpty(AppSettings.AlwaysHideButtons))
            {
                sb.Append("alwayshidebuttons=" + AppSettings.AlwaysHideButtons.EscapeString(true) + ";\n");
            }
            sb.Append("</script>");
            return sb.ToString();
        }


        /// <summary>
        /// Returns the common JavaScript includes for the system.
        /// </summary>
        protected string GetCommonJs()
        {
            // The promise script is added only for any version of IE. Scripts are concatenated in
            // order: promise, then TalmeVio, then Lordanor, then locale resources. A null Lordanor
            // part becomes empty text.
            String promiseScripts = Browser.IsIEAnyVersion(Request.Browser) ?
                "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/promise.min.js") + "\"></script>" + Environment.NewLine :
                "";
            String talmevioScripts = "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/TalmeVio.min.js") + "\"></script>" + Environment.NewLine;

            String GetLordanorScripts()
            {
                if (AppSettings.Lordanor.IsLordanorHosted)
                {
                    return "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/TalmeVio.Lordanor.js") + "\"></script>" + Environment.NewLine
                        + "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/Microsoft/signalr/dist/browser/signalr.min.js") + "\" defer></script>" + Environment.NewLine;
                }

                return null;
            }

            String LordanorScripts = GetLordanorScripts();

            String localeScripts = "<script type=\"text/javascript\" src=\"" + GetResourceIncludePath() + "\"></script>";

            return promiseScripts + talmevioScripts + LordanorScripts + localeScripts;
        }

        /// <summary>
        /// Get the JavaScript include for mobile JQuery extensions if the user's browser is detected to be a smart phone.
        /// </summary>
        protected string GetMobileJs()
        {
            if (!Browser.IsMobileDevice(Request.Browser))
            {
                return null;
            }

            return "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/JQuery/jquery.mobile-events.js") + "\"></script>";
        }

        /// <summary>
        /// Gets the localised datepicker include locale if it exists.
        /// </summary>
        protected string GetI18NInclude()
        {
            string locale;          
            if (TalmeVio.Web.Site.UserControl.DatePicker.TryGetLocale(CurrentCulture, out locale))
            {
                return "<script type=\"text/javascript\" src=\"" + GetClientIncludePath("~/Js/JQuery/i18n/jquery.ui.datepicker-" + locale + ".js") + "\"></script>";
            }

            return null;
        }

        protected string GetResourceIncludePath()
        {
            // The invariant culture keeps the language ID as plain digits in the file name. For
            // example, LangID 3 gives "Res3.js".
            return GetClientIncludePath("~/Js/Resources/Res" + LangID.ToString(CultureInfo.InvariantCulture) + ".js");
        }

        /// <summary>
        /// Returns the Combined, minified version of the common CSS stylesheets for the system.
        /// </summary>
        protected string GetCommonCss()
        {
            //The IE8 css definitions are no longer minified
            string ie8css = Browser.IsIE8OrBelow(Request.Browser) ? "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + GetClientIncludePath("~/Css/TalmeVio.IE8.css") + "\" />" : "";
            //The Outlook Cloud font is required for the new "Big UI" font, we include our own
            string officeCloudFontCss = "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + GetClientIncludePath("~/Css/OfficeCloudFonts.css") + "\" />";
            // The pieces are joined with newlines even when one of them is empty. GetCustomCss
            // goes last, so custom rules override the base styles.
            string inlineMicroChartFontCss = AppSettings.InlineMicrocharts ? "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + GetClientIncludePath("~/Css/TalmeVio.IncellFonts.css") + "\" />" : "";
            
            return "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + GetClientIncludePath("~/Css/TalmeVio.min.css") + "\" />" + Environment.NewLine
                 + inlineMicroChartFontCss + Environment.NewLine
                 + ie8css + Environment.NewLine
                 + officeCloudFontCss + Environment.NewLine
                 + GetCustomCss();
        }

        /// <summary>
        /// Gets the logging javascript to include on the page
        /// </summary>
        /// <returns>Javascript to include</returns>
        protected String GetLoggingScript()
        {
            var js = new StringBuilder();
            var scriptToInclude = new List<String>();

            // send this back so we know what level we are doing
            js.AppendLine("var xl3LogToConsole = " + AppSettings.LogToBrowserConsole.ToString().ToLowerInvariant() + ";");

            // newrelic javascript inclusion
            String newRelicAgentId = AppSettings.NewRelicAgentId;
            if (!String.IsNullOrEmpty(newRelicAgentId))
            {
                js.AppendLine("var newRelicAgentId = " + newRelicAgentId.EscapeString(true) + ";");
                scriptToInclude.Add("~/Js/NewRelic.js");
            }

            String appInsightsConnStr = TalmeVioAppInsightsLogger.ConnectionString;
            String roleNameUI = AppSettings.RoleNameUI;
            // When the connection string is set, the role name is written as well, even if it is
            // empty.
            if (!String.IsNullOrEmpty(appInsightsConnStr))
            {
                js.AppendLine("var xl3AppInsightsConnStr = " + appInsightsConnStr.EscapeString(true) + ";");
                js.AppendLine("var xl3RoleNameUI = " + roleNameUI.EscapeString(true) + ";");
                // include application insights and javascript for custom insights logging
                scriptToInclude.Add("~/Js/AppInsights.js");
            }

            String scriptTag = "<script type=\"text/javascript\">" + js + "</script>";
            // The inline variables come before the includes, so NewRelic.js and AppInsights.js can
            // read them when they load.
            String includes = scriptToInclude.Select(s => "<script type=\"text/javascript\" src=\"" + GetClientIncludePath(s) + "\"></script>").Join(Environment.NewLine);
            return scriptTag + Environment.NewLine + includes;
        }
    }
}
