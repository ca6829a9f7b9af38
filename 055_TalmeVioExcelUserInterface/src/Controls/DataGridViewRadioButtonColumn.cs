/*
 * Holds radio-button cells, whose editing logic keeps one checked row. It reports which row that
 * is as an index, or -1 when no row is checked or the column is not in a grid.
 */
using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class DataGridViewRadioButtonColumn : DataGridViewCheckBoxColumn
    {
        public DataGridViewRadioButtonColumn()
            : base()
        {
            // Rows added to this column are created from this template, so each row gets the
            // radio-style cell.
            CellTemplate = new DataGridViewRadioButtonCell();
        }

        public int CheckedRowIndex
        {
            get
            {
                if (DataGridView != null)
                {
                    for (int i = 0; i < DataGridView.Rows.Count; ++i)
                    {
                        // The first row whose value is true wins. Each value in the column is cast
                        // to bool.
                        if ((bool)DataGridView[DataGridView.Columns.IndexOf(this), i].Value == true)
                        {
                            return i;
                        }
                    }
                }
                return -1;
            }
        }
    }
}
