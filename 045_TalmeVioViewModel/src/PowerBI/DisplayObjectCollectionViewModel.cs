/*
 * Shared base of the report and dashboard/tile pickers. It holds the access token, the workbook's
 * connections and their tables, and editable copies of the filters and outputs of the picked
 * display object. Init runs from both constructors: it lists the connections whose type
 * IsPowerProduct, selects the first one, which loads its tables, and creates an empty Tile whose
 * filter and output collections serve as the edit lists. Subclasses supply DisplayObjectVm and
 * load their lists in AccessTokenSet. SetDisplayObject copies a picked object's entries into the
 * edit lists. AcceptEdit commits them and writes back only complete ones.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.PowerBI
{
    public abstract partial class DisplayObjectCollectionViewModel : ViewModelBase
    {
        bool _showDisplayObjectPicker;
        ObservableCollection<ConnectionViewModelBase> _connections;
        ObservableCollectionEx<TableViewModel> _tables;
        Connection _connection;
        /// <summary>
        /// Used by ReportsViewModel to build its request address.
        /// </summary>
        protected const string baseUri = "https://api.powerbi.com/v1.0/myorg";
        string _accessToken;
        /// <summary>
        /// Called by the AccessToken setter each time the token takes a new value. Subclasses fetch
        /// their lists here.
        /// </summary>
        protected abstract void AccessTokenSet();
        TileViewModel _dummyTileForParameters; // Temporary class for Filter and Output lists for dashboards or reports
        FilterViewModel _selectedFilter;
        OutputViewModel _selectedOutput;
        /// <summary>
        /// Subclasses return the view model that is currently picked, or null when nothing is
        /// picked.
        /// </summary>
        protected abstract DisplayObjectViewModel DisplayObjectVm { get; }

        public DisplayObjectCollectionViewModel() : base()
        {
            Init();
        }

        public DisplayObjectCollectionViewModel(ApplicationContext ctx) : base(ctx)
        {
            Init();
        }

        public ICommand AddFilter { get; private set; }
        public ICommand AddOutput { get; private set; }

        /// <summary>
        /// Runs inside the base constructors, so an override executes before the subclass
        /// constructor body.
        /// </summary>
        protected virtual void Init()
        {
            // True by default. Subclasses select their first loaded item automatically only while
            // this is true.
            ShowDisplayObjectPicker = true;
            // Both commands stay disabled while no connection is selected.
            AddFilter = new RelayCommand(_ => { OnAddFilter(); }, _ => Connection != null);
            AddOutput = new RelayCommand(_ => { OnAddOutput(); }, _ => Connection != null);
            // Keeps only connections whose type IsPowerProduct and wraps each one in a
            // MultiDimensionalConnectionViewModel.
            Connections = new ObservableCollection<ConnectionViewModelBase>(Workbook.Connections.Where(c => c.Type.IsPowerProduct()).Select(c=> new MultiDimensionalConnectionViewModel(Context, c)));
            // Selecting the first connection loads its tables. With no matching connection this
            // passes null, which the setter ignores, so Tables stays null.
            Connection = Connections.FirstOrDefault();

            // This tile is never shown. Its Filters and Outputs are the collections returned by
            // DummyFilters and DummyOutputs.
            Tile tile = new Tile();
            _dummyTileForParameters = new TileViewModel(Context, tile);
        }


        public bool ShowDisplayObjectPicker
        {
            get
            {
                return _showDisplayObjectPicker;
            }
            set
            {
                if (ShowDisplayObjectPicker != value)
                {
                    _showDisplayObjectPicker = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<ConnectionViewModelBase> Connections
        {
            get
            {
                return _connections;
            }
            set
            {
                if (value != Connections)
                {
                    _connections = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollectionEx<TableViewModel> Tables
        {
            get
            {
                return _tables;
            }
            set
            {
                if (value != Tables)
                {
                    // The handler moves from the old collection to the new one, so only the
                    // current tables feed SelectedFilter.
                    if(Tables != null)
                    {
                        Tables.ItemPropertyChanged -= Tables_ItemPropertyChanged;
                    }

                    _tables = value;

                    if (Tables != null)
                    {
                        Tables.ItemPropertyChanged += Tables_ItemPropertyChanged;
                    }
                    

                    OnPropertyChanged();
                }
            }
        }

        private void Tables_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A column picked in any table goes to the selected filter. Outputs are not updated
            // this way. A table whose selection clears (null) leaves the filter's column alone.
            if (e.PropertyName == nameof(TableViewModel.SelectedColumn))
            {
                // A sender that is not a TableViewModel gives null, and nothing changes.
                var column = (sender as TableViewModel)?.SelectedColumn;
                if (SelectedFilter != null && column != null)
                {
                    SelectedFilter.Column = column;
                }
            }
        }

        public ConnectionViewModelBase Connection
        {
            get
            {
                // Matches the stored connection model by reference and by Id. If Connections has
                // been replaced with other instances, this returns null.
                return Connections.FirstOrDefault(c => (Connection)c.Connection == _connection && ((Connection)c.Connection).Id == _connection.Id);
            }
            set
            {
                // A null value is ignored, and the previous connection and tables are kept.
                if (value != null)
                {
                    _connection = value.Connection as Connection;

                    if (_connection != null)
                    {
                        // Tables are ordered by caption, ignoring case in the current culture, and
                        // each is wrapped together with its connection.
                        var tables = DataEngine.GetTables(_connection).OrderBy(t => t["XL3_TABLE_CAPTION"], StringComparer.CurrentCultureIgnoreCase);
                        Tables = new ObservableCollectionEx<TableViewModel>(tables.Select(t => new TableViewModel(Context, _connection, t)));
                    }
                }
            }
        }

        /// <summary>
        /// Access Token is needed to authenticate for api calls
        /// </summary>
        public string AccessToken
        {
            get 
            { 
                return _accessToken; 
            }
            set 
            { 
                if(_accessToken != value)
                {
                    _accessToken = value;
                    // Called synchronously. Async overrides hand control back at their first
                    // await.
                    AccessTokenSet();
                }
            }
        }

        /// <summary>
        /// Items go in as Filter models and are enumerated as FilterViewModel. WrappedCollection
        /// gives back the models.
        /// </summary>
        public SyncedSerialisableObservableCollection<Model.PowerBI.Filter, FilterViewModel> DummyFilters
        {
            get
            {
                return _dummyTileForParameters.Filters;
            }
        }

        public SyncedSerialisableObservableCollection<Model.PowerBI.Output, OutputViewModel> DummyOutputs
        {
            get
            {
                return _dummyTileForParameters.Outputs;
            }
        }

        /// <summary>
        /// Cancelling the picker, or picking something other than a column, adds nothing. A new
        /// filter has no value, so AcceptEdit drops it unless a value is set first.
        /// </summary>
        private void OnAddFilter()
        {
            Column column = GetTableColumn();

            if(column == null)
            {
                return;
            }

            DummyFilters.Add(new Model.PowerBI.Filter() { Column = column });
        }

        private void OnAddOutput()
        {
            Column column = GetTableColumn();

            if (column == null)
            {
                return;
            }

            DummyOutputs.Add(new Model.PowerBI.Output() { Column = column });
        }

        /// <summary>
        /// Displays showdialog for tabularpicker to choose column to match for filter
        /// </summary>
        private Column GetTableColumn()
        {
            object selection = null;
            // The picker receives the selected connection's model before it is shown. Both
            // commands require a connection, so Connection is set whenever this runs from them.
            FormExtensions.ShowDialog<ITabularObjectPicker>(f => { f.Connection = Connection.Connection as Connection; }, f => { selection = f.SelectedObject; });
            // Only a ColumnViewModel counts. Any other selection returns null.
            if (selection is ColumnViewModel cvm)
            {
                return cvm.Column;
            }
            return null;
        }

        public FilterViewModel SelectedFilter
        {
            get
            {
                return _selectedFilter;
            }
            set
            {
                if (value != SelectedFilter)
                {
                    _selectedFilter = value;
                    OnPropertyChanged();
                }
            }
        }

        public OutputViewModel SelectedOutput
        {
            get
            {
                return _selectedOutput;
            }
            set
            {
                if (value != SelectedOutput)
                {
                    _selectedOutput = value;
                    OnPropertyChanged();
                }
            }
        }

        protected DisplayObject DisplayObject
        {
            get
            {
                // Null while nothing is picked, in which case AcceptEdit writes nothing back.
                return DisplayObjectVm?.DisplayObject;
            }
        }

        /// <summary>
        /// Starts the edit of a newly picked report, dashboard or tile from its own filters and
        /// outputs; AcceptEdit writes the edited lists back to it.
        /// </summary>
        protected void SetDisplayObject(DisplayObject obj)
        {
            // Clearing first stops a previously picked object's entries from carrying over. A null
            // obj leaves both lists empty.
            DummyFilters.Clear();
            DummyOutputs.Clear();
            if (obj != null)
            {
                DummyFilters.AddRange(obj.Filters);
                DummyOutputs.AddRange(obj.Outputs);
            }
        }

        public override void AcceptEdit()
        {
            if (DisplayObject != null)
            {
                // Each entry's AcceptEdit first copies its column and range into its model, so the
                // checks below see the edited values.
                foreach (FilterViewModel f in DummyFilters)
                {
                    f.AcceptEdit();
                }

                foreach (OutputViewModel o in DummyOutputs)
                {
                    o.AcceptEdit();
                }

                // The lists are replaced, not merged. Example: three edited filters, one without a
                // value, leave the object with two filters.
                DisplayObject.Filters.Clear();
                DisplayObject.Filters.AddRange(DummyFilters.WrappedCollection.Where(f => IsValid(f)));

                DisplayObject.Outputs.Clear();
                DisplayObject.Outputs.AddRange(DummyOutputs.WrappedCollection.Where(o => IsValid(o)));
            }
            base.AcceptEdit();
        }

        public override void CancelEdit()
        {
            // DisplayObjectVm is null when nothing is picked, and then only the base cancel runs.
            DisplayObjectVm?.CancelEdit();
            base.CancelEdit();
        }

        private bool IsValid(Model.PowerBI.Filter filt)
        {
            // A filter is complete when it has a table name, a column name and a value. Column
            // itself must be set, as the view models ensure.
            return !filt.Column.TableName.IsNullOrEmpty() && !filt.Column.ColumnName.IsNullOrEmpty() && filt.Value != null;
        }

        private bool IsValid(Model.PowerBI.Output output)
        {
            // Same rule as for filters, with Range in place of Value.
            return !output.Column.TableName.IsNullOrEmpty() && !output.Column.ColumnName.IsNullOrEmpty() && output.Range != null;
        }
    }
}
