/*
 * Hosts the diagnostics window for an analysis result. The constructor only sets up the window.
 * Init must then be called to build an AnalysisResultCollectionViewModel from the stored context,
 * the connection and the result, and attach it before the window is displayed.
 */
using System.Windows;
using TalmeVio.Data;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms.Analyse;
using TalmeVio.ViewModel.ViewModels.Analyse;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Analyse
{
    /// <summary>
    /// Interaction logic for AnalysisDiagnostics.xaml
    /// </summary>
    public partial class AnalysisDiagnostics : Window, IAnalysisDiagnostics
    {
        ApplicationContext _ctx;

        public AnalysisDiagnostics(ApplicationContext ctx)
        {
            // Kept so that Init can pass it to the view model it creates later.
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this);
        }

        /// <summary>
        /// Initialise the window ready for display.
        /// </summary>
        public void Init(Connection conn, AnalysisResultCollection result)
        {
            var viewModel = new AnalysisResultCollectionViewModel(_ctx, conn, result);
            WindowBase.InitialiseViewModel(this, viewModel);
        }
    }
}
