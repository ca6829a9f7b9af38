/*
 * Wraps an OLAP node as a checkable tree item for a dimension slicer, with a parent link and
 * children supplied on demand. Children come from a delegate passed to the constructor, which
 * GetChildren calls with this item; nodes that don't require loading get their Children cleared up
 * front. Check changes go through SetChecked, which ignores disabled items. A second class just
 * pairs a slicer type with the application context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    public class DimensionSlicerItemViewModel : ListItemWithChildrenViewModelBase, ITreeViewItem
    {
        Func<DimensionSlicerItemViewModel, ObservableCollection<ListItemViewModelBase>> _getChildren;
        OlapNode _objNode;
        public OlapNode ObjectNode => _objNode;

        /// <summary>
        /// The cast throws InvalidCastException when the node is not a MemberNode.
        /// </summary>
        public MemberNode MemberNode => (MemberNode)ObjectNode;

        public DimensionSlicerItemViewModel(ApplicationContext ctx, OlapNode objNode, bool isSelected, Func<DimensionSlicerItemViewModel, ObservableCollection<ListItemViewModelBase>> getChildren, DimensionSlicerItemViewModel parent = null, bool treeCheckboxesRelated = false) :
            base(ctx, objNode.UniqueName, objNode.ToString(), true, null)
        {
            _getChildren = getChildren;
            _objNode = objNode;
            IsSelected = isSelected;
            IsEnabled = _objNode.Enabled;

            Parent = parent;
            // A new child copies its parent's check only when checkboxes are linked; an
            // indeterminate (null) parent gives unchecked.
            if (parent != null & treeCheckboxesRelated)
            {
                IsChecked = parent.IsChecked ?? false;
            }

            if (!_objNode.RequiresLoading)
            {
                //show no children, this member can't have any
                Children.Clear();
            }
        }

        public DimensionSlicerItemViewModel Parent { get; private set; }


        private bool? _isChk = false;

        public bool? IsChecked
        {
            get => _isChk;
            // Null becomes false for the two-state argument, while the three-state argument keeps
            // null.
            set => SetChecked(value ?? false, value);
        }

        internal override void SetChecked(bool isChecked, bool? isChecked3State)
        {
            if (!IsEnabled)
            {
                //Ignore check if disabled...shouldn't happen, but be safe
                return;
            }
            base.SetChecked(isChecked, isChecked3State);

            bool? isCheckedTemp = IsChecked;

            // Notifying only on a real change means assigning the same value twice raises no
            // IsChecked event.
            if (isCheckedTemp != isChecked3State)
            {
                _isChk = isChecked3State;
                OnPropertyChanged("IsChecked");
            }
        }

        ITreeViewItem ITreeViewItem.Parent => Parent;

        /// <summary>
        /// An empty list, or one whose first entry is DummyChild, counts as no children; otherwise
        /// every child is cast to DimensionSlicerItemViewModel.
        /// </summary>
        IEnumerable<ITreeViewItem> ITreeViewItem.Children =>
            Children.Count > 0 && Children[0] != DummyChild ? Children.Cast<DimensionSlicerItemViewModel>() : Enumerable.Empty<DimensionSlicerItemViewModel>();

        internal override IEnumerable<ListItemViewModelBase> GetChildren()
        {
            if (_getChildren != null)
            {
                return _getChildren(this);
            }

            // Without a delegate there is nothing to load, so null is returned.
            return null;
        }
    }

    public class DimensionSlicerTypeViewModel : ViewModelBase
    {
        public DimensionSlicer.DimensionSlicerType SlicerType { get; private set; }
        public DimensionSlicerTypeViewModel(ApplicationContext ctx, DimensionSlicer.DimensionSlicerType type) : base(ctx)
        {
            SlicerType = type;
        }
    }
}
