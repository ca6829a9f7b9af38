/*
 * Serves a schedule-editing page through named routes, each returning a JSON string. The
 * constructor maps each route to a handler. Read routes serialize the current Schedule or the
 * DistributionLists snapshot. "/setschedule" replaces Schedule with the posted JSON, appends
 * recipients from the query, sets the next run time, validates, and calls UpdateSchedule only when
 * validation passes. Subclasses supply report options, distribution lists, user fields, run
 * history and saving, and must call SetupDistributionLists before "/getdistributionlists" can
 * return anything but null.
 */
using System.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract class ManageScheduleVueController : VueController
    {
        public ManageScheduleVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
        {
            // Each handler receives args, whose parms is the query dictionary and incomingJson the
            // posted body.
            Handlers.Add("/getschedule", (args) => GetScheduleJson());
            Handlers.Add("/setschedule", (args) => SetSchedule(args.parms, args.incomingJson));
            Handlers.Add("/addreporttoschedule", (args) => AddReport(args.parms));
            Handlers.Add("/getschedulereportoptions", (args) => GetReportOptions(args.parms));
            Handlers.Add("/getdistributionlists", (args) => GetDistributionLists());
            Handlers.Add("/getuserfields", (args) => GetUserFields());
            Handlers.Add("/getrunhistory", (args) => GetRunHistory());
            Handlers.Add("/getrunmessages", (args) => GetScheduleRunMessages(args.parms));
        }

        public abstract string SetSelectedSchedule(string id);

        

        public ReportSchedule Schedule { get; set; }

        protected string GetScheduleJson()
        {
            return JsonConvert.SerializeObject(Schedule);
        }

        private string SetSchedule(Dictionary<string,string> query, string json)
        {
            // Schedule is replaced before validation, so it keeps the posted values whether or not
            // validation passes.
            var sched = JsonConvert.DeserializeObject<ReportSchedule>(json);
            Schedule = sched;

            // The dictionary indexer throws KeyNotFoundException if either recipient key is absent
            // from the query.
            string rec = query["emailRecipients"];
            string failureRec = query["failureRecipients"];
            // Recipients from the query are appended to any lists already present in the posted
            // JSON rather than replacing them.
            Schedule.Recipients.AddRange(EmailAddressCollection.GetRecipients(rec));
            Schedule.FailureRecipients.AddRange(EmailAddressCollection.GetRecipients(failureRec));

            // The body is parsed again as a dynamic object to read StartAsap; if that property is
            // missing it reads as null and the normal next-run calculation applies.
            var startAsap = (JsonConvert.DeserializeObject(json) as dynamic).StartAsap;
            if (startAsap != null && (bool)startAsap)
            {
                // Setting both times to now makes the schedule due at once instead of at its
                // computed slot.
                Schedule.NextRunTime = Schedule.FirstRunTime = DateTime.Now;
            } else
            {
                Schedule.UpdateNextRunTime();
            }

            if(ValidateSchedule(out List<string> errors))
            {
                UpdateSchedule();
                // Success is reported as the JSON string "ok".
                return JsonConvert.SerializeObject("ok");
            } else
            {
                // Translated errors are sent one per line in a single Error property.
                return JsonConvert.SerializeObject(new { Error = errors.Join("\n") });
            }
        }

        private string AddReport(Dictionary<string,string> query)
        {
            // Only echoes a new ReportDetails built from the query; nothing is added to Schedule
            // here.
            return JsonConvert.SerializeObject(new ReportDetails() { Path = query["path"], Name = query["name"] } );
        }

        private string GetReportOptions(Dictionary<string,string> query)
        {
            string reportPath = query["path"];
            object outputObj = null;
            // If the lookup returns false, outputObj stays null and the response is the JSON
            // literal null.
            if (GetReportOptions(reportPath, out var publicationOptions, out var allowPowerpoint, out var allowPowerpointMultiSheet, out var parameters, out var sheetNames, out var userFields))
            {
                outputObj = new
                {
                    AllowPowerpoint = allowPowerpoint,
                    AllowPowerpointMultiSheet = allowPowerpointMultiSheet,
                    AllowImage = publicationOptions.AllowScheduleImage,
                    AllowText = publicationOptions.AllowScheduleText,
                    MultisheetEnablePrint = publicationOptions.MultisheetEnablePrint,
                    MultisheetEnableSaveToExcel = publicationOptions.MultisheetEnableSaveToExcel,
                    Parameters = parameters,
                    Sheets = sheetNames,
                    UserFields = userFields
                };
            }
            return JsonConvert.SerializeObject(outputObj);
        }

        protected abstract bool GetReportOptions(string reportPath,
                                                 out PublicationOptions publicationOptions,
                                                 out bool allowPowerpoint,
                                                 out bool allowPowerpointMultiSheet,
                                                 out List<string> parameters,
                                                 out List<string> sheetNames,
                                                 out List<string> userFields);

        

        protected DistributionListCollection DistributionLists { get; private set; }
        /// <summary>
        /// Each list's DatabaseConnection and PopulateQuery are cleared before the collection is
        /// stored, so the JSON sent by GetDistributionLists carries null for them.
        /// </summary>
        protected void SetupDistributionLists()
        {
            DistributionListCollection dls = GetDistributionListsCollection();
            dls.ForEach(dl =>
            {
                dl.DatabaseConnection = null;
                dl.PopulateQuery = null;
            });

            DistributionLists = dls;
        }

        protected abstract DistributionListCollection GetDistributionListsCollection();

        protected string GetDistributionLists()
        {
            return JsonConvert.SerializeObject(DistributionLists);
        }

        protected abstract string GetUserFields();

        protected abstract string GetRunHistory();

        protected abstract string GetScheduleRunMessages(Dictionary<string,string> query);

        private bool ValidateSchedule(out List<string> errors)
        {
            bool result = Schedule.Validate(out errors);
            // Validate yields resource keys, which are translated through TextResources; the pass
            // or fail result is returned unchanged.
            errors = errors.Select(err => TextResources.GetString(err)).ToList();
            return result;
        }

        /// <summary>
        /// SetSchedule ignores the returned flag and answers "ok" regardless.
        /// </summary>
        protected abstract bool UpdateSchedule();
    }
}
