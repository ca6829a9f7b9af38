/*
 * Code-behind for a WPF user control whose visuals and bindings are declared in its XAML file.
 */
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Charts
{
    /// <summary>
    /// Interaction logic for CustomSeriesTemplateEditor.xaml
    /// </summary>
    public partial class CustomSeriesTemplateEditor : UserControl
    {
        public CustomSeriesTemplateEditor()
        {
            // Creates the child elements declared in the XAML and connects them to this instance
            // before anything else runs.
            InitializeComponent();
        }
    }
}
