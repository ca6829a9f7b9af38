/*
 * Publishes the active workbook to a report repository and opens the published report in a
 * browser. A single static ReportPublisherViewModel is created on first use and shared by every
 * window instance. Its PublishReport, PreviewReport and UpdateFormatsheet events run static
 * methods that all reach the core Publish routine. That routine generates the report files with
 * RepositoryFileGenerator. It then either sends them as files to SharePoint or a zipped
 * repository, or uploads patterns, images, databases, workbook, XML, CSS, Power Pivot connections
 * and a backup through a repository client. The public Publish overload and Configure both need
 * the view model to exist.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Publication;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.Resources;
using TalmeVio.WebServiceClient;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Excel.Controller;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public partial class ReportPublisher : System.Windows.Window, TalmeVio.ViewModel.Forms.IReportPublisher
    {
        private readonly ApplicationContext _ctx;

        #region Constructor
        public ReportPublisher(ApplicationContext ctx)
        {
            this.InitializeComponent();

            _ctx = ctx;

            // SetupVM runs before InitialiseWindow so the window is initialised with the static
            // view model, which is created on the first call and reused afterwards.
            SetupVM(ctx);
            
            this.InitialiseWindow(ViewModel);
        }

        public static void SetupVM(ApplicationContext ctx)
        {
            // The null check means the three event handlers are attached once, however many
            // windows are opened.
            if (ViewModel == null)
            {
                ViewModel = new ReportPublisherViewModel(ctx);
                ViewModel.PublishReport += ViewModel_PublishReport;
                ViewModel.PreviewReport += ViewModel_PreviewReport;
                ViewModel.UpdateFormatsheet += ViewModel_UpdateFormatsheet;
            }

            // Name is cleared before the lookup so that, if reading the workbook's full name
            // throws, the dialog starts with no name rather than one kept from an earlier
            // workbook.
            ViewModel.Name = null;
            try
            {
                ViewModel.Name = Path.GetFileNameWithoutExtension(ctx.Workbook.FullName);
            }
            catch
            {
            }

            // Selects the repository folder whose path equals the workbook's last published path;
            // if none matches, any earlier selection is cleared so a previous workbook's folder is
            // not reused.
            var repoItem = ViewModel.Repository.RootFolder?.Find(f => f.Path == ctx.Workbook.PublishedPath);

            if (repoItem != null)
            {
                repoItem.IsSelected = true;
            }
            else if (ViewModel.Repository.SelectedItem != null)
            {
                ViewModel.Repository.SelectedItem.IsSelected = false;
                ViewModel.Repository.SelectedItem = null;
            }
        }
        #endregion

        protected override void OnClosed(EventArgs e)
        {
            // The view model outlives the window, so its result message is cleared here to keep a
            // later window from showing it.
            ViewModel.LastResult = null;
            base.OnClosed(e);
        }

        #region Event Handling
        private static void ViewModel_UpdateFormatsheet(object sender, EventArgs e)
        {
            PublishFormatSheet();
        }

        private static void ViewModel_PreviewReport(object sender, EventArgs e)
        {
            ShowPreview();
        }

        /// <summary>
        /// Called whenever the user hits the publish button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ViewModel_PublishReport(object sender, EventArgs e)
        {
            // Publishing starts only when the repository reports write permission; otherwise the
            // localised no-permission text becomes the result.
            if (ViewModel.Repository.CanPerformAction(TalmeVio.Repository.RepositoryController.RepositoryAction.Write, false, null))
            {
                PublishBook(ViewModel.FolderPath, ViewModel.Name, ViewModel.Description);
            }
            else
            {
                ViewModel.LastResult = TextResources.GetString("repoNoPermission");
            }
        }
        #endregion

        #region Static Members

        private static WorkbookSet WorkbookSet
        {
            get { return ServiceProvider.Current.GetInstance<WorkbookSet>(); }
        }

        public static ReportPublisherViewModel ViewModel { get; private set; }

        public static Dictionary<Guid, XmlDocument> Extensions { get; set; }

        #endregion

        #region Properties

        public bool PublishTemplate
        {
            // True only when the repository lists templates; setting false switches item types to
            // None rather than restoring any earlier value.
            get { return ViewModel.Repository.ItemTypes == RepositoryItemTypes.Template; }
            set
            {
                ViewModel.Repository.ItemTypes = value ? RepositoryItemTypes.Template : RepositoryItemTypes.None;
            }
        }
        #endregion

        #region Publish FormatSheet
        private static void PublishFormatSheet()
        {
            try
            {
                // The format sheet goes to the fixed "__talmevio__" folder with the fixed name
                // "FormatSheet" and takes the format sheet generation path.
                var url = Publish(WorkbookSet.GetWorkbook(), "__talmevio__", "FormatSheet", "FormatSheet", null, true);
                // An empty or null URL, as when file generation yields no results, leaves the
                // result message unchanged.
                if (!string.IsNullOrEmpty(url))
                {
                    ViewModel.LastResult = TextResources.GetString("Publish succeeded");
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox(null);
            }
        }
        #endregion

        #region Folder Browser
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.Repository.SelectedItem = e.NewValue as RepositoryItemViewModelBase;
        }
            #endregion

        #region Publish
        /// <summary>
        /// Repository servers that report version 9.1 or later also receive a backup copy of the
        /// Excel file after the workbook is published.
        /// </summary>
        static Version FileBackupApiVersion = new Version(9, 1);

        /// <summary>
        /// Declared async void, so exceptions are reported by the catch below instead of reaching a
        /// caller; validation messages go to LastResult and stop the publish before anything is
        /// written.
        /// </summary>
        private static async void PublishBook(string Path, string Name, string Description)
        {
            var book = WorkbookSet.GetWorkbook();
            var server = book.CommentsWebServer;
            try
            {
                if (String.IsNullOrEmpty(Path))
                {
                    ViewModel.LastResult = "You must select a Folder.";
                    return;
                }

                if (String.IsNullOrEmpty(Name))
                {
                    ViewModel.LastResult = "You must enter a Name.";
                    return;
                }

                // SharePoint repositories store the zipped workbook format and others the plain
                // workbook, so the overwrite check looks for the matching extension.
                var extension = FileFormat.GetFileExtension(ViewModel.Repository.IsSharepoint ? FileFormats.WorkbookZip : FileFormats.Workbook);

                // The user may decline to overwrite an existing item, which ends the publish with
                // nothing changed.
                if (!await ViewModel.Repository.CheckOverwriteAsync(Path, Name, extension))
                {
                    return;
                }

                // For non-SharePoint repositories the workbook's comments server points at the
                // repository while publishing; the finally block restores the saved value on every
                // exit path, including the early returns.
                if (!ViewModel.Repository.IsSharepoint)
                {
                    book.CommentsWebServer = ViewModel.Repository.ServerAddress;
                }

                using (ExcelProtectionHandler eh = new ExcelProtectionHandler(book))
                {
                    eh.UpdateWorksheets();

                    var url = Publish(book, Path, Name, Name, Description);
                    if (!string.IsNullOrEmpty(url))
                    {
                        // The returned URL is stored on the workbook, and SetupVM later uses it to
                        // preselect the same folder.
                        book.PublishedPath = url;

                        // With DisplayAfter set, the report opens in the browser and the dialog
                        // closes; otherwise the dialog stays open with a success message.
                        if (ViewModel.DisplayAfter)
                        {
                            DisplayReport(url);
                            ViewModel.CloseView();
                        }
                        else
                        {
                            ViewModel.LastResult = TextResources.GetString("Publish succeeded");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.MessageBox(null);
            }
            finally
            {
                book.CommentsWebServer = server;
            }
        }

        /// <summary>
        /// Entry point for callers outside the dialog. It overwrites the shared view model's server
        /// address, so SetupVM must have run first, and it uses the file name as the report name.
        /// </summary>
        public static string Publish(TalmeVio.Model.Workbook workbook, string WebServerUrl, string Path, string FileName)
        {
            var book = (TalmeVio.Excel.Model.Workbook)workbook;
            ViewModel.Repository.ServerAddress = WebServerUrl;
            return Publish(book, Path, FileName, FileName, null);
        }

        static string Publish(Excel.Model.Workbook wb, string Path, string FileName, string ReportName, string Description, bool UpdateFormatSheet = false)
        {
            var ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            var wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            var calcMode = wbs.Application.Calculation;

            using (var window = ServiceProvider.Current.GetInstance<ISaveActiveWindow>())
            {
                // ExcelHideUpdate holds off screen updating while files are generated; the finally
                // block disposes it however the method exits.
                var upd = new ExcelHideUpdate(wbs.Application);

                try
                {
                    // Generate the relevant files.
                    var gen = new RepositoryFileGenerator(ViewModel.Repository.AppDirectory);

                    // WG-6115 - if the user has a multi user item, they will be asked to apply
                    // a save & reload after the publish.  Because we need Excel visible to fix them up
                    // supress drawing and ask the user after the version.
                    gen.AutoReloadFixupNeeded += (sender, e) =>
                    {
                        // The prompt needs Excel visible, so screen updating resumes only while
                        // the message box is open; a dismissed box gives false through
                        // GetValueOrDefault, which sets Cancel.
                        using (upd.ResumeScreenUpdating())
                        {
                            e.Cancel = !FormExtensions.MessageBox(TextResources.GetString("AutoReloadFixupNeeded"), null, true).GetValueOrDefault();
                        }
                    };

                    using (var publishResults = CreatePublishResults(wbs, wb, ReportName, Description, UpdateFormatSheet, calcMode, gen, SelectionType.Workbook, null))
                    {
                        // A null result stops the publish and returns null, which callers treat as
                        // nothing published.
                        if (publishResults == null)
                        {
                            return null;
                        }

                        // Pattern IDs and colours are split into two lists filled in the same
                        // order, so index i in each describes the same pattern.
                        var patternTypes = new List<int>();
                        var colours = new List<string>();
                        if (publishResults.Patterns != null)
                        {
                            foreach (var pt in publishResults.Patterns)
                            {
                                patternTypes.Add(pt.patternID);
                                colours.Add(pt.colour);
                            }
                        }
                        string url;
                        // Previews, published under the __preview__ path, take the repository
                        // client branch even for SharePoint or zipped repositories.
                        if ((ViewModel.Repository.IsSharepoint || ctx.Repository.IsZippedFile) && Path != "__preview__")
                        {
                            url = PublishToZipFile(ctx, publishResults, patternTypes, colours, Path, FileName);
                        }
                        else
                        {
                            using (var repositoryServer = ctx.Repository.GetRepositoryClient(ViewModel.Repository.ServerAddress))
                            {
                                // Patterns are sent only when there is at least one, and images
                                // without bitmap data are skipped.
                                if (patternTypes.Count > 0)
                                {
                                    repositoryServer.PublishPatterns(patternTypes, colours);
                                }

                                foreach (var img in publishResults.Images)
                                {
                                    if (img.Bitmap != null)
                                    {
                                        repositoryServer.PublishImage(img.Name, img.Bitmap);
                                    }
                                }

                                // Cube definitions are compressed into one array and published
                                // under the same path and file name; a null array sends nothing.
                                var dbs = TalmeVio.Model.CubeDefinition.DatabaseCollection.CompressCubesToArray(wb.Databases);
                                if (dbs != null)
                                {
                                    repositoryServer.PublishDatabases(Path, FileName, dbs);
                                }

                                // An xlsx file is sent as read from disk, while other workbook
                                // files and the XML and CSS are deflated first; a missing CSS path
                                // sends an empty array.
                                var xlArray = publishResults.IsXlsx ? File.ReadAllBytes(publishResults.XlsFilePath) : CompressByteArray(publishResults.XlsFilePath);
                                var xmlArray = CompressByteArray(publishResults.XmlFilePath);
                                var cssArray = !String.IsNullOrEmpty(publishResults.CssFilePath) ? CompressByteArray(publishResults.CssFilePath) : new byte[0];
                                url = repositoryServer.PublishWorkbook(Path, FileName, publishResults.IsXlsx, xlArray, xmlArray, cssArray);

                                // publish power pivot connection
                                foreach (var publishedPowerPivotConnection in publishResults.PowerPivotConnections)
                                {
                                    var data = new System.Text.UTF8Encoding().GetBytes(publishedPowerPivotConnection.Xml);
                                    // Each Power Pivot connection is sent as UTF-8 bytes under a
                                    // new GUID in N format (32 hex digits, no hyphens), so each
                                    // connection gets its own name.
                                    repositoryServer.PublishPowerPivotConnection(Path, Guid.NewGuid().ToString("N"), data);
                                }

                                // The text from GetVersion must parse as a Version; for example
                                // "9.0" skips the backup, while "9.1" or "10.0" sends it against
                                // the returned URL.
                                if (new Version(repositoryServer.GetVersion()) >= FileBackupApiVersion)
                                {
                                    var excelBackupFile = File.ReadAllBytes(publishResults.ExcelFileBackup);
                                    repositoryServer.PublishWorkbookBackup(url, excelBackupFile);
                                }
                            }
                        }

                        return url;
                    }
                }
                finally
                {
                    if (upd != null)
                    {
                        upd.Dispose();
                    }
                }
            }
        }

        private static PublishedWorkbookResult CreatePublishResults(WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb, string ReportName, string Description, bool UpdateFormatSheet, XlCalculation calcMode, RepositoryFileGenerator gen, SelectionType sel, string seldetail)
        {
            PublishedWorkbookResult publishResults;
            if (UpdateFormatSheet)
            {
                publishResults = gen.GenerateFormatSheetFiles(wbs, wb, calcMode, wbs.UserSettings, ReportName, Description, sel, seldetail);
            }
            else
            {
                IPublisherExtension ext = null;
                // Excel version 14 or later, as reported by the service-provided WorkbookSet, adds
                // an Excel14PublisherExtension, and older versions pass null; the static
                // Extensions set by Configure go along too.
                if (WorkbookSet.ExcelVersion >= 14)
                {
                    ext = new Excel14PublisherExtension();
                }
                publishResults = gen.GenerateFiles(wbs, wb, calcMode, ext, wbs.UserSettings, ReportName, Description, sel, seldetail, Extensions);
            }
            return publishResults;
        }

        static string PublishToZipFile(ApplicationContext ctx,
            PublishedWorkbookResult publishResults, List<int> patternTypes, List<string> colours, string destPath,
            string destName)
        {
            // Images with bitmap data are written into the temp folder under their own names and
            // listed for the controller; GetTempPath ends with a separator, so plain concatenation
            // forms the path.
            var fPath = System.IO.Path.GetTempPath();

            var imageFiles = new List<string>();
            foreach (var img in publishResults.Images)
            {
                if (img.Bitmap != null)
                {
                    var imgFile = fPath + img.Name;
                    File.WriteAllBytes(imgFile, img.Bitmap);
                    imageFiles.Add(imgFile);
                }
            }

            // Pass in file names rather than the bytes themselves to save memory
            var sp = new SharepointController(fPath);
            // SharePoint uploads return destPath//destName, so Finance and Q1 give Finance//Q1;
            // the zip branch replaces this with Finance/Q1 plus the zipped-workbook extension.
            string url = destPath + "//" + destName;
            // SharePoint upload is used unless the white-label type is the Lordanor backend; that
            // case and zipped repositories build a zip and publish it as a file.
            if (ViewModel.Repository.IsSharepoint && !WhiteLabelController.IsLordanorBackend(ctx.LicenseCheck.WhiteLabelType))
            {
                sp.UploadWorkbook(ViewModel.Repository.ServerAddress,
                    destName, destPath,
                    publishResults.XlsFilePath, publishResults.XmlFilePath,
                    publishResults.CssFilePath, imageFiles, ViewModel.Description);
            }
            else
            {
                var zipFile = sp.CreateWorkbook(ViewModel.Repository.ServerAddress, destName, destPath,
                    publishResults.XlsFilePath, publishResults.XmlFilePath,
                    publishResults.CssFilePath, imageFiles, ViewModel.Description);

                // The generated zip is published to the repository as one file in the destination
                // folder.
                ctx.Repository.PublishFile(ViewModel.Repository.ServerAddress, destName, destPath, zipFile);
                url = destPath + "/" + destName + "." + FileFormat.GetFileExtension(FileFormats.WorkbookZip);
            }

            foreach (var imgFile in imageFiles)
            {
                File.Delete(imgFile);
            }

            return url;
        }

        public static byte[] CompressByteArray(string filePath)
        {
            return CompressByteArray(File.ReadAllBytes(filePath));
        }

        /// <summary>
        /// The DeflateStream must be disposed before ToArray so its final compressed block reaches
        /// the memory stream; the output is raw deflate data with no gzip header.
        /// </summary>
        public static byte[] CompressByteArray(byte[] buffer)
        {
            using (var outStream = new MemoryStream())
            {
                using (var gzip = new System.IO.Compression.DeflateStream(outStream, System.IO.Compression.CompressionMode.Compress))
                {
                    gzip.Write(buffer, 0, buffer.Length);
                }
                return outStream.ToArray();
            }
        }
        #endregion

        #region Preview

        private static void ShowPreview()
        {
            try
            {
                var book = WorkbookSet.GetWorkbook();
                // Each preview goes to the fixed __preview__ path under a new GUID name. The
                // localised preview text is the report name and the GUID is the description, so
                // every preview is a separate item.
                var path = "__preview__";
                var name = Guid.NewGuid().ToString();
                var url = Publish(book, path, name, TextResources.GetString("publishPreview"), name);

                if (!string.IsNullOrEmpty(url))
                {
                    DisplayReport(url);
                    ViewModel.CloseView();
                }
            }
            catch (Exception e)
            {
                e.MessageBox(null);
            }
        }
        #endregion

        #region Display
        private static void DisplayReport(string path)
        {
            DisplayReport(ViewModel.Repository.ServerAddress, path, null);
        }

        /// <summary>
        /// The repository resolves site and path into a server base, ShowReport.aspx is appended to
        /// it, and the report path goes into the escaped rep query value.
        /// </summary>
        public static void DisplayReport(string website, string path, int? version)
        {
            // no protocol indicates a relative url
            string url = ClientFactory.CombinePath(ServiceProvider.Current.GetInstance<ApplicationContext>().Repository.ResolveTalmeVioServer(website, path), "WebForm/ShowReport.aspx");

            if (version != null)
            {
                string fileext = System.IO.Path.GetFileNameWithoutExtension(path);
                url += "?rep=" + Uri.EscapeDataString(fileext + "@" + version.Value.ToString() + System.IO.Path.GetExtension(path));
            }
            else
            {
                url += "?rep=" + Uri.EscapeDataString(path);
            }

            ProcessExtensions.TryOpenWebsite(url);
        }
        #endregion

        /// <summary>
        /// Stores the extension documents in the static Extensions used by every later publish, and
        /// sets the template filter on the shared view model.
        /// </summary>
        public void Configure(Dictionary<Guid, XmlDocument> extensions, bool publishTemplate)
        {
            Extensions = extensions;
            PublishTemplate = publishTemplate;
        }
    }
}
