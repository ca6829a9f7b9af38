/*
 * Lets the user pick one value from the rows of a table query. Init passes the query to a
 * ListPickerViewModel, and SelectedValue reads the value of its selected item. Double-clicking the
 * list accepts the current choice through the view model.
 */
using System.Windows;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ListPicker.xaml
    /// </summary>
    public partial class ListPicker : Window, IListPicker
    {
        public ListPicker(ApplicationContext ctx)
        {
            InitializeComponent();

	        WindowBase.InitialiseWindow(this, new ViewModel.ListPickerViewModel(ctx));
        }

        private ListPickerViewModel ViewModel => DataContext as ListPickerViewModel;

        /// <summary>
        /// Read only once an item is selected, because SelectedItem is dereferenced without a null
        /// check.
        /// </summary>
        public object SelectedValue => ViewModel.SelectedItem.Value;

        public void Init(ITableQuery query)
        {
            ViewModel.Init(query);
        }

        #region Event handlers
        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.AcceptEdit();
        }
        #endregion //Event Handlers
    }
}
