using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.AdvancedMemberSelections;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for CubeViewPicker.xaml
    /// </summary>
    public partial class CubeViewPicker : ICubeViewPicker
    {
        ApplicationContext _ctx;

        public CubeViewPicker(ApplicationContext ctx, WorkbookSet wbs)
        {
            _ctx = ctx;
            _wbs = wbs;
            InitializeComponent();
            // The cube view list gets its connection later, through SetOlapContext.
            InitialiseWindow(new CubeViewCollectionViewModel(_ctx));
        }

        public string SelectedView
        {
            get
            {
                // A cube view must be selected before this getter is read, because Name is taken
                // from SelectedCubeView directly.
                return ViewModel.SelectedCubeView.Name;
            }
            set
            {
                ViewModel.SetSelectedCubeView(value);
            }
        }
        
        /// <summary>
        /// Access the view model that we are using for testing purposes.
        /// </summary>
        public CubeViewCollectionViewModel ViewModel
        {
            get
            {
                return this.DataContext as CubeViewCollectionViewModel;
            }
        }

        #region IMemberSelector Members

        public void SetOlapContext(TalmeVio.Data.Connection Conn)
        {
            this.ViewModel.Connection = Conn;
        }

        #endregion 

        /// <summary>
        /// Double-clicking an item accepts the dialog the same way confirming does.
        /// </summary>
        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((TalmeVio.ViewModel.ViewModelBase)this.ViewModel).AcceptEdit();
        }
    }
}
