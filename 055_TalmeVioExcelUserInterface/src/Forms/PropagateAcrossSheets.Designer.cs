namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class PropagateAcrossSheets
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
            this.oDimUI = new TalmeVio.Excel.UserInterface.Controls.DimensionControl();
            this.ddlbDimension = new HierarchyTreeViewComboBoxWithMeasureGroup();
            this.label1 = new System.Windows.Forms.Label();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.chkInsertText = new System.Windows.Forms.CheckBox();
            this.chkKeepGridsActive = new System.Windows.Forms.CheckBox();
            this.chkUpdateGridRanges = new System.Windows.Forms.CheckBox();
            this.butAdvanced = new System.Windows.Forms.Button();
            this.chkNewWorkbook = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 419);
            // 
            // oDimUI
            // 
            this.oDimUI.AllowMicroCharts = true;
            this.oDimUI.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.oDimUI.HideExcelRangeSelection = false;
            this.oDimUI.HideSlicerSelection = false;
            this.oDimUI.HideTabs = false;
            this.oDimUI.Location = new System.Drawing.Point(12, 60);
            this.oDimUI.MemberSelectionsOnly = false;
            this.oDimUI.Name = "oDimUI";
            this.oDimUI.SearchToolbarOnly = false;
            this.oDimUI.ShowAdvancedTab = false;
            this.oDimUI.ShowDisplayTab = false;
            this.oDimUI.SingleMembersOnly = false;
            this.oDimUI.Size = new System.Drawing.Size(463, 252);
            this.oDimUI.TabIndex = 2;
            // 
            // ddlbDimension
            // 
            this.ddlbDimension.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.ddlbDimension.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.ddlbDimension.DropDownHeight = 159;
            this.ddlbDimension.FormattingEnabled = true;
            this.ddlbDimension.IntegralHeight = false;
            this.ddlbDimension.Location = new System.Drawing.Point(12, 31);
            this.ddlbDimension.Name = "ddlbDimension";
            this.ddlbDimension.Size = new System.Drawing.Size(435, 21);
            this.ddlbDimension.TabIndex = 1;
            this.ddlbDimension.SelectionChanged += new System.EventHandler(this.ddlbDimension_SelectionChanged);
            this.ddlbDimension.SelectedIndexChanged += new System.EventHandler(this.ddlbDimension_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "insertHierarchy";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(319, 419);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 6;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(400, 419);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 7;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // chkInsertText
            // 
            this.chkInsertText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkInsertText.AutoSize = true;
            this.chkInsertText.Location = new System.Drawing.Point(15, 318);
            this.chkInsertText.Name = "chkInsertText";
            this.chkInsertText.Size = new System.Drawing.Size(72, 17);
            this.chkInsertText.TabIndex = 3;
            this.chkInsertText.Text = "insertText";
            this.chkInsertText.UseVisualStyleBackColor = true;
            // 
            // chkKeepGridsActive
            // 
            this.chkKeepGridsActive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkKeepGridsActive.AutoSize = true;
            this.chkKeepGridsActive.Location = new System.Drawing.Point(15, 341);
            this.chkKeepGridsActive.Name = "chkKeepGridsActive";
            this.chkKeepGridsActive.Size = new System.Drawing.Size(126, 17);
            this.chkKeepGridsActive.TabIndex = 4;
            this.chkKeepGridsActive.Text = "propKeepGridsActive";
            this.chkKeepGridsActive.UseVisualStyleBackColor = true;
            // 
            // chkUpdateGridRanges
            // 
            this.chkUpdateGridRanges.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkUpdateGridRanges.AutoSize = true;
            this.chkUpdateGridRanges.Location = new System.Drawing.Point(15, 364);
            this.chkUpdateGridRanges.Name = "chkUpdateGridRanges";
            this.chkUpdateGridRanges.Size = new System.Drawing.Size(138, 17);
            this.chkUpdateGridRanges.TabIndex = 5;
            this.chkUpdateGridRanges.Text = "propUpdateGridRanges";
            this.chkUpdateGridRanges.UseVisualStyleBackColor = true;
            // 
            // butAdvanced
            // 
            this.butAdvanced.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butAdvanced.Location = new System.Drawing.Point(31, 419);
            this.butAdvanced.Name = "butAdvanced";
            this.butAdvanced.Size = new System.Drawing.Size(75, 23);
            this.butAdvanced.TabIndex = 100000;
            this.butAdvanced.Text = "Advanced";
            this.butAdvanced.UseVisualStyleBackColor = true;
            this.butAdvanced.Click += new System.EventHandler(this.butAdvanced_Click);
            // 
            // chkNewWorkbook
            // 
            this.chkNewWorkbook.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkNewWorkbook.AutoSize = true;
            this.chkNewWorkbook.Location = new System.Drawing.Point(15, 387);
            this.chkNewWorkbook.Name = "chkNewWorkbook";
            this.chkNewWorkbook.Size = new System.Drawing.Size(119, 17);
            this.chkNewWorkbook.TabIndex = 100001;
            this.chkNewWorkbook.Text = "propNewWorkbook";
            this.chkNewWorkbook.UseVisualStyleBackColor = true;
            this.chkNewWorkbook.CheckedChanged += new System.EventHandler(this.chkNewWorkbook_CheckedChanged);
            // 
            // PropagateAcrossSheets
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 446);
            this.Controls.Add(this.chkNewWorkbook);
            this.Controls.Add(this.butAdvanced);
            this.Controls.Add(this.ddlbDimension);
            this.Controls.Add(this.chkUpdateGridRanges);
            this.Controls.Add(this.chkKeepGridsActive);
            this.Controls.Add(this.chkInsertText);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.oDimUI);
            this.Name = "PropagateAcrossSheets";
            this.Text = "propFormTitle";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.oDimUI, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.chkInsertText, 0);
            this.Controls.SetChildIndex(this.chkKeepGridsActive, 0);
            this.Controls.SetChildIndex(this.chkUpdateGridRanges, 0);
            this.Controls.SetChildIndex(this.ddlbDimension, 0);
            this.Controls.SetChildIndex(this.butAdvanced, 0);
            this.Controls.SetChildIndex(this.chkNewWorkbook, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private TalmeVio.Excel.UserInterface.Controls.DimensionControl oDimUI;
        private HierarchyTreeViewComboBoxWithMeasureGroup ddlbDimension;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.CheckBox chkInsertText;
        private System.Windows.Forms.CheckBox chkKeepGridsActive;
        private System.Windows.Forms.CheckBox chkUpdateGridRanges;
        private System.Windows.Forms.Button butAdvanced;
        private System.Windows.Forms.CheckBox chkNewWorkbook;
    }
}
