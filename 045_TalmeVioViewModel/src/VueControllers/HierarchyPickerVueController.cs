using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using System.Windows;
using TalmeVio.Data;

using TalmeVio.View;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.VueControllers
{
    /// <summary>
    /// Serves the hierarchy picker's requests: the full hierarchy tree with measure groups, and a
    /// standalone measure group list, both as JSON strings.
    /// </summary>
    public class HierarchyPickerVueController : VueController
    {
        private ApplicationContext _ctx;
        private Connection _conn;

        public HierarchyPickerVueController(ApplicationContext ctx, IVueController ctrl, Connection conn) : base(ctx, ctrl)
        {
            _ctx = ctx;
            _conn = conn;
            Handlers.Add("/inithierarchypicker", args => InitHierarchyPicker(args.parms));
            Handlers.Add("/getmeasuregroups", args => GetMeasureGroups(args.parms));
        }

        private string InitHierarchyPicker(Dictionary<string, string> query)
        {
            var projectHierarchies = _ctx.DataEngine.GetHierarchies(_conn).Select(d => d["HIERARCHY_UNIQUE_NAME"]).ToArray();
            var reservedHierarchies = new List<string>();

            // bool.Parse throws if "excludeMeasures" is missing or is not "true"/"false", so
            // callers must always send it.
            if (bool.Parse(query["excludeMeasures"]))
            {
                // The measures hierarchy is looked up by its unique name for this connection and
                // passed as reserved, keeping it out of the picker.
                var uniqueName = _ctx.DataEngine.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                reservedHierarchies.Add(uniqueName);
            }

            var vm = new HierarchyPickerViewModel(_ctx, _conn, projectHierarchies, reservedHierarchies.ToArray(), null);

            if (query.ContainsKey("measureGroup"))
            {
                var group = query["measureGroup"];
                // The filter is set before the tree is walked, so the tree reflects the chosen
                // measure group.
                vm.MeasureGroupFilter.SelectedValue = group;
            }

            var tree = new List<object>();
            LoadChildren(vm.Items, tree);
            var groupList = GetMeasureGroupJson(vm.MeasureGroupFilter);

            return JsonConvert.SerializeObject(new { tree, measureGroups = groupList });
        }

        /// <summary>
        /// Depth-first walk that forces every node's children to load, so the returned tree is
        /// complete rather than lazy. Nodes that are not OlapNodeViewModel are skipped.
        /// </summary>
        private void LoadChildren(IEnumerable<OlapNodeViewModel> children, List<object> tree)
        {
            foreach (var child in children)
            {
                var childTree = new List<object>();
                if (!child.ChildrenLoaded)
                    child.LoadChildren();
                LoadChildren(child.Children.OfType<OlapNodeViewModel>(), childTree);
                tree.Add(HierarchyVueController.CreateJsonNode(_ctx.DataEngine, _conn, child, childTree, null));
            }
        }

        /// <summary>
        /// Later requests use the new connection; already built view models keep the old one.
        /// </summary>
        public void SetConnection(Connection conn)
        {
            _conn = conn;
        }

        private string GetMeasureGroups(Dictionary<string, string> query)
        {
            var showAll = bool.Parse(query["showall"]);
            var mgvm = new MeasureGroupPickerViewModel(_ctx);
            mgvm.SetContext(_conn, showAll);
            return JsonConvert.SerializeObject(GetMeasureGroupJson(mgvm));
        }

        private List<object> GetMeasureGroupJson(MeasureGroupPickerViewModel groups)
        {
            var groupList = new List<object>();
            foreach (var g in groups.Items)
            {
                groupList.Add(new { name = g.Name, caption = g.Caption, type = OlapObjectType.MeasureGroup.ToString(), img = OlapObjectImageType.MeasureGroup.ToString() });
            }

            return groupList;
        }
    }
}

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// The measure groups of a cube, optionally headed by an "All" node, from which one is picked to
    /// narrow a hierarchy tree. An empty selection or the "All" node means every measure group.
    /// </summary>
    public class MeasureGroupPickerViewModel : ViewModelBase
    {
        private MeasureGroupTree _tree;
        private string _selectedValue;

        public MeasureGroupPickerViewModel()
        {
        }

        public MeasureGroupPickerViewModel(ApplicationContext ctx) : base(ctx)
        {
        }

        public System.Collections.ObjectModel.ObservableCollection<OlapNodeViewModel> Items { get; } = new System.Collections.ObjectModel.ObservableCollection<OlapNodeViewModel>();

        /// <summary>
        /// Raised when the selection changes, with the measure groups to show (null for all).
        /// </summary>
        public event System.EventHandler<EventArgs<string[]>> SelectedValueChanged;

        public void SetContext(Connection conn, bool showAll)
        {
            if (_tree == null)
                _tree = new MeasureGroupTree(Settings.LanguageID);
            _tree.SetOlapContext(DataEngine, conn, showAll);
            _tree.UpdateTreeView();
            Items.Clear();
            Items.AddRange(_tree.Nodes.Select(node => new OlapNodeViewModel(Context, node)));
        }

        /// <summary>
        /// The name of the picked measure group; null or empty when none is picked.
        /// </summary>
        public string SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    OnPropertyChanged(nameof(SelectedValue));
                    SelectedValueChanged?.Invoke(this, new EventArgs<string[]>(SelectedValues));
                }
            }
        }

        /// <summary>
        /// The measure groups to show: null when every group is to be shown.
        /// </summary>
        public string[] SelectedValues => string.IsNullOrEmpty(_selectedValue) ? null : new[] { _selectedValue };
    }

    /// <summary>
    /// Picks one hierarchy of a cube, from a tree of its dimensions and hierarchies that can be
    /// narrowed to some hierarchies, cleared of excluded ones and filtered by measure group; or,
    /// with UseRange, takes the hierarchy's name from a worksheet range.
    /// </summary>
    public class HierarchyPickerViewModel : RangeViewModel
    {
        private Connection _conn;
        private CubeTree _tree;
        private string[] _includedHierarchies;
        private string _selectedHierarchy;
        private string _selectedValue;

        public HierarchyPickerViewModel(ApplicationContext ctx) : this(ctx, null, null, new string[0], null)
        {
        }

        public HierarchyPickerViewModel(ApplicationContext ctx, Connection conn, string[] includedHierarchies, string[] excludedHierarchies, string[] visibleMeasureGroups) : base(ctx, true)
        {
            IsStringVariable = true;
            _tree = new CubeTree(Settings.LanguageID, includedHierarchies, excludedHierarchies);
            // Only dimensions and hierarchies are picked, so members are not shown below them.
            _tree.Options.HierarchiesShowMembers = false;
            _tree.Options.LevelsShowMembers = false;
            ExcludedHierarchies.CollectionChanged += ExcludedHierarchies_CollectionChanged;
            MeasureGroupFilter = new MeasureGroupPickerViewModel(ctx);
            MeasureGroupFilter.SelectedValueChanged += (s, e) =>
            {
                _tree.SetVisibleMeasureGroups(e.Data);
                UpdateItems();
            };
            SetContext(conn, includedHierarchies, excludedHierarchies, visibleMeasureGroups);
        }

        /// <summary>
        /// Raised when another hierarchy is picked.
        /// </summary>
        public event System.EventHandler SelectedHierarchyChanged;

        public OlapNodeOptions Options => _tree.Options;

        public System.Collections.ObjectModel.ObservableCollection<OlapNodeViewModel> Items { get; } = new System.Collections.ObjectModel.ObservableCollection<OlapNodeViewModel>();

        /// <summary>
        /// Hierarchies left out of the tree; changes to the list rebuild the tree.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ExcludedHierarchies { get; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        public MeasureGroupPickerViewModel MeasureGroupFilter { get; }

        public Connection Connection => _conn;

        public void SetContext(Connection conn, string[] includedHierarchies, string[] excludedHierarchies)
        {
            SetContext(conn, includedHierarchies, excludedHierarchies, null);
        }

        /// <summary>
        /// Shows the hierarchies of another cube; null included hierarchies means all of them.
        /// </summary>
        public void SetContext(Connection conn, string[] includedHierarchies, string[] excludedHierarchies, string[] visibleMeasureGroups)
        {
            _conn = conn;
            _includedHierarchies = includedHierarchies;
            _tree.SetIncludedHierarchies(includedHierarchies);
            ExcludedHierarchies.CollectionChanged -= ExcludedHierarchies_CollectionChanged;
            ExcludedHierarchies.Clear();
            foreach (var hierarchy in excludedHierarchies ?? new string[0])
                ExcludedHierarchies.Add(hierarchy);
            ExcludedHierarchies.CollectionChanged += ExcludedHierarchies_CollectionChanged;
            _tree.SetExcludedHierarchies(excludedHierarchies);
            _tree.SetVisibleMeasureGroups(visibleMeasureGroups);
            _tree.SetOlapContext(DataEngine, conn);
            if (conn != null)
                MeasureGroupFilter.SetContext(conn, true);
            UpdateItems();
            UpdateSelectedValue();
        }

        private void ExcludedHierarchies_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            _tree.SetExcludedHierarchies(ExcludedHierarchies.ToArray());
            UpdateItems();
        }

        private void UpdateItems()
        {
            _tree.UpdateTreeView();
            Items.Clear();
            Items.AddRange(_tree.Nodes.Select(node => new OlapNodeViewModel(Context, node)));
        }

        /// <summary>
        /// The unique name of the picked hierarchy. A dimension's unique name is turned into its
        /// default hierarchy, or into its first hierarchy that is not excluded.
        /// </summary>
        public string SelectedHierarchy
        {
            get => _selectedHierarchy;
            set
            {
                if (_conn != null && !string.IsNullOrEmpty(value) && IsDimension(value))
                    value = GetDefaultHierarchy(value);
                if (_selectedHierarchy != value)
                {
                    _selectedHierarchy = value;
                    UpdateSelectedValue();
                    OnPropertyChanged(nameof(SelectedHierarchy));
                    SelectedHierarchyChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The caption of the picked hierarchy.
        /// </summary>
        public string SelectedValue
        {
            get => _selectedValue;
            private set
            {
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    OnPropertyChanged(nameof(SelectedValue));
                }
            }
        }

        private void UpdateSelectedValue()
        {
            if (_conn == null || string.IsNullOrEmpty(_selectedHierarchy))
            {
                SelectedValue = _selectedHierarchy;
                return;
            }

            try
            {
                SelectedValue = DataEngine.GetHierProp(_conn, _selectedHierarchy, "HIERARCHY_CAPTION");
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                SelectedValue = _selectedHierarchy;
            }
        }

        private bool IsDimension(string uniqueName)
        {
            var hierarchies = DataEngine.GetHierarchies(_conn);
            return !hierarchies.Any(h => h["HIERARCHY_UNIQUE_NAME"] == uniqueName)
                && hierarchies.Any(h => h["DIMENSION_UNIQUE_NAME"] == uniqueName);
        }

        private string GetDefaultHierarchy(string dimensionUniqueName)
        {
            string hierarchy = DataEngine.GetDimProp(_conn, dimensionUniqueName, "XL3_DEFAULT_HIERARCHY");
            if (!string.IsNullOrEmpty(hierarchy) && IsAllowed(hierarchy))
                return hierarchy;
            return DataEngine.GetHierarchies(_conn)
                .Where(h => h["DIMENSION_UNIQUE_NAME"] == dimensionUniqueName)
                .Select(h => h["HIERARCHY_UNIQUE_NAME"])
                .FirstOrDefault(IsAllowed);
        }

        private bool IsAllowed(string hierarchy)
        {
            return !ExcludedHierarchies.Contains(hierarchy) && (_includedHierarchies == null || _includedHierarchies.Contains(hierarchy));
        }
    }
}
