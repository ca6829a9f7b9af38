using System;
using Newtonsoft.Json;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio;
using TalmeVio.Data.Access;
using TalmeVio.Identity;
using TalmeVio.Web;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.MvcShim;
using TalmeVio.Extensions;

namespace SolreNix.WebForm {
    /// <summary>
    /// 'Page' that handles logging out.
    /// </summary>
    public partial class Logout : TalmeVio.Web.Site.WebControls.Page {

        #region Properties

        /// <summary>
        /// Serialises the value of the external logout URL setting.
        /// </summary>
        protected string ExternalLogoutUrl {
            // Serialised through JavaScript.WriteObject so the markup can drop the setting
            // straight into a script literal.
            get { return JavaScript.WriteObject(AppSettings.ExternalLogoutUrl); }
        }

        /// <summary>
        /// Serialises the value of the external logout URL must navigate setting.
        /// </summary>
        protected string ExternalLogoutUrlMustNavigate {
            get { return JavaScript.WriteObject(AppSettings.ExternalLogoutUrlMustNavigate); }
        }

        /// <summary>
        /// Serialises whether Basic Authentication credentials should be cleared when logging out.
        /// </summary>
        protected string ClearAuth {
            // Clearing is only requested when the site uses Basic authentication and the
            // force-invalid-credentials setting is on; otherwise the client gets false.
            get { return JavaScript.WriteObject(AppSettings.AuthenticationType == "Basic" && AppSettings.ForceInvalidBasicCredentialsOnLogout); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Handles servicing a request to the Logout page.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e) {
            try {
                // The open workbook is closed before the data engine is disposed, so the engine is
                // still alive while the workbook shuts down.
                AjaxCallback.CloseWorkbook(this, true, null); // close the workbook
                try {
                    DataEngine.Dispose();
                }
                catch (ConnectionException) {
                    // Expected on recently deleted sessions, as no data has been returned but the database/credentials hasn't been checked
                }

                // Only one logout route runs: the App Service auth endpoint, then OIDC
                // end-session, then a local message page.
                if (AppSettings.IsAppService) {
                    //Logout of Azure Authentication session
                    Response.Redirect("/.auth/logout", false);
                }
                else if (AppSettings.AuthSsoType == "OIDC") {
                    // if we're logging out using OpenIDConnect, get the parameters we need for the endpoint
                    var ticket = Context.Session["IdentityProviderUser"] as IdentityProviderUser;
                    // Without a stored identity provider ticket there is no id token to hint with,
                    // so OIDC logout falls through to the plain session abandon below.
                    if (ticket != null && !ticket.Ticket.IsNullOrEmpty()) {
                        var oidcConfig = AuthPageBase.OidcConfig;
                        // The ticket holds the serialised token response; its IdToken is sent as
                        // id_token_hint so the provider can identify the session to end.
                        var tokenInfo = JsonConvert.DeserializeObject<OAuthTokenInfo>(ticket.Ticket);
                        // if we can logout
                        if (oidcConfig != null &&
                            !oidcConfig.EndSessionEndpoint.IsNullOrEmpty() &&
                            !tokenInfo.IdToken.IsNullOrEmpty()) {
                            // redirect to the end session endpoint so the user is signed out
                            string idTokenHint = oidcConfig.EndSessionEndpoint + "?id_token_hint=" + HttpUtility.UrlEncode(tokenInfo.IdToken);

                            // abandon session now rather than after Response.Redirect, since this interrupts execution wthin the page (Response.End) without the finally being executed
                            Session.Abandon();

                            // redirect to the end session endpoint
                            Response.Redirect(idTokenHint, true);
                        }
                    }
                }
                else {
                    // A reason of EXPIRED in the query string picks the expiry wording; any other
                    // value, or none, gives the normal logout message.
                    string message;
                    if (Request.QueryString["reason"] == "EXPIRED")
                        message = "Session expired so you have been logged out.";
                    else
                        message = "You have logged out successfully...";
                    // The message is wrapped in an Information-severity LoggedException only to
                    // reuse its HTML error formatting for display.
                    LoggedException le = new LoggedException(new Exception(message));
                    le.Severity = LoggedException.ExceptionSeverity.Information;
                    Response.Write(le.GetHtmlErrorMessage());
                    le = null;
                }
                // Reached on the App Service and message paths; the OIDC redirect above ends the
                // response before getting here.
                Session.Abandon();
            }
            catch (Exception ex) {
                // Any failure during logout is logged and written to the response rather than
                // surfacing as an unhandled error.
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }
        #endregion
    }
}
