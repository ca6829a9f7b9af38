/*
 * Shows the members of one tabular table hierarchy as a Windows Forms tree and loads each node's
 * children only when the node is first expanded. Init supplies the workbook set, workbook and
 * connection. A SetHierarchy overload then records the table, the hierarchy and an optional level
 * list, and calls Populate. Populate builds the root nodes from given values, from level nodes, or
 * from the members of the top level's column. A node that may have children gets a placeholder
 * child, and BeforeExpand replaces it with members fetched by subscribers or by the data engine,
 * filtered by the member values on the path up to the root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.View.Tabular;
using TalmeVio.View.TabularObjectTree;
using MemberNode = TalmeVio.View.TabularObjectTree.MemberNode;
using ControlEventArgs = TalmeVio.View.Tabular.ControlEventArgs;
using LevelNode = TalmeVio.View.TabularObjectTree.LevelNode;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    public class TabularMemberTreeView : MultiSelectTreeView, ITabularDragSource
    {
        private readonly string _memberImageKey;
        private WorkbookSet _wbs;
        private Workbook _wb;
        private Connection _conn;
        private string _table;
        private string _hierarchy;
        /// <summary>
        /// Level property dictionaries of the current hierarchy, sorted by XL3_TABLEHIERLVL_NUMBER
        /// in Populate; CreateChildNodes indexes this list directly with an expansion level number
        /// after checking it against Count.
        /// </summary>
        private List<Dictionary<string, string>> _levels;
        /// <summary>
        /// Optional drill path set through SetHierarchyImpl; when present, a member at tree depth d
        /// expands to the level named by entry d + 1, and the fetch reaches down to the last entry.
        /// </summary>
        private MemberColumn[] _levelsToShow;
        private DataTypeUIHelper _uihelp;
        /// <summary>
        /// Backing field for ShowByLevel; Populate sets it to false directly when explicit root
        /// values are given, so the setter's repopulation does not run a second time.
        /// </summary>
        private bool _showByLevel;

        public TabularMemberTreeView()
        {
            // Uses the image list from OlapTreeView; Dispose sets the property back to null before
            // the base dispose.
            ImageList = OlapTreeView.ImageList;
            _memberImageKey = OlapTreeView.GetImageKeyForImageType(OlapObjectImageType.Member);
            BeforeExpand += TabularMemberTreeView_BeforeExpand;
            NodeMouseDoubleClick += TabularMemberTreeView_NodeMouseDoubleClick;
            ItemDrag += TabularMemberTreeView_ItemDrag;
        }

        protected override void Dispose(bool disposing)
        {
            ImageList = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// When true, loads unfiltered column treeview based on selected hierarchy levels
        /// When false, loads column values as a treeview (e.g. city < county < state < country)
        /// </summary>
        public bool ShowByLevel
        {
            get => _showByLevel;

            set
            {
                // Only a real change rebuilds the tree; Populate(null) returns without doing
                // anything until Init and a SetHierarchy call have supplied the connection, table
                // and hierarchy.
                if (_showByLevel != value)
                {
                    _showByLevel = value;
                    Populate(null);
                }
            }
        }

        /// <summary>
        /// Raised only when the double-clicked node implements IControl; that node is wrapped in
        /// the event arguments.
        /// </summary>
        internal event EventHandler<ControlEventArgs> ItemDoubleClick;

        #region class NodeChildrenEventArgs

        /// <summary>
        /// Passed to BeforeNodeChildrenLoaded before a node's children are fetched; a subscriber
        /// that sets Children supplies the members itself, and the data engine query is skipped.
        /// Parents maps level column names to member values along the node's ancestor chain.
        /// </summary>
        public class NodeChildrenEventArgs : EventArgs
        {
            public NodeChildrenEventArgs(TreeNode n, Dictionary<string, object> p)
            {
                TreeNode = n;
                Parents = p;
            }

            public TreeNode TreeNode { get; private set; }
            /// <summary>
            /// Null when the tree node's Tag is not a Node.
            /// </summary>
            public Node TabularNode => TreeNode.Tag as Node;
            public Dictionary<string, object> Parents { get; private set; }
            public MemberNode[] Children { get; set; }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Nodes that do not implement IControl, and double-clicks with no subscriber, are ignored.
        /// </summary>
        private void TabularMemberTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            var handler = ItemDoubleClick;

            if (handler != null)
            {
                if (e.Node is IControl control)
                {
                    handler(this, new ControlEventArgs(control));
                }
            }
        }

        #endregion

        #region Events

        public event EventHandler<NodeChildrenEventArgs> BeforeNodeChildrenLoaded;

        protected void OnBeforeNodeChildrenLoaded(NodeChildrenEventArgs e)
        {
            var h = BeforeNodeChildrenLoaded;

            if (h != null)
            {
                h(this, e);
            }
        }

        /// <summary>
        /// Children load only on the first expansion, while the single placeholder child is still
        /// present; later expansions find real children and leave them alone.
        /// </summary>
        private void TabularMemberTreeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Tag the node if we are loading the children
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text == "__XL3_EXPANDING__")
            {
                try
                {
                    SuspendLayout();
                    var node = e.Node;
                    var cea = new NodeChildrenEventArgs(node, GetNodeParents(node));
                    // The event runs before the expansion level is computed, and a subscriber
                    // receives the same parent values that the data engine query would use.
                    OnBeforeNodeChildrenLoaded(cea);

                    // The level number is computed even when a subscriber supplied the children,
                    // because CreateChildNodes uses it to pick the level whose column gives the
                    // captions, data type and tags.
                    int expandLevelNum = GetExpansionLevel(node);

                    var children = cea.Children ?? GetChildNodes(node, expandLevelNum);
                    // The placeholder is removed before the real children are added, so the node
                    // never holds both.
                    node.Nodes.Clear();
                    node.Nodes.AddRange(CreateChildNodes(children, expandLevelNum));

                    // Gives the checkbox logic a chance to act on the children that were just
                    // added under this node.
                    if (this.CheckboxTreeViewOptions.Enabled)
                        this.CheckboxTreeViewOptions.OnChildrenAdded((ICheckboxTreeNode)node);
                }
                finally
                {
                    ResumeLayout();
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the number of the level whose members become this node's children. A level node
        /// yields its own number, since its children are that level's members. A member node
        /// without a drill path yields its own level plus one, so a member at level 1 expands to
        /// level 2. With a drill path, the level comes from the next list entry. At the last listed
        /// depth the value stays -1.
        /// </summary>
        private int GetExpansionLevel(TreeNode n)
        {
            int expandLevelNum = -1;
            if (n is ILevel)
            {
                var node = (LevelNode)n.Tag;
                expandLevelNum = int.Parse(_wbs.DataEngine.GetTableHierarchyLevelProp(_conn, node.Table, node.Hierarchy, node.Level, "XL3_TABLEHIERLVL_NUMBER"));
            }
            else if (n is ITableColumn)
            {
                var node = (ColumnNode)n.Tag;
                expandLevelNum = -1;
                throw new NotImplementedException("Can't select non-level columns in the treeview");
            }
            else if (n is IMember)
            {
                var mp = GetNodeParents(n);

                var node = (MemberNode)n.Tag;

                // if we have a predefined list of levels we are expanding through, 
                // then look up the level number of the next level from the one we are displaying
                if (_levelsToShow != null)
                {
                    // TreeNode.Level is the depth in this tree, 0 for root nodes, so root members
                    // match _levelsToShow[0] and their children match entry 1.
                    int level = n.Level;
                    if (level < _levelsToShow.Length - 1)
                    {
                        var col = _levelsToShow[level + 1];
                        if (col is LevelColumn lvlcol)
                            expandLevelNum = int.Parse(_wbs.DataEngine.GetTableHierarchyLevelProp(_conn, lvlcol.TableName, lvlcol.HierarchyName, lvlcol.LevelName, "XL3_TABLEHIERLVL_NUMBER"));
                        else
                            throw new NotImplementedException("Can't select non-level columns in the treeview");
                    }
                }
                else
                {
                    // The member's own level number is read from the data engine and one is added,
                    // for example 2 becomes 3.
                    expandLevelNum = int.Parse(_wbs.DataEngine.GetTableHierarchyLevelProp(_conn, node.Table, node.Hierarchy, node.Level, "XL3_TABLEHIERLVL_NUMBER")) + 1;
                }
            }
            return expandLevelNum;
        }

        /// <summary>
        /// Fetches the child members for a node. A level node asks for its own members. A member
        /// node passes the values of itself and its ancestors, so the children are limited to that
        /// branch. Returns null when a member is already at the last listed depth, and
        /// CreateChildNodes then adds nothing.
        /// </summary>
        private IEnumerable<MemberNode> GetChildNodes(TreeNode n, int expandLevelNum)
        {
            IEnumerable<MemberNode> children = null;

            if (n is ILevel)
            {
                var node = (LevelNode)n.Tag;
                children = node.GetChildren(_wbs.DataEngine, _conn);
            }
            else if (n is ITableColumn)
            {
                var node = (ColumnNode)n.Tag;
                children = node.GetChildren(_wbs.DataEngine, _conn);
                throw new NotImplementedException("Can't select non-level columns in the treeview");
            }
            else if (n is IMember)
            {
                var mp = GetNodeParents(n);

                var node = (MemberNode)n.Tag;

                // if we have a predefined list of levels we are expanding through, 
                // then look up the level number of the deepest level to display
                if (_levelsToShow != null)
                {
                    int level = n.Level;
                    if (level < _levelsToShow.Length - 1)
                    {
                        // The deepest listed level bounds the fetch. For a list of levels 0, 2 and
                        // 3, a root member asks for level 2 with a maximum of 3.
                        var col = _levelsToShow[_levelsToShow.Length - 1];
                        int maxlevelnum;
                        if (col is LevelColumn lvlcol)
                            maxlevelnum = int.Parse(_wbs.DataEngine.GetTableHierarchyLevelProp(_conn, lvlcol.TableName, lvlcol.HierarchyName, lvlcol.LevelName, "XL3_TABLEHIERLVL_NUMBER"));
                        else
                            throw new NotImplementedException("Can't select non-level columns in the treeview");

                        children = node.GetChildren(_wbs.DataEngine, _conn, mp, expandLevelNum, maxlevelnum);
                    }
                }
                else
                {
                    children = node.GetChildren(_wbs.DataEngine, _conn, mp);
                }
            }

            return children;
        }

        /// <summary>
        /// Turns fetched members into tree nodes for one level. Every child shares
        /// _levels[expandLevelNum], so the column lookup and data type are resolved once, outside
        /// the loop. Returns an empty array when mems is null or the level number is not below the
        /// level count.
        /// </summary>
        private TreeNode[] CreateChildNodes(IEnumerable<MemberNode> mems, int expandLevelNum)
        {
            if (mems != null && expandLevelNum < _levels.Count)
            {
                var childNodes = new List<TreeNode>();
                var lvl = _levels[expandLevelNum];
                var tblcol = _wbs.DataEngine.GetTableColumn(_conn, lvl["XL3_TABLEHIERLVL_TABLENAME"], lvl["XL3_TABLEHIERLVL_COLUMN"]);
                var colname = tblcol["XL3_COLUMN_NAME"];
                var datatype = TalmeVio.Data.Properties.Column.GetDataType(tblcol);

                foreach (var mb in mems)
                {
                    // Formats the raw value for display with the workbook culture captured in
                    // Init; both caption forms go to the node.
                    _uihelp.ToUIValue(mb.Value, datatype, out string caption, out string caption2);

                    var mn = new TabularMetadataTree.MemberTreeNode(_table, colname, caption2, caption, mb.Value);
                    // The member's own HasChildren flag decides whether the new node gets an
                    // expansion placeholder.
                    InitNode(mn, new MemberNode(lvl, mb.Value, mb.HasChildren));
                    childNodes.Add(mn);
                }

                return childNodes.ToArray();
            }
            else
            {
                return new TreeNode[0];
            }
        }

        /// <summary>
        /// Builds a DAX filter for the current table from the member values of the node and all its
        /// member ancestors, so a node two levels deep filters on both columns.
        /// </summary>
        internal string GenerateDax(TreeNode treeNode)
        {
            var parents = GetNodeParents(treeNode);
            return _wbs.DataEngine.GenerateDaxFilter(_conn, _table, parents);
        }

        #endregion


        #region Tabular Methods

        internal void SetHierarchy(IHierarchy hierarchy)
        {
            SetHierarchyImpl(hierarchy.TableName, hierarchy.HierarchyName, null, null);
        }

        public void SetHierarchy(string table, string hierarchy)
        {
            SetHierarchyImpl(table, hierarchy, null, null);
        }

        internal void SetHierarchy(HierarchyColumn hierarchy)
        {
            SetHierarchy(hierarchy, null);
        }

        internal void SetHierarchy(HierarchyColumn hierarchy, IEnumerable<object> values)
        {
            // The hierarchy's drill levels supply the columns that become the level list.
            var cols = hierarchy.DrillLevels.Select(lvl => lvl.Column);
            var dtc = new ColumnCollection();
            dtc.AddRange(cols);

            // The columns are read into a new collection through Xml, and RebuildColumn runs on
            // the entries of that new collection, which are then used as the level list.
            ColumnCollection clonedCols = new ColumnCollection();
            clonedCols.Xml = dtc.Xml;

            foreach (var col in clonedCols)
            {
                _wbs.DataEngine.RebuildColumn(_conn, col);
            }

            // Every rebuilt column must be a MemberColumn, or the Cast throws while the array is
            // built.
            SetHierarchyImpl(hierarchy.TableName, hierarchy.HierarchyName, clonedCols.Cast<MemberColumn>().ToArray(), values);
        }

        public void Clear()
        {
            // Resetting the table and hierarchy means the next SetHierarchyImpl call with the same
            // pair repopulates instead of being skipped; the level list is left as it is.
            _table = _hierarchy = null;
            try
            {
                SuspendLayout();
                Nodes.Clear();
            }
            finally
            {
                ResumeLayout();
            }
        }

        /// <param name="levelsToShow">If specified, the nodes will only represent these levels; 
        /// if null, will generate nodes for each level at this height</param>
        public void SetHierarchyImpl(string table, string hierarchy, MemberColumn[] levelsToShow, IEnumerable<object> values)
        {
            // A repeated call with the same table and hierarchy and no level list, when none was
            // set before either, is skipped; any level list always repopulates, since it is
            // compared by reference anyway.
            if (table == _table && hierarchy == _hierarchy && levelsToShow == null && _levelsToShow == null)
                return;

            _table = table;
            _hierarchy = hierarchy;
            _levelsToShow = levelsToShow;

            Populate(values);
        }

        /// <summary>
        /// Must be called before any SetHierarchy call can fill the tree, because Populate returns
        /// early while the workbook set or connection is null.
        /// </summary>
        public void Init(WorkbookSet wbs, Workbook wb, Connection conn)
        {
            _wbs = wbs;
            _wb = wb;
            _conn = conn;

            _uihelp = new DataTypeUIHelper(_wb.CurrentCulture);
        }

        /// <summary>
        /// Rebuilds the root nodes in one of three modes. Explicit values become members of the top
        /// level. ShowByLevel shows level or column nodes. Otherwise all members of the binding
        /// column are shown. Existing nodes are cleared first, except when the early return leaves
        /// them untouched.
        /// </summary>
        private void Populate(IEnumerable<object> values)
        {
            if (_wbs == null || _conn == null || _table == null || _hierarchy == null)
                return;

            try
            {
                SuspendLayout();
                Nodes.Clear();

                // Levels are sorted by the numeric value of their number, so level 10 sorts after
                // level 9 rather than after 1.
                _levels = _wbs.DataEngine.GetTableHierarchyLevels(_conn, _table, _hierarchy)
                    .OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();

                // this should never happen
                if (_levels.Count == 0)
                    return;

                var lv = new List<TabularMetadataTree.DaxTreeNode>();

                if (values != null)
                {
                    // Explicit values always show value nodes, whatever ShowByLevel held before.
                    _showByLevel = false;

                    // specific values for level 0 member nodes

                    var lvl = _levels[0];
                    var tblcol = _wbs.DataEngine.GetTableColumn(_conn, lvl["XL3_TABLEHIERLVL_TABLENAME"], lvl["XL3_TABLEHIERLVL_COLUMN"]);
                    var colname = tblcol["XL3_COLUMN_NAME"];

                    var datatype = TalmeVio.Data.Properties.Column.GetDataType(tblcol);

                    foreach (var mb in values)
                    {
                        _uihelp.ToUIValue(mb, datatype, out string caption, out string caption2);
                        TabularMetadataTree.MemberTreeNode mn = new TabularMetadataTree.MemberTreeNode(_table, colname, caption2, caption, mb);
                        // A placeholder is added whenever the hierarchy has more than one level,
                        // without asking the data engine whether this member has children.
                        InitNode(mn, new MemberNode(lvl, mb, 1 < _levels.Count));
                        lv.Add(mn);
                    }
                }
                else if (ShowByLevel)
                {
                    if (_levelsToShow != null)
                    {
                        // generate top-level nodes

                        for (int i = 0; i < _levelsToShow.Length; ++i)
                        {
                            var col = _levelsToShow[i];
                            // Level entries of the drill path become level nodes; other columns
                            // become column nodes.
                            if (col is LevelColumn lvlcol)
                            {
                                var lvl = _wbs.DataEngine.GetTableHierarchyLevel(_conn, lvlcol.TableName, lvlcol.HierarchyName, lvlcol.LevelName);
                                TabularMetadataTree.LevelTreeNode mn = CreateLevelNode(lvl);
                                lv.Add(mn);
                            }
                            else
                            {
                                var tblcol = _wbs.DataEngine.GetTableColumn(_conn, col.TableName, col.ColumnName);

                                TabularMetadataTree.ColumnTreeNode mn = CreateColumnNode(col, tblcol);
                                lv.Add(mn);
                            }
                        }
                    }
                    else
                    {
                        // when using top-level level nodes, create level nodes until
                        // we reach the lowest level

                        for (int i = 0; i < _levels.Count; ++i)
                        {
                            var lvl = _levels[i];
                            TabularMetadataTree.LevelTreeNode mn = CreateLevelNode(lvl);
                            lv.Add(mn);
                        }
                    }
                }
                else
                {
                    // when using top-level value nodes, assume that we can bind to the
                    // left-most level in the hierarchy and the expansion will be 
                    // handled automatically

                    Dictionary<string, string> lvl;
                    Dictionary<string, string> tblcol;

                    if (_levelsToShow != null)
                    {
                        // look up the column used to bind the root nodes

                        var topLevel = _levelsToShow[0];

                        if (topLevel is LevelColumn lvlcol)
                        {
                            // The first entry of the drill path names the level whose members form
                            // the roots.
                            lvl = _wbs.DataEngine.GetTableHierarchyLevel(_conn, lvlcol.TableName, lvlcol.HierarchyName, lvlcol.LevelName);
                            tblcol = _wbs.DataEngine.GetTableColumn(_conn, lvl["XL3_TABLEHIERLVL_TABLENAME"], lvl["XL3_TABLEHIERLVL_COLUMN"]);
                        }
                        else
                        {
                            lvl = null;
                            tblcol = _wbs.DataEngine.GetTableColumn(_conn, topLevel.TableName, topLevel.ColumnName);
                            throw new NotImplementedException("Can't select non-level columns in the treeview");
                        }
                    }
                    else
                    {
                        // look up the column used to bind the root nodes

                        lvl = _levels[0];
                        tblcol = _wbs.DataEngine.GetTableColumn(_conn, lvl["XL3_TABLEHIERLVL_TABLENAME"], lvl["XL3_TABLEHIERLVL_COLUMN"]);
                    }

                    var colname = tblcol["XL3_COLUMN_NAME"];
                    var datatype = TalmeVio.Data.Properties.Column.GetDataType(tblcol);
                    // All members of the binding column are listed, with no parent filter, because
                    // the roots have no ancestors.
                    var mems = _wbs.DataEngine.GetColumnMembers(_conn, tblcol["XL3_TABLE_NAME"], tblcol["XL3_COLUMN_NAME"]);

                    foreach (var mb in mems)
                    {
                        _uihelp.ToUIValue(mb, datatype, out string caption, out string caption2);

                        TabularMetadataTree.MemberTreeNode mn = new TabularMetadataTree.MemberTreeNode(_table, colname, caption2, caption, mb);
                        // The tag uses the level dictionary chosen above, either the first
                        // drill-path level or _levels[0].
                        InitNode(mn, new MemberNode(lvl, mb, 1 < _levels.Count));
                        lv.Add(mn);
                    }
                }

                // All root nodes are added in a single call after they have been built.
                Nodes.AddRange(lv.ToArray());
            }
            finally
            {
                ResumeLayout();
            }

        }

        private TabularMetadataTree.ColumnTreeNode CreateColumnNode(MemberColumn col, Dictionary<string, string> tblcol)
        {
            // A missing default aggregation leaves agg null; the other properties are indexed
            // directly and throw if they are absent.
            tblcol.TryGetValue("XL3_COLUMN_DEF_AGG_FUNC", out string agg);

            var mn = new TabularMetadataTree.ColumnTreeNode(col.TableName, col.ColumnName,
                tblcol["XL3_COLUMN_CAPTION"], tblcol["XL3_TABLE_AND_COLUMN_QUERY_NAME"], int.Parse(tblcol["XL3_COLUMN_INDEX"]),
                TalmeVio.Data.Properties.Column.GetDataType(tblcol), tblcol["XL3_COLUMN_DISPLAYFOLDER"], agg);
            InitNode(mn, new ColumnNode(tblcol));
            return mn;
        }

        private TabularMetadataTree.LevelTreeNode CreateLevelNode(Dictionary<string, string> lvl)
        {
            // Table and hierarchy names come from the control's current fields; the name, caption,
            // query name and number come from the level dictionary.
            var mn = new TabularMetadataTree.LevelTreeNode(_table, _hierarchy, lvl["XL3_TABLEHIERLVL_NAME"], lvl["XL3_TABLEHIERLVL_CAPTION"], lvl["XL3_TABLEHIERLVL_TABLELEVEL_QUERY_NAME"], int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"]));
            InitNode(mn, new LevelNode(lvl));
            return mn;
        }

        /// <summary>
        /// Stores the data object in Tag. The placeholder text must match the string that
        /// BeforeExpand checks, or expansion would never load children.
        /// </summary>
        private void InitNode(TabularMetadataTree.DaxTreeNode node, Node n)
        {
            node.Tag = n;

            if (n.HasChildren)
                node.Nodes.Add(new TreeNode("__XL3_EXPANDING__"));
        }

        /// <summary>
        /// Walks up from the node while each ancestor is a member node and stops at the first one
        /// that is not, such as a level root. Each entry maps a level's column name to that
        /// member's value. A City member under a State member yields two entries. A non-member node
        /// yields an empty dictionary. If two ancestors share a column, the higher one overwrites
        /// the lower.
        /// </summary>
        internal Dictionary<string, object> GetNodeParents(TreeNode n)
        {
            Dictionary<string, object> parents = new Dictionary<string, object>();

            for (TreeNode node = n as TabularMetadataTree.MemberTreeNode; node != null; node = node.Parent as TabularMetadataTree.MemberTreeNode)
            {
                MemberNode mn = (MemberNode)node.Tag;
                string level = _wbs.DataEngine.GetTableHierarchyLevelProp(_conn, mn.Table, mn.Hierarchy, mn.Level, "XL3_TABLEHIERLVL_COLUMN");
                parents[level] = mn.Value;
            }

            return parents;
        }


        #endregion

        #region Drag/Drop

        /// <summary>
        /// Of these drag flags, only AllowDragLevel and AllowDragMember are read in this class.
        /// </summary>
        [DefaultValue(false)]
        public bool AllowDragTable { get; set; }

        [DefaultValue(false)]
        public bool AllowDragTableColumn { get; set; }

        [DefaultValue(false)]
        public bool AllowDragMeasureGroup { get; set; }

        [DefaultValue(false)]
        public bool AllowDragMeasure { get; set; }

        [DefaultValue(false)]
        public bool AllowDragColumnAggregation { get; set; }

        [DefaultValue(false)]
        public bool AllowDragMetric { get; set; }

        [DefaultValue(false)]
        public bool AllowDragMember { get; set; }

        [DefaultValue(false)]
        public bool AllowDragHierarchy { get; set; }

        [DefaultValue(false)]
        public bool AllowDragLevel { get; set; }

        [DefaultValue(false)]
        public bool AllowDragKpi { get; set; }

        [DefaultValue(false)]
        public bool AllowDragKpiPart { get; set; }

        void TabularMemberTreeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            // Dragging needs a DaxTreeNode and AllowDrag; level nodes also need AllowDragLevel and
            // member nodes AllowDragMember, while other node kinds need only AllowDrag.
            if (!(e.Item is TabularMetadataTree.DaxTreeNode treeNode && AllowDrag
                && (!(treeNode is ILevel) || AllowDragLevel)
                && (!(treeNode is IMember) || AllowDragMember)))
            {
                return;
            }

            DoDragDrop(GetDragDataObject(treeNode), DragDropEffects.All);
        }

        /// <summary>
        /// Starts from the dragged node's own data object and adds an array of every selected
        /// IControl node that may be dragged, stored under the IControl[] type key; subclasses can
        /// override the payload.
        /// </summary>
        protected virtual IDataObject GetDragDataObject(TabularMetadataTree.DaxTreeNode dragNode)
        {
            // Set the node data on the dragNode.
            // Take into account the AllowDrag-restrictions.

            IDataObject data = dragNode.GetDragDropDataObject();

            // Only bother to send data for those nodes that can be dragged
            var list = SelectedNodes.OfType<IControl>().Where(n =>
                (AllowDragMember && n is IMember)
                || (AllowDragLevel && n is ILevel));

            data.SetData(typeof(IControl[]), list.ToArray());
            return data;
        }
        #endregion
    }
}
