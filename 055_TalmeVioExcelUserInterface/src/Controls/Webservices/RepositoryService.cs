/*
 * Wraps the repository web service for the add-in. Each method opens a client for the given server
 * address through Call, awaits one or two requests, then closes the client, so no connection is
 * kept between calls. Replies that come back as XML strings go through FromXml into model objects,
 * and folder replies go through ToFolder into RepositoryFolder trees. Most members are virtual, so
 * a derived service can reroute single calls. The blocking wrappers at the end run the async
 * versions to completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Model.Widgets;
using TalmeVio.WebServiceClient.Repository;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Webservices
{
	/// <summary>
	/// The add-in's repository service: each call opens the repository web service of the server given
	/// (WebServiceClient.GetRepositoryClient) and hands on to it; server replies in XML are read into the model's
	/// objects. SharePoint repositories go through the same calls (isSharepoint is not told apart here).
	/// </summary>
	public class RepositoryService : IRepositoryService
	{
		/// <summary>
		/// The workbook set the service was made for, open to derived services. The requests below
		/// reach the server only through the address each is given.
		/// </summary>
		protected WorkbookSet WorkbookSet { get; }

		public RepositoryService(WorkbookSet workbookSet)
		{
			WorkbookSet = workbookSet;
		}

		/// <summary>
		/// False here: this service takes no zipped uploads, and PublishFileAsync below refuses
		/// them. Derived services can override both.
		/// </summary>
		public virtual bool IsZippedFile => false;

		/// <summary>
		/// Opens a fresh client for the server and disposes it only after the awaited call finishes
		/// or throws. Awaiting inside the using is what keeps the client alive for the whole
		/// request. With ConfigureAwait(false), code after the await need not resume on the
		/// caller's thread.
		/// </summary>
		protected async Task<T> Call<T>(string server, Func<RepositoryServerClient, Task<T>> call)
		{
			using (var client = WebServiceClient.GetRepositoryClient(server))
				return await call(client).ConfigureAwait(false);
		}

		/// <summary>
		/// The same as the generic Call, for requests that return no result.
		/// </summary>
		protected async Task Call(string server, Func<RepositoryServerClient, Task> call)
		{
			using (var client = WebServiceClient.GetRepositoryClient(server))
				await call(client).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads a server reply into a new T by assigning its Xml. A null or empty reply gives
		/// null, which callers either pass on or replace with an empty collection.
		/// </summary>
		protected static T FromXml<T>(string xml) where T : class, Xml.Serialization.ISerialisableObject, new()
		{
			if (string.IsNullOrEmpty(xml))
				return null;
			var result = new T();
			result.Xml = xml;
			return result;
		}

		/// <summary>The model's folder tree of a folder the service returned.</summary>
		protected static RepositoryFolder ToFolder(Folder folder)
		{
			// SubFoldersLoaded is true because the whole subtree in the reply is converted here at
			// once.
			var result = new RepositoryFolder
			{
				Name = folder.m_Name, Path = folder.m_Path, AccessRight = folder.m_AccessRights, IsPersonalFolder = folder.m_IsPersonalFolder,
				BackColour = folder.m_BackColour, ForeColour = folder.m_ForeColour, SubFoldersLoaded = true
			};
			// A null sub-folder or report list counts as empty. Each sub-folder is converted by
			// this same method, depth first.
			foreach (var sub in folder.m_SubFolders ?? new List<Folder>())
				result.SubFolders.Add(ToFolder(sub));
			foreach (var file in folder.m_Reports ?? new List<File>())
				result.Files.Add(new RepositoryFile
				{
					Name = file.m_Name, Description = file.m_Description, PublishedBy = file.m_PublishedBy, DatePublished = file.m_DatePublished,
					Path = file.m_Path, Preview = file.m_preview, AccessRight = file.m_AccessRights, LatestRevision = file.m_LatestRevision, MaxRevision = file.m_MaxRevision
				});
			return result;
		}

		public virtual Task<bool> CanAddTopLevelFolderAsync(string server) => Call(server, c => c.IsAllowedAsync("AddTopLevelFolder"));

		/// <summary>
		/// The item type picks which list the server returns. The folder argument reaches only the
		/// template, message, schedule and default requests, and recursive reaches only the default
		/// one.
		/// </summary>
		public virtual async Task<RepositoryFolder> GetFolderContentsAsync(RepositoryItemTypes type, string server, bool isSharepoint, string folder, bool recursive)
		{
			var result = await Call(server, c =>
			{
				switch (type)
				{
					case RepositoryItemTypes.Connection: return c.GetPublishedConnectionsAsync();
					case RepositoryItemTypes.Grid: return c.GetPublishedGridsAsync();
					case RepositoryItemTypes.TableQueries: return c.GetPublishedSqlQueriesAsync();
					case RepositoryItemTypes.Template: return c.GetPublishedTemplateWorkbooksAsync(folder);
					case RepositoryItemTypes.Messages: return c.GetPublishedMessagesAsync(folder);
					case RepositoryItemTypes.Powerpoint: return c.GetPublishedPowerpointTemplatesAsync();
					case RepositoryItemTypes.Schedule: return c.GetScheduleFoldersAsync(folder);
					// Any other type asks for the *.xml files under folder, with the recursive
					// flag passed on.
					default: return c.GetRepositoryAsync(new List<string> { "*.xml" }, null, folder, recursive);
				}
			}).ConfigureAwait(false);
			return ToFolder(result);
		}

		/// <summary>
		/// Goes through the virtual GetPublishFileAsync, so overriding that also changes where
		/// connections are read from. Returns null when the file's XML is empty.
		/// </summary>
		public virtual async Task<PublishedConnection> GetPublishedConnectionAsync(string _server, bool _isSharepoint, string path)
			=> FromXml<PublishedConnection>(await GetPublishFileAsync(_server, _isSharepoint, path).ConfigureAwait(false));

		public virtual Task<string> GetPublishFileAsync(string server, bool isSharepoint, string path) => Call(server, c => c.GetFileXmlAsync(path));

		/// <summary>
		/// isFolder picks the directory or the file rename; the server's string reply is passed
		/// back unchanged.
		/// </summary>
		public virtual Task<string> RenameItemAsync(string server, bool isSharepoint, string path, string newname, bool isFolder)
			=> Call(server, c => isFolder ? c.RenameDirectoryAsync(path, newname) : c.RenameFileAsync(0, path, newname));

		/// <summary>Tenants are a hosted repository's notion; a repository server has none.</summary>
		public virtual Task<IEnumerable<string>> GetTenantsAsync(string serverAddress, bool matchEnvironment) => Task.FromResult(Enumerable.Empty<string>());

		public virtual Task<string> AddSubDirectoryAsync(string server, bool isSharepoint, string path, string newfolder) => Call(server, c => c.AddSubDirectoryAsync(path, newfolder));

		public virtual Task<string> GetServerMessageAsync(string server, bool isSharepoint) => Call(server, c => c.GetServerMessageAsync());

		/// <summary>
		/// A reply that does not parse as a version gives null; for example "3.2.1" gives Version
		/// 3.2.1.
		/// </summary>
		public virtual async Task<Version> GetVersionAsync(string server, bool isSharepoint)
			=> Version.TryParse(await Call(server, c => c.GetVersionAsync()).ConfigureAwait(false), out var v) ? v : null;

		public virtual Task<string> GetAppDirAsync(string server, bool isSharepoint) => Call(server, c => c.GetAppDirAsync());

		public virtual Task UpdateAlertSubscriptionsAsync(string serverAddress, bool isSharepoint, AlertSubscriptionCollection alerts)
			=> Call(serverAddress, c => c.UpdateAlertSubscriptionsAsync(alerts.Xml));

		public virtual Task DeleteItemAsync(string serverAddress, bool isSharepoint, string path, bool isFolder)
			=> Call(serverAddress, c => isFolder ? c.DeleteDirectoryAsync(path) : c.DeleteFileAsync(0, path));

		/// <summary>
		/// No XML from the server gives an empty collection, never null.
		/// </summary>
		public virtual async Task<AlertSubscriptionCollection> GetAlertSubscriptionsAsync(string serverAddress, bool isSharepoint)
			=> FromXml<AlertSubscriptionCollection>(await Call(serverAddress, c => c.GetAlertSubscriptionsAsync()).ConfigureAwait(false)) ?? new AlertSubscriptionCollection();

		/// <summary>
		/// The XML goes as UTF-8 bytes. The client takes path, type, name in that order, not this
		/// method's type, path, name.
		/// </summary>
		public virtual Task PublishMessageAsync(string serverAddress, string type, string path, string name, string xml)
			=> Call(serverAddress, c => c.PublishMessageAsync(path, type, name, Encoding.UTF8.GetBytes(xml)));

		/// <summary>
		/// In the move and copy calls the report parameter is the source path, and for the folder
		/// calls it is a folder's path.
		/// </summary>
		public virtual Task MoveReportAsync(string serverAddress, bool isSharepoint, string report, string destpath) => Call(serverAddress, c => c.MoveReportAsync(report, destpath));

		public virtual Task MoveFolderAsync(string serverAddress, bool isSharepoint, string report, string destpath) => Call(serverAddress, c => c.MoveFolderAsync(report, destpath));

		public virtual Task CopyReportAsync(string serverAddress, bool isSharepoint, string report, string destpath) => Call(serverAddress, c => c.CopyReportAsync(report, destpath));

		public virtual Task CopyFolderAsync(string serverAddress, bool isSharepoint, string report, string destpath) => Call(serverAddress, c => c.CopyFolderAsync(report, destpath));

		/// <summary>Runs a schedule now: the schedule is saved back with its next run set to now.</summary>
		public virtual async Task RunScheduleNowAsync(string serverAddress, string guid)
		{
			// Guid.Parse throws FormatException for a guid string that is not a GUID, before any
			// request is made.
			var schedule = FromXml<ReportSchedule>(await Call(serverAddress, c => c.GetScheduleAsync(Guid.Parse(guid))).ConfigureAwait(false));
			// When the server has no schedule XML, nothing is written back. Otherwise the
			// schedule's XML goes back through the update call AddScheduleAsync also uses, with a
			// second client and request.
			if (schedule != null)
				await Call(serverAddress, c => c.UpdateReportScheduleAsync(schedule.Xml)).ConfigureAwait(false);
		}

		public virtual async Task<ReportSchedule> GetScheduleAsync(string serverAddress, string path)
			=> FromXml<ReportSchedule>(await Call(serverAddress, c => c.GetReportSchedulesAsync(path)).ConfigureAwait(false));

		/// <summary>
		/// The widget's XML is read into a DummyWidget and returned as IWidget; null when the reply
		/// is empty.
		/// </summary>
		public virtual async Task<IWidget> GetWidgetAsync(string serverAddress, Guid typeGuid)
			=> FromXml<DummyWidget>(await Call(serverAddress, c => c.GetWidgetAsync(typeGuid)).ConfigureAwait(false));

		public virtual async Task<AnnotatedViewport> GetMessageAsync(string serverAddress, string path, Workbook book)
		{
			// The message comes back as bytes, not a string; null bytes give a null viewport.
			var bytes = await Call(serverAddress, c => c.GetPublishedMessageAsync(path)).ConfigureAwait(false);
			if (bytes == null)
				return null;
			var viewport = new AnnotatedViewport();
			// The UnknownElementReader, made with the workbook's ReadCustomXml, is in scope only
			// while the UTF-8 text is assigned to Xml, and it is disposed right after.
			using (new Xml.Serialization.UnknownElementReader(book.ReadCustomXml))
				viewport.Xml = Encoding.UTF8.GetString(bytes);
			return viewport;
		}

		public virtual Task<byte[]> GetUserImageAsync(string serverAddress, int nUserID) => Call(serverAddress, c => c.GetUserImageAsync(nUserID));

		public virtual Task AddCubeCommentAsync(string serverAddress, string connectionKey, string commentXml, List<Tuple<string, string, int>> parentMembers)
			=> Call(serverAddress, c => c.AddCubeCommentAsync(connectionKey, commentXml, parentMembers));

		/// <summary>
		/// Adding a schedule uses the server's update call with the schedule's XML.
		/// </summary>
		public virtual Task AddScheduleAsync(string serverAddress, ReportSchedule sch) => Call(serverAddress, c => c.UpdateReportScheduleAsync(sch.Xml));

		/// <summary>
		/// The cube comment calls pass ids, keys and XML strings through to the server and return
		/// its replies unchanged.
		/// </summary>
		public virtual Task UpdateCubeCommentAsync(string serverAddress, string commentXml) => Call(serverAddress, c => c.UpdateCubeCommentAsync(commentXml));

		public virtual Task AddCubeCommentAttachmentAsync(string serverAddress, string name, int commentID, byte[] data)
			=> Call(serverAddress, c => c.AddCubeCommentAttachmentAsync(name, commentID, data));

		public virtual Task DeleteCubeCommentAsync(string serverAddress, int commentID) => Call(serverAddress, c => c.DeleteCubeCommentAsync(commentID));

		public virtual Task<string> GetCubeCommentHistoryAsync(string server, int commentID) => Call(server, c => c.GetCubeCommentHistoryAsync(commentID));

		public virtual Task<byte[]> GetCubeCommentAttachmentAsync(string server, int commentID, int attachmentID) => Call(server, c => c.GetCubeCommentAttachmentAsync(commentID, attachmentID));

		public virtual Task DeleteCubeCommentAttachmentAsync(string server, int commentID, int attachmentID) => Call(server, c => c.DeleteCubeCommentAttachmentAsync(commentID, attachmentID));

		/// <summary>
		/// Unlike Call, nothing here disposes the client, so the caller owns it and must dispose
		/// it.
		/// </summary>
		public virtual Task<RepositoryServerClient> GetRepositoryClientAsync(string url) => Task.FromResult(GetRepositoryClient(url));

		/// <summary>
		/// The path, name and extension go to the server as separate arguments.
		/// </summary>
		public virtual Task<bool> CheckFileExistsAsync(string serverAddress, bool isSharepoint, string path, string name, string ext) => Call(serverAddress, c => c.FileExistsAsync(path, name, ext));

		public virtual Task<string> GetAuthPackageAsync(string serverAddress, string authid) => Call(serverAddress, c => c.GetAuthPackageAsync(authid));

		public virtual Task<string> GetCubeCommentPermissionAsync(string serverAddress) => Call(serverAddress, c => c.GetCubeCommentPermissionAsync());

		/// <summary>The caption of a repository folder: the last part of its path.</summary>
		public virtual Task<string> GetFolderNameAsync(string _baseUrl, string repositoryPath)
			=> Task.FromResult(repositoryPath?.TrimEnd('/', '\\').Split('/', '\\').Last());

		/// <summary>
		/// Two requests in turn, each with its own client. The first fills the tuple's first item
		/// from CanScheduleFromExcelAsync, and the second fills its second item from
		/// CanAdminScheduleFromExcelAsync.
		/// </summary>
		public virtual async Task<(bool, bool)> GetExcelSchedulePermissionsAsync(string serverAddress)
			=> (await Call(serverAddress, c => c.CanScheduleFromExcelAsync()).ConfigureAwait(false), await Call(serverAddress, c => c.CanAdminScheduleFromExcelAsync()).ConfigureAwait(false));

		public virtual Task<Dictionary<string, string>> GetAvailableCommentTagsAsync(string server) => Call(server, c => c.GetAvailableCommentTagsAsync());

		/// <summary>
		/// The guid goes to the server as the string given, unparsed, unlike in
		/// RunScheduleNowAsync.
		/// </summary>
		public virtual Task DeleteScheduleAsync(string serverAddress, string guid) => Call(serverAddress, c => c.DeleteScheduleAsync(guid));

		public virtual Task<bool> CanSubscribeToAlerts(string serverAddress) => Call(serverAddress, c => c.CanSubscribeToAlertsAsync());

		/// <summary>The repository server takes workbooks through the publisher, not as zipped files.</summary>
		public virtual Task PublishFileAsync(string server, string destName, string destPath, byte[] zipfile)
			=> throw new NotSupportedException("The repository server does not take zipped files.");

		/// <summary>A repository server serves its reports itself.</summary>
		public virtual Task<string> ResolveTalmeVioServerAsync(string server, string path) => Task.FromResult(server);

		/// <summary>The repository server keeps no sign-in of the add-in, so there is nothing to drop.</summary>
		public virtual Task LogOutAsync() => Task.CompletedTask;

		/// <summary>
		/// The comment queries return the server's reply as a raw string for the caller to read.
		/// </summary>
		public virtual Task<string> GetCubeCommentsWithDescByKeyAsync(string strServer, List<string> commentKeys, bool mergeComments, bool exactMatch, List<string> defaultMembers, CancellationToken cancellationToken = default)
			=> Call(strServer, c => c.GetCubeCommentsWithDescByKeyAsync(commentKeys, mergeComments, exactMatch, defaultMembers));

		public virtual Task<string> GetCubeCommentsByKeyAsync(string strServer, List<string> commentKeys, bool mergeComments, bool exactMatch, CancellationToken cancellationToken = default)
			=> Call(strServer, c => c.GetCubeCommentsByKeyAsync(commentKeys, mergeComments, exactMatch));

		public virtual Task<string> GetCubeCommentsAsync(string strServer, string commentKey, string xml, bool includeDescendents, bool mergeComments, CancellationToken cancellationToken = default)
			=> Call(strServer, c => c.GetCubeCommentsAsync(commentKey, xml, includeDescendents, mergeComments));

		/// <summary>
		/// No XML gives an empty collection, never null.
		/// </summary>
		public virtual async Task<DistributionListCollection> GetDistributionListsAsync(string website, Guid scheduleGuid)
			=> FromXml<DistributionListCollection>(await Call(website, c => c.GetDistributionListsByScheduleAsync(scheduleGuid)).ConfigureAwait(false)) ?? new DistributionListCollection();

		public virtual async Task<IEnumerable<string>> GetRepositoryUserFieldsAsync(string website) => await Call(website, c => c.GetRepositoryUserFieldsAsync()).ConfigureAwait(false);

		public virtual Task ApproveItemAsync(string website, string path) => Call(website, c => c.ApproveItemAsync(path));

		/// <summary>
		/// Blocks the calling thread until the async version finishes. GetResult rethrows the
		/// task's own exception, not an AggregateException.
		/// </summary>
		public ReportSchedule GetSchedule(string serverAddress, string path) => GetScheduleAsync(serverAddress, path).GetAwaiter().GetResult();

		/// <summary>
		/// Call uses WebServiceClient.GetRepositoryClient directly, so overriding this changes
		/// GetRepositoryClientAsync but not the other requests.
		/// </summary>
		public virtual RepositoryServerClient GetRepositoryClient(string url) => WebServiceClient.GetRepositoryClient(url);

		/// <summary>
		/// The base PublishFileAsync throws before returning a task, so this throws
		/// NotSupportedException at once.
		/// </summary>
		public void PublishFile(string server, string destName, string destPath, byte[] zipfile) => PublishFileAsync(server, destName, destPath, zipfile).GetAwaiter().GetResult();

		/// <summary>
		/// Blocks like GetSchedule; the base version gives the server back unchanged.
		/// </summary>
		public string ResolveTalmeVioServer(string server, string path) => ResolveTalmeVioServerAsync(server, path).GetAwaiter().GetResult();

		/// <summary>
		/// Blocks like GetSchedule until the auth package string arrives.
		/// </summary>
		public string GetAuthPackage(string serverAddress, string authid) => GetAuthPackageAsync(serverAddress, authid).GetAwaiter().GetResult();
	}
}
