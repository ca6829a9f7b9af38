namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    partial class TabularHierarchyLevelPicker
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
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.cleartoolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
            this.tabularSortAscendingButton = new System.Windows.Forms.ToolStripMenuItem();
            this.tabularSortDescendingButton = new System.Windows.Forms.ToolStripMenuItem();
            this.dgvLevels = new BufferedDataGridView();
            this.dgvcolChk = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.dgvcolLevel = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvLevels)).BeginInit();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cleartoolStripButton,
            this.toolStripDropDownButton1});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(457, 25);
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // cleartoolStripButton
            // 
            this.cleartoolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cleartoolStripButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.document_plain_new1;
            this.cleartoolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cleartoolStripButton.Name = "cleartoolStripButton";
            this.cleartoolStripButton.Size = new System.Drawing.Size(23, 22);
            this.cleartoolStripButton.Text = "tabularClearButton";
            this.cleartoolStripButton.Click += new System.EventHandler(this.cleartoolStripButton_Click);
            // 
            // toolStripDropDownButton1
            // 
            this.toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripDropDownButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tabularSortAscendingButton,
            this.tabularSortDescendingButton});
            this.toolStripDropDownButton1.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.sort_ascending;
            this.toolStripDropDownButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripDropDownButton1.Name = "toolStripDropDownButton1";
            this.toolStripDropDownButton1.Size = new System.Drawing.Size(29, 22);
            this.toolStripDropDownButton1.Text = "tabularSortButton";
            // 
            // tabularSortAscendingButton
            // 
            this.tabularSortAscendingButton.Name = "tabularSortAscendingButton";
            this.tabularSortAscendingButton.Size = new System.Drawing.Size(194, 22);
            this.tabularSortAscendingButton.Text = "tabularSortAscending";
            this.tabularSortAscendingButton.Click += new System.EventHandler(this.tabularSortAscendingButton_Click);
            // 
            // tabularSortDescendingButton
            // 
            this.tabularSortDescendingButton.Name = "tabularSortDescendingButton";
            this.tabularSortDescendingButton.Size = new System.Drawing.Size(194, 22);
            this.tabularSortDescendingButton.Text = "tabularSortDescending";
            this.tabularSortDescendingButton.Click += new System.EventHandler(this.tabularSortDescendingButton_Click);
            // 
            // dgvLevels
            // 
            this.dgvLevels.AllowUserToAddRows = false;
            this.dgvLevels.AllowUserToDeleteRows = false;
            this.dgvLevels.AllowUserToResizeColumns = false;
            this.dgvLevels.AllowUserToResizeRows = false;
            this.dgvLevels.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvLevels.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvLevels.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dgvcolChk,
            this.dgvcolLevel});
            this.dgvLevels.Location = new System.Drawing.Point(0, 26);
            this.dgvLevels.Name = "dgvLevels";
            this.dgvLevels.RowHeadersVisible = false;
            this.dgvLevels.Size = new System.Drawing.Size(457, 364);
            this.dgvLevels.TabIndex = 0;
            this.dgvLevels.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvLevels_CellContentClick);
            this.dgvLevels.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvLevels_CellValueChanged);
            // 
            // dgvcolChk
            // 
            this.dgvcolChk.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.dgvcolChk.DataPropertyName = "Checked";
            this.dgvcolChk.HeaderText = "";
            this.dgvcolChk.Name = "dgvcolChk";
            this.dgvcolChk.Width = 25;
            // 
            // dgvcolLevel
            // 
            this.dgvcolLevel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dgvcolLevel.DataPropertyName = "Description";
            this.dgvcolLevel.HeaderText = "Level";
            this.dgvcolLevel.Name = "dgvcolLevel";
            this.dgvcolLevel.ReadOnly = true;
            this.dgvcolLevel.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvcolLevel.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // TabularHierarchyLevelPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.dgvLevels);
            this.Name = "TabularHierarchyLevelPicker";
            this.Size = new System.Drawing.Size(457, 390);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvLevels)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private BufferedDataGridView dgvLevels;
        private System.Windows.Forms.DataGridViewCheckBoxColumn dgvcolChk;
        private System.Windows.Forms.DataGridViewTextBoxColumn dgvcolLevel;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton cleartoolStripButton;
        private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton1;
        private System.Windows.Forms.ToolStripMenuItem tabularSortAscendingButton;
        private System.Windows.Forms.ToolStripMenuItem tabularSortDescendingButton;
    }
}
