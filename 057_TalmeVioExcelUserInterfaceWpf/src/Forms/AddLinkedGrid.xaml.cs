/*
 * Dialog window for adding a linked grid. It keeps the application context passed at construction,
 * builds its view model when a source grid is assigned, and reads the resulting new grid back from
 * that view model.
 */
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.LinkedGrids;
using TalmeVio.Model;
using System.Windows;
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public partial class AddLinkedGrid : Window, IAddLinkedGrid
	{
        private ApplicationContext _ctx;

        public AddLinkedGrid(ApplicationContext ctx)
		{
			InitializeComponent();
            this._ctx = ctx;
            WindowBase.InitialiseWindow(this, null);
		}

        public TalmeVio.Model.Grid Grid
        {
            set
            {
                // Setting Grid creates an AddLinkedGridViewModel from the context stored by the
                // constructor and the given grid.
                WindowBase.InitialiseViewModel(this, new AddLinkedGridViewModel(_ctx, value));
            }
        }

        public AddLinkedGridViewModel ViewModel
        {
            get
            {
                return this.DataContext as AddLinkedGridViewModel;
            }
        }

        public TalmeVio.Model.Grid NewGrid
        {
            get
            {
                // If DataContext is not an AddLinkedGridViewModel, ViewModel is null and this read
                // throws a NullReferenceException.
                return this.ViewModel.NewGrid;
            }
        }
	}
}
