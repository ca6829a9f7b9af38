/*
 * Edits one grid's settings in a properties dialog. InitViewModel copies the grid's ranges,
 * writeback options, permissions, hidden menus, comment exclusions, slice highlight areas and
 * connection into child view models. Most scalar options are read and written by property name
 * through the base class's GetValue and SetValue. AcceptEdit writes the child view models back
 * onto the Grid in a fixed order, and CancelEdit reverts the base values and report options. The
 * query text mode comes from two stored flags, HasCustomMdx and CustomMdxIsFormula, which give
 * three exclusive modes. Some setters, such as compact axes, named ranges and the writeback
 * refresh mode, change the Grid at once instead of waiting for AcceptEdit.
 */
namespace TalmeVio.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using TalmeVio.Collections;
    using TalmeVio.Controller;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.Model.Import;
    using TalmeVio.Resources;
    using TalmeVio.View;
    using TalmeVio.ViewModel.BaseClasses;
    using TalmeVio.ViewModel.ViewModels;
    using TalmeVio.ViewModel.ViewModels.ReportDefinition;
    using TalmeVio.ViewModel.Forms;
    using TalmeVio.Data.ReportDefinition;
    using Range = TalmeVio.Model.Range;

    /// <summary>
    /// View model for the grid properties dialog. Each instance is bound to the single Grid passed
    /// to the constructor, and every child view model is rebuilt from that Grid whenever
    /// InitViewModel runs.
    /// </summary>
    public class GridPropertiesViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Pairs a grid refresh type with the write-only flag, so one drop-down entry can set both
        /// values at once. The pair cannot change after it is built, which lets the selection
        /// getter match entries by comparing the two values.
        /// </summary>
        public class WritebackRefreshMode
        {
            public WritebackRefreshMode(Grid.WritebackRefreshTypes type, bool writeOnly)
            {
                RefreshType = type;
                WriteOnlyMode = writeOnly;
            }

            public Grid.WritebackRefreshTypes RefreshType { get; private set; }
            public bool WriteOnlyMode { get; private set; }
        }

        /// <summary>
        /// Report options for a grid. Switching drillable attribute paths also has to reconfigure
        /// the grid itself, not only the report.
        /// </summary>
        private class GridReportOptionsViewModel : ReportOptionsViewModel
        {
            private readonly Grid _grid;

            public GridReportOptionsViewModel(ApplicationContext ctx, Grid grid)
                : base(ctx, grid.Report)
            {
                _grid = grid;
            }

            protected override void ConfigureForDrillableAttributePaths(bool useDrillableAttrs)
            {
                // The grid controller adjusts the grid first, and only then does the base class
                // apply the report-level change.
                new GridController(DataEngine, Workbook, _grid).ConfigureForDrillableAttributePaths(useDrillableAttrs);
                base.ConfigureForDrillableAttributePaths(useDrillableAttrs);
            }
        }

        /// <summary>
        /// Each row is one menu entry, and column 0 holds the key used both as the resource key for
        /// its caption and as the name stored in Grid.HideMenuItems. Rows whose key is empty are
        /// skipped.
        /// </summary>
        private readonly string[,] _allMenus;

        private ConnectionViewModelBase _gridConnection;

        private bool _prettyPrint;
        private string _finalMdx;

        /// <summary>
        /// Lazily built list of refresh modes. It is set back to null when the writeback online
        /// state changes, so the next read rebuilds it with or without the write-only entry.
        /// </summary>
        private List<ListItemViewModel<WritebackRefreshMode>> _writebackRefreshModes;

        /// <summary>
        /// Pending password change, held here until AcceptEdit. A non-null _newPassword wins over
        /// _passwordCleared, and the HasPassword setter keeps the two from both being active.
        /// </summary>
        private bool _passwordCleared;
        private string _newPassword;

        /// <summary>
        /// Backing field for the filter overflow drop-down. It is stored here rather than through
        /// GetValue, and AcceptEdit copies its Value onto the grid.
        /// </summary>
        private EnumViewModelHelper.EnumDropDownItemViewModel<Grid.OverflowBehaviour> _selectedFilterOverflowBehaviour;

        public override string HelpUrl => "https://help.example/grid-properties-in-reporting-f310f7a6-1747-476b-b069-1633624f3c8f";

        /// <summary>
        /// Built once per instance, with one item per enum value. SelectedFilterOverflowBehaviour
        /// must be one of these items so the drop-down can show it as selected.
        /// </summary>
        public List<EnumViewModelHelper.EnumDropDownItemViewModel<Grid.OverflowBehaviour>> OverflowBehaviours { get; } =
            EnumViewModelHelper.CreateEnumCollection<Grid.OverflowBehaviour>();


        /// <summary>
        /// The allMenus table must be set before InitViewModel runs, because the hidden-menu list
        /// is built from it.
        /// </summary>
        public GridPropertiesViewModel(ApplicationContext ctx, Grid grid, string[,] allMenus)
            : base(ctx, grid)
        {
            Grid = grid;
            _allMenus = allMenus;

            InitViewModel();
        }

        /// <summary>
        /// Runs from the constructor and again from OnLoadDefaults after the defaults are copied
        /// onto the grid. Because of that second call it builds every collection, command and child
        /// view model anew from Grid rather than adding to existing ones, and it subscribes to a
        /// new WritebackOptions instance each time.
        /// </summary>
        private void InitViewModel()
        {
            ReportOptions = new GridReportOptionsViewModel(_ctx, Grid);
            EditingObject = new CompoundEditingObject(Grid.NamedRanges, Grid.SliceHighlightAreas);

            WritebackOptions = new WritebackOptionsViewModel(_ctx, Grid.WritebackOptions, Grid.Report.Connection, true);
            WritebackOptions.PropertyChanged += WritebackOptions_PropertyChanged;

            // Each client-calculated member becomes a checkable item, ticked when its caption
            // already appears in the writeback calculated members. For example, with members A and
            // B and a stored list holding only B, just B starts ticked. AcceptEdit later rebuilds
            // the stored list from the ticked captions.
            foreach (var c in Grid.Report.ClientCalculatedMembers)
            {
                var isSelected = Grid.WritebackOptions.CalculatedMembers.Contains(c.Caption);
                WritebackOptions.GridCalculations.Add(new ListItemViewModelBase(_ctx, c.Caption) { IsSelected = isSelected });
            }

            // Each tracked range wraps the grid's current value. AcceptEdit writes the range back
            // only while UseRange is on, and writes null otherwise.
            TrackRowMembersRange = new RangeViewModel(_ctx, Grid.ActiveRowsOutput, false);
            TrackColumnMembersRange = new RangeViewModel(_ctx, Grid.ActiveColumnsOutput, false);
            TrackLinkToRange = new RangeViewModel(_ctx, Grid.LinkTo, false);
            TrackActivateLinkRange = new RangeViewModel(_ctx, Grid.ActivateRangeOnSelection, false);
            ActionListRange = new RangeViewModel(_ctx, Grid.ActionList, false);

            UpdateNamedRanges();

            EditNamedRange = new RelayCommand(r => OnEditNamedRange(r as ListItemViewModelBase));
            DeleteNamedRange = new RelayCommand(r => OnDeleteNamedRange(r as ListItemViewModelBase));
            AddNamedRange = new RelayCommand(a => OnAddNamedRange());

            // The list offers only those permissions that have display text. When a lookup of
            // "GridPermissions" plus the enum name returns the key unchanged, that permission is
            // left out. Each entry starts from the grid's current IsAllowed value.
            var gps = System.Enum.GetValues(typeof(GridPermissions));
            GridPermissions = new ObservableCollectionEx<GridPermissionViewModel>();

            foreach (GridPermissions gp in gps)
            {
                var key = "GridPermissions" + gp.ToString();
                var str = TextResources.GetString(key);
                if (str != key)
                {
                    GridPermissions.Add(
                        new GridPermissionViewModel(
                            _ctx,
                            gp,
                            Grid.Permissions.IsAllowed[gp], str));
                }
            }

            SetAllGridPermToDefault = new RelayCommand(a => OnSetAllGridPermToDefault());
            SetAllGridPermToNo = new RelayCommand(a => OnSetAllGridPermToNo());

            HiddenMenus = new List<ListItemViewModelBase>();
            // Walks the rows of the menu table. In this list a ticked item means a hidden menu, so
            // an item starts ticked when its key is already in Grid.HideMenuItems, and AcceptEdit
            // stores the ticked keys back.
            for (var r = 0; r < _allMenus.GetLength(0); r++)
            {
                string location = _allMenus[r, 0];

                if (string.IsNullOrEmpty(location))
                {
                    continue;
                }

                string value = TextResources.GetString(location);
                HiddenMenus.Add(new ListItemViewModelBase(_ctx, location, value) { IsSelected = Grid.HideMenuItems.Contains(location) });
            }

            // Chooses, from OverflowBehaviours, the item whose value equals the grid's stored
            // filter overflow behaviour.
            SelectedFilterOverflowBehaviour = EnumViewModelHelper.SetSelectedItem(OverflowBehaviours, Grid.FilterOverflowBehaviour);

            // Managing writebacks is only available while the writeback options report offline
            // mode. The enabled check is the command's second delegate.
            ManageWritebacks = new RelayCommand(a => OnManageWritebacks(), a => WritebackOptions.IsOffline);

            // Builds a dictionary keyed by hierarchy name with null values, which is the form
            // CubeSliceViewModel takes. Dictionary.Add throws on a repeated key, so
            // CommentsIgnoreHierarchies must not contain a name twice.
            var commentExclusions = new Dictionary<string, string>();
            foreach (string s in Grid.CommentsIgnoreHierarchies)
            {
                commentExclusions.Add(s, null);
            }

            CommentExclusions = new CubeSliceViewModel(_ctx,
                Grid.Report.Connection,
                commentExclusions,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                true);

            // When the custom query is a formula, it is evaluated on the active worksheet to get
            // the range it points at, so the picker can show that range. In every other mode the
            // picker starts with no range.
            Range rangeMdxRange = Grid.CustomMdxIsFormula ? Workbook.ActiveWorksheet.EvaluateRange(Grid.CustomMdx) : null;
            RangeMDXRange = new RangeViewModel(_ctx, rangeMdxRange, true);

            // Builds the preview text for automatic mode. When writeback is allowed, the
            // UPDATEABLE cell property is added for a moment so the preview matches the query a
            // writeback grid sends. The count taken beforehand lets the finally block remove
            // everything appended after it, even when GetCommandText throws. For example, with 2
            // properties one is added, making 3, and RemoveRange(2, 1) restores 2. On failure the
            // exception message is shown in place of the query.
            if (AutomaticMDX)
            {
                int cellPropertyCount = Grid.Report.CellProperties.Count;
                try
                {
                    if (Grid.WritebackOptions.AllowWriteback)
                    {
                        Grid.Report.CellProperties.Add("UPDATEABLE");
                    }

                    FinalMdx = _ctx.DataEngine.GetCommandText(Grid.Report);
                }
                catch (Exception e)
                {
                    FinalMdx = e.Message;
                }
                finally
                {
                    // Remove to avoid adding the updateable property every time dialog is opened.
                    Grid.Report.CellProperties.RemoveRange(cellPropertyCount, Grid.Report.CellProperties.Count - cellPropertyCount);
                }
            }
            else
            {
                // In manual and range modes the preview is the stored custom query text as it
                // stands.
                FinalMdx = CustomMdx;
            }

            // Slice highlight areas are edited on this wrapped copy. AcceptEdit replaces the
            // grid's list with the non-null, valid ranges from it.
            SliceHighlightAreas = new ObservableCollection<ListItemViewModel<RangeViewModel>>(Grid.SliceHighlightAreas.Select(a => ListItemViewModel.Create(new RangeViewModel(Context, a, false))));
            SaveDefaults = new RelayCommand(a => OnSaveDefaults());
            LoadDefaults = new RelayCommand(a => OnLoadDefaults());
            ApplyAllGrids = new RelayCommand(a => OnApplyAllGrids());

            // Offers one view model per workbook connection. The selected entry is the first one
            // whose connection is equal to the report's connection and has the same id, or null
            // when none matches. AcceptEdit leaves the connection alone while the selection is
            // null.
            Connections = new ObservableCollection<ConnectionViewModelBase>(_ctx.Workbook.Connections.Select(c => new MultiDimensionalConnectionViewModel(_ctx, c)));
            GridConnection = Connections.FirstOrDefault(c => c.Connection is Connection connection && connection.EqualsAndSameId(Grid.Report.Connection));

            ShowAllMenus = new RelayCommand(a => OnShowAllMenus());
            HideAllMenus = new RelayCommand(a => OnHideAllMenus());

            DeleteSliceHighlightArea = new RelayCommand(x => DoDeleteSliceHighlightArea(x));
            AddSliceHighlightArea = new RelayCommand(a => DoAddSliceHighlightArea());
        }

        /// <summary>
        /// Only a change of IsOffline matters here. The cached list is dropped so the write-only
        /// entry appears or disappears. If writeback is now online but still in write-only mode, no
        /// entry would match the selection getter, so the selection moves to the first entry,
        /// (Nothing, not write-only), which also clears WriteOnlyMode.
        /// </summary>
        private void WritebackOptions_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOffline")
            {
                _writebackRefreshModes = null;
                OnPropertyChanged("WritebackRefreshModes");
                if (WritebackOptions.IsOnline && WritebackOptions.WriteOnlyMode)
                {
                    SelectedWritebackRefreshMode = WritebackRefreshModes.First();
                }
                OnPropertyChanged("SelectedWritebackRefreshMode");
            }
        }

        /// <summary>
        /// Clears the hidden flag on every menu item. Like its counterpart below, this changes only
        /// the view model until AcceptEdit copies the flags to the grid.
        /// </summary>
        private void OnShowAllMenus()
        {
            HiddenMenus.ForEach(m => m.IsSelected = false);
        }

        private void OnHideAllMenus()
        {
            HiddenMenus.ForEach(m => m.IsSelected = true);
        }

        /// <summary>
        /// False whenever the grid, the report or the connection is null, because the
        /// null-conditional chain then compares null with the enum value.
        /// </summary>
        public bool IsDorrilia => Grid?.Report?.Connection?.Type == ConnectionType.Dorrilia;

        public ConnectionViewModelBase GridConnection
        {
            get => _gridConnection;
            set
            {
                // Raises the change only when a different view model is assigned.
                if (_gridConnection != value)
                {
                    _gridConnection = value;
                    OnPropertyChanged("GridConnection");
                }
            }
        }

        public ObservableCollection<ConnectionViewModelBase> Connections { get; private set; }

        /// <summary>
        /// First commits the pending edits to this grid, so the copy reflects what the dialog
        /// shows. Then it copies the settings onto a new Grid with an empty Report, stores that as
        /// the defaults and saves the settings. This grid itself is also updated as a side effect.
        /// </summary>
        private void OnSaveDefaults()
        {
            var def = new Grid();

            // No end user specification of this analysis at this point, thus new report.
            def.Report = new Report();

            UpdateGridSettings();

            GridController.CopySettings(Grid, def);
            _ctx.Settings.GridDefaults = def;
            _ctx.Settings.SaveSettings();
        }

        /// <summary>
        /// This updates the changes that have been made to the Grid View thus far.
        /// This is done by accepting the current edit while ignoring the CloseAction.
        /// Grid view changes have now been updated
        /// Allowing us to retrieve the latest information.
        /// </summary>
        private void UpdateGridSettings()
        {
            // AcceptEdit may invoke CloseAction. Clearing it for this one call commits the edits
            // while keeping the dialog open, and the saved delegate is then put back.
            var closeAction = CloseAction;
            CloseAction = null;
            AcceptEdit();
            CloseAction = closeAction;
        }

        /// <summary>
        /// With no stored defaults, builds a fresh grid and report filled by
        /// InitGridAndReportDefaults and keeps it in memory, without saving it to disk.
        /// </summary>
        private void OnLoadDefaults()
        {
            if (_ctx.Settings.GridDefaults == null)
            {
                // Ensure a grid and report exist.
                var def = new Grid();
                def.Report = new Report();
                GridController.InitGridAndReportDefaults(Workbook, def, null, null, true);
                _ctx.Settings.GridDefaults = def;
            }

            // Pending edits are discarded before the defaults are copied onto the grid.
            // InitViewModel then rebuilds every child view model from the updated grid, and
            // OnPropertyChanged(null) tells bindings that every property may have changed.
            CancelEdit();
            GridController.CopySettings(_ctx.Settings.GridDefaults, Grid);
            InitViewModel();
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Runs only after the user confirms. It commits this dialog's edits, then copies the
        /// settings onto every grid on every worksheet, this grid included, and refreshes each one.
        /// </summary>
        private void OnApplyAllGrids()
        {
            if (FormExtensions.MessageBox(GetString("propsConfirmAll")) == true)
            {
                UpdateGridSettings();
                foreach (var sheet in Workbook.Worksheets)
                {
                    foreach (Grid g in sheet.Grids)
                    {
                        GridController.CopySettings(Grid, g);
                        Workbook.RefreshGrid(g);
                    }
                }
            }
        }

        public ICommand ManageWritebacks { get; private set; }
        public CubeSliceViewModel CommentExclusions { get; private set; }

        public ICommand SaveDefaults { get; private set; }
        public ICommand LoadDefaults { get; private set; }
        public ICommand ApplyAllGrids { get; private set; }

        /// <summary>
        /// True only when the data engine reports text-query capability for the report's
        /// connection.
        /// </summary>
        public bool CanSetQueryText => DatabaseCapabilities.Enabled(DataEngine, Grid.Report.Connection, DatabaseCapabilities.Capabilities.TextQueries);

        public string QueryLanguage => ConnectionTypeViewModel.GetQueryLanguage(Grid);

        public string QueryLanguageCaption => GetString(QueryLanguage);

        /// <summary>
        /// The three mode captions swap the query language into a resource string. When the
        /// connection is missing, a null type is passed on.
        /// </summary>
        public string QueryAutomaticCaption => ConnectionTypeViewModel.ReplaceQueryLanguage(GetString("gridAutomaticMDX"), Grid?.Report?.Connection?.Type);

        public string QueryManualCaption => ConnectionTypeViewModel.ReplaceQueryLanguage(GetString("gridManualMDX"), Grid?.Report?.Connection?.Type);

        public string QueryExcelRangeCaption => ConnectionTypeViewModel.ReplaceQueryLanguage(GetString("gridExcelRangeMDX"), Grid?.Report?.Connection?.Type);

        public RangeViewModel RangeMDXRange { get; private set; }

        public string CustomMdx
        {
            get => GetValue<string>("CustomMdx");
            set => SetValue(value, "CustomMdx");
        }

        /// <summary>
        /// A change to this flag also changes the three derived mode flags, so each of them is
        /// notified.
        /// </summary>
        public bool HasCustomMdx
        {
            get => GetValue<bool>("HasCustomMdx");
            set
            {
                if (SetValue(value, "HasCustomMdx"))
                {
                    OnPropertyChanged("AutomaticMDX");
                    OnPropertyChanged("ManualMDX");
                    OnPropertyChanged("RangeMDX");
                }
            }
        }

        public bool CustomMdxIsFormula
        {
            get => GetValue<bool>("CustomMdxIsFormula");
            set
            {
                if (SetValue(value, "CustomMdxIsFormula"))
                {
                    OnPropertyChanged("AutomaticMDX");
                    OnPropertyChanged("ManualMDX");
                    OnPropertyChanged("RangeMDX");
                }
            }
        }

        /// <summary>
        /// The modes come from two flags. Automatic is !HasCustomMdx, Manual is HasCustomMdx
        /// &amp;&amp; !CustomMdxIsFormula, and Range is HasCustomMdx &amp;&amp; CustomMdxIsFormula.
        /// Turning Automatic off only sets HasCustomMdx, so the result is Manual or Range depending
        /// on the formula flag as it stands.
        /// </summary>
        public bool AutomaticMDX
        {
            get => !HasCustomMdx;
            set
            {
                if (AutomaticMDX != value)
                {
                    HasCustomMdx = !value;
                    if (AutomaticMDX)
                    {
                        // Returning to automatic mode drops the custom text and regenerates the
                        // preview. Unlike InitViewModel, this path does not add the UPDATEABLE
                        // property first.
                        CustomMdx = "";
                        try
                        {
                            FinalMdx = _ctx.DataEngine.GetCommandText(Grid.Report);
                        }
                        catch (Exception e)
                        {
                            FinalMdx = e.Message;
                        }
                    }
                    OnPropertyChanged("PrettyPrintEnabled");
                    OnPropertyChanged("FinalMdx");
                }
            }
        }

        public bool ReadOnlyMDX => !ManualMDX;

        /// <summary>
        /// Turning manual mode on with no custom text seeds it with the generated query, or with
        /// the error message when generation fails, so the user starts from the current query. It
        /// also forces the formula flag off. Turning it off only raises notifications, so another
        /// mode setter must change the flags.
        /// </summary>
        public bool ManualMDX
        {
            get => HasCustomMdx && !CustomMdxIsFormula;
            set
            {
                if (ManualMDX != value)
                {
                    if (value)
                    {
                        if (string.IsNullOrEmpty(CustomMdx))
                        {
                            try
                            {
                                CustomMdx = DataEngine.GetCommandText(Grid.Report);
                            }
                            catch (Exception e)
                            {
                                CustomMdx = e.Message;
                            }
                        }
                        HasCustomMdx = true;
                        CustomMdxIsFormula = false;
                        // In manual mode the preview and the custom text start out the same.
                        // AcceptEdit then saves FinalMdx as the grid's query.
                        FinalMdx = CustomMdx;
                    }
                    OnPropertyChanged("ManualMDX");
                    OnPropertyChanged("ReadOnlyMDX");
                    OnPropertyChanged("PrettyPrintEnabled");
                    OnPropertyChanged("FinalMdx");
                }
            }
        }

        /// <summary>
        /// Formatting is offered only when the query language string is exactly "MDX".
        /// </summary>
        public bool CanPrettyPrint => QueryLanguage == "MDX";

        public bool PrettyPrintEnabled => AutomaticMDX;

        public bool PrettyPrint
        {
            get => _prettyPrint;
            set
            {
                if (CompareAndUpdate(ref _prettyPrint, value, "PrettyPrint"))
                {
                    OnPropertyChanged("FinalMdx");
                }
            }
        }

        /// <summary>
        /// Pretty printing applies only in automatic mode. In manual mode FinalMdx therefore
        /// returns the raw text, and AcceptEdit saves the user's text unformatted.
        /// </summary>
        private bool DoPrettyPrint => AutomaticMDX && PrettyPrint;

        /// <summary>
        /// The getter formats on every read while pretty printing is active. The setter compares
        /// against the raw stored text, not the formatted one.
        /// </summary>
        public string FinalMdx
        {
            get
            {
                if (DoPrettyPrint)
                {
                    var fmt = new QueryDisplayFormatter();
                    return fmt.FormatForDisplay(_finalMdx, QueryLanguage, true, ReadOnlyMDX);
                }

                return _finalMdx;
            }

            set
            {
                if (_finalMdx != value)
                {
                    _finalMdx = value;
                    OnPropertyChanged("FinalMdx");
                }
            }
        }

        /// <summary>
        /// Setting true switches to formula mode by setting both flags. Setting false changes
        /// nothing apart from the notifications.
        /// </summary>
        public bool RangeMDX
        {
            get => HasCustomMdx && CustomMdxIsFormula;
            set
            {
                if (RangeMDX != value)
                {
                    if (value)
                    {
                        HasCustomMdx = true;
                        CustomMdxIsFormula = true;
                    }
                    OnPropertyChanged("PrettyPrintEnabled");
                    OnPropertyChanged("FinalMdx");
                }
            }
        }

        /// <summary>
        /// Opens the writeback management dialog for this grid. Nothing here depends on its result.
        /// </summary>
        private void OnManageWritebacks()
        {
            FormExtensions.ShowDialog<IManageWritebacks>(f => f.SetContext(Grid));
        }

        /// <summary>
        /// Resets every listed permission to Unset. The grid's permissions are updated only when
        /// AcceptEdit runs.
        /// </summary>
        private void OnSetAllGridPermToDefault()
        {
            foreach (GridPermissionViewModel model in GridPermissions)
            {
                model.Permission = PermissionAllowed.Unset;
            }
        }

        private void OnSetAllGridPermToNo()
        {
            foreach (GridPermissionViewModel model in GridPermissions)
            {
                model.Permission = PermissionAllowed.Unset;
            }
        }

        public List<ListItemViewModelBase> HiddenMenus { get; private set; }

        /// <summary>
        /// Opens the editor on a new named range. The range goes straight into Grid.NamedRanges,
        /// not deferred to AcceptEdit, and only when the editor returns true.
        /// </summary>
        private void OnAddNamedRange()
        {
            var range = new LinkedNamedRange<Grid.NamedRangeTypes>();
            if (FormExtensions.ShowDialog<IGridNamedRangeEditor>(f => f.SetContext(Grid, range)) == true)
            {
                Grid.NamedRanges.Add(range);
                UpdateNamedRanges();
            }
        }

        /// <summary>
        /// Rebuilds the whole list in the same order as Grid.NamedRanges, taking captions from the
        /// registered ICaptionProvider. Edit and delete depend on that order, because they turn a
        /// list item into a model item by its position.
        /// </summary>
        private void UpdateNamedRanges()
        {
            NamedRanges = new ObservableCollection<ListItemViewModelBase>(Grid.NamedRanges.Select(
                m => new ListItemViewModelBase(
                    _ctx,
                    m.Name,
                    ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(m, DataEngine, Grid.Report.Connection))));
            OnPropertyChanged("NamedRanges");
        }

        private void OnEditNamedRange(ListItemViewModelBase r)
        {
            // The item's index in NamedRanges picks the model range at the same index in
            // Grid.NamedRanges. This works only while UpdateNamedRanges keeps the two lists
            // aligned.
            if (FormExtensions.ShowDialog<IGridNamedRangeEditor>(f => f.SetContext(Grid, Grid.NamedRanges[NamedRanges.IndexOf(r)])) == true)
            {
                UpdateNamedRanges();
            }
        }

        private void OnDeleteNamedRange(ListItemViewModelBase r)
        {
            if (FormExtensions.MessageBox(TextResources.GetString("deleteNamedRangeCheck")) == true)
            {
                // Removes from the grid at once, after confirmation, by the same index, and then
                // rebuilds the list so the positions stay aligned.
                Grid.NamedRanges.RemoveAt(NamedRanges.IndexOf(r));
                UpdateNamedRanges();
            }
        }

        public ICommand AddNamedRange { get; set; }
        public ICommand EditNamedRange { get; set; }
        public ICommand DeleteNamedRange { get; set; }

        public Grid Grid { get; private set; }

        public RangeViewModel ActionListRange { get; private set; }
        public RangeViewModel TrackRowMembersRange { get; private set; }
        public RangeViewModel TrackColumnMembersRange { get; private set; }
        public RangeViewModel TrackLinkToRange { get; private set; }
        public RangeViewModel TrackActivateLinkRange { get; private set; }

        /// <summary>
        /// Writes the dialog state onto the grid. The base class and the child options go first,
        /// and collections are cleared and refilled rather than merged.
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();

            ReportOptions.AcceptEdit();
            WritebackOptions.AcceptEdit();

            // The stored calculated members become exactly the captions ticked in the dialog, in
            // list order.
            Grid.WritebackOptions.CalculatedMembers.Clear();
            foreach (var calc in WritebackOptions.GridCalculations)
            {
                if (calc.IsSelected)
                {
                    Grid.WritebackOptions.CalculatedMembers.Add(calc.Caption);
                }
            }

            Grid.ActiveRowsOutput = TrackRowMembersRange.UseRange ? TrackRowMembersRange.Range : null;
            Grid.ActiveColumnsOutput = TrackColumnMembersRange.UseRange ? TrackColumnMembersRange.Range : null;
            Grid.LinkTo = TrackLinkToRange.UseRange ? TrackLinkToRange.Range : null;
            Grid.ActivateRangeOnSelection = TrackActivateLinkRange.UseRange ? TrackActivateLinkRange.Range : null;
            Grid.ActionList = ActionListRange.UseRange ? ActionListRange.Range : null;

            // Comment exclusions are stored as the hierarchy of each slice left in the exclusion
            // view model.
            Grid.CommentsIgnoreHierarchies.Clear();
            foreach (HierarchySliceViewModel sliceViewModel in CommentExclusions)
            {
                Grid.CommentsIgnoreHierarchies.Add(sliceViewModel.Hierarchy);
            }

            foreach (GridPermissionViewModel model in GridPermissions)
            {
                Grid.Permissions.IsAllowed[model.GridPermission] = model.Permission;
            }

            // Only ticked menu items are kept as hidden; unticked ones are dropped from the grid's
            // list.
            Grid.HideMenuItems.Clear();
            foreach (ListItemViewModelBase str in HiddenMenus.Where(m => m.IsSelected))
            {
                Grid.HideMenuItems.Add(str.Name);
            }

            Grid.FilterOverflowBehaviour = SelectedFilterOverflowBehaviour.Value;

            // The query mode is saved into the custom query text. Range mode saves a formula,
            // manual mode saves FinalMdx, and automatic mode saves an empty string.
            if (RangeMDX)
            {
                // Range mode saves "=" followed by the picked range's address. With no range
                // picked, the null-conditional gives null, so the result is just "=".
                Grid.CustomMdx = "=" + RangeMDXRange.Range?.GetAddress(true, true, true);
            }
            else if (ManualMDX)
            {
                Grid.CustomMdx = FinalMdx;
            }
            else
            {
                Grid.CustomMdx = "";
            }

            // The connection is replaced, and the report rebuilt for it, only when one is selected
            // and it differs from the current one by equality and id.
            if (GridConnection != null && !Grid.Report.Connection.EqualsAndSameId(GridConnection.Connection as Connection))
            {
                Grid.Report.Connection = GridConnection.Connection as Connection;
                DataEngine.RebuildReport(Grid.Report);
            }

            var controller = new GridController(DataEngine, Workbook, Grid);

            // The title position is derived only when the Dorrilia appearance is off. It is
            // AboveFilters when a title is used and the filters are hidden, and AboveData
            // otherwise.
            if (!controller.UseDorriliaExcel44Appearance)
            {
                Grid.TitlePosition = UseTitle && FiltersHidden ? Grid.TitlePositions.AboveFilters : Grid.TitlePositions.AboveData;
            }

            // Layout changes go through the controller, and only when the Layout value was edited
            // in this session.
            if (HasEdited("Layout"))
            {
                controller.LayoutChanged();
            }

            // A newly entered password wins. Otherwise a pending clear removes the existing one,
            // and with neither pending the password is left alone.
            if (_newPassword != null)
            {
                Grid.SetPassword(_newPassword);
            }
            else if (_passwordCleared)
            {
                Grid.ClearPassword();
            }

            Grid.SliceHighlightAreas.Clear();
            // Picked ranges that are null or no longer valid are dropped when they are written
            // back.
            Grid.SliceHighlightAreas.AddRange(SliceHighlightAreas.Select(a => a.Value.Range).Where(r => r != null && r.IsValid));
        }

        /// <summary>
        /// Reverts the base-held values and the report options.
        /// </summary>
        public override void CancelEdit()
        {
            base.CancelEdit();
            ReportOptions.CancelEdit();
        }

        public ObservableCollection<ListItemViewModelBase> NamedRanges { get; private set; }
        public ReportOptionsViewModel ReportOptions { get; private set; }
        public WritebackOptionsViewModel WritebackOptions { get; private set; }

        /// <summary>
        /// Needs both the setting that allows writeback and the writeback capability of the
        /// report's connection.
        /// </summary>
        public bool WritebackSupported => Context.Settings.CanUseWriteback && DatabaseCapabilities.Enabled(Context.DataEngine, Grid.Report.Connection, DatabaseCapabilities.Capabilities.Writeback);

        // Display properties
        public bool AutoFitColumns
        {
            get => GetValue<bool>("AutoFitColumns");
            set => SetValue(value, "AutoFitColumns");
        }

        public bool TrackWaitForAction
        {
            get => GetValue<bool>("TrackWaitForAction");
            set => SetValue(value, "TrackWaitForAction");
        }

        public bool AutoFitRows
        {
            get => GetValue<bool>("AutoFitRows");
            set => SetValue(value, "AutoFitRows");
        }

        public bool AddExcelTable
        {
            get => GetValue<bool>("AddExcelTable");
            set => SetValue(value, "AddExcelTable");
        }

        public bool RefreshOnReportLinkChange
        {
            get => GetValue<bool>("RefreshOnReportLinkChange");
            set => SetValue(value, "RefreshOnReportLinkChange");
        }

        public ListItemViewModel<WritebackRefreshMode> SelectedWritebackRefreshMode
        {
            // The selection is not stored. It is the entry matching the grid's refresh type and
            // the current write-only flag, or null when none matches.
            get => WritebackRefreshModes.FirstOrDefault(m => m.Value.RefreshType == Grid.WritebackRefreshType && m.Value.WriteOnlyMode == WritebackOptions.WriteOnlyMode);
            set
            {
                // A null assignment is ignored. Otherwise the refresh type is written to the grid
                // at once, not deferred to AcceptEdit.
                if (value != null)
                {
                    Grid.WritebackRefreshType = value.Value.RefreshType;
                    WritebackOptions.WriteOnlyMode = value.Value.WriteOnlyMode;
                    OnPropertyChanged("WriteOnlyMode");
                }
            }
        }

        /// <summary>
        /// The first three entries are always present and none of them is write-only. A fourth,
        /// (Nothing, write-only), is added only when writeback is offline.
        /// </summary>
        public List<ListItemViewModel<WritebackRefreshMode>> WritebackRefreshModes
        {
            get
            {
                if (_writebackRefreshModes == null)
                {
                    _writebackRefreshModes = new List<ListItemViewModel<WritebackRefreshMode>>
                    {
                        new ListItemViewModel<WritebackRefreshMode>(_ctx, TextResources.GetString("Grid.WritebackRefreshTypes_Nothing"), new WritebackRefreshMode(Grid.WritebackRefreshTypes.Nothing, false)),
                        new ListItemViewModel<WritebackRefreshMode>(_ctx, TextResources.GetString("Grid.WritebackRefreshTypes_Refresh"), new WritebackRefreshMode(Grid.WritebackRefreshTypes.Refresh, false)),
                        new ListItemViewModel<WritebackRefreshMode>(_ctx, TextResources.GetString("Grid.WritebackRefreshTypes_ShowUpdates"), new WritebackRefreshMode(Grid.WritebackRefreshTypes.ShowUpdates, false)),
                    };

                    if (WritebackOptions.IsOffline)
                    {
                        _writebackRefreshModes.Add(new ListItemViewModel<WritebackRefreshMode>(_ctx, TextResources.GetString("WritebackModeWriteOnly"), new WritebackRefreshMode(Grid.WritebackRefreshTypes.Nothing, true)));
                    }
                }

                return _writebackRefreshModes;
            }
        }

        public bool RefreshOnDrivingCellChange
        {
            get => GetValue<bool>("RefreshOnDrivingCellChange");
            set => SetValue(value, "RefreshOnDrivingCellChange");
        }

        public bool RefreshOnLoad
        {
            get => GetValue<bool>("RefreshOnLoad");
            set => SetValue(value, "RefreshOnLoad");
        }

        public bool AllowPivotTableActions
        {
            get => GetValue<bool>("AllowPivotTableActions");
            set => SetValue(value, "AllowPivotTableActions");
        }

        public bool ApplyRestrictionsInExcel
        {
            get => GetValue<bool>("ApplyRestrictionsInExcel");
            set => SetValue(value, "ApplyRestrictionsInExcel");
        }

        /// <summary>
        /// Joins the permission names with single spaces, for example "A B C" for three
        /// permissions.
        /// </summary>
        public string PermissionsForSearch
        {
            get
            {
                var perms = GridPermissions
                    .Select(p => p.Name);

                return String.Join(" ", perms);
            }
        }

        public ObservableCollectionEx<GridPermissionViewModel> GridPermissions { get; private set; }

        /// <summary>
        /// Pending changes take priority. A new password reads true, a pending clear reads false,
        /// and otherwise the grid's own state is returned.
        /// </summary>
        public bool HasPassword
        {
            get
            {
                if (_newPassword != null)
                {
                    return true;
                }

                if (_passwordCleared)
                {
                    return false;
                }

                return Grid.HasPassword;
            }
            set
            {
                if (HasPassword != value)
                {
                    if (value)
                    {
                        var pwd = "";
                        // Setting true opens the password dialog. If it is cancelled, nothing
                        // changes, but the change is still raised so a bound checkbox reads
                        // HasPassword again and shows false.
                        if (FormExtensions.ShowDialog<ISetGridPassword>(null, f => pwd = f.Password) == true)
                        {
                            _newPassword = pwd;
                            _passwordCleared = false;
                        }
                    }
                    else
                    {
                        // Clearing needs no dialog. It drops any password entered earlier in this
                        // session.
                        _passwordCleared = true;
                        _newPassword = null;
                    }

                    OnPropertyChanged("HasPassword");
                }
            }
        }

        /// <summary>
        /// Maps a checkbox onto the enum. True selects AllFormatting and false selects
        /// NumberFormatOnly, so any other enum value reads as false.
        /// </summary>
        public bool FillFormatting
        {
            get => InsertedValueHandling == InsertedValueHandling.AllFormatting;
            set => InsertedValueHandling = value ? InsertedValueHandling.AllFormatting : InsertedValueHandling.NumberFormatOnly;
        }

        public InsertedValueHandling InsertedValueHandling
        {
            get => GetValue<InsertedValueHandling>("InsertedValueHandling");
            set
            {
                if (SetValue(value, "InsertedValueHandling"))
                {
                    OnPropertyChanged("FillFormatting");
                }
            }
        }

        public ICommand ShowAllMenus { get; private set; }
        public ICommand HideAllMenus { get; private set; }

        public bool FillFormulaeNextToGrid { get => GetValue<bool>("FillFormulaeNextToGrid"); set => SetValue(value, "FillFormulaeNextToGrid"); }
        public ShiftCells ShiftColumns { get => GetValue<ShiftCells>("ShiftColumns"); set => SetValue(value, "ShiftColumns"); }
        public ShiftCells ShiftRows { get => GetValue<ShiftCells>("ShiftRows"); set => SetValue(value, "ShiftRows"); }

        public bool ExpandSetsOnHeaders
        {
            get => GetValue<bool>("ExpandSetsOnHeaders");
            set => SetValue(value, "ExpandSetsOnHeaders");
        }

        public bool WarnOnDrivingCellOutOfSync
        {
            get => GetValue<bool>("WarnOnDrivingCellOutOfSync");
            set => SetValue(value, "WarnOnDrivingCellOutOfSync");
        }

        public bool DisplayCellErrorDescription
        {
            get => GetValue<bool>("DisplayCellErrorDescription");
            set => SetValue(value, "DisplayCellErrorDescription");
        }

        /// <summary>
        /// Read and written through a new GridController each time. A null grid gives false, and
        /// setting is then ignored.
        /// </summary>
        public bool UseDorriliaExcel44Appearance
        {
            get
            {
                if (Grid == null)
                {
                    return false;
                }

                return new GridController(DataEngine, Workbook, Grid).UseDorriliaExcel44Appearance;
            }

            set
            {
                if (Grid == null)
                {
                    return;
                }

                // Applied to the grid at once. The null notification refreshes every binding,
                // since the appearance flag is read elsewhere, for example by AcceptEdit's title
                // logic.
                new GridController(DataEngine, Workbook, Grid).UseDorriliaExcel44Appearance = value;
                OnPropertyChanged(null);
            }
        }

        public string Title
        {
            get => GetValue<string>("Title");
            set => SetValue(value, "Title");
        }

        public string Name
        {
            get => GetValue<string>("Name");
            set => SetValue(value, "Name");
        }

        public bool UseTitle
        {
            get => GetValue<bool>("UseTitle");
            set => SetValue(value, "UseTitle");
        }

        public Grid.TitlePositions TitlePosition
        {
            get => GetValue<Grid.TitlePositions>("TitlePosition");
            set => SetValue(value, "TitlePosition");
        }

        public bool UseCustomEmptyCell
        {
            get => GetValue<bool>("UseCustomEmptyCell");
            set => SetValue(value, "UseCustomEmptyCell");
        }

        public string CustomEmptyCellValue
        {
            get => GetValue<string>("CustomEmptyCellValue");
            set => SetValue(value, "CustomEmptyCellValue");
        }

        public bool LeaveUserFormatting
        {
            get => GetValue<bool>("LeaveUserFormatting");
            set => SetValue(value, "LeaveUserFormatting");
        }

        public bool FormatNoBorders
        {
            get => GetValue<bool>("FormatNoBorders");
            set => SetValue(value, "FormatNoBorders");
        }

        public bool ApplyCubeFormatting
        {
            get => GetValue<bool>("ApplyCubeFormatting");
            set => SetValue(value, "ApplyCubeFormatting");
        }

        public bool MergeColumnCells
        {
            get => GetValue<bool>("MergeColumnCells");
            set => SetValue(value, "MergeColumnCells");
        }

        public bool MergeRowCells
        {
            get => GetValue<bool>("MergeRowCells");
            set => SetValue(value, "MergeRowCells");
        }

        public bool IsCompactLayoutEnabled => false;

        /// <summary>
        /// Stored as the Layout value, where true means PageRows and false means Standard.
        /// IsUseDrillableAttributePathsEnabled is a constant false, so reading depends on Layout
        /// alone.
        /// </summary>
        public bool CompactLayout
        {
            get => GetValue<MultidimensionalLayouts>("Layout") == MultidimensionalLayouts.PageRows && !IsUseDrillableAttributePathsEnabled;
            set
            {
                // Compact axes depend on this value, so their availability is notified. AcceptEdit
                // calls LayoutChanged once Layout has been edited.
                if (SetValue(value ? MultidimensionalLayouts.PageRows : MultidimensionalLayouts.Standard, "Layout"))
                {
                    OnPropertyChanged("IsCompactAxesEnabled");
                }
            }
        }
        
        public bool IsUseDrillableAttributePathsEnabled => false;

        public bool UseDrillableAttributePaths => Grid.Report.UseDrillableAttributePaths;

        /// <summary>
        /// The per-axis compact options are available in compact layout or when the report uses
        /// drillable attribute paths.
        /// </summary>
        public bool IsCompactAxesEnabled => CompactLayout || UseDrillableAttributePaths;

        public bool IsColumnsCompact
        {
            // Reads and edits Grid.CompactAxes directly, so a change reaches the grid at once
            // rather than at AcceptEdit.
            get => Grid.CompactAxes.Contains(Axes.Columns);
            set
            {
                if (IsColumnsCompact != value)
                {
                    if (value)
                    {
                        Grid.CompactAxes.Add(Axes.Columns);
                    }
                    else
                    {
                        Grid.CompactAxes.Remove(Axes.Columns);
                    }
                    OnPropertyChanged("IsColumnsCompact");
                }
            }
        }

        public bool IsRowsCompact
        {
            get => Grid.CompactAxes.Contains(Axes.Rows);
            set
            {
                if (IsRowsCompact != value)
                {
                    if (value)
                    {
                        Grid.CompactAxes.Add(Axes.Rows);
                    }
                    else
                    {
                        Grid.CompactAxes.Remove(Axes.Rows);
                    }
                    OnPropertyChanged("IsRowsCompact");
                }
            }
        }

        public bool MemberPropertyInSeperateCell
        {
            get => GetValue<bool>("MemberPropertyInSeperateCell");
            set
            {
                // Only a real change to true resets the display style to Member. Turning the
                // option off leaves the style as it was.
                if (SetValue(value, "MemberPropertyInSeperateCell"))
                {
                    // Make sure 'Combine property values' not checked
                    if (MemberPropertyInSeperateCell)
                    {
                        MemberPropertyDisplayStyle = Grid.MemberPropertyDisplayStyles.Member;
                    }
                }
            }
        }

        public Grid.MemberPropertyDisplayStyles MemberPropertyDisplayStyle
        {
            get => GetValue<Grid.MemberPropertyDisplayStyles>("MemberPropertyDisplayStyle");
            set => SetValue(value, "MemberPropertyDisplayStyle");
        }

        public bool MemberPropertyGroupByName
        {
            get => GetValue<bool>("MemberPropertyGroupByName");
            set => SetValue(value, "MemberPropertyGroupByName");
        }

        public bool MemberPropertyTyped
        {
            get => GetValue<bool>("MemberPropertyTyped");
            set => SetValue(value, "MemberPropertyTyped");
        }

        public bool MemberPropertyRemoveEmptyValues
        {
            get => GetValue<bool>("MemberPropertyRemoveEmptyValues");
            set => SetValue(value, "MemberPropertyRemoveEmptyValues");
        }

        public bool AllowComments
        {
            get => GetValue<bool>("AllowComments");
            set => SetValue(value, "AllowComments");
        }

        public bool ShowComments
        {
            get => GetValue<bool>("ShowComments");
            set => SetValue(value, "ShowComments");
        }

        public bool ShowCommentsAsText
        {
            get => GetValue<bool>("ShowCommentsAsText");
            set => SetValue(value, "ShowCommentsAsText");
        }

        public bool ShowChildrenComments
        {
            get => GetValue<bool>("ShowChildrenComments");
            set => SetValue(value, "ShowChildrenComments");
        }

        public bool MaintainFreezePanes
        {
            get => GetValue<bool>("MaintainFreezePanes");
            set => SetValue(value, "MaintainFreezePanes");
        }

        public bool FreezePane
        {
            get => GetValue<bool>("FreezePane");
            set => SetValue(value, "FreezePane");
        }

        public bool FreezeColumnAndRowMembersPane
        {
            // True only when both freeze options are on. Setting writes the same value to
            // FreezePane first and then to MaintainFreezePanes.
            get => MaintainFreezePanes && FreezePane;
            set => MaintainFreezePanes = FreezePane = value;
        }

        public bool ShowDrillIndicator
        {
            get => GetValue<bool>("ShowDrillIndicator");
            set => SetValue(value, "ShowDrillIndicator");
        }

        public bool IndentDrilledMembers
        {
            get => GetValue<bool>("IndentDrilledMembers");
            set => SetValue(value, "IndentDrilledMembers");
        }

        public int IndentSpaces
        {
            get => GetValue<int>("IndentSpaces");
            set => SetValue(value, "IndentSpaces");
        }

        public bool IndentUsingCellIndent
        {
            get => GetValue<bool>("IndentUsingCellIndent");
            set => SetValue(value, "IndentUsingCellIndent");
        }

        public bool IndentReversed
        {
            get => GetValue<bool>("IndentReversed");
            set => SetValue(value, "IndentReversed");
        }

        // Filters
        public bool FiltersHidden
        {
            get => GetValue<bool>("FiltersHidden");
            set
            {
                // There is no change check here, so even an unchanged value reapplies the grid's
                // automatic spacing at once.
                SetValue(value, "FiltersHidden");
                Grid.ApplyAutoSpacing(value);

                // Automatic spacing may change the grid's gap, so the recomputed gap is copied
                // back into the view model and the field shows it.
                GapBetweenFiltersAndData = Grid.GapBetweenFiltersAndData;
                OnPropertyChanged("GapBetweenFiltersAndData");
            }
        }

        public int GapBetweenFiltersAndData
        {
            get => GetValue<int>("GapBetweenFiltersAndData");
            set => SetValue(value, "GapBetweenFiltersAndData");
        }

        public bool FixFilterRows
        {
            get => GetValue<bool>("FixFilterRows");
            set => SetValue(value, "FixFilterRows");
        }

        public int FixFilterRowsCount
        {
            get => GetValue<int>("FixFilterRowsCount");
            set => SetValue(value, "FixFilterRowsCount");
        }

        public EnumViewModelHelper.EnumDropDownItemViewModel<Grid.OverflowBehaviour> SelectedFilterOverflowBehaviour
        {
            get => _selectedFilterOverflowBehaviour;
            set
            {
                // Raises the change only when a different item is selected.
                if (_selectedFilterOverflowBehaviour != value)
                {
                    _selectedFilterOverflowBehaviour = value;
                    OnPropertyChanged(nameof(SelectedFilterOverflowBehaviour));
                }
            }
        }

        public bool HideDimensionLabels
        {
            get => GetValue<bool>("HideDimensionLabels");
            set => SetValue(value, "HideDimensionLabels");
        }

        public bool HideDimensionLabelIndicators
        {
            get => GetValue<bool>("HideDimensionLabelIndicators");
            set => SetValue(value, "HideDimensionLabelIndicators");
        }

        public bool HideColumnLabels
        {
            get => GetValue<bool>("HideColumnLabels");
            set => SetValue(value, "HideColumnLabels");
        }

        public bool HideColumnMembers
        {
            get => GetValue<bool>("HideColumnMembers");
            set => SetValue(value, "HideColumnMembers");
        }

        public bool HideRowLabels
        {
            get => GetValue<bool>("HideRowLabels");
            set => SetValue(value, "HideRowLabels");
        }

        public bool HideRowMembers
        {
            get => GetValue<bool>("HideRowMembers");
            set => SetValue(value, "HideRowMembers");
        }

        public bool UseFormatSheetRowHeights
        {
            get => GetValue<bool>("UseFormatSheetRowHeights");
            set => SetValue(value, "UseFormatSheetRowHeights");
        }

        public bool ActiveCellTracking { get => GetValue<bool>("ActiveCellTracking"); set => SetValue(value, "ActiveCellTracking"); }

        public bool ActiveCellApplyFormat { get => GetValue<bool>("ActiveCellApplyFormat"); set => SetValue(value, "ActiveCellApplyFormat"); }
        public bool ActiveCellTrackingOnMembers { get => GetValue<bool>("ActiveCellTrackingOnMembers"); set => SetValue(value, "ActiveCellTrackingOnMembers"); }
        public MemberSelectedOutputTypes ActiveCellTrackingOutputType { get => GetValue<MemberSelectedOutputTypes>("ActiveCellTrackingOutputType"); set => SetValue(value, "ActiveCellTrackingOutputType"); }

        public ICommand SetAllGridPermToNo { get; private set; }
        public ICommand SetAllGridPermToDefault { get; private set; }

        public Grid.BooleanRenderTypes BooleanRenderType
        {
            get => GetValue<Grid.BooleanRenderTypes>(nameof(BooleanRenderType));
            set => SetValue(value, nameof(BooleanRenderType));
        }

        /// <summary>
        /// Builds a new list on every read. Each caption is looked up under "BooleanRenderTypes."
        /// plus the option name.
        /// </summary>
        public List<ListItemViewModel<Grid.BooleanRenderTypes>> BooleanRenderTypes =>
            new List<ListItemViewModel<Grid.BooleanRenderTypes>>
            {
                ListItemViewModel.Create(Context, Grid.BooleanRenderTypes.Int, GetString($"{nameof(Model.Grid.BooleanRenderTypes)}.Int")),
                ListItemViewModel.Create(Context, Grid.BooleanRenderTypes.Text, GetString($"{nameof(Model.Grid.BooleanRenderTypes)}.Text")),
                ListItemViewModel.Create(Context, Grid.BooleanRenderTypes.Boolean, GetString($"{nameof(Model.Grid.BooleanRenderTypes)}.Boolean")),
                ListItemViewModel.Create(Context, Grid.BooleanRenderTypes.IntWithCheckboxFormat, GetString($"{nameof(Model.Grid.BooleanRenderTypes)}.IntWithCheckboxFormat"))
            };

        /// <summary>
        /// Set the value for a property.
        /// Override this in derived classes to intercept properties that should not
        /// use the direct setter approach.
        /// </summary>
        /// <param name="property">Name of the property</param>
        /// <param name="value">New value</param>
        protected override bool TrySetValue(string property, object value)
        {
            // For these two flags, the mode reaches the grid through the CustomMdx text that
            // AcceptEdit writes.
            if (property == "HasCustomMdx" || property == "CustomMdxIsFormula")
            {
                // Handled separately
                return true;
            }

            return base.TrySetValue(property, value);
        }

        public ObservableCollection<ListItemViewModel<RangeViewModel>> SliceHighlightAreas
        {
            get => _sliceHighlightAreas;
            // CompareAndUpdate raises the change only when a different collection is assigned.
            set => CompareAndUpdate(ref _sliceHighlightAreas, value, nameof(SliceHighlightAreas));
        }
        public ICommand DeleteSliceHighlightArea { get; private set; }
        private ObservableCollection<ListItemViewModel<RangeViewModel>> _sliceHighlightAreas;

        private void DoDeleteSliceHighlightArea(object x)
        {
            // Only the view-model entry is removed. The grid's list is replaced when AcceptEdit
            // runs.
            if (x is ListItemViewModel<RangeViewModel> rangeVm)
            {
                SliceHighlightAreas.Remove(rangeVm);
            }
        }

        public ICommand AddSliceHighlightArea { get; set; }

        private void DoAddSliceHighlightArea()
        {
            var rangeViewModel = new RangeViewModel(Context, false);
            // Starts range picking at once. A picker that ends with no range adds nothing, and an
            // invalid range is filtered out later by AcceptEdit.
            rangeViewModel.PickRange.Execute(null);
            if (rangeViewModel.Range != null)
            {
                SliceHighlightAreas.Add(ListItemViewModel.Create(rangeViewModel));
            }
        }
    }
}
