namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class DimensionSlicerTableForm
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
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lblType = new System.Windows.Forms.Label();
            this.ddlbType = new System.Windows.Forms.ComboBox();
            this.chkShowTitle = new System.Windows.Forms.CheckBox();
            this.chkMultiSelect = new System.Windows.Forms.CheckBox();
            this.chkShowSelectAll = new System.Windows.Forms.CheckBox();
            this.chkShowAllItem = new System.Windows.Forms.CheckBox();
            this.chkInPlaceSearch = new System.Windows.Forms.CheckBox();
            this.chkMustHaveSelection = new System.Windows.Forms.CheckBox();
            this.butOK = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.lblName.Location = new System.Drawing.Point(12, 15);
            this.lblName.Name = "lblName";
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Name:";
            this.lblName.AutoSize = true;
            // 
            // txtName
            // 
            this.txtName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtName.Location = new System.Drawing.Point(100, 12);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(248, 20);
            this.txtName.TabIndex = 1;
            // 
            // lblType
            // 
            this.lblType.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.lblType.Location = new System.Drawing.Point(12, 43);
            this.lblType.Name = "lblType";
            this.lblType.TabIndex = 2;
            this.lblType.Text = "Slicer type:";
            this.lblType.AutoSize = true;
            // 
            // ddlbType
            // 
            this.ddlbType.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ddlbType.Location = new System.Drawing.Point(100, 40);
            this.ddlbType.Name = "ddlbType";
            this.ddlbType.Size = new System.Drawing.Size(248, 21);
            this.ddlbType.TabIndex = 3;
            this.ddlbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // chkShowTitle
            // 
            this.chkShowTitle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkShowTitle.Location = new System.Drawing.Point(12, 72);
            this.chkShowTitle.Name = "chkShowTitle";
            this.chkShowTitle.TabIndex = 4;
            this.chkShowTitle.Text = "Show title";
            this.chkShowTitle.AutoSize = true;
            // 
            // chkMultiSelect
            // 
            this.chkMultiSelect.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkMultiSelect.Location = new System.Drawing.Point(12, 95);
            this.chkMultiSelect.Name = "chkMultiSelect";
            this.chkMultiSelect.TabIndex = 5;
            this.chkMultiSelect.Text = "Allow several selections";
            this.chkMultiSelect.AutoSize = true;
            // 
            // chkShowSelectAll
            // 
            this.chkShowSelectAll.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkShowSelectAll.Location = new System.Drawing.Point(12, 118);
            this.chkShowSelectAll.Name = "chkShowSelectAll";
            this.chkShowSelectAll.TabIndex = 6;
            this.chkShowSelectAll.Text = "Show select all";
            this.chkShowSelectAll.AutoSize = true;
            // 
            // chkShowAllItem
            // 
            this.chkShowAllItem.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkShowAllItem.Location = new System.Drawing.Point(12, 141);
            this.chkShowAllItem.Name = "chkShowAllItem";
            this.chkShowAllItem.TabIndex = 7;
            this.chkShowAllItem.Text = "Show the All item";
            this.chkShowAllItem.AutoSize = true;
            // 
            // chkInPlaceSearch
            // 
            this.chkInPlaceSearch.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkInPlaceSearch.Location = new System.Drawing.Point(12, 164);
            this.chkInPlaceSearch.Name = "chkInPlaceSearch";
            this.chkInPlaceSearch.TabIndex = 8;
            this.chkInPlaceSearch.Text = "Search in place";
            this.chkInPlaceSearch.AutoSize = true;
            // 
            // chkMustHaveSelection
            // 
            this.chkMustHaveSelection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.chkMustHaveSelection.Location = new System.Drawing.Point(12, 187);
            this.chkMustHaveSelection.Name = "chkMustHaveSelection";
            this.chkMustHaveSelection.TabIndex = 9;
            this.chkMustHaveSelection.Text = "Must have a selection";
            this.chkMustHaveSelection.AutoSize = true;
            // 
            // butOK
            // 
            this.butOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butOK.Location = new System.Drawing.Point(192, 235);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 10;
            this.butOK.Text = "OK";
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // butCancel
            // 
            this.butCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.butCancel.Location = new System.Drawing.Point(273, 235);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(75, 23);
            this.butCancel.TabIndex = 11;
            this.butCancel.Text = "Cancel";
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // DimensionSlicerTableForm
            // 
            this.AcceptButton = this.butOK;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(360, 270);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblType);
            this.Controls.Add(this.ddlbType);
            this.Controls.Add(this.chkShowTitle);
            this.Controls.Add(this.chkMultiSelect);
            this.Controls.Add(this.chkShowSelectAll);
            this.Controls.Add(this.chkShowAllItem);
            this.Controls.Add(this.chkInPlaceSearch);
            this.Controls.Add(this.chkMustHaveSelection);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.butCancel);
            this.Name = "DimensionSlicerTableForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Slicer";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lblType;
        private System.Windows.Forms.ComboBox ddlbType;
        private System.Windows.Forms.CheckBox chkShowTitle;
        private System.Windows.Forms.CheckBox chkMultiSelect;
        private System.Windows.Forms.CheckBox chkShowSelectAll;
        private System.Windows.Forms.CheckBox chkShowAllItem;
        private System.Windows.Forms.CheckBox chkInPlaceSearch;
        private System.Windows.Forms.CheckBox chkMustHaveSelection;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butCancel;
    }
}
