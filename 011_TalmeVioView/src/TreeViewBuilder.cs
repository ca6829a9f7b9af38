using System;
using System.Collections.Generic;
using System.Collections;
using TalmeVio.Model;
using static TalmeVio.Model.DimensionSlicer;
using System.Linq;

namespace TalmeVio.View
{
    /// <summary>
    /// Turns flat rows into a tree, using either a parent-key column or a depth column depending on
    /// Layout.
    /// </summary>
    public abstract class TreeViewBuilder<TNode, TData>
        where TNode : class, IWriteableTreeViewItem<TNode>
    {
        protected abstract TreeTableLayouts Layout { get; }

        /// <summary>
        /// Create a node
        /// </summary>
        /// <param name="data">Data from which to create the tree - from which a node is constructed in the implementation</param>
        /// <returns></returns>
        protected abstract TNode CreateNode(TData data);

        /// <summary>
        /// Retreive the key for a node
        /// </summary>
        /// <param name="data">An instance of the implmentation-supplied type for the data. Implementation can return any type to whic GetHashCode can be safely applied</param>
        /// <returns></returns>
        protected abstract object GetKey(TData data);

        /// <summary>
        /// Retreive the key for the parent of a node
        /// </summary>
        /// <param name="data">An instance of the implmentation-supplied type for the data. Implementation can return any type to whic GetHashCode can be safely applied</param>
        /// <returns></returns>
        protected abstract object GetParentKey(TData data);

        /// <summary>
        /// Retrieve the depth for a node
        /// </summary>
        /// <param name="data">An instance of the implmentation-supplied type for the data.</param>
        /// <returns></returns>
        protected abstract int GetDepth(TData data);

        /// <summary>
        /// Produce hierarchial data in the form of a Tree from the supplied data.
        /// In each case if there are children in the initial data, this method is expected to create hierarchial data
        /// where each item is linked to its respective parent and child
        /// </summary>
        /// <param name="data">The collection of data from which to construct a tree</param>
        /// <returns></returns>
        public virtual List<TNode> BuildTree(IEnumerable<TData> data)
        {
            switch (Layout)
            {
                case TreeTableLayouts.DepthColumn:
                    return BuildTreeFromDepthColumn(data);
                case TreeTableLayouts.ParentColumn:
                    return BuildTreeFromParentColumn(data);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Runs in two passes so that a child may come before its parent. With duplicate keys the
        /// last node wins as the parent. A row whose parent key is null or unknown becomes a root.
        /// </summary>
        private List<TNode> BuildTreeFromParentColumn(IEnumerable<TData> data)
        {
            var nodes = new List<(TNode node, object parentKey)>();
            var keyToNode = new Dictionary<object, TNode>();
            var rootNodes = new List<TNode>();

            foreach(var item in data)
            {
                // build nodes, relationships are post assigned
                var key = GetKey(item);
                var parentKey = GetParentKey(item);
                var node = CreateNode(item);

                nodes.Add((node, parentKey));
                keyToNode[key] = node;
            }

            for(int i = 0; i < nodes.Count; i++)
            {
                var next = nodes[i];
                var node = next.node;
                var parentKey = next.parentKey;

                if (parentKey != null && keyToNode.TryGetValue(parentKey, out TNode parentNode))
                {
                    node.Parent = parentNode;
                    parentNode.Children.Add(node);
                }
                else
                    rootNodes.Add(node);
            }
            return rootNodes;
        }

        /// <summary>
        /// Algorithm overview
        ///
        /// One row in this table represents one node in the Tree.
        /// 
        /// Nesting is based on Depth, a level of 1 is a child of a level 0, a level of 2 is a child of a level 1, etc.
        ///  
        /// In this algorithm, we always ensure that we have a node at the deepest depth yet encountered.  
        /// If this needed a parent, we get the most recently encountered node of the most recent depth,
        /// since such a node is guaranteed to be the parent.
        /// 
        /// As we encounter nodes with shallower depths (or, the first-level nodes again),
        /// we can no longer remember the child nodes for those links, so we drop those from the list of links.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private List<TNode> BuildTreeFromDepthColumn(IEnumerable<TData> data)
        {
            // The first row's depth becomes depth zero. Example: depths 3,4,4,3 give adjusted
            // depths 0,1,1,0, and shallower later rows are clamped to 0.
            int minDepth = int.MinValue;
            var dataByDepth = new List<TNode>();
            var tree = new List<TNode>();

            foreach (var item in data)
            {
                var key = GetKey(item);
                var depth = GetDepth(item);

                if (minDepth == int.MinValue)
                    minDepth = depth;

                int adjDepth = Math.Max(depth - minDepth, 0); // never go negative, but modulate so it's zero-based.

                var node = CreateNode(item);

                if (adjDepth == 0)
                {
                    tree.Add(node);

                }
                else
                {
                    TNode parent = null;
                    // If a level is skipped (0 then 2), the search walks up to the nearest
                    // shallower remembered node, so the row hangs under the depth-0 node.
                    for (int i = Math.Min(adjDepth, dataByDepth.Count) - 1; parent == null && i >= 0; i--)
                        parent = dataByDepth[i];

                    if (parent != null)
                    {
                        node.Parent = parent;
                        parent.Children.Add(node);
                    }
                    else
                    {
                        // Only reachable if no shallower node is remembered.
                        tree.Add(node);
                    }
                }

                // Pads with nulls when depth jumps by more than one, so that the slot at adjDepth
                // exists.
                while (dataByDepth.Count <= adjDepth)
                    dataByDepth.Add(default(TNode));

                // remember this node for the next child
                dataByDepth[adjDepth] = node;


                // remember to dereference node elements to let GC finalize unused items (esp. going from deep to shallow levels)
                if (dataByDepth.Count > adjDepth + 1)
                    dataByDepth.RemoveRange(adjDepth + 1, dataByDepth.Count - adjDepth - 1);
            }
            return tree;
        }

        /// <summary>
        /// Walk through the tree of nodes in order, descending into expanded nodes
        /// </summary>
        /// <param name="nodes">The tree of nodes to flatten</param>
        /// <returns>The flattened list of visible nodes</returns>
        public IEnumerable<TNode> GetVisibleNodes(IEnumerable<TNode> nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;

                if (node.IsExpanded && node.Children?.Count > 0)
                {
                    var childVisibleNodes = GetVisibleNodes(node.Children);

                    foreach (var childVisibleNode in childVisibleNodes)
                        yield return childVisibleNode;
                }
            }
        }

    }
}
