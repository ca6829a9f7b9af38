using System.ComponentModel;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Wrapper around a datagridview that
	/// (1) buffers to avoid the flickering on update
	/// (2) handles drag/drop of rows
	/// </summary>
	public class BufferedDataGridView : DataGridView
	{
		private int _dragRowIndex = -1;

		private DragDropHelper _dragDropHelper = new DragDropHelper();

		public BufferedDataGridView ()
		{
			// Double buffering stops the grid flickering while it redraws.
			DoubleBuffered = true;
		}

		[DefaultValue(false)]
		public bool IsDragSource { get; set; }

		protected override void OnMouseDown (MouseEventArgs e)
		{
			// In drag-source mode the base mouse handling is skipped entirely. Row selection is
			// done by hand in OnMouseUp instead.
			if (IsDragSource) {
				// RowIndex is -1 when the press misses every row, e.g. on a header, and then no
				// drag is registered.
				_dragRowIndex = HitTest(e.X, e.Y).RowIndex;
				if (_dragRowIndex > -1) {
					_dragDropHelper.RegisterMouseDown(e);
				}
			} else {
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseUp (MouseEventArgs e)
		{
			if (IsDragSource) {
				// The mouse locations are relative to the DataGridView.
				if (_dragRowIndex != -1 && HitTest(e.X, e.Y).RowIndex == _dragRowIndex) {
					Rows[_dragRowIndex].Selected = true;
				}
				// Record the mouse up.
				_dragDropHelper.RegisterMouseUp(e);
			} else {
				base.OnMouseUp(e);
			}
		}

		protected override void OnMouseMove (MouseEventArgs e)
		{
			if (IsDragSource) {
				// Rows[_dragRowIndex] needs a valid row. A mouse-down is registered with the
				// helper only when it lands on a row.
				if (_dragDropHelper.ShouldDragOnMouseMove(e)) {
					OnRowDrag(new DataGridViewRowEventArgs(Rows[_dragRowIndex]));
				}
			} else {
				base.OnMouseMove(e);
			}
		}

		public event DataGridViewRowEventHandler RowDrag;
		protected virtual void OnRowDrag (DataGridViewRowEventArgs e)
		{
			RowDrag?.Invoke(this, e);
		}

	}
}
