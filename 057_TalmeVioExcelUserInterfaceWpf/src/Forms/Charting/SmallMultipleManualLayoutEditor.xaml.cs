/*
 * Hosts the manual layout editor for a small-multiple chart. The constructor sets up the bare
 * window, and SetContext must then be called with the chart to build and attach a
 * SmallMultipleManualLayoutViewmodel.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Charts;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Charting
{
    public partial class SmallMultipleManualLayoutEditor : Window, ISmallMultipleManualLayout
    {
        private ApplicationContext _ctx;

        public SmallMultipleManualLayoutEditor(ApplicationContext ctx)
        {
            InitializeComponent();

            // Kept so that SetContext can give it to the view model it creates.
            _ctx           = ctx;
            WindowBase.InitialiseWindow(this);
        }

        public void SetContext(SmallMultipleChart chart)
        {
            WindowBase.InitialiseViewModel(this, new SmallMultipleManualLayoutViewmodel(_ctx, chart));
        }
    }
}
