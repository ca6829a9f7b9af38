/*
 * Serves a Vue front end's repository requests as JSON strings: folder trees and file lists,
 * search, copy/move paste, new subdirectories, opening a report, and managing send-to schedules,
 * queued jobs and run history. The constructor routes three extra request paths through Handlers,
 * and the other operations override base-class hooks. OnBeforeHandler throws unless the repository
 * is a SQL or Dorrilia one. Folder JSON is built recursively by GetFolderJson, with a callback
 * deciding how each subfolder is rendered. Cron times are converted from the client's offset to
 * the server's offset on save and back again on listing. Some methods reuse the lazily created
 * Repository property, while others create a fresh repository per call.
 */
using Newtonsoft.Json;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Repository;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.Scheduler;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Collections;
using File = TalmeVio.Web.Repository.File;

namespace TalmeVio.Web.Site.ViewModel
{
    /// <summary>
    /// Abstract, so a subclass must supply LoadRecursively and the string RepositorySearch overload
    /// that the query-based search delegates to.
    /// </summary>
    public abstract class RepositoryVueController : TalmeVio.ViewModel.VueControllers.RepositoryVueController
    {
        /// <summary>
        /// Backing field for the Repository property; it is created on first use and then reused
        /// for the rest of this controller's lifetime.
        /// </summary>
        private Web.Repository.Repository _rep;

        /// <summary>
        /// Passed to GetRepositoryLayout to choose whether subfolders are loaded in depth, and
        /// echoed in folder responses so the client can tell.
        /// </summary>
        protected abstract bool LoadRecursively { get; }

        /// <summary>
        /// The three routes call private handlers with the request's parms dictionary; Handlers.Add
        /// would throw if the base had already registered the same key.
        /// </summary>
        public RepositoryVueController(ApplicationContext ctx) : base(ctx, new VueController(ctx, null))
        {
            Handlers.Add("/addsubdirectory", args => AddSubDirectory(args.parms));
            Handlers.Add("/handlerepositorypaste", args => HandleRepositoryPaste(args.parms));
            Handlers.Add("/openreport", args => OpenReport(args.parms));
        }

        private Web.Repository.Repository Repository
        {
            get
            {
                if (_rep == null)
                {
                    _rep = new Web.Repository.Repository();
                }
                return _rep;
            }
        }

        private bool IsRepositoryTypeValid
        {
            get { return Repository.IsSqlRepository || Repository.IsDorriliaRepository; }
        }

        /// <summary>
        /// The request and args parameters are ignored; the only check is the repository type, and
        /// a plain Exception carries the message.
        /// </summary>
        protected override void OnBeforeHandler(string request, VueHandlerParameters args)
        {
            if (!IsRepositoryTypeValid)
            {
                throw new Exception("Error loading site: You must be using a SQL or Dorrilia repository");
            }
        }

        protected override async Task<string> AddOrUpdateScheduledSendTo(Dictionary<string, string> parms)
        {
            // The client's timezone value is in minutes and is negated, so "-60" becomes an offset
            // of +60 minutes; int.Parse throws on a missing or non-numeric value.
            int offsetminutes = (int.Parse(parms["timezone"]) * -1);

            var newschedule = new SendToSchedule();
            newschedule.Name = parms["name"];
            newschedule.Path = parms["path"];
            // The cron expression is shifted from the client offset to the server's current offset
            // before storing; GetScheduledSendToList applies the reverse shift when listing.
            var serverCRON = SchedulerController.SwitchCronTimezone(parms["cron"], new TimeSpan(0, offsetminutes, 0), DateTimeOffset.Now.Offset);
            newschedule.CRON = serverCRON;

            var rep = new Web.Repository.Repository();
            // The presence of an "id" key selects update over insert; the id must parse as a Guid
            // or a FormatException is thrown.
            if (parms.ContainsKey("id"))
            {
                newschedule.Guid = Guid.Parse(parms["id"]);
                rep.UpdateSendToSchedule(newschedule);
            }
            else
            {
                newschedule.Guid = Guid.NewGuid();
                rep.AddSendToSchedule(newschedule);
            }
            return "{ }"; // no payload
        }
        /// <summary>
        /// Only the version depends on the path: latestversion true picks nMaxRevision, otherwise
        /// nLatestRevision, read from row 0, so an item with no Information row throws. The URL is
        /// the same for every path.
        /// </summary>
        protected override string GetBaseReportUrl(string path, bool latestversion, out int version)
        {
            var rep = new TalmeVio.Web.Repository.Repository();
            var info = rep.GetRepositoryItemInformation(path).Tables["Information"];
            version = (latestversion ? (int)info.Rows[0]["nMaxRevision"] : (int)info.Rows[0]["nLatestRevision"]);

            return TalmeVio.Web.Path.GetApplicationUrl(System.Web.HttpContext.Current.Request) + "/WebForm/ShowReport.aspx";
        }

        protected override async Task<string> GetSendToList(Dictionary<string, string> parms)
        {
            // Queued jobs come from the scheduler singleton and are serialized unchanged.
            var data = await SchedulerController.Instance.GetQueuedSendToJobs();
            return JsonConvert.SerializeObject(data);
        }
        protected override async Task<string> DeleteScheduledSendTo(Dictionary<string, string> parms)
        {
            var rep = new Web.Repository.Repository();
            // Guid.Parse throws on a malformed id, so nothing is deleted in that case.
            rep.DeleteSendToSchedule(Guid.Parse(parms["id"]));
            return "{}";
        }
        protected override async Task<string> GetSendToHistoryDetails(Dictionary<string, string> parms)
        {
            var result = new List<object>();
            var rep = new Web.Repository.Repository();
            // The run id is parsed with the invariant culture, so the result does not depend on
            // the server's locale.
            var runid = int.Parse(parms["runid"], CultureInfo.InvariantCulture);
            foreach (DataRow row in rep.GetSendToHistoryDetails(runid).Rows)
            {
                // Dates are formatted through FixDateForTimeZone, but the duration is computed
                // from the raw column values.
                result.Add(new
                {
                    cReport = row["cReport"],
                    cAspect = row["cAspect"],
                    dtStart = FixDateForTimeZone(row["dtStart"]),
                    dtEnd = FixDateForTimeZone(row["dtEnd"]),
                    nConnectionCount = row["nConnectionCount"],
                    nGridCount = row["nGridCount"],
                    cStatus = row["cStatus"],
                    cDetail = row["cDetail"],
                    duration = GetDuration(row["dtStart"], row["dtEnd"])
                });
            }
            return JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Returns the gap in milliseconds when both values are DateTime, and 0 otherwise, for
        /// example when dtEnd is DBNull for an unfinished run. A start of 10:00:00 and an end of
        /// 10:00:02.5 gives 2500; an end before the start gives a negative value.
        /// </summary>
        private double GetDuration(object d1, object d2)
        {
            if (d1 is DateTime)
            {
                DateTime tmpd1 = (DateTime)d1;
                if (d2 is DateTime)
                {
                    DateTime tmpd2 = (DateTime)d2;
                    return (tmpd2 - tmpd1).TotalMilliseconds;
                }
            }
            return 0;
        }

        protected override async Task<string> GetSendToHistory(Dictionary<string, string> parms)
        {
            var result = new List<object>();
            var rep = new Web.Repository.Repository();
            var daterange = parms["daterange"];
            var sendtoid = parms["sendtoid"];
            var statusfilter = parms["statusfilter"];

            // "ALL" maps to a null id, meaning no schedule filter; any other value must parse as a
            // Guid.
            Guid? searchid = sendtoid == "ALL" ? null : new Guid?(Guid.Parse(sendtoid));
            foreach (DataRow row in rep.GetSendToHistoryRecent(daterange, searchid, statusfilter).Rows)
            {
                result.Add(new
                {
                    nRunID = row["nRunID"],
                    name = row["name"],
                    dtStart = FixDateForTimeZone(row["dtStart"]),
                    dtEnd = FixDateForTimeZone(row["dtEnd"]),
                    cStatus = row["cStatus"],
                    cDetail = row["cDetail"],
                    runtime = row["runtime"]
                });
            }
            return JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Non-DateTime values such as DBNull yield an empty string. The "u" specifier does no
        /// conversion: it prints the ticks as they are with a trailing Z, so a stored 14:30 comes
        /// out as 14:30:00Z unshifted.
        /// </summary>
        private string FixDateForTimeZone(object v)
        {
            string result = "";
            if (v is DateTime)
            {
                var d = (DateTime)v;
                if (d.Kind==DateTimeKind.Unspecified)
                {
                    // The dates are stored as if they were UTC dates (ie the stored value is wrong)
                    // The only way to deal with this is to rewrite the date as UTC
                    d = new DateTime(d.Ticks, DateTimeKind.Utc);
                }
                result = d.ToString("u");
            }
            return result;
        }
        protected override async Task<string> GetScheduledSendToList(Dictionary<string, string> parms)
        {
            // Same negation as on save, so the listing shows cron times in the client's offset.
            int offsetminutes = (int.Parse(parms["timezone"]) * -1);

            var result = new List<object>();
            var rep = new Web.Repository.Repository();
            foreach (TalmeVio.Model.Scheduling.SendToSchedule schedule in rep.GetSendToSchedules())
            {
                string name = "";
                // One repository lookup per schedule fetches the target item's display name;
                // itemname stays blank when the Information table, its first row or the cName
                // column is missing.
                var data = rep.GetRepositoryItemInformation(schedule.Path);
                if (data.Tables.Contains("Information"))
                {
                    var dt = data.Tables["Information"];
                    if (dt.Rows.Count > 0 && dt.Columns.Contains("cName"))
                    {
                        name = dt.Rows[0]["cName"]?.ToString() ?? "";
                    }
                }

                // The arguments are reversed relative to AddOrUpdateScheduledSendTo, so this
                // converts a stored server-offset cron back to the client offset.
                var cron = SchedulerController.SwitchCronTimezone(schedule.CRON, DateTimeOffset.Now.Offset, new TimeSpan(0, offsetminutes, 0));
                
                result.Add(
                    new
                    {
                        id = schedule.Guid,
                        name = schedule.Name,
                        path = schedule.Path,
                        cron = cron,
                        itemname = name,
                    }
                    );
            }
            return JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Queues the job immediately rather than scheduling it. Any type other than "folder" is
        /// labelled as a report.
        /// </summary>
        protected override async Task<string> SendTo(Dictionary<string, string> parms)
        {
            bool isfolder = (parms["type"] == "folder");
            string path = parms["path"];
            string itemname = path;
            Web.Repository.Repository rep = new Web.Repository.Repository();
            if (isfolder)
            {
                itemname = "Folder: " + parms["name"];
            }
            else
            {
                itemname = "Report: " + parms["name"];
            }

            SchedulerController.Instance.QueueSendToJob(path, itemname);

            return "{}"; // no payload
        }
        /// <summary>
        /// The root folder node itself is dropped: its subfolder nodes come first, then its report
        /// items, in one flat children list.
        /// </summary>
        public override async Task<string> GetRepositoryFolderContents(Dictionary<string, string> query)
        {
            string path = query["path"];

            var result = new List<object>();
            var folder = await GetFolder(query, Repository, path);

            var rootJson = BuildFolderAndFileJson(folder, query);
            if (rootJson.children != null)
            {
                result.AddRange(rootJson.children);
            }
            if (rootJson.reports != null)
            {
                result.AddRange(rootJson.reports);
            }
            return JsonConvert.SerializeObject(new { loadRecursively = LoadRecursively, children = result });
        }

        /// <summary>
        /// Scheduling needs both the EnableScheduling setting and the repository's
        /// CanScheduleFromExcel capability; the setting is checked first, so the repository is not
        /// created when it is off.
        /// </summary>
        public static bool GetCanUseScheduling()
        {
            if (!AppSettings.EnableScheduling)
                return false;
            var rep = new TalmeVio.Web.Repository.Repository();
            return rep.CanScheduleFromExcel();
        }
        /// <summary>
        /// Returns the caption only when scheduling, AllowSendTo and a file share type are all
        /// configured; null tells the client that send-to is unavailable.
        /// </summary>
        public static string GetCanUseSendTo()
        {
            if (!GetCanUseScheduling())
                return null;
            if (!AppSettings.AllowSendTo)
                return null;
            if (string.IsNullOrEmpty(AppSettings.ScheduleFileShareType))
                return null;
            return AppSettings.SendToCaption;
        }
        /// <summary>
        /// Passes itself as the subfolder callback with null reports, so the whole tree is rendered
        /// as folders only.
        /// </summary>
        internal static object GetFolderJson(Web.Repository.Folder folder)
        {
            return GetFolderJson(folder, null, GetFolderJson);
        }
        /// <summary>
        /// Recurses with the same query, so every level carries its reports, as schedule items when
        /// itemtype is "schedules".
        /// </summary>
        private dynamic BuildFolderAndFileJson(Web.Repository.Folder folder, Dictionary<string, string> query)
        {
            bool isSchedules = query.ContainsKey("itemtype") && query["itemtype"] == "schedules";
            var reports = SerializeReportRowsForFolder(folder, isSchedules).ToList();

            return GetFolderJson(folder, reports, (sub) => BuildFolderAndFileJson(sub, query));
        }

        /// <summary>
        /// candelete and canModify are both computed from the Modify action, so they always agree.
        /// Shared folders, meaning an empty path or a leading "-", and personal folders cannot be
        /// deleted, renamed, moved or edited in properties.
        /// </summary>
        internal static dynamic GetFolderJson(Web.Repository.Folder folder, IEnumerable<object> reports, Func<Web.Repository.Folder, object> createSubFolder)
        {
            bool isshared = string.IsNullOrEmpty(folder.Path) || folder.Path.StartsWith("-");
            var candelete = RepositoryController.CanPerformAction(folder.AccessRights, RepositoryController.RepositoryAction.Modify);

            var canModify = RepositoryController.CanPerformAction(folder.AccessRights, RepositoryController.RepositoryAction.Modify);

            // Evaluated once per folder node; with scheduling enabled, each call creates a
            // repository and queries CanScheduleFromExcel.
            string sendto = GetCanUseSendTo();

            // - means root, which isn't a physical folder
            return new
            {
                name = string.IsNullOrEmpty(folder.Name) ? "/" : folder.Name,
                path = folder.Path,
                type = "folder",
                children = folder.SubFolders.Count > 0 ? folder.SubFolders.Select(sub => createSubFolder(sub)) : null,
                accessRights = folder.AccessRights,
                canDelete = !isshared && !folder.IsPersonalFolder && candelete,
                canRename = !isshared && !folder.IsPersonalFolder && candelete,
                canMove = !isshared && !folder.IsPersonalFolder,
                canProperties = !isshared && !folder.IsPersonalFolder && candelete,
                canAdminister = candelete,
                canModify,
                sendTo = sendto,
                reports = reports
            };
        }
        /// <summary>
        /// Returns an empty sequence when the folder has no report list; otherwise the query is
        /// lazy until BuildFolderAndFileJson calls ToList.
        /// </summary>
        private IEnumerable<object> SerializeReportRowsForFolder(Web.Repository.Folder folder, bool isSchedules)
        {
            if (folder.Reports == null)
            {
                return Enumerable.Empty<object>();
            }

            // A report is kept if it has a revision of 0 or more, or if the folder's first
            // access-right character compares ordinally at 'X' or above. An empty AccessRights
            // string would throw here.
            return folder.Reports
                .Where(report => report.LatestRevision >= 0 || folder.AccessRights[0] >= 'X')
                .Select(report =>
                    isSchedules
                    ? CreateScheduleItem(report.Name, report.Path, CanModify(report), CanAdminister(report))
                    : GetFileJson(Repository, report, folder.AccessRights[0]));
        }
        protected override async Task<string> ApproveRepoItem(Dictionary<string, string> parms)
        {
            // No validation is made on the path - we assume that the path is the full path to the correct file - and UI needs to ensure this
            var rep = new TalmeVio.Web.Repository.Repository();
            rep.ApproveItem(parms["path"]);
            return "{}";
        }
        /// <summary>
        /// One GetParameters call per file. The access-based canModify drives rename, move and
        /// properties, while the emitted canModify field only means a revision of 0 or more exists.
        /// canDelete depends on the folder's access character, and canModifyVer is true when the
        /// latest revision is behind the max revision.
        /// </summary>
        internal static dynamic GetFileJson(Web.Repository.Repository rep, Web.Repository.File file, char folderAccess)
        {
            ParameterCollection parms = rep.GetParameters(file.Path);

            var canModify = CanModify(file);

            string sendto = GetCanUseSendTo();
            var format = FileFormat.GetFileFormat(file.Path);
            return new
            {
                name = file.Name,
                path = file.Path,
                type = "file",
                parms = parms.Select(parm => new { name = parm.Name }),
                accessRights = file.AccessRights,
                description = file.Description,
                publishedBy = file.PublishedBy,
                datePublished = file.DatePublished,
                sendTo = sendto,
                canModifyVer = file.LatestRevision < file.MaxRevision,
                canDelete = folderAccess >= 'X',
                canModify = file.LatestRevision >= 0,
                canRename = canModify,
                canMove = canModify,
                canProperties = canModify,
                canAdminister = true,
                webLink = format == FileFormats.Url ? ((TalmeVio.Web.Repository.UrlFile)(object)file).Url : null
            };
        }
        private static bool CanModify(Web.Repository.File file)
        {
            return RepositoryController.CanPerformAction(file.AccessRights, RepositoryController.RepositoryAction.Modify);
        }
        private bool CanAdminister(Web.Repository.File file)
        {
            return RepositoryController.CanPerformAction(file.AccessRights, RepositoryController.RepositoryAction.Administer);
        }
        /// <summary>
        /// Uses the reports-free GetFolderJson overload, so only the folder tree is returned,
        /// unlike GetRepositoryFolderContents.
        /// </summary>
        protected override async Task<string> GetRepositoryFolder(Dictionary<string, string> query)
        {
            string path = query["path"];

            var rep = new Web.Repository.Repository();
            var folder = await GetFolder(query, rep, path);
            var result = GetFolderJson(folder);
            return JsonConvert.SerializeObject(new { loadRecursively = LoadRecursively, folder = result });
        }

        /// <summary>
        /// An itemtype of "grid" ignores the path; "schedules" uses it; any other value, or no
        /// itemtype at all, loads the normal repository layout for the path.
        /// </summary>
        private async Task<Web.Repository.Folder> GetFolder(Dictionary<string, string> query, Web.Repository.Repository rh, string path)
        {
            Web.Repository.Folder folder;
            if (query.ContainsKey("itemtype"))
            {
                switch (query["itemtype"])
                {
                    case "grid":
                        // Published grids has no *special* version
                        folder = await GetPublishedGridsFolder(rh);
                        break;
                    case "schedules":
                        folder = await GetSchedulesFolder(rh, path);
                        break;
                    default:
                        folder = await GetRepositoryFolder(rh, path);
                        break;
                }
            }
            else
            {
                folder = await GetRepositoryFolder(rh, path);
            }

            return folder;
        }

        protected async Task<Web.Repository.Folder> GetRepositoryFolder(Web.Repository.Repository rh, string path)
        {
            // Layout results are filtered to these file patterns, workbook and URL extensions, and
            // the final false argument is passed through unchanged.
            var repFormats = new[]
            {
                "*." + FileFormat.GetFileExtension(FileFormats.Workbook),
                "*." + FileFormat.GetFileExtension(FileFormats.Url),
                "*." + FileFormat.GetFileExtension(FileFormats.Workbook),
            };
            // Need a task here so an async wrapper is awaited residing in an async function
            return await Task.Factory.StartNew(() => rh.GetRepositoryLayout(repFormats, path, LoadRecursively, false));
        }
        /// <summary>
        /// GetFolder never passes a path, so from there the parameterless layout overload is always
        /// used.
        /// </summary>
        private async Task<Web.Repository.Folder> GetPublishedGridsFolder(Web.Repository.Repository rh, string path = null)
        {
            return await Task.Factory.StartNew(() => string.IsNullOrEmpty(path) ? rh.GetPublishedGridsLayout() : rh.GetPublishedGridsLayout(path));
        }
        private async Task<Web.Repository.Folder> GetSchedulesFolder(Web.Repository.Repository rh, string path)
        {
            return await Task.Factory.StartNew(() => rh.GetScheduleFolders(path));
        }
        protected override async Task<string> RepositorySearch(Dictionary<string, string> query)
        {
            List<object> result;
            // A request without a "search" key returns an empty JSON array instead of failing.
            if (query.TryGetValue("search", out var searchTerm))
            {
                result = await RepositorySearch(searchTerm);
            }
            else
            {
                result = new List<object>();
            }
            return JsonConvert.SerializeObject(result);
        }
        protected abstract Task<List<object>> RepositorySearch(string search);

        /// <summary>
        /// Returns the first row's nFolderID as a string, or null when the Information table, a row
        /// or the cName column is missing.
        /// </summary>
        protected string GetFolderIdFromPath(string path)
        {
            DataSet itemInfo = Repository.GetRepositoryItemInformation(path);
            if (itemInfo.Tables.Contains("Information"))
            {
                DataTable dt = itemInfo.Tables["Information"];
                if (dt.Rows.Count > 0 && dt.Columns.Contains("cName"))
                {
                    return dt.Rows[0]["nFolderID"].ToString();
                }
            }
            return null;
        }
        private string AddSubDirectory(Dictionary<string, string> query)
        {
            var path = query["path"];
            var name = query["name"];
            var ok = new TalmeVio.Web.Repository.Repository().AddSubDirectory(path, name);
            // The response is always the JSON string "ok"; failures surface only as exceptions.
            return JsonConvert.SerializeObject("ok");
        }

        private string HandleRepositoryPaste(Dictionary<string, string> query)
        {
            var item = query["item"];
            // bool.Parse accepts only "true" or "false", ignoring case, and throws on anything
            // else, so the client must send literal booleans.
            bool isfolder = bool.Parse(query["isFolder"]);
            var dest = query["dest"];

            // isCut chooses move over copy, and isFolder chooses the folder or report variant,
            // giving four outcomes.
            if (bool.Parse(query["isCut"]))
            {
                if (isfolder)
                {
                    Repository.MoveFolder(item, dest);
                }
                else
                {
                    Repository.MoveReport(item, dest);
                }
            }
            else
            {
                if (isfolder)
                {
                    Repository.CopyFolder(item, dest);
                }
                else
                {
                    Repository.CopyReport(item, dest);
                }
            }
            return JsonConvert.SerializeObject("Paste " + item + " to " + dest);
        }
        /// <summary>
        /// A space is passed as the folder access, which compares below 'X', so an opened report is
        /// always reported with canDelete false.
        /// </summary>
        private string OpenReport(Dictionary<string, string> query)
        {
            var path = query["path"];
            var rep = new Web.Repository.Repository();
            var file = rep.LoadReport(path);
            return JsonConvert.SerializeObject(GetFileJson(rep, file, ' '));
        }
    }
}
