/*
 * Edits the properties of a query generator. Assigning QueryGenerator wraps it in a new
 * QueryGeneratorViewModel bound to the window, and reading it returns the generator from the bound
 * view model. A collection filter limits the axis choices to X, Y and Z.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for QueryGeneratorPropertiesView.xaml
    /// </summary>
    public partial class QueryGeneratorPropertiesView : Window, IQueryGeneratorPropertiesEditor
    {
        private ApplicationContext _ctx;

        public QueryGeneratorPropertiesView(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            WindowBase.InitialiseWindow(this, null);
        }

        public TalmeVio.Model.QueryGenerator QueryGenerator
        {
            // Returns null when DataContext does not hold a QueryGeneratorViewModel.
            get { return (this.DataContext as QueryGeneratorViewModel)?.QueryGenerator; }
            set
            {
                // Each assignment builds a new view model with the stored context rather than
                // updating the current one.
                WindowBase.InitialiseViewModel(this, new QueryGeneratorViewModel(_ctx, value));
            }
        }

        private void FilteredAxes_Filter(object sender, FilterEventArgs e)
        {
            // Each item must be an enumeration member wrapping an Axes value, or the casts throw.
            // For example, Axes.X is kept and any other Axes value is hidden from the list.
            var obj = (Extensions.EnumerationExtension.EnumerationMember)e.Item;
            var axis = (Axes)obj.Value;

            if (axis == Axes.X || axis == Axes.Y || axis == Axes.Z)
            {
                e.Accepted = true;
            }
            else
            {
                e.Accepted = false;
            }
        }
    }
}
