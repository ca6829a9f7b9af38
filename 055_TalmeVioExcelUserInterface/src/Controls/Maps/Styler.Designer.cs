namespace TalmeVio.Excel.UserInterface.Controls.Maps
{
	partial class Styler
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

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.visibility = new System.Windows.Forms.ComboBox();
			this.lightness = new System.Windows.Forms.TrackBar();
			this.panel1 = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this.lightness)).BeginInit();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// visibility
			// 
			this.visibility.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.visibility.FormattingEnabled = true;
			this.visibility.Location = new System.Drawing.Point(0, 6);
			this.visibility.Name = "visibility";
			this.visibility.Size = new System.Drawing.Size(121, 21);
			this.visibility.TabIndex = 0;
			this.visibility.SelectedIndexChanged += new System.EventHandler(this.visibility_SelectedIndexChanged);
			// 
			// lightness
			// 
			this.lightness.Dock = System.Windows.Forms.DockStyle.Right;
			this.lightness.LargeChange = 3;
			this.lightness.Location = new System.Drawing.Point(137, 0);
			this.lightness.Maximum = 9;
			this.lightness.Name = "lightness";
			this.lightness.Size = new System.Drawing.Size(104, 35);
			this.lightness.TabIndex = 2;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.visibility);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(131, 35);
			this.panel1.TabIndex = 3;
			// 
			// Styler
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.lightness);
			this.Name = "Styler";
			this.Size = new System.Drawing.Size(241, 35);
			((System.ComponentModel.ISupportInitialize)(this.lightness)).EndInit();
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.ComboBox visibility;
		private System.Windows.Forms.TrackBar lightness;
		private System.Windows.Forms.Panel panel1;
	}
}
