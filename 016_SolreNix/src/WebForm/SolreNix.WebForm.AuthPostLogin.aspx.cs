/*
 * Handles the page reached after an App Service login: it runs the login handling with the SQL
 * repository settings and, if that succeeds, redirects to the "ret" path when it lies under this
 * application's URL.
 */
namespace SolreNix.WebForm
{
    using System;
    using System.Diagnostics;
    using TalmeVio.Web;

    public partial class AuthPostLogin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            System.Diagnostics.Trace.TraceInformation("In AuthPostLogin.aspx");
            var ssoReturnPath = this.Request["ret"];

            if (Auth.HandleAppServiceLogin(TalmeVio.Web.Core.AppSettings.SQLRepositoryConnectionString, null, TalmeVio.Web.Core.AppSettings.AppServiceUserClaim))
            {
                if (ssoReturnPath != null && ssoReturnPath.StartsWith(Path.GetApplicationUrl(Request).TrimEnd('/') + "/"))
                {
                    Response.Redirect(ssoReturnPath);
                }
            }
        }
    }
}
