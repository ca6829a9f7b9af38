/*
 * A form edits one row of XL3Groups, loaded by group id through a SqlDataAdapter whose insert and
 * update commands come from a SqlCommandBuilder. Text boxes and the two combo boxes are bound
 * straight to that row, while the permission check boxes are copied in by UpdateManualFields and
 * written back as "Y"/"N" only in SaveChanges. Table change events and check box handlers feed
 * _hasChanges and the DataEdited event. Member additions and deletions run stored procedures at
 * once, apart from SaveChanges and CancelChanges. A group id of -1 means a new group: a blank row
 * is inserted on save and member editing is disabled.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Repository.Admin;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Web.Config.Forms.SQLAdmin;

namespace TalmeVio.Web.Config.Forms
{
    public class EditGroup : BaseForm, IEditSqlTable
    {
        /// <summary>
        /// Set by the table's change events and by OnDataEdited; cleared after SaveChanges or
        /// CancelChanges.
        /// </summary>
        bool _hasChanges = false;

        DataTable _GroupTable;
        SqlDataAdapter _adapter;
        /// <summary>
        /// Built from the id, so group 42 gives "Group42" and a new group gives "Group-1".
        /// </summary>
        string _tableName;
        SQLAdminController _admin;
        int _GroupID;

        private IContainer components = null;
        private Label label1;
        private TextBox txtGroupID;
        private TextBox txtDomain;
        private Label label3;
        private TextBox txtDisplayName;
        private Label label4;
        private TextBox txtSid;
        private Label label6;
        private TextBox txtCreated;
        private Label label7;
        private TextBox txtUpdated;
        private Label label8;
        private Label label9;
        private ComboBox ddlbStartupReport;
        private Label label2;
        private ListBox listMembers;
        private Button butAdd;
        private Button butDelete;
        private CheckBox chkCanAdminSchedule;
        private CheckBox chkCanSchedule;
        private CheckBox chkImportExport;
        private ComboBox ddlbCommentLevel;
        private Label label13;
        private CheckBox chkCanSubscribe;
        private CheckBox chkCanTag;

        public EditGroup(SQLAdminController admin, int nGroupID)
        {
            InitializeComponent();
            InitForm();

            _tableName = "Group" + nGroupID.ToString();

            _GroupID = nGroupID;
            _admin = admin;
            // For -1 the query matches no row, so the table gets its columns but no data.
            _adapter = new SqlDataAdapter("select * from XL3Groups where nGroupID = " + nGroupID.ToString(), admin.Connection);
            SqlCommandBuilder builder = new SqlCommandBuilder(_adapter);
            _GroupTable = new DataTable();
            // Fill runs before the change handlers are attached, so loading the row does not count
            // as an edit.
            _adapter.Fill(_GroupTable);

            if (nGroupID == -1)
            {
                // The blank row is in the Added state, so the adapter's Update turns it into an
                // insert.
                _GroupTable.Rows.Add(_GroupTable.NewRow());
            }

            _GroupTable.RowChanged += new DataRowChangeEventHandler(_GroupTable_RowChanged);
            _GroupTable.ColumnChanged += new DataColumnChangeEventHandler(_GroupTable_ColumnChanged);

            SetupControls();
        }

        void _GroupTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            _hasChanges = true;
            OnDataEdited();
        }

        void _GroupTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            _hasChanges = true;
            OnDataEdited();
        }

        void SetupControls()
        {
            // OnPropertyChanged pushes each keystroke into the row, which raises ColumnChanged and
            // marks the form as edited.
            txtGroupID.DataBindings.Add("Text", _GroupTable, "nGroupID", true, DataSourceUpdateMode.OnPropertyChanged);
            txtDisplayName.DataBindings.Add("Text", _GroupTable, "cDisplayName", true, DataSourceUpdateMode.OnPropertyChanged);
            txtDomain.DataBindings.Add("Text", _GroupTable, "cDomain", true, DataSourceUpdateMode.OnPropertyChanged);
            txtSid.DataBindings.Add("Text", _GroupTable, "cSid", true, DataSourceUpdateMode.OnPropertyChanged);
            txtCreated.DataBindings.Add("Text", _GroupTable, "dtCreated", true, DataSourceUpdateMode.OnPropertyChanged);
            txtUpdated.DataBindings.Add("Text", _GroupTable, "dtUpdated", true, DataSourceUpdateMode.OnPropertyChanged);

            // The list of valid startup reports depends on the group id, so a new group passes -1.
            ddlbStartupReport.DataSource = _admin.RunSQL("adm_GetValidGroupStartupReports " + _GroupID.ToString());
            ddlbStartupReport.DisplayMember = "cDescription";
            ddlbStartupReport.ValueMember = "cReportID";
            // The selected item's cReportID is stored in the row's cStartupReport column.
            ddlbStartupReport.DataBindings.Add("SelectedValue", _GroupTable, "cStartupReport", false, DataSourceUpdateMode.OnPropertyChanged);

            ddlbCommentLevel.DataSource = _admin.RunSQL("adm_GetCommentLevels");
            ddlbCommentLevel.DisplayMember = "cDescription";
            ddlbCommentLevel.ValueMember = "cLevel";
            ddlbCommentLevel.DataBindings.Add("SelectedValue", _GroupTable, "cCommentLevel", false, DataSourceUpdateMode.OnPropertyChanged);

            // Check boxes are not data-bound, so their state is copied from the row here.
            UpdateManualFields();

            // A row with a domain value locks the security key and display name. A new row's
            // DBNull domain gives an empty string, so both stay editable.
            bool bReadOnly = !string.IsNullOrEmpty(_GroupTable.Rows[0]["cDomain"].ToString());

            txtGroupID.ReadOnly = true;
            txtDomain.ReadOnly = true;
            txtSid.ReadOnly = bReadOnly;
            txtDisplayName.ReadOnly = bReadOnly;
            txtUpdated.ReadOnly = true;
            txtCreated.ReadOnly = true;


            // A new group has no id yet, so members cannot be edited until it is saved.
            if (_GroupID == -1)
            {
                listMembers.Enabled = butAdd.Enabled = butDelete.Enabled = false;
            }
            else
            {
                listMembers.Enabled = butAdd.Enabled = butDelete.Enabled = true;

                UpdateMembers();
            }
        }

        void UpdateMembers()
        {
            listMembers.DataSource = _admin.RunSQL("ap_Xl3_GetGroupMembers " + _GroupID.ToString());
            listMembers.DisplayMember = "cDisplayName";
            // Delete reads this nGroupID column as the member's id.
            listMembers.ValueMember = "nGroupID";
        }

        void UpdateManualFields()
        {
            // The guard covers an id that matched no row, leaving the check boxes as they are.
            if (_GroupTable.Rows.Count > 0)
            {
                DataRow gp = _GroupTable.Rows[0];

                chkCanSchedule.Checked = EditSQLTable.IsTrue(gp["cAllowScheduling"]);
                chkCanAdminSchedule.Checked = EditSQLTable.IsTrue(gp["cAllowSchedulingAdmin"]);
                chkImportExport.Checked = EditSQLTable.IsTrue(gp["cAllowImportExport"]);
                chkCanSubscribe.Checked = EditSQLTable.IsTrue(gp["cAllowSubscriptions"]);
                chkCanTag.Checked = EditSQLTable.IsTrue(gp["cAllowTagging"]);
            }
        }

        public bool HasChanges()
        {
            return _hasChanges;
        }

        public void SaveChanges()
        {
            // Assumes row 0 exists, which holds for a loaded group and for the blank row of a new
            // one.
            DataRow gp = _GroupTable.Rows[0];
            gp["dtUpdated"] = DateTime.Now;

            if (_GroupID == -1)
            {
                gp["dtCreated"] = DateTime.Now;
            }

            gp["cAllowScheduling"] = chkCanSchedule.Checked ? "Y" : "N";
            gp["cAllowSchedulingAdmin"] = chkCanAdminSchedule.Checked ? "Y" : "N";
            gp["cAllowImportExport"] = chkImportExport.Checked ? "Y" : "N";
            gp["cAllowSubscriptions"] = chkCanSubscribe.Checked ? "Y" : "N";
            gp["cAllowTagging"] = chkCanTag.Checked ? "Y" : "N";
            
            // Commits any pending bound edit so it is part of the changes the adapter sends.
            gp.EndEdit();
            // Issues an insert for a new row or an update for a modified one, using the builder's
            // commands.
            _adapter.Update(_GroupTable);

            _hasChanges = false;

            // _GroupID stays -1 after the insert, so the new-group form closes rather than staying
            // open without a usable id.
            if (_GroupID == -1)
                Close();
        }

        public void CancelChanges()
        {
            // Ends the current edit first so RejectChanges also reverts what was typed in it.
            _GroupTable.Rows[0].EndEdit();
            _GroupTable.RejectChanges();

            // A new group's blank row was never accepted, so RejectChanges removes it; a fresh
            // blank row is added back without counting as an edit.
            if (_GroupTable.Rows.Count == 0)
            {
                _GroupTable.RowChanged -= new DataRowChangeEventHandler(_GroupTable_RowChanged);
                _GroupTable.Rows.Add(_GroupTable.NewRow());
                _GroupTable.RowChanged += new DataRowChangeEventHandler(_GroupTable_RowChanged);
            }

            // Reverting the row does not touch the unbound check boxes, so they are reloaded from
            // it.
            UpdateManualFields();

            _hasChanges = false;
        }

        public string GetTableName()
        {
            return _tableName;
        }

        void OnDataEdited()
        {
            // The flag is set here only while a handler is attached; the table change handlers set
            // it unconditionally.
            if (DataEdited != null)
            {
                _hasChanges = true;
                DataEdited(this, new EventArgs());
            }
        }

        public event EventHandler DataEdited;

        private void chkPersonalFolders_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanSchedule_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanAdminSchedule_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void listMembers_SelectedValueChanged(object sender, EventArgs e)
        {
            DataRowView dr = listMembers.SelectedItem as DataRowView;

            bool bEnable = false;

            // Members flagged automatic cannot be deleted; with no selection the button stays
            // disabled.
            if (dr != null)
                bEnable = !EditSQLTable.IsTrue(dr["cAutomatic"]);

            butDelete.Enabled = bEnable;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, so O'Neil becomes O''Neil;
        /// null stays null.
        /// </summary>
        static string SqlQuote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private void butAdd_Click(object sender, EventArgs e)
        {
            // The finally block restores the cursor even if the dialog or the SQL call throws.
            this.Cursor = Cursors.WaitCursor;
            try
            {
                using (PickMember form = new PickMember(_admin,true, true))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        // The membership is written at once, apart from SaveChanges, and the list
                        // is requeried to show it.
                        _admin.RunSQL(@"adm_AddGroupMember " + _GroupID.ToString() + ",'" + SqlQuote(form.MemberType) + "'," + form.MemberID.ToString() + ",'N'");
                        UpdateMembers();
                    }
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private void butDelete_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            try
            {
                DataRowView row = listMembers.SelectedItem as DataRowView;
                // Returning here still runs the finally block, so the cursor is reset.
                if (row == null)
                    return;

                // The member's type and id come from the selected list row, as loaded by
                // UpdateMembers.
                _admin.RunSQL(@"adm_DeleteGroupMember " + _GroupID.ToString() + ",'" + SqlQuote(row["cMemberType"].ToString()) + "'," + row["nGroupID"].ToString());
                UpdateManualFields();
                // Rebinding the list clears the old selection, which fires SelectedValueChanged
                // and recomputes the Delete button.
                UpdateMembers();
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private void chkCanSchedule_CheckedChanged_1(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanAdminSchedule_CheckedChanged_1(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkImportExport_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkDashboards_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        public void AppActivated()
        {
        }

        private void chkCanSubscribe_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        private void chkCanTag_CheckedChanged(object sender, EventArgs e)
        {
            OnDataEdited();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the controls and wires the check box, list and button events; the combo boxes
        /// get no handler, so their edits are counted only through the bound row's ColumnChanged.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EditGroup));
            this.label1 = new Label();
            this.txtGroupID = new TextBox();
            this.txtDomain = new TextBox();
            this.label3 = new Label();
            this.txtDisplayName = new TextBox();
            this.label4 = new Label();
            this.txtSid = new TextBox();
            this.label6 = new Label();
            this.txtCreated = new TextBox();
            this.label7 = new Label();
            this.txtUpdated = new TextBox();
            this.label8 = new Label();
            this.label9 = new Label();
            this.ddlbStartupReport = new ComboBox();
            this.label2 = new Label();
            this.listMembers = new ListBox();
            this.butAdd = new Button();
            this.butDelete = new Button();
            this.chkCanAdminSchedule = new CheckBox();
            this.chkCanSchedule = new CheckBox();
            this.chkImportExport = new CheckBox();
            this.ddlbCommentLevel = new ComboBox();
            this.label13 = new Label();
            this.chkCanSubscribe = new CheckBox();
            this.chkCanTag = new CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(39, 22);
            this.label1.Name = "label1";
            this.label1.Size = new Size(53, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Group ID:";
            // 
            // txtGroupID
            // 
            this.txtGroupID.Location = new Point(42, 39);
            this.txtGroupID.Name = "txtGroupID";
            this.txtGroupID.Size = new Size(268, 20);
            this.txtGroupID.TabIndex = 1;
            // 
            // txtDomain
            // 
            this.txtDomain.Location = new Point(42, 120);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new Size(268, 20);
            this.txtDomain.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(39, 103);
            this.label3.Name = "label3";
            this.label3.Size = new Size(46, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Domain:";
            // 
            // txtDisplayName
            // 
            this.txtDisplayName.Location = new Point(42, 160);
            this.txtDisplayName.Name = "txtDisplayName";
            this.txtDisplayName.Size = new Size(268, 20);
            this.txtDisplayName.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(39, 143);
            this.label4.Name = "label4";
            this.label4.Size = new Size(75, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Display Name:";
            // 
            // txtSid
            // 
            this.txtSid.Location = new Point(42, 80);
            this.txtSid.Name = "txtSid";
            this.txtSid.Size = new Size(268, 20);
            this.txtSid.TabIndex = 3;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(39, 63);
            this.label6.Name = "label6";
            this.label6.Size = new Size(69, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Security Key:";
            // 
            // txtCreated
            // 
            this.txtCreated.Location = new Point(42, 202);
            this.txtCreated.Name = "txtCreated";
            this.txtCreated.Size = new Size(268, 20);
            this.txtCreated.TabIndex = 9;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new Point(39, 185);
            this.label7.Name = "label7";
            this.label7.Size = new Size(47, 13);
            this.label7.TabIndex = 8;
            this.label7.Text = "Created:";
            // 
            // txtUpdated
            // 
            this.txtUpdated.Location = new Point(42, 250);
            this.txtUpdated.Name = "txtUpdated";
            this.txtUpdated.Size = new Size(268, 20);
            this.txtUpdated.TabIndex = 11;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(39, 233);
            this.label8.Name = "label8";
            this.label8.Size = new Size(51, 13);
            this.label8.TabIndex = 10;
            this.label8.Text = "Updated:";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new Point(359, 22);
            this.label9.Name = "label9";
            this.label9.Size = new Size(79, 13);
            this.label9.TabIndex = 16;
            this.label9.Text = "Startup Report:";
            // 
            // ddlbStartupReport
            // 
            this.ddlbStartupReport.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.ddlbStartupReport.FormattingEnabled = true;
            this.ddlbStartupReport.Location = new Point(362, 38);
            this.ddlbStartupReport.Name = "ddlbStartupReport";
            this.ddlbStartupReport.Size = new Size(263, 21);
            this.ddlbStartupReport.TabIndex = 17;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(359, 71);
            this.label2.Name = "label2";
            this.label2.Size = new Size(85, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "Group Members:";
            // 
            // listMembers
            // 
            this.listMembers.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.listMembers.FormattingEnabled = true;
            this.listMembers.IntegralHeight = false;
            this.listMembers.Location = new Point(362, 87);
            this.listMembers.Name = "listMembers";
            this.listMembers.Size = new Size(263, 224);
            this.listMembers.Sorted = true;
            this.listMembers.TabIndex = 19;
            this.listMembers.SelectedValueChanged += new EventHandler(this.listMembers_SelectedValueChanged);
            // 
            // butAdd
            // 
            this.butAdd.Location = new Point(362, 317);
            this.butAdd.Name = "butAdd";
            this.butAdd.Size = new Size(75, 23);
            this.butAdd.TabIndex = 20;
            this.butAdd.Text = "Add";
            this.butAdd.UseVisualStyleBackColor = true;
            this.butAdd.Click += new EventHandler(this.butAdd_Click);
            // 
            // butDelete
            // 
            this.butDelete.Location = new Point(443, 317);
            this.butDelete.Name = "butDelete";
            this.butDelete.Size = new Size(75, 23);
            this.butDelete.TabIndex = 21;
            this.butDelete.Text = "Delete";
            this.butDelete.UseVisualStyleBackColor = true;
            this.butDelete.Click += new EventHandler(this.butDelete_Click);
            // 
            // chkCanAdminSchedule
            // 
            this.chkCanAdminSchedule.AutoSize = true;
            this.chkCanAdminSchedule.Location = new Point(42, 321);
            this.chkCanAdminSchedule.Name = "chkCanAdminSchedule";
            this.chkCanAdminSchedule.Size = new Size(199, 17);
            this.chkCanAdminSchedule.TabIndex = 13;
            this.chkCanAdminSchedule.Text = "Can edit schedule distribution groups";
            this.chkCanAdminSchedule.UseVisualStyleBackColor = true;
            this.chkCanAdminSchedule.CheckedChanged += new EventHandler(this.chkCanAdminSchedule_CheckedChanged_1);
            // 
            // chkCanSchedule
            // 
            this.chkCanSchedule.AutoSize = true;
            this.chkCanSchedule.Location = new Point(42, 298);
            this.chkCanSchedule.Name = "chkCanSchedule";
            this.chkCanSchedule.Size = new Size(126, 17);
            this.chkCanSchedule.TabIndex = 12;
            this.chkCanSchedule.Text = "Can schedule reports";
            this.chkCanSchedule.UseVisualStyleBackColor = true;
            this.chkCanSchedule.CheckedChanged += new EventHandler(this.chkCanSchedule_CheckedChanged_1);
            // 
            // chkImportExport
            // 
            this.chkImportExport.AutoSize = true;
            this.chkImportExport.Location = new Point(42, 344);
            this.chkImportExport.Name = "chkImportExport";
            this.chkImportExport.Size = new Size(187, 17);
            this.chkImportExport.TabIndex = 14;
            this.chkImportExport.Text = "Can bulk import and export reports";
            this.chkImportExport.UseVisualStyleBackColor = true;
            this.chkImportExport.CheckedChanged += new EventHandler(this.chkImportExport_CheckedChanged);
            // 
            // ddlbCommentLevel
            // 
            this.ddlbCommentLevel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.ddlbCommentLevel.FormattingEnabled = true;
            this.ddlbCommentLevel.Location = new Point(362, 367);
            this.ddlbCommentLevel.Name = "ddlbCommentLevel";
            this.ddlbCommentLevel.Size = new Size(263, 21);
            this.ddlbCommentLevel.TabIndex = 23;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new Point(359, 350);
            this.label13.Name = "label13";
            this.label13.Size = new Size(110, 13);
            this.label13.TabIndex = 22;
            this.label13.Text = "Allow data comments:";
            // 
            // chkCanSubscribe
            // 
            this.chkCanSubscribe.AutoSize = true;
            this.chkCanSubscribe.Location = new Point(42, 367);
            this.chkCanSubscribe.Name = "chkCanSubscribe";
            this.chkCanSubscribe.Size = new Size(140, 17);
            this.chkCanSubscribe.TabIndex = 29;
            this.chkCanSubscribe.Text = "Can subscribe to events";
            this.chkCanSubscribe.UseVisualStyleBackColor = true;
            this.chkCanSubscribe.CheckedChanged += new EventHandler(this.chkCanSubscribe_CheckedChanged);
            // 
            // chkCanTag
            // 
            this.chkCanTag.AutoSize = true;
            this.chkCanTag.Location = new Point(42, 390);
            this.chkCanTag.Name = "chkCanTag";
            this.chkCanTag.Size = new Size(224, 17);
            this.chkCanTag.TabIndex = 30;
            this.chkCanTag.Text = "Members can tag each other in comments";
            this.chkCanTag.UseVisualStyleBackColor = true;
            this.chkCanTag.CheckedChanged += new EventHandler(this.chkCanTag_CheckedChanged);
            // 
            // EditGroup
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(649, 448);
            this.Controls.Add(this.chkCanTag);
            this.Controls.Add(this.chkCanSubscribe);
            this.Controls.Add(this.ddlbCommentLevel);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.chkImportExport);
            this.Controls.Add(this.chkCanAdminSchedule);
            this.Controls.Add(this.chkCanSchedule);
            this.Controls.Add(this.butDelete);
            this.Controls.Add(this.butAdd);
            this.Controls.Add(this.listMembers);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.ddlbStartupReport);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.txtUpdated);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.txtCreated);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.txtSid);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.txtDisplayName);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtGroupID);
            this.Controls.Add(this.label1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "EditGroup";
            this.Text = "Edit Group";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
