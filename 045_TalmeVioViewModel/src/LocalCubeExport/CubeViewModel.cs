/*
 * Defines an offline cube export from an OLAP connection and keeps the choices in a Cube. Its
 * Report records chosen measures as member selections on the measures dimension and chosen
 * hierarchies as dimensions moved to the rows axis. The constructor either loads the existing cube
 * named by the connection's offline-cube GUID property, or builds a new one preselected from the
 * workbook's reports on the same connection. It then wraps the measure and dimension trees in
 * checkbox node view models, whose property-change handlers check children that are already in the
 * report as they load. AcceptEdit copies the check states back into the report, validates it,
 * builds the database file, optionally reconnects to that file and rebuilds caches.
 */
using System.IO;
using TalmeVio.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.OfflineCubeExport;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.LocalCubeExport
{
    public class CubeViewModel : SerialisableObjectViewModelBase
    {
        public override string HelpUrl => "https://help.vendor.example/offline-cubes-1043bec6-61f8-40bc-a5df-0b289dbf49c2";

        /// <summary>
        /// The trees are set up before EditingObject is assigned, but the node view models are
        /// created only at the end, because they need Cube.Report to exist.
        /// </summary>
        public CubeViewModel(ApplicationContext ctx, Connection conn) : base(ctx)
        {
            Connection = conn;

            // Setup dimension tree

            _dimTree = new CubeTree(Workbook.LangID);

            // Only hierarchies and measure groups are wanted here; levels, members, named sets,
            // slicers and KPIs are hidden from the dimension tree.
            _dimTree.Options.HierarchiesShowLevels = false;
            _dimTree.Options.HierarchiesShowMembers = false;
            _dimTree.Options.HierarchiesShowNamedSets = false;
            _dimTree.Options.HierarchiesShowSlicers = false;
            _dimTree.Options.LevelsShowMembers = false;
            _dimTree.Options.ShowKpis = false;
            _dimTree.Options.ShowMeasureGroups = true;
            _dimTree.Options.ShowNamedSetsInUnusedAxis = false;
            _dimTree.Options.ShowSetsInFolders = false;

            // The OLAP context has to be set before UpdateTreeView, which fills the nodes from it.
            _dimTree.SetOlapContext(DataEngine, Connection);
            _dimTree.UpdateTreeView();

            // Setup measures tree

            _measTree = new HierarchyTree(Workbook.LangID);

            _measTree.Options.ShowKpis = false;

            // The measures tree is rooted at the hierarchy named by the cube property
            // XL3_MEASURES_HIERARCHY_UNIQUE_NAME.
            _measTree.SetOlapContext(DataEngine, Connection, Settings, DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));
            _measTree.UpdateTreeView();

            // A connection carrying XL3_OFFLINE_CUBE_GUID already belongs to a saved cube, so that
            // cube is edited. new Guid throws FormatException if the property is not a valid GUID
            // string.
            if (Connection.Properties.TryGetValue("XL3_OFFLINE_CUBE_GUID", out string guid))
            {
                EditingObject = Workbook.OfflineCubes[new Guid(guid)];

                // A report without a measures hierarchy name is rebuilt before its selections are
                // read.
                if (Cube.Report.MeasuresHierarchyUniqueName == null)
                    DataEngine.RebuildReport(Cube.Report);
            }
            else
            {
                EditingObject = new Cube();
                Cube.Name = Connection.Cube.Value;

                // A new cube starts from a freshly built report and is preselected below with the
                // measures and hierarchies that the workbook's reports already use.
                Cube.Report = DataEngine.BuildReport(Connection, false);

                GetUsedObjects(out var usedMeasures, out var usedHierarchies);

                // The measures dimension goes to rows first, so the measures added after it are on
                // the rows axis.
                Cube.Report.MeasuresDimension.Move(Axes.Rows);

                foreach (var meas in usedMeasures)
                {
                    AddMeasure(meas);
                }

                foreach (var hier in usedHierarchies)
                {
                    Cube.Report.FindDimension(hier).Move(Axes.Rows);
                }
            }

            // Snapshot of the unique names on the rows axis. Names are removed as matching
            // dimension nodes load checked and as AddDimensions moves hierarchies.
            _preselectedHiers = new HashSet<string>(Cube.Report.Axes[Axes.Rows].Dimensions.Select(d => d.UniqueName));

            // With IsCheckedSyncedWithChildren set, checking a folder checks its children, so a
            // measure group can be selected as a whole.
            MeasureNodes = new ObservableCollectionEx<OlapNodeViewModelWithMembers>(_measTree.Nodes.Select(n => new OlapNodeViewModelWithMembers(Context, Cube.Report, n, null) { IsCheckedSyncedWithChildren = true }));
            MeasureNodes.ItemPropertyChanged += MeasureNodes_ItemPropertyChanged;

            // Only the top-level nodes exist now; children loaded later are disabled in
            // MeasureNodes_ItemPropertyChanged.
            UpdateMeasures(MeasureNodes);

            var measuresHier = DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var measuresDim = DataEngine.GetHierProp(Connection, measuresHier, "DIMENSION_UNIQUE_NAME");
            // The measures hierarchy and its dimension are left out here, so measures can be
            // picked only from the measures tree.
            DimensionNodes = new ObservableCollectionEx<OlapNodeViewModelWithMembers>(_dimTree.Nodes.Where(n => n.UniqueName != measuresHier && n.UniqueName != measuresDim).Select(n => new OlapNodeViewModelWithMembers(Context, Cube.Report, n, null) { IsCheckedSyncedWithChildren = true }));
            DimensionNodes.ItemPropertyChanged += DimensionNodes_ItemPropertyChanged;
        }

        /// <summary>
        /// Runs when a node finishes loading: it subscribes itself to the new children, so deeper
        /// levels get the same treatment when they load, then checks child hierarchies that are
        /// already on the rows axis.
        /// </summary>
        private void DimensionNodes_ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var senderNode = (OlapNodeViewModel)sender;
            if (e.PropertyName == "IsLoading" && senderNode.IsLoading == false)
            {

                foreach (var item in senderNode.Children)
                    item.PropertyChanged += DimensionNodes_ItemPropertyChanged;

                foreach (var child in senderNode.Children.Cast<OlapNodeViewModel>())
                {
                    if (child.Type == OlapObjectType.Dimension && Cube.Report.Axes[Axes.Rows].Dimensions.Any((h => h.UniqueName == child.UniqueName)))
                    {
                        child.IsChecked = true;
                        _preselectedHiers.Remove(child.UniqueName);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the dimension handler, but newly loaded measures are first run through
        /// UpdateMeasures, so unusable ones are disabled before existing selections are checked.
        /// </summary>
        private void MeasureNodes_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var senderNode = (OlapNodeViewModel)sender;
            if (e.PropertyName == "IsLoading" && senderNode.IsLoading == false)
            {
                foreach (var item in senderNode.Children)
                    item.PropertyChanged += MeasureNodes_ItemPropertyChanged;

                UpdateMeasures(senderNode.Children.Cast<OlapNodeViewModel>());

                foreach (var child in senderNode.Children.Cast<OlapNodeViewModel>())
                {
                    if (child.Type == OlapObjectType.Measure && Cube.Report.MeasuresDimension.MemberSelections.Any(m => m.Item.UniqueName == child.UniqueName))
                    {
                        child.IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Recurses only into display folders whose children are loaded; unloaded folders are
        /// handled by the handler when they finish loading.
        /// </summary>
        private void UpdateMeasures(IEnumerable<OlapNodeViewModel> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.Type == OlapObjectType.Measure)
                {
                    if (!CanUseMeasure(node.UniqueName))
                    {
                        node.IsEnabled = false;
                        node.ToolTipText = "Can not use Distinct Counts";
                    }
                }
                else if (node.Type == OlapObjectType.DisplayFolder && node.ChildrenLoaded)
                {
                    UpdateMeasures(node.Children.Cast<OlapNodeViewModel>());
                }
            }
        }

        private bool CanUseMeasure(string uniqueName)
        {
            var measProps = DataEngine.GetMeasureProps(Connection, uniqueName);
            return CanUseMeasure(measProps);
        }

        /// <summary>
        /// MEASURE_AGGREGATOR is parsed as an integer, and the values 8 and 127 make the measure
        /// unusable. A missing key throws KeyNotFoundException, and a non-numeric value throws from
        /// Convert.ToInt32.
        /// </summary>
        private bool CanUseMeasure(Dictionary<string, string> props)
        {
            var aggregator = props["MEASURE_AGGREGATOR"];
            return Convert.ToInt32(aggregator) != 8 && Convert.ToInt32(aggregator) != 127;
        }

        /// <summary>
        /// Null when EditingObject is not a Cube.
        /// </summary>
        public Cube Cube => EditingObject as Cube;

        public Connection Connection { get; private set; }

        private bool _connectToWorkbook = true;
        /// <summary>
        /// Defaults to true; when set, AcceptEdit replaces Connection with a connection to the
        /// newly built file.
        /// </summary>
        public bool ConnectToWorkbook
        {
            get => _connectToWorkbook;
            set
            {
                if (ConnectToWorkbook != value)
                {
                    _connectToWorkbook = value;
                    OnPropertyChanged("ConnectToWorkbook");
                }
            }
        }

        /// <summary>
        /// Name, Path and HideUnusedHierarchiesInUsedDimensions pass straight through to Cube and
        /// raise PropertyChanged only when the value changes.
        /// </summary>
        public string Name
        {
            get => Cube.Name;
            set
            {
                if (Name != value)
                {
                    Cube.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Path
        {
            get => Cube.Path;
            set
            {
                if (Path != value)
                {
                    Cube.Path = value;
                    OnPropertyChanged("Path");
                }
            }
        }

        public bool HideUnusedHierarchiesInUsedDimensions
        {
            get => Cube.HideUnusedHierarchiesInUsedDimensions;
            set
            {
                if (HideUnusedHierarchiesInUsedDimensions != value)
                {
                    Cube.HideUnusedHierarchiesInUsedDimensions = value;
                    OnPropertyChanged("HideUnusedHierarchiesInUsedDimensions");
                }
            }
        }

        public ObservableCollectionEx<OlapNodeViewModelWithMembers> MeasureNodes { get; private set; }
        public ObservableCollectionEx<OlapNodeViewModelWithMembers> DimensionNodes { get; private set; }

        /// <summary>
        /// Node that can open a member selector for a hierarchy and shows how many members are
        /// selected. CreateNode returns this type, so every loaded descendant is one as well.
        /// </summary>
        public class OlapNodeViewModelWithMembers : OlapNodeViewModel
        {
            private Report Report;
            private Connection Connection => Report.Connection;

            public OlapNodeViewModelWithMembers(ApplicationContext ctx, Report rep, OlapNode node, OlapNodeViewModel parent) : base(ctx, node, parent)
            {
                Report = rep;
                ShowMemberSelector = new RelayCommand(_ => OnShowMemberSelector());
                UpdateMemberCountText();
            }

            public ICommand ShowMemberSelector { get; private set; }

            public bool HasMemberSelector => Type == OlapObjectType.Dimension;

            /// <summary>
            /// Dimension-type nodes are hierarchies and use their own name; any other node resolves
            /// to its dimension's XL3_DEFAULT_HIERARCHY.
            /// </summary>
            private string GetHierarchyForSelections()
            {
                if (Type != OlapObjectType.Dimension)
                {
                    return DataEngine.GetDimProp(Connection, UniqueName, "XL3_DEFAULT_HIERARCHY");
                }

                return UniqueName;
            }

            /// <summary>
            /// Makes sure the hierarchy has at least one member set, so index 0 exists, then edits
            /// that set in the member-set editor dialog.
            /// </summary>
            private void OnShowMemberSelector()
            {
                var hier = GetHierarchyForSelections();

                var dim = Report.FindDimension(hier);
                if (dim.MemberSets.Count == 0)
                    dim.MemberSets.Add(new MemberSet());

                var model = dim.MemberSets[0];

                // Items is declared before it is assigned, so the factory lambda can hand each
                // MemberSetViewModel the collection it belongs to.
                SyncedObservableCollection<MemberSet, MemberSetViewModel> Items = null;
                Items = new SyncedObservableCollection<MemberSet, MemberSetViewModel>(
                    dim.MemberSets,
                    m => new MemberSetViewModel(_ctx, m, Items, Report, dim),
                    vm => vm.Model as MemberSet, null, null, true);
                Items.SetupObsCollection();

                var membersVm = new MemberSetViewModel(Context, model, Items, Report, dim);

                FormExtensions.ShowDialog<IMemberSetEditor>(
                    (IMemberSetEditor f) =>
            {
                f.MemberSetViewModel = membersVm;
                f.Dimension = dim;
                f.Report = Report;
                f.HideSlicerSelection = false;
                f.HideExcelRangeSelection = false;
                f.MemberSelectionsOnly = true;
                f.AllowMicroCharts = false;
            },
                    (IMemberSetEditor f) =>
            {
                // After the dialog, only Member and CustomSelectionItem selections are kept, and
                // the count text is refreshed.
                FilterAllowedSelections(dim);

                UpdateMemberCountText();
            });
            }

            private void FilterAllowedSelections(Dimension dim)
            {
                dim.MemberSelections.RemoveAll(sel => !IsItemAllowed(sel.Item));
            }

            private bool IsItemAllowed(SelectionItem item)
            {
                return item is Member || item is CustomSelectionItem;
            }
            /// <summary>
            /// Lazy sequence of the selected members' unique names for this node's hierarchy; it is
            /// empty when Report is null.
            /// </summary>
            public IEnumerable<string> SelectedMembers
            {
                get
                {
                    if (Report == null)
                        yield break;

                    var dim = Report.FindDimension(GetHierarchyForSelections());

                    foreach (var selection in dim.MemberSelections)
                    {
                        yield return selection.Item.UniqueName;
                    }
                }
            }

            /// <summary>
            /// For example, 3 selections give "(3)", and 0 gives null, so no count is shown;
            /// non-dimension nodes are left unchanged.
            /// </summary>
            private void UpdateMemberCountText()
            {
                if (!HasMemberSelector)
                    return;

                var hier = GetHierarchyForSelections();
                var dim = Report.FindDimension(hier);

                if (dim.MemberSelections.Count == 0)
                    MemberCountText = null;
                else
                    MemberCountText = "(" + dim.MemberSelections.Count + ")";
            }

            private string _memberCountText;
            public string MemberCountText
            {
                get => _memberCountText;
                set
                {
                    if (MemberCountText != value)
                    {
                        _memberCountText = value;
                        OnPropertyChanged("MemberCountText");
                    }
                }
            }

            protected override OlapNodeViewModel CreateNode(OlapNode node, OlapNodeViewModel parent)
            {
                return new OlapNodeViewModelWithMembers(Context, Report, node, parent);
            }
        }

        /// <summary>
        /// True while the database file is being built in AcceptEdit.
        /// </summary>
        public bool BuildingFile
        {
            get => _buildingFile;
            set
            {
                if (BuildingFile != value)
                {
                    _buildingFile = value;
                    OnPropertyChanged("BuildingFile");
                }
            }
        }
        /// <summary>
        /// The report is rebuilt after the base cancel, so selections written into Cube.Report
        /// during editing are rebuilt as well.
        /// </summary>
        public override void CancelEdit()
        {
            base.CancelEdit();
            DataEngine.RebuildReport(Cube.Report);
        }

        /// <summary>
        /// The sequence is: copy the check states into the report, validate, build and add the
        /// file, optionally reconnect, refresh the workbook and caches, and then finish the base
        /// edit. Failing validation or a cube that was not added returns without finishing the
        /// edit.
        /// </summary>
        public async override void AcceptEdit()
        {
            //1. Validate:

            //    * There is at least one measure in the measure report
            //    * There is at least one dimension(so not just a cross join of measures)

            AddMeasures(MeasureNodes);
            // Both syncs must run before Validate, which reads the measure selections and the rows
            // axis they produce.
            AddDimensions(DimensionNodes, _preselectedHiers);

            var ok = Validate();
            if (!ok)
            {
                return;
            }

            BuildingFile = true;
            // TryAddAsync is given a predicate matching the cube's Guid and a callback that
            // creates the database file from Connection and Cube.
            await Workbook.OfflineCubes.TryAddAsync(Cube, c => c.Guid == Cube.Guid, () => DataEngine.CreateDatabaseFile(Connection, Cube));
            BuildingFile = false;

            // If the cube did not end up in the collection, the rest of the acceptance is skipped.
            if (!Workbook.OfflineCubes.IsAdded(Cube))
                return;

            // The new connection points at the built file, using the cube's cache settings.
            if (ConnectToWorkbook)
                Connection = DataEngine.Connect(Connection.Type, Cube.Path, Cube.MemberCache, Cube.OlapCache, Cube.CacheData);

            // The workbook stays in editing state while it is re-queried and the connection cache
            // is built.
            await Workbook.SetEditingStateAsync(true);
            if (Workbook.Clients.CellService.CanQueryWorkbook)
                await Workbook.QueryWorkbookAsync(CancellationToken.None, limitToSelection: false, sourceInfo: null);

            await Connection.BuildCacheAsync(CancellationToken.None);
            await Workbook.SetEditingStateAsync(false);

            base.AcceptEdit();
        }

        /// <summary>
        /// Needs a path, at least one measure, and at least one rows-axis dimension besides the
        /// measures hierarchy. For example, a rows axis holding only the measures hierarchy fails.
        /// </summary>
        private bool Validate()
        {
            if (Path.IsNullOrEmpty())
                return false;

            if (Cube.Report.MeasuresDimension.MemberSelections.Count == 0)
                return false;

            if (!Cube.Report.Axes[Axes.Rows].Dimensions.Where(d => d.UniqueName != Cube.Report.MeasuresHierarchyUniqueName).Any())
                return false;

            return true;
        }

        /// <summary>
        /// A display folder with loaded, checked children is handled child by child. A checked
        /// folder whose children are unloaded or all unchecked adds every usable measure whose
        /// MEASUREGROUP_NAME equals the folder's unique name. Measures are added when checked and
        /// enabled, and removed otherwise.
        /// </summary>
        private void AddMeasures(IEnumerable<OlapNodeViewModel> measureNodes)
        {
            var measDim = Cube.Report.MeasuresDimension;
            foreach (var node in measureNodes)
            {
                if (node.Type == OlapObjectType.DisplayFolder)
                {
                    if (node.ChildrenLoaded && node.Children.Any(c => c.IsChecked))
                    {
                        AddMeasures(node.Children.Cast<OlapNodeViewModel>());
                    }
                    else if (node.IsChecked)
                    {
                        var measures = DataEngine.GetMeasures(Connection);
                        foreach (var meas in measures.Where(m => m["MEASUREGROUP_NAME"] == node.UniqueName && CanUseMeasure(m)))
                        {
                            AddMeasure(meas["MEASURE_UNIQUE_NAME"]);
                        }
                    }
                }
                else if (node.Type == OlapObjectType.Measure)
                {
                    if (node.IsChecked && node.IsEnabled)
                    {
                        AddMeasure(node.UniqueName);
                    }
                    else
                    {
                        RemoveMeasure(node.UniqueName);
                    }
                }
            }
        }

        /// <summary>
        /// Skips measures already selected, so repeated syncs add no duplicates.
        /// </summary>
        private void AddMeasure(string meas)
        {
            if (!Cube.Report.MeasuresDimension.MemberSelections.Any(sel => sel.Item.UniqueName == meas))
            {
                Cube.Report.MeasuresDimension.MemberSelections.Add(new MemberSelection(DataEngine.InitMember(Connection, meas)));
            }
        }

        /// <summary>
        /// Removes every selection with this unique name.
        /// </summary>
        private void RemoveMeasure(string meas)
        {
            Cube.Report.MeasuresDimension.MemberSelections.RemoveAll(sel => sel.Item.UniqueName == meas);
        }

        /// <summary>
        /// A dimension that is checked down to its loaded leaves gets all of its hierarchies from
        /// the data engine, including unloaded ones. Otherwise only the loaded, checked hierarchy
        /// nodes are moved. Each moved name is removed from preselectedHiers.
        /// </summary>
        private void AddDimensions(IEnumerable<OlapNodeViewModel> dimensionNodes, HashSet<string> preselectedHiers)
        {
            foreach (var node in dimensionNodes)
            {
                if (tree.IsCheckedAndAllChildrenChecked(node))
                {
                    var hiers = DataEngine.GetDimHiers(Connection, node.UniqueName);
                    foreach (var hier in hiers)
                    {
                        var hierUn = hier["HIERARCHY_UNIQUE_NAME"];

                        Cube.Report.FindDimension(hierUn).Move(Axes.Rows);
                        preselectedHiers.Remove(hierUn);
                    }
                }
                else
                {
                    var hierarchies = FindHierarchies(node);
                    foreach (var dim in hierarchies)
                    {
                        if (dim.IsChecked)
                        {
                            Cube.Report.FindDimension(dim.UniqueName).Move(Axes.Rows);
                            preselectedHiers.Remove(dim.UniqueName);

                            tree.AllChildrenChecked(dim);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks only loaded children and yields Dimension-type nodes without descending into them,
        /// so hierarchies inside folders are found but their own children are not.
        /// </summary>
        private IEnumerable<OlapNodeViewModel> FindHierarchies(OlapNodeViewModel node)
        {
            foreach (var n in node.Children.OfType<OlapNodeViewModel>())
            {
                if (n.Type == OlapObjectType.Dimension)
                    yield return n;
                else
                {
                    foreach (var h in FindHierarchies(n))
                    {
                        yield return h;
                    }
                }
            }
        }

        /// <summary>
        /// Collects what the workbook's reports on the same connection use, with the HashSets
        /// removing duplicates across reports.
        /// </summary>
        private void GetUsedObjects(out HashSet<string> measures, out HashSet<string> hierarachies)
        {
            measures = new HashSet<string>();
            hierarachies = new HashSet<string>();

            var measHierUn = DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            var reports = Workbook.ReportObjects.Where(r => r.Connection.Id == Connection.Id);
            foreach (var rep in reports)
            {
                var measHier = rep.FindDimension(measHierUn);

                // Measures are taken only from reports whose measures hierarchy is not on the
                // filters axis.
                if (measHier.Dimensions.Axis.ID != Axes.Filters)
                {
                    // Get specific measures

                    bool foundMeasures = false;
                    // Only plain Member selections count as specific measures.
                    foreach (var sel in measHier.MemberSets.SelectMany(set => set.MemberSelections))
                    {
                        if (sel.Item is Member)
                        {
                            measures.Add(sel.Item.UniqueName);
                            foundMeasures = true;
                        }
                    }
                    // Without such selections the measures hierarchy's default member is used; a
                    // MetadataException leaves no measure for that report.
                    if (!foundMeasures)
                    {
                        // Probably an expression - just add the default measure...

                        try
                        {
                            measures.Add(DataEngine.GetHierProp(Connection, measHierUn, "DEFAULT_MEMBER"));
                        }
                        catch (MetadataException)
                        {
                        }
                    }
                }

                // Hierarchies come from non-filter axes that use dimension selections, excluding
                // the measures hierarchy.
                var hier = rep.Axes.Where(ax => ax.ID != Axes.Filters && ax.UsingDimensionSelections).SelectMany(ax => ax.Dimensions, (ax, dim) => new { ax = ax, dim = dim }).Where(a => a.dim.UniqueName != measHierUn).Select(a => a.dim);
                hierarachies.UnionWith(hier.Select(d => d.UniqueName));
            }
        }

        private HashSet<string> _preselectedHiers;
        private CubeTree _dimTree;
        private HierarchyTree _measTree;
        private bool _buildingFile;
        /// <summary>
        /// Used by AddDimensions to test whether a dimension node is checked all the way down.
        /// </summary>
        private TreeCheckboxManager tree = new TreeCheckboxManager();
    }

    /// <summary>
    /// Reads the check state of a checkbox tree: children that have not been loaded yet follow
    /// their parent.
    /// </summary>
    public class TreeCheckboxManager
    {
        /// <summary>
        /// True when the node is checked and so is every loaded node below it.
        /// </summary>
        public bool IsCheckedAndAllChildrenChecked(ListItemViewModelBase node)
        {
            return node.IsChecked && AllChildrenChecked(node);
        }

        /// <summary>
        /// True when every loaded node below this one is checked.
        /// </summary>
        public bool AllChildrenChecked(ListItemViewModelBase node)
        {
            var parent = node as ListItemWithChildrenViewModelBase;
            // A node without children, or whose children are not loaded, counts as fully checked.
            // For example, a checked dimension with unloaded children gives true, while one with a
            // loaded, unchecked child gives false.
            return parent == null || !parent.ChildrenLoaded || parent.Children.All(IsCheckedAndAllChildrenChecked);
        }
    }
}
