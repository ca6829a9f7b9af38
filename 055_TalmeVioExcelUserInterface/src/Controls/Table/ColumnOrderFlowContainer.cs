using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.Access;

namespace TalmeVio.Excel.UserInterface.Controls.Table
{
    /// <summary>
    /// The table's query columns as a column of check boxes: ticked columns are shown, in the order
    /// of the list, which is changed by dragging an item.
    /// </summary>
    public class ColumnOrderFlowContainer : ControlFlowContainer
    {
        private class ColumnItem : CheckBox
        {
            public ColumnItem(RowsetColumn column, bool visible)
            {
                FieldName = column.FieldName;
                Text = column.Caption;
                Checked = visible;
                AutoSize = false;
            }

            public string FieldName { get; }

            protected override void OnMouseMove(MouseEventArgs mevent)
            {
                base.OnMouseMove(mevent);
                if (mevent.Button == MouseButtons.Left && !ClientRectangle.Contains(mevent.Location))
                    DoDragDrop(this, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Lists the saved visible columns first, ticked and in their saved order, then the other
        /// columns unticked. Without a saved list every column is listed ticked in query order.
        /// </summary>
        public void SetContext(List<RowsetColumn> columns, List<string> visibleColumns)
        {
            using (SuspendControlUpdate())
            {
                ClearChildControls();
                IEnumerable<RowsetColumn> ordered = visibleColumns == null
                    ? columns
                    : visibleColumns.Select(name => columns.FirstOrDefault(c => c.FieldName == name)).Where(c => c != null)
                        .Concat(columns.Where(c => !visibleColumns.Contains(c.FieldName)));
                foreach (RowsetColumn column in ordered)
                {
                    Controls.Add(new ColumnItem(column, visibleColumns == null || visibleColumns.Contains(column.FieldName)));
                }
            }
        }

        /// <summary>The ticked columns' field names in list order.</summary>
        public IEnumerable<string> GetVisibleColumns()
        {
            return Controls.OfType<ColumnItem>().Where(i => i.Checked).Select(i => i.FieldName);
        }

        public void SetAllToVisible()
        {
            foreach (ColumnItem item in Controls.OfType<ColumnItem>())
                item.Checked = true;
        }

        public void SetAllToInvisible()
        {
            foreach (ColumnItem item in Controls.OfType<ColumnItem>())
                item.Checked = false;
        }

        protected override bool IsChildControlType(Control potentialControl) => potentialControl is ColumnItem;

        protected override bool IsChildControlDrag(DragEventArgs e) => GetChildControlDataObject(e) is Control c && Controls.Contains(c);

        protected override Control GetChildControlDataObject(DragEventArgs e) => e.Data.GetData(typeof(ColumnItem)) as Control;

        protected override void MoveControl(Control control, Control destinationControl)
        {
            Controls.SetChildIndex(control, Controls.GetChildIndex(destinationControl));
        }

        protected override void MoveControlToEnd(Control control)
        {
            Controls.SetChildIndex(control, Controls.Count - 1);
        }
    }
}
