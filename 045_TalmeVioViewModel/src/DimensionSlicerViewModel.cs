/*
 * Wraps a DimensionSlicer model for the slicer control and the slicer editor. SetDimensionSlicer
 * takes the model and builds range view-models over its ranges. RefreshSlicer rebuilds Items from
 * a DimensionSliceBuilder, checking each item whose name is in Slicer.MembersSelected. User picks
 * go through AcceptPicks into _pendingPicks, and OnSelectedItemsChanged writes them to the model
 * and raises SelectedItemsChanged. Most editor properties read and write Slicer directly, so they
 * need a slicer to be set first. A few flags are held only here, seeded by SetDimensionSlicer, for
 * the editor to act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.DimensionSlice;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// View-model of a dimension slicer: the members shown, the picks made on them, the search,
    /// and the settings the slicer editor changes. Settings are written to the model as they are
    /// set; ranges are copied to the model by the editor on accept.
    /// </summary>
    public class DimensionSlicerViewModel : ResizeableControlViewModel
    {
        /// <summary>
        /// Tells the view what to re-lay out after an edit.
        /// </summary>
        public class AfterEditEventArgs : EventArgs
        {
            /// <summary>
            /// Within this class only ShowResize is ever passed: true from OnEdit, and false from
            /// RefreshSlicer when updateFormat is set. The other two flags keep their false
            /// defaults.
            /// </summary>
            public AfterEditEventArgs(bool showResize, bool resizeForTitle = false, bool resizeForNewSlicerType = false)
            {
                ShowResize = showResize;
                ResizeForTitle = resizeForTitle;
                ResizeForNewSlicerType = resizeForNewSlicerType;
            }

            public bool ShowResize { get; private set; }
            public bool ResizeForTitle { get; private set; }
            public bool ResizeForNewSlicerType { get; private set; }
        }

        /// <summary>
        /// Searches typed in any slicer, newest first.
        /// </summary>
        public static ObservableCollection<string> RecentSearches { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Live only while UpdateSearch filters Items; IsSearching is true exactly while it is
        /// non-null. A cancel on it stops the filtering loop before the next item.
        /// </summary>
        private CancellationTokenSource _search;
        /// <summary>
        /// Picks waiting to be written to the model: item names, or two OLE date strings for a
        /// date-range slicer. It is null when nothing is waiting.
        /// </summary>
        private List<string> _pendingPicks;
        private bool _isDirty;
        /// <summary>
        /// _updateRange, _hasActivateRange, _isSelectionLevelSet, _titleOverride and _restrictLevel
        /// are seeded from the model in SetDimensionSlicer. Of these, only _restrictLevel and
        /// _isSelectionLevelSet (when turned off) are written back by their setters.
        /// </summary>
        private bool _isWorkbookSlicer, _isSliderPlaying, _inSetup, _showSearchResults, _updateRange, _hasActivateRange, _isSelectionLevelSet, _restrictLevel, _titleOverride;
        private DateTime _date1, _date2;
        private KeyValueViewModel<string, string> _selectedSelectionLevel;
        private LevelViewModel _restrictedLevel;

        /// <summary>
        /// The collections are created here so that bindings and loops over Items work before any
        /// slicer is set. Slicer stays null after this constructor.
        /// </summary>
        public DimensionSlicerViewModel(ApplicationContext ctx) : base(ctx)
        {
            Items = new ObservableCollection<ListItemViewModelBase>();
            SearchResults = new ObservableCollection<ListItemViewModelBase>();
            SelectionLevels = new ObservableCollection<KeyValueViewModel<string, string>>();
            Levels = new List<LevelViewModel>();
        }

        public DimensionSlicerViewModel(ApplicationContext ctx, DimensionSlicer slicer) : this(ctx)
        {
            SetDimensionSlicer(slicer);
        }

        public DimensionSlicer Slicer { get; private set; }

        public event EventHandler<AfterEditEventArgs> AfterEdit;
        public event EventHandler TimeSliderChanged;
        public event EventHandler SelectedItemsChanged;
        public event EventHandler<EventArgsWithReturnValue<IDimensionSlicer>> ViewRequested;

        /// <summary>
        /// Points the view-model at a slicer and makes range view-models over its ranges.
        /// </summary>
        public void SetDimensionSlicer(DimensionSlicer slicer)
        {
            // Slicer is assigned before the null check, so passing null drops the model. Name,
            // caption and the range view-models from an earlier slicer stay as they were.
            Slicer = slicer;
            if (slicer == null)
                return;
            Name = slicer.Name;
            Caption = slicer.Title;
            // Each flag records whether the model holds a value. For example, a null OutputRange
            // gives UpdateRange false.
            _updateRange = slicer.OutputRange != null;
            _hasActivateRange = slicer.ActivateRangeOnSelection != null;
            _isSelectionLevelSet = !string.IsNullOrEmpty(slicer.SelectionLevel);
            _restrictLevel = slicer.RestrictLevels;
            _titleOverride = slicer.CaptionOverride != null;
            // Range view-models are built even when the model's range is null, so the editor
            // always has an object to bind to.
            OutputRange = new RangeViewModel(_ctx, slicer.OutputRange, true);
            ActivateRangeOnSelection = new RangeViewModel(_ctx, slicer.ActivateRangeOnSelection, true);
            InitialRange = new RangeViewModel(_ctx, slicer.InitialRange, true);
            // A range view-model over the override is made only when CaptionOverride is a range
            // variable. TitleOverride can still be true with an empty range here when the override
            // is some other kind of value.
            TitleOverrideRange = slicer.CaptionOverride is IRangeVariable
                ? new RangeViewModel(_ctx, slicer.CaptionOverride, true, null)
                : new RangeViewModel(_ctx, true);
            // Under the usual property-change convention, a null name asks bindings to re-read
            // every property.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Rebuilds the members from the data source and the items shown from them. Without
        /// forceRefresh, items already built are kept.
        /// </summary>
        public void RefreshSlicer(bool setInitialSelection = false, bool updateFormat = false, bool forceRefresh = true)
        {
            // With no slicer this does nothing. Called with forceRefresh false on a slicer already
            // showing, say, 5 items, it returns at once and keeps them.
            if (Slicer == null || (!forceRefresh && Items.Count > 0))
                return;
            // InSetup reports true while items are rebuilt. The finally block resets it even if
            // the builder throws.
            _inSetup = true;
            try {
                var builder = new DimensionSliceBuilder(Slicer, DataEngine, Workbook);
                // selectionChanged tells whether rebuilding the members altered the slicer's
                // selection. setInitialSelection is passed straight through to the builder.
                builder.RebuildMembers(out bool selectionChanged, setInitialSelection);
                Caption = builder.GetTitle();
                Items.Clear();
                // Top-level items are matched by the node's UniqueName. GetChildren is handed over
                // so child items are built the same way when asked for.
                foreach (var node in GetOlapNodes(builder))
                    Items.Add(new DimensionSlicerItemViewModel(_ctx, node, Slicer.MembersSelected.Contains(node.UniqueName), GetChildren, null, TreeCheckboxesRelated));
                // This is raised inside the try block, so listeners still see InSetup as true. Any
                // waiting picks are applied at this point as well.
                if (selectionChanged)
                    OnSelectedItemsChanged();
            }
            finally {
                _inSetup = false;
            }
            // This lies outside the finally block, so it fires only when the rebuild did not
            // throw.
            OnPropertyChanged(nameof(Items));
            if (updateFormat)
                AfterEdit?.Invoke(this, new AfterEditEventArgs(false));
        }

        /// <summary>
        /// Gives a newly made slicer the default appearance, then the user's saved slicer
        /// defaults.
        /// </summary>
        public void SetupDefaultFormats()
        {
            // The appearance is set first and the saved defaults second, so where both touch the
            // same setting, the user's defaults win.
            new TalmeVio.Controller.DimensionSlicerController(DataEngine, Workbook).SetupDefaultAppearance(Slicer);
            TalmeVio.Model.DimensionSlicer.SetDefaults(Slicer, _ctx.Settings.SlicerDefaults);
        }

        /// <summary>
        /// Builds a fresh collection from the node's children on every call and passes itself
        /// along, so each level below is built the same way. A child item is checked when its
        /// UniqueName is in MembersSelected.
        /// </summary>
        private ObservableCollection<ListItemViewModelBase> GetChildren(DimensionSlicerItemViewModel parent)
        {
            return new ObservableCollection<ListItemViewModelBase>(parent.ObjectNode.Nodes.Select(n =>
                new DimensionSlicerItemViewModel(_ctx, n, Slicer.MembersSelected.Contains(n.UniqueName), GetChildren, parent, TreeCheckboxesRelated)));
        }

        /// <summary>
        /// ToList takes a snapshot of the builder's nodes at the time of the call.
        /// </summary>
        public IEnumerable<OlapNode> GetOlapNodes(DimensionSliceBuilder builder) => builder.MemberNodes.ToList();

        /// <summary>
        /// Marks the items that the slicer's selection holds; isOperational raises the selection
        /// change as a user pick would.
        /// </summary>
        public void SetupSelectedMembers(bool isOperational = true)
        {
            _inSetup = true;
            try {
                // Only top-level Items are marked here, matched by Name. RefreshSlicer matches by
                // the node's UniqueName instead.
                foreach (var item in Items)
                    item.IsSelected = Slicer.MembersSelected.Contains(item.Name);
            }
            finally {
                _inSetup = false;
            }
            // Pass false when only the display should follow the model. With no picks waiting,
            // OnSelectedItemsChanged leaves the model as it is and just notifies listeners.
            if (isOperational)
                OnSelectedItemsChanged();
        }

        /// <summary>
        /// Takes the picked items as the slicer's new selection. Where changes are not applied at
        /// once, the picks wait (IsDirty) until OnSelectedItemsChanged applies them.
        /// </summary>
        public void AcceptPicks()
        {
            // For a date-range slicer the picks are the two dates as OLE Automation numbers in
            // text. For example, midnight on 1 Jan 2020 becomes "43831".
            if (Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.DateRange)
                _pendingPicks = new List<string> { Date1.ToOADate().ToString(), Date2.ToOADate().ToString() };
            else
                _pendingPicks = Items.Where(i => i.IsSelected).Select(i => i.Name).ToList();
            // The base class applies picks at once. A subclass that returns false from
            // AutoApplySelectionChanges leaves them in _pendingPicks and sets IsDirty.
            if (AutoApplySelectionChanges)
                OnSelectedItemsChanged();
            else
                IsDirty = true;
        }

        /// <summary>
        /// Only unchecks the top-level items. The model and _pendingPicks are left alone until
        /// AcceptPicks runs.
        /// </summary>
        public void ClearPicks()
        {
            foreach (var item in Items)
                item.IsSelected = false;
        }

        protected virtual bool AutoApplySelectionChanges => true;

        /// <summary>
        /// True while picks are waiting to be applied.
        /// </summary>
        public bool IsDirty
        {
            get { return _isDirty; }
            private set { if (_isDirty != value) { _isDirty = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Applies any waiting picks to the slicer and tells listeners its selection changed.
        /// </summary>
        public void OnSelectedItemsChanged()
        {
            // Once written, the pending list is dropped so a later call without new picks does not
            // write it again.
            if (_pendingPicks != null) {
                Slicer.SetMembersSelected(_pendingPicks);
                _pendingPicks = null;
            }
            // IsDirty is cleared before the event fires, so handlers see no waiting picks.
            IsDirty = false;
            SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void OnTimeSliderChanged() => TimeSliderChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Raised after the editor changes the slicer, asking the view to re-lay out with the
        /// resize shown.
        /// </summary>
        internal override void OnEdit()
        {
            AfterEdit?.Invoke(this, new AfterEditEventArgs(true));
        }

        #region search

        public ObservableCollection<ListItemViewModelBase> SearchResults { get; private set; }

        public bool IsSearching => _search != null;

        public bool ShowSearchResults
        {
            get { return _showSearchResults; }
            set { if (_showSearchResults != value) { _showSearchResults = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Fills SearchResults with the items whose caption holds the text.
        /// </summary>
        public void UpdateSearch(string text)
        {
            // Any earlier search is cancelled before the new token source replaces it.
            CancelSearch();
            _search = new CancellationTokenSource();
            OnPropertyChanged(nameof(IsSearching));
            SearchResults.Clear();
            // An item matches when its Caption (or, failing that, its Name) contains the text,
            // ignoring case under the current culture. For example, "ber" matches "September".
            // Null or empty text matches every item. Only top-level Items are searched.
            foreach (var item in Items.Where(i => (i.Caption ?? i.Name ?? "").IndexOf(text ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0)) {
                if (_search.IsCancellationRequested)
                    break;
                SearchResults.Add(item);
            }
            // Cleared once the loop ends, so IsSearching is false again after every call.
            _search = null;
            OnPropertyChanged(nameof(IsSearching));
        }

        public void CancelSearch()
        {
            _search?.Cancel();
            _search = null;
            OnPropertyChanged(nameof(IsSearching));
        }

        #endregion

        #region state shown by the slicer control

        public ObservableCollection<ListItemViewModelBase> Items { get; private set; }

        public bool InSetup => _inSetup;

        /// <summary>
        /// The title shown on the slicer.
        /// </summary>
        public string Title => Caption;

        public bool IsWorkbookSlicer
        {
            get { return _isWorkbookSlicer; }
            set { if (_isWorkbookSlicer != value) { _isWorkbookSlicer = value; OnPropertyChanged(); } }
        }

        public bool IsSliderPlaying
        {
            get { return _isSliderPlaying; }
            set { if (_isSliderPlaying != value) { _isSliderPlaying = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// True only for the four combo and drop-down types. It is false while no slicer is set.
        /// </summary>
        public bool IsDropdown => Slicer != null && (Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.ComboBox
            || Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.DropDownList
            || Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.ComboTree
            || Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.DropDownTree);

        /// <summary>
        /// Needs a slicer type that allows descendants and multi-select turned on. The
        /// IsMultiSelect setter raises this property as well.
        /// </summary>
        public bool CanHaveTreeDescendantsContextMenu => Slicer != null && Slicer.SlicerTypeAllowsDescendants && IsMultiSelect;

        /// <summary>
        /// "Y", "M" or "D": the granularity of a date slicer's members, from its first member.
        /// </summary>
        public string DateMode => Items.Count == 0 ? "D" : DimensionSliceBuilder.GetDateType(Items[0].Name);

        /// <summary>
        /// Same value as DateMode, so a slicer with no items reports "D".
        /// </summary>
        public string SlicerDateMode => DateMode;

        public DateTime Date1
        {
            get { return _date1; }
            set { if (_date1 != value) { _date1 = value; OnPropertyChanged(); } }
        }

        public DateTime Date2
        {
            get { return _date2; }
            set { if (_date2 != value) { _date2 = value; OnPropertyChanged(); } }
        }

        public string OverrideSelectedCaptions
        {
            get { return Slicer.MembersSelectedCaptionOverride; }
            // There is no equality check here, so the change is raised on every set.
            set { Slicer.MembersSelectedCaptionOverride = value; OnPropertyChanged(); }
        }

        public int ButtonWidth
        {
            get { return Slicer.ButtonSize.Width; }
            // Size is replaced whole, keeping the other dimension. For example, 80×24 with
            // ButtonWidth set to 100 becomes 100×24.
            set { if (ButtonWidth != value) { Slicer.ButtonSize = new System.Drawing.Size(value, Slicer.ButtonSize.Height); OnPropertyChanged(); } }
        }

        public int ButtonHeight
        {
            get { return Slicer.ButtonSize.Height; }
            set { if (ButtonHeight != value) { Slicer.ButtonSize = new System.Drawing.Size(Slicer.ButtonSize.Width, value); OnPropertyChanged(); } }
        }

        #endregion

        #region settings (slicer editor)

        public new string Name
        {
            get { return base.Name; }
            // Hides the base Name so that the model's name follows. With no slicer set, only the
            // base name changes.
            set { base.Name = value; if (Slicer != null) Slicer.Name = value; }
        }

        public bool Enabled
        {
            get { return Slicer.Enabled; }
            // This and the settings below use Slicer without a null check, so a slicer must be set
            // before the editor binds them.
            set { if (Slicer.Enabled != value) { Slicer.Enabled = value; OnPropertyChanged(); } }
        }

        public bool ShowTitle
        {
            get { return Slicer.ShowTitle; }
            set { if (Slicer.ShowTitle != value) { Slicer.ShowTitle = value; OnPropertyChanged(); } }
        }

        public bool TitleOverride
        {
            get { return _titleOverride; }
            // Held only here; setting it does not touch the model's CaptionOverride.
            set { if (_titleOverride != value) { _titleOverride = value; OnPropertyChanged(); } }
        }

        public RangeViewModel TitleOverrideRange { get; private set; }

        public bool ShowEnableDisable
        {
            get { return Slicer.ShowEnabledButton; }
            // From here on, several setters have no equality check and raise a change on every
            // set.
            set { Slicer.ShowEnabledButton = value; OnPropertyChanged(); }
        }

        public bool ShowAllItem
        {
            get { return Slicer.ShowAllItem; }
            set { Slicer.ShowAllItem = value; OnPropertyChanged(); }
        }

        public bool IndentMembers
        {
            get { return Slicer.IndentMembers; }
            set { Slicer.IndentMembers = value; OnPropertyChanged(); }
        }

        public override bool PrintObject
        {
            get { return Slicer.PrintObject; }
            set { Slicer.PrintObject = value; OnPropertyChanged(); }
        }

        public bool InPlaceSearch
        {
            get { return Slicer.InPlaceSearch; }
            set { Slicer.InPlaceSearch = value; OnPropertyChanged(); }
        }

        public FloatingObjectPlacement Placement
        {
            get { return Slicer.Placement; }
            set { Slicer.Placement = value; OnPropertyChanged(); }
        }

        public bool IsMultiSelect
        {
            get { return Slicer != null && Slicer.MultiSelect; }
            // The getter returns false with no slicer, but the setter reads Slicer.MultiSelect and
            // so needs one.
            set { if (Slicer.MultiSelect != value) { Slicer.MultiSelect = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanHaveTreeDescendantsContextMenu)); } }
        }

        public bool UpdateRange
        {
            get { return _updateRange; }
            // Held only here; the model's OutputRange is filled from the OutputRange view-model by
            // the editor.
            set { if (_updateRange != value) { _updateRange = value; OnPropertyChanged(); } }
        }

        public RangeViewModel OutputRange { get; private set; }

        public string ExcelName
        {
            get { return Slicer.ExcelName?.Name; }
            set {
                // Null or empty text removes the link. Any other text makes a new link of type
                // SelectedMembers; for example, "Picks" links the name Picks to the selected
                // members.
                if (string.IsNullOrEmpty(value))
                    Slicer.ExcelName = null;
                else
                    Slicer.ExcelName = new LinkedNamedRange<DimensionSlicer.NamedRangeType> { Name = value, Type = DimensionSlicer.NamedRangeType.SelectedMembers };
                OnPropertyChanged();
            }
        }

        public MemberSelectedOutputTypes OutputType
        {
            get { return Slicer.OutputType; }
            set { Slicer.OutputType = value; OnPropertyChanged(); }
        }

        public bool HasActivateRangeOnSelection
        {
            get { return _hasActivateRange; }
            set { if (_hasActivateRange != value) { _hasActivateRange = value; OnPropertyChanged(); } }
        }

        public RangeViewModel ActivateRangeOnSelection { get; private set; }

        /// <summary>
        /// Hierarchy levels of the slicer's dimension, set by the slicer editor.
        /// </summary>
        public List<LevelViewModel> Levels { get; set; }

        /// <summary>
        /// Levels a pick may be made at: Key is the caption, Value the level's unique name.
        /// </summary>
        public ObservableCollection<KeyValueViewModel<string, string>> SelectionLevels { get; private set; }

        /// <summary>
        /// Levels must be filled first. Keys fall back to the level's name when it has no caption.
        /// The backing fields are set directly, so the model is not written while the lists are
        /// loaded. A selection level or level number not found leaves the matching pick null.
        /// </summary>
        public void PopulateSelectionLevels()
        {
            SelectionLevels.Clear();
            foreach (var l in Levels)
                SelectionLevels.Add(new KeyValueViewModel<string, string>(new KeyValuePair<string, string>(l.Caption ?? l.Name, l.Name)));
            _selectedSelectionLevel = SelectionLevels.FirstOrDefault(s => s.Value == Slicer.SelectionLevel);
            _restrictedLevel = Levels.FirstOrDefault(l => l.LevelNumber == Slicer.RestrictLevelNumber);
            OnPropertyChanged(nameof(SelectionLevels));
            OnPropertyChanged(nameof(SelectedSelectionLevel));
            OnPropertyChanged(nameof(RestrictedLevel));
        }

        public bool IsSelectionLevelSet
        {
            get { return _isSelectionLevelSet; }
            set {
                _isSelectionLevelSet = value;
                // Turning this off clears the model's level. Turning it back on restores nothing
                // until SelectedSelectionLevel is set again.
                if (!value) Slicer.SelectionLevel = null;
                OnPropertyChanged();
            }
        }

        public KeyValueViewModel<string, string> SelectedSelectionLevel
        {
            get { return _selectedSelectionLevel; }
            set {
                _selectedSelectionLevel = value;
                // While IsSelectionLevelSet is false, the model's level is kept null whatever is
                // picked.
                Slicer.SelectionLevel = IsSelectionLevelSet ? value?.Value : null;
                OnPropertyChanged();
            }
        }

        public bool RestrictLevel
        {
            get { return _restrictLevel; }
            // Unlike the other local flags, this one is written to the model straight away.
            set { _restrictLevel = value; Slicer.RestrictLevels = value; OnPropertyChanged(); }
        }

        public LevelViewModel RestrictedLevel
        {
            get { return _restrictedLevel; }
            set {
                _restrictedLevel = value;
                // Setting null clears the pick shown but keeps the model's level number.
                if (value != null) Slicer.RestrictLevelNumber = value.LevelNumber;
                OnPropertyChanged();
            }
        }

        public bool RunQueryForChildren
        {
            get { return Slicer.RunQueryForChildren; }
            set { Slicer.RunQueryForChildren = value; OnPropertyChanged(); }
        }

        public bool TreeCheckboxesRelated
        {
            get { return Slicer != null && Slicer.TreeCheckboxesRelated; }
            set { Slicer.TreeCheckboxesRelated = value; OnPropertyChanged(); }
        }

        public bool DisableMembersWithNoData
        {
            get { return Slicer.DisableMembersWithNoData; }
            set { Slicer.DisableMembersWithNoData = value; OnPropertyChanged(); }
        }

        public DimensionSlicer.InitialSelectionType InitialSelectionType
        {
            get { return Slicer.InitialSelection; }
            set { Slicer.InitialSelection = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsInitialRange)); }
        }

        public bool IsInitialRange => InitialSelectionType == DimensionSlicer.InitialSelectionType.Range;

        public RangeViewModel InitialRange { get; private set; }

        public DimensionSlicer.InitialSelectionMode InitialSelectionMode
        {
            get { return Slicer.ApplyInitialSelection; }
            set { Slicer.ApplyInitialSelection = value; OnPropertyChanged(); }
        }

        public bool ManualSubmit
        {
            get { return Slicer.ManualSubmit; }
            set { Slicer.ManualSubmit = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The slider's interval in milliseconds, never below the minimum.
        /// </summary>
        public int PlaySpeed
        {
            get { return Slicer.SliderInfo.Interval; }
            // A value below MinimumInterval is stored as MinimumInterval. The change is raised
            // either way, so the view reads back the clamped value.
            set { Slicer.SliderInfo.Interval = Math.Max(value, DimensionSlicer.SliderInformation.MinimumInterval); OnPropertyChanged(); }
        }

        /// <summary>
        /// True when PlaySpeed is the time for the whole run rather than for each step.
        /// </summary>
        public bool PlayTotalTime
        {
            get { return Slicer.SliderInfo.IntervalType == DimensionSlicer.SliderInformation.IntervalTypes.AllSteps; }
            // False selects PerStep, the only other interval type set here.
            set { Slicer.SliderInfo.IntervalType = value ? DimensionSlicer.SliderInformation.IntervalTypes.AllSteps : DimensionSlicer.SliderInformation.IntervalTypes.PerStep; OnPropertyChanged(); }
        }

        public bool PlayRepeat
        {
            get { return Slicer.SliderInfo.Repeat; }
            set { Slicer.SliderInfo.Repeat = value; OnPropertyChanged(); }
        }

        public string PivotDBField
        {
            get { return Slicer.PivotDBField; }
            // IsPivotDBField is raised too, since it derives from this value.
            set { Slicer.PivotDBField = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsPivotDBField)); }
        }

        /// <summary>
        /// False when no slicer is set or the field is null or empty.
        /// </summary>
        public bool IsPivotDBField => !string.IsNullOrEmpty(Slicer?.PivotDBField);

        /// <summary>
        /// True when the slicer's query text comes from a range, so it depends on that range.
        /// </summary>
        public bool HasDependsOn => Slicer?.CustomQueryText is IRangeVariable;

        /// <summary>
        /// Re-reads the selection from the output range the slicer depends on.
        /// </summary>
        public void AcceptDependsOnValue()
        {
            // Only the model's selection is updated; Items are not rebuilt and no change event is
            // raised here.
            Slicer.UpdateSelectionFromOutputRange(DataEngine);
        }

        #endregion
    }
}
