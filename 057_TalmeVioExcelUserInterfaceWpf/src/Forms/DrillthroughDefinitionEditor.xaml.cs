/*
 * Editor window for a drillthrough ResultsetDefinition. SetOlapContext builds a
 * DrillthroughDefinitionViewModel from the connection and the definition and installs it. The
 * delete handler finds the column to remove from the clicked button's DataContext and passes it to
 * that view model. The handler therefore depends on SetOlapContext having been called first.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DrillthroughDefinitionEditor.xaml
    /// </summary>
    public partial class DrillthroughDefinitionEditor : IDrillthroughDefinitionEditor
    {
        private readonly ApplicationContext _context;

        public DrillthroughDefinitionEditor(ApplicationContext context)
        {
            _context = context;
            InitializeComponent();

            WindowBase.InitialiseWindow(this);
        }

        private DrillthroughDefinitionViewModel ViewModel => this.DataContext as DrillthroughDefinitionViewModel;

        public void SetOlapContext(Connection conn, ResultsetDefinition definition)
        {
            var viewModel = new DrillthroughDefinitionViewModel(_context, conn, definition);
            this.InitialiseViewModel(viewModel);
        }

        private void DeleteColumn(object sender, RoutedEventArgs e)
        {
            // Does nothing when the sender is not a Button or its DataContext is not a
            // ColumnViewModel, because of the ?. and the type pattern.
            if ((sender as Button)?.DataContext is DrillthroughDefinitionViewModel.ColumnViewModel column)
            {
                this.ViewModel.DeleteColumn(column);
            }
        }
    }
}
