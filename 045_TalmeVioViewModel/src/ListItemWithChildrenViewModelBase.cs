/*
 * Keeps a tree node's child list and fills it lazily. When on-demand loading is on, the list
 * starts with a placeholder child, and changing IsExpanded while ChildrenLoaded is false starts
 * LoadChildrenAsync. That method runs the overridable GetChildren on a worker task and then
 * replaces the list. Both loading paths set IsLoading around the work and finish in the shared
 * private LoadChildren, which copies this node's IsChecked onto the new children when
 * IsCheckedSyncedWithChildren is set; later IsChecked changes reach existing children through the
 * OnPropertyChanged override. The static ForAllNodes helpers walk a tree, loading each unloaded
 * node before visiting its children and calling the action on a node only after its whole subtree.
 */
using System.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TalmeVio.Resources;
using System.Linq.Expressions;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// A base class for list item viewmodels that hold child items, optionally loaded on demand.
    /// </summary>
    public class ListItemWithChildrenViewModelBase : ListItemViewModelBase
    {
        /// <summary>
        /// Placeholder shown as the only child until real children arrive; the private LoadChildren
        /// compares against it to tell that loading produced nothing new.
        /// </summary>
        protected static ListItemViewModelBase DummyChild;

        private ObservableCollectionEx<ListItemViewModelBase> _children;

        private bool _isExpanded;


        private bool _isLoading;

        public ListItemWithChildrenViewModelBase(ApplicationContext ctx, string name, string caption = null, bool loadChildrenOnDemand = true, string image = null) : base(ctx, name, caption)
        {
            LoadChildrenOnDemand = loadChildrenOnDemand;

            if (loadChildrenOnDemand)
            {
                new LoadingItemViewModel(ctx);
                // The placeholder lets the view show an expandable node before any child exists,
                // and ChildrenLoaded stays false so that expanding triggers a load.
                Children = new ObservableCollectionEx<ListItemViewModelBase>() { DummyChild };
            }
            else
            {
                // With on-demand loading off, the list starts empty and counts as loaded, so
                // expanding never calls GetChildren.
                Children = new ObservableCollectionEx<ListItemViewModelBase>();
                ChildrenLoaded = true;
            }

            Image = image;
        }

        public bool AlwaysReloadChildren { get; set; }

        bool LoadChildrenOnDemand { get; set; }

        public bool ChildrenLoaded { get; set; }

        public ObservableCollectionEx<ListItemViewModelBase> Children
        {
            get => _children;
            set
            {
                if (_children != value)
                {
                    _children = value;
                    OnPropertyChanged(nameof(Children));
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));

                    // Runs on both expand and collapse while children are unloaded; the task is
                    // not awaited, so the setter returns before the list is replaced.
                    if (!ChildrenLoaded)
                    {
                        var _ = LoadChildrenAsync();
                    }

                    // With AlwaysReloadChildren, collapsing drops the loaded children and marks
                    // the node unloaded, so the next expand fetches fresh ones.
                    if (!_isExpanded && LoadChildrenOnDemand && AlwaysReloadChildren)
                    {
                        ChildrenLoaded = false;
                        Children.Clear();
                        Children.Add(null); // Force load children next time, otherwise it will be blank.
                    }
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public void LoadChildren()
        {
            // Returns at once when already loaded, so repeated visits from ForAllNodesSync do no
            // work.
            if (ChildrenLoaded) return;
            IsLoading = true;
            try
            {
                var items = GetChildren();
                LoadChildren(items);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Unlike LoadChildren, this does not test ChildrenLoaded; the IsExpanded setter and
        /// ForAllNodes check it before calling.
        /// </summary>
        public async Task LoadChildrenAsync()
        {
            IsLoading = true;
            try
            {
                // GetChildren runs on a task-pool task, and the list update below happens only
                // after the await.
                var items = await Task.Factory.StartNew(() => 
                {
                    return GetChildren();
                });
                LoadChildren(items);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void LoadChildren(IEnumerable<ListItemViewModelBase> items)
        {
            // Copying into an array makes GetChildren's sequence be enumerated once, so the
            // checked state set here lands on the same objects that are added to Children.
            if(IsCheckedSyncedWithChildren)
            {
                var l = items.ToArray();
                foreach(var ip in l.Where(i => i != null))
                {
                    if (ip is ListItemWithChildrenViewModelBase p)
                    {
                        p.IsCheckedSyncedWithChildren = this.IsCheckedSyncedWithChildren;
                    }
                    ip.IsChecked = this.IsChecked;
                }
                items = l;
            }

            Children.Clear();

            Children.AddRange(items);

            {
                // If loading yields only the placeholder, the node collapses and stays unloaded so
                // a later expand retries. Any other result, including an empty list, marks it
                // loaded.
                if (Children.Count == 1 && Children[0] == DummyChild)
                {
                    IsExpanded = false;
                }
                else
                {
                    ChildrenLoaded = true;
                }
            }
        }

        public string Image { get; set; }

        internal virtual IEnumerable<ListItemViewModelBase> GetChildren()
        {
            return new List<ListItemViewModelBase>();
        }

        public bool IsCheckedSyncedWithChildren { get; set; }

        internal override void OnPropertyChanged([CallerMemberName] string property = "")
        {
            base.OnPropertyChanged(property);

            // Only IsChecked changes are passed on, one level down, and null entries such as the
            // reload marker are skipped.
            if(IsCheckedSyncedWithChildren
            && property == nameof(IsChecked))
            {
                foreach(var ip in Children)
                {
                    if (ip != null)
                    {
                        ip.IsChecked = IsChecked;
                    }
                }
            }
        }

        /// <summary>
        /// Helper function that allows you to load all the descendants of a root node and perform actions against them
        /// </summary>
        /// <param name="Items">root</param>
        /// <param name="action"></param>
        /// <returns></returns>
        public async static Task ForAllNodes(IEnumerable<ListItemViewModelBase> Items, Action<ListItemWithChildrenViewModelBase> action)
        {
            // Only nodes that can hold children are visited; plain items in the sequence are
            // skipped. Nodes are handled one after another, with each load awaited before
            // descending. Example: for root R with child C, the action runs on C first, then on R.
            foreach(var child in Items.OfType<ListItemWithChildrenViewModelBase>())
            {
                if(!child.ChildrenLoaded)
                {
                    await child.LoadChildrenAsync();
                }
                await ForAllNodes(child.Children, action);
                if(action != null)
                {
                    action(child);
                }
            }
        }

        /// <summary>
        /// Load all descendants of the given set of ListItemViewModels
        /// </summary>
        /// <param name="Items"></param>
        /// <returns></returns>
        public static Task LoadDescendants(IEnumerable<ListItemViewModelBase> Items)
        {
            // Passing no action turns the walk into a load of every descendant.
            return ForAllNodes(Items, null);
        }

        /// <summary>
        /// Synchronous version of ForAllNodes
        /// </summary>
        /// <param name="Items"></param>
        /// <param name="action"></param>
        public static void ForAllNodesSync(IEnumerable<ListItemViewModelBase> Items, Action<ListItemWithChildrenViewModelBase> action)
        {
            // Same post-order walk as ForAllNodes, but each load blocks on GetChildren on the
            // calling thread.
            foreach (var child in Items.OfType<ListItemWithChildrenViewModelBase>())
            {
                if (!child.ChildrenLoaded)
                {
                    child.LoadChildren();
                }
                ForAllNodesSync(child.Children, action);
                if (action != null)
                {
                    action(child);
                }
            }
        }

        /// <summary>
        /// Synchronous version of LoadDescendants
        /// </summary>
        /// <param name="items"></param>
        public static void LoadDescendantsSync(IEnumerable<ListItemViewModelBase> items)
        {
            ForAllNodesSync(items, null);
        }

        /// <summary>
        /// Synchronises all the collection checkboxes in this node recursively
        /// </summary>
        /// <param name="check">Whether to check (true) or uncheck (false)</param>
        public async Task SetDescendantsChecked(bool check, bool recurse)
        {
            // Loads this node and every descendant first, so the check state also reaches children
            // that had not yet been fetched.
            await LoadDescendants(new ListItemWithChildrenViewModelBase[] { this });

            SetDescendantsCheckedImpl(check, recurse);
        }
        /// <summary>
        /// With recurse false only direct children change; with true every level below is set.
        /// </summary>
        private void SetDescendantsCheckedImpl(bool check, bool recurse)
        {
            foreach (var item in Children)
            {
                item.SetChecked(check, check);

                if(recurse)
                {
                    (item as ListItemWithChildrenViewModelBase)?.SetDescendantsCheckedImpl(check, recurse);
                }
            }
        }
    }
}
