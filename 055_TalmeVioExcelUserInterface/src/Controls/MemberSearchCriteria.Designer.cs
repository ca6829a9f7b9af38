namespace TalmeVio.Excel.UserInterface.Controls
{
	partial class MemberSearchCriteria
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
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.ddlbType = new System.Windows.Forms.ComboBox();
			this.linkToggleAdv = new System.Windows.Forms.LinkLabel();
			this.panelAdvanced = new System.Windows.Forms.Panel();
			this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
			this.chkLimitLevel = new System.Windows.Forms.CheckBox();
			this.ddlbLevel = new LevelTreeViewComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.ddlbProperty = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.ddlbCaseSensitivity = new System.Windows.Forms.ComboBox();
			this.txtSearchText = new System.Windows.Forms.TextBox();
			this.rngSearchText = new Excel.ExcelRangeStringPicker();
			this.panelAdvanced.SuspendLayout();
			this.flowLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(0, 51);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(51, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "searchBy";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(66, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "searchValue";
			// 
			// ddlbType
			// 
			this.ddlbType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.ddlbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbType.FormattingEnabled = true;
			this.ddlbType.Location = new System.Drawing.Point(0, 73);
			this.ddlbType.Name = "ddlbType";
			this.ddlbType.Size = new System.Drawing.Size(300, 21);
			this.ddlbType.TabIndex = 4;
			// 
			// linkToggleAdv
			// 
			this.linkToggleAdv.AutoSize = true;
			this.linkToggleAdv.Location = new System.Drawing.Point(0, 103);
			this.linkToggleAdv.Name = "linkToggleAdv";
			this.linkToggleAdv.Size = new System.Drawing.Size(85, 13);
			this.linkToggleAdv.TabIndex = 5;
			this.linkToggleAdv.TabStop = true;
			this.linkToggleAdv.Text = "Show advanced";
			this.linkToggleAdv.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkToggleAdv_LinkClicked);
			// 
			// panelAdvanced
			// 
			this.panelAdvanced.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.panelAdvanced.Controls.Add(this.flowLayoutPanel1);
			this.panelAdvanced.Location = new System.Drawing.Point(0, 125);
			this.panelAdvanced.Name = "panelAdvanced";
			this.panelAdvanced.Size = new System.Drawing.Size(300, 162);
			this.panelAdvanced.TabIndex = 5;
			this.panelAdvanced.Visible = false;
			// 
			// flowLayoutPanel1
			// 
			this.flowLayoutPanel1.Controls.Add(this.chkLimitLevel);
			this.flowLayoutPanel1.Controls.Add(this.ddlbLevel);
			this.flowLayoutPanel1.Controls.Add(this.label3);
			this.flowLayoutPanel1.Controls.Add(this.ddlbProperty);
			this.flowLayoutPanel1.Controls.Add(this.label4);
			this.flowLayoutPanel1.Controls.Add(this.ddlbCaseSensitivity);
			this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.flowLayoutPanel1.Name = "flowLayoutPanel1";
			this.flowLayoutPanel1.Size = new System.Drawing.Size(300, 162);
			this.flowLayoutPanel1.TabIndex = 0;
			this.flowLayoutPanel1.Layout += new System.Windows.Forms.LayoutEventHandler(this.flowLayoutPanel1_Layout);
			// 
			// chkLimitLevel
			// 
			this.chkLimitLevel.Location = new System.Drawing.Point(3, 3);
			this.chkLimitLevel.Name = "chkLimitLevel";
			this.chkLimitLevel.Size = new System.Drawing.Size(290, 17);
			this.chkLimitLevel.TabIndex = 0;
			this.chkLimitLevel.Text = "searchLevel";
			this.chkLimitLevel.UseVisualStyleBackColor = true;
			this.chkLimitLevel.CheckedChanged += new System.EventHandler(this.chkLimitLevel_CheckedChanged);
			// 
			// ddlbLevel
			// 
			this.ddlbLevel.DropDownHeight = 159;
			this.ddlbLevel.Enabled = false;
			this.ddlbLevel.FormattingEnabled = true;
			this.ddlbLevel.IntegralHeight = false;
			this.ddlbLevel.Location = new System.Drawing.Point(3, 26);
			this.ddlbLevel.Name = "ddlbLevel";
			this.ddlbLevel.Size = new System.Drawing.Size(290, 21);
			this.ddlbLevel.TabIndex = 1;
			this.ddlbLevel.SelectionChanged += new System.EventHandler(this.ddlbLevel_SelectionChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(3, 50);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(290, 13);
			this.label3.TabIndex = 2;
			this.label3.Text = "searchProperty";
			// 
			// ddlbProperty
			// 
			this.ddlbProperty.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbProperty.FormattingEnabled = true;
			this.ddlbProperty.Location = new System.Drawing.Point(3, 66);
			this.ddlbProperty.Name = "ddlbProperty";
			this.ddlbProperty.Size = new System.Drawing.Size(290, 21);
			this.ddlbProperty.TabIndex = 3;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(3, 90);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(290, 13);
			this.label4.TabIndex = 4;
			this.label4.Text = "searchCaseSensitivity";
			// 
			// ddlbCaseSensitivity
			// 
			this.ddlbCaseSensitivity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbCaseSensitivity.FormattingEnabled = true;
			this.ddlbCaseSensitivity.Location = new System.Drawing.Point(3, 106);
			this.ddlbCaseSensitivity.Name = "ddlbCaseSensitivity";
			this.ddlbCaseSensitivity.Size = new System.Drawing.Size(290, 21);
			this.ddlbCaseSensitivity.TabIndex = 5;
			// 
			// txtSearchText
			// 
			this.txtSearchText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.txtSearchText.Location = new System.Drawing.Point(0, 22);
			this.txtSearchText.Name = "txtSearchText";
			this.txtSearchText.Size = new System.Drawing.Size(294, 20);
			this.txtSearchText.TabIndex = 2;
			// 
			// rngSearchText
			// 
			this.rngSearchText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.rngSearchText.Location = new System.Drawing.Point(0, 22);
			this.rngSearchText.Name = "rngSearchText";
			this.rngSearchText.PromptTitle = null;
			this.rngSearchText.Range = null;
			this.rngSearchText.Size = new System.Drawing.Size(300, 21);
			this.rngSearchText.TabIndex = 2;
			this.rngSearchText.TextboxReadOnly = false;
			// 
			// MemberSearchCriteria
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.Controls.Add(this.rngSearchText);
			this.Controls.Add(this.panelAdvanced);
			this.Controls.Add(this.linkToggleAdv);
			this.Controls.Add(this.ddlbType);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.txtSearchText);
			this.Name = "MemberSearchCriteria";
			this.Size = new System.Drawing.Size(303, 290);
			this.VisibleChanged += new System.EventHandler(this.MemberSearchCriteria_VisibleChanged);
			this.panelAdvanced.ResumeLayout(false);
			this.flowLayoutPanel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox ddlbType;
		private System.Windows.Forms.LinkLabel linkToggleAdv;
		private System.Windows.Forms.Panel panelAdvanced;
		private System.Windows.Forms.CheckBox chkLimitLevel;
		private LevelTreeViewComboBox ddlbLevel;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ComboBox ddlbProperty;
		private System.Windows.Forms.TextBox txtSearchText;
		private Excel.ExcelRangeStringPicker rngSearchText;
		private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox ddlbCaseSensitivity;
	}
}
