using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Permissions;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Widgets;
using TalmeVio.Web.Security;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// The TalmeVio presentation layer is containerless and is being extracted out of ASP.NET.  For now, this interface
    /// gives direct access to ASP.NET context objects, without making this layer dependent on ASP.NET directly.
    /// Only ASP.NET specific types are used and any presentation layer types used must be in dependent libraries.
    /// </summary>
    public interface IContext : IDisposable
    {

        /// <summary>
        /// Data engine shared by the workbooks in this request.
        /// </summary>
        DataEngine DataEngine
        {
            get;
        }


        HttpRequest Request
        {
            get;
        }

        HttpResponse Response
        {
            get;
        }

        /// <summary>
        /// Server, Session, Application and User carry a LinkDemand, so every direct caller needs
        /// at least Minimal ASP.NET hosting permission.
        /// </summary>
        HttpServerUtility Server
        {
            [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
            get;
        }


        HttpSessionState Session
        {
            [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
            get;
        }


        HttpApplicationState Application
        {
            [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
            get;
        }

        /// <summary>
        /// True when the request is a postback from a page already shown.
        /// </summary>
        bool IsPostBack
        {
            get;
        }


        /// <summary>
        /// Gets information about the user for whom the current HTTP request is being processed.
        /// </summary>
        IPrincipal User
        {
            [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
            get;
        }


        /// <summary>
        /// Per-user data for the signed-in user.
        /// </summary>
        UserData UserData
        {
            get;
        }

        /// <summary>
        /// Gets information about the culture of the current thread.
        /// </summary>
        CultureInfo CurrentCulture
        {
            get;
        }

        /// <summary>
        /// Allows passwords to be passed from one connection to another.
        /// </summary>
        List<UserPassword> UserPasswords
        {
            get;
        }

        /// <summary>
        /// Allows Database passwords to be passed from one connection to another.
        /// </summary>
        List<UserPassword> DBUserPasswords
        {
            get;
        }

        /// <summary>
        /// Allows SQL passwords to be passed from one connection to another.
        /// </summary>
        List<UserPassword> SqlUserPasswords
        {
            get;
        }

        /// <summary>
        /// Tells whether the named feature is allowed for the current user.
        /// </summary>
        bool IsAllowed(string Feature);

        /// <summary>
        /// Builds a URL for the report at Path rendered at Dpi with the given parameter values.
        /// </summary>
        string GenerateReportUrl(string Path, int Dpi, Dictionary<string, string> Parameters);

        string ApplicationUrl
        {
            get;
        }

        /// <summary>
        /// Authentication tokens held for web connections.
        /// </summary>
        WebAuthenticationCache WebAuthTokens { get; }

    }



    /// <summary>
    /// Context that can also add extensions to a workbook after it is created.
    /// </summary>
    public interface IExtensionContext : IContext, IDisposable
    {
        void CreateExtensions(WebBook Book);
    }
}
