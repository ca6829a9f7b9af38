/*
 * Shows either an assigned column's text or a greyed placeholder on a rotated label. It lets the
 * user drag the assigned column away by starting a Move drag-drop with the column item as the
 * data. Mouse events are passed to a helper that decides when movement counts as a drag.
 */
using System.Windows.Forms;

using static TalmeVio.Excel.UserInterface.Controls.TaskPanes.SmallMultipleTablePane;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class SingleColumnLabel : RotatedLabel
    {
        private DragDropHelper _dragDropHelper = new DragDropHelper();
        private string _emptyAxisText;

        public ColumnListViewItem Column { get; private set; }

        public void SetContext(ColumnListViewItem column, string emptyAxisText)
        {
            // Unchanged inputs return without refreshing the label, so a renamed column needs a
            // direct UpdateText call.
            if (Column == column && _emptyAxisText == emptyAxisText)
            {
                return;
            }

            // A null placeholder clears both values, leaving an empty placeholder.
            if (emptyAxisText == null)
            {
                Clear();
                return;
            }

            Column = column;
            _emptyAxisText = emptyAxisText;
            UpdateText();
        }

        public void UpdateText()
        {
            if (Column == null)
            {
                this.Text = _emptyAxisText;
                this.ForeColor = System.Drawing.SystemColors.ControlDark;
            }
            else
            {
                this.Text = Column.Text;
                this.ForeColor = System.Drawing.SystemColors.ControlText;
            }
        }

        public void Clear()
        {
            Column = null;
            _emptyAxisText = "";

            UpdateText();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Only a label with a column records the press, so an empty placeholder never starts a
            // drag.
            if (Column != null)
            {
                _dragDropHelper.RegisterMouseDown(e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Column is checked again because it may have been cleared since the press.
            if (_dragDropHelper.ShouldDragOnMouseMove(e) && Column != null)
            {
                DoDragDrop(Column, DragDropEffects.Move);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Always passed on, even when no column is set.
            _dragDropHelper.RegisterMouseUp(e);
        }
    }
}
