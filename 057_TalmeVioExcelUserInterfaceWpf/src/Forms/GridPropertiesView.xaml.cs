/*
 * Dialog window for grid properties whose view model is built later. The constructor keeps the
 * application context, and SetContext pairs it with a grid and a menu array to create the
 * GridPropertiesViewModel that ViewModel reads back from DataContext.
 */
using System.Windows;

using TalmeVio.ViewModel;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for GridPropertiesView.xaml
    /// </summary>
    public partial class GridPropertiesView : Window, IGridProperties
    {
        private ApplicationContext _ctx;

        public GridPropertiesView(ApplicationContext ctx)
        {
            this.InitializeComponent();

            this.InitialiseWindow(null);

            _ctx = ctx;
        }

        public void SetContext(TalmeVio.Model.Grid grid, string[,] allMenus)
        {
            this.InitialiseViewModel(new GridPropertiesViewModel(_ctx, grid, allMenus));
        }

        public GridPropertiesViewModel ViewModel
        {
            get { return DataContext as GridPropertiesViewModel; }
        }
    }
}
