using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Properties;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// A user control that can be zoomed to fill its top-level parent and restored again.
	/// </summary>
	public partial class ZoomUserControl
		: UserControl
	{
		private System.Windows.Forms.Control m_oSaveParent;
		private System.Drawing.Rectangle m_oSavePosition;
		private System.Windows.Forms.DockStyle m_oSaveDock;
		private Boolean m_blnZoomed;

		/// <summary>Whether the control can zoom or not.</summary>
		[System.ComponentModel.DefaultValue(true)]
		public Boolean ShowZoomButton
		{
			get { return butZoom.Visible; }
			set { butZoom.Visible = value; }
		}

		/// <summary>Instantiate a new <see cref="ZoomUserControl"/></summary>
		public ZoomUserControl()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

			m_blnZoomed = false;

			if (WorkbookSet.VeryHighDpi)
			{
				// The chained assignment gives the stored zoom-in and zoom-out images the same
				// larger size that the click handler swaps in.
				butZoom.Image = picZoomIn.Image = picZoomOut.Image = Properties.Resources.Zoom_24;
			}
		}

		/// <summary>Handle the size change of the parent to resize appropriately.</summary>
		private void oParent_ClientSizeChanged(System.Object sender, System.EventArgs e)
		{
			if (this.m_blnZoomed)
			{
				// The zoomed control fills the top-level client area, less the parent's left
				// margin in width.
				this.Width = this.Parent.ClientSize.Width - this.Parent.Margin.Left;
				this.Height = this.Parent.ClientSize.Height;
			}
			// Need to bring the button to the front or it will disappear behind a tab.
			butZoom.BringToFront();
		}

		/// <summary>When a control is added it needs to be brought to the front...</summary>
		private void ZoomUserControl_ControlAdded(object sender, ControlEventArgs e)
		{
			// Need to bring the button to the front or it will disappear behind a tab.
			butZoom.BringToFront();
		}

		private void ZoomUserControl_ClientSizeChanged(object sender, EventArgs e)
		{
			// Need to bring the button to the front or it will disappear behind a tab.
			butZoom.Left = this.Width - butZoom.Width - this.Margin.Right;
			butZoom.Top = 0;
			butZoom.BringToFront();
		}

		private void butZoom_Click_1(System.Object sender, System.EventArgs e)
		{
			if (m_blnZoomed == false)
			{
				// Parent, bounds and dock are saved before reparenting so a second click can put
				// the control back exactly.
				m_oSaveParent = this.Parent;
				m_oSavePosition = new Rectangle(this.Left, this.Top, this.Width, this.Height);
				m_oSaveDock = this.Dock;
				System.Windows.Forms.Control oForm = this.Parent;
				// This walks up to the topmost ancestor, which the control is then reparented
				// onto.
				for (; oForm.Parent != null; oForm = oForm.Parent)
				{

				}
				if (oForm != null)
				{
					// While zoomed, the control tracks resizes of the top-level control. The
					// restore branch detaches this handler again.
					oForm.ClientSizeChanged += oParent_ClientSizeChanged;
					// Docking is cleared first so the explicit bounds set below are not overridden
					// by layout.
					this.Dock = DockStyle.None;
					this.Parent = oForm;
					this.Left = 0;
					this.Top = 0;
					this.Width = Parent.ClientSize.Width;
					this.Height = Parent.ClientSize.Height;
					this.BringToFront();
					m_blnZoomed = true;
					butZoom.Image = picZoomOut.Image;
				}
			}
			else
			{
				// The flag is cleared first so the resize handler stops resizing the control.
				m_blnZoomed = false;
				if (m_oSaveParent != null)
				{
					// Parent is still the top-level control here, which is the one the zoom
					// subscribed to.
					Parent.ClientSizeChanged -= oParent_ClientSizeChanged;
					this.Parent = m_oSaveParent;
					this.BringToFront();
				}
				this.Left = m_oSavePosition.Left;
				this.Top = m_oSavePosition.Top;
				this.Width = m_oSavePosition.Width;
				this.Height = m_oSavePosition.Height;
				// Dock is restored after the bounds so a docked control is laid out again by its
				// own parent.
				this.Dock = m_oSaveDock;
				butZoom.Image = picZoomIn.Image;
			}
		}

		private void butZoom_MouseLeave(System.Object sender, System.EventArgs e)
		{
			butZoom.BackColor = SystemColors.ButtonFace;
			butZoom.BorderStyle = BorderStyle.None;
		}

		private void butZoom_MouseEnter(System.Object sender, System.EventArgs e)
		{
			butZoom.BackColor = SystemColors.Highlight;
			butZoom.BorderStyle = BorderStyle.FixedSingle;
		}
	}
}
