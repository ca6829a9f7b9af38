/*
 * Uploads a byte array as a named blob to a container client built from application settings,
 * replacing any blob of that name. The settings pick how the client authenticates: managed
 * identity first, then a client secret, and otherwise a connection string with a separate
 * container name.
 */
using System;
using System.IO;
using Azure.Identity;
using Azure.Storage.Blobs;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// Azure Blob controller
    /// </summary>
    public class AzureBlobController
    {
        /// <summary>
        /// The send file.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="file">
        /// The file.
        /// </param>
        public static void SendFile(string fileName, byte[] file)
        {
            var blobServiceClient = GetBlobContainer();
            using (Stream stream = new MemoryStream(file))
            {
                BlobClient blobClient = blobServiceClient.GetBlobClient(fileName);
                // Deleting first lets an upload replace an existing blob, because Upload without
                // an overwrite flag fails when the blob already exists.
                blobClient.DeleteIfExists();
                blobClient.Upload(stream);
            }
        }

        /// <summary>
        /// The get blob container.
        /// </summary>
        /// <returns>
        /// A BlobContainerClient
        /// </returns>
        private static BlobContainerClient GetBlobContainer()
        {
            // The flags are checked in order, so when both are set, managed identity wins.
            if (AppSettings.ScheduleAzureBlobManagedIdentity)
            {
                // In both credential branches the URL must address the container itself, not just
                // the storage account.
                var blobUri = new Uri(AppSettings.ScheduleAzureBlobUrl);
                // Passing false leaves out the interactive browser sign-in, which a server cannot
                // show.
                var credential = new DefaultAzureCredential(false);
                return new BlobContainerClient(blobUri, credential);
            }

            if (AppSettings.ScheduleAzureBlobUseClientSecret)
            {
                var blobUri = new Uri(AppSettings.ScheduleAzureBlobUrl);
                var credential = new ClientSecretCredential(
                    AppSettings.ScheduleAzureBlobTenantID,
                    AppSettings.ScheduleAzureBlobClientID,
                    AppSettings.ScheduleAzureBlobClientSecret);
                return new BlobContainerClient(blobUri, credential);
            }

            return new BlobContainerClient(AppSettings.ScheduleAzureBlobConnectionString, AppSettings.ScheduleAzureBlobContainer);
        }
    }
}
