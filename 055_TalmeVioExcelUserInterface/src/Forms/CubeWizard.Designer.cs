namespace TalmeVio.Excel.UserInterface.Forms
{
	partial class CubeWizard
	{
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		#region Windows Forms Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
            
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CubeWizard));
			this.wizMain = new TalmeVio.Excel.UserInterface.Wizard.Wizard();
			this.wizDimensions = new TalmeVio.Excel.UserInterface.Wizard.WizardPage();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.chkShowAdvanceDimensionOptions = new System.Windows.Forms.CheckBox();
			this.btnClearDimensions = new System.Windows.Forms.Button();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.dgvDimensionFields = new System.Windows.Forms.DataGridView();
			this.dgvcolDimensionFields = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolDimensionFieldsAdd = new System.Windows.Forms.DataGridViewButtonColumn();
			this.treeDimensions = new System.Windows.Forms.TreeView();
			this.mnuDimensionTree = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuDimTreeRename = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuDimTreeDelete = new System.Windows.Forms.ToolStripMenuItem();
			this.wizMeasures = new TalmeVio.Excel.UserInterface.Wizard.WizardPage();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.btnClearMeasures = new System.Windows.Forms.Button();
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.dgvMeasuresFields = new System.Windows.Forms.DataGridView();
			this.dgvcolMeasuresField = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolMeasuresFieldAdd = new System.Windows.Forms.DataGridViewButtonColumn();
			this.dgvMeasures = new System.Windows.Forms.DataGridView();
			this.dgvcolMeasureField = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolMeasureCaption = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolMeasureAggregate = new System.Windows.Forms.DataGridViewComboBoxColumn();
			this.dgvcolMeasureFormatString = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolMeasureDelete = new System.Windows.Forms.DataGridViewButtonColumn();
			this.wizSelectRange = new TalmeVio.Excel.UserInterface.Wizard.WizardPage();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.cubeName = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.dataRange = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
			this.chkHasHeaders = new System.Windows.Forms.CheckBox();
			this.dgvFields = new TalmeVio.Excel.UserInterface.BufferedDataGridView();
			this.wizCalculations = new TalmeVio.Excel.UserInterface.Wizard.WizardPage();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.label7 = new System.Windows.Forms.Label();
			this.CalcFmt = new System.Windows.Forms.TextBox();
			this.MeasuresForCalcsTree = new System.Windows.Forms.TreeView();
			this.CalcName = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.btnNewCalcFromTemplate = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.btnNewCalc = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.CalcMdx = new TalmeVio.Excel.UserInterface.Controls.MDXTextBox();
			this.dgvCalculations = new System.Windows.Forms.DataGridView();
			this.dgvcolCalcCaption = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolCalcMdx = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dgvcolCalcDelete = new System.Windows.Forms.DataGridViewButtonColumn();
			this.header1 = new TalmeVio.Excel.UserInterface.Wizard.Header();
			this.lblServerVersion = new System.Windows.Forms.Label();
			this.cboServerVersion = new System.Windows.Forms.ComboBox();
			this.wizMain.SuspendLayout();
			this.wizDimensions.SuspendLayout();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgvDimensionFields)).BeginInit();
			this.mnuDimensionTree.SuspendLayout();
			this.wizMeasures.SuspendLayout();
			this.groupBox3.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgvMeasuresFields)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dgvMeasures)).BeginInit();
			this.wizSelectRange.SuspendLayout();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgvFields)).BeginInit();
			this.wizCalculations.SuspendLayout();
			this.groupBox4.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgvCalculations)).BeginInit();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 369);
			// 
			// wizMain
			// 
			this.wizMain.Controls.Add(this.wizDimensions);
			this.wizMain.Controls.Add(this.wizMeasures);
			this.wizMain.Controls.Add(this.wizCalculations);
			this.wizMain.Controls.Add(this.wizSelectRange);
			this.wizMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.wizMain.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.wizMain.Location = new System.Drawing.Point(0, 64);
			this.wizMain.Name = "wizMain";
			this.wizMain.Pages.AddRange(new TalmeVio.Excel.UserInterface.Wizard.WizardPage[] {
			this.wizSelectRange,
			this.wizDimensions,
			this.wizMeasures,
			this.wizCalculations});
			this.wizMain.Size = new System.Drawing.Size(649, 332);
			this.wizMain.TabIndex = 100000;
			// 
			// wizDimensions
			// 
			this.wizDimensions.Controls.Add(this.groupBox2);
			this.wizDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this.wizDimensions.IsFinishPage = false;
			this.wizDimensions.Location = new System.Drawing.Point(0, 0);
			this.wizDimensions.Name = "wizDimensions";
			this.wizDimensions.Size = new System.Drawing.Size(649, 284);
			this.wizDimensions.TabIndex = 2;
			this.wizDimensions.CloseFromNext += new TalmeVio.Excel.UserInterface.Wizard.PageEventHandler(this.wizDimensions_CloseFromNext);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.cboServerVersion);
			this.groupBox2.Controls.Add(this.lblServerVersion);
			this.groupBox2.Controls.Add(this.chkShowAdvanceDimensionOptions);
			this.groupBox2.Controls.Add(this.btnClearDimensions);
			this.groupBox2.Controls.Add(this.splitContainer1);
			this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBox2.Location = new System.Drawing.Point(0, 0);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(649, 284);
			this.groupBox2.TabIndex = 100005;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "groupBox2";
			// 
			// chkShowAdvanceDimensionOptions
			// 
			this.chkShowAdvanceDimensionOptions.AutoSize = true;
			this.chkShowAdvanceDimensionOptions.Location = new System.Drawing.Point(3, 20);
			this.chkShowAdvanceDimensionOptions.Name = "chkShowAdvanceDimensionOptions";
			this.chkShowAdvanceDimensionOptions.Size = new System.Drawing.Size(74, 17);
			this.chkShowAdvanceDimensionOptions.TabIndex = 4;
			this.chkShowAdvanceDimensionOptions.Text = "Advanced";
			this.chkShowAdvanceDimensionOptions.UseVisualStyleBackColor = true;
			this.chkShowAdvanceDimensionOptions.CheckedChanged += new System.EventHandler(this.chkShowAdvanceDimensionOptions_CheckedChanged);
			// 
			// btnClearDimensions
			// 
			this.btnClearDimensions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClearDimensions.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.document_plain_new;
			this.btnClearDimensions.Location = new System.Drawing.Point(620, 12);
			this.btnClearDimensions.Name = "btnClearDimensions";
			this.btnClearDimensions.Size = new System.Drawing.Size(23, 25);
			this.btnClearDimensions.TabIndex = 3;
			this.btnClearDimensions.UseVisualStyleBackColor = true;
			this.btnClearDimensions.Click += new System.EventHandler(this.btnClearDimensions_Click);
			// 
			// splitContainer1
			// 
			this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.splitContainer1.Location = new System.Drawing.Point(3, 43);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.dgvDimensionFields);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.treeDimensions);
			this.splitContainer1.Size = new System.Drawing.Size(643, 238);
			this.splitContainer1.SplitterDistance = 306;
			this.splitContainer1.TabIndex = 1;
			// 
			// dgvDimensionFields
			// 
			this.dgvDimensionFields.AllowDrop = true;
			this.dgvDimensionFields.AllowUserToAddRows = false;
			this.dgvDimensionFields.AllowUserToDeleteRows = false;
			this.dgvDimensionFields.AllowUserToResizeRows = false;
			this.dgvDimensionFields.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvDimensionFields.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.dgvcolDimensionFields,
			this.dgvcolDimensionFieldsAdd});
			this.dgvDimensionFields.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgvDimensionFields.Location = new System.Drawing.Point(0, 0);
			this.dgvDimensionFields.Name = "dgvDimensionFields";
			this.dgvDimensionFields.ReadOnly = true;
			this.dgvDimensionFields.RowHeadersVisible = false;
			this.dgvDimensionFields.Size = new System.Drawing.Size(306, 238);
			this.dgvDimensionFields.TabIndex = 0;
			this.dgvDimensionFields.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDimensionFields_CellContentClick);
			this.dgvDimensionFields.DragDrop += new System.Windows.Forms.DragEventHandler(this.dgvDimensionFields_DragDrop);
			this.dgvDimensionFields.DragOver += new System.Windows.Forms.DragEventHandler(this.dgvDimensionFields_DragOver);
			// 
			// dgvcolDimensionFields
			// 
			this.dgvcolDimensionFields.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolDimensionFields.DataPropertyName = "field";
			this.dgvcolDimensionFields.HeaderText = "Field";
			this.dgvcolDimensionFields.Name = "dgvcolDimensionFields";
			this.dgvcolDimensionFields.ReadOnly = true;
			// 
			// dgvcolDimensionFieldsAdd
			// 
			this.dgvcolDimensionFieldsAdd.HeaderText = "Add";
			this.dgvcolDimensionFieldsAdd.Name = "dgvcolDimensionFieldsAdd";
			this.dgvcolDimensionFieldsAdd.ReadOnly = true;
			this.dgvcolDimensionFieldsAdd.Text = ">";
			this.dgvcolDimensionFieldsAdd.UseColumnTextForButtonValue = true;
			this.dgvcolDimensionFieldsAdd.Width = 50;
			// 
			// treeDimensions
			// 
			this.treeDimensions.AllowDrop = true;
			this.treeDimensions.CheckBoxes = true;
			this.treeDimensions.ContextMenuStrip = this.mnuDimensionTree;
			this.treeDimensions.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeDimensions.LabelEdit = true;
			this.treeDimensions.Location = new System.Drawing.Point(0, 0);
			this.treeDimensions.Name = "treeDimensions";
			this.treeDimensions.Size = new System.Drawing.Size(333, 238);
			this.treeDimensions.TabIndex = 2;
			this.treeDimensions.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeDimensions_BeforeLabelEdit);
			this.treeDimensions.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeDimensions_ItemDrag);
			this.treeDimensions.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeDimensions_DragDrop);
			this.treeDimensions.DragOver += new System.Windows.Forms.DragEventHandler(this.treeDimensions_DragOver);
			this.treeDimensions.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeDimensions_MouseDown);
			// 
			// mnuDimensionTree
			// 
			this.mnuDimensionTree.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuDimTreeRename,
			this.toolStripSeparator1,
			this.mnuDimTreeDelete});
			this.mnuDimensionTree.Name = "mnuDimensionTree";
			this.mnuDimensionTree.Size = new System.Drawing.Size(118, 54);
			this.mnuDimensionTree.Opening += new System.ComponentModel.CancelEventHandler(this.mnuDimensionTree_Opening);
			// 
			// mnuDimTreeRename
			// 
			this.mnuDimTreeRename.Name = "mnuDimTreeRename";
			this.mnuDimTreeRename.Size = new System.Drawing.Size(117, 22);
			this.mnuDimTreeRename.Text = "&Rename";
			this.mnuDimTreeRename.Click += new System.EventHandler(this.mnuDimTreeRename_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(114, 6);
			// 
			// mnuDimTreeDelete
			// 
			this.mnuDimTreeDelete.Name = "mnuDimTreeDelete";
			this.mnuDimTreeDelete.Size = new System.Drawing.Size(117, 22);
			this.mnuDimTreeDelete.Text = "&Delete";
			this.mnuDimTreeDelete.Click += new System.EventHandler(this.mnuDimTreeDelete_Click);
			// 
			// wizMeasures
			// 
			this.wizMeasures.Controls.Add(this.groupBox3);
			this.wizMeasures.Dock = System.Windows.Forms.DockStyle.Fill;
			this.wizMeasures.IsFinishPage = false;
			this.wizMeasures.Location = new System.Drawing.Point(0, 0);
			this.wizMeasures.Name = "wizMeasures";
			this.wizMeasures.Size = new System.Drawing.Size(649, 284);
			this.wizMeasures.TabIndex = 3;
			this.wizMeasures.CloseFromNext += new TalmeVio.Excel.UserInterface.Wizard.PageEventHandler(this.wizMeasures_CloseFromNext);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.btnClearMeasures);
			this.groupBox3.Controls.Add(this.splitContainer2);
			this.groupBox3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBox3.Location = new System.Drawing.Point(0, 0);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(649, 284);
			this.groupBox3.TabIndex = 100007;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "groupBox3";
			// 
			// btnClearMeasures
			// 
			this.btnClearMeasures.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClearMeasures.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.document_plain_new;
			this.btnClearMeasures.Location = new System.Drawing.Point(620, 12);
			this.btnClearMeasures.Name = "btnClearMeasures";
			this.btnClearMeasures.Size = new System.Drawing.Size(23, 25);
			this.btnClearMeasures.TabIndex = 4;
			this.btnClearMeasures.UseVisualStyleBackColor = true;
			this.btnClearMeasures.Click += new System.EventHandler(this.btnClearMeasures_Click);
			// 
			// splitContainer2
			// 
			this.splitContainer2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.splitContainer2.Location = new System.Drawing.Point(3, 43);
			this.splitContainer2.Name = "splitContainer2";
			// 
			// splitContainer2.Panel1
			// 
			this.splitContainer2.Panel1.Controls.Add(this.dgvMeasuresFields);
			// 
			// splitContainer2.Panel2
			// 
			this.splitContainer2.Panel2.Controls.Add(this.dgvMeasures);
			this.splitContainer2.Size = new System.Drawing.Size(643, 238);
			this.splitContainer2.SplitterDistance = 155;
			this.splitContainer2.TabIndex = 0;
			// 
			// dgvMeasuresFields
			// 
			this.dgvMeasuresFields.AllowUserToAddRows = false;
			this.dgvMeasuresFields.AllowUserToDeleteRows = false;
			this.dgvMeasuresFields.AllowUserToResizeRows = false;
			this.dgvMeasuresFields.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvMeasuresFields.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.dgvcolMeasuresField,
			this.dgvcolMeasuresFieldAdd});
			this.dgvMeasuresFields.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgvMeasuresFields.Location = new System.Drawing.Point(0, 0);
			this.dgvMeasuresFields.Name = "dgvMeasuresFields";
			this.dgvMeasuresFields.ReadOnly = true;
			this.dgvMeasuresFields.RowHeadersVisible = false;
			this.dgvMeasuresFields.Size = new System.Drawing.Size(155, 238);
			this.dgvMeasuresFields.TabIndex = 0;
			this.dgvMeasuresFields.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvMeasuresFields_CellContentClick);
			// 
			// dgvcolMeasuresField
			// 
			this.dgvcolMeasuresField.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolMeasuresField.DataPropertyName = "field";
			dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.dgvcolMeasuresField.DefaultCellStyle = dataGridViewCellStyle1;
			this.dgvcolMeasuresField.HeaderText = "Field";
			this.dgvcolMeasuresField.Name = "dgvcolMeasuresField";
			this.dgvcolMeasuresField.ReadOnly = true;
			// 
			// dgvcolMeasuresFieldAdd
			// 
			this.dgvcolMeasuresFieldAdd.HeaderText = "Add";
			this.dgvcolMeasuresFieldAdd.Name = "dgvcolMeasuresFieldAdd";
			this.dgvcolMeasuresFieldAdd.ReadOnly = true;
			this.dgvcolMeasuresFieldAdd.Text = ">";
			this.dgvcolMeasuresFieldAdd.UseColumnTextForButtonValue = true;
			this.dgvcolMeasuresFieldAdd.Width = 50;
			// 
			// dgvMeasures
			// 
			this.dgvMeasures.AllowUserToAddRows = false;
			this.dgvMeasures.AllowUserToDeleteRows = false;
			this.dgvMeasures.AllowUserToResizeRows = false;
			this.dgvMeasures.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvMeasures.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.dgvcolMeasureField,
			this.dgvcolMeasureCaption,
			this.dgvcolMeasureAggregate,
			this.dgvcolMeasureFormatString,
			this.dgvcolMeasureDelete});
			this.dgvMeasures.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgvMeasures.Location = new System.Drawing.Point(0, 0);
			this.dgvMeasures.Name = "dgvMeasures";
			this.dgvMeasures.RowHeadersVisible = false;
			this.dgvMeasures.Size = new System.Drawing.Size(484, 238);
			this.dgvMeasures.TabIndex = 0;
			this.dgvMeasures.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvMeasures_CellContentClick);
			// 
			// dgvcolMeasureField
			// 
			this.dgvcolMeasureField.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolMeasureField.DataPropertyName = "field";
			dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.ButtonFace;
			this.dgvcolMeasureField.DefaultCellStyle = dataGridViewCellStyle2;
			this.dgvcolMeasureField.HeaderText = "Field";
			this.dgvcolMeasureField.Name = "dgvcolMeasureField";
			this.dgvcolMeasureField.ReadOnly = true;
			// 
			// dgvcolMeasureCaption
			// 
			this.dgvcolMeasureCaption.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolMeasureCaption.DataPropertyName = "caption";
			this.dgvcolMeasureCaption.HeaderText = "Name";
			this.dgvcolMeasureCaption.Name = "dgvcolMeasureCaption";
			// 
			// dgvcolMeasureAggregate
			// 
			this.dgvcolMeasureAggregate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolMeasureAggregate.DataPropertyName = "aggregate";
			this.dgvcolMeasureAggregate.HeaderText = "Total";
			this.dgvcolMeasureAggregate.Name = "dgvcolMeasureAggregate";
			// 
			// dgvcolMeasureFormatString
			// 
			this.dgvcolMeasureFormatString.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolMeasureFormatString.DataPropertyName = "formatstring";
			this.dgvcolMeasureFormatString.HeaderText = "Format";
			this.dgvcolMeasureFormatString.Name = "dgvcolMeasureFormatString";
			// 
			// dgvcolMeasureDelete
			// 
			this.dgvcolMeasureDelete.HeaderText = "Del";
			this.dgvcolMeasureDelete.Name = "dgvcolMeasureDelete";
			this.dgvcolMeasureDelete.Text = "X";
			this.dgvcolMeasureDelete.UseColumnTextForButtonValue = true;
			this.dgvcolMeasureDelete.Width = 50;
			// 
			// wizSelectRange
			// 
			this.wizSelectRange.Controls.Add(this.groupBox1);
			this.wizSelectRange.Dock = System.Windows.Forms.DockStyle.Fill;
			this.wizSelectRange.IsFinishPage = false;
			this.wizSelectRange.Location = new System.Drawing.Point(0, 0);
			this.wizSelectRange.Name = "wizSelectRange";
			this.wizSelectRange.Size = new System.Drawing.Size(649, 284);
			this.wizSelectRange.TabIndex = 1;
			this.wizSelectRange.CloseFromNext += new TalmeVio.Excel.UserInterface.Wizard.PageEventHandler(this.wizSelectRange_CloseFromNext);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.cubeName);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.dataRange);
			this.groupBox1.Controls.Add(this.chkHasHeaders);
			this.groupBox1.Controls.Add(this.dgvFields);
			this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBox1.Location = new System.Drawing.Point(0, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(649, 284);
			this.groupBox1.TabIndex = 100004;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "groupBox1";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 53);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(40, 13);
			this.label3.TabIndex = 100005;
			this.label3.Text = "Source";
			// 
			// cubeName
			// 
			this.cubeName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.cubeName.Location = new System.Drawing.Point(77, 23);
			this.cubeName.Name = "cubeName";
			this.cubeName.Size = new System.Drawing.Size(368, 21);
			this.cubeName.TabIndex = 100004;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 26);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(34, 13);
			this.label1.TabIndex = 100003;
			this.label1.Text = "Name";
			// 
			// dataRange
			// 
			this.dataRange.AllowResizeableControlSelection = false;
			this.dataRange.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.dataRange.Enabled = false;
			this.dataRange.Location = new System.Drawing.Point(77, 50);
			this.dataRange.Name = "dataRange";
			this.dataRange.ShowTextbox = true;
			this.dataRange.Size = new System.Drawing.Size(368, 21);
			this.dataRange.TabIndex = 100000;
			this.dataRange.RangeSelected += new System.EventHandler(this.dataRange_RangeSelected);
			// 
			// chkHasHeaders
			// 
			this.chkHasHeaders.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.chkHasHeaders.AutoSize = true;
			this.chkHasHeaders.Checked = true;
			this.chkHasHeaders.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkHasHeaders.Location = new System.Drawing.Point(451, 52);
			this.chkHasHeaders.Name = "chkHasHeaders";
			this.chkHasHeaders.Size = new System.Drawing.Size(87, 17);
			this.chkHasHeaders.TabIndex = 100002;
			this.chkHasHeaders.Text = "Has Headers";
			this.chkHasHeaders.UseVisualStyleBackColor = true;
			this.chkHasHeaders.CheckedChanged += new System.EventHandler(this.chkHasHeaders_CheckedChanged);
			// 
			// dgvFields
			// 
			this.dgvFields.AllowUserToAddRows = false;
			this.dgvFields.AllowUserToDeleteRows = false;
			this.dgvFields.AllowUserToResizeRows = false;
			this.dgvFields.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.dgvFields.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvFields.ColumnHeadersVisible = false;
			this.dgvFields.Location = new System.Drawing.Point(6, 77);
			this.dgvFields.Name = "dgvFields";
			this.dgvFields.RowHeadersVisible = false;
			this.dgvFields.Size = new System.Drawing.Size(637, 201);
			this.dgvFields.TabIndex = 100001;
			// 
			// wizCalculations
			// 
			this.wizCalculations.Controls.Add(this.groupBox4);
			this.wizCalculations.Dock = System.Windows.Forms.DockStyle.Fill;
			this.wizCalculations.IsFinishPage = false;
			this.wizCalculations.Location = new System.Drawing.Point(0, 0);
			this.wizCalculations.Name = "wizCalculations";
			this.wizCalculations.Size = new System.Drawing.Size(649, 284);
			this.wizCalculations.TabIndex = 4;
			this.wizCalculations.CloseFromNext += new TalmeVio.Excel.UserInterface.Wizard.PageEventHandler(this.wizCalculations_CloseFromNext);
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.label7);
			this.groupBox4.Controls.Add(this.CalcFmt);
			this.groupBox4.Controls.Add(this.MeasuresForCalcsTree);
			this.groupBox4.Controls.Add(this.CalcName);
			this.groupBox4.Controls.Add(this.label6);
			this.groupBox4.Controls.Add(this.btnNewCalcFromTemplate);
			this.groupBox4.Controls.Add(this.label5);
			this.groupBox4.Controls.Add(this.btnNewCalc);
			this.groupBox4.Controls.Add(this.label4);
			this.groupBox4.Controls.Add(this.label2);
			this.groupBox4.Controls.Add(this.CalcMdx);
			this.groupBox4.Controls.Add(this.dgvCalculations);
			this.groupBox4.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBox4.Location = new System.Drawing.Point(0, 0);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(649, 284);
			this.groupBox4.TabIndex = 3;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Create Calculations (Optional)";
			// 
			// label7
			// 
			this.label7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(523, 153);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(41, 13);
			this.label7.TabIndex = 12;
			this.label7.Text = "Format";
			// 
			// CalcFmt
			// 
			this.CalcFmt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CalcFmt.Enabled = false;
			this.CalcFmt.Location = new System.Drawing.Point(526, 171);
			this.CalcFmt.Name = "CalcFmt";
			this.CalcFmt.Size = new System.Drawing.Size(111, 21);
			this.CalcFmt.TabIndex = 11;
			// 
			// MeasuresForCalcsTree
			// 
			this.MeasuresForCalcsTree.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left)));
			this.MeasuresForCalcsTree.Location = new System.Drawing.Point(6, 58);
			this.MeasuresForCalcsTree.Name = "MeasuresForCalcsTree";
			this.MeasuresForCalcsTree.Size = new System.Drawing.Size(257, 220);
			this.MeasuresForCalcsTree.TabIndex = 10;
			this.MeasuresForCalcsTree.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.MeasuresForCalcsTree_ItemDrag);
			// 
			// CalcName
			// 
			this.CalcName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.CalcName.Enabled = false;
			this.CalcName.Location = new System.Drawing.Point(326, 171);
			this.CalcName.Name = "CalcName";
			this.CalcName.Size = new System.Drawing.Size(156, 21);
			this.CalcName.TabIndex = 9;
			this.CalcName.TextChanged += new System.EventHandler(this.CalcName_TextChanged);
			// 
			// label6
			// 
			this.label6.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(323, 153);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(34, 13);
			this.label6.TabIndex = 8;
			this.label6.Text = "Name";
			// 
			// btnNewCalcFromTemplate
			// 
			this.btnNewCalcFromTemplate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnNewCalcFromTemplate.Location = new System.Drawing.Point(562, 29);
			this.btnNewCalcFromTemplate.Name = "btnNewCalcFromTemplate";
			this.btnNewCalcFromTemplate.Size = new System.Drawing.Size(75, 23);
			this.btnNewCalcFromTemplate.TabIndex = 7;
			this.btnNewCalcFromTemplate.Text = "Template...";
			this.btnNewCalcFromTemplate.UseVisualStyleBackColor = true;
			this.btnNewCalcFromTemplate.Click += new System.EventHandler(this.btnNewCalcFromTemplate_Click);
			// 
			// label5
			// 
			this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(323, 201);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(188, 13);
			this.label5.TabIndex = 6;
			this.label5.Text = "Formula (Drop Measures to use them)";
			// 
			// btnNewCalc
			// 
			this.btnNewCalc.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnNewCalc.Location = new System.Drawing.Point(481, 29);
			this.btnNewCalc.Name = "btnNewCalc";
			this.btnNewCalc.Size = new System.Drawing.Size(75, 23);
			this.btnNewCalc.TabIndex = 5;
			this.btnNewCalc.Text = "New";
			this.btnNewCalc.UseVisualStyleBackColor = true;
			this.btnNewCalc.Click += new System.EventHandler(this.btnNewCalc_Click);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(323, 34);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(64, 13);
			this.label4.TabIndex = 4;
			this.label4.Text = "Calculations";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 34);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(53, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "Measures";
			// 
			// CalcMdx
			// 
			this.CalcMdx.AcceptsTab = true;
			this.CalcMdx.AllowDrop = true;
			this.CalcMdx.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.CalcMdx.Enabled = false;
			this.CalcMdx.Location = new System.Drawing.Point(326, 219);
			this.CalcMdx.Name = "CalcMdx";
			this.CalcMdx.Size = new System.Drawing.Size(312, 59);
			this.CalcMdx.TabIndex = 0;
			this.CalcMdx.Text = "";
			// 
			// dgvCalculations
			// 
			this.dgvCalculations.AllowUserToAddRows = false;
			this.dgvCalculations.AllowUserToDeleteRows = false;
			this.dgvCalculations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.dgvCalculations.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvCalculations.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.dgvcolCalcCaption,
			this.dgvcolCalcMdx,
			this.dgvcolCalcDelete});
			this.dgvCalculations.Location = new System.Drawing.Point(326, 58);
			this.dgvCalculations.Name = "dgvCalculations";
			this.dgvCalculations.RowHeadersVisible = false;
			this.dgvCalculations.Size = new System.Drawing.Size(311, 92);
			this.dgvCalculations.TabIndex = 2;
			this.dgvCalculations.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvCalculations_CellContentClick);
			this.dgvCalculations.RowEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvCalculations_RowEnter);
			// 
			// dgvcolCalcCaption
			// 
			this.dgvcolCalcCaption.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolCalcCaption.DataPropertyName = "caption";
			this.dgvcolCalcCaption.HeaderText = "Name";
			this.dgvcolCalcCaption.Name = "dgvcolCalcCaption";
			this.dgvcolCalcCaption.ReadOnly = true;
			// 
			// dgvcolCalcMdx
			// 
			this.dgvcolCalcMdx.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dgvcolCalcMdx.DataPropertyName = "mdx";
			this.dgvcolCalcMdx.HeaderText = "Formula";
			this.dgvcolCalcMdx.Name = "dgvcolCalcMdx";
			this.dgvcolCalcMdx.ReadOnly = true;
			// 
			// dgvcolCalcDelete
			// 
			this.dgvcolCalcDelete.HeaderText = "Del";
			this.dgvcolCalcDelete.Name = "dgvcolCalcDelete";
			this.dgvcolCalcDelete.ReadOnly = true;
			this.dgvcolCalcDelete.Text = "X";
			this.dgvcolCalcDelete.UseColumnTextForButtonValue = true;
			this.dgvcolCalcDelete.Width = 50;
			// 
			// header1
			// 
			this.header1.BackColor = System.Drawing.SystemColors.Control;
			this.header1.CausesValidation = false;
			this.header1.Description = "Description";
			this.header1.Dock = System.Windows.Forms.DockStyle.Top;
			this.header1.Image = ((System.Drawing.Image)(resources.GetObject("header1.Image")));
			this.header1.Location = new System.Drawing.Point(0, 0);
			this.header1.Name = "header1";
			this.header1.Size = new System.Drawing.Size(649, 64);
			this.header1.TabIndex = 100003;
			this.header1.Title = "Title";
			// 
			// lblServerVersion
			// 
			this.lblServerVersion.AutoSize = true;
			this.lblServerVersion.Location = new System.Drawing.Point(403, 18);
			this.lblServerVersion.Name = "lblServerVersion";
			this.lblServerVersion.Size = new System.Drawing.Size(84, 13);
			this.lblServerVersion.TabIndex = 5;
			this.lblServerVersion.Text = "lblServerVersion";
			this.lblServerVersion.Visible = false;
			// 
			// cboServerVersion
			// 
			this.cboServerVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboServerVersion.FormattingEnabled = true;
			this.cboServerVersion.Location = new System.Drawing.Point(493, 15);
			this.cboServerVersion.Name = "cboServerVersion";
			this.cboServerVersion.Size = new System.Drawing.Size(121, 21);
			this.cboServerVersion.TabIndex = 6;
			this.cboServerVersion.Visible = false;
			// 
			// CubeWizard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(649, 396);
			this.Controls.Add(this.wizMain);
			this.Controls.Add(this.header1);
			this.Name = "CubeWizard";
			this.Text = "CubeWizard";
			this.Shown += new System.EventHandler(this.CubeWizard_Shown);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.header1, 0);
			this.Controls.SetChildIndex(this.wizMain, 0);
			this.wizMain.ResumeLayout(false);
			this.wizDimensions.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgvDimensionFields)).EndInit();
			this.mnuDimensionTree.ResumeLayout(false);
			this.wizMeasures.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
			this.splitContainer2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgvMeasuresFields)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dgvMeasures)).EndInit();
			this.wizSelectRange.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgvFields)).EndInit();
			this.wizCalculations.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgvCalculations)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
