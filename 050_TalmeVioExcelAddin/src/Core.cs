/*
 * Builds the add-in's central object: the constructor takes the Excel application, workbook set
 * and menus, and stores itself as the shared instance. It registers services, types and lambdas
 * with ServiceProvider so other layers can resolve them, and subscribes Core's handlers to static
 * events on controllers, views and serialisers. Along the way it applies license-based branding,
 * reads the screen DPI, copies a sample cube into app data, and sets proxy, timeout and directory
 * settings. It ends by showing a license warning when needed. A small handler records that a task
 * pane was clicked.
 */
using Google.Apis.Http;
using TalmeVio.Controller;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;
using TalmeVio.Excel.Addin.Properties;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using static TalmeVio.Excel.UserInterface.Wpf.Forms.QueryCanceller;
using TalmeVio.Model.Settings;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.View;
using TalmeVio.Features;
using TalmeVio.SpreadsheetFunctions.Queries;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GemBox.Document;
using GemBox.Presentation;
using GemBox.Spreadsheet;
using ExcelDna.Integration;
using System.Windows.Controls;
using TalmeVio.Excel.UserInterface.Controls.Webservices;
using System.Windows.Forms;
using System.Xml;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Client;
using TalmeVio.Data.Client.ConnectionResolvers;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.UserInterface.Controls.Repository;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Vue;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.View.Charting;
using TalmeVio.View.DataView;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.View.Tabular;
using TalmeVio.WebServiceClient;
using TalmeVio.ViewModel.Utility;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Xml.Serialization;
using Excel = Microsoft.Office.Interop.Excel;
using LinkController = TalmeVio.Excel.Controller.LinkController;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Microsoft.Web.WebView2.Core;

namespace TalmeVio.Excel.Addin
{
    using Resources = TalmeVio.Excel.Addin.Properties.Resources;
    using ExcelResizeableControl = TalmeVio.Excel.UserInterface.Controls.Excel.ExcelResizeableControl;
    using ConditionalFormat = TalmeVio.Excel.Model.ConditionalFormat;
    using SmallMultipleChartController = TalmeVio.Excel.Controller.SmallMultipleChartController;

    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        /// <summary>
        /// All set-up happens here, and the order matters: WorkbookSet is assigned before anything
        /// reads it, and the settings and branding are applied before the services that capture
        /// them are registered. Everything after the two lists runs inside one try, so a failure
        /// part-way skips every later step.
        /// </summary>
        public Core(Microsoft.Office.Interop.Excel.Application oExcelApp, WorkbookSet wbs, Menu menus)
        {
            // Both lists are created before the try, so they are never null even when the rest of
            // the constructor throws.
            _workbooksOpenFired = new List<int>();
            _waitingToActivate = new List<int>();
            try
            {
                // Instance is set first, so code reached later in construction can already find
                // this object through the static property, even if construction then fails.
                Instance = this;
                Application = oExcelApp;
                _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

                // The culture is captured once into a local, so the lambda below always returns
                // the start-up thread's culture, not the culture of whichever thread resolves it
                // later.
                var currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

                ServiceProvider.RegisterLambda(() => currentCulture);
                ServiceProvider.RegisterType<IExternalAccessor, ExternalAccessor>();

                WorkbookSet = wbs;
                LaunchDarklyFeatureService launchDarklyService = new LaunchDarklyFeatureService(GetLaunchDarklyContext());
                // The same LaunchDarkly service object is registered under both its concrete type
                // and its interface, so either lookup yields this one instance.
                ServiceProvider.RegisterSingleton(launchDarklyService);
                ServiceProvider.RegisterSingleton<ILaunchDarklyFeatureService>(launchDarklyService);

                WorkbookSet.InvalidWorkbookRemoved += WorkbookSet_InvalidWorkbookRemoved;

                this._authTokenController = new AuthTokenController(WorkbookSet);

                // This chain sets the icon only for a recognised white-label type. An unmatched
                // type leaves FormIcon at whatever it already was. Dorrilia and Lordanor share one
                // icon.
                if (WorkbookSet.LicenseCheck.IsWhiteLabel)
                {
                    if (WhiteLabelController.IsCydavan(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.TGKIcon;
                    else if (WhiteLabelController.IscMORE(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.norroMexIcon;
                    else if (WhiteLabelController.IsNorsano(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.NorsanoIcon;
                    else if (WhiteLabelController.IsIxreTo(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.TimeXIcon;
                    else if (WhiteLabelController.IsZenlaVel(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.ZenlaVelIcon;
                    else if (WhiteLabelController.IsPronto(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.ProntoIcon;
                    else if (WhiteLabelController.IsBratevio(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.bratevioIcon;
                    else if (WhiteLabelController.IsApollo(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.Apollo;
                    else if (WhiteLabelController.IsClearview(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.ClearviewIcon;
                    else if (WhiteLabelController.IsTelnoRio(WorkbookSet.LicenseCheck.WhiteLabelType))
                    {
                        // TelnoRio is the only branch with a side effect beyond the icon: it
                        // switches business table templates on in the user settings.
                        BaseForm.FormIcon = Resources.telnorio;
                        WorkbookSet.UserSettings.UseBusinessTableTemplates = true;
                    }
                    else if (WhiteLabelController.IsIxnelia(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.IxneliaIcon;
                    else if (WhiteLabelController.IsBritevio(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.BritevioIcon;
                    else if (WhiteLabelController.IsDorrilia(WorkbookSet.LicenseCheck.WhiteLabelType) || WhiteLabelController.IsLordanor(WorkbookSet.LicenseCheck.WhiteLabelType))
                        BaseForm.FormIcon = Resources.DorriliaIcon;

                    // These two assignments run for every white-label license, including a type
                    // that matched none of the icon branches above.
                    WhiteLabelController.WhiteLabel = WorkbookSet.LicenseCheck.WhiteLabelType;
                    TextResources.AddinName = WhiteLabelController.GetRibbonTitle(WorkbookSet.LicenseCheck.WhiteLabelType);
                }
                else
                {
                    // A license that is not white-label gets the same icon as the last white-label
                    // branch.
                    BaseForm.FormIcon = Resources.DorriliaIcon;
                }

                CubeCommentController.GetCommentsEvent += GridCommentController_GetComments;
                CubeCommentController.GetCommentServerEvent += CubeCommentController_GetCommentServerEvent;
                ExcelResizeableControl.Inserted += ExcelResizeableControl_Inserted;
                TaskPaneControl.TaskPanedClick += TaskPaneControl_TaskPanedClick;

                string licensedCompanyName;
                // When the license details have no "Company" entry, the fallback "<unknown>" is
                // what reaches TextResources.Customer and the "licensedcompany" registration
                // further down.
                if (!WorkbookSet.LicenseCheck.GetDetails().TryGetValue("Company", out licensedCompanyName))
                    licensedCompanyName = "<unknown>";

                // WorkbookSet receives this object and several of its methods as callbacks. From
                // then on, connection resolution, security checks, invalid-format books and XML
                // backup decisions are routed back into Core.
                WorkbookSet.ConnectionCallbacks = this;

                WorkbookSet.DoResolveExternalConnections = DoResolveExternalConnections;
                WorkbookSet.DoCheckWorkbookSecurity = CheckSecurity;
                WorkbookSet.HandleInvalidFormatBook = HandleInvalidFormatBook;
                WorkbookSet.GetXmlBackupAction = GetXmlBackupAction;
                FormExtensions.UserInteractionOccurred += FormExtensions_UserInteractionOccurred;
                TextResources.Customer = licensedCompanyName;

                Menus = menus;
                // The logon form is created only to get a Graphics for reading the horizontal DPI.
                // For example, DpiX 144 sets only HighDpi, DpiX 192 sets both flags, and DpiX 96
                // sets neither.
                var logonForm = new FormsLogon() as System.Windows.Forms.Control;
                using (var g = logonForm.CreateGraphics())
                {
                    Menus.HighDpi = g.DpiX > 120;
                    WorkbookSet.VeryHighDpi = g.DpiX > 180;
                }

                InitialiseSystemEvents();

                ODataQuery.HandleFormsAuthentication = HandleODataFormsAuthentication;

                // Copy the BiCycle sales cube to user appdata
                var bicycleCubeSourceFile = WorkbookSet.GetInstallPath() + "\\BicycleSales.cub";
                var bicycleCubeDestFile = GetAppDataPath(false) + "\\BicycleSales.cub";
                // The copy happens only when the installed cube exists and no copy is in app data
                // yet, so an existing user copy is never overwritten. Any copy failure is
                // swallowed so start-up continues.
                if (File.Exists(bicycleCubeSourceFile) && !File.Exists(bicycleCubeDestFile))
                {
                    try
                    {
                        File.Copy(bicycleCubeSourceFile, bicycleCubeDestFile);
                    }
                    catch { }
                }

                // Both form base classes receive the same FormInfo object from the user settings.
                BaseForm.FormInfo = WorkbookSet.UserSettings.FormInfo;
                WindowBase.FormInfo = WorkbookSet.UserSettings.FormInfo;

                // Set the web proxy default credentials if the option has been set in TalmeVio Options
                if (WorkbookSet.UserSettings.UseProxyDefaultCredentials)
                {
                    var dp = System.Net.WebProxy.GetDefaultProxy();

                    // If no default proxy is returned, DefaultWebProxy is left unchanged and the
                    // credentials option has no effect.
                    if (dp != null)
                    {
                        dp.UseDefaultCredentials = true;
                        System.Net.WebRequest.DefaultWebProxy = dp;
                    }
                }

                // The setting is read as minutes; for example, a value of 5 gives a five-minute
                // send timeout for clients created by ClientFactory.
                ClientFactory.SendTimeout = TimeSpan.FromMinutes(WorkbookSet.UserSettings.WebServiceSendTimeout);

                ODataQuery.TalmeVioServer = WorkbookSet.UserSettings.WebServerAddress;

                // These static controllers are bound to the workbook set here, before the
                // serialiser and slicer events that may use them are wired up.
                LinkController.Initialise(WorkbookSet);
                DimensionSlicerControllerCollection.Initialise(WorkbookSet);
                RowColumnVisibleController = new RowColumnVisibleController(WorkbookSet);

                BuiltCubeFiles = new List<string>();

                // Both image directories start with the same path. Only the chart directory gets a
                // trailing backslash, so file names can be appended to it directly: "...\Images"
                // becomes "...\Images\" while the physical path keeps its original form.
                SmallMultipleChartController.ImagePhysicalDirectory = GetSmallMultipleImagesPath();
                SmallMultipleChartController.ImageChartDirectory = SmallMultipleChartController.ImagePhysicalDirectory;
                if (!SmallMultipleChartController.ImageChartDirectory.EndsWith("\\"))
                {
                    SmallMultipleChartController.ImageChartDirectory += "\\";
                }

                // The format file is looked up next to the executing add-in assembly, not in the
                // install path or app data.
                ApplicationSettings.V5FormatFileLocation = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "formats.fmt");

                ExcelUserControl.WorkbookSet = WorkbookSet;

                // We need to force the culture for the format element to get it's serialiser culture from
                SerialisationCulture.CultureForSerialisation = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

                // Pass event to UI for handling
                ExcelBookReportsSerialiser.BeforeSerialiseGrid += ExcelBookReportsSerialiser_BeforeSerialiseGrid;
                // The grid serialiser's before, after and error events are forwarded to Core
                // handlers so the UI can react around each grid's serialisation.
                ExcelBookReportsSerialiser.AfterSerialiseGrid += ExcelBookReportsSerialiser_AfterSerialiseGrid;
                ExcelBookReportsSerialiser.ErrorSerialiseGrid += ExcelBookReportsSerialiser_ErrorSerialiseGrid;
                // The serialiser and DimensionSlicerView both route WorkbookSlicerRequired to this
                // same handler.
                ExcelBookReportsSerialiser.WorkbookSlicerRequired += ExcelDimensionSlicer_WorkbookSlicerRequired;

                TaskPaneFactory.UserSettings = WorkbookSet.UserSettings;

                // Hook up "Add New" click action for Dimension Slicers
                WorkbookSlicersView.SlicerAdd += WorkbookSlicersContainer_SlicerAdd;

                // Pass events for Dimension Slicers upward
                DimensionSlicerView.WorkbookSlicerRequired += ExcelDimensionSlicer_WorkbookSlicerRequired;
                DimensionSlicerView.WorkbookDimensionSlicerAdded += ExcelDimensionSlicer_WorkbookDimensionSlicerAdded;
                DimensionSlicerView.WorkbookDimensionSlicerDeleted += ExcelDimensionSlicer_WorkbookDimensionSlicerDeleted;
                DashboardItemView.NewDashboardControl += DashboardItemView_NewDashboardControl;
                // Exceptions raised by formula queries are passed to LogFormulaException.
                FormulaQueryBase.ExcecutionException += LogFormulaException;
                WorkbookSet.NewWorkbook += WorkbookSet_NewWorkbook;

                ExcelDashboardHelper = new ExcelDashboardHelper(WorkbookSet);
                ExcelDesignerHelper = new ExcelDesignerHelper(WorkbookSet);

                // Set the DocumentModel license
                GemBox.Document.ComponentInfo.SetLicense("GEMBOX-DOCUMENT-LICENSE-KEY");
                // Each GemBox component takes its own license call; all three are set once here at
                // start-up.
                GemBox.Presentation.ComponentInfo.SetLicense("GEMBOX-PRESENTATION-LICENSE-KEY");
                GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("GEMBOX-SPREADSHEET-LICENSE-KEY");
                // The workbook set is registered here under the base model type and again later
                // under its own type, so both lookups return the same object.
                ServiceProvider.RegisterSingleton<TalmeVio.Model.WorkbookSet>(WorkbookSet);
                ServiceProvider.RegisterSingleton(WorkbookSet.DataEngine);
                ServiceProvider.RegisterSingleton<IUserSettings>(WorkbookSet.UserSettings);
                // The relay proxy URL is worked out inside the lambda, so the setting is read
                // whenever the lambda runs rather than only at start-up. When the relay proxy is
                // off, or when no environment's Name matches the selected EnvironmentName, or when
                // the match has no URL, the lambda returns an empty string.
                ServiceProvider.RegisterLambda(() =>
                {
                    var settings = ServiceProvider.Current.GetInstance<IUserSettings>();
                    if (!settings.UseLaunchDarklyRelayProxy)
                    {
                        return "";
                    }

                    string selectedEnvName = settings.DorriliaSettings.EnvironmentName;
                    // Each environment is cast to the base EnvironmentConfiguration to read its
                    // Name. The first match wins.
                    var env = TalmeVio.Environments.Dorrilia.EnvironmentConfiguration.GetEnvironments().FirstOrDefault(e => ((TalmeVio.Environments.EnvironmentConfiguration)e).Name == selectedEnvName);
                    return env?.LaunchDarklyRelayProxyUrl ?? "";
                }, "LaunchDarklyRelayProxyUrl");
                ServiceProvider.RegisterSingleton(WorkbookSet.UserSettings.WebAuthTokens);
                // Core registers itself as the cache-clearing provider, so whatever resolves
                // IClearDataEngineCacheProvider calls back into this object.
                ServiceProvider.RegisterSingleton<IClearDataEngineCacheProvider>(this);

                // The repository service is chosen once at start-up. Changing the Lordanor publish
                // setting later does not swap the registered service.
                if (WhiteLabelController.IsLordanorBackend(WorkbookSet.LicenseCheck.WhiteLabelType) && !WorkbookSet.UserSettings.LordanorPublishToTalmeVio)
                {
                    // The backend-specific service is used only when the license has that backend
                    // and publishing to TalmeVio is off. Every other combination gets the standard
                    // RepositoryService.
                    ServiceProvider.RegisterSingleton<IRepositoryService>(new LordanorRepositoryService(WorkbookSet));
                }
                else
                {
                    ServiceProvider.RegisterSingleton<IRepositoryService>(new RepositoryService(WorkbookSet));
                }

                ServiceProvider.RegisterSingleton<ILicenseCheck>(WorkbookSet.LicenseCheck);
                ServiceProvider.RegisterSingleton(WorkbookSet);
                // The Excel LinkController, initialised above, is registered under the general
                // controller type, so shared code receives the Excel implementation.
                ServiceProvider.RegisterSingleton<TalmeVio.Controller.LinkController>(LinkController);
                ServiceProvider.RegisterType<TalmeVio.Controller.RepeaterController, TalmeVio.Excel.Controller.RepeaterController>();
                ServiceProvider.RegisterType<SmallMultipleChartBuilder, ExcelSmallMultipleChartBuilder>();
                ServiceProvider.RegisterType<TalmeVio.Model.BusinessChart, TalmeVio.Excel.Model.BusinessChart>();
                ServiceProvider.RegisterType<BusinessChartBuilder>();
                // The form configurer and query canceller factory are both built around the
                // workbook set's window handle, so the dialogs they produce relate to that Excel
                // window.
                ServiceProvider.RegisterSingleton<IFormConfigurer>(new FormConfigurer(WorkbookSet.Hwnd));
                ServiceProvider.RegisterType<DimensionSlicer>();
                ServiceProvider.RegisterSingleton<IQueryCanceller>(new QueryCanceller.Factory(WorkbookSet.Hwnd));
                ServiceProvider.RegisterSingleton<TalmeVio.Identity.ActiveDirectoryAuthentication>(new TalmeVio.Excel.Controller.ActiveDirectoryAuthentication());
                // One Excel checker class is registered under both the interface and the base
                // checker type.
                ServiceProvider.RegisterType<IAuthenticationChecker, ExcelDataAccessAuthenticationChecker>();
                ServiceProvider.RegisterType<DataAccessAuthenticationChecker, ExcelDataAccessAuthenticationChecker>();
                ServiceProvider.RegisterSingleton(new TalmeVio.Identity.IdentityProviderUser());

                ServiceProvider.RegisterType<InCellChartFormulaBuilder, ExcelInCellChartFormulaBuilder>();

                // Excel 14.0 or later gets the Version14 conditional format class. Older versions
                // map the type to itself.
                if (ExcelDnaUtil.ExcelVersion >= 14.0)
                {
                    ServiceProvider.RegisterType<ConditionalFormat, TalmeVio.Excel.Model.Version14.ConditionalFormat>();
                }
                else
                {
                    ServiceProvider.RegisterType<ConditionalFormat, ConditionalFormat>();
                }

                // The SQL query rewriter is built with the same logger and user settings that Core
                // itself holds.
                ServiceProvider.RegisterSingleton<IQueryRewriter>(new SqlQueryController(_logger, WorkbookSet.UserSettings));
                ServiceProvider.RegisterSingleton<IMetadataStructureCache>(new MetadataStructureCache());
                ServiceProvider.RegisterSingleton(new TaskThreadContext());
                // The licensed company name is registered under the key "licensedcompany", so it
                // can be looked up by that name.
                ServiceProvider.RegisterSingleton(licensedCompanyName, "licensedcompany");

                ServiceProvider.RegisterLambda(GetChromiumPath, "ChromiumPath");
                // New WebView2 options are built each time this lambda runs, from the settings
                // current at that moment. With logging on and a path such as C:\Logs\wv.log, the
                // arguments end in --log-file="C:\Logs\wv.log"; the quotes keep paths with spaces
                // intact. With a null path, no log file argument is added.
                ServiceProvider.RegisterLambda(() =>
                {
                    var options = new CoreWebView2EnvironmentOptions
                    {
                        AllowSingleSignOnUsingOSPrimaryAccount = WorkbookSet.UserSettings.AllowSingleSignOnUsingOSPrimaryAccount
                    };
                    if (WorkbookSet.UserSettings.WebView2LoggingEnabled)
                    {
                        string browserArguments = "--enable-logging=1 --v=1 --vmodule";
                        if (WorkbookSet.UserSettings.WebView2LoggingPath != null)
                        {
                            browserArguments += " --log-file=\"" + WorkbookSet.UserSettings.WebView2LoggingPath + "\"";
                        }
                        options.AdditionalBrowserArguments = browserArguments;
                    }
                    return options;
                });
                // These lambdas read WorkbookSet when they are invoked, so the resolved
                // application or workbook is whatever GetWorkbook returns at that moment, not at
                // start-up. The grid controller lambda builds a new controller on each call.
                ServiceProvider.RegisterLambda<Microsoft.Office.Interop.Excel.Application>(() => WorkbookSet.Application);
                ServiceProvider.RegisterLambda(() => WorkbookSet.GetWorkbook());
                ServiceProvider.RegisterLambda<TalmeVio.Model.Workbook>(() => WorkbookSet.GetWorkbook());
                ServiceProvider.RegisterLambda<IGridController>(() => new ExcelGridController(WorkbookSet.DataEngine, WorkbookSet.GetWorkbook()));
                ServiceProvider.RegisterLambda<IConfigurableHttpClientInitializer>(() => Authentication.GetCredentials());

                ServiceProvider.RegisterSingleton<IWebFormsAuthentication>(new WebFormsAuthenticationSession());

                ServiceProvider.RegisterType<GridSerialiser, ExcelGridSerialiser>();
                ServiceProvider.RegisterType<TalmeVio.Model.CubeDefinition.ISpreadsheetCubeBuilder, TalmeVio.Data.CubeBuilder.SpreadsheetCubeBuilder>();
                // For table serialisers, a factory delegate is registered rather than a type, so
                // callers create instances through
                // ExcelTableSerialiserCommon.CreateExcelTableSerialiser.
                ServiceProvider.RegisterSingleton<TableSerialiser.CreateInstance>(ExcelTableSerialiserCommon.CreateExcelTableSerialiser);
                ServiceProvider.RegisterType<TalmeVio.View.RepeaterSerialiser, TalmeVio.Excel.UserInterface.Serialisers.RepeaterSerialiser>();
                ServiceProvider.RegisterType<TalmeVio.View.FreestyleReportSerialiser, TalmeVio.Excel.UserInterface.Serialisers.FreestyleReportSerialiser>();
                ServiceProvider.RegisterType<TalmeVio.Controller.FreestyleReportController, TalmeVio.Excel.Controller.FreestyleReportController>();

                // Only an exact 14.0 gets the PowerPivot connection type; every other version,
                // newer ones included, gets PowerPivotNative. This check uses
                // WorkbookSet.ExcelVersion with equality, while the conditional-format check above
                // uses ExcelDnaUtil with greater-or-equal.
                WorkbookSet.UserSettings.PowerPivotConnectionType = WorkbookSet.ExcelVersion == 14.0 ? TalmeVio.Data.ConnectionType.PowerPivot : TalmeVio.Data.ConnectionType.PowerPivotNative;

                ServiceProvider.RegisterSingleton(TalmeVio.Excel.UserInterface.Controls.Fonts.FixedWidthFont, "FixedWidthFont");

                // SystemSettings is created from the workbook set's DPI values, separate from the
                // DpiX reading used for the menu flags above.
                ServiceProvider.RegisterSingleton(new SystemSettings(WorkbookSet.DpiX, WorkbookSet.DpiY));

                ServiceProvider.RegisterType<Sai360Resolver, TalmeVio.Excel.Model.Customers.Ixnebex.Sai360Resolver>();

                // The registered lambda returns the CreateSerialisableObject method itself as a
                // delegate, so XML deserialisation code can call back into Core to create objects.
                ServiceProvider.RegisterLambda<Func<ISerialisableObject, XmlReader, object>>(() => CreateSerialisableObject);
                ServiceProvider.RegisterSingleton("public", "OAuthApplicationType");

                // Three dependency-injection layers are set up in turn: Vue, WPF and the general
                // UI. Each UiHookEvent, including the view model's, goes to the same Core handler.
                // The WPF layer alone receives the white-label type and the new-UI setting.
                VueDependencyInjection.Inject();
                VueDependencyInjection.UiHookEvent += DependencyInjection_UiHookEvent;

                TalmeVio.Excel.UserInterface.Wpf.DependencyInjection.Inject(WorkbookSet.LicenseCheck.WhiteLabelType, WorkbookSet.UserSettings.UseTalmeVioNewUI);
                TalmeVio.Excel.UserInterface.Wpf.DependencyInjection.UiHookEvent += DependencyInjection_UiHookEvent;

                TalmeVio.Excel.UserInterface.DependencyInjection.Inject();
                TalmeVio.ViewModel.DependencyInjection.UiHookEvent += DependencyInjection_UiHookEvent;
                TaskPaneFactory.TaskPaneVisibilityChanged += TaskPaneFactory_TaskPaneVisibilityChanged;
                
                // A Lordanor backend forces the new grid task pane on, overriding whatever the user
                // setting held.
                if (WhiteLabelController.IsLordanorBackend(WorkbookSet.LicenseCheck.WhiteLabelType))
                {
                    // This assignment runs after the WPF injection, so it does not affect what
                    // that injection read from the settings.
                    WorkbookSet.UserSettings.UseNewGridTaskPane = true;
                }
                
                string prod = WhiteLabelController.GetProductName(WorkbookSet.LicenseCheck.WhiteLabelType);
                string supportTarget = "https://support.vendor.example";
                if (WorkbookSet.LicenseCheck.IsWhiteLabel)
                {
                    // A white-label license replaces the default support target with that label's
                    // support email, and this target appears in every license message below.
                    supportTarget = WhiteLabelController.GetSupportEmail(WorkbookSet.LicenseCheck.WhiteLabelType);
                }

                if (!WorkbookSet.LicenseCheck.IsValid)
                {
                    // An invalid license shows the day count only when expiration tracking is on
                    // and the current day is past the limit. Day 31 of 30 shows the count, while
                    // day 30 of 30 falls through to the generic expired-or-invalid text.
                    if (WorkbookSet.LicenseCheck.ExpirationDays_Enabled && WorkbookSet.LicenseCheck.ExpirationDays_Current > WorkbookSet.LicenseCheck.ExpirationDays)
                        MessageBox.Show(
                            $"Your {prod} evaluation has expired: Day {WorkbookSet.LicenseCheck.ExpirationDays_Current} of {WorkbookSet.LicenseCheck.ExpirationDays}{"\n\n"}Please contact support via {supportTarget}",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        MessageBox.Show($"Your {prod} evaluation has expired or your licence file is invalid.{"\n\n"}Please contact support via {supportTarget}", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (WorkbookSet.LicenseCheck.IsEvaulation && !WorkbookSet.LicenseCheck.CanUseOwnData)
                {
                    // A valid evaluation that cannot use its own data still gets a warning with
                    // the day count. Valid full licenses, and evaluations allowed their own data,
                    // see no message.
                    MessageBox.Show($"{prod} evaluation - Day {WorkbookSet.LicenseCheck.ExpirationDays_Current} of {WorkbookSet.LicenseCheck.ExpirationDays}{"\n\n"}To connect to your own data please contact support via {supportTarget}", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the set-up is shown to the user instead of being thrown. The
                // constructor still returns, leaving Core partly configured, with Instance already
                // pointing to it.
                MessageBox.Show(ex);
            }
        }

        private void TaskPaneControl_TaskPanedClick(object sender, EventArgs e)
        {
            // This handler only sets the flag to true; nothing in this method or constructor
            // resets it.
            HasTaskPaneBeenClicked = true;
        }
    }
}
