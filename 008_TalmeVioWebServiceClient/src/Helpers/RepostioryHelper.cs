using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using TalmeVio.Resources;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.WebServiceClient.Helpers
{
	public static class RepostioryHelper
	{
		public static event EventHandler<EventArgs<string>> ImportProgress;

		private static void OnImportProgress(string progress)
		{
			ImportProgress?.Invoke(null, new EventArgs<string>(progress));
		}

		public static void ImportXL3RZ(RepositoryServerClient repoClient, string filename, List<string> resultList)
		{
			Dictionary<string, Dictionary<string, byte[]>> folderList = new Dictionary<string, Dictionary<string, byte[]>>();

			// Get the files to upload from the selected zip:
			using (ZipFile zf = ZipFile.Read(filename))
			{
				foreach (ZipEntry entry in zf.Entries.Where(entry => !entry.IsDirectory))
				{
					using (var fileStream = entry.OpenReader())
					{
						byte[] file = new byte[fileStream.Length];
						// Reads repeat until the buffer is full; an entry is limited to
						// int.MaxValue bytes.
						int read = 0;
						int count;
						while (read < file.Length && (count = fileStream.Read(file, read, file.Length - read)) > 0)
						{
							read += count;
						}

						int split = entry.FileName.LastIndexOf('/');
						// Entries with no '/' give split -1 and an empty path, which is later
						// reported as a bad report format.
						string path = split >= 0 ? entry.FileName.Substring(0, split) : string.Empty;
						string filePath = entry.FileName.Substring(split + 1);

						// Entries sharing a directory are grouped; a repeated file name in one
						// folder keeps the last entry's bytes.
						if (!folderList.TryGetValue(path, out Dictionary<string, byte[]> list))
						{
							list = new Dictionary<string, byte[]>();
							folderList[path] = list;
						}
						list[filePath] = file;
					}
				}
			}

			// Check for valid files (only checking that any files were found, not checking the validity of their content)
			if (!folderList.Any(file => file.Value.Any()))
			{
				// Thrown only when no folder holds any file, before anything is uploaded.
				throw new TaskCanceledException(TextResources.GetString("repoImportNoItemsFound"));
			}

			// Import the selected files:
			foreach (KeyValuePair<string, Dictionary<string, byte[]>> item in folderList)
			{
				ImportReport(repoClient, item, resultList);
			}
		}

		/// <summary>
		/// Imports a report from a dictionary of file path => file contents to upload to the given server.
		/// Currently only handles imports of full reports (include excel and xl3x files).
		/// </summary>
		/// <remarks>
		/// Currently ONLY private to prevent clients from uploading arbitrary files by passing in invalid paths, etc
		/// </remarks>
		/// <param name="repoClient">Web server client</param>
		/// <param name="report">Server target folder path => dictionary of file names and file byte arrays</param>
		/// <param name="resultList">Receives the outcome message of the import</param>
		private static void ImportReport(RepositoryServerClient repoClient, KeyValuePair<string, Dictionary<string, byte[]>> report, List<string> resultList)
		{
			string[] pathParts = report.Key.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
			string folderTarget = null;
			string reportName = null;
			string fileName = null;
			if (pathParts.Length > 2)
			{
				// Only keys of three or more segments are accepted: "a/b/Sales/Q1" gives folder
				// "a/b", report "Sales", file "Q1". The last segment is the entry's final folder
				// name, not a zip file name.
				folderTarget = String.Join("/", pathParts.Take(pathParts.Length - 2));
				reportName = pathParts[pathParts.Length - 2];
				fileName = pathParts[pathParts.Length - 1];
			}

			if (folderTarget == null || reportName == null || fileName == null)
			{
				string outcome = string.Format(TextResources.GetString("repoImportBadReportFormat"), reportName ?? report.Key);
				OnImportProgress(outcome);
				resultList.Add(outcome);
				return;
			}

			bool success = false;
			// The link branch is chosen by the folder's last segment ending in ".url", not by the
			// names of the files inside it.
			if (!fileName.EndsWith(".url"))
			{
				// First separate the image files from the workbook files, as the images are published on their own
				List<KeyValuePair<string, byte[]>> removeList = new List<KeyValuePair<string, byte[]>>();
				foreach(var file in report.Value)
				{
					switch (file.Key)
					{
						case "workbook.xlsx":
						case "workbook.xls":
						case "workbook.xl3xml":
						case "workbook.css":
							// Skip these files
							break;

						default: 
							// Add all other files to the removeList
							removeList.Add(file);
							break;
                    }
                }

				// Remove all the image files from the file list
				foreach(var removeItem in removeList)
				{
					// Removal mutates the dictionary held in folderList, so after this only the
					// four workbook files remain for upload.
					report.Value.Remove(removeItem.Key);
				}

				// Now upload the extracted image files
				foreach (KeyValuePair<string, byte[]> file in removeList)
				{
					// Images are published before the report import and their results are not
					// checked; a failed report still leaves its images published.
					repoClient.PublishImage(file.Key, file.Value);
				}

				// Now upload the actual report
				success = repoClient.ImportReportFiles(folderTarget, reportName, report.Value);
			}
			else
			{
				// Only a single .url file is uploaded in a link
				byte[] UrlFile = report.Value.FirstOrDefault().Value;
				// An empty folder yields a default pair with a null value, which counts as a
				// failed import.
				if (UrlFile != null)
				{
					success = repoClient.ImportReportLink(folderTarget, reportName, UrlFile);
				}
			}

			string output = string.Format(TextResources.GetString(success ? "repoImportReportImportedFormat" : "repoImportBadReportFormat"), reportName ?? report.Key);
			OnImportProgress(output);
			resultList.Add(output);
		}
	}
}
