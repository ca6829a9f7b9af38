/*
 * Hosts the results window. The constructor sets up the bare window, and Init builds the same
 * AnalysisResultCollectionViewModel type that the diagnostics window uses from the connection and
 * the result, then attaches it. Init must run before display.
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
    /// Interaction logic for ResultsViewer.xaml
    /// </summary>
    public partial class ResultsViewer : Window, IResultsViewer
    {
        ApplicationContext _ctx;

        public ResultsViewer(ApplicationContext ctx)
        {
            // Held until Init constructs the view model.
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
