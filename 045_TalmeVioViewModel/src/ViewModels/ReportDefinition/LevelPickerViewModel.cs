/*
 * Shows an OLAP metadata tree of dimensions, hierarchies, display folders and levels with
 * three-state check boxes for picking levels. One constructor builds a cube-wide CubeTree that
 * receives the connection's measures hierarchy name. The other two build a HierarchyTree for one
 * hierarchy from application settings. Each constructor ends in UpdateTreeView, which wraps the
 * builder's nodes and attaches a check controller. GetSelectedLevels turns the check state into
 * level unique names, while SelectLevel and SelectedLevel drive a single-choice dropdown.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.Collections;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public class LevelPickerViewModel
        : ViewModelBase
    {
        private TalmeVio.Data.Connection _conn;
        private TalmeVio.View.OlapTree _tree;
        /// <summary>
        /// Either supplied by the caller or created on the first refresh; later refreshes rehook it
        /// to the new nodes instead of replacing it.
        /// </summary>
        private CheckedTreeController _ctrl;
        private ObservableCollectionEx<OlapNodeViewModel> _nodes;
        private bool _isDropdownOpen;
        private OlapNodeViewModel _selectedLevel;

        public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;
        protected void OnOptionsUpdated(OlapNodeOptions options)
        {
            if(OptionsUpdated != null)
                OptionsUpdated(this, new EventArgs<OlapNodeOptions>(options));
        }

        private void UpdateTreeView()
        {
            _tree.UpdateTreeView();
            // Every call replaces the whole Nodes collection, so bindings are notified through the
            // Nodes property.
            Nodes = new ObservableCollectionEx<OlapNodeViewModel>(_tree.Nodes.Select(m => new OlapNodeViewModel(_ctx, m, null)));
            if(_ctrl == null)
                _ctrl = new CheckedThreeStateController(Nodes);
            else
                _ctrl.HookExistingItems(Nodes);
        }

        public LevelPickerViewModel(TalmeVio.Data.Connection conn, CheckedTreeController treeCtrl = null)
        {
            _conn = conn;
            _ctrl = treeCtrl;

            // The cube property lookup needs the connection, so _conn is assigned first.
            var tree = new CubeTree(Context.Settings.LanguageID, null, new[] { DataEngine.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") });
            // Hierarchies show levels but no members, and levels show no members, so levels are
            // the deepest nodes the user can check.
            tree.Options.HierarchiesShowMembers = false;
            tree.Options.HierarchiesShowLevels = true;
            tree.Options.LevelsShowMembers = false;
            tree.SetOlapContext(DataEngine, _conn);
            _tree = tree;

            UpdateTreeView();
        }

        public LevelPickerViewModel(ApplicationContext ctx, TalmeVio.Data.Connection conn, string hierarchy, CheckedTreeController treeCtrl = null)
            : base(ctx)
        {
            InitLevelPickerViewModel(conn, hierarchy, treeCtrl);
        }

        public LevelPickerViewModel(TalmeVio.Data.Connection conn, string hierarchy, CheckedTreeController treeCtrl = null)
        {
            InitLevelPickerViewModel(conn, hierarchy, treeCtrl);
        }

        private void InitLevelPickerViewModel(TalmeVio.Data.Connection conn, string hierarchy, CheckedTreeController treeCtrl = null)
        {
            _conn = conn;
            _ctrl = treeCtrl;

            // Display options come from the application settings; the last four settings keep
            // levels as the leaves and hide named sets.
            var tree = new HierarchyTree(Context.Settings.LanguageID);
            tree.Options.MaxChildNodes = Context.Settings.MaxLevelMembers;
            tree.Options.ShowMeasureGroups = Context.Settings.ShowMeasureGroups;
            tree.Options.MeasureSortOrder = Context.Settings.SortMeasuresAlphabetically
                ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            tree.Options.SortOrder = Context.Settings.SortDimensionsAlphabetically
                ? SortOrder.Alphabetical : SortOrder.CubeDefined;
            tree.Options.MeasuresShowAggregateColumns = Context.Settings.MeasuresShowAggregateColumns;
            tree.Options.HierarchiesShowLevels = true;
            tree.Options.HierarchiesShowMembers = false;
            tree.Options.HierarchiesShowNamedSets = false;
            tree.Options.LevelsShowMembers = false;
            // Options are announced before the tree receives its OLAP context and builds nodes.
            OnOptionsUpdated(tree.Options);

            tree.SetOlapContext(DataEngine, conn, Settings, hierarchy);
            _tree = tree;

            UpdateTreeView();
        }

        public ObservableCollectionEx<OlapNodeViewModel> Nodes
        {
            get { return _nodes; }
            set
            {
                if(value != Nodes)
                {
                    _nodes = value;
                    OnPropertyChanged("Nodes");
                }
            }
        }

        /// <summary>
        /// Starts at every root node; only checked or partly checked branches contribute.
        /// </summary>
        public List<string> GetSelectedLevels()
        {
            List<string> levels = new List<string>();
            foreach(OlapNodeViewModel node in Nodes)
                AddSelectedLevels(levels, node, null);

            return levels;
        }

        // add all child levels of selected node
        private void AddSelectedLevels(List<string> levels, OlapNodeViewModel node, string currDim)
        {
            // The nearest Dimension ancestor's name is carried down so display folders can be
            // narrowed to it; it is set before the check test so it also applies under partly
            // checked dimensions.
            if (node.Type == OlapObjectType.Dimension)
                currDim = node.Name;

            // An unchecked node means nothing below it is selected, so the whole subtree is
            // skipped.
            if (node.IsCheckedThreeState == false) 
                return;

            // A fully checked node takes all its levels from metadata, so children that were never
            // loaded still count; a partly checked node (null) visits only its loaded children.
            if(node.IsCheckedThreeState == true)
            {
                switch (node.Type)
                {
                    case OlapObjectType.Dimension:
                        // Levels are matched to the dimension by node.Name compared with the
                        // dimension unique name column.
                        var levs = DataEngine.GetLevels(_conn).Where(l => l["DIMENSION_UNIQUE_NAME"] == node.Name).Select(l => l["LEVEL_UNIQUE_NAME"]);
                        levels.AddRange(levs);
                        break;

                    case OlapObjectType.Hierarchy:
                        var hierLevs = DataEngine.GetHierLevels(_conn, node.Name).Select(l => l["LEVEL_UNIQUE_NAME"]);
                        levels.AddRange(hierLevs);
                        break;

                    case OlapObjectType.DisplayFolder:
                        HashSet<string> hierSet;
                        // A folder without a name takes its hierarchies from its loaded children;
                        // if they are not loaded it contributes no levels.
                        if(node.Name == null)
                        {
                            hierSet = new HashSet<string>();
                            if (node.ChildrenLoaded)
                                foreach (var n in node.Children)
                                    if (n != null)
                                        hierSet.Add(n.Name);
                        }
                        else
                        {
                            var hierarchies = DataEngine.GetHierarchies(_conn).Where(h => h["HIERARCHY_DISPLAY_FOLDER"] == node.Name);
                            // Folders are matched by name across all hierarchies, so the dimension
                            // filter keeps same-named folders of other dimensions out.
                            if (currDim != null)
                                hierarchies = hierarchies.Where(h => h["DIMENSION_UNIQUE_NAME"] == currDim);

                            hierSet = new HashSet<string>(hierarchies.Select(h => h["HIERARCHY_UNIQUE_NAME"]));
                        }

                        var levsFromHier = DataEngine.GetLevels(_conn).Where(l => hierSet.Contains(l["HIERARCHY_UNIQUE_NAME"])).Select(l => l["LEVEL_UNIQUE_NAME"]);
                        levels.AddRange(levsFromHier);
                        break;

                    case OlapObjectType.Level:
                        levels.Add(node.Name);
                        break;
                }
            }
            else
            {
                // Example: a partly checked dimension holding one fully checked hierarchy recurses
                // here, adds that hierarchy's levels and ignores its unchecked siblings.
                if (node.ChildrenLoaded)
                    foreach (OlapNodeViewModel child in node.Children.OfType<OlapNodeViewModel>())
                        AddSelectedLevels(levels, child, currDim);
            }
        }

        public bool IsDropdownOpen
        {
            get { return _isDropdownOpen; }
            set
            {
                if (value != IsDropdownOpen)
                {
                    _isDropdownOpen = value;
                    OnPropertyChanged("IsDropdownOpen");
                }
            }
        }

        public void SelectLevel(string level)
        {
            // Searches the whole tree by unique name, descending into children that are node view
            // models.
            var node = Nodes.FindRecursive(n => n.UniqueName == level, n => n.Children.OfType<OlapNodeViewModel>());
            // A level not present in the tree gets a standalone node built from its metadata; a
            // MetadataException leaves the selection null.
            if(node == null && level != null)
            {
                try
                {
                    Dictionary<string, string> levelprops = DataEngine.GetLevelProps(_conn, level);
                    LevelNode levelNode = new LevelNode(DataEngine, _conn, levelprops, _tree.Options);
                    node = new OlapNodeViewModel(Context, levelNode);
                }
                catch(TalmeVio.Data.Access.MetadataException)
                {
                    // ignore and keep the node null
                }
            }
            // A null node clears the selection.
            SelectLevel(node);
        }

        public void SelectLevel(OlapNodeViewModel level)
        {
            // Selecting also closes the dropdown.
            SelectedLevel = level;
            IsDropdownOpen = false;
        }

        public OlapNodeViewModel SelectedLevel
        {
            get { return _selectedLevel; }

            set
            {
                // Only a real change raises SelectedLevelChanged, so selecting the current node
                // again is silent.
                if(value != SelectedLevel)
                {
                    _selectedLevel = value;
                    OnPropertyChanged("SelectedLevel");
                    OnSelectedLevelChanged();
                }
            }
        }

        public event EventHandler SelectedLevelChanged;

        private void OnSelectedLevelChanged()
        {
            if (SelectedLevelChanged != null)
                SelectedLevelChanged(this, EventArgs.Empty);
        }

        private bool _isConnected = true;
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged("IsConnected");
                }
            }
        }

        private bool _isEnabled = true;
        public bool IsEnabled
        {
            // Reports disabled whenever there is no connection, regardless of the stored flag.
            get { return _isEnabled && _conn != null; }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }
    }
}
