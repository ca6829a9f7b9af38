using System;
using System.Windows.Forms;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    partial class ManageOfflineWritebackForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && ( components != null ))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.Label gridLabel;
            System.Windows.Forms.DataGridViewCellStyle _deleteButtonCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this._gridsCombo = new System.Windows.Forms.ComboBox();
            this._writesDataGridView = new TalmeVio.Excel.UserInterface.BufferedDataGridView();
            this._numberColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._cellColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._membersColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._initialValueColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._newValueColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._deleteButtonColumn = new TalmeVio.Excel.UserInterface.DataGridViewImageButtonColumn();
            this._detailsButton = new System.Windows.Forms.Button();
            this._submitButton = new System.Windows.Forms.Button();
            this._deleteAllButton = new System.Windows.Forms.Button();
            this._closeButton = new System.Windows.Forms.Button();
            gridLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this._writesDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point( 3, 431);
            // 
            // gridLabel
            // 
            gridLabel.AutoSize = true;
            gridLabel.Location = new System.Drawing.Point( 9, 13);
            gridLabel.Name = "_gridLabel";
            gridLabel.Size = new System.Drawing.Size(84, 13);
            gridLabel.TabIndex = 0;
            gridLabel.Text = "offlineWritesGrid";
            // 
            // _gridsCombo
            // 
            this._gridsCombo.Anchor = (( System.Windows.Forms.AnchorStyles)((( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._gridsCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._gridsCombo.FormattingEnabled = true;
            this._gridsCombo.Location = new System.Drawing.Point( 55, 10);
            this._gridsCombo.Name = "_gridsCombo";
            this._gridsCombo.Size = new System.Drawing.Size(607, 21);
            this._gridsCombo.TabIndex = 1;
            this._gridsCombo.SelectedIndexChanged += new System.EventHandler(this.PopulateControls);
            // 
            // _writesDataGridView
            // 
            this._writesDataGridView.AllowUserToAddRows = false;
            this._writesDataGridView.AllowUserToDeleteRows = false;
            this._writesDataGridView.AllowUserToOrderColumns = true;
            this._writesDataGridView.AllowUserToResizeRows = false;
            this._writesDataGridView.Anchor = (( System.Windows.Forms.AnchorStyles)(((( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._writesDataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this._writesDataGridView.BackgroundColor = System.Drawing.SystemColors.Window;
            this._writesDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._writesDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this._numberColumn,
            this._cellColumn,
            this._membersColumn,
            this._initialValueColumn,
            this._newValueColumn,
            this._deleteButtonColumn});
            this._writesDataGridView.Location = new System.Drawing.Point( 12, 37);
            this._writesDataGridView.Name = "_writesDataGridView";
            this._writesDataGridView.ReadOnly = true;
            this._writesDataGridView.RowHeadersVisible = false;
            this._writesDataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._writesDataGridView.Size = new System.Drawing.Size(650, 388);
            this._writesDataGridView.TabIndex = 2;
            this._writesDataGridView.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this._writesDataGridView_CellContentClick);
            this._writesDataGridView.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.ShowRowDetails);
            this._writesDataGridView.KeyUp += new System.Windows.Forms.KeyEventHandler(this._writesDataGridView_KeyUp);
            // 
            // _numberColumn
            // 
            this._numberColumn.FillWeight = 30F;
            this._numberColumn.HeaderText = "offlineWritesNumber";
            this._numberColumn.Name = "_numberColumn";
            this._numberColumn.ReadOnly = true;
            // 
            // _cellColumn
            // 
            this._cellColumn.FillWeight = 40F;
            this._cellColumn.HeaderText = "Cell";
            this._cellColumn.Name = "_cellColumn";
            this._cellColumn.ReadOnly = true;
            // 
            // _membersColumn
            // 
            this._membersColumn.FillWeight = 150F;
            this._membersColumn.HeaderText = "offlineWritesMembers";
            this._membersColumn.Name = "_membersColumn";
            this._membersColumn.ReadOnly = true;
            // 
            // _initialValueColumn
            // 
            this._initialValueColumn.FillWeight = 50F;
            this._initialValueColumn.HeaderText = "offlineWritesInitialValue";
            this._initialValueColumn.Name = "_initialValueColumn";
            this._initialValueColumn.ReadOnly = true;
            this._initialValueColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // _newValueColumn
            // 
            this._newValueColumn.FillWeight = 50F;
            this._newValueColumn.HeaderText = "offlineWritesNewValue";
            this._newValueColumn.Name = "_newValueColumn";
            this._newValueColumn.ReadOnly = true;
            this._newValueColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // _deleteButtonColumn
            // 
            this._deleteButtonColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            _deleteButtonCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            _deleteButtonCellStyle.Padding = new System.Windows.Forms.Padding(1, 1, 2, 2);
            this._deleteButtonColumn.DefaultCellStyle = _deleteButtonCellStyle;
            this._deleteButtonColumn.FillWeight = 25F;
            this._deleteButtonColumn.HeaderText = "";
            this._deleteButtonColumn.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
            this._deleteButtonColumn.MinimumWidth = 21;
            this._deleteButtonColumn.Name = "_deleteButtonColumn";
            this._deleteButtonColumn.ReadOnly = true;
            this._deleteButtonColumn.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this._deleteButtonColumn.Text = "";
            this._deleteButtonColumn.Width = 21;
            // 
            // _detailsButton
            // 
            this._detailsButton.Anchor = (( System.Windows.Forms.AnchorStyles)(( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._detailsButton.Location = new System.Drawing.Point( 28, 431);
            this._detailsButton.Name = "_detailsButton";
            this._detailsButton.Size = new System.Drawing.Size(75, 23);
            this._detailsButton.TabIndex = 3;
            this._detailsButton.Text = "offlineWritesDetails";
            this._detailsButton.UseVisualStyleBackColor = true;
            this._detailsButton.Click += new System.EventHandler(this.ShowRowDetails);
            // 
            // _submitButton
            // 
            this._submitButton.Anchor = (( System.Windows.Forms.AnchorStyles)(( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._submitButton.Location = new System.Drawing.Point( 109, 431);
            this._submitButton.Name = "_submitButton";
            this._submitButton.Size = new System.Drawing.Size(102, 23);
            this._submitButton.TabIndex = 4;
            this._submitButton.Text = "offlineWritesSubmitAll";
            this._submitButton.UseVisualStyleBackColor = true;
            this._submitButton.Click += new System.EventHandler(this.SubmitAllWrites);
            // 
            // _deleteAllButton
            // 
            this._deleteAllButton.Anchor = (( System.Windows.Forms.AnchorStyles)(( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._deleteAllButton.Location = new System.Drawing.Point( 217, 431);
            this._deleteAllButton.Name = "_deleteAllButton";
            this._deleteAllButton.Size = new System.Drawing.Size(102, 23);
            this._deleteAllButton.TabIndex = 5;
            this._deleteAllButton.Text = "offlineWritesDeleteAll";
            this._deleteAllButton.UseVisualStyleBackColor = true;
            this._deleteAllButton.Click += new System.EventHandler(this.DeleteAllWrites);
            // 
            // _closeButton
            // 
            this._closeButton.Anchor = (( System.Windows.Forms.AnchorStyles)(( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._closeButton.Location = new System.Drawing.Point( 587, 431);
            this._closeButton.Name = "_closeButton";
            this._closeButton.Size = new System.Drawing.Size(75, 23);
            this._closeButton.TabIndex = 6;
            this._closeButton.Text = "Close";
            this._closeButton.UseVisualStyleBackColor = true;
            // 
            // ManageOfflineWritebackForm
            // 
            this.AcceptButton = this._closeButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._closeButton;
            this.ClientSize = new System.Drawing.Size(674, 467);
            this.Controls.Add(this._closeButton);
            this.Controls.Add(this._writesDataGridView);
            this.Controls.Add(this._deleteAllButton);
            this.Controls.Add(this._submitButton);
            this.Controls.Add(this._detailsButton);
            this.Controls.Add(this._gridsCombo);
            this.Controls.Add(gridLabel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ManageOfflineWritebackForm";
            this.Text = "offlineWritesTitle";
            this.Controls.SetChildIndex( this.butBaseHelp, 0);
            this.Controls.SetChildIndex( gridLabel, 0);
            this.Controls.SetChildIndex(this._gridsCombo, 0);
            this.Controls.SetChildIndex(this._detailsButton, 0);
            this.Controls.SetChildIndex(this._submitButton, 0);
            this.Controls.SetChildIndex(this._deleteAllButton, 0);
            this.Controls.SetChildIndex(this._writesDataGridView, 0);
            this.Controls.SetChildIndex(this._closeButton, 0);
            ((System.ComponentModel.ISupportInitialize)(this._writesDataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        // Widget on the form
        private ComboBox _gridsCombo;
        private BufferedDataGridView _writesDataGridView;
        private Button _detailsButton;
        private Button _submitButton;
        private Button _deleteAllButton;
        private Button _closeButton;
        private DataGridViewTextBoxColumn _numberColumn;
        private DataGridViewTextBoxColumn _cellColumn;
        private DataGridViewTextBoxColumn _membersColumn;
        private DataGridViewTextBoxColumn _initialValueColumn;
        private DataGridViewTextBoxColumn _newValueColumn;
        DataGridViewImageButtonColumn _deleteButtonColumn;
        protected override string HelpUrl => "https://docs.example/writeback";
    }
}
