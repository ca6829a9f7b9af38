using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// A placeholder for the panel designer
	/// </summary>
	public class PlaceHolderControl : System.Windows.Forms.UserControl
	{
		#region Component Designer generated code
		
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
				
		public PlaceHolderControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Make it so we have no margin at all.
			this.Margin = new Padding(0);
		}

		public PlaceHolderControl(IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);

			this.Margin = new Padding( 0 );

			InitializeComponent();
		}

		/// <summary>
		/// Paint no background - this removes flicker caused by painting the background on resizes
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Leave it blank so we draw nothing in the background
		}

		/// <summary>
		/// Repaints the area of the parent now under this control, including the parent's children.
		/// Since no background is painted, this refreshes what shows beneath. Does nothing without
		/// a parent.
		/// </summary>
		protected void InvalidateEx()
		{
			if (Parent == null) 
				return;
			Rectangle rc = new Rectangle(this.Location,this.Size);
			Parent.Invalidate(rc, true);
		}
		
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				//add the WS_EX_TRANSPARENT in exStyle
				cp.ExStyle |= 0x20;
				return cp;
			}
		}

		/// <summary>
		/// At the designer size of 201 x 21: width 200, height 20, midline 10. The points sit at x
		/// = 21 and x = 200 - 21 = 179. A horizontal line joins them, and each pair of corners is
		/// joined to the nearer point. When Width &lt; 2 * Height + 1 the two points cross over.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe)
		{
			int height = this.Height - 1;
			int width = this.Width - 1;

			int midline = height / 2;

			int rightPointOrigin = this.Height;
			int leftPointOrigin = rightPointOrigin;

			int rightPointEnd = width - this.Height;
			
			Pen p = Pens.DarkGray;
			
			pe.Graphics.DrawLine(p, new Point(leftPointOrigin, midline), new Point(rightPointEnd, midline));
			pe.Graphics.DrawLine(p, new Point(0,0), new Point(leftPointOrigin, midline));
			pe.Graphics.DrawLine(p, new Point(leftPointOrigin, midline), new Point(0, height));

			pe.Graphics.DrawLine(p, new Point(width, 0), new Point(rightPointEnd, midline));
			pe.Graphics.DrawLine(p, new Point(rightPointEnd, midline), new Point(width, height));

			base.OnPaint(pe);
		}

		private void PlaceHolderControl_LocationChanged(object sender, System.EventArgs e)
		{
			InvalidateEx();
		}
		
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.SuspendLayout();
            // 
            // PlaceHolderControl
            // 
            this.Name = "PlaceHolderControl";
            this.Size = new System.Drawing.Size(201, 21);
            this.LocationChanged += new System.EventHandler(this.PlaceHolderControl_LocationChanged);
            this.ResumeLayout(false);

		}
		#endregion
	}
}
