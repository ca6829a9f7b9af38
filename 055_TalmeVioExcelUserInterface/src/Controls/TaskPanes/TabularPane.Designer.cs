namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    partial class TabularPane
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.applyButton = new System.Windows.Forms.Button();
            this.chkAutoApply = new System.Windows.Forms.CheckBox();
            this.tabularMetadataTree1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMetadataTree();
            this.memberPicker = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberPicker();
            this.whereCols = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularColumnsFlowControl();
            this.selectCols = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularColumnsFlowControl();
            this.designerContainer = new System.Windows.Forms.SplitContainer();
            this.topContainer = new System.Windows.Forms.SplitContainer();
            this.roundedPanel2 = new RoundedPanel(this.components);
            this.whereSelectContainer = new System.Windows.Forms.SplitContainer();
            this.roundedPanel1 = new RoundedPanel(this.components);
            this.roundedPanel3 = new RoundedPanel(this.components);
            this.panelSelectedCol = new RoundedPanel(this.components);
            this.tabularMemberTreeViewPicker1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberTreeViewPicker();
            this.tabularMeasureConfigurer1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMeasureConfigurer();
            this.tabularHierarchyLevelPicker1 = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularHierarchyLevelPicker();
            ((System.ComponentModel.ISupportInitialize)(this.designerContainer)).BeginInit();
            this.designerContainer.Panel1.SuspendLayout();
            this.designerContainer.Panel2.SuspendLayout();
            this.designerContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.topContainer)).BeginInit();
            this.topContainer.Panel1.SuspendLayout();
            this.topContainer.Panel2.SuspendLayout();
            this.topContainer.SuspendLayout();
            this.roundedPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.whereSelectContainer)).BeginInit();
            this.whereSelectContainer.Panel1.SuspendLayout();
            this.whereSelectContainer.Panel2.SuspendLayout();
            this.whereSelectContainer.SuspendLayout();
            this.roundedPanel1.SuspendLayout();
            this.roundedPanel3.SuspendLayout();
            this.panelSelectedCol.SuspendLayout();
            this.SuspendLayout();
            // 
            // applyButton
            // 
            this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.applyButton.Location = new System.Drawing.Point(176, 474);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(320, 23);
            this.applyButton.TabIndex = 0;
            this.applyButton.Text = "Apply";
            this.applyButton.UseVisualStyleBackColor = true;
            this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
            // 
            // chkAutoApply
            // 
            this.chkAutoApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkAutoApply.AutoSize = true;
            this.chkAutoApply.Location = new System.Drawing.Point(3, 478);
            this.chkAutoApply.Name = "chkAutoApply";
            this.chkAutoApply.Size = new System.Drawing.Size(153, 17);
            this.chkAutoApply.TabIndex = 1;
            this.chkAutoApply.Text = "Apply changes immediately";
            this.chkAutoApply.UseVisualStyleBackColor = true;
            this.chkAutoApply.CheckedChanged += new System.EventHandler(this.chkAutoApply_CheckedChanged);
            // 
            // tabularMetadataTree1
            // 
            this.tabularMetadataTree1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabularMetadataTree1.Location = new System.Drawing.Point(3, 23);
            this.tabularMetadataTree1.Name = "tabularMetadataTree1";
            this.tabularMetadataTree1.Size = new System.Drawing.Size(237, 179);
            this.tabularMetadataTree1.TabIndex = 2;
            // 
            // memberPicker
            // 
            this.memberPicker.Location = new System.Drawing.Point(31, 88);
            this.memberPicker.Name = "memberPicker";
            this.memberPicker.Size = new System.Drawing.Size(296, 83);
            this.memberPicker.TabIndex = 3;
            // 
            // whereCols
            // 
            this.whereCols.AllowDrop = true;
            this.whereCols.AutoScroll = true;
            this.whereCols.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.whereCols.Dock = System.Windows.Forms.DockStyle.Fill;
            this.whereCols.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.whereCols.Location = new System.Drawing.Point(3, 23);
            this.whereCols.MaximumAllowedColumns = 0;
            this.whereCols.Name = "whereCols";
            this.whereCols.Size = new System.Drawing.Size(241, 75);
            this.whereCols.TabIndex = 4;
            this.whereCols.WrapContents = false;
            // 
            // selectCols
            // 
            this.selectCols.AllowDrop = true;
            this.selectCols.AutoScroll = true;
            this.selectCols.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.selectCols.Dock = System.Windows.Forms.DockStyle.Fill;
            this.selectCols.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.selectCols.Location = new System.Drawing.Point(3, 23);
            this.selectCols.MaximumAllowedColumns = 0;
            this.selectCols.Name = "selectCols";
            this.selectCols.Size = new System.Drawing.Size(241, 74);
            this.selectCols.TabIndex = 5;
            this.selectCols.WrapContents = false;
            // 
            // designerContainer
            // 
            this.designerContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.designerContainer.Location = new System.Drawing.Point(3, 3);
            this.designerContainer.Name = "designerContainer";
            this.designerContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // designerContainer.Panel1
            // 
            this.designerContainer.Panel1.Controls.Add(this.topContainer);
            // 
            // designerContainer.Panel2
            // 
            this.designerContainer.Panel2.Controls.Add(this.panelSelectedCol);
            this.designerContainer.Size = new System.Drawing.Size(494, 465);
            this.designerContainer.SplitterDistance = 205;
            this.designerContainer.TabIndex = 6;
            // 
            // topContainer
            // 
            this.topContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.topContainer.Location = new System.Drawing.Point(0, 0);
            this.topContainer.Name = "topContainer";
            // 
            // topContainer.Panel1
            // 
            this.topContainer.Panel1.Controls.Add(this.roundedPanel2);
            // 
            // topContainer.Panel2
            // 
            this.topContainer.Panel2.Controls.Add(this.whereSelectContainer);
            this.topContainer.Size = new System.Drawing.Size(494, 205);
            this.topContainer.SplitterDistance = 243;
            this.topContainer.TabIndex = 0;
            // 
            // roundedPanel2
            // 
            this.roundedPanel2.BackColor = System.Drawing.SystemColors.Window;
            this.roundedPanel2.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel2.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel2.Controls.Add(this.tabularMetadataTree1);
            this.roundedPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel2.DrawBorder = true;
            this.roundedPanel2.Location = new System.Drawing.Point(0, 0);
            this.roundedPanel2.Name = "roundedPanel2";
            this.roundedPanel2.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel2.Size = new System.Drawing.Size(243, 205);
            this.roundedPanel2.TabIndex = 100006;
            this.roundedPanel2.Title = "trepAvailableColumns";
            this.roundedPanel2.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
            this.roundedPanel2.TitleForeColor = System.Drawing.Color.Black;
            this.roundedPanel2.TitleFont = new System.Drawing.Font("Calibri", 9F);
            this.roundedPanel2.TitleIndented = false;
            this.roundedPanel2.TitleVisible = true;
            // 
            // whereSelectContainer
            // 
            this.whereSelectContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.whereSelectContainer.Location = new System.Drawing.Point(0, 0);
            this.whereSelectContainer.Name = "whereSelectContainer";
            this.whereSelectContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // whereSelectContainer.Panel1
            // 
            this.whereSelectContainer.Panel1.Controls.Add(this.roundedPanel1);
            // 
            // whereSelectContainer.Panel2
            // 
            this.whereSelectContainer.Panel2.Controls.Add(this.roundedPanel3);
            this.whereSelectContainer.Size = new System.Drawing.Size(247, 205);
            this.whereSelectContainer.SplitterDistance = 101;
            this.whereSelectContainer.TabIndex = 6;
            // 
            // roundedPanel1
            // 
            this.roundedPanel1.BackColor = System.Drawing.SystemColors.Window;
            this.roundedPanel1.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel1.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel1.Controls.Add(this.whereCols);
            this.roundedPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel1.DrawBorder = true;
            this.roundedPanel1.Location = new System.Drawing.Point(0, 0);
            this.roundedPanel1.Name = "roundedPanel1";
            this.roundedPanel1.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel1.Size = new System.Drawing.Size(247, 101);
            this.roundedPanel1.TabIndex = 100006;
            this.roundedPanel1.Title = "trepFilters";
            this.roundedPanel1.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
            this.roundedPanel1.TitleForeColor = System.Drawing.Color.Black;
            this.roundedPanel1.TitleFont = new System.Drawing.Font("Calibri", 9F);
            this.roundedPanel1.TitleIndented = false;
            this.roundedPanel1.TitleVisible = true;
            // 
            // roundedPanel3
            // 
            this.roundedPanel3.BackColor = System.Drawing.SystemColors.Window;
            this.roundedPanel3.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel3.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel3.Controls.Add(this.selectCols);
            this.roundedPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel3.DrawBorder = true;
            this.roundedPanel3.Location = new System.Drawing.Point(0, 0);
            this.roundedPanel3.Name = "roundedPanel3";
            this.roundedPanel3.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel3.Size = new System.Drawing.Size(247, 100);
            this.roundedPanel3.TabIndex = 100006;
            this.roundedPanel3.Title = "trepSelectedColumns";
            this.roundedPanel3.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
            this.roundedPanel3.TitleForeColor = System.Drawing.Color.Black;
            this.roundedPanel3.TitleFont = new System.Drawing.Font("Calibri", 9F);
            this.roundedPanel3.TitleIndented = false;
            this.roundedPanel3.TitleVisible = true;
            // 
            // panelSelectedCol
            // 
            this.panelSelectedCol.BorderColor = System.Drawing.Color.SlateGray;
            this.panelSelectedCol.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.panelSelectedCol.Controls.Add(this.tabularHierarchyLevelPicker1);
            this.panelSelectedCol.Controls.Add(this.tabularMemberTreeViewPicker1);
            this.panelSelectedCol.Controls.Add(this.memberPicker);
            this.panelSelectedCol.Controls.Add(this.tabularMeasureConfigurer1);
            this.panelSelectedCol.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelSelectedCol.DrawBorder = true;
            this.panelSelectedCol.Location = new System.Drawing.Point(0, 0);
            this.panelSelectedCol.Name = "panelSelectedCol";
            this.panelSelectedCol.Padding = new System.Windows.Forms.Padding(3);
            this.panelSelectedCol.Size = new System.Drawing.Size(494, 256);
            this.panelSelectedCol.TabIndex = 5;
            this.panelSelectedCol.Title = "trepCurrentColumn";
            this.panelSelectedCol.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
            this.panelSelectedCol.TitleForeColor = System.Drawing.Color.Black;
            this.panelSelectedCol.TitleFont = new System.Drawing.Font("Calibri", 9F);
            this.panelSelectedCol.TitleIndented = false;
            this.panelSelectedCol.TitleVisible = true;
            // 
            // tabularMemberTreeViewPicker1
            // 
            this.tabularMemberTreeViewPicker1.Location = new System.Drawing.Point(90, 189);
            this.tabularMemberTreeViewPicker1.Name = "tabularMemberTreeViewPicker1";
            this.tabularMemberTreeViewPicker1.Size = new System.Drawing.Size(383, 61);
            this.tabularMemberTreeViewPicker1.TabIndex = 5;
            // 
            // tabularMeasureConfigurer1
            // 
            this.tabularMeasureConfigurer1.Location = new System.Drawing.Point(3, 23);
            this.tabularMeasureConfigurer1.Name = "tabularMeasureConfigurer1";
            this.tabularMeasureConfigurer1.Size = new System.Drawing.Size(386, 71);
            this.tabularMeasureConfigurer1.TabIndex = 4;
            this.tabularMeasureConfigurer1.Visible = false;
            // 
            // tabularHierarchyLevelPicker1
            // 
            this.tabularHierarchyLevelPicker1.Location = new System.Drawing.Point(378, 97);
            this.tabularHierarchyLevelPicker1.Name = "tabularHierarchyLevelPicker1";
            this.tabularHierarchyLevelPicker1.Size = new System.Drawing.Size(94, 64);
            this.tabularHierarchyLevelPicker1.TabIndex = 6;
            // 
            // TabularPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.designerContainer);
            this.Controls.Add(this.chkAutoApply);
            this.Controls.Add(this.applyButton);
            this.Name = "TabularPane";
            this.Size = new System.Drawing.Size(500, 500);
            this.designerContainer.Panel1.ResumeLayout(false);
            this.designerContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.designerContainer)).EndInit();
            this.designerContainer.ResumeLayout(false);
            this.topContainer.Panel1.ResumeLayout(false);
            this.topContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.topContainer)).EndInit();
            this.topContainer.ResumeLayout(false);
            this.roundedPanel2.ResumeLayout(false);
            this.whereSelectContainer.Panel1.ResumeLayout(false);
            this.whereSelectContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.whereSelectContainer)).EndInit();
            this.whereSelectContainer.ResumeLayout(false);
            this.roundedPanel1.ResumeLayout(false);
            this.roundedPanel3.ResumeLayout(false);
            this.panelSelectedCol.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
		}

        #endregion

        private System.Windows.Forms.Button applyButton;
        private System.Windows.Forms.CheckBox chkAutoApply;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMetadataTree tabularMetadataTree1;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberPicker memberPicker;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularColumnsFlowControl whereCols;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularColumnsFlowControl selectCols;
        private System.Windows.Forms.SplitContainer designerContainer;
        private System.Windows.Forms.SplitContainer topContainer;
        private System.Windows.Forms.SplitContainer whereSelectContainer;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMeasureConfigurer tabularMeasureConfigurer1;
        private RoundedPanel roundedPanel2;
        private RoundedPanel roundedPanel1;
        private RoundedPanel roundedPanel3;
        private RoundedPanel panelSelectedCol;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMemberTreeViewPicker tabularMemberTreeViewPicker1;
        private TalmeVio.Excel.UserInterface.Controls.Tabular.TabularHierarchyLevelPicker tabularHierarchyLevelPicker1;
    }
}
