using System.Collections.Generic;

namespace TalmeVio.Model
{
    /// <summary>
    /// Interface for tree view item objects to implement in order to work with the more advanced/descendent classes
    /// - this allows descendents to help implement which give the basic functionality of
    /// child nodes being updated when parent is selected.
    /// </summary>
    /// <typeparam name="T">The type of class implementing this interface</typeparam>
    public interface IWriteableTreeViewItem<T> : ITreeViewItem
        where T : IWriteableTreeViewItem<T>
    {
        /// <summary>
        /// Gets the items children.
        /// </summary>
        new IList<T> Children { get; }

        /// <summary>
        /// Gets and Sets the items parent.
        /// </summary>
        new T Parent { get; set; }
    }
}
