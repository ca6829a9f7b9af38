/*
 * Maps repository path operations onto a tenant-scoped folder and file store (the structure
 * provider) and a blob store, both reached through the same lazily initialised session. Most
 * implemented operations first run a tenant-wide role check. They then split their path into a
 * folder type and a path relative to that type's root with TryParseRepositoryDirectory, resolve
 * folders or files through the structure provider, and read or write content through the blob
 * provider. The first access to either provider, or to the tenant name, runs EnsureInitialized
 * once, which validates the user's ticket and resolves and prepares the tenant before any provider
 * call. Report content is stored as a zip blob, and its blob reference also locates a sibling
 * backup blob. Many contract members throw NotImplementedException or return empty results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using TalmeVio.Core.Interop;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Identity.Dorrilia;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Repository;
using TalmeVio.Web.Core;
using TalmeVio.Web.Repository.Sql;

namespace TalmeVio.Web.Repository
{
    /// <summary>
    /// One instance serves the single provider user passed to its constructor, along with that
    /// user's lazily resolved tenant.
    /// </summary>
    public class DorriliaRepositoryController : RepositoryController
    {
        /// <summary>
        /// The signed-in user; its Ticket is validated during initialization, and the object itself
        /// is passed to the tenant lookup and to every authorization call.
        /// </summary>
        protected IdentityProviderUser _providerUser;
        /// <summary>
        /// Guards the one-time setup in EnsureInitialized so concurrent first calls on the same
        /// instance run it only once.
        /// </summary>
        protected readonly object _initLock;
        /// <summary>
        /// Becomes true only after every setup step has succeeded, so an exception during setup
        /// leaves it false and the next provider access retries the whole setup.
        /// </summary>
        protected bool _initialized;
        private readonly ITokenValidator _tokenValidator;
        /// <summary>
        /// Resolved through the service locator when the instance is created; it records blob
        /// deletions that fail.
        /// </summary>
        private readonly TalmeVio.ITalmeVioLogger _logger = TalmeVio.ServiceProvider.Current.GetInstance<TalmeVio.ITalmeVioLogger>();
        /// <summary>
        /// Held directly, but the rest of the class reads both providers through the properties
        /// below, which run initialization first.
        /// </summary>
        private IRepositoryStructureProvider _repoStructureProvider;
        private IBlobStorageProvider _blobStorageProvider;
        /// <summary>
        /// Filled by EnsureInitialized and read through TenantName, so no caller sees it before
        /// setup has run.
        /// </summary>
        protected string _tenantName;

        // Resource type string passed to the IAuthorizationProvider when checking permissions.
        private const string RES_TYPE_AXL_REPO_OBJ = "AXL_REPOSITORY_OBJECT";

        /// <summary>
        /// Maps a path's first segment to its folder type, ignoring case, so "__GRIDS__/x" and
        /// "__grids__/x" resolve alike. It must stay the inverse of FolderTypeToRootSegment, or
        /// parsed paths and search output would disagree on roots.
        /// </summary>
        static readonly Dictionary<string, RepositoryFolderType> RootSegmentToFolderType =
            new Dictionary<string, RepositoryFolderType>(StringComparer.OrdinalIgnoreCase)
            {
                { "__reports__",             RepositoryFolderType.Reports },
                { "__grids__",               RepositoryFolderType.Grids },
                { "__connections__",         RepositoryFolderType.Connections },
                { "__templateworkbooks__",   RepositoryFolderType.Templates },
                { "__sqlqueries__",          RepositoryFolderType.SqlQueries },
                { "__powerpointtemplates__", RepositoryFolderType.PowerPointTemplates },
                { "__messages__",            RepositoryFolderType.Messages },
                { "__images__",              RepositoryFolderType.Images },
                { "__preview__",             RepositoryFolderType.Preview },
                { "__userfolders__",         RepositoryFolderType.UserFolders },
            };

        /// <summary>
        /// Supplies the root segment that SearchRepository prefixes to results; GetTypeRootSegment
        /// throws for any type missing from this map.
        /// </summary>
        static readonly Dictionary<RepositoryFolderType, string> FolderTypeToRootSegment =
            new Dictionary<RepositoryFolderType, string>
            {
                { RepositoryFolderType.Reports,            "__reports__" },
                { RepositoryFolderType.Grids,              "__grids__" },
                { RepositoryFolderType.Connections,        "__connections__" },
                { RepositoryFolderType.Templates,          "__templateworkbooks__" },
                { RepositoryFolderType.SqlQueries,         "__sqlqueries__" },
                { RepositoryFolderType.PowerPointTemplates,"__powerpointtemplates__" },
                { RepositoryFolderType.Messages,           "__messages__" },
                { RepositoryFolderType.Images,             "__images__" },
                { RepositoryFolderType.Preview,            "__preview__" },
                { RepositoryFolderType.UserFolders,        "__userfolders__" },
            };
        /// <summary>
        /// With this fixed to true, StringCompare always uses the Windows shell's logical
        /// comparison, which ignores case and compares digit runs by value, so "Report2" sorts
        /// before "Report10".
        /// </summary>
        const bool UseLogicalStringComparer = true;
        private static Func<string, string, int> StringCompare { get => UseLogicalStringComparer ? DllImports.StrCmpLogicalW : (Func<string, string, int>)string.Compare; }

        /// <summary>
        /// Optional dependencies fall back to the service locator or to a new
        /// DorriliaTokenValidator. Nothing is validated here: ticket checks and tenant setup wait
        /// until the first provider access.
        /// </summary>
        internal DorriliaRepositoryController(
            RepositoryIdentity identity,
            IdentityProviderUser providerUser,
            IRepositoryStructureProvider repoStructureProvider = null,
            IBlobStorageProvider blobStorageProvider = null,
            ITokenValidator tokenValidator = null)
            : base(identity)
        {
            _initLock = new object();
            _providerUser = providerUser;
            _repoStructureProvider = repoStructureProvider ?? ServiceProvider.Current.GetInstance<IRepositoryStructureProvider>();
            _blobStorageProvider = blobStorageProvider ?? ServiceProvider.Current.GetInstance<IBlobStorageProvider>();
            _tokenValidator = tokenValidator ?? new DorriliaTokenValidator();
        }

        /// <summary>
        /// Runs ticket validation, tenant lookup and tenant setup in that order, because the tenant
        /// is looked up only for a user whose ticket passed, and setup needs the name just found.
        /// It reads the fields rather than the properties, since the properties would call this
        /// method again before _initialized is set. Exceptions reach whoever touched the property
        /// that triggered setup.
        /// </summary>
        protected virtual void EnsureInitialized()
        {
            // Quick check without lock
            if (_initialized) return;

            // Double-checked locking with proper memory barrier
            lock (_initLock)
            {
                // Check again inside lock
                if (_initialized) return;

                _tokenValidator.ValidateToken(AppSettings.Dorrilia.Environment, _providerUser.Ticket);
                _tenantName = _tenantProvider.GetActiveTenantName(_providerUser);
                _repoStructureProvider.EnsureTenantInitialized(_tenantName, CurrentUser);
                // Set last, so a failure in any earlier step leaves the instance uninitialized and
                // the next access starts over.
                _initialized = true;
            }
        }

        /// <summary>
        /// Structure calls outside EnsureInitialized all go through this property, so the first of
        /// them also performs ticket validation and tenant setup.
        /// </summary>
        protected IRepositoryStructureProvider RepoStructureProvider
        {
            get
            {
                EnsureInitialized();
                return _repoStructureProvider;
            }
        }

        /// <summary>
        /// Same lazy setup as RepoStructureProvider, so blob operations never run before the tenant
        /// has been prepared.
        /// </summary>
        protected IBlobStorageProvider BlobStorageProvider
        {
            get
            {
                EnsureInitialized();
                return _blobStorageProvider;
            }
        }

        /// <summary>
        /// CheckGenericPermissionsForRole reads this property, so in practice the first permission
        /// check is what triggers initialization.
        /// </summary>
        protected string TenantName
        {
            get
            {
                EnsureInitialized();
                return _tenantName;
            }
        }

        /// <summary>
        /// Used for audit fields such as creator and modifier: UserName, else Email, else the
        /// literal "unknown". Reading it does not trigger initialization.
        /// </summary>
        protected string CurrentUser => _providerUser.UserName ?? _providerUser.Email ?? "unknown";

        #region Functions to be implemented for Dorrilia

        public override string UserReportsFolderPath => throw new NotImplementedException();

        /// <summary>
        /// Maps a repository action to the operation name the authorization provider checks. Any
        /// action other than Read, Write or Modify throws ArgumentOutOfRangeException before
        /// authorization is consulted.
        /// </summary>
        private string GetDorriliaOperation(RepositoryAction action)
        {
            switch (action)
            {
                case RepositoryAction.Read:
                    return "READ";
                case RepositoryAction.Write:
                    return "CREATE";
                case RepositoryAction.Modify:
                    return "UPDATE";
                default:
                    throw new ArgumentOutOfRangeException(nameof(action));
            }
        }

        /// <summary>
        /// Checks the user's role for the operation across the whole tenant, not for a particular
        /// item. A missing authorization provider raises InvalidOperationException and a refusal
        /// raises UnauthorizedAccessException. The operation name is resolved first, so an
        /// unsupported action fails before either check.
        /// </summary>
        private void CheckGenericPermissionsForRole(RepositoryAction action)
        {
            var operation = GetDorriliaOperation(action);
            if (_authProvider == null)
                throw new InvalidOperationException("No IAuthorizationProvider is registered.");

            if (!_authProvider.IsAuthorized(_providerUser, TenantName, RES_TYPE_AXL_REPO_OBJ, operation))
                throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Delegates to the tenant-wide role check, so the outcome is the same whichever folder is
        /// passed.
        /// </summary>
        private void CheckPermissionOnFolder(RepositoryAction action, string folder)
        {
            CheckGenericPermissionsForRole(action);
        }

        // Replicates the logic in API.Repository.ToolProvider.RepositoryController.FileTypeConversion
        internal static string ConvertFileType(string type)
        {
            // A null or empty type throws. This also applies to a GetRepositoryLayout pattern that
            // was only "*", because the asterisks are stripped before this call.
            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentException("Type cannot be null or empty.", nameof(type));
            }

            // Example: ".xml" keeps its dot and becomes "." plus the workbook extension, while
            // "xml" gets no added dot. The comparison is case-sensitive, so ".XML" and every other
            // type come back unchanged.
            var prefix = type[0] == '.' ? "." : string.Empty;
            if (type.TrimStart('.') == "xml")
            {
                return prefix + Model.PublishedFiles.FileFormat.GetFileExtension(FileFormats.Workbook);
            }

            return type;
        }

        // Gets a Recursive structure formed of connected repository folders and its reports
        // Adapted from API.Repository.ToolProvider.RepositoryController.GetRepositoryLayout
        public override RepositoryFolder GetRepositoryLayout(string[] FileTypes, string Directory, bool Recursive)
        {
            // The role check comes first, then the path is split into folder type and
            // type-relative path; a plain path such as "Sales/Q1" is read as a Reports path.
            CheckPermissionOnFolder(RepositoryAction.Read, Directory);

            TryParseRepositoryDirectory(Directory, out RepositoryFolderType folderType, out string relativePathFromTypeRoot);

            // Each pattern is normalised to "*" plus its converted extension: "*.xml" becomes
            // ".xml", then the workbook extension with its dot, then gets "*" prefixed again,
            // while "*.wbsql" stays "*.wbsql". A null FileTypes gives an empty list, which means
            // every file is returned.
            var extensions = FileTypes == null
                ? new List<string>()
                : FileTypes
                    .Select(t => t.TrimStart('*'))
                    .Select(ConvertFileType)
                    .Select(t => "*" + t)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .ToList();

            // Recursive asks for the whole subtree below the folder, otherwise only its direct
            // children. Either way the rows come back flat and are linked into a tree by
            // BuildRepositoryLayoutFromRows.
            var folders = Recursive
                ? RepoStructureProvider.GetDescendants(folderType, relativePathFromTypeRoot)
                : RepoStructureProvider.GetSubfolders(folderType, relativePathFromTypeRoot);

            return BuildRepositoryLayoutFromRows(Directory, Recursive, folders, extensions);
        }

        /// <summary>
        /// Turns flat folder rows into a RepositoryFolder tree rooted at the queried directory,
        /// then attaches files to their folders and sorts the tree. The root's Path is the caller's
        /// directory string as given, and every child Path is built from it with CombinePath, so
        /// returned paths keep the caller's prefix.
        /// </summary>
        private RepositoryFolder BuildRepositoryLayoutFromRows(
            string directory,
            bool recursive,
            IEnumerable<FolderDto> folders,
            List<string> filePatterns)
        {
            var rootFolder = new RepositoryFolder
            {
                Name = string.Empty,
                Path = directory ?? string.Empty
            };

            // Materialised once because the rows are sorted, scanned for their minimum depth and
            // reused for the file query's folder IDs.
            var folderList = folders.ToList();
            // folderByPath links a row to its parent by PathString using ordinal, case-sensitive
            // keys; folderById links each file to its folder node.
            var folderByPath = new Dictionary<string, RepositoryFolder>(StringComparer.Ordinal);
            var folderById = new Dictionary<int, RepositoryFolder>();

            // Parent first: sort by depth ascending
            folderList.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            // When not recursive, the API returns the queried folder's children. The first (shallowest)
            // folder's parent is the queried folder — use it as base and only add folders whose parent is in the map,
            // so we never add the queried folder itself twice.
            var minDepth = folderList.Count == 0 ? 0 : folderList.Min(f => f.Depth);

            // The depth sort puts each parent before its children, so the parent lookup can
            // succeed. Example with directory "__reports__": row "/Sales/" at the minimum depth
            // becomes a top-level node with Path "__reports__/Sales", and row "/Sales/Q1/"
            // computes parent key "/Sales/", finds that node and gets Path "__reports__/Sales/Q1".
            foreach (var row in folderList)
            {
                var node = new RepositoryFolder
                {
                    Name = row.Name,
                    BackColour = row.BackColour,
                    ForeColour = row.ForeColour
                };

                // Registered before its parent lookup, which is harmless because a row's own key
                // is never its parent key. A duplicate PathString or FolderID overwrites the
                // earlier map entry, but both nodes stay in the tree.
                folderByPath[row.PathString] = node;
                folderById[row.FolderID] = node;

                var parentPathString = GetParentPathString(row.PathString);
                // Every row at the shallowest depth hangs directly under the root, whatever its
                // stored parent is.
                if (row.Depth == minDepth)
                {
                    // First-level folders in this response
                    node.Path = CombinePath(directory, row.Name);
                    rootFolder.SubFolders.Add(node);
                }
                else if (folderByPath.TryGetValue(parentPathString, out var parent))
                {
                    // The path grows from the parent's already computed Path, which is why parents
                    // must be processed first.
                    node.Path = CombinePath(parent.Path, row.Name);
                    parent.SubFolders.Add(node);
                }
                else
                {
                    // Parent not in our map (e.g. when not recursive the queried folder's children) —
                    // treat as first-level under the queried folder.
                    node.Path = CombinePath(directory, row.Name);
                    rootFolder.SubFolders.Add(node);
                }
            }

            // Add the root folder's own files (direct files, not from subfolders).
            // When not recursive, the API returns the queried folder's children only, so we also need to
            // resolve the queried folder and add its direct files.
            TryParseRepositoryDirectory(directory, out var rootFolderType, out var rootPathInTypeRoot);
            // The queried folder is looked up separately because the rows hold only folders below
            // it; its FolderID identifies the root's direct files.
            var queriedFolder = RepoStructureProvider.GetFolderByPath(rootFolderType, rootPathInTypeRoot);
            var folderIdsForFiles = new[] { queriedFolder.FolderID };
            // A non-recursive call loads only the queried folder's own files, so child nodes come
            // back with empty file lists. A recursive call also loads files for every returned
            // folder.
            if (recursive)
            {
                folderIdsForFiles = folderIdsForFiles.Concat(folderList.Select(f => f.FolderID)).ToArray();
            }

            // Query files with extension filter if available, otherwise get all files
            var fileExtensionFilter = GetSingleExtensionFilter(filePatterns);
            // A single "*.ext" pattern is handed to the provider as an extension filter. With a
            // null filter the provider returns all files of those folders.
            var files = RepoStructureProvider.GetFilesInFolders(folderIdsForFiles, fileExtensionFilter);

            // Files are filtered here only when there is no pushed-down filter but there are
            // patterns, for example "*.wbsql" and "*.xlsx" together. A single-pattern result is
            // taken as already filtered.
            foreach (var file in files)
            {
                // Always apply pattern filtering when available (handles multiple patterns)
                if (fileExtensionFilter == null && filePatterns.Count > 0 &&
                    !MatchesAnyPattern(file.FileName, filePatterns))
                {
                    continue;
                }

                // Direct files go on the root node and files of known folders go on that folder's
                // node. A file whose FolderID matches neither is skipped.
                if (file.FolderID == queriedFolder.FolderID)
                {
                    // Direct file in the queried folder
                    var repositoryFile = MapToRepositoryFile(file, rootFolder.Path);
                    rootFolder.Files.Add(repositoryFile);
                }
                else if (folderById.TryGetValue(file.FolderID, out var folderNode))
                {
                    var repositoryFile = MapToRepositoryFile(file, folderNode.Path);
                    folderNode.Files.Add(repositoryFile);
                }
            }

            // Sorting runs after all nodes are filled, so subfolders and files at every level end
            // up in logical name order.
            SortRepositoryFolderTree(rootFolder);

            return rootFolder;
        }

        /// <summary>
        /// Returns the single extension filter string (e.g. ".wbsql") if exactly one pattern exists,
        /// otherwise null. SQL handles exact extension matching via EndsWith;
        /// full pattern filtering (including multi-pattern) is done in C# after query.
        /// </summary>
        internal static string GetSingleExtensionFilter(List<string> patterns)
        {
            // Example: ["*.wbsql"] gives ".wbsql" and ["*.a", "*.b"] gives null. A lone exact name
            // such as ["Budget.wbsql"] also gives null, which leaves it to MatchesAnyPattern.
            if (patterns == null || patterns.Count == 0) return null;

            if (patterns.Count == 1 && patterns[0].StartsWith("*."))
            {
                return patterns[0].Substring(1); // "*.wbsql" → ".wbsql"
            }

            return null; // Multiple patterns — can't use single EndsWith; 
            // handled by caller with MatchesAnyPattern()
        }

        /// <summary>
        /// Checks if a file name matches any of the given patterns.
        /// Supports "*.ext" wildcard and exact file names.
        /// </summary>
        internal static bool MatchesAnyPattern(string fileName, List<string> patterns)
        {
            // Stops at the first match. An empty list matches nothing, which is why the layout
            // code skips this check when there are no patterns.
            foreach (var pattern in patterns)
            {
                if (MatchesPattern(fileName, pattern)) return true;
            }

            return false;
        }

        internal static bool MatchesPattern(string fileName, string pattern)
        {
            // An empty or null pattern matches every name.
            if (string.IsNullOrEmpty(pattern)) return true;

            // Only the "*." form is a wildcard: "*.wbsql" is checked as a case-insensitive suffix,
            // so "A.WBSQL" matches. Any other pattern, including "*foo" or "a*.wbsql", must equal
            // the whole name, ignoring case.
            if (pattern.StartsWith("*."))
            {
                var ext = pattern.Substring(1);
                return fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(fileName, pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a SQL <see cref="FileDto"/> to a <see cref="RepositoryFile"/>.
        /// </summary>
        /// <param name="dto">The file DTO from SQL.</param>
        /// <param name="pathOrFolder">If <paramref name="pathIsFullRepositoryPath"/> is true, the repository path (e.g. "Folder/File.ext");
        /// otherwise the folder path (e.g. "Folder/SubFolder"), and <see cref="dto.FileName"/> is appended.</param>
        /// <param name="pathIsFullRepositoryPath">When true, <paramref name="pathOrFolder"/> is the full repository path for the file; when false, it is the folder path and the file path is combined from it and <see cref="dto.FileName"/>.</param>
        private static RepositoryFile MapToRepositoryFile(FileDto dto, string pathOrFolder, bool pathIsFullRepositoryPath = false)
        {
            // A null DTO maps to null, which LoadReport returns unchanged when no file exists at
            // the path.
            if (dto == null) return null;

            // LatestRevision and MaxRevision both take the live version number, and the publish
            // date and publisher come from the last-modification fields.
            return new RepositoryFile
            {
                Name = dto.Name,
                FileName = dto.FileName,
                Path = pathIsFullRepositoryPath ? pathOrFolder : CombinePath(pathOrFolder, dto.FileName),
                Description = dto.Description,
                LatestRevision = dto.LiveVersion,
                MaxRevision = dto.LiveVersion,
                DatePublished = dto.ModifiedAt,
                PublishedBy = dto.ModifiedBy
            };
        }

        /// <summary>
        /// Returns the parent path with its trailing slash, or "/" at the top. Example: "/a/b/"
        /// trims to "/a/b", whose last slash is at 2, giving "/a/". "/a/" trims to "/a", whose last
        /// slash at 0 is not above zero, giving "/". Null or empty also gives "/".
        /// </summary>
        internal static string GetParentPathString(string pathString)
        {
            if (string.IsNullOrEmpty(pathString)) return "/";
            var trimmed = pathString.TrimEnd('/');
            var lastSlash = trimmed.LastIndexOf('/');
            return lastSlash > 0 ? trimmed.Substring(0, lastSlash + 1) : "/";
        }

        /// <summary>
        /// Joins with one forward slash after trimming either kind of trailing separator from the
        /// base, so ("a\\", "b") and ("a/", "b") both give "a/b". An empty side returns the other
        /// side unchanged, and the segment itself is not trimmed.
        /// </summary>
        internal static string CombinePath(string basePath, string segment)
        {
            if (string.IsNullOrEmpty(basePath)) return segment;
            if (string.IsNullOrEmpty(segment)) return basePath;

            return basePath.TrimEnd('/', '\\') + "/" + segment;
        }

        /// <summary>
        /// Parses a repository path (type root + optional sub-path). When the path does not
        /// start with a type root segment it is treated as a sub-path under
        /// the default <see cref="RepositoryFolderType.Reports"/> type.
        /// </summary>
        internal static bool TryParseRepositoryDirectory(
            string directory,
            out RepositoryFolderType folderType,
            out string relativePathFromTypeRoot)
        {
            // Always returns true. Callers discard the result and use the out values, which stay
            // at Reports with an empty relative path for blank input.
            folderType = RepositoryFolderType.Reports;
            relativePathFromTypeRoot = string.Empty;

            if (string.IsNullOrWhiteSpace(directory))
            {
                return true;
            }

            // Splits on both separators, trims each segment and drops empty ones, so " Sales \\
            // Q1/" becomes ["Sales", "Q1"].
            var parts = directory
                .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();

            if (parts.Count == 0)
            {
                return true;
            }

            // Example: "__grids__/Team/A" gives Grids and "Team/A"; "__grids__" alone gives Grids
            // and an empty path.
            if (TryMapRootSegment(parts[0], out folderType))
            {
                relativePathFromTypeRoot = string.Join("/", parts.Skip(1));
                return true;
            }

            // A path without a known root segment, such as "Sales\\Q1", falls back to Reports with
            // "Sales/Q1", rebuilt with forward slashes.
            folderType = RepositoryFolderType.Reports;
            relativePathFromTypeRoot = string.Join("/", parts);
            return true;
        }

        private static bool TryMapRootSegment(string segment, out RepositoryFolderType folderType)
        {
            return RootSegmentToFolderType.TryGetValue(segment, out folderType);
        }

        /// <summary>
        /// Used to add the root prefix to search output. A type absent from FolderTypeToRootSegment
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetTypeRootSegment(RepositoryFolderType folderType)
        {
            if (!FolderTypeToRootSegment.TryGetValue(folderType, out var segment))
            {
                throw new ArgumentOutOfRangeException(nameof(folderType));
            }

            return segment;
        }

        /// <summary>
        /// Sorts each level's subfolders and files by Name with StringCompare, in place, and then
        /// recurses into the subfolders; the recursion goes as deep as the tree.
        /// </summary>
        private static void SortRepositoryFolderTree(RepositoryFolder folder)
        {
            folder.SubFolders.Sort((a, b) => StringCompare(a.Name, b.Name));
            folder.Files.Sort((a, b) => StringCompare(a.Name, b.Name));
            foreach (var sub in folder.SubFolders)
            {
                SortRepositoryFolderTree(sub);
            }
        }

        /// <summary>
        /// Gives each type a readable name. AddReport lowercases the Reports entry and passes it to
        /// the blob upload. Any type not listed falls back to its enum name.
        /// </summary>
        private static string FormatTypeRootDisplayName(RepositoryFolderType folderType)
        {
            // Render the built-in folder name in its canonical (un-slugified) form for display.
            switch (folderType)
            {
                case RepositoryFolderType.Reports: return "Reports";
                case RepositoryFolderType.Grids: return "Grids";
                case RepositoryFolderType.Connections: return "Connections";
                case RepositoryFolderType.Templates: return "Templates";
                case RepositoryFolderType.SqlQueries: return "SqlQueries";
                case RepositoryFolderType.PowerPointTemplates: return "PowerPointTemplates";
                case RepositoryFolderType.Messages: return "Messages";
                case RepositoryFolderType.Images: return "Images";
                case RepositoryFolderType.Preview: return "Preview";
                case RepositoryFolderType.UserFolders: return "UserFolders";
                default: return folderType.ToString();
            }
        }

        // Characters that would be unsafe to embed in any of folder/file/blob path components.
        // Blocked defensively at the public entry points for folder creation and rename.
        private const string IllegalDirChars = "/\\";

        /// <summary>
        /// Rejects blank names and names containing "/" or "\\". TryParseRepositoryDirectory splits
        /// paths on both, so such a name would later read as several segments.
        /// </summary>
        private static void ValidateDirectoryName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Directory name cannot be empty.", nameof(name));
            }

            if (name.IndexOfAny(IllegalDirChars.ToCharArray()) >= 0)
            {
                throw new ArgumentException($"Directory name contains invalid characters: {IllegalDirChars}", nameof(name));
            }
        }

        /// <summary>
        /// The role check runs before name validation, so an unauthorized caller gets
        /// UnauthorizedAccessException even when the name is also invalid.
        /// </summary>
        public override string RenameDirectory(string Path, string Name)
        {
            CheckPermissionOnFolder(RepositoryAction.Modify, Path);
            ValidateDirectoryName(Name);

            TryParseRepositoryDirectory(Path, out var folderType, out var relativePath);

            var folder = RepoStructureProvider.GetFolderByPath(folderType, relativePath);
            // A folder that does not exist is not an error: the original Path comes back unchanged
            // and nothing is renamed.
            if (folder == null)
            {
                return Path;
            }

            RepoStructureProvider.RenameFolder(folder.FolderID, Name);

            // The returned path is derived from the input text, not re-read from storage.
            if (string.IsNullOrEmpty(Path))
            {
                return Name;
            }

            // Replaces the last segment: "Sales/Q1" renamed to "Q2" gives "Sales/Q2".
            // "Sales\\Q1\\" trims to "Sales\\Q1", splits at the backslash and also gives
            // "Sales/Q2". A single segment "Q1" gives just "Q2".
            var trimmed = Path.TrimEnd('/', '\\');
            var lastSlash = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\'));
            return lastSlash >= 0
                ? CombinePath(trimmed.Substring(0, lastSlash), Name)
                : Name;
        }

        public override void DeleteDirectory(string Path)
        {
            CheckPermissionOnFolder(RepositoryAction.Modify, Path);

            TryParseRepositoryDirectory(Path, out var folderType, out var relativePath);

            var folder = RepoStructureProvider.GetFolderByPath(folderType, relativePath);
            // Deleting a folder that is already gone returns without error.
            if (folder == null)
            {
                return;
            }

            // DeleteFolder removes the whole subtree (descendant folders, their files, and versions)
            // and returns the blob references to delete from blob storage afterwards.
            // We delete each live blob and its companion backup blob, swallowing per-blob failures
            // so a single missing/failed delete does not abort cleanup of the rest.
            var blobReferences = RepoStructureProvider.DeleteFolder(folder.FolderID);
            foreach (var blobReference in blobReferences)
            {
                DeleteReportBlob(blobReference);
            }
        }

        /// <summary>
        /// Deletes the live blob and then its backup sibling in separate try blocks, so a failure
        /// on the first still attempts the second. Failures are logged and never rethrown, and the
        /// database deletion already made stays in place.
        /// </summary>
        private void DeleteReportBlob(string blobReference)
        {
            try
            {
                BlobStorageProvider.Delete(blobReference);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to delete blob {blobReference}", blobReference);
            }

            // The backup reference is the live reference with its third segment replaced by
            // "backups"; see GetBackupBlobReference.
            var backupBlobReference = GetBackupBlobReference(blobReference);
            try
            {
                BlobStorageProvider.Delete(backupBlobReference);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to delete blob {blobReference}", backupBlobReference);
            }
        }

        /// <summary>
        /// Creates the folder under the parent given by Path. The returned path is the input Path
        /// joined with Name, so "Sales" and "Q3" give "Sales/Q3".
        /// </summary>
        public override string AddSubDirectory(string Path, string Name)
        {
            CheckPermissionOnFolder(RepositoryAction.Write, Path);
            ValidateDirectoryName(Name);

            TryParseRepositoryDirectory(Path, out var folderType, out var relativePath);

            RepoStructureProvider.CreateFolder(folderType, relativePath, Name, CurrentUser);
            return CombinePath(Path, Name);
        }

        public override void MoveFolder(string folderPath, string destPath)
        {
            // Needs Modify on the source and Write on the destination, both decided by the same
            // tenant-wide role check.
            CheckPermissionOnFolder(RepositoryAction.Modify, folderPath);
            CheckPermissionOnFolder(RepositoryAction.Write, destPath);

            // A folder can never be moved across types, since every type has its own root folder
            // that is owned by the repository and cannot therefore be re-parented.
            TryParseRepositoryDirectory(folderPath, out var sourceType, out var sourcePath);
            TryParseRepositoryDirectory(destPath, out var destType, out var destRelativePath);
            if (sourceType != destType)
            {
                throw new ArgumentException("Cannot move a folder across repository types.", nameof(destPath));
            }

            var folder = RepoStructureProvider.GetFolderByPath(sourceType, sourcePath);
            var destinationFolder = RepoStructureProvider.GetFolderByPath(destType, destRelativePath);

            // If either folder is missing, the call ends silently with nothing moved.
            if (folder == null || destinationFolder == null)
            {
                return;
            }

            // Moving a folder onto itself is rejected before the provider is called.
            if (folder.FolderID == destinationFolder.FolderID)
            {
                throw new InvalidOperationException("Cannot move a folder into itself.");
            }

            RepoStructureProvider.MoveFolder(folder.FolderID, destinationFolder.FolderID);
        }

        public override void CopyFolder(string folderPath, string destPath)
        {
            // Folder copy requires recursively cloning folder metadata and all child versions (and blobs),
            // which is more involved than a simple move. Prefer RenameDirectory/MoveFolder for now.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the same tenant-wide role check as folders, so the report path does not change the
        /// outcome.
        /// </summary>
        private void CheckPermissionOnReport(RepositoryAction action, string reportPath)
        {
            CheckGenericPermissionsForRole(action);
        }

        /// <summary>
        /// Returns null when no file exists at the path, because MapToRepositoryFile maps a null
        /// DTO to null. The returned Path is the caller's string unchanged.
        /// </summary>
        public override RepositoryFile LoadReport(string Path)
        {
            CheckPermissionOnReport(RepositoryAction.Read, Path);

            TryParseRepositoryDirectory(Path, out var folderType, out var relativeReportPath);

            var file = RepoStructureProvider.GetFileByPath(folderType, relativeReportPath);
            return MapToRepositoryFile(file, Path, pathIsFullRepositoryPath: true);
        }

        public override List<string> SearchRepository(string matchString)
        {
            // Default to Reports so we don't search the user's other content (images, message files,
            // temp downloads, etc.) by default.
            return SearchRepository(matchString, RepositoryFolderType.Reports, includetypeRootPath: false);
        }

        /// <summary>
        /// Returns matching file paths for one folder type, relative to that type's root and
        /// ordered by folder path, then file name. It needs only the generic Read role.
        /// </summary>
        public List<string> SearchRepository(
            string matchString,
            RepositoryFolderType folderType,
            bool includetypeRootPath = false)
        {
            CheckGenericPermissionsForRole(RepositoryAction.Read);

            // Null, blank or all-asterisk input returns an empty list without a query, so "*" or
            // "**" cannot list every file.
            var searchString = matchString?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(searchString) || searchString.All(c => c == '*'))
            {
                return new List<string>();
            }

            // A term without an asterisk is wrapped for a contains match, so "bud" becomes
            // "*bud*". A term with an asterisk, such as "bud*", is passed as written.
            if (!searchString.Contains('*'))
            {
                searchString = $"*{searchString}*";
            }

            var rows = RepoStructureProvider.SearchFiles(folderType, searchString).ToList();

            if (rows.Count == 0)
            {
                return new List<string>();
            }

            // Resolved only after matching rows exist, so a type missing from the root map throws
            // only when there are results.
            var rootSegment = GetTypeRootSegment(folderType);

            // Translates each row's FolderPath, a stored PathString, into a path relative to the
            // type root, such as "Sales/Q1".
            var folderPathMap = BuildFolderPathMap(folderType);

            var sortable = new List<(string Path, string FileName)>(rows.Count);
            foreach (var r in rows)
            {
                // A FolderPath that is not in the map yields an empty folder part, so that file is
                // listed as if it sat at the type root.
                folderPathMap.TryGetValue(r.FolderPath, out var folderRelToType);
                sortable.Add((folderRelToType ?? string.Empty, r.FileName));
            }

            // Orders by folder path, then file name, both with the logical comparer, so "Q2/x"
            // comes before "Q10/x".
            sortable.Sort((a, b) =>
            {
                var c = StringCompare(a.Path, b.Path);
                return c != 0 ? c : StringCompare(a.FileName, b.FileName);
            });

            var reports = new List<string>(sortable.Count);
            foreach (var p in sortable)
            {
                // Example: folder "Sales/Q1" and file "r.wbsql" give "Sales/Q1/r.wbsql", or
                // "__reports__/Sales/Q1/r.wbsql" when includetypeRootPath is set. A file at the
                // root gives just "r.wbsql".
                var typeRelPath = string.IsNullOrEmpty(p.Path) ? p.FileName : CombinePath(p.Path, p.FileName);
                var outputPath = includetypeRootPath ? CombinePath(rootSegment, typeRelPath) : typeRelPath;
                reports.Add(outputPath);
            }

            return reports;
        }

        /// <summary>
        /// Maps each stored PathString in the type's folder tree to its path relative to the type
        /// root, taking the shallowest folder as that root.
        /// </summary>
        private Dictionary<string, string> BuildFolderPathMap(RepositoryFolderType folderType)
        {
            var folders = RepoStructureProvider.GetFolderTree(folderType).ToList();
            if (folders.Count == 0)
            {
                return new Dictionary<string, string>();
            }

            // Parent-first: sort by depth ascending so we can build each path by combining its
            // parent's relative path with its own name.
            folders.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            // After the depth sort, the first row is a shallowest folder and maps to an empty
            // path. If several share that depth, only this one is treated as the root.
            var rootPathString = folders[0].PathString;
            var map = new Dictionary<string, string>(folders.Count, StringComparer.Ordinal);
            foreach (var folder in folders)
            {
                if (folder.PathString == rootPathString)
                {
                    map[folder.PathString] = string.Empty;
                    continue;
                }

                // Example: "/R/" maps to "", "/R/Sales/" finds parent "/R/" and maps to "Sales",
                // and "/R/Sales/Q1/" maps to "Sales/Q1". A folder whose parent is the root or is
                // not in the map gets just its own Name.
                var parentPathString = GetParentPathString(folder.PathString);
                map.TryGetValue(parentPathString, out var parentRel);
                map[folder.PathString] = string.IsNullOrEmpty(parentRel)
                    ? folder.Name
                    : CombinePath(parentRel, folder.Name);
            }

            return map;
        }

        /// <summary>
        /// Publishes a report as a zip blob plus a file-version record in the folder, creating the
        /// file record when the name is new. The blob is uploaded before any metadata write, so a
        /// failed database step is followed by deleting that blob and rethrowing the original
        /// exception.
        /// </summary>
        public override string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            CheckPermissionOnFolder(RepositoryAction.Write, Folder);

            TryParseRepositoryDirectory(Folder, out var folderType, out var relativePathFromTypeRoot);

            var folder = RepoStructureProvider.GetFolderByPath(folderType, relativePathFromTypeRoot);
            // A missing target folder throws before any blob is uploaded.
            if (folder == null)
            {
                throw new DirectoryNotFoundException($"Folder not found: {Folder}");
            }

            var zipBytes = CreateReportZip(IsXlsx, excel, xml, css);
            // The stored file name always gets ".wbsql" appended, so "Budget" is stored as
            // "Budget.wbsql" while the display name stays "Budget".
            var fileName = ReportName + ".wbsql";
            // Blob filename is {guid}_{fileName}; the GUID is added inside BlobStorageProvider.Upload.
            var blobReference = BlobStorageProvider.Upload(zipBytes, TenantName, FormatTypeRootDisplayName(RepositoryFolderType.Reports).ToLowerInvariant(), fileName);

            try
            {
                // Re-publishing under the same file name adds a version to the existing record
                // instead of creating a second file.
                var existingFile = RepoStructureProvider.GetFile(folder.FolderID, fileName);
                int fileId;
                bool isNewFileRecord;
                if (existingFile == null)
                {
                    fileId = RepoStructureProvider.CreateFile(folder.FolderID, ReportName, fileName, null, "application/zip", CurrentUser);
                    isNewFileRecord = true;
                }
                else
                {
                    fileId = existingFile.FileID;
                    // CreateFileVersion only promotes the new version to live for brand-new file records;
                    // for an existing locked file (e.g. GridReports converted workbooks) the new
                    // version is stored but the live version is preserved. For an existing unlocked
                    // file we still want desktop re-publish to promote the new version.
                    isNewFileRecord = !existingFile.IsLocked;
                }

                // The recorded size is the zip's length, not the sum of the input arrays.
                RepoStructureProvider.CreateFileVersion(fileId, blobReference, zipBytes.Length, null, CurrentUser, isNewFileRecord);

                // Returns the caller's Folder text joined with the stored name, so "Sales" and
                // "Budget" give "Sales/Budget.wbsql".
                return CombinePath(Folder, fileName);
            }
            catch
            {
                // Best-effort cleanup if metadata persistence fails
                try
                {
                    BlobStorageProvider.Delete(blobReference);
                }
                catch
                {
                    // ignore cleanup failure
                }

                throw;
            }
        }

        // Builds a ZIP archive containing the workbook, plus any accompanying XML and CSS files.
        internal static byte[] CreateReportZip(bool isXlsx, byte[] excel, byte[] xml, byte[] css)
        {
            // Only non-empty inputs become entries: the workbook as "workbook.xlsx" or
            // "workbook.xls" depending on isXlsx, then the xml and css under fixed names. With all
            // three empty, the result is a valid zip with no entries.
            using (var zipStream = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal
                // is what writes the zip's central directory, so ToArray has to run after this
                // block closes, as it does.
                using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
                {
                    if (excel != null && excel.Length > 0)
                    {
                        var entryName = isXlsx ? "workbook.xlsx" : "workbook.xls";
                        using (var entryStream = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal).Open())
                        {
                            entryStream.Write(excel, 0, excel.Length);
                        }
                    }

                    if (xml != null && xml.Length > 0)
                    {
                        using (var entryStream = archive.CreateEntry("workbook.xl3xml", System.IO.Compression.CompressionLevel.Optimal).Open())
                        {
                            entryStream.Write(xml, 0, xml.Length);
                        }
                    }

                    if (css != null && css.Length > 0)
                    {
                        using (var entryStream = archive.CreateEntry("workbook.css", System.IO.Compression.CompressionLevel.Optimal).Open())
                        {
                            entryStream.Write(css, 0, css.Length);
                        }
                    }
                }

                return zipStream.ToArray();
            }
        }

        public override string AddImage(string ImageName, byte[] Image)
        {
            throw new NotImplementedException();
        }

        public override string[] GetFiles(string Path, string[] SearchPatterns)
        {
            throw new NotImplementedException();
        }

        public override string AddFile(string Folder, string ReportName, byte[] xml, FileFormats fileFormat)
        {
            throw new NotImplementedException();
        }


        public override byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat)
        {
            throw new NotImplementedException();
        }

        public override bool FileExists(string Folder, string ReportName, string Extension)
        {
            // A missing folder answers false rather than throwing.
            CheckPermissionOnFolder(RepositoryAction.Read, Folder);

            TryParseRepositoryDirectory(Folder, out var folderType, out var relativePathFromTypeRoot);

            var folder = RepoStructureProvider.GetFolderByPath(folderType, relativePathFromTypeRoot);
            if (folder == null)
            {
                return false;
            }

            // The extension goes through ConvertFileType, so an "xml" query looks for the workbook
            // extension; a null or empty Extension throws there. A missing leading dot is added,
            // so "wbsql" and ".wbsql" both check "Budget.wbsql" for ReportName "Budget".
            Extension = ConvertFileType(Extension);
            var fileName = string.IsNullOrEmpty(Extension)
                ? ReportName
                : ReportName + (Extension.StartsWith(".") ? Extension : "." + Extension);

            return RepoStructureProvider.FileExists(folder.FolderID, fileName);
        }

        public override string RenameFile(FileFormats Type, string Path, string Name)
        {
            // The name is checked before the role, so a blank name fails with ArgumentException
            // even for an unauthorized caller.
            if (string.IsNullOrWhiteSpace(Name))
            {
                throw new ArgumentException("File name cannot be null or blank.", nameof(Name));
            }

            CheckPermissionOnReport(RepositoryAction.Modify, Path);

            TryParseRepositoryDirectory(Path, out var folderType, out var relativeReportPath);

            var file = RepoStructureProvider.GetFileByPath(folderType, relativeReportPath);
            // A missing file returns the input Path unchanged, with nothing renamed.
            if (file == null)
            {
                return Path;
            }

            var currentExtension = System.IO.Path.GetExtension(file.FileName) ?? string.Empty;

            // The existing extension is kept so the user can never accidentally change a
            // workbook's file format by renaming it.
            var newFileName = (string.Equals(System.IO.Path.GetExtension(Name), currentExtension, StringComparison.OrdinalIgnoreCase)
                ? System.IO.Path.GetFileNameWithoutExtension(Name)
                : Name) + currentExtension;

            // Examples with a current ".wbsql": Name "New" or "New.wbsql" stores "New.wbsql",
            // while "New.xlsx" stores "New.xlsx.wbsql". The display name passed is Name exactly as
            // given, extension included.
            RepoStructureProvider.RenameFile(file.FileID, Name, newFileName, CurrentUser);

            // The returned path swaps the last segment for the stored file name, so
            // "Sales/Old.wbsql" renamed "New" gives "Sales/New.wbsql".
            var trimmed = (Path ?? string.Empty).TrimEnd('/', '\\');
            var lastSlash = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\'));
            return lastSlash >= 0
                ? CombinePath(trimmed.Substring(0, lastSlash), newFileName)
                : newFileName;
        }

        public override void DeleteFile(FileFormats Type, string Path, bool AbsolutePath)
        {
            // The structure provider removes the file record and hands back the blob references,
            // which are then deleted together with their backups. A missing file returns silently.
            CheckPermissionOnReport(RepositoryAction.Modify, Path);

            TryParseRepositoryDirectory(Path, out var folderType, out var relativeReportPath);

            var file = RepoStructureProvider.GetFileByPath(folderType, relativeReportPath);
            if (file == null)
            {
                return;
            }

            var blobReferences = RepoStructureProvider.DeleteFile(file.FileID);
            foreach (var blobReference in blobReferences)
            {
                DeleteReportBlob(blobReference);
            }
        }


        public override void MoveReport(string reportPath, string destPath)
        {
            // Needs Modify on the report and Write on the destination, and cross-type moves are
            // rejected before any lookup.
            CheckPermissionOnReport(RepositoryAction.Modify, reportPath);
            CheckPermissionOnFolder(RepositoryAction.Write, destPath);

            // File moves are scoped to a single type.
            TryParseRepositoryDirectory(reportPath, out var sourceType, out var relativeReportPath);
            TryParseRepositoryDirectory(destPath, out var destType, out var relativeDestPath);
            if (sourceType != destType)
            {
                throw new ArgumentException("Cannot move a file across repository types.", nameof(destPath));
            }

            var file = RepoStructureProvider.GetFileByPath(sourceType, relativeReportPath);
            var destinationFolder = RepoStructureProvider.GetFolderByPath(destType, relativeDestPath);

            // A missing file or destination folder ends the call silently.
            if (file == null || destinationFolder == null)
            {
                return;
            }

            // After lookup, differing TenantIDs raise ArgumentException, and a move into the
            // file's current folder raises InvalidOperationException.
            if (file.TenantID != destinationFolder.TenantID)
            {
                throw new ArgumentException("Cannot move a file to a folder in a different tenant.", nameof(destPath));
            }

            if (file.FolderID == destinationFolder.FolderID)
            {
                throw new InvalidOperationException("Cannot move a file into its current folder.");
            }

            RepoStructureProvider.MoveFile(file.FileID, destinationFolder.FolderID, CurrentUser);
        }

        // Copies a report to a different folder or within the same folder. Blob versions for the source file are
        // copied to new blob paths (in parallel) so both reports can saved independently.
        public override void CopyReport(string reportPath, string destPath)
        {
            // Blocks on the async copy. GetAwaiter().GetResult() rethrows the original exception
            // rather than wrapping it in an AggregateException.
            CopyReportAsync(reportPath, destPath).GetAwaiter().GetResult();
        }

        // Copies a report to a different folder or within the same folder. Blob
        // versions for the source file are copied to new blob paths (in parallel) so both reports can saved independently.
        public async Task CopyReportAsync(string reportPath, string destPath)
        {
            // Needs Modify on the source report, not just Read, plus Write on the destination.
            CheckPermissionOnReport(RepositoryAction.Modify, reportPath);
            CheckPermissionOnFolder(RepositoryAction.Write, destPath);

            TryParseRepositoryDirectory(reportPath, out var sourceType, out var relativeReportPath);
            TryParseRepositoryDirectory(destPath, out var destType, out var relativeDestPath);
            if (sourceType != destType)
            {
                throw new ArgumentException("Cannot copy a file across repository types.", nameof(destPath));
            }

            var sourceFile = RepoStructureProvider.GetFileByPath(sourceType, relativeReportPath);
            var destinationFolder = RepoStructureProvider.GetFolderByPath(destType, relativeDestPath);

            if (sourceFile == null || destinationFolder == null)
            {
                return;
            }

            if (sourceFile.TenantID != destinationFolder.TenantID)
            {
                throw new ArgumentException("Cannot copy a file to a folder in a different tenant.", nameof(destPath));
            }

            string destinationFileName;
            string destinationDisplayName;

            // A same-folder copy gets a free name, so "Budget.wbsql" becomes "Budget (2).wbsql"
            // with display name "Budget (2)". A copy into another folder keeps the source names
            // and fails on a clash.
            if (sourceFile.FolderID == destinationFolder.FolderID)
            {
                // Same folder copy: the destination name carries the full ".ext" (matching the FileName
                // markup pattern) and the display name is the stem — both with a disambiguation suffix.
                destinationFileName = GetFirstAvailableFileName(destinationFolder.FolderID, sourceFile.FileName);
                destinationDisplayName = System.IO.Path.GetFileNameWithoutExtension(destinationFileName);
            }
            else
            {
                // Cross folder copy: if a file with the same name already exists at the destination,
                // refuse rather than silently renaming.
                if (RepoStructureProvider.FileExists(destinationFolder.FolderID, sourceFile.FileName))
                {
                    throw new InvalidOperationException("A file with the same name already exists in the destination folder.");
                }

                destinationFileName = sourceFile.FileName;
                destinationDisplayName = sourceFile.Name;
            }

            // Ordered by VersionNumber so the copy's versions are recorded in the same order as
            // the source's.
            var sourceVersions = RepoStructureProvider.GetFileVersions(sourceFile.FileID)
                .OrderBy(v => v.VersionNumber)
                .ToList();
            // A file with no versions is rejected before any record or blob is created, so nothing
            // needs rolling back.
            if (sourceVersions.Count == 0)
            {
                throw new InvalidOperationException("Cannot copy a file with no versions.");
            }

            // newFileId stays 0 until CreateFile succeeds, which tells RollbackCopiedReport
            // whether there is a record to delete. The list tracks every destination blob that was
            // started, backups included.
            var newFileId = 0;
            var copiedDestinationBlobReferences = new List<string>();
            try
            {
                newFileId = RepoStructureProvider.CreateFile(
                    destinationFolder.FolderID,
                    destinationDisplayName,
                    destinationFileName,
                    sourceFile.Description,
                    sourceFile.ContentType,
                    CurrentUser);

                var versionCopyInfo = new List<(FileVersionDto SourceVersion, string DestinationBlobRef)>(sourceVersions.Count);
                var blobCopyTasks = new List<Task>();

                foreach (var sourceVersion in sourceVersions)
                {
                    // Each version gets a fresh GUID in its blob file name while keeping the
                    // directory part and the name suffix, so source and copy never share a blob.
                    var destinationBlobReference = ReplaceBlobReferenceFilenameGuid(sourceVersion.BlobReference, Guid.NewGuid());
                    // Copies are only started here. Each destination reference is tracked at once,
                    // so a rollback also covers copies that fail.
                    blobCopyTasks.Add(BlobStorageProvider.CopyAsync(sourceVersion.BlobReference, destinationBlobReference));
                    copiedDestinationBlobReferences.Add(destinationBlobReference);

                    // The backup blob sits beside the source blob under the backups path, so copy it
                    // to the matching backup path of the destination blob if it exists.
                    var backupSourceBlobReference = GetBackupBlobReference(sourceVersion.BlobReference);
                    var backupDestinationBlobReference = GetBackupBlobReference(destinationBlobReference);
                    // A backup copy is added only when the source backup exists. This existence
                    // check runs synchronously for each version before the copies are awaited.
                    if (!string.IsNullOrEmpty(backupSourceBlobReference) &&
                        !string.IsNullOrEmpty(backupDestinationBlobReference) &&
                        BlobStorageProvider.Exists(backupSourceBlobReference))
                    {
                        blobCopyTasks.Add(BlobStorageProvider.CopyAsync(backupSourceBlobReference, backupDestinationBlobReference));
                        copiedDestinationBlobReferences.Add(backupDestinationBlobReference);
                    }

                    versionCopyInfo.Add((sourceVersion, destinationBlobReference));
                }

                // Task.WhenAll waits for every copy to finish, even when one fails, before
                // throwing, so the rollback never runs while copies are still writing.
                // ConfigureAwait(false) resumes without the captured synchronization context.
                await Task.WhenAll(blobCopyTasks).ConfigureAwait(false);

                // All blobs are copied, now create the file version records in the database for the copied report, which will be associated with the new file in the destination folder.
                foreach (var info in versionCopyInfo)
                {
                    var sourceVersion = info.SourceVersion;
                    var destinationBlobReference = info.DestinationBlobRef;

                    // Versions are recorded only after all blobs exist, each with promotion turned
                    // off, so no version becomes live during the loop.
                    RepoStructureProvider.CreateFileVersion(
                        newFileId,
                        destinationBlobReference,
                        sourceVersion.SizeBytes,
                        sourceVersion.Description,
                        CurrentUser,
                        false);
                }
                
                // The live version number and the lock flag are then copied from the source, one
                // call each.
                RepoStructureProvider.UpdateLiveVersion(newFileId, sourceFile.LiveVersion);
                RepoStructureProvider.UpdateFileLocked(newFileId, sourceFile.IsLocked);

            }
            catch
            {
                // Any failure after the checks, whether in CreateFile, a blob copy or a version
                // record, runs the rollback and then rethrows the original exception.
                RollbackCopiedReport(newFileId, copiedDestinationBlobReferences);
                throw;
            }
        }

        // This provides a Windows Explorer style file/report naming system that will ensure that filenames end with an available value e.g.
        // ORIGINAL.EXT, ORIGINAL (2).EXT, ORIGINAL (3).EXT, etc. Note the use of trailing parentheses to ensure version number does not need
        // to be parsed from the file name
        internal string GetFirstAvailableFileName(int folderId, string originalFileName)
        {
            // Each candidate costs one FileExists query, and numbering starts at 2. Example: with
            // "Report.wbsql" and "Report (2).wbsql" taken, the result is "Report (3).wbsql".
            // Copying "Report (2).wbsql" itself into the same folder gives "Report (2) (2).wbsql".
            if (!RepoStructureProvider.FileExists(folderId, originalFileName))
            {
                return originalFileName;
            }

            var extension = System.IO.Path.GetExtension(originalFileName);
            var stem = System.IO.Path.GetFileNameWithoutExtension(originalFileName);
            var version = 2;
            while (true)
            {
                // The number goes between stem and extension, so the extension is kept; a name
                // without an extension just gets " (2)" appended.
                var candidate = $"{stem} ({version}){extension}";
                if (!RepoStructureProvider.FileExists(folderId, candidate))
                {
                    return candidate;
                }

                version++;
            }
        }

        // Clean up a partially-copied file: SQL delete is transactional, blob delete is best-effort.
        private void RollbackCopiedReport(int newFileId, IEnumerable<string> copiedDestinationBlobReferences)
        {
            // The file record is deleted only if it was created. The blob references it returns
            // are deleted too, each in its own try, so one failure does not stop the rest.
            if (newFileId > 0)
            {
                try
                {
                    var blobReferences = RepoStructureProvider.DeleteFile(newFileId);
                    foreach (var blobReference in blobReferences)
                    {
                        try
                        {
                            BlobStorageProvider.Delete(blobReference);
                        }
                        catch
                        {
                            // best-effort
                        }
                    }
                }
                catch
                {
                    // best-effort
                }
            }

            if (copiedDestinationBlobReferences == null)
            {
                return;
            }

            // Destination blobs tracked during the copy are deleted as well, which covers blobs
            // copied before any version record existed. A blob already deleted above just fails
            // again, and that failure is ignored.
            foreach (var blobReference in copiedDestinationBlobReferences)
            {
                try
                {
                    BlobStorageProvider.Delete(blobReference);
                }
                catch
                {
                    // best-effort
                }
            }
        }

        /// <summary>
        /// Sets the description of one version, chosen by its number; a missing file returns
        /// silently.
        /// </summary>
        public override void UpdateItemComment(string path, int version, string comment)
        {
            CheckPermissionOnReport(RepositoryAction.Modify, path);

            TryParseRepositoryDirectory(path, out var folderType, out var relativeReportPath);

            var file = RepoStructureProvider.GetFileByPath(folderType, relativeReportPath);
            if (file == null)
            {
                return;
            }

            RepoStructureProvider.UpdateVersionDescription(file.FileID, version, comment);
        }

        /// <summary>
        /// Points the file's live version at the given number; a missing file returns silently.
        /// </summary>
        public override void UpdateItemLiveVersion(string path, int liveversion)
        {
            CheckPermissionOnReport(RepositoryAction.Modify, path);

            TryParseRepositoryDirectory(path, out var folderType, out var relativeReportPath);

            var file = RepoStructureProvider.GetFileByPath(folderType, relativeReportPath);
            if (file == null)
            {
                return;
            }

            RepoStructureProvider.UpdateLiveVersion(file.FileID, liveversion);
        }

        /// <summary>
        /// Sets the lock flag that AddReport reads to decide whether a re-publish of an existing
        /// file becomes live.
        /// </summary>
        public override void UpdateItemVersionLocked(string path, bool isLocked)
        {
            CheckPermissionOnReport(RepositoryAction.Modify, path);

            TryParseRepositoryDirectory(path, out var folderType, out var relativeReportPath);

            var file = RepoStructureProvider.GetFileByPath(folderType, relativeReportPath);
            if (file == null)
            {
                return;
            }

            RepoStructureProvider.UpdateFileLocked(file.FileID, isLocked);
        }

        #region Scheduling — not implemented for Dorrilia
        // Scheduling is not supported by this repository; these members satisfy the
        // abstract RepositoryController contract.

        public override void AddSendToSchedule(SendToSchedule sendto)
        {
            throw new NotImplementedException();
        }

        public override void DeleteSendToSchedule(Guid guid)
        {
            throw new NotImplementedException();
        }

        public override void UpdateSendToSchedule(SendToSchedule sendto)
        {
            throw new NotImplementedException();
        }

        public override void AddScheduleSubscription(Guid guid)
        {
            throw new NotImplementedException();
        }

        public override void DeleteScheduleSubscription(Guid guid)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Collection queries in this region return empty collections, while single-item lookups
        /// and changes throw NotImplementedException.
        /// </summary>
        public override DistributionListCollection GetDistributionLists(Guid scheduleID)
        {
            return new DistributionListCollection();
        }

        public override SmtpServerCollection GetSmtpServers()
        {
            return new SmtpServerCollection();
        }

        public override SmtpServer GetSmtpServer(Guid id)
        {
            throw new NotImplementedException();
        }

        public override bool AddSmtpServer(SmtpServer smtpServer)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateSmtpServer(SmtpServer smtpServer)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteSmtpServer(SmtpServer smtpServer)
        {
            throw new NotImplementedException();
        }

        public override ScheduleCollection GetSchedules()
        {
            return new ScheduleCollection();
        }

        public override SendToScheduleCollection GetSendToSchedules()
        {
            return new SendToScheduleCollection();
        }

        public override Schedule GetSchedule(Guid id)
        {
            throw new NotImplementedException();
        }

        public override bool AddSchedule(Schedule schedule)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateSchedule(Schedule schedule)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteSchedule(Schedule schedule)
        {
            throw new NotImplementedException();
        }

        public override Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
        {
            return new Dictionary<Guid, ScheduleRunResult>();
        }

        public override bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
        {
            throw new NotImplementedException();
        }

        public override ImmediateRunCollection GetImmediateRuns()
        {
            return new ImmediateRunCollection();
        }

        public override bool AddImmediateRunSchedule(string schedulePattern)
        {
            throw new NotImplementedException();
        }

        public override DistributionList GetDistributionList(Guid id)
        {
            throw new NotImplementedException();
        }

        public override bool AddDistributionList(DistributionList distributionList)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateDistributionList(DistributionList distributionList)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteDistributionList(DistributionList distributionList)
        {
            throw new NotImplementedException();
        }

        public override DistributionGroupCollection GetDistributionGroups()
        {
            return new DistributionGroupCollection();
        }

        public override DistributionGroup GetDistributionGroup(Guid id)
        {
            throw new NotImplementedException();
        }

        public override bool AddDistributionGroup(DistributionGroup distributionGroup)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateDistributionGroup(DistributionGroup distributionGroup)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteDistributionGroup(DistributionGroup distributionGroup)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reports that scheduling from Excel is unavailable; CanAdminScheduleFromExcel gives the
        /// same answer.
        /// </summary>
        public override bool CanScheduleFromExcel()
        {
            return false;
        }

        public override DataTable GetScheduleRunHistory(Guid uniqueid)
        {
            throw new NotImplementedException();
        }

        public override DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
        {
            throw new NotImplementedException();
        }

        public override bool CanAdminScheduleFromExcel()
        {
            return false;
        }

        public override TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
        {
            throw new NotImplementedException();
        }

        public override ScheduleCollection GetReportSchedules(string path)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Parameters — deprecated

        public override ParameterCollection GetParameters(string Path)
        {
            return new ParameterCollection();
        }

        #endregion

        #region Obsolete

        /// <summary>
        /// Returns null rather than throwing, so a caller receives no DataSet at all.
        /// </summary>
        public override DataSet GetRepositoryItemInformation(string path)
        {
            // Not implemented for Dorrilia.
            return null;
        }

        #endregion

        #region Global Publishing Functions for Destop Creator

        public override byte[] GetPublishMessage(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns an empty folder tree whatever folder is asked for.
        /// </summary>
        public override RepositoryFolder GetPublishedMessages(string folder)
        {
            return new RepositoryFolder();
        }

        public override string PublishMessage(
            string path,
            string targetType,
            string Name,
            byte[] XmlFile)
        {
            throw new NotImplementedException();
        }

        public override void ClearOldPreviewItems(int ageInDays)
        {
            throw new NotImplementedException();
        }

        public override void DeleteUnusedImages()
        {
            throw new NotImplementedException();
        }

        public override string GetUrlFileAddress(string Path)
        {
            throw new NotImplementedException();
        }

        public override string DownloadXmlFile(string path)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region Worksheet Comments

        public override Dictionary<string, string> GetAvailableCommentTags()
        {
            return new Dictionary<string, string>();
        }

        public override List<WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters)
        {
            return new List<WorkbookComment>();
        }

        public override void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text)
        {
            throw new NotImplementedException();
        }

        public override WorkbookComment GetComment(int id)
        {
            throw new NotImplementedException();
        }

        public override CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
        {
            return new CubeCommentCollection();
        }

        #endregion

        #region REPORT CONVERSION BACKUP
        // Backup blobs live alongside the live version as a sibling path: the existing live
        // blob_reference is {tenant}/{version}/{type}/{guid_filename}, and the backup is
        // {tenant}/{version}/backups/{guid_filename}. Backups do not have their own
        // file_versions row.
        public override bool AddBackup(string path, byte[] backupFile)
        {
            // Needs Write on the report. Returns false without writing when the data is empty, the
            // file or its live version is missing, or the live blob reference has fewer than four
            // segments.
            CheckPermissionOnReport(RepositoryAction.Write, path);

            if (backupFile == null || backupFile.Length == 0)
            {
                return false;
            }

            var (file, fileVersion) = GetLiveVersionForPath(path, throwIfMissing: false);
            if (fileVersion == null)
            {
                return false;
            }

            var backupBlobReference = GetBackupBlobReference(fileVersion.BlobReference);
            if (string.IsNullOrEmpty(backupBlobReference))
            {
                return false;
            }

            // Writes to the path computed from the current live version, which is the same path
            // any earlier backup for that version used.
            BlobStorageProvider.UploadToPath(backupFile, backupBlobReference);
            return true;
        }

        public override byte[] GetBackup(string path)
        {
            // Returns null instead of throwing when the file, its live version or the backup blob
            // is missing.
            CheckPermissionOnReport(RepositoryAction.Read, path);

            var (file, fileVersion) = GetLiveVersionForPath(path, throwIfMissing: false);
            if (fileVersion == null)
            {
                return null;
            }

            var backupBlobReference = GetBackupBlobReference(fileVersion.BlobReference);
            if (string.IsNullOrEmpty(backupBlobReference) || !BlobStorageProvider.Exists(backupBlobReference))
            {
                return null;
            }

            return BlobStorageProvider.Download(backupBlobReference);
        }

        public override Dictionary<string, byte[]> DownloadReport(string path)
        {
            // Unlike the backup calls, a missing file or live version throws FileNotFoundException
            // here. For a zip built by CreateReportZip the keys are names such as "workbook.xlsx",
            // "workbook.xl3xml" and "workbook.css".
            CheckPermissionOnReport(RepositoryAction.Read, path);

            var (file, fileVersion) = GetLiveVersionForPath(path);
            var zipBytes = BlobStorageProvider.Download(fileVersion.BlobReference);
            return ExtractReportZip(zipBytes);
        }

        // Resolves a repository path (folder/file.ext, possibly prefixed with a type root) to its
        // FileDto + live FileVersionDto, both of which are needed by most per-report operations.
        private (FileDto File, FileVersionDto FileVersion) GetLiveVersionForPath(string path, bool throwIfMissing = true)
        {
            // With throwIfMissing false, a missing file and a file without a live version both
            // come back as (null, null), so callers cannot tell the two cases apart.
            TryParseRepositoryDirectory(path, out var folderType, out var relativePath);
            var file = RepoStructureProvider.GetFileByPath(folderType, relativePath);
            if (file == null)
            {
                if (throwIfMissing)
                {
                    throw new FileNotFoundException("File not found: " + path);
                }

                return (null, null);
            }

            var liveVersion = RepoStructureProvider.GetLiveFileVersion(file.FileID);
            if (liveVersion == null)
            {
                if (throwIfMissing)
                {
                    throw new FileNotFoundException("No live version found for file: " + path);
                }

                return (null, null);
            }

            return (file, liveVersion);
        }

        // Backup blob lives under {tenantLower}/{versionNum}/backups/
        internal static string GetBackupBlobReference(string originalBlobReference)
        {
            // Example: "t/1/reports/g_r.wbsql" becomes "t/1/backups/g_r.wbsql". Only the third
            // segment changes, so longer references keep their later segments. Fewer than four
            // segments returns null, which AddBackup, GetBackup and CopyReportAsync treat as no
            // backup.
            var parts = originalBlobReference.Split('/');
            if (parts.Length < 4)
            {
                return null;
            }

            parts[2] = "backups";
            return string.Join("/", parts);
        }

        // Blob filename format is {32-char-guid}_{display-name}. This keeps the suffix and replaces the GUID prefix.
        internal static string ReplaceBlobReferenceFilenameGuid(string blobReference, Guid newGuid)
        {
            if (string.IsNullOrWhiteSpace(blobReference))
            {
                throw new ArgumentException("Blob reference cannot be empty.", nameof(blobReference));
            }

            // Only the part after the last slash is checked and rewritten; the directory prefix is
            // kept verbatim, trailing slash included.
            var lastSlash = blobReference.LastIndexOf('/');
            var prefix = lastSlash >= 0 ? blobReference.Substring(0, lastSlash + 1) : string.Empty;
            var fileName = lastSlash >= 0 ? blobReference.Substring(lastSlash + 1) : blobReference;

            // A length of at least 34 guarantees 32 GUID digits, the underscore at index 32 and a
            // non-empty name after it. The result is the prefix, then the new GUID in "N" form,
            // then "_name", the same length as the input.
            if (fileName.Length < 34 || fileName[32] != '_')
            {
                throw new ArgumentException("Blob filename must use format {32-char-guid}_{name}.", nameof(blobReference));
            }

            if (!Guid.TryParseExact(fileName.Substring(0, 32), "N", out _))
            {
                throw new ArgumentException("Blob filename must start with a 32-character GUID (format N).", nameof(blobReference));
            }

            return prefix + newGuid.ToString("N") + fileName.Substring(32);
        }

        // Reads each zip entry into its own buffer, keyed by entry name.
        internal static Dictionary<string, byte[]> ExtractReportZip(byte[] zipBytes)
        {
            // Keys ignore case, so of two entries that differ only in case, the later one's bytes
            // are kept.
            var contents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (var zipStream = new MemoryStream(zipBytes))
            using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var entryStream = entry.Open())
                    using (var buffer = new MemoryStream())
                    {
                        // Each entry is copied fully into its own array before the archive and
                        // stream are disposed, so the returned buffers outlive the zip.
                        entryStream.CopyTo(buffer);
                        contents[entry.FullName] = buffer.ToArray();
                    }
                }
            }

            return contents;
        }

        #endregion

        public override void UploadPreviewImage(string path, byte[] bytes)
        {
            throw new NotImplementedException();
        }

        public override List<RepositoryFile> GetHomeReports(string activeView)
        {
            // Client uses __userfolders__\Dashboard for Reports home; GetRepositoryLayout already returns
            // subfolders and their files when Recursive = true.
            return new List<RepositoryFile>();
        }

        public override Tuple<bool, byte[]> GetPreviewImage(string path)
        {
            throw new NotImplementedException();
        }

        public override void UpdatePreviewImage(string path, byte[] image)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null for every user ID.
        /// </summary>
        public override byte[] GetUserImage(int nUserID)
        {
            return null;
        }
        #endregion

        #region Unused as export import removed

        /// <summary>
        /// Import and export are reported as unavailable, and every other member of this region
        /// throws NotImplementedException.
        /// </summary>
        public override bool CanImportExportRepository()
        {
            return false;
        }

        public override Dictionary<string, byte[]> ExportReportFiles(string path)
        {
            throw new NotImplementedException();
        }

        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(
            Stream stream, Func<string, byte[], byte[]> fileAction)
        {
            throw new NotImplementedException();
        }

        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream)
        {
            throw new NotImplementedException();
        }

        public override bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
        {
            throw new NotImplementedException();
        }

        public override bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
        {
            throw new NotImplementedException();
        }

        public override bool ImportReportLink(string path, string reportName, byte[] file)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Grid Repository Functions

        public override RepositoryFolder GetPublishedGridsLayout()
        {
            throw new NotImplementedException();
        }

        public override RepositoryFolder GetPublishedGridsLayout(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The connections, PowerPoint template and SQL query layouts return empty trees, while the
        /// grid, schedule-folder and template-workbook layouts throw.
        /// </summary>
        public override RepositoryFolder GetPublishedConnectionsLayout()
        {
            return new RepositoryFolder();
        }

        public override RepositoryFolder GetPublishedPowerpointTemplatesLayout()
        {
            return new RepositoryFolder();
        }

        public override RepositoryFolder GetScheduleFolders(string folder)
        {
            throw new NotImplementedException();
        }

        public override RepositoryFolder GetPublishedSqlQueriesLayout()
        {
            return new RepositoryFolder();
        }

        public override RepositoryFolder GetPublishedTemplateWorkbooksLayout(string folder)
        {
            throw new NotImplementedException();
        }

        public override string AddUrl(string Folder, RepositoryUrlFile repoURL)
        {
            throw new NotImplementedException();
        }

        public override string GetUrlReportLink(string FilePath)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Permissions Related Functions

        /// <summary>
        /// Every member of this region throws NotImplementedException; in this class, permission
        /// checks go through CheckGenericPermissionsForRole instead.
        /// </summary>
        public override DataSet GetRepositoryUsersGroups()
        {
            throw new NotImplementedException();
        }

        public override DataSet GetRepositoryPermissionTypes()
        {
            throw new NotImplementedException();
        }

        public override void AddItemPermission(
            string path,
            string memberType,
            int memberID,
            string accessRight)
        {
            throw new NotImplementedException();
        }

        public override void RemoveItemPermssion(string path, int permissionID)
        {
            throw new NotImplementedException();
        }

        public override void UpdateItemPermission(
            string path,
            int permissionID,
            string memberType,
            int memberID,
            string accessRight)
        {
            throw new NotImplementedException();
        }

        public override DataSet GetPermissionDetails(string path, int permissionID)
        {
            throw new NotImplementedException();
        }

        public override void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
        {
            throw new NotImplementedException();
        }

        public override void SetFolderPermission(string folderid, string sid, string permission)
        {
            throw new NotImplementedException();
        }

        public override RepositoryUserCollection ExpandMembers(
            RepositoryMember memberGroup,
            Guid scheduleGuid)
        {
            throw new NotImplementedException();
        }

        public override List<string> GetRepositoryUserFields()
        {
            throw new NotImplementedException();
        }

        public override List<object> GetAdminRoles()
        {
            throw new NotImplementedException();
        }

        public override DataTable GetRepositoryTree()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
