/*
 * Base class for the site's user controls. Almost every context property, including the data
 * engine, open workbooks, user data, culture, localized strings and credential lists, is forwarded
 * to the hosting page by casting Page to WebControls.Page. The forwarded values are also exposed
 * through the IContext and IReportContainer interfaces. Only DataEngine works without a page, by
 * reading the session instead; the other forwarding members need the control to sit on a
 * WebControls.Page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Security;
using DE = TalmeVio.Data.DataEngine;

namespace TalmeVio.Web.Site.WebControls {
	public class UserControl : System.Web.UI.UserControl, TalmeVio.Web.Mvc.Model.IContext, System.IDisposable, IReportContainer {
		#region Member variables

		protected TalmeVio.ITalmeVioLogger _logger;
		/// <summary>
		/// The value -1 means the language has not been read yet, and LangID then takes it from the
		/// page on first use.
		/// </summary>
		private int _langID = -1;

        /// <summary>
        /// A parameterless constructor lets ASP.NET create the control; it takes the logger from
        /// the current service provider.
        /// </summary>
        public UserControl() : this(TalmeVio.ServiceProvider.Current.GetInstance<TalmeVio.ITalmeVioLogger>())
        {
        }

		public UserControl(TalmeVio.ITalmeVioLogger logger) : base()
		{
			_logger = logger;
		}

        #endregion
        #region Calling Show_Report.aspx

        public string GenerateReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters)
        {
            return WebControls.Page.GetReportUrl(Path, Dpi, Parameters);
        }

        public string GetClientIncludePath(string Path)
        {
            return WebControls.Page.GetClientIncludePath(Path);
        }

        /// <summary>
        /// Unlike GetClientIncludePath, this uses only the include file name, prefixed with the
        /// cached application URL.
        /// </summary>
        public string GetClientIncludePathWithAppURL(string Path)
        {
            return ApplicationUrl + WebControls.Page.GetClientIncludeFileName(Path);
        }

        /// <summary>
        /// Root application URL
        /// </summary>
        public string ApplicationUrl
        {
            get
            {
                // The URL is computed once per control instance. A null result from
                // GetApplicationUrl is not cached, so it would be recomputed on every access.
                if (baseurl == null)
                    baseurl = GetApplicationUrl();
                return baseurl;
            }
        }

        /// <summary>
        /// Virtual so subclasses can build the root URL differently from the request-based default.
        /// </summary>
        protected virtual string GetApplicationUrl()
        {
            return Path.GetApplicationUrl(Request);
        }

        private string baseurl;

        protected void FixImageUrls(params HtmlImage[] images)
        {
            foreach (var img in images)
            {
                // The prefix is simply prepended, so calling this twice on the same image adds the
                // application URL twice.
                img.Src = ApplicationUrl + img.Src;
            }
        }

        #endregion
        #region User data
        protected DE m_DataEngine;

        public DE DataEngine
        {
            get
            {
                // Falls back to the session entry when the control is not yet on a page, so the
                // data engine can be reached before the control is added to one.
                if (this.Page == null)
                {
                    return (DE)Context.Session[WebControls.Session.DataEngine];
                }
                else
                {
                    return ((WebControls.Page)Page).DataEngine;
                }
            }
        }

        public Dictionary<Guid, MvcWorkbook> OpenWorkbooks
        {
            get
            {
                return ((WebControls.Page)Page).OpenWorkbooks;
            }
        }

        public Dictionary<Guid, AnalyticsMvcBook> OpenAnalyticsbooks
        {
            get
            {
                return ((WebControls.Page)Page).OpenAnalyticsbooks;
            }
        }

        /// <summary>
        /// The current user
        /// </summary>
        public System.Security.Principal.IPrincipal User
        {
            get
            {
                // Taken from the HTTP context, not the page, so it works without a
                // WebControls.Page host.
                return Context.User;
            }
        }

        public TalmeVio.Web.Security.UserData UserData
        {
            get
            {
                return ((WebControls.Page)Page).UserData;
            }
        }

        public CultureInfo CurrentCulture
        {
            get
            {
                return ((WebControls.Page)Page).CurrentCulture;
            }
        }
        #endregion
        #region Localization

        public string GetString(string str)
        {
            return ((WebControls.Page)Page).GetString(str);
        }

        /// <summary>
        /// The static overload needs the language id passed in explicitly, because it has no page
        /// to ask.
        /// </summary>
        public static string GetString(string str, int lng)
        {
            return WebControls.Page.GetString(str, lng);
        }

        public void SetString(HtmlControl ctrl, string attrName)
        {
            ((WebControls.Page)Page).SetString(ctrl,attrName);

        }
        public void SetString(CheckBox ctrl)
        {
            ((WebControls.Page)Page).SetString(ctrl);
        }
        public void SetString(Button ctrl)
        {
            ((WebControls.Page)Page).SetString(ctrl);
        }
        public void SetString(Label ctrl)
        {
            ((WebControls.Page)Page).SetString(ctrl);
        }
        public void SetString(HtmlSelect ctrl)
        {
            ((WebControls.Page)Page).SetString(ctrl);
        }
        public void SetString(DropDownList ctrl)
        {
            ((WebControls.Page)Page).SetString(ctrl);
        }

        protected int LangID
        {
            get {
                // The page's value is read once and then cached. After SetLangID the page is no
                // longer consulted, unless the value is set back to -1.
                if (_langID == -1)
                    _langID = ((WebControls.Page)Page).LangID;
                return _langID; 
            }
        }

        public void SetLangID(int lang)
        {
            _langID = lang;
        }

        #endregion
        #region Server settings and properties

        /// <summary>
        /// Username/password pairs for connecting to databases. 
        /// </summary>
        public List<UserPassword> UserPasswords 
        {
            get
            {
                return ((WebControls.Page)Page).UserPasswords;
            }
        }

        /// <summary>
        /// Secondary Username/password pairs for connecting to databases. 
        /// </summary>
        public List<UserPassword> DBUserPasswords 
        {
            get
            {
                return ((WebControls.Page)Page).DBUserPasswords;
            }
        }

        /// <summary>
        /// Username/password pairs for connecting to SQL databases. 
        /// </summary>
        public List<UserPassword> SqlUserPasswords 
        {
            get
            {
                return ((WebControls.Page)Page).SqlUserPasswords;
            }
        }

        public TalmeVio.Model.WebAuthenticationCache WebAuthTokens
        {
            get
            {
                return ((WebControls.Page)Page).WebAuthTokens;
            }
        }

        #endregion

        public bool IsAllowed(string Feature)
        {
            // Permission is checked against the page's user data for a feature built from the
            // given name and an empty second argument.
            return Permissions.IsAllowed(UserData, new TalmeVio.Web.Security.Feature(Feature, ""));
        }

        /// <summary>
        /// Explicit interface members return the same page dictionaries, typed as IDictionary.
        /// </summary>
        IDictionary<Guid, MvcWorkbook> IReportContainer.OpenWorkbooks
        {
            get
            {
                return OpenWorkbooks;
            }
        }

        IDictionary<Guid, AnalyticsMvcBook> IReportContainer.OpenAnalyticsbooks
        {
            get
            {
                return OpenAnalyticsbooks;
            }
        }

        /// <summary>
        /// Each IContext member maps to the control's own inherited Request, Response, Server,
        /// Session, Application and IsPostBack.
        /// </summary>
        HttpRequest IContext.Request => Request;

        HttpResponse IContext.Response => Response;

        HttpServerUtility IContext.Server => Server;

        HttpSessionState IContext.Session => Session;

        HttpApplicationState IContext.Application => Application;

        bool IContext.IsPostBack => IsPostBack;


    }
}
