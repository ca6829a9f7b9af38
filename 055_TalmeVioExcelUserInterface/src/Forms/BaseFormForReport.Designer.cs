namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class BaseFormForReport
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
            this.components = new System.ComponentModel.Container();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.axisUnused = new AxisTreeViewWithMeasureGroupSelector();
            this.axisFilters = new AxisTreeView();
            this.oDimUI = new TalmeVio.Excel.UserInterface.Controls.DimensionControl();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.roundedPanel4 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this.label4 = new System.Windows.Forms.Label();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.panelFilters = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.panelAdditionalControls = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this.roundedPanel5 = new TalmeVio.Excel.UserInterface.Controls.RoundedPanel(this.components);
            this.lblDimension = new System.Windows.Forms.Label();
            this.splitContainer5 = new System.Windows.Forms.SplitContainer();
            this.reportToolbar1 = new TalmeVio.Excel.UserInterface.Controls.ReportToolbar();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.roundedPanel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.panelFilters.SuspendLayout();
            this.roundedPanel5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).BeginInit();
            this.splitContainer5.Panel1.SuspendLayout();
            this.splitContainer5.Panel2.SuspendLayout();
            this.splitContainer5.SuspendLayout();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 483);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(847, 475);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 2;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(766, 475);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 1;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // axisUnused
            // 
            this.axisUnused.AllowDrag = true;
            this.axisUnused.AllowDrop = true;
            this.axisUnused.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
            this.axisUnused.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axisUnused.DragDimensionsAsHierarchies = true;
            this.axisUnused.Location = new System.Drawing.Point(3, 3);
            this.axisUnused.MultiSelect = true;
            this.axisUnused.Name = "axisUnused";
            this.axisUnused.ShowIcons = true;
            this.axisUnused.Size = new System.Drawing.Size(123, 420);
            this.axisUnused.TabIndex = 0;
            this.axisUnused.MoveObjectsRequired += new System.EventHandler<TalmeVio.ViewModel.ReportDefinition.AxisViewModel.MoveObjectsEventArgs>(this.axisTreeView_MoveHierarchiesRequired);
            this.axisUnused.Leave += new System.EventHandler(this.axisUnused_Leave);
            // 
            // axisFilters
            // 
            this.axisFilters.AcceptDropPositioning = true;
            this.axisFilters.AllowDrag = true;
            this.axisFilters.AllowDrop = true;
            this.axisFilters.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.axisFilters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axisFilters.DragDimensionsAsHierarchies = true;
            this.axisFilters.Location = new System.Drawing.Point(3, 3);
            this.axisFilters.MultiSelect = true;
            this.axisFilters.Name = "axisFilters";
            this.axisFilters.ShowIcons = true;
            this.axisFilters.ShowToolTips = false;
            this.axisFilters.Size = new System.Drawing.Size(393, 90);
            this.axisFilters.StateImageList = null;
            this.axisFilters.TabIndex = 0;
            this.axisFilters.MoveObjectsRequired += new System.EventHandler<TalmeVio.ViewModel.ReportDefinition.AxisViewModel.MoveObjectsEventArgs>(this.axisTreeView_MoveHierarchiesRequired);
            this.axisFilters.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.axisTreeView_AfterSelect);
            this.axisFilters.GotFocus += new System.EventHandler(this.axisTreeView_GotFocus);
            this.axisFilters.Leave += new System.EventHandler(this.axisFilters_Leave);
            // 
            // oDimUI
            // 
            this.oDimUI.AllowKpiCharts = true;
            this.oDimUI.AllowMicroCharts = false;
            this.oDimUI.Dock = System.Windows.Forms.DockStyle.Fill;
            this.oDimUI.GroupPropertiesByName = false;
            this.oDimUI.HideExcelRangeSelection = false;
            this.oDimUI.HideSlicerSelection = false;
            this.oDimUI.HideTabs = false;
            this.oDimUI.Location = new System.Drawing.Point(3, 3);
            this.oDimUI.MemberSelectionsOnly = false;
            this.oDimUI.Name = "oDimUI";
            this.oDimUI.SearchToolbarOnly = false;
            this.oDimUI.ShowAdvancedTab = true;
            this.oDimUI.ShowDisplayTab = false;
            this.oDimUI.SingleMembersOnly = false;
            this.oDimUI.Size = new System.Drawing.Size(365, 420);
            this.oDimUI.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.roundedPanel4);
            this.splitContainer1.Panel1.Controls.Add(this.label4);
            this.splitContainer1.Panel1.Padding = new System.Windows.Forms.Padding(3, 0, 3, 0);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
            this.splitContainer1.Panel2.Padding = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.splitContainer1.Size = new System.Drawing.Size(544, 441);
            this.splitContainer1.SplitterDistance = 135;
            this.splitContainer1.TabIndex = 0;
            // 
            // roundedPanel4
            // 
            this.roundedPanel4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
            this.roundedPanel4.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel4.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel4.Controls.Add(this.axisUnused);
            this.roundedPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel4.DrawBorder = true;
            this.roundedPanel4.Location = new System.Drawing.Point(3, 15);
            this.roundedPanel4.Name = "roundedPanel4";
            this.roundedPanel4.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel4.Size = new System.Drawing.Size(129, 426);
            this.roundedPanel4.TabIndex = 1;
            this.roundedPanel4.Title = "label1";
            this.roundedPanel4.TitleIndented = false;
            this.roundedPanel4.TitleVisible = false;
            // 
            // label4
            // 
            this.label4.Dock = System.Windows.Forms.DockStyle.Top;
            this.label4.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = System.Drawing.SystemColors.GrayText;
            this.label4.Location = new System.Drawing.Point(3, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(129, 15);
            this.label4.TabIndex = 0;
            this.label4.Text = "repAvailableHierarchies";
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(3, 0);
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.panelFilters);
            this.splitContainer2.Panel1.Controls.Add(this.label2);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.panelAdditionalControls);
            this.splitContainer2.Size = new System.Drawing.Size(399, 441);
            this.splitContainer2.SplitterDistance = 111;
            this.splitContainer2.TabIndex = 0;
            // 
            // panelFilters
            // 
            this.panelFilters.BackColor = System.Drawing.SystemColors.Window;
            this.panelFilters.BorderColor = System.Drawing.Color.SlateGray;
            this.panelFilters.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.panelFilters.Controls.Add(this.axisFilters);
            this.panelFilters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFilters.DrawBorder = true;
            this.panelFilters.Location = new System.Drawing.Point(0, 15);
            this.panelFilters.Name = "panelFilters";
            this.panelFilters.Padding = new System.Windows.Forms.Padding(3);
            this.panelFilters.Size = new System.Drawing.Size(399, 96);
            this.panelFilters.TabIndex = 1;
            this.panelFilters.Title = "label1";
            this.panelFilters.TitleIndented = false;
            this.panelFilters.TitleVisible = false;
            // 
            // label2
            // 
            this.label2.Dock = System.Windows.Forms.DockStyle.Top;
            this.label2.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.SystemColors.GrayText;
            this.label2.Location = new System.Drawing.Point(0, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(399, 15);
            this.label2.TabIndex = 0;
            this.label2.Text = "repHeaders";
            // 
            // panelAdditionalControls
            // 
            this.panelAdditionalControls.BackColor = System.Drawing.SystemColors.Window;
            this.panelAdditionalControls.BorderColor = System.Drawing.Color.SlateGray;
            this.panelAdditionalControls.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.panelAdditionalControls.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelAdditionalControls.DrawBorder = true;
            this.panelAdditionalControls.Location = new System.Drawing.Point(0, 0);
            this.panelAdditionalControls.Name = "panelAdditionalControls";
            this.panelAdditionalControls.Padding = new System.Windows.Forms.Padding(3);
            this.panelAdditionalControls.Size = new System.Drawing.Size(399, 326);
            this.panelAdditionalControls.TabIndex = 0;
            this.panelAdditionalControls.Title = "label1";
            this.panelAdditionalControls.TitleIndented = false;
            this.panelAdditionalControls.TitleVisible = false;
            this.panelAdditionalControls.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.panelAdditionalControls_ControlAdded);
            // 
            // roundedPanel5
            // 
            this.roundedPanel5.BorderColor = System.Drawing.Color.SlateGray;
            this.roundedPanel5.BorderColorDisabled = System.Drawing.Color.LightGray;
            this.roundedPanel5.Controls.Add(this.oDimUI);
            this.roundedPanel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.roundedPanel5.DrawBorder = true;
            this.roundedPanel5.Location = new System.Drawing.Point(0, 15);
            this.roundedPanel5.Name = "roundedPanel5";
            this.roundedPanel5.Padding = new System.Windows.Forms.Padding(3);
            this.roundedPanel5.Size = new System.Drawing.Size(371, 426);
            this.roundedPanel5.TabIndex = 1;
            this.roundedPanel5.Title = "label1";
            this.roundedPanel5.TitleIndented = false;
            this.roundedPanel5.TitleVisible = false;
            // 
            // lblDimension
            // 
            this.lblDimension.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblDimension.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDimension.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblDimension.Location = new System.Drawing.Point(0, 0);
            this.lblDimension.Name = "lblDimension";
            this.lblDimension.Size = new System.Drawing.Size(371, 15);
            this.lblDimension.TabIndex = 0;
            this.lblDimension.Text = "Hierarchy";
            // 
            // splitContainer5
            // 
            this.splitContainer5.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer5.Location = new System.Drawing.Point(3, 28);
            this.splitContainer5.Name = "splitContainer5";
            // 
            // splitContainer5.Panel1
            // 
            this.splitContainer5.Panel1.Controls.Add(this.splitContainer1);
            // 
            // splitContainer5.Panel2
            // 
            this.splitContainer5.Panel2.Controls.Add(this.roundedPanel5);
            this.splitContainer5.Panel2.Controls.Add(this.lblDimension);
            this.splitContainer5.Size = new System.Drawing.Size(919, 441);
            this.splitContainer5.SplitterDistance = 544;
            this.splitContainer5.TabIndex = 0;
            // 
            // reportToolbar1
            // 
            this.reportToolbar1.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.reportToolbar1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.reportToolbar1.Location = new System.Drawing.Point(0, 0);
            this.reportToolbar1.Name = "reportToolbar1";
            this.reportToolbar1.ShowEmptyColumns = true;
            this.reportToolbar1.ShowEmptyRows = true;
            this.reportToolbar1.ShowFavourites = false;
            this.reportToolbar1.ShowWriteable = false;
            this.reportToolbar1.Size = new System.Drawing.Size(934, 25);
            this.reportToolbar1.TabIndex = 3;
            this.reportToolbar1.Text = "reportToolbar1";
            this.reportToolbar1.ColumnNonEmptyChanged += new System.EventHandler(this.reportToolbar1_ColumnNonEmptyChanged);
            this.reportToolbar1.NewReport += new System.EventHandler(this.reportToolbar1_NewReport);
            this.reportToolbar1.ReportUpdated += new System.EventHandler(this.reportToolbar1_ReportUpdated);
            // 
            // BaseFormForReport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(934, 510);
            this.Controls.Add(this.splitContainer5);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.reportToolbar1);
            this.DoubleBuffered = true;
            this.Name = "BaseFormForReport";
            this.Text = "BaseFormForReport";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.BaseFormForReport_FormClosed);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.reportToolbar1, 0);
            this.Controls.SetChildIndex(this.butCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.splitContainer5, 0);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.roundedPanel4.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.panelFilters.ResumeLayout(false);
            this.roundedPanel5.ResumeLayout(false);
            this.splitContainer5.Panel1.ResumeLayout(false);
            this.splitContainer5.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).EndInit();
            this.splitContainer5.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        protected AxisTreeView axisFilters;
        protected AxisTreeViewWithMeasureGroupSelector axisUnused;
        protected System.Windows.Forms.SaveFileDialog saveFileDialog1;
        protected System.Windows.Forms.OpenFileDialog openFileDialog1;
        protected System.Windows.Forms.SplitContainer splitContainer1;
        protected TalmeVio.Excel.UserInterface.Controls.RoundedPanel panelFilters;
        protected System.Windows.Forms.Label label2;
        protected System.Windows.Forms.Label lblDimension;
        protected TalmeVio.Excel.UserInterface.Controls.RoundedPanel roundedPanel4;
        protected System.Windows.Forms.Label label4;
        protected TalmeVio.Excel.UserInterface.Controls.RoundedPanel roundedPanel5;
        public TalmeVio.Excel.UserInterface.Controls.RoundedPanel panelAdditionalControls;
        public System.Windows.Forms.SplitContainer splitContainer2;
        public System.Windows.Forms.Button butOK;
        public System.Windows.Forms.Button butCancel;
        public System.Windows.Forms.SplitContainer splitContainer5;
        public TalmeVio.Excel.UserInterface.Controls.DimensionControl oDimUI;
        public TalmeVio.Excel.UserInterface.Controls.ReportToolbar reportToolbar1;
    }
}
