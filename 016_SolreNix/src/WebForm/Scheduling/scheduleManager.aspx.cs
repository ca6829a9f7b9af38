/*
 * Runs the page for creating, editing, cloning and deleting report schedules. Each request checks
 * the scheduling licence and the "scheduling" permission. On the first request the page fills its
 * labels and the SMTP server list. It then loads a schedule named by the "guid" query string, or
 * sets defaults for a new one. The hidden scheduleGuid field carries the schedule's identity
 * across postbacks, and an empty value means a new schedule. On submit, a fresh ReportSchedule is
 * rebuilt from the controls, validated, and added or updated through Repository. Part of that data
 * is a report list that page script packs into a hidden field using characters 1, 2 and 3 as
 * separators. Success transfers to ScheduleOverview.aspx; failure shows the errors and refills the
 * form from the rebuilt schedule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio.Web.Licensing;
using TalmeVio.Web.Security;
using TalmeVio.Web.Repository;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm.Scheduling
{
	public class ScheduleManager : TalmeVio.Web.Site.WebControls.Page
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl successText;
		protected System.Web.UI.HtmlControls.HtmlForm form1;
		/// <summary>
		/// Guid of the schedule being edited, kept across postbacks; an empty string makes
		/// SubmitButton_Click add a new schedule and DeleteButton_Click go straight back to the
		/// overview.
		/// </summary>
		protected System.Web.UI.WebControls.HiddenField scheduleGuid;

		protected System.Web.UI.HtmlControls.HtmlGenericControl errorText;

		protected System.Web.UI.WebControls.Button clonesubmit;
		/// <summary>
		/// Guid of the schedule to copy, read only by clonesubmit_Click; a malformed or empty value
		/// makes new Guid throw, which that handler logs.
		/// </summary>
		protected System.Web.UI.WebControls.HiddenField cloneGuid;

		protected System.Web.UI.WebControls.TextBox scheduleName;
		protected System.Web.UI.WebControls.CheckBox scheduleEnabled;
		protected System.Web.UI.WebControls.TextBox scheduleDescription;
		protected System.Web.UI.WebControls.ListBox selectedReports;
		/// <summary>
		/// Report list packed by page script; its field layout is the one GetReports unpacks.
		/// </summary>
		protected System.Web.UI.WebControls.HiddenField selectedReportsSerialised;

		protected System.Web.UI.HtmlControls.HtmlGenericControl smtpServerHolder;
		protected System.Web.UI.WebControls.DropDownList smtpServer;
		protected System.Web.UI.WebControls.RadioButton recipientTypeDistributionList;
		protected System.Web.UI.WebControls.RadioButton recipientTypeEmailAddresses;

		protected System.Web.UI.WebControls.ListBox availableLists;
		protected System.Web.UI.WebControls.ListBox selectedLists;
		/// <summary>
		/// Selected distribution list guids, joined with character 1, parsed in SubmitButton_Click.
		/// </summary>
		protected System.Web.UI.WebControls.HiddenField selectedListGuids;

		protected System.Web.UI.WebControls.Label emailRecipientsLabel;
		protected System.Web.UI.WebControls.TextBox emailRecipients;
		protected System.Web.UI.WebControls.Label failureRecipientsLabel;
		protected System.Web.UI.WebControls.TextBox failureRecipients;
		protected System.Web.UI.WebControls.TextBox emailSubject;
		protected System.Web.UI.WebControls.TextBox emailBody;

		protected System.Web.UI.WebControls.RadioButton recurrenceType_none;
		protected System.Web.UI.WebControls.RadioButton recurrenceType_daily;
		protected System.Web.UI.WebControls.RadioButton recurrenceType_weekly;
		protected System.Web.UI.WebControls.RadioButton recurrenceType_monthly;
		protected System.Web.UI.WebControls.RadioButton startAsap;
		protected System.Web.UI.WebControls.RadioButton startAtTime;
		protected System.Web.UI.WebControls.TextBox startTime;
		protected System.Web.UI.WebControls.TextBox recurDays;
		protected System.Web.UI.WebControls.TextBox recurWeeks;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_monday;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_tuesday;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_wednesday;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_thursday;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_friday;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_saturday;
		protected System.Web.UI.WebControls.CheckBox weeklyRecurrenceDays_sunday;

		protected System.Web.UI.WebControls.CheckBox recurMonths_all;
		protected System.Web.UI.WebControls.CheckBox recurMonths_january;
		protected System.Web.UI.WebControls.CheckBox recurMonths_february;
		protected System.Web.UI.WebControls.CheckBox recurMonths_march;
		protected System.Web.UI.WebControls.CheckBox recurMonths_april;
		protected System.Web.UI.WebControls.CheckBox recurMonths_may;
		protected System.Web.UI.WebControls.CheckBox recurMonths_june;
		protected System.Web.UI.WebControls.CheckBox recurMonths_july;
		protected System.Web.UI.WebControls.CheckBox recurMonths_august;
		protected System.Web.UI.WebControls.CheckBox recurMonths_september;
		protected System.Web.UI.WebControls.CheckBox recurMonths_october;
		protected System.Web.UI.WebControls.CheckBox recurMonths_november;
		protected System.Web.UI.WebControls.CheckBox recurMonths_december;

		protected System.Web.UI.WebControls.CheckBox monthRecurDays_1;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_2;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_3;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_4;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_5;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_6;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_7;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_8;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_9;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_10;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_11;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_12;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_13;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_14;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_15;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_16;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_17;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_18;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_19;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_20;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_21;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_22;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_23;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_24;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_25;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_26;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_27;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_28;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_29;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_30;
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_31;
		/// <summary>
		/// The "last day of month" box, stored as day number 32 by SetMonthlyOptions and read back
		/// the same way by InitInputs.
		/// </summary>
		protected System.Web.UI.WebControls.CheckBox monthRecurDays_last;

		protected System.Web.UI.WebControls.Button SubmitButton;
		protected System.Web.UI.WebControls.Button DeleteButton;

		/// <summary>
		/// A failed licence or permission check throws, and the catch below hands the exception to
		/// ExceptionHandler instead of rendering the form; this runs on postbacks too.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				if (!LicenseCheck.HasScheduling)
				{
					throw new Exception("Scheduling disabled.");
				}

				if (!Permissions.IsAllowed("scheduling"))
				{
					throw new Exception("Access Denied.");
				}

				// Builds the date pattern handed to page script: lowercased, then "yyyy"
				// shortened, so a "dd/MM/yyyy" culture becomes "dd/mm/yy".
				string jsDateFormat = base.CurrentCulture.DateTimeFormat.ShortDatePattern.ToLower();
				jsDateFormat = jsDateFormat.Replace("yyyy", "yy");
				// The script block is keyed by type and "Init", so it is emitted once per page
				// render and sets srv_BaseUrl and srv_DateFormat for the page script.
				Page.ClientScript.RegisterClientScriptBlock(typeof(ScheduleManager), "Init", "<script>srv_BaseUrl = \"" + base.ApplicationUrl + "\";srv_DateFormat= \"" + jsDateFormat + "\";</script>");

				Repository repository = new Repository();

				// Controls are filled only on the first request; on postbacks their values and
				// list items come back from view state and posted data.
				if (!Page.IsPostBack)
				{
					UpdateControls();

					// The SMTP list must be filled before InitInputs or InitDefaults, because both
					// select an item in it by index or value.
					foreach (SmtpServer smtp in repository.GetSmtpServers())
					{
						smtpServer.Items.Add(new ListItem(smtp.Description, smtp.Guid.ToString()));
					}

					// A guid present in the query string loads that schedule for editing; an
					// unparsable value throws and is logged by the catch.
					string guid = this.Request.QueryString["guid"];
					if (!string.IsNullOrEmpty(guid))
					{
						var sched = repository.GetSchedule(new Guid(guid));
						scheduleGuid.Value = sched.Guid.ToString();
						this.InitInputs((ReportSchedule)sched);
					}
					else
					{
						this.InitDefaults();
					}
				}

				// The server chooser is shown only when there is more than one SMTP server to pick
				// from; with zero or one it is hidden.
				smtpServerHolder.Style["display"] = smtpServer.Items.Count > 1 ? "" : "none";
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogAndWriteError(ex, this.Response);
			}
		}

		/// <summary>
		/// Passes each control with fixed text to SetString, while weekday boxes take names from
		/// GetDayName and month boxes from GetMonthName with a zero-based index, 0 for January
		/// through 11 for December.
		/// </summary>
		private void UpdateControls()
		{
			SetString(scheduleEnabled);
			SetString(recipientTypeDistributionList);
			SetString(recipientTypeEmailAddresses);
			SetString(emailRecipientsLabel);
			SetString(failureRecipientsLabel);
			SetString(recurrenceType_none);
			SetString(recurrenceType_daily);
			SetString(recurrenceType_weekly);
			SetString(recurrenceType_monthly);
			SetString(startAsap);
			SetString(startAtTime);

			SetString(monthRecurDays_last);
			weeklyRecurrenceDays_monday.Text = GetDayName(DayOfWeek.Monday);
			weeklyRecurrenceDays_tuesday.Text = GetDayName(DayOfWeek.Tuesday);
			weeklyRecurrenceDays_wednesday.Text = GetDayName(DayOfWeek.Wednesday);
			weeklyRecurrenceDays_thursday.Text = GetDayName(DayOfWeek.Thursday);
			weeklyRecurrenceDays_friday.Text = GetDayName(DayOfWeek.Friday);
			weeklyRecurrenceDays_saturday.Text = GetDayName(DayOfWeek.Saturday);
			weeklyRecurrenceDays_sunday.Text = GetDayName(DayOfWeek.Sunday);

			SetString(recurMonths_all);
			recurMonths_january.Text = GetMonthName(0);
			recurMonths_february.Text = GetMonthName(1);
			recurMonths_march.Text = GetMonthName(2);
			recurMonths_april.Text = GetMonthName(3);
			recurMonths_may.Text = GetMonthName(4);
			recurMonths_june.Text = GetMonthName(5);
			recurMonths_july.Text = GetMonthName(6);
			recurMonths_august.Text = GetMonthName(7);
			recurMonths_september.Text = GetMonthName(8);
			recurMonths_october.Text = GetMonthName(9);
			recurMonths_november.Text = GetMonthName(10);
			recurMonths_december.Text = GetMonthName(11);

			SetString(SubmitButton);
			SetString(DeleteButton);
		}

		/// <summary>
		/// A new schedule starts enabled with the current time as its start, formatted with
		/// DateFormat so GetFirstRunTime can parse it back.
		/// </summary>
		private void InitDefaults()
		{
			scheduleGuid.Value = "";
			scheduleEnabled.Checked = true;
			startTime.Text = DateTime.Now.ToString(this.DateFormat, this.DateCulture);

			if (smtpServer.Items.Count > 0) { smtpServer.SelectedIndex = 0; }

			// With no selection every distribution list is offered as available; if none exist,
			// the email address option is pre-checked instead.
			PopulateDistributionListsLists(null);
			if (availableLists.Items.Count == 0) { recipientTypeEmailAddresses.Checked = true; }
		}

		/// <summary>
		/// Copies another schedule's settings into the form; scheduleGuid is not changed, so a
		/// later save still adds or updates according to whatever it already holds.
		/// </summary>
		protected void clonesubmit_Click(object sender, EventArgs e)
		{
			try
			{
				// The typed name is read before InitInputs overwrites it, and it is restored only
				// when non-empty.
				string newName = scheduleName.Text;

				Repository repository = new Repository();
				var currentSchedule = repository.GetSchedule(new Guid(cloneGuid.Value));
				// InitInputs only ever ticks recurrence boxes, so boxes ticked in the posted form
				// must be cleared first or they would mix with the cloned schedule's choices.
				this.ClearRecurrenceInputs();
				this.InitInputs((ReportSchedule)currentSchedule);

				if (!string.IsNullOrEmpty(newName)) { scheduleName.Text = newName; }
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogAndWriteError(ex, this.Response);
			}
		}

		/// <summary>
		/// Unticks every recurrence type, weekday, month and month-day box, finding the boxes by
		/// ids built the same way InitInputs builds them; the day and week count text boxes are
		/// left as they are.
		/// </summary>
		private void ClearRecurrenceInputs()
		{
			recurrenceType_none.Checked = recurrenceType_daily.Checked = recurrenceType_weekly.Checked = recurrenceType_monthly.Checked = false;
			recurMonths_all.Checked = monthRecurDays_last.Checked = false;
			foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
			{
				CheckBox cb = FindControl("weeklyRecurrenceDays_" + day.ToString().ToLowerInvariant()) as CheckBox;
				if (cb != null) { cb.Checked = false; }
			}
			for (int month = 1; month <= 12; month++)
			{
				// Only the month of this date is used; formatting it with en-GB gives English
				// month names, such as "march", that match the control ids whatever the user's
				// culture is.
				DateTime dt = new DateTime(2000, month, 1);
				CheckBox cb = FindControl("recurMonths_" + dt.ToString("MMMM", CultureInfo.CreateSpecificCulture("en-GB")).ToLowerInvariant()) as CheckBox;
				if (cb != null) { cb.Checked = false; }
			}
			for (int day = 1; day <= 31; day++)
			{
				CheckBox cb = FindControl("monthRecurDays_" + day.ToString()) as CheckBox;
				if (cb != null) { cb.Checked = false; }
			}
		}

		private CultureInfo DateCulture
		{
			get { return base.CurrentCulture; }
		}

		/// <summary>
		/// Short date pattern plus 24-hour time, for example "dd/MM/yyyy HH:mm"; used to format
		/// start times and, with DateCulture, to parse them back.
		/// </summary>
		private string DateFormat
		{
			get { return DateCulture.DateTimeFormat.ShortDatePattern + " HH:mm"; }
		}


		/// <summary>
		/// Copies a schedule into every control. It is used when loading for edit, when cloning and
		/// when redisplaying after a failed save. Recurrence boxes are only set, never cleared, so
		/// callers start from unticked boxes.
		/// </summary>
		private void InitInputs(ReportSchedule schedule)
		{
			scheduleEnabled.Checked = schedule.Enabled;
			scheduleName.Text = schedule.Name;
			scheduleDescription.Text = schedule.Description;

			emailRecipients.Text = GetRecipientList(schedule.Recipients);
			failureRecipients.Text = GetRecipientList(schedule.FailureRecipients);
			emailSubject.Text = schedule.EmailSubjectTemplate;
			emailBody.Text = schedule.EmailBodyTemplate;
			startTime.Text = schedule.FirstRunTime.ToString(DateFormat, DateCulture);

			// A schedule without a server falls back to the first listed server, when there is
			// one.
			if (schedule.SmtpServer == null)
			{
				if (smtpServer.Items.Count > 0) { smtpServer.SelectedIndex = 0; }
			}
			else
			{
				smtpServer.SelectedValue = schedule.SmtpServer.Guid.ToString();
			}

			switch (schedule.RecurrenceType)
			{
				case RecurrenceType.Daily:
					recurrenceType_daily.Checked = true;
					recurDays.Text = schedule.RecurEvery.ToString();
					break;
				case RecurrenceType.Weekly:
					recurrenceType_weekly.Checked = true;
					recurWeeks.Text = schedule.RecurEvery.ToString();

					foreach (DayOfWeek day in schedule.WeeklyRecurrenceDays)
					{
						CheckBox cb = FindControl("weeklyRecurrenceDays_" + day.ToString().ToLowerInvariant()) as CheckBox;
						if (cb != null) { cb.Checked = true; }
					}

					break;
				case RecurrenceType.Monthly:
					recurrenceType_monthly.Checked = true;
					// Exactly twelve months is shown as the single "all" box rather than twelve
					// separate ticks, mirroring SetMonthlyOptions.
					if (schedule.MonthlyRecurrenceMonths.Count == 12)
					{
						recurMonths_all.Checked = true;
					}
					else
					{
						foreach (int month in schedule.MonthlyRecurrenceMonths)
						{
							DateTime dt = new DateTime(2000, month, 1);
							CheckBox cb = FindControl("recurMonths_" + dt.ToString("MMMM", System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")).ToLowerInvariant()) as CheckBox;
							if (cb != null) { cb.Checked = true; }
						}
					}

					foreach (int day in schedule.MonthlyRecurrenceDays)
					{
						// Day 32 maps to the "last" box, so days {1, 15, 32} tick the 1, 15 and
						// last boxes.
						string daystr = (day == 32) ? "last" : day.ToString();
						CheckBox cb = FindControl("monthRecurDays_" + daystr) as CheckBox;
						if (cb != null) { cb.Checked = true; }
					}

					break;
				default:
					recurrenceType_none.Checked = true;
					break;
			}

			this.InitReportList(schedule);

			// Direct addresses take precedence. When any exist, the email option is checked and
			// every list is shown as available; otherwise the schedule's own lists are shown as
			// selected.
			if (schedule.Recipients != null && schedule.Recipients.Count > 0)
			{
				recipientTypeEmailAddresses.Checked = true;
				emailRecipients.Text = GetRecipientList(schedule.Recipients);
				this.PopulateDistributionListsLists(null);
			}
			else
			{
				emailRecipients.Text = "";
				this.PopulateDistributionListsLists(schedule.DistributionLists);

			}

			failureRecipients.Text = GetRecipientList(schedule.FailureRecipients);
		}

		/// <summary>
		/// Fills the available and selected list boxes. Available is every repository list whose
		/// guid is not found in selecteditems. Selected comes from selecteditems itself. Both are
		/// sorted by name and bound with Id as value and DisplayName as text. A null list from the
		/// repository throws.
		/// </summary>
		private void PopulateDistributionListsLists(DistributionListCollection selecteditems)
		{
			Repository repository = new Repository();

			var distLists = repository.GetDistributionLists(Guid.Empty);
			if (distLists == null) { throw new Exception("No lists found."); }


			var selected = selecteditems == null
				? Enumerable.Empty<DistributionList>()
				: selecteditems.Select(g => g);

			// The selecteditems indexer is expected to return null for a guid it does not contain,
			// and that null is what keeps a list in the available box.
			var avail = (selecteditems != null)
				? distLists.Where(g => selecteditems[g.Guid] == null)
				: distLists;

			availableLists.DataValueField = selectedLists.DataValueField = "Id";
			availableLists.DataTextField = selectedLists.DataTextField = "DisplayName";

			availableLists.DataSource = avail.Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Name }).OrderBy(s => s.DisplayName);
			selectedLists.DataSource = selected.Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Name }).OrderBy(s => s.DisplayName);

			availableLists.DataBind();
			selectedLists.DataBind();
		}

		/// <summary>
		/// Rebuilds the selected report box, with each item carrying its settings as attributes for
		/// page script. For example, parameters a=1 and b=2 become
		/// [{"name":"a","value":"1"},{"name":"b","value":"2"}], and the label reads "path (2
		/// parameters, 0 roles)".
		/// </summary>
		private void InitReportList(ReportSchedule schedule)
		{
			selectedReports.Items.Clear();

			foreach (ReportDetails rd in schedule.Reports)
			{
				string reportname = rd.Path + " (" + rd.Parameters.Count.ToString() + " parameters, " + rd.RoleNames.Count.ToString() + " roles)";

				string path = rd.Path;

				string serializedparams = "[";
				string serparamsep = "";
				foreach (TalmeVio.Model.Parameter param in rd.Parameters)
				{
					serializedparams += serparamsep + "{\"name\":\"" + param.Name + "\",\"value\":\"" + param.Value + "\"}";
					serparamsep = ",";
				}
				serializedparams += "]";

				string serializedroles = "[";
				string serrolesep = "";
				foreach (string rolestring in rd.RoleNames)
				{
					serializedroles += serrolesep + "\"" + rolestring + "\"";
					serrolesep = ",";
				}
				serializedroles += "]";

				var li = new ListItem(reportname);
				li.Attributes["path"] = path;
				li.Attributes["params"] = serializedparams;
				li.Attributes["roles"] = serializedroles;
				li.Attributes["emailLink"] = rd.EmailHyperlink ? "1" : "0";
				li.Attributes["emailReport"] = rd.EmailAttachment ? "1" : "0";
				li.Attributes["saveReport"] = rd.SaveReportToFile ? "1" : "0";
				// The save path is URL-encoded here and decoded again by GetReports when the form
				// is submitted.
				li.Attributes["saveReportPath"] = HttpUtility.UrlEncode(rd.SaveReportToFilePath);
				li.Attributes["emailSavedPath"] = rd.EmailSaveReportToFilePath ? "1" : "0";
				// The render type is sent as its integer value, which GetReports casts back from
				// the fourth packed field.
				li.Attributes["attachAs"] = ((int) rd.RenderType).ToString();
				li.Attributes["attachSheet"] = (rd.RenderAreaType == RenderAreaType.Sheet) ? rd.RenderAreaDetail : "";

				selectedReports.Items.Add(li);
			}
		}

		/// <summary>
		/// Builds a new ReportSchedule purely from the posted controls rather than editing the
		/// stored one; only the guid links it to an existing schedule.
		/// </summary>
		protected void SubmitButton_Click(object sender, EventArgs e)
		{
			try
			{
				var newSchedule = new ReportSchedule();

				newSchedule.Enabled = scheduleEnabled.Checked;
				newSchedule.Name = scheduleName.Text;
				newSchedule.Description = scheduleDescription.Text;

				newSchedule.EmailSubjectTemplate = emailSubject.Text;
				newSchedule.EmailBodyTemplate = emailBody.Text;

				newSchedule.RecurrenceType = GetRecurrenceType();
				newSchedule.FirstRunTime = GetFirstRunTime();
				newSchedule.Reports = GetReports();
				newSchedule.SmtpServer = GetSelectedSmtpServer();

				if (recipientTypeDistributionList.Checked)
				{
					if (!string.IsNullOrEmpty(selectedListGuids.Value))
					{
						Repository repository = new Repository();
						var distLists = repository.GetDistributionLists(Guid.Empty);
						// Guids are split on character 1, and each must parse or the handler
						// throws. Joining with the repository's lists drops guids that no longer
						// exist.
						var selectedGuids = selectedListGuids.Value.Split(Convert.ToChar(1)).Select(s => new Guid(s));

						var dls = distLists.Join(selectedGuids, list => list.Guid, g => g, (list, g) => list);
						newSchedule.DistributionLists.AddRange(dls);
					}
				}
				else if (recipientTypeEmailAddresses.Checked)
				{
					newSchedule.Recipients.AddRange(GetRecipients(emailRecipients.Text));
				}

				newSchedule.FailureRecipients.AddRange(GetRecipients(failureRecipients.Text));

				bool isNewSchedule = string.IsNullOrEmpty(scheduleGuid.Value);
				if (!isNewSchedule) { newSchedule.Guid = new Guid(scheduleGuid.Value); }

				// RecurrenceType.None adds no options, leaving the recurrence fields as a new
				// ReportSchedule has them.
				switch (newSchedule.RecurrenceType)
				{
					case RecurrenceType.Daily: SetDailyOptions(newSchedule); break;
					case RecurrenceType.Weekly: SetWeeklyOptions(newSchedule); break;
					case RecurrenceType.Monthly: SetMonthlyOptions(newSchedule); break;
				}

				List<string> errors;
				if (ValidateSchedule(newSchedule, out errors))
				{
					Repository repository = new Repository();
					// The repository call depends on isNewSchedule, and a false return from either
					// AddSchedule or UpdateSchedule becomes the localised "SchedError" message.
					if ((isNewSchedule && repository.AddSchedule(newSchedule)) || (!isNewSchedule && repository.UpdateSchedule(newSchedule)))
					{
						this.form1.Visible = false;
						this.successText.Visible = true;
						// Server.Transfer ends the request by raising ThreadAbortException, so the
						// lines after it do not run, and the empty catch below keeps that from
						// being logged as an error.
						Server.Transfer("ScheduleOverview.aspx", false);
					}
					else
					{
						errors.Add(GetString("SchedError"));
					}
				}

				// Reached after a validation or save failure; messages are joined with HTML line
				// breaks and the form is refilled from the schedule just built.
				errorText.InnerHtml = string.Join("<br />", errors);
				errorText.Visible = true;
				InitInputs(newSchedule);
			}
			catch (System.Threading.ThreadAbortException) { }
			catch (Exception ex)
			{
				ExceptionHandler.LogAndWriteError(ex, this.Response);
			}
		}

		/// <summary>
		/// Deletes the schedule named by scheduleGuid and returns to the overview; with no guid
		/// there is nothing to delete and it goes straight back.
		/// </summary>
		protected void DeleteButton_Click(object sender, EventArgs e)
		{
			try
			{
				var errors = new List<string>();
				if (string.IsNullOrEmpty(scheduleGuid.Value)) { Server.Transfer("ScheduleOverview.aspx", false); return; }

				Guid guid = new Guid(scheduleGuid.Value);
				Repository repository = new Repository();
				var sched = repository.GetSchedule(guid);

				if (repository.DeleteSchedule(sched))
				{
					this.form1.Visible = false;
					this.successText.Visible = true;
					Server.Transfer("ScheduleOverview.aspx", false);
				}
				else
				{
					errors.Add(GetString("SchedError"));
				}

				errorText.InnerHtml = string.Join("<br />", errors);
				errorText.Visible = true;
			}
			catch (System.Threading.ThreadAbortException) { }
			catch (Exception ex)
			{
				ExceptionHandler.LogAndWriteError(ex, this.Response);
			}
		}

		/// <summary>
		/// An empty selection passes Guid.Empty to GetServerWithIdOrDefault, whose result for an
		/// unknown guid decides the schedule's server.
		/// </summary>
		private SmtpServer GetSelectedSmtpServer()
		{
			Guid guid = Guid.Empty;

			if (!string.IsNullOrEmpty(smtpServer.SelectedValue))
			{
				guid = new Guid(smtpServer.SelectedValue);
			}

			return new Repository().GetSmtpServers().GetServerWithIdOrDefault(guid);
		}

		/// <summary>
		/// Unpacks the client's report list. Reports are separated by character 1 and fields by
		/// character 2, with at least ten fields per report. The fields are path, parameters,
		/// roles, render type, sheet name and five more settings. An empty hidden field gives an
		/// empty collection.
		/// </summary>
		private ReportDetailsCollection GetReports()
		{
			var rpc = new ReportDetailsCollection();

			string serialized = this.selectedReportsSerialised.Value;

			if (string.IsNullOrEmpty(serialized))
			{
				return rpc;
			}

			foreach (var report in serialized.Split(Convert.ToChar(1)))
			{
				var rd = new ReportDetails();
				var axes = report.Split(Convert.ToChar(2));
				rd.Path = axes[0];

				if (!string.IsNullOrEmpty(axes[1]))
				{
					// Parameters alternate name and value, separated by character 3, so "a", "1",
					// "b", "2" becomes a=1 and b=2; the count must be even.
					var parms = axes[1].Split(Convert.ToChar(3));
					for (int i = 0; i < parms.Length; i += 2)
					{
						rd.Parameters.Add(new TalmeVio.Model.Parameter() { Name = parms[i], Value = parms[i + 1] });
					}

				}

				if (!string.IsNullOrEmpty(axes[2]))
				{
					var roles = axes[2].Split(Convert.ToChar(3));

					for (int i = 0; i < roles.Length; i += 1)
					{
						rd.RoleNames.Add(roles[i]);
					}
				}

				if (!string.IsNullOrEmpty(axes[3]))
				{
					int type;
					if (Int32.TryParse(axes[3], out type))
					{
						rd.RenderType = (ReportRenderType)type;
					}
					else
					{
						// A non-numeric type falls back to the enum's default value, while an
						// empty field leaves RenderType as the new ReportDetails has it.
						rd.RenderType = default(ReportRenderType);
					}
				}

				// A non-empty sheet name renders that sheet; an empty one renders the whole book,
				// matching the attachSheet attribute written by InitReportList.
				if (!string.IsNullOrEmpty(axes[4]))
				{
					rd.RenderAreaType = RenderAreaType.Sheet;
					rd.RenderAreaDetail = axes[4];
				}
				else
				{
					rd.RenderAreaType = RenderAreaType.Book;
				}

				rd.EmailHyperlink = (axes[5] == "1");
				rd.EmailAttachment = (axes[6] == "1");
				rd.SaveReportToFile = (axes[7] == "1");
				rd.SaveReportToFilePath = HttpUtility.UrlDecode(axes[8]);
				rd.EmailSaveReportToFilePath = (axes[9] == "1");

				rpc.Add(rd);
			}

			return rpc;
		}

		/// <summary>
		/// "As soon as possible" truncates the current time to the minute and adds two minutes, so
		/// 14:07:45 becomes 14:09:00. Otherwise the typed text is parsed in DateCulture, and
		/// unparsable text becomes DateTime.MaxValue for Validate to judge.
		/// </summary>
		private DateTime GetFirstRunTime()
		{
			var MinuteAllowance = 2;
			DateTime outDt;
			if (startAsap.Checked)
			{
				DateTime Now = DateTime.Now;
				return new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, Now.Minute, 0, Now.Kind).AddMinutes(MinuteAllowance);
			}
			else
			{
				return DateTime.TryParse(startTime.Text, DateCulture, DateTimeStyles.AllowWhiteSpaces, out outDt) ? outDt : DateTime.MaxValue;
			}
		}

		private RecurrenceType GetRecurrenceType()
		{
			// When more than one box is ticked, monthly wins over weekly and weekly over daily;
			// with none ticked the type is None.
			if (recurrenceType_monthly.Checked)
				return RecurrenceType.Monthly;
			else if (recurrenceType_weekly.Checked)
				return RecurrenceType.Weekly;
			else if (recurrenceType_daily.Checked)
				return RecurrenceType.Daily;
			else
				return RecurrenceType.None;
		}

		internal static string GetRecipientList(EmailAddressCollection emails)
		{
			return emails.ToString();
		}

		internal static IEnumerable<EmailAddress> GetRecipients(string text)
		{
			return EmailAddressCollection.GetRecipients(text);
		}

		/// <summary>
		/// Splits on semicolons, commas and line breaks, dropping empty pieces, and returns false
		/// at the first piece MailAddress rejects; empty text yields true.
		/// </summary>
		internal static bool ValidateRecipients(string text)
		{
			string[] emailsArray = text.Split(new char[] { ';', ',', '\r', '\n' },
				StringSplitOptions.RemoveEmptyEntries);

			foreach (string addr in emailsArray)
			{
				try
				{
					new MailAddress(addr);
				}
				catch (FormatException)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A value that does not parse as an integer in the current culture leaves RecurEvery
		/// unchanged.
		/// </summary>
		private void SetDailyOptions(ReportSchedule newSchedule)
		{
			int i;
			if (Int32.TryParse(recurDays.Text, NumberStyles.Any, base.CurrentCulture, out i))
			{
				newSchedule.RecurEvery = i;
			}
		}

		/// <summary>
		/// An unparsable week count returns before the day boxes are read, so WeeklyRecurrenceDays
		/// keeps the value a new ReportSchedule has.
		/// </summary>
		private void SetWeeklyOptions(ReportSchedule newSchedule)
		{
			int dayspeeks;
			if (Int32.TryParse(this.recurWeeks.Text, NumberStyles.Any, base.CurrentCulture, out dayspeeks))
			{
				newSchedule.RecurEvery = dayspeeks;
			}
			else
			{
				return;
			}

			List<DayOfWeek> days = new List<DayOfWeek>();
			if (weeklyRecurrenceDays_monday.Checked) { days.Add(DayOfWeek.Monday); }
			if (weeklyRecurrenceDays_tuesday.Checked) { days.Add(DayOfWeek.Tuesday); }
			if (weeklyRecurrenceDays_wednesday.Checked) { days.Add(DayOfWeek.Wednesday); }
			if (weeklyRecurrenceDays_thursday.Checked) { days.Add(DayOfWeek.Thursday); }
			if (weeklyRecurrenceDays_friday.Checked) { days.Add(DayOfWeek.Friday); }
			if (weeklyRecurrenceDays_saturday.Checked) { days.Add(DayOfWeek.Saturday); }
			if (weeklyRecurrenceDays_sunday.Checked) { days.Add(DayOfWeek.Sunday); }

			newSchedule.WeeklyRecurrenceDays = days;
		}

		/// <summary>
		/// The "all" box overrides the individual month boxes with months 1 to 12; month days are
		/// always read, with "last" stored as 32.
		/// </summary>
		private void SetMonthlyOptions(ReportSchedule newSchedule)
		{
			List<int> months = new List<int>();

			if (recurMonths_all.Checked)
			{
				months.AddRange(Enumerable.Range(1, 12));
			}
			else
			{
				if (recurMonths_january.Checked) { months.Add(1); }
				if (recurMonths_february.Checked) { months.Add(2); }
				if (recurMonths_march.Checked) { months.Add(3); }
				if (recurMonths_april.Checked) { months.Add(4); }
				if (recurMonths_may.Checked) { months.Add(5); }
				if (recurMonths_june.Checked) { months.Add(6); }
				if (recurMonths_july.Checked) { months.Add(7); }
				if (recurMonths_august.Checked) { months.Add(8); }
				if (recurMonths_september.Checked) { months.Add(9); }
				if (recurMonths_october.Checked) { months.Add(10); }
				if (recurMonths_november.Checked) { months.Add(11); }
				if (recurMonths_december.Checked) { months.Add(12); }
			}

			newSchedule.MonthlyRecurrenceMonths = months;

			List<int> days = new List<int>();
			if (monthRecurDays_1.Checked) { days.Add(1); }
			if (monthRecurDays_2.Checked) { days.Add(2); }
			if (monthRecurDays_3.Checked) { days.Add(3); }
			if (monthRecurDays_4.Checked) { days.Add(4); }
			if (monthRecurDays_5.Checked) { days.Add(5); }
			if (monthRecurDays_6.Checked) { days.Add(6); }
			if (monthRecurDays_7.Checked) { days.Add(7); }
			if (monthRecurDays_8.Checked) { days.Add(8); }
			if (monthRecurDays_9.Checked) { days.Add(9); }
			if (monthRecurDays_10.Checked) { days.Add(10); }
			if (monthRecurDays_11.Checked) { days.Add(11); }
			if (monthRecurDays_12.Checked) { days.Add(12); }
			if (monthRecurDays_13.Checked) { days.Add(13); }
			if (monthRecurDays_14.Checked) { days.Add(14); }
			if (monthRecurDays_15.Checked) { days.Add(15); }
			if (monthRecurDays_16.Checked) { days.Add(16); }
			if (monthRecurDays_17.Checked) { days.Add(17); }
			if (monthRecurDays_18.Checked) { days.Add(18); }
			if (monthRecurDays_19.Checked) { days.Add(19); }
			if (monthRecurDays_20.Checked) { days.Add(20); }
			if (monthRecurDays_21.Checked) { days.Add(21); }
			if (monthRecurDays_22.Checked) { days.Add(22); }
			if (monthRecurDays_23.Checked) { days.Add(23); }
			if (monthRecurDays_24.Checked) { days.Add(24); }
			if (monthRecurDays_25.Checked) { days.Add(25); }
			if (monthRecurDays_26.Checked) { days.Add(26); }
			if (monthRecurDays_27.Checked) { days.Add(27); }
			if (monthRecurDays_28.Checked) { days.Add(28); }
			if (monthRecurDays_29.Checked) { days.Add(29); }
			if (monthRecurDays_30.Checked) { days.Add(30); }
			if (monthRecurDays_31.Checked) { days.Add(31); }
			if (monthRecurDays_last.Checked) { days.Add(32); }

			newSchedule.MonthlyRecurrenceDays = days;
		}

		/// <summary>
		/// ReportSchedule.Validate returns error keys, which are replaced by their localised text
		/// from GetString before being shown.
		/// </summary>
		private bool ValidateSchedule(ReportSchedule newSchedule, out List<string> errors)
		{
			bool reply = newSchedule.Validate(out errors);

			errors = errors.Select(err => GetString(err)).ToList();

			return reply;
		}
	}
}
