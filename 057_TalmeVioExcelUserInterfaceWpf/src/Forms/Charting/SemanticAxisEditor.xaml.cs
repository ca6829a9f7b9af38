/*
 * Hosts the editor for a small-multiple chart's semantic axis. The chart overload of Init pulls
 * out the chart's template, member captions and customised tuples. It then hands them to the
 * second overload, which builds and attaches a SemanticAxisViewModel. After that, every canvas
 * resize pushes a new size into the view model.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Charts;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Charting
{
    /// <summary>
    /// Interaction logic for SemanticAxisEditor.xaml
    /// </summary>
    public partial class SemanticAxisEditor : Window, ISemanticAxisEditor
    {
        private ApplicationContext _ctx;

        public SemanticAxisEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            WindowBase.InitialiseWindow(this);
        }

        private SemanticAxisViewModel ViewModel
        {
            get { return this.DataContext as SemanticAxisViewModel; }
        }

        public void Init(SmallMultipleChart smc)
        {
            // Captions come from SmallMultipleChartRenderer for this chart instance, so the view
            // model receives the categories that the rendered chart already retrieved.
            Init(smc.Template, SmallMultipleChartRenderer.GetRetrievedMemberCaptions(smc, 0), smc.CustomisedTuples);
        }

        public void Init(ChartTemplate template, string[] categories, SmallMultipleChart.CustomisedTupleCollection customTuples)
        {
            WindowBase.InitialiseViewModel(this, new SemanticAxisViewModel(_ctx, template, categories, customTuples));
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var c = (Canvas)sender;
            // Fractional pixels are truncated by the int cast, so an ActualWidth of 300.6 is
            // passed on as 300.
            this.ViewModel.Size = new System.Drawing.Size((int)c.ActualWidth, (int)c.ActualWidth);
        }
    }
}
