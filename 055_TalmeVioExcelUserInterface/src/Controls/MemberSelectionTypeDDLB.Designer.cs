using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
	partial class MemberSelectionTypeDDLB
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
			if(disposing && (components != null))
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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MemberSelectionTypeDDLB));
			this.toolSelectionTypes = new TalmeVio.Excel.UserInterface.BaseToolStrip();
			this.butBaseMenu = new System.Windows.Forms.ToolStripDropDownButton();
			this.butDropdown = new System.Windows.Forms.Button();
			this.butBrowse = new System.Windows.Forms.Button();
			this.tipBrowse = new System.Windows.Forms.ToolTip(this.components);
			this.toolSelectionTypes.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolSelectionTypes
			// 
			this.toolSelectionTypes.BackColor = System.Drawing.SystemColors.Window;
			this.toolSelectionTypes.Dock = System.Windows.Forms.DockStyle.Fill;
			this.toolSelectionTypes.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.toolSelectionTypes.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolSelectionTypes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.butBaseMenu});
			this.toolSelectionTypes.Location = new System.Drawing.Point(0, 0);
			this.toolSelectionTypes.Name = "toolSelectionTypes";
			this.toolSelectionTypes.Size = new System.Drawing.Size(159, 16);
			this.toolSelectionTypes.TabIndex = 0;
			this.toolSelectionTypes.Text = "toolStrip1";
			this.toolSelectionTypes.MouseHover += new System.EventHandler(toolSelectionTypes_MouseHover);
			// 
			// butBaseMenu
			// 
			this.butBaseMenu.BackColor = System.Drawing.SystemColors.Window;
			this.butBaseMenu.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.butBaseMenu.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butBaseMenu.Image = ((System.Drawing.Image)(resources.GetObject("butBaseMenu.Image")));
			this.butBaseMenu.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.butBaseMenu.Margin = new System.Windows.Forms.Padding(0);
			this.butBaseMenu.Name = "butBaseMenu";
			this.butBaseMenu.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
			this.butBaseMenu.ShowDropDownArrow = false;
			this.butBaseMenu.Size = new System.Drawing.Size(4, 16);
			this.butBaseMenu.DropDownOpening += new System.EventHandler(this.butBaseMenu_DropDownOpening);
			this.butBaseMenu.DropDownClosed += new System.EventHandler(this.butBaseMenu_DropDownClosed);
			// 
			// butDropdown
			// 
			this.butDropdown.Dock = System.Windows.Forms.DockStyle.Right;
			this.butDropdown.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.dropdown;
			this.butDropdown.Location = new System.Drawing.Point(141, 0);
			this.butDropdown.Name = "butDropdown";
			this.butDropdown.Size = new System.Drawing.Size(18, 16);
			this.butDropdown.TabIndex = 3;
			this.butDropdown.UseVisualStyleBackColor = true;
			this.butDropdown.Click += new System.EventHandler(this.butDropdown_Click);
			// 
			// butBrowse
			// 
			this.butBrowse.Dock = System.Windows.Forms.DockStyle.Right;
			this.butBrowse.Font = new System.Drawing.Font("Microsoft Sans Serif", 5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butBrowse.Location = new System.Drawing.Point(159, 0);
			this.butBrowse.Name = "butBrowse";
			this.butBrowse.Size = new System.Drawing.Size(18, 16);
			this.butBrowse.TabIndex = 4;
			this.butBrowse.Text = "...";
			this.butBrowse.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.butBrowse.UseVisualStyleBackColor = true;
			this.butBrowse.Visible = false;
			this.butBrowse.Click += new System.EventHandler(this.butBrowse_Click);
			// 
			// MemberSelectionTypeDDLB
			// 
			this.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.Controls.Add(this.butDropdown);
			this.Controls.Add(this.toolSelectionTypes);
			this.Controls.Add(this.butBrowse);
			this.MaximumSize = new System.Drawing.Size(1000, 20);
			this.MinimumSize = new System.Drawing.Size(4, 20);
			this.Name = "MemberSelectionTypeDDLB";
			this.Size = new System.Drawing.Size(177, 16);
			this.ClientSizeChanged += new System.EventHandler(this.MemberSelectionDDLB_ClientSizeChanged);
			this.toolSelectionTypes.ResumeLayout(false);
			this.toolSelectionTypes.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private BaseToolStrip toolSelectionTypes;
		private System.Windows.Forms.ToolStripDropDownButton butBaseMenu;
		private System.Windows.Forms.Button butDropdown;
		private System.Windows.Forms.Button butBrowse;
		private System.Windows.Forms.ToolTip tipBrowse;

	}
}
