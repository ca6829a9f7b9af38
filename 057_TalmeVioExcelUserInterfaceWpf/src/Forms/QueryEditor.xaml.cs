/*
 * Dialog for creating or editing a table query. Relational connections of supported types open a
 * visual query builder paired with a SQL text editor, and every other case is delegated to UI hook
 * events. ShowDialog decides which route to take, resolving the query's relational connection
 * first and restoring it afterwards. When the builder route is taken, OnContentRendered loads
 * providers and SQL once the window has been drawn. From then on, view-model property changes, key
 * presses, focus loss, drops and datasource selection keep the builder, the text editor and the
 * view model's parameter list in step until OnClosed copies the results back.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ActiveQueryBuilder.Core;
using ActiveQueryBuilder.View;
using ActiveQueryBuilder.View.WPF;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Lordanor;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Sql;
using TalmeVio.Data.Sql.Lordanor;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using DataAccessor = TalmeVio.Data.Sql.DataAccessor;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for QueryEditor.xaml
    /// </summary>
    public partial class QueryEditor : Window, IQueryEditor
    {
        private ApplicationContext _ctx;
        private SqlQueryController _sqlController;
        private MetadataStructureProvider _metastructure;

        public QueryEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            // The editor font comes from the service provider under the "FixedWidthFont" key.
            textEditor.SetFont(ServiceProvider.Current.GetInstance<System.Drawing.Font>("FixedWidthFont"));
            // The handler is attached before any view model is installed, so each view model later
            // set as DataContext has its PropertyChanged wired to this window.
            DataContextChanged += QueryEditor_DataContextChanged;
            _ctx = ctx;
            _sqlController = new SqlQueryController((ITalmeVioLogger)_ctx.Logger, _ctx.Settings);
            WindowBase.InitialiseWindow(this, this.ViewModel);
        }

        private void QueryEditor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the current view model should drive the builder, so the handler is removed from
            // the old one before it is added to the new one.
            if (e.OldValue != null)
                (e.OldValue as QueryEditorViewModel).PropertyChanged -= Vm_PropertyChanged;
            if (e.NewValue != null)
                (e.NewValue as QueryEditorViewModel).PropertyChanged += Vm_PropertyChanged;
        }

        void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new connection string invalidates all loaded metadata, so the builder is cleared
            // and rebuilt from the view model.
            if (e.PropertyName == "ConnectionString")
            {
                queryBuilder.ClearMetadata();
                UpdateQueryBuilder();
            }
            else if (e.PropertyName == "IsConnectedToMetadata")
            {
                // When metadata is switched on, the text the user typed is saved before the
                // refresh and then parsed back into the builder.
                if (IsConnectedToMetadata)
                {
                    queryBuilder.ClearMetadata();

                    if (queryBuilder.MetadataProvider == null)
                        this.AttachMetadataProvider();
                    if (queryBuilder.SyntaxProvider == null)
                        this.AttachMetadataProvider();

                    string sql = textEditor.Text;

                    queryBuilder.MetadataStructure.Refresh();
                    UpdateSQLFormatting(queryBuilder.SQLFormattingOptions, queryBuilder.SQLGenerationOptions);
                    queryBuilder.SQL = sql;
                }
                else
                {
                    // Switching metadata off leaves the builder without a provider, and the text
                    // editor then acts as a plain SQL editor.
                    queryBuilder.ClearMetadata();
                    queryBuilder.MetadataProvider = null;
                }
            }
        }

        /// <summary>
        /// Copies nine alias, quoting, naming and virtual-object options from the generation
        /// settings. The formatted SQL shown in the editor then follows the same conventions as the
        /// SQL the builder generates.
        /// </summary>
        void UpdateSQLFormatting(SQLFormattingOptions dest, SQLGenerationOptions src)
        {
            dest.AsKeywordInExpressionAlias = src.AsKeywordInExpressionAlias;
            dest.AsKeywordInObjectAlias = src.AsKeywordInObjectAlias;
            dest.ExpandVirtualFields = src.ExpandVirtualFields;
            dest.ExpandVirtualObjects = src.ExpandVirtualObjects;
            dest.InnerKeywordInLinks = src.InnerKeywordInLinks;
            dest.ObjectPrefixSkipping = src.ObjectPrefixSkipping;
            dest.OuterKeywordInLinks = src.OuterKeywordInLinks;
            dest.QuoteIdentifiers = src.QuoteIdentifiers;
            dest.UseAltNames = src.UseAltNames;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The query's connections are set back to match this window before its result is read.
            if (Query != null)
                this.UnhookConnection();

            // Results are copied only when the dialog was accepted. The view model receives the
            // query, the final SQL text and the names of the builder's parameters.
            if (DialogResult == true)
            {
                if (QueryEditorViewModel != null)
                {
                    Query = QueryEditorViewModel.Query;
                    QueryEditorViewModel.SQL = this.SQL;
                    QueryEditorViewModel.AcceptParameters(queryBuilder.Parameters.Select(p => p.Name), this.SQL);
                }
            }

            // The structure provider is disposed and released together with the window.
            var idisp = _metastructure as IDisposable;
            if (idisp != null)
            {
                idisp.Dispose();
                _metastructure = null;
            }

            base.OnClosed(e);
        }

        private bool HookConnection()
        {
            // When there is no query, the result only reports whether a multidimensional
            // connection was supplied.
            if (Query == null)
                return MDConnection != null;

            // A query that has only a multidimensional connection gets its relational counterpart
            // from the data engine. True tells the caller that UnhookConnection should undo this
            // later.
            if (Query.RelationalConnection == null && Query.Connection != null)
            {
                Query.RelationalConnection = _ctx.DataEngine.TryGetRelationalConnection(Query.Connection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Puts the query's connections back to match this window: a multidimensional connection
        /// wins over a relational one. Otherwise a relational connection resolved earlier is
        /// dropped for SQL Server and Lordanor queries.
        /// </summary>
        private void UnhookConnection()
        {
            if (Query != null)
            {
                // Example: for a query on a SQL Server connection with no window connection set,
                // the relational connection resolved by HookConnection is cleared again in the
                // last branch.
                if (this.MDConnection != null)
                {
                    Query.Connection = this.MDConnection;
                    Query.RelationalConnection = null;
                }
                else if (this.RelationalConnection != null)
                {
                    Query.Connection = null;
                    Query.RelationalConnection = this.RelationalConnection;
                }
                else if (Query.Connection != null)
                {
                    if (Query.Connection.Type == ConnectionType.SqlServer
                        || Query.Connection.Type == ConnectionType.Lordanor)
                        Query.RelationalConnection = null;
                }
            }
        }

        IConnection _connection;
        public IConnection Connection
        {
            get => _connection;
            set
            {
                // Setting Connection also fills MDConnection and RelationalConnection. A
                // multidimensional connection is mapped to a relational one through the data
                // engine, and otherwise the value is used directly as a relational connection when
                // it is one.
                _connection = value;
                MDConnection = _connection as Connection;
                if (MDConnection != null)
                    RelationalConnection = _ctx.DataEngine.TryGetRelationalConnection(MDConnection);
                else
                    RelationalConnection = Connection as TalmeVio.Data.RelationalConnection;
            }
        }

        public Connection MDConnection { get; private set; }
        public RelationalConnection RelationalConnection { get; private set; }

        private void QueryBuilder_SQLUpdated(object sender, EventArgs e)
        {
            // Pushes builder changes into the text only while the user is not typing (_inKeyUp)
            // and metadata is on. This keeps the builder's reformatted SQL from replacing text
            // that is being entered.
            if (!_inKeyUp && IsConnectedToMetadata)
            {
                textEditor.Text = queryBuilder.FormattedSQL;

                UpdateParameters();
            }
        }

        QueryEditorViewModel QueryEditorViewModel => this.DataContext as QueryEditorViewModel;
        public SerialisableObjectViewModelBase ViewModel => this.QueryEditorViewModel;

        public Guid TableGuid { get; set; }

        public ITableQuery Query { get; set; }

        static bool UseQueryEditor(ITableQuery query)
        {
            // A query goes to the visual editor if either its relational or its multidimensional
            // connection is of a supported type.
            return UseQueryEditor(query.RelationalConnection) || UseQueryEditor(query.Connection);
        }

        static bool UseQueryEditor(RelationalConnection conn)
        {
            if (conn == null)
                return false;

            // Every relational type is supported except Excel, Csv, ODBC and Rest. A null
            // connection counts as unsupported.
            switch (conn.Type)
            {
                case RelationalConnectionType.Excel:
                case RelationalConnectionType.Csv:
                case RelationalConnectionType.ODBC:
                case RelationalConnectionType.Rest:
                    return false;

                default:
                    return true;
            }
        }

        static bool UseQueryEditor(Connection conn)
        {
            if (conn == null)
                return false;

            // Only SqlServer, AnalysisServices, Mondrian, Essbase and Lordanor multidimensional
            // connections are supported.
            switch (conn.Type)
            {
                case ConnectionType.SqlServer:
                case ConnectionType.AnalysisServices:
                case ConnectionType.Mondrian:
                case ConnectionType.Essbase:
                case ConnectionType.Lordanor:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Set just before the modal window opens and cleared after OnContentRendered loads the
        /// builder. While it is set, UpdateParameters does nothing.
        /// </summary>
        bool _pendingQueryUpdate;

        public bool? ShowDialog()
        {
            bool useQBEditor = false;
            bool hooked = false;

            // New query: a supported relational connection opens the builder. Any other
            // connection, or none, is passed to a creation hook together with TableGuid, and for
            // multidimensional connections TypeFilter is passed as well.
            if (Query == null)
            {
                if (this.RelationalConnection != null)
                {
                    if (UseQueryEditor(this.RelationalConnection))
                    {
                        hooked = this.HookConnection();
                        useQBEditor = true;
                    }
                    else
                        Query = DependencyInjection.OnUiHookEvent(this, "NewRelationalQuery", TableGuid, this.RelationalConnection) as ITableQuery;
                }
                else if (this.MDConnection != null)
                    Query = DependencyInjection.OnUiHookEvent(this, "NewMultiDimensionalQuery", TableGuid, this.MDConnection, TypeFilter) as ITableQuery;
                else
                    Query = DependencyInjection.OnUiHookEvent(this, "NewQuery", TableGuid) as ITableQuery;
            }
            else
            {
                // Existing query: a supported connection opens the builder, and any other query is
                // handed to the "EditQuery" hook.
                if (UseQueryEditor(Query))
                {
                    hooked = this.HookConnection();
                    useQBEditor = true;
                }
                else
                    DependencyInjection.OnUiHookEvent(this, "EditQuery", TableGuid, Query);
            }

            try
            {
                // The builder route builds a view model from the query (cast to SqlQuery) and the
                // relational connection, then shows the window modally. Hook routes report success
                // as whether a query exists.
                if (useQBEditor)
                {
                    this.HookConnection();
                    var vm = new QueryEditorViewModel(_ctx, Query as TalmeVio.Data.Relational.SqlQuery, this.RelationalConnection);
                    WindowBase.InitialiseViewModel(this, vm);
                    textEditor.QueryProvider = queryBuilder;
                    _pendingQueryUpdate = true;
                    return base.ShowDialog();
                }
                else
                    return Query != null;
            }
            finally
            {
                // Runs whether the dialog returns or throws, so a connection resolved here never
                // stays attached to the query.
                if (hooked)
                    this.UnhookConnection();
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Runs only on the first render after ShowDialog. The flag is cleared in finally, so a
            // failed load is not retried on later renders.
            if (_pendingQueryUpdate)
            {
                try
                {
                    UpdateQueryBuilder();
                }
                finally
                {
                    _pendingQueryUpdate = false;
                }
            }
        }

        void UpdateQueryBuilder()
        {
            var relConn = (RelationalConnection)QueryEditorViewModel.RelationalConnection.Connection;
            // Credentials are asked for before any metadata or server access uses this connection.
            if (relConn.PromptCredentials)
            {
                FormExtensions.ShowDialog<IConnectionLogon>(f =>
                {
                    f.Connection = relConn;
                }, null, null, null);
            }

            // For Lordanor relational connections, the datasource list holds the names of entries
            // whose "Type" is "Relational", and a default entry is selected.
            if (relConn.Type == RelationalConnectionType.LordanorRelational)
            {
                var conn = (Connection)this.Connection ?? this.Query.Connection;
                var accessor = (TalmeVio.Data.Lordanor.LordanorDataAccessor)(_ctx.DataEngine.GetAccessor(conn));

                QueryEditorViewModel.Datasources = accessor.GetRelationalDatasources(conn)
                                                            .Where(ds => ds["Type"] == "Relational")
                                                            .Select(ds => ds["Name"])
                                                            .ToList();
                QueryEditorViewModel.SelectedDatasource = "appdb";
            }

            // The metadata provider is attached only when metadata is on, but a syntax provider is
            // always attached because parsing needs it in both modes.
            if (IsConnectedToMetadata)
                this.AttachMetadataProvider();
            this.AttachSyntaxProvider();

            queryBuilder.MetadataStructure.Refresh();
            this.UpdateSQLFormatting(queryBuilder.SQLFormattingOptions, queryBuilder.SQLGenerationOptions);
            try
            {
                // With metadata on, the SQL is parsed into the builder, and its SQLUpdated handler
                // then writes the formatted text into the editor. Without metadata the text is
                // shown as it is.
                if (IsConnectedToMetadata)
                    queryBuilder.SQL = QueryEditorViewModel.SQL;
                else
                    textEditor.Text = QueryEditorViewModel.SQL;
            }
            catch (SQLParsingException ex)
            {
                // Empty SQL cannot be parsed, so it goes straight into the editor. Any other parse
                // error propagates.
                if (ex.ErrorCode == ErrorCode.EmptySyntax)
                    textEditor.Text = QueryEditorViewModel.SQL;
                else
                    throw;
            }
        }

        /// <summary>
        /// Builds and initialises the metadata provider for the connection type; Lordanor providers
        /// also need the selected datasource. Any earlier structure provider is disposed before its
        /// replacement is filled.
        /// </summary>
        void AttachMetadataProvider()
        {
            // The relational connection is taken from the view model's connection wrapper, not
            // from this window's properties.
            var relConn = (RelationalConnection)QueryEditorViewModel.RelationalConnection.Connection;
            var metaProv = _sqlController.GetMetadataProvider(_ctx.DataEngine, QueryEditorViewModel.Type);
            if (QueryEditorViewModel.Type == RelationalConnectionType.LordanorRelational)
            {
                // Lordanor uses the window's connection, or the query's connection when the window
                // has none, and the datasource picked in the view model.
                var conn = (Connection)this.Connection ?? this.Query.Connection;

                ((LordanorMetadataProvider)metaProv).InitProvider(_ctx.DataEngine.GetAccessor(conn), conn, QueryEditorViewModel.SelectedDatasource);
            }
            else
            {
                var ami = metaProv as TalmeVio.Data.Sql.ActiveQueryBuilderEx.BaseMetadataProviderEx;
                // Other providers are initialised only when they derive from
                // BaseMetadataProviderEx.
                if (ami != null)
                    ami.InitProvider(_ctx.DataEngine.GetAccessor(relConn), relConn);
            }
            if (metaProv != null)
            {
                // The provider is given a database connection from the data engine before it is
                // assigned to the builder.
                var conn = _ctx.DataEngine.GetDbConnection(relConn);
                metaProv.Connection = conn;
                queryBuilder.MetadataProvider = metaProv;
            }

            // The old structure provider is disposed before it is replaced, so each attach leaves
            // one live instance.
            var idisp = _metastructure as IDisposable;
            if (idisp != null)
                idisp.Dispose();

            _metastructure = _sqlController.GetMetadataStructureProvider(QueryEditorViewModel.Type);
            if (_metastructure != null)
            {
                _metastructure.InitProvider(_ctx.DataEngine.GetAccessor(relConn), relConn);
                // The new structure provider fills the builder's metadata structure and container
                // through the provider just attached.
                _metastructure.Fill(queryBuilder.MetadataProvider, queryBuilder.MetadataStructure, queryBuilder.MetadataContainer);
            }
        }

        void AttachSyntaxProvider()
        {
            var syntaxProv = _sqlController.GetSyntaxProvider(QueryEditorViewModel.Type);
            // The syntax provider is set to detect the server version.
            syntaxProv.DetectServerVersion = true;
            queryBuilder.SyntaxProvider = syntaxProv;
        }

        /// <summary>
        /// True only while textEditor_KeyUp pushes the editor text into the builder.
        /// </summary>
        bool _inKeyUp;

        private void textEditor_KeyUp(object sender, KeyEventArgs e)
        {
            // The builder re-parses only at word boundaries (space, Return, comma), not on every
            // key.
            if (e.Key == Key.Space || e.Key == Key.Return || e.Key == Key.OemComma)
            {
                _inKeyUp = true;
                try
                {
                    if (IsConnectedToMetadata)
                        queryBuilder.SQL = textEditor.Text;

                    UpdateParameters();
                }
                catch (SQLParsingException ex)
                {
                    // Empty SQL still refreshes parameters. Other parse errors are ignored here,
                    // and focus returns to the editor.
                    if (ex.ErrorCode == ErrorCode.EmptySyntax)
                        UpdateParameters();
                }
                catch
                {
                }
                finally
                {
                    textEditor.Focus();
                    _inKeyUp = false;
                }
            }
        }

        string SQL
        {
            get
            {
                // With metadata off, the builder's formatted SQL is preferred when it is not
                // empty, and otherwise the editor text is used.
                if (!IsConnectedToMetadata)
                {
                    if (!String.IsNullOrEmpty(queryBuilder.FormattedSQL))
                    {
                        return queryBuilder.FormattedSQL;
                    }
                    return textEditor.Text;
                }

                return textEditor.Text;
            }
        }

        public Func<Type, bool> TypeFilter { get; set; }

        void UpdateParameters()
        {
            if (!_pendingQueryUpdate)
            {
                ParameterList parameters;
                if (IsConnectedToMetadata)
                {
                    parameters = queryBuilder.Parameters;
                }
                else
                {
                    // Without metadata, a throwaway query using the builder's syntax provider
                    // parses the editor text only to collect its parameters. If parsing fails, the
                    // current parameter list is left as it is.
                    var query = new ActiveQueryBuilder.Core.SQLQuery(new SQLContext { SyntaxProvider = queryBuilder.SyntaxProvider });
                    try
                    {
                        query.SQL = textEditor.Text;
                        parameters = query.QueryParameters;
                    }
                    catch
                    {
                        return;
                    }
                }
                // The view model receives the parameter names together with the current SQL text.
                QueryEditorViewModel.Parameters.Update(parameters.Select(p => p.Name), SQL);
            }
        }

        private void textEditor_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void textEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // Unlike KeyUp, losing focus reports a parse error: the caret moves to the error
                // position and the message is shown.
                if (IsConnectedToMetadata)
                    queryBuilder.SQL = textEditor.Text;

                UpdateParameters();
            }
            catch (SQLParsingException ex)
            {
                if (ex.ErrorCode != ErrorCode.EmptySyntax)
                {
                    textEditor.SelectionStart = ex.ErrorPos.pos;
                    FormExtensions.MessageBox(ex.Message, null, false);
                }
                else
                    UpdateParameters();
            }
        }

        /// <summary>
        /// Without a view model, metadata counts as on.
        /// </summary>
        bool IsConnectedToMetadata => QueryEditorViewModel?.IsConnectedToMetadata ?? true;

        private void textEditor_Drop(object sender, DragEventArgs e)
        {
            try
            {
                string dropData = null;
                // A metadata item dragged from the builder is inserted as its qualified SQL name,
                // but only when exactly one item was dragged. Otherwise plain text is tried in the
                // order Text, UnicodeText, OemText.
                if (e.Data.GetDataPresent("ActiveQueryBuilder.View.MetadataDragObject"))
                {
                    var dobj = e.Data.GetData("ActiveQueryBuilder.View.MetadataDragObject") as MetadataDragObject;
                    if (dobj?.MetadataDragged?.Count == 1)
                        dropData = dobj.MetadataDragged[0].GetQualifiedNameSQL(null, queryBuilder.SQLGenerationOptions);
                }
                else if (e.Data.GetDataPresent(System.Windows.DataFormats.Text))
                {
                    dropData = e.Data.GetData(System.Windows.DataFormats.Text) as string;
                }
                else if (e.Data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
                {
                    dropData = e.Data.GetData(System.Windows.DataFormats.UnicodeText) as string;
                }
                else if (e.Data.GetDataPresent(System.Windows.DataFormats.OemText))
                {
                    dropData = e.Data.GetData(System.Windows.DataFormats.OemText) as string;
                }

                if (!dropData.IsNullOrEmpty())
                {
                    // The drop point is converted to a text offset, and the dropped text is
                    // inserted there.
                    var pt = e.GetPosition(textEditor);
                    var cp = new CPoint(pt.X, pt.Y);
                    int pos = textEditor.GetOffsetFromPoint(cp);
                    textEditor.Text = textEditor.Text.Insert(pos, dropData);
                }
            }
            catch (Exception ex)
            {
                FormExtensions.MessageBox(ex, null);
            }
        }

        private void DataSource_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Choosing another datasource rebuilds the metadata and syntax providers for it, then
            // reloads datasource metadata and the structure.
            queryBuilder.ClearMetadata();
            this.AttachMetadataProvider();
            this.AttachSyntaxProvider();
            queryBuilder.RefreshDatasourcesMetadata();
            queryBuilder.MetadataStructure.Refresh();
        }

        private void textEditor_TextChanged(object sender, EventArgs e)
        {
            // Marks the SQL as edited. Validate_Click clears this flag again.
            QueryEditorViewModel.SQLTextChanged = true;
        }

        private void textEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Return inserts a plain "\n" itself and marks the key handled.
                    textEditor.ReplaceSelection("\n");
                    e.Handled = true;
                    break;

                case Key.Left:
                case Key.Right:
                {
                    // Left and Right move the caret by one position, are always handled, and do
                    // nothing at either end of the text.
                    int pos = textEditor.SelectionStart + (e.Key == Key.Left ? -1 : +1);
                    if (pos >= 0 && pos <= textEditor.TextLength)
                        textEditor.SelectionStart = pos;
                    e.Handled = true;
                    break;
                }

                case Key.Up:
                case Key.Down:
                {
                    // Example with "ab\ncd\nef" and the caret at 4: Down gives pos 3, finds the
                    // newline at 5, finds no newline after it, and moves the caret to 8. Up finds
                    // the newline at 2 and moves the caret to 2. When no newline is found, the
                    // caret stays where it is.
                    int pos = textEditor.SelectionStart - 1;
                    if (pos < 0) pos = 0;

                    if (e.Key == Key.Down)
                    {
                        if ((pos = textEditor.Text.IndexOf('\n', pos + 1)) > 0)
                        {
                            pos = textEditor.Text.IndexOf('\n', pos + 1);
                            if (pos == -1)
                                pos = textEditor.TextLength;
                        }
                    }
                    else
                        pos = textEditor.Text.LastIndexOf('\n', pos);

                    if (pos >= 0 && pos <= textEditor.TextLength)
                        textEditor.SelectionStart = pos;
                    e.Handled = true;
                    break;
                }
            }
        }

        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            QueryEditorViewModel.SQLTextChanged = false;
        }
    }
}
