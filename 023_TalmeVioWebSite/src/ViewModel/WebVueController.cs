/*
 * Serves the web client's JSON requests for the home page, user and web settings, bookmarks,
 * schedule subscriptions, cube comments, admin roles and permissions, undo/redo, scheduled report
 * downloads and token clearing, and owns the set of child controllers that handle grid, chart,
 * connection, repository and other editor requests. The constructor stores the shared
 * open-workbook dictionary and the request contexts first, then builds the child controllers that
 * need them, then maps request paths to handler methods. Grid and chart controllers are created
 * only later, when the client calls their setup routes. Each setup call rebuilds the active
 * controller list, and at most one of the grid and chart controllers stays in it. Most handlers
 * build a fresh repository object per call and return a JSON string; the download handlers write
 * the file straight to the HTTP response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model.CubeComments;
using System.Drawing;
using System.Text;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Mvc.Model.Settings;
using static TalmeVio.Web.Site.MvcShim.Controller.Dispatcher;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Web.Site.WebControls;
using System.Net.Mail;
using TalmeVio.Repository;
using TalmeVio.Web.Site.Scheduler;
using TalmeVio.Model.Scheduling;
using System.IO;
using System.IO.Compression;
using GemBox.Email;
using GemBox.Email.Imap;
using TalmeVio.Controller;
using TalmeVio.Identity;
using static TalmeVio.Controller.DocumentMerger;
using TalmeVio.Model.CubeComments;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Resources;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;
using ParameterCollection = TalmeVio.Model.ParameterCollection;
using MailAddress = System.Net.Mail.MailAddress;
using RepositoryUser = TalmeVio.Model.Scheduling.RepositoryUser;

namespace TalmeVio.Web.Site.ViewModel
{
    using Path = System.IO.Path;
    /// <summary>
    /// Wraps a plain VueController (passed to the base as the inner controller) and adds web-only
    /// handlers; route dispatch itself is done by the base class through Handlers, AsyncHandlers
    /// and Controllers.
    /// </summary>
    public class WebVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        /// <summary>
        /// Open workbooks shared across requests, looked up by the tab Guid sent from the client;
        /// the same instance is handed to the connection and grid controllers and to the scheduling
        /// renderer.
        /// </summary>
        readonly DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks;

        #region Controllers
        /// <summary>
        /// Child controllers; AddControllers copies every non-null one into the base Controllers
        /// list so their routes become reachable.
        /// </summary>
        ConnectionVueController _connCtrl;
        TalmeVio.ViewModel.VueControllers.GridEditorVueController _gridCtrl;
        RepositoryVueController _repoCtrl;
        CubeCommentsVueController _commentsCtrl;
        TalmeVio.ViewModel.VueControllers.BreakoutVueController _breakoutCtrl;
        DynamicChartVueController _chartCtrl;
        MultiPrintVueController _multiPrintCtrl;
        /// <summary>
        /// Left null when Dorrilia embedding is enabled, so schedule routes are then absent from
        /// Controllers.
        /// </summary>
        ScheduleVueController _scheduleCtrl = null;
        InsertFormulaController _formulaCtrl;
        TalmeVio.ViewModel.VueControllers.HierarchyPickerVueController _hierarchyPickerCtrl;
        WritebackVueController _writebackCtrl;
        CellHistoryVueController _cellHistoryCtrl;
        #endregion

        /// <summary>
        /// Backing field for Context; the setter pushes the value on to the inner controller and,
        /// once they exist, to the comments and cell-history controllers.
        /// </summary>
        IExtensionContext _context;
        public IExtensionContext Context
        {
            get { return _context; }
            set
            {
                _context = value;
                ((VueController)_ctrl).Context = value;
                // During construction Context is set before CreateControllers runs, so this guard
                // skips the child controllers then; both are created in CreateControllers, so
                // after construction the single check covers both.
                if (_commentsCtrl != null)
                {
                    _commentsCtrl.Context = value;
                    _cellHistoryCtrl.Context = value;
                }
            }
        }

        HttpContext _httpcontext;
        public HttpContext Httpcontext
        {
            get { return _httpcontext; }
            // Same pattern as Context: the connection controller is null while the constructor
            // assigns this, and receives later assignments.
            set
            {
                _httpcontext = value;
                if (_connCtrl != null)
                {
                    _connCtrl.Httpcontext = value;
                }
            }
        }

        /// <summary>
        /// Order matters: OpenWorkbooks, Context and Httpcontext must be set before
        /// CreateControllers, because the child controllers are built from those values.
        /// </summary>
        public WebVueController(ApplicationContext ctx, IExtensionContext context, HttpContext httpcontext, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, Dictionary<string, string> query) : base(ctx, new VueController(ctx, openWorkbooks))
        {
            OpenWorkbooks = openWorkbooks;
            Context = context;
            Httpcontext = httpcontext;
            CreateControllers(query);
            CreateHandlers();
        }

        /// <summary>
        /// Maps each client route to a synchronous handler that returns a JSON string; args.parms
        /// carries the query values and args.incomingJson the request body.
        /// </summary>
        void CreateHandlers()
        {
            Handlers.Add("/getuserinfo", (VueHandlerParameters args) => GetUserInfo());
            Handlers.Add("/gethomeinfo", (VueHandlerParameters args) => GetHomeInfo(args.parms));
            Handlers.Add("/getreportview", (VueHandlerParameters args) => GetReportView(args.parms));
            Handlers.Add("/setbookmark", (VueHandlerParameters args) => SetBookmark(args.parms));
            Handlers.Add("/getwebsettings", (VueHandlerParameters args) => GetWebSettings());
            Handlers.Add("/setwebsettings", (VueHandlerParameters args) => SetWebSettings(args.incomingJson));
            Handlers.Add("/managesubscription", (VueHandlerParameters args) => ManageSubscription(args.parms));
            Handlers.Add("/getavailablecanrunschedules", (VueHandlerParameters args) => GetAvailableCanRunSchedules());
            Handlers.Add("/getcubecomments", (VueHandlerParameters args) => GetCubeComments(args.parms));
            Handlers.Add("/addcubecomment", (VueHandlerParameters args) => AddCubeComment(args.parms, args.incomingJson));
            Handlers.Add("/deletecubecomment", (VueHandlerParameters args) => DeleteCubeComment(args.parms));
            Handlers.Add("/editcubecomment", (VueHandlerParameters args) => EditCubeComment(args.parms, args.incomingJson));
            Handlers.Add("/downloadcommentattachment", (VueHandlerParameters args) => DownloadCommentAttachment(args.parms));
            Handlers.Add("/cancelgridchanges", (VueHandlerParameters args) => CancelGridChanges(args.parms));
            Handlers.Add("/setupgridcontroller", (VueHandlerParameters args) => CheckGridControl(args.parms));
            Handlers.Add("/setupdynamicchartcontroller", (VueHandlerParameters args) => CheckChartControl(args.parms));
            Handlers.Add("/undoredo", (VueHandlerParameters args) => UndoRedo(args.parms));
            Handlers.Add("/getadminroles", (VueHandlerParameters args) => GetAdminRoles(args.parms));
            Handlers.Add("/getadmincommentlevels", (VueHandlerParameters args) => GetAdminCommentLevels(args.parms));
            Handlers.Add("/adminrolesave", (VueHandlerParameters args) => AdminRoleSave(args.parms));
            Handlers.Add("/adminroledelete", (VueHandlerParameters args) => AdminRoleDelete(args.parms));
            Handlers.Add("/adminrootfolders", (VueHandlerParameters args) => AdminRootFolders(args.parms));
            Handlers.Add("/adminrolepermissions", (VueHandlerParameters args) => AdminRolePermissions(args.parms));
            Handlers.Add("/adminrolepermissionssave", (VueHandlerParameters args) => AdminPermissionsSave(args.parms));
            Handlers.Add("/downloadscheduleattachments", (VueHandlerParameters args) => DownloadScheduleAttachments(args.parms));
            Handlers.Add("/cleartokens", (VueHandlerParameters args) => ClearTokens());

            // Routes whose handlers await other work go into a separate dictionary; this
            // assignment replaces whatever AsyncHandlers held before.
            AsyncHandlers = new Dictionary<string, Func<VueHandlerParameters, Task<string>>>()
            {
                { "/downloadmemberselections", (VueHandlerParameters args)=>DownloadMemberSelections(args.parms, args.incomingJson) },
                { "/getadminrolemembers", (VueHandlerParameters args) => GetAdminRoleMembers(args.parms) },
                { "/adminrolemembersearch", (VueHandlerParameters args) => SearchAdminRoleMembers(args.parms) },
            };
        }

        /// <summary>
        /// Builds every child controller except grid and chart, which depend on a specific grid or
        /// chart Guid and are created by CheckGridControl and CheckChartControl.
        /// </summary>
        void CreateControllers(Dictionary<string, string> query)
        {
            // The repository controller type follows the embedding setting: Dorrilia-backed when
            // enabled, SQL-backed otherwise.
            _repoCtrl = AppSettings.EnableDorriliaEmbedding ? (RepositoryVueController) new DorriliaRepositoryVueController(dhl) : new SqlRepositoryVueController(dhl);
            _connCtrl = new ConnectionVueController(dhl, _ctrl, Context, Httpcontext, OpenWorkbooks);
            _hierarchyPickerCtrl = new HierarchyPickerVueController(dhl, _ctrl);
            // One slicer controller is shared by the multi-print and insert-formula controllers;
            // it is not itself added to Controllers.
            SlicerHierarchyVueController slicers = new SlicerHierarchyVueController(dhl, _ctrl, null, _connCtrl, _hierarchyPickerCtrl);
            _commentsCtrl = new CubeCommentsVueController(dhl, (VueController)_ctrl, Context);
            _breakoutCtrl = new BreakoutVueController(dhl, _ctrl, _hierarchyPickerCtrl);
            _multiPrintCtrl = new MultiPrintVueController(dhl, _ctrl, slicers);
            _scheduleCtrl = AppSettings.EnableDorriliaEmbedding ? null : new ScheduleVueController(dhl, _ctrl);
            _formulaCtrl = new InsertFormulaController(dhl, _ctrl, _connCtrl, slicers);
            _writebackCtrl = new WritebackVueController(dhl, _ctrl);
            _cellHistoryCtrl = new CellHistoryVueController(dhl, new CellHistoryViewModel(dhl), _ctrl, Context);

            // At this point _gridCtrl and _chartCtrl are still null and are filtered out of the
            // list.
            AddControllers();
        }

        #region GridControl

        /// <summary>
        /// Clears and refills Controllers in a fixed order, dropping nulls, so it can be called
        /// again whenever a child controller is created or replaced.
        /// </summary>
        void AddControllers()
        {
            Controllers.Clear();
            Controllers.AddRange(new TalmeVio.ViewModel.VueControllers.VueController[] { _connCtrl, _gridCtrl, _repoCtrl, _commentsCtrl, _breakoutCtrl, _chartCtrl, _multiPrintCtrl, _scheduleCtrl, _formulaCtrl, _writebackCtrl, _cellHistoryCtrl }.Where(ctrl => ctrl != null));
        }

        /// <summary>
        /// Handles /setupgridcontroller: each call creates a new grid editor controller for the
        /// grid named by query "guid", then rebuilds Controllers. If no grid is found the view
        /// model passed in is null.
        /// </summary>
        public string CheckGridControl(Dictionary<string, string> query)
        {
            _gridCtrl = new GridEditorVueController(dhl, Context, CreateGridViewModel(query), _connCtrl, new HierarchyVueController(dhl, _ctrl, null, _connCtrl, _hierarchyPickerCtrl), _ctrl, false, OpenWorkbooks);

            AddControllers();

            // AddControllers re-adds any chart controller built earlier, so it is removed here to
            // leave only the grid controller active.
            Controllers.Remove(_chartCtrl);

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Needs a grid controller set up first, since the connection and report come from
        /// _gridCtrl. It rebuilds member selections for query "hierarchy" from the posted JSON and
        /// writes them as a UTF-8 XML attachment named "members". The empty return means the
        /// response body is the attachment itself.
        /// </summary>
        async Task<string> DownloadMemberSelections(Dictionary<string, string> query, string json)
        {
            Workbook book = _ctrl.GetWorkbook(query);
            TalmeVio.Data.Connection conn = _gridCtrl.GridEditor.Connection.Connection as TalmeVio.Data.Connection;

            // A connection of another type produces no attachment, and the handler still returns
            // an empty string.
            if (conn != null)
            {
                dynamic obj = JsonConvert.DeserializeObject(json);

                TalmeVio.Data.ReportDefinition.Dimension dim = dhl.DataEngine.InitDimension(conn, query["hierarchy"]);
                dim.MemberSelections.AddRange(_gridCtrl.GetMemberSelectionsFromJson(book, conn, _gridCtrl.GridEditor.Report.Report, obj, dim));
                Response.WriteAttachment(HttpContext.Current.Response, "application/octet-stream", "members", "xml", Encoding.UTF8.GetBytes(dim.MemberSelections.Xml));
            }

            return "";
        }

        /// <summary>
        /// Returns null when the query has no "guid", the workbook is not found, or the workbook
        /// has no grid with that Guid; a malformed guid makes Guid.Parse throw.
        /// </summary>
        GridEditorViewModel CreateGridViewModel(Dictionary<string, string> query)
        {
            Grid grid = null;
            string o;
            if (query.TryGetValue("guid", out o))
            {
                Workbook book = _ctrl.GetWorkbook(query);

                if (book != null)
                    grid = book.FindGrid(Guid.Parse(o));

                if (grid != null)
                    return new GridEditorViewModel(dhl, grid);
            }

            return null;
        }
        #endregion

        #region ChartControl

        /// <summary>
        /// Handles /setupdynamicchartcontroller: a chart controller is created only when the
        /// workbook contains the small-multiple chart with query "guid"; otherwise _chartCtrl keeps
        /// its previous value.
        /// </summary>
        public string CheckChartControl(Dictionary<string, string> query)
        {
            var slicers = new HierarchyVueController(dhl, _ctrl, null, _connCtrl, _hierarchyPickerCtrl);
            SmallMultipleChart chart = null;
            Guid guid = new Guid(query["guid"]);
            Workbook book = _ctrl.GetWorkbook(query);
            if (book != null)
            {
                chart = book.FindSmallMultipleChart(guid);
            }

            if (chart != null)
            {
                // The workbook is cast both to the model Workbook for the chart logic and to
                // WebBook for the Vue controller, so it must be both types.
                TalmeVio.Controller.SmallMultipleChartController ctrl = new TalmeVio.Controller.SmallMultipleChartController(dhl.DataEngine, ((TalmeVio.Model.Workbook)book), chart);
                _chartCtrl = new DynamicChartVueController(dhl, (VueController)_ctrl, _connCtrl, slicers, ctrl, (WebBook)book);
            }

            AddControllers();

            // Mirror of CheckGridControl: drops the grid controller so chart routes are served
            // alone.
            Controllers.Remove(_gridCtrl);

            return JsonConvert.SerializeObject("ok");
        }
        #endregion

        /// <summary>
        /// Delegates to the connection controller and exposes only the data connection; the result
        /// is null when the returned connection is not a TalmeVio.Data.Connection.
        /// </summary>
        public async Task<TalmeVio.Data.Connection> GetConnection(Dictionary<string, string> query, string json)
        {
            return (await _connCtrl.GetConnection(query, json, true)).Connection as TalmeVio.Data.Connection;
        }

        /// <summary>
        /// Any failure while loading the user image is swallowed, and the client then receives an
        /// empty string for pfimage instead of base64 data.
        /// </summary>
        string GetUserInfo()
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();
            RepositoryUserSettings settings = rh.GetUserSettings();
            byte[] image;
            try
            {
                image = rh.GetUserImage(settings.UserID);
            }
            catch { image = null; }

            return JsonConvert.SerializeObject(new
            {
                pfname = settings.DisplayName,
                pfimage = image != null ? Convert.ToBase64String(image) : "",
                canuseSendTo = RepositoryVueController.GetCanUseSendTo(),
                canWebAdmin = rh.CanWebAdmin(),
                canSchedule = rh.CanScheduleFromExcel()
            });
        }

        /// <summary>
        /// Gathers the start-up report, repository type, permission flags and site settings the
        /// client needs to draw the home page.
        /// </summary>
        string GetHomeInfo(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();
            RepositoryUserSettings settings = rh.GetUserSettings();

            bool hideRepToolbar = false;
            // Example: with HideRepBarOnLoad "IfStartUpReport", a user whose settings name a
            // start-up report gets hideRepToolbar true, and a user without one gets false;
            // "Always" hides it for everyone.
            if (AppSettings.HideRepBarOnLoad == "Always" || (AppSettings.HideRepBarOnLoad == "IfStartUpReport" && !string.IsNullOrEmpty(settings.StartupReport)))
                hideRepToolbar = true;

            object reportFile = null;
            // The user's own start-up report takes precedence over the site-wide one; when both
            // are empty, file stays null.
            string startup = !string.IsNullOrEmpty(settings.StartupReport) ? settings.StartupReport : AppSettings.StartupReport;

            if (!string.IsNullOrEmpty(startup))
            {
                Web.Repository.File repFile = rh.LoadReport(startup);
                reportFile = GetFileJson(rh, repFile);
            }

            var result = new
            {
                report = new { file = reportFile, setPath = settings.DefaultView },
                xlrepotype = GetRepoControllerType(),
                canRescue = Web.Security.Permissions.IsAllowed("rescue"),
                hideRepToolbar,
                version = AppSettings.Version.ToString(),
                customhelpurl = AppSettings.CustomHelpUrl,
                customerlogo = AppSettings.CustomerLogo,
                disableAdHoc = !Web.Security.Permissions.IsAllowed("adhoc") || AppSettings.DisableAdhocGrids,
                disableHelpButton = AppSettings.DisableHelpButton,
                disableSettingsButton = AppSettings.DisableSettingsButton,
                primaryColor = AppSettings.PrimaryColor,
                authenticationType = AppSettings.AuthenticationType,
                idleTimeout = AppSettings.IdleTimeout,
                keepAlive = AppSettings.KeepAlive,
                culturename = Page.GetCurrentCultureName(Httpcontext),
                alwaysHideButtons = AppSettings.AlwaysHideButtons,
                hideTopBar = AppSettings.HideTopBar
            };

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Flattens a repository file into the JSON shape the client lists, with only the parameter
        /// names taken from the file's parameter collection.
        /// </summary>
        private object GetFileJson(Web.Repository.Repository rh, Web.Repository.File repFile)
        {
            ParameterCollection parameters = rh.GetParameters(repFile.Path);

            return new
            {
                datePublished = repFile.DatePublished,
                description = repFile.Description,
                filename = repFile.FileName,
                lastAccessed = repFile.LastAccessed,
                name = repFile.Name,
                path = repFile.Path,
                publishedBy = repFile.PublishedBy,
                rights = repFile.AccessRights,
                preview = repFile.Preview,
                parameters = parameters.Select(parm => new { name = parm.Name })
            };
        }

        /// <summary>
        /// Checked in order: a SQL repository connection string wins (hybrid when mixed-mode SQL is
        /// on), then SharePoint only when both a URL and the repository flag are set, else the file
        /// repository.
        /// </summary>
        string GetRepoControllerType()
        {
            if (!string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
            {
                if (AppSettings.UseMixedModeSql)
                {
                    return "hybrid";
                }
                return "sql";
            }

            if (!string.IsNullOrEmpty(AppSettings.SharePointServerUrl) && AppSettings.SharePointUseRepository)
            {
                return "sharepoint";
            }

            return "file";
        }

        /// <summary>
        /// Query "view" must be present; an empty value falls back to the user's default view, and
        /// every report found there is shaped by GetFileJson.
        /// </summary>
        string GetReportView(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();
            RepositoryUserSettings settings = rh.GetUserSettings();

            string path = string.IsNullOrEmpty(query["view"]) ? settings.DefaultView : query["view"];

            string msg;
            List<Web.Repository.File> reports = rh.GetHomeReports(path, out msg);

            List<object> files = new List<object>();
            files.AddRange(reports.Select(report => GetFileJson(rh, report)));

            return JsonConvert.SerializeObject(files);
        }

        /// <summary>
        /// Query "add" goes through bool.Parse, so only "true" or "false" (any case) are accepted
        /// and anything else throws before the repository is touched.
        /// </summary>
        string SetBookmark(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            string path = query["path"];
            bool add = bool.Parse(query["add"]);

            if (add)
            {
                rh.AddBookmark(path);
            }
            else
            {
                rh.DeleteBookmark(path);
            }

            return JsonConvert.SerializeObject(new { Result = "ok" });
        }

        /// <summary>
        /// Returns culture choices, UI languages, tagging setting, the subscription folder tree
        /// with the user's subscribed schedule Guids, runnable schedules and cached authentication
        /// entries.
        /// </summary>
        string GetWebSettings()
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            string coo = Web.Site.WebControls.Page.GetCookie("UICULTURE", Context.Request);

            Web.Repository.Folder schsub = rh.GetAvailableScheduleSubscriptions();
            Web.Repository.Folder crsch = rh.GetAvailableCanRunSchedules();
            ScheduleCollection subs = rh.GetScheduleSubscriptions();

            var wac = ServiceProvider.Current.GetInstance<WebAuthenticationCache>();
            List<string> preti = new List<string>();
            // Each cached authentication key becomes one readable label through GetDescription.
            foreach (var key in wac.Keys)
            {
                preti.Add(GetDescription(key));
            }

            var result = new
            {
                settings = new
                {
                    culture = from culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures).GroupBy(grp => grp.TwoLetterISOLanguageName).Select(grp => grp.First())
                              select new
                              {
                                  name = culture.DisplayName,
                                  value = culture.TwoLetterISOLanguageName
                              },
                    defaultculture = Page.GetCookie("CULTURE", Context.Request),
                    ui = TextResources.GetLanguages().Select((l, i) => new { name = l, value = i + 1 }),
                    defaultui = string.IsNullOrEmpty(coo) ? -1 : int.Parse(coo),
                    allowtagging = rh.GetTaggingSetting()
                },
                subscriptions = new
                {
                    folder = GetSubscriptions(rh, schsub),
                    subscribed = subs.Select(sub => sub.Guid.ToString())
                },
                runnableschedulefolder = GetSubscriptions(rh, crsch),
                authenticationtype = preti
            };
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Only settings.allowtagging is read from the posted JSON; a missing or non-boolean value
        /// makes the dynamic cast throw.
        /// </summary>
        string SetWebSettings(string json)
        {
            dynamic incomingObj = JsonConvert.DeserializeObject(json);
            Web.Repository.Repository rh = new Web.Repository.Repository();

            rh.UpdateAllowTagging((bool)incomingObj.settings.allowtagging);

            return JsonConvert.SerializeObject(new { Result = "ok" });
        }

        /// <summary>
        /// Recurses depth first: subfolders are listed before the folder's own reports, and every
        /// report uses the folder's first access right, so AccessRights must have at least one
        /// entry when reports exist.
        /// </summary>
        private object GetSubscriptions(Web.Repository.Repository repo, Web.Repository.Folder folder)
        {
            var subscribefolders = new List<object>();
            foreach (var subfolder in folder.SubFolders)
            {
                subscribefolders.Add(GetSubscriptions(repo, subfolder));
            }
            foreach (var f in folder.Reports)
            {
                subscribefolders.Add(RepositoryVueController.GetFileJson(repo, f, folder.AccessRights[0]));
            }

            return new
            {
                name = string.IsNullOrEmpty(folder.Name) ? "/" : folder.Name,
                path = folder.Path,
                type = "folder",
                files = subscribefolders
            };
        }

        /// <summary>
        /// Query "guid" must be a valid Guid and "subscribe" a boolean string; true adds the
        /// schedule subscription and false removes it.
        /// </summary>
        string ManageSubscription(Dictionary<string, string> query)
        {
            Guid guid = new Guid(query["guid"]);
            bool subscribe = bool.Parse(query["subscribe"]);

            Web.Repository.Repository rh = new Web.Repository.Repository();
            if (subscribe)
                rh.AddScheduleSubscription(guid);
            else
                rh.DeleteScheduleSubscription(guid);

            return JsonConvert.SerializeObject("ok");
        }

        string GetAvailableCanRunSchedules()
        {
            var rh = new Web.Repository.Repository();
            return JsonConvert.SerializeObject(rh.GetAvailableCanRunSchedules());
        }

        /// <summary>
        /// Builds a label from the type name plus any non-null extra parts in brackets: type T with
        /// parts "a" and "b" gives "T (a, b)", with only the third part "b" gives "T (b)", and with
        /// both null gives "T".
        /// </summary>
        string GetDescription(Tuple<WebAuthenticationTypes, string, string> key)
        {
            string value = key.Item1.ToString();

            string extra = "";
            string comma = "";
            if (key.Item2 != null)
            {
                extra = extra + comma + key.Item2;
                comma = ", ";
            }
            if (key.Item3 != null)
            {
                extra = extra + comma + key.Item3;
                comma = ", ";
            }
            if (extra.Length > 0)
            {
                value = value + " (" + extra + ")";
            }
            return value;
        }

        #region Comments
        /// <summary>
        /// Resolves the member tuple behind the clicked cell, works out whether the user may write,
        /// then loads and orders the comments stored under that tuple's key. Requires tabId,
        /// commenttype, x, y and guid in the query, and the tab must be in OpenWorkbooks.
        /// </summary>
        string GetCubeComments(Dictionary<string, string> query)
        {
            string tabId = query["tabId"];
            string type = query["commenttype"];
            string x = query["x"];
            string y = query["y"];
            string guid = query["guid"];

            var team = OpenWorkbooks[new Guid(tabId)];
            var book = team.Book;

            CubeCommentMemberCollection tuple;
            char result;
            Web.Repository.Repository rh = new Web.Repository.Repository();
            // The renderer helper stays attached only while the workbook controller is used, and
            // is detached at the end of the using block.
            using (RendererEventHelper.AttachRendererEventHelper(team, null, Context))
            {
                var gguid = new Guid(guid);
                tuple = team.Controller.GetCommentTuple(type, new System.Drawing.Point(int.Parse(x), int.Parse(y)), gguid);
                TalmeVio.Data.Connection conn = ((TalmeVio.Model.Workbook)book).FindGrid(gguid).Report.Connection as TalmeVio.Data.Connection;
                // When the database can resolve captions from public dimension members, the
                // permission is fixed at 'Z'; otherwise it is the first character of the stored
                // permission string, or '\0' when that string is empty.
                if (DatabaseCapabilities.Enabled(dhl.DataEngine, conn, TalmeVio.Model.DatabaseCapabilities.Capabilities.ResolveCaptionsFromPublicDimensionMember))
                {
                    result = 'Z';
                }
                else
                {
                    result = rh.GetCubeCommentPermission().FirstOrDefault();
                }

                // Captions are looked up one member at a time; the first failure stops the loop,
                // leaving that member and the rest without a looked-up caption.
                foreach (var member in tuple)
                {

                    try
                    {
                        ((TalmeVio.Model.CubeComments.CubeCommentMember)(member)).Caption = team.Controller.DataEngine.GetMemberProp(conn, member.Member, "MEMBER_CAPTION");
                    }
#pragma warning disable CA1031
                    catch { break; }
#pragma warning restore CA1031

                }
            }

            // Example: key "K" with members m2 (hierarchy H2), m1 (hierarchy H1) and a default
            // member gives "K^m1^m2"; default members are dropped and the rest sorted by
            // hierarchy, and a tuple of only default members gives "K^".
            var comm = ((TalmeVio.Model.Workbook)book).CommentsKeyToUse + "^" + string.Join("^", tuple.Where(m => !m.IsDefaultMember).OrderBy(a => a.Hierarchy).Select(a => a.Member));
            IEnumerable<TalmeVio.Model.CubeComments.CubeComment> comments = rh.GetCubeComments(new List<string> { comm }, false, true);

            // The site setting decides whether the newest or the oldest comment comes first.
            comments = TalmeVio.Web.Core.AppSettings.CommentReverseChronology ? comments.OrderByDescending(c => c.Created) : comments.OrderBy(c => c.Created);

            List<object> allcomments = new List<object>();
            foreach (var comment in comments)
            {
                // One image lookup per comment; images are sent as PNG data URIs, or null when the
                // user has none.
                var image = rh.GetUserImage(comment.CreatedByID);

                allcomments.Add(
                    new
                    {
                        id = comment.CommentID,
                        parentCommentId = comment.ParentCommentID,
                        createdBy = comment.CreatedBy,
                        createdOn = comment.Created,
                        text = comment.Html,
                        image = image != null ? "data:image/png;base64," + Convert.ToBase64String(image) : null,
                        canEdit = comment.CanEdit,
                        attachments = comment.Attachments
                    });
            }

            var obj = new
            {
                comments = allcomments,
                cellprops = tuple.ToString(),
                canWriteComments = result > 'B'
            };

            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Saves a new comment or, when parentCommentId is present and non-empty, a reply to that
        /// comment at the cell given by x, y and the grid guid.
        /// </summary>
        string AddCubeComment(Dictionary<string, string> query, string json)
        {
            string tabId = query["tabId"];
            string type = query["commenttype"];
            int x = int.Parse(query["x"]);
            int y = int.Parse(query["y"]);
            string guid = query["guid"];

            dynamic attachmentsInfo = JsonConvert.DeserializeObject(json);

            string postHtml = attachmentsInfo.commenthtml;

            //Need to collect attachment objects that are stored in Session
            dynamic attachmentGuids = attachmentsInfo.attachmentguids;
            List<TalmeVio.Web.Mvc.Model.CubeComments.Attachment> attachments = new List<TalmeVio.Web.Mvc.Model.CubeComments.Attachment>();
            foreach (string attachmentGuid in attachmentGuids)
            {
                attachments.Add((TalmeVio.Web.Mvc.Model.CubeComments.Attachment)this.Context.Session[attachmentGuid]);
            }

            var team = OpenWorkbooks[new Guid(tabId)];
            using (RendererEventHelper.AttachRendererEventHelper(team, null, Context))
            {
                if (query.ContainsKey("parentCommentId") && !string.IsNullOrEmpty(query["parentCommentId"]))
                {
                    int parentCommentId = int.Parse(query["parentCommentId"]);
                    team.Controller.CubeCommentReply(type, parentCommentId, new Point(x, y), new Guid(guid), postHtml, attachments.ToArray());
                }
                else
                {
                    team.Controller.CubeCommentAdd(type, new Point(x, y), new Guid(guid), postHtml, attachments.ToArray());
                }
            }

            return JsonConvert.SerializeObject(new { Result = "ok" });
        }

        /// <summary>
        /// Like AddCubeComment, but also takes the ids of attachments to remove; new attachments
        /// again come from Session by Guid.
        /// </summary>
        string EditCubeComment(Dictionary<string, string> query, string json)
        {
            string tabId = query["tabId"];
            string type = query["commenttype"];
            string commentId = query["commentId"];
            int x = int.Parse(query["x"]);
            int y = int.Parse(query["y"]);
            string guid = query["guid"];

            dynamic attachmentsInfo = JsonConvert.DeserializeObject(json);
            string postHtml = attachmentsInfo.commenthtml;

            dynamic attachmentsGuids = attachmentsInfo.attachmentguids;
            List<TalmeVio.Web.Mvc.Model.CubeComments.Attachment> newAttachments = new List<TalmeVio.Web.Mvc.Model.CubeComments.Attachment>();

            foreach (string attachGuid in attachmentsGuids)
            {
                newAttachments.Add((TalmeVio.Web.Mvc.Model.CubeComments.Attachment)this.Context.Session[attachGuid]);
            }

            // Each deleted id in the JSON array is converted to int as it is enumerated.
            dynamic deletedAttachmentsIds = attachmentsInfo.deletedattachmentids;
            List<int> deletedIds = new List<int>();
            foreach (int attachmentId in deletedAttachmentsIds)
            {
                deletedIds.Add(attachmentId);
            }

            var team = OpenWorkbooks[new Guid(tabId)];
            using (RendererEventHelper.AttachRendererEventHelper(team, null, Context))
            {
                team.Controller.CubeCommentEdit(type, int.Parse(commentId), new System.Drawing.Point(x, y), new Guid(guid), postHtml, deletedIds.ToArray(), newAttachments.ToArray());
            }
                                
            return JsonConvert.SerializeObject(new { Result = "ok" });
        }

        /// <summary>
        /// Deletes by id alone; the repository is built around the workbook named in the query.
        /// </summary>
        string DeleteCubeComment(Dictionary<string, string> query)
        {
            int commentId = int.Parse(query["id"]);

            Web.Repository.Repository rh = new Web.Repository.Repository(_ctrl.GetWorkbook(query));
            rh.DeleteCubeComment(commentId);

            return JsonConvert.SerializeObject(new { Result = "ok" });
        }

        /// <summary>
        /// The attachment's name supplies both the download file name and, through its extension,
        /// the MIME type. An attachment id not on the comment makes First throw.
        /// </summary>
        string DownloadCommentAttachment(Dictionary<string, string> query)
        {
            int commentId = int.Parse(query["commentId"]);
            int attachmentId = int.Parse(query["attachmentId"]);

            Web.Repository.Repository rh = new Web.Repository.Repository(_ctrl.GetWorkbook(query));
            var cubecomment = rh.GetCubeComment(commentId);
            var attachmentObj = cubecomment.Attachments.Where(a => a.AttachmentID == attachmentId).First();

            byte[] file = rh.GetCubeCommentAttachment(commentId, attachmentId);
            string fileExtension = Path.GetExtension(attachmentObj.Name);
            string contentType = TalmeVio.MimeTypes.GetMimeType(fileExtension);

            Response.WriteAttachment(Context.Response, contentType, attachmentObj.Name, file);
            return "";
        }
        #endregion

        #region Grids

        /// <summary>
        /// Cancels any pending grid edit, applies the grid state from the query, then clears
        /// _gridCtrl; Controllers still holds that controller until AddControllers next runs.
        /// </summary>
        public string CancelGridChanges(Dictionary<string, string> query)
        {
            _gridCtrl.GridEditor.CancelEdit();
            _gridCtrl.ApplyGridChanges(query);

            _gridCtrl = null;

            return JsonConvert.SerializeObject("ok");
        }

        #endregion


        /// <summary>
        /// Every admin handler below first checks CanWebAdmin and throws "No Access" when it is
        /// false, before any repository change.
        /// </summary>
        public string AdminRoleDelete(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            rh.AdminDeleteRole(int.Parse(query["id"]));

            return JsonConvert.SerializeObject("ok");
        }

        public string AdminRolePermissions(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            var dic = rh.GetAdminFolderPermissions(int.Parse(query["folder"]));

            List<object> l = new List<object>();
            // Permission types are listed from the highest key to the lowest.
            foreach (KeyValuePair<int, string> kv in dic.OrderByDescending(kv => kv.Key))
            {
                l.Add(new { type = kv.Key, permission = kv.Value });
            }

            return JsonConvert.SerializeObject(l);
        }

        public string AdminRootFolders(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            var dic = rh.GetAdminRootFolders();

            List<object> l = new List<object>();
            foreach (KeyValuePair<int, string> kv in dic.OrderByDescending(kv => kv.Key))
            {
                l.Add(new { id = kv.Key, path = kv.Value });
            }

            return JsonConvert.SerializeObject(l);
        }

        /// <summary>
        /// Query "permissions" is a JSON array passed to the repository as a list of dynamic
        /// objects.
        /// </summary>
        public string AdminPermissionsSave(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            rh.AdminSetRootFolderPermissions(int.Parse(query["folder"]), JsonConvert.DeserializeObject<List<dynamic>>(query["permissions"]));

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Query "item" holds the role as JSON and "members" its member list as a JSON array.
        /// </summary>
        public string AdminRoleSave(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            rh.AdminAddOrUpdateRole(JsonConvert.DeserializeObject<dynamic>(query["item"]), JsonConvert.DeserializeObject<List<dynamic>>(query["members"]));

            return JsonConvert.SerializeObject("ok");
        }

        public string GetAdminRoles(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            return JsonConvert.SerializeObject((List<object>)rh.GetAdminRoles());
        }

        /// <summary>
        /// Async because the group search is awaited; the search text comes from query
        /// "searchtext".
        /// </summary>
        public async Task<string> SearchAdminRoleMembers(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            TalmeVio.Controller.RoleMemberController controller = new TalmeVio.Controller.RoleMemberController();
            return JsonConvert.SerializeObject(await controller.GroupSearch(query["searchtext"]));
        }

        /// <summary>
        /// Members come back as (id, sid, name) tuples; each caption is awaited in turn, so members
        /// are handled one after another.
        /// </summary>
        public async Task<string> GetAdminRoleMembers(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            var members = rh.GetAdminRoleMembers(int.Parse(query["id"]));
            List<object> result = new List<object>();
            foreach (var m in members)
            {
                result.Add(
                new
                {
                    id = m.Item1,
                    sid = m.Item2,
                    name = m.Item3,
                    caption = await GetCaption(m.Item2, m.Item3)
                });
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// LDAP or global catalog paths give a fixed caption, the well-known SID S-1-5-11 is shown
        /// as "Authenticated Users", otherwise the path is used, or the SID when the path is empty.
        /// A null path makes StartsWith throw, and the catch returns the exception message as the
        /// caption.
        /// </summary>
        async Task<string> GetCaption(string sid, string path)
        {
            try
            {
                if (path.StartsWith("gc:", StringComparison.InvariantCultureIgnoreCase) || path.StartsWith("ldap:", StringComparison.InvariantCultureIgnoreCase))
                    return "ldap lookup";
                else if (sid == "S-1-5-11")
                    return "Authenticated Users";
                else
                    return string.IsNullOrEmpty(path) ? sid : path;
            }
#pragma warning disable CA1031
            catch (Exception e)
            {
                return e.Message;
            }
#pragma warning restore CA1031

        }

        /// <summary>
        /// Comment levels are listed in ascending key order, as id/path pairs.
        /// </summary>
        public string GetAdminCommentLevels(Dictionary<string, string> query)
        {
            Web.Repository.Repository rh = new Web.Repository.Repository();

            if (!rh.CanWebAdmin())
                throw new Exception("No Access");

            var levels = rh.GetAdminCommentLevels();

            List<object> l = new List<object>();
            foreach (KeyValuePair<string, string> kv in levels.OrderBy(kv => kv.Key))
            {
                l.Add(new { id = kv.Key, path = kv.Value });
            }

            return JsonConvert.SerializeObject(l);
        }

        /// <summary>
        /// Query "undo" chooses Undo when it parses as true and Redo when false, with renderer
        /// events attached for the workbook from the query.
        /// </summary>
        public string UndoRedo(Dictionary<string, string> query)
        {
            var team = ((VueController)_ctrl).GetMvcbook(query);
            using (RendererEventHelper.AttachRendererEventHelper(team, null, Context))
            {
                if (bool.Parse(query["undo"]))
                    team.Controller.Undo();
                else
                    team.Controller.Redo();

            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Holds one rendered schedule report for DocumentMerger. Merging can replace its bytes
        /// through UpdateFileData, and Clone builds a new instance around the same byte array.
        /// </summary>
        class AttachmentData : IMergeable
        {
            public AttachmentData(byte[] reportBytes, string reportName, string reportExtension, string mergeKey)
            {
                FileBytes = reportBytes;
                ReportName = reportName;
                FileExtension = reportExtension;
                MergeKey = mergeKey;
            }

            public byte[] FileBytes { get; private set; }
            public string ReportName { get; }
            /// <summary>
            /// The name is the report name joined directly to the extension, with nothing added
            /// between.
            /// </summary>
            public string FileName { get { return ReportName + FileExtension; } }
            public string FileExtension { get; }
            public string MergeKey { get; }

            public string GetContentType()
            {
                return TalmeVio.MimeTypes.GetMimeType(FileExtension, true);
            }

            void IMergeable.UpdateFileData(byte[] newBytes)
            {
                FileBytes = newBytes;
            }

            IMergeable IMergeable.Clone()
            {
                return new AttachmentData(FileBytes, ReportName, FileExtension, MergeKey);
            }
        }

        /// <summary>
        /// Renders each attachable report of the schedule for the current user, merges them when
        /// the schedule asks, and writes one file or a zip to the response.
        /// </summary>
        private string DownloadScheduleAttachments(Dictionary<string, string> query)
        {
            Guid guid = Guid.Parse(query["guid"]);
            string filename = null;

            Web.Repository.Repository rh = new Web.Repository.Repository();

            ReportSchedule schedule = rh.GetSchedule(guid) as ReportSchedule;
            // An unknown Guid, or a schedule that is not a ReportSchedule, returns "ok" with
            // nothing written.
            if (schedule == null) return JsonConvert.SerializeObject("ok");

            // One run time is taken for the whole download, so every report's parameters are
            // resolved against the same moment.
            DateTime runTime = DateTime.Now;

            List<AttachmentData> fileList = new List<AttachmentData>();

            MailAddress toAddress = null;
            Dictionary<string, string> otherFields = null;
            // For a SQL repository login the user's e-mail address and extra fields feed parameter
            // resolution; otherwise both stay null.
            if (Context.Session["SQLIdentity"] != null)
            {
                TalmeVio.Repository.RepositoryIdentity identity = Context.Session["SQLIdentity"] as TalmeVio.Repository.RepositoryIdentity;
                RepositoryUser user = rh.GetScheduleUserDetails(identity.UserID);
                toAddress = new MailAddress(user.EmailAddress);
                otherFields = user.OtherFields;
            }

            string parameters = null, paramnames = null;
            string[] paramvalues = null, paramtypes = null;

            using (var parameterResolver = new ScheduleParameterResolver())
            using (var reportRenderer = new SchedulingRenderer(Context, CultureInfo.CurrentCulture, OpenWorkbooks))
            {
                // Only reports marked to be e-mailed as attachments or saved to file are rendered.
                foreach (ReportDetails reportDetails in schedule.Reports.Where(r => r.EmailAttachment || r.SaveReportToFile))
                {
                    parameterResolver.ResolveParameterValues(schedule.Reports, reportDetails, runTime, toAddress, string.Empty, reportDetails.RoleNames, CultureInfo.CurrentCulture, otherFields, out parameters, out paramnames, out paramvalues, out paramtypes);

                    RenderParameters renderParameters = new RenderParameters(reportDetails.Path, CultureInfo.CurrentCulture.Name, reportDetails.RoleNames.ToArray(), paramvalues, paramtypes, parameters, paramnames);
                    AreaParameters areaParameters = new AreaParameters((int)reportDetails.RenderAreaType, reportDetails.RenderAreaDetail);

                    SchedulingRenderer.RenderResult renderResult = null;

                    // Render types other than Excel, PowerPoint and PDF leave renderResult null,
                    // and the report is skipped.
                    switch (reportDetails.RenderType)
                    {
                        case ReportRenderType.Excel:
                            renderResult = reportRenderer.RenderReportAsStaticExcelForScheduler(renderParameters, areaParameters, reportDetails.ConvertFormulasToValues);
                            break;
                        case ReportRenderType.PowerPoint:
                            renderResult = reportRenderer.RenderReportAsPowerPoint(renderParameters, areaParameters, null);
                            break;
                        case ReportRenderType.Pdf:
                            renderResult = reportRenderer.RenderReportAsPdfForScheduler(renderParameters, areaParameters, null);
                            break;
                    }

                    if (renderResult != null && renderResult.File != null)
                    {
                        // Example: attachment true, hyperlink false, save-path flag false, save
                        // path "p", extension ".pdf", save-to-file true gives
                        // "True:False:False:p:.pdf:True".
                        string mergeKey = reportDetails.EmailAttachment.ToString() + ":" + reportDetails.EmailHyperlink.ToString() + ":" + reportDetails.EmailSaveReportToFilePath.ToString() + ":" + reportDetails.SaveReportToFilePath + ":"+ renderResult.ReportExtension + ":"+ reportDetails.SaveReportToFile.ToString();
                        fileList.Add(new AttachmentData(renderResult.File, renderResult.ReportName, renderResult.ReportExtension, mergeKey));
                    }
                }

                // DocumentMerger works on fileList in place, so its count after this call decides
                // the output below.
                if (schedule.MergeFiles)
                {
                    DocumentMerger.MergeDocuments(fileList);
                }
            }

            byte[] file;
            // No files gives "ok" with no download; one file is sent under its own name; two or
            // more are zipped into Attachments.zip.
            switch (fileList.Count)
            {
                case 0:
                    filename = null;
                    return JsonConvert.SerializeObject("ok");
                case 1:
                    fileList.First().GetContentType();
                    filename = fileList.First().FileName;
                    file = fileList.First().FileBytes;
                    break;
                default:
                    filename = "Attachments.zip";
                    using (var attachmentsStream = new MemoryStream())
                    {
                        // The archive leaves the memory stream open and must be disposed before
                        // ToArray, so the zip's closing directory is in the bytes read.
                        using (var attachmentArchive = new ZipArchive(attachmentsStream, ZipArchiveMode.Create, true))
                        {
                            List<string> archiveFiles = new List<string>();
                            foreach (var attachment in fileList)
                            {
                                string ext = System.IO.Path.GetExtension(attachment.FileName);
                                // Picks a base name for which no earlier entry with the same
                                // extension exists, so reports with equal names still get separate
                                // entries.
                                string attachname = TalmeVio.StringExtensions.GetNextUniqueOrdinal(System.IO.Path.GetFileNameWithoutExtension(attachment.FileName), null, s => !archiveFiles.Contains(s + ext));

                                var entry = attachmentArchive.CreateEntry(attachname + ext);

                                using (var memStream = new MemoryStream(attachment.FileBytes))
                                using (var entryStream = entry.Open())
                                {
                                    memStream.CopyTo(entryStream);
                                }
                                archiveFiles.Add(attachname + ext);
                            }
                        }

                        file = attachmentsStream.ToArray();
                    }
                    break;
            }

            // The download writer takes the name and extension separately.
            string fileName = Path.GetFileNameWithoutExtension(filename);
            string extension = Path.GetExtension(filename);

            WriteVueDownloadResponse(Context.Response, fileName, extension, file);

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Empties the web authentication cache, clears Active Directory tokens and sets the user
        /// settings to force a new authentication prompt.
        /// </summary>
        private string ClearTokens()
        {
            var wac = ServiceProvider.Current.GetInstance<WebAuthenticationCache>();
            var adc = ServiceProvider.Current.GetInstance<TalmeVio.Identity.ActiveDirectoryAuthentication>();
            var usi = (UserSettings)ServiceProvider.Current.GetInstance<TalmeVio.Model.IUserSettings>();
            wac.Clear();
            adc.ClearTokens();
            usi.ForceAuthenticationPrompt = true;

            return JsonConvert.SerializeObject("ok");
        }
    }
}
