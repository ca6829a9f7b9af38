/*
 * Dialog for picking one drillthrough result column from an OLAP connection. SetOlapContext must
 * run first, because it builds the DrillthroughColumnPickerViewModel from the connection.
 * SelectedColumn takes the selected node from whichever of the two tree controls matches the
 * active tab. It then asks the view model to turn that node into a ResultColumn.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DrillthroughColumnPicker.xaml
    /// </summary>
    public partial class DrillthroughColumnPicker : IDrillthroughColumnPicker
    {
        private readonly ApplicationContext _context;

        public DrillthroughColumnPicker(ApplicationContext context)
        {
            _context = context;
            InitializeComponent();
            WindowBase.InitialiseWindow(this);
        }

        public ResultColumn SelectedColumn
        {
            get
            {
                OlapNodeViewModel node;

                // Tab index 0 takes the selection from memberNodes and any other index from
                // measureNodes. A selection that is not an OlapNodeViewModel becomes null through
                // the as cast and is still passed to GetSelectedColumn.
                if (ViewModel.SelectedTabIndex == 0)
                {
                    node = memberNodes.SelectedItem as OlapNodeViewModel;
                }
                else
                {
                    node = measureNodes.SelectedItem as OlapNodeViewModel;
                }

                return ViewModel.GetSelectedColumn(node);
            }
        }

        private DrillthroughColumnPickerViewModel ViewModel => this.DataContext as DrillthroughColumnPickerViewModel;

        public void SetOlapContext(TalmeVio.Data.Connection conn)
        {
            var viewModel = new DrillthroughColumnPickerViewModel(_context, conn);
            this.InitialiseViewModel(viewModel);
        }
    }
}
