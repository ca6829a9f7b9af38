using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// The title bar of a slicer on the sheet; the slicer reads its height to make room for it.
    /// </summary>
    public class MultiColorBorder : Border
    {
    }
}
