/*
 * Dialog that collects a SQL Server name, a database name and a trust-server-certificate flag,
 * then checks them before the caller builds a SQLAdminController. Validation runs in this order:
 * server given, server reachable, database given, then the repository database check, whose result
 * decides success. Any exception from either remote check is shown in an ExceptionForm and counts
 * as failure. If both names were passed in, ShowDialog validates first and returns OK without
 * showing the form when that succeeds. The OK button closes the form only after validation passes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Repository.Admin;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    /// <summary>
    /// For entering the server and database name for the repository connection string
    /// </summary>
    public class SQLServerDetails : BaseForm
    {
        /// <summary>
        /// Indicates if the server and database details are populated
        /// </summary>
        private bool _serverDatabaseDetailsPopulated;

        private IContainer components;
        private Label _serverLabel;
        private Label _databaseLabel;
        private TextBox _serverTextbox;
        private TextBox _databaseTextbox;
        private Button _cancelButton;
        private Button _okButton;
        private Button _testConnectionButton;
        private CheckBox _trustServerCertificateCheckbox;

        public SQLServerDetails(string server, string database, bool trustServerCertificate)
        {
            InitializeComponent();
            InitForm();

            // A blank argument leaves the designer's default text in the box.
            if (!string.IsNullOrWhiteSpace(server))
            {
                _serverTextbox.Text = server;
            }
            if (!string.IsNullOrWhiteSpace(database))
            {
                _databaseTextbox.Text = database;
            }

            _trustServerCertificateCheckbox.Checked = trustServerCertificate;

            // Only the constructor arguments count; designer defaults do not, so the form is
            // always shown when either argument was blank.
            _serverDatabaseDetailsPopulated = !string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(database);
        }

        /// <summary>
        /// This method hides ShowDialog, so the skip applies only when it is called through a
        /// SQLServerDetails reference, not through a Form.
        /// </summary>
        public new DialogResult ShowDialog(IWin32Window owner)
        {
            if (_serverDatabaseDetailsPopulated)
            {
                // no need to show the form if nothings been changed since the last valid connection
                if (ValidateConnection())
                {
                    return DialogResult.OK;
                }
            }

            // If silent validation failed, its message has already been shown and the form now
            // opens so the user can correct the values.
            return base.ShowDialog(owner);
        }

        /// <summary>
        /// Reads the current text boxes on each call, so call it only after the dialog returns OK.
        /// </summary>
        public SQLAdminController GetSqlAdminController()
        {
            return new SQLAdminController(_serverTextbox.Text, _databaseTextbox.Text, _trustServerCertificateCheckbox.Checked);
        }

        private void _testConnectionButton_Click(object sender, EventArgs e)
        {
            if (ValidateConnection())
            {
                MessageBox.Show("Connection succeeded.");
            }
        }

        /// <summary>
        /// Tests the connection with the server and triggers an upgrade of the repository if necessary
        /// </summary>
        /// <returns></returns>
        private bool ValidateConnection()
        {
            if (string.IsNullOrWhiteSpace(_serverTextbox.Text))
            {
                MessageBox.Show("Server is required.");
                return false;
            }

            try
            {
                if (!SQLAdminController.ValidateServer(_serverTextbox.Text))
                {
                    MessageBox.Show("A connection to the server could not be made.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // display the error
                using (var federror = new ExceptionForm(ex.Message, ex))
                {
                    // The using block disposes the error form after it closes; false is then
                    // returned from inside it.
                    federror.ShowDialog();
                    return false;
                }
            }

            // The database is checked only after the server is reachable, so an empty database
            // with a bad server reports the server problem.
            if (string.IsNullOrWhiteSpace(_databaseTextbox.Text))
            {
                MessageBox.Show("Database is required.");
                return false;
            }

            try
            {
                // test for repository needing an upgrade
                return WebConfig.CheckRepositoryDatabaseUpdated(SQLAdminController.GetConnectionString(_serverTextbox.Text, _databaseTextbox.Text, _trustServerCertificateCheckbox.Checked), "IIS APPPOOL\\TalmeVio", false, null);
            }
            catch (Exception ex)
            {
                // display the error
                using (var federror = new ExceptionForm(ex.Message, ex))
                {
                    federror.ShowDialog();
                    return false;
                }
            }
        }

        private void _okButton_Click(object sender, EventArgs e)
        {
            if (ValidateConnection())
            {
                // The OK button has no DialogResult of its own, so a failed validation leaves the
                // form open.
                DialogResult = DialogResult.OK;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this._serverLabel = new Label();
            this._databaseLabel = new Label();
            this._serverTextbox = new TextBox();
            this._databaseTextbox = new TextBox();
            this._cancelButton = new Button();
            this._okButton = new Button();
            this._testConnectionButton = new Button();
            this._trustServerCertificateCheckbox = new CheckBox();
            this.SuspendLayout();
            // 
            // _serverLabel
            // 
            this._serverLabel.AutoSize = true;
            this._serverLabel.Location = new Point(9, 15);
            this._serverLabel.Name = "_serverLabel";
            this._serverLabel.Size = new Size(38, 13);
            this._serverLabel.TabIndex = 0;
            this._serverLabel.Text = "Server";
            // 
            // _databaseLabel
            // 
            this._databaseLabel.AutoSize = true;
            this._databaseLabel.Location = new Point(9, 41);
            this._databaseLabel.Name = "_databaseLabel";
            this._databaseLabel.Size = new Size(53, 13);
            this._databaseLabel.TabIndex = 2;
            this._databaseLabel.Text = "Database";
            // 
            // _serverTextbox
            // 
            this._serverTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._serverTextbox.Location = new Point(106, 12);
            this._serverTextbox.Name = "_serverTextbox";
            this._serverTextbox.Size = new Size(294, 20);
            this._serverTextbox.TabIndex = 1;
            this._serverTextbox.Text = "(local)";
            // 
            // _databaseTextbox
            // 
            this._databaseTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this._databaseTextbox.Location = new Point(106, 38);
            this._databaseTextbox.Name = "_databaseTextbox";
            this._databaseTextbox.Size = new Size(294, 20);
            this._databaseTextbox.TabIndex = 3;
            this._databaseTextbox.Text = "Dorrilia XL Web";
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._cancelButton.DialogResult = DialogResult.Cancel;
            this._cancelButton.Location = new Point(325, 154);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new Size(75, 23);
            this._cancelButton.TabIndex = 8;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _okButton
            // 
            this._okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._okButton.Location = new Point(244, 154);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new Size(75, 23);
            this._okButton.TabIndex = 7;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new EventHandler(this._okButton_Click);
            // 
            // _testConnectionButton
            // 
            this._testConnectionButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._testConnectionButton.Location = new Point(273, 64);
            this._testConnectionButton.Name = "_testConnectionButton";
            this._testConnectionButton.Size = new Size(127, 23);
            this._testConnectionButton.TabIndex = 4;
            this._testConnectionButton.Text = "Test Connection";
            this._testConnectionButton.UseVisualStyleBackColor = true;
            this._testConnectionButton.Click += new EventHandler(this._testConnectionButton_Click);
            // 
            // _trustServerCertificateCheckbox
            // 
            this._trustServerCertificateCheckbox.AutoSize = true;
            this._trustServerCertificateCheckbox.Location = new Point(12, 68);
            this._trustServerCertificateCheckbox.Name = "_trustServerCertificateCheckbox";
            this._trustServerCertificateCheckbox.Size = new Size(131, 17);
            this._trustServerCertificateCheckbox.TabIndex = 10;
            this._trustServerCertificateCheckbox.Text = "Trust server certificate";
            this._trustServerCertificateCheckbox.UseVisualStyleBackColor = true;
            // 
            // SQLServerDetails
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new Size(412, 189);
            this.Controls.Add(this._trustServerCertificateCheckbox);
            this.Controls.Add(this._testConnectionButton);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._databaseTextbox);
            this.Controls.Add(this._serverTextbox);
            this.Controls.Add(this._databaseLabel);
            this.Controls.Add(this._serverLabel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "SQLServerDetails";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "SQL Server Details";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
