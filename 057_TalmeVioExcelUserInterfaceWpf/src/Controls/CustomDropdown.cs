using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// The drop-down list of the material-style pickers; the picker gives it its view model as DataContext.
    /// </summary>
    public class CustomDropdown : ComboBox
    {
    }
}
