/*
 * Grants a Windows account access to a SQL Server database in one batch: it creates the login and
 * the database user when they are missing, adds the user to the reader and writer roles, and
 * grants execute. The static ApplyPermissions does the work and can be called without the form.
 * The dialog pre-fills the account name, runs the grant on Apply and shows the error form on
 * failure.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Forms;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    /// Grants the web site's application pool account access to the repository database: a
    /// Windows login, a database user, read/write on the tables and execute on the procedures.
    /// The form lets the account name be checked before it is applied.
    /// </summary>
    public class ApplyAppPoolPermissions : BaseForm
    {
        private const string GrantSql =
            "DECLARE @sql nvarchar(max);" +
            "IF SUSER_ID(@login) IS NULL BEGIN SET @sql = N'CREATE LOGIN ' + QUOTENAME(@login) + N' FROM WINDOWS'; EXEC(@sql); END;" +
            "IF USER_ID(@login) IS NULL BEGIN SET @sql = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login); EXEC(@sql); END;" +
            "SET @sql = N'ALTER ROLE db_datareader ADD MEMBER ' + QUOTENAME(@login); EXEC(@sql);" +
            "SET @sql = N'ALTER ROLE db_datawriter ADD MEMBER ' + QUOTENAME(@login); EXEC(@sql);" +
            "SET @sql = N'GRANT EXECUTE TO ' + QUOTENAME(@login); EXEC(@sql);";

        private readonly string _connectionString;
        private readonly string _databaseName;

        private Label _userLabel;
        private TextBox _userTextbox;
        private Button _applyButton;
        private Button _cancelButton;

        public ApplyAppPoolPermissions(string connectionString, string databaseName, string appPoolUserName)
        {
            // The text box is created in InitializeComponent, so it must run before the name is
            // set.
            InitializeComponent();
            _connectionString = connectionString;
            _databaseName = databaseName;
            _userTextbox.Text = appPoolUserName;
        }

        public static void ApplyPermissions(string connectionString, string databaseName, string appPoolUserName)
        {
            // InitialCatalog is replaced so that USER_ID, CREATE USER and the role changes apply
            // in the target database, whatever the connection string named.
            var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = databaseName };
            using (var conn = new SqlConnection(builder.ToString()))
            using (var cmd = new SqlCommand(GrantSql, conn))
            {
                cmd.Parameters.AddWithValue("@login", appPoolUserName);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private void _applyButton_Click(object sender, EventArgs e)
        {
            try
            {
                ApplyPermissions(_connectionString, _databaseName, _userTextbox.Text.Trim());
                // Setting DialogResult closes the modal dialog, which happens only when the grant
                // succeeded.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open after the error is shown, so the name can be
                // corrected and applied again.
                using (var error = new ExceptionForm(ex.Message, ex))
                {
                    error.ShowDialog(this);
                }
            }
        }

        private void InitializeComponent()
        {
            _userLabel = new Label();
            _userTextbox = new TextBox();
            _applyButton = new Button();
            _cancelButton = new Button();
            SuspendLayout();
            _userLabel.Text = "Grant the repository database to this account:";
            _userLabel.Location = new Point(12, 9);
            _userLabel.Size = new Size(360, 20);
            _userTextbox.Location = new Point(12, 32);
            _userTextbox.Size = new Size(360, 20);
            _applyButton.Text = "Apply";
            _applyButton.Location = new Point(216, 64);
            _applyButton.Size = new Size(75, 23);
            _applyButton.Click += _applyButton_Click;
            _cancelButton.Text = "Skip";
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new Point(297, 64);
            _cancelButton.Size = new Size(75, 23);
            AcceptButton = _applyButton;
            CancelButton = _cancelButton;
            ClientSize = new Size(384, 99);
            Controls.Add(_userLabel);
            Controls.Add(_userTextbox);
            Controls.Add(_applyButton);
            Controls.Add(_cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "Application pool permissions";
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
