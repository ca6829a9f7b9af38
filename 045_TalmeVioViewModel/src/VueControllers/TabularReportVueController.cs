/*
 * Serves a Vue front end for the tabular report editor by mapping request paths to handlers that
 * read or change the editor view model and return JSON strings built with Newtonsoft.Json. The
 * constructor calls CreateHandlers, which fills the inherited Handlers collection; each lambda
 * gets a query dictionary (args.parms) and, for write routes, a request body (args.incomingJson).
 * Read handlers turn tables, columns, hierarchy members and filter selections into anonymous
 * objects for the page. TableChanged is raised at once by ApplyChanges, but by OnTableChanged only
 * when task-pane auto-apply is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.Tabular;


namespace TalmeVio.ViewModel.VueControllers
{
    public partial class TabularReportVueController : VueController
    {
        /// <summary>
        /// The handler lambdas read Editor only when a request arrives, so a later assignment to
        /// Editor is picked up by every route.
        /// </summary>
        public TabularReportVueController(ApplicationContext ctx, TabularReportEditorViewModel vm, IVueController ctrl) : base(ctx, ctrl)
        {
            Editor = vm;
            CreateHandlers();
        }

        public TabularReportEditorViewModel Editor { get; set; }
        public event EventHandler TableChanged;

        public Data.TabularDefinition.Column Column { get; set; }
        /// <summary>
        /// Sent to the page by GetContext so the front end can tell whether it runs inside a task
        /// pane.
        /// </summary>
        public bool IsTaskpane { get; set; }

        /// <summary>
        /// Each key is the request path the front end calls; the lambda passes on only the parts of
        /// args that its target method uses.
        /// </summary>
        private void CreateHandlers()
        {
            Handlers.Add("/getcontext", (args) => GetContext());
            Handlers.Add("/getqueryinfo", (args) => GetQueryInfo());
            Handlers.Add("/getavailabletablesnodes", (args) => GetAvailableTablesNodes(args.parms));
            Handlers.Add("/gettabulardefinition", (args) => GetTabularDefinition());
            Handlers.Add("/getcolumnmembers", (args) => GetColumnMembers(args.parms));
            Handlers.Add("/getcolumnselectedmembers", (args) => GetColumnSelectedMembers(args.parms));

            Handlers.Add("/getmeasure", (args) => GetMeasure(args.parms));
            Handlers.Add("/setmeasure", (args) => SetMeasure(args.parms, args.incomingJson));
            Handlers.Add("/addcolumn", (args) => AddColumn(args.parms, args.incomingJson));
            Handlers.Add("/movecolumn", (args) => MoveColumn(args.parms, args.incomingJson));
            Handlers.Add("/addfilteritems", (args) => AddFilterItems(args.parms, args.incomingJson));
            Handlers.Add("/getavailableslicers", (args) => GetAvailableSlicers(args.parms));
            Handlers.Add("/setcolumnproperties", (args) => SetColumnProperties(args.incomingJson));
            Handlers.Add("/getselectionmenu", (args) => GetFilterItemMenu(args.parms));
            Handlers.Add("/setfilteritemoperator", (args) => SetFilterItemOperator(args.parms));
            Handlers.Add("/sethierarchydrilllevels", (args) => SetHierarchyDrillLevels(args.incomingJson));
            Handlers.Add("/setcolumnaggregation", (args) => SetColumnAggregation(args.parms, args.incomingJson));
            Handlers.Add("/getfavourites", (args) => GetFavourites());
            Handlers.Add("/loadfavourite", (args) => LoadFavourite(args.parms));
            Handlers.Add("/addfavourite", (args) => AddFavourite());
            Handlers.Add("/applychanges", (args) => ApplyChanges());
            Handlers.Add("/renamecolumn", (args) => RenameColumn(args.parms, args.incomingJson));
            Handlers.Add("/searchcolumnmembers", (args) => SearchColumnMembers(args.parms));
            Handlers.Add("/gettablerowcount", (args) => GetTableRowCount(args.parms));
            Handlers.Add("/searchtables", (args) => SearchTables(args.parms));
            Handlers.Add("/geteditingcolumn", (args) => GetEditingColumn());
        }

        /// <summary>
        /// With auto-apply off, edits raise nothing here and the table is refreshed only when the
        /// page calls /applychanges.
        /// </summary>
        protected void OnTableChanged()
        {
            if (dhl.Settings.TaskPaneAutoApply) TableChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raises TableChanged whatever the auto-apply setting is, then answers with the JSON
        /// string "ok".
        /// </summary>
        private string ApplyChanges()
        {
            TableChanged?.Invoke(this, EventArgs.Empty);
            return Newtonsoft.Json.JsonConvert.SerializeObject("ok");
        }

        private string GetContext()
        {
            // The table Guid is sent as a string so the page can use it as an identifier.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { IsTaskpane, Guid = Editor.Table.Guid.ToString() });
        }
        private string GetQueryInfo()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { QueryInfo = ConnectionTypeViewModel.GetQueryLanguage(Editor.Table) });
        }
        
        
        private string GetAvailableTablesNodes(Dictionary<string, string> query)
        {
            // The table parameter is optional and becomes null when absent; IsTableEnabled is
            // passed as a predicate so each node's enabled state can be set.
            var table = query.ContainsKey("table") ? query["table"] : null;
            return Newtonsoft.Json.JsonConvert.SerializeObject(TabularTreeVue.GetNodes(Editor.Connection, Editor.AvailableTables.Tables, table, IsTableEnabled));
        }
        
        private string SearchTables(Dictionary<string, string> query)
        {
            // The search key is required; the Dictionary indexer throws KeyNotFoundException when
            // it is missing.
            var search = query["search"];
            search = WildcardHelper.EnsureSearchIsWild(search);

            var list = new List<object>();

            // Matches from every available table go into one flat list, so the page gets no
            // grouping by table.
            foreach (var table in Editor.AvailableTables.Tables)
            {
                SearchTabularNode(table, search, table.TableName, list);
            }


            return Newtonsoft.Json.JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// Recursive search. Children are loaded first, and sub-folders are searched before this
        /// node's own children are matched, so deeper matches come earlier in results. A folder
        /// whose caption matches is added itself as well as being searched. Children that are
        /// neither columns nor display folders are never added.
        /// </summary>
        private void SearchTabularNode(ListItemWithChildrenViewModelBase node, string search, string tablename, List<object> results)
        {
            node.LoadChildren();
            ObservableCollectionEx<ListItemViewModelBase> children = node.Children;

            foreach (TabularDisplayFolderViewModel folder in children.OfType<TabularDisplayFolderViewModel>())
            {
                SearchTabularNode(folder, search, tablename, results);
            }

            foreach (ListItemViewModelBase item in children.Where(col => WildcardHelper.IsMatch(col.Caption, search, true)))
            {
                if (item is ColumnViewModel column)
                {
                    // Columns take their enabled state from the root table name passed down the
                    // recursion, while folders use their own TableName.
                    results.Add(TabularTreeVue.GetColumnJson(Editor.Connection, column, IsTableEnabled(tablename)));
                }
                else if (item is TabularDisplayFolderViewModel folder)
                {
                    results.Add(TabularTreeVue.GetDisplayFolderJson(Editor.Connection, folder, IsTableEnabled(folder.TableName)));
                }
            }
        }

        private bool IsTableEnabled(string tablename)
        {
            // A null EnabledTables means no restriction and every table is enabled; otherwise the
            // name must equal a row's XL3_TABLE_NAME value.
            return Editor.EnabledTables == null || Editor.EnabledTables.Any(t => t["XL3_TABLE_NAME"] == tablename);
        }

        private string GetTabularDefinition()
        {
            // Columns already in the definition are always sent as enabled, whatever
            // IsTableEnabled would say.
            var definition = new
            {
                SelectColumns = Editor.SelectColumns.Select(c => TabularTreeVue.GetColumnJson(Editor.Connection, c, true)),
                WhereColumns = Editor.WhereColumns.Select(c => TabularTreeVue.GetColumnJson(Editor.Connection, c, true)),
                CanAggregate = Editor.CanAggregate
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(definition);
        }

        private string GetColumnMembers(Dictionary<string, string> query)
        {
            IEnumerable<object> list = null;
            // page is used as a row offset, not a page index: page=2 with a retrieve count of 100
            // gives offset 200. int.Parse throws on a non-numeric value.
            int page = 0;
            if (query.ContainsKey("page"))
            {
                page = int.Parse(query["page"]) * dhl.Settings.ColumnMemberRetrieveCount;
            }

            if (query.ContainsKey("column"))
            {
                // Flat member list for a plain column. The engine result must be a List<object> or
                // the cast throws; the Select runs lazily when the list is serialized below.
                list = ((List<object>)dhl.DataEngine.GetColumnMembers(Editor.Connection, query["table"], query["column"], page, dhl.Settings.ColumnMemberRetrieveCount)).Select(mem => GetColumnMemberTreeNodeJson(mem));
            }
            else
            {
                // Without a column key the caption is looked up among the filter (Where) columns.
                // If it is not found or is not a hierarchy, list stays null and the response is
                // JSON null.
                var caption = query["caption"];
                var column = Editor.WhereColumns.FirstOrDefault(vm => vm.Caption == caption);
                if (column != null && column is TableHierarchyViewModel hier)
                {
                    // Hierarchy nodes are built on first use only.
                    if (hier.Nodes == null) hier.Init();
                    if (query.ContainsKey("parent"))
                    {
                        list = GetChildrenNodes(query, hier);
                    }
                    else
                    {
                        list = hier.Nodes.Select(mem => GetColumnMemberTreeNodeJson(mem));
                    }
                }
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// A fresh random Guid is made on every call, so flat members have no stable id between
        /// requests. HasChildren is always true. Value is formatted with the invariant culture,
        /// while Caption uses the engine's current culture.
        /// </summary>
        private object GetColumnMemberTreeNodeJson(object mem, int? levelNumber = null, string levelName = null)
        {
            var caption = TabularCaptionHelper.GetCaption(dhl.DataEngine.CurrentCulture, mem);

            return new { Guid = System.Guid.NewGuid(), Value = mem == null ? null : Convert.ToString(mem, CultureInfo.InvariantCulture), Caption = caption, HasChildren = true, LevelNumber = levelNumber, LevelName = levelName };
        }
        /// <summary>
        /// Nodes whose builder is not a TabularMemberNode come back as null, which shows up as a
        /// null entry in the serialized array.
        /// </summary>
        private object GetColumnMemberTreeNodeJson(OlapNodeViewModel mem)
        {
            if (mem.NodeBuilder is TabularMemberNode builder)
            {
                var guid = mem.Guid.ToString();
                var name = mem.Name;
                var caption = mem.Caption;
                // A node counts as expandable if it still needs loading or already holds children.
                var hasChildren = builder.RequiresLoading || (mem.Children?.Count ?? 0) > 0;
                return new { Guid = guid, Name = name, Caption = caption, HasChildren = hasChildren };
            }
            return null;
        }
        
        private IEnumerable<object> GetChildrenNodes(Dictionary<string, string> query, TableHierarchyViewModel hier)
        {
            // An unparsable parent id or a parent not found in the tree both give null, which the
            // caller serializes as JSON null.
            if (Guid.TryParse(query["parent"], out System.Guid parentguid))
            {
                var parent = HierarchyVueController.FindParentOlapNode(n => n.Guid == parentguid, hier.Nodes);
                if (parent != null)
                {
                    // Children are loaded on demand so a tree can be expanded one level per
                    // request.
                    if (!parent.ChildrenLoaded) parent.LoadChildren();
                    return parent.Children.OfType<OlapNodeViewModel>().Select(i => GetColumnMemberTreeNodeJson(i));
                }
            }
            return null;
        }
        private string GetColumnSelectedMembers(Dictionary<string, string> query)
        {
            ColumnViewModel vmcol;
            // A column key means a plain column lookup; otherwise a hierarchy is looked up. In
            // both cases a miss throws "Column not found".
            if (query.ContainsKey("column"))
            {
                vmcol = Editor.ColumnSets.FindColumn(query["table"], query["column"], query["caption"]);
            }
            else
            {
                vmcol = Editor.ColumnSets.FindHierarchy(query["table"], query["hierarchy"]);
            }

            if (vmcol != null)
            {
                var list = new List<object>();

                foreach (var item in Editor.GetSelectionFilterCollection(vmcol.Column).Items)
                {
                    list.Add(GetSelectedMemberJson(query, vmcol.Column, item));
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(list);
            }
            else
            {
                throw new Exception("Column not found");
            }
        }
        /// <summary>
        /// Value takes the slicer Guid when the item is bound to a slicer, otherwise the range
        /// formula address when bound to a range, and otherwise the caption. ValueAddress is filled
        /// only in the range case.
        /// </summary>
        private object GetSelectedMemberJson(Dictionary<string, string> query, Data.TabularDefinition.Column column, IFilterItem item)
        {
            // The caption uses the workbook's culture taken from the query, not the data engine's
            // culture.
            var caption = TabularCaptionHelper.GetFilterItemCaption(dhl.DataEngine, Editor.Connection, _ctrl.GetWorkbook(query).CurrentCulture, column, item, true);

            var address = caption;
            Range range = null;
            if (TryGetFilterItemSlicer(item, out var slicer)) address = slicer.Guid.ToString();
            else
            {
                if (TryGetFilterItemRange(item, out range))
                {
                    address = range.AddressForFormula;
                }
            }

            return new
            {
                Caption = caption,
                Value = address,
                ValueAddress = range == null ? null : new { Worksheet = range.Worksheet.Name, Address = range.AddressForFormula },
                ValueXml = item.Xml
            };
        }
        /// <summary>
        /// Only the nullable-array filter item types, plus string arrays, can be bound to a
        /// DimensionSlicerVariable; any other item returns false with slicer null.
        /// </summary>
        private bool TryGetFilterItemSlicer(IFilterItem item, out DimensionSlicer slicer)
        {
            slicer = null;

            // Each branch needs both the item type and a Values of DimensionSlicerVariable; a
            // matching type whose Values is anything else falls through to the next check.
            if (item is DoubleNullArrayFilterItem dblitem && dblitem.Values is DimensionSlicerVariable dblvar)
            {
                slicer = dblvar.Slicer;
                return true;
            }
            else if (item is BoolNullArrayFilterItem blnitem && blnitem.Values is DimensionSlicerVariable blnvar)
            {
                slicer = blnvar.Slicer;
                return true;
            }
            else if (item is DateTimeNullArrayFilterItem dtitem && dtitem.Values is DimensionSlicerVariable dtvar)
            {
                slicer = dtvar.Slicer;
                return true;
            }
            else if (item is StringArrayFilterItem stritem && stritem.Values is DimensionSlicerVariable strvar)
            {
                slicer = strvar.Slicer;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Checks the non-nullable array item types, plus string arrays, for values held in a cell
        /// range. GetSelectedMemberJson calls this only when the slicer check has failed.
        /// </summary>
        private bool TryGetFilterItemRange(IFilterItem item, out Range range)
        {
            range = null;

            if (item is DoubleArrayFilterItem dblitem && dblitem.Values is DoubleRangeVariableArray dblarr)
            {
                range = dblarr.Range;
                return true;
            }
            else if (item is BoolArrayFilterItem blnitem && blnitem.Values is BoolRangeVariableArray blnarr)
            {
                range = blnarr.Range;
                return true;
            }
            else if (item is DateTimeArrayFilterItem dtitem && dtitem.Values is DateTimeRangeVariableArray dtarr)
            {
                range = dtarr.Range;
                return true;
            }
            else if (item is StringArrayFilterItem stritem && stritem.Values is StringRangeVariableArray strarr)
            {
                range = strarr.Range;
                return true;
            }
            return false;
        }
        /// <summary>
        /// When an aggregate key is present it is parsed into TabularAggregateTypes, so the same
        /// column can be told apart under different aggregations; the table, column and caption
        /// keys are always required.
        /// </summary>
        private MeasureColumnViewModel FindMeasure(Dictionary<string, string> query)
        {
            if (query.ContainsKey("aggregate"))
            {
                return Editor.ColumnSets.FindMeasure(query["table"], query["column"], query["caption"], query["aggregate"].ParseEnum<TabularAggregateTypes>());
            }
            else
            {
                return Editor.ColumnSets.FindMeasure(query["table"], query["column"], query["caption"]);
            }
        }
    }
}
