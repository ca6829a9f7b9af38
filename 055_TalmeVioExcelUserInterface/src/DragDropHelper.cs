using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Encapsulates the delay before dragging begins
	/// </summary>
	/// <remarks>
	/// Provides the same behaviour as Outlook dragging, in contrast to the Excel behaviour
	/// where the drag action occurs as soon as there is a mouse over and then mouse move.
	/// </remarks>
	public class DragDropHelper
	{
		private readonly Size _dragSize;
		private Rectangle _noDragRectangle;

		public bool IsDragging { get; private set; }

		public DragDropHelper() : this(SystemInformation.DragSize)
		{
		}

		public DragDropHelper(Size dragSize)
		{
			_dragSize = dragSize;
		}

		#region Drag Methods

		/// <summary>
		/// Call on the MouseDown event
		/// </summary>
		public void RegisterMouseDown(MouseEventArgs e)
		{
			this.RegisterMouseDown(e.Button, e.X, e.Y);
		}

		/// <summary>
		/// Call on the MSForms MouseDown event
		/// </summary>
		public void RegisterMouseDown(short button, float x, float y)
		{
			// Fractional coordinates are truncated toward zero.
			this.RegisterMouseDown(this.ConvertMSFormsButtonToNet(button), (int) x, (int) y);
		}

		/// <summary>
		/// General method called by the above methods
		/// </summary>
		public void RegisterMouseDown(MouseButtons button, int x, int y)
		{
			this.IsDragging = false;

			if (button != MouseButtons.Left)
				return;

		    // The rectangle grows by the drag size on each side. For example, a press at (100,50)
		    // with size (4,4) gives Rectangle(96,46,8,8). Contains excludes the right and bottom
		    // edges, so reaching x = 104 starts a drag.
		    this._noDragRectangle = new Rectangle(x, y, 0, 0);
		    this._noDragRectangle.Inflate(_dragSize);
		}

		/// <summary>
		/// Call on the MouseMove event
		/// </summary>
		public bool ShouldDragOnMouseMove(MouseEventArgs e)
		{
			return this.ShouldDragOnMouseMove(e.Button, e.X, e.Y);
		}

		/// <summary>
		/// Call on the MSForms MouseMove event
		/// </summary>
		public bool ShouldDragOnMouseMove(short button, float x, float y)
		{
			return this.ShouldDragOnMouseMove(this.ConvertMSFormsButtonToNet(button), (int) x, (int) y);
		}

		/// <summary>
		/// General method called by the above methods
		/// </summary>
		public bool ShouldDragOnMouseMove(MouseButtons button, int x, int y)
		{
			if (button != MouseButtons.Left)
			{
                // Moving without the left button drops any pending press.
                this._noDragRectangle = Rectangle.Empty;
				this.IsDragging = false;
				return false;
			}

            // An empty rectangle means no press is pending or a drag has already begun, so each
            // press starts at most one drag.
            if (!this._noDragRectangle.IsEmpty && !this._noDragRectangle.Contains(x, y))
			{
				this._noDragRectangle = Rectangle.Empty;
				this.IsDragging = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Call from the MouseUp method
		/// </summary>
		public void RegisterMouseUp(MouseEventArgs e)
		{
			this.RegisterMouseUp(e.Button);
		}

		/// <summary>
		/// Call from the MSForms MouseUp method
		/// </summary>
		public void RegisterMouseUp(short button)
		{
			this.RegisterMouseUp(this.ConvertMSFormsButtonToNet(button));
		}

		/// <summary>
		/// General method called by the above methods
		/// </summary>
		public void RegisterMouseUp(MouseButtons button)
		{
			this.IsDragging = false;

			if (button != MouseButtons.Left)
				return;

		    this._noDragRectangle = Rectangle.Empty;
		}

		#endregion

		#region Private Methods

		private MouseButtons ConvertMSFormsButtonToNet(short button)
		{
			switch (button)
			{
			    // MSForms values 1 and 2 are left and right. Any other value becomes None, which
			    // every caller treats as not the left button.
			    case 1: return MouseButtons.Left;
			    case 2: return MouseButtons.Right;
			}

			// Ignore middle, X1 and X2 buttons
			return MouseButtons.None;
		}

		#endregion
	}
}
