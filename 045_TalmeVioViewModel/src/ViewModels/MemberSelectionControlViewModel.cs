using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.ViewModels
{
    public class MemberSelectionControlViewModel : ViewModelBase
    {
        #region Member selections - SELECTED MEMBERS, SLICER SELECTION, TREE VIEW

        /// <summary>
        /// The selected members of this list.
        /// </summary>
        public SelectedMembersViewModel SelectedMembers { get; } = new SelectedMembersViewModel();

        /// <summary>
        /// The slicer selection.
        /// </summary>
        public SlicerSelectionViewModel SlicerSelection { get; } = new SlicerSelectionViewModel();

        /// <summary>
        /// The tree view.
        /// </summary>
        private readonly HierarchyTreeViewModel _treeView = new HierarchyTreeViewModel();

        public MemberSelectionControlViewModel()
        {
            // The range picker reports chosen ranges through AddSelectedRange. Adding still checks
            // CanUserPickRange at call time.
            RangePicker = new StringRangeViewModel(Context, null, false, AddSelectedRange, false);
            TreeView.NodeDoubleClicked += (s, node) => SelectedMembers.AddNode(node);

            AllowSelectedMemberDropdown = true;
            AddSelectedSlicerCommand = new RelayCommand(_ => AddSelectedSlicer(), _ => SlicerSelection.SelectedDimensionSlicer != null);
            // Levels and measures can be added as well as members, so these two commands accept
            // either kind of selection.
            SelectMembersCommand = new RelayCommand(_ => SelectMembers(), _ => IsEnabled && (HasTreeMemberSelections || HasTreeLevelOrKpiSelections));
            ClearAndSelectMembersCommand = new RelayCommand(_ => ClearAndSelectMembers(), _ => IsEnabled && (HasTreeMemberSelections || HasTreeLevelOrKpiSelections));
            // A group or named set needs at least two members, plus either session calculations or
            // WITH calculations.
            GroupMembersCommand = new RelayCommand(_ => GroupMembers(), _ => IsEnabled && HasMultipleTreeMemberSelections && (CanCreateSessionCalcs || CanCreateWithCalcs));
            CreateNamedSetCommand = new RelayCommand(_ => CreateNamedSet(), _ => IsEnabled && HasMultipleTreeMemberSelections && (CanCreateSessionCalcs || CanCreateWithCalcs));
            // Measure calculations need session calculation support; WITH calculations are not
            // enough.
            CreateMeasureCalcCommand = new RelayCommand(_ => CreateMeasureCalc(), _ => IsEnabled && HasOneTreeMemberSelection && CanCreateSessionCalcs);
            AliasMemberCommand = new RelayCommand(_ => AliasMember(), _ => IsEnabled && HasOneTreeMemberSelection);
            CreateMemberCommand = new RelayCommand(_ => CreateMember(), _ => IsEnabled && HasOneTreeMemberSelection);
            MoveMemberCommand = new RelayCommand(_ => MoveMember(), _ => IsEnabled && HasOneTreeMemberSelection);
            DeleteMemberCommand = new RelayCommand(_ => DeleteMember(), _ => IsEnabled && HasOneTreeMemberSelection);
            // FindNext and FindPrevious depend on the flags and position that OnFind and
            // ShowSearchPos maintain.
            Find = new RelayCommand(_ => OnFind(), _ => Hierarchy != null && string.IsNullOrEmpty(SearchText) == false);
            FindNext = new RelayCommand(_ => OnFindNext(), _ => _allowFindNext && _searchResults != null && _currentSearchPosition < _searchResults.Count);
            FindPrevious = new RelayCommand(_ => OnFindPrevious(), _ => _allowFindPrevious && _currentSearchPosition > 0);
            AdvancedSearch = new RelayCommand(_ => OnAdvancedSearch(), _ => Hierarchy != null);
        }

        /// <summary>
        /// Input String range picker.
        /// </summary>
        public StringRangeViewModel RangePicker { get; }

        /// <summary>
        /// The tree view.
        /// </summary>
        public HierarchyTreeViewModel TreeView
        {
            // Keeps the tree in step with Hierarchy on every read, because the Hierarchy setter
            // updates SelectedMembers and SlicerSelection but not the tree.
            get
            {
                if (_treeView.Hierarchy != Hierarchy)
                    _treeView.Hierarchy = Hierarchy;
                return _treeView;
            }
        }

        /// <summary>The OLAP data connection to the source hierarchy.</summary>
        public Connection Connection
        {
            get { return TreeView.Connection; }
            set
            {
                if (TreeView.Connection != value)
                {
                    // The tree and the selected members must share a connection. Dependent
                    // properties are raised because they are computed from it.
                    SelectedMembers.Connection = TreeView.Connection = value;
                    OnPropertyChanged("Connection");
                    OnPropertyChanged("IsEnabled");
                    OnPropertyChanged("CanCreateSessionCalcs");
                    OnPropertyChanged("CanCreateWithCalcs");
                    OnPropertyChanged("CanCreateMembers");
                    OnPropertyChanged("DisplayMembersAsMeasuresTree");
                }
            }
        }

        /// <summary>The unique name of the OLAP hierarchy to select from.</summary>
        public string Hierarchy
        {
            get { return SelectedMembers.Hierarchy; }
            set
            {
                if (SelectedMembers.Hierarchy != value)
                {
                    // The slicer picker is updated before the selection list so both refer to the
                    // new hierarchy when the change is announced.
                    SlicerSelection.CubeHierarchy = value;
                    SelectedMembers.Hierarchy = value;
                    OnPropertyChanged("Hierarchy");
                    OnPropertyChanged("IsEnabled");
                    OnPropertyChanged("DisplayMembersAsMeasuresTree");
                }
            }
        }

        /// <summary>
        /// Wraps the item in a view model that uses the current connection, hierarchy and display
        /// options, so set those options before adding.
        /// </summary>
        private void AddSelectionItem(SelectionItem item)
        {
            var proxyItem = new SelectedMemberViewModel();
            proxyItem.SetContext(Connection, Hierarchy, new MemberSelection(item), AllowMicrochartSelection,
                ShowMeasureNumberFormatting, AllowKpiCharts, AllowSelectedMemberDropdown);
            SelectedMembers.Selections.Add(proxyItem);
        }

        /// <summary>
        /// Referenced as callback by a StringRangeViewModel for the rangePicker. 
        /// </summary>
        private void AddSelectedRange(IVariable v)
        {
            // The picker callback still runs when range picking is off, so the check is made here.
            if (!CanUserPickRange)
                return;
            if (v is StringRangeVariable srv)
                AddSelectionItem(new RangeSelectionItem(srv.Range));
        }

        /// <summary>
        /// Callback for command selecting a slicer range.
        /// </summary>
        public ICommand AddSelectedSlicerCommand { get; }
        private void AddSelectedSlicer()
        {
            if (!CanUserPickSlicer || SlicerSelection.SelectedDimensionSlicer == null)
                return;

            AddSelectionItem(new DimensionSlicerSelectionItem(Workbook, SlicerSelection.SelectedDimensionSlicer));
        }

        /// <summary>
        /// Whether the control or functions enables the user to manually select a range of members.
        /// </summary>
        private bool _canUserPickRange = true;
        /// <summary>
        /// Whether the control or functions enables the user to manually select a range of members.
        /// </summary>
        public bool CanUserPickRange
        {
            get { return _canUserPickRange; }
            set
            {
                if (_canUserPickRange != value)
                {
                    _canUserPickRange = value;
                    OnPropertyChanged("CanUserPickRange");
                }
            }
        }

        /// <summary>
        /// Whether the control or functions enables the user to manually select a member from a slicer.
        /// </summary>
        private bool _canUserPickSlicer = true;
        /// <summary>
        /// Whether the control or functions enables the user to manually select a member from a slicer.
        /// </summary>
        public bool CanUserPickSlicer
        {
            get { return _canUserPickSlicer; }
            set
            {
                if (_canUserPickSlicer != value)
                {
                    _canUserPickSlicer = value;
                    OnPropertyChanged("CanUserPickSlicer");
                }
            }
        }

        /// <summary>Whether to display and allow selection from selected member dropdown buttons.</summary>
        public bool AllowSelectedMemberDropdown
        {
            get { return SelectedMembers.AllowMemberDropdown; }
            set
            {
                if (SelectedMembers.AllowMemberDropdown != value)
                {
                    SelectedMembers.AllowMemberDropdown = value;
                    OnPropertyChanged("AllowSelectedMemberDropdown");
                }
            }
        }

        /// <summary>Whether to display and allow selection of microcharts within the member drop-down.</summary>
        public bool AllowMicrochartSelection
        {
            get { return SelectedMembers.AllowMicrochartSelection; }
            set
            {
                if (SelectedMembers.AllowMicrochartSelection != value)
                {
                    SelectedMembers.AllowMicrochartSelection = value;
                    OnPropertyChanged("AllowMicrochartSelection");
                }
            }
        }

        /// <summary>Whether to display and allow selection of Measure number formatting options within the member drop-down.</summary>
        public bool ShowMeasureNumberFormatting
        {
            get { return SelectedMembers.ShowMeasureNumberFormatting; }
            set
            {
                if (SelectedMembers.ShowMeasureNumberFormatting != value)
                {
                    SelectedMembers.ShowMeasureNumberFormatting = value;
                    OnPropertyChanged("ShowMeasureNumberFormatting");
                }
            }
        }

        /// <summary>Whether to display and allow selection of KPI charts within the member drop-down.</summary>
        public bool AllowKpiCharts
        {
            get { return SelectedMembers.AllowKpiCharts; }
            set
            {
                if (SelectedMembers.AllowKpiCharts != value)
                {
                    SelectedMembers.AllowKpiCharts = value;
                    OnPropertyChanged("AllowKpiCharts");
                }
            }
        }

        /// <summary>Allow the user only to select individual members.</summary>
        public bool SingleMembersOnly
        {
            get { return SelectedMembers.SingleMembersOnly; }
            set
            {
                if (SelectedMembers.SingleMembersOnly != value)
                {
                    SelectedMembers.SingleMembersOnly = value;
                    OnPropertyChanged("SingleMembersOnly");
                }
            }
        }

        /// <summary>Allow the user to select member only, not calculation defintions.</summary>
        public bool MemberSelectionsOnly
        {
            get { return SelectedMembers.MemberSelectionsOnly; }
            set
            {
                if (SelectedMembers.MemberSelectionsOnly != value)
                {
                    SelectedMembers.MemberSelectionsOnly = value;
                    OnPropertyChanged("MemberSelectionsOnly");
                }
            }
        }

        /// <summary>
        /// Indicates whether levels should be shown in the tree view.
        /// </summary>
        public bool ShowLevels
        {
            get { return TreeView.HierarchiesShowLevels; }
            set
            {
                // Levels and members are shown as exclusive modes. Turning levels on hides
                // members, and turning them off shows members.
                TreeView.HierarchiesShowLevels = value;
                TreeView.HierarchiesShowMembers = !value;
            }
        }

        /// <summary>
        /// No member from this slicer can be chosen.
        /// </summary>
        public TalmeVio.Model.DimensionSlicer ExcludedSlicer
        {
            get { return SlicerSelection.ExcludedSlicer; }
            set { SlicerSelection.ExcludedSlicer = value; }
        }

        /// <summary>
        /// Whether the control within the forms is in a state where it can make things happen.
        /// </summary>
        public bool IsEnabled
        {
            // Commands, search and the capability checks all require both a connection and a
            // hierarchy.
            get { return Connection != null && Hierarchy != null; }
        }

        /// <summary>
        /// Clear all members which are currently selected.
        /// </summary>
        public void Clear()
        {
            SelectedMembers.Clear();
        }

        /// <summary>
        /// Show the selected members horizontally.
        /// </summary>
        private bool _showSelectionsHorizontally = true;
        /// <summary>
        /// Show the selected members horizontally.
        /// </summary>
        public bool ShowSelectionsHorizontally
        {
            get { return _showSelectionsHorizontally; }
            set
            {
                if (_showSelectionsHorizontally != value)
                {
                    _showSelectionsHorizontally = value;
                    OnPropertyChanged("ShowSelectionsHorizontally");
                }
            }
        }

        /// <summary>
        /// Callback for command selecting a member or range.
        /// </summary>
        public ICommand SelectMembersCommand { get; }
        /// <summary>
        /// Callback for command selecting a member or range.
        /// </summary>
        public ICommand ClearAndSelectMembersCommand { get; }

        /// <summary>
        /// Callback for command grouping the tree based on selection.
        /// </summary>
        public ICommand GroupMembersCommand { get; }

        /// <summary>
        /// Callback for command creating named sets from the selected members/ranges.
        /// </summary>
        public ICommand CreateNamedSetCommand { get; }

        /// <summary>
        /// Callback for command creating a measure calculation from the selected member.
        /// </summary>
        public ICommand CreateMeasureCalcCommand { get; }

        /// <summary>
        /// Callback for command aliasing a member.
        /// </summary>
        public ICommand AliasMemberCommand { get; }

        /// <summary>
        /// Callback for command creating a member.
        /// </summary>
        public ICommand CreateMemberCommand { get; }

        /// <summary>
        /// Callback for command moving a member.
        /// </summary>
        public ICommand MoveMemberCommand { get; }

        /// <summary>
        /// Callback for command deleting a member.
        /// </summary>
        public ICommand DeleteMemberCommand { get; }

        /// <summary>
        /// Whether we are able to create named sets 
        /// </summary>
        public bool CanCreateSessionCalcs
        {
            get { return DatabaseCapabilities.Enabled(DataEngine, Connection, DatabaseCapabilities.Capabilities.MultidimensionalNamedSets); }
        }

        /// <summary>
        /// Whether we are able to create WITH calcs 
        /// </summary>
        public bool CanCreateWithCalcs
        {
            get { return DatabaseCapabilities.Enabled(DataEngine, Connection, DatabaseCapabilities.Capabilities.WithMembersSessionCalculations); }
        }

        /// <summary>
        /// Whether we are able to create a member 
        /// </summary>
        public bool CanCreateMembers
        {
            get { return DatabaseCapabilities.Enabled(DataEngine, Connection, DatabaseCapabilities.Capabilities.WritebackAllocationMethod); }
        }

        #endregion

        #region Realtime commands

        /// <summary>
        /// Gets the selected nodes.
        /// </summary>
        private IEnumerable<IOlapNode> GetSelectedTreeNodes()
        { return TreeView.SelectedItems.OfType<IOlapNode>(); }

        /// <summary>
        /// Gets the selected members.
        /// </summary>
        private IEnumerable<IOlapNode> GetSelectedTreeMembers()
        { return GetSelectedTreeNodes().Where(n => n.Type == OlapObjectType.Member || n.Type == OlapObjectType.Kpi); }

        /// <summary>
        /// Whether any members are selected in the tree.
        /// </summary>
        private bool HasTreeMemberSelections { get { return GetSelectedTreeMembers().Any(); } }

        /// <summary>
        /// Whether a single member is selected in the tree.
        /// </summary>
        private bool HasOneTreeMemberSelection { get { return GetSelectedTreeMembers().Count() == 1; } }

        /// <summary>
        /// Whether multiple members are selected in the tree.
        /// </summary>
        private bool HasMultipleTreeMemberSelections { get { return GetSelectedTreeMembers().Count() > 1; } }

        /// <summary>
        /// Gets the selected levels.
        /// </summary>
        private IEnumerable<IOlapNode> GetSelectedTreeLevelsAndKpis()
        { return GetSelectedTreeNodes().Where(n => n.Type == OlapObjectType.Level || n.Type == OlapObjectType.Measure); }

        /// <summary>
        /// Whether levels are selected in the tree.
        /// </summary>
        private bool HasTreeLevelOrKpiSelections { get { return GetSelectedTreeLevelsAndKpis().Any(); } }

        /// <summary>
        /// Select members in tree.
        /// </summary>
        public void SelectMembers()
        { SelectedMembers.AddNodes(TreeView.SelectedItems.OfType<IOlapNode>()); }

        /// <summary>
        /// Select members in tree.
        /// </summary>
        public void ClearAndSelectMembers()
        {
            // Clears first so the tree selection replaces the list instead of adding to it.
            SelectedMembers.Clear();
            SelectMembers();
        }

        /// <summary>
        /// Grouping members in tree.
        /// </summary>
        public void GroupMembers()
        {
            if (!HasMultipleTreeMemberSelections)
                return;

            try
            {
                var hierarchy = DataEngine.InitDimension(Connection, Hierarchy);
                // Selections are added and the tree refreshed only when the dialog returns true.
                // Cancel leaves both as they were.
                if (FormExtensions.ShowDialog<IGroupMembersForm>(f =>
                    f.SetContext(hierarchy, Connection, GetSelectedTreeMembers().Select(mem => mem.UniqueName))) == true)
                {
                    SelectedMembers.AddSelections(hierarchy.MemberSelections);
                    RefreshTree();
                }
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        private void CreateNamedSet()
        {
            if (!HasMultipleTreeMemberSelections)
                return;

            try
            {
                // The hierarchy caption appears in the caption prompt.
                var memberSelection = CreateNamedSet(DataEngine, Workbook, Connection, GetSelectedTreeMembers().Select(n => n.UniqueName),
                    DataEngine.GetHierProp(Connection, Hierarchy, "HIERARCHY_CAPTION"));
                if (memberSelection != null)
                {
                    SelectedMembers.AddSelection(memberSelection);
                    RefreshTree();
                }
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        /// <summary>
        /// Prompts for a caption, then adds a session set using the given MDX
        /// </summary>
        /// <param name="de">Our data engine</param>
        /// <param name="book">Our Workbook</param>
        /// <param name="conn">The connection</param>
        /// <param name="members">The selected members</param>
        /// <param name="dimCaption">The Dimension caption</param>
        ///
        /// <returns>New Member Selection if set creation successful, null otherwise</returns>
        public static MemberSelection CreateNamedSet(DataEngine de, Workbook book, Connection conn, IEnumerable<string> members, string dimCaption)
        {
            // With no members, no prompt is shown and null is returned.
            if (members.Any() != true)
                return null;

            // Builds an MDX set literal from the unique names, for example {[A].[x],[A].[y]}.
            var mdx = "{" + members.Join(",") + "}";

            return CreateNamedSet(de, book, conn, mdx, dimCaption);
        }

        /// <summary>
        /// Prompts for a caption, then adds a session set using the given MDX
        /// </summary>
        /// <param name="de">Our data engine</param>
        /// <param name="book">Our Workbook</param>
        /// <param name="conn">The connection</param>
        /// <param name="tuples">The selected tuples</param>
        /// <param name="dimCaption">The Dimension caption</param>
        ///
        /// <returns>New Member Selection if set creation successful, null otherwise</returns>
        public static MemberSelection CreateNamedSet(DataEngine de, Workbook book, Connection conn, IEnumerable<IEnumerable<string>> tuples, string dimCaption)
        {
            if (tuples.Any() != true)
                return null;

            // Each tuple is wrapped in parentheses, for example
            // {([A].[x],[B].[y]),([A].[z],[B].[w])}.
            var mdx = "{" + tuples.Select(t => "(" + t.Join(",") + ")").Join(",") + "}";

            return CreateNamedSet(de, book, conn, mdx, dimCaption);
        }

        /// <summary>
        /// Prompts for a caption, then adds a session set using the given MDX
        /// </summary>
        /// <param name="de">Our data engine</param>
        /// <param name="book">Our Workbook</param>
        /// <param name="conn">The connection</param>
        /// <param name="mdx">The MDX</param>
        /// <param name="dimCaption">The Dimension caption</param>
        ///
        /// <returns>New Member Selection if set creation successful, null otherwise</returns>
        private static MemberSelection CreateNamedSet(DataEngine de, Workbook book, Connection conn, string mdx, string dimCaption)
        {
            // get the name
            var caption = FormExtensions.ShowPrompt(string.Format(TextResources.GetString("createSetEnterCaptionPrompt"), dimCaption));

            // A blank or cancelled prompt creates nothing and returns null.
            if (!string.IsNullOrWhiteSpace(caption))
            {
                var set = AddSessionSet(de, book, conn, caption, mdx);
                // The selection refers to the set by a cube-less calculated unique name, not by
                // its caption.
                var namedSet = new NamedSet { Caption = set.Caption, UniqueName = set.GetCubelessCalculatedUniqueName() };
                return new MemberSelection(namedSet);
            }
            return null;
        }

        /// <summary>
        /// Create dynamic named set
        /// </summary>
        /// <param name="de"></param>
        /// <param name="book"></param>
        /// <param name="conn"></param>
        /// <param name="caption">The display caption</param>
        /// <param name="mdx"></param>
        /// <returns></returns>
        private static SessionSet AddSessionSet(DataEngine de, Workbook book, Connection conn, string caption, string mdx)
        {
            // The workbook keeps one session calculation collection per connection. It is created
            // on first use.
            var calcs = book.SessionCalculations[conn];
            if (calcs == null)
            {
                calcs = new SessionCalculationCollection(conn);
                book.SessionCalculations.Add(calcs);
            }

            var set = calcs.CreateSessionSet();
            set.Caption = caption;
            set.Expression = mdx;
            set.Visible = true;
            // The set is added to the workbook collection before it is registered with the engine.
            calcs.Add(set);
            de.RegisterCalcSet(conn, set);

            return set;
        }

        private void CreateMeasureCalc()
        {
            try
            {
                var measure = GetSelectedTreeMembers().FirstOrDefault();
                if (measure != null)
                {
                    // The completion callback adds any new selection. Only a true result refreshes
                    // the tree.
                    if (FormExtensions.ShowDialog<IMeasuresCalcForm>(f =>
                        f.InitialiseWithMetadata(DataEngine.InitDimension(Connection, Hierarchy), Connection, measure.UniqueName, measure.Caption),
                        f =>
                        {
                            if (f.NewMemberSelection != null)
                                SelectedMembers.AddSelection(f.NewMemberSelection);
                        }) == true)
                        RefreshTree();
                }
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        private void AliasMember()
        {
            try
            {
                var mem = GetSelectedTreeMembers().FirstOrDefault();
                if (mem != null)
                {
                    var caption = FormExtensions.ShowPrompt(TextResources.GetString("aliasMemberPrompt"));
                    if (!string.IsNullOrEmpty(caption))
                    {
                        // The alias map for the connection is created and registered the first
                        // time it is used.
                        if (DataEngine.Aliases.TryGetAliases(Connection, out ConnectionAlias alias) == false)
                        {
                            alias = new ConnectionAlias();
                            DataEngine.Aliases.RegisterAliases(Connection, alias);
                        }

                        alias.SetCaption(Schemas.Members, mem.UniqueName, caption);
                        // Updates the visible caption straight away, with no tree refresh.
                        if (mem is OlapNodeViewModel node)
                            node.Caption = caption;
                    }
                }
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        private void CreateMember()
        {
            try
            {
                // First() throws on an empty selection, and the catch then shows it as a message.
                var mem = GetSelectedTreeMembers().First();
                if (mem != null)
                {
                    if (FormExtensions.ShowDialog<ICubeDefinitionMemberEditor>(f =>
                        f.SetOlapContextAndCreate(Connection, mem.UniqueName)) == true)
                        RefreshTree();

                }
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        private void MoveMember()
        {
            try
            {
                var mem = GetSelectedTreeMembers().First();
                if (FormExtensions.ShowDialog<ICubeDefinitionMemberEditor>(f =>
                    f.SetOlapContextAndMove(Connection, mem.UniqueName)) == true)
                    RefreshTree();
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        private void DeleteMember()
        {
            try
            {
                var mem = GetSelectedTreeMembers().First();
                // Deletes only after the user confirms.
                if (FormExtensions.MessageBox(TextResources.GetString("DeleteMember")) == true)
                {
                    DataEngine.DeleteMember(Connection, mem.UniqueName);
                    RefreshTree();
                }
            }
            catch (Exception e)
            { e.MessageBox(); }
        }

        private void RefreshTree()
        {
            // Selection is cleared before the rebuild. The expanded state is saved and restored so
            // the user's open branches survive it.
            TreeView.ClearSelection();
            TreeView.SaveCurrentExpandedState();
            TreeView.UpdateTreeView();
            TreeView.RestoreExpandedState();
        }

        #endregion

        #region Searching

        /// <summary>
        /// Current position within the search results.
        /// </summary>
        private int _currentSearchPosition;

        /// <summary>
        /// Rows returned by the last search.
        /// </summary>
        private List<Dictionary<string, string>> _searchResults;

        /// <summary>
        /// Members below which the search is limited.
        /// </summary>
        private List<string> _limitSearchBelowMembers;

        /// <summary>
        /// Slicer to which the search is limited.
        /// </summary>
        private TalmeVio.Model.DimensionSlicer _limitSearchSlicer;

        private bool _allowFindNext = true;
        private bool _allowFindPrevious = true;

        /// <summary>
        /// In some instance, we use a member tree to represent measures. However, for non-standard measures (i.e. Key Performance Indicator), 
        /// we use the levels to represent the KPI-specifics, and the members to represent the values.
        /// To overcome those situations, this property reports this status.
        /// </summary>
        public bool DisplayMembersAsMeasuresTree
        {
            get
            {
                // no hierarchy context yet.
                if (Connection == null || Hierarchy == null)
                    return false;

                // int.Parse throws if the provider returns a non-numeric DIMENSION_TYPE. Because
                // this property is read from bindings and search code, such a failure surfaces
                // there.
                var dim = int.Parse(DataEngine.GetHierProp(Connection, Hierarchy, "DIMENSION_TYPE"));
                // A measures hierarchy is shown as a member tree only when the provider lacks
                // multi-level measures support.
                if (dim == (int)TalmeVio.Data.ReportDefinition.DimensionTypes.Measures)
                    return !DataEngine.GetProviderSupportsProp(Connection, "MEASURES_MULTI_LEVEL");
                return false;
            }
        }


        /// <summary>
        /// Text to search for.
        /// </summary>
        private string _searchText;
        /// <summary>
        /// Text to search for.
        /// </summary>
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    // New text discards the previous results, and navigation restarts from the
                    // first result.
                    _currentSearchPosition = 0;
                    _searchResults = null;
                    OnPropertyChanged("SearchText");

                }
            }
        }


        public ICommand Find { get; }

        /// <summary>
        /// Create a new metadata search from the search box.
        /// </summary>
        private void OnFind()
        {
            try
            {
                _allowFindNext = _allowFindPrevious = true;

                // Uses 10000 when the provider's cardinality does not parse. Whether that falls
                // back to the advanced search form depends on Settings.LimitForQuickSearch.
                if (!int.TryParse(DataEngine.GetHierProp(Connection, Hierarchy, "HIERARCHY_CARDINALITY"), out int cardinality))
                    cardinality = 10000;

                // Large hierarchies skip the in-place quick search and open the advanced search
                // dialog with the text pre-filled.
                if (cardinality > Settings.LimitForQuickSearch)
                {
                    OnAdvancedSearch(SearchText);
                    return;
                }
                else
                {
                    _searchResults = new List<Dictionary<string, string>>();
                    // In a measures tree the search runs over the tree nodes in memory, not
                    // through a server query. Each match becomes a row with the same two keys the
                    // server search returns, so ShowSearchPos can read MEMBER_UNIQUE_NAME either
                    // way.
                    if (DisplayMembersAsMeasuresTree)
                    {
                        // Additional processing for measures
                        // Using the virtual tree
                        var measures = FindMembers(TreeView.Children, node => node.Caption.Contains(SearchText, System.StringComparison.InvariantCultureIgnoreCase));
                        foreach (var measure in measures)
                        {
                            var dataRow = new Dictionary<string, string>();
                            dataRow.Add("MEMBER_UNIQUE_NAME", measure.UniqueName);
                            dataRow.Add("MEMBER_CAPTION", measure.Caption);
                            _searchResults.Add(dataRow);
                        }
                    }
                    else
                    {
                        // The active window is restored on dispose, and the canceller lets the
                        // user abort a long server search.
                        using (ServiceProvider.Current.GetInstance<ISaveActiveWindow>())
                        using (FormExtensions.ShowQueryCanceller(DataEngine, 100, "Searching...", "Cancel Search"))
                        {
                            _searchResults = DataEngine.SearchMembers(Connection, Hierarchy, new MemberSearchParameters(SearchText, SearchStringTypes.Contains, Settings.CaseSensitivity));
                        }
                    }

                    if (_searchResults.Count > 0)
                    {
                        _currentSearchPosition = 0;
                        // Steps forward from the first result, skipping any that cannot be located
                        // in the tree.
                        ShowSearchPos(+1);
                    }
                    else
                    {
                        FormExtensions.MessageBox(TextResources.GetString("noSearchResults"));
                        _allowFindNext = false;
                        _allowFindPrevious = false;
                    }
                }

            }
            catch
            {
                _allowFindNext = false;
                _allowFindPrevious = false;
            }
        }

        public ICommand FindNext { get; }

        /// <summary>
        /// Action to perform if right/down button pressed.
        /// </summary>
        private void OnFindNext()
        {
            // Holds at the last index, so ShowSearchPos re-shows the current result instead of
            // running past the end.
            if (_currentSearchPosition < _searchResults.Count - 1)
                _currentSearchPosition++;

            ShowSearchPos(+1);
        }

        public ICommand FindPrevious { get; }

        /// <summary>
        /// Action to perform if left/up button pressed.
        /// </summary>
        private void OnFindPrevious()
        {
            // Holds at 0, so ShowSearchPos re-shows the first result instead of going negative.
            if (_currentSearchPosition > 0)
                _currentSearchPosition--;

            ShowSearchPos(-1);
        }

        /// <summary>
        /// Search through the given nodes and their descendants for the nodes matching the predicate.
        /// </summary>
        /// <param name="oNodes"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        private IEnumerable<OlapNodeViewModel> FindMembers(IEnumerable<OlapNodeViewModel> oNodes, Predicate<OlapNodeViewModel> match)
        {
            foreach (var oNode in oNodes)
            {
                // Look in this node
                var currentNodeMatches = match(oNode);
                if (currentNodeMatches)
                    yield return oNode;


                // Every node that reports children is loaded, so a search of a measures tree loads
                // the whole tree. Each node collapses again afterwards so the visible layout is
                // unchanged.
                if (oNode.Children.Count > 0)
                {
                    // Load the children if they have not been loaded yet
                    if (!oNode.ChildrenLoaded)
                    {
                        LoadAndExpandNode(oNode);
                        oNode.IsExpanded = false;
                    }

                    // The result is lazy: nodes load only as the caller enumerates, and
                    // ShowMember's FirstOrDefault stops at the first match.
                    foreach (var child in FindMembers(oNode.Children.Cast<OlapNodeViewModel>(), match))
                        yield return child;
                }
            }
        }

        /// <summary>
        /// Search through the collection of nodes provided for the matching UniqueName and return the OlapNodeViewModel for it
        /// </summary>
        /// <param name="oNodes"></param>
        /// <param name="strUniqueName"></param>
        /// <returns></returns>
        private OlapNodeViewModel FindMember(IEnumerable<OlapNodeViewModel> oNodes, string strUniqueName)
        {
            // Looks only at nodes already loaded and expanded. Collapsed branches are not searched
            // and are never loaded here.
            var found = oNodes.FirstOrDefault(node => node != null && node.UniqueName == strUniqueName);

            // search though the expanded branches here..
            if (found == null)
            {
                var searchExpanded = from node in oNodes
                                     where node != null && node.IsExpanded && node.Children.Any()
                                     select node;
                foreach (var node in searchExpanded)
                {
                    found = FindMember(node.Children.Cast<OlapNodeViewModel>(), strUniqueName);
                    if (found != null)
                        return found;
                }
            }

            return found;
        }

        /// <summary>
        /// Display a member
        /// </summary>
        /// <param name="strUniqueName"></param>
        /// <returns></returns>
        private bool ShowMember(string strUniqueName)
        {
            var blnMemberFound = false;

            if (DisplayMembersAsMeasuresTree)
            {
                // No further processing is required for measure trees..
                // The tree can just bring up the member (which is itself).
                var result = FindMembers(TreeView.Children, node => node != null && node.UniqueName == strUniqueName);
                var oNodeFound = result.FirstOrDefault();
                if (oNodeFound != null)
                {
                    SelectSingleNode(oNodeFound);
                    return true;
                }
            }
            else
            {
                // Try finding the member in the virtual tree.
                // This will only return already-visited portions of the tree.
                var oNodeFound = FindMember(TreeView.Children, strUniqueName);

                if (oNodeFound != null)
                {
                    SelectSingleNode(oNodeFound);
                    return true;
                }

                // Find 'this' member's parent.
                // Keep looping until we find it, or we get to the root member
                // (end up with empty strName).

                var strAncestors = new List<string>();
                IEnumerable<OlapNodeViewModel> currentCollection = TreeView.Children;
                // Climbs parent by parent until an ancestor already present in the visited tree is
                // found, or the parent name comes back empty at the root. Ancestors not yet in the
                // tree are inserted at the front, so the list ends up ordered from the outermost
                // ancestor inward.
                var strName = DataEngine.GetMemberProp(Connection, strUniqueName, "PARENT_UNIQUE_NAME");
                while (!string.IsNullOrEmpty(strName))
                {
                    oNodeFound = FindMember(TreeView.Children, strName);
                    if (oNodeFound != null)
                    {
                        LoadAndExpandNode(oNodeFound);
                        currentCollection = oNodeFound.Children.OfType<OlapNodeViewModel>();
                        break;
                    }
                    else
                        strAncestors.Insert(0, strName);

                    strName = DataEngine.GetMemberProp(Connection, strName, "PARENT_UNIQUE_NAME");
                }

                // The target goes last, so the list is always non-empty here. For a target with
                // parents P1 (outer) and P2 neither in the tree, the list becomes [P1, P2,
                // target].
                strAncestors.Add(strUniqueName);

                if (strAncestors.Count == 0)
                    return blnMemberFound;

                // strRoot follows the first entry as this loop strips entries not in the tree. The
                // target itself is always kept, so the later walk has a path to follow.
                var strRoot = strAncestors.First();
                while (strAncestors.Count > 1 && FindMember(TreeView.Children, strRoot) == null)
                {
                    strAncestors.RemoveAt(0);
                    strRoot = strAncestors.First();
                }

                // With levels shown, the top of the tree holds level nodes rather than members, so
                // the root member's level node has to be opened before its members can be matched.
                if (ShowLevels && currentCollection == TreeView.Children)
                {
                    var uniqueName = DataEngine.GetMemberProp(Connection, strRoot, "LEVEL_UNIQUE_NAME");
                    var oConverter = TreeView.Children.FirstOrDefault(node => node != null && node.UniqueName == uniqueName);

                    if (oConverter != null)
                    {
                        LoadAndExpandNode(oConverter);
                        currentCollection = oConverter.Children.OfType<OlapNodeViewModel>();
                    }
                }
                else if (DisplayMembersAsMeasuresTree && currentCollection == TreeView.Children)
                {
                    // Try display folders
                    var groupName = DataEngine.GetMeasureProp(Connection, strRoot, "MEASUREGROUP_NAME");
                    var displayFolder = DataEngine.GetMeasureProp(Connection, strRoot, "MEASURE_DISPLAY_FOLDER");
                    if (!string.IsNullOrEmpty(displayFolder))
                        strAncestors.Insert(0, displayFolder);
                    if (!string.IsNullOrEmpty(groupName))
                        strAncestors.Insert(0, groupName);
                    strRoot = strAncestors.First();

                }

                // retrieve the current position and tree node for this node.

                var oNode = currentCollection
                    .Where(node => node != null)
                    .FirstOrDefault(node => node.UniqueName == strRoot || (node.UniqueName == null && node.Caption == strRoot));

                // Walks the ancestor path one level per pass: strAncestors[0] is strRoot (already
                // matched as oNode), so the walk starts at index 1. Nodes on the path are loaded
                // and expanded; the target itself is selected. A missing child at any level ends
                // the walk with nothing selected.
                var nPos = 1;
                while (oNode != null)
                {
                    if (oNode.UniqueName == strUniqueName)
                    {
                        SelectSingleNode(oNode);
                        blnMemberFound = true;
                    }
                    else
                        LoadAndExpandNode(oNode);

                    if (nPos < strAncestors.Count)
                        oNode = oNode.Children.OfType<OlapNodeViewModel>().FirstOrDefault(node => node != null && (node.UniqueName == strAncestors[nPos] || (node.UniqueName == null && node.Caption == strAncestors[nPos])));
                    else
                        oNode = null;
                    nPos++;
                }
            }
            return blnMemberFound;
        }

        /// <summary>
        /// Load the children of a node and expand it.
        /// </summary>
        /// <param name="node">Node to be loaded.</param>
        private void LoadAndExpandNode(OlapNodeViewModel node)
        {
            node.LoadChildren();
            node.IsExpanded = true;
        }

        private void SelectSingleNode(OlapNodeViewModel node)
        {
            // Clearing first keeps the tree to exactly one selection, so the single-member
            // commands stay enabled for the found node.
            TreeView.SelectedItems.Clear();
            node.IsSelected = true;
            // Opens every ancestor so the selected node can be seen, even when it was found under
            // collapsed branches.
            ExpandParents(node);
        }

        private void ExpandParents(OlapNodeViewModel node)
        {
            var parent = node.Parent as OlapNodeViewModel;
            while (parent != null)
            {
                parent.IsExpanded = true;
                parent = parent.Parent as OlapNodeViewModel;
            }
        }

        /// <summary>
        /// Tell the form the current search position has changed in the posList.
        /// </summary>
        private void ShowSearchPos(int nDir)
        {
            var blnFound = false;
            // Skips results that cannot be shown in the tree, moving in the requested direction
            // until one is shown or the index leaves the list. It can end at -1 or at Count, which
            // the navigation flags below then treat as the end of the list.
            while (!blnFound && _currentSearchPosition >= 0 && _currentSearchPosition < _searchResults.Count)
            {
                blnFound = ShowMember(_searchResults[_currentSearchPosition]["MEMBER_UNIQUE_NAME"]);
                if (!blnFound)
                    _currentSearchPosition += nDir;
            }

            // These flags feed the FindNext and FindPrevious command predicates. Next stays off on
            // the last result, and previous stays off on the first.
            _allowFindNext = _currentSearchPosition < _searchResults.Count - 1;
            _allowFindPrevious = _currentSearchPosition > 0;
        }


        /// <summary>
        /// Limit the set of members and slicers from which search result can originate.
        /// </summary>
        /// <param name="slicer">The selected slicer.</param>
        /// <param name="slicerMembers">The selected slicermembers.</param>
        public void SetLimitedMembersForSlicer(TalmeVio.Model.DimensionSlicer slicer, IEnumerable<OlapNode> slicerMembers)
        {
            // A null or empty member list, or no slicer, removes any search limit. The tree roots
            // are left as they are.
            if (slicerMembers == null || !slicerMembers.Any() || slicer == null)
            {
                // reset search boundary.
                _limitSearchBelowMembers = null;
                _limitSearchSlicer = null;
            }
            else
            {
                // The below part of this hierarchy could change, but not the hierarchy itself.
                TreeView.Children.Clear();
                TreeView.Children.AddRange(slicerMembers.Select(mem => new OlapNodeViewModel(Context, mem)));

                // Search will for for uniquename's only, so ensure that if we are not searching the all level, 
                // the slicer selections are only members (aka "[...].[...]").
                var memberList = slicerMembers.Where(m => !DataEngine.IsMdxColonMemberOrSet(Connection, m.UniqueName, out var _, out var _, out var _)).Select(m => m.UniqueName);
                _limitSearchBelowMembers = new List<string>();
                _limitSearchBelowMembers.AddRange(memberList);
                _limitSearchSlicer = slicer;
            }
        }


        /// <summary>
        /// Get the search selection list based on searching above/below current selections.
        /// </summary>
        public List<string> SearchBelowMembers { get { return _limitSearchBelowMembers; } }

        /// <summary>
        /// Callback to open MetaDataSearchForm.
        /// </summary>
        public ICommand AdvancedSearch { get; }

        private void OnAdvancedSearch(string searchText = null)
        {
            FormExtensions.ShowDialog<IMemberSearch>(f =>
            {
                f.SingleMembersOnly = this.SingleMembersOnly;
                // The slicer limit set by SetLimitedMembersForSlicer is passed on to the dialog.
                f.SetContext(Connection, new Data.ReportDefinition.Dimension { UniqueName = Hierarchy }, _limitSearchBelowMembers, _limitSearchSlicer);
                if (string.IsNullOrEmpty(searchText) == false)
                    f.SetInitialSearch(searchText);
            },
            f => SelectedMembers.AddMembers(f.SelectedMembers));
        }

        #endregion
    }

    /// <summary>
    /// The member selections of one hierarchy, kept in step with the model's selection list: each
    /// selection is shown by a <see cref="SelectedMemberViewModel"/> that uses this list's display
    /// options. Until a model list is set, the selections go to a list of their own.
    /// </summary>
    public class SelectedMembersViewModel : ViewModelBase
    {
        private Connection _connection;
        private string _hierarchy;
        private MemberSelectionCollection _memberSelections;
        private SyncedObservableCollection<MemberSelection, SelectedMemberViewModel> _selections;

        public SelectedMembersViewModel()
        {
            Refresh();
        }

        public Connection Connection
        {
            get => _connection;
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                    OnPropertyChanged(nameof(Connection));
                }
            }
        }

        /// <summary>The unique name of the hierarchy the selections belong to.</summary>
        public string Hierarchy
        {
            get => _hierarchy;
            set
            {
                if (_hierarchy != value)
                {
                    _hierarchy = value;
                    OnPropertyChanged(nameof(Hierarchy));
                }
            }
        }

        public bool AllowMemberDropdown { get; set; }

        public bool AllowMicrochartSelection { get; set; }

        public bool ShowMeasureNumberFormatting { get; set; }

        public bool AllowKpiCharts { get; set; }

        /// <summary>Only one member may be selected: an added one replaces the selection.</summary>
        public bool SingleMembersOnly { get; set; }

        /// <summary>Only members may be added: levels, KPIs and other nodes are left out.</summary>
        public bool MemberSelectionsOnly { get; set; }

        /// <summary>
        /// The model's selection list that this one edits; setting it rebuilds the view models.
        /// </summary>
        public MemberSelectionCollection MemberSelections
        {
            get => _memberSelections;
            set
            {
                if (_memberSelections != value)
                {
                    _memberSelections = value;
                    Refresh();
                }
            }
        }

        public SyncedObservableCollection<MemberSelection, SelectedMemberViewModel> Selections
        {
            get => _selections;
            private set
            {
                _selections = value;
                OnPropertyChanged(nameof(Selections));
            }
        }

        /// <summary>
        /// Builds the view models again from the model's list, so that changes made to the model
        /// elsewhere are shown.
        /// </summary>
        public void Refresh()
        {
            if (_memberSelections == null)
                _memberSelections = new MemberSelectionCollection("selections");
            Selections = new SyncedObservableCollection<MemberSelection, SelectedMemberViewModel>(_memberSelections,
                CreateViewModel, vm => vm.SelectedItem?.Selection, InitViewModel);
            foreach (var vm in Selections)
                vm.ParentCollection = Selections;
        }

        private SelectedMemberViewModel CreateViewModel(MemberSelection selection)
        {
            var vm = new SelectedMemberViewModel();
            vm.SetContext(Connection, Hierarchy, selection, AllowMicrochartSelection, ShowMeasureNumberFormatting, AllowKpiCharts, AllowMemberDropdown);
            // Without a connection or hierarchy SetContext clears the view model; it still holds
            // the selection, so the model's list is written back unchanged.
            if (vm.SelectedItem == null)
                vm.SelectedItem = new MemberSelectionViewModel { Selection = selection };
            vm.ParentCollection = _selections;
            return vm;
        }

        private void InitViewModel(SelectedMemberViewModel vm)
        {
            vm.ParentCollection = Selections;
        }

        public void Clear()
        {
            Selections.Clear();
        }

        public void AddSelection(MemberSelection selection)
        {
            if (selection == null)
                return;
            if (SingleMembersOnly)
                Clear();
            Selections.Add(selection);
        }

        public void AddSelections(IEnumerable<MemberSelection> selections)
        {
            foreach (var selection in selections.ToList())
                AddSelection(selection);
        }

        /// <summary>
        /// Adds the members with these unique names.
        /// </summary>
        public void AddMembers(IEnumerable<string> uniqueNames)
        {
            if (uniqueNames == null)
                return;
            foreach (var uniqueName in uniqueNames)
                AddSelection(new MemberSelection(DataEngine.InitMember(Connection, uniqueName), MemberSelectionType.Member, 0));
        }

        public void AddNode(IOlapNode node) => AddNodes(new[] { node });

        /// <summary>
        /// Adds a selection for each tree node: a member, a level (all its members), a measure or a
        /// KPI. Other nodes, such as folders, are skipped.
        /// </summary>
        public void AddNodes(IEnumerable<IOlapNode> nodes)
        {
            foreach (var node in nodes.Where(n => n != null))
            {
                MemberSelection selection = null;
                switch (node.Type)
                {
                    case OlapObjectType.Member:
                        selection = new MemberSelection(DataEngine.InitMember(Connection, node.UniqueName), MemberSelectionType.Member, 0);
                        break;
                    case OlapObjectType.Measure:
                        if (DataEngine.InitMeasureOrKpi(Connection, node.UniqueName) is SelectionItem measure)
                            selection = new MemberSelection(measure, MemberSelectionType.Member, 0);
                        break;
                    case OlapObjectType.Level when !MemberSelectionsOnly:
                        selection = new MemberSelection(DataEngine.InitLevel(Connection, node.UniqueName));
                        break;
                    case OlapObjectType.Kpi when !MemberSelectionsOnly:
                        selection = new MemberSelection(DataEngine.InitKpi(Connection, node.UniqueName));
                        break;
                }

                AddSelection(selection);
            }
        }
    }
}
