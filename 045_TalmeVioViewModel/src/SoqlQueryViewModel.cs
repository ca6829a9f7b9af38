/*
 * Builds the browsable schema tree for a SOQL-style query: SoqlQueryViewModel loads one table node
 * per dictionary returned by DataEngine.GetTables, and each table node lists its columns on
 * request through the query's relational connection. GetObjectQueryText turns a node into query
 * text: a table gives its name, a column gives "table.column". The table list is loaded on a
 * background task, and a counter discards results from loads that a later load has superseded.
 */
using TalmeVio.Data;
using TalmeVio.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.ObjectModel;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel
{
	public class SoqlQueryViewModel : SimpleQueryViewModel<SoqlQueryTableViewModel>
	{
        ObservableCollection<SoqlQueryTableViewModel> _tables;
        /// <summary>
        /// Incremented by every UpdateTables call, so only the latest load may publish its result.
        /// </summary>
        private int _tablesLoadId;

        public SoqlQueryViewModel() { }
        public SoqlQueryViewModel(ApplicationContext ctx) : base(ctx) { }

        /// <summary>
        /// Any other node type yields null.
        /// </summary>
        protected override string GetObjectQueryText(object vm)
        {
            if (vm is SoqlQueryTableViewModel tvm)
            {
                return tvm.Name;
            }
            else if (vm is SoqlQueryColumnViewModel cvm)
            {
                return cvm.QueryName;
            }
            return null;
        }

        protected override void UpdateTopLevelTreeItems()
        {
            UpdateTables();
        }

        public override ObservableCollection<SoqlQueryTableViewModel> TreeItems
        {
            get { return Tables; }
        }

        /// <summary>
        /// Raises TreeItems as well, because TreeItems is only an alias for this collection.
        /// </summary>
        public ObservableCollection<SoqlQueryTableViewModel> Tables
        {
            get { return _tables; }
            set
            {
                if (_tables != value)
                {
                    _tables = value;
                    OnPropertyChanged(nameof(Tables));
                    OnPropertyChanged(nameof(TreeItems));
                }
            }
        }

        /// <summary>
        /// The current Query is captured before the await so the background work uses one query
        /// throughout. Example: calls 1 and 2 start in turn and set the counter to 2; when call 1
        /// finishes it sees 1 ≠ 2 and drops its tables.
        /// </summary>
        private async Task UpdateTables()
        {
            var loadId = ++_tablesLoadId;
            var query = Query;
            if (query == null)
                Tables = null;
            else
            {
                var tables = await Task.Factory.StartNew(() => new ObservableCollection<SoqlQueryTableViewModel>(DataEngine.GetTables(query).Select(d => new SoqlQueryTableViewModel(Context, query, d))));
                if (loadId == _tablesLoadId)
                    Tables = tables;
            }
        }

        /// <summary>
        /// Only table and column nodes may be dropped.
        /// </summary>
        protected override bool IsAllowableDrop(object dataContext, object subContext)
        {
            return subContext is SoqlQueryTableViewModel || subContext is SoqlQueryColumnViewModel;
        }
    }

    public class SoqlQueryTableViewModel : ListItemWithChildrenViewModelBase, ITableViewModel
    {
        private readonly SqlQuery _query;
        private readonly Dictionary<string, string> _dict;

        public Dictionary<string, string> Metadata { get { return _dict; } }

        /// <summary>
        /// The id and the caption are both taken from the same dictionary entry, which must be
        /// present or the indexer throws.
        /// </summary>
        internal SoqlQueryTableViewModel(ApplicationContext ctx, SqlQuery query, Dictionary<string, string> dict)
            : base(ctx, dict["XL3_TABLE_NAME"], dict["XL3_TABLE_NAME"], true)
        {
            _query = query;
            _dict = dict;
        }

        /// <summary>
        /// Returns null when there is no relational connection. Otherwise it queries the columns of
        /// the table with this node's Name, and each column uses its FieldName as both id and
        /// caption.
        /// </summary>
        internal override IEnumerable<ListItemViewModelBase> GetChildren()
        {
            if (_query?.RelationalConnection == null)
                return null;

            var relational = new SqlQuery(_query.RelationalConnection, null);

            var tbl = new TableQuery(relational, Name);
            return new List<ListItemViewModelBase>(from d in DataEngine.GetColumns(tbl)
                                                   select new SoqlQueryColumnViewModel(Context, d.FieldName, d.FieldName, Name));
        }

        public bool IsView { get { return false; } }
    }

    public class SoqlQueryColumnViewModel : ListItemViewModelBase, IColumnViewModel
    {
        string _tableName;

        public SoqlQueryColumnViewModel(ApplicationContext ctx, string id, string caption, string tableName)
            : base(ctx, id, caption)
        {
            _tableName = tableName;
        }

        /// <summary>
        /// For example, table Orders and column Total give "Orders.Total".
        /// </summary>
        public string QueryName { get { return _tableName + "." + Name; } }
    }

}
