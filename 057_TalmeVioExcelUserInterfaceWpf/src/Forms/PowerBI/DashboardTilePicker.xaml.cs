namespace TalmeVio.Excel.UserInterface.Wpf.Forms.PowerBI
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using TalmeVio.Model.PowerBI;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms.PowerBI;
    using TalmeVio.ViewModel.PowerBI;
    using TalmeVio.ViewModel.Tabular;
    using DashboardViewModel = TalmeVio.ViewModel.PowerBI.DashboardViewModel;

    /// <summary>
    ///     Dashboard Tile Picker window.
    /// </summary>
    public partial class DashboardTilePicker : Window, IDashboardTilePicker
    {
        /// <summary>
        ///     Initializes a new instance of the DashboardTilePicker class.
        ///     Constructor
        /// </summary>
        public DashboardTilePicker(ApplicationContext ctx)
        {
            this.InitializeComponent();
            // Same view model type as the dashboard picker, but in tile mode.
            this.InitialiseWindow(new DashboardsViewModel(ctx, DashboardsViewModel.PickModes.Tile));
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
                // Matched by ID against the loaded Dashboards list; no match gives null, and a
                // null value throws.
                this.ViewModel.SelectedDashboard =
                    this.ViewModel.Dashboards.FirstOrDefault(d => d.ID == value.ID);
            }
        }

        /// <summary>
        ///     Gets or sets the selected tile.
        /// </summary>
        /// <value>The selected tile.</value>
        public TileViewModel SelectedTile
        {
            get { return this.ViewModel.SelectedTile; }
            set
            {
                // Matched by ID against the Tiles list of the view model; no match gives null, and
                // a null value throws.
                this.ViewModel.SelectedTile =
                    this.ViewModel.Tiles.FirstOrDefault(d => d.ID == value.ID);
            }
        }

        /// <summary>
        ///     Set the display object in the form.
        /// </summary>
        /// <param name="tile">The tile.</param>
        public void SetTile(Tile tile)
        {
            this.ViewModel.ShowDisplayObjectPicker = false;
            this.ViewModel.SetTile(tile);
        }

        private void _dropDown_CanClose(object sender, EventArgsWithReturnValue<MouseButtonEventArgs, bool> e)
        {
            // The drop-down stays open unless the click landed on a column; e.Value is left
            // untouched otherwise.
            if ((e.Data.OriginalSource as FrameworkElement)?.DataContext is ColumnViewModel)
            {
                e.Value = true; // Allow close - because user has clicked on a column
            }
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The filter is found from the element that raised the event, and the column from the
            // tree's new selection; both must be present to assign.
            var f = (e.OriginalSource as FrameworkElement)?.DataContext as FilterViewModel;
            var c = (sender as TreeView)?.SelectedItem as ColumnViewModel;

            if (f != null && c != null)
                f.Column = c;
        }
    }
}
