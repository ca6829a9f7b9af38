namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class ManageSessionCalculationsForm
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
            System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
            System.Windows.Forms.Button _okButton;
            System.Windows.Forms.Button _cancelButton;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ManageSessionCalculationsForm));
            System.Windows.Forms.DataGridViewCellStyle _numberColumnCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this._newMemberButton = new System.Windows.Forms.ToolStripButton();
            this._newSetButton = new System.Windows.Forms.ToolStripButton();
            this._newScriptButton = new System.Windows.Forms.ToolStripButton();
            this._toolbar = new TalmeVio.Excel.UserInterface.BaseToolStrip();
            this._newMemberWizardButton = new System.Windows.Forms.ToolStripButton();
            this._newDaxMeasureButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._moveUpButton = new System.Windows.Forms.ToolStripButton();
            this._moveDownButton = new System.Windows.Forms.ToolStripButton();
            this._deleteButton = new System.Windows.Forms.ToolStripButton();
            this._deleteAllButton = new System.Windows.Forms.ToolStripButton();
            this._settingsButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this._txtFilter = new System.Windows.Forms.ToolStripTextBox();
            this._connectionsLabel = new System.Windows.Forms.Label();
            this._leftRightSplit = new System.Windows.Forms.SplitContainer();
            this._topBottomSplit = new System.Windows.Forms.SplitContainer();
            this._calculationsGrid = new TalmeVio.Excel.UserInterface.BufferedDataGridView();
            this._numberColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._iconColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this._nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.picMemberSearch = new System.Windows.Forms.PictureBox();
            this._membersTreeView = new TalmeVio.Excel.UserInterface.CubeTreeView();
            this._tabularMetadataTree = new TalmeVio.Excel.UserInterface.Controls.Tabular.TabularMetadataTree();
            this._sessionMemberControl = new TalmeVio.Excel.UserInterface.SessionCalculations.EditSessionMemberControl();
            this._sessionScriptControl = new TalmeVio.Excel.UserInterface.SessionCalculations.EditSessionScriptControl();
            this._sessionSetControl = new TalmeVio.Excel.UserInterface.SessionCalculations.EditSessionSetControl();
            this._sessionDaxMeasureControl = new TalmeVio.Excel.UserInterface.Controls.SessionCalculations.EditSessionDaxMeasureControl();
            this._connectionsCombobox = new TalmeVio.Excel.UserInterface.ConnectionsComboBox();
            this._export = new System.Windows.Forms.Button();
            this._import = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this._mdUnMnuItem = new System.Windows.Forms.MenuItem();
            this._mdCapMnuItem = new System.Windows.Forms.MenuItem();
            this._mdExprMnuItem = new System.Windows.Forms.MenuItem();
            this._mdCtxMenu = new System.Windows.Forms.ContextMenu();
            this._tabNameMnuItem = new System.Windows.Forms.MenuItem();
            this._tabCapMnuItem = new System.Windows.Forms.MenuItem();
            this._tabExprMnuItem = new System.Windows.Forms.MenuItem();
            this._tabCtxMenu = new System.Windows.Forms.ContextMenu();
            toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            _okButton = new System.Windows.Forms.Button();
            _cancelButton = new System.Windows.Forms.Button();
            this._toolbar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._leftRightSplit)).BeginInit();
            this._leftRightSplit.Panel1.SuspendLayout();
            this._leftRightSplit.Panel2.SuspendLayout();
            this._leftRightSplit.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._topBottomSplit)).BeginInit();
            this._topBottomSplit.Panel1.SuspendLayout();
            this._topBottomSplit.Panel2.SuspendLayout();
            this._topBottomSplit.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._calculationsGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picMemberSearch)).BeginInit();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 407);
            // 
            // toolStripSeparator7
            // 
            toolStripSeparator7.Name = "_separator1";
            toolStripSeparator7.Size = new System.Drawing.Size(6, 25);

            // 
            // _okButton
            // 
            _okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _okButton.Location = new System.Drawing.Point(658, 407);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(75, 23);
            _okButton.TabIndex = 2;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += new System.EventHandler(this._okButton_Click);

            // 
            // _cancelButton
            // 
            _cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(739, 407);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(75, 23);
            _cancelButton.TabIndex = 3;
            _cancelButton.Text = "Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            _cancelButton.Click += new System.EventHandler(this._cancelButton_Click);
            // 
            // _newMemberButton
            // 
            this._newMemberButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._newMemberButton.Image = ((System.Drawing.Image)(resources.GetObject("_newMemberButton.Image")));
            this._newMemberButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._newMemberButton.Name = "_newMemberButton";
            this._newMemberButton.Size = new System.Drawing.Size(23, 22);
            this._newMemberButton.Text = "sessCalcNewMemberTooltip";
            this._newMemberButton.Click += new System.EventHandler(this.AddNewCalculatedMember);
            // 
            // _newSetButton
            // 
            this._newSetButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._newSetButton.Image = ((System.Drawing.Image)(resources.GetObject("_newSetButton.Image")));
            this._newSetButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._newSetButton.Name = "_newSetButton";
            this._newSetButton.Size = new System.Drawing.Size(23, 22);
            this._newSetButton.Text = "sessCalcNewSetTooltip";
            this._newSetButton.Click += new System.EventHandler(this.AddNewSet);
            // 
            // _newScriptButton
            // 
            this._newScriptButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._newScriptButton.Image = ((System.Drawing.Image)(resources.GetObject("_newScriptButton.Image")));
            this._newScriptButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._newScriptButton.Name = "_newScriptButton";
            this._newScriptButton.Size = new System.Drawing.Size(23, 22);
            this._newScriptButton.Text = "sessCalcNewScriptTooltip";
            this._newScriptButton.Click += new System.EventHandler(this.AddNewScript);
            // 
            // _settingsButton
            // 
            this._settingsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._settingsButton.Image = TalmeVio.Excel.UserInterface.Properties.Resources.gear_run;
            this._settingsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._settingsButton.Name = "_settingsButton";
            this._settingsButton.Size = new System.Drawing.Size(23, 22);
            this._settingsButton.Text = "settings";
            this._settingsButton.Click += new System.EventHandler(this.EditSettings);
            // 
            // _toolbar
            // 
            this._toolbar.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._toolbar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._newMemberButton,
            this._newMemberWizardButton,
            this._newSetButton,
            this._newScriptButton,
            toolStripSeparator7,
            this._newDaxMeasureButton,
            this.toolStripSeparator1,
            this._moveUpButton,
            this._moveDownButton,
            this._deleteButton,
            this.toolStripSeparator2,
            this._txtFilter,
            this._settingsButton,
            this._deleteAllButton});
            this._toolbar.Location = new System.Drawing.Point(0, 0);
            this._toolbar.Name = "_toolbar";
            this._toolbar.Size = new System.Drawing.Size(312, 25);
            this._toolbar.TabIndex = 0;
            // 
            // _newMemberWizardButton
            // 
            this._newMemberWizardButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._newMemberWizardButton.Image = TalmeVio.Excel.UserInterface.Properties.Resources.fantasy_16px;
            this._newMemberWizardButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._newMemberWizardButton.Name = "_newMemberWizardButton";
            this._newMemberWizardButton.Size = new System.Drawing.Size(23, 22);
            this._newMemberWizardButton.Text = "sessCalcWizardTooltip";
            this._newMemberWizardButton.Click += new System.EventHandler(this._newMemberWizardButton_Click);
            // 
            // _newDaxMeasureButton
            // 
            this._newDaxMeasureButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._newDaxMeasureButton.Image = TalmeVio.Excel.UserInterface.Properties.Resources.CalcDax;
            this._newDaxMeasureButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._newDaxMeasureButton.Name = "_newDaxMeasureButton";
            this._newDaxMeasureButton.Size = new System.Drawing.Size(23, 22);
            this._newDaxMeasureButton.Text = "sessCalcNewDaxMeasure";
            this._newDaxMeasureButton.Click += new System.EventHandler(this.AddNewDaxMeasure);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // _moveUpButton
            // 
            this._moveUpButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._moveUpButton.Image = ((System.Drawing.Image)(resources.GetObject("_moveUpButton.Image")));
            this._moveUpButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._moveUpButton.Name = "_moveUpButton";
            this._moveUpButton.Size = new System.Drawing.Size(23, 22);
            this._moveUpButton.Text = "sessCalcMoveUp";
            this._moveUpButton.Click += new System.EventHandler(this.MoveSelectedItemUp);
            // 
            // _moveDownButton
            // 
            this._moveDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._moveDownButton.Image = ((System.Drawing.Image)(resources.GetObject("_moveDownButton.Image")));
            this._moveDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._moveDownButton.Name = "_moveDownButton";
            this._moveDownButton.Size = new System.Drawing.Size(23, 22);
            this._moveDownButton.Text = "sessCalcMoveDown";
            this._moveDownButton.Click += new System.EventHandler(this.MoveSelectedItemDown);
            // 
            // _deleteButton
            // 
            this._deleteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._deleteButton.Image = ((System.Drawing.Image)(resources.GetObject("_deleteButton.Image")));
            this._deleteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._deleteButton.Name = "_deleteButton";
            this._deleteButton.Size = new System.Drawing.Size(23, 22);
            this._deleteButton.Text = "sessCalcDelete";
            this._deleteButton.Click += new System.EventHandler(this.DeleteSelectedItem);
            // 
            // _deleteAllButton
            // 
            this._deleteAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._deleteAllButton.Image = TalmeVio.Excel.UserInterface.Properties.Resources.delete22;
            this._deleteAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._deleteAllButton.Name = "_deleteAllButton";
            this._deleteAllButton.Size = new System.Drawing.Size(23, 22);
            this._deleteAllButton.Text = "sessCalcDeleteAll";
            this._deleteAllButton.Click += new System.EventHandler(this.DeleteAll);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // _txtFilter
            // 
            this._txtFilter.Name = "_txtFilter";
            this._txtFilter.Size = new System.Drawing.Size(100, 23);
            this._txtFilter.ToolTipText = "Filter";
            this._txtFilter.TextChanged += new System.EventHandler(this._txtFilter_TextChanged);
            // 
            // _connectionsLabel
            // 
            this._connectionsLabel.AutoSize = true;
            this._connectionsLabel.Location = new System.Drawing.Point(9, 8);
            this._connectionsLabel.Name = "_connectionsLabel";
            this._connectionsLabel.Size = new System.Drawing.Size(61, 13);
            this._connectionsLabel.TabIndex = 0;
            this._connectionsLabel.Text = "Connection";
            // 
            // _leftRightSplit
            // 
            this._leftRightSplit.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this._leftRightSplit.Location = new System.Drawing.Point(12, 52);
            this._leftRightSplit.Name = "_leftRightSplit";
            // 
            // _leftRightSplit.Panel1
            // 
            this._leftRightSplit.Panel1.Controls.Add(this._topBottomSplit);
            // 
            // _leftRightSplit.Panel2
            // 
            this._leftRightSplit.Panel2.Controls.Add(this._sessionMemberControl);
            this._leftRightSplit.Panel2.Controls.Add(this._sessionScriptControl);
            this._leftRightSplit.Panel2.Controls.Add(this._sessionSetControl);
            this._leftRightSplit.Panel2.Controls.Add(this._sessionDaxMeasureControl);
            this._leftRightSplit.Size = new System.Drawing.Size(802, 349);
            this._leftRightSplit.SplitterDistance = 320;
            this._leftRightSplit.SplitterWidth = 8;
            this._leftRightSplit.TabIndex = 2;
            // 
            // _topBottomSplit
            // 
            this._topBottomSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this._topBottomSplit.Location = new System.Drawing.Point(0, 0);
            this._topBottomSplit.Name = "_topBottomSplit";
            this._topBottomSplit.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // _topBottomSplit.Panel1
            // 
            this._topBottomSplit.Panel1.Controls.Add(this._calculationsGrid);
            this._topBottomSplit.Panel1.Controls.Add(this._toolbar);
            // 
            // _topBottomSplit.Panel2
            // 
            this._topBottomSplit.Panel2.Controls.Add(this.picMemberSearch);
            this._topBottomSplit.Panel2.Controls.Add(this._membersTreeView);
            this._topBottomSplit.Panel2.Controls.Add(this._tabularMetadataTree);
            this._topBottomSplit.Size = new System.Drawing.Size(312, 349);
            this._topBottomSplit.SplitterDistance = 115;
            this._topBottomSplit.TabIndex = 0;
            // 
            // _calculationsGrid
            // 
            this._calculationsGrid.AllowUserToAddRows = false;
            this._calculationsGrid.AllowUserToDeleteRows = false;
            this._calculationsGrid.AllowUserToResizeColumns = false;
            this._calculationsGrid.AllowUserToResizeRows = false;
            this._calculationsGrid.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._calculationsGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._calculationsGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this._numberColumn,
            this._iconColumn,
            this._nameColumn});
            this._calculationsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._calculationsGrid.IsDragSource = true;
            this._calculationsGrid.Location = new System.Drawing.Point(0, 25);
            this._calculationsGrid.MultiSelect = false;
            this._calculationsGrid.Name = "_calculationsGrid";
            this._calculationsGrid.ReadOnly = true;
            this._calculationsGrid.RowHeadersVisible = false;
            this._calculationsGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._calculationsGrid.Size = new System.Drawing.Size(312, 90);
            this._calculationsGrid.TabIndex = 1;
            this._calculationsGrid.RowDrag += new System.Windows.Forms.DataGridViewRowEventHandler(this._calculationsGrid_RowDrag);
            this._calculationsGrid.SelectionChanged += new System.EventHandler(this._calculationsGrid_SelectionChanged);
            // 
            // _numberColumn
            // 
            this._numberColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            _numberColumnCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this._numberColumn.DefaultCellStyle = _numberColumnCellStyle;
            this._numberColumn.HeaderText = "#";
            this._numberColumn.MinimumWidth = 20;
            this._numberColumn.Name = "_numberColumn";
            this._numberColumn.ReadOnly = true;
            this._numberColumn.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this._numberColumn.Width = 30;
            // 
            // _iconColumn
            // 
            this._iconColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this._iconColumn.HeaderText = "";
            this._iconColumn.MinimumWidth = 17;
            this._iconColumn.Name = "_iconColumn";
            this._iconColumn.ReadOnly = true;
            this._iconColumn.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this._iconColumn.Width = 20;
            // 
            // _nameColumn
            // 
            this._nameColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this._nameColumn.HeaderText = "sessCalcName";
            this._nameColumn.Name = "_nameColumn";
            this._nameColumn.ReadOnly = true;
            // 
            // picMemberSearch
            // 
            this.picMemberSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.picMemberSearch.BackgroundImage = TalmeVio.Excel.UserInterface.Properties.Resources.advanced_find_16;
            this.picMemberSearch.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.picMemberSearch.Location = new System.Drawing.Point(290, 2);
            this.picMemberSearch.Name = "picMemberSearch";
            this.picMemberSearch.Size = new System.Drawing.Size(20, 20);
            this.picMemberSearch.TabIndex = 2;
            this.picMemberSearch.TabStop = false;
            this.picMemberSearch.Click += new System.EventHandler(this.picMemberSearch_Click);
            // 
            // _membersTreeView
            // 
            this._membersTreeView.AllowDrag = true;
            this._membersTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._membersTreeView.HierarchiesShowNamedSets = true;
            this._membersTreeView.Location = new System.Drawing.Point(0, 0);
            this._membersTreeView.MultiSelect = false;
            this._membersTreeView.Name = "_membersTreeView";
            this._membersTreeView.ShowToolTips = false;
            this._membersTreeView.Size = new System.Drawing.Size(312, 230);
            this._membersTreeView.StateImageList = null;
            this._membersTreeView.TabIndex = 0;
            // 
            // _tabularMetadataTree
            //
            this._tabularMetadataTree.AllowDragLevel = true;
            this._tabularMetadataTree.AllowDragMeasure = true;
            this._tabularMetadataTree.AllowDragMember = true;
            this._tabularMetadataTree.AllowDragTable = true;
            this._tabularMetadataTree.AllowDragTableColumn = true;
            this._tabularMetadataTree.AutoWildcard = true;
            this._tabularMetadataTree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._tabularMetadataTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabularMetadataTree.Location = new System.Drawing.Point(0, 0);
            this._tabularMetadataTree.Name = "_tabularMetadataTree";
            this._tabularMetadataTree.Size = new System.Drawing.Size(312, 230);
            this._tabularMetadataTree.TabIndex = 1;

            // 
            // _sessionMemberControl
            // 
            this._sessionMemberControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._sessionMemberControl.Location = new System.Drawing.Point(0, 0);
            this._sessionMemberControl.Name = "_sessionMemberControl";
            this._sessionMemberControl.Size = new System.Drawing.Size(482, 349);
            this._sessionMemberControl.TabIndex = 0;
            this._sessionMemberControl.NameChanged += new System.EventHandler(this.UpdateSelectedRowCaption);
            // 
            // _sessionScriptControl
            // 
            this._sessionScriptControl.AllowDrop = true;
            this._sessionScriptControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._sessionScriptControl.Location = new System.Drawing.Point(0, 0);
            this._sessionScriptControl.Name = "_sessionScriptControl";
            this._sessionScriptControl.Size = new System.Drawing.Size(482, 349);
            this._sessionScriptControl.TabIndex = 0;
            this._sessionScriptControl.ExpressionChanged += new System.EventHandler(this.UpdateSelectedRowCaption);
            // 
            // _sessionSetControl
            // 
            this._sessionSetControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._sessionSetControl.Location = new System.Drawing.Point(0, 0);
            this._sessionSetControl.Name = "_sessionSetControl";
            this._sessionSetControl.Size = new System.Drawing.Size(482, 349);
            this._sessionSetControl.TabIndex = 1;
            this._sessionSetControl.NameChanged += new System.EventHandler(this.UpdateSelectedRowCaption);
            // 
            // _sessionDaxMeasureControl
            // 
            this._sessionDaxMeasureControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._sessionDaxMeasureControl.Location = new System.Drawing.Point(0, 0);
            this._sessionDaxMeasureControl.Name = "_sessionDaxMeasureControl";
            this._sessionDaxMeasureControl.Size = new System.Drawing.Size(482, 349);
            this._sessionDaxMeasureControl.TabIndex = 2;
            this._sessionDaxMeasureControl.NameChanged += new System.EventHandler(this.UpdateSelectedRowCaption);

            // 
            // _connectionsCombobox
            // 
            this._connectionsCombobox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this._connectionsCombobox.Location = new System.Drawing.Point(12, 25);
            this._connectionsCombobox.Name = "_connectionsCombobox";
            this._connectionsCombobox.Size = new System.Drawing.Size(802, 21);
            this._connectionsCombobox.TabIndex = 1;
            this._connectionsCombobox.SelectedItemChanged += new System.EventHandler<TalmeVio.Excel.UserInterface.CustomItemComboBox<TalmeVio.Data.Connection>.ItemEventArgs>(this._connectionsCombobox_ConnectionChanged);
            // 
            // _export
            // 
            this._export.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._export.Location = new System.Drawing.Point(31, 407);
            this._export.Name = "_export";
            this._export.Size = new System.Drawing.Size(75, 23);
            this._export.TabIndex = 100000;
            this._export.Text = "Export";
            this._export.UseVisualStyleBackColor = true;
            this._export.Click += new System.EventHandler(this._export_Click);
            // 
            // _import
            // 
            this._import.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._import.Location = new System.Drawing.Point(112, 407);
            this._import.Name = "_import";
            this._import.Size = new System.Drawing.Size(75, 23);
            this._import.TabIndex = 100001;
            this._import.Text = "Import";
            this._import.UseVisualStyleBackColor = true;
            this._import.Click += new System.EventHandler(this._import_Click);
            // 
            // _mdUnMnuItem
            // 
            this._mdUnMnuItem.Text = "un";
            this._mdUnMnuItem.Click += new System.EventHandler(this._mdUnMnuItem_Click);
            // 
            // _mdCapMnuItem
            // 
            this._mdCapMnuItem.Text = "cap";
            this._mdCapMnuItem.Click += new System.EventHandler(this._mdCapMnuItem_Click);
            // 
            // _mdExprMnuItem
            // 
            this._mdExprMnuItem.Text = "expr";
            this._mdExprMnuItem.Click += new System.EventHandler(this._mdExprMnuItem_Click);
            // 
            // _mdCtxMenu
            // 
            this._mdCtxMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._mdUnMnuItem,
            this._mdCapMnuItem,
            this._mdExprMnuItem});
            this._mdCtxMenu.Popup += new System.EventHandler(this._mdCtxMenu_Popup);

            this._membersTreeView.ContextMenu = this._mdCtxMenu;

            // 
            // _tabNameMnuItem
            //
            this._tabNameMnuItem.Text = "name";
            this._tabNameMnuItem.Click += new System.EventHandler(this._tabNameMnuItem_Click);
            // 
            // _tabCapMnuItem
            //
            this._tabCapMnuItem.Text = "cap";
            this._tabCapMnuItem.Click += new System.EventHandler(this._tabCapMnuItem_Click);
            // 
            // _tabExprMnuItem
            //
            this._tabExprMnuItem.Text = "expr";
            this._tabExprMnuItem.Click += new System.EventHandler(this._tabExprMnuItem_Click);
            // 
            // _tabCtxMenu
            //
            this._tabCtxMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._tabNameMnuItem,
            this._tabCapMnuItem,
            this._tabExprMnuItem});
            this._tabCtxMenu.Popup += new System.EventHandler(this._tabCtxMenu_Popup);

            this._tabularMetadataTree.ContextMenu = this._tabCtxMenu;

            // 
            // ManageSessionCalculationsForm
            // 
            this.AcceptButton = _okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = _cancelButton;
            this.ClientSize = new System.Drawing.Size(826, 442);
            this.Controls.Add(this._import);
            this.Controls.Add(this._export);
            this.Controls.Add(_cancelButton);
            this.Controls.Add(_okButton);
            this.Controls.Add(this._leftRightSplit);
            this.Controls.Add(this._connectionsLabel);
            this.Controls.Add(this._connectionsCombobox);
            this.DoubleBuffered = true;
            this.MinimizeBox = false;
            this.Name = "ManageSessionCalculationsForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Manage Calculations";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ManageSessionCalculationsForm_FormClosed);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this._connectionsCombobox, 0);
            this.Controls.SetChildIndex(this._connectionsLabel, 0);
            this.Controls.SetChildIndex(this._leftRightSplit, 0);
            this.Controls.SetChildIndex(_okButton, 0);
            this.Controls.SetChildIndex(_cancelButton, 0);
            this.Controls.SetChildIndex(this._export, 0);
            this.Controls.SetChildIndex(this._import, 0);
            this._toolbar.ResumeLayout(false);
            this._toolbar.PerformLayout();
            this._leftRightSplit.Panel1.ResumeLayout(false);
            this._leftRightSplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._leftRightSplit)).EndInit();
            this._leftRightSplit.ResumeLayout(false);
            this._topBottomSplit.Panel1.ResumeLayout(false);
            this._topBottomSplit.Panel1.PerformLayout();
            this._topBottomSplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._topBottomSplit)).EndInit();
            this._topBottomSplit.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._calculationsGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picMemberSearch)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ToolStripButton _newMemberButton;
        private ConnectionsComboBox _connectionsCombobox;
        private System.Windows.Forms.Label _connectionsLabel;
        private System.Windows.Forms.SplitContainer _leftRightSplit;
        private System.Windows.Forms.SplitContainer _topBottomSplit;
        private BufferedDataGridView _calculationsGrid;
        private TalmeVio.Excel.UserInterface.SessionCalculations.EditSessionSetControl _sessionSetControl;
        private TalmeVio.Excel.UserInterface.SessionCalculations.EditSessionMemberControl _sessionMemberControl;
        private TalmeVio.Excel.UserInterface.SessionCalculations.EditSessionScriptControl _sessionScriptControl;
        private System.Windows.Forms.ToolStripButton _moveUpButton;
        private System.Windows.Forms.ToolStripButton _moveDownButton;
        private System.Windows.Forms.ToolStripButton _deleteButton;
        private System.Windows.Forms.ToolStripButton _deleteAllButton;
        private TalmeVio.Excel.UserInterface.CubeTreeView _membersTreeView;
        private TalmeVio.Excel.UserInterface.BaseToolStrip _toolbar;
        private Controls.Tabular.TabularMetadataTree _tabularMetadataTree;
        private System.Windows.Forms.ToolStripButton _newDaxMeasureButton;
        private TalmeVio.Excel.UserInterface.Controls.SessionCalculations.EditSessionDaxMeasureControl _sessionDaxMeasureControl;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton _newSetButton;
        private System.Windows.Forms.ToolStripButton _newScriptButton;
        private System.Windows.Forms.DataGridViewTextBoxColumn _numberColumn;
        private System.Windows.Forms.DataGridViewImageColumn _iconColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn _nameColumn;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripTextBox _txtFilter;
        private System.Windows.Forms.Button _export;
        private System.Windows.Forms.Button _import;
        private System.Windows.Forms.PictureBox picMemberSearch;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ToolStripButton _newMemberWizardButton;
        private System.Windows.Forms.ToolStripButton _settingsButton;
        private System.Windows.Forms.MenuItem _mdUnMnuItem;
        private System.Windows.Forms.MenuItem _mdCapMnuItem;
        private System.Windows.Forms.MenuItem _mdExprMnuItem;
        private System.Windows.Forms.ContextMenu _mdCtxMenu;
        private System.Windows.Forms.MenuItem _tabNameMnuItem;
        private System.Windows.Forms.MenuItem _tabCapMnuItem;
        private System.Windows.Forms.MenuItem _tabExprMnuItem;
        private System.Windows.Forms.ContextMenu _tabCtxMenu;
    }
}
