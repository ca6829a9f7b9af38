/*
 * Code-behind for a WPF user control whose layout lives in its paired XAML file; the code here
 * only loads that markup.
 */
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Charts
{
    /// <summary>
    /// Interaction logic for BusinessChartPartEditor.xaml
    /// </summary>
    public partial class BusinessChartPartEditor : UserControl
    {
        public BusinessChartPartEditor()
        {
            // Builds the control's element tree from the XAML, so named elements stay null until
            // this call returns.
            InitializeComponent();
        }
    }
}
