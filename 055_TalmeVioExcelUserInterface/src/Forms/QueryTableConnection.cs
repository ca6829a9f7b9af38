/*
 * Dialog that lets the user choose a relational connection type, fill in a server, file or custom
 * connection string plus credentials, and turn them into a RelationalConnection.
 * InitQueryTableConnection must run before the form is used: it stores the workbook set and
 * selects a type, which fires UpdateConnectionType to show the matching panels, refill the
 * authentication choices and recent servers, then UpdateAuthType. GetConnectionString and
 * GetODBCConnectionString build the string from the controls; UpdateConnection wraps it in
 * _connection and runs the logon step. Connect and Check query the data engine for databases, and
 * OK keeps the dialog open when the logon step fails.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ActiveDatabaseSoftware.ActiveQueryBuilder;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.ImageLists;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public partial class QueryTableConnection : BaseForm
	{
		/// <summary>
		/// Supplies user settings (recent servers, last type) and the data engine; must be set
		/// before any type change, since UpdateConnectionType reads it.
		/// </summary>
		private Model.WorkbookSet _wbs;
		/// <summary>
		/// Null until the first UpdateConnection call; reused while the connection type stays the
		/// same.
		/// </summary>
		private Data.RelationalConnection _connection;

		public QueryTableConnection()
		{
			InitializeComponent();
			UpdateForm(this);

			// Set the imagelist for the list of databases
			listDBs.SmallImageList = ConnectionImages.GetSmallImages();
		}
		  
		public void InitQueryTableConnection(Model.WorkbookSet wbs)
		{
			// Assigned first because setting ddlbType.SelectedIndex below fires
			// UpdateConnectionType, which reads _wbs.
			_wbs = wbs;

			ddlbType.Items.Clear();

			// Falls back to the first enum value when the last-used type from user settings is not
			// found.
			int selectedIndex = 0;
			foreach (RelationalConnectionType type in System.Enum.GetValues(typeof(RelationalConnectionType)))
			{
				var item = DropDownWrapperItemHelper.Create(type, TextResources.GetString("queryTableConn" + type));
				ddlbType.Items.Add(item);

				if (type == _wbs.UserSettings.LastRelationalServertype)
				{
					selectedIndex = ddlbType.Items.Count - 1;
				}
			}

			ddlbType.SelectedIndex = selectedIndex;
			rngCustom.InitExcelRangePicker(wbs);
		}

		public void InitQueryTableConnection(Model.WorkbookSet wbs, Data.RelationalConnection existingConn)
		{
            InitQueryTableConnection(wbs);

            // Selecting the type may refill ddlbAuthType and txtServer through
            // UpdateConnectionType, so the auth option and server text are set only after this
            // call.
            DropDownWrapperItemHelper.SetSelectedItem(this.ddlbType, existingConn.Type);

			if(existingConn.PromptCredentials
				|| existingConn.ConnectionString.Value.Contains("pwd",StringComparison.InvariantCultureIgnoreCase)
				|| existingConn.ConnectionString.Value.Contains("password", StringComparison.InvariantCultureIgnoreCase))
			{
				//credentials are prompted or a user name and password exist in the connection string
				//select the user name and password option
				this.ddlbAuthType.SelectedIndex = this.ddlbAuthType.Items.Count - 1;
				// For types whose auth list is empty (SQLServer, Teradata), Count - 1 is -1, which
				// clears the selection and leaves the credential fields enabled.
				this.chkPromptLogin.Checked = existingConn.PromptCredentials;
            }

			// Overrides the recent-server default chosen by UpdateConnectionType.
			this.txtServer.Text = existingConn.Server;
        }

		protected override void OnShown(EventArgs e)
		{
			// Owner is only available once the dialog is shown, so it is passed to the range
			// picker here rather than in the constructor.
			this.rngCustom.SetPermanentlyVisibleForms(new Form[] { this.Owner });

			base.OnShown(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			// Releases the list view's reference to the image list supplied by ConnectionImages.
			this.listDBs.SmallImageList = null;

			base.OnClosed(e);
		}

		private void ddlbType_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateConnectionType();
		}

		private RelationalConnectionType GetConnType()
		{
			// With no selection, SQLServer7x_OLEDB is assumed so callers always get a valid type.
			return (ddlbType.SelectedItem != null)
				? DropDownWrapperItemHelper.GetSelectedValue<RelationalConnectionType>(ddlbType)
				: RelationalConnectionType.SQLServer7x_OLEDB;
		}

		#region Public interface

		public RelationalConnection Connection
		{
			get { return _connection; }
		}

		public RelationalConnectionType ConnectionType
		{
			get { return GetConnType(); }
		}

		/// <summary>
		/// Return a variable of the connection string, so that it may be either a range or a string
		/// </summary>
		public IVariable<string> ConnectionStringVariable
		{
			get
			{
				RelationalConnectionType type = GetConnType();
				switch (type)
				{
					case RelationalConnectionType.OleDB:
					case RelationalConnectionType.ODBC:
						// For custom OLE DB or ODBC strings picked from a range, the variable
						// stays tied to the range instead of a copied string.
						if (rngCustom.IsRange)
						{
							return new TalmeVio.Model.StringRangeVariable(rngCustom.Range);
						}
						break;
				}
				// Every other case returns a snapshot of the string built from the controls.
				return new StringVariable(GetConnectionString());
			}
		}
		#endregion Public interface

		private string GetODBCConnectionString()
		{
			RelationalConnectionType type = GetConnType();
			if(type == RelationalConnectionType.ODBC)
			{
				// ODBC takes the custom text or the range's text as is, without the builder.
				return rngCustom.IsRange ? rngCustom.Range.Text : rngCustom.Text;
			}

			OdbcConnectionStringBuilder cb = new OdbcConnectionStringBuilder();

			if(type == RelationalConnectionType.MySQL)
			{
				cb.Driver = "{MySQL ODBC 5.1 Driver}";
				cb["Server"] = this.txtServer.Text;

				// Database is added only after the user has picked one from the list filled by
				// Connect.
				if(this.listDBs.SelectedItems.Count > 0)
				{
					cb["Database"] = this.listDBs.SelectedItems[0].Text;
				}

				// Port is written only when the checkbox is ticked, so the box's 3306 default is
				// otherwise not sent.
				if(this.chkMySQLPort.Checked)
				{
					cb["Port"] = this.txtMySQLPort.Text;
				}
			}
			else if(type == RelationalConnectionType.Access)
			{
				cb.Driver = "{Microsoft Access Driver (*.mdb, *.accdb)}";
				cb["Dbq"] = this.txtFileName.Text;
			}

			return cb.ConnectionString;
		}

		private string GetConnectionString()
		{
			RelationalConnectionType type = GetConnType();

			// Types that are not OLE DB are built as ODBC strings.
			if (!RelationalConnection.IsConnectionOleDB(type))
			{
				return GetODBCConnectionString();
			}

			// Special cases - get connection strings stored in workbook
			if (type == RelationalConnectionType.OleDB)
			{
				return rngCustom.IsRange ? rngCustom.Range.Text : rngCustom.Text;
			}

			OleDbConnectionStringBuilder cb = new OleDbConnectionStringBuilder();

			switch (type)
			{
				case RelationalConnectionType.SQLServer7x_OLEDB:
					cb.Provider = "SQLOLEDB";
					break;

				case RelationalConnectionType.SQLServer:
					cb.Provider = "SQLNCLI10";
					break;

				case RelationalConnectionType.Oracle:
					cb.Provider = "OraOLEDB.Oracle";
					break;

				case RelationalConnectionType.Teradata:
					cb.Provider = "TDOLEDB";
					break;

				// Access sets no provider here.
				case RelationalConnectionType.Access:
					break;
			}
	
			cb.DataSource = txtServer.Text;

			// Index 0 is the Windows option in the SQLServer7x and Oracle lists; with an empty
			// list no integrated-security key is added. User name and password never go into the
			// string; UpdateConnection passes them on the connection object.
			if (ddlbAuthType.SelectedIndex == 0 && ddlbAuthType.Items.Count > 0)
			{
				// Windows NT authentication
				if (type == RelationalConnectionType.Oracle)
				{
					cb["OSAuthent"] = "1";
				}
				else
				{
					cb["Trusted_Connection"] = "Yes";
				}
			}

			if(this.listDBs.SelectedItems.Count > 0 && type != RelationalConnectionType.Oracle)
			{
				//Oracle specifies the database as the data source and uses the "Initial Catalog" for the schema
				//To avoid this mess, we won't specify the initial catalog if the user chose Oracle as the type
				cb["Initial Catalog"] = this.listDBs.SelectedItems[0].Text;
			}


			return cb.ConnectionString;
		}

		/// <summary>
		/// Resets every panel to its server-based default first, so each case only changes what
		/// differs for its type.
		/// </summary>
		private void UpdateConnectionType()
		{
			RelationalConnectionType type = GetConnType();

			pnlFileName.Visible = false;
			pnlCustom.Visible = false;
			pnlConnect.Visible = true;
			txtServer.Visible = true;
			panMySQL.Visible = false;

			// Cleared before the switch so no type keeps another type's options; SQLServer,
			// Teradata, OleDB and ODBC end with an empty list.
			ddlbAuthType.Items.Clear();

			switch (type)
			{
				case RelationalConnectionType.SQLServer7x_OLEDB:
					ddlbAuthType.Items.AddRange(new object[] { "Windows Authentication", "SQL Server Authentication" });
					ddlbAuthType.SelectedIndex = 0;
					ddlbAuthType.Visible = true;
					break;

				case RelationalConnectionType.SQLServer:
					ddlbAuthType.Visible = false;
					break;

				case RelationalConnectionType.Teradata:
					ddlbAuthType.Visible = false;
					break;

				case RelationalConnectionType.Access:
					ddlbAuthType.Items.AddRange(new object[] { "No authentication", "Requires Authentication"});
					ddlbAuthType.SelectedIndex = 0;

					ddlbAuthType.Visible = true;
					txtServer.Visible = false;
					pnlFileName.Visible = true;
					break;

				case RelationalConnectionType.Oracle:
					ddlbAuthType.Items.AddRange(new object[] { "Windows Authentication", "Oracle Server Authentication" });
					ddlbAuthType.SelectedIndex = 0;
					ddlbAuthType.Visible = true;
					break;
				
				case RelationalConnectionType.MySQL:
					ddlbAuthType.Items.AddRange(new object[] { "No authentication", "Requires Authentication"});
					ddlbAuthType.SelectedIndex = 0;
					ddlbAuthType.Visible = true;
					panMySQL.Visible = true;
					break;

				case RelationalConnectionType.OleDB:
				case RelationalConnectionType.ODBC:
					ddlbAuthType.Visible = false;

					pnlCustom.Visible = true;
					pnlConnect.Visible = false;
					txtServer.Visible = false;
					break;
			}

			listDBs.Items.Clear();

			// Populate default server list
			txtServer.Items.Clear();
			// Recent servers are kept per type, so switching type swaps the suggestions.
			txtServer.Items.AddRange(_wbs.UserSettings.RecentRelationalServers.GetServers(type).ToArray());

			if (txtServer.Items.Count > 0)
			{
				txtServer.SelectedIndex = 0;
			}
			else
			{
				txtServer.Text = "";
			}

			// Called explicitly because types with an empty auth list never raise
			// SelectedIndexChanged after the Clear.
			UpdateAuthType();
		}

		private void UpdateAuthType()
		{
			// Credentials are enabled for any option other than the first, or when there are no
			// options; e.g. Access with "Requires Authentication" (index 1) enables them, "No
			// authentication" (index 0) disables them.
			bool enable = (ddlbAuthType.SelectedIndex != 0 || ddlbAuthType.Items.Count == 0);
			this.txtPassword.Enabled = enable;
			this.txtUserName.Enabled = enable;
			this.lblUserName.Enabled = enable;
			this.lblPassword.Enabled = enable;
			this.chkPromptLogin.Visible = enable;

			if(!this.chkPromptLogin.Visible)
			{
				// Unticked when hidden so PromptCredentials cannot report a prompt the user can no
				// longer see.
				this.chkPromptLogin.Checked = false;
			}
		}

		private void ddlbAuthType_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateAuthType();
		}

		private void butConnect_Click(object sender, EventArgs e)
		{
			// Passing true clears the stored password, so the logon step runs before databases are
			// listed.
			if (UpdateConnection(true))
			{
				listDBs.Items.Clear();
				listDBs.View = System.Windows.Forms.View.List;

				try
				{
					// Get a list of databases for this server

					List<Dictionary<string, string>> dbs = _wbs.DataEngine.GetDatabases(_connection).OrderBy(db => db["CATALOG_NAME"]).ToList();

					// Names are sorted by CATALOG_NAME and each gets image index 0 from the
					// connection image list.
					dbs.ForEach(db => listDBs.Items.Add(db["CATALOG_NAME"], 0));

					// Save successful servers in the user data model.
					if (listDBs.Items.Count > 0 && _connection.Type != RelationalConnectionType.Access)
					{
						// Access is excluded because its server box is hidden and the file path is
						// used instead; a server is remembered only when it returned databases.
						_wbs.UserSettings.RecentRelationalServers.AddServer(_connection.Type, txtServer.Text);
					}
					_wbs.UserSettings.LastRelationalServertype = _connection.Type;
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex);
				}
				finally
				{
					Cursor = Cursors.Default;
				}

				if(listDBs.Items.Count > 0 && _connection.Type != RelationalConnectionType.Access)
				{
					_wbs.UserSettings.RecentRelationalServers.AddServer(_connection.Type, txtServer.Text);
				}
				_wbs.UserSettings.LastRelationalServertype = _connection.Type;
			}
		}

		public bool PromptCredentials
		{
			get
			{
				return chkPromptLogin.Checked;
			}
		}

		/// <summary>
		/// SQLServer7x_OLEDB and SQLServer share the MSSQL provider, PostgreSQL and AmazonRedshift
		/// share the PostgreSQL one, and any type not listed gets the universal provider.
		/// </summary>
		public static BaseSyntaxProvider GetSyntaxProvider(RelationalConnectionType type)
		{
			// Rebuild our syntax object for the soon to be joined database
			switch (type)
			{
				case RelationalConnectionType.SQLServer7x_OLEDB:
				case RelationalConnectionType.SQLServer:
					return new MSSQLSyntaxProvider();
				case RelationalConnectionType.Access:
					return new MSAccessSyntaxProvider();
				case RelationalConnectionType.Oracle:
					return new OracleSyntaxProvider();

				case RelationalConnectionType.MySQL:
					return new MySQLSyntaxProvider();

				case RelationalConnectionType.PostgreSQL:
				case RelationalConnectionType.AmazonRedshift:
					return new PostgreSQLSyntaxProvider();

				default:
					return new UniversalSyntaxProvider();
			}

		}
		private void butBrowse_Click(object sender, EventArgs e)
		{
			dlgOpenFile.Filter = @"Access Database (*.mdb,*.accdb)|*.mdb;*.accdb|All Files (*.*)|*.*";
			if (dlgOpenFile.ShowDialog(this) == DialogResult.OK)
			{
				txtFileName.Text = dlgOpenFile.FileName;
			}
		}

		/// <summary>
		/// Runs the same connection and database query as Connect, but only reports success; any
		/// exception from either step is shown instead.
		/// </summary>
		private void butTest_Click(object sender, EventArgs e)
		{
			try
			{
				if (UpdateConnection(true))
				{
					List<Dictionary<string, string>> dbs = _wbs.DataEngine.GetDatabases(_connection);
					MessageBox.Show(TextResources.GetString("qtConnOK"));
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}


		/// <summary>
		/// Double-clicking a database confirms the dialog with that database selected.
		/// </summary>
		private void listDBs_DoubleClick(object sender, EventArgs e)
		{
			//Use Perform click, because this allows the OK button to check for errors
			//and update the _connection variable
			butOK.PerformClick();
		}

		private void chkMySQLPort_CheckedChanged(object sender, EventArgs e)
		{
			txtMySQLPort.Enabled = chkMySQLPort.Checked;
		}

		private void flowLayoutPanel1_Resize(object sender, EventArgs e)
		{
			//Resize all this forms controls so that they
			//are the same width as the flow layout panel
			foreach (Control c in flowLayoutPanel1.Controls)
			{
				// Stretches each child to the panel's right edge; e.g. width 565 and Left 3 gives
				// 562.
				c.Width = flowLayoutPanel1.Width - c.Left;
			}
		}

		private void chkPromptLogin_CheckedChanged(object sender, EventArgs e)
		{
			// Typed credentials are disabled while the user will be prompted at logon.
			this.panelCredentials.Enabled = !chkPromptLogin.Checked;
		}

		private bool UpdateConnection(bool forcePrompt)
		{
			// A new connection is created when none exists or the type changed; otherwise only its
			// connection string is replaced.
			if (_connection == null || _connection.Type != ConnectionType)
			{
				_connection = new RelationalConnection(ConnectionType, ConnectionStringVariable);
			}
			else
			{
				_connection.ConnectionString = ConnectionStringVariable;
			}

			_connection.PromptCredentials = this.chkPromptLogin.Checked;

			// The typed user name and password are copied only when prompting is off.
			if (!_connection.PromptCredentials)
			{
				// Typed credentials are copied only when prompting is off.
				_connection.PromptedUserID = this.txtUserName.Text;
				_connection.PromptedPassword = this.txtPassword.Text;
			}

			if (forcePrompt)
			{
				// Clearing the password leaves the logon step without one, as Connect and Check
				// request.
				_connection.PromptedPassword = null;
			}

			//bool perform a prompt, if we haven't already got a password...
			return ConnectionLogonForm.DoSqlConnectionLogon(_wbs, _connection);
		}

		private void butOK_Click(object sender, EventArgs e)
		{
			// butOK has DialogResult.OK, so setting None here cancels the close when the logon
			// step fails.
			if (!UpdateConnection(false))
			{
				//don't close
				DialogResult = DialogResult.None;
			}
		}
	}
}
