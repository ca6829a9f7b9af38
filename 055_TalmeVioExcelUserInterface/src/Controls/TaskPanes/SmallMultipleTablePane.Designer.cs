namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
  partial class SmallMultipleTablePane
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
      this.components = new System.ComponentModel.Container();
      this.lblGradient = new System.Windows.Forms.Label();
      this.lblXAxis = new System.Windows.Forms.Label();
      this.lblYAxis = new System.Windows.Forms.Label();
      this.chkWrapAreas = new System.Windows.Forms.CheckBox();
      this._xyzHierarchyPanel = new RoundedPanel(this.components);
      this._xyzHierarchy = new SingleColumnLabel();
      this.xAxisMember = new global::TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeComboPicker();
      this.yAxisMember = new global::TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeComboPicker();
      this.zAxisMember = new global::TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeComboPicker();
      this._applyButton = new System.Windows.Forms.Button();
      this.chkAutoApply = new System.Windows.Forms.CheckBox();
      this._availableColumnsList = new System.Windows.Forms.ListView();
      this._sectionsList = new System.Windows.Forms.ListView();
      this._pagesList = new System.Windows.Forms.ListView();
      this._columnsList = new System.Windows.Forms.ListView();
      this._rowsList = new System.Windows.Forms.ListView();
      this.errCategories = new System.Windows.Forms.ErrorProvider(this.components);
      this.errXYZHierarchy = new System.Windows.Forms.ErrorProvider(this.components);
      this.errXMember = new System.Windows.Forms.ErrorProvider(this.components);
      this.errYMember = new System.Windows.Forms.ErrorProvider(this.components);
      this.errZMember = new System.Windows.Forms.ErrorProvider(this.components);
      this.pictureBox2 = new System.Windows.Forms.PictureBox();
      this.pictureBox3 = new System.Windows.Forms.PictureBox();
      this.pictureBox4 = new System.Windows.Forms.PictureBox();
      this.pictureBox5 = new System.Windows.Forms.PictureBox();
      this.splitContainer2 = new System.Windows.Forms.SplitContainer();
      this.label11 = new System.Windows.Forms.Label();
      this.chkUseZValue = new System.Windows.Forms.CheckBox();
      this.label12 = new System.Windows.Forms.Label();
      this.smallMultipleChartTypePicker1 = new SmallMultipleChartTypePicker();
      this.gradientPicker = new global::TalmeVio.Excel.UserInterface.Controls.ColourPicker.GradientPicker();
      this.splitContainer1 = new System.Windows.Forms.SplitContainer();
      this.roundedPanel4 = new RoundedPanel(this.components);
      this.roundedPanel3 = new RoundedPanel(this.components);
      this.roundedPanel5 = new RoundedPanel(this.components);
      this.roundedPanel2 = new RoundedPanel(this.components);
      this.roundedPanel7 = new RoundedPanel(this.components);
      this.roundedPanel6 = new RoundedPanel(this.components);
      this.errRows = new System.Windows.Forms.ErrorProvider(this.components);
      this.errColumns = new System.Windows.Forms.ErrorProvider(this.components);
      this.errSeries = new System.Windows.Forms.ErrorProvider(this.components);
      this.toolStrip1 = new System.Windows.Forms.ToolStrip();
      this._selectRangeButton = new System.Windows.Forms.ToolStripButton();
      this._selectSqlQueryButton = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
      this._readDataInHiddenCellsButton = new System.Windows.Forms.ToolStripButton();
      this._sortMembersButton = new System.Windows.Forms.ToolStripButton();
      this._xyzHierarchyPanel.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.errCategories)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.errXYZHierarchy)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.errXMember)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.errYMember)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.errZMember)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
      this.splitContainer2.Panel1.SuspendLayout();
      this.splitContainer2.Panel2.SuspendLayout();
      this.splitContainer2.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
      this.splitContainer1.Panel1.SuspendLayout();
      this.splitContainer1.Panel2.SuspendLayout();
      this.splitContainer1.SuspendLayout();
      this.roundedPanel4.SuspendLayout();
      this.roundedPanel3.SuspendLayout();
      this.roundedPanel5.SuspendLayout();
      this.roundedPanel2.SuspendLayout();
      this.roundedPanel7.SuspendLayout();
      this.roundedPanel6.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.errRows)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.errColumns)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.errSeries)).BeginInit();
      this.toolStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // lblGradient
      // 
      this.lblGradient.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.lblGradient.AutoSize = true;
      this.lblGradient.Location = new System.Drawing.Point(3, 91);
      this.lblGradient.Name = "lblGradient";
      this.lblGradient.Size = new System.Drawing.Size(45, 13);
      this.lblGradient.TabIndex = 11;
      this.lblGradient.Text = "gradient";
      // 
      // lblXAxis
      // 
      this.lblXAxis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.lblXAxis.AutoSize = true;
      this.lblXAxis.Location = new System.Drawing.Point(3, 65);
      this.lblXAxis.Name = "lblXAxis";
      this.lblXAxis.Size = new System.Drawing.Size(30, 13);
      this.lblXAxis.TabIndex = 9;
      this.lblXAxis.Text = "xaxis";
      // 
      // lblYAxis
      // 
      this.lblYAxis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.lblYAxis.AutoSize = true;
      this.lblYAxis.Location = new System.Drawing.Point(3, 65);
      this.lblYAxis.Name = "lblYAxis";
      this.lblYAxis.Size = new System.Drawing.Size(30, 13);
      this.lblYAxis.TabIndex = 8;
      this.lblYAxis.Text = "yaxis";
      // 
      // chkWrapAreas
      // 
      this.chkWrapAreas.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.chkWrapAreas.AutoSize = true;
      this.chkWrapAreas.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.chkWrapAreas.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.chkWrapAreas.ForeColor = System.Drawing.Color.White;
      this.chkWrapAreas.Location = new System.Drawing.Point(167, 6);
      this.chkWrapAreas.Name = "chkWrapAreas";
      this.chkWrapAreas.Size = new System.Drawing.Size(74, 17);
      this.chkWrapAreas.TabIndex = 14;
      this.chkWrapAreas.Text = "AutoWrap";
      this.chkWrapAreas.UseVisualStyleBackColor = false;
      this.chkWrapAreas.CheckedChanged += new System.EventHandler(this.chkWrapAreas_CheckedChanged);
      // 
      // _xyzHierarchyPanel
      // 
      this._xyzHierarchyPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this._xyzHierarchyPanel.BackColor = System.Drawing.Color.White;
      this._xyzHierarchyPanel.BorderColor = System.Drawing.Color.SlateGray;
      this._xyzHierarchyPanel.BorderColorDisabled = System.Drawing.Color.LightGray;
      this._xyzHierarchyPanel.Controls.Add(this._xyzHierarchy);
      this._xyzHierarchyPanel.DrawBorder = true;
      this._xyzHierarchyPanel.Location = new System.Drawing.Point(89, 30);
      this._xyzHierarchyPanel.Name = "_xyzHierarchyPanel";
      this._xyzHierarchyPanel.Padding = new System.Windows.Forms.Padding(3);
      this._xyzHierarchyPanel.Size = new System.Drawing.Size(151, 25);
      this._xyzHierarchyPanel.TabIndex = 13;
      this._xyzHierarchyPanel.Title = "label1";
      this._xyzHierarchyPanel.TitleIndented = false;
      this._xyzHierarchyPanel.TitleVisible = false;
      // 
      // _xyzHierarchy
      // 
      this._xyzHierarchy.AllowDrop = true;
      this._xyzHierarchy.BackColor = System.Drawing.Color.White;
      this._xyzHierarchy.Dock = System.Windows.Forms.DockStyle.Fill;
      this._xyzHierarchy.ForeColor = System.Drawing.SystemColors.ControlDark;
      this._xyzHierarchy.Location = new System.Drawing.Point(3, 3);
      this._xyzHierarchy.Name = "_xyzHierarchy";
      this._xyzHierarchy.Size = new System.Drawing.Size(145, 19);
      this._xyzHierarchy.TabIndex = 12;
      this._xyzHierarchy.Text = "Value Hierarchy";
      this._xyzHierarchy.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this._xyzHierarchy.DragDrop += new System.Windows.Forms.DragEventHandler(this._axisControl_DragDrop);
      this._xyzHierarchy.DragOver += new System.Windows.Forms.DragEventHandler(this._axisControl_DragOver);
      // 
      // xAxisMember
      // 
      this.xAxisMember.AllowResizeableControlSelection = false;
      this.xAxisMember.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.xAxisMember.DialogPrompt = null;
      this.xAxisMember.DialogTitle = null;
      this.xAxisMember.Enabled = false;
      this.xAxisMember.Location = new System.Drawing.Point(61, 61);
      this.xAxisMember.MaximumSize = new System.Drawing.Size(30000, 0);
      this.xAxisMember.Name = "xAxisMember";
      this.xAxisMember.ShowTextbox = true;
      this.xAxisMember.Size = new System.Drawing.Size(176, 21);
      this.xAxisMember.TabIndex = 4;
      this.xAxisMember.SelectionChanged += new System.EventHandler(this.xyzAxisMember_SelectedIndexChanged);
      // 
      // yAxisMember
      // 
      this.yAxisMember.AllowResizeableControlSelection = false;
      this.yAxisMember.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.yAxisMember.DialogPrompt = null;
      this.yAxisMember.DialogTitle = null;
      this.yAxisMember.Enabled = false;
      this.yAxisMember.Location = new System.Drawing.Point(89, 61);
      this.yAxisMember.MaximumSize = new System.Drawing.Size(30000, 0);
      this.yAxisMember.Name = "yAxisMember";
      this.yAxisMember.ShowTextbox = true;
      this.yAxisMember.Size = new System.Drawing.Size(151, 21);
      this.yAxisMember.TabIndex = 5;
      this.yAxisMember.SelectionChanged += new System.EventHandler(this.xyzAxisMember_SelectedIndexChanged);
      // 
      // zAxisMember
      // 
      this.zAxisMember.AllowResizeableControlSelection = false;
      this.zAxisMember.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.zAxisMember.DialogPrompt = null;
      this.zAxisMember.DialogTitle = null;
      this.zAxisMember.Enabled = false;
      this.zAxisMember.Location = new System.Drawing.Point(89, 88);
      this.zAxisMember.MaximumSize = new System.Drawing.Size(30000, 0);
      this.zAxisMember.Name = "zAxisMember";
      this.zAxisMember.ShowTextbox = true;
      this.zAxisMember.Size = new System.Drawing.Size(151, 21);
      this.zAxisMember.TabIndex = 6;
      this.zAxisMember.SelectionChanged += new System.EventHandler(this.xyzAxisMember_SelectedIndexChanged);
      // 
      // _applyButton
      // 
      this._applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this._applyButton.Enabled = false;
      this._applyButton.Location = new System.Drawing.Point(176, 508);
      this._applyButton.Name = "_applyButton";
      this._applyButton.Size = new System.Drawing.Size(320, 23);
      this._applyButton.TabIndex = 11;
      this._applyButton.Text = "Apply";
      this._applyButton.UseVisualStyleBackColor = true;
      this._applyButton.Click += new System.EventHandler(this._applyButton_Click);
      // 
      // chkAutoApply
      // 
      this.chkAutoApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.chkAutoApply.AutoSize = true;
      this.chkAutoApply.Checked = true;
      this.chkAutoApply.CheckState = System.Windows.Forms.CheckState.Checked;
      this.chkAutoApply.Location = new System.Drawing.Point(3, 512);
      this.chkAutoApply.Name = "chkAutoApply";
      this.chkAutoApply.Size = new System.Drawing.Size(153, 17);
      this.chkAutoApply.TabIndex = 15;
      this.chkAutoApply.Text = "Apply changes immediately";
      this.chkAutoApply.UseVisualStyleBackColor = true;
      this.chkAutoApply.CheckedChanged += new System.EventHandler(this.chkAutoApply_CheckedChanged);
      // 
      // _availableColumnsList
      // 
      this._availableColumnsList.AllowDrop = true;
      this._availableColumnsList.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(250)))), ((int)(((byte)(250)))));
      this._availableColumnsList.Dock = System.Windows.Forms.DockStyle.Fill;
      this._availableColumnsList.Location = new System.Drawing.Point(3, 23);
      this._availableColumnsList.MultiSelect = false;
      this._availableColumnsList.Name = "_availableColumnsList";
      this._availableColumnsList.ShowGroups = false;
      this._availableColumnsList.Size = new System.Drawing.Size(484, 154);
      this._availableColumnsList.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this._availableColumnsList.TabIndex = 14;
      this._availableColumnsList.UseCompatibleStateImageBehavior = false;
      this._availableColumnsList.View = System.Windows.Forms.View.List;
      this._availableColumnsList.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._axisListView_ItemDrag);
      this._availableColumnsList.DragDrop += new System.Windows.Forms.DragEventHandler(this._axisControl_DragDrop);
      this._availableColumnsList.DragOver += new System.Windows.Forms.DragEventHandler(this._axisControl_DragOver);
      this._availableColumnsList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._axisListView_MouseDoubleClick);
      // 
      // _sectionsList
      // 
      this._sectionsList.AllowDrop = true;
      this._sectionsList.BackColor = System.Drawing.Color.White;
      this._sectionsList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._sectionsList.Dock = System.Windows.Forms.DockStyle.Fill;
      this._sectionsList.Location = new System.Drawing.Point(3, 23);
      this._sectionsList.MultiSelect = false;
      this._sectionsList.Name = "_sectionsList";
      this._sectionsList.ShowGroups = false;
      this._sectionsList.Size = new System.Drawing.Size(233, 39);
      this._sectionsList.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this._sectionsList.TabIndex = 18;
      this._sectionsList.UseCompatibleStateImageBehavior = false;
      this._sectionsList.View = System.Windows.Forms.View.List;
      this._sectionsList.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._axisListView_ItemDrag);
      this._sectionsList.DragDrop += new System.Windows.Forms.DragEventHandler(this._axisControl_DragDrop);
      this._sectionsList.DragOver += new System.Windows.Forms.DragEventHandler(this._axisControl_DragOver);
      this._sectionsList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._axisListView_MouseDoubleClick);
      // 
      // _pagesList
      // 
      this._pagesList.AllowDrop = true;
      this._pagesList.BackColor = System.Drawing.Color.White;
      this._pagesList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._pagesList.Dock = System.Windows.Forms.DockStyle.Fill;
      this._pagesList.Location = new System.Drawing.Point(3, 23);
      this._pagesList.MultiSelect = false;
      this._pagesList.Name = "_pagesList";
      this._pagesList.ShowGroups = false;
      this._pagesList.Size = new System.Drawing.Size(235, 39);
      this._pagesList.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this._pagesList.TabIndex = 19;
      this._pagesList.UseCompatibleStateImageBehavior = false;
      this._pagesList.View = System.Windows.Forms.View.List;
      this._pagesList.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._axisListView_ItemDrag);
      this._pagesList.DragDrop += new System.Windows.Forms.DragEventHandler(this._axisControl_DragDrop);
      this._pagesList.DragOver += new System.Windows.Forms.DragEventHandler(this._axisControl_DragOver);
      this._pagesList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._axisListView_MouseDoubleClick);
      // 
      // _columnsList
      // 
      this._columnsList.AllowDrop = true;
      this._columnsList.BackColor = System.Drawing.Color.White;
      this._columnsList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._columnsList.Dock = System.Windows.Forms.DockStyle.Fill;
      this._columnsList.Location = new System.Drawing.Point(3, 23);
      this._columnsList.MultiSelect = false;
      this._columnsList.Name = "_columnsList";
      this._columnsList.ShowGroups = false;
      this._columnsList.Size = new System.Drawing.Size(235, 39);
      this._columnsList.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this._columnsList.TabIndex = 20;
      this._columnsList.UseCompatibleStateImageBehavior = false;
      this._columnsList.View = System.Windows.Forms.View.List;
      this._columnsList.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._axisListView_ItemDrag);
      this._columnsList.DragDrop += new System.Windows.Forms.DragEventHandler(this._axisControl_DragDrop);
      this._columnsList.DragOver += new System.Windows.Forms.DragEventHandler(this._axisControl_DragOver);
      this._columnsList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._axisListView_MouseDoubleClick);
      // 
      // _rowsList
      // 
      this._rowsList.AllowDrop = true;
      this._rowsList.BackColor = System.Drawing.Color.White;
      this._rowsList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._rowsList.Dock = System.Windows.Forms.DockStyle.Fill;
      this._rowsList.Location = new System.Drawing.Point(3, 23);
      this._rowsList.MultiSelect = false;
      this._rowsList.Name = "_rowsList";
      this._rowsList.ShowGroups = false;
      this._rowsList.Size = new System.Drawing.Size(233, 39);
      this._rowsList.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this._rowsList.TabIndex = 21;
      this._rowsList.UseCompatibleStateImageBehavior = false;
      this._rowsList.View = System.Windows.Forms.View.List;
      this._rowsList.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._axisListView_ItemDrag);
      this._rowsList.DragDrop += new System.Windows.Forms.DragEventHandler(this._axisControl_DragDrop);
      this._rowsList.DragOver += new System.Windows.Forms.DragEventHandler(this._axisControl_DragOver);
      this._rowsList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._axisListView_MouseDoubleClick);
      // 
      // errCategories
      // 
      this.errCategories.ContainerControl = this;
      // 
      // errXYZHierarchy
      // 
      this.errXYZHierarchy.ContainerControl = this;
      // 
      // errXMember
      // 
      this.errXMember.ContainerControl = this;
      // 
      // errYMember
      // 
      this.errYMember.ContainerControl = this;
      // 
      // errZMember
      // 
      this.errZMember.ContainerControl = this;
      // 
      // pictureBox2
      // 
      this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.pictureBox2.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.GridLeftColumn;
      this.pictureBox2.Location = new System.Drawing.Point(6, 6);
      this.pictureBox2.Name = "pictureBox2";
      this.pictureBox2.Size = new System.Drawing.Size(16, 16);
      this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.pictureBox2.TabIndex = 23;
      this.pictureBox2.TabStop = false;
      // 
      // pictureBox3
      // 
      this.pictureBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.pictureBox3.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.GridTopRow;
      this.pictureBox3.Location = new System.Drawing.Point(8, 5);
      this.pictureBox3.Name = "pictureBox3";
      this.pictureBox3.Size = new System.Drawing.Size(16, 16);
      this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.pictureBox3.TabIndex = 24;
      this.pictureBox3.TabStop = false;
      // 
      // pictureBox4
      // 
      this.pictureBox4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.pictureBox4.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.line_chart;
      this.pictureBox4.Location = new System.Drawing.Point(8, 76);
      this.pictureBox4.Name = "pictureBox4";
      this.pictureBox4.Size = new System.Drawing.Size(16, 16);
      this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.pictureBox4.TabIndex = 25;
      this.pictureBox4.TabStop = false;
      // 
      // pictureBox5
      // 
      this.pictureBox5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.pictureBox5.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.column_chart;
      this.pictureBox5.Location = new System.Drawing.Point(9, 74);
      this.pictureBox5.Name = "pictureBox5";
      this.pictureBox5.Size = new System.Drawing.Size(16, 16);
      this.pictureBox5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.pictureBox5.TabIndex = 26;
      this.pictureBox5.TabStop = false;
      // 
      // splitContainer2
      // 
      this.splitContainer2.BackColor = System.Drawing.Color.White;
      this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
      this.splitContainer2.Location = new System.Drawing.Point(3, 23);
      this.splitContainer2.Name = "splitContainer2";
      // 
      // splitContainer2.Panel1
      // 
      this.splitContainer2.Panel1.Controls.Add(this.label11);
      this.splitContainer2.Panel1.Controls.Add(this.lblYAxis);
      this.splitContainer2.Panel1.Controls.Add(this.chkUseZValue);
      this.splitContainer2.Panel1.Controls.Add(this.yAxisMember);
      this.splitContainer2.Panel1.Controls.Add(this.label12);
      this.splitContainer2.Panel1.Controls.Add(this.zAxisMember);
      this.splitContainer2.Panel1.Controls.Add(this._xyzHierarchyPanel);
      this.splitContainer2.Panel1.Controls.Add(this.smallMultipleChartTypePicker1);
      // 
      // splitContainer2.Panel2
      // 
      this.splitContainer2.Panel2.Controls.Add(this.lblXAxis);
      this.splitContainer2.Panel2.Controls.Add(this.gradientPicker);
      this.splitContainer2.Panel2.Controls.Add(this.lblGradient);
      this.splitContainer2.Panel2.Controls.Add(this.xAxisMember);
      this.splitContainer2.Size = new System.Drawing.Size(487, 116);
      this.splitContainer2.SplitterDistance = 243;
      this.splitContainer2.TabIndex = 19;
      // 
      // label11
      // 
      this.label11.AutoSize = true;
      this.label11.Location = new System.Drawing.Point(3, 7);
      this.label11.Name = "label11";
      this.label11.Size = new System.Drawing.Size(69, 13);
      this.label11.TabIndex = 15;
      this.label11.Text = "smChartType";
      // 
      // chkUseZValue
      // 
      this.chkUseZValue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.chkUseZValue.AutoSize = true;
      this.chkUseZValue.Location = new System.Drawing.Point(3, 90);
      this.chkUseZValue.Name = "chkUseZValue";
      this.chkUseZValue.Size = new System.Drawing.Size(55, 17);
      this.chkUseZValue.TabIndex = 17;
      this.chkUseZValue.Text = "colour";
      this.chkUseZValue.UseVisualStyleBackColor = true;
      this.chkUseZValue.CheckedChanged += new System.EventHandler(this.chkUseZValue_CheckedChanged);
      // 
      // label12
      // 
      this.label12.AutoSize = true;
      this.label12.Location = new System.Drawing.Point(3, 36);
      this.label12.Name = "label12";
      this.label12.Size = new System.Drawing.Size(52, 13);
      this.label12.TabIndex = 16;
      this.label12.Text = "smValues";
      // 
      // smallMultipleChartTypePicker1
      // 
      this.smallMultipleChartTypePicker1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.smallMultipleChartTypePicker1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.smallMultipleChartTypePicker1.Location = new System.Drawing.Point(89, 3);
      this.smallMultipleChartTypePicker1.MaximumSize = new System.Drawing.Size(30000, 21);
      this.smallMultipleChartTypePicker1.MinimumSize = new System.Drawing.Size(2, 21);
      this.smallMultipleChartTypePicker1.Name = "smallMultipleChartTypePicker1";
      this.smallMultipleChartTypePicker1.Size = new System.Drawing.Size(151, 21);
      this.smallMultipleChartTypePicker1.TabIndex = 14;
      this.smallMultipleChartTypePicker1.AfterSelect += new System.EventHandler(this.smallMultipleChartTypePicker1_AfterSelect);
      // 
      // gradientPicker
      // 
      this.gradientPicker.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.gradientPicker.Gradient = null;
      this.gradientPicker.Location = new System.Drawing.Point(61, 86);
      this.gradientPicker.Name = "gradientPicker";
      this.gradientPicker.Size = new System.Drawing.Size(176, 25);
      this.gradientPicker.TabIndex = 18;
      this.gradientPicker.AfterSelect += new System.EventHandler(this.gradientPicker_AfterSelect);
      // 
      // splitContainer1
      // 
      this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.splitContainer1.IsSplitterFixed = true;
      this.splitContainer1.Location = new System.Drawing.Point(3, 214);
      this.splitContainer1.Name = "splitContainer1";
      // 
      // splitContainer1.Panel1
      // 
      this.splitContainer1.Panel1.Controls.Add(this.pictureBox4);
      this.splitContainer1.Panel1.Controls.Add(this.roundedPanel4);
      this.splitContainer1.Panel1.Controls.Add(this.pictureBox2);
      this.splitContainer1.Panel1.Controls.Add(this.roundedPanel3);
      // 
      // splitContainer1.Panel2
      // 
      this.splitContainer1.Panel2.Controls.Add(this.pictureBox5);
      this.splitContainer1.Panel2.Controls.Add(this.roundedPanel5);
      this.splitContainer1.Panel2.Controls.Add(this.pictureBox3);
      this.splitContainer1.Panel2.Controls.Add(this.chkWrapAreas);
      this.splitContainer1.Panel2.Controls.Add(this.roundedPanel2);
      this.splitContainer1.Size = new System.Drawing.Size(497, 140);
      this.splitContainer1.SplitterDistance = 245;
      this.splitContainer1.TabIndex = 33;
      // 
      // roundedPanel4
      // 
      this.roundedPanel4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.roundedPanel4.BorderColor = System.Drawing.Color.SlateGray;
      this.roundedPanel4.BorderColorDisabled = System.Drawing.Color.LightGray;
      this.roundedPanel4.Controls.Add(this._rowsList);
      this.roundedPanel4.DrawBorder = true;
      this.roundedPanel4.Location = new System.Drawing.Point(3, 72);
      this.roundedPanel4.Name = "roundedPanel4";
      this.roundedPanel4.Padding = new System.Windows.Forms.Padding(3);
      this.roundedPanel4.Size = new System.Drawing.Size(239, 65);
      this.roundedPanel4.TabIndex = 34;
      this.roundedPanel4.Title = "smAxisRows";
      this.roundedPanel4.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.roundedPanel4.TitleForeColor = System.Drawing.Color.Black;
      this.roundedPanel4.TitleFont = new System.Drawing.Font("Calibri", 9F);
      this.roundedPanel4.TitleIndented = true;
      this.roundedPanel4.TitleVisible = true;
      // 
      // roundedPanel3
      // 
      this.roundedPanel3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.roundedPanel3.BorderColor = System.Drawing.Color.SlateGray;
      this.roundedPanel3.BorderColorDisabled = System.Drawing.Color.LightGray;
      this.roundedPanel3.Controls.Add(this._sectionsList);
      this.roundedPanel3.DrawBorder = true;
      this.roundedPanel3.Location = new System.Drawing.Point(3, 3);
      this.roundedPanel3.Name = "roundedPanel3";
      this.roundedPanel3.Padding = new System.Windows.Forms.Padding(3);
      this.roundedPanel3.Size = new System.Drawing.Size(239, 65);
      this.roundedPanel3.TabIndex = 33;
      this.roundedPanel3.Title = "smAxisSections";
      this.roundedPanel3.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.roundedPanel3.TitleForeColor = System.Drawing.Color.Black;
      this.roundedPanel3.TitleFont = new System.Drawing.Font("Calibri", 9F);
      this.roundedPanel3.TitleIndented = true;
      this.roundedPanel3.TitleVisible = true;
      // 
      // roundedPanel5
      // 
      this.roundedPanel5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.roundedPanel5.BorderColor = System.Drawing.Color.SlateGray;
      this.roundedPanel5.BorderColorDisabled = System.Drawing.Color.LightGray;
      this.roundedPanel5.Controls.Add(this._columnsList);
      this.roundedPanel5.DrawBorder = true;
      this.roundedPanel5.Location = new System.Drawing.Point(3, 72);
      this.roundedPanel5.Name = "roundedPanel5";
      this.roundedPanel5.Padding = new System.Windows.Forms.Padding(3);
      this.roundedPanel5.Size = new System.Drawing.Size(241, 65);
      this.roundedPanel5.TabIndex = 34;
      this.roundedPanel5.Title = "smAxisColumns";
      this.roundedPanel5.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.roundedPanel5.TitleForeColor = System.Drawing.Color.Black;
      this.roundedPanel5.TitleFont = new System.Drawing.Font("Calibri", 9F);
      this.roundedPanel5.TitleIndented = true;
      this.roundedPanel5.TitleVisible = true;
      // 
      // roundedPanel2
      // 
      this.roundedPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.roundedPanel2.BorderColor = System.Drawing.Color.SlateGray;
      this.roundedPanel2.BorderColorDisabled = System.Drawing.Color.LightGray;
      this.roundedPanel2.Controls.Add(this._pagesList);
      this.roundedPanel2.DrawBorder = true;
      this.roundedPanel2.Location = new System.Drawing.Point(3, 3);
      this.roundedPanel2.Name = "roundedPanel2";
      this.roundedPanel2.Padding = new System.Windows.Forms.Padding(3);
      this.roundedPanel2.Size = new System.Drawing.Size(241, 65);
      this.roundedPanel2.TabIndex = 32;
      this.roundedPanel2.Title = "smAxisPages";
      this.roundedPanel2.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.roundedPanel2.TitleForeColor = System.Drawing.Color.Black;
      this.roundedPanel2.TitleFont = new System.Drawing.Font("Calibri", 9F);
      this.roundedPanel2.TitleIndented = true;
      this.roundedPanel2.TitleVisible = true;
      // 
      // roundedPanel7
      // 
      this.roundedPanel7.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.roundedPanel7.BorderColor = System.Drawing.Color.SlateGray;
      this.roundedPanel7.BorderColorDisabled = System.Drawing.Color.LightGray;
      this.roundedPanel7.Controls.Add(this._availableColumnsList);
      this.roundedPanel7.DrawBorder = true;
      this.roundedPanel7.Location = new System.Drawing.Point(6, 28);
      this.roundedPanel7.Name = "roundedPanel7";
      this.roundedPanel7.Padding = new System.Windows.Forms.Padding(3);
      this.roundedPanel7.Size = new System.Drawing.Size(490, 180);
      this.roundedPanel7.TabIndex = 35;
      this.roundedPanel7.Title = "smTableTaskPaneHint";
      this.roundedPanel7.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.roundedPanel7.TitleForeColor = System.Drawing.Color.Black;
      this.roundedPanel7.TitleFont = new System.Drawing.Font("Calibri", 9F);
      this.roundedPanel7.TitleIndented = false;
      this.roundedPanel7.TitleVisible = true;
      // 
      // roundedPanel6
      // 
      this.roundedPanel6.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.roundedPanel6.BorderColor = System.Drawing.Color.SlateGray;
      this.roundedPanel6.BorderColorDisabled = System.Drawing.Color.LightGray;
      this.roundedPanel6.Controls.Add(this.splitContainer2);
      this.roundedPanel6.DrawBorder = true;
      this.roundedPanel6.Location = new System.Drawing.Point(3, 360);
      this.roundedPanel6.Name = "roundedPanel6";
      this.roundedPanel6.Padding = new System.Windows.Forms.Padding(3);
      this.roundedPanel6.Size = new System.Drawing.Size(493, 142);
      this.roundedPanel6.TabIndex = 34;
      this.roundedPanel6.Title = "smOptions";
      this.roundedPanel6.TitleBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(222)))), ((int)(((byte)(217)))));
      this.roundedPanel6.TitleForeColor = System.Drawing.Color.Black;
      this.roundedPanel6.TitleFont = new System.Drawing.Font("Calibri", 9F);
      this.roundedPanel6.TitleIndented = false;
      this.roundedPanel6.TitleVisible = true;
      // 
      // errRows
      // 
      this.errRows.ContainerControl = this;
      // 
      // errColumns
      // 
      this.errColumns.ContainerControl = this;
      // 
      // errSeries
      // 
      this.errSeries.ContainerControl = this;
      // 
      // toolStrip1
      // 
      this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._selectRangeButton,
            this._selectSqlQueryButton,
            this.toolStripSeparator1,
            this._readDataInHiddenCellsButton,
            this._sortMembersButton});
      this.toolStrip1.Location = new System.Drawing.Point(0, 0);
      this.toolStrip1.Name = "toolStrip1";
      this.toolStrip1.Size = new System.Drawing.Size(500, 25);
      this.toolStrip1.TabIndex = 36;
      this.toolStrip1.Text = "toolStrip1";
      // 
      // _selectRangeButton
      // 
      this._selectRangeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this._selectRangeButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.ExcelRange;
      this._selectRangeButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this._selectRangeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this._selectRangeButton.Name = "_selectRangeButton";
      this._selectRangeButton.Size = new System.Drawing.Size(23, 22);
      this._selectRangeButton.Text = "smSelectDataSource";
      this._selectRangeButton.Visible = false;
      this._selectRangeButton.Click += new System.EventHandler(this._selectRangeButton_Click);
      // 
      // _selectSqlQueryButton
      // 
      this._selectSqlQueryButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this._selectSqlQueryButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.Database;
      this._selectSqlQueryButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this._selectSqlQueryButton.Name = "_selectSqlQueryButton";
      this._selectSqlQueryButton.Size = new System.Drawing.Size(23, 22);
      this._selectSqlQueryButton.Text = "smSelectDataSource";
      this._selectSqlQueryButton.Visible = false;
      this._selectSqlQueryButton.Click += new System.EventHandler(this._selectSqlQueryButton_Click);
      // 
      // toolStripSeparator1
      // 
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
      // 
      // _readDataInHiddenCellsButton
      // 
      this._readDataInHiddenCellsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this._readDataInHiddenCellsButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.removerows;
      this._readDataInHiddenCellsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this._readDataInHiddenCellsButton.Name = "_readDataInHiddenCellsButton";
      this._readDataInHiddenCellsButton.Size = new System.Drawing.Size(23, 22);
      this._readDataInHiddenCellsButton.Text = "smReadDataInHiddenCells";
      this._readDataInHiddenCellsButton.Visible = false;
      this._readDataInHiddenCellsButton.Click += new System.EventHandler(this._readDataInHiddenCellsButton_Click);
      // 
      // _sortMembersButton
      // 
      this._sortMembersButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this._sortMembersButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.sort_ascending;
      this._sortMembersButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this._sortMembersButton.Name = "_sortMembersButton";
      this._sortMembersButton.Size = new System.Drawing.Size(23, 22);
      this._sortMembersButton.Text = "smSortRowsetToQueryMembers";
      this._sortMembersButton.Click += new System.EventHandler(this._sortMembersButton_Click);
      // 
      // SmallMultipleTablePane
      // 
      this.Controls.Add(this.toolStrip1);
      this.Controls.Add(this.roundedPanel7);
      this.Controls.Add(this.roundedPanel6);
      this.Controls.Add(this.splitContainer1);
      this.Controls.Add(this.chkAutoApply);
      this.Controls.Add(this._applyButton);
      this.Name = "SmallMultipleTablePane";
      this.Size = new System.Drawing.Size(500, 534);
      this._xyzHierarchyPanel.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.errCategories)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.errXYZHierarchy)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.errXMember)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.errYMember)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.errZMember)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).EndInit();
      this.splitContainer2.Panel1.ResumeLayout(false);
      this.splitContainer2.Panel1.PerformLayout();
      this.splitContainer2.Panel2.ResumeLayout(false);
      this.splitContainer2.Panel2.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
      this.splitContainer2.ResumeLayout(false);
      this.splitContainer1.Panel1.ResumeLayout(false);
      this.splitContainer1.Panel1.PerformLayout();
      this.splitContainer1.Panel2.ResumeLayout(false);
      this.splitContainer1.Panel2.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
      this.splitContainer1.ResumeLayout(false);
      this.roundedPanel4.ResumeLayout(false);
      this.roundedPanel3.ResumeLayout(false);
      this.roundedPanel5.ResumeLayout(false);
      this.roundedPanel2.ResumeLayout(false);
      this.roundedPanel7.ResumeLayout(false);
      this.roundedPanel6.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.errRows)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.errColumns)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.errSeries)).EndInit();
      this.toolStrip1.ResumeLayout(false);
      this.toolStrip1.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.Button _applyButton;
    private System.Windows.Forms.ListView _availableColumnsList;
    private System.Windows.Forms.CheckBox chkAutoApply;
    private System.Windows.Forms.ErrorProvider errCategories;
    private System.Windows.Forms.ErrorProvider errXYZHierarchy;
    private System.Windows.Forms.ErrorProvider errXMember;
    private System.Windows.Forms.ErrorProvider errYMember;
    private System.Windows.Forms.ErrorProvider errZMember;
    private System.Windows.Forms.Label lblGradient;
    private System.Windows.Forms.Label lblXAxis;
    private System.Windows.Forms.Label lblYAxis;
    private global::TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeComboPicker zAxisMember;
    private global::TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeComboPicker yAxisMember;
    private global::TalmeVio.Excel.UserInterface.Controls.Excel.ExcelRangeComboPicker xAxisMember;
    private RoundedPanel _xyzHierarchyPanel;
    private SingleColumnLabel _xyzHierarchy;
    private System.Windows.Forms.CheckBox chkWrapAreas;
    private System.Windows.Forms.ListView _rowsList;
    private System.Windows.Forms.ListView _columnsList;
    private System.Windows.Forms.ListView _pagesList;
    private System.Windows.Forms.ListView _sectionsList;
    private System.Windows.Forms.PictureBox pictureBox5;
    private System.Windows.Forms.PictureBox pictureBox4;
    private System.Windows.Forms.PictureBox pictureBox3;
    private System.Windows.Forms.PictureBox pictureBox2;
    private System.Windows.Forms.SplitContainer splitContainer1;
    private SmallMultipleChartTypePicker smallMultipleChartTypePicker1;
    private System.Windows.Forms.Label label12;
    private System.Windows.Forms.Label label11;
    private System.Windows.Forms.CheckBox chkUseZValue;
    private global::TalmeVio.Excel.UserInterface.Controls.ColourPicker.GradientPicker gradientPicker;
    private System.Windows.Forms.SplitContainer splitContainer2;
    private RoundedPanel roundedPanel2;
    private RoundedPanel roundedPanel3;
    private RoundedPanel roundedPanel6;
    private RoundedPanel roundedPanel4;
    private RoundedPanel roundedPanel5;
    private RoundedPanel roundedPanel7;
    private System.Windows.Forms.ErrorProvider errRows;
    private System.Windows.Forms.ErrorProvider errColumns;
    private System.Windows.Forms.ErrorProvider errSeries;
    private System.Windows.Forms.ToolStrip toolStrip1;
    private System.Windows.Forms.ToolStripButton _selectRangeButton;
    private System.Windows.Forms.ToolStripButton _selectSqlQueryButton;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    private System.Windows.Forms.ToolStripButton _readDataInHiddenCellsButton;
    private System.Windows.Forms.ToolStripButton _sortMembersButton;
  }
}
