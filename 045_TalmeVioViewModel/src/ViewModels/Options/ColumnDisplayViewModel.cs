using System;

namespace TalmeVio.ViewModel.ViewModels.Options
{
    /// <summary>
    /// A viewModel for items from the processes tab.
    /// </summary>
    public class ColumnDisplayViewModel : ListItemViewModelBase
    {
        /// <summary>
        /// Columns start hidden; setting ShowColumn in an initializer still raises ColumnUpdated,
        /// which is harmless because no one has subscribed yet.
        /// </summary>
        public ColumnDisplayViewModel()
        {
            _showColumn = false;
            // Dragging has to exist as a bindable command even though it does nothing.
            Dragging = new RelayCommand(_ => 
            {
                /*Do nothing but we need it for handling dragging*/
            });
            DroppedOn = new RelayCommand(o => OnDroppedOn(o), o => CanDropOn(o));
        }

        #region Public Events
        public event EventHandler<EventArgs> ColumnUpdated;

        protected void OnColumnUpdated(EventArgs e)
        {
            ColumnUpdated?.Invoke(this, e);
        }

        #endregion

        public ColumnsDisplayViewModel Parent
        {
            get; set;
        }

        /// <summary>
        /// The name of the column.
        /// </summary>
        public string FieldName
        {
            get; set;
        }

        private bool _showColumn;
        /// <summary>
        /// If to show the field/column.
        /// </summary>
        public bool ShowColumn
        {
            get
            {
                return _showColumn;
            }
            set
            {
                // Raises the update on every assignment, including when the value is unchanged.
                _showColumn = value;
                OnColumnUpdated(null);
            }
        }

        #region Drag and Drop
        /// <summary>
        /// Implementation of indicating that this item is being dragged.
        /// </summary>
        public System.Windows.Input.ICommand Dragging
        {
            get;
        }

        /// <summary>
        /// Indicates that this items can be dropped on.
        /// </summary>
        public System.Windows.Input.ICommand DroppedOn
        {
            get;
        }
        /// <summary>
        /// If the drop target is expanded.
        /// </summary>
        public bool IsExpanded
        {
            get;
            set;
        }

        private bool CanDropOn(object o)
        {
            return o != this && o is ColumnDisplayViewModel;
        }

        private void OnDroppedOn(object o)
        {
            if (!CanDropOn(o))
            {
                return;
            }
            var dropTarget = o as ColumnDisplayViewModel;
            if (dropTarget == null)
            {
                return;
            }
            // The dragged item is removed from its own parent and inserted in front of this item;
            // both Parent references must be set.
            dropTarget.Parent.Children.Remove(dropTarget);
            Parent.Children.Insert(Parent.Children.IndexOf(this), dropTarget);
            OnColumnUpdated(null);
        }


        #endregion
    }
}
