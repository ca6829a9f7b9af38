using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// The value label of a DimensionSliceButton; the button sets its text, colours and font.
    /// </summary>
    public class DimensionButtonLabel : Label
    {
    }
}
