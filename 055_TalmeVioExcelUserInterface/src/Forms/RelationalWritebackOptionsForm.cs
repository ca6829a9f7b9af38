using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// A windows form for setting an extra writeback connection to a relational database. The form has a help button, OK and Cancel. Generating SQL code for whatever is written in the form is optional.
    /// </summary>
    public partial class RelationalWritebackOptionsForm : BaseForm, IRelationalWritebackConfig, IForm
    {

        /// <summary>
        /// The URL for the help page for this form
        /// </summary>
        protected override string HelpUrl => "https://help.example/relational-writeback";

        private WorkbookSet _wbs;
        private Workbook _wb;
        private Connection _conn;

        /// <summary>
        /// Initializes a new instance of RelationalWritebackOptionsForm
        /// </summary>
        public RelationalWritebackOptionsForm(WorkbookSet wbs, Workbook wb): this(wbs, wb, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of RelationalWritebackOptionsForm
        /// </summary>
        public RelationalWritebackOptionsForm(WorkbookSet wbs, Workbook wb, Connection conn)
        {
            _wbs = wbs;
            _wb = wb;

            InitializeComponent();

            // Update text and position
            UpdateForm(this);

            // _typeCombo is a DropDownList, so these two types are the only values
            // ApplyChangesToConnection can read.
            _typeCombo.Items.Clear();
            _typeCombo.Items.Add(DropDownWrapperItemHelper.Create(ConnectionWritebackSettingType.ConnectionId));
            _typeCombo.Items.Add(DropDownWrapperItemHelper.Create(ConnectionWritebackSettingType.ServerDatabase));

            _connectionsCombo.DataEngine = wbs.DataEngine;
            _connectionsCombo.Connections = wb.RelationalConnections;

            // Without a connection, _conn stays null until SetConnection is called. ShowDialog and
            // the sample SQL button both rely on it.
            if (conn != null)
            {
                SetConnection(conn);
            }
        }

        /// <summary>
        /// Set the given connection as the connection on the form
        /// </summary>
        /// <param name="conn">Connection to set</param>
        public void SetConnection(Connection conn)
        {
            _conn = conn;

            _typeCombo.SetSelectedItem(conn.WritebackSettingType);
            switch (conn.WritebackSettingType)
            {
                case ConnectionWritebackSettingType.ConnectionId:
                    _connectionsCombo.SelectedItem = RelationalWritebackHandler.CreateConnection_ConnectionId(_wb, conn);
                    break;
                case ConnectionWritebackSettingType.ServerDatabase:
                    // An empty setting leaves both textboxes empty. A malformed connection string
                    // throws ArgumentException here.
                    SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(conn.WritebackSetting);
                    _serverTextbox.Text = csb.DataSource;
                    _databaseTextbox.Text = csb.InitialCatalog;
                    break;
                default:
                    // An unsupported type throws before the checkbox and timeout values are
                    // loaded.
                    throw new NotImplementedException($"Connection has a {nameof(Connection.WritebackSettingType)} of {conn.WritebackSettingType}, which is not supported.");
            }

            chkDisableDummyWriteback.Checked = conn.NoDummyRelationalWriteback;
            chkTrackWritebackBatches.Checked = conn.TrackWritebackBatches;
            chkTimeout.Checked = conn.WritebackTimeout != null;
            // With no timeout stored, this shows SqlCommand's default CommandTimeout (30 seconds).
            // numTimeout only accepts 0 to 1000, so a stored value outside that range throws
            // ArgumentOutOfRangeException.
            numTimeout.Value = conn.WritebackTimeout ?? new SqlCommand().CommandTimeout;
            // Called directly because setting Checked to its current value does not raise
            // CheckedChanged, so the handler would not run.
            UpdateTimeoutEnabledness();
        }

        private void generatesql_Click(object sender, EventArgs e)
        {
            RelationalWritebackHandler rwh = new RelationalWritebackHandler(_wbs.DataEngine, _wb);
            // The sample is built from the settings already stored on _conn, not from edits made
            // in the form since it opened.
            string sqlCode = rwh.GetSampleStatement(_conn);
            using (PromptText pt = new PromptText("Sql"))
            {
                pt.Multiline = true;
                pt.Result = sqlCode;
                pt.ReadOnly = true;
                pt.FormBorderStyle = FormBorderStyle.Sizable;
                pt.Height = 400;
                pt.ShowDialog(this);
            }
        }

        bool? IForm.ShowDialog()
        {
            DialogResult result = this.ShowDialog();
            // Changes reach the connection only on OK. Cancel leaves it untouched.
            if (result == DialogResult.OK)
            {
                ApplyChangesToConnection(_conn);
            }

            return result == DialogResult.OK;
        }

        /// <summary>
        /// Apply the selections in this form to the connection.
        /// </summary>
        /// <param name="connection">Connection object to apply changes to</param>
        public void ApplyChangesToConnection(Connection connection)
        {
            connection.WritebackSettingType = _typeCombo.GetSelectedValue<ConnectionWritebackSettingType>();
            switch (connection.WritebackSettingType)
            {
                case ConnectionWritebackSettingType.ConnectionId:
                    // With no item selected in _connectionsCombo, the stored connection ID is kept.
                    if (_connectionsCombo.SelectedItem != null)
                    {
                        connection.WritebackConnectionId = _connectionsCombo.SelectedItem.Id;
                    }
                    break;
                case ConnectionWritebackSettingType.ServerDatabase:
                    SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
                    csb.DataSource = this._serverTextbox.Text;
                    csb.InitialCatalog = this._databaseTextbox.Text;
                    // Only server and database are read back in SetConnection, so any other keys
                    // in the earlier setting are dropped. Integrated security is always written.
                    csb.IntegratedSecurity = true;
                    connection.WritebackSetting = csb.ToString();
                    break;
                default:
                    throw new NotImplementedException($"Connection has a {nameof(Connection.WritebackSettingType)} of {connection.WritebackSettingType}, which is not supported.");
            }

            connection.NoDummyRelationalWriteback = this.NoDummyRelationalWriteback;
            connection.TrackWritebackBatches = this.FirePostWritebackEvent;
            if (chkTimeout.Checked)
            {
                // numTimeout has no decimal places, so the cast keeps the whole value, 0 to 1000.
                connection.WritebackTimeout = (int)numTimeout.Value;
            }
            else
            {
                connection.WritebackTimeout = null;
            }
        }

        /// <summary>
        /// The minimum version that the form has been updated to reflect its function. 
        /// Used as part of template updates to adjust the design accordingly.
        /// </summary>
        protected override Version FormDesignChangeVersion => new Version(2025, 3, 0, 0);

        /// <summary>
        /// Whether the dummy relational writeback is disabled.
        /// </summary>
        public bool NoDummyRelationalWriteback => chkDisableDummyWriteback.Checked;

        /// <summary>
        /// Whether writeback batches are tracked when the relational writeback is run.
        /// </summary>
        public bool FirePostWritebackEvent => chkTrackWritebackBatches.Checked;

        private void chkTimeout_CheckedChanged(object sender, EventArgs e)
        {
            UpdateTimeoutEnabledness();
        }

        private void UpdateTimeoutEnabledness()
        {
            numTimeout.Enabled = chkTimeout.Checked;
        }

        private void _typeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateServerSelectionVisibility();
        }

        private void UpdateServerSelectionVisibility()
        {
            switch (_typeCombo.GetSelectedValue<ConnectionWritebackSettingType>())
            {
                // The server/database fields and the connection combo share the same position, so
                // only one set is shown at a time.
                case ConnectionWritebackSettingType.ServerDatabase:
                    _serverLabel.Visible = _serverTextbox.Visible = _databaseLabel.Visible = _databaseTextbox.Visible = true;
                    _connectionsLabel.Visible = _connectionsCombo.Visible = false;
                    break;
                case ConnectionWritebackSettingType.ConnectionId:
                // When nothing is selected, the connection fields are shown.
                default:
                    _serverLabel.Visible = _serverTextbox.Visible = _databaseLabel.Visible = _databaseTextbox.Visible = false;
                    _connectionsLabel.Visible = _connectionsCombo.Visible = true;
                    break;
            }
        }
    }
}
