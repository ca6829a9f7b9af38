using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// Base of the material-style drop-down pickers (colour, image); they add their own properties and commands.
    /// </summary>
    public class MaterialControl : UserControl
    {
    }
}
