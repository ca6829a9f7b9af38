/*
 * Builds the JSON the hierarchy selection UI reads: member tree nodes, the option menu for a
 * selection, serialized member selections and quick member search results. Requests arrive as
 * query dictionaries. Methods resolve the workbook through _ctrl, read or change the current
 * Hierarchy's member selections, and return strings serialized by Newtonsoft.Json from anonymous
 * objects. GetMemberSelectionsJson passes each selection to GetMemberSelectionJson, which uses
 * GetSelectionItemJson to map the item's runtime type to a type tag and name. Quick search cancels
 * any running query, runs the data engine search off the calling thread, then maps each hit to its
 * chain of tree nodes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        #region Member Tree
        /// <summary>
        /// Walks the node tree depth-first. Only children that are OlapNodeViewModel are followed;
        /// other child types are skipped.
        /// </summary>
        public void LoadChildren(IEnumerable<OlapNodeViewModel> children, List<dynamic> tree, Connection conn, string displayProperty = null)
        {
            foreach (var child in children)
            {
                var ch = new List<dynamic>();
                // The recursion runs before the Add, so each parent's JSON node is created with
                // its full child list already filled in.
                LoadChildren(child.Children.OfType<OlapNodeViewModel>(), ch, conn, displayProperty);
                tree.Add(CreateJsonNode(dhl.DataEngine, conn, child, ch, displayProperty));
            }
        }
        #endregion

        #region Selection Menus
        /// <summary>
        /// Rebuilds a MemberSelection from the client's JSON, wraps it in a SelectedMemberViewModel
        /// and turns that view model's menu items into a JSON array. If no selection can be
        /// rebuilt, the result is an empty array "[]".
        /// </summary>
        private string GetSelectionItemMenu(Dictionary<string, string> query, string json)
        {
            var itemMenu = new List<dynamic>();

            var oldSelection = (dynamic)JsonConvert.DeserializeObject(json);

            MemberSelection memberSelection = GetMemberSelectionFromJson(oldSelection, _ctrl.GetWorkbook(query), this.Hierarchy.Connection, this.Hierarchy.Report, this.Hierarchy.Hierarchy);

            if (memberSelection != null)
            {
                var selectionvm = new SelectedMemberViewModel();
                selectionvm.SetContext(Hierarchy.Connection, Hierarchy.Hierarchy.UniqueName, memberSelection, true, false, false, false);

                // KPI selections get a flat menu with one entry per KpiParts value returned by
                // GetOrderedValues, with zero offsets and no children. Other selections use the
                // view model's item list instead.
                if (selectionvm.SelectedItem.Selection.Item is Kpi)
                {
                    // Add the KPI parts
                    itemMenu.AddRange(Enumerable.Cast<KpiParts>(Enum.GetOrderedValues(typeof(KpiParts))).Select(p => new { caption = selectionvm.GetCaptionForKpiPart(p, false), selectionType = MemberSelectionType.None, part = p, offset = 0, lagOffset = 0, isEnabled = true, isMeasure = false }));
                }
                else
                {
                    foreach (var item in selectionvm.Items)
                    {
                        // The in-cell-chart flag is taken from each item's own MemberSelection; a
                        // null MemberSelection gives false.
                        var isInCellChart = item.MemberSelection?.Item is MicroChartMember;
                        itemMenu.Add(GetSelectionMenu(item, selectionvm.IsMeasure, isInCellChart));
                    }
                }
            }

            return JsonConvert.SerializeObject(itemMenu);
        }

        /// <summary>
        /// Recurses into children with the same isMeasure and isInCellChart flags, so a whole
        /// submenu shares them. Each child must be a MemberSelectionItem for the cast in the
        /// children projection. The checkable and renamable flags come from the item's runtime
        /// subclass. Offsets are null when the item has no MemberSelection or no offset.
        /// </summary>
        public static dynamic GetSelectionMenu(SelectedMemberViewModel.MemberSelectionItem item, bool isMeasure, bool isInCellChart)
        {
            var isCheckable = false;
            var isChecked = false;
            if (item is SelectedMemberViewModel.MemberSelectionCheckableItem checkableItem)
            {
                isCheckable = true;
                isChecked = checkableItem.Checked;
            }


            var isRenamable = item is SelectedMemberViewModel.MemberSelectionRenameItem;

            return new
            {
                caption = item.Caption,
                selectionType = item.MemberSelectionType,
                offset = item.MemberSelection?.Offset?.Value,
                lagOffset = item.MemberSelection?.Offset2?.Value,
                isEnabled = item.IsEnabled,
                isMeasure,
                isInCellChart,
                children = item.Children.Select(child => GetSelectionMenu((SelectedMemberViewModel.MemberSelectionItem)child, isMeasure, isInCellChart)),
                isCheckable,
                isChecked,
                tabularAggregateType = item.TabularAggregateType,
                isRenamable,
            };
        }
        #endregion

        /// <summary>
        /// Sets the aggregate of the tabular measure at the given selection index, then returns the
        /// JSON for the whole hierarchy. The query must hold "index" and "tabularAggregate", the
        /// index must be inside the selection list, and that selection's item must be a
        /// TabularAggregateMeasure. Otherwise the parse, the indexer or the cast throws.
        /// </summary>
        private string SetTabularAggregate(Dictionary<string, string> query)
        {
            var items = Hierarchy.MemberSelections.SelectedMembers.Selections;
            var index = int.Parse(query["index"]);
            var selItem = items[index];
            var measure = (TabularAggregateMeasure)selItem.SelectedItem.Selection.Item;
            measure.Aggregate = query["tabularAggregate"].ParseEnum<TabularAggregateTypes>();

            // Caption and unique name are regenerated only when the column resolves. If it does
            // not, the new aggregate is kept but the old caption and name stay.
            var measureColumn = DataEngine.GetColumnForTabularAggregateMeasure(Hierarchy.Connection, measure);
            if (measureColumn != null)
            {
                measure.Caption = TabularCaptionHelper.GetCaption(measureColumn, measure.Aggregate);
                measure.UniqueName = DataEngine.FixMemberName(Hierarchy.Connection, measure.Caption, Hierarchy.Hierarchy.UniqueName);
                // The measure was changed in place, so the same selection is passed back to
                // UpdateSelection only after its caption and name are set.
                selItem.UpdateSelection(selItem.SelectedItem.Selection);
            }

            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }

        /// <summary>
        /// Measure status is decided once, from the Dimension that Closest returns for the first
        /// selection. If that is the Measures dimension, every selection whose item is a Member is
        /// flagged as a measure. An empty list gives an empty list, and a first selection with no
        /// Dimension makes the flag false for all.
        /// </summary>
        public List<dynamic> GetMemberSelectionsJson(List<MemberSelection> memberSelections, Connection conn, string displayProperty = null)
        {
            var selections = new List<dynamic>();

            var firstItem = memberSelections.FirstOrDefault();
            var isMeasure = firstItem?.Closest<Dimension>()?.DimensionType == DimensionTypes.Measures;
            foreach (var memberSelection in memberSelections)
            {
                var isMeasureItem = isMeasure && memberSelection.Item is Member;
                selections.Add(GetMemberSelectionJson(memberSelection, conn, displayProperty, isMeasureItem));
            }

            return selections;
        }

        /// <summary>
        /// Each offset reaches GetRangeVariableJson only if it implements IVariable; otherwise the
        /// "as" cast passes null.
        /// </summary>
        public object GetMemberSelectionJson(MemberSelection sel, Connection conn, string displayProperty, bool isMeasure = false)
        {
            return new
            {
                item = GetSelectionItemJson(sel.Item, conn, displayProperty, isMeasure),
                selectionType = sel.SelectionType,
                offset = GetRangeVariableJson(sel.Offset as IVariable, isNumeric: true),
                offset2 = GetRangeVariableJson(sel.Offset2 as IVariable, isNumeric: true)
            };
        }

        /// <summary>
        /// Defaults to type Member or Measure, with the item's UniqueName as name. The if chain
        /// then changes the type, name or flags for specific item types, and the first matching
        /// branch wins. ActiveCellSelectionItem, ListSelectionItem and a resolved
        /// TabularAggregateMeasure return their own shapes early; every other item falls through to
        /// the shared shape.
        /// </summary>
        private object GetSelectionItemJson(SelectionItem item, Connection conn, string displayProperty, bool isMeasure = false)
        {
            if (item == null)
                return null;

            var type = isMeasure ? OlapObjectType.Measure : OlapObjectType.Member;
            string name = item.UniqueName;
            var isInCellChart = false;
            var isTableFilter = false;
            KpiParts? part = null;
            object dashboardParams = null;
            var isCurrentMember = false;
            var isHierarchyMembers = false;

            // tableFilterDef starts as the Xml of every item type, so it is sent for all items,
            // not only for table filters.
            string tableFilterDef = item.Xml;

            #region determine type and caption
            if (item is RangeSelectionItem rangeSelectionItem)
            {
                type = OlapObjectType.Range;
                name = rangeSelectionItem.Address;
            }
            else if (item is DimensionSlicerSelectionItem)
            {
                type = OlapObjectType.SlicerRef;
                name = ((DimensionSlicerSelectionItem)item).Guid.ToString();
            }
            else if (item is NamedSet)
            {
                type = OlapObjectType.NamedSet;
                name = ((NamedSet)item).UniqueName;
            }
            else if (item is Level)
            {
                type = OlapObjectType.Level;
                name = ((Level)item).UniqueName;
            }
            else if (item is Kpi)
            {
                type = OlapObjectType.Kpi;
                part = ((Kpi)item).Part;
            }
            else if (item is TableFilterSelectionItem)
            {
                isTableFilter = true;
                tableFilterDef = ((TableFilterSelectionItem)item).Xml;
            }
            else if (item is MicroChartMember)
            {
                isInCellChart = true;
                _ = ((MicroChartMember)item).Caption;
            }
            else if (item is TabularAggregateMeasure tabularAggregateMeasure)
            {
                // If the column does not resolve, this branch falls through to the shared shape
                // with the default Member or Measure type.
                var measureColumn = DataEngine.GetColumnForTabularAggregateMeasure(conn, tabularAggregateMeasure);
                if (measureColumn != null)
                {
                    // A non-null Caption is kept; the generated caption is used only when Caption
                    // is null.
                    var measureCaption = tabularAggregateMeasure.Caption ?? TabularCaptionHelper.GetCaption(measureColumn, tabularAggregateMeasure.Aggregate);
                    return new
                    {
                        hierarchy = tabularAggregateMeasure.HierarchyUniqueName,
                        caption = measureCaption,
                        table = tabularAggregateMeasure.TableName,
                        column = tabularAggregateMeasure.ColumnName,
                        aggregateType = tabularAggregateMeasure.Aggregate,
                        type = OlapObjectType.TabularAggregateMeasure.ToString(),
                        isInCellChart = false,
                        isTableFilter = false,
                    };
                }
            }
            else if (item is ActiveCellSelectionItem)
            {
                // Active-cell items are reported as SlicerRef, with the source grid as name. They
                // skip the display property lookup and the description lookup.
                var asel = (ActiveCellSelectionItem)item;
                return new {
                    name = asel.SrcGrid.ToString(),
                    caption = asel.GetCaption(),
                    type = OlapObjectType.SlicerRef,
                    isActiveCell = true,
                };
            }
            else if (item is DashboardSelectionItem dashItem)
            {
                // Only the dashboard, control and driving-report GUIDs are sent; the type stays
                // Member or Measure.
                dashboardParams = new
                {
                    dashboardGuid = dashItem.Dashboard.Guid.ToString(),
                    controlGuid = dashItem.DashboardControlGuid.ToString(),
                    drivingReportGuids = dashItem.DrivingReports.Select(r => r.Guid),
                };
            }
            else if (item is CurrentMember)
            {
                isCurrentMember = true;
            }
            else if (item is HierarchyMembers)
            {
                isHierarchyMembers = true;
            }
            else if (item is ListSelectionItem listItem)
            {
                // List items return their items directly with type Member, whatever isMeasure is.
                return new
                {
                    items = listItem.Items,
                    name = listItem.UniqueName,
                    caption = listItem.Caption,
                    captionOverride = listItem.CaptionOverride,
                    type = OlapObjectType.Member.ToString(),
                };
            }

            // This value ends up only in olapCaption, because the caption field calls GetCaption
            // again. A display property therefore changes olapCaption alone. Any failure in
            // GetMemberProp is swallowed, which leaves the item's own caption.
            var caption = item.GetCaption();
            if (!string.IsNullOrEmpty(displayProperty))
            {
                try
                {
                    // By this point name may hold a range address or slicer GUID rather than a
                    // member name, since the branches above replace it.
                    caption = DataEngine.GetMemberProp(conn, name, displayProperty);
                }
                catch { }
            }
            #endregion

            var description = "";
            // A description is fetched only for measure Members. Any error leaves it as an empty
            // string.
            if (isMeasure)
            {
                if (item is Member member)
                {
                    try
                    {
                        description = DataEngine.GetMeasureProp(conn, member.UniqueName, "DESCRIPTION");
                    }
                    catch { }
                }
            }

            return new
            {
                name,
                caption = item.GetCaption(),
                olapCaption = caption,
                type = type.ToString(),
                isInCellChart,
                isTableFilter,
                part,
                isActiveCell = false,
                dashboardParams,
                olapDescription = description,
                isCurrentMember,
                isHierarchyMembers,
                tableFilterDef,
            };
        }

        #region Quick Member Search
        /// <summary>
        /// A displayProperty of "Member" is treated as none. If TrySetHierarchy fails, the result
        /// is an empty array "[]". Otherwise each hit becomes a tree node plus the GUIDs of its
        /// node chain.
        /// </summary>
        protected async Task<string> QuickMemberSearchAsync(Dictionary<string, string> query)
        {
            var result = new List<dynamic>();

            _ctrl.GetWorkbook(query);

            var displayProp = query.ContainsKey("displayProperty") && query["displayProperty"] != "Member"
                ? query["displayProperty"] : null;

            if (TrySetHierarchy(query))
            {
                var parms = GetSearchParams(query);
                // Any running query is cancelled before the new search starts.
                CancelQuery();
                // ConfigureAwait(false) lets the code after the search resume on a thread other
                // than the caller's.
                var searchResult = await Task.Run(() =>
                {
                    return DataEngine.SearchMembers(Hierarchy.Connection, Hierarchy.Hierarchy.UniqueName, parms);
                }).ConfigureAwait(false);

                // An explicit "showlevels" value overrides the setting. bool.Parse accepts only
                // "true" or "false" in any letter case and throws on anything else.
                var showLevels = query.ContainsKey("showlevels")
                    ? bool.Parse(query["showlevels"])
                    : dhl.Settings.ShowLevelsInMemberTree;

                foreach (var member in searchResult)
                {
                    // Hits for which no nodes are found are dropped. The last node in the list is
                    // serialized with no children. The GUIDs of all listed nodes, the last one
                    // included, go into ancestorIds.
                    var ancestors = FindMemberAncestorNodes(member["MEMBER_UNIQUE_NAME"], showLevels, parms.SearchBelow);
                    if (ancestors.Count > 0)
                    {
                        result.Add(new
                        {
                            json = CreateJsonNode(dhl.DataEngine, Hierarchy.Connection, ancestors.Last(), null, displayProp),
                            ancestorIds = ancestors.Select(node => node.Guid.ToString())
                        });
                    }
                }
            }
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// The base class always answers false; subclasses can override it.
        /// </summary>
        protected virtual string UseAdvancedSearch(Dictionary<string, string> query)
        {
            return JsonConvert.SerializeObject(false);
        }

        /// <summary>
        /// Builds a Contains search on query["val"] using the case sensitivity setting; a missing
        /// "val" key throws KeyNotFoundException. A display property other than "Member" becomes
        /// the property to search.
        /// </summary>
        protected virtual MemberSearchParameters GetSearchParams(Dictionary<string, string> query)
        {
            var displayProp = query.ContainsKey("displayProperty") && query["displayProperty"] != "Member"
                ? query["displayProperty"] : null;

            var parms = new MemberSearchParameters(query["val"], SearchStringTypes.Contains, dhl.Settings.CaseSensitivity);

            if (!string.IsNullOrEmpty(displayProp))
            {
                parms.Property = displayProp;
            }
            // A null list makes the comparison false, so both a null list and an empty list skip
            // the copy into SearchBelow.
            if (Hierarchy.MemberSelections.SearchBelowMembers?.Count > 0)
            {
                parms.SearchBelow.AddRange(Hierarchy.MemberSelections.SearchBelowMembers);
            }

            return parms;
        }
        #endregion
    }
}
