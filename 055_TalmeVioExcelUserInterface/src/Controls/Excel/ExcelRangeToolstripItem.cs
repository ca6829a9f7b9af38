using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Control which can be added to a toolstrip implemented just as a textbox but 
    /// allowing selection of a range in a worksheet rather than entry of text
    /// </summary>
    public class ExcelRangeToolstripItem : ToolStripControlHost
    {
        public ExcelRangeToolstripItem() : base(new ExcelRangePicker())
        {
            this.Width = 200; //default to reasonable size
        }

        public ExcelRangePicker ExcelRangePicker
        {
            // The hosted control is fixed when the item is constructed, so this always returns the
            // picker passed to base.
            get { return this.Control as ExcelRangePicker; }
        }
    }
}
