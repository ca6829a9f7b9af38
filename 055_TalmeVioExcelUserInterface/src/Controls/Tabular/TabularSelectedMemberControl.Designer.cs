namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	public partial class TabularSelectedMemberControl
	{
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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TabularSelectedMemberControl));
			this._moveButton = new System.Windows.Forms.Button();
			this._deleteButton = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this._butDropdown = new System.Windows.Forms.Button();
			this.butBaseMenu = new System.Windows.Forms.ToolStripDropDownButton();
			this._captionDropDown = new TalmeVio.Excel.UserInterface.BaseToolStrip();
			this._captionDropDown.SuspendLayout();
			this.SuspendLayout();
			// 
			// _moveButton
			// 
			this._moveButton.BackColor = System.Drawing.SystemColors.ButtonFace;
			this._moveButton.Dock = System.Windows.Forms.DockStyle.Right;
			this._moveButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.drag;
			this._moveButton.Location = new System.Drawing.Point(240, 0);
			this._moveButton.Name = "_moveButton";
			this._moveButton.Size = new System.Drawing.Size(21, 22);
			this._moveButton.TabIndex = 2;
			this._moveButton.UseVisualStyleBackColor = false;
			this._moveButton.MouseMove += new System.Windows.Forms.MouseEventHandler(this._moveButton_MouseMove);
			// 
			// _deleteButton
			// 
			this._deleteButton.BackColor = System.Drawing.SystemColors.ButtonFace;
			this._deleteButton.Dock = System.Windows.Forms.DockStyle.Right;
			this._deleteButton.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.delete2;
			this._deleteButton.Location = new System.Drawing.Point(261, 0);
			this._deleteButton.Name = "_deleteButton";
			this._deleteButton.Size = new System.Drawing.Size(20, 22);
			this._deleteButton.TabIndex = 3;
			this._deleteButton.UseVisualStyleBackColor = false;
			this._deleteButton.Click += new System.EventHandler(this.Delete);
			// 
			// _butDropdown
			// 
			this._butDropdown.Dock = System.Windows.Forms.DockStyle.Right;
			this._butDropdown.Image = global::TalmeVio.Excel.UserInterface.Properties.Resources.dropdown;
			this._butDropdown.Location = new System.Drawing.Point(222, 0);
			this._butDropdown.Name = "_butDropdown";
			this._butDropdown.Size = new System.Drawing.Size(18, 22);
			this._butDropdown.TabIndex = 1;
			this._butDropdown.UseVisualStyleBackColor = true;
			this._butDropdown.Click += new System.EventHandler(this._butDropdown_Click);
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
			this.butBaseMenu.Size = new System.Drawing.Size(4, 22);
			this.butBaseMenu.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _captionDropDown
			// 
			this._captionDropDown.AutoSize = false;
			this._captionDropDown.BackColor = System.Drawing.SystemColors.Window;
			this._captionDropDown.Dock = System.Windows.Forms.DockStyle.Fill;
			this._captionDropDown.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._captionDropDown.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._captionDropDown.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.butBaseMenu});
			this._captionDropDown.Location = new System.Drawing.Point(0, 0);
			this._captionDropDown.Name = "_captionDropDown";
			this._captionDropDown.Size = new System.Drawing.Size(281, 22);
			this._captionDropDown.TabIndex = 0;
			this._captionDropDown.Text = "toolStrip1";
			// 
			// TabularSelectedMemberControl
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.Controls.Add(this._captionDropDown);
			this.Controls.Add(this._butDropdown);
			this.Controls.Add(this._moveButton);
			this.Controls.Add(this._deleteButton);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "TabularSelectedMemberControl";
			this.Size = new System.Drawing.Size(281, 22);
			this.Resize += new System.EventHandler(this.TabularSelectedMemberControl_Resize);
			this._captionDropDown.ResumeLayout(false);
			this._captionDropDown.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button _deleteButton;
		private System.Windows.Forms.Button _moveButton;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Button _butDropdown;
		private System.Windows.Forms.ToolStripDropDownButton butBaseMenu;
		private TalmeVio.Excel.UserInterface.BaseToolStrip _captionDropDown;
	}
}
