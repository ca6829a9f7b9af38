using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.CubeComments;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Repository;
using TalmeVio.Xml.Serialization;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Web.Site.ViewModel
{
    /// <summary>
    /// Grid Editor view controller that has web variables to call when Web system, and virtual methods for desktop calls
    /// </summary>
    public class GridEditorVueController : TalmeVio.ViewModel.VueControllers.GridEditorVueController
    {
        private readonly IExtensionContext WebContext;
        private readonly DisposableObjectDictionary<MvcWorkbook> _openWorkbooks;

        public GridEditorVueController(TalmeVio.ViewModel.ApplicationContext ctx, IExtensionContext context, TalmeVio.ViewModel.ReportDefinition.GridEditorViewModel vm, ConnectionVueController connectionCtrl, TalmeVio.ViewModel.VueControllers.HierarchyVueController hierarchyCtrl, TalmeVio.ViewModel.Interfaces.IVueController ctrl, bool isTaskpane, DisposableObjectDictionary<MvcWorkbook> openWorkbooks) : base (ctx, vm, connectionCtrl, hierarchyCtrl, ctrl, isTaskpane)
        {
            WebContext = context;
            _openWorkbooks = openWorkbooks;
            // The route is registered here rather than in the base class, so this handler exists
            // only on the web controller.
            Handlers.Add("/isaxistuplearray", args => IsAxisTupleArray(args.parms));
        }

        /// <summary>
        /// Apply given edited Grid to the report being modified
        /// </summary>
        /// <param name="query">Query contains "json" of the grid edited</param>
        /// <returns></returns>
        public override string ApplyGridChanges(Dictionary<string, string> query)
        {
            // The tab id must be a valid Guid string or the constructor throws; an unknown tab is
            // silently ignored and "ok" is still returned, so the client cannot tell whether the
            // grid was applied.
            Guid tabId = new Guid(query["tabid"]);
            MvcWorkbook mvcWorkbook;
            if (_openWorkbooks.TryGetValue(tabId, out mvcWorkbook))
                mvcWorkbook.Book.GridChanged(GridEditor.Grid);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Get Maps of favourite directories and favourite 
        /// </summary>
        /// <param name="query"></param>
        /// <returns>Maps and files as a json string</returns>
        protected override string GetFavouriteReports(Dictionary<string, string> query)
        {
            // Open favourite from repository
            Web.Repository.Repository repo = new Web.Repository.Repository();
            // The whole published-grid folder tree is built in one call and then converted
            // recursively, so the response size grows with the full repository layout.
            Folder rootFolder = repo.GetPublishedGridsLayout();

            // generate the json
            dynamic favouritesJson = GetFavouriteFolderJson(rootFolder);

            return JsonConvert.SerializeObject(favouritesJson);
        }

        /// <summary>
        /// Recursively get a ditionary of, Folders as a keyvaluepair of, Name, RootFolder->MyFolders, Files as a keyvaluepair of, Name, RootFolder->MyFolders->Some.xl3Grid
        /// </summary>
        /// <param name="folder"></param>
        /// <returns>dictionary of ascending levels with subfolders and reports</returns>
        private dynamic GetFavouriteFolderJson(Folder folder)
        {
            // get ids of subfolders and reports for children
            var children_ids = folder.SubFolders?.Select(sub => GetFavouriteFolderJson(sub));
            // Either collection may be null; the null-conditional keeps the result null and the
            // coalescing below turns it into an empty sequence, so a folder with no subfolders or
            // reports still serialises with an empty data list.
            var child_reports = folder.Reports?.Select(rep => GetFavouriteJson(rep));

            // generate json for folder
            return new
            {
                id        = folder.Name,
                text      = folder.Name,
                path      = folder.Path,
                type      = "folder",
                children  = false,
                data = 
                    (children_ids ?? Enumerable.Empty<object>()).Concat(child_reports ?? Enumerable.Empty<object>())
            };
        }

        /// <summary>
        /// Get Common file from the favourite folder structure
        /// </summary>
        /// <param name="file"></param>
        /// <returns>Common file from the favourite folder structure</returns>
        private dynamic GetFavouriteJson(TalmeVio.Web.Repository.File file)
        {
            return new
            {
                id   = file.Name,
                text = file.Name,
                path = file.Path,
                type = "favourite"
            };
        }

        /// <summary>
        /// Load a selected favourite file from the Repository
        /// </summary>
        /// <param name="query"></param>
        /// <returns>Result of Grid Def Returned</returns>
        protected override string LoadFavourite(Dictionary<string, string> query)
        {
            // The favourite key holds a repository path, not a display name; a missing key throws
            // KeyNotFoundException before the repository is touched.
            string path = query["favourite"];

            Web.Repository.Repository repo = new Web.Repository.Repository();
            PublishedGrid gridFile = new PublishedGrid();
            // The scope wraps only the download so that unknown custom XML elements in the stored
            // grid are read through the detached reader rather than failing the parse.
            using (var xmlDetachableScope = new TalmeVio.Xml.Serialization.UnknownElementReader(TalmeVio.Model.DetachedUnknownElementReader.ReadCustomXml))
                gridFile.Xml = repo.DownloadFile(path);

            LoadFromPublishedGrid(query, gridFile);

            return GetGridDef(query);
        }

        /// <summary>
        /// Grid file selected, is applied to report
        /// </summary>
        /// <param name="query"></param>
        /// <param name="grid"></param>
        private void LoadFromPublishedGrid(Dictionary<string, string> query, PublishedGrid grid)
        {
            // Only the report XML is copied into the edited grid; the scope must wrap this
            // assignment because setting Xml is what parses it.
            using (var xmlDetachableScope = new TalmeVio.Xml.Serialization.UnknownElementReader(TalmeVio.Model.DetachedUnknownElementReader.ReadCustomXml))
                GridEditor.Grid.Report.Xml = grid.Grid.Report.Xml;

            // Check the connection is in the workbook
            WorkbookController wbCtrl = new WorkbookController(_ctrl.GetWorkbook(query));
            // The connection check has to come after the report XML is replaced, since the new
            // report may name a connection the workbook lacks.
            wbCtrl.CheckConnectionIsInWorkbook(GridEditor.Grid.Report, GridEditor.Grid.Report.Connection);

            //Rebuild the query information
            dhl.DataEngine.RebuildReport(Report.Report);
            Report.ReportUpdated();
        }

        /// <summary>
        /// Create a grid file of the selected report and download it to the users current directory.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="json"></param>
        /// <returns>"true" as a string true</returns>
        protected override string SaveReport(Dictionary<string, string> query, string json)
        {
            var grid = GridEditor.CreatePublishedGridFile(GridEditor.Grid, "grid");
            // The grid is written straight into the current HTTP response as a UTF-8 attachment
            // with extension xl3grid; the returned "true" only says the write was attempted.
            Response.WriteAttachment(HttpContext.Current.Response, "application/octet-stream", "grid", "xl3grid", Encoding.UTF8.GetBytes(grid.Xml));
            return "true";
        }

        /// <summary>
        /// Load an uploaded grid file held in the session
        /// </summary>
        /// <param name="query"></param>
        /// <returns>Result of Grid Def Returned</returns>
        protected override string LoadReport(Dictionary<string, string> query)
        {
            var guid = query["guid"];
            // An empty or missing guid value skips loading and just returns the current grid
            // definition; a missing key still throws.
            if (!string.IsNullOrEmpty(guid))
            {
                TalmeVio.Web.Mvc.Model.CubeComments.Attachment file = (TalmeVio.Web.Mvc.Model.CubeComments.Attachment)WebContext.Session[guid];
                string name = file.Name;
                // Files not ending in xl3grid are ignored and stay in the session, while loaded
                // ones are removed afterwards, so each upload is read once.
                if (name.ToLower().EndsWith("xl3grid"))
                {
                    PublishedGrid grid = new PublishedGrid();
                    Model.Workbook wb = _ctrl.GetWorkbook(query);
                    // The culture scope and the workbook's custom XML reader both have to be open
                    // while ReadXml runs, so the nesting order matters only in that all of them
                    // enclose the read.
                    using (MemoryStream ms = new MemoryStream(file.Content))
                    using (SerialisationCulture.BeginSerialisation())
                        using (XmlReader xmlReader = XmlReader.Create(ms, SerialisableObject.GetDefaultReadSettings()))
                            using (var xmlDetachableScope = new TalmeVio.Xml.Serialization.UnknownElementReader(wb.ReadCustomXml))
                            {
                                // MoveToContent skips the XML declaration and whitespace so
                                // ReadXml starts on the root element.
                                xmlReader.MoveToContent();
                                grid.ReadXml(xmlReader);
                            }

                    LoadFromPublishedGrid(query, grid);
                    WebContext.Session.Remove(guid);
                }
            }

            return GetGridDef(query);
        }

        /// <summary>
        /// AddFavourite is the method called when the user clicks the Add to Favourites button
        /// </summary>
        /// <param name="query">Query contains path and name of grid to be added to favourites</param>
        /// <returns></returns>
        protected override string AddFavourite(Dictionary<string, string> query)
        {
            var path = query["path"];
            var name = query["name"];
            var grid = GridEditor.CreatePublishedGridFile(GridEditor.Grid, "grid");
            grid.PublicationInfo.Name = name;
            // DatePublished uses local server time, not UTC.
            grid.PublicationInfo.DatePublished = DateTime.Now;
            // With no user data the publisher is stored as an empty string instead of null.
            grid.PublicationInfo.PublishedBy = WebContext.UserData == null ? "" : WebContext.UserData.DisplayName;
            Web.Repository.Repository repo = new Web.Repository.Repository();
            byte[] gridData = Encoding.UTF8.GetBytes(grid.Xml);
            repo.AddGrid(path, name, gridData);

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Determines whether the axis can be edited as a static member set
        /// </summary>
        /// <param name="query">Query contains axis</param>
        /// <returns>Serialised AxisIsArray </returns>
        private string IsAxisTupleArray(Dictionary<string, string> query)
        {
            dynamic res = new { isArray = false };

            // The axis value is an integer index into the report axes; a non-numeric value throws
            // FormatException and the indexer decides what happens when it is out of range.
            int axisType = int.Parse(query["axis"]);
            Axis axis = Report.Report.Axes[axisType];

            if (axis != null)
            {
                // The axis is remembered as the one being edited only when it exists; otherwise
                // the response stays { isArray: false } with no isColumn field.
                EditingAxis = axis.ID;
                res = new
                {
                    isArray = TalmeVio.ViewModel.ReportDefinition.TupleArrayViewModel.CanEditAxisStaticSet(axis),
                    isColumn = axis.ID
                };
            }

            return JsonConvert.SerializeObject(res);
        }
    }
}
