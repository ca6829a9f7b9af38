/*
 * Serves the repository interface in mixed mode by splitting each call between two inner
 * controllers built once in the constructor. A file-system controller holds report files, folders,
 * images, backups, imports and most published layouts. A SQL controller holds bookmarks, cube and
 * workbook comments, usage history, schedules, distribution lists, SMTP servers, item permissions,
 * versions, preview images, subscriptions and published messages. Every override shown forwards
 * its arguments unchanged to exactly one of the two and returns that controller's result, so the
 * class keeps no state beyond the two references. No call here touches both stores, so nothing in
 * this class keeps file contents and SQL records that share a path in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Mail;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Model.Security;
using TalmeVio.Model.Subscriptions;

namespace TalmeVio.Repository
{
    /// <summary>
    /// Controller which performs SQL Server operations and reads/writes report
    /// definitions from/to the NTFS file system
    /// </summary>
    public class HybridRepositoryController : RepositoryController
    {
        /// <summary>
        /// Typed as the base RepositoryController although the constructor always assigns an
        /// NTFSRepositoryController, so only base-class members can be called through it; it is set
        /// once in the constructor and never reassigned in this class.
        /// </summary>
        private RepositoryController _reportFileController;
        /// <summary>
        /// Typed as the concrete SQL controller and, like the file controller, set only in the
        /// constructor; every member that is not about file content forwards to it.
        /// </summary>
        private SQLRepositoryController _sqlController;

        ///<summary>
        /// Constructor used when Mixed mode active
        ///Supplies SQL and alias into file path construction
        ///</summary> 
        public HybridRepositoryController(RepositoryIdentity identity, string repositoryRootMapped, string repositoryFolderName, Permissions userPermissions, bool isAllowedUserReports, string legacyUserName, string sqlConnectionString, bool fromService, bool useAppPoolIdentity, bool isNamedUser, int maxUsers, Identity.IdentityProviderUser identityUser)
            : base(identity, null, null)
        {
            // Builds the file-side controller from the mapped repository root and folder name plus
            // the caller's identity, permissions, user-report flag and legacy user name; none of
            // the SQL-only arguments, such as the connection string or user limits, reach it.
            _reportFileController = new NTFSRepositoryController(repositoryRootMapped, repositoryFolderName, identity, userPermissions, isAllowedUserReports, legacyUserName);
            // Builds the SQL-side controller in SqlMode.MixedMode, giving it the same identity and
            // mapped root that the file controller received, so both inner controllers work for
            // the same user and repository root.
            _sqlController = new SQLRepositoryController(sqlConnectionString, identity, fromService, useAppPoolIdentity, repositoryRootMapped, true, SQLRepositoryController.SqlMode.MixedMode, isNamedUser, maxUsers, identityUser);
        }

        public override void AddBookmark(string path)
        {
            // Bookmarks live only in SQL; the path is handed on as given, and nothing here checks
            // that a report exists at that path in the file store.
            _sqlController.AddBookmark(path);
        }

        public override void AddCubeComment(string connectionKey, CubeComment comment, List<Tuple<string, string, int>> parentMembers)
        {
            // The comment and its parent-member tuples are passed to SQL by reference and are not
            // inspected or copied here.
            _sqlController.AddCubeComment(connectionKey, comment, parentMembers);
        }

        public override void DeleteBookmark(string path)
        {
            _sqlController.DeleteBookmark(path);
        }

        public override List<object> GetAdminRoles()
        {
            return _sqlController.GetAdminRoles();
        }

        public override void DeleteCubeComment(Int32 nCommentID)
        {
            _sqlController.DeleteCubeComment(nCommentID);
        }

        public override string GetCubeCommentPermission()
        {
            return _sqlController.GetCubeCommentPermission();
        }

        public override CubeCommentCollection GetCubeComments(string connectionKey, CubeCommentMemberCollection gridMembers, bool includeDescs, bool mergeComments)
        {
            return _sqlController.GetCubeComments(connectionKey, gridMembers, includeDescs, mergeComments);
        }

        public override DataTable GetReportDataHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // The data, view and user-count history queries all take the same start, end and
            // format arguments and return DataTables built by the SQL controller; this class does
            // no date filtering or formatting itself.
            return _sqlController.GetReportDataHistory(startDate, endDate, dateFormat);
        }

        public override DataTable GetReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _sqlController.GetReportViewHistory(startDate, endDate, dateFormat);
        }

        public override DataTable GetUserCountHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _sqlController.GetUserCountHistory(startDate, endDate, dateFormat);
        }

        public override bool GetActiveSessions()
        {
            return _sqlController.GetActiveSessions();
        }

        public override DataTable GetUserReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _sqlController.GetUserReportViewHistory(startDate, endDate, dateFormat);
        }

        public override RepositoryUserSettings GetUserSettings()
        {
            // User settings are read from SQL and returned as the RepositoryUserSettings instance
            // that controller builds.
            return _sqlController.GetUserSettings();
        }

        public override void LogReportEvent(string path, DateTime dtStartTime, DateTime dtEndTime, string strEventType, string strActiveSheet, string strFileType)
        {
            // Report events are logged to SQL with the start and end times exactly as given; no
            // ordering between them is enforced here.
            _sqlController.LogReportEvent(path, dtStartTime, dtEndTime, strEventType, strActiveSheet, strFileType);
        }

        public override void UpdateCubeComment(CubeComment comment)
        {
            _sqlController.UpdateCubeComment(comment);
        }

        public override string UserReportsFolderPath
        {
            // The user reports folder path comes from the file controller, while AddUserReportFile
            // further down writes user report files through the SQL controller.
            get { return _reportFileController.UserReportsFolderPath; }
        }

        public override bool AddDistributionGroup(DistributionGroup distributionGroup)
        {
            return _sqlController.AddDistributionGroup(distributionGroup);
        }
        public override bool AddDistributionList(DistributionList distributionList)
        {
            return _sqlController.AddDistributionList(distributionList);
        }
        public override string AddFile(string Folder, string ReportName, byte[] xml, FileFormats fileFormat)
        {
            // New files and their bytes go to the file store, and the string the file controller
            // returns is passed back unchanged.
            return _reportFileController.AddFile(Folder, ReportName, xml, fileFormat);
        }
        public override string AddImage(string ImageName, byte[] Image)
        {
            // Images are written through the file controller, whereas report preview images are
            // read and written through SQL further down.
            return _reportFileController.AddImage(ImageName, Image);
        }
        public override bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
        {
            // Immediate-run emails and schedules are added through SQL, and the boolean returned
            // is the SQL controller's own result.
            return _sqlController.AddImmediateRunEmail(emailAddress, smtpServer, subject, bodyText);
        }
        public override bool AddImmediateRunSchedule(string schedulePattern)
        {
            return _sqlController.AddImmediateRunSchedule(schedulePattern);
        }
        /// <summary>
        /// Adding, updating and removing an item permission all go to SQL; a change to any of
        /// these routings must keep these paired calls consistent.
        /// </summary>
        public override void AddItemPermission(string path, string memberType, int memberID, string accessRight)
        {
            _sqlController.AddItemPermission(path, memberType, memberID, accessRight);
        }
        public override string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            // The workbook, XML and CSS bytes of a report are handed to the file controller in one
            // call, with IsXlsx forwarded unchanged.
            return _reportFileController.AddReport(Folder, ReportName, IsXlsx, excel, xml, css);
        }
        public override bool AddBackup(string path, byte[] backupFile)
        {
            // AddBackup and GetBackup both use the file controller, so a backup is written and
            // read on the same store.
            return _reportFileController.AddBackup(path, backupFile);
        }
        public override byte[] GetBackup(string path)
        {
            return _reportFileController.GetBackup(path);
        }
        public override bool AddSchedule(Schedule schedule)
        {
            // Schedules, SMTP servers, distribution groups and distribution lists go to SQL for
            // add, update and delete alike, so each set of paired calls stays on one store.
            return _sqlController.AddSchedule(schedule);
        }
        public override bool AddSmtpServer(SmtpServer smtpServer)
        {
            return _sqlController.AddSmtpServer(smtpServer);
        }

        public override string AddSubDirectory(string Path, string Name)
        {
            // Folders are created in the file store only, and the returned string comes straight
            // from the file controller.
            return _reportFileController.AddSubDirectory(Path, Name);
        }

        public override string AddUrl(string Folder, RepositoryUrlFile repoURL)
        {
            return _reportFileController.AddUrl(Folder, repoURL);
        }

        public override void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text)
        {
            // Workbook comments are stored in SQL under path, sheet name and parameter tuples;
            // GetWorkbookComments reads them back using the same three keys.
            _sqlController.AddWorkbookComment(path, sheetName, parameters, text);
        }
        public override bool CanAdminScheduleFromExcel()
        {
            // Both scheduling-rights checks are answered by SQL, whereas CanImportExportRepository
            // is answered by the file controller.
            return _sqlController.CanAdminScheduleFromExcel();
        }
        public override bool CanImportExportRepository()
        {
            return _reportFileController.CanImportExportRepository();
        }
        public override bool CanScheduleFromExcel()
        {
            return _sqlController.CanScheduleFromExcel();
        }
        public override void ClearOldPreviewItems(int ageInDays)
        {
            _reportFileController.ClearOldPreviewItems(ageInDays);//since images are saved down in their own tables, this should have no further effect on SQl
        }
        public override void DeleteDirectory(string Path)
        {
            // Deleting a folder affects only the file store; SQL-held permissions, schedules or
            // comments for paths beneath it receive no call from this class.
            _reportFileController.DeleteDirectory(Path);
        }
        public override bool DeleteDistributionGroup(DistributionGroup distributionGroup)
        {
            return _sqlController.DeleteDistributionGroup(distributionGroup);
        }
        public override bool DeleteDistributionList(DistributionList distributionList)
        {
            return _sqlController.DeleteDistributionList(distributionList);
        }
        public override void DeleteFile(FileFormats Type, string Path, bool AbsolutePath)
        {
            // File deletion forwards the type and the AbsolutePath flag untouched, and, as with
            // folders, no SQL call is made.
            _reportFileController.DeleteFile(Type, Path, AbsolutePath);
        }
        public override bool DeleteSchedule(Schedule schedule)
        {
            return _sqlController.DeleteSchedule(schedule);
        }
        public override bool DeleteSmtpServer(SmtpServer smtpServer)
        {
            return _sqlController.DeleteSmtpServer(smtpServer);
        }
        public override void DeleteUnusedImages()
        {
            _reportFileController.DeleteUnusedImages();//not required for SQL
        }
        public override Dictionary<string, byte[]> DownloadReport(string path)
        {
            // Downloads read a report's files from the file store as a map of names to bytes.
            return _reportFileController.DownloadReport(path);
        }
        public override string DownloadXmlFile(string path)
        {
            return _reportFileController.DownloadXmlFile(path);
        }
        public override RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, Guid scheduleGuid)
        {
            // Member expansion runs in SQL, scoped by the schedule GUID passed with the group.
            return _sqlController.ExpandMembers(memberGroup, scheduleGuid);
        }
        public override Dictionary<string, byte[]> ExportReportFiles(string path)
        {
            // Export reads from the file store, the same store to which the import methods below
            // are forwarded.
            return _reportFileController.ExportReportFiles(path);
        }
        public override bool FileExists(string Folder, string ReportName, string Extension)
        {
            // Existence is checked in the file store only, with folder, name and extension passed
            // as separate arguments.
            return _reportFileController.FileExists(Folder, ReportName, Extension);
        }
        public override WorkbookComment GetComment(int id)
        {
            return _sqlController.GetComment(id);
        }
        public override DistributionGroup GetDistributionGroup(Guid id)
        {
            return _sqlController.GetDistributionGroup(id);
        }
        public override DistributionGroupCollection GetDistributionGroups()
        {
            return _sqlController.GetDistributionGroups();
        }
        public override DistributionList GetDistributionList(Guid id)
        {
            return _sqlController.GetDistributionList(id);
        }
        public override DistributionListCollection GetDistributionLists(Guid scheduleGuid)
        {
            return _sqlController.GetDistributionLists(scheduleGuid);
        }
        public override byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat)
        {
            return _reportFileController.GetFile(Folder, ReportName, fileFormat);
        }
        public override string[] GetFiles(string Path, string[] SearchPatterns)
        {
            return _reportFileController.GetFiles(Path, SearchPatterns);
        }
        public override List<RepositoryFile> GetHomeReports(string activeView)
        {
            // Home reports are listed from SQL, while the full folder layout in
            // GetRepositoryLayout comes from the file controller.
            return _sqlController.GetHomeReports(activeView);
        }
        public override ImmediateRunCollection GetImmediateRuns()
        {
            return _sqlController.GetImmediateRuns();
        }

        public override ParameterCollection GetParameters(string Path)
        {
            return _reportFileController.GetParameters(Path);
        }

        public override DataSet GetPermissionDetails(string path, int permissionID)
        {
            // Permission details are fetched from SQL by path and permission ID, the same pair
            // that UpdateItemPermission and RemoveItemPermssion take.
            return _sqlController.GetPermissionDetails(path, permissionID);
        }
        public override Tuple<bool, byte[]> GetPreviewImage(string path)
        {
            // Preview images are read from SQL and returned as a flag paired with the image bytes.
            return _sqlController.GetPreviewImage(path);
        }
        public override RepositoryFolder GetPublishedConnectionsLayout()
        {
            // Published connection, grid, SQL query and template layouts come from the file store,
            // while GetPublishedMessages further down comes from SQL.
            return _reportFileController.GetPublishedConnectionsLayout();
        }
        public override RepositoryFolder GetPublishedGridsLayout()
        {
            return _reportFileController.GetPublishedGridsLayout();
        }
        public override RepositoryFolder GetPublishedGridsLayout(string path)
        {
            // This overload takes a starting path; the parameterless overload above leaves the
            // choice of root to the file controller.
            return _reportFileController.GetPublishedGridsLayout(path);
        }
        public override RepositoryFolder GetPublishedSqlQueriesLayout()
        {
            return _reportFileController.GetPublishedSqlQueriesLayout();
        }
        public override RepositoryFolder GetPublishedTemplateWorkbooksLayout(string path)
        {
            return _reportFileController.GetPublishedTemplateWorkbooksLayout(path);
        }
        
        public override ScheduleCollection GetReportSchedules(string path)
        {
            // A report's schedules are looked up in SQL by its path, and moving or renaming a
            // report through the file controller makes no matching SQL call from this class.
            return _sqlController.GetReportSchedules(path);
        }
        public override DataSet GetRepositoryItemInformation(string path)
        {
            return _sqlController.GetRepositoryItemInformation(path);
        }
        public override RepositoryFolder GetRepositoryLayout(string[] FileTypes, string Directory, bool Recursive)
        {
            // The layout is built from the file store, filtered by the given file types and
            // optionally recursive; GetRepositoryTree below returns a DataTable from SQL instead.
            return _reportFileController.GetRepositoryLayout(FileTypes, Directory, Recursive);
        }
        public override DataSet GetRepositoryPermissionTypes()
        {
            return _sqlController.GetRepositoryPermissionTypes();
        }

        public override DataTable GetRepositoryTree()
        {
            return _sqlController.GetRepositoryTree();
        }

        public override List<string> GetRepositoryUserFields()
        {
            return _sqlController.GetRepositoryUserFields();
        }
        public override DataSet GetRepositoryUsersGroups()
        {
            return _sqlController.GetRepositoryUsersGroups();
        }
        public override Schedule GetSchedule(Guid id)
        {
            return _sqlController.GetSchedule(id);
        }
        public override RepositoryFolder GetScheduleFolders(string folder)
        {
            // Schedule folders come from SQL rather than from the file store, unlike
            // GetRepositoryLayout.
            return _sqlController.GetScheduleFolders(folder);
        }
        public override DataTable GetScheduleRunHistory(Guid uniqueid)
        {
            return _sqlController.GetScheduleRunHistory(uniqueid);
        }
        public override DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
        {
            // Run messages need both the schedule's unique ID and a run ID, and are looked up in
            // SQL.
            return _sqlController.GetScheduleRunMessages(uniqueid, nRunID);
        }
        public override Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
        {
            return _sqlController.GetScheduleRunResults();
        }
        /// <summary>
        /// The return type is qualified with its namespace because TalmeVio.Repository also
        /// declares a class named RepositoryUser, and without the prefix the name would resolve to
        /// that class.
        /// </summary>
        public override TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
        {
            return _sqlController.GetScheduleUserDetails(nUserId);
        }
        public override ScheduleCollection GetSchedules()
        {
            return _sqlController.GetSchedules();
        }
        public override SendToScheduleCollection GetSendToSchedules()
        {
            return _sqlController.GetSendToSchedules();
        }
        public override void UpdateSendToSchedule(SendToSchedule sendto)
        {
            // Send-to schedules are added, updated and deleted through SQL like ordinary
            // schedules, and deletion takes only the GUID.
            _sqlController.UpdateSendToSchedule(sendto);
        }
        public override void DeleteSendToSchedule(Guid guid)
        {
            _sqlController.DeleteSendToSchedule(guid);
        }
        public override void AddSendToSchedule(SendToSchedule sendto)
        {
            _sqlController.AddSendToSchedule(sendto);
        }

        public override SmtpServer GetSmtpServer(Guid id)
        {
            return _sqlController.GetSmtpServer(id);
        }
        public override SmtpServerCollection GetSmtpServers()
        {
            return _sqlController.GetSmtpServers();
        }
        public override string GetUrlFileAddress(string Path)
        {
            // URL files are resolved on the file side, matching AddUrl, which also writes through
            // the file controller.
            return _reportFileController.GetUrlFileAddress(Path);
        }
        public override string GetUrlReportLink(string FilePath)
        {
            return _reportFileController.GetUrlReportLink(FilePath);
        }
        public override byte[] GetUserImage(Int32 nUserID)
        {
            return _sqlController.GetUserImage(nUserID);
        }
        public override List<WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters)
        {
            return _sqlController.GetWorkbookComments(path, sheetName, parameters);
        }
        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream, Func<string, byte[], byte[]> fileAction)
        {
            // Both import readers parse the stream through the file controller; this overload also
            // passes fileAction, a callback that takes a name and bytes and returns bytes, which
            // the other overload lacks.
            return _reportFileController.ReadRepositoryImport(stream, fileAction);
        }
        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream)
        {
            return _reportFileController.ReadRepositoryImport(stream);
        }
        public override bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
        {
            // The problemReport out-parameter is filled by the file controller and handed straight
            // back to the caller.
            return _reportFileController.ImportReport(report, out problemReport);
        }
        public override bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
        {
            return _reportFileController.ImportReportFiles(path, reportName, files);
        }
        public override bool ImportReportLink(string path, string reportName, byte[] file)
        {
            return _reportFileController.ImportReportLink(path, reportName, file);
        }
        public override RepositoryFile LoadReport(string Path)
        {
            // The report is loaded from the file store only; no SQL call adds versions,
            // permissions or preview data to the returned RepositoryFile here.
            RepositoryFile report = _reportFileController.LoadReport(Path);
            return report;
        }
        public override void MoveReport(string reportPath, string destPath)
        {
            // Moves and copies of reports and folders run on the file store alone, and path-keyed
            // SQL records such as permissions, comments and schedules receive no call from this
            // class.
            _reportFileController.MoveReport(reportPath, destPath);
        }
        public override void MoveFolder(string folderPath, string destPath)
        {
            _reportFileController.MoveFolder(folderPath, destPath);
        }
        public override void CopyReport(string reportPath, string destPath)
        {
            _reportFileController.CopyReport(reportPath, destPath);
        }
        public override void CopyFolder(string folderPath, string destPath)
        {
            _reportFileController.CopyFolder(folderPath, destPath);
        }
        /// <summary>
        /// Removal is routed to SQL, like AddItemPermission, which also goes to the SQL
        /// controller.
        /// </summary>
        public override void RemoveItemPermssion(string path, int permissionID)
        {
            _sqlController.RemoveItemPermssion(path, permissionID);
        }
        public override string RenameDirectory(string Path, string Name)
        {
            // Renames return the string produced by the file controller and, like moves, make no
            // SQL call.
            return _reportFileController.RenameDirectory(Path, Name);
        }

        public override string RenameFile(FileFormats Type, string Path, string Name)
        {
            return _reportFileController.RenameFile(Type, Path, Name);
        }
        public override CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
        {
            // Cube-comment search passes the created and updated date ranges to SQL as four
            // separate bounds, with no check here that each start precedes its end.
            return _sqlController.SearchCubeComments(additionalKey, searchTerms, dtCreatedFrom, dtCreatedTo, dtUpdatedFrom, dtUpdatedTo);
        }
        public override List<string> SearchRepository(string matchString)
        {
            // Repository search runs against the file store, not against SQL metadata.
            return _reportFileController.SearchRepository(matchString);
        }
        public override void SetFolderPermission(string folderid, string sid, string permission)
        {
            // Folder permissions keyed by SID are written to SQL, the same store that holds the
            // item permissions.
            _sqlController.SetFolderPermission(folderid, sid, permission);
        }
        public override bool UpdateDistributionGroup(DistributionGroup distributionGroup)
        {
            return _sqlController.UpdateDistributionGroup(distributionGroup);
        }
        public override bool UpdateDistributionList(DistributionList distributionList)
        {
            return _sqlController.UpdateDistributionList(distributionList);
        }
        public override void UpdateItemComment(string path, int version, string comment)
        {
            // Item comments, the live version and the lock state are SQL records keyed by path,
            // and the file controller is not told of these changes.
            _sqlController.UpdateItemComment(path, version, comment);
        }
        public override void UpdateItemLiveVersion(string path, int liveversion)
        {
            _sqlController.UpdateItemLiveVersion(path, liveversion);
        }
        /// <summary>
        /// Updates go to SQL, like AddItemPermission, which also goes to the SQL controller.
        /// </summary>
        public override void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight)
        {
            _sqlController.UpdateItemPermission(path, permissionID, memberType, memberID, accessRight);
        }
        public override void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
        {
            // The override flag for item permissions is stored in SQL with the other permission
            // data.
            _sqlController.UpdateItemPermissionOverideSetting(path, blnOverride);
        }
        public override void UpdateItemVersionLocked(string path, bool isLocked)
        {
            _sqlController.UpdateItemVersionLocked(path, isLocked);
        }
        public override void UpdatePreviewImage(string path, byte[] image)
        {
            // Preview images are written to SQL; UploadPreviewImage below forwards to this same
            // SQL method.
            _sqlController.UpdatePreviewImage(path, image);
        }
        public override bool UpdateSchedule(Schedule schedule)
        {
            return _sqlController.UpdateSchedule(schedule);
        }
        public override bool UpdateSmtpServer(SmtpServer smtpServer)
        {
            return _sqlController.UpdateSmtpServer(smtpServer);
        }
        public override void UploadPreviewImage(string path, byte[] bytes)
        {
            // Forwards to the SQL controller's UpdatePreviewImage rather than to a separate upload
            // method, so uploading and updating a preview do the same thing here.
            _sqlController.UpdatePreviewImage(path, bytes);
        }
        
        public override CubeCommentHistory GetCubeCommentHistory(int nCommentID)
        {
            return _sqlController.GetCubeCommentHistory(nCommentID);
        }

        public override CubeCommentCollection GetCubeComments(List<String> commentKeys, bool mergeComments, bool exactMatch, int? nMinCommentID = null, int? nMaxCommentID = null, bool includedesc = false, List<string> defaultMembers = null)
        {
            // This overload looks comments up by a list of keys; the optional ID bounds,
            // description flag and default members are forwarded with their defaults when the
            // caller omits them.
            return _sqlController.GetCubeComments(commentKeys, mergeComments, exactMatch, nMinCommentID, nMaxCommentID, includedesc, defaultMembers);
        }

        public override void AddCubeCommentAttachment(string name, Int32 commentID, byte[] data)
        {
            // Attachments are stored in SQL against a comment ID, and are fetched or deleted by
            // that ID together with the attachment ID.
            _sqlController.AddCubeCommentAttachment(name, commentID, data);
        }

        public override void DeleteCubeCommentAttachment(Int32 commentID, Int32 attachmentID)
        {
            _sqlController.DeleteCubeCommentAttachment(commentID, attachmentID);
        }

        public override byte[] GetCubeCommentAttachment(Int32 commentID, Int32 attachmentID)
        {
            return _sqlController.GetCubeCommentAttachment(commentID, attachmentID);
        }

        public override RepositoryFolder GetPublishedPowerpointTemplatesLayout()
        {
            return _reportFileController.GetPublishedPowerpointTemplatesLayout();
        }
        public override CubeComment GetCubeComment(Int32 nCommentID)
        {
           return _sqlController.GetCubeComment(nCommentID);
        }

        public override void AddUserReportFile(string reportPath, string filename, byte[] data)
        {
            // User report files are written through SQL here, whereas UserReportsFolderPath above
            // comes from the file controller.
            _sqlController.AddUserReportFile(reportPath, filename, data);
        }

        public override string GetReportPathForPowerBIVisual(string guid)
        {
            // The mapping from a visual's GUID to a report path is read and written in SQL, with
            // the GUID kept as a string.
            return _sqlController.GetReportPathForPowerBIVisual(guid);
        }

        public override void SetReportPathForPowerBIVisual(string guid, string path)
        {
            _sqlController.SetReportPathForPowerBIVisual(guid, path);
        }

        public override bool CanSubscribeToAlerts()
        {
            // Alert subscription rights, the subscriptions themselves and their results all go to
            // SQL.
            return _sqlController.CanSubscribeToAlerts();
        }

        public override List<Tuple<string, string, string>> ExpandRoleMembers(Guid guid, Guid scheduleGuid)
        {
            return _sqlController.ExpandRoleMembers(guid, scheduleGuid);
        }

        public override SubscriptionResults GetSubscriptionFeed(Guid guid)
        {
            return _sqlController.GetSubscriptionFeed(guid);
        }

        public override AlertSubscriptionCollection GetAlertSubscriptions()
        {
            return _sqlController.GetAlertSubscriptions();
        }

        public override void UpdateAlertSubscriptions(AlertSubscriptionCollection alerts)
        {
            _sqlController.UpdateAlertSubscriptions(alerts);
        }
        public override SubscriptionResults GetCommentAlertResults(int lastMaxCommentID, int curMaxCommentID)
        {
            // Comment alert results cover the span between the last and current maximum comment
            // IDs, passed as given with no check here that the current value is larger.
            return _sqlController.GetCommentAlertResults(lastMaxCommentID, curMaxCommentID);
        }
        public override SubscriptionResults GetRepositoryAlertResults(int lastMaxChangeID, int curMaxChangeID)
        {
            return _sqlController.GetRepositoryAlertResults(lastMaxChangeID, curMaxChangeID);
        }

        public override void AddScheduleSubscription(Guid guid)
        {
            // Schedule subscriptions are added and deleted in SQL by schedule GUID.
            _sqlController.AddScheduleSubscription(guid);
        }

        public override void DeleteScheduleSubscription(Guid guid)
        {
            _sqlController.DeleteScheduleSubscription(guid);
        }
        
        public override ScheduleCollection GetScheduleSubscriptions()
        {
            return _sqlController.GetScheduleSubscriptions();
        }

        public override RepositoryFolder GetAvailableScheduleSubscriptions()
        {
            // Available subscriptions and runnable schedules are returned as folder trees built by
            // the SQL controller, not by the file store.
            return _sqlController.GetAvailableScheduleSubscriptions();
        }

        public override RepositoryFolder GetAvailableCanRunSchedules()
        {
            return _sqlController.GetAvailableCanRunSchedules();
        }

        public override void UpdateAllowTagging(bool allow)
        {
            // The tagging switch and the list of available comment tags are both kept in SQL.
            _sqlController.UpdateAllowTagging(allow);
        }

        public override bool GetTaggingSetting()
        {
            return _sqlController.GetTaggingSetting();
        }
        public override Dictionary<string, string> GetAvailableCommentTags()
        {
            return _sqlController.GetAvailableCommentTags();
        }

        public override RepositoryFolder GetPublishedMessages(string folder)
        {
            // Published messages are listed, published and read through SQL, unlike the other
            // published layouts, which come from the file controller.
            return _sqlController.GetPublishedMessages(folder);
        }

        public override string PublishMessage(string path, string targetType, string Name, byte[] XmlFile)
        {
            // The XML message bytes go to SQL with the target type and name, and the returned
            // string comes from the SQL controller.
            return _sqlController.PublishMessage(path, targetType, Name, XmlFile);
        }

        public override byte[] GetPublishMessage(string path)
        {
            return _sqlController.GetPublishMessage(path);
        }
    }
}
