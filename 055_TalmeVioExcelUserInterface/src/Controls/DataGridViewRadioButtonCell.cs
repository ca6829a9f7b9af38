/*
 * Gives a checkbox column radio-button behaviour, so at most one row in the column stays checked.
 * When a cell's editing value is set, the cell checks itself. It then clears every other checked
 * cell in the same column and repaints those cells. Painting draws a centred radio glyph in place
 * of the checkbox, based on the formatted boolean value.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Forms.VisualStyles;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class DataGridViewRadioButtonCell : DataGridViewCheckBoxCell
    {
        //to easily clone the cell
        public override object Clone()
        {
            // The base clone is cast back to this type, and the current Value is copied onto it,
            // so the copy starts with the same checked state.
            var oDataGridViewRadioButtonCell = base.Clone() as DataGridViewRadioButtonCell;
            oDataGridViewRadioButtonCell.Value = Value;
            return oDataGridViewRadioButtonCell;
        }

        public override object EditingCellFormattedValue
        {
            get
            {
                return base.EditingCellFormattedValue;
            }
            set
            {
                // The cell is set to checked whatever value is passed in. So every edit selects
                // this row, and clicking a checked cell does not clear it.
                base.EditingCellFormattedValue = true;//make sure value is Checked

                //alter all the rest of Cells in the same column
                if (this.DataGridView != null)
                {
                    // Walks every row of the grid. It reads each row's cell in this cell's column
                    // as a bool, so each of those values must hold a bool.
                    for (int i = 0; i < DataGridView.Rows.Count; ++i)
                    {
                        if (i != RowIndex)//skip this cell
                        {
                            if ((bool)DataGridView[this.ColumnIndex, i].Value == true)
                            {
                                // Another checked row in the column is cleared here. That keeps a
                                // single checked cell per column.
                                DataGridView[this.ColumnIndex, i].Value = false;
                                // Invalidating makes the cleared cell repaint at once and show an
                                // empty radio glyph.
                                DataGridView.InvalidateCell(DataGridView[this.ColumnIndex, i]);
                            }
                        }
                    }
                }
            }
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates elementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            //paint the background Color
            if ((paintParts & DataGridViewPaintParts.Background) == DataGridViewPaintParts.Background)
            {
                // Uses the selection back colour while the cell is selected, so the radio cell
                // highlights like its neighbours.
                using (Brush b = new SolidBrush(Selected ? cellStyle.SelectionBackColor : cellStyle.BackColor))
                {
                    graphics.FillRectangle(b, cellBounds);
                }
            }

            //paint the border
            if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
                PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);

            //get the glyph size
            RadioButtonState state = (bool)formattedValue == true ? RadioButtonState.CheckedNormal : RadioButtonState.UncheckedNormal;
            // The glyph size is taken from the same state that is drawn, so the centring maths
            // matches the drawn glyph.
            Size size = RadioButtonRenderer.GetGlyphSize(graphics, state);
            Point loc = new Point(cellBounds.X, cellBounds.Y);
            // Integer division centres the glyph. For example, a 100-pixel-wide cell with a
            // 13-pixel glyph gives an offset of (100 - 13) / 2 = 43.
            loc.X += (cellBounds.Width - size.Width) / 2;
            loc.Y += (cellBounds.Height - size.Height) / 2;

            //paint the RadioButton based on the value
            RadioButtonRenderer.DrawRadioButton(graphics, loc, state);
        }
    }
}
