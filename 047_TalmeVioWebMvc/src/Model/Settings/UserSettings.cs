/*
 * Gives the web application an IUserSettings whose values live only in memory for the life of the
 * object. The persistence, recent-item and favourite members do nothing or return fresh empty
 * results, and most options are plain auto-properties that start at their type defaults. The
 * constructor records the language ID and creates the Lordanor connector settings; two flags start
 * true and the writeback cell cap starts at 10000. Several members are computed on each read, so a
 * new object comes back every time, while RecentColours and DefaultFreestyleReport are created
 * once per instance and shared between reads.
 */
using TalmeVio.Model;
using System.Collections.Generic;
using TalmeVio.Web.Auth;
using System.Drawing;
using TalmeVio.Identity;
using TalmeVio.Model.Settings;
using TalmeVio.Data.AnalysisServices.Settings;
using static TalmeVio.TalmeVioLogger;

namespace TalmeVio.Web.Mvc.Model.Settings
{
	/// <summary>
	/// Settings for the user, such as recently opened files
	/// </summary>
    public class UserSettings : IUserSettings
	{
        /// <summary>
        /// LordanorSettings starts out with the Standard identity provider; the other connector
        /// settings stay null until they are assigned.
        /// </summary>
        public UserSettings(int langID)
        {
            LanguageID = langID;
            LordanorSettings = new TalmeVio.Data.AnalysisServices.Settings.LordanorSettings() { IdP = TalmeVio.Identity.IdentityProviders.Standard };
        }

        /// <summary>
        /// AutoDrillAllMemberInCompactGrids and RegisterTM1Functions start true; every other bool
        /// property here starts false.
        /// </summary>
        public bool AutoDrillAllMemberInCompactGrids { get; set; } = true;
        public ColourInterfaceSortBy ColourInterfaceSortBy { get; set; }
        public bool RegisterTM1Functions { get; set; } = true;
        public bool RememberCookiesForFormsLogon { get; set; }
        public EssbaseSettings EssbaseSettings { get; set; }
        public TM1Settings TM1Settings { get; set; }
        public DorriliaSettings DorriliaSettings { get; set; }
        public TalmeVio.Data.AnalysisServices.Settings.LordanorSettings LordanorSettings { get; set; }
        public TalmeVio.Data.AnalysisServices.Settings.BritevioSettings BritevioSettings { get; set; }
        /// <summary>
        /// Built anew on every read, so anything added to the returned dictionary is gone on the
        /// next read; FormulaOptions and WebServerHistory behave the same way.
        /// </summary>
        public Dictionary<string, List<TalmeVio.Model.PublishedFiles.PublishedFile>> Favourites => new Dictionary<string, List<TalmeVio.Model.PublishedFiles.PublishedFile>>();
        public FormulaOptions FormulaOptions => new FormulaOptions();
        public SearchStringTypes MemberSearchType { get; set; } = SearchStringTypes.Contains;
        /// <summary>
        /// Does nothing, like AddRecentServer, LoadFixedSettings and SaveSettings below, so this
        /// class never loads settings from storage or writes them to it.
        /// </summary>
        public void ClearWindowPositions() { }
        public TalmeVio.Model.Table TableDefaults { get; set; }
        public TalmeVio.Data.TabularDefinition.TabularReport TabularDefaults { get; set; }
        public TalmeVio.Model.Grid GridDefaults { get; set; }
        public int LanguageID { get; set; }
        /// <summary>
        /// These counts have no initializer and start at 0, as does LimitForQuickSearch.
        /// </summary>
        public int MaxLevelMembers { get; set; }
        public int ColumnMemberRetrieveCount { get; set; }
        public int MaxRecentColours { get; set; }
        public string OfflineCubeDirectory { get; set; }
        public TalmeVio.Data.IPivotTableSettings PivotTableSettings { get; set; }
        public bool UseNewDynamicChartTaskPane { get; set; }
        public bool UseNewTableProperties { get; set; }
        public bool UseNewInsertLookup { get; set; }
        public bool UseBusinessTableTemplates { get; set; }
        public bool UseNewDashboardTaskPane { get; set; }
        public bool UseNewGridTaskPane { get; set; }
        /// <summary>
        /// Fixed read-only values: control creation is never delayed and the PowerPivot connection
        /// type always reads as TM1.
        /// </summary>
        public bool DelayControlCreation => false;
        public TalmeVio.Data.ConnectionType PowerPivotConnectionType => TalmeVio.Data.ConnectionType.TM1;
        public TalmeVio.Data.ConnectionProtocols SapBWProtocol { get; set; }
        public string SapHanaLogPath { get; set; }
        public bool SapHanaUseConnectionPool { get; set; }
        public bool SapHanaCloseConnectionPools { get; set; }
        public TalmeVio.Data.ConnectionProtocols SapHanaProtocol { get; set; }
        public bool ShowDimensionsInFolders { get; set; }
        public TalmeVio.Model.DimensionSlicer SlicerDefaults { get; set; }
        public bool CubePickerShowInWorkbookOnly { get; set; }
        public bool SortDimensionsAlphabetically { get; set; }
        public bool SortMeasuresAlphabetically { get; set; }
        public bool ShowHierarchyAfterMove { get; set; }
        public bool ShowLevelsInMeasureTree { get; set; }
        public bool ShowLevelsInMemberTree { get; set; }
        public int LimitForQuickSearch { get; set; }
        public CaseSensitivities CaseSensitivity { get; set; }
        public bool DefaultDisplayRelationalMetadataTree { get; set; }
        public bool BulkLoadRelationalMetadataTree { get; set; }
        public bool TaskPaneAutoApply { get; set; }
        public TalmeVio.Data.ConnectionProtocols TeradataProtocol { get; set; }
        public TalmeVio.Data.ConnectionProtocols IxneliaProtocol { get; set; }
        public TalmeVio.Data.ConnectionProtocols AtScaleProtocol { get; set; }
        public TalmeVio.Data.ConnectionProtocols PowerBiCloudProtocol { get; set; }
        public bool EssbaseUseTalmeVioXmla { get; set; }
        public bool UseProxyDefaultCredentials { get; set; }
        public string WebServerAddress { get; set; }
        public bool CanMap { get; set; }
        public bool CanUseWriteback { get; set; }
        public RecentWebServers WebServerHistory => new RecentWebServers();
        public bool WebServerIsSharepoint { get; set; }
        /// <summary>
        /// Only this class can set it and nothing in it does, so it reads null.
        /// </summary>
        public WebAuthenticationCache WebAuthTokens { get; private set; }
        public bool ConvertTM1Workbooks { get; set; }

        public void AddRecentServer(object connectionType, TalmeVio.Data.ResolverTypes resolverType, string server) { }

        /// <summary>
        /// Always null; this class has no app-data folder to report.
        /// </summary>
        public string AppDataPath => null;

        public void LoadFixedSettings(WorkbookSet workbookSet) { }

        public void SaveSettings() { }

        public Color ChartDefaultTextColor { get; set; }
        public bool ForceAuthenticationPrompt { get; set; }
        public bool MeasuresShowAggregateColumns { get; set; }
        public bool ShowMeasureGroups { get; set; }
        public bool ShowNamedSetsInHierarchyEditor { get; set; }
        public string MapRegion { get; set; }
        public bool TabularDesignerDisableBasedOnRelationships { get; set; }
        public bool LoggingEnabled { get; set; }
        public string LoggingFilePath { get; set; }
        public LogEventLevel LoggingLevel { get; set; }
        public bool WebView2LoggingEnabled { get; set; }
        public bool ShowSharepointOption { get; set; }
        public int MemberTreeDropdownWidth { get; set; }
        /// <summary>
        /// Gets or sets the available security protocols to determine the security protocols
        /// </summary>
        public System.Net.SecurityProtocolType EnabledSecurityProtocols { get; set; }
        public bool UseLaunchDarklyRelayProxy { get; set; }
        public int? DefaultConnectionTimeout { get; set; }
        public bool FreeformRefreshAfterMemberPicker { get; set; }
        public string AnnotationTemplatePath { get; set; }
        /// <summary>
        /// Starts at 10000; apart from LanguageID set by the constructor, it is the only numeric
        /// setting with a non-zero start.
        /// </summary>
        public int MaxWritebackCellCount { get; set; } = 10000;
        /// <summary>
        /// Created once per instance and returned by reference on each read, so colours added to it
        /// persist, unlike Favourites; nothing here limits it to MaxRecentColours.
        /// </summary>
        public List<Color> RecentColours { get; } = new List<Color>();
        /// <summary>
        /// Also created once per instance, so changes made to the returned report stay on it.
        /// </summary>
        public TalmeVio.Model.Freestyle.FreestyleReport DefaultFreestyleReport { get; } = new TalmeVio.Model.Freestyle.FreestyleReport();
        /// <summary>
        /// User names are kept in the registry by the desktop settings; the web has none.
        /// </summary>
        public ISettingsUserNameAccessor UserNames => null;

        /// <summary>
        /// Recent connections, servers and favourites are not kept here: the lists are always
        /// empty, adding does nothing and nothing is a favourite.
        /// </summary>
        public IList<string> GetRecentServers(object type, TalmeVio.Data.ResolverTypes resolverType) => new List<string>();
        public void AddRecentConnection(object connection) { }
        public TalmeVio.Data.ConnectionCollection GetRecentConnections() => new TalmeVio.Data.ConnectionCollection();
        public TalmeVio.Data.RelationalConnectionCollection GetRecentRelationalConnections() => new TalmeVio.Data.RelationalConnectionCollection();
        public bool FavouriteExists(TalmeVio.Model.PublishedFiles.PublishedGrid pubGrid) => false;
        public bool FavouriteExists(TalmeVio.Model.PublishedFiles.PublishedTable pubTable) => false;
        /// <summary>
        /// Does nothing, matching the always-empty favourites.
        /// </summary>
        public void DeleteFavourite(TalmeVio.Data.ITableQuery Qry, string Name) { }
        public void AddFavourite(TalmeVio.Model.PublishedFiles.PublishedGrid pubGrid) { }
        public void AddFavourite(TalmeVio.Model.PublishedFiles.PublishedTable pubTable) { }
    }
}
