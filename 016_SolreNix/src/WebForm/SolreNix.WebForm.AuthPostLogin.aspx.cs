namespace SolreNix.WebForm
{
    using System;
    using System.Diagnostics;
    using SolreNix;

    public partial class AuthPostLogin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            System.Diagnostics.Trace.TraceInformation("In AuthPostLogin.aspx");
            var ssoReturnPath = this.Request["ret"];

            if (Auth.HandleAppServiceLogin(SolreNix.Core.AppSettings.SQLRepositoryConnectionString, null, SolreNix.Core.AppSettings.AppServiceUserClaim))
            {
                if (ssoReturnPath.StartsWith(Path.GetApplicationUrl(Request)))
                {
                    Response.Redirect(ssoReturnPath);
                }
            }
        }
    }
}
