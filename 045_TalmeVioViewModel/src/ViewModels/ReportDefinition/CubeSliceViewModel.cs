/*
 * Keeps a cube slice in step with an editable list of HierarchySliceViewModel rows, where the
 * slice maps each hierarchy to its selected member or range. Each constructor fills Slice first.
 * Setup then stores the hierarchy filters, applies the optional flags and calls SetConnection,
 * which rebuilds one row for each Slice entry. Rows report back through events: a member pick
 * writes into Slice, a hierarchy switch moves the entry to the new key, and a delete removes both
 * the row and its entry. When built from a plain string dictionary, that same dictionary object is
 * updated alongside Slice with the members' string values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    // Can only contain HierarchySliceViewModel instances
    public class CubeSliceViewModel : ObservableCollection<HierarchySliceViewModel>
    {
        #region Private Members

        private ApplicationContext _ctx;

        /// <summary>
        /// Hierarchy unique names offered to each row's picker. It stays null until SetConnection
        /// fills it from the connection, which happens only when the caller passed no list.
        /// </summary>
        private string[] _includedHierarchies;

        /// <summary>
        /// Set to true once _includedHierarchies has been fetched from a connection, so each later
        /// SetConnection fetches the list again for the new connection instead of keeping it.
        /// </summary>
        private bool _includedHierarchiesFromConnection;

        private string[] _excludedHierarchies;

        private bool _canUserEditHierarchy = true;

        private bool _hierarchiesShowNamedSets = true;

        private bool _canUserAddRows = true;

        private bool _canUserDeleteRows = true;

        private bool _canUserResizeRows = false;

        private bool _canUserPickRange = false;

        private bool _rangeIsSingleSelect = true;

        /// <summary>
        /// The caller's dictionary from the string constructor, held by reference and updated by
        /// SetSlice and RemoveSlice. It is null for the other two constructors, and then only Slice
        /// changes.
        /// </summary>
        private Dictionary<string, string> _sliceNoRanges;

        #endregion Private Members

        #region CubeSliceViewModel Constructors

        // Construct from a Dictionary of string/string (cube context)
        public CubeSliceViewModel(ApplicationContext ctx, Connection conn, 
                                 Dictionary<string, string> slice, 
                                 string[] includedHierarchies = null, 
                                 string[] excludedHierarchies = null,
                                 bool? hierarchiesShowNamedSets = null,
                                 bool? canUserEditHierarchy = null,
                                 bool? canUserAddRows = null,
                                 bool? canUserDeleteRows = null,
                                 bool? canUserPickRange = null,
                                 bool? rangeIsSingleSelect = true,
                                 bool canUserPickHierarchyRange = false)
        {
            this._ctx = ctx;
            // Slice is a fresh CubeSlice, filled entry by entry from the strings, with each value
            // wrapped in a StringVariable.
            this.Slice = new CubeSlice();
            _sliceNoRanges = slice;
            foreach (var item in slice)
            {
                // A null value becomes a null variable, so the hierarchy still gets a row, and
                // that row starts on the default member.
                StringVariable var = item.Value == null ? null : new StringVariable(item.Value);
                Slice.Add(item.Key, var);
            }
            Setup(conn, includedHierarchies, excludedHierarchies, 
                hierarchiesShowNamedSets, 
                canUserEditHierarchy, 
                canUserAddRows, 
                canUserDeleteRows, 
                canUserPickRange,
                rangeIsSingleSelect,
                canUserPickHierarchyRange);
        }

        // Construct from a CubeSlice Dictionary of string/Variable (cube context)
        public CubeSliceViewModel(ApplicationContext ctx, Connection conn, Dictionary<string, IVariable<string>> slice, string[] includedHierarchies = null, string[] excludedHierarchies = null, bool? hierarchiesShowNamedSets = null, bool? canUserEditHierarchy = null, bool? canUserAddRows = null, bool? canUserDeleteRows = null, bool? canUserPickRange = null, bool? rangeIsSingleSelect = true, bool canUserPickHierarchyRange = false)
        {
            this._ctx = ctx;
            this.Slice = new CubeSlice(slice);
            Setup(conn, includedHierarchies, excludedHierarchies,
                hierarchiesShowNamedSets,
                canUserEditHierarchy,
                canUserAddRows,
                canUserDeleteRows,
                canUserPickRange,
                rangeIsSingleSelect,
                canUserPickHierarchyRange);

        }


        //Construct from a CubeSlice Dictionary of Variable/Variable (sheet context)
        public CubeSliceViewModel(ApplicationContext ctx, Connection conn, Dictionary<IVariable<string>, IVariable<string>> slice, string[] includedHierarchies = null, string[] excludedHierarchies = null, bool? hierarchiesShowNamedSets = null, bool? canUserEditHierarchy = null, bool? canUserAddRows = null, bool? canUserDeleteRows = null, bool? canUserPickRange = null, bool? rangeIsSingleSelect = true, bool canUserPickHierarchyRange = false)
        {
            this._ctx = ctx;
            this.Slice = new CubeSlice(slice);
            Setup(conn, includedHierarchies, excludedHierarchies,
                hierarchiesShowNamedSets,
                canUserEditHierarchy,
                canUserAddRows,
                canUserDeleteRows,
                canUserPickRange,
                rangeIsSingleSelect,
                canUserPickHierarchyRange);
        }
        private void Setup(Connection conn, string[] includedHierarchies = null,
                                        string[] excludedHierarchies = null,
                                        bool? hierarchiesShowNamedSets = null,
                                        bool? canUserEditHierarchy = null,
                                        bool? canUserAddRows = null,
                                        bool? canUserDeleteRows = null,
                                        bool? canUserPickRange = null,
                                        bool? rangeIsSingleSelect = true,
                                        bool canUserPickHierarchyRange = false)
        {
            // Order matters here. The filters must be stored before SetConnection reads them, and
            // SetupProperties runs first so ConfigureNewHierarchySlice copies the final flags into
            // the rows built there.
            _includedHierarchies = includedHierarchies;
            // A null exclusion list becomes empty. A null inclusion list stays null, which tells
            // SetConnection to fetch the list from the connection.
            _excludedHierarchies = excludedHierarchies ?? new string[0];
            SetupProperties(hierarchiesShowNamedSets, canUserEditHierarchy, canUserAddRows,
                            canUserDeleteRows, canUserPickRange, rangeIsSingleSelect, canUserPickHierarchyRange);
            SetConnection(conn);

            PickConnection = new RelayCommand((_) => OnPickConnection());
        }

        private void SetupProperties(bool? hierarchiesShowNamedSets, bool? canUserEditHierarchy, bool? canUserAddRows,
                                          bool? canUserDeleteRows, bool? canUserPickRange, 
                                          bool? rangeIsSingleSelect, bool canUserPickHierarchyRange)
        {
            // A null argument keeps the field's default: for example, CanUserAddRows stays true
            // and CanUserPickRange stays false. CanUserPickHierarchyRange is not nullable, so it
            // is always assigned.
            if (hierarchiesShowNamedSets != null)
                this.HierarchiesShowNamedSets = hierarchiesShowNamedSets.Value;
            if (canUserEditHierarchy != null)
                this.CanUserEditHierarchy = canUserEditHierarchy.Value;
            if (canUserAddRows != null)
                this.CanUserAddRows = canUserAddRows.Value;
            if (canUserDeleteRows != null)
                this.CanUserDeleteRows = canUserDeleteRows.Value;
            if (canUserPickRange != null)
                this.CanUserPickRange = canUserPickRange.Value;
            if (rangeIsSingleSelect != null)
                this.RangeIsSingleSelect = rangeIsSingleSelect.Value;
            this.CanUserPickHierarchyRange = canUserPickHierarchyRange;
        }

        private void SetConnection(Connection conn)
        {
            // The property is set even when conn is null; the rows are then given a null
            // connection and the current inclusion list is left as it is.
            Connection = conn;
            if (conn != null && (_includedHierarchies == null || _includedHierarchiesFromConnection))
            {
                // Looked up again for each connection when the list was not supplied by the caller.
                _includedHierarchies = _ctx.DataEngine.GetHierarchies(conn).Select(d => d["HIERARCHY_UNIQUE_NAME"]).ToArray();
                _includedHierarchiesFromConnection = true;
            }
            // Clear raises a Reset notification that carries no OldItems. OnCollectionChanged
            // therefore removes no Slice entries here, and the loop below can rebuild every row
            // from them.
            Clear();
            foreach (var item in (Dictionary<IVariable<string>, IVariable<string>>)Slice)
            {
                // Each row gets its flags, hierarchy and member before Add. OnCollectionChanged
                // then finds Hierarchy already set and skips its own SetContext call, unless the
                // hierarchy could not be resolved and stayed empty.
                HierarchySliceViewModel vm = new HierarchySliceViewModel();
                ConfigureNewHierarchySlice(vm);
                vm.SetContext(conn, item.Key, item.Value, _includedHierarchies, _excludedHierarchies);
                Add(vm);
            }
        }

        /// <summary>
        /// Copies the container's current flags into one row, with RangeIsSingleSelect going
        /// straight to the row's member picker. Runs for rows built in SetConnection and again for
        /// every added row, including rows the view adds.
        /// </summary>
        private void ConfigureNewHierarchySlice(HierarchySliceViewModel hierSlice)
        {
            hierSlice.CanUserEditHierarchy = CanUserEditHierarchy;
            hierSlice.HierarchiesShowNamedSets = HierarchiesShowNamedSets;
            hierSlice.CanUserPickRange = CanUserPickRange;
            hierSlice.MemberPicker.IsSingleSelect = RangeIsSingleSelect;
        }
        #endregion CubeSliceViewModel Constructors

        #region Events


        // Connection changed event
        public event EventHandler ConnectionChanged ;

        // Notify the connection has changed
        private void OnConnectionChanged()
        {
            if (ConnectionChanged != null) ConnectionChanged(this, new EventArgs());
        }

        // Handle the pick connection command
        private void OnPickConnection()
        {
            // The dialog edits a view model wrapped around the current connection, and nothing
            // changes unless the dialog returns true.
            ConnectionViewModel newconn = new ConnectionViewModel(_ctx, Connection);

            if (FormExtensions.ShowDialog<IConnectionEditor>(f => f.SetConnection(newconn), null, null, null) == true)
            {
                // SetConnection rebuilds all rows from Slice against the new connection and
                // refreshes the inclusion list if that list came from a connection. The
                // description notice and the event follow, so listeners see the rebuilt rows.
                SetConnection(newconn.GetConnection() as TalmeVio.Data.Connection);
                OnPropertyChanged(new PropertyChangedEventArgs("ConnectionDescription"));
                OnConnectionChanged();
            }
        }
        #endregion Events
        #region Properties
        /// <summary>
        /// Gets the Connection for this Slice.
        /// </summary>
        public Connection Connection { get; private set; }

        /// <summary>
        /// Gets the CubeSlice for this Slice.
        /// </summary>
        public CubeSlice Slice { get; private set; }

        /// <summary>
        /// Wires rows as they enter or leave the collection, whether SetConnection adds them, the
        /// view adds them, or Item_Deleted removes them.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var newItem in e.NewItems.OfType<HierarchySliceViewModel>())
                {
                    ConfigureNewHierarchySlice(newItem);
                    // A new blank row, such as one added by the view, gets the connection and
                    // hierarchy filters with no hierarchy or member preselected.
                    if (string.IsNullOrEmpty(newItem.Hierarchy))
                        newItem.SetContext(Connection, default, default, _includedHierarchies, _excludedHierarchies);
                    newItem.MemberSelected += Item_MemberSelected;
                    newItem.HierarchyChanged += Item_HierarchyChanged;
                    newItem.Deleted += Item_Deleted;
                }
            }

            if (e.OldItems != null)
            {
                foreach (var oldItem in e.OldItems.OfType<HierarchySliceViewModel>())
                {
                    // Handlers are detached so that a removed row no longer writes into Slice.
                    oldItem.MemberSelected -= Item_MemberSelected;
                    oldItem.HierarchyChanged -= Item_HierarchyChanged;
                    oldItem.Deleted -= Item_Deleted;
                    // Removing a row drops its hierarchy from Slice. A row with no hierarchy yet
                    // never had an entry, so nothing is removed for it.
                    if (!string.IsNullOrEmpty(oldItem.Hierarchy) && Slice.ContainsKey(oldItem.Hierarchy))
                        RemoveSlice(oldItem.Hierarchy);
                }
            }
            // The base call comes last so that collection listeners see rows that are already
            // configured and wired.
            base.OnCollectionChanged(e);
        }

        private void RemoveSlice(string hierarchy)
        {
            Slice.Remove(hierarchy);
            if (_sliceNoRanges != null)
                _sliceNoRanges.Remove(hierarchy);
        }

        /// <summary>
        /// Adds the entry or overwrites it. The plain dictionary receives the variable's Value
        /// string, or null when the member is null.
        /// </summary>
        private void SetSlice(string hierarchy, IVariable<string> member)
        {
            Slice[hierarchy] = member;
            if (_sliceNoRanges != null)
                _sliceNoRanges[hierarchy] = member?.Value;
        }

        // The Description of the Connection
        public string ConnectionDescription
        {
            // Falls back to a resource text when there is no connection or when its ToString
            // returns null.
            get { return Connection?.ToString() ?? TalmeVio.Resources.TextResources.GetString("alertCubeSliceNoConnection"); }
        }
        
        // Flip FocusButton for reposition of move handles
        private void ToggleFocus()
        {
            // Setting it to false and then true, with a notification each time, makes bindings see
            // a change even when the value was already true.
            FocusButton = false;
            OnPropertyChanged(new PropertyChangedEventArgs("FocusButton"));
            FocusButton = true;
            OnPropertyChanged(new PropertyChangedEventArgs("FocusButton"));
        }
        
        /// <summary>
        /// Gets the FocusButton value.
        /// </summary>
        public bool FocusButton { get; private set; }
        
        // Hierarchy changed event
        private void Item_HierarchyChanged(object sender, EventArgs<Tuple<string, string>> e)
        {
            ToggleFocus();
            // Moves the member from the old key to the new one: for example, [Time] -> M becomes
            // [Product] -> M. If the old hierarchy had no entry, as with a new row before any
            // member is picked, Slice is left unchanged.
            if (!string.IsNullOrEmpty(e.Data.Item1) && Slice.ContainsKey(e.Data.Item1))
            {
                var member = Slice[e.Data.Item1];
                RemoveSlice(e.Data.Item1);
                SetSlice(e.Data.Item2, member);
            }
        }

        // Member changed event
        private void Item_MemberSelected(object sender, EventArgs e)
        {
            HierarchySliceViewModel hvm = sender as HierarchySliceViewModel;
            string hierarchy = hvm.HierarchyPicker.SelectedHierarchy;
            // A connected picker yields a structured selection: a range becomes a
            // StringRangeVariable, and otherwise the item's unique name is stored. Without a
            // connection, the picker's raw SelectedValue text is stored as is.
            if (hvm.MemberPicker.IsConnected)
            {
                TalmeVio.Data.ReportDefinition.MemberSelection sel = hvm.MemberPicker.GetMemberSelection();
                if (sel.Item is RangeSelectionItem)
                    SetSlice(hierarchy, new StringRangeVariable(((RangeSelectionItem)sel.Item).Range));
                else
                    SetSlice(hierarchy, new StringVariable(((OlapObject)sel.Item).UniqueName));
            }
            else
                SetSlice(hierarchy, new StringVariable(hvm.MemberPicker.SelectedValue));
        }

        // Delete handler for each HierarchySliceViewModel
        private void Item_Deleted(object sender, EventArgs e)
        {
            HierarchySliceViewModel hvm = sender as HierarchySliceViewModel;
            // Removing the row goes through OnCollectionChanged, which unhooks its handlers and
            // deletes its Slice entry.
            Remove(hvm);
        }
        
        // Property to control Connection, Bindable from the View
        public ICommand PickConnection { get; set; }
        
        // Hierarchy Edit enabled
        public bool CanUserEditHierarchy
        {
            get { return _canUserEditHierarchy; }
            // The new value is pushed to every existing row, unlike CanUserPickRange and
            // RangeIsSingleSelect, which reach rows only through ConfigureNewHierarchySlice.
            set { if (value != CanUserEditHierarchy)
                {
                    _canUserEditHierarchy = value;
                    foreach (var item in this)
                        item.CanUserEditHierarchy = CanUserEditHierarchy;
                    OnPropertyChanged(new PropertyChangedEventArgs("CanUserEditHierarchy"));
                }
            }
        }

        // Named Sets displayed
        public bool HierarchiesShowNamedSets
        {
            get { return _hierarchiesShowNamedSets; }
            // The new value is pushed to each existing row, so every row's member tree shows or
            // hides named sets the same way.
            set { if (value != HierarchiesShowNamedSets)
                {
                    _hierarchiesShowNamedSets = value;
                    foreach (var item in this)
                        item.HierarchiesShowNamedSets = HierarchiesShowNamedSets;
                    OnPropertyChanged(new PropertyChangedEventArgs("HierarchiesShowNamedSets"));
                }
            }
        }

        // Can User Add Rows 
        public bool CanUserAddRows
        {
            get { return _canUserAddRows; }
            set { if (value != CanUserAddRows)
                {
                    _canUserAddRows = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CanUserAddRows"));
                }
            }
        }

        // Can User Delete Rows
        public bool CanUserDeleteRows
        {
            get { return _canUserDeleteRows; }
            set { if (value != CanUserDeleteRows)
                {
                    _canUserDeleteRows = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CanUserDeleteRows"));
                }
            }
        }

        public bool CanUserResizeRows
        {
            get { return _canUserResizeRows; }
            set { if (value != CanUserResizeRows)
                {
                    _canUserResizeRows = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CanUserResizeRows"));
                }
            }
        }

        // Can User Pick Range or just single member
        public bool CanUserPickRange
        {
            get { return _canUserPickRange; }
            // Not pushed to existing rows; only rows configured after the change pick it up.
            set { if (value != CanUserPickRange)
                {
                    _canUserPickRange = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CanUserPickRange"));
                }
            }
        }

        public bool CanUserPickHierarchyRange { get; set; }
        public bool RangeIsSingleSelect
        {
            get { return _rangeIsSingleSelect; }
            set
            {
                // Not pushed to existing rows. Only rows configured afterwards pass it to their
                // member picker's IsSingleSelect.
                if (value != RangeIsSingleSelect)
                {
                    _rangeIsSingleSelect = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("RangeIsSingleSelect"));
                }
            }
        }
        #endregion
    }
}
