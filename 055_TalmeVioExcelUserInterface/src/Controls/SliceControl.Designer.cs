namespace TalmeVio.Excel.UserInterface.Controls
{
	partial class SliceControl
	{
		private ConnectionAwareDataGridView gridSlice;
		private DataGridViewHierarchyColumn colDimension;
		private DataGridViewMemberColumn colMember;
		private DataGridViewImageButtonColumn DeleteButtonColumn;

		/// <summary>Required designer variable.</summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>Clean up any resources being used.</summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle deleteCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
			this.gridSlice = new ConnectionAwareDataGridView();
			this.colDimension = new DataGridViewHierarchyColumn();
			this.colMember = new DataGridViewMemberColumn();
			this.DeleteButtonColumn = new DataGridViewImageButtonColumn();
			((System.ComponentModel.ISupportInitialize)(this.gridSlice)).BeginInit();
			this.SuspendLayout();
			// 
			// gridSlice
			// 
			this.gridSlice.AllowRangeSelector = false;
			this.gridSlice.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.gridSlice.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
				this.colDimension,
				this.colMember,
				this.DeleteButtonColumn});
			this.gridSlice.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gridSlice.Location = new System.Drawing.Point(0, 0);
			this.gridSlice.Name = "gridSlice";
			this.gridSlice.Size = new System.Drawing.Size(337, 198);
			this.gridSlice.TabIndex = 0;
			this.gridSlice.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridSlice_CellContentClick);
			this.gridSlice.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridSlice_CellEndEdit);
			this.gridSlice.CellValidated += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridSlice_CellValidated);
			this.gridSlice.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridSlice_CellValueChanged);
			// 
			// colDimension
			// 
			this.colDimension.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.colDimension.HeaderText = "Hierarchy";
			this.colDimension.Name = "colDimension";
			// 
			// colMember
			// 
			this.colMember.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.colMember.HeaderText = "Selection";
			this.colMember.Name = "colMember";
			// 
			// DeleteButtonColumn
			// 
			deleteCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			deleteCellStyle.Padding = new System.Windows.Forms.Padding(1, 1, 2, 2);
			this.DeleteButtonColumn.DefaultCellStyle = deleteCellStyle;
			this.DeleteButtonColumn.HeaderText = "";
			this.DeleteButtonColumn.Image = TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
			this.DeleteButtonColumn.MinimumWidth = 21;
			this.DeleteButtonColumn.Name = "DeleteButtonColumn";
			this.DeleteButtonColumn.Width = 21;
			// 
			// SliceControl
			// 
			this.Controls.Add(this.gridSlice);
			this.Name = "SliceControl";
			this.Size = new System.Drawing.Size(337, 198);
			((System.ComponentModel.ISupportInitialize)(this.gridSlice)).EndInit();
			this.ResumeLayout(false);
		}

		#endregion
	}
}
