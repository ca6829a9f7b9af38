/*
 * Lists every schedule from the repository, ordered by name, as li items in the schedules element.
 * Each item carries the schedule's guid, an icon chosen by its Enabled flag and a text title. The
 * title gives the next run time (for enabled schedules only) and the last run time. Report
 * schedules also get report and recipient counts. Last-run data is fetched once through
 * GetRunResults and reused for every schedule in the same request.
 */
using System;
using System.Linq;
using TalmeVio.Web.Repository;
using TalmeVio.Model.Scheduling;
using System.Web.UI;
using TalmeVio.Collections;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using static TalmeVio.Web.Path;
using TalmeVio.Repository;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class SchedulePicker : TalmeVio.Web.Site.WebControls.UserControl
	{
		/// <summary>
		/// Cache of run results keyed by schedule guid, filled on the first GetRunResults call.
		/// </summary>
		private Dictionary<Guid, ScheduleRunResult> _runResults = null;

		protected void Page_Load(object sender, EventArgs e)
		{
			Repository repository = new Repository();
			foreach (Schedule s in repository.GetSchedules().OrderBy(s => s.Name))
			{
				HtmlGenericControl li = new HtmlGenericControl("li");
				li.Attributes["guid"] = s.Guid.ToString();

				HtmlImage img = new HtmlImage();
				img.Src = CombinePath("Images/") + (s.Enabled ? "gear_ok.png" : "gear_forbidden.png");
				img.Style["margin-right"] = "10px";
				li.Controls.Add(img);

				HtmlGenericControl span = new HtmlGenericControl("span");
				span.InnerText = GetTitleForSchedule(repository, s);
				li.Controls.Add(span);

				schedules.Controls.Add(li);
			}
		}

		private string GetTitleForSchedule(Repository repository, Schedule s)
		{
			// Report schedules get the longer title, with report and recipient counts.
			ReportSchedule rs = s as ReportSchedule;
			if (rs != null)
			{
				return GetTitleForReportSchedule(repository, rs);
			}

			// A disabled schedule that has never run gives "Name (Last run: Never)", with the
			// labels passed through GetString.
			return s.Name + " (" + (s.Enabled ? GetString("Next run") + ": " + GetNextRunTimeString(s) + ", " : "") + GetString("Last run") + ": " + GetLastRunTimeString(repository, s) + ")";
		}

		private string GetTitleForReportSchedule(Repository repository, ReportSchedule rs)
		{
			int recipients = 0;
			// Direct Recipients are counted only when there are no distribution lists. Otherwise
			// the members of every group in every list are summed, so a member in two groups
			// counts twice.
			if (rs.DistributionLists.Count == 0)
				recipients = rs.Recipients.Count;
			else
			{
				foreach (DistributionList list in rs.DistributionLists)
				{
					foreach (DistributionGroup group in list.Groups)
						recipients += group.Members.Count;
				}
			}

			return rs.Name + " (" + 
				(rs.Enabled ? GetString("Next run") + ": " + GetNextRunTimeString(rs) + ", " : "") + 
				GetString("Last run") + ": " + GetLastRunTimeString(repository, rs) + 
				", " + GetString("Reports") + ": " + rs.Reports.Count + 
				", " + GetString("Recipients") + ": " + recipients + ")";
		}

		private string GetNextRunTimeString(Schedule s)
		{
			// The next run time is recomputed before it is read, and "g" formats it as the current
			// culture's short date and short time.
			s.UpdateNextRunTime();
			return s.NextRunTime.ToString("g", CurrentCulture);
		}

		private Dictionary<Guid, ScheduleRunResult> GetRunResults(Repository repository)
		{
			if (_runResults == null)
			{
				_runResults = repository.GetScheduleRunResults();
			}

			return _runResults;
		}

		private string GetLastRunTimeString(Repository repository, Schedule s)
		{
			Dictionary<Guid, ScheduleRunResult> runResults = GetRunResults(repository);
			ScheduleRunResult result;
			// A schedule with no entry, or with a null result, is reported as "Never".
			if (runResults != null && runResults.TryGetValue(s.Guid, out result) && result != null)
			{
				return result.RunTime.ToString("g", CurrentCulture);
			}

			return GetString("Never");
		}
	}
}
