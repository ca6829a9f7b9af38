/*
 * Base for tree view models that show nodes produced by an OlapTree builder and support
 * multi-selection, dragging and double-click. UpdateTreeView asks the builder to rebuild and
 * replaces Children with new wrappers. The Children change handler relays each node's
 * BeforeNodeChildrenLoaded event to the tree's own event. SuspendTreeViewUpdate batches changes
 * into one refresh on dispose. SaveCurrentExpandedState and RestoreExpandedState carry expansion
 * across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data.Access;
using TalmeVio.View;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using TalmeVio.ViewModel.Utility;
using System.Windows;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    public abstract class OlapTreeViewModel<T> : ViewModelBase, IMultiselectTreeViewViewModel
        where T: OlapTree
    {
        protected T TreeBuilder { get; set; }
        /// <summary>
        /// While true, UpdateTreeView returns without work; only UpdateTreeViewSuspender sets and
        /// clears it.
        /// </summary>
        private bool _updateSuspended;
        public OlapNodeOptions Options
        {
            get { return TreeBuilder.Options; }
        }

        public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;
        protected void OnOptionsUpdated(OlapNodeOptions options)
        {
            if(OptionsUpdated != null)
                OptionsUpdated(this, new EventArgs<OlapNodeOptions>(options));
        }

        public ObservableCollection<OlapNodeViewModel> Children { get; } = new ObservableCollection<OlapNodeViewModel>();
        public ObservableCollection<ListItemWithChildrenViewModelBase> SelectedItems { get; } = new ObservableCollection<ListItemWithChildrenViewModelBase>();

        private TreeViewState<T> _savedExpandedState;

        protected OlapTreeViewModel()
        {
            Children.CollectionChanged += Children_CollectionChanged;

            // The command parameter is cast directly, so it must be an OlapNodeViewModel.
            NodeDoubleClickedCommand = new RelayCommand(item => OnNodeDoubleClicked((OlapNodeViewModel)item));
        }

        /// <summary>
        /// Returns null when already suspended, so in nested using blocks only the outermost
        /// suspender resumes and refreshes once; a null using resource is allowed in C#.
        /// </summary>
        public IDisposable SuspendTreeViewUpdate()
        {
            if(_updateSuspended)
                return null;

            return new UpdateTreeViewSuspender(this);
        }
        private class UpdateTreeViewSuspender : IDisposable
        {
            OlapTreeViewModel<T> _treeVM;

            internal UpdateTreeViewSuspender(OlapTreeViewModel<T> treeVM)
            {
                _treeVM = treeVM;
                _treeVM._updateSuspended = true;
            }

            public void Dispose()
            {
                // The flag is cleared before refreshing, otherwise UpdateTreeView would return
                // immediately.
                _treeVM._updateSuspended = false;
                _treeVM.UpdateTreeView();
            }
        }

        public abstract void Clear();

        public void UpdateTreeView()
        {
            if(_updateSuspended)
                return;

            // The builder rebuilds first so the new wrappers reflect its current nodes.
            TreeBuilder.UpdateTreeView();
            Children.Clear();
            Children.AddRange(TreeBuilder.Nodes.Select(node=>new OlapNodeViewModel(Context, node)));
        }

        /// <summary>
        /// Subscribes added nodes and unsubscribes removed ones, so child-load events from nodes in
        /// Children surface as this tree's BeforeNodeChildrenLoaded.
        /// </summary>
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (OlapNodeViewModel item in e.OldItems.Cast<OlapNodeViewModel>())
                    item.BeforeNodeChildrenLoaded -= OnBeforeNodeChildrenLoaded;

            if (e.NewItems != null)
                foreach (OlapNodeViewModel item in e.NewItems.Cast<OlapNodeViewModel>())
                    item.BeforeNodeChildrenLoaded += OnBeforeNodeChildrenLoaded;
        }

        public void ClearSelection()
        {
            // Each item is deselected before the collection is emptied so it does not stay marked
            // as selected.
            foreach(var item in SelectedItems)
                item.IsSelected = false;

            SelectedItems.Clear();
        }

        public void SaveCurrentExpandedState()
        {
            _savedExpandedState = TreeViewState<T>.GetCurrentState(this);
        }

        public void RestoreExpandedState()
        {
            // Does nothing until a state has been saved.
            if (_savedExpandedState != null)
                _savedExpandedState.ResetState(this);
        }

        public event EventHandler<NodeChildrenEventArgs> BeforeNodeChildrenLoaded;
        protected virtual void OnBeforeNodeChildrenLoaded(object sender, NodeChildrenEventArgs e)
        {
            if (BeforeNodeChildrenLoaded != null)
                BeforeNodeChildrenLoaded(sender, e);
        }

        public DragDropEffects GetDragEffects(object dataContext, object subContext)
        {
            OlapNodeViewModel node = subContext as OlapNodeViewModel;
            // Only node view models that allow dragging can be dragged, and those permit every
            // effect.
            if(node == null || !node.AllowDrag)
                return DragDropEffects.None;

            return DragDropEffects.All;
        }

        public object GetData(object dataContext, object subContext)
        {
            // The drag data holds every selected item, not only the node under the pointer.
            ViewModelBase[] items = SelectedItems.ToArray();
            return GetDataObject(items);
        }

        ObservableCollection<ListItemWithChildrenViewModelBase> IMultiselectTreeViewViewModel.SelectedItems { get { return SelectedItems; } }

        #region NodeDoubleClicked command

        public ICommand NodeDoubleClickedCommand { get; }

        public event EventHandler<OlapNodeViewModel> NodeDoubleClicked;

        private void OnNodeDoubleClicked(OlapNodeViewModel node)
        {
            if(NodeDoubleClicked != null)
                NodeDoubleClicked(this, node);
        }

        #endregion
    }
}
