/*
 * Edits the first row of the XL3System table in a Windows form. The constructor loads the table
 * through a SqlDataAdapter, binds the text boxes and the two combo boxes to its columns, and fills
 * the check boxes and retention boxes by hand. Every edit, whether it comes through the table's
 * change events or the control handlers, reaches OnDataEdited, which sets _hasChanges and raises
 * DataEdited. SaveChanges copies the hand-filled controls into the row before the adapter writes
 * it. CancelChanges rolls the table back and refills those controls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows.Forms;
using TalmeVio.Repository.Admin;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    public class SystemSettings : BaseForm, IEditSqlTable
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox chkVerboseAD;
        private System.Windows.Forms.ComboBox ddlbGroupForAccess;
        private System.Windows.Forms.TextBox txtVersion;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtLocale;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox ddlbSchedulingUser;
        private System.Windows.Forms.TextBox txtDomain;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.CheckBox chkAutoPurge;
        private System.Windows.Forms.CheckBox chkAnonReportActivity;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private TextBox txtCountToKeep;
        private TextBox txtDaysToKeep;
        /// <summary>
        /// Filled once in the constructor; every read and write uses Rows[0].
        /// </summary>
        private DataTable _systemTable;
        private SqlDataAdapter _adapter;
        private string _tableName;
        private SQLAdminController _admin;
        /// <summary>
        /// Set by table events and OnDataEdited, cleared after a save or cancel, and reported
        /// through HasChanges.
        /// </summary>
        private bool _hasChanges;

        public SystemSettings(SQLAdminController admin)
        {
            InitializeComponent();
            InitForm();

            _admin = admin;
            _adapter = new SqlDataAdapter("select * from XL3System", _admin.Connection);
            // Created only for its effect on the adapter: it derives the update commands that
            // _adapter.Update in SaveChanges needs, so the local is never read again.
            SqlCommandBuilder _builder = new SqlCommandBuilder(_adapter);
            _systemTable = new DataTable();
            _adapter.Fill(_systemTable);
            // Subscribed after Fill, so loading the rows does not count as an edit.
            _systemTable.RowChanged += _systemTable_RowChanged;
            _systemTable.ColumnChanged += _systemTable_ColumnChanged;

            SetupControls();
        }

        private void SetupControls()
        {
            txtVersion.DataBindings.Add("Text", _systemTable, "cVersion", true, DataSourceUpdateMode.OnPropertyChanged);
            txtLocale.DataBindings.Add("Text", _systemTable, "cDefaultLocale", true, DataSourceUpdateMode.OnPropertyChanged);
            txtDomain.DataBindings.Add("Text", _systemTable, "cDomain", true, DataSourceUpdateMode.OnPropertyChanged);

            // DataSource and ValueMember are set before the SelectedValue binding so the bound
            // nGroupForAccess can be matched against the list.
            ddlbGroupForAccess.DataSource = _admin.RunSQL("adm_GetGroups");
            ddlbGroupForAccess.DisplayMember = "cDisplayname";
            ddlbGroupForAccess.ValueMember = "nGroupID";

            ddlbGroupForAccess.DataBindings.Add("SelectedValue", _systemTable, "nGroupForAccess", false, DataSourceUpdateMode.OnPropertyChanged);

            ddlbSchedulingUser.DataSource = _admin.RunSQL("adm_GetUsersAndGroups 'N','Y'");
            ddlbSchedulingUser.DisplayMember = "cDisplayname";
            ddlbSchedulingUser.ValueMember = "nMemberID";

            ddlbSchedulingUser.DataBindings.Add("SelectedValue", _systemTable, "nScheduleUserID", false, DataSourceUpdateMode.OnPropertyChanged);

            // The check boxes and retention boxes are not data-bound; they are filled here and
            // written back in SaveChanges.
            UpdateManualFields();
        }

        private void UpdateManualFields()
        {
            // With no rows the unbound controls keep their designer defaults.
            if (_systemTable.Rows.Count > 0)
            {
                DataRow row = _systemTable.Rows[0];
                chkVerboseAD.Checked = EditSQLTable.IsTrue(row["cVerboseActiveDirectoryLogging"]);
                chkAutoPurge.Checked = EditSQLTable.IsTrue(row["cAutoPurgeGroupsUsers"]);
                chkAnonReportActivity.Checked = EditSQLTable.IsTrue(row["cAnonReportActivity"]);
                int iDaysToKeep = EditSQLTable.GetInt(row["nDaysVersionKeep"]);
                // Zero is shown as an empty box, so a stored 30 displays "30" while 0 displays "".
                if (iDaysToKeep == 0)
                {
                    txtDaysToKeep.Text = "";
                }
                else
                {
                    txtDaysToKeep.Text = iDaysToKeep.ToString(CultureInfo.InvariantCulture);
                }

                var iCountToKeep = EditSQLTable.GetInt(row["nCountVersionKeep"]);
                if (iCountToKeep == 0)
                {
                    txtCountToKeep.Text = "";
                }
                else
                {
                    txtCountToKeep.Text = iCountToKeep.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Both this handler and the RowChanged one flag a change even when DataEdited has no
        /// subscriber.
        /// </summary>
        private void _systemTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            _hasChanges = true;
            OnDataEdited();
        }

        private void _systemTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            _hasChanges = true;
            OnDataEdited();
        }

        #region IEditSqlTable
        public bool HasChanges()
        {
            return _hasChanges;
        }

        public void SaveChanges()
        {
            DataRow row = _systemTable.Rows[0];
            row["cVerboseActiveDirectoryLogging"] = chkVerboseAD.Checked ? "Y" : "N";
            row["cAutoPurgeGroupsUsers"] = chkAutoPurge.Checked ? "Y" : "N";
            row["cAnonReportActivity"] = chkAnonReportActivity.Checked ? "Y" : "N";
            // Only a positive integer is stored: "10" saves 10, while "", "abc", "0" or "-3" save
            // DBNull, which keeps an empty box stable across save and reload.
            if (int.TryParse(txtCountToKeep.Text, out int countToKeep) && countToKeep > 0)
            {
                row["nCountVersionKeep"] = countToKeep;
            }
            else
            {
                row["nCountVersionKeep"] = DBNull.Value;
            }

            if (int.TryParse(txtDaysToKeep.Text, out int daysToKeep) && daysToKeep > 0)
            {
                row["nDaysVersionKeep"] = daysToKeep;
            }
            else
            {
                row["nDaysVersionKeep"] = DBNull.Value;
            }

            // Commits any edit the bindings left open so the adapter sees the row as modified.
            row.EndEdit();
            _adapter.Update(_systemTable);
            // Cleared only after Update returns, so a failed write leaves the form marked as
            // changed.
            _hasChanges = false;

            _admin.RunSQL("ap_XL3_RebuildScheduleFolderStructure -1");
        }

        public void CancelChanges()
        {
            // Closes the pending edit so RejectChanges restores the values from the last load or
            // accepted update.
            _systemTable.Rows[0].EndEdit();
            _systemTable.RejectChanges();
            // Refilling the boxes fires their change handlers, which can set _hasChanges;
            // resetting it afterwards undoes that.
            UpdateManualFields();
            _hasChanges = false;
        }

        public string GetTableName()
        {
            // The returned name is a fixed label, not the queried table.
            return "SystemSettings";
        }
        #endregion

        public event EventHandler DataEdited;
        private void OnDataEdited()
        {
            // Without a subscriber, as during construction, the flag is left unchanged here.
            if (DataEdited != null)
            {
                _hasChanges = true;
                DataEdited(this, new EventArgs());
            }
        }

        private void chkVerboseAD_CheckedChanged(object sender, System.EventArgs e)
        {
            OnDataEdited();
        }

        public void AppActivated()
        {
        }

        private void chkAutoPurge_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkAnonReportActivity_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void txtDaysToKeep_TextChanged(object sender, System.EventArgs e)
        {
            OnDataEdited();
        }

        private void txtCountToKeep_TextChanged(object sender, System.EventArgs e)
        {
            OnDataEdited();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the check boxes and retention boxes get change handlers here; edits to bound fields
        /// are seen through the table events.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SystemSettings));
            this.label1 = new System.Windows.Forms.Label();
            this.chkVerboseAD = new System.Windows.Forms.CheckBox();
            this.ddlbGroupForAccess = new System.Windows.Forms.ComboBox();
            this.txtVersion = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.txtLocale = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.ddlbSchedulingUser = new System.Windows.Forms.ComboBox();
            this.txtDomain = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.chkAutoPurge = new System.Windows.Forms.CheckBox();
            this.chkAnonReportActivity = new System.Windows.Forms.CheckBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.txtCountToKeep = new System.Windows.Forms.TextBox();
            this.txtDaysToKeep = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(53, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Database Version:";
            // 
            // chkVerboseAD
            // 
            this.chkVerboseAD.AutoSize = true;
            this.chkVerboseAD.Location = new System.Drawing.Point(56, 76);
            this.chkVerboseAD.Name = "chkVerboseAD";
            this.chkVerboseAD.Size = new System.Drawing.Size(184, 17);
            this.chkVerboseAD.TabIndex = 2;
            this.chkVerboseAD.Text = "Verbose Active Directory Logging";
            this.chkVerboseAD.UseVisualStyleBackColor = true;
            this.chkVerboseAD.CheckedChanged += new System.EventHandler(this.chkVerboseAD_CheckedChanged);
            // 
            // ddlbGroupForAccess
            // 
            this.ddlbGroupForAccess.FormattingEnabled = true;
            this.ddlbGroupForAccess.Location = new System.Drawing.Point(56, 208);
            this.ddlbGroupForAccess.Name = "ddlbGroupForAccess";
            this.ddlbGroupForAccess.Size = new System.Drawing.Size(256, 21);
            this.ddlbGroupForAccess.TabIndex = 6;
            // 
            // txtVersion
            // 
            this.txtVersion.Location = new System.Drawing.Point(56, 44);
            this.txtVersion.Name = "txtVersion";
            this.txtVersion.ReadOnly = true;
            this.txtVersion.Size = new System.Drawing.Size(256, 20);
            this.txtVersion.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(53, 110);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(75, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Default locale:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(53, 176);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(280, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Group membership required for access to " + TextResources.WebProductName + ":";
            // 
            // txtLocale
            // 
            this.txtLocale.Location = new System.Drawing.Point(56, 139);
            this.txtLocale.Name = "txtLocale";
            this.txtLocale.Size = new System.Drawing.Size(256, 20);
            this.txtLocale.TabIndex = 4;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(53, 244);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(86, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Scheduling user:";
            // 
            // ddlbSchedulingUser
            // 
            this.ddlbSchedulingUser.FormattingEnabled = true;
            this.ddlbSchedulingUser.Location = new System.Drawing.Point(56, 276);
            this.ddlbSchedulingUser.Name = "ddlbSchedulingUser";
            this.ddlbSchedulingUser.Size = new System.Drawing.Size(256, 21);
            this.ddlbSchedulingUser.TabIndex = 8;
            // 
            // txtDomain
            // 
            this.txtDomain.Location = new System.Drawing.Point(56, 331);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(256, 20);
            this.txtDomain.TabIndex = 10;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(53, 315);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(46, 13);
            this.label5.TabIndex = 9;
            this.label5.Text = "Domain:";
            // 
            // chkAutoPurge
            // 
            this.chkAutoPurge.AutoSize = true;
            this.chkAutoPurge.Location = new System.Drawing.Point(266, 76);
            this.chkAutoPurge.Name = "chkAutoPurge";
            this.chkAutoPurge.Size = new System.Drawing.Size(222, 17);
            this.chkAutoPurge.TabIndex = 11;
            this.chkAutoPurge.Text = "Purge deleted groups and users on import";
            this.chkAutoPurge.UseVisualStyleBackColor = true;
            this.chkAutoPurge.CheckedChanged += new System.EventHandler(this.chkAutoPurge_CheckedChanged);
            // 
            // chkAnonReportActivity
            // 
            this.chkAnonReportActivity.AutoSize = true;
            this.chkAnonReportActivity.Location = new System.Drawing.Point(54, 461);
            this.chkAnonReportActivity.Name = "chkAnonReportActivity";
            this.chkAnonReportActivity.Size = new System.Drawing.Size(186, 17);
            this.chkAnonReportActivity.TabIndex = 12;
            this.chkAnonReportActivity.Text = "Anonymous Report views in Excel";
            this.chkAnonReportActivity.UseVisualStyleBackColor = true;
            this.chkAnonReportActivity.CheckedChanged += new System.EventHandler(this.chkAnonReportActivity_CheckedChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(53, 364);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(139, 13);
            this.label6.TabIndex = 13;
            this.label6.Text = "Days to keep old Revisions:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(53, 419);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(164, 13);
            this.label7.TabIndex = 14;
            this.label7.Text = "Number of old Revisions to keep:";
            // 
            // txtCountToKeep
            // 
            this.txtCountToKeep.Location = new System.Drawing.Point(56, 435);
            this.txtCountToKeep.Name = "txtCountToKeep";
            this.txtCountToKeep.Size = new System.Drawing.Size(256, 20);
            this.txtCountToKeep.TabIndex = 16;
            this.txtCountToKeep.TextChanged += new System.EventHandler(this.txtCountToKeep_TextChanged);
            // 
            // txtDaysToKeep
            // 
            this.txtDaysToKeep.Location = new System.Drawing.Point(56, 381);
            this.txtDaysToKeep.Name = "txtDaysToKeep";
            this.txtDaysToKeep.Size = new System.Drawing.Size(256, 20);
            this.txtDaysToKeep.TabIndex = 15;
            this.txtDaysToKeep.TextChanged += new System.EventHandler(this.txtDaysToKeep_TextChanged);
            // 
            // SystemSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(566, 503);
            this.Controls.Add(this.txtCountToKeep);
            this.Controls.Add(this.txtDaysToKeep);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.chkAnonReportActivity);
            this.Controls.Add(this.chkAutoPurge);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.ddlbSchedulingUser);
            this.Controls.Add(this.txtLocale);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtVersion);
            this.Controls.Add(this.ddlbGroupForAccess);
            this.Controls.Add(this.chkVerboseAD);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SystemSettings";
            this.Text = "System Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
