namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	partial class TabularMemberTreeViewWithRangePicker
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.btnSlicerPick = new System.Windows.Forms.Button();
			this.tree = new TabularMemberTreeView();
			this.cboSlicers = new DimensionSlicerComboBox();
			this.excelRangePicker1 = new ExcelRangePicker();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point( 3, 295 );
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size( 36, 13 );
			this.label2.TabIndex = 7;
			this.label2.Text = "Slicer:";
			// 
			// label1
			// 
			this.label1.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point( 3, 268 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size( 42, 13 );
			this.label1.TabIndex = 5;
			this.label1.Text = "Range:";
			// 
			// btnSlicerPick
			// 
			this.btnSlicerPick.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
			this.btnSlicerPick.Location = new System.Drawing.Point( 281, 289 );
			this.btnSlicerPick.Name = "btnSlicerPick";
			this.btnSlicerPick.Size = new System.Drawing.Size( 23, 23 );
			this.btnSlicerPick.TabIndex = 9;
			this.btnSlicerPick.Text = ">";
			this.btnSlicerPick.UseVisualStyleBackColor = true;
			this.btnSlicerPick.Click += new System.EventHandler( this.btnSlicerPick_Click );
			// 
			// tree
			// 
			this.tree.AllowDrag = true;
			this.tree.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.tree.ImageIndex = 0;
			this.tree.Location = new System.Drawing.Point( 0, 0 );
			this.tree.MultiSelect = false;
			this.tree.Name = "tree";
			this.tree.SelectedImageIndex = 0;
			this.tree.ShowByLevel = false;
			this.tree.Size = new System.Drawing.Size( 304, 258 );
			this.tree.TabIndex = 10;
			// 
			// cboSlicers
			// 
			this.cboSlicers.AllowActiveCellItems = false;
			this.cboSlicers.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.cboSlicers.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.cboSlicers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboSlicers.DropDownWidth = 250;
			this.cboSlicers.FormattingEnabled = true;
			this.cboSlicers.Location = new System.Drawing.Point( 63, 291 );
			this.cboSlicers.Name = "cboSlicers";
			this.cboSlicers.Size = new System.Drawing.Size( 216, 21 );
			this.cboSlicers.TabIndex = 8;
			// 
			// excelRangePicker1
			// 
			this.excelRangePicker1.AllowResizeableControlSelection = false;
			this.excelRangePicker1.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.excelRangePicker1.AutoValidateRange = false;
			this.excelRangePicker1.Enabled = false;
			this.excelRangePicker1.Location = new System.Drawing.Point( 63, 264 );
			this.excelRangePicker1.Name = "excelRangePicker1";
			this.excelRangePicker1.ShowTextbox = true;
			this.excelRangePicker1.Size = new System.Drawing.Size( 241, 21 );
			this.excelRangePicker1.TabIndex = 6;
			// 
			// TabularMemberTreeViewWithRangePicker
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add( this.tree );
			this.Controls.Add( this.btnSlicerPick );
			this.Controls.Add( this.label2 );
			this.Controls.Add( this.label1 );
			this.Controls.Add( this.cboSlicers );
			this.Controls.Add( this.excelRangePicker1 );
			this.Name = "TabularMemberTreeViewWithRangePicker";
			this.Size = new System.Drawing.Size( 304, 312 );
			this.ResumeLayout( false );
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private DimensionSlicerComboBox cboSlicers;
		private ExcelRangePicker excelRangePicker1;
		private System.Windows.Forms.Button btnSlicerPick;
		private TabularMemberTreeView tree;
	}
}
