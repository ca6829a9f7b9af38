/*
 * Builds a three-level BigQuery explorer tree with datasets at the top, their tables beneath them,
 * and each table's columns below that. The top-level view model loads datasets on a worker thread
 * through DataEngine.GetDataSets and keeps only the result of the latest load. Each lower node
 * fetches its children on request from DataEngine, using the string dictionaries that the engine
 * returns, keyed by GBQ_ names, as both identity and caption. The top-level model also turns a
 * dropped table or column into the text inserted into the query.
 */
using TalmeVio.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// The BigQuery specific model class.  
    /// </summary>
    public class BigQueryViewModel : SimpleQueryViewModel<BigQueryDatasetViewModel>
    {
        #region Constructors
        /// <summary>
        /// Default constructor - for designers
        /// </summary>
        public BigQueryViewModel()
        {
        }

        /// <summary>
        /// Hands the context to the base view model, which uses it to supply DataEngine and Context
        /// to the methods below.
        /// </summary>
        public BigQueryViewModel(ApplicationContext ctx) : base(ctx)
        {
        }
        #endregion

        /// <summary>
        /// A table in the same project as the connection's Database gets its short query name, and
        /// any other table gets its project-qualified name. For example, with Database "p1", a
        /// table whose GBQ_TABLE_PROJECT_ID is "p1" yields GBQ_TABLE_QUERY_NAME, and one with "p2"
        /// yields GBQ_TABLE_QUERY_NAME_WITH_PROJECT. A column yields its Name, and anything else
        /// yields null.
        /// </summary>
        protected override string GetObjectQueryText(object vm)
        {
            if (vm is BigQueryTableViewModel table)
            {
                // The comparison is ordinal and case-sensitive, and the dictionary indexer throws
                // KeyNotFoundException if the table metadata lacks the key.
                if (table.Metadata["GBQ_TABLE_PROJECT_ID"] ==
                    this.Query.RelationalConnection.Database)
                {
                    return table.Metadata["GBQ_TABLE_QUERY_NAME"];
                }
                else
                {
                    return table.Metadata["GBQ_TABLE_QUERY_NAME_WITH_PROJECT"];
                }
            }
            if (vm is BigQueryColumnViewModel column)
            {
                return column.Name;
            }
            return null;
        }

        protected override void UpdateTopLevelTreeItems()
        {
            // The returned task is not awaited, so this override returns before loading finishes
            // and Datasets is assigned later.
            this.UpdateDatasets();
        }

        public override ObservableCollection<BigQueryDatasetViewModel> TreeItems => this.Datasets;

        #region Properties
        public ObservableCollection<BigQueryDatasetViewModel> Datasets
        {
            get
            {
                return this._datasets;
            }

            set
            {
                // TreeItems reads Datasets, so both notifications are raised and bindings on
                // either one refresh.
                if (this._datasets != value)
                {
                    this._datasets = value;
                    this.OnPropertyChanged(nameof(this.Datasets));
                    this.OnPropertyChanged(nameof(this.TreeItems));
                }
            }
        }
        private ObservableCollection<BigQueryDatasetViewModel> _datasets;
        /// <summary>
        /// Incremented by each UpdateDatasets call so that a result can be matched to the call that
        /// started it.
        /// </summary>
        private int _datasetsLoadId;
        #endregion

        #region Methods
        private async Task UpdateDatasets()
        {
            // Each call takes a new id. If call 1 (id 1) finishes after call 2 (id 2), the check
            // below compares 1 with 2 and discards the older list.
            var loadId = ++_datasetsLoadId;
            var query = this.Query;
            // Clear the existing list
            if (query == null)
            {
                // Clearing happens at once, and because the id was already bumped, any load still
                // running is discarded when it completes.
                this.Datasets = null;
                return;
            }

            // Get a fresh list
            var datasets = await Task.Factory.StartNew(() =>
            {
                // Both the query and the view-model construction run on the thread pool. The await
                // then resumes on the caller's context, so Datasets is set there.
                var list = new ObservableCollection<BigQueryDatasetViewModel>(this.DataEngine.GetDataSets(query.RelationalConnection)
                    .Select(x => new BigQueryDatasetViewModel(this.Context, query, x)));
                return list;
            }); ;
            // Only the most recent call publishes its list.
            if (loadId == _datasetsLoadId)
                this.Datasets = datasets;
        }
        #endregion

        protected override bool IsAllowableDrop(object dataContext, object subContext)
        {
            // Only tables and columns may be dropped, and dataContext plays no part in the
            // decision.
            return subContext is BigQueryTableViewModel || subContext is BigQueryColumnViewModel;
        }
    }

    /// <summary>
    /// A model class representing a BIGQUERY database within the datasource view
    /// </summary>
    public class BigQueryDatasetViewModel : ListItemWithChildrenViewModelBase, IDatabaseViewModel
    {
        #region Properties
        /// <summary>
        /// Where the relevant metadata for this object is stored, by default:
        /// GBQ_DATASET_NAME
        /// GBQ_DATASET_ID
        /// GBQ_DESCRIPTION
        /// CREATIONTIME
        /// LASTMODIFIEDTIME
        /// </summary>
        public Dictionary<string, string> Metadata => this._dict;
        #endregion
        #region Private fields
        private readonly SqlQuery _query;
        private readonly Dictionary<string, string> _dict;
        #endregion

        #region Constructors
        /// <summary>
        /// The dataset ID becomes the node's id and its name the caption. A missing key throws
        /// KeyNotFoundException before the base constructor runs.
        /// </summary>
        internal BigQueryDatasetViewModel(ApplicationContext ctx, SqlQuery query, Dictionary<string, string> dict) :
            base(ctx, dict["GBQ_DATASET_ID"], dict["GBQ_DATASET_NAME"], true)
        {
            this._query = query;
            this._dict = dict;
        }
        #endregion

        #region Methods
        internal override IEnumerable<ListItemViewModelBase> GetChildren()
        {
            // With no query or connection, the result is null rather than an empty list.
            if (this._query?.RelationalConnection == null)
            {
                return null;
            }

            // The query lists the tables of every dataset of the project; only this dataset's own are
            // its children (a table's dataset ID is the dataset's short name).
            return new List<ListItemViewModelBase>(this.DataEngine.GetTables(this._query)
                .Where(x => x["GBQ_TABLE_DATASET_ID"] == this._dict["GBQ_DATASET_NAME"])
                .Select(x => new BigQueryTableViewModel(this.Context, this._query, x)));
        }
        #endregion
    }

    /// <summary>
    /// A model class representing a BIGQUERY table or view within the datasource view
    /// </summary>
    public class BigQueryTableViewModel : ListItemWithChildrenViewModelBase, ITableViewModel
    {
        #region Properties
        /// <summary>
        /// Where the relevant metadata for this object is stored, by default:
        /// GBQ_TABLE_NAME
        /// GBQ_TABLE_ID
        /// GBQ_TABLE_PROJECT_ID
        /// GBQ_TABLE_DATASET_ID
        /// GBQ_TABLE_DESCRIPTION
        /// </summary>
        public Dictionary<string, string> Metadata => this._dict;
        #endregion
        #region Private fields
        private readonly SqlQuery _query;
        private readonly Dictionary<string, string> _dict;
        #endregion

        #region Constructors
        /// <summary>
        /// The table ID becomes the node's id and the table name the caption, and a missing key
        /// throws KeyNotFoundException.
        /// </summary>
        internal BigQueryTableViewModel(ApplicationContext ctx, SqlQuery query, Dictionary<string, string> dict) :
            base(ctx, dict["GBQ_TABLE_ID"], dict["GBQ_TABLE_NAME"], true)
        {
            this._query = query;
            this._dict = dict;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Reads GBQ_TABLE_TYPE, a key the list above omits; the property throws if the key is
        /// absent, and it is true only for exactly "VIEW".
        /// </summary>
        public bool IsView => this._dict["GBQ_TABLE_TYPE"] == "VIEW";
        #endregion

        #region Methods
        internal override IEnumerable<ListItemViewModelBase> GetChildren()
        {
            if (this._query?.RelationalConnection == null)
            {
                return null;
            }

            // Builds a new SqlQuery on the same connection and always names the table with its
            // project-qualified name, whatever project the connection's Database refers to.
            var tq = new TableQuery(new TalmeVio.Data.Relational.SqlQuery(this._query.RelationalConnection, null), this.Metadata["GBQ_TABLE_QUERY_NAME_WITH_PROJECT"]);
            // Each column's FieldName becomes the child's id and its Caption the displayed text.
            return new List<ListItemViewModelBase>(this.DataEngine.GetColumns(tq).
                Select(x => new BigQueryColumnViewModel(this.Context, x.FieldName, x.Caption)));
        }
        #endregion
    }

    /// <summary>
    /// A model class representing a BIGQUERY column within the datasource view
    /// </summary>
    public class BigQueryColumnViewModel : ListItemViewModelBase, IColumnViewModel
    {
        /// <summary>
        /// A leaf node with no children of its own.
        /// </summary>
        public BigQueryColumnViewModel(ApplicationContext ctx, string id, string caption) : base(ctx, id, caption)
        {
        }
    }
}
