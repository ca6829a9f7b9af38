using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Model.WorkbookComments;
using System.Net.Mail;
using System.Security.Principal;
using TalmeVio.Identity;

namespace TalmeVio.Repository
{
    /// <summary>
    /// Holds the last outcome and time of one schedule run, keyed by the schedule's Guid.
    /// </summary>
    public class ScheduleRunResult
    {
        public enum RunResult
        {
            Success,
            Information,
            Warning,
            Error,
            /// <summary>
            /// Unknown covers any stored text not matching the four names above.
            /// </summary>
            Unknown
        }

        public Guid Guid { get; private set; }
        public RunResult Result { get; private set; }
        public DateTime RunTime { get; private set; }

        /// <summary>
        /// All values are fixed at construction; the setters are private.
        /// </summary>
        public ScheduleRunResult(Guid guid, RunResult result, DateTime runTime)
        {
            Guid = guid;
            Result = result;
            RunTime = runTime;
        }

        /// <summary>
        /// This overload takes the result as text, mapped by GetResultFromString. For example,
        /// "Warning" becomes RunResult.Warning and "warning" becomes Unknown.
        /// </summary>
        public ScheduleRunResult(Guid guid, string result, DateTime runTime)
            : this(guid, GetResultFromString(result), runTime)
        {
        }

        private static RunResult GetResultFromString(string result)
        {
            // The match is exact and case-sensitive. Any other text, including null, falls through
            // to Unknown.
            switch (result)
            {
                case "Success":
                    return RunResult.Success;
                case "Information":
                    return RunResult.Information;
                case "Warning":
                    return RunResult.Warning;
                case "Error":
                    return RunResult.Error;
            }
            return RunResult.Unknown;
        }
    }

    /// <summary>
    ///     Controller to handle the repository functions
    /// </summary>
    public abstract class RepositoryController
    {
        /// <summary>
        /// The name of the folder that users should see in place of the 'Users' folder
        /// </summary>
        public const string MyReportsCaption = "My Reports";


        /// <summary>
        ///     The folder path for the folder containing user reports
        /// </summary>
        public const string UserReportsFolder = "__userfolders__";

        /// <summary>
        /// The folder path for the folder containing pdfs
        /// </summary>
        public const string PdfFolder = "__pdfs__";

        /// <summary>
        ///     The folder path for the TalmeVio files, stored as a virtual directory
        /// </summary>
        public const string TalmeVioFolder = "__talmevio__";

        /// <summary>
        ///     The Folder where previews are stored
        /// </summary>
        public const string PreviewFolder = "__preview__";

        /// <summary>
        ///     This is the folder where all images are stored
        /// </summary>
        public const string ImagesFolder = "__images__";

        /// <summary>
        /// This is the path of the folder where all preview images are stored
        /// </summary>
        public const string PreviewImagesFolder = "__previewimages__";

        /// <summary>
        ///     The folder in the repository where published items are stored
        /// </summary>
        public const string PublishedConnectionsFolder = "__connections__";

        /// <summary>
        ///     The folder in the repository where published items are stored
        /// </summary>
        public const string PublishedGridsFolder = "__grids__";

        /// <summary>
        ///     The folder in the repository where Published Sql Queries are stored
        /// </summary>
        public const string PublishedSqlQueriesFolder = "__sqlqueries__";

        /// <summary>
        ///     The folder in the repository where published items are stored
        /// </summary>
        public const string PublishedTemplateWorkbooksFolder = "__templateworkbooks__";

        /// <summary>
        ///     The folder in the repository where published item are stored
        /// </summary>
        public const string PublishedPowerpointTemplatesFolder = "__powerpointtemplates__";

        /// <summary>
        ///     The folder in the repository where schedules are stored
        /// </summary>
        public const string SchedulingFolder = "__scheduling__";

        /// <summary>
        ///     This is the Hidden Folders of the repository
        /// </summary>
        public string[] HiddenFolders =
        {
            UserReportsFolder, PreviewFolder, ImagesFolder, PreviewImagesFolder, TalmeVioFolder
        };

        /// <summary>
        ///     The logger in use
        /// </summary>
        protected ITalmeVioLogger dn;

        /// <summary>
        ///     The identity of the user accessing this controller
        /// </summary>
        internal RepositoryIdentity _userIdentity;

        /// <summary>
        /// This is always set in the constructor from the service provider.
        /// </summary>
        protected TalmeVio.Identity.ITenantProvider _tenantProvider;
        /// <summary>
        /// This may be null if none was passed and none is registered.
        /// </summary>
        protected IAuthorizationProvider _authProvider;

        /// <summary>
        ///     Default constructor
        /// </summary>
        /// <param name="identity">The identity the controller is being accessed on behalf of </param>
        /// <param name="logger">The logger to use if required</param>
        /// <param name="authProvider">The authorization provider to use if required</param>
        public RepositoryController(RepositoryIdentity identity, ITalmeVioLogger logger = null, IAuthorizationProvider authProvider = null)
        {
            // The identity is stored as given. Derived controllers read it for permission and user
            // lookups.
            _userIdentity = identity;
            // When no logger is passed, one is resolved from the service provider. That resolution
            // must succeed for construction to finish.
            dn = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            // The tenant provider is always resolved from the service provider; no caller override
            // exists.
            _tenantProvider = ServiceProvider.Current.GetInstance<TalmeVio.Identity.ITenantProvider>();
            // With no provider passed, TryGetInstance is used, so _authProvider may remain null.
            // Derived code must allow for that.
            if (authProvider == null)
                ServiceProvider.Current.TryGetInstance<IAuthorizationProvider>(out _authProvider);
            else
                _authProvider = authProvider;

        }

        /// <summary>
        /// The Add Schedule Request interface function
        /// </summary>
        /// <param name="sendto"></param>
        public abstract void AddSendToSchedule(SendToSchedule sendto);

        /// <summary>
        /// The Delete Schedule Request interface function
        /// </summary>
        /// <param name="guid"></param>
        public abstract void DeleteSendToSchedule(Guid guid);

        /// <summary>
        /// The Update Schedule Request interface function
        /// </summary>
        /// <param name="sendto"></param>
        public abstract void UpdateSendToSchedule(SendToSchedule sendto);

        /// <summary>
        /// Each back end supplies its own location for user reports.
        /// </summary>
        public abstract string UserReportsFolderPath { get; }

        /// <summary>
        /// Returns the send message for check schedules copy request
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public abstract byte[] GetPublishMessage(string path);

        /// <summary>
        /// The Add Schedule interface subscription function
        /// </summary>
        /// <param name="guid"></param>
        public abstract void AddScheduleSubscription(Guid guid);

        /// <summary>
        /// The Delete Schedule interface subscription Function.
        /// </summary>
        /// <param name="guid"></param>
        public abstract void DeleteScheduleSubscription(Guid guid);

        /// <summary>
        ///     Returns a represenation of the repository contents
        /// </summary>
        /// <param name="Directory"></param>
        /// <param name="FileTypes"></param>
        /// <param name="Recursive"></param>
        /// <returns></returns>
        public abstract RepositoryFolder GetRepositoryLayout(string[] FileTypes, string Directory, bool Recursive);

        /// <summary>
        /// Clears the old preview items.
        /// </summary>
        /// <param name="ageInDays">The maximum date in days to keep in the preview folder</param>
        public abstract void ClearOldPreviewItems(int ageInDays);

        /// <summary>
        /// Deletes the unused images in the image folder of the repository 
        /// </summary>
        public abstract void DeleteUnusedImages();

        /// <summary>
        ///     Loads a report file
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public abstract RepositoryFile LoadReport(string Path);

        /// <summary>
        ///     Searches the repository
        /// </summary>
        /// <param name="matchString"></param>
        /// <returns></returns>
        public abstract List<string> SearchRepository(string matchString);

        /// <summary>
        /// Gets the URL file link.
        /// </summary>
        /// <param name="Path">The path of the url file.</param>
        /// <returns></returns>
        public abstract string GetUrlFileAddress(string Path);

        /// <summary>
        ///     Return the comment tags that are available on this system
        /// </summary>
        /// <returns></returns>
        public abstract Dictionary<string, string> GetAvailableCommentTags();

        /// <summary>
        ///     Add a report to the repository
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="ReportName"></param>
        /// <param name="IsXlsx"></param>
        /// <param name="excel"></param>
        /// <param name="xml"></param>
        /// <param name="css"></param>
        /// <returns></returns>
        public abstract string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel, byte[] xml,
            byte[] css);

        /// <summary>
        /// Add the backup file
        /// </summary>
        /// <param name="path">path of the backup</param>
        /// <param name="backupFile">the xl3 or xlsx file </param>
        public abstract bool AddBackup(string path, byte[] backupFile);

        /// <summary>
        /// Gets the backup using the path provided
        /// </summary>
        /// <param name="path">path of the backup</param>
        /// <returns></returns>
        public abstract byte[] GetBackup(string path);

        /// <summary>
        ///     Download the report contents
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public abstract Dictionary<string, byte[]> DownloadReport(string path);

        /// <summary>
        /// Gets if the repository can export all items
        /// </summary>
        /// <returns></returns>
        public abstract bool CanImportExportRepository();

        /// <summary>
        /// Returns all files for the path and extensions requested
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public abstract Dictionary<string, byte[]> ExportReportFiles(string path);

        /// <summary>
        /// Export reports for the path
        /// </summary>
        /// <param name="stream">Export of report</param>
        /// <param name="fileAction">The file action to open the report files</param>
        /// <returns>The repository</returns>
        public abstract Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream, Func<string, byte[], byte[]> fileAction);

        /// <summary>
        /// This is the overload without a per-file transform. Back ends decide how entries are
        /// read.
        /// </summary>
        public abstract Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream);

        /// <summary>
        /// Add the report
        /// </summary>
        /// <param name="report">The path of the report excluding extension</param>
        public abstract bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport);

        /// <summary>
        /// Add the files
        /// </summary>
        /// <param name="path"></param>
        /// <param name="reportName"></param>
        /// <param name="files"></param>
        public abstract bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files);

        /// <summary>
        /// Import a report link
        /// </summary>
        /// <param name="path">Path of report</param>
        /// <param name="reportName">Name of report</param>
        /// <param name="file">file data container the link to the file</param>
        public abstract bool ImportReportLink(string path, string reportName, byte[] file);

        /// <summary>
        ///     Add an image to the repository
        /// </summary>
        /// <param name="ImageName"></param>
        /// <param name="Image"></param>
        /// <returns></returns>
        public abstract string AddImage(string ImageName, byte[] Image);

        /// <summary>
        ///     Returns all files for the path and extensions requested
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="SearchPatterns"></param>
        /// <returns></returns>
        public abstract string[] GetFiles(string Path, string[] SearchPatterns);

        /// <summary>
        ///     Returns a representation of the repository contents, including the pulished items
        /// </summary>
        /// <returns></returns>
        public abstract RepositoryFolder GetPublishedGridsLayout();

        /// <summary>
        /// Returns the hierarchy of published grids for the specified path
        /// </summary>
        /// <param name="path">The path to get hierarchy for</param>
        /// <returns>the folder represenation of the grid hierarchy</returns>
        public abstract RepositoryFolder GetPublishedGridsLayout(string path);

        /// <summary>
        ///     Returns a representation of the repository contents for the published connections
        /// </summary>
        /// <returns></returns>
        public abstract RepositoryFolder GetPublishedConnectionsLayout();

        /// <summary>
        ///     Returns a List of Powerpoint Templates
        /// </summary>
        /// <returns></returns>
        public abstract RepositoryFolder GetPublishedPowerpointTemplatesLayout();

        /// <summary>
        /// Gets the schedule folders.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <returns></returns>
        public abstract RepositoryFolder GetScheduleFolders(string folder);

        /// <summary>
        /// Gets the published messages.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <returns></returns>
        public abstract RepositoryFolder GetPublishedMessages(string folder);

        /// <summary>
        /// Publishes the grid.
        /// </summary>
        /// <param name="path">The path to publish to.</param>
        /// <param name="targetType">The Xml type.</param>
        /// <param name="Name">The name of the grid to be published as presented to the user.</param>
        /// <param name="XmlFile">The byte array of the grid to publish</param>
        public abstract string PublishMessage(string path, string targetType, string Name, byte[] XmlFile);

        /// <summary>
        ///     Returns a representation of the repository contents for the published Sql Queries
        /// </summary>
        /// <returns></returns>
        public abstract RepositoryFolder GetPublishedSqlQueriesLayout();

        /// <summary>
        /// Returns a representation of the repository contents for the published template workbooks.
        /// </summary>
        /// <param name="folder">The folder being viewed</param>
        /// <returns></returns>
        public abstract RepositoryFolder GetPublishedTemplateWorkbooksLayout(string folder);

        /// <summary>
        ///     Add a file to the repository
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="ReportName"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        public abstract string AddFile(string Folder, string ReportName, byte[] xml, FileFormats fileFormat);

        /// <summary>
        ///     Get the file into a byte array
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="ReportName"></param>
        /// <returns></returns>
        public abstract byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat);

        /// <summary>
        ///     Add a file to the repository
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="repoURL"></param>
        /// <returns></returns>
        public abstract string AddUrl(string Folder, RepositoryUrlFile repoURL);

        /// <summary>
        ///     Tests for existance of a file
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="ReportName"></param>
        /// <param name="fileFormat"></param>
        /// <returns></returns>
        public bool FileExists(string Folder, string ReportName, FileFormats fileFormat)
        {
            // This converts the format to its extension and defers to the back end's
            // extension-based check.
            return FileExists(Folder, ReportName, FileFormat.GetFileExtension(fileFormat));
        }

        /// <summary>
        /// Back ends implement existence by extension. The FileFormats overload routes through
        /// this.
        /// </summary>
        public abstract bool FileExists(string Folder, string ReportName, string Extension);

        /// <summary>
        /// Gets the URL report link.
        /// </summary>
        /// <param name="FilePath">The file path.</param>
        /// <returns></returns>
        public abstract string GetUrlReportLink(string FilePath);

        /// <summary>
        ///     Rename a Folder
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public abstract string RenameDirectory(string Path, string Name);

        /// <summary>
        ///     Remove a directory
        /// </summary>
        /// <param name="Path"></param>
        public abstract void DeleteDirectory(string Path);

        /// <summary>
        ///     Create a new sub-directory
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public abstract string AddSubDirectory(string Path, string Name);

        /// <summary>
        ///     Rename a file
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="Path"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public abstract string RenameFile(FileFormats Type, string Path, string Name);

        /// <summary>
        ///     Delete a file
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="Path"></param>
        /// <param name="AbsolutePath"></param>
        public abstract void DeleteFile(FileFormats Type, string Path, bool AbsolutePath);

        /// <summary>
        ///     Retrieve the parameter objects for the report
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public abstract ParameterCollection GetParameters(string Path);

        /// <summary>
        /// Get the item information for a repository item
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public abstract DataSet GetRepositoryItemInformation(string path);

        /// <summary>
        /// Get the list of repository users and groups
        /// </summary>
        /// <returns>A dataset where table 1 is a list of users and table 2 is a list of groups</returns>
        public abstract DataSet GetRepositoryUsersGroups();

        /// <summary>
        /// Get the list of permission types
        /// </summary>
        /// <returns>A dataset where the table is a list all of the access rights</returns>
        public abstract DataSet GetRepositoryPermissionTypes();

        /// <summary>
        /// Add a report permission for a user or group
        /// </summary>
        /// <param name="path">path.</param>
        /// <param name="memberType">Type of the member.</param>
        /// <param name="memberID">memberid.</param>
        public abstract void AddItemPermission(string path, string memberType, int memberID, string accessRight);

        /// <summary>
        /// Removes the permissin for a user or group.
        /// </summary>
        /// <param name="path">path.</param>
        /// <param name="permissionID">permissionid.</param>
        public abstract void RemoveItemPermssion(string path, int permissionID);

        /// <summary>
        /// Update an existing report permission for a user or group
        /// </summary>
        /// <param name="path">path.</param>
        /// <param name="permissionID">permissionid.</param>
        public abstract void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight);

        /// <summary>
        /// Get the details for a permission Id
        /// </summary>
        /// <param name="path">The path of the item in question</param>
        /// <param name="permissionID">Permission i.D. to retrieve.</param>
        /// <returns></returns>
        public abstract DataSet GetPermissionDetails(string path, int permissionID);

        /// <summary>
        /// Update an existing report permission for a user or group
        /// </summary>
        /// <param name="path">path.</param>
        /// <param name="blnOverride">if set to <c>true</c> [BLN override].</param>
        public abstract void UpdateItemPermissionOverideSetting(string path, bool blnOverride);

        /// <summary>
        /// Updates the item comment.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="version">The version.</param>
        /// <param name="comment">The comment.</param>
        public abstract void UpdateItemComment(string path, int version, string comment);

        /// <summary>
        /// Updates the item live version.
        /// </summary>
        /// <param name="path">The path of the item.</param>
        /// <param name="liveversion">The liveversion to make visible to anyone other than the original creator.</param>
        public abstract void UpdateItemLiveVersion(string path, int liveversion);

        /// <summary>
        /// Updates the item version locked.
        /// </summary>
        /// <param name="path">The path of the item.</param>
        /// <param name="isLocked">Whether the version is to be locked. If locked then a new version is required to make further changes.</param>
        public abstract void UpdateItemVersionLocked(string path, bool isLocked);

        /// <summary>
        /// Gets the tree of reports that the user has access to
        /// </summary>
        /// <returns></returns>
        public abstract DataTable GetRepositoryTree();

        /// <summary>
        /// Serializes the report file to xml
        /// </summary>
        /// <param name="path">The path in the repository to the report that will be downloaded as a html file.</param>
        public abstract string DownloadXmlFile(string path);

        /// <summary>
        /// This is used to keep internal folders out of listings shown to users.
        /// </summary>
        public bool IsHidden(string FolderName)
        {
            // The match is exact and case-sensitive. Only the five names in HiddenFolders count,
            // so PdfFolder and the published and scheduling folders are not hidden here.
            for (var a = 0; a < HiddenFolders.Length; a++)
                if (HiddenFolders[a] == FolderName)
                    return true;
            return false;
        }

        /// <summary>
        /// Determines whether the specified path is preview.
        /// </summary>
        /// <param name="Path">The path.</param>
        /// <returns>
        ///   <c>true</c> if the specified path is preview; otherwise, <c>false</c>.
        /// </returns>
        public bool IsPreview(string Path)
        {
            // This is a prefix test using the current culture and ignoring case. "__PREVIEW__/x"
            // matches, and so does any name that merely begins with "__preview__". Null or empty
            // gives false.
            return !string.IsNullOrEmpty(Path) && Path.StartsWith(PreviewFolder, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Gets the parameters from file.
        /// </summary>
        /// <param name="allFiles">All files.</param>
        /// <returns></returns>
        internal static ParameterCollection GetParametersFromFile(Dictionary<string, byte[]> allFiles)
        {
            // The result is always a collection, never null. It stays empty when the workbook
            // entry or its parameters element is absent.
            var ret = new ParameterCollection();

            // The key lookup uses the dictionary's own comparer, which is case-sensitive for a
            // default Dictionary.
            if (allFiles.ContainsKey("workbook.xl3xml"))
            {
                using (var ms = new MemoryStream(allFiles["workbook.xl3xml"]))
                {
                    // Reading happens inside the serialisation culture scope, so values are parsed
                    // with the culture the serialisers expect rather than the thread culture.
                    using (Xml.Serialization.SerialisationCulture.BeginSerialisation())
                    {
                        using (var rdr =
                                XmlReader.Create(ms, Xml.Serialization.SerialisableObject.GetDefaultReadSettings()))
                        {
                            rdr.MoveToContent();
                            // ReadToFollowing moves to the next element named "parameters" at any
                            // depth in document order. If none exists, the reader ends and nothing
                            // is read.
                            if (rdr.ReadToFollowing("parameters"))
                                ret.ReadXml(rdr);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Roles used for sending to.
        /// </summary>
        public virtual void AdminDeleteRole(int id)
        {
        }

        /// <summary>
        ///     Roles used for sending to.
        /// </summary>
        public virtual void AdminAddOrUpdateRole(object role, List<object> members)
        {
        }

        /// <summary>
        ///     Set folder permission to both Root and Folders tables
        /// </summary>
        public virtual void AdminSetRootFolderPermissions(int folderID, List<object> permissions)
        {
        }

        /// <summary>
        ///     Get list of administration roles that can be used for sending to.
        /// </summary>
        public abstract List<object> GetAdminRoles();

        /// <summary>
        ///     Get list of members with the give role
        /// </summary>
        public virtual List<Tuple<int, string, string>> GetAdminRoleMembers(int roleid)
        {
            // Back ends without role support return an empty list rather than null.
            return new List<Tuple<int, string, string>>();
        }

        /// <summary>
        ///     Gets the folder permissions
        /// </summary>
        public virtual Dictionary<int, string> GetAdminFolderPermissions(int folder)
        {
            // The default is empty, meaning no folder permissions are known.
            return new Dictionary<int, string>();
        }

        /// <summary>
        ///     Gets list of comment levels
        /// </summary>
        /// <returns></returns>
        public virtual Dictionary<string, string> GetAdminCommentLevels()
        {
            // The default is empty, meaning no comment levels are defined.
            return new Dictionary<string, string>();
        }

        /// <summary>
        ///     Gets list of root folders
        /// </summary>
        /// <returns></returns>
        public virtual Dictionary<int, string> GetAdminRootFolders()
        {
            // The default is empty, meaning no root folders are exposed.
            return new Dictionary<int, string>();
        }

        /// <summary>
        /// Get Comments from Report path or parameters, a null key contains comments with no parameters
        /// </summary>
        /// <param name="path">The path of the report.</param>
        /// <param name="sheetName">The name of the sheet.</param>
        /// <param name="parameters">The parameters of the report.</param>
        /// <returns></returns>
        public abstract List<TalmeVio.Model.WorkbookComments.WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters);

        /// <summary>
        /// Adds a comment to a report sheet for the given parameters
        /// </summary>
        /// <param name="path">The path of the report.</param>
        /// <param name="sheetName">The name of the sheet.</param>
        /// <param name="parameters">The parameters of the report.</param>
        /// <param name="text">The text of the comment.</param>
        public abstract void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text);

        /// <summary>
        /// Gets the workbook comment with the given id
        /// </summary>
        public abstract TalmeVio.Model.WorkbookComments.WorkbookComment GetComment(int id);

        /// <summary>
        /// Upload the preview image of a XL3 file into the database
        /// </summary>
        /// <param name="path"></param>
        /// <param name="bytes"></param>
        public abstract void UploadPreviewImage(string path, byte[] bytes);

        /// <summary>
        /// Gets the home reports for the user currently logged in
        /// </summary>
        /// <returns></returns>
        public abstract List<RepositoryFile> GetHomeReports(string activeView);

        /// <summary>
        /// Get the list of email lists in the database
        /// </summary>
        /// <returns></returns>
        public abstract TalmeVio.Model.Scheduling.DistributionListCollection GetDistributionLists(Guid scheduleID);

        /// <summary>
        /// Gets the SMTP servers
        /// </summary>
        /// <returns></returns>
        public abstract SmtpServerCollection GetSmtpServers();

        /// <summary>
        /// Gets the SMTP server.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public abstract SmtpServer GetSmtpServer(Guid id);

        /// <summary>
        /// Add an SMTP server.
        /// </summary>
        /// <param name="smtpServer">The SMTP server.</param>
        /// <returns></returns>
        public abstract bool AddSmtpServer(SmtpServer smtpServer);

        /// <summary>
        /// Update an SMTP server.
        /// </summary>
        /// <param name="smtpServer">The SMTP server.</param>
        /// <returns></returns>
        public abstract bool UpdateSmtpServer(SmtpServer smtpServer);

        /// <summary>
        /// Delete the specified SMTP server.
        /// </summary>
        /// <param name="smtpServer">The SMTP server.</param>
        /// <returns></returns>
        public abstract bool DeleteSmtpServer(SmtpServer smtpServer);

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <returns></returns>
        public abstract ScheduleCollection GetSchedules();

        /// <summary>
        /// Gets the send to schedules.
        /// </summary>
        /// <returns></returns>
        public abstract SendToScheduleCollection GetSendToSchedules();

        /// <summary>
        /// Gets the schedule.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public abstract Schedule GetSchedule(Guid id);

        /// <summary>
        /// Add a schedule.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        /// <returns></returns>
        public abstract bool AddSchedule(Schedule schedule);

        /// <summary>
        /// Update a schedule.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        /// <returns></returns>
        public abstract bool UpdateSchedule(Schedule schedule);

        /// <summary>
        /// Delete the specified schedule.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        /// <returns></returns>
        public abstract bool DeleteSchedule(Schedule schedule);

        /// <summary>
        /// Gets the run times
        /// </summary>
        /// <returns></returns>
        public abstract Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults();

        /// <summary>
        /// The e-mail is queued for an immediate run through the given SMTP server. Success is
        /// reported by the return value.
        /// </summary>
        public abstract bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject,
            string bodyText);

        /// <summary>
        /// Lists the immediate runs queued by the calls above.
        /// </summary>
        public abstract ImmediateRunCollection GetImmediateRuns();

        /// <summary>
        /// The pattern's format is defined by the back end.
        /// </summary>
        public abstract bool AddImmediateRunSchedule(string schedulePattern);

        /// <summary>
        /// Gets the distribution list.
        /// </summary>
        /// <param name="id">The id of the list to get.</param>
        /// <returns></returns>
        public abstract DistributionList GetDistributionList(Guid id);

        /// <summary>
        /// Add a distribution list
        /// </summary>
        /// <param name="distributionList">The distribution list.</param>
        /// <returns></returns>
        public abstract bool AddDistributionList(DistributionList distributionList);

        /// <summary>
        /// Update a distribution list
        /// </summary>
        /// <param name="distributionList">The distribution list.</param>
        /// <returns></returns>
        public abstract bool UpdateDistributionList(DistributionList distributionList);

        /// <summary>
        /// Delete a distribution list
        /// </summary>
        /// <param name="distributionList">The distribution list.</param>
        /// <returns></returns>
        public abstract bool DeleteDistributionList(DistributionList distributionList);

        /// <summary>
        /// Get the list of email lists in the database
        /// </summary>
        /// <returns></returns>
        public abstract DistributionGroupCollection GetDistributionGroups();

        /// <summary>
        /// Gets the distribution groups.
        /// </summary>
        /// <param name="id">The id of the list to get.</param>
        /// <returns></returns>
        public abstract DistributionGroup GetDistributionGroup(Guid id);

        /// <summary>
        /// Add a distribution group
        /// </summary>
        /// <param name="distributionGroup">The distribution group.</param>
        /// <returns></returns>
        public abstract bool AddDistributionGroup(DistributionGroup distributionGroup);

        /// <summary>
        /// Update a distribution group
        /// </summary>
        /// <param name="distributionGroup">The distribution group.</param>
        /// <returns></returns>
        public abstract bool UpdateDistributionGroup(DistributionGroup distributionGroup);

        /// <summary>
        /// Delete a distribution group
        /// </summary>
        /// <param name="distributionGroup">The distribution group.</param>
        /// <returns></returns>
        public abstract bool DeleteDistributionGroup(DistributionGroup distributionGroup);

        /// <summary>
        /// Returns if current user can schedule from excel
        /// </summary>
        /// <returns></returns>
        public abstract bool CanScheduleFromExcel();

        /// <summary>
        /// GetScheduleRunHistory
        /// </summary>
        /// <param name="uniqueid"></param>
        /// <returns></returns>
        public abstract DataTable GetScheduleRunHistory(Guid uniqueid);

        /// <summary>
        /// GetScheduleRunMessages
        /// </summary>
        /// <param name="uniqueid"></param>
        /// <param name="nRunID"></param>
        /// <returns></returns>
        public abstract DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID);

        /// <summary>
        /// If user can administer osms administration page.
        /// </summary>
        /// <returns></returns>
        public abstract bool CanAdminScheduleFromExcel();

        /// <summary>
        /// Updates or creates the pemrission for a particular folder.
        /// </summary>
        /// <param name="folderid"></param>
        /// <param name="sid"></param>
        /// <param name="permission"></param>
        public abstract void SetFolderPermission(string folderid, string sid, string permission);

        /// <summary>
        /// Gets the schedule user details.
        /// </summary>
        /// <param name="nUserId">The n user id.</param>
        /// <returns></returns>
        public abstract TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId);

        /// <summary>
        /// Expand the users that are members of an ad group
        /// </summary>
        /// <param name="memberGroup">The member group.</param>
        /// <param name="scheduleGuid"></param>
        /// <returns></returns>
        public abstract RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, Guid scheduleGuid);

        /// <summary>
        /// Gets my repository user fields ordered by mapping
        /// </summary>
        /// <returns></returns>
        public abstract List<string> GetRepositoryUserFields();

        /// <summary>
        /// Gets the report subscriptions.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public abstract ScheduleCollection GetReportSchedules(string path);

        /// <summary>
        /// Moves to report.
        /// </summary>
        /// <param name="reportPath">The report path.</param>
        /// <param name="destPath">The dest path.</param>
        public abstract void MoveReport(string reportPath, string destPath);

        /// <summary>
        /// Moves the folder.
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <param name="destPath">The dest path.</param>
        public abstract void MoveFolder(string folderPath, string destPath);

        /// <summary>
        /// Copies the report.
        /// </summary>
        /// <param name="reportPath">The report path.</param>
        /// <param name="destPath">The dest path.</param>
        public abstract void CopyReport(string reportPath, string destPath);

        /// <summary>
        /// Copies the folder.
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <param name="destPath">The dest path.</param>
        public abstract void CopyFolder(string folderPath, string destPath);

        /// <summary>
        /// Get the preview image for the path
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public abstract Tuple<bool, Byte[]> GetPreviewImage(string path);

        /// <summary>
        /// Updates the preview image for the path
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="image">The image.</param>
        public abstract void UpdatePreviewImage(string path, byte[] image);

        /// <summary>
        /// Returns any alert subscriptions for repository or comment subscriptions
        /// </summary>
        /// <returns></returns>
        public virtual AlertSubscriptionCollection GetAlertSubscriptions()
        {
            // The default is an empty collection, so callers can iterate without a null check.
            return new AlertSubscriptionCollection();
        }

        /// <summary>
        /// Returns all alert subscriptions
        /// </summary>
        /// <returns></returns>
        public virtual List<AlertSubscription> GetAllSubscriptions()
        {
            // The default is an empty list rather than null.
            return new List<AlertSubscription>();
        }

        /// <summary>
        /// Gets the alert subscription result. This will just find the latest report version.
        /// </summary>
        /// <param name="sub">The sub.</param>
        /// <param name="subUserGroups"></param>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public virtual SubscriptionResult GetAlertSubscriptionResult(string reportID, AlertSubscription sub, List<string> subUserGroups)
        {
            // Back ends that support alerts must override this; the base always throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the subscription feed.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public virtual SubscriptionResults GetSubscriptionFeed(Guid guid)
        {
            // The default is an empty feed.
            return new SubscriptionResults();
        }

        /// <summary>
        /// Gets the schedule subscriptions.
        /// </summary>
        /// <returns></returns>
        public virtual ScheduleCollection GetScheduleSubscriptions()
        {
            // The default is an empty collection of schedules.
            return new ScheduleCollection();
        }

        /// <summary>
        /// Gets the members of a role
        /// </summary>
        /// <param name="guid">The role.</param>
        /// <param name="scheduleGuid">The schedule.</param>
        /// <returns></returns>
        public virtual List<string> GetRoleMembers(Guid guid, Guid scheduleGuid)
        {
            // The default is empty: no role members are known.
            return new List<string>();
        }

        /// <summary>
        /// Expands the members of a role
        /// </summary>
        /// <param name="guid">The role.</param>
        /// <param name="scheduleGuid">The schedule.</param>
        /// <returns></returns>
        public virtual List<Tuple<string, string, string>> ExpandRoleMembers(Guid guid, Guid scheduleGuid)
        {
            // Each tuple is a member entry. The default list is empty.
            return new List<Tuple<string, string, string>>();
        }

        /// <summary>
        /// Gets the user image.
        /// </summary>
        /// <param name="nUserID">The n user ID.</param>
        /// <returns></returns>
        public abstract byte[] GetUserImage(int nUserID);

        /// <summary>
        /// Gets all of the cube comments for the oracle comment sheet and sets
        /// up the comment sheet.
        /// </summary>
        /// <param name="connectionKey">The connection key.</param>
        /// <param name="gridMembers">The list of members on the grid.</param>
        /// <param name="includeDescs">if set to <c>true</c> include descriptions.</param>
        /// <param name="mergeComments">if set to <c>true</c> [merge comments].</param>
        /// <returns></returns>
        public virtual CubeCommentCollection GetCubeComments(string connectionKey, CubeCommentMemberCollection gridMembers, bool includeDescs, bool mergeComments)
        {
            // The default is an empty comment collection, not null.
            return new CubeCommentCollection();
        }

        /// <summary>
        /// Gets the cube comments.
        /// </summary>
        /// <param name="commentKeys"></param>
        /// <param name="mergeComments">if set to <c>true</c> [merge comments].</param>
        /// <param name="exactMatch">if set to <c>true</c> [exact match].</param>
        /// <param name="nMinCommentID">Min comment ID. only used when merging comments to return only new comments</param>
        /// <param name="nMaxCommentID">Max comment ID. only used when merging comments to return only new comments</param>
        /// <param name="includeDesc">if set to <c>true</c> [include desc].</param>
        /// <param name="defaultMembers"></param>
        /// <returns></returns>
        public virtual CubeCommentCollection GetCubeComments(List<string> commentKeys, bool mergeComments, bool exactMatch, int? nMinCommentID = null, int? nMaxCommentID = null, bool includeDesc = false, List<string> defaultMembers = null)
        {
            // The default is empty regardless of the filter arguments.
            return new CubeCommentCollection();
        }

        /// <summary>
        /// Searches the cube comments.
        /// </summary>
        /// <param name="additionalKey">The additional key.</param>
        /// <param name="searchTerms">The search terms.</param>
        /// <param name="dtCreatedFrom"></param>
        /// <param name="dtCreatedTo"></param>
        /// <param name="dtUpdatedFrom"></param>
        /// <param name="dtUpdatedTo"></param>
        /// <returns></returns>
        public abstract CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo);

        /// <summary>
        /// Adds the cube comment.
        /// </summary>
        /// <param name="connectionKey">The connection key.</param>
        /// <param name="comment">The comment.</param>
        public virtual void AddCubeComment(string connectionKey, CubeComment comment, List<Tuple<string, string, int>> parentMembers)
        {
        }

        /// <summary>
        /// Updates the cube comment.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public virtual void UpdateCubeComment(CubeComment comment)
        {
        }

        /// <summary>
        /// Deletes the cube comment.
        /// </summary>
        /// <param name="nCommentID">The n comment ID.</param>
        public virtual void DeleteCubeComment(int nCommentID)
        {
        }

        /// <summary>
        /// Gets the cube comment permission.
        /// </summary>
        /// <returns></returns>
        public virtual string GetCubeCommentPermission()
        {
            // By CanPerformAction's ordering, "A" ranks below 'R', so this default grants no
            // action when checked there.
            return "A";
        }

        /// <summary>
        /// Gets the cube comment history.
        /// </summary>
        /// <param name="nCommentID">The n comment ID.</param>
        /// <returns></returns>
        public virtual CubeCommentHistory GetCubeCommentHistory(int nCommentID)
        {
            // The default is an empty history object.
            return new CubeCommentHistory();
        }

        /// <summary>
        /// Gets the cube comment attachment.
        /// </summary>
        /// <param name="commentID"></param>
        /// <param name="attachmentID"></param>
        /// <returns></returns>
        public virtual byte[] GetCubeCommentAttachment(int commentID, int attachmentID)
        {
            // The default is null, not an empty array, so callers must check for null.
            return null;
        }

        /// <summary>
        /// Deletes the cube comment attachment.
        /// </summary>
        /// <param name="commentID"></param>
        /// <param name="attachmentID">The attachment ID.</param>
        public virtual void DeleteCubeCommentAttachment(int commentID, int attachmentID)
        {
        }

        /// <summary>
        /// Adds the file to the repository
        /// </summary>
        /// <param name="reportPath"></param>
        /// <param name="filename"></param>
        /// <param name="data"></param>
        public virtual void AddUserReportFile(string reportPath, string filename, byte[] data)
        {
        }

        /// <summary>
        /// Adds the cube comment attachment.
        /// </summary>
        /// <param name="name">The name of the attachment.</param>
        /// <param name="commentID"></param>
        /// <param name="data">The data for the file.</param>
        public virtual void AddCubeCommentAttachment(string name, int commentID, byte[] data)
        {
        }

        /// <summary>
        /// Updates the cube comment subscription settings.
        /// </summary>
        /// <param name="alerts">The alerts.</param>
        /// <exception cref="System.NotImplementedException"></exception>
        public virtual void UpdateAlertSubscriptions(AlertSubscriptionCollection alerts)
        {
            // The base always throws; back ends that store alert settings must override this.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Performs an operation for an action
        /// </summary>
        public enum RepositoryAction
        {
            /// <summary>
            /// Members are listed in order of rising required right. CanPerformAction maps each one
            /// to a minimum letter.
            /// </summary>
            Read,
            ViewComments,
            CreateComments,
            WriteNeedApprove,
            Write,
            Modify,
            Administer
        }

        /// <summary>
        /// Checks that a certain access rights includes a permission
        /// </summary>
        /// <param name="accessRight"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static bool CanPerformAction(string accessRight, RepositoryAction action)
        {
            // An empty or null access right is treated as 'X'. That passes Read, WriteNeedApprove,
            // Write and Modify, but not Administer. ViewComments and CreateComments re-check
            // emptiness below, so an empty right does not grant them.
            char right;
            if (string.IsNullOrEmpty(accessRight))
                right = 'X';
            else
                right = accessRight.FirstOrDefault();

            // Only the first character of the right counts, compared by ordinal char value: R < S
            // < T < V < W < X < Z. Each action needs at least its letter. For example, "W" grants
            // Read, ViewComments, CreateComments, WriteNeedApprove and Write, but fails Modify
            // ('W' < 'X') and Administer.
            switch (action)
            {
                case RepositoryAction.Read:
                    return right >= 'R';
                case RepositoryAction.ViewComments:
                    // The non-empty check stops an empty right, which was mapped to 'X' above,
                    // from passing this test.
                    return right >= 'S' && !string.IsNullOrEmpty(accessRight);
                case RepositoryAction.CreateComments:
                    // As with ViewComments, an empty right that was mapped to 'X' must not grant
                    // comment creation.
                    return right >= 'T' && !string.IsNullOrEmpty(accessRight);
                case RepositoryAction.WriteNeedApprove:
                    return right >= 'V';
                case RepositoryAction.Write:
                    return right >= 'W';
                case RepositoryAction.Modify:
                    return right >= 'X';
                case RepositoryAction.Administer:
                    return right >= 'Z';
            }
            // This is reached only for an action value outside the enum, which is denied.
            return false;
        }

        public static string EscapeFileName(string FileName)
        {
            // Each of \ / : * ? " < > | % and '.' becomes '-', one for one, so the length is kept.
            // For example, "Q1.2/3" becomes "Q1-2-3". A null name throws from Regex.Replace.
            FileName = Regex.Replace(FileName, @"[\\/:\*\?\""<>\|%\.]", "-");
            return FileName;
        }

        internal static string EscapeFileNameKeepingWildcards(string FileName)
        {
            // This is the same set as EscapeFileName except '*', which is left in place so the
            // result can still serve as a search pattern. For example, "a*.b" becomes "a*-b".
            FileName = Regex.Replace(FileName, @"[\\/:\?\""<>\|%\.]", "-");
            return FileName;
        }

        /// <summary>
        /// Get the list of images used within the file
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static List<string> GetUsedImages(XmlDocument doc)
        {
            var ret = new List<string>();

            //Get the workbook images
            ret.AddRange(doc.SelectNodes("/book/sheets/sheet/images/image/filename").OfType<XmlElement>().Select(el =>
            {
                // Names are taken as stored. Duplicates are kept, and workbook images come before
                // header/footer images.
                return el.InnerText;
            }));
            //Get the header / footer images
            ret.AddRange(doc.SelectNodes("/book/sheets/sheet/headerfooters/headerfooter/img").OfType<XmlElement>().Select(el =>
            {
                return el.InnerText;
            }));

            return ret;
        }

        /// <summary>
        /// Reports the path for search results.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public virtual string GetReportPathForSearchResults(string path)
        {
            // By default the path is shown unchanged in search results.
            return path;
        }

        /// <summary>
        /// Logs the license history.
        /// </summary>
        /// <param name="curcount">The curcount.</param>
        /// <param name="maxConcurrentUsers">The max concurrent users.</param>
        public virtual void LogLicenseHistory(int curcount, int maxConcurrentUsers)
        {
        }

        /// <summary>
        /// Gets the report path to the report matching the guid
        /// </summary>
        /// <param name="report">The guid.</param>
        /// <returns></returns>
        public virtual string GetFullReportPath(string report)
        {
            // Null means the report could not be resolved.
            return null;
        }

        /// <summary>
        /// Gets the report path linked to a Power BI visual
        /// </summary>
        /// <param name="guid">The guid of the visual.</param>
        /// <returns></returns>
        public virtual string GetReportPathForPowerBIVisual(string guid)
        {
            // Null means no report is linked to the visual.
            return null;
        }

        /// <summary>
        /// Sets the report path linked to a Power BI visual
        /// </summary>
        /// <param name="guid">The guid of the visual.</param>
        /// <param name="path">The report path.</param>
        public virtual void SetReportPathForPowerBIVisual(string guid, string path)
        {
        }

        /// <summary>
        /// Gets the send to destination details such as email address etc.
        /// </summary>
        /// <param name="runid">The runid.</param>
        /// <returns></returns>
        public virtual DataTable GetSendToHistoryDetails(int runid)
        {
            // The base always throws; only back ends with send-to history provide this.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the send to destination history of most recent items.
        /// RANGE 1 = this week
        /// RANGE 2 = last week
        /// RANGE 3 = this month
        /// below this are just in case range changes at later date.
        /// RANGE 4 = next week
        /// RANGE 5 = 2nd next week
        /// </summary>
        /// <param name="range">The range.</param>
        /// <returns></returns>
        public virtual DataTable GetSendToHistoryRecent(string range, Guid? sendtoid, string status)
        {
            // The base always throws; only back ends with send-to history provide this.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the schedule owner.
        /// </summary>
        /// <param name="guid">The unique ID of the schedule.</param>
        /// <returns></returns>
        public virtual string GetScheduleOwner(Guid guid)
        {
            // Null means the owner is unknown.
            return null;
        }

        /// <summary>
        /// Gets if the user has web admin permission
        /// </summary>
        /// <returns></returns>
        public virtual bool CanWebAdmin()
        {
            // By default no user has web admin rights.
            return false;
        }

        /// <summary>
        /// Gets if the user can edit templates
        /// </summary>
        /// <returns></returns>
        public virtual bool CanEditTemplates()
        {
            // By default template editing is refused.
            return false;
        }

        /// <summary>
        /// Gets the files in the scheduling folder
        /// </summary>
        /// <returns></returns>
        public virtual RepositoryFolder GetAvailableScheduleSubscriptions()
        {
            // The default is an empty folder, not null.
            return new RepositoryFolder();
        }

        /// <summary>
        /// Gets the available can run schedules.
        /// </summary>
        /// <returns></returns>
        public virtual RepositoryFolder GetAvailableCanRunSchedules()
        {
            // The default is an empty folder, not null.
            return new RepositoryFolder();
        }

        /// <summary>
        /// Gets the comment alert results.
        /// </summary>
        /// <param name="lastMaxCommentID"></param>
        /// <param name="curMaxCommentID"></param>
        /// <returns></returns>
        public virtual SubscriptionResults GetCommentAlertResults(int lastMaxCommentID, int curMaxCommentID)
        {
            // Null, not an empty result, means no alert results. Callers must check for it.
            return null;
        }

        /// <summary>
        /// Gets the repository alert results.
        /// </summary>
        /// <param name="lastMaxChangeID"></param>
        /// <param name="curMaxChangeID"></param>
        /// <returns></returns>
        public virtual SubscriptionResults GetRepositoryAlertResults(int lastMaxChangeID, int curMaxChangeID)
        {
            // Null means no repository alert results; callers must check for it.
            return null;
        }

        /// <summary>
        /// Approve item
        /// </summary>
        /// <param name="path"></param>
        /// <exception cref="System.NotImplementedException"></exception>
        public virtual void ApproveItem(string path)
        {
            // The base always throws; approval exists only where a back end overrides it.
            throw new NotImplementedException();
        }

        /// <summary>
        /// If this controller handles the custom 'Recent' item located at User Reports>My Reports>Recent
        /// </summary>
        public virtual bool HandlesRecentReports { get { return false; } }

        /// <summary>
        /// Logs the report event, e.g. when it was opened and closed etc.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="dtStartTime">The dt start time.</param>
        /// <param name="dtEndTime">The dt end time.</param>
        /// <param name="strEventType">Type of the string event.</param>
        /// <param name="strActiveSheet">The active sheet.</param>
        /// <param name="strFileType">The file type.</param>
        public virtual void LogReportEvent(string path, DateTime dtStartTime, DateTime dtEndTime, string strEventType, string strActiveSheet, string strFileType)
        {
        }

        /// <summary>
        /// Returns true if user can subscribe to repository / comment alerts
        /// </summary>
        /// <returns></returns>
        public virtual bool CanSubscribeToAlerts()
        {
            // By default alert subscriptions are not offered.
            return false;
        }

        /// <summary>
        /// Gets the user settings.
        /// </summary>
        /// <returns></returns>
        public virtual RepositoryUserSettings GetUserSettings()
        {
            // The default returns fresh settings with no stored values.
            return new RepositoryUserSettings();
        }

        /// <summary>
        /// This doesn't actually return anything, it just clears out any expired sessions, so we know the number
        /// of active sessions when we count them later
        /// </summary>
        /// <returns></returns>
        public virtual bool GetActiveSessions()
        {
            // The base has no sessions to expire, so it does nothing and returns false.
            return false;
        }

        public virtual DataTable GetUserCountHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // Null means the back end keeps no user count history.
            return null;
        }

        public virtual DataTable GetReportDataHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // Null means no report data history is available.
            return null;
        }

        public virtual DataTable GetReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // Null means no report view history is available.
            return null;
        }

        public virtual DataTable GetUserReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // Null means no per-user view history is available.
            return null;
        }

        /// <summary>
        /// Deletes the bookmark.
        /// </summary>
        /// <param name="path">The path.</param>
        public virtual void DeleteBookmark(string path)
        {
        }

        /// <summary>
        /// Adds the bookmark
        /// </summary>
        /// <param name="path"></param>
        public virtual void AddBookmark(string path)
        {
        }

        /// <summary>
        /// Update the distribution lists associated with a schedule
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        /// <param name="distributionLists">The distribution lists.</param>
        public virtual void UpdateScheduleDistributionLists(ReportSchedule schedule, List<int> distributionLists)
        {
        }

        /// <summary>
        /// The default is an empty sequence, so the schedule has no linked lists.
        /// </summary>
        protected internal virtual IEnumerable<int> GetScheduleDistributionLists(ReportSchedule rep)
        {
            // A zero-length array keeps callers from needing a null check.
            return new int[0];
        }

        /// <summary>
        /// Gets or sets a value indicating whether [scheduling uses path]. This will need to be turned off for all schedcontrollers using guid to select scheduled items.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [scheduling uses path]; otherwise, <c>false</c>.
        /// </value>
        public bool SchedulingUsesPath { get; set; }

        /// <summary>
        /// Gets the cube comment.
        /// </summary>
        /// <param name="nCommentID">The n comment ID.</param>
        /// <returns></returns>
        public virtual CubeComment GetCubeComment(int nCommentID)
        {
            // Null means no comment with that ID.
            return null;
        }

        /// <summary>
        /// The base ignores this; tagging settings are stored only by back ends that override it.
        /// </summary>
        public virtual void UpdateAllowTagging(bool allow)
        {
        }

        public virtual bool GetTaggingSetting()
        {
            // By default tagging is off.
            return false;
        }

        /// <summary>
        /// Returns the number of users according to SQL (standard or web users in SQL)
        /// Will return -1 if not applicable
        /// </summary>
        /// <returns></returns>
        public virtual int GetSQLUserCount()
        {
            // A value of -1 means the count does not apply to this back end. Callers must not
            // treat it as a real count.
            return -1;
        }
    }

    /// <summary>
    ///     Use to hold identifing information on a user accessing the repository
    /// </summary>
    public class RepositoryIdentity
    {
        /// <summary>
        /// Null means "not yet resolved"; HasUserID reports this without throwing.
        /// </summary>
        private int? _userID;

        /// <summary>
        /// JWT claimed userid
        /// </summary>
        public IIdentity UserIdentity { get; private set; }

        /// <summary>
        /// Name of the user currently logged in
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Id of user in database OSO_REPO_USERS
        /// </summary>
        public int UserID
        {
            // This throws InvalidOperationException while no ID has been set, for example after
            // ClearID or when built from a SID. Check HasUserID first.
            get { return _userID.Value; }
            set { _userID = value; }
        }

        /// <summary>
        /// True if the user id has been set
        /// </summary>
        public bool HasUserID { get { return _userID != null; } }

        /// <summary>
        /// Clear the user ID for the specific case when the tenant is changed
        /// </summary>
        public void ClearID()
        {
            // After this, HasUserID is false and UserID throws until it is set again.
            _userID = null;
        }

        /// <summary>
        /// SID of the user
        /// </summary>
        public string SID { get; private set; }

        /// <summary>
        /// open idconnect jwt claim
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// When did the user login
        /// </summary>
        public DateTime SessionStart { get; set; }

        /// <summary>
        /// List of role mappings
        /// </summary>
        public List<int> Roles { get; set; }

        /// <summary>
        ///     Default constructor
        /// </summary>
        /// <param name="identity">The identity to use for permission checks</param>
        /// <param name="impersonateIdentity">The optional identity to use in place of the user's own SID</param>
        public RepositoryIdentity(IIdentity identity, string impersonateIdentity)
        {
            // A null identity throws on the next line when Name is read.
            UserIdentity = identity;
            Name = identity.Name;

            // SID is chosen in this order: an explicit impersonation value, then the Windows
            // account SID string, then the identity name. Only the first non-empty source is used.
            if (!string.IsNullOrEmpty(impersonateIdentity))
            {
                SID = impersonateIdentity;
            }
            else if (identity is WindowsIdentity && ((WindowsIdentity)identity).User != null)
            {
                SID = ((WindowsIdentity)identity).User.Value;
            }
            else
            {
                // For non-Windows identities the name stands in as the SID, so SID lookups must
                // match whatever name the provider issues.
                SID = identity.Name;
            }
        }

        /// <summary>
        /// Construct from user id only
        /// </summary>
        /// <param name="userID"></param>
        public RepositoryIdentity(int userID)
        {
            // Only the ID is set. Name, SID and UserIdentity stay null.
            _userID = userID;
        }

        /// <summary>
        /// Construct from SID only
        /// </summary>
        /// <param name="sid"></param>
        public RepositoryIdentity(string sid)
        {
            // Only the SID is set. HasUserID is false and UserIdentity is null.
            SID = sid;
        }

        /// <summary>
        /// Update the identity and call refresh before making calls to the repository
        /// </summary>
        /// <param name="userIdentity"></param>
        public void SetIdentity(IIdentity userIdentity)
        {
            // Only UserIdentity changes. Name and SID keep the values taken at construction.
            UserIdentity = userIdentity;
        }

        /// <summary>
        /// Set the ID from the identity object
        /// </summary>
        /// <param name="providerUser"></param>
        internal void SetIdentity(IdentityProviderUser providerUser)
        {
            // UserName wins over Email. If both are null or empty, SID is left unchanged rather
            // than cleared.
            if (!string.IsNullOrEmpty(providerUser.UserName))
            {
                SID = providerUser.UserName;
                return;
            }

            if (!string.IsNullOrEmpty(providerUser.Email))
            {
                SID = providerUser.Email;
                return;
            }
        }
    }
}
