namespace TalmeVio.Excel.UserInterface.Controls
{
	partial class ZoomUserControl
	{
		private System.Windows.Forms.PictureBox butZoom;
		private System.Windows.Forms.PictureBox picZoomIn;
		private System.Windows.Forms.PictureBox picZoomOut;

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ZoomUserControl));
			this.butZoom = new System.Windows.Forms.PictureBox();
			this.picZoomIn = new System.Windows.Forms.PictureBox();
			this.picZoomOut = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.butZoom)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picZoomIn)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picZoomOut)).BeginInit();
			this.SuspendLayout();
			// 
			// butZoom
			// 
			this.butZoom.Image = ((System.Drawing.Image)(resources.GetObject("butZoom.Image")));
			this.butZoom.Location = new System.Drawing.Point(181, 3);
			this.butZoom.Name = "butZoom";
			this.butZoom.Size = new System.Drawing.Size(16, 16);
			this.butZoom.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.butZoom.TabIndex = 0;
			this.butZoom.TabStop = false;
			this.butZoom.MouseLeave += new System.EventHandler(this.butZoom_MouseLeave);
			this.butZoom.Click += new System.EventHandler(this.butZoom_Click_1);
			this.butZoom.MouseEnter += new System.EventHandler(this.butZoom_MouseEnter);
			// 
			// picZoomIn
			// 
			this.picZoomIn.Image = ((System.Drawing.Image)(resources.GetObject("picZoomIn.Image")));
			this.picZoomIn.Location = new System.Drawing.Point(15, 112);
			this.picZoomIn.Name = "picZoomIn";
			this.picZoomIn.Size = new System.Drawing.Size(16, 16);
			this.picZoomIn.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picZoomIn.TabIndex = 1;
			this.picZoomIn.TabStop = false;
			this.picZoomIn.Visible = false;
			// 
			// picZoomOut
			// 
			this.picZoomOut.Image = ((System.Drawing.Image)(resources.GetObject("picZoomOut.Image")));
			this.picZoomOut.Location = new System.Drawing.Point(37, 112);
			this.picZoomOut.Name = "picZoomOut";
			this.picZoomOut.Size = new System.Drawing.Size(16, 16);
			this.picZoomOut.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.picZoomOut.TabIndex = 2;
			this.picZoomOut.TabStop = false;
			this.picZoomOut.Visible = false;
			// 
			// ZoomUserControl
			// 
			this.Controls.Add(this.picZoomOut);
			this.Controls.Add(this.picZoomIn);
			this.Controls.Add(this.butZoom);
			this.Name = "ZoomUserControl";
			this.Size = new System.Drawing.Size(200, 149);
			this.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.ZoomUserControl_ControlAdded);
			this.ClientSizeChanged += new System.EventHandler(this.ZoomUserControl_ClientSizeChanged);
			((System.ComponentModel.ISupportInitialize)(this.butZoom)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picZoomIn)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picZoomOut)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
