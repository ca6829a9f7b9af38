/*
 * View models for a data mashup: one lets the user tick which connections feed a mashup, one holds
 * a row per connection for choosing a query, and one backs each of those rows. On accept, the
 * ticked connection names are written as a comma-separated list into the edited connection's
 * XL3_MASHUPCONNECTIONS property. The picker's OK stays disabled until every row has a query. Its
 * accept then appends one joined query per row, in the current list order, to the table's
 * JoinedQuery. Each row opens the query editor dialog and can move itself up or down in the
 * picker's list, so the user controls the join order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class DataMashupConnectionViewModel : ViewModelBase
    {
        private ConnectionCollectionViewModel _connectionsvm;

        public DataMashupConnectionViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            // Starts empty; it is filled only by SetConnectionCollection.
            this.Connections = new ObservableCollection<ListItemViewModelBase>();
        }

        public ConnectionViewModelBase Connection { get; internal set; }

        public ObservableCollection<ListItemViewModelBase> Connections { get; private set; }

        /// <summary>
        /// Only selected items are kept, in list order; for example, ticked items named A and B
        /// store "A,B". With no connection set, the property is not written, but the base accept
        /// still runs.
        /// </summary>
        public override void AcceptEdit()
        {
            if (Connection != null)
            {
                Connection.Properties["XL3_MASHUPCONNECTIONS"] = (
                    from c in Connections where c.IsSelected select c.Name
                ).Join(",");
            }
            base.AcceptEdit();
        }

        /// <summary>
        /// True only with more than one connection. If the collection or its list is null, the
        /// lifted comparison yields false.
        /// </summary>
        public bool HasConnections => _connectionsvm?.Connections?.Count > 1;

        /// <summary>
        /// Replaces all items on each call, ordered by connection ID, and builds each item from the
        /// ID text and the connection's display text. Then it raises HasConnections, which reads
        /// the newly stored collection.
        /// </summary>
        public void SetConnectionCollection(ConnectionCollectionViewModel collectionvm)
        {
            _connectionsvm = collectionvm;
            Connections.Clear();
            Connections.AddRange(from c in collectionvm.Connections orderby c.ConnectionID select new ListItemViewModelBase(_ctx, c.ConnectionID?.ToString(), c.ToString()));
            OnPropertyChanged("HasConnections");
        }
    }

    public class DataMashupQueryPickerViewModel : SerialisableObjectViewModelBase
    {
        private Table _table;

        public override string HelpUrl
        {
            get
            {
                return "https://help.example/data-mashup";
            }
        }

        public DataMashupQueryPickerViewModel(ApplicationContext ctx, List<IConnection> connections, Table table)
            : base(ctx)
        {
            // The table is both the object being edited and the target whose JoinedQuery receives
            // the chosen queries on accept.
            EditingObject = _table = table;
            Connections = new ObservableCollection<DataMashupConnectionItemViewModel>(
                from c in connections select new DataMashupConnectionItemViewModel(ctx, this, c, table)
            );

            OK = new RelayCommand(_ => AcceptEdit(), _ => IsOkEnabled());
        }

        /// <summary>
        /// True when no row is missing a query, so an empty connection list also enables OK.
        /// </summary>
        bool IsOkEnabled() => !Connections.Any(c => !c.IsQueryDefined);

        public ObservableCollection<DataMashupConnectionItemViewModel> Connections { get; private set; }

        public override void CancelEdit()
        {
        }

        /// <summary>
        /// Adds to the existing query list without clearing it, so each accept appends one entry
        /// per row.
        /// </summary>
        public override void AcceptEdit()
        {
            JoinedQuery jq = _table.Query as JoinedQuery;
            foreach (DataMashupConnectionItemViewModel conn in Connections)
            {
                JoinedQuery.QueryWithJoin qwj = new JoinedQuery.QueryWithJoin(conn.Query);
                jq.Queries.Add(qwj);
            }

            base.AcceptEdit();
        }
    }

    public class DataMashupConnectionItemViewModel : ViewModelBase
    {
        private readonly DataMashupQueryPickerViewModel _parent;
        private readonly IConnection _conn;
        private readonly Table _table;
        private ITableQuery _query;
        private bool _isQueryDefined;

        public DataMashupConnectionItemViewModel(ApplicationContext ctx, DataMashupQueryPickerViewModel parent, IConnection conn, Table table)
            : base(ctx)
        {
            _parent = parent;
            _conn = conn;
            _table = table;
            _isQueryDefined = false;

            EditQuery = new RelayCommand(_ => OnEditQuery());
            MovePrev = new RelayCommand(_ => OnMovePrev());
            MoveFwd = new RelayCommand(_ => OnMoveFwd());
        }

        /// <summary>
        /// The connection caption, followed by the range address when the chosen query is
        /// range-based; an invalid or missing range shows as "#REF!".
        /// </summary>
        public string Name
        {
            get
            {
                string name = ObjectDescriptionHelper.GetConnectionCaption(_conn);
                if (Query is IRangeContainer rc)
                { 
                    Range range = rc.Range;
                    name += (range != null && range.IsValid) ? range.GetAddress(true, true, true) : "#REF!";
                }
                
                return name;
            }
        }

        public ITableQuery Query => _query;

        /// <summary>
        /// Type filter for the query editor that hides the Report and TabularReport types and
        /// allows every other type.
        /// </summary>
        private bool GridOnly(System.Type type)
        {
            return type != typeof(TalmeVio.Data.ReportDefinition.Report) && type != typeof(TalmeVio.Data.TabularDefinition.TabularReport);
        }

        /// <summary>
        /// The query is captured from the dialog callback. The stored query, IsQueryDefined and
        /// Name change only when a non-null query comes back, so an earlier choice survives a
        /// dialog that returns none.
        /// </summary>
        private void OnEditQuery()
        {
            ITableQuery query = null;
            FormExtensions.ShowDialog<IQueryEditor>(editor =>
            {
                editor.TableGuid = _table.Guid;
                editor.Connection = _conn;
                // The grid-only filter is applied only to Data.Connection instances; other
                // connection kinds see every query type.
                if (_conn is TalmeVio.Data.Connection)
                {
                    editor.TypeFilter = GridOnly;
                }
            }, qe => { query = qe.Query; }, null, null);
               
            if (query != null)
            {
                _query = query;
                IsQueryDefined = true;
                OnPropertyChanged("Name");
            }
        }

        public ICommand EditQuery { get; set; }

        public bool IsQueryDefined
        {
            get { return _isQueryDefined; }
            set
            {
                if (_isQueryDefined != value)
                {
                    _isQueryDefined = value;
                    OnPropertyChanged("IsQueryDefined");
                }
            }
        }

        /// <summary>
        /// Both flags come from the item's current position in the parent list, so they change
        /// whenever any item moves.
        /// </summary>
        public bool CanMovePrev => _parent.Connections.IndexOf(this) > 0;

        public bool CanMoveFwd => _parent.Connections.IndexOf(this) < (_parent.Connections.Count - 1);

        public ICommand MovePrev { get; private set; }

        public ICommand MoveFwd { get; private set; }

        private void OnMovePrev()
        {
            OnMove(-1);
        }

        private void OnMoveFwd()
        {
            OnMove(1);
        }

        /// <summary>
        /// Removes the item, then reinserts it one place over; for example, in a three-item list,
        /// moving index 2 by -1 puts it at index 1. Every item's move flags are then raised,
        /// because the neighbours' positions change too.
        /// </summary>
        private void OnMove(int direction)
        {
            int idx = _parent.Connections.IndexOf(this);
            _parent.Connections.RemoveAt(idx);
            _parent.Connections.Insert(idx + direction, this);
            foreach (DataMashupConnectionItemViewModel conn in _parent.Connections)
            {
                conn.OnPropertyChanged("CanMovePrev");
                conn.OnPropertyChanged("CanMoveFwd");
            }
        }
    }
}
