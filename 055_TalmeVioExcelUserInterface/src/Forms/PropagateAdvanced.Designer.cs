namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class PropagateAdvanced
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
            this.txtQuery = new System.Windows.Forms.TextBox();
            this.chkInsertText = new System.Windows.Forms.CheckBox();
            this.chkKeepGridsActive = new System.Windows.Forms.CheckBox();
            this.chkUpdateGridRanges = new System.Windows.Forms.CheckBox();
            this.chkNewWorkbook = new System.Windows.Forms.CheckBox();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtQuery
            // 
            this.txtQuery.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtQuery.Location = new System.Drawing.Point(12, 12);
            this.txtQuery.Multiline = true;
            this.txtQuery.Name = "txtQuery";
            this.txtQuery.ReadOnly = true;
            this.txtQuery.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtQuery.Size = new System.Drawing.Size(400, 180);
            this.txtQuery.TabIndex = 0;
            // 
            // chkInsertText
            // 
            this.chkInsertText.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.chkInsertText.AutoSize = true;
            this.chkInsertText.Location = new System.Drawing.Point(12, 200);
            this.chkInsertText.Name = "chkInsertText";
            this.chkInsertText.TabIndex = 1;
            this.chkInsertText.Text = "Insert numbers as values";
            // 
            // chkKeepGridsActive
            // 
            this.chkKeepGridsActive.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.chkKeepGridsActive.AutoSize = true;
            this.chkKeepGridsActive.Location = new System.Drawing.Point(12, 223);
            this.chkKeepGridsActive.Name = "chkKeepGridsActive";
            this.chkKeepGridsActive.TabIndex = 2;
            this.chkKeepGridsActive.Text = "Keep grids active";
            // 
            // chkUpdateGridRanges
            // 
            this.chkUpdateGridRanges.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.chkUpdateGridRanges.AutoSize = true;
            this.chkUpdateGridRanges.Location = new System.Drawing.Point(12, 246);
            this.chkUpdateGridRanges.Name = "chkUpdateGridRanges";
            this.chkUpdateGridRanges.TabIndex = 3;
            this.chkUpdateGridRanges.Text = "Update grid ranges";
            // 
            // chkNewWorkbook
            // 
            this.chkNewWorkbook.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.chkNewWorkbook.AutoSize = true;
            this.chkNewWorkbook.Location = new System.Drawing.Point(12, 269);
            this.chkNewWorkbook.Name = "chkNewWorkbook";
            this.chkNewWorkbook.TabIndex = 4;
            this.chkNewWorkbook.Text = "Insert into a new workbook";
            this.chkNewWorkbook.CheckedChanged += new System.EventHandler(this.chkNewWorkbook_CheckedChanged);
            // 
            // butOK
            // 
            this.butOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(256, 296);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 5;
            this.butOK.Text = "OK";
            // 
            // butCancel
            // 
            this.butCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.Location = new System.Drawing.Point(337, 296);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 6;
            this.butCancel.Text = "Cancel";
            // 
            // PropagateAdvanced
            // 
            this.AcceptButton = this.butOK;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(424, 331);
            this.Controls.Add(this.txtQuery);
            this.Controls.Add(this.chkInsertText);
            this.Controls.Add(this.chkKeepGridsActive);
            this.Controls.Add(this.chkUpdateGridRanges);
            this.Controls.Add(this.chkNewWorkbook);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "PropagateAdvanced";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Propagate Across Sheets - Advanced";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox txtQuery;
        private System.Windows.Forms.CheckBox chkInsertText;
        private System.Windows.Forms.CheckBox chkKeepGridsActive;
        private System.Windows.Forms.CheckBox chkUpdateGridRanges;
        private System.Windows.Forms.CheckBox chkNewWorkbook;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butCancel;
    }
}
