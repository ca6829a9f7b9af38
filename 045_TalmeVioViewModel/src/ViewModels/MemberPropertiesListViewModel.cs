/*
 * Builds and maintains the list of member properties a user can pick for one report hierarchy, and
 * writes the picked ones back to that hierarchy. SetContext stores the connection and hierarchy.
 * RepopulatePropertiesControl then asks DataEngine for the available properties, wraps each in a
 * MemberPropertyViewModel, restores selection and order from Hierarchy.MemberProperties, and
 * writes the result back. A lazily created ListCollectionView filters the rows by the display
 * flags and sorts them with a comparer that reads this object's current order. Selection changes,
 * sort commands and drag-and-drop reorders all end in UpdateReportObject, which rewrites the
 * hierarchy's list and raises SelectionsChanged.
 */
using TalmeVio.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels
{
    /// <summary>
    /// Rows live in _memberProperties and are shown through MemberPropertiesView. The Ordinal on
    /// each row records a custom order that is kept through filtering and through rebuilds.
    /// </summary>
    public class MemberPropertiesListViewModel : ViewModelBase
    {
        /// <summary>
        /// Repeated use of either sort command toggles between ascending and descending.
        /// </summary>
        public MemberPropertiesListViewModel()
        {
            SortByNameCommand = new RelayCommand(_ => SortByName());
            SortByLevelCommand = new RelayCommand(_ => SortByLevel());
        }

        /// <summary>
        /// Must be called before the list is useful. Until both Connection and Hierarchy are set,
        /// the list stays empty and LevelPicker is not created. Passing null for either one clears
        /// the rows.
        /// </summary>
        public void SetContext(Connection connection, Dimension hierarchy)
        {
            Connection = connection;
            Hierarchy = hierarchy;

            if (Connection != null && Hierarchy != null)
            {
                LevelPicker = new LevelPickerViewModel(Connection, Hierarchy.UniqueName, null);
                // The level filter reads the picker's selected level, so a new choice only needs
                // the view to be filtered again.
                LevelPicker.SelectedLevelChanged += (s, e) => MemberPropertiesView.Refresh();

                // Runs before RepopulatePropertiesControl, using the current grouping mode. The
                // rebuild that follows restores selection and order from
                // Hierarchy.MemberProperties.
                ReportController.UpdateSelectedMemberProperties(DataEngine, Connection, Hierarchy, GroupPropertiesByName);
            }

            RepopulatePropertiesControl();
        }

        public Connection Connection { get; private set; }
        public Dimension Hierarchy { get; private set; }

        /// <summary>
        /// This flag and the next two leave the set of rows unchanged, so each of them only
        /// re-filters the existing view.
        /// </summary>
        bool _showSystemProperties;
        public bool ShowSystemProperties
        {
            get { return _showSystemProperties; }
            set
            {
                if (_showSystemProperties != value)
                {
                    _showSystemProperties = value;
                    OnPropertyChanged("ShowSystemProperties");
                    MemberPropertiesView.Refresh();
                }
            }
        }

        /// <summary>
        /// Defaults to true, so no level filtering applies until this is turned off and a level is
        /// picked.
        /// </summary>
        bool _showPropertiesForAllLevels = true;
        public bool ShowPropertiesForAllLevels
        {
            get { return _showPropertiesForAllLevels; }
            set
            {
                if (_showPropertiesForAllLevels != value)
                {
                    _showPropertiesForAllLevels = value;
                    OnPropertyChanged("ShowPropertiesForAllLevels");
                    MemberPropertiesView.Refresh();
                }
            }
        }

        bool _groupPropertiesByName;
        public bool GroupPropertiesByName
        {
            get { return _groupPropertiesByName; }
            set
            {
                if (_groupPropertiesByName != value)
                {
                    _groupPropertiesByName = value;
                    OnPropertyChanged("GroupPropertiesByName");
                    // Grouping changes which rows exist (one row per name instead of per level),
                    // so a filter refresh is not enough and the list is rebuilt. Grouped rows match
                    // per-level entries, so only ungrouping splits hierarchy-wide ones to levels.
                    if (!value && Connection != null && Hierarchy != null)
                        ReportController.UpdateSelectedMemberProperties(DataEngine, Connection, Hierarchy, GroupPropertiesByName);
                    RepopulatePropertiesControl();
                }
            }
        }

        /// <summary>
        /// When set, unselected rows are hidden before any other filter rule is checked.
        /// </summary>
        bool _showSelectedPropertiesOnly;
        public bool ShowSelectedPropertiesOnly
        {
            get { return _showSelectedPropertiesOnly; }
            set
            {
                if (_showSelectedPropertiesOnly != value)
                {
                    _showSelectedPropertiesOnly = value;
                    OnPropertyChanged("ShowSelectedPropertiesOnly");
                    MemberPropertiesView.Refresh();
                }
            }
        }

        /// <summary>
        /// Created in SetContext only when both a connection and a hierarchy are present.
        /// </summary>
        public LevelPickerViewModel LevelPicker { get; private set; }
        /// <summary>
        /// Null means no level filter. Otherwise this is the unique name of the level picked in
        /// LevelPicker, which ShowMemberProperty compares with each row's LevelUniqueName.
        /// </summary>
        string ShowPropertiesForLevel => ShowPropertiesForAllLevels ? null : LevelPicker.SelectedLevel?.UniqueName;

        MemberPropertyViewModelComparer _memberPropertySorter;
        /// <summary>
        /// Created on first access and wrapped around _memberProperties. That collection is
        /// readonly and only cleared and refilled, so the same view serves every rebuild.
        /// </summary>
        ListCollectionView _memberPropertiesView;
        public ListCollectionView MemberPropertiesView
        {
            get
            {
                if (_memberPropertiesView == null)
                {
                    // The comparer reads _order from this object on every comparison, so changing
                    // the order only needs a Refresh, not a new comparer.
                    _memberPropertySorter = new MemberPropertyViewModelComparer(this);
                    _memberPropertiesView = new ListCollectionView(_memberProperties)
                    {
                        Filter = mp => ShowMemberProperty(mp as MemberPropertyViewModel),
                        CustomSort = _memberPropertySorter,
                    };
                }
                return _memberPropertiesView;
            }
        }

        /// <summary>
        /// Rules are checked in order. Selected-only hides unselected rows. Hidden system
        /// properties stay visible if they are selected. Shown system properties bypass the level
        /// check. A selected system property, while system properties are hidden, still goes
        /// through the level check.
        /// </summary>
        bool ShowMemberProperty(MemberPropertyViewModel mp)
        {
            if (mp == null) return false;

            if (ShowSelectedPropertiesOnly && !mp.IsSelected) return false;

            if (!ShowSystemProperties && mp.IsSystemProperty && !mp.IsSelected) return false;
            if (ShowSystemProperties && mp.IsSystemProperty) return true; // ignore level filtering here

            // Parent-child hierarchies skip level filtering, because GetMemberPropertyInfos maps
            // all of their rows to the hierarchy itself.
            if (!Hierarchy.IsParentChild && !string.IsNullOrEmpty(ShowPropertiesForLevel) &&
                mp.LevelUniqueName != ShowPropertiesForLevel) return false;

            return true;
        }

        /// <summary>
        /// Rewrites Hierarchy.MemberProperties from the rows when a hierarchy is set, and raises
        /// SelectionsChanged either way.
        /// </summary>
        internal void UpdateReportObject()
        {
            if (Hierarchy != null)
            {
                // All selected rows are written, including those hidden by a filter, in the
                // view's sort order.
                Hierarchy.MemberProperties.Clear();
                // CustomSort is cast back to the generic comparer. Each selected row becomes a
                // MemberProperty of its LevelUniqueName and Name, so a grouped multi-level row is
                // written with the hierarchy as its level.
                Hierarchy.MemberProperties.AddRange(
                    _memberProperties
                        .Where(mpi => mpi.IsSelected)
                        .OrderBy(mpi => mpi, (IComparer<MemberPropertyViewModel>)MemberPropertiesView.CustomSort)
                        .Select(mpi => new MemberProperty(mpi.LevelUniqueName, mpi.Name))
                );
            }
            OnSelectionsChanged();
        }

        /// <summary>
        /// Holds every row built by GetMemberPropertyInfos, visible or not; filtering happens only
        /// in MemberPropertiesView.
        /// </summary>
        readonly ObservableCollection<MemberPropertyViewModel> _memberProperties = new ObservableCollection<MemberPropertyViewModel>();

        /// <summary>
        /// One selectable property row. Name and LevelUniqueName identify it, matching the key that
        /// MakePropertyPseudoUniqueName builds. Caption is what the name sort compares.
        /// </summary>
        public class MemberPropertyViewModel : ViewModelBase
        {
            bool _isSelected;
            bool _isDragHover;
            /// <summary>
            /// Position in the custom order. Null means no position, and such rows sort last.
            /// </summary>
            int? _ordinal;

            /// <summary>
            /// LevelsUniqueNames defaults to a one-element array holding the row's own level;
            /// grouped rows found on several levels get the full list. MetaData holds the raw
            /// property entry for rows read from DataEngine and stays null for system properties.
            /// </summary>
            public MemberPropertyViewModel(string name, string caption, string levelUniqueName, string levelCaption, int levelNumber, bool isSystemProperty, Dictionary<string, string> metaData = null, string[] levelsUniqueNames = null)
            {
                Name = name;
                Caption = caption;
                LevelUniqueName = levelUniqueName;
                LevelCaption = levelCaption;
                LevelNumber = levelNumber;
                IsSystemProperty = isSystemProperty;
                MetaData = metaData;
                LevelsUniqueNames = levelsUniqueNames ?? new[] { levelUniqueName };
            }

            public string Name { get; }
            public string Caption { get; }
            public string LevelUniqueName { get; }
            public string LevelCaption { get; }
            public int LevelNumber { get; }
            public bool IsSystemProperty { get; }
            public Dictionary<string, string> MetaData { get; }
            public string[] LevelsUniqueNames { get; }

            public bool IsSelected
            {
                get
                {
                    return _isSelected;
                }
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;

                        // Deselecting a row drops its position in the custom order.
                        if (!_isSelected)
                        {
                            Ordinal = null;
                        }

                        // IsSelectedChanged handlers, including the one attached in
                        // GetMemberPropertyInfos, run before PropertyChanged is raised.
                        OnIsSelectedChanged();
                        OnPropertyChanged("IsSelected");
                    }
                }
            }
            public event EventHandler IsSelectedChanged;
            private void OnIsSelectedChanged()
            {
                IsSelectedChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Cleared on every visible row when a drop finishes.
            /// </summary>
            public bool IsDragHover
            {
                get
                {
                    return _isDragHover;
                }
                set
                {
                    if (_isDragHover != value)
                    {
                        _isDragHover = value;
                        OnPropertyChanged("IsDragHover");
                    }
                }
            }

            public int? Ordinal
            {
                get
                {
                    return _ordinal;
                }
                set
                {
                    if (_ordinal != value)
                    {
                        _ordinal = value;
                        OnPropertyChanged("Ordinal");
                    }
                }
            }

            /// <summary>
            /// Two rows are equal when their Name and LevelUniqueName match, whatever their
            /// selection, caption or ordinal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType()) return false;
                var he = (MemberPropertyViewModel)obj;
                return he.Name == Name && he.LevelUniqueName == LevelUniqueName;
            }
            /// <summary>
            /// Combines the same two fields that Equals compares.
            /// </summary>
            public override int GetHashCode()
            {
                return Name.GetHashCode() ^ LevelUniqueName.GetHashCode();
            }
        }

        /// <summary>
        /// True while GetMemberPropertyInfos runs, so the selections it restores don't each trigger
        /// a write-back.
        /// </summary>
        bool _isPopulating;
        /// <summary>
        /// Starts at Custom, so rows first sort by the ordinals restored from the stored selection.
        /// </summary>
        MemberPropertyOrder _order = MemberPropertyOrder.Custom;

        /// <summary>
        /// Custom compares ordinals first. The other four modes lead with caption or level number,
        /// then fall back through the comparer's remaining rules.
        /// </summary>
        enum MemberPropertyOrder
        {
            Custom,
            NameAscending,
            NameDescending,
            LevelAscending,
            LevelDescending,
        }

        /// <summary>
        /// Implements the non-generic IComparer because ListCollectionView.CustomSort takes that
        /// type. UpdateReportObject uses the generic interface.
        /// </summary>
        public class MemberPropertyViewModelComparer : IComparer<MemberPropertyViewModel>, IComparer
        {
            readonly MemberPropertiesListViewModel _parent;
            MemberPropertyOrder Order => _parent._order;

            public MemberPropertyViewModelComparer(MemberPropertiesListViewModel memberPropertiesListViewModel)
            {
                _parent = memberPropertiesListViewModel;
            }

            /// <summary>
            /// Key order: in Custom mode differing ordinals decide; in a level or name mode that
            /// key decides. After that, non-system rows come before system ones, then level number,
            /// then caption, then ordinal. Example in Custom mode: ordinals 2 and null compare as 2
            /// - int.MaxValue, which is negative, so the ordered row comes first. Two unselected
            /// rows with null ordinals fall through to the system, level and caption rules.
            /// </summary>
            public int Compare(MemberPropertyViewModel x, MemberPropertyViewModel y)
            {
                if (Order == MemberPropertyOrder.Custom)
                {
                    // Ordinals are only ever assigned from 0 upward, so subtracting them from
                    // int.MaxValue stays within int range.
                    if (x.Ordinal != y.Ordinal) return (x.Ordinal ?? int.MaxValue) - (y.Ordinal ?? int.MaxValue);
                }

                var levelCompare = CompareLevel(x, y);
                var nameCompare = CompareName(x, y);

                // Example in LevelAscending: levels 2 and 1 give 1, so the level-1 row sorts
                // first. Equal levels fall through to the next rule.
                if (levelCompare != 0 && (Order == MemberPropertyOrder.LevelAscending || Order == MemberPropertyOrder.LevelDescending)) return levelCompare;
                if (nameCompare != 0 && (Order == MemberPropertyOrder.NameAscending || Order == MemberPropertyOrder.NameDescending)) return nameCompare;

                // A system property counts as 1 and a normal one as 0, so system rows sort after
                // the others.
                if (x.IsSystemProperty != y.IsSystemProperty) return (x.IsSystemProperty ? 1 : 0) - (y.IsSystemProperty ? 1 : 0);

                if (levelCompare != 0) return levelCompare;
                if (nameCompare != 0) return nameCompare;

                return (x.Ordinal ?? int.MaxValue) - (y.Ordinal ?? int.MaxValue);
            }

            /// <summary>
            /// Descending only in LevelDescending. Every other mode, Custom included, compares
            /// levels ascending for the fallback rules.
            /// </summary>
            private int CompareLevel(MemberPropertyViewModel x, MemberPropertyViewModel y)
            {
                switch (Order)
                {
                    case MemberPropertyOrder.LevelAscending:
                        return x.LevelNumber - y.LevelNumber;
                    case MemberPropertyOrder.LevelDescending:
                        return y.LevelNumber - x.LevelNumber;
                    default:
                        return x.LevelNumber - y.LevelNumber;
                }
            }

            /// <summary>
            /// Compares captions, not names, and is descending only in NameDescending.
            /// string.Compare here is culture-sensitive.
            /// </summary>
            private int CompareName(MemberPropertyViewModel x, MemberPropertyViewModel y)
            {
                switch (Order)
                {
                    case MemberPropertyOrder.NameDescending:
                        return string.Compare(y.Caption, x.Caption);
                    default:
                        return string.Compare(x.Caption, y.Caption);
                }
            }

            public int Compare(object x, object y)
            {
                return Compare((MemberPropertyViewModel)x, (MemberPropertyViewModel)y);
            }
        }

        /// <summary>
        /// Rebuilds every row and then writes the result back. Any exception raised along the way,
        /// including one from DataEngine or from parsing level numbers, is passed to
        /// ex.MessageBox() rather than rethrown.
        /// </summary>
        public void RepopulatePropertiesControl()
        {
            try
            {
                _memberProperties.Clear();
                if (Connection != null && Hierarchy != null)
                {
                    // GetMemberPropertyInfos reads Hierarchy.MemberProperties before
                    // UpdateReportObject rewrites it. A stored property that matches no rebuilt
                    // row is therefore left out of the rewritten list.
                    _memberProperties.AddRange(GetMemberPropertyInfos());
                }

                UpdateReportObject();
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// True when another entry with the same PROPERTY_NAME sits on a different
        /// LEVEL_UNIQUE_NAME, for example Color listed on two levels.
        /// </summary>
        bool PropIsOnMultipleLevels(List<Dictionary<string , string>> props, Dictionary<string , string> prop)
        {
            return PropIsOnMultipleLevels(props, prop["PROPERTY_NAME"], prop["LEVEL_UNIQUE_NAME"]);
        }

        bool PropIsOnMultipleLevels(List<Dictionary<string , string>> props , string propName, string propLevelUniqueName)
        {
            return props.Any(p => p["PROPERTY_NAME"] == propName &&
                 p["LEVEL_UNIQUE_NAME"] != propLevelUniqueName);
        }
        /// <summary>
        /// Builds rows eagerly rather than as a lazy sequence, so _isPopulating covers the whole
        /// build, including the selection restore. Rows are keyed by MakePropertyPseudoUniqueName,
        /// so a later entry with the same key replaces an earlier one.
        /// </summary>
        IEnumerable<MemberPropertyViewModel> GetMemberPropertyInfos()
        {
            _isPopulating = true;
            try
            {
                var availableProperties = DataEngine.GetMemberPropertiesByHierarchy(Connection, Hierarchy.UniqueName, false, false);
                var levels = DataEngine.GetHierLevels(Connection, Hierarchy.UniqueName);
                var dict = new Dictionary<string, MemberPropertyViewModel>();

                string leafLevelUniqueName = null;
                // For parent-child hierarchies only the deepest level, the one with the highest
                // LEVEL_NUMBER, is kept. int.Parse throws on a non-numeric number.
                if (Hierarchy.IsParentChild)
                {
                    var leafLevel = levels
                        .OrderByDescending(level => int.Parse(level["LEVEL_NUMBER"]))
                        .FirstOrDefault();

                    if (leafLevel != null)
                    {
                        leafLevelUniqueName = leafLevel["LEVEL_UNIQUE_NAME"];
                    }
                }

                foreach (var property in availableProperties)
                {
                    var name = property["PROPERTY_NAME"];
                    var caption = property["PROPERTY_CAPTION"];
                    var levelUniqueName = property["LEVEL_UNIQUE_NAME"];

                    // Parent-child hierarchies keep only leaf-level and hierarchy-wide properties.
                    if (Hierarchy.IsParentChild && levelUniqueName != leafLevelUniqueName &&
                        levelUniqueName != Hierarchy.UniqueName)
                        continue;

                    // With grouping on, only the first entry for each name makes a row; later
                    // entries with that name are skipped.
                    if ((!GroupPropertiesByName || !dict.Any(p => p.Value.Name == name)))
                    {
                        string levelCaption;
                        int levelNumber;
                        var propIsOnMultipleLevels = GroupPropertiesByName && PropIsOnMultipleLevels(availableProperties,
                            property);
                        string[] levelsUniqueNames = null;

                        // Parent-child rows, grouped multi-level rows and hierarchy-wide rows are
                        // all mapped to the hierarchy itself at level number 0. Example with
                        // grouping: Color found on levels [A] and [B] yields one row keyed on the
                        // hierarchy, captioned with the multipleLevels text, with
                        // LevelsUniqueNames {[A], [B]}. Without grouping it yields two rows keyed
                        // [A].[Color] and [B].[Color].
                        if (Hierarchy.IsParentChild || propIsOnMultipleLevels || levelUniqueName == Hierarchy.UniqueName)
                        {
                            levelUniqueName = Hierarchy.UniqueName;
                            levelCaption = TextResources.GetString(propIsOnMultipleLevels ? "multipleLevels" : "allLevels");
                            levelNumber = 0;
                            if (propIsOnMultipleLevels)
                            {
                                levelsUniqueNames = availableProperties
                                    .Where(p => p["PROPERTY_NAME"] == name)
                                    .Select(p => p["LEVEL_UNIQUE_NAME"])
                                    .Distinct().ToArray();
                            }
                        }
                        else
                        {
                            // Level-bound rows take their caption and number from the matching
                            // level; an unparsable LEVEL_NUMBER becomes 0.
                            var level = levels.Find(lev => lev["LEVEL_UNIQUE_NAME"] == levelUniqueName);

                            levelCaption = level["LEVEL_CAPTION"];
                            if (!int.TryParse(level["LEVEL_NUMBER"], out levelNumber))
                                levelNumber = 0;
                        }

                        var vm =
                            new MemberPropertyViewModel(name, caption, levelUniqueName, levelCaption, levelNumber, false,
                                property, levelsUniqueNames);
                        // Selection changes made after the build reach OnChildIsSelectedChanged
                        // through this handler.
                        vm.IsSelectedChanged += (s, e) => OnChildIsSelectedChanged();
                        dict[MakePropertyPseudoUniqueName(levelUniqueName, name)] = vm;
                    }
                }

                // Each system property gets a row at hierarchy level, whatever DataEngine
                // returned, flagged so the filter and the comparer treat it separately.
                foreach (var prop in MemberProperty.SystemProperties)
                {
                    var vm = new MemberPropertyViewModel(prop , prop , Hierarchy.UniqueName, TextResources.GetString("allLevels"), 0, true);
                    vm.IsSelectedChanged += (s, e) => OnChildIsSelectedChanged();
                    dict[MakePropertyPseudoUniqueName(Hierarchy.UniqueName, prop)] = vm;
                }

                // Restores selection in the stored order: each stored property's index becomes its
                // row's ordinal. The key is mapped to the hierarchy the same way as in the build
                // above, so parent-child and grouped multi-level entries find their rows.
                for (int ord = 0; ord < Hierarchy.MemberProperties.Count; ord++)
                {
                    var mp = Hierarchy.MemberProperties[ord];
                    var pseudoName = MakePropertyPseudoUniqueName((Hierarchy.IsParentChild || GroupPropertiesByName && PropIsOnMultipleLevels(availableProperties, mp.Name, mp.LevelUniqueName) ?
                        Hierarchy.UniqueName : mp.LevelUniqueName), mp.Name);
                    // Stored properties with no matching row are skipped.
                    if (dict.TryGetValue(pseudoName, out MemberPropertyViewModel vm))
                    {
                        vm.IsSelected = true;
                        vm.Ordinal = ord;
                    }
                }

                return dict.Values;
            }
            finally
            {
                _isPopulating = false;
            }
        }

        /// <summary>
        /// Writes the selection back using the current sort. It then numbers the visible rows in
        /// display order, so that order is kept as ordinals.
        /// </summary>
        void OnChildIsSelectedChanged()
        {
            if (_isPopulating) return;

            UpdateReportObject();
            FreezeCurrentOrder();
        }

        /// <summary>
        /// Turning an order on makes it current and clears every ordinal, so positions from an
        /// earlier custom order no longer apply. It also notifies all four flags so the other three
        /// read false. Turning one off only returns to Custom, without notifying anything or
        /// touching ordinals.
        /// </summary>
        void SetOrder(bool currentValue, bool newValue, MemberPropertyOrder propertyOrder)
        {
            if (currentValue == newValue) return; // Nothing to do

            if (newValue)
            {
                _order = propertyOrder;
                ResetOrdinals();
                OnPropertyChanged("OrderNameAscending");
                OnPropertyChanged("OrderNameDescending");
                OnPropertyChanged("OrderLevelAscending");
                OnPropertyChanged("OrderLevelDescending");
            }
            else
            {
                _order = MemberPropertyOrder.Custom;
            }
        }

        void ResetOrdinals()
        {
            foreach(var item in _memberProperties)
            {
                item.Ordinal = null;
            }
        }

        /// <summary>
        /// Numbers only the rows that pass the filter, starting at 0; hidden rows keep their
        /// previous ordinals.
        /// </summary>
        void FreezeCurrentOrder()
        {
            int ordinal = 0;
            foreach(MemberPropertyViewModel mpvm in MemberPropertiesView)
            {
                mpvm.Ordinal = ordinal++;
            }
        }

        /// <summary>
        /// This key is shared by the build and the restore loop. Example: level
        /// [Product].[Category] and name Color give [Product].[Category].[Color].
        /// </summary>
        static string MakePropertyPseudoUniqueName(string levelUniqueName, string name)
        {
            return levelUniqueName + ".[" + name + "]";
        }

        /// <summary>
        /// All four order flags read _order, so at most one of them is true at a time.
        /// </summary>
        public bool OrderNameAscending
        {
            get
            {
                return _order == MemberPropertyOrder.NameAscending;
            }
            set
            {
                SetOrder(OrderNameAscending, value, MemberPropertyOrder.NameAscending);
            }
        }

        public bool OrderNameDescending
        {
            get
            {
                return _order == MemberPropertyOrder.NameDescending;
            }
            set
            {
                SetOrder(OrderNameDescending, value, MemberPropertyOrder.NameDescending);
            }
        }

        public bool OrderLevelAscending
        {
            get
            {
                return _order == MemberPropertyOrder.LevelAscending;
            }
            set
            {
                SetOrder(OrderLevelAscending, value, MemberPropertyOrder.LevelAscending);
            }
        }

        public bool OrderLevelDescending
        {
            get
            {
                return _order == MemberPropertyOrder.LevelDescending;
            }
            set
            {
                SetOrder(OrderLevelDescending, value, MemberPropertyOrder.LevelDescending);
            }
        }

        public ICommand SortByNameCommand { get; }
        /// <summary>
        /// From any other order this sorts by name ascending. Used again while ascending it
        /// switches to descending, and from descending back to ascending.
        /// </summary>
        void SortByName()
        {
            if (OrderNameAscending)
            {
                OrderNameDescending = true;
            }
            else
            {
                OrderNameAscending = true;
            }
            // Refresh re-sorts the view with the new order, then UpdateReportObject writes the
            // selected rows in that order.
            MemberPropertiesView.Refresh();
            UpdateReportObject();
        }

        public ICommand SortByLevelCommand { get; }
        /// <summary>
        /// Cycles level ascending and descending the same way SortByName does for names.
        /// </summary>
        void SortByLevel()
        {
            if (OrderLevelAscending)
            {
                OrderLevelDescending = true;
            }
            else
            {
                OrderLevelAscending = true;
            }
            MemberPropertiesView.Refresh();
            UpdateReportObject();
        }

        /// <summary>
        /// Only Move is offered, and only when GetDataPresent accepts the dragged data.
        /// </summary>
        public DragDropEffects GetDropEffects(IDataObject dataObject)
        {
            if (!GetDataPresent(dataObject)) return DragDropEffects.None;
            return DragDropEffects.Move;
        }

        public void DropData(IDataObject dataObject, Object dataContext, Object subContext)
        {
            var vms = GetData(dataObject);
            if (vms != null) Drop(vms, dataContext, subContext);
        }

        /// <summary>
        /// A drag can start only from a member property row.
        /// </summary>
        public DragDropEffects GetDragEffects(Object dataContext, Object subContext)
        {
            if (!(subContext is MemberPropertyViewModel)) return DragDropEffects.None;
            return DragDropEffects.All;
        }

        /// <summary>
        /// Wraps the dragged row in a one-element array; Drop reads its first element.
        /// </summary>
        public Object GetData(Object dataContext, Object subContext)
        {
            return GetDataObject(new ViewModelBase[] { (MemberPropertyViewModel)subContext });
        }

        /// <summary>
        /// Places the dragged row just before the row it was dropped on, renumbers every visible
        /// row from 0, then switches to Custom order. Example: view A, B, C, D with D dropped on B
        /// gives A 0, D 1, B 2, C 3. If the target isn't among the visible rows, the dragged row
        /// goes last.
        /// </summary>
        void Drop(ViewModelBase[] dropped, object on, object onSub)
        {
            try
            {
                // Early returns still clear drag hover in the finally block.
                if (onSub == null) return;

                var fromPropertyViewModel = (MemberPropertyViewModel)dropped.FirstOrDefault();

                if (fromPropertyViewModel == null) return;

                var droppedPropertyViewModel = onSub as MemberPropertyViewModel;
                // Dropping a row on itself changes nothing.
                if (droppedPropertyViewModel == fromPropertyViewModel) return;

                var orderCounter = 0;
                bool seenTargetDropped = false;
                foreach (MemberPropertyViewModel memberPropViewModel in MemberPropertiesView)
                {
                    if (memberPropViewModel != fromPropertyViewModel)
                    {
                        if (memberPropViewModel == droppedPropertyViewModel)
                        {
                            fromPropertyViewModel.Ordinal = orderCounter++;
                            seenTargetDropped = true;
                        }

                        memberPropViewModel.Ordinal = orderCounter++;
                    }
                }
                if (!seenTargetDropped)
                {
                    fromPropertyViewModel.Ordinal = orderCounter++;
                }

                // The manual order replaces any sort mode, and all four flags are notified so they
                // all read false.
                _order = MemberPropertyOrder.Custom;
                OnPropertyChanged("OrderNameAscending");
                OnPropertyChanged("OrderNameDescending");
                OnPropertyChanged("OrderLevelAscending");
                OnPropertyChanged("OrderLevelDescending");
                MemberPropertiesView.Refresh();
                UpdateReportObject();
            }
            finally
            {
                // Clears hover on the visible rows whether or not the drop changed anything.
                foreach (MemberPropertyViewModel mpv in MemberPropertiesView)
                {
                    mpv.IsDragHover = false;
                }
            }
        }

        /// <summary>
        /// Raised at the end of every UpdateReportObject call.
        /// </summary>
        public event EventHandler SelectionsChanged;
        void OnSelectionsChanged()
        {
            SelectionsChanged?.Invoke(this, new EventArgs());
        }
    }
}
