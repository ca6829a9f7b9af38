namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class PublishConnection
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
            this.lblConnection = new System.Windows.Forms.Label();
            this.ddlbConnection = new System.Windows.Forms.ComboBox();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblConnection
            // 
            this.lblConnection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.lblConnection.Location = new System.Drawing.Point(12, 15);
            this.lblConnection.Name = "lblConnection";
            this.lblConnection.TabIndex = 0;
            this.lblConnection.Text = "Connection:";
            this.lblConnection.AutoSize = true;
            // 
            // ddlbConnection
            // 
            this.ddlbConnection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ddlbConnection.Location = new System.Drawing.Point(12, 36);
            this.ddlbConnection.Name = "ddlbConnection";
            this.ddlbConnection.Size = new System.Drawing.Size(376, 21);
            this.ddlbConnection.TabIndex = 1;
            this.ddlbConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // butOK
            // 
            this.butOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butOK.Location = new System.Drawing.Point(232, 75);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 2;
            this.butOK.Text = "Publish...";
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butCancel.Location = new System.Drawing.Point(313, 75);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Cancel";
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // PublishConnection
            // 
            this.AcceptButton = this.butOK;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(400, 110);
            this.Controls.Add(this.lblConnection);
            this.Controls.Add(this.ddlbConnection);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "PublishConnection";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Publish Connection";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblConnection;
        private System.Windows.Forms.ComboBox ddlbConnection;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butCancel;
    }
}
