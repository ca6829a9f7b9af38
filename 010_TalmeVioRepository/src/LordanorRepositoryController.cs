/*
 * Wraps a default repository controller and sends cube comment work (reading, adding, updating,
 * deleting, history, attachments, tags and permission) to a Lordanor repository, while forwarding
 * nearly every other member to the wrapped controller unchanged. Each comment call is scoped by a
 * comment server string, built from the repository base URL and the tenant of the workbook given
 * at construction. Scheduling is mixed: schedules themselves are stored by the default controller,
 * but schedule folders, distribution lists and role expansion come from the tenants, roles and
 * users of the Lordanor repository. Role and user IDs travel as Guids packed from ints, with role
 * IDs negated, and are saved back as ints. Report events go to a stored procedure when a Lordanor
 * impersonation is registered and the default controller is SQL based.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;

using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Security;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Repository;

namespace TalmeVio.Repository
{
    /// <summary>
    /// Every call that is not redirected to the Lordanor repository ends up on the wrapped
    /// controller, so its state and permissions apply to those calls.
    /// </summary>
    public class LordanorRepositoryController : RepositoryController
    {
        /// <summary>
        /// Target of all forwarded members, and the store for schedules, folders and the int lists
        /// behind schedule distribution lists.
        /// </summary>
        RepositoryController _defaultController;
        /// <summary>
        /// Client for the Lordanor repository, built once per controller in the constructor with
        /// the caller's culture and base URL.
        /// </summary>
        LordanorRepository _repo;
        /// <summary>
        /// Prefix passed to every cube comment call. When the controller is built without a
        /// workbook it stays null and is passed through as null.
        /// </summary>
        string _commentServer;
        /// <summary>
        /// Logger from the service provider; only report event logging uses it here.
        /// </summary>
        TalmeVioLogger _logger;

        /// <summary>
        /// Chains to the workbook constructor with a null book, so no comment server is set and
        /// comment calls carry a null server.
        /// </summary>
        public LordanorRepositoryController(RepositoryController defaultController, string _baseUrl, System.Globalization.CultureInfo currentCulture)
            : this(null, defaultController, _baseUrl, currentCulture)
        {
        }

        /// <summary>
        /// The base class gets the user identity of the default controller, so both controllers act
        /// for the same user; the other two base arguments are null.
        /// </summary>
        public LordanorRepositoryController(TalmeVio.Model.Workbook book, RepositoryController defaultController, string _baseUrl, System.Globalization.CultureInfo currentCulture)
        : base(defaultController._userIdentity, null, null)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

            _defaultController = defaultController;
            // The repository is created before BaseUrl is set, and the comment server below reads
            // that BaseUrl, so these steps must stay in this order.
            _repo = new LordanorRepository(currentCulture, null);
            _repo.BaseUrl = _baseUrl;

            // This sets a property on the shared default controller object itself, so the change
            // remains in effect for any other code holding that controller.
            _defaultController.SchedulingUsesPath = true;

            if(book != null)
            {
                // The tenant becomes a path segment after the base URL; for example, base "srv"
                // and tenant "t1" give "srv/t1".
                _commentServer = _repo.BaseUrl + "/" + book.Tenant;
            }
        }

        /// <summary>
        /// Holds no value of its own and reads and writes the repository client's token directly,
        /// so it affects all later Lordanor calls made by this controller.
        /// </summary>
        public string AccessToken
        {
            get { return _repo.AccessToken; }
            set { _repo.AccessToken = value; }
        }

        public override void AddCubeComment(string connectionKey, CubeComment comment, List<Tuple<string, string, int>> parentMembers)
        {
            // The repository receives the comment as XML, together with the parent member tuples,
            // and returns the new ID.
            var commentId = _repo.AddCubeComment(_commentServer, connectionKey, comment.Xml, parentMembers);
            // The new ID is written back into the caller's comment object, so after the call the
            // caller holds the stored comment's ID.
            comment.CommentID = commentId;
        }

        public override void DeleteCubeComment(int nCommentID)
        {
            _repo.DeleteCubeComment(_commentServer, nCommentID);
        }

        public override string GetCubeCommentPermission()
        {
            return _repo.GetCubeCommentPermission(_commentServer);
        }

        /// <summary>
        /// Subscription results, admin roles, report paths and license history are answered by the
        /// default controller without change.
        /// </summary>
        public override SubscriptionResult GetAlertSubscriptionResult(string reportID, AlertSubscription sub, List<string> subUserGroups)
        {
            return _defaultController.GetAlertSubscriptionResult(reportID, sub, subUserGroups);
        }

        public override List<object> GetAdminRoles()
        {
            return _defaultController.GetAdminRoles();
        }


        public override List<AlertSubscription> GetAllSubscriptions()
        {
            return _defaultController.GetAllSubscriptions();
        }

        public override string GetFullReportPath(string report)
        {
            return _defaultController.GetFullReportPath(report);
        }

        public override string GetReportPathForSearchResults(string path)
        {
            return _defaultController.GetReportPathForSearchResults(path);
        }

        public override void LogLicenseHistory(int curcount, int maxConcurrentUsers)
        {
            _defaultController.LogLicenseHistory(curcount, maxConcurrentUsers);
        }

        public override bool HandlesRecentReports => _defaultController.HandlesRecentReports;

        /// <summary>
        /// Grid members are sent as their XML form. The returned string becomes the XML of a new
        /// collection, which then parses it.
        /// </summary>
        public override CubeCommentCollection GetCubeComments(string connectionKey, CubeCommentMemberCollection gridMembers, bool includeDescs, bool mergeComments)
        {
            var repoStr = _repo.GetCubeComments(_commentServer, connectionKey, gridMembers.Xml, includeDescs, mergeComments);
            var val = new CubeCommentCollection { Xml = repoStr };
            return val;
        }

        /// <summary>
        /// The Lordanor repository API offers no comment search.
        /// </summary>
        public override CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
        {
            // All arguments are ignored. Callers that reach this through the base type get
            // NotSupportedException and must be ready to catch it.
            throw new NotSupportedException("Cube comment search is not offered by the Lordanor repository.");
        }

        public override void UpdateCubeComment(CubeComment comment)
        {
            // Only the comment's XML is sent, so the comment ID has to be carried inside that XML
            // for the server to find the record.
            _repo.UpdateCubeComment(_commentServer, comment.Xml);
        }

        public override CubeCommentHistory GetCubeCommentHistory(int nCommentID)
        {
            // The history object is filled only through its XML setter from the server's string.
            var val = new CubeCommentHistory();
            val.Xml = _repo.GetCubeCommentHistory(_commentServer, nCommentID);
            return val;
        }

        /// <summary>
        /// The description flag picks which repository query runs. defaultMembers is passed only on
        /// the description path, and the ID range arguments are not passed to the repository at
        /// all.
        /// </summary>
        public override CubeCommentCollection GetCubeComments(List<string> commentKeys, bool mergeComments, bool exactMatch, int? nMinCommentID = null, int? nMaxCommentID = null, bool includedesc=false, List<string> defaultMembers =null)
        {
            var coll = new CubeCommentCollection();
            // Both branches overwrite this initial value, so the empty string is never returned as
            // a result.
            var repoStr = "";

            if (includedesc)
            {
                repoStr = _repo.GetCubeCommentsWithDescByKey(_commentServer, commentKeys, mergeComments, exactMatch, defaultMembers);
            }
            else
            {
                repoStr = _repo.GetCubeCommentsByKey(_commentServer, commentKeys, mergeComments, exactMatch);
            }
            coll.Xml = repoStr;
            return coll;
        }

        /// <summary>
        /// Attachments are addressed on the comment server by comment ID, plus attachment ID for
        /// reads and deletes, and the raw bytes pass through unchanged.
        /// </summary>
        public override void AddCubeCommentAttachment(string name, int commentID, Byte[] data)
        {
            _repo.AddCubeCommentAttachment(_commentServer, name, commentID, data);
        }

        public override void DeleteCubeCommentAttachment(int commentID, int attachmentID)
        {
            _repo.DeleteCubeCommentAttachment(_commentServer, commentID, attachmentID);
        }

        public override byte[] GetCubeCommentAttachment(int commentID, int attachmentID)
        {
            return _repo.GetCubeCommentAttachment(_commentServer, commentID, attachmentID);
        }

        /// <summary>
        /// Send-to schedules, bookmarks, usage history tables and user settings below are all
        /// answered by the default controller.
        /// </summary>
        public override void AddSendToSchedule(Model.Scheduling.SendToSchedule sendto)
        {
            _defaultController.AddSendToSchedule(sendto);
        }

        public override void UpdateSendToSchedule(Model.Scheduling.SendToSchedule sendto)
        {
            _defaultController.UpdateSendToSchedule(sendto);
        }

        public override void DeleteSendToSchedule(Guid guid)
        {
            _defaultController.DeleteSendToSchedule(guid);
        }

        public override CubeComment GetCubeComment(int nCommentID)
        {
            // Like the other comment reads, the object is built empty and filled from the XML
            // string returned by the server.
            var comment = new CubeComment();
            var repoStr = _repo.GetCubeComment(_commentServer, nCommentID);
            comment.Xml = repoStr;
            return comment;
        }

        public override RepositoryFolder GetPublishedPowerpointTemplatesLayout()
        {
            return _defaultController.GetPublishedPowerpointTemplatesLayout();
        }

        public override void AddBookmark(string path)
        {
            _defaultController.AddBookmark(path);
        }

        public override void DeleteBookmark(string path)
        {
            _defaultController.DeleteBookmark(path);
        }

        public override DataTable GetReportDataHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _defaultController.GetReportDataHistory(startDate, endDate, dateFormat);
        }

        public override DataTable GetReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _defaultController.GetReportViewHistory(startDate, endDate, dateFormat);
        }

        public override DataTable GetUserCountHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _defaultController.GetUserCountHistory(startDate, endDate, dateFormat);
        }

        public override bool GetActiveSessions()
        {
            return _defaultController.GetActiveSessions();
        }

        public override DataTable GetUserReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _defaultController.GetUserReportViewHistory(startDate, endDate, dateFormat);
        }

        public override RepositoryUserSettings GetUserSettings()
        {
            return _defaultController.GetUserSettings();
        }

        public override void LogReportEvent(string path, DateTime dtStartTime, DateTime dtEndTime, string strEventType,
            string strActiveSheet, string strFileType)
        {
            // Errors from either logging path are caught below and are not rethrown to the caller.
            try
            {
                // Both conditions must hold: an impersonation must be registered with the service
                // provider, and the default controller must be the SQL based one. Otherwise the
                // event goes to the default controller's own logging.
                if (ServiceProvider.Current.TryGetInstance<TalmeVio.Identity.LordanorImpersonation>(out var impersonation)
                    && _defaultController is SQLRepositoryController controller)
                {
                    // The user recorded is the impersonated name, not the user identity of this
                    // controller.
                    var user = impersonation.ImpersonateName;
                    // The repository path is split into a tenant and a report, and each is stored
                    // in its own procedure column.
                    LordanorRepository.GetTenant(path, out var tenant, out var report);

                    // The procedure gets tenant, report, user, both times, sheet and event type as
                    // name and value pairs. strFileType is not among them.
                    controller.ExecuteProcedure("ap_FL_LogReportEvent", new object[,]
                {
                    {"tenant", tenant },
                    {"report", report },
                    {"user", user },
                    {"starttime", dtStartTime },
                    {"endtime", dtEndTime },
                    {"sheet", strActiveSheet},
                    {"type", strEventType }
                });
                    // Returning here means the default controller does not log the same event a
                    // second time.
                    return;
                }
                else
                {
                    _defaultController.LogReportEvent(path, dtStartTime, dtEndTime, strEventType, strActiveSheet, strFileType);
                }
            }
            catch (Exception e)
            {
                // Logging failures are only written to the log, so a failed event record never
                // interrupts report handling.
                _logger.Error(e, "Error loging Lordanor.LogReportEvent");
            }
        }

        public override string UserReportsFolderPath => _defaultController.UserReportsFolderPath;

        /// <summary>
        /// Static, so it is shared by every instance. GetParameters passes it to the repository as
        /// the download location for non-grid files.
        /// </summary>
        public static string TempFolder { get; set; }


        public override bool AddDistributionGroup(DistributionGroup distributionGroup)
            => _defaultController.AddDistributionGroup(distributionGroup);

        public override bool AddDistributionList(DistributionList distributionList)
            => _defaultController.AddDistributionList(distributionList);

        /// <summary>
        /// File, image, report, backup, schedule and folder creation all go to the default
        /// controller; only comments go to the Lordanor repository.
        /// </summary>
        public override string AddFile(string Folder, string ReportName, byte[] xml, FileFormats fileFormat)
            => _defaultController.AddFile(Folder, ReportName, xml, fileFormat);


        public override string AddImage(string ImageName, byte[] Image)
            => _defaultController.AddImage(ImageName, Image);

        public override bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
            => _defaultController.AddImmediateRunEmail(emailAddress, smtpServer, subject, bodyText);

        public override bool AddImmediateRunSchedule(string schedulePattern)
            => _defaultController.AddImmediateRunSchedule(schedulePattern);

        public override void AddItemPermission(string path, string memberType, int memberID, string accessRight)
        {
            _defaultController.AddItemPermission(path, memberType, memberID, accessRight);
        }

        public override string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            return _defaultController.AddReport(Folder, ReportName, IsXlsx, excel, xml, css);
        }

        public override bool AddBackup(string path, byte[] backupFile)
            => _defaultController.AddBackup(path, backupFile);

        public override byte[] GetBackup(string path)
            => _defaultController.GetBackup(path);

        public override bool AddSchedule(Schedule schedule)
            => _defaultController.AddSchedule(schedule);

        public override bool AddSmtpServer(SmtpServer smtpServer)
           => _defaultController.AddSmtpServer(smtpServer);

        public override string AddSubDirectory(string Path, string Name)
            => _defaultController.AddSubDirectory(Path, Name);

        public override string AddUrl(string Folder, RepositoryUrlFile repoURL)
            => _defaultController.AddUrl(Folder, repoURL);

        public override void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text)
            => _defaultController.AddWorkbookComment(path, sheetName, parameters, text);

        public override bool CanAdminScheduleFromExcel()
            => _defaultController.CanAdminScheduleFromExcel();

        public override bool CanImportExportRepository()
            => _defaultController.CanImportExportRepository();

        public override bool CanScheduleFromExcel()
            => _defaultController.CanScheduleFromExcel();

        public override void ClearOldPreviewItems(int ageInDays)
        {
            _defaultController.ClearOldPreviewItems(ageInDays);
        }

        public override void DeleteDirectory(string Path)
        {
            _defaultController.DeleteDirectory(Path);
        }

        public override bool DeleteDistributionGroup(DistributionGroup distributionGroup)
            => _defaultController.DeleteDistributionGroup(distributionGroup);

        public override bool DeleteDistributionList(DistributionList distributionList)
            => _defaultController.DeleteDistributionList(distributionList);

        public override void DeleteFile(FileFormats Type, string Path, bool AbsolutePath)
        {
            _defaultController.DeleteFile(Type, Path, AbsolutePath);
        }

        public override bool DeleteSchedule(Schedule schedule)
            => _defaultController.DeleteSchedule(schedule);

        public override bool DeleteSmtpServer(SmtpServer smtpServer)
            => _defaultController.DeleteSmtpServer(smtpServer);

        public override void DeleteUnusedImages()
        {
            _defaultController.DeleteUnusedImages();
        }

        public override Dictionary<string, byte[]> DownloadReport(string path)
            => _defaultController.DownloadReport(path);

        public override string DownloadXmlFile(string path)
            => _defaultController.DownloadXmlFile(path);

        public override RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, Guid scheduleGuid)
            => _defaultController.ExpandMembers(memberGroup, scheduleGuid);

        public override Dictionary<string, byte[]> ExportReportFiles(string path)
            => _defaultController.ExportReportFiles(path);

        public override bool FileExists(string Folder, string ReportName, string Extension)
            => _defaultController.FileExists(Folder, ReportName, Extension);

        public override WorkbookComment GetComment(int id)
            => _defaultController.GetComment(id);


        public override DistributionGroup GetDistributionGroup(Guid id)
            => _defaultController.GetDistributionGroup(id);

        public override DistributionGroupCollection GetDistributionGroups()
            => _defaultController.GetDistributionGroups();

        public override DistributionList GetDistributionList(Guid id)
            => _defaultController.GetDistributionList(id);

        /// <summary>
        /// Finds the tenant name of a schedule by matching the schedule's FolderID, as a string,
        /// against the Path of each tenant folder. A schedule whose folder is not a tenant folder
        /// raises an exception that names both IDs.
        /// </summary>
        private string GetTenantFromSchedule(Guid scheduleID)
        {
            var schedule = _defaultController.GetSchedule(scheduleID);
            // GetScheduleFolders(null) queries the user's tenants and calls AddSubDirectory for
            // each one, so every tenant lookup repeats that work.
            var tenant = GetScheduleFolders(null).SubFolders.FirstOrDefault(f => f.Path == schedule.FolderID.ToString());
            if (tenant == null)
                throw new Exception($"Invalid schedule  {scheduleID} or invalid tenant ({schedule.FolderID})");
            return tenant.Name;
        }

        /// <summary>
        /// Packs an int into the first four bytes of a Guid and leaves the other twelve as zero.
        /// Guid2Int reads those four bytes back, so Guid2Int(Int2Guid(n)) returns n, including
        /// negative role IDs.
        /// </summary>
        static Guid Int2Guid(int value)
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(value).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        /// <summary>
        /// Only the first four bytes count. Guids that differ only in later bytes map to the same
        /// int.
        /// </summary>
        static int Guid2Int(Guid value)
        {
            return BitConverter.ToInt32(value.ToByteArray(), 0);
        }

        /// <summary>
        /// Builds the pickable recipients of a schedule from its tenant: each role is listed under
        /// its negated ID and each user under its own ID. For example, role 4 becomes Int2Guid(-4)
        /// and user 4 becomes Int2Guid(4), and the sign lets ExpandRoleMembers tell them apart.
        /// </summary>
        public override DistributionListCollection GetDistributionLists(Guid scheduleID)
        {
            // An empty schedule Guid returns an empty collection without any tenant lookup, so an
            // unknown schedule does not throw here.
            if (scheduleID == Guid.Empty) return new DistributionListCollection();
            var tenant = GetTenantFromSchedule(scheduleID);

            DistributionListCollection distributionLists = new DistributionListCollection();
            foreach (var role in _repo.GetRoles(tenant, false))
            {
                distributionLists.Add(new DistributionList() { Guid = Int2Guid(-role.Item1), Name = role.Item2 });
            }
            foreach (var user in _repo.GetUsers(tenant))
            {
                distributionLists.Add(new DistributionList() { Guid = Int2Guid(user.Item1), Name = user.Item2 });
            }
            return distributionLists;
        }

        public override string GetScheduleOwner(Guid guid)
            => _defaultController.GetScheduleOwner(guid);

        public override byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat)
            => _defaultController.GetFile(Folder, ReportName, fileFormat);

        public override string[] GetFiles(string Path, string[] SearchPatterns)
            => _defaultController.GetFiles(Path, SearchPatterns);

        public override List<RepositoryFile> GetHomeReports(string activeView)
            => _defaultController.GetHomeReports(activeView);

        public override ImmediateRunCollection GetImmediateRuns()
        {
            return _defaultController.GetImmediateRuns();
        }

        /// <summary>
        /// True only when the path ends with the grid file extension. Those files are read through
        /// the default controller, and all others are read from the Lordanor repository.
        /// </summary>
        bool UseDefaultController(string Path)
        {
            if (Path.EndsWith(FileFormat.GetFileExtension(FileFormats.Grid)))
                return true;
            return false;
        }


        public override ParameterCollection GetParameters(string Path)
        {
            if(UseDefaultController(Path))
            {
                return _defaultController.GetParameters(Path);
            }

            // Non-grid files are downloaded from the repository into TempFolder, and their
            // parameters are parsed with the shared base helper.
            var file = _repo.GetFileContent(Path, TempFolder, null);
            return RepositoryController.GetParametersFromFile(file);

        }


        public override DataSet GetPermissionDetails(string path, int permissionID)
            => _defaultController.GetPermissionDetails(path, permissionID);

        public override Tuple<bool, byte[]> GetPreviewImage(string path)
            => _defaultController.GetPreviewImage(path);

        public override RepositoryFolder GetPublishedConnectionsLayout()
            => _defaultController.GetPublishedConnectionsLayout();

        public override RepositoryFolder GetPublishedGridsLayout()
            => _defaultController.GetPublishedGridsLayout();

        public override RepositoryFolder GetPublishedGridsLayout(string path)
            => _defaultController.GetPublishedGridsLayout(path);

        public override RepositoryFolder GetPublishedSqlQueriesLayout()
            => _defaultController.GetPublishedSqlQueriesLayout();

        public override RepositoryFolder GetPublishedTemplateWorkbooksLayout(string path)
            => _defaultController.GetPublishedTemplateWorkbooksLayout(path);

        public override ScheduleCollection GetReportSchedules(string path)
        {
            return _defaultController.GetReportSchedules(path);
        }

        public override DataSet GetRepositoryItemInformation(string path)
            => _defaultController.GetRepositoryItemInformation(path);

        public override RepositoryFolder GetRepositoryLayout(string[] FileTypes, string Directory, bool Recursive)
            => _defaultController.GetRepositoryLayout(FileTypes, Directory, Recursive);

        public override DataSet GetRepositoryPermissionTypes()
            => _defaultController.GetRepositoryPermissionTypes();

        public override DataTable GetRepositoryTree()
            => _defaultController.GetRepositoryTree();

        public override List<string> GetRepositoryUserFields()
            => _defaultController.GetRepositoryUserFields();

        public override DataSet GetRepositoryUsersGroups()
            => _defaultController.GetRepositoryUsersGroups();

        /// <summary>
        /// For report schedules, the stored int IDs are turned back into distribution lists by
        /// matching them against the current roles and users of the tenant. IDs with no match, such
        /// as a removed user, are silently dropped from the result.
        /// </summary>
        public override Schedule GetSchedule(Guid id)
        {
            var schedule = _defaultController.GetSchedule(id);
            if (schedule is ReportSchedule report)
            {
                // The schedule's own Guid is used to find its tenant, so the schedule must sit in
                // a tenant folder or GetTenantFromSchedule throws.
                var distributionLists = GetDistributionLists(report.Guid);
                foreach (int nID in _defaultController.GetScheduleDistributionLists(report))
                {
                    // The stored int is converted with Int2Guid, so a stored -4 matches the role
                    // entry built from role 4.
                    var dl = distributionLists.FirstOrDefault(l => l.Guid == Int2Guid(nID));
                    if (dl != null)
                        report.DistributionLists.Add(dl);
                }
            }
            return schedule;
        }

        /// <summary>
        /// A null or empty folder returns a virtual root with one writable subfolder per tenant of
        /// the user, while the root itself is read-only. Any other folder goes to the default
        /// controller.
        /// </summary>
        public override RepositoryFolder GetScheduleFolders(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                var folders = new RepositoryFolder();
                foreach (var t in _repo.GetUserTenants(true))
                {
                    // A directory named after the tenant is requested under the fixed parent "-7"
                    // on every call. The returned ID becomes the folder Path that schedules point
                    // at through FolderID.
                    var tenantfolderid = _defaultController.AddSubDirectory((-7).ToString(), t.Name);
                    folders.SubFolders.Add(new RepositoryFolder { Name = t.Name, Path = tenantfolderid, AccessRight = "W" });
                }
                folders.AccessRight = "R";
                return folders;
            }

            // Named folders, including the tenant folders returned above, are resolved by the
            // default controller.
            return _defaultController.GetScheduleFolders(folder);
            
        }

        public override System.Data.DataTable GetScheduleRunHistory(Guid uniqueid)
            => _defaultController.GetScheduleRunHistory(uniqueid);

        public override System.Data.DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
            => _defaultController.GetScheduleRunMessages(uniqueid, nRunID);

        public override Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
            => _defaultController.GetScheduleRunResults();

        public override TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
            => _defaultController.GetScheduleUserDetails(nUserId);

        public override ScheduleCollection GetSchedules()
            => _defaultController.GetSchedules();

        public override SendToScheduleCollection GetSendToSchedules()
            => _defaultController.GetSendToSchedules();

        public override SmtpServer GetSmtpServer(Guid id)
            => _defaultController.GetSmtpServer(id);

        public override SmtpServerCollection GetSmtpServers()
            => _defaultController.GetSmtpServers();

        public override string GetUrlFileAddress(string Path)
            => _defaultController.GetUrlFileAddress(Path);

        public override string GetUrlReportLink(string FilePath)
            => _defaultController.GetUrlReportLink(FilePath);

        public override byte[] GetUserImage(int nUserID)
            => _defaultController.GetUserImage(nUserID);

        public override List<WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters)
            => _defaultController.GetWorkbookComments(path, sheetName, parameters);

        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream, Func<string, byte[], byte[]> fileAction)
            => _defaultController.ReadRepositoryImport(stream, fileAction);

        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream)
            => _defaultController.ReadRepositoryImport(stream);

        public override bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
            => _defaultController.ImportReport(report, out problemReport);

        public override bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
            => _defaultController.ImportReportFiles(path, reportName, files);

        public override bool ImportReportLink(string path, string reportName, byte[] file)
            => _defaultController.ImportReportLink(path, reportName, file);

        public override RepositoryFile LoadReport(string Path)
            => _defaultController.LoadReport(Path);

        /// <summary>
        /// Moves, copies, renames, permission changes and version settings all go to the default
        /// controller.
        /// </summary>
        public override void MoveReport(string reportPath, string destPath)
        {
            _defaultController.MoveReport(reportPath, destPath);
        }

        public override void MoveFolder(string folderPath, string destPath)
        {
            _defaultController.MoveFolder(folderPath, destPath);
        }

        public override void CopyReport(string reportPath, string destPath)
        {
            _defaultController.CopyReport(reportPath, destPath);
        }

        public override void CopyFolder(string folderPath, string destPath)
        {
            _defaultController.CopyFolder(folderPath, destPath);
        }

        public override void RemoveItemPermssion(string path, int permissionID)
        {
            _defaultController.RemoveItemPermssion(path, permissionID);
        }

        public override string RenameDirectory(string Path, string Name)
            => _defaultController.RenameDirectory(Path, Name);

        public override string RenameFile(FileFormats Type, string Path, string Name)
            => _defaultController.RenameFile(Type, Path, Name);

        public override List<string> SearchRepository(string matchString)
            => _defaultController.SearchRepository(matchString);

        public override void SetFolderPermission(string folderid, string sid, string permission)
        {
            _defaultController.SetFolderPermission(folderid, sid, permission);
        }

        public override bool UpdateDistributionGroup(DistributionGroup distributionGroup)
            => _defaultController.UpdateDistributionGroup(distributionGroup);

        public override bool UpdateDistributionList(DistributionList distributionList)
            => _defaultController.UpdateDistributionList(distributionList);

        public override void UpdateItemComment(string path, int version, string comment)
        {
            _defaultController.UpdateItemComment(path, version, comment);
        }

        public override void UpdateItemLiveVersion(string path, int liveversion)
        {
            _defaultController.UpdateItemLiveVersion(path, liveversion);
        }

        public override void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight)
        {
            _defaultController.UpdateItemPermission(path, permissionID, memberType, memberID, accessRight);
        }

        public override void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
        {
            _defaultController.UpdateItemPermissionOverideSetting(path, blnOverride);
        }

        public override void UpdateItemVersionLocked(string path, bool isLocked)
        {
            _defaultController.UpdateItemVersionLocked(path, isLocked);
        }

        public override void UpdatePreviewImage(string path, byte[] image)
        {
            _defaultController.UpdatePreviewImage(path, image);
        }

        /// <summary>
        /// The schedule is saved first, and its distribution lists are stored only if that save
        /// returns true. This is the reverse of GetSchedule.
        /// </summary>
        public override bool UpdateSchedule(Schedule schedule)
        {
            var val = _defaultController.UpdateSchedule(schedule);
            if (val && (schedule is ReportSchedule report))
            {
                // Each list Guid is reduced to its int with Guid2Int, so roles are stored as
                // negative values and users as positive ones.
                _defaultController.UpdateScheduleDistributionLists(report, report.DistributionLists.Select(r => Guid2Int(r.Guid)).ToList());
            }
            return val; 
        }

        public override bool UpdateSmtpServer(SmtpServer smtpServer)
            => _defaultController.UpdateSmtpServer(smtpServer);

        /// <summary>
        /// Uploading reuses the default controller's update call, so upload and update store the
        /// image the same way.
        /// </summary>
        public override void UploadPreviewImage(string path, byte[] bytes)
        {
            _defaultController.UpdatePreviewImage(path, bytes);
        }

        public override void AddUserReportFile(string reportPath, string filename, byte[] data)
        {
            // Only the SQL based default controller can store user report files. With any other
            // controller the call returns without doing anything.
            if(_defaultController is SQLRepositoryController sqlrc)
            {
                // The acting user's ID from this controller's identity is sent along with the
                // path, file name and bytes.
                sqlrc.ExecuteProcedure("ap_XL3_AddUserDirectReportFile", new object[,]
                {
                    {"nWhoAmI", _userIdentity.UserID},
                    {"path", reportPath},
                    {"name", filename},
                    {"data", data}
                });
            }
        }

        public override string GetReportPathForPowerBIVisual(string guid)
            => _defaultController.GetReportPathForPowerBIVisual(guid);

        public override void SetReportPathForPowerBIVisual(string guid, string path)
        {
            _defaultController.SetReportPathForPowerBIVisual(guid, path);
        }

        public override bool CanSubscribeToAlerts()
            => _defaultController.CanSubscribeToAlerts();


        public override bool CanWebAdmin()
            => _defaultController.CanWebAdmin();

        public override bool CanEditTemplates()
            => _defaultController.CanEditTemplates();

        /// <summary>
        /// Turns a distribution list Guid into (name, culture, third user field) tuples for the
        /// schedule's tenant. A negative decoded ID is a role and is expanded to its member IDs; a
        /// positive ID is a single user. For example, Int2Guid(-4) looks up role 4 and returns
        /// every tenant user listed in that role.
        /// </summary>
        public override List<Tuple<string, string, string>> ExpandRoleMembers(Guid guid, Guid scheduleGuid)
        {
            List<Tuple<string, string, string>> list = new List<Tuple<string, string, string>>();
            var tenant = GetTenantFromSchedule(scheduleGuid);
            var id = Guid2Int(guid);
            List<int> allUsers = new List<int>();
            if (id < 0)
            {
                // Multiplying by -1 undoes the negation applied in GetDistributionLists. An
                // unknown role adds no IDs, so the result is an empty list.
                var role = _repo.GetRoles(tenant, true).FirstOrDefault(r => r.Item1 == id * -1);
                if( role != null)
                    allUsers.AddRange(role.Item3);
            }
            else
                allUsers.Add(id);

            // Member IDs are matched against the tenant's user list, and IDs missing from it are
            // skipped.
            foreach (var user in _repo.GetUsers(tenant).Where(u => allUsers.Contains(u.Item1)))
            {
                // The culture is always the fixed "en-us", whatever the user's own settings are.
                list.Add(new Tuple<string, string, string>(user.Item2, "en-us", user.Item3));
            }
            return list;
        }

        /// <summary>
        /// Subscription feeds, alerts, schedule subscriptions and published messages below are
        /// answered by the default controller.
        /// </summary>
        public override SubscriptionResults GetSubscriptionFeed(Guid guid)
        {
            return _defaultController.GetSubscriptionFeed(guid);
        }

        public override AlertSubscriptionCollection GetAlertSubscriptions()
        {
            return _defaultController.GetAlertSubscriptions();
        }

        public override void UpdateAlertSubscriptions(AlertSubscriptionCollection alerts)
        {
            _defaultController.UpdateAlertSubscriptions(alerts);
        }
        
        public override SubscriptionResults GetCommentAlertResults(int lastMaxCommentID, int curMaxCommentID)
        {
             return  _defaultController.GetCommentAlertResults(lastMaxCommentID, curMaxCommentID);
        }

        public override SubscriptionResults GetRepositoryAlertResults(int lastMaxChangeID, int curMaxChangeID)
        {
            return _defaultController.GetRepositoryAlertResults(lastMaxChangeID, curMaxChangeID);
        }

        public override void AddScheduleSubscription(Guid guid)
        {
            _defaultController.AddScheduleSubscription(guid);
        }

        public override void DeleteScheduleSubscription(Guid guid)
        {
            _defaultController.DeleteScheduleSubscription(guid);
        }

        public override ScheduleCollection GetScheduleSubscriptions()
        {
            return _defaultController.GetScheduleSubscriptions();
        }

        public override RepositoryFolder GetAvailableScheduleSubscriptions()
        {
            return _defaultController.GetAvailableScheduleSubscriptions();
        }

        public override RepositoryFolder GetAvailableCanRunSchedules()
        {
            return _defaultController.GetAvailableCanRunSchedules();
        }

        public override void UpdateAllowTagging(bool allow)
        {
            _defaultController.UpdateAllowTagging(allow);
        }

        /// <summary>
        /// Always reports tagging as allowed, whatever was passed to UpdateAllowTagging, because
        /// that setting is stored only on the default controller.
        /// </summary>
        public override bool GetTaggingSetting()
        {
            return true;
        }

        /// <summary>
        /// Unlike the tagging setting, the available tags come from the comment server and use the
        /// same scope as the other comment calls.
        /// </summary>
        public override Dictionary<string, string> GetAvailableCommentTags()
        {
            return _repo.GetAvailableCommentTags(_commentServer);
        }

        public override RepositoryFolder GetPublishedMessages(string folder)
        {
            return _defaultController.GetPublishedMessages(folder);
        }

        public override string PublishMessage(string path, string targetType, string Name, byte[] XmlFile)
        {
            return _defaultController.PublishMessage(path, targetType, Name, XmlFile);
        }

        public override byte[] GetPublishMessage(string path)
        {
            return _defaultController.GetPublishMessage(path);
        }
    }
}
