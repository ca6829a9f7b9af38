namespace TalmeVio.Excel.UserInterface.Controls
{
    partial class TupleCollectionControl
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.toolMainStrip = new TalmeVio.Excel.UserInterface.BaseToolStrip();
            this.butClear = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.butNewTuple = new System.Windows.Forms.ToolStripButton();
            this.butTupDown = new System.Windows.Forms.ToolStripButton();
            this.butTupUp = new System.Windows.Forms.ToolStripButton();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.dgvTuples = new TalmeVio.Excel.UserInterface.BufferedDataGridView();
            this.dgvcolTupleDescription = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvcolTupleDeleteButton = new TalmeVio.Excel.UserInterface.DataGridViewImageButtonColumn();
            this.sliceItem = new TalmeVio.Excel.UserInterface.Controls.SliceControl();
            this.toolMainStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTuples)).BeginInit();
            this.SuspendLayout();
            // 
            // toolMainStrip
            // 
            this.toolMainStrip.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolMainStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolMainStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.butClear,
            this.toolStripSeparator1,
            this.butNewTuple,
            this.butTupDown,
            this.butTupUp});
            this.toolMainStrip.Location = new System.Drawing.Point(0, 0);
            this.toolMainStrip.Name = "toolMainStrip";
            this.toolMainStrip.Size = new System.Drawing.Size(150, 25);
            this.toolMainStrip.TabIndex = 0;
            this.toolMainStrip.Text = "toolStrip1";
            // 
            // butClear
            // 
            this.butClear.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butClear.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.clear_all_16;
            this.butClear.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butClear.Name = "butClear";
            this.butClear.Size = new System.Drawing.Size(23, 22);
            this.butClear.Text = "ClearAll";
            this.butClear.Click += new System.EventHandler(this.butClear_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // butNewTuple
            // 
            this.butNewTuple.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butNewTuple.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.element_add;
            this.butNewTuple.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butNewTuple.Name = "butNewTuple";
            this.butNewTuple.Size = new System.Drawing.Size(23, 22);
            this.butNewTuple.Text = "NewTuple";
            this.butNewTuple.Click += new System.EventHandler(this.butNewTuple_Click);
            // 
            // butTupDown
            // 
            this.butTupDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butTupDown.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.arrow_down_blue;
            this.butTupDown.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butTupDown.Name = "butTupDown";
            this.butTupDown.Size = new System.Drawing.Size(23, 22);
            this.butTupDown.Text = "MoveDown";
            this.butTupDown.Click += new System.EventHandler(this.butTupDown_Click);
            // 
            // butTupUp
            // 
            this.butTupUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.butTupUp.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.arrow_up_blue;
            this.butTupUp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.butTupUp.Name = "butTupUp";
            this.butTupUp.Size = new System.Drawing.Size(23, 22);
            this.butTupUp.Text = "MoveUp";
            this.butTupUp.Click += new System.EventHandler(this.butTupUp_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 25);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.dgvTuples);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.sliceItem);
            this.splitContainer1.Size = new System.Drawing.Size(150, 125);
            this.splitContainer1.SplitterDistance = 62;
            this.splitContainer1.TabIndex = 1;
            // 
            // dgvTuples
            // 
            this.dgvTuples.AllowUserToAddRows = false;
            this.dgvTuples.AllowUserToDeleteRows = false;
            this.dgvTuples.AllowUserToResizeRows = false;
            this.dgvTuples.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvTuples.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvcolTupleDescription,
            this.dgvcolTupleDeleteButton});
            this.dgvTuples.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvTuples.Location = new System.Drawing.Point(0, 0);
            this.dgvTuples.MultiSelect = false;
            this.dgvTuples.Name = "dgvTuples";
            this.dgvTuples.ReadOnly = true;
            this.dgvTuples.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvTuples.Size = new System.Drawing.Size(150, 62);
            this.dgvTuples.TabIndex = 0;
            this.dgvTuples.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvTuples_CellContentClick);
            this.dgvTuples.RowEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvTuples_RowEnter);
            // 
            // dgvcolTupleDescription
            // 
            this.dgvcolTupleDescription.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dgvcolTupleDescription.DataPropertyName = "Description";
            this.dgvcolTupleDescription.Name = "dgvcolTupleDescription";
            this.dgvcolTupleDescription.ReadOnly = true;
            // 
            // dgvcolTupleDeleteButton
            // 
            this.dgvcolTupleDeleteButton.HeaderText = "";
            this.dgvcolTupleDeleteButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
            this.dgvcolTupleDeleteButton.Name = "dgvcolTupleDeleteButton";
            this.dgvcolTupleDeleteButton.ReadOnly = true;
            this.dgvcolTupleDeleteButton.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvcolTupleDeleteButton.Width = 20;
            // 
            // sliceItem
            // 
            this.sliceItem.AllowEditingDimensionality = true;
            this.sliceItem.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sliceItem.HideRangeSelector = false;
            this.sliceItem.Location = new System.Drawing.Point(0, 0);
            this.sliceItem.Name = "sliceItem";
            this.sliceItem.Size = new System.Drawing.Size(150, 59);
            this.sliceItem.TabIndex = 1;
            this.sliceItem.SliceChanged += new System.EventHandler<TalmeVio.Excel.UserInterface.Controls.SliceControl.SliceChangedEventArgs>(this.sliceItem_SliceChanged);
            // 
            // TupleCollectionControl
            // 
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.toolMainStrip);
            this.Name = "TupleCollectionControl";
            this.toolMainStrip.ResumeLayout(false);
            this.toolMainStrip.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvTuples)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private BaseToolStrip toolMainStrip;
        private System.Windows.Forms.ToolStripButton butClear;
        private System.Windows.Forms.SplitContainer splitContainer1;
        protected SliceControl sliceItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton butNewTuple;
        private BufferedDataGridView dgvTuples;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolTupleDescription;
        private DataGridViewImageButtonColumn dgvcolTupleDeleteButton;
        private System.Windows.Forms.ToolStripButton butTupDown;
        private System.Windows.Forms.ToolStripButton butTupUp;
    }
}
