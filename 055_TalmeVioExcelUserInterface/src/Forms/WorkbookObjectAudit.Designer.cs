namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class WorkbookObjectAudit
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.gridObjects = new System.Windows.Forms.DataGridView();
            this.butDelete = new System.Windows.Forms.Button();
            this.butClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // gridObjects
            // 
            this.gridObjects.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.gridObjects.Location = new System.Drawing.Point(12, 12);
            this.gridObjects.Name = "gridObjects";
            this.gridObjects.Size = new System.Drawing.Size(616, 361);
            this.gridObjects.TabIndex = 0;
            this.gridObjects.AllowUserToAddRows = false;
            this.gridObjects.AllowUserToDeleteRows = false;
            this.gridObjects.ReadOnly = true;
            this.gridObjects.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridObjects.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridObjects.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "colSheet", HeaderText = "Sheet" }, new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "colType", HeaderText = "Type" }, new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "colName", HeaderText = "Name" } });
            // 
            // butDelete
            // 
            this.butDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.butDelete.Location = new System.Drawing.Point(12, 385);
            this.butDelete.Name = "butDelete";
            this.butDelete.Size = new System.Drawing.Size(75, 23);
            this.butDelete.TabIndex = 1;
            this.butDelete.Text = "Delete";
            this.butDelete.Click += new System.EventHandler(this.butDelete_Click);
            // 
            // butClose
            // 
            this.butClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butClose.Location = new System.Drawing.Point(553, 385);
            this.butClose.Name = "butClose";
            this.butClose.Size = new System.Drawing.Size(75, 23);
            this.butClose.TabIndex = 2;
            this.butClose.Text = "Close";
            this.butClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // WorkbookObjectAudit
            // 
            this.CancelButton = this.butClose;
            this.ClientSize = new System.Drawing.Size(640, 420);
            this.Controls.Add(this.gridObjects);
            this.Controls.Add(this.butDelete);
            this.Controls.Add(this.butClose);
            this.Name = "WorkbookObjectAudit";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Workbook Audit";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.DataGridView gridObjects;
        private System.Windows.Forms.Button butDelete;
        private System.Windows.Forms.Button butClose;
    }
}
