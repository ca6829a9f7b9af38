/*
 * Checks each repository alert subscription against the subscriber's directory memberships and
 * emails any result. For every subscription it loads the user's schedule details, gathers the IDs
 * of the user's memberships through Microsoft Graph, and passes them to the repository along with
 * the report id from the job data. One Graph client is shared across the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Quartz;
using RepositoryUser = TalmeVio.Model.Scheduling.RepositoryUser;
using AlertSubscription = TalmeVio.Model.Subscriptions.AlertSubscription;
using TalmeVio.Model.Subscriptions;
namespace TalmeVio.Web.Site.Scheduler
{
    internal class RepositoryChangeAlertJob: AlertScheduleJob
    {
        internal override AlertSubscriptionType AlertSubscriptionType => AlertSubscriptionType.Repository;

        internal override async Task HandleAlert(IJobExecutionContext context, IEnumerable<AlertSubscription> subs, TalmeVio.Web.Repository.Repository repo)
        {
            // The as cast leaves reportid null when the entry is missing or is not a string.
            string reportid = context.JobDetail.JobDataMap["AlertData"] as string;
            GraphServiceClient graph = null;
            foreach (AlertSubscription sub in subs)
            {
                // Created only once a subscription exists, so an empty list makes no Graph call.
                if (graph == null)
                {
                    graph = await ReportScheduleJob.GetMSGraphClient();
                }
                RepositoryUser user = repo.GetScheduleUserDetails(sub.UserId);

                // Every page of memberships is read so that all groups are passed on.
                var memberOfPage = await graph.Users[user.EmailAddress].MemberOf.Request().GetAsync();
                List<string> memberOfIds = memberOfPage.Select(m => m.Id).ToList();
                while (memberOfPage.NextPageRequest != null)
                {
                    memberOfPage = await memberOfPage.NextPageRequest.GetAsync();
                    memberOfIds.AddRange(memberOfPage.Select(m => m.Id));
                }
                SubscriptionResult res = repo.GetAlertSubscriptionResult(reportid, sub, memberOfIds);
                // A null result means no alert is due, so no email is sent.
                if (res != null)
                {
                    this.SendAlertEmail(res);
                }
            }   
        }
    }
}
