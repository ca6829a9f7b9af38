/*
 * Backs the panel that edits one hierarchy (a Dimension): it holds the dimension plus the
 * connection and report it belongs to, and exposes child view models for member selections, member
 * properties and advanced set functions. Each child getter re-points its child at the current
 * Dimension when read, rather than when Hierarchy is set. Setting Report sets Connection, which
 * pushes the connection into the selection and properties views. Most flags forward to
 * MemberSelections; the aggregate function, single-member filtering, drill direction and
 * hierarchize wrapping are written straight to the Dimension. Hierarchy and aggregate changes
 * raise SelectionsChanged.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.Forms;
using Microsoft.Win32;
using System.Windows;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class HierarchyViewModel : ViewModelBase, IZoomable, INotifyPropertyChanged
    {
        /// <summary>
        /// The child view models are reached through lazy getters below, which bring them in line
        /// with Hierarchy on every read.
        /// </summary>
        private MemberSelectionControlViewModel _memberSelections;
        private MemberPropertiesListViewModel _memberProperties;
        private AdvancedMemberSelectionsViewModel _advancedMemberSelections;

        private Data.Connection _connection;
        private Data.ReportDefinition.Report _report;
        private Dimension _hierarchy;

        private bool _canEditSelections;
        private bool _showMemberPropertiesTab;
        private bool _showAdvancedTab;
        private bool _toolbarShowsSearchOnly;
        private string _openTreeToMember;
        private bool _forceSingleMembersOnly;
        private bool _isZoomed;
        private string _displayProperty;

        public MemberSelectionControlViewModel MemberSelections
        {
            get
            {
                // This needs to be set up with the initial selected member, but to do that we need to look at the report
                // which isn't set initially.
                if (_memberSelections.Hierarchy != Hierarchy?.UniqueName)
                {
                    _memberSelections.Hierarchy = Hierarchy?.UniqueName;
                    _memberSelections.SelectedMembers.MemberSelections = Hierarchy?.MemberSelections;
                    // Single-member mode in the child needs both the filters axis and the
                    // hierarchy's SingleMembers flag.
                    _memberSelections.SingleMembersOnly = SingleMembersOnlyEnabled && Hierarchy.SingleMembers;
                }

                return _memberSelections;
            }
        }

        public bool ShowRefreshCheckbox { get; set; }

        public MemberPropertiesListViewModel MemberProperties
        {
            get
            {
                // Here the comparison is by reference, so another Dimension object with the same
                // name still triggers a new SetContext.
                if (_memberProperties.Hierarchy != Hierarchy)
                {
                    _memberProperties.SetContext(Connection, Hierarchy);
                }

                return _memberProperties;
            }
        }

        public AdvancedMemberSelectionsViewModel AdvancedMemberSelections
        {
            get
            {
                // Only the Dimension reference is updated; the report and context of this child
                // are set separately through Report and ReportContext.
                if(_advancedMemberSelections.Dimension != Hierarchy)
                {
                    _advancedMemberSelections.Dimension = Hierarchy;
                }

                return _advancedMemberSelections;
            }
        }

        public Data.Connection Connection
        {
            get => _connection;
            set
            {
                if (_connection != value)
                {
                    // Reading MemberSelections first re-syncs it with the current hierarchy; then
                    // the same connection is stored both here and in the child.
                    _connection = MemberSelections.Connection = value;

                    MemberProperties.SetContext(Connection, Hierarchy);

                    OnPropertyChanged(nameof(Connection));
                    // CanShowAdvancedTab is computed from Connection, so its change is raised
                    // here.
                    OnPropertyChanged(nameof(CanShowAdvancedTab));
                }
            }
        }

        public Data.ReportDefinition.Report Report
        {
            get => _report;
            set
            {
                if (_report != value)
                {
                    // A null report also clears Connection, through the Connection setter, which
                    // raises its own events only if the value changes.
                    _report = AdvancedMemberSelections.Report = value;

                    Connection = _report?.Connection;

                    OnPropertyChanged(nameof(Report));
                }
            }
        }

        public ReportContext ReportContext
        {
            get => AdvancedMemberSelections.ReportContext;
            set => AdvancedMemberSelections.ReportContext = value;
        }

        public Dimension Hierarchy
        {
            get => _hierarchy;
            set
            {
                if (_hierarchy != value)
                {
                    // The child views are not touched here; each picks up the new hierarchy the
                    // next time its getter is read.
                    _hierarchy = value;

                    OnPropertyChanged(nameof(Hierarchy));
                    // Caption and SelectedAggregateType are derived from Hierarchy, so their
                    // bindings are refreshed too.
                    OnPropertyChanged(nameof(Caption));
                    OnPropertyChanged(nameof(SelectedAggregateType));

                    OnSelectionsChanged();
                }
            }
        }
 
        public string Caption => Hierarchy?.Caption;
        
        public bool CanEditSelections
        {
            get => _canEditSelections;
            set
            {
                if (_canEditSelections != value)
                {
                    _canEditSelections = value;
                    OnPropertyChanged(nameof(CanEditSelections));
                }
            }
        }

        /// <summary>
        /// The list is built once per instance, and DAX and None are left out, so neither can be
        /// chosen in the dropdown.
        /// </summary>
        public List<EnumViewModelHelper.EnumDropDownItemViewModel<AggregateTypes>> AllowedAggregateTypes { get; } =
            EnumViewModelHelper.CreateEnumCollection<AggregateTypes>().Where(
                c => c.Value != AggregateTypes.DAX
                     && c.Value != AggregateTypes.None).ToList();

        public EnumViewModelHelper.EnumDropDownItemViewModel<AggregateTypes> SelectedAggregateType
        {
            get
            {
                if (Hierarchy != null)
                {
                    // With no hierarchy the dropdown gets null; otherwise the helper is given the
                    // hierarchy's current aggregate function to pick the matching entry.
                    return EnumViewModelHelper.SetSelectedItem(AllowedAggregateTypes, Hierarchy.AggregateFunction);
                }

                return null;
            }

            set
            {
                // The new value is written straight to the Dimension, and SelectionsChanged fires
                // so listeners treat an aggregate change like a selection change.
                if (!Hierarchy.AggregateFunction.Equals(value.Value))
                {
                    Hierarchy.AggregateFunction = value.Value;
                    OnPropertyChanged(nameof(SelectedAggregateType));
                    OnSelectionsChanged();
                }
            }
        }

        /// <summary>
        /// For example, with the properties tab off and the advanced tab on, the tab is still
        /// hidden when the connection supports neither set functions nor formula calculations.
        /// </summary>
        public bool ShowMembersTab => ShowMemberPropertiesTab || (ShowAdvancedTab && CanShowAdvancedTab);

        private bool CanHaveMemberProperties
        {
            get
            {
                // With no report there is nothing to check, so the properties tab is allowed;
                // otherwise the report's connection decides.
                if (Report == null)
                {
                    return true;
                }

                // Some datasources don't support the "visible" feature which is needed for properties.
                return DatabaseCapabilities.Enabled(DataEngine, Report.Connection, DatabaseCapabilities.Capabilities.MemberProperties);
            }
        }

        public bool ShowMemberPropertiesTab
        {
            // The stored flag and the capability check must both hold, but change events are
            // raised only when the stored flag changes.
            get => _showMemberPropertiesTab && CanHaveMemberProperties;
            set
            {
                if (_showMemberPropertiesTab != value)
                {
                    _showMemberPropertiesTab = value;
                    OnPropertyChanged(nameof(ShowMemberPropertiesTab));
                    OnPropertyChanged(nameof(ShowMembersTab));
                }
            }
        }

        public bool ShowAdvancedTab
        {
            get => _showAdvancedTab;
            set
            {
                if (_showAdvancedTab != value)
                {
                    _showAdvancedTab = value;
                    OnPropertyChanged(nameof(ShowAdvancedTab));
                    OnPropertyChanged(nameof(ShowMembersTab));
                }
            }
        }

        /// <summary>
        /// Either capability is enough; the check uses this view model's Connection, not the
        /// report's.
        /// </summary>
        public bool CanShowAdvancedTab
            => DatabaseCapabilities.Enabled(DataEngine, Connection, DatabaseCapabilities.Capabilities.SetFunctionsOnDimension)
               || DatabaseCapabilities.Enabled(DataEngine, Connection, DatabaseCapabilities.Capabilities.FormulaCalculations);

        public bool ToolbarShowsSearchOnly
        {
            get => _toolbarShowsSearchOnly;
            set
            {
                if (_toolbarShowsSearchOnly != value)
                {
                    _toolbarShowsSearchOnly = value;
                    OnPropertyChanged(nameof(ToolbarShowsSearchOnly));
                }
            }
        }

        public string OpenTreeToMember
        {
            get => _openTreeToMember;
            set => CompareAndUpdate(ref _openTreeToMember, value);
        }
        
        public bool AllowMicrochartSelection
        {
            get => MemberSelections.AllowMicrochartSelection;
            set => MemberSelections.AllowMicrochartSelection = value;
        }

        public bool GroupPropertiesByName
        {
            get => MemberProperties.GroupPropertiesByName;
            set => MemberProperties.GroupPropertiesByName = value;
        }

        public bool MemberSelectionsOnly
        {
            get => MemberSelections.MemberSelectionsOnly;
            set
            {
                if (MemberSelections.MemberSelectionsOnly != value)
                {
                    MemberSelections.MemberSelectionsOnly = value;
                    // Switching this on sets LevelsView to false, and the LevelsView setter writes
                    // that value to Settings. Switching it off restores the levels setting for the
                    // current kind of tree.
                    LevelsView = !MemberSelectionsOnly && (DisplayMembersAsMeasuresTree ? Settings.ShowLevelsInMeasureTree : Settings.ShowLevelsInMemberTree);
                }
            }
        }

        public bool CanUserPickRange
        {
            get => MemberSelections.CanUserPickRange;
            set => MemberSelections.CanUserPickRange = value;
        }

        public bool CanUserPickSlicer
        {
            get => MemberSelections.CanUserPickSlicer;
            set => MemberSelections.CanUserPickSlicer = value;
        }

        public bool ShowMeasureNumberFormatting
        {
            get => MemberSelections.ShowMeasureNumberFormatting;
            set => MemberSelections.ShowMeasureNumberFormatting = value;
        }

        public bool AllowKpiCharts
        {
            get => MemberSelections.AllowKpiCharts;
            set => MemberSelections.AllowKpiCharts = value;
        }

        public DimensionSlicer ExcludedSlicer
        {
            get => MemberSelections.ExcludedSlicer;
            set => MemberSelections.ExcludedSlicer = value;
        }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            MemberSelections.TreeView.SetVisibleMeasureGroups(visibleMeasureGroups);
        }
        public IReadOnlyList<string> VisibleMeasureGroups => MemberSelections.TreeView.VisibleMeasureGroups;

        public void SetLimitedMembersForSlicer(DimensionSlicer slicer, IEnumerable<OlapNode> slicerMembers)
        {
            MemberSelections.SetLimitedMembersForSlicer(slicer, slicerMembers);
        }

        public bool DisplayMembersAsMeasuresTree => MemberSelections.DisplayMembersAsMeasuresTree;

        public bool LevelsView
        {
            get => MemberSelections.ShowLevels;
            set
            {
                if (MemberSelections.ShowLevels != value)
                {
                    // The tree change and the settings write both happen inside the tree view's
                    // suspension scope; the change notification is raised after that scope ends.
                    using (MemberSelections.TreeView.SuspendTreeViewUpdate())
                    {
                        // Set the show member level thing.
                        MemberSelections.ShowLevels = value;

                        // Save the current setting in the settings file.
                        if (DisplayMembersAsMeasuresTree)
                        {
                            Settings.ShowLevelsInMeasureTree = value;
                        }
                        else
                        {
                            Settings.ShowLevelsInMemberTree = value;
                        }
                    }

                    OnPropertyChanged(nameof(LevelsView));
                }
            }
        }

        public bool SingleMembersOnly
        {
            // Forcing wins; otherwise the hierarchy's SingleMembers flag decides, and false is
            // used when there is no hierarchy.
            get => ForceSingleMembersOnly || (Hierarchy?.SingleMembers ?? false);
            set
            {
                SetSingleMembersOnly(value);
                OnPropertyChanged(nameof(SingleMembersOnly));
            }
        }

        private void SetSingleMembersOnly(bool value, bool force = false)
        {
            // Without force nothing happens when the value already matches the computed
            // SingleMembersOnly.
            if (SingleMembersOnly != value || force)
            {
                if (Hierarchy != null)
                {
                    Hierarchy.SingleMembersOnFilters = value;
                }

                // Because && binds tighter than ||, this reads SingleMembersOnly || (force &&
                // value). When ForceSingleMembersOnly calls with (true, true), the force field is
                // still false, so the second part is what switches the child on.
                MemberSelections.SingleMembersOnly = SingleMembersOnly || force && value;

                // When single mode is on and several members are selected, only the first remains,
                // e.g. three selections become one.
                if (MemberSelections.SingleMembersOnly && MemberSelections.SelectedMembers.Selections.Count > 1)
                {
                    // Keep the first one, remove the rest.
                    SelectedMemberViewModel sel = MemberSelections.SelectedMembers.Selections.First();
                    MemberSelections.SelectedMembers.Clear();
                    MemberSelections.SelectedMembers.Selections.Add(sel);
                }
            }
        }

        /// <summary>
        /// This is false whenever the hierarchy, its Dimensions, or their Axis is null.
        /// </summary>
        public bool SingleMembersOnlyEnabled => Hierarchy?.Dimensions?.Axis?.ID == Axes.Filters;

        public bool ForceSingleMembersOnly
        {
            get => _forceSingleMembersOnly;
            set
            {
                if (_forceSingleMembersOnly != value)
                {
                    // Turning forcing on trims the selections before the flag is stored; turning
                    // it off leaves the hierarchy and child settings as they are.
                    if (value)
                    {
                        SetSingleMembersOnly(true, true);
                    }

                    _forceSingleMembersOnly = value;
                    OnPropertyChanged(nameof(ForceSingleMembersOnly));
                }
            }
        }

        public bool AccountStyleDrilling
        {
            get => Hierarchy.DrillHierarchyReversed;
            set
            {
                if (Hierarchy.DrillHierarchyReversed != value)
                {
                    Hierarchy.DrillHierarchyReversed = value;
                    OnPropertyChanged(nameof(AccountStyleDrilling));
                }
            }
        }

        public bool HierarchizeMode
        {
            // Only top-level set functions are checked; a Hierarchize nested inside another
            // function does not count.
            get => Hierarchy.SetFunctions.OfType<Sorting>().Any(s => s.Type == SortingType.Hierarchize);
            set
            {
                if (HierarchizeMode != value)
                {
                    // If we want hierarchize ON
                    if (value)
                    {
                        // Create an hierarchize function and move all the otehr functions inside it
                        var hier = new Sorting { Type = SortingType.Hierarchize };
                        // Wrapping moves every existing function inside the new one, e.g.
                        // [TopCount, Filter] becomes [Hierarchize[TopCount, Filter]].
                        hier.SetFunctions.AddRange(Hierarchy.SetFunctions);
                        Hierarchy.SetFunctions.Clear();
                        Hierarchy.SetFunctions.Add(hier);
                    }
                    else
                    {
                        // Try to find a Hierarchize
                        var hier = Hierarchy.SetFunctions.OfType<Sorting>().FirstOrDefault(s => s.Type == SortingType.Hierarchize);
                        // Get rid of the function and put all its children back in the parent with it
                        if (hier != null)
                        {
                            // Unwrapping removes the first top-level Hierarchize and appends its
                            // children after the remaining functions, so [Hierarchize[A, B], C]
                            // becomes [C, A, B].
                            Hierarchy.SetFunctions.Remove(hier);
                            Hierarchy.SetFunctions.AddRange(hier.SetFunctions);
                        }
                    }
                    
                    // Update preview...
                    AdvancedMemberSelections.Refresh();

                    OnPropertyChanged(nameof(HierarchizeMode));
                }
            }
        }

        public ICommand ShowHierarchyInformation { get; }

        private void OnShowHierarchyInformation()
        {
            // The dialog receives the current connection and hierarchy at the moment the command
            // runs.
            FormExtensions.ShowDialog<IHierarchyInformationView>(f => { f.SetContext(Connection, Hierarchy); });
        }

        public bool IsZoomed
        {
            get => _isZoomed;
            set
            {
                if (_isZoomed != value)
                {
                    _isZoomed = value;
                    OnPropertyChanged(nameof(IsZoomed));
                }
            }
        }

        public ICommand ToggleZoom { get; }

        public event EventHandler SelectionsChanged;

        private void OnSelectionsChanged()
        {
            SelectionsChanged?.Invoke(this, EventArgs.Empty);
        }

        public string DisplayProperty
        {
            get => _displayProperty;
            set => CompareAndUpdate(ref _displayProperty, value);
        }

        public ICommand ClearSelections { get; }

        private void OnClearSelections()
        {
            // Clearing removes both the selected members and any drill state on the hierarchy.
            MemberSelections.Clear();
            Hierarchy.ClearDrills();
        }

        public ICommand OpenMemberList { get; }

        private void CheckSelectionsAreValid()
        {
            var invalid = new List<MemberSelection>();
            // Custom and microchart selections are not checked; every other selection is looked up
            // through its member's HIERARCHY_UNIQUE_NAME property.
            foreach (var sel in Hierarchy?.MemberSelections)
            {
                if (!sel.IsCustom && !sel.IsMicroChart)
                {
                    try
                    {
                        // Get the back dimension for this one
                        // MemberSelection is very flexible and allows you to have anything mixed and matched
                        string dim = DataEngine.GetMemberProp(Connection, sel.Item.UniqueName, "HIERARCHY_UNIQUE_NAME");

                        // Since it's not the same dimension it's invalid, stick it in the bin
                        if (dim != Hierarchy.UniqueName)
                        {
                            invalid.Add(sel);
                        }
                    }
                    catch
                    {
                        // We get an exception if the item we are asking about doesn't exist
                        invalid.Add(sel);
                    }
                }
            }

            // Invalid selections are collected first and removed after the loop, so
            // MemberSelections is not changed while it is enumerated. The message lists their
            // unique names one per line.
            if (invalid.Any())
            {
                // Show a critical message
                FormExtensions.MessageBox(string.Format(TextResources.GetString("invalidMembersLoadedFormat"), string.Join("\r\n", invalid.Select(sel => sel.Item.UniqueName))));
                // Remove the invalids
                invalid.ForEach(sel => Hierarchy?.MemberSelections.Remove(sel));
            }
        }

        private void RebuildDimensionAndUpdateControls()
        {
            // The dimension is rebuilt first so the refreshed selection and advanced views read
            // the rebuilt data.
            DataEngine.RebuildDimension(Connection, Hierarchy);

            // Really need a refresh internally in these controls
            MemberSelections.SelectedMembers.Refresh();
            AdvancedMemberSelections.Refresh();
        }

        public ICommand SaveMemberList { get; }

        private void OnSaveMemberList()
        {
            // The filter offers XML files first and all files second, each label taken from the
            // text resources.
            var dg = new SaveFileDialog
            {
                Filter =
                    TextResources.GetString("fileDialogXmlFiles") + "|*.xml|" +
                    TextResources.GetString("fileDialogAllFiles") + "|*.*"
            };

            // ShowDialog returns a nullable bool, so the file is saved only when the user
            // confirms; cancel or null saves nothing.
            if (dg.ShowDialog() == true)
            {
                Hierarchy.MemberSelections.SaveXml(dg.FileName);
            }
        }
    }
}
