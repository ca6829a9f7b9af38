namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	partial class TabularColumnsFlowItem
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
			this._captionLabel = new System.Windows.Forms.Label();
			this._iconBox = new System.Windows.Forms.PictureBox();
			( ( System.ComponentModel.ISupportInitialize )( this._iconBox ) ).BeginInit();
			this.SuspendLayout();
			// 
			// _captionLabel
			// 
			this._captionLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._captionLabel.Location = new System.Drawing.Point( 17, 0 );
			this._captionLabel.Margin = new System.Windows.Forms.Padding( 3 );
			this._captionLabel.MaximumSize = new System.Drawing.Size( 1000, 0 );
			this._captionLabel.MinimumSize = new System.Drawing.Size( 4, 0 );
			this._captionLabel.Name = "_captionLabel";
			this._captionLabel.Size = new System.Drawing.Size( 268, 23 );
			this._captionLabel.TabIndex = 4;
			this._captionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this._captionLabel.Click += new System.EventHandler( this.InvokeClick );
			this._captionLabel.MouseDown += new System.Windows.Forms.MouseEventHandler( this.HandleMouseDown );
			this._captionLabel.MouseMove += new System.Windows.Forms.MouseEventHandler( this.HandleMouseMove );
			this._captionLabel.MouseUp += new System.Windows.Forms.MouseEventHandler( this.HandleMouseUp );
			// 
			// _iconBox
			// 
			this._iconBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this._iconBox.Dock = System.Windows.Forms.DockStyle.Left;
			this._iconBox.Location = new System.Drawing.Point( 0, 0 );
			this._iconBox.Name = "_iconBox";
			this._iconBox.Size = new System.Drawing.Size( 17, 23 );
			this._iconBox.TabIndex = 5;
			this._iconBox.TabStop = false;
			this._iconBox.Click += new System.EventHandler( this.InvokeClick );
			this._iconBox.MouseDown += new System.Windows.Forms.MouseEventHandler( this.HandleMouseDown );
			this._iconBox.MouseMove += new System.Windows.Forms.MouseEventHandler( this.HandleMouseMove );
			this._iconBox.MouseUp += new System.Windows.Forms.MouseEventHandler( this.HandleMouseUp );
			// 
			// TabularColumnsFlowItem
			// 
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add( this._captionLabel );
			this.Controls.Add( this._iconBox );
			this.Margin = new System.Windows.Forms.Padding( 0 );
			this.Name = "TabularColumnsFlowItem";
			this.Size = new System.Drawing.Size( 285, 23 );
			this.MouseDown += new System.Windows.Forms.MouseEventHandler( this.HandleMouseDown );
			this.MouseMove += new System.Windows.Forms.MouseEventHandler( this.HandleMouseMove );
			this.MouseUp += new System.Windows.Forms.MouseEventHandler( this.HandleMouseUp );
			( ( System.ComponentModel.ISupportInitialize )( this._iconBox ) ).EndInit();
			this.ResumeLayout( false );

		}

		#endregion

		private System.Windows.Forms.Label _captionLabel;
		private System.Windows.Forms.PictureBox _iconBox;
	}
}
