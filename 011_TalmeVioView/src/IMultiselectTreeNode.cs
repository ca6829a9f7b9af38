/*
 * Tree node that can be walked up to its parent and down to its children.
 */
namespace TalmeVio.View
{
    using System.Collections.Generic;

    public interface IMultiselectTreeNode
    {
        IMultiselectTreeNode Parent { get; }
        IEnumerable<IMultiselectTreeNode> Children { get; }
    }
}
