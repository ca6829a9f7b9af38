namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class ManageScheduling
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
            this.lvSchedules = new System.Windows.Forms.ListView();
            this.butRunNow = new System.Windows.Forms.Button();
            this.butDelete = new System.Windows.Forms.Button();
            this.butClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lvSchedules
            // 
            this.lvSchedules.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lvSchedules.Location = new System.Drawing.Point(12, 12);
            this.lvSchedules.Name = "lvSchedules";
            this.lvSchedules.Size = new System.Drawing.Size(576, 341);
            this.lvSchedules.TabIndex = 0;
            this.lvSchedules.View = System.Windows.Forms.View.Details;
            this.lvSchedules.FullRowSelect = true;
            this.lvSchedules.HideSelection = false;
            this.lvSchedules.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { new System.Windows.Forms.ColumnHeader { Text = "Schedule", Width = 250 }, new System.Windows.Forms.ColumnHeader { Text = "Folder", Width = 150 }, new System.Windows.Forms.ColumnHeader { Text = "Published By", Width = 150 } });
            // 
            // butRunNow
            // 
            this.butRunNow.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.butRunNow.Location = new System.Drawing.Point(12, 365);
            this.butRunNow.Name = "butRunNow";
            this.butRunNow.Size = new System.Drawing.Size(75, 23);
            this.butRunNow.TabIndex = 1;
            this.butRunNow.Text = "Run Now";
            this.butRunNow.Click += new System.EventHandler(this.butRunNow_Click);
            // 
            // butDelete
            // 
            this.butDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.butDelete.Location = new System.Drawing.Point(93, 365);
            this.butDelete.Name = "butDelete";
            this.butDelete.Size = new System.Drawing.Size(75, 23);
            this.butDelete.TabIndex = 2;
            this.butDelete.Text = "Delete";
            this.butDelete.Click += new System.EventHandler(this.butDelete_Click);
            // 
            // butClose
            // 
            this.butClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butClose.Location = new System.Drawing.Point(513, 365);
            this.butClose.Name = "butClose";
            this.butClose.Size = new System.Drawing.Size(75, 23);
            this.butClose.TabIndex = 3;
            this.butClose.Text = "Close";
            this.butClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // ManageScheduling
            // 
            this.CancelButton = this.butClose;
            this.ClientSize = new System.Drawing.Size(600, 400);
            this.Controls.Add(this.lvSchedules);
            this.Controls.Add(this.butRunNow);
            this.Controls.Add(this.butDelete);
            this.Controls.Add(this.butClose);
            this.Name = "ManageScheduling";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Manage Scheduling";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListView lvSchedules;
        private System.Windows.Forms.Button butRunNow;
        private System.Windows.Forms.Button butDelete;
        private System.Windows.Forms.Button butClose;
    }
}
