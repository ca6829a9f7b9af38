using System.Windows;

namespace TalmeVio.Excel.UserInterface.Wpf.Behaviours
{
    /// <summary>
    /// Paired with IDragSource; GetDropEffects decides whether DropData is called at all.
    /// </summary>
    public interface IDropTarget
    {
        /// <summary>
        /// When the use drags an object over the element that has the AttachedProperty setup with an IDropTarget implementation
        /// this will be called so you can give your feedback on if you will accept it or not.
        /// </summary>
        /// <param name="dataObject">The next dropped UIElement.</param>
        /// <returns>The drop effects (none, move, copy,...) on the items being dragged and the IDrop Target.</returns>
        DragDropEffects GetDropEffects(IDataObject dataObject);

        /// <summary>
        /// Called when the user ultimately drops an item over an element that has the AttachedProperty setup with an IDropTarget which wants DropEffects different to none.
        /// </summary>
        /// <param name="dataObject">The next dropped UIElement.</param>
        /// <param name="dataContext">The DataContext of the control that is being dropped on</param>
        /// <param name="subContext">The sub context within the control that is being dropped on (e.g. list entry)</param>
        void DropData(IDataObject dataObject, object dataContext, object subContext);
    }
}
