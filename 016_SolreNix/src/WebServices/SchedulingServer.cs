using System.ServiceModel;
using System.ServiceModel.Activation;
using SolreNix.Mvc;
using SolreNix.Mvc.Controller;
using SolreNix.Site;
using TalmeVio.Repository;
using SolreNix.Site.Scheduler;

namespace SolreNix.WebServices
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class SchedulingServer : SolreNix.Site.WebServices.WcfService, ISchedulingServer
    {
        /// <summary>
        /// All schedules whose names match the pattern are run inside one request scope, so
        /// controller state is set up and released around the run.
        /// </summary>
        public void RunSchedule(string ScheduleNameSearchPattern)
        {
            using (BeginRequest())
            {
                SchedulerController.Instance.RunSchedulesWithPattern(ScheduleNameSearchPattern);
            }
        }
    }
}
