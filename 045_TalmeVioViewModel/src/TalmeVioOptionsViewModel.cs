/*
 * Drives the application options dialog. Most options are read and written through the base
 * class's GetValue/SetValue store, while the TM1, Essbase, protocol, SAP HANA, Dorrilia and
 * Britevio options write straight into Settings sub-objects. The constructor builds the lookup
 * lists (web server URLs, languages, TLS protocols, environments), the browse commands and the
 * pivot view and formula child view models. Section visibility flags are computed on each read
 * from the licence check, the TM1 add-in flag or feature flags. AcceptEdit commits in a fixed
 * order: it shows a restart prompt, prunes the web server history, commits the child view models,
 * applies TLS flags, calls the base commit and finally reloads fixed settings. CancelEdit cancels
 * the children before the base.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;


using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;
using TalmeVio.Model.Settings;
using static TalmeVio.Resources.TextResources;
using static TalmeVio.TalmeVioLogger;
using TalmeVio.Environments;

namespace TalmeVio.ViewModel
{
	public class TalmeVioOptionsViewModel : ObjectPropertiesBaseViewModel
	{
		public TalmeVioOptionsViewModel(ApplicationContext ctx, IUserSettings settings)
			: base(ctx, settings)
		{
			_ctx = ctx;
			// The workbook set is resolved once here from the service locator and used only at the
			// end of AcceptEdit to reload fixed settings.
			_wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();

			// Holds a separate list of URLs. Deleting from it in the dialog does not touch the
			// stored history until AcceptEdit removes the matching history entries.
			WebServers = new ObservableCollection<string>(settings.WebServerHistory.Select(s => s.URL));

			// The command can run only while a server is selected, because an empty or null
			// selection leaves nothing to remove.
			DeleteWebServer = new RelayCommand(a => OnDeleteWebServer(), o => !string.IsNullOrEmpty(SelectedWebServer));

			// The child view model gets its own settings sub-object, and AcceptEdit and CancelEdit
			// forward to it.
			PivotViewOptions = new PivotViewOptionsViewModel(ctx, settings.PivotTableSettings);

			FormulaOptions = new FormulaOptionsViewModel(ctx, settings.FormulaOptions);

			BrowseFormatFile = new RelayCommand(a => OnBrowseFormatFile());

			BrowseChromiumPath = new RelayCommand(a => OnBrowseChromiumPath());
			BrowseLoggingFilePath = new RelayCommand(a => OnBrowseLoggingFilePath());

			ClearWindowPos = new RelayCommand(a => OnClearWindowPos());

			// The Control key state is sampled once, when the view model is built as the dialog
			// opens. Pressing or releasing Control later does not change whether advanced options
			// are shown.
			bool showAdvancedEditor = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
			DisplayAdvancedOptions = showAdvancedEditor;

			// For each language enum value in order, the caption comes from a resource key built
			// from the enum member name, and the numeric value is passed alongside it.
			Languages = Enum.GetOrderedValues<TextResourcesLanguage>().Select(x => new ListItemViewModel<TextResourcesLanguage>(Context, TextResources.GetString($"TextResources.TextResourcesLanguage.{x}", (int)x), x)).ToList();

			// Each protocol checkbox starts from the stored bitmask through the local function
			// below, so the dialog reflects the currently enabled flags.
			SecurityProtocols = new ObservableCollectionEx<ListItemViewModel<SecurityProtocolType>>(Enum.GetOrderedValues<SecurityProtocolType>().Select(x => new ListItemViewModel<SecurityProtocolType>(ctx, x.ToString(), x) { IsChecked = IsSecurityProtocolIncluded(x) }));

			// When this feature flag is off, the list keeps only the environment named "Default".
			var canPickAnaEnv = FeatureService.GetBoolFeatureValue("xl3.ui.dorriliaEnvironmentPicker");
			// Sort order is production environments first, then the "Default" entry, then
			// alphabetical by caption. For example, prod "Zeta", non-prod "Default" and non-prod
			// "Alpha" come out as Zeta, Default, Alpha. A null IsProduction counts as
			// non-production because of the == true comparison.
			DorriliaEnvironments = TalmeVio.Environments.Dorrilia.EnvironmentConfiguration.GetEnvironments().Where(x => canPickAnaEnv || x.Name == "Default").OrderByDescending(x=>x.IsProduction==true).ThenByDescending(x=>x.Name=="Default").ThenBy(x=>x.Caption).Select(env=>new ListItemViewModel<EnvironmentConfiguration>(Context, env.Name, env, env.Caption)).ToList();

			// SystemDefault is zero, so a bitwise test against it would always succeed. It is
			// therefore checked only when the stored value is exactly SystemDefault. Example:
			// stored Tls12|Tls13 gives Tls12 checked, Tls11 unchecked and SystemDefault unchecked.
			bool IsSecurityProtocolIncluded(SecurityProtocolType p)
			{
				if (p == SecurityProtocolType.SystemDefault)
					return settings.EnabledSecurityProtocols == SecurityProtocolType.SystemDefault;
				return (settings.EnabledSecurityProtocols & p) == p;
			}
		}

		public bool DisplayAdvancedOptions { get; private set; }

		/// <summary>
		/// Window positions are cleared in the settings immediately, not deferred to AcceptEdit, so
		/// cancelling the dialog afterwards does not restore them.
		/// </summary>
		void OnClearWindowPos()
		{
			_ctx.Settings.ClearWindowPositions();

			FormExtensions.MessageBox(this.GetString("winPositionsCleared"));
		}

		/// <summary>
		/// The picker opens read-only for .xlsx files, pre-filled with the current path. FormatFile
		/// changes only when ShowDialog returns true, and a false or null result leaves it
		/// untouched.
		/// </summary>
		void OnBrowseFormatFile()
		{
			string path = "";
			if (this.ShowDialog<IFilePicker>(
				f =>
				{
					f.ForWriting = false;
					f.FileExtensions = new[] { "Excel Files (*.xlsx)|*.xlsx" };
					f.Filename = FormatFile;
				},
				f =>
				{
					path = f.Filename;
				}) == true)
			{
				FormatFile = path;
			}
		}

		/// <summary>
		/// The picker is pre-filled with the current folder and allows creating a new one.
		/// ChromiumPath changes only on a true dialog result.
		/// </summary>
		void OnBrowseChromiumPath()
		{
			string path = "";
			if (this.ShowDialog<IFolderPicker>(
				f =>
				{
					f.FolderName = ChromiumPath;
					f.ShowNewFolderButton = true;
				},
				f =>
				{
					path = f.FolderName;
				}) == true)
			{
				ChromiumPath = path;
			}
		}

		/// <summary>
		/// The file picker opens in write mode with no extension filter. LoggingFilePath changes
		/// only on a true result, and a changed path later triggers the restart prompt in
		/// AcceptEdit.
		/// </summary>
		void OnBrowseLoggingFilePath()
		{
			string path = "";
			if (this.ShowDialog<IFilePicker>(
				f =>
				{
					f.ForWriting = true;
					f.Filename = LoggingFilePath;
				},
				f =>
				{
					path = f.Filename;
				}) == true)
			{
				LoggingFilePath = path;
			}
		}

		/// <summary>
		/// When the licence is the TM1 add-in, the grid, formula, publication, preview and pivot
		/// view sections below all report hidden.
		/// </summary>
		public bool IsTm1Addin
		{
			get
			{
				return _ctx.LicenseCheck.IsTM1VisAddin;
			}
		}

		public bool ShowGridOptions
		{
			get
			{
				return !IsTm1Addin;
			}
		}

		public bool ShowFormulaOptions
		{
			get
			{
				return !IsTm1Addin;
			}
		}

		public bool ShowTabularOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(ConnectionType.AnalysisServicesTabularVertipaq);
			}
		}

		public bool ShowPublicationOptions
		{
			get
			{
				return !IsTm1Addin;
			}
		}

		public bool ShowPreviewOptions
		{
			get
			{
				return !IsTm1Addin;
			}
		}

		public bool ShowPivotviewOptions
		{
			get
			{
				return !IsTm1Addin;
			}
		}

		public bool ShowPowerBIOptions
		{
			get
			{
				// The Power BI section shows if either the cloud or the desktop connection type is
				// licensed.
				return _ctx.LicenseCheck.CanConnect(ConnectionType.PowerBiCloud) || _ctx.LicenseCheck.CanConnect(ConnectionType.PowerBiDesktop);
			}
		}

		public bool ShowEssbaseOptions
		{
			get
			{
				// The Essbase section shows if either Essbase or relational mashup connections are
				// licensed.
				return _ctx.LicenseCheck.CanConnect(ConnectionType.Essbase) || _ctx.LicenseCheck.CanConnect(ConnectionType.RelationalMashup);
			}
		}

		public bool ShowHanaOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(ConnectionType.SapHana);
			}
		}

		public bool ShowTeradataOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(RelationalConnectionType.Teradata);
			}
		}

		public bool ShowTM1Options
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(TalmeVio.Data.ConnectionType.TM1);
			}
		}

		public bool ShowIxneliaOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(ConnectionType.Ixnelia);
			}
		}

		public bool ShowAtScaleOptions
		{
			get
			{
				return false;
			}
		}

		public bool ShowQlikOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(ConnectionType.QlikSense) || _ctx.LicenseCheck.CanConnect(ConnectionType.QlikSense);
			}
		}

		public bool ShowDorriliaOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(ConnectionType.Dorrilia);
			}
		}

		public bool ShowOnlineVersionCheckOption
		{
			get
			{
				// This is read from the feature service on every access, with false passed as the
				// second argument.
				return FeatureService.GetBoolFeatureValue("xl3.excel.onlineVersionCheck", false);
			}
		}

		public bool OnlineVersionCheck
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowBritevioOptions
		{
			get
			{
				return _ctx.LicenseCheck.CanConnect(ConnectionType.Britevio);
			}
		}

		public FormulaOptionsViewModel FormulaOptions { get; private set; }

		public PivotViewOptionsViewModel PivotViewOptions { get; private set; }

		/// <summary>
		/// Only the first matching URL is removed from the dialog's list. The stored history is
		/// pruned against this list in AcceptEdit.
		/// </summary>
		void OnDeleteWebServer()
		{
			WebServers.Remove(SelectedWebServer);
		}

		/// <summary>
		/// Commits every option group in an order that matters. The restart check must see the old
		/// settings, and fixed settings must be reloaded only after everything else is written.
		/// </summary>
		public override void AcceptEdit()
		{
			// This compares pending dialog values with the live settings before base.AcceptEdit
			// writes them, since after the commit they would always match and no prompt would
			// appear. Only these five settings prompt a restart.
			if (LanguageID != _ctx.Settings.LanguageID ||
				LoggingEnabled != _ctx.Settings.LoggingEnabled ||
				LoggingFilePath != _ctx.Settings.LoggingFilePath ||
				LoggingLevel != _ctx.Settings.LoggingLevel ||
				WebView2LoggingEnabled != _ctx.Settings.WebView2LoggingEnabled)
			{
				FormExtensions.MessageBox(this.GetString("AppOptionsRestartRequired"));
			}

			// The history is copied with ToArray because removing from a collection while
			// enumerating it would throw. Entries whose URL was deleted in the dialog are dropped,
			// and nothing is added back.
			foreach (var server in _ctx.Settings.WebServerHistory.ToArray())
			{
				if (!WebServers.Contains(server.URL))
				{
					_ctx.Settings.WebServerHistory.Remove(server);
				}
			}

			// The child view models commit their own settings objects before the base commit runs.
			PivotViewOptions.AcceptEdit();
			FormulaOptions.AcceptEdit();

			// The mask starts from SystemDefault (zero) and ORs in each checked flag. With Tls12
			// and Tls13 checked it becomes Tls12|Tls13, and with nothing checked it stays
			// SystemDefault. Checking SystemDefault together with Tls12 yields just Tls12, since
			// OR with zero adds nothing.
			var securityProtocol = SecurityProtocolType.SystemDefault;
			foreach (var p in SecurityProtocols.Where(p => p.IsChecked))
			{
				securityProtocol |= p.Value;
			}
			Settings.EnabledSecurityProtocols = securityProtocol;
			// The new mask is applied to the running process right away through Net.ConfigureTls,
			// not only saved.
			Net.ConfigureTls(Settings.EnabledSecurityProtocols);

			// The base commit runs after the direct Settings writes above and before the
			// fixed-settings reload below.
			base.AcceptEdit();

			// Fixed settings are reloaded against the workbook set only once all edited values
			// have been committed.
			_ctx.Settings.LoadFixedSettings(_wbs);
		}

		/// <summary>
		/// Mirrors AcceptEdit's order: the child view models cancel first, then the base class.
		/// </summary>
		public override void CancelEdit()
		{

			PivotViewOptions.CancelEdit();
			FormulaOptions.CancelEdit();

			base.CancelEdit();
		}

		public ICommand BrowseFormatFile { get; private set; }
		public ICommand BrowseChromiumPath { get; private set; }
		public ICommand BrowseLoggingFilePath { get; private set; }
	
		public ICommand DeleteWebServer { get; private set; }

		string _selectedServer;

		/// <summary>
		/// The setter raises a change notification only when the value really differs.
		/// </summary>
		public string SelectedWebServer
		{
			get
			{
				return _selectedServer;
			}

			set
			{
				if (SelectedWebServer != value)
				{
					_selectedServer = value;
					OnPropertyChanged("SelectedWebServer");
				}
			}
		}

		public ObservableCollection<string> WebServers { get; private set; }


		public List<ListItemViewModel<TextResourcesLanguage>> Languages { get; private set; }
		/// <summary>
		/// The setter reads value.Value, so a null item is not accepted. It updates LanguageID only
		/// when the numeric value differs.
		/// </summary>
		public ListItemViewModel<TextResourcesLanguage> SelectedLanguage 
		{
			set
			{
				if ((int)value.Value != LanguageID)
				{
					LanguageID = (int)value.Value;
					OnPropertyChanged("SelectedLanguage");
				}
			}
			// Returns the list item whose numeric value equals LanguageID, or null when no
			// language matches.
			get
			{
				return Languages.FirstOrDefault(lang => (int)lang.Value == LanguageID);
			}
		}

		/// <summary>
		/// This is an enum view over LanguageID. Setting it writes through LanguageID, which raises
		/// the Language notification.
		/// </summary>
		public TextResourcesLanguage Language
		{
			get
			{
				return (TextResourcesLanguage)LanguageID;
			}
			set
			{
				if (Language != value)
				{
					LanguageID = (int)value;
				}
			}
		}
		
		public int LanguageID
		{
			get { return GetValue<int>(); }
			// SetValue returns true only on a real change, so Language is notified only when the
			// ID actually changes.
			set
			{
				if (SetValue(value))
					OnPropertyChanged("Language");
			}
		}

		public ICommand ClearWindowPos { get; set; }

		/// <summary>
		/// Turning logging off also forces WebView2 logging off. Turning it on leaves WebView2
		/// logging as it was.
		/// </summary>
		public bool LoggingEnabled
		{
			get { return GetValue<bool>(); }
			set
			{
				SetValue(value);

				if (!value)
				{
					WebView2LoggingEnabled = false;
				}
			}
		}

		public string LoggingFilePath
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public LogEventLevel LoggingLevel
		{
			get { return GetValue<LogEventLevel>(); }
			set { SetValue(value); }
		}

		public bool WebView2LoggingEnabled
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public CaseSensitivities CaseSensitivity
		{
			get { return GetValue<CaseSensitivities>(); }
			set { SetValue(value); }
		}


		public bool DefaultDisplayRelationalMetadataTree
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool BulkLoadRelationalMetadataTree
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool RightClickMenuAtTop
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool DefaultToTaskPane
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool TaskPaneAutoApply
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool AutomaticMemberSelection
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool DontShowSmallMultTruncatedWarning
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public Color ChartDefaultTextColor
		{
			get { return GetValue<Color>(); }
			set { SetValue(value); }
		}

		public bool IsLordanorBackend
		{
			get { return WhiteLabelController.IsLordanorBackend(_ctx.LicenseCheck.WhiteLabelType); }
		}

		public bool LordanorPublishToTalmeVio
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseTalmeVioNewUI
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool DelayControlCreation
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowConvertOptions
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseProxyDefaultCredentials
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool AllowSingleSignOnUsingOSPrimaryAccount
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool RefreshConnectionsForcesPrompt
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public ObservableCollectionEx<ListItemViewModel<SecurityProtocolType>> SecurityProtocols { get; private set; }

		public bool UseNewDynamicChartTaskPane
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseNewGridTaskPane
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseNewTableProperties
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseNewInsertLookup
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseBusinessTableTemplates
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseNewDashboardTaskPane
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool RememberCookiesForFormsLogon
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// The value is derived from MapRegion. Setting true stores "CN" and setting false stores
		/// null. If MapRegion holds another code, it already reads false, so setting false leaves
		/// that code unchanged.
		/// </summary>
		public bool MapRegionChina
		{
			get { return MapRegion == "CN"; }
			set
			{
				if (MapRegionChina != value)
					MapRegion = value ? "CN" : null;
			}
		}

		public string MapRegion
		{
			get { return GetValue<string>(); }
			set
			{
				// A real change to the region also notifies MapRegionChina so the checkbox binding
				// refreshes.
				if (SetValue(value))
				{
					OnPropertyChanged(nameof(MapRegionChina));
				}
			}
		}
	
		public bool UseCppControlShim
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}


		public bool DisableDraggableLabels
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		
		public bool ShowExecuteScriptUI
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		
		public bool OpenWorkbooksDisabled
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		
		/// <summary>
		/// This is a seconds view over the millisecond value using integer division. A stored 2500
		/// reads as 2, and setting 2 then changes nothing, so the 500 ms remainder stays. Setting 3
		/// stores 3000.
		/// </summary>
		public int LongQueryCancelTimeoutSeconds
		{
			get { return LongQueryCancelTimeout / 1000; }
			set
			{
				if (LongQueryCancelTimeoutSeconds != value)
					LongQueryCancelTimeout = value * 1000;
			}
		}
		public int LongQueryCancelTimeout
		{
			get { return GetValue<int>(); }
			set 
			{
				// A real change in milliseconds also notifies the seconds view.
				if (SetValue(value))
				{
					OnPropertyChanged(nameof(LongQueryCancelTimeoutSeconds));
				}
			}
		}

		public bool LongQueryCancelTimeoutEnabled
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		
		public int? DefaultConnectionTimeout
		{
			get { return GetValue<int?>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// A null timeout means the feature is disabled. Enabling stores 0 and disabling stores
		/// null, and both properties are notified. Setting DefaultConnectionTimeout directly raises
		/// only its own notification.
		/// </summary>
		public bool DefaultConnectionTimeoutEnabled
		{
			get { return DefaultConnectionTimeout != null; }
			set
			{
				if (DefaultConnectionTimeoutEnabled != value)
				{
					if (value)
						DefaultConnectionTimeout = 0;
					else
						DefaultConnectionTimeout = null;

					OnPropertyChanged(nameof(DefaultConnectionTimeoutEnabled));
					OnPropertyChanged(nameof(DefaultConnectionTimeout));
				}
			}
		}

		public bool ShowLevelsInMemberTree
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool SingleMembersOnFilters
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public int LimitForQuickSearch
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}

		public SearchStringTypes MemberSearchType
		{
			get { return GetValue<SearchStringTypes>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// This is an iterator, so every enumeration creates fresh list items with captions looked
		/// up again from resources.
		/// </summary>
		public IEnumerable<ListItemViewModel<SearchStringTypes>> MemberSearchTypes
		{
			get
			{
				yield return ListItemViewModel.Create(Context, SearchStringTypes.StartsWith, this.GetString("searchStartsWith"));
				yield return ListItemViewModel.Create(Context, SearchStringTypes.Contains, this.GetString("searchContains"));
				yield return ListItemViewModel.Create(Context, SearchStringTypes.Exact, this.GetString("searchExactMatch"));
			}
		}

		public int MaxLevelMembers
		{
			get { return GetValue<int>(); }
			// The same value is also stored under the ColumnMemberRetrieveCount key, so the two
			// stay equal whenever this setter runs.
			set { SetValue(value); SetValue(value, "ColumnMemberRetrieveCount"); }
		}

		public bool AutoDrillAllMemberInCompactGrids
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		public int MaxPublishedColumns
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}

		public int MaxPublishedRows
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}
		
		public int WebServiceSendTimeout
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}

		public bool LogPublishing
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		
		public bool DefaultActionsIgnoreMulti
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public string FormatFile
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public string ForceLocale
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public string ChromiumPath
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}
	
		public string DefaultCommentWebserver
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}
	
		public string DefaultGridTitle
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}
	
		public bool HideFormatSheet
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}


		public bool SortMeasuresAlphabetically
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowMeasureGroups
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowLevelsInMeasureTree
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
			 
		public bool SortDimensionsAlphabetically
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
			 
		public bool ShowDimensionsInFolders
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowNamedSetsInHierarchyEditor
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseIndexNameAsCaption
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowSetsInFolders
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool TabularDesignerDisableBasedOnRelationships
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool UseParentChildHierarchyAsDefaultHiererchy
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ShowHierarchyAfterMove
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// The TM1 options, like the Essbase, protocol, Dorrilia, Britevio and SAP HANA options
		/// below, write straight into Settings sub-objects on every set. They bypass the
		/// GetValue/SetValue store used by the other properties.
		/// </summary>
		public bool TM1SettingsCheckSslCertificates
		{
			get { return Settings.TM1Settings.CheckSslCertificates; }
			set
			{
				if (TM1SettingsCheckSslCertificates != value)
				{
					Settings.TM1Settings.CheckSslCertificates = value;
					OnPropertyChanged(nameof(TM1SettingsCheckSslCertificates));
				}
			}
		}

		public bool TM1SettingsUseServerAsHost
		{
			get { return Settings.TM1Settings.UseServerAsHost; }
			set
			{
				if (TM1SettingsUseServerAsHost != value)
				{
					Settings.TM1Settings.UseServerAsHost = value;
					OnPropertyChanged(nameof(TM1SettingsUseServerAsHost));
				}
			}
		}

		public string TM1DefaultCAMNamespace
		{
			get { return Settings.TM1Settings.DefaultCAMNamespace; }
			set
			{
				if (TM1DefaultCAMNamespace != value)
				{
					Settings.TM1Settings.DefaultCAMNamespace = value;
					OnPropertyChanged(nameof(TM1DefaultCAMNamespace));
				}
			}
		}

		public bool ShowSharepointOption
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool TM1UseMdxSearching
		{
			get { return Settings.TM1Settings.UseMdxSearching; }
			set
			{
				if (TM1UseMdxSearching != value)
				{
					Settings.TM1Settings.UseMdxSearching = value;
					OnPropertyChanged(nameof(TM1UseMdxSearching));
				}
			}
		}

		public bool TM1Localize
		{
			get { return Settings.TM1Settings.Localize; }
			set
			{
				if (TM1Localize != value)
				{
					Settings.TM1Settings.Localize = value;
					OnPropertyChanged(nameof(TM1Localize));
				}
			}
		}

		public bool RegisterTM1Functions
		{
			get { return Settings.RegisterTM1Functions; }
			set
			{
				if (RegisterTM1Functions != value)
				{
					Settings.RegisterTM1Functions = value;
					OnPropertyChanged(nameof(RegisterTM1Functions));
				}
			}
		}

		public bool ConvertTM1Workbooks
		{
			get { return Settings.ConvertTM1Workbooks; }
			set
			{
				if (ConvertTM1Workbooks != value)
				{
					Settings.ConvertTM1Workbooks = value;
					OnPropertyChanged(nameof(ConvertTM1Workbooks));
				}
			}
		}

		public bool EssbaseEnsureHierarchyInUniqueNames
		{
			get { return Settings.EssbaseSettings.EnsureHierarchyInUniqueNames; }
			set
			{
				if (EssbaseEnsureHierarchyInUniqueNames != value)
				{
					Settings.EssbaseSettings.EnsureHierarchyInUniqueNames = value;
					OnPropertyChanged(nameof(EssbaseEnsureHierarchyInUniqueNames));
				}
			}
		}

		public EssbaseSettings.CaptionTypes EssbaseCaptionType
		{
			get { return Settings.EssbaseSettings.CaptionType; }
			set
			{
				if (value != EssbaseCaptionType)
				{
					Settings.EssbaseSettings.CaptionType = value;
					OnPropertyChanged(nameof(EssbaseCaptionType));
				}
			}
		}

		public bool EssbaseUseTalmeVioXmla
		{
			get { return Settings.EssbaseUseTalmeVioXmla; }
			set
			{
				if (value != EssbaseUseTalmeVioXmla)
				{
					Settings.EssbaseUseTalmeVioXmla = value;
					OnPropertyChanged(nameof(EssbaseUseTalmeVioXmla));
				}
			}
		}

		public ConnectionProtocols PowerBiCloudProtocol
		{
			get { return Settings.PowerBiCloudProtocol; }
			set
			{
				if (value != PowerBiCloudProtocol)
				{
					Settings.PowerBiCloudProtocol = value;
					OnPropertyChanged(nameof(PowerBiCloudProtocol));
				}
			}
		}

		public ConnectionProtocols SapHanaProtocol
		{
			get { return Settings.SapHanaProtocol; }
			set
			{
				if (value != SapHanaProtocol)
				{
					Settings.SapHanaProtocol = value;
					OnPropertyChanged(nameof(SapHanaProtocol));
				}
			}
		}

		public ConnectionProtocols SapBWProtocol
		{
			get { return Settings.SapBWProtocol; }
			set
			{
				if (value != SapBWProtocol)
				{
					Settings.SapBWProtocol = value;
					OnPropertyChanged(nameof(SapBWProtocol));
				}
			}
		}

		public ConnectionProtocols IxneliaProtocol
		{
			get { return Settings.IxneliaProtocol; }
			set
			{
				if (value != IxneliaProtocol)
				{
					Settings.IxneliaProtocol = value;
					OnPropertyChanged(nameof(IxneliaProtocol));
				}
			}
		}
		public ConnectionProtocols AtScaleProtocol
		{
			get { return Settings.AtScaleProtocol; }
			set
			{
				if (value != AtScaleProtocol)
				{
					Settings.AtScaleProtocol = value;
					OnPropertyChanged(nameof(AtScaleProtocol));
				}
			}
		}

		public ConnectionProtocols TeradataProtocol
		{
			get { return Settings.TeradataProtocol; }
			set
			{
				if (value != TeradataProtocol)
				{
					Settings.TeradataProtocol = value;
					OnPropertyChanged(nameof(TeradataProtocol));
				}
			}
		}

		public string SapHanaLogPath
		{
			get { return Settings.SapHanaLogPath; }
			set
			{
				if (value != SapHanaLogPath)
				{
					Settings.SapHanaLogPath = value;
					OnPropertyChanged(nameof(SapHanaLogPath));
				}
			}
		}

		public bool SapHanaUseConnectionPool
		{
			get { return Settings.SapHanaUseConnectionPool; }
			set
			{
				if (value != SapHanaUseConnectionPool)
				{
					Settings.SapHanaUseConnectionPool = value;
					OnPropertyChanged(nameof(SapHanaUseConnectionPool));
				}
			}
		}

		public bool SapHanaCloseConnectionPools
		{
			get { return Settings.SapHanaCloseConnectionPools; }
			set
			{
				if (value != SapHanaCloseConnectionPools)
				{
					Settings.SapHanaCloseConnectionPools = value;
					OnPropertyChanged(nameof(SapHanaCloseConnectionPools));
				}
			}
		}

		public List<ListItemViewModel<EnvironmentConfiguration>> DorriliaEnvironments
		{
			get; private set;
		}

		/// <summary>
		/// Only the environment name is stored. The getter returns the first list item with that
		/// name, or null when the stored name is not in the list, for example when the picker
		/// feature flag is off and the name is not "Default".
		/// </summary>
		public ListItemViewModel<EnvironmentConfiguration> SelectedDorriliaEnvironment
		{
			set
			{
				// The setter reads value.Name, so a null selection is not accepted.
				if (value != SelectedDorriliaEnvironment)
				{
					Settings.DorriliaSettings.EnvironmentName = value.Name;
					OnPropertyChanged(nameof(SelectedDorriliaEnvironment));
				}
			}
			get
			{
				return DorriliaEnvironments.FirstOrDefault(x => x.Name == Settings.DorriliaSettings.EnvironmentName);
			}
		}
		public bool DorriliaUseUniversalLogin
		{
			get { return Settings.DorriliaSettings.UseUniversalLogin; }
			set
			{
				if (value != DorriliaUseUniversalLogin)
				{
					Settings.DorriliaSettings.UseUniversalLogin = value;
					OnPropertyChanged(nameof(DorriliaUseUniversalLogin));
				}
			}
		}
		public bool DorriliaUseDataCenterBaseUrl
		{
			get { return Settings.DorriliaSettings.UseDataCenterBaseUrl; }
			set
			{
				if (value != DorriliaUseDataCenterBaseUrl)
				{
					Settings.DorriliaSettings.UseDataCenterBaseUrl = value;
					OnPropertyChanged(nameof(DorriliaUseDataCenterBaseUrl));
				}
			}
		}
		/// <summary>
		/// Reads true only when the status list has exactly one entry and it is "Open". A list of
		/// ["Open", "Closed"] therefore reads false.
		/// </summary>
		public bool DorriliaOnlyConnectWhenModelIsOpen
		{
			get
			{
				return Settings.DorriliaSettings.AvailableModelStatuses.Count() == 1 && Settings.DorriliaSettings.AvailableModelStatuses.First() == "Open";
			}
			set
			{
				// On a change, the list is cleared and then holds either just "Open" (for true) or
				// nothing (for false).
				if (value != DorriliaOnlyConnectWhenModelIsOpen)
				{
					Settings.DorriliaSettings.AvailableModelStatuses.Clear();
					if (value)
					{
						Settings.DorriliaSettings.AvailableModelStatuses.Add("Open");
					}
					OnPropertyChanged(nameof(DorriliaOnlyConnectWhenModelIsOpen));
				}
			}
		}
		public bool DorriliaUsePublicApi
		{
			get { return Settings.DorriliaSettings.UsePublicApi; }
			set
			{
				if (value != DorriliaUsePublicApi)
				{
					Settings.DorriliaSettings.UsePublicApi = value;
					OnPropertyChanged(nameof(DorriliaUsePublicApi));
				}
			}
		}
		public bool DorriliaRetryValueMismatchWriteback
		{
			get { return Settings.DorriliaSettings.RetryValueMismatchWriteback; }
			set
			{
				if (value != DorriliaRetryValueMismatchWriteback)
				{
					Settings.DorriliaSettings.RetryValueMismatchWriteback = value;
					OnPropertyChanged(nameof(DorriliaRetryValueMismatchWriteback));
				}
			}
		}
		public int DorriliaMaxCellsetSize
		{
			get { return Settings.DorriliaSettings.MaxCellsetSize; }
			set
			{
				if (value != DorriliaMaxCellsetSize)
				{
					Settings.DorriliaSettings.MaxCellsetSize = value;
					OnPropertyChanged(nameof(DorriliaMaxCellsetSize));
				}
			}
		}

		public string BritevioOAuthAppsJsonUrl
		{
			get { return Settings.BritevioSettings.OAuthAppsJsonUrl; }
			set
			{
				if (value != BritevioOAuthAppsJsonUrl)
				{
					Settings.BritevioSettings.OAuthAppsJsonUrl = value;
					OnPropertyChanged(nameof(BritevioOAuthAppsJsonUrl));
				}
			}
		}

		public bool AllowFormulaCalculationInDesignMode
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		public bool WithMembersOnWhere
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		public int TwoPassQueryMaxTupleCount
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}
		public string WebServerAddress
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}
		public bool WebServerIsSharepoint
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		public bool MeasuresShowAggregateColumns
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		public TextDrivers PivotDefinitionTextDriver
		{
			get { return GetValue<TextDrivers>(); }
			set { SetValue(value); }
		}
		public int MaxWritebackCellCount
		{
			get { return GetValue<int>(); }
			set { SetValue(value); }
		}
		
		public bool UseLaunchDarklyRelayProxy
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// This is the workbook set captured in the constructor and passed to LoadFixedSettings
		/// after a commit.
		/// </summary>
		private readonly WorkbookSet _wbs;

		public override string HelpUrl => "https://help.example/reporting-options-installation-level-defaults";
    }
}
