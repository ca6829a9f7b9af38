/*
 * Stores folders and reports in SQL Server through stored procedures, and resolves the current
 * user and their roles when the controller is built. The constructor checks the named-user licence
 * count, loads roles in role-based mode, then registers and validates the user so that
 * `_userIdentity.UserID` is set. GetFolderID and ParseReportID turn repository paths into numeric
 * folder IDs or report detail rows. Most later calls pass that ID to the procedures as nWhoAmI,
 * and the returned rows are turned into RepositoryFolder and RepositoryFile objects. The longer
 * constructor also sets the mapped root and an NTFS controller, which takes the FormatSheet
 * report. Adding a report raises a static event without waiting for its handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

using TalmeVio.Core;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;


namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {

        /// <summary>
        /// Set once by the constructor and passed explicitly to the RunSql, ExecuteProcedure and
        /// ExecuteProcedureWithResult overloads that take a connection string.
        /// </summary>
        protected string _connectionString;

        #region event
        /// <summary>
        /// Static, so a subscriber is told of changes made by any controller instance in the
        /// process; each is raised through an On* helper below that returns without waiting for the
        /// handlers.
        /// </summary>
        public static event EventHandler<EventArgs<Schedule>> SchedulesChanged;
        public static event EventHandler<EventArgs<string>> RepositoryChanged;
        public static event EventHandler<EventArgs<int>> CommentAdded;

        /// <summary>
        /// The null check skips the work when nobody is subscribed; otherwise the delegate's
        /// BeginInvoke/EndInvoke pair is wrapped in a Task with a null sender and the Task is
        /// discarded, so the caller neither waits for handlers nor sees their exceptions.
        /// </summary>
        private static void OnCommentAdded(int commentID)
        {
            if (CommentAdded != null)
            {
                var Args = new EventArgs<int>(commentID);
                Task.Factory.FromAsync((asyncCallback, @object) => CommentAdded.BeginInvoke(null, Args, asyncCallback, @object), CommentAdded.EndInvoke, null);
            }
        }

        /// <summary>
        /// Raised by AddReport with the new report's unique ID once the insert has returned a row;
        /// it is invoked asynchronously in the same way as OnCommentAdded.
        /// </summary>
        private static void OnRepositoryChanged(string reportID)
        {
            if (RepositoryChanged != null)
            {
                var Args = new EventArgs<string>(reportID);
                Task.Factory.FromAsync((asyncCallback, @object) => RepositoryChanged.BeginInvoke(null, Args, asyncCallback, @object), RepositoryChanged.EndInvoke, null);
            }
        }

        /// <summary>
        /// Same fire-and-forget pattern, carrying the schedule itself as the event argument.
        /// </summary>
        private static void OnSchedulesChanged(Schedule sch)
        {
            if (SchedulesChanged != null)
                Task.Factory.FromAsync((asyncCallback, @object) => SchedulesChanged.BeginInvoke(null, new EventArgs<Schedule>(sch), asyncCallback, @object), SchedulesChanged.EndInvoke, null);
        }
        #endregion


        /// <summary>
        /// Read by GetReportPath: when true, file paths come from the report's stored full path
        /// rather than from its unique ID plus an extension.
        /// </summary>
        public bool UsePathsForLinks
        {
            get => _usePathsForLinks;
            set => _usePathsForLinks = value;
        }


        /// <summary>
        /// Splits on backslashes and drops empty pieces, so "DOMAIN\\name" and "\\\\DOMAIN\\name"
        /// both give ["DOMAIN","name"], while a bare "name" gives one piece and throws. Pieces past
        /// the second are returned but not used by the caller shown.
        /// </summary>
        private static string[] ParseDomainQualifiedName(string name, string parameterName)
        {
            var parts = name.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                throw new ArgumentException("Domain name not qualified:" + name, parameterName);
            }
            return parts;
        }


        /// <summary>
        /// Finds the account by sAMAccountName in the domain named before the backslash, and
        /// returns an empty list when the account is not found. Otherwise it reads each binary
        /// value of the attribute named by groupType as a SecurityIdentifier at offset 0.
        /// </summary>
        private List<SecurityIdentifier> GetUserGroupIds(string user, string groupType)
        {
            var parts = ParseDomainQualifiedName(user, "user");

            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, parts[0]))
                using (UserPrincipal usr = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, parts[1]))
                {
                    if (usr == null)
                        return new List<SecurityIdentifier>();
                    DirectoryEntry usingEntry = usr.GetUnderlyingObject() as DirectoryEntry;
                    // Asks the directory for this one attribute explicitly, so it is in the
                    // property cache before it is read, even if it isn't returned by default.
                    usingEntry.RefreshCache(new string[] { groupType });
                    return ((ICollection)usingEntry.Properties[groupType]).Cast<byte[]>().Select(sid => new SecurityIdentifier(sid, 0)).ToList();
                }
        }


        /// <summary>
        /// Builds the list of strings sent to the role procedure, replaces identity.Roles with the
        /// nRoleID values it returns, and then appends any provider roles that are not already in
        /// the list. Provider users take precedence over Windows groups. When neither source
        /// applies, an empty list goes to [Role].[ap_XL3_GetRoles].
        /// </summary>
        protected virtual void UpdateRoles(RepositoryIdentity identity)
        {
            List<string> RoleSids = new List<string>();

            string FunctionName = "[Role].[ap_XL3_GetRoles]";

            if ((_providerUser != null) && (!string.IsNullOrEmpty(_providerUser.MemberOf)))
            {
                // The provider's MemberOf is '~'-separated, so "a~b" gives ["a","b"]; the
                // well-known Authenticated Users SID is then added, and the by-path procedure is
                // used instead.
                RoleSids = _providerUser.MemberOf.Split('~').ToList();

                RoleSids.Add("S-1-5-11");
                FunctionName = "[Role].[ap_XL3_GetRolesByPath]";
            }
            else if (identity.UserIdentity is WindowsIdentity windowsIdentity)
            {
                // Groups can be null, which gives an empty list; the user's own SID is added so
                // that roles granted to the user directly also match.
                RoleSids = windowsIdentity.Groups?.Select(g => g.Value)?.ToList() ?? new List<string>();
                RoleSids.Add(identity.SID);
            }

            // The rows returned replace any earlier Roles list rather than adding to it.
            var roles = ExecuteProcedure(FunctionName, new object[,] { { "groups", CreateParameterTable(RoleSids) } });
            identity.Roles = new List<int>();
            foreach (DataRow row in roles.Rows)
                identity.Roles.Add((int)row["nRoleID"]);

            // Database roles come first and provider roles follow, with no duplicates; for
            // example, database roles [1,3] and provider roles [3,5] give [1,3,5].
            if (_providerUser != null)
            {
                foreach (int role in _providerUser.Roles)
                {
                    if (!identity.Roles.Contains(role))
                    {
                        identity.Roles.Add(role);
                    }
                }
            }

            // Runs after the merge, so a user with provider roles only still passes.
            if (identity.Roles.Count == 0 && UserMustHaveRoles)
            {
                throw new Exception("No website access");
            }
        }


        /// <summary>
        /// The order matters: licence check, then roles, then ValidateUser, then the check of the
        /// user ID. ValidateUser in role mode may depend on roles already being loaded, and the
        /// final check compares the ID that ValidateUser resolved with the one passed in.
        /// </summary>
        public SQLRepositoryController(string sqlConnectionString, RepositoryIdentity identity, bool fromService, bool useAppPoolIdentity, bool usePathsForLinks, SqlMode SqlMode, bool isNamedUser, int namedUserLimit, IdentityProviderUser providerUser) : base(identity, null, null)
        {
            SqlRepositoryMode = SqlMode;
            _connectionString = sqlConnectionString;
            _fromWebService = fromService;
            _useAppPoolIdentity = useAppPoolIdentity;
            _usePathsForLinks = usePathsForLinks;
            _providerUser = providerUser;
            int noOfUsers = 0;
            // The incoming ID is captured before ClearID so it can be compared afterwards; -1
            // stands for "none supplied".
            var userID = _userIdentity.HasUserID ? _userIdentity.UserID : -1;
            if (isNamedUser && !_fromWebService)
            {

                // Skipped for web-service callers. count(*) is a SQL int, so the cast holds; with
                // namedUserLimit 25, 25 rows pass and 26 rows throw.
                noOfUsers = (int)RunSql(_connectionString, "select count(*) from xl3users", new object[0, 0]).Rows[0][0];
                if (noOfUsers > namedUserLimit)
                {
                    throw new Exception("You have " + noOfUsers.ToString() + " users and are licensed for " + namedUserLimit.ToString());
                }
                // ValidateUser only looks the user up when the identity has no ID, so the ID is
                // cleared to make it resolve one from the SID.
                _userIdentity.ClearID();
            }
            // Roles already present on the identity are kept, so a reused identity skips the
            // directory and database lookups.
            if ((SqlRepositoryMode == SqlMode.RoleBased) && (identity.Roles == null))
            {
                UpdateRoles(identity);
            }

            ValidateUser(isNamedUser, namedUserLimit, noOfUsers);
            // Leave ID as is if already set.
            if (isNamedUser && userID != -1 && userID != _userIdentity.UserID)
            {
                // For example, a caller passes ID 7 but the SID resolves to 9: the ID is set back
                // to 7 and the constructor throws.
                _userIdentity.UserID = userID;
                throw new Exception("Invalid TalmeVio context");
            }
        }

        /// <summary>
        /// Set only by the longer constructor, so it is still null while the chained constructor
        /// runs ValidateUser. GetFolderID treats this value as the root folder (-1).
        /// </summary>
        string _repositoryRootMapped;
        private readonly bool _fromWebService;
        private readonly bool _useAppPoolIdentity;
        bool _usePathsForLinks;
        /// <summary>
        /// The mapped root with "\\__talmevio__\\__scheduling__" appended, for example "D:\\Repo"
        /// gives "D:\\Repo\\__talmevio__\\__scheduling__".
        /// </summary>
        readonly string _schedulingDirectoryMapped;

        /// <summary>
        /// Created only by the longer constructor. AddReport hands it the FormatSheet report of the
        /// TalmeVio folder instead of storing that report in SQL.
        /// </summary>
        NTFSRepositoryController _ntfsController;
        protected IdentityProviderUser _providerUser;

        /// <summary>
        /// Runs the whole chained constructor first (licence, roles and user validation), and only
        /// then sets the root-related fields.
        /// </summary>
        public SQLRepositoryController(string sqlConnectionString, RepositoryIdentity identity, bool fromService, bool useAppPoolIdentity, string repositoryRootMapped, bool usePathsForLinks, SqlMode SqlMode, bool isNamedUser, int validUserCount, IdentityProviderUser providerUser) :
            this(sqlConnectionString, identity, fromService, useAppPoolIdentity, usePathsForLinks, SqlMode, isNamedUser, validUserCount, providerUser)
        {
            _repositoryRootMapped = repositoryRootMapped;
            _schedulingDirectoryMapped = repositoryRootMapped + "\\__talmevio__\\__scheduling__";
            _ntfsController = new NTFSRepositoryController(repositoryRootMapped, "Repository", identity, null, false, null);
        }

        /// <summary>
        /// Returns the user reports folder path
        /// </summary>
        public override string UserReportsFolderPath
        {
            get
            {
                // Asks the database for the current user's personal folder, with -1 as the root to
                // search from, and returns the result as a string.
                return this.ExecuteProcedureWithResult(_connectionString, "ap_XL3_GetPersonalFolder", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nRootFolderID", -1 } }).ToString();
            }
        }

        /// <summary>
        /// Returns the current number of SQL Users
        /// </summary>
        public override int GetSQLUserCount()
        {
            // Counts the same xl3users table as the constructor's licence check, but loads every
            // row and counts them on the client.
            var a = RunSql(_connectionString, "select * from xl3users", new object[0, 0]);

            return a.Rows.Count;
        }
        /// <summary>
        /// Does nothing when the identity already has a user ID. Otherwise, in any mode whose value
        /// is not zero, or when a provider user is set, it first registers the user through
        /// AddUser. It then resolves the ID from the SID and throws if none is found.
        /// </summary>
        protected virtual void ValidateUser(bool isNamedUser, int validUserCount, int currentUserCount)
        {
            if (!_userIdentity.HasUserID)
            {
                if ((SqlRepositoryMode != 0) || _providerUser != null)
                {
                    string displayName = "";
                    string EmailAddress = "";

                    // Defaults to the account the process runs as; a provider user with a
                    // non-empty UserName overrides it.
                    string userName = Environment.UserName;
                    if (_providerUser != null)
                    {
                        displayName = _providerUser.DisplayName;
                        EmailAddress = _providerUser.Email;

                        if (!string.IsNullOrEmpty(_providerUser.UserName))
                        {
                            userName = _providerUser.UserName;
                        }

                        // A SID that is already present is kept; otherwise the provider user
                        // supplies one, which AddUser and the SID lookup below need.
                        if (string.IsNullOrEmpty(_userIdentity.SID))
                        {
                            _userIdentity.SetIdentity(_providerUser);
                        }
                    }
                    else if (string.Equals(ConfigurationManager.AppSettings["IsConnectedToAD"], Boolean.FalseString, StringComparison.OrdinalIgnoreCase))
                    {
                        displayName = Environment.UserName;
                    }
                    else
                    {
                        // If reading the current principal fails, the warning is logged and the
                        // account name is used as the display name, with an empty e-mail address.
                        try
                        {
                            using (dn.VerboseTimer("Getting UserPrincipal.Current"))
                            {
                                UserPrincipal me = UserPrincipal.Current;
                                displayName = me.DisplayName;
                                EmailAddress = me.EmailAddress;
                            }
                        }
                        catch (Exception ex)
                        {
                            dn.Warning(ex, "Error Getting UserPrincipal.Current");
                            displayName = Environment.UserName;
                        }
                    }
                    // The domain always comes from the process environment, even for provider
                    // users; the licence figures are passed through to AddUser.
                    AddUser(_userIdentity.SID, Environment.UserDomainName, userName, displayName, EmailAddress, isNamedUser, validUserCount, currentUserCount);
                }

                DataTable sqlData = null;
                if (!string.IsNullOrEmpty(_userIdentity.SID))
                {
                    // The "Y"/"N" flag tells the procedure whether the caller is the web service;
                    // with no SID the lookup is skipped and the throw below follows.
                    sqlData = this.ExecuteProcedure(_connectionString, "ap_Xl3_ValidateUserSID", new object[,] { { "@sid", _userIdentity.SID }, { "fromservice", _fromWebService ? "Y" : "N" } });
                    if (sqlData.Rows.Count > 0)
                    {
                        _userIdentity.UserID = ((int)((DataTable)sqlData).Rows[0]["nUserID"]);
                        // Service calls get a null DisplayName and no new SessionStart;
                        // interactive calls take the stored display name and start the session
                        // now.
                        if (!_fromWebService)
                        {
                            _userIdentity.DisplayName = ((DataTable)sqlData).Rows[0]["cDisplayName"].ToString();
                            _userIdentity.SessionStart = DateTime.Now;
                        }
                        else
                            _userIdentity.DisplayName = null;
                    }
                }

                if (!_userIdentity.HasUserID)
                {
                    throw new Exception("No access to website");
                }
            }
        }


        /// <summary>
        /// Decides whether the constructor loads roles, which schema Schema names, and whether
        /// ValidateUser registers users.
        /// </summary>
        public SqlMode SqlRepositoryMode { get; set; }


        const string _backupFilename = "origworkbook.xlsx";

        /// <summary>
        /// "[Role]" in role-based mode and "[dbo]" in every other mode.
        /// </summary>
        string Schema
        {
            get
            {
                if (SqlRepositoryMode == SqlMode.RoleBased)
                    return "[Role]";
                return "[dbo]";
            }
        }


        /// <summary>
        /// The file name without extension must parse as a GUID, as in the "&lt;guid&gt;.xl3mes"
        /// paths built by GetPublishedMessages. It returns null when the name does not parse or
        /// when no row comes back.
        /// </summary>
        public override byte[] GetPublishMessage(string path)
        {
            Guid msgGUID;
            if (Guid.TryParse(Path.GetFileNameWithoutExtension(path), out msgGUID))
            {
                var data = this.ExecuteProcedure("ap_XL3_GetMessage", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", msgGUID } });
                if (data.Rows.Count > 0)
                {
                    return (byte[])data.Rows[0]["data"];
                }
            }
            return null;
        }

        /// <summary>
        /// For targetType "R" the path must resolve to a report, which gives both the target and
        /// its folder. For any other type the folder ID serves as both. The CreateComments right is
        /// checked on the folder in both cases, and the method throws rather than returning a
        /// failure string.
        /// </summary>
        public override string PublishMessage(string path, string targetType, string Name, byte[] XmlFile)
        {
            int targetId;
            int folderId;
            if (targetType == "R")
            {
                var row = ParseReportID(path);
                if (row != null)
                {
                    targetId = (int)row["nReportID"];
                    folderId = (int)row["nFolderID"];
                }
                else
                    throw new Exception("invalid report");
            }
            else
            {
                targetId = folderId = GetFolderID(path);
            }

            if (!CanPerformAction(GetFolderAccessRight(folderId), RepositoryAction.CreateComments))
                throw new Exception("No permission to do this");

            this.ExecuteProcedure("ap_XL3_PublishMessage", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "ctargetype", targetType }, { "ntargetid", targetId }, { "cName", Name }, { "data", XmlFile } });
            return "OK";

        }

        /// <summary>
        /// Lists workbook files in the folder without recursion. For each one that resolves to a
        /// report and grants ViewComments, it attaches one RepositoryFile per stored message. This
        /// costs two procedure calls per file.
        /// </summary>
        public override RepositoryFolder GetPublishedMessages(string folder)
        {
            var folderPath = GetRepositoryLayout(new string[] { "*.xml" }, folder, false);
            foreach (var file in folderPath.Files)
            {
                var row = ParseReportID(file.Path);
                if (row != null && CanPerformAction(file.AccessRight, RepositoryAction.ViewComments))
                {
                    int reportID = (int)row["nReportID"];
                    var data = this.ExecuteProcedure("ap_XL3_GetMessages", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "cTargetType", 'R' }, { "ntargetid", reportID } });
                    foreach (DataRow msgRow in data.Rows)
                    {
                        RepositoryFile msg = new RepositoryFile();
                        ((PublishInfo)msg).Name = GetString(msgRow["cName"]);
                        // The GUID path built here is what GetPublishMessage parses back.
                        msg.Path = ((Guid)msgRow["uniqueid"]).ToString() + ".xl3mes";
                        file.Messages.Add(msg);

                    }
                }
            }

            return folderPath;
        }


        /// <summary>
        /// Patterns other than the three listed are ignored, so an empty or unknown set yields
        /// subfolders but no files. The folder's own right comes from the special-permissions
        /// procedure and defaults to "R" when it returns no row.
        /// </summary>
        public override RepositoryFolder GetRepositoryLayout(string[] FileTypes, string Directory, bool Recursive)
        {
            RepositoryFolder repFolder = new RepositoryFolder();

            // Only fetch the requested filetypes
            int parentID = GetFolderID(Directory);

            List<FileFormats> filetypes = new List<FileFormats>();

            foreach (string ft in FileTypes)
            {
                switch (ft)
                {
                    case "*.xml":
                        filetypes.Add(FileFormats.Workbook);
                        break;
                    case "*.xl3ab":
                        filetypes.Add(FileFormats.Analyticsbook);
                        break;
                    case "*.url":
                        filetypes.Add(FileFormats.Url);
                        break;
                }
            }

            var nParentID = parentID == -1 ? -1 : parentID;

            var rights = ExecuteProcedureWithRole("ap_XL3_GetSpecialFolderPermissions", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nFolderID", nParentID } });
            if (rights.Rows.Count > 0)
            {
                repFolder.AccessRight = GetString(rights.Rows[0]["cAccessRight"]);
            }
            else
                repFolder.AccessRight = "R";

            PopulateFolder(repFolder, parentID, Recursive, filetypes.ToArray());
            return repFolder;
        }



        /// <summary>
        /// Resets folder.Path to the numeric ID, then makes a subfolder for each "F" row and a
        /// RepositoryFile for each other row whose format was requested. With recursive set, it
        /// descends depth-first with one procedure call per folder.
        /// </summary>
        protected virtual void PopulateFolder(RepositoryFolder folder, int nParentID, bool recursive, params FileFormats[] filetypes)
        {
            folder.Path = nParentID.ToString();
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_GetRepositoryFolderContents", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nFolderID", nParentID } });
            foreach (DataRow row in dt.Rows)
            {
                string cType = row["cType"].ToString();
                int rowID = (int)row["nID"];
                string name = row["cName"].ToString();
                string accessRight = row["cAccessRight"].ToString();

                if (cType == "F")
                {
                    // Folder
                    RepositoryFolder subFolder = new RepositoryFolder();
                    subFolder.Name = name;
                    subFolder.Path = rowID.ToString();
                    subFolder.AccessRight = accessRight;

                    // The personal-folder and colour columns are optional, so result sets without
                    // them still load.
                    if (dt.Columns.Contains("cIsPersonalFolder"))
                    {
                        subFolder.IsPersonalFolder = IsTrue(row["cIsPersonalFolder"]);
                    }

                    folder.SubFolders.Add(subFolder);

                    if (recursive)
                        PopulateFolder(subFolder, rowID, recursive, filetypes);

                    if (dt.Columns.Contains("nBackColour") && dt.Columns.Contains("nForeColour"))
                    {
                        int? backColourRaw = GetOptionalInt(row["nBackColour"]);
                        int? foreColourRaw = GetOptionalInt(row["nForeColour"]);
                        if (backColourRaw != null)
                        {
                            // Colours are stored as ARGB integers and rendered as HTML without the
                            // alpha byte; for example, 16711680 (0x00FF0000) becomes "#FF0000".
                            Color backColour = Color.FromArgb((int)backColourRaw);
                            subFolder.BackColour = ColorTranslator.ToHtml(backColour);
                        }
                        if (foreColourRaw != null)
                        {
                            Color foreColour = Color.FromArgb((int)foreColourRaw);
                            subFolder.ForeColour = ColorTranslator.ToHtml(foreColour);
                        }
                    }
                }
                else
                {
                    // Legacy "XLS" and "XLSX" rows count as workbooks, so the "*.xml" pattern
                    // includes them.
                    FileFormats fileType = FileFormat.GetFileFormat(cType);
                    if (cType == "XLS" || cType == "XLSX")
                        fileType = FileFormats.Workbook;

                    if (filetypes.Contains(fileType))
                    {
                        // Files - Get Preview Information too
                        RepositoryFile repFile = CreateRepoFile(row, fileType);

                        folder.Files.Add(repFile);
                    }
                }
            }
        }

        internal static bool IsSharePointURL(string path)
        {
            return (path.ToLower().StartsWith("http://") || path.ToLower().StartsWith("https://"));
        }

        /// <summary>
        /// Returns the stored full path for the report's unique ID, or null when no row is visible
        /// to the current user.
        /// </summary>
        protected virtual string GetReportPath_Core(string uniqueID)
        {
            var dt = ExecuteProcedureWithRole("ap_XL3_GetReportPath", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", uniqueID } });
            if (dt.Rows.Count > 0)
            {
                return GetString(dt.Rows[0]["cFullPath"]);
            }
            return null;
        }

        /// <summary>
        /// The revision is parsed but dropped, and forward slashes become backslashes, so
        /// "Sales/Q1/Report" gives "Sales\\Q1\\Report"; an empty or missing path gives null.
        /// </summary>
        public override string GetFullReportPath(string report)
        {
            string uniqueID;
            int revision;
            GetReportIDwithRevision(report, out uniqueID, out revision);
            var path = GetReportPath_Core(uniqueID);
            //either return the full path to the report or null
            if (!path.IsNullOrEmpty())
                return path.Replace('/', '\\');
            return null;
        }

        /// <summary>
        /// With UsePathsForLinks set, a stored URL is returned unchanged and any other stored path
        /// gets the format's extension. When the option is off, or no path is stored, the result is
        /// the unique ID plus that extension.
        /// </summary>
        private string GetReportPath(string uniqueID, FileFormats fileType)
        {
            if (_usePathsForLinks)
            {
                var path = GetReportPath_Core(uniqueID);
                if (path != null)
                {
                    if (IsSharePointURL(path))
                        return path;

                    return GetString(path + "." + FileFormat.GetFileExtension(fileType));
                }
            }

            return uniqueID + "." + FileFormat.GetFileExtension(fileType);
        }

        public override void ApproveItem(string path)
        {
            var result = ParseReportID(path);
            this.ExecuteProcedure(_connectionString, "ap_XL3_ApproveReport", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportID", result["nReportID"] }, { "nRoles", CreateParameterTable(_userIdentity.Roles) } });
        }

        /// <summary>
        /// Path and FileName get the same value from GetReportPath. A URL file also downloads the
        /// report content to read its address, which is one extra call per URL file. nMaxRevision
        /// and preview are read only when those columns exist, and dtCreated only when it is not
        /// DBNull.
        /// </summary>
        private RepositoryFile CreateRepoFile(DataRow row, FileFormats fileType)
        {
            RepositoryFile repFile;
            var repPath = GetReportPath(row["uniqueID"].ToString(), fileType);

            //create the appropriate rep file object
            if (fileType == FileFormats.Url)
                repFile = new RepositoryUrlFile() { Url = GetUrlFileAddress(repPath) };
            else
                repFile = new RepositoryFile();

            ((PublishInfo)repFile).Name = row["cName"].ToString();
            repFile.Path = repPath;
            repFile.FileName = repFile.Path;
            repFile.AccessRight = row["cAccessRight"].ToString();
            repFile.LatestRevision = GetInt(row["nLatestRevision"]);
            if (row.Table.Columns.Contains("nMaxRevision"))
                repFile.MaxRevision = GetInt(row["nMaxRevision"]);
            if (row["dtCreated"] is DateTime)
                ((PublishInfo)repFile).DatePublished = (DateTime)row["dtCreated"];
            ((PublishInfo)repFile).PublishedBy = row["cPublishedBy"].ToString();
            ((PublishInfo)repFile).Description = row["cComment"].ToString();
            if (row.Table.Columns.Contains("preview") && row["preview"] is byte[])
                repFile.Preview = (byte[])row["preview"];
            return repFile;
        }

        /// <summary>
        /// Returns an empty RepositoryFile rather than null when the path does not resolve, and
        /// always builds the result as a workbook.
        /// </summary>
        public override RepositoryFile LoadReport(string Path)
        {
            RepositoryFile repFile = new RepositoryFile();
            var row = ParseReportID(Path);
            if (row != null)
            {
                int reportID = (int)row["nReportID"];

                var dt = this.ExecuteProcedure(_connectionString, "ap_XL3_GetReportInformation", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportID", reportID } }, "Information");

                if (dt.Rows.Count > 0)
                {
                    repFile = CreateRepoFile(dt.Rows[0], FileFormats.Workbook);
                }
            }
            return repFile;
        }

        public override List<string> SearchRepository(string matchString)
        {
            var list = new List<string>();
            var dt = this.ExecuteProcedureWithRole("ap_XL3_SearchReports", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "cMatchString", matchString } });
            foreach (DataRow row in dt.Rows)
            {
                // Only the first column of each matching row is returned.
                list.Add(row[0].ToString());
            }
            return list;
        }

        /// <summary>
        /// A URL link is stored as the report's own data, as for GetUrlFileAddress.
        /// </summary>
        public override string GetUrlReportLink(string FilePath)
        {
            return GetUrlFileAddress(FilePath);
        }

        /// <summary>
        /// The repository paths of the files directly in the folder that match any of the patterns.
        /// </summary>
        public override string[] GetFiles(string Path, string[] SearchPatterns)
        {
            return GetRepositoryLayout(SearchPatterns, Path, false).Files.Select(f => f.Path).ToArray();
        }

        /// <summary>
        /// Preview items and images are kept in their own tables and removed with their reports,
        /// so there is nothing left over to clear in SQL.
        /// </summary>
        public override void ClearOldPreviewItems(int ageInDays)
        {
        }

        public override void DeleteUnusedImages()
        {
        }

        /// <summary>
        /// Decodes the first entry that the download dictionary yields as UTF-8 text; the backup
        /// entry is never included. Returns null when the report has no stored files.
        /// </summary>
        public override string GetUrlFileAddress(string Path)
        {
            var data = DownloadReport(Path);
            if (data.Count > 0)
            {
                return Encoding.UTF8.GetString(data.First().Value);
            }
            return null;
        }

        /// <summary>
        /// Returns the details row for a report path, or null when the ID part is not a GUID or no
        /// row is visible to the user.
        /// </summary>
        private DataRow ParseReportID(string path)
        {
            string report;
            int rev;
            GetReportIDwithRevision(path, out report, out rev);

            Guid guid;
            if (Guid.TryParse(report, out guid))
            {
                var table = this.ExecuteProcedure(_connectionString, "ap_XL3_GetReportDetails", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", report } });
                if (table.Rows.Count > 0)
                {
                    return table.Rows[0];
                }
            }
            return null;
        }

        /// <summary>
        /// The checks run in order: an empty path or the mapped root gives -1, and a name ending in
        /// a special folder gives -2 to -6. A numeric string is used as an ID, so "17" gives 17. A
        /// report path gives its containing folder, and any other path is looked up by name. The
        /// method throws when nothing matches.
        /// </summary>
        protected int GetFolderID(string folder)
        {
            if (string.IsNullOrEmpty(folder) || folder == _repositoryRootMapped)
                return -1;
            // EndsWith means any path ending in a special folder name maps to that special ID,
            // however deep it sits.
            if (folder.EndsWith(PreviewFolder, StringComparison.InvariantCultureIgnoreCase))
                return -2;
            if (folder.EndsWith(PublishedTemplateWorkbooksFolder, StringComparison.InvariantCultureIgnoreCase))
                return -4;
            if (folder.EndsWith(PublishedGridsFolder, StringComparison.InvariantCultureIgnoreCase))
                return -5;
            if (folder.EndsWith(PublishedConnectionsFolder, StringComparison.InvariantCultureIgnoreCase))
                return -3;
            if (folder.EndsWith(PublishedSqlQueriesFolder, StringComparison.InvariantCultureIgnoreCase))
                return -6;
            int nFolderID;
            if (int.TryParse(folder, out nFolderID))
                return nFolderID;

            var row = ParseReportID(folder);
            if (row != null)
            {
                return (int)row["nFolderID"];
            }

            int? folderId = GetFolderFromPath(folder);
            if (folderId != null)
                return Convert.ToInt32(folderId);
            throw new Exception("Invalid destination");
        }


        /// <summary>
        /// The FormatSheet report in the TalmeVio folder is handed to the NTFS controller. Any
        /// other report is stored through ap_XL3_AddReport, with its description and the images it
        /// uses taken from the XML. The method returns "&lt;uniqueID&gt;.wbsql", or just ".wbsql"
        /// if the insert returns no row.
        /// </summary>
        public override string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            if (Folder == TalmeVioFolder && ReportName == "FormatSheet")
            {
                return _ntfsController.AddReport(Folder, ReportName, IsXlsx, excel, xml, css);
            }

            int folderID = GetFolderID(Folder);
            string uniqueID = "";

            // Read the XML and extract info

            XmlDocument d = new XmlDocument();
            d.XmlResolver = null;
            MemoryStream X = new MemoryStream(xml);
            // DTDs are ignored and no resolver is set, so loading the XML fetches nothing
            // external.
            d.Load(new XmlTextReader(X) { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var imgs = RepositoryController.GetUsedImages(d);

            string desc = "";
            // A missing /book/publishinfo/desc node throws on InnerText and leaves the description
            // empty.
            try
            {
                desc = d.SelectSingleNode("/book/publishinfo/desc").InnerText;
            }
            catch { }

            // A null css is sent as an empty array.
            var dt = this.ExecuteProcedure(_connectionString, "ap_XL3_AddReport", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nFolderID", folderID }, { "cName", ReportName }, { "cIsXLSX", IsXlsx ? "Y" : "N" }, { "excel", excel }, { "xml", xml }, { "css", ((css == null) ? new byte[0] : css) }, { "cDesc", desc }, { "nRoles", CreateParameterTable(_userIdentity.Roles) } });
            if (dt.Rows.Count > 0)
            {
                uniqueID = dt.Rows[0]["uniqueID"].ToString();

                int nReportID = (int)dt.Rows[0]["nReportID"];
                int revision = (int)dt.Rows[0]["nRevision"];


                // Each image name found in the XML is linked to the new report and revision
                // returned by the insert.
                foreach (string img in imgs)
                {
                    this.ExecuteProcedure(_connectionString, "ap_XL3_AddReportImage", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "cName", img }, { "nReportID", nReportID }, { "nRevision", revision } });
                }

                OnRepositoryChanged(uniqueID);
            }

            return uniqueID + ".wbsql";
        }


        /// <summary>
        /// Stores the file under the fixed backup name on the given revision, or on the latest
        /// revision when the path carries none (-1). Any exception, including one from a path that
        /// does not resolve, gives false.
        /// </summary>
        public override bool AddBackup(string path, byte[] backupFile)
        {
            try
            {
                string report;
                int rev;
                GetReportIDwithRevision(path, out report, out rev);

                var data = ParseReportID(path);
                ExecuteProcedure("ap_XL3_AddReportFile", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportid", (int)data["nReportID"] }, { "nRevision", (rev == -1) ? (int)data["nLatestRevision"] : rev }, { "cname", _backupFilename }, { "data", backupFile } });
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Needs the import/export right. It downloads with the backup entry included and returns
        /// null when that right or entry is missing.
        /// </summary>
        public override byte[] GetBackup(string path)
        {
            if (CanImportExportRepository())
            {
                var dict = DownloadReport(path, true);
                if (dict.ContainsKey(_backupFilename))
                {
                    return dict[_backupFilename];
                }
            }
            return null;
        }

        /// <summary>
        /// The public overload always leaves out the backup entry.
        /// </summary>
        public override Dictionary<string, byte[]> DownloadReport(string path)
        {
            return DownloadReport(path, false);
        }

        /// <summary>
        /// Does nothing when the path does not resolve to a report.
        /// </summary>
        public override void AddUserReportFile(string reportPath, string filename, byte[] data)
        {
            var row = ParseReportID(reportPath);
            if (row != null)
            {
                int reportID = (int)row["nReportID"];

                this.ExecuteProcedure(_connectionString, "ap_XL3_AddUserReportFile", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportID", reportID }, { "name", filename }, { "data", data } });
            }
        }

        /// <summary>
        /// Throws when the ID part of the path is not a GUID. A revision of -1 is sent as null.
        /// Entries are keyed by cName, so a name returned twice would make Dictionary.Add throw,
        /// and the backup entry is kept only when forbackup is true.
        /// </summary>
        protected virtual Dictionary<string, byte[]> DownloadReport(string path, bool forbackup)
        {
            dn.Debug("Downloading report {path} (for backup = {forBackup})", path, forbackup);
            string report;
            int rev;
            GetReportIDwithRevision(path, out report, out rev);

            dn.Debug("Using {reportId} revision {revision}", report, rev);

            Guid guid;
            if (!Guid.TryParse(report, out guid))
            {
                throw new Exception("Invalid report " + path);
            }

            var dt = ExecuteProcedureWithRole("ap_XL3_ViewReport", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "reportid", report }, { "revision", (rev == -1) ? null : (object)rev } });

            Dictionary<string, byte[]> a = new Dictionary<string, byte[]>();
            foreach (DataRow row in dt.Rows)
            {
                string name = row["cName"].ToString();
                if (forbackup || (name != _backupFilename))
                {
                    a.Add(name, (byte[])row["oData"]);
                }
            }
            return a;
        }
    }

}
