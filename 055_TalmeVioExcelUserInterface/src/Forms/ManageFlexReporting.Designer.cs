namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class ManageFlexReporting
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
            this.treePaths = new System.Windows.Forms.TreeView();
            this.chkDisableDrillTo = new System.Windows.Forms.CheckBox();
            this.butDelete = new System.Windows.Forms.Button();
            this.butClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // treePaths
            // 
            this.treePaths.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.treePaths.Location = new System.Drawing.Point(12, 12);
            this.treePaths.Name = "treePaths";
            this.treePaths.Size = new System.Drawing.Size(456, 315);
            this.treePaths.TabIndex = 0;
            this.treePaths.HideSelection = false;
            this.treePaths.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treePaths_AfterSelect);
            // 
            // chkDisableDrillTo
            // 
            this.chkDisableDrillTo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.chkDisableDrillTo.Location = new System.Drawing.Point(12, 335);
            this.chkDisableDrillTo.Name = "chkDisableDrillTo";
            this.chkDisableDrillTo.TabIndex = 1;
            this.chkDisableDrillTo.Text = "Disable drill to";
            this.chkDisableDrillTo.AutoSize = true;
            this.chkDisableDrillTo.CheckedChanged += new System.EventHandler(this.chkDisableDrillTo_CheckedChanged);
            // 
            // butDelete
            // 
            this.butDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.butDelete.Location = new System.Drawing.Point(12, 365);
            this.butDelete.Name = "butDelete";
            this.butDelete.Size = new System.Drawing.Size(75, 23);
            this.butDelete.TabIndex = 2;
            this.butDelete.Text = "Delete";
            this.butDelete.Click += new System.EventHandler(this.butDelete_Click);
            // 
            // butClose
            // 
            this.butClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butClose.Location = new System.Drawing.Point(393, 365);
            this.butClose.Name = "butClose";
            this.butClose.Size = new System.Drawing.Size(75, 23);
            this.butClose.TabIndex = 3;
            this.butClose.Text = "Close";
            this.butClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // ManageFlexReporting
            // 
            this.CancelButton = this.butClose;
            this.ClientSize = new System.Drawing.Size(480, 400);
            this.Controls.Add(this.treePaths);
            this.Controls.Add(this.chkDisableDrillTo);
            this.Controls.Add(this.butDelete);
            this.Controls.Add(this.butClose);
            this.Name = "ManageFlexReporting";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Manage Flex Reporting";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TreeView treePaths;
        private System.Windows.Forms.CheckBox chkDisableDrillTo;
        private System.Windows.Forms.Button butDelete;
        private System.Windows.Forms.Button butClose;
    }
}
