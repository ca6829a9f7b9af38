/*
 * Keeps one model Workbook for each Excel COM workbook in a single Excel application. A model is
 * built the first time any lookup reaches a COM workbook, and it is cached in a dictionary keyed
 * by that COM object. The constructor loads user settings, checks the license, then creates the
 * extension controller. The data engine is built lazily from those settings and from the license's
 * connection rights, and every new workbook model receives it. Registering a book raises
 * NewWorkbook, applies default options, and then either loads the book's saved definitions sheet
 * or applies new-workbook defaults. Some state is static and shared by every instance: the
 * workbook blacklist keyed by open option, the embedding check, the weakly cached license and the
 * DPI factors.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Xml.Serialization;
using TalmeVio.Excel.Licensing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using EXCEL = Microsoft.Office.Interop.Excel;
using CORE = Microsoft.Office.Core;
using TalmeVio.Core.Interop;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Collections;
using Serilog;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// Enumerating the set yields the registered models straight from the workbook dictionary.
    /// After Dispose the instance can't be used, because the application, the dictionary, the data
    /// engine field and the extension controller are all set to null.
    /// </summary>
    public class WorkbookSet : TalmeVio.Model.WorkbookSet, IEnumerable<Workbook>, System.Collections.IEnumerable, IDisposable
    {
        /// <summary>
        /// Maps each Excel COM workbook to its model. The comparer passed in the constructor
        /// decides when two COM references count as the same book. The concrete dictionary type
        /// raises InvalidItemRemoved, which the public event of that name exposes.
        /// </summary>
        private DynamicDictionary<Microsoft.Office.Interop.Excel.Workbook, Workbook> m_oWorkbooks;
        /// <summary>
        /// Holds the cells recorded as unknown, keyed by workbook name. Any book with an entry here
        /// gets a full application recalculation the next time CalculateBookIsUnknownCells runs for
        /// that name.
        /// </summary>
        private Dictionary<String, List<BookUnknownCell>> m_oBookUnknownCells;

        private TalmeVioLogger _logger;

        /// <summary>
        /// Filled by LoadLicense, either directly or through the LicenseCheck getter.
        /// UpdateLicenseStatus and DeactivateSubscription read this field directly, so a license
        /// must have been loaded before either is called.
        /// </summary>
        private TalmeVio.Excel.Licensing.LicenseCheck _licenseCheck;

        /// <summary>
        /// Stores shape positions seen while removing controls, keyed first by GetSheetKey and then
        /// by shape name. The dictionary is created on first use and stays null until a matching
        /// shape with a non-empty position is found.
        /// </summary>
        private Dictionary<string, Dictionary<string, RectangleF>> _loadedPositions;

        /// <summary>
        /// Loads the license on first access. Later reads return the same instance until
        /// LoadLicense or DeactivateSubscription replaces it.
        /// </summary>
        public LicenseCheck LicenseCheck
        {
            get
            {
                if (_licenseCheck == null)
                    LoadLicense();
                return _licenseCheck;
            }
        }

        /// <summary>
        /// Reloads the license only when the SHA-256 hash of the current license file differs from
        /// the one ApplyLicenseSettings stored in user settings. When the hashes match, nothing is
        /// loaded here, and the LicenseCheck getter loads the license on first use instead.
        /// </summary>
        private void CheckLicenseSettings()
        {
            if (GetLicenseHash() != UserSettings.LicenseHash)
                LoadLicense();
        }

        public TalmeVio.Excel.Model.Settings.UserSettings UserSettings { get; private set; }
        public EXCEL.Application Application { get; private set; }

        public IExtensionContext ExtensionContext { get; private set; }

        /// <summary>
        /// Read from ExcelDna on every access. Activate compares this value with 15.0 to decide
        /// whether to bring Excel to the foreground.
        /// </summary>
        public static double ExcelVersion { get { return ExcelDna.Integration.ExcelDnaUtil.ExcelVersion; } }

        public IntPtr Hwnd => new IntPtr(Application.Hwnd);

        public TalmeVio.Excel.Extensions.ExtensionController ExtensionController { get; private set; }

        public override string GetExtensionsDebugInfo()
        {
            return ExtensionController.GetDebugInfo();
        }
        /// <summary>
        /// Created empty in the constructor. Each entry pairs an exception with the time it was
        /// recorded.
        /// </summary>
        public List<Tuple<FormulaQueryExceptionEventArgs, DateTime>> QueryExceptions { get; private set; }

        public List<Tuple<Exception, DateTime>> FunctionExceptions { get; private set; }

        public bool IsSaving { get; set; }
        
        /// <summary>
        /// Serialises the creation of new workbook models, so two threads asking for the same
        /// unregistered book build only one model.
        /// </summary>
        private object _addWorkbookLockObject = new object();

        /// <summary>
        /// Teardown order: settings are saved first, then every COM reference the set holds is
        /// fully released, then the data engine and the extension controller are disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Settings are saved while UserSettings is still intact. Any failure is ignored so
                // that the COM references below are still released.
                SaveSettings();
            }
            catch
            {
            }

            Marshal.FinalReleaseComObject(Application);
            Application = null;

            // Each cached COM workbook key gets FinalReleaseComObject before the dictionary is
            // cleared, so no wrapper keeps an Excel book alive.
            m_oWorkbooks.Keys.ForEach((wb) => Marshal.FinalReleaseComObject(wb));
            m_oWorkbooks.Clear();
            m_oWorkbooks = null;

            DataEngine.Dispose();
            _de = null;

            ExtensionController.Dispose();
            ExtensionController = null;

            // A collect, then a wait for finalizers, then a second collect. Objects whose
            // finalizers ran in the first pass are reclaimed in the second, which lets leftover
            // COM wrappers let go of Excel.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Returns the folder of the executing assembly. It serves as the data engine bin
        /// directory, the provider and extension folder, and the last place searched for a license
        /// file.
        /// </summary>
        public static string GetInstallPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public string AppDataPath { get; set; }
        public string LocalAppDataPath { get; set; }
        private TalmeVio.Data.DataEngine _de;
        /// <summary>
        /// Built once, on first access. A license limited to in-cell charts gets a
        /// DisabledDataEngine instead of a configured one. Otherwise each connection type's
        /// settings are copied from UserSettings before providers are registered, so the providers
        /// see the final settings.
        /// </summary>
        public TalmeVio.Data.DataEngine DataEngine
        {
            get
            {
                if (_de == null)
                {
                    if (!LicenseCheck.IsInCellChartsOnly)
                    {
                        TalmeVio.Data.DataEngine.SetBinDirectory(GetInstallPath());
                        _de = new TalmeVio.Data.DataEngine(Thread.CurrentThread.CurrentCulture);

                        _de.Settings[TalmeVio.Data.ConnectionType.AnalysisServices] = new AnalysisServicesSettings
                        {
                            UseParentChildHierarchyAsDefaultHiererchy = UserSettings.UseParentChildHierarchyAsDefaultHiererchy
                        };
                        _de.Settings[TalmeVio.Data.ConnectionType.PivotTable] = UserSettings.PivotTableSettings;

                        var cubeBuilderSettings =
                            new TalmeVio.Data.AnalysisServices.CubeBuilderSettings
                            {
                                Path = Path.Combine(this.AppDataPath, "PivotViewCache"),
                                TextDriver = UserSettings.PivotDefinitionTextDriver,
                                CheckTextDriverIsRegistered = UserSettings.CheckTextDriverIsRegistered
                            };

                        // A TextDriver entry in the application config file overrides the text
                        // driver from user settings for cube building.
                        if (System.Configuration.ConfigurationManager.AppSettings["TextDriver"] != null)
                        {
                            TalmeVio.Data.TextDrivers driver = Enum.ParseEnum<TalmeVio.Data.TextDrivers>(System.Configuration.ConfigurationManager.AppSettings["TextDriver"]);
                            cubeBuilderSettings.TextDriver = driver;
                        }
                        // One CubeBuilderSettings instance is assigned to both pivot-definition
                        // connection types, so a change made through one entry is seen by the
                        // other.
                        _de.Settings[TalmeVio.Data.ConnectionType.AnalysisServicesPivotDefinition] = _de.Settings[TalmeVio.Data.ConnectionType.AnalysisServicesPivotDefinitionWithParameters] = cubeBuilderSettings;
                        _de.Settings[TalmeVio.Data.ConnectionType.Essbase] = UserSettings.EssbaseSettings;
                        _de.Settings[TalmeVio.Data.ConnectionType.SapHana] =
                            new TalmeVio.Data.AnalysisServices.Settings.SapHanaSettings
                            {
                                LogPath = UserSettings.SapHanaLogPath,
                                UseConnectionPool = UserSettings.SapHanaUseConnectionPool,
                                CloseConnectionPools = UserSettings.SapHanaCloseConnectionPools
                            };

                        _de.Settings[TalmeVio.Data.ConnectionType.TM1] = UserSettings.TM1Settings;

                        _de.Settings[TalmeVio.Data.ConnectionType.Dorrilia] = UserSettings.DorriliaSettings;

                        TalmeVio.Data.DataEngine.UseIndexNameAsCaption = UserSettings.UseIndexNameAsCaption;
                        _de.SapHanaProtocol = UserSettings.SapHanaProtocol;
                        _de.SapBWProtocol = UserSettings.SapBWProtocol;
                        _de.TeradataProtocol = UserSettings.TeradataProtocol;
                        _de.IxneliaProtocol = UserSettings.IxneliaProtocol;
                        _de.AtScaleProtocol = UserSettings.AtScaleProtocol;
                        _de.PowerBiCloudProtocol = UserSettings.PowerBiCloudProtocol;
                        // This flag switches the factory type for that connection type before the
                        // JSON overrides below are applied, so a JSON entry for the same type
                        // takes precedence.
                        if (UserSettings.EssbaseUseTalmeVioXmla)
                            _de.FactoryTypes[TalmeVio.Data.ConnectionType.Essbase] = TalmeVio.Data.XmlaFactoryTypes.TalmeVio;

                        // The JSON is a dictionary from ConnectionType to XmlaFactoryTypes. It is
                        // applied only when the setting is non-empty, and it updates the engine's
                        // factory types in place.
                        if (!UserSettings.DataEngineFactoryTypesJson.IsNullOrEmpty())
                        {
                            var typeOverrides = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<TalmeVio.Data.ConnectionType, TalmeVio.Data.XmlaFactoryTypes>>(UserSettings.DataEngineFactoryTypesJson);
                            _de.UpdateFactoryTypes(typeOverrides);
                        }

                        // The provider options are built after all factory type overrides, so the
                        // registered standard providers use the final protocols and factory types.
                        var providerOptions = new TalmeVio.Data.Providers.DataProviderOptions { Protocols = _de.Protocols };
                        providerOptions.UpdateFactoryTypes(_de.FactoryTypes);
                        TalmeVio.Data.Providers.StandardDataProviders.Initialise(GetInstallPath());
                        TalmeVio.Data.Providers.StandardDataProviders.Register(_de, providerOptions);
                        TalmeVio.Data.DorriliaDataProviders.Register(_de);

                        var connectionTypes = System.Enum.GetValues(typeof(TalmeVio.Data.ConnectionType)).Cast<TalmeVio.Data.ConnectionType>();
                        var relatonalConnections = System.Enum.GetValues(typeof(TalmeVio.Data.RelationalConnectionType)).Cast<TalmeVio.Data.RelationalConnectionType>();

                        // Every ConnectionType and RelationalConnectionType value is checked
                        // against the license with no resolver and username/password
                        // authentication. Each type the license refuses goes into the matching
                        // unlicensed list on the engine.
                        foreach (var ctype in connectionTypes)
                        {
                            if (!LicenseCheck.CanConnect(ctype, TalmeVio.Data.ResolverTypes.None, TalmeVio.Data.AuthenticationTypes.UsernamePassword))
                                _de.UnlicensedConnectionTypes.Add(ctype);
                        }

                        foreach (var ctype in relatonalConnections)
                        {
                            if (!LicenseCheck.CanConnect(ctype, TalmeVio.Data.ResolverTypes.None, TalmeVio.Data.AuthenticationTypes.UsernamePassword))
                                _de.UnlicensedRelationalConnectionTypes.Add(ctype);
                        }

                    }
                    else
                        _de = new TalmeVio.Data.Client.DisabledDataEngine();
                }
                return _de;
            }
        }

        /// <summary>
        /// A new GUID is made for each instance. The constructor pushes it into the logger as the
        /// session property, so every later log entry carries it.
        /// </summary>
        public string SessionId { get; private set; } = Guid.NewGuid().ToString();


        /// <summary>
        /// Set-up order matters here. Settings are loaded before the callback runs, the callback
        /// runs before the license check, and the license check comes before the extension
        /// controller is built. The Excel UI language then fixes ExcelDisplayCulture.
        /// </summary>
        public WorkbookSet(Microsoft.Office.Interop.Excel.Application oApplication, IExtensionContext extensionContext, string appDataPath, string localAppDataPath, Action<WorkbookSet> userSettingsLoaded)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _logger.PushProperty("Client-Session-Id", SessionId);
            _logger.PushProperty("Client-Version", TalmeVio.Reflection.Assembly.GetVersion().ToString());
            _logger.Information("SesionId is {sessionId", SessionId);

            Application = oApplication;
            ExtensionContext = extensionContext;
            AppDataPath = appDataPath;
            LocalAppDataPath = localAppDataPath;
            // The comparer decides whether two COM references are the same workbook, which governs
            // both lookups and the double check in GetWorkbook.
            m_oWorkbooks = new DynamicDisposableDictionary<EXCEL.Workbook, Workbook>(new MSWorkbookComparer());

            UserSettings = new TalmeVio.Excel.Model.Settings.UserSettings();
            UserSettings.AppDataPath = AppDataPath;

            m_oBookUnknownCells = new Dictionary<string, List<BookUnknownCell>>();
            // This is created before settings load and before the license is applied, because
            // ApplyLicenseSettings ANDs its flags into the writeback and SQL design permissions.
            WhiteLabelConfig = new WhiteLabelConfiguration();
            UserSettings.LoadSettings(this);

            // The callback runs after settings load but before CheckLicenseSettings. Anything it
            // changes, such as the white-label flags, is therefore in place when the license
            // settings are applied.
            if (userSettingsLoaded != null)
                userSettingsLoaded(this);

            // After settings are loaded, you can set the license.
            CheckLicenseSettings();
            QueryExceptions = new List<Tuple<FormulaQueryExceptionEventArgs, DateTime>>();
            FunctionExceptions = new List<Tuple<Exception, DateTime>>();
            ExtensionController = new TalmeVio.Excel.Extensions.ExtensionController(GetInstallPath());

            // The UI language ID is turned into a culture; for example, 1033 gives en-US.
            var languageId = Application.LanguageSettings.LanguageID[CORE.MsoAppLanguageID.msoLanguageIDUI];
            ExcelDisplayCulture = new CultureInfo(languageId);
        }

        public WhiteLabelConfiguration WhiteLabelConfig { get; private set; }

        /// <summary>
        /// Both flags start as false. Unless settings loading or the userSettingsLoaded callback
        /// sets them, ApplyLicenseSettings turns off SQL design and writeback whatever the license
        /// allows.
        /// </summary>
        public class WhiteLabelConfiguration
        {
            public bool CanUseWriteback { get; set; }
            /// <summary>A value specifying whether the user can use features requiring SQL-based connections.</summary>
            public bool CanUseRelationalConnections { get; set; }
        }

        public void SaveSettings()
        {
            UserSettings.SaveSettings();
        }

        /// <summary>
        /// GetWorkbook() runs first so there is an active, registered workbook before Excel's
        /// active cell is read. It may add or activate a workbook to get one.
        /// </summary>
        public Range ActiveCell
        {
            get
            {
                GetWorkbook();
                return CreateRange(Application.ActiveCell);
            }
        }

        /// <summary>
        /// When the selection is not a Range (a shape or chart, for example), the `as` cast gives
        /// null and GetRange returns null.
        /// </summary>
        public Range SelectedRange
        {
            get
            {
                GetWorkbook();
                Range oRet = GetRange(Application.Selection as Microsoft.Office.Interop.Excel.Range);
                return oRet;
            }
        }

        /// <summary>
        /// Returns null when there is no active cell. Reading ActiveCell still makes sure a
        /// workbook is active and registered.
        /// </summary>
        public Worksheet ActiveSheet
        {
            get
            {
                var oRange = ActiveCell;
                if (oRange != null)
                    return oRange.Worksheet;
                return null;
            }
        }

        public Workbook GetWorkbook(EXCEL.Worksheet oSheet)
        {
            return GetWorkbook((Microsoft.Office.Interop.Excel.Workbook)oSheet.Parent);
        }

        public Workbook GetWorkbook(EXCEL.Range oRange)
        {
            return GetWorkbook((Microsoft.Office.Interop.Excel.Workbook)oRange.Worksheet.Parent);
        }

        /// <summary>
        /// Unlike CreateRange, this builds the range through Range.CreateRange from the owning
        /// workbook model, registering that workbook if needed.
        /// </summary>
        public Range GetRange(EXCEL.Range oRange)
        {
            if (oRange == null)
                return null;
            return Range.CreateRange(GetWorkbook(oRange), oRange);
        }

        /// <summary>
        /// Adds a calculated member to the workbook's session calculations for this connection and
        /// registers it with the data engine. It returns false, with a null uniqueName, when a
        /// member with the same cubeless calculated name already exists.
        /// </summary>
        public bool TryAddSessionCalc(Workbook oWorkbook, TalmeVio.Data.Connection oConnection, string strCaption, string strExpression, string strParent, string strHierarchyUniqueName, string strFormat, out string uniqueName)
        {
            var sessionCalcs = oWorkbook.SessionCalculations[oConnection];

            // The collection for this connection is created and attached on first use. It stays
            // attached even if the member below turns out to be a duplicate.
            if (sessionCalcs == null)
            {
                sessionCalcs = new TalmeVio.Data.ReportDefinition.SessionCalculationCollection(oConnection);
                oWorkbook.SessionCalculations.Add(sessionCalcs);
            }

            var newMember = sessionCalcs.CreateSessionMember();

            newMember.Caption = strCaption;
            newMember.Expression = strExpression;
            newMember.ParentUniqueName = strParent;
            newMember.HierarchyUniqueName = strHierarchyUniqueName;
            newMember.Visible = true;
            if (!string.IsNullOrEmpty(strFormat))
                newMember.FormatString = strFormat;

            // Check member isn't already defined.
            if (sessionCalcs.Any(existingCalc => existingCalc is TalmeVio.Data.ReportDefinition.SessionMember asMember && string.Equals(asMember.GetCubelessCalculatedUniqueName(), newMember.GetCubelessCalculatedUniqueName(), StringComparison.InvariantCultureIgnoreCase)))
            {
                // Names are compared with an invariant, case-insensitive comparison, so two names
                // that differ only in letter case count as the same member. In that case the new
                // member is neither added nor registered.
                uniqueName = null;
                return false;
            }

            // The member is added to the workbook's collection first and then registered with the
            // engine. The name returned is the one the engine was given.
            sessionCalcs.Add(newMember);
            DataEngine.RegisterCalcMember(oConnection, newMember);
            uniqueName = newMember.GetCubelessCalculatedUniqueName();
            return true;
        }

        /// <summary>
        /// Makes sure a workbook is active before returning the model for the active workbook. If
        /// no workbook is open, a new blank one is added and activated; otherwise the first one is
        /// activated.
        /// </summary>
        public Workbook GetWorkbook()
        {
            if (this.Application.ActiveWorkbook == null)
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    if (Application.Workbooks.Count == 0)
                        Application.Workbooks.Add(Type.Missing).Activate();
                    else
                    {
                        try
                        {
                            Application.Workbooks[1].Activate();
                        }
                        catch (COMException comEx) when (comEx.HResult == unchecked((int)0x800A03EC))
                        {
                            // If activating the first book fails with this COM error, the model
                            // for the last open workbook is returned without activating it. With
                            // no workbooks left, the error is rethrown.
                            if (Application.Workbooks.Count > 0)
                            {
                                var workbook = Application.Workbooks[Application.Workbooks.Count];
                                return GetWorkbook(workbook);
                            }
                            throw;
                        }
                    }
                }
            }

            return GetWorkbook(this.Application.ActiveWorkbook);
        }

        /// <summary>
        /// Searches only the registered models, comparing names exactly and case-sensitively. It
        /// never registers a book and returns null when nothing matches.
        /// </summary>
        public Workbook GetWorkbook(string WorkbookName)
        {
            return m_oWorkbooks.Values.FirstOrDefault(wb => wb.Name == WorkbookName);
        }

        /// <summary>
        /// Subscriptions go straight to the workbook dictionary's InvalidItemRemoved event; this
        /// class keeps no handler list of its own.
        /// </summary>
        public event EventHandler InvalidWorkbookRemoved
        {
            add
            {
                m_oWorkbooks.InvalidItemRemoved += value;
            }
            remove
            {
                m_oWorkbooks.InvalidItemRemoved -= value;
            }
        }
        /// <summary>
        /// These static hooks are shared by every instance and are passed unchanged to each
        /// workbook's AfterWorkbookLoad when definitions are loaded.
        /// </summary>
        public static Action<Workbook> DoResolveExternalConnections { get; set; }

        public static IConnectionCallbacks ConnectionCallbacks { get; set; }

        public Action<string> HandleInvalidFormatBook { get; set; }
        /// <summary>
        /// For a book whose definitions are not loaded, this hook is invoked without a null check.
        /// It must therefore be assigned before such a book is registered.
        /// </summary>
        public static Action<Microsoft.Office.Interop.Excel.Workbook> DoCheckWorkbookSecurity { get; set; }

        public Func<int> GetXmlBackupAction { get; set; }

        public class NewWorkbookEventArgs : EventArgs
        {
            public Workbook Workbook { get; private set; }

            internal NewWorkbookEventArgs(Workbook wb)
            {
                this.Workbook = wb;
            }
        }

        public event EventHandler<NewWorkbookEventArgs> NewWorkbook;
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe on another thread between the
        /// null check and the call can't cause a null invocation.
        /// </summary>
        protected void OnNewWorkbook(Workbook wb)
        {
            EventHandler<NewWorkbookEventArgs> evhand = NewWorkbook;
            if (evhand != null)
                evhand(this, new NewWorkbookEventArgs(wb));
        }


        /// <summary>
        /// Check if an excel workbook that has not yet been added to this instance of WorkbookSet is currently being added.
        /// </summary>
        /// <param name="oWB">The excel workbook</param>
        /// <returns>False if the workbook has been added. True if it's currently being added.</returns>
        public bool IsCurrentlyAddingWorkbook(Microsoft.Office.Interop.Excel.Workbook oWB) { return oWB == _currentlyAddingWorkbook; }
        /// <summary>
        /// Holds the COM workbook while its model is being built, raised and given defaults. It is
        /// reset in a finally block, so it is null again even if construction throws.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook _currentlyAddingWorkbook;

        /// <summary>
        /// Returns the cached model, or builds and registers one. The key is checked once without
        /// the lock and again inside it, so only the first caller builds the model. Registration
        /// builds the model, raises NewWorkbook, applies defaults, stores it, and then loads
        /// definitions or new-book defaults and recalculates unknown cells.
        /// </summary>
        public Workbook GetWorkbook(Microsoft.Office.Interop.Excel.Workbook oWB)
        {
            if (oWB == null)
                return null;

            Workbook wb;

            if (!m_oWorkbooks.TryGetValue(oWB, out wb))
            {
                lock (_addWorkbookLockObject)
                {
                    if (!m_oWorkbooks.TryGetValue(oWB, out wb))
                    {
                        CultureInfo locale = Thread.CurrentThread.CurrentCulture;
                        // A ForceLocale setting replaces the thread culture for the new model. If
                        // the name is not a valid culture, the error message is shown and the
                        // current thread culture is kept.
                        if (!string.IsNullOrEmpty(UserSettings.ForceLocale))
                        {
                            try
                            {
                                locale = CultureInfo.CreateSpecificCulture(UserSettings.ForceLocale);
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Forms.MessageBox.Show(ex.Message);
                            }
                        }

                        using (ExcelSafeLocale.BeginSafeLocale())
                        {
                            try
                            {
                                _currentlyAddingWorkbook = oWB;
                                wb = new Workbook(oWB, DataEngine, locale, TalmeVio.Resources.TextResources.LangID, ExtensionContext);

                                OnNewWorkbook(wb);
                                UpdateOptionsToDefaults(wb);
                                // The model is stored only after NewWorkbook handlers and the
                                // default options have run. Until then, IsCurrentlyAddingWorkbook
                                // is the way to recognise this book.
                                m_oWorkbooks[oWB] = wb;
                            }
                            finally
                            {
                                _currentlyAddingWorkbook = null;
                            }

                            // The definitions sheet is looked up after the model is stored. Sheets
                            // are matched by exact name, so a renamed sheet counts as missing.
                            EXCEL.Worksheet oSheet = GetExcelSheet(oWB, "@@TALMEVIODEFS@@");
                            ExtensionController.NewWorkbook(wb);
                            // Saved definitions load only when the sheet exists and the license is
                            // valid. The else branch therefore also runs when the sheet exists but
                            // the license is not valid.
                            if (oSheet != null && LicenseCheck.IsValid)
                            {
                                wb.AfterWorkbookLoad(oSheet, LicenseCheck.CanUseOwnData, GetSampleConnection(), DoResolveExternalConnections, ConnectionCallbacks, DoCheckWorkbookSecurity, GetXmlBackupAction);
                            }
                            else
                            {
                                oSheet = GetExcelSheet(oWB, "@@XL3REPORTDEFS@@");

                                // The flag is true when the other definitions sheet's used range
                                // has more than one cell. A used range of A1 alone gives false;
                                // A1:B2, with four cells, gives true.
                                if (oSheet != null)
                                    wb.IsUnconvertedV5 = oSheet.UsedRange.Count > 1;

                                // New-workbook defaults apply only when the other definitions
                                // sheet is missing as well. When it exists, only the defaults
                                // applied during construction remain.
                                if (oSheet == null)
                                    UpdateOptionsToNewWorkbookDefaults(wb);

                                DoCheckWorkbookSecurity(oWB);
                                wb.FireIWorkbookOnOpen();
                            }

                            try
                            {
                                // A COM failure while recalculating unknown cells is logged and
                                // does not stop registration; the model is still returned.
                                CalculateBookIsUnknownCells(wb);
                            }
                            catch (COMException comException)
                            {
                                _logger.Error(comException, "{caller} failed running {calcfn}", _logger.CallerName(), nameof(CalculateBookIsUnknownCells));
                            }
                        }
                    }
                }
            }
            return wb;
        }

        /// <summary>
        /// Registers the workbook if needed, then validates its connections with the static
        /// ConnectionCallbacks. Nothing happens when Wb is null.
        /// </summary>
        public void UpdateAndValidateConnections(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            var model = GetWorkbook(Wb);
            if (model != null)
                model.UpdateAndValidateConnections(ConnectionCallbacks);
        }

        /// <summary>
        /// Runs RemoveSheetUserControls on every worksheet, without forcing deletion, and then
        /// restores the book's Saved flag.
        /// </summary>
        public void RemoveAllUserControls(EXCEL.Workbook Wb, bool JustHide)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // The Saved flag is captured first and restored in finally. Hiding or deleting
                // shapes then does not leave the book marked as changed, even if a sheet throws.
                var saved = Wb.Saved;
                try
                {
                    foreach (EXCEL.Worksheet sheet in Wb.Worksheets)
                        RemoveSheetUserControls(sheet, JustHide, false);
                }
                finally
                {
                    // Forces a collection so the runtime can release the COM wrappers created
                    // while enumerating sheets and shapes.
                    GC.Collect();
                    if (Wb.Saved != saved)
                        Wb.Saved = saved; //set it back to as it was before we made UI changes! remove, etc.
                }
            }
        }

        public void ClearLoadedPositions()
        {
            _loadedPositions?.Clear();
        }

        /// <summary>
        /// The key joins the workbook's FullName and the sheet name with a slash. For an unsaved
        /// book named Book1 and its sheet Sheet1 the key is "Book1/Sheet1". If Parent is not a
        /// workbook, the key starts with "/".
        /// </summary>
        private string GetSheetKey(EXCEL.Worksheet sh)
        {
            return (sh.Parent as EXCEL.Workbook)?.FullName + "/" + sh.Name;
        }

        /// <summary>
        /// A later position for the same sheet and shape name overwrites the earlier one.
        /// </summary>
        private void AddLoadedPosition(EXCEL.Worksheet sh, string name, RectangleF position)
        {
            if (_loadedPositions == null)
                _loadedPositions = new Dictionary<string, Dictionary<string, RectangleF>>();

            var key = GetSheetKey(sh);
            Dictionary<string, RectangleF> sheetData;
            if (!_loadedPositions.TryGetValue(key, out sheetData))
            {
                sheetData = new Dictionary<string, RectangleF>();
                _loadedPositions.Add(key, sheetData);
            }

            sheetData[name] = position;
        }

        /// <summary>
        /// Returns RectangleF.Empty when nothing is stored for this shape name on this sheet.
        /// Callers can test IsEmpty, because only non-empty positions are ever stored.
        /// </summary>
        public RectangleF TryGetLoadedPosition(string name, EXCEL.Worksheet sh)
        {
            if (_loadedPositions != null)
            {
                var key = GetSheetKey(sh);
                if (_loadedPositions.ContainsKey(key))
                {
                    var sheetData = _loadedPositions[key];
                    if (sheetData.ContainsKey(name))
                        return sheetData[name];
                }
            }
            return RectangleF.Empty;
        }
        /// <summary>
        /// Makes two passes. The first collects matching shapes and records their positions; the
        /// second hides or deletes them. Acting in a separate pass means the Shapes collection is
        /// not changed while it is being enumerated.
        /// </summary>
        public void RemoveSheetUserControls(EXCEL.Worksheet oSh, bool JustHide, bool blnAlwaysDelete)
        {
            // remove all user interface shapes
            List<object> oControls2Delete = new List<object>();
            foreach (var shapeObj in oSh.Shapes)
            {
                if (shapeObj is EXCEL.Shape)
                {
                    var shape = (EXCEL.Shape)shapeObj;
                    string strName = shape.Name;
                    string altText = null;
                    var position = RectangleF.Empty;

                    try
                    {
                        // Reading AlternativeText can throw for some shapes. In that case the text
                        // counts as missing, and only the name prefixes can match.
                        altText = shape.AlternativeText;
                    }
                    catch
                    {
                        altText = null;
                    }

                    try
                    {
                        position = new RectangleF(shape.Left, shape.Top, shape.Width, shape.Height);
                    }
                    catch
                    {
                        position = RectangleF.Empty;
                    }

                    // add it to our list for deletion or hidden
                    if (                 strName.StartsWith("TalmeVio.Excel.UserInterface.DimensionLabel") 
                        || strName.StartsWith("ExcelSmallMultiple"     )
                        || strName.StartsWith("ExcelMap"               )
                        || strName.StartsWith("ExcelDimensionSlicer"   )
                        || strName.StartsWith("ExcelTreemap"           )
                        || strName.StartsWith("ExcelPager"             )
                        || strName.StartsWith("TalmeVioHostControl"     )
                        || (!string.IsNullOrEmpty(altText) && altText.StartsWith("XL3GRIDLABEL")))
                    {
                        // A shape matches on any listed name prefix or on its alternative text
                        // prefix. Its position is recorded only if it is not empty, which means a
                        // positive width and height.
                        oControls2Delete.Add(shapeObj);
                        if (!position.IsEmpty)
                            AddLoadedPosition(oSh, strName, position);
                    }
                }
            }

            // now delete or hide them
            foreach (var shapeObj in oControls2Delete)
            {
                if (shapeObj is EXCEL.Shape)
                {
                    EXCEL.Shape oShape = (EXCEL.Shape)shapeObj;

                    // Shapes whose embedded object can't be reached are always deleted. Other
                    // shapes are hidden when JustHide is set. When JustHide is not set, they are
                    // deleted only if already hidden or narrower or shorter than one point.
                    bool deleteForReal = blnAlwaysDelete;
                    if (!GetShapeObjectsAccessible(oShape))
                        deleteForReal = true;

                    // Worked example: PrepareWorkbookForPublishing calls RemoveAllUserControls
                    // with JustHide true, which hides a visible, accessible control. Its second
                    // call, with false, then finds the control hidden and deletes it. Inaccessible
                    // controls are already gone after the first call.
                    if (JustHide && !deleteForReal)
                        oShape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    else if (deleteForReal || oShape.Visible == Microsoft.Office.Core.MsoTriState.msoFalse || oShape.Height < 1 || oShape.Width < 1)
                        oShape.Delete();

                }
            }

        }

        /// <summary>
        /// Treats a shape as accessible only when its DrawingObject casts to OLEObject and its
        /// Object can be read. Any exception, including a failed cast for a non-OLE shape, gives
        /// false, and such a shape is then always deleted. DebuggerStepThrough stops the debugger
        /// from stepping into the expected exceptions.
        /// </summary>
        [DebuggerStepThrough]
        private static bool GetShapeObjectsAccessible(EXCEL.Shape oShape)
        {
            try
            {
                var foo = ((EXCEL.OLEObject)oShape.DrawingObject).Object;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hiding first and then removing deletes every matching control shape, as traced in
        /// RemoveSheetUserControls. After that, the used range of each repeater sheet is cleared.
        /// </summary>
        public void PrepareWorkbookForPublishing(Workbook workbook, Microsoft.Office.Interop.Excel.Workbook oExcelWorkbook)
        {
            RemoveAllUserControls(oExcelWorkbook, true);
            RemoveAllUserControls(oExcelWorkbook, false);

            foreach (var repeaterSheetDef in workbook.Worksheets.Where(w => w.IsRepeater))
            {
                // A repeater definition with no Excel sheet of that name, or any failure while
                // clearing, is skipped silently so the rest are still processed.
                try
                {
                    var ws = oExcelWorkbook.Worksheets[repeaterSheetDef.Name] as EXCEL.Worksheet;
                    ws.UsedRange.Clear();
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Runs for every new model, whether or not the book has saved definitions. It copies the
        /// formula options XML from user settings inside an UnknownElementReader scope built on the
        /// workbook's ReadCustomXml, then sets three permissions to fixed values.
        /// </summary>
        private void UpdateOptionsToDefaults(Workbook wb)
        {
            using (new UnknownElementReader(wb.ReadCustomXml))
                wb.FormulaOptions.Xml = UserSettings.FormulaOptions.Xml;

            wb.IgnoreMultiMembersForAvailableActions = UserSettings.DefaultActionsIgnoreMulti;
            wb.Permissions.IsAllowed[TalmeVio.Model.BookPermissions.OverrideTotalForPageEdgeOnly] = TalmeVio.Model.PermissionAllowed.Denied;
            wb.Permissions.IsAllowed[TalmeVio.Model.BookPermissions.AllowSelectDimensionFromPageSlicer] = TalmeVio.Model.PermissionAllowed.Allowed;
            wb.Permissions.IsAllowed[TalmeVio.Model.BookPermissions.AllowResizeDimensionSlicer] = TalmeVio.Model.PermissionAllowed.Allowed;
        }

        /// <summary>
        /// Applied only to books with neither definitions sheet, on top of the defaults from
        /// UpdateOptionsToDefaults.
        /// </summary>
        private void UpdateOptionsToNewWorkbookDefaults(Workbook wb)
        {
            wb.FormulaOptions.WhereClauseUseExisting = false;

            wb.Permissions.IsAllowed[TalmeVio.Model.BookPermissions.AllowSelectDimensionFromDimensionSlicer] = TalmeVio.Model.PermissionAllowed.Allowed;

            wb.AllowFormatToOverride = true;

        }

        #region Helpers for internal use

        /// <summary>
        /// Uses Excel's active cell, so this resolves through the EXCEL.Range overload and returns
        /// null when there is no active cell.
        /// </summary>
        public Worksheet GetWorksheet()
        {
            return GetWorksheet(Application.ActiveCell);
        }

        /// <summary>
        /// Registers the owning workbook if needed, then asks that model for the sheet's model.
        /// </summary>
        public Worksheet GetWorksheet(EXCEL.Worksheet oWorksheet)
        {
            if (oWorksheet == null)
                return null;
            return GetWorkbook(oWorksheet).GetWorksheet(oWorksheet);
        }

        public Worksheet GetWorksheet(EXCEL.Range oRange)
        {
            if (oRange == null)
                return null;
            return GetWorkbook(oRange).GetWorksheet(oRange.Worksheet);
        }

        #endregion Helpers for internal use

        /// <summary>
        /// Builds the model range through the model worksheet, registering the workbook if needed.
        /// Returns null for a null range.
        /// </summary>
        public Range CreateRange(EXCEL.Range range)
        {
            if (range == null)
                return null;
            return new Range(GetWorksheet(range), range);
        }

        public TalmeVio.Model.Grid AddGrid(Range oRange, TalmeVio.Data.ReportDefinition.Report oReport)
        {
            return AddGrid(oRange, oReport, true);
        }

        public TalmeVio.Model.Grid AddGrid(Range oRange, TalmeVio.Data.ReportDefinition.Report oReport, bool blnDrawGrid)
        {
            TalmeVio.Model.Grid oGrid = new TalmeVio.Model.Grid();
            oGrid.Report = oReport;
            AddGrid(oRange, oGrid, blnDrawGrid);
            return oGrid;
        }

        public void AddGrid(Range oRange, TalmeVio.Model.Grid oGrid)
        {
            //Call with Draw Grid Param
            AddGrid(oRange, oGrid, true);
        }

        /// <summary>
        /// Makes sure the format sheet exists before the grid is added, places the grid at the
        /// range's top-left cell, and draws it only when asked.
        /// </summary>
        public void AddGrid(Range oRange, TalmeVio.Model.Grid oGrid, bool blnDrawGrid)
        {
            Worksheet oSheet = oRange.Worksheet;
            Workbook oWB = oSheet.Workbook;

            EnsureFormatSheetExists(oWB);

            // Column goes in X and row in Y, so a range starting at C5 gives Point(3, 5).
            oGrid.Position = new System.Drawing.Point(oRange.Column, oRange.Row);

            oSheet.Grids.Add(oGrid);

            if (blnDrawGrid)
                oWB.RefreshGrid(oGrid);
        }

        /// <summary>
        /// Finds a grid positioned exactly at the range's top-left location. It returns null when
        /// the range is null or TryGetGrid finds nothing.
        /// </summary>
        public TalmeVio.Model.Grid GetGrid(Range oRange)
        {
            TalmeVio.Model.Grid oGrid = null;
            if (oRange != null)
                oRange.Worksheet.TryGetGrid(oRange.Location, out oGrid);
            return oGrid;
        }

        /// <summary>
        /// Returns the first grid, in Grids order, whose outer rectangle contains the range's
        /// location. When grids overlap, the earlier one wins.
        /// </summary>
        public TalmeVio.Model.Grid GetGridFromOuterRectangle(Range oRange)
        {
            Worksheet oSheet = oRange.Worksheet;
            System.Drawing.Point oPnt = oRange.Location;

            if (oSheet.Grids.Count > 0)
            {
                foreach (TalmeVio.Model.Grid oGrid in oSheet.Grids)
                {
                    if (oGrid.OuterRectangle.Contains(oPnt))
                        return oGrid;
                }
            }
            return null;
        }

        /// <summary>
        /// Works like GetGrid, but for tables, and returns whatever TryGetTable leaves in its out
        /// value.
        /// </summary>
        public TalmeVio.Model.Table GetTable(Range oRange)
        {
            if (oRange == null)
                return null;
            TalmeVio.Model.Table c;
            oRange.Worksheet.TryGetTable(oRange.Location, out c);
            return c;
        }
        public string GetFormatFileName()
        {
            return UserSettings.FormatFile;
        }

        /// <summary>
        /// Derives the rules file path from the format file path by calling ReplaceLast with an
        /// ordinal comparison. It swaps the format file's name, without its extension, for the
        /// fixed business-rule name.
        /// </summary>
        public string GetBusinessRuleFileName()
        {
            var formatPath = GetFormatFileName();
            var formatName = Path.GetFileNameWithoutExtension(formatPath);
            return formatPath.ReplaceLast(formatName, "BusinessRuleSheet", StringComparison.Ordinal);
        }


        /// <summary>
        /// Sets the spreadsheet filename with the grid formatting options.
        /// </summary>
        /// <param name="fileName">Fully qualified file name, starting with drive letter and path.</param>
        public void SetFormatFileName(string fileName)
        {
            UserSettings.FormatFile = fileName;
        }

        /// <summary>
        /// Only the Worksheets collection is searched, so chart sheets are never found. The name
        /// comparison is exact and case-sensitive, so "sheet1" does not match a sheet named
        /// "Sheet1".
        /// </summary>
        public EXCEL.Worksheet GetExcelSheet(EXCEL.Workbook oWB, string strSheetName)
        {
            // search existing sheets if exists
            EXCEL.Worksheet oSheet = null;
            foreach (EXCEL.Worksheet tmpSheet in oWB.Worksheets)
            {
                if (tmpSheet.Name == strSheetName)
                {
                    oSheet = tmpSheet;
                    break;
                }
            }

            return oSheet;
        }

        /// <summary>
        /// Creating the sheet changes which sheet is active, so the active cell is captured first
        /// and reactivated afterwards. Nothing happens when a sheet with the format name already
        /// exists.
        /// </summary>
        public override void EnsureFormatSheetExists(TalmeVio.Model.Workbook oWB)
        {
            if (oWB.Worksheets.FirstOrDefault(ws => ws.Name == "TalmeVioFormats") == null)
            {
                Range oActiveCell = ActiveCell;
                UpdateFormatSheet((Workbook)oWB);
                oActiveCell.Worksheet.Activate();
                oActiveCell.Activate();
            }
        }

        /// <summary>
        /// Works like EnsureFormatSheetExists, but for the business rules sheet, loaded from the
        /// default rules file path.
        /// </summary>
        public override void EnsureBusinessRuleSheetExists(TalmeVio.Model.Workbook oWB)
        {
            var wb = (Workbook)oWB;
            if (wb.Worksheets.FirstOrDefault(ws => ws.Name == "TalmeVioBusinessRules") == null)
            {
                Range oActiveCell = ActiveCell;
                UpdateBusinessRuleSheet(wb, null, null);
                oActiveCell.Worksheet.Activate();
                oActiveCell.Activate();
            }
        }

        /// <summary>
        /// Migrates custom formatting to a fresh format sheet. The old formats are read from a
        /// renamed copy, a new sheet is loaded from the format file, and the book's formats are
        /// refreshed before the old ones are copied across. Refreshing first is what makes the new
        /// sheet's ranges available through GridFormats.
        /// </summary>
        public void UpgradeFormatSheet(Workbook oWB)
        {
            // Create a copy of the old format sheet so we can get get some info out of it
            var oOldFmtSheet = (Worksheet)oWB.CreateFormatSheet();
            oOldFmtSheet.Name = "@@TALMEVIOOLDFORMATSHEET@@";

            // Get the info from the old sheet
            var oOldFormats = new TalmeVio.Model.GridFormats(oWB);
            oOldFormats.UpdateFormats(oOldFmtSheet);

            // Update the sheet with the new format info
            UpdateFormatSheet(oWB);

            // Update the book's formats
            oWB.UpdateFormats();

            // Apply the changes from the old format sheet
            foreach (TalmeVio.Model.GridFormatType oType in System.Enum.GetValues(typeof(TalmeVio.Model.GridFormatType)))
            {
                // A format type is copied only when it has a range in both the old and the new
                // formats. Types present on just one side keep whatever the new sheet has.
                TalmeVio.Model.Range oOldRng = oOldFormats.GetCellFormatRange(oType);
                if (oOldRng != null)
                {
                    TalmeVio.Model.Range oNewRng = oWB.GridFormats.GetCellFormatRange(oType);
                    if (oNewRng != null)
                        oNewRng.Format(oOldRng);
                }
            }

            // Apply the slice highlights from the old format sheet to the new sheet
            foreach (TalmeVio.Model.GridSliceHighlight oSliceHighlight in oOldFormats.GridSliceHighlights)
                oWB.GridFormats.AddSliceHighlight(oSliceHighlight.GridName, oSliceHighlight.DimensionList, oSliceHighlight.MemberList, oSliceHighlight.MemberFormat, oSliceHighlight.DataFormat, true);
        }

        /// <summary>
        /// The format sheet is loaded from the configured format file and hidden if the
        /// HideFormatSheet setting is on.
        /// </summary>
        public void UpdateFormatSheet(Workbook oWB, string sourceSheet = null)
        {
            UpdateTalmeVioSheet(oWB, sourceSheet, "format", () => oWB.CreateFormatSheet(), GetFormatFileName(), UserSettings.HideFormatSheet);
        }

        /// <summary>
        /// A null or empty path falls back to GetBusinessRuleFileName. A rules sheet is never
        /// hidden.
        /// </summary>
        public void UpdateBusinessRuleSheet(Workbook oWB, string sourceSheet = null, string path = null)
        {
            if (String.IsNullOrEmpty(path))
            {
                path = GetBusinessRuleFileName();
            }
            UpdateTalmeVioSheet(oWB, sourceSheet, "rules", () => oWB.CreateBusinessRuleSheet(), path, false);
        }

        /// <summary>
        /// Creates a blank sheet, copies every cell from a sheet of the source file into it, closes
        /// the source without saving, and writes the source file's last-write time into cell H1.
        /// Every exception is swallowed at the outer level, so callers learn of failures only
        /// through HandleInvalidFormatBook.
        /// </summary>
        private void UpdateTalmeVioSheet(Workbook oWB, string sourceSheet, string logDescription, Func<TalmeVio.Model.Worksheet> createBlankSheet, string loadFromPath, bool hideNewSheet)
        {
            try
            {
                using (ExcelHideUpdate oHide = new ExcelHideUpdate(Application))
                {
                    using (ExcelSafeLocale.BeginSafeLocale())
                    {
                        _logger.Debug("About to use {logDescription} file", logDescription);

                        // Get the blank sheet
                        Worksheet oBlankSheet = (Worksheet)createBlankSheet();

                        Worksheet origin_sheet = (Worksheet)oWB.ActiveWorksheet;
                        try
                        {
                            // The blank sheet is activated only so that gridlines can be turned
                            // off in the active window, because DisplayGridlines applies to the
                            // sheet the window shows. The original sheet is reactivated in
                            // finally, and a failure there is ignored.
                            oBlankSheet.Activate();
                            this.Application.ActiveWindow.DisplayGridlines = false;
                        }
                        finally
                        {
                            try
                            {
                                origin_sheet.Activate();
                            }
                            catch
                            {
                            }
                        }

                        EXCEL.Worksheet oNewSheet = oBlankSheet.ExcelWorksheet;

                        if (hideNewSheet)
                            oNewSheet.Visible = XlSheetVisibility.xlSheetHidden;

                        //now open source book
                        _logger.Debug("About to load {logDescription} workbook: {loadFromPath}", logDescription, loadFromPath);

                        EXCEL.Workbook wbsource;
                        try
                        {
                            // The file is opened without updating links, read-only, and without
                            // being added to the recent files list.
                            wbsource = Application.Workbooks.Open(loadFromPath, false, true, AddToMru: false);
                        }
                        catch (Exception)
                        {
                            // An open failure is reported to the optional callback with the path
                            // and then rethrown. The outer catch ends the whole update there,
                            // leaving the blank sheet in place.
                            if (HandleInvalidFormatBook != null)
                                HandleInvalidFormatBook(loadFromPath);
                            throw;
                        }

                        _logger.Debug("Loaded {logDescription} workbook", logDescription);

                        if (wbsource != null)
                        {
                            EXCEL.Worksheet oSource;
                            // A named source sheet is used when one is given; otherwise the source
                            // book's first worksheet is used.
                            if (!String.IsNullOrEmpty(sourceSheet))
                                oSource = (EXCEL.Worksheet)wbsource.Worksheets[sourceSheet];
                            else
                                oSource = (EXCEL.Worksheet)wbsource.Worksheets[1];

                            _logger.Debug("About to copy {logDescription} sheet", logDescription);

                            oSource.Cells.Copy(oNewSheet.Cells);

                            _logger.Debug("Copied {logDescription}", logDescription);

                            //close source
                            wbsource.Close(false, Type.Missing, Type.Missing);
                            // Activate runs with the active ExcelHideUpdate, so Excel comes to the
                            // foreground while screen updating is resumed.
                            Activate(oHide);
                        }

                        // Row 1, column 8 is H1. The value is DateTime.ToFileTime, a count of
                        // 100-nanosecond intervals since 1601 UTC, stored as text. It runs even
                        // when no source book was opened.
                        EXCEL.Range range = (EXCEL.Range)oNewSheet.Cells[1, 8];
                        range.Value2 = System.IO.File.GetLastWriteTime(loadFromPath).ToFileTime().ToString();

                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Reads the active workbook's palette inside the BeginSafeLocale scope. Colors returns a
        /// 1-based array of doubles, so GetUpperBound(0) equals its length, and index i+1 fills
        /// slot i. When no array is returned, a 56-element array whose entries are all 0 comes back
        /// instead.
        /// </summary>
        public int[] GetExcelColours()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                object oBackColors = Application.ActiveWorkbook.get_Colors(Type.Missing);
                if (oBackColors is Array)
                {
                    Array oArray = (Array)oBackColors;
                    int[] l_RGBColors = new int[oArray.GetUpperBound(0)];
                    for (int i = 0; i < l_RGBColors.Count(); i++)
                    {
                        l_RGBColors[i] = (int)(double)oArray.GetValue(i + 1);
                    }
                    return l_RGBColors;
                }
                else
                    return new int[56];
            }
        }

        /// <summary>
        /// Rewrites the range's formula into a call that passes the parameter number first, then
        /// evaluates it with Excel. For example, "=Foo(A1,2)" with nParmNumber 3 becomes
        /// "=XL3ParmVal(3,A1,2)". The result is parsed as an int.
        /// </summary>
        public int GetFormulaValInt(Range oRange, int nParmNumber)
        {
            string strFormula = oRange.Formula;

            strFormula = strFormula.Substring(strFormula.IndexOf("(") + 1);
            strFormula = "=XL3ParmVal(" + nParmNumber.ToString() + "," + strFormula;
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                return int.Parse(Application.Evaluate(strFormula).ToString());
            }
        }

        /// <summary>
        /// Uses the same rewrite as GetFormulaValInt, but returns the evaluated value's text
        /// unparsed.
        /// </summary>
        public string GetFormulaValString(Range oRange, int nParmNumber)
        {
            string strFormula = oRange.Formula;

            strFormula = strFormula.Substring(strFormula.IndexOf("(") + 1);
            strFormula = "=XL3ParmVal(" + nParmNumber.ToString() + "," + strFormula;
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                return Application.Evaluate(strFormula).ToString();
            }
        }

        /// <summary>
        /// Returns a sheet prefix only when the range is on a different sheet from oRelative,
        /// quoting names that contain a space. A sheet named My Sheet gives "'My Sheet'!"; the same
        /// sheet gives "".
        /// </summary>
        private string GetSafeSheet(Range oRange, Range oRelative)
        {
            string strSheet = "";

            if (oRange.Worksheet != oRelative.Worksheet)
                strSheet = oRange.Worksheet.Name;

            if (strSheet.Contains(" "))
                strSheet = "'" + strSheet + "'";
            if (strSheet != "")
                return strSheet + "!";
            return "";
        }

        /// <summary>
        /// Matches the address only when a space, "(" or "," comes before it and a space, "," or
        /// ")" comes after it, ignoring case. "=SUM(a1,B2)" contains "A1" through "(a1,". In
        /// "=A1+B1" neither A1 nor B1 matches, because "=" and "+" are not delimiters.
        /// </summary>
        private bool CheckAddressUsed(string strFormula, string strAddress)
        {
            if (strFormula.Contains(" " + strAddress + " ", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains(" " + strAddress + ",", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains(" " + strAddress + ")", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains("(" + strAddress + " ", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains("(" + strAddress + ",", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains("(" + strAddress + ")", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains("," + strAddress + " ", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains("," + strAddress + ",", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (strFormula.Contains("," + strAddress + ")", (System.StringComparison)StringComparison.InvariantCultureIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// The column count of any worksheet in the active workbook, since every sheet in a book
        /// has the same grid size.
        /// </summary>
        public int GetMaxColumn()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                return GetAnyWorksheetFromActiveWorkbook().Columns.Count;
            }
        }

        public int GetMaxRow()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                return GetAnyWorksheetFromActiveWorkbook().Rows.Count;
            }
        }

        /// <summary>
        /// The active sheet is used when it is a worksheet. If it is a chart sheet, the `as` cast
        /// gives null and the first worksheet is used instead. Any COM failure is swallowed,
        /// leaving null.
        /// </summary>
        private EXCEL.Worksheet GetAnyWorksheetFromActiveWorkbook()
        {
            EXCEL.Worksheet oActiveSheet = null;
            try
            {
                oActiveSheet = this.Application.ActiveSheet as EXCEL.Worksheet;
                if (oActiveSheet == null)
                    oActiveSheet = this.Application.ActiveWorkbook.Worksheets[1] as EXCEL.Worksheet;
            }
            catch
            {
            }
            return oActiveSheet;
        }

        /// <summary>
        /// Writes Value2 inside the BeginSafeLocale scope, so how the value is interpreted does not
        /// depend on the thread culture.
        /// </summary>
        public void SetValue(EXCEL.Range oRange, object oValue)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                oRange.Value2 = oValue;
            }
        }

        public void SetFormula(EXCEL.Range oRange, string strFormula)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                oRange.Formula = strFormula;
            }
        }

        /// <summary>
        /// The address is resolved by Application.Range, which reads an unqualified address against
        /// Excel's active sheet.
        /// </summary>
        public void SetFormula(string strAddress, string strFormula)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var oRange = this.Application.Range[strAddress];
                SetFormula(oRange, strFormula);
            }
        }

        /// <summary>
        /// Gives a live view of the dictionary's values, so workbooks registered later show up in
        /// any later enumeration.
        /// </summary>
        public override IEnumerable<TalmeVio.Model.Workbook> Workbooks { get { return m_oWorkbooks.Values; } }

        public IEnumerator<Workbook> GetEnumerator()
        {
            return m_oWorkbooks.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #region TalmeVio.Model.WorkbookSet Members

        /// <summary>
        /// Builds a new cube connection on each call. It points at a fixed cube file under
        /// AppDataPath, with database and cube both set to the same literal. GetWorkbook passes it
        /// to AfterWorkbookLoad.
        /// </summary>
        public TalmeVio.Data.Connection GetSampleConnection()
        {
            string strCubePath = AppDataPath + "\\BicycleSales.cub";
            return new TalmeVio.Data.Connection
            {
                Type = TalmeVio.Data.ConnectionType.Cube,
                Server = new StringVariable(strCubePath),
                Database = new StringVariable("Sales"),
                Cube = new StringVariable("Sales")
            };
        }

        #endregion

        #region consider moving this stuff?

        /// <summary>
        /// When a book contains unknown cells we can not retrieve enough information from the excel interop
        /// to know what they are, but we can keep CA calling excel to force unknown cells to update.
        /// this function removes all the cells we have recorded as unknown.
        /// </summary>
        public void ClearBookIsUnknownCells(string bookName)
        {
            _logger.Verbose("In {caller}, clearing cells for workbook {wb}", _logger.CallerName(), bookName);
            m_oBookUnknownCells.Remove(bookName);
        }
        /// <summary>
        /// Call excel to calculate the cells in a book that we have recorded as unknown.
        /// </summary>
        public void CalculateBookIsUnknownCells(Workbook oBook)
        {
            CalculateBookIsUnknownCells(oBook, oBook.Name);
        }

        /// <summary>
        /// Check if there needs to be some recalculated cells unknown to CA and recalculate if we need to
        /// </summary>
        public bool CalculateBookIsUnknownCells(Workbook oBook, string strName)
        {
            // Returns true and recalculates whenever any entry exists for strName. The
            // recalculation is a full CalculateFull of the application, not limited to the
            // recorded cells, and it runs with screen updates hidden before the recorded cells are
            // cleared.
            _logger.Verbose("In {caller}, calculating workbook {wb}", _logger.CallerName(), strName);
            List<BookUnknownCell> lstAddresses = null;
            if (m_oBookUnknownCells.TryGetValue(strName, out lstAddresses))
            {   //calculate an unknown sheet
                using (new ExcelHideUpdate(this.Application))
                {
                    Application.CalculateFull();
                    ClearBookIsUnknownCells(oBook.Name);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the list for a workbook on its first unknown cell, so a stored list always holds
        /// at least one cell. Cells are appended even if the same address was already recorded.
        /// </summary>
        public void AddBookIsUnknownCell(string workbookname, string worksheetname, int Column, int Row)
        {
            _logger.Verbose("In {caller}, adding cell {wb}!{ws} c{col}, r{row}", _logger.CallerName(), workbookname, worksheetname, Column, Row);
            List<BookUnknownCell> lstAddresses = null;

            if (!m_oBookUnknownCells.TryGetValue(workbookname, out lstAddresses))
            {
                lstAddresses = new List<BookUnknownCell>();
                m_oBookUnknownCells.Add(workbookname, lstAddresses);
            }

            lstAddresses.Add(new BookUnknownCell(worksheetname, Column, Row));
        }

        /// <summary>
        /// True only when an entry exists and its list is non-empty.
        /// </summary>
        public bool HasBookIsUnknownCells(string workbookname)
        {
            List<BookUnknownCell> lstAddresses = null;
            return m_oBookUnknownCells.TryGetValue(workbookname, out lstAddresses) && lstAddresses.Any();
        }

        /// <summary>
        /// An immutable record of one unknown cell's sheet name and its 1-based column and row.
        /// </summary>
        private class BookUnknownCell
        {
            public string WorksheetName { get; private set; }
            public int Column { get; private set; }
            public int Row { get; private set; }

            public BookUnknownCell(String sheetname, int nCol, int nRow)
            {
                this.WorksheetName = sheetname;
                this.Column = nCol;
                this.Row = nRow;
            }
        }

        /// <summary>
        /// Truncates Excel's window position and size, which Excel reports in its own units, to
        /// whole numbers in a Rectangle.
        /// </summary>
        public System.Drawing.Rectangle GetExcelLocation()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                return new System.Drawing.Rectangle((int)Application.Top, (int)Application.Left,
                                     (int)Application.Width, (int)Application.Height);
            }
        }

        /// <summary>
        /// Probes whether Excel accepts changes by setting Interactive to false. On failure it
        /// clears a multi-sheet selection and retries once; if that also fails, it beeps and
        /// returns false. On success Interactive is set back to true, and the active workbook is
        /// checked against the blacklist.
        /// </summary>
        public bool CanUpdateExcel(out bool trueExceptBlacklisted)
        {
            trueExceptBlacklisted = false;
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                bool ok;
                try
                {
                    Application.Interactive = false;
                    ok = true;
                }
                catch
                {
                    ok = false;

                    Extensions.ExcelExtensions.ClearMultiSheetSelection(this.Application);
                    try
                    {
                        Application.Interactive = false;
                        ok = true;
                    }
                    catch
                    {
                    }
                }

                if (!ok)
                {
                    System.Media.SystemSounds.Beep.Play();
                    return false;
                }
                Application.Interactive = true;
            }

            // With no active workbook the method returns true and the out value stays false. A
            // blacklisted active workbook returns false with the out value true.
            if (Application.ActiveWorkbook != null)
            {
                OpenOptions openType;
                trueExceptBlacklisted = Extensions.ExcelExtensions.IsBlacklisted(Application.ActiveWorkbook, out openType);
                return !trueExceptBlacklisted;
            }
            return true;
        }

        public bool CanUpdateExcel()
        {
            bool trueExceptBlacklisted;
            return CanUpdateExcel(out trueExceptBlacklisted);
        }

        #endregion

        #region static

        /// <summary>
        /// The blacklist state is static and shared by every WorkbookSet in the process. Blacklist,
        /// IsBlacklisted and Unblacklist change it only while holding this lock.
        /// </summary>
        private static object _blacklistLockObject = new object();

        /// <summary>
        /// Holds the full names of workbooks that were blacklisted without the user being allowed
        /// to lift it, and UserCanActivate checks this list.
        /// </summary>
        private static List<String> _blacklistedWorkbooksCantActivate = new List<string>();

        /// <summary>
        /// Maps each COM workbook to the open option recorded for it. CleanBlacklist drops entries
        /// whose workbook is no longer open and releases those COM references.
        /// </summary>
        private static Dictionary<Microsoft.Office.Interop.Excel.Workbook, OpenOptions> _wbOpenOptions = new Dictionary<Microsoft.Office.Interop.Excel.Workbook, OpenOptions>();

        /// <summary>
        /// Seven of these values mark a workbook as blacklisted: DisabledByUser through
        /// DisableBookAfterConnectionCancel, excluding ManageConnections, as
        /// OpenOptionIsBlacklisted lists. The others are recorded without blocking the book.
        /// </summary>
        public enum OpenOptions
        {
            None,
            DesignMode,
            ManageConnections,
            DisabledByUser,
            SecurityCheckFailed,
            DatabaseStatusCheckFailed,
            ConnectionCredentialsNotEntered,
            Blacklisted,
            ProtectedAuthenticated,
            DisableBookAfterConnectionCancel,
            RunQueries,
            PreLogon,
            NoUpdate,
        }

        public enum ValidateConnectionsResult
        {
            OK,
            Fail,
            UpdatedByUser
        }

        private static bool? _loadWhileEmbedded = null;
        /// <summary>
        /// Read once from the LoadWhileEmbedding app setting and then cached for the process. A
        /// missing or empty setting means true.
        /// </summary>
        public static bool LoadWhileEmbedded
        {
            get
            {
                if (!_loadWhileEmbedded.HasValue)
                {
                    var loadWhileEmbedded = true;
                    var loadWhileEmbeddedStr = ConfigurationManager.AppSettings["LoadWhileEmbedding"];
                    if (!string.IsNullOrEmpty(loadWhileEmbeddedStr))
                        loadWhileEmbedded = SerialisableObject.IsTrue(loadWhileEmbeddedStr);

                    _loadWhileEmbedded = loadWhileEmbedded;
                }

                return _loadWhileEmbedded.GetValueOrDefault(true);
            }
        }

        private static bool? _isExcelEmbeddedCache = null;
        /// <summary>
        /// Cached on first call. While LoadWhileEmbedded is true the result is always false.
        /// Otherwise it is true only when the command line contains -Embedding and does not contain
        /// /automation, ignoring case in both checks.
        /// </summary>
        public static bool IsExcelEmbedded()
        {
            if (!_isExcelEmbeddedCache.HasValue)
            {
                if (LoadWhileEmbedded)
                    _isExcelEmbeddedCache = false;
                else
                    _isExcelEmbeddedCache = Environment.CommandLine.Contains("-Embedding", StringComparison.InvariantCultureIgnoreCase) &&
                                            !Environment.CommandLine.Contains("/automation", StringComparison.InvariantCultureIgnoreCase);
            }
            return _isExcelEmbeddedCache.GetValueOrDefault(false);
        }

        /// <summary>
        /// A workbook with no recorded option gets the enum's default value, None.
        /// </summary>
        public static OpenOptions GetOpenOption(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            OpenOptions openOption;
            _wbOpenOptions.TryGetValue(wb, out openOption);
            return openOption;
        }

        public static void SetOpenOption(Microsoft.Office.Interop.Excel.Workbook wb, OpenOptions openOptions)
        {
            _wbOpenOptions[wb] = openOptions;
        }

        private static bool OpenOptionIsBlacklisted(OpenOptions type)
        {
            switch (type)
            {
                case OpenOptions.DisabledByUser:
                case OpenOptions.SecurityCheckFailed:
                case OpenOptions.DatabaseStatusCheckFailed:
                case OpenOptions.ConnectionCredentialsNotEntered:
                case OpenOptions.Blacklisted:
                case OpenOptions.ProtectedAuthenticated:
                case OpenOptions.DisableBookAfterConnectionCancel:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null workbook is ignored, and a type that does not blacklist throws ArgumentException.
        /// When the user can't lift the block, the book's full name is also added to the
        /// can't-activate list.
        /// </summary>
        public static void Blacklist(Microsoft.Office.Interop.Excel.Workbook workbook, OpenOptions type, bool userCanUnblacklist)
        {
            if (workbook == null)
                return;
            if (!OpenOptionIsBlacklisted(type))
                throw new ArgumentException("type");
            lock (_blacklistLockObject)
            {
                SetOpenOption(workbook, type);
                if (!userCanUnblacklist)
                    _blacklistedWorkbooksCantActivate.Add(workbook.FullName);
            }
        }

        /// <summary>
        /// A null workbook or collection counts as blacklisted, with the DisabledByUser type.
        /// Otherwise closed books are cleaned out first, then the book's recorded option decides
        /// the result.
        /// </summary>
        public static bool IsBlacklisted(Microsoft.Office.Interop.Excel.Workbook workbookToCheck, Microsoft.Office.Interop.Excel.Workbooks workbooks, out OpenOptions type)
        {
            if (workbookToCheck == null || workbooks == null)
            {
                type = OpenOptions.DisabledByUser;
                return true;
            }
            lock (_blacklistLockObject)
            {
                CleanBlacklist(workbooks);
                type = GetOpenOption(workbookToCheck);
                return OpenOptionIsBlacklisted(type);
            }
        }

        /// <summary>
        /// Returns whether an open option was recorded for the book. The full name is removed from
        /// the can't-activate list either way.
        /// </summary>
        public static bool Unblacklist(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            if (workbook == null)
                return false;
            lock (_blacklistLockObject)
            {
                _blacklistedWorkbooksCantActivate.Remove(workbook.FullName);
                return _wbOpenOptions.Remove(workbook);
            }
        }

        private static void CleanBlacklist(Microsoft.Office.Interop.Excel.Workbooks workbooks)
        {
            //Clean history. Clean history must be called with LockObject
            var keys = _wbOpenOptions.Keys.ToList();
            // Walks a snapshot of the keys, so entries can be removed from the dictionary during
            // the loop. Excel's Workbooks collection is 1-based, hence the loop from 1 to Count.
            for (int count = keys.Count - 1; count >= 0; count--)
            {
                var key = keys[count];
                var same = false;
                for (int i = 1; i <= workbooks.Count; i++)
                {
                    if (key == workbooks[i])
                    {
                        same = true;
                        break;
                    }
                }
                if (!same)
                {
                    // The entry's COM reference is released before the entry is dropped, because
                    // the dictionary held the only reference this class keeps to a closed book.
                    Marshal.ReleaseComObject(key);
                    _wbOpenOptions.Remove(key);
                }
            }
        }

        /// <summary>
        /// Checks only the can't-activate list by full name, without taking the lock.
        /// </summary>
        public static bool UserCanActivate(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            return !_blacklistedWorkbooksCantActivate.Contains(workbook.FullName);
        }

        #endregion static

        /// <summary>
        /// Hashes whichever license file GetLicenseFile picks. BitConverter.ToString formats the
        /// SHA-256 digest as hyphen-separated hex pairs, such as "3F-A0-...". ApplyLicenseSettings
        /// stores this string, and CheckLicenseSettings compares against it.
        /// </summary>
        private string GetLicenseHash()
        {
            var licenseFile = LicenseLoader.GetLicenseFile(AppDataPath, LocalAppDataPath);
            using (var sha256 = SHA256.Create())
            {
                using (var stream = File.OpenRead(licenseFile))
                    return BitConverter.ToString(sha256.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Refreshes the loaded license from the local app-data license file, then copies the
        /// license rights into user settings again.
        /// </summary>
        public void UpdateLicenseStatus()
        {
            _licenseCheck.UpdateStatus(LocalAppDataPath + "\\license.license");
            ApplyLicenseSettings();
        }

        /// <summary>
        /// Clearing the weak reference makes LoadLicense read the files again instead of returning
        /// the cached LicenseCheck.
        /// </summary>
        public void DeactivateSubscription()
        {
            _licenseCheck.DeactivateSubscription(LocalAppDataPath + "\\license.license", AppDataPath + "\\license.license");

            LicenseLoader.ClearWeakReference();
            LoadLicense();
            ApplyLicenseSettings();
        }

        /// <summary>
        /// May return the instance the LicenseLoader already caches. It then stores the new hash
        /// and rights in user settings.
        /// </summary>
        public void LoadLicense()
        {
            _licenseCheck = LicenseLoader.GetLicenseCheck(AppDataPath, LocalAppDataPath);
            ApplyLicenseSettings();
        }

        /// <summary>
        /// Stores the current license hash, so the next start skips reloading while the file is
        /// unchanged. SQL design and writeback need both the license and the matching white-label
        /// flag. GetDetails runs before CanUseMessage is read.
        /// </summary>
        private void ApplyLicenseSettings()
        {
            UserSettings.LicenseHash = GetLicenseHash();
            UserSettings.RuntimeOnly = LicenseCheck.IsRuntimeOnly;
            UserSettings.WhiteLabel = LicenseCheck.WhiteLabelType;
            UserSettings.IncellOnly = LicenseCheck.IsInCellChartsOnly;
            UserSettings.CanMap = LicenseCheck.CanMap;
            UserSettings.CanDesignSQL = LicenseCheck.CanDesignSQL && WhiteLabelConfig.CanUseRelationalConnections;
            UserSettings.CanPublish = LicenseCheck.CanPublish;
            UserSettings.CanUseWriteback = LicenseCheck.CanUseWriteback && WhiteLabelConfig.CanUseWriteback;
            UserSettings.CanCreateLocalCubes = LicenseCheck.CanCreateLocalCubes;
            LicenseCheck.GetDetails();
            UserSettings.CanUseMessage = LicenseCheck.CanUseMessage;
        }
        #region license loader
        /// <summary>
        /// Shares one LicenseCheck across the process through a weak reference, so the license can
        /// be collected once no WorkbookSet holds it and is reloaded on the next request.
        /// </summary>
        public static class LicenseLoader
        {
            public static TalmeVio.Excel.Licensing.LicenseCheck GetLicenseCheck(string appDataPath, string appDataLocalPath)
            {
                lock (lockObject)
                {
                    // When Excel runs embedded, no license is loaded at all and null is returned.
                    if (IsExcelEmbedded())
                        return null;

                    if (_licenseCheck == null)
                    {
                        var licenseCheck = LicenseLoader.LoadLicense(appDataPath, appDataLocalPath);
                        _licenseCheck = new WeakReference(licenseCheck);
                        return licenseCheck;
                    }
                    else
                    {
                        // If the weakly held license has been collected, it is loaded again and a
                        // new weak reference replaces the old one.
                        var licenseCheck = _licenseCheck.Target as LicenseCheck;
                        if (licenseCheck == null)
                        {
                            licenseCheck = LicenseLoader.LoadLicense(appDataPath, appDataLocalPath);
                            _licenseCheck = new WeakReference(licenseCheck);
                        }
                        return licenseCheck;
                    }
                }
            }

            public static void ClearWeakReference()
            {
                _licenseCheck = null;
            }

            /// <summary>
            /// Builds the license check from the chosen license file, the local license path and
            /// the executing assembly's version.
            /// </summary>
            private static TalmeVio.Excel.Licensing.LicenseCheck LoadLicense(string appDataPath, string appDataLocalPath)
            {
                var excelVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var licenseCheck = new LicenseCheck(GetLicenseFile(appDataPath, appDataLocalPath), appDataLocalPath + "\\license.license", excelVersion);
                // New license has been loaded off subscription - we need to validate twice to ensure we update local file with the new stuff
                if (licenseCheck.IsSubscription && !licenseCheck.IsValid)
                {
                    licenseCheck = new LicenseCheck(GetLicenseFile(appDataPath, appDataPath), appDataLocalPath + "\\license.license", excelVersion);
                    licenseCheck = new LicenseCheck(GetLicenseFile(appDataPath, appDataLocalPath), appDataLocalPath + "\\license.license", excelVersion);
                }
                // A message is shown only when the license asks for one and has message text. The
                // text is looked up in the text resources using the message as the key.
                if (licenseCheck.ShowMessage && !string.IsNullOrEmpty(licenseCheck.Message))
                {
                    System.Windows.Forms.MessageBox.Show(TalmeVio.Resources.TextResources.GetString(licenseCheck.Message));
                }
                return licenseCheck;
            }

            private static object lockObject = new object();

            private static WeakReference _licenseCheck;

            /// <summary>
            /// Search order: the local app-data license, then the app-data license, then a license
            /// in the install folder. If none of them exists, the install folder's default license
            /// file is returned without checking that it exists.
            /// </summary>
            public static string GetLicenseFile(string appDataPath, string appDataLocalPath)
            {
                string licenseFile = GetInstallPath() + "\\defaultLicense.license";
                if (File.Exists(appDataLocalPath + "\\license.license"))
                    licenseFile = appDataLocalPath + "\\license.license";
                else if (File.Exists(appDataPath + "\\license.license"))
                    licenseFile = appDataPath + "\\license.license";
                else if (File.Exists(GetInstallPath() + "\\license.license"))
                    licenseFile = GetInstallPath() + "\\license.license";
                return licenseFile;
            }
        }
        #endregion
        #region DPI Scaling

        /// <summary>
        /// The static DPI cache uses -1 to mean not yet measured. InitDpi fills all six values
        /// together the first time any DPI property is read.
        /// </summary>
        private static float _dpiX = -1;
        private static float _dpiY = -1;
        private static float _xUnitScaling = -1;
        private static float _yUnitScaling = -1;
        private static float _xPtToPx = -1;
        private static float _yPtToPx = -1;

        public float DpiX { get { InitDpi(); return _dpiX; } }
        public float DpiY { get { InitDpi(); return _dpiY; } }
        public float XUnitScaling { get { InitDpi(); return _xUnitScaling; } }
        public float YUnitScaling { get { InitDpi(); return _yUnitScaling; } }
        public float PointToPixelRatioX { get { InitDpi(); return _xPtToPx; } }
        public float PointToPixelRatioY { get { InitDpi(); return _yPtToPx; } }

        public static bool VeryHighDpi { get; set; } // > 150%
        public static bool HighDpi { get; internal set; } // > 100%

        /// <summary>
        /// Measures DPI once per process from a temporary control's Graphics and derives the scale
        /// factors from 72 points per inch. At 96 DPI the unit scaling is 72/96 = 0.75 and the
        /// point-to-pixel ratio is 96/72 ≈ 1.33. At 144 DPI they are 0.5 and 2.0.
        /// </summary>
        private static void InitDpi()
        {
            if (_dpiX == -1 || _dpiY == -1)
            {
                using (var control = new System.Windows.Forms.Control())
                using (var graphics = control.CreateGraphics())
                {
                    _dpiX = graphics.DpiX;
                    _dpiY = graphics.DpiY;
                }

                _xUnitScaling = 72f / _dpiX;
                _yUnitScaling = 72f / _dpiY;
                _xPtToPx = _dpiX / 72;
                _yPtToPx = _dpiY / 72;
            }
        }

        #endregion

        /// <summary>
        /// Call this to bring excel to the front if it looks like the user can't see it, and we care about the UI being noticed.
        /// Must be called after changing anything in the presentaton model so that workbooks can be processed with CanUpdateExcel and IsBlacklisted before Excel Unhides
        /// </summary>
        /// <param name="oHide"></param>
        public void Activate(ExcelHideUpdate oHide = null)
        {
            // Works only for Excel versions 15.0 and later. With no ExcelHideUpdate the using
            // statement wraps null, which C# permits, and the window is brought forward without
            // resuming screen updating.
            if (ExcelVersion >= 15.0)
            {

                // Note that Excel can't hide if we are updating the screen, so we need to instantiate ExcelHideUpdate just now,
                // but we are going to stop updating the screen, to remove flicker when we bring Excel to the foreground
                using (oHide?.ResumeScreenUpdating())
                {
                    DllImports.SetForegroundWindow(Application.Hwnd);
                }
            }

        }
        public bool PickingRange { get; set; }

        /// <summary>
        /// Set once in the constructor from Excel's UI language, so it follows Excel's display
        /// language, not the thread culture.
        /// </summary>
        public System.Globalization.CultureInfo ExcelDisplayCulture { get; }
    }
}
