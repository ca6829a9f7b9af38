/*
 * Combines report folders read from SharePoint over WebDAV with a default repository controller
 * that handles all other storage. The constructor reconfigures a SQL default controller. On first
 * use it also builds a process-wide list of SharePoint servers, either from an XML file or from
 * the single address it is given. GetRepositoryLayout puts the default controller's personal
 * folder in front of one WebDAV tree per server, and GetParameters downloads http or https reports
 * through SharepointController. Nearly every other member hands its arguments straight to the
 * default controller. HandleImpersonation can switch these remote calls to the process identity,
 * and SharePointServer plus its collection are the XML-serialisable entries of the server list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Principal;
using System.Web;
using System.Xml;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.IO;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Security.Cryptography;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Repository
{
    /// <summary>
    /// All instances share one static server list, so whichever instance is built first in the
    /// process decides which servers are listed. The sharepointAddress passed to later instances is
    /// stored but never read again, because the address is only consulted while the list is being
    /// created.
    /// </summary>
    public class SharepointRepositoryController : RepositoryController
    {
        #region Member Variables

        /// <summary>
        /// Either the literal "xml", meaning the server list is read from a file, or an address
        /// that becomes both the Name and the Url of the only server.
        /// </summary>
        private string _sharePointAddress;
        /// <summary>
        /// When true, WebDAV and SharePoint calls run as the process identity rather than the
        /// caller's identity; see HandleImpersonation.
        /// </summary>
        private bool _useAppPoolUser;
        /// <summary>
        /// Receives almost every call this class gets, so it must not be null. Nearly every member
        /// dereferences it with no check.
        /// </summary>
        private RepositoryController _defaultController;
        /// <summary>
        /// Used as a plain string prefix for relative paths such as "..\..\xml" and "..\..\temp",
        /// so it needs a trailing directory separator to form a valid path.
        /// </summary>
        private string _repositoryRootMapped;
        /// <summary>
        /// Static and created lazily by the first constructor call, then reused by every later
        /// instance.
        /// </summary>
        private static SharePointServerCollection _sharePointServers;

        #endregion

        #region Constructor

        /// <summary>
        /// The base class receives only the identity, with null for its other two arguments. All
        /// storage work is delegated to defaultController instead.
        /// </summary>
        public SharepointRepositoryController(RepositoryIdentity identity, string sharepointAddress, bool useAppPoolUser, RepositoryController defaultController, string repositoryRootMapped) :
            base(identity, null, null)
        {
            _sharePointAddress = sharepointAddress;
            _useAppPoolUser = useAppPoolUser;
            _defaultController = defaultController;
            _repositoryRootMapped = repositoryRootMapped;
            // Only a SQL default controller is reconfigured, and any other controller type is used
            // as it is. The two settings are written onto the passed instance itself, so any other
            // code holding that controller sees them as well.
            if (defaultController is SQLRepositoryController)
            {
                ((SQLRepositoryController)defaultController).UsePathsForLinks = true;
                ((SQLRepositoryController)defaultController).SqlRepositoryMode = SQLRepositoryController.SqlMode.MixedMode;
            }

            // The null check means the list is built once per process, and only from the first
            // instance's address.
            if (_sharePointServers == null)
            {
                _sharePointServers = new SharePointServerCollection();

                // The file is always loaded as the process identity, whatever _useAppPoolUser
                // says. For any other address, a single server is added using that string for both
                // its name and its URL.
                if (_sharePointAddress == "xml")
                    using (WindowsIdentity.Impersonate(IntPtr.Zero))
                    {
                        // Example: with a mapped root of C:\site\repo\ the path resolves to
                        // C:\site\repo\..\..\xml\SharepointServers.xml, which is
                        // C:\xml\SharepointServers.xml.
                        _sharePointServers.LoadXml(repositoryRootMapped + @"..\..\xml\SharepointServers.xml");
                    }
                else
                    _sharePointServers.Add(new SharePointServer() { Name = _sharePointAddress, Url = _sharePointAddress });
            }
        }
        #endregion 

        #region Properties

        /// <summary>
        /// The personal reports folder always comes from the default store, never from SharePoint.
        /// </summary>
        public override string UserReportsFolderPath
        {
            get { return _defaultController.UserReportsFolderPath; }
        }
        #endregion


        #region Helper Methods

        /// <summary>
        /// Returns null when impersonation is off. A using statement over null is legal in C# and
        /// disposes nothing, so the caller's current identity stays in effect. When impersonation
        /// is on, disposing the returned context restores the identity that was active before.
        /// </summary>
        private IDisposable HandleImpersonation()
        {
            if (_useAppPoolUser)
                return WindowsIdentity.Impersonate(IntPtr.Zero);
            else
                return null;
        }

        #endregion

        #region RepositoryController (SharePoint Specific Methods)

        /// <summary>
        /// Accepts either a plain path or an encrypted one marked by a leading "@". Either way the
        /// event is logged by the default controller under the plain path.
        /// </summary>
        public override void LogReportEvent(string path, DateTime dtStartTime, DateTime dtEndTime, string strEventType, string strActiveSheet, string strFileType)
        {
            // A null path is dropped silently, so no event is logged.
            if (path == null)
                return;

            // Only paths starting with "@" are decrypted. Any other path is passed through
            // unchanged.
            if (path.StartsWith("@"))
            {
                // TrimStart removes every leading "@", not just one. Spaces are turned back into
                // "+" because the cipher text may contain "+", which URL query decoding reads as a
                // space.
                path = path.TrimStart(new[] { '@' }).Replace(' ', '+');
                path = StringCipher.DecryptWithRandomness(path);
            }

            // The default controller always receives the decrypted path, so its log never sees the
            // "@" form.
            _defaultController.LogReportEvent(path, dtStartTime, dtEndTime, strEventType, strActiveSheet, strFileType);
        }

        /// <summary>
        /// Comment permissions and the cube comment calls that follow are handled only by the
        /// default store, so SharePoint reports share the same comment data as local ones.
        /// </summary>
        public override string GetCubeCommentPermission()
        {
            return _defaultController.GetCubeCommentPermission();
        }

        public override void AddCubeComment(string connectionKey, CubeComment comment, List<Tuple<string, string, int>> parentMembers)
        {
            _defaultController.AddCubeComment(connectionKey, comment, parentMembers);
        }

        public override void DeleteCubeComment(int nCommentID)
        {
            _defaultController.DeleteCubeComment(nCommentID);
        }

        public override bool GetActiveSessions()
        {
            return _defaultController.GetActiveSessions();
        }

        /// <summary>
        /// The history tables come from the default store alone. Activity against SharePoint
        /// reports shows up here only through calls such as LogReportEvent that reach that store.
        /// </summary>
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

        public override DataTable GetUserReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _defaultController.GetUserReportViewHistory(startDate, endDate, dateFormat);
        }
        
        public override CubeCommentCollection GetCubeComments(string connectionKey, CubeCommentMemberCollection gridMembers, bool includeDescs, bool mergeComments)
        {
            return _defaultController.GetCubeComments(connectionKey, gridMembers, includeDescs, mergeComments);
        }

        public override void UpdateCubeComment(CubeComment comment)
        {
            _defaultController.UpdateCubeComment(comment);
        }

        /// <summary>
        /// Only the personal folder is taken from the default layout, and any other top-level
        /// folders it returns are dropped. The SharePoint trees fill the rest of the result.
        /// </summary>
        public override RepositoryFolder GetRepositoryLayout(string[] FileTypes, string Directory, bool Recursive)
        {
            // FirstOrDefault keeps only the first folder flagged IsPersonalFolder, and returns
            // null when there is none.
            RepositoryFolder personalFolder = _defaultController.GetRepositoryLayout(FileTypes, Directory, Recursive).
                SubFolders.FirstOrDefault(folder => folder.IsPersonalFolder);

            RepositoryFolder repository = new RepositoryFolder();

            // Servers are visited in list order, so that order sets the order of the server
            // folders in the result.
            foreach (SharePointServer server in _sharePointServers)
            {
                // Any exception while listing one server is swallowed, so the remaining servers
                // still appear. With a single server, a failure leaves the empty root folder
                // created above.
                try
                {
                    RepositoryFolder serverFolder = GetRepositoryLayout(server.Url, FileTypes, Directory, Recursive);
                    // With more than one server, each server that has at least one folder or file
                    // becomes a subfolder renamed to the server's Name, and empty servers are left
                    // out. With exactly one server, its tree becomes the root itself. Example:
                    // servers A (two folders) and B (empty) give a root of [personal, A].
                    if (_sharePointServers.Count > 1)
                    {
                        if (serverFolder.SubFolders.Count > 0 || serverFolder.Files.Count > 0)
                        {
                            serverFolder.Name = server.Name;
                            repository.SubFolders.Add(serverFolder);
                        }
                    }
                    else
                        repository = serverFolder;
                }
                catch { }
            }
            // Index 0 keeps the personal folder ahead of every SharePoint folder, whether the root
            // is a server tree or the multi-server container.
            if (personalFolder != null)
                repository.SubFolders.Insert(0, personalFolder);

            return repository;
        }

        /// <summary>
        /// Lists one server over WebDAV, with HandleImpersonation applied, and converts the result
        /// into repository folders.
        /// </summary>
        private RepositoryFolder GetRepositoryLayout(string sharepointAddress, string[] FileTypes, string Directory, bool Recursive)
        {
            using (HandleImpersonation())
            {
                WebDavController controller = new WebDavController(true);

                // Maps the requested file patterns to the extensions WebDAV searches for: "*.xml"
                // becomes ".xl3wbz" and "*.xl3ab" becomes ".xl3abz". Any other pattern adds
                // nothing, and when neither matches the list stays empty.
                List<string> directorySearchTypes = new List<string>();

                if (FileTypes.Contains("*.xml"))
                    directorySearchTypes.Add(".xl3wbz");
                if (FileTypes.Contains("*.xl3ab"))
                    directorySearchTypes.Add(".xl3abz");

                // The whole listing runs inside the using block, so it runs as the process
                // identity when _useAppPoolUser is set.
                WebDavFolder sharePointFolder = controller.GetRepository(sharepointAddress, directorySearchTypes, true);

                // PopulateFolder only copies objects in memory, so calling it inside the
                // impersonation scope changes nothing it does.
                return PopulateFolder(sharePointFolder);
            }
        }

        /// <summary>
        /// Copies a WebDAV tree into repository objects depth first, keeping the order of
        /// subfolders and files. Only name, path and, for files, description are copied.
        /// </summary>
        private RepositoryFolder PopulateFolder(WebDavFolder folder)
        {
            RepositoryFolder newFolder = new RepositoryFolder();

            newFolder.Name = folder.Name;
            // Every folder, and every file below, gets the fixed access right "R" regardless of
            // its permissions on SharePoint.
            newFolder.AccessRight = "R";
            newFolder.Path = folder.Path;

            // Recursion reaches every nested folder. The depth is bounded only by the depth of the
            // WebDAV tree.
            foreach (WebDavFolder subFolder in folder.SubFolders)
                newFolder.SubFolders.Add(PopulateFolder(subFolder));


            foreach (WebDavFile file in folder.Files)
            {
                RepositoryFile newFile = new RepositoryFile();
                newFile.Name = file.Name;
                newFile.Path = file.Path;
                newFile.Description = file.Description;
                newFile.AccessRight = "R";
                newFolder.Files.Add(newFile);
            }
            return newFolder;
        }

        /// <summary>
        /// Routes by path form: URLs are read from SharePoint and any other path goes to the
        /// default store.
        /// </summary>
        public override ParameterCollection GetParameters(string Path)
        {
            ParameterCollection parameters;
            if (Path.ToLower().StartsWith("http://") || Path.ToLower().StartsWith("https://"))
            {
                using (HandleImpersonation())
                {
                    // Downloads go to a temp folder two levels above the mapped repository root.
                    SharepointController controller = new SharepointController(_repositoryRootMapped + @"..\..\temp");
                    // The download returns the report's files keyed by name, and the shared static
                    // helper reads the parameters from that set.
                    Dictionary<string, byte[]> resultFiles = controller.DownloadReport(Path);
                    parameters = RepositoryController.GetParametersFromFile(resultFiles);
                }
            }
            else
                parameters = _defaultController.GetParameters(Path);
            return parameters;
        }

        public override void ClearOldPreviewItems(int ageInDays)
        {
            _defaultController.ClearOldPreviewItems(ageInDays);
        }

        public override void DeleteUnusedImages()
        {
            _defaultController.DeleteUnusedImages();
        }

        /// <summary>
        /// There is no http or https check here, unlike GetParameters, so a SharePoint URL reaches
        /// the default controller unchanged.
        /// </summary>
        public override RepositoryFile LoadReport(string Path)
        {
            return _defaultController.LoadReport(Path);
        }
        
        public override List<string> SearchRepository(string matchString)
        {
            return _defaultController.SearchRepository(matchString);
        }
        
        /// <summary>
        /// The address is built by the default store even for SharePoint paths.
        /// </summary>
        public override string GetUrlFileAddress(string Path)
        {
            return _defaultController.GetUrlFileAddress(Path);
        }

        /// <summary>
        /// New reports are always saved to the default store. Nothing in this class writes to
        /// SharePoint.
        /// </summary>
        public override string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            return _defaultController.AddReport(Folder, ReportName, IsXlsx, excel, xml, css);
        }

        public override bool AddBackup(string path, byte[] backupFile)
        {
            return _defaultController.AddBackup(path, backupFile);
        }

        public override byte[] GetBackup(string path)
        {
            return _defaultController.GetBackup(path);
        }

        /// <summary>
        /// Like LoadReport, this does no URL routing, so only GetParameters downloads from
        /// SharePoint directly.
        /// </summary>
        public override Dictionary<string, byte[]> DownloadReport(string path)
        {
            return _defaultController.DownloadReport(path);
        }

        public override bool CanImportExportRepository()
        {
            return _defaultController.CanImportExportRepository();
        }

        public override Dictionary<string, byte[]> ExportReportFiles(string path)
        {
            return _defaultController.ExportReportFiles(path);
        }

        /// <summary>
        /// Both import overloads, and the per-report imports below, write only to the default
        /// store.
        /// </summary>
        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream, Func<string, byte[], byte[]> fileAction)
        {
            return _defaultController.ReadRepositoryImport(stream, fileAction);
        }

        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream)
        {
            return _defaultController.ReadRepositoryImport(stream);
        }

        public override bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
        {
            return _defaultController.ImportReport(report, out problemReport);
        }

        public override bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
        {
            return _defaultController.ImportReportFiles(path, reportName, files);
        }

        public override bool ImportReportLink(string path, string reportName, byte[] file)
        {
            return _defaultController.ImportReportLink(path, reportName, file);
        }

        public override string AddImage(string ImageName, byte[] Image)
        {
            return _defaultController.AddImage(ImageName, Image);
        }

        /// <summary>
        /// File listings by path and pattern come from the default store. The SharePoint listing is
        /// reached only through GetRepositoryLayout.
        /// </summary>
        public override string[] GetFiles(string Path, string[] SearchPatterns)
        {
            return _defaultController.GetFiles(Path, SearchPatterns);
        }

        /// <summary>
        /// Published grids, templates, connections, SQL queries and workbooks are all kept in the
        /// default store.
        /// </summary>
        public override RepositoryFolder GetPublishedGridsLayout()
        {
            return _defaultController.GetPublishedGridsLayout();
        }

        public override RepositoryFolder GetPublishedGridsLayout(string path)
        {
            return _defaultController.GetPublishedGridsLayout(path);
        }

        public override RepositoryFolder GetPublishedPowerpointTemplatesLayout()
        {
            return _defaultController.GetPublishedPowerpointTemplatesLayout();
        }

        public override RepositoryFolder GetPublishedConnectionsLayout()
        {
            return _defaultController.GetPublishedConnectionsLayout();
        }

        public override RepositoryFolder GetScheduleFolders(string folder)
        {
            return _defaultController.GetScheduleFolders(folder);
        }

        public override RepositoryFolder GetPublishedSqlQueriesLayout()
        {
            return _defaultController.GetPublishedSqlQueriesLayout();
        }

        public override RepositoryFolder GetPublishedTemplateWorkbooksLayout(string path)
        {
            return _defaultController.GetPublishedTemplateWorkbooksLayout(path);
        }

        public override string AddFile(string Folder, string ReportName, byte[] xml, FileFormats fileFormat)
        {
            return _defaultController.AddFile(Folder, ReportName, xml, fileFormat);
        }

        public override byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat)
        {
            return _defaultController.GetFile(Folder, ReportName, fileFormat);
        }

        public override string AddUrl(string Folder, RepositoryUrlFile repoURL)
        {
            return _defaultController.AddUrl(Folder, repoURL);
        }

        public override bool FileExists(string Folder, string ReportName, string Extension)
        {
            return _defaultController.FileExists(Folder, ReportName, Extension);
        }

        public override string GetUrlReportLink(string FilePath)
        {
            return _defaultController.GetUrlReportLink(FilePath);
        }

        /// <summary>
        /// Folder and file edits, moves and copies act only on the default store. SharePoint
        /// entries in the layout are read-only copies built by PopulateFolder.
        /// </summary>
        public override string RenameDirectory(string Path, string Name)
        {
            return _defaultController.RenameDirectory(Path, Name);
        }

        public override void DeleteDirectory(string Path)
        {
            _defaultController.DeleteDirectory(Path);
        }

        public override string AddSubDirectory(string Path, string Name)
        {
            return _defaultController.AddSubDirectory(Path, Name);
        }

        public override string RenameFile(FileFormats Type, string Path, string Name)
        {
            return _defaultController.RenameFile(Type, Path, Name);
        }

        public override void DeleteFile(FileFormats Type, string Path, bool AbsolutePath)
        {
            _defaultController.DeleteFile(Type, Path, AbsolutePath);
        }

        /// <summary>
        /// Item information and the permission calls below use the default store's permission
        /// model. SharePoint items always report the fixed "R" right instead.
        /// </summary>
        public override DataSet GetRepositoryItemInformation(string path)
        {
            return _defaultController.GetRepositoryItemInformation(path);
        }

        public override DataSet GetRepositoryUsersGroups()
        {
            return _defaultController.GetRepositoryUsersGroups();
        }

        public override DataSet GetRepositoryPermissionTypes()
        {
            return _defaultController.GetRepositoryPermissionTypes();
        }

        public override void AddItemPermission(string path, string memberType, int memberID, string accessRight)
        {
            _defaultController.AddItemPermission(path, memberType, memberID, accessRight);
        }

        public override void RemoveItemPermssion(string path, int permissionID)
        {
            _defaultController.RemoveItemPermssion(path, permissionID);
        }

        public override void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight)
        {
            _defaultController.UpdateItemPermission(path, permissionID, memberType, memberID, accessRight);
        }

        public override DataSet GetPermissionDetails(string path, int permissionID)
        {
            return _defaultController.GetPermissionDetails(path, permissionID);
        }

        public override void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
        {
            _defaultController.UpdateItemPermissionOverideSetting(path, blnOverride);
        }

        /// <summary>
        /// Version comments, live version and lock state are per-item settings kept by the default
        /// store.
        /// </summary>
        public override void UpdateItemComment(string path, int version, string comment)
        {
            _defaultController.UpdateItemComment(path, version, comment);
        }

        public override void UpdateItemLiveVersion(string path, int liveversion)
        {
            _defaultController.UpdateItemLiveVersion(path, liveversion);
        }

        public override void UpdateItemVersionLocked(string path, bool isLocked)
        {
            _defaultController.UpdateItemVersionLocked(path, isLocked);
        }

        public override DataTable GetRepositoryTree()
        {
            return _defaultController.GetRepositoryTree();
        }

        public override string DownloadXmlFile(string path)
        {
            return _defaultController.DownloadXmlFile(path);
        }

        /// <summary>
        /// Workbook comments are keyed by path in the default store, whether or not the path points
        /// at SharePoint.
        /// </summary>
        public override List<WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters)
        {
            return _defaultController.GetWorkbookComments(path, sheetName, parameters);
        }

        public override void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text)
        {
            _defaultController.AddWorkbookComment(path, sheetName, parameters, text);
        }

        public override WorkbookComment GetComment(int id)
        {
            return _defaultController.GetComment(id);
        }

        public override void UploadPreviewImage(string path, byte[] bytes)
        {
            _defaultController.UploadPreviewImage(path, bytes);
        }

        public override List<RepositoryFile> GetHomeReports(string activeView)
        {
            return _defaultController.GetHomeReports(activeView);
        }

        public override DistributionListCollection GetDistributionLists(Guid scheduleGuid)
        {
            return _defaultController.GetDistributionLists(scheduleGuid);
        }

        /// <summary>
        /// SMTP servers, schedules, send-to schedules and immediate runs all live in the default
        /// store.
        /// </summary>
        public override SmtpServerCollection GetSmtpServers()
        {
            return _defaultController.GetSmtpServers();
        }

        public override SmtpServer GetSmtpServer(Guid id)
        {
            return _defaultController.GetSmtpServer(id);
        }

        public override bool AddSmtpServer(SmtpServer smtpServer)
        {
            return _defaultController.AddSmtpServer(smtpServer);
        }

        public override bool UpdateSmtpServer(SmtpServer smtpServer)
        {
            return _defaultController.UpdateSmtpServer(smtpServer);
        }

        public override bool DeleteSmtpServer(SmtpServer smtpServer)
        {
            return _defaultController.DeleteSmtpServer(smtpServer);
        }

        /// <summary>
        /// Scheduling is handled by the default store. Nothing here runs schedules against
        /// SharePoint.
        /// </summary>
        public override ScheduleCollection GetSchedules()
        {
            return _defaultController.GetSchedules();
        }

        public override SendToScheduleCollection GetSendToSchedules()
        {
            return _defaultController.GetSendToSchedules();
        }

        public override void UpdateSendToSchedule(SendToSchedule sendto)
        {
            _defaultController.UpdateSendToSchedule(sendto);
        }

        public override void AddSendToSchedule(SendToSchedule sendto)
        {
            _defaultController.AddSendToSchedule(sendto);
        }

        public override void DeleteSendToSchedule(Guid guid)
        {
            _defaultController.DeleteSendToSchedule(guid);
        }

        public override Schedule GetSchedule(Guid id)
        {
            return _defaultController.GetSchedule(id);
        }

        public override bool AddSchedule(Schedule schedule)
        {
            return _defaultController.AddSchedule(schedule);
        }

        public override bool UpdateSchedule(Schedule schedule)
        {
            return _defaultController.UpdateSchedule(schedule);
        }

        public override bool DeleteSchedule(Schedule schedule)
        {
            return _defaultController.DeleteSchedule(schedule);
        }

        public override Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
        {
            return _defaultController.GetScheduleRunResults();
        }

        public override TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
        {
            return _defaultController.GetScheduleUserDetails(nUserId);
        }

        public override bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
        {
            return _defaultController.AddImmediateRunEmail(emailAddress, smtpServer, subject, bodyText);
        }

        public override ImmediateRunCollection GetImmediateRuns()
        {
            return _defaultController.GetImmediateRuns();
        }

        public override bool AddImmediateRunSchedule(string schedulePattern)
        {
            return _defaultController.AddImmediateRunSchedule(schedulePattern);
        }

        /// <summary>
        /// Distribution lists and groups are held by the default store and expanded there.
        /// </summary>
        public override DistributionList GetDistributionList(Guid id)
        {
            return _defaultController.GetDistributionList(id);
        }

        public override bool AddDistributionList(DistributionList distributionList)
        {
            return _defaultController.AddDistributionList(distributionList);
        }

        public override bool UpdateDistributionList(DistributionList distributionList)
        {
            return _defaultController.UpdateDistributionList(distributionList);
        }

        public override bool DeleteDistributionList(DistributionList distributionList)
        {
            return _defaultController.DeleteDistributionList(distributionList);
        }

        public override DistributionGroupCollection GetDistributionGroups()
        {
            return _defaultController.GetDistributionGroups();
        }

        public override DistributionGroup GetDistributionGroup(Guid id)
        {
            return _defaultController.GetDistributionGroup(id);
        }

        public override bool AddDistributionGroup(DistributionGroup distributionGroup)
        {
            return _defaultController.AddDistributionGroup(distributionGroup);
        }

        public override bool UpdateDistributionGroup(DistributionGroup distributionGroup)
        {
            return _defaultController.UpdateDistributionGroup(distributionGroup);
        }

        public override bool DeleteDistributionGroup(DistributionGroup distributionGroup)
        {
            return _defaultController.DeleteDistributionGroup(distributionGroup);
        }

        public override bool CanScheduleFromExcel()
        {
            return _defaultController.CanScheduleFromExcel();
        }

        public override DataTable GetScheduleRunHistory(Guid uniqueid)
        {
            return _defaultController.GetScheduleRunHistory(uniqueid);
        }

        public override DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
        {
            return _defaultController.GetScheduleRunMessages(uniqueid, nRunID);
        }

        public override bool CanAdminScheduleFromExcel()
        {
            return _defaultController.CanAdminScheduleFromExcel();
        }

        /// <summary>
        /// Folder permissions are set in the default store. SharePoint permissions are not touched.
        /// </summary>
        public override void SetFolderPermission(string folderid, string sid, string permission)
        {
            _defaultController.SetFolderPermission(folderid, sid, permission);
        }

        public override RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, Guid scheduleGuid)
        {
            return _defaultController.ExpandMembers(memberGroup, scheduleGuid);
        }

        public override List<string> GetRepositoryUserFields()
        {
            return _defaultController.GetRepositoryUserFields();
        }

        public override ScheduleCollection GetReportSchedules(string path)
        {
            return _defaultController.GetReportSchedules(path);
        }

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

        /// <summary>
        /// Preview images, user images and uploaded report files are stored by the default
        /// controller.
        /// </summary>
        public override Tuple<bool, byte[]> GetPreviewImage(string path)
        {
            return _defaultController.GetPreviewImage(path);
        }

        public override void UpdatePreviewImage(string path, byte[] image)
        {
            _defaultController.UpdatePreviewImage(path, image);
        }

        public override byte[] GetUserImage(int nUserID)
        {
            return _defaultController.GetUserImage(nUserID);
        }

        /// <summary>
        /// The search passes its date ranges through unchanged. Any range checking happens in the
        /// default store.
        /// </summary>
        public override CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo,
            DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
        {
            return _defaultController.SearchCubeComments(additionalKey, searchTerms, dtCreatedFrom, dtCreatedTo, dtUpdatedFrom, dtUpdatedTo);
        }

        public override void AddCubeCommentAttachment(string name, int commentID, byte[] data)
        {
            _defaultController.AddCubeCommentAttachment(name, commentID, data);
        }

        public override void DeleteCubeCommentAttachment(int commentID, int attachmentID)
        {
            _defaultController.DeleteCubeCommentAttachment(commentID, attachmentID);
        }

        public override CubeComment GetCubeComment(int nCommentID)
        {
            return _defaultController.GetCubeComment(nCommentID);
        }

        public override byte[] GetCubeCommentAttachment(int commentID, int attachmentID)
        {
            return _defaultController.GetCubeCommentAttachment(commentID, attachmentID);
        }

        public override CubeCommentHistory GetCubeCommentHistory(int nCommentID)
        {
            return _defaultController.GetCubeCommentHistory(nCommentID);
        }

        /// <summary>
        /// The optional ID bounds and flags are forwarded as given, including the defaults when a
        /// caller omits them.
        /// </summary>
        public override CubeCommentCollection GetCubeComments(List<string> commentKeys, bool mergeComments, bool exactMatch, int? nMinCommentID = default(int?), int? nMaxCommentID = default(int?), bool includedesc = false, List<string> defaultMembers = null)
        {
            return _defaultController.GetCubeComments(commentKeys, mergeComments, exactMatch, nMinCommentID, nMaxCommentID, includedesc, defaultMembers);
        }

        public override void AddUserReportFile(string reportPath, string filename, byte[] data)
        {
            _defaultController.AddUserReportFile(reportPath, filename, data);
        }

        public override string GetReportPathForPowerBIVisual(string guid)
        {
            return _defaultController.GetReportPathForPowerBIVisual(guid);
        }

        public override void SetReportPathForPowerBIVisual(string guid, string path)
        {
            _defaultController.SetReportPathForPowerBIVisual(guid, path);
        }

        /// <summary>
        /// Alert subscriptions, feeds and change results come from the default store's comment and
        /// change records.
        /// </summary>
        public override bool CanSubscribeToAlerts()
        {
            return _defaultController.CanSubscribeToAlerts();
        }

        public override List<Tuple<string, string, string>> ExpandRoleMembers(Guid guid, Guid scheduleGuid)
        {
            return _defaultController.ExpandRoleMembers(guid, scheduleGuid);
        }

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
            return _defaultController.GetCommentAlertResults(lastMaxCommentID, curMaxCommentID);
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

        /// <summary>
        /// The tagging settings and available tags are shared with the default store.
        /// </summary>
        public override Dictionary<string, string> GetAvailableCommentTags()
        {
            return _defaultController.GetAvailableCommentTags();
        }

        public override RepositoryFolder GetAvailableCanRunSchedules()
        {
            return _defaultController.GetAvailableCanRunSchedules();
        }

        public override void UpdateAllowTagging(bool allow)
        {
            _defaultController.UpdateAllowTagging(allow);
        }

        public override bool GetTaggingSetting()
        {
            return _defaultController.GetTaggingSetting();
        }

        /// <summary>
        /// Published messages are read and written through the default store.
        /// </summary>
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

        /// <summary>
        /// Admin roles are reported by the default store, as are the other security-related calls
        /// above.
        /// </summary>
        public override List<object> GetAdminRoles()
        {
            return _defaultController.GetAdminRoles();
        }

        #endregion
    }

    /// <summary>
    /// One entry of the server list: Url is what WebDAV lists, and Name labels the server's folder
    /// when several servers are configured.
    /// </summary>
    internal class SharePointServer : SerialisableObject
    {
        public string Url { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Writes an element named "sharepointserver" with "url" and "name" attributes and no child
        /// content, the same shape ReadXml accepts.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("sharepointserver");
            writer.WriteAttributeString("url", Url);
            writer.WriteAttributeString("name", Name);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader to be positioned on a "sharepointserver" element. Any other node
        /// throws, which ends the load.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "sharepointserver")
                throw new Exception("Unexpected Node");

            // Reads the attributes in any order and ignores unknown ones. A missing attribute
            // leaves its property null.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.LocalName)
                {
                    case "url":
                        Url = reader.Value;
                        break;
                    case "name":
                        Name = reader.Value;
                        break;
                }
            }
            // Reading from an attribute moves past the start tag, so the next read starts after
            // this entry. Any child content of the element is left for the caller to read.
            reader.Read();
        }
    }

    /// <summary>
    /// A typed list of SharePointServer entries, filled either by the constructor's LoadXml call or
    /// by adding one entry. The base constructor receives the name "sharepointservers".
    /// </summary>
    internal class SharePointServerCollection : SerialisableObjectCollection<SharePointServer>
    {
        public SharePointServerCollection() : base("sharepointservers") { }
    }
}
