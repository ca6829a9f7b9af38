/*
 * Picker for a sample business chart that needs no application context. It creates an
 * ExcelBusinessChartSampleViewModel in the constructor and passes it straight to InitialiseWindow.
 * DataPosition reads and writes the data range on that view model. SampleData, ChartDef and
 * SeriesChartType read back the sample and chart type chosen there.
 */
using TalmeVio.ViewModel.Charts;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ExcelBusinessChartSamplePicker.xaml
    /// </summary>
    public partial class ExcelBusinessChartSamplePicker : IExcelBusinessChartSamplePicker
    {
        public ExcelBusinessChartSamplePicker()
        {
            InitializeComponent();
            var viewModel = new ExcelBusinessChartSampleViewModel();
            // InitialiseWindow is used as an extension method here and is handed the view model
            // directly, so DataContext is ready as soon as the constructor returns.
            this.InitialiseWindow(viewModel);
        }

        /// <summary>
        /// Used for unit testing
        /// </summary>
        public ExcelBusinessChartSampleViewModel ViewModel
        {
            get
            {
                return this.DataContext as ExcelBusinessChartSampleViewModel;
            }
        }

        public TalmeVio.Model.Range DataPosition
		{
            get { return ViewModel.DataPositionRange; }
            set { ViewModel.DataPositionRange = value; }
        }

        public object[,] SampleData
        {
            get { return ViewModel.SampleData; }
        }

        public TalmeVio.Model.BusinessChart.ChartDefs ChartDef
        {
            get { return ViewModel.SelectedChartDef.Value; }
        }

        public TalmeVio.Model.Charting.SeriesChartType SeriesChartType
        {
            get { return ViewModel.SeriesChartType; }
        }
    }
}
