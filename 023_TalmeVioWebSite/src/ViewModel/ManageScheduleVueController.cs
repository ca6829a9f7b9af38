using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Repository;
using TalmeVio.Model;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Web.Site.ViewModel
{
    public class ManageScheduleVueController : TalmeVio.ViewModel.VueControllers.ManageScheduleVueController
    {
        public IExtensionContext Context
        {
            // This cast assumes the owning controller is a VueController; any other type throws.
            get { return ((VueController)_ctrl).Context; }
        }

        Web.Repository.Repository _repo;
        public ManageScheduleVueController(ApplicationContext ctx, IVueController ctrl)
            : base(ctx, ctrl)
        {
            _repo = new Web.Repository.Repository();
            // Setup Distribution list from web specific code
            SetupDistributionLists();
            Handlers.Add("/refresheditingschedule", args => RefreshingEditingSchedule());
        }

        /// <summary>
        /// Gets the options in the given report
        /// </summary>
        /// <remarks>The web site loads a report in a sne WebRendererWS, then gets the options and returns.</remarks>
        /// <param name="reportPath">The path to the report to load</param>
        /// <param name="publicationOptions">Any options already in the given report</param>
        /// <param name="allowPowerpoint">True if we are allowing PowerPoint slide generation</param>
        /// <param name="allowPowerpointMultiSheet">True if we are allowing PowerPoint slide generation on more than one sheet</param>
        /// <param name="parameters">List of report parameters to allow the user to edit</param>
        /// <param name="sheetNames">The sheet names in the workbook</param>
        /// <param name="userFields">Any User fields to allow the user to use in the distribution lists</param>
        /// <returns>True if able to load the report and get the options</returns>
        protected override bool GetReportOptions(string reportPath, out PublicationOptions publicationOptions, out bool allowPowerpoint,
            out bool allowPowerpointMultiSheet, out List<string> parameters, out List<string> sheetNames, out List<string> userFields)
        {
            WebRendererWS renderer = new WebRendererWS(Context);
            // The report is fully loaded just to read its options, so this method costs as much as
            // opening the report.
            renderer.LoadReport(reportPath, Context, false);

            publicationOptions = renderer.Book.PublicationOptions;
            allowPowerpoint = renderer.Book.Permissions.IsPermissionAllowed(BookPermissions.SaveToPowerPoint, false);
            allowPowerpointMultiSheet = renderer.Book.Permissions.IsPermissionAllowed(BookPermissions.SaveToPowerPointMultisheet, false);

            parameters = renderer.Book.Parameters.Select(p => p.Name).ToList();
            // Only visible, allowable sheets are offered, sorted by name.
            sheetNames = renderer.Book.Worksheets
                .Where(ws => ws.Visible == Worksheet.Visibility.Visible && WebRendererWS.IsAllowableSheet(ws.Name))
                .Select(ws => ws.Name)
                .OrderBy(name => name).ToList();

            Web.Repository.Repository repo = new Web.Repository.Repository();
            userFields = repo.GetRepositoryUserFields();

            return true;
        }

        protected override string GetUserFields()
        {
            return JsonConvert.SerializeObject(_repo.GetRepositoryUserFields());
        }

        /// <summary>
        /// Overriddable method to set selected schedule
        /// </summary>
        /// <param name="id">Id of schedule to set as selected</param>
        /// <returns>"ok" normally ready to use the schedule selected</returns>
        public override string SetSelectedSchedule(string id)
        {
            Guid scheduleId = new Guid(id);
            // A schedule of another type becomes null through the as cast and SetupLists then
            // throws NullReferenceException; an id that is not a Guid throws before the lookup.
            Schedule = _repo.GetSchedule(scheduleId) as ReportSchedule;
            Schedule.SetupLists(DistributionLists);

            return JsonConvert.SerializeObject("ok");
        }

        protected override DistributionListCollection GetDistributionListsCollection()
        {
            // Guid.Empty is passed as the owner filter for the distribution lists.
            return _repo.GetDistributionLists(Guid.Empty);
        }

        protected override string GetRunHistory()
        {
            return JsonConvert.SerializeObject(_repo.GetScheduleRunHistory(Schedule.Guid));
        }

        protected override string GetScheduleRunMessages(Dictionary<string, string> query)
        {
            int runId = Int32.Parse(query["runId"]);
            return JsonConvert.SerializeObject(_repo.GetScheduleRunMessages(Schedule.Guid, runId));
        }

        protected override bool UpdateSchedule()
        {
            // An empty Guid marks a schedule that has never been saved, so it is added instead of
            // updated.
            if (Schedule.Guid == Guid.Empty)
            {
                return _repo.AddSchedule(Schedule);
            }
            else
            {
                return _repo.UpdateSchedule(Schedule);
            }
        }
        public string RefreshingEditingSchedule()
        {
            // Only a saved schedule is reloaded from the repository, so unsaved edits on a new
            // schedule are returned as they are.
            if (Schedule != null && Schedule.Guid != Guid.Empty)
            {
                SetSelectedSchedule(Schedule.Guid.ToString());
            }

            return GetScheduleJson();
        }
    }
}
