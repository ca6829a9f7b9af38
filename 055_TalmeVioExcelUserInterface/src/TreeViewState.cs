/*
 * Captures a tree's scroll position and its nested expanded nodes, identified by their Text, so
 * ResetState can reapply them to a rebuilt tree.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	public class TreeViewState
	{
		private class ExpandedNode
		{
			private readonly string _text;
			private readonly List<ExpandedNode> _expandedChildren;

			public ExpandedNode(TreeNode node)
			{
			    _text = node.Text;
			    _expandedChildren = GetExpandedChildren(node.Nodes);
			}

		    /// <summary>
		    /// Searches startNode and its later siblings for matching text. On a match it expands
		    /// that node, restores its children in stored order and returns it as the start of the
		    /// next search; with no match it returns startNode.
		    /// </summary>
		    public TreeNode ExpandAndRecurse(TreeNode startNode)
			{
				TreeNode currentNode = startNode;
				while (currentNode != null)
				{
					if (currentNode.Text == _text)
					{
						currentNode.Expand();
						TreeNode nextNode = currentNode.FirstNode;

						if (nextNode == null)
							return currentNode;

						foreach (var expandedNode in _expandedChildren)
						{

							// Each child's search starts at the previous match, so stored children
							// are found only if they keep their relative order.
							nextNode = expandedNode.ExpandAndRecurse(nextNode);
						}

						return currentNode;
					}
					currentNode = currentNode.NextNode;
				}

				// Nothing found, use initial start
				return startNode;
			}

		    public static List<ExpandedNode> GetExpandedChildren(TreeNodeCollection nodes)
			{
				// Only expanded nodes are recorded; collapsed nodes and everything under them are
				// left out.
				return nodes.OfType<TreeNode>().Where(n => n.IsExpanded).Select(n => new ExpandedNode(n)).ToList();
			}
		}

		private readonly Point _scrollPosition;
		private readonly List<ExpandedNode> _expandedChildren;

        public static TreeViewState GetCurrentState(TreeView treeView)
		{
		    return new TreeViewState(treeView);
		}

        private TreeViewState( TreeView treeView )
        {
            _scrollPosition = treeView.GetScrollPosition();
            _expandedChildren = ExpandedNode.GetExpandedChildren(treeView.Nodes);
        }
        
        public void ResetState( TreeView treeView )
		{
		    // Matching begins at the first root node and only moves forward through its siblings.
		    var nextNode = treeView.Nodes.OfType<TreeNode>().FirstOrDefault();
		    if (nextNode == null)
                return;

		    foreach (var expandedNode in this._expandedChildren)
            {
                nextNode = expandedNode.ExpandAndRecurse(nextNode);
            }
            // Skipped by the early return when the tree has no nodes.
            treeView.SetScrollPosition(this._scrollPosition);
        }
    }
}
