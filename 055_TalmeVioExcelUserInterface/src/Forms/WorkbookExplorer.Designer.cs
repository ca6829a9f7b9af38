namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class WorkbookExplorer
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
            this.panelItems = new System.Windows.Forms.Panel();
            this.butClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // panelItems
            // 
            this.panelItems.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.panelItems.Location = new System.Drawing.Point(12, 12);
            this.panelItems.Name = "panelItems";
            this.panelItems.Size = new System.Drawing.Size(776, 441);
            this.panelItems.TabIndex = 0;
            this.panelItems.AutoScroll = true;
            // 
            // butClose
            // 
            this.butClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butClose.Location = new System.Drawing.Point(713, 465);
            this.butClose.Name = "butClose";
            this.butClose.Size = new System.Drawing.Size(75, 23);
            this.butClose.TabIndex = 1;
            this.butClose.Text = "Close";
            this.butClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // WorkbookExplorer
            // 
            this.CancelButton = this.butClose;
            this.ClientSize = new System.Drawing.Size(800, 500);
            this.Controls.Add(this.panelItems);
            this.Controls.Add(this.butClose);
            this.Name = "WorkbookExplorer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Workbook Explorer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel panelItems;
        private System.Windows.Forms.Button butClose;
    }
}
