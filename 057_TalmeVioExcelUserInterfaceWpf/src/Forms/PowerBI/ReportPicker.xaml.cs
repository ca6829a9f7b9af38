using System.Windows;
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.PowerBI
{
    using System.Linq;
    using TalmeVio.Model.PowerBI;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms.PowerBI;
    using TalmeVio.ViewModel.PowerBI;

    /// <summary>
    ///     Report Picker window.
    /// </summary>
    public partial class ReportPicker : Window, IReportPicker
    {
        private readonly ApplicationContext _ctx;

        /// <summary>
        ///     Initializes a new instance of the ReportPicker class.
        ///     Constructor
        /// </summary>
        public ReportPicker(ApplicationContext ctx)
        {
            _ctx = ctx;
            this.InitializeComponent();
            this.InitialiseWindow(new ReportsViewModel(ctx));
        }

        /// <summary>
        ///     Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        private ReportsViewModel ViewModel
        {
            get { return this.DataContext as ReportsViewModel; }
        }

        /// <summary>
        ///     Gets or sets the access token.
        /// </summary>
        /// <value>The access token.</value>
        public string AccessToken
        {
            get
            {
                return this.ViewModel.AccessToken;
            }

            set
            {
                this.ViewModel.AccessToken = value;
            }
        }

        /// <summary>
        ///     Gets or sets the selected report.
        /// </summary>
        /// <value>The selected report.</value>
        public ReportViewModel SelectedReport
        {
            get { return this.ViewModel.SelectedReport; }
            set
            {
                // Matched by ID so the selection is an instance from the Reports list; no match
                // gives null, and a null value throws.
                this.ViewModel.SelectedReport =
                    this.ViewModel.Reports.FirstOrDefault(d => d.ID == value.ID);
            }
        }

        /// <summary>
        ///     Set the display object in the form.
        /// </summary>
        /// <param name="rep">The report.</param>
        public void SetReport(Report rep)
        {
            // Hides the picker so the form shows only the supplied report.
            this.ViewModel.ShowDisplayObjectPicker = false;
            this.ViewModel.SetReport(rep);
        }

        private void DeleteFilter(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row it belongs to; clicks from anything else are
            // ignored.
            var f = (sender as Button)?.DataContext as FilterViewModel;
            if (f != null)
                this.ViewModel.DummyFilters.Remove(f);
        }

        private void DeleteOutput(object sender, RoutedEventArgs e)
        {
            // As above, but for output rows.
            var o = (sender as Button)?.DataContext as OutputViewModel;
            if (o != null)
                this.ViewModel.DummyOutputs.Remove(o);
        }
    }
}
