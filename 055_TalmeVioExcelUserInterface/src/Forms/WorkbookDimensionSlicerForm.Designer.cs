namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class WorkbookDimensionSlicerForm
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
            this.lstSlicers = new System.Windows.Forms.ListBox();
            this.butUp = new System.Windows.Forms.Button();
            this.butDown = new System.Windows.Forms.Button();
            this.chkAllSheets = new System.Windows.Forms.CheckBox();
            this.clbSheets = new System.Windows.Forms.CheckedListBox();
            this.lblDock = new System.Windows.Forms.Label();
            this.ddlbDock = new System.Windows.Forms.ComboBox();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lstSlicers
            // 
            this.lstSlicers.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.lstSlicers.Location = new System.Drawing.Point(12, 12);
            this.lstSlicers.Name = "lstSlicers";
            this.lstSlicers.Size = new System.Drawing.Size(200, 308);
            this.lstSlicers.TabIndex = 0;
            this.lstSlicers.IntegralHeight = false;
            this.lstSlicers.SelectedIndexChanged += new System.EventHandler(this.lstSlicers_SelectedIndexChanged);
            // 
            // butUp
            // 
            this.butUp.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.butUp.Location = new System.Drawing.Point(12, 326);
            this.butUp.Name = "butUp";
            this.butUp.Size = new System.Drawing.Size(60, 23);
            this.butUp.TabIndex = 1;
            this.butUp.Text = "Up";
            this.butUp.Click += new System.EventHandler(this.butUp_Click);
            // 
            // butDown
            // 
            this.butDown.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.butDown.Location = new System.Drawing.Point(78, 326);
            this.butDown.Name = "butDown";
            this.butDown.Size = new System.Drawing.Size(60, 23);
            this.butDown.TabIndex = 2;
            this.butDown.Text = "Down";
            this.butDown.Click += new System.EventHandler(this.butDown_Click);
            // 
            // chkAllSheets
            // 
            this.chkAllSheets.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkAllSheets.Location = new System.Drawing.Point(224, 12);
            this.chkAllSheets.Name = "chkAllSheets";
            this.chkAllSheets.TabIndex = 3;
            this.chkAllSheets.Text = "Available on all sheets";
            this.chkAllSheets.AutoSize = true;
            this.chkAllSheets.CheckedChanged += new System.EventHandler(this.chkAllSheets_CheckedChanged);
            // 
            // clbSheets
            // 
            this.clbSheets.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.clbSheets.Location = new System.Drawing.Point(224, 36);
            this.clbSheets.Name = "clbSheets";
            this.clbSheets.Size = new System.Drawing.Size(284, 272);
            this.clbSheets.TabIndex = 4;
            this.clbSheets.CheckOnClick = true;
            this.clbSheets.IntegralHeight = false;
            this.clbSheets.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.clbSheets_ItemCheck);
            // 
            // lblDock
            // 
            this.lblDock.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.lblDock.Location = new System.Drawing.Point(224, 330);
            this.lblDock.Name = "lblDock";
            this.lblDock.TabIndex = 5;
            this.lblDock.Text = "Dock pane:";
            this.lblDock.AutoSize = true;
            // 
            // ddlbDock
            // 
            this.ddlbDock.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.ddlbDock.Location = new System.Drawing.Point(300, 326);
            this.ddlbDock.Name = "ddlbDock";
            this.ddlbDock.Size = new System.Drawing.Size(120, 21);
            this.ddlbDock.TabIndex = 6;
            this.ddlbDock.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // butOK
            // 
            this.butOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butOK.Location = new System.Drawing.Point(352, 365);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 7;
            this.butOK.Text = "OK";
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butCancel.Location = new System.Drawing.Point(433, 365);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 8;
            this.butCancel.Text = "Cancel";
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // WorkbookDimensionSlicerForm
            // 
            this.AcceptButton = this.butOK;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(520, 400);
            this.Controls.Add(this.lstSlicers);
            this.Controls.Add(this.butUp);
            this.Controls.Add(this.butDown);
            this.Controls.Add(this.chkAllSheets);
            this.Controls.Add(this.clbSheets);
            this.Controls.Add(this.lblDock);
            this.Controls.Add(this.ddlbDock);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "WorkbookDimensionSlicerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Workbook Slicers Layout";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListBox lstSlicers;
        private System.Windows.Forms.Button butUp;
        private System.Windows.Forms.Button butDown;
        private System.Windows.Forms.CheckBox chkAllSheets;
        private System.Windows.Forms.CheckedListBox clbSheets;
        private System.Windows.Forms.Label lblDock;
        private System.Windows.Forms.ComboBox ddlbDock;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butCancel;
    }
}
