namespace TalmeVio.Excel.UserInterface.Forms.Viewports
{
  partial class ViewportScrollableForm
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
      this.ok = new System.Windows.Forms.Button();
      this.cancel = new System.Windows.Forms.Button();
      this.placementPicker1 = new TalmeVio.Excel.UserInterface.Controls.Excel.PlacementPicker();
      this.rngSource = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
      this.label3 = new System.Windows.Forms.Label();
      this.rngDest = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
      this.lblDest = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.numBorderWidth = new System.Windows.Forms.NumericUpDown();
      this.colBorder = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
      this.chkScaleToFit = new System.Windows.Forms.CheckBox();
      this.label2 = new System.Windows.Forms.Label();
      this.txtName = new System.Windows.Forms.TextBox();
      this.rdViewportRange = new System.Windows.Forms.RadioButton();
      this.rdViewportFloatingObject = new System.Windows.Forms.RadioButton();
      this.tvFloatingObject = new TalmeVio.Excel.UserInterface.Controls.Viewports.FloatingObjectTreeViewComboBox();
      this.chkLockAspectRatio = new System.Windows.Forms.CheckBox();
      this.label1 = new System.Windows.Forms.Label();
      this.colBackground = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
      this.label6 = new System.Windows.Forms.Label();
      this.alignmentComboBox1 = new TalmeVio.Excel.UserInterface.Controls.AlignmentComboBox();
      this.chkPrintObject = new System.Windows.Forms.CheckBox();
      ((System.ComponentModel.ISupportInitialize)(this.numBorderWidth)).BeginInit();
      this.SuspendLayout();
      // 
      // butBaseHelp
      // 
      this.butBaseHelp.Location = new System.Drawing.Point(3, 446);
      // 
      // ok
      // 
      this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.ok.Location = new System.Drawing.Point(214, 446);
      this.ok.Name = "ok";
      this.ok.Size = new System.Drawing.Size(75, 23);
      this.ok.TabIndex = 100000;
      this.ok.Text = "OK";
      this.ok.UseVisualStyleBackColor = true;
      this.ok.Click += new System.EventHandler(this.ok_Click);
      // 
      // cancel
      // 
      this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.cancel.Location = new System.Drawing.Point(295, 446);
      this.cancel.Name = "cancel";
      this.cancel.Size = new System.Drawing.Size(75, 23);
      this.cancel.TabIndex = 100001;
      this.cancel.Text = "Cancel";
      this.cancel.UseVisualStyleBackColor = true;
      // 
      // placementPicker1
      // 
      this.placementPicker1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.placementPicker1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.placementPicker1.FormattingEnabled = true;
      this.placementPicker1.Location = new System.Drawing.Point(15, 181);
      this.placementPicker1.Name = "placementPicker1";
      this.placementPicker1.Size = new System.Drawing.Size(355, 21);
      this.placementPicker1.TabIndex = 100002;
      // 
      // rngSource
      // 
      this.rngSource.AllowResizeableControlSelection = false;
      this.rngSource.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.rngSource.DialogPrompt = null;
      this.rngSource.DialogTitle = null;
      this.rngSource.Enabled = false;
      this.rngSource.Location = new System.Drawing.Point(15, 30);
      this.rngSource.Name = "rngSource";
      this.rngSource.ShowTextbox = true;
      this.rngSource.Size = new System.Drawing.Size(355, 21);
      this.rngSource.TabIndex = 100003;
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(12, 161);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(125, 13);
      this.label3.TabIndex = 100004;
      this.label3.Text = "FloatingObjectPlacement";
      // 
      // rngDest
      // 
      this.rngDest.AllowResizeableControlSelection = false;
      this.rngDest.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.rngDest.DialogPrompt = null;
      this.rngDest.DialogTitle = null;
      this.rngDest.Enabled = false;
      this.rngDest.Location = new System.Drawing.Point(15, 404);
      this.rngDest.Name = "rngDest";
      this.rngDest.ShowTextbox = true;
      this.rngDest.Size = new System.Drawing.Size(355, 21);
      this.rngDest.TabIndex = 100006;
      this.rngDest.Visible = false;
      // 
      // lblDest
      // 
      this.lblDest.AutoSize = true;
      this.lblDest.Location = new System.Drawing.Point(12, 384);
      this.lblDest.Name = "lblDest";
      this.lblDest.Size = new System.Drawing.Size(73, 13);
      this.lblDest.TabIndex = 100007;
      this.lblDest.Text = "insertLocation";
      this.lblDest.Visible = false;
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(12, 268);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(66, 13);
      this.label4.TabIndex = 100010;
      this.label4.Text = "bordercolour";
      // 
      // label5
      // 
      this.label5.AutoSize = true;
      this.label5.Location = new System.Drawing.Point(191, 268);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(62, 13);
      this.label5.TabIndex = 100011;
      this.label5.Text = "borderwidth";
      // 
      // numBorderWidth
      // 
      this.numBorderWidth.Location = new System.Drawing.Point(194, 290);
      this.numBorderWidth.Name = "numBorderWidth";
      this.numBorderWidth.Size = new System.Drawing.Size(75, 20);
      this.numBorderWidth.TabIndex = 100012;
      // 
      // colBorder
      // 
      this.colBorder.Color = System.Drawing.Color.Empty;
      this.colBorder.DropDownHeight = 159;
      this.colBorder.FormattingEnabled = true;
      this.colBorder.IntegralHeight = false;
      this.colBorder.Location = new System.Drawing.Point(15, 289);
      this.colBorder.Name = "colBorder";
      this.colBorder.NoneColor = System.Drawing.Color.Empty;
      this.colBorder.Size = new System.Drawing.Size(122, 21);
      this.colBorder.TabIndex = 100013;
      // 
      // chkScaleToFit
      // 
      this.chkScaleToFit.AutoSize = true;
      this.chkScaleToFit.Location = new System.Drawing.Point(15, 216);
      this.chkScaleToFit.Name = "chkScaleToFit";
      this.chkScaleToFit.Size = new System.Drawing.Size(106, 17);
      this.chkScaleToFit.TabIndex = 100014;
      this.chkScaleToFit.Text = "chkExcelCamera";
      this.chkScaleToFit.UseVisualStyleBackColor = true;
      this.chkScaleToFit.CheckedChanged += new System.EventHandler(this.chkScaleToFit_CheckedChanged);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(12, 113);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(76, 13);
      this.label2.TabIndex = 100015;
      this.label2.Text = "ViewportName";
      // 
      // txtName
      // 
      this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.txtName.Location = new System.Drawing.Point(15, 130);
      this.txtName.Name = "txtName";
      this.txtName.Size = new System.Drawing.Size(355, 20);
      this.txtName.TabIndex = 100016;
      // 
      // rdViewportRange
      // 
      this.rdViewportRange.AutoSize = true;
      this.rdViewportRange.Checked = true;
      this.rdViewportRange.Location = new System.Drawing.Point(12, 9);
      this.rdViewportRange.Name = "rdViewportRange";
      this.rdViewportRange.Size = new System.Drawing.Size(98, 17);
      this.rdViewportRange.TabIndex = 100017;
      this.rdViewportRange.TabStop = true;
      this.rdViewportRange.Text = "ViewportRange";
      this.rdViewportRange.UseVisualStyleBackColor = true;
      this.rdViewportRange.CheckedChanged += new System.EventHandler(this.rdViewport_CheckedChanged);
      // 
      // rdViewportFloatingObject
      // 
      this.rdViewportFloatingObject.AutoSize = true;
      this.rdViewportFloatingObject.Location = new System.Drawing.Point(12, 57);
      this.rdViewportFloatingObject.Name = "rdViewportFloatingObject";
      this.rdViewportFloatingObject.Size = new System.Drawing.Size(134, 17);
      this.rdViewportFloatingObject.TabIndex = 100018;
      this.rdViewportFloatingObject.Text = "ViewportFloatingObject";
      this.rdViewportFloatingObject.UseVisualStyleBackColor = true;
      this.rdViewportFloatingObject.CheckedChanged += new System.EventHandler(this.rdViewport_CheckedChanged);
      // 
      // tvFloatingObject
      // 
      this.tvFloatingObject.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.tvFloatingObject.DropDownHeight = 160;
      this.tvFloatingObject.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.tvFloatingObject.FormattingEnabled = true;
      this.tvFloatingObject.IntegralHeight = false;
      this.tvFloatingObject.Location = new System.Drawing.Point(15, 80);
      this.tvFloatingObject.Name = "tvFloatingObject";
      this.tvFloatingObject.Size = new System.Drawing.Size(355, 21);
      this.tvFloatingObject.TabIndex = 100019;
      this.tvFloatingObject.Workbook = null;
      // 
      // chkLockAspectRatio
      // 
      this.chkLockAspectRatio.AutoSize = true;
      this.chkLockAspectRatio.Location = new System.Drawing.Point(31, 240);
      this.chkLockAspectRatio.Name = "chkLockAspectRatio";
      this.chkLockAspectRatio.Size = new System.Drawing.Size(126, 17);
      this.chkLockAspectRatio.TabIndex = 100020;
      this.chkLockAspectRatio.Text = "chkLockAspectRatio";
      this.chkLockAspectRatio.UseVisualStyleBackColor = true;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 322);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(60, 13);
      this.label1.TabIndex = 100021;
      this.label1.Text = "backcolour";
      // 
      // colBackground
      // 
      this.colBackground.Color = System.Drawing.Color.Empty;
      this.colBackground.DropDownHeight = 159;
      this.colBackground.FormattingEnabled = true;
      this.colBackground.IntegralHeight = false;
      this.colBackground.Location = new System.Drawing.Point(15, 345);
      this.colBackground.Name = "colBackground";
      this.colBackground.NoneColor = System.Drawing.Color.Empty;
      this.colBackground.Size = new System.Drawing.Size(122, 21);
      this.colBackground.TabIndex = 100022;
      // 
      // label6
      // 
      this.label6.AutoSize = true;
      this.label6.Location = new System.Drawing.Point(191, 322);
      this.label6.Name = "label6";
      this.label6.Size = new System.Drawing.Size(52, 13);
      this.label6.TabIndex = 100023;
      this.label6.Text = "alignment";
      // 
      // alignmentComboBox1
      // 
      this.alignmentComboBox1.DropDownHeight = 160;
      this.alignmentComboBox1.FormattingEnabled = true;
      this.alignmentComboBox1.HorizontalAlignment = TalmeVio.Model.CellFormat.HorizontalAlignments.Automatic;
      this.alignmentComboBox1.IntegralHeight = false;
      this.alignmentComboBox1.Location = new System.Drawing.Point(194, 345);
      this.alignmentComboBox1.Name = "alignmentComboBox1";
      this.alignmentComboBox1.Size = new System.Drawing.Size(121, 21);
      this.alignmentComboBox1.TabIndex = 100024;
      this.alignmentComboBox1.Text = "Automatic";
      this.alignmentComboBox1.VerticalAlignment = TalmeVio.Model.CellFormat.VerticalAlignments.Automatic;
      // 
      // chkPrintObject
      // 
      this.chkPrintObject.AutoSize = true;
      this.chkPrintObject.Location = new System.Drawing.Point(264, 216);
      this.chkPrintObject.Name = "chkPrintObject";
      this.chkPrintObject.Size = new System.Drawing.Size(78, 17);
      this.chkPrintObject.TabIndex = 100025;
      this.chkPrintObject.Text = "PrintObject";
      this.chkPrintObject.UseVisualStyleBackColor = true;
      // 
      // ViewportScrollableForm
      // 
      this.AcceptButton = this.ok;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.cancel;
      this.ClientSize = new System.Drawing.Size(382, 481);
      this.Controls.Add(this.chkPrintObject);
      this.Controls.Add(this.alignmentComboBox1);
      this.Controls.Add(this.label6);
      this.Controls.Add(this.colBackground);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.chkLockAspectRatio);
      this.Controls.Add(this.tvFloatingObject);
      this.Controls.Add(this.rdViewportFloatingObject);
      this.Controls.Add(this.rdViewportRange);
      this.Controls.Add(this.txtName);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.chkScaleToFit);
      this.Controls.Add(this.colBorder);
      this.Controls.Add(this.numBorderWidth);
      this.Controls.Add(this.label5);
      this.Controls.Add(this.label4);
      this.Controls.Add(this.lblDest);
      this.Controls.Add(this.rngDest);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.rngSource);
      this.Controls.Add(this.placementPicker1);
      this.Controls.Add(this.cancel);
      this.Controls.Add(this.ok);
      this.Name = "ViewportScrollableForm";
      this.Text = "ViewportScrollableForm";
      this.Controls.SetChildIndex(this.butBaseHelp, 0);
      this.Controls.SetChildIndex(this.ok, 0);
      this.Controls.SetChildIndex(this.cancel, 0);
      this.Controls.SetChildIndex(this.placementPicker1, 0);
      this.Controls.SetChildIndex(this.rngSource, 0);
      this.Controls.SetChildIndex(this.label3, 0);
      this.Controls.SetChildIndex(this.rngDest, 0);
      this.Controls.SetChildIndex(this.lblDest, 0);
      this.Controls.SetChildIndex(this.label4, 0);
      this.Controls.SetChildIndex(this.label5, 0);
      this.Controls.SetChildIndex(this.numBorderWidth, 0);
      this.Controls.SetChildIndex(this.colBorder, 0);
      this.Controls.SetChildIndex(this.chkScaleToFit, 0);
      this.Controls.SetChildIndex(this.label2, 0);
      this.Controls.SetChildIndex(this.txtName, 0);
      this.Controls.SetChildIndex(this.rdViewportRange, 0);
      this.Controls.SetChildIndex(this.rdViewportFloatingObject, 0);
      this.Controls.SetChildIndex(this.tvFloatingObject, 0);
      this.Controls.SetChildIndex(this.chkLockAspectRatio, 0);
      this.Controls.SetChildIndex(this.label1, 0);
      this.Controls.SetChildIndex(this.colBackground, 0);
      this.Controls.SetChildIndex(this.label6, 0);
      this.Controls.SetChildIndex(this.alignmentComboBox1, 0);
      this.Controls.SetChildIndex(this.chkPrintObject, 0);
      ((System.ComponentModel.ISupportInitialize)(this.numBorderWidth)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
