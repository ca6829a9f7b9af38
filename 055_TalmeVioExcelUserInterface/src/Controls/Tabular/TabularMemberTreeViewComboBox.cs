/*
 * Shows the members of a tabular hierarchy in the drop-down of a combo box, using a tree with an
 * OK button, and puts the captions of the chosen members in the combo box's text. Init stores the
 * workbook set and connection and passes them, with the workbook, to the inner tree. SetHierarchy,
 * CheckBoxes and the node-loading event are all forwarded to that same tree. When the tree raises
 * AfterSelectionChange, UpdateValue first lets BeforeSelectionChange cancel the change. It then
 * rebuilds the combo's single item from SelectedNodes, closes the drop-down and raises
 * SelectedItemChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    public class TabularMemberTreeViewComboBox : ContainerComboBox
    {
        /// <summary>
        /// Kept with _conn so that NodeFromNode can pass the data engine and connection to
        /// UIInterfaceHelper.
        /// </summary>
        private WorkbookSet _wbs;
        private Connection _conn;

        public void Init(WorkbookSet wbs, Workbook wb, Connection conn)
        {
            _wbs = wbs;
            _conn = conn;
            TreeView.Init(wbs, wb, conn);
        }

        public void SetHierarchy(HierarchyColumn col)
        {
            TreeView.SetHierarchy(col);
        }

        public void SetHierarchy(HierarchyColumn col, IEnumerable<object> values)
        {
            TreeView.SetHierarchy(col, values);
        }

        public bool CheckBoxes
        {
            get { return TreeView.UseCheckBoxes; }
            set { TreeView.UseCheckBoxes = value; }
        }

        /// <summary>
        /// Handlers are attached to the contained tree, so the sender they receive comes from that
        /// tree, not from this combo box.
        /// </summary>
        public event EventHandler<TabularMemberTreeView.NodeChildrenEventArgs> BeforeNodeChildrenLoaded
        {
            add { TreeView.BeforeNodeChildrenLoaded += value; }
            remove { TreeView.BeforeNodeChildrenLoaded -= value; }
        }

        protected TabularMemberTreeViewWithOKButton TreeView
        {
            // Uses 'as', so this yields null if the contained control is not the type built by
            // CreateContainedControl.
            get { return this.ContainedControl as TabularMemberTreeViewWithOKButton; }
        }

        protected override System.Windows.Forms.Control CreateContainedControl()
        {
            TabularMemberTreeViewWithOKButton control = new TabularMemberTreeViewWithOKButton();

            // This hook is what connects a confirmed selection in the tree to the combo box's
            // displayed value.
            control.AfterSelectionChange += new EventHandler(UpdateValue);
            control.BorderStyle = BorderStyle.None;

            return control;
        }

        private void UpdateValue(object sender, EventArgs e)
        {
            TabularMemberTreeViewWithOKButton tree = (TabularMemberTreeViewWithOKButton)sender;

            // If a BeforeSelectionChange listener sets Cancel, the text is left as it was and the
            // drop-down stays open.
            TreeViewCancelEventArgs ea = new TreeViewCancelEventArgs(tree.SelectedNode, false, TreeViewAction.Unknown);
            OnBeforeSelectionChange(ea);

            if (ea.Cancel)
                return;

            SetSelectedItems();
            HideDropDown();
            OnSelectedItemChanged(EventArgs.Empty);
        }

        public event TreeViewCancelEventHandler BeforeSelectionChange;
        protected virtual void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
        {
            if (BeforeSelectionChange != null)
                BeforeSelectionChange(this, e);
        }

        /// <summary>
        /// Returns null for a node that is not an IMember. Otherwise it pairs the member with the
        /// DAX filter text the tree generates for that node.
        /// </summary>
        private SelectedNode NodeFromNode(TreeNode node)
        {
            IMember mem = node as IMember;

            if (mem == null)
                return null;

            TabularMemberTreeViewWithOKButton treeView = TreeView;
            string filter = treeView.GenerateDax(node);

            IControl ctl = UIInterfaceHelper.CreateControlObjectItem(_wbs.DataEngine, _conn, mem);
            return new SelectedNode(mem, filter);
        }

        internal class SelectedNode
        {
            /// <summary>
            /// Set only by the constructor, so a SelectedNode never changes after creation.
            /// </summary>
            IMember _mem;
            string _filter;

            internal SelectedNode(IMember mem, string filter)
            {
                _mem = mem;
                _filter = filter;
            }

            public IMember Member { get { return _mem; } }
            public string Filter { get { return _filter; } }

            public override string ToString()
            {
                // Returning the caption makes a SelectedNode display as the member's caption.
                return _mem.Caption;
            }
        }

        internal IEnumerable<SelectedNode> SelectedNodes
        {
            get
            {
                // Lazy: each enumeration reads the tree's selection as it is at that moment.
                foreach (ICheckboxTreeNode sel in TreeView.GetSelectedNodes())
                {
                    yield return NodeFromNode(sel.GetTreeNode());
                }
            }
        }

        internal void SetSelectedItems()
        {
            Items.Clear();

            // For example, selected captions "North" and "South" give the single item "North,
            // South" at index 0. With nothing selected, the list is left empty.
            string txt = string.Join(", ", SelectedNodes.Select(n => n.Member.Caption));

            if (!string.IsNullOrEmpty(txt))
            {
                Items.Add(txt);
                SelectedIndex = 0;
            }
        }
    }
}
