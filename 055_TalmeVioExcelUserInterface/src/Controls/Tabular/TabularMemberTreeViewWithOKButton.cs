/*
 * Makes the OK-button tree container hold a TabularMemberTreeView and exposes that tree's tabular
 * operations. CreateTreeView supplies the tree, and TabularTree casts the inherited _treeView back
 * to that type. Init, every SetHierarchy overload, GenerateDax and the BeforeNodeChildrenLoaded
 * subscriptions are all forwarded unchanged to that one inner tree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.View.Tabular;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    public class TabularMemberTreeViewWithOKButton : ContainerComboBoxTreeViewWithOKButton
    {
        protected override MultiSelectTreeView CreateTreeView()
        {
            return new TabularMemberTreeView();
        }

        /// <summary>
        /// A direct cast, so it throws InvalidCastException if _treeView holds a tree not created
        /// by CreateTreeView.
        /// </summary>
        private TabularMemberTreeView TabularTree { get { return (TabularMemberTreeView)_treeView; } }

        public event EventHandler<TabularMemberTreeView.NodeChildrenEventArgs> BeforeNodeChildrenLoaded
        {
            add { TabularTree.BeforeNodeChildrenLoaded += value; }
            remove { TabularTree.BeforeNodeChildrenLoaded -= value; }
        }

        public void Init(WorkbookSet wbs, Workbook wb, Connection conn)
        {
            TabularTree.Init(wbs, wb, conn);
        }

        internal void SetHierarchy(IHierarchy hierarchy)
        {
            TabularTree.SetHierarchy(hierarchy);
        }

        public void SetHierarchy(string table, string hierarchy)
        {
            TabularTree.SetHierarchy(table, hierarchy);
        }

        internal void SetHierarchy(HierarchyColumn hierarchy)
        {
            TabularTree.SetHierarchy(hierarchy);
        }

        internal void SetHierarchy(HierarchyColumn hierarchy, IEnumerable<object> values)
        {
            TabularTree.SetHierarchy(hierarchy, values);
        }

        /// <summary>
        /// The combo box calls this to turn a selected node into its DAX filter text.
        /// </summary>
        internal string GenerateDax(TreeNode node)
        {
            return TabularTree.GenerateDax(node);
        }

    }
}
