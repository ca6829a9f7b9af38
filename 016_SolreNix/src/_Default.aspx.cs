/*
 * Code-behind for the default page: Page_Load rejects users without the "system" permission,
 * builds the displayed title, then either transfers to the Vue portal or, for IE8 in compatibility
 * mode, swaps the top frame for a notice. The notice's button reverses that swap, and errors are
 * logged and written to the response.
 */
using System;
using System.Threading;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Security;

namespace SolreNix
{
    public partial class _Default : Page
    {
        /// <summary>
        /// Stays null if the permission check throws before it is set.
        /// </summary>
        protected string ApplicationTitle;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (!Permissions.IsAllowed("system"))
                {
                    throw new UnauthorizedAccessException("You do not have access to SolreNix.");
                }

                string title = AppSettings.WebSiteTitle ?? GetString("WebAppTitle");
                // For example, title "Site" and version 2.1 give "Site (2.1)".
                ApplicationTitle = title + " (" + AppSettings.Version.ToString() + ")";

                if (AppSettings.UseNewPortal)
                {
                    // Server.Transfer ends the request by throwing ThreadAbortException, which the
                    // empty catch absorbs so it is not logged as an error.
                    Server.Transfer("~/Vue/VuePortal.aspx");
                    return;
                }
                else if (TalmeVio.Web.Browser.IsIE8InCompatibilityMode(Request.Browser))
                {
                    SolreNixTopFrame.Visible = false;
                    CompatMode.Visible = true;
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Shows the top frame and hides the notice again.
        /// </summary>
        protected void CompatModeOKButton_Click(object sender, EventArgs e)
        {
            SolreNixTopFrame.Visible = true;
            CompatMode.Visible = false;
        }
    }
}
