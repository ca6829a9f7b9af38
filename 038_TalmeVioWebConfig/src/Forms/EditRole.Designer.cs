namespace TalmeVio.Web.Config.Forms
{
    partial class EditRole
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtDisplayName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtRoleID = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.butAdd = new System.Windows.Forms.Button();
            this.butDelete = new System.Windows.Forms.Button();
            this.chkImportExport = new System.Windows.Forms.CheckBox();
            this.chkCanAdminSchedule = new System.Windows.Forms.CheckBox();
            this.chkCanSchedule = new System.Windows.Forms.CheckBox();
            this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
            this.roleMembersControl1 = new TalmeVio.Web.Config.Controls.SQLAdmin.RoleMembersControl();
            this.ddlbCommentLevel = new System.Windows.Forms.ComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.ddlbStartupReport = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.chkCanSubscribe = new System.Windows.Forms.CheckBox();
            this.chkCanTag = new System.Windows.Forms.CheckBox();
            this.butAddAzureAD = new System.Windows.Forms.Button();
            this.chkWebAdmin = new System.Windows.Forms.CheckBox();
            this.chkAllowEditTemplates = new System.Windows.Forms.CheckBox();
            this.butEdit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtDisplayName
            // 
            this.txtDisplayName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtDisplayName.Location = new System.Drawing.Point(23, 81);
            this.txtDisplayName.Name = "txtDisplayName";
            this.txtDisplayName.Size = new System.Drawing.Size(718, 20);
            this.txtDisplayName.TabIndex = 13;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 65);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(75, 13);
            this.label4.TabIndex = 12;
            this.label4.Text = "Display Name:";
            // 
            // txtRoleID
            // 
            this.txtRoleID.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRoleID.Location = new System.Drawing.Point(23, 28);
            this.txtRoleID.Name = "txtRoleID";
            this.txtRoleID.ReadOnly = true;
            this.txtRoleID.Size = new System.Drawing.Size(718, 20);
            this.txtRoleID.TabIndex = 11;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "Role ID:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 112);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = "Members:";
            // 
            // butAdd
            // 
            this.butAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butAdd.Location = new System.Drawing.Point(23, 396);
            this.butAdd.Name = "butAdd";
            this.butAdd.Size = new System.Drawing.Size(75, 27);
            this.butAdd.TabIndex = 15;
            this.butAdd.Text = "Add";
            this.butAdd.UseVisualStyleBackColor = true;
            this.butAdd.Click += new System.EventHandler(this.butAdd_Click);
            // 
            // butDelete
            // 
            this.butDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butDelete.Enabled = false;
            this.butDelete.Location = new System.Drawing.Point(185, 396);
            this.butDelete.Name = "butDelete";
            this.butDelete.Size = new System.Drawing.Size(75, 27);
            this.butDelete.TabIndex = 16;
            this.butDelete.Text = "Delete";
            this.butDelete.UseVisualStyleBackColor = true;
            this.butDelete.Click += new System.EventHandler(this.butDelete_Click);
            // 
            // chkImportExport
            // 
            this.chkImportExport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkImportExport.AutoSize = true;
            this.chkImportExport.Location = new System.Drawing.Point(23, 521);
            this.chkImportExport.Name = "chkImportExport";
            this.chkImportExport.Size = new System.Drawing.Size(187, 17);
            this.chkImportExport.TabIndex = 20;
            this.chkImportExport.Text = "Can bulk import and export reports";
            this.chkImportExport.UseVisualStyleBackColor = true;
            this.chkImportExport.CheckedChanged += new System.EventHandler(this.chkImportExport_CheckedChanged);
            // 
            // chkCanAdminSchedule
            // 
            this.chkCanAdminSchedule.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkCanAdminSchedule.AutoSize = true;
            this.chkCanAdminSchedule.Location = new System.Drawing.Point(23, 429);
            this.chkCanAdminSchedule.Name = "chkCanAdminSchedule";
            this.chkCanAdminSchedule.Size = new System.Drawing.Size(199, 17);
            this.chkCanAdminSchedule.TabIndex = 19;
            this.chkCanAdminSchedule.Text = "Can edit schedule distribution groups";
            this.chkCanAdminSchedule.UseVisualStyleBackColor = true;
            this.chkCanAdminSchedule.CheckedChanged += new System.EventHandler(this.chkCanAdminSchedule_CheckedChanged);
            // 
            // chkCanSchedule
            // 
            this.chkCanSchedule.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkCanSchedule.AutoSize = true;
            this.chkCanSchedule.Location = new System.Drawing.Point(23, 452);
            this.chkCanSchedule.Name = "chkCanSchedule";
            this.chkCanSchedule.Size = new System.Drawing.Size(126, 17);
            this.chkCanSchedule.TabIndex = 18;
            this.chkCanSchedule.Text = "Can schedule reports";
            this.chkCanSchedule.UseVisualStyleBackColor = true;
            this.chkCanSchedule.CheckedChanged += new System.EventHandler(this.chkCanSchedule_CheckedChanged);
            // 
            // elementHost1
            // 
            this.elementHost1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.elementHost1.Location = new System.Drawing.Point(23, 128);
            this.elementHost1.Name = "elementHost1";
            this.elementHost1.Size = new System.Drawing.Size(718, 255);
            this.elementHost1.TabIndex = 17;
            this.elementHost1.Text = "memberList";
            this.elementHost1.Child = this.roleMembersControl1;
            // 
            // ddlbCommentLevel
            // 
            this.ddlbCommentLevel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.ddlbCommentLevel.FormattingEnabled = true;
            this.ddlbCommentLevel.Location = new System.Drawing.Point(361, 429);
            this.ddlbCommentLevel.Name = "ddlbCommentLevel";
            this.ddlbCommentLevel.Size = new System.Drawing.Size(263, 21);
            this.ddlbCommentLevel.TabIndex = 25;
            // 
            // label13
            // 
            this.label13.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(245, 429);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(110, 13);
            this.label13.TabIndex = 24;
            this.label13.Text = "Allow data comments:";
            // 
            // ddlbStartupReport
            // 
            this.ddlbStartupReport.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ddlbStartupReport.FormattingEnabled = true;
            this.ddlbStartupReport.Location = new System.Drawing.Point(361, 456);
            this.ddlbStartupReport.Name = "ddlbStartupReport";
            this.ddlbStartupReport.Size = new System.Drawing.Size(380, 21);
            this.ddlbStartupReport.TabIndex = 27;
            // 
            // label9
            // 
            this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(276, 456);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(79, 13);
            this.label9.TabIndex = 26;
            this.label9.Text = "Startup Report:";
            // 
            // chkCanSubscribe
            // 
            this.chkCanSubscribe.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkCanSubscribe.AutoSize = true;
            this.chkCanSubscribe.Location = new System.Drawing.Point(23, 475);
            this.chkCanSubscribe.Name = "chkCanSubscribe";
            this.chkCanSubscribe.Size = new System.Drawing.Size(140, 17);
            this.chkCanSubscribe.TabIndex = 28;
            this.chkCanSubscribe.Text = "Can subscribe to events";
            this.chkCanSubscribe.UseVisualStyleBackColor = true;
            this.chkCanSubscribe.CheckedChanged += new System.EventHandler(this.chkCanSubscribe_CheckedChanged);
            // 
            // chkCanTag
            // 
            this.chkCanTag.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkCanTag.AutoSize = true;
            this.chkCanTag.Location = new System.Drawing.Point(23, 498);
            this.chkCanTag.Name = "chkCanTag";
            this.chkCanTag.Size = new System.Drawing.Size(224, 17);
            this.chkCanTag.TabIndex = 31;
            this.chkCanTag.Text = "Members can tag each other in comments";
            this.chkCanTag.UseVisualStyleBackColor = true;
            this.chkCanTag.CheckedChanged += new System.EventHandler(this.chkCanTag_CheckedChanged);
            // 
            // butAddAzureAD
            // 
            this.butAddAzureAD.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butAddAzureAD.Location = new System.Drawing.Point(602, 396);
            this.butAddAzureAD.Name = "butAddAzureAD";
            this.butAddAzureAD.Size = new System.Drawing.Size(139, 27);
            this.butAddAzureAD.TabIndex = 32;
            this.butAddAzureAD.Text = "Add Azure AD Group";
            this.butAddAzureAD.UseVisualStyleBackColor = true;
            this.butAddAzureAD.Click += new System.EventHandler(this.butAddAzureAD_Click);
            // 
            // chkWebAdmin
            // 
            this.chkWebAdmin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkWebAdmin.AutoSize = true;
            this.chkWebAdmin.Location = new System.Drawing.Point(361, 483);
            this.chkWebAdmin.Name = "chkWebAdmin";
            this.chkWebAdmin.Size = new System.Drawing.Size(136, 17);
            this.chkWebAdmin.TabIndex = 33;
            this.chkWebAdmin.Text = "Can access web admin";
            this.chkWebAdmin.UseVisualStyleBackColor = true;
            this.chkWebAdmin.CheckedChanged += new System.EventHandler(this.chkWebAdmin_CheckedChanged);
            // 
            // chkAllowEditTemplates
            // 
            this.chkAllowEditTemplates.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkAllowEditTemplates.AutoSize = true;
            this.chkAllowEditTemplates.Location = new System.Drawing.Point(361, 506);
            this.chkAllowEditTemplates.Name = "chkAllowEditTemplates";
            this.chkAllowEditTemplates.Size = new System.Drawing.Size(195, 17);
            this.chkAllowEditTemplates.TabIndex = 34;
            this.chkAllowEditTemplates.Text = "Can maintain Powerpoint Templates";
            this.chkAllowEditTemplates.UseVisualStyleBackColor = true;
            this.chkAllowEditTemplates.CheckedChanged += new System.EventHandler(this.chkAllowEditTemplates_CheckedChanged);
            // 
            // butEdit
            // 
            this.butEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butEdit.Enabled = false;
            this.butEdit.Location = new System.Drawing.Point(104, 396);
            this.butEdit.Name = "butEdit";
            this.butEdit.Size = new System.Drawing.Size(75, 27);
            this.butEdit.TabIndex = 35;
            this.butEdit.Text = "Edit";
            this.butEdit.UseVisualStyleBackColor = true;
            this.butEdit.Click += new System.EventHandler(this.butEdit_Click);
            // 
            // EditRole
            // 
            this.ClientSize = new System.Drawing.Size(765, 567);
            this.Controls.Add(this.butEdit);
            this.Controls.Add(this.chkAllowEditTemplates);
            this.Controls.Add(this.chkWebAdmin);
            this.Controls.Add(this.butAddAzureAD);
            this.Controls.Add(this.chkCanTag);
            this.Controls.Add(this.chkCanSubscribe);
            this.Controls.Add(this.ddlbStartupReport);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.ddlbCommentLevel);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.chkImportExport);
            this.Controls.Add(this.chkCanAdminSchedule);
            this.Controls.Add(this.chkCanSchedule);
            this.Controls.Add(this.elementHost1);
            this.Controls.Add(this.butDelete);
            this.Controls.Add(this.butAdd);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtDisplayName);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtRoleID);
            this.Controls.Add(this.label1);
            this.Name = "EditRole";
            this.Text = "Edit Role";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox txtDisplayName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtRoleID;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button butAdd;
        private System.Windows.Forms.Button butDelete;
        private System.Windows.Forms.Integration.ElementHost elementHost1;
        private TalmeVio.Web.Config.Controls.SQLAdmin.RoleMembersControl roleMembersControl1;
        private System.Windows.Forms.CheckBox chkImportExport;
        private System.Windows.Forms.CheckBox chkCanAdminSchedule;
        private System.Windows.Forms.CheckBox chkCanSchedule;
        private System.Windows.Forms.ComboBox ddlbCommentLevel;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.ComboBox ddlbStartupReport;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox chkCanSubscribe;
        private System.Windows.Forms.CheckBox chkCanTag;
        private System.Windows.Forms.Button butAddAzureAD;
        private System.Windows.Forms.CheckBox chkWebAdmin;
        private System.Windows.Forms.CheckBox chkAllowEditTemplates;
        private System.Windows.Forms.Button butEdit;
    }
}
