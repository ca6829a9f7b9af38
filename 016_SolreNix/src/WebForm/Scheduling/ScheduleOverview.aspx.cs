/*
 * Guards the scheduling overview page. Page_Load throws when the licence lacks scheduling or the
 * user lacks the "scheduling" permission, and the catch logs the error and writes it to the
 * response.
 */
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Security;
using TalmeVio.Web.Licensing;
using System;

namespace SolreNix.WebForm.Scheduling
{
    public partial class ScheduleOverview : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (!LicenseCheck.HasScheduling)
                    throw new Exception("Scheduling disabled.");
                if (!Permissions.IsAllowed("scheduling"))
                    throw new Exception("Access Denied.");
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }
    }
}
