using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Edits a SQL query: its text, its parameters and, for a Lordanor relational connection, the
    /// data source it runs against. The query is edited in place.
    /// </summary>
    public class QueryEditorViewModel : SerialisableObjectViewModelBase
    {
        private List<string> _datasources;
        private bool _isConnectedToMetadata = true;
        private bool _sqlTextChanged;

        public QueryEditorViewModel(ApplicationContext ctx, SqlQuery query, TalmeVio.Data.RelationalConnection conn) : base(ctx)
        {
            if (query.RelationalConnection == null)
                query.RelationalConnection = conn;
            EditingObject = query;
            RelationalConnection = new RelationalConnectionViewModel(ctx, conn ?? query.RelationalConnection);
            Parameters = new QueryParameterCollectionViewModel(ctx, query);
        }

        public SqlQuery Query => (SqlQuery)EditingObject;

        public ConnectionViewModelBase RelationalConnection { get; private set; }

        public RelationalConnectionType Type => ((TalmeVio.Data.RelationalConnection)RelationalConnection.Connection).Type;

        public QueryParameterCollectionViewModel Parameters { get; private set; }

        public string SQL
        {
            get { return Query.CommandText; }
            set { if (Query.CommandText != value) { Query.CommandText = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Takes the parameter names found in the final SQL text into the query.
        /// </summary>
        public void AcceptParameters(IEnumerable<string> parameters, string sql)
        {
            Parameters.Update(parameters, sql);
        }

        /// <summary>
        /// The relational data sources of a Lordanor connection.
        /// </summary>
        public List<string> Datasources
        {
            get { return _datasources; }
            set { _datasources = value; OnPropertyChanged(); }
        }

        public string SelectedDatasource
        {
            get { return Query.Datasource; }
            set { if (Query.Datasource != value) { Query.Datasource = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// While true the editor reads the connection's tables and columns to help with the query.
        /// </summary>
        public bool IsConnectedToMetadata
        {
            get { return _isConnectedToMetadata; }
            set { if (_isConnectedToMetadata != value) { _isConnectedToMetadata = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// True once the SQL text has been typed in since it was last loaded.
        /// </summary>
        public bool SQLTextChanged
        {
            get { return _sqlTextChanged; }
            set { if (_sqlTextChanged != value) { _sqlTextChanged = value; OnPropertyChanged(); } }
        }
    }
}
