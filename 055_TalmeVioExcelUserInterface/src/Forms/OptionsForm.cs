/*
 * Shows and edits the installation-level default settings held in a workbook set's user settings,
 * across four tabs for data, user interaction, web publication and workbook defaults.
 * InitOptionsForm must be called before the form is shown: it stores the workbook set and its
 * settings, then each Initialise method copies one tab's values into its controls. Pressing OK
 * runs SaveOptions, which calls the matching Save methods to write the controls back into the same
 * settings object. SaveOptions then shows a restart notice if any of four chosen settings changed.
 * Cancel writes nothing, so edits made in the form are simply dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Collections;
using TalmeVio.Model.Settings;
using TalmeVio.Resources;
using TalmeVio.WebServiceClient;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Options form for the installation level defaults.
	/// 
	/// The settings are taken from the user settings of the workbook set and saved back to them
	/// when the user presses OK.
	/// </summary>
	public class OptionsForm : BaseForm
	{

		#region Fields (14)

		/// <summary>
		/// Workbook set passed to InitOptionsForm; the format file name is read from and written to
		/// it directly rather than through the settings.
		/// </summary>
		private WorkbookSet m_oWorkbookset;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabData;
		private System.Windows.Forms.TabPage tabWebPublication;
		private System.Windows.Forms.Button butCancel;
		private System.Windows.Forms.Button butOK;
		private System.Windows.Forms.TabPage tabWorkbookDefaults;
		private OpenFileDialog dialogBrowse;
		/// <summary>
		/// The workbook set's UserSettings, kept as a reference so the Save methods write straight
		/// into it; it is null until InitOptionsForm runs, and SaveOptions needs it.
		/// </summary>
		private UserSettings m_oSettings;
		private CheckBox _ignoreMultiMembersForAvailableActions;
		private TabPage tabUserInteraction;
		private Label _caseSensitivityLabel;
		private ComboBox _caseSensitivityDropdown;
		private Label _webServerHistoryLabel;
		private ListBox _webServerHistoryListbox;
		private Button _webServerHistoryDeleteButton;
		private Label _languageLabel;
		private ComboBox _languageDropdown;
		private Label _formatFileLabel;
		private TextBox _formatFileTextbox;
		private Button _formatFileBrowseButton;
		private CheckBox _showLevelsInMemberTree;
		private CheckBox _tabularDesignerDisableBasedOnRelationships;
		private CheckBox _useIndexNameAsCaption;
		private CheckBox _singleMembersOnFilters;
		private CheckBox _showMeasureGroups;
		private CheckBox _sortMeasuresAlphabetically;
		private CheckBox _showSlicersInHierarchyEditor;
		private CheckBox _showNamedSetsInHierarchyEditor;
		private CheckBox _showDimensionsInFolders;
		private CheckBox _sortDimensionsAlphabetically;
		private CheckBox _showLevelsInMeasureTree;
		private NumericUpDown _maxLevelMembers;
		private Label _maxLevelMembersLabel;
		private CheckBox _hideFormatSheet;
		private TextBox _defaultGridTitleTextbox;
		private Label _defaultGridTitleLabel;
		private CheckBox _useCppControlShim;
		private CheckBox _useProxyDefaultCredentials;
		private CheckBox _showConvertOptions;
		private CheckBox _defaultToTaskPane;
		private CheckBox _rightClickMenuAtTop;
		private TextBox _webServerAddressTextbox;
		private Label _webServerAddressLabel;
		private NumericUpDown _maxPublishedRows;
		private NumericUpDown _maxPublishedColumns;
		private CheckBox _logPublishing;
		private CheckBox _webServerIsSharePoint;
		private Label _maxPublishedRowsLabel;
		private Label _maxPublishedColumnsLabel;
		private CheckBox _dontShowSmallMultTruncatedWarning;
		private CheckBox _automaticMemberSelection;
		private CheckBox _taskPaneAutoApply;
		private FormulaOptionsControl _defaultFormulaOptionsControl;
		private GroupBox _defaultFormulaOptionsGroupbox;
		private NumericUpDown _formulaTwoPassMaxTupleCount;
		private Label label1;
		private CheckBox _formulaWithMemsOnWhere;
		private NumericUpDown _webServiceSendTimeout;
		private Label _webServiceSendTimeoutLabel;
		private NumericUpDown _maxLimitSearch;
		private Label _maxLimitSearchLabel;
		private NumericUpDown _longQueryCancelTimeout;
		private Label label2;
		private CheckBox chkDisableDraggableLabels;
		private TextBox _defaultCommentServer;
		private Label label3;
        private CheckBox _mapRegionChina;
        private NumericUpDown numPivotTableMaxCells;
        private Label label5;
        private NumericUpDown numPivotTableMaxRows;
        private Label label4;
        private CheckBox _showSetsInFolders;
		/// <summary>
		/// Container for designer-created components, released in Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

        #endregion Fields

        #region Constructors (1)

        /// <summary>
		/// Initialize the form and set up the base class using some translations
		/// </summary>
		public OptionsForm()
		{
			// Controls must exist before UpdateForm is given the form, so this call comes first.
			InitializeComponent();

			UpdateForm( this );
		}

        #endregion Constructors

        #region Properties (2)

        /// <summary>
		/// Tell the base class when the form design changed
		/// </summary>
		protected override Version FormDesignChangeVersion
		{
			get
			{
				// Version value reported to the base class through this override.
				return new Version( 8, 0, 8 );
			}
		}

		/// <summary>
		/// Specify which help URL is required for this form.
		/// </summary>
		protected override string HelpUrl
		{
			get
			{
                return "https://help.example/reporting-options-installation-level-defaults";
			}
		}

		#endregion Properties


		#region Event Handlers (5)

		/// <summary>
		/// Take the values from the current workbookset, so that they can be edited by the form
		/// </summary>
		/// <param name="workbookset"></param>
		public void InitOptionsForm( WorkbookSet workbookset )
		{
			// Both fields must be set before the Initialise calls below, since each of them reads
			// m_oSettings.
			m_oWorkbookset = workbookset;
			m_oSettings = workbookset.UserSettings;

			// display things
			InitialiseDataOptions();
			InitialiseInteractionOptions();
			InitialiseWorkbookDefaultOptions();
			InitialisePublicationOptions();
		}

		private void InitialiseDataOptions()
		{
			// NumericUpDown throws if its Value is set outside Minimum..Maximum, so each stored
			// number loaded here must fall inside the designer range of its control.
			_showLevelsInMemberTree.Checked = m_oSettings.ShowLevelsInMemberTree;
			_showLevelsInMeasureTree.Checked = m_oSettings.ShowLevelsInMeasureTree;
			_sortDimensionsAlphabetically.Checked = m_oSettings.SortDimensionsAlphabetically;
			_showDimensionsInFolders.Checked = m_oSettings.ShowDimensionsInFolders;
			_showSetsInFolders.Checked = m_oSettings.ShowSetsInFolders;
			_showNamedSetsInHierarchyEditor.Checked = m_oSettings.ShowNamedSetsInHierarchyEditor;
			_sortMeasuresAlphabetically.Checked = m_oSettings.SortMeasuresAlphabetically;
			_showMeasureGroups.Checked = m_oSettings.ShowMeasureGroups;
			_singleMembersOnFilters.Checked = m_oSettings.SingleMembersOnFilters;
			_useIndexNameAsCaption.Checked = m_oSettings.UseIndexNameAsCaption;
			_tabularDesignerDisableBasedOnRelationships.Checked = m_oSettings.TabularDesignerDisableBasedOnRelationships;
			_maxLevelMembers.Value = m_oSettings.MaxLevelMembers; // minimum amount is 5, as defined in the Designer
			_formulaWithMemsOnWhere.Checked = m_oSettings.WithMembersOnWhere;
			// Designer range for this control is 1 to int.MaxValue, so a stored count of 0 would
			// not fit.
			_formulaTwoPassMaxTupleCount.Value = m_oSettings.TwoPassQueryMaxTupleCount;
			// The quick-search limit control accepts 0 up to 1,000,000,000.
			_maxLimitSearch.Value = m_oSettings.LimitForQuickSearch;
			// Stored in milliseconds but shown in seconds, with integer division: 30000 shows as
			// 30, and 1500 shows as 1. The control only takes 1 to 300 seconds.
			_longQueryCancelTimeout.Value = m_oSettings.LongQueryCancelTimeout / 1000;

			// Pivot table limits use their own ranges: rows 0 to 1,000,000 and cells 0 to
			// 100,000,000.
			numPivotTableMaxRows.Value = m_oSettings.PivotTableSettings.DataSourceMaxRowCount;
			numPivotTableMaxCells.Value = m_oSettings.PivotTableSettings.ReportMaxCellCount;
		}

		private void InitialiseInteractionOptions()
		{
			// The dropdowns are rebuilt from scratch each time, so calling InitOptionsForm again
			// does not duplicate entries.
			PopulateLanguageDropdown();
			PopulateCaseSensitivityDropdown();

			_rightClickMenuAtTop.Checked = m_oSettings.RightClickMenuAtTop;
			_defaultToTaskPane.Checked = m_oSettings.DefaultToTaskPane;
			_taskPaneAutoApply.Checked = m_oSettings.TaskPaneAutoApply;
			_automaticMemberSelection.Checked = m_oSettings.AutomaticMemberSelection;
			_dontShowSmallMultTruncatedWarning.Checked = m_oSettings.DontShowSmallMultTruncatedWarning;
			_showConvertOptions.Checked = m_oSettings.ShowConvertOptions;
			_useProxyDefaultCredentials.Checked = m_oSettings.UseProxyDefaultCredentials;
            // Ticked only when the stored region is exactly "CN"; any other value, or null, leaves
            // it clear.
            _mapRegionChina.Checked = m_oSettings.MapRegion == "CN";
			_useCppControlShim.Checked = m_oSettings.UseCppControlShim;
            chkDisableDraggableLabels.Checked = m_oSettings.DisableDraggableLabels;
        }

        /// <summary>
        /// LanguageID is 1-based while the dropdown index is 0-based, so ID 3 selects the third
        /// entry at index 2.
        /// </summary>
        private void PopulateLanguageDropdown()
		{
			_languageDropdown.Items.Clear();
			_languageDropdown.Items.AddRange( TextResources.GetLanguages().ToArray() );

			// An ID larger than the number of languages falls back to the first entry. With four
			// languages, ID 5 selects index 0.
			if ( m_oSettings.LanguageID > _languageDropdown.Items.Count )
			{
				// invalid language setting for some reason
				_languageDropdown.SelectedIndex = 0;
			}
			else
			{
				_languageDropdown.SelectedIndex = m_oSettings.LanguageID - 1;
			}
		}

		/// <summary>
		/// Entries wrap an enum value together with its display text, so the selection can be
		/// turned back into a CaseSensitivities value when saving.
		/// </summary>
		private void PopulateCaseSensitivityDropdown()
		{
			_caseSensitivityDropdown.Items.Clear();

            // Three fixed entries are added in this order, each labelled with text looked up by
            // key from TextResources.
            _caseSensitivityDropdown.Items.Add( DropDownWrapperItemHelper.Create( CaseSensitivities.Insensitive, TextResources.GetString( "CaseSensitivities.Insensitive" ) ) );
            _caseSensitivityDropdown.Items.Add( DropDownWrapperItemHelper.Create( CaseSensitivities.Sensitive, TextResources.GetString( "CaseSensitivities.Sensitive" ) ) );
            _caseSensitivityDropdown.Items.Add( DropDownWrapperItemHelper.Create( CaseSensitivities.Database, TextResources.GetString( "CaseSensitivities.Database" ) ) );

            // The helper is given the stored value and picks the entry that matches it.
            DropDownWrapperItemHelper.SetSelectedItem( _caseSensitivityDropdown, m_oSettings.CaseSensitivity );
		}

		private void InitialiseWorkbookDefaultOptions()
		{
			// The format file name comes from the workbook set itself, not from m_oSettings.
			_formatFileTextbox.Text = m_oWorkbookset.GetFormatFileName();
			_hideFormatSheet.Checked = m_oSettings.HideFormatSheet;
			_defaultGridTitleTextbox.Text = m_oSettings.DefaultGridTitle;
			_ignoreMultiMembersForAvailableActions.Checked = m_oSettings.DefaultActionsIgnoreMulti;
			_defaultCommentServer.Text = m_oSettings.DefaultCommentWebserver;
			
			// The formula options control receives the settings' FormulaOptions and is later asked
			// to save them in SaveWorkbookDefaultOptions.
			_defaultFormulaOptionsControl.Initialise( m_oSettings.FormulaOptions );
		}

		private void InitialisePublicationOptions()
		{
			_webServerAddressTextbox.Text = m_oSettings.WebServerAddress;
			_webServerIsSharePoint.Checked = m_oSettings.WebServerIsSharepoint;
			_maxPublishedColumns.Value = m_oSettings.MaxPublishedColumns;
			_maxPublishedRows.Value = m_oSettings.MaxPublishedRows;
            // A stored timeout of 0 or less is shown as 1, which SavePublicationOptions treats as
            // the no-limit case.
            _webServiceSendTimeout.Value = m_oSettings.WebServiceSendTimeout > 0 ? m_oSettings.WebServiceSendTimeout : 1;
			_logPublishing.Checked = m_oSettings.LogPublishing;

			// The list box holds the history entries themselves, so deletions here only take
			// effect when SavePublicationOptions copies the list back on OK.
			_webServerHistoryListbox.Items.Clear();
			_webServerHistoryListbox.Items.AddRange( m_oSettings.WebServerHistory.ToArray() );
		}

		/// <summary>
		/// Save the settings and tell the user when a restart is required
		/// </summary>
		private void SaveOptions( object sender, EventArgs e )
		{
			// These four values are captured before any Save call overwrites them, so that
			// afterwards they can be compared with the new ones to decide on the restart notice.
			bool bUseIndexName = m_oSettings.UseIndexNameAsCaption;
			bool bUseProxyDefCreds = m_oSettings.UseProxyDefaultCredentials;
			bool bUseCppControlShim = m_oSettings.UseCppControlShim;
			string sMapRegion = m_oSettings.MapRegion;

			// Runs as the OK button's Click handler; the button's DialogResult then closes the
			// form.
			SaveDataOptions();
			SaveInteractionOptions();
			SaveWorkbookDefaultOptions();
			SavePublicationOptions();

			// Inform the user if the setting requiring an application restart has changed
			if ( m_oSettings.UseIndexNameAsCaption != bUseIndexName || m_oSettings.UseProxyDefaultCredentials != bUseProxyDefCreds ||
				m_oSettings.UseCppControlShim != bUseCppControlShim ||(m_oSettings.MapRegion ?? "") != (sMapRegion ?? ""))
			{
				MessageBox.Show( TextResources.GetString( "AppOptionsRestartRequired" ), MessageBoxButtons.OK, MessageBoxIcon.Information );
			}
		}

		private void SaveDataOptions()
		{
			m_oSettings.ShowLevelsInMemberTree = _showLevelsInMemberTree.Checked;
			m_oSettings.ShowLevelsInMeasureTree = _showLevelsInMeasureTree.Checked;  
			m_oSettings.SortDimensionsAlphabetically = _sortDimensionsAlphabetically.Checked;
			m_oSettings.ShowDimensionsInFolders = _showDimensionsInFolders.Checked;
			m_oSettings.ShowSetsInFolders = _showSetsInFolders.Checked;
            m_oSettings.ShowNamedSetsInHierarchyEditor = _showNamedSetsInHierarchyEditor.Checked;
			m_oSettings.SortMeasuresAlphabetically = _sortMeasuresAlphabetically.Checked;
			m_oSettings.ShowMeasureGroups = _showMeasureGroups.Checked;
			m_oSettings.SingleMembersOnFilters = _singleMembersOnFilters.Checked;
			m_oSettings.UseIndexNameAsCaption = _useIndexNameAsCaption.Checked;
			m_oSettings.TabularDesignerDisableBasedOnRelationships = _tabularDesignerDisableBasedOnRelationships.Checked;
			m_oSettings.MaxLevelMembers = (int)_maxLevelMembers.Value;
			m_oSettings.WithMembersOnWhere = _formulaWithMemsOnWhere.Checked;
			m_oSettings.TwoPassQueryMaxTupleCount = (int)_formulaTwoPassMaxTupleCount.Value;
			m_oSettings.LimitForQuickSearch = (int)_maxLimitSearch.Value;
			// Seconds from the control become milliseconds, so 30 is stored as 30000, the inverse
			// of the load step.
			m_oSettings.LongQueryCancelTimeout = (int)_longQueryCancelTimeout.Value * 1000; // value is in seconds
			m_oSettings.PivotTableSettings.DataSourceMaxRowCount = (int)numPivotTableMaxRows.Value;
			m_oSettings.PivotTableSettings.ReportMaxCellCount = (int)numPivotTableMaxCells.Value;
		}

		private void SaveInteractionOptions()
		{
			// SelectedIndex is -1 when nothing is selected, which gives 0 here.
			int iLanguageId = _languageDropdown.SelectedIndex + 1;

			// valid index is 1 or greater, 0 means 'language not chosen' which should be an invalid value
			if ( iLanguageId != m_oSettings.LanguageID )
			{
				// The notice appears only when the chosen language differs from the stored one,
				// and it is shown before the new ID is stored.
				MessageBox.Show( TextResources.GetString( "AppOptionsLangChanged" ) );
				m_oSettings.LanguageID = iLanguageId;
			}
			
			// most settings are not specific to particular workbooks
            m_oSettings.CaseSensitivity = DropDownWrapperItemHelper.GetSelectedValue<CaseSensitivities>( _caseSensitivityDropdown );
			m_oSettings.RightClickMenuAtTop = _rightClickMenuAtTop.Checked;
			m_oSettings.DefaultToTaskPane = _defaultToTaskPane.Checked;
			m_oSettings.TaskPaneAutoApply = _taskPaneAutoApply.Checked;
			m_oSettings.AutomaticMemberSelection = _automaticMemberSelection.Checked;
			m_oSettings.DontShowSmallMultTruncatedWarning = _dontShowSmallMultTruncatedWarning.Checked;
			m_oSettings.ShowConvertOptions = _showConvertOptions.Checked;
			m_oSettings.UseProxyDefaultCredentials = _useProxyDefaultCredentials.Checked;
            // Ticked stores "CN" and unticked stores null, so if the stored region was some other
            // value, OK replaces it with null.
            m_oSettings.MapRegion = _mapRegionChina.Checked?  "CN":null;
			m_oSettings.UseCppControlShim = _useCppControlShim.Checked;
            m_oSettings.DisableDraggableLabels = chkDisableDraggableLabels.Checked;
        }

		private void SaveWorkbookDefaultOptions()
		{
			// save the edited values to the workbookset
			m_oWorkbookset.SetFormatFileName(_formatFileTextbox.Text);
			m_oSettings.HideFormatSheet = _hideFormatSheet.Checked;
			m_oSettings.DefaultGridTitle = _defaultGridTitleTextbox.Text;
			m_oSettings.DefaultActionsIgnoreMulti = _ignoreMultiMembersForAvailableActions.Checked;
			m_oSettings.DefaultCommentWebserver = _defaultCommentServer.Text;

			// The control writes its own edits; this form does not read its values itself.
			_defaultFormulaOptionsControl.SaveOptions();
		}

		private void SavePublicationOptions()
		{
			m_oSettings.WebServerAddress = _webServerAddressTextbox.Text;
			m_oSettings.WebServerIsSharepoint = _webServerIsSharePoint.Checked;
			m_oSettings.MaxPublishedColumns = (int)_maxPublishedColumns.Value;
			m_oSettings.MaxPublishedRows = (int)_maxPublishedRows.Value;
			m_oSettings.LogPublishing = _logPublishing.Checked;
			// Timeouts of 0 cause the WCF binding to break
			if ( _webServiceSendTimeout.Value <= 1 )
			{
				// Any value of 1 or less is stored as 1 and gives the client factory an unlimited
				// send timeout, so 1 acts as the no-limit setting.
				m_oSettings.WebServiceSendTimeout = 1;
				ClientFactory.SendTimeout = TimeSpan.MaxValue;
			}
			else
			{
				m_oSettings.WebServiceSendTimeout = (int)_webServiceSendTimeout.Value;
				// Any other value is read as minutes: 15 gives the client factory a 15-minute send
				// timeout.
				ClientFactory.SendTimeout = TimeSpan.FromMinutes( (int)_webServiceSendTimeout.Value );
			}
			// save the new history items
			m_oSettings.WebServerHistory.Clear();
			// The stored history is cleared and then refilled in list box order. Each item is cast
			// to RecentWebServer, so the list box must only hold that type.
			foreach ( RecentWebServer oServer in _webServerHistoryListbox.Items )
			{
				m_oSettings.WebServerHistory.Add( oServer );
			}
		}

		/// <summary>
		/// Let the user browse for a format file and display the chosen name.
		/// </summary>
		private void SelectFormatFile( object sender, EventArgs e )
		{
			// Only .xls and .xlsx files are offered.
			dialogBrowse.Filter = "Excel file (*.xls)|*.xls|Excel 2007 file (*.xlsx)|*.xlsx";
			// start in same directory as already chosen format file
			dialogBrowse.FileName = _formatFileTextbox.Text;

			// The text box changes only when the user confirms a file; cancelling leaves the
			// current name unchanged.
			if ( dialogBrowse.ShowDialog( this ) == DialogResult.OK )
			{
				_formatFileTextbox.Text = dialogBrowse.FileName;
			}
		}

		private void DeleteRecentWebServer( object sender, EventArgs e )
		{
			// Clicking Delete with nothing selected does nothing.
			if ( _webServerHistoryListbox.SelectedItem != null )
			{
				_webServerHistoryListbox.Items.Remove( _webServerHistoryListbox.SelectedItem );
			}
		}

		#endregion Event Handlers

		#region Private Methods

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			// disposing is false when called from a finalizer, and in that case managed components
			// are not touched.
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

				/// <summary>
				/// Builds the four tabs and their controls, sets the numeric ranges the load
				/// methods depend on, and attaches DeleteRecentWebServer, SelectFormatFile and
				/// SaveOptions to the Delete, browse and OK buttons. Control texts are set to
				/// key-like strings such as AppOptionsDataTab.
				/// </summary>
				private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabUserInteraction = new System.Windows.Forms.TabPage();
            this._mapRegionChina = new System.Windows.Forms.CheckBox();
			this.chkDisableDraggableLabels = new System.Windows.Forms.CheckBox();
			this._useCppControlShim = new System.Windows.Forms.CheckBox();
			this._useProxyDefaultCredentials = new System.Windows.Forms.CheckBox();
			this._showConvertOptions = new System.Windows.Forms.CheckBox();
			this._dontShowSmallMultTruncatedWarning = new System.Windows.Forms.CheckBox();
			this._automaticMemberSelection = new System.Windows.Forms.CheckBox();
			this._taskPaneAutoApply = new System.Windows.Forms.CheckBox();
			this._defaultToTaskPane = new System.Windows.Forms.CheckBox();
			this._rightClickMenuAtTop = new System.Windows.Forms.CheckBox();
			this._languageLabel = new System.Windows.Forms.Label();
			this._languageDropdown = new System.Windows.Forms.ComboBox();
			this._caseSensitivityLabel = new System.Windows.Forms.Label();
			this._caseSensitivityDropdown = new System.Windows.Forms.ComboBox();
			this.tabData = new System.Windows.Forms.TabPage();
            this.numPivotTableMaxCells = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.numPivotTableMaxRows = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
			this._longQueryCancelTimeout = new System.Windows.Forms.NumericUpDown();
			this.label2 = new System.Windows.Forms.Label();
			this._maxLimitSearchLabel = new System.Windows.Forms.Label();
			this._maxLimitSearch = new System.Windows.Forms.NumericUpDown();
			this._formulaTwoPassMaxTupleCount = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this._formulaWithMemsOnWhere = new System.Windows.Forms.CheckBox();
			this._maxLevelMembers = new System.Windows.Forms.NumericUpDown();
			this._maxLevelMembersLabel = new System.Windows.Forms.Label();
			this._tabularDesignerDisableBasedOnRelationships = new System.Windows.Forms.CheckBox();
			this._useIndexNameAsCaption = new System.Windows.Forms.CheckBox();
			this._singleMembersOnFilters = new System.Windows.Forms.CheckBox();
            this._showMeasureGroups = new System.Windows.Forms.CheckBox();
			this._sortMeasuresAlphabetically = new System.Windows.Forms.CheckBox();
            this._showSlicersInHierarchyEditor = new System.Windows.Forms.CheckBox();
			this._showNamedSetsInHierarchyEditor = new System.Windows.Forms.CheckBox();
			this._showDimensionsInFolders = new System.Windows.Forms.CheckBox();
			this._sortDimensionsAlphabetically = new System.Windows.Forms.CheckBox();
			this._showLevelsInMeasureTree = new System.Windows.Forms.CheckBox();
			this._showLevelsInMemberTree = new System.Windows.Forms.CheckBox();
			this.tabWebPublication = new System.Windows.Forms.TabPage();
			this._webServiceSendTimeout = new System.Windows.Forms.NumericUpDown();
			this._maxPublishedRows = new System.Windows.Forms.NumericUpDown();
			this._maxPublishedColumns = new System.Windows.Forms.NumericUpDown();
			this._logPublishing = new System.Windows.Forms.CheckBox();
			this._webServerIsSharePoint = new System.Windows.Forms.CheckBox();
			this._webServiceSendTimeoutLabel = new System.Windows.Forms.Label();
			this._webServerAddressTextbox = new System.Windows.Forms.TextBox();
			this._maxPublishedRowsLabel = new System.Windows.Forms.Label();
			this._maxPublishedColumnsLabel = new System.Windows.Forms.Label();
			this._webServerAddressLabel = new System.Windows.Forms.Label();
			this._webServerHistoryDeleteButton = new System.Windows.Forms.Button();
			this._webServerHistoryLabel = new System.Windows.Forms.Label();
			this._webServerHistoryListbox = new System.Windows.Forms.ListBox();
			this.tabWorkbookDefaults = new System.Windows.Forms.TabPage();
			this._defaultCommentServer = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this._defaultFormulaOptionsGroupbox = new System.Windows.Forms.GroupBox();
			this._defaultFormulaOptionsControl = new TalmeVio.Excel.UserInterface.Controls.FormulaOptionsControl();
			this._hideFormatSheet = new System.Windows.Forms.CheckBox();
			this._formatFileBrowseButton = new System.Windows.Forms.Button();
			this._defaultGridTitleTextbox = new System.Windows.Forms.TextBox();
			this._formatFileTextbox = new System.Windows.Forms.TextBox();
			this._defaultGridTitleLabel = new System.Windows.Forms.Label();
			this._formatFileLabel = new System.Windows.Forms.Label();
			this._ignoreMultiMembersForAvailableActions = new System.Windows.Forms.CheckBox();
			this.butCancel = new System.Windows.Forms.Button();
			this.butOK = new System.Windows.Forms.Button();
			this.dialogBrowse = new System.Windows.Forms.OpenFileDialog();
			this._showSetsInFolders = new System.Windows.Forms.CheckBox();
			this.tabControl.SuspendLayout();
			this.tabUserInteraction.SuspendLayout();
			this.tabData.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPivotTableMaxCells)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPivotTableMaxRows)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._longQueryCancelTimeout)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._maxLimitSearch)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._formulaTwoPassMaxTupleCount)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._maxLevelMembers)).BeginInit();
			this.tabWebPublication.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._webServiceSendTimeout)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._maxPublishedRows)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._maxPublishedColumns)).BeginInit();
			this.tabWorkbookDefaults.SuspendLayout();
			this._defaultFormulaOptionsGroupbox.SuspendLayout();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 475);
			// 
			// tabControl
			// 
			this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tabControl.Controls.Add(this.tabUserInteraction);
			this.tabControl.Controls.Add(this.tabData);
			this.tabControl.Controls.Add(this.tabWebPublication);
			this.tabControl.Controls.Add(this.tabWorkbookDefaults);
			this.tabControl.Location = new System.Drawing.Point(12, 12);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(461, 457);
			this.tabControl.TabIndex = 0;
			// 
			// tabUserInteraction
			// 
			this.tabUserInteraction.AutoScroll = true;
			this.tabUserInteraction.Controls.Add(this._mapRegionChina);
            this.tabUserInteraction.Controls.Add(this.chkDisableDraggableLabels);
			this.tabUserInteraction.Controls.Add(this._useCppControlShim);
			this.tabUserInteraction.Controls.Add(this._useProxyDefaultCredentials);
			this.tabUserInteraction.Controls.Add(this._showConvertOptions);
			this.tabUserInteraction.Controls.Add(this._dontShowSmallMultTruncatedWarning);
			this.tabUserInteraction.Controls.Add(this._automaticMemberSelection);
			this.tabUserInteraction.Controls.Add(this._taskPaneAutoApply);
			this.tabUserInteraction.Controls.Add(this._defaultToTaskPane);
			this.tabUserInteraction.Controls.Add(this._rightClickMenuAtTop);
			this.tabUserInteraction.Controls.Add(this._languageLabel);
			this.tabUserInteraction.Controls.Add(this._languageDropdown);
			this.tabUserInteraction.Controls.Add(this._caseSensitivityLabel);
			this.tabUserInteraction.Controls.Add(this._caseSensitivityDropdown);
			this.tabUserInteraction.Location = new System.Drawing.Point(4, 22);
			this.tabUserInteraction.Name = "tabUserInteraction";
			this.tabUserInteraction.Padding = new System.Windows.Forms.Padding(3);
			this.tabUserInteraction.Size = new System.Drawing.Size(453, 431);
			this.tabUserInteraction.TabIndex = 0;
			this.tabUserInteraction.Text = "AppOptionsInteractionTab";
			this.tabUserInteraction.UseVisualStyleBackColor = true;
			// 
			// _mapRegionChina
			// 
			this._mapRegionChina.AutoSize = true;
			this._mapRegionChina.Location = new System.Drawing.Point(6, 228);
			this._mapRegionChina.Name = "_mapRegionChina";
			this._mapRegionChina.Size = new System.Drawing.Size(163, 17);
			this._mapRegionChina.TabIndex = 14;
			this._mapRegionChina.Text = "AppOptionsMapRegionChina";
			this._mapRegionChina.UseVisualStyleBackColor = true;
			// 
			// chkDisableDraggableLabels
			// 
			this.chkDisableDraggableLabels.AutoSize = true;
			this.chkDisableDraggableLabels.Location = new System.Drawing.Point(6, 281);
			this.chkDisableDraggableLabels.Name = "chkDisableDraggableLabels";
			this.chkDisableDraggableLabels.Size = new System.Drawing.Size(227, 17);
			this.chkDisableDraggableLabels.TabIndex = 13;
			this.chkDisableDraggableLabels.Text = "InteractiveOptionsDisableDraggableLabels";
			this.chkDisableDraggableLabels.UseVisualStyleBackColor = true;
			// 
			// _useCppControlShim
			// 
			this._useCppControlShim.AutoSize = true;
			this._useCppControlShim.Location = new System.Drawing.Point(6, 258);
			this._useCppControlShim.Name = "_useCppControlShim";
			this._useCppControlShim.Size = new System.Drawing.Size(206, 17);
			this._useCppControlShim.TabIndex = 12;
			this._useCppControlShim.Text = "InteractiveOptionsUseCppControlShim";
			this._useCppControlShim.UseVisualStyleBackColor = true;
			// 
			// _useProxyDefaultCredentials
			// 
			this._useProxyDefaultCredentials.AutoSize = true;
			this._useProxyDefaultCredentials.Location = new System.Drawing.Point(6, 205);
			this._useProxyDefaultCredentials.Name = "_useProxyDefaultCredentials";
			this._useProxyDefaultCredentials.Size = new System.Drawing.Size(212, 17);
			this._useProxyDefaultCredentials.TabIndex = 10;
			this._useProxyDefaultCredentials.Text = "AppOptionsUseProxyDefaultCredentials";
			this._useProxyDefaultCredentials.UseVisualStyleBackColor = true;
			// 
			// _showConvertOptions
			// 
			this._showConvertOptions.AutoSize = true;
			this._showConvertOptions.Location = new System.Drawing.Point(6, 182);
			this._showConvertOptions.Name = "_showConvertOptions";
			this._showConvertOptions.Size = new System.Drawing.Size(181, 17);
			this._showConvertOptions.TabIndex = 9;
			this._showConvertOptions.Text = "AppOptionsShowConvertOptions";
			this._showConvertOptions.UseVisualStyleBackColor = true;
			// 
			// _dontShowSmallMultTruncatedWarning
			// 
			this._dontShowSmallMultTruncatedWarning.AutoSize = true;
			this._dontShowSmallMultTruncatedWarning.Location = new System.Drawing.Point(6, 152);
			this._dontShowSmallMultTruncatedWarning.Name = "_dontShowSmallMultTruncatedWarning";
			this._dontShowSmallMultTruncatedWarning.Size = new System.Drawing.Size(265, 17);
			this._dontShowSmallMultTruncatedWarning.TabIndex = 8;
			this._dontShowSmallMultTruncatedWarning.Text = "AppOptionsDontShowSmallMultTruncatedWarning";
			this._dontShowSmallMultTruncatedWarning.UseVisualStyleBackColor = true;
			// 
			// _automaticMemberSelection
			// 
			this._automaticMemberSelection.AutoSize = true;
			this._automaticMemberSelection.Location = new System.Drawing.Point(6, 129);
			this._automaticMemberSelection.Name = "_automaticMemberSelection";
			this._automaticMemberSelection.Size = new System.Drawing.Size(210, 17);
			this._automaticMemberSelection.TabIndex = 7;
			this._automaticMemberSelection.Text = "AppOptionsAutomaticMemberSelection";
			this._automaticMemberSelection.UseVisualStyleBackColor = true;
			// 
			// _taskPaneAutoApply
			// 
			this._taskPaneAutoApply.AutoSize = true;
			this._taskPaneAutoApply.Location = new System.Drawing.Point(6, 106);
			this._taskPaneAutoApply.Name = "_taskPaneAutoApply";
			this._taskPaneAutoApply.Size = new System.Drawing.Size(178, 17);
			this._taskPaneAutoApply.TabIndex = 6;
			this._taskPaneAutoApply.Text = "AppOptionsTaskPaneAutoApply";
			this._taskPaneAutoApply.UseVisualStyleBackColor = true;
			// 
			// _defaultToTaskPane
			// 
			this._defaultToTaskPane.AutoSize = true;
			this._defaultToTaskPane.Location = new System.Drawing.Point(6, 83);
			this._defaultToTaskPane.Name = "_defaultToTaskPane";
			this._defaultToTaskPane.Size = new System.Drawing.Size(208, 17);
			this._defaultToTaskPane.TabIndex = 5;
			this._defaultToTaskPane.Text = "InteractiveOptionsDefaultToTaskPane";
			this._defaultToTaskPane.UseVisualStyleBackColor = true;
			// 
			// _rightClickMenuAtTop
			// 
			this._rightClickMenuAtTop.AutoSize = true;
			this._rightClickMenuAtTop.Location = new System.Drawing.Point(6, 60);
			this._rightClickMenuAtTop.Name = "_rightClickMenuAtTop";
			this._rightClickMenuAtTop.Size = new System.Drawing.Size(216, 17);
			this._rightClickMenuAtTop.TabIndex = 4;
			this._rightClickMenuAtTop.Text = "InteractiveOptionsRightClickMenuAtTop";
			this._rightClickMenuAtTop.UseVisualStyleBackColor = true;
			// 
			// _languageLabel
			// 
			this._languageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			this._languageLabel.Location = new System.Drawing.Point(3, 6);
			this._languageLabel.Name = "_languageLabel";
			this._languageLabel.Size = new System.Drawing.Size(132, 13);
			this._languageLabel.TabIndex = 0;
			this._languageLabel.Text = "AppOptionsLanguage";
			// 
			// _languageDropdown
			// 
			this._languageDropdown.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			this._languageDropdown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._languageDropdown.FormattingEnabled = true;
			this._languageDropdown.Location = new System.Drawing.Point(6, 22);
			this._languageDropdown.Name = "_languageDropdown";
			this._languageDropdown.Size = new System.Drawing.Size(129, 21);
			this._languageDropdown.TabIndex = 1;
			// 
			// _caseSensitivityLabel
			// 
			this._caseSensitivityLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._caseSensitivityLabel.Location = new System.Drawing.Point(151, 6);
			this._caseSensitivityLabel.Name = "_caseSensitivityLabel";
			this._caseSensitivityLabel.Size = new System.Drawing.Size(271, 13);
			this._caseSensitivityLabel.TabIndex = 2;
			this._caseSensitivityLabel.Text = "searchCaseSensitivity";
			// 
			// _caseSensitivityDropdown
			// 
			this._caseSensitivityDropdown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._caseSensitivityDropdown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._caseSensitivityDropdown.FormattingEnabled = true;
			this._caseSensitivityDropdown.Location = new System.Drawing.Point(154, 22);
			this._caseSensitivityDropdown.Name = "_caseSensitivityDropdown";
			this._caseSensitivityDropdown.Size = new System.Drawing.Size(268, 21);
			this._caseSensitivityDropdown.TabIndex = 3;
			// 
			// tabData
			// 
			this.tabData.AutoScroll = true;
			this.tabData.Controls.Add(this._showSetsInFolders);
			this.tabData.Controls.Add(this.numPivotTableMaxCells);
			this.tabData.Controls.Add(this.label5);
			this.tabData.Controls.Add(this.numPivotTableMaxRows);
			this.tabData.Controls.Add(this.label4);
			this.tabData.Controls.Add(this._longQueryCancelTimeout);
			this.tabData.Controls.Add(this.label2);
			this.tabData.Controls.Add(this._maxLimitSearchLabel);
			this.tabData.Controls.Add(this._maxLimitSearch);
			this.tabData.Controls.Add(this._formulaTwoPassMaxTupleCount);
			this.tabData.Controls.Add(this.label1);
			this.tabData.Controls.Add(this._formulaWithMemsOnWhere);
			this.tabData.Controls.Add(this._maxLevelMembers);
			this.tabData.Controls.Add(this._maxLevelMembersLabel);
			this.tabData.Controls.Add(this._tabularDesignerDisableBasedOnRelationships);
			this.tabData.Controls.Add(this._useIndexNameAsCaption);
			this.tabData.Controls.Add(this._singleMembersOnFilters);
            this.tabData.Controls.Add(this._showMeasureGroups);
			this.tabData.Controls.Add(this._sortMeasuresAlphabetically);
            this.tabData.Controls.Add(this._showSlicersInHierarchyEditor);
			this.tabData.Controls.Add(this._showNamedSetsInHierarchyEditor);
			this.tabData.Controls.Add(this._showDimensionsInFolders);
			this.tabData.Controls.Add(this._sortDimensionsAlphabetically);
			this.tabData.Controls.Add(this._showLevelsInMeasureTree);
			this.tabData.Controls.Add(this._showLevelsInMemberTree);
			this.tabData.Location = new System.Drawing.Point(4, 22);
			this.tabData.Name = "tabData";
			this.tabData.Padding = new System.Windows.Forms.Padding(3);
			this.tabData.Size = new System.Drawing.Size(453, 431);
			this.tabData.TabIndex = 1;
			this.tabData.Text = "AppOptionsDataTab";
			this.tabData.UseVisualStyleBackColor = true;
            // 
            // numPivotTableMaxCells
            // 
            this.numPivotTableMaxCells.Location = new System.Drawing.Point(6, 582);
            this.numPivotTableMaxCells.Maximum = new decimal(new int[] {
            100000000,
            0,
            0,
            0});
            this.numPivotTableMaxCells.Name = "numPivotTableMaxCells";
            this.numPivotTableMaxCells.Size = new System.Drawing.Size(120, 20);
            this.numPivotTableMaxCells.TabIndex = 24;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 566);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(196, 13);
            this.label5.TabIndex = 23;
            this.label5.Text = "AppOptionsPivotTableMaxCellsInReport";
            // 
            // numPivotTableMaxRows
            // 
            this.numPivotTableMaxRows.Location = new System.Drawing.Point(6, 534);
            this.numPivotTableMaxRows.Maximum = new decimal(new int[] {
            1000000,
            0,
            0,
            0});
            this.numPivotTableMaxRows.Name = "numPivotTableMaxRows";
            this.numPivotTableMaxRows.Size = new System.Drawing.Size(120, 20);
            this.numPivotTableMaxRows.TabIndex = 22;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 518);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(240, 13);
            this.label4.TabIndex = 21;
            this.label4.Text = "AppOptionsPivotTableMaxRowsFromDataSource";
            // 
			// _longQueryCancelTimeout
			// 
			this._longQueryCancelTimeout.Location = new System.Drawing.Point(6, 481);
			this._longQueryCancelTimeout.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
			this._longQueryCancelTimeout.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this._longQueryCancelTimeout.Name = "_longQueryCancelTimeout";
			this._longQueryCancelTimeout.Size = new System.Drawing.Size(120, 20);
			this._longQueryCancelTimeout.TabIndex = 20;
			this._longQueryCancelTimeout.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 464);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(185, 13);
			this.label2.TabIndex = 19;
			this.label2.Text = "AppOptionsLongQueryCancelTimeout";
			// 
			// _maxLimitSearchLabel
			// 
			this._maxLimitSearchLabel.AutoSize = true;
			this._maxLimitSearchLabel.Location = new System.Drawing.Point(6, 411);
			this._maxLimitSearchLabel.Name = "_maxLimitSearchLabel";
			this._maxLimitSearchLabel.Size = new System.Drawing.Size(160, 13);
			this._maxLimitSearchLabel.TabIndex = 18;
			this._maxLimitSearchLabel.Text = "AppOptionsLimitForQuickSearch";
			// 
			// _maxLimitSearch
			// 
			this._maxLimitSearch.Location = new System.Drawing.Point(6, 430);
			this._maxLimitSearch.Maximum = new decimal(new int[] {
            1000000000,
            0,
            0,
            0});
			this._maxLimitSearch.Name = "_maxLimitSearch";
			this._maxLimitSearch.Size = new System.Drawing.Size(120, 20);
			this._maxLimitSearch.TabIndex = 17;
			// 
			// _formulaTwoPassMaxTupleCount
			// 
			this._formulaTwoPassMaxTupleCount.Location = new System.Drawing.Point(6, 375);
			this._formulaTwoPassMaxTupleCount.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this._formulaTwoPassMaxTupleCount.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this._formulaTwoPassMaxTupleCount.Name = "_formulaTwoPassMaxTupleCount";
			this._formulaTwoPassMaxTupleCount.Size = new System.Drawing.Size(120, 20);
			this._formulaTwoPassMaxTupleCount.TabIndex = 15;
			this._formulaTwoPassMaxTupleCount.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(3, 359);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(218, 13);
			this.label1.TabIndex = 14;
			this.label1.Text = "AppOptionsFormulaTwoPassMaxTupleCount";
			// 
			// _formulaWithMemsOnWhere
			// 
			this._formulaWithMemsOnWhere.AutoSize = true;
			this._formulaWithMemsOnWhere.Location = new System.Drawing.Point(6, 339);
			this._formulaWithMemsOnWhere.Name = "_formulaWithMemsOnWhere";
			this._formulaWithMemsOnWhere.Size = new System.Drawing.Size(214, 17);
			this._formulaWithMemsOnWhere.TabIndex = 13;
			this._formulaWithMemsOnWhere.Text = "AppOptionsFormulaWithMemsOnWhere";
			this._formulaWithMemsOnWhere.UseVisualStyleBackColor = true;
			// 
			// _maxLevelMembers
			// 
			this._maxLevelMembers.Location = new System.Drawing.Point(6, 313);
			this._maxLevelMembers.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this._maxLevelMembers.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
			this._maxLevelMembers.Name = "_maxLevelMembers";
			this._maxLevelMembers.Size = new System.Drawing.Size(120, 20);
			this._maxLevelMembers.TabIndex = 12;
			this._maxLevelMembers.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			// 
			// _maxLevelMembersLabel
			// 
			this._maxLevelMembersLabel.AutoSize = true;
			this._maxLevelMembersLabel.Location = new System.Drawing.Point(3, 297);
			this._maxLevelMembersLabel.Name = "_maxLevelMembersLabel";
			this._maxLevelMembersLabel.Size = new System.Drawing.Size(151, 13);
			this._maxLevelMembersLabel.TabIndex = 11;
			this._maxLevelMembersLabel.Text = "AppOptionsMaxLevelMembers";
			// 
			// _tabularDesignerDisableBasedOnRelationships
			// 
			this._tabularDesignerDisableBasedOnRelationships.AutoSize = true;
			this._tabularDesignerDisableBasedOnRelationships.Location = new System.Drawing.Point(6, 273);
			this._tabularDesignerDisableBasedOnRelationships.Name = "_tabularDesignerDisableBasedOnRelationships";
			this._tabularDesignerDisableBasedOnRelationships.Size = new System.Drawing.Size(301, 17);
			this._tabularDesignerDisableBasedOnRelationships.TabIndex = 10;
			this._tabularDesignerDisableBasedOnRelationships.Text = "AppOptionsTabularDesignerDisableBasedOnRelationships";
			this._tabularDesignerDisableBasedOnRelationships.UseVisualStyleBackColor = true;
			// 
			// _useIndexNameAsCaption
			// 
			this._useIndexNameAsCaption.AutoSize = true;
			this._useIndexNameAsCaption.Location = new System.Drawing.Point(6, 250);
			this._useIndexNameAsCaption.Name = "_useIndexNameAsCaption";
			this._useIndexNameAsCaption.Size = new System.Drawing.Size(202, 17);
			this._useIndexNameAsCaption.TabIndex = 9;
			this._useIndexNameAsCaption.Text = "AppOptionsUseIndexNameAsCaption";
			this._useIndexNameAsCaption.UseVisualStyleBackColor = true;
			// 
			// _singleMembersOnFilters
			// 
			this._singleMembersOnFilters.AutoSize = true;
			this._singleMembersOnFilters.Location = new System.Drawing.Point(6, 227);
			this._singleMembersOnFilters.Name = "_singleMembersOnFilters";
			this._singleMembersOnFilters.Size = new System.Drawing.Size(194, 17);
			this._singleMembersOnFilters.TabIndex = 8;
			this._singleMembersOnFilters.Text = "AppOptionsSingleMembersOnFilters";
			this._singleMembersOnFilters.UseVisualStyleBackColor = true;
            // 
            // _showMeasureGroups
            // 
            this._showMeasureGroups.AutoSize = true;
            this._showMeasureGroups.Location = new System.Drawing.Point(6, 105);
            this._showMeasureGroups.Name = "_showMeasureGroups";
            this._showMeasureGroups.Size = new System.Drawing.Size(183, 17);
            this._showMeasureGroups.TabIndex = 3;
            this._showMeasureGroups.Text = "AppOptionsShowMeasureGroups";
            this._showMeasureGroups.UseVisualStyleBackColor = true;
			// 
			// _sortMeasuresAlphabetically
			// 
			this._sortMeasuresAlphabetically.AutoSize = true;
			this._sortMeasuresAlphabetically.Location = new System.Drawing.Point(6, 29);
			this._sortMeasuresAlphabetically.Name = "_sortMeasuresAlphabetically";
			this._sortMeasuresAlphabetically.Size = new System.Drawing.Size(211, 17);
			this._sortMeasuresAlphabetically.TabIndex = 1;
			this._sortMeasuresAlphabetically.Text = "AppOptionsSortMeasuresAlphabetically";
			this._sortMeasuresAlphabetically.UseVisualStyleBackColor = true;
            // 
            // _showSlicersInHierarchyEditor
            // 
            this._showSlicersInHierarchyEditor.AutoSize = true;
            this._showSlicersInHierarchyEditor.Location = new System.Drawing.Point(6, 197);
            this._showSlicersInHierarchyEditor.Name = "_showSlicersInHierarchyEditor";
            this._showSlicersInHierarchyEditor.Size = new System.Drawing.Size(220, 17);
            this._showSlicersInHierarchyEditor.TabIndex = 7;
            this._showSlicersInHierarchyEditor.Text = "AppOptionsShowSlicersInHierarchyEditor";
            this._showSlicersInHierarchyEditor.UseVisualStyleBackColor = true;
			// 
			// _showNamedSetsInHierarchyEditor
			// 
			this._showNamedSetsInHierarchyEditor.AutoSize = true;
			this._showNamedSetsInHierarchyEditor.Location = new System.Drawing.Point(6, 174);
			this._showNamedSetsInHierarchyEditor.Name = "_showNamedSetsInHierarchyEditor";
			this._showNamedSetsInHierarchyEditor.Size = new System.Drawing.Size(244, 17);
			this._showNamedSetsInHierarchyEditor.TabIndex = 6;
			this._showNamedSetsInHierarchyEditor.Text = "AppOptionsShowNamedSetsInHierarchyEditor";
			this._showNamedSetsInHierarchyEditor.UseVisualStyleBackColor = true;
			// 
			// _showDimensionsInFolders
			// 
			this._showDimensionsInFolders.AutoSize = true;
			this._showDimensionsInFolders.Location = new System.Drawing.Point(6, 59);
			this._showDimensionsInFolders.Name = "_showDimensionsInFolders";
			this._showDimensionsInFolders.Size = new System.Drawing.Size(205, 17);
			this._showDimensionsInFolders.TabIndex = 2;
			this._showDimensionsInFolders.Text = "AppOptionsShowDimensionsInFolders";
			this._showDimensionsInFolders.UseVisualStyleBackColor = true;
			// 
			// _sortDimensionsAlphabetically
			// 
			this._sortDimensionsAlphabetically.AutoSize = true;
			this._sortDimensionsAlphabetically.Location = new System.Drawing.Point(6, 6);
			this._sortDimensionsAlphabetically.Name = "_sortDimensionsAlphabetically";
			this._sortDimensionsAlphabetically.Size = new System.Drawing.Size(219, 17);
			this._sortDimensionsAlphabetically.TabIndex = 0;
			this._sortDimensionsAlphabetically.Text = "AppOptionsSortDimensionsAlphabetically";
			this._sortDimensionsAlphabetically.UseVisualStyleBackColor = true;
			// 
			// _showLevelsInMeasureTree
			// 
			this._showLevelsInMeasureTree.AutoSize = true;
			this._showLevelsInMeasureTree.Location = new System.Drawing.Point(6, 151);
			this._showLevelsInMeasureTree.Name = "_showLevelsInMeasureTree";
			this._showLevelsInMeasureTree.Size = new System.Drawing.Size(211, 17);
			this._showLevelsInMeasureTree.TabIndex = 5;
			this._showLevelsInMeasureTree.Text = "AppOptionsShowLevelsInMeasureTree";
			this._showLevelsInMeasureTree.UseVisualStyleBackColor = true;
			// 
			// _showLevelsInMemberTree
			// 
			this._showLevelsInMemberTree.AutoSize = true;
			this._showLevelsInMemberTree.Location = new System.Drawing.Point(6, 128);
			this._showLevelsInMemberTree.Name = "_showLevelsInMemberTree";
			this._showLevelsInMemberTree.Size = new System.Drawing.Size(208, 17);
			this._showLevelsInMemberTree.TabIndex = 4;
			this._showLevelsInMemberTree.Text = "AppOptionsShowLevelsInMemberTree";
			this._showLevelsInMemberTree.UseVisualStyleBackColor = true;
			// 
			// tabWebPublication
			// 
			this.tabWebPublication.AutoScroll = true;
			this.tabWebPublication.Controls.Add(this._webServiceSendTimeout);
			this.tabWebPublication.Controls.Add(this._maxPublishedRows);
			this.tabWebPublication.Controls.Add(this._maxPublishedColumns);
			this.tabWebPublication.Controls.Add(this._logPublishing);
			this.tabWebPublication.Controls.Add(this._webServerIsSharePoint);
			this.tabWebPublication.Controls.Add(this._webServiceSendTimeoutLabel);
			this.tabWebPublication.Controls.Add(this._webServerAddressTextbox);
			this.tabWebPublication.Controls.Add(this._maxPublishedRowsLabel);
			this.tabWebPublication.Controls.Add(this._maxPublishedColumnsLabel);
			this.tabWebPublication.Controls.Add(this._webServerAddressLabel);
			this.tabWebPublication.Controls.Add(this._webServerHistoryDeleteButton);
			this.tabWebPublication.Controls.Add(this._webServerHistoryLabel);
			this.tabWebPublication.Controls.Add(this._webServerHistoryListbox);
			this.tabWebPublication.Location = new System.Drawing.Point(4, 22);
			this.tabWebPublication.Name = "tabWebPublication";
			this.tabWebPublication.Padding = new System.Windows.Forms.Padding(3);
			this.tabWebPublication.Size = new System.Drawing.Size(453, 431);
			this.tabWebPublication.TabIndex = 2;
			this.tabWebPublication.Text = "AppOptionsWebPublicationTab";
			this.tabWebPublication.UseVisualStyleBackColor = true;
			// 
			// _webServiceSendTimeout
			// 
			this._webServiceSendTimeout.Location = new System.Drawing.Point(6, 182);
			this._webServiceSendTimeout.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this._webServiceSendTimeout.Name = "_webServiceSendTimeout";
			this._webServiceSendTimeout.Size = new System.Drawing.Size(120, 20);
			this._webServiceSendTimeout.TabIndex = 6;
			this._webServiceSendTimeout.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// _maxPublishedRows
			// 
			this._maxPublishedRows.Location = new System.Drawing.Point(6, 130);
			this._maxPublishedRows.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this._maxPublishedRows.Name = "_maxPublishedRows";
			this._maxPublishedRows.Size = new System.Drawing.Size(120, 20);
			this._maxPublishedRows.TabIndex = 6;
			this._maxPublishedRows.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			// 
			// _maxPublishedColumns
			// 
			this._maxPublishedColumns.Location = new System.Drawing.Point(6, 91);
			this._maxPublishedColumns.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this._maxPublishedColumns.Name = "_maxPublishedColumns";
			this._maxPublishedColumns.Size = new System.Drawing.Size(120, 20);
			this._maxPublishedColumns.TabIndex = 4;
			this._maxPublishedColumns.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			// 
			// _logPublishing
			// 
			this._logPublishing.AutoSize = true;
			this._logPublishing.Location = new System.Drawing.Point(6, 221);
			this._logPublishing.Name = "_logPublishing";
			this._logPublishing.Size = new System.Drawing.Size(162, 17);
			this._logPublishing.TabIndex = 7;
			this._logPublishing.Text = "PublishOptionsLogPublishing";
			this._logPublishing.UseVisualStyleBackColor = true;
			// 
			// _webServerIsSharePoint
			// 
			this._webServerIsSharePoint.AutoSize = true;
			this._webServerIsSharePoint.Location = new System.Drawing.Point(6, 48);
			this._webServerIsSharePoint.Name = "_webServerIsSharePoint";
			this._webServerIsSharePoint.Size = new System.Drawing.Size(210, 17);
			this._webServerIsSharePoint.TabIndex = 2;
			this._webServerIsSharePoint.Text = "PublishOptionsWebServerIsSharePoint";
			this._webServerIsSharePoint.UseVisualStyleBackColor = true;
			// 
			// _webServiceSendTimeoutLabel
			// 
			this._webServiceSendTimeoutLabel.AutoSize = true;
			this._webServiceSendTimeoutLabel.Location = new System.Drawing.Point(3, 166);
			this._webServiceSendTimeoutLabel.Name = "_webServiceSendTimeoutLabel";
			this._webServiceSendTimeoutLabel.Size = new System.Drawing.Size(199, 13);
			this._webServiceSendTimeoutLabel.TabIndex = 5;
			this._webServiceSendTimeoutLabel.Text = "PublishOptionsWebServiceSendTimeout";
			// 
			// _webServerAddressTextbox
			// 
			this._webServerAddressTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._webServerAddressTextbox.Location = new System.Drawing.Point(6, 22);
			this._webServerAddressTextbox.Name = "_webServerAddressTextbox";
			this._webServerAddressTextbox.Size = new System.Drawing.Size(416, 20);
			this._webServerAddressTextbox.TabIndex = 1;
			// 
			// _maxPublishedRowsLabel
			// 
			this._maxPublishedRowsLabel.AutoSize = true;
			this._maxPublishedRowsLabel.Location = new System.Drawing.Point(3, 114);
			this._maxPublishedRowsLabel.Name = "_maxPublishedRowsLabel";
			this._maxPublishedRowsLabel.Size = new System.Drawing.Size(170, 13);
			this._maxPublishedRowsLabel.TabIndex = 5;
			this._maxPublishedRowsLabel.Text = "PublishOptionsMaxPublishedRows";
			// 
			// _maxPublishedColumnsLabel
			// 
			this._maxPublishedColumnsLabel.AutoSize = true;
			this._maxPublishedColumnsLabel.Location = new System.Drawing.Point(3, 75);
			this._maxPublishedColumnsLabel.Name = "_maxPublishedColumnsLabel";
			this._maxPublishedColumnsLabel.Size = new System.Drawing.Size(183, 13);
			this._maxPublishedColumnsLabel.TabIndex = 3;
			this._maxPublishedColumnsLabel.Text = "PublishOptionsMaxPublishedColumns";
			// 
			// _webServerAddressLabel
			// 
			this._webServerAddressLabel.AutoSize = true;
			this._webServerAddressLabel.Location = new System.Drawing.Point(3, 6);
			this._webServerAddressLabel.Name = "_webServerAddressLabel";
			this._webServerAddressLabel.Size = new System.Drawing.Size(169, 13);
			this._webServerAddressLabel.TabIndex = 0;
			this._webServerAddressLabel.Text = "PublishOptionsWebServerAddress";
			// 
			// _webServerHistoryDeleteButton
			// 
			this._webServerHistoryDeleteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._webServerHistoryDeleteButton.Location = new System.Drawing.Point(347, 345);
			this._webServerHistoryDeleteButton.Name = "_webServerHistoryDeleteButton";
			this._webServerHistoryDeleteButton.Size = new System.Drawing.Size(75, 23);
			this._webServerHistoryDeleteButton.TabIndex = 10;
			this._webServerHistoryDeleteButton.Text = "Delete";
			this._webServerHistoryDeleteButton.UseVisualStyleBackColor = true;
			this._webServerHistoryDeleteButton.Click += new System.EventHandler(this.DeleteRecentWebServer);
			// 
			// _webServerHistoryLabel
			// 
			this._webServerHistoryLabel.AutoSize = true;
			this._webServerHistoryLabel.Location = new System.Drawing.Point(3, 254);
			this._webServerHistoryLabel.Name = "_webServerHistoryLabel";
			this._webServerHistoryLabel.Size = new System.Drawing.Size(163, 13);
			this._webServerHistoryLabel.TabIndex = 8;
			this._webServerHistoryLabel.Text = "PublishOptionsWebServerHistory";
			// 
			// _webServerHistoryListbox
			// 
			this._webServerHistoryListbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._webServerHistoryListbox.FormattingEnabled = true;
			this._webServerHistoryListbox.Location = new System.Drawing.Point(6, 273);
			this._webServerHistoryListbox.Name = "_webServerHistoryListbox";
			this._webServerHistoryListbox.Size = new System.Drawing.Size(335, 95);
			this._webServerHistoryListbox.TabIndex = 9;
			// 
			// tabWorkbookDefaults
			// 
			this.tabWorkbookDefaults.AutoScroll = true;
			this.tabWorkbookDefaults.Controls.Add(this._defaultCommentServer);
			this.tabWorkbookDefaults.Controls.Add(this.label3);
			this.tabWorkbookDefaults.Controls.Add(this._defaultFormulaOptionsGroupbox);
			this.tabWorkbookDefaults.Controls.Add(this._hideFormatSheet);
			this.tabWorkbookDefaults.Controls.Add(this._formatFileBrowseButton);
			this.tabWorkbookDefaults.Controls.Add(this._defaultGridTitleTextbox);
			this.tabWorkbookDefaults.Controls.Add(this._formatFileTextbox);
			this.tabWorkbookDefaults.Controls.Add(this._defaultGridTitleLabel);
			this.tabWorkbookDefaults.Controls.Add(this._formatFileLabel);
			this.tabWorkbookDefaults.Controls.Add(this._ignoreMultiMembersForAvailableActions);
			this.tabWorkbookDefaults.Location = new System.Drawing.Point(4, 22);
			this.tabWorkbookDefaults.Name = "tabWorkbookDefaults";
			this.tabWorkbookDefaults.Padding = new System.Windows.Forms.Padding(3);
			this.tabWorkbookDefaults.Size = new System.Drawing.Size(453, 431);
			this.tabWorkbookDefaults.TabIndex = 3;
			this.tabWorkbookDefaults.Text = "AppOptionsWorkbookDefaultsTab";
			this.tabWorkbookDefaults.UseVisualStyleBackColor = true;
			// 
			// _defaultCommentServer
			// 
			this._defaultCommentServer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._defaultCommentServer.Location = new System.Drawing.Point(6, 159);
			this._defaultCommentServer.Name = "_defaultCommentServer";
			this._defaultCommentServer.Size = new System.Drawing.Size(416, 20);
			this._defaultCommentServer.TabIndex = 9;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(9, 143);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(171, 13);
			this.label3.TabIndex = 8;
			this.label3.Text = "AppOptionsDefaultCommentServer";
			// 
			// _defaultFormulaOptionsGroupbox
			// 
			this._defaultFormulaOptionsGroupbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._defaultFormulaOptionsGroupbox.Controls.Add(this._defaultFormulaOptionsControl);
			this._defaultFormulaOptionsGroupbox.Location = new System.Drawing.Point(6, 184);
			this._defaultFormulaOptionsGroupbox.Name = "_defaultFormulaOptionsGroupbox";
			this._defaultFormulaOptionsGroupbox.Size = new System.Drawing.Size(416, 241);
			this._defaultFormulaOptionsGroupbox.TabIndex = 7;
			this._defaultFormulaOptionsGroupbox.TabStop = false;
			this._defaultFormulaOptionsGroupbox.Text = "FormulaOptionsGroupbox";
			// 
			// _defaultFormulaOptionsControl
			// 
			this._defaultFormulaOptionsControl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._defaultFormulaOptionsControl.Location = new System.Drawing.Point(6, 19);
			this._defaultFormulaOptionsControl.Name = "_defaultFormulaOptionsControl";
			this._defaultFormulaOptionsControl.Size = new System.Drawing.Size(404, 223);
			this._defaultFormulaOptionsControl.TabIndex = 0;
			// 
			// _hideFormatSheet
			// 
			this._hideFormatSheet.AutoSize = true;
			this._hideFormatSheet.Location = new System.Drawing.Point(6, 48);
			this._hideFormatSheet.Name = "_hideFormatSheet";
			this._hideFormatSheet.Size = new System.Drawing.Size(163, 17);
			this._hideFormatSheet.TabIndex = 3;
			this._hideFormatSheet.Text = "AppOptionsHideFormatSheet";
			this._hideFormatSheet.UseVisualStyleBackColor = true;
			// 
			// _formatFileBrowseButton
			// 
			this._formatFileBrowseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._formatFileBrowseButton.Location = new System.Drawing.Point(392, 21);
			this._formatFileBrowseButton.Name = "_formatFileBrowseButton";
			this._formatFileBrowseButton.Size = new System.Drawing.Size(30, 21);
			this._formatFileBrowseButton.TabIndex = 2;
			this._formatFileBrowseButton.Text = "...";
			this._formatFileBrowseButton.UseVisualStyleBackColor = true;
			this._formatFileBrowseButton.Click += new System.EventHandler(this.SelectFormatFile);
			// 
			// _defaultGridTitleTextbox
			// 
			this._defaultGridTitleTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._defaultGridTitleTextbox.Location = new System.Drawing.Point(6, 94);
			this._defaultGridTitleTextbox.Name = "_defaultGridTitleTextbox";
			this._defaultGridTitleTextbox.Size = new System.Drawing.Size(416, 20);
			this._defaultGridTitleTextbox.TabIndex = 5;
			// 
			// _formatFileTextbox
			// 
			this._formatFileTextbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._formatFileTextbox.Location = new System.Drawing.Point(6, 22);
			this._formatFileTextbox.Name = "_formatFileTextbox";
			this._formatFileTextbox.Size = new System.Drawing.Size(380, 20);
			this._formatFileTextbox.TabIndex = 1;
			// 
			// _defaultGridTitleLabel
			// 
			this._defaultGridTitleLabel.AutoSize = true;
			this._defaultGridTitleLabel.Location = new System.Drawing.Point(3, 78);
			this._defaultGridTitleLabel.Name = "_defaultGridTitleLabel";
			this._defaultGridTitleLabel.Size = new System.Drawing.Size(135, 13);
			this._defaultGridTitleLabel.TabIndex = 4;
			this._defaultGridTitleLabel.Text = "AppOptionsDefaultGridTitle";
			// 
			// _formatFileLabel
			// 
			this._formatFileLabel.AutoSize = true;
			this._formatFileLabel.Location = new System.Drawing.Point(3, 6);
			this._formatFileLabel.Name = "_formatFileLabel";
			this._formatFileLabel.Size = new System.Drawing.Size(110, 13);
			this._formatFileLabel.TabIndex = 0;
			this._formatFileLabel.Text = "AppOptionsFormatFile";
			// 
			// _ignoreMultiMembersForAvailableActions
			// 
			this._ignoreMultiMembersForAvailableActions.AutoSize = true;
			this._ignoreMultiMembersForAvailableActions.Location = new System.Drawing.Point(6, 120);
			this._ignoreMultiMembersForAvailableActions.Name = "_ignoreMultiMembersForAvailableActions";
			this._ignoreMultiMembersForAvailableActions.Size = new System.Drawing.Size(300, 17);
			this._ignoreMultiMembersForAvailableActions.TabIndex = 6;
			this._ignoreMultiMembersForAvailableActions.Text = "WorkbookOptionsIgnoreMultiMembersForAvailableActions";
			this._ignoreMultiMembersForAvailableActions.UseVisualStyleBackColor = true;
			// 
			// butCancel
			// 
			this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butCancel.Location = new System.Drawing.Point(398, 475);
			this.butCancel.Name = "butCancel";
			this.butCancel.Size = new System.Drawing.Size(75, 23);
			this.butCancel.TabIndex = 2;
			this.butCancel.Text = "Cancel";
			this.butCancel.UseVisualStyleBackColor = true;
			// 
			// butOK
			// 
			this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butOK.Location = new System.Drawing.Point(317, 475);
			this.butOK.Name = "butOK";
			this.butOK.Size = new System.Drawing.Size(75, 23);
			this.butOK.TabIndex = 1;
			this.butOK.Text = "OK";
			this.butOK.UseVisualStyleBackColor = true;
			this.butOK.Click += new System.EventHandler(this.SaveOptions);
			// 
			// dialogBrowse
			// 
			this.dialogBrowse.FileName = "openFileDialog1";
			// 
			// _showSetsInFolders
			// 
			this._showSetsInFolders.AutoSize = true;
			this._showSetsInFolders.Location = new System.Drawing.Point(6, 82);
			this._showSetsInFolders.Name = "_showSetsInFolders";
			this._showSetsInFolders.Size = new System.Drawing.Size(172, 17);
			this._showSetsInFolders.TabIndex = 25;
			this._showSetsInFolders.Text = "AppOptionsShowSetsInFolders";
			this._showSetsInFolders.UseVisualStyleBackColor = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(485, 502);
			this.Controls.Add(this.butOK);
			this.Controls.Add(this.butCancel);
			this.Controls.Add(this.tabControl);
			this.Name = "OptionsForm";
			this.Text = "OptionsForm";
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.tabControl, 0);
			this.Controls.SetChildIndex(this.butCancel, 0);
			this.Controls.SetChildIndex(this.butOK, 0);
			this.tabControl.ResumeLayout(false);
			this.tabUserInteraction.ResumeLayout(false);
			this.tabUserInteraction.PerformLayout();
            this.tabData.ResumeLayout(false);
            this.tabData.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numPivotTableMaxCells)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPivotTableMaxRows)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._longQueryCancelTimeout)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._maxLimitSearch)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._formulaTwoPassMaxTupleCount)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._maxLevelMembers)).EndInit();
			this.tabWebPublication.ResumeLayout(false);
			this.tabWebPublication.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this._webServiceSendTimeout)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._maxPublishedRows)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._maxPublishedColumns)).EndInit();
			this.tabWorkbookDefaults.ResumeLayout(false);
			this.tabWorkbookDefaults.PerformLayout();
			this._defaultFormulaOptionsGroupbox.ResumeLayout(false);
			this.ResumeLayout(false);

		} 
		#endregion
    }
}
