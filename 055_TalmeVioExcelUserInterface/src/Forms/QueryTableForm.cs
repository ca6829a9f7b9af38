/*
 * Runs a dialog for writing a SQL query against a relational connection in one of three modes:
 * editing a worksheet query table whose SQL is set by an XL3QueryTableSetSQL cell formula,
 * starting from a connection, or editing an existing SqlQuery object. Each constructor calls
 * Inititialise first, then loads a connection and command text into the visual query builder and
 * the SQL text editor. Those two are kept in step: the SQLUpdated handler copies builder changes
 * into the editor, and editor text is pushed back into the builder on validation and on OK. The
 * shared _connection field drives the metadata provider, the syntax provider, the connection
 * drop-down and the parameter grid. On OK the result goes back to the cell or to the existing
 * query, and GetNewQuery builds a fresh SqlQuery from the form's state. The Dump methods walk the
 * builder's parsed query tree into a text report.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ActiveDatabaseSoftware.ActiveQueryBuilder;
using ActiveDatabaseSoftware.ExpressionEditor;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class QueryTableForm : BaseForm
    {
        private TalmeVio.Excel.Model.WorkbookSet m_oWorkbookSet;
        private TalmeVio.Excel.Model.Workbook m_oWorkbook;
        /// <summary>
        /// Raw third argument of the edited formula when it is a cell reference rather than a
        /// quoted literal; empty when the SQL is inline, which tells butOK_Click to rewrite the
        /// whole formula instead of writing into a cell.
        /// </summary>
        private string m_strUpdateSQLAddress;
        /// <summary>
        /// Sheet and query table name taken from the first two formula arguments, already evaluated
        /// on the edited worksheet; they are reused when butOK_Click rebuilds the formula.
        /// </summary>
        private string m_strQTSheet;
        private string m_strQTName;

        /// <summary>
        /// Query being edited when the form was opened with an ITableQuery; butOK_Click writes the
        /// connection, text, parameters and properties back into it.
        /// </summary>
        private TalmeVio.Data.Relational.SqlQuery _sqlQuery;

        /// <summary>
        /// Pending pivot column ordering query from the nested form; it stays null until that form
        /// is confirmed with OK.
        /// </summary>
        private TalmeVio.Data.Relational.SqlQuery _pivotOrderingQuery;

        /// <summary>
        /// Current connection shared by the builder, drop-down and parameter grid; GetConnection,
        /// the drop-down handler and SetupQueryControls can all replace it.
        /// </summary>
        private TalmeVio.Data.RelationalConnection _connection;
        
        /// <summary>
        /// Held here between StoreProperties, the properties dialog and ApplyProperties, because no
        /// control on this form shows it.
        /// </summary>
        private string _compatibleHierarchy;

        private System.Windows.Forms.Label lblConnString;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.Button butOK;
        private SqlTextEditor txtSQL;
        private ActiveDatabaseSoftware.ActiveQueryBuilder.QueryBuilder queryBuilder;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private ActiveDatabaseSoftware.ExpressionEditor.ExpressionEditor _expressionEditor;
        private SqlParametersGrid gridParamters;
        private System.Windows.Forms.ImageList _imageList;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private TableToolStrip _toolStrip;
        private System.Windows.Forms.ToolStripButton _getPublishedQueryButton;
        private System.Windows.Forms.ToolStripButton _addPublishedQueryButton;
        private System.Windows.Forms.Label insertLocationLabel;
        private ExcelRangePicker insertLocationPicker;
        private ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton _editOrderingQueryButton;
        private System.Windows.Forms.ToolStripButton butProperties;
        private PlainTextSQLBuilder plainTextSQLBuilder1;
        private NumericUpDown numCommandTimeout;
        private System.Windows.Forms.Label lblCommandTimeout;
        private ComboBox cboConnection;
        protected override string HelpUrl => "https://help.example/insert-sql-data-tables";

        /// <summary>
        /// Set when a constructor gives up (query table not found, unknown type, or no connection
        /// chosen); callers should check it before showing the form.
        /// </summary>
        public bool Canceled { get; private set; }

        /// <summary>
        /// Shared setup for every constructor. InitializeComponent must run first so the controls
        /// exist before UpdateForm and the grid, picker and builder wiring use them. The parameter
        /// grid is bound to the workbook's active worksheet at this moment.
        /// </summary>
        private void Inititialise(TalmeVio.Excel.Model.WorkbookSet oWorkbookSet)
        {
            InitializeComponent();
            UpdateForm(this);
            m_oWorkbookSet = oWorkbookSet;
            
            m_oWorkbook = oWorkbookSet.GetWorkbook();
            
            gridParamters.Initialise(oWorkbookSet, m_oWorkbook, (Excel.Model.Worksheet) m_oWorkbook.ActiveWorksheet);
            insertLocationPicker.InitExcelRangePicker(oWorkbookSet);
            plainTextSQLBuilder1.QueryBuilder = queryBuilder;
            // Gives the query builder the same UI language as the rest of the text resources.
            queryBuilder.Language = TalmeVio.Resources.TextResources.Language;
        }

        /// <summary>
        /// Detaches the editor and builder handlers before the base close, so late Leave,
        /// Validating or SQLUpdated events do not reach a closed form.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (txtSQL != null)
            {
                txtSQL.Leave -= txtSQL_Leave;
            }     
            if (txtSQL != null)
            {
                txtSQL.Validating -= txtSQL_Validating;
            }    
            if (queryBuilder != null)
            {
                queryBuilder.SQLUpdated -= queryBuilder_SQLUpdated;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Range the user picked for the output; the picker is disabled in the edit constructors,
        /// so there it keeps the edited cell or its initial selection.
        /// </summary>
        public TalmeVio.Excel.Model.Range InsertionRange
        {
            get { return insertLocationPicker.ExcelSelectionRange; }
        }

        /// <summary>
        /// Editor text is the source of truth for saving; butOK_Click syncs it into the builder
        /// first.
        /// </summary>
        private string SQL
        {
            get { return txtSQL.Text; }
        }

        /// <summary>
        /// True only for the formula-cell constructor; selects the formula branch in butOK_Click.
        /// </summary>
        private bool m_blnEditExistingQueryTable = false;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initialise the Query Table dialog with a given range - the query table will be edited.
        /// </summary>
        /// <param name="oWorkbookSet"></param>
        /// <param name="EditCell"></param>
        public QueryTableForm(TalmeVio.Excel.Model.WorkbookSet oWorkbookSet, TalmeVio.Excel.Model.Range EditCell)
        {
            // Arguments are read by position: 0 is the sheet, 1 the query table name, 2 the SQL.
            // Sheet and name are evaluated as expressions, so a reference or a quoted string both
            // yield text.
            Inititialise(oWorkbookSet);
            
            //Get the arguments from th edit cell
            SpreadsheetCommon SCom = EditCell.Worksheet.Workbook.QueryEngine.SpreadsheetCommon;

            string strFunctionName = "XL3QueryTableSetSQL";
            
            string strCellFormula = EditCell.Formula;
            m_strQTSheet = SCom.ParseFormulaArgument(strCellFormula, strFunctionName, 0);
            if (!string.IsNullOrEmpty(m_strQTSheet))
                m_strQTSheet = ((Excel.Model.Worksheet)EditCell.Worksheet).EvaluateValue(m_strQTSheet).ToString();

            m_strQTName = SCom.ParseFormulaArgument(strCellFormula, strFunctionName, 1);
            if (!string.IsNullOrEmpty(m_strQTName))
                m_strQTName = ((Excel.Model.Worksheet)EditCell.Worksheet).EvaluateValue(m_strQTName).ToString();

            // The SQL argument is kept as raw formula text and not evaluated, so a quoted literal
            // keeps its surrounding quotes here.
            string strSQL = SCom.ParseFormulaArgument(strCellFormula, strFunctionName, 2);

            m_blnEditExistingQueryTable = true;
           
            insertLocationPicker.SetSelection(EditCell);
            
            //See if the SQL is an address or an actual string.
            if (!strSQL.StartsWith("\""))
            {
                m_strUpdateSQLAddress = strSQL;
            }
            else
            {
                m_strUpdateSQLAddress = "";
            }    

            //Find the Query Table
            Excel.Model.QueryTable qt = null;

            // Names are compared in lower case, so "QT1" and "qt1" match the same query table.
            var ws = EditCell.Worksheet.Workbook.Worksheets[m_strQTSheet];
            if(ws != null)
                qt = (Excel.Model.QueryTable)ws.QueryTables.FirstOrDefault(qtab => qtab.Name.ToLower() == m_strQTName.ToLower());

            // Returning early leaves the builder without providers; the cancel result and Canceled
            // flag tell the caller not to use the form.
            if (qt == null)
            {
                MessageBox.Show(string.Format(TextResources.GetString("editQTNoQT"), m_strQTName, m_strQTSheet));
                Canceled = true;
                this.DialogResult = DialogResult.Cancel;
                return;
            }

            string strConnection = qt.Connection;

            switch ( qt.QueryType)
            {
                case QueryTableQueryType.XOLEDBQuery:
                    queryBuilder.MetadataProvider = new OLEDBMetadataProvider();

                    // Query table connection strings may carry a type prefix the drivers do not
                    // accept; "OLEDB;Provider=x" becomes "Provider=x" by dropping its six
                    // characters, and the ODBC branch drops the five characters of "odbc;".
                    if (strConnection.ToLower().StartsWith("oledb;"))
                        strConnection = strConnection.Substring(6);

                    queryBuilder.MetadataProvider.Connection = new OleDbConnection(strConnection);
                    break;

                case QueryTableQueryType.XODBCQuery:
                    queryBuilder.MetadataProvider = new ODBCMetadataProvider();

                    if (strConnection.ToLower().StartsWith("odbc;"))
                        strConnection = strConnection.Substring(5);

                    queryBuilder.MetadataProvider.Connection = new OdbcConnection(strConnection);
                    break;

                default:
                    MessageBox.Show(string.Format(TextResources.GetString("editUnknownQT"), m_strQTName, m_strQTSheet));
                    Canceled = true;
                    this.DialogResult = DialogResult.Cancel;
                    return;
            }
            queryBuilder.SyntaxProvider = new UniversalSyntaxProvider();

            // Wraps the stripped connection string in a RelationalConnection so the parameter grid
            // and drop-down can use it.
            _connection = new RelationalConnection(RelationalConnectionType.OleDB,
                                                   new StringVariable(queryBuilder.MetadataProvider.Connection.ConnectionString));
            
            // The handler is detached while the single entry is added and selected, so setting
            // SelectedIndex does not run ConnectionChanged and replace the providers set above;
            // the drop-down then stays disabled so the connection cannot change in this mode.
            cboConnection.Enabled = false;
            cboConnection.SelectedIndexChanged -= cboConnection_SelectedIndexChanged;
            cboConnection.Items.Clear();
            cboConnection.Items.Add(_connection.ConnectionString.Value);
            cboConnection.SelectedIndex = 0;
            cboConnection.SelectedIndexChanged += cboConnection_SelectedIndexChanged;
            
            //Now populate the controls
            try
            {
                //Call get refresh metadata in Try block to handle
                //cases where there is a DB error when SQl editor loads
                queryBuilder.RefreshMetadata();
            }
            catch (OleDbException)
            {
                // The user may pick another connection, and if they cancel, _connection keeps the
                // value built above.
                GetConnection();
            }
            catch (OdbcException)
            {
                // On a database error the user may choose another connection; if they cancel, the
                // connection built above is kept.
                GetConnection();
            }
            // Both the builder and the editor get the stored command text, so they start in step.
            queryBuilder.SQL = qt.CommandText;
            txtSQL.Text = qt.CommandText;

            gridParamters.SetDefaultConnection(_connection);
            
            // The output location of an existing query table cannot be moved from this form.
            insertLocationPicker.Enabled = false;
        }

        /// <summary>
        /// Initialise the Query Table dialog for the purpose of adding a new query table.
        /// </summary>
        /// <param name="oWorkbookSet"></param>
        /// <param name="connectionType"></param>
        /// <param name="connectionString"></param>
        /// <param name="relConn"></param>
        public QueryTableForm(TalmeVio.Excel.Model.WorkbookSet oWorkbookSet, RelationalConnectionType connectionType, IVariable<string> connectionString, RelationalConnection relConn = null)
        {
            // Connection precedence: an explicit connection string wins, then relConn, then the
            // workbook's only connection, and otherwise the user is asked.
            Inititialise(oWorkbookSet);

            if (connectionString == null)
            {
                if (relConn != null)
                {
                    _connection = relConn;
                } else if (m_oWorkbook.RelationalConnections.Count == 1)
                {
                    _connection = m_oWorkbook.RelationalConnections.First();
                } else
                {
                    GetConnection();
                    if (_connection == null)
                    {
                        // With no connection chosen the form hides itself and returns before
                        // PopulateConnections, so no providers are set up.
                        DialogResult = DialogResult.Cancel;
                        Canceled = true;
                        this.Hide();
                        return;
                    }
                }
            } else
            {
                _connection = new RelationalConnection(connectionType, connectionString);
            }
            // If a drop-down item has the same Id, selecting it fires the change handler, which
            // already runs ConnectionChanged; the explicit call below covers a connection not in
            // the list.
            PopulateConnections(_connection);
            
            if (_connection != null)
            {
                ConnectionChanged();
            }
        }

        /// <summary>
        /// Rebuilds everything that depends on _connection. The metadata provider and syntax
        /// provider must be in place before RefreshMetadata, and the insert location is unlocked
        /// only once a connection is ready.
        /// </summary>
        private void ConnectionChanged()
        {
            queryBuilder.MetadataProvider = GetMetadataProvider();
            queryBuilder.SyntaxProvider = QueryTableConnection.GetSyntaxProvider(_connection.Type);
            queryBuilder.RefreshMetadata();
            gridParamters.SetDefaultConnection(_connection);
            insertLocationPicker.Enabled = true;
        }

        /// <summary>
        ///  Initialise with an existing QueryTable
        /// </summary>
        /// <param name="wbs"></param>
        /// <param name="query"></param>
        public QueryTableForm(TalmeVio.Excel.Model.WorkbookSet wbs, ITableQuery query)
        {
            // SetQuery and StoreProperties both ignore anything that is not a SqlQuery, so other
            // query types open with empty controls.
            Inititialise(wbs);
            SetQuery(query);
            StoreProperties(query as SqlQuery);
            insertLocationPicker.Enabled = false;
        }

        /// <summary>
        /// Stores the query and connection, and shows the timeout before the controls are loaded.
        /// </summary>
        private void SetQuery(ITableQuery query)
        {
            if (query is SqlQuery)
            {
                _sqlQuery = (SqlQuery) query;
                _connection = _sqlQuery.RelationalConnection;

                // NumericUpDown throws if the stored timeout lies outside 0 to 86400, the range
                // set in InitializeComponent.
                numCommandTimeout.Value = _sqlQuery.CommandTimeout;
                
                SetupQueryControls(_sqlQuery);
            }
        }

        /// <summary>
        /// Reloads the form from a query; it also serves loading a published query. The builder is
        /// cleared first so no earlier SQL or parameters are left behind.
        /// </summary>
        private void SetupQueryControls(SqlQuery query)
        {
            queryBuilder.Clear();
            StoreProperties(query);
            _connection = query.RelationalConnection;
            gridParamters.LoadParameters(query);
            queryBuilder.SyntaxProvider = QueryTableConnection.GetSyntaxProvider(_connection.Type);
            
            // The OLE DB or ODBC provider is chosen from the query's own connection, and the
            // connection string comes from the data engine.
            string connectionString = m_oWorkbookSet.DataEngine.GetConnectionString(query.RelationalConnection, true);
            
            if (query.RelationalConnection.IsOleDB)
            {
                queryBuilder.MetadataProvider = new OLEDBMetadataProvider()
                {
                    Connection = new OleDbConnection(connectionString)
                };
            }
            else
            {
                queryBuilder.MetadataProvider = new ODBCMetadataProvider()
                {
                    Connection = new OdbcConnection(connectionString)
                };
                
            }

            string commandText = query.CommandText;
            // With empty command text the metadata is not refreshed, the drop-down is not
            // refilled, and the editor keeps its previous text.
            if (!string.IsNullOrEmpty(commandText))
            {
                //Now populate the controls
                try { 
                    //Call get refresh metadata in Try block to handle cases where there is a DB error when SQl editor loads
                    queryBuilder.RefreshMetadata();
                }
                catch (OleDbException)
                {
                    GetConnection();
                }
                catch (OdbcException)
                {
                    GetConnection();
                }
                PopulateConnections(query.RelationalConnection);

                try
                {
                    // A parse error is shown, but the raw text is still copied into the editor
                    // below, so the user can correct it there.
                    queryBuilder.SQL = commandText;
                }
                catch (SQLError e)
                {
                    MessageBox.Show(e);
                }

                txtSQL.Text = commandText;

                gridParamters.SetDefaultConnection(_connection);
            }
        }

        /// <summary>
        /// Opens the connection manager modally; _connection and the drop-down change only on OK,
        /// otherwise the current connection stays.
        /// </summary>
        private void GetConnection()
        {
            using (var _connectionsForm = new ManageConnections(m_oWorkbookSet, 
                                                                true, 
                                                                QueryTypes.Relational))
            {

                if (_connectionsForm.ShowDialog(this) == DialogResult.OK)
                {
                    _connection = _connectionsForm.SelectedSqlConnection;
                    PopulateConnections(_connection);
                }
            }
        }

        private void PopulateConnections()
        {
            PopulateConnections(null);
        }

        /// <summary>
        /// Rebuilds the drop-down from the workbook's connections, each wrapped with its display
        /// text, and selects the one whose Id matches; with null or no match nothing is selected.
        /// </summary>
        private void PopulateConnections(RelationalConnection sqlConnection)
        {
            cboConnection.Items.Clear();
            foreach (var connection in m_oWorkbook.RelationalConnections)
            {
                cboConnection.Items.Add(DropDownWrapperItemHelper.Create(connection, connection.ToString()));
            }

            if (sqlConnection != null)
            {
                int index = 0;
                // index counts items in list order, so it equals the combo index of the match.
                foreach (DropDownWrapperItem<RelationalConnection> item in cboConnection.Items)
                {
                    if (item.Value.Id == sqlConnection.Id)
                    {
                        cboConnection.SelectedIndex = index;
                        break;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Joins the ToString of every element of an array into one string; anything that is not an
        /// array gives an empty string.
        /// </summary>
        private string GetString(object oRes)
        {
            StringBuilder strRes = new StringBuilder(5000);
            if (oRes is Array)
            {
                Array oArr = (Array)oRes;
                foreach (object oObj in oArr)
                {
                    strRes.Append(oObj.ToString());
                }
            }
            return strRes.ToString();
        }

        /// <summary>
        /// Save the Query to the spreadsheet
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void butOK_Click(object sender, EventArgs e)
        {
            // The whole save runs inside a safe locale scope that ends when the using block
            // closes.
            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {

                // The OK button's DialogResult is OK; resetting it to None keeps the dialog open
                // when the SQL does not parse.
                if (!UpdateQueryBuilderSql())
                {
                    DialogResult = DialogResult.None;
                    return;
                }

                if (m_blnEditExistingQueryTable)
                {
                    // Do the Edit...
                    if (!string.IsNullOrEmpty(m_strUpdateSQLAddress))
                    {
                        // must evaulate the expressionso as it is R1C1 based
                        var selectionRange = insertLocationPicker.SelectionRange;
                        // The stored address is evaluated as a formula on the selected sheet to
                        // reach the referenced cell, and the new SQL is written into that cell as
                        // a plain value.
                        var textSQLCell = selectionRange.Worksheet.EvaluateRange("=" + m_strUpdateSQLAddress);
                        textSQLCell.Value = txtSQL.Text;
                    }
                    else
                    {
                        // Rebuilds the formula with doubled quotes inside the SQL. For example
                        // SELECT "a" becomes "SELECT ""a""" in the third argument.
                        insertLocationPicker.SelectionRange.Formula = "=XL3QueryTableSetSQL(\"" + m_strQTSheet + "\",\"" + m_strQTName + "\",\"" + txtSQL.Text.Replace("\"", "\"\"") + "\")";
                    }
                }
                else
                {
                    // Update the existing query
                    if (_sqlQuery != null)
                    {
                        // Sets connection, text, parameters and properties on the existing query
                        // object, so the caller holds the new values without any copy.
                        _sqlQuery.RelationalConnection = _connection;
                        _sqlQuery.CommandText = SQL;
                        SaveParameters(_sqlQuery);
                        ApplyProperties(_sqlQuery);

                        // An ordering query with empty text counts as none, so clearing its text
                        // in the nested form removes it.
                        if (_pivotOrderingQuery != null && !string.IsNullOrEmpty(_pivotOrderingQuery.CommandText))
                        {
                            _sqlQuery.PivotColumnOrderQuery = _pivotOrderingQuery;
                        }
                        else
                        {
                            _sqlQuery.PivotColumnOrderQuery = null;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Builds a new SqlQuery from the current connection, editor text, grid parameters and
        /// properties. The nested ordering form is read through this method after OK.
        /// </summary>
        public SqlQuery GetNewQuery()
        {
            var query = new SqlQuery(_connection, SQL);
            SaveParameters(query);
            ApplyProperties(query);
            // Unlike butOK_Click, this keeps an ordering query even when its text is empty.
            if (_pivotOrderingQuery != null)
            {
                query.PivotColumnOrderQuery = _pivotOrderingQuery;
            }
            
            return query;
        }

        /// <summary>Edits the query that orders the pivoted columns, in a second query form.</summary>
        private void _editOrderingQueryButton_Click(object sender, EventArgs e)
        {
            // Starts from the pending ordering query, then the edited query's existing one, and
            // otherwise a blank query on the current connection.
            var query = _pivotOrderingQuery ?? _sqlQuery?.PivotColumnOrderQuery ?? new SqlQuery(_connection, string.Empty);
            using (var form = new QueryTableForm(m_oWorkbookSet, query))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                    _pivotOrderingQuery = form.GetNewQuery();
            }
        }

        private void butPublishQuery_Click(object sender, EventArgs e)
        {
            // Publishes a snapshot of the current text, parameters and properties; nothing on this
            // form changes.
            using (var form = new PublishFile(m_oWorkbookSet, CreatePublishedQueryFile()))
                form.ShowDialog(); 
        }

        private TalmeVio.Model.PublishedFiles.PublishedSqlQuery CreatePublishedQueryFile()
        {
            var query = new SqlQuery(_connection, SQL);
            SaveParameters(query);
            ApplyProperties(query);

            return new TalmeVio.Model.PublishedFiles.PublishedSqlQuery()
            {
                Query = query,
                PublicationInfo = new PublishInfo(),
            };
        }

        private void butGetPublishedQuery_Click(object sender, EventArgs e)
        {    
            // A picked published query replaces the controls and, through SetupQueryControls, the
            // current connection.
            if (TableQueryTypePicker.TryGetPublishedSql(m_oWorkbookSet, m_oWorkbook, out var query, this))
            {
                SetupQueryControls(query);
            }

        }

        /// <summary>
        /// PostgreSQL and Redshift use the data engine's connection as it is. Other types fall back
        /// to a new OLE DB or ODBC connection built from the resolved connection string when the
        /// engine returns none.
        /// </summary>
        private BaseMetadataProvider GetMetadataProvider()
        {
            var connection = m_oWorkbookSet.DataEngine.GetDbConnection(_connection);

            BaseMetadataProvider metadataProvider;
            IDbConnection newConnection;

            switch (_connection.Type)
            {
                case RelationalConnectionType.AmazonRedshift:
                case RelationalConnectionType.PostgreSQL:
                    metadataProvider = new PostgreSQLMetadataProvider();
                    newConnection = connection;
                    break;
                default:
                    if (RelationalConnection.IsConnectionOleDB(_connection.Type))
                    {
                        metadataProvider = new OLEDBMetadataProvider();
                        newConnection = connection ?? new OleDbConnection(m_oWorkbookSet.DataEngine.GetConnectionString(_connection, true));
                    }
                    else
                    {
                        metadataProvider = new ODBCMetadataProvider();
                        newConnection = connection ?? new OdbcConnection(m_oWorkbookSet.DataEngine.GetConnectionString(_connection, true));
                    }

                    break;
            }

            metadataProvider.Connection = newConnection;
            return metadataProvider;
        }

        /// <summary>
        /// Case-insensitive name search over live Excel query tables, done by lower-casing both
        /// sides.
        /// </summary>
        private bool TableExists(string strName, Microsoft.Office.Interop.Excel.QueryTables oTables)
        {
            foreach (Microsoft.Office.Interop.Excel.QueryTable qt in oTables)
            {
                if (qt.Name.ToLower() == strName.ToLower())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the editor in step with visual edits and refreshes the parameter list from the
        /// builder's parsed parameters.
        /// </summary>
        private void queryBuilder_SQLUpdated(object sender, EventArgs e)
        {
          txtSQL.Text = queryBuilder.SQL;
          UpdateParametersGrid();    
        }

        private void SaveParameters(SqlQuery query)
        {
            gridParamters.SaveParameters(query);
        }

        private void UpdateParametersGrid()
        {
            // Empty SQL leaves the grid's existing rows untouched.
            if (!string.IsNullOrEmpty(queryBuilder.SQL))
            {
                gridParamters.UpdateParameters(queryBuilder.Parameters, queryBuilder.SQL);
            }
        }

        private void txtSQL_Leave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// StoreProperties and ApplyProperties copy CompatibleHierarchy and CommandTimeout in
        /// opposite directions between a query and the form; a null query is ignored.
        /// </summary>
        private void StoreProperties(SqlQuery sqlQuery)
        {
            if (sqlQuery != null)
            {
                _compatibleHierarchy = sqlQuery.CompatibleHierarchy;
                numCommandTimeout.Value = sqlQuery.CommandTimeout;
            }
        }

        private void ApplyProperties(SqlQuery sqlQuery)
        {
            if (sqlQuery != null)
            {
                sqlQuery.CompatibleHierarchy = _compatibleHierarchy;
                // The decimal value is cast to int; the control's range of 0 to 86400 keeps it
                // within int.
                sqlQuery.CommandTimeout = (int) numCommandTimeout.Value;
            }
        }

        /// <summary>
        /// The hierarchy value changes only when the properties dialog is closed with OK.
        /// </summary>
        private void butProperties_Click(object sender, EventArgs e)
        {
            using (var propertiesForm = new QueryTableProperties())
            {
                propertiesForm.CompatibleHierarchy = _compatibleHierarchy;
                if (propertiesForm.ShowDialog() == DialogResult.OK)
                {
                    _compatibleHierarchy = propertiesForm.CompatibleHierarchy;
                }
            }
        }

        /// <summary>
        /// Marks validation failed when the editor text cannot be applied to the builder; the parse
        /// error has already been shown.
        /// </summary>
        private void txtSQL_Validating(object sender, CancelEventArgs e)
        {
            if (!UpdateQueryBuilderSql())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Pushes editor text into the builder only when it differs. Setting it can raise
        /// SQLUpdated, which writes the builder's text back into the editor. Any exception is shown
        /// and reported as false.
        /// </summary>
        private bool UpdateQueryBuilderSql()
        {            
            if (txtSQL.Text != queryBuilder.SQL)
            {
                try
                {
                    queryBuilder.SQL = txtSQL.Text;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e);
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// The drop-down holds wrapped connections, so the selected value is unwrapped before the
        /// providers are rebuilt.
        /// </summary>
        private void cboConnection_SelectedIndexChanged(object sender, EventArgs e)
        {
            _connection = DropDownWrapperItemHelper.GetSelectedValue<RelationalConnection>(cboConnection);
            ConnectionChanged();
        }

       private void foo()
        {
            // These are handy for checking out the Sub queries passed from AQTE

            Query query = this.queryBuilder.Query;

            var statistics = this.queryBuilder.QueryStatistics;

            var queryStructureTree = this.queryBuilder.QueryStructureTree;

            var subQueries = this.queryBuilder.SubQueries;
            // Indexing the first entry needs at least one subquery in the builder.
            var subQuery = subQueries[0];

            var unionGroup = query.FirstSelect();

            StringBuilder stringBuilder = new StringBuilder();
            this.DumpSubQueriesInfo(stringBuilder, this.queryBuilder);
            string result = stringBuilder.ToString();

        }

        /// <summary>
        /// Writes each subquery in turn, with a blank line before every entry once the builder
        /// already has text.
        /// </summary>
        public void DumpSubQueriesInfo(StringBuilder stringBuilder, QueryBuilder queryBuilder)
        {
            for (int subQueryNo = 0; subQueryNo < queryBuilder.SubQueries.Count; subQueryNo++)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.AppendLine();
                }

                this.DumpSubQueryInfo(stringBuilder, subQueryNo, queryBuilder.SubQueries[subQueryNo]);
            }
        }

        // subQuery -> for union support inherit from UnionGroup
        private void DumpSubQueryInfo(StringBuilder stringBuilder, int index, SubQuery subQuery)
        {
            // get subquery SQL
            string sql = subQuery.GetResultSQL();

            // print subquery index and SQL
            stringBuilder.AppendLine(index + ": " + sql);

            // print auery structure
            this.DumpQueryStructureInfo(stringBuilder, subQuery);
        }

        /// <summary>
        /// Passes the subquery on as a UnionGroup so the union walk can start at its top level with
        /// no indent.
        /// </summary>
        public void DumpQueryStructureInfo(StringBuilder stringBuilder, SubQuery subQuery)
        {
            // dump all selects
            DumpUnionGroupInfo(stringBuilder, "", (UnionGroup)subQuery);
        }

        /// <summary>
        /// Recursive walk: a UnionSubQuery is a leaf that prints its select, data sources and
        /// links, while any other child is a nested group wrapped in brackets and printed four
        /// spaces deeper.
        /// </summary>
        private void DumpUnionGroupInfo(StringBuilder stringBuilder, string indent, UnionGroup unionGroup)
        {
            // get union group childrens
            QueryBase[] unionChildrens = this.GetUnionChildren(unionGroup);

            // process all childrens
            foreach (QueryBase curUnionChildren in unionChildrens)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.AppendLine();
                }

                // check for union union
                if (curUnionChildren is UnionSubQuery)
                {
                    // get union select statement
                    this.DumpUnionSubQueryInfo(stringBuilder, indent, (UnionSubQuery)curUnionChildren);

                    // get data tables list
                    this.DumpDataSourcesInfoFromUnionSubQuery(stringBuilder, (UnionSubQuery)curUnionChildren);

                    // get link list
                    this.DumpLinksInfoFromUnionSubQuery(stringBuilder, (UnionSubQuery)curUnionChildren);
                }
                else
                {
                    // this is union group ( curUnionChildren is unionGroup)

                    unionGroup = (UnionGroup)curUnionChildren;
                    // cast to UnionGroup 
                    stringBuilder.AppendLine(indent + unionGroup.UnionOperatorFull + "group: [");
                    // dumping inner union
                    this.DumpUnionGroupInfo(stringBuilder, indent + "    ", unionGroup);
                    // Closes the bracket opened for this nested group at the group's own indent.
                    stringBuilder.AppendLine(indent + "]");
                }
            }
        }

        /// <summary>
        /// One line per select, prefixed with its union operator, such as a line for a select
        /// joined by UNION.
        /// </summary>
        private void DumpUnionSubQueryInfo(StringBuilder stringBuilder, string indent,
            UnionSubQuery unionSubQuery)
        {
            string sql = unionSubQuery.GetResultSQL();
            stringBuilder.AppendLine(indent + unionSubQuery.UnionOperatorFull + ": " + sql);
        }


        /// <summary>
        /// Copies the group's indexed children into a typed array so the walk can use foreach over
        /// them.
        /// </summary>
        private QueryBase[] GetUnionChildren(UnionGroup unionGroup)
        {
            ArrayList bases = new ArrayList();
            for (int i = 0; i < unionGroup.Count; i++)
            {
                bases.Add(unionGroup[i]);
            }

            return (QueryBase[])bases.ToArray(typeof(QueryBase));
        }

        public void DumpDataSourcesInfoFromUnionSubQuery(StringBuilder stringBuilder, UnionSubQuery unionSubQuery)
        {
            ArrayList dataSources = this.GetDataSourceList(unionSubQuery);
            this.DumpDataSourcesInfo(stringBuilder, dataSources);
        }

        /// <summary>
        /// Same separator rule as the other dump loops: a blank line before each entry once text
        /// exists.
        /// </summary>
        private void DumpDataSourcesInfo(StringBuilder stringBuilder, ArrayList dataSources)
        {
            for (int i = 0; i < dataSources.Count; i++)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.AppendLine();
                }

                this.DumpDataSourceInfo(stringBuilder, (DataSource)dataSources[i]);
            }
        }

        /// <summary>
        /// Prints the source SQL, its alias, the metadata reference when there is one, and for a
        /// derived table its inner SQL.
        /// </summary>
        private void DumpDataSourceInfo(StringBuilder stringBuilder, DataSource dataSource)
        {
            stringBuilder.AppendLine(dataSource.GetResultSQL());
            stringBuilder.AppendLine("  alias: " + dataSource.Alias);
            if (dataSource.MetadataObject != null)
            {
                stringBuilder.AppendLine("  ref: " + dataSource.MetadataObject.FullNameStr);
            }

            if (dataSource is DataSourceQuery)
            {
                stringBuilder.AppendLine("  subquery sql: " + ((DataSourceQuery)dataSource).Query.GetResultSQL());
            }

            // Field names are joined with a comma and space; for fields id and name the line reads
            // "  fields (2): id, name".
            string fieldNames = string.Empty;
            for (int i = 0; i < dataSource.Fields.Count; i++)
            {
                if (fieldNames.Length > 0)
                {
                    fieldNames += ", ";
                }

                fieldNames += dataSource.Fields[i].NameStr;
            }
            stringBuilder.AppendLine("  fields (" + dataSource.Fields.Count + "): " + fieldNames);
        }


        /// <summary>
        /// Collects every data source of class DataSource from the FROM clause into the list passed
        /// in.
        /// </summary>
        private ArrayList GetDataSourceList(UnionSubQuery unionSubQuery)
        {
            ArrayList references = new ArrayList();
            unionSubQuery.FromClause.GetDatasourceByClass(typeof(DataSource), references);
            return references;
        }

        public void DumpLinksInfoFromUnionSubQuery(StringBuilder stringBuilder, UnionSubQuery unionSubQuery)
        {
            ArrayList links = this.GetLinkList(unionSubQuery);
            this.DumpLinksInfo(stringBuilder, links);
        }

        private void DumpLinksInfo(StringBuilder stringBuilder, ArrayList links)
        {
            for (int i = 0; i < links.Count; i++)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.AppendLine();
                }

                this.DumpLinkInfo(stringBuilder, (Link)links[i]);
            }
        }

        /// <summary>
        /// Prints the join condition and then each side's source and type; any side type other than
        /// Inner is printed as Outer.
        /// </summary>
        private void DumpLinkInfo(StringBuilder stringBuilder, Link link)
        {
            // get full link condition expression, note expression is structured tree of nodes
            stringBuilder.AppendLine(link.LinkExpression.SimpleSQL(link.SQLContext.SQLBuilderExpression));

            stringBuilder.AppendLine("  left datasource: " + link.LeftDatasource.GetResultSQL());
            if (link.LeftType == LinkSideType.Inner)
            {
                stringBuilder.AppendLine("  left type: Inner");
            }
            else
            {
                stringBuilder.AppendLine("  left type: Outer");
            }

            stringBuilder.AppendLine("  right datasource: " + link.RightDatasource.GetResultSQL());
            if (link.RightType == LinkSideType.Inner)
            {
                stringBuilder.AppendLine("  right type: Inner");
            }
            else
            {
                stringBuilder.AppendLine("  right type: Outer");
            }
        }

        /// <summary>
        /// Collects the links of the FROM clause recursively into the list.
        /// </summary>
        private ArrayList GetLinkList(UnionSubQuery unionSubQuery)
        {
            ArrayList links = new ArrayList();
            unionSubQuery.FromClause.GetLinksRecursive(links);
            return links;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, which owns the expression editor, image list and
            // SQL builder created with it.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QueryTableForm));
            this.lblConnString = new System.Windows.Forms.Label();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.txtSQL = new ActiveDatabaseSoftware.ExpressionEditor.SqlTextEditor();
            this.queryBuilder = new ActiveDatabaseSoftware.ActiveQueryBuilder.QueryBuilder();
            this._expressionEditor = new ActiveDatabaseSoftware.ExpressionEditor.ExpressionEditor(this.components);
            this._imageList = new System.Windows.Forms.ImageList(this.components);
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.gridParamters = new TalmeVio.Excel.UserInterface.Controls.SqlParametersGrid();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this._toolStrip = new TalmeVio.Excel.UserInterface.Controls.TableToolStrip();
            this._getPublishedQueryButton = new System.Windows.Forms.ToolStripButton();
            this._addPublishedQueryButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._editOrderingQueryButton = new System.Windows.Forms.ToolStripButton();
            this.butProperties = new System.Windows.Forms.ToolStripButton();
            this.insertLocationLabel = new System.Windows.Forms.Label();
            this.insertLocationPicker = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            this.numCommandTimeout = new System.Windows.Forms.NumericUpDown();
            this.lblCommandTimeout = new System.Windows.Forms.Label();
            this.cboConnection = new System.Windows.Forms.ComboBox();
            this.plainTextSQLBuilder1 = new ActiveDatabaseSoftware.ActiveQueryBuilder.PlainTextSQLBuilder(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridParamters)).BeginInit();
            this._toolStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCommandTimeout)).BeginInit();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 666);
            // 
            // lblConnString
            // 
            this.lblConnString.AutoSize = true;
            this.lblConnString.Location = new System.Drawing.Point(212, 37);
            this.lblConnString.Name = "lblConnString";
            this.lblConnString.Size = new System.Drawing.Size(114, 13);
            this.lblConnString.TabIndex = 2;
            this.lblConnString.Text = "queryTableConnection";
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(852, 658);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 6;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(771, 658);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 5;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // txtSQL
            // 
            this.txtSQL.AcceptTabs = true;
            this.txtSQL.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.txtSQL.CommentColor = System.Drawing.Color.Green;
            this.txtSQL.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtSQL.FunctionColor = System.Drawing.Color.Purple;
            this.txtSQL.InactiveSelectionBackColor = System.Drawing.SystemColors.InactiveCaption;
            this.txtSQL.KeywordColor = System.Drawing.Color.Blue;
            this.txtSQL.Location = new System.Drawing.Point(0, 0);
            this.txtSQL.Name = "txtSQL";
            this.txtSQL.NumberColor = System.Drawing.Color.DarkCyan;
            this.txtSQL.QueryBuilder = this.queryBuilder;
            this.txtSQL.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.txtSQL.SelectionTextColor = System.Drawing.SystemColors.HighlightText;
            this.txtSQL.Size = new System.Drawing.Size(710, 151);
            this.txtSQL.StringColor = System.Drawing.Color.DarkRed;
            this.txtSQL.TabIndex = 0;
            this.txtSQL.Text = "sqlTextEditor1";
            this.txtSQL.TextColor = System.Drawing.SystemColors.WindowText;
            this.txtSQL.TextPadding = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.txtSQL.Leave += new System.EventHandler(this.txtSQL_Leave);
            this.txtSQL.Validating += new System.ComponentModel.CancelEventHandler(this.txtSQL_Validating);
            // 
            // queryBuilder
            // 
            this.queryBuilder.AddObjectFormOptions.MinimumSize = new System.Drawing.Size(430, 430);
            this.queryBuilder.CriteriaListOptions.CriteriaListFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.queryBuilder.DiagramObjectColor = System.Drawing.SystemColors.Window;
            this.queryBuilder.DiagramObjectFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.queryBuilder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.queryBuilder.ExpressionEditor = this._expressionEditor;
            this.queryBuilder.FieldListOptions.DescriptionColumnOptions.Color = System.Drawing.Color.LightBlue;
            this.queryBuilder.FieldListOptions.MarkColumnOptions.PKIcon = ((System.Drawing.Image)(resources.GetObject("resource.PKIcon")));
            this.queryBuilder.FieldListOptions.NameColumnOptions.Color = System.Drawing.SystemColors.WindowText;
            this.queryBuilder.FieldListOptions.NameColumnOptions.PKColor = System.Drawing.SystemColors.WindowText;
            this.queryBuilder.FieldListOptions.TypeColumnOptions.Color = System.Drawing.SystemColors.GrayText;
            this.queryBuilder.FocusedDiagramObjectColor = System.Drawing.SystemColors.Window;
            this.queryBuilder.Location = new System.Drawing.Point(0, 0);
            this.queryBuilder.MetadataProvider = null;
            this.queryBuilder.MetadataTreeOptions.DatabaseImageIndex = 6;
            this.queryBuilder.MetadataTreeOptions.GroupingType = ActiveDatabaseSoftware.ActiveQueryBuilder.ObjectsGroupingType.Owners;
            this.queryBuilder.MetadataTreeOptions.ImageList = this._imageList;
            this.queryBuilder.MetadataTreeOptions.ProceduresNodeImageIndex = 4;
            this.queryBuilder.MetadataTreeOptions.ProceduresNodeText = null;
            this.queryBuilder.MetadataTreeOptions.SchemaImageIndex = 5;
            this.queryBuilder.MetadataTreeOptions.SortingType = ActiveDatabaseSoftware.ActiveQueryBuilder.ObjectsSortingType.FullName;
            this.queryBuilder.MetadataTreeOptions.SynonymsNodeText = null;
            this.queryBuilder.MetadataTreeOptions.SystemProceduresImageIndex = 2;
            this.queryBuilder.MetadataTreeOptions.SystemTablesImageIndex = 0;
            this.queryBuilder.MetadataTreeOptions.SystemViewsImageIndex = 1;
            this.queryBuilder.MetadataTreeOptions.TablesNodeImageIndex = 4;
            this.queryBuilder.MetadataTreeOptions.TablesNodeText = null;
            this.queryBuilder.MetadataTreeOptions.TreeWidth = 200;
            this.queryBuilder.MetadataTreeOptions.UserProceduresImageIndex = 2;
            this.queryBuilder.MetadataTreeOptions.UserTablesImageIndex = 0;
            this.queryBuilder.MetadataTreeOptions.UserViewsImageIndex = 1;
            this.queryBuilder.MetadataTreeOptions.ViewsNodeImageIndex = 4;
            this.queryBuilder.MetadataTreeOptions.ViewsNodeText = null;
            this.queryBuilder.Name = "queryBuilder";
            this.queryBuilder.QueryStructureTreeOptions.FieldImageIndex = 8;
            this.queryBuilder.QueryStructureTreeOptions.FieldsImageIndex = 7;
            this.queryBuilder.QueryStructureTreeOptions.FieldsNodeText = "Fields";
            this.queryBuilder.QueryStructureTreeOptions.FromImageIndex = 4;
            this.queryBuilder.QueryStructureTreeOptions.FromNodeText = "From";
            this.queryBuilder.QueryStructureTreeOptions.FromObjImageIndex = 0;
            this.queryBuilder.QueryStructureTreeOptions.ImageList = this._imageList;
            this.queryBuilder.QueryStructureTreeOptions.QueriesImageIndex = 3;
            this.queryBuilder.QueryStructureTreeOptions.TreeWidth = 200;
            this.queryBuilder.Size = new System.Drawing.Size(913, 403);
            this.queryBuilder.SleepModeText = null;
            this.queryBuilder.SnapSize = new System.Drawing.Size(5, 5);
            this.queryBuilder.SyntaxProvider = null;
            this.queryBuilder.TabIndex = 0;
            this.queryBuilder.TreeFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.queryBuilder.SQLUpdated += new System.EventHandler(this.queryBuilder_SQLUpdated);
            // 
            // _expressionEditor
            // 
            this._expressionEditor.ActiveUnionSubQuery = null;
            this._expressionEditor.BackColor = System.Drawing.SystemColors.Window;
            this._expressionEditor.CommentColor = System.Drawing.Color.Green;
            this._expressionEditor.Expression = "";
            this._expressionEditor.FunctionColor = System.Drawing.Color.Purple;
            this._expressionEditor.Height = 530;
            this._expressionEditor.InactiveSelectionBackColor = System.Drawing.SystemColors.InactiveCaption;
            this._expressionEditor.KeywordColor = System.Drawing.Color.Blue;
            this._expressionEditor.Left = 0;
            this._expressionEditor.NumberColor = System.Drawing.Color.DarkCyan;
            this._expressionEditor.QueryBuilder = this.queryBuilder;
            this._expressionEditor.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this._expressionEditor.SelectionTextColor = System.Drawing.SystemColors.HighlightText;
            this._expressionEditor.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this._expressionEditor.StringColor = System.Drawing.Color.DarkRed;
            this._expressionEditor.TextColor = System.Drawing.SystemColors.WindowText;
            this._expressionEditor.TextEditorFont = new System.Drawing.Font("Courier New", 9F);
            this._expressionEditor.Top = 0;
            this._expressionEditor.Width = 754;
            // 
            // _imageList
            // 
            this._imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imageList.ImageStream")));
            this._imageList.TransparentColor = System.Drawing.Color.Magenta;
            this._imageList.Images.SetKeyName(0, "0.bmp");
            this._imageList.Images.SetKeyName(1, "1.bmp");
            this._imageList.Images.SetKeyName(2, "2.bmp");
            this._imageList.Images.SetKeyName(3, "3.bmp");
            this._imageList.Images.SetKeyName(4, "4.bmp");
            this._imageList.Images.SetKeyName(5, "5.bmp");
            this._imageList.Images.SetKeyName(6, "6.bmp");
            this._imageList.Images.SetKeyName(7, "7.bmp");
            this._imageList.Images.SetKeyName(8, "8.bmp");
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(12, 81);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.queryBuilder);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
            this.splitContainer1.Panel2.Controls.Add(this.label3);
            this.splitContainer1.Size = new System.Drawing.Size(913, 571);
            this.splitContainer1.SplitterDistance = 403;
            this.splitContainer1.TabIndex = 100002;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.gridParamters);
            this.splitContainer2.Panel1.Controls.Add(this.label1);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.txtSQL);
            this.splitContainer2.Size = new System.Drawing.Size(913, 151);
            this.splitContainer2.SplitterDistance = 199;
            this.splitContainer2.TabIndex = 0;
            // 
            // gridParamters
            // 
            this.gridParamters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridParamters.Location = new System.Drawing.Point(0, 13);
            this.gridParamters.Name = "gridParamters";
            this.gridParamters.Size = new System.Drawing.Size(199, 138);
            this.gridParamters.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "sqlParm";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label3.Location = new System.Drawing.Point(0, 151);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "sqlParmTip";
            // 
            // _toolStrip
            // 
            this._toolStrip.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._getPublishedQueryButton,
            this._addPublishedQueryButton,
            this.toolStripSeparator1,
            this._editOrderingQueryButton,
            this.butProperties});
            this._toolStrip.Location = new System.Drawing.Point(0, 0);
            this._toolStrip.Name = "_toolStrip";
            this._toolStrip.Size = new System.Drawing.Size(937, 25);
            this._toolStrip.TabIndex = 7;
            this._toolStrip.Text = "toolStrip1";
            // 
            // _getPublishedQueryButton
            // 
            this._getPublishedQueryButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._getPublishedQueryButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.fav;
            this._getPublishedQueryButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._getPublishedQueryButton.Name = "_getPublishedQueryButton";
            this._getPublishedQueryButton.Size = new System.Drawing.Size(23, 22);
            this._getPublishedQueryButton.Text = "sqlGetPublishedQuery";
            this._getPublishedQueryButton.Click += new System.EventHandler(this.butGetPublishedQuery_Click);
            // 
            // _addPublishedQueryButton
            // 
            this._addPublishedQueryButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._addPublishedQueryButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.favadd;
            this._addPublishedQueryButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._addPublishedQueryButton.Name = "_addPublishedQueryButton";
            this._addPublishedQueryButton.Size = new System.Drawing.Size(23, 22);
            this._addPublishedQueryButton.Text = "sqlPublishQuery";
            this._addPublishedQueryButton.Click += new System.EventHandler(this.butPublishQuery_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // _editOrderingQueryButton
            // 
            this._editOrderingQueryButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._editOrderingQueryButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.sort_ascending;
            this._editOrderingQueryButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._editOrderingQueryButton.Name = "_editOrderingQueryButton";
            this._editOrderingQueryButton.Size = new System.Drawing.Size(23, 22);
            this._editOrderingQueryButton.Text = "queryTablePivotOrderingQuery";
            this._editOrderingQueryButton.Click += new System.EventHandler(this._editOrderingQueryButton_Click);
            // 
            // butProperties
            // 
            this.butProperties.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butProperties.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.memberprops;
            this.butProperties.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butProperties.Name = "butProperties";
            this.butProperties.Size = new System.Drawing.Size(23, 22);
            this.butProperties.Text = "QueryTableProperties";
            this.butProperties.Click += new System.EventHandler(this.butProperties_Click);
            // 
            // insertLocationLabel
            // 
            this.insertLocationLabel.AutoSize = true;
            this.insertLocationLabel.Location = new System.Drawing.Point(9, 37);
            this.insertLocationLabel.Name = "insertLocationLabel";
            this.insertLocationLabel.Size = new System.Drawing.Size(73, 13);
            this.insertLocationLabel.TabIndex = 0;
            this.insertLocationLabel.Text = "insertLocation";
            // 
            // insertLocationPicker
            // 
            this.insertLocationPicker.AllowResizeableControlSelection = false;
            this.insertLocationPicker.DialogPrompt = null;
            this.insertLocationPicker.DialogTitle = null;
            this.insertLocationPicker.Enabled = false;
            this.insertLocationPicker.Location = new System.Drawing.Point(12, 53);
            this.insertLocationPicker.Name = "insertLocationPicker";
            this.insertLocationPicker.ShowTextbox = true;
            this.insertLocationPicker.Size = new System.Drawing.Size(184, 21);
            this.insertLocationPicker.TabIndex = 1;
            // 
            // numCommandTimeout
            // 
            this.numCommandTimeout.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numCommandTimeout.Location = new System.Drawing.Point(725, 55);
            this.numCommandTimeout.Maximum = new decimal(new int[] {
            86400,
            0,
            0,
            0});
            this.numCommandTimeout.Name = "numCommandTimeout";
            this.numCommandTimeout.Size = new System.Drawing.Size(120, 20);
            this.numCommandTimeout.TabIndex = 100004;
            // 
            // lblCommandTimeout
            // 
            this.lblCommandTimeout.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCommandTimeout.AutoSize = true;
            this.lblCommandTimeout.Location = new System.Drawing.Point(722, 37);
            this.lblCommandTimeout.Name = "lblCommandTimeout";
            this.lblCommandTimeout.Size = new System.Drawing.Size(110, 13);
            this.lblCommandTimeout.TabIndex = 100003;
            this.lblCommandTimeout.Text = "conCommandTimeout";
            // 
            // cboConnection
            // 
            this.cboConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboConnection.FormattingEnabled = true;
            this.cboConnection.Location = new System.Drawing.Point(215, 55);
            this.cboConnection.Name = "cboConnection";
            this.cboConnection.Size = new System.Drawing.Size(504, 21);
            this.cboConnection.TabIndex = 100005;
            this.cboConnection.SelectedIndexChanged += new System.EventHandler(this.cboConnection_SelectedIndexChanged);
            // 
            // plainTextSQLBuilder1
            // 
            this.plainTextSQLBuilder1.DynamicIndents = false;
            this.plainTextSQLBuilder1.DynamicRightMargin = false;
            // 
            // QueryTableForm
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.ClientSize = new System.Drawing.Size(937, 693);
            this.Controls.Add(this.cboConnection);
            this.Controls.Add(this.numCommandTimeout);
            this.Controls.Add(this.lblCommandTimeout);
            this.Controls.Add(this._toolStrip);
            this.Controls.Add(this.insertLocationPicker);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.lblConnString);
            this.Controls.Add(this.insertLocationLabel);
            this.Name = "QueryTableForm";
            this.Text = "QueryTableForm";
            this.Controls.SetChildIndex(this.insertLocationLabel, 0);
            this.Controls.SetChildIndex(this.lblConnString, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.splitContainer1, 0);
            this.Controls.SetChildIndex(this.insertLocationPicker, 0);
            this.Controls.SetChildIndex(this._toolStrip, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.lblCommandTimeout, 0);
            this.Controls.SetChildIndex(this.numCommandTimeout, 0);
            this.Controls.SetChildIndex(this.cboConnection, 0);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel1.PerformLayout();
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridParamters)).EndInit();
            this._toolStrip.ResumeLayout(false);
            this._toolStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCommandTimeout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
