/*
 * Serves JSON to a client-side member tree for one OLAP hierarchy. Each hierarchy's view model is
 * cached in _hierarchies under the pair (connection id, hierarchy unique name), and
 * GetHierarchyViewModel fills that cache through AddHierarchy, so tree operations call it first.
 * Nodes are found by guid or unique name with FindParentOlapNode, which only walks branches whose
 * children are already loaded. Requests then toggle expansion or selection, page in further
 * children, or turn nodes into anonymous objects via CreateJsonNode that Newtonsoft.Json
 * serialises. Context.Workbook and Context.DataEngine supply the workbook grids, slicers and
 * metadata properties.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        /// <summary>
        /// Turns one folder item from the client into member selections. item.uniqueName is tried
        /// as a Guid first and otherwise matched as a unique name. When no loaded node matches, the
        /// selections of a fresh SelectedMembersViewModel with nothing added are returned.
        /// </summary>
        private async Task<IEnumerable<MemberSelection>> GetFolderSelection(Workbook book, HierarchyViewModel hierVM, dynamic item)
        {
            // Try parse as guid
            string un = item.uniqueName;
            Guid g;
            HierarchyTreeViewModel tvm = hierVM.MemberSelections.TreeView;
            SelectedMembersViewModel selectedMembers = new SelectedMembersViewModel() { Connection = hierVM.Connection, Hierarchy = hierVM.Hierarchy.UniqueName };

            OlapNodeViewModel selNode;
            if (Guid.TryParse(un, out g))
            {
                // Only branches whose children are already loaded are searched, so a node under a
                // collapsed, never-loaded parent is not found.
                selNode = HierarchyVueController.FindParentOlapNode(n => n.Guid == g, tvm.Children);
            }
            else
            {
                selNode = HierarchyVueController.FindParentOlapNode(n => n.UniqueName == un, tvm.Children);
            }

            if (selNode != null)
            {
                // Children are loaded before the walk so that ForAllNodes has nodes to visit under
                // the found node.
                selNode.LoadChildren();
                await ListItemWithChildrenViewModelBase.ForAllNodes(selNode.Children, child =>
                {
                    // Each visited child is cast with as and added on its own to the shared
                    // selectedMembers.
                    OlapNodeViewModel onvm = child as OlapNodeViewModel;
                    selectedMembers.AddNodes(new[] { onvm });
                });
            }

            return selectedMembers.MemberSelections;
        }

        /// <summary>
        /// The query's value for the key, or null when the query has no such key.
        /// </summary>
        internal static string GetStringParam(Dictionary<string, string> query, string key)
        {
            return query.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>
        /// The payload is a JSON array of items that each carry a uniqueName. Each item yields its
        /// own selection list, and the lists are flattened into one JSON array; two items giving 3
        /// and 2 selections give a single array of 5. An empty string, not "[]", is returned when
        /// nothing was collected, such as for an empty array or with no workbook open.
        /// </summary>
        public async Task<string> GetMemberSelectionsFromFolder(Dictionary<string, string> query, string json)
        {
            // Parse the connection
            ConnectionViewModel connVM = (await _connections.GetConnection(query, HierarchyVueController.GetStringParam(query, "connId"), false));
            IConnection conn = connVM.GetConnection();

            // Get hierarchy
            string hierarchy = query["hierarchy"];
            HierarchyViewModel hierViewModel = await GetHierarchyViewModel(query, HierarchyVueController.GetStringParam(query, "connId"));

            // De-serialise payload
            dynamic items = JsonConvert.DeserializeObject(json);
            List<IEnumerable<MemberSelection>> selections = new List<IEnumerable<MemberSelection>>();
            foreach (var item in items)
            {
                // Get Additional selection coming from folder and converts
                Workbook wb = Context.Workbook;
                // Without an open workbook the item is skipped and adds no list.
                if (wb != null)
                {
                    IEnumerable<MemberSelection> memListFromCurrentItem = await GetFolderSelection(wb, hierViewModel, item);
                    selections.Add(memListFromCurrentItem);
                }
            }

            // Flatten into one list and serialise
            return selections.Any() ? JsonConvert.SerializeObject(selections.SelectMany(s => s)) : "";
        }

        /// <summary>
        /// Builds a JSON list of {key, Value, trackActiveCell} for a dimension. Slicers from the
        /// workbook come first with trackActiveCell false, then grids that track the active cell
        /// come with true. A missing "dimension" key throws KeyNotFoundException.
        /// </summary>
        private string GetAvailableSlicers(Dictionary<string, string> query)
        {
            string dimension = query["dimension"];

            var items = new List<object>();

            if (Context.Workbook != null)
            {
                SlicerSelectionViewModel ssvm = new SlicerSelectionViewModel()
                {
                    CubeHierarchy = dimension,
                };

                foreach (SlicerSelectionViewModel.SlicerItem si in ssvm.Items)
                {
                    items.Add(new { key = si.Slicer.Guid, Value = si.Caption, trackActiveCell = false });
                }
            }

            foreach (SlicerSelectionViewModel.ActiveCellItem si in GetActiveCellsItems(dimension))
            {
                items.Add(new { key = si.SourceGrid.Guid, Value = si.Caption, trackActiveCell = true });
            }

            return JsonConvert.SerializeObject(items);
        }

        /// <summary>
        /// Lazy iterator that yields nothing without a workbook or with a null dimension. A grid
        /// qualifies only if it tracks the active cell, has a report, and that report holds the
        /// dimension on the Rows or Columns axis, so a dimension on any other axis is left out.
        /// </summary>
        private IEnumerable<SlicerSelectionViewModel.ActiveCellItem> GetActiveCellsItems(string dimension)
        {
            if (Context.Workbook != null && dimension != null)
            {
                IEnumerable<Grid> activeCellGrids = Context.Workbook.FindGrids(grid => grid.ActiveCellTracking && grid.Report != null);
                foreach (Grid g in activeCellGrids)
                {
                    TalmeVio.Data.ReportDefinition.Dimension dim;
                    if (g.Report.TryFindDimension(dimension, out dim) && dim != null)
                    {
                        if (dim.Dimensions.Axis.ID == Axes.Columns || dim.Dimensions.Axis.ID == Axes.Rows)
                        {
                            yield return new SlicerSelectionViewModel.ActiveCellItem(g, dimension);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers a view model under (conn.Id, un). An existing entry is left untouched and the
        /// passed vm is then ignored. When vm is null and conn is a Connection, a model is built
        /// from DataEngine.InitDimension; for any other IConnection vm stays null and null is
        /// stored under the key.
        /// </summary>
        protected virtual void AddHierarchy(Dictionary<string, string> query, IConnection conn, string un, HierarchyViewModel vm)
        {
            System.Tuple<int, string> tup = System.Tuple.Create(conn.Id, un);
            if (!_hierarchies.ContainsKey(tup))
            {
                if (vm == null)
                {
                    if (conn is Connection netConnection)
                    {
                        Dimension hier = DataEngine.InitDimension(netConnection, un);
                        vm = new HierarchyViewModel
                        {
                            Connection = netConnection,
                            Hierarchy = hier
                        };
                    }
                }
                _hierarchies.Add(tup, vm);
            }
        }

        /// <summary>
        /// connJson is parsed as JSON and its connId, together with query["hierarchy"], forms the
        /// cache key. Only on a cache miss is the connection resolved and the hierarchy added. The
        /// final indexer throws if AddHierarchy stored nothing under this same key.
        /// </summary>
        protected virtual async Task<HierarchyViewModel> GetHierarchyViewModel(Dictionary<string, string> query, string connJson)
        {
            string hierarchy = query["hierarchy"];

            dynamic connInfo = JsonConvert.DeserializeObject(connJson);
            int connId = connInfo.connId;

            System.Tuple<int, string> connHierTup = System.Tuple.Create(connId, hierarchy);
            if (!_hierarchies.ContainsKey(connHierTup))
            {
                ConnectionViewModel connVM = (await _connections.GetConnection(query, connJson, false));
                IConnection conn = connVM.GetConnection();

                AddHierarchy(query, conn, hierarchy, null);
            }

            return _hierarchies[connHierTup];
        }

        /// <summary>
        /// Normalises the caller's query dictionary in place before building the response. Empty
        /// "parent" and "maxlevel" values are removed so they count as absent, and the extend and
        /// collapse flags are always forced to "false".
        /// </summary>
        protected async Task<string> GetMemberTree(Dictionary<string, string> query, string connJson, bool refreshTree = true)
        {
            if (query.ContainsKey("parent") && string.IsNullOrEmpty(query["parent"]))
            {
                query.Remove("parent");
            }

            if (query.TryGetValue("maxlevel", out var maxlevel) && string.IsNullOrEmpty(maxlevel))
            {
                query.Remove("maxlevel");
            }

            query["extendForHierarchy"] = "false";
            query["collapseHierarchy"] = "false";

            return await HierarchyFolderResponse(query, connJson, refreshTree);
        }

        /// <summary>
        /// Reports whether page pages of ChildrenToRetrieve cover the parent's child count. For
        /// example, page size 50, page 2 and 120 children gives 100 &gt;= 120, which is false, so
        /// more remain. With no page size set, paging is off and the result is true.
        /// </summary>
        private bool AllChildrenLoaded(OlapNodeViewModel p, int page)
        {
            int childCount = p.NodeBuilder.GetLargeChildCount();
            if (p.NodeBuilder.ChildrenToRetrieve != null)
            {
                return p.NodeBuilder.ChildrenToRetrieve * page >= childCount;
            }

            return true;
        }

        /// <summary>
        /// Returns the next page of a paged parent's children as JSON. The parent is looked up by
        /// guid, or else by unique name. With no matching node, or a parent that is not paged, the
        /// result is "[]".
        /// </summary>
        private async Task<string> GetMemberTreeNextPage(Dictionary<string, string> query, string connJson)
        {
            List<object> tree = new List<object>();

            HierarchyViewModel hierarchy = await GetHierarchyViewModel(query, connJson);
            HierarchyTreeViewModel tvm = hierarchy.MemberSelections.TreeView;
            string guidString = query["parent"];

            OlapNodeViewModel realParent = null;
            if (Guid.TryParse(guidString, out var g))
            {
                realParent = HierarchyVueController.FindParentOlapNode(i => i.Guid == g, tvm.Children);
            }
            else
            {
                realParent = HierarchyVueController.FindParentOlapNode(i => i.UniqueName == guidString, tvm.Children);
            }

            if (realParent != null && realParent.NodeBuilder.ChildrenToRetrieve != null)
            {
                // A temporary node with the same type, unique name and options loads just the
                // requested slice, so the real parent's existing children are not reloaded.
                OlapNodeViewModel newParent = new OlapNodeViewModel(Context, tvm.Connection, realParent.Type, realParent.UniqueName);
                newParent.NodeBuilder.Options = realParent.NodeBuilder.Options;

                // int.Parse throws when "pageCount" is missing or not a number.
                int pageCount = int.Parse(query["pageCount"]);
                int nextPage = pageCount + 1;
                newParent.NodeBuilder.ChildrenToRetrieve = realParent.NodeBuilder.ChildrenToRetrieve;
                // The start offset is page size times (pageCount + 1); with size 50 and pageCount
                // 1, loading starts at child 100. Value is safe here because the null case was
                // excluded above.
                newParent.NodeBuilder.ChildrenToRetrieveStart = realParent.NodeBuilder.ChildrenToRetrieve.Value * nextPage;
                newParent.NodeBuilder.CompleteLoading();
                newParent.LoadChildren();

                IEnumerable<OlapNodeViewModel> newChildren = newParent.Children.OfType<OlapNodeViewModel>();
                // The new children are attached to the real parent so that later lookups by
                // FindParentOlapNode can reach them.
                realParent.Children.AddRange(newParent.Children);

                string prop = null;
                if (query.ContainsKey("displayProperty"))
                {
                    prop = query["displayProperty"];
                }

                // An optional "displayProperty" is passed through so that each node's
                // extendedCaption can come from that member property.
                tree.AddRange(newChildren.Select(i => CreateJsonNode(Context.DataEngine, hierarchy.Connection, i, null, prop)));

                if (!AllChildrenLoaded(realParent, pageCount))
                {
                    // A non-selectable "More..." leaf carries the next page number and the parent
                    // guid so the client can request the following page.
                    tree.Add(CreateDummyNode("More...", action: "loadNextPage", props: new KeyValuePair<string, object>[] { new KeyValuePair<string, object>("count", nextPage), new KeyValuePair<string, object>("parent", realParent.Guid) }));
                }
            }

            return JsonConvert.SerializeObject(tree);
        }

        /// <summary>
        /// "maxlevel" holds a level unique name, and its LEVEL_NUMBER property becomes the tree's
        /// MaxMemberLevel. A missing or unparsable value gives null.
        /// </summary>
        private void SetTreeMaxLevel(Dictionary<string, string> query, HierarchyTreeViewModel vm)
        {
            int? maxlevel = null;
            if (query.ContainsKey("maxlevel"))
            {
                var ml = query["maxlevel"];
                var levelNumberUntyped = Context.DataEngine.GetLevelProp(vm.Connection, ml, "LEVEL_NUMBER");                
                if (int.TryParse(levelNumberUntyped, out int levelnum))
                {
                    maxlevel = levelnum;
                }
            }

            // The tree is rebuilt only when the limit actually changes, which avoids a reload and
            // a selection reset on repeated requests.
            if (vm.Options.MaxMemberLevel != maxlevel)
            {
                vm.Options.MaxMemberLevel = maxlevel;
                RefreshTree(vm);
            }
        }

        /// <summary>
        /// Overridable hook; the base version ignores the query and returns the node's own flag.
        /// </summary>
        protected virtual bool IsNodeSelected(OlapNodeViewModel node, Dictionary<string, string> query)
        {
            return node.IsSelected;
        }

        /// <summary>
        /// Clears the selection and rebuilds the tree. The expanded state must be saved before
        /// UpdateTreeView and restored after it, or the open branches would collapse.
        /// </summary>
        private void RefreshTree(HierarchyTreeViewModel treeView)
        {
            treeView.ClearSelection();
            treeView.SaveCurrentExpandedState();

            treeView.UpdateTreeView();

            treeView.RestoreExpandedState();
        }

        /// <summary>
        /// Flips expansion only on nodes whose children are loaded; otherwise nothing changes. "ok"
        /// is returned even when no node matched.
        /// </summary>
        private async Task<string> ToggleMemberTreeNode(Dictionary<string, string> query, string connJson)
        {
            await SetNodeState(query, connJson, (node) =>
            {
                if (node.ChildrenLoaded)
                {
                    node.IsExpanded = !(node.IsExpanded);
                }
            });
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Flips selection on the matched node unconditionally and returns "ok" whether or not a
        /// node was found.
        /// </summary>
        private async Task<string> SelectMemberTreeNode(Dictionary<string, string> query, string connJson)
        {
            await SetNodeState(query, connJson, (node) =>
            {
                node.IsSelected = !(node.IsSelected);
            });

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Resolves the node only by the "guid" key. A missing or unparsable guid, or no loaded
        /// match, makes this a silent no-op.
        /// </summary>
        private async Task SetNodeState(Dictionary<string, string> query, string connJson, Action<OlapNodeViewModel> setState)
        {
            HierarchyViewModel hierarchy = await GetHierarchyViewModel(query, connJson);
            HierarchyTreeViewModel tvm = hierarchy.MemberSelections.TreeView;
            if (query.ContainsKey("guid"))
            {
                if (Guid.TryParse(query["guid"], out Guid g))
                {
                    OlapNodeViewModel node = HierarchyVueController.FindParentOlapNode(n => n.Guid == g, tvm.Children);
                    if (node != null)
                    {
                        setState(node);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first match, or null. It recurses only
        /// into nodes whose children are loaded, so it never triggers loading. Children that are
        /// not OlapNodeViewModel are skipped by OfType.
        /// </summary>
        public static OlapNodeViewModel FindParentOlapNode(Predicate<OlapNodeViewModel> predicate, IEnumerable<OlapNodeViewModel> nodes)
        {
            foreach (OlapNodeViewModel child in nodes)
            {
                if (predicate(child))
                {
                    return child;
                }

                if (child.ChildrenLoaded)
                {
                    OlapNodeViewModel result = FindParentOlapNode(predicate, child.Children.OfType<OlapNodeViewModel>());
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// An ExpandoObject is used so that arbitrary extra properties can be added through its
        /// IDictionary view and serialise as ordinary JSON fields. A prop whose key matches a fixed
        /// member such as "label" makes Add throw ArgumentException.
        /// </summary>
        private dynamic CreateDummyNode(string label, string action, params KeyValuePair<string, object>[] props)
        {
            dynamic loadMoreNode = new System.Dynamic.ExpandoObject();
            loadMoreNode.dummy = true;
            loadMoreNode.isLeaf = true;
            loadMoreNode.selectable = false;
            loadMoreNode.label = label;
            loadMoreNode.action = action;

            var dict = (loadMoreNode as System.Collections.Generic.IDictionary<string, object>);
            foreach (var pair in props)
            {
                dict.Add(pair);
            }
            return loadMoreNode;
        }

        /// <summary>
        /// Produces one of three JSON shapes: hierarchy nodes with a default level, tabular
        /// aggregate measure nodes with table, column and aggregate fields, and the general shape
        /// for all other nodes.
        /// </summary>
        public static object CreateJsonNode(DataEngine dataEngine, TalmeVio.Data.Connection conn, OlapNodeViewModel c, List<object> childtree, string prop = null)
        {
            if (c.Type == View.OlapObjectType.Hierarchy)
            {
                // The dimension property gives a hierarchy unique name, and that hierarchy's
                // caption is then read for defaultLevel.
                string defaultHierarchy = dataEngine.GetDimProp(conn, c.UniqueName, "XL3_DEFAULT_HIERARCHY");
                string defaultCaption = dataEngine.GetHierProp(conn, defaultHierarchy, "HIERARCHY_CAPTION");
                return new
                {
                    uniqueName = c.UniqueName,
                    caption = c.Caption,
                    guid = c.Guid.ToString(),
                    type = c.Type.ToString(),
                    children = childtree,
                    imageType = c.ImageType.ToString(),
                    defaultLevel = new
                    {
                        uniqueName = defaultHierarchy,
                        caption = defaultCaption
                    }
                };
            }
            else if (c.NodeBuilder is View.TabularAggregateMeasureNode taborlap)
            {
                return new
                {
                    uniqueName = c.UniqueName,
                    caption = c.Caption,
                    extendedCaption = c.Caption,
                    guid = c.Guid.ToString(),
                    type = c.Type.ToString(),
                    tableName = taborlap.TableName,
                    columnName = taborlap.ColumnName,
                    aggregateType = taborlap.AggregateType,
                    imageType = c.ImageType.ToString(),
                    isLeaf = (taborlap.ChildCount == 0),
                    isExpanded = c.IsExpanded
                };
            }

            // extendedCaption starts as the plain caption. When prop is given, it is taken from
            // the MemberNode metadata if present, or else from the data engine's member property.
            // An empty result keeps the caption, and any exception is swallowed and leaves it
            // unchanged.
            string caption = c.Caption;
            if (!string.IsNullOrEmpty(prop))
            {
                try
                {
                    string newcaption;
                    if (!(c.NodeBuilder is View.MemberNode cn && cn.Metadata != null && cn.Metadata.TryGetValue(prop, out newcaption)))
                    {
                        newcaption = dataEngine.GetMemberProp(conn, c.UniqueName, prop);
                    }

                    if (!StringExtensions.IsNullOrEmpty(newcaption))
                    {
                        caption = newcaption;
                    }
                }
                catch
                {

                }
            }

            // Nodes other than measures, and measures without a description, get an empty string
            // rather than null.
            string desc = "";
            if (c.NodeBuilder is View.MeasureNode mn && mn.Description != null)
            {
                desc = mn.Description;
            }
            string taggTable = null;
            string taggColumn = null;
            string aggr = null;
            // For measures, the aggregation table, column and aggregator are read from the measure
            // properties, and any key that is absent stays null.
            if (c.NodeBuilder is View.MeasureNode)
            {
                Dictionary<string, string> props = dataEngine.GetMeasureProps(conn, c.UniqueName);
                props.TryGetValue("XL3_MEAS_AGG_TABLE", out taggTable);
                props.TryGetValue("XL3_MEAS_AGG_COLUMN", out taggColumn);
                props.TryGetValue("MEASURE_AGGREGATOR", out aggr);
            }

            // uniqueName falls back to the guid. isLeaf is true for loaded nodes with no children,
            // or for measures and named sets whose large child count is zero or less; other
            // unloaded nodes report false. caption stays raw, while extendedCaption carries the
            // override.
            return new
            {
                uniqueName = c.UniqueName ?? c.Guid.ToString(),
                caption = c.Caption,
                extendedCaption = caption,
                guid = c.Guid.ToString(),
                type = c.Type.ToString(),
                children = childtree,
                imageType = c.ImageType.ToString(),
                isLeaf = (c.ChildrenLoaded && c.Children.Count == 0) || ((c.Type == View.OlapObjectType.Measure || c.Type == View.OlapObjectType.NamedSet) && c.NodeBuilder.GetLargeChildCount() <= 0),
                parentNode = (c.Parent is OlapNodeViewModel n) ? n.UniqueName : null,
                defaultMeasure = c.HighlightAsDefault,
                tabTableName = taggTable,
                tabColumnName = taggColumn,
                aggr,
                isExpanded = c.IsExpanded,
                isSelected = c.IsSelected,
                description = desc
            };
        }

        /// <summary>
        /// Lists the levels of query["hierarchy"] as JSON, built from a LevelPickerViewModel's
        /// nodes on the Hierarchy connection. A missing "hierarchy" key throws
        /// KeyNotFoundException.
        /// </summary>
        private string GetHierarchyLevels(Dictionary<string, string> query)
        {
            string hier = query["hierarchy"];
            LevelPickerViewModel lp = new LevelPickerViewModel(Context, Hierarchy.Connection, hier, null);
            var tree = new List<object>();

            var nodes = lp.Nodes;

            LoadChildren(nodes, tree, Hierarchy.Connection);

            // Missing or unparsable includeLeaves adds no LEAVES entry. A missing key is treated
            // the same way.
            if (query.TryGetValue("includeLeaves", out string includeLeavesValue) && bool.TryParse(includeLeavesValue, out bool includeLeaves) && includeLeaves)
            {
                // The added entry has only a uniqueName and a caption, and the caption is the
                // localized "simpDescendantsLowest" text.
                tree.Add(new { uniqueName = "LEAVES", caption = TextResources.GetString("simpDescendantsLowest") });
            }

            return JsonConvert.SerializeObject(tree);
        }
    }
}
