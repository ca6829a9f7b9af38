using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    public partial class ManageSchedules : Window, IManageSchedules
    {
        private ApplicationContext _ctx;

        public ManageSchedules(ApplicationContext ctx, WorkbookSet wbs)
        {
            InitializeComponent();

            // Scope for menu (so it can find the parent).
            NameScope.SetNameScope(menuPopup, NameScope.GetNameScope(this));

            _ctx = ctx;
            this.WorkbookSet = wbs;

            // ViewModel is always null at this point in the constructor, so a new view model is
            // always created.
            if (ViewModel == null)
            {
                ViewModel = new ManageSchedulesViewModel(_ctx);
            }

	        WindowBase.InitialiseWindow(this, ViewModel);
        }

        public ManageSchedulesViewModel ViewModel { get; private set; }

        public WorkbookSet WorkbookSet { get; private set; }

        // https://docs.microsoft.com/en-us/dotnet/framework/wpf/controls/how-to-select-a-treeviewitem-by-using-the-mouse-or-keyboard
        // Check if the item clicked is contained by a TreeViewItem
        // So I can propagate the selection to the model.
        // This is related to the display base classes for data.

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.Repository.SelectedItem = e.NewValue as ViewModel.RepositoryItemViewModelBase;
        }

        /// <summary>
        /// Clicking empty tree space clears the selection, which the TreeView would not do by
        /// itself.
        /// </summary>
        private void _treeView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var ht = _treeView.InputHitTest(e.GetPosition(_treeView)) as FrameworkElement;
            // ht may be null if nothing is hit, which this line does not guard.
            var item = ht.DataContext as RepositoryItemViewModelBase;
            if (item is null && ViewModel.Repository.SelectedItem != null)
            {
                ViewModel.Repository.SelectedItem.IsSelected = false;
            }
        }

        public bool ShowOldForm => ViewModel.ShowOldForm;

        public string WebServer => ViewModel.Repository.ServerAddress;
	}
}
