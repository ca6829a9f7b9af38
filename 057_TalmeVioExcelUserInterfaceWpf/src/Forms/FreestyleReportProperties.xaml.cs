/*
 * Shows a window for editing a freestyle report's options. The constructor installs no view model.
 * Setting Report builds a FreestyleOptionsViewModel for that report and hands it to
 * WindowBase.InitialiseViewModel. Reading Report returns null while DataContext holds no
 * FreestyleOptionsViewModel.
 */
using System.Windows;
using TalmeVio.Model.Freestyle;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Options;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public partial class FreestyleReportProperties : Window, IFreestyleReportProperties
    {
        private ApplicationContext _ctx;

        public FreestyleReportProperties(ApplicationContext ctx)
        {
            _ctx = ctx;

            InitializeComponent();

	        WindowBase.InitialiseWindow(this, null);
        }

        public FreestyleOptionsViewModel ViewModel => DataContext as FreestyleOptionsViewModel;

        public FreestyleReport Report
        {
            get
            {
                return ViewModel?.Report;
            }
            set
            {
                WindowBase.InitialiseViewModel(this, new FreestyleOptionsViewModel(_ctx, value));
            }
        }
    }
}
