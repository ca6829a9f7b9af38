namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class PublishFileForm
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
            this.pubInfo = new TalmeVio.Excel.UserInterface.Controls.Repository.PublicationInformation();
            this.butPublish = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pubInfo
            // 
            this.pubInfo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.pubInfo.Location = new System.Drawing.Point(12, 12);
            this.pubInfo.Name = "pubInfo";
            this.pubInfo.Size = new System.Drawing.Size(476, 400);
            this.pubInfo.TabIndex = 0;
            // 
            // butPublish
            // 
            this.butPublish.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butPublish.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butPublish.Location = new System.Drawing.Point(332, 424);
            this.butPublish.Name = "butPublish";
            this.butPublish.Size = new System.Drawing.Size(75, 23);
            this.butPublish.TabIndex = 1;
            this.butPublish.Text = "Publish";
            this.butPublish.Click += new System.EventHandler(this.butPublish_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(413, 424);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 2;
            this.butCancel.Text = "Cancel";
            // 
            // PublishFileForm
            // 
            this.AcceptButton = this.butPublish;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(500, 459);
            this.Controls.Add(this.pubInfo);
            this.Controls.Add(this.butPublish);
            this.Controls.Add(this.butCancel);
            this.Name = "PublishFileForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Publish";
            this.ResumeLayout(false);
        }

        #endregion

        private TalmeVio.Excel.UserInterface.Controls.Repository.PublicationInformation pubInfo;
        private System.Windows.Forms.Button butPublish;
        private System.Windows.Forms.Button butCancel;
    }
}
