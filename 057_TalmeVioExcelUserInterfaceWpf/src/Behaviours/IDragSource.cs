using System.Windows;

namespace TalmeVio.Excel.UserInterface.Wpf.Behaviours
{
    /// <summary>
    /// Provide the methods needed by <see cref="DragDrop"/> to correctly support the dragging UIElement behaviours.
    /// </summary>
    public interface IDragSource
    {
        /// <summary>
        /// Whether the drag is allowed or not depending on the state of the source
        /// </summary>
        bool AllowDrag { get; set; }

        /// <summary>
        /// Get the effect of the drag based on the ultimate source context (view model for the UIElement) and the sub item that is currently dragged
        /// </summary>
        /// <param name="dataContext">The source UIElement DataContext</param>
        /// <param name="subContext">The sub tiem that user has dragged from within the UIElement (like an entry within a list).  If null then the whole dataContext is being dragged.</param>
        /// <returns>The dragging effect (none, move, copy,...)</returns>
        DragDropEffects GetDragEffects(object dataContext, object subContext);

        /// <summary>
        /// Get the object that is associated with the drag
        /// </summary>
        /// <param name="dataContext">The UIElement DataContext that the user is dragging from within your application</param>
        /// <param name="subContext">The sub item that user has dragged from within the UIElement (like an entry within a list).  If null then the whole dataContext is being dragged.</param>
        /// <returns>A data object that represents the object being dragged from within your app</returns>
        object GetData(object dataContext, object subContext);
    }
}
