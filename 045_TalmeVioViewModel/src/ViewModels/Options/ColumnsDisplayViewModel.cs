/*
 * Keeps an ordered list of column items and reorders it by drag and drop. Each child's
 * ColumnUpdated is relayed as this object's ColumnsUpdates event, and a completed drop raises
 * ColumnsUpdates as well. A drop arrives through DropData, which unpacks the dragged
 * ColumnDisplayViewModel and passes it to Drop. Drop finds the target by its caption and moves the
 * dragged item within Children.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TalmeVio.Collections;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Options
{
    public class ColumnsDisplayViewModel : ViewModelBase
    {
        #region Public Events

        /// <summary>
        /// Invoke an event when a column is updated
        /// </summary>
        public event EventHandler<EventArgs> ColumnsUpdates;

        protected void OnColumnsUpdated(EventArgs e)
        {
            ColumnsUpdates?.Invoke(this, e);
        }

        #endregion

        private ObservableCollection<ColumnDisplayViewModel> _children;
        
        public ObservableCollection<ColumnDisplayViewModel> Children
        {
            get => _children;
            // Handlers are detached from the old items so they stop raising events here. Only
            // items present in the new collection at assignment time get subscribed.
            set
            {
                // Remove the handlers from the current list
                if (_children != null)
                {
                    foreach (ColumnDisplayViewModel item in _children)
                    {
                        item.ColumnUpdated -= ColumnDisplayViewModel_ColumnsUpdated;
                    }
                }

                _children = value;

                // Add handlers to the updated list
                foreach (ColumnDisplayViewModel item in _children)
                {
                    item.ColumnUpdated += ColumnDisplayViewModel_ColumnsUpdated;
                }

            }
        }

        public ColumnDisplayViewModel SelectedItem { get; set; }


        #region Drag and Drop

        public bool AllowDrag
        {
            get; set;
        }
        
        public bool AllowDrop
        {
            get;set;
        }

        public DragDropEffects GetDropEffects(IDataObject dataObject)
        {
            // Only Move is offered, and only when the payload carries a ColumnDisplayViewModel.
            if (!dataObject.GetDataPresent(typeof(ColumnDisplayViewModel)))
            {
                return DragDropEffects.None;
            }
            return DragDropEffects.Move;
        }

        public void DropData(IDataObject dataObject, object dataContext, object subContext)
        {
            ColumnDisplayViewModel node = (ColumnDisplayViewModel)dataObject.GetData(typeof(ColumnDisplayViewModel));
            if (node != null)
            {
                Drop(node, dataContext, subContext);
            }
        }
        /// <summary>
        /// Returns drag effect.
        /// </summary>
        public DragDropEffects GetDragEffects(object dataContext, object subContext)
        {
            return DragDropEffects.All;
        }

        /// <summary>
        /// Gets the object being dragged.
        /// </summary>
        public object GetData(object dataContext, object subContext)
        {
            // The dragged item comes from the child under the pointer first, then from the
            // selection, and finally from the first child.
            ColumnDisplayViewModel result = subContext as ColumnDisplayViewModel;
            if (result != null)
            {
                return result;
            }
            if (SelectedItem != null)
            {
                return SelectedItem;
            }

            return Children[0];
        }

        #endregion
        #region Event Handling

        private void ColumnDisplayViewModel_ColumnsUpdated(object sender, EventArgs e)
        {
            OnColumnsUpdated(null);
        }

        #endregion

        /// <summary>
        /// Drop node action.
        /// </summary>
        private void Drop(ColumnDisplayViewModel droppedNode, object on, object onSub)
        {
            // Nothing happens unless the drop lands on a ColumnsDisplayViewModel.
            var dropTarget = on as ColumnsDisplayViewModel;

            // The child to drop on. May be null if target is not one of its children
            // For example, it could be the parent
            string destinationCaption = onSub as string;

            if (droppedNode != null && dropTarget != null)
            {
                // Children are matched by caption, so with duplicate captions the first match
                // wins. newIndex is the target child's position and destinationIndex is the
                // dragged item's current position. When they are equal, the item was dropped on
                // itself.
                int newIndex = Children.FindIndex(x => x.Caption == destinationCaption);
                int destinationIndex = Children.FindIndex(x => x.Caption == droppedNode.Caption);
                if (destinationIndex == newIndex)
                    return;
                MoveNode(newIndex, destinationIndex);

                OnColumnsUpdated(null);
            }
        }

        private void MoveNode(int destinationIndex, int originIndex)
        {
            // The -1 case means the drop landed on no child. In a list of four, an item at index 2
            // moves to the front, while the item already at index 0 moves to index 3.
            if (destinationIndex == -1)
            {
                if (originIndex == 0)
                {
                    Children.Move(0, Children.Count-1);
                }
                else
                {
                   Children.Move(originIndex, 0);
                }
            }
            else
            {
                // After Move, the item sits at the target index. For example, moving 0 to 2 turns
                // A,B,C,D into B,C,A,D.
                Children.Move(originIndex, destinationIndex);
            }
        }
    }
}
