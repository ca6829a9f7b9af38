namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
  partial class FolderOverview
  {
    /// <summary>Required designer variable.</summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>Clean up any resources being used.</summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FolderOverview));
      this.ddlbRootFolder = new System.Windows.Forms.ComboBox();
      this.label1 = new System.Windows.Forms.Label();
      this.tvwFolders = new System.Windows.Forms.TreeView();
      this.splitContainer1 = new System.Windows.Forms.SplitContainer();
      this.chkHidden = new System.Windows.Forms.CheckBox();
      this.button2 = new System.Windows.Forms.Button();
      this.button1 = new System.Windows.Forms.Button();
      this.butTextColour = new System.Windows.Forms.Button();
      this.panTextColour = new System.Windows.Forms.Panel();
      this.label6 = new System.Windows.Forms.Label();
      this.butBackColour = new System.Windows.Forms.Button();
      this.panBackcolour = new System.Windows.Forms.Panel();
      this.label5 = new System.Windows.Forms.Label();
      this.txtDisplayOrder = new System.Windows.Forms.TextBox();
      this.label4 = new System.Windows.Forms.Label();
      this.butDelete = new System.Windows.Forms.Button();
      this.tabControl1 = new System.Windows.Forms.TabControl();
      this.tabPage1 = new System.Windows.Forms.TabPage();
      this.folderPermission = new TalmeVio.Web.Config.Controls.SQLAdmin.FolderPermissionControl();
      this.tabPage2 = new System.Windows.Forms.TabPage();
      this.listPerms = new System.Windows.Forms.ListBox();
      this.chkOveridePermssions = new System.Windows.Forms.CheckBox();
      this.chkDeleted = new System.Windows.Forms.CheckBox();
      this.txtDescription = new System.Windows.Forms.TextBox();
      this.label3 = new System.Windows.Forms.Label();
      this.txtFolderID = new System.Windows.Forms.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.mnuPopup = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.mnuRootFolder = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuSubFolder = new System.Windows.Forms.ToolStripMenuItem();
      this.colorDialog1 = new System.Windows.Forms.ColorDialog();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
      this.splitContainer1.Panel1.SuspendLayout();
      this.splitContainer1.Panel2.SuspendLayout();
      this.splitContainer1.SuspendLayout();
      this.tabControl1.SuspendLayout();
      this.tabPage1.SuspendLayout();
      this.tabPage2.SuspendLayout();
      this.mnuPopup.SuspendLayout();
      this.SuspendLayout();
      // 
      // ddlbRootFolder
      // 
      this.ddlbRootFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.ddlbRootFolder.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.ddlbRootFolder.FormattingEnabled = true;
      this.ddlbRootFolder.Location = new System.Drawing.Point(27, 25);
      this.ddlbRootFolder.Name = "ddlbRootFolder";
      this.ddlbRootFolder.Size = new System.Drawing.Size(704, 21);
      this.ddlbRootFolder.TabIndex = 0;
      this.ddlbRootFolder.SelectedValueChanged += new System.EventHandler(this.ddlbRootFolder_SelectedValueChanged);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(24, 9);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(62, 13);
      this.label1.TabIndex = 1;
      this.label1.Text = "Root Folder";
      // 
      // tvwFolders
      // 
      this.tvwFolders.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tvwFolders.Location = new System.Drawing.Point(0, 0);
      this.tvwFolders.Name = "tvwFolders";
      this.tvwFolders.Size = new System.Drawing.Size(234, 485);
      this.tvwFolders.TabIndex = 2;
      this.tvwFolders.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvwFolders_AfterSelect);
      this.tvwFolders.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tvwFolders_MouseDown);
      // 
      // splitContainer1
      // 
      this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.splitContainer1.Location = new System.Drawing.Point(27, 52);
      this.splitContainer1.Name = "splitContainer1";
      // 
      // splitContainer1.Panel1
      // 
      this.splitContainer1.Panel1.Controls.Add(this.tvwFolders);
      // 
      // splitContainer1.Panel2
      // 
      this.splitContainer1.Panel2.Controls.Add(this.chkHidden);
      this.splitContainer1.Panel2.Controls.Add(this.button2);
      this.splitContainer1.Panel2.Controls.Add(this.button1);
      this.splitContainer1.Panel2.Controls.Add(this.butTextColour);
      this.splitContainer1.Panel2.Controls.Add(this.panTextColour);
      this.splitContainer1.Panel2.Controls.Add(this.label6);
      this.splitContainer1.Panel2.Controls.Add(this.butBackColour);
      this.splitContainer1.Panel2.Controls.Add(this.panBackcolour);
      this.splitContainer1.Panel2.Controls.Add(this.label5);
      this.splitContainer1.Panel2.Controls.Add(this.txtDisplayOrder);
      this.splitContainer1.Panel2.Controls.Add(this.label4);
      this.splitContainer1.Panel2.Controls.Add(this.butDelete);
      this.splitContainer1.Panel2.Controls.Add(this.tabControl1);
      this.splitContainer1.Panel2.Controls.Add(this.chkOveridePermssions);
      this.splitContainer1.Panel2.Controls.Add(this.chkDeleted);
      this.splitContainer1.Panel2.Controls.Add(this.txtDescription);
      this.splitContainer1.Panel2.Controls.Add(this.label3);
      this.splitContainer1.Panel2.Controls.Add(this.txtFolderID);
      this.splitContainer1.Panel2.Controls.Add(this.label2);
      this.splitContainer1.Size = new System.Drawing.Size(704, 485);
      this.splitContainer1.SplitterDistance = 234;
      this.splitContainer1.TabIndex = 3;
      // 
      // chkHidden
      // 
      this.chkHidden.AutoSize = true;
      this.chkHidden.Location = new System.Drawing.Point(136, 112);
      this.chkHidden.Name = "chkHidden";
      this.chkHidden.Size = new System.Drawing.Size(140, 17);
      this.chkHidden.TabIndex = 20;
      this.chkHidden.Text = "Hidden from non-admins";
      this.chkHidden.UseVisualStyleBackColor = true;
      this.chkHidden.CheckedChanged += new System.EventHandler(this.chkHidden_CheckedChanged);
      // 
      // button2
      // 
      this.button2.Location = new System.Drawing.Point(370, 147);
      this.button2.Name = "button2";
      this.button2.Size = new System.Drawing.Size(50, 23);
      this.button2.TabIndex = 19;
      this.button2.Text = "Clear";
      this.button2.UseVisualStyleBackColor = true;
      this.button2.Click += new System.EventHandler(this.button2_Click);
      // 
      // button1
      // 
      this.button1.Location = new System.Drawing.Point(205, 149);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(50, 23);
      this.button1.TabIndex = 18;
      this.button1.Text = "Clear";
      this.button1.UseVisualStyleBackColor = true;
      this.button1.Click += new System.EventHandler(this.button1_Click);
      // 
      // butTextColour
      // 
      this.butTextColour.Location = new System.Drawing.Point(331, 149);
      this.butTextColour.Name = "butTextColour";
      this.butTextColour.Size = new System.Drawing.Size(33, 23);
      this.butTextColour.TabIndex = 17;
      this.butTextColour.Text = "...";
      this.butTextColour.UseVisualStyleBackColor = true;
      this.butTextColour.Click += new System.EventHandler(this.butTextColour_Click);
      // 
      // panTextColour
      // 
      this.panTextColour.Location = new System.Drawing.Point(300, 149);
      this.panTextColour.Name = "panTextColour";
      this.panTextColour.Size = new System.Drawing.Size(24, 19);
      this.panTextColour.TabIndex = 16;
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.Location = new System.Drawing.Point(297, 132);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(63, 13);
      this.label6.TabIndex = 15;
      this.label6.Text = "Text colour:";
      // 
      // butBackColour
      // 
      this.butBackColour.Location = new System.Drawing.Point(166, 149);
      this.butBackColour.Name = "butBackColour";
      this.butBackColour.Size = new System.Drawing.Size(33, 23);
      this.butBackColour.TabIndex = 14;
      this.butBackColour.Text = "...";
      this.butBackColour.UseVisualStyleBackColor = true;
      this.butBackColour.Click += new System.EventHandler(this.butBackColour_Click);
      // 
      // panBackcolour
      // 
      this.panBackcolour.Location = new System.Drawing.Point(135, 149);
      this.panBackcolour.Name = "panBackcolour";
      this.panBackcolour.Size = new System.Drawing.Size(24, 19);
      this.panBackcolour.TabIndex = 13;
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.Location = new System.Drawing.Point(132, 132);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(67, 13);
      this.label5.TabIndex = 12;
      this.label5.Text = "Back colour:";
      // 
      // txtDisplayOrder
      // 
      this.txtDisplayOrder.Location = new System.Drawing.Point(18, 149);
      this.txtDisplayOrder.Name = "txtDisplayOrder";
      this.txtDisplayOrder.Size = new System.Drawing.Size(83, 20);
      this.txtDisplayOrder.TabIndex = 11;
      this.txtDisplayOrder.TextChanged += new System.EventHandler(this.txtDisplayOrder_TextChanged);
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(15, 132);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(71, 13);
      this.label4.TabIndex = 10;
      this.label4.Text = "Display order:";
      // 
      // butDelete
      // 
      this.butDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.butDelete.Location = new System.Drawing.Point(18, 452);
      this.butDelete.Name = "butDelete";
      this.butDelete.Size = new System.Drawing.Size(141, 23);
      this.butDelete.TabIndex = 9;
      this.butDelete.Text = "Delete Folder";
      this.butDelete.UseVisualStyleBackColor = true;
      this.butDelete.Click += new System.EventHandler(this.butDelete_Click);
      // 
      // tabControl1
      // 
      this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.tabControl1.Controls.Add(this.tabPage1);
      this.tabControl1.Controls.Add(this.tabPage2);
      this.tabControl1.Location = new System.Drawing.Point(18, 184);
      this.tabControl1.Name = "tabControl1";
      this.tabControl1.SelectedIndex = 0;
      this.tabControl1.Size = new System.Drawing.Size(445, 265);
      this.tabControl1.TabIndex = 8;
      // 
      // tabPage1
      // 
      this.tabPage1.Controls.Add(this.folderPermission);
      this.tabPage1.Location = new System.Drawing.Point(4, 22);
      this.tabPage1.Name = "tabPage1";
      this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
      this.tabPage1.Size = new System.Drawing.Size(437, 239);
      this.tabPage1.TabIndex = 0;
      this.tabPage1.Text = "Permissions";
      this.tabPage1.UseVisualStyleBackColor = true;
      // 
      // folderPermission
      // 
      this.folderPermission.Dock = System.Windows.Forms.DockStyle.Fill;
      this.folderPermission.Location = new System.Drawing.Point(3, 3);
      this.folderPermission.Name = "folderPermission";
      this.folderPermission.Size = new System.Drawing.Size(431, 233);
      this.folderPermission.TabIndex = 7;
      this.folderPermission.DataEdited += new System.EventHandler(this.folderPermission_DataEdited);
      // 
      // tabPage2
      // 
      this.tabPage2.Controls.Add(this.listPerms);
      this.tabPage2.Location = new System.Drawing.Point(4, 22);
      this.tabPage2.Name = "tabPage2";
      this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
      this.tabPage2.Size = new System.Drawing.Size(437, 239);
      this.tabPage2.TabIndex = 1;
      this.tabPage2.Text = "Effective Permissions";
      this.tabPage2.UseVisualStyleBackColor = true;
      // 
      // listPerms
      // 
      this.listPerms.Dock = System.Windows.Forms.DockStyle.Fill;
      this.listPerms.FormattingEnabled = true;
      this.listPerms.Location = new System.Drawing.Point(3, 3);
      this.listPerms.Name = "listPerms";
      this.listPerms.Size = new System.Drawing.Size(431, 233);
      this.listPerms.TabIndex = 0;
      // 
      // chkOveridePermssions
      // 
      this.chkOveridePermssions.AutoSize = true;
      this.chkOveridePermssions.Location = new System.Drawing.Point(297, 112);
      this.chkOveridePermssions.Name = "chkOveridePermssions";
      this.chkOveridePermssions.Size = new System.Drawing.Size(123, 17);
      this.chkOveridePermssions.TabIndex = 6;
      this.chkOveridePermssions.Text = "Override permissions";
      this.chkOveridePermssions.UseVisualStyleBackColor = true;
      this.chkOveridePermssions.CheckedChanged += new System.EventHandler(this.chkOveridePermssions_CheckedChanged);
      // 
      // chkDeleted
      // 
      this.chkDeleted.AutoSize = true;
      this.chkDeleted.Location = new System.Drawing.Point(18, 112);
      this.chkDeleted.Name = "chkDeleted";
      this.chkDeleted.Size = new System.Drawing.Size(63, 17);
      this.chkDeleted.TabIndex = 5;
      this.chkDeleted.Text = "Deleted";
      this.chkDeleted.UseVisualStyleBackColor = true;
      this.chkDeleted.CheckedChanged += new System.EventHandler(this.chkDeleted_CheckedChanged);
      // 
      // txtDescription
      // 
      this.txtDescription.Location = new System.Drawing.Point(18, 75);
      this.txtDescription.Name = "txtDescription";
      this.txtDescription.Size = new System.Drawing.Size(314, 20);
      this.txtDescription.TabIndex = 3;
      this.txtDescription.TextChanged += new System.EventHandler(this.txtDescription_TextChanged);
      this.txtDescription.Validated += new System.EventHandler(this.txtDescription_Validated);
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(15, 58);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(63, 13);
      this.label3.TabIndex = 2;
      this.label3.Text = "Description:";
      // 
      // txtFolderID
      // 
      this.txtFolderID.Location = new System.Drawing.Point(18, 32);
      this.txtFolderID.Name = "txtFolderID";
      this.txtFolderID.ReadOnly = true;
      this.txtFolderID.Size = new System.Drawing.Size(314, 20);
      this.txtFolderID.TabIndex = 1;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(15, 15);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(53, 13);
      this.label2.TabIndex = 0;
      this.label2.Text = "Folder ID:";
      // 
      // mnuPopup
      // 
      this.mnuPopup.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuRootFolder,
            this.mnuSubFolder});
      this.mnuPopup.Name = "mnuPopup";
      this.mnuPopup.Size = new System.Drawing.Size(161, 48);
      this.mnuPopup.Opening += new System.ComponentModel.CancelEventHandler(this.mnuPopup_Opening);
      // 
      // mnuRootFolder
      // 
      this.mnuRootFolder.Name = "mnuRootFolder";
      this.mnuRootFolder.Size = new System.Drawing.Size(160, 22);
      this.mnuRootFolder.Text = "Add Root Folder";
      this.mnuRootFolder.Click += new System.EventHandler(this.mnuRootFolder_Click);
      // 
      // mnuSubFolder
      // 
      this.mnuSubFolder.Name = "mnuSubFolder";
      this.mnuSubFolder.Size = new System.Drawing.Size(160, 22);
      this.mnuSubFolder.Text = "Add Sub-Folder";
      this.mnuSubFolder.Click += new System.EventHandler(this.mnuSubFolder_Click);
      // 
      // FolderOverview
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(743, 584);
      this.Controls.Add(this.splitContainer1);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.ddlbRootFolder);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "FolderOverview";
      this.Text = "Folder Overview";
      this.splitContainer1.Panel1.ResumeLayout(false);
      this.splitContainer1.Panel2.ResumeLayout(false);
      this.splitContainer1.Panel2.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
      this.splitContainer1.ResumeLayout(false);
      this.tabControl1.ResumeLayout(false);
      this.tabPage1.ResumeLayout(false);
      this.tabPage2.ResumeLayout(false);
      this.mnuPopup.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.ComboBox ddlbRootFolder;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TreeView tvwFolders;
    private System.Windows.Forms.SplitContainer splitContainer1;
    private System.Windows.Forms.TextBox txtDescription;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox txtFolderID;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.CheckBox chkOveridePermssions;
    private System.Windows.Forms.CheckBox chkDeleted;
    private Controls.SQLAdmin.FolderPermissionControl folderPermission;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.TabPage tabPage1;
    private System.Windows.Forms.TabPage tabPage2;
    private System.Windows.Forms.ListBox listPerms;
    private System.Windows.Forms.Button butDelete;
    private System.Windows.Forms.ContextMenuStrip mnuPopup;
    private System.Windows.Forms.ToolStripMenuItem mnuRootFolder;
    private System.Windows.Forms.ToolStripMenuItem mnuSubFolder;
    private System.Windows.Forms.Button butTextColour;
    private System.Windows.Forms.Panel panTextColour;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Button butBackColour;
    private System.Windows.Forms.Panel panBackcolour;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.TextBox txtDisplayOrder;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.ColorDialog colorDialog1;
    private System.Windows.Forms.Button button2;
    private System.Windows.Forms.Button button1;
    private System.Windows.Forms.CheckBox chkHidden;
  }
}
