using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace TalmeVio.Excel.UserInterface
{
    /// <summary>
    /// Tri-state check boxes of an ICheckboxTreeView: whether they are on, and the change event.
    /// </summary>
    public class CheckboxTreeViewOptions
    {
        public bool Enabled { get; set; }

        /// <summary>Raised for each node whose CheckState was changed by the user.</summary>
        public event TreeViewEventHandler CheckedChanged;

        internal void OnCheckedChanged(ICheckboxTreeNode node)
        {
            CheckedChanged?.Invoke(node.GetTreeNode().TreeView, new TreeViewEventArgs(node.GetTreeNode(), TreeViewAction.Unknown));
        }

        /// <summary>New children take the checked or unchecked state of their parent.</summary>
        public void OnChildrenAdded(ICheckboxTreeNode parent)
        {
            foreach (var child in parent.Nodes)
            {
                CheckboxTreeViewExtensions.SetState(child, parent.CheckState == CheckState.Indeterminate ? CheckState.Unchecked : parent.CheckState);
                OnChildrenAdded(child);
            }
        }
    }

    /// <summary>
    /// Hooks tri-state check boxes (unchecked 0, checked 1, indeterminate 2 in the state image list)
    /// onto a tree: a click on the box or the space bar toggles a node, its children follow and its
    /// ancestors become indeterminate when their children differ.
    /// </summary>
    public static class CheckboxTreeViewExtensions
    {
        public static void InitTristateCheckboxes(this ICheckboxTreeView tree, bool enable)
        {
            tree.KeyDown -= Tree_KeyDown;
            tree.MouseClick -= Tree_MouseClick;
            if (!enable)
            {
                tree.StateImageList = null;
                return;
            }
            var images = new ImageList { ImageSize = new Size(16, 16) };
            foreach (var state in new[] { CheckBoxState.UncheckedNormal, CheckBoxState.CheckedNormal, CheckBoxState.MixedNormal })
            {
                var bmp = new Bitmap(16, 16);
                using (var g = Graphics.FromImage(bmp))
                    CheckBoxRenderer.DrawCheckBox(g, new Point(1, 1), state);
                images.Images.Add(bmp);
            }
            tree.StateImageList = images;
            tree.KeyDown += Tree_KeyDown;
            tree.MouseClick += Tree_MouseClick;
            foreach (var node in tree.Nodes)
            {
                SetState(node, node.CheckState);
                tree.CheckboxTreeViewOptions.OnChildrenAdded(node);
            }
        }

        /// <summary>
        /// With check boxes on, the checked nodes, each taken once at its highest checked level (a checked node covers
        /// its children); without them, the selected node.
        /// </summary>
        public static IEnumerable<ICheckboxTreeNode> GetSelectedNodes(this ICheckboxTreeView tree)
        {
            if (tree.StateImageList == null)
                return tree.SelectedNode == null ? Enumerable.Empty<ICheckboxTreeNode>() : new[] { tree.SelectedNode };
            return CheckedNodes(tree.Nodes);
        }

        /// <summary>
        /// With check boxes on, the checked nodes that have no children; without them, the selected node.
        /// </summary>
        public static IEnumerable<ICheckboxTreeNode> GetSelectedLeafNodes(this ICheckboxTreeView tree)
        {
            if (tree.StateImageList == null)
                return tree.SelectedNode == null ? Enumerable.Empty<ICheckboxTreeNode>() : new[] { tree.SelectedNode };
            return CheckedLeaves(tree.Nodes);
        }

        private static IEnumerable<ICheckboxTreeNode> CheckedLeaves(IEnumerable<ICheckboxTreeNode> nodes)
        {
            return nodes.SelectMany(n => n.Nodes.Any() ? CheckedLeaves(n.Nodes) : n.CheckState == CheckState.Checked ? new[] { n } : new ICheckboxTreeNode[0]);
        }

        private static IEnumerable<ICheckboxTreeNode> CheckedNodes(IEnumerable<ICheckboxTreeNode> nodes)
        {
            return nodes.SelectMany(n => n.CheckState == CheckState.Checked ? new[] { n } : CheckedNodes(n.Nodes));
        }

        internal static void SetState(ICheckboxTreeNode node, CheckState state)
        {
            node.CheckState = state;
            node.StateImageIndex = state == CheckState.Checked ? 1 : state == CheckState.Indeterminate ? 2 : 0;
        }

        private static void Tree_KeyDown(object sender, KeyEventArgs e)
        {
            var tree = sender as ICheckboxTreeView;
            if (e.KeyCode == Keys.Space && tree?.SelectedNode != null)
                Toggle(tree, tree.SelectedNode);
        }

        private static void Tree_MouseClick(object sender, MouseEventArgs e)
        {
            var tree = sender as ICheckboxTreeView;
            var hit = tree?.HitTest(e.Location);
            if (hit != null && hit.Location == TreeViewHitTestLocations.StateImage && hit.Node is ICheckboxTreeNode node)
                Toggle(tree, node);
        }

        private static void Toggle(ICheckboxTreeView tree, ICheckboxTreeNode node)
        {
            var state = node.CheckState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked;
            SetTree(tree, node, state);
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                var states = parent.Nodes.Select(n => n.CheckState).Distinct().ToArray();
                var parentState = states.Length == 1 ? states[0] : CheckState.Indeterminate;
                if (parent.CheckState == parentState)
                    break;
                SetState(parent, parentState);
                tree.CheckboxTreeViewOptions.OnCheckedChanged(parent);
            }
        }

        private static void SetTree(ICheckboxTreeView tree, ICheckboxTreeNode node, CheckState state)
        {
            SetState(node, state);
            tree.CheckboxTreeViewOptions.OnCheckedChanged(node);
            foreach (var child in node.Nodes)
                SetTree(tree, child, state);
        }
    }
}
