using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Controller.Scheduling;
using TalmeVio.Model.Scheduling;
using TalmeVio.Repository;
using TalmeVio.Web.Core;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;


namespace TalmeVio.Web.Site.Scheduler
{
    /// <summary>
    /// Quartz scheduling controller
    /// </summary>
	public class SchedulerController
	{
		/// <summary>
		/// Set only in Initialise, so calling RunSchedulesWithPattern before Initialise has run
		/// throws on a null logger.
		/// </summary>
		private TalmeVioLogger _logger;
		/// <summary>
		/// Holds schedule group ids that UpdateJobs finds due within the last minute, so they can
		/// be triggered once the scheduler has left standby.
		/// </summary>
		private SchedulerControllerQueue _queuedjobs = new SchedulerControllerQueue();

		/// <summary>
		/// Allows only one UpdateJobs pass at a time
		/// </summary>
		private readonly SemaphoreSlim _updateJobsLock = new SemaphoreSlim(1, 1);

		/// <summary>
		/// The standard quartz factory
		/// </summary>
		private StdSchedulerFactory _factory;

		/// <summary>
		/// The scheduler to controll
		/// </summary>
		private IScheduler _scheduler;

		private SchedulerJobListener _jobListener;

		/// <summary>
		/// Used to get the list of schedules in the repository
		/// </summary>
		private TalmeVio.Web.Repository.Repository _repo;

		/// <summary>
		/// Indexed by month number minus one, so month 1 maps to "JAN" and month 12 to "DEC"; a
		/// value outside 1 to 12 throws.
		/// </summary>
		private string[] _months = new string[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

		/// <summary>
		/// Indexed by the numeric value of the weekly recurrence day, so 0 must mean Sunday and 6
		/// Saturday to match Quartz day names.
		/// </summary>
		private string[] _days = new string[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

		/// <summary>
		/// Address of the web portal application to use for triggering jobs
		/// </summary>
		private string _applicationURL;

		/// <summary>
		/// Key for the schedule information, used in jobs
		/// </summary>
		internal const string ScheduleKey = "schedule";
		/// <summary>
		/// Key for the application URL, used in jobs
		/// </summary>
		internal const string ApplicationUrlKey = "applicationurl";

		/// <summary>
		/// Fixed job id shared by every caller that looks up the repository change monitoring job.
		/// </summary>
		internal const string RepositoryChangedMonitoringJobID = "alert_BFB9EDFE-BFC0-41FA-A525-33D0757E21CD";

		internal async Task<dynamic> GetQueuedSendToJobs()
		{
			return SendToJob.GetQueuedRuns();
		}
		/// <summary>
		/// Internal method queue a new run
		/// </summary>
		/// <param name="path"></param>
		internal async void QueueSendToJob(string path, string name)
		{
			// Each queued run gets its own group, so repeated queues of the same name never
			// collide on job key.
			var runGuid = Guid.NewGuid().ToString();
			// The status entry is created before scheduling, so the run shows as Waiting until it
			// starts, or as Failed if scheduling fails.
			var statItem = SendToJob.UpdateRunStatus(runGuid, SendToJob.RunStatus.Waiting, "Queued");
			statItem.Name = name;

			try
			{
				var job = JobBuilder.Create<SendToJob>()
					.WithIdentity(name, runGuid)
					.Build();
				job.JobDataMap[ApplicationUrlKey] = _applicationURL;
				job.JobDataMap["Path"] = path;
				job.JobDataMap["RunID"] = runGuid;
				job.JobDataMap["name"] = name;

				await _scheduler.ScheduleJob(job, TriggerBuilder.Create()
					.StartNow()
					.Build());
			}
			catch (Exception ex)
			{
				new LoggedException(ex).LogException();
				SendToJob.UpdateRunStatus(runGuid, SendToJob.RunStatus.Failed, SendToJob.GetError(ex));
			}
		}

		/// <summary>
		/// Shifts only the hour field by the offset difference; minutes, days and other fields stay
		/// as they are, so a date boundary crossing is not carried over. With source +2h,
		/// destination 0h and hour 1, the result is hour 23.
		/// </summary>
		internal static string SwitchCronTimezone(string cron, TimeSpan srcOffset, TimeSpan destOffset)
		{
			string[] results = cron.Split(" ");
			// Index 2 is the hour field only in a six-or-seven-field Quartz expression that starts
			// with seconds.
			if (results.Length > 2 && results[2] != "*")
			{
				// We know its D M H
				int hour;
				if (Int32.TryParse(results[2], out hour))
				{
					// Do the conversion
					var td = srcOffset - destOffset;
					// The fixed date only carries the hour; the day is thrown away, so the result
					// always wraps into 0 to 23.
					var dt = new DateTime(2001, 1, 1, hour, 0, 0);
					// We want the timezone to be different so suptract the time from 
					// the destination
					var newdate = dt - td;
					results[2] = newdate.Hour.ToString();
				}
			}
			return string.Join(" ", results);
		}

		public async Task<List<dynamic>> GetStatus()
		{
			List<dynamic> result = new List<dynamic>();
			// Scheduler calls run under the impersonated identity, which matters for the
			// database-backed job store in cluster mode.
			using (new TemporaryIdentityImpersonator())
			{
				var running = await _scheduler.GetCurrentlyExecutingJobs();
				var groups = await _scheduler.GetPausedTriggerGroups();
				var groupNames = await _scheduler.GetJobGroupNames();
				foreach (string groupName in groupNames)
				{
					// get the job keys within the group
					var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupName));
					foreach (JobKey jobKey in jobKeys)
					{
						// Iterate over all jobs in all groups
						var jobName = jobKey.Name;
						var jobGroup = jobKey.Group;

						var job = await _scheduler.GetJobDetail(jobKey);
						var triggers = await _scheduler.GetTriggersOfJob(jobKey);
						// Only the first trigger of a job is reported.
						var trigger = triggers?.FirstOrDefault();
						var nextFireTime = trigger?.GetNextFireTimeUtc();
						var previousFireTime = trigger?.GetPreviousFireTimeUtc();

						string lastSendTime = "";
						string pattern = "";
						if (trigger is ICronTrigger cron)
						{
							// Natural representation
							pattern = cron.CronExpressionString;
						}
						// "lastrun" appears only if a job has written it into its data map;
						// otherwise the value stays empty.
						if (job.JobDataMap.ContainsKey("lastrun"))
						{
							lastSendTime = job.JobDataMap["lastrun"].ToString();
						}

						List<dynamic> nextweek = new List<dynamic>();
						if (trigger != null)
						{
							// Generate 8 datetimes for the next week and add to the list
							for (int d = 0; d <= 7; d++)
							{
								nextweek.Add(trigger.GetFireTimeAfter(DateTimeOffset.Now.AddDays(d)));
							}
						}

						// A job counts as running if any executing instance has the same key.
						var isRunning = running.Any(r => jobKey.Equals(r.JobDetail.Key));
						result.Add(new
						{
							JobName = jobName,
							Status = isRunning ? "RUNNING" : "Waiting",
							StartTimeUTC = nextFireTime,
							EndTimeUTC = previousFireTime,
							LastSendTime = lastSendTime,
							ScheduleName = jobGroup,
							Pattern = pattern,
							NextWeek = nextweek
						});
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Static accessor for the singleton scheduler instance
		/// </summary>
		public static SchedulerController Instance
		{
			get;
			set;
		}

		/// <summary>
		/// Created eagerly, so Instance is never null, but it cannot be used until Initialise has
		/// completed.
		/// </summary>
		static SchedulerController()
		{
			Instance = new SchedulerController();
		}
		/// <summary>
		/// Prepares the controller for scheduling, creating and configuring the required objects
		/// </summary>
		/// <param name="server"></param>
		/// <returns></returns>
		public async Task Initialise(HttpServerUtility server)
		{
			try
			{
				_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
				_logger.Information("Scheduler initialising");

				// Set the server of the job. This is used for translating server paths into filesystem paths
				// using MapPath and with headless option expanding web root.
				ReportScheduleJob.HttpServerUtil = server;

				//NOTE: This is here for DB MAINTENANCE: scheduler uses this only for the transaction log entries.
				LogController.SQLRepositoryConnectionString = AppSettings.SQLRepositoryConnectionString;
				// A null context is passed because initialisation runs outside any request.
				_repo = new TalmeVio.Web.Repository.Repository((HttpContext)null, true);
				if (_repo.IsFileRepository)
				{
					_logger.Information("Scheduler initialisation failed: file-based repository not supported");
					_repo = null;
					// Leaves _scheduler null, so later calls that use it will throw for file
					// repositories.
					return; // Can't schedule Jobs in a FileRepo,
				}
				if (AppSettings.IsAppService)
				{
					// if we are running as an App service then use the environment variable that MS have sent us
					_applicationURL = AppSettings.ApplicationUrl;
				}
				else
				{
					// Use the URL that the app is running on.
					_applicationURL = AppSettings.ApplicationUrl;
				}

				// Construct our scheduler
				_jobListener = new SchedulerJobListener();
				NameValueCollection props = new NameValueCollection();

				if (AppSettings.ScheduleCluster)
				{
					// Configure a cluster
					props["quartz.scheduler.instanceId"] = "AUTO"; // Doesn't work in IIS - each node needs a unique ID
					// Fixed in v3.2.4 https://github.com/quartznet/quartznet/pull/872#issuecomment-522582375

					// Configure for cluster mode
					props["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz";
					// Job data maps hold only strings when useProperties is true, which matters
					// for values such as AlertData placed in them.
					props["quartz.jobStore.useProperties"] = "true";
					props["quartz.jobStore.dataSource"] = "default";
					props["quartz.jobStore.tablePrefix"] = "QRTZ_";
					props["quartz.serializer.type"] = "binary";

					// Semaphore to use for DB locking
					props["quartz.jobStore.lockHandler.type"] = "Quartz.Impl.AdoJobStore.UpdateLockRowSemaphore, Quartz";


					props["quartz.dataSource.default.connectionString"] = AppSettings.SQLRepositoryConnectionString;
					// The supported DB are listed here:
					// https://github.com/quartznet/quartznet/blob/55f8e5d23951b758701e130dd598838ce569c027/src/Quartz/Impl/AdoJobStore/DbProvider.cs#L12
					props["quartz.dataSource.default.provider"] = "SqlServer";
				}

				// Schedule the jobs
				_factory = new StdSchedulerFactory(props);
				// Without ScheduleCluster the property set is empty, so Quartz falls back to its
				// default in-memory store and nothing persists across restarts.
				_scheduler = await _factory.GetScheduler();

				// The listener is registered before Start, so no job runs without it.
				_scheduler.ListenerManager.AddJobListener(_jobListener, GroupMatcher<JobKey>.AnyGroup());

				await _scheduler.Start();

				// Jobs are built only after Start, and UpdateJobs sets standby again while it
				// works.
				await UpdateJobs();

				// Handlers are attached only after the first UpdateJobs, so a schedule change
				// during start-up does not start a second concurrent update.
				SQLRepositoryController.SchedulesChanged += SQLRepositoryController_SchedulesChanged;
				SQLRepositoryController.RepositoryChanged += SQLRepositoryController_RepositoryChanged;
				SQLRepositoryController.CommentAdded += SQLRepositoryController_CommentAdded;

				// Database updating runs as an immediate job, so Initialise does not wait on it.
				await AddAndRunJob<DBUpdaterJob>(null);
			}
			catch (Exception ex)
			{
				// Every start-up failure is only logged, so the site keeps running without a
				// scheduler.
				new LoggedException(ex).LogException();
			}
		}

		/// <summary>
		/// Comments have been changed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private async void SQLRepositoryController_CommentAdded(object sender, EventArgs<int> e)
		{
			await AddAndRunJob<CommentAddedAlertJob>(e.Data);
		}

		/// <summary>
		/// The repository version has been updated in a file- or DB Repository 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e">added or deleted schedule</param>
		private async void SQLRepositoryController_RepositoryChanged(object sender, EventArgs<string> e)
		{
			await AddAndRunJob<RepositoryChangeAlertJob>(e.Data);
		}

		/// <summary>
		/// This job adds and then runs another job immediately, to avoid blocking the situtation where
		/// Alert triggers can be slow to run causing the scheduler to be slow to start.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="alertData"></param>
		/// <returns></returns>
		private async Task AddAndRunJob<T>(dynamic alertData) where T : IJob
		{
			// All alert jobs share one name, and a fresh group per call keeps each key unique.
			var job = JobBuilder.Create<T>()
						.WithIdentity("Repository alert monitoring job", Guid.NewGuid().ToString())
						.Build();
			job.JobDataMap[ApplicationUrlKey] = _applicationURL;
			job.JobDataMap["AlertData"] = alertData;
			await _scheduler.ScheduleJob(job, TriggerBuilder.Create()
				.StartNow() // Run now 
				.Build());
		}

		private async void SQLRepositoryController_SchedulesChanged(object sender, EventArgs<Schedule> e)
		{
			await UpdateJobs();
		}

		/// <summary>
		/// Shut down the scheduler
		/// </summary>
		public void ShutDown()
		{
			try
			{
				// Shutdown is not awaited, so this returns before jobs have stopped.
				if (_scheduler != null && !_scheduler.IsShutdown)
				{
					_scheduler.Shutdown();
				}

				// Only SchedulesChanged is detached; the RepositoryChanged and CommentAdded
				// handlers remain attached.
				SQLRepositoryController.SchedulesChanged -= SQLRepositoryController_SchedulesChanged;
			}
			catch (Exception ex)
			{
				// log the failure
				new LoggedException(ex).LogException();
			}
		}

		/// <summary>
		/// Cause a Job to be triggered immediately.
		/// </summary>
		/// <param name="groupID">The name of the schedule to be run</param>
		public async Task RunJob(string groupID)
		{
			// When a scheduled item is created it is put into it's own unique group, so find that
			var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupID));
			// With an unknown group, no keys match and nothing happens.
			foreach (JobKey jobKey in jobKeys)
			{
				// Trigger each instance of the schedule that exists
				await _scheduler.TriggerJob(jobKey);
			}
		}

		/// <summary>
		/// Find groups who match a pattern and run those schedules
		/// </summary>
		/// <param name="scheduleNameSearchPattern">A WildcardItem pattern</param>
		public void RunSchedulesWithPattern(string scheduleNameSearchPattern)
		{
			// Throws if Initialise never ran or stopped early.
			_logger.Information("{caller}: {pattern}", _logger.CallerName(), scheduleNameSearchPattern);
			// Fix the search pattern so we can permit a wildcard
			scheduleNameSearchPattern = Regex.Escape(scheduleNameSearchPattern).Replace("\\*", "*");
			var schedulesToRun = from s in _repo.GetSchedules()
								 where WildcardHelper.IsMatch(s.Name, scheduleNameSearchPattern, true)
								 select s;
			foreach (var schedule in schedulesToRun)
			{
				_logger.Debug("{caller} ({pattern}) triggering {name} {id}", _logger.CallerName(), scheduleNameSearchPattern, schedule.Name, schedule.Guid);
				// The run is not started here; it is saved to the repository, and the resulting
				// schedule change raises the event that leads UpdateJobs to pick it up.
				schedule.SetForImmediateRun();
				_repo.UpdateSchedule(schedule);
			}
		}

		/// <summary>
		/// Create, update or remove Jobs based on the changes in the schedules collection
		/// Also actions any Jobs that are supposed to be in flight, e.g. scheduled items just
		/// changed in SXLM.
		/// </summary>
		public async Task UpdateJobs()
		{
			await _updateJobsLock.WaitAsync();
			try
			{
				using (new TemporaryIdentityImpersonator())
				{
					// For multiple schedulers to work in a single database, the Scheduler library requires
					// one instance in Standby and then the next one run, and so on. I can't find any other
					// obvious way to handle the scenario where multiple web  servers or Virtual Directories connect
					// to the same DB
					await _scheduler.Standby();

					var schedules = _repo.GetSchedules();
					foreach (var sch in schedules.Where(s => s.Enabled))
					{
						try
						{
							var groupid = sch.Guid.ToString();
							var existing = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupid));

							// construct the CRON string
							var cronExpr = "";
							// Seconds since NextRunTime; negative means the run is still ahead.
							var timeTillFirstRun = DateTime.Now.Subtract(sch.NextRunTime).TotalSeconds; // positive if next run is overdue
							// DateTime.MaxValue is treated as "never run".
							var nextrunNotRun = sch.LastRunTime < sch.NextRunTime || sch.LastRunTime == DateTime.MaxValue;
							switch (sch.RecurrenceType)
							{
								case RecurrenceType.Daily:
									cronExpr = $"{(sch.FirstRunTime.Second).ToString()} {(sch.FirstRunTime.Minute).ToString()} {(sch.FirstRunTime.Hour).ToString()} */{sch.RecurEvery.ToString()} * ?";
									break;
								case RecurrenceType.Monthly:
								{
									var days = string.Join(",", sch.MonthlyRecurrenceDays.Select(d => d.ToString()));
									// Replace the last-day-of-month magic number with the QUARTZ.NET equivalent
									days = days.Replace("32", "L");
									// The trailing "*" fills the optional year field.
									cronExpr = $"{(sch.FirstRunTime.Second).ToString()} {(sch.FirstRunTime.Minute).ToString()} {(sch.FirstRunTime.Hour).ToString()} {days} {string.Join(",", sch.MonthlyRecurrenceMonths.Select(d => _months[d - 1]))} ? *";
									break;
								}
								case RecurrenceType.Weekly:
									cronExpr = $"{(sch.FirstRunTime.Second).ToString()} {(sch.FirstRunTime.Minute).ToString()} {(sch.FirstRunTime.Hour).ToString()} ? * {string.Join(",", sch.WeeklyRecurrenceDays.Select(d => _days[(int)d]))} *";
									break;
							}

							ITrigger trigger = null;
							if (cronExpr.Length > 0)
							{
								// An overdue recurring schedule moves to its next future time
								// before the trigger starts.
								if (timeTillFirstRun > 0)
								{
									sch.UpdateNextRunTime();
								}
								// Use the time we should have run to ensure we don't skip the next run
								var startdate = sch.NextRunTime;
								trigger = TriggerBuilder.Create()
							   .WithIdentity("scheduleTigger", groupid)
							   .StartAt(startdate)
							   .WithCronSchedule(cronExpr)

							   .Build();
							}
							else if (timeTillFirstRun < 60 & nextrunNotRun)
							{
								// Run once
								_logger.Debug("{caller} run now scheduling {name} ({jobId})", _logger.CallerName(), sch.Name, sch.Guid);
								trigger = TriggerBuilder.Create()
								   .WithIdentity("scheduleTrigger", groupid)
								   .StartAt(sch.NextRunTime)
								   .Build(); // a new transient job trigger
								// Marking the run as done stops the next pass from scheduling it
								// again. This change is not saved to the repository here.
								sch.LastRunTime = System.DateTime.Now.AddSeconds(-1);
							}

							// Runs even when trigger is null, so the job is still created durably
							// with no trigger.
							await AddOrUpdateTrigger<ReportScheduleJob>(sch.Name, groupid, existing, cronExpr, trigger);
							// Recurring schedules missed by up to a minute are queued to run once
							// after standby ends. The test uses the time taken before
							// UpdateNextRunTime.
							if (timeTillFirstRun <= 60 && timeTillFirstRun >= 0 && nextrunNotRun &&
								sch.RecurrenceType != RecurrenceType.None)
							{
								_queuedjobs.EnqueueJob(groupid);
							}
						}
						catch (Exception ex)
						{
							new LoggedException(ex).LogException();
						}
					}


					var knownGroups = new HashSet<string>();
					var disabledGroups = new HashSet<string>();
					// All schedules, both enabled and disabled, count as known; disabled groups
					// are deleted next.
					schedules.ForEach(sch =>
					{
						knownGroups.Add(sch.Guid.ToString());
						if (!sch.Enabled)
						{
							disabledGroups.Add(sch.Guid.ToString());
						}
					});

					// handle Router schedules migration 
					await UpdateSendToJobs(knownGroups);

					// Delete any groups we don't know about or are disabled e.g. removed or turned off
					var groupNames = await _scheduler.GetJobGroupNames();
					// Any other job group is deleted, except non-durable one-off jobs such as alert
					// and queued SendTo jobs that are still waiting in their GUID groups.
					foreach (string groupName in groupNames)
					{
						// get the job keys within the group
						var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupName));
						foreach (JobKey jobKey in jobKeys)
						{
							var group = jobKey.Group;

							var detail = await _scheduler.GetJobDetail(jobKey);
							if (detail != null && !detail.Durable)
							{
								continue;
							}

							// Delete all jobs in group where the group is a schedulr id we don't know or know to be disabled
							if (!knownGroups.Contains(group) || disabledGroups.Contains(group))
							{
								await _scheduler.DeleteJob(jobKey);
							}
						}
					}
					await _scheduler.Start();
					var jobId = _queuedjobs.GetNextJob();
					// Queued runs fire only after Start, so they are not held by standby.
					while (jobId != null)
					{
						await RunJob(jobId);
						_queuedjobs.MarkJobComplete(jobId);
						jobId = _queuedjobs.GetNextJob();
					}
				}
			}
			catch (Exception ex)
			{
				new LoggedException(ex).LogException();
			}
			finally
			{
				_updateJobsLock.Release();
			}
		}

		private async Task<IJobDetail> AddOrUpdateTrigger<T>(string name, string groupid, IReadOnlyCollection<JobKey> existing, string cronExpr, ITrigger trigger, Action<IJobDetail> configureJob = null) where T : IJob
		{
			IJobDetail result;

			// Only the first job in an existing group is updated.
			if (existing.Any())
			{
				// Update, possible changed name etc
				result = await _scheduler.GetJobDetail(existing.First());
				configureJob?.Invoke(result);
				if (configureJob != null)
				{
					await _scheduler.AddJob(result, true);
				}
				
				if (trigger != null)
				{
					// See if the existing job has the trigger we have just generated
					var existingtriggers = await _scheduler.GetTriggersOfJob(result.Key);
					if (existingtriggers.Any())
					{
						// Get any general trigger in case we find nothing else - future-proofing
						var t = existingtriggers.FirstOrDefault();

						// See if the cron expressions match and if not reschedule
						if (t is ICronTrigger cron)
						{
							// Cron expressions are compared without regard to case; rescheduling
							// only on a change keeps the trigger's fire history intact.
							if (cron.CronExpressionString?.ToLower() != cronExpr.ToLower())
							{
								await _scheduler.RescheduleJob(cron.Key, trigger);
							}
						}
						else if (t != null)
						{
							// Reschedile anyway
							await _scheduler.RescheduleJob(t.Key, trigger);
						}
					}
					else
					{
						// No triggers for the existing schedule.  Trigger key may no longer be valid, delete it.
						var schedJobKey = trigger.JobKey ?? result.Key;
						if (schedJobKey != null && await _scheduler.CheckExists(schedJobKey))
						{
							await _scheduler.DeleteJob(schedJobKey);
						}
						await _scheduler.ScheduleJob(result, trigger);
					}
				}
			}
			else
			{
				// New schedule
				result = JobBuilder.Create<T>()
					.WithIdentity(name, groupid)
					.StoreDurably() // Had to do this because the program was crashing when a schedule completed if 
					// trigger set on the job, not the schedule.  Maybe better to do this than rescedule each time though.
					.Build();
				result.JobDataMap[ApplicationUrlKey] = _applicationURL;
				result.JobDataMap[ScheduleKey] = groupid;
				
				configureJob?.Invoke(result);
				
				if (trigger != null)
				{
					await _scheduler.ScheduleJob(result, trigger);
				}
			}
			// Written again after configureJob so the schedule key always wins. On an existing job
			// this changes only the local copy and is not stored.
			result.JobDataMap[ScheduleKey] = groupid;

			return result;
		}

		private async Task UpdateSendToJobs(HashSet<string> knownGroups)
		{
			var schedules = _repo.GetSendToSchedules();
			// Scheduled run statuses are rebuilt from scratch on every update.
			SendToJob.ClearScheduledRuns();
			foreach (var sch in schedules)
			{
				var groupid = sch.Guid.ToString();
				var existing = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(groupid));
				try
				{
					var trigger = TriggerBuilder.Create()
						.WithIdentity("runToScheduleTrigger", groupid)
						.WithCronSchedule(sch.CRON)
						.Build();
					var sendToJob = await AddOrUpdateTrigger<SendToJob>("SendTo " + groupid, groupid, existing, sch.CRON, trigger, (IJobDetail job) =>
					{
						job.JobDataMap["RunID"] = groupid;
						job.JobDataMap["Path"] = sch.Path;
					});

					var triggers = await _scheduler.GetTriggersOfJob(sendToJob.Key);
					var t = triggers.FirstOrDefault();
					var sts = SendToJob.UpdateRunStatus(groupid, SendToJob.RunStatus.Waiting, "Queued");
					sts.IsScheduled = true;
					SendToJob.UpdateNextRunTime(t, sts);
					sts.Name = sch.Name;
					// The next run time comes from the newly built trigger, which is not yet
					// stored, so it reflects the current cron expression.
					var nextrun = trigger.GetNextFireTimeUtc();
					if (nextrun.HasValue)
					{
						sts.StartTime = nextrun.Value.LocalDateTime;
					}

					// Added only on success; a schedule whose cron fails gets no job and may be
					// deleted.
					knownGroups.Add(groupid);
				}
				catch (Exception ex)
				{
					// log the failure
					new LoggedException(ex).LogException();
				}
			}
		}
	}
}
