/*
 * Lets a report's options be edited through properties bound to a dialog, and writes them back to
 * the Report. The constructor builds view models from the report: one per axis, drill-level
 * limits, hierarchies, the MDX colon range, the non-empty measure picker and the drill paths. Some
 * properties go through the base class's GetValue/SetValue by name, and some are held in fields
 * and written in AcceptEdit. Others, such as DefaultMemberType, MemberMergingMode, ServerQueryMode
 * and UseDrillableAttributePaths, write to the report at once. Aggregate flags read and write
 * across all six axis view models, and the drill-limit entries share one list of hierarchy names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Options editor for a single Report; the report passed to the constructor is kept in _report
    /// and read or changed by most members.
    /// </summary>
    public class ReportOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        #region Constructors

        /// <summary>
        /// The order matters here: LimitDrilling gets its CollectionChanged handler before any
        /// limits are added. The constructor can also change the report, by adding a measures
        /// dimension to the column axis's non-empty slice.
        /// </summary>
        public ReportOptionsViewModel(ApplicationContext ctx, Report report) : base(ctx, report)
        {
            _report = report;

            // Each axis view model wraps one entry of report.Axes; AcceptEdit reaches all six
            // through AxisOptionModels.
            ColumnAxisOptions = new AxisOptionsViewModel(ctx, report.Axes[Axes.Columns]);
            RowAxisOptions = new AxisOptionsViewModel(ctx, report.Axes[Axes.Rows]);
            PageAxisOptions = new AxisOptionsViewModel(ctx, report.Axes[Axes.Pages]);
            SectionAxisOptions = new AxisOptionsViewModel(ctx, report.Axes[Axes.Sections]);
            ChapterAxisOptions = new AxisOptionsViewModel(ctx, report.Axes[Axes.Chapters]);
            Axis5AxisOptions = new AxisOptionsViewModel(ctx, report.Axes[Axes.Axis5]);

            LimitDrilling = new ObservableCollectionEx<GridLimitDrillViewModel>();
            // The handler is attached before the loop below, so limits added during construction
            // also get the shared excluded list and the connection.
            LimitDrilling.CollectionChanged += LimitDrilling_CollectionChanged;

            CustomiseDrillthrough = new RelayCommand(DoCustomiseDrillthrough);

            Hierarchies = new List<HierarchyViewModel>();
            _excludedHierarchies = new ObservableCollection<String>();
            // Walks every hierarchy on every axis in axis order. A DrillLevelLimit of 0 or more
            // gets a limit entry, and every hierarchy gets a HierarchyViewModel.
            foreach (var hier in _report.Axes.SelectMany(a => a.Dimensions))
            {
                if (hier.DrillLevelLimit >= 0)
                {
                    // The entry receives the shared _excludedHierarchies instance; the hierarchy's
                    // own name is added to that list only after the entry is built.
                    LimitDrilling.Add(new GridLimitDrillViewModel(ctx, hier.UniqueName, hier.DrillLevelLimit, _report.Connection, _excludedHierarchies));
                    _excludedHierarchies.Add(hier.UniqueName);
                }
                Hierarchies.Add(new HierarchyViewModel
                {
                    Report = _report,
                    Hierarchy = hier
                });
            }

            // The range view model is built even when the report has no definitions;
            // HasMdxColonRange records whether it had them, and AcceptEdit writes null back when
            // the flag is false.
            MdxColonRange = new RangeViewModel(ctx, report.MdxColonDefinitions);
            HasMdxColonRange = report.MdxColonDefinitions != null;

            // Starts checked only when the report already holds a non-empty drillthrough
            // definition.
            HasCustomDrillthrough = !_report.Drillthrough.IsEmpty;

            // Setup the non empty measure options
            var sliceDim = _report.Axes[Axes.Columns].NonEmptySlice;
            // Looks up the measures hierarchy by unique name in the column axis's non-empty slice;
            // if it is missing, a fresh one is created and added to the report's slice.
            var measureDim = sliceDim[_report.MeasuresHierarchyUniqueName];
            if (measureDim == null)
            {
                measureDim = DataEngine.InitDimension(_report.Connection, _report.MeasuresHierarchyUniqueName);
                sliceDim.Add(measureDim);
            }
            // Only the first member selection is read; whether one exists decides the initial
            // state of UseCustomNonEmptyMeasure.
            var memberSel = measureDim.MemberSelections.FirstOrDefault();
            UseCustomNonEmptyMeasure = memberSel != null;
            NonEmptyMeasure = new MemberPickerViewModel(Context, _report.Connection);
            NonEmptyMeasure.SetDimension(measureDim, memberSel);

            // Drill path options
            var controller = new ReportController(DataEngine, _report);
            // Evaluated once here; CanSetupDefaultDrillableAttributePaths returns this cached
            // value and does not ask the controller again.
            _canSetupDefaultDrillableAttributePaths = controller.CanSetupDefaultDrillableAttributePaths();
            // The command can run only while SetupDefaultDrillableAttributePathsEnabled is true,
            // which needs both drillable paths in use and setup support.
            SetupDefaultDrillableAttributePaths = new RelayCommand(x => OnSetupDefaultDrillableAttributePaths(), y => SetupDefaultDrillableAttributePathsEnabled);
            SetupDrillPathsViewModel();
        }

        #endregion
        #region MDX Colon Range

        public RangeViewModel MdxColonRange { get; private set; }

        bool _hasMdxColonRange;
        public bool HasMdxColonRange
        {
            get { return _hasMdxColonRange; }
            set
            {
                // The equality guard keeps repeated assignments of the same value from raising
                // change notifications.
                if (_hasMdxColonRange != value)
                {
                    _hasMdxColonRange = value;
                    OnPropertyChanged("HasMdxColonRange");
                }
            }
        }

        #endregion

        #region Drilling Options

        public List<HierarchyViewModel> Hierarchies { get; private set; }

        /// <summary>
        /// A single list of hierarchy names that have a drill limit. The same instance is handed to
        /// every GridLimitDrillViewModel, so a change made through one is seen by all.
        /// </summary>
        ObservableCollection<String> _excludedHierarchies;

        /// <summary>
        /// A removed limit takes its hierarchy name out of the shared list. An added limit is given
        /// the shared list and the report's connection.
        /// </summary>
        void LimitDrilling_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var limit in e.OldItems.OfType<GridLimitDrillViewModel>())
                {
                    if (_excludedHierarchies.Contains(limit.Hierarchy))
                    {
                        _excludedHierarchies.Remove(limit.Hierarchy);
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (var limit in e.NewItems.OfType<GridLimitDrillViewModel>())
                {
                    limit.ExcludedHierarchies = _excludedHierarchies;
                    limit.Connection = _report.Connection;
                }
            }
        }

        #endregion

        /// <summary>
        /// Writes staged edits back in a fixed order: base, the six axes, the MDX colon range,
        /// drillthrough, drill limits, then the non-empty slices.
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();

            foreach (var ax in AxisOptionModels)
                ax.AcceptEdit();

            _report.MdxColonDefinitions = HasMdxColonRange
                ? new StringRangeVariableArray(MdxColonRange.Range)
                : null
                ;
            // Drillthrough is edited in place on the report by the dialog, so an unchecked box is
            // applied by clearing it here.
            if (!HasCustomDrillthrough)
                _report.Drillthrough.Clear();

            // Every hierarchy is reset to -1 before the limits are applied. The limit becomes the
            // index of the level named limit.Level within limit.Levels. For Levels [Year, Quarter,
            // Month] with Level "Quarter", DrillLevelLimit becomes 1. With no name match it stays
            // -1, and only the first limit for a hierarchy is used.
            foreach (var hier in _report.Axes.SelectMany(a => a.Dimensions))
            {
                hier.DrillLevelLimit = -1;
                var limit = LimitDrilling.FirstOrDefault(lev => lev.Hierarchy == hier.UniqueName);
                if (limit != null)
                {
                    var lev = limit.Levels.FirstOrDefault(l => l.Name == limit.Level);
                    if (lev != null)
                        hier.DrillLevelLimit = limit.Levels.IndexOf(lev);
                }
            }

            // With the custom measure off, the name is null, so both slices below are cleared and
            // left empty.
            var nonEmptyObjName = UseCustomNonEmptyMeasure ? NonEmptyMeasure.SelectedUniqueName : null;
            // Only the column and row axes are rewritten, and each one gets its own new dimension
            // instance that holds the same member.
            foreach (var ax in new[] { Axes.Columns, Axes.Rows })
            {
                var axis = _report.Axes[ax];
                // Clearing first replaces everything in the slice, including any measures
                // dimension the constructor added.
                axis.NonEmptySlice.Clear();

                if (!nonEmptyObjName.IsNullOrEmpty())
                {
                    var dim = DataEngine.InitDimension(_report.Connection, _report.MeasuresHierarchyUniqueName);
                    var member = DataEngine.InitMember(_report.Connection, nonEmptyObjName);
                    dim.MemberSelections.Add(new MemberSelection(member));
                    axis.NonEmptySlice.Add(dim);
                }
            }
        }

        public ObservableCollectionEx<GridLimitDrillViewModel> LimitDrilling { get; private set; }

        #region Axis Options

        private readonly Report _report;

        public AxisOptionsViewModel ColumnAxisOptions { get; private set; }
        public AxisOptionsViewModel RowAxisOptions { get; private set; }
        public AxisOptionsViewModel PageAxisOptions { get; private set; }
        public AxisOptionsViewModel SectionAxisOptions { get; private set; }
        public AxisOptionsViewModel ChapterAxisOptions { get; private set; }
        public AxisOptionsViewModel Axis5AxisOptions { get; private set; }

        /// <summary>
        /// Yields the six axis view models in a fixed order; it is used by AcceptEdit and by the
        /// aggregate flag helpers.
        /// </summary>
        IEnumerable<AxisOptionsViewModel> AxisOptionModels
        {
            get
            {
                yield return ColumnAxisOptions;
                yield return RowAxisOptions;
                yield return PageAxisOptions;
                yield return SectionAxisOptions;
                yield return ChapterAxisOptions;
                yield return Axis5AxisOptions;
            }
        }

        /// <summary>
        /// True when at least one axis has the flag, so a mix of axes reads as true.
        /// </summary>
        bool GetAxisOption(Func<AxisOptionsViewModel, bool> getProp)
        {
            return AxisOptionModels.Any(getProp);
        }

        /// <summary>
        /// Applies the same assignment to all six axis view models.
        /// </summary>
        void SetAxisOption(Action<AxisOptionsViewModel> setProp)
        {
            foreach (var optionModel in AxisOptionModels)
            {
                setProp(optionModel);
            }
        }
        #endregion

        #region MemberModes

        public CustomSelectionItem.MemberModes CustomSelectionItemMemberMode
        {
            get { return GetValue<CustomSelectionItem.MemberModes>("CustomSelectionItemMemberMode"); }
            set { SetValue(value, "CustomSelectionItemMemberMode"); }
        }

        /// <summary>
        /// Queried from DatabaseCapabilities on every read; nothing is cached.
        /// </summary>
        public bool VisualTotalsEnabled => DatabaseCapabilities.Enabled(DataEngine, _report.Connection, DatabaseCapabilities.Capabilities.VisualTotals);

        public bool VisualTotals
        {
            get { return GetValue<bool>("VisualTotals"); }
            set { SetValue(value, "VisualTotals"); }
        }

        public DrillModes DrillMode
        {
            get { return GetValue<DrillModes>("DrillMode"); }
            set { SetValue(value, "DrillMode"); }
        }
        #endregion

        #region Query

        public bool WarnOnInvalidMembers
        {
            get { return GetValue<bool>("WarnOnInvalidMembers"); }
            set { SetValue(value, "WarnOnInvalidMembers"); }
        }

        public bool IncludeSlicersInTuples
        {
            get { return GetValue<bool>("IncludeSlicersInTuples"); }
            set { SetValue(value, "IncludeSlicersInTuples"); }
        }

        public bool UseDefaultMemberForEmptySelections
        {
            get { return GetValue<bool>("UseDefaultMemberForEmptySelections"); }
            set { SetValue(value, "UseDefaultMemberForEmptySelections"); }
        }

        /// <summary>
        /// A null list counts as zero types. Each read fetches the list again through
        /// DefaultMemberTypes.
        /// </summary>
        public bool HasDefaultMemberTypes => (DefaultMemberTypes?.Count ?? 0) > 0;

        public List<string> DefaultMemberTypes => DataEngine.GetDefaultMemberTypes(_report.Connection);

        public string DefaultMemberType
        {
            get
            {
                // Null when the report has no DefaultMemberType variable.
                return _report.DefaultMemberType?.Value;
            }

            set
            {
                if (value != DefaultMemberType)
                {
                    // Null or empty input clears the variable, and any other text is wrapped in a
                    // StringVariable. The change goes straight to the report rather than waiting
                    // for AcceptEdit.
                    _report.DefaultMemberType = (value.IsNullOrEmpty() ? null : new StringVariable(value));
                    OnPropertyChanged("DefaultMemberType");
                }
            }
        }

        public WhereClauseStyles WhereClauseStyle
        {
            get { return GetValue<WhereClauseStyles>("WhereClauseStyle"); }
            set { SetValue(value, "WhereClauseStyle"); }
        }

        public bool WhereClauseUseExisting
        {
            get { return GetValue<bool>("WhereClauseUseExisting"); }
            set { SetValue(value, "WhereClauseUseExisting"); }
        }

        public bool WriteSubSelectForSelectAxes
        {
            get { return GetValue<bool>("WriteSubSelectForSelectAxes"); }
            set { SetValue(value, "WriteSubSelectForSelectAxes"); }
        }

        public IVariable<ComparisonOperators> ConvertToNullOperator
        {
            get { return GetValue<IVariable<ComparisonOperators>>("ConvertToNullOperator"); }
            set
            {
                // ReplaceZeroWithNull is derived from the operator, so its notification is raised
                // only when SetValue reports a change.
                if (SetValue(value, "ConvertToNullOperator"))
                    OnPropertyChanged("ReplaceZeroWithNull");
            }
        }

        public IVariable<double> ConvertToNullValue
        {
            get { return GetValue<IVariable<double>>("ConvertToNullValue"); }
            set
            {
                if (SetValue(value, "ConvertToNullValue"))
                    OnPropertyChanged("ReplaceZeroWithNull");
            }
        }

        public bool CanReplaceZeroWithNull => DataEngine.GetProviderSupportsProp(_report.Connection, "WITHCELLCALCULATION");

        public bool ReplaceZeroWithNull
        {
            // Derived only from the operator: any operator other than None counts as replacing;
            // ConvertToNullValue is not consulted.
            get { return ConvertToNullOperator.Value != ComparisonOperators.None; }
            set
            {
                // Turning the option on always resets it to "equal to 0" and overwrites any
                // earlier operator and value. Turning it off resets only the operator and keeps
                // the last value.
                if (value)
                {
                    ConvertToNullOperator = new ComparisonOperatorVariable(ComparisonOperators.EqualTo); //Default
                    ConvertToNullValue = new DoubleVariable(0); //Default
                }
                else
                {
                    ConvertToNullOperator = new ComparisonOperatorVariable(ComparisonOperators.None);
                }
            }
        }
        #endregion

        #region Optimisations

        public bool ForceNonEmptyCrossJoin
        {
            get { return GetAxisOption(ax => ax.ForceNonEmptyCrossjoin); }
            set
            {
                // Compares against the aggregate read. If some axes are true and some false, the
                // getter returns true, so assigning true does nothing and the mix remains;
                // assigning false sets all six.
                if (ForceNonEmptyCrossJoin != value)
                {
                    SetAxisOption(ax => ax.ForceNonEmptyCrossjoin = value);

                    OnPropertyChanged("ForceNonEmptyCrossJoin");
                }
            }
        }

        public bool CrossjoinOuterDimensionsFirst
        {
            get { return GetAxisOption(ax => ax.CrossjoinOuterDimensionsFirst); }
            set
            {
                // Same aggregate rule as ForceNonEmptyCrossJoin: assigning true while the axes
                // differ changes nothing.
                if (CrossjoinOuterDimensionsFirst != value)
                {
                    SetAxisOption(ax => ax.CrossjoinOuterDimensionsFirst = value);

                    OnPropertyChanged("CrossjoinOuterDimensionsFirst");
                }
            }
        }

        bool _useCustomNonEmptyMeasure;
        public bool UseCustomNonEmptyMeasure
        {
            get { return _useCustomNonEmptyMeasure; }
            set
            {
                // Only the flag changes here; the picked measure stays in NonEmptyMeasure, and
                // AcceptEdit decides from this flag whether to use it.
                if (value != UseCustomNonEmptyMeasure)
                {
                    _useCustomNonEmptyMeasure = value;
                    OnPropertyChanged("UseCustomNonEmptyMeasure");
                }
            }
        }

        MemberPickerViewModel _nonEmptyMeasure;
        public MemberPickerViewModel NonEmptyMeasure
        {
            get { return _nonEmptyMeasure; }
            set
            {
                if (value != NonEmptyMeasure)
                {
                    _nonEmptyMeasure = value;
                    OnPropertyChanged("NonEmptyMeasure");
                }
            }
        }


        #endregion

        #region Feeding

        public bool ExcludeCalcMembers
        {
            get { return GetAxisOption(ax => ax.ExcludeCalcMembers); }
            set
            {
                // Same any/all rule: the getter is true if any axis excludes calculated members,
                // and the setter writes all six.
                if (ExcludeCalcMembers != value)
                {
                    SetAxisOption(ax => ax.ExcludeCalcMembers = value);

                    OnPropertyChanged("ExcludeCalcMembers");
                }
            }
        }

        /// <summary>
        /// The provider is asked on each read whether it supports the "GENERATE" property.
        /// </summary>
        public bool CanFeedHierarchyResults => DataEngine.GetProviderSupportsProp(_report.Connection, "GENERATE");

        public bool FeedHierarchyResults
        {
            get { return GetAxisOption(ax => ax.FeedHierarchyResults); }
            set
            {
                if (FeedHierarchyResults != value)
                {
                    SetAxisOption(ax => ax.FeedHierarchyResults = value);

                    OnPropertyChanged("FeedHierarchyResults");
                }
            }
        }
        #endregion

        #region Dorrilia-specific settings

        /// <summary>
        /// Connection-type checks read the report's current connection on every access.
        /// </summary>
        public bool IsDorrilia => _report.Connection.Type == ConnectionType.Dorrilia;
        #endregion

        #region Lordanor-specific settings

        public bool IsLordanor => _report.Connection.Type.IsLordanor();
        #endregion

        #region TalmeVio-specific settings

        public bool IsTalmeVioMultidimensional => _report.Connection.Type.IsTalmeVioMultidimensional();
        #endregion

        #region Merge Members

        public bool CanMergeMembers => DataEngine.GetProviderSupportsProp(_report.Connection, "MERGE_MEMBERS");

        /// <summary>
        /// Writes straight to the report and notifies only on a real change.
        /// </summary>
        public MemberMergingModes MemberMergingMode
        {
            get
            {
                return _report.MemberMergingMode;
            }
            set
            {
                if (MemberMergingMode != value)
                {
                    _report.MemberMergingMode = value;
                    OnPropertyChanged("MemberMergingMode");
                }
            }
        }

        /// <summary>
        /// Any mode other than ByName reads as false, and assigning false always sets None. The
        /// MemberMergingMode setter raises its own notification as well.
        /// </summary>
        public bool MergeMembersByName
        {
            get
            {
                return MemberMergingMode == MemberMergingModes.ByName;
            }
            set
            {
                if (MergeMembersByName != value)
                {
                    MemberMergingMode = value ? MemberMergingModes.ByName : MemberMergingModes.None;
                    OnPropertyChanged("MergeMembersByName");
                }
            }
        }
        #endregion

        #region Query Mode

        public ServerQueryModes ServerQueryMode
        {
            get
            {
                return _report.ServerQueryMode;
            }
            set
            {
                if (ServerQueryMode != value)
                {
                    _report.ServerQueryMode = value;
                    OnPropertyChanged("ServerQueryMode");
                }
            }
        }
        #endregion

        #region Drillthrough

        public bool CanCustomiseDrillthrough => DataEngine.GetProviderSupportsProp(_report.Connection, "DRILLTHROUGH_RETURN_CLAUSE");

        public ICommand CustomiseDrillthrough { get; private set; }

        /// <summary>
        /// Opens the drillthrough editor on the report's own connection and Drillthrough object, so
        /// edits land directly in the report; HasCustomDrillthrough is not changed here.
        /// </summary>
        void DoCustomiseDrillthrough(object execute)
        {
            TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<Forms.IDrillthroughDefinitionEditor>(f =>
            {
                f.SetOlapContext(_report.Connection, _report.Drillthrough);
            });
        }

        bool _hasCustomDrillthrough;
        public bool HasCustomDrillthrough
        {
            get { return _hasCustomDrillthrough; }
            set
            {
                if (value != HasCustomDrillthrough)
                {
                    _hasCustomDrillthrough = value;
                    OnPropertyChanged("HasCustomDrillthrough");
                }
            }
        }

        #endregion

        #region Set functions

        public bool DrillMembersBeforeApplyingSetFunctions
        {
            get
            {
                // Reads the flag from the first hierarchy of the first axis that has one; First
                // throws InvalidOperationException when no axis holds a hierarchy.
                return _report.Axes.SelectMany(a => a.Dimensions).First().DrillMembersBeforeApplyingSetFunctions;
            }
            set
            {
                if (value != DrillMembersBeforeApplyingSetFunctions)
                {
                    // The new value is written to every hierarchy on every axis, directly on the
                    // report.
                    foreach (var dimension in _report.Axes.SelectMany(a => a.Dimensions))
                        dimension.DrillMembersBeforeApplyingSetFunctions = value;
                }
            }
        }
        #endregion

        readonly bool _canSetupDefaultDrillableAttributePaths;

        #region Setup Default Drillable Attribute Paths

        public ICommand SetupDefaultDrillableAttributePaths { get; private set; }

        /// <summary>
        /// Lets the controller build default paths on the report, then rebuilds DrillPaths so the
        /// bound view sees them; it always returns true.
        /// </summary>
        protected bool OnSetupDefaultDrillableAttributePaths()
        {
            var controller = new ReportController(DataEngine, _report);
            controller.SetupDefaultDrillableAttributePaths();

            SetupDrillPathsViewModel();

            return true;
        }

        void SetupDrillPathsViewModel()
        {
            // Built over the report's DrillableAttributePaths, with a factory that wraps each path
            // and a selector that maps a view model back to its path.
            DrillPaths = new SyncedSerialisableObservableCollection<DrillableAttributePath, DrillableAttributePathViewModel>(
                _report.DrillableAttributePaths,
                path => new DrillableAttributePathViewModel(Context, path),
                pathVm => pathVm.Path);

            // Raised because DrillPaths is replaced by a new instance rather than changed in
            // place.
            OnPropertyChanged("DrillPaths");
        }

        public SyncedSerialisableObservableCollection<DrillableAttributePath, DrillableAttributePathViewModel> DrillPaths { get; private set; }

        public bool UseDrillableAttributePaths
        {
            get { return _report.UseDrillableAttributePaths; }
            set
            {
                // No equality guard here: each assignment writes the report, runs the hook and
                // raises the notification.
                _report.UseDrillableAttributePaths = value;

                ConfigureForDrillableAttributePaths(_report.UseDrillableAttributePaths);

                OnPropertyChanged("UseDrillableAttributePaths");
            }
        }

        /// <summary>
        /// Does nothing here; derived classes can override it to react when drillable paths are
        /// switched on or off.
        /// </summary>
        protected virtual void ConfigureForDrillableAttributePaths(bool useDrillableAttrs) { }

        public bool CanSetupDefaultDrillableAttributePaths => _canSetupDefaultDrillableAttributePaths;

        /// <summary>
        /// Both conditions are needed; this is the CanExecute test of the
        /// SetupDefaultDrillableAttributePaths command.
        /// </summary>
        public bool SetupDefaultDrillableAttributePathsEnabled => UseDrillableAttributePaths && CanSetupDefaultDrillableAttributePaths;

        DrillableAttributePathViewModel _selectedDrillPath;
        public DrillableAttributePathViewModel SelectedDrillPath
        {
            get { return _selectedDrillPath; }
            set
            {
                // Notifies only when a different drill path view model is selected.
                if (value != SelectedDrillPath)
                {
                    _selectedDrillPath = value;
                    OnPropertyChanged("SelectedDrillPath");
                }
            }
        }

        #endregion
    }
}
