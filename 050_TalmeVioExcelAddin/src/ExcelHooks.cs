/*
 * Hosts the add-in inside Excel and routes Excel, COM and ribbon traffic into the model. The
 * constructor installs an assembly resolver and a logger. OnConnection builds the WorkbookSet, the
 * Menu and the static Functions links; OnStartupComplete then advises this object on Excel's
 * application-event connection point. Each Excel event is filtered by RaiseEventForWorkbook or
 * RaiseEventForWorksheet and forwarded to a Core that the Core property builds on first use.
 * Ribbon callbacks are passed to Menu or Core. OnDisconnection and OnBeginShutdown tear this down
 * again through Dispose.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Core.Interop;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using TalmeVio.Logging;
using TalmeVio.Reflection;
using Assembly = System.Reflection.Assembly;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Net = TalmeVio.Net;
using Path = System.IO.Path;


namespace TalmeVio.Excel.Addin
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Extensibility = ExcelDna.Integration.Extensibility;

    /// <summary>
    /// The Guid and ProgId give this class its COM identity. Changing either means the add-in has
    /// to be registered with COM again under the new values.
    /// </summary>
    [Guid("3487BB5C-B4DB-4727-9320-11517D1AB8D3")]
    [ProgId("TalmeVio.Excel.Addin.Connect")]
    // this class is exposed to COM and becomes the primary interface to control the add-in from within Excel
    public class ExcelHooks : ExcelRibbon, Extensibility.IDTExtensibility2, Microsoft.Office.Core.ICustomTaskPaneConsumer, Microsoft.Office.Core.IRibbonExtensibility, IExcelAddIn, IDisposable, IExtensionContext
    {
        /// <summary>
        /// Returns the full path of a loaded module. The return value is the number of characters
        /// copied, and 0 means failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename,
            [In][MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Returns the handle of a module already loaded into this process, or IntPtr.Zero when it
        /// is not loaded. SetLastError lets callers read the failure code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Set in OnConnection and cleared in OnDisconnection. The event hooks and the save handler
        /// depend on it.
        /// </summary>
        private Excel.Application m_oExcelApp;
        /// <summary>
        /// Holds the add-in instance object that Excel passes to OnConnection.
        /// </summary>
        private Object m_oAddinInstance;
        /// <summary>
        /// Cookie returned by Advise in HookEvents. UnHookEvents needs it to Unadvise the same
        /// sink.
        /// </summary>
        private int m_oCookie;
        /// <summary>
        /// UnHookEvents stops this interceptor if one is set.
        /// </summary>
        private WindowInterceptor m_oWinMessages;
        /// <summary>
        /// Built in OnConnection and shared with Core, Menu and Functions.
        /// </summary>
        private WorkbookSet _wbs;
        /// <summary>
        /// The application-event connection point found in HookEvents. UnHookEvents sets it back to
        /// null, so a null value means nothing is advised.
        /// </summary>
        private UCOMIConnectionPoint m_oConnectionPoint;

        protected TalmeVioLogger _logger;

        /// <summary>
        /// Builds the Core on the first read and links it back into the menus. m_oMenus must
        /// already exist, so the first read has to come after OnConnection; otherwise the
        /// assignment on the next lines throws. Reading this property never returns null, because
        /// it creates the core when there is none.
        /// </summary>
        public Core Core
        {
            get
            {
                if (_core == null)
                {
                    _core = new Core(m_oExcelApp, _wbs, m_oMenus);
                    m_oMenus.Core = _core;
                }
                return _core;
            }
        }
        /// <summary>
        /// Backing field for Core. Handlers test this field rather than the property when they must
        /// not create the core as a side effect.
        /// </summary>
        private Core _core;
        /// <summary>
        /// Created in OnConnection. Many ribbon callbacks test it for null to ignore calls made
        /// before connection.
        /// </summary>
        private Menu m_oMenus;

        /// <summary>C'tor</summary>
        public ExcelHooks()
        {
            // Any failure here is written to Trace rather than the logger, because the logger may
            // not exist yet. It is then rethrown, so the add-in does not load.
            try
            {
                // Points ScintillaNET at the native lexer DLL that matches the process bitness.
                // This is done before any editor control can be created.
                ResolveScintillaAssemblies();

                // Registered in the constructor so it is in place before any Excel callback can
                // trigger a load. OnDisconnection removes it.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

                var programDataPath = Core.GetAppDataPath(false);
                var roamingPath = Core.GetAppDataPath(true);
                var addInPath = WorkbookSet.GetInstallPath();
                var tempPath = Path.GetTempPath();

                var configuration = new TalmeVioLogger.Configuration();
                // The logger is given three candidate folders plus the temp path, in this order:
                // machine data, roaming data, install folder.
                configuration.CreateDefaultLogger(new[] { programDataPath, roamingPath, addInPath }, tempPath);
                _logger = TalmeVioLogger.Logger;;

                // The same instance is registered under both the concrete type and the interface,
                // so either lookup returns one shared logger.
                ServiceProvider.RegisterSingleton<TalmeVioLogger>(_logger);
                ServiceProvider.RegisterSingleton<ITalmeVioLogger>(_logger);
            }
            catch (Exception ex)
            {
                // Walks the whole InnerException chain, so wrapped causes are traced as well as
                // the outer message.
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    Trace.WriteLine(e.Message);
                    Trace.WriteLine(e.StackTrace);
                }
                throw;
            }
        }

        /// <summary>
        /// Unhooks Excel events, then disposes the core and clears the field. A later read of Core
        /// would build a new one. A second call finds the connection point, the interceptor and the
        /// core already null, and only logs.
        /// </summary>
        public void Dispose()
        {
            // Free other state (managed objects).
            _logger?.Verbose("Dispose");
            UnHookEvents();
            if (_core != null)
            {
                _core.Dispose();
                _core = null;
            }
        }

        public void AutoOpen()
        {
        }

        public void AutoClose()
        {
        }

        /// <summary>Notification that an AddIn has connected as this happens much sooner that auto-open</summary>
        public override void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                // Inside an embedded Excel instance the add-in does nothing at all. The
                // disconnection, startup, shutdown and custom UI paths make the same check.
                if (WorkbookSet.IsExcelEmbedded())
                {
                    return;
                }
                _logger?.Verbose("OnConnection");

                // Only an Excel application host gets set up. Any other host object leaves every
                // field null, so later handlers see no menus and no core.
                if (application is Excel.Application)
                {
                    // TLS is configured once with defaults here. The WorkbookSet callback below
                    // configures it again from the user's settings.
                    Net.ConfigureTls();
                    System.Windows.Forms.Application.EnableVisualStyles();

                    m_oExcelApp = (Excel.Application)application;
                    m_oAddinInstance = addInInst;

                    // Moves the user settings file from the roaming data folder to the local one.
                    // This happens only when the roaming file exists and the local one does not,
                    // so an existing local file is never overwritten.
                    string oldOldUserSettings = Core.GetAppDataPath(true) + @"\" + TalmeVio.Excel.Model.Settings.UserSettings.FileName;
                    string userSettings = Core.GetAppDataPath(false) + @"\" + TalmeVio.Excel.Model.Settings.UserSettings.FileName;
                    if (File.Exists(oldOldUserSettings) && !File.Exists(userSettings))
                    {
                        File.Move(oldOldUserSettings, userSettings);
                    }

                    // The lambda runs with the new WorkbookSet so that TLS protocols and the
                    // white-label feature flags follow the loaded user settings.
                    _wbs = new WorkbookSet(m_oExcelApp, this, Core.GetAppDataPath(false), Core.GetAppDataPath(true), (wbs) =>
                    {
                        Net.ConfigureTls(wbs.UserSettings.EnabledSecurityProtocols);

                        // Initialize the white label configuration to check which features are white labelled.
                        wbs.WhiteLabelConfig.CanUseWriteback = WhiteLabelController.CanUseWriteback(wbs.UserSettings.WhiteLabel);
                        wbs.WhiteLabelConfig.CanUseRelationalConnections = WhiteLabelController.CanUseRelationalConnections(wbs.UserSettings.WhiteLabel);
                    });

                    // Set the global language setting
                    TextResources.LangID = _wbs.UserSettings.LanguageID;
                    // The add-in name shown in text resources comes from the white-label setting,
                    // not from a fixed string.
                    TextResources.AddinName = WhiteLabelController.GetRibbonTitle(_wbs.UserSettings.WhiteLabel);

                    // Functions gets static references so worksheet functions can reach the
                    // workbook set and this instance.
                    Functions.WorkbookSet = _wbs;
                    Functions.ExcelHooks = this;

                    // The menus are created before any Core read, because the Core property passes
                    // m_oMenus to the Core constructor.
                    m_oMenus = new Menu(_wbs);

                    _logger.Debug("Connection complete. Locale = {locale}", CultureInfo.CurrentCulture.EnglishName);

                    // Starting the SDUI (that happens next) may fire events - e.g. if it reloads/relinks 
                    // the workbook during it's start this triggers an OnOpen and therefore the active core
                    // needs be initialized before calling: OnStartupComplete()
                    if (connectMode != Extensibility.ext_ConnectMode.ext_cm_Startup)
                    {
                        // Excel calls OnStartupComplete by itself only for add-ins loaded at
                        // startup. When the add-in is loaded later, it is called here so the
                        // events still get hooked.
                        OnStartupComplete(ref custom);
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection errors are logged and shown to the user but not rethrown, so Excel
                // keeps running without a connected add-in.
                _logger?.Error(ex, "OnConnection");
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Resolves assemblies that are not found by the default probing: the SAP HANA client, the local cube reader,
        /// the Excel AdomdClient and the NuGet redirects
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="args">The args</param>
        /// <returns>The assembly</returns>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Stays null unless one of the branches below loads something. Returning null tells
            // the runtime that this handler could not resolve the name.
            var assm = (Assembly)null;

            try
            {
                Trace.WriteLine("CurrentDomain_AssemblyResolve for " + args.Name);
                _logger?.Verbose("CurrentDomain_AssemblyResolve for " + args.Name);

                // Names that NugetRedirects marks as ignored are refused at once, before any other
                // branch is tried.
                if (NugetRedirects.IgnoreAssemblyResolution(args))
                {
                    Trace.WriteLine("CurrentDomain_AssemblyResolve IgnoreAssemblyResolution");
                    _logger?.Verbose("CurrentDomain_AssemblyResolve IgnoreAssemblyResolution");

                    return null;
                }

                // If the Sap.Data.Hana.v4.5 assembly cannot be found, the name falls through to
                // the remaining checks, which do not match it, and null is returned.
                if (args.Name.StartsWith("Sap.Data.Hana.v4.5"))
                {
                    if (TryLoadSapHanaAssembly(out assm))
                    {
                        return assm;
                    }
                }

                AssemblyName redirect;
                // A redirect loads the replacement assembly name in place of the requested one.
                if (NugetRedirects.TryGetRedirect(args.Name, out redirect))
                {
                    Trace.WriteLine("CurrentDomain_AssemblyResolve NugetRedirects");
                    _logger?.Verbose("CurrentDomain_AssemblyResolve NugetRedirects");
                    return Assembly.Load(redirect);
                }

                // The requested reader is replaced by the 32- or 64-bit DLL from the application
                // base directory, chosen by process bitness.
                if (args.Name.StartsWith("TalmeVio.Data.AnalysisServices.LocalCubes.Reader,"))
                {
                    string intPath = null;

                    if (ApplicationInfo.Is32Bit)
                    {
                        intPath = "TalmeVio.Data.AnalysisServices.LocalCubes.Reader32.dll";
                    }
                    else
                    {
                        intPath = "TalmeVio.Data.AnalysisServices.LocalCubes.Reader64.dll";
                    }


                    if (intPath != null)
                    {
                        var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, intPath);

                        _logger?.Verbose("CurrentDomain_AssemblyResolve LocalCubes.Reader");

                        assm = Assembly.LoadFrom(filePath);
                    }
                }

                // The path comes from ExcelAdomdClientAssemblyPath. If that throws, the catch
                // below turns it into a null result.
                if (args.Name.StartsWith("Microsoft.Excel.AdomdClient,"))
                {
                    _logger?.Verbose("CurrentDomain_AssemblyResolve AdomdClient");
                    assm = Assembly.LoadFrom(ExcelAdomdClientAssemblyPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception during resolution is traced and turned into null. The runtime then
                // reports the original load failure instead of this one.
                Trace.WriteLine("CurrentDomain_AssemblyResolve caught exception " + ex.ToString());
                _logger?.Verbose("CurrentDomain_AssemblyResolve caught exception " + ex.ToString());
                assm = null;
            }

            return assm;
        }

        /// <summary>
        /// Looks first in the fixed client install folder that matches the process bitness. Then it
        /// looks in the GAC for the first full name that is MSIL or matches the bitness: x86 for
        /// 32-bit, amd64 for 64-bit. Returns false with a null assembly when neither is found.
        /// </summary>
        private bool TryLoadSapHanaAssembly(out Assembly assm)
        {
            string assemblyPath;
            if (ApplicationInfo.Is32Bit)
            {
                assemblyPath = @"C:\Program Files (x86)\sap\hdbclient\ado.net\v4.5\Sap.Data.Hana.v4.5.dll";
            }
            else
            {
                assemblyPath = @"C:\Program Files\sap\hdbclient\ado.net\v4.5\Sap.Data.Hana.v4.5.dll";
            }

            if (File.Exists(assemblyPath))
            {
                _logger?.Information("{caller} Loading Sap.Data.Hana.v4.5 from '{file}'", _logger?.CallerName(), assemblyPath);
                assm = Assembly.LoadFrom(assemblyPath);
                return true;
            }

            string assemblyName;
            // TryGetFirst takes the first name in the enumerator's order that passes the test. An
            // msil build is accepted whatever the bitness.
            if (GlobalAssemblyCache.GacEnumerator.GetFullNamesForPartial("Sap.Data.Hana.v4.5").TryGetFirst(name 
                    => name.EndsWith("msil", StringComparison.InvariantCultureIgnoreCase) 
                       || (name.EndsWith("x86", StringComparison.InvariantCultureIgnoreCase) && ApplicationInfo.Is32Bit) 
                       || (name.EndsWith("amd64", StringComparison.InvariantCultureIgnoreCase) && !ApplicationInfo.Is32Bit), out assemblyName))
            {
                _logger?.Information("{caller} Loading Sap.Data.Hana.v4.5 from GAC: '{assemblyName}'", _logger?.CallerName(), assemblyName);
                // Loading by the full GAC name binds the exact version and architecture that was
                // matched.
                assm = Assembly.Load(assemblyName);
                return true;
            }

            _logger?.Information("{caller} Could not load Sap.Data.Hana.v4.5.", _logger?.CallerName());

            assm = null;
            return false;
        }

        /// <summary>
        /// Retrieve the path of the Microsoft.Excel.AdomdClient.dll assembly from the msolap_xl.dll library.
        /// </summary>
        /// <returns>Path of the Microsoft.Excel.AdomdClient library.</returns>
        /// <exception cref="Win32Exception"></exception>
        protected static string RetrieveAdomdClientAssemblyPath()
        {
            // Finds the Excel data-model provider module that is already loaded. It tries the
            // unversioned name first, then the name for the running Excel version, then the 130
            // and 110 names.
            var handle = GetModuleHandle(@"msolap_xl.dll");
            if (handle == IntPtr.Zero)
            {
                // Drops the period from the formatted version. Where the culture uses a period,
                // version 16.0 gives "160" and the module name msolap160_xl.dll.
                var excelVersion = ExcelDnaUtil.ExcelVersion.ToString("0.0").Replace(".", "");
                handle = GetModuleHandle(@"msolap" + excelVersion + "_xl.dll");
            }

            if (handle == IntPtr.Zero)
            {
                handle = GetModuleHandle(@"msolap130_xl.dll");
            }

            if (handle == IntPtr.Zero)
            {
                handle = GetModuleHandle(@"msolap110_xl.dll");
            }

            if (handle == IntPtr.Zero)
            {
                // None of the module names is loaded. The exception carries the error code from
                // the last GetModuleHandle call.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The buffer holds up to 1024 characters.
            var stringBuilder = new StringBuilder(1024);
            if (GetModuleFileName(handle, stringBuilder, stringBuilder.Capacity) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Microsoft.Excel.AdomdClient.dll is expected in the same folder as the provider
            // module that was found.
            return Path.Combine(System.IO.Path.GetDirectoryName(stringBuilder.ToString()), "Microsoft.Excel.AdomdClient.dll");
        }

        /// <summary>
        /// Only a path found through the loaded module is cached. When that lookup throws, the
        /// Office DataModel folders are checked again on every read. If none of those files exist,
        /// the original exception is rethrown.
        /// </summary>
        protected static string ExcelAdomdClientAssemblyPath
        {
            get
            {
                if (m_excelAdomdClientAssemblyPath == null)
                {
                    try
                    {
                        m_excelAdomdClientAssemblyPath = RetrieveAdomdClientAssemblyPath();
                    }
                    catch
                    {
                        // The version is formatted without decimals in the invariant culture, so
                        // 16.0 gives "16" and the folder OFFICE16.
                        var excelVersion = ExcelDnaUtil.ExcelVersion.ToString("0", CultureInfo.InvariantCulture);
                        var path32Bit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), @"microsoft shared\OFFICE" + excelVersion + @"\DataModel\Microsoft.Excel.AdomdClient.dll");
                        var path64Bit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"microsoft shared\OFFICE" + excelVersion + @"\DataModel\Microsoft.Excel.AdomdClient.dll");

                        // The folder that matches the process bitness is preferred. Failing that,
                        // either existing file is accepted, 32-bit first.
                        if (ApplicationInfo.Is32Bit && File.Exists(path32Bit))
                        {
                            return path32Bit;
                        }

                        if (ApplicationInfo.Is64Bit && File.Exists(path64Bit))
                        {
                            return path64Bit;
                        }

                        if (File.Exists(path32Bit))
                        {
                            return path32Bit;
                        }

                        if (File.Exists(path64Bit))
                        {
                            return path64Bit;
                        }

                        throw;
                    }
                }
                return m_excelAdomdClientAssemblyPath;
            }
        }
        private static string m_excelAdomdClientAssemblyPath;

        private void ResolveScintillaAssemblies()
        {
            // Chooses SciLexer32.dll or SciLexer64.dll from the application base directory.
            var moduleName = ApplicationInfo.Is32Bit ? "32" : "64";
            ScintillaNET.Scintilla.SetModulePath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"SciLexer{moduleName}.dll"));
        }

        /// <summary>Notification that the AddIn has updated, not used in C#</summary>
        public override void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>The AddIn is about to disconnect</summary>
        public override void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
        {
            try
            {
                if (WorkbookSet.IsExcelEmbedded())
                {
                    return;
                }
                _logger?.Verbose("OnDisconnection");

                // The resolver is removed first, so no assembly loads are resolved through this
                // instance while it shuts down.
                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;

                // Every disconnect mode unhooks the events and disposes the core before the
                // application reference is dropped, so no later Excel event reaches the add-in.
                OnBeginShutdown(ref custom);
                // The application reference is dropped only after OnBeginShutdown has unhooked
                // events and disposed the core.
                m_oExcelApp = null;
            }
            catch (Exception ex)
            {
                // Unlike OnBeginShutdown, a failure here is logged and then rethrown to Excel.
                _logger?.Error(ex, "OnDisconnection");
                throw;
            }
        }

        /// <summary>New Excel workbook opened, raised by the Application Event</summary>
        /// <param name="Wb">The new Workbook</param>
        [DispId(1565)]
        public void NewWorkbook(Excel.Workbook Wb)
        {
            _logger?.Verbose("Entered NewWorkbook");
            // Without a core, new workbooks are ignored, and nothing creates one here.
            if (_core == null || !RaiseEventForWorkbook(Wb))
            {
                return;
            }
            _logger?.Verbose("Raising NewWorkbook");

            FormExtensions.OnUserInteractionOccurred();
            // Passes true to mark the workbook as newly created. WorkbookOpen passes false for the
            // same check.
            Core.CheckWorkbookOpenOptions(Wb, true);

            WorkbookSet.OpenOptions oOpenOptions;
            // The blacklist check comes last and both outcomes return, so a new workbook never
            // reaches Core.OnWorkbookOpen.
            if (WorkbookSet.IsBlacklisted(Wb, Core.Application.Workbooks, out oOpenOptions))
            {
                return;
            }
        }

        [DispId(1567)]
        public void WorkbookOpen(Excel.Workbook Wb)
        {
            _logger?.Verbose("Entered WorkbookOpen");
            // Reading Core here builds the core if none exists yet, unlike the _core test in the
            // other handlers.
            if (Core == null || !RaiseEventForWorkbook(Wb))
            {
                return;
            }
            _logger?.Verbose("Raising WorkbookOpen");

            FormExtensions.OnUserInteractionOccurred();
            Core.CheckWorkbookOpenOptions(Wb, false);

            WorkbookSet.OpenOptions oOpenOptions;
            if (WorkbookSet.IsBlacklisted(Wb, Core.Application.Workbooks, out oOpenOptions))
            {
                return;
            }

            // Only opened workbooks that pass the filters and are not blacklisted reach the core's
            // open handling.
            Core.OnWorkbookOpen(Wb);
        }

        [DispId(1568)]
        public void WorkbookActivate(Excel.Workbook Wb)
        {
            _logger?.Verbose("Entered WorkbookActivate");
            if (_core != null && RaiseEventForWorkbook(Wb))
            {
                _logger?.Verbose("Raising WorkbookActivate");

                Core.WorkbookActivate(Wb);
            }
            // The ribbon is invalidated on every workbook activation, even when the workbook is
            // filtered out. This lets tab visibility follow the newly active workbook.
            if (m_oMenus != null)
            {
                _logger?.Verbose("WorkbookActivate InvalidateRibbon");

                m_oMenus.InvalidateRibbon();
            }
        }

        [DispId(1554)]
        public void WindowResize(Excel.Workbook Wb, Excel.Window Wn)
        {
            _logger?.Verbose("Entered WindowResize");
            if (_core != null && RaiseEventForWorkbook(Wb))
            {
                _logger?.Verbose("Raising WindowResize");

                Core.WindowResize(Wb, Wn);
            }
        }

        /// <summary>Raised before the Workbook is saved by Excel</summary>
        /// <param name="Wb">The Workbook</param>
        /// <param name="SaveAsUI">Shows if it is a save or a save-as</param>
        /// <param name="Cancel">Set to True to cancel the save</param>
        [DispId(1571)]
        public void WorkbookBeforeSave(Excel.Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            _logger?.Verbose("Entered WorkbookBeforeSave");
            if (_core == null || !RaiseEventForWorkbook(Wb))
            {
                return;
            }

            _logger?.Verbose("Raising WorkbookBeforeSave");
            
            FormExtensions.OnUserInteractionOccurred();

            // The whole save preparation runs inside a safe-locale scope.
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // When screen updating is already off, the handler returns before the try block.
                // In that case IsSaving is not set and the workbook is not prepared.
                if (m_oExcelApp.ScreenUpdating == false)
                {
                    return;
                }

                try
                {
                    _logger?.Verbose("In WorkbookBeforeSave setting screen update off");
                    m_oExcelApp.SetScreenUpdating(false);
                    // Screen updating is turned off and InGridRefresh is flagged around the
                    // preparation. The finally block undoes both.
                    ExcelHideUpdate.InGridRefresh = true;

                    Model.Workbook modelWorkbook = Core.WorkbookSet.GetWorkbook(Wb);

                    // Returning here still runs the finally block. That block turns screen
                    // updating back on and sets IsSaving.
                    if (!modelWorkbook.HasTalmeVioContent)
                    {
                        _logger?.Verbose("In WorkbookBeforeSave - no TalmeVio content");
                        return;
                    }

                    // The active sheet is remembered before preparation so it can be activated
                    // again afterwards.
                    Model.Worksheet activeSheet = Core.WorkbookSet.ActiveSheet;

                    // Records the workbook name before Excel saves, so the new name can be
                    // compared with it after a save-as.
                    modelWorkbook.NameBeforeSave = modelWorkbook.Name;

                    // Application events are suspended while the workbook is changed for saving,
                    // so those changes do not re-enter the sheet handlers.
                    using (new ExcelHideUpdate(Core.Application, SuspendItems.Events))
                    {
                        _logger?.Verbose("In WorkbookBeforeSave preparing workbook");
                        Core.PrepareWorkbookForSave(modelWorkbook);
                    }

                    m_oExcelApp.SetScreenUpdating(false);
                    _logger?.Verbose("In WorkbookBeforeSave restoring active sheet");
                    // Activation may fail when preparation removed the remembered sheet. That
                    // failure is swallowed so the save is not cancelled.
                    try
                    {
                        if (activeSheet != null)
                        {
                            activeSheet.Activate();
                        }
                    }
                    catch
                    {
                        // The active sheet has been deleted!!
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Verbose("In WorkbookBeforeSave setting screen update off in exception handler");
                    m_oExcelApp.SetScreenUpdating(true);
                    // Errors are reported to the user, but Cancel is never set, so Excel goes
                    // ahead with the save either way.
                    Core.ShowErrorMessage(ex);
                }
                finally
                {
                    _logger?.Verbose("In WorkbookBeforeSave setting screen update on in finally");
                    ExcelHideUpdate.InGridRefresh = false;
                    m_oExcelApp.SetScreenUpdating(true);
                    
                    // Set after every pass that entered the try block, including workbooks with no
                    // TalmeVio content.
                    Core.WorkbookSet.IsSaving = true;
                }
            }
        }

        [DispId(2911)]
        public void WorkbookAfterSave(Excel.Workbook Wb, bool success)
        {
            // The security check runs only when Excel reports that the save succeeded.
            if (success)
            {
                Core.CheckSecurity(Wb);
            }
        }

        private bool PowerPivotAddinLoaded()
        {
            try
            {
                object connectionName = "Microsoft.AnalysisServices.Modeler.FieldList";
                // COMAddIns.Item throws when no add-in has that name, which the catch turns into
                // false.
                var comAddin = m_oExcelApp.COMAddIns.Item(ref connectionName);
                return comAddin != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Raise the Worksheet Activate event
        /// </summary>
        /// <param name="Sh"></param>
        [DispId(1561)]
        public void SheetActivate(object Sh)
        {
            _logger?.Verbose("Entered SheetActivate");
            // SheetActivate, SheetDeactivate and SheetCalculate pass the sheet on as a worksheet.
            // RaiseEventForWorksheet has already rejected any sheet that is not one.
            if (_core != null && RaiseEventForWorksheet(Sh))
            {
                _logger?.Verbose("Raising SheetActivate");

                Core.SheetActivate(Sh as Excel.Worksheet);
            }
        }

        /// <summary>
        /// Raise the Worksheet Deactivate event
        /// </summary>
        /// <param name="Sh"></param>
        [DispId(1562)]
        public void SheetDeactivate(object Sh)
        {
            _logger?.Verbose("Entered SheetDeactivate");
            if (_core != null && RaiseEventForWorksheet(Sh))
            {
                _logger?.Verbose("Raising SheetDeactivate");

                Core.SheetDeactivate(Sh as Excel.Worksheet);
            }
        }

        [DispId(1563)]
        public void SheetCalculate(object Sh)
        {
            _logger?.Verbose("Entered SheetCalculate");
            if (_core != null && RaiseEventForWorksheet(Sh))
            {
                _logger?.Verbose("Raising SheetCalculate");

                Core.SheetCalculate(Sh as Excel.Worksheet);
            }
        }

        /// <summary>
        /// Raise the Worksheet change event
        /// </summary>
        /// <param name="Target"></param>
        [DispId(1564)]
        public void SheetChange(object Sh, Excel.Range Target)
        {
            _logger?.Verbose("Entered SheetChange");
            if (_core != null && RaiseEventForWorksheet(Sh))
            {
                _logger?.Verbose("Raising SheetChange");

                Core.SheetChange(Target);
            }
        }

        /// <summary>
        /// Raise the Worksheet Section Change event
        /// </summary>
        /// <param name="Target"></param>
        [DispId(1558)]
        public void SheetSelectionChange(object Sh, Excel.Range Target)
        {
            _logger?.Verbose("Entered SheetSelectionChange");
            if (_core != null && RaiseEventForWorksheet(Sh))
            {
                _logger?.Verbose("Raising SheetSelectionChange");

                Core.SheetSelectionChange(Target);
            }
        }

        /// <summary>
        /// Excel has double clicked on a range
        /// </summary>
        /// <param name="Target">The cell(s) clicked on</param>
        /// <param name="Cancel">Allow Excel to process the double click or stop it from handling it further</param>
        [DispId(1559)]
        public void SheetBeforeDoubleClick(object Sh, Excel.Range Target, ref bool Cancel)
        {
            _logger?.Verbose("Entered SheetBeforeDoubleClick");
            if (_core == null || !RaiseEventForWorksheet(Sh))
            {
                return;
            }
            _logger?.Verbose("Raising SheetBeforeDoubleClick");

            FormExtensions.OnUserInteractionOccurred();
            // When the core handles the double click, Cancel stops Excel's own in-cell editing.
            if (Core.CellDoubleClick(Target))
            {
                Cancel = true; // don't allow anything else to happen
            }
        }

        /// <summary>
        /// Excel has right clicked on a range
        /// </summary>
        /// <param name="Target">The cell(s) clicked on</param>
        [DispId(1560)]
        public void SheetBeforeRightClick(object Sh, Excel.Range Target, ref bool Cancel)
        {
            _logger?.Verbose("Entered SheetBeforeRightClick");
            if (_core == null || !RaiseEventForWorksheet(Sh))
            {
                return;
            }
            _logger?.Verbose("Raising SheetBeforeRightClick");

            // Right clicks are only recorded as user interaction. The context menu itself comes
            // from the ribbon cell-menu callbacks.
            FormExtensions.OnUserInteractionOccurred();
        }

        /// <summary>
        /// Excel has followed a hyperlink
        /// </summary>
        /// <param name="Target">The hyperlink that was followed</param>
        [DispId(1854)]
        public void SheetFollowHyperlink(object Sh, Excel.Hyperlink Target)
        {
            _logger?.Verbose("Entered SheetFollowHyperlink");
            if (_core == null || !RaiseEventForWorksheet(Sh))
            {
                return;
            }
            _logger?.Verbose("Raising SheetFollowHyperlink");

            FormExtensions.OnUserInteractionOccurred();
            Core.ActivateHyperlink();
        }

        /// <summary>Workbook is about to close</summary>
        /// <param name="Wb">The workbook</param>
        /// <param name="Cancel">Set to True to cancel the close</param>
        [DispId(1570)]
        public void WorkbookBeforeClose(Excel.Workbook Wb, ref bool Cancel)
        {
            _logger?.Verbose("Entered WorkbookBeforeClose");
            if (_core == null || !RaiseEventForWorkbook(Wb))
            {
                return;
            }
            _logger?.Verbose("Raising WorkbookBeforeClose");

            FormExtensions.OnUserInteractionOccurred();
            // The core can veto the close, for example by returning true after asking the user.
            // Cancel then keeps the workbook open.
            if (Core.WorkbookBeforeClose(Wb))
            {
                Cancel = true;
            }
        }

        /// <summary>
        /// Check if menu events should be raised for the active workbook
        /// </summary>
        /// <returns></returns>
        private bool RaiseMenuEvent()
        {
            // Menu callbacks are answered only when menus exist and the active workbook passes the
            // same filter as the events.
            if (m_oMenus == null || !RaiseEventForWorkbook(m_oExcelApp.ActiveWorkbook))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if events should be raised for the specified workbook
        /// </summary>
        /// <param name="workbook"></param>
        /// <returns></returns>
        internal static bool RaiseEventForWorkbook(Excel.Workbook workbook)
        {
            try
            {
                // Skips null workbooks, add-ins and workbooks whose names start with PERSONAL.XLS.
                // Unless LoadWhileEmbedded is set, it also skips embedded Excel and workbooks
                // listed as excluded. Blacklisted workbooks are skipped too. The blacklist's open
                // options are discarded here.
                if (workbook == null || workbook.IsAddin || workbook.Name.StartsWith("PERSONAL.XLS") ||
                    (!WorkbookSet.LoadWhileEmbedded && (WorkbookSet.IsExcelEmbedded() || IsPowerPoint(workbook))) ||
                    ExcelExtensions.IsBlacklisted(workbook, out WorkbookSet.OpenOptions openOptions))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                //Just a safety net
                return false;
            }
        }

        /// <summary>
        /// A workbook counts as excluded only when its name equals one of the excluded names
        /// exactly, including case.
        /// </summary>
        private static bool IsPowerPoint(Excel.Workbook workbook)
        {
            return GetExcludedWorkbooks().Contains(workbook.Name);
        }

        private static IEnumerable<string> GetExcludedWorkbooks()
        {
            // The list is read from configuration once and cached in a static, so later changes to
            // the setting are not seen.
            if (_excludedWorkbooks == null)
            {
                string excludedWorkbooks = ConfigurationManager.AppSettings["ExcludedWorkbooks"];

                if (excludedWorkbooks == null)
                {
                    // Without an ExcludedWorkbooks setting, only the single default name is
                    // excluded.
                    _excludedWorkbooks = new string[] { "Chart in Microsoft PowerPoint" };
                }
                else
                {
                    // Entries are split on commas or semicolons and not trimmed. The value "a, b"
                    // yields "a" and " b", and the second one never equals a workbook name without
                    // a leading space.
                    _excludedWorkbooks = excludedWorkbooks.Split(',', ';');
                }
            }

            return _excludedWorkbooks;
        }

        private static IEnumerable<string> _excludedWorkbooks;

        /// <summary>
        /// Check if an event should be raised or not for the workbook associated with the given worksheet 
        /// </summary>
        /// <param name="worksheetObject">This is passed as an object by Excel but is a worksheet</param>
        /// <returns></returns>
        private bool RaiseEventForWorksheet(object worksheetObject)
        {
            // The Core check here uses the property, so this call can create the core.
            if (WorkbookSet.IsExcelEmbedded() || Core == null)
            {
                return false;
            }
            // Excel passes chart sheets through the same events. They fail this cast, so no event
            // is raised for them.
            var worksheet = worksheetObject as Excel.Worksheet;
            if (worksheet == null)
            {
                return false;
            }

            return ExcelHooks.RaiseEventForWorkbook(worksheet.Parent as Excel.Workbook);
        }

        private void HookEvents()
        {
            _logger?.Verbose("HookEvents");
            // Excel's application object acts as a COM connection-point container, and the point
            // for the AppEvents interface is looked up by its GUID.
            UCOMIConnectionPointContainer oConnectionPointContainer = (UCOMIConnectionPointContainer)m_oExcelApp.Application;
            Guid connectionGuid = typeof(Excel.AppEvents).GUID;
            oConnectionPointContainer.FindConnectionPoint(ref connectionGuid, out m_oConnectionPoint);
            // The connection point is looked up on every call, but Advise and the key bindings run
            // only once per core, guarded by EventsHooked.
            if (Core.EventsHooked)
            {
                return;
            }
            // Excel now calls this object's DispId handlers. The cookie is kept for Unadvise.
            m_oConnectionPoint.Advise(this, out m_oCookie);
            // In OnKey syntax, + is Shift and ^ is Ctrl. These lines bind Ctrl+Shift+R, D and P to
            // the named macros.
            m_oExcelApp.OnKey("+^{R}", "XL3RefreshSelectedItem");
            m_oExcelApp.OnKey("+^{D}", "XL3DesignSelectedItem");
            m_oExcelApp.OnKey("+^{P}", "XL3PropertiesSelectedItem");
            Core.EventsHooked = true;
        }

        /// <summary>
        /// Brings the core's active form to the front and focuses it, but only when it is visible.
        /// </summary>
        private void ExcelMessage(IntPtr oPtr)
        {
            if (Core != null && Core.ActiveForm != null)
            {
                if (Core.ActiveForm.Visible)
                {
                    Core.ActiveForm.BringToFront();
                    Core.ActiveForm.Focus();
                }
            }
        }

        private void UnHookEvents()
        {
            _logger?.Verbose("UnHookEvents");
            if (m_oWinMessages != null)
            {
                m_oWinMessages.Stop();
                m_oWinMessages = null;
            }
            if (m_oConnectionPoint != null)
            {
                // Uses the cookie from HookEvents to stop Excel calling this object. The point is
                // then cleared so a repeated call skips this block.
                m_oConnectionPoint.Unadvise(m_oCookie);
                m_oConnectionPoint = null;
                GC.Collect();
            }
        }


        /// <summary>AddIn is now loaded, so we can safely delay load some stuff</summary>
        public override void OnStartupComplete(ref Array custom)
        {
            try
            {
                if (WorkbookSet.IsExcelEmbedded())
                {
                    return;
                }
                _logger?.Debug("OnStartupComplete - about to call HookEvents");
                // Excel events are hooked only here, after startup, so no handler runs before
                // OnConnection has finished building the model.
                HookEvents();
                _logger?.Debug("In OnStartupComplete");
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "OnStartupComplete");
                throw;
            }
        }

        /// <summary>Occurs when host application is about to close</summary>
        public override void OnBeginShutdown(ref Array custom)
        {
            try
            {
                if (WorkbookSet.IsExcelEmbedded())
                {
                    return;
                }
                _logger?.Verbose("OnBeginShutdown");

                // Shutdown reuses Dispose, which unhooks events and disposes the core.
                Dispose();
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "OnBeginShutdown");
                // Eat any exception so that Excel can close gracefully
            }
        }

        /// <summary>Override for the base class function to allow us to load a XML string from memory</summary>
        /// <param name="strID">The Id of the XML requested</param>
        /// <returns>The Addin ribbon assembled from the loaded XMLs</returns>
        public override string GetCustomUI(string strID)
        {
            // An empty string gives Excel no custom ribbon. This happens when Excel is embedded or
            // when the menus have not been created yet.
            if (WorkbookSet.IsExcelEmbedded())
            {
                return "";
            }
            else if (m_oMenus != null)
            {
                return m_oMenus.GetCustomUiXml();
            }
            return "";
        }

        /// <summary>Ribbon button callback</summary>
        /// <param name="control">The Ribbon control</param>
        /// <remarks>Most ribbon item callbacks come through here</remarks>
        public void OnActionCallback(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus == null || Core == null)
                return;
            // Ids starting with mnuSMC go to the core. Every other id goes to the menus together
            // with the control's tag.
            if (control.Id.StartsWith("mnuSMC"))
            {
                // Small Multiple actions
                Core.HandleRibbonButtonPressed(control.Id);
                return;
            }
            m_oMenus.HandleMenuItem(control.Id, control.Tag);
        }

        public void OnCellMenuActionCallback(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus == null || Core == null)
                return;
            m_oMenus.HandleMenuItem(control);
        }

        public void OnToggleCallback(Microsoft.Office.Core.IRibbonControl control, bool Pressed)
        {
            // The toggle, pressed, combo, dropdown and gallery callbacks below do not check for
            // null. They read Core, which builds the core if needed.
            Core.HandleRibbonItemToggle(control.Id, control.Tag, Pressed);
        }

        public string GetMenuContent(Microsoft.Office.Core.IRibbonControl control)
        {
            if (Core == null)
                return null;

            return m_oMenus.GetDynamicMenuContent(control.Id);
        }

        public bool GetPressedCallback(Microsoft.Office.Core.IRibbonControl control)
        {
            return Core.RibbonItemPressed(control.Id, control.Tag);
        }

        public void OnComboChanged(Microsoft.Office.Core.IRibbonControl control, string text)
        {
            Core.HandleRibbonComboChanged(control.Id, text);
        }

        public string GetComboboxText(Microsoft.Office.Core.IRibbonControl control)
        {
            return Core.RibbonComboboxText(control.Id);
        }

        public void OnDropdownChanged(Microsoft.Office.Core.IRibbonControl control, string selectedId, int selectedIndex)
        {
            Core.HandleRibbonComboChanged(control.Id, selectedId);
        }

        public string GetDropdownSelectedItem(Microsoft.Office.Core.IRibbonControl control)
        {
            return Core.RibbonComboboxText(control.Id);
        }

        public int GetGalleryItemCount(Microsoft.Office.Core.IRibbonControl control)
        {
            switch (control.Id)
            {
                // Only the palette gallery has items. Any other gallery id reports zero, so its
                // image and label callbacks are not needed.
                case "mnuSMCColorPalettes":
                    return (m_oMenus.GetPalettesItemCount());

                default:
                    return 0;
            }
        }

        public System.Drawing.Image GetGalleryItemImage(Microsoft.Office.Core.IRibbonControl control, int index)
        {
            switch (control.Id)
            {
                case "mnuSMCColorPalettes":
                    return (m_oMenus.GetPalettesItemImage(index));
            }
            return null;
        }

        public string GetGalleryItemLabel(Microsoft.Office.Core.IRibbonControl control, int index)
        {
            switch (control.Id)
            {
                case "mnuSMCColorPalettes":
                    return (m_oMenus.GetPalettesItemLabel(index));
            }
            return "";
        }

        public void OnGalleryItemSelected(Microsoft.Office.Core.IRibbonControl control, string selectedId, int selectedIndex)
        {
            Core.HandleRibbonGalleryChanged(control.Id, selectedId, selectedIndex);
        }

        public bool OnRibbonButtonGetEnabled(Microsoft.Office.Core.IRibbonControl control)
        {
            if (_core == null || !RaiseMenuEvent())
                return false;

            // Prefixes are tested in order and the first match decides. Any id matching none of
            // them, such as mnuOther, falls back to the grid check.
            if (control.Id.StartsWith("dash"))
                return Core.GetDashboardButtonEnabled(control.Id);
            if (control.Id.StartsWith("entry"))
                return m_oMenus.GetEntryRibbonButtonEnabled(control.Id);
            if (control.Id.StartsWith("grid"))
                return m_oMenus.GetGridRibbonButtonEnabled(control.Id);
            if (control.Id.StartsWith("tbl"))
                return m_oMenus.GetTableRibbonButtonEnabled(control.Id);
            if (control.Id.StartsWith("mnuSMC"))
                return Core.GetSmallMultipleButtonEnabled(control.Id);
            if (control.Id.StartsWith("freestylemnu"))
                return Core.GetFreestyleButtonEnabled(control.Id);
            // The script button is matched by two exact ids, for its menu form and its ribbon
            // form.
            if (control.Id == "mnuExecuteScript" || control.Id == "btnExecuteScript__mnu")
                return m_oMenus.GetExecuteScriptButtonEnabled();
            return m_oMenus.GetGridRibbonButtonEnabled(control.Id);
        }

        public bool GetSmallMultipleRibbonGroupVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            return Core.GetSmallMultipleRibbonGroupVisible(control.Id);
        }

        public bool GetGridRibbonGroupVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            return m_oMenus.GetGridRibbonGroupVisible(control.Id);
        }

        public string OnCellMenuGetCaption(Microsoft.Office.Core.IRibbonControl control)
        {
            if (!RaiseMenuEvent())
            {
                return null;
            }

            return m_oMenus.GetContextMenuItemCaption(control);
        }

        public bool OnCellMenuGetEnabled(Microsoft.Office.Core.IRibbonControl control)
        {
            if (!RaiseMenuEvent())
            {
                return false;
            }

            return m_oMenus.GetContextMenuItemEnabled(control);
        }

        public bool OnRibbonButtonGetVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus == null)
            {
                return false;
            }

            return m_oMenus.GetRibbonButtonVisible(control.Id);
        }

        public bool OnCellMenuGetVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (!RaiseMenuEvent())
            {
                return false;
            }

            return m_oMenus.GetContextMenuItemVisible(control);
        }

        public bool OnDynamicCellMenuGetEnabled(Microsoft.Office.Core.IRibbonControl control)
        {
            if (!RaiseMenuEvent())
            {
                return false;
            }
            // A dynamic cell-menu entry is enabled only when it is enabled in its own right and
            // also has child items.
            if (!m_oMenus.GetContextMenuItemEnabled(control))
            {
                return false;
            }
            return m_oMenus.DynamicCellMenuHasChildren(control);
        }

        public void OnRibbonBookStyleAction(Microsoft.Office.Core.IRibbonControl control, string id, int index)
        {
            // SetStyle reports whether the selected index changed the style, so re-selecting the
            // current style does not refresh anything.
            var styleChanged = WorkbookStyleHelper.Instance.SetStyle(index);
            if (styleChanged)
            {
                // The actual style will not change unless we refresh the workbook - so do it
                Core.RefreshAll(true, true, true, false, false, false);
            }
        }

        public int OnRibbonBookStyleItemCount(Microsoft.Office.Core.IRibbonControl control)
        {
            // Return the number of items 
            return WorkbookStyleHelper.Instance.StyleCount;
        }

        public System.Drawing.Image OnRibbonBookStyleItemImage(Microsoft.Office.Core.IRibbonControl control, int index)
        {
            // Return the item image
            return WorkbookStyleHelper.Instance.GetImage(index);
        }

        public string OnRibbonBookStyleItemLabel(Microsoft.Office.Core.IRibbonControl control, int itemIndex)
        {
            // Return the item label
            return WorkbookStyleHelper.Instance.GetLabel(itemIndex);
        }

        /// <summary>
        /// The grid style gallery has a fixed three items.
        /// </summary>
        public int OnGridRibbonStyleItemCount(Microsoft.Office.Core.IRibbonControl control)
        {
            // Return the number of items 
            return 3;
        }

        /// <summary>
        /// Images are looked up by resource name. Index 0 reads GridStyle0, and the three items use
        /// GridStyle0 to GridStyle2.
        /// </summary>
        public System.Drawing.Image OnGridRibbonStyleItemImage(Microsoft.Office.Core.IRibbonControl control, int index)
        {
            // Return the item image
            return (System.Drawing.Image)Properties.Resources.ResourceManager.GetObject("GridStyle" + index);
        }

        /// <summary>
        /// Labels are just the index as text, for example "2".
        /// </summary>
        public string OnGridRibbonStyleItemLabel(Microsoft.Office.Core.IRibbonControl control, int itemIndex)
        {
            // Return the item label
            return itemIndex.ToString();
        }



        #region Dashboard style buttons

        /// <summary>
        /// Ten dashboard styles are offered once a core is available. Reading Core here builds it
        /// if needed.
        /// </summary>
        public int OnDashRibbonStyleItemCount(Microsoft.Office.Core.IRibbonControl control)
        {
            if (Core != null)
                return 10;
            else
                return 0;
        }

        public System.Drawing.Image OnDashRibbonStyleItemImage(Microsoft.Office.Core.IRibbonControl control, int index)
        {
            if (Core != null)
                return Core.ExcelDashboardHelper.GetStyleImage(control.Id, index);
            else
                return null;
        }

        public string OnDashRibbonStyleItemLabel(Microsoft.Office.Core.IRibbonControl control, int itemIndex)
        {
            if (Core != null)
                return Core.ExcelDashboardHelper.GetStyleLabel(control.Id, itemIndex);
            else
                return "";
        }

        #endregion


        public bool OnGetDashboardGroupVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (Core != null)
                return Core.ExcelDashboardHelper.GetRibbonGroupVisible(control.Id);
            else
                return false;
        }

        public System.Drawing.Image GetImageByKey(string imageKey)
        {
            if (m_oMenus != null)
                return m_oMenus.GetImageByKey(imageKey);
            else
                return null;
        }

        public bool OnDesignerRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus == null || !RaiseMenuEvent())
                return false;

            return m_oMenus.GetDesignerRibbonTabVisible();
        }

        public bool OnDataEntryRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null && RaiseMenuEvent())
            {
                // The computed visibility is also stored on the core, so other code can read it
                // without calling the menus again. The dashboard, grid and small multiple
                // callbacks below do the same.
                Core.DataEntryRibbonVisible = m_oMenus.GetDataEntryRibbonTabVisible();
                return Core.DataEntryRibbonVisible;
            }
            return false;
        }

        public bool OnDashboardRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null && RaiseMenuEvent())
            {
                Core.DashboardRibbonVisible = m_oMenus.GetDashboardRibbonTabVisible();
                return Core.DashboardRibbonVisible;
            }
            return false;
        }

        public bool OnGetDashboardInDesignMode(Microsoft.Office.Core.IRibbonControl control)
        {
            // Unlike the other tab callbacks, this one does not go through RaiseMenuEvent.
            return Core.GetDashboardIsDesignMode();
        }


        public bool OnGridRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null && RaiseMenuEvent())
            {
                Core.GridRibbonVisible = m_oMenus.GetGridRibbonTabVisible();
                return Core.GridRibbonVisible;
            }
            return false;
        }

        public bool OnSmallMultipleRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (_core != null && RaiseMenuEvent())
            {
                Core.IsSmallMultipleRibbonVisible = Core.GetSmallMultipleRibbonVisible();
                return Core.IsSmallMultipleRibbonVisible;
            }
            return false;
        }

        public bool OnTableRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus == null || !RaiseMenuEvent())
                return false;

            return m_oMenus.GetTableRibbonTabVisible();
        }

        public bool OnFreeformRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus == null || !RaiseMenuEvent())
                return false;

            return m_oMenus.GetFreeformRibbonTabVisible();
        }

        public bool OnCubeBuilderRibbonVisible(Microsoft.Office.Core.IRibbonControl control)
        {

            if (m_oMenus == null || !RaiseMenuEvent())
                return false;

            return m_oMenus.OnCubeBuilderRibbonVisible();
        }

        public void OnRibbonLoad(Microsoft.Office.Core.IRibbonUI ribbon)
        {
            // A ribbon load that arrives before OnConnection has created the menus is ignored.
            if (m_oMenus != null)
            {
                m_oMenus.RibbonLoaded(ribbon);
            }
        }

        public string OnGetContent(Microsoft.Office.Core.IRibbonControl control)
        {
            if (!RaiseMenuEvent())
            {
                return "";
            }

            // Selects the dynamic menu XML by control id. Any id not listed here gets the
            // favourites menu.
            if (control.Id == "freestylemnuDrillToLevel")
            {
                return m_oMenus.GetCellMenu_FreestyleDrillToLevel();
            }
            else if (control.Id == "mnuAllGridsAndTables")
            {
                return m_oMenus.GetAllGridsAndTablesRibbonXML();
            }
            else if (control.Id == "mnuAllGrids")
            {
                return m_oMenus.GetAllGridsRibbonXML();
            }
            else if (control.Id == "mnuAllTables")
            {
                return m_oMenus.GetAllTablesRibbonXML();
            }
            else if (control.Id == "mnuAllPivotViews")
            {
                return m_oMenus.GetAllPivotViewsRibbonXML();
            }
            else if (control.Id == "menuformgroupExpandTo")
            {
                return m_oMenus.GetCellMenu_ExpandTo();
            }
            else if(control.Id == "mnuAspectList")
            {
                return m_oMenus.GetAspectList();
            }
            else if (control.Id == "btnExecuteScript__dynmnu")
            {
                return m_oMenus.GetScriptList();
            }
            else
            {
                return m_oMenus.GetFavouritesRibbonXML();
            }
        }

        /// <summary>
        /// Returns an empty menu when the menus do not exist yet. Each drill callback below does
        /// the same. The hierarchy and level variants pass the control's tag to select their
        /// entries.
        /// </summary>
        public string GetCellMenu_DrillToDimensions(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_DrillToDimensions();
            }
            return "";
        }

        public string GetCellMenu_DrillToHierarchies(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_DrillToHierarchies(control.Tag);
            }
            return "";
        }

        public string GetCellMenu_DrillToLevels(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_DrillToLevels(control.Tag);
            }
            return "";
        }

        public string GetCellMenu_DrillAcrossDimensions(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_DrillAcrossDimensions();
            }
            return "";
        }

        public string GetCellMenu_DrillAcrossHierarchies(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_DrillAcrossHierarchies(control.Tag);
            }
            return "";
        }

        public string GetCellMenu_DrillAcrossLevels(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_DrillAcrossLevels(control.Tag);
            }
            return "";
        }

        public string GetCellMenu_GridAnalyse(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_GridAnalyse();
            }
            return "";
        }

        public string GetCellMenu_FreestyleDrillToLevel(Microsoft.Office.Core.IRibbonControl control)
        {
            if (m_oMenus != null)
            {
                return m_oMenus.GetCellMenu_FreestyleDrillToLevel();
            }
            return "";
        }

        /// <summary>
        /// Office calls this through the custom task pane consumer interface with the factory that
        /// is used to create task panes.
        /// </summary>
        public void CTPFactoryAvailable(Microsoft.Office.Core.ICTPFactory CTPFactoryInst)
        {
            TaskPaneFactory.CreateTaskPanes(CTPFactoryInst);
        }


    }
}
