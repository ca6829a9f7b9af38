/*
 * Implements the folder, report, permission, import and reporting part of a repository that keeps
 * its content in SQL Server. Nearly every operation calls a stored procedure through
 * ExecuteProcedure or ExecuteProcedureWithRole and passes the current user's ID as nWhoAmI. Most
 * item operations first turn the path into a report row with ParseReportID, or into a folder ID
 * with GetFolderID. They then take the report branch when a row is found and the folder branch
 * when it is not. Import works in a chain: ReadRepositoryImport turns a zip into a map of
 * directory to files, then ImportReport splits each key and hands the result to ImportReportFiles
 * or ImportReportLink. Those two build any missing folders through the recursive GetOrCreateFolder
 * and then add the item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json.Linq;
using Serilog;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Resources;
using VeracodeAttributes;

namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {
        /// <summary>
        /// Resolves a path to a report ID string and a revision number, trying each source in turn.
        /// It first tries a mixed-mode NTFS lookup, then a SharePoint lookup for http or https
        /// paths. If neither matches, it reads the file name as {id} or {id}@{rev}. When the base
        /// name is not a GUID, it looks the report up by path with the revision suffix removed.
        /// nRevision stays -1 when no revision is given. If every lookup misses, strReportID keeps
        /// the parsed file-name text.
        /// </summary>
        private void GetReportIDwithRevision(string path, out string strReportID, out int nRevision)
        {

            string FullReportName = path;
            strReportID = null;
            nRevision = -1;

            #region Get ReportId using Path if operating in mixed mode
            // In mixed mode a stored NTFS path mapping wins over everything else, and a hit always
            // reports revision 0.
            if (SqlRepositoryMode == SqlMode.MixedMode)
            {
                // Try to Get reportID from table marked with path
                DataTable dt = ExecuteProcedure(_connectionString, "ap_XL3_GetReportForNTFS",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"path", path },
                    }
                    );
                // Only the first returned row is used; an empty result falls through to the
                // SharePoint and file-name checks.
                if (dt.Rows.Count > 0)
                {
                    strReportID = dt.Rows[0]["uniqueid"].ToString();
                    nRevision = 0;
                    return;
                }
            }
            #endregion

            #region Get ReportId using Path if operating on sharepoint sites
            // The scheme test is case-insensitive because of ToLower, and a null path skips it. A
            // hit again returns revision 0 without parsing any @rev suffix.
            if ((path != null) && (path.ToLower().StartsWith("http://") || (path.ToLower().StartsWith("https://"))))
            {
                // Try to Get reportID from table marked with path
                DataTable dt = ExecuteProcedure(_connectionString, "ap_XL3_GetReportForSharepoint",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"path", path },
                    }
                    );
                if (dt.Rows.Count > 0)
                {
                    strReportID = dt.Rows[0]["uniqueid"].ToString();
                    nRevision = 0;
                    return;
                }
            }

            #endregion

            #region Parse off any revison if provided
            // Try to get the ReportID & Revision from the Filename - it should be { reportID } or { reportID }@{rev } 
            strReportID = Path.GetFileNameWithoutExtension(path);
            // These are reset here because the regions above only assign final values when they
            // return early.
            FullReportName = path;
            nRevision = -1;
            if ((strReportID != null) && (strReportID.Contains("@"))) // we have a revision
            {
                // Only the first two parts are read, so "Sales@3@9" gives the ID "Sales" and
                // revision 3.
                string[] sFileParts = strReportID.Split('@');
                strReportID = sFileParts[0];
                FullReportName = Path.GetDirectoryName(path) + "\\" + strReportID + Path.GetExtension(path);

                if (sFileParts.Length > 1)
                {
                    // If the text after @ is not a number, TryParse sets nRevision to 0, not -1.
                    // So "Sales@x" is read as revision 0.
                    Int32.TryParse(sFileParts[1], out nRevision);
                }
            }
            #endregion

            //Try to Get reportID from the report name
            if (!Guid.TryParse(strReportID, out _))
            {
                //No Report ID was in the filename
                Guid gReportID = GetReportGuidFromPath(FullReportName);
                // Guid.Empty means the path matched nothing, so strReportID keeps the non-GUID
                // text from the file name.
                if (gReportID != Guid.Empty)
                    strReportID = gReportID.ToString();
            }
        }

        /// <summary>
        /// Get ReportID from Path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        protected virtual Guid GetReportGuidFromPath(string path)
        {

            // The first row's uniqueid column is cast straight to Guid, so the procedure must
            // return it as a uniqueidentifier. No rows gives Guid.Empty, which callers treat as
            // not found.
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_GetReportFromPath", new object[,] { 
                        { "nWhoAmI", _userIdentity.UserID },
                        { "path", path },
                    });
            if (dt.Rows.Count > 0)
            {
                return (Guid)dt.Rows[0]["uniqueid"];
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns false when the procedure returns no rows for this user. Otherwise the first
        /// row's flag is read through IsTrue.
        /// </summary>
        public override bool CanEditTemplates()
        {
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_CanEditTemplates",
                    new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    }
            );

            //The first row has the answers
            return (dt.Rows.Count > 0) && IsTrue(dt.Rows[0]["cAllowEditTemplates"]);
        }

        /// <summary>
        /// Does user have permissions to access web-admin in web
        /// </summary>
        /// <returns></returns>
        public override bool CanWebAdmin()
        {
            // Same pattern as CanEditTemplates: no rows means no access, otherwise the
            // cAllowWebAdmin flag of the first row decides.
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_CanWebAdmin",
                    new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    }
            );

            //The first row has the answers
            return (dt.Rows.Count > 0) && IsTrue(dt.Rows[0]["cAllowWebAdmin"]);
        }

        /// <summary>
        /// User can Import and Export
        /// </summary>
        /// <returns></returns>
        public override bool CanImportExportRepository()
        {
            // This check also gates ExportReportFiles, ImportReportFiles and ImportReportLink, so
            // it runs again for every imported item.
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_CanImportExportRepository",
                    new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    }
            );

            //The first row has the answers
            return (dt.Rows.Count > 0) && IsTrue(dt.Rows[0]["cAllowImportExport"]);
        }

        public override Dictionary<string, byte[]> ExportReportFiles(string path)
        {
            // Returns null, not an empty dictionary, when the user lacks import/export rights, so
            // callers must check for null. Otherwise the files come from DownloadReport with its
            // flag set to true.
            return CanImportExportRepository() ? DownloadReport(path, true) : null;
        }

        protected virtual int? GetFolderFromPath(string path)
        {
            // The procedure resolves the path for this user; the first row's nFolderID is cast to
            // int.
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_GetFolderFromPath", new object[,] { 
                        { "nWhoAmI", _userIdentity.UserID },
                        { "path", path },
                    });
            if (dt.Rows.Count > 0)
            {
                return (int)dt.Rows[0]["nFolderID"];
            }
            // Null means no folder matched, and GetOrCreateFolder then creates one.
            return null;
        }

        /// <summary>
        /// Finds a folder by path and creates any missing levels from the top down, recursing on
        /// the text before the last separator. Example: "Finance/Sales/East" with none existing
        /// recurses to "Finance/Sales", then to "Finance". "Finance" is added under parent -1, then
        /// "Sales" under it, then "East". Backslash and forward slash both count as separators. A
        /// null from any level stops the chain and is returned unchanged.
        /// </summary>
        private int? GetOrCreateFolder(string path)
        {
            // Get or create Root Folder
            int? folderId = GetFolderFromPath(path);
            if (folderId != null)
            {
                return folderId;
            }

            int index = path.LastIndexOfAny(new[] { '\\', '/' });
            int? parentId;
            if (index == -1)
            {
                // A path with no separator is a top-level name, created under parent ID -1.
                parentId = -1;
            }
            else
            {
                // The recursion ends once an ancestor is found or the path has no separator left.
                // Each missing level costs one lookup plus one insert.
                parentId = GetOrCreateFolder(path.Substring(0, index));

                if (parentId == null)
                {
                    return null;
                }
            }

            // When index is -1, Substring(0) is the whole path, so a top-level name is used as-is.
            return AddSubDirectory(parentId.Value, path.Substring(index + 1));
        }

        /// <summary>
        /// Reads every file entry of a zip into memory, grouped by directory. The result maps each
        /// directory (using "/" separators, and "" for root-level files) to a map of file name to
        /// bytes. Entries whose Name is empty are skipped; zip directory entries look like that. If
        /// a directory holds the same name twice, the later entry overwrites the earlier one. With
        /// this constructor, disposing the archive also closes s.
        /// </summary>
        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream s, Func<string, byte[], byte[]> fileAction)
        {
            var result = new Dictionary<string, Dictionary<string, byte[]>>();
            using (var archive = new ZipArchive(s, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)))
                {
                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    var bytes = ms.ToArray();

                    // Zip entry names use forward slashes, so "Reports/Sales/workbook.xlsx" gives
                    // the directory "Reports/Sales" and the name "workbook.xlsx".
                    var lastSeparator = entry.FullName.LastIndexOf('/');
                    var directory = lastSeparator >= 0 ? entry.FullName.Substring(0, lastSeparator) : "";
                    var name = entry.FullName.Substring(lastSeparator + 1);

                    if (!result.TryGetValue(directory, out var folder))
                    {
                        folder = new Dictionary<string, byte[]>();
                        result[directory] = folder;
                    }

                    // fileAction gets the bare file name and the raw bytes, and whatever it
                    // returns is stored in place of the bytes. Because this runs after the folder
                    // entry is made, a directory appears in the result even if the action returns
                    // null.
                    if (fileAction != null)
                    {
                        bytes = fileAction(name, bytes);
                    }

                    folder[name] = bytes;
                }
            }

            return result;
        }

        public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream s)
        {
            // Same as the overload above with no per-file transformation.
            return ReadRepositoryImport(s, null);
        }

        /// <summary>
        /// Imports one directory from ReadRepositoryImport. The key must have at least three
        /// segments: the parent folder path, the report name and a type segment. Example:
        /// "Finance/Sales/Budget/report" gives parentFolder "Finance/Sales", name "Budget" and type
        /// "report". Empty segments from doubled separators are dropped before counting.
        /// </summary>
        public override bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
        {
            var parts = report.Key.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

            string parentFolder = null;
            string name = null;
            string type = null;

            if (parts.Length > 2)
            {
                parentFolder = string.Join("/", parts.Take(parts.Length - 2));
                name = parts[parts.Length - 2];
                type = parts[parts.Length - 1];
            }

            // With two or fewer segments nothing is imported. problemReport is then null, because
            // name was never set.
            if (parentFolder == null || name == null || type == null)
            {
                problemReport = name;
                return false;
            }

            bool result = false;

            // A type segment ending in ".url" marks a link item. Anything else is treated as a
            // workbook bundle.
            if (type.EndsWith(".url") == false)
            {
                //XML file removed from Get/SetRepositoryObject so we strip it from the Import bundle
                var allowedFiles = new List<KeyValuePair<string, byte[]>>();
                foreach (var file in report.Value)
                {
                    var filename = file.Key;

                    // Despite its name, allowedFiles collects every file except the four workbook
                    // parts. Those extra files are treated as images, and only the workbook parts
                    // stay for ImportReportFiles.
                    if (filename != "workbook.xlsx" && filename != "workbook.xls" && filename != "workbook.xl3xml" && filename != "workbook.css")
                    {
                        allowedFiles.Add(file);
                    }
                }

                // Removal happens in a separate loop because removing from report.Value while
                // enumerating it would throw. This changes the caller's dictionary.
                foreach (var file in allowedFiles)
                {
                    report.Value.Remove(file.Key);
                }

                //Image files need to be in the DB
                foreach (var file in allowedFiles)
                {
                    // Images are stored before the report. They stay in the database even if
                    // ImportReportFiles then fails.
                    AddImage(file.Key, file.Value);
                }

                result = ImportReportFiles(parentFolder, name, report.Value);
            }
            else
            {
                // Only the first file of a link item is used. An empty dictionary yields a default
                // pair with a null Value, so nothing is imported and result stays false.
                var fileData = report.Value.FirstOrDefault().Value;
                if (fileData != null)
                {
                    result = ImportReportLink(parentFolder, name, fileData);
                }
            }

            // On failure the report name is handed back so the caller can list which item did not
            // import.
            problemReport = result ? null : name;
            return result;
        }

        /// <summary>
        /// Adds a workbook report to the folder at path, creating missing folders first. It needs
        /// import/export rights and a workbook in either workbook.xlsx (checked first, marks Open
        /// XML) or workbook.xls. workbook.css and workbook.xl3xml must be present too. Any missing
        /// part returns false. Folders created by GetOrCreateFolder are kept even then.
        /// </summary>
        public override bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
        {
            if (!CanImportExportRepository())
            {
                return false;
            }

            var folderId = GetOrCreateFolder(path);
            if (folderId == null)
            {
                return false;
            }

            bool isOpenXml;
            if (files.TryGetValue("workbook.xlsx", out var data))
            {
                isOpenXml = true;
            }
            else if (files.TryGetValue("workbook.xls", out data))
            {
                isOpenXml = false;
            }
            else
            {
                return false;
            }

            if (!files.TryGetValue("workbook.css", out var css))
            {
                return false;
            }

            if (!files.TryGetValue("workbook.xl3xml", out var template))
            {
                return false;
            }


            // The folder ID is passed as its decimal string. True is returned as long as AddReport
            // does not throw.
            AddReport(folderId.ToString(), reportName, isOpenXml, data, template, css);

            return true;
        }

        /// <summary>
        /// Used for Imports
        /// </summary>
        /// <param name="path">The path to the report content</param>
        /// <param name="reportName">the sanitised report content name</param>
        /// <param name="file">the content for the report content</param>
        /// <returns>a value indicating if the report file content was imported succesfully</returns>
        public override bool ImportReportLink(string path, string reportName, byte[] file)
        {
            // Uses the same permission and folder-creation steps as ImportReportFiles. AddFile
            // then checks write access on the folder again and throws, not returns false, if it is
            // missing.
            if (!CanImportExportRepository())
            {
                return false;
            }

            var folderId = GetOrCreateFolder(path);
            if (folderId == null)
            {
                return false;
            }

            AddFile(folderId.ToString(), reportName, file, FileFormats.Url);

            return true;
        }

        public override string AddImage(string ImageName, byte[] Image)
        {
            // Unlike most calls in this class, no nWhoAmI is passed; the image is stored under
            // ImageName alone.
            ExecuteProcedure(_connectionString, "ap_XL3_AddImage",
                new object[,] {
                    {"cName", ImageName },
                    {"image", Image },
                }
            );

            // The name is returned unchanged, not an ID generated by the database.
            return ImageName;
        }

        /// <summary>
        /// Get items in /System/Published/Grids
        /// </summary>
        /// <returns></returns>
        public override RepositoryFolder GetPublishedGridsLayout()
        {
            var root = new RepositoryFolder();

            // Starts from the fixed folder ID -5 and lists only Grid items.
            PopulateFolder(root, -5, true, FileFormats.Grid);

            return root;
        }

        /// <summary>
        /// Get items in the specified path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override RepositoryFolder GetPublishedGridsLayout(string path)
        {
            var root = new RepositoryFolder();
            // The path is turned into a folder ID by GetFolderID. The templates variant below
            // instead parses the path as a number directly.
            int p = GetFolderID(path);

            PopulateFolder(root, p, true, FileFormats.Grid);

            return root;
        }

        public override RepositoryFolder GetPublishedConnectionsLayout()
        {
            var root = new RepositoryFolder();

            // Same shape as the grids layout, but rooted at folder ID -3 and filtered to
            // Connection items.
            PopulateFolder(root, -3, true, FileFormats.Connection);

            return root;
        }

        /// <summary>
        /// Builds a folder view for the schedule area. It defaults to folder ID -7 when no folder
        /// is named, then lists the subfolders (empty format filter). Each schedule in the folder
        /// is added as a pseudo-file. Every file reuses the folder's access right, read once for
        /// the root. Each schedule costs up to two more round trips: its run history and a fresh
        /// GetSchedule for the next run time.
        /// </summary>
        public override RepositoryFolder GetScheduleFolders(string folder)
        {
            int folderId = -7;
            if (!string.IsNullOrEmpty(folder))
            {
                // Search for publish ID from name
                folderId = GetFolderID(folder);
            }

            RepositoryFolder root = new RepositoryFolder
            {
                Path = folderId.ToString()
            };
            // Path is set to the numeric folder ID, so callers can pass it straight back as a
            // folder reference.
            PopulateFolder(root, folderId, false, []);
            root.AccessRight = GetFolderAccessRight(folderId); // These are folders

            // Add Schedules
            ScheduleCollection sch = GetSchedules(folderId, false);
            foreach (Schedule s in sch)
            {
                RepositoryFile fi = new RepositoryFile();
                string sLastRun = "";
                string sNextRun = "";
                string sLastRunState = "";


                // A disabled schedule gets the state "disabled" and empty last and next run text;
                // its history is not read.
                if (!s.Enabled)
                {
                    sLastRunState = "disabled";
                }
                else
                {
                    //ScheduleRun
                    DataTable dt = GetScheduleRunHistory(s.Guid);
                    // Only the first history row is read. Status 0 counts as "ok" and any other
                    // value as "failed". With no history the state stays empty.
                    if (dt.Rows.Count > 0)
                    {
                        DataRow row = dt.Rows[0];
                        DateTime dtResult = GetDateValue(row["schStartDate"]);
                        sLastRun = dtResult.ToShortDateString() + " " + dtResult.ToShortTimeString();
                        if (GetInt(row["schStatus"]) == 0)
                            sLastRunState = "ok";
                        else
                            sLastRunState = "failed";
                    }

                    // The next run time comes from a fresh load of the schedule, not from the
                    // listed one. If that load returns null, the next-run text stays empty.
                    Schedule scheduleInstance = GetSchedule(s.Guid);
                    if (scheduleInstance != null)
                    {
                        DateTime dtResult = GetDateValue(scheduleInstance.NextRunTime);
                        sNextRun = dtResult.ToShortDateString() + " " + dtResult.ToShortTimeString();
                    }
                }
                // The display name joins the schedule name with localized "last run" and "next
                // run" labels. Dates use the short date and time formats of the current culture.
                fi.Name = s.Name + " - " + TextResources.GetString("scheduleLastRun") + ": " + sLastRun + ", " + TextResources.GetString("scheduleNextRun") + ": " + sNextRun;
                // Path packs the schedule GUID and the run state, for example "{guid}.ok". An
                // enabled schedule with no history ends with a bare ".".
                fi.Path = s.Guid + "." + sLastRunState;
                fi.AccessRight = root.AccessRight;
                root.Files.Add(fi);
            }

            return root;
        }

        /// <summary>
        /// Returns this user's access-right code for a folder. A missing folder or no matching row
        /// gives "X", which is the value that means no rights.
        /// </summary>
        private string GetFolderAccessRight(int nFolderID)
        {
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_GetFolderAccessRight", new object[,] { 
                        { "nWhoAmI", _userIdentity.UserID },
                        { "nFolderID", nFolderID },
                    });
            if (dt.Rows.Count > 0)
            {
                return GetString(dt.Rows[0]["cAccessRight"]);
            }

            // AddFile compares this code against RepositoryAction.Write through CanPerformAction
            // before it writes anything.
            return "X"; //if you cannot find the folder you have no rights
        }

        public override RepositoryFolder GetPublishedSqlQueriesLayout()
        {
            RepositoryFolder root = new RepositoryFolder();

            // Rooted at the fixed folder ID -6 and filtered to SqlQuery items.
            PopulateFolder(root, -6, true, FileFormats.SqlQuery);

            return root;
        }

        /// <summary>
        /// Get items in /System/Published/Templates or the specified folder
        /// </summary>
        /// <returns></returns>
        public override RepositoryFolder GetPublishedTemplateWorkbooksLayout(string path)
        {
            RepositoryFolder root = new RepositoryFolder();
            int folderId;

            // An empty or non-numeric path falls back to the templates root. A numeric string is
            // used as the folder ID with no lookup.
            if (string.IsNullOrEmpty(path) || !int.TryParse(path, out folderId))
            {
                // We want System/Published/Templates
                folderId = -4;
            }

            PopulateFolder(root, folderId, true, FileFormats.Workbook);

            return root;
        }

        /// <summary>
        /// Stores a file in a folder and returns "{uniqueID}.{extension}". It throws a plain
        /// Exception when the user lacks write access to the folder. JsonV7Template input is saved
        /// as JFF, so the returned extension is JFF's. If the procedure returns no row, the result
        /// is just "." followed by the extension.
        /// </summary>
        public override string AddFile(string Folder, string ReportName, byte[] xml, FileFormats fileFormat)
        {
            int FolderID = GetFolderID(Folder);
            string UniqueID = "";

            // For legacy clients need legacy calls
            if (!CanPerformAction(GetFolderAccessRight(FolderID), RepositoryAction.Write))
            {
                throw new Exception("No permission to do this");
            }

            // Do not support JS v7 template data
            if (fileFormat == FileFormats.JsonV7Template)
            {
                // This swap has to happen before the extension lookup, or the JsonV7Template
                // extension would be stored.
                fileFormat = FileFormats.JFF;
            }

            var extension = FileFormat.GetFileExtension(fileFormat);
            // To be safe just get a reportID
            DataTable dt = ExecuteProcedure(_connectionString, "ap_XL3_AddPublishedFile",
                new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", FolderID },
                    { "cName", ReportName },
                    { "cReportType", extension },
                    { "data", xml },
                }
            );

            if (dt.Rows.Count > 0)
            {
                UniqueID = dt.Rows[0]["uniqueID"].ToString();
            }
            return UniqueID + "." + extension;
        }

        public override byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat)
        {
            // Folder goes to nFolderID as the raw string, without GetFolderID. It returns the
            // first row's oData bytes, or null when nothing matches.
            DataTable dt = ExecuteProcedure(_connectionString, "ap_XL3_GetFile",
                new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", Folder },
                    { "cFile", ReportName },
            }
            );

            if (dt.Rows.Count > 0)
            {
                return (byte[])dt.Rows[0]["oData"];
            }
            else
            {
                return null;
            }
        }

        public override string AddUrl(string Folder, RepositoryUrlFile repoURL)
        {
            // When Folder actually names a report, that report's folder ID replaces it. A URL
            // added "at" a report is therefore filed next to it.
            DataRow drReport = ParseReportID(Folder);

            if (drReport != null)
            {
                //internal URL calculation is based on the folder path and not the URL of the XL3 Server
                Folder = drReport["nFolderID"].ToString();
            }

            // The URL text is stored as UTF-8 bytes, and AddFile's write check and return format
            // apply unchanged.
            byte[] xml = new UTF8Encoding().GetBytes(repoURL.Url);

            // For legacy clients need legacy calls
            return AddFile(Folder, repoURL.Name, xml, FileFormats.Url); // Type = URLFILE
        }

        /// <summary>
        /// Returns true if the Report name exists in the Folder. Supply no extension to search for any name, supply extension to limit search
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="ReportName"></param>
        /// <param name="Extension"></param>
        /// <returns></returns>
        public override bool FileExists(string Folder, string ReportName, string Extension)
        {
            // The folder is resolved first; the check then runs against that folder ID and the
            // report name.
            int FolderID = GetFolderID(Folder);

            DataTable dt = ExecuteProcedure(_connectionString, "ap_XL3_CheckReportExists",
               new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", FolderID },
                    { "name", ReportName },
            }
            );

            // Only an exact "Y" in the first row counts as existing. No rows or any other value
            // gives false.
            if (dt.Rows.Count > 0 && (dt.Rows[0]["cExists"].ToString() == "Y"))
            {
                return true;
            }
            return false;
        }

        public override string RenameDirectory(string Path, string Name)
        {
            // The user's roles go to the procedure as a table parameter, alongside nWhoAmI.
            int nFolderID = GetFolderID(Path);
            DataTable dt = ExecuteProcedure(_connectionString, "ap_XL3_RenameFolder",
                new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", nFolderID },
                    { "cName", Name },
                    { "nRoles", CreateParameterTable(_userIdentity.Roles) }
                }
            );

            if (dt.Rows.Count > 0)
            {
                // Returns the folder ID from the result as a string. An empty string means the
                // procedure returned no row.
                return dt.Rows[0]["nFolderID"].ToString();
            }

            return ""; // Could not rename folder

        }

        public override void DeleteDirectory(string Path)
        {
            int nFolderID = GetFolderID(Path);
            // Deletion goes through the role-aware call; the path is first resolved to a folder
            // ID.
            ExecuteProcedureWithRole("ap_XL3_DeleteFolder", new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", nFolderID }
                }, null, true, null
            );
        }

        /// <summary>
        /// String wrapper over the int overload. It returns the new folder ID as text, or "" when
        /// creation returned nothing.
        /// </summary>
        public override string AddSubDirectory(string Path, string Name)
        {
            int folderId = GetFolderID(Path);

            var result = AddSubDirectory(folderId, Name);
            return result?.ToString() ?? "";
        }

        /// <summary>
        /// Creates one folder under parentId and returns its new ID, or null if the procedure
        /// returns no row. A parentId of -1 is what GetOrCreateFolder passes for top-level folders.
        /// </summary>
        protected virtual int? AddSubDirectory(int parentId, string name)
        {
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_AddFolder",
                new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nParentID", parentId },
                    { "cName", name },
                }, null, true, null

            );

            if (dt.Rows.Count > 0)
            {
                // The nullable cast means a DBNull value here would throw, not return null.
                return (int?)dt.Rows[0]["nFolderID"];
            }
            return null;
        }

        /// <summary>
        /// Renames only when Path resolves to a report. On success it returns the same Path it was
        /// given, not one rebuilt with the new name. When the path is not a report it returns ""
        /// and does nothing.
        /// </summary>
        public override string RenameFile(FileFormats Type, string Path, string Name)
        {
            DataRow drReport = ParseReportID(Path);

            if (drReport != null)
            {
                ExecuteProcedure(_connectionString, "ap_XL3_RenameReport",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    { "nReportID", (int)drReport["nReportID"] },
                    { "cName", Name },
                    { "nRoles", CreateParameterTable(_userIdentity.Roles) }
                    });
                return Path;
            }

            return "";

        }

        /// <summary>
        /// Does nothing when the path does not resolve to a report. Folders are removed through
        /// DeleteDirectory instead.
        /// </summary>
        public override void DeleteFile(FileFormats Type, string Path, bool AbsolutePath)
        {
            DataRow drReport = ParseReportID(Path);

            if (drReport != null)
            {
                int nReportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_DeleteReport",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nReportID", nReportId },
                        { "nRoles", CreateParameterTable(_userIdentity.Roles) }
                    }
                );

            }
        }

        public override ParameterCollection GetParameters(string Path)
        {
            // Downloads the whole report and pulls its parameters from the file contents, so this
            // costs a full report fetch.
            return GetParametersFromFile(DownloadReport(Path));
        }

        /// <summary>
        /// Returns a DataSet of named tables describing a folder or a report. Folders get
        /// Information, Permissions, Inherited and History. Reports get those plus Versions and
        /// Views. Both permission tables come through the role-aware call, and the rest through the
        /// plain connection.
        /// </summary>
        public override DataSet GetRepositoryItemInformation(string path)
        {
            DataSet ds = new DataSet();
            DataRow drReport = ParseReportID(path);

            if (drReport == null)
            {
                // A path that does not parse as a report is taken to be a folder.
                int folder = GetFolderID(path);

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetFolderInformation",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nFolderID", folder },
                    }
                    , "Information"
                    ));

                ds.Tables.Add(ExecuteProcedureWithRole("ap_XL3_GetFolderPermissions",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nFolderID", folder },
                    }
                    , "Permissions"
                    ));

                ds.Tables.Add(ExecuteProcedureWithRole("ap_XL3_GetFolderInheritedPermissions",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nFolderID", folder },
                    }
                    , "Inherited"
                    ));

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetFolderHistory",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nFolderID", folder },
                    }
                    , "History"
                    ));

            }
            else
            {
                // The report row's nReportID is the key for all six report queries.
                int reportID = (int)drReport["nReportID"];

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetReportInformation",
                   new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        {"nReportID", reportID }
                   }
                    , "Information"
                    ));

                ds.Tables.Add(ExecuteProcedureWithRole("ap_XL3_GetReportPermissions",
                  new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nReportID", reportID },
                  },
                    "Permissions"
                    ));

                ds.Tables.Add(ExecuteProcedureWithRole("ap_XL3_GetReportInheritedPermissions",
                   new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nReportID", reportID },
                       }
                    , "Inherited"
                    ));

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetReportHistory",
                   new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nReportID", reportID },
                       }
                    , "History"
                    ));

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetReportVersions",
                   new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nReportID", reportID },
                       }
                    , "Versions"
                    ));

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetReportViews",
                   new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nReportID", reportID },
                       }
                    , "Views"
                    ));
            }

            return ds;
        }

        public override DataSet GetRepositoryUsersGroups()
        {
            DataSet ds = new DataSet();

            // Lists every user and group visible to this user; in one mode the list is trimmed
            // below.
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_GetUsersAndGroups",
                        new object[,] {
                            { "nWhoAmI", _userIdentity.UserID }
                        }
                    );

            // In role-based mode with LimitManageToUserRoles on, only members whose nMemberID is
            // one of the current user's roles are kept.
            if (LimitManageToUserRoles && SqlRepositoryMode == SqlMode.RoleBased)
            {
                // Get Table of Roles - Remove any members not one of his roles.
                DataTable db = dt.Clone();
                foreach (DataRow r in dt.Rows)
                {
                    if (_userIdentity.Roles.Contains(GetInt(r["nMemberID"])))
                    {
                        db.Rows.Add(r.ItemArray);
                    }
                }
                dt = db;
            }

            ds.Tables.Add(dt);

            return ds;
        }

        public override DataSet GetRepositoryPermissionTypes()
        {
            DataSet ds = new DataSet();

            // Get hierarchy list of roles
            ds.Tables.Add(
                ExecuteProcedure(_connectionString, "ap_XL3_GetAccessRights",
                   new object[,] {
                        { "nWhoAmI", _userIdentity.UserID }
                   }
                    )
                );

            return ds;
        }

        /// <summary>
        /// Grants a member an access right on either a report or a folder, depending on whether
        /// ParseReportID finds a report for the path.
        /// </summary>
        public override void AddItemPermission(string path, string memberType, int memberID, string accessRight)
        {
            DataRow drReport = ParseReportID(path);

            if (drReport == null)
            {
                int folderId = GetFolderID(path);

                ExecuteProcedure(_connectionString, "ap_XL3_AddFolderPermission",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nFolderID", folderId },
                        { "cMemberType", memberType },
                        { "nMemberID", memberID },
                        { "cAccessRight", accessRight }
                    }
                );

            }
            else
            {
                int nReportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_AddReportPermission",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nReportID", nReportId },
                        { "cMemberType", memberType },
                        { "nMemberID", memberID },
                        { "cAccessRight", accessRight }
                    }
                );
            }
        }

        public override void RemoveItemPermssion(string path, int permissionID)
        {
            // Chooses the report or folder procedure the same way as AddItemPermission. The
            // permission ID alone identifies the entry within that item.
            DataRow drReport = ParseReportID(path);

            if (drReport == null)
            {
                int nFolderID = GetFolderID(path);

                ExecuteProcedure(_connectionString, "ap_XL3_DeleteFolderPermission",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", nFolderID },
                    { "nPermissionID", permissionID }
                    }
                );

            }
            else
            {
                int nReportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_DeleteReportPermission",
                    new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    { "nReportID", nReportId },
                    { "nPermissionID", permissionID }
                    }
                );
            }
        }

        public override void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight)
        {
            // Rewrites the member, member type and access right of an existing permission entry on
            // the report or folder the path resolves to.
            DataRow drReport = ParseReportID(path);

            if (drReport == null)
            {
                int folderId = GetFolderID(path);

                ExecuteProcedure(_connectionString, "ap_XL3_UpdateFolderPermission",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nFolderID", folderId },
                        { "nPermissionID", permissionID },
                        { "cMemberType", memberType },
                        { "nMemberID", memberID },
                        { "cAccessRight", accessRight }
                    }
                );
            }
            else
            {
                int nReportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_UpdateReportPermission",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nReportID", nReportId },
                        { "nPermissionID", permissionID },
                        { "cMemberType", memberType },
                        { "nMemberID", memberID },
                        { "cAccessRight", accessRight }
                    }
                );
            }
        }

        public override DataSet GetPermissionDetails(string path, int permissionID)
        {
            // Returns one table with the details of a single permission entry, taken from
            // whichever item the path resolves to.
            DataSet ds = new DataSet();

            DataRow drReport = ParseReportID(path);

            if (drReport == null)
            {
                int folderId = GetFolderID(path);

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetFolderPermissionDetails",
                   new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nFolderID", folderId },
                    {"nPermissionID", permissionID }
                   }
                    ));
            }
            else
            {
                int reportId = (int)drReport["nReportID"];

                ds.Tables.Add(ExecuteProcedure(_connectionString, "ap_XL3_GetReportPermissionDetails",
                   new object[,] {
                    {"nWhoAmI", _userIdentity.UserID },
                    {"nReportID", reportId },
                    {"nPermissionID", permissionID }
                   }
                    ));
            }

            return ds;
        }

        public override void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
        {
            // The inheritance override is only stored for folders, as "Y" or "N". For a report
            // path this method does nothing.
            DataRow drReport = ParseReportID(path);

            if (drReport == null)
            {
                int folderId = GetFolderID(path);

                ExecuteProcedure(_connectionString, "ap_XL3_UpdateFolderOverride",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nFolderID", folderId },
                        { "cOverride", blnOverride?"Y":"N" }
                    }
                );
            }

            // Not supported on reports (Php and C# version)
        }

        public override void UpdateItemComment(string path, int version, string comment)
        {
            DataRow drReport = ParseReportID(path);

            // Comments are kept per report version; a folder path is silently ignored.
            if (drReport != null)
            {
                int nReportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_UpdateReportComment",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nReportID", nReportId },
                        { "nVersion", version},
                        { "cComment", comment }
                    }
                );
            }
        }

        public override void UpdateItemLiveVersion(string path, int liveversion)
        {
            DataRow drReport = ParseReportID(path);

            // Sets which version number is live; a folder path is silently ignored.
            if (drReport != null)
            {
                int reportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_UpdateReportLiveVersion",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nReportID", reportId },
                        { "nVersion", liveversion }
                    }
                );
            }
        }

        public override void UpdateItemVersionLocked(string path, bool isLocked)
        {
            DataRow drReport = ParseReportID(path);

            // The lock flag goes to the procedure as "Y" or "N"; a folder path is silently
            // ignored.
            if (drReport != null)
            {
                int nReportId = (int)drReport["nReportID"];

                ExecuteProcedure(_connectionString, "ap_XL3_UpdateReportVersionLocked",
                    new object[,] {
                        {"nWhoAmI", _userIdentity.UserID },
                        { "nReportID", nReportId },
                        { "cLockVersion", isLocked ? "Y" : "N" }
                    }
                );
            }
        }

        public override bool GetActiveSessions()
        {
            DataTable dt = ExecuteProcedureWithRole("rep_CanGetActiveSessions",
                    new object[,] {
                    { "nWhoAmI", _userIdentity.UserID },
                    }
            );

            // Returns true when the procedure returns any row at all; the row contents are not
            // read.
            return dt.Rows.Count > 0;
        }

        public override DataTable GetUserCountHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // DateTime.MinValue on either end is sent as null instead of a date. The other two
            // history methods below use the same parameter shape.
            var objectTuples = new object[,]
            {
                { "nWhoAmI", _userIdentity.UserID },
                { "dtFrom", (startDate == DateTime.MinValue) ? null : startDate },
                { "dtTo", (endDate == DateTime.MinValue) ? null : endDate },
                { "dateformat", dateFormat },
            };

            return ExecuteProcedureWithRole("rep_GetUserCountHistory", objectTuples);
        }

        public override DataTable GetReportDataHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // Same date handling as GetUserCountHistory; only the procedure differs.
            var objectTuples = new object[,]
            {
                { "nWhoAmI", _userIdentity.UserID },
                { "dtFrom", (startDate == DateTime.MinValue) ? null : startDate },
                { "dtTo", (endDate == DateTime.MinValue) ? null : endDate },
                { "dateformat", dateFormat },
            };

            return ExecuteProcedureWithRole("rep_GetReportDataHistory", objectTuples);
        }

        public override DataTable GetReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {
            // Same date handling and parameter set as the two methods above, read through the
            // role-aware call.
            var objectTuples = new object[,]
            {
                { "nWhoAmI", _userIdentity.UserID },
                { "dtFrom", (startDate == DateTime.MinValue) ? null : startDate },
                { "dtTo", (endDate == DateTime.MinValue) ? null : endDate },
                { "dateformat", dateFormat },
            };

            return ExecuteProcedureWithRole("rep_GetReportViewHistory", objectTuples);
        }
    }
}
