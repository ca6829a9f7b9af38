/*
 * Client operations against a repository server, covering folder and report browsing and
 * maintenance, publishing, schedules, alert subscriptions, cube comments with attachments, and
 * sign-out. Almost every call names its target server by address, URL or website, and many also
 * pass an isSharepoint flag. Nearly all return tasks; the final five members are synchronous forms
 * of Async methods with the same parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TalmeVio.Extensions;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Model
{
    /// <summary>	Interface for the repository server service. </summary>
    public interface IRepositoryService
    {
        bool IsZippedFile { get; }

        Task<bool> CanAddTopLevelFolderAsync(string server);
        Task<RepositoryFolder> GetFolderContentsAsync(RepositoryItemTypes type, string server, bool isSharepoint, string folder, bool recursive);
        Task<PublishedConnection> GetPublishedConnectionAsync(string _server, bool _isSharepoint, string path);
        Task<string> GetPublishFileAsync(string server, bool isSharepoint, string path);
        Task<string> RenameItemAsync(string server, bool isSharepoint, string path, string newname, bool isFolder);
        /// <summary>
        /// Tenant lookup, publishing messages and the schedule and cube comment calls take no
        /// isSharepoint flag, unlike the folder and item operations.
        /// </summary>
        Task<IEnumerable<string>> GetTenantsAsync(string serverAddress, bool matchEnvironment);
        Task<string> AddSubDirectoryAsync(string server, bool isSharepoint, string path, string newfolder);
        Task<string> GetServerMessageAsync(string server, bool isSharepoint);
        Task<Version> GetVersionAsync(string server, bool isSharepoint);
        Task<string> GetAppDirAsync(string server, bool isSharepoint);
        Task UpdateAlertSubscriptionsAsync(string serverAddress, bool isSharepoint, AlertSubscriptionCollection alerts);
        Task DeleteItemAsync(string serverAddress, bool isSharepoint, string path, bool isFolder);
        Task<AlertSubscriptionCollection> GetAlertSubscriptionsAsync(string serverAddress, bool isSharepoint);
        Task PublishMessageAsync(string serverAddress, string type, string path, string name, string xml);
        /// <summary>
        /// Move and copy take a source path and a destination path; the folder variants still name
        /// the source parameter report.
        /// </summary>
        Task MoveReportAsync(string serverAddress, bool isSharepoint, string report, string destpath);
        Task MoveFolderAsync(string serverAddress, bool isSharepoint, string report, string destpath);
        Task CopyReportAsync(string serverAddress, bool isSharepoint, string report, string destpath);
        Task CopyFolderAsync(string serverAddress, bool isSharepoint, string report, string destpath);
        Task RunScheduleNowAsync(string serverAddress, string guid);
        Task<ReportSchedule> GetScheduleAsync(string serverAddress, string path);
        Task<IWidget> GetWidgetAsync(string serverAddress, Guid typeGuid);
        Task<AnnotatedViewport> GetMessageAsync(string serverAddress, string path, Workbook book);
        Task<byte[]> GetUserImageAsync(string serverAddress, int nUserID);
        Task AddCubeCommentAsync(string serverAddress, string connectionKey, string commentXml, List<Tuple<string, string, int>> parentMembers);
        Task AddScheduleAsync(string serverAddress, ReportSchedule sch);
        Task UpdateCubeCommentAsync(string serverAddress, string commentXml);
        Task AddCubeCommentAttachmentAsync(string serverAddress, string name, int commentID, byte[] data);
        Task DeleteCubeCommentAsync(string serverAddress, int commentID);
        Task<string> GetCubeCommentHistoryAsync(string server, int commentID);
        Task<byte[]> GetCubeCommentAttachmentAsync(string server, int commentID, int attachmentID);
        Task DeleteCubeCommentAttachmentAsync(string server, int commentID, int attachmentID);
        Task<RepositoryServerClient> GetRepositoryClientAsync(string url);
        Task<bool> CheckFileExistsAsync(string serverAddress, bool isSharepoint, string path, string name, string ext);
        Task<string> GetAuthPackageAsync(string serverAddress, string authid);
        Task<string> GetCubeCommentPermissionAsync(string serverAddress);
        Task<string> GetFolderNameAsync(string _baseUrl, string repositoryPath);
        /// <summary>
        /// The two booleans are unnamed, so callers depend on the order the implementation returns
        /// them in.
        /// </summary>
        Task<(bool, bool)> GetExcelSchedulePermissionsAsync(string serverAddress);
        Task<Dictionary<string, string>> GetAvailableCommentTagsAsync(string server);
        Task DeleteScheduleAsync(string serverAddress, string guid);
        /// <summary>
        /// Returns Task&lt;bool&gt; despite lacking the Async suffix, so it is awaited like the
        /// other calls.
        /// </summary>
        Task<bool> CanSubscribeToAlerts(string serverAddress);
        Task PublishFileAsync(string server, string destName, string destPath, byte[] zipfile);
        Task<string> ResolveTalmeVioServerAsync(string server, string path);
        /// <summary>
        /// The only method here that takes no server argument.
        /// </summary>
        Task LogOutAsync();
        /// <summary>
        /// These three comment queries are the only members accepting a CancellationToken; the
        /// default value means they cannot be cancelled.
        /// </summary>
        Task<string> GetCubeCommentsWithDescByKeyAsync(string strServer, List<string> commentKeys, bool mergeComments, bool exactMatch, List<string> defaultMembers, CancellationToken cancellationToken = default);
        Task<string> GetCubeCommentsByKeyAsync(string strServer, List<string> commentKeys, bool mergeComments, bool exactMatch, CancellationToken cancellationToken = default);
        Task<string> GetCubeCommentsAsync(string strServer, string commentKey, string xml, bool includeDescendents, bool mergeComments, CancellationToken cancellationToken = default);
        Task<DistributionListCollection> GetDistributionListsAsync(string website, Guid scheduleGuid);
        Task<IEnumerable<string>> GetRepositoryUserFieldsAsync(string website);
        Task ApproveItemAsync(string website, string path);
        /// <summary>
        /// These five mirror GetScheduleAsync, GetRepositoryClientAsync, PublishFileAsync,
        /// ResolveTalmeVioServerAsync and GetAuthPackageAsync with identical parameters, returning
        /// only once the result is ready.
        /// </summary>
        ReportSchedule GetSchedule(string serverAddress, string path);
        RepositoryServerClient GetRepositoryClient(string url);
        void PublishFile(string server, string destName, string destPath, byte[] zipfile);
        string ResolveTalmeVioServer(string server, string path);
        string GetAuthPackage(string serverAddress, string authid);
    }
}
