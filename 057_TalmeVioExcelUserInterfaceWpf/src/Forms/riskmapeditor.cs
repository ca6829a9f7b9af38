/*
 * Edits a risk map chart. The window starts without a view model, and SetContext binds a new
 * RiskMapViewModel built from the stored application context and the given map.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Model.Charting;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for RiskMapEditor.xaml
    /// </summary>
    public partial class RiskMapEditor : Window, IRiskMapEditor
    {
        private ApplicationContext _ctx;

        public RiskMapEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            WindowBase.InitialiseWindow(this, null);
        }

        public void SetContext(RiskMap map)
        {
            // Calling SetContext again builds another view model rather than reusing the first.
            var vm = new RiskMapViewModel(_ctx, map);
            WindowBase.InitialiseViewModel(this, vm);
        }
    }
}
