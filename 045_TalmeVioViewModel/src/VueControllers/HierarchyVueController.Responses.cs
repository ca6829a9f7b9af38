/*
 * Two handlers serve a hierarchy's member tree to a JavaScript client, each reading query-string
 * values and returning a JSON array of node objects. HierarchyResponse finds a stored view model
 * by connection id and hierarchy name, falling back to the Hierarchy property, and lists folder
 * selections only for hierarchy or dimension requests. HierarchyFolderResponse gets a view model,
 * brings its measure groups and tree depth in line with the query, then either expands one parent
 * node or returns the tree's top level. When a parent's children are only partly loaded, it
 * appends a "More..." node. Both return an empty array when no nodes are found.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.Connections;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        /// <summary>
        /// Method to respond when an AJAX request arrives with Vue Controller set to Hierarchy
        /// </summary>
        /// <param name="json">JSON which represents the requested Hierarchy type</param>
        /// <returns>JSON relating to members - interpreted by JavaScript</returns>
        public async Task<string> HierarchyResponse(string json, Dictionary<string, string> query)
        {
            List<object> members = new List<object>();

            dynamic param = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            Workbook workbook = _ctrl.GetWorkbook(query);
            
            // Both keys must be present: a missing key throws KeyNotFoundException, and a
            // non-integer connId makes int.Parse throw FormatException.
            string hierarchyName = query["hierarchy"];
            int connId = int.Parse(query["connId"]);

            // The JSON "type" value must be numeric so the dynamic cast can map it onto the enum.
            OlapObjectType type = (OlapObjectType)param.type;

            string displayProp = query.ContainsKey("displayProperty") ? query["displayProperty"] : null;

            // The key pairs the connection with the name, so the same hierarchy name on two
            // connections keeps separate view models.
            var key = System.Tuple.Create(connId, hierarchyName);
            HierarchyViewModel hierVM;
            if (!_hierarchies.TryGetValue(key, out hierVM))
                hierVM = Hierarchy;

            // Any other object type skips this block and produces "[]".
            if (type == OlapObjectType.Hierarchy || type == OlapObjectType.Dimension)
            {
                IEnumerable<MemberSelection> folderSelections = await GetFolderSelection(workbook, hierVM, param);
                members.AddRange(folderSelections.Select(m => GetMemberSelectionJson(m, hierVM.Connection, displayProp)));
            }

            return JsonConvert.SerializeObject(members);
        }

        /// <summary>
        /// Method generates a VM based off the Hierarchy Type, sets the VM to expand nodes if given and returns a JSON serialised string
        /// </summary>
        /// <param name="query">Parameters for node lookups</param>
        /// <param name="connJson">Connection for geting access to OLAP properties including schema</param>
        /// <param name="refreshTree">Whether the tree is refreshed before its top level nodes are returned</param>
        /// <returns>Tree view of the node children in Olap form</returns>
        public async Task<string> HierarchyFolderResponse(Dictionary<string, string> query, string connJson, bool refreshTree = true)
        {
            Workbook wb = _ctrl.GetWorkbook(query);

            List<object> members = new List<object>();

            HierarchyViewModel hierarchyVM = await GetHierarchyViewModel(query, connJson);
            HierarchyTreeViewModel tree = hierarchyVM.MemberSelections.TreeView;

            string[] measureGroup = new string[] { };

            // The query supplies at most one measure group; without it the visible set is cleared
            // to empty.
            if (query.ContainsKey("measuregroup"))
            {
                var measureGroupName = query["measuregroup"];
                measureGroup = new string[] { measureGroupName };
            }

            // Resets only on a change: visible {A} with measuregroup=B has equal counts but
            // different first entries, so it resets; no groups and no query gives 0 == 0 and null
            // == null, so it is skipped.
            if ((hierarchyVM != null && hierarchyVM.VisibleMeasureGroups.Count != measureGroup.Length) || (hierarchyVM?.VisibleMeasureGroups.FirstOrDefault() != measureGroup.FirstOrDefault()))
                hierarchyVM.SetVisibleMeasureGroups(measureGroup);

            SetTreeMaxLevel(query, tree);

            IEnumerable<OlapNodeViewModel> nodes = null;
            string parent = query.ContainsKey("parent") ? query["parent"] : null;
            object nextPageDummyNode = null;

            if (!string.IsNullOrEmpty(parent))
            {
                Guid guid;
                OlapNodeViewModel parentNode = null;

                // A parent value that parses as a Guid is matched by Guid; anything else is
                // matched by unique name.
                if (Guid.TryParse(parent, out guid))
                    parentNode = FindParentOlapNode(i => i.Guid == guid, tree.Children);
                else
                    parentNode = FindParentOlapNode(i => i.UniqueName == parent, tree.Children);

                if (parentNode != null)
                {
                    // Children are loaded before they are read, and the node is marked expanded so
                    // the saved state below keeps it open.
                    parentNode.LoadChildren();
                    parentNode.IsExpanded = true;

                    nodes = parentNode.Children.OfType<OlapNodeViewModel>();

                    // Carries count 0 and the parent's Guid so a later "loadNextPage" request can
                    // find the same node.
                    if (!AllChildrenLoaded(parentNode, 1))
                        nextPageDummyNode = CreateDummyNode("More...", "loadNextPage",
                            new KeyValuePair<string, object>("count", 0),
                            new KeyValuePair<string, object>("parent", parentNode.Guid));
                }

                // Runs even when no parent node matched, in which case no nodes are returned.
                tree.SaveCurrentExpandedState();
            }
            else
            {
                // A mismatch with the global show-levels setting rebuilds the tree's OLAP context
                // before it is used.
                if (tree.HierarchiesShowLevels != dhl.Settings.ShowLevelsInMemberTree)
                {
                    tree.SetOlapContext(hierarchyVM.Connection, ((OlapObject)hierarchyVM.Hierarchy).UniqueName, null, wb, true);
                }

                // Applied after any rebuild so that showlevels=false overrides it and lists
                // members instead of levels.
                if (query.ContainsKey("showlevels") && query["showlevels"] == "false")
                {
                    tree.HierarchiesShowLevels = false;
                    tree.HierarchiesShowMembers = true;
                }
                        
                if (refreshTree)
                {
                    RefreshTree(tree);
                }

                nodes = tree.Children;
            }

            if (nodes != null)
            {
                string displayProp = null;

                if (query.ContainsKey("displayProperty"))
                    displayProp = query["displayProperty"];

                foreach (OlapNodeViewModel node in nodes)
                {
                    // Selection is recomputed from the query for each node before it is
                    // serialised.
                    node.IsSelected = IsNodeSelected(node, query);

                    members.Add(CreateJsonNode(dhl.DataEngine, hierarchyVM.Connection, node, null, displayProp));
                }
            }

            // Added after the real children so the paging node is always the last entry.
            if (nextPageDummyNode != null)
            {
                members.Add(nextPageDummyNode);
            }
            
            return JsonConvert.SerializeObject(members);
        }
    }
}
