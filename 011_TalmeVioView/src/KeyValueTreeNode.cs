/*
 * A tree view item that pairs a display caption with any value, usable through both the writable
 * generic tree interface and the read-only one. The child list is created on first access to
 * ChildNodes or Children, and HasChildren checks without creating it. Adding a child does not set
 * its Parent, so callers link both sides.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TalmeVio.Model;

namespace TalmeVio.View
{
    [DebuggerDisplay("{" + nameof(Value) + "} - {" + nameof(Caption) + "}")]
    public class KeyValueTreeNode: IWriteableTreeViewItem<KeyValueTreeNode>
    {
        private List<KeyValueTreeNode> _children;

        public KeyValueTreeNode()
        {
        }

        public KeyValueTreeNode(string caption, object value)
        {
            Caption = caption;
            Value = value;
        }

        public string Caption { get; set; }

        public object Value { get; set; }

        public bool HasChildren => _children != null && _children.Count > 0;


        public List<KeyValueTreeNode> ChildNodes
        {
            get => _children ?? (_children = new List<KeyValueTreeNode>());
        }

        public KeyValueTreeNode Parent { get; set; }

        public bool? IsChecked { get; set; }

        public bool IsExpanded { get; set; }

        ITreeViewItem ITreeViewItem.Parent => Parent;

        IEnumerable<ITreeViewItem> ITreeViewItem.Children => ChildNodes;

        IList<KeyValueTreeNode> IWriteableTreeViewItem<KeyValueTreeNode>.Children => ChildNodes;
    }
}
