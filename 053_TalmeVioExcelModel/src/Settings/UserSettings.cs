using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.PivotTable;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Settings;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Model.Settings
{
	/// <summary>All the user settings for TalmeVio</summary>
	[Serializable]
	public class UserSettings : SerialisableObject, IUserSettings
	{
		/// <summary>Default timeout used by the web services.</summary>
		public const int DefaultWebServiceSendTimeout = 1;

		/// <summary>
		/// This is the value exposed through MaxRecentColours.
		/// </summary>
		private const int _maxRecentColours = 64;

		private SettingsUserNameAccessor _userNameAccessor;

		#region RecentConnections

		///<Summary>Collection of recent servers</Summary>
		public RecentServers RecentServers { get; set; }

		/// <summary>
		/// This is filled from relationalserverlist and merged with recentodatasources on load.
		/// </summary>
		public RecentRelationalServers RecentRelationalServers { get; set; }

		/// <summary>Last Relational Connection type (for SQL page)</summary>
	    public RelationalConnectionType LastRelationalServertype { get; set; }

		///<summary>Collection of Recent SQL Connections</summary>
	    public RelationalConnectionCollection RecentRelationalConnections { get; set; }

		///<summary>Collection of recent connections</summary>
		public ConnectionCollection RecentConnections { get; set; }

		/// <summary>Object holding information on the form size and position</summary>
		public FormInfo FormInfo { get; private set; }
		#endregion
		#region Formatting

		///<summary>Pathname to format file</summary>
		public string FormatFile { get; set; }
		/// <summary>The location of the annotation template.</summary>
		public string AnnotationTemplatePath { get; set; }

		/// <summary>Should the format sheet be hidden.</summary>
		public bool HideFormatSheet { get; set; }


		#endregion
		#region Language
		/// <summary>Currently selected Language</summary>
		/// <value>LCID</value>
		public int LanguageID { get; set; }
		#endregion
		#region Task Pane
		///<summary>
		/// Should Levels be shown
		///</summary>
		public bool ShowLevelsInMemberTree { get; set; }

		///<summary>
		/// Should Levels be shown in the measures tree
		///</summary>
		public bool ShowLevelsInMeasureTree { get; set; }

		/// <summary>Whether cookies are remembered for forms logon.</summary>
		public bool RememberCookiesForFormsLogon { get; set; }

		///<summary>Whether slicer dimensions are sorted alphabetically</summary>
		public bool SortDimensionsAlphabetically { get; set; }

		/// <summary>Show the dimensions in folders</summary>
		public bool ShowDimensionsInFolders { get; set; }

		/// <summary>Show the sets in folders</summary>
		public bool ShowSetsInFolders { get; set; }

		/// <summary>Show the Named Sets in Folders in the Hierarchy Editor</summary>
		public bool ShowNamedSetsInHierarchyEditor { get; set; }

		/// <summary>Show the cubes in the current workbook in the cube picker (default is to show ALL cubes).</summary>
		public bool CubePickerShowInWorkbookOnly { get; set; }

		///<summary>Whether Measures are sorted alphabetically</summary>
		public bool SortMeasuresAlphabetically { get; set; }

		/// <summary>Show the Measure groups</summary>
		public bool ShowMeasureGroups { get; set; }

		/// <summary>Whether to open the task pane with a Parent-child hierarchy instead of the first one in the cube.</summary>
		public bool UseParentChildHierarchyAsDefaultHiererchy { get; set; }

		/// <summary>Whether Aggregates should be set as true for measures</summary>
		public bool MeasuresShowAggregateColumns { get; set; }

		/// <summary>Whether to show the hierarchy, rather than the level name if there is just one level selected.</summary>
		public bool ShowHierarchyAfterMove { get; set; }

		/// <summary>Whether to show the the relational metadata when the task pane is opened.</summary>
		public bool DefaultDisplayRelationalMetadataTree { get; set; }

		/// <summary>Whether to load the entire Relational metadata when connecting</summary>
		public bool BulkLoadRelationalMetadataTree { get; set; }

		/// <summary>Whether draggable labels are disabled</summary>
		public bool DisableDraggableLabels { get; set; }

		#endregion

		#region InteractiveOptions
		/// <summary>Number of members to retrieve per level. Default is 1000</summary>
		public int MaxLevelMembers { get; set; }

		/// <summary> Show the products connection dialog instead of the Wizard. </summary>
		public bool ShowConvertOptions { get; set; }

		/// <summary>Whether to use the proxy`s default credentials.</summary>
		public bool UseProxyDefaultCredentials { get; set; }

		///<summary>if true then always use the users windows credentials as the connection credentials to enable single sign in on each connection</summary>
		public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }

		///<summary>whether to use the new grid task pane</summary>
		public bool UseNewGridTaskPane { get; set; }

		/// <summary>Whether to use Business table Templates</summary>
		public bool UseBusinessTableTemplates { get; set; }

	    ///<summary>
	    /// Should the enhanced Shim-based controls should be shown
	    ///</summary>
		[Category("InteractiveOptions")]
	    public bool UseCppControlShim { get; set; }

		///<summary>
		/// Whether the right-click menu items are shown at the top
		///</summary>
		[Category("InteractiveOptions")]
	    public bool RightClickMenuAtTop { get; set; }

		///<summary>
		/// Tells the system to show the task pane for any new Grid that is inserted
		///</summary>
		[Category("InteractiveOptions")]
	    public bool DefaultToTaskPane { get; set; }

		/// <summary>Timeout used by the web services.</summary>
		public int WebServiceSendTimeout { get; set; }

		#endregion
		#region PublishOptions
		/// <summary>The endpoint to the TalmeVio Web server</summary>
		[Category("PublishOptions")]
		public string WebServerAddress { get; set; }

        /// <summary>Is the TalmeVio Web server a MS SharePoint site</summary>
		[Category("PublishOptions")]
		public bool WebServerIsSharepoint { get; set; }

        /// <summary>Show the Sharepoint option when connecting to SharePoint</summary>
		[Category("PublishOptions")]
		public bool ShowSharepointOption { get; set; }

		/// <summary>Recent TalmeVio Web servers</summary>
		public RecentWebServers WebServerHistory { get; private set; }

		/// <summary>Favourites (pub grids and pub tables). First key is connection string for workbook.</summary>
		public Dictionary<string, List<PublishedFile>> Favourites { get; private set; }

		/// <summary>List of wizard pages to hide</summary>
		public List<string> HideWizardInfoPage { get; private set; }

		/// <summary>Maximum published columns</summary>
		[Category("PublishOptions")]
		public int MaxPublishedColumns { get; set; }

		/// <summary>Maximum published rows</summary>
		[Category("PublishOptions")]
		public int MaxPublishedRows { get; set; }

		///<summary> Whether or not web server logging is enabled</summary>
		[Category("PublishOptions")]
		public bool LogPublishing { get; set; }

		#endregion
		#region Settings
		///<summary>Whether filters use single members.</summary>
		public bool SingleMembersOnFilters { get; set; }

		///<summary>Options for how formulas work</summary>
		public FormulaOptions FormulaOptions { get; private set; }

		///<summary>Default grid when creating new grids</summary>
		public Grid GridDefaults { get; set; }

		///<summary>Default table when creating new tables</summary>
		public Table TableDefaults { get; set; }

		///<summary>Default slicer when creating new slicers</summary>
		public DimensionSlicer SlicerDefaults { get; set; }

		///<summary>Default Small Multiple Chart when creating new small multiple charts</summary>
		public SmallMultipleChart SmallMultipleChartDefaults { get; set; }

		/// <summary>Default Tabular Report</summary>
		public TalmeVio.Data.TabularDefinition.TabularReport TabularDefaults { get; set; }

		/// <summary>If true then live actions use Custom:Bookmarks, Custom:URLs as default actions Multi.</summary>
		public bool DefaultActionsIgnoreMulti { get; set; }

		/// <summary>If true then TalmeVio choose members for hierarchies, in the task pane, where needed. If false users must manually select the members for all hierarchies.</summary>
		public bool AutomaticMemberSelection { get; set; }

		/// <summary>If true then TalmeVio uses the colloquial and dimension/measure names for all measures and dimensions (instead of the technical
		/// names). If false the technical names are always used.</summary>
		public bool UseIndexNameAsCaption { get; set; }
		#endregion

		/// <summary>
		/// Maximum number of recent colours
		/// </summary>
		public int MaxRecentColours { get { return _maxRecentColours; } }

		/// <summary>
		/// Recently used colours
		/// </summary>
		public List<Color> RecentColours { get; private set; }

		/// <summary>
		/// Max number of Members to retrieve for Columns when in peformance mode
		/// </summary>
		public int ColumnMemberRetrieveCount { get; set; }

		/// <summary>
		/// Column to sort the custom interface by
		/// </summary>
		public ColourInterfaceSortBy ColourInterfaceSortBy { get; set; }
		/// <summary>
		/// Tabular designer's setting for the behaviour of an Engine that incorporates Relationships.
		/// </summary>
		public bool TabularDesignerDisableBasedOnRelationships { get; set; }
		/// <summary>
		/// Tabular designer's setting for the dragging levels instead of hierarchies
		/// </summary>
		public bool TabularDesignerDragLevelsInsteadOfHierarchy { get; set; }
		/// <summary>
		/// Whether we drill up on header double click in a Table
		/// </summary>
		public bool TablesDrillUpOnHeaderDoubleClick { get; set; }
		/// <summary>
		/// The maximum number of cells to writeback without a warning.
		/// </summary>
		public int MaxWritebackCellCount { get; set; }

		/// <summary>
		/// Default date to use for finding the current year.
		/// </summary>
		public DateTime CustomYearEndDate { get; set; }


		/// <summary>Default webserver to use when adding external comments. (useful for anonymous login)</summary>
		public string DefaultCommentWebserver { get; set; }

		/// <summary>
		/// Whether the powerpivot connection is enabled
		/// </summary>
		public bool EnablePowerPivotConnections { get; set; }

        /// <summary>
		/// How sensitive text matches are to capital letters.
		/// </summary>
        public CaseSensitivities CaseSensitivity { get; set; }

        /// <summary>
        /// What search types are used when searching dimension members
        /// </summary>
        public SearchStringTypes MemberSearchType { get; set; }

        /// <summary>
        /// What the grid default title is when creating new grids
        /// </summary>
        public string DefaultGridTitle { get; set; }

		/// <summary>
		/// Whether the All member is automatically drilled in compact grids
		/// </summary>
		public bool AutoDrillAllMemberInCompactGrids { get; set; }

        /// <summary>
        /// What task panel info has been saved
        /// </summary>
        public TaskPaneInfoCollection TaskPaneInfos { get; private set; }

        /// <summary>
        /// Member count limit for the quick search.
        /// </summary>
        public int LimitForQuickSearch { get; set; }

        /// <summary>
        /// How the advanced search for dimension members is initially shown.
        /// </summary>
        public bool SearchShowAdvanced { get; set; }

        /// <summary>
        ///When a query is identified as long running, the number of seconds until sql cancel is attempted.
        /// </summary>
        public int LongQueryCancelTimeout { get; set; }
        /// <summary>
        /// Whether the Long SQL Query cancel is enabled
        /// </summary>
        public bool LongQueryCancelTimeoutEnabled { get; set; }
        /// <summary>
        /// Sets the default timeout to be used for all queries.
        /// </summary>
        public int? DefaultConnectionTimeout { get; set; }

		/// <summary>
        /// Image Management Settings
        /// </summary>
		public ImsSettings Ims { get; private set; }

        /// <summary>
        /// Map Region
        /// </summary>
		public string MapRegion { get; set; }
		
		/// <summary>
        /// Pivot Table Settings
        /// </summary>
        public IPivotTableSettings PivotTableSettings { get; set; }

		/// <summary>
		/// The Local cube directory that we will start download from when refreshing an offline cube
		/// </summary>
		public string OfflineCubeDirectory { get; set; }
        /// <summary>
        /// Essbase specific configuration
        /// </summary>
		public EssbaseSettings EssbaseSettings { get; set; }
		/// <summary>
		/// TM1 specific configuration
		/// </summary>
		public TM1Settings TM1Settings { get; set; }

        /// <summary>
        /// Dorrilia specific configuration
        /// </summary>
        public DorriliaSettings DorriliaSettings { get; set; }

        /// <summary>
        /// Lordanor specific configuration
        /// </summary>
        public LordanorSettings LordanorSettings { get; set; }

        /// <summary>
        /// Freeform Refresh after Memberpicker dialog option
        /// </summary>
        public bool FreeformRefreshAfterMemberPicker { get; set; }

		/// <summary>
		/// This is read from britevioSettings and written by BritevioSettings.WriteXml. SetDefaults
		/// sets OAuthAppsJsonUrl to null.
		/// </summary>
		public BritevioSettings BritevioSettings { get; set; }
		/// <summary>
		/// Common SAP Hana Protocol
		/// </summary>
	    public ConnectionProtocols SapHanaProtocol { get; set; }
		/// <summary>
		/// Common SAP BW protocol
		/// </summary>
		public ConnectionProtocols SapBWProtocol { get; set; }

        /// <summary>
        /// Common Teradata Protocol
        /// </summary>
        public ConnectionProtocols TeradataProtocol { get; set; }
		/// <summary>
		/// Common Ixnelia Protocol
		/// </summary>
		public ConnectionProtocols IxneliaProtocol { get; set; }
        /// <summary>
        /// Common AtScale Protocol
        /// </summary>
        public ConnectionProtocols AtScaleProtocol { get; set; }

        /// <summary>
        /// Common PowerBI Cloud Protocol
        /// </summary>
        public ConnectionProtocols PowerBiCloudProtocol { get; set; }

        /// <summary>
        /// Whether to use TalmeVio client connections for Essbase or the custom DataEngine
        /// </summary>
        public bool EssbaseUseTalmeVioXmla { get; set; }

        /// <summary>
        /// The data engine factory types, as JSON.
        /// </summary>
        public string DataEngineFactoryTypesJson { get; set; }

		/// <summary>
		/// Location of the log directory for SAP driver.
		/// </summary>
	    public string SapHanaLogPath { get; set; }

		/// <summary>
		/// Whether to enable the SAP Connection Pool.
		/// </summary>
	    public bool SapHanaUseConnectionPool { get; set; }

		/// <summary>
		/// Whether to enable Close the SAP Connection Pools.
		/// </summary>
	    public bool SapHanaCloseConnectionPools { get; set; }

		/// <summary>
		/// Item to turn on the execute script UI. For debugging use.
		/// </summary>
	    public bool ShowExecuteScriptUI { get; set; }

		/// <summary>
		/// This defaults to false and is saved as registerTM1Functions.
		/// </summary>
		public bool RegisterTM1Functions { get; set; }

		/// <summary>
		/// Enable TM1 Workbook Conversion
		/// </summary>
		public bool ConvertTM1Workbooks { get; set; }

		/// <summary>
		/// Path to Chromium 
		/// </summary>
	    public String ChromiumPath { get; set; }

		/// <summary>
		/// Default Text color for charts 
		/// </summary>
	    public Color ChartDefaultTextColor { get; set; }

		/// <summary>
		/// Selected Text Driver for Pivot Definition link.
		/// </summary>
		public TextDrivers PivotDefinitionTextDriver { get; set; }

		/// <summary>
		/// Should we check that Text Driver is Registered before creating a Pivot Definition link to Excel
		/// </summary>
		public bool CheckTextDriverIsRegistered { get; set; }

	    /// <summary>
	    /// The Default FreeStyle Report to create
	    /// </summary>
	    public TalmeVio.Model.Freestyle.FreestyleReport DefaultFreestyleReport { get; private set; }

		/// <summary>Currently enabled security protocols.</summary>
		public SecurityProtocolType EnabledSecurityProtocols { get; set; }

		/// <summary>
		/// The client ID for Azure authentication.
		/// </summary>
		public string AzureClientID { get; set; }

		/// <summary>
		/// The OAuth2 client secret for Azure authentication.
		/// </summary>
		public string AzureClientSecret { get; set; }

		/// <summary>
		/// The OAuth2 Redirect URI for Azure authentication.
		/// </summary>
		public string AzureRedirectUri { get; set; }

		/// <summary>
		/// The OAuth2 Authority URL for Azure authentication.
		/// </summary>
		public string AzureAuthorityUrl { get; set; }

		/// <summary>
		/// Whether to use the LaunchDarkly relay proxy.
		/// </summary>
		public bool UseLaunchDarklyRelayProxy { get; set; }
		
		/// <summary>
		/// Don't show the nag dialog about truncated small multiples
		/// </summary>
		public bool DontShowSmallMultTruncatedWarning { get; set; }

		/// <summary>
		/// Logging level to be used for Serilog logging
		/// </summary>
		public TalmeVioLogger.LogEventLevel LoggingLevel { get; set; } = TalmeVioLogger.LogEventLevel.Warning;
		/// <summary>
		/// Whether structured logging is enabled
		/// </summary>
		public bool LoggingEnabled { get; set; }
		/// <summary>
		/// File path to which the structured logs are written
		/// </summary>
		public string LoggingFilePath { get; set; }

		/// <summary>
		/// Whether WebView2 logging is enabled
		/// </summary>
		public bool WebView2LoggingEnabled { get; set; }

		/// <summary>
		/// Path of the WebView2 log, next to the structured log file
		/// </summary>
		public string WebView2LoggingPath
		{
			get
			{
				try
				{
					// For example, a LoggingFilePath of "C:\logs\app.log" gives
					// "C:\logs\webview2.log". A null path, a root path with no directory, or a
					// path that the Path methods reject all give null.
					if (LoggingFilePath == null)
					{
						return null;
					}
					string logDirectory = Path.GetDirectoryName(LoggingFilePath);
					if (logDirectory != null)
					{
						return Path.Combine(logDirectory, "webview2.log");
					}
				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Loads whether or not logging logs are enabled, the logging level to use, and the path
		/// to which the structured logs should be written
		/// </summary>
		private void LoadLogSettings()
		{
			// The mere existence of the config file means logging is on. Its contents only supply
			// the level and the file path.
			string configPath = TalmeVioLogger.Configuration.GetUsedConfigFilePath();
			if (File.Exists(configPath))
			{
				LoggingEnabled = true;
				using (StreamReader sr = System.IO.File.OpenText(configPath))
				using (var jsonReader = new Newtonsoft.Json.JsonTextReader(sr))
				{
					dynamic json = Newtonsoft.Json.Linq.JToken.ReadFrom(jsonReader);
					var serilog = json.Serilog;
					var minLevelSetting = serilog?.MinimumLevel;
					if (minLevelSetting != null)
					{
						// Without a MinimumLevel entry, LoggingLevel keeps its current value,
						// which is Warning unless set earlier.
						LoggingLevel = Enum.ParseEnum<TalmeVioLogger.LogEventLevel>(minLevelSetting.Value);
					}
					// Only the first sink named File supplies the path. Without one,
					// LoggingFilePath keeps its previous value.
					foreach (dynamic writeTo in (System.Collections.IEnumerable)serilog?.WriteTo)
					{
						if (writeTo.Name == "File")
						{
							LoggingFilePath = writeTo.Args?.path?.Value;
							break;
						}
					}
				}
			}
			else
			{
				LoggingEnabled = false;
				return;
			}
		}
		/// <summary>
		/// Saves whether or not logging logs are enabled, the logging level to use, and the path
		/// to which the structured logs should be written
		///<para>The saved configuration file follows the required format from Serilog as shown here:
		///<example>
		///{
		///  "Serilog": {
		///    "MinimumLevel": "Debug",
		///    "WriteTo": [
		///      { "Name": "Debug" },
		///      { "Name": "File",
		///        "Args": {
		///          "path": "C:\\someFile\\workbooks\\logs\\.debug.log",
		///		     "rollingInterval": "Day",
		///		     "retainedFileCountLimit": 10,
		///			 "restrictedToMinimumLevel": "Verbose"
		///        }
		///      }
		///    ]}
		///}
		///</example>
		/// </para>
		/// </summary>
		private void SaveLogSettings()
		{
			// With logging enabled, an existing config is edited in place and other keys are kept;
			// otherwise a fresh config is built. With logging disabled, the file is renamed aside.
			string configPath = TalmeVioLogger.Configuration.GetUsedConfigFilePath();
			if (LoggingEnabled)
			{
				Newtonsoft.Json.Linq.JToken config;
				bool changesMade = false;
				if (System.IO.File.Exists(configPath))
				{
					using (System.IO.StreamReader sr = System.IO.File.OpenText(configPath))
					using (var jsonReader = new Newtonsoft.Json.JsonTextReader(sr))
					{
						config = Newtonsoft.Json.Linq.JToken.ReadFrom(jsonReader);
					}
					dynamic serilog = ((dynamic)config).Serilog;
					// A missing MinimumLevel counts as needing a change, so it gets written.
					if (LevelNeedsChanging((Newtonsoft.Json.Linq.JToken)serilog.MinimumLevel))
					{
						serilog.MinimumLevel = this.LoggingLevel.ToString();
						changesMade = true;
					}

					// Only the first File sink is updated. Without a File sink that has Args, only
					// MinimumLevel can change.
					dynamic fileSink = ((IEnumerable<dynamic>)serilog?.WriteTo).FirstOrDefault(sink => sink.Name.Value == "File");
					dynamic fileArgs = fileSink?.Args;
					if (fileArgs != null)
					{
						if (LevelNeedsChanging((Newtonsoft.Json.Linq.JToken)fileArgs.restrictedToMinimumLevel))
						{
							fileArgs.restrictedToMinimumLevel = this.LoggingLevel.ToString();
							changesMade = true;
						}
						// A changed LoggingFilePath replaces the sink's path, including when
						// LoggingFilePath is null.
						if (LoggingFilePath != fileArgs.path.Value)
						{
							fileArgs.path = this.LoggingFilePath;
							changesMade = true;
						}
					}
				}
				else
				{
					//initialise the log config file from scratch
					config = new Newtonsoft.Json.Linq.JObject(
						new Newtonsoft.Json.Linq.JProperty("Serilog",
							new Newtonsoft.Json.Linq.JObject(
								new Newtonsoft.Json.Linq.JProperty("MinimumLevel", this.LoggingLevel.ToString()),
								new Newtonsoft.Json.Linq.JProperty("WriteTo",
									new Newtonsoft.Json.Linq.JArray(
										new Newtonsoft.Json.Linq.JObject(
											new Newtonsoft.Json.Linq.JProperty("Name", "Debug")
										),
										new Newtonsoft.Json.Linq.JObject(
											new Newtonsoft.Json.Linq.JProperty("Name", "File"),
											new Newtonsoft.Json.Linq.JProperty("Args",
												new Newtonsoft.Json.Linq.JObject(
													new Newtonsoft.Json.Linq.JProperty("path", this.LoggingFilePath),
													new Newtonsoft.Json.Linq.JProperty("rollingInterval", "Day"),
													new Newtonsoft.Json.Linq.JProperty("retainedFileCountLimit", 10),
													new Newtonsoft.Json.Linq.JProperty("restrictedToMinimumLevel", this.LoggingLevel.ToString())
												)
											)
										)
									)
								)
							)
						)
					);
					changesMade = true;
				}
				// The file is rewritten only when something differs, so an up-to-date config is
				// left untouched.
				if (changesMade)
				{
					try
					{
						using (StreamWriter file = File.CreateText(configPath))
						using (var writer = new Newtonsoft.Json.JsonTextWriter(file) { Formatting = Newtonsoft.Json.Formatting.Indented })
						{
							config.WriteTo(writer);
						}
					}
					catch (UnauthorizedAccessException)
					{//write to a fallback location
						// When the primary path can't be written, the same config goes to the
						// secondary path. Any other exception, or a failure here, reaches
						// SaveSettings, which swallows it.
						using (StreamWriter file = File.CreateText(TalmeVioLogger.Configuration.GetSecondaryConfigFilePath()))
						using (var writer = new Newtonsoft.Json.JsonTextWriter(file) { Formatting = Newtonsoft.Json.Formatting.Indented })
						{
							config.WriteTo(writer);
						}
					}
				}

			}
			//Disable logging by moving the config file aside
			else if (File.Exists(configPath))
			{
				// File.Move throws when the destination exists, so an older .old copy is deleted
				// first. Renaming keeps the previous configuration on disk for re-enabling. With
				// logging off and no config file, nothing happens.
				if (File.Exists(configPath + ".old"))
				{
					File.Delete(configPath + ".old");
				}
				File.Move(configPath, configPath + ".old");
			}

			bool LevelNeedsChanging(Newtonsoft.Json.Linq.JToken levelToken)
			{
				// A missing level token returns true, so the level is always written in that case.
				return levelToken == null || this.LoggingLevel != Enum.ParseEnum<TalmeVioLogger.LogEventLevel>(levelToken.ToObject<string>());
			}
		}

		#region Constructor

		/// <summary>Constructs a settings object. Setting defaults here. Loading sets the actual values.</summary>
        public UserSettings()
		{
			RecentConnections = new ConnectionCollection();
			RecentRelationalConnections = new RelationalConnectionCollection();
			RecentServers = new RecentServers();
			RecentRelationalServers = new RecentRelationalServers();
			Favourites = new Dictionary<string, List<PublishedFile>>();
			FormulaOptions = new FormulaOptions();
			HideWizardInfoPage = new List<string>();
			WebServerHistory = new RecentWebServers();
			RecentColours = new List<Color>();
			FormInfo = new FormInfo();
			TaskPaneInfos = new TaskPaneInfoCollection();
			TaskPaneAutoApply = true;
			UseIndexNameAsCaption = false;
			ShowConvertOptions = false;
			UseProxyDefaultCredentials = false;
			AllowSingleSignOnUsingOSPrimaryAccount = false;
			// SetDefaults later sets UseNewGridTaskPane to true, so this false never survives
			// construction.
			UseNewGridTaskPane = false;
			UseBusinessTableTemplates = false;
			this.UseCppControlShim = true;
			// Keys ignore case in the current culture. These session dictionaries are not written
			// by WriteXml.
			SessionUserAndPasswords = new Dictionary<string, Tuple<string, string>>(StringComparer.CurrentCultureIgnoreCase);
			SessionAuthCodes = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
			_userNames = new Dictionary<Tuple<string, int, string>, string>();
			_userNameAccessor = new SettingsUserNameAccessor(_userNames);

			EssbaseSettings = new EssbaseSettings();
			TM1Settings = new TM1Settings();
            DorriliaSettings = new DorriliaSettings();
            LordanorSettings = new LordanorSettings();
			BritevioSettings = new BritevioSettings();
            WebAuthTokens = new WebAuthenticationCache();

            Ims = new ImsSettings();
            DefaultFreestyleReport = new TalmeVio.Model.Freestyle.FreestyleReport();
            // SetDefaults must run after every object above exists. It clears RecentColours,
            // WebAuthTokens and DorriliaSettings.AvailableModelStatuses, and it sets members on
            // FormulaOptions, EssbaseSettings, TM1Settings, DorriliaSettings and BritevioSettings.
            // Moving it earlier would throw NullReferenceException.
            SetDefaults();
		}

        /// <summary>
        /// Use this function when connected to a webserver. Setups the Hints for future connections (load from workbook)
        /// and sets the Webserver Address.
        /// </summary>
        /// <param name="strServer"></param>
        /// <param name="isSharepoint"></param>
        public void WebServerConnected(string strServer, bool isSharepoint)
        {
            WebServerAddress = strServer;
            WebServerIsSharepoint = isSharepoint;
            // Removing before inserting at 0 moves an existing server to the front instead of
            // duplicating it. For example, [A, B, C] becomes [B, A, C] after connecting to B.
            if (WebServerHistory.Contains(strServer))
            {
                WebServerHistory.Remove(strServer);
            }
            WebServerHistory.Insert(0, strServer, isSharepoint);
        }

	    /// <summary>Set the initial values for when the settings file isn't loaded.</summary>
        private void SetDefaults()
        {
            LanguageID = GetDefaultLanguage();
            MaxLevelMembers = 1000;
            ColumnMemberRetrieveCount = 1000;
            MaxPublishedColumns = 256;
            MaxPublishedRows = 1000;
            
            HideFormatSheet = false;
            FormatFile = GetDefaultFormatFile();
            // The template is expected next to the executing assembly.
            AnnotationTemplatePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\AnnotationTemplates.pptx";
            SingleMembersOnFilters = false;
            FormulaOptions.ReplaceNullValues = true;
            FormulaOptions.ReplaceNullValuesWith = "";
            FormulaOptions.EnabledWriteback = false;
            FormulaOptions.IndentOnDrill = true;
            FormulaOptions.SuppressNullsOnDrill = true;
            FormulaOptions.ValidateMembers = true;
            FormulaOptions.ValidateMemberHierarchies = false;
            FormulaOptions.UseXL3LookupLegacyByDefault = false;
            SortDimensionsAlphabetically = true;
            ShowSetsInFolders = true;
            ShowNamedSetsInHierarchyEditor = true;
            MeasuresShowAggregateColumns = true;
            DefaultDisplayRelationalMetadataTree = true;
            BulkLoadRelationalMetadataTree = false;
            RightClickMenuAtTop = false;
            DefaultToTaskPane = false;
            RecentColours.Clear();
			ColourInterfaceSortBy = ColourInterfaceSortBy.ValueAscending;
            DefaultActionsIgnoreMulti = false;
            LastRelationalServertype = RelationalConnectionType.None;
            TabularDesignerDisableBasedOnRelationships = false;
            TabularDesignerDragLevelsInsteadOfHierarchy = false;
            TablesDrillUpOnHeaderDoubleClick = true;
            MaxWritebackCellCount = 10000;
            WebServiceSendTimeout = DefaultWebServiceSendTimeout;
            CubePickerShowInWorkbookOnly = false;
            ShowMeasureGroups = true;
            SortMeasuresAlphabetically = true;
            UseParentChildHierarchyAsDefaultHiererchy = true;
            ShowHierarchyAfterMove = true;
            // The year is taken when defaults are set, so the default is 31 December of that year.
            CustomYearEndDate = new DateTime(DateTime.Now.Year, 12, 31);
            EnablePowerPivotConnections = true;
            EssbaseSettings.EnsureHierarchyInUniqueNames = false;
            EssbaseSettings.CaptionType = EssbaseSettings.CaptionTypes.DescriptionThenName;
            TM1Settings.CheckSslCertificates = true;
            TM1Settings.UseServerAsHost = true;
            TM1Settings.UseMdxSearching = false;
            TM1Settings.Localize = true;
            DorriliaSettings.UsePublicApi = false;
            DorriliaSettings.UseUniversalLogin = false;
            DorriliaSettings.AvailableModelStatuses.Clear();
            DorriliaSettings.CdaAppType = "talmevio-excel";

			BritevioSettings.OAuthAppsJsonUrl = null;
			//Is pooling the default
            SapHanaUseConnectionPool = true;
			//Don't close connection pools - rarely need to.
            SapHanaCloseConnectionPools = false;
            RegisterTM1Functions = false;
			ConvertTM1Workbooks = false;
            SapHanaProtocol = ConnectionProtocols.Xmla;
            SapBWProtocol = ConnectionProtocols.Xmla;
            TeradataProtocol = ConnectionProtocols.MdxCl;
            IxneliaProtocol = ConnectionProtocols.Xmla;
            AtScaleProtocol = ConnectionProtocols.Xmla;
            PowerBiCloudProtocol = ConnectionProtocols.Xmla;
            EssbaseUseTalmeVioXmla = false;
            DataEngineFactoryTypesJson = null;
            CaseSensitivity = CaseSensitivities.Insensitive;
            DefaultGridTitle = "";
            LimitForQuickSearch = 10000;
            MemberSearchType = SearchStringTypes.StartsWith;
            SearchShowAdvanced = false;
            LongQueryCancelTimeout = 20000;
            LongQueryCancelTimeoutEnabled = true;
			DisableDraggableLabels = true;
            SaveSessionPasswords = true;
            ShowExecuteScriptUI = false;
			AutoDrillAllMemberInCompactGrids = true;
            PivotTableSettings = new TalmeVio.Data.PivotTable.Settings();
            WebAuthTokens.Clear();
            ChartDefaultTextColor = Color.Empty;
            LordanorPublishToTalmeVio = false;
            UseTalmeVioNewUI = false;
            UseNewGridTaskPane = true;
            ConnectionListView = true;
            PivotDefinitionTextDriver = TextDrivers.TalmeVioCsvClient;
            CheckTextDriverIsRegistered = true;
            DefaultFreestyleReport = new TalmeVio.Model.Freestyle.FreestyleReport();
            EnabledSecurityProtocols = Net.DefaultSecurityProtocols;
			AzureClientID = AzureClientSecret = AzureRedirectUri = AzureAuthorityUrl = null;
			UseLaunchDarklyRelayProxy = false;
        }

        /// <summary>Gets the language setting that corresponds with the current OS UI language.</summary>
        /// <returns>The LCID for the Language</returns>
        private int GetDefaultLanguage()
        {
            try
            {
                // This reads the 32-bit view of HKEY_LOCAL_MACHINE.
                using (RegistryKey oRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey oAppReg = oRegistry.OpenSubKey(@"SOFTWARE\TalmeVio Ltd\TalmeVio Excel Edition", false))
                    {
                        // A missing key gives null through ?., and a missing value gives the
                        // default 1. A value stored as anything but an integer, or any registry
                        // error, also ends at 1.
                        object oLCIDValue = oAppReg?.GetValue("DefaultLanguage", 1);
                        if (oLCIDValue is int)
                        {
                            return (int)oLCIDValue;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return 1; //Default is English
        }
        /// <summary>Gets the location of the default format file.</summary>
        /// <returns>The location of the file.</returns>
        private string GetDefaultFormatFile()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\formatsheet.xlsx";
        }
        #endregion


        /// <summary>
        /// Clears all stored window positions.
        /// </summary>
        public void ClearWindowPositions()
        {
            FormInfo.Forms.Clear();
        }
		#region Favourites
		/// <summary>
		/// Determines whether a favourite exists.
		/// </summary>
		/// <param name="pubGrid">The pub grid to check.</param>
		/// <returns></returns>
		public bool FavouriteExists(PublishedGrid pubGrid)
		{
			// Names are compared case-insensitively in the current culture. The lookup creates an
			// empty list when the key is missing, so even this check adds a dictionary entry.
			// Empty lists write nothing in WriteXml.
			return GetFavouriteCollection((ITableQuery)pubGrid.Grid.Report).Any(pg =>
				string.Equals(pg.PublicationInfo.Name, pubGrid.PublicationInfo.Name, StringComparison.CurrentCultureIgnoreCase));
		}
		/// <summary>
		/// Determines whether a favourite exists.
		/// </summary>
		/// <param name="pubTable">The pub table to check.</param>
		/// <returns></returns>
		public bool FavouriteExists(PublishedTable pubTable)
		{
			return GetFavouriteCollection(pubTable.Table.Query).Any(pg => 
				string.Equals(pg.PublicationInfo.Name, pubTable.PublicationInfo.Name, StringComparison.CurrentCultureIgnoreCase));
		}
        /// <summary>
        /// Adds a favourite.
        /// </summary>
        /// <param name="pubGrid">The pub grid to add.</param>
        public void AddFavourite(PublishedGrid pubGrid)
        {
            List<PublishedFile> pubGrids = GetFavouriteCollection((ITableQuery)pubGrid.Grid.Report);
            // Duplicate names are not rejected here. The list is re-sorted by name after every
            // add, so it stays ordered case-insensitively.
            pubGrids.Add(pubGrid);
			pubGrids.Sort((pg1, pg2) => 
				string.Compare(pg1.PublicationInfo.Name, pg2.PublicationInfo.Name, StringComparison.CurrentCultureIgnoreCase));
        }

		/// <summary>Adds a favourite.</summary>
		/// <param name="pubTable">The pub table to add.</param>
		public void AddFavourite(PublishedTable pubTable)
		{
			List<PublishedFile> pubTables = GetFavouriteCollection(pubTable.Table.Query);
			// This uses the same rule as for grids: no duplicate check, then re-sort by name.
			pubTables.Add(pubTable);

			pubTables.Sort((pg1, pg2) =>
				string.Compare(pg1.PublicationInfo.Name, pg2.PublicationInfo.Name, StringComparison.CurrentCultureIgnoreCase));
		}
        /// <summary>Removes the favourite.</summary>
        /// <param name="Qry">The QRY.</param>
        /// <param name="Name">The name of the favourite to be removed.</param>
        public void DeleteFavourite(ITableQuery Qry, string Name)
        {
            // Every favourite with the name is removed, not just the first.
            GetFavouriteCollection(Qry).RemoveAll(pg =>
                string.Equals(pg.PublicationInfo.Name, Name, StringComparison.CurrentCultureIgnoreCase));
        }
		/// <summary>
		/// Gets the favourite collection key.
		/// </summary>
		/// <param name="Qry">The query.</param>
		/// <returns>The key to be used for the favourite collection in the dictionary.</returns>
		public static string GetFavouriteCollectionKey(ITableQuery Qry)
		{
			// The connection key wins whenever the query has a connection. Only a SqlQuery without
			// one falls back to its relational connection string, and any other query throws
			// NotSupportedException.
			if (Qry.Connection != null)
			{
				return GetFavouriteCollectionKey(Qry.Connection);
			}
			else if (Qry is TalmeVio.Data.Relational.SqlQuery)
			{
				return ((TalmeVio.Data.Relational.SqlQuery)Qry).RelationalConnection.ConnectionString.Value;
			}
			throw new NotSupportedException();
		}
		private static string GetFavouriteCollectionKey(Connection Conn)
		{
			return Conn.GetConnectionKey();
		}
		/// <summary>
		/// Gets the favourite collection for a given query.
		/// </summary>
		/// <param name="Qry">The query.</param>
		/// <returns>The favourite collection for the Qry.</returns>
		private List<PublishedFile> GetFavouriteCollection(ITableQuery Qry)
		{
			return GetFavouriteCollection(GetFavouriteCollectionKey(Qry));
		}
		private List<PublishedFile> GetFavouriteCollection(Connection Conn)
		{
			return GetFavouriteCollection(GetFavouriteCollectionKey(Conn));
		}
		private List<PublishedFile> GetFavouriteCollection(string strConnKey)
		{
			List<PublishedFile> files;
			// A missing key creates and stores an empty list, so callers can add to the returned
			// list directly.
			if (!Favourites.TryGetValue(strConnKey, out files))
			{
				files = new List<PublishedFile>();
				Favourites.Add(strConnKey, files);
			}
			return files;
		}

		#endregion
		#region RecentConnections

		/// <summary>Adds the recent connection.</summary>
		/// <param name="conn">The conn.</param>
		public void AddRecentConnection(object conn)
		{
			// Objects of any other type are ignored without error.
			if (conn is Connection)
				AddRecentConnection(conn as Connection);
			else if (conn is RelationalConnection)
				AddRecentRelationalConnection(conn as RelationalConnection);
		}

		/// <summary>Adds the recent SQL connection.</summary>
		/// <param name="oNewConn">The new conn.</param>
	    public void AddRecentRelationalConnection(RelationalConnection oNewConn)
	    {
			if (oNewConn.Type == RelationalConnectionType.JoinedTable ||
		        oNewConn.Type == RelationalConnectionType.TalmeVioLinkedTable ||
		        oNewConn.Type == RelationalConnectionType.TalmeVioInternal)
				return; // Don't save relational connections used by TalmeVio internally.

		    foreach (RelationalConnection Con in RecentRelationalConnections)
		    {
			    // A match by connection key is updated in place, so it keeps its list position and
			    // no second entry with that key is added.
			    if (Con.GetConnectionKey() == oNewConn.GetConnectionKey())
			    {
				    Con.CopyFrom(oNewConn);
				    Con.LastConnected = DateTime.Now;
				    return;
			    }
		    }

		    // The stored entry is a separate copy, so later changes to the caller's connection
		    // don't reach the recent list.
		    RelationalConnection oNewCon = new RelationalConnection();
		    oNewCon.CopyFrom(oNewConn);
		    oNewCon.LastConnected = DateTime.Now;
		    RecentRelationalConnections.Add(oNewCon);
	    }

        /// <summary> Add a Connection object to the list of latest connections.</summary>
        /// <param name="oNewConn"> The connection object to add to the list.</param>
        public void AddRecentConnection(Connection oNewConn)
        {
            foreach (Connection Con in RecentConnections)
            {
                // A matched entry is overwritten in place and keeps its position. Only unmatched
                // connections are appended at the end.
                if (CompareRecentConnections(oNewConn, Con))
                {
                    SetupSavedConnection(oNewConn, Con);
                    return;
                }
            }

			//if we reach here then not in the list so create new one.
			Connection oSaveCon = new Connection();
			SetupSavedConnection(oNewConn, oSaveCon);

            RecentConnections.Add(oSaveCon);
        }

        private static void SetupSavedConnection(Connection oNewConn, Connection oSaveCon)
        {
            // Variables are cleared after the copy so query variables are neither kept in the
            // recent list nor written to settings.
            oSaveCon.CopyFrom(oNewConn);
            oSaveCon.Variables.Clear();
            oSaveCon.LastConnected = DateTime.Now;
        }

        /// <summary>Compare the Connection objects to determine if considered the same. This is used when deciding to add
        /// connections to the most recently used list etc..</summary>
        /// <param name="conn1"> A Connection object to compare</param>
        /// <param name="conn2"> A Connection object to compare</param>
        /// <returns>true if the connections are considered the same otherwise false</returns>
        private bool CompareRecentConnections(Connection conn1, Connection conn2)
        {
            //not equal if types don't match
            if (conn1.Type != conn2.Type || conn1.ResolverType != conn2.ResolverType)
                return false;
            //special case for powerpivots
            if (conn1.Type == ConnectionType.PowerPivot)
            {
                // Power Pivot entries match on the XL3PbiDbCaption property and the cube alone,
                // ignoring case. A property missing on both sides counts as equal.
                string strCaption1, strCaption2;
                conn1.Properties.TryGetValue("XL3PbiDbCaption", out strCaption1);
                conn2.Properties.TryGetValue("XL3PbiDbCaption", out strCaption2);

                return (string.Equals(strCaption1, strCaption2, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(conn1.Cube.Value, conn2.Cube.Value, StringComparison.OrdinalIgnoreCase));
            }
            if (conn1.ResolverType == ResolverTypes.Ims)
            {
                // IMS entries match on auth server and customer alone. Two IMS connections for the
                // same server and customer with different cubes therefore count as one entry.
                string authUrl1, customer1, authUrl2, customer2;
                conn1.Properties.TryGetValue("XL3_IMS_AUTHSERVER", out authUrl1);
                conn1.Properties.TryGetValue("XL3_IMS_CUSTOMER", out customer1);
                conn2.Properties.TryGetValue("XL3_IMS_AUTHSERVER", out authUrl2);
                conn2.Properties.TryGetValue("XL3_IMS_CUSTOMER", out customer2);

                return (string.Equals(authUrl1, authUrl2, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(customer1, customer2, StringComparison.OrdinalIgnoreCase));
            }

            // Other connections fall back to the == operator of Connection.
            return conn1 == conn2;
        }

        #endregion

        #region ReadXml / WriteXml

		/// <summary>reads the xml from the file.</summary>
		/// <param name="reader">The reader.</param>
		/// <exception cref="System.Exception">Unexpected Node</exception>
		public override void ReadXml(XmlReader reader)
        {
			// The reader must be on the usersettings start element. A self-closing element is
			// consumed and leaves every value as it was.
			if (reader.LocalName != @"usersettings") throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.Read();	// first time in move from the start element to the first member element

			// Read Elements
			// Comparison is case sensistive so that xmlns can be skipped
			// Settings file is case sensitive
			while (true)
			{
				// Every case must consume its whole element, by a ReadElementContentAs call, a
				// child ReadXml or Skip. A case that leaves the reader in place would make this
				// loop run forever. Matching is case sensitive, so mixed-case or odd names such as
				// measuresShowAggregateColumns, dorriliaSettings and defaultactionsignoremutli
				// must stay exactly as WriteXml writes them.
				switch (reader.LocalName)
				{
					// Reaching the closing tag sets UseCppControlShim to true, so a value read
					// from useenhancedcontrols does not outlast the load of a non-empty file.
					case "usersettings":
						UseCppControlShim = true;
						reader.Read(); return;
					case "languageid":
						// ReadElementContentAsInt throws on empty or non-numeric text. The
						// exception ends this file's load inside LoadSettings, and later elements
						// in the same file are not read.
						LanguageID = reader.ReadElementContentAsInt();
						break;
					case "maxlevelmembers":
						MaxLevelMembers = reader.ReadElementContentAsInt();
						break;
					case "columnmemberretrievecount":
						ColumnMemberRetrieveCount = reader.ReadElementContentAsInt();
						break;
					case "recentrelationalconnections":
						// This steps into the wrapper WriteXml writes. The collection is read only
						// when its first child is sqlconnections, then one more node is passed.
						reader.Read();
						if (reader.LocalName == "sqlconnections")
						{
							RecentRelationalConnections.ReadXml(reader);
						}
						reader.Read();
						break;
				    case "showlevelsinmembertree":
						ShowLevelsInMemberTree = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "showlevelsinmeasuretree":
						ShowLevelsInMeasureTree = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "showdimensionsinfolders":
						ShowDimensionsInFolders = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "showsetsinfolders":
						ShowSetsInFolders = IsTrue(reader.ReadElementContentAsString());
						break;
                    case "sortdimensionsalphabetically":
						SortDimensionsAlphabetically = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "showmeasuregroups":
						ShowMeasureGroups = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "sortmeasuresalphabetically":
						SortMeasuresAlphabetically = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "cubepickershowinworkbookonly":
						CubePickerShowInWorkbookOnly = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "usepcdefaulthier":
						UseParentChildHierarchyAsDefaultHiererchy = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "measuresShowAggregateColumns":
						MeasuresShowAggregateColumns = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "shownamedsetsinhierarchyeditor":
						ShowNamedSetsInHierarchyEditor = IsTrue(reader.ReadElementContentAsString());
						break;
					case "defaultactionsignoremutli":
						DefaultActionsIgnoreMulti = IsTrue(reader.ReadElementContentAsString());
						break;
					case "automaticmemberselection":
						AutomaticMemberSelection = IsTrue(reader.ReadElementContentAsString());
						break;
					case "useindexnameascaption":
						UseIndexNameAsCaption = IsTrue(reader.ReadElementContentAsString());
						break;
					case "showhierarchyaftermove":
						ShowHierarchyAfterMove = IsTrue(reader.ReadElementContentAsString());
						break;
					case "defaultdisplayrelationalmetadatatree":
						DefaultDisplayRelationalMetadataTree = IsTrue(reader.ReadElementContentAsString());
						break;
					case "bulkloadrelationalmetadatatree":
						BulkLoadRelationalMetadataTree = IsTrue(reader.ReadElementContentAsString());
						break;
					case "showconvertoptions":
						ShowConvertOptions = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "useproxydefaultcredentials":
                        UseProxyDefaultCredentials = IsTrue(reader.ReadElementContentAsString());
                        break;
					case "allowsinglesignonusingosprimaryaccount":
						AllowSingleSignOnUsingOSPrimaryAccount = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "usenewgridtaskpane":
					    UseNewGridTaskPane = IsTrue(reader.ReadElementContentAsString());
					    break;
				    case "usebusinesstabletemplates":
					    UseBusinessTableTemplates = IsTrue(reader.ReadElementContentAsString());
					    break;
					case "useenhancedcontrols":
						UseCppControlShim = IsTrue(reader.ReadElementContentAsString());
						break;
					case "defaultcommentwebserver":
						DefaultCommentWebserver = reader.ReadElementContentAsString();
						break;
				    case "disabledraggablelabels":
						DisableDraggableLabels = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "singlemembersonfilters":
						SingleMembersOnFilters = IsTrue(reader.ReadElementContentAsString());
						break;
					case "taskpaneautoapply":
						TaskPaneAutoApply = IsTrue(reader.ReadElementContentAsString());
						break;
					case "recentconnections":
						ReadRecentConnections(reader);
						break;
				    case "recentodatasources":
				    {
				        // OData servers from this element are merged into RecentRelationalServers
				        // as OData entries. WriteXml never writes recentodatasources, so after a
				        // save these servers persist only through relationalserverlist.
				        List<string> odataConns = new List<string>();
				        odataConns.ReadXml(reader, "recentodatasources", "odatasource");
				        foreach (string odataConn in odataConns)
				        {
				            RecentRelationalServers.AddServer(RelationalConnectionType.OData, odataConn);
				        }
				        break;
				    }
				    case "serverlist":
						RecentServers.ReadXml(reader);
						break;
					case "relationalserverlist":
						RecentRelationalServers.ReadXml(reader);
						break;
					case "lastrelationalservertype":
						RelationalConnectionType conType;
						// WriteXml stores the enum name. A name that doesn't parse keeps the
						// previous connection type.
						if (System.Enum.TryParse(reader.ReadElementContentAsString(), out conType))
							LastRelationalServertype = conType;
						break;
					case "slicerdefaults":
						// The wrapper holds one child element. Step into it, let the child read
						// itself, then step past the wrapper's end tag. Each load replaces the
						// previous default with a new object.
						reader.Read();
						SlicerDefaults = new DimensionSlicer();
						SlicerDefaults.ReadXml(reader);
						reader.Read();
						break;
					case "griddefaults":
						reader.Read();
						GridDefaults = new Grid();
						GridDefaults.ReadXml(reader);
						reader.Read();
						break;
					case "tabledefaults":
						reader.Read();
						TableDefaults = new Table();
						TableDefaults.ReadXml(reader);
						reader.Read();
						break;
					case "tabulardefaults":
						reader.Read();
						TabularDefaults = new TalmeVio.Data.TabularDefinition.TabularReport();
						TabularDefaults.ReadXml(reader);
						reader.Read();
						break;
					case "smcdefaults":
						reader.Read();
						SmallMultipleChartDefaults = new SmallMultipleChart();
						SmallMultipleChartDefaults.ReadXml(reader);
						reader.Read();
						break;
					case "favourites":
						ReadFavourites(reader);
						break;
					case "webserverhistory":
						// This is a plain list of server names, appended with Add. The webservers
						// element is read by WebServerHistory.ReadXml instead.
						List<string> strServers = new List<string>();
						strServers.ReadXml(reader, "webserverhistory", "webserver");
						strServers.ForEach(ws => WebServerHistory.Add(ws)); //for compatibility with v4.0
						break;
					case "webservers":		//Version 4.1 and higher
						WebServerHistory.ReadXml(reader);
						break;

					case "formatfile2007":
						FormatFile = reader.ReadElementContentAsString();
						break;
					case "hideformatsheet":
						HideFormatSheet = IsTrue(reader.ReadElementContentAsString());
						break;
					case "rightclickmenuattop":
						RightClickMenuAtTop = IsTrue(reader.ReadElementContentAsString());
						break;
					case "defaulttotaskpane":
						DefaultToTaskPane = IsTrue(reader.ReadElementContentAsString());
						break;
					case "withmembersonwhere":
						WithMembersOnWhere = IsTrue(reader.ReadElementContentAsString());
						break;
                    case "longquerycanceltimeout":
					    LongQueryCancelTimeout = reader.ReadElementContentAsInt();
					    break;
                    case "longquerycanceltimeoutenabled":
					    LongQueryCancelTimeoutEnabled = reader.ReadElementContentAsBoolean();
					    break;
					case "defaultconnectiontimeout":
						DefaultConnectionTimeout = reader.ReadElementContentAsInt();
						break;
					case "twopassquerymaxtuplecount":
						TwoPassQueryMaxTupleCount = reader.ReadElementContentAsInt();
						break;
					case "allowformulacalculationindesignmode":
						AllowFormulaCalculationInDesignMode = IsTrue(reader.ReadElementContentAsString());
						break;
					case "openworkbooksdisabled":
						OpenWorkbooksDisabled = IsTrue(reader.ReadElementContentAsString());
						break;
					case "lordanorpublishtotalmevio":
						LordanorPublishToTalmeVio = IsTrue(reader.ReadElementContentAsString());
						break;
					case "usetalmevionewui":
						UseTalmeVioNewUI = IsTrue(reader.ReadElementContentAsString());
						break;
					case "delaycontrolcreation":
						DelayControlCreation = IsTrue(reader.ReadElementContentAsString());
						break;
					case "hidesavepassword":
						HideSavePassword = IsTrue(reader.ReadElementContentAsString());
						break;
					case "webservicesendtimeout":
						{
							// Empty or non-numeric text keeps the current timeout instead of
							// throwing, unlike the other integer settings.
							string strWebSendTimeout = reader.ReadElementContentAsString();
							if (string.IsNullOrEmpty(strWebSendTimeout)) break;
							int iWebSendTimeout;
							if (!Int32.TryParse(strWebSendTimeout, out iWebSendTimeout)) break;
							WebServiceSendTimeout = iWebSendTimeout;
						}
						break;
					case "webserveraddress":
						WebServerAddress = reader.ReadElementContentAsString();
						break;
					case "webserverissharepoint":
						WebServerIsSharepoint = IsTrue(reader.ReadElementContentAsString());
						break;
					case "maxpubcols":
						MaxPublishedColumns = reader.ReadElementContentAsInt();
						break;
					case "maxpubrows":
						MaxPublishedRows = reader.ReadElementContentAsInt();
						break;
					case "logpublishing":
						LogPublishing = IsTrue(reader.ReadElementContentAsString());
						break;
					case "webview2loggingenabled":
						WebView2LoggingEnabled = IsTrue(reader.ReadElementContentAsString());
						break;
					case "showsharepointoption":
                        ShowSharepointOption = IsTrue(reader.ReadElementContentAsString());
						break;
					case "forcelocale":
						ForceLocale = reader.ReadElementContentAsString();
						break;
					case "enablepowerpivotconnections":
						EnablePowerPivotConnections = IsTrue(reader.ReadElementContentAsString());
						break;
					case "formulaoptions":
						FormulaOptions.ReadXml(reader);
						break;
					case "recentcolours":
						{
							//read from element
							RecentColours.ReadXml(reader, "recentcolours", "colour", s => ColorTranslator.FromHtml(s));
						}
						break;
					case "colourinterfacesortby":
						{
							// This uses the same tolerant parse as webservicesendtimeout. The cast
							// does not check that the number is a defined ColourInterfaceSortBy
							// value.
							string strSortBy = reader.ReadElementContentAsString();
							if (string.IsNullOrEmpty(strSortBy)) break;
							int iSortBy;
							if (!Int32.TryParse(strSortBy, out iSortBy)) break;
							ColourInterfaceSortBy = (ColourInterfaceSortBy)iSortBy;
                        }
						break;
					case "dontshowsmallmulttruncatedwarning":
						DontShowSmallMultTruncatedWarning = IsTrue(reader.ReadElementContentAsString());
						break;
					case "forminfo":
						FormInfo.ReadXml(reader);
						break;
					case "tabulardisableduetorelations":
						TabularDesignerDisableBasedOnRelationships = IsTrue(reader.ReadElementContentAsString());
						break;
					case "tabulardraglevelsnothier":
						TabularDesignerDragLevelsInsteadOfHierarchy = IsTrue(reader.ReadElementContentAsString());
						break;
					case "tablesdrilluponheader":
						TablesDrillUpOnHeaderDoubleClick = IsTrue(reader.ReadElementContentAsString());
						break;
					case "maxwritebackcellcount":
						MaxWritebackCellCount = reader.ReadElementContentAsInt();
						break;
					case "customyearenddate":
						// WriteXml writes the sortable "s" pattern, which DateTime.Parse reads
						// whatever the current culture is.
						CustomYearEndDate = DateTime.Parse(reader.ReadElementContentAsString());
						break;
                    case "casesensitivity":
                        CaseSensitivity = (CaseSensitivities) reader.ReadElementContentAsInt();
                        break;
                    case "defaultgridtitle":
                        DefaultGridTitle = reader.ReadElementContentAsString();
                        break;
                    case "taskpaneinfos":
                        TaskPaneInfos.ReadXml(reader);
                        break;
                    case "maxlimitsearch":
                        LimitForQuickSearch = reader.ReadElementContentAsInt();
			            break;
                    case "membersearchtype":
                        MemberSearchType = (SearchStringTypes) reader.ReadElementContentAsInt();
                        break;
                    case "searchshowadvanced":
                        SearchShowAdvanced = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "savesessionpasswords":
			            SaveSessionPasswords = IsTrue(reader.ReadElementContentAsString());
			            break;
                    case "mapregion":
                        MapRegion = reader.ReadElementContentAsString();
                        break;
					case "remembercookiesforformslogon":
						RememberCookiesForFormsLogon = IsTrue(reader.ReadElementContentAsString());
						break;
					case "usernames":
						// Keys go through KeyFromString, the inverse of the KeyToString used by
						// WriteXml.
						_userNames.ReadXml(reader, "usernames", "username", KeyFromString, un => un);
						break;
					case "ims":
						Ims.ReadXml(reader);
						break;
					case "pvtdatasettings":
						// This uses the same wrapper pattern as the defaults: step in, let
						// PivotTableSettings read its child, then step past the end tag.
						reader.Read();
						PivotTableSettings.ReadXml(reader);
						reader.Read();
						break;
					case "offlinecubedirectory":
						OfflineCubeDirectory = reader.ReadElementContentAsString();
                        break;
					case "essbasesettings":
						EssbaseSettings.ReadXml(reader);
						break;
					case "tm1settings":
						TM1Settings.ReadXml(reader);
						break;
				    case "dorriliaSettings":
				        DorriliaSettings.ReadXml(reader);
				        break;
					case "britevioSettings":
						BritevioSettings.ReadXml(reader);
						break;
					case "freestyleReport":
						DefaultFreestyleReport.ReadXml(reader);
						break;
					case "registerTM1Functions":
						RegisterTM1Functions = IsTrue(reader.ReadElementContentAsString());
						break;
					case "convertTM1Workbooks":
						ConvertTM1Workbooks = IsTrue(reader.ReadElementContentAsString());
						break;
					case "saphanaprotocol":
						SapHanaProtocol = (ConnectionProtocols)reader.ReadElementContentAsInt();
						break;
					case "sapbwprotocol":
						SapBWProtocol = (ConnectionProtocols)reader.ReadElementContentAsInt();
						break;
				    case "teradataprotocol":
					    TeradataProtocol = (ConnectionProtocols)reader.ReadElementContentAsInt();
					    break;
					case "kyvosprotocol":
						IxneliaProtocol = (ConnectionProtocols)reader.ReadElementContentAsInt();
					    break;
				    case "atscaleprotocol":
					    AtScaleProtocol = (ConnectionProtocols) reader.ReadElementContentAsInt();
					    break;
                    case "powerbicloudprotocol":
                        PowerBiCloudProtocol = (ConnectionProtocols)reader.ReadElementContentAsInt();
                        break;
                    case "essbaseusetalmevioxmla":
                        EssbaseUseTalmeVioXmla = IsTrue(reader.ReadElementContentAsString());
                        break;
					case "dataenginefactorytypesjson":
						DataEngineFactoryTypesJson = reader.ReadElementContentAsString();
						break;
					case "saphanalogpath":
						SapHanaLogPath = reader.ReadElementContentAsString();
						break;
					case "saphanauseconnectionpool":
						SapHanaUseConnectionPool = IsTrue(reader.ReadElementContentAsString());
						break;
					case "saphanacloseconnectionpools":
						SapHanaCloseConnectionPools = IsTrue(reader.ReadElementContentAsString());
						break;

					case "k1":
						WhiteLabel = reader.ReadElementContentAsString();
						break;
					case "k2":
						IncellOnly = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k3":
						CanMap = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k4":
						CanDesignSQL = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k5":
						CanPublish = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k6":
						CanUseWriteback = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k7":
						CanCreateLocalCubes = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k8":
						LicenseHash = reader.ReadElementContentAsString();
						break;
					case "k9":
						RuntimeOnly = IsTrue(reader.ReadElementContentAsString());
						break;
					case "k10":
						CanUseMessage = IsTrue(reader.ReadElementContentAsString());
						break;
				    case "highdpi":
					    HighDpi = IsTrue(reader.ReadElementContentAsString());
					    break;
					case "showexecutescriptui":
						ShowExecuteScriptUI = IsTrue(reader.ReadElementContentAsString());
                        break;
					case "autodrillallmemberincompactgrids":
						AutoDrillAllMemberInCompactGrids = IsTrue(reader.ReadElementContentAsString());
						break;
					case "chromiumpath":
						ChromiumPath = reader.ReadElementContentAsString();
						break;
					case "chartdefaulttextcolor":
						ChartDefaultTextColor = ColorTranslator.FromHtml(reader.ReadElementContentAsString());
						break;
					case "connectionlistview":
						ConnectionListView = IsTrue(reader.ReadElementContentAsString());
						break;
					case "pivotDefinitionTextDriver":
						PivotDefinitionTextDriver = (TextDrivers) reader.ReadElementContentAsInt();
						break;
					case "checktextdriverisregistered":
						CheckTextDriverIsRegistered = IsTrue(reader.ReadElementContentAsString());
						break;
					case "membertreedropdownwidth":
						MemberTreeDropdownWidth = reader.ReadElementContentAsInt();
						break;
					case "EnabledSecurityProtocols":
						EnabledSecurityProtocols = (SecurityProtocolType) reader.ReadElementContentAsInt();
						break;
					case "sensitivitylabelregex":
						SensitivityLabelRegex = reader.ReadElementContentAsString();
						break;
					case "sensitivitylabelmessage":
						SensitivityLabelMessage = reader.ReadElementContentAsString();
						break;
					case "irmpolicyregex":
						IRMPolicyRegex = reader.ReadElementContentAsString();
						break;
					case "irmpolicymessage":
						IRMPolicyMessage = reader.ReadElementContentAsString();
						break;
					case "authorisedownerregex":
						AuthorisedOwnerRegex = reader.ReadElementContentAsString();
						break;
					case "authorisedownermessage":
						AuthorisedOwnerMessage = reader.ReadElementContentAsString();
						break;
					case "AzureClientID":
						AzureClientID = reader.ReadElementContentAsString();
						break;
					case "AzureClientSecret":
						AzureClientSecret = reader.ReadElementContentAsString();
						break;
					case "AzureRedirectUri":
						AzureRedirectUri = reader.ReadElementContentAsString();
						break;
					case "AzureAuthorityUrl":
						AzureAuthorityUrl = reader.ReadElementContentAsString();
						break;
					case "UseLaunchDarklyRelayProxy":
						UseLaunchDarklyRelayProxy = IsTrue(reader.ReadElementContentAsString());
						break;
					default:
						// Unrecognised elements are skipped whole, so files carrying extra
						// elements still load.
						reader.Skip();
						break;
				}
			}
		}

        /// <summary>
        /// Reads the recent connections from XML
        /// </summary>
        /// <param name="reader">The reader <see cref="XmlReader"/></param>
        private void ReadRecentConnections(XmlReader reader)
        {
            // Clearing first means a later file with a recentconnections element replaces, rather
            // than extends, the list from an earlier file.
            RecentConnections.Clear();

            // Read Element
			if (reader.LocalName != @"recentconnections") throw new Exception("Unexpected Node");
			// A self-closing element leaves the list empty.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.Read();

			// Read Elements
			while (true)
			{
				switch (reader.LocalName)
				{
					case @"recentconnections":
						reader.Read();
						return;
					case @"connection":
						Connection oConn = new Connection();
						oConn.ReadXml(reader);
						RecentConnections.Add(oConn);
						break;
					default:
						reader.Skip();
						break;
				}
			}
        }

        /// <summary>reads the favourites from the xml.</summary>
        /// <param name="reader">The reader.</param>
        /// <exception cref="System.Exception">Unexpected Node</exception>
        private void ReadFavourites(XmlReader reader)
        {
            // Clearing first means a later file's favourites replace the earlier ones. The
            // per-connection grouping is rebuilt item by item because WriteXml writes all lists
            // flat.
            Favourites.Clear();
            // Element
			if (reader.LocalName != @"favourites") throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.Read();

            // Read Elements
			while (true)
			{
				switch (reader.LocalName)
				{
					case @"favourites":
						reader.Read();
						return;
					case @"publishedgrid":
						PublishedGrid oGrid = new PublishedGrid();
						oGrid.ReadXml(reader);
                        // Grids are grouped by their report connection's key, and tables by
                        // GetFavouriteCollectionKey of their query.
                        GetFavouriteCollection(oGrid.Grid.Report.Connection).Add(oGrid);
						break;
                    case @"publishedtable":
						PublishedTable oTable = new PublishedTable();
						oTable.ReadXml(reader);
						GetFavouriteCollection(oTable.Table.Query).Add(oTable);
						break;
					default:
						reader.Skip();
						break;
				}
			}

        }

        /// <summary> Write User Settings to an xml file</summary>
        /// <param name="writer">The writer <see cref="XmlWriter" /></param>
		public override void WriteXml(XmlWriter writer)
        {
			// Element
			writer.WriteStartElement(@"usersettings");

			// Elements
			writer.WriteElementString(@"languageid", LanguageID.ToString());
			writer.WriteElementString(@"maxlevelmembers", MaxLevelMembers.ToString());
			writer.WriteElementString(@"columnmemberretrievecount", ColumnMemberRetrieveCount.ToString());
			writer.WriteElementString(@"showlevelsinmembertree", BoolToString(ShowLevelsInMemberTree));
			writer.WriteElementString(@"showlevelsinmeasuretree", BoolToString(ShowLevelsInMeasureTree));
			writer.WriteElementString(@"showdimensionsinfolders", BoolToString(ShowDimensionsInFolders));
			writer.WriteElementString(@"showsetsinfolders", BoolToString(ShowSetsInFolders));
			writer.WriteElementString(@"sortdimensionsalphabetically", BoolToString(SortDimensionsAlphabetically));
			writer.WriteElementString(@"usepcdefaulthier", BoolToString(UseParentChildHierarchyAsDefaultHiererchy));
			writer.WriteElementString(@"measuresShowAggregateColumns", BoolToString(MeasuresShowAggregateColumns));
            writer.WriteElementString(@"showmeasuregroups", BoolToString(ShowMeasureGroups));
			writer.WriteElementString(@"sortmeasuresalphabetically", BoolToString(SortMeasuresAlphabetically));
		    writer.WriteElementString(@"cubepickershowinworkbookonly", BoolToString(CubePickerShowInWorkbookOnly));
			writer.WriteElementString(@"shownamedsetsinhierarchyeditor", BoolToString(ShowNamedSetsInHierarchyEditor));
			writer.WriteElementString(@"defaultdisplayrelationalmetadatatree", BoolToString(DefaultDisplayRelationalMetadataTree));
			writer.WriteElementString(@"bulkloadrelationalmetadatatree", BoolToString(BulkLoadRelationalMetadataTree));
			// A null string is written as an empty element and reads back as an empty string.
			writer.WriteElementString(@"webserveraddress", WebServerAddress);
			writer.WriteElementString(@"webserverissharepoint", WebServerIsSharepoint.ToString());
			writer.WriteElementString(@"maxpubcols", MaxPublishedColumns.ToString());
			writer.WriteElementString(@"maxpubrows", MaxPublishedRows.ToString());
			writer.WriteElementString(@"logpublishing", BoolToString(LogPublishing));
			writer.WriteElementString(@"webview2loggingenabled", BoolToString(WebView2LoggingEnabled));
			writer.WriteElementString(@"enablepowerpivotconnections", BoolToString(EnablePowerPivotConnections));
			writer.WriteElementString(@"singlemembersonfilters", BoolToString(SingleMembersOnFilters));
			writer.WriteElementString(@"automaticmemberselection", BoolToString(AutomaticMemberSelection));
			writer.WriteElementString(@"useindexnameascaption", BoolToString(UseIndexNameAsCaption));
			writer.WriteElementString(@"showhierarchyaftermove", BoolToString(ShowHierarchyAfterMove));
			writer.WriteElementString(@"showconvertoptions", BoolToString(ShowConvertOptions));
			writer.WriteElementString(@"useproxydefaultcredentials", BoolToString(UseProxyDefaultCredentials));
            writer.WriteElementString(@"allowsinglesignonusingosprimaryaccount", BoolToString(AllowSingleSignOnUsingOSPrimaryAccount));
			writer.WriteElementString(@"useenhancedcontrols", BoolToString(UseCppControlShim));
			writer.WriteElementString(@"defaultcommentwebserver", DefaultCommentWebserver);

            writer.WriteElementString(@"formatfile2007", FormatFile);
            // This is written only when set, so on load a missing element leaves it null.
            if (DefaultConnectionTimeout != null) writer.WriteElementString(@"defaultconnectiontimeout", DefaultConnectionTimeout.ToString());
			writer.WriteElementString(@"defaultactionsignoremutli", BoolToString(DefaultActionsIgnoreMulti));
			writer.WriteElementString(@"hideformatsheet", BoolToString(HideFormatSheet));

			writer.WriteElementString(@"rightclickmenuattop", BoolToString(RightClickMenuAtTop));
			writer.WriteElementString(@"defaulttotaskpane", BoolToString(DefaultToTaskPane));

			writer.WriteElementString(@"withmembersonwhere", BoolToString(WithMembersOnWhere));

			writer.WriteElementString(@"longquerycanceltimeout", LongQueryCancelTimeout.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString(@"longquerycanceltimeoutenabled", BoolToString(LongQueryCancelTimeoutEnabled));
			writer.WriteElementString(@"twopassquerymaxtuplecount", TwoPassQueryMaxTupleCount.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString(@"allowformulacalculationindesignmode", BoolToString(AllowFormulaCalculationInDesignMode));
			writer.WriteElementString(@"openworkbooksdisabled", BoolToString(OpenWorkbooksDisabled));
            writer.WriteElementString(@"webservicesendtimeout", WebServiceSendTimeout.ToString());
            writer.WriteElementString(@"taskpaneautoapply", BoolToString(TaskPaneAutoApply));
			writer.WriteElementString(@"dontshowsmallmulttruncatedwarning", BoolToString(DontShowSmallMultTruncatedWarning));

			// This is the enum name that ReadXml's TryParse expects.
			writer.WriteElementString(@"lastrelationalservertype", LastRelationalServertype.ToString());
			writer.WriteElementString(@"tabulardisableduetorelations", BoolToString(TabularDesignerDisableBasedOnRelationships));
			writer.WriteElementString(@"tabulardraglevelsnothier", BoolToString(TabularDesignerDragLevelsInsteadOfHierarchy));
			writer.WriteElementString(@"tablesdrilluponheader", BoolToString(TablesDrillUpOnHeaderDoubleClick));
			writer.WriteElementString(@"maxwritebackcellcount", MaxWritebackCellCount.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString(@"disabledraggablelabels", BoolToString(DisableDraggableLabels));
			// This gives the culture-independent form read back by DateTime.Parse in ReadXml.
			writer.WriteElementString(@"customyearenddate", CustomYearEndDate.ToString(@"s")); //Sortable date/Time Pattern
			writer.WriteElementString(@"casesensitivity", ((int)CaseSensitivity).ToString());
			writer.WriteElementString(@"defaultgridtitle", DefaultGridTitle);

            writer.WriteElementString(@"maxlimitsearch", LimitForQuickSearch.ToString());
			writer.WriteElementString(@"membersearchtype", ((int)MemberSearchType).ToString());
			writer.WriteElementString(@"searchshowadvanced", BoolToString(SearchShowAdvanced));

			writer.WriteElementString(@"savesessionpasswords", BoolToString(SaveSessionPasswords));
            writer.WriteElementString(@"mapregion", MapRegion);
			writer.WriteElementString(@"remembercookiesforformslogon", BoolToString(RememberCookiesForFormsLogon));
			writer.WriteElementString(@"chromiumpath", ChromiumPath);
			writer.WriteElementString(@"chartdefaulttextcolor", ColorTranslator.ToHtml(ChartDefaultTextColor));
			writer.WriteElementString("usenewgridtaskpane", BoolToString(UseNewGridTaskPane));
			writer.WriteElementString("usebusinesstabletemplates", BoolToString(UseBusinessTableTemplates));
			writer.WriteElementString(@"connectionlistview", BoolToString(ConnectionListView));
			writer.WriteElementString(@"pivotDefinitionTextDriver", ((int)PivotDefinitionTextDriver).ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString(@"checktextdriverisregistered", BoolToString(CheckTextDriverIsRegistered));
            writer.WriteElementString(@"lordanorpublishtotalmevio", BoolToString(LordanorPublishToTalmeVio));
            writer.WriteElementString(@"usetalmevionewui", BoolToString(UseTalmeVioNewUI));
            writer.WriteElementString(@"delaycontrolcreation", BoolToString(DelayControlCreation));
            writer.WriteElementString(@"showsharepointoption", BoolToString(ShowSharepointOption));
            writer.WriteElementString(@"forcelocale", ForceLocale);

			TaskPaneInfos.WriteXml(writer);
			
			// Sub Classes and Collections
			WebServerHistory.WriteXml(writer);
			FormulaOptions.WriteXml(writer);
			// Start element for Recent SQL connection
			writer.WriteStartElement("recentrelationalconnections");
			RecentRelationalConnections.WriteXml(writer);
			writer.WriteEndElement();

			// Start element for Recent Connections collection
			writer.WriteStartElement(@"recentconnections");
			foreach (Connection oConn in RecentConnections)
			{
				oConn.WriteXml(writer);
			}
			writer.WriteEndElement();

			// Start element for Favourites collection
			writer.WriteStartElement(@"favourites");
            // All lists are written flat. ReadFavourites regroups them by connection.
            foreach (var list in Favourites.Values)
            {
                foreach (var file in list)
                {
                    file.WriteXml(writer);
                }
            }
			writer.WriteEndElement();
			FormInfo.WriteXml(writer);

			if (GridDefaults != null)
			{
				// Start element for default grid
				writer.WriteStartElement(@"griddefaults");
				GridDefaults.WriteXml(writer);
				writer.WriteEndElement();
			}
			if (TableDefaults != null)
			{
				// Start element for default table
				writer.WriteStartElement(@"tabledefaults");
				TableDefaults.WriteXml(writer);
				writer.WriteEndElement();
			}
			if (TabularDefaults != null)
			{
				// Start element for default tabular report
				writer.WriteStartElement(@"tabulardefaults");
				TabularDefaults.WriteXml(writer);
				writer.WriteEndElement();
			}
			if (SmallMultipleChartDefaults != null)
			{
				// Start element for default small multiple chart
				writer.WriteStartElement(@"smcdefaults");
				SmallMultipleChartDefaults.WriteXml(writer);
				writer.WriteEndElement();
			}
			if(SlicerDefaults != null)
            {
                writer.WriteStartElement(@"slicerdefaults");
                SlicerDefaults.WriteXml(writer);
                writer.WriteEndElement();
            }
			RecentServers.WriteXml(writer);
            RecentColours.WriteXml(writer, "recentcolours", "colour",col => ColorTranslator.ToHtml(col));
			writer.WriteElementString(@"colourinterfacesortby", ((int)ColourInterfaceSortBy).ToString());
			RecentRelationalServers.WriteXml(writer);

			_userNames.WriteXml(writer, "usernames", "username", KeyToString, un => un);
			Ims.WriteXml(writer);

			// Start element for PivotTable Data Settings
			writer.WriteStartElement(@"pvtdatasettings");
			PivotTableSettings.WriteXml(writer);
			writer.WriteEndElement();

			EssbaseSettings.WriteXml(writer);
			TM1Settings.WriteXml(writer);
		    DorriliaSettings.WriteXml(writer);
		    BritevioSettings.WriteXml(writer);
            DefaultFreestyleReport.WriteXml(writer);
			writer.WriteElementString(@"registerTM1Functions", BoolToString(RegisterTM1Functions));
			writer.WriteElementString(@"convertTM1Workbooks", BoolToString(ConvertTM1Workbooks));
			writer.WriteElementString(@"saphanaprotocol", ((int)SapHanaProtocol).ToString());
			writer.WriteElementString(@"sapbwprotocol", ((int)SapBWProtocol).ToString());
		    writer.WriteElementString(@"saphanalogpath", SapHanaLogPath);
			writer.WriteElementString(@"saphanauseconnectionpool", BoolToString(SapHanaUseConnectionPool));
			writer.WriteElementString(@"saphanacloseconnectionpools", BoolToString(SapHanaCloseConnectionPools));

		    writer.WriteElementString(@"teradataprotocol", ((int)TeradataProtocol).ToString());
		    writer.WriteElementString(@"kyvosprotocol", ((int)IxneliaProtocol).ToString());
		    writer.WriteElementString(@"atscaleprotocol", ((int) AtScaleProtocol).ToString());

            writer.WriteElementString(@"powerbicloudprotocol", ((int)PowerBiCloudProtocol).ToString());

            writer.WriteElementString(@"essbaseusetalmevioxmla", BoolToString(EssbaseUseTalmeVioXmla));
			writer.WriteElementString(@"dataenginefactorytypesjson", DataEngineFactoryTypesJson);
			writer.WriteElementString(@"offlinecubedirectory", OfflineCubeDirectory);

			// License Information
			writer.WriteElementString(@"k1", WhiteLabel);
			writer.WriteElementString(@"k2", BoolToString(IncellOnly));
			writer.WriteElementString(@"k3", BoolToString(CanMap));
			writer.WriteElementString(@"k4", BoolToString(CanDesignSQL));
			writer.WriteElementString(@"k5", BoolToString(CanPublish));
			writer.WriteElementString(@"k6", BoolToString(CanUseWriteback));
			writer.WriteElementString(@"k7", BoolToString(CanCreateLocalCubes));
			writer.WriteElementString(@"k8", LicenseHash);
			writer.WriteElementString(@"k9", BoolToString(RuntimeOnly));
			writer.WriteElementString(@"k10", BoolToString(CanUseMessage));
            writer.WriteElementString(@"highdpi", BoolToString(HighDpi));
			writer.WriteElementString(@"showexecutescriptui", BoolToString(ShowExecuteScriptUI));
			writer.WriteElementString(@"autodrillallmemberincompactgrids", BoolToString(AutoDrillAllMemberInCompactGrids));
			writer.WriteElementString(@"membertreedropdownwidth", MemberTreeDropdownWidth.ToString());
			writer.WriteElementString(@"EnabledSecurityProtocols", ((int)EnabledSecurityProtocols).ToString(CultureInfo.InvariantCulture));

			writer.WriteElementString(@"sensitivitylabelregex", SensitivityLabelRegex);
			writer.WriteElementString(@"sensitivitylabelmessage", SensitivityLabelMessage);
			writer.WriteElementString(@"irmpolicyregex", IRMPolicyRegex);
			writer.WriteElementString(@"irmpolicymessage", IRMPolicyMessage);
			writer.WriteElementString(@"authorisedownerregex", AuthorisedOwnerRegex);
			writer.WriteElementString(@"authorisedownermessage", AuthorisedOwnerMessage);
			// Azure values are written only when non-empty. An absent element on load leaves
			// whatever an earlier file or SetDefaults set.
			if (!AzureClientID.IsNullOrEmpty())
				writer.WriteElementString(@"AzureClientID", AzureClientID);
			if (!AzureClientSecret.IsNullOrEmpty())
				writer.WriteElementString(@"AzureClientSecret", AzureClientSecret);
			if (!this.AzureRedirectUri.IsNullOrEmpty())
				writer.WriteElementString(@"AzureRedirectUri", AzureRedirectUri);
			if (!AzureAuthorityUrl.IsNullOrEmpty())
				writer.WriteElementString(@"AzureAuthorityUrl", AzureAuthorityUrl);
			writer.WriteElementString(@"UseLaunchDarklyRelayProxy", BoolToString(this.UseLaunchDarklyRelayProxy));

			// End Element
			writer.WriteEndElement();
		}

        /// <summary>Application data path</summary>
        /// <value>The path to the user's appdata path</value>
        public string AppDataPath { get; set; }

		/// <summary>Full name of User settings file</summary>
		/// <returns>The full name of the file</returns>
		private string GetUserSettingsFile()
		{
			// AppDataPath must be set before loading or saving. A null AppDataPath gives
			// "\settings.xml".
			return AppDataPath + @"\" + FileName;
		}
		/// <summary>
		/// Loads the fixed settings.
		/// </summary>
		public void LoadFixedSettings(TalmeVio.Model.WorkbookSet workbookSet)
		{
			// The program folder's settings.xml shares its name with the user file but is read
			// last in LoadSettings, so its values override the user's.
			LoadSettings(workbookSet as WorkbookSet, GetProgramFile("settings.xml"));
		}
		private string GetProgramFile(string file)
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), file);
		}

		/// <summary>Loads the settings.</summary>
		/// <param name="workbookSet">The workbook set.</param>
		public void LoadSettings(WorkbookSet workbookSet)
		{
			LoadSettings(workbookSet, GetProgramFile("defaults.xml"));
			LoadSettings(workbookSet, GetUserSettingsFile(), true);
			LoadFixedSettings(workbookSet);
			// FixupSettings runs after all three files, so it sees the format file path that
			// finally won.
			FixupSettings(workbookSet);
		}
		private void LoadSettings(WorkbookSet workbookSet, string settingsFile, bool loadLogSettings = false)
		{
			// Each file has its own try. A missing or unreadable file is logged and the next file
			// still loads. A file that fails partway keeps the elements read before the failure.
			try
			{
				if (File.Exists(settingsFile))
				{
					using (var env = new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
					{
						LoadXml(settingsFile);
					}
				}
				if (loadLogSettings)
				{
					LoadLogSettings();
				}
			}
			catch (Exception exc)
			{
				((Serilog.ILogger)ServiceProvider.Current.GetInstance<ITalmeVioLogger>()).Error(exc, "Error in LoadSettings");
			}
		}

		/// <summary>
		/// Fixups the settings.
		/// </summary>
		/// <param name="workbookSet">The workbook set.</param>
		private void FixupSettings(WorkbookSet workbookSet)
		{
			FixupFormatFile(workbookSet);
		}

		/// <summary>
		/// Fixups the format file.
		/// </summary>
		/// <param name="workbookSet">The workbook set.</param>
		private void FixupFormatFile(WorkbookSet workbookSet)
		{
			// Only a missing format file whose path lies under the 32-bit Program Files folder is
			// redirected, and only to a default file that exists. Other missing paths are left as
			// they are. This acts on workbookSet.UserSettings, not necessarily on this instance.
			if (File.Exists(workbookSet.UserSettings.FormatFile)) return;
			// old admin install options for 32 bit OS do  this
			string x86Folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			bool checkFormatFile = workbookSet.UserSettings.FormatFile.Contains(x86Folder);
			if (!checkFormatFile) return;
			if (File.Exists(GetDefaultFormatFile()))
			{
				workbookSet.UserSettings.FormatFile = GetDefaultFormatFile();
			}
		}

        #endregion

        #region Save Settings

        /// <summary>
        /// Saves the Settings
        /// </summary>
        public void SaveSettings()
        {
            try
            {
				// Only the user file is written, in UTF-16. Every exception is swallowed, so a
				// failed save gives no signal, and a failure while writing the XML also skips
				// SaveLogSettings.
				using (SerialisableObject.BeginPersisting())
					using (XmlTextWriter writer = new XmlTextWriter(GetUserSettingsFile(), System.Text.Encoding.Unicode))
						WriteXml(writer);
				SaveLogSettings();
            }
            catch (Exception)
            {
            }
        }

        #endregion

		/// <summary>
		/// Get the list of recent servers
		/// </summary>
		/// <param name="type">Connection type</param>
		/// <param name="resolverType">The resolverTypes <see cref="ResolverTypes"/></param>
		/// <returns>The recent server list <see cref="List{string}"/></returns>
		public IList<string> GetRecentServers(Object type, ResolverTypes resolverType)
		{
			if (type is ConnectionType)
			{
				if (resolverType == ResolverTypes.Ims)
				{
					// IMS keeps a single auth server URL rather than a history, so the list has at
					// most one entry.
					return !String.IsNullOrEmpty(Ims.AuthServerUrl) ? new List<string> { Ims.AuthServerUrl } : new List<string>();
				}
				return RecentServers.GetServers((ConnectionType)type);
			}
			if (type is RelationalConnectionType)
			{
				return RecentRelationalServers.GetServers((RelationalConnectionType)type);
			}
			// An unrecognised type returns a new empty list.
			return new List<string>();
		}
            
		/// <summary>
		/// Add a recent server to the list
		/// </summary>
		/// <param name="type">Connection type</param>
		/// <param name="resolverType">The resolverTypes <see cref="ResolverTypes"/></param>
		/// <param name="server">The server string</param>
		public void AddRecentServer(Object type, ResolverTypes resolverType, string server)
		{
			if (type is ConnectionType)
			{
				if (resolverType == ResolverTypes.Ims)
				{
					// The IMS auth server is overwritten, not added to a list.
					Ims.AuthServerUrl = server;
				}
				else
				{
					RecentServers.AddServer((ConnectionType)type, server);
				}
			}
			if (type is RelationalConnectionType)
			{
				RecentRelationalServers.AddServer((RelationalConnectionType)type, server);
			}
		}

		/// <summary>
		/// gets the recent connections.
		/// </summary>
		/// <returns>The ConnectionCollection</returns>
		public ConnectionCollection GetRecentConnections()
        {
            // This returns the live collection, so callers' changes are saved with the settings.
            return RecentConnections;
        }
		/// <summary>
		/// gets the recent relational connections
		/// </summary>
		/// <returns></returns>
	    public RelationalConnectionCollection GetRecentRelationalConnections()
	    {
		    return RecentRelationalConnections;
	    }


        /// <summary>
        /// Whether to apply the members in the task pane straight away or wait for the Apply button ot be pressed.
        /// </summary>
        public bool TaskPaneAutoApply { get; set; }

		/// <summary>
		/// With Members on Where pattern is on if enabled.
		/// </summary>
	    public bool WithMembersOnWhere
		{
			// The value lives on SpreadsheetFunctions.Settings, not in this object, so loading
			// this setting changes it there.
			get { return SpreadsheetFunctions.Settings.WithMembersOnWhere; }
			set { SpreadsheetFunctions.Settings.WithMembersOnWhere = value; }
		}

	    /// <summary>
		/// set a default maximum tuple count for two pass query behaviour
		/// </summary>
	    public int TwoPassQueryMaxTupleCount
		{
			// This is stored on SpreadsheetFunctions.Settings like WithMembersOnWhere.
			get { return SpreadsheetFunctions.Settings.TwoPassQueryMaxTupleCount; }
			set { SpreadsheetFunctions.Settings.TwoPassQueryMaxTupleCount = value; }
		}
	    /// <summary>
	    /// Should we use the xl3Lookup Legacy syntax by default
	    /// </summary>
	    public bool UseXL3LookupLegacyByDefault
	    {
			// This forwards to FormulaOptions, so the formulaoptions element persists it.
			get { return FormulaOptions.UseXL3LookupLegacyByDefault; }
			set { FormulaOptions.UseXL3LookupLegacyByDefault = value; }
	    }

	    /// <summary>Whether lookup functions should calculate when the workbook is in design mode.</summary>
		public bool AllowFormulaCalculationInDesignMode { get; set; }

        /// <summary>Whether open workbooks from file, are enabled or disabled</summary>
        public bool OpenWorkbooksDisabled { get; set; }


        #region Static Properties
        /// <summary>Name of the user settings file</summary>
        public static string FileName { get { return @"settings.xml"; } }

        #endregion

        /// <summary>
        /// Runtime only licence.
        /// </summary>
        public bool RuntimeOnly { get; set; }

        /// <summary>
        /// Whether or not to save the connection passwords.
        /// </summary>
        public bool SaveSessionPasswords { get; set; }
        /// <summary>
        /// For Basic authentication, the user name and password used when discovering using username and password. Stored plain text in this object.
        /// </summary>
        public Dictionary<string, Tuple<String, String>> SessionUserAndPasswords { get; set; }
        /// <summary>
        /// For Webserver authentication, the authentication cookie. Stored plain text in this object.
        /// </summary>
        public Dictionary<string, string> SessionAuthCodes { get; set; }

        /// <summary>
		/// Web server authentication tokens cached for data source profiles.
		/// </summary>
        public WebAuthenticationCache WebAuthTokens { get; private set; }

		/// <summary>
		/// The keys are written as "a|n|b" by KeyToString. The set of entries is created once in
		/// the constructor.
		/// </summary>
		private Dictionary<Tuple<string, int, string>, string> _userNames { get; }

		private string KeyToString(Tuple<string, int, string> tup)
		{
			// For example, ("srv", 3, "user") becomes "srv|3|user". The invariant culture keeps
			// the number readable by KeyFromString on any locale.
			return tup.Item1 + "|" + tup.Item2.ToString(CultureInfo.InvariantCulture) + "|" + tup.Item3;
		}
		private Tuple<string, int, string> KeyFromString(string tup)
		{
			// The text is split at the first two '|' characters. For example, "srv|3|user" gives
			// ("srv", 3, "user"). Everything after the second '|' becomes Item3, so Item3 may
			// contain '|' but Item1 may not. Text without a '|' makes Substring throw
			// ArgumentOutOfRangeException.
			int firstSep = tup.IndexOf('|');
			int secondSep = tup.IndexOf('|', firstSep + 1);
			return Tuple.Create(tup.Substring(0, firstSep), int.Parse(tup.Substring(firstSep + 1, secondSep - firstSep - 1), CultureInfo.InvariantCulture), tup.Substring(secondSep + 1));
		}

	    /// <summary>
		/// The connection type to use for Power Pivot connections.
	    /// </summary>
	    public ConnectionType PowerPivotConnectionType { get; set; }

	    /// <summary>White label product name</summary>
		public string WhiteLabel { get; internal set; }
		/// <summary>InCell only mode</summary>
		public bool IncellOnly { get; internal set; }
		/// <summary> True if Mapping is enabled</summary>
		public bool CanMap { get; internal set; }
		/// <summary> True if user can use IN cell message</summary>
	    public bool CanUseMessage { get; internal set; }
		/// <summary>True if access to SQL Designer</summary>
		public bool CanDesignSQL { get; internal set; }
		/// <summary>True if publishing is enabled</summary>
		public bool CanPublish { get; internal set; }
		/// <summary>True if Writeback is enabled</summary>
		public bool CanUseWriteback { get; internal set; }
		/// <summary>True if users can create local cubes.</summary>
		public bool CanCreateLocalCubes { get; set; }
		/// <summary>Server Licensing</summary>
		public string LicenseHash { get; internal set; }


        /// <summary>
		/// Whether or not High Dpi mode is supported
		/// </summary>
		public bool HighDpi
		{
			// The value lives on WorkbookSet.HighDpi, not in this object.
			get { return WorkbookSet.HighDpi; }
			set { WorkbookSet.HighDpi = value; }
		}
        /// <summary>
		/// Whether publishing from Lordanor to TalmeVio is enabled.
		/// </summary>
        public bool LordanorPublishToTalmeVio { get; set; }

		/// <summary>
		/// Whether the new TalmeVio UI is used
		/// </summary>
		public bool UseTalmeVioNewUI { get; set; }
		/// <summary>
        /// Whether or not controls can be created asyncronously.
        /// </summary>
		public bool DelayControlCreation { get; set; }
		/// <summary>
		/// Whether or not to hide the save password check box in the connection wizard.
		/// </summary>
		public bool HideSavePassword { get; set; }
		
		/// <summary>
		/// Force TalmeVio to run as a specific Locale. Used to have .NET emulate another operating system. 
		/// Usefulness may be limited. Known issue with TM1 Functions if not the same as the OS.
		/// </summary>
		public string ForceLocale { get; set; }

		/// <summary>
		/// Whether to show connections as a TreeView or a ListView. Only has an effect when the new Task pane is in use.
		/// </summary>
	    public bool ConnectionListView { get; set; }

	    /// <summary>
	    /// The width of the drop down TreeView on toolbars
	    /// </summary>
		public int MemberTreeDropdownWidth { get; set; }
		/// <summary>
		/// Accessor for the username and passwords to show hints etc...
		/// </summary>
		public ISettingsUserNameAccessor UserNames { get { return _userNameAccessor; } }

		// regex check for sensitivity label
		public string SensitivityLabelRegex { get; set; }
		// error if invalid
		public string SensitivityLabelMessage { get; set; }

		// regex check for IRM policy
		public string IRMPolicyRegex { get; set; }
		// error if invalid
		public string IRMPolicyMessage { get; set; }

		// regex check for Authorised Owner
		public string AuthorisedOwnerRegex { get; set; }
		// error if invalid
		public string AuthorisedOwnerMessage { get; set; }
	}
}
