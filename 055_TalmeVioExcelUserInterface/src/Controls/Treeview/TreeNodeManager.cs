using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.Treeview
{
    /// <summary>
    /// Provides methods to store, restore and filter tree nodes.
    /// </summary>
    public class TreeNodeManager
    {
        /// <summary>
        /// Class that represents a node in a TreeView together with its own copy of the child structure.
        /// </summary>
        private class Node
        {
            /// <summary>
            /// Node being managed.
            /// </summary>
            internal TreeNode N;

            /// <summary>
            /// Children of the node being managed.
            /// </summary>
            internal List<Node> Children;

            /// <summary>
            /// Initializes a new instance of the <see cref="Node"/> class.
            /// </summary>
            /// <param name="n">The Node to manage</param>
            internal Node(TreeNode n)
            {
                // Keeps its own copy of the node so the stored snapshot is independent of the live
                // tree. Clearing the TreeView later leaves it intact.
                N = (TreeNode)n.Clone();
                N.Nodes.Clear();
                // Children stays null for leaf nodes, and every reader checks for that.
                if (n.Nodes.Count > 0)
                {
                    Children = new List<Node>();

                    foreach (TreeNode c in n.Nodes)
                        Children.Add(new Node(c));
                }
            }
        }

        /// <summary>
        /// Result of call to predicate delegate.
        /// </summary>
        public class FilterResult
        {
            /// <summary>
            /// Include the node in the results?
            /// </summary>
            public bool Include;
            /// <summary>
            /// Add child nodes to the results?
            /// </summary>
            public bool AddChildren;
            /// <summary>
            /// Recurse child nodes looking for matches.
            /// </summary>
            public bool RecurseChildren;

            /// <summary>
            /// Initializes a new instance of the <see cref="FilterResult"/> class.
            /// </summary>
            /// <param name="inc">Include the node in the results?</param>
            /// <param name="addChildren">Add child nodes to the results?</param>
            /// <param name="recurse">Recurse child nodes looking for matches.</param>
            public FilterResult(bool inc, bool addChildren, bool recurse)
            {
                Include = inc;
                AddChildren = addChildren;
                RecurseChildren = recurse;
            }
        }

        private TreeView _tv;
        /// <summary>
        /// Null until StoreNodes runs. RestoreNodes and FilterNodes both need a prior StoreNodes.
        /// </summary>
        private List<Node> _nodes;

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeNodeManager"/> class.
        /// </summary>
        /// <param name="tv"><see cref="TreeView"/> to manage.</param>
        public TreeNodeManager(TreeView tv)
        {
            _tv = tv;
        }

        /// <summary>
        /// Copies all <see cref="TreeNode"/>s from the managed <see cref="TreeView"/>.
        /// </summary>
        public void StoreNodes()
        {
            // Replaces any earlier snapshot.
            _nodes = new List<Node>();
            foreach (TreeNode n in _tv.Nodes)
                _nodes.Add(new Node(n));
        }

        /// <summary>
        /// Updates the managed <see cref="TreeView"/> with nodes stored previously.
        /// </summary>
        /// <seealso cref="StoreNodes"/>
        /// <seealso cref="FilterNodes"/>
        public void RestoreNodes()
        {
            // Clones again so the snapshot can be restored or filtered any number of times. The
            // stored nodes themselves are never put into the TreeView.
            var copy = new List<TreeNode>();
            foreach (Node n in _nodes)
            {
                var c = (TreeNode)n.N.Clone();
                copy.Add(c);
                AddChildren(n, c);
            }

            // Apply
            SetNodes(copy);
        }

        /// <summary>
        /// Sets the <see cref="TreeView.Nodes"/>.
        /// </summary>
        /// <param name="nodes">Nodes to set.</param>
        private void SetNodes(IEnumerable<TreeNode> nodes)
        {
            // The finally block pairs ResumeLayout and EndUpdate with their calls even when
            // AddRange throws.
            try
            {
                // Apply
                _tv.BeginUpdate();
                _tv.SuspendLayout();
                _tv.Nodes.Clear();
                _tv.Nodes.AddRange(nodes.ToArray());
            }
            finally
            {
                _tv.ResumeLayout();
                _tv.EndUpdate();
            }
        }

        /// <summary>
        /// Recursively copies (deep clones) child nodes from a search <see cref="Node"/> to a <see cref="TreeNode"/>.
        /// </summary>
        /// <param name="n"><see cref="Node"/> to copy.</param>
        /// <param name="parent"><see cref="TreeNode"/> to copy to.</param>
        private void AddChildren(Node n, TreeNode parent)
        {
            if (n.Children != null)
                foreach (Node c in n.Children)
                {
                    var r = (TreeNode)c.N.Clone();
                    parent.Nodes.Add(r);
                    AddChildren(c, r);
                }
        }

        /// <summary>
        /// Reorganises the managed <see cref="TreeView"/> by filtering nodes through the result of a <paramref name="predicate"/>.
        /// </summary>
        /// <param name="predicate">Predicate to filter nodes through.</param>
        /// <seealso cref="FilterResult"/>
        /// <seealso cref="RestoreNodes"/>
        public void FilterNodes(Func<TreeNode, FilterResult> predicate)
        {
            // The result is flat: every included node becomes a top-level node, whatever its depth
            // in the snapshot.
            var found = new List<TreeNode>();
            AddNodes(_nodes, found, predicate);
            SetNodes(found);
        }

        private void AddNodes(List<Node> search, List<TreeNode> found, Func<TreeNode, FilterResult> predicate)
        {
            foreach (Node n in search)
            {
                // The predicate sees the stored copy, not a node shown in the tree.
                FilterResult res = predicate(n.N);

                // Add n to the found list
                if (res.Include)
                {
                    var c = (TreeNode)n.N.Clone();
                    found.Add(c);

                    // Add all its children to it
                    if (res.AddChildren)
                        AddChildren(n, c);
                }

                // Check inside n for other nodes which meet criteria
                if (res.RecurseChildren && n.Children != null)
                    AddNodes(n.Children, found, predicate);
            }
        }
    }
}
