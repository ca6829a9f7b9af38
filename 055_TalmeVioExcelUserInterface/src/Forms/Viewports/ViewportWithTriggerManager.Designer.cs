namespace TalmeVio.Excel.UserInterface.Forms.Viewports
{
    partial class ViewportWithTriggerManager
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
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            this._valueUpdatesGrid = new TalmeVio.Excel.UserInterface.ExcelAwareDataGridView();
            this.guidColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._triggerColumn = new TalmeVio.Excel.UserInterface.DataGridViewExcelRangePickerColumn();
            this._viewportColumn = new TalmeVio.Excel.UserInterface.DataGridViewExcelRangePickerColumn();
            this._titleColumn = new TalmeVio.Excel.UserInterface.DataGridViewExcelRangePickerColumn();
            this._deleteButtonColumn = new TalmeVio.Excel.UserInterface.DataGridViewImageButtonColumn();
            this.rngValidate = new TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker();
            ((System.ComponentModel.ISupportInitialize)(this._valueUpdatesGrid)).BeginInit();
            this.SuspendLayout();
            //
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 260);
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(345, 260);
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
            this.cancel.Location = new System.Drawing.Point(426, 260);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 100001;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            // 
            // _valueUpdatesGrid
            // 
            this._valueUpdatesGrid.AllowUserToResizeRows = false;
            this._valueUpdatesGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._valueUpdatesGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._valueUpdatesGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.guidColumn,
            this._triggerColumn,
            this._viewportColumn,
            this._titleColumn,
            this._deleteButtonColumn});
            this._valueUpdatesGrid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this._valueUpdatesGrid.Location = new System.Drawing.Point(12, 12);
            this._valueUpdatesGrid.MultiSelect = false;
            this._valueUpdatesGrid.Name = "_valueUpdatesGrid";
            this._valueUpdatesGrid.RowHeadersVisible = false;
            this._valueUpdatesGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this._valueUpdatesGrid.Size = new System.Drawing.Size(489, 242);
            this._valueUpdatesGrid.TabIndex = 100008;
            this._valueUpdatesGrid.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this._valueUpdatesGrid_CellContentClick);
            // 
            // guidColumn
            // 
            this.guidColumn.HeaderText = "Guid";
            this.guidColumn.Name = "guidColumn";
            this.guidColumn.ReadOnly = true;
            this.guidColumn.Visible = false;
            // 
            // _triggerColumn
            // 
            this._triggerColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this._triggerColumn.HeaderText = "Trigger";
            this._triggerColumn.MinimumWidth = 20;
            this._triggerColumn.Name = "_triggerColumn";
            // 
            // _viewportColumn
            // 
            this._viewportColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this._viewportColumn.HeaderText = "ViewportRange";
            this._viewportColumn.MinimumWidth = 20;
            this._viewportColumn.Name = "_viewportColumn";
            // 
            // _titleColumn
            // 
            this._titleColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this._titleColumn.HeaderText = "Title";
            this._titleColumn.MinimumWidth = 20;
            this._titleColumn.Name = "_titleColumn";
            // 
            // _deleteButtonColumn
            // 
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle1.Padding = new System.Windows.Forms.Padding(1, 1, 2, 2);
            this._deleteButtonColumn.DefaultCellStyle = dataGridViewCellStyle1;
            this._deleteButtonColumn.HeaderText = "";
            this._deleteButtonColumn.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
            this._deleteButtonColumn.MinimumWidth = 21;
            this._deleteButtonColumn.Name = "_deleteButtonColumn";
            this._deleteButtonColumn.Width = 21;
            // 
            // rngValidate
            // 
            this.rngValidate.AllowResizeableControlSelection = false;
            this.rngValidate.DialogPrompt = null;
            this.rngValidate.DialogTitle = null;
            this.rngValidate.Enabled = false;
            this.rngValidate.Location = new System.Drawing.Point(31, 271);
            this.rngValidate.Name = "rngValidate";
            this.rngValidate.ShowTextbox = true;
            this.rngValidate.Size = new System.Drawing.Size(62, 21);
            this.rngValidate.TabIndex = 100009;
            this.rngValidate.Visible = false;
            // 
            // ViewportWithTriggerManager
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(513, 295);
            this.Controls.Add(this.rngValidate);
            this.Controls.Add(this._valueUpdatesGrid);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.ok);
            this.Name = "ViewportWithTriggerManager";
            this.Text = "ViewportTriggerAddFromRange";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.ok, 0);
            this.Controls.SetChildIndex(this.cancel, 0);
            this.Controls.SetChildIndex(this._valueUpdatesGrid, 0);
            this.Controls.SetChildIndex(this.rngValidate, 0);
            ((System.ComponentModel.ISupportInitialize)(this._valueUpdatesGrid)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Button ok;
        private System.Windows.Forms.Button cancel;
        private ExcelAwareDataGridView _valueUpdatesGrid;
        private DataGridViewExcelRangePickerColumn _triggerColumn;
        private DataGridViewExcelRangePickerColumn _viewportColumn;
        private DataGridViewExcelRangePickerColumn _titleColumn;
        private DataGridViewImageButtonColumn _deleteButtonColumn;
        private TalmeVio.Excel.UserInterface.Controls.ExcelRangePicker rngValidate;
        private System.Windows.Forms.DataGridViewTextBoxColumn guidColumn;
    }
}
