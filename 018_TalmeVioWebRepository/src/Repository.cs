/*
 * Gives web code one object for reading and writing the report repository, whatever store backs
 * it. The constructor reads the caller's identity, the session and the application settings. It
 * builds one backing RepositoryController (hybrid, Dorrilia, SQL or NTFS), then may wrap it in a
 * SharePoint controller and a Lordanor controller; most public methods forward to that outermost
 * controller. The class itself maps virtual paths to disk with folder-permission and
 * root-containment checks, builds Folder trees from Reporting Services catalogs or repository XML,
 * merges trees, and gates cube comments on a setting. The SQL identity is cached in session under
 * "SQLIdentity" for later instances.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using TalmeVio.Controller;
using TalmeVio.Core.Interop;
using TalmeVio.Data;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using Connection = TalmeVio.Data.Connection;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Security;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Repository;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Repository.ReportingServices;
using TalmeVio.Web.Security;

namespace TalmeVio.Web.Repository
{
    /// <summary>
    /// Not sealed: the protected members (the mapped-root field, UnmapPath with an explicit root,
    /// GetFiles, GetItemName, AddConnections, GetConnectionID and OpenReader with an absolute flag)
    /// are what derived types can build on, while callers use the public members directly.
    /// </summary>
    public class Repository
    {
        /// <summary>
        /// Static and created once when the type loads, so its text differs on every application
        /// start. EmbeddedSchedulingRequestPath exposes it, and the constructor treats any request
        /// whose file path ends with it as coming from the embedded scheduler.
        /// </summary>
        private static readonly Guid _schedulingPathGuid = Guid.NewGuid();

        /// <summary>
        /// Set to "Repository" by the constructor. It is both the virtual folder mapped to disk and
        /// the segment UnmapPath searches for, so changing it changes how paths are mapped and how
        /// they are turned back into relative ones.
        /// </summary>
        internal string RepositoryFolder;
        private readonly HttpContext _context;

        /// <summary>
        /// The outermost controller that public methods forward to. It is readonly yet reassigned
        /// in the Workbook constructor after the chained constructor has set it; the language
        /// allows this because the assignment still happens inside a constructor.
        /// </summary>
        private readonly RepositoryController _repositoryController;
        /// <summary>
        /// Physical disk path of the repository folder. It is null when the context is null or has
        /// no Server, and the constructor clears it in the Dorrilia embedding branch; the directory
        /// properties then concatenate onto null and produce strings that start with a backslash.
        /// </summary>
        protected String m_RepositoryRootMapped;

        /// <summary>
        /// These type tests look only at the outermost controller. When the constructor wraps the
        /// store in a SharePoint or Lordanor controller, the answer reflects that wrapper's type,
        /// not the store underneath, unless the wrapper type derives from the tested one.
        /// </summary>
        public bool IsSqlRepository => _repositoryController is SQLRepositoryController;

        public bool IsDorriliaRepository => _repositoryController is DorriliaRepositoryController;

        public bool IsFileRepository => _repositoryController is NTFSRepositoryController;

        /// <summary>
        /// Builds the normal repository first. Then, for a book with IsLordanorHosted set, it wraps
        /// the result in a LordanorRepositoryController. When the application-wide Lordanor flag is
        /// also set, the chained constructor has already wrapped the store, so the book's
        /// controller ends up wrapping that earlier wrapper.
        /// </summary>
        public Repository(Workbook book, HttpContext context = null)
            : this(context ?? HttpContext.Current)
        {
            if (book.IsLordanorHosted)
            {
                // Unlike the wrapper built in the main constructor, this one also receives the
                // book itself and uses the book's culture instead of the thread's current culture.
                var lordanorRepoCtrl = new LordanorRepositoryController(
                    book,
                    _repositoryController,
                    AppSettings.Lordanor.ApiBaseUrl,
                    book.CurrentCulture);

                // Sets the access token only when Dorrilia embedding is on; with embedding off the
                // wrapper is used as constructed.
                ConfigureLordanorRepository(lordanorRepoCtrl);

                _repositoryController = lordanorRepoCtrl;
            }
        }

        /// <summary>
        /// The three send-to schedule methods pass straight through to the active controller; any
        /// validation, persistence and errors come from whichever store the constructor chose.
        /// </summary>
        public void DeleteSendToSchedule(Guid guid)
        {
            _repositoryController.DeleteSendToSchedule(guid);
        }

        public void AddSendToSchedule(SendToSchedule sendto)
        {
            _repositoryController.AddSendToSchedule(sendto);
        }

        public void UpdateSendToSchedule(SendToSchedule sendto)
        {
            _repositoryController.UpdateSendToSchedule(sendto);
        }

        /// <summary>
        /// Uses HttpContext.Current, which is null outside an ASP.NET request thread; with no
        /// context, no session values are read and the mapped root stays null.
        /// </summary>
        public Repository()
            : this(HttpContext.Current)
        {
        }

        /// <summary>
        /// For scheduled work: passing true makes the main constructor replace the identity's user
        /// and roles with the scheduler values, and it forces auditing on for SQL-backed stores.
        /// </summary>
        public Repository(bool fromEmbeddedScheduler)
            : this(HttpContext.Current, fromEmbeddedScheduler)
        {
        }

        /// <summary>
        /// Because it is the text of the static Guid, it changes with every application start; a
        /// request path only matches if it was built from this value in the same run.
        /// </summary>
        public static string EmbeddedSchedulingRequestPath => _schedulingPathGuid.ToString();

        /// <summary>
        /// The steps run in a fixed order. The identity is built, adjusted for scheduled runs,
        /// possibly replaced by a session-cached SQL identity, and handed to the chosen store
        /// controller. Only then are the optional SharePoint and Lordanor wrappers layered on, each
        /// taking the previous controller as its inner store.
        /// </summary>
        public Repository(HttpContext context, bool fromScheduler = false)
        {
            _context = context;
            // The current identity feeds both the repository identity and the folder-permission
            // lookup below; when it is null, no permissions are loaded.
            var identity = Web.Security.Identity.GetCurrentIdentity();
            String impersonatedUserIdentity = null;
            // An impersonated user name kept in session is passed with the real identity into
            // RepositoryIdentity; without a session or that key it stays null.
            if (_context?.Session?["ImpersonateUserIdentity"] != null)
            {
                impersonatedUserIdentity = _context.Session["ImpersonateUserIdentity"].ToString();
            }
            RepositoryIdentity reposId = new RepositoryIdentity(identity, impersonatedUserIdentity);

            // Because && binds tighter than ||, a request counts as scheduled when the caller said
            // so, or when scheduling is enabled and the request's file path ends with the per-run
            // Guid text. For example, with scheduling enabled, a path ending in that Guid sets
            // fromScheduler even when the caller passed false, which later forces auditing on.
            if (fromScheduler || AppSettings.EnableScheduling && _context.Request.FilePath.EndsWith(EmbeddedSchedulingRequestPath))
            {
                fromScheduler = true;
                // Scheduled runs replace the user ID and the role list with -1 entries, so they no
                // longer carry the signed-in user's ID or roles.
                reposId.UserID = -1;
                reposId.Roles = new List<int> {-1};
            }

            RepositoryFolder = "Repository";
            // The null-conditional chain leaves the root null instead of throwing when there is no
            // context or no Server.
            m_RepositoryRootMapped = context?.Server?.MapPath(Path.CombinePath(RepositoryFolder));

            TalmeVio.Model.Security.Permissions perm = null;
            // Folder permissions are read only when a security configuration is set and there is
            // an identity; otherwise perm stays null and is passed on as null to the hybrid and
            // NTFS controllers.
            if (AppSettings.SecurityConfiguration != null && identity != null)
                perm = AppSettings.SecurityConfiguration.GetUserPermissions(identity.Name);

            // When the legacy setting is off, the hybrid and NTFS controllers receive null instead
            // of the current user's ID.
            String legacyUserID = AppSettings.UseLegacyUserForFolders ? UserData.Current.UserID : null;

            RepositoryController fileRepocontroller;
            // A non-empty SQL connection string selects one of the database-backed controllers
            // (hybrid, Dorrilia or SQL); otherwise the NTFS controller is used.
            if (!String.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
            {
                // An identity cached in session by an earlier instance takes precedence over the
                // one built above. If the stored value isn't a RepositoryIdentity, the as-cast
                // yields null and a fresh identity is built from the same inputs.
                if (_context?.Session?["SQLIdentity"] != null)
                {
                    reposId = _context.Session["SQLIdentity"] as RepositoryIdentity;
                    if (reposId == null)
                    {
                        reposId = new RepositoryIdentity(identity, impersonatedUserIdentity);
                    }
                }
                IdentityProviderUser identityProviderUser = context?.Session?["IdentityProviderUser"] as IdentityProviderUser;

                // Comparing with != false turns the nullable result into a bool. It is true for
                // scheduled runs, for any path containing ".svc" in any letter case, and when
                // there is no context, request or path, since null != false is true. For example,
                // "/Services/Repo.svc/List" gives true and "/Default.aspx" gives false.
                bool canAuditRepository = fromScheduler || _context?.Request?.Path?.ToLower()?.Contains(".svc") != false;
                
                // Mixed mode hands the hybrid controller both the file-store inputs (mapped root,
                // folder name, permissions, legacy user) and the SQL inputs (connection string,
                // audit flag, app-pool setting, licensing values).
                if (AppSettings.UseMixedModeSql)
                {
                    fileRepocontroller =
                        new HybridRepositoryController(reposId, RepositoryRootMapped,
                                                   RepositoryFolder, perm,
                                                   Web.Security.Permissions.IsAllowed("myreports"),
                                                   legacyUserID, AppSettings.SQLRepositoryConnectionString,
                                                   canAuditRepository,
                                                   AppSettings.UseAppPoolUserForSQlRepository,
                                                   AppSettings.IsNamedUser, AppSettings.MaxUserCount, identityProviderUser);
                }
                else
                {
                    // Dorrilia embedding is used only when the application isn't Lordanor-hosted;
                    // a hosted application with embedding on falls through to the plain SQL
                    // controller, which the Lordanor wrapper then covers.
                    if (AppSettings.EnableDorriliaEmbedding && !AppSettings.Lordanor.IsLordanorHosted)
                    {
                        
                        // Clearing the root affects every member that builds on
                        // m_RepositoryRootMapped, including the directory properties,
                        // GetRepositoryLayout's default directory and MapPath, for this instance.
                        m_RepositoryRootMapped = null; // hack!
                        // These are static settings on the controller types, so assigning them
                        // affects every controller in the process, not only this instance; they
                        // are assigned again from the current application settings on each
                        // construction.
                        ConnectionController.SQLRepositoryUseManagedIdentity = AppSettings.SQLRepositoryUseManagedIdentity;
                        SQLRepositoryController.LimitManageToUserRoles = AppSettings.LimitManageToUserRoles;
                        fileRepocontroller = new DorriliaRepositoryController(reposId, identityProviderUser, null, null, null);
                    }
                    else
                    {
                        ConnectionController.SQLRepositoryUseManagedIdentity = AppSettings.SQLRepositoryUseManagedIdentity;
                        SQLRepositoryController.LimitManageToUserRoles = AppSettings.LimitManageToUserRoles;
                        // The SQL controller also receives the mapped root and the paths setting;
                        // UseRoleBasedSql selects RoleBased mode, otherwise Standard is used.
                        fileRepocontroller =
                            new SQLRepositoryController(AppSettings.SQLRepositoryConnectionString, reposId,
                                                                    canAuditRepository,
                                                                    AppSettings.UseAppPoolUserForSQlRepository,
                                                                    RepositoryRootMapped,
                                                                    AppSettings.UsePathsForSQLRepository,
                                                                    AppSettings.UseRoleBasedSql ? SQLRepositoryController.SqlMode.RoleBased : SQLRepositoryController.SqlMode.Standard, 
                                                                    AppSettings.IsNamedUser,
                                                                    AppSettings.MaxUserCount,
                                                                    identityProviderUser);
                    }
                }

                // Only an identity with a user ID is cached, and only when there is a context, so
                // later instances in the same session pick it up in the branch above. The session
                // itself must be available here, since it is indexed without a null check.
                if (reposId.HasUserID && _context != null)
                {
                    _context.Session["SQLIdentity"] = reposId;
                }

            }
            else
            {
                // Without a SQL connection string, the NTFS controller receives the mapped root,
                // the virtual folder name, the identity, folder permissions, whether myreports is
                // allowed, and the legacy user ID.
                fileRepocontroller =
                    new NTFSRepositoryController(RepositoryRootMapped, RepositoryFolder, reposId, perm,
                                                     Web.Security.Permissions.IsAllowed("myreports"), legacyUserID);
            }

            //See if we are using Sharepoint as a backing store
            if (!String.IsNullOrEmpty(AppSettings.SharePointServerUrl) && AppSettings.SharePointUseRepository)
            {
                // The SharePoint controller wraps the store chosen above and also receives the
                // mapped root, so the earlier choice stays underneath instead of being discarded.
                _repositoryController = new SharepointRepositoryController(
                    reposId, AppSettings.SharePointServerUrl, AppSettings.UseAppPoolUserForSharepointDownload,
                    fileRepocontroller, RepositoryRootMapped);
            }
            else
            {
                _repositoryController = fileRepocontroller;
            }

            // Lordanor hosting adds one more wrapper around whatever is current at this point,
            // using the thread's current culture.
            if (AppSettings.Lordanor.IsLordanorHosted)
            {
                var lordanorRepoCtrl = new LordanorRepositoryController(
                    _repositoryController,
                    AppSettings.Lordanor.ApiBaseUrl,
                    CultureInfo.CurrentCulture);

                ConfigureLordanorRepository(lordanorRepoCtrl);

                _repositoryController = lordanorRepoCtrl;
            }
        }

        /// <summary>
        /// Acts only when Dorrilia embedding is on. A session-derived token is preferred and the
        /// "att" request cookie is the fallback.
        /// </summary>
        private void ConfigureLordanorRepository(LordanorRepositoryController lordanorRepoCtrl)
        {
            if (AppSettings.EnableDorriliaEmbedding) // this looks like an Dorrilia workspace, so use the delegated token
            {
                // Falls back to HttpContext.Current when this instance was built without a
                // context.
                var ctx = _context ?? HttpContext.Current;

                string accessToken = null;

                if (ctx?.Session != null)
                {
                    var authCtrl = new LordanorAuthenticationController(new HttpSessionStateWrapper(ctx.Session));
                    // The authentication controller reads the session through an
                    // HttpSessionStateWrapper, so this runs only when a session exists.
                    accessToken = authCtrl.GetLordanorTokenFromDorriliaToken();
                }

                // ?? picks the cookie only when the session gave no token; when both are missing,
                // AccessToken is set to null, replacing any earlier value.
                lordanorRepoCtrl.AccessToken = accessToken ?? ctx?.Request?.Cookies["att"]?.Value;
            }
        }

        /// <summary>
        /// Send-to history comes straight from the controller; the accepted range and status values
        /// are defined there, not here.
        /// </summary>
        public DataTable GetSendToHistoryDetails(int runid)
        {
            return _repositoryController.GetSendToHistoryDetails(runid);
        }

        public DataTable GetSendToHistoryRecent(String range, Guid? sendtoid, String status)
        {
            return _repositoryController.GetSendToHistoryRecent(range, sendtoid, status);
        }
        
        /// <summary>
        /// Read from the controller on each access, so it follows whichever wrapper is outermost.
        /// </summary>
        public String UserReportsFolderPath => _repositoryController.UserReportsFolderPath;


        /// <summary>
        /// The mapped root plus "\__talmevio__" unmaps to "__talmevio__", which is relative to the
        /// Repository folder.
        /// </summary>
        public String TalmeVioDirectory => UnmapPath(m_RepositoryRootMapped + "\\__talmevio__", RepositoryFolder, true);

        /// <summary>
        /// Same pattern as TalmeVioDirectory: a root ending in \Repository yields "__preview__".
        /// With a null root the string is "\__preview__", which has no "\Repository\" segment, so
        /// UnmapPath returns an empty string.
        /// </summary>
        public String PreviewDirectory => UnmapPath(m_RepositoryRootMapped + "\\__preview__", RepositoryFolder, true);

        /// <summary>
        /// Returns a physical path, not an unmapped one; with a null root it becomes "\__images__".
        /// </summary>
        public String ImageDirectoryMapped => m_RepositoryRootMapped + "\\__images__";

        /// <summary>
        /// Also physical, nested inside the same __talmevio__ folder that TalmeVioDirectory unmaps.
        /// </summary>
        public String SchedulingDirectoryMapped => m_RepositoryRootMapped + "\\__talmevio__\\__scheduling__";

        internal string RepositoryRootMapped => m_RepositoryRootMapped;

        /// <summary>
        /// Checks the custom folder permissions of the current user, if a security configuration is set
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public bool CheckCustomPermissionsAllowed(string Path)
        {
            // Without a security configuration, every path is allowed. Otherwise the path, resolved
            // under the root, must equal one of the user's folders or lie beneath one, using
            // current-culture case-insensitive matching. For example, "Sales" allows "Sales/Q1" but
            // not "SalesArchive" or "Sales/../Secret", because the prefix test appends a separator.
            if (AppSettings.SecurityConfiguration == null)
                return true;
            // Slashes become backslashes and the trailing separator is trimmed, so "Sales/" and
            // "Sales" compare equal. The user's permissions are fetched again on every call
            // instead of reusing the constructor's lookup.
            string full = System.IO.Path.GetFullPath(m_RepositoryRootMapped + "\\" + Path.Replace('/', '\\')).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            // Any is false for an empty folder list, so with a security configuration and no
            // folders the user is refused every path, including the root itself.
            return AppSettings.SecurityConfiguration.GetUserPermissions(Web.Security.Identity.GetCurrentIdentity().Name)
	            .Folders.Any(f => { string ff = System.IO.Path.GetFullPath(m_RepositoryRootMapped + "\\" + f.Replace('/', '\\')).TrimEnd(System.IO.Path.DirectorySeparatorChar);
	                return full.Equals(ff, StringComparison.CurrentCultureIgnoreCase) || full.StartsWith(ff + System.IO.Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase); });
        }

        /// <summary>
        /// Every disk access through a virtual path here goes through this method, including
        /// OpenReader and AddThumbnailImage. The folder check uses current-culture comparison and
        /// throws UnauthorizedAccessException; the root check uses ordinal comparison and throws
        /// ArgumentException.
        /// </summary>
        public String MapPath(String Path)
        {
            if (!CheckCustomPermissionsAllowed(Path))
            {
                throw new UnauthorizedAccessException("Access to " + Path + " is denied.");
            }
            // GetFullPath resolves ".." segments before the prefix test, so a request such as
            // "Reports/../../web.config" resolves outside the root and is rejected, as is a sibling
            // such as "../Repository2". The permission check runs first, so both checks must pass.
            String FullPath = System.IO.Path.GetFullPath(m_RepositoryRootMapped + "\\" + Path.Replace('/', '\\'));
            String RootFull = System.IO.Path.GetFullPath(m_RepositoryRootMapped).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            // Example with root C:\Site\Repository: "Reports/a.xml" resolves to
            // C:\Site\Repository\Reports\a.xml and passes. An empty path resolves to the root with
            // a trailing separator, which fails Equals but passes the StartsWith test.
            if (!FullPath.Equals(RootFull, StringComparison.OrdinalIgnoreCase) && !FullPath.StartsWith(RootFull + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid path.");
            return FullPath;
        }

        /// <summary>
        /// Unmaps a path assuming it is within the Repository folder
        /// </summary>
        /// <param name="Path">The full path on the server</param>
        /// <returns>The virtual path, which can be forward or backwards slashed, but will always be relative to the Repository folder i.e. starting Reports or performance/</returns>
        public String UnmapPath(String Path)
        {
            // Always uses forward slashes and this instance's RepositoryFolder as the segment to
            // find.
            return UnmapPath(Path, RepositoryFolder, true);
        }

        /// <summary>
        /// Unmaps a path assuming it is within the specified folder
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="RootFolder"></param>
        /// <param name="ForwardSlash"></param>
        /// <returns>The virtual path, starting at the folder indicated by RootFolder and using forward or backwards slashes depending on ForwardSlash parameter</returns>
        protected String UnmapPath(String Path, String RootFolder, bool ForwardSlash)
        {
            // Index stays -1 and RelativeFolder stays empty unless a match is found, so a path
            // without the root segment unmaps to an empty string.
            int Index = -1;
            String RelativeFolder = "";

            // An exact case-insensitive match with the root name itself yields "\", which becomes
            // "/" when ForwardSlash is set.
            if (String.Compare(Path, RootFolder, true) == 0)
            {
                RelativeFolder = "\\";
            }
            else
            {
                // The first character picks the separator style: a leading "/" searches for
                // "/Repository/", anything else for "\Repository\". This search is case-sensitive,
                // unlike the equality test above, and finds the first occurrence; an empty Path
                // makes Substring throw.
                if (Path.Substring(0, 1) == "/")
                {
                    Index = Path.IndexOf("/" + RootFolder + "/");
                }
                else
                {
                    Index = Path.IndexOf("\\" + RootFolder + "\\");
                }
            }

            // Skips the root name and its two separators. Example: in
            // "C:\Site\Repository\Reports\a.xml", "\Repository\" is found at index 7, so 7 + 10 +
            // 2 = 19 leaves "Reports\a.xml", which becomes "Reports/a.xml".
            if (Index > -1)
                RelativeFolder = Path.Substring(Index + RootFolder.Length + 2);

            if (ForwardSlash)
                RelativeFolder = RelativeFolder.Replace("\\", "/");

            return RelativeFolder;
        }

        /// <summary>
        /// Forwards the patterns unchanged; the matching rules belong to the controller.
        /// </summary>
        protected String[] GetFiles(String Path, params string[] SearchPatterns)
        {
            return _repositoryController.GetFiles(Path, SearchPatterns);
        }

        /// <summary>
        /// Each layout method wraps the controller's result in a new Folder with false as the
        /// second argument, the same value GetRepositoryLayout passes when prepUrlFiles isn't
        /// requested.
        /// </summary>
        public Folder GetPublishedGridsLayout()
        {
            return new Folder(_repositoryController.GetPublishedGridsLayout(), false);
        }

        public Folder GetPublishedGridsLayout(String path)
        {
            return new Folder(_repositoryController.GetPublishedGridsLayout(path), false);
        }

        public Folder GetPublishedPowerpointTemplatesLayout()
        {
            return new Folder(_repositoryController.GetPublishedPowerpointTemplatesLayout(), false);
        }

        public Folder GetPublishedMessages(String path)
        {
            return new Folder(_repositoryController.GetPublishedMessages(path), false);
        }

        public String PublishMessage(String path, String targetType, String Name, byte[] XmlFile)
        {
            return _repositoryController.PublishMessage(path, targetType, Name, XmlFile);
        }

        public Folder GetPublishedConnectionsLayout()
        {
            return new Folder(_repositoryController.GetPublishedConnectionsLayout(), false);
        }

        public Folder GetAvailableScheduleSubscriptions()
        {
            return new Folder(_repositoryController.GetAvailableScheduleSubscriptions(), false);
        }

        public Folder GetAvailableCanRunSchedules()
        {
            return new Folder(_repositoryController.GetAvailableCanRunSchedules(), false);
        }

        public void UpdateAllowTagging(bool allow)
        {
            _repositoryController.UpdateAllowTagging(allow);
        }

        public bool GetTaggingSetting()
        {
            return _repositoryController.GetTaggingSetting();
        }

        public Folder GetScheduleFolders(String path)
        {
            return new Folder(_repositoryController.GetScheduleFolders(path), false);
        }

        public Folder GetPublishedSqlQueriesLayout()
        {
            return new Folder(_repositoryController.GetPublishedSqlQueriesLayout(), false);
        }

        public Folder GetPublishedTemplateWorkbooksLayout(String path)
        {
            return new Folder(_repositoryController.GetPublishedTemplateWorkbooksLayout(path), false);
        }

        /// <summary>
        /// Defaults to a recursive scan of the whole mapped root without URL-file preparation.
        /// </summary>
        public Folder GetRepositoryLayout(String[] FileTypes)
        {
            return GetRepositoryLayout(FileTypes, true, false);
        }

        /// <summary>
        /// Starts from m_RepositoryRootMapped, so with a null root the controller receives a null
        /// directory.
        /// </summary>
        public Folder GetRepositoryLayout(String[] FileTypes, bool Recursive, bool prepUrlFiles = false)
        {
            String Directory = m_RepositoryRootMapped;
            return GetRepositoryLayout(FileTypes, Directory, Recursive, prepUrlFiles);
        }

        public Folder GetRepositoryLayout(String[] FileTypes, String Directory)
        {
            return GetRepositoryLayout(FileTypes, Directory, true, false);
        }

        /// <summary>
        /// prepUrlFiles goes to the Folder constructor, not to the controller; only Recursive and
        /// the directory affect what the controller returns.
        /// </summary>
        public Folder GetRepositoryLayout(String[] FileTypes, String Directory, bool Recursive, bool prepUrlFiles = false)
        {
            return new Folder(_repositoryController.GetRepositoryLayout(FileTypes, Directory, Recursive), prepUrlFiles);
        }

        /// <summary>
        /// Combines the url with the service returning a uri happy string 
        /// eg pass in http://localhost/ReportServer and service ReportService,
        /// this function return http://localhost/ReportServer/ReportService.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static string CombinePath(String url, String service)
        {
            // A url that already ends in "/" gets no second slash, so the base URL with or without
            // a trailing slash gives the same result.
            String UrlService = url;
            if (!UrlService.EndsWith("/"))
                UrlService += "/";
            UrlService += service;
            return UrlService;
        }

        /// <summary>
        /// Each call builds a new web-service client for ReportService2010.asmx under the given
        /// server URL, authenticating with the process's default credentials; callers dispose it
        /// with using.
        /// </summary>
        private ReportingService2010 GetReportingServicesClient(String url)
        {
            ReportingService2010 client = new ReportingService2010();
            client.Url = Repository.CombinePath(url, "ReportService2010.asmx?wsdl");
            client.Credentials = CredentialCache.DefaultCredentials;
            return client;
        }

        public Folder GetReportingServicesLayout(String url)
        {
            CatalogItem[] Items;
            using (ReportingService2010 client = GetReportingServicesClient(url))
            {
                // A recursive ListChildren from "/" returns every catalog item in one call; the
                // folder structure is rebuilt below from item paths instead.
                Items = client.ListChildren("/", true);
            }

            Folder Root = new Folder();

            foreach (CatalogItem item in Items)
            {
                // Only visible items of type Report are kept; every other item type and hidden
                // reports are skipped.
                if (item.TypeName == "Report" && !item.Hidden)
                {
                    Folder CurrentFolder = Root;
                    // Catalog paths start with "/", so the split begins with an empty entry. For
                    // "/Finance/Monthly/Sales" the parts are "", "Finance", "Monthly", "Sales";
                    // the loop creates or reuses Finance and Monthly, and the last part becomes
                    // the file name.
                    string[] pathparts = item.Path.Split(new char[] { '/' });
                    //Iterate through the folder structure creating folders when necessary
                    for (int i = 1; i < pathparts.Length - 1; i++)
                    {
                        // Folder names match case-insensitively in the current culture, so
                        // "finance" and "Finance" share one folder, named by whichever item came
                        // first.
                        Folder f = CurrentFolder.SubFolders.Find(delegate(Folder testfolder)
                        {
                            return String.Equals(testfolder.Name, pathparts[i], StringComparison.CurrentCultureIgnoreCase);
                        });
                        //Create folder as required
                        if (f == null)
                        {
                            f = new Folder();
                            f.Name = pathparts[i];
                            CurrentFolder.SubFolders.Add(f);
                        }
                        CurrentFolder = f;
                    }
                    //Create the file
                    File file = CreateReportingServicesFile(item, pathparts);
                    //Add to the current folder
                    CurrentFolder.Reports.Add(file);
                }
            }
            return Root;
        }

        /// <summary>
        /// Builds a file from a GetProperties result: Path keeps the repository link path, while
        /// the name and ReportingServicesPath come from the catalog path.
        /// </summary>
        private ReportingServicesFile CreateReportingServicesFile(String path, String rspath, Property[] properties)
        {
            string[] pathparts = rspath.Split(new char[] { '/' });

            ReportingServicesFile File = new ReportingServicesFile();
            File.Path = path;
            // The name is the last segment, for example "Sales" for "/Finance/Sales".
            File.Name = pathparts[pathparts.Length - 1];
            File.ReportingServicesPath = rspath;
            // Properties outside the switch are ignored, and a property that isn't returned leaves
            // its field at its default.
            foreach (Property p in properties)
            {
                switch (p.Name)
                {
                    case "CreatedBy":
                        File.PublishedBy = p.Value;

                        break;
                    case "CreationDate":
                        DateTime Result;
                        // Parsed with the invariant culture; a value that fails to parse leaves
                        // DatePublished unset instead of throwing.
                        if (DateTime.TryParse(p.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out Result))
                            File.DatePublished = Result;

                        break;
                    case "Description":
                        File.Description = p.Value;

                        break;
                }
            }
            return File;
        }

        private static File CreateReportingServicesFile(CatalogItem item)
        {
            String[] pathparts = item.Path.Split(new char[] { '/' });
            return CreateReportingServicesFile(item, pathparts);
        }

        /// <summary>
        /// Appends ".rslink" only when missing, so repeated calls are harmless: "/Finance/Sales"
        /// becomes "/Finance/Sales.rslink" and stays that way.
        /// </summary>
        public static String GetRSLinkPath(string path)
        {
            if (!path.EndsWith(".rslink"))
                return path + ".rslink";
            return path;
        }

        /// <summary>
        /// Reverses GetRSLinkPath for a link path; a path without the suffix is returned unchanged.
        /// </summary>
        public static String GetRSPath(string path)
        {
            if (path.EndsWith(".rslink"))
                return path.Replace(".rslink", "");
            else
                return path;
        }

        /// <summary>
        /// Used while building the catalog tree: the stored path gets the .rslink suffix, which
        /// GetRSPath strips again when LoadReport queries the report server, and the metadata comes
        /// straight from the catalog item.
        /// </summary>
        private static File CreateReportingServicesFile(CatalogItem item, string[] pathparts)
        {
            //paths will now contain .rslink extension
            return new File()
            {
                Path = GetRSLinkPath(item.Path),
                Name = pathparts[pathparts.Length - 1],
                PublishedBy = item.CreatedBy,
                DatePublished = item.CreationDate,
                Description = item.Description
            };
        }

        public bool IsPreview(string path)
        {
            return _repositoryController.IsPreview(path);
        }

        /// <summary>
        /// Merges rootExtras into rootResult in place, one level of subfolders at a time. A folder
        /// missing from the result is attached as the same object, not a copy; a matching folder is
        /// merged recursively and then receives the extra folder's reports.
        /// </summary>
        public void MergeTrees(Folder rootResult, Folder rootExtras)
        {
            foreach (Folder extFolder in rootExtras.SubFolders)
            {
                Folder Folder = rootResult.SubFolders.Find( delegate (Folder f)
                {
                    return f.Name.Equals(extFolder.Name, StringComparison.CurrentCultureIgnoreCase);
                });

                if (Folder == null)
                {
                    rootResult.SubFolders.Add(extFolder);
                    // The sort runs after each addition. "My Reports" sorts first and all other
                    // names use natural ordering from StrCmpLogicalW, so "Report2" comes before
                    // "Report10".
                    rootResult.SubFolders.Sort(delegate (Folder f1, Folder f2)
                    {
                        // Equal names return 0 first, so two "My Reports" entries compare equal
                        // instead of each claiming to be first.
                        if (f1.Name == f2.Name) return 0;
                        if (f1.Name == "My Reports") return -1;
                        if (f2.Name == "My Reports") return 1;

                        return DllImports.StrCmpLogicalW(f1.Name, f2.Name);
                    });
                }
                else
                {
                    // Children are merged before reports are appended, so the merge proceeds
                    // depth-first; reports are added without removing duplicates and then
                    // re-sorted naturally.
                    MergeTrees(Folder, extFolder);
                    Folder.Reports.AddRange(extFolder.Reports);
                    Folder.Reports.Sort(delegate (File f1, File f2)
                    {
                        return DllImports.StrCmpLogicalW(f1.Name, f2.Name);
                    });
                }
            }
        }

        /// <summary>
        /// Extracts the Item name from a full filepath
        /// </summary>
        /// <param name="Item">The complete path of the file including its extension</param>
        /// <param name="GetExtension">true gets the whole filename, false removes the extension</param>
        /// <returns>The filename, with or without the extension specified by GetExtension</returns>
        protected String GetItemName(String Item, bool GetExtension)
        {
            // Only backslashes count as separators: "C:\Repo\Reports\Sales.xml" gives "Sales.xml",
            // or "Sales" without the extension. Only the last dot is cut, so "Q1.v2.xml" gives
            // "Q1.v2".
            Item = Item.Substring(Item.ToString().LastIndexOf("\\") + 1);
            if (!GetExtension)
                if (Item.LastIndexOf(".") > -1) //Need this so we don't get errors if no extension supplied
                    Item = Item.Substring(0, Item.LastIndexOf("."));
            return Item;
        }

        ///<summary>
        /// Adds each connection in the nodelist to the list of connections if they are not already in it
        /// </summary>
        /// <param name="nl"></param>
        /// <param name="cons"></param>
        protected void AddConnections(XmlNodeList nl, List<Connection> cons)
        {
            // Each node must have server, database and cube children, since their InnerText is
            // read without null checks; only type is optional.
            foreach (System.Xml.XmlNode connection in nl)
            {
                string server, database, cube;
                ConnectionType type;
                XmlNode tnode;
                XmlNode snode = connection.SelectSingleNode("./server");
                XmlNode dnode = connection.SelectSingleNode("./database");
                XmlNode cnode = connection.SelectSingleNode("./cube");
                XmlNode tinode = connection.SelectSingleNode("./type");

                server = snode.InnerText;
                database = dnode.InnerText;
                cube = cnode.InnerText;
                tnode = tinode;
                // A missing type child means ConnectionType.Essbase; otherwise the text is parsed
                // into the enum.
                type = (tnode == null)
                    ? ConnectionType.Essbase
                    : Enum.ParseEnum<ConnectionType>(tnode.InnerText);

                Connection conn = new Connection(type, server, database, cube);
                // Duplicates are found with CompareTo == 0 through a linear search, so the list
                // keeps the first of any equal connections, in input order.
                if (cons.Find(delegate(Connection ConnInList)
                                  {
                                      return ConnInList.CompareTo(conn) == 0;
                                  }) == null)
                    cons.Add(conn);
            }
        }


        public void AdminDeleteRole(int id)
        {
            _repositoryController.AdminDeleteRole(id);
        }

        public void AdminAddOrUpdateRole(dynamic role, List<dynamic> members)
        {
            _repositoryController.AdminAddOrUpdateRole(role, members);
        }

        public void AdminSetRootFolderPermissions(int folderID, List<dynamic> permissions)
        {
            _repositoryController.AdminSetRootFolderPermissions(folderID, permissions);
        }

        public List<dynamic> GetAdminRoles()
        {
            return _repositoryController.GetAdminRoles();
        }

        public List<Tuple<int, string, string>> GetAdminRoleMembers(int nRoleID)
        {
            return _repositoryController.GetAdminRoleMembers(nRoleID);
        }

        public Dictionary<string, string> GetAdminCommentLevels()
        {
            return _repositoryController.GetAdminCommentLevels();
        }

        public Dictionary<int, string> GetAdminRootFolders()
        {
            return _repositoryController.GetAdminRootFolders();
        }

        public Dictionary<int, string> GetAdminFolderPermissions(int folder)
        {
            return _repositoryController.GetAdminFolderPermissions(folder);
        }

        ///<summary>
        /// Finds the connection id for the connection in the reportNode (if it exits) in the list of connections passed in
        /// </summary>
        protected int GetConnectionID(XmlNode reportNode, List<Connection> cons)
        {
            // A null node returns -1, as does a connection with no match in cons. Nodes are read
            // the same way as in AddConnections, so this finds exactly what AddConnections would
            // have added.
            if (reportNode == null)
                return -1;

            XmlNode snode = reportNode.SelectSingleNode("./server");
            XmlNode dnode = reportNode.SelectSingleNode("./database");
            XmlNode cnode = reportNode.SelectSingleNode("./cube");
            XmlNode tnode = reportNode.SelectSingleNode("./type");

            string server = snode.InnerText;
            string database = dnode.InnerText;
            string cube = cnode.InnerText;
            ConnectionType type = (tnode == null) ? ConnectionType.Essbase : Enum.ParseEnum<ConnectionType>
                                                                                 (tnode.InnerText);

            Connection conn = new Connection(type, server, database, cube);
            Connection c = cons.Find(delegate (Connection ConnInList) { return ConnInList.CompareTo(conn) == 0; });

            // Returns the Id of the first equal connection in the list.
            return (c != null) ? c.Id : -1;
        }

        /// <summary>
        /// Opens the file at Path and returns an XmlReader that can be used to read its contents
        /// Calls MapPath on Path to get the actual address of the file
        /// </summary>
        /// <param name="Path">The virtual path of the file to be opened.</param>
        /// <returns>An XmlReader of the file specified by Path</returns>
        public XmlReader OpenReader(String Path)
        {
            // Virtual paths always go through MapPath here, so the permission and root checks
            // apply before the file is opened.
            return OpenReader(Path, false);
        }

        protected XmlReader OpenReader(String Path, bool AbsolutePath)
        {
            // Only derived types can pass AbsolutePath as true and skip those checks.
            if (!AbsolutePath)
                Path = MapPath(Path);

            // Uses the shared default read settings from SerialisableObject, the same ones
            // ReadXml(string) uses.
            XmlReaderSettings settings = SerialisableObject.GetDefaultReadSettings();

            return XmlReader.Create(Path, settings);
        }

        /// <summary>
        /// Kept static so callers can escape a name without constructing a repository, which would
        /// run the whole constructor.
        /// </summary>
        public static string EscapeFileName(String FileName)
        {
            return RepositoryController.EscapeFileName(FileName);
        }

        /// <summary>
        /// Copies the fields into a RepositoryUrlFile for the controller; when a scheme is added,
        /// the caller's UrlFile.Url is changed as well.
        /// </summary>
        public String AddUrl(String Folder, UrlFile file)
        {
            RepositoryUrlFile repofile = new RepositoryUrlFile();
            repofile.DatePublished = file.DatePublished;
            repofile.Description = file.Description;
            repofile.Name = file.Name;
            repofile.PublishedBy = file.PublishedBy;
            if (!file.Url.StartsWith("http://") && !file.Url.StartsWith("https://"))
            {
                file.Url = "http://" + file.Url;
            }
            repofile.Url = file.Url;
            return _repositoryController.AddUrl(Folder, repofile);
        }

        public bool FileExists(string Folder, string ReportName, string Extension)
        {
            return _repositoryController.FileExists(Folder, ReportName, Extension);
        }

        /// <summary>
        /// The Add* helpers differ only in the FileFormats value that the controller receives as
        /// fileFormat.
        /// </summary>
        public String AddConnection(String Folder, String ReportName, byte[] xml)
        {
            return AddFile(Folder, ReportName, xml, FileFormats.Connection);
        }

        public String AddPowerPivotConnection(String Folder, String ReportName, byte[] xml)
        {
            return AddFile(Folder, ReportName, xml, FileFormats.PowerPivotConnection);
        }
        
        public String AddGrid(String Folder, String ReportName, byte[] xml)
        {
            return AddFile(Folder, ReportName, xml, FileFormats.Grid);
        }

        public String AddSqlQuery(String Folder, String Name, byte[] xml)
        {
            return AddFile(Folder, Name, xml, FileFormats.SqlQuery);
        }

        /// <summary>
        /// Serialises the book to XML in memory and stores it under the book's publication name as
        /// an Analyticsbook file.
        /// </summary>
        public String AddAnalyticsbook(String Folder, Book book)
        {
            using (MemoryStream Writer = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(Writer, SerialisableObject.GetDefaultWriteSettings()))
                {
                    // The XmlWriter is disposed before ToArray is read, which flushes everything
                    // it buffered into the stream; reading earlier could miss the end of the
                    // document.
                    book.WriteXml(xmlWriter);
                }
                return AddFile(Folder, book.PublicationInfo.Name, Writer.ToArray(), FileFormats.Analyticsbook);
            }            
        }

        /// <summary>
        /// Stores a workbook as a report in the literal folder "-2" with IsXlsx true, passing the
        /// excel bytes, the serialised workbook XML and the css as the report's parts.
        /// </summary>
        public String AddPowerBIBook(Workbook book, byte[] excelFile, byte[] css, string workbookName)
        {
            using (MemoryStream Writer = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(Writer, SerialisableObject.GetDefaultWriteSettings()))
                {
                    book.WriteXml(xmlWriter);
                }
                return AddReport("-2", workbookName, true, excelFile, Writer.ToArray(), css);
            }
        }

        /// <summary>
        /// Encodes the text with a UTF8Encoding created without a byte order mark before handing
        /// the bytes to the byte overload.
        /// </summary>
        public String AddFile(String Folder, String ReportName, String text, FileFormats fileFormat)
        {
            var utf8Encoding = new UTF8Encoding();
            var byteXml = utf8Encoding.GetBytes(text);
            return AddFile(Folder, ReportName, byteXml, fileFormat);
        }

        public String AddFile(String Folder, String ReportName, byte[] xml, FileFormats fileFormat)
        {
            return _repositoryController.AddFile(Folder, ReportName, xml, fileFormat);
        }
        
        public byte[] OpenFile(String Folder, String ReportName, FileFormats fileFormat)
        {
            return _repositoryController.GetFile(Folder, ReportName, fileFormat);
        }

        /// <summary>
        /// Decodes as UTF-8; if the stored bytes begin with a byte order mark, it stays in the
        /// string as a leading character.
        /// </summary>
        public String OpenFileText(String Folder, String ReportName, FileFormats fileFormat)
        {
            byte[] data = OpenFile(Folder, ReportName, fileFormat);
            return Encoding.UTF8.GetString(data);
        }

        public bool FileExists(String Folder, String ReportName, FileFormats fileFormat)
        {
            return _repositoryController.FileExists(Folder, ReportName, fileFormat);
        }

        public String AddReport(String Folder, String ReportName, bool IsXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            return _repositoryController.AddReport(Folder, ReportName, IsXlsx, excel, xml, css);
        }

        public bool AddBackup(string path, byte[] backupFile)
        {
            return _repositoryController.AddBackup(path, backupFile);
        }

        public byte[] GetBackup(string path)
        {
            return _repositoryController.GetBackup(path);

        }

        /// <summary>
        /// Writes straight to disk at the mapped path, bypassing the controller, and overwrites any
        /// existing file.
        /// </summary>
        public void AddThumbnailImage(String Path, byte[] Image)
        {
            System.IO.File.WriteAllBytes(MapPath(Path), Image);
        }

        public String AddImage(String ImageName, byte[] Image)
        {
            return _repositoryController.AddImage(ImageName, Image);
        }

        public String GetUrlFileAddress(String Path)
        {
            return _repositoryController.GetUrlFileAddress(Path);
        }
        /// <summary>
        /// Gets a list of full file paths containing the file name specified in fileName
        /// </summary>
        /// <param name="filename">The name of file to search for. Can be a partial match if it includes wildcards</param>
        /// <returns>A list of the actual paths of the files which match fileName</returns>
        public List<string> SearchRepository(String filename)
        {
            // The pattern is passed to the controller as given; the predicate overload uses "*" to
            // list everything.
            return _repositoryController.SearchRepository(filename);
        }

        /// <summary>
        /// Searches the repository for reports and compares these reports with the specified predicate
        /// </summary>
        /// <param name="comp"></param>
        /// <returns>reports that match the search and comparison criteria</returns>
        public List<File> SearchRepository(Predicate<File> comp)
        {
            List<File> Results = new List<File>();
            // Every path is listed and each report is loaded one by one, so the cost grows with
            // the whole repository, not with the number of matches.
            List<String> Paths = _repositoryController.SearchRepository("*");
            foreach (String path in Paths)
            {
                // Non-report paths are dropped before any loading.
                if (FileFormat.IsReport(path))
                {
                    File rep = LoadReport(path);
                    // LoadReport returns null for link files when the Reporting Services URL is
                    // empty or the server call fails, so the predicate must accept null.
                    if (comp(rep))
                    {
                        Results.Add(rep);
                    }
                }
            }
            return Results;
        }

        public String GetUrlReportLink(String FilePath)
        {
            return _repositoryController.GetUrlReportLink(FilePath);
        }

        public String RenameDirectory(String Path, String Name)
        {
            return _repositoryController.RenameDirectory(Path, Name);
        }

        public void DeleteDirectory(string Path)
        {
            _repositoryController.DeleteDirectory(Path);
        }

        public String AddSubDirectory(String Path, String Name)
        {
            return _repositoryController.AddSubDirectory(Path, Name);
        }

        public String RenameFile(FileFormats Type, String Path, String Name)
        {
            return _repositoryController.RenameFile(Type, Path, Name);
        }

        public void DeleteFile(string Folder, string ReportName, FileFormats fileFormat)
        {
            // Folder and name are joined with a backslash before forwarding to the two-argument
            // overload.
            DeleteFile(fileFormat,Folder + "\\" + ReportName);
        }

        public void DeleteFile(FileFormats Type, String Path)
        {
            _repositoryController.DeleteFile(Type, Path, false);
        }

        public ParameterCollection GetParameters(string Path)
        {
            return _repositoryController.GetParameters(Path);
        }

        /// <summary>
        /// Reporting Services link files are answered by the report server using the path without
        /// its .rslink suffix; every other file comes from the controller.
        /// </summary>
        public File LoadReport(String Path)
        {
            if (FileFormat.GetFileFormat(Path) == FileFormats.ReportingServicesLink)
            {
                // With no Reporting Services URL configured, link files load as null.
                if (string.IsNullOrEmpty(AppSettings.ReportingServicesUrl))
                    return null;

                string rspath = GetRSPath(Path);
                List<Property> properties = new List<Property>();
                // Only these three properties are requested, matching the cases handled in
                // CreateReportingServicesFile.
                properties.Add(new Property() { Name = "CreatedBy" });
                properties.Add(new Property() { Name = "CreationDate" });
                properties.Add(new Property() { Name = "Description" });
                try
                {
                    using (ReportingService2010 client = GetReportingServicesClient(AppSettings.ReportingServicesUrl))
                    {
                        return CreateReportingServicesFile(Path, rspath, client.GetProperties(rspath, properties.ToArray()));
                    }
                }
                catch
                {
                    return null; // this means that if the report is deleted from RS, but still exists in the repository, we'll just treat it as absent
                }
            }
   
            return new File(_repositoryController.LoadReport(Path));
        }

        public void ClearOldPreviewItems(int ageInDays)
        {
            _repositoryController.ClearOldPreviewItems(ageInDays);
        }

        public void DeleteUnusedImages()
        {
            _repositoryController.DeleteUnusedImages();
        }

        public Dictionary<string, byte[]> DownloadReport(string path)
        {
            return _repositoryController.DownloadReport(path);
        }

        /// <summary>
        /// The workbook's path is overwritten only when the controller resolves a non-empty full
        /// path; otherwise the existing value stays.
        /// </summary>
        public void UpdateReportPath(Workbook workbook, string path)
        {
            var fullpath = _repositoryController.GetFullReportPath(path);
            if (!String.IsNullOrEmpty(fullpath))
                workbook.ReportPath = fullpath;
        }

        public bool CanEditTemplates()
        {
            return _repositoryController.CanEditTemplates();
        }

        public bool CanWebAdmin()
        {
            return _repositoryController.CanWebAdmin();
        }

        public bool CanImportExportRepository()
        {
            return _repositoryController.CanImportExportRepository();
        }

        public Dictionary<string, byte[]> ExportReportFiles(string path)
        {
            return _repositoryController.ExportReportFiles(path);
        }

        /// <summary>
        /// ReadRepositoryImport yields a nested dictionary whose entries ImportReport takes one at
        /// a time as a KeyValuePair, reporting issues through problemReport alongside the bool
        /// result.
        /// </summary>
        public Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream)
        {
            return _repositoryController.ReadRepositoryImport(stream);
        }

        public bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
        {
            return _repositoryController.ImportReport(report, out problemReport);
        }

        public bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
        {
            return _repositoryController.ImportReportFiles(path, reportName, files);

        }

        public bool ImportReportLink(string path, string reportName, byte[] file)
        {
            return _repositoryController.ImportReportLink(path, reportName, file);
        }

        /// <summary>
        /// Item information, users and groups, and permission types come back as DataSets shaped by
        /// the controller.
        /// </summary>
        public DataSet GetRepositoryItemInformation(string path)
        {
            return _repositoryController.GetRepositoryItemInformation(path);
        }
        public DataSet GetRepositoryUsersGroups()
        {
            return _repositoryController.GetRepositoryUsersGroups();
        }
        public void ApproveItem(string path)
        {
            _repositoryController.ApproveItem(path);
        }
        public DataSet GetRepositoryPermissionTypes()
        {
            return _repositoryController.GetRepositoryPermissionTypes();
        }

        public int GetSQLUserCount()
        {
            return _repositoryController.GetSQLUserCount();
        }


        /// <summary>
        /// memberType and accessRight are forwarded as strings; the values they accept are defined
        /// by the controller.
        /// </summary>
        public void AddItemPermission(String path, String memberType,int memberID,String accessRight)
        {
            _repositoryController.AddItemPermission(path, memberType, memberID, accessRight);
        }

        public void RemoveItemPermission(String path, int permissionID)
        {
            _repositoryController.RemoveItemPermssion(path, permissionID);
        }

        public void UpdateItemPermission(String path, int permissionID, String memberType, int memberID, String accessRight)
        {
            _repositoryController.UpdateItemPermission(path, permissionID, memberType, memberID, accessRight);
        }

        public DataSet GetPermissionDetails(String path, int permissionID) 
        {
            return _repositoryController.GetPermissionDetails(path, permissionID);
        }

        public void UpdateItemPermissionOverideSetting(String path, bool blnOverride)
        {
            _repositoryController.UpdateItemPermissionOverideSetting(path, blnOverride);
        }

        /// <summary>
        /// Version-level edits (comment, live version, lock flag) are identified by the item path
        /// and applied by the controller.
        /// </summary>
        public void UpdateItemComment(String path, int version, String comment)
        {
            _repositoryController.UpdateItemComment(path, version, comment);
        }

        public void UpdateItemLiveVersion(String path, int liveVersion)
        {
            _repositoryController.UpdateItemLiveVersion(path, liveVersion);
        }

        public void UpdateItemVersionLocked(String path, bool isLocked)
        {
            _repositoryController.UpdateItemVersionLocked(path, isLocked);
        }

        /// <summary>
        /// The four history queries share one shape: a date range plus a dateFormat string,
        /// returning a DataTable built by the controller.
        /// </summary>
        public DataTable GetUserCountHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _repositoryController.GetUserCountHistory(startDate, endDate, dateFormat);
        }

        public DataTable GetReportDataHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _repositoryController.GetReportDataHistory(startDate, endDate, dateFormat);
        }
        public DataTable GetReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _repositoryController.GetReportViewHistory(startDate, endDate, dateFormat);
        }
        public DataTable GetUserReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            return _repositoryController.GetUserReportViewHistory(startDate, endDate, dateFormat);
        }

        public DataTable GetRepositoryTree()
        {
            return _repositoryController.GetRepositoryTree();
        }

        /// <summary>
        /// Returns the controller's DownloadXmlFile result as text.
        /// </summary>
        public string DownloadFile(string path)
        {
            return _repositoryController.DownloadXmlFile(path);
        }

        /// <summary>
        /// Marks each comment passed in as read
        /// </summary>
        /// <param name="comments"></param>
        public void WorkbookCommentsRead(IEnumerable<WorkbookComment> comments)
        {
        }

        /// <summary>
        /// Gets the details of the comment specified by ID from the repository
        /// </summary>
        /// <param name="id">The id of the comment</param>
        /// <returns></returns>
        public WorkbookComment GetComment(int id)
        {
            // Reads a single comment by its ID through the controller.
            return _repositoryController.GetComment(id);
	    }

        ///<summary>
        ///Gets a list of unread comments for the specified workbook (path), relying on the filtering in GetWorkbookComments to determine read status 
        /// for the current user
        ///</summary>
        ///
        public List<WorkbookComment> GetWorkbookUnreadComments(String path)
        {
            // Filters the full comment list on Read, which GetWorkbookComments has already set for
            // the current user; Where yields a lazy sequence, so the next line's ToList
            // materialises it.
            IEnumerable<WorkbookComment> unreadComments = GetWorkbookComments(path).Where(comment => !comment.Read);
            List<WorkbookComment> retVal = (unreadComments as List<WorkbookComment>) ?? unreadComments.ToList();
            return retVal;
        }

        ///<summary>
        ///Gets a list of comments for the specified workbook (path) that have not been deleted. The current user's read status is set for all comments.
        ///</summary>
        ///
        public List<WorkbookComment> GetWorkbookComments(String path)
        {
          // Null sheet and parameters ask the controller for comments across all sheets and
          // parameter combinations.
          return _repositoryController.GetWorkbookComments(path, null, null);
        }

        ///<summary>
        ///Gets a list of comments for the specified workbook (path) for the specified sheet and set of parameter values only (no other sheets or parameters are selected)
        ///that have not been deleted. The current user's read status is set for all comments.
        ///</summary>
        ///
        public List<WorkbookComment> GetWorkbookComments(String path, string sheetName, Tuple<String, object>[] parameters)
        {
            return _repositoryController.GetWorkbookComments(path, sheetName, parameters);
        }

        ///<summary>
        ///Adds a comment to the specified workbook (path) for all sheets and all parameter combinations
        ///</summary>
        ///
        public void AddWorkbookComment(String path, String text)
        {
            // Nulls here attach the comment to every sheet and parameter combination, mirroring
            // the read side.
            _repositoryController.AddWorkbookComment(path, null, null, text);
        }

        ///<summary>
        ///Adds a comment to the specified workbook (path) for the specified sheet and set of parameter values only (no other sheets or parameters are selected)
        ///</summary>
        ///
        public void AddWorkbookComment(String path, string sheetName, Tuple<String, object>[] parameters, String text)
        {
            _repositoryController.AddWorkbookComment(path, sheetName, parameters, text);
        }

        public void UploadPreviewImage(String path, byte[] bytes)
        {
            _repositoryController.UploadPreviewImage(path, bytes);
        }

        /// <summary>
        /// Exposes the outermost controller's HandlesRecentReports property as a method.
        /// </summary>
        public bool HandlesRecentReports()
        {
            return _repositoryController.HandlesRecentReports;
        }

        /// <summary>
        /// defaultView is filled from the user settings before the reports are fetched, so the out
        /// value is set even when the list is empty; each RepositoryFile is wrapped in a File.
        /// </summary>
        public List<File> GetHomeReports(String activeView, out String defaultView)
        {
            RepositoryUserSettings settings = _repositoryController.GetUserSettings();
            defaultView = settings.DefaultView;
            List<RepositoryFile> reports = _repositoryController.GetHomeReports(activeView);
            List<File> res = new List<File>();
            foreach (RepositoryFile repositoryFile in reports)
            {
                res.Add(new File(repositoryFile));
            }
            return res;
        }

        /// <summary>
        /// The three render and view hooks log through one controller method, told apart by the
        /// codes "F", "R" and "V". File renders pass fileType last and leave the sheet empty, while
        /// report events pass the active sheet and leave the file type empty.
        /// </summary>
        public void OnFileRender(string path, DateTime dtStartTime, DateTime dtEndTime, String fileType)
        {
            _repositoryController.LogReportEvent(path, dtStartTime, dtEndTime, "F", "", fileType);
        }

        public void OnReportRender(string path, DateTime dtStartTime, DateTime dtEndTime, String activeSheet)
        {
            _repositoryController.LogReportEvent(path, dtStartTime, dtEndTime, "R",  activeSheet, "");
        }

        public void OnReportView(string path, DateTime dtStartTime, DateTime dtEndTime, String activeSheet)
        {
            _repositoryController.LogReportEvent(path, dtStartTime, dtEndTime, "V", activeSheet, "");
        }

        public System.Data.DataTable GetScheduleRunHistory(System.Guid uniqueid)
        {
            return _repositoryController.GetScheduleRunHistory(uniqueid);
        }

        public System.Data.DataTable GetScheduleRunMessages(System.Guid uniqueid, int nRunID)
        {
            return _repositoryController.GetScheduleRunMessages(uniqueid, nRunID);
        }

        public bool CanAdminScheduleFromExcel()
        {
            return _repositoryController.CanAdminScheduleFromExcel();
        }

        public void SetFolderPermission(String folderid, String sid, String permission)
        {
            _repositoryController.SetFolderPermission(folderid, sid, permission);
        }

        public RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, System.Guid scheduleGuid)
        {
            return _repositoryController.ExpandMembers(memberGroup, scheduleGuid);
        }

        public List<string> GetRepositoryUserFields()
        {
            return _repositoryController.GetRepositoryUserFields();
        }

        public RepositoryUserSettings GetUserSettings()
        {
            return _repositoryController.GetUserSettings();
        }

        public ScheduleCollection GetReportSchedules(String path)
        {
            return _repositoryController.GetReportSchedules(path);
        }

        /// <summary>
        /// Parses repository XML into a Folder tree. MoveToContent skips the declaration, comments
        /// and whitespace and lands on the root element, which must be a folder element or the
        /// reader overload throws.
        /// </summary>
        public TalmeVio.Model.IO.IFolder ReadXml(string RepositoryXml)
        {
            Folder rootFolder = new Folder();

            var settings = SerialisableObject.GetDefaultReadSettings();
            
            using (StringReader stringReader = new StringReader(RepositoryXml))
            using (XmlReader reader = XmlReader.Create(stringReader, settings))
            {
                reader.MoveToContent();
                ReadXml(reader, rootFolder);
            }

            return rootFolder;
        }

        /// <summary>
        /// Recursive reader for one folder element. On entry the reader is on the folder start tag;
        /// on return it has moved past the folder's end tag, or past the empty element, so the
        /// caller's loop continues with the next sibling.
        /// </summary>
        private void ReadXml(XmlReader reader, Folder parent)
        {
        // Throws a plain Exception for any other element, including a document whose root isn't
        // folder.
        if (reader.LocalName != "folder") throw new Exception("Unexpected Node");
            // IsEmptyElement is captured before walking the attributes, because once the reader
            // sits on an attribute it no longer reports the element's flag.
            bool isEmptyFolder = reader.IsEmptyElement;

            // Only the name attribute is used; others are ignored.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        {
                            parent.Name = reader.Value;
                        }
                        break;
                }
            }

            if (isEmptyFolder)
            {
                reader.Read();
                return;
            }

            
            // Moves from the last attribute to the folder's first child node.
            reader.Read();

            // The loop ends only through the return on this folder's end tag; whitespace, text and
            // unknown elements are passed over by Skip.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case ("folder"):
                        {
                            // A folder node that isn't a start element is this folder's own end
                            // tag, because nested folders consume their own end tags in the
                            // recursive call.
                            if (!reader.IsStartElement())
                            {
                                reader.Read();
                                return;
                            }

                            Folder childFolder = new Folder();
                            parent.SubFolders.Add(childFolder);
                            // The child's Path is set before its recursive read, from its name
                            // attribute, so its own subfolders can build on it. For example,
                            // parent "Finance" and child "Q1" give "Finance/Q1".
                            childFolder.Path = String.IsNullOrEmpty(parent.Path) ? reader.GetAttribute("name") : parent.Path + "/" + reader.GetAttribute("name");
                            ReadXml(reader, childFolder);
                            // File paths are set after the recursive read has filled the child's
                            // Reports, by prefixing the child's path. For example, child
                            // "Finance/Q1" with file "Sales" gives "Finance/Q1/Sales".
                            foreach (File childFile in childFolder.Reports)
                            {
                                childFile.Path = String.IsNullOrEmpty(childFolder.Path) ? childFile.Name : childFolder.Path + "/" + childFile.Name;
                            }
                        }
                        break;
                    // Files directly in a nested folder get their paths once that folder's read
                    // returns to its parent, in the loop above.
                    case ("file"):
                        {
                            File childFile = new File();
                            parent.Reports.Add(childFile);
                            ReadXml(reader, childFile);
                        }
                        break;
                    default:
                        {
                            reader.Skip();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one file element's attributes into the File and leaves the reader just past the
        /// element, ignoring any child content.
        /// </summary>
        private void ReadXml(XmlReader reader, File file)
        {
            if (reader.LocalName != "file") throw new Exception("Unexpected Node");
            bool isEmptyFile = reader.IsEmptyElement;
            
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        {
                            file.Name = reader.Value;
                        }
                        break;
                    case "desc":
                        {
                            file.Description = reader.Value;
                        }
                        break;
                    case "pubdate":
                        {
                            // pubdate is parsed with the invariant culture; an unparsable value
                            // throws FormatException and aborts the whole read.
                            file.DatePublished = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture);
                        }
                        break;
                    case "pubby":
                        {
                            file.PublishedBy = reader.Value;
                        }
                        break;
                }
            }

            if (isEmptyFile)
            {
                reader.Read();
                return;
            }

            
            reader.Read();

            // Skips each child until the reader reaches the file end tag, then steps past it.
            while (true)
            {
                if (reader.LocalName == "file")
                {
                    reader.Read();
                    return;                    
                }

                reader.Skip();                
            }
        }

        public bool GetActiveSessions()
        {
            return _repositoryController.GetActiveSessions();
        }
        
        /// <summary>
        /// Bookmark, move and copy operations pass path strings to the controller unchanged, with
        /// no MapPath or folder-permission check in this class.
        /// </summary>
        public void DeleteBookmark(string path)
        {
            _repositoryController.DeleteBookmark(path);
        }

        public void AddBookmark(string path)
        {
            _repositoryController.AddBookmark(path);
        }
        
        public void MoveReport(string reportPath, string destPath)
        {
            _repositoryController.MoveReport(reportPath, destPath);
        }

        public void MoveFolder(string folderPath, string destPath)
        {
            _repositoryController.MoveFolder(folderPath, destPath);
        }

        public void CopyReport(string reportPath, string destPath)
        {
            _repositoryController.CopyReport(reportPath, destPath);
        }

        public void CopyFolder(string folderPath, string destPath)
        {
            _repositoryController.CopyFolder(folderPath, destPath);
        }

        /// <summary>
        /// Unlike AddThumbnailImage, this goes through the controller instead of writing to disk
        /// here.
        /// </summary>
        public void AddUserReportFile(string reportPath, string filename, byte[] data)
        {
            _repositoryController.AddUserReportFile(reportPath, filename, data);
        }

        /// <summary>
        /// The controller returns a flag together with the image bytes.
        /// </summary>
        public Tuple<bool, byte[]> GetPreviewImage(string path)
        {
            return _repositoryController.GetPreviewImage(path);
        }

        public void UpdatePreviewImage(String path, byte[] image)
        {
            _repositoryController.UpdatePreviewImage(path, image);
        }

        /// <summary>
        /// When AllowComments is off, cube comment reads return an empty collection without calling
        /// the controller; this overload passes null for the two controller arguments between
        /// exactMatch and includeDesc.
        /// </summary>
        public CubeCommentCollection GetCubeComments(List<String> commentKeys, Boolean mergeComments, Boolean exactMatch,
            Boolean includeDesc = false, List<String> defaultMembers = null)
        {
            if (!AppSettings.AllowComments) return new CubeCommentCollection();
            return _repositoryController.GetCubeComments(commentKeys, mergeComments, exactMatch, null, null, includeDesc, defaultMembers);
        }

        public CubeCommentCollection GetCubeComments(string connectionKey, CubeCommentMemberCollection gridMembers, bool includeDescs, bool mergeComments)
        {
            if (!AppSettings.AllowComments) return new CubeCommentCollection();
            return _repositoryController.GetCubeComments(connectionKey, gridMembers, includeDescs, mergeComments);
        }

        public CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<String, String, String>> searchTerms,
            DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom,
            DateTime dtUpdatedTo)
        {
            if (!AppSettings.AllowComments) return new CubeCommentCollection();
            return _repositoryController.SearchCubeComments(additionalKey, searchTerms, dtCreatedFrom, dtCreatedTo, dtUpdatedFrom, dtUpdatedTo);
        }

        /// <summary>
        /// Adding, updating and deleting comments return silently when comments are disabled, so
        /// callers get no sign that nothing was stored.
        /// </summary>
        public void AddCubeComment(string connectionKey, CubeComment comment,
            List<Tuple<String, String, int>> parentMembers)
        {
            if (!AppSettings.AllowComments) return;
            _repositoryController.AddCubeComment(connectionKey, comment, parentMembers);
        }

        public void UpdateCubeComment(CubeComment comment)
        {
            if (!AppSettings.AllowComments) return;
            _repositoryController.UpdateCubeComment(comment);
	    }

	    /// <summary>
	    /// User images are returned without the AllowComments check.
	    /// </summary>
	    public byte[] GetUserImage(int nUserID)
	    {
	        return _repositoryController.GetUserImage(nUserID);
	    }

        public void DeleteCubeComment(int nCommentID)
        {
            if (!AppSettings.AllowComments) return;
            _repositoryController.DeleteCubeComment(nCommentID);
	    }

        /// <summary>
        /// Unlike the reads and writes above, the permission, history, single-comment and
        /// attachment methods don't check AllowComments.
        /// </summary>
        public String GetCubeCommentPermission()
        {
            return _repositoryController.GetCubeCommentPermission();
        }

        public CubeCommentHistory GetCubeCommentHistory(int nCommentID)
        {
            return _repositoryController.GetCubeCommentHistory(nCommentID);
        }

        public CubeComment GetCubeComment(int nCommentID)
        {
            return _repositoryController.GetCubeComment(nCommentID);
        }

        public void DeleteCubeCommentAttachment(int commentID, int attachmentID)
        {
	        _repositoryController.DeleteCubeCommentAttachment(commentID, attachmentID);
        }

        public byte[] GetCubeCommentAttachment(int commentID, int attachmentID)
        {
	        return _repositoryController.GetCubeCommentAttachment(commentID, attachmentID);
        }

        public void AddCubeCommentAttachment(string name, int commentID, byte[] data)
        {
	        _repositoryController.AddCubeCommentAttachment(name, commentID, data);
        }

        /// <summary>
        /// Stores and looks up the report path kept against a visual's guid string.
        /// </summary>
        public string GetReportPathForPowerBIVisual(string guid)
        {
            return _repositoryController.GetReportPathForPowerBIVisual(guid);
        }

        public void SetReportPathForPowerBIVisual(string guid, string path)
        {
            _repositoryController.SetReportPathForPowerBIVisual(guid, path);
        }

        /// <summary>
        /// Subscription feeds and SMTP servers come straight from the controller; the bool results
        /// report the controller's outcome.
        /// </summary>
        public SubscriptionResults GetSubscriptionFeed(Guid guid)
        {
            return _repositoryController.GetSubscriptionFeed(guid);
        }

        public SmtpServerCollection GetSmtpServers()
        {
            return _repositoryController.GetSmtpServers();
        }

        public SmtpServer GetSmtpServer(Guid id)
        {
            return _repositoryController.GetSmtpServer(id);
        }

        public bool AddSmtpServer(SmtpServer smtpServer)
        {
            return _repositoryController.AddSmtpServer(smtpServer);
        }

        public List<AlertSubscription> GetAllSubscriptions()
        {
            return _repositoryController.GetAllSubscriptions();
	    }

	        /// <summary>
	        /// subUserGroups is passed with the subscription and reportID for the controller to
	        /// evaluate.
	        /// </summary>
	        public SubscriptionResult GetAlertSubscriptionResult(string reportID, AlertSubscription sub, List<string> subUserGroups)
	        {
	            return _repositoryController.GetAlertSubscriptionResult(reportID, sub, subUserGroups);
	        }

	        public bool UpdateSmtpServer(SmtpServer smtpServer)
        {
            return _repositoryController.UpdateSmtpServer(smtpServer);
        }

        public bool DeleteSmtpServer(SmtpServer smtpServer)
        {
            return _repositoryController.DeleteSmtpServer(smtpServer);
        }

        /// <summary>
        /// Schedule methods follow the SMTP pattern: whole objects go in, and bool outcomes come
        /// back from the controller.
        /// </summary>
        public ScheduleCollection GetSchedules()
        {
            return _repositoryController.GetSchedules();
        }

        public SendToScheduleCollection GetSendToSchedules()
        {
            return _repositoryController.GetSendToSchedules();
        }

        public Schedule GetSchedule(Guid id)
        {
            return _repositoryController.GetSchedule(id);
        }

        public bool AddSchedule(Schedule schedule)
        {
            return _repositoryController.AddSchedule(schedule);
        }

        public bool UpdateSchedule(Schedule schedule)
        {
            return _repositoryController.UpdateSchedule(schedule);
        }

        public bool DeleteSchedule(Schedule schedule)
        {
            return _repositoryController.DeleteSchedule(schedule);
        }

        /// <summary>
        /// Scheduling and alert capability checks are answered by the controller.
        /// </summary>
        public bool CanScheduleFromExcel()
        {
            return _repositoryController.CanScheduleFromExcel();
        }

        public bool CanSubscribeToAlerts()
        {
	        return _repositoryController.CanSubscribeToAlerts();
        }

	        public ScheduleCollection GetScheduleSubscriptions()
        {
            return _repositoryController.GetScheduleSubscriptions();
        }

        /// <summary>
        /// Scheduling user lookups take the repository's integer user ID.
        /// </summary>
        public TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
        {
            return _repositoryController.GetScheduleUserDetails(nUserId);
        }

        public Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
        {
            return _repositoryController.GetScheduleRunResults();
        }

        public ImmediateRunCollection GetImmediateRuns()
        {
            return _repositoryController.GetImmediateRuns();
        }

        /// <summary>
        /// Immediate runs are added either as an email or as a schedule pattern string; both return
        /// the controller's bool outcome.
        /// </summary>
        public bool AddImmediateRunEmail(System.Net.Mail.MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
        {
            return _repositoryController.AddImmediateRunEmail(emailAddress, smtpServer, subject, bodyText);
        }

        public bool AddImmediateRunSchedule(string schedulePattern)
        {
            return _repositoryController.AddImmediateRunSchedule(schedulePattern);
        }

        /// <summary>
        /// Distribution lists are looked up per schedule ID, while groups are listed for the whole
        /// repository; add, update and delete follow the same bool pattern as schedules.
        /// </summary>
        public DistributionListCollection GetDistributionLists(Guid scheduleID)
        {
            return _repositoryController.GetDistributionLists(scheduleID);
        }

        /// <summary>
        /// Subscribing and unsubscribing take only the schedule's guid.
        /// </summary>
        public void AddScheduleSubscription(Guid guid)
        {
            _repositoryController.AddScheduleSubscription(guid);
        }
        
        public byte[] GetPublishMessage(string path)
        {
            return _repositoryController.GetPublishMessage(path);
        }

        public void DeleteScheduleSubscription(Guid guid)
        {
            _repositoryController.DeleteScheduleSubscription(guid);
        }

        public DistributionList GetDistributionList(Guid id)
        {
            return _repositoryController.GetDistributionList(id);
        }

        public bool AddDistributionList(DistributionList distributionList)
        {
            return _repositoryController.AddDistributionList(distributionList);
        }

        public bool UpdateDistributionList(DistributionList distributionList)
        {
            return _repositoryController.UpdateDistributionList(distributionList);
        }

        public bool DeleteDistributionList(DistributionList distributionList)
        {
            return _repositoryController.DeleteDistributionList(distributionList);
        }

        public DistributionGroupCollection GetDistributionGroups()
        {
            return _repositoryController.GetDistributionGroups();
        }

        public DistributionGroup GetDistributionGroup(Guid id)
        {
            return _repositoryController.GetDistributionGroup(id);
        }

        public bool AddDistributionGroup(DistributionGroup distributionGroup)
        {
            return _repositoryController.AddDistributionGroup(distributionGroup);
        }

        public bool UpdateDistributionGroup(DistributionGroup distributionGroup)
        {
            return _repositoryController.UpdateDistributionGroup(distributionGroup);
        }

        public bool DeleteDistributionGroup(DistributionGroup distributionGroup)
        {
            return _repositoryController.DeleteDistributionGroup(distributionGroup);
        }

    /// <summary>
    /// Role members come back as plain strings, while ExpandRoleMembers returns three-string
    /// tuples; both take the role guid and the schedule guid.
    /// </summary>
    public List<String> GetRoleMembers(System.Guid guid, System.Guid scheduleGuid)
    {
      return _repositoryController.GetRoleMembers(guid, scheduleGuid);
    }

        public List<Tuple<String, String, String>> ExpandRoleMembers(System.Guid guid, System.Guid scheduleGuid)
    {
            return _repositoryController.ExpandRoleMembers(guid, scheduleGuid);
    }

        /// <summary>
        /// Returns the full alert subscription collection; UpdateAlertSubscriptions writes a
        /// collection of the same type back.
        /// </summary>
        public AlertSubscriptionCollection GetAlertSubscriptions()
    {
      return _repositoryController.GetAlertSubscriptions();
    }

      /// <summary>
      /// Gets alert subscriptions for any comments made, between (exclusive of) the user specified values of min and max comment ID
      /// </summary>
      /// <param name="nLastMaxCommentID">Any comments made with ID less than or equal to this value are excluded from results</param>
      /// <param name="nCurMaxCommentID">Any comments with ID greater than this value are excluded from results</param>
      /// <returns>A list of alert subscriptions suitable for alert processing code to consume</returns>
    public SubscriptionResults GetCommentAlertResults(int nLastMaxCommentID, int nCurMaxCommentID)
    {
        return _repositoryController.GetCommentAlertResults(nLastMaxCommentID, nCurMaxCommentID);
    }

        public void UpdateAlertSubscriptions(AlertSubscriptionCollection alerts)
    {
      _repositoryController.UpdateAlertSubscriptions(alerts);
    }

      /// <summary>
      /// Gets repository alert results i.e. all changes made because of security and/or metadata changes between the supplied range of ChangeID
      /// </summary>
      /// <param name="nLastMaxChangeID">Any changes made in the repository with ID less than or equal to this value are excluded from the results</param>
      /// <param name="nCurMaxChangeID">Any changes made in the repository with ID greater than this value are excluded from the results</param>
      /// <returns>A list of alert subscriptions suitable for alert processing code to consume</returns>
    public SubscriptionResults GetRepositoryAlertResults(int nLastMaxChangeID, int nCurMaxChangeID)
    {
        return _repositoryController.GetRepositoryAlertResults(nLastMaxChangeID, nCurMaxChangeID);
    }

      /// <summary>
      /// Get the list of unprocessed comment tags
      /// </summary>
      /// <returns>A dictionary of user ID vs comment key.</returns>
    public Dictionary<String, String> GetAvailableCommentTags()
    {
        return _repositoryController.GetAvailableCommentTags();
    }

    public string GetReportPathForSearchResults(string path)
    {
        return _repositoryController.GetReportPathForSearchResults(path);
    }

    /// <summary>
    /// Forwards the current count and the configured maximum of concurrent users for the controller
    /// to record.
    /// </summary>
    public void LogLicenseHistory(int curcount, int maxConcurrentUsers)
    {
        _repositoryController.LogLicenseHistory(curcount, maxConcurrentUsers);
    }

    /// <summary>
    /// Returns the schedule's owner as a string from the controller.
    /// </summary>
    public string GetScheduleOwner(Guid guid)
    {
      return _repositoryController.GetScheduleOwner(guid);
    }
  }
}
