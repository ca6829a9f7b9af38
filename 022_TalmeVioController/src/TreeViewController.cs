/*
 * Keeps tri-state tree check boxes consistent. A change to a node is pushed down to all
 * descendants, and each ancestor is recomputed as true or false when all its children agree and as
 * null when they differ. CompareAndSetIsChecked stops at any node already holding the target
 * value, which ends the recursion. GetCheckedNodes lists checked nodes and can stop descending at
 * any node that is not indeterminate.
 */
using System.Collections.Generic;

using TalmeVio.Collections;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    public class TreeViewController
    {
        public void UpdateCheckedStatus(ITreeViewItem node)
        {
            // The caller has already set the node's own value, so this call only spreads that
            // value to children and parents.
            SetIsChecked(node, node.IsChecked, true, true);
        }

        void CompareAndSetIsChecked(ITreeViewItem node, bool? isChecked, bool updateChildren, bool updateParent)
        {
            if (node.IsChecked == isChecked)
                return;

            node.IsChecked = isChecked;

            SetIsChecked(node, isChecked, updateChildren, updateParent);
        }

        void SetIsChecked(ITreeViewItem node, bool? isChecked, bool updateChildren, bool updateParent)
        {
            if (updateChildren)
            {
                // An indeterminate (null) state is not pushed down, so children keep their own
                // mix.
                if (node.IsChecked != null)
                {
                    node.Children.ForEach(c =>
                    {
                        // Children are updated with updateParent false, so the parent is
                        // recomputed once for this node rather than once per child.
                        CompareAndSetIsChecked(c, isChecked, true, false);
                    });
                }
            }

            if (updateParent)
            {
                if (node.Parent != null)
                    VerifyCheckState(node.Parent);
            }
        }

        void VerifyCheckState(ITreeViewItem node)
        {
            // Children true, true, false give null; all true gives true; a node with no children
            // gets null.
            bool? state = null;
            bool first = true;
            foreach (var current in node.Children)
            {
                bool? b = current.IsChecked;
                if (first)
                {
                    state = b;
                    first = false;
                }
                else
                {
                    if (state != b)
                    {
                        state = null;
                        break;
                    }
                }
            }
            // updateChildren is false so the derived state does not overwrite the children, while
            // updateParent carries the check further up.
            CompareAndSetIsChecked(node, state, false, true);
        }

        public IEnumerable<ITreeViewItem> GetCheckedNodes(IEnumerable<ITreeViewItem> nodes, bool stopRecurseAtCheckedNode)
        {
            foreach (var node in nodes)
            {
                if (node.IsChecked == true)
                    yield return node;

                // When stopping is requested, only indeterminate nodes are descended into, so the
                // subtree under a true node is not listed.
                if (stopRecurseAtCheckedNode)
                    if (node.IsChecked != null)
                        continue;

                foreach (var item in GetCheckedNodes(node.Children, stopRecurseAtCheckedNode))
                {
                    yield return item;
                }
            }
        }
    }
}
