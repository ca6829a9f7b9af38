namespace TalmeVio.Web.Config.Controls.SQLAdmin
{
    partial class FolderPermissionControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.gridUsers = new System.Windows.Forms.DataGridView();
            this.colUserID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUserFolderID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUserMemberType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Column4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUser = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.colUserAccessRight = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.gridGroups = new System.Windows.Forms.DataGridView();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colGroupFolderID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colGroupMemberType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn5 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colGroup = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.colGroupAccessLevel = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.gridRoles = new System.Windows.Forms.DataGridView();
            this.colRoleID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colRoleFolderID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colRoleMemberType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colRoleMemberID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colRoleAccessRight = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colRole = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.colRoleAccessLevel = new System.Windows.Forms.DataGridViewComboBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridUsers)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridGroups)).BeginInit();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRoles)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.gridUsers);
            this.splitContainer1.Panel1.Controls.Add(this.panel1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.gridGroups);
            this.splitContainer1.Panel2.Controls.Add(this.panel2);
            this.splitContainer1.Size = new System.Drawing.Size(496, 351);
            this.splitContainer1.SplitterDistance = 175;
            this.splitContainer1.TabIndex = 5;
            // 
            // gridUsers
            // 
            this.gridUsers.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridUsers.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colUserID,
            this.colUserFolderID,
            this.colUserMemberType,
            this.Column3,
            this.Column4,
            this.colUser,
            this.colUserAccessRight});
            this.gridUsers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridUsers.Location = new System.Drawing.Point(0, 25);
            this.gridUsers.Name = "gridUsers";
            this.gridUsers.Size = new System.Drawing.Size(496, 150);
            this.gridUsers.TabIndex = 2;
            this.gridUsers.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.gridUsers_DataError);
            this.gridUsers.DefaultValuesNeeded += new System.Windows.Forms.DataGridViewRowEventHandler(this.gridUsers_DefaultValuesNeeded);
            this.gridUsers.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.gridUsers_RowsRemoved);
            this.gridUsers.RowValidated += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridUsers_RowValidated);
            // 
            // colUserID
            // 
            this.colUserID.DataPropertyName = "nID";
            this.colUserID.HeaderText = "nID";
            this.colUserID.Name = "colUserID";
            this.colUserID.Visible = false;
            // 
            // colUserFolderID
            // 
            this.colUserFolderID.DataPropertyName = "nFolderID";
            this.colUserFolderID.HeaderText = "nFolderID";
            this.colUserFolderID.Name = "colUserFolderID";
            this.colUserFolderID.Visible = false;
            // 
            // colUserMemberType
            // 
            this.colUserMemberType.DataPropertyName = "cMemberType";
            this.colUserMemberType.HeaderText = "cMemberType";
            this.colUserMemberType.Name = "colUserMemberType";
            this.colUserMemberType.Visible = false;
            // 
            // Column3
            // 
            this.Column3.DataPropertyName = "nMemberID";
            this.Column3.HeaderText = "nUserID";
            this.Column3.Name = "Column3";
            this.Column3.Visible = false;
            // 
            // Column4
            // 
            this.Column4.DataPropertyName = "cAccessRight";
            this.Column4.HeaderText = "cAccessRight";
            this.Column4.Name = "Column4";
            this.Column4.Visible = false;
            // 
            // colUser
            // 
            this.colUser.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colUser.HeaderText = "User";
            this.colUser.Name = "colUser";
            // 
            // colUserAccessRight
            // 
            this.colUserAccessRight.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colUserAccessRight.HeaderText = "Access Level";
            this.colUserAccessRight.Name = "colUserAccessRight";
            this.colUserAccessRight.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colUserAccessRight.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label2);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(496, 25);
            this.panel1.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(34, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Users";
            // 
            // gridGroups
            // 
            this.gridGroups.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridGroups.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dataGridViewTextBoxColumn1,
            this.colGroupFolderID,
            this.colGroupMemberType,
            this.dataGridViewTextBoxColumn4,
            this.dataGridViewTextBoxColumn5,
            this.colGroup,
            this.colGroupAccessLevel});
            this.gridGroups.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridGroups.Location = new System.Drawing.Point(0, 25);
            this.gridGroups.Name = "gridGroups";
            this.gridGroups.Size = new System.Drawing.Size(496, 147);
            this.gridGroups.TabIndex = 4;
            this.gridGroups.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.gridGroups_DataError);
            this.gridGroups.DefaultValuesNeeded += new System.Windows.Forms.DataGridViewRowEventHandler(this.gridGroups_DefaultValuesNeeded);
            this.gridGroups.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.gridGroups_RowsRemoved);
            this.gridGroups.RowValidated += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridGroups_RowValidated);
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.DataPropertyName = "nID";
            this.dataGridViewTextBoxColumn1.HeaderText = "nID";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.Visible = false;
            // 
            // colGroupFolderID
            // 
            this.colGroupFolderID.DataPropertyName = "nFolderID";
            this.colGroupFolderID.HeaderText = "nFolderID";
            this.colGroupFolderID.Name = "colGroupFolderID";
            this.colGroupFolderID.Visible = false;
            // 
            // colGroupMemberType
            // 
            this.colGroupMemberType.DataPropertyName = "cMemberType";
            this.colGroupMemberType.HeaderText = "cMemberType";
            this.colGroupMemberType.Name = "colGroupMemberType";
            this.colGroupMemberType.Visible = false;
            // 
            // dataGridViewTextBoxColumn4
            // 
            this.dataGridViewTextBoxColumn4.DataPropertyName = "nMemberID";
            this.dataGridViewTextBoxColumn4.HeaderText = "nMemberID";
            this.dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
            this.dataGridViewTextBoxColumn4.Visible = false;
            // 
            // dataGridViewTextBoxColumn5
            // 
            this.dataGridViewTextBoxColumn5.DataPropertyName = "cAccessRight";
            this.dataGridViewTextBoxColumn5.HeaderText = "cAccessRight";
            this.dataGridViewTextBoxColumn5.Name = "dataGridViewTextBoxColumn5";
            this.dataGridViewTextBoxColumn5.Visible = false;
            // 
            // colGroup
            // 
            this.colGroup.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colGroup.HeaderText = "Group";
            this.colGroup.Name = "colGroup";
            // 
            // colGroupAccessLevel
            // 
            this.colGroupAccessLevel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colGroupAccessLevel.HeaderText = "Access Level";
            this.colGroupAccessLevel.Name = "colGroupAccessLevel";
            this.colGroupAccessLevel.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colGroupAccessLevel.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label3);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(496, 25);
            this.panel2.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Groups";
            // 
            // gridRoles
            // 
            this.gridRoles.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridRoles.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colRoleID,
            this.colRoleFolderID,
            this.colRoleMemberType,
            this.colRoleMemberID,
            this.colRoleAccessRight,
            this.colRole,
            this.colRoleAccessLevel});
            this.gridRoles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridRoles.Location = new System.Drawing.Point(0, 0);
            this.gridRoles.Name = "gridRoles";
            this.gridRoles.Size = new System.Drawing.Size(496, 351);
            this.gridRoles.TabIndex = 7;
            this.gridRoles.Visible = false;
            this.gridRoles.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.gridRoles_DataError);
            this.gridRoles.DefaultValuesNeeded += new System.Windows.Forms.DataGridViewRowEventHandler(this.gridRoles_DefaultValuesNeeded);
            this.gridRoles.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.gridRoles_RowsRemoved);
            this.gridRoles.RowValidated += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridRoles_RowValidated);
            // 
            // colRoleID
            // 
            this.colRoleID.DataPropertyName = "nID";
            this.colRoleID.HeaderText = "nID";
            this.colRoleID.Name = "colRoleID";
            this.colRoleID.Visible = false;
            // 
            // colRoleFolderID
            // 
            this.colRoleFolderID.DataPropertyName = "nFolderID";
            this.colRoleFolderID.HeaderText = "nFolderID";
            this.colRoleFolderID.Name = "colRoleFolderID";
            this.colRoleFolderID.Visible = false;
            // 
            // colRoleMemberType
            // 
            this.colRoleMemberType.DataPropertyName = "cMemberType";
            this.colRoleMemberType.HeaderText = "cMemberType";
            this.colRoleMemberType.Name = "colRoleMemberType";
            this.colRoleMemberType.Visible = false;
            // 
            // colRoleMemberID
            // 
            this.colRoleMemberID.DataPropertyName = "nMemberID";
            this.colRoleMemberID.HeaderText = "nMemberID";
            this.colRoleMemberID.Name = "colRoleMemberID";
            this.colRoleMemberID.Visible = false;
            // 
            // colRoleAccessRight
            // 
            this.colRoleAccessRight.DataPropertyName = "cAccessRight";
            this.colRoleAccessRight.HeaderText = "cAccessRight";
            this.colRoleAccessRight.Name = "colRoleAccessRight";
            this.colRoleAccessRight.Visible = false;
            // 
            // colRole
            // 
            this.colRole.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colRole.HeaderText = "Role";
            this.colRole.Name = "colRole";
            // 
            // colRoleAccessLevel
            // 
            this.colRoleAccessLevel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colRoleAccessLevel.HeaderText = "Access Level";
            this.colRoleAccessLevel.Name = "colRoleAccessLevel";
            this.colRoleAccessLevel.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colRoleAccessLevel.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // FolderPermissionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gridRoles);
            this.Controls.Add(this.splitContainer1);
            this.Name = "FolderPermissionControl";
            this.Size = new System.Drawing.Size(496, 351);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridUsers)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridGroups)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRoles)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.DataGridView gridUsers;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUserID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUserFolderID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUserMemberType;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column3;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column4;
        private System.Windows.Forms.DataGridViewComboBoxColumn colUser;
        private System.Windows.Forms.DataGridViewComboBoxColumn colUserAccessRight;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DataGridView gridGroups;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn colGroupFolderID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colGroupMemberType;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn5;
        private System.Windows.Forms.DataGridViewComboBoxColumn colGroup;
        private System.Windows.Forms.DataGridViewComboBoxColumn colGroupAccessLevel;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.DataGridView gridRoles;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRoleID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRoleFolderID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRoleMemberType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRoleMemberID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colRoleAccessRight;
        private System.Windows.Forms.DataGridViewComboBoxColumn colRole;
        private System.Windows.Forms.DataGridViewComboBoxColumn colRoleAccessLevel;
    }
}
