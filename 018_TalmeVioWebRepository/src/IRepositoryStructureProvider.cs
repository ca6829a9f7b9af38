/*
 * Declares the metadata side of a tenant's repository: folders, files and numbered file versions.
 * Lookups and folder creation take a RepositoryFolderType and a path relative to that type's root;
 * rename, move, delete and version calls take integer ids. The delete calls return blob references
 * so the caller can remove the matching bytes from blob storage once the rows are gone. In the SQL
 * implementation EnsureTenantInitialized selects the tenant the later calls work on, so it comes
 * first.
 */
using System.Collections.Generic;
using TalmeVio.Web.Repository.Sql;

namespace TalmeVio.Web.Repository
{
    /// <summary>
    /// The folder, file and version rows of a tenant's repository; the bytes live in the blob store.
    /// Paths are relative to the type root; methods that delete rows return the blob references to delete.
    /// </summary>
    public interface IRepositoryStructureProvider
    {
        void EnsureTenantInitialized(string tenantName, string user);
        FolderDto GetFolderByPath(RepositoryFolderType folderType, string relativePath);
        IEnumerable<FolderDto> GetSubfolders(RepositoryFolderType folderType, string relativePath);
        IEnumerable<FolderDto> GetDescendants(RepositoryFolderType folderType, string relativePath);
        IEnumerable<FolderDto> GetFolderTree(RepositoryFolderType folderType);
        void CreateFolder(RepositoryFolderType folderType, string parentRelativePath, string name, string user);
        void RenameFolder(int folderId, string name);
        void MoveFolder(int folderId, int destinationFolderId);
        IEnumerable<string> DeleteFolder(int folderId);
        /// <summary>
        /// In the SQL implementation a null fileExtension returns every file of the folders, and
        /// otherwise FileName must end with it.
        /// </summary>
        IEnumerable<FileDto> GetFilesInFolders(IEnumerable<int> folderIds, string fileExtension);
        IEnumerable<FileDto> SearchFiles(RepositoryFolderType folderType, string searchString);
        FileDto GetFileByPath(RepositoryFolderType folderType, string relativePath);
        FileDto GetFile(int folderId, string fileName);
        bool FileExists(int folderId, string fileName);
        int CreateFile(int folderId, string name, string fileName, string description, string contentType, string user);
        void RenameFile(int fileId, string name, string fileName, string user);
        void MoveFile(int fileId, int destinationFolderId, string user);
        IEnumerable<string> DeleteFile(int fileId);
        IEnumerable<FileVersionDto> GetFileVersions(int fileId);
        FileVersionDto GetLiveFileVersion(int fileId);
        /// <summary>
        /// makeLive decides whether the new version also becomes the file's live version; sizeBytes
        /// may be null.
        /// </summary>
        void CreateFileVersion(int fileId, string blobReference, long? sizeBytes, string description, string user, bool makeLive);
        void UpdateVersionDescription(int fileId, int versionNumber, string description);
        void UpdateLiveVersion(int fileId, int versionNumber);
        void UpdateFileLocked(int fileId, bool isLocked);
    }
}
