using System.Collections.Generic;
using System.Windows;
using TalmeVio.Data;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms.Analyse;
using TalmeVio.ViewModel.ViewModels.Analyse;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Analyse
{
    /// <summary>
    /// Interaction logic for AnalysisSettingsEditor.xaml
    /// </summary>
    public partial class AnalysisSettingsEditor : Window, IAnalysisSettingsEditor
    {
        ApplicationContext _ctx;

        public AnalysisSettingsEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this);
        }

        /// <summary>
        /// Initialise the window ready for display.
        /// </summary>
        public void Init(Connection conn, AnalysisSettings settings, IEnumerable<string> tuple)
        {
            var viewModel = new AnalysisSettingsViewModel(_ctx, conn, settings, tuple);
            WindowBase.InitialiseViewModel(this, viewModel);
        }
    }
}
