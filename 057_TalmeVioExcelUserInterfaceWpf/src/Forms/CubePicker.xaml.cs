/*
 * Hosts a cube picker dialog whose CubePickerViewModel is created in the constructor from the
 * application context. Callers prime it through one of two SetOlapContext overloads, with either a
 * list of connections plus a current one or a single connection whose setup is awaited, and
 * afterwards read SelectedConnection and SelectedView from the view model. Double-clicking the
 * list accepts the edit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Connections;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for CubePicker.xaml
    /// </summary>
    public partial class CubePicker : Window, ICubePicker
    {
        private ApplicationContext _ctx;
        public CubePicker(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            this.InitialiseWindow(new CubePickerViewModel(_ctx));
        }

        private CubePickerViewModel ViewModel
        {
            get { return DataContext as CubePickerViewModel; }
            set { DataContext = value; }
        }

        public Connection SelectedConnection
        {
            get { return ViewModel.SelectedConnection; }
        }

        public CubePickerViewResult SelectedView => ViewModel.SelectedView;
        
        public void SetOlapContext(IEnumerable<Connection> conns, Connection conn, bool canPickViews)
        {
            ViewModel.SetOlapContext(conns, conn);
        }

        /// <summary>
        /// Being async void, this cannot be awaited by the caller, so the view model may still be
        /// loading when the call returns.
        /// </summary>
        public async void SetOlapContext(Connection conn, bool canPickViews)
        {
            await ViewModel.SetOlapContext(conn);
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.AcceptEdit();
        }
    }
}
