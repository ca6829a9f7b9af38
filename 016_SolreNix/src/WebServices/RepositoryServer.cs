using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel.Activation;
using System.Xml;

using TalmeVio;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Model.Widgets;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.View;
using TalmeVio.Web;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.ExcelCompatibility;
using TalmeVio.Web.Mvc.View.Widgets;
using TalmeVio.Web.Repository;
using Folder = TalmeVio.Web.Repository.Folder;
using TalmeVio.Web.Security;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebServices;
using TalmeVio.Xml.Serialization;
using Enum = System.Enum;

namespace SolreNix.WebServices
{
    /// <summary>
    /// The class to wrap the web service requests to the repository service
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class RepositoryServer : WcfService, IRepositoryServer 
    {
        /// <summary>
        /// Get the path on the server on which the repository is hosted
        /// </summary>
        /// <returns></returns>
        public string GetAppDir()
        {
            return TalmeVio.Web.Path.AppDir; 
        }

        public string GetVersion()
        {
            return AppSettings.Version.ToString();
        }

        internal Folder GetRepositoryInternal(string[] FileTypes, string UserID, string Directory, bool Recursive)
        {
            // The instance's language, culture and application URL are passed to the static
            // overload.
            return GetRepositoryInternal(FileTypes, UserID, Directory, Recursive, LangID, CurrentCulture, ApplicationUrl);
        }

        /// <summary>
        /// Get the files and folders in the repository
        /// </summary>
        /// <param name="FileTypes"></param>
        /// <param name="UserID"></param>
        /// <param name="Directory"></param>
        /// <param name="Recursive"></param>
        /// <returns></returns>
        internal static Folder GetRepositoryInternal(string[] FileTypes, string UserID, string Directory, bool Recursive, int langID, System.Globalization.CultureInfo currentCulture, string appUrl)
        {
            Repository r = new Repository();

            Folder f;

            if (Directory.IsNullOrEmpty())
            {
                f = r.GetRepositoryLayout(FileTypes, Recursive, true);
            }
            else if (UserID.IsNullOrEmpty())
            {
                f = r.GetRepositoryLayout(FileTypes, Directory, Recursive, true);
            }
            else
            {
                f = r.GetRepositoryLayout(FileTypes, Directory, Recursive, true);
            }

            // Localise changes the folder tree in place before it is returned.
            new RepositoryRenderer(r, appUrl, langID, currentCulture).Localise(f);

            return f;
        }

        public Folder GetPublishedGrids()
        {
            Repository r = new Repository();
            return r.GetPublishedGridsLayout();
        }

        public Folder GetPublishedPowerpointTemplates()
        {
            Repository r = new Repository();
            return r.GetPublishedPowerpointTemplatesLayout();
        }
        
        /// <summary>
        /// Get the connections that are in the current users logon folder
        /// </summary>
        /// <returns></returns>
        public Folder GetPublishedConnections()
        {
            Repository r = new Repository();
            return r.GetPublishedConnectionsLayout();
        }        

        /// <summary>
        /// Gets the folders for availability in reporting schedules
        /// </summary>
        public Folder GetScheduleFolders(string folder)
        {
            return new Repository().GetScheduleFolders(folder);
        }

        /// <summary>
        /// Get the messages that are in the repository
        /// </summary>
        /// <returns></returns>
        public Folder GetPublishedMessages(string folder)
        {
            Repository r = new Repository();
            return r.GetPublishedMessages(folder);
        }

        /// <summary>
        ///  Publishes a message to the repository
        /// </summary>
        /// <param name="path">The path to the message</param>
        /// <param name="targetType">The type of target</param>
        /// <param name="Name">The name of the message</param>
        /// <param name="XmlFile">The message xml</param>
        /// <returns>The full path to the message</returns>
        public string PublishMessage(string path, string targetType, string Name, byte[] XmlFile)
        {                    
            Repository r = new Repository();
            return r.PublishMessage(path, targetType, Name, XmlFile);
        }

        /// <summary>
        /// Gets a publish message file
        /// </summary>
        /// <param name="path">The path to the file</param>
        /// <returns></returns>
        public byte[] GetPublishedMessage(string path)
        {
            Repository r = new Repository();
            return r.GetPublishMessage(path);
        }

        /// <summary>
        /// Gets the Sql queries that are published to the repository
        /// </summary>
        /// <returns></returns>
        public Folder GetPublishedSqlQueries()
        {
            Repository r = new Repository();
            return r.GetPublishedSqlQueriesLayout();
        }
                
        public Folder GetPublishedTemplateWorkbooks(string path)
        {
            Repository r = new Repository();
            return r.GetPublishedTemplateWorkbooksLayout(path);
        }                

        public Folder GetRepository(string[] FileTypes, string UserID, string Directory, bool Recursive)
        {
            // The client's "*.murl" filter is served as "*.url". List.Remove drops only the first
            // match, so {"*.murl","*.murl"} becomes {"*.murl","*.url"}.
            if (FileTypes.Contains("*.murl"))
            {
                var temp = FileTypes.ToList();
                temp.Remove("*.murl");
                temp.Add("*.url");
                FileTypes = temp.ToArray();
            }
            return GetRepositoryInternal(FileTypes, UserID, Directory, Recursive);
        }

        /// <summary>
        /// Checks to see if a file exists
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="Name"></param>
        /// <param name="Extension"></param>
        /// <returns></returns>
        public bool FileExists(string Folder, string Name, string Extension)
        {
            Repository r = new Repository();
            return r.FileExists(Folder, Name, Extension);            
        }        

        ///<summary>
        /// Adds a connection for a specific user        
        ///</summary>
        ///<param name="Folder"></param>
        ///<param name="Name"></param>
        ///<param name="XmlFile"></param>
        ///<returns></returns> 
        public string PublishConnection(string Folder, string Name, byte[] XmlFile)
        {
            Repository r = new Repository();

            try
            {
                return r.AddConnection(Folder, Name, XmlFile);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        /// <summary>
        /// Saves a powerpivot connection to a user repository
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="Name"></param>
        /// <param name="XmlFile"></param>
        /// <returns></returns>
        public string PublishPowerPivotConnection(string Folder, string Name, byte[] XmlFile)
        {
            Repository r = new Repository();
            try
            {
                return r.AddPowerPivotConnection(Folder, Name, XmlFile);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        ///<summary>
        /// This a grid file. All data binding information etc is included in the XlgmFile and CssFile is the corrisponding excel stylesheet        
        ///</summary>
        ///<param name="Folder"></param>
        ///<param name="Name"></param>
        ///<param name="XmlFile"></param>      
        ///<returns></returns> 
        public string PublishGrid(string Folder, string Name, byte[] XmlFile)
        {
            Repository r = new Repository();

            try
            {
                return r.AddGrid(Folder, Name, XmlFile);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        ///<summary>
        /// This a sql query file.        
        ///</summary>
        ///<param name="Folder"></param>
        ///<param name="Name"></param>
        ///<param name="XmlFile"></param>        
        ///<returns></returns> 
        public string PublishSqlQuery(string Folder, string Name, byte[] XmlFile)
        {
            Repository r = new Repository();

            try
            {
                return r.AddSqlQuery(Folder, Name, XmlFile);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        /// <summary>
        /// Method to save an image uploaded from the repository, these are images to be inflated into xlsx workbooks.
        /// </summary>
        /// <param name="ImageName">Name of the image</param>
        /// <param name="Image">returns</param>
        public void PublishImage(string ImageName, byte[] Image)
        {
            Repository r = new Repository();

            try
            {
                r.AddImage(ImageName, Image);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        /// <summary>
        /// Publish a set of Talmevio databases
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="Name"></param>
        /// <param name="ZippedDatabases"></param>
        public void PublishDatabases(string Folder, string Name, byte[] ZippedDatabases)
        {
            var repository = new Repository();
            var fullPath = repository.MapPath(Folder);
            // The full collection runs before any existing cube file is deleted or overwritten.
            // Keep it ahead of the delete loop.
            TalmeVio.Web.GC.GCFullCollect();
            // Delete any existing cubes with matching path before truncating
            var pattern = SanitiseCubeFileName(Name) + ".*.cub";
            foreach (var fileName in System.IO.Directory.GetFiles(fullPath, pattern))
            {
                try
                {
                    // A file that cannot be deleted is left in place and the publish carries on.
                    // Each failure is swallowed on its own, so one locked cube does not stop the
                    // others from being removed.
                    System.IO.File.Delete(fileName);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Decompress the cubes
            DatabaseCollection.DecompressCubes(fullPath, ZippedDatabases, g => SanitiseCubeFileName(Name) + "." + g);
        }

        private static string SanitiseCubeFileName(string Name)
        {
            // The name is escaped first, and then every ".." is replaced. A run of dots is
            // replaced pairwise, so "a...b" becomes "a-.b". The result never contains "..".
            return Repository.EscapeFileName(Name).Replace("..", "-");
        }

        ///<summary>
        /// A call to allow publishing of workbook files in the repository.  WorkbookName is a dot seperated string where the last part is the extension, i.e. "Sales.Item By Product.xls". This is required that xl can open a document with a known extension. ExcelFile, XmlFile and CssFile are zipped.
        ///</summary>
        ///<param name="Folder"></param>
        ///<param name="Name"></param>
        ///<param name="IsXlsx"></param>
        ///<param name="ExcelFile"></param>
        ///<param name="XmlFile"></param>
        ///<param name="CssFile">Returns the full path on the server where the published reports and subfolders are stored</param>
        ///<returns></returns>
        public string PublishWorkbook(string Folder, string Name, bool IsXlsx, byte[] ExcelFile, byte[] XmlFile, byte[] CssFile)
        {
            try
            {
                var r = new Repository();
                // An xlsx file arrives as it is. Any other workbook format arrives deflated and
                // must be inflated before it is stored.
                if (!IsXlsx)
                {
                    ExcelFile = DecompressByteArray(ExcelFile);
                }
                // The xml and css parts are always sent deflated, whatever the workbook format.
                XmlFile = DecompressByteArray(XmlFile);
                CssFile = DecompressByteArray(CssFile);

                var path = r.AddReport(Folder, Name, IsXlsx, ExcelFile, XmlFile, CssFile);
                // This runs only after AddReport, because it needs the stored path that AddReport
                // returns.
                r.IsPreview(path);
                return path;
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                throw;
            }
        }

        /// <summary>
        /// Add a backup file to the specified workbook
        /// </summary>
        /// <param name="path"></param>
        /// <param name="backupFile"></param>
        public void PublishWorkbookBackup(string path, byte[] backupFile)
        {
            var r = new Repository();
            try
            {
                r.AddBackup(path, backupFile);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                throw;
            }
        }


        /// <summary>
        /// Decompress data from web service
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static byte[] DecompressByteArray(byte[] file)
        {
            // The input is treated as a raw deflate stream with no zlib or gzip header. It is read
            // in 4096-byte chunks until Read returns 0. A null array throws from the MemoryStream
            // constructor.
            using (MemoryStream output = new MemoryStream())
            {
                using (MemoryStream input = new MemoryStream(file))
                {
                    using (DeflateStream dStream = new DeflateStream(input, CompressionMode.Decompress))
                    {
                        byte[] buffer = new byte[4096];
                        int read;

                        while ((read = dStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            output.Write(buffer, 0, read);
                        }
                    }
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Render a thumbnail for a workbook
        /// </summary>
        /// <param name="path"></param>
        public void GenerateThumbnail(string path, Size size)
        {
            GenerateThumbnail(path, size, this);
        }

        public static void GenerateThumbnail(string path, Size size, IExtensionContext context)
        {
            WebRenderer webRenderer = new WebRenderer(context);
            webRenderer.LoadReport(path, context, false);
            // The dpi is fixed before the preview is taken, so the image is rendered at 96 dpi
            // before it is resized to the requested size.
            webRenderer.Book.WindowInfo.Dpi = 96;

            byte[] imageData;
            using (var img = webRenderer.GetPreviewImage())
            using (var resized = img.Resize(size))
            using (MemoryStream stream = new MemoryStream())
            {
                resized.Save(stream, ImageFormat.Png);

                imageData = stream.ToArray();
            }

            // XLC-4438 Force the filename extension to PNG even if the report is an excel file.
            string thumbnailPath = path.Substring(0, path.Length - ".url".Length) + ".png";

            //Save the image to the path
            new Repository().AddThumbnailImage(thumbnailPath, imageData);
        }

        public void PublishPatterns(int[] patternTypes, string[] colours)
        {
            try
            {
                RangeCompatibility.RegisterPatterns(patternTypes, colours);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        public string GetFileXml(string Path)
        {
            var repository = new Repository();
            return repository.DownloadFile(Path);
        }

        public string RenameDirectory(string Path, string Name)
        {
            var repository = new Repository();

            return repository.RenameDirectory(Path, Name);
        }

        public void DeleteDirectory(string Path)
        {
            var repository = new Repository();

            repository.DeleteDirectory(Path);
        }

        public string AddSubDirectory(string Path, string Name)
        {
            var repository = new Repository();

            return repository.AddSubDirectory(Path, Name);
        }

        public string RenameFile(int Type, string Path, string Name)
        {
            var repository = new Repository();

            // The int is cast to FileFormats without a range check, so any int reaches the
            // repository.
            return repository.RenameFile((FileFormats)Type, Path, Name);
        }

        public void DeleteFile(int Type, string Path)
        {
            var repository = new Repository();

            repository.DeleteFile((FileFormats)Type, Path);
        }

        /// <summary>
        /// Get the parameter names for the report
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        public string[] GetParameterNames(string Path)
        {
            Repository r = new Repository();

            // Only the parameter names are returned, in the order the repository gives them.
            return r.GetParameters(Path).Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// Allow a permission determined by the reportState.PrintLayout part of the publish xml to be specified 
        /// wherever the view/presentation decides.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="permissionName"></param>
        /// <returns></returns>
        public bool IsAllowedOnWorkbook(string path, string permissionName, bool allowedByDefault)
        {
            BookPermissions permission;
            // The match ignores case. An unknown name returns false even when allowedByDefault is
            // true. Enum.TryParse also accepts numeric strings such as "3", including values that
            // are not defined in the enum.
            if (!Enum.TryParse(permissionName, true, out permission))
            {
                return false;
            }

            // The whole report is loaded only to read its permissions, so this call costs as much
            // as opening the workbook.
            var renderer = new WebRendererWS(this);
            renderer.LoadReport(path, this, false);
            return renderer.Book.Permissions.IsPermissionAllowed(permission, allowedByDefault);
        }

        public bool IsAllowed(string permissionName)
        {
            return Permissions.IsAllowed(permissionName);
        }

        /// <summary>
        /// Calls the TidyRepository function
        /// </summary>
        public void TidyRepository(int maximumPreviewAge)
        {
            Repository r = new Repository();
            // Old previews are cleared first, and unused images are deleted after that.
            r.ClearOldPreviewItems(maximumPreviewAge);
            r.DeleteUnusedImages();
        }

        public DataSet GetRepositoryItemInformation(string path)
        {
            return new Repository().GetRepositoryItemInformation(path);
        }

        public DataSet GetRepositoryUsersGroups()
        {
            return new Repository().GetRepositoryUsersGroups();
        }

        public DataSet GetRepositoryPermissionTypes()
        {
            return new Repository().GetRepositoryPermissionTypes();
        }

        public void AddItemPermission(string path, string memberType, int memberID, string accessRight)
        {
            new Repository().AddItemPermission(path, memberType, memberID, accessRight);
        }

        public void RemoveItemPermission(string path, int permissionID)
        {
            new Repository().RemoveItemPermission(path, permissionID);
        }

        public void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight)
        {
            new Repository().UpdateItemPermission(path, permissionID, memberType, memberID, accessRight);
        }

        public DataSet GetPermissionDetails(string path, int permissionID)
        {
            return new Repository().GetPermissionDetails(path, permissionID);
        }

        public void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
        {
            new Repository().UpdateItemPermissionOverideSetting(path, blnOverride);
        }

        public void UpdateItemComment(string path, int version, string comment)
        {
            new Repository().UpdateItemComment(path, version, comment);
        }

        public void UpdateItemLiveVersion(string path, int liveversion)
        {
            new Repository().UpdateItemLiveVersion(path, liveversion);
        }

        public void UpdateItemVersionLocked(string path, bool isLocked)
        {
            new Repository().UpdateItemVersionLocked(path, isLocked);
        }

        public List<WorkbookComment> GetWorkbookComments(string path)
        {
            return new Repository().GetWorkbookComments(path);
        }

        public void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] Parameters, string text)
        {
            new Repository().AddWorkbookComment(path, sheetName, Parameters, text);
        }

        public WorkbookComment GetWorkbookComment(int commentID)
        {
            return new Repository().GetComment(commentID);
        }

        public void WorkbookCommentsRead(IEnumerable<WorkbookComment> comments)
        {
            new Repository().WorkbookCommentsRead(comments);
        }

        /// <summary>
        /// Checks if the current user is allowed to manage scheduled reports
        /// </summary>
        /// <returns></returns>
        public bool CanScheduleFromExcel()
        {
            return new Repository().CanScheduleFromExcel();
        }

        public bool CanAdminScheduleFromExcel()
        {
            return new Repository().CanAdminScheduleFromExcel();
        }

        public string GetSchedules(int nParentFolder)
        {
            SerialisableAbstractObjectCollection<Schedule> schedules = new Repository().GetSchedules();
            return schedules.Xml;
        }

        public string GetDistributionListsBySchedule(Guid scheduleID)
        {
            SerialisableAbstractObjectCollection<DistributionList> lists = new Repository().GetDistributionLists(scheduleID);
            return lists.Xml;
        }

        public string GetDistributionLists()
        {
            // Guid.Empty is passed in place of a schedule id, in the same way that
            // GetDistributionListsBySchedule passes a real one.
            SerialisableAbstractObjectCollection<DistributionList> lists = new Repository().GetDistributionLists(Guid.Empty);
            return lists.Xml;
        }

        public string GetDistributionGroups()
        {
            SerialisableAbstractObjectCollection<DistributionGroup> lists = new Repository().GetDistributionGroups();
            return lists.Xml;
        }

        public string GetSmtpServers()
        {
            SerialisableAbstractObjectCollection<SmtpServer> servers = new Repository().GetSmtpServers();
            return servers.Xml;
        }

        /// <summary>
        /// Update a schedule - if the ID is empty add a new schedule to the database, otherwise update 
        /// the existing schedule.
        /// </summary>
        /// <param name="scheduleXML"></param>
        /// <returns></returns>
        public bool UpdateReportSchedule(string scheduleXML)
        {
            Repository r = new Repository();
            ReportSchedule rs = ReportSchedule.CreateInstance(scheduleXML);

            // The lists and SMTP server are attached before the add or update, so the schedule is
            // saved together with them.
            rs.SetupLists(r.GetDistributionLists(rs.Guid));
            rs.SetupSmtpServer(r.GetSmtpServers());

            // An empty Guid in the posted xml marks a new schedule. Any other value updates the
            // existing one.
            if (rs.Guid == Guid.Empty)
            {
                return r.AddSchedule(rs);
            }
            else
            {
                return r.UpdateSchedule(rs);
            }
        }

        /// <summary>
        /// Gets the run history for a particular schedule
        /// </summary>
        /// <param name="uniqueid"></param>
        /// <returns></returns>
        public DataTable GetScheduleRunHistory(Guid uniqueid)
        {
            return new Repository().GetScheduleRunHistory(uniqueid);
        }

        /// <summary>
        /// Gets the messages for a particular schedule run
        /// </summary>
        /// <param name="uniqueid"></param>
        /// <param name="nRunID"></param>
        /// <returns></returns>
        public DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
        {
            return new Repository().GetScheduleRunMessages(uniqueid, nRunID);
        }

        /// <summary>
        /// Deletes a distribution list
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteDistributionList(Guid id)
        {
            Repository r = new Repository();
            // The list is looked up by id first, and the object that is found is passed to the
            // delete.
            DistributionList dl = r.GetDistributionList(id);
            return r.DeleteDistributionList(dl);
        }

        /// <summary>
        /// Updates a distribution list
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public bool UpdateDistributionList(string xml)
        {
            Repository r = new Repository();
            DistributionList dl = new DistributionList();
            dl.Xml = xml;
            // The groups are attached after the xml is assigned, so the list is saved with its
            // current group set.
            dl.SetupGroups(r.GetDistributionGroups());

            return r.UpdateDistributionList(dl);
        }

        /// <summary>
        /// Adds a distribution list to the database
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public bool AddDistributionList(string xml)
        {
            Repository r = new Repository();
            DistributionList dl = new DistributionList();
            dl.Xml = xml;
            dl.SetupGroups(r.GetDistributionGroups());
            return r.AddDistributionList(dl);
        }


        /// <summary>
        /// Deletes a distribution group
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool DeleteDistributionGroup(Guid id)
        {
            Repository r = new Repository();
            DistributionGroup dl = r.GetDistributionGroup(id);
            return r.DeleteDistributionGroup(dl);
        }

        /// <summary>
        /// Updates a distribution group
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public bool UpdateDistributionGroup(string xml)
        {
            Repository r = new Repository();
            DistributionGroup dl = new DistributionGroup();
            dl.Xml = xml;
            return r.UpdateDistributionGroup(dl);
        }

        /// <summary>
        /// Adds a distribution group to the database
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public bool AddDistributionGroup(string xml)
        {
            Repository r = new Repository();
            DistributionGroup dl = new DistributionGroup();
            dl.Xml = xml;
            return r.AddDistributionGroup(dl);
        }

        public void SetFolderPermission(string folderid, string sid, string permission)
        {
            new Repository().SetFolderPermission(folderid, sid, permission);
        }
        public string ExpandMembers(string memberXml)
        {
            // This is the same expansion as ExpandMembersForSchedule, with Guid.Empty as the
            // schedule.
            return ExpandMembersForSchedule(memberXml, Guid.Empty);
        }
        public string ExpandMembersForSchedule(string memberXml, Guid scheduleGuid)
        {
            Repository r = new Repository();
            TalmeVio.Model.Scheduling.RepositoryMember member = new TalmeVio.Model.Scheduling.RepositoryMember();
            member.Xml = memberXml;

            return r.ExpandMembers(member, scheduleGuid).Xml;
        }

        public List<string> GetRepositoryUserFields()
        {
            return new Repository().GetRepositoryUserFields();
        }

        public string[] GetReportSheetNames(string Path)
        {
            var r = new WebRendererWS(this);
            r.LoadReport(Path, this, false);
            
            // Only visible sheets that IsAllowableSheet accepts are returned. OrderBy on strings
            // uses the current culture's comparison, so the order can vary with the request
            // culture.
            var sheetNames = r.Book.Worksheets
                .Where(ws => ws.Visible == Worksheet.Visibility.Visible && WebRenderer.IsAllowableSheet(ws.Name))
                .Select(ws => ws.Name)
                .OrderBy(name => name);

            return sheetNames.ToArray();
        }

        /// <summary>
        /// Deletes a schedule
        /// </summary>
        /// <param name="scheduleXML"></param>
        /// <returns></returns>
        public bool DeleteReportSchedule(string scheduleXML)
        {
            Repository r = new Repository();
            ReportSchedule rs = ReportSchedule.CreateInstance(scheduleXML);

            return r.DeleteSchedule(rs);
        }

        public bool DeleteSchedule(string path)
        {
            Repository r = new Repository();
            // The path must be a Guid string. Anything else makes Guid.Parse throw FormatException
            // before the repository is touched.
            Schedule schedule = r.GetSchedule(Guid.Parse(path));
            return r.DeleteSchedule(schedule);
        }

        /// <summary>
        /// Returns the schedule fo a particular path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string GetReportSchedules(string path)
        {
            SerialisableAbstractObjectCollection<Schedule> schedules = new Repository().GetReportSchedules(path);
            return schedules.Xml;
        }

        /// <summary>
        /// Move a report to a new folder
        /// </summary>
        /// <param name="reportPath"></param>
        /// <param name="destPath"></param>
        public void MoveReport(string reportPath, string destPath)
        {
            new Repository().MoveReport(reportPath, destPath);
        }

        /// <summary>
        /// Move a folder to another folder
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="destPath"></param>
        public void MoveFolder(string folderPath, string destPath)
        {
            new Repository().MoveFolder(folderPath, destPath);
        }

        /// <summary>
        /// Copy a report to a new folder
        /// </summary>
        /// <param name="reportPath"></param>
        /// <param name="destPath"></param>
        public void CopyReport(string reportPath, string destPath)
        {
            new Repository().CopyReport(reportPath, destPath);
        }

        /// <summary>
        /// Copy a folder to another folder
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="destPath"></param>
        public void CopyFolder(string folderPath, string destPath)
        {
            new Repository().CopyFolder(folderPath, destPath);
        }

        /// <summary>
        /// Return the preview image for the specified report, along with a flag to indicate that the data has been changed since the preview image was generated
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Tuple<bool, byte[]> GetPreviewImage(string path)
        {
            return new Repository().GetPreviewImage(path);
        }

        /// <summary>
        /// Update the preview image for the specified report
        /// </summary>
        /// <param name="path"></param>
        /// <param name="image"></param>
        public void UpdatePreviewImage(string path, byte[] image)
        {
            new Repository().UpdatePreviewImage(path, image);
        }

        /// <summary>
        /// Returns a bool indicating if thecurrent user is allowed to  import and export repository folders
        /// </summary>
        /// <returns></returns>
        public bool CanImportExportRepository()
        {
            return new Repository().CanImportExportRepository();
        }


        /// <summary>
        /// Returns all the files for a workbook - as a path relative to the application folder and the contents (excel and pptx)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Dictionary<string, byte[]> ExportWorkbook(string path)
        {
            Repository r = new Repository();
            try
            {
                return r.ExportReportFiles(path);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                throw;
            }
        }

        public bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
        {
            Repository r = new Repository();
            try
            {
                return r.ImportReportFiles(path, reportName, files);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                throw;
            }
        }

        public bool ImportReportLink(string path, string reportName, byte[] file)
        {
            Repository r = new Repository();
            try
            {
                return r.ImportReportLink(path, reportName, file);
            }
            catch (UnauthorizedAccessException e)
            {
                new LoggedException(e).LogException();
                throw new UnauthorizedAccessException("Access denied.");
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                throw;
            }
        }

        /// <summary>
        /// Get the items (reports, gridviews, queries, files etc) to display on the Hom eview
        /// </summary>
        /// <param name="activeView"></param>
        /// <param name="defaultView"></param>
        /// <returns></returns>
        public List<TalmeVio.Web.Repository.File> GetHomeItems(string activeView, out string defaultView)
        {
            return new Repository().GetHomeReports(activeView, out defaultView);
        }

        /// <summary>
        /// Retrieves all comments which match a given key. This may be a set of member_ids, or just a single member.n_name
        /// </summary>
        /// <param name="commentKeys"></param>
        /// <param name="mergeComments"></param>
        /// <param name="exactMatch"></param>
        /// <returns></returns>
        public string GetCubeCommentsByKey(List<string> commentKeys, bool mergeComments, bool exactMatch)
        {
            // Descriptions are not included, and no default members are passed.
            return new Repository().GetCubeComments(commentKeys, mergeComments, exactMatch, false, null).Xml;
        }

        /// <summary>
        /// Retrieves comments for multiple keys along with descriptions of the key when available.
        /// </summary>
        /// <param name="commentKeys"></param>
        /// <param name="mergeComments"></param>
        /// <param name="exactMatch"></param>
        /// <param name="defaultMembers"></param>
        /// <returns></returns>
        public string GetCubeCommentsWithDescByKey(List<string> commentKeys, bool mergeComments, bool exactMatch, List<string> defaultMembers)
        {
            // This is the same lookup with descriptions included and the caller's default members
            // supplied.
            return new Repository().GetCubeComments(commentKeys, mergeComments, exactMatch, true, defaultMembers).Xml;
        }

        /// <summary>
        /// Gets a collection of comments, given a particluar xml document that contains a set of dimension members that make up the grid
        /// </summary>
        /// <param name="gridMemberXml"></param>
        /// <returns></returns>
        public string GetCubeComments(string connectionKey, string gridMemberXml, bool includeDescs, bool mergeComments)
        {
            Repository r = new Repository();
            CubeCommentMemberCollection grid = new CubeCommentMemberCollection();
            // The grid members are parsed from the xml before the lookup, so malformed xml fails
            // here.
            grid.Xml = gridMemberXml;

            return r.GetCubeComments(connectionKey, grid, includeDescs, mergeComments).Xml;
        }

        /// <summary>
        /// Add a comment to the SolreNix comment system
        /// </summary>
        /// <param name="commentXml"></param>
        public void AddCubeComment(string connectionKey, string commentXml, List<Tuple<string, string, int>> parentMembers)
        {
            Repository r = new Repository();
            CubeComment comment = new CubeComment();
            // The comment is built entirely from the posted xml before it is stored.
            comment.Xml = commentXml;

            r.AddCubeComment(connectionKey, comment, parentMembers);
        }

        /// <summary>
        /// Update a comment
        /// </summary>
        /// <param name="commentXml"></param>
        public void UpdateCubeComment(string commentXml)
        {
            Repository r = new Repository();
            CubeComment comment = new CubeComment();
            comment.Xml = commentXml;

            r.UpdateCubeComment(comment);
        }

        /// <summary>
        /// Return the image for the user specified
        /// </summary>
        /// <param name="nUserID"></param>
        /// <returns></returns>
        public byte[] GetUserImage(int nUserID)
        {
            return new Repository().GetUserImage(nUserID);
        }
        /// <summary>
        /// This function is used to build a search query based on the parameters passed in. It is helnp full when comments contain xml that can be        
        /// compared on a node by node basis using the XQUERY language. It also allows ranges to be selected in a additionalKey which is XQUERY a statment        
        /// </summary>
        /// <param name="additionalKey"></param>
        /// <param name="searchTerms"></param>
        /// <param name="dtCreatedFrom"></param>
        /// <param name="dtCreatedTo"></param>
        /// <param name="dtUpdatedFrom"></param>
        /// <param name="dtUpdatedTo"></param>
        /// <returns></returns>
        public string SearchCubeComments(string additionalKey, List<Tuple<string, string, string>> searchTerms, DateTime dtCreatedFrom, DateTime dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
        {
            return new Repository().SearchCubeComments(additionalKey, searchTerms, dtCreatedFrom, dtCreatedTo, dtUpdatedFrom, dtUpdatedTo).Xml;
        }

        /// <summary>
        /// Deletes a cube comment. Only deletes a comment if it is a live comment
        /// </summary>
        /// <param name="nCommentID"></param>
        public void DeleteCubeComment(int nCommentID)
        {
            new Repository().DeleteCubeComment(nCommentID);
        }

        /// <summary>
        /// Adds a report location to a users favourite list
        /// </summary>
        /// <param name="path"></param>
        public void AddBookmark(string path)
        {
            new Repository().AddBookmark(path);
        }

        /// <summary>
        /// Removes a report location from a users favourite list
        /// </summary>
        /// <param name="path"></param>
        public void DeleteBookmark(string path)
        {
            new Repository().DeleteBookmark(path);
        }

        /// <summary>
        /// Reads the current users ability to add cube comments
        /// </summary>
        /// <returns></returns>
        public string GetCubeCommentPermission()
        {
            return new Repository().GetCubeCommentPermission();
        }
        /// <summary>
        /// Reads the startup report if it has been set.
        /// </summary>
        /// <returns></returns>
        public string GetUserStartupReport()
        {
            // The user's own startup report takes precedence. A null or empty value falls back to
            // the application-wide setting.
            string path = new Repository().GetUserSettings().StartupReport;

            if (string.IsNullOrEmpty(path))
            {
                path = AppSettings.StartupReport;
            }

            return path;
        }
        /// <summary>
        /// Gets a list of previous values for a comment
        /// </summary>
        /// <param name="nCommentID"></param>
        /// <returns></returns>
        public string GetCubeCommentHistory(int nCommentID)
        {
            return new Repository().GetCubeCommentHistory(nCommentID).Xml;
        }

        /// <summary>
        /// Deletes an attachment from a comment
        /// </summary>
        /// <param name="attachmentID"></param>
        public void DeleteCubeCommentAttachment(int commentID, int attachmentID)
        {
            new Repository().DeleteCubeCommentAttachment(commentID, attachmentID);
        }

        /// <summary>
        /// Return a the binary data for a comment attachment
        /// </summary>
        /// <param name="attachmentID"></param>
        public byte[] GetCubeCommentAttachment(int commentID, int attachmentID)
        {
            return new Repository().GetCubeCommentAttachment(commentID, attachmentID);
        }

        /// <summary>
        /// Adds an attachment to a comment
        /// </summary>
        /// <param name="name"></param>
        /// <param name="data"></param>
        public void AddCubeCommentAttachment(string name, int commentID, byte[] data)
        {
            new Repository().AddCubeCommentAttachment(name, commentID, data);
        }

        public string GetAuthPackage(string id)
        {
            // Entries are kept in the process-wide MemoryCache under "AuthBroker" + id. An unknown
            // or expired id returns null.
            string key = "AuthBroker" + id;
            if (MemoryCache.Default.Contains(key))
            {
                // The entry can expire between Contains and the read. The null-conditional then
                // makes the payload null instead of throwing.
                string payload = MemoryCache.Default[key]?.ToString();

                // A timeout of -1 makes the package single use: it is removed on the first read.
                // Otherwise it stays until the cache itself expires it.
                if (AppSettings.AuthServiceTokenTimeout == -1)
                {
                    // Singe use only
                    MemoryCache.Default.Remove(key);
                }

                return payload;
            }

            return null;
        }

        /// <summary>
        /// Returns an xml serialised collection of extension widgets.
        /// </summary>
        /// <returns></returns>
        public string GetWidgets()
        {
            // One DummyWidget is added per registered widget type.
            DummyWidgetCollection retVal = new DummyWidgetCollection();

            foreach (var widgetKvp in WidgetFactory.Instance.Widgets)
            {
                // A fresh widget instance is created for each registered type only to serialise
                // its description.
                DummyWidget dummy = new DummyWidget(widgetKvp.Value.CreateWidget(widgetKvp.Key));

                retVal.Add(dummy);
            }

            return retVal.Xml;
        }

        /// <summary>
        /// Gets a single widget by type guid
        /// </summary>
        /// <param name="typeGuid"></param>
        /// <returns></returns>
        public string GetWidget(Guid typeGuid)
        {
            DummyWidget retVal = new DummyWidget();

            var widget = WidgetFactory.Instance.Widgets[typeGuid];
            // When no widget is found, the xml of an empty DummyWidget is returned instead of an
            // error.
            if (widget != null)
            {
                retVal = new DummyWidget(widget.CreateWidget(typeGuid));
            }

            return retVal.Xml;
        }

        /// <summary>
        /// Returns the available publish options for the given workbook
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string GetPublicationOptions(string path)
        {
            WebRendererWS r = new WebRendererWS(this);
            r.LoadReport(path, this, false);
            // The report is loaded only to read its publication options.
            return r.Book.PublicationOptions.Xml;

        }

        /// <summary>
        /// Expands roles to users based on the specified schedule settings
        /// </summary>
        /// <param name="list"></param>
        /// <param name="schedule"></param>
        /// <returns>user id, name, email</returns>
        public List<Tuple<string, string, string>> ExpandRoleMembers(Guid listGuid, Guid scheduleGuid)
        {
            return new Repository().ExpandRoleMembers(listGuid, scheduleGuid);
        }

        public string GetAlertSubscriptions()
        {
            return new Repository().GetAlertSubscriptions().Xml;
        }

        public void UpdateAlertSubscriptions(string xml)
        {
            AlertSubscriptionCollection collection = new AlertSubscriptionCollection();

            // The custom unknown-element reader is active only while the xml is assigned. It must
            // wrap the assignment, not the save.
            using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
            {
                collection.Xml = xml;
            }

            new Repository().UpdateAlertSubscriptions(collection);
        }

        public string GetCommentAlertResults(int nLastMaxCommentID, int nCurMaxCommentID)
        {
            return new Repository().GetCommentAlertResults(nLastMaxCommentID, nCurMaxCommentID).Xml;
        }

        public string GetRepositoryAlertResults(int nLastMaxChangeID, int nCurMaxChangeID)
        {
            try
            {
                return new Repository().GetRepositoryAlertResults(nLastMaxChangeID, nCurMaxChangeID).Xml;
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
                throw;
            }
            
        }

        public string GetSchedule(Guid id)
        {
            return new Repository().GetSchedule(id).Xml;
        }

        /// <summary>
        /// Gets the list of available comment tags
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetAvailableCommentTags()
        {
            return new Repository().GetAvailableCommentTags();
        }

        /// <summary>
        /// Gets whether the user has permission to subscribe to alerts
        /// </summary>
        /// <returns></returns>
        public bool CanSubscribeToAlerts()
        {
            return new Repository().CanSubscribeToAlerts();
        }

        public string GetServerMessage()
        {
            return LicenseCheck.ClientMessage;
        }

        public void ApproveItem(string path)
        {
            new Repository().ApproveItem(path);
        }

        public Dictionary<string, string> GetLicenseInfo()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // Note, not exposing LF or license key here, for security reasons.
            result["Company"] = LicenseCheck.Company;
            // The bool flags are sent as "True" or "False".
            result["IsNamedUser"] = LicenseCheck.IsNamedUser.ToString();
            result["IsSubscription"] = LicenseCheck.IsSubscription.ToString();
            result["MaxUsers"] = LicenseCheck.MaxConcurrentUsers.ToString();
            result["SubscriptionEnd"] = LicenseCheck.SubscriptionEndDate;
            // The invariant culture keeps the date as yyyy-MM-dd on every server locale.
            result["LicenseFileEnd"] = LicenseCheck.ExpireDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            
            int activeUsers = 0;
            // Named-user licences count users from SQL. Concurrent licences count from ASP.NET
            // application state, which needs HttpContext.Current and so needs ASP.NET
            // compatibility to be enabled for this service.
            if (LicenseCheck.IsNamedUser)
            {
                activeUsers = new Repository().GetSQLUserCount();
            }
            else
            {
                activeUsers = LicenseCheck.GetConcurrentUsers(System.Web.HttpContext.Current.Application);
            }
            
            // ActiveUsers is 0 only if the chosen source reports 0.
            result["ActiveUsers"] = activeUsers.ToString();
            return result;
        }
    }
}
