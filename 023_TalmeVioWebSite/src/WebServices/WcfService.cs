using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.SessionState;

using Google.Apis.Auth.OAuth2.Responses;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Extensions;
using TalmeVio.Logging;
using TalmeVio.Model;
using static TalmeVio.Net;
using TalmeVio.Resources;
using TalmeVio.Web.Core.Logging;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Security;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.WebControls;
using ParameterCollection = TalmeVio.Web.Mvc.Model.ParameterCollection;
using Range = TalmeVio.Model.Range;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Web.Site.WebServices
{
    /// <summary>
    /// Represents an error encountered in the client layer code.
    /// </summary>
    [Serializable]
    public class ClientException : Exception
    {		
		/// <summary>
		/// Instantiate a <see cref="ClientException"/> with specified message.
		/// </summary>
		/// <param name="message">The human readable message.</param>
        public ClientException(string message) : base(message) { }

        /// <summary>
        /// Returns null.  Used to avoid revealing internal names in the stack trace.
        /// </summary>
        public override string StackTrace
        {
            get {
                return null;
            }
        }
    }

    /// <summary>
    /// Base for the portal's WCF services; each instance binds to the HttpContext current when it
    /// is constructed and reads session state through it.
    /// </summary>
    public abstract class WcfService : IDisposable, IExtensionContext, IContext, IReportContainer
    {
        protected TalmeVioLogger _logger;
        protected IRequestTimer _requestTimer;

        string baseurl;

        #region Properties

        readonly HttpContext m_Context;
        /// <summary>
        /// The current web context.
        /// </summary>
        public HttpContext Context
        {
            get { return m_Context; }
        }

        /// <summary>
        /// The current web session.
        /// </summary>
        public HttpSessionState Session
        {
            get { return Context.Session; }
        }

        /// <summary>
        /// The current web request.
        /// </summary>
        public HttpRequest Request
        {
            get { return Context.Request; }
        }

        /// <summary>
        /// The current web response.
        /// </summary>
        public HttpResponse Response
        {
            get { return Context.Response; }
        }

        DataEngine m_DataEngine;
        /// <summary>
        /// The current DataEngine.
        /// </summary>
        public DataEngine DataEngine
        {
            get
            {
                // Created once per service instance on first use, using the user's current
                // culture; Dispose closes its connections only if it was ever created.
                if (m_DataEngine == null)
                    m_DataEngine = Session.GetCurrentDataEngine(CurrentCulture);
                return m_DataEngine;
            }
        }

        /// <summary>
        /// The current web application.
        /// </summary>
        public HttpApplicationState Application
        {
            get { return Context.Application; }
        }

        /// <summary>
        /// The current web server.
        /// </summary>
        public HttpServerUtility Server
        {
            get { return Context.Server; }
        }

        /// <summary>
        /// The current web user.
        /// </summary>
        public IPrincipal User
        {
            get { return Context.User; }
        }

        /// <summary>
        /// The user settings.
        /// </summary>
        public UserData UserData
        {
            // These session lookups return null if the key was never set; callers must cope with a
            // null list or cache.
            get { return (UserData)Session["UserData"]; }
        }

        /// <summary>
        /// A list containing the current user passwords.
        /// </summary>
        public List<UserPassword> UserPasswords
        {
            get { return (List<UserPassword>)Session["Passwords"]; }
        }

		/// <summary>
		/// A list containing the current database passwords.
		/// </summary>
		public List<UserPassword> DBUserPasswords
		{
			get { return (List<UserPassword>)Session["DBPasswords"]; }
		}


		/// <summary>
		/// A list containing the current SQL passwords.
		/// </summary>
		public List<UserPassword> SqlUserPasswords
		{
			get { return (List<UserPassword>)Session["SqlPasswords"]; }
		}

		/// <summary>
		/// A WebAuthenticationCache containing the auth tokens (where present).
		/// </summary>
		public WebAuthenticationCache WebAuthTokens
		{
			get { return (WebAuthenticationCache)Session["WebAuthTokens"]; }
		}

		protected CultureInfo m_CurrentCulture = null;
		/// <summary>
		/// The culture of the user interface
		/// </summary>
		public CultureInfo CurrentCulture
		{
			get
			{
				// The culture and language are resolved once per instance and cached, so a change
				// made mid-request is not seen.
				if (m_CurrentCulture == null) m_CurrentCulture = Page.GetCurrentCulture(Context);
				return m_CurrentCulture;
			}
		}

		int _langID = -1;
		/// <summary>
		/// The language to present the user interface in.
		/// </summary>
		public int LangID
		{
			get
			{
				// -1 is the marker for "not yet resolved"; any other value is reused as is.
				if (_langID == -1) _langID = Page.GetLangID(Context);
				return _langID;
			}
		}

		/// <summary>
		/// Lookup a text string by ID code.
		/// </summary>
		/// <param name="str">The ID code of the text string.</param>
		/// <returns>The text string that matches the ID code.</returns>
		public string GetString(string str)
		{
			return TextResources.GetString(str, LangID);
		}

		DisposableObjectDictionary<MvcWorkbook> m_OpenWorkbooks;
		/// <summary>
		/// A dictionary containing the workbooks currently open for this user.
		/// </summary>
		public DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks
		{
			get
			{
				// The dictionary is stored in session so open workbooks survive across requests;
				// the first access in a session creates and registers an empty one.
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
		}
	
		DisposableObjectDictionary<AnalyticsMvcBook> m_OpenAnalyticsbooks;
		/// <summary>
		/// A dictionary containing the workbooks currently open for this user.
		/// </summary>
		public DisposableObjectDictionary<AnalyticsMvcBook> OpenAnalyticsbooks
		{
			get
			{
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
        #endregion

        /// <summary>
        /// Create a basic service for the current web context.
        /// </summary>
        public WcfService()
        {
            m_Context = HttpContext.Current;
            // Service responses must not be cached, since they depend on per-user session state.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            _logger = TalmeVio.ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _logger.LogRequest(Context, OperationContext.Current);
        }

        protected IDisposable BeginRequest()
        {
            // Licensing and the Lordanor impersonator are checked before logging and impersonation
            // start, so a failure here is not timed.
            CheckLicensing();
            CheckDataEngine();

            var requestEnricher = _logger.EnrichWithRequestInfo(m_Context);

            _requestTimer = _logger.InformationRequestTimer("BeginRequest for {rawUrl}", SanitizeUriForLogs(m_Context.Request.RawUrl, "[REDACTED]")).WithName(RequestSpanName.For(new HttpRequestWrapper(m_Context.Request)));

            var user = this.ImpersonateUser();

            // The caller must dispose the result at the end of the request; this ends
            // impersonation, stops the timer and removes the log enrichment together.
            return new IDisposable[] { user, _requestTimer, requestEnricher }.ToDisposable();
        }

        private IDisposable ImpersonateUser()
        {
            var user = WebControls.Session.ImpersonateUser(Session);
            return user;
        }

        private void CheckDataEngine()
        {
            // The settings are null when no Lordanor connection is configured, and then nothing is
            // done.
            var settings = DataEngine.Settings[ConnectionType.Lordanor] as LordanorSettings; // only if Lordanor is getting used

            if (settings?.Impersonator is LordanorImpersonation impersonator)
            {
                impersonator.BeginRequest();
            }
        }

        private void CheckLicensing()
        {
            if (CheckLicense)
            {
                WebControls.Session.CheckLicensing(Application, Session);
            }
        }

        protected virtual bool CheckLicense
        {
            get
            {
                // Licensing is skipped unless a derived service overrides this to return true.
                return false;
            }
        }

        //
        // Returns the URL of this web service
        //
        public string ApplicationUrl
        {
            get
            {
                if (baseurl == null)
                {
                    baseurl = Path.GetApplicationUrl(Request);
                }

                return baseurl;
            }
        }

        protected string WriteMenus(IEnumerable<Menu> menus)
        {
            // Builds {"menus":[...]} by hand; each menu is preceded by a comma except the first.
            var sb = new StringBuilder(512);
            string comma = "";
            sb.Append("{\"menus\":[");
            foreach (Menu menu in menus)
            {
                sb.Append(comma);
                WriteMenu(menu, sb);
                comma = ",";
            }
            sb.Append("]}");
            return sb.ToString();
        }

        protected void WriteMenu(Menu menu, StringBuilder sb)
        {
            // The id key is emitted only when set, e.g. {"id": "m1","items":[...]}; the id and
            // action are written without escaping, while item text goes through EscapeString.
            string id = string.IsNullOrEmpty(menu.Id) ? "" : string.Format("\"id\": \"{0}\",", menu.Id);

            sb.Append(String.Format("{{{0}\"items\":[", id));

            string comma = "";
            foreach (MenuItem item in menu.Items)
            {
                sb.Append(comma);
                if (item.Type == MenuItem.MenuItemTypes.Seperator)
                {
                    sb.Append("{\"seperator\":true}");
                }
                else if (item.SubMenu != null && item.SubMenu.Items.Count > 0)
                {
                    sb.AppendFormat("{{\"parent\":true,\"text\":{0},\"action\":\"{1}\",\"children\":", GetString(item.Name).EscapeString(true), item.Action);
                    WriteMenu(item.SubMenu, sb);
                    sb.Append("}");
                }
                else
                {
                    sb.AppendFormat("{{\"text\":{0},\"action\":\"{1}\"}}", GetString(item.Name).EscapeString(true), item.Action);
                }

                comma = ",";
            }
            sb.Append("]}");
        }

        public void CreateExtensions(WebBook Book)
        {
		    Page.CreateExtensionsInternal(Book);
        }

        public string GenerateReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters)
        {
            return Page.GetReportUrl(Path, Dpi, Parameters);
        }

        public bool IsAllowed(string Feature)
        {
            return Permissions.IsAllowed(UserData, new Feature(Feature, ""));
        }

        public bool IsPostBack
        {
            // Service calls always count as postbacks.
            get { return true; }
        }

        public void Dispose()
        {
            if (m_DataEngine != null) m_DataEngine.CheckAndCloseConnections();
        }

        IDictionary<Guid, MvcWorkbook> IReportContainer.OpenWorkbooks => OpenWorkbooks;

        IDictionary<Guid, AnalyticsMvcBook> IReportContainer.OpenAnalyticsbooks => OpenAnalyticsbooks;
    }

	public class WcfWorkbookService : WcfService
	{
		#region Parameters

        protected virtual string ReportPath { get { return null; } }

		/// <summary>
		/// Applies the parameters to the workbook.
		/// </summary>
		/// <param name="book">The workbook the parameters should apply to.</param>
		/// <param name="ParameterValues">The value for each parameter.</param>
		protected void ApplyParameters(MvcWorkbook book, IDictionary<string, IList<object>> ParameterValues, bool openingWorkbook)
		{
			var paramNames = new List<string>();
			var paramValues = new List<object[]>();
			foreach (var kvp in ParameterValues)
			{
				paramNames.Add(kvp.Key);
				paramValues.Add(kvp.Value.ToArray());
			}

			ApplyParameters(book, paramNames, paramValues, openingWorkbook);
		}

		/// <summary>
		/// Applies the parameters to the workbook.
		/// </summary>
		/// <param name="book">The workbook the parameters should apply to.</param>
		/// <param name="ParameterNames">The list of parameters</param>
		/// <param name="ParameterValues">The value for each parameter.
		/// Used as an alternative to sending the parameter values direct to the function.
		/// </param>
		protected void ApplyParameters(MvcWorkbook book, IList<string> ParameterNames, IList<object[]> ParameterValues, bool openingWorkbook)
		{
			ApplyParameters(this, book, ParameterNames, ParameterValues, openingWorkbook);
		}

		internal static void ApplyParameters(IContext context,
			MvcWorkbook book,
			IList<string> ParameterNames, 
			IList<object[]> ParameterValues,
			bool openingWorkbook)
		{
			((WebBookController)book.Controller).Context = context;
			ParameterCollection parameters = ConvertParameters(ParameterNames, ParameterValues, book.Book);
			book.Controller.MatchAndApplyParameters(parameters, openingWorkbook);
		}

        #endregion

		#region Slicers

		/// <summary>
		/// Select any slicers specified in the Navigation
		/// </summary>
		public static void ApplySlicerSelections(
            MvcWorkbook workbook, 
            IRenderer renderer,
            Guid[] slicerGuids, 
            string[][] slicerSelections
        )
		{
			// Slicers are only applied when both arrays are supplied.
			if (slicerGuids == null || slicerSelections == null) return;

			((IRendererWS)renderer).PrepareReport(true);
			var controller = workbook.Controller;
			for (int i = 0; i < slicerGuids.Length; i++)
			{
				TalmeVio.Model.DimensionSlicer slicer = workbook.Book.FindDimensionSlicer(slicerGuids[i]);
				if (slicer != null)
				{
					List<string> selections = new List<string>();
					// Selections are matched to GUIDs by index; a missing or null entry clears the
					// slicer to an empty selection, and unknown GUIDs are skipped.
					if (i < slicerSelections.Length)
					{
						if (slicerSelections[i] != null)
						{
							selections.AddRange(slicerSelections[i]);
						}
					}
					controller.DimensionSlicerChanged((TalmeVio.Web.Mvc.Model.DimensionSlicer)slicer, selections, null);
				}
			}
		}
		#endregion

		protected void HandleExceptionInRequest(Exception ex, [CallerMemberName] string caller = null)
		{
			_logger.Error(ex, $"Error in {caller}.");
		}

		protected void HandleException(Exception ex, out Exception exToThrow, out string[] errorJson)
		{
            if (_requestTimer != null)
            {
                _requestTimer.Success = false;
                // Marks the request as failed with status 500 before the error is translated for
                // the client.
                _requestTimer.ResponseCode = 500.ToString(CultureInfo.InvariantCulture);
            }

			// An already logged exception is passed to the overload that handles it; any other is
			// wrapped first so it is logged once in the same form.
			if (ex is LoggedException xl3ex)
			{
				HandleException(xl3ex, out exToThrow, out errorJson);
			}
			else
			{
				xl3ex = new LoggedException(ex);
				LogException(xl3ex);

				FixExceptionCause(ref ex);

				(exToThrow, errorJson) = ConvertException(ex);
			}
		}

		private void HandleException(LoggedException xl3ex, out Exception exToThrow, out string[] errorJson)
		{
			LogException(xl3ex);

			Exception ex = xl3ex;
			
			FixExceptionCause(ref ex);
			
			(exToThrow, errorJson) = ConvertException(ex);
		}

		private static (Exception exToThrow, string[] errorJson) ConvertException(Exception ex)
		{
			if (ex is UnauthorizedAccessException ||
				ex is FileNotFoundException)
			{
				// Missing files are reported as access denied, so the client cannot tell a missing
				// report from a forbidden one.
				ex = new UnauthorizedAccessException(TextResources.GetString("AccessDenied"), ex);
			}
			else if (ex is AggregateException && ((AggregateException)ex).InnerExceptions.Count == 1)
			{
				ex = ((AggregateException)ex).InnerExceptions[0];
			}

            OlapException oex = ex.FindException<OlapException>();
            // OLAP errors come back as a two-item array of text and a kind, either REDIRECT or
            // EXCEPTION; every other error is thrown as a ClientException, which hides its stack
            // trace.
            if (oex != null)
			{
				LoggedException xl3 = new LoggedException(ex);
				string[] errorJson = new string[2];
				ExceptionThrownEventArgs eargs = ExceptionHandler.ResolveException(xl3);
				
				if (!string.IsNullOrEmpty(eargs.Redirect))
				{
					errorJson[0] = eargs.Redirect;
					errorJson[1] = "REDIRECT";
				}
				else
                {
					errorJson[0] = ExceptionHandler.GetErrorText(xl3, eargs);
					errorJson[1] = "EXCEPTION";
				}

				return (null,errorJson);
			}
            else
            {
                return (new ClientException(ex.Message), null);
			}
		}

		/// <summary>
		/// Log the exception together with the current user and report path.
		/// </summary>
		/// <param name="xl3ex">The exception</param>
		private void LogException(LoggedException xl3ex)
		{
			string user = null;
			string path = null;
			// Failing to read the user or report path must not stop the error from being logged.
			try
			{
				user = Context?.User?.Identity?.Name;
				path = ReportPath;
			}
			catch
			{
			}
            _logger.Error("User: {user}, Path: {path}", user, path);

			xl3ex.LogException();
		}

		/// <summary>
		/// We need a better error message for OAuth invalid_grant errors
		/// </summary>
		/// <param name="ex">The exception which may, or may not, have an inner exception to correct</param>
		private void FixExceptionCause(ref Exception ex)
		{
			FixExceptionCause(ref ex, ex);
		}

		/// <summary>
		/// Walks the inner exception chain; on the first invalid_grant token error the stored
		/// authentication is deleted and the outer exception is wrapped in a retry message.
		/// </summary>
		private void FixExceptionCause(ref Exception outerEx, Exception innerEx)
		{
			if (innerEx is TokenResponseException)
			{
				if (innerEx.Message.Contains("invalid_grant"))
				{
					Authentication.Delete();
					Exception fixedEx = new Exception("Failed to authenticate, you can try again.", outerEx);
					outerEx = fixedEx;
					return;
				}
			}

			if (innerEx.InnerException != null)
			{
				FixExceptionCause(ref outerEx, innerEx.InnerException);
			}
		}

		protected string[] ReportSessionExpiredEx(Guid TabID, string ReportPath)
		{
			LoggedException xl3ex = new LoggedException(new Exception(GetExpiryMessage(ReportPath)));
			// The expiry message contains HTML markup, so it must not be encoded.
			xl3ex.EncodeMessage = false;
			xl3ex.Severity = LoggedException.ExceptionSeverity.Information;
			// The result is the message HTML, the EXPIRED marker, the tab id and the report path,
			// in that order.
			return new[] { xl3ex.GetHtmlErrorMessage(), "EXPIRED", TabID.ToString(), ReportPath };
		}

		protected string ReportSessionExpired(Guid TabID, string ReportPath)
		{
			LoggedException xl3ex = new LoggedException(new Exception(GetExpiryMessage(ReportPath)));
			xl3ex.EncodeMessage = false;
			xl3ex.Severity = LoggedException.ExceptionSeverity.Information;
			return "EXPIRED";
		}

		
		public static string GetExpiryMessage(string ReportPath)
		{
			var hasReportPath = !String.IsNullOrEmpty(ReportPath);

			var message = "Your session has expired.";
			// A reload link is offered only when there is a report to reload.
			if (hasReportPath)
			{
				message += "<br/>Please click <a class=\"xl3-expiryreload\">here</a> to reload your report.";
			}

			return message;
		}

		#region Parameters

		/// <summary>
		/// Convert the input parameter names and values into a ParameterCollection
		/// </summary>
		/// <param name="ParameterNames">The input parameters</param>
		/// <returns>The converted collection.</returns>
		private static ParameterCollection ConvertParameters(IList<string> ParameterNames, IList<object[]> ParameterValues, WebBook book)
		{
			// Returns null, not an empty collection, when there is nothing to convert.
			if (ParameterNames == null || ParameterValues == null ||
				ParameterNames.Count == 0 || ParameterValues.Count == 0) return null;

			ParameterCollection list = new ParameterCollection();
			// The values list is indexed in step with the names and must be at least as long.
			for (int i = 0; i < ParameterNames.Count; i++)
			{
				Parameter parameter = new Parameter(ParameterNames[i]);
				parameter.Values = ParameterValues[i];

				// Every parameter is recorded as original, including the control parameters that
				// are filtered out below.
				book.OriginalParameters.Add(parameter);

				if (parameter.Name != null)
				{
					// Names are matched case-insensitively; the cases below only adjust window or
					// view settings and are never passed on as workbook parameters.
					switch (parameter.Name.ToLower())
					{
						case "rep":
							continue; // don't set this as a workbook parameter, it contains a rewrite path not the actual path.
						case "dpi":
							continue; // don't set this as workbook parameter, it is used when printing
						case "closecopies":
							book.WindowInfo.CloseCopiesWhenOpened = string.Equals(parameter.Value, "true", StringComparison.InvariantCultureIgnoreCase);
							continue;
						case "xl3activeworksheetname":
							// The active sheet is set first so that a later active cell address is
							// evaluated against it.
							book.ActiveWorksheet =
								book.Worksheets[parameter.Value, StringComparison.CurrentCultureIgnoreCase];
							continue;
						case "xl3activecelladdress":
							Range range = book.ActiveWorksheet.EvaluateRange(parameter.Value);
							if (range == null)
								continue;

							book.ActiveWorksheet = range.Worksheet;
							book.LastActionInfo.LinkInfo = new ActionInfo.LinkInformation(range);

                            continue;
						case "defaulttargetframe":
							book.WindowInfo.Target = parameter.Value;
							continue;
						case "toolbar":
							bool show;
							// A value that cannot be parsed as a boolean is ignored, and the
							// current setting is kept.
							if (!bool.TryParse(parameter.Value, out show))
								continue;

							book.WindowInfo.DisplayToolbar = show;
							continue;
						case "sheettabs":
							bool showSheetTabs;
							if (!bool.TryParse(parameter.Value, out showSheetTabs))
								continue;

							book.Workbook.WindowInfo.DisplayWorkbookTabs = showSheetTabs;
							continue;
						case "horizontalscrollbar":
							bool horizontalScrollBar;
							if (!bool.TryParse(parameter.Value, out horizontalScrollBar))
								continue;

							book.Workbook.WindowInfo.DisplayHorizontalScrollBar = horizontalScrollBar;
							continue;
						case "verticalscrollbar":
							bool verticalScrollBar;
							if (!bool.TryParse(parameter.Value, out verticalScrollBar))
								continue;

							book.Workbook.WindowInfo.DisplayVerticalScrollBar = verticalScrollBar;
							continue;
					}

					list.Add(parameter);
				}
			}
			return list;
		}
		#endregion
	}
}
