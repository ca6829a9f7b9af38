/*
 * Subscribes to property-change events across a tree of list items so that subclasses can react to
 * them. Every hooked item's PropertyChanged goes to Obj_PropertyChanged. For a parent, changes to
 * items inside Children go to Child_ItemPropertyChanged along with that parent. Hooking recurses
 * into children that are already loaded. Both handlers do nothing here; subclasses override them.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TalmeVio.ViewModel.ViewModels
{
    public class CheckedTreeController
    {
        public CheckedTreeController()
        {
        }

        public CheckedTreeController(ListItemViewModelBase obj)
            : this(new ListItemViewModelBase[] { obj })
        { }

        public CheckedTreeController(IEnumerable<ListItemViewModelBase> objs)
        {
            HookExistingItems(objs);
        }

        public void HookExistingItems(IEnumerable<ListItemViewModelBase> objs)
        {
            foreach (var item in objs)
            {
                HookExistingItem(item);
            }
        }

        /// <summary>
        /// Nothing is ever unsubscribed, so hooking the same item twice subscribes its handlers
        /// twice. A parent whose children aren't loaded yet is hooked only for itself and its
        /// Children collection. Its children need a later HookChildren call.
        /// </summary>
        protected void HookExistingItem(ListItemViewModelBase obj)
        {
            obj.PropertyChanged += Obj_PropertyChanged;
            if (obj is ListItemWithChildrenViewModelBase parent)
            {
                // The lambda captures parent, so the handler knows which parent's child changed.
                parent.Children.ItemPropertyChanged += (s, e) => Child_ItemPropertyChanged(parent, s, e);
                if (parent.ChildrenLoaded)
                {
                    HookChildren(parent);
                }
            }
        }

        /// <summary>
        /// Hooks each non-null child through HookExistingItem, which descends the whole loaded
        /// subtree.
        /// </summary>
        protected void HookChildren(ListItemWithChildrenViewModelBase parent)
        {
            foreach (var child in parent.Children)
            {
                if (child != null)
                {
                    HookExistingItem(child);
                }
            }
        }


        protected virtual void Child_ItemPropertyChanged(ListItemWithChildrenViewModelBase parent, object s, PropertyChangedEventArgs e)
        {
        }

        protected virtual void Obj_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

    }
}
