using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls.SetFunctions
{
	partial class RankingUI
	{
		private System.Windows.Forms.CheckBox _excludeNullsCheckbox;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.RadioButton rdoMeasureInSlice;
		private SliceControl sliceSlice;
		private System.Windows.Forms.RadioButton rdoThisMeasure;
		private MemberTreeViewComboBox ddlbMeasure;
		private System.Windows.Forms.RadioButton rdoCurrentMeasure;
		private System.Windows.Forms.GroupBox groupBox2;
		private Excel.ExcelRangeIntPicker numCount;
		private System.Windows.Forms.RadioButton rdoTop;
		private System.Windows.Forms.RadioButton rdoBottom;
		private System.Windows.Forms.ComboBox ddlbType;
		private System.Windows.Forms.CheckBox chkExcludeZero;
		private ExcelRangePicker rngIsTop;
		private System.Windows.Forms.RadioButton rdoIsTopRange;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Panel rankCustomPanel;
		private System.Windows.Forms.ComboBox cboCustomMeasure;
		private System.Windows.Forms.RadioButton rdoCustomMeasure;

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

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			IntVariable intVariable1 = new IntVariable();
			this._excludeNullsCheckbox = new System.Windows.Forms.CheckBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.sliceSlice = new SliceControl();
			this.rdoMeasureInSlice = new System.Windows.Forms.RadioButton();
			this.panel2 = new System.Windows.Forms.Panel();
			this.ddlbMeasure = new MemberTreeViewComboBox();
			this.rdoThisMeasure = new System.Windows.Forms.RadioButton();
			this.rdoCurrentMeasure = new System.Windows.Forms.RadioButton();
			this.rankCustomPanel = new System.Windows.Forms.Panel();
			this.cboCustomMeasure = new System.Windows.Forms.ComboBox();
			this.rdoCustomMeasure = new System.Windows.Forms.RadioButton();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.rdoTop = new System.Windows.Forms.RadioButton();
			this.rdoIsTopRange = new System.Windows.Forms.RadioButton();
			this.rdoBottom = new System.Windows.Forms.RadioButton();
			this.rngIsTop = new ExcelRangePicker();
			this.numCount = new Excel.ExcelRangeIntPicker();
			this.ddlbType = new System.Windows.Forms.ComboBox();
			this.chkExcludeZero = new System.Windows.Forms.CheckBox();
			this.panel3 = new System.Windows.Forms.Panel();
			this.groupBox3.SuspendLayout();
			this.panel2.SuspendLayout();
			this.rankCustomPanel.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panel3.SuspendLayout();
			this.SuspendLayout();
			// 
			// _excludeNullsCheckbox
			// 
			this._excludeNullsCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._excludeNullsCheckbox.AutoSize = true;
			this._excludeNullsCheckbox.Checked = true;
			this._excludeNullsCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
			this._excludeNullsCheckbox.Location = new System.Drawing.Point(198, 8);
			this._excludeNullsCheckbox.Name = "_excludeNullsCheckbox";
			this._excludeNullsCheckbox.Size = new System.Drawing.Size(122, 17);
			this._excludeNullsCheckbox.TabIndex = 7;
			this._excludeNullsCheckbox.Text = "rankingExcludeNulls";
			this._excludeNullsCheckbox.UseVisualStyleBackColor = true;
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.sliceSlice);
			this.groupBox3.Controls.Add(this.rdoMeasureInSlice);
			this.groupBox3.Controls.Add(this.panel2);
			this.groupBox3.Controls.Add(this.rdoCurrentMeasure);
			this.groupBox3.Controls.Add(this.rankCustomPanel);
			this.groupBox3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBox3.Location = new System.Drawing.Point(0, 84);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(556, 204);
			this.groupBox3.TabIndex = 5;
			this.groupBox3.TabStop = false;
			// 
			// sliceSlice
			// 
			this.sliceSlice.AllowEditingDimensionality = true;
			this.sliceSlice.Dock = System.Windows.Forms.DockStyle.Fill;
			this.sliceSlice.HideRangeSelector = false;
			this.sliceSlice.Location = new System.Drawing.Point(3, 108);
			this.sliceSlice.Name = "sliceSlice";
			this.sliceSlice.Size = new System.Drawing.Size(550, 93);
			this.sliceSlice.TabIndex = 4;
			// 
			// rdoMeasureInSlice
			// 
			this.rdoMeasureInSlice.AutoSize = true;
			this.rdoMeasureInSlice.Dock = System.Windows.Forms.DockStyle.Top;
			this.rdoMeasureInSlice.Location = new System.Drawing.Point(3, 85);
			this.rdoMeasureInSlice.Name = "rdoMeasureInSlice";
			this.rdoMeasureInSlice.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			this.rdoMeasureInSlice.Size = new System.Drawing.Size(550, 23);
			this.rdoMeasureInSlice.TabIndex = 3;
			this.rdoMeasureInSlice.TabStop = true;
			this.rdoMeasureInSlice.Text = "rankMeasureInSlice";
			this.rdoMeasureInSlice.UseVisualStyleBackColor = true;
			this.rdoMeasureInSlice.CheckedChanged += new System.EventHandler(this.rdoMeasureInSlice_CheckedChanged);
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.ddlbMeasure);
			this.panel2.Controls.Add(this.rdoThisMeasure);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel2.Location = new System.Drawing.Point(3, 62);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(550, 23);
			this.panel2.TabIndex = 5;
			// 
			// ddlbMeasure
			// 
			this.ddlbMeasure.Dock = System.Windows.Forms.DockStyle.Right;
			this.ddlbMeasure.DropDownHeight = 159;
			this.ddlbMeasure.FormattingEnabled = true;
			this.ddlbMeasure.IntegralHeight = false;
			this.ddlbMeasure.Location = new System.Drawing.Point(309, 0);
			this.ddlbMeasure.Name = "ddlbMeasure";
			this.ddlbMeasure.Size = new System.Drawing.Size(241, 21);
			this.ddlbMeasure.TabIndex = 2;
			// 
			// rdoThisMeasure
			// 
			this.rdoThisMeasure.AutoSize = true;
			this.rdoThisMeasure.Dock = System.Windows.Forms.DockStyle.Left;
			this.rdoThisMeasure.Location = new System.Drawing.Point(0, 0);
			this.rdoThisMeasure.Name = "rdoThisMeasure";
			this.rdoThisMeasure.Size = new System.Drawing.Size(87, 23);
			this.rdoThisMeasure.TabIndex = 1;
			this.rdoThisMeasure.TabStop = true;
			this.rdoThisMeasure.Text = "rankMeasure";
			this.rdoThisMeasure.UseVisualStyleBackColor = true;
			this.rdoThisMeasure.CheckedChanged += new System.EventHandler(this.rdoThisMeasure_CheckedChanged);
			// 
			// rdoCurrentMeasure
			// 
			this.rdoCurrentMeasure.AutoSize = true;
			this.rdoCurrentMeasure.Checked = true;
			this.rdoCurrentMeasure.Dock = System.Windows.Forms.DockStyle.Top;
			this.rdoCurrentMeasure.Location = new System.Drawing.Point(3, 39);
			this.rdoCurrentMeasure.Name = "rdoCurrentMeasure";
			this.rdoCurrentMeasure.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
			this.rdoCurrentMeasure.Size = new System.Drawing.Size(550, 23);
			this.rdoCurrentMeasure.TabIndex = 0;
			this.rdoCurrentMeasure.TabStop = true;
			this.rdoCurrentMeasure.Text = "rankCurrentMeasure";
			this.rdoCurrentMeasure.UseVisualStyleBackColor = true;
			this.rdoCurrentMeasure.CheckedChanged += new System.EventHandler(this.rdoCurrentMeasure_CheckedChanged);
			// 
			// rankCustomPanel
			// 
			this.rankCustomPanel.Controls.Add(this.cboCustomMeasure);
			this.rankCustomPanel.Controls.Add(this.rdoCustomMeasure);
			this.rankCustomPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.rankCustomPanel.Location = new System.Drawing.Point(3, 16);
			this.rankCustomPanel.Name = "rankCustomPanel";
			this.rankCustomPanel.Size = new System.Drawing.Size(550, 23);
			this.rankCustomPanel.TabIndex = 5;
			this.rankCustomPanel.Visible = false;
			// 
			// cboCustomMeasure
			// 
			this.cboCustomMeasure.Dock = System.Windows.Forms.DockStyle.Right;
			this.cboCustomMeasure.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboCustomMeasure.FormattingEnabled = true;
			this.cboCustomMeasure.Location = new System.Drawing.Point(309, 0);
			this.cboCustomMeasure.Name = "cboCustomMeasure";
			this.cboCustomMeasure.Size = new System.Drawing.Size(241, 21);
			this.cboCustomMeasure.TabIndex = 1;
			// 
			// rdoCustomMeasure
			// 
			this.rdoCustomMeasure.AutoSize = true;
			this.rdoCustomMeasure.Dock = System.Windows.Forms.DockStyle.Left;
			this.rdoCustomMeasure.Location = new System.Drawing.Point(0, 0);
			this.rdoCustomMeasure.Name = "rdoCustomMeasure";
			this.rdoCustomMeasure.Size = new System.Drawing.Size(122, 23);
			this.rdoCustomMeasure.TabIndex = 0;
			this.rdoCustomMeasure.TabStop = true;
			this.rdoCustomMeasure.Text = "rankCustomMeasure";
			this.rdoCustomMeasure.UseVisualStyleBackColor = true;
			this.rdoCustomMeasure.CheckedChanged += new System.EventHandler(this.rdoCustomMeasure_CheckedChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.panel1);
			this.groupBox2.Controls.Add(this.rngIsTop);
			this.groupBox2.Controls.Add(this.numCount);
			this.groupBox2.Controls.Add(this.ddlbType);
			this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBox2.Location = new System.Drawing.Point(0, 0);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(556, 84);
			this.groupBox2.TabIndex = 4;
			this.groupBox2.TabStop = false;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.rdoTop);
			this.panel1.Controls.Add(this.rdoIsTopRange);
			this.panel1.Controls.Add(this.rdoBottom);
			this.panel1.Location = new System.Drawing.Point(6, 11);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(188, 64);
			this.panel1.TabIndex = 6;
			// 
			// rdoTop
			// 
			this.rdoTop.AutoSize = true;
			this.rdoTop.Checked = true;
			this.rdoTop.Location = new System.Drawing.Point(0, 0);
			this.rdoTop.Name = "rdoTop";
			this.rdoTop.Size = new System.Drawing.Size(65, 17);
			this.rdoTop.TabIndex = 0;
			this.rdoTop.TabStop = true;
			this.rdoTop.Text = "rankTop";
			this.rdoTop.UseVisualStyleBackColor = true;
			this.rdoTop.CheckedChanged += new System.EventHandler(this.rdoTop_CheckedChanged);
			// 
			// rdoIsTopRange
			// 
			this.rdoIsTopRange.AutoSize = true;
			this.rdoIsTopRange.Location = new System.Drawing.Point(0, 46);
			this.rdoIsTopRange.Name = "rdoIsTopRange";
			this.rdoIsTopRange.Size = new System.Drawing.Size(78, 17);
			this.rdoIsTopRange.TabIndex = 4;
			this.rdoIsTopRange.TabStop = true;
			this.rdoIsTopRange.Text = "rankRange";
			this.rdoIsTopRange.UseVisualStyleBackColor = true;
			this.rdoIsTopRange.CheckedChanged += new System.EventHandler(this.rdoIsTopRange_CheckedChanged);
			// 
			// rdoBottom
			// 
			this.rdoBottom.AutoSize = true;
			this.rdoBottom.Location = new System.Drawing.Point(0, 23);
			this.rdoBottom.Name = "rdoBottom";
			this.rdoBottom.Size = new System.Drawing.Size(79, 17);
			this.rdoBottom.TabIndex = 1;
			this.rdoBottom.TabStop = true;
			this.rdoBottom.Text = "rankBottom";
			this.rdoBottom.UseVisualStyleBackColor = true;
			this.rdoBottom.CheckedChanged += new System.EventHandler(this.rdoBottom_CheckedChanged);
			// 
			// rngIsTop
			// 
			this.rngIsTop.AllowResizeableControlSelection = false;
			this.rngIsTop.DialogPrompt = null;
			this.rngIsTop.DialogTitle = null;
			this.rngIsTop.Enabled = false;
			this.rngIsTop.Location = new System.Drawing.Point(200, 55);
			this.rngIsTop.Name = "rngIsTop";
			this.rngIsTop.ShowTextbox = true;
			this.rngIsTop.Size = new System.Drawing.Size(120, 21);
			this.rngIsTop.TabIndex = 5;
			// 
			// numCount
			// 
			this.numCount.AllowResizeableControlSelection = false;
			this.numCount.DialogPrompt = null;
			this.numCount.DialogTitle = null;
			this.numCount.Enabled = false;
			this.numCount.Location = new System.Drawing.Point(200, 19);
			this.numCount.Minimum = 0;
			this.numCount.Name = "numCount";
			this.numCount.ShowTextbox = true;
			this.numCount.Size = new System.Drawing.Size(120, 21);
			this.numCount.TabIndex = 2;
			intVariable1.Name = null;
			intVariable1.Value = 1;
			intVariable1.Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><variable type=\"Int32\" name=\"\"><value>1</value></variable>";
			this.numCount.Value = intVariable1;
			// 
			// ddlbType
			// 
			this.ddlbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ddlbType.FormattingEnabled = true;
			this.ddlbType.Location = new System.Drawing.Point(326, 19);
			this.ddlbType.Name = "ddlbType";
			this.ddlbType.Size = new System.Drawing.Size(102, 21);
			this.ddlbType.TabIndex = 3;
			// 
			// chkExcludeZero
			// 
			this.chkExcludeZero.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.chkExcludeZero.AutoSize = true;
			this.chkExcludeZero.Location = new System.Drawing.Point(3, 8);
			this.chkExcludeZero.Name = "chkExcludeZero";
			this.chkExcludeZero.Size = new System.Drawing.Size(107, 17);
			this.chkExcludeZero.TabIndex = 6;
			this.chkExcludeZero.Text = "rankExcludeZero";
			this.chkExcludeZero.UseVisualStyleBackColor = true;
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this._excludeNullsCheckbox);
			this.panel3.Controls.Add(this.chkExcludeZero);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel3.Location = new System.Drawing.Point(0, 288);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(556, 28);
			this.panel3.TabIndex = 8;
			// 
			// RankingUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.panel3);
			this.Controls.Add(this.groupBox2);
			this.Name = "RankingUI";
			this.Size = new System.Drawing.Size(556, 316);
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.rankCustomPanel.ResumeLayout(false);
			this.rankCustomPanel.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panel3.ResumeLayout(false);
			this.panel3.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
