/*
 * Edits how a dimension's member selection is sorted. The constructor finds which hierarchy holds
 * the member key and, for parent-child dimensions, which one holds the caption. It lists every
 * hierarchy of the dimension as a sortable field and loads any existing Sorting functions as
 * SortViewModel rows. Later changes to the row list, to a row's properties or to the
 * AutoSort/ManualSort switch rebuild the dimension's SetFunctions from scratch in
 * SetupSetFunctions. Sorts is still null while the constructor sets the switches, so those early
 * sets leave the dimension untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections
{
    public class AdvancedMemberSelectionsBritevioViewModel : SerialisableObjectViewModelBase
    {
        private Connection _conn;

        private Dimension _dim;

        private string _keyAttribute;
        private string _captionAttribute;

        private List<ListItemViewModel<string>> _fields;


        // Sorting
        private bool _autoSort;
        private bool _manualSort;
        private ObservableCollectionEx<SortViewModel> _sorts;

        public AdvancedMemberSelectionsBritevioViewModel(ApplicationContext ctx, Connection conn, Dimension dim)
            : base(ctx)
        {
            _conn = conn;
            _dim = dim;

            AddSort = new RelayCommand(_ => OnAddSort());

            var keyAttr = DataEngine.GetHierProps(_conn, dim.UniqueName);
            var hiers = DataEngine.GetDimHiers(_conn, dim.DimensionUniqueName);
            var keyTable = keyAttr["INC_TABLENAME"];
            var keyCol = keyAttr["INC_COLUMNNAME"];
            // The key attribute is the first hierarchy whose source table and column match this
            // hierarchy's. It is null when no hierarchy matches.
            _keyAttribute = hiers.FirstOrDefault(h => h["INC_TABLENAME"] == keyTable && h["INC_COLUMNNAME"] == keyCol)?["HIERARCHY_UNIQUE_NAME"];
            // Only parent-child dimensions get a caption attribute: a matching hierarchy whose
            // origin is not itself parent-child. Otherwise it stays null, and the default sort
            // below falls back to MemberKey.
            if (dim.IsParentChild)
                _captionAttribute = hiers.FirstOrDefault(h => h["INC_TABLENAME"] == keyTable && h["INC_COLUMNNAME"] == keyCol && !DataEngine.GetHierOrigin(_conn, h["HIERARCHY_UNIQUE_NAME"]).IsParentChild)?["HIERARCHY_UNIQUE_NAME"];

            Fields = (from atrs in DataEngine.GetDimHiers(_conn, keyAttr["DIMENSION_UNIQUE_NAME"])
                      orderby atrs["HIERARCHY_CAPTION"]
                      select ListItemViewModel.Create(Context, atrs["HIERARCHY_UNIQUE_NAME"], atrs["HIERARCHY_CAPTION"])).ToList();


            // Each sort sits inside the previous one's SetFunctions, so the search must be
            // recursive to collect the whole chain.
            var existingSorts = dim.SetFunctions.FindAllRecursive(func => func is Sorting).Cast<Sorting>().ToList();
            if (existingSorts.Count == 0)
            {
                AutoSort = true;
                ManualSort = false;

                SortingType type = _captionAttribute != null ? SortingType.Caption : SortingType.MemberKey;

                // This default ascending row only becomes a row in Sorts. SetupSetFunctions writes
                // nothing while AutoSort is on.
                existingSorts.Add(new Sorting() { Direction = new SortingDirectionVariable(SortingDirection.Ascending), Type = type });
            }
            else
            {
                AutoSort = false;
                ManualSort = true;
            }

            SetupSorts(existingSorts);
        }

        private void SetupSorts(IEnumerable<Sorting> sorts)
        {
            Sorts = new ObservableCollectionEx<SortViewModel>(sorts.Select(s => new SortViewModel(Context, s, _keyAttribute, _captionAttribute)));
            Sorts.CollectionChanged +=new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Sorts_CollectionChanged);
            Sorts.ItemPropertyChanged +=Sorts_ItemPropertyChanged;
        }

        void Sorts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetupSetFunctions();
        }

        void Sorts_ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetupSetFunctions();
        }

        /// <summary>
        /// Clears the dimension's set functions and, under ManualSort, rebuilds them as a chain in
        /// which each Sorting goes into the previous one's SetFunctions. For example, rows [key
        /// ascending, Color descending] give [MemberKey asc { Property Color desc }]. Rows with no
        /// field are skipped.
        /// </summary>
        private void SetupSetFunctions()
        {
            // Sorts is null until SetupSorts runs, so switch changes made during construction stop
            // here.
            if (Sorts == null)
                return;
            _dim.SetFunctions.Clear();

            if (ManualSort)
            {
                var sf = _dim.SetFunctions;


                foreach (var sorts in Sorts)
                {
                    if (!sorts.Field.IsNullOrEmpty())
                    {
                        // A field equal to the key attribute is checked before the caption
                        // attribute. Any other field is sorted as a property by its name.
                        var type = sorts.Field == _keyAttribute ? SortingType.MemberKey : sorts.Field == _captionAttribute ? SortingType.Caption : SortingType.Property;
                        StringVariable prop = type ==  SortingType.Property? new StringVariable(sorts.Field) : null;
                        var dir = sorts.GetDirectionVariable();
                        var s = new Sorting() { Type = type, Property = prop, Direction = dir };
                        sf.Add(s);
                        sf = s.SetFunctions;
                    }
                }
            }
        }


        // Commands

        public System.Windows.Input.ICommand AddSort { get; set; }

        /// <summary>
        /// A new row has no Property, so its Field is null and SetupSetFunctions ignores it until a
        /// field is picked.
        /// </summary>
        private void OnAddSort()
        {
            var s = new Sorting() { Direction = new SortingDirectionVariable(SortingDirection.Ascending), Type = SortingType.Property };
            Sorts.Add(new SortViewModel(Context, s, _keyAttribute, _captionAttribute));
        }

        public List<ListItemViewModel<string>> Fields
        {
            get { return _fields; }
            set { this.CompareAndUpdate(ref _fields, value, "Fields"); }
        }

        public bool AutoSort
        {
            get { return _autoSort; }
            // Setting AutoSort flips ManualSort. The nested setter finds AutoSort already equal
            // and stops, so the two flags stay opposite.
            set { if (this.CompareAndUpdate(ref _autoSort, value, "AutoSort")) { ManualSort = !AutoSort; SetupSetFunctions(); } }
        }

        public bool ManualSort
        {
            get { return _manualSort; }
            set { if (this.CompareAndUpdate(ref _manualSort, value, "ManualSort")) { AutoSort = !ManualSort; SetupSetFunctions(); } }
        }

        public ObservableCollectionEx<SortViewModel> Sorts
        {
            get { return _sorts; }
            set { this.CompareAndUpdate(ref _sorts, value, "Sorts"); }
        }
    }
}
