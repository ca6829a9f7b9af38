/*
 * Prepares the portal page. ApplicationTitle joins the configured site title, or the "WebAppTitle"
 * string when none is configured, with the version in parentheses. A script block sets a global
 * baseurl to ApplicationUrl, and any failure is logged and written to the response.
 */
using System;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Core;

namespace SolreNix.Vue
{
    public partial class VuePortal : Page
    {
        protected string ApplicationTitle;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                var appTitle = AppSettings.WebSiteTitle ?? GetString("WebAppTitle");
                // Example: a title T and a version V give "T (V)".
                ApplicationTitle = appTitle + " (" + AppSettings.Version + ")";

                ClientScript.RegisterClientScriptBlock(typeof(VuePortal), "wbInit",
                    "<script>baseurl = \"" + ApplicationUrl + "\";\n</script>");
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }
    }
}
