/*
 * Comment alert job that reads an end id from the job data and emails each comment result the
 * repository returns for it.
 */
using Quartz;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalmeVio.Collections;
using TalmeVio.Model.Subscriptions;

namespace TalmeVio.Web.Site.Scheduler
{
    internal class CommentAddedAlertJob : AlertScheduleJob
    {
        internal override AlertSubscriptionType AlertSubscriptionType => AlertSubscriptionType.Comments;

        internal override async Task HandleAlert(IJobExecutionContext context, IEnumerable<AlertSubscription> subs, Web.Repository.Repository repo)
        {
            int endId = (int)context.JobDetail.JobDataMap["AlertData"];
            // The window runs from the id before endId up to endId, so an AlertData of 42 queries
            // from 41 to 42.
            OverridableList<SubscriptionResult> newComments = repo.GetCommentAlertResults(endId-1, endId);
            foreach (SubscriptionResult newComment in newComments)
            {
                SendAlertEmail(newComment);
            }
        }
    }
}
