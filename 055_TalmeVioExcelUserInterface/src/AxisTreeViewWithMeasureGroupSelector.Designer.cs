namespace TalmeVio.Excel.UserInterface
{
	partial class AxisTreeViewWithMeasureGroupSelector
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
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

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._measureGroupLabel = new System.Windows.Forms.Label();
			this._measureGroupPanel = new System.Windows.Forms.TableLayoutPanel();
			this._measureGroupComboBox = new TalmeVio.Excel.UserInterface.MeasureGroupTreeViewComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this._txtSearch = new System.Windows.Forms.TextBox();
			this._picClearSearch = new System.Windows.Forms.PictureBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this._togglePanelButton = new System.Windows.Forms.Button();
			this._axisView = new TalmeVio.Excel.UserInterface.AxisTreeView();
			this._measureGroupPanel.SuspendLayout();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._picClearSearch)).BeginInit();
			this.SuspendLayout();
			// 
			// _measureGroupLabel
			// 
			this._measureGroupLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._measureGroupLabel.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._measureGroupLabel.ForeColor = System.Drawing.SystemColors.GrayText;
			this._measureGroupLabel.Location = new System.Drawing.Point(3, 0);
			this._measureGroupLabel.Name = "_measureGroupLabel";
			this._measureGroupLabel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 1);
			this._measureGroupLabel.Size = new System.Drawing.Size(233, 20);
			this._measureGroupLabel.TabIndex = 1;
			this._measureGroupLabel.Text = "repMeasureGroups";
			this._measureGroupLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// _measureGroupPanel
			// 
			this._measureGroupPanel.ColumnCount = 1;
			this._measureGroupPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._measureGroupPanel.Controls.Add(this._measureGroupComboBox, 0, 1);
			this._measureGroupPanel.Controls.Add(this._measureGroupLabel, 0, 0);
			this._measureGroupPanel.Controls.Add(this.label1, 0, 2);
			this._measureGroupPanel.Controls.Add(this.panel1, 0, 3);
			this._measureGroupPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._measureGroupPanel.Location = new System.Drawing.Point(0, 436);
			this._measureGroupPanel.Margin = new System.Windows.Forms.Padding(0);
			this._measureGroupPanel.Name = "_measureGroupPanel";
			this._measureGroupPanel.RowCount = 4;
			this._measureGroupPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this._measureGroupPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
			this._measureGroupPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this._measureGroupPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
			this._measureGroupPanel.Size = new System.Drawing.Size(239, 90);
			this._measureGroupPanel.TabIndex = 3;
			// 
			// _measureGroupComboBox
			// 
			this._measureGroupComboBox.AllowTyping = false;
			this._measureGroupComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._measureGroupComboBox.DropDownHeight = 160;
			this._measureGroupComboBox.FormattingEnabled = true;
			this._measureGroupComboBox.IntegralHeight = false;
			this._measureGroupComboBox.Location = new System.Drawing.Point(3, 23);
			this._measureGroupComboBox.Name = "_measureGroupComboBox";
			this._measureGroupComboBox.ShowAllNode = false;
			this._measureGroupComboBox.Size = new System.Drawing.Size(233, 21);
			this._measureGroupComboBox.TabIndex = 2;
			this._measureGroupComboBox.SelectionChanged += new System.EventHandler(this._measureGroupComboBox_SelectionChanged);
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.ForeColor = System.Drawing.SystemColors.GrayText;
			this.label1.Location = new System.Drawing.Point(3, 47);
			this.label1.Name = "label1";
			this.label1.Padding = new System.Windows.Forms.Padding(0, 0, 0, 1);
			this.label1.Size = new System.Drawing.Size(233, 20);
			this.label1.TabIndex = 3;
			this.label1.Text = "repHierSearch";
			this.label1.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// panel1
			// 
			this.panel1.AutoSize = true;
			this.panel1.Controls.Add(this._txtSearch);
			this.panel1.Controls.Add(this._picClearSearch);
			this.panel1.Controls.Add(this.panel2);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(3, 70);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(233, 17);
			this.panel1.TabIndex = 4;
			// 
			// _txtSearch
			// 
			this._txtSearch.Dock = System.Windows.Forms.DockStyle.Fill;
			this._txtSearch.Location = new System.Drawing.Point(0, 0);
			this._txtSearch.Name = "_txtSearch";
			this._txtSearch.Size = new System.Drawing.Size(198, 20);
			this._txtSearch.TabIndex = 1;
			this._txtSearch.TextChanged += new System.EventHandler(this._txtSearch_TextChanged);
			// 
			// _picClearSearch
			// 
			this._picClearSearch.Dock = System.Windows.Forms.DockStyle.Right;
			this._picClearSearch.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
			this._picClearSearch.Location = new System.Drawing.Point(198, 0);
			this._picClearSearch.Name = "_picClearSearch";
			this._picClearSearch.Size = new System.Drawing.Size(16, 17);
			this._picClearSearch.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this._picClearSearch.TabIndex = 0;
			this._picClearSearch.TabStop = false;
			this._picClearSearch.Click += new System.EventHandler(this._picClearSearch_Click);
			// 
			// panel2
			// 
			this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel2.Location = new System.Drawing.Point(214, 0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(19, 17);
			this.panel2.TabIndex = 2;
			// 
			// _togglePanelButton
			// 
			this._togglePanelButton.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this._togglePanelButton.Location = new System.Drawing.Point(217, 506);
			this._togglePanelButton.Name = "_togglePanelButton";
			this._togglePanelButton.Size = new System.Drawing.Size(20, 17);
			this._togglePanelButton.TabIndex = 5;
			this._togglePanelButton.Text = "˅";
			this._togglePanelButton.UseVisualStyleBackColor = false;
			this._togglePanelButton.Click += new System.EventHandler(this.ToggleMeasureGroupSelector);
			// 
			// _axisView
			// 
			this._axisView.AllowDrag = true;
			this._axisView.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._axisView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._axisView.DragDimensionsAsHierarchies = false;
			this._axisView.IsHosted = false;
			this._axisView.Location = new System.Drawing.Point(0, 0);
			this._axisView.MultiSelect = false;
			this._axisView.Name = "_axisView";
			this._axisView.Report = null;
			this._axisView.ShowIcons = true;
			this._axisView.ShowLines = true;
			this._axisView.ShowRootLines = true;
			this._axisView.ShowToolTips = false;
			this._axisView.Size = new System.Drawing.Size(239, 436);
			this._axisView.StateImageList = null;
			this._axisView.TabIndex = 0;
			this._axisView.MoveObjectsRequired += new System.EventHandler<TalmeVio.ViewModel.ReportDefinition.AxisViewModel.MoveObjectsEventArgs>(this._axisView_MoveObjectsRequired);
			// 
			// AxisTreeViewWithMeasureGroupSelector
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._togglePanelButton);
			this.Controls.Add(this._axisView);
			this.Controls.Add(this._measureGroupPanel);
			this.Name = "AxisTreeViewWithMeasureGroupSelector";
			this.Size = new System.Drawing.Size(239, 526);
			this._measureGroupPanel.ResumeLayout(false);
			this._measureGroupPanel.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this._picClearSearch)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		private AxisTreeView _axisView;
		private MeasureGroupTreeViewComboBox _measureGroupComboBox;
		private System.Windows.Forms.Label _measureGroupLabel;
		private System.Windows.Forms.TableLayoutPanel _measureGroupPanel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.TextBox _txtSearch;
		private System.Windows.Forms.PictureBox _picClearSearch;
		private System.Windows.Forms.Button _togglePanelButton;
		private System.Windows.Forms.Panel panel2;
	}
}
