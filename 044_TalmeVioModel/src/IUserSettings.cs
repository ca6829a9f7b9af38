using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Settings;
using static TalmeVio.TalmeVioLogger;

namespace TalmeVio.Model
{
    /// <summary>	Interface for user settings. 	</summary>
    public interface IUserSettings
    {
        /// <summary>
        /// Gets the recent servers belonging to a resolver type
        /// </summary>
        IList<string> GetRecentServers(object type, ResolverTypes resolverType);

        /// <summary>
        /// Adds a recent server
        /// </summary>
        /// <param name="connectionType"></param>
        /// <param name="resolverType"></param>
        /// <param name="server"></param>
        void AddRecentServer(object connectionType, ResolverTypes resolverType, string server);

        /// <summary>
        /// Favourites
        /// </summary>
        Dictionary<string, List<PublishedFile>> Favourites { get; }

        /// <summary>
        /// Analysis History
        /// </summary>
        RecentWebServers WebServerHistory { get; }

        /// <summary>
        /// Returns the path to the common, user based AppData folder for this company.
        /// </summary>
        string AppDataPath { get; }

        /// <summary>
        /// Loads settings - stuff to do when the workbook is first loaded into memory
        /// </summary>
        void LoadFixedSettings(WorkbookSet workbookSet);

        /// <summary>
        /// Saves all settings to user settings backing store
        /// </summary>
        void SaveSettings();

        /// <summary>
        /// gets/sets default working timeout, this value will not be used if a connection specifies a timeout or the application specifies a value
        /// </summary>
        int? DefaultConnectionTimeout { get; set; }

        /// <summary>
        /// Addss a connection to the recent connections list
        /// </summary>
        /// <param name="connection">The connection to add to the list</param>
        void AddRecentConnection(object connection);

        /// <summary>
        /// Checks if Favourite Exists already
        /// </summary>
        bool FavouriteExists(PublishedGrid pubGrid);

        /// <summary>
        /// Checks if Favourite Exists already
        /// </summary>
        bool FavouriteExists(PublishedTable pubTable);

        /// <summary>
        /// Deletes Favourite
        /// </summary>
        void DeleteFavourite(ITableQuery Qry, string Name);

        /// <summary>
        /// Adds new Favourite
        /// </summary>
        void AddFavourite(PublishedGrid pubGrid);

        /// <summary>
        /// Adds new Favourite
        /// </summary>
        void AddFavourite(PublishedTable pubTable);

        /// <summary>
        /// Returns the recent connections list
        /// </summary>
        ConnectionCollection GetRecentConnections();

        /// <summary>
        /// Returns the recent relational connections list
        /// </summary>
        RelationalConnectionCollection GetRecentRelationalConnections();

        /// <summary>
        /// Returns the type of connection to use when creating a PowerPivot data connection from a workbook file
        /// </summary>
        ConnectionType PowerPivotConnectionType { get; }

        /// <summary>
        /// Maximum number of recent colours to show in the colour pickers.
        /// </summary>
        int MaxRecentColours { get; }

        /// <summary>
        /// List of RecentColours to show in the colour pickers.
        /// </summary>
        List<Color> RecentColours { get; }

        /// <summary>
        /// How to sort the Colour List.
        /// </summary>
        ColourInterfaceSortBy ColourInterfaceSortBy { get; set; }

        /// <summary>
        /// Flag for cube picker showing only connections in workbook or all recent as well
        /// </summary>
        bool CubePickerShowInWorkbookOnly { get; set; }

        /// <summary>
        /// Flag for sorting measures alphabetically
        /// </summary>
        bool SortMeasuresAlphabetically { get; set; }

        /// <summary>
        /// Flag for sorting dimension alphabetically
        /// </summary>
        bool SortDimensionsAlphabetically { get; set; }

        /// <summary>
        /// Flag for showing dimension folders or not
        /// </summary>
        bool ShowDimensionsInFolders { get; set; }

        /// <summary>
        /// Flag for showing aggregate columns for measures or not
        /// </summary>
        bool MeasuresShowAggregateColumns { get; set;  }

        /// <summary>
        /// Flag for showing measure groups or not
        /// </summary>
        bool ShowMeasureGroups { get; set; }

        /// <summary>
        /// Flag for showing named sets in the hierarchy editor
        /// </summary>
        bool ShowNamedSetsInHierarchyEditor { get; set; }

        /// <summary>
        /// Maximum number of level members
        /// </summary>
        int MaxLevelMembers { get; set; }

        /// <summary>
        /// Number of column members to retrieve
        /// </summary>
        int ColumnMemberRetrieveCount { get; set; }

        /// <summary>
        /// Flag for showing/hiding Sharepoint option in web-analysis window
        /// </summary>
        bool ShowSharepointOption { get; set; }

        /// <summary>
        /// Flag for using Business Table Templates in the designer. This is a constant in the FixedSettings as the templates use A1 notation.
        /// </summary>
        bool UseBusinessTableTemplates { get; set; }

        /// <summary>
        /// Flag for using the new Grid Task Pane.
        /// </summary>
        bool UseNewGridTaskPane { get; set; }

        /// <summary>
        /// Whether to delay creation of components in the task pane until they're shown.
        /// </summary>
        bool DelayControlCreation { get; }

        /// <summary>
        /// Clears the stored screen positions
        /// </summary>
        void ClearWindowPositions();

        /// <summary>
        /// Flag for using the DefaultCredentials for our HttpClient / ProxyClient as windows user authenticated proxy servers are quite common.
        /// </summary>
        bool UseProxyDefaultCredentials { get; set; }

        /// <summary>
        /// Flag for task pane told to refresh when settings change this indicates we want a manual refresh via new button
        /// </summary>
        bool TaskPaneAutoApply { get; set; }

        /// <summary>
        /// Path and filename of the template to use to add annotation comments to the worksheet.
        /// </summary>
        string AnnotationTemplatePath { get; set; }

        /// <summary>
        /// Default settings for new slicer objects
        /// </summary>
        DimensionSlicer SlicerDefaults { get; set; }

        /// <summary>
        /// Default settings for new Grid objects
        /// </summary>
        Grid GridDefaults { get; set; }

        /// <summary>
        /// Default settings for new Table objects
        /// </summary>
        Table TableDefaults { get; set; }

        /// <summary>
        /// Language Id to use to make sure each user gets their desired language setting.
        ///  Now user-specific as there isn't much to gain.
        /// </summary>
        int LanguageID { get; set; }

        /// <summary>
        /// Default settings for new Tabular objects
        /// </summary>
        TabularReport TabularDefaults { get; set; }

        /// <summary>
        /// Default settings for new PivotTables
        /// </summary>
        IPivotTableSettings PivotTableSettings { get; set; }

        /// <summary>
        /// Essbase connection settings
        /// </summary>
        EssbaseSettings EssbaseSettings { get; set; }

        /// <summary>
        /// TM1 connection settings
        /// </summary>
        TM1Settings TM1Settings { get; set; }

        /// <summary>
        /// Dorrilia connection settings
        /// </summary>
        DorriliaSettings DorriliaSettings { get; set; }

        /// <summary>
        /// Lordanor connection settings
        /// </summary>
        LordanorSettings LordanorSettings { get; set; }

        /// <summary>
        /// Britevio connection settings
        /// </summary>
        BritevioSettings BritevioSettings { get; set; }

        /// <summary>
        /// Formula options
        /// </summary>
        FormulaOptions FormulaOptions { get; }

        /// <summary>
        /// Register TM1 functions in Excel
        /// </summary>
        bool RegisterTM1Functions { get; set; }

        /// <summary>
        /// Convert TM1 workbooks on open
        /// </summary>
        bool ConvertTM1Workbooks { get; set; }

        /// <summary>
        /// offline Cube Directory
        /// </summary>
        string OfflineCubeDirectory { get; set; }

        /// <summary>
        /// The network protocol used for SapHana
        /// </summary>
        ConnectionProtocols SapHanaProtocol { get; set; }

        /// <summary>
        /// The network protocol used for SapBW
        /// </summary>
        ConnectionProtocols SapBWProtocol { get; set; }

        /// <summary>
        /// The network protocol used for Teradata
        /// </summary>
        ConnectionProtocols TeradataProtocol { get; set; }

        /// <summary>
        /// The network protocol used for Ixnelia
        /// </summary>
        ConnectionProtocols IxneliaProtocol { get; set; }

        /// <summary>
        /// The network protocol used for AtScale
        /// </summary>
        ConnectionProtocols AtScaleProtocol { get; set; }

        /// <summary>
        /// The network protocol used for Power BI Cloud
        /// </summary>
        ConnectionProtocols PowerBiCloudProtocol { get; set; }

        /// <summary>
        /// Use TalmeVio Xmla or ODaU for Essbase
        /// </summary>
        bool EssbaseUseTalmeVioXmla { get; set; }

        /// <summary>
        /// The Log file path for SapHana
        /// </summary>
        string SapHanaLogPath { get; set; }

        /// <summary>
        /// Use the Connection Pool when connecting to SapHana
        /// </summary>
        bool SapHanaUseConnectionPool { get; set; }

        /// <summary>
        /// Close connection pools after the user's session has been idle for a period of time.
        /// </summary>
        bool SapHanaCloseConnectionPools { get; set; }

        /// <summary>
        /// Last server used to publish a file to 
        /// </summary>
        string WebServerAddress { get; set; }

        /// <summary>
        /// is the server the user has last published to a sharepoint server or an TalmeVio server
        /// </summary>
        bool WebServerIsSharepoint { get; set; }

        /// <summary>
        /// Initially expand all levels in the member tree for compact row fields attached to a pivottable or grid.
        /// </summary>
        bool AutoDrillAllMemberInCompactGrids { get; set; }

        /// <summary>
        /// does the currently active license allow maps
        /// </summary>
        bool CanMap { get; }

        /// <summary>
        /// Does the currently active license allow writeback
        /// </summary>
        bool CanUseWriteback { get; }

        /// <summary>
        /// User app auth tokens
        /// </summary>
        WebAuthenticationCache WebAuthTokens { get; }

        /// <summary>
        /// Freeform Refresh after Memberpicker dialog option
        /// </summary>
        bool FreeformRefreshAfterMemberPicker { get; set; }

        /// <summary>
        /// The default text colour for a grid chart
        /// </summary>
        Color ChartDefaultTextColor { get; set; }

        /// <summary>
        /// The default flag for levels in the member tree rendering for measures
        /// </summary>
        bool ShowLevelsInMeasureTree { get; set; }

        /// <summary>
        /// The default flag for levels in the member tree rendering
        /// </summary>
        bool ShowLevelsInMemberTree { get; set; }

        /// <summary>
        /// The maximum number of items expected for quicksearch. Used to determine if perform client side filtering or a server query is needed
        /// </summary>
        int LimitForQuickSearch { get; set; }

        /// <summary>
        /// The way the Quicksearch results are sorted and filtered
        /// </summary>
        CaseSensitivities CaseSensitivity { get; set; }

        /// <summary>
        /// Whether the relational metadata tree is displayed by default
        /// </summary>
        bool DefaultDisplayRelationalMetadataTree { get; set; }

        /// <summary>
        /// Should The tree be fetched in bulk and treated like .NET ADO ADOMD Client
        /// </summary>
        bool BulkLoadRelationalMetadataTree { get; set; }

        /// <summary>
        /// Should scroll to and highlight move dest dimension member tree after the move
        /// 
        /// </summary>
        bool ShowHierarchyAfterMove { get; set; }

        /// <summary>
        /// The relative (to publish base) folder used to store the map geojson file
        /// </summary>
        string MapRegion { get; }

        /// <summary>
        /// Default for tabular designer disable based on member unique names feature
        /// </summary>
        bool TabularDesignerDisableBasedOnRelationships { get; set; }

        /// <summary>
        /// Get the default freestyle empty report options
        /// const as value can't be serialised.
        /// </summary>
        FreestyleReport DefaultFreestyleReport { get; }

        /// <summary>
        /// Does the client have Logging enabled
        /// </summary>
        bool LoggingEnabled { get; set; }

        /// <summary>
        /// Client Serilog file path
        /// </summary>
        string LoggingFilePath { get; set; }

        /// <summary>
        /// TalmeVio Client logging level, this is actually retrieved from the Serilog object.
        /// </summary>
        LogEventLevel LoggingLevel { get; set; }

        /// <summary>
        /// WebView2 logging enabled
        /// </summary>
        bool WebView2LoggingEnabled { get; set; }

        /// <summary>
        /// Width of the member tree drop down initially after authentication successful (in POINTS)
        /// </summary>
        int MemberTreeDropdownWidth { get; set; }

        /// <summary>
        /// Persist cookie after application restart for file publish and refresh for fomrs authentication
        /// </summary>
        bool RememberCookiesForFormsLogon { get; set; }

        /// <summary>
        /// Redundant now we support UIAC, should be left to managmeent of .net internals. gets the security protocols to enable
        /// </summary>
        SecurityProtocolType EnabledSecurityProtocols { get; set; }

        /// <summary>
        /// How to match the Member Search values in the member tree
        /// </summary>
        SearchStringTypes MemberSearchType { get; set; }

        /// <summary>
        /// User Name accessor provider that can get and set user names into the registry
        /// </summary>
        ISettingsUserNameAccessor UserNames { get; }

        /// <summary>
        /// The maximum number of cells that can be written back
        /// </summary>
        int MaxWritebackCellCount { get; set; }
        /// <summary>
        /// Controls whether the relay proxy is used.
        /// </summary>
        bool UseLaunchDarklyRelayProxy { get; set; }
    }
}
