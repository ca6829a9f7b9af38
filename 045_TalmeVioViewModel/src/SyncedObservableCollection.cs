/*
 * Keeps a list of view models in step with a wrapped list of models, position for position, and
 * exposes the view models through IList and INotifyCollectionChanged for binding. Each mutator
 * writes the model list first and then the inner ObservableCollectionEx. The inner collection's
 * change events are relayed to this class's listeners unless a bulk rebuild suspends them, while
 * item property changes are always relayed. The createViewModel and getModel delegates convert
 * between the two sides. The serialisable subclass rebuilds every view model and raises a single
 * Reset whenever its model list is replaced or read from XML.
 */
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using System.ComponentModel;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using IList = System.Collections.IList;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Defines an ObservableCollection of ViewModel items that is synced to another (Model) collection of objects.
    /// Changes to the ModelCollection will also be applied to the ViewModel ObservableCollection
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <typeparam name="TViewModel"></typeparam>
    [System.Diagnostics.DebuggerDisplay("Count:{Count}")]
    public class SyncedObservableCollection<TModel, TViewModel> : IList<TViewModel>, IList, INotifyCollectionChanged, TalmeVio.ViewModel.Interfaces.IDraggableList where TViewModel : ViewModelBase
    {
        /// <summary>
        /// The view-model side; the subclass rebuilds it directly under suspended notification.
        /// </summary>
        protected ObservableCollectionEx<TViewModel> _obsCollection;
        protected Func<TModel, TViewModel> _createViewModel;
        private Func<TViewModel, TModel> _getModel;
        private Action<TViewModel> _initNewViewModel;
        /// <summary>
        /// Used by Contains(TModel), Remove(TModel) and SetupObsCollection; IndexOf(TModel) relies
        /// on the list's own equality instead.
        /// </summary>
        private IEqualityComparer<TModel> _comparer;
        private bool _updateExistingViewModels;

        /// <summary>
        /// Both lists share indexes: position i in the wrapped model list always matches position i
        /// in the view-model list, and each method below changes the model list first. With
        /// updateExistingViewModels the view models are made by SetupObsCollection, which keeps those
        /// it already holds; synchronisationCallback and filter are taken as given (null: no callback,
        /// every model shown).
        /// </summary>
        public SyncedObservableCollection(IList<TModel> wrappedCollection, Func<TModel, TViewModel> createViewModel, Func<TViewModel, TModel> getModel, Action<TViewModel> initNewViewModel = null, IEqualityComparer<TModel> comparer = null, bool delayPopulatingObsCollection = false,
            Action<TViewModel> synchronisationCallback = null, Func<TModel, bool> filter = null, bool updateExistingViewModels = false)
        {
            // Only the wrapped list is checked; the delegates are stored without checks.
            if (wrappedCollection == null)
            {
                throw new ArgumentNullException("wrappedCollection", "wrappedCollection must not be null.");
            }

            _wrappedCollection = wrappedCollection;
            _createViewModel = createViewModel;
            _getModel = getModel;
            _initNewViewModel = initNewViewModel;
            _comparer = comparer ?? EqualityComparer<TModel>.Default;
            _updateExistingViewModels = updateExistingViewModels;

            // Create an empty ObservableCollection, or create one based on the passed wrapped collection
            if (delayPopulatingObsCollection || updateExistingViewModels)
            {
                // Count reads the wrapped list, so until SetupObsCollection runs, Count can exceed
                // the number of view models that the indexer and the enumerator actually hold.
                _obsCollection = new ObservableCollectionEx<TViewModel>();
            }
            else
            {
                // The inner collection is filled before the handlers below are attached, so this
                // initial population raises no events and never calls initNewViewModel.
                _obsCollection = new ObservableCollectionEx<TViewModel>(_wrappedCollection.Select(createViewModel));
            }

            _obsCollection.CollectionChanged += _obsCollection_CollectionChanged;
            _obsCollection.ItemPropertyChanged += _obsCollection_ItemPropertyChanged;
        }

        /// <summary>
        /// Allows the Object Collection for use with the XAML and visual elements in the  Views
        /// </summary>
        public void SetupObsCollection()
        {
            // The flag stops the clear and the refill from being relayed to listeners.
            SuspendCollectionChangeNotification = true;
            // With updateExistingViewModels, each model reuses the first held view model whose
            // model the comparer finds equal. For models [A, B] and held view models for B and C,
            // B's is kept, A's is created, and C's is dropped.
            var existing = _updateExistingViewModels ? _obsCollection.ToList() : new List<TViewModel>();
            // This is ObservableCollectionEx's own Clear, so the old items are unhooked before
            // removal.
            _obsCollection.Clear();
            _obsCollection.AddRange(_wrappedCollection.Select(m => existing.FirstOrDefault(vm => _comparer.Equals(_getModel(vm), m)) ?? _createViewModel(m)));
            SuspendCollectionChangeNotification = false;
        }

        public event EventHandler<PropertyChangedEventArgs> ItemPropertyChanged;
        private void _obsCollection_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ItemPropertyChanged?.Invoke(sender, e);
        }

        protected bool SuspendCollectionChangeNotification { get; set; }

        private void _obsCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // For each added view model, initNewViewModel runs and the view model's model is then
            // written back into the wrapped list at the matching index. This works because every
            // Add and Insert puts the model there first: Insert(2, vm) inserts the model at 2, the
            // view-model insert at 2 raises Add with NewStartingIndex 2, and Set(2, ...)
            // overwrites that slot.
            if (e.Action == NotifyCollectionChangedAction.Add && _initNewViewModel != null)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    TViewModel vm = (TViewModel)e.NewItems[i];
                    _initNewViewModel(vm);
                    Set(e.NewStartingIndex + i, _getModel(vm));
                }
            }
            // The inner collection's event args are passed on unchanged, so their indexes refer to
            // the view-model list.
            if (!SuspendCollectionChangeNotification)
            {
                OnCollectionChanged(e);
            }
        }

        private void AddToWrappedCollection(TModel item)
        {
            // When the wrapped list is an IReportObjectCollection, the item is added through that
            // interface's Add rather than through IList.
            if (_wrappedCollection is TalmeVio.Data.ReportDefinition.IReportObjectCollection<TModel>)
            {
                ((TalmeVio.Data.ReportDefinition.IReportObjectCollection<TModel>)_wrappedCollection).Add(item);
            }
            else
            {
                _wrappedCollection.Add(item);
            }
        }

        #region ICollection<TModel> members
        /// <summary>
        /// The model is stored before its view model is created and added, and the new view model
        /// is returned to the caller.
        /// </summary>
        public TViewModel Add(TModel item)
        {
            AddToWrappedCollection(item);
            TViewModel vm = _createViewModel(item);
            _obsCollection.Add(vm);
            return vm;
        }

        public void Add(TViewModel item)
        {
            AddToWrappedCollection(_getModel(item));
            _obsCollection.Add(item);
        }

        public void AddRange(IEnumerable<TModel> items)
        {
            foreach (TModel item in items)
            {
                Add(item);
            }
        }

        public void AddRange(IEnumerable<TViewModel> items)
        {
            foreach (TViewModel item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// The inner Clear is ObservableCollectionEx's, so the view models are unhooked and
        /// listeners receive a Reset.
        /// </summary>
        public void Clear()
        {
            _wrappedCollection.Clear();
            _obsCollection.Clear();
        }

        public bool Contains(TModel item)
        {
            return _wrappedCollection.Contains(item, _comparer);
        }

        /// <summary>
        /// Checks the view-model list directly and ignores the model comparer.
        /// </summary>
        public bool Contains(TViewModel item)
        {
            return _obsCollection.Contains(item);
        }

        public void CopyTo(TModel[] array, int arrayIndex)
        {
            _wrappedCollection.CopyTo(array, arrayIndex);
        }

        public void CopyTo(TViewModel[] array, int arrayIndex)
        {
            _obsCollection.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Both Count and IsReadOnly come from the model list.
        /// </summary>
        public int Count => _wrappedCollection.Count;

        public bool IsReadOnly => _wrappedCollection.IsReadOnly;

        public TViewModel this[int index]
        {
            get
            {
                return _obsCollection[index];
            }
            set
            {
                // A replacement raises Replace, not Add, so initNewViewModel does not run for a
                // view model set here.
                _wrappedCollection[index] = _getModel(value);
                _obsCollection[index] = value;
            }
        }

        TModel Get(int index)
        {
            return _wrappedCollection[index];
        }

        void Set(int index, TModel item)
        {
            _wrappedCollection[index] = item;
        }

        /// <summary>
        /// Finds the first model the comparer considers equal and removes both the model and the
        /// view model at that index.
        /// </summary>
        public bool Remove(TModel item)
        {
            var index = -1;
            for (int i = 0; i < _wrappedCollection.Count; ++i)
            {
                if (_comparer.Equals(item, _wrappedCollection[i]))
                {
                    index = i;
                    break;
                }
            }
            if (index != -1)
            {
                RemoveAt(index);
                return true;
            }

            return false;
        }

        public bool Remove(TViewModel item)
        {
            // Matching is by model, so the removed view model is the one at the first equal model,
            // which need not be this exact instance.
            return Remove(_getModel(item));
        }

        public void RemoveAll(Predicate<TModel> predicate)
        {
            // Walking from the end means a removal shifts only entries already visited: with three
            // items, removing index 1 leaves index 0 where it was.
            for (int i = this.Count - 1; i >= 0; --i)
            {
                if (predicate(Get(i)))
                {
                    RemoveAt(i);
                }
            }
        }

        public void RemoveAll(Predicate<TViewModel> predicate)
        {
            for (int i = this.Count - 1; i >= 0; --i)
            {
                // Tests view models but removes through RemoveAt, so the model at the same index
                // goes too.
                if (predicate(this[i]))
                {
                    RemoveAt(i);
                }
            }
        }
        #endregion

        #region IEnumerator members
        public IEnumerator<TViewModel> GetEnumerator()
        {
            return _obsCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region INotifyCollectionChanged members
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs eventArg)
        {
            CollectionChanged?.Invoke(this, eventArg);
        }
        #endregion

        #region IList<TModel> members
        public int IndexOf(TModel item)
        {
            // Uses the wrapped list's own equality, not the comparer given to the constructor.
            return _wrappedCollection.IndexOf(item);
        }

        public int IndexOf(TViewModel item)
        {
            return _obsCollection.IndexOf(item);
        }

        public void Insert(int index, TModel item)
        {
            _wrappedCollection.Insert(index, item);
            // The view model is created after the model is inserted, and its Add event then runs
            // initNewViewModel and writes back at the same index.
            _obsCollection.Insert(index, _createViewModel(item));
        }

        public void Insert(int index, TViewModel item)
        {
            _wrappedCollection.Insert(index, _getModel(item));
            _obsCollection.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _wrappedCollection.RemoveAt(index);
            _obsCollection.RemoveAt(index);
        }
        #endregion

        #region IList members
        bool IList.IsReadOnly => IsReadOnly;

        bool IList.IsFixedSize => false;

        int ICollection.Count => Count;

        private object _syncRoot = new object();
        object ICollection.SyncRoot => _syncRoot;

        bool ICollection.IsSynchronized => false;

        /// <summary>
        /// Assigning an object that is not a TViewModel throws InvalidCastException.
        /// </summary>
        object IList.this[int index] { get => this[index]; set => this[index] = (TViewModel)value; }

        int IList.Add(object value)
        {
            Add((TViewModel)value);
            // Count comes from the wrapped list, so after the append this is the new item's index.
            return Count - 1;
        }

        bool IList.Contains(object value)
        {
            return Contains((TViewModel)value);
        }

        void IList.Clear()
        {
            Clear();
        }

        int IList.IndexOf(object value)
        {
            return IndexOf((TViewModel)value);
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (TViewModel)value);
        }

        void IList.Remove(object value)
        {
            Remove((TViewModel)value);
        }

        void IList.RemoveAt(int index)
        {
            RemoveAt(index);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            // Throws InvalidCastException unless the array really is a TViewModel[].
            CopyTo((TViewModel[])array, index);
        }
        #endregion

        #region IDraggableList members
        public void StartDrag(ViewModelBase dragging)
        {
        }

        public void Dropped(ViewModelBase dragging, ViewModelBase droppedon)
        {
            // Removing first and then inserting at the target's new index places the dragged item
            // just before the target. From [a, b, c, d], dropping a on c gives [b, a, c, d], and
            // dropping d on b gives [a, d, b, c].
            if (dragging is TViewModel && droppedon is TViewModel)
            {
                Remove((TViewModel)dragging);
                Insert(IndexOf((TViewModel)droppedon), (TViewModel)dragging);
            }
        }
        #endregion

        /// <summary>
        /// EditableViewModelBase indicates properties have been pushed to model
        /// We need to apply any editing on objects in this collection
        /// </summary>
        public void AcceptEdit()
        {
            // Visits the view models in list order, asking each one to accept its edit.
            foreach (var vm in this)
            {
                vm.AcceptEdit();
            }
        }

        /// <summary>
        /// Exposes the wrapped collection for testing purposes.
        /// </summary>
        public IList<TModel> WrappedCollection => _wrappedCollection;
        /// <summary>
        /// Internal so that the subclass can swap in a new model list.
        /// </summary>
        internal IList<TModel> _wrappedCollection;
    }

    /// <summary>
    /// As above but supports Xml Serialisation - only of the Model objects in the collection
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <typeparam name="TViewModel"></typeparam>
    public class SyncedSerialisableObservableCollection<TModel, TViewModel> : SyncedObservableCollection<TModel, TViewModel>, ISerialisableObject, IXmlSerializable
        where TModel : ISerialisableObject, new()
        where TViewModel : ViewModelBase
    {
        /// <summary>
        /// The same list object as _wrappedCollection, kept under its serialisable type for the XML
        /// calls; UpdateWrappedCollection sets both together.
        /// </summary>
        private SerialisableAbstractObjectCollection<TModel> _wrappedSerialisableCollection;

        /// <summary>
        /// The base receives no delay or filter arguments, so view models for the existing models
        /// are created immediately.
        /// </summary>
        public SyncedSerialisableObservableCollection(SerialisableAbstractObjectCollection<TModel> wrappedCollection, Func<TModel, TViewModel> createViewModel, Func<TViewModel, TModel> getModel, Action<TViewModel> initNewViewModel = null, IEqualityComparer<TModel> comparer = null) :
            base((IList<TModel>)wrappedCollection, createViewModel, getModel, initNewViewModel, comparer)
        {
            _wrappedSerialisableCollection = wrappedCollection;

            this.Dragging = new RelayCommand(new Action<object>(ExecuteDragging));
            
        }
        void OnDragging()
        {
        }
        public ICommand Dragging { get; set; }

        /// <summary>
        /// Both fields are replaced so that list edits and XML calls act on the same object, and
        /// then the view models are rebuilt from it.
        /// </summary>
        public void UpdateWrappedCollection(SerialisableAbstractObjectCollection<TModel> wrappedCollection)
        {
            _wrappedSerialisableCollection = wrappedCollection;
            _wrappedCollection = wrappedCollection;
            OnWrappedCollectionChanged();
        }

        private void OnWrappedCollectionChanged()
        {
            // Suspension stops only the relay, so each Add still runs initNewViewModel and the
            // write-back. Listeners get the one Reset raised directly below, and the finally block
            // clears the flag even if creating a view model throws.
            SuspendCollectionChangeNotification = true;
            try
            {
                _obsCollection.Clear();
                foreach (TModel item in _wrappedSerialisableCollection)
                {
                    TViewModel vm = _createViewModel(item);
                    _obsCollection.Add(vm);
                }
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            finally
            {
                SuspendCollectionChangeNotification = false;
            }
        }

        #region ISerialisableObject members
        public string Xml
        {
            get
            {
                return _wrappedSerialisableCollection.Xml;
            }
            set
            {
                _wrappedSerialisableCollection.Xml = value;
                // The set can change the model list, so the view models are rebuilt from it
                // afterwards.
                OnWrappedCollectionChanged();
            }
        }

        public XmlSchema GetSchema() => _wrappedSerialisableCollection.GetSchema();
        public void LoadXml(string Path)
        {
            _wrappedSerialisableCollection.LoadXml(Path);
            // Loading replaces the model contents, so the view models are rebuilt to match.
            OnWrappedCollectionChanged();
        }

        public void ReadXml(XmlReader reader)
        {
            _wrappedSerialisableCollection.ReadXml(reader);
            OnWrappedCollectionChanged();
        }
        public void SaveXml(string Path)
        {
            // Saving and writing only read the model list, so no rebuild is needed.
            _wrappedSerialisableCollection.SaveXml(Path);
        }
        public void WriteXml(XmlWriter writer)
        {
            _wrappedSerialisableCollection.WriteXml(writer);
        }
        #endregion

        private void ExecuteDragging(object parameter)
        {
            this.OnDragging();
        }
    }
}
