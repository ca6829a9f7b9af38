/*
 * Base for scheduled alert jobs. Execute loads all subscriptions from a new repository. If any
 * match the subclass's AlertSubscriptionType, the enabled Threshold ones of that type go to
 * HandleAlert, which can send results through SendAlertEmail. Failures are logged and rethrown as
 * JobExecutionException so that Quartz records the run as failed.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using TalmeVio.Controller.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Web.Repository;

namespace TalmeVio.Web.Site.Scheduler
{
    internal abstract class AlertScheduleJob : ReportScheduleJob
    {
        internal abstract AlertSubscriptionType AlertSubscriptionType { get; }

        internal abstract Task HandleAlert(IJobExecutionContext context, IEnumerable<AlertSubscription> subs, Web.Repository.Repository repo);

        internal void SendAlertEmail(SubscriptionResult result)
        {
            // The recipient string is both the address and the display name, and MailAddress
            // throws FormatException for a malformed address.
            SendEmailImpl(new[] { new MailAddress(result.Recipient, result.Recipient) }, result.Title, true, result.Description, null);
        }

        /// <summary>
        /// Called by the scheduler service at the scheduled time to execute this job.
        /// </summary>
        /// <param name="context">Quartz context.</param>
        public override async Task Execute(IJobExecutionContext context)
        {
            try
            {
                OnJobStart(context);

                Web.Repository.Repository repo = new Web.Repository.Repository(null, true);

                var subs = repo.GetAllSubscriptions();

                // This test checks the type only, so HandleAlert may still get an empty sequence
                // when none of the matching subscriptions is enabled or of Threshold type. The
                // Where filter is lazy and runs only as HandleAlert enumerates it.
                if (subs.Any(s => s.SubscriptionType == AlertSubscriptionType))
                {
                    await HandleAlert(context, subs.Where(s =>
                        s.SubscriptionType == AlertSubscriptionType &&
                        s.IsEnabled &&
                        s.AlertType == AlertType.Threshold
                    ), repo);
                }
            }
            catch (Exception e)
            {
                (new LoggedException(e)).LogException();           
                throw new JobExecutionException(e);
            }
        }
    }
}
