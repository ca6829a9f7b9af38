/*
 * Stores and retrieves byte content as blobs in one Azure Blob Storage container, addressing each
 * blob by a reference string. Upload builds a sanitised "tenant/folder/guid_name" path and returns
 * it prefixed with the container name; every other operation strips that prefix again through
 * ExtractBlobPath before resolving a BlobClient. Service and container clients are cached in
 * static dictionaries shared by all instances, so the container is created on first access rather
 * than per call. Copy tries a server-side copy from a one-hour read SAS URI and polls until it
 * completes, falling back to download and re-upload when that path fails.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace TalmeVio.Web.Repository
{

    /// <summary>
    /// Azure Blob Storage implementation of IBlobStorageProvider.
    /// </summary>
    public class AzureBlobStorageProvider : IBlobStorageProvider
    {
        /// <summary>
        /// Process-wide cache of service clients keyed by the exact connection string (ordinal
        /// comparison), so instances that share a connection string reuse one client.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BlobServiceClient> _serviceClients = new ConcurrentDictionary<string, BlobServiceClient>(StringComparer.Ordinal);
        /// <summary>
        /// Container clients are cached per connection string and container name pair, so the
        /// CreateIfNotExists call in ContainerClient normally runs once per pair per process rather
        /// than on every operation.
        /// </summary>
        private static readonly ConcurrentDictionary<(string ConnectionString, string ContainerName), BlobContainerClient> _containerClients = new ConcurrentDictionary<(string ConnectionString, string ContainerName), BlobContainerClient>();

        private readonly string _connectionString;
        private readonly string _containerName;
        private readonly TalmeVio.ITalmeVioLogger _logger;

        /// <summary>
        /// Resolved lazily on each access; the first use of a connection string creates the client
        /// and later uses return the cached one.
        /// </summary>
        private BlobServiceClient BlobServiceClient => _serviceClients.GetOrAdd(_connectionString, cs => new BlobServiceClient(cs));

        /// <summary>
        /// GetOrAdd may run this factory more than once under concurrent first access, but only one
        /// resulting client is stored, and CreateIfNotExists tolerates an existing container.
        /// </summary>
        private BlobContainerClient ContainerClient => _containerClients.GetOrAdd((_connectionString, _containerName), key =>
        {
            var container = BlobServiceClient.GetBlobContainerClient(key.ContainerName);
            container.CreateIfNotExists();
            return container;
        });

        /// <summary>
        /// Initialises a new instance of the AzureBlobStorageProvider class.
        /// </summary>
        /// <param name="connectionString">Azure Storage connection string. If null, uses BlobStorageConnectionString from AppSettings.</param>
        /// <param name="containerName">Blob container name (default: "repository").</param>
        /// <exception cref="ArgumentNullException">Thrown when connectionString is null and AppSettings.BlobStorageConnectionString is not configured.</exception>
        public AzureBlobStorageProvider(string connectionString = null, string containerName = "repository", TalmeVio.ITalmeVioLogger logger = null)
        {
            // The explicit argument wins, then the application setting; the exception is thrown
            // only when both are null.
            _connectionString = connectionString ?? TalmeVio.Web.Core.AppSettings.BlobStorageConnectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _containerName = containerName;
            // Without an injected logger one is resolved from the global service provider, which
            // therefore has to be set up before this constructor runs.
            _logger = logger ?? TalmeVio.ServiceProvider.Current.GetInstance<TalmeVio.ITalmeVioLogger>();
        }

        /// <summary>
        /// Uploads Content to Azure Blob Storage with path: {tenantName}/{folderHint}/{guid}_{filename}.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when content is null/empty.</exception>
        public string Upload(byte[] content, string tenantName, string folderHint, string fileNameHint)
        {
            if (content == null || content.Length == 0)
            {
                throw new ArgumentException("Content cannot be empty", nameof(content));
            }

            // A fresh GUID goes into every path, so two uploads with the same hints never
            // overwrite each other even though overwrite is enabled below.
            var blobPath = BuildBlobPath(tenantName, folderHint, fileNameHint);
            BlobClient blobClient = ContainerClient.GetBlobClient(blobPath);

            using (var stream = new MemoryStream(content))
            {
                blobClient.Upload(stream, overwrite: true);
            }

            // For container "repository" this returns e.g.
            // "repository/acme/files/<guid>_report.xlsx"; ExtractBlobPath strips the prefix again
            // when the reference comes back.
            return _containerName + "/" + blobPath;
        }

        /// <summary>
        /// Uploads content to the provided blob reference, overwriting any existing blob.
        /// </summary>
        public void UploadToPath(byte[] content, string blobReference)
        {
            if (content == null || content.Length == 0)
            {
                throw new ArgumentException("Content cannot be empty", nameof(content));
            }

            if (string.IsNullOrWhiteSpace(blobReference))
            {
                throw new ArgumentException("Blob reference cannot be empty", nameof(blobReference));
            }

            // Accepts either form of reference, with or without the container prefix, and
            // overwrites whatever blob is already at that path.
            var blobPath = ExtractBlobPath(blobReference);
            BlobClient blobClient = ContainerClient.GetBlobClient(blobPath);

            using (var stream = new MemoryStream(content))
            {
                blobClient.Upload(stream, overwrite: true);
            }
        }

        /// <summary>
        /// Download blob content from the provided blob reference.
        /// </summary>
        public byte[] Download(string blobReference)
        {
            if (string.IsNullOrWhiteSpace(blobReference))
            {
                throw new ArgumentException("Blob reference cannot be empty", nameof(blobReference));
            }

            var blobPath = ExtractBlobPath(blobReference);
            BlobClient blobClient = ContainerClient.GetBlobClient(blobPath);

            using (var memoryStream = new MemoryStream())
            {
                // The whole blob is buffered in memory, so the returned array is as large as the
                // blob; a zero-length blob yields an empty array.
                blobClient.DownloadTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Delete blob from storage using the provided blob reference.
        /// </summary>
        public void Delete(string blobReference)
        {
            // Unlike Download and UploadToPath, a blank reference is not an error here.
            if (string.IsNullOrWhiteSpace(blobReference))
            {
                return; // No-op for empty reference
            }

            var blobPath = ExtractBlobPath(blobReference);
            BlobClient blobClient = ContainerClient.GetBlobClient(blobPath);
            // A missing blob is not an error, so Delete can be repeated safely.
            blobClient.DeleteIfExists();
        }

        /// <summary>
        /// Checks whether a blob exists.
        /// </summary>
        public bool Exists(string blobReference)
        {
            if (string.IsNullOrWhiteSpace(blobReference))
            {
                return false;
            }

            var blobPath = ExtractBlobPath(blobReference);
            BlobClient blobClient = ContainerClient.GetBlobClient(blobPath);
            return blobClient.Exists();
        }

        /// <summary>
        /// Copies a blob within the container using sync wrapper.
        /// </summary>
        public void Copy(string sourceBlobReference, string destinationBlobReference)
            => CopyAsync(sourceBlobReference, destinationBlobReference).GetAwaiter().GetResult();

        /// <summary>
        /// Copies a blob within the container.
        /// </summary>
        public async Task CopyAsync(string sourceBlobReference, string destinationBlobReference, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(sourceBlobReference))
                throw new ArgumentException("Blob reference cannot be empty", nameof(sourceBlobReference));
            if (string.IsNullOrWhiteSpace(destinationBlobReference))
                throw new ArgumentException("Blob reference cannot be empty", nameof(destinationBlobReference));

            var sourcePath = ExtractBlobPath(sourceBlobReference);
            var destPath = ExtractBlobPath(destinationBlobReference);
            BlobClient sourceBlob = ContainerClient.GetBlobClient(sourcePath);
            BlobClient destBlob = ContainerClient.GetBlobClient(destPath);

            // This check sits outside the try below, so a missing source propagates to the caller
            // instead of triggering the fallback.
            if (!await sourceBlob.ExistsAsync(ct).ConfigureAwait(false))
                throw new System.InvalidOperationException("Source blob does not exist.");

            _logger.Information("Blob copy start: {sourceBlobReference} -> {destinationBlobReference}", sourceBlobReference, destinationBlobReference);
            try
            {
                Uri sourceUri;
                try
                {
                    // Signing needs the client to hold the account key from the connection string;
                    // the SAS grants read only and expires one hour from now.
                    sourceUri = sourceBlob.GenerateSasUri(Azure.Storage.Sas.BlobSasPermissions.Read, System.DateTimeOffset.UtcNow.AddHours(1));
                }
                catch (System.Exception sasEx)
                {
                    _logger.Error(sasEx, "Unable to generate SAS for blob copy, falling back to download/upload: {sourceBlobReference} -> {destinationBlobReference}", sourceBlobReference, destinationBlobReference);
                    // Rethrowing as InvalidOperationException lets the outer filter classify a SAS
                    // failure as a primary-path failure, so the download/upload fallback below
                    // still runs.
                    throw new System.InvalidOperationException("Unable to generate SAS for blob copy.", sasEx);
                }

                await destBlob.StartCopyFromUriAsync(sourceUri, cancellationToken: ct).ConfigureAwait(false);
                await WaitForBlobCopyCompletionAsync(destBlob, sourceBlobReference, destinationBlobReference, ct).ConfigureAwait(false);
                _logger.Information("Blob copy completed using server-side copy: {sourceBlobReference} -> {destinationBlobReference}", sourceBlobReference, destinationBlobReference);
            }
            catch (System.Exception ex) when (IsCopyPrimaryPathFailure(ex))
            {
                // Only request, timeout and invalid-operation failures reach this path;
                // cancellation and other exceptions propagate unchanged.
                _logger.Error(ex, "Blob server-side copy failed; attempting fallback download/upload: {sourceBlobReference} -> {destinationBlobReference}", sourceBlobReference, destinationBlobReference);

                try
                {
                    // Clears any partial or pending copy target before rewriting it; a failure
                    // here is logged and swallowed so the fallback still proceeds.
                    await destBlob.DeleteIfExistsAsync(cancellationToken: ct).ConfigureAwait(false);
                }
                catch (System.Exception deleteEx)
                {
                    _logger.Error(deleteEx, "Failed to delete destination blob before fallback: {destinationBlobReference}", destinationBlobReference);
                }

                // The fallback uses the synchronous Download and UploadToPath, so the cancellation
                // token is not observed from here on.
                var bytes = Download(sourceBlobReference);
                if (bytes != null && bytes.Length > 0)
                {
                    UploadToPath(bytes, destinationBlobReference);
                    _logger.Information("Blob fallback upload completed: {sourceBlobReference} -> {destinationBlobReference} (bytes: {byteLength})", sourceBlobReference, destinationBlobReference, bytes.Length);
                }
                else if (bytes != null && bytes.Length == 0)
                {
                    // UploadToPath rejects empty content, so a zero-length source is written
                    // directly through the destination client to keep the copy exact.
                    using (var emptyStream = new MemoryStream(System.Array.Empty<byte>()))
                    {
                        destBlob.Upload(emptyStream, overwrite: true);
                    }

                    _logger.Information("Blob fallback created empty destination blob: {sourceBlobReference} -> {destinationBlobReference}", sourceBlobReference, destinationBlobReference);
                }
            }
        }

        /// <summary>
        /// Decides which exceptions from the server-side copy switch to the download/upload
        /// fallback, including the timeout and failed-status exceptions that the polling loop
        /// throws.
        /// </summary>
        private static bool IsCopyPrimaryPathFailure(System.Exception ex)
        {
            return ex is Azure.RequestFailedException ||
                   ex is System.TimeoutException ||
                   ex is System.InvalidOperationException;
        }

        private async Task WaitForBlobCopyCompletionAsync(BlobBaseClient destBlob, string sourceBlobReference, string destinationBlobReference, CancellationToken ct)
        {
            // With the delay schedule below, 120 polls wait about 108 seconds in total, excluding
            // request time, before the timeout is thrown.
            const int maxAttempts = 120;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // The copy state is read from the destination blob's properties, which the service
                // updates while the copy runs.
                BlobProperties props = (await destBlob.GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
                CopyStatus status = props.CopyStatus;

                if (status == CopyStatus.Success)
                    return;

                // A failed or aborted copy becomes an InvalidOperationException, which CopyAsync
                // treats as a reason to fall back.
                if (status == CopyStatus.Failed || status == CopyStatus.Aborted)
                    throw new System.InvalidOperationException($"Blob copy failed: {props.CopyStatusDescription ?? status.ToString()}");

                // Logs on the 1st, 11th, 21st … polls; the logged number is one-based while the
                // loop counter is zero-based.
                if (attempt == 0 || (attempt % 10 == 0))
                    _logger.Debug("Blob copy pending (attempt {attempt}): {sourceBlobReference} -> {destinationBlobReference}; status={status}; description={description}",
                        attempt + 1, sourceBlobReference, destinationBlobReference, status, props.CopyStatusDescription);

                // Linear back-off capped at one second: attempt 0 waits 250 ms, attempt 10 waits
                // 500 ms, and from attempt 30 on every wait is 1000 ms.
                var delayMs = System.Math.Min(1000, 250 + (attempt * 25));
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }

            // Also reached after the last delay, once all 120 statuses have been pending.
            throw new System.TimeoutException($"Timed out waiting for blob copy to complete: {sourceBlobReference} -> {destinationBlobReference}");
        }

        /// <summary>
        /// Builds Blob path: {TenantName}/{FolderHint}/{GUID}_{FileName}.
        /// Example: "default/my_reports/{guid}_report.ddd". Without a folder hint, "files" is used as the folder.
        /// </summary>
        private string BuildBlobPath(string tenantName, string folderHint, string fileNameHint)
        {
            // Format "N" gives 32 hex digits without hyphens, so the GUID adds no separators to
            // the path.
            var guid = Guid.NewGuid().ToString("N");

            // Build filename: {guid}_{filename}
            string fileName;
            if (!string.IsNullOrWhiteSpace(fileNameHint))
            {
                // Extract extension and name
                var extension = System.IO.Path.GetExtension(fileNameHint);
                // For "Q1 report.v2.xlsx" the extension is ".xlsx" and the name is "Q1 report.v2",
                // which the replacement below turns into "Q1_report_v2".
                var nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(fileNameHint);

                // Sanitize name to prevent path traversal
                nameWithoutExt = Regex.Replace(nameWithoutExt, "[^a-zA-Z0-9_-]", "_");
                // Only the base name is cut to 50 characters; the extension is appended unchanged
                // after it.
                if (nameWithoutExt.Length > 50) nameWithoutExt = nameWithoutExt.Substring(0, 50);

                fileName = guid + "_" + nameWithoutExt + extension;
            }
            else
            {
                // Without a hint the blob name is just the GUID, with no extension.
                fileName = guid;
            }

            // Sanitize tenant and folder names
            var tenantFolder = SanitizeFolderName(tenantName);
            // The tenant name is passed straight to SanitizeFolderName, so it must not be null
            // (Regex.Replace throws on null); a blank folder hint falls back to "files".
            var subFolder = string.IsNullOrWhiteSpace(folderHint) ? "files" : SanitizeFolderName(folderHint);

            return tenantFolder + "/" + subFolder + "/" + fileName;
        }

        /// <summary>
        /// Extracts blob path from blob reference by stripping container prefix if present.
        /// </summary>
        private string ExtractBlobPath(string blobReference)
        {
            // Handle both old format (direct path) and new format (container/path)
            if (blobReference.StartsWith(_containerName + "/", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is matched ignoring case, so "Repository/acme/x" and
                // "repository/acme/x" both resolve to "acme/x"; references without the prefix are
                // returned as they are.
                return blobReference.Substring(_containerName.Length + 1);
            }
            return blobReference;
        }

        /// <summary>
        /// Sanitizes folder name to prevent path traversal attacks.
        /// </summary>
        private string SanitizeFolderName(string folder)
        {
            // Replace invalid characters with underscore
            var sanitized = Regex.Replace(folder, "[^a-zA-Z0-9_-]", "_");

            // Ensure not too long
            if (sanitized.Length > 50)
            {
                // Truncation happens after replacement, so the limit counts sanitised characters.
                sanitized = sanitized.Substring(0, 50);
            }

            // Folder segments are lower-cased, unlike file names, so "Acme" and "ACME" map to the
            // same tenant folder.
            return sanitized.ToLowerInvariant();
        }
    }
}
