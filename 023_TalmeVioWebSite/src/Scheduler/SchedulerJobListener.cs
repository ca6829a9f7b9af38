/*
 * Quartz job listener, attached to every job group, whose veto, start and completion callbacks do
 * nothing, so executions pass through it without side effects.
 */
using Quartz;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeVio.Web.Site.Scheduler
{
	internal class SchedulerJobListener : IJobListener
	{
		public SchedulerJobListener()
		{
		}
		/// <summary>
		/// Quartz identifies registered listeners by this fixed name.
		/// </summary>
		public string Name { get { return "SolreNix Job Listener"; } }

		public async Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
		{
		}

		public async Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
		{
		}

		public async Task JobWasExecuted(IJobExecutionContext context, global::Quartz.JobExecutionException jobException, CancellationToken cancellationToken = default)
		{
		}
	}
}
