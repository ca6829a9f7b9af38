/*
 * Declares byte storage for file versions, addressed by blob reference strings. Upload takes
 * tenant, folder and file-name hints instead of a reference and returns a string; UploadToPath
 * writes to a reference the caller gives, and copying also has a cancellable asynchronous form.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TalmeVio.Web.Repository
{
    /// <summary>
    /// Byte storage for repository file versions; a blob reference is "{container}/{path}".
    /// </summary>
    public interface IBlobStorageProvider
    {
        string Upload(byte[] content, string tenantName, string folderHint, string fileNameHint);
        void UploadToPath(byte[] content, string blobReference);
        byte[] Download(string blobReference);
        void Delete(string blobReference);
        bool Exists(string blobReference);
        void Copy(string sourceBlobReference, string destinationBlobReference);
        Task CopyAsync(string sourceBlobReference, string destinationBlobReference, CancellationToken ct = default);
    }
}
