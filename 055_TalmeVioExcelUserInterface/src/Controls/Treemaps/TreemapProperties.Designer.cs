#pragma warning disable 1591

namespace TalmeVio.Excel.UserInterface.Controls.Treemaps
{
    partial class TreemapProperties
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.cboParentPlotType = new System.Windows.Forms.ComboBox();
            this.cboResolverType = new System.Windows.Forms.ComboBox();
            this.rngOutput = new ExcelRangePicker();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.chkOutputRange = new System.Windows.Forms.CheckBox();
            this.chkLinkTo = new System.Windows.Forms.CheckBox();
            this.rngLink = new ExcelRangePicker();
            this.chkDispBackForward = new System.Windows.Forms.CheckBox();
            this.chkShowClearSelection = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtCaption = new System.Windows.Forms.TextBox();
            this.chkActivateOnSelect = new System.Windows.Forms.CheckBox();
            this.rngActivateOnSelect = new ExcelRangePicker();
            this.label5 = new System.Windows.Forms.Label();
            this.btnFont = new System.Windows.Forms.Button();
            this._lblFontDescription = new System.Windows.Forms.Label();
            this.fontDialog1 = new System.Windows.Forms.FontDialog();
            this.gradColor = new TalmeVio.Excel.UserInterface.Controls.ColourPicker.GradientPicker();
            this.SuspendLayout();
            // 
            // cboParentPlotType
            // 
            this.cboParentPlotType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboParentPlotType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboParentPlotType.FormattingEnabled = true;
            this.cboParentPlotType.Location = new System.Drawing.Point(0, 212);
            this.cboParentPlotType.Name = "cboParentPlotType";
            this.cboParentPlotType.Size = new System.Drawing.Size(235, 21);
            this.cboParentPlotType.TabIndex = 100012;
            // 
            // cboResolverType
            // 
            this.cboResolverType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboResolverType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboResolverType.FormattingEnabled = true;
            this.cboResolverType.Location = new System.Drawing.Point(0, 162);
            this.cboResolverType.Name = "cboResolverType";
            this.cboResolverType.Size = new System.Drawing.Size(235, 21);
            this.cboResolverType.TabIndex = 100011;
            // 
            // rngOutput
            // 
            this.rngOutput.AllowResizeableControlSelection = false;
            this.rngOutput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rngOutput.DialogPrompt = null;
            this.rngOutput.DialogTitle = null;
            this.rngOutput.Enabled = false;
            this.rngOutput.Location = new System.Drawing.Point(0, 266);
            this.rngOutput.Name = "rngOutput";
            this.rngOutput.ShowTextbox = true;
            this.rngOutput.Size = new System.Drawing.Size(235, 21);
            this.rngOutput.TabIndex = 100018;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(-3, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(45, 13);
            this.label1.TabIndex = 100013;
            this.label1.Text = "gradient";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(-3, 141);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(125, 13);
            this.label2.TabIndex = 100014;
            this.label2.Text = "lblTreemapResolverType";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(-3, 191);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(122, 13);
            this.label3.TabIndex = 100015;
            this.label3.Text = "lblTreemapParentLayout";
            // 
            // chkOutputRange
            // 
            this.chkOutputRange.AutoSize = true;
            this.chkOutputRange.Location = new System.Drawing.Point(0, 241);
            this.chkOutputRange.Name = "chkOutputRange";
            this.chkOutputRange.Size = new System.Drawing.Size(108, 17);
            this.chkOutputRange.TabIndex = 100020;
            this.chkOutputRange.Text = "chkOutputRange";
            this.chkOutputRange.UseVisualStyleBackColor = true;
            this.chkOutputRange.CheckedChanged += new System.EventHandler(this.chkOutputRange_CheckedChanged);
            // 
            // chkLinkTo
            // 
            this.chkLinkTo.AutoSize = true;
            this.chkLinkTo.Location = new System.Drawing.Point(0, 295);
            this.chkLinkTo.Name = "chkLinkTo";
            this.chkLinkTo.Size = new System.Drawing.Size(77, 17);
            this.chkLinkTo.TabIndex = 100021;
            this.chkLinkTo.Text = "chkLinkTo";
            this.chkLinkTo.UseVisualStyleBackColor = true;
            this.chkLinkTo.CheckedChanged += new System.EventHandler(this.chkLinkTo_CheckedChanged);
            // 
            // rngLink
            // 
            this.rngLink.AllowResizeableControlSelection = false;
            this.rngLink.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rngLink.DialogPrompt = null;
            this.rngLink.DialogTitle = null;
            this.rngLink.Enabled = false;
            this.rngLink.Location = new System.Drawing.Point(0, 320);
            this.rngLink.Name = "rngLink";
            this.rngLink.ShowTextbox = true;
            this.rngLink.Size = new System.Drawing.Size(235, 21);
            this.rngLink.TabIndex = 100019;
            // 
            // chkDispBackForward
            // 
            this.chkDispBackForward.AutoSize = true;
            this.chkDispBackForward.Location = new System.Drawing.Point(3, 406);
            this.chkDispBackForward.Name = "chkDispBackForward";
            this.chkDispBackForward.Size = new System.Drawing.Size(128, 17);
            this.chkDispBackForward.TabIndex = 100022;
            this.chkDispBackForward.Text = "chkDispBackForward";
            this.chkDispBackForward.UseVisualStyleBackColor = true;
            // 
            // chkShowClearSelection
            // 
            this.chkShowClearSelection.AutoSize = true;
            this.chkShowClearSelection.Location = new System.Drawing.Point(3, 431);
            this.chkShowClearSelection.Name = "chkShowClearSelection";
            this.chkShowClearSelection.Size = new System.Drawing.Size(144, 17);
            this.chkShowClearSelection.TabIndex = 100023;
            this.chkShowClearSelection.Text = "chkShowClearSelections";
            this.chkShowClearSelection.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(-3, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(27, 13);
            this.label4.TabIndex = 100024;
            this.label4.Text = "Title";
            // 
            // txtCaption
            // 
            this.txtCaption.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCaption.Location = new System.Drawing.Point(0, 19);
            this.txtCaption.Name = "txtCaption";
            this.txtCaption.Size = new System.Drawing.Size(235, 20);
            this.txtCaption.TabIndex = 100025;
            // 
            // chkActivateOnSelect
            // 
            this.chkActivateOnSelect.AutoSize = true;
            this.chkActivateOnSelect.Location = new System.Drawing.Point(0, 347);
            this.chkActivateOnSelect.Name = "chkActivateOnSelect";
            this.chkActivateOnSelect.Size = new System.Drawing.Size(117, 17);
            this.chkActivateOnSelect.TabIndex = 100027;
            this.chkActivateOnSelect.Text = "LinkActivateRange";
            this.chkActivateOnSelect.UseVisualStyleBackColor = true;
            this.chkActivateOnSelect.CheckedChanged += new System.EventHandler(this.chkActivateOnSelect_CheckedChanged);
            // 
            // rngActivateOnSelect
            // 
            this.rngActivateOnSelect.AllowResizeableControlSelection = false;
            this.rngActivateOnSelect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rngActivateOnSelect.DialogPrompt = null;
            this.rngActivateOnSelect.DialogTitle = null;
            this.rngActivateOnSelect.Enabled = false;
            this.rngActivateOnSelect.Location = new System.Drawing.Point(0, 370);
            this.rngActivateOnSelect.Name = "rngActivateOnSelect";
            this.rngActivateOnSelect.ShowTextbox = true;
            this.rngActivateOnSelect.Size = new System.Drawing.Size(235, 21);
            this.rngActivateOnSelect.TabIndex = 100026;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(-3, 103);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(35, 13);
            this.label5.TabIndex = 100028;
            this.label5.Text = "smAxisLabelFontLabel";
            // 
            // btnFont
            // 
            this.btnFont.Location = new System.Drawing.Point(104, 98);
            this.btnFont.Name = "btnFont";
            this.btnFont.Size = new System.Drawing.Size(27, 23);
            this.btnFont.TabIndex = 100029;
            this.btnFont.Text = "...";
            this.btnFont.UseVisualStyleBackColor = true;
            this.btnFont.Click += new System.EventHandler(this.btnFont_Click);
            // 
            // _lblFontDescription
            // 
            this._lblFontDescription.AutoSize = true;
            this._lblFontDescription.Location = new System.Drawing.Point(147, 103);
            this._lblFontDescription.Name = "_lblFontDescription";
            this._lblFontDescription.Size = new System.Drawing.Size(66, 13);
            this._lblFontDescription.TabIndex = 100030;
            this._lblFontDescription.Text = "Sample Font";
            // 
            // fontDialog1
            // 
            this.fontDialog1.AllowScriptChange = false;
            this.fontDialog1.ShowColor = true;
            // 
            // gradColor
            // 
            this.gradColor.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gradColor.Gradient = null;
            this.gradColor.Location = new System.Drawing.Point(0, 67);
            this.gradColor.Name = "gradColor";
            this.gradColor.Size = new System.Drawing.Size(235, 25);
            this.gradColor.TabIndex = 100010;
            // 
            // TreemapProperties
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._lblFontDescription);
            this.Controls.Add(this.btnFont);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.chkActivateOnSelect);
            this.Controls.Add(this.rngActivateOnSelect);
            this.Controls.Add(this.txtCaption);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.chkShowClearSelection);
            this.Controls.Add(this.chkDispBackForward);
            this.Controls.Add(this.chkLinkTo);
            this.Controls.Add(this.chkOutputRange);
            this.Controls.Add(this.rngLink);
            this.Controls.Add(this.rngOutput);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cboParentPlotType);
            this.Controls.Add(this.gradColor);
            this.Controls.Add(this.cboResolverType);
            this.Name = "TreemapProperties";
            this.Size = new System.Drawing.Size(235, 455);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox cboParentPlotType;
        private TalmeVio.Excel.UserInterface.Controls.ColourPicker.GradientPicker gradColor;
        private System.Windows.Forms.ComboBox cboResolverType;
        private ExcelRangePicker rngOutput;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox chkOutputRange;
        private System.Windows.Forms.CheckBox chkLinkTo;
        private ExcelRangePicker rngLink;
        private System.Windows.Forms.CheckBox chkDispBackForward;
        private System.Windows.Forms.CheckBox chkShowClearSelection;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtCaption;
        private System.Windows.Forms.CheckBox chkActivateOnSelect;
        private ExcelRangePicker rngActivateOnSelect;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button btnFont;
        private System.Windows.Forms.Label _lblFontDescription;
        private System.Windows.Forms.FontDialog fontDialog1;
    }
}

#pragma warning restore 1591
