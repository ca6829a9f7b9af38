using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using TalmeVio.ViewModel;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Wpf.Behaviours
{
    /// <summary>
    /// This TreeView becomes multiselect.  Go <a href="http://social.msdn.microsoft.com/Forums/vstudio/en-US/4c1fc421-0b8b-4c93-9981-0eb33bf41d4e/multiselect-treeview-help">here</a> for a discussion about 
    /// this code.
    /// </summary>
    public class MultiSelectTreeViewBehaviour : Behavior<TreeView>
    {
        /// <summary>
        /// This is a method that is delayed to be invoked on mouse-up, as part of the mouse-down
        /// on an item that is already selected while other items are selected.  It basically allows you to
        /// mouse-down to drag a bunch of items without doing the click processing (which would deselect
        /// all the other items), though if you don't drag, then on mouse up the click processing is done.
        /// </summary>
        Action _doItemChanged;


        #region class SuspendSelectionChange : IDispoable

        /// <summary>
        /// Somewhere in the bowels of the TreeView logic, when a mouse-down is done on an item, the IsSelected 
        /// property is changed to true. This has the unfortunate affect of deselecting other items and for multi-select,
        /// we don't want that behaviour, so this class uses reflection to temporarily de-activate that logic.
        /// The property is marked appropriately for its setter to always throw an exception, hence the Reflection approach.
        /// </summary>
        class SuspendSelectionChange : IDisposable
        {

            #region Fields

            /// <summary>
            /// TreeView keeps this flag non-public, so it can only be reached by reflection; while
            /// it is true, setting IsSelected on one item does not clear the others.
            /// </summary>
            private static readonly PropertyInfo IsSelectionChangeActiveProperty =
                typeof(TreeView).GetProperty("IsSelectionChangeActive", BindingFlags.NonPublic | BindingFlags.Instance);

            /// <summary>
            /// Kept as object so the exact value read by Suspend goes back unchanged on Dispose.
            /// </summary>
            private object _wasSelectionChangeActive;
            private TreeView _treeView;

            #endregion

            #region Public Methods

            /// <summary>
            /// Makes the change and returns an IDisposable that will undo the change when disposed.
            /// </summary>
            /// <param name="treeView">The tree-view that the IsSelected manipulations will be performed on.</param>
            public static IDisposable Suspend(TreeView treeView)
            {
                // Read first so that nested or overlapping suspensions each put back the state
                // they found.
                var wasSelectionChangeActive = IsSelectionChangeActiveProperty.GetValue(treeView, null);
                IsSelectionChangeActiveProperty.SetValue(treeView, true, null);
                return new SuspendSelectionChange(treeView, wasSelectionChangeActive);
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Private so the only way in is Suspend, which always pairs the flag change with a
            /// matching restore.
            /// </summary>
            private SuspendSelectionChange(TreeView treeView, Object wasSelectionChangeActive)
            {
                _treeView = treeView;
                _wasSelectionChangeActive = wasSelectionChangeActive;
            }

            /// <summary>
            /// Undoes the change made by calling the static Suspend method.
            /// </summary>
            public void Dispose()
            {
                // Restores the saved value rather than false, so an outer suspension stays active
                // after an inner one ends.
                IsSelectionChangeActiveProperty.SetValue(_treeView, _wasSelectionChangeActive, null);
            }

            #endregion

        }

        #endregion

        #region Fields

        /// <summary>
        /// Anchor for Shift ranges; Ctrl clicks and plain clicks move it, Shift clicks do not.
        /// </summary>
        ListItemWithChildrenViewModelBase _initialSelection;

        /// <summary>
        /// Points at the view model's own collection when the DataContext offers one, so selection
        /// changes show up there directly.
        /// </summary>
        ObservableCollection<ListItemWithChildrenViewModelBase> _selectedItems;

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so the behaviour is on unless a binding turns it off.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(MultiSelectTreeViewBehaviour), new PropertyMetadata(true));

        #endregion

        #region Public Methods

        protected override void OnAttached()
        {
            base.OnAttached();
            InitialiseMultiSelection();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handlers are anonymous, so they cannot be removed later and stay for the life of the
        /// tree view.
        /// </summary>
        void InitialiseMultiSelection()
        {
            AssociatedObject.DataContextChanged += delegate { HandleDataContextChanged(); };
            AssociatedObject.SelectedItemChanged += delegate { HandleSelectedItemChanged(); };
            AssociatedObject.MouseUp += (_, e) => HandleOnMouseUp(e);
        }

        void HandleDataContextChanged()
        {
            // Rebuilt on every DataContext change, so selection never carries over from one view
            // model to the next.
            if (AssociatedObject.DataContext is IMultiselectTreeViewViewModel ViewModel)
            {
                _selectedItems = ViewModel.SelectedItems;
            }
            else
            {
                // A private empty collection keeps the handlers free of null checks when the
                // DataContext has no selection list.
                _selectedItems = new ObservableCollection<ListItemWithChildrenViewModelBase>();
            }
        }

        /// <summary>
        /// Remembered so its IsSelected can be restored if the tree view clears it on the next
        /// click.
        /// </summary>
        ListItemWithChildrenViewModelBase _previousClickedItem; 

        /// <summary>
        /// This is where all the magic of multi select occurs.  We simply hande the SelectedItemChanged
        /// event of the TreeView and act accordingly.
        /// </summary>
        bool _inHandleSelectedItemChanged;
        /// <summary>
        /// Clicks on items that are not ListItemWithChildrenViewModelBase are ignored, so they
        /// never enter the selection.
        /// </summary>
        void HandleSelectedItemChanged()
        {
            //reentrancy guard against the code below causing HandleSelectedItemChanged to be called again (so we ignore it)
            if (_inHandleSelectedItemChanged || !IsEnabled)
            {
                return;
            }
            //get the item that was just clicked, and ignore if it was null
            //you can get null if you have programmatically deselected everything and want to stop something that is always
            //bound into treeview.selecteditem from ending up with junk.
            if (!(AssociatedObject.SelectedItem is ListItemWithChildrenViewModelBase clickedItem))
            {
                return;
            }
            // Set before any IsSelected change below, because those changes raise
            // SelectedItemChanged again.
            _inHandleSelectedItemChanged = true;
            try
            {
                //if the item that was just clicked was previously selected then it own't be selected now, because the
                //treeview has a way of deselecting items that have been clicked (stupid I know), so let's look at what
                //has just been clicked and what had been clicked previously.  This allows us to see if the mouse is 
                //being dragged and ensure we don't invoke the multi-select selection code
                if (_selectedItems.Contains(clickedItem))
                {
                    // The click logic is held back until mouse-up so that a drag from inside the
                    // selection keeps the whole set selected.
                    HandleUnselectedItemClick(clickedItem);
                }
                else
                {
                    HandleAlreadySelectedItemClick(clickedItem);
                }
                // Updated after either branch, including a click that is held back until mouse-up.
                _previousClickedItem = clickedItem; 
            } finally 
            { 
                _inHandleSelectedItemChanged = false; 
            }
        }

        void HandleUnselectedItemClick(ListItemWithChildrenViewModelBase clickedItem)
        {
            // Puts back both the earlier and the clicked item without the tree view clearing the
            // rest of the selection.
            using (SuspendSelectionChange.Suspend(AssociatedObject))
            {
                if (_selectedItems.Contains(_previousClickedItem))
                {
                    _previousClickedItem.IsSelected = true; 
                }
                clickedItem.IsSelected = true;
            }
            // Replaces any earlier pending action, so only the last mouse-down is handled on
            // mouse-up.
            _doItemChanged = () => UpdateSelectedItems(clickedItem); 
        }

        void HandleAlreadySelectedItemClick(ListItemWithChildrenViewModelBase clickedItem)
        {
            UpdateSelectedItems(clickedItem);
        }

        void UpdateSelectedItems(ListItemWithChildrenViewModelBase clickedItem)
        {
            // If control is pressed then build up selection
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // A Ctrl click also becomes the anchor for a following Shift click.
                _initialSelection = clickedItem;

                //put the IsSelected flag back that was cleared by the click operation (but disable logic to clear IsSelected on all)
                using (SuspendSelectionChange.Suspend(AssociatedObject))
                {
                    // Run under suspension; without it, each assignment would clear the item set
                    // just before it.
                    foreach (var item in _selectedItems)
                    {
                        item.IsSelected = true;
                    }
                }

                //add or remove if the item was already selected
                if (!_selectedItems.Contains(clickedItem))
                {
                    _selectedItems.Add(clickedItem);
                }
                else
                {
                    // Cleared before removal so the tree view and the collection agree.
                    clickedItem.IsSelected = false;
                    _selectedItems.Remove(clickedItem);
                }
            }

            // Do ranged if shift is pressed
            else if (clickedItem is IMultiselectTreeNode && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                // Use the most recently clicked item, or selected item if none specified
                if (!_selectedItems.Any())
                {
                    // With nothing selected the range is the clicked node alone, since start and
                    // end are then the same.
                    _initialSelection = clickedItem;
                }

                using (SuspendSelectionChange.Suspend(AssociatedObject))
                {
                    //remove the selection from all the items before unloading the list
                    foreach (var item in _selectedItems)
                    {
                        item.IsSelected = false;
                    }
                    _selectedItems.Clear();

                    // The casts require the anchor to be an IMultiselectTreeNode as well as the
                    // clicked item.
                    List<IMultiselectTreeNode> itemsToSelect = GetShiftSelectionRange((IMultiselectTreeNode)_initialSelection, (IMultiselectTreeNode)clickedItem);
                    _selectedItems.AddRange(itemsToSelect.Cast<ListItemWithChildrenViewModelBase>());

                    //put the selection back on those items
                    foreach (var item in _selectedItems)
                    {
                        item.IsSelected = true;
                    }
                }
            }
            else
            {
                _initialSelection = clickedItem;

                //remove the selection from all the items before unloading the list
                foreach (var item in _selectedItems)
                {
                    // Leaves only the clicked item selected; this is done without suspension, so
                    // the tree view's own clearing may also run.
                    item.IsSelected = item == clickedItem;
                }

                _selectedItems.Clear();
                _selectedItems.Add(clickedItem);
            }
        }
        
        void HandleOnMouseUp(MouseButtonEventArgs e)
        {
            // Runs the held-back click once; mouse-up without a pending click does nothing.
            _doItemChanged?.Invoke();
            _doItemChanged = null;
        }

        /// <summary>
        /// Ranges are in one of three forms: an ancestor chain, a run of siblings, or just the two
        /// end nodes. Example: for siblings A, B, C, D, a range from D to B gives B, C, D, in list
        /// order.
        /// </summary>
        List<IMultiselectTreeNode> GetShiftSelectionRange(IMultiselectTreeNode startNode, IMultiselectTreeNode endNode)
        {
            List<IMultiselectTreeNode> ret = new List<IMultiselectTreeNode>();

            // If start and end are the same node only select this item
            if (startNode == endNode)
            {
                ret.Add(startNode);
                return ret;
            }

            // Append down the selection that was clicked first (start node)
            bool startBeforeEnd = IsAncestorOf(startNode, endNode);
            // When end is above start the pair is swapped, so the walk below always climbs from
            // the lower node.
            if (!startBeforeEnd)
            {
                startBeforeEnd = IsAncestorOf(endNode, startNode);
                if (startBeforeEnd)
                {
                    // If start is a child of end then swap start and end to avoid writting the search backwards
                    IMultiselectTreeNode tmp = startNode;
                    startNode = endNode;
                    endNode = tmp;
                }
            }

            IEnumerable<IMultiselectTreeNode> childList;
            if (startBeforeEnd)
            {
                // Climbs from the lower node up to and including the upper one; only that chain is
                // selected, not the siblings along the way.
                for (IMultiselectTreeNode item = endNode; item != startNode.Parent; item = item.Parent)
                {
                    ret.Add(item);
                }
            }
            else if (startNode.Parent == endNode.Parent)
            {
                // Top-level nodes have no parent, so their sibling list is the tree view's
                // ItemsSource.
                if (startNode.Parent == null)
                {
                    // This is a top level root that is in this view
                    childList = AssociatedObject.ItemsSource as IEnumerable<IMultiselectTreeNode>;
                }
                else
                {
                    childList = startNode.Parent.Children;
                }

                // The TakeWhile lambda closes over this flag, so the run stops on the item after
                // the second end node.
                bool breakNextTime = false;
                // Matches either end node first, so the run works in either click order.
                ret.AddRange(childList
                    // ignore the nodes before the start of the selection. This may be up the tree in and another branch
                    // because we never do blind selection we assume that the nodes are at the same level
                    .SkipWhile(n => n != startNode && n != endNode)
                    // Take all the items in the range between start and end
                    .TakeWhile((n, i) =>
                    {
                        if (breakNextTime)
                        {
                            return false;   // Stop selecting here 
                        }
                        else if (i == 0)
                        {
                            return true;  // step over this item, start element of the return range
                        }
                        else if (n == startNode || n == endNode)
                        {
                            // This is the last element of the range
                            breakNextTime = true;
                        }
                        return true;
                    }));
            }
            else 
            {
                // If we are not selecting a direct descendant of ourselves, only select the start and end nodes of the range
                ret.Add(startNode);
                ret.Add(endNode);
            }
            
            return ret;
        }

        /// <summary>
        /// Strict test: a node is not counted as its own ancestor.
        /// </summary>
        bool IsAncestorOf(IMultiselectTreeNode potentialAncestor, IMultiselectTreeNode potentialDescendant)
        {
            while (potentialDescendant != null)
            {
                //one step removed from potentialAncestor
                if (potentialDescendant.Parent == potentialAncestor)
                {
                    return true;
                }

                //keep walking up the tree
                potentialDescendant = potentialDescendant.Parent;
            }
            return false;
        }

        #endregion

    }

}
