using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class ManageSessionCalculationsExportForm
    {
        /// <summary>
        /// Holds designer-created components. They are disposed with the form only when disposing
        /// is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            this.rdExportAll = new System.Windows.Forms.RadioButton();
            this.rdExportSelected = new System.Windows.Forms.RadioButton();
            this.listView1 = new System.Windows.Forms.ListView();
            this.colIndex = new System.Windows.Forms.ColumnHeader();
            this.colCaption = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 400);
            // 
            // ok
            // 
            this.ok.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(346, 400);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 100000;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            // 
            // cancel
            // 
            this.cancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(427, 400);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 100001;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            // 
            // rdExportAll
            // 
            this.rdExportAll.AutoSize = true;
            this.rdExportAll.Checked = true;
            this.rdExportAll.Location = new System.Drawing.Point(12, 12);
            this.rdExportAll.Name = "rdExportAll";
            this.rdExportAll.Size = new System.Drawing.Size(75, 17);
            this.rdExportAll.TabIndex = 100002;
            this.rdExportAll.TabStop = true;
            this.rdExportAll.Text = "rdExportAll";
            this.rdExportAll.UseVisualStyleBackColor = true;
            this.rdExportAll.CheckedChanged += new System.EventHandler(this.rdExport_CheckedChanged);
            // 
            // rdExportSelected
            // 
            this.rdExportSelected.AutoSize = true;
            this.rdExportSelected.Location = new System.Drawing.Point(12, 35);
            this.rdExportSelected.Name = "rdExportSelected";
            this.rdExportSelected.Size = new System.Drawing.Size(106, 17);
            this.rdExportSelected.TabIndex = 100003;
            this.rdExportSelected.Text = "rdExportSelected";
            this.rdExportSelected.UseVisualStyleBackColor = true;
            this.rdExportSelected.CheckedChanged += new System.EventHandler(this.rdExport_CheckedChanged);
            // 
            // listView1
            // 
            this.listView1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.listView1.CheckBoxes = true;
            this.listView1.Columns.AddRange(new ColumnHeader[] {
            this.colIndex,
            this.colCaption});
            this.listView1.Enabled = false;
            this.listView1.FullRowSelect = true;
            this.listView1.Location = new System.Drawing.Point(12, 68);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(490, 326);
            this.listView1.TabIndex = 100004;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.Resize += new System.EventHandler(this.listView1_Resize);
            // 
            // colIndex
            // 
            this.colIndex.Text = "#";
            // 
            // colCaption
            // 
            this.colCaption.Text = "Name";
            this.colCaption.Width = 500;
            // 
            // ManageSessionCalculationsExportForm
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(514, 435);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.rdExportSelected);
            this.Controls.Add(this.rdExportAll);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.ok);
            this.Name = "ManageSessionCalculationsExportForm";
            this.Text = "Export Calculations";
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.ok, 0);
            this.Controls.SetChildIndex(this.cancel, 0);
            this.Controls.SetChildIndex(this.rdExportAll, 0);
            this.Controls.SetChildIndex(this.rdExportSelected, 0);
            this.Controls.SetChildIndex(this.listView1, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Button ok;
        private Button cancel;
        private RadioButton rdExportAll;
        private RadioButton rdExportSelected;
        private ListView listView1;
        private ColumnHeader colIndex;
        private ColumnHeader colCaption;
    }
}
