using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A control that allows selection of color
    /// </summary>
    public interface IColorSelectionControl
    {
        /// <summary>
        /// Color
        /// </summary>
        Color Color { get; set; }
    }
}
