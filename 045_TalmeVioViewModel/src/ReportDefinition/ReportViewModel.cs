using System;
using System.Linq;
using System.Windows.Input;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.ReportDefinition
{
    /// <summary>
    ///     View model representing the content of the report design dialogue.
    ///     Manages the association between an instance of the <see cref="T:TalmeVio.Data.ReportDefinition.Report" /> class, and the contents of the UI.
    ///     Uses its parent class <see cref="T:TalmeVio.ViewModel.ViewModelBase" /> to access the data engine.
    /// </summary>
    public partial class ReportViewModel : ViewModelBase
    {
        /// <summary>
        ///     Report data model which is wrapped by this view model
        /// </summary>
        public Report Report { get; private set; }

        /// <summary>
        /// Creates the commands, then the axis view models, in that order. The sub-cube command is
        /// only enabled when the data engine reports the SubCube capability for the report's
        /// connection.
        /// </summary>
        public ReportViewModel(ApplicationContext ctx, Report report) : base(ctx)
        {
            Report = report;

            ClearDrills = new RelayCommand(_ => OnClearDrills());
            EditVariables = new RelayCommand(_ => OnEditVariables());
            EditSubCube = new RelayCommand(_ => OnEditSubCube(),
                _ => DatabaseCapabilities.Enabled(DataEngine, Report.Connection, DatabaseCapabilities.Capabilities.SubCubes));
            PickView = new RelayCommand(_ => OnPickView());

            // Set before ReportUpdated so the accessor exists as soon as the axis view models are
            // first built. It reads the current axis properties on each lookup, so later rebuilds
            // show up without a new accessor.
            _axes = new AxesAccessor(this);
            ReportUpdated();
        }

        private void OnClearDrills()
        {
            Report.ClearDrills();
        }
        public ICommand ClearDrills { get; set; }


        /// <summary>
        ///     Does the connection support feeding results mode
        /// </summary>
        public bool CanFeedResults => DataEngine.GetProviderSupportsProp(Report.Connection, "GENERATE");


        /// <summary>
        ///     Get / Set the feeding results mode
        /// </summary>
        public bool FeedResults
        {
            // Feeding is on only when the Columns axis uses CartesianProduct. The Rows mode is
            // written on every set but never read here.
            get => Report.Axes[Axes.Columns].SetCombinationMode == AxisSetCombinationModes.LinkedThroughAxis;
            set
            {
                // Compares against the getter, so the setter does nothing and raises no
                // notification when the Columns mode already matches.
                if (FeedResults != value)
                {
                    AxisSetCombinationModes a = value ? AxisSetCombinationModes.LinkedThroughAxis : AxisSetCombinationModes.Standalone;
                    // Both axes always get the same mode. Setting only one would let the Rows axis
                    // combine differently from what FeedResults reports.
                    Report.Axes[Axes.Columns].SetCombinationMode = Report.Axes[Axes.Rows].SetCombinationMode = a;
                    OnPropertyChanged(() => FeedResults);
                }
            }
        }


        /// <summary>
        ///     Gets or sets the NonEmpty setting on the Column axis
        /// </summary>
        public bool ColumnsNonEmpty
        {
            get => Report.Axes[Axes.Columns].NonEmpty;
            set
            {
                if (Report.Axes[Axes.Columns].NonEmpty != value)
                {
                    Report.Axes[Axes.Columns].NonEmpty = value;
                    OnPropertyChanged(() => ColumnsNonEmpty);
                }
            }
        }


        /// <summary>
        ///     Gets or sets the NonEmpty setting on the Row axis
        /// </summary>
        public bool RowsNonEmpty
        {
            get => Report.Axes[Axes.Rows].NonEmpty;
            set
            {
                if (Report.Axes[Axes.Rows].NonEmpty != value)
                {
                    Report.Axes[Axes.Rows].NonEmpty = value;
                    OnPropertyChanged(() => RowsNonEmpty);
                }
            }
        }


        /// <summary>
        ///     Pushes edits down to child objects of this one.
        ///     Needed to properly close a variable combo-box drop down.
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();
            // Pushes the edit on to the variables as well. Variables is only assigned in
            // ReportUpdated, so this needs a non-null Report to have been supplied.
            Variables.AcceptEdit();
        }


        /// <summary>
        ///     Get the associated Connection
        /// </summary>
        public Connection Connection => Report?.Connection;


        private HierarchyViewModel _selectedHierarchy;

        /// <summary>
        ///     Get/Set the currently selected Hierarchy view model
        /// </summary>
        public HierarchyViewModel SelectedHierarchy
        {
            get => _selectedHierarchy;
            set
            {
                // The handler is moved from the old hierarchy to the new one. This way only the
                // current selection forwards SelectionsChanged, and a hierarchy that is deselected
                // stops raising it through this view model.
                if (_selectedHierarchy != value)
                {
                    if (_selectedHierarchy != null)
                    {
                        _selectedHierarchy.SelectionsChanged -= OnHierarchySelectionsChanged;
                    }

                    _selectedHierarchy = value;

                    if (_selectedHierarchy != null)
                    {
                        _selectedHierarchy.SelectionsChanged += OnHierarchySelectionsChanged;
                    }

                    OnPropertyChanged(() => SelectedHierarchy);
                    // A hierarchy and a variable are never selected together. Choosing a hierarchy
                    // clears the variable, and that setter does not clear the hierarchy back
                    // because value is null.
                    if (value != null)
                    {
                        SelectedVariable = null;
                    }

                    // These properties are derived from the selection and have no setters of their
                    // own, so they are announced here.
                    OnPropertyChanged(() => IsVariableSelected);
                    OnPropertyChanged(() => SelectedItemCaption);
                    OnPropertyChanged(() => ValidatedSelectedHierarchy);
                    OnPropertyChanged(() => MissingRequiredVariablesCaption);
                }
            }
        }

        /// <summary>
        ///     The hierarchy selections have changed
        /// </summary>
        public event EventHandler HierarchySelectionsChanged;


        private void OnHierarchySelectionsChanged(object sender, EventArgs e)
        {
            // Forwards the event with the original sender, so listeners see which hierarchy
            // changed and not this view model.
            HierarchySelectionsChanged?.Invoke(sender, e);
        }

        /// <summary>
        ///     The validated selected hierarchy.
        ///     This will always be null when required variables are missing
        /// </summary>
        public HierarchyViewModel ValidatedSelectedHierarchy => ShowDimensionSelector? SelectedHierarchy: null;

        /// <summary>
        /// Lets callers look up an axis view model by the Axes enum, for example for FilterControl.
        /// </summary>
        private AxesAccessor _axes;

        public AxesAccessor AxisVMs => _axes;

        private AvailableHierarchiesViewModel _unused;

        /// <summary>
        ///     Gets or sets the AvailableHierarchiesViewModel representing the "unused" axis
        /// </summary>
        public AvailableHierarchiesViewModel Unused
        {
            get => _unused;
            private set
            {
                if (_unused != value)
                {
                    _unused = value;
                    OnPropertyChanged(() => Unused);
                }
            }
        }


        private AxisViewModel _rows;
        public AxisViewModel Rows
        {
            get => _rows;
            private set
            {
                if (_rows != value)
                {
                    _rows = value;
                    OnPropertyChanged(() => Rows);
                }
            }
        }

        private AxisViewModel _filters;

        public AxisViewModel Filters
        {
            get => _filters;
            private set
            {
                if (_filters != value)
                {
                    _filters = value;
                    OnPropertyChanged(() => Filters);
                }
            }
        }

        private AxisViewModel _columns;

        public AxisViewModel Columns
        {
            get => _columns;
            private set
            {
                if (_columns != value)
                {
                    _columns = value;
                    OnPropertyChanged(() => Columns);
                }
            }
        }

        private AxisViewModel _pages;

        public AxisViewModel Pages
        {
            get => _pages;
            private set
            {
                if (_pages != value)
                {
                    _pages = value;
                    OnPropertyChanged(() => Pages);
                }
            }
        }

        private AxisViewModel _sections;

        public AxisViewModel Sections
        {
            get => _sections;
            private set
            {
                if (_sections != value)
                {
                    _sections = value;
                    OnPropertyChanged(() => Sections);
                }
            }
        }

        private AxisViewModel _chapters;

        public AxisViewModel Chapters
        {
            get => _chapters;
            private set
            {
                if (_chapters != value)
                {
                    _chapters = value;
                    OnPropertyChanged(() => Chapters);
                }
            }
        }

        private AxisViewModel _axis5;

        public AxisViewModel Axis5
        {
            get => _axis5;
            private set
            {
                if (_axis5 != value)
                {
                    _axis5 = value;
                    OnPropertyChanged(() => Axis5);
                }
            }
        }


        private VariableViewModel _selectedVariable;

        /// <summary>
        ///     Gets or sets the currently selected Variable View Model
        /// </summary>
        public VariableViewModel SelectedVariable
        {
            get => _selectedVariable;
            set
            {
                if (_selectedVariable != value)
                {
                    _selectedVariable = value;
                    OnPropertyChanged(() => SelectedVariable);
                    // Selecting a variable clears the hierarchy and the selected item on every
                    // axis. This needs ReportUpdated to have built all the axes, or these lines
                    // throw a null reference.
                    if (value != null)
                    {
                        SelectedHierarchy = null;
                        Filters.SelectedItem = null;
                        Rows.SelectedItem = null;
                        Columns.SelectedItem = null;
                        Axis5.SelectedItem = null;
                        Chapters.SelectedItem = null;
                        Pages.SelectedItem = null;
                        Sections.SelectedItem = null;
                    }

                    OnPropertyChanged(() => IsVariableSelected);
                    OnPropertyChanged(() => SelectedItemCaption);
                    // Variable values may have changed while editing, so the required-variable
                    // state and the selector visibility are re-announced.
                    OnPropertyChanged(() => AreAllRequiredVariablesSet);
                    OnPropertyChanged(()=>ShowDimensionSelector);
                    OnPropertyChanged(() => MissingRequiredVariablesCaption);
                }
            }
        }

        /// <summary>
        ///     Returns the caption of the currently selected hierarchy or variable.
        /// </summary>
        public string SelectedItemCaption => IsVariableSelected ? SelectedVariable.Caption : SelectedHierarchy?.Caption;

        /// <summary>
        ///     Returns whether  SelectedVariable is not null
        /// </summary>
        public bool IsVariableSelected => SelectedVariable != null;

        /// <summary>
        ///     Returns whether the required variables are set
        /// </summary>
        public bool AreAllRequiredVariablesSet => SupportsVariables && VariablesRequiredToBeSet
            ? Variables.Variables.All(v => v.Variable.Value != null)
            : true;

        /// <summary>
        ///     Returns the caption listing remaining required variables
        /// </summary>
        public string MissingRequiredVariablesCaption => SupportsVariables && !IsVariableSelected
            ? this.GetString("RequiredParmsMissing") + string.Join(", ", Variables.Variables.Where(v => v.Variable.Value == null).Select(v => v.Name))
            : null;

        /// <summary>
        ///     Whether to display the dimension filter selector
        /// </summary>
        public bool ShowDimensionSelector => !IsVariableSelected && AreAllRequiredVariablesSet;

        /// <summary>
        ///     Hack in getting measure groups from the report
        /// </summary>
        public string[] VisibleMeasureGroups { get; set; }

        /// <summary>
        ///     Get the hierarchy model associated with each axis.  Helps FilterControl
        /// </summary>
        public class AxesAccessor
        {
            private ReportViewModel _rep;
            internal AxesAccessor(ReportViewModel rep)
            {
                _rep = rep;
            }

            /// <summary>
            /// Axes.Slicers maps to the Unused available-hierarchies view model. Any value not
            /// listed throws ArgumentOutOfRangeException.
            /// </summary>
            public AxisViewModel this[Axes axis]
            {
                get
                {
                    switch (axis)
                    {
                        case Axes.Filters:
                            return _rep.Filters;
                        case Axes.Columns:
                            return _rep.Columns;
                        case Axes.Rows:
                            return _rep.Rows;
                        case Axes.Pages:
                            return _rep.Pages;
                        case Axes.Unused:
                            return _rep.Unused;
                        case Axes.Sections:
                            return _rep.Sections;
                        case Axes.Chapters:
                            return _rep.Chapters;
                        case Axes.Axis5:
                            return _rep.Axis5;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }


        /// <summary>
        ///     Called when the Report has been changed
        /// </summary>
        public void ReportUpdated()
        {
            // Every axis view model is rebuilt from the report's current axes, so selections that
            // point at the old instances are cleared. A null Report leaves all the axes and
            // Variables unset.
            if (Report != null)
            {
                Unused = new AvailableHierarchiesViewModel(_ctx, Report.Axes[Axes.Unused], Report);
                Rows = new AxisViewModel(_ctx, Report.Axes[Axes.Rows], Report);
                Filters = new AxisViewModel(_ctx, Report.Axes[Axes.Filters], Report);
                Columns = new AxisViewModel(_ctx, Report.Axes[Axes.Columns], Report);
                Sections = new AxisViewModel(_ctx, Report.Axes[Axes.Sections], Report);
                Pages = new AxisViewModel(_ctx, Report.Axes[Axes.Pages], Report);
                Chapters = new AxisViewModel(_ctx, Report.Axes[Axes.Chapters], Report);
                Axis5 = new AxisViewModel(_ctx, Report.Axes[Axes.Axis5], Report);
                SelectedHierarchy = null;
                SelectedVariable = null;
                VisibleMeasureGroups = null;
                
                // Report.Connection is used here without a null check. A report without a
                // connection throws at this point.
                Variables = new VariablesViewModel(_ctx, Report.Connection, Report.Connection.Variables, true);
            }
        }


        public ICommand EditVariables { get; set; }


        /// <summary>
        ///     Edit the query variables
        /// </summary>
        internal protected bool? OnEditVariables()
        {
            // Returns the dialog result: true, false, or null when no result was given.
            return TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<IReportVariableEditor>(f => f.SetVariables(Report));
        }


        /// <summary>
        ///     Check whether the connection supports variables
        /// </summary>
        public bool SupportsVariables => Connection != null && (DataEngine.GetProviderSupportsProp(Connection, "VARIABLES") || Connection.Type == ConnectionType.Excel);


        /// <summary>
        ///     Check whether Variables are required in order to access data
        /// </summary>
        public bool VariablesRequiredToBeSet => Connection.Type == ConnectionType.Excel;

        /// <summary>
        ///     Check whether we should display variables within the filter box
        /// </summary>
        public bool ShowVariablesInFilters => SupportsVariables && VariablesRequiredToBeSet;


        /// <summary>
        ///     Whether the connection supports Database Views
        /// </summary>
        public bool SupportsViews => Connection != null && DataEngine.GetProviderSupportsProp(Connection, "VIEWS");


        /// <summary>
        ///     Viewmodel accessing the variables
        /// </summary>
        public VariablesViewModel Variables { get; private set; }


        public ICommand EditSubCube { get; set; }


        /// <summary>
        ///     Edit the sub cube
        /// </summary>
        protected bool? OnEditSubCube()
        {
            return TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<ISubCubeEditor>(f => f.SetOlapContext(Report));
        }


        public ICommand PickView { get; private set; }

        /// <summary>
        ///     Pick a cube view
        /// </summary>
        protected bool? OnPickView()
        {
            string selectedView = null;
            bool linkToView = false;
            // The Vue picker is used for Vue connections unless Shift is the only modifier key
            // held. Shift forces the generic picker.
            var toReturn = FormExtensions.ShowDialog<ICubeViewPicker, IVueCubeViewPicker>(
                Report.Connection.Type == ConnectionType.Dorrilia && System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift,
                f => f.SetOlapContext(Report.Connection),
                f =>
                {
                    selectedView = f.SelectedView;
                    linkToView = f.LinkToView;
                });
            // A null or false dialog result leaves the report untouched and skips ReportUpdated.
            if (toReturn.GetValueOrDefault())
            {
                // A null selected view detaches the report from any view.
                if (selectedView == null)
                {
                    Report.View = null;
                }
                else
                {
                    Report newReport = DataEngine.BuildReport(Connection, selectedView, linkToView);
                    // The view is applied before the workbook connection is updated and the report
                    // is rebuilt, so both of those steps work from the new definition.
                    ApplyViewToReport(newReport);

                    //call UpdateConnection on the owning Range in Excel,
                    // and then call  DataEngine.RebuildReport
                    Workbook.UpdateConnection(Report);
                    DataEngine.RebuildReport(Report);
                }
                // Runs after either branch so the axis view models match the changed report.
                ReportUpdated();
            }
            return toReturn;
        }

        /// <summary>
        /// Takes over the definition of a report built for a view (or a fresh default report), so
        /// the report object that the workbook and the axes hold stays the same.
        /// </summary>
        internal void ApplyViewToReport(Report newReport)
        {
            using (new TalmeVio.Xml.Serialization.UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
            {
                Report.Xml = newReport.Xml;
            }
        }
    }
}
