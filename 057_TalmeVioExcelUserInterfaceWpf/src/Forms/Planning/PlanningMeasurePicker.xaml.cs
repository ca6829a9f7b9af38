/*
 * Lets the user pick a measure by clicking in a planning cube tree. The constructor builds the
 * window without a view model, and Init must then be called with a connection to create and
 * install a PlanningCubeViewModel before ViewModel or SelectedMeasure are used. A click on a tree
 * item's text or icon marks that node selected and stores it as the selected measure, whose
 * UniqueName SelectedMeasure returns.
 */
namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Planning
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using TalmeVio.Data;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms.Planning;
    using TalmeVio.ViewModel.Planning;

    /// <summary>
    ///     Interaction logic for PlanningMeasurePicker.xaml
    /// </summary>
    public partial class PlanningMeasurePicker : Window, IPlanningMeasurePicker
    {
        private readonly ApplicationContext _ctx;

        /// <summary>
        ///     Constructor
        /// </summary>
        public PlanningMeasurePicker(ApplicationContext ctx)
        {
            _ctx = ctx;
            this.InitializeComponent();
            this.InitialiseWindow(null);
        }

        /// <summary>
        ///     Gets selected measure
        /// </summary>
        public string SelectedMeasure
        {
            // The caller gets the stored node's UniqueName as the measure identifier rather than
            // the node itself.
            get { return ViewModel.SelectedMeasure.UniqueName; }
        }

        /// <summary>
        ///     Gets the view model
        /// </summary>
        public PlanningCubeViewModel ViewModel
        {
            get { return this.DataContext as PlanningCubeViewModel; }
        }

        /// <summary>
        ///     Initializes the specified conn.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public void Init(Connection conn)
        {
            var vm = new PlanningCubeViewModel(_ctx, conn);
            this.InitialiseViewModel(vm);
        }

        /// <summary>
        /// Tree view has changed
        /// </summary>
        private void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on an item's text or icon are handled here, and clicks on other parts of
            // the tree keep the TreeView's normal behaviour.
            if (e.OriginalSource is TextBlock || e.OriginalSource is Image)
            {
                var node = ((FrameworkElement)e.OriginalSource).DataContext as OlapNodeViewModel;
                node.IsSelected = true;
                ViewModel.SelectedMeasure = node;
                // Marking the click handled keeps the TreeView's own mouse handling from also
                // processing it.
                e.Handled = true;
            }
        }

    }
}
