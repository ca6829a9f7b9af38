namespace TalmeVio.Excel.UserInterface.Controls
{
    using System.ComponentModel;
    using System.Windows.Forms;

    partial class ReportDrillLevelLimitPicker
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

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
            this.grdLevels = new TalmeVio.Excel.UserInterface.ConnectionAwareDataGridView();
            this.colDimension = new TalmeVio.Excel.UserInterface.DataGridViewHierarchyColumn();
            this.colLevel = new TalmeVio.Excel.UserInterface.DataGridViewLevelColumn();
            this.colDelete = new TalmeVio.Excel.UserInterface.DataGridViewImageButtonColumn();
            ((System.ComponentModel.ISupportInitialize)(this.grdLevels)).BeginInit();
            this.SuspendLayout();
            // 
            // grdLevels
            // 
            this.grdLevels.AllowRangeSelector = false;
            this.grdLevels.AllowUserToResizeColumns = false;
            this.grdLevels.AllowUserToResizeRows = false;
            this.grdLevels.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdLevels.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colDimension,
            this.colLevel,
            this.colDelete});
            this.grdLevels.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grdLevels.Location = new System.Drawing.Point(0, 0);
            this.grdLevels.Name = "grdLevels";
            this.grdLevels.RowHeadersVisible = false;
            this.grdLevels.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.grdLevels.Size = new System.Drawing.Size(474, 284);
            this.grdLevels.TabIndex = 8;
            this.grdLevels.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdLevels_CellContentClick);
            this.grdLevels.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdLevels_CellValueChanged);
            // 
            // colDimension
            // 
            this.colDimension.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colDimension.FillWeight = 50F;
            this.colDimension.HeaderText = "Hierarchy";
            this.colDimension.Name = "colDimension";
            this.colDimension.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // colLevel
            // 
            this.colLevel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colLevel.FillWeight = 50F;
            this.colLevel.HeaderText = "Level";
            this.colLevel.Name = "colLevel";
            this.colLevel.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // colDelete
            // 
            this.colDelete.HeaderText = "";
            this.colDelete.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
            this.colDelete.Name = "colDelete";
            this.colDelete.ReadOnly = true;
            this.colDelete.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.colDelete.Width = 20;
            // 
            // ReportDrillLevelLimitPicker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.grdLevels);
            this.Name = "ReportDrillLevelLimitPicker";
            this.Size = new System.Drawing.Size(474, 284);
            ((System.ComponentModel.ISupportInitialize)(this.grdLevels)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private ConnectionAwareDataGridView grdLevels;
        private DataGridViewHierarchyColumn colDimension;
        private DataGridViewLevelColumn colLevel;
        private DataGridViewImageButtonColumn colDelete;
    }
}
