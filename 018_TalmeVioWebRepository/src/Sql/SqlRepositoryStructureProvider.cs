/*
 * Keeps a tenant's folders, files and file versions in SQL tables through Dapper, with the folder
 * hierarchy stored as materialised paths. Each folder row holds a slash-terminated PathString and
 * a Depth, so subtrees are found by prefix match rather than by parent links.
 * EnsureTenantInitialized must run first: it stores the tenant's id in _tenantId, which the
 * queries filter on, and it makes one Depth-0 root for each folder type. Each public method opens
 * its own connection through Run; writes share one transaction per call, while reads run without
 * one. The delete calls return blob references so the caller can remove the bytes outside the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalmeVio.Web.Repository.Sql
{
    /// <summary>
    /// The repository structure in the SQL repository database (SQLRepositoryConnectionString): tables
    /// Tenant, FolderType, Folder, [File] and FileVersion, every row carrying its TenantID. A folder's
    /// PathString is slash-terminated and relative to its type root, whose row has PathString "/" and Depth 0.
    /// </summary>
    public class SqlRepositoryStructureProvider : IRepositoryStructureProvider
    {
        private readonly string _connectionString;
        /// <summary>
        /// Set only by EnsureTenantInitialized and used in the WHERE clauses, so one instance works
        /// for one tenant at a time.
        /// </summary>
        private int _tenantId;

        /// <summary>
        /// Takes the connection string from the SQLRepositoryConnectionString app setting.
        /// </summary>
        public SqlRepositoryStructureProvider()
            : this(ConfigurationManager.AppSettings["SQLRepositoryConnectionString"])
        {
        }

        public SqlRepositoryStructureProvider(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Runs a read on a freshly opened connection and disposes the connection afterwards;
        /// callers finish reading with ToList or a single-row query, so nothing is read after
        /// disposal.
        /// </summary>
        private T Run<T>(Func<IDbConnection, T> work)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                return work(conn);
            }
        }

        /// <summary>
        /// Runs all the statements of a write in one transaction; Commit comes only after the
        /// delegate returns, so an exception skips it and disposing the uncommitted transaction
        /// rolls back every statement of that call.
        /// </summary>
        private void Run(Action<IDbConnection, IDbTransaction> work)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    work(conn, tran);
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Turns a relative path into the stored PathString form: backslashes become slashes, outer
        /// slashes are trimmed, and the result is wrapped in slashes. For example "Sales\Q1/"
        /// becomes "/Sales/Q1/", and null, "" or "/" all give "/", the type root.
        /// </summary>
        private static string ToPathString(string relativePath)
        {
            var trimmed = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
            return trimmed.Length == 0 ? "/" : "/" + trimmed + "/";
        }

        public void EnsureTenantInitialized(string tenantName, string user)
        {
            // Finds or inserts the tenant and adds the root folders in one transaction; the IF NOT
            // EXISTS guard means a repeated call adds no second root.
            Run((c, t) =>
            {
                // The nullable scalar is null when no tenant has that name, which falls through to
                // the insert; SCOPE_IDENTITY then gives the new TenantID.
                _tenantId = c.ExecuteScalar<int?>("SELECT TenantID FROM Tenant WHERE Name = @tenantName", new { tenantName }, t)
                    ?? c.ExecuteScalar<int>("INSERT INTO Tenant (Name, CreatedAt) VALUES (@tenantName, SYSUTCDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS int)", new { tenantName }, t);
                // Each root is named after its enum member and typed by its byte value; for
                // example Grids gives Name "Grids" and FolderTypeID 2.
                foreach (RepositoryFolderType type in System.Enum.GetValues(typeof(RepositoryFolderType)))
                {
                    c.Execute(@"IF NOT EXISTS (SELECT 1 FROM Folder WHERE TenantID = @tenant AND FolderTypeID = @type AND Depth = 0)
                        INSERT INTO Folder (TenantID, FolderTypeID, Name, PathString, Depth, CreatedAt, CreatedBy) VALUES (@tenant, @type, @name, '/', 0, SYSUTCDATETIME(), @user)",
                        new { tenant = _tenantId, type = (byte)type, name = type.ToString(), user }, t);
                }
            });
        }

        public FolderDto GetFolderByPath(RepositoryFolderType folderType, string relativePath)
        {
            // Returns null when no folder has that path, and QuerySingleOrDefault throws if more
            // than one row matches.
            return Run(c => c.QuerySingleOrDefault<FolderDto>("SELECT * FROM Folder WHERE TenantID = @tenant AND FolderTypeID = @type AND PathString = @path",
                new { tenant = _tenantId, type = (byte)folderType, path = ToPathString(relativePath) }));
        }

        public IEnumerable<FolderDto> GetSubfolders(RepositoryFolderType folderType, string relativePath)
        {
            var parent = GetFolderByPath(folderType, relativePath);
            if (parent == null) return Enumerable.Empty<FolderDto>();
            // Direct children are the rows one level deeper whose PathString starts with the
            // parent's. For example, parent "/A/" at Depth 1 matches "/A/B/" at Depth 2 but not
            // "/A/B/C/". A missing parent gives an empty list instead of an exception.
            return Run(c => c.Query<FolderDto>("SELECT * FROM Folder WHERE TenantID = @tenant AND FolderTypeID = @type AND Depth = @depth AND LEFT(PathString, LEN(@path)) = @path ORDER BY Name",
                new { tenant = _tenantId, type = (byte)folderType, depth = parent.Depth + 1, path = parent.PathString }).ToList());
        }

        public IEnumerable<FolderDto> GetDescendants(RepositoryFolderType folderType, string relativePath)
        {
            // Matches every row under the prefix except the folder itself, ordered by Depth so
            // that parents come before children; it does not first check that the folder exists.
            var path = ToPathString(relativePath);
            return Run(c => c.Query<FolderDto>("SELECT * FROM Folder WHERE TenantID = @tenant AND FolderTypeID = @type AND PathString <> @path AND LEFT(PathString, LEN(@path)) = @path ORDER BY Depth, Name",
                new { tenant = _tenantId, type = (byte)folderType, path }).ToList());
        }

        public IEnumerable<FolderDto> GetFolderTree(RepositoryFolderType folderType)
        {
            // Includes the Depth-0 root row, and ordering by Depth lists each parent before its
            // children.
            return Run(c => c.Query<FolderDto>("SELECT * FROM Folder WHERE TenantID = @tenant AND FolderTypeID = @type ORDER BY Depth, Name",
                new { tenant = _tenantId, type = (byte)folderType }).ToList());
        }

        public void CreateFolder(RepositoryFolderType folderType, string parentRelativePath, string name, string user)
        {
            // A missing parent throws. The new PathString is the parent's plus the name and a
            // slash: parent "/A/" at Depth 1 and name "B" give "/A/B/" at Depth 2.
            var parent = GetFolderByPath(folderType, parentRelativePath) ?? throw new InvalidOperationException("Folder not found: " + parentRelativePath);
            Run((c, t) => c.Execute("INSERT INTO Folder (TenantID, FolderTypeID, Name, PathString, Depth, CreatedAt, CreatedBy) VALUES (@tenant, @type, @name, @path, @depth, SYSUTCDATETIME(), @user)",
                new { tenant = _tenantId, type = (byte)folderType, name, path = parent.PathString + name + "/", depth = parent.Depth + 1, user }, t));
        }

        /// <summary>
        /// QuerySingle throws when this tenant has no such id, so rename, move and delete fail and
        /// their transaction rolls back.
        /// </summary>
        private FolderDto GetFolder(IDbConnection c, IDbTransaction t, int folderId)
        {
            return c.QuerySingle<FolderDto>("SELECT * FROM Folder WHERE TenantID = @tenant AND FolderID = @folderId", new { tenant = _tenantId, folderId }, t);
        }

        // Moves a folder's subtree to a new PathString prefix (and type root), shifting the depth of every row in it.
        private void Repath(IDbConnection c, IDbTransaction t, FolderDto folder, byte newType, string newPath, int depthShift)
        {
            // Rewrites every row whose PathString starts with the old path, the folder itself
            // included, swapping the old prefix for newPath and keeping the rest. For example,
            // moving "/A/" at Depth 1 to "/X/A/" turns "/A/B/" into "/X/A/B/" and adds 1 to its
            // Depth. File rows point at FolderID, so they follow without change.
            c.Execute(@"UPDATE Folder SET FolderTypeID = @newType, PathString = @newPath + SUBSTRING(PathString, LEN(@oldPath) + 1, 4000), Depth = Depth + @depthShift
                WHERE TenantID = @tenant AND FolderTypeID = @type AND LEFT(PathString, LEN(@oldPath)) = @oldPath",
                new { tenant = _tenantId, type = folder.FolderTypeID, oldPath = folder.PathString, newType, newPath, depthShift }, t);
        }

        public void RenameFolder(int folderId, string name)
        {
            Run((c, t) =>
            {
                var folder = GetFolder(c, t, folderId);
                // Drops the last segment to get the parent's path: "/A/B/" trims to "/A/B", whose
                // last slash is at index 2, giving "/A/". The depth does not change, so the shift
                // passed on the next line is 0.
                var parentPath = folder.PathString.Substring(0, folder.PathString.TrimEnd('/').LastIndexOf('/') + 1);
                Repath(c, t, folder, folder.FolderTypeID, parentPath + name + "/", 0);
                // Only the folder's own Name changes; its descendants keep their names and receive
                // only the new prefix from Repath.
                c.Execute("UPDATE Folder SET Name = @name WHERE FolderID = @folderId", new { name, folderId }, t);
            });
        }

        public void MoveFolder(int folderId, int destinationFolderId)
        {
            Run((c, t) =>
            {
                var folder = GetFolder(c, t, folderId);
                var destination = GetFolder(c, t, destinationFolderId);
                // The folder lands one level below the destination, under its own name, and takes
                // the destination's type. For example, a Depth-3 folder moved under a Depth-1
                // destination gets a shift of 1 + 1 - 3 = -1 for its whole subtree.
                Repath(c, t, folder, destination.FolderTypeID, destination.PathString + folder.Name + "/", destination.Depth + 1 - folder.Depth);
            });
        }

        public IEnumerable<string> DeleteFolder(int folderId)
        {
            // Filled inside the transaction and returned after the commit, so the caller receives
            // references only once the rows are gone.
            List<string> blobs = null;
            Run((c, t) =>
            {
                var folder = GetFolder(c, t, folderId);
                // Matches the folder and all its descendants by PathString prefix; the files query
                // selects the files held in them.
                const string subtree = "SELECT FolderID FROM Folder WHERE TenantID = @tenant AND FolderTypeID = @type AND LEFT(PathString, LEN(@path)) = @path";
                const string files = "SELECT FileID FROM [File] WHERE FolderID IN (" + subtree + ")";
                var args = new { tenant = _tenantId, type = folder.FolderTypeID, path = folder.PathString };
                // The blob references are read before any rows go, and the deletes remove
                // versions, then files, then folders, so referencing rows go before the rows they
                // point to.
                blobs = c.Query<string>("SELECT BlobReference FROM FileVersion WHERE FileID IN (" + files + ")", args, t).ToList();
                c.Execute("DELETE FROM FileVersion WHERE FileID IN (" + files + ")", args, t);
                c.Execute("DELETE FROM [File] WHERE FolderID IN (" + subtree + ")", args, t);
                c.Execute("DELETE FROM Folder WHERE FolderID IN (" + subtree + ")", args, t);
            });
            return blobs;
        }

        public IEnumerable<FileDto> GetFilesInFolders(IEnumerable<int> folderIds, string fileExtension)
        {
            // Dapper expands the folderIds array into an IN list. A null extension matches every
            // file; otherwise the end of FileName is compared, so ".xlsx" checks the last 5
            // characters. Results are sorted by Name.
            return Run(c => c.Query<FileDto>("SELECT * FROM [File] WHERE TenantID = @tenant AND FolderID IN @folderIds AND (@ext IS NULL OR RIGHT(FileName, LEN(@ext)) = @ext) ORDER BY Name",
                new { tenant = _tenantId, folderIds = folderIds.ToArray(), ext = fileExtension }).ToList());
        }

        public IEnumerable<FileDto> SearchFiles(RepositoryFolderType folderType, string searchString)
        {
            // Wraps the text in % to match it anywhere in Name or FileName; a null or empty search
            // string gives "%%", which matches any non-null value. The join limits the results to
            // the type root and supplies FolderPath.
            return Run(c => c.Query<FileDto>(@"SELECT fi.*, fo.PathString AS FolderPath FROM [File] fi JOIN Folder fo ON fo.FolderID = fi.FolderID
                WHERE fi.TenantID = @tenant AND fo.FolderTypeID = @type AND (fi.Name LIKE @pattern OR fi.FileName LIKE @pattern)",
                new { tenant = _tenantId, type = (byte)folderType, pattern = "%" + searchString + "%" }).ToList());
        }

        public FileDto GetFileByPath(RepositoryFolderType folderType, string relativePath)
        {
            // Splits the path at its last slash: "A/B/report.xlsx" looks up folder "A/B" and file
            // "report.xlsx", and a path with no slash looks in the type root.
            var trimmed = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
            var slash = trimmed.LastIndexOf('/');
            var folder = GetFolderByPath(folderType, slash < 0 ? string.Empty : trimmed.Substring(0, slash));
            // Returns null for an unknown folder instead of throwing.
            return folder == null ? null : GetFile(folder.FolderID, trimmed.Substring(slash + 1));
        }

        public FileDto GetFile(int folderId, string fileName)
        {
            // Returns null when the folder holds no file with exactly that FileName.
            return Run(c => c.QuerySingleOrDefault<FileDto>("SELECT * FROM [File] WHERE TenantID = @tenant AND FolderID = @folderId AND FileName = @fileName",
                new { tenant = _tenantId, folderId, fileName }));
        }

        public bool FileExists(int folderId, string fileName)
        {
            return GetFile(folderId, fileName) != null;
        }

        public int CreateFile(int folderId, string name, string fileName, string description, string contentType, string user)
        {
            // A new file starts unlocked with LiveVersion 0; version numbers start at 1, so no
            // version is live until CreateFileVersion sets one. Returns the new FileID from
            // SCOPE_IDENTITY.
            return Run(c => c.ExecuteScalar<int>(@"INSERT INTO [File] (TenantID, FolderID, Name, FileName, Description, ContentType, LiveVersion, IsLocked, ModifiedAt, ModifiedBy)
                VALUES (@tenant, @folderId, @name, @fileName, @description, @contentType, 0, 0, SYSUTCDATETIME(), @user); SELECT CAST(SCOPE_IDENTITY() AS int)",
                new { tenant = _tenantId, folderId, name, fileName, description, contentType, user }));
        }

        public void RenameFile(int fileId, string name, string fileName, string user)
        {
            Run((c, t) => c.Execute("UPDATE [File] SET Name = @name, FileName = @fileName, ModifiedAt = SYSUTCDATETIME(), ModifiedBy = @user WHERE TenantID = @tenant AND FileID = @fileId",
                new { tenant = _tenantId, fileId, name, fileName, user }, t));
        }

        public void MoveFile(int fileId, int destinationFolderId, string user)
        {
            // Only FolderID changes; the file's versions and blob references stay as they are.
            Run((c, t) => c.Execute("UPDATE [File] SET FolderID = @destinationFolderId, ModifiedAt = SYSUTCDATETIME(), ModifiedBy = @user WHERE TenantID = @tenant AND FileID = @fileId",
                new { tenant = _tenantId, fileId, destinationFolderId, user }, t));
        }

        public IEnumerable<string> DeleteFile(int fileId)
        {
            List<string> blobs = null;
            Run((c, t) =>
            {
                var args = new { tenant = _tenantId, fileId };
                // Collects the references before the version rows are deleted, and the versions go
                // before the file row.
                blobs = c.Query<string>("SELECT BlobReference FROM FileVersion WHERE TenantID = @tenant AND FileID = @fileId", args, t).ToList();
                c.Execute("DELETE FROM FileVersion WHERE TenantID = @tenant AND FileID = @fileId", args, t);
                c.Execute("DELETE FROM [File] WHERE TenantID = @tenant AND FileID = @fileId", args, t);
            });
            return blobs;
        }

        public IEnumerable<FileVersionDto> GetFileVersions(int fileId)
        {
            return Run(c => c.Query<FileVersionDto>("SELECT * FROM FileVersion WHERE TenantID = @tenant AND FileID = @fileId ORDER BY VersionNumber",
                new { tenant = _tenantId, fileId }).ToList());
        }

        public FileVersionDto GetLiveFileVersion(int fileId)
        {
            // Joins on the file's LiveVersion, so this returns null when the file is missing or
            // LiveVersion matches no version, as with 0 right after CreateFile.
            return Run(c => c.QuerySingleOrDefault<FileVersionDto>(@"SELECT v.* FROM FileVersion v JOIN [File] f ON f.FileID = v.FileID AND f.LiveVersion = v.VersionNumber
                WHERE v.TenantID = @tenant AND v.FileID = @fileId", new { tenant = _tenantId, fileId }));
        }

        public void CreateFileVersion(int fileId, string blobReference, long? sizeBytes, string description, string user, bool makeLive)
        {
            Run((c, t) =>
            {
                // The next number is one past the highest existing one, or 1 for a file with none;
                // versions 1 and 2 give 3. It is read in the same transaction as the insert.
                var version = c.ExecuteScalar<int>("SELECT ISNULL(MAX(VersionNumber), 0) + 1 FROM FileVersion WHERE TenantID = @tenant AND FileID = @fileId", new { tenant = _tenantId, fileId }, t);
                c.Execute(@"INSERT INTO FileVersion (FileID, TenantID, VersionNumber, BlobReference, SizeBytes, Description, CreatedAt, CreatedBy)
                    VALUES (@fileId, @tenant, @version, @blobReference, @sizeBytes, @description, SYSUTCDATETIME(), @user)",
                    new { tenant = _tenantId, fileId, version, blobReference, sizeBytes, description, user }, t);
                // ModifiedAt and ModifiedBy are updated on every call; the LiveVersion clause is
                // appended only when makeLive is set.
                c.Execute("UPDATE [File] SET ModifiedAt = SYSUTCDATETIME(), ModifiedBy = @user" + (makeLive ? ", LiveVersion = @version" : "") + " WHERE TenantID = @tenant AND FileID = @fileId",
                    new { tenant = _tenantId, fileId, version, user }, t);
            });
        }

        public void UpdateVersionDescription(int fileId, int versionNumber, string description)
        {
            Run((c, t) => c.Execute("UPDATE FileVersion SET Description = @description WHERE TenantID = @tenant AND FileID = @fileId AND VersionNumber = @versionNumber",
                new { tenant = _tenantId, fileId, versionNumber, description }, t));
        }

        public void UpdateLiveVersion(int fileId, int versionNumber)
        {
            // Writes the number as given; while it matches no version row, GetLiveFileVersion
            // returns null.
            Run((c, t) => c.Execute("UPDATE [File] SET LiveVersion = @versionNumber WHERE TenantID = @tenant AND FileID = @fileId",
                new { tenant = _tenantId, fileId, versionNumber }, t));
        }

        public void UpdateFileLocked(int fileId, bool isLocked)
        {
            Run((c, t) => c.Execute("UPDATE [File] SET IsLocked = @isLocked WHERE TenantID = @tenant AND FileID = @fileId",
                new { tenant = _tenantId, fileId, isLocked }, t));
        }
    }
}
