namespace TalmeVio.Excel.UserInterface.Wpf.Forms.PowerBI
{
    using System.Linq;
    using System.Windows;

    using TalmeVio.Excel.UserInterface.Wpf.Forms.PowerBI;
    using TalmeVio.Model.PowerBI;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms.PowerBI;
    using TalmeVio.ViewModel.PowerBI;
    using DashboardViewModel = TalmeVio.ViewModel.PowerBI.DashboardViewModel;

    /// <summary>
    ///     Dashboard Picker window.
    /// </summary>
    public partial class DashboardPicker : Window, IDashboardPicker
    {
        /// <summary>
        ///     Initializes a new instance of the DashboardPicker class.
        ///     Constructor
        /// </summary>
        public DashboardPicker(ApplicationContext ctx)
        {
            this.InitializeComponent();
            // Same view model type as the tile picker, but in dashboard mode.
            this.InitialiseWindow(new DashboardsViewModel(ctx, DashboardsViewModel.PickModes.Dashboard));
        }

        /// <summary>
        ///     Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        private DashboardsViewModel ViewModel
        {
            get { return this.DataContext as DashboardsViewModel; }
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
        ///     Gets or sets the selected dashboard.
        /// </summary>
        /// <value>The selected dashboard.</value>
        public DashboardViewModel SelectedDashboard
        {
            get { return this.ViewModel.SelectedDashboard; }
            set
            {
                // Matched by ID so the selection is the instance held in the Dashboards list; it
                // becomes null when no ID matches, and a null value throws.
                this.ViewModel.SelectedDashboard =
                    this.ViewModel.Dashboards.FirstOrDefault(d => d.ID == value.ID);
            }
        }

        /// <summary>
        ///     Set the display object in the form.
        /// </summary>
        /// <param name="dashboard">The dashboard.</param>
        public void SetDashboard(Dashboard dashboard)
        {
            // Hides the picker so the form shows only the supplied dashboard.
            this.ViewModel.ShowDisplayObjectPicker = false;
            this.ViewModel.SetDashboard(dashboard);
        }

    }
}
