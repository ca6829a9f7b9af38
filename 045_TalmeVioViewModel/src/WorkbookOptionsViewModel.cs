/*
 * Backs the workbook options dialog. It wraps the workbook's option objects in child view models,
 * reads and writes simple settings through keyed GetValue/SetValue calls, and then either commits
 * everything in AcceptEdit or rolls it back in CancelEdit. Some edits are held in this object
 * until AcceptEdit: permission rows, the SaveToPowerPoint flag, per-connection range rows and the
 * external source list. Others change workbook objects straight away. Writeback type changes go to
 * the selected connection, and scheduling render ranges are edited over the workbook's own list.
 * CancelEdit puts those ranges back from a snapshot taken at construction.
 */
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.Model;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Options;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace TalmeVio.ViewModel
{
	public class WorkbookOptionsViewModel : ObjectPropertiesBaseViewModel
	{
		/// <summary>
		/// The workbook being edited; AcceptEdit and CancelEdit write to it or restore it.
		/// </summary>
		private Workbook _wb;
		/// <summary>
		/// A separate collection filled from the workbook's external sources. The ExternalSources
		/// view models wrap this collection, and AcceptEdit rebuilds the workbook's list from them.
		/// </summary>
		ExternalSourceCollection _externalSources;
		private ConnectionViewModelBase _wbConnection;
		private ConnectionViewModelBase _rangeConnection;
		/// <summary>
		/// The scheduling render ranges as they were when the dialog opened; CancelEdit restores
		/// this list.
		/// </summary>
		private List<SchedulingRenderRange> _schedulingRenderRangesAtStart;
		public SyncedObservableCollection<ExternalSource, ExternalSourceViewModel> ExternalSources
		{
			get;
			set;
		}

		public ICommand AddSource { get; private set; }

		public ICommand DeleteSource { get; private set; }

		public WorkbookSlicersOptionsViewModel WorkbookSlicerOptions { get; set; }
		public override string HelpUrl => "https://help.example/workbook-options-a08d8a35-66e7-4f37-b43e-eb7367495e2f";

		/// <summary>
		/// Construction order matters: _allRangeConnections must exist before RangeConnection is
		/// assigned, because that setter calls SetupRangeConnections, which reads the dictionary.
		/// </summary>
		public WorkbookOptionsViewModel(ApplicationContext ctx, Workbook workbook) : base(ctx, workbook)
		{
			_wb = workbook;

            // The connections, relational connections and publication details are grouped as the
            // object the base class edits. CancelEdit's base call works on this group.
            EditingObject = new CompoundEditingObject(workbook.Connections, workbook.RelationalConnections, _wb.PublicationDetails);

			FormulaOptions = new FormulaOptionsViewModel(ctx, workbook.FormulaOptions);
			PublicationOptions = new PublicationOptionsViewModel(ctx, workbook.PublicationOptions);
			WritebackOptions = new WritebackOptionsViewModel(ctx, workbook.WritebackOptions, null, false);
			DataEntryOptions = new DataEntryOptionsViewModel(ctx, workbook.DataEntryOptions);

			LanguageOptions = new SyncedObservableCollection<PublishDetail, LanguageOptionViewModel>(_wb.PublicationDetails, 
				m => new LanguageOptionViewModel(ctx, m), vm => vm.Detail);

			WebDownloadFilename = new StringRangeViewModel(ctx, workbook.WebDownloadFilename);
			SchedulingImageRange = new RangeViewModel(ctx, workbook.SchedulingImageRange);
			// Snapshot taken before the synced collection is built over the workbook's own list
			// rather than a copy.
			_schedulingRenderRangesAtStart = _wb.SchedulingRenderRanges.ToList();
			SchedulingRenderRanges = new SyncedObservableCollection<SchedulingRenderRange, SchedulingRenderRangeViewModel>(_wb.SchedulingRenderRanges, 
				                                      m => new SchedulingRenderRangeViewModel(ctx, m, this), vm => vm.RenderRange);

            PublicationPermissions = new ObservableCollectionEx<WebPermissionViewModel>();
            // Every BookPermissions value except SaveToRepository is offered, in the order
            // GetOrderedValues gives.
            foreach (BookPermissions p in Enum.GetOrderedValues(typeof(BookPermissions)).Cast<BookPermissions>().Where(p=>p!=BookPermissions.SaveToRepository)) // remove SaveAs
            {
                string key = "BookPermissions" + p.ToString();
                string description = TextResources.GetString(key);
                // A row is added only when the text lookup returns something other than the key
                // itself. For example, a permission whose "BookPermissions" + name key has no
                // entry gets no row, and so AcceptEdit never writes it.
                if (description != key)
                {
                    WebPermissionViewModel vm = new WebPermissionViewModel(ctx, p, _wb.Permissions.IsAllowed[p], description);
                    PublicationPermissions.Add(vm);
                }
            }


            // Pivot-definition connections are left out; every other workbook connection gets a
            // multidimensional connection view model.
            Connections = new System.Collections.ObjectModel.ObservableCollection<ConnectionViewModelBase>(
                ctx.Workbook.Connections.Where(c => !c.Type.IsPivotDefinition()).Select(c => new MultiDimensionalConnectionViewModel(ctx, c)));

            _allRangeConnections = new Dictionary<ConnectionViewModelBase, List<ConnectionRangeViewModel>>(); 

            // Both selectors start on the first connection, or on null when the list is empty.
            WritebackConnection = Connections.FirstOrDefault();
            RangeConnection = Connections.FirstOrDefault();

            SetAllWebPermToNo = new RelayCommand(_=>OnSetAllWebToNo());
            SetAllWebPermToDefault = new RelayCommand( _=> OnSetAllWebToDefault());
            ResetFormatSheet = new RelayCommand(_=>OnResetFormatSheet());
            ConfigureRelationalWriteback=new RelayCommand(_=>OnConfigureRelationalWriteback());
            ConfigureRestWriteback = new RelayCommand(_ => OnConfigureRestWriteback());

            Languages = new Dictionary<string,string>();
            // Neutral cultures, keyed by two-letter ISO name. If two cultures share a code, the
            // later one in display-name order overwrites the earlier.
            foreach (CultureInfo cultureInfo in CultureInfo.GetCultures(CultureTypes.NeutralCultures).OrderBy(l=>l.DisplayName))
            {
                Languages[cultureInfo.TwoLetterISOLanguageName] = cultureInfo.DisplayName;
            }

            // Seeded from the workbook's current permission, and written back separately at the
            // end of AcceptEdit.
            PowerPointDownloadEnabled = Workbook.Permissions.IsAllowed[BookPermissions.SaveToPowerPoint] == PermissionAllowed.Allowed;

            WorkbookSlicerOptions = new WorkbookSlicersOptionsViewModel(ctx, workbook.DimensionSlicers);

            _externalSources = new ExternalSourceCollection();
            _externalSources.AddRange(Workbook.ExternalSources);
            ExternalSources = new SyncedObservableCollection<ExternalSource, ExternalSourceViewModel>(_externalSources,
                m => new ExternalSourceViewModel(ctx, m), vm => vm.Source);
			// Add returns the new source's view model, which is expanded at once so the user can
			// fill it in.
			AddSource = new RelayCommand(_ => ExternalSources.Add(new ExternalSource()).IsExpanded = true);
			// The command parameter must be an ExternalSourceViewModel; the cast throws for
			// anything else.
			DeleteSource = new RelayCommand(slide => ExternalSources.Remove((ExternalSourceViewModel) slide));

			AddSchedulingRenderRange = new RelayCommand(_ => SchedulingRenderRanges.Add(new SchedulingRenderRange()));
			DeleteSchedulingRenderRange = new RelayCommand(rr => SchedulingRenderRanges.Remove((SchedulingRenderRangeViewModel)rr));
		}

        /// <summary>
        /// Raised by the ResetFormatSheet command. This class does no resetting itself, so the work
        /// is left to subscribers.
        /// </summary>
        public event EventHandler ResetFormatSheetRequested;

        private void OnResetFormatSheet()
        {
            ResetFormatSheetRequested?.Invoke(this, new EventArgs());
        }

        public Dictionary<string,string> Languages
        {
            get;private set;}

        public bool IsLordanorBackend
        {
            get
            {
                // Decided only by the license's white-label type.
                return WhiteLabelController.IsLordanorBackend(_ctx.LicenseCheck.WhiteLabelType);
            }
        }

        /// <summary>
        /// Reads and writes the writeback type of the selected connection, and only when it is a
        /// Connection. With no such connection, the getter reports PASS and the setter does
        /// nothing.
        /// </summary>
        private ConnectionWritebackType WritebackType
        {
			get
            {
                if (WritebackConnection != null && WritebackConnection.Connection is Connection conn)
                {
                    return conn.WritebackType;
                }
                return ConnectionWritebackType.PASS;
            }
            set
            {
                if (WritebackConnection != null && WritebackConnection.Connection is Connection conn)
                {
                    conn.WritebackType = value;
                    // Changing the type throws away any setting stored for the old type.
                    conn.WritebackSettingType = ConnectionWritebackSettingType.None;
                    conn.WritebackSetting = null;
                    if (conn.WritebackType == ConnectionWritebackType.Rest)
                    {
                        // A Rest connection starts with a default RestWritebackSettings object
                        // serialized to JSON, so the setting is never null for that type.
                        RestWritebackSettings rest = new RestWritebackSettings();
                        conn.WritebackSetting = Newtonsoft.Json.JsonConvert.SerializeObject(rest);
                    }

                    // All three radio-style flags derive from WritebackType, so each one gets a
                    // change notification.
                    OnPropertyChanged("WritebackType");
                    OnPropertyChanged("RelationalWriteback");
					OnPropertyChanged("AnalysisServicesWriteback");
					OnPropertyChanged("RestWriteback");
				}
            }
        }

		/// <summary>
		/// Opens the relational writeback configuration dialog for the selected connection.
		/// </summary>
		void OnConfigureRelationalWriteback()
		{
			FormExtensions.ShowDialog<IRelationalWritebackConfig>(f=>  f.SetConnection(WritebackConnection.Connection as Connection));
        }

		public ICommand ConfigureRelationalWriteback { get; set; }

		public ICommand ConfigureRestWriteback { get; set; }

		/// <summary>
		/// Same as the relational case, but opens the REST configuration dialog.
		/// </summary>
		void OnConfigureRestWriteback()
		{
			FormExtensions.ShowDialog<IRestWritebackConfig>(f => f.SetConnection(WritebackConnection.Connection as Connection));
		}
		
		public bool IsTm1Addin
		{
		    get {return _ctx.LicenseCheck.IsTM1VisAddin;}
		}
		/// <summary>
		/// Formula options are completey useless in TM1
		/// </summary>
		public bool ShowFormulaOptions
		{
			get { return !IsTm1Addin; }
		}
        /// <summary>
        /// Publication options are completely useless in TM1
        /// </summary>
        public bool ShowPublicationOptions
        {
            get { return !IsTm1Addin; }
        }
        /// <summary>
        /// Language options are probably useless in TM1
        /// </summary>
        public bool ShowLanguageOptions
        {
            get { return !IsTm1Addin; }
        }
		/// <summary>
		/// Grid options are a bit pointless in TM1
		/// </summary>
		public bool ShowGridOptions
		{
			get { return !IsTm1Addin; }
		}
		/// <summary>
		/// Writeback options are probably a bit pointless in TM1
		/// </summary>
		public bool ShowWritebackOptions
		{
			get { return !IsTm1Addin && Context.Settings.CanUseWriteback; }
		}    
		/// <summary>
		/// Regular RenderMember/Multisheet mode results in a pointless Excel file (the snapshot on disk displayed in the multisheet tab goes away, and requests internal to TM1 only to support the Spreadsheet Server mode)
		/// </summary>
		public bool ShowMultisheetOptions
		{
			get { return !IsTm1Addin; }
		}    

        public bool ShowPowerpointOptions
        {
            get { return !IsTm1Addin; }
        }

		/// <summary>
		/// The three writeback flags act as a radio group over WritebackType. Setting one to true
		/// when it is not already selected switches the connection to that type.
		/// </summary>
		public bool RelationalWriteback
		{
			get { return WritebackType == ConnectionWritebackType.Relational; }
			set
			{
				if( RelationalWriteback != value)
				{
					WritebackType = ConnectionWritebackType.Relational;
				}
			}
		}

		public bool AnalysisServicesWriteback
		{
			get { return WritebackType == ConnectionWritebackType.PASS; }
			set
			{
				if(AnalysisServicesWriteback != value)
				{
					WritebackType = ConnectionWritebackType.PASS;
				}
			}
		}

        public bool RestWriteback
        {
            get { return WritebackType == ConnectionWritebackType.Rest; }
            set
            {
                if (RestWriteback != value)
                {
                    WritebackType = ConnectionWritebackType.Rest;
                }
            }
        }

		/// <summary>
		/// The setter ignores the same instance. Otherwise it notifies the writeback flags and
		/// WritebackConnectionSelected, because all of them depend on the selected connection.
		/// </summary>
		public ConnectionViewModelBase WritebackConnection
		{
            get {return _wbConnection;}
            set
			{
				if (ReferenceEquals(_wbConnection,value))
					return;
                _wbConnection = value;
                OnPropertyChanged("WritebackConnection");
                OnPropertyChanged("RelationalWriteback");
                OnPropertyChanged("AnalysisServicesWriteback");
                OnPropertyChanged("RestWriteback");

                OnPropertyChanged("WritebackConnectionSelected");
				
			}
		}

        /// <summary>
        /// Switching the range connection rebuilds or reuses that connection's row list through
        /// SetupRangeConnections.
        /// </summary>
        public ConnectionViewModelBase RangeConnection
        {
            get { return _rangeConnection; }
            set
            {
                if (ReferenceEquals(_rangeConnection, value))
                    return;
                _rangeConnection = value;
                OnPropertyChanged("RangeConnection");
                SetupRangeConnections();
            }
        }

        /// <summary>
        /// The rows shown for the current RangeConnection; it points into a list cached in
        /// _allRangeConnections.
        /// </summary>
        public List<ConnectionRangeViewModel> RangeConnections { get; set; }

        /// <summary>
        /// Apply all connection range info, return whether something was done (which causes a popup on closing that requires a workbook open)
        /// </summary>
        bool ApplyRangeConnections()
        {
            // Only connections with at least one edited row are processed, but each row of such a
            // connection is written back. For example, if only Server is edited on connection A
            // and nothing on B, all four of A's parts are written, B is untouched, and the result
            // is true.
            bool anyChangeApplied = false;
            foreach (var rcvm in
                _allRangeConnections.Where(rc => rc.Value.Any(cc => cc.Edited)))
            {
                var conn = rcvm.Key.Connection as Connection;
                foreach (ConnectionRangeViewModel cc in rcvm.Value)
                {
                    // The Part name picks the connection property. The names must match the ones
                    // used in SetupRangeConnections, and an unknown name writes nothing.
                    switch (cc.Part)
                    {
                        case "Server":
                            conn.Server = (IVariable<string>)cc.GetVariable();
                            break;
                        case "Database":
                            conn.Database = (IVariable<string>)cc.GetVariable();
                            break;
                        case "Cube":
                            conn.Cube = (IVariable<string>)cc.GetVariable();
                            break;
                        case "RequiresPassword":
                            conn.RequiresPassword = (IVariable<bool>)cc.GetVariable();
                            break;

                    }
                    // A range row that asks for a web parameter replaces any CellParameter already
                    // on that same range, so each range keeps at most one parameter from this
                    // step.
                    if(cc.IsRange && cc.CreateWebParm)
                    {
                        Range r = cc.Range.Range;

                        // ToArray takes a snapshot, so parameters can be removed while the loop
                        // runs.
                        foreach (CellParameter oldParm in _wb.Parameters.OfType<CellParameter>().ToArray())
                        {
                            if (oldParm.Range == r)
                            {
                                _wb.Parameters.Remove(oldParm);
                            }
                        }

                        _wb.Parameters.Add(new CellParameter(cc.WebParm, r));
                    }

                   
                }
                anyChangeApplied = true;
            }
            return anyChangeApplied;
        }

        /// <summary>
        /// Builds the four rows (Server, Database, Cube, RequiresPassword) the first time a
        /// connection is selected and caches them. Switching back to that connection later shows
        /// the same rows with their edits kept. A connection that is not a Connection gets an empty
        /// list.
        /// </summary>
        void SetupRangeConnections()
        {
            if (RangeConnection == null)
                return;
            List<ConnectionRangeViewModel> crvm;
            if(!_allRangeConnections.TryGetValue(RangeConnection, out crvm))
            {
                crvm = new List<ConnectionRangeViewModel>();
                _allRangeConnections[RangeConnection] = crvm;

                if (RangeConnection.Connection is Connection conn)
                {
                    crvm.Add(new ConnectionRangeViewModel(_ctx, "Server", conn.Server));
                    crvm.Add(new ConnectionRangeViewModel(_ctx, "Database", conn.Database));
                    crvm.Add(new ConnectionRangeViewModel(_ctx, "Cube", conn.Cube));
                    crvm.Add(new ConnectionRangeViewModel(_ctx, "RequiresPassword", conn.RequiresPassword, true));
                }

            }
            RangeConnections = crvm;
            OnPropertyChanged("RangeConnections");
        }


		public bool WritebackConnectionSelected
		{
            get
            {
                return WritebackConnection != null;
            }
		}

        public System.Collections.ObjectModel.ObservableCollection<ConnectionViewModelBase> Connections
        {
            get; private set;
            
        }

        /// <summary>
        /// One row list per connection the user has viewed; ApplyRangeConnections walks every
        /// entry, not just the current one.
        /// </summary>
        private Dictionary<ConnectionViewModelBase, List<ConnectionRangeViewModel>> _allRangeConnections;

        /// <summary>
        /// Fills a fresh collection with the workbook's default publication permissions, then
        /// copies only the permissions that have rows. Nothing reaches the workbook until
        /// AcceptEdit.
        /// </summary>
        void OnSetAllWebToDefault()
        {
            PermissionCollection<BookPermissions> defaultPublicationPermissions = new PermissionCollection<BookPermissions>();
            Workbook.SetDefaultPublicationPermissions(defaultPublicationPermissions);
            foreach (WebPermissionViewModel vm in PublicationPermissions)
            {
                vm.Permission = defaultPublicationPermissions.IsAllowed[vm.BookPermission];
            }
        }

        /// <summary>
        /// Denies every listed permission on the rows only; AcceptEdit commits it.
        /// </summary>
        void OnSetAllWebToNo()
        {
            foreach (WebPermissionViewModel vm in PublicationPermissions)
            {
                vm.Permission = PermissionAllowed.Denied;
            }
        }

       


        /// <summary>
        /// The virtual grid warning compares the workbook's committed value with the edited row, so
        /// it has to run before the permissions are written below. For example, Denied to Allowed
        /// shows the message, while Allowed to Allowed does not.
        /// </summary>
        public override void AcceptEdit()
		{
            var editSave = PublicationPermissions.FirstOrDefault(p => p.BookPermission == BookPermissions.UseVirtualGridRenderer);
            if (editSave != null)
            {
                var before = _wb.Permissions.IsAllowed[BookPermissions.UseVirtualGridRenderer];
                var after = editSave.Permission;
                if (before != PermissionAllowed.Allowed && after == PermissionAllowed.Allowed)
                {
                    FormExtensions.MessageBox(TextResources.GetString("VirtualGridRendererWarning"));
                }
            }

			base.AcceptEdit();
			FormulaOptions.AcceptEdit();
			PublicationOptions.AcceptEdit();
			WritebackOptions.AcceptEdit();
			WorkbookSlicerOptions.AcceptEdit();
			DataEntryOptions.AcceptEdit();
			// The workbook list is cleared and rebuilt from the view models, so sources removed in
			// the dialog are dropped and new ones are added.
			Workbook.ExternalSources.Clear();
			foreach (var externalSource in ExternalSources)
			{
				externalSource.AcceptEdit();
				Workbook.ExternalSources.Add(externalSource.Source);
			}

            // The message appears only when at least one connection had an edited range row.
            if (ApplyRangeConnections())
            {
                FormExtensions.MessageBox(TextResources.GetString("connectionRequiresWorkbookOpen"));
            } 
            _wb.WebDownloadFilename = WebDownloadFilename.GetVariable();
            _wb.SchedulingImageRange = SchedulingImageRange.Range;
            SchedulingRenderRanges.AcceptEdit();

            // The PowerPoint flag is written after this loop, so it wins over any row for
            // SaveToPowerPoint.
            foreach (WebPermissionViewModel pvm in PublicationPermissions)
            {
                _wb.Permissions.IsAllowed[pvm.BookPermission] = pvm.Permission;
            }
            _wb.Permissions.IsAllowed[BookPermissions.SaveToPowerPoint] = PowerPointDownloadEnabled ? PermissionAllowed.Allowed : PermissionAllowed.Denied;
        }

        public string PermissionsForSearch 
        {
            get
            {
                // All permission names joined with spaces, for text search.
                return String.Join(" ", PublicationPermissions.Select(p => p.Name));
            }
        }

        public ObservableCollectionEx<WebPermissionViewModel> PublicationPermissions { get; private set; }

        /// <summary>
        /// The sub-option models are cancelled after the workbook connections are restored.
        /// External sources need no rollback as they were edited on a copy; render ranges are put back.
        /// </summary>
        public override void CancelEdit()
        {

            // base.CancelEdit runs inside the PreserveConnectionPasswords scope, which is disposed
            // right after. UpdateConnections is then called once the connection data has been
            // reverted.
            using (Workbook.PreserveConnectionPasswords())
                base.CancelEdit();
            _wb.UpdateConnections();

            FormulaOptions.CancelEdit();
			PublicationOptions.CancelEdit();
			WritebackOptions.CancelEdit();
			WorkbookSlicerOptions.CancelEdit();
			DataEntryOptions.CancelEdit();

			// Clears and refills the workbook's list in place from the start snapshot.
			_wb.SchedulingRenderRanges.Clear();
			foreach (var renderRange in _schedulingRenderRangesAtStart)
			{
				_wb.SchedulingRenderRanges.Add(renderRange);
			}
		}

		public FormulaOptionsViewModel FormulaOptions { get; private set; }

		public TalmeVio.ViewModel.Options.FreestyleOptionsViewModel FreestyleOptions { get; private set; }

		public PublicationOptionsViewModel PublicationOptions { get; private set; }

		public WritebackOptionsViewModel WritebackOptions { get; private set; }

		public DataEntryOptionsViewModel DataEntryOptions { get; private set; }

		public StringRangeViewModel WebDownloadFilename { get; private set; }

		public RangeViewModel SchedulingImageRange { get; private set; }

		public SyncedObservableCollection<SchedulingRenderRange, SchedulingRenderRangeViewModel> 
			SchedulingRenderRanges { get; private set; }

		public ICommand AddSchedulingRenderRange { get; private set; }

		public ICommand DeleteSchedulingRenderRange { get; private set; }

		public SyncedObservableCollection<PublishDetail, LanguageOptionViewModel> LanguageOptions { get; private set; }

		#region GENERAL

		/// <summary>
		/// Each property in these regions goes through the base GetValue/SetValue with a string key
		/// equal to its own name; the key and the name must stay in step.
		/// </summary>
		public bool IgnoreMultiMembersForAvailableActions
		{
			get { return GetValue<bool>("IgnoreMultiMembersForAvailableActions"); }
			set { SetValue(value, "IgnoreMultiMembersForAvailableActions"); }
		}

        public bool RangeSelectionsCheckFormulae
        {
            get { return GetValue<bool>("RangeSelectionsCheckFormulae"); }
            set { SetValue(value, "RangeSelectionsCheckFormulae"); }
        }

        public bool DesignMode
        {
            get { return GetValue<bool>("DesignMode"); }
            set { SetValue(value, "DesignMode"); }
        }

		public DrillThroughTypes DefaultDrillthroughType
		{
			get { return GetValue<DrillThroughTypes>("DefaultDrillthroughType"); }
			set { SetValue(value, "DefaultDrillthroughType"); }
		}

        public bool DimensionSlicersOutputTyped
        {
            get { return GetValue<bool>("DimensionSlicersOutputTyped"); }
            set { SetValue(value, "DimensionSlicersOutputTyped"); }
        }

        public bool RemoveInvalidReportObjectsOnOpen
        {
            get { return GetValue<bool>("RemoveInvalidReportObjectsOnOpen"); }
            set { SetValue(value, "RemoveInvalidReportObjectsOnOpen"); }
        }

        public bool GridOvertypingCreatesAlias
        {
            get { return GetValue<bool>("GridOvertypingCreatesAlias"); }
            set { SetValue(value, "GridOvertypingCreatesAlias"); }
        }



        /// <summary>
        /// Three-state value: null, true or false, matching the three FormatOptions entries.
        /// </summary>
        public bool? AllowFormatToOverride
        {
            get
            {
                return GetValue<bool?>("AllowFormatToOverride");
            }
            set { SetValue(value, "AllowFormatToOverride"); }
        }

        public bool ClearAllDataValuesOnSave
        {
            get
            {
                return GetValue<bool>("ClearAllDataValuesOnSave");
            }
            set { SetValue(value, "ClearAllDataValuesOnSave"); }
        }

        /// <summary>
        /// A new list is built on each read. Null maps to the legacy mode text, true to override
        /// and false to no override.
        /// </summary>
        public List<ListItemViewModel<bool?>> FormatOptions
        {
            get
            {
                List<ListItemViewModel<bool?>> ret = new List<ListItemViewModel<bool?>>();
                ret.Add(ListItemViewModel.Create(Context, (bool?)null, TextResources.GetString("LegacyMode")));
                ret.Add(ListItemViewModel.Create(Context, true as bool?, TextResources.GetString("OverrideMode")));
                ret.Add(ListItemViewModel.Create(Context, false as bool?, TextResources.GetString("NoOverrideMode")));
                return ret;
            }
        }

        public string SheetPassword
        {
            get
            {
                return GetValue<string>("SheetPassword");
            }
            set { SetValue(value, "SheetPassword"); }
        }


		#endregion

		#region GRID

		public int MaxGridRefreshDepth
        {
			get { return GetValue<int>("MaxGridRefreshDepth"); }
			set { SetValue(value, "MaxGridRefreshDepth"); }
        }

        /// <summary>
        /// Turning this on when no key is set creates one from a new GUID. Turning it off leaves
        /// the existing key in place.
        /// </summary>
        public bool UseCommentsKey
        {
            get { return GetValue<bool>("UseCommentsKey"); }
            set { SetValue(value, "UseCommentsKey");
                if (UseCommentsKey && string.IsNullOrEmpty(CommentsKey))
                {
                    CommentsKey = Guid.NewGuid().ToString();
                }
                }
        }


        public string CommentsKey
        {
            get { return GetValue<string>("CommentsKey"); }
            set { SetValue(value, "CommentsKey"); }
        }

        public string CommentsWebServer
        {
            get { return GetValue<string>("CommentsWebServer"); }
            set { SetValue(value, "CommentsWebServer"); }
        }

        public bool FastPdf
        {
            get { return GetValue<bool>("FastPdf"); }
            set { SetValue(value, "FastPdf"); }
        }

        public bool UseEmbeddedStyles
        {
            get { return GetValue<bool>("UseEmbeddedStyles"); }
            set { SetValue(value, "UseEmbeddedStyles"); }
        }

        public bool IsComplexSendTo
        {
            get { return GetValue<bool>("IsComplexSendTo"); }
            set { SetValue(value, "IsComplexSendTo"); }
        }

        public bool IsMultisheetTemplate
        {
            get { return GetValue<bool>("IsMultisheetTemplate"); }
            set { SetValue(value, "IsMultisheetTemplate"); }
        }

        #endregion

        #region SLICERS

        public bool AutoHideSlicersIfNoneVisible
        {
            get { return GetValue<bool>("AutoHideSlicersIfNoneVisible"); }
            set
            {
                SetValue(value, "AutoHideSlicersIfNoneVisible");
            }
        }


        #endregion


        bool _powerpointEnabled;

        /// <summary>
        /// Buffered here rather than through GetValue. It raises a change only when the value
        /// actually differs.
        /// </summary>
        public bool PowerPointDownloadEnabled
        {
            get
            {
                return _powerpointEnabled;
            }
            set
            {
                if (_powerpointEnabled != value)
                {
                    _powerpointEnabled = value;
                    OnPropertyChanged("PowerPointDownloadEnabled");
                }
            }
        }


        /// <summary>
        /// Before the property is edited, the auto-hide value is read live from the workbook as the
        /// inverse of VisibleWhenNoSlicersOnSheet. Every other name, and every edited property,
        /// returns false.
        /// </summary>
        protected override bool TryGetValue(string property, out object result)
        {
            result = null;
            if (!HasEdited(property))
            {
                switch (property)
                {
                    case "AutoHideSlicersIfNoneVisible":
                        result = !_wb.DimensionSlicers.VisibleWhenNoSlicersOnSheet;
                        return true;
                }
            }

            return false;
        }

		/// <summary>
		/// Writes the auto-hide flag straight into the workbook's slicer settings, inverted back to
		/// VisibleWhenNoSlicersOnSheet. Other names return false.
		/// </summary>
		protected override bool TrySetValue(string property, object value)
		{
			switch (property)
			{
				case "AutoHideSlicersIfNoneVisible":
					_wb.DimensionSlicers.VisibleWhenNoSlicersOnSheet = !(bool) value;
					return true;
			}
			return false;
		}

        public ICommand ResetFormatSheet
        {
            get;
            private set;
        }

        public ICommand SetAllWebPermToNo { get; private set; }

        public ICommand SetAllWebPermToDefault { get; private set; }
    }
}
