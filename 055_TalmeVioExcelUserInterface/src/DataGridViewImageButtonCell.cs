namespace TalmeVio.Excel.UserInterface
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	using VisualStyles = System.Windows.Forms.VisualStyles;

	/// <summary>
	/// A DataGridViewCell that turns into a VistaStyle button when pressed
	/// </summary>
	public class DataGridViewImageButtonCell : DataGridViewButtonCell
	{
		/// <summary>
		/// Create a new DataGridViewImageButtonCell
		/// </summary>
		public DataGridViewImageButtonCell()
		{
			// By default every cell shows the column's Image.
			UseColumnImageForButtonValue = true;

			// Initially clear the mouse button state
			ButtonState = System.Windows.Forms.VisualStyles.PushButtonState.Normal;
		}

		/// <summary>
		/// Return the type from the Button state
		/// </summary>
		public override Type ValueType
		{
			get
			{
				return typeof(Image);
			}
		}

		/// <summary>
		/// Return the formatted value type from the Button state
		/// </summary>
		public override Type FormattedValueType
		{
			get
			{
				return typeof(Image);
			}
		}

		/// <summary>
		/// When the value is null, should we use the column image instead
		/// </summary>
		public bool UseColumnImageForButtonValue { get; set; }

		/// <summary>
		/// Default to the button values and not the text value of the text buttons
		/// </summary>
		/// <param name="rowIndex">The row to get the value of</param>
		/// <returns>The button state for the current row</returns>
		protected override object GetValue(int rowIndex)
		{
			// Under these conditions the column image is returned for every row, whatever value
			// the cell itself stores.
			if (UseColumnImageForButtonValue && DataGridView != null && OwningColumn != null && OwningColumn is DataGridViewImageButtonColumn)
			{
				return ((DataGridViewImageButtonColumn)OwningColumn).Image;
			}
			else
			{
				return base.GetValue(rowIndex);
			}
		}

		/// <summary>
		/// Returns the current value suitably formatted for clipboard handling by taking into account the formatting state of the cell.
		/// </summary>
		/// <param name="value">The value to be formatted.</param>
		/// <param name="rowIndex">The zero-based index of the row containing the cell.</param> 
		/// <param name="cellStyle">A <see cref="DataGridViewCellStyle"/> in effect for the cell.</param>
		/// <param name="valueTypeConverter">A <see cref="TypeConverter"/> for <paramref name="value"/> or null if no type converter is needed.</param> 
		/// <param name="formattedValueTypeConverter">A <see cref="TypeConverter"/> for the formatted value type or null if no type converter is needed.</param> 
		/// <param name="context">A bitwise combination of <see cref="DataGridViewDataErrorContexts"/> values describing the context.</param>
		/// <returns>The value as an image</returns>
		protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
		{
			// Anything that is not an Image formats as null, and Paint then draws the button
			// without a picture.
			return value as Image;
		}

		/// <summary>
		/// Do the actual drawing
		/// </summary>
		/// <param name="graphics">The graphics to draw to</param>
		/// <param name="clipBounds">The section we can draw into</param>
		/// <param name="cellBounds">The bounds of this cell</param>
		/// <param name="rowIndex">The current row</param>
		/// <param name="cellState">The state of this cell</param>
		/// <param name="value">The image value</param>
		/// <param name="formattedValue">The formatted image value</param>
		/// <param name="errorText">The error text if there is an issue</param>
		/// <param name="cellStyle">The current style</param>
		/// <param name="advancedBorderStyle">Advanced border placeholder</param>
		/// <param name="paintParts">The part to paint</param>
		protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex
			, DataGridViewElementStates cellState, object value
			, object formattedValue, string errorText
			, DataGridViewCellStyle cellStyle
			, DataGridViewAdvancedBorderStyle advancedBorderStyle
			, DataGridViewPaintParts paintParts)
		{
			// Focus is masked out so no focus rectangle is drawn over the button.
			base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.Focus);

			Rectangle paintingBounds = cellBounds;

			//Adjust the cell bounds to match the current cell style
			if (cellStyle.Padding != Padding.Empty)
			{
				// Padding shrinks the button area. For example, a 40x20 cell with padding 2 on
				// every side gives 36x16, offset by (2,2).
				paintingBounds.Offset(cellStyle.Padding.Left, cellStyle.Padding.Top);
				paintingBounds.Width -= cellStyle.Padding.Horizontal;
				paintingBounds.Height -= cellStyle.Padding.Vertical;
			}

			// Nothing is drawn when padding leaves no area.
			if (paintingBounds.Height > 0 && paintingBounds.Width > 0)
			{
				//Draw the button using the rendered and size it appropriately
				ButtonRenderer.DrawButton(graphics, paintingBounds, ButtonState);				
			
				Image image = formattedValue as Image;

				if (image != null)
				{
					Size border3D = SystemInformation.Border3DSize;
					// The image is inset by the 3D border plus one pixel on each side. With a 2x2
					// border, a 36x16 button gives a 30x10 image area offset by (3,3).
					Rectangle imageBound = new Rectangle(
						paintingBounds.X + border3D.Width + 1, 
						paintingBounds.Y + border3D.Height + 1, 
						paintingBounds.Width - 2 * (border3D.Width + 1), 
						paintingBounds.Height - 2 * (border3D.Height + 1));

					if (imageBound.Height > 0 && imageBound.Width > 0)
					{
						graphics.DrawImage(image, imageBound);
					}
				}
			}

			// Stored even when nothing was drawn. OnMouseMove hit-tests against these bounds,
			// which share the grid's coordinates with cellBounds.
			_buttonBounds = paintingBounds;
		}

		/// <summary>
		/// Maintain the current mouse state
		/// </summary>
		private VisualStyles.PushButtonState ButtonState
		{
			get;
			set;
		}

		/// <summary>
		/// Change the button state and repaint the cell when it differs from the current one
		/// </summary>
		/// <param name="newButtonState">The new state of the button</param>
		private void UpdateButtonState(VisualStyles.PushButtonState newButtonState)
		{
			// Repaints only on a real change, so repeated mouse moves do not invalidate the cell
			// each time.
			if (ButtonState != newButtonState)
			{
				ButtonState = newButtonState;
				DataGridView.InvalidateCell(this);
			}
		}

		private Rectangle _buttonBounds;
		private bool _receivedMouseDown;
		/// <summary>
		/// _receivedMouseDown is set when a left press starts inside the button. _mouseInButton
		/// records whether the last move was over the button.
		/// </summary>
		private bool _mouseInButton;

		/// <summary>
		/// When we leave this cell, return to the normal state
		/// </summary>
		/// <param name="rowIndex">The row we are leaving</param>
		/// <param name="throughMouseClick">Different depending on the hardware event that caused us to leave the cell</param>
		protected override void OnLeave(int rowIndex, bool throughMouseClick)
		{
			// Leaving the cell always drops a pressed look.
			if (DataGridView != null && ButtonState != VisualStyles.PushButtonState.Normal)
			{
				UpdateButtonState(VisualStyles.PushButtonState.Normal);
			}
		}

		/// <summary>
		/// When the left mouse button goes down inside the button, show it as pressed
		/// </summary>
		/// <param name="e">The button and location that fired the event</param>
		protected override void OnMouseDown(DataGridViewCellMouseEventArgs e)
		{
			if (DataGridView != null)
			{
				// We only do stuff for the left button				
				if (e.Button == System.Windows.Forms.MouseButtons.Left && _mouseInButton)
				{
					_receivedMouseDown = true;

					UpdateButtonState(VisualStyles.PushButtonState.Pressed);
				}
			}
		}

		/// <summary>
		/// Mouse left the location so no more hover
		/// </summary>
		/// <param name="rowIndex">The row we are leaving</param>
		protected override void OnMouseLeave(int rowIndex)
		{
			if (DataGridView != null)
			{
				// Default state is normal, if we are hovering then pressing we change state without releasing it first
				if (ButtonState == VisualStyles.PushButtonState.Pressed)
				{
					UpdateButtonState(VisualStyles.PushButtonState.Normal);
				}
			}
		}

		/// <summary>
		/// Support rollover behaviour in VisualStyles
		/// </summary>
		/// <param name="e">The MouseEventArgs passed from the event</param>
		protected override void OnMouseMove(DataGridViewCellMouseEventArgs e)
		{
			// No hit test until the cell has been painted once, since the bounds are empty before
			// that.
			if (DataGridView != null && !_buttonBounds.IsEmpty)
			{
				// If the left mouse button isn't down then we haven't received a mouse down event
				if ((Control.MouseButtons & MouseButtons.Left) == 0)
				{
					_receivedMouseDown = false;
				}

				bool previousMouseInButton = _mouseInButton;

				// e is relative to the cell. Adding the cell's display origin puts the point in
				// the same coordinates as _buttonBounds.
				var columnLocation = DataGridView.GetCellDisplayRectangle(ColumnIndex, RowIndex, true);
				var mousePosition = new Point(e.X + columnLocation.X, e.Y + columnLocation.Y);

				_mouseInButton = _buttonBounds.Contains(mousePosition);
				// While the left button is held, moving out shows the button raised and moving
				// back in shows it pressed again.
				if (_mouseInButton != previousMouseInButton && _receivedMouseDown)
				{
					switch (ButtonState)
					{
					case VisualStyles.PushButtonState.Normal:
					case VisualStyles.PushButtonState.Default:
						UpdateButtonState(VisualStyles.PushButtonState.Pressed);
						break;
					case VisualStyles.PushButtonState.Pressed:
						UpdateButtonState(VisualStyles.PushButtonState.Normal);
						break;
					}
				}
			}

			base.OnMouseMove(e);
		}

		/// <summary>
		/// When the left mouse button is released, return a pressed button to the normal state
		/// </summary>
		/// <param name="e">The button and location that fired the event</param>
		protected override void OnMouseUp(DataGridViewCellMouseEventArgs e)
		{
			if (DataGridView != null)
			{
				// We only do stuff for the left button				
				if (e.Button == System.Windows.Forms.MouseButtons.Left)
				{
					if (ButtonState == VisualStyles.PushButtonState.Pressed)
					{
						_receivedMouseDown = false;
						UpdateButtonState(VisualStyles.PushButtonState.Normal);
					}
				}
			}

			base.OnMouseUp(e);
		}
	}
}
