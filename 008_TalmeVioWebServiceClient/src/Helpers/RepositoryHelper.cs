/*
 * Reads a zip archive into memory, groups its file entries by the folder path before the last '/',
 * then imports each folder as one report through the repository client. A folder whose last
 * segment ends in ".url" is imported as a link from one of its files. Any other folder has its
 * non-workbook files published one by one with PublishImage before the remaining workbook files go
 * to ImportReportFiles. Every folder produces exactly one message, which is raised through
 * ImportProgress and appended to resultList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Resources;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.WebServiceClient.Helpers
{
    public static class RepositoryHelper
    {
        /// <summary>
        /// Is raised when an item is added during import from *.XL3RZ
        /// </summary>
        public static event EventHandler<EventArgs<string>> ImportProgress;

        private static void OnImportProgress(string progress)
        {
            ImportProgress?.Invoke(null, new EventArgs<string>(progress));
        }

        /// <summary>
        /// All entries are fully read before any import starts. Each folder's outcome message is
        /// added to resultList in dictionary order.
        /// </summary>
        public static void ImportXL3RZ(RepositoryServerClient repoClient, string filename, List<string> resultList)
        {
            var folderData = new Dictionary<string, Dictionary<string, byte[]>>();

            using (var zip = ZipFile.OpenRead(filename))
            {
                // Directory entries have an empty Name because their full name ends with '/', so
                // only file entries are read.
                foreach (var entry in zip.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)))
                {
                    using (var unzippedEntry = entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        unzippedEntry.CopyTo(ms);
                        var data = ms.ToArray();

                        var i = entry.FullName.LastIndexOf('/');
                        // An entry at the archive root has no '/', so i is -1 and it is grouped
                        // under an empty folder, which is later reported as a bad report.
                        var folder = i < 0 ? string.Empty : entry.FullName.Substring(0, i);
                        var reportName = entry.FullName.Substring(i + 1);

                        if (!folderData.TryGetValue(folder, out var probe))
                        {
                            probe = new Dictionary<string, byte[]>();
                            folderData[folder] = probe;
                        }

                        // If two entries share a full name, the later one overwrites the earlier
                        // bytes.
                        probe[reportName] = data;
                    }
                }
            }

            // Every folder added above holds at least one file, so this throws only for an archive
            // with no file entries, and it does so before anything is published.
            if (!folderData.Any(folder => folder.Value.Any()))
            {
                throw new TaskCanceledException(TextResources.GetString("repoImportNoItemsFound"));
            }

            foreach (var folder in folderData)
            {
                ImportReport(repoClient, folder, resultList);
            }
        }

        private static void ImportReport(RepositoryServerClient repoClient,
            KeyValuePair<string, Dictionary<string, byte[]>> report,
            List<string> resultList)
        {
            // Example: "Reports/Finance/Sales" gives folderString "Reports", folderParent
            // "Finance" and reportName "Sales"; "a/b/c/d" gives "a/b", "c" and "d". Fewer than
            // three segments, as in "Finance/Sales", leaves all three null.
            var folderList = report.Key.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string folderString = null;
            string folderParent = null;
            string reportName = null;
            if (folderList.Length > 2)
            {
                folderString = string.Join("/", folderList.Take(folderList.Length - 2));
                folderParent = folderList[folderList.Length - 2];
                reportName = folderList[folderList.Length - 1];
            }

            if (folderString == null || folderParent == null || reportName == null)
            {
                // folderParent is always null here, so the message names the raw folder key.
                var message = string.Format(TextResources.GetString("repoImportBadReportFormat"), folderParent ?? report.Key);
                OnImportProgress(message);
                resultList.Add(message);

                return;
            }

            var success = false;
            if (!reportName.EndsWith(".url"))
            {
                var imageFiles = new List<KeyValuePair<string, byte[]>>();

                foreach (var file in report.Value)
                {
                    switch (file.Key)
                    {
                        case "workbook.xlsx":
                        case "workbook.xls":
                        case "workbook.xl3xml":
                        case "workbook.css":
                            break;
                        default:
                            imageFiles.Add(file);
                            break;
                    }
                }

                // Removal runs in its own loop because changing report.Value while enumerating it
                // would throw.
                foreach (var file in imageFiles)
                {
                    report.Value.Remove(file.Key);
                }

                // The images go out before the workbook import and are not rolled back if
                // ImportReportFiles then fails.
                foreach (var file in imageFiles)
                {
                    repoClient.PublishImage(file.Key, file.Value);
                }

                success = repoClient.ImportReportFiles(folderString, folderParent, report.Value);
            }
            else
            {                
                // Only the first file in the folder's dictionary is sent as the link body; any
                // other files are ignored.
                var reportFile = report.Value.FirstOrDefault().Value;
                if (reportFile != null)
                {
                    success = repoClient.ImportReportLink(folderString, folderParent, reportFile);
                }
            }

            // folderParent is never null on this path, so the message names the report's parent
            // folder.
            var result = string.Format(TextResources.GetString(success ? "repoImportReportImportedFormat" : "repoImportBadReportFormat"), folderParent ?? report.Key);
            OnImportProgress(result);
            resultList.Add(result);
        }
    }
}
