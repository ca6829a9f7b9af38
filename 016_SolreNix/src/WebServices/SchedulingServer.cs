/*
 * One WCF operation passes a schedule name pattern to the shared SchedulerController instance,
 * inside a BeginRequest scope, so that the matching schedules run.
 */
using System.ServiceModel;
using System.ServiceModel.Activation;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Site;
using TalmeVio.Repository;
using TalmeVio.Web.Site.Scheduler;

namespace SolreNix.WebServices
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class SchedulingServer : TalmeVio.Web.Site.WebServices.WcfService, ISchedulingServer
    {
        public void RunSchedule(string ScheduleNameSearchPattern)
        {
            using (BeginRequest())
            {
                SchedulerController.Instance.RunSchedulesWithPattern(ScheduleNameSearchPattern);
            }
        }
    }
}
