/*
 * Shared behaviour for items in a tree of set combinators, each wrapping a Model and held in a
 * ParentCollection list that it watches so its first, last and only-child flags stay current.
 * Child functions come from a SyncedObservableCollection built over the model's
 * SetFunctionCollection. Every child's Changed event is chained upward, so an edit anywhere raises
 * Changed on its ancestors. Edit, Delete and the drag-and-drop commands change these lists: a drop
 * either moves an item beside this one, adopts it as a child, or swaps two items, with separate
 * swap paths for unrelated items, a direct parent and child, and deeper ancestors.
 */
using System.Drawing;
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels
{
    /// <summary>
    /// T is the concrete subclass itself, so members typed T can hold siblings and parents of the
    /// same kind without casts.
    /// </summary>
    public abstract class SetFunctionViewModelBaseClass<T> : ListItemViewModelBase where T : SetFunctionViewModelBaseClass<T>, ISetFunctionViewModel
    {
        private IList<T> _parentCollection;


        public ICommand Edit { get; private set; }
        public ICommand Delete { get; private set; }
        public ICommand Dragging { get; private set; }
        public ICommand DroppedOn { get; private set; }

        /// <summary>
        /// The list that holds this item; it must also implement INotifyCollectionChanged, since
        /// the setter casts it to subscribe.
        /// </summary>
        public IList<T> ParentCollection
        {
            get => _parentCollection;
            set
            {
                if (_parentCollection != value)
                {
                    // Unsubscribing from the old list first stops a list this item has left from
                    // still refreshing its position flags.
                    if (_parentCollection != null)
                    {
                        ((INotifyCollectionChanged)_parentCollection).CollectionChanged -= ParentCollection_CollectionChanged;
                    }

                    _parentCollection = value;

                    if (_parentCollection != null)
                    {
                        ((INotifyCollectionChanged)_parentCollection).CollectionChanged += ParentCollection_CollectionChanged;
                    }

                    // Raised after every real change of list, because first, last and only-child
                    // depend on which list holds the item.
                    OnParentCollectionChanged();
                }
            }
        }

        /// <summary>
        /// Any add, remove or move in the holding list can change this item's position, so all
        /// position flags are raised again.
        /// </summary>
        private void ParentCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnParentCollectionChanged();
        }

        public ISetCombinator Model { get; private set; }

        public Report Report { get; private set; }

        public Dimension Dimension { get; private set; }

        public View.DataView.ReportContext ReportContext { get; private set; }

        /// <summary>
        /// Name and caption both start as the model's text; a null model gives null for both.
        /// </summary>
        public SetFunctionViewModelBaseClass(ApplicationContext ctx, ISetCombinator model, SetFunctionCollection setFunctions, IList<T> parentCollection, Report report, Dimension dim, View.DataView.ReportContext repContext = null) : base(ctx, model?.ToString(), model?.ToString())
        {
            // A null list is refused at once because the position flags read ParentCollection
            // without null checks.
            if (parentCollection == null)
            {
                throw new NullReferenceException(nameof(parentCollection) + " cannot be null");
            }

            // Report, Dimension and ReportContext are set before the children are built, because
            // the child factory in SetupChildren passes them to every child.
            this.Model = model;
            Dimension = dim;
            Report = report;
            ReportContext = repContext;

            // Going through the setter subscribes to the list and raises the position flags
            // straight away.
            ParentCollection = parentCollection;

            // With a null collection Children stays null and HasChildren reports false.
            if (setFunctions != null)
            {
                SetupChildren(setFunctions);
            }

            //set the command properties
            Edit = new RelayCommand(_ => OnEdit());
            Delete = new RelayCommand(_ => OnDelete());
            Dragging = new RelayCommand(o => OnDragging(o), o => CanDrag(o));
            // CanDropOn(object) guards the drop command: the abstract overloads decide for member
            // sets and set functions, and anything else is refused.
            DroppedOn = new RelayCommand(o => OnDroppedOn(o), o => CanDropOn(o));

            // Lets IsDragHover changes raise the four edge-specific hover flags again.
            PropertyChanged += SetFunctionViewModelBaseClass_PropertyChanged;

            //assign a GUID 
            Guid = Guid.NewGuid();
        }

        /// <summary>
        /// New for each instance, so two view models over the same model still get different
        /// values.
        /// </summary>
        public Guid Guid { get; private set; }

        private void SetupChildren(SetFunctionCollection setFunctions)
        {
            _setFunctions = setFunctions;

            // The factory gives each new child this.Children as its parent list;
            // updateExistingViewModels is passed true, and no filter or callback is used.
            this.Children = new SyncedObservableCollection<SetFunction, SetFunctionViewModel>(_setFunctions, m => new SetFunctionViewModel(_ctx, m, this.Children, Report, Dimension, ReportContext), vm => vm.Model as SetFunction, synchronisationCallback: null, filter: null, updateExistingViewModels: true);
            // Called only after Children is assigned, so the factory's this.Children reference is
            // already non-null when child view models are made.
            this.Children.SetupObsCollection();

            //hook up events
            this.Children.CollectionChanged += Children_CollectionChanged;
            // Children present before the CollectionChanged hook are wired here, so their Changed
            // events also bubble up.
            foreach (var f in Children.OfType<SetFunctionViewModel>())
            {
                f.Changed += OnChanged;
            }
        }

        /// <summary>
        /// Keeps the Changed subscriptions matched to the current children: removed ones are
        /// unhooked so they no longer notify this item, and added ones are hooked.
        /// </summary>
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var f in e.OldItems.OfType<SetFunctionViewModel>())
                {
                    f.Changed -= OnChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (var f in e.NewItems?.OfType<SetFunctionViewModel>())
                {
                    f.Changed += OnChanged;
                }
            }

            // HasChildren is raised on every change because it depends on Count; Changed then
            // forwards the collection's own sender and arguments.
            OnPropertyChanged(nameof(HasChildren));
            OnChanged(sender, e);
        }

        public event EventHandler Changed;

        /// <summary>
        /// Handlers see the original sender, so a change deep in the tree reaches the root still
        /// naming the collection or item where it started.
        /// </summary>
        protected void OnChanged(object sender, EventArgs e)
        {
            Changed?.Invoke(sender, e);
        }

        public event EventHandler ResetRequired;

        protected void OnResetRequired()
        {
            ResetRequired?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// If Dimension is null, the count test compares null with 1 and is false, so the item is
        /// simply removed from its list.
        /// </summary>
        public virtual void OnDelete()
        {
            //if this is the last set, delete the dimension instead
            if (Dimension?.MemberSets.Count == 1 && this.Model == Dimension?.MemberSets.First())
            {
                // Removing the only member set would leave the dimension empty, so listeners are
                // asked to reset instead and the list is left untouched.
                OnResetRequired();
            }
            else
            { 
        ParentCollection.Remove(this as T);
            }

            // Raised in both branches, so a delete always reports a change.
            OnChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called after a dialog accepts an edit, to refresh the displayed text from the model and
        /// report the change.
        /// </summary>
        public void AfterEdit()
        {
            //update the caption (which could have changed if this is a function
            if (Model is SetFunction)
            {
                Caption = Model.ToString();
            }
            else
            {
                //this is a member set, which can have user defined name, so need to update the name as well
                Name = Caption = Model.ToString();
            }

            OnChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Picks the editor by model type: a SetFunction goes to the function dialog and anything
        /// else to the member set dialog; AfterEdit runs only when the dialog returns true.
        /// </summary>
        internal virtual void OnEdit()
        {
            if (this.Model is SetFunction)
            {
                //show form for the function type
                if (SetFunctionViewModel.ShowForm(this.Model as SetFunction, Dimension, Report, ReportContext))
                {
                    AfterEdit();
                }

            }
            else
            {
                if (MemberSetViewModel.ShowForm(this as MemberSetViewModel, Dimension, Report))
                {
                    AfterEdit();
                }
            }
        }


        public SetFunctionViewModelBaseClass<T> Image { get => this; }
        public SyncedObservableCollection<SetFunction, SetFunctionViewModel> Children { get; private set; }


        /// <summary>
        /// Walks the subtree depth-first in pre-order, lazily and afresh on each enumeration; for
        /// children A (holding A1) and B it yields A, A1, B.
        /// </summary>
        public IEnumerable<SetFunctionViewModel> AllChildren
        {
            get
            {
                foreach (var c in Children)
                {
                    yield return c;

                    foreach (var d in c.AllChildren)
                    {
                        yield return d;
                    }
                }
            }
        }

        private void SetFunctionViewModelBaseClass_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The hover flags combine IsDragHover with EdgeDropLocation, so a change to either
            // must raise them again.
            if (e.PropertyName == nameof(IsDragHover))
            {
                OnPropertyChanged(nameof(IsDragHoverLeft));
                OnPropertyChanged(nameof(IsDragHoverRight));
                OnPropertyChanged(nameof(IsDragHoverBottom));
                OnPropertyChanged(nameof(IsDragHoverCenter));
            }
        }



        /// <summary>
        /// Command entry point; the drop location is whatever EdgeDropLocation last held during
        /// hover.
        /// </summary>
        private void OnDroppedOn(object o)
        {
            OnDroppedOn(o, EdgeDropLocation);
        }

        public void OnDroppedOn(object o, EdgeDropLocationType location)
        {
            var oAsFunc = o as SetFunctionViewModel;
            var item = o as T;
            // Payloads of other types, or this item dropped onto itself, change nothing and leave
            // the hover flags as they were.
            if (item == null || item == this)
            {
                return;
            }

            switch (location)
            {
                // Center swaps the two items; the tests go from the closest relation to the
                // loosest, because a direct child also appears in AllChildren.
                case EdgeDropLocationType.Center:
                    //see if the item being dropped is a child in this list, or this is being dropped onto one of it's children
                    if (Children.Contains(oAsFunc) || item.Children.Contains(this as SetFunctionViewModel))
                    {
                        SwapItems_DirectChild(oAsFunc, item);
                    }
                    else if (AllChildren.Contains(oAsFunc) || item.AllChildren.Contains(this as SetFunctionViewModel))
                    {
                        SwapItems_Descendant(oAsFunc, item);
                    }
                    else
                    {
                        // Unrelated items trade places in their lists, each keeping its own
                        // subtree.
                        SwapItems_IndependentIncludingChildren(item);
                    }

                    break;

                case EdgeDropLocationType.Left:
                case EdgeDropLocationType.Right:
                    // Right inserts after this item. Remove comes before Insert, so when both sit
                    // in the same list the index is taken after removal has shifted it.
                    item.ParentCollection.Remove(item);
                    // Example with [A, B, C]: dropping A to the right of C removes A to give [B,
                    // C], finds C at 1, inserts at 2 and yields [B, C, A].
                    int index = ParentCollection.IndexOf(this as T);
                    if (location == EdgeDropLocationType.Right)
                    {
                        index = index + 1;
                    }

                    ParentCollection.Insert(index, item);
                    // The moved item now lives in this item's list, so its reference and
                    // subscription are switched.
                    item.ParentCollection = ParentCollection;

                    break;

                // Bottom adopts the dropped function as the last child of this item; a member set
                // dropped here is not moved.
                case EdgeDropLocationType.Bottom:
                    //Add the item to this item's children
                    if (oAsFunc != null)
                    {
                        //in this case, the item could be from anywhere... so
                        Children.Add(oAsFunc);
                        oAsFunc.ParentCollection.Remove(oAsFunc);
                        // Rebinding after the removal moves the item's CollectionChanged
                        // subscription to this item's Children.
                        oAsFunc.ParentCollection = Children;

                        oAsFunc.IsDragHover = false;
                        oAsFunc.IsDragging = false;
                    }

                    break;

            }

            if (item != null)
            {
                item.IsDragHover = false;
                item.IsDragging = false;
            }

            // The drag visuals on both sides are cleared whichever branch ran.
            IsDragHover = false;
            IsDragging = false;
        }

        /// <summary>
        /// Example: item at index 2 of list P and this at index 0 of list Q end as P[2] = this and
        /// Q[0] = item, and the two ParentCollection references are exchanged.
        /// </summary>
        private void SwapItems_IndependentIncludingChildren(T item)
        {
            //just swap parent collections
            //swap the actual underlying objects
            var index = item.ParentCollection.IndexOf(item);
            // Both indexes are read before either write; when the items share a list, the first
            // write leaves this in it twice, and IndexOf would then return the wrong slot.
            var index2 = ParentCollection.IndexOf(this as T);
            item.ParentCollection[index] = this as T;
            ParentCollection[index2] = item;

            //swap the parent collections
            var p1 = item.ParentCollection;
            // p1 keeps the item's old list, which this assignment overwrites.
            item.ParentCollection = this.ParentCollection;
            ParentCollection = p1;

        }

        /// <summary>
        /// Swaps a parent with one of its direct children at the model level. The parent takes the
        /// child's slot among its own former children. The two then trade the remaining children,
        /// and the child takes the parent's place in the grandparent list.
        /// </summary>
        private void SwapItems_DirectChild(SetFunctionViewModel itemAsFunc, T item)
        {
            T child;
            T parent;
            if (Children.Contains(itemAsFunc))
            {
                parent = this as T;
                child = item;
            }
            else
            {
                child = this as T;
                parent = item;
            }


            var p1col = parent.ParentCollection;
            // childIndex is the child's slot in its list, which is the parent's Children, so it
            // matches the same position in parentChildren.
            var childIndex = child.ParentCollection.IndexOf(child);
            var parentIndex = p1col.IndexOf(parent);
            //swap the actual underlying objects
            var parentChildren = parent.Children.Select(vm => (SetFunction)((SetFunctionViewModel)vm).Model).ToArray();
            var childChildren = child.Children.Select(vm => (SetFunction)((SetFunctionViewModel)vm).Model).ToArray();

            // Example: parent P with children [X, C, Y], where C holds [Z], gives parentChildren
            // [X, P, Y]; afterwards C sits where P was with children [X, P, Y], and P holds [Z].
            parentChildren[childIndex] = (SetFunction)parent.Model;

            // Both model arrays are captured before clearing because Clear empties the lists they
            // come from; AddRange then takes SetFunction models, not view models.
            parent.Children.Clear();
            child.Children.Clear();

            parent.Children.AddRange(childChildren);
            child.Children.AddRange(parentChildren);

            // Only the child's ParentCollection is rebound here; the parent comes back into the
            // tree as a model inside child.Children.
            p1col[parentIndex] = child;
            child.ParentCollection = p1col;

        }
        /// <summary>
        /// Like SwapItems_DirectChild, but for an ancestor and a deeper descendant. The parent is
        /// written into the child's slot somewhere in its own subtree. The two then exchange direct
        /// children, and the child takes the parent's place in the grandparent list.
        /// </summary>
        private void SwapItems_Descendant(SetFunctionViewModel itemAsFunc, T item)
        {
            T child;
            T parent;
            if (AllChildren.Contains(itemAsFunc))
            {
                parent = this as T;
                child = item;
            }
            else
            {
                child = this as T;
                parent = item;
            }


            var p1col = parent.ParentCollection;
            var parentIndex = p1col.IndexOf(parent);
            //swap the actual underlying objects
            var parentChildren = parent.Children.Select(vm => (SetFunction)((SetFunctionViewModel)vm).Model).ToArray();
            var childChildren = child.Children.Select(vm => (SetFunction)((SetFunctionViewModel)vm).Model).ToArray();

            // Runs after both child arrays are captured, so childChildren and parentChildren still
            // list the models from before the replacement.
            ReplaceDescendant(parent as SetFunctionViewModel, child as SetFunctionViewModel, parent as SetFunctionViewModel);


            parent.Children.Clear();
            child.Children.Clear();

            parent.Children.AddRange(childChildren);
            child.Children.AddRange(parentChildren);

            p1col[parentIndex] = child;
            child.ParentCollection = p1col;

        }

        /// <summary>
        /// Depth-first search by reference that replaces only the first match, rebinds replaceWith
        /// to the list it lands in, and returns false if searchFor is not below searchFromPoint.
        /// </summary>
        private bool ReplaceDescendant(SetFunctionViewModel searchFromPoint, SetFunctionViewModel searchFor, SetFunctionViewModel replaceWith)
        {
            //search my children
            for (int i = 0; i < searchFromPoint.Children.Count; i++)
            {
                if (searchFromPoint.Children[i] == searchFor)
                {
                    searchFromPoint.Children[i] = replaceWith;

                    replaceWith.ParentCollection = searchFromPoint.Children;

                    return true;
                }
                else
                {
                    if (ReplaceDescendant(searchFromPoint.Children[i], searchFor, replaceWith))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        protected abstract bool CanDropOn(MemberSetViewModel set);
        protected abstract bool CanDropOn(SetFunctionViewModel set);

        /// <summary>
        /// Guards the DroppedOn command: dropping an item onto itself is refused, member sets are
        /// checked before set functions, and any other payload is refused.
        /// </summary>
        private bool CanDropOn(object o)
        {
            if (object.Equals(o, this))
            {
                return false;
            }

            if (o is MemberSetViewModel)
            {
                return CanDropOn((MemberSetViewModel)o);
            }

            if (o is SetFunctionViewModel)
            {
                return CanDropOn((SetFunctionViewModel)o);
            }

            return false;
        }

        private void OnDragging(object o)
        {


        }

        private bool CanDrag(object o)
        {
            return true;
        }

        /// <summary>
        /// At most one of the four edge flags is true at a time, since each needs IsDragHover and a
        /// different EdgeDropLocation.
        /// </summary>
        public bool IsDragHoverBottom { get => IsDragHover && this.EdgeDropLocation == EdgeDropLocationType.Bottom; }


        public bool IsDragHoverRight { get => IsDragHover && this.EdgeDropLocation == EdgeDropLocationType.Right; }
        public bool IsDragHoverLeft { get => IsDragHover && this.EdgeDropLocation == EdgeDropLocationType.Left; }
        public bool IsDragHoverCenter { get => IsDragHover && this.EdgeDropLocation == EdgeDropLocationType.Center; }

        /// <summary>
        /// Set from outside and raises no change itself; SetFunctionViewModel.CanDropOn copies it
        /// into EdgeDropLocation.
        /// </summary>
        public EdgeDropLocationType EdgeDropLocationPreview { get; set; }
        public EdgeDropLocationType EdgeDropLocation
        {
            get => _edgeDropLocation;
            set
            {
                if (_edgeDropLocation != value)
                {
                    // Top is stored as Center, so there is no top highlight, and a top drop
                    // behaves as a center swap.
                    if (value == EdgeDropLocationType.Top)
                    {
                        _edgeDropLocation = EdgeDropLocationType.Center;
                    }
                    else
                    {
                        _edgeDropLocation = value;
                    }

                    // The hover flags depend on this value, so they are raised along with it.
                    OnPropertyChanged(nameof(EdgeDropLocation));
                    OnPropertyChanged(nameof(IsDragHoverLeft));
                    OnPropertyChanged(nameof(IsDragHoverRight));
                    OnPropertyChanged(nameof(IsDragHoverBottom));
                    OnPropertyChanged(nameof(IsDragHoverCenter));

                }
            }
        }

        private void OnParentCollectionChanged()
        {
            OnPropertyChanged(nameof(IsOnlyChild));
            OnPropertyChanged(nameof(IsFirstItem));
            OnPropertyChanged(nameof(IsLastItem));
            OnPropertyChanged(nameof(CanCombine));
        }

        /// <summary>
        /// Example for [A, B, C]: A is first, C is last and none is an only child; CanCombine is
        /// true for A and B but false for C and for a lone item.
        /// </summary>
        public bool IsOnlyChild => this.ParentCollection.Count == 1;
        public bool IsFirstItem => object.Equals(this.ParentCollection.FirstOrDefault(), this);
        public bool IsLastItem => object.Equals(this.ParentCollection.LastOrDefault(), this);
        /// <summary>
        /// A null Children makes the comparison false, so an item built without a collection
        /// reports no children.
        /// </summary>
        public bool HasChildren => Children?.Count > 0;
        public bool CanCombine => !this.IsOnlyChild && !this.IsLastItem;



        /// <summary>
        /// Returns localized help text for the current mode, or null for any mode other than these
        /// three.
        /// </summary>
        public string CombinationModeHelp
        {
            get
            {
                switch (this.CombinationMode)
                {
                    case SetFunctionCombinationModes.Exclude:
                        return Resources.TextResources.GetString("setModeNot");

                    case SetFunctionCombinationModes.Intersection:
                        return Resources.TextResources.GetString("setModeAnd");

                    case SetFunctionCombinationModes.Union:
                        return Resources.TextResources.GetString("setModeOr");
                }

                return null;
            }
        }
        public EdgeDropLocationType _edgeDropLocation;
        /// <summary>
        /// Stored by SetupChildren; Children is synced over this same collection.
        /// </summary>
        private SetFunctionCollection _setFunctions;

        /// <summary>
        /// Reads and writes the Model directly, so the new mode is in the report definition at
        /// once; the boolean flags and the help text are raised along with it.
        /// </summary>
        public SetFunctionCombinationModes CombinationMode
        {
            get => this.Model.CombinationMode;
            set
            {
                if (this.Model.CombinationMode != value)
                {
                    this.Model.CombinationMode = value;

                    OnPropertyChanged(nameof(CombinationMode));
                    OnPropertyChanged(nameof(IsUnion));
                    OnPropertyChanged(nameof(IsIntersection));
                    OnPropertyChanged(nameof(IsExclude));
                    OnPropertyChanged(nameof(CombinationModeHelp));

                }
            }
        }

        /// <summary>
        /// The assigned bool is ignored: any assignment, true or false, selects Union, and the same
        /// holds for IsIntersection and IsExclude.
        /// </summary>
        public bool IsUnion
        {
            get => this.CombinationMode == SetFunctionCombinationModes.Union;
            set => this.CombinationMode = SetFunctionCombinationModes.Union;
        }
        public bool IsIntersection
        {
            get => this.CombinationMode == SetFunctionCombinationModes.Intersection;
            set => this.CombinationMode = SetFunctionCombinationModes.Intersection;
        }
        public bool IsExclude
        {
            get => this.CombinationMode == SetFunctionCombinationModes.Exclude;
            set => this.CombinationMode = SetFunctionCombinationModes.Exclude;
        }
    }
}
